/*
 * Trial-balance report screen that plugs into the shared report host by supplying its permission
 * key, title text and a TrialBalanceReport surface built from this host and the given permissions.
 */
#nullable disable
using RalveDor.AppForms.Reports;
using RalveDor.Models;
using RalveDor.Models.UI;
using ItemCatalog.Views;
using Localization2;

namespace RalveDor.AppForms.WpfNative.Reports.Screens;

/// <summary>
/// Trial-balance report host.
/// </summary>
public sealed class FrmTrialBalanceWpfHost : MelroliaReportHost
{
    protected override string LegacyPermissionKey => UiStrings.ReportsTrialBalance();

    protected override string TitleText => UiStrings.ReportTrialBalanceTitle();

    protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        => new TrialBalanceReport(this, permissions);
}
