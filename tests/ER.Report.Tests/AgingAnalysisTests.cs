/*
 * Runs the aging-analysis report through the shared host with a base filter of orgs 1 and 2, aging
 * date 2024-06-30, one row per bill and analysis type 1. It checks titles, column order, each
 * bill's balance spread over the aging columns, and the totals. Each test adds filter members to
 * that base JSON, or passes request members such as filterString, and compares rows as strings
 * built by Aged. Sorted is used where the report's own order leaves ties.
 */
using System.Linq;
using MySqlConnector;
using ReportHost;
using Xunit;

namespace ER.Report.Tests
{
    public class AgingAnalysisTests : ReportTestBase
    {
        private static ReportResult Aging(string more, string request = "")
        {
            // The closing brace is appended after more, so more must be empty or begin with a
            // comma. When more repeats a key such as AgingDate or ByBill, the tests expect the
            // later value to take effect.
            return Run("AgingAnalysisService", """{"EXPENSEORGID":"1,2","AgingDate":"2024-06-30","ByBill":true,"FAnalysisType":1""" + more + "}", request);
        }

        /// <summary>bill no: balance | the balance in each aging column (1 = the first section)</summary>
        private static string[] Aged(ReportResult result, int sections = 4)
        {
            // Aged reads the aging columns from FBALANCE1AMT upward, while the report lists them
            // from the highest number down. A column with no amount prints as nothing between its
            // commas: in FYSQ002:20000|,20000,, only section 2 holds the balance.
            return result.Rows.Select(r => r["FBILLNO"] + ":" + r["FBALANCEAMT"] + "|" + string.Join(",", Enumerable.Range(1, sections).Select(i => r["FBALANCE" + i + "AMT"]))).ToArray();
        }

        [Fact]
        public void AgesEachBillsUnpaidBalance()
        {
            ReportResult result = Aging("");

            Assert.Equal(new[] { "[总部][华南分公司]", "", "06/30/2024" }, result.Titles.Select(t => t.Value));
            Assert.Equal("FCOSTORGID,FTOCONTACTUNIT,FCURRENCYID,FBILLTYPEID,FBILLNO,FORGID,FDEPTID,FSTAFFID,FDATE,FENDDATE,FREALPAYDATE,FBALANCEAMT,FBALANCE4AMT,FBALANCE3AMT,FBALANCE2AMT,FBALANCE1AMT", string.Join(",", result.Columns));
            // PAY001 (5000) of FYSQ001 less the 1000 written off before the aging date; LSJK002 (250) less 100; FYSQ008 paid through a pay apply
            Assert.Equal(Sorted("FYSQ002:20000|,20000,,", "FYSQ001:4000.00|,,4000.00,", "LSJK001:2000.00|,,,2000.00", "FYSQ008:600.00|600.00,,,", "LSJK002:150.00|,,150.00,"), Sorted(Aged(result)));
            Assert.Equal(new object[] { "总部", "王五", "人民币", "费用申请单", "华南分公司", "销售部", "王五" }, new[] { "FCOSTORGID", "FTOCONTACTUNIT", "FCURRENCYID", "FBILLTYPEID", "FORGID", "FDEPTID", "FSTAFFID" }.Select(k => result.Rows.Single(r => (string)r["FBILLNO"] == "FYSQ008")[k]));
            // Each total sums its column over the five bills: 20000 + 4000 + 2000 + 600 + 150 =
            // 26750 for the balance, and section 3 is FYSQ001's 4000 plus LSJK002's 150 = 4150.
            Assert.Equal(new[] { 26750m, 600m, 20000m, 4150m, 2000m }, new[] { "FBALANCEAMT", "FBALANCE1AMT", "FBALANCE2AMT", "FBALANCE3AMT", "FBALANCE4AMT" }.Select(k => result.Totals[k]));
        }

        [Fact]
        public void SectionsAnalysisTypesAndFilters()
        {
            // the write-off of 2024-08-01 counts from then on
            Assert.Equal(3500.00m, Aging(""","AgingDate":"2024-08-31" """).Rows[1]["FBALANCEAMT"]);

            // With ByBill false the bill columns drop and the rows merge per contact unit. 王五's
            // 750.00 is FYSQ008's 600 in section 1 plus LSJK002's 150 in section 3, and the two
            // stay apart in their columns.
            ReportResult byGroup = Aging(""","ByBill":false""");
            Assert.Equal("FCOSTORGID,FTOCONTACTUNIT,FCURRENCYID,FBALANCEAMT,FBALANCE4AMT,FBALANCE3AMT,FBALANCE2AMT,FBALANCE1AMT", string.Join(",", byGroup.Columns));
            Assert.Equal(new[] { "差旅服务公司:20000", "张三:4000.00", "李四:2000.00", "王五:750.00" }, byGroup.Rows.Select(r => r["FTOCONTACTUNIT"] + ":" + r["FBALANCEAMT"]));
            Assert.Equal(new object[] { 150.00m, 600.00m }, new[] { "FBALANCE3AMT", "FBALANCE1AMT" }.Select(k => byGroup.Rows[3][k]));

            // Two custom sections replace the default four. Days 45 bounds the first section, and
            // the second, with Days 0, takes the rest, so only FYSQ008 stays in section 1. Columns
            // still run from the highest section down, while the totals list FBALANCE1AMT before
            // FBALANCE2AMT.
            ReportResult custom = Aging(""","EntAgingGrpSetting":[{"Section":"0-45天","Days":45},{"Section":"45天以上","Days":0}]""");
            Assert.Equal(new[] { "FBALANCEAMT", "FBALANCE2AMT", "FBALANCE1AMT" }, custom.Columns.Skip(11));
            Assert.Equal(Sorted("FYSQ002:20000|,20000", "FYSQ001:4000.00|,4000.00", "LSJK001:2000.00|,2000.00", "FYSQ008:600.00|600.00,", "LSJK002:150.00|,150.00"), Sorted(Aged(custom, 2)));
            Assert.Equal(new[] { "FBALANCEAMT", "FBALANCE1AMT", "FBALANCE2AMT" }, custom.Totals.Keys);

            // by the real payment date: FYSQ001 paid 2024-03-06 is over 90 days
            Assert.Equal(Sorted("FYSQ002:20000|,,,20000", "FYSQ001:4000.00|,,,4000.00", "LSJK001:2000.00|,,,2000.00", "FYSQ008:600.00|600.00,,,", "LSJK002:150.00|,,,150.00"), Sorted(Aged(Aging(""","FAnalysisType":2"""))));

            // The space before each closing quote run keeps the raw string from ending in four
            // quote characters, which C# does not accept after a three-quote opening. Org 3 alone
            // yields only FYSQ005.
            Assert.Equal(new[] { "FYSQ005" }, Column(Aging(""","EXPENSEORGID":"3" """), "FBILLNO"));
            Assert.Equal(Sorted("FYSQ002", "FYSQ001", "LSJK001", "FYSQ008", "LSJK002"), Sorted(Column(Aging(""","EXPENSEORGID":"1","Affiliation":{"Id":1,"Number":"AF01","Name":"财务关系"}"""), "FBILLNO")));
            Assert.Empty(Aging(""","EXPENSEORGID":"3","Affiliation":{"Id":1,"Number":"AF01","Name":"财务关系"}""").Rows);
            // Contact type, contact range and currency each narrow the bill set on top of the org
            // filter.
            Assert.Equal(new[] { "FYSQ002" }, Column(Aging(""","CONTACTUNITTYPE":"BD_Supplier" """), "FBILLNO"));
            Assert.Equal(Sorted("LSJK001", "FYSQ008", "LSJK002"), Sorted(Column(Aging(""","CONTACTUNITFrom":{"Id":102,"Number":"E002","Name":"李四"},"CONTACTUNITTo":{"Id":103,"Number":"E003","Name":"王五"}"""), "FBILLNO")));
            Assert.Equal(new[] { "FYSQ002" }, Column(Aging(""","Currency":{"Id":3,"Number":"JPY","Name":"日元"}"""), "FBILLNO"));
            // The second argument goes into the request rather than the filter. Its filterString
            // is a condition over the report's output columns, such as FTOCONTACTUNIT.
            Assert.Equal(new[] { "LSJK001" }, Column(Aging("", ""","filterString":"FTOCONTACTUNIT = '李四'" """), "FBILLNO"));
            // An unknown field in filterString makes MySQL throw. Counting the TMP% tables before
            // and after checks that the failing run still drops the temporary tables it made.
            long tempTables = TempTables();
            Assert.Throws<MySqlException>(() => Aging("", ""","filterString":"FNoSuchField = 1" """));
            Assert.Equal(tempTables, TempTables());
        }
    }
}
