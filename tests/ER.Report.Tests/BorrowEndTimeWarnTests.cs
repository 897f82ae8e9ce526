/*
 * Runs the borrow due-date warning report for org 1 at warn date 2024-04-06, with a 5-day
 * early-warning window and not-yet-due bills included. It checks one row per borrowing entry, with
 * its outstanding amount, days overdue and days still to run. The second test switches filter
 * members one at a time and checks which bills remain.
 */
using System.Linq;
using ReportHost;
using Xunit;

namespace ER.Report.Tests
{
    public class BorrowEndTimeWarnTests : ReportTestBase
    {
        private static ReportResult Warn(string more, string request = "")
        {
            return Run("BorrowEndTimeWarnReport", """{"EXPENSEORGID":"1","WarnDate":"2024-04-06","EarlierDate":5,"Unbecomedue":true""" + more + "}", request);
        }

        /// <summary>bill no/expense item: outstanding amount, overdue days, days to run</summary>
        private static string[] Bills(ReportResult result)
        {
            // Each row is one expense-item entry of a bill, so FYSQ001 appears twice, once for 办公费
            // and once for 差旅费.
            return result.Rows.Select(r => r["FBILLNO"] + "/" + r["FEXPENSEITEMID"] + ":" + r["FBORROWAMOUNT"] + "," + r["FOVERDAYS"] + "," + r["FTODAYS"]).ToArray();
        }

        [Fact]
        public void WarnsOfBorrowsDueWithTheirDays()
        {
            ReportResult result = Warn("");

            Assert.Equal(new[] { "[总部]", "", "04/06/2024" }, result.Titles.Select(t => t.Value));
            Assert.Equal("FEXPENSEORG,FEXPENSEDEPT,FCONTACTUNIT,FCURRENCY,FBILLTYPEID,FBILLNO,FREQUESTORGID,FREQUESTDEPTID,FPROPOSERID,FEXPENSEITEMID,FBEGINDATE,FENDDATE,FBORROWAMOUNT,FOVERDAYS,FTODAYS", string.Join(",", result.Columns));
            // FYSQ006 is repaid, FYSQ007 cancelled, FYSQ003 not audited, FYSQ004 no borrowing
            Assert.Equal(Sorted("FYSQ001/办公费:900.00,1,0", "FYSQ001/差旅费:1500.00,1,0", "LSJK002/招待费:250.00,0,2", "LSJK001/办公费:1200.00,51,0"), Sorted(Bills(result)));
            // The bill order itself is fixed; Sorted above only settles the order of FYSQ001's two
            // entries.
            Assert.Equal(new[] { "FYSQ001", "FYSQ001", "LSJK002", "LSJK001" }, Column(result, "FBILLNO"));
            Assert.Equal(new object[] { "总部", "财务部", "张三", "人民币", "费用申请单", "张三" }, new[] { "FEXPENSEORG", "FEXPENSEDEPT", "FCONTACTUNIT", "FCURRENCY", "FBILLTYPEID", "FPROPOSERID" }.Select(k => result.Rows[0][k]));
            // 3850 = 900 + 1500 + 250 + 1200, the four outstanding amounts.
            Assert.Equal(3850m, result.Totals["FBORROWAMOUNT"]);
        }

        [Fact]
        public void DueDateAndFilterBranches()
        {
            // only what is due by the warn date, without the days still to run
            Assert.Equal(new[] { "FYSQ001", "FYSQ001", "LSJK001" }, Column(Warn(""","Unbecomedue":false"""), "FBILLNO"));
            // affiliation widens org 1 to org 2 (FYSQ002); org 3 (FYSQ005) is not permitted to user 1
            Assert.Equal(new[] { "FYSQ002", "FYSQ001", "FYSQ001", "LSJK002", "LSJK001" },
                Column(Warn(""","WarnDate":"2024-05-31","Unbecomedue":false,"Affiliation":{"Id":1,"Number":"AF01","Name":"财务关系"}"""), "FBILLNO"));
            Assert.Empty(Warn(""","EXPENSEORGID":"3","Affiliation":{"Id":1,"Number":"AF01","Name":"财务关系"}""").Rows);
            // The contact range starts at 李四, so FYSQ001, whose contact is 张三, drops and only the
            // LSJK bills stay.
            Assert.Equal(new[] { "LSJK002", "LSJK001" }, Column(Warn(""","CONTACTUNITTYPE":"BD_Empinfo","CONTACTUNITFrom":{"Id":102,"Number":"E002","Name":"李四"}"""), "FBILLNO"));
            Assert.Equal(new[] { "FYSQ001", "FYSQ001" }, Column(Warn(""","CONTACTUNITTo":{"Id":101,"Number":"E001","Name":"张三"}"""), "FBILLNO"));
            Assert.Empty(Warn(""","CONTACTUNITTYPE":"BD_Supplier" """).Rows);
            // This report reads its currency from CurrencyID, not Currency. JPY leaves nothing,
            // and 人民币 keeps all four rows.
            Assert.Empty(Warn(""","CurrencyID":{"Id":3,"Number":"JPY","Name":"日元"}""").Rows);
            Assert.Equal(4, Warn(""","CurrencyID":{"Id":1,"Number":"PRE001","Name":"人民币"}""").Rows.Count);
            // Expense-item bounds apply per entry, so a bound at 差旅费 keeps FYSQ001's travel entry
            // and drops the office entry of the same bill.
            Assert.Equal(new[] { "FYSQ001/差旅费:1500.00,1,0" }, Bills(Warn(""","EXPIDTo":{"Id":301,"Number":"EX01","Name":"差旅费"}""")));
            Assert.Equal(new[] { "LSJK002" }, Column(Warn(""","EXPIDFrom":{"Id":303,"Number":"EX03","Name":"招待费"}"""), "FBILLNO"));
            // filterString compares output columns, so FOVERDAYS > 10 keeps only LSJK001 at 51
            // days.
            Assert.Equal(new[] { "LSJK001" }, Column(Warn("", ""","filterString":"FOVERDAYS > 10" """), "FBILLNO"));
            // The amounts sort as numbers. A descending text sort would put 900.00 first and
            // 1500.00 near the end.
            Assert.Equal(new[] { "1500.00", "1200.00", "900.00", "250.00" }, Column(Warn("", ""","sortString":"FBORROWAMOUNT DESC" """), "FBORROWAMOUNT"));
        }
    }
}
