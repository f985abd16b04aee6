/*
 * Lists a snapshot's notifications as clickable rows in a right-to-left window. The constructor
 * stores two callbacks, builds a refresh button under a scrolling list and fills the list. Refresh
 * awaits the reload callback and rebuilds the list from its result. Clicking an enabled row closes
 * the window and hands that row's navigation name and title to the open callback.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppForms.Home.Modern;

namespace RalveDor.AppForms.Home.Notifications
{
    /// <summary>
    /// The notification centre dialog of the modern window: every item of the snapshot, most
    /// severe first, a refresh that reloads through the given callback, and a click that closes
    /// the dialog and opens the item's target through the other callback.
    /// </summary>
    public sealed class NotificationCenterWindow : Window
    {
        private readonly Func<Task<NotificationSnapshot>> _reload;
        private readonly Action<string, string> _openTarget;
        private readonly StackPanel _items = new StackPanel();

        public NotificationCenterWindow(NotificationSnapshot snapshot, Func<Task<NotificationSnapshot>> reload, Action<string, string> openTarget)
        {
            _reload = reload;
            _openTarget = openTarget;
            Width = 460;
            Height = 560;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = ModernShellTheme.UiFont;
            Title = nameof(NotificationCenterWindow);

            Button refresh = ModernShellTheme.PrimaryButton(nameof(refresh), ModernShellTheme.Glyphs.Refresh);
            refresh.Margin = new Thickness(12);
            refresh.HorizontalAlignment = HorizontalAlignment.Left;
            // The button is disabled while the reload is awaited, so clicks cannot start
            // overlapping reloads; finally re-enables it even if the reload throws.
            refresh.Click += async (s, e) =>
            {
                refresh.IsEnabled = false;
                try { Fill(await _reload()); }
                finally { refresh.IsEnabled = true; }
            };
            DockPanel root = new DockPanel();
            // Docked to the bottom and added first, so the scroll viewer added last fills the
            // remaining space.
            DockPanel.SetDock(refresh, Dock.Bottom);
            root.Children.Add(refresh);
            root.Children.Add(new ScrollViewer { Content = _items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
            Fill(snapshot);
        }

        private void Fill(NotificationSnapshot snapshot)
        {
            // Clearing first lets a refresh replace the old rows; a null snapshot leaves the list
            // empty.
            _items.Children.Clear();
            if (snapshot == null) return;
            // Most severe first, then higher Priority: an item with severity 2 and priority 1
            // comes before one with severity 1 and priority 5.
            foreach (NotificationItem item in snapshot.Items.OrderByDescending(i => (int)i.Severity).ThenByDescending(i => i.Priority))
            {
                StackPanel text = new StackPanel();
                text.Children.Add(new TextBlock { Text = item.Title ?? string.Empty, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = ModernShellTheme.Text });
                if (!string.IsNullOrWhiteSpace(item.Message))
                    text.Children.Add(new TextBlock { Text = item.Message, TextWrapping = TextWrapping.Wrap, Foreground = ModernShellTheme.Muted });
                // Rows without a navigation name are shown but disabled, so they cannot be
                // clicked.
                Button row = new Button
                {
                    Style = ModernShellTheme.GhostButtonStyle, Content = text, Padding = new Thickness(10, 6, 10, 6),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(6, 1, 6, 1),
                    IsEnabled = !string.IsNullOrWhiteSpace(item.ActionNavName), ToolTip = item.ActionTitle
                };
                // Read now, so the click handler uses the values the row was built from.
                string nav = item.ActionNavName;
                string title = item.ActionTitle;
                row.Click += (s, e) =>
                {
                    // The dialog closes before the target opens; with no open callback, a click
                    // only closes it.
                    Close();
                    _openTarget?.Invoke(nav, title);
                };
                _items.Children.Add(row);
            }
        }
    }
}
