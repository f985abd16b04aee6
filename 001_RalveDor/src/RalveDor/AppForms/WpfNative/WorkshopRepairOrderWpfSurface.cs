/*
 * Builds a right-to-left WPF screen for workshop repair orders. It has a header form for one
 * order, tabs for spare-part lines, labor lines and the list of orders, and a totals card with the
 * order's lifecycle actions. Lookup lists come straight from SQL through DatabaseAccess, while
 * every order read and write goes through WorkshopRepairOrderService. The field _currentOrderId
 * ties the screen together: zero means an unsaved form, and parts, labor and the ready, invoice
 * and warranty actions all need a saved order. After each successful write the screen rereads the
 * order from the service and redraws its code, totals and grids rather than computing them itself.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MySql.Data.MySqlClient;
using Localization2;
using RalveDor.Classes;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// A user control whose whole layout is built in code; it shows one order at a time and reloads
    /// that order from the service after every change it makes.
    /// </summary>
    public class WorkshopRepairOrderWpfSurface : UserControl
    {
        // User Interface Controls
        private TextBox _txtOrderCode;
        /// <summary>
        /// Lists chart-of-accounts rows rather than customer rows, so its SelectedValue is an
        /// AccountID, and that value is what gets saved as the order's customer account.
        /// </summary>
        private ComboBox _cbCustomers;
        private TextBox _txtItemDescription;
        private TextBox _txtSerialNo;
        /// <summary>
        /// Saved as the order date; if the picker is empty when saving, today's date is sent
        /// instead.
        /// </summary>
        private DatePicker _dpOrderDate;
        /// <summary>
        /// Order-level warranty flag. The part and labor inputs have their own free-of-charge check
        /// boxes, and each line is sent to the service with its own flag.
        /// </summary>
        private CheckBox _chkIsUnderWarranty;
        private TextBox _txtWarrantyPolicy;
        /// <summary>
        /// Optional: saving with nothing selected sends 0 as the assigned worker, and loading an
        /// order that has no worker clears the selection.
        /// </summary>
        private ComboBox _cbAssignedWorker;
        /// <summary>
        /// Preselected to the first store when the lookups load; saving with no selection falls
        /// back to store ID 1.
        /// </summary>
        private ComboBox _cbStore;
        private TextBox _txtNotes;

        // New Spare Part Controls
        private ComboBox _cbPartItemUnit;
        /// <summary>
        /// Quantity for the next part line; it must parse to a value above zero and is cleared
        /// after each successful add.
        /// </summary>
        private TextBox _txtPartQty;
        /// <summary>
        /// Filled with the chosen item's sale price whenever the part selection changes, and still
        /// editable before the line is added.
        /// </summary>
        private TextBox _txtPartSalePrice;
        private CheckBox _chkPartWarranty;
        private Button _btnAddPart;
        private DataGrid _gridParts;

        // New Labor Controls
        private ComboBox _cbLaborWorker;
        private TextBox _txtLaborDesc;
        /// <summary>
        /// Hours for the next labor line; must parse to a value above zero.
        /// </summary>
        private TextBox _txtLaborHours;
        /// <summary>
        /// Customer charge for the next labor line; text that does not parse is sent as 0.
        /// </summary>
        private TextBox _txtLaborCharge;
        private CheckBox _chkLaborWarranty;
        private Button _btnAddLabor;
        private DataGrid _gridLabor;

        // Totals Summary Panel Controls
        private TextBlock _lblTotalPartsSale;
        /// <summary>
        /// These summary labels only display figures from the service's order DTO; nothing on this
        /// screen adds them up. Each starts at 0.00, and NewRepairOrder resets each one to 0.00.
        /// </summary>
        private TextBlock _lblTotalLaborCharge;
        private TextBlock _lblTotalAmount;
        private TextBlock _lblWarrantyCovered;
        private TextBlock _lblCustomerDue;

        // Action Buttons
        private Button _btnSaveOrder;
        private Button _btnNewOrder;
        private Button _btnMarkReady;
        private Button _btnIssueInvoice;
        private Button _btnSettleWarranty;

        /// <summary>
        /// Fixed at construction. When false, the constructor collapses every action button, so
        /// this control can browse orders but offers no way to change them.
        /// </summary>
        private readonly bool _canEdit;
        /// <summary>
        /// Lists the orders returned by the service; selecting a row loads that order into the
        /// form.
        /// </summary>
        private DataGrid _gridOrders;
        /// <summary>
        /// Id of the order shown in the form. 0 marks a new, unsaved order: adding parts or labor
        /// then shows a warning, and the ready, invoice and warranty actions return without doing
        /// anything. It becomes positive when an order is saved or picked from the list, and
        /// NewRepairOrder sets it back to 0.
        /// </summary>
        private long _currentOrderId = 0;

        /// <summary>
        /// Resolves the user id sent with every create, add and posting call. A logged-in user with
        /// a positive id wins, then the id from application settings, and if that is zero or
        /// negative as well, 1 is returned. Example: no current user and a setting of 0 gives 1.
        /// </summary>
        private int WpfCurrentUserId()
        {
            int uid = Auth.CurrentUser != null && Auth.CurrentUser.UserID > 0
                ? Auth.CurrentUser.UserID
                : global::App.AppSettings2.Default.CurrentUserID;
            return uid > 0 ? uid : 1;
        }

        /// <summary>
        /// Single service instance for every repair-order read, line add and posting made by this
        /// control.
        /// </summary>
        private readonly WorkshopRepairOrderService _repairService = new WorkshopRepairOrderService();
        /// <summary>
        /// Used only by the lookup queries that fill the combo boxes.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        public WorkshopRepairOrderWpfSurface(bool canEdit = true)
        {
            _canEdit = canEdit;
            // Mirrors the layout for right-to-left text, so grid columns and docked elements are
            // arranged starting from the right edge.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            // Must run first: it creates every control field, and both the button loop and the
            // data loading below dereference those fields.
            InitializeUi();

            if (!_canEdit)
            {
                // Only the action buttons are hidden; the header fields and line inputs are built
                // the same way whatever the flag.
                foreach (var btn in new[] { _btnAddPart, _btnAddLabor, _btnSaveOrder, _btnNewOrder, _btnMarkReady, _btnIssueInvoice, _btnSettleWarranty })
                {
                    // Buttons are both disabled and collapsed, so they take no space; the null
                    // check skips any that were not created.
                    if (btn != null) { btn.IsEnabled = false; btn.Visibility = Visibility.Collapsed; }
                }
            }

            // The lookups load before the orders list. Neither call selects an order, so the form
            // opens blank with _currentOrderId at 0.
            LoadMasterDataCombos();
            RefreshOrdersGrid();
        }

        /// <summary>
        /// Builds the control tree once. The root has three rows: a title, the order header card,
        /// and a bottom area that takes the remaining height. The bottom area is split 2.2 to 1
        /// between the tabs and the totals card. Every input, grid, label and button is stored in a
        /// field so that later methods can read and fill it.
        /// </summary>
        private void InitializeUi()
        {
            Grid rootGrid = new Grid { Margin = new Thickness(12) };
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Only this row is star-sized, so the tabs and summary stretch while the title and
            // header keep their natural height.
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 1. Header
            TextBlock title = FormKit.SectionTitle("أوامر تصليح ورش الصيانة الداخلية");
            Grid.SetRow(title, 0);
            rootGrid.Children.Add(title);

            // 2. Order Header Panel
            Border headerPanel = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 8, 0, 10),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1)
            };
            // Four columns at 1 : 1.5 : 1.5 : 1 and three auto rows. In a 600-pixel width the
            // columns come out at 120, 180, 180 and 120 pixels.
            Grid headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Row 0: Order Code, Customer, Item Description, Serial No
            var colOrderCode = FormKit.Field("رقم أمر التصليح", out _txtOrderCode);
            // The code comes from the service and is only displayed here. It is written from the
            // save result or the loaded order, and cleared for a new order.
            _txtOrderCode.IsReadOnly = true;
            Grid.SetColumn(colOrderCode, 0); Grid.SetRow(colOrderCode, 0); headerGrid.Children.Add(colOrderCode);

            StackPanel spCust = new StackPanel { Margin = new Thickness(4) };
            spCust.Children.Add(new TextBlock { Text = "الزبون", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            _cbCustomers = new ComboBox { Height = 32 };
            spCust.Children.Add(_cbCustomers);
            Grid.SetColumn(spCust, 1); Grid.SetRow(spCust, 0); headerGrid.Children.Add(spCust);

            var colItemDesc = FormKit.Field("وصف الصنف المركب في الورشة", out _txtItemDescription);
            Grid.SetColumn(colItemDesc, 2); Grid.SetRow(colItemDesc, 0); headerGrid.Children.Add(colItemDesc);

            var colSerial = FormKit.Field("الرقم التسلسلي الفريد (S/N)", out _txtSerialNo);
            Grid.SetColumn(colSerial, 3); Grid.SetRow(colSerial, 0); headerGrid.Children.Add(colSerial);

            // Row 1: Order Date, Repair Worker, Workshop Store, Warranty checkbox & Policy
            StackPanel spDate = new StackPanel { Margin = new Thickness(4) };
            spDate.Children.Add(new TextBlock { Text = "تاريخ استلام القطعة", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            // Starts at today, and NewRepairOrder sets it back to today.
            _dpOrderDate = new DatePicker { Height = 32, SelectedDate = DateTime.Today };
            spDate.Children.Add(_dpOrderDate);
            Grid.SetColumn(spDate, 0); Grid.SetRow(spDate, 1); headerGrid.Children.Add(spDate);

            StackPanel spWorker = new StackPanel { Margin = new Thickness(4) };
            spWorker.Children.Add(new TextBlock { Text = "الفني المسؤول (الورشة)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            _cbAssignedWorker = new ComboBox { Height = 32 };
            spWorker.Children.Add(_cbAssignedWorker);
            Grid.SetColumn(spWorker, 1); Grid.SetRow(spWorker, 1); headerGrid.Children.Add(spWorker);

            StackPanel spStore = new StackPanel { Margin = new Thickness(4) };
            spStore.Children.Add(new TextBlock { Text = "مخزن الورشة", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            _cbStore = new ComboBox { Height = 32 };
            spStore.Children.Add(_cbStore);
            Grid.SetColumn(spStore, 2); Grid.SetRow(spStore, 1); headerGrid.Children.Add(spStore);

            // The policy text box stays enabled whatever the check box says; its trimmed text is
            // saved in either case.
            StackPanel spWarranty = new StackPanel { Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
            _chkIsUnderWarranty = new CheckBox { Content = "تصليح تحت فترة الكفالة الفنية", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) };
            _txtWarrantyPolicy = new TextBox { Height = 28, ToolTip = "نوع الكفالة المسجلة (مثال: كفالة تصنيع مدتها سنتان)" };
            spWarranty.Children.Add(_chkIsUnderWarranty);
            spWarranty.Children.Add(_txtWarrantyPolicy);
            Grid.SetColumn(spWarranty, 3); Grid.SetRow(spWarranty, 1); headerGrid.Children.Add(spWarranty);

            // Row 2: Notes
            var colNotes = FormKit.Field("ملاحظات وأعراض العطل", out _txtNotes);
            // Notes span the first three columns so that the save and new buttons can share row 2
            // in the fourth column.
            Grid.SetColumn(colNotes, 0); Grid.SetColumnSpan(colNotes, 3); Grid.SetRow(colNotes, 2); headerGrid.Children.Add(colNotes);

            StackPanel spHButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(4) };
            _btnSaveOrder = FormKit.PrimaryButton("💾 حفظ أمر التصليح", 0);
            // Whether this creates a new order or updates the loaded one depends on
            // _currentOrderId at the moment of the click.
            _btnSaveOrder.Click += (s, e) => SaveRepairOrder();
            spHButtons.Children.Add(_btnSaveOrder);

            _btnNewOrder = FormKit.SecondaryButton("📄 أمر جديد مبسط", 0);
            _btnNewOrder.Margin = new Thickness(6, 0, 0, 0);
            // Only clears the form locally; no service call is made and nothing saved is changed.
            _btnNewOrder.Click += (s, e) => NewRepairOrder();
            spHButtons.Children.Add(_btnNewOrder);

            Grid.SetColumn(spHButtons, 3); Grid.SetRow(spHButtons, 2); headerGrid.Children.Add(spHButtons);

            headerPanel.Child = headerGrid;
            Grid.SetRow(headerPanel, 1);
            rootGrid.Children.Add(headerPanel);


            // 3. Main Bottom Grid: Tabs (Parts and Labor) + Totals Summary
            Grid bottomMainGrid = new Grid();
            // Tabs get 2.2 shares and the summary gets 1; at 960 pixels that is about 660 and 300.
            bottomMainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });
            bottomMainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TabControl tabs = FormKit.CompactTabs();

            // Tab 1: Spare Parts
            TabItem tabParts = new TabItem { Header = "قطع الغيار المنصوبة" };
            // The parts and labor tabs fill only after an order is saved or loaded. The third tab
            // lists all orders and is the only way to reopen one.
            tabParts.Content = BuildSparePartsPanel();
            tabs.Items.Add(tabParts);

            // Tab 2: Labor
            TabItem tabLabor = new TabItem { Header = "سجل الأجور والمناوبات" };
            tabLabor.Content = BuildLaborPanel();
            tabs.Items.Add(tabLabor);

            // Tab 3: Repair Orders Outstanding
            TabItem tabOrders = new TabItem { Header = "العقود والأوامر النشطة" };
            tabOrders.Content = BuildRepairOrdersListPanel();
            tabs.Items.Add(tabOrders);

            Grid.SetColumn(tabs, 0);
            bottomMainGrid.Children.Add(tabs);

            // Summary Calculator & Actions Panel
            Border summaryPanel = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1)
            };

            StackPanel spSummary = new StackPanel();
            spSummary.Children.Add(new TextBlock { Text = "خلاصة نظام الحساب المزدوج", FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 10) });

            spSummary.Children.Add(MakeSummaryLine("إجمالي تكلفة قطع الغيار:", out _lblTotalPartsSale));
            spSummary.Children.Add(MakeSummaryLine("إجمالي تكلفة الأجور والمناوبات:", out _lblTotalLaborCharge));
            spSummary.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6) });
            // The bold flag and the brush only change how a line looks; the value behind each
            // label comes from the DTO.
            spSummary.Children.Add(MakeSummaryLine("🧾 المبلغ الكلي للأمر الانتظاري:", out _lblTotalAmount, null, true));
            spSummary.Children.Add(MakeSummaryLine("🛡️ مبلغ تغطية الكفالة الممتلك:", out _lblWarrantyCovered, Brushes.DarkGreen));

            spSummary.Children.Add(MakeSummaryLine("💳 الصافي المستحق على الزبون:", out _lblCustomerDue, Brushes.DarkRed, true));

            // Action Buttons directly under calculation:
            spSummary.Children.Add(new Separator { Margin = new Thickness(0, 12, 0, 12) });

            _btnMarkReady = FormKit.SecondaryButton("🔧 تغيير وضع الأمر إلى: جاهز للتسليم", 0);
            _btnMarkReady.Margin = new Thickness(0, 4, 0, 4);
            // Each of the three action handlers returns at once when no order is loaded.
            // Otherwise, after the service reports success, it refreshes the list and reloads the
            // order.
            _btnMarkReady.Click += (s, e) => MarkOrderReady();
            spSummary.Children.Add(_btnMarkReady);

            _btnIssueInvoice = FormKit.PrimaryButton("🧾 اعتماد وإصدار فاتورة مالية للزبون", 0);
            _btnIssueInvoice.Margin = new Thickness(0, 4, 0, 4);
            // Asks for Yes/No confirmation before the service posts the invoice.
            _btnIssueInvoice.Click += (s, e) => TryIssueCustomerInvoice();
            spSummary.Children.Add(_btnIssueInvoice);

            _btnSettleWarranty = FormKit.SecondaryButton("🛡️ تخفيض تكاليف قطع الغيار من مدخزن الورشة (تسوية كفالة)", 0);
            _btnSettleWarranty.Margin = new Thickness(0, 4, 0, 4);
            // Asks for confirmation and resolves an open fiscal year before the service posts the
            // warranty settlement.
            _btnSettleWarranty.Click += (s, e) => TrySettleWarranty();
            spSummary.Children.Add(_btnSettleWarranty);

            summaryPanel.Child = spSummary;
            Grid.SetColumn(summaryPanel, 1);
            bottomMainGrid.Children.Add(summaryPanel);

            Grid.SetRow(bottomMainGrid, 2);
            rootGrid.Children.Add(bottomMainGrid);

            // Assigning Content last puts the finished tree on screen in one step.
            Content = rootGrid;
        }

        /// <summary>
        /// Builds one label-and-value row and returns the value TextBlock through val so the caller
        /// can keep it in a field. The label is docked, and the value, as the DockPanel's last
        /// child, fills the remaining width aligned to its far edge. It starts as 0.00, in black
        /// unless a brush is passed.
        /// </summary>
        private System.Windows.UIElement MakeSummaryLine(string label, out TextBlock val, Brush forg = null, bool isBold = false)
        {
            DockPanel dp = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            TextBlock lbl = new TextBlock { Text = label, FontWeight = isBold ? FontWeights.Bold : FontWeights.Normal };
            val = new TextBlock { Text = "0.00", HorizontalAlignment = HorizontalAlignment.Right, FontWeight = isBold ? FontWeights.Bold : FontWeights.Normal, Foreground = forg ?? Brushes.Black };
            DockPanel.SetDock(lbl, Dock.Left);
            dp.Children.Add(lbl);
            dp.Children.Add(val);
            return dp;
        }

        /// <summary>
        /// Builds the parts tab: an input row with the item, quantity, customer price, free check
        /// box and add button above a read-only grid. The grid columns bind by name to the columns
        /// of the table from GetOrderParts, so a column missing there shows as an empty cell here
        /// rather than an exception.
        /// </summary>
        private System.Windows.UIElement BuildSparePartsPanel()
        {
            Grid partsGrid = new Grid { Margin = new Thickness(8) };
            partsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            partsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid inputs = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // The item picker gets 2 shares and the other four inputs 1 each; at 600 pixels that
            // is 200 and then 100 each.
            inputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            inputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel spPT = new StackPanel { Margin = new Thickness(3) };
            spPT.Children.Add(new TextBlock { Text = "قطعة النخزين المسحوبة", FontWeight = FontWeights.SemiBold });
            _cbPartItemUnit = new ComboBox { Height = 30 };
            spPT.Children.Add(_cbPartItemUnit);
            Grid.SetColumn(spPT, 0); inputs.Children.Add(spPT);

            var q = FormKit.NumberField("الكمية", out _txtPartQty);
            Grid.SetColumn(q, 1); inputs.Children.Add(q);

            var sp = FormKit.NumberField("سعر الزبون", out _txtPartSalePrice);
            Grid.SetColumn(sp, 2); inputs.Children.Add(sp);

            // Sent to the service as the line's warranty flag; how a covered line affects the
            // totals is decided there.
            _chkPartWarranty = new CheckBox { Content = "مجاناً", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 18, 0, 0) };
            Grid.SetColumn(_chkPartWarranty, 3); inputs.Children.Add(_chkPartWarranty);

            _btnAddPart = FormKit.PrimaryButton("➕ نصب قطعة", 0);
            _btnAddPart.VerticalAlignment = VerticalAlignment.Bottom;
            _btnAddPart.Margin = new Thickness(3);
            _btnAddPart.Click += (s, e) => AddSparePartLine();
            Grid.SetColumn(_btnAddPart, 4); inputs.Children.Add(_btnAddPart);

            Grid.SetRow(inputs, 0); partsGrid.Children.Add(inputs);

            _gridParts = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                RowHeight = 32
            };
            _gridParts.Columns.Add(new DataGridTextColumn { Header = "معرف", Binding = new Binding("RepairPartID"), Width = 60 });
            _gridParts.Columns.Add(new DataGridTextColumn { Header = "القطعة المنصوبة", Binding = new Binding("ItemName"), Width = 160 });
            // Quantity uses N2, which adds group separators: in a culture that uses commas, 1234.5
            // shows as 1,234.50. The money columns use 0.00, which would show 1234.50.
            _gridParts.Columns.Add(new DataGridTextColumn { Header = "الكمية", Binding = new Binding("Quantity") { StringFormat = "N2" }, Width = 70 });
            _gridParts.Columns.Add(new DataGridTextColumn { Header = "كلفة التنزيل", Binding = new Binding("UnitDrawcost") { StringFormat = "0.00" }, Width = 90 });
            _gridParts.Columns.Add(new DataGridTextColumn { Header = "وزن الصرف", Binding = new Binding("UnitIssueCost") { StringFormat = "0.00" }, Width = 90 });
            _gridParts.Columns.Add(new DataGridTextColumn { Header = "سعر الزبون", Binding = new Binding("UnitSalePrice") { StringFormat = "0.00" }, Width = 90 });
            _gridParts.Columns.Add(new DataGridTextColumn { Header = "إجمالي المبيعات", Binding = new Binding("TotalSaleAmount") { StringFormat = "0.00" }, Width = 90 });
            // Read-only check column, so the flag can be seen but not toggled in the grid.
            _gridParts.Columns.Add(new DataGridCheckBoxColumn { Header = "مكفولة", Binding = new Binding("IsWarrantyCovered"), Width = 60 });

            Grid.SetRow(_gridParts, 1);
            partsGrid.Children.Add(_gridParts);

            return partsGrid;
        }

        /// <summary>
        /// Builds the labor tab the same way as the parts tab: a six-column input row above a
        /// read-only grid whose columns bind by name to the table from GetOrderLabor.
        /// </summary>
        private System.Windows.UIElement BuildLaborPanel()
        {
            Grid labGrid = new Grid { Margin = new Thickness(8) };
            labGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            labGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid lInputs = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // The description gets 2 shares and the worker 1.5; the numbers, check box and button
            // get 1 each.
            lInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            lInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            lInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            lInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            lInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            lInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel spLW = new StackPanel { Margin = new Thickness(3) };
            spLW.Children.Add(new TextBlock { Text = "فني الصيانة", FontWeight = FontWeights.SemiBold });
            _cbLaborWorker = new ComboBox { Height = 30 };
            spLW.Children.Add(_cbLaborWorker);
            Grid.SetColumn(spLW, 0); lInputs.Children.Add(spLW);

            var ldesc = FormKit.Field("وصف العمل الميداني الفعلي", out _txtLaborDesc);
            Grid.SetColumn(ldesc, 1); lInputs.Children.Add(ldesc);

            var lhours = FormKit.NumberField("ساعات", out _txtLaborHours);
            Grid.SetColumn(lhours, 2); lInputs.Children.Add(lhours);

            var lcharge = FormKit.NumberField("كلفة الزبون الإفرادي", out _txtLaborCharge);
            Grid.SetColumn(lcharge, 3); lInputs.Children.Add(lcharge);

            _chkLaborWarranty = new CheckBox { Content = "مجاناً", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 18, 0, 0) };
            Grid.SetColumn(_chkLaborWarranty, 4); lInputs.Children.Add(_chkLaborWarranty);

            _btnAddLabor = FormKit.PrimaryButton("➕ تثبت أجر", 0);
            _btnAddLabor.VerticalAlignment = VerticalAlignment.Bottom;
            _btnAddLabor.Margin = new Thickness(3);
            _btnAddLabor.Click += (s, e) => AddLaborLine();
            Grid.SetColumn(_btnAddLabor, 5); lInputs.Children.Add(_btnAddLabor);

            Grid.SetRow(lInputs, 0); labGrid.Children.Add(lInputs);

            _gridLabor = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                RowHeight = 32
            };
            _gridLabor.Columns.Add(new DataGridTextColumn { Header = "معرف", Binding = new Binding("LaborID"), Width = 60 });
            _gridLabor.Columns.Add(new DataGridTextColumn { Header = "فني الصيانة", Binding = new Binding("FullName"), Width = 140 });
            _gridLabor.Columns.Add(new DataGridTextColumn { Header = "وصف العمل الميداني الفعلي", Binding = new Binding("LaborDescription"), Width = 160 });
            // Hours use N2 with group separators, as the part quantities do; the money columns use
            // plain 0.00.
            _gridLabor.Columns.Add(new DataGridTextColumn { Header = "ساعات", Binding = new Binding("Hours") { StringFormat = "N2" }, Width = 70 });
            _gridLabor.Columns.Add(new DataGridTextColumn { Header = "تكلفة الورشة", Binding = new Binding("CostPerHour") { StringFormat = "0.00" }, Width = 90 });
            _gridLabor.Columns.Add(new DataGridTextColumn { Header = "عمولة الزبون", Binding = new Binding("LaborCharge") { StringFormat = "0.00" }, Width = 90 });
            _gridLabor.Columns.Add(new DataGridTextColumn { Header = "كلفة الزبون الإفرادي", Binding = new Binding("TotalLaborChargeAmount") { StringFormat = "0.00" }, Width = 90 });
            _gridLabor.Columns.Add(new DataGridCheckBoxColumn { Header = "مكفولة", Binding = new Binding("IsWarrantyCovered"), Width = 60 });

            Grid.SetRow(_gridLabor, 1);
            labGrid.Children.Add(_gridLabor);

            return labGrid;
        }

        /// <summary>
        /// Builds the orders tab. Single selection means each click loads exactly one order.
        /// </summary>
        private System.Windows.UIElement BuildRepairOrdersListPanel()
        {
            Grid g = new Grid { Margin = new Thickness(8) };
            _gridOrders = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                RowHeight = 34
            };
            // Columns bind to the table from GetRepairOrders. RepairOrderID is not shown, but it
            // must be present because the selection handler below reads it.
            _gridOrders.Columns.Add(new DataGridTextColumn { Header = "رقم أمر التصليح", Binding = new Binding("OrderCode"), Width = 110 });
            _gridOrders.Columns.Add(new DataGridTextColumn { Header = "اسم الزبون", Binding = new Binding("CustomerName"), Width = 140 });
            _gridOrders.Columns.Add(new DataGridTextColumn { Header = "الصنف المكفول", Binding = new Binding("ItemDescription"), Width = 160 });
            _gridOrders.Columns.Add(new DataGridTextColumn { Header = "التاريخ", Binding = new Binding("OrderDate") { StringFormat = "yyyy-MM-dd" }, Width = 95 });
            _gridOrders.Columns.Add(new DataGridTextColumn { Header = "الحالة", Binding = new Binding("Status"), Width = 90 });
            _gridOrders.Columns.Add(new DataGridTextColumn { Header = "المبلغ الإجمالي", Binding = new Binding("TotalAmount") { StringFormat = "0.00" }, Width = 100 });
            _gridOrders.Columns.Add(new DataGridCheckBoxColumn { Header = "مكفولة", Binding = new Binding("IsUnderWarranty"), Width = 60 });

            // Loads the selected order whenever the selection changes. If replacing ItemsSource in
            // RefreshOrdersGrid clears the selection, SelectedItem is not a DataRowView, nothing
            // loads, and the form keeps the current order.
            _gridOrders.SelectionChanged += (s, e) =>
            {
                if (_gridOrders.SelectedItem is DataRowView drv)
                {
                    // Convert.ToInt64 accepts the id whether the column holds an int or a long.
                    LoadRepairOrderIntoUi(Convert.ToInt64(drv["RepairOrderID"]));
                }
            };

            g.Children.Add(_gridOrders);
            return g;
        }


        /// <summary>
        /// Fills the lookup combos with direct SQL through the shared DatabaseAccess; it is called
        /// once, from the constructor. All queries share one try, so the first failure shows a
        /// single error box and leaves the later combos empty. For example, a failing store query
        /// leaves both the store and the part pickers without items.
        /// </summary>
        private void LoadMasterDataCombos()
        {
            try
            {
                DataTable dtCust = new DataTable();
                // Takes accounts of type 3 that are transactional and active. The left join keeps
                // accounts that have no customer row, and COALESCE shows the customer name when
                // there is one and the account name otherwise.
                _db.GetData("SELECT ECA.AccountID, COALESCE(CU.CustomerName, ECA.AccountName) AS Name " +
                            "FROM ERP_ChartOfAccounts AS ECA " +
                            "LEFT OUTER JOIN SALES_Customers AS CU ON ECA.AccountID = CU.CurAccountID " +
                            "WHERE (ECA.AccountTypeID = 3) AND (ECA.IsTransactional = 1) AND (ECA.IsActive = 1) " +
                            "ORDER BY Name", null, dtCust);
                _cbCustomers.ItemsSource = dtCust.DefaultView;
                // These paths must match the SQL aliases Name and AccountID, or the combo shows
                // blank text and returns no value.
                _cbCustomers.DisplayMemberPath = "Name";
                _cbCustomers.SelectedValuePath = "AccountID";

                DataTable dtWrk = new DataTable();
                _db.GetData("SELECT EmployeeID, FullName FROM HR_Employees WHERE IsActive = 1 ORDER BY FullName", null, dtWrk);
                _cbAssignedWorker.ItemsSource = dtWrk.DefaultView;
                _cbAssignedWorker.DisplayMemberPath = "FullName";
                _cbAssignedWorker.SelectedValuePath = "EmployeeID";

                // Both worker combos are bound to the same DataView from a single query, so they
                // always list the same employees.
                _cbLaborWorker.ItemsSource = dtWrk.DefaultView;
                _cbLaborWorker.DisplayMemberPath = "FullName";
                _cbLaborWorker.SelectedValuePath = "EmployeeID";

                DataTable dtStr = new DataTable();
                _db.GetData("SELECT StoreID, StoreName FROM INV_Stores WHERE IsDeleted = 0 ORDER BY StoreName", null, dtStr);
                _cbStore.ItemsSource = dtStr.DefaultView;
                _cbStore.DisplayMemberPath = "StoreName";
                _cbStore.SelectedValuePath = "StoreID";
                // Preselects the first store in name order, so a new order has a store even if the
                // user never touches the box. With no stores the box stays empty.
                if (dtStr.Rows.Count > 0) _cbStore.SelectedIndex = 0;

                DataTable dtItem = new DataTable();
                // Only active, inventory-tracked units are offered. SalePrice is aliased
                // UnitSalePrice for the selection handler below.
                _db.GetData("SELECT ItemUnitID, ItemName AS Name, SalePrice AS UnitSalePrice FROM INV_UnitsView WHERE IsActive = 1 AND TrackInventory = 1 ORDER BY ItemName", null, dtItem);
                _cbPartItemUnit.ItemsSource = dtItem.DefaultView;
                _cbPartItemUnit.DisplayMemberPath = "Name";
                _cbPartItemUnit.SelectedValuePath = "ItemUnitID";
                // Copies the selected unit's sale price into the price box on each change,
                // formatted to two decimals, so 12.5 becomes 12.50. The user can still overwrite
                // it before adding the part.
                _cbPartItemUnit.SelectionChanged += (s, e) =>
                {
                    if (_cbPartItemUnit.SelectedItem is DataRowView drv)
                    {
                        _txtPartSalePrice.Text = Convert.ToDecimal(drv["UnitSalePrice"]).ToString("0.00");
                    }
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل تحميل القوائم الأساسية: " + ex.Message, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebinds the orders tab to a fresh table from the service. A failure is logged as a
        /// warning with no message box, and the grid keeps its previous rows.
        /// </summary>
        private void RefreshOrdersGrid()
        {
            try
            {
                DataTable dt = _repairService.GetRepairOrders();
                _gridOrders.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.General, "RefreshOrdersGrid", "WorkshopRepairOrderWpfSurface", null, "فشل تحميل قائمة أوامر التصليح النشطة", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Reads one order from the service and pushes the header fields, the totals and both line
        /// grids into the controls. A null DTO leaves the whole form untouched, including
        /// _currentOrderId.
        /// </summary>
        private void LoadRepairOrderIntoUi(long orderId)
        {
            WorkshopRepairOrderService.RepairOrderDto dto = _repairService.GetRepairOrder(orderId);
            if (dto == null) return;

            _currentOrderId = dto.RepairOrderID;
            _txtOrderCode.Text = dto.OrderCode;
            // Selection is by value: if no item in the combo has a matching value, the combo ends
            // up with no selection.
            _cbCustomers.SelectedValue = dto.CustomerAccountID;
            _txtItemDescription.Text = dto.ItemDescription;
            _txtSerialNo.Text = dto.SerialNo;
            _dpOrderDate.SelectedDate = dto.OrderDate;
            _chkIsUnderWarranty.IsChecked = dto.IsUnderWarranty;
            _txtWarrantyPolicy.Text = dto.WarrantyPolicy;
            // A missing worker clears the selection, so the worker from the previously shown order
            // does not carry over.
            if (dto.AssignedWorkerID.HasValue) _cbAssignedWorker.SelectedValue = dto.AssignedWorkerID.Value; else _cbAssignedWorker.SelectedIndex = -1;
            _cbStore.SelectedValue = dto.StoreID;
            _txtNotes.Text = dto.Notes;

            UpdateTotalsPanelUi(dto);
            // Must run after _currentOrderId is set above, because the grid refresh reads that
            // field.
            RefreshPartsAndLaborGrids();
        }

        /// <summary>
        /// Rebinds both line grids for the current order. With no saved order it returns at once
        /// and the grids keep what they already show; NewRepairOrder empties them itself. Both
        /// loads share one try, so a failing parts query also skips the labor query, and the error
        /// is only logged as a warning.
        /// </summary>
        private void RefreshPartsAndLaborGrids()
        {
            if (_currentOrderId <= 0) return;
            try
            {
                DataTable dtP = _repairService.GetOrderParts(_currentOrderId);
                _gridParts.ItemsSource = dtP.DefaultView;

                DataTable dtL = _repairService.GetOrderLabor(_currentOrderId);
                _gridLabor.ItemsSource = dtL.DefaultView;
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.General, "RefreshPartsAndLaborGrids", "WorkshopRepairOrderWpfSurface", null, "فشل تحديث شبكات القطع والمناوبات", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Only displays the DTO figures with two decimals, so 150 shows as 150.00. It computes
        /// nothing, so after a line is added the caller has to fetch a fresh DTO first.
        /// </summary>
        private void UpdateTotalsPanelUi(WorkshopRepairOrderService.RepairOrderDto dto)
        {
            _lblTotalPartsSale.Text = dto.TotalPartsSale.ToString("0.00");
            _lblTotalLaborCharge.Text = dto.TotalLaborCharge.ToString("0.00");
            _lblTotalAmount.Text = dto.TotalAmount.ToString("0.00");
            _lblWarrantyCovered.Text = dto.WarrantyCoveredAmount.ToString("0.00");
            _lblCustomerDue.Text = dto.CustomerDueAmount.ToString("0.00");
        }

        private void SaveRepairOrder()
        {
            // Only the customer and the item description are required; every other header field
            // has a fallback below.
            if (_cbCustomers.SelectedValue == null)
            {
                MessageBox.Show("يرجى اختيار حساب الزبون المالك للصنف (عميل ورشة).", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Whitespace-only text counts as empty, matching the Trim applied when the value is
            // read.
            if (string.IsNullOrWhiteSpace(_txtItemDescription.Text))
            {
                MessageBox.Show("يرجى إدخال مسمى الصنف المركب وتحديد نوعه في اللوحة.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            int customerAccountId = Convert.ToInt32(_cbCustomers.SelectedValue);
            string desc = _txtItemDescription.Text.Trim();
            string sn = _txtSerialNo.Text.Trim();
            // Fallbacks: no date becomes today and an unset check box becomes false. Below, no
            // store becomes 1 and no worker becomes 0.
            DateTime date = _dpOrderDate.SelectedDate ?? DateTime.Today;
            bool warranty = _chkIsUnderWarranty.IsChecked ?? false;
            string warPolicy = _txtWarrantyPolicy.Text.Trim();
            // Example: with the store list empty and no selection, the order is saved with store
            // 1.
            int storeId = _cbStore.SelectedValue != null ? Convert.ToInt32(_cbStore.SelectedValue) : 1;
            int assigned = _cbAssignedWorker.SelectedValue != null ? Convert.ToInt32(_cbAssignedWorker.SelectedValue) : 0;
            string notes = _txtNotes.Text.Trim();

            // An order already saved or loaded from the list is updated in place; only a new one
            // is created.
            WorkshopRepairOrderService.RepairOrderResult result = _currentOrderId > 0
                ? _repairService.UpdateRepairOrder(
                    _currentOrderId, customerAccountId, desc, sn, date, warranty, warPolicy, storeId, assigned, notes)
                : _repairService.CreateRepairOrder(
                    customerAccountId, desc, sn, date, warranty, warPolicy, storeId, assigned, notes, WpfCurrentUserId());

            // On success the list is refreshed before the order is reloaded, so the new or edited
            // order appears in the list. Its code, totals and grids then show what the service stored.
            if (result.Success)
            {
                // The service's own message is shown in both the success and the error case.
                MessageBox.Show(result.Message, "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                // The returned id and code are applied straight away, so they are in place even if
                // the reload below finds no order.
                _currentOrderId = result.RepairOrderID;
                _txtOrderCode.Text = result.OrderCode;
                RefreshOrdersGrid();
                LoadRepairOrderIntoUi(_currentOrderId);
            }
            else
            {
                MessageBox.Show(result.Message, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds one spare part to the saved order, then rereads grids and totals from the service.
        /// It checks that an order is saved, that a part is chosen and that the quantity is above
        /// zero. Parsing follows the current culture: "2" or "2.5" pass, while "0", "-1" and "abc"
        /// get a warning.
        /// </summary>
        private void AddSparePartLine()
        {
            if (_currentOrderId <= 0)
            {
                MessageBox.Show("يرجى حفظ أمر التصليح أولاً قبل الشروع بتنزيل قطع الغيار.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            if (_cbPartItemUnit.SelectedValue == null)
            {
                MessageBox.Show("اختر قطعة الصنف المنزل من مستودع الورشة.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            if (!decimal.TryParse(_txtPartQty.Text.Trim(), out decimal qty) || qty <= 0)
            {
                MessageBox.Show("يرجى إدخال الكمية المطلوبة (رقم موجب).", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // A blank or unparsable price is sent as 0, because TryParse sets its out value to
            // zero when it fails.
            decimal.TryParse(_txtPartSalePrice.Text.Trim(), out decimal sp);
            int itemUnitId = Convert.ToInt32(_cbPartItemUnit.SelectedValue);
            bool warranty = _chkPartWarranty.IsChecked ?? false;

            string outMsg;
            // On failure the service's message is shown and every input keeps what was typed, so
            // the user can correct it and try again.
            if (_repairService.AddPart(_currentOrderId, itemUnitId, qty, sp, warranty, null, WpfCurrentUserId(), out outMsg))
            {
                RefreshPartsAndLaborGrids();
                // Totals are reread from the service after the add rather than adjusted locally.
                WorkshopRepairOrderService.RepairOrderDto dto = _repairService.GetRepairOrder(_currentOrderId);
                if (dto != null) UpdateTotalsPanelUi(dto);
                // Only the quantity is cleared; the item, price and free check stay set for
                // another line of the same part.
                _txtPartQty.Text = string.Empty;
            }
            else
            {
                MessageBox.Show(outMsg, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds one labor line to the saved order. It checks that an order is saved, that a worker
        /// is chosen and that hours are above zero, then rereads grids and totals from the service.
        /// </summary>
        private void AddLaborLine()
        {
            if (_currentOrderId <= 0)
            {
                MessageBox.Show("يرجى حفظ أمر التصليح أولاً قبل تسجيل المناوبة.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            if (_cbLaborWorker.SelectedValue == null)
            {
                MessageBox.Show("يرجى اختيار الفني المخوّل بالمناوبة.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            if (!decimal.TryParse(_txtLaborHours.Text.Trim(), out decimal h) || h <= 0)
            {
                MessageBox.Show("يرجى إدخال ساعات العمل بصيغة رقمية صحيحة.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // A blank or unparsable charge is sent as 0.
            decimal.TryParse(_txtLaborCharge.Text.Trim(), out decimal ch);
            int wk = Convert.ToInt32(_cbLaborWorker.SelectedValue);
            // An empty or whitespace description is replaced by a fixed default text, so every
            // saved labor line has a description.
            string desc = !string.IsNullOrWhiteSpace(_txtLaborDesc.Text) ? _txtLaborDesc.Text.Trim() : "مناوبة ميدانية رئيسية";
            bool warranty = _chkLaborWarranty.IsChecked ?? false;

            string outMsg;
            if (_repairService.AddLaborLine(_currentOrderId, wk, desc, h, ch, warranty, null, WpfCurrentUserId(), null, out outMsg))
            {
                RefreshPartsAndLaborGrids();
                WorkshopRepairOrderService.RepairOrderDto dto = _repairService.GetRepairOrder(_currentOrderId);
                if (dto != null) UpdateTotalsPanelUi(dto);
                // Hours and charge are cleared; the worker, description and free check stay set
                // for the next line.
                _txtLaborHours.Text = string.Empty;
                _txtLaborCharge.Text = string.Empty;
            }
            else
            {
                MessageBox.Show(outMsg, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Moves the order to ready status through the service. There is no confirmation step, and
        /// the service's message is shown on both success and failure.
        /// </summary>
        private void MarkOrderReady()
        {
            if (_currentOrderId <= 0) return;
            string outMsg;
            if (_repairService.MarkReady(_currentOrderId, WpfCurrentUserId(), out outMsg))
            {
                MessageBox.Show(outMsg, "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                RefreshOrdersGrid();
                LoadRepairOrderIntoUi(_currentOrderId);
            }
            else
            {
                MessageBox.Show(outMsg, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void TryIssueCustomerInvoice()
        {
            if (_currentOrderId <= 0) return;
            // Any answer other than Yes stops here before the service is called.
            if (MessageBox.Show("هل تود تأكيد احتساب الفاتورة ورفعها إلى حساب الزبون التقني؟ سيتم إنشاء قيد مالي محسوب للمشتريات والأجور.", "تأكيد", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;

            string outMsg;
            if (_repairService.IssueCustomerInvoice(_currentOrderId, WpfCurrentUserId(), out outMsg))
            {
                MessageBox.Show(outMsg, "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                RefreshOrdersGrid();
                LoadRepairOrderIntoUi(_currentOrderId);
            }
            else
            {
                MessageBox.Show(outMsg, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void TrySettleWarranty()
        {
            if (_currentOrderId <= 0) return;
            // Only Yes continues to the fiscal-year check and the posting.
            if (MessageBox.Show("هل تود اعتماد الكفالة المجانية لهذا الأمر؟ سيتم حسم فروق كلفة المخزون من صندوق الورشة كتسوية كفالة.", "تأكيد", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;

            int fyId;
            // The fiscal year is resolved for today's date, not for the order date. If it throws,
            // its message is shown as a warning and nothing is posted.
            try { fyId = new FiscalYear().EnsureOpenYearForDate(DateTime.Today); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "التحقق من السنة المالية", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }

            string outMsg;
            // The year id from the step above is passed to the posting together with the order and
            // the current user.
            if (_repairService.PostWarrantyCostSettlement(_currentOrderId, fyId, WpfCurrentUserId(), out outMsg))
            {
                MessageBox.Show(outMsg, "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                RefreshOrdersGrid();
                LoadRepairOrderIntoUi(_currentOrderId);
            }
            else
            {
                MessageBox.Show(outMsg, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the form to a blank new order without any service call. Setting _currentOrderId
        /// to 0 makes the next save create an order instead of updating one. The customer, assigned
        /// worker, store and the line inputs keep their current selections, so the next order
        /// starts with them.
        /// </summary>
        private void NewRepairOrder()
        {
            _currentOrderId = 0;
            _txtOrderCode.Text = string.Empty;
            _txtItemDescription.Text = string.Empty;
            _txtSerialNo.Text = string.Empty;
            _dpOrderDate.SelectedDate = DateTime.Today;
            _chkIsUnderWarranty.IsChecked = false;
            _txtWarrantyPolicy.Text = string.Empty;
            _txtNotes.Text = string.Empty;
            // Setting ItemsSource to null empties both line grids, because
            // RefreshPartsAndLaborGrids returns early once _currentOrderId is 0.
            _gridParts.ItemsSource = null;
            _gridLabor.ItemsSource = null;
            _lblTotalPartsSale.Text = "0.00";
            _lblTotalLaborCharge.Text = "0.00";
            _lblTotalAmount.Text = "0.00";
            _lblWarrantyCovered.Text = "0.00";
            _lblCustomerDue.Text = "0.00";
        }
    }
}
