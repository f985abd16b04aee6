using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// قائمة المركز المالي حسب نسق ديوان الرقابة المالية (دفتر الإرشاد):
    /// الذمم القائمة تُعرض في ثلاث مجموعات فرعية حسب عمر القيد — أقل من سنة /
    /// من سنة إلى ثلاث سنوات / أكثر من ثلاث سنوات.
    /// </summary>
    public static class DiwanAgingLayout
    {
        /// <summary>حد مجموعة العمر الأولى بالأيام: أقل من سنة واحدة.</summary>
        public const int OneYearDays = 365;
        /// <summary>حد مجموعة العمر الثانية بالأيام: من سنة حتى ثلاث سنين.</summary>
        public const int ThreeYearsDays = 1095;
        public const string UnderOneYearCaption = "أقل من سنة";
        public const string OneToThreeYearsCaption = "من سنة إلى ثلاث سنوات";
        public const string OverThreeYearsCaption = "أكثر من ثلاث سنوات";
        public const string BeforeCutoffCaption = "قبل 2003";
        public const string UnappliedCaption = "مبالغ غير مخصصة (تسديدات تفوق الذمم القائمة)";
        public const string LayoutCaption = "نسق ديوان الرقابة المالية";
        public const string OtherGroupCaption = "أخرى";

        /// <summary>حقل داخلي (لا يُعرض): مجموعة دفتر الإرشاد لحساب المخطط في النظام.</summary>
        public const string GuideGroupColumn = "GuideGroup";

        /// <summary>
        /// عدد الأيام من تاريخ القطع (2003) حتى تاريخ القائمة، ولا يقل عن
        /// 1096 يوماً مهما كان تاريخ القائمة.
        /// </summary>
        public static int CutoffDays(DateTime asOf)
            => Math.Max(ThreeYearsDays + 1, (asOf.Date - LegacyCutoffDate).Days);

        /// <summary>
        /// Declared after CutoffDays but only read when the method runs, so the order of
        /// declarations does not matter here.
        /// </summary>
        public static readonly DateTime LegacyCutoffDate = new DateTime(2003, 1, 1);

        /// <summary>
        /// يعيد حدود العمر بالأيام: (مجموعة أقل من سنة، مجموعة سنة–ثلاث، حد القطع)؛
        /// حد القطع لا يقل عن 1096 يوماً.
        /// </summary>
        public static void GetBuckets(DateTime asOf, out int bucket1Days, out int bucket2Days, out int bucket3Days)
        {
            bucket1Days = OneYearDays;
            bucket2Days = ThreeYearsDays;
            // The third bound is the cutoff age, not 1095; CutoffDays floors it at 1096 so it
            // always lies past the second bound. Example: an asOf of 2004-01-01 gives 365 days,
            // raised to 1096.
            bucket3Days = CutoffDays(asOf);
        }

        /// <summary>بنود دفتر الإرشاد التي يصنَّف لها قيد المديونيات.</summary>
        public static ChartFamily[] ReceivableGroupLines()
        {
            var lines = new List<ChartFamily>(UasStatementMap.Disclosures.ReceivableLines);
            // Appended after the standard lines only when active and outside the cash roots;
            // otherwise rejected cheques are left out of the receivable lines.
            if (RejectedChequesAreReceivables())
                lines.Add(UasStatementMap.Disclosures.ReceivablesRejectedCheques);
            return lines.ToArray();
        }

        /// <summary>
        /// الشيكات المرفوضة تُعدّ ذمماً مدينة حين يكون بندها مفعّلاً ويقع
        /// خارج جذور حسابات النقدية.
        /// </summary>
        public static bool RejectedChequesAreReceivables()
        {
            var rejected = UasStatementMap.Disclosures.ReceivablesRejectedCheques;
            return UasStatementMap.Disclosures.IsActive(rejected)
                && !CashFlowRuleRepository.IsFamilyWithinCashRoots(
                    rejected, CashFlowRuleRepository.GetCashAccountPrefixes());
        }

        /// <summary>
        /// مجموعة دفتر الإرشاد التي ينتمي إليها حساب: أطول بادئة معتمدة
        /// في أحد بنود المديونيات، فيكون اسمها «الرمز - العنوان»؛ وإن لم
        /// يطابِق فـ «أخرى».
        /// </summary>
        public static string ResolveGuideGroup(string accountCode, IEnumerable<ChartFamily> lines)
        {
            // A null code becomes empty, matches no non-empty prefix, and resolves to the "other"
            // group.
            var code = accountCode ?? string.Empty;
            ChartFamily best = null;
            string bestPrefix = null;
            foreach (var line in UasStatementMap.Disclosures.Active(lines))
            {
                foreach (var prefix in line.Prefixes)
                {
                    // An empty prefix would match every code, so it is skipped.
                    if (string.IsNullOrEmpty(prefix)) continue;
                    if (!code.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    // Strictly longer wins, so on equal length the first line in order keeps the
                    // match. Example: code "1215" against prefixes "12" and "121" resolves to
                    // "121".
                    if (bestPrefix == null || prefix.Length > bestPrefix.Length)
                    {
                        best = line;
                        bestPrefix = prefix;
                    }
                }
            }
            return best == null ? OtherGroupCaption : bestPrefix + Localization2.UiStrings.PayTypeSeparator() + best.Title;
        }

        /// <summary>
        /// يحقن العمود <see cref="GuideGroupColumn"/> (داخلي لا يُعرض) في أي
        /// مصدر صف فيه <paramref name="codeColumn"/>.
        /// </summary>
        public static void AddGuideGroupColumn(System.Data.DataTable dt,
            IEnumerable<ChartFamily> lines, string codeColumn = "AccountCode")
        {
            // Tables without the code column are left untouched.
            if (dt == null || !dt.Columns.Contains(codeColumn)) return;
            // An existing column is reused and every row is overwritten, so repeated calls give
            // the same result.
            if (!dt.Columns.Contains(GuideGroupColumn))
                dt.Columns.Add(GuideGroupColumn, typeof(string));
            foreach (System.Data.DataRow row in dt.Rows)
                row[GuideGroupColumn] = ResolveGuideGroup(
                    Convert.ToString(row[codeColumn]), lines);
        }
    }
}
