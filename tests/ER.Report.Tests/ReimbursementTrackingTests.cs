/*
 * Runs the reimbursement-tracking report for org 1 over 2024 to 2025, either by department
 * (BorrowSource 1) or by payment (BorrowSource 2). It checks each row's submitted, borrowed, paid,
 * offset and unpaid amounts. By payment, pay bills add rows and amounts, and the department column
 * disappears. The second test switches filter members one at a time.
 */
using System.Linq;
using ReportHost;
using Xunit;

namespace ER.Report.Tests
{
    public class ReimbursementTrackingTests : ReportTestBase
    {
        private static ReportResult TraceReimb(string more, string source = "1")
        {
            // The JSON is built with escaped quotes instead of a raw string. more must begin with
            // a comma, and no request members can be passed.
            return Run("TraceReimbService", "{\"BorrowSource\":\"" + source + "\",\"StartDate\":\"2024-01-01\",\"EndDate\":\"2025-12-31\",\"EXPENSEORGID\":\"1\"" + more + "}");
        }

        /// <summary>contact/expense item: submitted, borrow, paid, offset, unpaid</summary>
        private static string[] Amounts(ReportResult result)
        {
            // FUNPAIDAMOUNT is submitted less borrowed, paid and offset: 480.00 - 0 - 400.00 -
            // 30.00 = 50.00 for 张三's office. It goes negative when payments exceed the claim.
            return result.Rows.Select(r => r["FCONTACTUNIT"] + "/" + r["FEXPID"] + ":" + string.Join(",", new[] { "FEXPSUBMITAMOUNT", "FBORROWAMOUNT", "FPAYEDAMOUNT", "FOFFSETAMOUNT", "FUNPAIDAMOUNT" }.Select(k => r[k]))).ToArray();
        }

        [Fact]
        public void TracksReimbursementsByDepartmentAndByPayment()
        {
            ReportResult byDepartment = TraceReimb("");

            Assert.Equal("FCOSTORGID,FCOSTDEPTID,FPRODUCTID,FCONTACTUNIT,FEXPID,FCURRENCYID,FEXPSUBMITAMOUNT,FBORROWAMOUNT,FPAYEDAMOUNT,FOFFSETAMOUNT,FUNPAIDAMOUNT", string.Join(",", byDepartment.Columns));
            // 张三's two travel rows stay apart because they differ in department or product, as the
            // next assertions show.
            Assert.Equal(Sorted("张三/差旅费:1000.00,300.00,700.00,0.00,0.00", "张三/差旅费:50.00,0.00,50.00,0.00,0.00", "张三/办公费:480.00,0.00,400.00,30.00,50.00", "李四/办公费:800.00,0.00,0.00,0.00,800.00"), Sorted(Amounts(byDepartment)));
            Assert.Equal(new[] { "差旅费", "差旅费", "办公费", "办公费" }, Column(byDepartment, "FEXPID"));
            Assert.Equal(Sorted("销售一组/产品甲", "财务部/", "财务部/", "销售部/"), Sorted(byDepartment.Rows.Select(r => r["FCOSTDEPTID"] + "/" + r["FPRODUCTID"]).ToArray()));
            Assert.Equal(new object[] { "总部", "人民币" }, new[] { "FCOSTORGID", "FCURRENCYID" }.Select(k => byDepartment.Rows[0][k]));
            // The totals follow the same rule: 2330 - 300 - 1150 - 30 = 850.
            Assert.Equal(new[] { 2330m, 300m, 1150m, 30m, 850m }, new[] { "FEXPSUBMITAMOUNT", "FBORROWAMOUNT", "FPAYEDAMOUNT", "FOFFSETAMOUNT", "FUNPAIDAMOUNT" }.Select(k => byDepartment.Totals[k]));

            ReportResult byPayment = TraceReimb("", "2");
            Assert.DoesNotContain("FCOSTDEPTID", byPayment.Columns);
            // pay bills add to the reimbursements: PAY001's borrow and PAY002's payment to 张三's travel, PAY004's to his office, PAY006's borrow for 王五
            Assert.Equal(Sorted("张三/差旅费:50.00,5000.00,750.00,0.00,-5700.00", "张三/差旅费:1000.00,300.00,700.00,0.00,0.00", "张三/办公费:480.00,0.00,500.00,30.00,-50.00", "李四/办公费:800.00,0.00,0.00,0.00,800.00", "王五/招待费:0.00,600.00,0.00,0.00,-600.00"), Sorted(Amounts(byPayment)));
            // By payment, 张三's 50.00 travel row becomes 50 - 5000 - 750 = -5700, and the totals
            // become 2330 - 5900 - 1950 - 30 = -5550.
            Assert.Equal(new[] { 2330m, 5900m, 1950m, 30m, -5550m }, new[] { "FEXPSUBMITAMOUNT", "FBORROWAMOUNT", "FPAYEDAMOUNT", "FOFFSETAMOUNT", "FUNPAIDAMOUNT" }.Select(k => byPayment.Totals[k]));
        }

        [Fact]
        public void TraceFiltersEachNarrowTheRows()
        {
            Assert.Equal(new[] { "张三/差旅费:1000.00,300.00,700.00,0.00,0.00", "张三/办公费:480.00,0.00,400.00,30.00,50.00" }, Amounts(TraceReimb(""","EndDate":"2024-12-31" """)));
            // Org 2's amounts come back without decimals, and the string comparison depends on
            // that form: 9500, not 9500.00.
            Assert.Equal(new[] { "差旅服务公司/差旅费:9500,0,9500,0,0", "差旅服务公司/招待费:2000,0,2000,0,0" }, Amounts(TraceReimb(""","EXPENSEORGID":"2" """)));
            // affiliation adds org 2, not org 3 which user 1 may not see
            Assert.Equal(6, TraceReimb(""","Affiliation":{"Id":1,"Number":"AF01","Name":"财务关系"}""").Rows.Count);
            // org 3's affiliation holds no org user 1 may see
            Assert.Empty(TraceReimb(""","EXPENSEORGID":"3","Affiliation":{"Id":1,"Number":"AF01","Name":"财务关系"}""").Rows);
            // No contact in org 1 is of type BD_Supplier, so that filter leaves nothing.
            Assert.Empty(TraceReimb(""","CONTACTUNITTYPE":"BD_Supplier" """).Rows);
            Assert.Equal(new[] { "李四/办公费:800.00,0.00,0.00,0.00,800.00" }, Amounts(TraceReimb(""","CONTACTUNITFrom":{"Id":102,"Number":"E002","Name":"李四"}""")));
            // The contact upper bound at 张三 keeps his three rows and drops 李四's.
            Assert.Equal(3, TraceReimb(""","CONTACTUNITTo":{"Id":101,"Number":"E001","Name":"张三"}""").Rows.Count);
            Assert.Empty(TraceReimb(""","Currency":{"Id":3,"Number":"JPY","Name":"日元"}""").Rows);
            Assert.Equal(new[] { "张三/办公费:480.00,0.00,400.00,30.00,50.00", "李四/办公费:800.00,0.00,0.00,0.00,800.00" }, Amounts(TraceReimb(""","EXPIDFrom":{"Id":302,"Number":"EX02","Name":"办公费"}""")));
            Assert.Equal(2, TraceReimb(""","EXPIDTo":{"Id":301,"Number":"EX01","Name":"差旅费"}""").Rows.Count);
            // The lower department bound at 销售部 keeps the 销售部 and 销售一组 rows and drops both 财务部
            // rows.
            Assert.Equal(Sorted("销售部", "销售一组"), Sorted(Column(TraceReimb(""","EXPENSEDEPTIDFrom":{"Id":12,"Number":"D02","Name":"销售部"}"""), "FCOSTDEPTID")));
            Assert.Equal(new[] { "财务部", "财务部" }, Column(TraceReimb(""","EXPENSEDEPTIDTo":{"Id":11,"Number":"D01","Name":"财务部"}"""), "FCOSTDEPTID"));
            // Equal From and To bounds on a product keep only that product, and rows with no
            // product drop.
            Assert.Equal(new[] { "产品甲" }, Column(TraceReimb(""","PRODUCTIDFrom":{"Id":401,"Number":"P01","Name":"产品甲"},"PRODUCTIDTo":{"Id":401,"Number":"P01","Name":"产品甲"}"""), "FPRODUCTID"));
        }
    }
}
