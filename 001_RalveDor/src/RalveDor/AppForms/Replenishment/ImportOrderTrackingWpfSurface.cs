/*
 * Shows import orders with their shipment tracking fields and lets an editor link an order to a
 * purchase invoice or save its status, shipment mode and ETA. Reload fetches orders from
 * PurchaseOrderTrackingService into _ordersTable, adds display names for the mode and status
 * codes, and fills three stat cards. Selecting a row runs LoadLines, which fetches that order's
 * lines and copies its status, mode and ETA into the header editors. DoLink and DoSaveStatus read
 * the selected row and those editors, call the service, then reload. Every handler runs through
 * SafeRun, which logs any exception and shows it in the info bar instead of letting it propagate.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.Replenishment;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppForms.Replenishment
{
    /// <summary>
    /// متابعة طلبات الاستيراد: تتبع الشحن + ربط الطلب بفاتورة الشراء.
    /// </summary>
    public sealed class ImportOrderTrackingWpfSurface : UserControl
    {
        /// <summary>
        /// A single service instance is created per surface and shared by all loads, links and
        /// saves.
        /// </summary>
        private readonly PurchaseOrderTrackingService _service = new PurchaseOrderTrackingService(null);
        /// <summary>
        /// Fixed by the host. It disables the link and save buttons and is checked again inside
        /// DoLink and DoSaveStatus.
        /// </summary>
        private readonly bool _canEdit;
        private readonly int _userId;
        /// <summary>
        /// Optional. When it is null, DoLink links the invoice without asking first.
        /// </summary>
        private readonly Func<string, string, bool> _confirm;

        private DataGrid _orders, _lines;
        /// <summary>
        /// Holds the most recent load and is replaced on every Reload.
        /// </summary>
        private DataTable _ordersTable;
        private TextBlock _info, _statOpen, _statLate, _statRemaining;

        private CheckBox _openOnly;
        private TextBox _invoiceNo;
        private ComboBox _status, _mode;
        private DatePicker _eta;
        private Button _btnLink, _btnSaveStatus;

        public ImportOrderTrackingWpfSurface(bool canEdit, int userId, Func<string, string, bool> confirm = null)
        {
            _canEdit = canEdit;
            _userId = userId;
            _confirm = confirm;

            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            Content = BuildLayout();
            // The first load waits for Loaded and runs through SafeRun, so a failure shows in the
            // info bar instead of breaking construction.
            Loaded += delegate { SafeRun(Reload, UiStrings.GPb()); };
        }

        private UIElement BuildLayout()
        {
            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Rows 0 to 2 size to their content, and the leftover height is split 3:2 between the
            // orders grid and the lines grid; for example, 500 px left over gives 300 and 200.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });

            UIElement header = BuildHeader();
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            UIElement stats = BuildStats();
            Grid.SetRow(stats, 1);
            root.Children.Add(stats);

            _info = new TextBlock { Text = UiStrings.Gog() };
            Border infoBar = FormKit.InfoBar(_info);
            infoBar.Margin = new Thickness(6, 10, 6, 10);
            Grid.SetRow(infoBar, 2);
            root.Children.Add(infoBar);

            Border ordersCard = FormKit.Card(new Thickness(0), 14, BuildOrdersGrid());
            ordersCard.Margin = new Thickness(6, 0, 6, 8);
            Grid.SetRow(ordersCard, 3);
            root.Children.Add(ordersCard);

            Border linesCard = FormKit.Card(new Thickness(0), 14, BuildLinesGrid());
            linesCard.Margin = new Thickness(6, 0, 6, 0);
            Grid.SetRow(linesCard, 4);
            root.Children.Add(linesCard);

            return root;
        }

        private UIElement BuildHeader()
        {
            var actions = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 12) };

            var refresh = FormKit.ActionButton(UiStrings.HX(), FormKit.PrimaryBrush(), Brushes.White, 100);
            refresh.Click += delegate { SafeRun(Reload, UiStrings.GPC()); };
            actions.Children.Add(refresh);

            _openOnly = FormKit.Check(UiStrings.GoH());
            // IsChecked is set before the Checked and Unchecked handlers are attached, so this
            // default does not trigger a Reload during construction.
            _openOnly.IsChecked = true;
            _openOnly.Margin = new Thickness(12, 0, 8, 0);
            _openOnly.VerticalAlignment = VerticalAlignment.Center;
            _openOnly.Checked += delegate { SafeRun(Reload, UiStrings.GPc()); };
            _openOnly.Unchecked += delegate { SafeRun(Reload, UiStrings.GPD()); };
            actions.Children.Add(_openOnly);

            _invoiceNo = new TextBox { Width = 130, Height = 34, Padding = new Thickness(8, 6, 8, 6) };
            actions.Children.Add(LabeledField(UiStrings.Goh(), _invoiceNo));

            _btnLink = FormKit.ActionButton(UiStrings.GoI(), FormKit.SuccessBrush(), Brushes.White, 165);
            _btnLink.Margin = new Thickness(8, 16, 0, 0);
            _btnLink.IsEnabled = _canEdit;
            _btnLink.Click += delegate { SafeRun(DoLink, UiStrings.GPd()); };
            actions.Children.Add(_btnLink);

            _status = new ComboBox { Width = 140, Height = 34 };
            // There are seven entries for status codes 0 to 6, so a status code can be used
            // directly as SelectedIndex.
            for (int i = 0; i <= 6; i++) _status.Items.Add(MelroliaReplenishment.OrderStatusName(i));
            actions.Children.Add(LabeledField(UiStrings.bUC(), _status));

            _mode = new ComboBox { Width = 100, Height = 34 };
            // Mode codes 1 to 3 sit at indices 0 to 2; LoadLines and DoSaveStatus shift between
            // them by one.
            _mode.Items.Add(MelroliaReplenishment.ShipmentModeName(1));
            _mode.Items.Add(MelroliaReplenishment.ShipmentModeName(2));
            _mode.Items.Add(MelroliaReplenishment.ShipmentModeName(3));
            actions.Children.Add(LabeledField(UiStrings.Goi(), _mode));

            _eta = new MelroliaDatePicker { Width = 130, Height = 34 };
            actions.Children.Add(LabeledField(UiStrings.GoJ(), _eta));

            _btnSaveStatus = FormKit.OutlineActionButton(UiStrings.Goj(), 150, false);
            _btnSaveStatus.Margin = new Thickness(8, 16, 0, 0);
            _btnSaveStatus.IsEnabled = _canEdit;
            _btnSaveStatus.Click += delegate { SafeRun(DoSaveStatus, UiStrings.GPE()); };
            actions.Children.Add(_btnSaveStatus);

            return actions;
        }

        /// <summary>
        /// Places a small muted caption above an editor.
        /// </summary>
        private static FrameworkElement LabeledField(string label, FrameworkElement field)
        {
            return new StackPanel
            {
                Margin = new Thickness(8, 0, 4, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = label, FontSize = 11, Foreground = FormKit.MutedBrush(),
                        Margin = new Thickness(2, 0, 2, 3)
                    },
                    field
                }
            };
        }

        private UIElement BuildStats()
        {
            // Each stat shows UiStrings.RP() until the first Reload replaces it.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
            _statOpen = StatValue(UiStrings.RP()); _statLate = StatValue(UiStrings.RP()); _statRemaining = StatValue(UiStrings.RP());
            grid.Children.Add(FormKit.StatCard(UiStrings.GoK(), _statOpen, UiStrings.Ezi(), FormKit.SoftInfoBrush(), null));
            grid.Children.Add(FormKit.StatCard(UiStrings.Gok(), _statLate, UiStrings.aor(), FormKit.SoftInfoBrush(), null));
            grid.Children.Add(FormKit.StatCard(UiStrings.GoL(), _statRemaining, UiStrings.BCh(), FormKit.SoftInfoBrush(), null));
            return grid;
        }

        private static TextBlock StatValue(string text)
        {
            return new TextBlock { Text = text, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush() };
        }

        private UIElement BuildOrdersGrid()
        {
            _orders = FormKit.MakeGrid();
            FormKit.AddColumn(_orders, UiStrings.mi(), UiStrings.fED(), 120, null, false, false, false);
            FormKit.AddRoleColumn(_orders, UiStrings.GOj(), UiStrings.ZB(), MelroliaColumnRole.PrimaryText, 180, null, false);
            FormKit.AddColumn(_orders, UiStrings.Gol(), UiStrings.GoM(), 80, null, false, false, false);
            FormKit.AddColumn(_orders, UiStrings.Gom(), UiStrings.bUC(), 110, null, false, false, false);
            FormKit.AddColumn(_orders, UiStrings.GoN(), UiStrings.GoJ(), 120, UiStrings.gv(), false, false, false);
            FormKit.AddColumn(_orders, UiStrings.BZT(), UiStrings.Gon(), 90, null, true, false, false);
            FormKit.AddColumn(_orders, UiStrings.GoO(), UiStrings.daC(), 90, UiStrings.hm(), true, false, false);
            FormKit.AddColumn(_orders, UiStrings.Goo(), UiStrings.GoP(), 90, UiStrings.hm(), true, false, false);
            FormKit.AddColumn(_orders, UiStrings.bAG(), UiStrings.YR(), 90, UiStrings.hm(), true, false, false);
            FormKit.AddColumn(_orders, UiStrings.Gop(), UiStrings.GoQ(), 110, null, false, false, false);
            // Choosing another order reloads the lines grid and overwrites the status, mode and
            // ETA editors with that order's values.
            _orders.SelectionChanged += delegate { SafeRun(LoadLines, UiStrings.GPe()); };
            _orders.LoadingRow += delegate(object sender, DataGridRowEventArgs e) { HighlightLateRow(e); };
            return _orders;
        }

        /// <summary>
        /// A row whose UiStrings.BZT() value is above zero gets a light red background and the
        /// danger foreground; a missing value counts as 0. Both branches set the colours, so a row
        /// never keeps styling from a different item.
        /// </summary>
        private void HighlightLateRow(DataGridRowEventArgs e)
        {
            if (e == null || e.Row == null) return;
            var rv = e.Row.Item as DataRowView;
            if (rv == null) return;
            int late = FormKit.SafeInt(rv, UiStrings.BZT(), 0);
            if (late > 0)
            {
                e.Row.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
                e.Row.Foreground = FormKit.DangerBrush();
            }
            else
            {
                e.Row.Background = Brushes.White;
                e.Row.Foreground = FormKit.TextBrush();
            }
        }

        private UIElement BuildLinesGrid()
        {
            _lines = FormKit.MakeGrid();
            FormKit.AddColumn(_lines, UiStrings.ItemCodeField(), UiStrings.aDq(), 200, null, false, false, false);
            FormKit.AddColumn(_lines, UiStrings.ItemNameField(), UiStrings.XJ(), 90, null, false, false, false);
            FormKit.AddColumn(_lines, UiStrings.MZ(), UiStrings.XI(), 130, null, false, false, false);
            FormKit.AddColumn(_lines, UiStrings.GoO(), UiStrings.daC(), 110, UiStrings.hm(), true, false, false);
            FormKit.AddColumn(_lines, UiStrings.Goo(), UiStrings.GoP(), 110, UiStrings.hm(), true, false, false);
            FormKit.AddColumn(_lines, UiStrings.bAG(), UiStrings.YR(), 110, UiStrings.hm(), true, false, false);
            return _lines;
        }

        private void Reload()
        {
            // The checkbox decides whether only open orders are requested.
            _ordersTable = _service.GetOrders(_openOnly != null && _openOnly.IsChecked == true);
            // The display columns are added only when absent, so they are never added twice to a
            // table that already has them.
            if (!_ordersTable.Columns.Contains(UiStrings.Gol())) _ordersTable.Columns.Add(UiStrings.Gol(), typeof(string));
            if (!_ordersTable.Columns.Contains(UiStrings.Gom())) _ordersTable.Columns.Add(UiStrings.Gom(), typeof(string));

            int late = 0;
            decimal remaining = 0m;
            // Each row gets its mode and status names filled in, and the totals are tallied. For
            // example, late values 2, 0 and DBNull with remaining values 10.5, DBNull and 4 give
            // late = 1 and remaining = 14.5.
            foreach (DataRow r in _ordersTable.Rows)
            {
                r[UiStrings.Gol()] = MelroliaReplenishment.ShipmentModeName(FormKit.SafeInt(r, UiStrings.Goq(), 0));
                r[UiStrings.Gom()] = MelroliaReplenishment.OrderStatusName(FormKit.SafeInt(r, UiStrings.csY(), 0));
                if (r[UiStrings.BZT()] != DBNull.Value && Convert.ToInt32(r[UiStrings.BZT()]) > 0) late++;
                if (r[UiStrings.bAG()] != DBNull.Value) remaining += Convert.ToDecimal(r[UiStrings.bAG()]);
            }

            // Commits the filled-in names so the rows are no longer marked as modified.
            _ordersTable.AcceptChanges();
            _orders.ItemsSource = _ordersTable.DefaultView;

            // This counts every loaded row, which includes orders that are not open when the
            // checkbox is cleared.
            _statOpen.Text = _ordersTable.Rows.Count.ToString();
            _statLate.Text = late.ToString();
            _statRemaining.Text = RalveDor.Classes.DaqiqDecimalPrecision.FormatSmart(remaining);
            _info.Text = _ordersTable.Rows.Count == 0 ? UiStrings.Gor() : UiStrings.GoR();
        }

        /// <summary>
        /// Public entry points for the host's F5 and F3 keys, each wrapped in SafeRun.
        /// </summary>
        public void ShortcutRefresh() { SafeRun(Reload, UiStrings.GoS()); }
        public void ShortcutSaveStatus() { SafeRun(DoSaveStatus, UiStrings.Gos()); }

        private DataRowView Selected()
        {
            return _orders == null ? null : _orders.SelectedItem as DataRowView;
        }

        /// <summary>
        /// With no selection the lines grid is cleared and the editors keep their current values.
        /// </summary>
        private void LoadLines()
        {
            DataRowView rv = Selected();
            if (rv == null)
            {
                _lines.ItemsSource = null;
                return;
            }

            // A missing id becomes 0, and that 0 is still passed to the service.
            int orderId = FormKit.SafeInt(rv, UiStrings.mG(), 0);
            _lines.ItemsSource = _service.GetOpenOrderLines(orderId).DefaultView;

            _status.SelectedIndex = FormKit.SafeInt(rv, UiStrings.csY(), 0);
            int mode = FormKit.SafeInt(rv, UiStrings.Goq(), 1);
            // A mode outside 1 to 3 falls back to index 0, and a missing mode defaults to 1. For
            // example, mode 3 selects index 2 and mode 7 selects index 0.
            _mode.SelectedIndex = mode >= 1 && mode <= 3 ? mode - 1 : 0;
            // A DBNull ETA clears the date picker.
            _eta.SelectedDate = rv[UiStrings.GoN()] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(rv[UiStrings.GoN()]);
        }

        /// <summary>
        /// The checks run in order: edit right, a selected order, a non-empty invoice number, an
        /// invoice that resolves, then user confirmation. Each failed check except the confirmation
        /// writes its reason to the info bar.
        /// </summary>
        private void DoLink()
        {
            if (!_canEdit) { _info.Text = UiStrings.GoT(); return; }
            DataRowView rv = Selected();
            if (rv == null) { _info.Text = UiStrings.Got(); return; }

            string invoiceNo = (_invoiceNo.Text ?? string.Empty).Trim();
            if (invoiceNo.Length == 0) { _info.Text = UiStrings.GoU(); return; }

            int purchaseId = _service.ResolvePurchaseInvoiceId(invoiceNo);
            // An id of zero or below means no invoice matched.
            if (purchaseId <= 0) { _info.Text = UiStrings.Gou() + invoiceNo + UiStrings.GoV(); return; }

            int orderId = FormKit.SafeInt(rv, UiStrings.mG(), 0);
            // Declining the dialog returns without any message.
            if (_confirm != null && !_confirm(UiStrings.Gov(), UiStrings.GoW() + invoiceNo + UiStrings.Gow()))
                return;

            var result = _service.LinkPurchaseInvoice(orderId, purchaseId, _userId);
            _info.Text = result.Message;
            // Reload replaces the orders ItemsSource, then LoadLines refreshes the lines for
            // whatever row is selected afterwards.
            Reload();
            LoadLines();
        }

        private void DoSaveStatus()
        {
            if (!_canEdit) { _info.Text = UiStrings.GoT(); return; }
            DataRowView rv = Selected();
            if (rv == null) { _info.Text = UiStrings.Got(); return; }

            int orderId = FormKit.SafeInt(rv, UiStrings.mG(), 0);
            // With nothing selected, status 0 and mode 1 are saved; mode index 2 is saved as mode
            // 3.
            int status = _status.SelectedIndex < 0 ? 0 : _status.SelectedIndex;
            int mode = _mode.SelectedIndex < 0 ? 1 : _mode.SelectedIndex + 1;
            // Only mode, status and ETA come from the editors. The remaining tracking fields are
            // sent back from the selected row's current values, with DBNull becoming null and the
            // text fields defaulting to UiStrings.EmptyValueText().
            _service.SaveTracking(
                orderId, mode, status,
                rv[UiStrings.GoX()] == DBNull.Value ? (int?)null : Convert.ToInt32(rv[UiStrings.GoX()]),
                rv[UiStrings.Gox()] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(rv[UiStrings.Gox()]),
                _eta.SelectedDate,
                rv[UiStrings.GoY()] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(rv[UiStrings.GoY()]),
                rv[UiStrings.Goy()] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(rv[UiStrings.Goy()]),
                FormKit.SafeStr(rv, UiStrings.Gop(), UiStrings.EmptyValueText()),
                FormKit.SafeStr(rv, UiStrings.GoZ(), UiStrings.EmptyValueText()),
                FormKit.SafeStr(rv, UiStrings.HA(), UiStrings.EmptyValueText()),
                _userId);
            // Built from the status and mode just saved; the date part is added only when an ETA
            // is chosen and is formatted with UiStrings.gv().
            _info.Text = UiStrings.Goz() + MelroliaReplenishment.OrderStatusName(status) + UiStrings.ArabicWordsSeparator() +
                         MelroliaReplenishment.ShipmentModeName(mode) +
                         (_eta.SelectedDate == null ? UiStrings.EmptyValueText() : UiStrings.GPA() + _eta.SelectedDate.Value.ToString(UiStrings.gv()));
            Reload();
        }

        /// <summary>
        /// Runs the action and catches every exception. The exception is logged under the Ui
        /// category with the given location, and a user-friendly message is written to the info
        /// bar; nothing is rethrown.
        /// </summary>
        private void SafeRun(Action action, string location)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Ui,
                    location,
                    UiStrings.aGj(),
                    null,
                    UiStrings.GPa() + location,
                    null, null, null,
                    MelroliaErrorSeverity.Error);
                if (_info != null)
                    _info.Text = MelroliaErrorHandling.ToUserFriendlyMessage(
                        ex, UiStrings.GPB(), MelroliaErrorCategory.Ui);
            }
        }
    }
}
