// Stand-in of Kingdee BOS services: temporary table names, organization affiliation, permissions and the base-data query.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Contracts
{
    public interface IDBService
    {
        string CreateTemporaryTableName(Context ctx);
        string[] CreateTemporaryTableName(Context ctx, int count);
        bool DeleteTemporaryTableName(Context ctx, string[] tableNames);
    }

    public interface IOrganizationService
    {
        List<long> GetOrgsInAffiliation(Context ctx, long orgId, long affiliationId);
    }

    public interface IPermissionService
    {
        List<long> GetPermissionOrg(Context ctx, string formId, string permissionItemId);
    }
}

namespace Kingdee.BOS.App
{
    public static class ServiceHelper
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>
        {
            { typeof(IDBService), new DBService() },
            { typeof(IOrganizationService), new OrganizationService() },
            { typeof(IPermissionService), new PermissionService() },
        };

        public static T GetService<T>()
        {
            return (T)services[typeof(T)];
        }
    }

    internal class DBService : IDBService
    {
        public string CreateTemporaryTableName(Context ctx)
        {
            return "TMP" + Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
        }

        public string[] CreateTemporaryTableName(Context ctx, int count)
        {
            return Enumerable.Range(0, count).Select(i => CreateTemporaryTableName(ctx)).ToArray();
        }

        public bool DeleteTemporaryTableName(Context ctx, string[] tableNames)
        {
            foreach (string tableName in tableNames)
            {
                DBUtils.DropSessionTemplateTable(ctx, tableName);
            }
            return true;
        }
    }

    /// <summary>The org and every org below it in the affiliation (T_ORG_AFFILIATIONRELATION).</summary>
    internal class OrganizationService : IOrganizationService
    {
        public List<long> GetOrgsInAffiliation(Context ctx, long orgId, long affiliationId)
        {
            List<long> orgs = new List<long> { orgId };
            for (int i = 0; i < orgs.Count; i++)
            {
                string sql = string.Format("SELECT FORGID FROM T_ORG_AFFILIATIONRELATION WHERE FAFFILIATIONID = {0} AND FPARENTORGID = {1}", affiliationId, orgs[i]);
                foreach (DynamicObject row in DBUtils.ExecuteDynamicObject(ctx, sql))
                {
                    long child = Convert.ToInt64(row["FORGID"]);
                    if (!orgs.Contains(child)) orgs.Add(child);
                }
            }
            return orgs;
        }
    }

    /// <summary>The orgs granted to the context's user (T_SEC_USERORG).</summary>
    internal class PermissionService : IPermissionService
    {
        /// <summary>
        /// This stub ignores formId and permissionItemId and returns every org granted to the user
        /// in T_SEC_USERORG, whereas Kingdee BOS limits the result to orgs where the user holds
        /// that permission item on that form.
        /// </summary>
        public List<long> GetPermissionOrg(Context ctx, string formId, string permissionItemId)
        {
            string sql = string.Format("SELECT FORGID FROM T_SEC_USERORG WHERE FUSERID = {0}", ctx.UserId);
            return DBUtils.ExecuteDynamicObject(ctx, sql).Select(row => Convert.ToInt64(row["FORGID"])).ToList();
        }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }
        public List<SelectorItemInfo> SelectItems { get; set; }
        public string FilterClauseWihtKey { get; set; }
    }
}

namespace Kingdee.BOS.App.Core.Query
{
    public class QueryService
    {
        // form id -> base table and key; the names come from the table <base>_L in the user's locale
        private static readonly Dictionary<string, string[]> forms = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "ORG_Organizations", new[] { "T_ORG_ORGANIZATIONS", "FORGID" } },
        };

        public DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter para, IEnumerable<object> paramList)
        {
            string[] form = forms[para.FormId];
            string sql = string.Format(
                "SELECT {0} FROM (SELECT M.*, L.FNAME, L.FLOCALEID FROM {1} M LEFT JOIN {1}_L L ON L.{2} = M.{2} AND L.FLOCALEID = {3}) T",
                string.Join(",", para.SelectItems.Select(s => s.Key)), form[0], form[1], ctx.UserLocale.LCID);
            if (!string.IsNullOrWhiteSpace(para.FilterClauseWihtKey))
            {
                sql += " WHERE " + para.FilterClauseWihtKey;
            }
            return DBUtils.ExecuteDynamicObject(ctx, sql + " ORDER BY " + form[1]);
        }
    }
}
