/*
 * Thin helpers over platform services for finance reports: temporary tables, base-data lookups and
 * permission organizations. A temporary table follows a fixed order: GetTempTableName reserves a
 * name from IDBService, CreateTempTable runs DDL that the caller writes around that name, and
 * DropTempTable hands the names back to IDBService for deletion. The other two helpers each make
 * one service or query call and return its result as it comes.
 */
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.FIN.App.Core
{
    /// <summary>
    /// 财务公共函数
    /// </summary>
    public static class CommonFunction
    {
        /// <summary>
        /// 获取临时表名
        /// </summary>
        public static string GetTempTableName(Context ctx)
        {
            return ServiceHelper.GetService<IDBService>().CreateTemporaryTableName(ctx);
        }

        /// <summary>
        /// 按建表语句创建临时表
        /// </summary>
        public static void CreateTempTable(Context ctx, string createTableSql)
        {
            DBUtils.Execute(ctx, createTableSql);
        }

        /// <summary>
        /// 删除临时表
        /// </summary>
        public static void DropTempTable(Context ctx, string tableName, bool immediate)
        {
            // Wraps the one name in an array, so both overloads release names the same way.
            DropTempTable(ctx, new string[] { tableName }, immediate);
        }

        /// <summary>
        /// 删除多个临时表
        /// </summary>
        public static void DropTempTable(Context ctx, string[] tableNames, bool immediate)
        {
            ServiceHelper.GetService<IDBService>().DeleteTemporaryTableName(ctx, tableNames);
        }

        /// <summary>
        /// 按过滤条件查询基础资料的编码和名称
        /// </summary>
        public static DynamicObjectCollection QueryNameAndNumber(Context ctx, string formId, string filter)
        {
            // Selects only FNUMBER and FNAME of formId's object, with filter given as a clause
            // written in field keys rather than table columns.
            QueryBuilderParemeter para = new QueryBuilderParemeter()
            {
                FormId = formId,
                SelectItems = new List<SelectorItemInfo>() { new SelectorItemInfo("FNUMBER"), new SelectorItemInfo("FNAME") },
                FilterClauseWihtKey = filter
            };
            return new QueryService().GetDynamicObjectCollection(ctx, para, null);
        }

        /// <summary>
        /// 获取当前用户有权限的组织
        /// </summary>
        public static List<long> GetPermissionOrgIdList(Context ctx, string formId, string permissionItemId)
        {
            // Gives the ids of the organizations where the context's user holds permissionItemId
            // on formId; ExpenseSummaryService keeps only these ids after widening by affiliation.
            return ServiceHelper.GetService<IPermissionService>().GetPermissionOrg(ctx, formId, permissionItemId);
        }
    }
}
