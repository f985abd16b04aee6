/*
 * Holds the outcome of checking a chart of accounts against a standard: counters filled in by the
 * caller, plus a list of findings tagged by severity, all turned into a one-paragraph Persian
 * summary. The Danger, Warning and Info counts are not stored but recounted from Items on every
 * read. Summary reads every counter and those counts when it is called, so it reflects whatever
 * has been set before that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// One finding; ToString renders it as "[Severity] Code: Message", using the enum member's name
    /// for the severity.
    /// </summary>
    public sealed class ChartComplianceItem
    {
        public ChartComplianceSeverity Severity { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;

        public override string ToString()
        {
            return $"[{Severity}] {Code}: {Message}";
        }
    }

    public sealed class ChartComplianceReport
    {
        public Accounts.Chart.ChartStandard Standard { get; set; }
        /// <summary>
        /// Defaults to the UTC time the report object is constructed, not when the checks finish,
        /// unless the caller overwrites it.
        /// </summary>
        public DateTime CheckedAtUtc { get; set; } = DateTime.UtcNow;
        public string StandardSettingValue { get; set; }
        public string DatabaseKey { get; set; } = string.Empty;
        public string Trigger { get; set; } = string.Empty;

        public int AccountsCount { get; set; }
        public int AccountsOutsideGuide { get; set; }
        public int AnalyticAccounts { get; set; }
        public int RolesChecked { get; set; }
        public int RolesResolved { get; set; }
        public int RolesViaAlias { get; set; }
        public int RolesUnresolved { get; set; }
        public int RolesTypeMismatch { get; set; }
        public int PrefixesChecked { get; set; }
        public int PrefixesMissing { get; set; }

        public int HeaderPostingAccounts { get; set; }
        public int LeafAccountsWithChildren { get; set; }
        /// <summary>«طبقه» حساب — فقط وقتی ستون در جدول موجود است در خلاصه می‌آید.</summary>
        public bool HasFamilyColumn { get; set; }
        public int FamilyIssues { get; set; }
        public int DormantRoles { get; set; }
        public decimal MemoDifference { get; set; }
        /// <summary>
        /// Get-only, so callers add findings to this list rather than replacing it; the three count
        /// properties below read from it.
        /// </summary>
        public List<ChartComplianceItem> Items { get; } = new List<ChartComplianceItem>();

        /// <summary>
        /// True for any Standard value other than Uas2026; Summary uses it to pick its closing
        /// sentence.
        /// </summary>
        public bool IsInformationalOnly
        {
            get { return Standard != Accounts.Chart.ChartStandard.Uas2026; }
        }

        public int DangerCount
        {
            // Recounted with LINQ over all Items on every access, so reading it in a loop rescans
            // the list each time.
            get { return Items.Count(x => x.Severity == ChartComplianceSeverity.Danger); }
        }

        public int WarningCount
        {
            get { return Items.Count(x => x.Severity == ChartComplianceSeverity.Warning); }
        }

        public int InfoCount
        {
            get { return Items.Count(x => x.Severity == ChartComplianceSeverity.Info); }
        }

        public string StandardCaption
        {
            // Only two captions exist: any standard other than Uas2026 is labelled as having no
            // standard.
            get { return Standard == Accounts.Chart.ChartStandard.Uas2026 ? "استاندارد UAS 2026" : "بدون استاندارد"; }
        }

        public string Summary
        {
            get
            {
                // Every number is formatted with the invariant culture, so digits stay Latin
                // whatever the thread culture is; the family clause and the final sentence are the
                // only conditional parts.
                return "گزارش بازبینی حسابها در " + StandardCaption + ": " + AccountsCount.ToString(CultureInfo.InvariantCulture) +
                       " حساب تعریف شده که " + AccountsOutsideGuide.ToString(CultureInfo.InvariantCulture) + " حساب خارج چارچوب راهنما. " +
                       AnalyticAccounts.ToString(CultureInfo.InvariantCulture) + " حساب تفصیلی، " + RolesResolved.ToString(CultureInfo.InvariantCulture) + " از " +
                       RolesChecked.ToString(CultureInfo.InvariantCulture) + " نقش حسابِ سطح ۱ یافت شد (" + RolesViaAlias.ToString(CultureInfo.InvariantCulture) +
                       " از طریق نام جایگزین، " + RolesUnresolved.ToString(CultureInfo.InvariantCulture) + " یافت نشد، " +
                       RolesTypeMismatch.ToString(CultureInfo.InvariantCulture) + " ناهمخوان با پیشگر). " +
                       PrefixesMissing.ToString(CultureInfo.InvariantCulture) + " از " + PrefixesChecked.ToString(CultureInfo.InvariantCulture) + " گروه‌های پیشگری خالی. " +
                       HeaderPostingAccounts.ToString(CultureInfo.InvariantCulture) + " حساب سرگروه که هنوز گردش دارند. حساب‌های برگی که گروه فرعی دارند: " +
                       LeafAccountsWithChildren.ToString(CultureInfo.InvariantCulture) +
                       (HasFamilyColumn ? ". طبقه حسابها در جدول موجود: " + FamilyIssues.ToString(CultureInfo.InvariantCulture) +
                                          " منتج به ناسازگاری، نقش‌های فاقد طبقه مناسب: " + DormantRoles.ToString(CultureInfo.InvariantCulture) : string.Empty) +
                       ". تعداد نقص‌های خطرزا: " + DangerCount.ToString(CultureInfo.InvariantCulture) + "، هشدار: " + WarningCount.ToString(CultureInfo.InvariantCulture) +
                       "، توضیح: " + InfoCount.ToString(CultureInfo.InvariantCulture) +
                       (IsInformationalOnly
                           ? " این ستون در استاندارد UAS 2026 فعال شده است."
                           : " در استاندارد UAS 2025 ستونهای پیشگزار بر الگوی الزامی آن استاندارد تحمیل نشده است.");
            }
        }
    }
}
