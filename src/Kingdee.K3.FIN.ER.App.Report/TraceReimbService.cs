/*
 * Builds an expense reimbursement tracking report in two SQL passes. Initialize must run first: it
 * saves the row-sequence template, the current organization and the per-row decimal rules.
 * BuilderReportSqlAndTempTable then creates a session table and fills it with summed amounts per
 * organization, product, contact unit, expense item and currency. The BorrowSource filter value
 * picks one of two fill queries, and only the "1" path keeps a department dimension. GetReportSql
 * then joins that table to name and master tables in the user's locale, applies the filters and
 * writes the result into the table the framework supplied. GetReportHeaders and
 * GetSummaryColumnInfo describe the columns and totals for those rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Contracts.Report;
using Kingdee.K3.FIN.App.Core;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Util;
using System.ComponentModel;
using Kingdee.BOS.Contracts;

namespace Kingdee.K3.FIN.ER.App.Report
{
    /// <summary>
    /// 费用报销跟踪表插件
    /// </summary>
    [Description("费用报销跟踪表数据源服务插件")]
    public class TraceReimbService : SysReportBaseService
    {
        #region 数据插入临时表的DML
        /// <summary>
        /// Column layout of the intermediate session table. Both fill methods run INSERT INTO it
        /// without a column list, so their outer SELECT must return these 13 columns in this exact
        /// order. FDIGITS is inserted as 0 here and replaced by the currency's digit count only in
        /// the final query.
        /// </summary>
        private const string _traceReimbTempTableDML =
                        @"(
                                                FCOSTORGID nvarchar (255), 
                                                FCOSTDEPTID nvarchar (255), 
                                                FPRODUCTID nvarchar (255), 
                                                FCONTACTUNITTYPE nvarchar (80), 
                                                FCONTACTUNIT nvarchar (255), 
                                                FEXPID nvarchar (255), 
                                                FCURRENCYID nvarchar (255), 
                                                FEXPSUBMITAMOUNT decimal (23, 10), 
                                                FBORROWAMOUNT decimal (23, 10), 
                                                FPAYEDAMOUNT decimal (23, 10), 
                                                FOFFSETAMOUNT decimal (23, 10), 
                                                FUNPAIDAMOUNT decimal (23, 10),
                                                FDIGITS int 
                                                )";
        #endregion

        /// <summary>
        /// Unformatted row-sequence template read from the inherited KSQL_SEQ in Initialize.
        /// GetReportSql overwrites KSQL_SEQ with a formatted copy, so every format has to start
        /// from this saved template instead.
        /// </summary>
        private string ksqlSeq;
        /// <summary>
        /// Current organization ID as text, or empty when the context has no organization. It is
        /// the fallback whenever the filter leaves EXPENSEORGID blank.
        /// </summary>
        private string strCurrentOrgID;
        /// <summary>
        /// Advanced filter text copied from the filter parameters in GetReportSql, then read back
        /// by GetHighGradeFilterString, so it must be assigned before that call.
        /// </summary>
        private string _highGradeFilterString = string.Empty;
        /// <summary>
        /// 区域设置id
        /// </summary>
        protected Int32 LocaleId
        {
            get
            {
                // User locale LCID, used to pick the language of the column captions built in
                // GetReportHeaders.
                return base.Context.UserLocale.LCID;
            }
        }

        public TraceReimbService() { }
        /// <summary>
        /// 初始化服务插件
        /// </summary>
        public override void Initialize()
        {
            // Turns on group subtotals; the columns to total come from GetSummaryColumnInfo.
            this.ReportProperty.IsGroupSummary = true;
            // Keep the template before GetReportSql replaces KSQL_SEQ with its formatted form.
            this.ksqlSeq = KSQL_SEQ;
            // Registers the per-row decimal rules early so they are in place before any data is
            // produced.
            ControlPricePrecision();// 小数精度控制
            // An empty string here leads GetSqlWhere and GetReportTitles to take the organization
            // only from the filter.
            this.strCurrentOrgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Context.CurrentOrganizationInfo) ? string.Empty : this.Context.CurrentOrganizationInfo.ID.ToString();
        }
        /// <summary>
        /// 创建报表对外提供的可选字段
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override Kingdee.BOS.Core.Report.ReportHeader GetReportHeaders(IRptParams filter)
        {
            // Captions are loaded through the resource manager and shown in the user's locale. The
            // department column is added only when BorrowSource is "1", matching the fill query
            // that keeps departments.
            DynamicObject filterDy = filter.FilterParameter.CustomFilter;
            ReportHeader header = new ReportHeader();
            //插件创建的表头字段需要支持多语言
            header.AddChild("FCOSTORGID", new LocaleValue(ResManager.LoadKDString("费用承担组织", "003830000011785", SubSystemType.FIN), LocaleId));
            // Only the "1" path keeps FCOSTDEPTID as a real dimension; the other path writes 0 for
            // it, so it gets no column.
            if (filterDy["BorrowSource"].ToString() == "1")
            {
                header.AddChild("FCOSTDEPTID", new LocaleValue(ResManager.LoadKDString("费用承担部门", "003830000011786", SubSystemType.FIN), LocaleId));
            }
            header.AddChild("FPRODUCTID", new LocaleValue(ResManager.LoadKDString("费用承担产品", "003830000011792", SubSystemType.FIN), LocaleId));
            header.AddChild("FCONTACTUNIT", new LocaleValue(ResManager.LoadKDString("往来单位", "003830000011772", SubSystemType.FIN), LocaleId));
            header.AddChild("FEXPID", new LocaleValue(ResManager.LoadKDString("费用项目", "003830000012308", SubSystemType.FIN), LocaleId));
            header.AddChild("FCURRENCYID", new LocaleValue(ResManager.LoadKDString("币别", "003830000011773", SubSystemType.FIN), LocaleId));
            // Each amount column is declared as decimal, and the trailing true is passed for all
            // five amount columns alike.
            header.AddChild("FEXPSUBMITAMOUNT", new LocaleValue(ResManager.LoadKDString("费用发生金额", "003830000012309", SubSystemType.FIN), LocaleId), SqlStorageType.Sqldecimal, true);
            header.AddChild("FBORROWAMOUNT", new LocaleValue(ResManager.LoadKDString("冲借款金额", "003830000012310", SubSystemType.FIN), LocaleId), SqlStorageType.Sqldecimal, true);
            header.AddChild("FPAYEDAMOUNT", new LocaleValue(ResManager.LoadKDString("已付款金额", "003830000012311", SubSystemType.FIN), LocaleId), SqlStorageType.Sqldecimal, true);
            header.AddChild("FOFFSETAMOUNT", new LocaleValue(ResManager.LoadKDString("冲销金额", "003830000012312", SubSystemType.FIN), LocaleId), SqlStorageType.Sqldecimal, true);
            header.AddChild("FUNPAIDAMOUNT", new LocaleValue(ResManager.LoadKDString("报销未付款金额", "003830000012313", SubSystemType.FIN), LocaleId), SqlStorageType.Sqldecimal, true);
            // Numbers the leaf columns left to right from zero. With BorrowSource "1" there are 11
            // columns, indexed 0 to 10; otherwise 10 columns, indexed 0 to 9, so every column
            // after the missing department column moves down by one.
            int i = 0;
            foreach (ListHeader item in header.GetChilds())
            {
                if (item.GetChildCount() == 0)
                {
                    item.ColIndex = i++;
                }
            }
            return header;
        }

        /// <summary>
        /// 报表表头布局上需要的标题
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            ReportTitles titles = new ReportTitles();
            // 若过滤条件为空，则直接返回        
            DynamicObject filterObj = filter.FilterParameter.CustomFilter;
            // With no custom filter, no titles are added and the empty collection is returned.
            if (filterObj == null)
            {
                return titles;
            }
            string orgID = string.Empty;
            string orgName = string.Empty;
            string affiliationName = string.Empty;
            // A blank organization in the filter falls back to the current organization, the same
            // rule GetSqlWhere uses, so the title matches the rows.
            orgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterObj["EXPENSEORGID"]) ? this.strCurrentOrgID : filterObj["EXPENSEORGID"].ToString();
            orgName = CommonFunctionReport.GetOrgsName(orgID, Context);
            affiliationName = CommonFunctionReport.GetBaseDataName(filterObj, "Affiliation");
            // Keys of the header title controls that show the organization name and the
            // affiliation name.
            titles.AddTitle("FSettleOrg_H", orgName);
            titles.AddTitle("FAffiliation_H", affiliationName);
            return titles;
        }
        /// <summary>
        /// 创建报表SQL 和临时表
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="tableName"></param>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            string orderBy = filter.FilterParameter.SortString;
            DynamicObject filterObj = filter.FilterParameter.CustomFilter;
            // Without a custom filter there is nothing to filter by, so the base implementation
            // builds the table instead.
            if (filterObj == null)
            {
                base.BuilderReportSqlAndTempTable(filter, tableName);
                return;
            }
            // Start and end dates come from the filter; any value that fails IsValidDate is
            // widened to fixed far-past or far-future bounds, so a missing date never narrows the
            // range.
            DateTime FDateFrom = Convert.ToDateTime(filterObj["StartDate"]);
            DateTime FDateTo = Convert.ToDateTime(filterObj["EndDate"]);
            FDateFrom = DateTimeFormatUtils.IsValidDate(FDateFrom) ? FDateFrom : new DateTime(1800, 1, 1);
            FDateTo = DateTimeFormatUtils.IsValidDate(FDateTo) ? FDateTo : new DateTime(9999, 12, 30);

            // The session table is created, filled and read inside this scope, so both queries
            // have to stay within the using block.
            using (SessionScope sessionScope = new SessionScope())
            {
                // Returns the actual name of the session table built from the column layout above;
                // that name is passed to both the fill step and the final query.
                string tmpTableName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_ER_TraceReimb", _traceReimbTempTableDML);
                // "1" selects the reimbursement-only query grouped by department; any other value
                // selects the query that also counts payment bills and historical borrowings,
                // without departments.
                if (filterObj["BorrowSource"].ToString() == "1")
                {
                    GetExpenseReimbSql(tmpTableName, filter, FDateFrom, FDateTo);
                }
                else
                {
                    GetExpensePayReimbSql(tmpTableName, filter, FDateFrom, FDateTo);
                }
                // Runs after the fill, because it reads from tmpTableName and writes the final
                // rows into tableName.
                GetReportSql(tableName, tmpTableName, filter, orderBy);
            }

        }
        /// <summary>
        /// 需合计的列
        /// </summary>
        /// <returns></returns>
        public override List<SummaryField> GetSummaryColumnInfo(IRptParams filter)
        {
            // Only the five amount columns are summed in group subtotals; name and digit columns
            // get no total.
            var result = new List<SummaryField>()
            {
                new SummaryField("FEXPSUBMITAMOUNT", BOSEnums.Enu_SummaryType.SUM),
                new SummaryField("FBORROWAMOUNT", BOSEnums.Enu_SummaryType.SUM),
                new SummaryField("FPAYEDAMOUNT", BOSEnums.Enu_SummaryType.SUM),
                new SummaryField("FOFFSETAMOUNT", BOSEnums.Enu_SummaryType.SUM),
                new SummaryField("FUNPAIDAMOUNT", BOSEnums.Enu_SummaryType.SUM),
            };
            return result;
        }

        /// <summary>
        /// 部门费用报销跟踪
        /// </summary>
        /// <returns></returns>
        private void GetExpenseReimbSql(string tmpTableName, IRptParams filter, DateTime FDateFrom, DateTime FDateTo)
        {
            // Fills the session table from reimbursement entries only, using the same date range
            // for both branches. Entries are split by the sign of FPAYEDAMOUNT, then summed per
            // organization, department, product, contact unit, expense item and currency.
            StringBuilder sbSql = new StringBuilder();
            // No column list is given, so the outer SELECT's column order must match
            // _traceReimbTempTableDML.
            sbSql.AppendLine(string.Format("INSERT INTO {0} ", tmpTableName));
            // Unpaid is computed from the group totals as submitted minus borrow offset minus paid
            // minus write-off. Example: 1000 submitted, 200 borrow offset, 500 paid and 0
            // write-off give 300 unpaid.
            sbSql.AppendLine(@"SELECT  TEMP.FCOSTORGID 
               ,TEMP.FCOSTDEPTID 
               ,TEMP.FPRODUCTID 
               ,TEMP.FCONTACTUNITTYPE 
               ,TEMP.FCONTACTUNIT 
               ,TEMP.FEXPID 
               ,TEMP.FCURRENCYID 
               ,SUM(TEMP.FEXPSUBMITAMOUNT)                                                                        AS FEXPSUBMITAMOUNT 
               ,SUM(TEMP.FBORROWAMOUNT)                                                                           AS FBORROWAMOUNT 
               ,SUM(TEMP.FPAYEDAMOUNT)                                                                            AS FPAYEDAMOUNT 
               ,SUM(TEMP.FOFFSETAMOUNT)                                                                           AS FOFFSETAMOUNT 

               ,SUM(TEMP.FEXPSUBMITAMOUNT)-SUM(TEMP.FBORROWAMOUNT)-SUM(TEMP.FPAYEDAMOUNT)-SUM(TEMP.FOFFSETAMOUNT) AS FUNPAIDAMOUNT 
               ,0                                                                                                 AS FDIGITS");
            // The inner query is a UNION ALL of two branches. ALL keeps identical rows from
            // different entries, so each one still adds to the sums.
            sbSql.AppendLine("FROM(");
            // First branch: entries whose paid amount is zero or more contribute all four amounts,
            // with ISNULL turning missing values into 0 so the sums stay numeric.
            sbSql.AppendLine(
                       @"SELECT     T1.FEXPENSEORGID              AS FCOSTORGID 
	                                   ,T2.FEXPENSEDEPTENTRYID        AS FCOSTDEPTID 
	                                   ,T2.FPRODUCTID                 AS FPRODUCTID 
	                                   ,T1.FCONTACTUNITTYPE           AS FCONTACTUNITTYPE 
	                                   ,T1.FCONTACTUNIT               AS FCONTACTUNIT 
	                                   ,T2.FEXPID                     AS FEXPID 
	                                   ,T1.FCURRENCYID                AS FCURRENCYID 
	                                   ,ISNULL(T2.FEXPSUBMITAMOUNT,0) AS FEXPSUBMITAMOUNT 
	                                   ,ISNULL(T2.FBORROWAMOUNT,0)    AS FBORROWAMOUNT 
	                                   ,ISNULL(T2.FPAYEDAMOUNT,0)     AS FPAYEDAMOUNT 
	                                   ,ISNULL(T2.FOFFSETAMOUNT,0)    AS FOFFSETAMOUNT 
	                            FROM T_ER_EXPENSEREIMB T1
	                            INNER JOIN T_ER_EXPENSEREIMBENTRY T2
	                            ON T2.FID = T1.FID
	                            WHERE T1.FDOCUMENTSTATUS = 'C' 
                                AND T2.FPAYEDAMOUNT>=0");
            // Date limits apply to the header date of the reimbursement; every branch adds its own
            // limit because each is a separate SELECT.
            sbSql.AppendLine(DataWhereSql("T1.FDATE", FDateFrom, "T1.FDATE", FDateTo));
            sbSql.AppendLine(@"UNION ALL");
            // Second branch: entries with a negative paid amount contribute only their submitted
            // amount, and borrow, paid and write-off count as 0. For example, 300 submitted with
            // -50 paid adds 300 to the submitted total and nothing else.
            sbSql.AppendLine(
                @"SELECT     T1.FEXPENSEORGID             AS FCOSTORGID 
	                                   ,T2.FEXPENSEDEPTENTRYID       AS FCOSTDEPTID 
	                                   ,T2.FPRODUCTID                AS FPRODUCTID 
	                                   ,T1.FCONTACTUNITTYPE          AS FCONTACTUNITTYPE 
	                                   ,T1.FCONTACTUNIT              AS FCONTACTUNIT 
	                                   ,T2.FEXPID                    AS FEXPID 
	                                   ,T1.FCURRENCYID               AS FCURRENCYID 
	                                   ,ISNULL(T2.FEXPSUBMITAMOUNT,0)AS FEXPSUBMITAMOUNT 
	                                   ,0                            AS FBORROWAMOUNT 
	                                   ,0                            AS FPAYEDAMOUNT 
	                                   ,0                            AS FOFFSETAMOUNT 
	                            FROM T_ER_EXPENSEREIMB T1
	                            INNER JOIN T_ER_EXPENSEREIMBENTRY T2
	                            ON T2.FID = T1.FID
	                            WHERE T1.FDOCUMENTSTATUS = 'C' 
                                AND T2.FPAYEDAMOUNT<0");
            sbSql.AppendLine(DataWhereSql("T1.FDATE", FDateFrom, "T1.FDATE", FDateTo));
            // The alias TEMP is what the outer SELECT and GROUP BY refer to.
            sbSql.AppendLine(") TEMP ");
            // Grouping includes FCOSTDEPTID, so each department gets its own row on this path.
            sbSql.AppendLine(
                @" GROUP BY     TEMP.FCOSTORGID 
                                         , TEMP.FCOSTDEPTID
                                         , TEMP.FPRODUCTID
                                         , TEMP.FCONTACTUNITTYPE
                                         , TEMP.FCONTACTUNIT
                                         , TEMP.FEXPID
                                         , TEMP.FCURRENCYID ");

            // Runs the insert directly; nothing is returned, and the rows are read later by
            // GetReportSql.
            DBUtils.ExecuteWithTime(this.Context, sbSql.ToString(), null, 1000);
        }

        /// <summary>
        /// Fills the session table from reimbursements, payment bills and historical borrowings,
        /// with no department dimension. FCOSTDEPTID is written as 0 and left out of GROUP BY, so
        /// amounts from different departments merge into one row. Every branch must list its
        /// columns in the same order, because UNION ALL matches them by position and takes the
        /// names from the first branch.
        /// </summary>
        private void GetExpensePayReimbSql(string tmpTableName, IRptParams filter, DateTime FDateFrom, DateTime FDateTo)
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine(string.Format("INSERT INTO {0} ", tmpTableName));
            // The outer SELECT still names the columns in the session table's order. The inner
            // branches order them differently, which works because the outer SELECT refers to them
            // by name.
            sbSql.AppendLine(
@"SELECT  TEMP.FCOSTORGID 
       ,0                                                                                                                     AS FCOSTDEPTID 
       ,TEMP.FPRODUCTID
       ,TEMP.FCONTACTUNITTYPE 
       ,TEMP.FCONTACTUNIT 
       ,TEMP.FEXPID 
       ,TEMP.FCURRENCYID 
       ,SUM(TEMP.FEXPSUBMITAMOUNT)                                                                                            AS FEXPSUBMITAMOUNT 
       ,SUM(TEMP.FBORROWAMOUNT)                                                                                               AS FBORROWAMOUNT 
       ,SUM(TEMP.FPAYEDAMOUNT)                                                                                                AS FPAYEDAMOUNT 
       ,SUM(TEMP.FOFFSETAMOUNT)                                                                                               AS FOFFSETAMOUNT 
       ,SUM(TEMP.FEXPSUBMITAMOUNT)-SUM(TEMP.FBORROWAMOUNT)-SUM(TEMP.FPAYEDAMOUNT)-SUM(TEMP.FOFFSETAMOUNT)  AS FUNPAIDAMOUNT 
       ,0                                                                                                                     AS FDIGITS");
                sbSql.AppendLine("FROM(");
                // Reimbursement entries with zero or positive paid amounts contribute all four
                // amounts, as in the department path.
                sbSql.AppendLine(
                @"SELECT   T1.FEXPENSEORGID              AS FCOSTORGID 
	                                 ,T2.FEXPENSEDEPTENTRYID        AS FCOSTDEPTID 
	                                 ,T1.FCONTACTUNITTYPE           AS FCONTACTUNITTYPE 
	                                 ,T1.FCONTACTUNIT               AS FCONTACTUNIT 
	                                 ,T2.FEXPID                     AS FEXPID 
	                                 ,T1.FCURRENCYID                AS FCURRENCYID 
	                                 ,T2.FPRODUCTID                 AS FPRODUCTID 
	                                 ,ISNULL(T2.FEXPSUBMITAMOUNT,0) AS FEXPSUBMITAMOUNT 
	                                 ,ISNULL(T2.FBORROWAMOUNT,0)    AS FBORROWAMOUNT 
	                                 ,ISNULL(T2.FPAYEDAMOUNT,0)     AS FPAYEDAMOUNT 
	                                 ,ISNULL(T2.FOFFSETAMOUNT,0)    AS FOFFSETAMOUNT 
	                         FROM T_ER_EXPENSEREIMB T1
	                         INNER JOIN T_ER_EXPENSEREIMBENTRY T2
	                         ON T2.FID = T1.FID
                             WHERE T1.FDOCUMENTSTATUS = 'C' 
                             AND T2.FPAYEDAMOUNT>=0 
	                                ");
        sbSql.AppendLine(DataWhereSql("T1.FDATE", FDateFrom, "T1.FDATE", FDateTo));
        sbSql.AppendLine(@"UNION ALL");
                // Reimbursement entries with negative paid amounts contribute only the submitted
                // amount. This branch also writes 0 for the product, unlike the first branch,
                // which keeps the entry's product.
                sbSql.AppendLine(
                @"SELECT  T1.FEXPENSEORGID             AS FCOSTORGID 
	                               ,T2.FEXPENSEDEPTENTRYID       AS FCOSTDEPTID 
	                               ,T1.FCONTACTUNITTYPE          AS FCONTACTUNITTYPE 
	                               ,T1.FCONTACTUNIT              AS FCONTACTUNIT 
	                               ,T2.FEXPID                    AS FEXPID 
	                               ,T1.FCURRENCYID               AS FCURRENCYID 
	                               ,0                            AS FPRODUCTID 
	                               ,ISNULL(T2.FEXPSUBMITAMOUNT,0)AS FEXPSUBMITAMOUNT 
	                               ,0                            AS FBORROWAMOUNT 
	                               ,0                            AS FPAYEDAMOUNT 
	                               ,0                            AS FOFFSETAMOUNT 
	                        FROM T_ER_EXPENSEREIMB T1
	                        INNER JOIN T_ER_EXPENSEREIMBENTRY T2
	                        ON T2.FID = T1.FID
	                        WHERE T1.FDOCUMENTSTATUS = 'C' 
	                        AND T2.FPAYEDAMOUNT<0 ");
        sbSql.AppendLine(DataWhereSql("T1.FDATE", FDateFrom, "T1.FDATE", FDateTo));
        // From here, each branch takes amounts from payment bills, using the bill's settlement
        // organization, settlement currency and bill date.
        sbSql.AppendLine(@"UNION ALL");
                #region 可选拆单方式--费用申请单
                // Payments whose source row is an expense request count as borrow amounts, using
                // the real paid amount of the source entry. The inner joins to the contact view
                // and the expense table drop rows whose contact unit or expense item has no match.
                sbSql.AppendLine(
                @"SELECT  B.FSETTLEORGID     AS FCOSTORGID 
	                               ,A.FEXPENSEDEPTID   AS FCOSTDEPTID 
	                               ,B.FCONTACTUNITTYPE AS FCONTACTUNITTYPE 
	                               ,B.FCONTACTUNIT     AS FCONTACTUNIT 
	                               ,A.FSRCCOSTID       AS FEXPID 
	                               ,B.FSETTLECUR       AS FCURRENCYID 
	                               ,0                  AS FPRODUCTID 
	                               ,0                  AS FEXPSUBMITAMOUNT 
	                               ,A.FREALPAYAMOUNT   AS FBORROWAMOUNT 
	                               ,0                  AS FPAYEDAMOUNT 
	                               ,0                  AS FOFFSETAMOUNT 
	                        FROM T_AP_PAYBILL B
	                        INNER JOIN T_AP_PAYBILLSRCENTRY A
	                        ON A.FID = B.FID AND A.FSOURCETYPE IN ('ER_ExpenseRequest', 'ER_ExpenseRequest_Travel')
	                        INNER JOIN V_FIN_CONTACTTYPE E
	                        ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
	                        INNER JOIN T_BD_EXPENSE F
	                        ON A.FSRCCOSTID = F.FEXPID
	                        WHERE B.FDOCUMENTSTATUS = 'C' 
	                        AND b.FSOURCESYSTEM = '5' ");
                sbSql.AppendLine(DataWhereSql("B.FDATE", FDateFrom, "B.FDATE", FDateTo));
                sbSql.AppendLine(@"UNION ALL");
                // Same borrow amount, but for payments that reach an expense request through a
                // payment application entry matched on its bill and row IDs.
                sbSql.AppendLine(
                @"SELECT  B.FSETTLEORGID     AS FCOSTORGID 
	                               ,A.FEXPENSEDEPTID   AS FCOSTDEPTID 
	                               ,B.FCONTACTUNITTYPE AS FCONTACTUNITTYPE 
	                               ,B.FCONTACTUNIT     AS FCONTACTUNIT 
	                               ,A.FSRCCOSTID       AS FEXPID 
	                               ,B.FSETTLECUR       AS FCURRENCYID 
	                               ,0                  AS FPRODUCTID 
	                               ,0                  AS FEXPSUBMITAMOUNT 
	                               ,A.FREALPAYAMOUNT   AS FBORROWAMOUNT 
	                               ,0                  AS FPAYEDAMOUNT 
	                               ,0                  AS FOFFSETAMOUNT 
	                        FROM T_AP_PAYBILL B
	                        INNER JOIN T_AP_PAYBILLSRCENTRY A
	                        ON A.FID = B.FID AND A.FSOURCETYPE = 'CN_PAYAPPLY'
	                        INNER JOIN T_CN_PAYAPPLYENTRY D
	                        ON D.FID=A.FSRCBILLID AND D.FENTRYID=A.FSRCROWID AND D.FSOURCETYPE IN ('ER_ExpenseRequest', 'ER_ExpenseRequest_Travel')
	                        INNER JOIN V_FIN_CONTACTTYPE E
	                        ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
	                        INNER JOIN T_BD_EXPENSE F
	                        ON A.FSRCCOSTID = F.FEXPID
	                        WHERE B.FDOCUMENTSTATUS = 'C' 
	                        AND b.FSOURCESYSTEM = '5' ");
                sbSql.AppendLine(DataWhereSql("B.FDATE", FDateFrom, "B.FDATE", FDateTo));
                sbSql.AppendLine(@"UNION ALL");
                #endregion
                #region 可选拆单方式--费用报销单
                // Payments sourced directly from reimbursement bills count as paid amounts, not
                // borrow amounts.
                sbSql.AppendLine(
                @"SELECT  B.FSETTLEORGID     AS FCOSTORGID 
	                               ,A.FEXPENSEDEPTID   AS FCOSTDEPTID 
	                               ,B.FCONTACTUNITTYPE AS FCONTACTUNITTYPE 
	                               ,B.FCONTACTUNIT     AS FCONTACTUNIT 
	                               ,A.FSRCCOSTID       AS FEXPID 
	                               ,B.FSETTLECUR       AS FCURRENCYID 
	                               ,0                  AS FPRODUCTID 
	                               ,0                  AS FEXPSUBMITAMOUNT 
	                               ,0                  AS FBORROWAMOUNT 
	                               ,A.FREALPAYAMOUNT   AS FPAYEDAMOUNT 
	                               ,0                  AS FOFFSETAMOUNT 
	                        FROM T_AP_PAYBILL B
	                        INNER JOIN T_AP_PAYBILLSRCENTRY A
	                        ON A.FID = B.FID AND A.FSOURCETYPE IN ('ER_ExpReimbursement', 'ER_ExpReimbursement_Travel')
	                        INNER JOIN V_FIN_CONTACTTYPE E
	                        ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
	                        INNER JOIN T_BD_EXPENSE F
	                        ON A.FSRCCOSTID = F.FEXPID
	                        WHERE B.FDOCUMENTSTATUS = 'C' 
	                        AND B.FSOURCESYSTEM = '5' ");
                sbSql.AppendLine(DataWhereSql("B.FDATE", FDateFrom, "B.FDATE", FDateTo));
                sbSql.AppendLine(@"UNION ALL");
                // Paid amounts for payments that reach a reimbursement bill through a payment
                // application entry.
                sbSql.AppendLine(
                @"SELECT  B.FSETTLEORGID     AS FCOSTORGID 
	                               ,A.FEXPENSEDEPTID   AS FCOSTDEPTID 
	                               ,B.FCONTACTUNITTYPE AS FCONTACTUNITTYPE 
	                               ,B.FCONTACTUNIT     AS FCONTACTUNIT 
	                               ,A.FSRCCOSTID       AS FEXPID 
	                               ,B.FSETTLECUR       AS FCURRENCYID 
	                               ,0                  AS FPRODUCTID 
	                               ,0                  AS FEXPSUBMITAMOUNT 
	                               ,0                  AS FBORROWAMOUNT 
	                               ,A.FREALPAYAMOUNT   AS FPAYEDAMOUNT 
	                               ,0                  AS FOFFSETAMOUNT 
	                        FROM T_AP_PAYBILL B
	                        INNER JOIN T_AP_PAYBILLSRCENTRY A
	                        ON A.FID = B.FID AND A.FSOURCETYPE ='CN_PAYAPPLY'
	                        INNER JOIN T_CN_PAYAPPLYENTRY D
	                        ON D.FID=A.FSRCBILLID AND D.FENTRYID=A.FSRCROWID AND D.FSOURCETYPE IN ('ER_ExpReimbursement', 'ER_ExpReimbursement_Travel')
	                        INNER JOIN V_FIN_CONTACTTYPE E
	                        ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
	                        INNER JOIN T_BD_EXPENSE F
	                        ON A.FSRCCOSTID = F.FEXPID
	                        WHERE B.FDOCUMENTSTATUS = 'C' 
	                        AND B.FSOURCESYSTEM = '5' ");
                sbSql.AppendLine(DataWhereSql("B.FDATE", FDateFrom, "B.FDATE", FDateTo));
                sbSql.AppendLine(@"UNION ALL");
                #endregion
                #region 历史冲借款单
                // Historical borrowing entries add their original amount as borrow. Any entry
                // referenced from the payment source link table under this table's name is skipped
                // by the NOT EXISTS.
                sbSql.AppendLine(
                @"SELECT  A.FORGID           AS FCOSTORGID 
                                   ,B.FBORROWDEPTID   AS FCOSTDEPTID 
                                   ,B.FCONTACTUNITTYPE AS FCONTACTUNITTYPE 
                                   ,B.FCONTACTUNIT     AS FCONTACTUNIT 
                                   ,B.FEXPENSEITEMID   AS FEXPID 
                                   ,B.FCURRENCYID      AS FCURRENCYID 
                                   ,0                  AS FPRODUCTID 
                                   ,0                  AS FEXPSUBMITAMOUNT 
                                   ,B.FORGAMOUNT       AS FBORROWAMOUNT 
                                   ,0                  AS FPAYEDAMOUNT 
                                   ,0                  AS FOFFSETAMOUNT 
                            FROM T_ER_HISBORROWENTRY B
                            INNER JOIN T_ER_HISBORROW A
                            ON A.FID = B.FID
                            INNER JOIN V_FIN_CONTACTTYPE E
                            ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
                            INNER JOIN T_BD_EXPENSE F
                            ON B.FEXPENSEITEMID = F.FEXPID
                            WHERE A.FDOCUMENTSTATUS = 'C' 
                            AND NOT EXISTS ( 
                            SELECT  1
                            FROM T_AP_PAYBILLSRCENTRY_LK LK
                            WHERE B.FENTRYID=LK.FSID 
                            AND LK.FSTABLENAME='T_ER_HISBORROWENTRY' )");
                // Historical borrowings are limited by the entry's borrow date, not a header date.
                sbSql.AppendLine(DataWhereSql("B.FBORROWDATE", FDateFrom, "B.FBORROWDATE", FDateTo));
                sbSql.AppendLine(") TEMP");
                // Applied to the union rows before grouping: rows whose submitted, borrow and paid
                // amounts are all 0 are dropped. Write-off is not checked here.
                sbSql.AppendLine(@"WHERE TEMP.FEXPSUBMITAMOUNT<>0 OR TEMP.FBORROWAMOUNT<>0 OR TEMP.FPAYEDAMOUNT<>0");
                #endregion
                // Grouping leaves out the department, so one row per organization, contact unit,
                // expense item, currency and product remains.
                sbSql.AppendLine(
                @"GROUP BY     TEMP.FCOSTORGID 
                                         ,TEMP.FCONTACTUNITTYPE 
                                         ,TEMP.FCONTACTUNIT 
                                         ,TEMP.FEXPID 
                                         ,TEMP.FCURRENCYID 
                                         ,TEMP.FPRODUCTID ");

            // Runs the insert directly; GetReportSql then reads the rows from the session table.
            DBUtils.ExecuteWithTime(this.Context, sbSql.ToString(), null, 1000);
        }
        /// <summary>
        /// Builds the extra " AND ..." conditions for the final query. The aliases b, c, d and e
        /// refer to the department, material, contact view and expense joins in GetReportSql, so
        /// this text is only valid appended there. An empty result adds no conditions.
        /// </summary>
        private string GetSqlWhere(DynamicObject filterObj)
        {
            StringBuilder sqlWhere = new StringBuilder();
            // 财务组织
            string orgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterObj["EXPENSEORGID"]) ? strCurrentOrgID : filterObj["EXPENSEORGID"].ToString();
            // A blank affiliation counts as 0, which means no affiliation filter.
            long affiliationId = ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterObj["Affiliation_Id"]) ? 0 : Convert.ToInt64(filterObj["Affiliation_Id"]);
            // With an affiliation, the organizations in it under the chosen organization are kept
            // only when the user also has permission for them.
            if (affiliationId != 0)
            {
                IOrganizationService orgService = Kingdee.BOS.App.ServiceHelper.GetService<IOrganizationService>();
                var ids = orgService.GetOrgsInAffiliation(this.Context, Convert.ToInt64(orgID), affiliationId);
                // 权限过滤
                List<long> OrgPermissionList = CommonFunction.GetPermissionOrgIdList(this.Context, this.BusinessInfo.GetForm().Id, "6e44119a58cb4a8e86f6c385e14a17ad");
                // Keeps only organization IDs that are also in the permission list.
                ids = ids.FindAll(o => OrgPermissionList.Contains(o));
                // An empty list becomes "in (0)" so the SQL stays valid.
                sqlWhere.AppendFormat(" AND TEMP.FCOSTORGID in ({0})", ids.Count == 0 ? "0" : string.Join(",", ids));
            }
            else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(orgID))
            {
                // The organization text goes through ToIdListSql, so only numeric IDs reach the
                // SQL.
                sqlWhere.AppendFormat(" AND TEMP.FCOSTORGID in ({0})", ToIdListSql(orgID));
            }
            // The contact type is compared as text on the session table, before any name lookup.
            string contactType = ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterObj["CONTACTUNITTYPE"]) ? string.Empty : filterObj["CONTACTUNITTYPE"].ToString();
            string contactUnitFrom = CommonFunctionReport.GetBaseDataNumber(filterObj, "CONTACTUNITFrom");
            string contactUnitTo = CommonFunctionReport.GetBaseDataNumber(filterObj, "CONTACTUNITTo");
            if (!string.IsNullOrWhiteSpace(contactType))
            {
                // Quotes are doubled by EscapeSqlString so the value stays inside its string
                // literal.
                sqlWhere.AppendFormat(" AND TEMP.FCONTACTUNITTYPE = '{0}'", EscapeSqlString(contactType));
            }
            if (!string.IsNullOrWhiteSpace(contactUnitFrom))
            {
                // Range bounds compare base-data numbers as text, not as numbers. For example,
                // "10" sorts before "9", so a range from "10" to "9" matches nothing.
                sqlWhere.AppendFormat(" AND d.FNUMBER >= '{0}'", EscapeSqlString(contactUnitFrom));
            }
            if (!string.IsNullOrWhiteSpace(contactUnitTo))
            {
                sqlWhere.AppendFormat(" AND d.FNUMBER <= '{0}'", EscapeSqlString(contactUnitTo));
            }

            // The currency filter is the selected base-data object; its Id is written into the SQL
            // unquoted.
            DynamicObject currency = filterObj["Currency"] as DynamicObject;
            if (currency != null && currency["Id"] != null)
            {
                sqlWhere.AppendFormat(" AND TEMP.FCURRENCYID = {0}", currency["Id"]);
            }

            string expTypeFrom = CommonFunctionReport.GetBaseDataNumber(filterObj, "EXPIDFrom");
            string expTypeTo = CommonFunctionReport.GetBaseDataNumber(filterObj, "EXPIDTo");
            // Expense item range uses alias e, the expense table joined in GetReportSql.
            if (!string.IsNullOrWhiteSpace(expTypeFrom))
            {
                sqlWhere.AppendFormat(" AND e.FNUMBER >= '{0}' ", EscapeSqlString(expTypeFrom));
            }
            if (!string.IsNullOrWhiteSpace(expTypeTo))
            {
                sqlWhere.AppendFormat(" AND e.FNUMBER <= '{0}'", EscapeSqlString(expTypeTo));
            }

            string deptFrom = CommonFunctionReport.GetBaseDataNumber(filterObj, "EXPENSEDEPTIDFrom");
            string deptTo = CommonFunctionReport.GetBaseDataNumber(filterObj, "EXPENSEDEPTIDTo");
            if (!string.IsNullOrWhiteSpace(deptFrom))
            {
                // Department range uses alias b. On the non-"1" path every row has department 0,
                // so a department range here can only match rows whose department join finds a
                // number.
                sqlWhere.AppendFormat(" AND b.FNUMBER >= '{0}' ", EscapeSqlString(deptFrom));
            }
            if (!string.IsNullOrWhiteSpace(deptTo))
            {
                sqlWhere.AppendFormat(" AND b.FNUMBER <= '{0}'", EscapeSqlString(deptTo));
            }

            string productFrom = CommonFunctionReport.GetBaseDataNumber(filterObj, "PRODUCTIDFrom");
            string productTo = CommonFunctionReport.GetBaseDataNumber(filterObj, "PRODUCTIDTo");
            if (!string.IsNullOrWhiteSpace(productFrom))
            {
                // Product range uses alias c, the material table joined on the product ID.
                sqlWhere.AppendFormat(" AND c.FNUMBER >= '{0}' ", EscapeSqlString(productFrom));
            }
            if (!string.IsNullOrWhiteSpace(productTo))
            {
                sqlWhere.AppendFormat(" AND c.FNUMBER <= '{0}'", EscapeSqlString(productTo));
            }
            return sqlWhere.ToString();
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            // Doubles single quotes for a SQL string literal, and null passes through unchanged.
            // Example: O'Neil becomes O''Neil.
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// 只保留数字组织ID
        /// </summary>
        private static string ToIdListSql(string ids)
        {
            // Splits on commas, trims each part and keeps only parts that parse as long. Example:
            // "101, 102,abc" gives "101,102".
            List<long> idList = new List<long>();
            foreach (string part in ids.Split(','))
            {
                long id;
                if (long.TryParse(part.Trim(), out id))
                {
                    idList.Add(id);
                }
            }
            // No valid IDs gives "0", so "in (...)" is never empty.
            return idList.Count == 0 ? "0" : string.Join(",", idList);
        }

        /// <summary>
        /// Returns an " AND col &gt;= ... AND col &lt;= ..." fragment that inclusively bounds a
        /// date column. Each value is written as text with seconds precision and converted back to
        /// DATETIME in SQL.
        /// </summary>
        private string DataWhereSql(string FDateFrom, DateTime FDateFromValue, string FDateTo, DateTime FDateToValue)
        {
            string sqlPara = string.Empty;
            // Both bounds are inclusive. Because the end value keeps its time of day, rows later
            // on the end date than that time are excluded.
            sqlPara = string.Format(" AND {0} >= CONVERT(DATETIME,'{1}') AND {2} <= CONVERT(DATETIME,'{3}') ", FDateFrom, FDateFromValue.ToString("yyyy-MM-dd HH:mm:ss"), FDateTo, FDateToValue.ToString("yyyy-MM-dd HH:mm:ss"));
            return sqlPara;
        }

        /// <summary>
        /// Final pass: reads the session table, replaces IDs with names in the user's locale, adds
        /// digits and a row sequence, filters, and selects everything INTO the table the framework
        /// supplied.
        /// </summary>
        private void GetReportSql(string tableName, string tmpTableName, IRptParams filter, string orderBy)
        {
            // 排序字段
            string sortString = orderBy;
            // Without a sort from the user, rows are ordered by organization, contact unit,
            // expense item and currency.
            if (string.IsNullOrWhiteSpace(orderBy))
            {
                sortString = "TEMP.FCOSTORGID ASC,TEMP.FCONTACTUNIT ASC,TEMP.FEXPID ASC,TEMP.FCURRENCYID ASC";
            }
            else
            {
                // Prefixes every sort column with TEMP. Example: "FEXPID DESC,FCURRENCYID ASC"
                // becomes "TEMP.FEXPID DESC,TEMP.FCURRENCYID ASC".
                sortString = "TEMP." + sortString.Replace(",", ",TEMP.");
            }
            // The saved template is formatted with the sort text and stored back in KSQL_SEQ,
            // which the SELECT below uses.
            this.KSQL_SEQ = string.Format(ksqlSeq, sortString);
            string where = string.Empty;
            int localeId = this.Context.UserLocale.LCID;

            DynamicObject filterObj = filter.FilterParameter.CustomFilter;

            // 过虑框方案过虑字符 
            this._highGradeFilterString = filter.FilterParameter.FilterString;
            // Must come after _highGradeFilterString is set above, since it reads that field.
            string highGradeFilterString = this.GetHighGradeFilterString();

            StringBuilder sbSql = new StringBuilder();
            // Each ID column is replaced by its localized name under the same column name.
            // FCONTACTUNITTYPE keeps the form ID from the contact view.
            sbSql.AppendLine("SELECT FEXPENSEORGID.FNAME AS FCOSTORGID,FEXPENSEDEPTID.FNAME AS FCOSTDEPTID,FPRODUCTID.FNAME AS FPRODUCTID,");
            sbSql.AppendLine("d.FFORMID AS FCONTACTUNITTYPE,FCONTACTUNIT.FNAME AS FCONTACTUNIT,FEXPID.FNAME AS FEXPID,FCURRENCYID.FNAME AS FCURRENCYID,");
            sbSql.AppendLine("TEMP.FEXPSUBMITAMOUNT AS FEXPSUBMITAMOUNT,TEMP.FBORROWAMOUNT AS FBORROWAMOUNT,");
            sbSql.AppendLine("TEMP.FPAYEDAMOUNT AS FPAYEDAMOUNT,TEMP.FOFFSETAMOUNT AS FOFFSETAMOUNT,");
            // FDIGITS now takes the currency's amount digits from table f, replacing the 0 stored
            // in the session table.
            sbSql.AppendFormat("TEMP.FUNPAIDAMOUNT AS FUNPAIDAMOUNT,f.FAMOUNTDIGITS AS FDIGITS,{0} ", string.Format(this.KSQL_SEQ, orderBy));
            sbSql.AppendFormat(" INTO {0} FROM {1} TEMP ", tableName, tmpTableName);
            // Every join is LEFT, so rows with no matching master or name record stay in the
            // report with empty names. Each _L join also matches on the user's LCID to get one
            // name per row.
            sbSql.AppendLine("LEFT JOIN T_ORG_ORGANIZATIONS a ON TEMP.FCOSTORGID = a.FORGID ");
            sbSql.AppendFormat("LEFT JOIN T_ORG_ORGANIZATIONS_L FEXPENSEORGID ON TEMP.FCOSTORGID = FEXPENSEORGID.FORGID AND FEXPENSEORGID.FLOCALEID = {0} ", localeId);
            sbSql.AppendLine("LEFT JOIN T_BD_DEPARTMENT b ON TEMP.FCOSTDEPTID=b.FDEPTID");
            sbSql.AppendFormat("LEFT JOIN T_BD_DEPARTMENT_L FEXPENSEDEPTID ON TEMP.FCOSTDEPTID = FEXPENSEDEPTID.FDEPTID AND FEXPENSEDEPTID.FLOCALEID = {0} ", localeId);
            sbSql.AppendLine("LEFT JOIN T_BD_MATERIAL c ON TEMP.FPRODUCTID = c.FMATERIALID ");
            sbSql.AppendFormat("LEFT JOIN T_BD_MATERIAL_L FPRODUCTID ON TEMP.FPRODUCTID = FPRODUCTID.FMATERIALID AND FPRODUCTID.FLOCALEID = {0} ", localeId);
            sbSql.AppendLine("LEFT JOIN V_FIN_CONTACTTYPE d ON TEMP.FCONTACTUNITTYPE = d.FFORMID AND TEMP.FCONTACTUNIT= d.FITEMID");
            sbSql.AppendFormat("LEFT JOIN V_FIN_CONTACTTYPE_L FCONTACTUNIT ON d.FITEMID = FCONTACTUNIT.FITEMID AND d.FFORMID = FCONTACTUNIT.FFORMID AND FCONTACTUNIT.FLOCALEID = {0} ", localeId);
            sbSql.AppendLine("LEFT JOIN T_BD_EXPENSE e ON TEMP.FEXPID=e.FEXPID ");
            sbSql.AppendFormat("LEFT JOIN T_BD_EXPENSE_L FEXPID ON FEXPID.FEXPID = TEMP.FEXPID AND FEXPID.FLOCALEID = {0} ", localeId);
            sbSql.AppendLine("LEFT JOIN T_BD_CURRENCY f ON TEMP.FCURRENCYID = f.FCURRENCYID ");
            sbSql.AppendFormat("LEFT JOIN T_BD_CURRENCY_L FCURRENCYID ON TEMP.FCURRENCYID = FCURRENCYID.FCURRENCYID AND FCURRENCYID.FLOCALEID = {0} ", localeId);
            // Keeps only rows where at least one amount is positive. Example: a row with 500
            // borrowed and nothing else has -500 unpaid, but it stays because borrow is above 0.
            sbSql.AppendLine("WHERE (FEXPSUBMITAMOUNT>0 OR FBORROWAMOUNT>0 OR FPAYEDAMOUNT>0 OR FOFFSETAMOUNT>0 OR FUNPAIDAMOUNT>0) ");
            where = GetSqlWhere(filterObj);
            // User conditions from GetSqlWhere come after the fixed WHERE, and each one starts
            // with AND.
            if (!ObjectUtils.IsNullOrEmpty(where))
            {
                sbSql.Append(where);
            }
            // Advanced filter conditions are appended last, after their column names have been
            // mapped to the aliases used here.
            if (!string.IsNullOrWhiteSpace(highGradeFilterString))
            {
                sbSql.AppendFormat(" AND {0}", highGradeFilterString);
            }
            // Runs the SELECT ... INTO, which creates and fills the framework's report table.
            DBUtils.Execute(this.Context, sbSql.ToString());
        }

        /// <summary>
        /// 获取高级过滤字串。(值已将关键字加上表别名。)
        /// </summary>
        /// <returns></returns>
        private string GetHighGradeFilterString()
        {
            // Maps report column names in the advanced filter to the expressions of the final
            // query. Name columns map to their localized name fields, and amount columns map to
            // their TEMP columns. Returns null when there is no filter.
            string highGradeFilterString = this._highGradeFilterString;
            if (string.IsNullOrWhiteSpace(highGradeFilterString))
            {
                return null;
            }
            // Every occurrence is rewritten by plain substring replacement, including any inside
            // quoted values.
            highGradeFilterString = highGradeFilterString.Replace("FCOSTORGID", "FEXPENSEORGID.FNAME");
            highGradeFilterString = highGradeFilterString.Replace("FCOSTDEPTID", "FEXPENSEDEPTID.FNAME");
            highGradeFilterString = highGradeFilterString.Replace("FPRODUCTID", "FPRODUCTID.FNAME");
            // FCONTACTUNITTYPE has to be replaced before FCONTACTUNIT. Otherwise
            // "FCONTACTUNITTYPE" would first turn into "FCONTACTUNIT.FNAMETYPE".
            highGradeFilterString = highGradeFilterString.Replace("FCONTACTUNITTYPE", "d.FFORMID");
            highGradeFilterString = highGradeFilterString.Replace("FCONTACTUNIT", "FCONTACTUNIT.FNAME");
            highGradeFilterString = highGradeFilterString.Replace("FEXPID", "FEXPID.FNAME");
            highGradeFilterString = highGradeFilterString.Replace("FCURRENCYID", "FCURRENCYID.FNAME");
            // Amount columns are prefixed with TEMP to point at the session table's columns.
            highGradeFilterString = highGradeFilterString.Replace("FEXPSUBMITAMOUNT", "TEMP.FEXPSUBMITAMOUNT");
            highGradeFilterString = highGradeFilterString.Replace("FBORROWAMOUNT", "TEMP.FBORROWAMOUNT");
            highGradeFilterString = highGradeFilterString.Replace("FPAYEDAMOUNT", "TEMP.FPAYEDAMOUNT");
            highGradeFilterString = highGradeFilterString.Replace("FOFFSETAMOUNT", "TEMP.FOFFSETAMOUNT");
            highGradeFilterString = highGradeFilterString.Replace("FUNPAIDAMOUNT", "TEMP.FUNPAIDAMOUNT");
            return highGradeFilterString;
        }

        /// <summary>
        /// 设置金额精度
        /// </summary>
        private void ControlPricePrecision()
        {
            // Each amount column takes its decimal places from the same row's FDIGITS, which
            // GetReportSql fills from the currency. A currency with 2 amount digits shows all five
            // amounts to 2 places.
            List<DecimalControlField> decimalControlFieldList = new List<DecimalControlField>();
            decimalControlFieldList.Add(new DecimalControlField("FDIGITS", "FEXPSUBMITAMOUNT"));
            decimalControlFieldList.Add(new DecimalControlField("FDIGITS", "FBORROWAMOUNT"));
            decimalControlFieldList.Add(new DecimalControlField("FDIGITS", "FPAYEDAMOUNT"));
            decimalControlFieldList.Add(new DecimalControlField("FDIGITS", "FOFFSETAMOUNT"));
            decimalControlFieldList.Add(new DecimalControlField("FDIGITS", "FUNPAIDAMOUNT"));
            // Stored on the report properties, so the rules apply when the report rows are shown.
            this.ReportProperty.DecimalControlFieldList = decimalControlFieldList;
        }
    }
}
