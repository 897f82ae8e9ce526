/*
 * Carries the conditions ExpenseSummaryService turns into SQL. Blank number or contact-type
 * strings set no limit. FExpenseOrgIds null sets no organization limit, while an empty list writes
 * IN (0). FAffiliationId 0 skips widening by affiliation, and FDateTo covers its whole day.
 * FIsHaveExpTransfer adds transfer lines, and FIsIncludeUnAduitDate lifts the status C condition.
 */
using System;
using System.Collections.Generic;

namespace Kingdee.K3.FIN.ER.App.Core.Rpt
{
    /// <summary>
    /// 费用汇总表、费用明细表查询条件
    /// </summary>
    public class QueryExpenseSummaryParams
    {
        public List<long> FExpenseOrgIds { get; set; }
        public long FAffiliationId { get; set; }
        public DateTime FDateFrom { get; set; }
        public DateTime FDateTo { get; set; }
        public string FContactUnitType { get; set; }
        public string FContactUnitNumberFrom { get; set; }
        public string FContactUnitNumberTo { get; set; }
        /// <summary>
        /// 币别，-1为全部
        /// </summary>
        public long FCurrencyId { get; set; }
        public string FCostDeptNumberFrom { get; set; }
        public string FCostDeptNumberTo { get; set; }
        public string FCostProductNumberFrom { get; set; }
        public string FCostProductNumberTo { get; set; }
        public string FExpenseItemNumberFrom { get; set; }
        public string FExpenseItemNumberTo { get; set; }
        public bool FIsHaveExpTransfer { get; set; }
        public bool FIsIncludeUnAduitDate { get; set; }
        public bool FIsolationDepartment { get; set; }
        public string HighGradeFilter { get; set; }
    }
}
