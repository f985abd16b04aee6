/*
 * Runs a fixed set of SELECT COUNT queries against the accounting MySQL database and gathers one
 * ReconciliationCheckResult per query into a report that renders as a Markdown table. RunFullAudit
 * opens one connection and runs the checks in order. Run turns a failing query into an error
 * result, so the remaining checks still run.
 */
global using MelroliaReconciliationAuditor = RalveDor.AppClasses.SystemTools.DaqiqReconciliationAuditor;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using App;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.SystemTools
{
    public sealed class ReconciliationCheckResult
    {
        public string CheckCode { get; set; }
        public string Title { get; set; }
        public int AnomalyCount { get; set; }
        public bool HasQueryError { get; set; }
        /// <summary>
        /// A check passes only with no query error and zero anomalies, so the -1 error marker is
        /// never a pass.
        /// </summary>
        public bool Passed { get { return !HasQueryError && AnomalyCount == 0; } }
        public string SampleDetails { get; set; }
    }

    public sealed class ReconciliationAuditReport
    {
        public DateTime ExecutedAtUtc { get; set; } = DateTime.UtcNow;
        public string DatabaseName { get; set; }
        public List<ReconciliationCheckResult> Checks { get; } = new List<ReconciliationCheckResult>();
        /// <summary>
        /// Adds only positive counts, so a -1 error marker cannot lower the total.
        /// </summary>
        public int TotalAnomalies { get { int n=0; foreach (var c in Checks) if (c.AnomalyCount>0) n+=c.AnomalyCount; return n; } }
        public int QueryErrorCount { get { int n=0; foreach (var c in Checks) if (c.HasQueryError || c.AnomalyCount<0) n++; return n; } }
        /// <summary>
        /// An empty report counts as not passed.
        /// </summary>
        public bool AllPassed { get { if (Checks.Count == 0) return false; foreach (var c in Checks) if (!c.Passed) return false; return true; } }
        /// <summary>
        /// Line breaks in samples become spaces so each check stays on one table row. An empty
        /// sample shows a dash.
        /// </summary>
        public string ToMarkdownTable()
        {
            var sb = new StringBuilder();
            sb.AppendLine("| الكود | الفحص | الشواذ | النتيجة | عينة |");
            sb.AppendLine("|---|---|---:|---|---|");
            foreach (var check in Checks)
            {
                string sample = string.IsNullOrWhiteSpace(check.SampleDetails) ? "—" : check.SampleDetails.Replace("\r", " ").Replace("\n", " ");
                sb.Append("| ").Append(check.CheckCode).Append(" | ").Append(check.Title).Append(" | ")
                  .Append(check.AnomalyCount).Append(" | ").Append(check.Passed ? "سليم" : "يحتاج مراجعة").Append(" | ")
                  .Append(sample).AppendLine(" |");
            }
            return sb.ToString();
        }
    }

    public static class DaqiqReconciliationAuditor
    {
        /// <summary>
        /// A blank argument falls back to AppSettingsStore.Default.DbPath. If Open throws, the
        /// exception propagates and no report is returned.
        /// </summary>
        public static ReconciliationAuditReport RunFullAudit(string connectionString = null)
        {
            string raw = string.IsNullOrWhiteSpace(connectionString) ? (AppSettingsStore.Default.DbPath ?? string.Empty) : connectionString;
            string conn = RalveDor.Classes.MelroliaDbConnectionTuner.Normalize(raw);
            var report = new ReconciliationAuditReport();
            using (var mysql = new MySqlConnection(conn))
            {
                mysql.Open();
                report.DatabaseName = mysql.Database;

                // RC-01 rounds each voucher's debit and credit totals to two decimals. A voucher
                // counts when they differ by more than 0.01 and it has a non-zero line; debits of
                // 100.00 against credits of 99.98 count.
                report.Checks.Add(Run(mysql, "RC-01","القيود غير المتوازنة مع وجود حركة", @"SELECT COUNT(*) FROM (SELECT Vouchers_ID,ROUND(SUM(Debit),2)-ROUND(SUM(Credit),2) AS D FROM companyacc1 GROUP BY Vouchers_ID) x WHERE ABS(D)>0.01 AND EXISTS (SELECT 1 FROM companyacc1 z WHERE z.Vouchers_ID=x.Vouchers_ID AND (ABS(z.Debit)>0.0001 OR ABS(z.Credit)>0.0001))"));
                report.Checks.Add(Run(mysql, "RC-02","قيود يتيمة من نوع Fund", @"SELECT COUNT(*) FROM companyacc1 jv LEFT JOIN `funds money` fd ON fd.Funds_ID=jv.NumberDoc WHERE jv.DocNamber=220 AND jv.NPC=3 AND jv.NumberDoc IS NOT NULL AND jv.NumberDoc<>0 AND fd.Funds_ID IS NULL"));
                // RC-03 sums absolute detail amounts per bill and type. It counts a bill when that
                // sum exceeds the bill's FundIn_Type, with null read as 0, by more than 0.01.
                report.Checks.Add(Run(mysql, "RC-03","تجاوز ربط المبلغ بالفاتورة", @"SELECT COUNT(*) FROM (SELECT Bill_ID,PillType,ROUND(SUM(ABS(money)),2) t FROM `cust_sup bill_dtl` GROUP BY Bill_ID,PillType) x JOIN `cust_sup_bill` b ON b.Bill_ID=x.Bill_ID WHERE x.PillType=b.Bill_Type AND x.t-COALESCE(b.FundIn_Type,0)>0.01"));
                report.Checks.Add(Run(mysql, "RC-04","قيم موجبة على جانب خصم الصندوق", @"SELECT COUNT(*) FROM companyacc1 WHERE NPC=3 AND (ABS(Debit)>0.0001 OR Credit>0)"));
                report.Checks.Add(Run(mysql, "RC-05","قيم سالبة على جانب الصندوق", @"SELECT COUNT(*) FROM companyacc1 WHERE NPC=3 AND Debit<0"));
                report.Checks.Add(Run(mysql, "RC-06","حسابات موجودة في الشجرة ولا توجد في مستويات القوائم UAS", @"SELECT COUNT(*) FROM companyacc c LEFT JOIN statement_levels sl ON sl.Account_ID=c.Account_ID WHERE sl.Account_ID IS NULL"));
                report.Checks.Add(Run(mysql, "RC-07","مراكز تكلفة تفصيلية بأكثر من مستوى واحد تحت الرئيسي", @"SELECT COUNT(*) FROM costcenter c INNER JOIN (SELECT CostCent_Parent_ID,COUNT(*) n FROM costcenter GROUP BY CostCent_Parent_ID) p ON p.CostCent_Parent_ID=c.CostCent_ID WHERE p.n>1"));
                // The self-join counts ordered pairs, so two overlapping type-1 periods in the
                // same year add 2. Two periods overlap unless one ends before the other starts.
                report.Checks.Add(Run(mysql, "RC-08","فترات منسوخة أو عكسية أو متداخلة داخل نفس السنة المالية", @"SELECT COUNT(*) FROM financialperiods m INNER JOIN financialperiods d ON d.Finacial_Year=m.Finacial_Year AND d.FinancialPeriads_ID<>m.FinancialPeriads_ID WHERE m.periadstype_ID=1 AND d.periadstype_ID=1 AND NOT(d.StartDate>m.EndDate OR d.EndDate<m.StartDate)"));
                report.Checks.Add(Run(mysql, "RC-09","تنزيلات وخصومات مسموح بها على حسابات خارج إيرادات العملاء", @"SELECT COUNT(*) FROM companyacc WHERE coalesce(IsContra,0)=1 AND Level1 NOT IN (20,4001)"));
                report.Checks.Add(Run(mysql, "RC-10","مبيعات مطلوبة لم تربط بحساب جانبي العملاء والإيراد", @"SELECT COUNT(*) FROM sales1 WHERE coalesce(Money,0)<>0 AND coalesce(Drow_Account,0)=0 AND coalesce(Income_Account,0)=0"));
                report.Checks.Add(Run(mysql, "RC-11","فحص مشتريات مستحقة بلا ربط محاسبي",
                    @"SELECT COUNT(*) FROM purchase1 WHERE coalesce(Money,0)<>0 AND coalesce(Drow_Account,0)=0 AND coalesce(Expen_Account,0)=0"));
                // Adds the counts from both voucher tables into one scalar.
                report.Checks.Add(Run(mysql, "RC-12", "سندات قبض ودفع بلا حساب مقابل",
                    @"SELECT (SELECT COUNT(*) FROM recmon2 r WHERE r.Mony<>0 AND r.Funds_ID<>0 AND r.Account_ID=0)+(SELECT COUNT(*) FROM pymon2 p WHERE p.Mony<>0 AND p.Funds_ID<>0 AND p.Account_ID=0)"));
            }
            return report;
        }

        /// <summary>
        /// Never throws. A null or DBNull scalar counts as 0. Any exception, including a failed
        /// Int32 conversion, sets HasQueryError, sets AnomalyCount to -1 and stores the message as
        /// the sample.
        /// </summary>
        private static ReconciliationCheckResult Run(MySqlConnection mysql, string code, string title, string sql)
        {
            var r = new ReconciliationCheckResult { CheckCode = code, Title = title };
            try
            {
                using (var cmd = new MySqlCommand(sql, mysql))
                {
                    object v = cmd.ExecuteScalar();
                    r.AnomalyCount = (v == null || v == DBNull.Value) ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                r.HasQueryError = true; r.AnomalyCount = -1; r.SampleDetails = "خطأ في الاستعلام: " + ex.Message;
            }
            return r;
        }
    }
}
