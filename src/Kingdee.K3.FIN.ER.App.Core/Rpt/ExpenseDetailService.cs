/*
 * Reuses the summary's source query, joins and filter, adds seven bill-level columns ahead of the
 * summary columns and checks permission against ER_EXPENSEDETAIL; the temporary table must hold
 * all of them, with FMONTH filled from FDATE as year-month text.
 */
namespace Kingdee.K3.FIN.ER.App.Core.Rpt
{
    /// <summary>
    /// 费用明细表取数：与费用汇总表同一过滤，逐张单据分录写入临时表
    /// </summary>
    public class ExpenseDetailService : ExpenseSummaryService
    {
        public ExpenseDetailService(QueryExpenseSummaryParams queryParams)
            : base(queryParams)
        {
        }

        protected override string InsertFields
        {
            get { return "FID,FFORMID,FBILLTYPEID,FBILLNO,FCAUSA,FDATE,FMONTH," + base.InsertFields; }
        }

        protected override string FormId
        {
            get { return "ER_EXPENSEDETAIL"; }
        }
    }
}
