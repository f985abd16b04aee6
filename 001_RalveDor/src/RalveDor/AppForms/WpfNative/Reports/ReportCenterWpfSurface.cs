/*
 * Shows a right-to-left, searchable list of report entries and opens the picked one as a screen.
 * InitializeSurface loads the entries and fills the list; every change of the search text rebuilds
 * the list from those entries, and a double-click or Enter hands the selected entry's navigation
 * name to the host policy with a factory that creates the screen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalveDor.AppForms.Home;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// The report center: a search box over the report screens <see cref="ReportCenterCatalog"/>
    /// lists; double-click or Enter opens the chosen one through the navigation.
    /// </summary>
    public sealed class ReportCenterWpfSurface : UserControl
    {
        private readonly TextBox _search = new TextBox { Margin = new Thickness(12), Height = 30 };
        private readonly ListBox _list = new ListBox { Margin = new Thickness(12, 0, 12, 12) };
        /// <summary>
        /// Starts empty, so a filter run before InitializeSurface shows no items.
        /// </summary>
        private IReadOnlyList<ReportCenterEntry> _entries = new ReportCenterEntry[0];

        public ReportCenterWpfSurface()
        {
            FlowDirection = FlowDirection.RightToLeft;
            DockPanel root = new DockPanel();
            DockPanel.SetDock(_search, Dock.Top);
            root.Children.Add(_search);
            // Added after the docked search box, the list becomes the DockPanel's last child and
            // fills the remaining space.
            root.Children.Add(_list);
            Content = root;
            _search.TextChanged += delegate { ApplyFilter(); };
            _list.MouseDoubleClick += delegate { OpenSelected(); };
            _list.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) OpenSelected(); };
        }

        public void InitializeSurface()
        {
            // Each call rebuilds the entries and reapplies whatever search text is already typed.
            _entries = ReportCenterCatalog.Build();
            ApplyFilter();
            _search.Focus();
        }

        private void ApplyFilter()
        {
            string[] terms = ReportCenterCatalog.SplitTerms(_search.Text);
            _list.Items.Clear();
            foreach (ReportCenterEntry entry in _entries.Where(e => ReportCenterCatalog.Matches(e, terms)))
            {
                // Tag keeps the entry itself so OpenSelected can read it back from the selected
                // item.
                _list.Items.Add(new ListBoxItem { Content = entry.GroupTitle + " — " + entry.Title, ToolTip = entry.Description, Tag = entry });
            }
        }

        private void OpenSelected()
        {
            ListBoxItem item = _list.SelectedItem as ListBoxItem;
            ReportCenterEntry entry = item != null ? item.Tag as ReportCenterEntry : null;
            // Nothing opens when no item is selected or the entry has a blank navigation name.
            if (entry == null || string.IsNullOrWhiteSpace(entry.NavName))
            {
                return;
            }
            DaqiqScreenHostPolicy.OpenByPolicy(entry.NavName, () => NavigationRouter.CreateScreen(entry.NavName), System.Windows.Forms.Form.ActiveForm);
        }
    }
}
