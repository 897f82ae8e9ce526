/*
 * Builds the borrowing trace report by filling a session temporary table and then turning it into
 * the platform's result table. BuilderReportSqlAndTempTable creates the temporary table inside one
 * SessionScope. It then calls GetOrigionalData, which inserts summed borrow, reimburse, refund and
 * offset amounts per document, organization, contact unit, currency and expense item. After that,
 * GetReportSql adds localized names, computes the balance, applies the custom and advanced filters
 * and selects everything into the result table. The header, summary and precision keys must match
 * the column aliases that GetReportSql produces. strCurrentOrgID, set in Initialize, is the
 * fallback organization for both the titles and the where clause.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.K3.FIN.App.Core;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App;

namespace Kingdee.K3.FIN.ER.App.Report {
    /// <summary>
    /// Overrides of SysReportBaseService that supply the report properties, headers, titles,
    /// summary fields and the SQL that builds the result table.
    /// </summary>
    [Description("借款跟踪表数据源服务插件")]
    public class TraceRequestServiceRpt : SysReportBaseService {

        /// <summary>
        /// 报表临时视图
        /// </summary>
        private const string _traceReqTempTable = @"(
                                        FExpenseOrgId int NOT NULL DEFAULT(0),
                                        FContactUnit int NOT NULL DEFAULT(0),  
                                        FContactUnitType varchar(36) NOT NULL DEFAULT(' '),
                                        FCurrencyId int NOT NULL DEFAULT(0),
                                        FBILLTYPEID  VARCHAR(36) NOT NULL DEFAULT(' '),
                                        FBILLNO   NVARCHAR(80) NOT NULL DEFAULT(' ') ,
                                        FDATE datetime ,
                                        FExpenseItemId int NOT NULL DEFAULT(0),
                                        FHadPayBorrowAmount decimal(23,10) NOT NULL DEFAULT(0),
                                        FReimburseAmount decimal(23,10) NOT NULL DEFAULT(0),
                                        FRefundAmount decimal(23,10) NOT NULL DEFAULT(0),
                                        FOffsetAmount decimal(23,10) NOT NULL DEFAULT(0),   
                                        FDataType char(1) NOT NULL DEFAULT('0'),
                                        FDIGITS int NOT NULL DEFAULT(0),
                                        FEXPID int NOT NULL DEFAULT(0),  
                                        FCOSTORGID int NOT NULL DEFAULT(0),
                                        FTUNPAIDAMOUNT decimal(23,10) NOT NULL DEFAULT(0),
                                        FACTUALBORROWAMOUNT decimal(23,10) NOT NULL DEFAULT(0),
                                        FDEPTID int NOT NULL DEFAULT(0),
                                        FFORMID varchar(36) NOT NULL DEFAULT(' '),
                                        FID int NOT NULL DEFAULT(0)
                                        )";

        /// <summary>
        /// Current organization ID as text, or empty when the context has no current organization;
        /// used whenever the filter leaves EXPENSEORGID empty.
        /// </summary>
        private string strCurrentOrgID;
        /// <summary>
        /// Instance state: GetReportSql copies the advanced filter string here, and
        /// GetHighGradeFilterString reads it, so that method sees a value only after GetReportSql
        /// has assigned it.
        /// </summary>
        private string _highGradeFilterString = string.Empty;

        /// <summary>
        /// The user's LCID picks the caption language and the flocaleid value for every *_L
        /// name-table join in GetReportSql.
        /// </summary>
        protected int LocaleId {
            get {
                return this.Context.UserLocale.LCID;
            }
        }

        #region 报表头
        /// <summary>
        /// Group summary rows rely on GetSummaryColumnInfo. FID and FFORMID are named as the bill
        /// key and form fields, and GetReportSql selects both columns, so each row identifies its
        /// source document and form.
        /// </summary>
        public override void Initialize() {
            strCurrentOrgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Context.CurrentOrganizationInfo) ? string.Empty
                                                        : this.Context.CurrentOrganizationInfo.ID.ToString();
            this.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
            this.ReportProperty.IsUIDesignerColumns = false;  //是否通过界面设计器设置报表列
            // Registers the FDIGITS-driven precision for the amount columns; this must happen
            // here, while the report properties are being set up.
            ControlPricePrecision();
            this.ReportProperty.IsGroupSummary = true;    //是否启用分组统计行
            this.ReportProperty.BillKeyFieldName = "FID";// 单据标识字段名
            this.ReportProperty.FormIdFieldName = "FFORMID";//单据类型 FormId 字段名
        }


        /// <summary>
        /// Runs both SQL steps and needs a custom filter, because GetOrigionalData and GetReportSql
        /// both read CustomFilter for dates, source and organization.
        /// </summary>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName) {
            string sortString = filter.FilterParameter.SortString;
            DynamicObject reportFilter = filter.FilterParameter.CustomFilter;
            if (reportFilter == null) {
                base.BuilderReportSqlAndTempTable(filter, tableName);
                return;
            }
            string tmpAnalysisTblName;
            // The insert and the final SELECT ... INTO must run in this scope so that they see the
            // session temporary table. The table is filled before it is read, so the order of the
            // two calls cannot be swapped.
            using (var scope = new SessionScope()) {
                //创建临时表，后续的操作，必须是基于创建同一链接上的
                tmpAnalysisTblName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_ER_TraceExpRequest", _traceReqTempTable);
                GetOrigionalData(tmpAnalysisTblName, filter);
                GetReportSql(tableName, tmpAnalysisTblName, filter, sortString);
            }
        }

        /// <summary>
        /// Column keys here must equal the aliases selected in GetReportSql, e.g. FHadBorrowAmount
        /// and FTurnOverAmount. Storage types are given for the date and amount columns.
        /// </summary>
        public override ReportHeader GetReportHeaders(IRptParams filter) {
            var header = new ReportHeader();
            header.AddChild("FExpenseOrg", new LocaleValue(ResManager.LoadKDString("费用承担组织", "003830000011785", SubSystemType.FI), LocaleId));
            header.AddChild("FDEPTID", new LocaleValue(ResManager.LoadKDString("申请部门", "003830000011788", SubSystemType.FI), LocaleId));
            header.AddChild("FContactUnit", new LocaleValue(ResManager.LoadKDString("往来单位", "003830000011772", SubSystemType.FI), LocaleId));
            header.AddChild("FCurrency", new LocaleValue(ResManager.LoadKDString("币别", "003830000011773", SubSystemType.FI), LocaleId));
            header.AddChild("FBillTypeID", new LocaleValue(ResManager.LoadKDString("单据类型", "003830000011774", SubSystemType.FI), LocaleId));
            header.AddChild("FBillNo", new LocaleValue(ResManager.LoadKDString("单据编号", "003830000011775", SubSystemType.FI), LocaleId));
            header.AddChild("FDate", new LocaleValue(ResManager.LoadKDString("申请日期", "003830000011776", SubSystemType.FI), LocaleId), SqlStorageType.SqlDatetime, true);
            header.AddChild("FExpID", new LocaleValue(ResManager.LoadKDString("费用项目", "003830000012308", SubSystemType.FI), LocaleId));
            header.AddChild("FHadBorrowAmount", new LocaleValue(ResManager.LoadKDString("借款（已付款）金额", "003830000012316", SubSystemType.FI), LocaleId), SqlStorageType.SqlDecimal, true);
            header.AddChild("FOffsetAmount", new LocaleValue(ResManager.LoadKDString("尾差核销（付款单）", "003830000023909", SubSystemType.FI), LocaleId), SqlStorageType.SqlDecimal, true);
            header.AddChild("FReimburseAmount", new LocaleValue(ResManager.LoadKDString("已报销金额", "003830000012393", SubSystemType.FI), LocaleId), SqlStorageType.SqlDecimal, true);
            header.AddChild("FRefundAmount", new LocaleValue(ResManager.LoadKDString("已退款金额", "003830000012394", SubSystemType.FI), LocaleId), SqlStorageType.SqlDecimal, true);
            header.AddChild("FTurnOverAmount", new LocaleValue(ResManager.LoadKDString("借款余额", "003830000012395", SubSystemType.FI), LocaleId), SqlStorageType.SqlDecimal, true);

            // Each column without sub-columns gets the next index in the order it was added, so
            // FExpenseOrg gets 0, FDEPTID gets 1 and FTurnOverAmount, the thirteenth, gets 12.
            int index = 0;
            foreach (var p in header.GetChilds()) {
                if (p.GetChildCount() == 0) {
                    p.ColIndex = index++;
                }
            }
            return header;
        }

        /// <summary>
        /// Titles show the organization name and the affiliation name; with no custom filter, an
        /// empty title set is returned.
        /// </summary>
        public override ReportTitles GetReportTitles(IRptParams filter) {
            var result = new ReportTitles();
            DynamicObject reportFilter = filter.FilterParameter.CustomFilter;
            if (reportFilter == null) {
                return result;
            }

            string curOrgId = string.Empty;
            string curOrgName = string.Empty;
            string affiliationStr = string.Empty;

            // Uses the same fallback to strCurrentOrgID as GetSqlWhere, so the title names the
            // organization that the where clause starts from.
            curOrgId = ObjectUtils.IsNullOrEmptyOrWhiteSpace(reportFilter["EXPENSEORGID"]) ? strCurrentOrgID : reportFilter["EXPENSEORGID"].ToString();
            curOrgName = CommonFunctionReport.GetOrgsName(curOrgId, this.Context);
            affiliationStr = CommonFunctionReport.GetBaseDataName(reportFilter, "Affiliation");

            result.AddTitle("FSettleOrg_H", curOrgName);
            result.AddTitle("FAffiliation_H", affiliationStr);
            return result;
        }

        /// <summary>
        /// The five amount columns are summed in group summary rows; the names must match the
        /// aliases in GetReportSql and the headers.
        /// </summary>
        public override List<SummaryField> GetSummaryColumnInfo(IRptParams filter) {
            return new List<SummaryField>() {
                new SummaryField("FHadBorrowAmount",Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM),
                new SummaryField("FReimburseAmount",Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM),
                new SummaryField("FRefundAmount",Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM),
                new SummaryField("FOffsetAmount",Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM),
                new SummaryField("FTurnOverAmount",Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM)
            };
        }
        #endregion

        #region 报表体

        /// <summary>
        /// Reads the source choice, contact unit type and date range from the custom filter and
        /// inserts one row per grouping key into the temporary table. Convert.ToDateTime turns a
        /// null date into DateTime.MinValue, so both date strings are always formatted values.
        /// </summary>
        private void GetOrigionalData(string tmpTableName, IRptParams filter) {
            DynamicObject reportFilter = filter.FilterParameter.CustomFilter;
            if (reportFilter == null) {
                return;
            }
            string strBorrowSource = Convert.ToString(reportFilter["BorrowSource"]);
            string FContactUnitType = Convert.ToString(reportFilter["CONTACTUNITTYPE"]);
            string FDateFrom = Convert.ToDateTime(reportFilter["StartDate"]).ToString("yyyy-MM-dd HH:mm:ss");
            string FDateTo = Convert.ToDateTime(reportFilter["EndDate"]).ToString("yyyy-MM-dd HH:mm:ss");
            StringBuilder builder = new StringBuilder();
            string strUnionSql = string.Empty;
            // Value "1" selects the approved borrow requests and historical borrow records, and
            // "2" selects the expense reimbursement query; any other value leaves strUnionSql
            // empty.
            if (strBorrowSource.Equals("1")) {//借支数据源
                strUnionSql = GetBrorrowExpenseTypeSql(FContactUnitType, FDateFrom, FDateTo);
            }
            if (strBorrowSource.Equals("2")) {//费用报销单数据源
                strUnionSql = GetExpenseReimbTypeSql();
            }
            // The insert list and the select list line up by position. FOrgID goes into
            // FExpenseOrgId, the four sums go into FHadPayBorrowAmount, FReimburseAmount,
            // FRefundAmount and FOffsetAmount, and SUM(0) fills FDataType.
            builder.AppendFormat("Insert into {0}  ", tmpTableName);
            builder.AppendLine("(FID,FExpenseOrgId,FContactUnit,FContactUnitType,FCurrencyId,FBILLTYPEID,FBILLNO,FDEPTID,FDate,FExpenseItemId,FFORMID,FHadPayBorrowAmount,FReimburseAmount,FRefundAmount,FOffsetAmount,FDataType) ");
            builder.AppendLine(" select TEMP.FID,TEMP.FOrgID,TEMP.FTOCONTACTUNIT,TEMP.FTOCONTACTUNITTYPE,TEMP.FCurrencyID,TEMP.FBILLTYPEID,TEMP.FBILLNO,TEMP.FDEPTID,TEMP.FDATE,TEMP.FExpenseItemID,TEMP.FFORMID,");
            builder.AppendLine(" SUM(isNull(TEMP.FBorrowAmount,0)) as FBorrowAmount,SUM(isNull(TEMP.FReimbAmount,0)) as FReimbAmount,");
            builder.AppendLine(" SUM(isNull(TEMP.FRefundAmount,0)) as FRefundAmount,SUM(isNull(TEMP.FOffsetAmount,0)) as FOffsetAmount,SUM(0) ");
            builder.AppendFormat(" from ({0}) TEMP ", strUnionSql);
            // The outer GROUP BY merges rows from both UNION ALL branches that share every key.
            // For example, two rows for one document and expense item with borrowed 600 and 400
            // become one row with 1000; isNull turns missing amounts into 0 first.
            builder.AppendLine(" group by TEMP.FID,TEMP.FOrgID,TEMP.FTOCONTACTUNIT,TEMP.FTOCONTACTUNITTYPE,TEMP.FCurrencyID,TEMP.FExpenseItemID,TEMP.FBILLTYPEID,TEMP.FBILLNO,TEMP.FDEPTID,TEMP.FDATE,TEMP.FFORMID ");
            DBUtils.ExecuteWithTime(this.Context, builder.ToString(), null, 1000);
        }

        /// <summary>
        /// 费用报销数据SQL
        /// </summary>
        private string GetExpenseReimbTypeSql() {
            // The column aliases match those of GetBrorrowExpenseTypeSql, so the outer select in
            // GetOrigionalData can read either query. Rows here come only from T_ER_ExpenseRequest
            // records with FID=0 and carry constant zero or blank values.
            string strSql = @"select 0 AS FID,0 AS FDEPTID,' ' AS FFORMID,0 AS FOrgID ,' ' AS FTOCONTACTUNIT,' ' AS FTOCONTACTUNITTYPE,0 AS FCurrencyID,' ' AS FBILLTYPEID,' ' AS FBILLNO,' ' AS FDATE,0 AS FExpenseItemID,
                    0 AS FBorrowAmount,0 AS FReimbAmount,
                    0 AS FRefundAmount,0 AS FOffsetAmount
                    from T_ER_ExpenseRequest where FID=0  ";
            return strSql;
        }

        /// <summary>
        /// 借支数据SQL
        /// </summary>
        /// <param name="FContactUnitType">往来户类型</param>
        /// <param name="FDateFrom">日期从</param>
        /// <param name="FDateTo">日期到</param>
        private string GetBrorrowExpenseTypeSql(string FContactUnitType, string FDateFrom, string FDateTo) {
            string strSql = string.Empty;
            // First branch: approved ('C') expense requests flagged as borrowings, with entry
            // amounts summed per header and expense item. FCostOrgID serves as the organization,
            // and FActualBorrowAmount serves as the borrowed amount.
            string usql1 = @"select REQH.FID, REQH.FCostOrgID AS FOrgID ,REQH.FTOCONTACTUNIT,REQH.FTOCONTACTUNITTYPE,REQH.FCurrencyID,REQH.FBILLTYPEID,REQH.FBILLNO,REQH.FDEPTID,REQH.FDATE,REQETRY.FExpenseItemID,REQH.FFORMID,
                    SUM(REQETRY.FActualBorrowAmount) AS FBorrowAmount,SUM(REQETRY.FReimburseAmount) AS FReimbAmount,
                    SUM(REQETRY.FRefundAmount) AS FRefundAmount,SUM(REQETRY.FOffsetAmount) AS FOffsetAmount
                    from T_ER_ExpenseRequestEntry REQETRY 
                    left join T_ER_ExpenseRequest REQH on REQETRY.fid=REQH.fid 
                    where REQH.Fdocumentstatus='C'  and REQH.Fisborrow='1' ";
            // Appended before the GROUP BY so that the filter clauses join the first branch's
            // WHERE; the date range applies to REQH.FDATE.
            string usql2 = DataWhereSql("REQH.FTOCONTACTUNITTYPE", FContactUnitType, "REQH.FDATE", FDateFrom, "REQH.FDATE", FDateTo);
            // Closes the first branch and starts the second, which reads approved historical
            // borrow records. The second branch renames its columns to the same aliases and
            // reports HSERY.FBORROWDATE as the date.
            string usql3 = @" group by REQH.FID,REQH.FCostOrgID,REQH.FTOCONTACTUNIT,REQH.FTOCONTACTUNITTYPE,REQH.FCurrencyID,REQETRY.FExpenseItemID,REQH.FBILLTYPEID,REQH.FBILLNO,REQH.FDEPTID,REQH.FDATE ,REQH.FFORMID  
                    UNION ALL 
                    select HS.FID, HS.FORGID  AS FOrgID ,HSERY.FCONTACTUNIT AS FTOCONTACTUNIT,HSERY.FCONTACTUNITTYPE AS FTOCONTACTUNITTYPE,HSERY.FCURRENCYID,HS.FBILLTYPEID,HS.FBILLNO,HSERY.FBORROWDEPTID AS FDEPTID,HSERY.FBORROWDATE AS FDATE ,HSERY.FEXPENSEITEMID,HS.FFORMID,
                    SUM(HSERY.FORGAMOUNT) AS FBorrowAmount,SUM(HSERY.FReimbAmount) AS FReimbAmount,
                    SUM(HSERY.FRefundAmount) AS FRefundAmount,SUM(HSERY.FOffsetAmount) AS FOffsetAmount
                    from T_ER_HISBORROWENTRY HSERY
                    left join T_ER_HISBORROW HS on HS.FID=HSERY.FID 
                    where HS.Fdocumentstatus='C' ";
            // The second branch filters its date range on the header's HS.FCREATEDATE, while the
            // date it reports is the entry's borrow date.
            string usql4 = DataWhereSql("HSERY.FCONTACTUNITTYPE", FContactUnitType, "HS.FCREATEDATE", FDateFrom, "HS.FCREATEDATE", FDateTo);
            string usql5 = @" group by HS.FID,HS.FORGID,HSERY.FCONTACTUNIT,HSERY.FCONTACTUNITTYPE,HSERY.FCURRENCYID,HSERY.FEXPENSEITEMID,HS.FBILLTYPEID,HS.FBILLNO,HSERY.FBORROWDEPTID,HSERY.FBORROWDATE,HS.FFORMID   ";
            // The pieces join in this order: select, where and filters, group by, UNION ALL,
            // select, where and filters, group by.
            strSql = usql1 + usql2 + usql3 + usql4 + usql5;
            return strSql;
        }

        /// <summary>
        /// 过滤条件
        /// </summary>
        private string DataWhereSql(string FContactUnitTypeKey, string FContactUnitTypeValue, string FDateFrom, string FDateFromValue, string FDateTo, string FDateToValue) {
            // Every clause starts with " and" because it is appended after an existing WHERE
            // condition; empty inputs add nothing. Doubling quotes keeps a value like O'B inside
            // the literal as 'O''B'.
            string strWhere = string.Empty;
            if (!string.IsNullOrWhiteSpace(FContactUnitTypeValue)) {
                strWhere = strWhere + string.Format(" and {0}='{1}'  ", FContactUnitTypeKey, FContactUnitTypeValue.Replace("'", "''"));
            }
            if (!FDateFromValue.Equals("")) {
                // The start value is passed through to_date with a format matching the "yyyy-MM-dd
                // HH:mm:ss" string built in GetOrigionalData.
                strWhere = strWhere + $" and {FDateFrom}>=to_date('{FDateFromValue}','YYYY-MM-DD hh24:mi:ss')";
            }
            if (!FDateToValue.Equals("")) {
                // The end value is reparsed and re-rendered at 23:59:59, so an end value at
                // midnight still includes documents dated later that same day.
                DateTime tmpFDateTo = Convert.ToDateTime(FDateToValue);
                strWhere = strWhere + $" and {FDateTo}<=CONVERT(DATETIME,'{tmpFDateTo.ToString("yyyy-MM-dd 23:59:59")}')";
            }
            return strWhere;
        }

        /// <summary>
        /// Selects from the temporary table into the result table, adding names, the balance,
        /// precision digits and a sequence column.
        /// </summary>
        private void GetReportSql(string tableName, string tmpAnalysisTblName, IRptParams filter, string orderBy) {
            // Without a sort, a fixed order by organization, bill number, date, contact unit,
            // currency and item is used. Otherwise each sort item gets the temp. alias, e.g.
            // "FBILLNO DESC,FDATE" becomes "temp.FBILLNO DESC,temp.FDATE".
            if (string.IsNullOrWhiteSpace(orderBy)) {
                orderBy = "temp.FEXPENSEORGID ASC,temp.FBILLNO ASC,temp.FDATE ASC,temp.FCONTACTUNIT ASC,temp.FCURRENCYID ASC,temp.FEXPENSEITEMID ASC";
            } else {
                orderBy = "temp." + orderBy.Replace(",", ",temp.");
            }
            StringBuilder builder = new StringBuilder();
            string sqlWhere = string.Empty;
            DynamicObject objCustom = filter.FilterParameter.CustomFilter;
            // Must be assigned before GetHighGradeFilterString is called, because that method
            // reads the field rather than a parameter.
            _highGradeFilterString = filter.FilterParameter.FilterString;
            string strHighGradeFilter = GetHighGradeFilterString();
            builder.AppendLine(@"select temp.FID, orgl.FName as FExpenseOrg,vconl.FName as FContactUnit,crl.FName as FCurrency,BTL.FNAME as FBillTypeID,temp.FBILLNO as FBillNo,DEL.FNAME as FDEPTID ,temp.FDATE ,bepl.FName as FExpID,TEMP.FFORMID,");
            builder.AppendLine("FHadPayBorrowAmount as FHadBorrowAmount,FReimburseAmount as FReimburseAmount,FRefundAmount as FRefundAmount,FOffsetAmount as FOffsetAmount,");
            // The balance is borrowed minus reimbursed, refunded and offset, e.g. 1000 - 600 - 300
            // - 50 = 50. FDIGITS comes from the currency's amount digits and drives precision
            // control. KSQL_SEQ is formatted with the sort order, so the sequence column follows
            // that order.
            builder.AppendFormat(@"(FHadPayBorrowAmount-FReimburseAmount-FRefundAmount-FOffsetAmount) as FTurnOverAmount,'1' AS DATATYPE,f.FAMOUNTDIGITS AS FDIGITS,{0}", string.Format(KSQL_SEQ, orderBy));
            builder.AppendFormat("into {0} from {1} temp ", tableName, tmpAnalysisTblName);//SEQ为流水增加的列
            // All joins are LEFT joins, so a row stays in the result even when a name is missing
            // for the current locale.
            builder.AppendFormat(" left join t_org_organizations_l orgl on orgl.forgid=temp.FExpenseOrgId and orgl.flocaleid='{0}' ", LocaleId);
            // The contact unit is matched on both item ID and form ID because the temporary table
            // stores the unit type as a form ID next to the unit ID.
            builder.Append(" left join V_FIN_CONTACTTYPE vcon on vcon.FITEMID=temp.FContactUnit and vcon.FFORMID=temp.FContactUnitType ");
            builder.AppendFormat(" left join V_FIN_CONTACTTYPE_L vconl on vconl.FITEMID= vcon.FITEMID and vconl.FFORMID=vcon.FFORMID and vconl.flocaleid='{0}' ", LocaleId);
            // The unlocalized expense table is joined for its FNUMBER, which the expense item
            // number range in GetSqlWhere filters on.
            builder.AppendFormat(" left join T_BD_EXPENSE bep on bep.fexpid=temp.FExpenseItemId ");//费用项目组织无关
            builder.AppendFormat(" left join T_BD_EXPENSE_L bepl on bepl.fexpid=temp.FExpenseItemId and bepl.flocaleid='{0}' ", LocaleId);
            // Alias f supplies FAMOUNTDIGITS for the FDIGITS column.
            builder.AppendLine("LEFT JOIN T_BD_CURRENCY f ON  temp.fcurrencyid= f.FCURRENCYID ");
            builder.AppendFormat(" left join T_BD_CURRENCY_L crl on crl.fcurrencyid=temp.FCurrencyId and crl.flocaleid='{0}' ", LocaleId);
            builder.AppendFormat(" left join T_BAS_BILLTYPE_L BTL ON BTL.FBILLTYPEID=TEMP.FBILLTYPEID AND BTL.FLOCALEID='{0}'  ", LocaleId);
            builder.AppendFormat(" left join T_BD_DEPARTMENT_L DEL ON DEL.FDEPTID=TEMP.FDEPTID AND DEL.FLOCALEID='{0}'  ", LocaleId);
            //过滤零数据
            builder.AppendLine(" where (FHadPayBorrowAmount>0 or FReimburseAmount>0 or FRefundAmount>0 or FOffsetAmount>0) ");
            // These clauses start with AND, so they extend the fixed condition that drops rows
            // where all four amounts are zero or less.
            sqlWhere = GetSqlWhere(objCustom);
            if (!ObjectUtils.IsNullOrEmpty(sqlWhere)) {
                builder.Append(sqlWhere);
            }
            // The advanced filter is appended only after its field keys have been rewritten to the
            // joined columns and aliases.
            if (!string.IsNullOrWhiteSpace(strHighGradeFilter)) {
                builder.AppendFormat(" and {0}", strHighGradeFilter);
            }
            // Executes the SELECT ... INTO, which creates and fills the result table named by
            // tableName.
            DBUtils.Execute(this.Context, builder.ToString());
        }

        /// <summary>
        /// Builds AND clauses from the custom filter for organization, contact unit number range,
        /// currency and expense item number range.
        /// </summary>
        private string GetSqlWhere(DynamicObject filterObj) {
            StringBuilder sbSqlWhere = new StringBuilder();
            // 2.1 核算组织
            string orgId = ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterObj["EXPENSEORGID"]) ? strCurrentOrgID : filterObj["EXPENSEORGID"].ToString();
            // The presence check looks at the Affiliation object, but the ID used is read from
            // Affiliation_Id; when Affiliation is empty the ID is 0.
            long affiliationId = ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterObj["Affiliation"]) ? 0 : Convert.ToInt64(filterObj["Affiliation_Id"]);
            if (affiliationId != 0) {
                IOrganizationService organizationService = ServiceHelper.GetService<IOrganizationService>();
                // Organizations in the chosen affiliation under orgId, which is either the
                // filter's organization or the current one.
                List<long> orgList = organizationService.GetOrgsInAffiliation(this.Context, Convert.ToInt64(orgId), affiliationId);

                // Organizations the user holds the given permission on for this report's form;
                // this list is intersected with the affiliation list below.
                List<long> orgPermissionList = CommonFunction.GetPermissionOrgIdList(this.Context, this.BusinessInfo.GetForm().Id, "6e44119a58cb4a8e86f6c385e14a17ad");
                // If either list is null or the affiliation list is empty, no organization clause
                // is added. Otherwise only permitted organizations remain: affiliation 100,101,102
                // with permission 101,102,200 gives "in (101,102)", and an empty intersection
                // gives "in (0)".
                if (orgList != null && orgPermissionList != null && orgList.Count > 0) {
                    orgList = orgList.FindAll(o => orgPermissionList.Contains(o));
                    sbSqlWhere.AppendFormat("AND temp.FExpenseOrgId in ({0}) ", orgList.Count == 0 ? "0" : string.Join(",", orgList));
                }
            } else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(orgId)) {
                // Without an affiliation, the single organization ID is placed directly into the
                // IN list.
                sbSqlWhere.AppendFormat("AND temp.FExpenseOrgId in ({0}) ", orgId);
            }

            //往来单位编码 from to
            string CONTACTUNITFrom = CommonFunctionReport.GetBaseDataNumber(filterObj, "CONTACTUNITFrom");
            // Contact unit bounds compare vcon.FNUMBER as text; either bound can be given alone.
            string CONTACTUNITTo = CommonFunctionReport.GetBaseDataNumber(filterObj, "CONTACTUNITTo");
            if (!string.IsNullOrWhiteSpace(CONTACTUNITFrom)) {
                sbSqlWhere.AppendFormat("AND vcon.FNUMBER >= '{0}' ", CONTACTUNITFrom.Replace("'", "''"));
            }
            if (!string.IsNullOrWhiteSpace(CONTACTUNITTo)) {
                sbSqlWhere.AppendFormat("AND vcon.FNUMBER <= '{0}' ", CONTACTUNITTo.Replace("'", "''"));
            }

            //币种
            DynamicObject objCurrency = filterObj["Currency"] as DynamicObject;
            // Currency is filtered by its ID, which is inserted without quotes.
            if (objCurrency != null && objCurrency["Id"] != null) {
                sbSqlWhere.AppendFormat("AND temp.FCurrencyId = {0} ", objCurrency["Id"]);
            }

            //费用项目编码 from to
            string EXPIDFrom = CommonFunctionReport.GetBaseDataNumber(filterObj, "EXPIDFrom");
            // Expense item bounds compare bep.FNUMBER as text, and each bound is optional in the
            // same way.
            string EXPIDTo = CommonFunctionReport.GetBaseDataNumber(filterObj, "EXPIDTo");
            if (!string.IsNullOrWhiteSpace(EXPIDFrom)) {
                sbSqlWhere.AppendFormat("AND bep.FNUMBER >= '{0}' ", EXPIDFrom.Replace("'", "''"));
            }
            if (!string.IsNullOrWhiteSpace(EXPIDTo)) {
                sbSqlWhere.AppendFormat("AND bep.FNUMBER <= '{0}' ", EXPIDTo.Replace("'", "''"));
            }
            return sbSqlWhere.ToString();
        }

        /// <summary>
        /// Rewrites field keys in the advanced filter to the joined name columns or temp columns
        /// and returns null when there is no filter. Replace is ordinal and case-sensitive, so only
        /// these exact spellings are mapped. FTurnOverAmount is expanded after the four amount
        /// keys, so its inserted temp.FHadPayBorrowAmount and similar names are not prefixed a
        /// second time.
        /// </summary>
        private string GetHighGradeFilterString() {
            string filterString = _highGradeFilterString;
            if (string.IsNullOrWhiteSpace(filterString)) {
                return null;
            }
            filterString = filterString.Replace("FCOSTORGID", "orgl.FNAME");
            filterString = filterString.Replace("FContactUnitType", "vcon.FFORMID");
            filterString = filterString.Replace("FTOCONTACTUNIT", "vconl.FNAME");
            filterString = filterString.Replace("FEXPENSEITEMID", "bepl.FNAME");
            filterString = filterString.Replace("FCURRENCYID", "crl.FNAME");
            filterString = filterString.Replace("FBillTypeID", "BTL.FNAME");//修改报表中单据类型的列名
            filterString = filterString.Replace("FBillNo", "temp.FBILLNO");
            filterString = filterString.Replace("FDate", "temp.FDATE");
            filterString = filterString.Replace("FHadPayBorrowAmount", "temp.FHadPayBorrowAmount");
            filterString = filterString.Replace("FReimburseAmount", "temp.FReimburseAmount");
            filterString = filterString.Replace("FRefundAmount", "temp.FRefundAmount");
            filterString = filterString.Replace("FOffsetAmount", "temp.FOffsetAmount");
            filterString = filterString.Replace("FTurnOverAmount", "temp.FHadPayBorrowAmount-temp.FReimburseAmount-temp.FRefundAmount-temp.FOffsetAmount");
            filterString = filterString.Replace("FDEPTID", "DEL.FNAME");
            return filterString;
        }
        #endregion

        #region 精度控制
        /// <summary>
        /// Each amount column takes its decimal places from the row's FDIGITS value, which is the
        /// currency's FAMOUNTDIGITS selected in GetReportSql.
        /// </summary>
        private void ControlPricePrecision() {
            List<DecimalControlField> decimalControlFiledList = new List<DecimalControlField>();
            decimalControlFiledList.Add(new DecimalControlField("FDIGITS", "FHadBorrowAmount"));
            decimalControlFiledList.Add(new DecimalControlField("FDIGITS", "FReimburseAmount"));
            decimalControlFiledList.Add(new DecimalControlField("FDIGITS", "FRefundAmount"));
            decimalControlFiledList.Add(new DecimalControlField("FDIGITS", "FOffsetAmount"));
            decimalControlFiledList.Add(new DecimalControlField("FDIGITS", "FTurnOverAmount"));
            this.ReportProperty.DecimalControlFieldList = decimalControlFiledList;
        }
        #endregion
    }
}
