/*
 * Hosts a bulk price-update screen as a WPF grid inside a WinForms owner form. The filter controls
 * are turned into a BulkPriceScope by GetScope. LoadPage then fetches one page of 200 rows through
 * BulkPriceUpdateService and remembers that scope in _loadedScope. Apply rebuilds the scope from
 * the current filters and refuses to run if its display text differs from the loaded one. It then
 * builds a BulkPriceRequest for either the current page's unit ids or the whole filtered set, asks
 * for confirmation, executes it, and reloads the last-run line and the current page. The _busy and
 * _initializing flags gate every load and apply, and InitializeSurface must run after construction
 * before any data appears.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// Holds no data until InitializeSurface runs; the constructor only builds controls.
    /// </summary>
    public sealed class BulkPriceUpdateWpfSurface : Grid
    {
        /// <summary>
        /// Key used for the permission lookup, for error reports and for the guide window, so all
        /// three refer to the same screen.
        /// </summary>
        private const string ThisForm = "FrmBulkPriceUpdate";
        /// <summary>
        /// Rows per page. Page index 2 covers rows 401 to 600 of the filtered set.
        /// </summary>
        private const int PageSize = 200;

        /// <summary>
        /// Used only as the parent window of the confirmation and history message boxes.
        /// </summary>
        private readonly System.Windows.Forms.Form _owner;
        private readonly BulkPriceUpdateService _service = new BulkPriceUpdateService();
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        /// <summary>
        /// Null until InitializeSurface has run, and while it is null PR_CanApply is false.
        /// </summary>
        private PermissionRecord _pr;

        private TextBox _txtSearch;
        private ComboBox _cboCategory;
        private ComboBox _cboItemType;
        private ComboBox _cboScopeUnit;
        private ComboBox _cboRounding;
        private CheckBox _chkPur, _chkS1, _chkS2, _chkS3, _chkS4;
        private ComboBox _cboChangeKind;
        private TextBox _txtChangeValue;
        private DataGrid _grid;
        private TextBlock _lblStatus, _lblLastRun, _lblPager, _lblCostNote;
        private Button _btnRefresh, _btnApplyPage, _btnApplyAll, _btnRuns;
        /// <summary>
        /// Last page returned by the service. Apply reads its itemunit_id column when only the
        /// current page is targeted.
        /// </summary>
        private DataTable _page;
        private int _pageIndex;
        /// <summary>
        /// Total row count for the loaded scope, filled by the service's out parameter. Apply uses
        /// it as the expected count for a whole-scope run.
        /// </summary>
        private int _totalCount;
        /// <summary>
        /// Reentrancy guard: LoadPage and Apply both return at once while it is set. Apply clears
        /// it before its final reload so that reload is not blocked.
        /// </summary>
        private bool _busy;
        /// <summary>محدودهٔ دقیق همان بارِ آخر؛ اجرا روی آن امضا تطبیق می‌شود تا
        /// تغییر فیلتر پس از بارگذاری، عملِ آماده را پنهانی تغییر ندهد.</summary>
        private BulkPriceScope _loadedScope;

        /// <summary>
        /// False whenever permissions are not yet loaded or the record denies price changes.
        /// </summary>
        private bool PR_CanApply
        {
            get { return _pr != null && _pr.CanChangePrice; }
        }

        /// <summary>در حالِ مقداردهیِ هنوز ناتمامِ فیلترها هیچ بارگذاری یا اجرا راه نمی‌رود.</summary>
        private bool _initializing;

        /// <summary>
        /// Only layout happens here; permissions, filter lists and data are read later in
        /// InitializeSurface.
        /// </summary>
        public BulkPriceUpdateWpfSurface(System.Windows.Forms.Form owner)
        {
            _owner = owner;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Background = FormKit.SoftBackgroundBrush();
            System.Windows.Documents.TextElement.SetFontFamily(this, FormKit.UiFont());
            BuildUi();
        }

        /// <summary>
        /// مقداردهی امن پس از ساخت میزبان.
        /// کامنت فارسی: چون ctor میزبان وقتی فرم درون Owner ساخته می‌شود اجرا می‌شود —
        /// لحظه‌ای که درخت پنجره کامل نیست و نوشتن UI (TextBlock.Text، عرض ستون‌ها) اگر
        /// خطا بدهد سازندهٔ فرم را می‌اندازد؛ اینجا پس از اتصال از بالای کل فرم فراخوانی
        /// می‌شود و هر بارگذاری داخل try می‌رود.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                // Permissions come first so the apply buttons are already disabled before any data
                // load can fail.
                _pr = PermissionService.For(ThisForm);
                ApplyPermissions();
                // Setting ItemsSource and SelectedIndex in LoadFilters raises SelectionChanged,
                // which calls LoadPage. The flag makes those calls return, so exactly one
                // LoadPage(0) runs at the end.
                _initializing = true;
                try { LoadFilters(); }
                finally { _initializing = false; }
                // Runs outside the flag; a missing last run only shows a notice text and does not
                // throw.
                RefreshLastRun();
                LoadPage(0);
            }
            catch (Exception ex)
            {
                // Any failure in the sequence lands here, and the surface keeps whatever had been
                // loaded up to that point.
                MelroliaUiGuard.Report(ex, ThisForm, "مقداردهی", "اطلاعات لیست فعلاً خوانده نشد.",
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
                _toast?.Show("اطلاعات لیست فعلاً خوانده نشد.", false);
            }
        }

        private void BuildUi()
        {
            // Row order: toast, last-run line, filters, actions, the star-sized grid that takes
            // the remaining height, and the footer.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // toast
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // آخرین عمل
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // فیلترها
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // عمل‌ها
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // جدول
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // پاورقی

            Grid.SetRow(_toast.Root, 0);
            Children.Add(_toast.Root);

            _lblLastRun = new TextBlock
            {
                FontSize = 12.5,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(16, 8, 16, 2),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(_lblLastRun, 1);
            Children.Add(_lblLastRun);

            var filters = new WrapPanel { Margin = new Thickness(14, 6, 14, 2) };
            // Typing alone does not reload; only the Return key in TxtSearch_KeyDown does.
            var fSearch = FormKit.Field("جستجوی کالا یا بارکد", out _txtSearch);
            fSearch.Width = 220;
            fSearch.Margin = new Thickness(0, 0, 10, 6);
            _txtSearch.KeyDown += TxtSearch_KeyDown;
            filters.Children.Add(fSearch);
            var fCat = FormKit.ComboField("گروه", out _cboCategory);
            fCat.Width = 190;
            fCat.Margin = new Thickness(0, 0, 10, 6);
            // Every filter combo reloads page 0 on selection change, through Filter_Changed.
            _cboCategory.SelectionChanged += Filter_Changed;
            filters.Children.Add(fCat);
            var fType = FormKit.ComboField("نوع کالا", out _cboItemType);
            fType.Width = 160;
            fType.Margin = new Thickness(0, 0, 10, 6);
            _cboItemType.SelectionChanged += Filter_Changed;
            filters.Children.Add(fType);
            var fUnit = FormKit.ComboField("دامنه", out _cboScopeUnit);
            fUnit.Width = 170;
            fUnit.Margin = new Thickness(0, 0, 10, 6);
            // Index 0 means default unit only. GetScope reads SelectedIndex rather than the text.
            _cboScopeUnit.Items.Add("فقط واحد پیش‌فرض");
            _cboScopeUnit.Items.Add("واحد اصلی و فرعی‌ها");
            // The index is set before the handler is attached, so building the UI triggers no
            // load.
            _cboScopeUnit.SelectedIndex = 0;
            _cboScopeUnit.SelectionChanged += Filter_Changed;
            filters.Children.Add(fUnit);
            _btnRefresh = FormKit.ActionButton("بارگذاری",
                FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 100);
            _btnRefresh.Margin = new Thickness(0, 18, 0, 6);
            _btnRefresh.Click += BtnRefresh_Click;
            filters.Children.Add(_btnRefresh);

            _btnRuns = FormKit.OutlineActionButton("تاریخچه عملیات", 120);
            _btnRuns.Margin = new Thickness(8, 18, 0, 6);
            _btnRuns.ToolTip = "آخرین اجراهای تغییر گروهی قیمت و نتیجهٔ هر کدام";
            _btnRuns.Click += BtnRuns_Click;
            filters.Children.Add(_btnRuns);

            // The guide opens for the same ThisForm key used elsewhere on the screen.
            var btnHintPrice = MelroliaScreenGuideWindow.CreateGuideButton(
                GuideImagePlaceholders.BulkPriceUpdate, "راهنمای صفحه",
                onOpen: () => MelroliaScreenGuideWindow.ShowForKey(ThisForm, this));
            btnHintPrice.Margin = new Thickness(8, 18, 0, 6);
            filters.Children.Add(btnHintPrice);

            Grid.SetRow(filters, 2);
            Children.Add(filters);

            var ops = new WrapPanel { Margin = new Thickness(14, 0, 14, 4) };
            ops.Children.Add(new TextBlock
            {
                Text = "فیلدها:",
                FontSize = 12.5,
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            // Captions come from the service, so checkbox labels match the grid column headers
            // built in RebuildColumns.
            _chkPur = FormKit.Check(BulkPriceUpdateService.FieldCaption(BulkPriceField.PurPrice));
            _chkS1 = FormKit.Check(BulkPriceUpdateService.FieldCaption(BulkPriceField.SalePrice1));
            _chkS2 = FormKit.Check(BulkPriceUpdateService.FieldCaption(BulkPriceField.SalePrice2));
            _chkS3 = FormKit.Check(BulkPriceUpdateService.FieldCaption(BulkPriceField.SalePrice3));
            _chkS4 = FormKit.Check(BulkPriceUpdateService.FieldCaption(BulkPriceField.SalePrice4));
            // Only the first sale price is selected by default.
            _chkS1.IsChecked = true;
            foreach (var c in new[] { _chkPur, _chkS1, _chkS2, _chkS3, _chkS4 })
            {
                c.Margin = new Thickness(0, 0, 12, 0);
                c.VerticalAlignment = VerticalAlignment.Center;
                ops.Children.Add(c);
            }
            var fKind = FormKit.ComboField("نوع تغییر", out _cboChangeKind);
            fKind.Width = 150;
            fKind.Margin = new Thickness(0, 0, 10, 6);
            // Index 0 maps to Percent and index 1 to Amount in Apply, so the item order matters.
            _cboChangeKind.Items.Add("درصدی");
            _cboChangeKind.Items.Add("مبلغی");
            _cboChangeKind.SelectedIndex = 0;
            ops.Children.Add(fKind);
            var fVal = FormKit.NumberField("مقدار", out _txtChangeValue);
            fVal.Width = 170;
            fVal.Margin = new Thickness(0, 0, 10, 6);
            ops.Children.Add(fVal);
            var fRound = FormKit.ComboField("گرِد", out _cboRounding);
            fRound.Width = 140;
            fRound.Margin = new Thickness(0, 0, 10, 6);
            // ParseRoundingStep normalizes and parses these texts. The first entry does not parse
            // because of its trailing text, so it yields a step of 0; "۵۰" yields 50 after digit
            // normalization.
            foreach (var s in new[] { "0 (بدون گرد)", "۱", "۵", "۱۰", "۵۰", "۱۰۰" })
                _cboRounding.Items.Add(s);
            _cboRounding.SelectedIndex = 0;
            ops.Children.Add(fRound);
            // Runs Apply(false), which restricts the request to this page's unit ids.
            _btnApplyPage = FormKit.ActionButton("اعمال بر صفحهٔ جاری",
                FormKit.SuccessBrush(), System.Windows.Media.Brushes.White, 150);
            _btnApplyPage.Margin = new Thickness(0, 18, 0, 6);
            _btnApplyPage.ToolTip = "فقط ردیف‌های همین صفحه با فیلدهای علامت‌زده به‌روزرسانی می‌شوند.";
            _btnApplyPage.Click += BtnApplyPage_Click;
            ops.Children.Add(_btnApplyPage);
            // Runs Apply(true), which targets every row counted in _totalCount.
            _btnApplyAll = FormKit.OutlineActionButton("اعمال بر همهٔ فیلترشده ⚠", 165, accent: true);
            _btnApplyAll.Margin = new Thickness(8, 18, 0, 6);
            _btnApplyAll.ToolTip = "تمام کالاهای فیلترشده (همهٔ صفحات) به‌روزرسانی می‌شوند — پس از تأیید.";
            _btnApplyAll.Click += BtnApplyAll_Click;
            ops.Children.Add(_btnApplyAll);

            Grid.SetRow(ops, 3);
            Children.Add(ops);

            // Columns are added on each load by RebuildColumns, not here.
            _grid = FormKit.MakeGrid();
            _grid.Margin = new Thickness(14, 4, 14, 6);
            Grid.SetRow(_grid, 4);
            Children.Add(_grid);

            var foot = new DockPanel { Margin = new Thickness(16, 0, 16, 8), LastChildFill = true };
            var pager = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The pager docks to the left. With LastChildFill the status text fills the rest of
            // the footer.
            DockPanel.SetDock(pager, Dock.Left);
            var btnPrev = FormKit.OutlineActionButton("صفحهٔ قبل", 95);
            btnPrev.Click += BtnPrev_Click;
            var btnNext = FormKit.OutlineActionButton("صفحهٔ بعد", 95);
            btnNext.Margin = new Thickness(6, 0, 0, 0);
            btnNext.Click += BtnNext_Click;
            pager.Children.Add(btnPrev);
            pager.Children.Add(btnNext);
            foot.Children.Add(pager);
            _lblStatus = new TextBlock
            {
                FontSize = 12.5,
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            foot.Children.Add(_lblStatus);
            Grid.SetRow(foot, 5);
            Children.Add(foot);

            _lblPager = new TextBlock();
            _lblCostNote = new TextBlock();
        }

        /// <summary>سطح دسترسی: فقط CanChangePrice اجازهٔ به‌روزرسانی قیمت می‌دهد.</summary>
        private void ApplyPermissions()
        {
            // Both buttons follow the same permission. Apply checks the permission again as well.
            bool canApply = PR_CanApply;
            _btnApplyPage.IsEnabled = canApply;
            _btnApplyAll.IsEnabled = canApply;
            if (!canApply)
                _toast.Show("دسترسی تغییر قیمت برای این حساب فعال نیست.", false);
        }

        private void LoadFilters()
        {
            // Id 0 is the "all categories" entry. GetScope only filters when the id is greater
            // than 0.
            var cats = new List<ItemOption> { new ItemOption { Id = 0, Name = "همهٔ گروه‌ها" } };
            try
            {
                // If this query fails, the combo still gets the single "all" entry below.
                foreach (System.Data.DataRow r in new DatabaseAccess().GetData(
                             "SELECT cat_id, cat_name FROM product_category ORDER BY cat_name", null).Rows)
                {
                    cats.Add(new ItemOption
                    {
                        Id = Convert.ToInt32(r["cat_id"]),
                        Name = Convert.ToString(r["cat_name"])
                    });
                }
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex,
                    RalveDor.Models.DaqiqErrorCategory.Business, "BulkPriceUpdateWpfSurface",
                    ThisForm, null, "LoadFilters");
                _toast?.Show("فهرست گروه‌ها فعلاً خوانده نشد.", false);
            }
            // Assigned even after a failed query, so the combo always has at least one item for
            // SelectedIndex 0.
            _cboCategory.ItemsSource = cats;
            _cboCategory.DisplayMemberPath = "Name";
            _cboCategory.SelectedValuePath = "Id";
            _cboCategory.SelectedIndex = 0;

            // نمایش نوع کالا وابسته به مدل کار.
            bool showRecipes = MelroliaBusinessTypeService.IsRecipesOrManufacturingVisible();
            bool showExpiry = MelroliaBusinessTypeService.IsExpiryBatchesVisible();
            bool showBarcodeScale = MelroliaBusinessTypeService.IsBarcodeScalesVisible();
            // Id -1 stands for all types; GetScope turns a negative id into a null ItemType.
            var types = new List<ItemOption> { new ItemOption { Id = -1, Name = "همهٔ انواع" } };
            // Types 2 and 3 need recipes, 4 needs expiry batches and 5 needs barcode scales. With
            // only expiry visible, the list is "all", 0, 1 and 4.
            foreach (int id in new[] { 0, 1, 2, 3, 4, 5 })
            {
                if ((id == 2 || id == 3) && !showRecipes)
                    continue;
                if (id == 4 && !showExpiry)
                    continue;
                if (id == 5 && !showBarcodeScale)
                    continue;
                types.Add(new ItemOption { Id = id, Name = ItemTypePolicy.GetDisplayName(id) });
            }
            _cboItemType.ItemsSource = types;
            _cboItemType.DisplayMemberPath = "Name";
            _cboItemType.SelectedValuePath = "Id";
            _cboItemType.SelectedIndex = 0;
        }

        private BulkPriceScope GetScope()
        {
            // SelectedValue is a boxed int from ItemOption.Id. When nothing is selected, the
            // fallbacks are 0 and -1, the same as the "all" entries.
            int cat = _cboCategory.SelectedValue is int c ? c : 0;
            int typ = _cboItemType.SelectedValue is int t ? t : -1;
            string catName = (_cboCategory.SelectedItem as ItemOption)?.Name ?? "همهٔ گروه‌ها";
            string typName = (_cboItemType.SelectedItem as ItemOption)?.Name ?? "همهٔ انواع";
            // These pieces form DisplayText, the text Apply compares to detect filter changes. A
            // filter left out of it would go unnoticed by that check.
            var bits = new List<string>();
            if (cat > 0) bits.Add("گروه «" + catName);
            if (typ >= 0) bits.Add("نوع «" + typName);
            // The display uses the trimmed search text, while Search below keeps the text as
            // typed.
            if (!string.IsNullOrWhiteSpace(_txtSearch.Text))
                bits.Add("جستجو «" + _txtSearch.Text.Trim());
            // The unit policy is always appended, so it always takes part in the comparison.
            bits.Add(_cboScopeUnit.SelectedIndex == 0 ? "فقط واحد پیش‌فرض" : "همهٔ واحدهای تبدیل");
            return new BulkPriceScope
            {
                CategoryId = cat,
                ItemType = typ < 0 ? (int?)null : typ,
                Search = _txtSearch.Text ?? string.Empty,
                DefaultUnitOnly = _cboScopeUnit.SelectedIndex == 0,
                ActiveOnly = true,
                DisplayText = bits.Count == 0 ? "همهٔ کالاهای فعال" : string.Join("، ", bits)
            };
        }

        private void LoadPage(int pageIndex)
        {
            // Returns without any message while another load or apply is running, or during filter
            // setup.
            if (_busy || _initializing)
                return;
            _busy = true;
            try
            {
                // Clamps Prev on the first page to a reload of page 0.
                if (pageIndex < 0) pageIndex = 0;
                var scope = GetScope();
                // The service returns one page and sets the total count for the whole scope.
                _page = _service.LoadPage(scope, pageIndex, PageSize, out _totalCount);
                // Recorded only after a successful load. On an exception the previous scope, page
                // and index stay as they were.
                _loadedScope = scope;
                _pageIndex = pageIndex;
                // Columns are cleared and re-added on every load, keeping the field bindings in
                // step with the returned table.
                RebuildColumns();
                _grid.ItemsSource = _page.DefaultView;
                RefreshStatus();
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex,
                    RalveDor.Models.DaqiqErrorCategory.Business, "BulkPriceUpdateWpfSurface",
                    ThisForm, null, "LoadPage");
                // The failure is logged and shown; the grid keeps its previous contents.
                _toast.Show(RalveDor.Models.DaqiqErrorHandling.ToUserFriendlyMessage(ex, "بارگذاری بعدی انجام نشد."), false);
            }
            finally { _busy = false; }
        }

        private void RebuildColumns()
        {
            _grid.Columns.Clear();
            // Columns bind by column name. itemunit_id is not displayed but must be present for
            // page-only applies.
            FormKit.AddColumn(_grid, "wl_id", "شناسه", 110, null, false, false, false);
            FormKit.AddRoleColumn(_grid, "itemname", "شرح کالا", MelroliaColumnRole.PrimaryText, 200, null, false);
            FormKit.AddColumn(_grid, "cat_name", "گروه", 130, null, false, false, false);
            FormKit.AddColumn(_grid, "unitname", "واحد", 90, null, false, false, false);
            // Price columns use N0, so they show whole numbers with group separators.
            FormKit.AddColumn(_grid, "wl_pur_price",
                BulkPriceUpdateService.FieldCaption(BulkPriceField.PurPrice), 130, "N0", true, false, false);
            FormKit.AddColumn(_grid, "wl_sel_price1",
                BulkPriceUpdateService.FieldCaption(BulkPriceField.SalePrice1), 110, "N0", true, false, false);
            FormKit.AddColumn(_grid, "wl_sel_price2",
                BulkPriceUpdateService.FieldCaption(BulkPriceField.SalePrice2), 110, "N0", true, false, false);
            FormKit.AddColumn(_grid, "wl_sel_price3",
                BulkPriceUpdateService.FieldCaption(BulkPriceField.SalePrice3), 120, "N0", true, false, false);
            FormKit.AddColumn(_grid, "wl_sel_price4",
                BulkPriceUpdateService.FieldCaption(BulkPriceField.SalePrice4), 110, "N0", true, false, false);
        }

        private void RefreshStatus()
        {
            // Example: page index 1 with 150 rows and a total of 350 gives first 201 and last 350.
            int count = _page?.Rows.Count ?? 0;
            // An empty result shows 0 to 0 rather than 1 to 0.
            int first = _totalCount == 0 ? 0 : _pageIndex * PageSize + 1;
            int last = (_pageIndex * PageSize) + count;
            _lblStatus.Text = "نمایش " + first.ToString("N0") + " تا " + last.ToString("N0")
                              + " از " + _totalCount.ToString("N0") + " مورد — صفحهٔ "
                              + (_pageIndex + 1).ToString("N0") + ".";
        }

        private void RefreshLastRun()
        {
            // A null row means no run has been recorded yet. Otherwise the bpu_ columns describe
            // the latest run.
            System.Data.DataRow last = _service.LoadLastRun();
            if (last == null)
            {
                _lblLastRun.Text = "هیچ تغییر گروهیِ قیمتی تا به امروز ثبت نشده است.";
                return;
            }
            DateTime ranAt = Convert.ToDateTime(last["bpu_at"]);
            _lblLastRun.Text = "آخرین تغییر گروهی قیمت: " + ranAt.ToString("yyyy/MM/dd HH:mm")
                + "، " + Convert.ToInt32(last["bpu_count"]).ToString("N0")
                + "، ردیف تغییریافته: " + Convert.ToInt32(last["bpu_rows_affected"]).ToString("N0")
                + "، نوع: " + Convert.ToString(last["bpu_kind"])
                + "، محدوده: " + Convert.ToString(last["bpu_scope"])
                + "، توسط: " + Convert.ToString(last["bpu_user"]);
        }

        /// <summary>
        /// Fields are added in the fixed checkbox order, not in the order they were clicked.
        /// </summary>
        private List<BulkPriceField> SelectedFields()
        {
            var list = new List<BulkPriceField>();
            if (_chkPur.IsChecked == true) list.Add(BulkPriceField.PurPrice);
            if (_chkS1.IsChecked == true) list.Add(BulkPriceField.SalePrice1);
            if (_chkS2.IsChecked == true) list.Add(BulkPriceField.SalePrice2);
            if (_chkS3.IsChecked == true) list.Add(BulkPriceField.SalePrice3);
            if (_chkS4.IsChecked == true) list.Add(BulkPriceField.SalePrice4);
            return list;
        }

        private decimal ParseRoundingStep()
        {
            // Converts the selected text to ASCII digits before parsing; anything unparsable gives
            // 0, meaning no rounding.
            string txt = DaqiqFormats.NormalizeDigits(Convert.ToString(_cboRounding.SelectedItem));
            decimal step;
            return decimal.TryParse(txt, out step) ? step : 0m;
        }

        /// <param name="wholeScope">True=همهٔ کالاهای فیلترشده (همهٔ صفحات)؛
        /// False=فقط ردیف‌های همین صفحه.</param>
        private void Apply(bool wholeScope)
        {
            // A busy surface ignores the click without a message or dialog.
            if (_busy)
                return;
            // Rechecked here, so the buttons' enabled state is not the only barrier.
            if (!PR_CanApply)
            {
                _toast.Show("دسترسی تغییر قیمت برای این حساب فعال نیست.", false);
                return;
            }
            List<BulkPriceField> fields = SelectedFields();
            if (fields.Count == 0)
            {
                _toast.Show("حداقل یک فیلد قیمت را انتخاب کنید.", false);
                return;
            }
            // Unparsable input falls back to 0 and is rejected below. A negative value means a
            // decrease, as the confirmation text shows.
            decimal changeValue = FormKit.ParseUserDecimal(_txtChangeValue.Text, 0m);
            if (changeValue == 0m)
            {
                _toast.Show("مقدار تغییر نباید صفر باشد.", false);
                return;
            }
            // Stays null until the first successful LoadPage.
            if (_loadedScope == null)
            {
                _toast.Show("ابتدا بارگذاری لیست را انجام دهید.", false);
                return;
            }
            // همان محدوده روی صفحهٔ جاری تطبیق نمی‌شوند: هر تغییر فیلتر (گروه/نوع/
            // جستجو/سیاست واحد) حتی بدون کلیک «بارگذاری» یعنی عمل آمادهٔ روی مجموعهٔ
            // ناشناخته‌تر، پس نپذیر و بارگذاری دوباره را بخواه.
            if (!string.Equals(GetScope().DisplayText, _loadedScope.DisplayText, StringComparison.Ordinal))
            {
                _toast.Show("محدودهٔ فیلتر از آخرین بارگذاری عوض شده — ابتدا «بارگذاری» را بزنید.", false);
                return;
            }

            // A copy, so the page-only prefix added below does not alter _loadedScope, which later
            // comparisons still need unchanged.
            var scope = new BulkPriceScope
            {
                CategoryId = _loadedScope.CategoryId,
                ItemType = _loadedScope.ItemType,
                Search = _loadedScope.Search,
                DefaultUnitOnly = _loadedScope.DefaultUnitOnly,
                ActiveOnly = _loadedScope.ActiveOnly,
                DisplayText = _loadedScope.DisplayText
            };
            // Percent or Amount is chosen from the combo index, and the rounding step comes from
            // ParseRoundingStep.
            var req = new BulkPriceRequest
            {
                Scope = scope,
                Fields = fields,
                ChangeKind = _cboChangeKind.SelectedIndex == 0 ? BulkPriceChangeKind.Percent : BulkPriceChangeKind.Amount,
                ChangeValue = changeValue,
                RoundingStep = ParseRoundingStep(),
                UserId = App.AppSettings2.Default.CurrentUserID
            };
            int expected;
            if (wholeScope)
            {
                // The total from the last load, not a fresh count.
                expected = _totalCount;
            }
            else
            {
                // Page mode sends the exact itemunit_id values of the shown rows. With no loaded
                // page, the empty list leads to the rejection below.
                req.OnlyItemUnitIds = _page == null
                    ? new List<int>()
                    : _page.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["itemunit_id"])).ToList();
                expected = req.OnlyItemUnitIds.Count;
                // Only the copy's DisplayText gets the page prefix; this text appears in the
                // confirmation and the action log.
                scope.DisplayText = "همین صفحه (صفحهٔ " + (_pageIndex + 1).ToString("N0")
                                    + "، " + scope.DisplayText;
            }
            // Catches an empty filtered set or an empty page before any dialog opens.
            if (expected <= 0)
            {
                _toast.Show("موردی برای اعمال تغییر پیدا نشد.", false);
                return;
            }
            req.ExpectedUnitCount = expected;

            // Example: Percent with -5 reads as a decrease of 5.0000 percent using the current
            // culture. Amount with 12500 reads as an increase of 12,500 rial using the invariant
            // culture.
            string kindText = req.ChangeKind == BulkPriceChangeKind.Percent
                ? (changeValue > 0 ? "افزایش " : "کاهش ") + Math.Abs(changeValue).ToString("N4") + " درصد"
                : (changeValue > 0 ? "افزایش " : "کاهش ") + Math.Abs(changeValue).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " ریال";

            // The rounding line appears only for a step above 0. The measurement warning appears
            // only when that sector group is visible and the service reports the request as not
            // proportional.
            var confirmText = "عمل به‌روزرسانی گروهیِ قیمت\r\n"
                + "نوع تغییر: " + kindText + "\r\n"
                + "فیلدها: " + string.Join("، ", fields.Select(BulkPriceUpdateService.FieldCaption)) + "\r\n"
                + "محدوده: " + scope.DisplayText + "\r\n"
                + "تعداد ردیف در محدوده: " + expected.ToString("N0") + "\r\n"
                + (req.RoundingStep > 0m ? "گرد به: " + req.RoundingStep.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "\r\n" : string.Empty)
                + (MelroliaBusinessTypeService.IsSectorGroupVisible(SectorGroupKeys.Measure) && !BulkPriceUpdateService.MeasureItemsStayProportional(req)
                    ? "⚠ در مدل اندازه‌گیری، افزایش/کاهش باید برای همهٔ واحدهای یک کالا یکسان باشد، وگرنه کنترل دقت/ارز£ خطا می‌دهد.\r\n"
                    : string.Empty)
                + "\r\nاین عمل در گزارش تغییرات قیمت ثبت می‌شود. ادامه می‌دهید؟";
            // Any answer other than Yes cancels without changing state.
            if (System.Windows.Forms.MessageBox.Show(_owner, confirmText, "تأیید تغییر گروهی قیمت",
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning)
                != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }

            // Set only around Execute. An exception from Execute is not caught here, but the
            // finally still clears the flag.
            _busy = true;
            try
            {
                BulkPriceResult result = _service.Execute(req);
                // The service's message is shown either way; the success flag picks the toast
                // style.
                _toast.Show(result.Message, result.Success);
                if (result.Success)
                {
                    // Only successful runs reach the action log, and they carry the run's BulkId.
                    RalveDor.Classes.ClsMain.Instance.LogAction(
                        "ثبت قیمت", result.Message + " — " + scope.DisplayText,
                        RalveDor.Classes.SystemRecord.RecordLevel.Warning,
                        "تغییر گروهی قیمت", "قیمت فروش", result.BulkId.ToString());
                }
            }
            finally { _busy = false; }

            // Runs after _busy is cleared, so the reload is not skipped. It reloads the same page
            // index under filters that matched the loaded scope.
            RefreshLastRun();
            LoadPage(_pageIndex);
        }

        private void ShowRuns()
        {
            try
            {
                // Shows at most the 50 runs the service returns, one line per run, in the returned
                // order.
                DataTable runs = _service.LoadRuns(50);
                if (runs == null || runs.Rows.Count == 0)
                {
                    _toast.Show("هنوز هیچ عملیات تغییر گروهی قیمت ثبت نشده است.", false);
                    return;
                }
                var sb = new System.Text.StringBuilder();
                foreach (System.Data.DataRow r in runs.Rows)
                {
                    sb.AppendLine(Convert.ToDateTime(r["bpu_at"]).ToString("yyyy/MM/dd HH:mm")
                        + "، " + Convert.ToString(r["bpu_kind"])
                        + "، " + Convert.ToInt32(r["bpu_count"]).ToString("N0")
                        + "، ردیف تغییریافته: " + Convert.ToInt32(r["bpu_rows_affected"]).ToString("N0")
                        + "، محدوده: " + Convert.ToString(r["bpu_scope"])
                        + "، " + Convert.ToString(r["bpu_user"]));
                }
                System.Windows.Forms.MessageBox.Show(_owner, sb.ToString(), "تاریخچهٔ عملیات تغییر گروهی قیمت",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // History errors are logged and reported, and never leave this method.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex,
                    RalveDor.Models.DaqiqErrorCategory.Business, "BulkPriceUpdateWpfSurface",
                    ThisForm, null, "ShowRuns");
                _toast.Show("تاریخچهٔ عملیات در دسترس نیست.", false);
            }
        }

        private void TxtSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Return triggers a search reload; other keys just edit the text.
            if (e.Key == System.Windows.Input.Key.Return)
                LoadPage(0);
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Only the category, item type and unit scope combos are wired here. The change kind
            // and rounding combos do not reload.
            LoadPage(0);
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadPage(0);
        }

        private void BtnRuns_Click(object sender, RoutedEventArgs e)
        {
            ShowRuns();
        }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            // A negative index is clamped inside LoadPage.
            LoadPage(_pageIndex - 1);
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // The next index is passed straight to LoadPage, which calls the service with it.
            LoadPage(_pageIndex + 1);
        }

        private void BtnApplyPage_Click(object sender, RoutedEventArgs e)
        {
            Apply(false);
        }

        private void BtnApplyAll_Click(object sender, RoutedEventArgs e)
        {
            Apply(true);
        }

        /// <summary>
        /// Backs the category and type combos. Id is the selected value and Name the display text.
        /// </summary>
        private sealed class ItemOption
        {
            public int Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Lets the combo show the name even where DisplayMemberPath is not applied.
            /// </summary>
            public override string ToString() { return Name; }
        }
    }
}
