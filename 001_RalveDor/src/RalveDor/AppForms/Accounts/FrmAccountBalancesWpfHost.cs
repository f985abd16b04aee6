/*
 * Hosts the account balances report in the shared report host, supplying the permission key and
 * title from localized strings and building the report surface when asked. An optional parent
 * account code given at construction is stored and passed on to that surface.
 */
using System.Windows.Forms;
using RalveDor.AppClasses.Accounts;

namespace RalveDor.AppForms.Accounts
{
    public sealed class FrmAccountBalancesWpfHost : AppForms.WpfNative.Reports.DaqiqReportHost
    {
        private readonly string _initialParentAccountCode;

        /// <summary>
        /// Chains to the other constructor with null, so the report gets no initial parent account
        /// code.
        /// </summary>
        public FrmAccountBalancesWpfHost() : this(null)
        {
        }

        public FrmAccountBalancesWpfHost(string initialParentAccountCode)
        {
            _initialParentAccountCode = initialParentAccountCode;
        }

        protected override string LegacyPermissionKey
        {
            get { return global::Localization2.UiStrings.AccountBalancesPermissionKey(); }
        }

        protected override string TitleText
        {
            get { return global::Localization2.UiStrings.AccountBalancesTitle(); }
        }

        protected override AppForms.WpfNative.Reports.IReportSurface CreateReportSurface(AppForms.WpfNative.Reports.ReportPermissions permissions)
        {
            return new global::ItemEditor.AccountBalancesReport(this, permissions, _initialParentAccountCode);
        }
    }
}
