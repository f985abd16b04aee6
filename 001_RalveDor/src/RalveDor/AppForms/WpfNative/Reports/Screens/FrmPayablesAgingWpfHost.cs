/*
 * Supplies the payables aging screen. The host records whether the Diwan layout is wanted and
 * builds a PayablesAgingSurface. That surface fills the shared aging base with payables captions
 * and guide lines, and it gets its rows from a KashfHisab AP aging build. ApplyDiwanLayout may be
 * called before or after the surface exists: the flag is kept in _diwan and applied at creation,
 * or passed straight to a surface that already exists.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.Classes;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// مضيف WPF الأصلي لخروج الذمم الدائنة المستحقة.
    /// </summary>
    public sealed class FrmPayablesAgingWpfHost : MelroliaReportHost
    {
        /// <summary>
        /// The same key appears as ReportCode in PayablesProfile below.
        /// </summary>
        protected override string LegacyPermissionKey { get { return "API"; } }
        protected override string TitleText { get { return "أعمار الذمم الدائنة"; } }
        private global::App.AgingReports.PayablesAgingSurface _surface;
        private bool _diwan;
        /// <summary>
        /// A surface that already exists is updated at once. Otherwise the stored flag is picked up
        /// in CreateReportSurface.
        /// </summary>
        public void ApplyDiwanLayout(bool enabled)
        {
            _diwan = enabled;
            if (_surface != null) _surface.SetPresetDiwan(enabled);
        }
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            _surface = new global::App.AgingReports.PayablesAgingSurface(this, permissions);
            // Only a true flag is pushed at creation, so a surface built while the flag is false
            // gets no SetPresetDiwan call.
            if (_diwan) _surface.SetPresetDiwan(true);
            return _surface;
        }
    }
}

namespace App.AgingReports
{
    internal sealed class PayablesAgingSurface : global::SalesStatements.AgingReportBase
    {
        /// <summary>
        /// One static captions set is shared by every instance. It names the unapplied_debit column
        /// and the titles for the normal and Diwan print layouts.
        /// </summary>
        private static readonly global::SalesStatements.ReportCaptions PayablesProfile = new global::SalesStatements.ReportCaptions
        {
            ReportCode = "API",
            CaptionHeader = "فواتير موردين غير مسددة",
            UnappliedColumn = "unapplied_debit",
            UnappliedCaption = "مدفوعات غير مطبقة",
            NetCaption = "صافي الأرصدة المستحقة",
            PaperTitle = "تقرير أعمار الذمم الدائنة",
            DiwanPaperTitle = "مركز بيانات الشركات - أعمار الذمم الدائنة",
            NotAgedCaption = "غير مستحق أو مقبول"
        };
        public PayablesAgingSurface(RalveDor.AppForms.WpfNative.Reports.DaqiqReportHost host, RalveDor.AppForms.WpfNative.Reports.ReportPermissions permissions)
            : base(host, permissions, PayablesProfile, "أعمار الذمم الدائنة") { }
        protected override string IdleTitle { get { return "تقرير أعمار الذمم الدائنة"; } }
        protected override string NoDataTitle { get { return "لا توجد قيود للذمم الدائنة ضمن الفلاتر المحددة"; } }
        protected override string NoDataHint { get { return "قد تكون الشجرة المختارة من حساب غير دائن أو قد تكون جميع الفواتير مسددة حتى التاريخ المحدد."; } }
        protected override string LoadFailedMessage { get { return "تعذر تحميل تقرير أعمار الذمم الدائنة."; } }
        protected override IEnumerable<ChartFamily> GuideLines
        {
            get { return UasStatementMap.Disclosures.PayableLines; }
        }
        /// <summary>
        /// Aging is measured at the midnight of the DateTo date, because .Date drops the time. The
        /// three bucket boundaries are passed in order. The only scope set on KashfHisab is the
        /// fiscal year, and the result is its Dt_APAging table.
        /// </summary>
        protected override DataTable QueryRows(ReportQuery query, global::SalesStatements.AgingBuckets buckets, CancellationToken token)
        {
            var aging = new KashfHisab { CurrentFiscalYearID = query.FiscalYearId };
            aging.Build_AgingAP(query.DateTo.Date, buckets.FirstBoundary, buckets.SecondBoundary, buckets.ThirdBoundary);
            return aging.Dt_APAging;
        }
    }
}
