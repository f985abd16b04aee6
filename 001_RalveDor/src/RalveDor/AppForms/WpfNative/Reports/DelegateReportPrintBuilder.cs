/*
 * Adapts two delegates to IReportPrintBuilder. Build passes the request and print settings to the
 * required build function and returns its report, while Supports uses the optional predicate when
 * one is given.
 */
using System;
using DevExpress.XtraReports.UI;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed class DelegateReportPrintBuilder : IReportPrintBuilder
    {
        private readonly Func<ReportOutputRequest, ReportPrintSettings, XtraReport> _build;
        private readonly Func<MelroliaPrintTemplate, bool> _supports;

        public DelegateReportPrintBuilder(Func<ReportOutputRequest, ReportPrintSettings, XtraReport> build, Func<MelroliaPrintTemplate, bool> supports = null)
        {
            _build = build ?? throw new ArgumentNullException(nameof(build));
            _supports = supports;
        }

        public bool Supports(MelroliaPrintTemplate template)
        {
            // With no predicate, only the Official and Analytical templates count as supported,
            // and any other template value yields false.
            return _supports == null ? template == MelroliaPrintTemplate.Official || template == MelroliaPrintTemplate.Analytical : _supports(template);
        }

        public XtraReport Build(ReportOutputRequest request, ReportPrintSettings settings)
        {
            return _build(request, settings);
        }
    }
}
