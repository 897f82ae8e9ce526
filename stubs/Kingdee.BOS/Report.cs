// Stand-in of Kingdee BOS: the report plug-in base class and the report metadata types, written from the plug-ins' calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;

namespace Kingdee.BOS.Core
{
    public static class KeyConst
    {
        public const string PARENTREPORTFILTER_KEY = "ParentReportFilter";
        public const string PARENTREPORTCURRENTROW_KEY = "ParentReportCurrentRow";
    }
}

namespace Kingdee.BOS.Core.Enums
{
    public class BOSEnums
    {
        public enum Enu_SummaryType
        {
            SUM
        }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public class BusinessInfo
    {
        private readonly FormMetadata form;

        public BusinessInfo(string formId)
        {
            form = new FormMetadata { Id = formId };
        }

        public FormMetadata GetForm()
        {
            return form;
        }
    }

    public class FormMetadata
    {
        public string Id { get; set; }
    }

    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}

namespace Kingdee.BOS.Core.CommonFilter
{
    public class FilterParameter
    {
        public Orm.DataEntity.DynamicObject CustomFilter { get; set; }
        public string FilterString { get; set; }
        public string SortString { get; set; }
        public List<ColumnField> ColumnInfo { get; set; } = new List<ColumnField>();
    }

    public class ColumnField
    {
        public string Key { get; set; }
        public bool Visible { get; set; } = true;
    }
}

namespace Kingdee.BOS.Core.List
{
    public class ListHeader
    {
        private readonly List<ListHeader> childs = new List<ListHeader>();

        public string FieldName { get; set; }
        public LocaleValue Caption { get; set; }
        public SqlStorageType ColType { get; set; }
        public int ColIndex { get; set; }
        public int Width { get; set; }

        public ListHeader AddChild()
        {
            ListHeader child = new ListHeader();
            childs.Add(child);
            return child;
        }

        public ListHeader AddChild(string fieldName, LocaleValue caption)
        {
            ListHeader child = AddChild();
            child.FieldName = fieldName;
            child.Caption = caption;
            return child;
        }

        /// <summary>
        /// The visible argument is ignored in this stub, so the new column is never hidden, unlike
        /// Kingdee BOS, where this flag sets whether the column is shown.
        /// </summary>
        public ListHeader AddChild(string fieldName, LocaleValue caption, SqlStorageType colType, bool visible)
        {
            ListHeader child = AddChild(fieldName, caption);
            child.ColType = colType;
            return child;
        }

        public List<ListHeader> GetChilds()
        {
            return childs;
        }

        public int GetChildCount()
        {
            return childs.Count;
        }
    }
}

namespace Kingdee.BOS.Core.Report
{
    public enum ReportType
    {
        REPORTTYPE_NORMAL
    }

    public interface IRptParams
    {
        FilterParameter FilterParameter { get; }
        Dictionary<string, object> CustomParams { get; }
    }

    public class RptParams : IRptParams
    {
        public FilterParameter FilterParameter { get; set; } = new FilterParameter();
        public Dictionary<string, object> CustomParams { get; set; } = new Dictionary<string, object>();
    }

    public class ReportHeader : ListHeader
    {
    }

    public class ReportTitles
    {
        public List<KeyValuePair<string, string>> Titles { get; } = new List<KeyValuePair<string, string>>();

        public void AddTitle(string key, string value)
        {
            Titles.Add(new KeyValuePair<string, string>(key, value));
        }
    }

    public class SummaryField
    {
        /// <summary>
        /// This stub drops the summary type and keeps only the key, unlike Kingdee BOS, which keeps
        /// the type with the summary field.
        /// </summary>
        public SummaryField(string key, Enums.BOSEnums.Enu_SummaryType summaryType)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public class DecimalControlField
    {
        public DecimalControlField(string decimalControlFieldName, string byDecimalControlFieldName)
        {
            DecimalControlFieldName = decimalControlFieldName;
            ByDecimalControlFieldName = byDecimalControlFieldName;
        }

        public string DecimalControlFieldName { get; }
        public string ByDecimalControlFieldName { get; }
    }

    public class ReportProperty
    {
        public ReportType ReportType { get; set; }
        public bool IsUIDesignerColumns { get; set; }
        public bool IsGroupSummary { get; set; }
        public string BillKeyFieldName { get; set; }
        public string FormIdFieldName { get; set; }
        public string DetailReportId { get; set; }
        public ReportType DetailReportType { get; set; }
        public List<DecimalControlField> DecimalControlFieldList { get; set; } = new List<DecimalControlField>();
    }
}

namespace Kingdee.BOS.Contracts.Report
{
    public abstract class SysReportBaseService
    {
        public Context Context { get; set; }
        public BusinessInfo BusinessInfo { get; set; }
        public ReportProperty ReportProperty { get; set; } = new ReportProperty();
        public string KSQL_SEQ { get; set; } = "ROW_NUMBER() OVER(ORDER BY {0}) FIDENTITYID ";

        public virtual void Initialize()
        {
        }

        public virtual ReportHeader GetReportHeaders(IRptParams filter)
        {
            return new ReportHeader();
        }

        public virtual ReportTitles GetReportTitles(IRptParams filter)
        {
            return new ReportTitles();
        }

        public virtual void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
        }

        public virtual List<SummaryField> GetSummaryColumnInfo(IRptParams filter)
        {
            return new List<SummaryField>();
        }
    }
}
