/*
 * Runs the TraceRequestServiceRpt report through the base class's Run with JSON filter parameters,
 * then checks its titles, column order, row values and totals. Trace fixes borrow source 1 and the
 * 2024 date range, and each test appends only the filters it varies.
 */
using System.Collections.Generic;
using System.Linq;
using ReportHost;
using Xunit;

namespace ER.Report.Tests
{
    public class TraceRequestTests : ReportTestBase
    {
        private static ReportResult Trace(string more)
        {
            // The raw prefix ends in a comma, so `more` must be bare JSON members with no leading
            // comma. A repeated key such as EndDate lands after the default one, and the test at
            // the end of FiltersNarrowTheRows expects that later value to take effect.
            return Run("TraceRequestServiceRpt", """{"BorrowSource":"1","StartDate":"2024-01-01","EndDate":"2024-12-31",""" + more + "}");
        }

        [Fact]
        public void LoanTrackingShowsEachBorrowWithItsBalance()
        {
            ReportResult result = Trace(""" "EXPENSEORGID":"1,2" """);

            // The selected orgs 1 and 2 each appear by name in brackets, joined with no separator.
            Assert.Equal(new KeyValuePair<string, string>("FSettleOrg_H", "[总部][华南分公司]"), result.Titles[0]);
            Assert.Equal("FExpenseOrg,FDEPTID,FContactUnit,FCurrency,FBillTypeID,FBillNo,FDate,FExpID,FHadBorrowAmount,FOffsetAmount,FReimburseAmount,FRefundAmount,FTurnOverAmount", string.Join(",", result.Columns));
            // FYSQ001 appears twice because it carries two expense items, 差旅费 and 办公费, each on its
            // own row.
            Assert.Equal(new[] { "FYSQ001", "FYSQ001", "LSJK001", "FYSQ002" }, Column(result, "FBillNo"));
            Assert.Equal(new[] { "差旅费", "办公费", "办公费", "差旅费" }, Column(result, "FExpID"));
            Assert.Equal(new[] { "1500.00", "900.00", "1200.00", "12000" }, Column(result, "FTurnOverAmount"));
            Assert.Equal(new[] { "费用申请单", "财务部", "张三", "人民币" }, new[] { "FBillTypeID", "FDEPTID", "FContactUnit", "FCurrency" }.Select(k => result.Rows[0][k]));
            // The turnover total equals borrowed less reimbursed, refunded and offset: 28000 −
            // 11500 − 800 − 100 = 15600. This also matches the row sum 1500 + 900 + 1200 + 12000.
            Assert.Equal(28000m, result.Totals["FHadBorrowAmount"]);
            Assert.Equal(11500m, result.Totals["FReimburseAmount"]);
            Assert.Equal(800m, result.Totals["FRefundAmount"]);
            Assert.Equal(100m, result.Totals["FOffsetAmount"]);
            Assert.Equal(15600m, result.Totals["FTurnOverAmount"]);
        }

        [Fact]
        public void FiltersNarrowTheRows()
        {
            // the current org when none is given
            Assert.Equal(new[] { "FYSQ001", "FYSQ001", "LSJK001" }, Column(Trace(""" "EXPENSEORGID":"" """), "FBillNo"));
            Assert.Equal(new[] { "FYSQ002" }, Column(Trace(""" "EXPENSEORGID":"2" """), "FBillNo"));
            // A From bound alone keeps contact units from E002 upward, and a To bound alone keeps
            // those up to E001.
            Assert.Equal(new[] { "LSJK001", "FYSQ002" }, Column(Trace(""" "EXPENSEORGID":"1,2","CONTACTUNITFrom":{"Id":102,"Number":"E002","Name":"李四"} """), "FBillNo"));
            Assert.Equal(new[] { "FYSQ001", "FYSQ001" }, Column(Trace(""" "EXPENSEORGID":"1,2","CONTACTUNITTo":{"Id":101,"Number":"E001","Name":"张三"} """), "FBillNo"));
            Assert.Equal(new[] { "FYSQ002" }, Column(Trace(""" "EXPENSEORGID":"1,2","Currency":{"Id":3,"Number":"JPY","Name":"日元"} """), "FBillNo"));
            Assert.Equal(new[] { "办公费", "办公费" }, Column(Trace(""" "EXPENSEORGID":"1,2","EXPIDFrom":{"Id":302,"Number":"EX02","Name":"办公费"} """), "FExpID"));
            Assert.Equal(new[] { "差旅费", "差旅费" }, Column(Trace(""" "EXPENSEORGID":"1,2","EXPIDTo":{"Id":301,"Number":"EX01","Name":"差旅费"} """), "FExpID"));
            Assert.Equal(new[] { "LSJK001" }, Column(Trace(""" "EXPENSEORGID":"1","EndDate":"2024-02-29" """), "FBillNo"));
        }

        [Fact]
        public void AffiliationWidensToPermittedOrgsBelow()
        {
            // org 1 > 2 > 3 in affiliation 1; user 1 may see orgs 1 and 2 only, so FYSQ005 of org 3 stays out
            ReportResult result = Trace(""" "EXPENSEORGID":"1","Affiliation":{"Id":1,"Number":"AF01","Name":"财务关系"} """);

            Assert.Equal(new[] { "FYSQ001", "FYSQ001", "LSJK001", "FYSQ002" }, Column(result, "FBillNo"));
            Assert.Equal("财务关系", result.Titles[1].Value);
            // Asking for org 3 directly still returns no rows.
            Assert.Empty(Trace(""" "EXPENSEORGID":"3","Affiliation":{"Id":1,"Number":"AF01","Name":"财务关系"} """).Rows);
        }

        [Fact]
        public void ReimbursementSourceRunsWithoutRows()
        {
            // Source 2 is expected to yield no rows, while the totals keys still exist with zero
            // values.
            ReportResult result = Run("TraceRequestServiceRpt", """{"BorrowSource":"2","StartDate":"2024-01-01","EndDate":"2024-12-31","EXPENSEORGID":"1,2"}""");

            Assert.Empty(result.Rows);
            Assert.Equal(0m, result.Totals["FTurnOverAmount"]);
        }
    }
}
