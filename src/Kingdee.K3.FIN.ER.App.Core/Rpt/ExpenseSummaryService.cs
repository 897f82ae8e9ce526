/*
 * Fills a temporary table that the caller has already created with one INSERT ... SELECT over
 * expense-reimbursement entries and, when asked, expense-transfer entries. GetSourceSql builds the
 * inner query S, QuryItemDateToTempTable picks InsertFields from it and left-joins the related
 * tables so number ranges can be filtered, and GetSqlWhere adds conditions from the parameters
 * given at construction. Subclasses change only the column list and the permission form, through
 * the two virtual properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Report;
using Kingdee.K3.FIN.App.Core;

namespace Kingdee.K3.FIN.ER.App.Core.Rpt
{
    /// <summary>
    /// 费用汇总表取数：按查询条件将费用报销单（及费用转移单）分录写入临时表
    /// </summary>
    public class ExpenseSummaryService
    {
        protected QueryExpenseSummaryParams queryParams;

        public ExpenseSummaryService(QueryExpenseSummaryParams queryParams)
        {
            this.queryParams = queryParams;
        }

        /// <summary>
        /// 汇总临时表的列
        /// </summary>
        protected virtual string InsertFields
        {
            get
            {
                return "FEXPENSEORGID,FCOSTDEPTID,FPARENTID,FCOSTPRODUCTID,FCONTACTUNITTYPE,FCONTACTUNIT,FEXPENSEITEMID,FCURRENCYID,FTRAVELTYPE,FLOCCURRENCYID,FTAXSUBMITAMT,FTAXAMT,FEXPENSEAMOUNT,FEXPSUBMITAMOUNT,FEXPENSEACCRUALAMOUNT";
            }
        }

        /// <summary>
        /// 权限控制的业务对象
        /// </summary>
        protected virtual string FormId
        {
            get { return "ER_EXPENSESUMMARY"; }
        }

        public void QuryItemDateToTempTable(Context ctx, string tempTable, IRptParams filter)
        {
            string fields = InsertFields;
            StringBuilder sql = new StringBuilder();
            // Prefixes every field with S.: FCURRENCYID,FPARENTID gives
            // S.FCURRENCYID,ISNULL(D.FPARENTID,0), so the parent comes from the joined department
            // and is 0 without one; FMONTH becomes FDATE as YYYY-MM text.
            string select = ("S." + string.Join(",S.", fields.Split(','))).Replace("S.FPARENTID", "ISNULL(D.FPARENTID,0)").Replace("S.FMONTH", "TO_CHAR(S.FDATE,'YYYY-MM')");
            sql.AppendFormat("INSERT INTO {0} ({1}) SELECT {2} FROM ({3}) S ", tempTable, fields, select, GetSourceSql());
            // Left joins keep lines that have no department, material, expense item or contact
            // unit, until a range on that number is set; the null number then fails the comparison
            // and drops the line.
            sql.AppendLine(" LEFT JOIN T_BD_DEPARTMENT D ON D.FDEPTID = S.FCOSTDEPTID");
            sql.AppendLine(" LEFT JOIN T_BD_MATERIAL M ON M.FMATERIALID = S.FCOSTPRODUCTID");
            sql.AppendLine(" LEFT JOIN T_BD_EXPENSE X ON X.FEXPID = S.FEXPENSEITEMID");
            sql.AppendLine(" LEFT JOIN V_FIN_CONTACTTYPE C ON C.FFORMID = S.FCONTACTUNITTYPE AND C.FITEMID = S.FCONTACTUNIT");
            sql.Append(GetSqlWhere(ctx));
            DBUtils.Execute(ctx, sql.ToString());
        }

        /// <summary>
        /// 费用报销单分录；勾选含费用转移单时，转出方冲减、转入方增加
        /// </summary>
        private string GetSourceSql()
        {
            string amounts = "E.FTAXSUBMITAMT,E.FTAXAMT,E.FEXPENSEAMOUNT,E.FEXPSUBMITAMOUNT,E.FEXPENSEACCRUALAMOUNT";
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat(@"SELECT H.FID,H.FFORMID,H.FBILLTYPEID,H.FBILLNO,H.FCAUSA,H.FDATE,H.FDOCUMENTSTATUS,H.FEXPENSEORGID,
                E.FEXPENSEDEPTENTRYID AS FCOSTDEPTID,E.FPRODUCTID AS FCOSTPRODUCTID,H.FCONTACTUNITTYPE,H.FCONTACTUNIT,
                E.FEXPID AS FEXPENSEITEMID,H.FCURRENCYID,E.FTRAVELTYPE,H.FLOCCURRENCYID,{0}
                FROM T_ER_EXPENSEREIMB H INNER JOIN T_ER_EXPENSEREIMBENTRY E ON E.FID = H.FID ", amounts);
            if (queryParams.FIsHaveExpTransfer)
            {
                // UNION ALL matches columns by position, so this list follows the first branch's
                // order: contact type, contact unit, tax amount and travel type are blank or 0,
                // and FAMOUNT fills the other four amounts.
                string transfer = @" UNION ALL SELECT H.FID,H.FFORMID,H.FBILLTYPEID,H.FBILLNO,H.FCAUSA,H.FDATE,H.FDOCUMENTSTATUS,E.F{0}ORGID,
                E.F{0}DEPTID,E.FPRODUCTID,' ',0,E.FEXPID,H.FCURRENCYID,0,H.FLOCCURRENCYID,{1}E.FAMOUNT,0,{1}E.FAMOUNT,{1}E.FAMOUNT,{1}E.FAMOUNT
                FROM T_ER_EXPENSETRANSFER H INNER JOIN T_ER_EXPENSETRANSFERENTRY E ON E.FID = H.FID ";
                // The source side gets negated amounts and the target side positive ones, so
                // moving 100 between departments shows -100 and +100 and adds nothing to the
                // total.
                sql.AppendFormat(transfer, "SRC", "-");
                sql.AppendFormat(transfer, "TAR", "");
            }
            return sql.ToString();
        }

        private string GetSqlWhere(Context ctx)
        {
            StringBuilder where = new StringBuilder();
            where.AppendFormat(" WHERE S.FDATE >= {{ts'{0:yyyy-MM-dd}'}} AND S.FDATE < {{ts'{1:yyyy-MM-dd}'}}", queryParams.FDateFrom, queryParams.FDateTo.AddDays(1));
            List<long> orgIds = queryParams.FExpenseOrgIds ?? new List<long>();
            if (queryParams.FAffiliationId != 0)
            {
                IOrganizationService organizationService = ServiceHelper.GetService<IOrganizationService>();
                List<long> permissionOrgIds = CommonFunction.GetPermissionOrgIdList(ctx, FormId, "6e44119a58cb4a8e86f6c385e14a17ad");
                // Widens each chosen organization to the organizations in its affiliation, removes
                // duplicates and keeps only those the user holds permission on; with
                // FExpenseOrgIds null there is nothing to widen.
                orgIds = orgIds.SelectMany(o => organizationService.GetOrgsInAffiliation(ctx, o, queryParams.FAffiliationId)).Distinct().Where(permissionOrgIds.Contains).ToList();
            }
            if (queryParams.FExpenseOrgIds != null)
            {
                where.AppendFormat(" AND S.FEXPENSEORGID IN ({0})", orgIds.Count == 0 ? "0" : string.Join(",", orgIds));
            }
            if (!queryParams.FIsIncludeUnAduitDate)
            {
                where.Append(" AND S.FDOCUMENTSTATUS = 'C'");
            }
            if (!string.IsNullOrWhiteSpace(queryParams.FContactUnitType))
            {
                where.AppendFormat(" AND S.FCONTACTUNITTYPE = '{0}'", Escape(queryParams.FContactUnitType));
            }
            if (queryParams.FCurrencyId != -1)
            {
                where.AppendFormat(" AND S.FCURRENCYID = {0}", queryParams.FCurrencyId);
            }
            AppendRange(where, "C.FNUMBER", queryParams.FContactUnitNumberFrom, queryParams.FContactUnitNumberTo);
            // Requires the department to belong to the line's expense organization only when a
            // department range is set and isolation is on.
            if (AppendRange(where, "D.FNUMBER", queryParams.FCostDeptNumberFrom, queryParams.FCostDeptNumberTo) && queryParams.FIsolationDepartment)
            {
                where.Append(" AND D.FUSEORGID = S.FEXPENSEORGID");
            }
            AppendRange(where, "M.FNUMBER", queryParams.FCostProductNumberFrom, queryParams.FCostProductNumberTo);
            AppendRange(where, "X.FNUMBER", queryParams.FExpenseItemNumberFrom, queryParams.FExpenseItemNumberTo);
            return where.ToString();
        }

        /// <summary>
        /// 编码范围，空的一端不限
        /// </summary>
        private static bool AppendRange(StringBuilder where, string field, string from, string to)
        {
            // Bounds compare text, so from 1 to 2 takes in 10 but leaves out 9. The return value
            // tells whether any bound was written.
            if (!string.IsNullOrWhiteSpace(from))
            {
                where.AppendFormat(" AND {0} >= '{1}'", field, Escape(from));
            }
            if (!string.IsNullOrWhiteSpace(to))
            {
                where.AppendFormat(" AND {0} <= '{1}'", field, Escape(to));
            }
            return !string.IsNullOrWhiteSpace(from) || !string.IsNullOrWhiteSpace(to);
        }

        private static string Escape(string value)
        {
            // Doubles each quote so the value stays one literal: a'b becomes a''b.
            return value.Replace("'", "''");
        }
    }
}
