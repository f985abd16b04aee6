/*
 * Builds a WPF register screen for contracts, hosted inside a Windows Forms owner, with five
 * summary cards, state chips, a filter bar, a data grid and a footer of action buttons. The
 * constructor only lays out controls, so InitializeSurface must run afterwards: it applies
 * permissions, fills the lookup lists, restores saved filters and then loads data. Every filter
 * change ends in Reload. Reload turns the controls into a ContractRegisterFilter, asks
 * ContractService for rows and statistics, redraws the grid, cards and totals, and saves the
 * filters for the current user. The _loading flag is shared by RestoreFilters, ResetFilters and
 * the change handlers, and it stops reloads while many controls are set in one batch. Actions on
 * the selected row open editors or dialogs or call the service, then reload and select the same
 * contract again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppClasses.Sharing;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfDatePicker = System.Windows.Controls.DatePicker;
using WpfFontWeights = System.Windows.FontWeights;
using WpfFormControl = System.Windows.Forms.Control;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace RalveDor.AppForms.Contracts
{
    public class ContractsRegisterWpfSurface : Grid
    {
        /// <summary>
        /// Windows Forms window used as the parent of every dialog, editor, print and export call
        /// that this surface starts.
        /// </summary>
        private readonly System.Windows.Forms.Form _owner;
        /// <summary>
        /// One database access object serves both the lookup queries here and the ContractService
        /// that Service builds from it.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// The toast sits in row 0 of the layout and shows load errors, validation messages and
        /// operation outcomes; its second argument marks success.
        /// </summary>
        private readonly FormKit.Toast _toast = new FormKit.Toast();

        /// <summary>
        /// Created on first use by the Service property, never in the constructor.
        /// </summary>
        private ContractService _service;
        /// <summary>
        /// Cached by the PR property after the first permission lookup.
        /// </summary>
        private PermissionRecord _pr;
        /// <summary>
        /// True while RestoreFilters or ResetFilters set several controls in a row. Every change
        /// handler checks it, so a batch causes no reload at all, or exactly one reload when
        /// ResetFilters finishes.
        /// </summary>
        private bool _loading;

        // حالة السطح
        private const string ChipAll = "";                  // بلا شريحة = الكل
        /// <summary>
        /// Derived-state key of the highlighted chip. The empty ChipAll key means no state filter,
        /// and BuildFilter turns it into null.
        /// </summary>
        private string _chip = ChipAll;
        /// <summary>
        /// Maps each chip key to its button with ordinal comparison. StyleChips and RenderStats
        /// read it, and RestoreFilters uses it to check that a saved key still exists.
        /// </summary>
        private readonly Dictionary<string, WpfButton> _chips
            = new Dictionary<string, WpfButton>(StringComparer.Ordinal);
        /// <summary>
        /// Rows from the last successful query. RenderGrid wraps them for display and also sums
        /// them for the footer totals.
        /// </summary>
        private List<ContractRegisterRow> _rows = new List<ContractRegisterRow>();

        // الأشرطة
        private WpfComboBox _cboActivity;
        /// <summary>
        /// Filter controls. Each one's change event leads to Reload, and SaveFilters and
        /// RestoreFilters persist all of them except the search text.
        /// </summary>
        private WpfComboBox _cboDirection;
        private WpfComboBox _cboProject;
        private WpfComboBox _cboCurrency;
        private MelroliaAccountLookup _lkpParty;
        private WpfDatePicker _dtFrom;
        private WpfDatePicker _dtTo;
        private System.Windows.Controls.TextBox _txtSearch;
        private WpfCheckBox _chkCancelled;

        // البطاقات
        private TextBlock _valActive;
        /// <summary>
        /// Card value blocks. RenderStats fills them from statistics that ignore the selected chip.
        /// </summary>
        private TextBlock _valValue;
        private TextBlock _valBilled;
        private TextBlock _valBacklog;
        private TextBlock _valPenalty;

        // السطح
        private WpfDataGrid _grid;
        /// <summary>
        /// Footer buttons. ApplyPermissions enables them by permission only, and UpdateButtons then
        /// narrows them by the selected row after every render and selection change.
        /// </summary>
        private WpfButton _btnNew;
        private WpfButton _btnOpen;
        private WpfButton _btnAmend;
        private WpfButton _btnPrint;
        private WpfButton _btnExport;
        private WpfButton _btnWhatsApp;
        private WpfButton _btnClose;
        private WpfButton _btnRenew;
        private WpfButton _btnDelete;
        /// <summary>
        /// Footer summary line that RenderGrid rewrites on each load.
        /// </summary>
        private TextBlock _lblTotals;

        /// <summary>
        /// Looks up the Contracts screen permission once and caches it. If the lookup returns null,
        /// the ?? operator repeats it on the next access, and every caller treats null as having no
        /// permission.
        /// </summary>
        private PermissionRecord PR
        {
            get { return _pr ?? (_pr = PermissionService.For(PermissionScreenKeys.Contracts)); }
        }

        /// <summary>
        /// Builds the contract service on first use from the shared database object.
        /// </summary>
        private ContractService Service
        {
            get { return _service ?? (_service = new ContractService(_db)); }
        }

        /// <summary>
        /// Sets up appearance and builds every control, but loads no data; the host must call
        /// InitializeSurface next.
        /// </summary>
        public ContractsRegisterWpfSurface(System.Windows.Forms.Form owner)
        {
            _owner = owner;
            // Right-to-left flow mirrors the grid, the wrap panels and the column order, so items
            // run from the right edge.
            FlowDirection = FlowDirection.RightToLeft;
            Background = FormKit.SoftBackgroundBrush();
            TextElement.SetFontFamily(this, FormKit.UiFont());

            // Build must run here, because the other methods use the control fields without null
            // checks.
            Build();
        }

        /// <summary>
        /// Order matters here. The lookups must exist before RestoreFilters selects saved project
        /// and currency ids in them, and RestoreFilters reloads nothing itself, so the final Reload
        /// is the first data load.
        /// </summary>
        public void InitializeSurface()
        {
            ApplyPermissions();
            LoadLookups();
            RestoreFilters();
            Reload();
        }

        /// <summary>
        /// Enables each footer button from the Contracts permission alone. Amendments use their own
        /// screen permission and need either add or edit. After the first Reload, UpdateButtons
        /// recomputes these states and also requires a selected row.
        /// </summary>
        public void ApplyPermissions()
        {
            _btnNew.IsEnabled = PR != null && PR.CanAdd;
            _btnOpen.IsEnabled = PR != null && PR.CanView;
            _btnPrint.IsEnabled = PR != null && PR.CanPrint;
            _btnExport.IsEnabled = PR != null && PR.CanExport;
            _btnClose.IsEnabled = PR != null && PR.CanApprove;
            _btnRenew.IsEnabled = PR != null && PR.CanAdd;
            _btnDelete.IsEnabled = PR != null && PR.CanDelete;
            // The amendment permission is looked up fresh here rather than cached like PR.
            PermissionRecord amendmentPerm = PermissionService.For(PermissionScreenKeys.ContractAmendments);
            _btnAmend.IsEnabled = amendmentPerm != null && (amendmentPerm.CanAdd || amendmentPerm.CanEdit);
        }

        #region البناء

        /// <summary>
        /// Lays out six stacked rows and lets each builder place its panel in a fixed row index.
        /// </summary>
        private void Build()
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // عنوان + تنبيه
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // 5 بطاقات
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // شرائح
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // شريط التصفية
            // Row 4 is the only star row, so the data grid takes all height left after the
            // auto-sized rows.
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // الشريط السفلي

            // The toast takes row 0, above the cards.
            Grid.SetRow(_toast.Root, 0);
            Children.Add(_toast.Root);

            // The builders hard-code rows 1 to 5: cards, chips, filters, grid and footer.
            // Inserting a row means renumbering their Grid.SetRow calls.
            BuildCards();
            BuildChips();
            BuildFilterBar();
            BuildGrid();
            BuildFooter();
        }

        private void BuildCards()
        {
            // A one-row, five-column UniformGrid gives the five cards equal widths.
            var wrap = new System.Windows.Controls.Primitives.UniformGrid
            {
                Rows = 1,
                Columns = 5,
                Margin = new Thickness(6, 8, 6, 2)
            };

            // The dash is shown until RenderStats writes the real figures.
            _valActive = new TextBlock { Text = "—" };
            _valValue = new TextBlock { Text = "—" };
            _valBilled = new TextBlock { Text = "—" };
            _valBacklog = new TextBlock { Text = "—" };
            _valPenalty = new TextBlock { Text = "—" };

            // Each StatCard call gets a title, the value block to update later, a caption line and
            // a brush, plus one more small text element.
            wrap.Children.Add(FormKit.StatCard(
                "العقود الجارية",
                _valActive, "الجارية وتحت التنفيذ",
                FormKit.SoftInfoBrush(), new TextBlock { Text = ">" }));
            // The caption says the figure is in the posting currency and includes amendments; the
            // number itself comes from stats.ActiveValueBC.
            wrap.Children.Add(FormKit.StatCard(
                "قيمة العقود الجارية",
                _valValue, "بعملة الترحيل — المحوّل + الملاحق",
                FormKit.SoftInfoBrush(), new TextBlock { Text = "0" }));
            wrap.Children.Add(FormKit.StatCard(
                "المفوتر للعملاء",
                _valBilled, "مجموع فواتير البيع المرحلة للمشروع",
                FormKit.SoftInfoBrush(), new TextBlock { Text = ">" }));
            // The caption describes backlog as value minus billed, but the number shown is the
            // Backlog figure returned by the service, not computed here.
            wrap.Children.Add(FormKit.StatCard(
                "قيمة الأعمال المتبقية",
                _valBacklog, "القيمة − المفوتر",
                FormKit.SoftInfoBrush(), new TextBlock { Text = "<" }));
            wrap.Children.Add(FormKit.StatCard(
                "الغرامات المستحقة",
                _valPenalty, "من سجل الغرامة",
                FormKit.SoftInfoBrush(), new TextBlock { Text = "!" }));

            Grid.SetRow(wrap, 1);
            Children.Add(wrap);
        }

        /// <summary>
        /// Creates one outline button per ChipSpecs entry and keeps each one in _chips under its
        /// state key.
        /// </summary>
        private void BuildChips()
        {
            var panel = new WrapPanel
            {
                Margin = new Thickness(10, 8, 10, 0)
            };
            // Marks the chip panel as ignored by MelroliaDirtyTracker, as BuildFilterBar does for
            // the filter bar.
            MelroliaDirtyTracker.SetIgnore(panel, true);

            foreach (string[] spec in ChipSpecs)
            {
                // key is a new local on each pass, so every click lambda captures its own chip key
                // rather than the last one.
                string key = spec[0];
                WpfButton chip = FormKit.OutlineActionButton(spec[1], 0, false);
                chip.MinWidth = 78;
                chip.Margin = new Thickness(0, 0, 8, 6);
                chip.Tag = key;
                // A chip click is not guarded by _loading: it sets the state, restyles all chips
                // and reloads at once.
                chip.Click += (s, e) =>
                {
                    _chip = key;
                    StyleChips();
                    Reload();
                };
                // If two specs shared a key, the dictionary would keep only the later button,
                // while both buttons would still appear in the panel.
                _chips[key] = chip;
                panel.Children.Add(chip);
            }

            // Initial styling highlights the All chip, because _chip starts as ChipAll.
            StyleChips();

            Grid.SetRow(panel, 2);
            Children.Add(panel);
        }

        /// <summary>
        /// Highlights only the chip whose key equals _chip. With _chip empty, the All chip gets the
        /// primary background, white text and bold weight, and every other chip is white with
        /// normal text.
        /// </summary>
        private void StyleChips()
        {
            foreach (KeyValuePair<string, WpfButton> kv in _chips)
            {
                bool on = string.Equals(kv.Key, _chip, StringComparison.Ordinal);
                kv.Value.Background = on ? FormKit.PrimaryBrush() : System.Windows.Media.Brushes.White;
                kv.Value.Foreground = on ? System.Windows.Media.Brushes.White : FormKit.TextBrush();
                kv.Value.FontWeight = on ? WpfFontWeights.Bold : WpfFontWeights.Normal;
            }
        }

        /// <summary>
        /// Builds the wrap panel of filters. Each control is created through a FormKit helper that
        /// returns a labelled host, and its change event is hooked to reload.
        /// </summary>
        private void BuildFilterBar()
        {
            var wrap = new WrapPanel
            {
                Margin = new Thickness(10, 4, 10, 0)
            };
            MelroliaDirtyTracker.SetIgnore(wrap, true);

            // بحث
            FrameworkElement host;
            // host is reused for each labelled field; only the inner control is kept in a field.
            host = FormKit.Field("بحث", out _txtSearch);
            host.Width = 260;
            host.Margin = new Thickness(0, 0, 10, 6);
            // TextChanged fires on every keystroke, so each typed character runs a full Reload.
            _txtSearch.TextChanged += Filter_Changed;
            wrap.Children.Add(host);

            // نوع العقد
            host = FormKit.ComboField("النوع", out _cboActivity);
            host.Width = 160;
            host.Margin = new Thickness(0, 0, 10, 6);
            // The items follow the ActivityCodes order, so BuildFilter can map SelectedIndex
            // straight to a code.
            foreach (string n in ActivityNames) _cboActivity.Items.Add(n);
            _cboActivity.SelectedIndex = 0;
            _cboActivity.SelectionChanged += Filter_Changed;
            wrap.Children.Add(host);

            // الاتجاه
            host = FormKit.ComboField("الاتجاه", out _cboDirection);
            host.Width = 175;
            host.Margin = new Thickness(0, 0, 10, 6);
            // The item index is later cast to ContractDirection. Index 0 stands for all
            // directions, and 1 and 2 become those enum values.
            foreach (string n in DirectionNames) _cboDirection.Items.Add(n);
            _cboDirection.SelectedIndex = 0;
            _cboDirection.SelectionChanged += Filter_Changed;
            wrap.Children.Add(host);

            // الطرف
            StackPanel partyField = FormKit.FieldBase("الطرف");
            // The party lookup starts empty; LoadLookups supplies its account source.
            _lkpParty = new MelroliaAccountLookup(false, "بحث عن الحساب");
            partyField.Children.Add(_lkpParty);
            partyField.Width = 260;
            partyField.Margin = new Thickness(0, 0, 10, 6);
            // OnPartyChanged takes no arguments, matching the lookup's own event.
            _lkpParty.SelectionChanged += OnPartyChanged;
            wrap.Children.Add(partyField);

            // المشروع (المركز)
            host = FormKit.ComboField("المشروع", out _cboProject);
            host.Width = 210;
            host.Margin = new Thickness(0, 0, 10, 6);
            // Items are added later by LoadCenters, not here.
            _cboProject.SelectionChanged += Filter_Changed;
            wrap.Children.Add(host);

            // العملة
            host = FormKit.ComboField("العملة", out _cboCurrency);
            host.Width = 130;
            host.Margin = new Thickness(0, 0, 10, 6);
            _cboCurrency.SelectionChanged += Filter_Changed;
            wrap.Children.Add(host);

            // من / إلى
            host = FormKit.DateField("من تاريخ", out _dtFrom);
            host.Width = 145;
            host.Margin = new Thickness(0, 0, 10, 6);
            // The date pickers use inline lambdas with the same _loading guard as Filter_Changed.
            _dtFrom.SelectedDateChanged += (s, e) => { if (!_loading) Reload(); };
            wrap.Children.Add(host);

            host = FormKit.DateField("إلى تاريخ", out _dtTo);
            host.Width = 145;
            host.Margin = new Thickness(0, 0, 10, 6);
            _dtTo.SelectedDateChanged += (s, e) => { if (!_loading) Reload(); };
            wrap.Children.Add(host);

            _chkCancelled = FormKit.Check("إظهار الملغاة");
            _chkCancelled.Margin = new Thickness(0, 22, 10, 6);
            // Both Checked and Unchecked are hooked, so ticking and unticking each reload.
            _chkCancelled.Checked += Filter_Changed;
            _chkCancelled.Unchecked += Filter_Changed;
            wrap.Children.Add(_chkCancelled);

            var btnReset = FormKit.OutlineActionButton("إعادة ضبط التصفية", 130, false);
            btnReset.Margin = new Thickness(0, 20, 10, 6);
            // Reset clears every filter and reloads once.
            btnReset.Click += (s, e) => ResetFilters();
            wrap.Children.Add(btnReset);

            var btnRefresh = FormKit.OutlineActionButton("تحديث", 90, false);
            btnRefresh.Margin = new Thickness(0, 20, 0, 6);
            // Refresh rebuilds the account, project and currency lists before querying again.
            // LoadCenters and LoadCurrencies keep the current selection when its id still exists.
            btnRefresh.Click += (s, e) => { LoadLookups(); Reload(); };
            wrap.Children.Add(btnRefresh);

            Grid.SetRow(wrap, 3);
            Children.Add(wrap);
        }

        /// <summary>
        /// One handler serves text, selection and check events. The EventArgs parameter type lets
        /// it accept those events' more specific argument types.
        /// </summary>
        private void Filter_Changed(object sender, EventArgs e)
        {
            // Skips reloads while a batch of controls is being set under _loading.
            if (!_loading) Reload();
        }

        /// <summary>
        /// Party lookup handler, with the same _loading guard as the other filters.
        /// </summary>
        private void OnPartyChanged()
        {
            if (!_loading) Reload();
        }

        /// <summary>
        /// Columns bind by property name to RowViewModel, so each path string here must match a
        /// property name there exactly.
        /// </summary>
        private void BuildGrid()
        {
            _grid = FormKit.MakeGrid();
            _grid.Margin = new Thickness(10, 6, 10, 4);
            FormKit.AddColumn(_grid, "رقم العقد", "DisplayNo", 130, null, false, false, false);
            FormKit.AddColumn(_grid, "عنوان / موضوع العقد", "Title", 0, null, false, false, true);
            FormKit.AddColumn(_grid, "الطرف", "PartyName", 190, null, false, false, false);
            FormKit.AddColumn(_grid, "النوع", "ActivityName", 120, null, false, false, false);
            FormKit.AddColumn(_grid, "المشروع", "ProjectName", 150, null, false, false, false);
            FormKit.AddColumn(_grid, "القيمة", "ValueText", 130, null, true, false, false);
            FormKit.AddColumn(_grid, "المفوتر", "BilledText", 120, null, true, false, false);
            FormKit.AddColumn(_grid, "المتبقي", "RemainingText", 120, null, true, false, false);
            FormKit.AddColumn(_grid, "تاريخ البداية", "StartText", 105, null, true, false, false);
            FormKit.AddColumn(_grid, "تاريخ النهاية", "EndText", 105, null, true, false, false);
            FormKit.AddColumn(_grid, "الحالة", "StateText", 120, null, false, false, false);
            FormKit.AddColumn(_grid, "أيام التأخر", "OverdueText", 100, null, true, false, false);
            FormKit.AddColumn(_grid, "نهاية الضمان", "WarrantyText", 110, null, true, false, false);

            // Double-clicking anywhere on the grid opens the selected contract, or shows the
            // choose-a-contract toast if nothing is selected.
            _grid.MouseDoubleClick += (s, e) => OpenSelected();
            // Each selection change recomputes which footer buttons apply to the new row.
            _grid.SelectionChanged += (s, e) => UpdateButtons();

            Grid.SetRow(_grid, 4);
            Children.Add(_grid);
        }

        /// <summary>
        /// The footer splits into a star column for the totals text and an auto column for the
        /// buttons.
        /// </summary>
        private void BuildFooter()
        {
            var bar = new Grid
            {
                Margin = new Thickness(10, 0, 10, 10)
            };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _lblTotals = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                FontSize = 12.4,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(_lblTotals, 0);
            bar.Children.Add(_lblTotals);

            // Each button's click calls one action method; the handlers are wired here, before
            // ApplyPermissions can run.
            _btnNew = FormKit.PrimaryButton("جديد", 110);
            _btnNew.Click += (s, e) => CreateNew();
            _btnOpen = FormKit.SecondaryButton("فتح", 90);
            _btnOpen.Click += (s, e) => OpenSelected();
            _btnAmend = FormKit.SecondaryButton("ملحق", 90);
            _btnAmend.Click += (s, e) => CreateAmendment();
            _btnPrint = FormKit.SecondaryButton("طباعة", 95);
            _btnPrint.Click += (s, e) => PrintSelected();
            _btnExport = FormKit.SecondaryButton("تصدير PDF", 155);
            FormKit.Tooltip(_btnExport, "تصدير المستند محليًا بصيغة PDF");
            _btnExport.Click += (s, e) => ExportSelected();
            _btnWhatsApp = FormKit.SuccessButton("واتساب", 130);
            FormKit.Tooltip(_btnWhatsApp, "مشاركة ملخص العقد مع طرف العقد عبر واتساب");
            _btnWhatsApp.Click += (s, e) => ShareSelectedWhatsApp();
            _btnClose = FormKit.SecondaryButton("إنهاء", 115);
            _btnClose.Click += (s, e) => CloseSelected();
            _btnRenew = FormKit.SecondaryButton("تجديد", 95);
            _btnRenew.Click += (s, e) => RenewSelected();
            _btnDelete = FormKit.DangerButton("حذف", 120);
            _btnDelete.Click += (s, e) => DeleteSelected();

            // Buttons appear in the order they are passed.
            var actions = FormKit.ButtonRow(_btnNew, _btnOpen, _btnAmend, _btnPrint, _btnExport, _btnWhatsApp, _btnClose, _btnRenew, _btnDelete);
            Grid.SetColumn(actions, 1);
            bar.Children.Add(actions);

            Grid.SetRow(bar, 5);
            Children.Add(bar);
        }

        #endregion

        #region البيانات والفلاتر

        /// <summary>
        /// Loads the account list into the party lookup, logging any failure as a warning, then
        /// reloads the projects and currencies whether or not the accounts loaded.
        /// </summary>
        private void LoadLookups()
        {
            try
            {
                var accountDb = new Account();
                accountDb.Data_Get_LkpAcc_All_Sub(null, false, true);
                _lkpParty.SetSource(accountDb.Dt_Get_LkpAcc);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    "ContractsRegisterWpfSurface.LoadLookups",
                    PermissionScreenKeys.Contracts, null,
                    "تحميل حسابات العقود في فلتر السجل", null, null, null, MelroliaErrorSeverity.Warning);
            }

            // These run even after an account failure, so the project and currency filters still
            // fill.
            LoadCenters();
            LoadCurrencies();
        }

        /// <summary>
        /// Rebuilds the project list: it remembers the selected id, adds the id-0 all-projects
        /// item, adds one item per row and then reselects. Only MySqlException is caught, so any
        /// other exception, such as a failed Convert.ToInt32, reaches the caller.
        /// </summary>
        private void LoadCenters()
        {
            int previousId = SelectedCenterId();
            _cboProject.Items.Clear();
            _cboProject.Items.Add(new ContractsRegisterWpfSurface.ComboItem(0, "جميع المشاريع"));

            try
            {
                // The query must return ID, Code and Text columns, read below by name.
                DataTable dt = _db.GetData("Select ID, Code, Text from qrycontractcenterlookup", null);
                foreach (DataRow row in dt.Rows)
                {
                    int id = Convert.ToInt32(row["ID"], CultureInfo.InvariantCulture);
                    // A DBNull code comes back as an empty string from Convert.ToString, and the
                    // item then shows the text alone.
                    string code = Convert.ToString(row["Code"] ?? string.Empty);
                    string text = Convert.ToString(row["Text"] ?? string.Empty);
                    // For example, code "P01" with text "Tower" shows "P01 — Tower", while a blank
                    // code shows just "Tower".
                    _cboProject.Items.Add(new ContractsRegisterWpfSurface.ComboItem(id, string.IsNullOrWhiteSpace(code) ? text : code + " — " + text));
                }
            }
            catch (MySqlException ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    "ContractsRegisterWpfSurface.LoadCenters",
                    PermissionScreenKeys.Contracts, null,
                    "تحميل المشاريع في فلتر السجل", null, null, null, MelroliaErrorSeverity.Warning);
            }

            // If the previous project is gone, SelectComboById falls back to the all-projects item
            // at index 0.
            SelectComboById(_cboProject, previousId);
        }

        /// <summary>
        /// Rebuilds the currency list the same way as LoadCenters, with only active, non-deleted
        /// currencies in ID order after the all-currencies item.
        /// </summary>
        private void LoadCurrencies()
        {
            int previousId = SelectedCurrencyId();
            _cboCurrency.Items.Clear();
            _cboCurrency.Items.Add(new ContractsRegisterWpfSurface.ComboItem(0, "جميع العملات"));

            try
            {
                DataTable dt = _db.GetData(
                    "Select ID, CurrencyName from tblCurrency Where Isnull(IsDeleted,0)=0 And IsActive=1 Order By ID",
                    null);
                foreach (DataRow row in dt.Rows)
                {
                    _cboCurrency.Items.Add(new ContractsRegisterWpfSurface.ComboItem(
                        Convert.ToInt32(row["ID"], CultureInfo.InvariantCulture),
                        Convert.ToString(row["CurrencyName"] ?? string.Empty)));
                }
            }
            catch (MySqlException ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    "ContractsRegisterWpfSurface.LoadCurrencies",
                    PermissionScreenKeys.Contracts, null,
                    "تحميل عملات العقود في فلتر السجل", null, null, null, MelroliaErrorSeverity.Warning);
            }

            SelectComboById(_cboCurrency, previousId);
        }

        /// <summary>
        /// Selects the first ComboItem whose Id matches. If none matches, it selects index 0, and
        /// with an empty list it leaves the selection unchanged. For example, id 7 missing from the
        /// list selects the all item.
        /// </summary>
        private static void SelectComboById(WpfComboBox cbo, int id)
        {
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                ContractsRegisterWpfSurface.ComboItem item = cbo.Items[i] as ContractsRegisterWpfSurface.ComboItem;
                if (item != null && item.Id == id)
                {
                    cbo.SelectedIndex = i;
                    return;
                }
            }
            if (cbo.Items.Count > 0) cbo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns 0 when the combo is not built yet, when nothing is selected, or when the all
        /// item is selected; BuildFilter reads 0 as no filter.
        /// </summary>
        private int SelectedCenterId()
        {
            return (_cboProject == null ? null : _cboProject.SelectedItem as ContractsRegisterWpfSurface.ComboItem)?.Id ?? 0;
        }

        private int SelectedCurrencyId()
        {
            return (_cboCurrency == null ? null : _cboCurrency.SelectedItem as ContractsRegisterWpfSurface.ComboItem)?.Id ?? 0;
        }

        /// <summary>
        /// Converts the controls into a service filter. Each "all" or empty choice becomes null,
        /// which means no constraint on that field.
        /// </summary>
        private ContractRegisterFilter BuildFilter()
        {
            var filter = new ContractRegisterFilter
            {
                DerivedState = string.IsNullOrEmpty(_chip) ? null : _chip,
                ActivityCode = ActivityCodes[Math.Max(0, _cboActivity.SelectedIndex)],
                Direction = _cboDirection.SelectedIndex > 0
                    ? (ContractDirection?)_cboDirection.SelectedIndex
                    : null,
                PartyAccountID = _lkpParty.SelectedAccountId > 0 ? (int?)_lkpParty.SelectedAccountId : null,
                CenterID = SelectedCenterId() > 0 ? (int?)SelectedCenterId() : null,
                CurrencyID = SelectedCurrencyId() > 0 ? (int?)SelectedCurrencyId() : null,
                DateFrom = _dtFrom.SelectedDate,
                DateTo = _dtTo.SelectedDate,
                SearchText = (_txtSearch.Text ?? string.Empty).Trim(),
                IncludeCancelled = _chkCancelled.IsChecked == true
            };
            // The all entry's empty code becomes null, so the service does not filter by activity.
            if (string.IsNullOrEmpty(filter.ActivityCode)) filter.ActivityCode = null;
            return filter;
        }

        /// <summary>تحميل القائمة والمؤشرات معًا.</summary>
        public void Reload()
        {
            // Any exception in the query or render is logged and reported by a toast, and the grid
            // then keeps its previous contents.
            try
            {
                // When the contract tables are unavailable, only a toast is shown and no query
                // runs.
                if (!Service.IsAvailable)
                {
                    _toast.Show(MelroliaLocalizationService.T("contracts_err_missing_store",
                        "جداول العقود غير متاحة. تأكد من تشغيل السكريبت CreateContractsTables."), false);
                    return;
                }

                ContractRegisterFilter filter = BuildFilter();
                // The row query uses every filter, including the selected state chip.
                _rows = Service.QueryRegister(filter);

                // المؤشرات بلا شريحة الحالة.
                ContractRegisterFilter statsFilter = BuildFilter();
                // The statistics drop the chip so the cards and chip counts cover every state
                // under the other filters; otherwise picking one chip would show zero on all the
                // others.
                statsFilter.DerivedState = null;
                ContractRegisterStats stats = Service.GetRegisterStats(statsFilter);

                // The grid is drawn before the cards. Filters are saved only after a successful
                // load, so a failing load leaves the last saved filters in place.
                RenderGrid();
                RenderStats(stats);
                SaveFilters();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    MelroliaLocalizationService.T("melrolia_error_operation_caller_reload_contracts_register", "ContractsRegisterWpfSurface.Reload"),
                    PermissionScreenKeys.Contracts, null,
                    MelroliaLocalizationService.T("melrolia_error_operation_reload_contracts_register", "تحميل سجل العقود"));
                _toast.Show(MelroliaLocalizationService.T("contracts_err_load_register", "تعذر تحميل سجل العقود."), false);
            }
        }

        /// <summary>
        /// Rebinds the grid to the new rows while keeping the selection. It reads the selected id
        /// before replacing ItemsSource, then finds the same contract in the new list, or falls
        /// back to the first row.
        /// </summary>
        private void RenderGrid()
        {
            int keepId = SelectedContractId();

            // A new List<RowViewModel> is built each time; SelectContractById depends on
            // ItemsSource being this list type.
            var view = new List<RowViewModel>(_rows.Count);
            foreach (ContractRegisterRow r in _rows)
            {
                view.Add(new RowViewModel(r));
            }
            _grid.ItemsSource = view;

            if (keepId > 0)
            {
                for (int i = 0; i < view.Count; i++)
                {
                    if (view[i].Row.ContractID == keepId) { _grid.SelectedIndex = i; break; }
                }
            }
            // When the kept contract is filtered out or none was selected, the first row is
            // selected so the action buttons have a target.
            if (_grid.SelectedIndex < 0 && view.Count > 0) _grid.SelectedIndex = 0;

            // إجماليات أسفل الجدول تحترم فلاتر الصفحة كلها — بما فيها البحث بالنص.
            decimal totalValue = 0, totalBilled = 0, totalRemaining = 0;
            // Value adds CurrentValueBC as it is, while billed and remaining are multiplied by
            // each row's ExchangeRate, with 0 treated as 1. For example, billed 1000 at rate 250
            // adds 250000, and at rate 0 it adds 1000.
            foreach (ContractRegisterRow r in _rows)
            {
                totalValue += r.CurrentValueBC;
                totalBilled += r.BilledToDate * (r.ExchangeRate == 0 ? 1m : r.ExchangeRate);
                totalRemaining += r.RemainingToBill * (r.ExchangeRate == 0 ? 1m : r.ExchangeRate);
            }
            // For example, three rows give the count "3", a label and the three money totals
            // joined by dashes; no rows give the no-contracts text.
            _lblTotals.Text = _rows.Count == 0
                ? "لا توجد عقود"
                : _rows.Count.ToString(CultureInfo.InvariantCulture) + " عقد — القيمة " + ContractDisplay.Money(totalValue) +
                  " — المفوتر " + ContractDisplay.Money(totalBilled) +
                  " — المتبقي " + ContractDisplay.Money(totalRemaining);
            // The buttons are refreshed after the selection is set, so they match the row now
            // selected.
            UpdateButtons();
        }

        /// <summary>
        /// Writes the five card figures and appends a count to every chip label.
        /// </summary>
        private void RenderStats(ContractRegisterStats stats)
        {
            _valActive.Text = stats.ActiveCount.ToString(CultureInfo.InvariantCulture);
            _valValue.Text = ContractDisplay.Money(stats.ActiveValueBC);
            _valBilled.Text = ContractDisplay.Money(stats.BilledToDate);
            _valBacklog.Text = ContractDisplay.Money(stats.Backlog);
            _valPenalty.Text = ContractDisplay.Money(stats.PenaltyAccrued);

            // The All chip shows TotalCount, and the other chips read CountByDerivedState, where a
            // missing key counts as 0. Content is rebuilt from spec[1] each time, so counts never
            // pile up, for example becoming "label (3)".
            foreach (string[] spec in ChipSpecs)
            {
                WpfButton chip;
                if (!_chips.TryGetValue(spec[0], out chip)) continue;
                int count;
                if (spec[0] == ChipAll) count = stats.TotalCount;
                else if (!stats.CountByDerivedState.TryGetValue(spec[0], out count)) count = 0;
                chip.Content = spec[1] + " (" + count.ToString(CultureInfo.InvariantCulture) + ")";
            }
        }

        /// <summary>
        /// Each button needs a selected row and its permission, and some also need a status. Close
        /// needs Completed, delete needs Draft, amend excludes Draft and Cancelled, and WhatsApp
        /// needs a linked party account.
        /// </summary>
        private void UpdateButtons()
        {
            ContractRegisterRow row = SelectedRow();
            bool has = row != null;
            bool hasParty = has && row.PartyAccountID > 0;
            bool completed = has && row.Status == ContractStatus.Completed;
            bool draft = has && row.Status == ContractStatus.Draft;

            _btnOpen.IsEnabled = has && PR != null && PR.CanView;
            _btnPrint.IsEnabled = has && PR != null && PR.CanPrint;
            _btnExport.IsEnabled = has && PR != null && PR.CanExport;
            if (_btnWhatsApp != null) _btnWhatsApp.IsEnabled = has && PR != null && PR.CanView && hasParty;
            _btnRenew.IsEnabled = has && PR != null && PR.CanAdd;
            PermissionRecord amendmentPerm = PermissionService.For(PermissionScreenKeys.ContractAmendments);
            // The has check comes first, so row.Status is never read when row is null.
            _btnAmend.IsEnabled = has && amendmentPerm != null
                && (amendmentPerm.CanAdd || amendmentPerm.CanEdit)
                && (row.Status != ContractStatus.Draft && row.Status != ContractStatus.Cancelled);
            _btnClose.IsEnabled = has && PR != null && PR.CanApprove && completed;
            _btnDelete.IsEnabled = has && PR != null && PR.CanDelete && draft;
        }

        #endregion

        #region الأفعال

        /// <summary>
        /// Returns the contract behind the selected grid item, or null when nothing is selected.
        /// </summary>
        private ContractRegisterRow SelectedRow()
        {
            var item = _grid.SelectedItem as RowViewModel;
            return item == null ? null : item.Row;
        }

        /// <summary>
        /// Returns 0 when nothing is selected; callers treat 0 as no contract.
        /// </summary>
        private int SelectedContractId()
        {
            ContractRegisterRow row = SelectedRow();
            return row == null ? 0 : row.ContractID;
        }

        /// <summary>
        /// Repeats the add-permission check before opening the editor, then opens a new-contract
        /// editor through the screen host policy.
        /// </summary>
        private void CreateNew()
        {
            if (PR == null || !PR.CanAdd)
            {
                _toast.Show("ليست لديك صلاحية إضافة عقد.", false);
                return;
            }
            FrmContractEditorWpfHost host = null;
            // The factory lambda stores the editor in host, so the final callback can read
            // SavedContractID; the list reloads only when that id is above 0.
            MelroliaScreenHostPolicy.OpenByPolicy(PermissionScreenKeys.ContractCreate,
                () => host = new FrmContractEditorWpfHost(),
                _owner,
                () =>
                {
                    if (host != null && host.SavedContractID > 0)
                    {
                        Reload();
                        SelectContractById(host.SavedContractID);
                    }
                });
        }

        private void OpenSelected()
        {
            int id = SelectedContractId();
            if (id <= 0)
            {
                _toast.Show("اختر عقدًا أولًا.", false);
                return;
            }
            // The policy key gets the contract id appended, so each contract gets its own key, for
            // example the ContractCreate key followed by 42.
            MelroliaScreenHostPolicy.OpenByPolicy(PermissionScreenKeys.ContractCreate + id.ToString(),
                () => new FrmContractEditorWpfHost(id),
                _owner,
                () =>
                {
                    // After the editor, the list reloads whether or not anything was saved, and
                    // the same contract is selected again.
                    Reload();
                    SelectContractById(id);
                });
        }

        /// <summary>
        /// Finds the contract in the current grid list, selects it and scrolls to it. It does
        /// nothing if the filters hide it.
        /// </summary>
        private void SelectContractById(int id)
        {
            var view = _grid.ItemsSource as List<RowViewModel>;
            if (view == null) return;
            for (int i = 0; i < view.Count; i++)
            {
                if (view[i].Row.ContractID != id) continue;
                _grid.SelectedIndex = i;
                _grid.ScrollIntoView(view[i]);
                break;
            }
        }

        private void CreateAmendment()
        {
            ContractRegisterRow row = SelectedRow();
            if (row == null)
            {
                _toast.Show("اختر عقدًا أولًا.", false);
                return;
            }
            // Opens the amendment dialog modally over the owner window. The list reloads and
            // reselects only when the dialog returns OK.
            using (var dlg = new ContractAmendmentDialog(row.ContractID))
            {
                if (dlg.ShowDialog(_owner) != System.Windows.Forms.DialogResult.OK) return;
                Reload();
                SelectContractById(row.ContractID);
            }
        }

        private void PrintSelected()
        {
            ContractRegisterRow row = SelectedRow();
            if (row == null)
            {
                _toast.Show("اختر عقدًا أولًا.", false);
                return;
            }
            // The print service returns a message. An empty result shows nothing, and any text is
            // shown with the failure style.
            string msg = ContractPrintService.PrintContract(_owner, row.ContractID);
            if (!string.IsNullOrEmpty(msg)) _toast.Show(msg, false);
        }

        private void ExportSelected()
        {
            ContractRegisterRow row = SelectedRow();
            if (row == null)
            {
                _toast.Show("اختر عقدًا أولًا.", false);
                return;
            }
            // Export follows the same message rule as printing.
            string msg = ContractPrintService.ExportContract(_owner, row.ContractID);
            if (!string.IsNullOrEmpty(msg)) _toast.Show(msg, false);
        }

        /// <summary>مشاركة ملخص الصف الظاهر في الجدول مع طرف العقد.</summary>
        private void ShareSelectedWhatsApp()
        {
            ContractRegisterRow row = SelectedRow();
            if (row == null) { _toast.Show("اختر عقدًا أولًا.", false); return; }
            // A party account is required, because the recipient phone comes from that account's
            // contact record.
            if (row.PartyAccountID <= 0)
            {
                _toast.Show("لا يوجد طرف مرتبط بالعقد.", false);
                return;
            }

            // The contact may be null; each use below checks for that and falls back.
            MelroliaAccountContactService.AccountContact contact = MelroliaAccountContactService.Load(row.PartyAccountID);
            // The name is taken from the row's party name first, then the contact's account name,
            // then a generic word for account.
            string accountName = !string.IsNullOrWhiteSpace(row.PartyName) ? row.PartyName
                : (contact != null && !string.IsNullOrWhiteSpace(contact.AccountName)
                    ? contact.AccountName
                    : "الحساب");
            // When the row has no currency code, the amounts are labelled "YER".
            string currency = string.IsNullOrWhiteSpace(row.CurrencyCode) ? "YER" : row.CurrencyCode.Trim();

            var body = new System.Text.StringBuilder();
            // The greeting line holds an embedded newline, so the name and the salutation print on
            // separate lines.
            body.AppendLine("الفاضل: " + accountName + "\nالسلام عليكم");
            body.AppendLine("ملخص العقد");
            body.AppendLine("رقم العقد: " + (row.DisplayNo ?? string.Empty) + " | " + (row.Title ?? string.Empty));
            body.AppendLine("الحالة: " + row.DerivedStateName);
            // These amounts use the contract's own currency fields, unlike the footer totals,
            // which convert billed and remaining by exchange rate.
            body.AppendLine("القيمة الحالية: " + ContractDisplay.Money(row.CurrentValue) + " " + currency);
            body.AppendLine("المفوتر حتى تاريخه: " + ContractDisplay.Money(row.BilledToDate) + " " + currency);
            body.AppendLine("المتبقي للتفويت: " + ContractDisplay.Money(row.RemainingToBill) + " " + currency);
            if (row.EndDate.HasValue) body.AppendLine("تاريخ النهاية: " + ContractDisplay.Date(row.EndDate));
            string cmpAr, cmpEn, cmpCont;
            // ResolveCompanyIdentity returns three values; only the Arabic company name goes into
            // the message.
            MelroliaWhatsAppTemplateService.ResolveCompanyIdentity(out cmpAr, out cmpEn, out cmpCont);
            body.Append("الشركة: " + cmpAr);

            // The share dialog is prefilled with the contact's display text and phone, or the
            // account name and an empty phone; it returns the chosen recipients and the final
            // message text.
            using (var dlg = new ProjectReports.ShareDialog("واتساب — ملخص العقد", contact != null ? contact.Display : accountName,
                contact != null ? contact.Phone : string.Empty, body.ToString(), null, null, null))
            {
                // Cancelling or leaving no recipients sends nothing.
                if (dlg.ShowDialog(_owner) != System.Windows.Forms.DialogResult.OK || dlg.Recipients.Count == 0) return;
                try
                {
                    var shareService = new WhatsAppShareService();
                    WhatsAppShareService.ShareOutcome lastOutcome = null;
                    // Sends the text to each recipient in turn and shows only the last outcome. An
                    // exception stops the loop and its message is shown.
                    foreach (string phone in dlg.Recipients)
                    {
                        lastOutcome = shareService.ShareText(phone, dlg.Message, true, null, null);
                    }
                    if (lastOutcome != null) _toast.Show(lastOutcome.UserMessage, true);
                }
                catch (Exception ex) { _toast.Show(ex.Message, false); }
            }
        }

        /// <summary>
        /// Confirms, then asks the service to close the contract without forcing. If the refusal
        /// message contains the remaining-to-bill phrase, it asks again and retries with force set
        /// to true.
        /// </summary>
        private void CloseSelected()
        {
            ContractRegisterRow row = SelectedRow();
            if (row == null)
            {
                _toast.Show("اختر عقدًا أولًا.", false);
                return;
            }
            if (!MelroliaDialogs.Confirm(_owner, "إنهاء العقد",
                    "سيتم إنهاء العقد رقم " + row.DisplayNo + "."
                    + Environment.NewLine + "لن يبقى بعد ذلك قابلًا للتجديد. تأكد أن التفويت قد اكتمل.",
                    "إنهاء", "رجوع", false, false))
                return;

            ContractOperationResult result = Service.Close(row.ContractID, CurrentUserId(), false);
            // The retry depends on that exact Arabic phrase in the service message; if the wording
            // changes, the second prompt no longer appears.
            if (!result.Success && result.Message != null && result.Message.Contains("لا يزال المتبقي للتفويت"))
            {
                if (MelroliaDialogs.Confirm(_owner, "إنهاء العقد",
                        result.Message + Environment.NewLine + "أتريد إنهاء العقد على أي حال؟",
                        "إنهاء على رغم التفويت الناقص (يُسجَّل في السجل)",
                        "رجوع", false, true))
                {
                    result = Service.Close(row.ContractID, CurrentUserId(), true);
                }
            }

            // Warnings are shown in the success style after the main message, and the list reloads
            // and reselects only when the close succeeds.
            _toast.Show(result.Message, result.Success);
            foreach (string w in result.Warnings) _toast.Show(w, true);
            if (!result.Success) return;
            Reload();
            SelectContractById(row.ContractID);
        }

        /// <summary>
        /// Proposes a renewal period, lets the user change its start, confirms, then asks the
        /// service to create the renewal contract.
        /// </summary>
        private void RenewSelected()
        {
            ContractRegisterRow row = SelectedRow();
            if (row == null)
            {
                _toast.Show("اختر عقدًا أولًا.", false);
                return;
            }

            // الفترة الجديدة: تبدأ يوم بعد نهاية الحالي وتمتد سنة افتراضيًا.
            DateTime newStart = (row.EndDate ?? DateTime.Today).AddDays(1);
            // For an end date D, the proposal starts at D plus one day and ends one year later
            // minus one day, a full year counted inclusively. A contract without an end date
            // starts from tomorrow.
            DateTime newEnd = newStart.AddYears(1).AddDays(-1);

            string entered = MelroliaDialogs.Ask(_owner, "تجديد العقد",
                "تاريخ بداية الفترة الجديدة", MelroliaFormats.FormatDate(newStart), "اختياري");
            // Ask returns null on cancel, which ends the renewal. Text that does not parse keeps
            // the proposed start.
            if (entered == null) return;

            DateTime parsed;
            if (MelroliaFormats.TryParseDate(entered, out parsed))
            {
                newStart = parsed;
                // The end date is recomputed from the typed start so the period stays one year.
                newEnd = newStart.AddYears(1).AddDays(-1);
            }

            // Blocks a second renewal while one is already running.
            if (_renewInProgress) return;
            if (!MelroliaDialogs.Confirm(_owner, "تجديد العقد",
                    "سيُنشأ عقد جديد مستقبلي للعقد «" + row.Title + "» بفترة من "
                    + MelroliaFormats.FormatDate(newStart) + " حتى " + MelroliaFormats.FormatDate(newEnd)
                    + "." + Environment.NewLine
                    + "سيبقى هذا العقد نفسه منتهي الصلاحية إلى أن يعدِّل المستخدم نهاية فترته.",
                    "تجديد", "رجوع", true, false))
                return;

            _renewInProgress = true;
            ContractOperationResult result;
            try
            {
                // The button is disabled during the service call. The finally block clears the
                // flag and recomputes the buttons even if CreateRenewal throws, and that exception
                // then reaches the caller.
                if (_btnRenew != null) _btnRenew.IsEnabled = false;
                result = Service.CreateRenewal(row.ContractID, newStart, newEnd, CurrentUserId());
            }
            finally
            {
                _renewInProgress = false;
                UpdateButtons();
            }

            _toast.Show(result.Message, result.Success);
            if (!result.Success) return;

            Reload();
            // Selects the new renewal contract by the id in the result, not the original contract.
            SelectContractById(result.ContractID);
        }

        /// <summary>
        /// Confirms, then deletes through the service, which handles drafts; the list reloads only
        /// on success.
        /// </summary>
        private void DeleteSelected()
        {
            ContractRegisterRow row = SelectedRow();
            if (row == null)
            {
                _toast.Show("اختر عقدًا لحذفه.", false);
                return;
            }
            if (!MelroliaDialogs.Confirm(_owner, "حذف مسودة العقد",
                    "سيُحذف العقد «" + row.Title + "»."
                    + Environment.NewLine + "لا يمكن التراجع. لا تُحذف إلا المسودات.",
                    "حذف", "رجوع", false, true))
                return;

            ContractOperationResult result = Service.DeleteDraft(row.ContractID, CurrentUserId());
            _toast.Show(result.Message, result.Success);
            if (result.Success) Reload();
        }

        #endregion

        #region أدوات مشتركة

        /// <summary>
        /// Reads the current user id from application settings. A configuration error is logged and
        /// gives 0.
        /// </summary>
        private static int CurrentUserId()
        {
            try
            {
                return global::App.AppSettings2.Default.CurrentUserID;
            }
            catch (ConfigurationErrorsException ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, "ContractsRegisterWpfSurface.CurrentUserId",
                    PermissionScreenKeys.Contracts, null, "تحديد معرف المستخدم الحالي في واجهة العقود",
                    null, null, null, MelroliaErrorSeverity.Error);
                return 0;
            }
        }

        /// <summary>
        /// Builds a per-user preference key. For example, user 5 and key "Chip" give the Contracts
        /// screen key followed by ".WPF.5.Chip". A configuration error falls back to user 0.
        /// </summary>
        private static string Pref(string key)
        {
            int userId = 0;
            try { userId = global::App.AppSettings2.Default.CurrentUserID; }
            catch (ConfigurationErrorsException) { userId = 0; }
            return PermissionScreenKeys.Contracts + ".WPF." + userId.ToString(CultureInfo.InvariantCulture) + "." + key;
        }

        /// <summary>
        /// Saves each filter as a string: the chip key, combo indices, ids, dates and "1" or "0"
        /// for the cancelled box. The search text is not saved, and any failure is only logged.
        /// </summary>
        private void SaveFilters()
        {
            try
            {
                UserDocumentPrintPreferenceStore.Set(Pref(PrefKeyChip), _chip ?? string.Empty);
                // Math.Max stores 0 instead of -1 when nothing is selected.
                UserDocumentPrintPreferenceStore.Set(Pref(PrefKeyActivity), Math.Max(0, _cboActivity.SelectedIndex).ToString(CultureInfo.InvariantCulture));
                UserDocumentPrintPreferenceStore.Set(Pref(PrefKeyDirection), Math.Max(0, _cboDirection.SelectedIndex).ToString(CultureInfo.InvariantCulture));
                UserDocumentPrintPreferenceStore.Set(Pref(PrefKeyParty), _lkpParty.SelectedAccountId.ToString(CultureInfo.InvariantCulture));
                UserDocumentPrintPreferenceStore.Set(Pref(PrefKeyCenter), SelectedCenterId().ToString(CultureInfo.InvariantCulture));
                UserDocumentPrintPreferenceStore.Set(Pref(PrefKeyCurrency), SelectedCurrencyId().ToString(CultureInfo.InvariantCulture));
                // Dates are written in MelroliaFormats.DateFormat with the invariant culture,
                // matching ParseDate. An empty string means no date.
                UserDocumentPrintPreferenceStore.Set(Pref(PrefKeyFrom), _dtFrom.SelectedDate.HasValue
                    ? _dtFrom.SelectedDate.Value.ToString(MelroliaFormats.DateFormat, CultureInfo.InvariantCulture) : string.Empty);
                UserDocumentPrintPreferenceStore.Set(Pref(PrefKeyTo), _dtTo.SelectedDate.HasValue
                    ? _dtTo.SelectedDate.Value.ToString(MelroliaFormats.DateFormat, CultureInfo.InvariantCulture) : string.Empty);
                UserDocumentPrintPreferenceStore.Set(Pref(PrefKeyCancelled), _chkCancelled.IsChecked == true ? "1" : "0");
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "ContractsRegisterWpfSurface.SaveFilters",
                    PermissionScreenKeys.Contracts, null, "حفظ فلاتر سجل العقود",
                    null, null, null, MelroliaErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Sets every filter from saved preferences while _loading is on, so no reloads fire. An
        /// exception stops the remaining steps, but the finally block still clears the flag.
        /// </summary>
        private void RestoreFilters()
        {
            _loading = true;
            try
            {
                _chip = UserDocumentPrintPreferenceStore.Get(Pref(PrefKeyChip), ChipAll) ?? ChipAll;
                // A saved chip key that no longer matches a chip falls back to All.
                if (!_chips.ContainsKey(_chip)) _chip = ChipAll;
                StyleChips();

                _cboActivity.SelectedIndex = ParseIndex(UserDocumentPrintPreferenceStore.Get(Pref(PrefKeyActivity), "0"), ActivityNames.Length);
                _cboDirection.SelectedIndex = ParseIndex(UserDocumentPrintPreferenceStore.Get(Pref(PrefKeyDirection), "0"), DirectionNames.Length);

                int partyId;
                partyId = ParseId(UserDocumentPrintPreferenceStore.Get(Pref(PrefKeyParty), "0"));
                // A saved party of 0 leaves the lookup as it was.
                if (partyId > 0) _lkpParty.SetSelectedById(partyId);
                // An id missing from the rebuilt combo falls back to the all item.
                SelectComboById(_cboProject, ParseId(UserDocumentPrintPreferenceStore.Get(Pref(PrefKeyCenter), "0")));
                SelectComboById(_cboCurrency, ParseId(UserDocumentPrintPreferenceStore.Get(Pref(PrefKeyCurrency), "0")));

                _dtFrom.SelectedDate = ParseDate(UserDocumentPrintPreferenceStore.Get(Pref(PrefKeyFrom), string.Empty));
                _dtTo.SelectedDate = ParseDate(UserDocumentPrintPreferenceStore.Get(Pref(PrefKeyTo), string.Empty));
                _chkCancelled.IsChecked = UserDocumentPrintPreferenceStore.Get(Pref(PrefKeyCancelled), "0") == "1";
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "ContractsRegisterWpfSurface.RestoreFilters",
                    PermissionScreenKeys.Contracts, null, "استعادة فلاتر سجل العقود",
                    null, null, null, MelroliaErrorSeverity.Warning);
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Clears every filter, including the search text, under _loading, then runs one Reload
        /// after the flag is cleared.
        /// </summary>
        private void ResetFilters()
        {
            _loading = true;
            try
            {
                _chip = ChipAll;
                StyleChips();
                _cboActivity.SelectedIndex = 0;
                _cboDirection.SelectedIndex = 0;
                _lkpParty.Clear();
                SelectComboById(_cboProject, 0);
                SelectComboById(_cboCurrency, 0);
                _dtFrom.SelectedDate = null;
                _dtTo.SelectedDate = null;
                _txtSearch.Text = string.Empty;
                _chkCancelled.IsChecked = false;
            }
            finally { _loading = false; }
            Reload();
        }

        /// <summary>
        /// Parses a saved index and accepts it only within 0 to count minus 1. For example, with
        /// count 8, "3" gives 3, while "9", "-1" and "x" each give 0.
        /// </summary>
        private static int ParseIndex(string s, int count)
        {
            int value;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return 0;
            return value >= 0 && value < count ? value : 0;
        }

        /// <summary>
        /// Parses a saved id and returns 0 for zero, negative or unparseable text, such as "-4" or
        /// "abc".
        /// </summary>
        private static int ParseId(string s)
        {
            int id;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0 ? id : 0;
        }

        /// <summary>
        /// Accepts only the exact MelroliaFormats.DateFormat pattern in the invariant culture.
        /// Blank or non-matching text gives null, which clears the picker.
        /// </summary>
        private static DateTime? ParseDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime d;
            return DateTime.TryParseExact(s.Trim(), MelroliaFormats.DateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d) ? (DateTime?)d : null;
        }

        /// <summary>
        /// Preference key suffixes. Renaming one makes earlier saved values unreachable for that
        /// filter.
        /// </summary>
        private const string PrefKeyChip = "Chip";
        private const string PrefKeyActivity = "Activity";
        private const string PrefKeyDirection = "Direction";
        private const string PrefKeyParty = "Party";
        private const string PrefKeyCenter = "Center";
        private const string PrefKeyCurrency = "Currency";
        private const string PrefKeyFrom = "From";
        private const string PrefKeyTo = "To";
        private const string PrefKeyCancelled = "Cancelled";

        // ترتيب النوع: الأول «الكل» (فارغا).
        private static readonly string[] ActivityCodes =
        {
            string.Empty, ContractActivityCodes.Trading, ContractActivityCodes.Contracting,
            ContractActivityCodes.Services, ContractActivityCodes.Supply, ContractActivityCodes.Maintenance,
            ContractActivityCodes.Rental, ContractActivityCodes.Support
        };

        /// <summary>
        /// Built from ActivityCodes so both arrays keep the same length and order. The empty code
        /// at index 0 becomes the all label, and each other code gets its Arabic name from
        /// ContractActivityCodes.ToArabic.
        /// </summary>
        private static readonly string[] ActivityNames =
            Array.ConvertAll(ActivityCodes, delegate(string c)
            {
                return string.IsNullOrEmpty(c) ? "الكل" : ContractActivityCodes.ToArabic(c);
            });

        /// <summary>
        /// The index order must match ContractDirection values, because BuildFilter casts the
        /// selected index to that enum.
        /// </summary>
        private static readonly string[] DirectionNames =
        {
            "الكل",
            "مبيعات/صادر",
            "مشتريات/وارد"
        };

        /// <summary>
        /// Each entry pairs a derived-state key with its chip label. The first entry uses the empty
        /// ChipAll key, and RenderStats shows the total count for it.
        /// </summary>
        private static readonly string[][] ChipSpecs =
        {
            new string[] { ChipAll, "الكل" },
            new string[] { ContractDerivedState.Draft, "مسودة" },
            new string[] { ContractDerivedState.Active, "سارية" },
            new string[] { ContractDerivedState.Extended, "ممددة" },
            new string[] { ContractDerivedState.Expired, "منتهية" },
            new string[] { ContractDerivedState.Suspended, "موقوفة" },
            new string[] { ContractDerivedState.Completed, "مكتملة" },
            new string[] { ContractDerivedState.Cancelled, "ملغاة" },
            new string[] { ContractDerivedState.Closed, "منهية" },
            new string[] { ContractDerivedState.Archived, "مؤرشفة" },
            new string[] { ContractDerivedState.Renewable, "قابلة للتجديد" }
        };

        /// <summary>بند قائمة نصي، لا تظهر الأرقام في الواجهة.</summary>
        private sealed class ComboItem
        {
            /// <summary>
            /// Null text becomes empty. The combo shows Text through ToString, while selection and
            /// filters use Id.
            /// </summary>
            public ComboItem(int id, string text)
            {
                Id = id;
                Text = text ?? string.Empty;
            }

            public int Id { get; private set; }
            public string Text { get; private set; }
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Re-entry guard for RenewSelected, set only around the CreateRenewal call.
        /// </summary>
        private bool _renewInProgress;
        #endregion

        #region عرض السطر

        /// <summary>سطر الشبكة.</summary>
        private sealed class RowViewModel
        {
            /// <summary>
            /// Wraps one register row. Its properties are the grid's binding paths and format money
            /// and dates through ContractDisplay.
            /// </summary>
            public RowViewModel(ContractRegisterRow row) { Row = row; }

            public ContractRegisterRow Row { get; private set; }

            public string DisplayNo
            {
                get { return Row.DisplayNo; }
            }

            public string Title
            {
                get { return Row.Title; }
            }

            public string PartyName
            {
                get { return Row.PartyName; }
            }

            public string ActivityName
            {
                get { return Row.ActivityName; }
            }

            public string ProjectName
            {
                get
                {
                    // A blank project name shows a fixed placeholder text.
                    return string.IsNullOrWhiteSpace(Row.ProjectName)
                        ? "بلا مشروع"
                        : Row.ProjectName;
                }
            }

            public string ValueText
            {
                // Only the value column adds the currency code; billed and remaining show the bare
                // amount.
                get { return ContractDisplay.Money(Row.CurrentValue) + " " + (Row.CurrencyCode ?? string.Empty); }
            }

            public string BilledText
            {
                get { return ContractDisplay.Money(Row.BilledToDate); }
            }

            public string RemainingText
            {
                get { return ContractDisplay.Money(Row.RemainingToBill); }
            }

            public string StartText
            {
                get { return ContractDisplay.Date(Row.StartDate); }
            }

            public string EndText
            {
                get { return ContractDisplay.Date(Row.EndDate); }
            }

            public string StateText
            {
                get { return Row.DerivedStateName; }
            }

            public string OverdueText
            {
                // Days overdue of zero or below show text instead of a number.
                get { return Row.DaysOverdue <= 0 ? "بلا مشروع" : Row.DaysOverdue.ToString(CultureInfo.InvariantCulture); }
            }

            public string WarrantyText
            {
                // A missing warranty end shows text instead of a date.
                get { return Row.WarrantyEnd.HasValue ? ContractDisplay.Date(Row.WarrantyEnd) : "بلا مشروع"; }
            }
        }

        #endregion
    }
}
