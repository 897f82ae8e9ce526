/*
 * Static helpers for report code, all stateless. Four getters read a filter settings object:
 * base-data fields come back as empty text or 0 when the property holds no DynamicObject, and
 * dates come back as yyyy-MM-dd text. GetOrgsName turns a comma-separated string of organization
 * ids into the names of those organizations, each in square brackets, in the user's locale. The
 * temporary-table methods go through IDBService: names are created first, used by queries such as
 * GetCurrencyCount, then passed back for deletion.
 */
using System;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.App.Core;
using System.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.FIN.ER.App.Report
{
    public class CommonFunctionReport
    {
        /// <summary>
        /// 从过滤器设置对象中获取基础资料编码字段
        /// </summary>
        /// <param name="filterObject"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static string GetBaseDataNumber(DynamicObject filterObject, string propertyName)
        {
            string result = string.Empty;
            // The "as" cast yields null when the property is missing a value or holds a
            // non-DynamicObject, so the empty default is returned.
            DynamicObject dy = filterObject[propertyName] as DynamicObject;
            if (dy != null)
            {
                result = dy["Number"].ToString();
            }
            return result;
        }

        /// <summary>
        /// 从过滤器设置对象中获取基础资料名称
        /// </summary>
        /// <param name="filterObject"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static string GetBaseDataName(DynamicObject filterObject, string propertyName)
        {
            string result = string.Empty;
            DynamicObject dy = filterObject[propertyName] as DynamicObject;
            if (dy != null)
            {
                result = dy["Name"].ToString();
            }
            return result;
        }

        /// <summary>
        /// 从过滤器设置对象中获取基础资料Id
        /// </summary>
        /// <param name="filterObject"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static long GetBaseDataId(DynamicObject filterObject, string propertyName)
        {
            long result = 0;
            DynamicObject dy = filterObject[propertyName] as DynamicObject;
            if (dy != null)
            {
                // Convert.ToInt64 accepts the Id whether it is stored as int, long or numeric
                // text.
                result = Convert.ToInt64(dy["Id"]);
            }
            return result;
        }

        /// <summary>
        /// 从过滤器设置对象中获取日期
        /// </summary>
        /// <param name="filterObject"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static string GetDate(DynamicObject filterObject, string propertyName)
        {
            string result = string.Empty;
            object obj = filterObject[propertyName];
            // Whitespace-only values are treated like null, because Convert.ToDateTime would throw
            // on them.
            if (obj != null && !String.IsNullOrWhiteSpace(obj.ToString()))
            {
                result = Convert.ToDateTime(obj).ToString("yyyy-MM-dd");
            }
            return result;
        }

        /// <summary>
        /// 根据组织id集获取组织名称
        /// </summary>
        /// <param name="orgs">组织id集（如：1,2,3）</param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public static string GetOrgsName(string orgs, Context ct)
        {
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(orgs))
            {
                return string.Empty;
            }
            // Only entries that parse as long are kept before they are spliced into the SQL IN
            // list, e.g. "1, x,3" becomes "1,3". If no entry survives, the method returns before
            // building a query.
            string safeOrgs = string.Join(",", orgs.Split(',').Select(s => s.Trim()).Where(s => { long id; return long.TryParse(s, out id); }));
            if (safeOrgs.Length == 0)
            {
                return string.Empty;
            }
            string result = string.Empty;
            // Yields " FORGID in (1,3) AND <LCID>=FLOCALEID", so only the name row in the current
            // user's language matches each organization.
            string fitler = string.Format(" {0} in ({1}) AND {2}={3}", "FORGID", safeOrgs, ct.UserLocale.LCID.ToString(), "FLOCALEID");
            DynamicObjectCollection dycs = CommonFunction.QueryNameAndNumber(ct, "ORG_Organizations", fitler);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(dycs))
            {
                return string.Empty;
            }
            foreach (DynamicObject dy in dycs)
            {
                // Names are concatenated in the order the query returns them, e.g. two rows give
                // "[Org A][Org B]" with no separator.
                result += string.Format("[{0}]", dy["FNAME"]);
            }
            return result;
        }

        /// <summary>
        /// 创建临时表名集合
        /// </summary>
        /// <param name="count">临时表的数量</param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static string[] CreateTemporaryTableNames(int count, Context context)
        {
            IDBService svc = BOS.App.ServiceHelper.GetService<IDBService>();
            // Returns count names reserved for this context. Keep them so the same array can later
            // be passed to DeleteTemporaryTableNames.
            return svc.CreateTemporaryTableName(context, count);
        }

        /// <summary>
        /// 删除临时表
        /// </summary>
        /// <param name="temptableNames">多个临时表的名子</param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool DeleteTemporaryTableNames(string[] temptableNames, Context context)
        {
            IDBService svc = BOS.App.ServiceHelper.GetService<IDBService>();
            return svc.DeleteTemporaryTableName(context, temptableNames);
        }

        /// <summary>
        /// 获得某个临时表中资金币别的数量
        /// </summary>
        /// <param name="temptableName"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static int GetCurrencyCount(string temptableName, Context context)
        {
            StringBuilder sqlBuilder = new StringBuilder();
            // The table name is inserted into the SQL text unquoted, so it should be a name
            // produced by CreateTemporaryTableNames.
            sqlBuilder.AppendFormat(@" SELECT FCURRENCYFORNAME   FROM  {0}", temptableName);
            // Grouping returns one row per distinct FCURRENCYFORNAME value, so the row count is
            // the number of distinct currencies. All NULL names together count as one group.
            sqlBuilder.Append(@"  GROUP BY FCURRENCYFORNAME ");
            sqlBuilder.Append(@"     ");
            DynamicObjectCollection results = DBUtils.ExecuteDynamicObject(context, sqlBuilder.ToString());
            int count = 0;
            // A null result set counts as zero currencies.
            if (results != null)
            {
                count = results.Count;
            }
            return count;
        }


    }
}
