/*
 * Holds the chosen comparison source, its fiscal year and dates, and derives a short code and a
 * display caption from them. The properties are independent and unchecked. A non-blank
 * RejectionMessage marks the result as rejected and replaces the caption.
 */
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Data.Common;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// نتيجة اختيار فترة المقارنة داخل واجهة إنشاء واحدة.
    /// </summary>
    public sealed class FinancialComparisonSourceResult
    {
        public FinancialComparisonPreviousSource Source { get; set; }
        public int? PreviousFiscalYearId { get; set; }
        public DateTime? PreviousAsOfDate { get; set; }
        public DateTime? ManualSnapshotDate { get; set; }
        public int? ManualBalancesFiscalYearId { get; set; }
        public bool OpeningEntryPosted { get; set; }

        /// <summary>
        /// يحتفظ بتاريخ الطلب الأصلي دائماً حتى لو عُدِّل التاريخ المُعروض
        /// لمواءمة اسم السنة المرجعية. هذا يمنع فقدان نية المستخدم أو إخفاء السبب عنه.
        /// </summary>
        public int? RequestedPreviousFiscalYearId { get; set; }
        public DateTime? RequestedPreviousAsOfDate { get; set; }
        public bool PreviousAsOfDateShifted { get; set; }

        /// <summary>
        /// True only when Source is Manual.
        /// </summary>
        public bool UseManualPrevious
        {
            get { return Source == FinancialComparisonPreviousSource.Manual; }
        }
        public string SourceCode
        {
            // Manual maps to MANUAL and FiscalYear maps to FY. Every other Source value falls
            // through to OPENING.
            get { return Source == FinancialComparisonPreviousSource.Manual ? "MANUAL" : (Source == FinancialComparisonPreviousSource.FiscalYear ? "FY" : "OPENING"); }
        }
        public string SourceCaption
        {
            get
            {
                // Rejection is checked first, so a rejected result shows its message whatever the
                // source.
                if (IsRejected)
                    return RejectionMessage;
                if (Source == FinancialComparisonPreviousSource.Manual)
                {
                    // For Manual, a set PreviousFiscalYearId selects the known chart of accounts
                    // caption, otherwise the standalone one. A snapshot date is appended as
                    // yyyy/MM/dd in the invariant culture.
                    string baseCaption = PreviousFiscalYearId.HasValue
                        ? "قوائم يدوية بدليل حسابات معروف"
                        : "قوائم يدوية بدليل حسابات مستقل";
                    return ManualSnapshotDate.HasValue
                        ? baseCaption + " - خط الأساس " + ManualSnapshotDate.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)
                        : baseCaption;
                }
                if (Source == FinancialComparisonPreviousSource.FiscalYear)
                {
                    string baseLabel = PreviousAsOfDate.HasValue
                        ? "أرصدة حتى " + PreviousAsOfDate.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)
                        : "أرصدة كاملة للسنة الماضية";
                    // The shift note is appended only when PreviousAsOfDateShifted is set. Nothing
                    // in this class sets it.
                    return PreviousAsOfDateShifted
                        ? baseLabel + " - مواءمة البداية على أول يوم من تاريخ المشروع"
                        : baseLabel;
                }
                // Any source that is neither Manual nor FiscalYear gets the opening entry caption.
                return "القيد الافتتاحي";
            }
        }
        public bool IsRejected
        {
            // A null, empty or whitespace-only message counts as not rejected.
            get { return !string.IsNullOrWhiteSpace(RejectionMessage); }
        }
        public string RejectionMessage { get; set; }
    }
}
