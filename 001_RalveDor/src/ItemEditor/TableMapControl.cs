/*
 * Shows restaurant tables as a wrapping grid of colored cards, with two counter chips for free and
 * busy tables above them, and lets editors seat guests, open orders, transfer, merge and close
 * sessions, or start takeaway and delivery orders. The constructor only builds the empty layout,
 * so the host must call Reload to fill the map. Every action that can change table state ends by
 * calling LoadTables, which throws away all cards and rebuilds them from
 * MelroliaRestaurantTableService. Order work goes through MelroliaRestaurantOrderService and the
 * modal OrderWindow. Each service call uses the user id read once at construction.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using App;
using RalveDor.AppClasses.Restaurant;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using ItemCatalog.Views;
using Localization2;

namespace ItemEditor
{
    /// <summary>
    /// Right-to-left user control whose toolbar and per-card actions depend on the canEdit flag
    /// given at construction.
    /// </summary>
    internal sealed class TableMapControl : UserControl
    {
        /// <summary>
        /// When false, the takeaway, delivery and add buttons are never created, and cards get
        /// neither the edit glyph nor action buttons.
        /// </summary>
        private readonly bool _canEdit;
        /// <summary>
        /// Read once from settings and passed to every session and order call; it falls back to 0
        /// if the setting cannot be read or converted.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Holds only the table cards; LoadTables clears and refills it on every refresh.
        /// </summary>
        private WrapPanel _map;
        private TextBlock _chipFree;
        private TextBlock _chipBusy;
        private CheckBox _chkShowInactive;
        /// <summary>
        /// Shown instead of cards when the service returns no tables.
        /// </summary>
        private TextBlock _emptyHint;

        public TableMapControl(bool canEdit)
        {
            _canEdit = canEdit;
            // A settings failure here must not stop the control from loading, so the two expected
            // exception types are caught and the id falls back to 0.
            try
            {
                _userId = AppSettings2.Default.CurrentUserID;
            }
            catch (ConfigurationErrorsException)
            {
                _userId = 0;
            }
            catch (InvalidCastException)
            {
                _userId = 0;
            }

            FlowDirection = FlowDirection.RightToLeft;
            Background = FormKit.SoftBackgroundBrush();
            TextElement.SetFontFamily(this, FormKit.UiFont());

            BuildUi();
        }

        /// <summary>
        /// Entry point for the host. It makes sure the table schema exists before the first query.
        /// </summary>
        public void Reload()
        {
            try
            {
                MelroliaRestaurantTableService.EnsureSchema();
                // LoadTables catches and reports its own errors, so the catch below mostly handles
                // failures from EnsureSchema.
                LoadTables();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "Restaurant_Tables", "Restaurant", null,
                    "بارگذاری میزها", null, null, null, MelroliaErrorSeverity.Error);
                RalveDor.MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "بارگذاری میزها", MelroliaErrorCategory.Ui),
                    "میزهای سالن", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BuildUi()
        {
            // Two rows: the toolbar sized to its content, and the scrolling card map taking the
            // rest of the height.
            var root = new Grid { Margin = new Thickness(16) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Six columns: the free chip, the busy chip, the inactive checkbox, a star column for
            // the quick-order buttons, then refresh and add. Under RightToLeft flow, WPF mirrors
            // the column order, so column 0 sits at the right edge.
            var bar = new Grid();
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _chipFree = CreateChipText();
            _chipFree.Text = "آزاد: ۰";
            // These text, background and border colors are the same ones BuildCard uses for a free
            // card, so the chip matches the cards it counts.
            var chipFree = MakeChip(_chipFree, FormKit.SuccessBrush(),
                Color.FromRgb(240, 253, 244), Color.FromRgb(187, 247, 208));
            Grid.SetColumn(chipFree, 0);
            bar.Children.Add(chipFree);

            _chipBusy = CreateChipText();
            _chipBusy.Text = "مشغول: ۰";
            // Uses the same three colors as an occupied card in BuildCard.
            var chipBusy = MakeChip(_chipBusy, new SolidColorBrush(Color.FromRgb(180, 83, 9)),
                Color.FromRgb(255, 251, 235), Color.FromRgb(253, 230, 138));
            chipBusy.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(chipBusy, 1);
            bar.Children.Add(chipBusy);

            _chkShowInactive = FormKit.Check("نمایش غیرفعال‌ها");
            _chkShowInactive.VerticalAlignment = VerticalAlignment.Center;
            _chkShowInactive.Margin = new Thickness(16, 0, 0, 0);
            // Checking and unchecking both reload, because the checkbox value is sent to GetTables
            // on every load.
            _chkShowInactive.Checked += OnSearchOrShowInactiveChanged;
            _chkShowInactive.Unchecked += OnSearchOrShowInactiveChanged;
            Grid.SetColumn(_chkShowInactive, 2);
            bar.Children.Add(_chkShowInactive);

            var btnRefresh = FormKit.OutlineActionButton("تازه‌سازی", 92, false);
            btnRefresh.Click += OnRefreshClick;
            Grid.SetColumn(btnRefresh, 4);
            bar.Children.Add(btnRefresh);

            // Quick-order and add buttons exist only for editors. Columns 3 and 5 stay empty for
            // read-only users.
            if (_canEdit)
            {
                var btnTakeaway = FormKit.OutlineActionButton("بیرون‌بر", 96, false);
                btnTakeaway.Click += OnTakeawayClick;
                var btnDelivery = FormKit.OutlineActionButton("ارسال", 96, false);
                btnDelivery.Margin = new Thickness(8, 0, 0, 0);
                btnDelivery.Click += OnDeliveryClick;

                var quickPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                quickPanel.Children.Add(btnTakeaway);
                quickPanel.Children.Add(btnDelivery);
                Grid.SetColumn(quickPanel, 3);
                bar.Children.Add(quickPanel);

                var btnAdd = FormKit.ActionButton("افزودن میز", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 130);
                btnAdd.Margin = new Thickness(8, 0, 0, 0);
                btnAdd.Click += OnAddClick;
                Grid.SetColumn(btnAdd, 5);
                bar.Children.Add(btnAdd);
            }

            Grid.SetRow(bar, 0);
            root.Children.Add(bar);

            // Placed below the empty hint inside the same StackPanel, so the hint appears above
            // the map area when it is visible.
            _map = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };

            _emptyHint = new TextBlock
            {
                Text = "هنوز میزی تعریف نشده. با دکمهٔ «افزودن میز» اضافه کنید.",
                Foreground = FormKit.MutedBrush(),
                FontSize = 14,
                Margin = new Thickness(4, 24, 4, 0),
                Visibility = Visibility.Collapsed
            };

            var mapHost = new StackPanel();
            mapHost.Children.Add(_emptyHint);
            mapHost.Children.Add(_map);

            // Turning off horizontal scrolling gives the WrapPanel a fixed width, so cards wrap
            // onto new rows instead of stretching out in a single line.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = mapHost
            };
            Grid.SetRow(scroll, 1);
            root.Children.Add(scroll);

            Content = root;
        }

        /// <summary>
        /// Rebuilds the whole map from a fresh service query instead of patching existing cards, so
        /// every card shows current state after each action.
        /// </summary>
        private void LoadTables()
        {
            try
            {
                // True includes inactive tables, as chosen by the checkbox; a null IsChecked
                // counts as unchecked.
                List<RestaurantTableInfo> tables = MelroliaRestaurantTableService.GetTables(
                    _chkShowInactive.IsChecked == true);

                _map.Children.Clear();
                foreach (RestaurantTableInfo t in tables)
                {
                    _map.Children.Add(BuildCard(t));
                }

                // The hint depends only on the returned list, so it also appears when every table
                // is hidden by the inactive filter.
                _emptyHint.Visibility = tables.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Free means active and not occupied, while busy counts every occupied table
                // whether active or not. Both counts cover only the list just returned. For
                // example, 3 active free tables, 2 occupied tables and 1 inactive free table give
                // "3" and "2".
                _chipFree.Text = "آزاد: " + tables.Count(t => t.IsActive && !t.IsOccupied);
                _chipBusy.Text = "مشغول: " + tables.Count(t => t.IsOccupied);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "Restaurant_LoadTables", "Restaurant", null,
                    "فهرست میزهای سالن", null, null, null, MelroliaErrorSeverity.Error);
                RalveDor.MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "بارگذاری میزهای سالن", MelroliaErrorCategory.Ui),
                    "میزهای سالن", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds one fixed-size card. Colors and status text are chosen from two flags, and
        /// inactive takes precedence over occupied, so an inactive occupied table looks inactive
        /// and gets no action buttons.
        /// </summary>
        private FrameworkElement BuildCard(RestaurantTableInfo t)
        {
            bool inactive = !t.IsActive;
            bool occupied = t.IsOccupied;
            Brush cardBg, cardBorder, statusColor;
            if (inactive)
            {
                cardBg = new SolidColorBrush(Color.FromRgb(248, 250, 252));
                cardBorder = FormKit.LineBrush();
                statusColor = FormKit.MutedBrush();
            }
            else if (occupied)
            {
                cardBg = new SolidColorBrush(Color.FromRgb(255, 251, 235));
                cardBorder = new SolidColorBrush(Color.FromRgb(253, 230, 138));
                statusColor = new SolidColorBrush(Color.FromRgb(180, 83, 9));
            }
            else
            {
                cardBg = new SolidColorBrush(Color.FromRgb(240, 253, 244));
                cardBorder = new SolidColorBrush(Color.FromRgb(187, 247, 208));
                statusColor = FormKit.SuccessBrush();
            }

            var stack = new StackPanel();

            // Header row holds the table name docked to one side and, for editors, a clickable
            // edit glyph filling the rest.
            var header = new DockPanel();
            var name = new TextBlock
            {
                Text = t.TableName,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            DockPanel.SetDock(name, Dock.Right);
            header.Children.Add(name);

            if (_canEdit)
            {
                var edit = new TextBlock
                {
                    Text = "✎",
                    FontSize = 14,
                    Foreground = FormKit.MutedBrush(),
                    Cursor = Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    ToolTip = "ویرایش میز"
                };
                // Opens the edit dialog for this same table object; EditTable reloads the map
                // after a save.
                edit.MouseLeftButtonUp += (s, ev) => EditTable(t);
                header.Children.Add(edit);
            }
            stack.Children.Add(header);

            // When Zone is blank, the empty-value text takes its place with no separator.
            // Otherwise the line reads zone, a dash, then the seat count, for example "Hall — 4
            // صندلی".
            stack.Children.Add(new TextBlock
            {
                Text = (string.IsNullOrWhiteSpace(t.Zone) ? UiStrings.EmptyValueText() : t.Zone + " — ") + t.Seats + " صندلی",
                FontSize = 11.5,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 2, 0, 0)
            });

            string statusText;
            if (inactive)
            {
                statusText = "غیرفعال";
            }
            else if (occupied)
            {
                // Time since the session opened. A missing OpenedAt gives a zero span, which shows
                // as "0 دقیقه".
                TimeSpan span = DateTime.Now - (t.OpenedAt ?? DateTime.Now);
                // From one hour up, it shows whole total hours plus the minutes component. For
                // example, 1 h 25 min gives TotalHours 1.42, shown as "1 س 25 دقیقه", and 26 h 5
                // min shows as "26 س 5 دقیقه". Under one hour only minutes are shown, so 45
                // minutes gives "45 دقیقه".
                string dur = span.TotalHours >= 1
                    ? string.Format("{0} س {1} دقیقه", (int)span.TotalHours, span.Minutes)
                    : span.Minutes + " دقیقه";
                // The guest count is appended after a separator only when it is positive.
                statusText = "پشت میز " + dur + (t.GuestsCount > 0 ? UiStrings.ArabicWordsSeparator() + t.GuestsCount + " نفر" : UiStrings.EmptyValueText());
            }
            else
            {
                statusText = "آزاد";
            }

            stack.Children.Add(new TextBlock
            {
                Text = statusText,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = statusColor,
                Margin = new Thickness(0, 8, 0, 0)
            });

            // Only editors get action buttons, and only on active tables; occupied and free tables
            // get different sets.
            if (_canEdit && t.IsActive)
            {
                // Each handler below closes over this variable, so every button acts on the table
                // its card was built for.
                RestaurantTableInfo captured = t;
                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 10, 0, 0)
                };
                // An occupied table offers four actions: open or create its order, transfer, merge
                // and close. A free table offers only seating.
                if (occupied)
                {
                    var btnOrder = FormKit.ActionButton("ثبت / نمایش سفارش", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 84);
                    btnOrder.Click += (s, ev) => OpenOrder(captured);
                    actions.Children.Add(btnOrder);
                    var btnTransfer = FormKit.OutlineActionButton("↔", 34, false);
                    btnTransfer.ToolTip = "انتقال مشتری به میز دیگر";
                    btnTransfer.Margin = new Thickness(6, 0, 0, 0);
                    btnTransfer.Click += (s, ev) => TransferSession(captured);
                    actions.Children.Add(btnTransfer);
                    var btnMerge = FormKit.OutlineActionButton("ادغام", 34, false);
                    btnMerge.ToolTip = "ادغام با سفارش میز اشغال‌شدهٔ دیگر";
                    btnMerge.Margin = new Thickness(6, 0, 0, 0);
                    btnMerge.Click += (s, ev) => MergeIntoOrder(captured);
                    actions.Children.Add(btnMerge);
                    var btnClose = FormKit.OutlineActionButton("بستن میز", 66, true);
                    btnClose.Margin = new Thickness(6, 0, 0, 0);
                    btnClose.Click += (s, ev) => CloseSession(captured);
                    actions.Children.Add(btnClose);
                }
                else
                {
                    var btnSeat = FormKit.OutlineActionButton("نشستن پشت میز", 108, false);
                    btnSeat.Click += (s, ev) => SeatCustomers(captured);
                    actions.Children.Add(btnSeat);
                }
                stack.Children.Add(actions);
            }

            // The fixed width lets the WrapPanel pack cards into even columns, and the right and
            // bottom margins space them apart.
            return new Border
            {
                Width = 286,
                MinHeight = 138,
                CornerRadius = new CornerRadius(12),
                Background = cardBg,
                BorderBrush = cardBorder,
                BorderThickness = new Thickness(1.2),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 10, 10),
                Child = stack
            };
        }

        /// <summary>
        /// Opens a session on a free table with the guest count and notes from the dialog.
        /// Cancelling returns without touching the service or the map.
        /// </summary>
        private void SeatCustomers(RestaurantTableInfo t)
        {
            try
            {
                var dlg = new GuestDetailsDialog(t.TableName) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() != true)
                {
                    return;
                }
                MelroliaRestaurantTableService.OpenSession(t.TableID, dlg.Guests, _userId, dlg.Notes);
                LoadTables();
            }
            catch (Exception ex)
            {
                RalveDor.MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "عملیات میز", MelroliaErrorCategory.Ui),
                    "نشستن پشت میز", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Reloads after a failure too, so the map shows whatever state the service is
                // actually in.
                LoadTables();
            }
        }

        /// <summary>
        /// Asks for confirmation first; only a Yes answer closes the session through the service by
        /// its open session id.
        /// </summary>
        private void CloseSession(RestaurantTableInfo t)
        {
            if (RalveDor.MessageBox.Show("میز « " + t.TableName + " » بسته و یک صورتحساب رستورانی صادر می‌شود." + Environment.NewLine
                    + "برای پرداخت سفارش، از امکان «ثبت سفارش فروش» سالن مربوط به میز استفاده کنید.",
                    "بستن میز", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // On failure the message is shown but the map is not reloaded, unlike the seat,
                // transfer and merge paths.
                MelroliaRestaurantTableService.CloseSession(t.OpenSessionID);
                LoadTables();
            }
            catch (Exception ex)
            {
                RalveDor.MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "عملیات میز", MelroliaErrorCategory.Ui),
                    "بستن میز", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Gets the session's order, or creates it, and shows it modally. The map is reloaded after
        /// the window closes, whatever the window's result.
        /// </summary>
        private void OpenOrder(RestaurantTableInfo t)
        {
            bool retriedOnce = false;
            while (true)
            {
                try
                {
                    long orderId = MelroliaRestaurantOrderService.GetOrCreateSessionOrder(t.OpenSessionID, _userId);
                    var dlg = new OrderWindow(orderId) { Owner = Window.GetWindow(this) };
                    dlg.ShowDialog();
                    LoadTables();
                    return;
                }
                catch (Exception ex)
                {
                    // If the error can be resolved through the shift prompt, the whole attempt is
                    // repeated, but only once. A second failure, or a prompt that does not apply,
                    // goes to the error dialog.
                    if (!retriedOnce && ErrorDialogHelper.TryOpenShiftPrompt(ex, this, _userId))
                    {
                        retriedOnce = true;
                        continue;
                    }
                    ErrorDialogHelper.ShowError(ex, this, "ثبت / نمایش سفارش", "سفارش میز", "Restaurant_OpenOrder");
                    return;
                }
            }
        }

        // ثبت سفارش مستقیم برای بیرون‌بر / ارسال، بدون میز
        private void CreateQuickOrder(RestaurantOrderKind kind)
        {
            try
            {
                string customerName = null;
                string customerPhone = null;
                string address = null;

                // Only the two delivery kinds ask for customer details, and cancelling that window
                // aborts the order. Takeaway passes null name, phone and address.
                if (kind == RestaurantOrderKind.Delivery || kind == RestaurantOrderKind.AppDelivery)
                {
                    var cust = new CustomerInfoWindow(kind, null, null, null) { Owner = Window.GetWindow(this) };
                    if (cust.ShowDialog() != true)
                    {
                        return;
                    }
                    customerName = cust.CustomerName;
                    customerPhone = cust.CustomerPhone;
                    address = cust.DeliveryAddress;
                }

                // Uses the same single-retry-after-shift-prompt rule as OpenOrder. Rethrowing
                // hands the final error to the outer catch, which reports it once.
                bool retried = false;
                while (true)
                {
                    try
                    {
                        long orderId = MelroliaRestaurantOrderService.CreateStandaloneOrder(
                            kind, customerName, customerPhone, address, null, _userId);
                        var dlg = new OrderWindow(orderId) { Owner = Window.GetWindow(this) };
                        dlg.ShowDialog();
                        // No reload follows, because a standalone order is not tied to any table
                        // card.
                        return;
                    }
                    catch (Exception innerEx)
                    {
                        if (retried || !ErrorDialogHelper.TryOpenShiftPrompt(innerEx, this, _userId))
                        {
                            throw;
                        }
                        retried = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorDialogHelper.ShowError(ex, this, "ثبت سفارش", "سفارش بیرون‌بر / ارسال", "Restaurant_QuickOrder");
            }
        }

        /// <summary>
        /// Moves the open session to a table picked from free tables only, passing the current
        /// table id to the picker. The service receives the session id and the chosen table id.
        /// </summary>
        private void TransferSession(RestaurantTableInfo t)
        {
            try
            {
                var dlg = new TableSelectionWindow(AvailabilityFilter.FreeOnly, t.TableID,
                    "انتقال مشتری از میز « " + t.TableName + " » به:" + Environment.NewLine
                    + "میزهای دارای سفارش به طرف مقصد منتقل می‌شوند.")
                    { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() != true)
                {
                    return;
                }
                MelroliaRestaurantTableService.TransferSession(t.OpenSessionID, dlg.SelectedTableId);
                LoadTables();
            }
            catch (Exception ex)
            {
                RalveDor.MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "عملیات میز", MelroliaErrorCategory.Ui),
                    "انتقال مشتری", MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadTables();
            }
        }

        /// <summary>
        /// Merges another busy table's order into this table's order. The target order must already
        /// exist, so the check runs before any dialog opens.
        /// </summary>
        private void MergeIntoOrder(RestaurantTableInfo t)
        {
            try
            {
                long targetOrderId = MelroliaRestaurantOrderService.GetOpenOrderIdForSession(t.OpenSessionID);
                if (targetOrderId <= 0)
                {
                    // Thrown into this method's own catch, so the user sees this text as a warning
                    // and the map is reloaded.
                    throw new InvalidOperationException(
                        "برای این میز هنوز سفارشی ثبت نشده است؛ ابتدا با دکمهٔ «ثبت / نمایش سفارش» سفارش را ایجاد کنید.");
                }

                // Only busy tables are offered. The picker returns a session id, which is then
                // turned into an order id.
                var dlg = new TableSelectionWindow(AvailabilityFilter.BusyOnly, t.TableID,
                    "سفارش میزهای دیگر را به میز « " + t.TableName + " » ادغام کنید؛ سفارش‌های آن میز برای همیشه بسته می‌شوند و نمی‌توان آن‌ها را بازگرداند.")
                    { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() != true)
                {
                    return;
                }
                // The source order is checked before the irreversible-merge confirmation, so the
                // user is never asked to confirm a merge that cannot happen.
                long sourceOrderId = MelroliaRestaurantOrderService.GetOpenOrderIdForSession(dlg.SelectedSessionId);
                if (sourceOrderId <= 0)
                {
                    throw new InvalidOperationException("میز انتخاب‌شده سفارشی برای ادغام ندارد.");
                }
                if (RalveDor.MessageBox.Show("سفارش ادغام می‌شود و سفارش میز « " + t.TableName
                        + " » برای همیشه بسته شده و به سفارش مجازی سیستم منتقل می‌شود. این عملیات را نمی‌توان بازگرداند. ادامه می‌دهید؟",
                        "ادغام سفارش‌ها", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                // Called only after the target order check, the picker, the source order check and
                // a Yes confirmation have all passed, in that order.
                MelroliaRestaurantOrderService.MergeOrders(targetOrderId, sourceOrderId);
                LoadTables();
            }
            catch (Exception ex)
            {
                RalveDor.MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "عملیات میز", MelroliaErrorCategory.Ui),
                    "ادغام سفارش‌ها", MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadTables();
            }
        }

        /// <summary>
        /// Serves both editing and adding: OnAddClick passes null so the dialog starts blank.
        /// Whatever the dialog builds is saved, then the map is reloaded.
        /// </summary>
        private void EditTable(RestaurantTableInfo t)
        {
            try
            {
                var dlg = new TableEditDialog(t) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() != true)
                {
                    return;
                }
                MelroliaRestaurantTableService.SaveTable(dlg.Result);
                LoadTables();
            }
            catch (Exception ex)
            {
                // A failed save shows a warning without reloading, so the cards keep showing their
                // previous state.
                RalveDor.MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "عملیات میز", MelroliaErrorCategory.Ui),
                    "ذخیرهٔ میز", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static TextBlock CreateChipText()
        {
            return new TextBlock { FontSize = 12.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// Sets the given text block's foreground and wraps it in a rounded border. The caller
        /// keeps its own reference to the text block so LoadTables can later update the count.
        /// </summary>
        private static Border MakeChip(TextBlock text, Brush color, Color background, Color border)
        {
            text.Foreground = color;
            return new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 5, 12, 5),
                Background = new SolidColorBrush(background),
                BorderBrush = new SolidColorBrush(border),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = text
            };
        }

        /// <summary>
        /// Attached to both the Checked and Unchecked events of the inactive checkbox.
        /// </summary>
        private void OnSearchOrShowInactiveChanged(object sender, RoutedEventArgs e) { LoadTables(); }
        private void OnRefreshClick(object sender, RoutedEventArgs e) { LoadTables(); }
        private void OnTakeawayClick(object sender, RoutedEventArgs e) { CreateQuickOrder(RestaurantOrderKind.Takeaway); }
        private void OnDeliveryClick(object sender, RoutedEventArgs e) { CreateQuickOrder(RestaurantOrderKind.Delivery); }
        private void OnAddClick(object sender, RoutedEventArgs e) { EditTable(null); }
    }
}
