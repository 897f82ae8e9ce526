/*
 * Reads the FORGID row of the expense-reimbursement parameter table and returns a DynamicObject
 * holding a single boolean, FIsolationDepartment.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.FIN.ER.App.Core
{
    /// <summary>
    /// 费用报销公共服务
    /// </summary>
    public class CommonService
    {
        /// <summary>
        /// 获取组织的费用报销系统参数，组织未设置参数时返回null
        /// </summary>
        public DynamicObject GetSystemParameter(Context ctx, long orgId)
        {
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, string.Format("SELECT FISOLATIONDEPARTMENT FROM T_ER_SYSTEMPARAMETER WHERE FORGID = {0}", orgId));
            if (rows.Count == 0)
            {
                return null;
            }
            DynamicObject parameter = new DynamicObject();
            // Only the text 1 gives true, and a null column becomes an empty string, which gives
            // false. When several rows match, only the first is read.
            parameter["FIsolationDepartment"] = Convert.ToString(rows[0]["FISOLATIONDEPARTMENT"]) == "1";
            return parameter;
        }
    }
}
