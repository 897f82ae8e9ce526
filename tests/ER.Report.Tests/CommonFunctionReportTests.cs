/*
 * Calls the shared report helpers directly with a context for user 1 in org 1. They read base-data
 * members and dates out of a filter object, build org titles, and name, count and delete temporary
 * tables.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.FIN.ER.App.Report;
using Xunit;

namespace ER.Report.Tests
{
    public class CommonFunctionReportTests : ReportTestBase
    {
        private static readonly Context ctx = new Context { UserId = 1, CurrentOrganizationInfo = new OrganizationInfo { ID = 1 } };

        [Fact]
        public void FilterReadersTakeBaseDataAndDates()
        {
            // Base data is a nested DynamicObject with Id, Number and Name, stored under the
            // filter key.
            DynamicObject currency = new DynamicObject();
            currency["Id"] = 3L;
            currency["Number"] = "JPY";
            currency["Name"] = "日元";
            DynamicObject filter = new DynamicObject();
            filter["Currency"] = currency;
            filter["StartDate"] = new DateTime(2024, 3, 5, 10, 30, 0);

            Assert.Equal("JPY", CommonFunctionReport.GetBaseDataNumber(filter, "Currency"));
            Assert.Equal("日元", CommonFunctionReport.GetBaseDataName(filter, "Currency"));
            Assert.Equal(3L, CommonFunctionReport.GetBaseDataId(filter, "Currency"));
            Assert.Equal("2024-03-05", CommonFunctionReport.GetDate(filter, "StartDate"));
            // A key the filter lacks gives an empty string or 0 rather than an exception. GetDate
            // above returns only yyyy-MM-dd and drops the 10:30 time.
            Assert.Equal(string.Empty, CommonFunctionReport.GetBaseDataNumber(filter, "Affiliation"));
            Assert.Equal(string.Empty, CommonFunctionReport.GetBaseDataName(filter, "Affiliation"));
            Assert.Equal(0L, CommonFunctionReport.GetBaseDataId(filter, "Affiliation"));
            Assert.Equal(string.Empty, CommonFunctionReport.GetDate(filter, "EndDate"));
        }

        [Fact]
        public void OrgNamesSkipWhatIsNotAnId()
        {
            Assert.Equal("[总部][华南分公司]", CommonFunctionReport.GetOrgsName("1,2", ctx));
            // Each comma-separated part that is not a number is skipped, so "1, x;DROP" yields
            // only 总部, and an id with no org, such as 9, adds nothing.
            Assert.Equal("[总部]", CommonFunctionReport.GetOrgsName("1, x;DROP", ctx));
            Assert.Equal(string.Empty, CommonFunctionReport.GetOrgsName("x", ctx));
            Assert.Equal(string.Empty, CommonFunctionReport.GetOrgsName("9", ctx));
        }

        [Fact]
        public void TemporaryTablesAreNamedCountedAndDeleted()
        {
            // Only names are returned; the test creates the table itself before using it.
            string[] names = CommonFunctionReport.CreateTemporaryTableNames(2, ctx);
            Assert.Equal(2, names.Length);
            Assert.NotEqual(names[0], names[1]);
            DBUtils.Execute(ctx, "CREATE TABLE " + names[0] + " (FCURRENCYFORNAME VARCHAR(20))");
            DBUtils.Execute(ctx, "INSERT INTO " + names[0] + " VALUES ('人民币'),('日元'),('人民币')");

            // Three rows hold two distinct currency names, so the count is 2.
            Assert.Equal(2, CommonFunctionReport.GetCurrencyCount(names[0], ctx));
            Assert.True(CommonFunctionReport.DeleteTemporaryTableNames(names, ctx));
            // After deletion the table no longer exists, so querying it throws.
            Assert.ThrowsAny<Exception>(() => CommonFunctionReport.GetCurrencyCount(names[0], ctx));
        }
    }
}
