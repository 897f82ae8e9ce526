/*
 * Builds the expense detail report for the report framework by extending the expense summary
 * report service. BuilderReportSqlAndTempTable creates a scratch table and fills it through
 * ExportToTEmpTable. That method turns either the user's own filter or a parent report's filter
 * and clicked row into a QueryExpenseSummaryParams object and hands it to ExpenseDetailService.
 * TransTmpTableToRptTable then copies the rows into the framework's output table, joining in
 * localized names. The filter and the params are kept in fields that the later filter and sort
 * helpers read, so those helpers only work after the export step has run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS;
using Kingdee.K3.FIN.ER.App.Core.Rpt;
using Kingdee.BOS.Contracts;
using Kingdee.K3.FIN.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.FIN.ER.App.Report
{
    /// <summary>
    /// Reuses inherited members such as currentColIndex, strCurrentOrgID, KSQL_SEQ, getIds,
    /// getOrgName and AddFieldByColumnInfo, which are not declared in this class.
    /// </summary>
    [Description("费用明细表表数据源服务插件")]
    public class ExpenseDetailServiceRpt : ExpenseSummaryServiceRpt
    {
        /// <summary>
        /// 初始化报表属性
        /// </summary>
        public override void Initialize()
        {
            // The base setup runs first, so the two key-field names set below replace anything the
            // base may have assigned.
            base.Initialize();

            // TransTmpTableToRptTable copies FID and FFORMID into the output table, and these
            // properties point the framework at those columns so each row can be tied back to its
            // source bill. The names must stay in step with that select list.
            this.ReportProperty.BillKeyFieldName = "FID";
            this.ReportProperty.FormIdFieldName = "FFORMID";
        }
        /// <summary>
        /// 报表标题栏
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            ReportTitles reportTitles = new ReportTitles();
            ///判断如果是是从报表跳转过来的
            Dictionary<string, object> customParams = filter.CustomParams;
            // Without a parent current row the report was opened directly, so the inherited titles
            // are used. With one, the titles are rebuilt from the parent report's filter.
            if (!customParams.ContainsKey(KeyConst.PARENTREPORTCURRENTROW_KEY))
            {
                return base.GetReportTitles(filter);
            }
            else
            {
                // The parent current row is already known to exist at this point, so the outcome
                // depends only on the parent filter key. Without that key, the empty title set is
                // returned.
                if (customParams.ContainsKey(KeyConst.PARENTREPORTFILTER_KEY) && customParams.ContainsKey(KeyConst.PARENTREPORTCURRENTROW_KEY))
                {
                    DynamicObject dobj = (customParams[KeyConst.PARENTREPORTFILTER_KEY] as FilterParameter).CustomFilter;
                    // The inherited getIds turns the parent filter's org field into an id list,
                    // and getOrgName turns that list into the title text.
                    List<Int64> orgIds = getIds(dobj["EXPENSEORGID"].ToString());
                    reportTitles.AddTitle("FEXPENSEORGID", getOrgName(orgIds));
                    DynamicObject dyeAffiliation = dobj["Affiliation"] as DynamicObject;
                    // Affiliation is a referenced object. When it is not set, the title gets a
                    // null value instead of failing on the Name lookup.
                    reportTitles.AddTitle("FAffiliation", dyeAffiliation == null ? null : Convert.ToString(dyeAffiliation["Name"]));
                    return reportTitles;
                }
                else
                {
                    return reportTitles;
                }
            }
        }
        /// <summary>
        /// 报表表头
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override ReportHeader GetReportHeaders(IRptParams filter)
        {
            ReportHeader header = new ReportHeader();
            // Columns are added in display order, and each takes the next value of the inherited
            // currentColIndex counter, so inserting a column here shifts the index of every column
            // after it. The keys are the aliases the output SELECT writes for these columns.
            header.AddChild("FExpenseOrg", new LocaleValue(ResManager.LoadKDString("费用承担组织", "003830000011785", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FCostDeptName", new LocaleValue(ResManager.LoadKDString("费用承担部门名称", "003830000021908", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FParentIDName", new LocaleValue(ResManager.LoadKDString("上级部门名称", "003830000021909", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FCostProduct", new LocaleValue(ResManager.LoadKDString("费用承担产品", "003830000011792", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FContactUnit", new LocaleValue(ResManager.LoadKDString("往来单位", "003830000011772", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FExpName", new LocaleValue(ResManager.LoadKDString("费用项目名称", "003830000021910", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FBillTypeID", new LocaleValue(ResManager.LoadKDString("单据类型", "003830000011774", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FBILLNO", new LocaleValue(ResManager.LoadKDString("单据编码", "015476000024278", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FCAUSA", new LocaleValue(ResManager.LoadKDString("事由", "015476000024279", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            // The date and the five amount columns declare their SQL storage type, matching the
            // datetime and decimal columns of the scratch table.
            header.AddChild("FDate", new LocaleValue(ResManager.LoadKDString("申请日期", "003830000011776", SubSystemType.FI), base.LocaleId), SqlStorageType.Sqldatetime, true).ColIndex = currentColIndex++;
            header.AddChild("FMonth", new LocaleValue(ResManager.LoadKDString("申请月份", "015476000040073", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FCurrency", new LocaleValue(ResManager.LoadKDString("币别", "003830000011773", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FTravelType", new LocaleValue(ResManager.LoadKDString("差旅费类型", "015476000023229", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FDeductionType", new LocaleValue(ResManager.LoadKDString("抵扣类型", "015476000023349", SubSystemType.FI), base.LocaleId)).ColIndex = currentColIndex++;
            header.AddChild("FTaxSubmitAmt", new LocaleValue(ResManager.LoadKDString("费用金额", "003830000021911", SubSystemType.FI), base.LocaleId), SqlStorageType.SqlDecimal, true).ColIndex = currentColIndex++;
            header.AddChild("FTaxAmt", new LocaleValue(ResManager.LoadKDString("税额", "003830000021912", SubSystemType.FI), base.LocaleId), SqlStorageType.SqlDecimal, true).ColIndex = currentColIndex++;
            header.AddChild("FExpenseAmount", new LocaleValue(ResManager.LoadKDString("申请报销金额", "003830000021913", SubSystemType.FI), base.LocaleId), SqlStorageType.SqlDecimal, true).ColIndex = currentColIndex++;
            header.AddChild("FExpSubmitAmount", new LocaleValue(ResManager.LoadKDString("核定报销金额", "003830000021914", SubSystemType.FI), base.LocaleId), SqlStorageType.SqlDecimal, true).ColIndex = currentColIndex++;
            header.AddChild("FExpenseAccrualAmount", new LocaleValue(ResManager.LoadKDString("核定费用金额", "015476000024245", SubSystemType.FI), base.LocaleId), SqlStorageType.SqlDecimal, true).ColIndex = currentColIndex++;
            return header;
        }
        /// <summary>
        /// 构建报表数据源临时表
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="tableName">数据源临时表名为可选参数，如没有传递该参数，开发人员需要自行产生临时表表名并自己管理该临时表的生命周期</param>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            // Kept in a field because GetSortRowsString reads the sort string from it while the
            // output query is being built.
            this.filter = filter;
            //创建费用数据的临时表
            string expenseTempTable = CommonFunction.GetTempTableName(this.Context);
            // FPARENTID, FTRAVELTYPE and four of the amounts reject null and default to 0, so rows
            // inserted without those values still hold a join key and a zero amount. Among the
            // amounts, only FEXPENSEACCRUALAMOUNT may stay null.
            string createExpenseTempTableSql = string.Format(@"CREATE TABLE {0}
                                               (FID int,
                                                FFORMID nvarchar(60),
                                                FBILLTYPEID varchar(36),
                                                FBILLNO nvarchar(30),
                                                FCAUSA nvarchar(500),
                                                FDATE datetime,
                                                FMONTH varchar(10),
                                                FEXPENSEORGID int,
                                                FCOSTDEPTID int,
                                                FPARENTID  int NOT NULL DEFAULT(0),
                                                FCOSTPRODUCTID int,
                                                FCONTACTUNITTYPE varchar(36),
                                                FCONTACTUNIT int,
                                                FEXPENSEITEMID int,
                                                FCURRENCYID int,
                                                FTRAVELTYPE int NOT NULL DEFAULT(0),
                                                FLOCCURRENCYID int,
                                                FTAXSUBMITAMT decimal(23,10)     NOT NULL DEFAULT(0),
                                                FTAXAMT decimal(23,10)     NOT NULL DEFAULT(0),
                                                FEXPENSEAMOUNT decimal(23,10)     NOT NULL DEFAULT(0),
                                                FEXPSUBMITAMOUNT decimal(23,10)     NOT NULL DEFAULT(0),
                                                FEXPENSEACCRUALAMOUNT decimal(23,10),
                                                DATATYPE char(1))", expenseTempTable);
            CommonFunction.CreateTempTable(this.Context, createExpenseTempTableSql);

            // The finally block drops the scratch table whether the export and transfer succeed or
            // throw, so a failure does not leave the table behind.
            try
            {
                // Export must come before transfer, because the transfer reads the scratch table
                // and the params that the export stores in queryExpenseSummaryParams.
                using (SessionScope ss = new SessionScope())
                {
                    ExportToTEmpTable(this.Context, filter, expenseTempTable);
                    TransTmpTableToRptTable(this.Context, expenseTempTable, tableName);
                }
            }
            finally
            {
                // 删除临时表
                CommonFunction.DropTempTable(this.Context, expenseTempTable, true);
            }
        }
        /// <summary>
        /// 将费用数据导出到临时表中
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="filter"></param>
        /// <param name="strExpenseTempTable"></param>
        private void ExportToTEmpTable(Context ctx, IRptParams filter, string strExpenseTempTable)
        {
            // A fresh params object is built on each run, so no value from an earlier query
            // carries over.
            this.queryExpenseSummaryParams = new QueryExpenseSummaryParams();
            string strOrgId = string.Empty;
            DateTime dtTemp = DateTime.MinValue;
            Dictionary<string, object> customParams = filter.CustomParams;
            // The params come from one of two sources: the report's own filter when it is opened
            // directly, or the parent report's filter plus the clicked row on drill-down. If a
            // parent row exists but no parent filter does, neither branch runs and no filter value
            // is assigned before the service call.
            if (!customParams.ContainsKey(KeyConst.PARENTREPORTCURRENTROW_KEY)) // 没有母表，根据common过滤
            {
                FilterParameter paraFilter = filter.FilterParameter;
                var dobj = paraFilter.CustomFilter;
                DynamicObject dye = null; //临时值
                // A blank org selection falls back to the inherited strCurrentOrgID, so the query
                // then covers the current organization.
                strOrgId = Convert.ToString(dobj["EXPENSEORGID"]).IsNullOrEmptyOrWhiteSpace() ? this.strCurrentOrgID : Convert.ToString(dobj["EXPENSEORGID"]);
                this.queryExpenseSummaryParams.FExpenseOrgIds = this.getIds(strOrgId);
                // Affiliation and currency are read through their _ID fields only when the
                // referenced object is set. An unset affiliation gives 0 and an unset currency
                // gives -1.
                this.queryExpenseSummaryParams.FAffiliationId = dobj["Affiliation"] == null ? 0L : Convert.ToInt64(dobj["Affiliation_ID"]);
                dtTemp = Convert.ToDateTime(dobj["DateFrom"]);
                // A date that fails DateTimeFormatUtils.IsValidDate is replaced by a far-off fixed
                // bound, which leaves that side of the date range effectively open.
                this.queryExpenseSummaryParams.FDateFrom = DateTimeFormatUtils.IsValidDate(dtTemp) ? dtTemp : new DateTime(1800, 1, 1);
                dtTemp = Convert.ToDateTime(dobj["DateTo"]);
                this.queryExpenseSummaryParams.FDateTo = DateTimeFormatUtils.IsValidDate(dtTemp) ? dtTemp : new DateTime(9999, 12, 30);
                this.queryExpenseSummaryParams.FContactUnitType = Convert.ToString(dobj["ItemClass"]);
                // Each From/To pair takes the Number of the referenced base-data object, or null
                // when that side is empty. This gives number ranges for contact unit, department,
                // product and expense item.
                dye = dobj["CONTACTUNITFrom"] as DynamicObject;
                this.queryExpenseSummaryParams.FContactUnitNumberFrom = dye == null ? null : Convert.ToString(dye["Number"]);
                dye = dobj["CONTACTUNITTo"] as DynamicObject;
                this.queryExpenseSummaryParams.FContactUnitNumberTo = dye == null ? null : Convert.ToString(dye["Number"]);
                this.queryExpenseSummaryParams.FCurrencyId = dobj["Currency"] == null ? -1L : Convert.ToInt64(dobj["Currency_ID"]);
                dye = dobj["EXPENSEDEPTIDFrom"] as DynamicObject;
                this.queryExpenseSummaryParams.FCostDeptNumberFrom = dye == null ? null : Convert.ToString(dye["Number"]);
                dye = dobj["EXPENSEDEPTIDTo"] as DynamicObject;
                this.queryExpenseSummaryParams.FCostDeptNumberTo = dye == null ? null : Convert.ToString(dye["Number"]);
                dye = dobj["PRODUCTIDFrom"] as DynamicObject;
                this.queryExpenseSummaryParams.FCostProductNumberFrom = dye == null ? null : Convert.ToString(dye["Number"]);
                dye = dobj["PRODUCTIDTo"] as DynamicObject;
                this.queryExpenseSummaryParams.FCostProductNumberTo = dye == null ? null : Convert.ToString(dye["Number"]);
                dye = dobj["EXPIDFrom"] as DynamicObject;
                this.queryExpenseSummaryParams.FExpenseItemNumberFrom = dye == null ? null : Convert.ToString(dye["Number"]);
                dye = dobj["EXPIDTo"] as DynamicObject;
                this.queryExpenseSummaryParams.FExpenseItemNumberTo = dye == null ? null : Convert.ToString(dye["Number"]);
                this.queryExpenseSummaryParams.FIsHaveExpTransfer = Convert.ToBoolean(dobj["IsHaveExpTransfer"]);
                this.queryExpenseSummaryParams.FIsIncludeUnAduitDate = Convert.ToBoolean(dobj["FIsIncludeUnAduitDate"]);
                // Only the direct-open branch keeps the advanced filter text.
                // GetHighGradeFilterString later rewrites it into a WHERE clause for the output
                // query.
                this.queryExpenseSummaryParams.HighGradeFilter = paraFilter.FilterString;
            }
            else if (customParams.ContainsKey(KeyConst.PARENTREPORTFILTER_KEY) && customParams.ContainsKey(KeyConst.PARENTREPORTCURRENTROW_KEY))
            {
                // The clicked parent row arrives as a dictionary keyed by lower-case column names.
                // Values are read through GetValueFromDic, so a missing key yields an empty string
                // rather than a lookup exception.
                Dictionary<string, object> data = customParams[KeyConst.PARENTREPORTCURRENTROW_KEY] as Dictionary<string, object>;
                DynamicObject dobj = (customParams[KeyConst.PARENTREPORTFILTER_KEY] as FilterParameter).CustomFilter;
                strOrgId = this.GetValueFromDic(data, "fexpenseorgid").ToString();
                strOrgId = strOrgId.IsNullOrEmptyOrWhiteSpace() ? this.strCurrentOrgID : strOrgId;
                this.queryExpenseSummaryParams.FExpenseOrgIds = this.getIds(strOrgId);
                // Drill-down ignores the affiliation filter by forcing the id to 0.
                this.queryExpenseSummaryParams.FAffiliationId = 0;
                dtTemp = Convert.ToDateTime(dobj["DateFrom"]);
                this.queryExpenseSummaryParams.FDateFrom = DateTimeFormatUtils.IsValidDate(dtTemp) ? dtTemp : new DateTime(1800, 1, 1);
                dtTemp = Convert.ToDateTime(dobj["DateTo"]);
                this.queryExpenseSummaryParams.FDateTo = DateTimeFormatUtils.IsValidDate(dtTemp) ? dtTemp : new DateTime(9999, 12, 30);
                this.queryExpenseSummaryParams.FContactUnitType = Convert.ToString(dobj["ItemClass"]);
                // From and To receive the same number from the clicked row, which narrows each
                // range to that single item. For example, a row with fcostdeptnumber D01 gives the
                // department range D01 to D01. Dates, contact unit type and the two flags still
                // come from the parent filter.
                this.queryExpenseSummaryParams.FContactUnitNumberFrom = Convert.ToString(this.GetValueFromDic(data, "fcontactunitnumber"));
                this.queryExpenseSummaryParams.FContactUnitNumberTo = Convert.ToString(this.GetValueFromDic(data, "fcontactunitnumber"));
                this.queryExpenseSummaryParams.FCurrencyId = Convert.ToInt64(this.GetValueFromDic(data, "fcurrencyid"));
                this.queryExpenseSummaryParams.FCostDeptNumberFrom = Convert.ToString(this.GetValueFromDic(data, "fcostdeptnumber"));
                this.queryExpenseSummaryParams.FCostDeptNumberTo = Convert.ToString(this.GetValueFromDic(data, "fcostdeptnumber"));
                this.queryExpenseSummaryParams.FCostProductNumberFrom = Convert.ToString(this.GetValueFromDic(data, "fcostproductnumber"));
                this.queryExpenseSummaryParams.FCostProductNumberTo = Convert.ToString(this.GetValueFromDic(data, "fcostproductnumber"));
                this.queryExpenseSummaryParams.FExpenseItemNumberFrom = Convert.ToString(this.GetValueFromDic(data, "fexpensenumber"));
                this.queryExpenseSummaryParams.FExpenseItemNumberTo = Convert.ToString(this.GetValueFromDic(data, "fexpensenumber"));
                this.queryExpenseSummaryParams.FIsHaveExpTransfer = Convert.ToBoolean(dobj["IsHaveExpTransfer"]);
                this.queryExpenseSummaryParams.FIsIncludeUnAduitDate = Convert.ToBoolean(dobj["FIsIncludeUnAduitDate"]);
            }

            Kingdee.K3.FIN.ER.App.Core.CommonService commonService = new Kingdee.K3.FIN.ER.App.Core.CommonService();
            // The system parameter is read for the context's current organization, not for the
            // organizations chosen in the filter.
            DynamicObject settlementParameter = commonService.GetSystemParameter(ctx, ctx.CurrentOrganizationInfo.ID);
            // Department isolation is on only when the parameter object exists and its
            // FIsolationDepartment text parses as true. A missing parameter object means false.
            queryExpenseSummaryParams.FIsolationDepartment = settlementParameter != null && bool.Parse(settlementParameter["FIsolationDepartment"].ToString());

            //执行从数据库到临时表的导出工作
            ExpenseDetailService service = new ExpenseDetailService(this.queryExpenseSummaryParams);
            // The service receives the params assembled above together with the raw filter, and
            // fills the scratch table named here.
            service.QuryItemDateToTempTable(this.Context, strExpenseTempTable, filter);
        }
        /// <summary>
        /// Returns the row value for the key, or an empty string when the key is absent. This means
        /// ToString and Convert.ToString on the result never see null from a missing key.
        /// </summary>
        private object GetValueFromDic(Dictionary<string, object> dicCurrRow, string strKey)
        {
            object obj = null;
            if (dicCurrRow.TryGetValue(strKey, out obj))
            {
                return obj;
            }
            return "";
        }
        /// <summary>
        /// 将临时表的数据转储到报表输出的临时表中
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strExpenseTempTable"></param>
        /// <param name="tableName"></param>
        private void TransTmpTableToRptTable(Context ctx, string strExpenseTempTable, string tableName)
        {
            // Builds one SELECT ... INTO statement that creates and fills the output table in a
            // single step, turning scratch-table ids into names through left joins.
            StringBuilder sb = new StringBuilder();
            string strHGFilter = this.GetHighGradeFilterString();
            // GetSelectField returns either nothing or a list ending in a comma, so the fixed
            // currency column can follow it directly.
            sb.AppendFormat("select {0} crl.fname as FCurrency,  ", this.GetSelectField());
            // Amounts are copied as stored. DATATYPE is the literal '1' on every row, and FDIGITS
            // carries the currency's amount precision from T_BD_CURRENCY.
            sb.AppendLine(" temp.FTaxSubmitAmt as FTaxSubmitAmt,temp.FTaxAmt as FTaxAmt,temp.FExpenseAmount as FExpenseAmount" +
                ",temp.FExpSubmitAmount as FExpSubmitAmount,temp.FExpenseAccrualAmount as FExpenseAccrualAmount,'1' AS DATATYPE,f.FAMOUNTDIGITS AS FDIGITS, ");
            sb.AppendLine(" TEMP.FFORMID,TEMP.FID,");
            // The inherited KSQL_SEQ template receives the sort expression as its argument. The
            // sort uses joined-table columns rather than output aliases, so it must resolve within
            // this query.
            sb.AppendFormat("{0}", string.Format(KSQL_SEQ, this.GetSortRowsString()));
            sb.AppendFormat(" into {0} ", tableName);
            sb.AppendFormat(" from {0} TEMP ", strExpenseTempTable);
            // Every join is a left join, and the localized tables are filtered by LocaleId in the
            // ON clause. A bill with a missing or untranslated name therefore still appears, with
            // null in that column.
            sb.AppendFormat(" left join t_org_organizations_l orgl on orgl.forgid=temp.fexpenseorgid and orgl.flocaleid='{0}' ", LocaleId);
            sb.AppendFormat(" left join t_bd_department_l deptl on deptl.fdeptid=temp.fcostdeptid and deptl.flocaleid='{0}' ", LocaleId);
            sb.AppendFormat(" left join T_BD_MATERIAL_l bml on bml.fmaterialid=temp.fcostproductid and bml.flocaleid='{0}' ", LocaleId);
            // Contact units are matched on both item id and form id, because FCONTACTUNITTYPE in
            // the scratch table tells which kind of base data the id refers to.
            sb.AppendLine(" left join V_FIN_CONTACTTYPE vcon on vcon.FITEMID=temp.fcontactunit and vcon.FFORMID=temp.FCONTACTUNITTYPE ");
            sb.AppendFormat(" left join V_FIN_CONTACTTYPE_L vconl on vconl.FITEMID= vcon.FITEMID and vconl.FFORMID=vcon.FFORMID and vconl.flocaleid='{0}' ", LocaleId);
            sb.AppendFormat(" left join T_BD_EXPENSE_L bepl on bepl.fexpid=temp.FExpenseItemId and bepl.flocaleid='{0}' ", LocaleId);
            sb.AppendLine(" LEFT JOIN T_BD_CURRENCY f ON  temp.fcurrencyid= f.FCURRENCYID ");
            sb.AppendFormat(" left join T_BD_CURRENCY_L crl on crl.fcurrencyid=temp.fcurrencyid and crl.flocaleid='{0}' ", LocaleId);
            sb.AppendFormat(" LEFT JOIN T_BAS_BILLTYPE_L BTL ON BTL.FBILLTYPEID=TEMP.FBILLTYPEID AND BTL.FLOCALEID='{0}' ", LocaleId);
            // The localized department table is joined a second time as deptpl, keyed on
            // FPARENTID, to supply the parent department's name.
            sb.AppendFormat(" left join t_bd_department_l deptpl on deptpl.fdeptid=temp.FPARENTID and deptpl.flocaleid='{0}' ", LocaleId);
            // The travel type table is joined twice. TV supplies the localized name through TVL
            // and the raw deduction type used by the filter, while TRAV links the deduction type
            // to its enum caption in TENUML.
            sb.AppendFormat(" LEFT JOIN T_ER_TRAVELTYPE TV ON TV.FID=TEMP.FTRAVELTYPE LEFT JOIN T_ER_TRAVELTYPE_L TVL ON TV.FID=TVL.FID AND TVL.FLOCALEID={0} ", LocaleId);
            sb.AppendFormat(@" LEFT JOIN T_ER_TRAVELTYPE TRAV ON TRAV.FID=TEMP.FTRAVELTYPE 
            LEFT JOIN T_META_FORMENUMITEM TENUM ON TRAV.FDEDUCTIONTYPE=TENUM.FVALUE AND TENUM.FID='76a65f1d-193d-439c-8987-7f72b706c418'
            LEFT JOIN T_META_FORMENUMITEM_L TENUML ON TENUM.FENUMID=TENUML.FENUMID AND TENUML.FLOCALEID={0} ", LocaleId);
            // The WHERE clause is added only when advanced filter text exists, since
            // GetHighGradeFilterString returns null for a blank one.
            if (strHGFilter != null)
            {
                sb.AppendLine(" where " + strHGFilter);
            }
            DBUtils.Execute(ctx, sb.ToString());
        }
        /// <summary>
        /// 获取过滤字符串
        /// </summary>
        private string GetHighGradeFilterString()
        {
            // Rewrites the advanced filter's column keys into the joined expressions, because SQL
            // does not let a WHERE clause refer to aliases defined in the same SELECT.
            string strFilter = queryExpenseSummaryParams.HighGradeFilter;
            if (string.IsNullOrWhiteSpace(strFilter))
            {
                return null;
            }

            // This is plain substring replacement, so order matters: a longer key that starts with
            // a shorter one is replaced first. FCostDeptName = 'A' becomes deptl.FNAME = 'A',
            // whereas replacing FCostDept first would leave deptl.FNAMEName.
            strFilter = strFilter.Replace("FExpenseOrg", "orgl.FNAME");
            strFilter = strFilter.Replace("FCostDeptName", "deptl.FNAME").Replace("FCostDept", "deptl.FNAME");
            strFilter = strFilter.Replace("FParentIDName", "deptpl.FNAME").Replace("FParentID", "deptpl.FNAME");
            strFilter = strFilter.Replace("FCostProduct", "bml.fname");
            // FContactUnitType must be replaced before FContactUnit for the same reason; otherwise
            // it would become vconl.FNAMEType.
            strFilter = strFilter.Replace("FContactUnitType", "vcon.FFORMID");
            strFilter = strFilter.Replace("FContactUnit", "vconl.FNAME");
            strFilter = strFilter.Replace("FExpID", "bepl.FNAME");
            strFilter = strFilter.Replace("FBillTypeID", "BTL.FNAME");
            strFilter = strFilter.Replace("FBILLNO", "TEMP.FBILLNO");
            strFilter = strFilter.Replace("FCAUSA", "TEMP.FCAUSA");
            strFilter = strFilter.Replace("FDate", "TEMP.FDATE");
            strFilter = strFilter.Replace("FCurrency", "crl.FNAME");
            strFilter = strFilter.Replace("FTravelType", "TVL.FNAME");
            // The deduction type filter compares against the stored value in TV, while the column
            // shows the enum caption from TENUML.
            strFilter = strFilter.Replace("FDeductionType", "TV.FDEDUCTIONTYPE");
            // Amount keys point straight at the scratch-table columns, since the amounts are not
            // joined from anywhere else.
            strFilter = strFilter.Replace("FTaxSubmitAmt", "temp.FTaxSubmitAmt");
            strFilter = strFilter.Replace("FTaxAmt", "temp.FTaxAmt");
            strFilter = strFilter.Replace("FExpenseAmount", "temp.FExpenseAmount");
            strFilter = strFilter.Replace("FExpSubmitAmount", "temp.FExpSubmitAmount");
            strFilter = strFilter.Replace("FExpenseAccrualAmount", "temp.FExpenseAccrualAmount");

            return strFilter;
        }
        /// <summary>
        /// 获取SELECT字段语句
        /// </summary>
        /// <returns></returns>
        private string GetSelectField()
        {
            // Passes each column key, with the SQL expression and alias for it, to the inherited
            // AddFieldByColumnInfo, and collects the resulting list of expressions.
            List<string> lstFields = new List<string>();
            this.AddFieldByColumnInfo(lstFields, "FExpenseOrg", "orgl.fname as FExpenseOrg");
            this.AddFieldByColumnInfo(lstFields, "FCostDeptName", "deptl.fname as FCostDeptName");
            // FCostDept, FParentID and FExpID select ids rather than names, and GetReportHeaders
            // adds no column for these three keys.
            this.AddFieldByColumnInfo(lstFields, "FCostDept", "deptl.fdeptid as FCostDept");
            this.AddFieldByColumnInfo(lstFields, "FParentIDName", "deptpl.fname as FParentIDName");
            this.AddFieldByColumnInfo(lstFields, "FParentID", "deptpl.fdeptid as FParentID");
            this.AddFieldByColumnInfo(lstFields, "FCostProduct", "bml.fname as FCostProduct");
            this.AddFieldByColumnInfo(lstFields, "FContactUnit", "vconl.fname as FContactUnit");
            this.AddFieldByColumnInfo(lstFields, "FExpID", "bepl.fexpid as FExpID");
            this.AddFieldByColumnInfo(lstFields, "FExpName", "bepl.fname as FExpName");
            this.AddFieldByColumnInfo(lstFields, "FBillTypeID", "BTL.FNAME as FBillTypeID");
            this.AddFieldByColumnInfo(lstFields, "FBILLNO", "TEMP.FBILLNO as FBILLNO");
            this.AddFieldByColumnInfo(lstFields, "FCAUSA", "TEMP.FCAUSA as FCAUSA");
            this.AddFieldByColumnInfo(lstFields, "FDate", "TEMP.FDATE as FDate");
            this.AddFieldByColumnInfo(lstFields, "FMonth", "TEMP.FMONTH as FMonth");
            this.AddFieldByColumnInfo(lstFields, "FTravelType", "TVL.FNAME AS FTravelType ");
            this.AddFieldByColumnInfo(lstFields, "FDeductionType", "TENUML.FCAPTION AS FDeductionType ");

            // The list is joined with commas, and a non-empty list gets a trailing comma for the
            // currency column that follows. Two fields give orgl.fname as FExpenseOrg,deptl.fname
            // as FCostDeptName, with the trailing comma, while no fields give an empty string.
            string strSelectField = string.Join(",", lstFields);
            if (strSelectField.Length > 0)
            {
                return strSelectField + ",";
            }
            return strSelectField;
        }
        /// <summary>
        /// 获取排序字符串
        /// </summary>
        private string GetSortRowsString()
        {
            // Reads the sort from the filter saved by BuilderReportSqlAndTempTable, so this method
            // must not run before that field is set.
            string strSort = this.filter.FilterParameter.SortString;
            if (string.IsNullOrWhiteSpace(strSort))
            {
                // When the user set no sort, rows are ordered by organization name, department
                // name, product name and then date, using the joined columns.
                strSort = "orgl.FNAME ASC,deptl.FNAME ASC,bml.fname ASC,TEMP.FDATE";
            }
            else
            {
                // User sort keys are mapped to joined expressions in the same longer-key-first
                // order as the filter rewrite. FMonth is mapped here too, and any key without a
                // mapping stays as written.
                strSort = strSort.Replace("FExpenseOrg", "orgl.FNAME");
                strSort = strSort.Replace("FCostDeptName", "deptl.FNAME").Replace("FCostDept", "deptl.FNAME");
                strSort = strSort.Replace("FParentIDName", "deptpl.FNAME").Replace("FParentID", "deptpl.FNAME");
                strSort = strSort.Replace("FCostProduct", "bml.fname");
                strSort = strSort.Replace("FContactUnit", "vconl.FNAME");
                strSort = strSort.Replace("FExpID", "bepl.FNAME");
                strSort = strSort.Replace("FBillTypeID", "BTL.FNAME");
                strSort = strSort.Replace("FBILLNO", "TEMP.FBILLNO");
                strSort = strSort.Replace("FCAUSA", "TEMP.FCAUSA");
                strSort = strSort.Replace("FDate", "TEMP.FDATE");
                strSort = strSort.Replace("FMonth", "TEMP.FMONTH");
            }

            return strSort;
        }

    }

}
