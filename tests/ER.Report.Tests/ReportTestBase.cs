using System;
using System.IO;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using MySqlConnector;
using ReportHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ER.Report.Tests
{
    /// <summary>Loads seed.sql once, then runs reports through the example host as Kingdee BOS joins them.</summary>
    public abstract class ReportTestBase
    {
        /// <summary>
        /// Lazy runs seed.sql once per test run, whichever test class starts first. The data is
        /// never reset, so tests must only read it.
        /// </summary>
        private static readonly Lazy<bool> seeded = new Lazy<bool>(() =>
        {
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql")));
            return true;
        });

        protected ReportTestBase()
        {
            // Reading the value forces seeding before any report runs.
            _ = seeded.Value;
        }

        protected static void Sql(string sql)
        {
            using (MySqlConnection connection = new MySqlConnection(DBUtils.ConnectionString))
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                // The whole seed file runs as one command.
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>A request for the example host: the report, user 1 in org 1 (locale 2052), the custom filter and more request members.</summary>
        protected static ReportResult Run(string report, string filter, string more = "")
        {
            // The filter is spliced in as raw JSON text, and `more` must start with a comma.
            return Host.Run("{\"report\":\"" + report + "\",\"context\":{\"user\":1,\"org\":1,\"locale\":2052},\"filter\":" + filter + more + "}");
        }

        protected static string[] Column(ReportResult result, string key)
        {
            // A null or DBNull cell becomes an empty string.
            return result.Rows.Select(r => Convert.ToString(r[key])).ToArray();
        }

        /// <summary>Rows in ordinal order, where the report's own order leaves ties</summary>
        protected static string[] Sorted(params string[] items)
        {
            // Ordinal comparison keeps the expected order the same under any culture.
            return items.OrderBy(i => i, StringComparer.Ordinal).ToArray();
        }

        /// <summary>The temporary tables in the database, which a failed report must not leave behind</summary>
        protected static long TempTables()
        {
            // Only tables in the current schema whose names start with TMP are counted.
            return Convert.ToInt64(DBUtils.ExecuteDynamicObject(null, "SELECT COUNT(*) AS FCOUNT FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name LIKE 'TMP%'")[0]["FCOUNT"]);
        }

        protected static decimal Amount(DynamicObject row, string key)
        {
            return Convert.ToDecimal(row[key]);
        }
    }
}
