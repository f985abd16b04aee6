/*
 * Builds a right-to-left WPF view for choosing a company database and raises events for the
 * hosting form to handle; the view opens, creates and refreshes nothing itself. The host fills it
 * through setters: SetContext and SetActiveProfile fill the header lines, SetCards binds the card
 * list and preselects the last used name, and UpdateCompanyName and CompleteCompanyNames redraw
 * rows as company names arrive. SetBusy locks selection while the host works. The empty panel
 * shows only when SetCards gets null or an empty list. Two read-only properties report the
 * checkboxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// The database choice surface FrmSelectDatabase hosts: the company databases the form lists
    /// as cards, the signed-in user and server, the active connection profile, and the form's
    /// actions (open, create, refresh, connection settings, profile switch, cancel).
    /// </summary>
    public class DatabaseSelectWpfSurface : UserControl
    {
        /// <summary>
        /// _emptyTitle and _emptyBody sit inside _emptyPanel, so their text only shows while that
        /// panel is visible.
        /// </summary>
        private readonly TextBlock _context, _profile, _status, _message, _emptyTitle, _emptyBody;
        private readonly ListBox _cards;
        private readonly CheckBox _chkMelroliaOnly, _chkRemember;
        private readonly Button _btnSelect, _btnCreate, _btnRefresh;
        private readonly StackPanel _emptyPanel;

        /// <summary>
        /// Carries the selected card's DbName, or null when no card is selected, so handlers must
        /// accept null.
        /// </summary>
        public event Action<string> SelectRequested;
        public event Action CancelRequested;
        public event Action RefreshRequested;
        public event Action MelroliaOnlyChanged;
        public event Action CreateRequested;
        public event Action ConnectionSettingsRequested;
        public event Action<string> ProfileSwitchRequested;
        public event Action MinimizeRequested;

        public DatabaseSelectWpfSurface()
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            var root = new DockPanel { Margin = new Thickness(16) };
            var top = new StackPanel();
            top.Children.Add(FormKit.SectionTitle("اختيار قاعدة البيانات"));
            _context = FormKit.HelperText(string.Empty);
            _profile = FormKit.HelperText(string.Empty);
            top.Children.Add(_context);
            top.Children.Add(_profile);
            // Starts checked. MelroliaOnlyChanged is raised from Click, which fires on user clicks
            // but not when IsChecked is set in code.
            _chkMelroliaOnly = FormKit.Check("قواعد البرنامج فقط");
            _chkMelroliaOnly.IsChecked = true;
            _chkMelroliaOnly.Click += (s, e) => MelroliaOnlyChanged?.Invoke();
            _chkRemember = FormKit.Check("تذكّر اختياري");
            top.Children.Add(_chkMelroliaOnly);
            top.Children.Add(_chkRemember);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            var bottom = new StackPanel();
            _btnSelect = FormKit.PrimaryButton("فتح");
            _btnCreate = FormKit.PrimaryButton("شركة جديدة");
            _btnRefresh = FormKit.PrimaryButton("تحديث");
            var btnSettings = FormKit.PrimaryButton("إعدادات الاتصال");
            var btnMinimize = FormKit.PrimaryButton("تصغير");
            var btnCancel = FormKit.PrimaryButton("إلغاء");
            // The Open button and a double-click on the list send the same value, built the same
            // way.
            _btnSelect.Click += (s, e) => SelectRequested?.Invoke((_cards.SelectedItem as DbCardModel)?.DbName);
            _btnCreate.Click += (s, e) => CreateRequested?.Invoke();
            _btnRefresh.Click += (s, e) => RefreshRequested?.Invoke();
            btnSettings.Click += (s, e) => ConnectionSettingsRequested?.Invoke();
            btnMinimize.Click += (s, e) => MinimizeRequested?.Invoke();
            btnCancel.Click += (s, e) => CancelRequested?.Invoke();
            bottom.Children.Add(FormKit.ButtonRow(_btnSelect, _btnCreate, _btnRefresh, btnSettings, btnMinimize, btnCancel));
            _status = FormKit.HelperText(string.Empty);
            _message = FormKit.HelperText(string.Empty);
            _message.Foreground = FormKit.DangerBrush();
            bottom.Children.Add(_status);
            bottom.Children.Add(_message);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            _emptyTitle = FormKit.SectionTitle(string.Empty);
            _emptyBody = FormKit.HelperText(string.Empty);
            _emptyPanel = new StackPanel { Visibility = Visibility.Collapsed };
            _emptyPanel.Children.Add(_emptyTitle);
            _emptyPanel.Children.Add(_emptyBody);
            // Docked to the top after the header, so when visible it sits between the header and
            // the list.
            DockPanel.SetDock(_emptyPanel, Dock.Top);
            root.Children.Add(_emptyPanel);

            _cards = new ListBox { DisplayMemberPath = nameof(DbCardModel.DbName) };
            _cards.MouseDoubleClick += (s, e) => SelectRequested?.Invoke((_cards.SelectedItem as DbCardModel)?.DbName);
            // Added last and given no dock, so the DockPanel's last child fills the space left by
            // the top, bottom and empty panels.
            root.Children.Add(_cards);
            Content = root;
        }

        /// <summary>
        /// IsChecked is nullable; comparing to true makes null count as unchecked.
        /// </summary>
        public bool MelroliaOnlyChecked => _chkMelroliaOnly.IsChecked == true;
        public bool RememberChecked => _chkRemember.IsChecked == true;

        /// <summary>
        /// For example, SetContext(null, "srv") shows " @ srv", because each null becomes an empty
        /// string.
        /// </summary>
        public void SetContext(string userName, string server) => _context.Text = (userName ?? string.Empty) + " @ " + (server ?? string.Empty);
        public void SetActiveProfile(string profileName, bool isLocal) => _profile.Text = (profileName ?? string.Empty) + (isLocal ? " (محلي)" : string.Empty);
        public void SetStatus(string text) => _status.Text = text ?? string.Empty;
        public void ShowMessage(string text) => _message.Text = text ?? string.Empty;
        public void ClearMessage() => _message.Text = string.Empty;
        public void SetCreateVisible(bool visible) => _btnCreate.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        public void SetBusy(bool busy, string text)
        {
            // The chained assignment gives all three the same value. Create, settings, minimize
            // and cancel stay enabled while busy. SetBusy(false, ...) leaves the status text
            // unchanged.
            _btnSelect.IsEnabled = _btnRefresh.IsEnabled = _cards.IsEnabled = !busy;
            if (busy) _status.Text = text ?? string.Empty;
        }

        public void SetEmptyText(string title, string body)
        {
            _emptyTitle.Text = title ?? string.Empty;
            _emptyBody.Text = body ?? string.Empty;
        }

        public void ResetEmptyText() => SetEmptyText(string.Empty, string.Empty);

        /// <summary>Lists the databases by name, the last used one selected.</summary>
        public void SetCards(List<DbCardModel> cards, string lastUsed)
        {
            _cards.ItemsSource = cards;
            _emptyPanel.Visibility = cards == null || cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Runs after ItemsSource is replaced, so the lookup searches the new list. The bool
            // result is ignored.
            TrySelectDb(lastUsed);
        }

        /// <summary>Shows a company name fetched for one database card.</summary>
        public void UpdateCompanyName(string dbName, string companyName)
        {
            // Matches DbName case-insensitively and takes the first match. When no list is bound
            // or no card matches, the call does nothing. Items.Refresh makes the list re-read its
            // items after the card is changed.
            var card = (_cards.ItemsSource as IEnumerable<DbCardModel>)?.FirstOrDefault(c => string.Equals(c.DbName, dbName, StringComparison.OrdinalIgnoreCase));
            if (card == null) return;
            card.CompanyName = companyName;
            _cards.Items.Refresh();
        }

        /// <summary>All names are fetched: the list is redrawn once more with them.</summary>
        public void CompleteCompanyNames() => _cards.Items.Refresh();

        /// <summary>
        /// Returns false when no list is bound or no name matches case-insensitively. On a match it
        /// selects the card and scrolls it into view.
        /// </summary>
        public bool TrySelectDb(string dbName)
        {
            var card = (_cards.ItemsSource as IEnumerable<DbCardModel>)?.FirstOrDefault(c => string.Equals(c.DbName, dbName, StringComparison.OrdinalIgnoreCase));
            if (card == null) return false;
            _cards.SelectedItem = card;
            _cards.ScrollIntoView(card);
            return true;
        }
    }
}
