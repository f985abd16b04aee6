/*
 * Shows a modal right-to-left window that records one concrete mixer dispatch against an active
 * order. The constructor builds the controls first and then fills the order, mixer and driver
 * combo boxes from ConcreteDispatchService tables, because loading sets ItemsSource and selection
 * on controls that must already exist. Choosing an order or a mixer shows its details and rewrites
 * the suggested quantity from the order's remaining volume and the mixer's capacity. The dispatch
 * button checks the input, saves through the service, optionally opens the delivery ticket dialog,
 * and closes with DialogResult true so the caller can read the new id and code.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.Workshop;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Workshop
{
    public sealed class ConcreteFastDispatchDialog : Window
    {
        /// <summary>
        /// Id of the user recording the dispatch, passed unchanged to SaveDispatch as its last
        /// argument.
        /// </summary>
        private readonly int _userId;

        private ComboBox _cmbOrder;
        private TextBlock _lblOrderDetails;
        private ComboBox _cmbMixer;
        private ComboBox _cmbDriver;
        private TextBlock _lblMixerDetails;
        private TextBox _txtLoadedQty;
        private TextBox _txtTicketNo;
        private TextBox _txtNotes;
        private CheckBox _chkAutoPrint;
        private TextBlock _lblStatusMessage;
        private Button _btnDispatch;

        /// <summary>
        /// Tables loaded once in LoadData; each combo binds to its table's DefaultView, so
        /// SelectedItem is a DataRowView and SelectedValue is that row's value in the column named
        /// by SelectedValuePath.
        /// </summary>
        private DataTable _dtOrders;
        private DataTable _dtMixers;
        private DataTable _dtDrivers;

        /// <summary>
        /// Stays 0 and null until a save succeeds; both are set before the optional print step, so
        /// a caller that gets DialogResult true can read the new dispatch.
        /// </summary>
        public long CreatedDispatchId { get; private set; }
        public string CreatedDispatchCode { get; private set; }

        private readonly ConcreteDispatchService _dispatchService = new ConcreteDispatchService();

        /// <summary>
        /// A positive defaultOrderId preselects that order; null or a non-positive value falls back
        /// to the first loaded order.
        /// </summary>
        public ConcreteFastDispatchDialog(int userId, long? defaultOrderId = null)
        {
            _userId = userId;
            Title = "واردة خروج سريعة / صب متزامن جديدة";
            Width = 660;
            Height = 580;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = FlowDirection.RightToLeft;
            
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            BuildUi();
            // Selecting an order here fires CmbOrder_SelectionChanged before any mixers are
            // loaded, so the first suggestion uses the 10 m³ default capacity; selecting the first
            // mixer afterwards recomputes it.
            LoadData(defaultOrderId);
        }

        private void BuildUi()
        {
            DockPanel root = new DockPanel { Margin = new Thickness(16) };
            // The DockPanel fills its last child, so the header and footer are docked and added
            // before the scroll viewer, which then takes the remaining middle space.
            Content = root;

            // الرأسية (العنوان والوصف)
            Border header = new Border
            {
                Background = FormKit.SurfaceBrush(),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 12)
            };
            DockPanel.SetDock(header, Dock.Top);
            DockPanel headerGrid = new DockPanel();
            header.Child = headerGrid;

            StackPanel titleStack = new StackPanel();
            titleStack.Children.Add(new TextBlock { Text = "تسجيل واردة خروج وصب متزامن", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush() });
            titleStack.Children.Add(new TextBlock { Text = "اختر الطلب الميداني والخلاطة والسائق لتسجيل كميات الصب وخصمها الفوري من رصيد المشروع", FontSize = 11, Foreground = FormKit.MutedBrush(), Margin = new Thickness(0, 2, 0, 0) });
            headerGrid.Children.Add(titleStack);

            root.Children.Add(header);

            // الفوتر
            Border footer = new Border
            {
                Background = FormKit.SurfaceBrush(),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 12, 0, 0)
            };
            DockPanel.SetDock(footer, Dock.Bottom);
            DockPanel footerGrid = new DockPanel();
            footer.Child = footerGrid;

            _btnDispatch = FormKit.PrimaryButton("تسجيل الصب الفوري", 0);
            _btnDispatch.Padding = new Thickness(24, 8, 24, 8);
            _btnDispatch.FontWeight = FontWeights.Bold;
            _btnDispatch.Click += BtnDispatch_Click;
            // The window's right-to-left flow mirrors Dock.Right and Dock.Left on screen; the
            // check box is added last, so it fills the space between the two buttons.
            DockPanel.SetDock(_btnDispatch, Dock.Right);
            footerGrid.Children.Add(_btnDispatch);

            Button btnCancel = FormKit.GhostButton("إلغاء", 0);
            // Cancel returns false to a ShowDialog caller and leaves CreatedDispatchId at zero.
            btnCancel.Click += (s, e) => { DialogResult = false; Close(); };
            DockPanel.SetDock(btnCancel, Dock.Left);
            footerGrid.Children.Add(btnCancel);

            _chkAutoPrint = new CheckBox
            {
                Content = "طباعة إذن الصب العاجل للخلاطة برمز الاستجابة فور التسجيل",
                IsChecked = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 16, 0),
                Foreground = FormKit.TextBrush(),
                FontWeight = FontWeights.SemiBold
            };
            footerGrid.Children.Add(_chkAutoPrint);

            root.Children.Add(footer);

            // المحتوى المنزلق
            ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel container = new StackPanel();
            scroll.Content = container;
            root.Children.Add(scroll);

            // قسم الاختيارات المشتركة
            StackPanel gridSelStack;
            Border gridSelBox = BuildGroup("ربط الوحدات اليومية وتشغيل خلاطة الصب", out gridSelStack);
            container.Children.Add(gridSelBox);

            gridSelStack.Children.Add(new TextBlock { Text = "الطلب الميداني / المشروع المعتمد *", FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
            // Orders are shown by DISPLAY_TEXT and identified by REQ_NO, which BtnDispatch_Click
            // converts to a long order id.
            _cmbOrder = new ComboBox { Height = 32, DisplayMemberPath = "DISPLAY_TEXT", SelectedValuePath = "REQ_NO" };
            _cmbOrder.SelectionChanged += CmbOrder_SelectionChanged;
            gridSelStack.Children.Add(_cmbOrder);

            _lblOrderDetails = new TextBlock { Text = "اختر طلباً نشطاً لعرض تفاصيل الرصيد المعتمد...", FontSize = 11, Foreground = FormKit.MutedBrush(), Margin = new Thickness(4, 6, 4, 0), TextWrapping = TextWrapping.Wrap };
            gridSelStack.Children.Add(_lblOrderDetails);

            StackPanel gridMixerStack;
            Border gridMixerBox = BuildGroup("تحميل الخلاطة والسائق النشط", out gridMixerStack);
            container.Children.Add(gridMixerBox);

            Grid mixerGrid = new Grid();
            mixerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            mixerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            mixerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel mixColSp = new StackPanel();
            mixColSp.Children.Add(new TextBlock { Text = "خلاطة الصب المحمل *", FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
            // Mixers are identified by MIXER_ID, converted to an int when saving; changing the
            // selection updates the capacity text, the default driver and the suggested quantity.
            _cmbMixer = new ComboBox { Height = 32, DisplayMemberPath = "DISPLAY_TEXT", SelectedValuePath = "MIXER_ID" };
            _cmbMixer.SelectionChanged += CmbMixer_SelectionChanged;
            mixColSp.Children.Add(_cmbMixer);
            Grid.SetColumn(mixColSp, 0);
            mixerGrid.Children.Add(mixColSp);

            StackPanel drvColSp = new StackPanel();
            drvColSp.Children.Add(new TextBlock { Text = "سائق الخلاطة", FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
            // The driver list has no selection handler and nothing selects it at load; it changes
            // only when the user picks a driver or a mixer with a positive default driver is
            // chosen.
            _cmbDriver = new ComboBox { Height = 32, DisplayMemberPath = "DISPLAY_TEXT", SelectedValuePath = "EMP_ID" };
            drvColSp.Children.Add(_cmbDriver);
            Grid.SetColumn(drvColSp, 2);
            mixerGrid.Children.Add(drvColSp);

            gridMixerStack.Children.Add(mixerGrid);

            _lblMixerDetails = new TextBlock { Text = "", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(14, 116, 144)), Margin = new Thickness(4, 6, 4, 0) };
            gridMixerStack.Children.Add(_lblMixerDetails);

            StackPanel gridLogStack;
            Border gridLogBox = BuildGroup("سجل الجولة النشطة والوثائق + صب متزامن", out gridLogStack);
            container.Children.Add(gridLogBox);

            Grid logGrid = new Grid();
            logGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            logGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            logGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel qtyColSp = new StackPanel();
            qtyColSp.Children.Add(new TextBlock { Text = "كمية الصب والتحميل (م³) *", FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
            // Starts at 8.0, but SuggestQuantity overwrites it as soon as an order or mixer is
            // selected.
            _txtLoadedQty = new TextBox { Height = 32, FontSize = 14, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Text = "8.0" };
            qtyColSp.Children.Add(_txtLoadedQty);
            Grid.SetColumn(qtyColSp, 0);
            logGrid.Children.Add(qtyColSp);

            StackPanel ticketColSp = new StackPanel();
            ticketColSp.Children.Add(new TextBlock { Text = "الرقم اليدوي للوصل", FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
            _txtTicketNo = new TextBox { Height = 32, FlowDirection = FlowDirection.LeftToRight };
            ticketColSp.Children.Add(_txtTicketNo);
            Grid.SetColumn(ticketColSp, 2);
            logGrid.Children.Add(ticketColSp);

            gridLogStack.Children.Add(logGrid);

            gridLogStack.Children.Add(new TextBlock { Text = "ملاحظات العمليات الميدانية", FontSize = 12, Margin = new Thickness(0, 8, 0, 4) });
            _txtNotes = new TextBox { Height = 28 };
            gridLogStack.Children.Add(_txtNotes);

            // Collapsed until ShowError first runs; after that it stays visible and only its text
            // changes.
            _lblStatusMessage = new TextBlock { Text = "", FontSize = 12, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            container.Children.Add(_lblStatusMessage);
        }

        /// <summary>
        /// Builds a titled card: the title is docked at the top and an empty StackPanel fills the
        /// rest. The panel is handed back through the out parameter, so callers place the returned
        /// Border and then add their fields into the panel.
        /// </summary>
        private Border BuildGroup(string title, out StackPanel panel)
        {
            Border box = new Border
            {
                Background = FormKit.SurfaceBrush(),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            DockPanel content = new DockPanel();
            box.Child = content;

            TextBlock header = new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                Margin = new Thickness(0, 0, 0, 8)
            };
            DockPanel.SetDock(header, Dock.Top);
            content.Children.Add(header);

            panel = new StackPanel();
            content.Children.Add(panel);

            return box;
        }

        /// <summary>
        /// All three loads share one try block, so a failure fetching orders also leaves mixers and
        /// drivers empty; the error is shown in the status label instead of escaping the
        /// constructor.
        /// </summary>
        private void LoadData(long? defaultOrderId)
        {
            try
            {
                _dtOrders = _dispatchService.GetActiveOrdersForDispatch();
                _cmbOrder.ItemsSource = _dtOrders.DefaultView;

                if (defaultOrderId.HasValue && defaultOrderId.Value > 0)
                {
                    // Selects the row whose REQ_NO equals this boxed long; if no row matches,
                    // nothing is selected and the details label keeps its prompt.
                    _cmbOrder.SelectedValue = defaultOrderId.Value;
                }
                else if (_dtOrders.Rows.Count > 0)
                {
                    _cmbOrder.SelectedIndex = 0;
                }

                _dtMixers = _dispatchService.GetAvailableMixers();
                _cmbMixer.ItemsSource = _dtMixers.DefaultView;

                if (_dtMixers.Rows.Count > 0)
                {
                    _cmbMixer.SelectedIndex = 0;
                }

                // Drivers are loaded without a default selection; one is picked only through a
                // mixer's default driver.
                _dtDrivers = _dispatchService.GetDrivers();
                _cmbDriver.ItemsSource = _dtDrivers.DefaultView;
            }
            catch (Exception ex)
            {
                ShowError("تعذر جلب بيانات الخلاطات والمشاريع النشطة: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the details label from the selected order row; when the selection becomes null the
        /// previous text stays in place.
        /// </summary>
        private void CmbOrder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView row = _cmbOrder.SelectedItem as DataRowView;
            if (row != null)
            {
                string projectName = Convert.ToString(row["REQ_PROJECT_NAME"], CultureInfo.InvariantCulture);
                string clientName = Convert.ToString(row["ENTITY_NAME"], CultureInfo.InvariantCulture);
                string specName = Convert.ToString(row["SPEC_NAME"], CultureInfo.InvariantCulture);
                decimal reqVol = Convert.ToDecimal(row["REQ_VOL"], CultureInfo.InvariantCulture);
                decimal dispVol = Convert.ToDecimal(row["REQ_DISPATCHED_VOL"], CultureInfo.InvariantCulture);
                decimal remVol = Convert.ToDecimal(row["REQ_REMAINING_VOL"], CultureInfo.InvariantCulture);

                _lblOrderDetails.Text = string.Format(
                    "طالب اليومي: {0} | الموقع/الصب: {1} | الخلطة المعتمدة: {2}\nكمية الطلب: {3:N2} م³ | المصبوب: {4:N2} م³ | الرصيد المتبقي القابل للخصم: <b>{5:N2} م³</b>",
                    clientName, projectName, specName, reqVol, dispVol, remVol
                );
                _lblOrderDetails.Foreground = FormKit.TextBrush();

                // Rewrites the quantity box on every order change, discarding any value the user
                // typed.
                SuggestQuantity();
            }
        }

        private void CmbMixer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView row = _cmbMixer.SelectedItem as DataRowView;
            if (row != null)
            {
                // A missing capacity shows here as 0.00, while SuggestQuantity treats the same
                // case as 10.
                decimal capacity = row["MIXER_CAPACITY"] != DBNull.Value ? Convert.ToDecimal(row["MIXER_CAPACITY"], CultureInfo.InvariantCulture) : 0m;
                object defDriver = row["MIXER_DRIVER_ID"];

                // Only a positive default driver id changes the driver selection; otherwise the
                // driver chosen for a previous mixer stays selected.
                if (defDriver != null && defDriver != DBNull.Value && Convert.ToInt32(defDriver, CultureInfo.InvariantCulture) > 0)
                {
                    _cmbDriver.SelectedValue = Convert.ToInt32(defDriver, CultureInfo.InvariantCulture);
                }

                _lblMixerDetails.Text = string.Format("✅ تم استقبال الطلب. السعة التشغيلية للخلاطة تبلغ: {0:N2} م³. يُفضل تنفيذ الصبة بكمية تتراوح بين 7 - 8 م³ لضمان التحكم الأمثل.", capacity);
                SuggestQuantity();
            }
        }

        /// <summary>
        /// Proposes the smaller of the order's remaining volume and the mixer capacity. Each value
        /// defaults to 10 when its row or column value is missing, and is replaced by 8 when it is
        /// not positive. For example, remaining 5.5 and capacity 9 give 5.5; remaining 0 and
        /// capacity 9 give min(8, 9) = 8.0; remaining 20 and capacity 12 give 12.0. The result is
        /// written with one decimal, so 7.34 shows as 7.3.
        /// </summary>
        private void SuggestQuantity()
        {
            decimal requestRemaining = 10m;
            DataRowView reqRow = _cmbOrder.SelectedItem as DataRowView;
            if (reqRow != null && reqRow["REQ_REMAINING_VOL"] != DBNull.Value)
            {
                requestRemaining = Convert.ToDecimal(reqRow["REQ_REMAINING_VOL"], CultureInfo.InvariantCulture);
            }

            decimal mixerCapacity = 10m;
            DataRowView mixRow = _cmbMixer.SelectedItem as DataRowView;
            if (mixRow != null && mixRow["MIXER_CAPACITY"] != DBNull.Value)
            {
                mixerCapacity = Convert.ToDecimal(mixRow["MIXER_CAPACITY"], CultureInfo.InvariantCulture);
            }

            decimal suggest = Math.Min(requestRemaining > 0 ? requestRemaining : 8m, mixerCapacity > 0 ? mixerCapacity : 8m);
            if (suggest <= 0) suggest = 8.0m;
            _txtLoadedQty.Text = suggest.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private void BtnDispatch_Click(object sender, RoutedEventArgs e)
        {
            // SelectedValue is null whenever no row is selected, including when LoadData failed or
            // returned no rows.
            if (_cmbOrder.SelectedValue == null)
            {
                ShowError("يرجى اختيار طلب/مشروع صب نشط لربطه باليومي.");
                return;
            }
            if (_cmbMixer.SelectedValue == null)
            {
                ShowError("يرجى تحديد الخلاطة الجاهزة للتحميل والتشغيل.");
                return;
            }

            // For example, "7.5" succeeds on the invariant parse; under a culture whose decimal
            // mark is a comma, "7,5" fails that parse and then succeeds as 7.5 on the
            // current-culture one.
            decimal qty;
            // '.' is read as the decimal point first; otherwise the local decimal mark is used.
            // No thousands separators are accepted. Zero and negative results are rejected.
            if ((!decimal.TryParse(_txtLoadedQty.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out qty)
                && !decimal.TryParse(_txtLoadedQty.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out qty)) || qty <= 0)
            {
                ShowError("كمية الصب والتحميل المدخلة غير صحيحة.");
                return;
            }

            long orderId = Convert.ToInt64(_cmbOrder.SelectedValue, CultureInfo.InvariantCulture);
            int mixerId = Convert.ToInt32(_cmbMixer.SelectedValue, CultureInfo.InvariantCulture);
            // The driver is optional: with no selection, null is passed to the service.
            int? driverId = _cmbDriver.SelectedValue != null ? (int?)Convert.ToInt32(_cmbDriver.SelectedValue, CultureInfo.InvariantCulture) : null;
            string ticketNo = _txtTicketNo.Text.Trim();
            string notes = _txtNotes.Text.Trim();

            // Disabled while the save runs so a second click cannot submit twice; every failure
            // path turns it back on, while success closes the window.
            _btnDispatch.IsEnabled = false;

            try
            {
                // A failed result carries its own message and is shown without throwing;
                // exceptions from the service fall to the outer catch and are shown the same way.
                ConcreteDispatchService.SaveResult result = _dispatchService.SaveDispatch(
                    0, // Dispatch ID
                    orderId,
                    mixerId,
                    driverId,
                    qty,
                    DateTime.Now,
                    ticketNo,
                    notes,
                    _userId
                );

                if (!result.Success)
                {
                    ShowError(result.Message);
                    _btnDispatch.IsEnabled = true;
                    return;
                }

                CreatedDispatchId = result.DispatchId;
                CreatedDispatchCode = result.DispatchCode;

                // طباعة إذن الخلاطة والرمز الرقمي فور الحفظ إذا كانت مفعلة
                if (_chkAutoPrint.IsChecked == true && result.DispatchId > 0)
                {
                    // A print failure is only reported in a message box and does not undo the
                    // save, so the dialog still closes with true.
                    try
                    {
                        // Opened modally with this window as owner, so closing the dispatch dialog
                        // waits until the ticket window is closed.
                        ConcreteDeliveryTicketDialog printDlg = new ConcreteDeliveryTicketDialog(result.DispatchId)
                        {
                            Owner = this
                        };
                        printDlg.ShowDialog();
                    }
                    catch (Exception printEx)
                    {
                        MessageBox.Show(this, "تعذر طباعة إذن الصب: " + printEx.Message);
                    }
                }

                // Setting DialogResult requires that this window was opened with ShowDialog; the
                // caller reads CreatedDispatchId and CreatedDispatchCode after it returns.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowError("فشل تسجيل عملية الخروج الميداني: " + ex.Message);
                _btnDispatch.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reports errors inline in the danger colour instead of in a message box; each call
        /// replaces the previous message.
        /// </summary>
        private void ShowError(string msg)
        {
            _lblStatusMessage.Text = msg;
            _lblStatusMessage.Foreground = FormKit.DangerBrush();
            _lblStatusMessage.Visibility = Visibility.Visible;
        }
    }
}
