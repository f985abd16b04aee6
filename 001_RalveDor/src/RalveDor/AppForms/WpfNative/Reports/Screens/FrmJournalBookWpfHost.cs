/*
 * Defines a journal book report host that takes its permission key and title from localized
 * strings and builds a JournalBookReport surface, plus field-only holders for that report's loaded
 * data, totals, counts and register heads.
 */
using RalveDor.AppForms.WpfNative.Reports;
using SalesStatements;

namespace RalveDor.AppForms.WpfNative.Reports.Screens {
    public sealed class FrmJournalBookWpfHost : MelroliaReportHost {
        protected override string LegacyPermissionKey => Localization2.UiStrings.aHL();
        protected override string TitleText => Localization2.UiStrings.aHl();

        /// <summary>
        /// Hands both this host and the given permissions to each new report surface.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions) => new JournalBookReport(this, permissions);
    }
}

namespace SalesStatements {
    using System.Collections.Generic;
    using System.Data;
    using RalveDor.AppForms.WpfNative.Reports;

    internal sealed class JournalBookData {
        public DataSet Data;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public StatementRow Total;
        public int EntryCount;
        public int UnbalancedCount;
        /// <summary>
        /// Amounts default to two decimal places until another format is assigned.
        /// </summary>
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public ReportValidationState Validation = ReportValidationState.Empty;
    }

    internal sealed class RegisterHeadInfo {
        public int RegHeadId;
        public string RegHeadCode;
    }
}
