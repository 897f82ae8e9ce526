// Stand-in of Kingdee BOS: context, locale, resources, dynamic objects and utilities, written from the plug-ins' calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Kingdee.BOS
{
    public class Context
    {
        public long UserId { get; set; }
        public UserLocaleInfo UserLocale { get; set; } = new UserLocaleInfo();
        public OrganizationInfo CurrentOrganizationInfo { get; set; }
    }

    public class UserLocaleInfo
    {
        public int LCID { get; set; } = 2052;
    }

    public class OrganizationInfo
    {
        public long ID { get; set; }
    }

    public class LocaleValue
    {
        public LocaleValue(string value, int lcid)
        {
            Value = value;
            LCID = lcid;
        }

        public string Value { get; }
        public int LCID { get; }

        public override string ToString()
        {
            return Value;
        }
    }

    public enum SqlStorageType
    {
        SqlDecimal, Sqldecimal, SqlDatetime, Sqldatetime, SqlInt, SqlNumeric
    }

    public enum SubSystemType
    {
        FIN, FI, GL
    }
}

namespace Kingdee.BOS.Resource
{
    public static class ResManager
    {
        /// <summary>
        /// Returns text unchanged and ignores id and args, whereas Kingdee BOS looks the text up by
        /// id in the user's language.
        /// </summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args)
        {
            return text;
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>
    /// Accepts any name, matched case-insensitively, and an unknown name reads as null; the
    /// platform's DynamicObject is built on a declared DynamicObjectType.
    /// </summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public ICollection<string> Keys
        {
            get { return values.Keys; }
        }

        public object this[string name]
        {
            get { return values.TryGetValue(name, out object value) ? value : null; }
            set { values[name] = value; }
        }
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
    }
}

namespace Kingdee.BOS.Util
{
    public static class ObjectUtils
    {
        public static bool IsNullOrEmpty(object value)
        {
            return value == null || (value is string text && text.Length == 0);
        }

        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            if (value is string text)
            {
                return string.IsNullOrWhiteSpace(text);
            }
            if (value is ICollection collection)
            {
                return collection.Count == 0;
            }
            return value == null;
        }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string JoinFilterString(string filter1, string filter2, string op)
        {
            if (string.IsNullOrWhiteSpace(filter1)) return filter2;
            if (string.IsNullOrWhiteSpace(filter2)) return filter1;
            return string.Format("({0}) {1} ({2})", filter1, op, filter2);
        }

        public static bool IsNullOrEmptyOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }

    public static class DateTimeFormatUtils
    {
        public static bool IsValidDate(DateTime date)
        {
            return date > new DateTime(1753, 1, 1) && date < new DateTime(9999, 12, 31);
        }
    }
}
