/*
 * Runs the reimbursement-and-payment report over orgs 1 and 2 from 2023 to 2025. Per cost org,
 * contact unit, currency and expense item, it checks the payment parts and their subtotal, the
 * reimbursement parts and their subtotal, and the balance between them. The first test traces the
 * arithmetic behind each subtotal and the totals; the second switches filter members, column
 * selection and sort keys one at a time. Its filter keys carry an F prefix, as in FEXPENSEORGID,
 * FCurrency and FAffiliation.
 */
using System.Linq;
using MySqlConnector;
using ReportHost;
using Xunit;

namespace ER.Report.Tests
{
    public class ReimbAndPayTests : ReportTestBase
    {
        private static ReportResult ReimbAndPay(string more, string request = "")
        {
            return Run("ReimbAndPayServiceRpt", """{"FStartDate":"2023-01-01","FEndDate":"2025-12-31","FEXPENSEORGID":"1,2" """ + more + "}", request);
        }

        /// <summary>org/contact/expense item: payment subtotal, reimbursement subtotal, balance</summary>
        private static string[] Balances(ReportResult result)
        {
            // FTurnOverAmount is the payment subtotal less the reimbursement subtotal, e.g.
            // 5200.00 - 1050.00 = 4150.00 for 张三's travel.
            return result.Rows.Select(r => r["FCOSTORGID"] + "/" + r["FTOCONTACTUNIT"] + "/" + r["FEXPENSEITEMID"] + ":" + r["FPayAmtForTotal"] + "," + r["FReimbAmtForTotal"] + "," + r["FTurnOverAmount"]).ToArray();
        }

        [Fact]
        public void SumsPaymentsAgainstReimbursements()
        {
            ReportResult result = ReimbAndPay("");

            Assert.Equal("[总部][华南分公司]", result.Titles[0].Value);
            Assert.Equal("FCOSTORGID,FTOCONTACTUNIT,FCURRENCYID,FEXPENSEITEMID,FPayAmtForHisBorrow,FPayAmtForRequest,FPayAmtForReimb,FPayAmtForOffset,FRefundAmount,FPayAmtForTotal,FReimburseAmount,FReimbForOffset,FReimbAmtForTotal,FTurnOverAmount", string.Join(",", result.Columns));
            Assert.Equal(new[] { "华南分公司/差旅服务公司/差旅费:20000,9500,10500", "华南分公司/差旅服务公司/招待费:0,2000,-2000", "总部/张三/办公费:70.00,450.00,-380.00", "总部/张三/差旅费:5200.00,1050.00,4150.00", "总部/李四/办公费:2000.00,800.00,1200.00", "总部/王五/招待费:850.00,0.00,850.00" }, Balances(result));
            // 张三's travel: request borrow paid 5000, reimbursement paid 700, refund 500; 张三's office: paid through a pay apply 100, offset 30
            string[] keys = { "FPayAmtForHisBorrow", "FPayAmtForRequest", "FPayAmtForReimb", "FPayAmtForOffset", "FRefundAmount", "FReimburseAmount", "FReimbForOffset" };
            // FPayAmtForTotal adds the historical-borrow, request and reimbursement payments, then
            // subtracts offset and refund: 0 + 5000 + 700 - 0 - 500 = 5200.
            Assert.Equal(new[] { 0m, 5000m, 700m, 0m, 500m, 1050m, 0m }, keys.Select(k => Amount(result.Rows[3], k)));
            // For 张三's office, 100 paid less the 30 offset = 70. FReimbAmtForTotal is the 480
            // reimbursed less the 30 offset = 450.
            Assert.Equal(new[] { 0m, 0m, 100m, 30m, 0m, 480m, 30m }, keys.Select(k => Amount(result.Rows[2], k)));
            // 李四's historical borrow paid by PAY005 (its own amount not counted twice); 王五's has no pay bill, his request is paid through a pay apply
            Assert.Equal(2000m, Amount(result.Rows[4], "FPayAmtForHisBorrow"));
            // 王五's 850.00 payment subtotal is 250 historical borrow plus 600 request.
            Assert.Equal(new[] { 250m, 600m }, new[] { "FPayAmtForHisBorrow", "FPayAmtForRequest" }.Select(k => Amount(result.Rows[5], k)));
            Assert.Equal("日元", result.Rows[0]["FCURRENCYID"]);
            // The totals follow the same rules: 2250 + 25600 + 800 - 30 - 500 = 28120, 13830 - 30
            // = 13800, and 28120 - 13800 = 14320.
            Assert.Equal(new[] { 2250m, 25600m, 800m, 30m, 500m, 28120m, 13830m, 30m, 13800m, 14320m },
                new[] { "FPayAmtForHisBorrow", "FPayAmtForRequest", "FPayAmtForReimb", "FPayAmtForOffset", "FRefundAmount", "FPayAmtForTotal", "FReimburseAmount", "FReimbForOffset", "FReimbAmtForTotal", "FTurnOverAmount" }.Select(k => result.Totals[k]));
        }

        [Fact]
        public void FiltersTotalsAndSorting()
        {
            // The first quarter of 2024 drops 王五's row and changes 张三's amounts. His travel
            // payments read 5700.00, 500 more than over the full range.
            Assert.Equal(new[] { "华南分公司/差旅服务公司/差旅费:20000,9500,10500", "华南分公司/差旅服务公司/招待费:0,2000,-2000", "总部/张三/办公费:0.00,150.00,-150.00", "总部/张三/差旅费:5700.00,1000.00,4700.00", "总部/李四/办公费:2000.00,0.00,2000.00" },
                Balances(ReimbAndPay(""","FStartDate":"2024-01-01","FEndDate":"2024-03-31" """)));
            Assert.Equal(4, ReimbAndPay(""","FEXPENSEORGID":"1" """).Rows.Count);
            // Affiliation 1 widens org 1 to the six rows of orgs 1 and 2; with org 3 it yields
            // nothing.
            Assert.Equal(6, ReimbAndPay(""","FEXPENSEORGID":"1","FAffiliation":{"Id":1,"Number":"AF01","Name":"财务关系"}""").Rows.Count);
            Assert.Empty(ReimbAndPay(""","FEXPENSEORGID":"3","FAffiliation":{"Id":1,"Number":"AF01","Name":"财务关系"}""").Rows);
            Assert.Equal(2, ReimbAndPay(""","FCONTACTUNITTYPE":"BD_Supplier" """).Rows.Count);
            Assert.Equal(new[] { "总部/李四/办公费:2000.00,800.00,1200.00", "总部/王五/招待费:850.00,0.00,850.00" }, Balances(ReimbAndPay(""","FCONTACTUNITFrom":{"Id":102,"Number":"E002","Name":"李四"},"FCONTACTUNITTo":{"Id":103,"Number":"E003","Name":"王五"}""")));
            Assert.Equal(new[] { "华南分公司/差旅服务公司/招待费:0,2000,-2000", "总部/王五/招待费:850.00,0.00,850.00" }, Balances(ReimbAndPay(""","FEXPIDFrom":{"Id":303,"Number":"EX03","Name":"招待费"}""")));
            // An expense-item upper bound at 办公费 keeps the 办公费 and 差旅费 rows, four in all.
            Assert.Equal(4, ReimbAndPay(""","FEXPIDTo":{"Id":302,"Number":"EX02","Name":"办公费"}""").Rows.Count);
            Assert.Equal(2, ReimbAndPay(""","FCurrency":{"Id":3,"Number":"JPY","Name":"日元"}""").Rows.Count);

            // totals only for the columns shown
            ReportResult narrow = ReimbAndPay("", ""","columns":["FCOSTORGID","FTOCONTACTUNIT","FPayAmtForTotal","FTurnOverAmount"]""");
            // Totals cover only the amount columns that were requested; FCOSTORGID and
            // FTOCONTACTUNIT carry none.
            Assert.Equal(new[] { "FPayAmtForTotal", "FTurnOverAmount" }, narrow.Totals.Keys);

            // Sorting uses the displayed names, not the ids in the filters: ids 103, 102, 101 and
            // 201 in descending order would put 差旅服务公司 first.
            Assert.Equal(new[] { "王五", "李四", "张三", "张三", "差旅服务公司", "差旅服务公司" }, Column(ReimbAndPay("", ""","sortString":"FTOCONTACTUNIT DESC" """), "FTOCONTACTUNIT"));
            // Expense items likewise sort by name; by id, 招待费 303 would be followed by 办公费 302.
            Assert.Equal(new[] { "招待费", "招待费", "差旅费", "差旅费", "办公费", "办公费" }, Column(ReimbAndPay("", ""","sortString":"FEXPENSEITEMID DESC" """), "FEXPENSEITEMID"));
            Assert.Equal(new[] { "日元", "日元" }, Column(ReimbAndPay("", ""","sortString":"FCURRENCYID DESC,FCOSTORGID" """), "FCURRENCYID").Take(2));
            Assert.Equal("总部", ReimbAndPay("", ""","sortString":"FCOSTORGID DESC" """).Rows[0]["FCOSTORGID"]);
            // Payment subtotals sort as numbers, and the supplier's 0 for 招待费 comes last. In
            // ascending order of the balance, -2000 leads.
            Assert.Equal(new[] { "20000", "5200.00", "2000.00", "850.00", "70.00", "0" }, Column(ReimbAndPay("", ""","sortString":"FPayAmtForTotal DESC" """), "FPayAmtForTotal"));
            Assert.Equal("-2000", Column(ReimbAndPay("", ""","sortString":"FTurnOverAmount" """), "FTurnOverAmount")[0]);

            // A failing filterString must leave the TMP% table count unchanged.
            long tempTables = TempTables();
            Assert.Throws<MySqlException>(() => ReimbAndPay("", ""","filterString":"FNoSuchField = 1" """));
            Assert.Equal(tempTables, TempTables());
        }
    }
}
