/*
 * Builds the data for an expense summary report: it declares the columns, titles, totals and
 * decimal precision, then fills the report table it is given. BuilderReportSqlAndTempTable drives
 * the data path. ExportToTEmpTable reads the custom filter into a QueryExpenseSummaryParams and
 * hands it to ExpenseSummaryService together with a session temp table shaped by
 * _expenseSummaryTempTableDML. TransTmpTableToRptTable then joins that table to organization,
 * department, material, contact, expense, currency and travel-type tables and sums five amounts
 * into the report table with SELECT INTO. The descriptive columns that are selected and grouped
 * follow the columns the user chose, read through the stored filter, so the order of these steps
 * matters.
 */
namespace Kingdee.K3.FIN.ER.App.Report
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Kingdee.BOS;
    using Kingdee.BOS.App;
    using Kingdee.BOS.App.Data;
    using Kingdee.BOS.App.Core.Query;
    using Kingdee.BOS.Contracts.Report;
    using Kingdee.BOS.Core.Report;
    using Kingdee.BOS.Core.CommonFilter;
    using static Kingdee.BOS.Core.Enums.BOSEnums;
    using Kingdee.BOS.Core.List;
    using Kingdee.BOS.Core.Metadata;
    using Kingdee.BOS.Core.SqlBuilder;
    using Kingdee.BOS.Orm.DataEntity;
    using Kingdee.BOS.Util;
    using Kingdee.BOS.Resource;

    using Kingdee.K3.FIN.ER.App.Core;
    using Kingdee.K3.FIN.App.Core;
    using Kingdee.K3.FIN.ER.App.Core.Rpt;


    /// <summary>
    /// The overrides below share this instance's fields, so values set in one (the stored filter,
    /// the query params, the column counter) are seen by the others.
    /// </summary>
    [System.ComponentModel.Description("费用汇总表表数据源服务插件")]
    public class ExpenseSummaryServiceRpt : SysReportBaseService
    {
        /// <summary>
        /// Column list for the session temp table: ids for organization, department, parent
        /// department, product, contact unit and its type, expense item, currency, travel type and
        /// local currency, five decimal(23,10) amounts, a one-character data-type flag and a digit
        /// count. Every column is NOT NULL with a default, so an insert that leaves a column out
        /// stores 0 or a blank, never NULL.
        /// </summary>
        private const string _expenseSummaryTempTableDML =
"(FExpenseOrgId        int           NOT NULL DEFAULT(0),\r\n" +
"                                                    FCostDeptId          int            NOT NULL DEFAULT(0),\r\n" +
"                                                    FParentID          int            NOT NULL DEFAULT(0),\r\n" +
"                                                    FCostProductId       int           NOT NULL DEFAULT(0),\r\n" +
"                                                    FContactUnitType   varchar(36)  NOT NULL DEFAULT(' '),\r\n" +
"                                                    FContactUnit         int            NOT NULL DEFAULT(0),\r\n" +
"                                                    FExpenseItemId       int           NOT NULL DEFAULT(0),\r\n" +
"                                                    FCurrencyId          int             NOT NULL DEFAULT(0),\r\n" +
"                                                    FTRAVELTYPE       int              NOT NULL DEFAULT(0),\r\n" +
"                                                    FLocCurrencyId          int             NOT NULL DEFAULT(0),\r\n" +
"                                                    FTaxSubmitAmt decimal(23,10)     NOT NULL DEFAULT(0),\r\n" +
"                                                    FTaxAmt decimal(23,10)     NOT NULL DEFAULT(0),\r\n" +
"                                                    FExpenseAmount decimal(23,10)     NOT NULL DEFAULT(0),\r\n" +
"                                                    FExpSubmitAmount decimal(23,10)     NOT NULL DEFAULT(0),\r\n" +
"                                                    FExpenseAccrualAmount decimal(23,10)     NOT NULL DEFAULT(0),\r\n" +
"                                                    FDataType        char(1)          NOT NULL DEFAULT('0'),\r\n" +
"                                                    FDIGITS int NOT NULL DEFAULT(0)\r\n" +
"                                                    )";
        // 字段类型
        protected enum DATATYPE
        {
            ORIGION = 0,  //原始数据
            SUBTOTAL = 1, //小计
            SUM = 2       //合计
        }
        /// <summary>
        /// Created fresh in ExportToTEmpTable and null until then, so GetHighGradeFilterString must
        /// not run before that step.
        /// </summary>
        protected QueryExpenseSummaryParams queryExpenseSummaryParams;//查询条件
        /// <summary>
        /// Next header column index. It starts at 0 and GetReportHeaders never resets it, so the
        /// first call numbers the 14 columns 0 to 13 and a second call on the same instance
        /// continues from 14.
        /// </summary>
        protected int currentColIndex;
        /// <summary>
        /// Id of the login organization as text, or empty when the context has none; used whenever
        /// the filter names no expense organization.
        /// </summary>
        protected string strCurrentOrgID;
        /// <summary>
        /// Filter of the current build, kept so AddFieldByColumnInfo can read the chosen columns
        /// while the SQL is assembled.
        /// </summary>
        protected IRptParams filter;
        /// <summary>
        /// Written into every *_L join below, so names come back in the user's language.
        /// </summary>
        protected int LocaleId
        {
            get
            {
                return Context.UserLocale.LCID;
            }
        }

        #region 系统插件基类方法
        public override void Initialize()
        {
            // Read once here, so the titles and the query share the same fallback organization.
            strCurrentOrgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Context.CurrentOrganizationInfo) ? string.Empty : this.Context.CurrentOrganizationInfo.ID.ToString();
            this.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
            this.ReportProperty.IsUIDesignerColumns = false;
            // Links the amount columns to the per-row FDIGITS precision before any data is built.
            SetDecimalControl();
            this.ReportProperty.IsGroupSummary = true;
            // Drill-down goes to the expense detail report, which is a normal report like this
            // one.
            this.ReportProperty.DetailReportId = "ER_EXPENSEDETAIL";
            this.ReportProperty.DetailReportType = ReportType.REPORTTYPE_NORMAL;
        }
        /// <summary>
        /// 获取报表列头
        /// </summary>
        /// <param name="filter">过滤条件</param>
        /// <returns></returns>
        public override ReportHeader GetReportHeaders(Kingdee.BOS.Core.Report.IRptParams filter)
        {
            ReportHeader reportHeader = new ReportHeader();
            Kingdee.BOS.Core.List.ListHeader listheader = reportHeader.AddChild("FExpenseOrg", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("费用承担组织", "003830000011785", SubSystemType.FIN), LocaleId));
            // Each AddChild is followed by taking the next index, so columns appear in the order
            // added. The last five are decimal and are passed true as a fourth argument.
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FCostDeptName", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("费用承担部门名称", "003830000021908", SubSystemType.FIN), LocaleId));
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FParentIDName", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("上级部门名称", "003830000021909", SubSystemType.FIN), LocaleId));
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FCostProduct", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("费用承担产品", "003830000011792", SubSystemType.FIN), LocaleId));
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FContactUnit", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("往来单位", "003830000011772", SubSystemType.FIN), LocaleId));
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FExpName", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("费用项目名称", "003830000021910", SubSystemType.FIN), LocaleId));
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FCurrency", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("币别", "003830000011773", SubSystemType.FIN), LocaleId));
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FTravelType", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("差旅费类型", "015476000023229", SubSystemType.FIN), LocaleId));
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FDeductionType", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("抵扣类型", "015476000023349", SubSystemType.FIN), LocaleId));
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FTaxSubmitAmt", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("费用金额", "003830000021911", SubSystemType.FIN), LocaleId), SqlStorageType.SqlDecimal, true);
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FTaxAmt", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("税额", "003830000021912", SubSystemType.FIN), LocaleId), SqlStorageType.SqlDecimal, true);
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FExpenseAmount", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("申请报销金额", "003830000021913", SubSystemType.FIN), LocaleId), SqlStorageType.SqlDecimal, true);
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FExpSubmitAmount", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("核定报销金额", "003830000021914", SubSystemType.FIN), LocaleId), SqlStorageType.SqlDecimal, true);
            listheader.ColIndex = currentColIndex++;
            listheader = reportHeader.AddChild("FExpenseAccrualAmount", new LocaleValue(Kingdee.BOS.Resource.ResManager.LoadKDString("核定费用金额", "015476000024245", SubSystemType.FIN), LocaleId), SqlStorageType.SqlDecimal, true);
            listheader.ColIndex = currentColIndex++;
            return reportHeader;
        }
        /// <summary>
        /// 获取报表标题
        /// </summary>
        /// <param name="filter">查询条件</param>
        /// <returns></returns>
        public override ReportTitles GetReportTitles(Kingdee.BOS.Core.Report.IRptParams filter)
        {
            ReportTitles reportTitle = new ReportTitles();
            // Without a custom filter the titles stay empty and the lookups below are skipped.
            if (filter == null || filter.FilterParameter.CustomFilter == null)
            {
                return reportTitle;
            }
            FilterParameter parameter = filter.FilterParameter;
            DynamicObject dyFilter = parameter.CustomFilter;
            string sExpenseOrgID = Convert.ToString(dyFilter["EXPENSEORGID"]);
            // An empty organization selection falls back to the login organization, the same rule
            // ExportToTEmpTable uses, so the title names the organizations actually queried. For
            // example, "" with login org 1 gives [1], while "100,101" gives [100,101].
            sExpenseOrgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(sExpenseOrgID) ? strCurrentOrgID : sExpenseOrgID;
            List<long> orgIds = getIds(sExpenseOrgID);
            DynamicObject dyAffiliation = dyFilter["Affiliation"] as DynamicObject;
            reportTitle.AddTitle("FEXPENSEORGID", getOrgName(orgIds));
            // A missing affiliation gives a null title value, not an empty string.
            reportTitle.AddTitle("FAffiliation", dyAffiliation == null ? null : Convert.ToString(dyAffiliation["Name"]));
            return reportTitle;
        }

        /// <summary>
        /// 构建报表DML+Temptable缓存数据
        /// </summary>
        /// <param name="filter">查询条件</param>
        /// <param name="tableName">临时表名</param>
        public override  void BuilderReportSqlAndTempTable(Kingdee.BOS.Core.Report.IRptParams filter, string tableName)
        {
            // Stored first because GetSelectField and GetGroupBy read the chosen columns from this
            // field.
            this.filter = filter;
            // The temp table is a session table tied to this scope, and both steps that use it run
            // inside the scope.
            using (SessionScope scope = new SessionScope())
            {
                //创建大table
                var sTableName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_ER_ExpenseSummary", _expenseSummaryTempTableDML);

                #region 写入临时表
                // Must run first: besides filling the temp table, it creates
                // queryExpenseSummaryParams, and the next step reads its advanced filter.
                ExportToTEmpTable(this.Context, filter, sTableName);
                #endregion
                #region 转换写入report表
                // Groups and sums the temp rows into tableName, the report's own table.
                TransTmpTableToRptTable(this.Context, sTableName, tableName);
                #endregion

            }
        }


        /// <summary>
        /// 获取合计列
        /// </summary>
        /// <param name="filter">过滤条件</param>
        /// <returns>SummaryFields</returns>
        public override List<SummaryField> GetSummaryColumnInfo(Kingdee.BOS.Core.Report.IRptParams filter)
        {
            // Totals use SUM on the same five amount columns that the headers mark as decimal and
            // that the build step sums per group.
            List<SummaryField> SummaryFields = new List<SummaryField>();

            SummaryFields.Add(new SummaryField("FTaxSubmitAmt", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            SummaryFields.Add(new SummaryField("FTaxAmt", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            SummaryFields.Add(new SummaryField("FExpenseAmount", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            SummaryFields.Add(new SummaryField("FExpSubmitAmount", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            SummaryFields.Add(new SummaryField("FExpenseAccrualAmount", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            return SummaryFields;
        }
        #endregion

        #region 私有/保护方法


        /// <summary>
        /// 创建数据集
        /// </summary>
        /// <param name="strExpenseTempTable"></param>
        private void TransTmpTableToRptTable(Context ctx, string strExpenseTempTable, string tableName)
        {
            #region 创建查询语句

            // Assembles one SELECT ... INTO statement. The WHERE clause runs on the joined detail
            // rows before grouping, so an advanced filter such as FTaxAmt > 100 keeps only temp
            // rows whose own tax exceeds 100 and then sums them; it does not test the group
            // totals.
            StringBuilder strSql = new StringBuilder();
            string sqlFilter = GetHighGradeFilterString();

            // GetSelectField returns its list with a trailing comma, so the currency name can
            // follow directly.
            strSql.AppendFormat(" select {0} crl.fname as FCurrency, ", GetSelectField());
            // Every row is marked '1' in DATATYPE. The currency's FAMOUNTDIGITS becomes FDIGITS,
            // the precision SetDecimalControl applies to the amounts.
            strSql.AppendFormat(" sum(temp.FTaxSubmitAmt) as FTaxSubmitAmt,sum(temp.FTaxAmt) as FTaxAmt,sum(temp.FExpenseAmount) as FExpenseAmount,sum(temp.FExpSubmitAmount) as FExpSubmitAmount,sum(temp.FExpenseAccrualAmount) as FExpenseAccrualAmount,'1' AS DATATYPE,f.FAMOUNTDIGITS AS FDIGITS,  ");
            // KSQL_SEQ is filled with the same column list used by GROUP BY, so both work from one
            // list.
            strSql.AppendFormat("{0}", string.Format(KSQL_SEQ, GetGroupBy()));
            // SELECT INTO creates tableName from this query, so the report table's columns are
            // exactly the aliases selected above.
            strSql.AppendFormat(" into {0} ", tableName);
            strSql.AppendFormat(" from {0} temp ", strExpenseTempTable);
            // All joins are LEFT JOINs, so a temp row whose id has no match (such as a 0 from a
            // column default) still counts, with a null name.
            strSql.AppendFormat(" left join t_org_organizations_l orgl on orgl.forgid=temp.fexpenseorgid and orgl.flocaleid='{0}' ", LocaleId); //组织
            strSql.AppendLine(" left join t_bd_department dept on dept.fdeptid=temp.fcostdeptid ");
            strSql.AppendFormat(" left join t_bd_department_l deptl on deptl.fdeptid=temp.fcostdeptid and deptl.flocaleid='{0}' ", LocaleId); //部门
            strSql.AppendLine(" left join T_BD_MATERIAL bm on bm.fmaterialid=temp.fcostproductid ");
            strSql.AppendFormat(" left join T_BD_MATERIAL_l bml on bml.fmaterialid=temp.fcostproductid and bml.flocaleid='{0}' ", LocaleId);//产品
            // Contact units are matched on both id and form id, because FContactUnitType says
            // which kind of unit the id belongs to.
            strSql.Append(" left join V_FIN_CONTACTTYPE vcon on vcon.FITEMID=temp.fcontactunit and vcon.FFORMID=temp.FContactUnitType ");
            strSql.AppendFormat(" left join V_FIN_CONTACTTYPE_L vconl on vconl.FITEMID= vcon.FITEMID and vconl.FFORMID=vcon.FFORMID and vconl.flocaleid='{0}' ", LocaleId);//往来单位
            strSql.Append(" left join T_BD_EXPENSE bep on bep.fexpid=temp.FExpenseItemId ");
            strSql.AppendFormat(" left join T_BD_EXPENSE_L bepl on bepl.fexpid=temp.FExpenseItemId and bepl.flocaleid='{0}' ", LocaleId);//费用项目
            // This unaliased currency join supplies FAMOUNTDIGITS; the _L join below supplies the
            // localized name.
            strSql.AppendFormat(" LEFT JOIN T_BD_CURRENCY f ON  temp.fcurrencyid= f.FCURRENCYID ");

            strSql.AppendFormat(" left join T_BD_CURRENCY_L crl on crl.fcurrencyid=temp.fcurrencyid and crl.flocaleid='{0}' ", LocaleId);//币种

            strSql.AppendLine(" left join t_bd_department deptp on deptp.fdeptid=temp.FParentID ");
            strSql.AppendFormat(" left join t_bd_department_l deptpl on deptpl.fdeptid=temp.FParentID and deptpl.flocaleid='{0}' ", LocaleId);//上级部门

            // Travel-type names are joined by FTRAVELTYPE. TV is also what a FDeductionType filter
            // compares against.
            strSql.AppendFormat(" LEFT JOIN T_ER_TRAVELTYPE TV ON TV.FID=TEMP.FTRAVELTYPE LEFT JOIN T_ER_TRAVELTYPE_L TVL ON TV.FID=TVL.FID AND TVL.FLOCALEID={0} ", LocaleId);  //差旅费类型
            // The deduction type is stored as a value on the travel type; its caption is looked up
            // through the form enum items in the user's locale.
            strSql.AppendFormat(" LEFT JOIN T_ER_TRAVELTYPE TRAV ON TRAV.FID=TEMP.FTRAVELTYPE \r\n" +
            "            LEFT JOIN T_META_FORMENUMITEM TENUM ON TRAV.FDEDUCTIONTYPE=TENUM.FVALUE AND TENUM.FID='76a65f1d-193d-439c-8987-7f72b706c418'\r\n" +
            "            LEFT JOIN T_META_FORMENUMITEM_L TENUML ON TENUM.FENUMID=TENUML.FENUMID AND TENUML.FLOCALEID={0} ", LocaleId);  //抵扣类型

            // GetHighGradeFilterString returns null for a blank filter, and then no WHERE is
            // emitted.
            if (sqlFilter != null)
            {
                strSql.Append(" where " + sqlFilter);
            }
            // GetGroupBy covers every non-aggregate column of the select list, conditional ones
            // included, because both use the same AddFieldByColumnInfo keys.
            strSql.AppendFormat(" group by {0} ", GetGroupBy());
            // Nothing comes back from this call; the result lives in tableName.
            DBUtils.Execute(ctx, strSql.ToString());
            #endregion
        }

        /// <summary>
        /// 获取过滤条件
        /// </summary>
        /// <returns></returns>
        private string GetHighGradeFilterString()
        {
            // Raw filter text from the filter screen, saved by ExportToTEmpTable.
            string strSqlFilter = queryExpenseSummaryParams.HighGradeFilter;

            if (string.IsNullOrWhiteSpace(strSqlFilter))
            {
                return null;
            }

            // Report column keys in the text become columns of the joined query. Replace is a
            // plain substring swap, so longer keys go first: FCostDeptName is swapped before
            // FCostDept, or it would turn into deptl.FNAMEName.
            strSqlFilter = strSqlFilter.Replace("FExpenseOrg", "orgl.FNAME");
            strSqlFilter = strSqlFilter.Replace("FCostDeptName", "deptl.FNAME").Replace("FCostDept", "deptl.FNAME");
            // The same ordering puts FParentIDName before FParentID; both keys end up comparing
            // the parent department's name.
            strSqlFilter = strSqlFilter.Replace("FParentIDName", "deptpl.FNAME").Replace("FParentID", "deptpl.FNAME");
            strSqlFilter = strSqlFilter.Replace("FCostProduct", "bml.fname");
            // FContactUnitType must come before FContactUnit, which is its prefix. The type
            // compares the form id; the unit compares its localized name.
            strSqlFilter = strSqlFilter.Replace("FContactUnitType", "vcon.FFORMID");
            strSqlFilter = strSqlFilter.Replace("FContactUnit", "vconl.FNAME");
            // A filter on FExpID compares the expense item's name, not its id.
            strSqlFilter = strSqlFilter.Replace("FExpID", "bepl.FNAME");
            strSqlFilter = strSqlFilter.Replace("FCurrency", "crl.FNAME");
            strSqlFilter = strSqlFilter.Replace("FTravelType", "TVL.FNAME");
            // Deduction type compares the stored value on the travel type, not the caption shown
            // in the column.
            strSqlFilter = strSqlFilter.Replace("FDeductionType", "TV.FDEDUCTIONTYPE");

            // Amounts are qualified with the temp alias, so these conditions test single detail
            // rows before summing.
            strSqlFilter = strSqlFilter.Replace("FTaxSubmitAmt", "temp.FTaxSubmitAmt");
            strSqlFilter = strSqlFilter.Replace("FTaxAmt", "temp.FTaxAmt");
            strSqlFilter = strSqlFilter.Replace("FExpenseAmount", "temp.FExpenseAmount");
            strSqlFilter = strSqlFilter.Replace("FExpSubmitAmount", "temp.FExpSubmitAmount");
            strSqlFilter = strSqlFilter.Replace("FExpenseAccrualAmount", "temp.FExpenseAccrualAmount");

            return strSqlFilter;
        }

        /// <summary>
        /// 获取汇总查询字段列
        /// </summary>
        /// <returns>查询字段</returns>
        private string GetSelectField()
        {
            // Descriptive columns are added only when they are among the chosen columns, and
            // always in this fixed order.
            List<string> lstFields = new List<string>();

            AddFieldByColumnInfo(lstFields, "FExpenseOrg", "orgl.fname as FExpenseOrg");
            AddFieldByColumnInfo(lstFields, "FCostDept", "deptl.fdeptid as FCostDept");
            AddFieldByColumnInfo(lstFields, "FCostDeptName", "deptl.fname as FCostDeptName");
            AddFieldByColumnInfo(lstFields, "FParentID", "deptpl.fdeptid as FParentID ");
            AddFieldByColumnInfo(lstFields, "FParentIDName", "deptpl.fname as FParentIDName ");
            AddFieldByColumnInfo(lstFields, "FCostProduct", "bml.fname as FCostProduct");
            AddFieldByColumnInfo(lstFields, "FContactUnit", "vconl.fname as FContactUnit");
            AddFieldByColumnInfo(lstFields, "FExpID", "bepl.fexpid as FExpID");
            AddFieldByColumnInfo(lstFields, "FExpName", "bepl.fname as FExpName");
            AddFieldByColumnInfo(lstFields, "FTravelType", "TVL.FNAME AS FTravelType");
            AddFieldByColumnInfo(lstFields, "FDeductionType", "TENUML.FCAPTION AS FDeductionType ");
            // These six are added whatever columns are chosen, so the list is never empty.
            lstFields.Add("temp.FEXPENSEORGID AS FEXPENSEORGID"); //联查需要的
            lstFields.Add("vcon.FNUMBER AS FCONTACTUNITNUMBER");
            lstFields.Add("temp.FCURRENCYID AS FCURRENCYID");
            lstFields.Add("dept.FNUMBER AS FCOSTDEPTNUMBER");
            lstFields.Add("bm.FNUMBER AS FCOSTPRODUCTNUMBER");
            lstFields.Add("bep.FNUMBER AS FEXPENSENUMBER");


            string sFields = string.Join(",", lstFields);

            // Because six fields are always present, this test always passes and the trailing
            // comma is always added.
            if (sFields.Length > 0)
            {
                return sFields + ",";
            }
            return sFields;
        }

        /// <summary>
        /// 获取GroupBy语句串
        /// </summary>
        /// <returns>GroupBy字段串</returns>
        private string GetGroupBy()
        {
            // Kept in step with GetSelectField: each conditional select column has a matching
            // entry under the same key here.
            List<string> lstFields = new List<string>();
            AddFieldByColumnInfo(lstFields, "FExpenseOrg", "orgl.fname");
            AddFieldByColumnInfo(lstFields, "FCostDept", "deptl.fdeptid");
            AddFieldByColumnInfo(lstFields, "FCostDeptName", "deptl.fname");
            AddFieldByColumnInfo(lstFields, "FParentID", "deptpl.fdeptid");
            AddFieldByColumnInfo(lstFields, "FParentIDName", "deptpl.fname");
            AddFieldByColumnInfo(lstFields, "FCostProduct", "bml.fname");
            AddFieldByColumnInfo(lstFields, "FContactUnit", "vconl.fname");
            AddFieldByColumnInfo(lstFields, "FExpID", "bepl.fexpid");
            AddFieldByColumnInfo(lstFields, "FExpName", "bepl.fname");

            lstFields.Add("temp.FEXPENSEORGID"); //联查需要的
            lstFields.Add("vcon.FNUMBER");
            lstFields.Add("temp.FCURRENCYID");
            lstFields.Add("dept.FNUMBER");
            lstFields.Add("bm.FNUMBER");
            lstFields.Add("bep.FNUMBER");

            // Currency, travel type, deduction caption and amount digits are grouped on every run,
            // even when the travel or deduction columns are hidden, so rows still split by those
            // values in that case.
            lstFields.Add("crl.fname");
            lstFields.Add("TVL.FNAME");
            lstFields.Add("TENUML.FCAPTION");
            lstFields.Add("f.FAMOUNTDIGITS");

            return string.Join(",", lstFields);
        }



        /// <summary>
        /// Adds field at most once, and only when columnKey matches a chosen column's key, ignoring
        /// case; with no match the list is unchanged. Relies on filter having been stored by
        /// BuilderReportSqlAndTempTable.
        /// </summary>
        protected void AddFieldByColumnInfo(List<string> lstFields, string columnKey, string field)
        {
            foreach (ColumnField c in this.filter.FilterParameter.ColumnInfo)
            {
                if (StringUtils.EqualsIgnoreCase(c.Key, columnKey))
                {
                    lstFields.Add(field);
                    break;
                }
            }
        }
        /// <summary>
        /// 将逗号分隔的组织id串转换为组织id集合
        /// </summary>
        /// <param name="expenseOrgIds"></param>
        /// <returns></returns>
        protected List<long> getIds(string expenseOrgIds)
        {
            // Null or empty text gives null, not an empty list, and getOrgName treats the two
            // alike. Count() here counts the characters of the string.
            if (expenseOrgIds == null || expenseOrgIds.Count() == 0)
            {
                return null;
            }
            List<long> expenseOrgIdsList = new List<long>();
            // Each comma-separated part must parse as a number: "100,200" gives [100, 200], while
            // "100,,200" makes Convert.ToInt64 throw a FormatException on the empty part.
            string[] expenseArray = expenseOrgIds.Split(',');
            foreach (string expenseOrgId in expenseArray)
            {
                expenseOrgIdsList.Add(Convert.ToInt64(expenseOrgId));
            }
            return expenseOrgIdsList;
        }



        /// <summary>
        /// 根据界面上的查询条件，将筛选的结果写入到临时表中
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="filter">查询条件</param>
        /// <param name="strExpenseTempTable">临时表名称</param>
        private void ExportToTEmpTable(Context ctx, IRptParams filter, string strExpenseTempTable)
        {
            // This local shadows the field of the same name; it holds the organization list
            // actually queried.
            string strCurrentOrgID = string.Empty;
            FilterParameter parameter = filter.FilterParameter;
            DynamicObject dyFilter = parameter.CustomFilter;
            DateTime filterTime = DateTime.MinValue;
            DynamicObject dyFilterTemp = null;

            queryExpenseSummaryParams = new QueryExpenseSummaryParams();
            // Same fallback as GetReportTitles: no chosen organization means the login
            // organization.
            strCurrentOrgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(dyFilter["EXPENSEORGID"])) ? this.strCurrentOrgID : Convert.ToString(dyFilter["EXPENSEORGID"]);
            queryExpenseSummaryParams.FExpenseOrgIds = getIds(strCurrentOrgID);
            // An unset affiliation becomes 0; when one is set, its id is read from the
            // Affiliation_ID entry, not from the object.
            queryExpenseSummaryParams.FAffiliationId = dyFilter["Affiliation"] == null ? 0 : Convert.ToInt64(dyFilter["Affiliation_ID"]);
            filterTime = Convert.ToDateTime(dyFilter["DateFrom"]);
            // Invalid or missing dates widen to 1800-01-01 and 9999-12-30, so an open end puts no
            // practical limit on the range.
            queryExpenseSummaryParams.FDateFrom = DateTimeFormatUtils.IsValidDate(filterTime) ? filterTime : new DateTime(1800, 1, 1);
            filterTime = Convert.ToDateTime(dyFilter["DateTo"]);
            queryExpenseSummaryParams.FDateTo = DateTimeFormatUtils.IsValidDate(filterTime) ? filterTime : new DateTime(9999, 12, 30);
            // The contact unit range is kept as numbers taken from the selected objects; an unset
            // end stays null.
            queryExpenseSummaryParams.FContactUnitType = Convert.ToString(dyFilter["ItemClass"]);
            dyFilterTemp = dyFilter["CONTACTUNITFrom"] as DynamicObject;
            queryExpenseSummaryParams.FContactUnitNumberFrom = dyFilterTemp == null ? null : Convert.ToString(dyFilterTemp["Number"]);
            dyFilterTemp = dyFilter["CONTACTUNITTo"] as DynamicObject;
            queryExpenseSummaryParams.FContactUnitNumberTo = dyFilterTemp == null ? null : Convert.ToString(dyFilterTemp["Number"]);
            // Currency uses -1 for no selection, unlike affiliation's 0.
            queryExpenseSummaryParams.FCurrencyId = dyFilter["Currency"] == null ? -1 : Convert.ToInt64(dyFilter["Currency_ID"]);

            dyFilterTemp = dyFilter["EXPENSEDEPTIDFrom"] as DynamicObject;
            queryExpenseSummaryParams.FCostDeptNumberFrom = dyFilterTemp == null ? null : Convert.ToString(dyFilterTemp["Number"]);
            dyFilterTemp = dyFilter["EXPENSEDEPTIDTo"] as DynamicObject;
            queryExpenseSummaryParams.FCostDeptNumberTo = dyFilterTemp == null ? null : Convert.ToString(dyFilterTemp["Number"]);
            dyFilterTemp = dyFilter["PRODUCTIDFrom"] as DynamicObject;
            queryExpenseSummaryParams.FCostProductNumberFrom = dyFilterTemp == null ? null : Convert.ToString(dyFilterTemp["Number"]);
            dyFilterTemp = dyFilter["PRODUCTIDTo"] as DynamicObject;
            queryExpenseSummaryParams.FCostProductNumberTo = dyFilterTemp == null ? null : Convert.ToString(dyFilterTemp["Number"]);
            dyFilterTemp = dyFilter["EXPIDFrom"] as DynamicObject;
            queryExpenseSummaryParams.FExpenseItemNumberFrom = dyFilterTemp == null ? null : Convert.ToString(dyFilterTemp["Number"]);
            dyFilterTemp = dyFilter["EXPIDTo"] as DynamicObject;
            queryExpenseSummaryParams.FExpenseItemNumberTo = dyFilterTemp == null ? null : Convert.ToString(dyFilterTemp["Number"]);
            // Convert.ToBoolean turns a null entry into false, so an absent flag excludes that
            // data.
            queryExpenseSummaryParams.FIsHaveExpTransfer = Convert.ToBoolean(dyFilter["IsHaveExpTransfer"]);
            queryExpenseSummaryParams.FIsIncludeUnAduitDate = Convert.ToBoolean(dyFilter["FIsIncludeUnAduitDate"]);
            // The filter text is stored unmapped; GetHighGradeFilterString rewrites it for the
            // summary query.
            queryExpenseSummaryParams.HighGradeFilter = parameter.FilterString;

            Kingdee.K3.FIN.ER.App.Core.CommonService commonService = new Kingdee.K3.FIN.ER.App.Core.CommonService();

            // Department isolation comes from the system parameters of the login organization, not
            // the selected expense organizations. Without parameters it is off, and text other
            // than true or false makes bool.Parse throw.
            DynamicObject dySettlesystem = commonService.GetSystemParameter(ctx, ctx.CurrentOrganizationInfo.ID);
            queryExpenseSummaryParams.FIsolationDepartment = dySettlesystem == null ? false : bool.Parse(dySettlesystem["FIsolationDepartment"].ToString());
            // The params are complete only here. The rows that TransTmpTableToRptTable later sums
            // come from this call into the temp table.
            ExpenseSummaryService sqlBuilder = new ExpenseSummaryService(queryExpenseSummaryParams);
            sqlBuilder.QuryItemDateToTempTable(base.Context, strExpenseTempTable, filter);
        }

        /// <summary>
        /// 获取组织的组织名
        /// </summary>
        /// <param name="orgIds"></param>
        /// <returns></returns>
        protected string getOrgName(List<long> orgIds)
        {
            // A null or empty id list gives a null title, and so does a query that finds none of
            // the ids.
            if (orgIds == null || orgIds.Count == 0)
            {
                return null;
            }
            string strOrgName = string.Empty;
            //构造查询bd_org库的组织过滤条件。
            List<SelectorItemInfo> orgInfoList = new List<SelectorItemInfo>();
            orgInfoList.Add(new SelectorItemInfo("FORGID"));
            orgInfoList.Add(new SelectorItemInfo("FNUMBER"));
            orgInfoList.Add(new SelectorItemInfo("FNAME"));
            QueryBuilderParemeter para = new QueryBuilderParemeter()
            {
                FormId = "ORG_Organizations",
                SelectItems = orgInfoList,
                FilterClauseWihtKey = string.Format(" FORGID in ({0}) ", string.Join<long>(",", orgIds))
            };
            // One query fetches the id, number and name of all the organizations at once.
            DynamicObjectCollection dyCol = new QueryService().GetDynamicObjectCollection(this.Context, para, null);
            if (dyCol == null || dyCol.Count == 0)
            {
                return null;
            }
            foreach (var dyRow in dyCol)
            {
                // Names are wrapped in brackets and run together in the order the query returns
                // them; for example, ids 100 and 101 named A and B give "[A][B]".
                strOrgName += string.Format("[{0}]", Convert.ToString(dyRow["FNAME"]));
            }
            return strOrgName;
        }


        /// <summary>
        /// 设置好 DecimalControl 字段值
        /// </summary>
        private void SetDecimalControl()
        {
            // Every amount column takes its decimal places from the row's FDIGITS, which is filled
            // from the currency's FAMOUNTDIGITS, so amounts in different currencies round to their
            // own precision.
            List<DecimalControlField> lstDecimalControl = new List<DecimalControlField>();

            lstDecimalControl.Add(new DecimalControlField("FDIGITS", "FTaxSubmitAmt"));
            lstDecimalControl.Add(new DecimalControlField("FDIGITS", "FTaxAmt"));
            lstDecimalControl.Add(new DecimalControlField("FDIGITS", "FExpenseAmount"));
            lstDecimalControl.Add(new DecimalControlField("FDIGITS", "FExpSubmitAmount"));
            lstDecimalControl.Add(new DecimalControlField("FDIGITS", "FExpenseAccrualAmount"));

            this.ReportProperty.DecimalControlFieldList = lstDecimalControl;
        }
        #endregion

    }
}
