/*
 * Builds a report of loans whose repayment is due or nearly due, with the outstanding amount per
 * loan line and how many days it is overdue or still has left. Initialize saves the
 * sequence-column template and the login organization, which later steps read.
 * BuilderReportSqlAndTempTable then runs a fixed sequence against session temp tables. It inserts
 * borrowing expense requests, then historical borrow entries, then fills the overdue and
 * not-yet-due day counts. It then copies only the rows passing the grid filter and a non-zero
 * balance into a second table, and finally selects them with a row number into the report table.
 * Titles, headers, the summed amount column and per-row decimal places are supplied separately.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.App.Core;
using Kingdee.K3.FIN.ER.App.Core;
using System;
using System.Collections.Generic;
using System.Text;
using System.Transactions;

namespace Kingdee.K3.FIN.ER.App.Report
{
    /// <summary>
    /// 借款到期提醒表
    /// </summary>
    public class BorrowEndTimeWarnReport : SysReportBaseService
    {
        /// <summary>
        /// 查询的字段
        /// </summary>
        private const string _ExpenseReqTempTableDML =
                                        @"(
                                               FEXPENSEORG          nvarchar(255)        not null default '',
                                               FEXPENSEDEPT         nvarchar(255)        null default '',
                                               FCONTACTUNITTYPE     VARCHAR(36)         NOT NULL DEFAULT '',
                                               FCONTACTUNIT         nvarchar(255)        not null default '',
                                               FCURRENCY            nvarchar(255)        not null default '',
                                               FBILLTYPEID          nvarchar(255)        not null default '',
                                               FBILLNO              nvarchar(255)        not null default '',
                                               FREQUESTORGID        nvarchar(255)        not null default '',
                                               FREQUESTDEPTID       nvarchar(255)        null default '',
                                               FPROPOSERID          nvarchar(255)        null default '',
                                               FEXPENSEITEMID       nvarchar(255)        not null default '',
                                               FBEGINDATE           datetime             null,
                                               FENDDATE             datetime             null,
                                               FBORROWAMOUNT        decimal(23,10)       not null default 0,
                                               FOVERDAYS            int                  not null default 0,
                                               FTODAYS              int                  not null default 0,
                                               FWARNDATE            datetime             null,
                                               FDIGITS              int                  not null default 0
                                            )";

        /// <summary>
        /// 带序号的临时表sql
        /// </summary>
        private string ksqlSeq;

        /// <summary>
        /// 当前登录组织
        /// </summary>
        private string sCurrentOrgID;

        /// <summary>
        /// 初始化
        /// </summary>
        public override void Initialize()
        {
            // Keeps the unformatted sequence template. GetReportSql overwrites KSQL_SEQ with a
            // copy formatted with the sort order, so each later format must start from this saved
            // template and not from an already-formatted string.
            this.ksqlSeq = this.KSQL_SEQ;

            // 获取当前登录组织[用于取数过滤]
            this.sCurrentOrgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Context.CurrentOrganizationInfo) ? string.Empty : this.Context.CurrentOrganizationInfo.ID.ToString();

            // 界面上展示汇总方案
            this.ReportProperty.IsGroupSummary = true;

            // 控制尚未还款金额的小数位数
            this.ControlPricePrecision();
        }

        /// <summary>
        /// 报表标题
        /// </summary>
        /// <param name="filter">过滤器</param>
        /// <returns>报表标题</returns>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            // An empty title set is still returned when there is no custom filter, so the header
            // captions appear without values.
            ReportTitles reportTitle = new ReportTitles();
            DynamicObject filterObject = filter.FilterParameter.CustomFilter;
            if (filterObject == null)
            {
                return reportTitle;
            }

            string sOrgID = string.Empty;
            string sOrgName = string.Empty;

            string sAffiliationName = string.Empty;

            // 费用承担组织[当没传入组织时，默认用当前登录组织]
            sOrgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterObject["EXPENSEORGID"]) ? this.sCurrentOrgID : filterObject["EXPENSEORGID"].ToString();
            // Uses whichever id was chosen above: the filter's organization, or the login
            // organization when that field is blank, which is empty if neither is set.
            sOrgName = CommonFunctionReport.GetOrgsName(sOrgID, this.Context);
            reportTitle.AddTitle("FEXPENSEORGID_H", sOrgName);

            // 接上是否选择下级组织
            sAffiliationName = CommonFunctionReport.GetBaseDataName(filterObject, "Affiliation");
            // The affiliation title is the name of the affiliation chosen in the filter, shown
            // alongside the organization it was applied to.
            reportTitle.AddTitle("FAffiliation_H", sAffiliationName);
            // The warn date is shown as a short date; a null filter value would convert to
            // DateTime.MinValue.
            reportTitle.AddTitle("FWarnDate_H", Convert.ToDateTime(filterObject["WarnDate"]).ToShortDateString());
            return reportTitle;
        }

        /// <summary>
        /// 报表表头
        /// </summary>
        /// <param name="filter">过滤器</param>
        /// <returns>报表表头</returns>
        public override ReportHeader GetReportHeaders(IRptParams filter)
        {
            // Headers depend only on the user's locale, not on filter values, so the filter is
            // passed through unused.
            ReportHeader header = this.BuildHeader(filter);

            return header;
        }

        /// <summary>
        /// 构造报表头
        /// </summary>
        /// <param name="filter">过滤器</param>
        /// <returns>报表头</returns>
        private ReportHeader BuildHeader(IRptParams filter)
        {
            ReportHeader header = new ReportHeader();

            // 添加列
            // 1：列标识
            // 2：列名
            // 3：列类型，(小数，字符，日期等)
            header.AddChild("FEXPENSEORG", new LocaleValue(ResManager.LoadKDString("费用承担组织", "003830000011785", SubSystemType.FIN), this.Context.UserLocale.LCID));
            header.AddChild("FEXPENSEDEPT", new LocaleValue(ResManager.LoadKDString("费用承担部门", "003830000011786", SubSystemType.FIN), this.Context.UserLocale.LCID));
            header.AddChild("FCONTACTUNIT", new LocaleValue(ResManager.LoadKDString("往来单位", "003830000011772", SubSystemType.FIN), this.Context.UserLocale.LCID));
            header.AddChild("FCURRENCY", new LocaleValue(ResManager.LoadKDString("币别", "003830000011773", SubSystemType.FIN), this.Context.UserLocale.LCID));
            header.AddChild("FBILLTYPEID", new LocaleValue(ResManager.LoadKDString("单据类型", "003830000011774", SubSystemType.FIN), this.Context.UserLocale.LCID));
            header.AddChild("FBILLNO", new LocaleValue(ResManager.LoadKDString("单据编号", "003830000011775", SubSystemType.FIN), this.Context.UserLocale.LCID));
            header.AddChild("FREQUESTORGID", new LocaleValue(ResManager.LoadKDString("申请组织", "003830000011787", SubSystemType.FIN), this.Context.UserLocale.LCID));
            header.AddChild("FREQUESTDEPTID", new LocaleValue(ResManager.LoadKDString("申请部门", "003830000011788", SubSystemType.FIN), this.Context.UserLocale.LCID));
            header.AddChild("FPROPOSERID", new LocaleValue(ResManager.LoadKDString("申请人", "003830000011789", SubSystemType.FIN), this.Context.UserLocale.LCID));
            header.AddChild("FEXPENSEITEMID", new LocaleValue(ResManager.LoadKDString("费用项目", "003830000012308", SubSystemType.FIN), this.Context.UserLocale.LCID));
            // The date, amount and day columns use the overload that also takes an SQL storage
            // type, while text columns use the two-argument form.
            header.AddChild("FBEGINDATE", new LocaleValue(ResManager.LoadKDString("申请日期", "003830000011776", SubSystemType.FIN), this.Context.UserLocale.LCID), SqlStorageType.Sqldatetime, true);
            header.AddChild("FENDDATE", new LocaleValue(ResManager.LoadKDString("预计还款日期", "003830000011777", SubSystemType.FIN), this.Context.UserLocale.LCID), SqlStorageType.Sqldatetime, true);
            // The outstanding amount is stored as decimal and is also the one column listed in
            // GetSummaryColumnInfo for summing.
            header.AddChild("FBORROWAMOUNT", new LocaleValue(ResManager.LoadKDString("尚未还款金额", "003830000011861", SubSystemType.FIN), this.Context.UserLocale.LCID), SqlStorageType.SqlDecimal, true);
            header.AddChild("FOVERDAYS", new LocaleValue(ResManager.LoadKDString("过期天数", "003830000011790", SubSystemType.FIN), this.Context.UserLocale.LCID), SqlStorageType.SqlInt, true);
            // Not-yet-due days come from UpdateTodaysSql; rows it does not match keep the
            // temp-table default of 0.
            header.AddChild("FTODAYS", new LocaleValue(ResManager.LoadKDString("未到期天数", "003830000013747", SubSystemType.FIN), this.Context.UserLocale.LCID), SqlStorageType.SqlInt, true);

            return header;
        }

        /// <summary>
        /// 报表返回结果
        /// </summary>
        /// <param name="filter">过滤器</param>
        /// <param name="tableName">返回数据的表</param>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            DynamicObject filterObject = filter.FilterParameter.CustomFilter;
            // An empty sort string is replaced by a default order in GetReportSql.
            string sortString = filter.FilterParameter.SortString;

            // 组装返回报表数据时，附加要过滤掉已经结清的单据
            string strFilter = StringUtils.JoinFilterString(filter.FilterParameter.FilterString, "FBORROWAMOUNT<>0", "AND");

            // Every helper below indexes filterObject directly (for example EarlierDate and
            // WarnDate), so without a custom filter the base implementation handles the query
            // instead.
            if (filterObject == null)
            {
                base.BuilderReportSqlAndTempTable(filter, tableName);
                return;
            }

            String tmpTableName = string.Empty;

            // 扩展临时表名
            String tmpFilterTblName = string.Empty;
            // Both temp tables are created inside this session scope, and all statements that read
            // or write them run before it ends.
            using (SessionScope ss = new SessionScope())
            {
                //创建临时表
                tmpTableName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_ER_ExpenseReq", _ExpenseReqTempTableDML);
                // Both tables share one column definition, which GetFilterDataTable relies on when
                // it copies rows with select * without naming columns.
                tmpFilterTblName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_ER_ExpenseReqFilter", _ExpenseReqTempTableDML);

                // 获取费用申请单数据
                this.GetExpenseRequestSql(tmpTableName, filter);

                // 获取历史借款单数据
                this.GetHisborrowDataSql(tmpTableName, filter);

                //计算过期天数
                this.UpdateOverdaysSql(tmpTableName, filter);

                //计算未到期天数
                this.UpdateTodaysSql(tmpTableName, filter);

                // Filtering happens only after the day counts are computed. Fully repaid lines
                // (balance 0) and rows rejected by the grid's own filter string are dropped here,
                // not in the source queries.
                this.GetFilterDataTable(tmpTableName, tmpFilterTblName, strFilter);

                // Writes into the table name the framework supplied, adding the row-number column
                // and sort order.
                this.GetReportSql(tableName, tmpFilterTblName, sortString);
            }
        }

        /// <summary>
        /// 汇总列
        /// </summary>
        /// <param name="filter">过滤器</param>
        /// <returns>汇总列</returns>
        public override List<SummaryField> GetSummaryColumnInfo(IRptParams filter)
        {
            // The outstanding amount is the only column summed in the group summary enabled in
            // Initialize.
            List<SummaryField> columns = new List<SummaryField>()
            {
                // 标记列报表需要汇总，指明列ID与汇总方式
                new SummaryField("FBORROWAMOUNT", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM),
            };

            return columns;
        }

        #region "sql拼接逻辑"

        /// <summary>
        /// 组装sql创建临时表
        /// </summary> 
        /// <returns>sql</returns>
        private string GetCreateTmpTableNameSql(string tmpTableName)
        {
            // Builds a create statement with the same column names as the shared definition, but
            // all columns are nullable except the contact unit type.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("create table {0}", tmpTableName));
            sb.AppendLine("(");
            sb.AppendLine("FEXPENSEORG nvarchar(255),");
            sb.AppendLine("FEXPENSEDEPT nvarchar(255),");
            sb.AppendLine("FCONTACTUNITTYPE VARCHAR(36) NOT NULL DEFAULT ' ',");
            sb.AppendLine("FCONTACTUNIT nvarchar(255),");
            sb.AppendLine("FCURRENCY nvarchar(255),");
            sb.AppendLine("FBILLTYPEID nvarchar(255),");
            sb.AppendLine("FBILLNO nvarchar(255),");
            sb.AppendLine("FREQUESTORGID nvarchar(255),");
            sb.AppendLine("FREQUESTDEPTID nvarchar(255),");
            sb.AppendLine("FPROPOSERID nvarchar(255),");
            sb.AppendLine("FEXPENSEITEMID nvarchar(255),");
            sb.AppendLine("FBEGINDATE datetime,");
            sb.AppendLine("FENDDATE datetime,");
            sb.AppendLine("FBORROWAMOUNT decimal(23,10),");
            sb.AppendLine("FOVERDAYS int,");
            sb.AppendLine("FTODAYS int,");
            sb.AppendLine("FWARNDATE datetime, ");
            sb.AppendLine("FDIGITS int");
            sb.AppendLine(")");

            // The DDL runs in its own RequiresNew transaction, so the create commits independently
            // of any ambient transaction.
            using (KDTransactionScope transactionScope = new KDTransactionScope(TransactionScopeOption.RequiresNew))
            {
                DBUtils.Execute(this.Context, sb.ToString());

                transactionScope.Complete();
            }

            // The table is created as a side effect; the returned value is always an empty string,
            // not the SQL or the name.
            return string.Empty;
        }

        /// <summary>
        /// 拼接sql获取费用申请单数据
        /// </summary>
        /// <param name="tmpTableName">临时表名称</param>
        /// <param name="filter">报表参数</param>
        private void GetExpenseRequestSql(string tmpTableName, IRptParams filter)
        {
            DynamicObject filterObject = filter.FilterParameter.CustomFilter;
            // The user's LCID selects the translated name row in each *_L join below; a missing
            // translation yields a null name.
            int filterLocalID = this.Context.UserLocale.LCID;
            StringBuilder sqlBuilder = new StringBuilder();
            // FOVERDAYS and FTODAYS are left out of the column list, so every inserted row starts
            // with the temp table's default of 0 in both.
            sqlBuilder.AppendFormat("Insert into {0} ", tmpTableName);
            sqlBuilder.AppendLine(" ( FEXPENSEORG,FEXPENSEDEPT,FCONTACTUNITTYPE,FCONTACTUNIT,FCURRENCY,FBILLTYPEID,FBILLNO,FREQUESTORGID,FREQUESTDEPTID,");
            sqlBuilder.AppendLine(" FPROPOSERID,FEXPENSEITEMID,FBEGINDATE,FENDDATE,FBORROWAMOUNT,FWARNDATE,FDIGITS)");

            sqlBuilder.AppendLine("SELECT FEXPENSEORG.FNAME AS FEXPENSEORG,FEXPENSEDEPT.FNAME AS FEXPENSEDEPT,T1.FTOCONTACTUNITTYPE AS FCONTACTUNITTYPE,FCONTACTUNIT.FNAME AS FCONTACTUNIT,");
            sqlBuilder.AppendLine("FCURRENCY.FNAME AS FCURRENCY,FBILLTYPEID.FNAME AS FBILLTYPEID,T1.FBILLNO AS FBILLNO,FEXPENSEORG.FNAME AS FREQUESTORGID,FREQDEPT.FNAME AS FREQUESTDEPTID,");
            sqlBuilder.AppendLine("FPROPOSERID.FNAME AS FPROPOSERID,FEXPENSEITEMID.FNAME AS FEXPENSEITEMID,T1.FDATE AS FBEGINDATE,T1.FREFUNDDATE AS FENDDATE,T2.FTURNOVERAMOUNT AS FBORROWAMOUNT,");
            // The warn date is the expected repayment date moved back by EarlierDate days. For
            // example, repayment due on day 20 with EarlierDate 5 gives a warn date of day 15. A
            // missing EarlierDate converts to 0, leaving the two dates equal.
            sqlBuilder.AppendFormat("DATEADD(DAY, {0}, T1.FREFUNDDATE) AS FWARNDATE,FCURRENCY_M.FAMOUNTDIGITS AS FDIGITS ", -1 * Convert.ToInt32(filterObject["EarlierDate"]));

            sqlBuilder.AppendLine("FROM T_ER_ExpenseRequest T1 ");
            // T2 collapses entries per request, expense item and cost department. The balance is
            // borrowed minus reimbursed, refunded and offset, with each null sum taken as 0. For
            // example, 1000 borrowed, 600 reimbursed and 100 refunded gives 300. One request can
            // therefore yield several rows.
            sqlBuilder.AppendLine("LEFT JOIN ( SELECT FID,FEXPENSEITEMID,FEntryCostDeptID,(ISNULL(SUM(FACTUALBORROWAMOUNT),0)-ISNULL(SUM(FREIMBURSEAMOUNT),0)-ISNULL(SUM(FREFUNDAMOUNT),0)-ISNULL(SUM(FOFFSETAMOUNT),0)) AS FTURNOVERAMOUNT FROM T_ER_EXPENSEREQUESTENTRY GROUP BY FID,FEXPENSEITEMID,FEntryCostDeptID) T2 ON T1.FID = T2.FID ");
            sqlBuilder.AppendFormat("LEFT JOIN T_ORG_ORGANIZATIONS_L FEXPENSEORG ON T1.FORGID = FEXPENSEORG.FORGID AND FEXPENSEORG.FLOCALEID = {0} ", filterLocalID);
            sqlBuilder.AppendFormat("LEFT JOIN T_BD_DEPARTMENT_L FEXPENSEDEPT ON T2.FEntryCostDeptID = FEXPENSEDEPT.FDEPTID AND FEXPENSEDEPT.FLOCALEID = {0} ", filterLocalID);
            sqlBuilder.AppendFormat("LEFT JOIN T_BD_DEPARTMENT_L FREQDEPT ON T1.FDEPTID = FREQDEPT.FDEPTID AND FREQDEPT.FLOCALEID = {0} ", filterLocalID);
            // The contact unit is resolved through a view keyed by both form id and item id.
            // GetSqlWhere filters on this FCONTACTUNIT_M alias for type and number range, so the
            // alias name must not change.
            sqlBuilder.AppendLine("LEFT JOIN V_FIN_CONTACTTYPE FCONTACTUNIT_M ON T1.FTOCONTACTUNITTYPE = FCONTACTUNIT_M.fformid AND T1.FTOCONTACTUNIT = FCONTACTUNIT_M.fitemid");
            sqlBuilder.AppendFormat("LEFT JOIN V_FIN_CONTACTTYPE_L FCONTACTUNIT ON FCONTACTUNIT_M.fitemid = FCONTACTUNIT.fitemid AND FCONTACTUNIT_M.fformid = FCONTACTUNIT.fformid AND FCONTACTUNIT.FLOCALEID = {0} ", filterLocalID);
            // The currency master row supplies FAMOUNTDIGITS for the per-row decimal places,
            // separately from the translated currency name joined next.
            sqlBuilder.AppendLine("LEFT JOIN T_BD_CURRENCY FCURRENCY_M ON T1.FCURRENCYID = FCURRENCY_M.FCURRENCYID");
            sqlBuilder.AppendFormat("LEFT JOIN T_BD_CURRENCY_L FCURRENCY ON T1.FCURRENCYID = FCURRENCY.FCURRENCYID AND FCURRENCY.FLOCALEID = {0} ", filterLocalID);
            sqlBuilder.AppendFormat("LEFT JOIN T_BAS_BILLTYPE_L FBILLTYPEID ON T1.FBILLTYPEID = FBILLTYPEID.FBILLTYPEID AND FBILLTYPEID.FLOCALEID = {0} ", filterLocalID);
            sqlBuilder.AppendLine("LEFT JOIN T_HR_EMPINFO_L FPROPOSERID ON T1.FStaffID = FPROPOSERID.FID AND FPROPOSERID.FLOCALEID = 2052");
            // The untranslated expense master is joined so that GetSqlWhere can range on its
            // number through the FEXPENSEITEMID_M alias.
            sqlBuilder.AppendLine("LEFT JOIN T_BD_EXPENSE FEXPENSEITEMID_M ON T2.FEXPENSEITEMID=FEXPENSEITEMID_M.FEXPID ");
            sqlBuilder.AppendFormat("LEFT JOIN T_BD_EXPENSE_L FEXPENSEITEMID ON T2.FEXPENSEITEMID = FEXPENSEITEMID.FEXPID AND FEXPENSEITEMID.FLOCALEID = {0} ", filterLocalID);
            // With isRequest true, the where clause adds FISBORROW = 1 and tests the due date on
            // T1.FREFUNDDATE, both of which belong to this query's T1.
            sqlBuilder.AppendLine(this.GetSqlWhere(filter, true));

            // Inserts straight into the first temp table; the later update steps assume this and
            // the history insert have both finished.
            DBUtils.ExecuteWithTime(this.Context, sqlBuilder.ToString(), null, 1000);
        }

        /// <summary>
        /// 拼接获取历史借款单数据的sql
        /// </summary>
        /// <param name="tmpTableName">临时表名称</param>
        /// <param name="filter">报表参数</param>
        private void GetHisborrowDataSql(string tmpTableName, IRptParams filter)
        {
            DynamicObject filterObject = filter.FilterParameter.CustomFilter;
            int filterLocalID = this.Context.UserLocale.LCID;
            StringBuilder sqlBuilder = new StringBuilder();
            // The column list matches the expense-request insert exactly, so both sources land in
            // the same temp table with identical meaning per column.
            sqlBuilder.AppendFormat("Insert into {0} ", tmpTableName);
            sqlBuilder.AppendLine(" ( FEXPENSEORG,FEXPENSEDEPT,FCONTACTUNITTYPE,FCONTACTUNIT,FCURRENCY,FBILLTYPEID,FBILLNO,FREQUESTORGID,FREQUESTDEPTID,");
            sqlBuilder.AppendLine(" FPROPOSERID,FEXPENSEITEMID,FBEGINDATE,FENDDATE,FBORROWAMOUNT,FWARNDATE,FDIGITS)");

            // Unlike requests, history loans carry contact unit, currency, dates, department and
            // borrower on each entry (T2), not on the header.
            sqlBuilder.AppendLine("SELECT FEXPENSEORG.FNAME AS FEXPENSEORG,FEXPENSEDEPT.FNAME AS FEXPENSEDEPT,T2.FCONTACTUNITTYPE AS FCONTACTUNITTYPE,FCONTACTUNIT.FNAME AS FCONTACTUNIT,");
            sqlBuilder.AppendLine("FCURRENCY.FNAME AS FCURRENCY,FBILLTYPEID.FNAME AS FBILLTYPEID,T1.FBILLNO AS FBILLNO,FEXPENSEORG.FNAME AS FREQUESTORGID,FEXPENSEDEPT.FNAME AS FREQUESTDEPTID,");
            // The balance is taken from each entry as stored, without aggregation, so each
            // qualifying entry becomes one row.
            sqlBuilder.AppendLine("FPROPOSERID.FNAME AS FPROPOSERID,FEXPENSEITEMID.FNAME AS FEXPENSEITEMID,T2.FBORROWDATE AS FBEGINDATE,T3.FENDDATE AS FENDDATE,T2.FTURNOVERAMOUNT AS FBORROWAMOUNT,");
            // Same offset as for requests: the warn date is the entry's end date minus EarlierDate
            // days.
            sqlBuilder.AppendFormat("DATEADD(DAY, {0}, T3.FENDDATE) AS FWARNDATE,FCURRENCY_M.FAMOUNTDIGITS AS FDIGITS ", -1 * Convert.ToInt32(filterObject["EarlierDate"]));
            sqlBuilder.AppendLine("FROM T_ER_HISBORROW T1 ");

            // The inner join means history headers without entries add no rows.
            sqlBuilder.AppendLine("INNER JOIN T_ER_HISBORROWENTRY T2 ON T1.FID = T2.FID  ");
            // T3 rejoins the same entry row only to expose its FENDDATE under the T3 alias. The
            // where clause built with isRequest false tests T3.FENDDATE, so this alias must stay.
            sqlBuilder.AppendLine("LEFT JOIN(SELECT FENTRYID,FENDDATE FROM T_ER_HISBORROWENTRY) T3 ON T3.FENTRYID = T2.FENTRYID ");
            sqlBuilder.AppendFormat("LEFT JOIN T_ORG_ORGANIZATIONS_L FEXPENSEORG ON T1.FORGID = FEXPENSEORG.FORGID AND FEXPENSEORG.FLOCALEID = {0} ", filterLocalID);
            // The entry's borrowing department fills both the expense department and the
            // requesting department columns in the select above.
            sqlBuilder.AppendFormat("LEFT JOIN T_BD_DEPARTMENT_L FEXPENSEDEPT ON T2.FBORROWDEPTID = FEXPENSEDEPT.FDEPTID AND FEXPENSEDEPT.FLOCALEID = {0} ", filterLocalID);
            sqlBuilder.AppendLine("LEFT JOIN V_FIN_CONTACTTYPE FCONTACTUNIT_M ON T2.FCONTACTUNITTYPE = FCONTACTUNIT_M.fformid AND T2.FCONTACTUNIT = FCONTACTUNIT_M.fitemid");
            sqlBuilder.AppendFormat("LEFT JOIN V_FIN_CONTACTTYPE_L FCONTACTUNIT ON FCONTACTUNIT_M.fitemid = FCONTACTUNIT.fitemid AND FCONTACTUNIT_M.fformid = FCONTACTUNIT.fformid AND FCONTACTUNIT.FLOCALEID = {0} ", filterLocalID);
            sqlBuilder.AppendLine("LEFT JOIN T_BD_CURRENCY FCURRENCY_M ON T2.FCURRENCYID = FCURRENCY_M.FCURRENCYID");
            sqlBuilder.AppendFormat("LEFT JOIN T_BD_CURRENCY_L FCURRENCY ON T2.FCURRENCYID = FCURRENCY.FCURRENCYID AND FCURRENCY.FLOCALEID = {0} ", filterLocalID);
            sqlBuilder.AppendFormat("LEFT JOIN T_BAS_BILLTYPE_L FBILLTYPEID ON T1.FBILLTYPEID = FBILLTYPEID.FBILLTYPEID AND FBILLTYPEID.FLOCALEID = {0} ", filterLocalID);
            sqlBuilder.AppendLine("LEFT JOIN T_HR_EMPINFO_L FPROPOSERID ON T2.FBORROWERID = FPROPOSERID.FID AND FPROPOSERID.FLOCALEID = 2052");
            sqlBuilder.AppendLine("LEFT JOIN T_BD_EXPENSE FEXPENSEITEMID_M ON T2.FEXPENSEITEMID=FEXPENSEITEMID_M.FEXPID ");
            sqlBuilder.AppendFormat("LEFT JOIN T_BD_EXPENSE_L FEXPENSEITEMID ON T2.FEXPENSEITEMID = FEXPENSEITEMID.FEXPID AND FEXPENSEITEMID.FLOCALEID = {0} ", filterLocalID);
            // Passing false omits the borrow flag condition and tests the due date on T3 instead
            // of T1.
            sqlBuilder.AppendLine(this.GetSqlWhere(filter, false));

            DBUtils.ExecuteWithTime(this.Context, sqlBuilder.ToString(), null, 1000);
        }

        /// <summary>
        /// 拼接where条件语句
        /// </summary>
        /// <param name="filter">过滤器</param>
        /// <param name="isRequest">是否是费用申请单数据</param>
        /// <returns>where条件语句</returns>
        private string GetSqlWhere(IRptParams filter, bool isRequest)
        {
            // 拼接条件
            StringBuilder where = new StringBuilder();

            // 费用申请单只取借款的单据
            if (isRequest)
            {
                where.Append(" WHERE T1.FCANCELSTATUS = 'A' AND T1.FDOCUMENTSTATUS = 'C' AND T1.FISBORROW = 1 ");
            }
            else
            {
                where.Append(" WHERE T1.FCANCELSTATUS = 'A' AND T1.FDOCUMENTSTATUS = 'C' ");
            }

            // Both sources are first limited to headers whose cancel status is 'A' and document
            // status is 'C'; requests additionally need FISBORROW = 1.
            DynamicObject filterObject = filter.FilterParameter.CustomFilter;

            if (filterObject == null)
            {
                // Without a custom filter only these status conditions apply.
                return where.ToString();
            }

            // 费用承担组织
            string sExpOrgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterObject["EXPENSEORGID"]) ? string.Empty : filterObject["EXPENSEORGID"].ToString();

            // 当传入组织是空时，用当前登录组织做过滤
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sExpOrgID))
            {
                // If the login organization is also empty and no affiliation is chosen, the
                // else-if below is skipped and no organization condition is added.
                sExpOrgID = this.sCurrentOrgID;
            }

            // A missing or zero affiliation id means only the single chosen organization is
            // filtered.
            long affiliationId = ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterObject["Affiliation_Id"]) ? 0 : Convert.ToInt64(filterObject["Affiliation_Id"]);

            // 联动勾选下级组织
            if (affiliationId != 0)
            {
                // The organization id must be numeric here, because an empty or non-numeric value
                // makes Convert.ToInt64 throw. The affiliation's organizations are narrowed to
                // those the user has permission for on this form. An empty result becomes "in
                // (0)", which matches no rows instead of producing an invalid empty list.
                IOrganizationService organizationService = ServiceHelper.GetService<IOrganizationService>();

                // 获取下级组织[包含自己]
                List<long> lstOrgIds = organizationService.GetOrgsInAffiliation(this.Context, Convert.ToInt64(sExpOrgID), affiliationId);

                // 组织集合的合集+当前权限组织集合=过滤后的组织
                List<long> OrgPermissionList = CommonFunction.GetPermissionOrgIdList(this.Context, this.BusinessInfo.GetForm().Id, "6e44119a58cb4a8e86f6c385e14a17ad");

                // 过滤组织集合
                lstOrgIds = lstOrgIds.FindAll(o => OrgPermissionList.Contains(o));

                // 主组织拼接
                where.AppendFormat(" AND FEXPENSEORG.FORGID in ({0})", lstOrgIds.Count == 0 ? "0" : string.Join(",", lstOrgIds));
            }
            else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sExpOrgID))
            {
                // 不勾选下级组织时，将传入的组织加入过滤条件
                where.AppendFormat(" AND FEXPENSEORG.FORGID in ({0})", sExpOrgID);
            }

            // 往来单位类型
            string contactUnitType = ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterObject["CONTACTUNITTYPE"]) ? string.Empty : filterObject["CONTACTUNITTYPE"].ToString();

            // 往来单位编码范围
            string contactUnitFrom = CommonFunctionReport.GetBaseDataNumber(filterObject, "CONTACTUNITFrom");
            // The From and To numbers form an inclusive range on the contact unit number, and
            // either end may be blank to leave that side open.
            string contactUnitTo = CommonFunctionReport.GetBaseDataNumber(filterObject, "CONTACTUNITTo");

            // The type is compared with the view's form id, and single quotes are doubled before
            // being placed in the literal.
            if (!string.IsNullOrWhiteSpace(contactUnitType))
            {
                where.AppendFormat(" AND FCONTACTUNIT_M.fformid = '{0}' ", contactUnitType.Replace("'", "''"));
            }

            if (!string.IsNullOrWhiteSpace(contactUnitFrom))
            {
                where.AppendFormat(" AND FCONTACTUNIT_M.FNumber >= '{0}'", contactUnitFrom.Replace("'", "''"));
            }

            // The upper bound uses <=, so a unit whose number equals the To value is included.
            if (!string.IsNullOrWhiteSpace(contactUnitTo))
            {
                where.AppendFormat(" AND FCONTACTUNIT_M.FNumber <= '{0}'", contactUnitTo.Replace("'", "''"));
            }

            // A chosen currency restricts by its Id; with none chosen, all currencies are kept.
            DynamicObject currency = filterObject["CurrencyID"] as DynamicObject;

            // 币别
            if (currency != null)
            {
                where.AppendFormat(" AND FCURRENCY.FCurrencyID = {0}", currency["Id"]);
            }

            // 费用项目编码范围
            string expIdFrom = CommonFunctionReport.GetBaseDataNumber(filterObject, "EXPIDFrom");
            string expIdTo = CommonFunctionReport.GetBaseDataNumber(filterObject, "EXPIDTo");

            // The expense item range works like the contact unit range: inclusive, each end
            // optional, and quotes doubled.
            if (!string.IsNullOrWhiteSpace(expIdFrom))
            {
                where.AppendFormat(" AND FEXPENSEITEMID_M.fnumber >= '{0}' ", expIdFrom.Replace("'", "''"));
            }

            if (!string.IsNullOrWhiteSpace(expIdTo))
            {
                where.AppendFormat(" AND FEXPENSEITEMID_M.fnumber <= '{0}' ", expIdTo.Replace("'", "''"));
            }

            // 预警日期
            DateTime endDate = Convert.ToDateTime(filterObject["WarnDate"]);

            // 提前天数
            double earlierDate = Convert.ToDouble(filterObject["EarlierDate"]);

            // 预警日期加上提前天数后的日期
            DateTime afterEarlierOneDate = Convert.ToDateTime(filterObject["WarnDate"]).AddDays(earlierDate);

            // 录入单据的判断
            if (isRequest)
            {
                // 根据是否未到期，判断到期日期的取数范围
                if (!Convert.ToBoolean(filterObject["Unbecomedue"]))
                {
                    where.Append(string.Format(" AND T1.FREFUNDDATE <= CONVERT(DATETIME,'{0}')", endDate.ToString("yyyy-MM-dd HH:mm:ss")));
                }
                else
                {
                    where.Append(string.Format(" AND T1.FREFUNDDATE <= to_date('{0}')", afterEarlierOneDate.ToString("yyyy-MM-dd HH:mm:ss")));
                }
            }
            else
            {
                // 根据是否未到期，判断到期日期的取数范围
                if (!Convert.ToBoolean(filterObject["Unbecomedue"]))
                {
                    where.Append(string.Format(" AND T3.FENDDATE <= CONVERT(DATETIME,'{0}')", endDate.ToString("yyyy-MM-dd HH:mm:ss")));
                }
                else
                {
                    where.Append(string.Format(" AND T3.FENDDATE <= to_date('{0}')", afterEarlierOneDate.ToString("yyyy-MM-dd HH:mm:ss")));
                }
            }

            // The due-date test appended just above depends on Unbecomedue. When it is off, only
            // loans due on or before the warn date are kept. When it is on, the cutoff moves later
            // by EarlierDate days, so warn date day 10 with EarlierDate 3 keeps loans due up to
            // day 13. Requests test T1.FREFUNDDATE and history rows test T3.FENDDATE.
            return where.ToString();
        }

        /// <summary>
        /// 更新计算过期天数的SQL
        /// </summary>
        /// <param name="tmpTableName">临时表名称</param>
        /// <param name="filter">报表查询过滤器</param>
        private void UpdateOverdaysSql(string tmpTableName, IRptParams filter)
        {
            // EarlierDate and WarnDate are read again here, so they must match the values used
            // when FWARNDATE was computed at insert time.
            DynamicObject filterObject = filter.FilterParameter.CustomFilter;

            // 提前天数
            int earlierDate = Convert.ToInt32(filterObject["EarlierDate"]);

            // 预警日期
            DateTime warnDate = Convert.ToDateTime(filterObject["WarnDate"]);

            ////获取预计还款日期至预警日期的天数，将预警日期小于预计还款日期前提前天数的更新
            StringBuilder strbuilder = new StringBuilder();
            // Both day distances are measured from the last second of the warn date. The first
            // update covers rows whose FWARNDATE is earlier than the warn date by more than
            // EarlierDate days. For example, with warn date day 20, EarlierDate 3 and due day 15,
            // FWARNDATE is day 12, its distance is 8, which is more than 3, so FOVERDAYS becomes
            // 5.
            strbuilder.AppendFormat("update {0} ", tmpTableName);
            strbuilder.AppendLine(" set ");
            strbuilder.AppendLine(string.Format(" FOVERDAYS= ABS(DATEDIFF(dd,to_date('{0}'),FENDDATE)) ", warnDate.ToString("yyyy-MM-dd 23:59:59")));
            strbuilder.AppendLine(string.Format(" where  ABS(DATEDIFF(dd,to_date('{0}'),FWarnDate)) > {1} and FWarnDate<to_date('{0}') ", warnDate.ToString("yyyy-MM-dd 23:59:59"), earlierDate));
            // Runs as its own statement; rows it does not match keep FOVERDAYS at 0.
            DBUtils.Execute(this.Context, strbuilder.ToString());

            ////获取预计还款日期至预警日期的天数，将预警日期等于预计还款日期前提前天数的更新
            StringBuilder strbuilder1 = new StringBuilder();
            // The second update handles a distance exactly equal to EarlierDate, which only
            // happens when the due date falls on the warn date itself. For example, due day 20
            // with EarlierDate 3 gives FWARNDATE day 17 and FOVERDAYS 0.
            strbuilder1.AppendFormat("update {0} ", tmpTableName);
            strbuilder1.AppendLine(" set ");
            strbuilder1.AppendLine(string.Format(" FOVERDAYS= ABS(DATEDIFF(dd,to_date('{0}'),FENDDATE)) ", warnDate.ToString("yyyy-MM-dd 23:59:59")));
            strbuilder1.AppendLine(string.Format(" where  ABS(DATEDIFF(dd,to_date('{0}'),FWarnDate)) = {1} and FWarnDate<to_date('{0}') ", warnDate.ToString("yyyy-MM-dd 23:59:59"), earlierDate));
            // Together the two updates cover every row whose distance is at least EarlierDate and
            // whose FWARNDATE is before the cutoff.
            DBUtils.Execute(this.Context, strbuilder1.ToString());
        }

        /// <summary>
        /// 更新计算未到期天数的SQL
        /// </summary>
        /// <param name="tmpTableName">临时表名称</param>
        /// <param name="filter">报表查询过滤器</param>
        private void UpdateTodaysSql(string tmpTableName, IRptParams filter)
        {
            // This covers the remaining case, a distance below EarlierDate, so the rows it sets
            // are disjoint from those given FOVERDAYS.
            DynamicObject filterObject = filter.FilterParameter.CustomFilter;

            // 提前天数
            int earlierDate = Convert.ToInt32(filterObject["EarlierDate"]);

            // 预警日期
            DateTime warnDate = Convert.ToDateTime(filterObject["WarnDate"]);
            
            ////获取预计还款日期至预警日期的天数，将预警日期小于预计还款日期前提前天数的更新
            StringBuilder datebuilder2 = new StringBuilder();
            // For example, with warn date day 20, EarlierDate 5 and due day 23, FWARNDATE is day
            // 18 and its distance is 2, which is under 5, so FTODAYS becomes 3.
            datebuilder2.AppendFormat("update {0} ", tmpTableName);
            datebuilder2.AppendLine(" set ");
            datebuilder2.AppendLine(string.Format(" FTODAYS= ABS(DATEDIFF(dd,to_date('{0}'),FENDDATE)) ", warnDate.ToString("yyyy-MM-dd 23:59:59")));
            datebuilder2.AppendLine(string.Format(" where ABS(DATEDIFF(dd,to_date('{0}'),FWarnDate)) < {1} and FWarnDate<to_date('{0}') ", warnDate.ToString("yyyy-MM-dd 23:59:59"), earlierDate));
            // Rows whose FWARNDATE is not before the warn-date cutoff match neither this nor the
            // overdue updates and keep 0 in both day columns.
            DBUtils.Execute(this.Context, datebuilder2.ToString());
        }

        /// <summary>
        /// 要是过期天数或者到期天数为0，则清空
        /// </summary>
        /// <param name="tmpTableName">临时表名称</param>
        /// <param name="filter">过滤器</param>
        private void UpdateDaysEqaulZero(string tmpTableName, IRptParams filter)
        {
            // Replaces a zero in FOVERDAYS with NULL, so that a zero count displays as an empty
            // cell.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("/*dialect*/update {0} ", tmpTableName);
            sb.AppendLine(" set ");
            sb.Append(" FOVERDAYS=null ");
            sb.Append(" where FOVERDAYS=0 ");
            DBUtils.Execute(this.Context, sb.ToString());

            // The builder is cleared and reused, and the second statement does the same for
            // FTODAYS independently, so a row with both counts zero gets both cleared.
            sb.Clear();
            sb.AppendFormat("/*dialect*/update {0} ", tmpTableName);
            sb.AppendLine(" set ");
            sb.Append(" FTODAYS=null ");
            sb.Append(" where FTODAYS=0 ");
            DBUtils.Execute(this.Context, sb.ToString());
        }

        /// <summary>
        /// 根据报表过滤获取报表数据到新的临时表
        /// </summary>
        /// <param name="tmpTableName">第一张临时表名</param>
        /// <param name="tmpFilterTblName">第二张临时表名</param>
        /// <param name="filterString">过滤条件</param>
        private void GetFilterDataTable(string tmpTableName, string tmpFilterTblName, string filterString)
        {
            StringBuilder strbuilder = new StringBuilder();
            // The copy relies on both tables having identical column order, which holds because
            // both were created from the same definition.
            strbuilder.AppendFormat(" insert into {0} select * from {1} ", tmpFilterTblName, tmpTableName);

            // As called from BuilderReportSqlAndTempTable, the filter string is built to include
            // FBORROWAMOUNT<>0. An empty string here would copy every row.
            if (!string.IsNullOrWhiteSpace(filterString))
            {
                strbuilder.AppendFormat(" where {0}", filterString);
            }
            
            // Only this second table feeds the report, so rows excluded here never reach the grid
            // or the summary.
            DBUtils.Execute(this.Context, strbuilder.ToString());
        }

        /// <summary>
        /// 拼接获取报表返回内容的创建临时表sql
        /// </summary>
        /// <param name="tableName">报表临时表名</param>
        /// <param name="tmpFilterTblName">过滤后的报表数据临时表名</param>
        /// <param name="sortString">排序字段</param>
        private void GetReportSql(string tableName, string tmpFilterTblName, string sortString)
        {
            // 默认排序
            string querySortSql = sortString;
            // Without a sort from the grid, rows are ordered by expense organization, department,
            // contact unit and bill type.
            if (string.IsNullOrWhiteSpace(sortString))
            {
                querySortSql = "FEXPENSEORG asc,FEXPENSEDEPT asc,FCONTACTUNIT asc,FBILLTYPEID  asc";
            }

            // 拼接序列化sql
            this.KSQL_SEQ = string.Format(this.ksqlSeq, querySortSql);

            StringBuilder queryBuilder = new StringBuilder();
            queryBuilder.AppendLine("select a.*,");
            // The sequence expression was formatted with the same sort string as the ORDER BY, so
            // the row numbers follow the displayed order.
            queryBuilder.AppendLine(string.Format("{0} into {1} from {2} a ", this.KSQL_SEQ, tableName, tmpFilterTblName));
            queryBuilder.AppendLine(string.Format(" order by {0}", querySortSql));

            // The select-into creates the framework's report table, so that table must not already
            // exist at this point.
            DBUtils.Execute(this.Context, queryBuilder.ToString());
        }

        /// <summary>
        /// 控制尚未还款金额的小数位数
        /// </summary>
        private void ControlPricePrecision()
        {
            // Each row's FBORROWAMOUNT is paired with that row's own FDIGITS, the currency's
            // amount digits, so amounts in different currencies round to their own precision. For
            // example, digits 2 shows the stored 300.0000000000 as 300.00.
            List<DecimalControlField> list = new List<DecimalControlField>();
            list.Add(new DecimalControlField("FDIGITS", "FBORROWAMOUNT"));
            this.ReportProperty.DecimalControlFieldList = list;
        }
        #endregion
    }
}
