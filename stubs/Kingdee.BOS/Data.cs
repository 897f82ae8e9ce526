// Stand-in of Kingdee BOS data access: runs the plug-ins' KSQL on MariaDB (MySqlConnector) after a small translation.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Transactions;
using Kingdee.BOS.Orm.DataEntity;
using MySqlConnector;

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        public const string DefaultConnectionString = "Server=127.0.0.1;Port=3307;Database=er_report;User ID=er;Password=er";

        public static string ConnectionString
        {
            get { return Environment.GetEnvironmentVariable("ER_REPORT_DB") ?? DefaultConnectionString; }
        }

        /// <summary>
        /// Opens a new MariaDB connection for each statement and runs it after KsqlTranslator, so
        /// no connection or transaction is shared; Kingdee BOS runs KSQL on the account's SQL
        /// Server or Oracle database.
        /// </summary>
        public static int Execute(Context ctx, string sql)
        {
            using (MySqlConnection connection = Open())
            using (MySqlCommand command = new MySqlCommand(KsqlTranslator.Translate(sql), connection))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Ignores paramList and timeout, unlike Kingdee BOS, which binds the parameters and
        /// applies the time limit.
        /// </summary>
        public static int ExecuteWithTime(Context ctx, string sql, IEnumerable<object> paramList, int timeout)
        {
            return Execute(ctx, sql);
        }

        /// <summary>
        /// Ignores batchSize and runs the statements one at a time.
        /// </summary>
        public static void ExecuteBatch(Context ctx, List<string> sqlList, int batchSize)
        {
            foreach (string sql in sqlList)
            {
                Execute(ctx, sql);
            }
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql)
        {
            DynamicObjectCollection rows = new DynamicObjectCollection();
            using (MySqlConnection connection = Open())
            using (MySqlCommand command = new MySqlCommand(KsqlTranslator.Translate(sql), connection))
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    DynamicObject row = new DynamicObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static string CreateSessionTemplateTable(Context ctx, string tableName, string columnsDml)
        {
            string name = tableName + "_" + Guid.NewGuid().ToString("N").Substring(0, 16);
            Execute(ctx, "CREATE TABLE " + name + " " + columnsDml);
            SessionScope.Register(name);
            return name;
        }

        public static void DropSessionTemplateTable(Context ctx, string tableName)
        {
            Execute(ctx, "DROP TABLE IF EXISTS " + tableName);
        }

        public static void CreateSessionTemplateTableIndex(Context ctx, string indexSql)
        {
            Execute(ctx, indexSql);
        }

        private static MySqlConnection Open()
        {
            MySqlConnection connection = new MySqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }
    }

    /// <summary>Drops at its end the session tables created inside it.</summary>
    public class SessionScope : IDisposable
    {
        private static readonly AsyncLocal<SessionScope> current = new AsyncLocal<SessionScope>();
        private readonly SessionScope parent;
        private readonly List<string> tables = new List<string>();

        public SessionScope()
        {
            parent = current.Value;
            current.Value = this;
        }

        internal static void Register(string tableName)
        {
            current.Value?.tables.Add(tableName);
        }

        public void Dispose()
        {
            current.Value = parent;
            foreach (string table in tables)
            {
                DBUtils.DropSessionTemplateTable(null, table);
            }
        }
    }

    /// <summary>Each statement commits on its own here; the scope only marks where the plug-in wants one.</summary>
    public class KDTransactionScope : IDisposable
    {
        public KDTransactionScope(TransactionScopeOption option)
        {
        }

        public void Complete()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>KSQL (close to T-SQL) to MariaDB; string literals are never touched.</summary>
    public static class KsqlTranslator
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static string Translate(string sql)
        {
            string trimmed = sql.TrimStart();
            if (trimmed.StartsWith("/*dialect*/", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring("/*dialect*/".Length);
            }
            sql = Regex.Replace(sql, @"\{ts\s*'([^']*)'\}", "CAST('$1' AS DATETIME)", Options);
            List<string> literals = new List<string>();
            sql = Regex.Replace(sql, @"'(?:[^']|'')*'", m =>
            {
                literals.Add(m.Value);
                return "\u0001" + (literals.Count - 1) + "\u0002";
            });
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", Options);
            sql = RewriteCalls(sql, "DATEADD", a => a.Count == 3 ? string.Format("DATE_ADD({0}, INTERVAL {1} {2})", a[2], a[1], a[0]) : null);
            sql = RewriteCalls(sql, "DATEDIFF", a => a.Count == 3 ? string.Format("DATEDIFF({0}, {1})", a[2], a[1]) : null);
            sql = RewriteCalls(sql, "CONVERT", a => a.Count == 2 && a[0].Trim().Equals("DATETIME", StringComparison.OrdinalIgnoreCase) ? string.Format("CAST({0} AS DATETIME)", a[1]) : null);
            sql = RewriteCalls(sql, "TO_DATE", a => string.Format("CAST({0} AS DATETIME)", a[0]));
            sql = Regex.Replace(sql, @"MERGE\s+INTO\s+(\S+)\s+(\w+)\s+USING\s*(\(.*\))\s*(\w+)\s+ON\s+(.*?)\s+WHEN\s+MATCHED\s+THEN\s+UPDATE\s+SET\s", "UPDATE $1 $2 JOIN $3 $4 ON $5 SET ", Options);
            Match into = Regex.Match(sql, @"\binto\s+([\w#]+)\s+from\b", Options);
            if (Regex.IsMatch(sql, @"^\s*select\b", Options) && into.Success)
            {
                sql = "CREATE TABLE " + into.Groups[1].Value + " AS " + sql.Substring(0, into.Index) + "from" + sql.Substring(into.Index + into.Length);
            }
            sql = Regex.Replace(sql, @"\b(\d+)([A-Za-z_])", "$1 $2");
            return Regex.Replace(sql, "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
        }

        private static string RewriteCalls(string sql, string name, Func<List<string>, string> build)
        {
            Regex call = new Regex(@"\b" + name + @"\s*\(", Options);
            StringBuilder result = new StringBuilder();
            int pos = 0;
            Match m;
            while ((m = call.Match(sql, pos)).Success)
            {
                int open = m.Index + m.Length - 1;
                int close = FindClose(sql, open);
                List<string> args = SplitArgs(sql.Substring(open + 1, close - open - 1)).Select(a => RewriteCalls(a, name, build)).ToList();
                result.Append(sql, pos, m.Index - pos);
                result.Append(build(args) ?? sql.Substring(m.Index, m.Length) + string.Join(",", args) + ")");
                pos = close + 1;
            }
            return result.Append(sql, pos, sql.Length - pos).ToString();
        }

        private static int FindClose(string sql, int open)
        {
            int depth = 0;
            for (int i = open; i < sql.Length; i++)
            {
                if (sql[i] == '(') depth++;
                else if (sql[i] == ')' && --depth == 0) return i;
            }
            throw new ArgumentException("Unbalanced parentheses in SQL: " + sql);
        }

        private static List<string> SplitArgs(string text)
        {
            List<string> args = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
                else if (text[i] == ',' && depth == 0)
                {
                    args.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            args.Add(text.Substring(start).Trim());
            return args;
        }
    }
}
