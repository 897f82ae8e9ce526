/*
 * Builds a loan aging report for borrowing expense requests and historical borrow entries,
 * splitting each open balance into day-range bucket columns. BuilderReportSqlAndTempTable drives
 * the run in a fixed order. InitBalanceDct turns the filter's bucket rows into balanceDct, and a
 * session table is filled with candidate bills. GetBalanceAmountByFilter then rewrites their
 * balances as of the aging date, GetCalculateAgingSql buckets them per bill or per group into a
 * second table, and GetReportSql copies the positive rows into the report table. balanceDct is
 * shared state whose keys name the FBALANCE{key+1}AMT columns in the DDL, insert lists and
 * summaries, so it must be filled before that SQL is built.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.App.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using IDBService = Kingdee.BOS.Contracts.IDBService;

namespace Kingdee.K3.FIN.ER.App.Report
{
    /// <summary>
    /// Aging report data service; when no custom filter is present, the header, title and data
    /// methods fall back to a minimal layout or to the base implementation.
    /// </summary>
    [Description("借款账龄分析表数据源服务插件")]
    public class AgingAnalysisService : SysReportBaseService
    {
        /// <summary>
        /// 供历史借款单和费用申请单共用的临时表创建SQL
        /// </summary>
        const string _ExpenseRequestTempTableDML = @"(
                                                   FID                  int                  not null default 0,
                                                   FFORMID              nvarchar(80)         not null default '',
                                                   FCOSTORGID           nvarchar(255)        not null default '',
                                                   FTOCONTACTUNITTYPE   nvarchar(80)         not null default '',
                                                   FTOCONTACTUNIT       nvarchar(255)        not null default '',
                                                   FCURRENCYID          nvarchar(255)        not null default '',
                                                   FBILLTYPEID          nvarchar(255)        not null default '',
                                                   FBILLNO              nvarchar(80)         not null default '',
                                                   FORGID               nvarchar(255)        not null default '',
                                                   FDEPTID              nvarchar(255)        null default '',
                                                   FSTAFFID             nvarchar(255)        null default '',
                                                   FDATE                datetime             null,
                                                   FENDDATE             datetime             null,
                                                   FBALANCEAMT          decimal(23,10)       not null default 0,
                                                   FREALPAYDATE         datetime             null,
                                                   FPAYBILLNO           nvarchar(60)         not null default '',
                                                   FDIGITS              int                  not null default 0,
                                                   FORDERBY             int                  not null default 0
                                                )";

        /// <summary>
        /// User locale id, passed with every caption so the loaded resource text shows in the
        /// user's language.
        /// </summary>
        protected int LocaleId
        {
            get
            {
                return this.Context.UserLocale.LCID;
            }
        }

        /// <summary>
        /// 高级过滤段
        /// </summary>
        string _highGradeFilterString = string.Empty;

        /// <summary>
        /// 区段值和天数的对应（<值,天数>）
        /// </summary>
        Dictionary<int, int> balanceDct = new Dictionary<int, int>();

        /// <summary>
        /// TAB符
        /// </summary>
        String TAB = "\t";
        /// <summary>
        /// Copy of KSQL_SEQ taken in Initialize. GetReportSql overwrites KSQL_SEQ with a formatted
        /// value, so it formats from this saved copy and a later run does not start from an already
        /// formatted string.
        /// </summary>
        private string ksqlSeq;
        /// <summary>
        /// Current organization id as text, or empty when the context has none; it is the default
        /// cost organization for the where clause and the title.
        /// </summary>
        private string sCurrentOrgID;
        /// <summary>
        /// Turns on group summaries and sets precision bindings. It also names FID and FFORMID as
        /// the key and form columns, which the insert SQL fills for every bill-level row.
        /// </summary>
        public override void Initialize()
        {
            this.ksqlSeq = KSQL_SEQ;
            this.sCurrentOrgID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Context.CurrentOrganizationInfo) ?
                string.Empty : this.Context.CurrentOrganizationInfo.ID.ToString();
            this.ReportProperty.IsGroupSummary = true;
            this.ControlPricePrecision();
            this.ReportProperty.BillKeyFieldName = "FID";
            this.ReportProperty.FormIdFieldName = "FFORMID";
        }

        /// <summary>
        /// 表头标题
        /// </summary>
        /// <returns></returns>
        public override ReportHeader GetReportHeaders(IRptParams filter)
        {
            ReportHeader header = new ReportHeader();
            // The custom filter carries the user's choices: ByBill, the aging group rows, the
            // aging date and the organization settings.
            DynamicObject obj = filter.FilterParameter.CustomFilter;
            if (obj != null &&
                Convert.ToBoolean(obj["IsFromFilter"]))
            {
            }
            // Fixed columns come first (cost organization, contact unit, currency), then the bill
            // columns and the balance group; the column indexes set below follow this order.
            header.AddChild("FCOSTORGID", new LocaleValue(ResManager.LoadKDString("费用承担组织", "003830000011785", SubSystemType.GL), LocaleId));
            header.AddChild("FTOCONTACTUNIT", new LocaleValue(ResManager.LoadKDString("往来单位", "003830000011772", SubSystemType.GL), LocaleId));
            header.AddChild("FCURRENCYID", new LocaleValue(ResManager.LoadKDString("币别", "003830000011773", SubSystemType.GL), LocaleId));
            if (obj == null)
            {
                // With no custom filter the bill columns are shown and the balance group holds
                // only the total, because LoadBalanceColumn adds bucket columns only when a column
                // list is passed.
                LoadBillColumn(header);
                LoadBalanceColumn(header);
            }
            else
            {
                DynamicObjectCollection balColumnSetObjs = obj["EntAgingGrpSetting"] as DynamicObjectCollection;
                List<ColumnField> listFields = filter.FilterParameter.ColumnInfo;
                // ByBill decides whether per-bill columns appear; grouped analysis rows carry no
                // bill data, so those columns are left out.
                LoadBillColumn(header, Convert.ToBoolean(obj["ByBill"]));
                LoadBalanceColumn(header, balColumnSetObjs, listFields);
            }
            //处理层级合计不显示问题
            int colIndex = 0;
            // Numbers leaf columns from left to right, going one level into the balance group.
            // Example with ByBill and the four default buckets: the three fixed and eight bill
            // columns take 0 to 10, FBALANCEAMT takes 11, and FBALANCE4AMT down to FBALANCE1AMT
            // take 12 to 15. Headers nested deeper than one level get no index.
            foreach (ListHeader iHeader in header.GetChilds())
            {
                if (iHeader.GetChildCount() == 0)
                {
                    iHeader.ColIndex = colIndex++;
                }
                else
                {
                    foreach (ListHeader childHeader in iHeader.GetChilds())
                    {
                        childHeader.ColIndex = colIndex++;
                    }
                }
            }
            return header;
        }

        /// <summary>
        /// 表头标题
        /// </summary>
        /// <returns></returns>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            ReportTitles rptTitle = new ReportTitles();
            DynamicObject obj = filter.FilterParameter.CustomFilter;
            // Without a custom filter no titles are set.
            if (obj == null)
            {
                return rptTitle;
            }

            string orgsID = string.Empty;
            string orgName = string.Empty;
            string affiliationName = string.Empty;

            // Falls back to the current organization when no expense organization is chosen, which
            // is the same default GetSqlWhere uses.
            orgsID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(obj["EXPENSEORGID"]) ? sCurrentOrgID : obj["EXPENSEORGID"].ToString();
            orgName = CommonFunctionReport.GetOrgsName(orgsID, this.Context);
            affiliationName = CommonFunctionReport.GetBaseDataName(obj, "Affiliation");

            rptTitle.AddTitle("FSettleOrg_H", orgName);
            rptTitle.AddTitle("FAffiliation_H", affiliationName);
            // Shows the aging date itself; the data SQL compares against the following midnight so
            // the whole day is included.
            rptTitle.AddTitle("FDate_H", Convert.ToDateTime(obj["AgingDate"]).ToShortDateString());
            return rptTitle;
        }

        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            // The sort string is applied twice: once on the insert into the analysis table, and
            // again, with a default, through KSQL_SEQ in GetReportSql.
            string orderBy = filter.FilterParameter.SortString;
            DynamicObject obj = filter.FilterParameter.CustomFilter;
            // Without a custom filter there are no bucket settings or aging date, so the base
            // implementation fills the table.
            if (obj == null)
            {
                base.BuilderReportSqlAndTempTable(filter, tableName);
                return;
            }
            // Must run before everything below, because the bucket field list, the analysis table
            // DDL and the bucket joins all read balanceDct.
            this.InitBalanceDct(obj);

            IDBService dbService = ServiceHelper.GetService<IDBService>();
            // Only a name is created here; GetCreateTmpAnalysisTblNameSql creates the table later,
            // and the finally block drops it even if a step throws.
            string tmpAnalysisTblName = dbService.CreateTemporaryTableName(this.Context);
            try
            {
                using (var scope = new SessionScope())
                {
                    string balFieldList = string.Empty;
                    // Builds a comma-terminated list, for example
                    // FBALANCE1AMT,FBALANCE2AMT,FBALANCE3AMT,FBALANCE4AMT, for the default
                    // buckets. The trailing comma is required wherever the list is pasted in front
                    // of FDIGITS or the KSQL_SEQ column.
                    foreach (int key in this.balanceDct.Keys)
                    {
                        string balField = $"FBALANCE{key + 1}AMT";
                        balFieldList += $"{balField},";
                    }
                    string tmpTableName = "";
                    // Session table shared by expense request and historical borrow rows, with the
                    // columns from _ExpenseRequestTempTableDML.
                    tmpTableName = DBUtils.CreateSessionTemplateTable(Context, "TM_ER_ExpenseRequest", _ExpenseRequestTempTableDML);
                    // The returned string is empty and unused; only the DDL side effect matters.
                    this.GetCreateTmpAnalysisTblNameSql(tmpAnalysisTblName);
                    // These steps must stay in this order because each reads what the previous one
                    // wrote: insert candidate rows, recompute balances at the aging date, bucket
                    // them into the analysis table, then copy into the report table.
                    this.GetExpenseRequestAndHisSql(tmpTableName, filter);

                    this.GetBalanceAmountByFilter(tmpTableName, filter);

                    this.GetCalculateAgingSql(tmpTableName, tmpAnalysisTblName, filter, balFieldList, orderBy);

                    this.GetReportSql(tableName, tmpAnalysisTblName, orderBy, balFieldList);
                    // Dropped inside the scope once the report table has been filled.
                    DBUtils.DropSessionTemplateTable(Context, tmpTableName);
                }
            }
            finally
            {
                CommonFunction.DropTempTable(Context, new string[] { tmpAnalysisTblName }, true);
            }
        }

        /// <summary>
        /// 汇总列的处理
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override List<SummaryField> GetSummaryColumnInfo(IRptParams filter)
        {
            // Returns FBALANCEAMT plus one summed column per balanceDct key. The bucket entries
            // are whatever balanceDct holds at call time, which BuilderReportSqlAndTempTable sets
            // through InitBalanceDct.
            var result = new List<SummaryField>();
            result.Add(new SummaryField("FBALANCEAMT", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            foreach (int key in this.balanceDct.Keys)
            {
                result.Add(new SummaryField($"FBALANCE{key + 1}AMT", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            }
            return result;
        }

        /// <summary>
        /// Rewrites FBALANCEAMT in the session table so it shows what is still open at the aging
        /// date. Six statements run in the listed order, and a later one overrides earlier ones for
        /// the rows it touches.
        /// </summary>
        private void GetBalanceAmountByFilter(string tmpTableName, IRptParams filter)
        {
            var sqlList = new List<string>();
            var sql = string.Empty;
            var obj = filter.FilterParameter.CustomFilter;
            // The cutoff is the day after the aging date, written as an ODBC timestamp literal;
            // strict less-than tests against it include everything through the end of the aging
            // day. Example: aging day D gives midnight of D+1, so 23:00 on D passes and 00:00 on
            // D+1 does not.
            string agingDateStr = "{ts'" + Convert.ToDateTime(obj["AgingDate"]).AddDays(1).ToString("yyyy-MM-dd") + "'}";

            //单据关联应付单
            sql = $@"
                                            UPDATE {tmpTableName} AS A SET FBALANCEAMT = ISNULL(
                                            (
	                                            SELECT AVG(P.FPAYTOTALAMOUNTFOR)
	                                            FROM T_AP_PAYBILL P
	                                            LEFT JOIN T_ER_MATCHLOGENTRY ME
		                                            ON ME.FSRCBILLNO = P.FBILLNO 
	                                            LEFT JOIN T_ER_MATCHLOG M
		                                            ON M.FID = ME.FID  AND M.FVERIFYDATE < {agingDateStr}
	                                            WHERE P.FDOCUMENTSTATUS = 'C' AND M.FID IS NULL AND A.FPAYBILLNO = P.FBILLNO
	                                            GROUP BY P.FBILLNO
                                            ),FBALANCEAMT) 
                                            WHERE EXISTS
                                            (
	                                            SELECT 1
	                                            FROM T_AP_PAYBILL P
	                                            LEFT JOIN T_ER_MATCHLOGENTRY ME
		                                            ON ME.FSRCBILLNO = P.FBILLNO 
	                                            LEFT JOIN T_ER_MATCHLOG M
		                                            ON M.FID = ME.FID  AND M.FVERIFYDATE < {agingDateStr}
	                                            WHERE P.FDOCUMENTSTATUS = 'C' AND M.FID IS NULL AND A.FPAYBILLNO = P.FBILLNO AND (A.FPAYBILLNO<>'' OR A.FPAYBILLNO IS NOT NULL )
	                                            GROUP BY P.FBILLNO
                                            );";
            // First statement: a row whose FPAYBILLNO names an approved (status C) pay bill, where
            // the join finds no match-log header verified before the cutoff, gets that bill's
            // total. AVG grouped by bill number only collapses the rows repeated by the match-log
            // join. ISNULL keeps the current balance when the subquery returns nothing.
            sqlList.Add(sql);

            //待核销金额
            sql = $@"
                                            UPDATE {tmpTableName} AS A SET FBALANCEAMT =ISNULL(
                                                    (
	                                                    SELECT (B.FPAYTOTALAMOUNTFOR - B.FCURWRITTENOFFAMOUNTFOR) AS FNOTWRITTENOFFAMOUNTFOR
	                                                    FROM 
	                                                    (
		                                                    SELECT	P.FBILLNO,
				                                                    ISNULL(MIN(MM.FCURWRITTENOFFAMOUNTFOR),0) FCURWRITTENOFFAMOUNTFOR,
				                                                    MIN(P.FPAYTOTALAMOUNTFOR) FPAYTOTALAMOUNTFOR
		                                                    FROM T_AP_PAYBILL P 
		                                                    LEFT JOIN  T_AP_PAYBILLSRCENTRY PS 
			                                                    ON P.FID = PS.FID 
		                                                    LEFT  JOIN T_ER_MATCHLOGENTRY ME 
			                                                    ON ME.FSRCBILLNO = P.FBILLNO 
			                                                LEFT JOIN
			                                                    (
				                                                    SELECT FTARGETFROMID,FTARGETBILLNO,SUM(FCURWRITTENOFFAMOUNTFOR)FCURWRITTENOFFAMOUNTFOR
				                                                    FROM 
				                                                    (
					                                                    SELECT  FTARGETFROMID,FTARGETBILLNO,
							                                                    AVG(FCURWRITTENOFFAMOUNTFOR) FCURWRITTENOFFAMOUNTFOR
					                                                    FROM T_ER_MATCHLOGENTRY ME
					                                                    LEFT JOIN T_AP_PAYBILL P
						                                                    ON ME.FSRCBILLNO = P.FBILLNO AND P.FDOCUMENTSTATUS = 'C'
						                                                LEFT JOIN T_ER_MATCHLOG M
						                                                    ON M.FID = ME.FID
					                                                    WHERE  (ISNULL(M.FVERIFYDATE, P.FAPPROVEDATE) < {agingDateStr})
					                                                    GROUP BY FTARGETFROMID,FTARGETBILLNO,ME.FID
				                                                    ) M GROUP BY FTARGETFROMID,FTARGETBILLNO
			                                                    ) MM 
                                                                ON P.FBILLNO = MM.FTARGETBILLNO AND MM.FTARGETFROMID='AP_PAYBILL' 
		                                                    GROUP BY P.FBILLNO
	                                                    ) B
                                                    WHERE B.FBILLNO = A.FPAYBILLNO  AND (A.FPAYBILLNO<>'' OR A.FPAYBILLNO IS NOT NULL )                        
                                                    ),FBALANCEAMT
                                                );";
            // Second statement: the balance becomes the pay bill total minus what was written off
            // against it before the cutoff. Written-off amounts are averaged per match log to undo
            // join repetition, then summed per target bill; a log without a verify date uses the
            // pay bill approve date. Example: total 1000 with 300 written off gives 700, and no
            // write-off gives 1000 through ISNULL 0. Rows with no matching pay bill keep their
            // balance.
            sqlList.Add(sql);

            //应付单截至查询日尚未生成
            sql = $@"
                                            UPDATE {tmpTableName} AS A SET FBALANCEAMT = 0 
                                            WHERE FFORMID IN('ER_ExpenseRequest','ER_ExpenseRequest_Travel')
                                                AND NOT EXISTS (
                                                SELECT 1 
                                                FROM T_AP_PAYBILL P
                                                WHERE P.FDOCUMENTSTATUS = 'C'
                                                    AND A.FPAYBILLNO = P.FBILLNO AND P.FAPPROVEDATE < {agingDateStr} 
                                                )
                                                ;";
            // Third statement: expense request rows whose pay bill was not approved before the
            // cutoff, including rows with no pay bill at all, are set to zero. A zero balance
            // fails the FBALANCEAMT > 0 tests in the bucketing and report SQL.
            sqlList.Add(sql);

            //历史借款单明细未关联应付单的金额
            sql = $@"
                                            UPDATE {tmpTableName} AS A SET FBALANCEAMT = 
                                            (
                                                SELECT HE.FTURNOVERAMOUNT  
                                                FROM T_ER_HISBORROW H
                                                LEFT JOIN T_ER_HISBORROWENTRY HE
	                                                ON H.FID = HE.FID
                                                LEFT JOIN T_AP_PAYBILLSRCENTRY PS
	                                                ON HE.FID = PS.FSRCBILLID AND PS.FSOURCETYPE = 'ER_HisBorrow' AND HE.FENTRYID = PS.FSRCROWID
                                                LEFT JOIN T_AP_PAYBILL P
	                                                ON P.FID = PS.FID AND P.FDOCUMENTSTATUS = 'C' 
	                                            WHERE P.FBILLNO IS NULL AND A.FFORMID = 'ER_HisBorrow' AND A.FBILLNO = H.FBILLNO AND A.FID = HE.FENTRYID
                                            ) 
                                            WHERE EXISTS (
                                                SELECT 1 
                                                FROM T_ER_HISBORROW H
                                                LEFT JOIN T_ER_HISBORROWENTRY HE
	                                                ON H.FID = HE.FID
                                                LEFT JOIN T_AP_PAYBILLSRCENTRY PS
	                                                ON HE.FID = PS.FSRCBILLID AND PS.FSOURCETYPE = 'ER_HisBorrow' AND HE.FENTRYID = PS.FSRCROWID
                                                LEFT JOIN T_AP_PAYBILL P
	                                                ON P.FID = PS.FID AND P.FDOCUMENTSTATUS = 'C' 
	                                            WHERE P.FBILLNO IS NULL AND A.FFORMID = 'ER_HisBorrow' AND A.FBILLNO = H.FBILLNO AND A.FID = HE.FENTRYID 
                                                )
                                                ;";
            // Fourth statement: a historical borrow row, matched on bill number and on the entry
            // id held in FID, whose entry has no approved pay bill takes the entry's turnover
            // amount. The EXISTS guard limits the update to such rows, because the value subquery
            // has no ISNULL fallback.
            sqlList.Add(sql);

            //历史借款单明细已关联应付单的待核销金额
            sql = $@"
                                            UPDATE {tmpTableName} AS A SET FBALANCEAMT =ISNULL(
                                                    (
	                                                    SELECT (B.FPAYTOTALAMOUNTFOR - B.FCURWRITTENOFFAMOUNTFOR) AS FNOTWRITTENOFFAMOUNTFOR
	                                                    FROM 
	                                                    (
		                                                    SELECT	ME.FSRCBILLNO AS FBILLNO,ME.FSRCENTRYID,
				                                                    ISNULL(MIN(MM.FCURWRITTENOFFAMOUNTFOR),0) FCURWRITTENOFFAMOUNTFOR,
				                                                    MIN(MM.FPAYTOTALAMOUNTFOR) FPAYTOTALAMOUNTFOR
		                                                    FROM T_ER_MATCHLOGENTRY ME
			                                                LEFT JOIN
			                                                    (		                                                    
					                                                    SELECT  FSRCBILLNO,ME.FSRCENTRYID,
	                                                                            SUM(FCURWRITTENOFFAMOUNTFOR) FCURWRITTENOFFAMOUNTFOR,
	                                                                            AVG(HE.FORGAMOUNT) FPAYTOTALAMOUNTFOR
	                                                                    FROM T_ER_MATCHLOGENTRY ME
	                                                                    LEFT JOIN T_AP_PAYBILL P
		                                                                    ON ME.FSRCBILLNO = P.FBILLNO AND P.FDOCUMENTSTATUS = 'C'
	                                                                    LEFT JOIN T_ER_HISBORROWENTRY HE
		                                                                    ON  ME.FSRCBILLID = HE.FID AND ME.FSRCENTRYID = HE.FENTRYID
	                                                                    LEFT JOIN T_ER_MATCHLOG M
		                                                                    ON M.FID = ME.FID 
	                                                                    WHERE  ME.FSOURCEFROMID = 'ER_HisBorrow' AND M.FVERIFYDATE < {agingDateStr} AND P.FBILLNO IS NULL
	                                                                    GROUP BY FSRCBILLNO,ME.FSRCENTRYID
			                                                    ) MM 
                                                                ON MM.FSRCBILLNO = ME.FSRCBILLNO  AND MM.FSRCENTRYID=ME.FSRCENTRYID   
		                                                    GROUP BY ME.FSRCBILLNO,ME.FSRCENTRYID
	                                                    ) B
                                                    WHERE B.FBILLNO = A.FBILLNO AND B.FSRCENTRYID = A.FID 
                                                    ),FBALANCEAMT
                                                )
                                            WHERE FFORMID = 'ER_HisBorrow';";
            // Fifth statement: a historical borrow row's balance becomes the entry's original
            // amount less what match logs verified before the cutoff wrote off for that entry.
            // Only logs whose source bill number has no approved pay bill are counted. Matching is
            // on bill number and entry id, and rows with no such log keep their balance through
            // ISNULL.
            sqlList.Add(sql);

            //应付单的查询日尚未付款核销的金额
            sql = $@"
                                            MERGE INTO {tmpTableName} T1
                                            USING
                                            (
		                                        SELECT	HE.FORGAMOUNT,HE.FENTRYID,
			                                        	P.FBILLNO,
			                                        	P2.FBILLNO FBILLNO2
		                                        FROM T_ER_HISBORROWENTRY HE
		                                        LEFT JOIN T_AP_PAYBILLSRCENTRY PS
			                                        ON HE.FID = PS.FSRCBILLID AND PS.FSOURCETYPE = 'ER_HisBorrow' AND HE.FENTRYID = PS.FSRCROWID
		                                        LEFT JOIN T_AP_PAYBILL P
			                                        ON P.FID = PS.FID
		                                        LEFT JOIN T_AP_PAYBILL P2
			                                        ON P2.FID = PS.FID
			                                        AND (P2.FAPPROVEDATE < {agingDateStr}) AND P2.FDOCUMENTSTATUS = 'C'
                                            ) T2
                                            ON T1.FPAYBILLNO = T2.FBILLNO AND T2.FBILLNO2 IS NULL AND (T1.FPAYBILLNO<>'' OR T1.FPAYBILLNO IS NOT NULL ) AND T1.FID=T2.FENTRYID  
                                            WHEN MATCHED
                                            THEN UPDATE SET T1.FBALANCEAMT = ISNULL(T2.FORGAMOUNT,0);";
            // Sixth statement: when a row's FPAYBILLNO is a pay bill linked to that entry but not
            // approved before the cutoff (P2 is null), the balance goes back to the entry's
            // original amount, or 0 when that is null. The MERGE updates matched rows only.
            sqlList.Add(sql);

            // The six statements go out as one batch of sqlList.Count, and their order must be
            // kept because each one can overwrite the previous result.
            DBUtils.ExecuteBatch(this.Context, sqlList, sqlList.Count);
        }

        /// <summary>
        /// 创建临时表
        /// </summary>
        private string GetCreateTmpAnalysisTblNameSql(string tmpAnalysisTblName)
        {
            // Columns mirror _ExpenseRequestTempTableDML but without defaults or NOT NULL, plus
            // one decimal bucket column per balanceDct key, placed between FPAYBILLNO and FDIGITS.
            StringBuilder tempStr = new StringBuilder();
            tempStr.AppendLine($"create table {tmpAnalysisTblName}");
            tempStr.AppendLine("(");
            tempStr.AppendLine("FID int,");
            tempStr.AppendLine("FFORMID nvarchar(80),");
            tempStr.AppendLine("FCOSTORGID nvarchar(255),");
            tempStr.AppendLine("FTOCONTACTUNITTYPE nvarchar(80),");
            tempStr.AppendLine("FTOCONTACTUNIT nvarchar(255),");
            tempStr.AppendLine("FCURRENCYID nvarchar(255),");
            tempStr.AppendLine("FBILLTYPEID nvarchar(255),");
            tempStr.AppendLine("FBILLNO nvarchar(80),");
            tempStr.AppendLine("FORGID nvarchar(255),");
            tempStr.AppendLine("FDEPTID nvarchar(255),");
            tempStr.AppendLine("FSTAFFID nvarchar(255),");
            tempStr.AppendLine("FDATE datetime,");
            tempStr.AppendLine("FENDDATE datetime,");
            tempStr.AppendLine("FBALANCEAMT decimal(23,10),");
            tempStr.AppendLine("FREALPAYDATE datetime,");
            tempStr.AppendLine("FPAYBILLNO nvarchar(60),");
            foreach (int key in this.balanceDct.Keys)
            {
                tempStr.AppendLine($"FBALANCE{key + 1}AMT decimal(23,10),");
            }
            tempStr.AppendLine("FDIGITS int,");
            tempStr.AppendLine("FORDERBY int");
            tempStr.AppendLine(")");
            // Runs the DDL in its own transaction that is completed separately from any
            // surrounding one, so the table exists for the inserts that follow.
            using (var requireScope = new KDTransactionScope(System.Transactions.TransactionScopeOption.RequiresNew))
            {
                DBUtils.Execute(this.Context, tempStr.ToString());
                requireScope.Complete();
            }
            // Returns an empty string; the caller ignores it.
            return string.Empty;
        }

        /// <summary>
        /// 将符合条件的费用申请单和历史借款单数据插入到临时表中
        /// </summary>
        /// <param name="tmpTableName">插入的临时表</param>
        /// <param name="filter"></param>
        private void GetExpenseRequestAndHisSql(string tmpTableName, IRptParams filter)
        {
            var localeId = this.Context.UserLocale.LCID;
            StringBuilder tempStr = new StringBuilder();
            // The column list matches SELECT * from the union below by position, so every branch
            // must produce its columns in exactly this order, with FDIGITS, FORDERBY, FREALPAYDATE
            // and FPAYBILLNO after FBALANCEAMT.
            tempStr.AppendLine($"INSERT INTO {tmpTableName} ");
            tempStr.AppendLine("(FID,FFORMID,FCOSTORGID,FTOCONTACTUNITTYPE,FTOCONTACTUNIT,FCURRENCYID,");
            tempStr.AppendLine("FBILLTYPEID,FBILLNO,FORGID,FDEPTID,FSTAFFID,FDATE,FENDDATE,FBALANCEAMT,FDIGITS,FORDERBY,FREALPAYDATE,FPAYBILLNO)");
            // The union is wrapped as TEMP so the framework's FilterString, appended at the end,
            // can refer to the output column names of both branches.
            tempStr.AppendLine("SELECT * from (");
            // Expense request branch: one row per request and linked pay bill, with FORDERBY 1 and
            // the request's entry turnover summed as the starting balance.
            tempStr.AppendLine("SELECT a.FID,'ER_ExpenseRequest' AS FFORMID,");
            // Names fall back to a single space instead of NULL, because the bucket joins compare
            // these columns with plain equality, which never matches NULLs.
            tempStr.AppendLine("ISNULL(FCOSTORGID.FNAME,' ') AS FCOSTORGID,e.fformid AS FTOCONTACTUNITTYPE,");
            tempStr.AppendLine("ISNULL(FTOCONTACTUNIT.FNAME,' ') AS FTOCONTACTUNIT,ISNULL(FCURRENCYID.FNAME,' ') AS FCURRENCYID,");
            tempStr.AppendLine("ISNULL(FBILLTYPEID.FNAME,' ') AS FBILLTYPEID,a.FBILLNO,ISNULL(FORGID.FNAME,' ') AS FORGID,ISNULL(FDEPTID.FNAME,' ') AS FDEPTID,");
            tempStr.AppendLine("ISNULL(FSTAFFID.FNAME,' ') AS FSTAFFID,a.FDATE AS FDATE,a.FREFUNDDATE AS FENDDATE,b.FTurnoverAmount AS FBALANCEAMT,");
            // FREALPAYDATE is the pay bill approve date and FPAYBILLNO its number, or empty when
            // no approved pay bill is linked.
            tempStr.AppendLine("f.FAmountDigits AS FDIGITS,1 as FORDERBY, P.FAPPROVEDATE AS FREALPAYDATE, ISNULL(P.FPAYBILLNO, '') AS FPAYBILLNO");
            tempStr.AppendLine("FROM T_ER_EXPENSEREQUEST a");
            // Entries are summed per request first, so this join adds exactly one row per request.
            tempStr.AppendLine("LEFT JOIN (SELECT FID,SUM(FTurnoverAmount) FTurnoverAmount FROM T_ER_EXPENSEREQUESTENTRY GROUP BY FID) b ON a.FID=b.FID");
            // Collects approved pay bills linked to a request, either directly through pay bill
            // source entries or through a pay apply bill, with approve dates cut to the day. A
            // request with several pay bills gets one row per pay bill, each starting with the
            // full summed amount; GetBalanceAmountByFilter then recomputes each row from its own
            // pay bill.
            tempStr.AppendLine(@"
                            LEFT JOIN (
                                    SELECT	A.FBILLNO,
		                                    P.FBILLNO AS FPAYBILLNO,
		                                    TO_DATE(TO_CHAR(P.FAPPROVEDATE,'YYYY-MM-DD')) AS FAPPROVEDATE
                                    FROM T_ER_EXPENSEREQUEST A
                                    INNER JOIN T_AP_PAYBILLSRCENTRY PS
	                                    ON A.FID = PS.FSRCBILLID AND PS.FSOURCETYPE IN('ER_ExpenseRequest','ER_ExpenseRequest_Travel')
                                    INNER JOIN T_AP_PAYBILL P
	                                    ON P.FID = PS.FID
                                    WHERE P.FDOCUMENTSTATUS = 'C'
                                    GROUP BY	A.FBILLNO,
			                                    P.FBILLNO,
			                                    TO_DATE(TO_CHAR(P.FAPPROVEDATE,'YYYY-MM-DD'))
                                    UNION ALL
                                    SELECT	A.FBILLNO,
		                                    P.FBILLNO AS FPAYBILLNO,
		                                    TO_DATE(TO_CHAR(P.FAPPROVEDATE,'YYYY-MM-DD')) AS FAPPROVEDATE
                                    FROM T_ER_EXPENSEREQUEST A
                                    INNER JOIN T_CN_PAYAPPLYENTRY PAE
		                                ON A.FBILLNO = PAE.FSRCBILLNO AND PAE.FSOURCETYPE IN ('ER_ExpenseRequest', 'ER_ExpenseRequest_Travel')
	                                INNER JOIN T_CN_PAYAPPLY PA
		                                ON PAE.FID = PA.FID
                                    INNER JOIN T_AP_PAYBILLSRCENTRY PS
	                                    ON PA.FID = PS.FSRCBILLID AND PS.FSOURCETYPE = 'CN_PAYAPPLY'
                                    INNER JOIN T_AP_PAYBILL P
	                                    ON P.FID = PS.FID
                                    WHERE P.FDOCUMENTSTATUS = 'C'
                                    GROUP BY	A.FBILLNO,
			                                    P.FBILLNO,
			                                    TO_DATE(TO_CHAR(P.FAPPROVEDATE,'YYYY-MM-DD'))
                                    ) P ON P.FBILLNO = a.FBILLNO");
            // The _M join on the base organization table lets GetSqlWhere filter on
            // FCOSTORGID_M.FORGID; the _L joins supply names in the user's locale.
            tempStr.AppendLine($"LEFT JOIN T_ORG_ORGANIZATIONS FCOSTORGID_M ON a.FCOSTORGID = FCOSTORGID_M.FORGID");
            tempStr.AppendFormat("LEFT JOIN T_ORG_ORGANIZATIONS_L FCOSTORGID ON a.FCOSTORGID = FCOSTORGID.FORGID and FCOSTORGID.FLOCALEID = {0}", localeId);
            tempStr.AppendLine("LEFT JOIN V_FIN_CONTACTTYPE e ON a.FTOCONTACTUNITTYPE = e.FFORMID AND a.FTOCONTACTUNIT = e.FITEMID ");
            tempStr.AppendFormat("LEFT JOIN V_FIN_CONTACTTYPE_L FTOCONTACTUNIT ON e.FITEMID = FTOCONTACTUNIT.FITEMID and e.FFORMID = FTOCONTACTUNIT.FFORMID and FTOCONTACTUNIT.FLOCALEID = {0}", localeId);
            tempStr.AppendLine("LEFT JOIN T_BD_CURRENCY f ON a.FCURRENCYID = f.FCURRENCYID");
            tempStr.AppendFormat("LEFT JOIN T_BD_CURRENCY_L FCURRENCYID ON a.FCURRENCYID = FCURRENCYID.FCURRENCYID and FCURRENCYID.FLOCALEID = {0}", localeId);
            tempStr.AppendFormat("LEFT JOIN T_BAS_BILLTYPE_L FBILLTYPEID ON a.FBILLTYPEID = FBILLTYPEID.FBILLTYPEID and FBILLTYPEID.FlocaleID = {0}", localeId);
            tempStr.AppendLine($"LEFT JOIN T_ORG_ORGANIZATIONS FORGID_M ON a.FORGID = FORGID_M.FORGID");
            tempStr.AppendFormat("LEFT JOIN T_ORG_ORGANIZATIONS_L FORGID ON a.FORGID = FORGID.FORGID and FORGID.FLOCALEID = {0}", localeId);
            tempStr.AppendLine("LEFT JOIN T_BD_DEPARTMENT h ON a.FDEPTID=h.FDEPTID");
            tempStr.AppendFormat("LEFT JOIN T_BD_DEPARTMENT_L FDEPTID ON a.FDEPTID = FDEPTID.FDeptID and FDEPTID.FLOCALEID = {0}", localeId);
            tempStr.AppendLine("LEFT JOIN T_HR_EMPINFO i ON a.FSTAFFID=i.FID");
            tempStr.AppendFormat("LEFT JOIN T_HR_EMPINFO_L FSTAFFID ON a.FSTAFFID=FSTAFFID.FID and FSTAFFID.FLOCALEID = {0}", localeId);
            // Adds status, borrowing flag, organization, contact unit, currency and date cutoff
            // conditions for the request branch.
            tempStr.AppendLine(GetSqlWhere(filter));
            tempStr.AppendLine("UNION ALL");
            // Historical borrow branch: one row per entry and linked pay bill, with FID holding
            // the entry id and FORDERBY 2; the cost organization column shows the bill's
            // organization. The FREFUNDDATE alias lands in the FENDDATE slot, because union
            // columns bind by position.
            tempStr.AppendLine("SELECT b.FENTRYID as FID,'ER_HisBorrow' AS FFORMID,ISNULL(FORGID.FNAME,' ') AS FCOSTORGID,");
            tempStr.AppendLine("e.fformid AS FTOCONTACTUNITTYPE,ISNULL(FTOCONTACTUNIT.FNAME,' ') AS FTOCONTACTUNIT,");
            tempStr.AppendLine("ISNULL(FCURRENCYID.FNAME,' ') AS FCURRENCYID,ISNULL(FBILLTYPEID.FNAME,' ') AS FBILLTYPEID,a.FBILLNO,ISNULL(FORGID.FNAME,' ') AS FORGID,");
            tempStr.AppendLine("ISNULL(FDEPTID.FNAME,' ') AS FDEPTID,ISNULL(FSTAFFID.FNAME,' ') AS FSTAFFID,b.FBORROWDATE AS FDATE,b.FENDDATE AS FREFUNDDATE,");
            // The borrow date also fills FREALPAYDATE, so analysis type 2 ages these rows from the
            // borrow date. FPAYBILLNO is the approved pay bill number, or empty.
            tempStr.AppendLine("b.FTURNOVERAMOUNT AS FBALANCEAMT,f.FAmountDigits AS FDIGITS,2 as FORDERBY, b.FBORROWDATE AS FREALPAYDATE, ISNULL(b.FBILLNO, '') AS FPAYBILLNO");
            tempStr.AppendLine("FROM T_ER_HISBORROW a");
            // Sums turnover per entry and linked pay bill. Because the status test sits in the
            // join condition, an unapproved pay bill yields a NULL number instead of dropping the
            // entry.
            tempStr.AppendLine("LEFT JOIN (SELECT HE.FID,HE.FENTRYID,HE.FCONTACTUNITTYPE,HE.FCONTACTUNIT,HE.FCURRENCYID,HE.FBORROWDEPTID,HE.FBORROWERID,HE.FBORROWDATE,HE.FENDDATE,SUM(FTURNOVERAMOUNT) FTURNOVERAMOUNT,P.FBILLNO from T_ER_HISBORROWENTRY HE");
            tempStr.AppendLine(@"
			                        LEFT JOIN T_AP_PAYBILLSRCENTRY PS
				                        ON HE.FID = PS.FSRCBILLID AND PS.FSOURCETYPE='ER_HisBorrow' AND HE.FENTRYID = PS.FSRCROWID
			                        LEFT JOIN T_AP_PAYBILL P
				                        ON P.FID = PS.FID
			                        AND P.FDOCUMENTSTATUS = 'C'
			                        ");
            tempStr.AppendLine(" GROUP BY HE.FID,HE.FENTRYID,HE.FCONTACTUNITTYPE,HE.FCONTACTUNIT,HE.FCURRENCYID,HE.FBORROWDEPTID,HE.FBORROWERID,HE.FBORROWDATE,HE.FENDDATE,P.FBILLNO)b ON a.FID=b.FID ");
            tempStr.AppendLine("LEFT JOIN V_FIN_CONTACTTYPE e ON b.FCONTACTUNITTYPE = e.FFORMID AND b.FCONTACTUNIT = e.FITEMID");
            tempStr.AppendFormat("LEFT JOIN V_FIN_CONTACTTYPE_L FTOCONTACTUNIT ON e.FITEMID = FTOCONTACTUNIT.FITEMID and e.FFORMID = FTOCONTACTUNIT.FFORMID and FTOCONTACTUNIT.FLOCALEID = {0}", localeId);
            tempStr.AppendLine("LEFT JOIN T_BD_CURRENCY f ON b.FCURRENCYID = f.FCURRENCYID");
            tempStr.AppendFormat("LEFT JOIN T_BD_CURRENCY_L FCURRENCYID ON b.FCURRENCYID = FCURRENCYID.FCURRENCYID and FCURRENCYID.FLOCALEID = {0}", localeId);
            tempStr.AppendFormat("LEFT JOIN T_BAS_BILLTYPE_L FBILLTYPEID ON a.FBILLTYPEID = FBILLTYPEID.FBILLTYPEID and FBILLTYPEID.FlocaleID = {0}", localeId);
            tempStr.AppendLine($"LEFT JOIN T_ORG_ORGANIZATIONS FCOSTORGID_M ON a.FORGID = FCOSTORGID_M.FORGID");
            tempStr.AppendFormat("LEFT JOIN T_ORG_ORGANIZATIONS_L FORGID ON a.FORGID = FORGID.FORGID and FORGID.FLOCALEID = {0}", localeId);
            tempStr.AppendLine("LEFT JOIN T_BD_DEPARTMENT h ON b.FBORROWDEPTID=h.FDEPTID");
            tempStr.AppendFormat("LEFT JOIN T_BD_DEPARTMENT_L FDEPTID ON b.FBORROWDEPTID = FDEPTID.FDeptID and FDEPTID.FLOCALEID = {0}", localeId);
            tempStr.AppendLine("LEFT JOIN T_HR_EMPINFO i ON b.FBORROWERID=i.FID");
            tempStr.AppendFormat("LEFT JOIN T_HR_EMPINFO_L FSTAFFID ON b.FBORROWERID=FSTAFFID.FID and FSTAFFID.FLOCALEID = {0}", localeId);
            // Passing false selects the borrow form of the where clause: there is no borrowing
            // flag, and the date tests use b.FBORROWDATE or b.FENDDATE.
            tempStr.AppendLine(GetSqlWhere(filter,false));
            tempStr.AppendLine(") TEMP");
            // FilterString is inserted as given and applies to both branches through the TEMP
            // wrapper.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(filter.FilterParameter.FilterString))
            {
                tempStr.AppendFormat(" where {0}", filter.FilterParameter.FilterString);
            }
            DBUtils.ExecuteWithTime(this.Context, tempStr.ToString(), null, 1000);

            // Indexes FID, FPAYBILLNO and FBILLNO, the columns the balance updates and the bucket
            // joins match on.
            String indexSql = String.Format("CREATE INDEX IDX_TM_ER_OTHERPAYABLE_FID ON {0} (FID,FPAYBILLNO,FBILLNO) ", tmpTableName);
            DBUtils.CreateSessionTemplateTableIndex(this.Context, indexSql);
        }

        /// <summary>
        /// 将符合条件的历史借款单数据插入到临时表中
        /// </summary>
        /// <param name="tmpTableName">插入的临时表</param>
        /// <param name="filter"></param>
        private void GetHisborrowDataSql(string tmpTableName, IRptParams filter)
        {
            // Inserts only the historical borrow rows, using the same columns, joins and where
            // clause as the second branch of GetExpenseRequestAndHisSql, but without the
            // FilterString wrapper or the index.
            var localeId = this.Context.UserLocale.LCID;
            StringBuilder tempStr = new StringBuilder();
            tempStr.AppendLine($"INSERT INTO {tmpTableName} ");
            tempStr.AppendLine("(FID,FFORMID,FCOSTORGID,FTOCONTACTUNITTYPE,FTOCONTACTUNIT,FCURRENCYID,");
            tempStr.AppendLine("FBILLTYPEID,FBILLNO,FORGID,FDEPTID,FSTAFFID,FDATE,FENDDATE,FBALANCEAMT,FDIGITS,FORDERBY,FREALPAYDATE,FPAYBILLNO)");
            // The select order must match the insert list above; FREFUNDDATE fills the FENDDATE
            // slot.
            tempStr.AppendLine("SELECT b.FENTRYID as FID,'ER_HisBorrow' AS FFORMID,ISNULL(FORGID.FNAME,' ') AS FCOSTORGID,");
            tempStr.AppendLine("e.fformid AS FTOCONTACTUNITTYPE,ISNULL(FTOCONTACTUNIT.FNAME,' ') AS FTOCONTACTUNIT,");
            tempStr.AppendLine("ISNULL(FCURRENCYID.FNAME,' ') AS FCURRENCYID,ISNULL(FBILLTYPEID.FNAME,' ') AS FBILLTYPEID,a.FBILLNO,ISNULL(FORGID.FNAME,' ') AS FORGID,");
            tempStr.AppendLine("ISNULL(FDEPTID.FNAME,' ') AS FDEPTID,ISNULL(FSTAFFID.FNAME,' ') AS FSTAFFID,b.FBORROWDATE AS FDATE,b.FENDDATE AS FREFUNDDATE,");
            tempStr.AppendLine("b.FTURNOVERAMOUNT AS FBALANCEAMT,f.FAmountDigits AS FDIGITS,2 as FORDERBY, b.FBORROWDATE AS FREALPAYDATE, ISNULL(b.FBILLNO, '') AS FPAYBILLNO");
            tempStr.AppendLine("FROM T_ER_HISBORROW a");
            tempStr.AppendLine("LEFT JOIN (SELECT HE.FID,HE.FENTRYID,HE.FCONTACTUNITTYPE,HE.FCONTACTUNIT,HE.FCURRENCYID,HE.FBORROWDEPTID,HE.FBORROWERID,HE.FBORROWDATE,HE.FENDDATE,SUM(FTURNOVERAMOUNT) FTURNOVERAMOUNT,P.FBILLNO from T_ER_HISBORROWENTRY HE");
            tempStr.AppendLine(@"
			                        LEFT JOIN T_AP_PAYBILLSRCENTRY PS
				                        ON HE.FID = PS.FSRCBILLID AND PS.FSOURCETYPE='ER_HisBorrow' AND HE.FENTRYID = PS.FSRCROWID
			                        LEFT JOIN T_AP_PAYBILL P
				                        ON P.FID = PS.FID
			                        AND P.FDOCUMENTSTATUS = 'C'
			                        ");
            tempStr.AppendLine(" GROUP BY HE.FID,HE.FENTRYID,HE.FCONTACTUNITTYPE,HE.FCONTACTUNIT,HE.FCURRENCYID,HE.FBORROWDEPTID,HE.FBORROWERID,HE.FBORROWDATE,HE.FENDDATE,P.FBILLNO)b ON a.FID=b.FID ");
            tempStr.AppendLine("LEFT JOIN V_FIN_CONTACTTYPE e ON b.FCONTACTUNITTYPE = e.FFORMID AND b.FCONTACTUNIT = e.FITEMID");
            tempStr.AppendFormat("LEFT JOIN V_FIN_CONTACTTYPE_L FTOCONTACTUNIT ON e.FITEMID = FTOCONTACTUNIT.FITEMID and e.FFORMID = FTOCONTACTUNIT.FFORMID and FTOCONTACTUNIT.FLOCALEID = {0}", localeId);
            tempStr.AppendLine("LEFT JOIN T_BD_CURRENCY f ON b.FCURRENCYID = f.FCURRENCYID");
            tempStr.AppendFormat("LEFT JOIN T_BD_CURRENCY_L FCURRENCYID ON b.FCURRENCYID = FCURRENCYID.FCURRENCYID and FCURRENCYID.FLOCALEID = {0}", localeId);
            tempStr.AppendFormat("LEFT JOIN T_BAS_BILLTYPE_L FBILLTYPEID ON a.FBILLTYPEID = FBILLTYPEID.FBILLTYPEID and FBILLTYPEID.FlocaleID = {0}", localeId);
            tempStr.AppendLine($"LEFT JOIN T_ORG_ORGANIZATIONS FCOSTORGID_M ON a.FORGID = FCOSTORGID_M.FORGID");
            tempStr.AppendFormat("LEFT JOIN T_ORG_ORGANIZATIONS_L FORGID ON a.FORGID = FORGID.FORGID and FORGID.FLOCALEID = {0}", localeId);
            tempStr.AppendLine("LEFT JOIN T_BD_DEPARTMENT h ON b.FBORROWDEPTID=h.FDEPTID");
            tempStr.AppendFormat("LEFT JOIN T_BD_DEPARTMENT_L FDEPTID ON b.FBORROWDEPTID = FDEPTID.FDeptID and FDEPTID.FLOCALEID = {0}", localeId);
            tempStr.AppendLine("LEFT JOIN T_HR_EMPINFO i ON b.FBORROWERID=i.FID");
            tempStr.AppendFormat("LEFT JOIN T_HR_EMPINFO_L FSTAFFID ON b.FBORROWERID=FSTAFFID.FID and FSTAFFID.FLOCALEID = {0}", localeId);
            tempStr.AppendLine(GetSqlWhere(filter, false));
            DBUtils.ExecuteWithTime(this.Context, tempStr.ToString(), null, 1000);
        }

        /// <summary>
        /// Copies every row of tmpTableName into tmpFilterTblName, keeping only rows that satisfy
        /// filterString when one is given, then indexes the copy on FID, FPAYBILLNO and FBILLNO.
        /// SELECT * requires both tables to have the same column order.
        /// </summary>
        private void GetFilterDataTable(string tmpTableName, string tmpFilterTblName, string filterString)
        {
            StringBuilder tempsql = new StringBuilder();
            tempsql.AppendFormat(" insert into {0} select * from {1} ", tmpFilterTblName, tmpTableName);
            if (!string.IsNullOrWhiteSpace(filterString))
            {
                tempsql.AppendFormat(" where {0}", filterString);
            }
            DBUtils.Execute(this.Context, tempsql.ToString());

            String indexSql = String.Format("CREATE INDEX IDX_TM_ER_OTHERPAYABLE_FID ON {0} (FID,FPAYBILLNO,FBILLNO) ", tmpFilterTblName);
            DBUtils.CreateSessionTemplateTableIndex(this.Context, indexSql);
        }

        /// <summary>
        /// Picks the per-bill or grouped bucketing SQL from ByBill, appends the caller's sort, and
        /// runs the insert into the analysis table.
        /// </summary>
        private void GetCalculateAgingSql(string tmpTableName, string tmpAnalysisTblName, IRptParams filter, string balFieldList, string orderBy = null)
        {
            var obj = filter.FilterParameter.CustomFilter;
            //转换为字符串可以直接用于Sql
            string agingDateStr = "{ts'" + Convert.ToDateTime(obj["AgingDate"]).ToString("yyyy-MM-dd") + "'}";
            // Unlike GetBalanceAmountByFilter, the literal here is the aging date itself, because
            // it feeds DATEDIFF day counts rather than a strict cutoff.
            StringBuilder tempStr = new StringBuilder();
            // FAnalysisType 2 ages rows by the actual pay date instead of the expected repayment
            // date, and both builders apply it.
            if (Convert.ToBoolean(obj["ByBill"]))
            {
                tempStr.Append(this.GetCalculateAgingSqlByBill(tmpTableName, tmpAnalysisTblName, balFieldList, agingDateStr, Convert.ToInt32(obj["FAnalysisType"])));
            }
            else
            {
                tempStr.Append(this.GetCalculateAgingSqlByGroup(tmpTableName, tmpAnalysisTblName, balFieldList, agingDateStr, Convert.ToInt32(obj["FAnalysisType"])));
            }
            // In grouped mode the ORDER BY follows GROUP BY, so the sort can only name grouped or
            // aggregated columns.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(orderBy))
            {
                tempStr.AppendLine($"ORDER BY {orderBy}");
            }
            DBUtils.Execute(this.Context, tempStr.ToString());
        }

        /// <summary>
        /// Copies each session row into the analysis table and adds one bucket amount per
        /// balanceDct key. Each amount comes from a left-joined subquery that sums the row's
        /// balance only when its age falls in that bucket.
        /// </summary>
        private string GetCalculateAgingSqlByBill(string tmpTableName, string tmpAnalysisTblName, string balFieldList,
            string agingDateString, int analysisType)
        {
            StringBuilder tempStr = new StringBuilder();
            tempStr.AppendLine($"INSERT INTO {tmpAnalysisTblName}(FID,FFORMID,FCOSTORGID,FTOCONTACTUNITTYPE,FTOCONTACTUNIT,");
            tempStr.AppendLine("FCURRENCYID,FBILLTYPEID,FBILLNO,FORGID,FDEPTID,FSTAFFID,FDATE,FENDDATE,FBALANCEAMT, FREALPAYDATE, FPAYBILLNO, ");
            tempStr.AppendLine(balFieldList);
            tempStr.AppendLine("FDIGITS,FORDERBY)");
            tempStr.AppendLine("SELECT a.FID,a.FFORMID,a.FCOSTORGID,a.FTOCONTACTUNITTYPE,a.FTOCONTACTUNIT,a.FCURRENCYID,");
            tempStr.AppendLine("a.FBILLTYPEID,a.FBILLNO,a.FORGID,a.FDEPTID,a.FSTAFFID,a.FDATE,a.FENDDATE,a.FBALANCEAMT, a.FREALPAYDATE, a.FPAYBILLNO,");
            // Each bucket value is taken from its own join. A row whose age lies outside bucket N
            // finds no tN row and gets NULL there, so only the bucket that holds its age carries
            // an amount.
            foreach (int key in this.balanceDct.Keys)
            {
                tempStr.AppendLine($"(t{key + 1}.FBALANCE{key + 1}AMT) AS FBALANCE{key + 1}AMT,");
            }
            tempStr.AppendLine("a.FDIGITS,a.FORDERBY");
            tempStr.AppendLine($"FROM {tmpTableName} a");

            StringBuilder joinTableInfo = new StringBuilder();
            foreach (int key in this.balanceDct.Keys)
            {
                joinTableInfo.AppendLine("LEFT JOIN (");
                joinTableInfo.AppendLine(TAB + $@"SELECT FID, FBILLNO,FENDDATE,FCURRENCYID,FTOCONTACTUNIT,FDEPTID,FSTAFFID,FPAYBILLNO,SUM(FBALANCEAMT) AS FBALANCE{key + 1}AMT ");
                joinTableInfo.AppendLine(TAB + $"FROM {tmpTableName}");
                // Age is the DATEDIFF in days from the due date to the aging date, negative when
                // not yet due. The first bucket has only an upper limit, so not-yet-due rows land
                // in it. Example with the defaults 30, 60, 90, 0: ages -5 and 30 go to
                // FBALANCE1AMT, 45 to FBALANCE2AMT, 90 to FBALANCE3AMT, and 91 or more to
                // FBALANCE4AMT.
                if (key == 0)
                {
                    joinTableInfo.AppendLine(TAB + $"WHERE DATEDIFF(dd,FENDDATE,{agingDateString}) <= {this.balanceDct[key]}");
                }
                else if (this.balanceDct[key] == 0)//最后一个区段
                {
                    // A day count of 0 marks the open-ended last bucket: only the lower bound,
                    // taken from the previous key, applies.
                    joinTableInfo.AppendLine(TAB + $"WHERE DATEDIFF(dd,FENDDATE,{agingDateString}) > {this.balanceDct[key - 1]} ");
                }
                else
                {
                    // Middle buckets are above the previous key's limit and up to this key's
                    // limit, so an age exactly on a boundary counts in the lower bucket.
                    joinTableInfo.AppendLine(TAB + $"WHERE DATEDIFF(dd,FENDDATE,{agingDateString}) > {this.balanceDct[key - 1]} AND DATEDIFF(dd,FENDDATE,{agingDateString}) <= {this.balanceDct[key]}");
                }
                joinTableInfo.AppendLine(TAB + $"GROUP BY FID, FBILLNO,FENDDATE,FCURRENCYID,FTOCONTACTUNIT,FDEPTID,FSTAFFID,FPAYBILLNO ");
                // Joins back on the row's identifying columns. FPAYBILLNO is compared so that two
                // NULLs also match, while the name columns were filled with a space instead of
                // NULL at insert time, so plain equality works for them.
                joinTableInfo.AppendLine($@") t{key + 1} ON a.FID = t{key + 1}.FID AND a.FBILLNO = t{key + 1}.FBILLNO 
                                    AND a.FENDDATE = t{key + 1}.FENDDATE
                                    AND a.FCURRENCYID=t{key + 1}.FCURRENCYID AND a.FTOCONTACTUNIT=t{key + 1}.FTOCONTACTUNIT
                                    AND a.FDEPTID=t{key + 1}.FDEPTID AND a.FSTAFFID=t{key + 1}.FSTAFFID AND (( a.FPAYBILLNO IS NULL AND t{key + 1}.FPAYBILLNO IS NULL ) OR  a.FPAYBILLNO = t{key + 1}.FPAYBILLNO)  ");
            }
            if (analysisType == 2)
            { //时间分析类型为实际付款日期

                // The text replace renames every FENDDATE in the join text, so both the age test
                // and the join key switch to FREALPAYDATE. Any column added here whose name
                // contains FENDDATE would be renamed as well.
                tempStr.AppendLine(joinTableInfo.ToString().Replace("FENDDATE", "FREALPAYDATE"));
            }
            else
            {
                tempStr.AppendLine(joinTableInfo.ToString());
            }
            // Keeps rows dated on or before the aging date that still have a positive balance
            // after GetBalanceAmountByFilter.
            tempStr.AppendLine($"WHERE DATEDIFF(dd,a.FDATE,{agingDateString}) >= 0 AND a.FBALANCEAMT > 0");
            return tempStr.ToString();
        }

        /// <summary>
        /// Uses the same buckets as the per-bill builder but sums the balances and bucket amounts
        /// per cost organization, contact unit, currency and digits. Organization, department and
        /// staff are written as empty strings, FID, FFORMID and the bill columns stay NULL, and
        /// FORDERBY is 0.
        /// </summary>
        private string GetCalculateAgingSqlByGroup(string tmpTableName, string tmpAnalysisTblName, string balFieldList,
            string agingDateString, int analysisType)
        {
            // Grouping columns; they are also the non-aggregated columns in the select, so the two
            // lists must change together.
            List<string> by = new List<string>()
            {
                "FCOSTORGID","FTOCONTACTUNIT","FCURRENCYID","FDIGITS"
            };

            StringBuilder tempStr = new StringBuilder();
            tempStr.AppendLine($"INSERT INTO {tmpAnalysisTblName} (FCOSTORGID,FTOCONTACTUNIT,FCURRENCYID,");
            tempStr.AppendLine("FORGID,FDEPTID,FSTAFFID,FBALANCEAMT,");
            tempStr.AppendLine(balFieldList);
            tempStr.AppendLine("FDIGITS,FORDERBY)");
            tempStr.AppendLine("SELECT a.FCOSTORGID,a.FTOCONTACTUNIT,a.FCURRENCYID,'' AS FORGID,'' AS FDEPTID,'' AS FSTAFFID,");
            tempStr.AppendLine("SUM(a.FBALANCEAMT) as FBALANCEAMT,");
            foreach (int key in this.balanceDct.Keys)
            {
                // Sums each bucket over the group. Joins are still made per source row, so
                // grouping happens after bucketing. Example: rows of 100 and 50 aged 10 and 40
                // days give the group FBALANCE1AMT 100 and FBALANCE2AMT 50.
                tempStr.AppendLine($"SUM(t{key + 1}.FBALANCE{key + 1}AMT) AS FBALANCE{key + 1}AMT,");
            }
            tempStr.AppendLine("a.FDIGITS,0 AS FORDERBY");
            tempStr.AppendLine($"FROM {tmpTableName} a");

            StringBuilder joinTableInfo = new StringBuilder();
            foreach (int key in this.balanceDct.Keys)
            {
                joinTableInfo.AppendLine("LEFT JOIN (");
                joinTableInfo.AppendLine(TAB + $@"SELECT FID, FBILLNO,FENDDATE,FCURRENCYID,FTOCONTACTUNIT,FDEPTID,FSTAFFID,FPAYBILLNO,SUM(FBALANCEAMT) AS FBALANCE{key + 1}AMT ");
                joinTableInfo.AppendLine(TAB + $"FROM {tmpTableName}");
                if (key == 0)
                {
                    joinTableInfo.AppendLine(TAB + $"WHERE DATEDIFF(dd,FENDDATE,{agingDateString}) <= {this.balanceDct[key]}");
                }
                else if (this.balanceDct[key] == 0)//最后一个区段
                {
                    joinTableInfo.AppendLine(TAB + $"WHERE DATEDIFF(dd,FENDDATE,{agingDateString}) > {this.balanceDct[key - 1]} ");
                }
                else
                {
                    joinTableInfo.AppendLine(TAB + $"WHERE DATEDIFF(dd,FENDDATE,{agingDateString}) > {this.balanceDct[key - 1]} AND DATEDIFF(dd,FENDDATE,{agingDateString}) <= {this.balanceDct[key]}");
                }
                joinTableInfo.AppendLine("GROUP BY FID,FBILLNO,FENDDATE,FCURRENCYID,FTOCONTACTUNIT,FDEPTID,FSTAFFID,FPAYBILLNO ");
                joinTableInfo.AppendLine($@") t{key + 1} ON a.FID = t{key + 1}.FID AND a.FBILLNO = t{key + 1}.FBILLNO 
                                    AND a.FENDDATE = t{key + 1}.FENDDATE
                                    AND a.FCURRENCYID=t{key + 1}.FCURRENCYID AND a.FTOCONTACTUNIT = t{key + 1}.FTOCONTACTUNIT 
                                    AND a.FDEPTID=t{key + 1}.FDEPTID AND a.FSTAFFID=t{key + 1}.FSTAFFID AND (( a.FPAYBILLNO IS NULL AND t{key + 1}.FPAYBILLNO IS NULL ) OR  a.FPAYBILLNO = t{key + 1}.FPAYBILLNO )  ");
            }
            if (analysisType == 2)
            { //时间分析类型为实际付款日期
                tempStr.AppendLine(joinTableInfo.ToString().Replace("FENDDATE", "FREALPAYDATE"));
            }
            else
            {
                tempStr.AppendLine(joinTableInfo.ToString());
            }
            tempStr.AppendLine($"WHERE DATEDIFF(dd,a.FDATE,{agingDateString}) >= 0 AND a.FBALANCEAMT > 0");
            // Joining with ",a." produces GROUP BY
            // a.FCOSTORGID,a.FTOCONTACTUNIT,a.FCURRENCYID,a.FDIGITS.
            tempStr.AppendLine($"{TAB}GROUP BY a.{string.Join(",a.", by)} ");
            return tempStr.ToString();
        }

        /// <summary>
        /// Copies analysis rows with a positive balance into the report table through SELECT ...
        /// INTO, adding the KSQL_SEQ expression formatted with the sort order.
        /// </summary>
        private void GetReportSql(string tableName, string tmpAnalysisTblName, string orderBy, string balFieldList)
        {
            var order = orderBy;
            if (string.IsNullOrWhiteSpace(orderBy))
            {
                // Default sort by cost organization, contact unit and currency when the framework
                // supplies none.
                order = "FCOSTORGID ASC,FTOCONTACTUNIT ASC,FCURRENCYID ASC";
            }
            //KSQL_SEQ, SQL被修改会引起提示BOS037:提取的临时表为空，请检查查询单据是否过于复杂！


            this.KSQL_SEQ = String.Format(ksqlSeq, order);

            // The advanced filter comes from _highGradeFilterString with its column names mapped;
            // it is null when none is set, and then nothing is appended.
            var hightFilterStr = this.GetHighGradeFilterString();
            StringBuilder tempSql = new StringBuilder();
            tempSql.AppendLine("select ");
            tempSql.AppendLine("FID,FFORMID,FCOSTORGID,FTOCONTACTUNITTYPE,FTOCONTACTUNIT,FCURRENCYID,FBILLTYPEID,FBILLNO,");
            tempSql.AppendLine("FORGID,FDEPTID,FSTAFFID,FDATE,FENDDATE,FDIGITS,FORDERBY,FBALANCEAMT,FREALPAYDATE,FPAYBILLNO,");
            // The bucket list ends in a comma, so the KSQL_SEQ expression follows it as the last
            // selected column.
            tempSql.AppendLine(balFieldList);
            // The FBALANCEAMT>0 test also removes grouped rows whose summed balance is not
            // positive.
            tempSql.AppendLine($"{this.KSQL_SEQ} into {tableName} from {tmpAnalysisTblName} WHERE FBALANCEAMT>0 ");
            if (!string.IsNullOrWhiteSpace(hightFilterStr))
            {
                tempSql.AppendFormat(" AND {0}", hightFilterStr);
            }
            DBUtils.Execute(this.Context, tempSql.ToString());
        }

        /// <summary>
        /// 拼凑where条件
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private string GetSqlWhere(IRptParams filter, bool isRequest = true)
        {
            StringBuilder tempStr = new StringBuilder();
            var obj = filter.FilterParameter.CustomFilter;
            // With no custom filter the result is an empty string, and the branch is left
            // unfiltered.
            if (obj == null)
            {
                return tempStr.ToString();
            }

            // Requests must be approved and flagged as borrowing; historical borrow bills only
            // need to be approved.
            if (isRequest)
            {
                tempStr.Append($" WHERE a.FDOCUMENTSTATUS = 'C' AND a.FISBORROW = 1 ");
            }
            else
            {
                tempStr.Append($" WHERE a.FDOCUMENTSTATUS = 'C'");
            }

            // An empty expense organization falls back to the current organization.
            var orgsID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(obj["EXPENSEORGID"]) ? string.Empty : obj["EXPENSEORGID"].ToString();
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(orgsID))
            {
                orgsID = sCurrentOrgID;
            }
            var affiliationId = ObjectUtils.IsNullOrEmptyOrWhiteSpace(obj["Affiliation_Id"]) ? 0 : Convert.ToInt64(obj["Affiliation_Id"]);
            //获取所有下级组织
            if (affiliationId != 0)
            {
                // With an affiliation chosen, the list is every organization in that affiliation
                // under orgsID, narrowed to those the user has permission for on this report's
                // form. In this case orgsID must hold a single id, because it goes through
                // Convert.ToInt64.
                var orgservice = ServiceHelper.GetService<IOrganizationService>();
                var orgLs = orgservice.GetOrgsInAffiliation(this.Context, Convert.ToInt64(orgsID), affiliationId);
                var OrgPermissionList = CommonFunction.GetPermissionOrgIdList(this.Context, BusinessInfo.GetForm().Id, "6e44119a58cb4a8e86f6c385e14a17ad");
                orgLs = orgLs.FindAll(o => OrgPermissionList.Contains(o)); 
                // An empty result writes IN (0), which keeps the SQL valid and matches nothing.
                tempStr.AppendFormat(" AND FCOSTORGID_M.FORGID in ({0})", orgLs.Count == 0 ? "0" : string.Join(",", orgLs));
            }
            else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(orgsID))
            {
                // Without an affiliation, the chosen ids are rebuilt by ToIdList, so only integers
                // reach the SQL.
                tempStr.AppendFormat(" AND FCOSTORGID_M.FORGID in ({0})", ToIdList(orgsID));
            }

            var contactUnitType = ObjectUtils.IsNullOrEmptyOrWhiteSpace(obj["CONTACTUNITTYPE"]) ? string.Empty : obj["CONTACTUNITTYPE"].ToString();
            var contactUnitFrom = CommonFunctionReport.GetBaseDataNumber(obj, "CONTACTUNITFrom");
            var contactUnitTo = CommonFunctionReport.GetBaseDataNumber(obj, "CONTACTUNITTo");
            if (!string.IsNullOrWhiteSpace(contactUnitType))
            {
                // Text values are quoted with embedded single quotes doubled; the From and To
                // range compares contact unit numbers as strings.
                tempStr.AppendFormat(" AND e.fformid = '{0}'", contactUnitType.Replace("'", "''"));
            }
            if (!string.IsNullOrWhiteSpace(contactUnitFrom))
            {
                tempStr.AppendFormat(" AND e.FNUMBER >= '{0}'", contactUnitFrom.Replace("'", "''"));
            }
            if (!string.IsNullOrWhiteSpace(contactUnitTo))
            {
                tempStr.AppendFormat(" AND e.FNUMBER <= '{0}'", contactUnitTo.Replace("'", "''"));
            }

            var currency = obj["Currency"] as DynamicObject;
            if (currency != null && currency["Id"] != null)
            {
                // The currency id is inserted unquoted, as a number.
                tempStr.AppendFormat(" AND f.FCURRENCYID = {0}", currency["Id"]);
            }

            DateTime agingDate = Convert.ToDateTime(obj["AgingDate"]);
            var analysisType = Convert.ToInt32(obj["FAnalysisType"]);

            // The date cutoff is midnight after the aging date, with strict less-than. Requests
            // test the pay approve date under analysis type 2 and the refund date otherwise;
            // borrow entries test the borrow date or the end date.
            if (isRequest)
            {
                if (analysisType == 2)
                { //时间分析类型为实际付款日期
                    // P comes from a left join, so a request without an approved pay bill has NULL
                    // here and is excluded under analysis type 2.
                    tempStr.Append($" AND P.FAPPROVEDATE < CONVERT(DATETIME,'{agingDate.AddDays(1).ToString("yyyy-MM-dd")}')");
                }
                else
                {
                    tempStr.Append($" AND a.FREFUNDDATE < CONVERT(DATETIME,'{agingDate.AddDays(1).ToString("yyyy-MM-dd")}')");
                }
            }
            else
            {
                if (analysisType == 2)
                { //时间分析类型为实际付款日期
                    tempStr.Append($" AND b.FBORROWDATE < CONVERT(DATETIME,'{agingDate.AddDays(1).ToString("yyyy-MM-dd")}')");
                }
                else
                {
                    tempStr.Append($" AND b.FENDDATE < CONVERT(DATETIME,'{agingDate.AddDays(1).ToString("yyyy-MM-dd")}')");
                }
            }

            return tempStr.ToString();
        }

        /// <summary>
        /// 将逗号分隔的组织ID转换为数值列表
        /// </summary>
        private static string ToIdList(string ids)
        {
            // Splits on commas, drops empty parts, trims each part and parses it as Int64.
            // Example: "101, 102,,103" becomes "101,102,103". A non-numeric part makes
            // Convert.ToInt64 throw FormatException, and an empty input yields an empty string.
            return string.Join(",", ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Convert.ToInt64(s.Trim()).ToString()));
        }

        /// <summary>
        /// 替换验证过滤条件中的列名,替换为账龄分析表的列名
        /// </summary>
        /// <returns></returns>
        private string GetHighGradeFilterString()
        {
            var filterString = _highGradeFilterString;
            // Null tells GetReportSql there is no advanced filter to append.
            if (string.IsNullOrWhiteSpace(filterString))
            {
                return null;
            }

            filterString = filterString.Replace("FCOSTORGID", "FCOSTORGID");
            // Maps FCONTACTUNITTYPE and FCONTACTUNIT to the FTO names used in the report table.
            // Names that already start with FTO contain neither pattern and pass through
            // unchanged, and the other replacements leave names as they are.
            filterString = filterString.Replace("FCONTACTUNITTYPE", "FTOCONTACTUNITTYPE");
            filterString = filterString.Replace("FCONTACTUNIT", "FTOCONTACTUNIT");
            filterString = filterString.Replace("FCURRENCYID", "FCURRENCYID");
            filterString = filterString.Replace("FBILLTYPEID", "FBILLTYPEID");
            filterString = filterString.Replace("FBILLNO", "FBILLNO");
            filterString = filterString.Replace("FORGID", "FORGID");
            filterString = filterString.Replace("FDEPTID", "FDEPTID");
            filterString = filterString.Replace("FSTAFFID", "FSTAFFID");
            filterString = filterString.Replace("FDATE", "FDATE");
            filterString = filterString.Replace("FENDDATE", "FENDDATE");
            filterString = filterString.Replace("FBALANCEAMT", "FBALANCEAMT");
            return filterString;
        }

        private void InitBalanceDct(DynamicObject filterObj)
        {
            // Reads the aging group rows. No rows, or a single row with a blank Section, means the
            // built-in buckets are used.
            DynamicObjectCollection balColumnSetObjs = filterObj["EntAgingGrpSetting"] as DynamicObjectCollection;
            if (balColumnSetObjs == null || balColumnSetObjs.Count == 0 || (balColumnSetObjs.Count == 1 && ObjectUtils.IsNullOrEmptyOrWhiteSpace(balColumnSetObjs[0]["Section"])))
            {
                // Defaults: keys 0 to 3 hold 30, 60, 90 and 0 days, with 0 marking the open-ended
                // last bucket. These match the 0-30, 31-60, 61-90 and over-90 captions in
                // LoadBalanceColumn.
                for (int i = 0; i < 4; i++)
                {
                    int days = i == 3 ? 0 : (i + 1) * 30;
                    if (this.balanceDct.ContainsKey(i))
                    {
                        this.balanceDct[i] = days;
                    }
                    else
                    {
                        this.balanceDct.Add(i, days);
                    }
                }
                return;
            }
            // Custom rows use their position as the key, so the Nth row feeds FBALANCE{N}AMT. A
            // row with a blank Section adds no key, and LoadBalanceColumn skips it the same way,
            // which keeps header and data column names aligned. Existing keys are overwritten in
            // place.
            for (int i = 0; i < balColumnSetObjs.Count; i++)
            {
                var sectionName = balColumnSetObjs[i]["Section"] as string;
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sectionName))
                {
                    // Days is the upper limit of this bucket. The bucket SQL treats 0 as having no
                    // upper limit and uses the previous key's Days as the lower limit.
                    var days = Convert.ToInt32(balColumnSetObjs[i]["Days"]);
                    if (balanceDct.ContainsKey(i))
                    {
                        this.balanceDct[i] = days;
                    }
                    else
                    {
                        this.balanceDct.Add(i, days);
                    }
                }
            }
        }

        /// <summary>
        /// 表头上显示价格精度
        /// </summary>
        private void ControlPricePrecision()
        {
            // Ties the display precision of the total and of the first four bucket columns to each
            // row's FDigits, the currency amount digits filled in by the insert SQL.
            var decimalControlFields = new List<DecimalControlField>();
            decimalControlFields.Add(new DecimalControlField("FDigits", "FBalanceAmt"));
            decimalControlFields.Add(new DecimalControlField("FDigits", "FBalance1Amt"));
            decimalControlFields.Add(new DecimalControlField("FDigits", "FBalance2Amt"));
            decimalControlFields.Add(new DecimalControlField("FDigits", "FBalance3Amt"));
            decimalControlFields.Add(new DecimalControlField("FDigits", "FBalance4Amt"));
            this.ReportProperty.DecimalControlFieldList = decimalControlFields;
        }

        /// <summary>
        /// 加载单据的列
        /// </summary>
        /// <param name="header"></param>
        private void LoadBillColumn(ListHeader header, bool isShowBillColumn = true)
        {
            // Adds the per-bill columns only in bill mode; the date columns get a datetime type
            // and a fixed width so they render as dates.
            if (isShowBillColumn)
            {
                header.AddChild("FBILLTYPEID", new LocaleValue(ResManager.LoadKDString("单据类型", "003830000011774", SubSystemType.GL), LocaleId));
                header.AddChild("FBILLNO", new LocaleValue(ResManager.LoadKDString("单据编号", "003830000011775", SubSystemType.GL), LocaleId));
                header.AddChild("FORGID", new LocaleValue(ResManager.LoadKDString("申请组织", "003830000011787", SubSystemType.GL), LocaleId));
                header.AddChild("FDEPTID", new LocaleValue(ResManager.LoadKDString("申请部门", "003830000011788", SubSystemType.GL), LocaleId));
                header.AddChild("FSTAFFID", new LocaleValue(ResManager.LoadKDString("申请人", "003830000011789", SubSystemType.GL), LocaleId));
                var fDate = header.AddChild("FDATE", new LocaleValue(ResManager.LoadKDString("申请日期", "003830000011776", SubSystemType.GL), LocaleId));
                fDate.ColType = SqlStorageType.Sqldatetime;
                fDate.Width = 80;
                var fEndDate = header.AddChild("FENDDATE", new LocaleValue(ResManager.LoadKDString("预计还款日期", "003830000011777", SubSystemType.GL), LocaleId));
                fEndDate.ColType = SqlStorageType.Sqldatetime;
                fEndDate.Width = 80;
                // FREALPAYDATE holds the pay approve date for requests and the borrow date for
                // historical borrow rows.
                var fRealPayDate = header.AddChild("FREALPAYDATE", new LocaleValue(ResManager.LoadKDString("实际付款日期", "003830000037318", SubSystemType.GL), LocaleId), SqlStorageType.Sqldatetime, true);
                fRealPayDate.Width = 80;
            }
        }

        /// <summary>
        /// 加载余额的列
        /// </summary>
        /// <param name="header"></param>
        private void LoadBalanceColumn(ListHeader header, DynamicObjectCollection balColumnList = null, List<ColumnField> listField = null)
        {
            // Group header that holds the total and bucket columns; GetReportHeaders numbers its
            // children after the top-level leaf columns.
            ListHeader lh = header.AddChild();
            lh.FieldName = "FOrgCurrency";
            lh.Caption = new LocaleValue(ResManager.LoadKDString("原币", "003830000011778", SubSystemType.GL), LocaleId);
            lh.AddChild("FBALANCEAMT", new LocaleValue(ResManager.LoadKDString("尚未还款余额", "003830000011779", SubSystemType.GL), LocaleId), SqlStorageType.SqlDecimal, true);
            // Bucket columns are added only when a column list is passed, which GetReportHeaders
            // does only when a custom filter exists.
            if (listField != null)
            {
                // Uses the same default test as InitBalanceDct, so the default captions line up
                // with the 30, 60, 90 and open-ended buckets.
                if (balColumnList == null || balColumnList.Count == 0 || (balColumnList.Count == 1 && ObjectUtils.IsNullOrEmptyOrWhiteSpace(balColumnList[0]["Section"])))
                {
                    // Added from the oldest bucket down, so the widest age range appears first
                    // after the total.
                    lh.AddChild("FBALANCE4AMT", new LocaleValue(ResManager.LoadKDString("90天以上", "003830000011783", SubSystemType.GL), LocaleId), SqlStorageType.SqlDecimal, true);
                    lh.AddChild("FBALANCE3AMT", new LocaleValue(ResManager.LoadKDString("61-90天", "003830000011782", SubSystemType.GL), LocaleId), SqlStorageType.SqlDecimal, true);
                    lh.AddChild("FBALANCE2AMT", new LocaleValue(ResManager.LoadKDString("31-60天", "003830000011781", SubSystemType.GL), LocaleId), SqlStorageType.SqlDecimal, true);
                    lh.AddChild("FBALANCE1AMT", new LocaleValue(ResManager.LoadKDString("0-30天", "003830000011780", SubSystemType.GL), LocaleId), SqlStorageType.SqlDecimal, true);
                    return;
                }
                // Walks backwards to keep the same oldest-first order. Each column is named by its
                // row position plus one, matching the InitBalanceDct keys, and the user's Section
                // text becomes the caption.
                for (int i = balColumnList.Count - 1; i >= 0; i--)
                {
                    var sectionName = balColumnList[i]["Section"] as string;
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sectionName))
                    {
                        lh.AddChild($"FBALANCE{i + 1}AMT", new LocaleValue(sectionName, this.Context.UserLocale.LCID), SqlStorageType.SqlDecimal, true);
                    }
                }
            }
        }
    }
}
