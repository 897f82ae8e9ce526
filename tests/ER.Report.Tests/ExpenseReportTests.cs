/*
 * Runs the expense summary and detail reports over orgs 1 and 2 for 2024. It checks grouping,
 * amounts, totals, drill-down, each filter member, affiliation widening, department isolation,
 * column selection, sorting and filterString handling. Summary builds the filter and Groups
 * reduces each row to org, department and expense item with the applied amount, so most assertions
 * compare whole row sets in the report's own order. Detail runs pass the filter as a literal
 * string instead.
 */
using System.Linq;
using MySqlConnector;
using ReportHost;
using Xunit;

namespace ER.Report.Tests
{
    public class ExpenseReportTests : ReportTestBase
    {
        private static ReportResult Summary(string more, string request = "")
        {
            // The space after the date keeps the raw string from ending in a quote run. more must
            // start with a comma when it is not empty.
            return Run("ExpenseSummaryServiceRpt", """{"EXPENSEORGID":"1,2","DateFrom":"2024-01-01","DateTo":"2024-12-31" """ + more + "}", request);
        }

        /// <summary>org/department/expense item: applied expense amount, per row</summary>
        private static string[] Groups(ReportResult result)
        {
            return result.Rows.Select(r => r["FExpenseOrg"] + "/" + r["FCostDeptName"] + "/" + r["FExpName"] + ":" + r["FExpenseAmount"]).ToArray();
        }

        [Fact]
        public void SummarySumsAuditedReimbursementsByGroup()
        {
            ReportResult result = Summary("");

            // The first title holds each selected org name in brackets.
            Assert.Equal("[总部][华南分公司]", result.Titles[0].Value);
            Assert.Equal("FExpenseOrg,FCostDeptName,FParentIDName,FCostProduct,FContactUnit,FExpName,FCurrency,FTravelType,FDeductionType,FTaxSubmitAmt,FTaxAmt,FExpenseAmount,FExpSubmitAmount,FExpenseAccrualAmount", string.Join(",", result.Columns));
            Assert.Equal(new[] { "华南分公司/市场部/差旅费:10000", "华南分公司/财务部/招待费:2000", "总部/财务部/办公费:500.00", "总部/销售一组/差旅费:1000.00" }, Groups(result));
            // Row 3 is the only taxed group: 1060.00 submitted with tax is 1000.00 plus 60.00 tax.
            Assert.Equal(new object[] { "销售部", "产品甲", "张三", "人民币", "国内差旅", "可抵扣", 1060.00m, 60.00m, 1000.00m, 1000.00m },
                new[] { "FParentIDName", "FCostProduct", "FContactUnit", "FCurrency", "FTravelType", "FDeductionType", "FTaxSubmitAmt", "FTaxAmt", "FExpSubmitAmount", "FExpenseAccrualAmount" }.Select(k => result.Rows[3][k]));
            Assert.Equal(new object[] { 500.00m, 480.00m }, new[] { "FTaxSubmitAmt", "FExpSubmitAmount" }.Select(k => result.Rows[2][k]));
            // Totals sum each amount column over the four groups. For example, 10000 + 2000 + 500
            // + 1000 = 13500 applied, and 10000 + 2000 + 500 + 1060 = 13560 submitted with tax.
            Assert.Equal(13560m, result.Totals["FTaxSubmitAmt"]);
            Assert.Equal(60m, result.Totals["FTaxAmt"]);
            Assert.Equal(13500m, result.Totals["FExpenseAmount"]);
            Assert.Equal(12980m, result.Totals["FExpSubmitAmount"]);
            Assert.Equal(12980m, result.Totals["FExpenseAccrualAmount"]);
        }

        [Fact]
        public void DetailListsEachBillEntry()
        {
            // Detail lists one row per bill entry, so BXD001 shows twice for its two entries in
            // org 1.
            ReportResult result = Run("ExpenseDetailServiceRpt", """{"EXPENSEORGID":"1","DateFrom":"2024-01-01","DateTo":"2024-12-31"}""");

            Assert.Equal(new[] { "BXD001", "BXD002", "BXD001" }, Column(result, "FBILLNO"));
            // FMonth is the year and month of FDate, here 2024-04 for 2024-04-02.
            Assert.Equal(new object[] { "费用报销单", "办公用品", "2024-04", 3002, "ER_ExpReimbursement", "财务部", "办公费", 300.00m },
                new[] { "FBillTypeID", "FCAUSA", "FMonth", "FID", "FFORMID", "FCostDeptName", "FExpName", "FExpenseAmount" }.Select(k => result.Rows[1][k]));
            Assert.Equal(new System.DateTime(2024, 4, 2), result.Rows[1]["FDate"]);
            // 1500 = 200 + 300 for 办公费, plus 1000 for 差旅费.
            Assert.Equal(1500m, result.Totals["FExpenseAmount"]);
        }

        [Fact]
        public void DrillDownOpensTheEntriesBehindASummaryRow()
        {
            // drillRow counts from 1, so 3 opens the third summary row, 总部/财务部/办公费 at 500.00,
            // which is Rows[2].
            ReportResult result = Summary("", ""","drillRow":3""");

            Assert.Equal(new[] { "BXD001", "BXD002" }, Column(result.Detail, "FBILLNO"));
            // The drill-down splits that row into its entries, 200.00 + 300.00 = 500.00. It keeps
            // the summary's titles and totals its own rows, and 480 matches Rows[2]'s
            // FExpSubmitAmount.
            Assert.Equal(new[] { "200.00", "300.00" }, Column(result.Detail, "FExpenseAmount"));
            Assert.Equal(result.Titles, result.Detail.Titles);
            Assert.Equal(480m, result.Detail.Totals["FExpSubmitAmount"]);
        }

        [Fact]
        public void SummaryFiltersEachNarrowTheRows()
        {
            // Moving DateTo to March drops BXD002's 300.00 office entry of 2024-04-02, leaving
            // 200.00. DateFrom in April keeps only that entry.
            Assert.Equal(new[] { "华南分公司/市场部/差旅费:10000", "华南分公司/财务部/招待费:2000", "总部/财务部/办公费:200.00", "总部/销售一组/差旅费:1000.00" }, Groups(Summary(""","DateTo":"2024-03-31" """)));
            Assert.Equal(new[] { "总部/财务部/办公费:300.00" }, Groups(Summary(""","DateFrom":"2024-04-01" """)));
            Assert.Equal(2, Summary(""","ItemClass":"BD_Supplier" """).Rows.Count);
            Assert.Equal(2, Summary(""","CONTACTUNITFrom":{"Id":201,"Number":"S001","Name":"差旅服务公司"} """).Rows.Count);
            Assert.Equal(new[] { "总部/财务部/办公费:500.00", "总部/销售一组/差旅费:1000.00" }, Groups(Summary(""","CONTACTUNITTo":{"Id":101,"Number":"E001","Name":"张三"} """)));
            Assert.Equal(new[] { "总部/财务部/办公费:500.00", "总部/销售一组/差旅费:1000.00" }, Groups(Summary(""","Currency":{"Id":1,"Number":"PRE001","Name":"人民币"} """)));
            Assert.Equal(new[] { "总部/销售一组/差旅费:1000.00" }, Groups(Summary(""","EXPENSEDEPTIDFrom":{"Id":12,"Number":"D02","Name":"销售部"} """)));
            Assert.Equal(new[] { "华南分公司/市场部/差旅费:10000", "华南分公司/财务部/招待费:2000", "总部/财务部/办公费:500.00" }, Groups(Summary(""","EXPENSEDEPTIDTo":{"Id":11,"Number":"D01","Name":"财务部"} """)));
            Assert.Equal(new[] { "华南分公司/市场部/差旅费:10000" }, Groups(Summary(""","PRODUCTIDFrom":{"Id":402,"Number":"P02","Name":"产品乙"} """)));
            Assert.Equal(new[] { "总部/销售一组/差旅费:1000.00" }, Groups(Summary(""","PRODUCTIDFrom":{"Id":401,"Number":"P01","Name":"产品甲"},"PRODUCTIDTo":{"Id":401,"Number":"P01","Name":"产品甲"} """)));
            Assert.Equal(new[] { "华南分公司/财务部/招待费:2000" }, Groups(Summary(""","EXPIDFrom":{"Id":303,"Number":"EX03","Name":"招待费"} """)));
            Assert.Equal(new[] { "总部/财务部/办公费:500.00" }, Groups(Summary(""","EXPIDFrom":{"Id":302,"Number":"EX02","Name":"办公费"},"EXPIDTo":{"Id":302,"Number":"EX02","Name":"办公费"} """)));
            // Including unaudited bills adds a 总部/销售部 travel group of 400.00.
            Assert.Contains("总部/销售部/差旅费:400.00", Groups(Summary(""","FIsIncludeUnAduitDate":true """)));
            // The expense transfer shows as a +100.00 办公费 row for 华南分公司/市场部 and a -100.00 row for
            // 总部/财务部. The Where drops the 500.00 row.
            Assert.Equal(new[] { "华南分公司/市场部/办公费:100.00", "总部/财务部/办公费:-100.00" }, Groups(Summary(""","IsHaveExpTransfer":true,"EXPIDFrom":{"Id":302,"Number":"EX02","Name":"办公费"},"EXPIDTo":{"Id":302,"Number":"EX02","Name":"办公费"} """)).Where(g => !g.EndsWith("500.00")));
            Assert.Equal(new[] { "华南分公司/市场部/差旅费:10000", "华南分公司/财务部/招待费:2000" }, Groups(Summary("", ""","filterString":"FCurrency = '日元'" """)));
            Assert.Equal(new[] { "华南分公司/财务部/招待费:2000", "总部/财务部/办公费:500.00" }, Groups(Summary("", ""","filterString":"FCostDeptName = '财务部' AND FParentIDName IS NULL" """)));
            // The braces make the literal '{张三}', which matches no contact, so no row is excluded.
            Assert.Equal(4, Summary("", ""","filterString":"FContactUnit <> '{张三}'" """).Rows.Count);
        }

        [Fact]
        public void AffiliationIsolationAndColumns()
        {
            // org 1 widened by affiliation 1 to org 2; org 3 (BXD006) is not permitted to user 1
            ReportResult widened = Run("ExpenseSummaryServiceRpt", """{"EXPENSEORGID":"1","Affiliation":{"Id":1,"Number":"AF01","Name":"财务关系"},"DateFrom":"2024-01-01","DateTo":"2024-12-31"}""");
            // Org 1 widened by affiliation 1 groups exactly as orgs 1 and 2, and the affiliation
            // name fills the second title.
            Assert.Equal(Groups(Summary("")), Groups(widened));
            Assert.Equal("财务关系", widened.Titles[1].Value);

            // with department isolation, D01 is matched within each row's org: org 2's entry charged to org 1's 财务部 (D01) leaves
            Sql("UPDATE T_ER_SYSTEMPARAMETER SET FISOLATIONDEPARTMENT = '1' WHERE FORGID = 1");
            // The seed value is restored in finally, so a failed assertion cannot leave isolation
            // on for later tests in the same database.
            try
            {
                Assert.Equal(new[] { "华南分公司/市场部/差旅费:10000", "总部/财务部/办公费:500.00" }, Groups(Summary(""","EXPENSEDEPTIDFrom":{"Id":11,"Number":"D01","Name":"财务部"},"EXPENSEDEPTIDTo":{"Id":11,"Number":"D01","Name":"财务部"} """)));
            }
            finally
            {
                Sql("UPDATE T_ER_SYSTEMPARAMETER SET FISOLATIONDEPARTMENT = '0' WHERE FORGID = 1");
            }

            // A columns list in the request limits each row to those keys.
            ReportResult narrow = Summary("", ""","columns":["FExpenseOrg","FExpName","FExpenseAmount"]""");
            Assert.DoesNotContain("FCostDeptName", narrow.Rows[0].Keys);
            Assert.DoesNotContain("FContactUnit", narrow.Rows[0].Keys);
            Assert.Equal(new object[] { "华南分公司", "差旅费", 10000m }, new[] { "FExpenseOrg", "FExpName", "FExpenseAmount" }.Select(k => narrow.Rows[0][k]));
        }

        [Fact]
        public void DetailHonoursTheSortAndFilterStrings()
        {
            string filter = """{"EXPENSEORGID":"1,2","DateFrom":"2024-01-01","DateTo":"2024-12-31"}""";
            // sortString works on output columns; in descending bill order BXD003's two entries
            // lead.
            ReportResult detail = Run("ExpenseDetailServiceRpt", filter, ""","sortString":"FBILLNO DESC" """);
            Assert.Equal(new[] { "BXD003", "BXD003", "BXD002", "BXD001", "BXD001" }, Column(detail, "FBILLNO"));

            // The keys apply left to right. The one entry with a parent department (销售一组) leads,
            // then department names descending, then bill numbers ascending within 财务部: BXD001,
            // BXD002, BXD003.
            detail = Run("ExpenseDetailServiceRpt", filter, ""","sortString":"FParentIDName DESC,FCostDeptName DESC,FBILLNO" """);
            Assert.Equal(new[] { "销售一组", "财务部", "财务部", "财务部", "市场部" }, Column(detail, "FCostDeptName"));
            Assert.Equal(new[] { "BXD001", "BXD001", "BXD002", "BXD003", "BXD003" }, Column(detail, "FBILLNO"));

            detail = Run("ExpenseDetailServiceRpt", filter, ""","filterString":"FCostDeptName = '财务部' AND FParentIDName IS NULL" """);
            // The same condition as in the summary test keeps the three 财务部 entries with no parent
            // department, in the report's default order.
            Assert.Equal(new[] { "BXD003", "BXD001", "BXD002" }, Column(detail, "FBILLNO"));

            // A failing filterString must not leave temporary tables behind, so the TMP% count is
            // compared around the throw.
            long tempTables = TempTables();
            Assert.Throws<MySqlException>(() => Run("ExpenseDetailServiceRpt", filter, ""","filterString":"FNoSuchField = 1" """));
            Assert.Equal(tempTables, TempTables());
        }
    }
}
