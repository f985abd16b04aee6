/*
 * Plain data for the disclosure catalog view: a DisclosureGroup carries a name and two brushes and
 * owns a list of DisclosureTile entries. Each tile points back to its group and holds its report
 * definition, permission and suggestion flags, and the WPF elements for its card, state pill and
 * amount.
 */
using System.Windows.Controls;
using RalveDor.AppReports.Accounts;

namespace ItemCatalog.Views
{
    internal sealed class DisclosureGroup
    {
        public string Name;
        public System.Windows.Media.SolidColorBrush Accent;
        public System.Windows.Media.SolidColorBrush Soft;
        public readonly System.Collections.Generic.List<DisclosureTile> Tiles = new System.Collections.Generic.List<DisclosureTile>();
    }

    internal sealed class DisclosureTile
    {
        public string Code, Caption, DefinitionCode;
        public string PermissionKey = Localization2.UiStrings.ahh();
        public DisclosureReportKind? Kind;
        public int Order;
        public DisclosureGroup Group;
        public DisclosureDefinition Definition;
        public bool Allowed;
        public bool Suggested;
        public Border Card;
        public TextBlock SubLine;
        public Border StatePill;
        public TextBlock StateText;
        public RalveDor.AppForms.WpfNative.Reports.AmountTextBlock Amount;

        /// <summary>
        /// True only for the two aging report kinds; a null Kind gives false.
        /// </summary>
        public bool IsAging { get { return Kind == DisclosureReportKind.AgingReceivables || Kind == DisclosureReportKind.AgingPayables; } }
    }
}
