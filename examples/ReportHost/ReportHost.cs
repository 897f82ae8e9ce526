// The host's part for one report run, as Kingdee BOS does it: make the plug-in, initialize it, take headers and titles,
// build the report into a temporary table, read its rows by FIDENTITYID, round the amounts, sum the totals,
// and, for a chosen row, open the plug-in's detail report with the parent's filter and that row.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;

namespace ReportHost
{
    /// <summary>
    /// Everything one report run yields, read by Print: Titles as key and value pairs, Columns as
    /// the field keys printed in order, Rows after rounding, Totals per summary field, and Detail,
    /// which stays null unless a row was drilled.
    /// </summary>
    public class ReportResult
    {
        public List<KeyValuePair<string, string>> Titles = new List<KeyValuePair<string, string>>();
        public List<string> Columns = new List<string>();
        public List<DynamicObject> Rows = new List<DynamicObject>();
        public Dictionary<string, decimal> Totals = new Dictionary<string, decimal>();
        public ReportResult Detail;
    }

    public static class Host
    {
        /// <summary>
        /// Maps a plug-in's DetailReportId to the class name RunReport resolves; ER_EXPENSEDETAIL
        /// is the only entry, so drilling on a report naming any other id throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> detailReports = new Dictionary<string, string> { { "ER_EXPENSEDETAIL", "ExpenseDetailServiceRpt" } };

        /// <summary>
        /// args[0] is the path of the request JSON; the printed text, detail included, goes to
        /// standard output.
        /// </summary>
        public static void Main(string[] args)
        {
            Console.Write(Print(Run(File.ReadAllText(args[0]))));
        }

        /// <summary>
        /// Reads context, filter, report and the optional filterString, sortString, columns and
        /// drillRow, runs the main report, then runs its detail report when drillRow is present. A
        /// missing required property makes GetProperty throw KeyNotFoundException.
        /// </summary>
        public static ReportResult Run(string requestJson)
        {
            JsonElement request = JsonDocument.Parse(requestJson).RootElement;
            JsonElement context = request.GetProperty("context");
            Context ctx = new Context
            {
                UserId = context.GetProperty("user").GetInt64(),
                UserLocale = new UserLocaleInfo { LCID = context.GetProperty("locale").GetInt32() },
                CurrentOrganizationInfo = new OrganizationInfo { ID = context.GetProperty("org").GetInt64() }
            };
            FilterParameter parameter = new FilterParameter
            {
                CustomFilter = (DynamicObject)ToValue(request.GetProperty("filter")),
                FilterString = Text(request, "filterString"),
                SortString = Text(request, "sortString")
            };
            string report = request.GetProperty("report").GetString();
            RptParams rptParams = new RptParams { FilterParameter = parameter };
            JsonElement columns;
            // Without columns the header leaves are printed; with them, only the given keys, in
            // the given order.
            List<string> given = request.TryGetProperty("columns", out columns) ? columns.EnumerateArray().Select(c => c.GetString()).ToList() : null;
            SysReportBaseService plugin;
            ReportResult result = RunReport(ctx, report, rptParams, given, out plugin);
            JsonElement drillRow;
            if (request.TryGetProperty("drillRow", out drillRow))
            {
                // drillRow counts from 1, so 1 picks Rows[0]; 0, or a number past the row count,
                // throws ArgumentOutOfRangeException.
                DynamicObject parentRow = result.Rows[drillRow.GetInt32() - 1];
                // Keys reach the detail plug-in lowercased, so column FEXPENSEORGID arrives as
                // fexpenseorgid, carrying its already rounded value.
                Dictionary<string, object> row = parentRow.Keys.ToDictionary(k => k.ToLowerInvariant(), k => parentRow[k]);
                // A new FilterParameter that shares the parent's CustomFilter object, so setting
                // its ColumnInfo in RunReport leaves the parent's untouched.
                RptParams detailParams = new RptParams { FilterParameter = new FilterParameter { CustomFilter = parameter.CustomFilter } };
                detailParams.CustomParams[KeyConst.PARENTREPORTFILTER_KEY] = parameter;
                detailParams.CustomParams[KeyConst.PARENTREPORTCURRENTROW_KEY] = row;
                // plugin still holds the main report here and is replaced by the detail plug-in
                // through the out argument; the detail run always prints its own header leaves.
                result.Detail = RunReport(ctx, detailReports[plugin.ReportProperty.DetailReportId], detailParams, null, out plugin);
            }
            return result;
        }

        /// <summary>
        /// Order matters: Context and BusinessInfo go in before Initialize, ColumnInfo is set
        /// before titles and the build so the plug-in sees the chosen columns, and rounding comes
        /// before totals so the totals add rounded amounts.
        /// </summary>
        private static ReportResult RunReport(Context ctx, string report, RptParams rptParams, List<string> columns, out SysReportBaseService plugin)
        {
            // Resolves report inside the Kingdee.K3.FIN.ER.App.Report namespace of the assembly
            // holding CommonFunctionReport; an unknown name throws TypeLoadException, and a class
            // not derived from SysReportBaseService fails the cast.
            Type type = typeof(Kingdee.K3.FIN.ER.App.Report.CommonFunctionReport).Assembly.GetType("Kingdee.K3.FIN.ER.App.Report." + report, true);
            plugin = (SysReportBaseService)Activator.CreateInstance(type);
            plugin.Context = ctx;
            plugin.BusinessInfo = new BusinessInfo(report);
            plugin.Initialize();
            ReportResult result = new ReportResult();
            List<string> leafs = Leafs(plugin.GetReportHeaders(rptParams)).ToList();
            result.Columns = columns ?? leafs;
            rptParams.FilterParameter.ColumnInfo = result.Columns.Select(c => new ColumnField { Key = c }).ToList();
            result.Titles = plugin.GetReportTitles(rptParams).Titles;
            IDBService dbService = ServiceHelper.GetService<IDBService>();
            string tableName = dbService.CreateTemporaryTableName(ctx);
            try
            {
                // The plug-in fills the table itself and must give it the FIDENTITYID column that
                // the read orders by.
                plugin.BuilderReportSqlAndTempTable(rptParams, tableName);
                result.Rows = DBUtils.ExecuteDynamicObject(ctx, "SELECT * FROM " + tableName + " ORDER BY FIDENTITYID");
            }
            finally
            {
                // Runs in finally, so a failing build or read still releases the name; by then the
                // rows are already in memory.
                dbService.DeleteTemporaryTableName(ctx, new[] { tableName });
            }
            foreach (DynamicObject row in result.Rows)
            {
                // Each control field pairs an amount column with a column holding its decimal
                // places, read per row: 2.345 with 2 places becomes 2.35, and -2.5 with null
                // places (taken as 0) becomes -3, since midpoints round away from zero.
                foreach (DecimalControlField field in plugin.ReportProperty.DecimalControlFieldList)
                {
                    if (row[field.ByDecimalControlFieldName] != null)
                    {
                        row[field.ByDecimalControlFieldName] = Math.Round(Convert.ToDecimal(row[field.ByDecimalControlFieldName]), Convert.ToInt32(row[field.DecimalControlFieldName] ?? 0), MidpointRounding.AwayFromZero);
                    }
                }
            }
            foreach (SummaryField field in plugin.GetSummaryColumnInfo(rptParams))
            {
                // Null cells count as 0, so a column of 1.5, null and 2 totals 3.5.
                result.Totals[field.Key] = result.Rows.Sum(r => Convert.ToDecimal(r[field.Key] ?? 0m));
            }
            return result;
        }

        /// <summary>
        /// Writes the titles, a tab-separated header line, one tab-separated line per row and a
        /// Total line per summary field, then prints the detail in the same way by recursion.
        /// </summary>
        public static string Print(ReportResult result)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> title in result.Titles)
            {
                text.AppendLine(title.Key + ": " + title.Value);
            }
            text.AppendLine(string.Join("\t", result.Columns));
            foreach (DynamicObject row in result.Rows)
            {
                text.AppendLine(string.Join("\t", result.Columns.Select(c => Format(row[c]))));
            }
            foreach (KeyValuePair<string, decimal> total in result.Totals)
            {
                text.AppendLine("Total " + total.Key + ": " + Format(total.Value));
            }
            if (result.Detail != null)
            {
                text.AppendLine("--- detail ---").Append(Print(result.Detail));
            }
            return text.ToString();
        }

        /// <summary>
        /// Depth-first and left to right: a header with children is replaced by its descendants'
        /// leaves, so a group over A and B followed by C gives A, B, C.
        /// </summary>
        private static IEnumerable<string> Leafs(ListHeader header)
        {
            return header.GetChilds().SelectMany(h => h.GetChildCount() == 0 ? new[] { h.FieldName } : Leafs(h));
        }

        private static string Format(object value)
        {
            // A date with no time part prints as yyyy-MM-dd. Any other value uses the invariant
            // culture, so 1234.5m prints as 1234.5 under every locale and null prints as an empty
            // string.
            if (value is DateTime date) return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss");
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing property gives null, as does JSON null; any other value that is not a string
        /// makes GetString throw InvalidOperationException.
        /// </summary>
        private static string Text(JsonElement element, string name)
        {
            JsonElement value;
            return element.TryGetProperty(name, out value) ? value.GetString() : null;
        }

        /// <summary>Filter values: plain values, base data as {Id, Number, Name} (with Key_Id beside), lists as collections.</summary>
        private static object ToValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    DynamicObject obj = new DynamicObject();
                    foreach (JsonProperty property in value.EnumerateObject())
                    {
                        obj[property.Name] = ToValue(property.Value);
                        if (property.Value.ValueKind == JsonValueKind.Object)
                        {
                            // Runs after the recursive call, so the nested value is already a
                            // DynamicObject: {"FOrg":{"Id":5}} sets FOrg and also FOrg_Id to 5.
                            obj[property.Name + "_Id"] = ((DynamicObject)obj[property.Name])["Id"];
                        }
                    }
                    return obj;
                case JsonValueKind.Array:
                    DynamicObjectCollection list = new DynamicObjectCollection();
                    // Each element is cast to DynamicObject, so an array of numbers or strings
                    // throws InvalidCastException; JSON null elements become null entries.
                    list.AddRange(value.EnumerateArray().Select(v => (DynamicObject)ToValue(v)));
                    return list;
                case JsonValueKind.Number:
                    // An integer that fits in a long stays a long, and any other number becomes a
                    // decimal: 3 gives 3L, 3.5 gives 3.5m.
                    return value.TryGetInt64(out long number) ? (object)number : value.GetDecimal();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.String:
                    return value.GetString();
                default:
                    return null;
            }
        }
    }
}
