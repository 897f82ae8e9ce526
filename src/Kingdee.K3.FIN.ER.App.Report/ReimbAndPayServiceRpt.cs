/*
 * Builds the data for a summary report that compares payments with reimbursements, grouped by
 * organisation, contact unit, currency and expense item. When the report runs,
 * BuilderReportSqlAndTempTable creates a work table and fills it through ExportToTEmpTable. That
 * step runs one UNION ALL query from GetDataSql, which is restricted by the filter fragments from
 * DataWhereSql, and sums the rows into totals. TransTmpTableToRptTable then copies the work table
 * into the report table named by the framework, adding localized names, per-currency decimal
 * digits, the advanced filter and the sort order. GetReportHeaders, GetSummaryColumnInfo and
 * SetDecimalControl work on the same column keys, so all of them must change together. The filter
 * passed to BuilderReportSqlAndTempTable is kept in a field that the later helper methods read.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.App.Core;
using Kingdee.K3.FIN.ER.App.Core;

namespace Kingdee.K3.FIN.ER.App.Report
{
	/// <summary>
	/// Report data service for the reimbursement and payment summary. The amount column keys, such
	/// as FPayAmtForHisBorrow and FTurnOverAmount, are repeated in the headers, the summary list,
	/// the decimal control list, the select list and the filter and sort rewrites, so renaming one
	/// means changing all six places.
	/// </summary>
	[Description("报销与付款汇总分析表数据源服务插件")]
	public class ReimbAndPayServiceRpt : SysReportBaseService
	{
		// 当前报表所属组织ID
		protected string strCurrentOrgID;

		// 报表参数
		protected IRptParams filter;

		/// <summary>
		/// Locale of the current user, used to pick the caption language and as the FLOCALEID in
		/// every multilingual join in TransTmpTableToRptTable.
		/// </summary>
		protected int LocaleId
		{
			get
			{
				return this.Context.UserLocale.LCID;
			}
		}

		// 插件初始化入口
		public override void Initialize()
		{
			// The base initialization runs first. strCurrentOrgID is left empty when the context
			// has no current organization, and the title and filter code fall back to it when no
			// expense organization is chosen.
			base.Initialize();
			// 得到当前组织的内码
			this.strCurrentOrgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Context.CurrentOrganizationInfo) ? string.Empty : this.Context.CurrentOrganizationInfo.ID.ToString();
			// 设置报表类型
			this.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
			// 是否自定义报表列（指是否使用界面表单设计器对报表显示列作增加、删除、重新排序等操作）
			this.ReportProperty.IsUIDesignerColumns = false;
			// Ties every amount column to the FDIGITS column produced in TransTmpTableToRptTable,
			// so each row is rounded to its own currency's amount digits.
			this.SetDecimalControl();
		    // Group summing is turned on. The columns it totals come from GetSummaryColumnInfo.
		    this.ReportProperty.IsGroupSummary = true;
		}

		// 取得报表要显示的抬头信息
		public override ReportTitles GetReportTitles(IRptParams filter)
		{
			// An empty title set is returned when there is no filter or no custom filter object.
			ReportTitles result = new ReportTitles();

			// 如果过滤器为空或者过滤器自定义内容为空，则返回
			if (filter == null || filter.FilterParameter.CustomFilter == null)
			{
				return result;
			}
			FilterParameter filterParameter = filter.FilterParameter;
			DynamicObject customParameter = filterParameter.CustomFilter;

			// 组织
			string expenseOrgId = Convert.ToString(customParameter["FEXPENSEORGID"]);
			// A blank organization choice falls back to the current organization, the same rule
			// DataWhereSql applies to the data.
			expenseOrgId = ObjectUtils.IsNullOrEmptyOrWhiteSpace(expenseOrgId) ? this.strCurrentOrgID : expenseOrgId;
		
			// The organization value can hold several ids separated by commas. For example,
			// "101,102" becomes [101, 102].
			List<long> orgIds = this.GetOrgIds(expenseOrgId);

			// 关联体系
			DynamicObject affiliation = customParameter["FAffiliation"] as DynamicObject;
			
			// 添加表头
			result.AddTitle("FSettleOrg_H", this.GetOrgName(orgIds));			
			// The affiliation title is left null when no affiliation is selected. Otherwise it
			// shows the selected object's Name.
			result.AddTitle("FAffiliation_H", affiliation == null ? null : Convert.ToString(affiliation["Name"]));

			return result;
		}

		// 取得列的定义
		public override ReportHeader GetReportHeaders(IRptParams filter)
		{
			// These keys must match the aliases built in GetSelectField. A column whose key the
			// framework does not list in ColumnInfo is never selected, so it stays empty.
			ReportHeader reportHeader = new ReportHeader();

			reportHeader.AddChild("FCOSTORGID", new LocaleValue(ResManager.LoadKDString("费用承担组织", "003830000011785", SubSystemType.FI), this.LocaleId));
			reportHeader.AddChild("FTOCONTACTUNIT", new LocaleValue(ResManager.LoadKDString("往来单位", "003830000011772", SubSystemType.FI), this.LocaleId));
			reportHeader.AddChild("FCURRENCYID", new LocaleValue(ResManager.LoadKDString("币别", "003830000011773", SubSystemType.FI), this.LocaleId));
			reportHeader.AddChild("FEXPENSEITEMID", new LocaleValue(ResManager.LoadKDString("费用项目", "003830000012308", SubSystemType.FI), this.LocaleId));

			// 付款金额
			LoadPayAmtColumn(reportHeader);

            // Balance column, worked out in ExportToTEmpTable as the payment subtotal minus the
            // reimbursement subtotal. It sits after the two grouped header blocks added by
            // LoadPayAmtColumn.
            reportHeader.AddChild("FTurnOverAmount", new LocaleValue(ResManager.LoadKDString("余额（付款小计-报销小计）", "0033159000039648", SubSystemType.FI), this.LocaleId), SqlStorageType.SqlNumeric, true).Width = 200;
			return reportHeader;
		}
	
		/// <summary>
		/// Only amount columns that are both in ColumnInfo and marked Visible get a SUM summary.
		/// Hidden amount columns are not totalled.
		/// </summary>
		public override List<SummaryField> GetSummaryColumnInfo(IRptParams filter)
		{
			List<SummaryField> summaryFieldList = new List<SummaryField>();
			this.AddSummaryColumnInfo(summaryFieldList, filter, "FPayAmtForHisBorrow");
			this.AddSummaryColumnInfo(summaryFieldList, filter, "FPayAmtForRequest");
			this.AddSummaryColumnInfo(summaryFieldList, filter, "FPayAmtForReimb");
			this.AddSummaryColumnInfo(summaryFieldList, filter, "FPayAmtForOffset");
			this.AddSummaryColumnInfo(summaryFieldList, filter, "FRefundAmount");
			this.AddSummaryColumnInfo(summaryFieldList, filter, "FPayAmtForTotal");
			this.AddSummaryColumnInfo(summaryFieldList, filter, "FReimburseAmount");
			this.AddSummaryColumnInfo(summaryFieldList, filter, "FReimbForOffset");
			this.AddSummaryColumnInfo(summaryFieldList, filter, "FReimbAmtForTotal");
			this.AddSummaryColumnInfo(summaryFieldList, filter, "FTurnOverAmount");
			return summaryFieldList;
		}

		/// <summary>
		/// 根据过滤条件，生成报表数据，并生成临时表返回
		/// </summary>
		/// <param name="filter"></param>
		/// <param name="tableName"></param>
		public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
		{
			// The filter is kept because GetHighGradeFilterString, GetSortRowsString and
			// AddFieldByColumnInfo read it from this field instead of taking a parameter.
			this.filter = filter;

			//创建报表临时表
			string strExpenseTempTable = CommonFunction.GetTempTableName(this.Context);
			// Schema of the work table. The amounts use decimal(23,10), which keeps full precision
			// until the per-currency digits are applied for display. FEXPENSEITEMID holds the
			// expense id that the inner query calls FCOSTID.
			string strSql = string.Format(
			@"CREATE TABLE {0}
                                               (FSETTLEORGID int,
                                                FCONTACTUNITTYPE varchar(36),
                                                FCONTACTUNIT int,
                                                FCURRENCYID int,
                                                FEXPENSEITEMID int,
                                                FPAYAMTFORHISBORROW decimal(23,10),
                                                FPAYAMTFORREQUEST decimal(23,10),
                                                FPAYAMTFORREIMB decimal(23,10),
                                                FPAYAMTFOROFFSET decimal(23,10),
                                                FREFUNDAMOUNT decimal(23,10),
                                                FPAYAMTFORTOTAL decimal(23,10),
                                                FREIMBURSEAMOUNT decimal(23,10),
                                                FREIMBFOROFFSET decimal(23,10),
                                                FREIMBAMTFORTOTAL decimal(23,10),
                                                FTURNOVERAMOUNT decimal(23,10))", strExpenseTempTable);

			// The work table must exist before the try block, because the finally clause drops it
			// by name.
			CommonFunction.CreateTempTable(this.Context, strSql);

			// The finally clause drops the work table whether filling or copying succeeds or
			// throws, so a failed run does not leave it behind.
			try
			{
				// Filling the work table and copying it into the report table run inside one
				// SessionScope.
				using (new SessionScope())
				{
					// Fills the work table with one grouped row per organization, contact unit,
					// currency, expense item and contact type.
					this.ExportToTEmpTable(this.Context, filter, strExpenseTempTable);
					// Must run after the fill. It joins display names and writes the result into
					// tableName, which the framework reads as the report data.
					this.TransTmpTableToRptTable(this.Context, strExpenseTempTable, tableName);
				}
			}
			finally
			{
				// 清理临时表
				CommonFunction.DropTempTable(this.Context, strExpenseTempTable, true);
			}
		}

		#region 辅助方法

		/// <summary>
		/// 获得组织ID集合
		/// </summary>
		/// <param name="sExpenseOrgIds"></param>
		/// <returns></returns>
		private List<long> GetOrgIds(string sExpenseOrgIds)
		{
			// Null or empty input returns null, not an empty list. GetOrgName treats both the same
			// way, but the string.Join in DataWhereSql expects a list.
			if (sExpenseOrgIds == null || sExpenseOrgIds.Count() == 0)
			{
				return null;
			}
			List<long> orgIds = new List<long>() { };
			// Each comma-separated part must parse as a long. A blank part such as the one in
			// "101," makes Convert.ToInt64 throw.
			string[] arr = sExpenseOrgIds.Split(',');
			foreach (var item in arr)
			{
				orgIds.Add(Convert.ToInt64(item));
			}
			return orgIds;
		}

		/// <summary>
		/// 获得组织名称
		/// </summary>
		/// <param name="orgIds"></param>
		/// <returns></returns>
		private string GetOrgName(List<long> orgIds)
		{
			// With no ids there is nothing to look up, so the title is left null.
			if (orgIds == null || orgIds.Count == 0)
			{
				return null;
			}
			string sOrgName = string.Empty;
			List<SelectorItemInfo> selector = new List<SelectorItemInfo>();
			selector.Add(new SelectorItemInfo("FORGID"));
			selector.Add(new SelectorItemInfo("FNUMBER"));
			selector.Add(new SelectorItemInfo("FNAME"));
			// Queries the organization form directly by id with an IN list built from the numeric
			// ids. For example, [101, 102] produces " FORGID in (101,102) ".
			QueryBuilderParemeter paremeter = new QueryBuilderParemeter()
			{
				FormId = "ORG_Organizations",
				SelectItems = selector,
				FilterClauseWihtKey = string.Format(" FORGID in ({0}) ", string.Join(",", orgIds))
			};
			// If none of the ids match an organization, null is returned, the same as for empty
			// input.
			DynamicObjectCollection orgs = new QueryService().GetDynamicObjectCollection(this.Context, paremeter, null);
			if (orgs == null || orgs.Count == 0)
			{
				return null;
			}
			foreach (DynamicObject org in orgs)
			{
				// Names are wrapped in brackets and joined with no separator. Two organizations
				// named X and Y give "[X][Y]".
				sOrgName += string.Format("[{0}]", Convert.ToString(org["FNAME"]));
			}
			
			return sOrgName;
		}

		/// <summary>
		/// 付款金额
		/// </summary>
		/// <param name="header"></param>
		private void LoadPayAmtColumn(ListHeader header)
		{
            // First header group. Its child keys are the payment columns filled in
            // ExportToTEmpTable, and its last child is the payment subtotal.
            ListHeader payAmount = header.AddChild();
		    payAmount.FieldName = "FPayAmount";
            payAmount.Caption = new LocaleValue(ResManager.LoadKDString("付款金额", "0033159000039649", SubSystemType.FI), this.LocaleId);
		    payAmount.AddChild("FPayAmtForHisBorrow", new LocaleValue(ResManager.LoadKDString("历史借款", "0033159000023912", SubSystemType.FI), this.LocaleId), SqlStorageType.SqlNumeric, true);
			payAmount.AddChild("FPayAmtForRequest", new LocaleValue(ResManager.LoadKDString("申请单借款", "0033159000023913", SubSystemType.FI), this.LocaleId), SqlStorageType.SqlNumeric, true);
			payAmount.AddChild("FPayAmtForReimb", new LocaleValue(ResManager.LoadKDString("报销付款", "0033159000023914", SubSystemType.FI), this.LocaleId), SqlStorageType.SqlNumeric, true);
			payAmount.AddChild("FPayAmtForOffset", new LocaleValue(ResManager.LoadKDString("尾差核销（付款单）", "003830000023909", SubSystemType.FI), this.LocaleId), SqlStorageType.SqlNumeric, true).Width = 200;
			payAmount.AddChild("FRefundAmount", new LocaleValue(ResManager.LoadKDString("已退款金额", "003830000012394", SubSystemType.FI), this.LocaleId), SqlStorageType.SqlNumeric, true);
			payAmount.AddChild("FPayAmtForTotal", new LocaleValue(ResManager.LoadKDString("付款小计", "0033159000023915", SubSystemType.FI), this.LocaleId), SqlStorageType.SqlNumeric, true).Width = 200;

            // Second header group, for the reimbursement amount, its tail-difference offset and
            // the reimbursement subtotal.
            ListHeader reimbAmount = header.AddChild();
		    reimbAmount.FieldName = "FreimbAmount";
            reimbAmount.Caption = new LocaleValue(ResManager.LoadKDString("报销金额", "0033159000039656", SubSystemType.FI), this.LocaleId);
			reimbAmount.AddChild("FReimburseAmount", new LocaleValue(ResManager.LoadKDString("报销金额", "0033159000039656", SubSystemType.FI), this.LocaleId), SqlStorageType.SqlNumeric, true);
			reimbAmount.AddChild("FReimbForOffset", new LocaleValue(ResManager.LoadKDString("尾差核销（报销单）", "0033159000023917", SubSystemType.FI), this.LocaleId), SqlStorageType.SqlNumeric, true).Width = 200;
			reimbAmount.AddChild("FReimbAmtForTotal", new LocaleValue(ResManager.LoadKDString("报销小计", "0033159000023918", SubSystemType.FI), this.LocaleId), SqlStorageType.SqlNumeric, true);
		}

		#region 临时表清洗数据
		// 插入数据到临时表
		private void ExportToTEmpTable(Context ctx, IRptParams filter, string strExpenseTempTable)
		{
			// Without a custom filter nothing is inserted. The work table stays empty and the
			// report shows no rows.
			DynamicObject customParameter = filter.FilterParameter.CustomFilter;
			if (customParameter == null)
			{
				return;
			}

			StringBuilder strSql = new StringBuilder();
			// Inner source query. Each branch of the union fills only one or two amount columns
			// and writes zero in the rest, so the SUMs below keep the sources apart.
			string strFrom = this.GetDataSql(filter);
			strSql.AppendFormat("INSERT INTO {0}  ", strExpenseTempTable);
			strSql.AppendLine(@"(FSETTLEORGID,FCONTACTUNIT,FCURRENCYID,FEXPENSEITEMID,FCONTACTUNITTYPE,FPAYAMTFORHISBORROW,FPAYAMTFORREQUEST,
            FPAYAMTFORREIMB,FPAYAMTFOROFFSET,FREFUNDAMOUNT,FPAYAMTFORTOTAL,FREIMBURSEAMOUNT,FREIMBFOROFFSET,FREIMBAMTFORTOTAL,FTURNOVERAMOUNT) ");


			// Totals per group. Payment subtotal = historical borrowing + both request columns +
			// both reimbursement payment columns − payment offset − refund. Reimbursement subtotal
			// = reimbursed − reimbursement offset. Balance = payment subtotal − reimbursement
			// subtotal. Example: 100 + (50+20) + (30+0) − 5 − 10 = 185 and 150 − 5 = 145, so the
			// balance is 40.
			strSql.AppendLine(@"  SELECT TEMP.FSETTLEORGID, TEMP.FCONTACTUNIT, TEMP.FCURRENCYID, TEMP.FCOSTID,TEMP.FCONTACTUNITTYPE,
       SUM(TEMP.FPayAmtForHisBorrow) AS FPayAmtForHisBorrow , SUM(TEMP.FPayAmtForRequest1) + SUM(TEMP.FPayAmtForRequest2) AS FPayAmtForRequest,
       SUM(TEMP.FPayAmtForReimb1) + SUM(TEMP.FPayAmtForReimb2) AS FPayAmtForReimb, SUM(TEMP.FPayAmtForOffset) AS FPayAmtForOffset, SUM(TEMP.FRefundAmount) AS FRefundAmount,
       SUM(TEMP.FPayAmtForHisBorrow) + SUM(TEMP.FPayAmtForRequest1) + SUM(TEMP.FPayAmtForRequest2) + SUM(TEMP.FPayAmtForReimb1) + SUM(TEMP.FPayAmtForReimb2) - SUM(TEMP.FPayAmtForOffset) - SUM(TEMP.FRefundAmount) AS FPayAmtForTotal,
       SUM(TEMP.FReimburseAmount)  AS FReimburseAmount, SUM(TEMP.FReimbForOffset) AS FReimbForOffset,
       SUM(TEMP.FReimburseAmount) - SUM(TEMP.FReimbForOffset) AS FReimbAmtForTotal,
       ((SUM(TEMP.FPayAmtForHisBorrow) + SUM(TEMP.FPayAmtForRequest1) + SUM(TEMP.FPayAmtForRequest2) + SUM(TEMP.FPayAmtForReimb1) + SUM(TEMP.FPayAmtForReimb2) - SUM(TEMP.FPayAmtForOffset) - SUM(TEMP.FRefundAmount)) - (SUM(TEMP.FReimburseAmount) - SUM(TEMP.FReimbForOffset))) AS FTurnOverAmount   ");

			// The union is wrapped as the derived table TEMP so its rows can be grouped.
			strSql.AppendFormat(" FROM ({0}) TEMP ", strFrom);

			// The grouping keys must match the first five columns of the SELECT above. FCOSTID is
			// stored into FEXPENSEITEMID by position in the insert column list.
			strSql.Append(" GROUP BY TEMP.FSETTLEORGID, TEMP.FCONTACTUNIT, TEMP.FCURRENCYID, TEMP.FCOSTID,TEMP.FCONTACTUNITTYPE  ");

			// Runs the insert with an explicit value passed as the third argument to
			// ExecuteWithTime.
			DBUtils.ExecuteWithTime(this.Context, strSql.ToString(), null, 1000);
		}
		/// <summary>
		/// 获取临时表清洗数据的SQL查询语句
		/// </summary>
		/// <param name="filter"></param>
		/// <returns></returns>
		private string GetDataSql(IRptParams filter)
		{
			StringBuilder sSelect = new StringBuilder();
			// Every branch selects the same 15 columns in the same order, because UNION ALL
			// matches columns by position. FENTRYID is always 0 and the outer query does not read
			// it. This first branch takes paid amounts on payment bills whose source entry type is
			// ER_HisBorrow.
			sSelect.Append(" SELECT 0 AS FENTRYID, B.FSETTLEORGID, B.FSETTLECUR AS FCURRENCYID, B.FCONTACTUNIT, A.FSRCCOSTID AS FCOSTID,B.FCONTACTUNITTYPE, A.FREALPAYAMOUNT AS FPayAmtForHisBorrow, ");
			sSelect.Append(@"
               0 AS FPayAmtForRequest1,0 AS FPayAmtForRequest2, 0 AS FPayAmtForReimb1, 0 AS FPayAmtForReimb2,  0 AS FPayAmtForOffset,
               0 AS FRefundAmount, 0 AS FReimburseAmount, 0 AS FReimbForOffset FROM T_AP_PAYBILL B
         INNER JOIN T_AP_PAYBILLSRCENTRY A ON A.FID = B.FID AND A.FSOURCETYPE = 'ER_HisBorrow'
         INNER JOIN V_FIN_CONTACTTYPE E ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
         INNER JOIN T_BD_EXPENSE F ON A.FSRCCOSTID = F.FEXPID   
         WHERE B.FDOCUMENTSTATUS = 'C' AND B.FSOURCESYSTEM = '5' "); //历史借款在应付单中占用
			// Each branch passes its own organization, currency and date columns. The contact and
			// expense filters in DataWhereSql are hard-wired to the aliases B, E and F, so every
			// branch must use them.
			sSelect.Append(this.DataWhereSql(filter, "B.FSETTLEORGID", "B.FSETTLECUR", "B.FDATE"));

			sSelect.Append(" UNION ALL ");

			// Historical borrowing entries are counted at their own entry amount, by the header
			// organization and the borrowing date. Entries with a row in T_AP_PAYBILLSRCENTRY_LK
			// for T_ER_HISBORROWENTRY are skipped here.
			sSelect.Append(@" SELECT 0 AS FENTRYID, A.FORGID  AS FSETTLEORGID, B.FCURRENCYID, B.FCONTACTUNIT, B.FEXPENSEITEMID   AS FCOSTID, B.FCONTACTUNITTYPE,
                B.FORGAMOUNT AS FPayAmtForHisBorrow, 0 AS FPayAmtForRequest1, 0 AS FPayAmtForRequest2,
                0 AS FPayAmtForReimb1, 0 AS FPayAmtForReimb2, 0 AS FPayAmtForOffset,
                0 AS FRefundAmount, 0 AS FReimburseAmount, 0 AS FReimbForOffset FROM T_ER_HISBORROWENTRY B
          INNER JOIN T_ER_HISBORROW A ON A.FID = B.FID
          INNER JOIN V_FIN_CONTACTTYPE E ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
          INNER JOIN T_BD_EXPENSE F ON B.FEXPENSEITEMID = F.FEXPID
          WHERE A.FDOCUMENTSTATUS = 'C'
            AND  NOT EXISTS (SELECT 1 FROM T_AP_PAYBILLSRCENTRY_LK LK WHERE B.FENTRYID=LK.FSID AND LK.FSTABLENAME='T_ER_HISBORROWENTRY'  )  ");
			// The organization filter applies to the borrowing header's FORGID, and the date
			// filter applies to the entry's borrowing date.
			sSelect.Append(this.DataWhereSql(filter, "A.FORGID", "B.FCURRENCYID", "B.FBORROWDATE"));

			sSelect.Append(" UNION ALL ");
			// 申请单借款
			sSelect.Append(@" SELECT 0 AS FENTRYID, B.FSETTLEORGID, B.FSETTLECUR AS FCURRENCYID, B.FCONTACTUNIT, A.FSRCCOSTID AS FCOSTID,B.FCONTACTUNITTYPE,
               0 AS FPayAmtForHisBorrow, A.FREALPAYAMOUNT AS FPayAmtForRequest1,0 AS FPayAmtForRequest2, 0 AS FPayAmtForReimb1, 0 AS FPayAmtForReimb2,  
               0 AS FPayAmtForOffset, 0 AS FRefundAmount, 0 AS FReimburseAmount, 0 AS FReimbForOffset FROM T_AP_PAYBILL B
         INNER JOIN T_AP_PAYBILLSRCENTRY A ON A.FID = B.FID AND A.FSOURCETYPE IN ('ER_ExpenseRequest', 'ER_ExpenseRequest_Travel')
         INNER JOIN V_FIN_CONTACTTYPE E ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
         INNER JOIN T_BD_EXPENSE F ON A.FSRCCOSTID = F.FEXPID   
         WHERE B.FDOCUMENTSTATUS = 'C'  AND b.FSOURCESYSTEM = '5'  ");
			// Payments sourced directly from expense requests, including the travel variant, go
			// into FPayAmtForRequest1.
			sSelect.Append(this.DataWhereSql(filter, "B.FSETTLEORGID", "B.FSETTLECUR", "B.FDATE"));

			sSelect.Append(" UNION ALL ");
		
			// 申请单单代报销付款
			sSelect.Append(@" SELECT 0 AS FENTRYID, B.FSETTLEORGID, B.FSETTLECUR AS FCURRENCYID, B.FCONTACTUNIT, A.FSRCCOSTID AS FCOSTID,B.FCONTACTUNITTYPE,
               0 AS FPayAmtForHisBorrow, 0 AS FPayAmtForRequest1,A.FREALPAYAMOUNT AS FPayAmtForRequest2, 0 AS FPayAmtForReimb1, 0 AS FPayAmtForReimb2,  
               0 AS FPayAmtForOffset, 0 AS FRefundAmount, 0 AS FReimburseAmount, 0 AS FReimbForOffset FROM T_AP_PAYBILL B
         INNER JOIN T_AP_PAYBILLSRCENTRY A ON A.FID = B.FID AND A.FSOURCETYPE = 'CN_PAYAPPLY' 
         INNER JOIN T_CN_PAYAPPLYENTRY D ON D.FID=A.FSRCBILLID AND D.FENTRYID=A.FSRCROWID AND D.FSOURCETYPE IN ('ER_ExpenseRequest', 'ER_ExpenseRequest_Travel')
         INNER JOIN V_FIN_CONTACTTYPE E ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
         INNER JOIN T_BD_EXPENSE F ON A.FSRCCOSTID = F.FEXPID   
         WHERE B.FDOCUMENTSTATUS = 'C'  AND b.FSOURCESYSTEM = '5'   ");
			// Payments that reach a request through a CN_PAYAPPLY entry go into
			// FPayAmtForRequest2. The outer query adds the two request columns into one.
			sSelect.Append(this.DataWhereSql(filter, "B.FSETTLEORGID", "B.FSETTLECUR", "B.FDATE"));

			sSelect.Append(" UNION ALL ");
			// 报销单付款
			sSelect.Append(@" SELECT 0 AS FENTRYID, B.FSETTLEORGID, B.FSETTLECUR AS FCURRENCYID, B.FCONTACTUNIT, A.FSRCCOSTID AS FCOSTID,B.FCONTACTUNITTYPE, 0 AS FPayAmtForHisBorrow, 0 AS FPayAmtForRequest1,0 AS FPayAmtForRequest2,
               A.FREALPAYAMOUNT AS FPayAmtForReimb1,0 AS FPayAmtForReimb2, 0 AS FPayAmtForOffset, 0 AS FRefundAmount,
               0 AS FReimburseAmount, 0 AS FReimbForOffset FROM T_AP_PAYBILL B
         INNER JOIN T_AP_PAYBILLSRCENTRY A ON A.FID = B.FID  AND A.FSOURCETYPE IN ('ER_ExpReimbursement', 'ER_ExpReimbursement_Travel')
         INNER JOIN V_FIN_CONTACTTYPE E ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
         INNER JOIN T_BD_EXPENSE F ON A.FSRCCOSTID = F.FEXPID   
         WHERE B.FDOCUMENTSTATUS = 'C' AND B.FSOURCESYSTEM = '5' ");
			// Payments sourced directly from reimbursements, including the travel variant, go into
			// FPayAmtForReimb1.
			sSelect.Append(this.DataWhereSql(filter, "B.FSETTLEORGID", "B.FSETTLECUR", "B.FDATE"));

			sSelect.Append(" UNION ALL ");
			// 报销单代付款
			sSelect.Append(@" SELECT 0 AS FENTRYID, B.FSETTLEORGID, B.FSETTLECUR AS FCURRENCYID, B.FCONTACTUNIT, A.FSRCCOSTID AS FCOSTID,B.FCONTACTUNITTYPE, 0 AS FPayAmtForHisBorrow, 0 AS FPayAmtForRequest1,0 AS FPayAmtForRequest2,
               0 AS FPayAmtForReimb1,A.FREALPAYAMOUNT AS FPayAmtForReimb2, 0 AS FPayAmtForOffset, 0 AS FRefundAmount,
               0 AS FReimburseAmount, 0 AS FReimbForOffset FROM T_AP_PAYBILL B
         INNER JOIN T_AP_PAYBILLSRCENTRY A ON A.FID = B.FID  AND A.FSOURCETYPE ='CN_PAYAPPLY' 
         INNER JOIN T_CN_PAYAPPLYENTRY D ON D.FID=A.FSRCBILLID AND D.FENTRYID=A.FSRCROWID AND D.FSOURCETYPE IN ('ER_ExpReimbursement', 'ER_ExpReimbursement_Travel')
         INNER JOIN V_FIN_CONTACTTYPE E ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
         INNER JOIN T_BD_EXPENSE F ON A.FSRCCOSTID = F.FEXPID   
         WHERE B.FDOCUMENTSTATUS = 'C' AND B.FSOURCESYSTEM = '5' ");
			// Reimbursement payments that go through a CN_PAYAPPLY entry fill FPayAmtForReimb2,
			// which is added to FPayAmtForReimb1 in the outer query.
			sSelect.Append(this.DataWhereSql(filter, "B.FSETTLEORGID", "B.FSETTLECUR", "B.FDATE"));

			sSelect.Append(" UNION ALL ");
			// 核销
			sSelect.Append(@" SELECT 0 AS FENTRYID, B.FEXPENSEORGID AS FSETTLEORGID, A.FCURRENCYID AS FCURRENCYID, B.FCONTACTUNIT AS FCONTACTUNIT, B.FEXPENSEITEMID AS FCOSTID,B.FCONTACTUNITTYPE,
               0 AS FPayAmtForHisBorrow, 0 AS FPayAmtForRequest1,0 AS FPayAmtForRequest2, 0 AS FPayAmtForReimb1,0 AS FPayAmtForReimb2, B.FMATCHAMOUNTFOR AS FPayAmtForOffset,
               0 AS FRefundAmount, 0 AS FReimburseAmount, 0 AS FReimbForOffset FROM T_ER_MATCHADJUSTENTRY B
         INNER JOIN T_ER_MATCHADJUST A ON A.FID = B.FID
         INNER JOIN T_BAS_BILLTYPE C ON B.FSOURCETYPE = C.FBILLTYPEID  AND C.FBILLFORMID = 'AP_PAYBILL'
         INNER JOIN V_FIN_CONTACTTYPE E ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
         INNER JOIN T_BD_EXPENSE F ON B.FEXPENSEITEMID = F.FEXPID   
         WHERE B.FMATCHTYPE = '2'   ");
			// Matching adjustment entries whose source bill type belongs to AP_PAYBILL and whose
			// FMATCHTYPE is '2' give the offset amount, by expense organization, header currency
			// and header date. This amount is subtracted from the payment subtotal.
			sSelect.Append(this.DataWhereSql(filter, "B.FEXPENSEORGID", "A.FCURRENCYID", "A.FDATE"));

			sSelect.Append(" UNION ALL ");
			//退款
			sSelect.Append(@" SELECT 0 AS FENTRYID , B.FSETTLEORGID, B.FSETTLECUR AS FCURRENCYID, B.FCONTACTUNIT, A.FEXPID AS FCOSTID,B.FCONTACTUNITTYPE, 0 AS FPayAmtForHisBorrow, 0 AS FPayAmtForRequest1,0 AS FPayAmtForRequest2,
               0 AS FPayAmtForReimb1, 0 AS FPayAmtForReimb2,0 AS FPayAmtForOffset, A.FREALREFUNDAMOUNT AS FRefundAmount, 0 AS FReimburseAmount,
               0 AS FReimbForOffset FROM T_AP_REFUNDBILL B
         INNER JOIN T_AP_REFUNDBILLSRCENTRY A ON A.FID = B.FID AND A.FSOURCETYPE IN('ER_HisBorrow','ER_ExpenseRequest', 'ER_ExpenseRequest_Travel','ER_ExpReimbursement', 'ER_ExpReimbursement_Travel') 
         INNER JOIN V_FIN_CONTACTTYPE E ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
         INNER JOIN T_BD_EXPENSE F ON A.FEXPID = F.FEXPID   
         WHERE B.FDOCUMENTSTATUS = 'C' AND B.FSOURCESYSTEM = '5' ");
			// Refunds sourced from any of the borrowing, request or reimbursement types are
			// subtracted from the payment subtotal.
			sSelect.Append(this.DataWhereSql(filter, "B.FSETTLEORGID", "B.FSETTLECUR", "B.FDATE"));

			sSelect.Append(" UNION ALL ");
			//报销
			sSelect.Append(@" SELECT 0 AS FENTRYID, B.FEXPENSEORGID AS FSETTLEORGID, B.FCURRENCYID AS FCURRENCYID, B.FCONTACTUNIT AS FCONTACTUNIT, A.FEXPID AS FCOSTID,B.FCONTACTUNITTYPE, 
               0 AS FPayAmtForHisBorrow, 0 AS FPayAmtForRequest1,0 AS FPayAmtForRequest2, 0 AS FPayAmtForReimb1,0 AS FPayAmtForReimb2, 0 AS FPayAmtForOffset, 0 AS FRefundAmount,
               A.FEXPSUBMITAMOUNT AS FReimburseAmount, A.FOFFSETAMOUNT AS FReimbForOffset FROM T_ER_EXPENSEREIMB B 
         INNER JOIN T_ER_EXPENSEREIMBENTRY A ON A.FID = B.FID
         INNER JOIN V_FIN_CONTACTTYPE E ON B.FCONTACTUNITTYPE = E.FFORMID AND B.FCONTACTUNIT = E.FITEMID
         INNER JOIN T_BD_EXPENSE F ON A.FEXPID = F.FEXPID   
         WHERE B.FDOCUMENTSTATUS = 'C' ");
			// Reimbursement entries give the submitted amount and the offset amount, filtered by
			// expense organization, currency and bill date instead of settlement columns.
			sSelect.Append(this.DataWhereSql(filter, "B.FEXPENSEORGID", "B.FCURRENCYID", "B.FDATE"));

			// Returns the union SQL only. ExportToTEmpTable wraps it, groups it and inserts the
			// result.
			return sSelect.ToString();
		}

		/// <summary>
		/// 获取数据的过滤条件，
		/// </summary>
		/// <param name="filter"></param>
		/// <param name="sOrgColumnName"></param>
		/// <param name="sCurrencyColumnName"></param>
		/// <param name="sDateColumnName"></param>
		/// <returns></returns>
		private string DataWhereSql(IRptParams filter, string sOrgColumnName, string sCurrencyColumnName, string sDateColumnName)
		{
			// Builds an SQL fragment that starts with " AND ". It is added after each branch's
			// WHERE, so an empty result leaves that branch unchanged.
			FilterParameter filterParameter = filter.FilterParameter;
			DynamicObject customParameter = filterParameter.CustomFilter;

			// 构造 结果 的sql字符串
			StringBuilder result = new StringBuilder();

			// 费用承担组织
			// 获取组织，如果组织为NULL，取当前组织
			string expenseOrgId = ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(customParameter["FEXPENSEORGID"])) ? this.strCurrentOrgID : Convert.ToString(customParameter["FEXPENSEORGID"]);
			// 费用承担组织
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(expenseOrgId))
			{
				// When both the chosen organization and the current organization are empty,
				// expenseOrgId stays empty and no organization condition is added.
				expenseOrgId = this.strCurrentOrgID;
			}

			// 关联体系
			long affiliationId = customParameter["FAffiliation"] == null ? 0 : Convert.ToInt64(customParameter["FAffiliation_ID"]);
			// The FAffiliation_ID value is read only when FAffiliation is set. A zero id takes the
			// plain organization path.
			if (affiliationId != 0)
			{
				// 关联体系不为空的时候，取出关联的组织，与业务组织取交集
				IOrganizationService orgService = ServiceHelper.GetService<IOrganizationService>();
				// On this path expenseOrgId is converted as one id, so a comma list here makes
				// Convert.ToInt64 throw.
				List<long> orgs = orgService.GetOrgsInAffiliation(this.Context, Convert.ToInt64(expenseOrgId), affiliationId);
				// Loads the organizations the user has permission for, using this report form's id
				// and a fixed item key.
				List<long> OrgPermissionList = CommonFunction.GetPermissionOrgIdList(this.Context, this.BusinessInfo.GetForm().Id, "6e44119a58cb4a8e86f6c385e14a17ad");
				// Keeps only the affiliation organizations that are also in the permission list.
				orgs = orgs.FindAll((long o) => { return OrgPermissionList.Contains(o); });
				// An empty intersection is written as "in (0)", so the SQL stays valid and matches
				// only organization id 0.
				result.AppendFormat(" AND {0} in ({1})", sOrgColumnName, orgs.Count == 0 ? "0" : string.Join(",", orgs));
			}
			else
			{
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(expenseOrgId))
				{
					// Without an affiliation, the comma list of organizations goes into the IN
					// list as it is. For example, "101,102" gives " AND B.FSETTLEORGID in
					// (101,102)".
					result.AppendFormat(" AND {0} in ({1})", sOrgColumnName, string.Join(",", this.GetOrgIds(expenseOrgId)));
				}
			}

			// 往来单位
			string contactUnitType = ObjectUtils.IsNullOrEmptyOrWhiteSpace(customParameter["FCONTACTUNITTYPE"]) ? string.Empty : Convert.ToString(customParameter["FCONTACTUNITTYPE"]);
			// The contact type condition always uses B.FCONTACTUNITTYPE, whatever organization
			// column the branch passed.
			if (!string.IsNullOrWhiteSpace(contactUnitType))
			{
				// Single quotes are doubled so the value is written as one SQL string literal.
				result.AppendFormat(" AND B.FCONTACTUNITTYPE='{0}'  ", contactUnitType.Replace("'", "''"));	
			}
			// The contact unit range compares the numbers in the contact view E. Either end can be
			// blank, which leaves that end open.
			string contactUnitFrom = CommonFunctionReport.GetBaseDataNumber(customParameter, "FCONTACTUNITFrom");
			string contactUnitTo = CommonFunctionReport.GetBaseDataNumber(customParameter, "FCONTACTUNITTo");

			if (!string.IsNullOrWhiteSpace(contactUnitFrom))
			{
				result.AppendFormat(" AND E.FNUMBER >= '{0}'", contactUnitFrom.Replace("'", "''"));
			}
			if (!string.IsNullOrWhiteSpace(contactUnitTo))
			{
				result.AppendFormat(" AND E.FNUMBER <= '{0}'", contactUnitTo.Replace("'", "''"));
			}
			// 费用项目
			string ExpIDFrom = CommonFunctionReport.GetBaseDataNumber(customParameter, "FEXPIDFrom");
			string ExpIDTo = CommonFunctionReport.GetBaseDataNumber(customParameter, "FEXPIDTo");

			// The expense item range works the same way on F.FNUMBER of the expense table joined
			// in each branch.
			if (!string.IsNullOrWhiteSpace(ExpIDFrom))
			{
				result.AppendFormat(" AND F.FNUMBER >= '{0}'", ExpIDFrom.Replace("'", "''"));
			}
			if (!string.IsNullOrWhiteSpace(ExpIDTo))
			{
				result.AppendFormat(" AND F.FNUMBER <= '{0}'", ExpIDTo.Replace("'", "''"));
			}
			//币别
			DynamicObject currency = customParameter["FCurrency"] as DynamicObject;
			// The currency is compared by its Id. When no currency is selected, no currency
			// condition is added.
			if (currency != null && currency["Id"] != null)
			{
				result.AppendFormat(" AND {0} = {1}", sCurrencyColumnName, currency["Id"]);
			}
			// 期间条件
			DateTime filterDate = DateTime.MinValue;
			filterDate = Convert.ToDateTime(customParameter["FStartDate"]);
			// A start date that is not valid falls back to a fixed far-past bound, so a range is
			// always present.
			DateTime beginDate = DateTimeFormatUtils.IsValidDate(filterDate) ? filterDate : new DateTime(1800, 1, 1);
			filterDate = Convert.ToDateTime(customParameter["FEndDate"]);
			// A missing or invalid end date falls back to a fixed far-future bound.
			DateTime endDate = DateTimeFormatUtils.IsValidDate(filterDate) ? filterDate : new DateTime(9999, 12, 30);
			if (!beginDate.Equals(""))
			{
				// The start bound is moved to midnight and the end bound below to 23:59:59, so
				// both boundary days are fully included.
				result.AppendFormat(" AND {0}>=CONVERT(DATETIME,'{1}')", sDateColumnName, beginDate.ToString("yyyy-MM-dd 00:00:00"));
			}
			if (!endDate.Equals(""))
			{
				result.AppendFormat(" AND {0}<=CONVERT(DATETIME,'{1}')", sDateColumnName, endDate.ToString("yyyy-MM-dd 23:59:59"));
			}
			return result.ToString();
		}

		/// <summary>
		///  临时表转存为实体表
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="strExpenseTempTable"></param>
		/// <param name="tableName"></param>
		private void TransTmpTableToRptTable(Context ctx, string strExpenseTempTable, string tableName)
		{
			// Copies the work table into the framework's report table with SELECT INTO, turning
			// ids into localized names.
			StringBuilder strSql = new StringBuilder();

			// Read before the SQL is built. It returns null when there is no advanced filter, and
			// then no WHERE clause is added.
			string filterString = this.GetHighGradeFilterString();

			// Only the columns listed in ColumnInfo are selected. See GetSelectField.
			strSql.AppendFormat("SELECT {0} , ", this.GetSelectField());
			// FDIGITS carries the currency's amount digits, which SetDecimalControl uses for
			// rounding each amount column.
			strSql.Append("CR.FAMOUNTDIGITS AS FDIGITS,");
			// string.Format fills the sort clause from GetSortRowsString into the KSQL_SEQ format.
			strSql.AppendFormat("{0}", string.Format(KSQL_SEQ, this.GetSortRowsString()));
			strSql.AppendFormat(" INTO {0} ", tableName);
			strSql.AppendFormat(" FROM {0} TEMP ", strExpenseTempTable);
			// The settlement organization's localized name, selected as FCOSTORGID. A LEFT JOIN
			// keeps the row even when no name exists for this locale.
			strSql.AppendFormat(" LEFT JOIN T_ORG_ORGANIZATIONS_L ORGL ON ORGL.FORGID=TEMP.FSETTLEORGID AND ORGL.FLOCALEID='{0}' ", this.LocaleId);

			// The contact view is joined on both item id and form id, because the same id can
			// occur under different contact types.
			strSql.AppendLine(" LEFT JOIN V_FIN_CONTACTTYPE VCON ON VCON.FITEMID=TEMP.FCONTACTUNIT AND VCON.FFORMID=TEMP.FCONTACTUNITTYPE ");
 
			strSql.AppendFormat(" LEFT JOIN V_FIN_CONTACTTYPE_L VCONL ON VCONL.FITEMID= VCON.FITEMID AND VCONL.FFORMID=VCON.FFORMID AND VCONL.FLOCALEID='{0}' ", this.LocaleId);
			strSql.AppendFormat(" LEFT JOIN T_BD_EXPENSE_L BEPL ON BEPL.FEXPID=TEMP.FEXPENSEITEMID AND BEPL.FLOCALEID='{0}' ", this.LocaleId);
			strSql.AppendFormat(" LEFT JOIN T_BD_CURRENCY_L CRL ON CRL.FCURRENCYID=TEMP.FCURRENCYID AND CRL.FLOCALEID='{0}' ", this.LocaleId);
			// An INNER JOIN, so work rows whose currency id is not found in T_BD_CURRENCY are left
			// out of the report.
			strSql.Append("INNER JOIN T_BD_CURRENCY CR ON TEMP.FCURRENCYID = CR.FCURRENCYID");
			if (filterString != null)
			{
				// The advanced filter, rewritten to the aliases above, becomes the only WHERE
				// clause.
				strSql.AppendLine(" WHERE " + filterString);
			}
			// The report table named tableName is created here by SELECT INTO.
			DBUtils.Execute(ctx, strSql.ToString());
		}


		/// <summary>
		/// 获取高级过滤的条件
		/// </summary>
		/// <returns></returns>
		private string GetHighGradeFilterString()
		{
			// Uses the filter saved in BuilderReportSqlAndTempTable, so this must run after that
			// assignment.
			FilterParameter filterParameter = this.filter.FilterParameter;
			string filterString = filterParameter.FilterString;
			// A blank advanced filter returns null. The caller checks for null and skips the WHERE
			// clause.
			if (string.IsNullOrWhiteSpace(filterString))
			{
				return null;
			}
			// Display keys are replaced with the joined columns. Dimension columns become
			// localized name columns, so filters compare names, not ids. string.Replace is
			// case-sensitive and also matches inside longer words.
			filterString = filterString.Replace("FCOSTORGID", "orgl.FNAME");
			filterString = filterString.Replace("FContactUnitType", "vcon.FFORMID");
			filterString = filterString.Replace("FTOCONTACTUNIT", "vconl.FNAME");
			filterString = filterString.Replace("FEXPENSEITEMID", "bepl.FNAME");
			filterString = filterString.Replace("FCURRENCYID", "crl.FNAME");
			filterString = filterString.Replace("FPayAmtForHisBorrow", "temp.FPayAmtForHisBorrow");
			filterString = filterString.Replace("FPayAmtForRequest", "temp.FPayAmtForRequest");
			filterString = filterString.Replace("FPayAmtForReimb", "temp.FPayAmtForReimb");
			filterString = filterString.Replace("FPayAmtForOffset", "temp.FPayAmtForOffset");
			filterString = filterString.Replace("FRefundAmount", "temp.FRefundAmount");
			filterString = filterString.Replace("FPayAmtForTotal", "temp.FPayAmtForTotal");
			filterString = filterString.Replace("FReimburseAmount", "temp.FReimburseAmount");
			filterString = filterString.Replace("FReimbForOffset", "temp.FReimbForOffset");
			filterString = filterString.Replace("FReimbAmtForTotal", "temp.FReimbAmtForTotal");
			filterString = filterString.Replace("FTurnOverAmount", "temp.FTurnOverAmount");
			return filterString;
		}


		/// <summary>
		/// 使用SQLDataReader取值时，前台传递排序条件，返回排序的SQL字符串
		/// </summary>
		/// <returns></returns>
		private string GetSortRowsString()
		{
			// Uses the sort string from the saved filter, with report keys rewritten to joined
			// columns.
			string strSort = this.filter.FilterParameter.SortString;
			if (string.IsNullOrWhiteSpace(strSort))
			{
				// Default order: organization name, then contact unit name, then expense item
				// name.
				strSort = "orgl.FNAME ASC,vconl.FNAME,bepl.FNAME ASC ";
			}
			else
			{
				// Dimension keys sort by their localized names, and amount keys sort by the work
				// table columns.
				strSort = strSort.Replace("FCOSTORGID", "orgl.FNAME");
				strSort = strSort.Replace("FTOCONTACTUNIT", "vconl.FNAME");
				strSort = strSort.Replace("FEXPENSEITEMID", "bepl.FNAME");
				strSort = strSort.Replace("FCURRENCYID", "crl.FNAME");
				strSort = strSort.Replace("FPayAmtForHisBorrow", "TEMP.FPayAmtForHisBorrow");
				strSort = strSort.Replace("FPayAmtForRequest", "TEMP.FPayAmtForRequest");
				strSort = strSort.Replace("FPayAmtForReimb", "TEMP.FPayAmtForReimb");
				strSort = strSort.Replace("FPayAmtForOffset", "TEMP.FPayAmtForOffset");
				strSort = strSort.Replace("FRefundAmount", "TEMP.FRefundAmount");
				strSort = strSort.Replace("FPayAmtForTotal", "TEMP.FPayAmtForTotal");
				strSort = strSort.Replace("FReimburseAmount", "TEMP.FReimburseAmount");
				strSort = strSort.Replace("FReimbForOffset", "TEMP.FReimbForOffset");
				strSort = strSort.Replace("FReimbAmtForTotal", "TEMP.FReimbAmtForTotal");
				strSort = strSort.Replace("FTurnOverAmount", "TEMP.FTurnOverAmount");
			}
			return strSort;
		}

		/// <summary>
		/// 取得要显示的列
		/// </summary>
		/// <returns></returns>
		private string GetSelectField()
		{
			// Builds the select list in a fixed order, taking each column only if its key is in
			// ColumnInfo. The aliases match the header keys.
			List<string> fields = new List<string>();
			this.AddFieldByColumnInfo(fields, "FCOSTORGID", "orgl.fname as FCOSTORGID");
			this.AddFieldByColumnInfo(fields, "FTOCONTACTUNIT", "vconl.FNAME as FTOCONTACTUNIT");
			this.AddFieldByColumnInfo(fields, "FCURRENCYID", "crl.FNAME as FCURRENCYID");
			this.AddFieldByColumnInfo(fields, "FEXPENSEITEMID", "bepl.FNAME as FEXPENSEITEMID");

			this.AddFieldByColumnInfo(fields, "FPayAmtForHisBorrow", "TEMP.FPayAmtForHisBorrow");
			this.AddFieldByColumnInfo(fields, "FPayAmtForRequest", "TEMP.FPayAmtForRequest");
			this.AddFieldByColumnInfo(fields, "FPayAmtForReimb", "TEMP.FPayAmtForReimb");
			this.AddFieldByColumnInfo(fields, "FPayAmtForOffset", "TEMP.FPayAmtForOffset");
			this.AddFieldByColumnInfo(fields, "FRefundAmount", "TEMP.FRefundAmount");
			this.AddFieldByColumnInfo(fields, "FPayAmtForTotal", "TEMP.FPayAmtForTotal");
			this.AddFieldByColumnInfo(fields, "FReimburseAmount", "TEMP.FReimburseAmount");
			this.AddFieldByColumnInfo(fields, "FReimbForOffset", "TEMP.FReimbForOffset");
			this.AddFieldByColumnInfo(fields, "FReimbAmtForTotal", "TEMP.FReimbAmtForTotal");
			this.AddFieldByColumnInfo(fields, "FTurnOverAmount", "TEMP.FTurnOverAmount");
			// The selected fields are joined with commas. TransTmpTableToRptTable adds FDIGITS and
			// the sequence column after them.
			string strFields = string.Join(",", fields);
			return strFields;
		}

		/// <summary>
		/// 列在过滤列信息中存在时，加入要显示的字段
		/// </summary>
		/// <param name="lstFields"></param>
		/// <param name="columnKey"></param>
		/// <param name="field"></param>
		protected void AddFieldByColumnInfo(List<string> lstFields, string columnKey, string field)
		{
			// A column counts as present when its key is found in ColumnInfo, ignoring case. Its
			// Visible flag is not checked here, unlike IsColumnInfoVisible.
			foreach (ColumnField column in this.filter.FilterParameter.ColumnInfo)
			{
				// Stops at the first match, so each field is added at most once.
				if (StringUtils.EqualsIgnoreCase(column.Key, columnKey))
				{
					lstFields.Add(field);
					break;
				}
			}
		}

		#region set

		/// <summary>
		/// Every amount column is linked to FDIGITS, the currency digits column selected in
		/// TransTmpTableToRptTable.
		/// </summary>
		private void SetDecimalControl()
		{
			List<DecimalControlField> decimalControlField = new List<DecimalControlField>();
			decimalControlField.Add(new DecimalControlField("FDIGITS", "FPayAmtForHisBorrow"));
			decimalControlField.Add(new DecimalControlField("FDIGITS", "FPayAmtForRequest"));
			decimalControlField.Add(new DecimalControlField("FDIGITS", "FPayAmtForReimb"));
			decimalControlField.Add(new DecimalControlField("FDIGITS", "FPayAmtForOffset"));
			decimalControlField.Add(new DecimalControlField("FDIGITS", "FRefundAmount"));
			decimalControlField.Add(new DecimalControlField("FDIGITS", "FPayAmtForTotal"));
			decimalControlField.Add(new DecimalControlField("FDIGITS", "FReimburseAmount"));
			decimalControlField.Add(new DecimalControlField("FDIGITS", "FReimbForOffset"));
			decimalControlField.Add(new DecimalControlField("FDIGITS", "FReimbAmtForTotal"));
			decimalControlField.Add(new DecimalControlField("FDIGITS", "FTurnOverAmount"));

			// Assigned in Initialize, before any data is built.
			this.ReportProperty.DecimalControlFieldList = decimalControlField;
		}

		/// <summary>
		/// True only when the key is in ColumnInfo, ignoring case, and that entry is marked
		/// Visible.
		/// </summary>
		private bool IsColumnInfoVisible(IRptParams filter, string key)
		{
			List<ColumnField> colInfolist = filter.FilterParameter.ColumnInfo;
			ColumnField colInfo = colInfolist.FirstOrDefault<ColumnField>(c => StringUtils.EqualsIgnoreCase(c.Key, key));

			// A key that is not in ColumnInfo counts as hidden.
			if (colInfo == null)
			{
				return false;
			}

			return colInfo.Visible;
		}

		//添加合计字段
		private void AddSummaryColumnInfo(List<SummaryField> fields, IRptParams filter, string key)
		{
			// Adds a SUM summary for the key only when that column is visible, so hidden amount
			// columns are not totalled.
			if (this.IsColumnInfoVisible(filter, key))
			{
				fields.Add(new SummaryField(key, Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
			}
		}
		#endregion
		#endregion
		#endregion
	}
}
