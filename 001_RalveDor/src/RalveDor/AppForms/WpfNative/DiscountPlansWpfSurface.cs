/*
 * Builds a right-to-left WPF surface, hosted by a Windows Forms owner, for maintaining discount
 * plans and reporting their use. The constructor only creates controls. InitializeSurface then
 * loads stores and categories, the plan list and the report into DataTables, adding display-text
 * columns before binding them to grids. Editor fields map through parallel name/code arrays and
 * combo indexes, and _editingId decides whether SavePlan inserts or updates. Approve, Stop and
 * Delete act on the grid's selected row, gated by stored status, usage count and a supervisor PIN
 * or a confirmation box, and every successful change reloads the plan list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using Messages;
using MySql.Data.MySqlClient;
using DialogResult = System.Windows.Forms.DialogResult;
using Form = System.Windows.Forms.Form;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Discount &amp; promotion plans — native WPF coverage surface.</summary>
    public class DiscountPlansWpfSurface : Grid
    {
        /// <summary>
        /// Labels shown in the plan type combo. Index i here pairs with TypeCodes[i], so
        /// CurrentType and OpenForEdit depend on both arrays keeping the same order, with the
        /// percentage entry at index 0 and buy-X-get-Y at index 1.
        /// </summary>
        private static readonly string[] TypeNames =
        {
          UiStrings.PercentageTypeOption(),
          UiStrings.BuyXGetYTypeOption()
        };

        /// <summary>
        /// Codes saved with the plan and compared in ApplyTypeFieldVisibility and SavePlan. Being
        /// static readonly, they are read from UiStrings once for the type, not per instance.
        /// </summary>
        private static readonly string[] TypeCodes =
        {
          UiStrings.Percentage(),
          UiStrings.BuyXGetYCode()
        };

        /// <summary>
        /// Labels for the applies-to combo, paired by index with ScopeCodes. OpenForEdit hard-codes
        /// index 1 for the include code and 2 for the exclude code, so reordering these breaks that
        /// mapping.
        /// </summary>
        private static readonly string[] ScopeNames =
        {
          UiStrings.AllCategories(),
          UiStrings.IncludedCategoriesOption(),
          UiStrings.ExcludedCategoriesOption()
        };

        /// <summary>
        /// Scope codes written with the plan. Index 0 is the all-categories code, which hides the
        /// category list and makes SaveCategories insert no rows.
        /// </summary>
        private static readonly string[] ScopeCodes =
        {
          UiStrings.AllScopeCode(),
          UiStrings.IncludeScopeCode(),
          UiStrings.ExcludeScopeCode()
        };

        /// <summary>
        /// Status filter choices. ApplyPlanFilter compares the selected text with the first entry
        /// to decide whether to add a status condition; otherwise it puts the chosen text itself
        /// into the filter expression.
        /// </summary>
        private static readonly string[] StatusFilters =
        {
            UiStrings.AllStatuses(),
            UiStrings.ApprovedStatus(),
            UiStrings.PendingStatus(),
            UiStrings.StoppedStatus(),
            UiStrings.ExpiredStatus()
        };

        /// <summary>
        /// Windows Forms owner passed to the supervisor PIN dialog and used as the parent of the
        /// delete confirmation box.
        /// </summary>
        private readonly Form _owner;
        /// <summary>
        /// When false, the whole editor card, including its action buttons, is collapsed and grid
        /// double-click does not open a plan for editing. The plans grid and the report stay
        /// usable.
        /// </summary>
        private readonly bool _canEdit;
        /// <summary>
        /// Inline message host placed in the top row. Every validation failure and result message
        /// in this class goes through it, with the second argument true for success and false for
        /// errors.
        /// </summary>
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        /// <summary>
        /// Tracks unsaved edits inside the editor card. It is reset after InitializeSurface,
        /// NewPlan, OpenForEdit and successful saves, so values written by code are not counted as
        /// user changes.
        /// </summary>
        private readonly MelroliaDirtyTracker _tracker = new MelroliaDirtyTracker(UiStrings.DiscountPlansTrackerName());

        /// <summary>The form input tracker of the plan editor.</summary>
        public MelroliaDirtyTracker Tracker { get { return _tracker; } }

        // ---------- controls ----------
        private TextBox _txtSearch;
        private ComboBox _cboStatusFilter;
        /// <summary>
        /// Plans list bound to _plans.DefaultView. Its selected DataRowView is the target of Edit,
        /// Approve, Stop and Delete.
        /// </summary>
        private DataGrid _grid;

        /// <summary>
        /// Header pill text, switched between the new-plan caption and the editing prefix plus the
        /// plan name.
        /// </summary>
        private TextBlock _lblEditing;
        private TextBox _txtName;
        private TextBox _txtPercent;
        private TextBox _txtBuyQty;
        private TextBox _txtFreeQty;
        private TextBox _txtNotes;
        private ComboBox _cboType;
        private ComboBox _cboStore;
        private ComboBox _cboScope;
        private DatePicker _dpFrom;
        private DatePicker _dpTo;
        private FrameworkElement _percentField;   // hidden for Buy X Get Y
        private FrameworkElement _buyQtyField;    // hidden for Percentage
        private FrameworkElement _freeQtyField;   // hidden for Percentage
        private FrameworkElement _categoriesField; // the scoped list, hidden for All
        /// <summary>
        /// Each item is a CheckBox whose Tag holds a CategoryItem. Checking a box toggles that
        /// item's IsChecked, which SavePlan reads back.
        /// </summary>
        private ListBox _lstCategories;
        private Button _btnSave, _btnNew, _btnEdit, _btnApprove, _btnStop, _btnDelete;

        /// <summary>
        /// Report tab inputs and outputs. They are independent of the plan editor and are read only
        /// by LoadReport.
        /// </summary>
        private DatePicker _dpRepFrom;
        private DatePicker _dpRepTo;
        private ComboBox _cboRepStore;
        private DataGrid _gridReport;
        private TextBlock _valRepTotal;
        private TextBlock _valRepInvoices;
        private TextBlock _valRepPlans;

        // ---------- data ----------
        private DataTable _plans;
        /// <summary>
        /// Store rows in query order. Both store combos list them after a leading all option, so
        /// combo index n maps to row n - 1 and index 0 means no store.
        /// </summary>
        private DataTable _stores;
        /// <summary>
        /// Category rows used to build the checkbox list. They are loaded with the stores and not
        /// re-queried when the plan list refreshes.
        /// </summary>
        private DataTable _categories;
        /// <summary>
        /// Id of the plan shown in the editor, or 0 for a new plan. SavePlan updates when it is
        /// above 0 and inserts otherwise, then stores the new id here.
        /// </summary>
        private int _editingId;

        /// <summary>
        /// Builds controls only and does no database access, so the owner must call
        /// InitializeSurface before the lists and the report contain data.
        /// </summary>
        public DiscountPlansWpfSurface(Form owner, bool canEdit)
        {
            _owner = owner;
            _canEdit = canEdit;
            // Mirrors the surface's layout for right-to-left reading; child elements inherit this
            // direction.
            FlowDirection = FlowDirection.RightToLeft;
            Background = FormKit.SoftBackgroundBrush();
            TextElement.SetFontFamily(this, FormKit.UiFont());
            BuildVisuals();
        }

        /// <summary>Loads the stores, the category list, the plans and the report.</summary>
        public void InitializeSurface()
        {
            // Stores load first because LoadReport maps the report store combo through _stores,
            // which must already hold the rows that the combo lists.
            LoadStores();
            LoadPlans();
            LoadReport();

            // The search/status filter controls are not part of the form input tracker.
            MelroliaDirtyTracker.SetIgnore(_txtSearch, true);
            MelroliaDirtyTracker.SetIgnore(_cboStatusFilter, true);

            // Reset comes last so the values written by the loads, and the default dates, become
            // the clean baseline rather than user edits.
            _tracker.Reset();
        }

        /// <summary>
        /// Lays out three rows: the toast host, a title header, and a tab control that fills the
        /// remaining height with the plans page and the report page.
        /// </summary>
        private void BuildVisuals()
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // toast
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var toastHost = _toast.Root;
            Grid.SetRow(toastHost, 0);
            Children.Add(toastHost);

            var header = new StackPanel { Margin = new Thickness(14, 10, 14, 2) };
            header.Children.Add(new TextBlock
            {
                Text = UiStrings.DiscountPlansTitle(),
                FontSize = 17.5,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                TextAlignment = TextAlignment.Left
            });
            header.Children.Add(new TextBlock
            {
                Text = UiStrings.DiscountPlansSubtitle(),
                FontSize = 11.8,
                Foreground = FormKit.MutedBrush(),
                TextAlignment = TextAlignment.Left
            });
            Grid.SetRow(header, 1);
            Children.Add(header);

            // Building each page assigns all the control fields, so every later method assumes
            // BuildVisuals has already run in the constructor.
            var tabs = FormKit.CompactTabs();
            tabs.Margin = new Thickness(14, 6, 14, 12);
            Grid.SetRow(tabs, 2);
            Children.Add(tabs);

            tabs.Items.Add(new TabItem
            {
                Header = UiStrings.PlansTab(),
                Content = BuildPlansPage(),
                FontFamily = FormKit.UiFont()
            });
            tabs.Items.Add(new TabItem
            {
                Header = UiStrings.ReportTab(),
                Content = BuildReportPage(),
                FontFamily = FormKit.UiFont()
            });
        }

        // ---------- Plans page ----------
        private UIElement BuildPlansPage()
        {
            // Creates the search bar, the editor card and the plans grid, stacked in auto, auto
            // and star rows, and assigns the control fields the rest of the class uses.
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ---- search ----
            var search = new Grid();
            search.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var filters = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var searchField = FormKit.Field(
                UiStrings.SearchLabel(), out _txtSearch);
            searchField.Width = 240;
            searchField.Margin = new Thickness(0, 0, 10, 0);
            _txtSearch.Height = 35;
            FormKit.SetWatermark(_txtSearch, UiStrings.SearchPlansWatermark());
            // Filtering re-runs on every keystroke. ApplyPlanFilter returns early until _plans is
            // loaded, so typing before initialization does nothing.
            _txtSearch.TextChanged += delegate { ApplyPlanFilter(); };
            filters.Children.Add(searchField);
            var statusField = FormKit.ComboField(
                UiStrings.Status(), out _cboStatusFilter);
            statusField.Width = 140;
            statusField.Margin = new Thickness(0, 0, 10, 0);
            _cboStatusFilter.Height = 35;
            foreach (string s in StatusFilters) { _cboStatusFilter.Items.Add(s); }
            // Index 0 is set before the handler is attached, so building the page does not trigger
            // a filter pass.
            _cboStatusFilter.SelectedIndex = 0;
            _cboStatusFilter.SelectionChanged += delegate { ApplyPlanFilter(); };
            filters.Children.Add(statusField);
            search.Children.Add(filters);
            var btnRefresh = FormKit.OutlineActionButton(UiStrings.Refresh(), 115, false);
            btnRefresh.Height = 35;
            btnRefresh.VerticalAlignment = VerticalAlignment.Bottom;
            // Refresh reloads the plan list and reruns the report with the current report inputs;
            // stores and categories are not reloaded.
            btnRefresh.Click += delegate { LoadPlans(); LoadReport(); };
            Grid.SetColumn(btnRefresh, 1);
            search.Children.Add(btnRefresh);
            var searchCard = FormKit.Card(new Thickness(12, 8, 12, 8), 11, search);
            searchCard.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(searchCard, 0);
            grid.Children.Add(searchCard);

            // ---- editor ----
            var editor = new StackPanel();

            var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var pill = new Border
            {
                Background = FormKit.SoftInfoBrush(),
                BorderBrush = FormKit.SoftInfoBorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            _lblEditing = new TextBlock
            {
                Text = UiStrings.NewDiscountPlan(),
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = FormKit.PrimaryBrush(),
                FontFamily = FormKit.UiFont()
            };
            pill.Child = _lblEditing;
            DockPanel.SetDock(pill, Dock.Left);
            headerRow.Children.Add(pill);
            headerRow.Children.Add(new TextBlock
            {
                Text = UiStrings.SelectPlanToEditHint(),
                FontSize = 11.2,
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(10, 0, 0, 0)
            });
            editor.Children.Add(headerRow);

            var row1 = new WrapPanel { Orientation = Orientation.Horizontal };
            var nameField = FormKit.MarkRequired(FormKit.Field(
                UiStrings.DiscountPlanName(), out _txtName));
            nameField.Width = 215;
            nameField.Margin = new Thickness(0, 0, 10, 6);
            _txtName.Height = 35;
            FormKit.SetWatermark(_txtName, UiStrings.PlanNameWatermark());
            row1.Children.Add(nameField);
            var typeField = FormKit.ComboField(
                UiStrings.PlanType(), out _cboType);
            typeField.Width = 205;
            typeField.Margin = new Thickness(0, 0, 10, 6);
            _cboType.Height = 35;
            foreach (string t in TypeNames) { _cboType.Items.Add(t); }
            // Selecting index 0 before attaching the handler avoids calling
            // ApplyTypeFieldVisibility while the percent and quantity fields are still unassigned.
            _cboType.SelectedIndex = 0;
            _cboType.SelectionChanged += delegate { ApplyTypeFieldVisibility(); };
            row1.Children.Add(typeField);
            _percentField = FormKit.NumberField(
                UiStrings.DiscountPercentage(), out _txtPercent);
            _percentField.Width = 115;
            _percentField.Margin = new Thickness(0, 0, 10, 6);
            _txtPercent.Height = 35;
            row1.Children.Add(_percentField);
            _buyQtyField = FormKit.NumberField(
                UiStrings.Buy(), out _txtBuyQty);
            _buyQtyField.Width = 95;
            _buyQtyField.Margin = new Thickness(0, 0, 10, 6);
            _txtBuyQty.Height = 35;
            row1.Children.Add(_buyQtyField);
            _freeQtyField = FormKit.NumberField(
                UiStrings.GetFree(), out _txtFreeQty);
            _freeQtyField.Width = 135;
            _freeQtyField.Margin = new Thickness(0, 0, 10, 6);
            _txtFreeQty.Height = 35;
            row1.Children.Add(_freeQtyField);
            var fromField = FormKit.DateField(
                UiStrings.ValidFrom(), out _dpFrom);
            fromField.Width = 140;
            fromField.Margin = new Thickness(0, 0, 10, 6);
            _dpFrom.Height = 35;
            // The defaults give a one-month validity window starting today; NewPlan restores the
            // same values.
            _dpFrom.SelectedDate = DateTime.Today;
            row1.Children.Add(fromField);
            var toField = FormKit.DateField(
                UiStrings.ValidTo(), out _dpTo);
            toField.Width = 140;
            toField.Margin = new Thickness(0, 0, 10, 6);
            _dpTo.Height = 35;
            _dpTo.SelectedDate = DateTime.Today.AddMonths(1);
            row1.Children.Add(toField);
            editor.Children.Add(row1);

            var row2 = new WrapPanel { Orientation = Orientation.Horizontal };
            var storeField = FormKit.ComboField(
                UiStrings.Store(), out _cboStore);
            storeField.Width = 185;
            storeField.Margin = new Thickness(0, 0, 10, 6);
            _cboStore.Height = 35;
            row2.Children.Add(storeField);
            var scopeField = FormKit.ComboField(
                UiStrings.AppliesTo(), out _cboScope);
            scopeField.Width = 200;
            scopeField.Margin = new Thickness(0, 0, 10, 6);
            _cboScope.Height = 35;
            foreach (string sc in ScopeNames) { _cboScope.Items.Add(sc); }
            _cboScope.SelectedIndex = 0;
            // Scope changes reuse the visibility method because it also toggles the category list.
            _cboScope.SelectionChanged += delegate
            {
                ApplyTypeFieldVisibility();
            };
            row2.Children.Add(scopeField);
            // the scoped category list
            _lstCategories = new ListBox
            {
                Height = 72,
                MinWidth = 250,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = FormKit.ReadOnlyFieldBrush(),
                FontFamily = FormKit.UiFont(),
                SelectionMode = SelectionMode.Single
            };
            var catsField = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
            catsField.Children.Add(new TextBlock
            {
                Text = UiStrings.Categories(),
                FontSize = 11.5,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(0, 0, 0, 4),
                TextAlignment = TextAlignment.Left,
                FontFamily = FormKit.UiFont()
            });
            catsField.Children.Add(_lstCategories);
            _categoriesField = catsField;
            row2.Children.Add(catsField);
            var notesField = FormKit.Field(
                UiStrings.Notes(), out _txtNotes);
            notesField.Width = 250;
            notesField.Margin = new Thickness(0, 0, 10, 6);
            _txtNotes.Height = 35;
            FormKit.SetWatermark(_txtNotes, UiStrings.NotesWatermark());
            row2.Children.Add(notesField);
            editor.Children.Add(row2);

            var row3 = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var actions = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            _btnSave = FormKit.ActionButton(
                UiStrings.SaveButton(),
                FormKit.SuccessBrush(), Brushes.White, 115);
            _btnSave.Height = 35;
            _btnSave.Click += delegate { SavePlan(); };
            actions.Children.Add(_btnSave);
            _btnNew = FormKit.OutlineActionButton(UiStrings.NewDiscountPlan(), 105, false);
            _btnNew.Height = 35;
            // Starting a new plan first asks the tracker whether unsaved edits may be discarded;
            // declining keeps the current editor content.
            _btnNew.Click += delegate { if (_tracker.ConfirmDiscard(this)) NewPlan(); };
            actions.Children.Add(_btnNew);
            _btnEdit = FormKit.OutlineActionButton(UiStrings.EditButton(), 115, false);
            _btnEdit.Height = 35;
            _btnEdit.Click += delegate { OpenForEdit(); };
            actions.Children.Add(_btnEdit);
            _btnApprove = FormKit.ActionButton(
                UiStrings.ApproveButton(),
                FormKit.PrimaryBrush(), Brushes.White, 125);
            _btnApprove.Height = 35;
            _btnApprove.Click += delegate { ApprovePlan(); };
            actions.Children.Add(_btnApprove);
            _btnStop = FormKit.OutlineActionButton(UiStrings.StopButton(), 115, true);
            _btnStop.Height = 35;
            _btnStop.Click += delegate { StopPlan(); };
            actions.Children.Add(_btnStop);
            _btnDelete = FormKit.OutlineActionButton(UiStrings.DeleteButton(), 105, true);
            _btnDelete.Height = 35;
            _btnDelete.Click += delegate { DeletePlan(); };
            actions.Children.Add(_btnDelete);
            row3.Children.Add(actions);
            var hint = new TextBlock
            {
                Text = UiStrings.ActionsHint(),
                FontSize = 11,
                Foreground = FormKit.MutedBrush(),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                TextAlignment = TextAlignment.Left
            };
            Grid.SetColumn(hint, 1);
            row3.Children.Add(hint);
            editor.Children.Add(row3);

            var editorCard = FormKit.Card(new Thickness(12, 10, 12, 10), 12, editor);
            editorCard.Margin = new Thickness(0, 0, 0, 8);
            // Hiding the editor also removes the Save, New, Edit, Approve, Stop and Delete buttons
            // for users without edit rights.
            if (!_canEdit) { editorCard.Visibility = Visibility.Collapsed; }
            Grid.SetRow(editorCard, 1);
            grid.Children.Add(editorCard);

            // A human edit to any editor field arms the closure prompt.
            _tracker.Attach(editor);

            // ---- grid ----
            _grid = FormKit.MakeGrid();
            // Double-click is a shortcut for the Edit button. It is limited to edit-capable users
            // and to clicks while a data row is selected.
            _grid.MouseDoubleClick += delegate { if (_canEdit && _grid.SelectedItem is DataRowView) OpenForEdit(); };
            FormKit.AddRoleColumn(_grid, UiStrings.NameHeader(),
                UiStrings.PlanNameBinding(), MelroliaColumnRole.PrimaryText, 190);
            FormKit.AddColumn(_grid, UiStrings.TypeHeader(),
                UiStrings.TypeBinding(), 90);
            FormKit.AddColumn(_grid, UiStrings.ValueHeader(),
                UiStrings.ValueBinding(), 115);
            FormKit.AddColumn(_grid, UiStrings.FromHeader(),
                UiStrings.FromBinding(), 95);
            FormKit.AddColumn(_grid, UiStrings.ToHeader(),
                UiStrings.ToBinding(), 95);
            FormKit.AddColumn(_grid, UiStrings.StoreHeader(),
                UiStrings.StoreBinding(), 120);
            FormKit.AddColumn(_grid, UiStrings.CategoriesHeader(),
                UiStrings.CategoriesBinding(), 170);
            FormKit.AddColumn(_grid, UiStrings.StatusHeader(),
                UiStrings.Status(), 90);
            FormKit.AddColumn(_grid, UiStrings.DiscountTotalHeader(),
                UiStrings.DiscountTotalBinding(), 120, UiStrings.MoneyFormat(), true, false, false);
            FormKit.AddRoleColumn(_grid, UiStrings.NotesHeader(),
                UiStrings.Notes(), MelroliaColumnRole.Description, 140);
            var gridCard = FormKit.Card(new Thickness(6), 12, _grid);
            Grid.SetRow(gridCard, 2);
            grid.Children.Add(gridCard);

            // Runs once the conditional fields exist. The initial type index 0 gives the
            // percentage code and scope index 0 gives the all code, so the percent field shows and
            // the quantities and category list are hidden.
            ApplyTypeFieldVisibility();
            return grid;
        }

        // ---------- Report page ----------
        private UIElement BuildReportPage()
        {
            // Builds the report tab: a row of filters with a run button, three summary cards, and
            // a grid that LoadReport fills.
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var controls = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var fromField = FormKit.DateField(
                UiStrings.ValidFrom(), out _dpRepFrom);
            fromField.Width = 145;
            fromField.Margin = new Thickness(0, 0, 10, 0);
            _dpRepFrom.Height = 35;
            // The report range defaults to the first day of the current month through today.
            // LoadReport falls back to these same values when a picker is cleared.
            _dpRepFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            controls.Children.Add(fromField);
            var toField = FormKit.DateField(
                UiStrings.ValidTo(), out _dpRepTo);
            toField.Width = 145;
            toField.Margin = new Thickness(0, 0, 10, 0);
            _dpRepTo.Height = 35;
            _dpRepTo.SelectedDate = DateTime.Today;
            controls.Children.Add(toField);
            var repStoreField = FormKit.ComboField(
                UiStrings.Store(), out _cboRepStore);
            repStoreField.Width = 185;
            repStoreField.Margin = new Thickness(0, 0, 10, 0);
            _cboRepStore.Height = 35;
            controls.Children.Add(repStoreField);
            var runReportBtn = FormKit.ActionButton(
                UiStrings.ShowReport(),
                FormKit.PrimaryBrush(), Brushes.White, 120);
            runReportBtn.Height = 35;
            runReportBtn.Margin = new Thickness(4, 18, 0, 0);
            runReportBtn.Click += delegate { LoadReport(); };
            controls.Children.Add(runReportBtn);
            var controlsCard = FormKit.Card(new Thickness(12, 8, 12, 8), 11, controls);
            controlsCard.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(controlsCard, 0);
            grid.Children.Add(controlsCard);

            // ---- summary cards ----
            var summary = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-6, 0, -6, 8) };
            _valRepTotal = new TextBlock();
            _valRepInvoices = new TextBlock();
            _valRepPlans = new TextBlock();
            // Each stat card hosts one of the text blocks that LoadReport sets: the summed
            // discount, the summed use count, and the number of report rows.
            summary.Children.Add(FormKit.StatCard(
                UiStrings.DiscountTotalTitle(), _valRepTotal, UiStrings.DiscountTotalNote(),
                FormKit.SoftInfoBrush()));
            summary.Children.Add(FormKit.StatCard(
                UiStrings.UsageCountTitle(), _valRepInvoices, UiStrings.UsageCountNote(),
                FormKit.Frozen(new SolidColorBrush(Color.FromRgb(220, 252, 231)))));
            summary.Children.Add(FormKit.StatCard(
                UiStrings.PlanCountTitle(), _valRepPlans, UiStrings.PlanCountNote(),
                FormKit.Frozen(new SolidColorBrush(Color.FromRgb(241, 245, 249)))));
            Grid.SetRow(summary, 1);
            grid.Children.Add(summary);

            // ---- report grid ----
            _gridReport = FormKit.MakeGrid();
            FormKit.AddRoleColumn(_gridReport, UiStrings.NameHeader(),
                UiStrings.PlanNameBinding(), MelroliaColumnRole.PrimaryText, 220);
            FormKit.AddColumn(_gridReport, UiStrings.TypeHeader(),
                UiStrings.TypeBinding(), 100);
            FormKit.AddColumn(_gridReport, UiStrings.StatusHeader(),
                UiStrings.Status(), 90);
            FormKit.AddColumn(_gridReport, UiStrings.InvoicesHeader(),
                UiStrings.InvoicesBinding(), 100, null, true, false, false);
            FormKit.AddColumn(_gridReport, UiStrings.UsesHeader(),
                UiStrings.UsesBinding(), 95, null, true, false, false);
            FormKit.AddColumn(_gridReport, UiStrings.DiscountAmountHeader(),
                UiStrings.DiscountAmountBinding(), 140, UiStrings.MoneyFormat(), true, false, false);
            FormKit.AddColumn(_gridReport, UiStrings.FirstUseHeader(),
                UiStrings.FirstUseBinding(), 100);
            FormKit.AddColumn(_gridReport, UiStrings.LastUseHeader(),
                UiStrings.LastUseBinding(), 100, null, false, false, true);
            var gridCard = FormKit.Card(new Thickness(6), 12, _gridReport);
            Grid.SetRow(gridCard, 2);
            grid.Children.Add(gridCard);

            return grid;
        }

        /// <summary>
        /// Shows either the percent field or the buy and free quantity fields, based on the
        /// selected type code, and shows the category list unless the scope is the all code. It is
        /// called at build time, on type or scope changes, and after the editor is filled.
        /// </summary>
        private void ApplyTypeFieldVisibility()
        {
            bool percentage = CurrentType() == UiStrings.Percentage();
            _percentField.Visibility = percentage ? Visibility.Visible : Visibility.Collapsed;
            _buyQtyField.Visibility = percentage ? Visibility.Collapsed : Visibility.Visible;
            _freeQtyField.Visibility = percentage ? Visibility.Collapsed : Visibility.Visible;
            _categoriesField.Visibility = CurrentScope() == UiStrings.AllScopeCode()
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Maps the type combo index to its code. With no selection (index -1), it falls back to
        /// the percentage code.
        /// </summary>
        private string CurrentType()
        {
            int i = _cboType.SelectedIndex;
            return (i >= 0 && i < TypeCodes.Length) ? TypeCodes[i] : UiStrings.Percentage();
        }

        /// <summary>
        /// Maps the scope combo index to its code, falling back to the all-categories code when
        /// nothing is selected.
        /// </summary>
        private string CurrentScope()
        {
            int i = _cboScope.SelectedIndex;
            return (i >= 0 && i < ScopeCodes.Length) ? ScopeCodes[i] : UiStrings.AllScopeCode();
        }

        /// <summary>
        /// Loads stores into both store combos and categories into the checkbox list. Both queries
        /// share one try block, so a store query failure also leaves the category list unfilled,
        /// and the user sees a single error toast.
        /// </summary>
        private void LoadStores()
        {
            try
            {
                _stores = new DatabaseAccess().GetData(UiStrings.StoresQuery(), null);
                _cboStore.Items.Clear();
                // Both combos start with the all option, which is what offsets store rows by one
                // in OpenForEdit, SavePlan and LoadReport.
                _cboStore.Items.Add(UiStrings.AllOption());
                _cboRepStore.Items.Clear();
                _cboRepStore.Items.Add(UiStrings.AllOption());
                foreach (DataRow r in _stores.Rows)
                {
                    _cboStore.Items.Add(Convert.ToString(r[UiStrings.StoreNameColumn()]));
                    _cboRepStore.Items.Add(Convert.ToString(r[UiStrings.StoreNameColumn()]));
                }
                _cboStore.SelectedIndex = 0;
                _cboRepStore.SelectedIndex = 0;

                // The category list is rebuilt from scratch with every box unchecked; OpenForEdit
                // later sets the checks for the plan being edited.
                _categories = new DatabaseAccess().GetData(UiStrings.CategoriesQuery(), null);
                _lstCategories.Items.Clear();
                foreach (DataRow r in _categories.Rows)
                {
                    var item = new CategoryItem
                    {
                        CategoryID = Convert.ToInt32(r[UiStrings.CategoryIdColumn()]),
                        CategoryName = Convert.ToString(r[UiStrings.CategoryNameColumn()]),
                        IsChecked = false
                    };
                    var cb = new CheckBox
                    {
                        Content = item.CategoryName,
                        Tag = item,
                        FontFamily = FormKit.UiFont(),
                        Margin = new Thickness(4, 2, 4, 2)
                    };
                    // The handlers copy the box state into the tagged CategoryItem, and SavePlan
                    // reads IsChecked from the item, not from the box.
                    cb.Checked += (sender, e) => { ((CategoryItem)((CheckBox)sender).Tag).IsChecked = true; };
                    cb.Unchecked += (sender, e) => { ((CategoryItem)((CheckBox)sender).Tag).IsChecked = false; };
                    _lstCategories.Items.Add(cb);
                }
            }
            catch (Exception exStores)
            {
                // Logged with no entity id, since the failure is not tied to one plan.
                MelroliaErrorHandling.TryLogException(exStores, MelroliaErrorCategory.Business, UiStrings.LoadStoresFlow(), UiStrings.DiscountPlansScreen(), null, UiStrings.LoadStoresLog(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(UiStrings.LoadStoresError(), false);
            }
        }

        /// <summary>
        /// Reloads all plans, adds string columns for display and fills them row by row. It then
        /// applies the current search and status filter, which rebinds the grid.
        /// </summary>
        private void LoadPlans()
        {
            try
            {
                _plans = new DatabaseAccess().GetData(UiStrings.PlansQuery(), null);
                // Seven string columns hold display text computed in the loop below from the raw
                // query columns.
                _plans.Columns.Add(UiStrings.TypeTextColumn(), typeof(string));
                _plans.Columns.Add(UiStrings.ValueSummaryColumn(), typeof(string));
                _plans.Columns.Add(UiStrings.FromTextColumn(), typeof(string));
                _plans.Columns.Add(UiStrings.ToTextColumn(), typeof(string));
                _plans.Columns.Add(UiStrings.StoreTextColumn(), typeof(string));
                _plans.Columns.Add(UiStrings.CategoriesTextColumn(), typeof(string));
                _plans.Columns.Add(UiStrings.StatusTextColumn(), typeof(string));
                foreach (DataRow r in _plans.Rows)
                {
                    // The type is matched case-insensitively, and any value other than the
                    // percentage code is displayed as buy X get Y.
                    bool percentage = string.Equals(
                        Convert.ToString(r[UiStrings.DiscountTypeColumn()]), UiStrings.Percentage(),
                        StringComparison.OrdinalIgnoreCase);
                    r[UiStrings.TypeTextColumn()] = percentage
                      ? UiStrings.PercentageTypeName()
                      : UiStrings.BuyXGetYTypeName();
                    // Percentage plans show the percent plus a suffix. Other plans show the buy
                    // quantity, a separator, the free quantity and a suffix, each formatted with
                    // the same number format.
                    r[UiStrings.ValueSummaryColumn()] = percentage
                      ? Convert.ToDecimal(r[UiStrings.Percentage()]).ToString(UiStrings.NumberFormat()) + UiStrings.PercentSuffix()
                      : Convert.ToDecimal(r[UiStrings.BuyQtyColumn()]).ToString(UiStrings.NumberFormat()) + UiStrings.MeasureJoinSeparator()
                        + Convert.ToDecimal(r[UiStrings.FreeQtyColumn()]).ToString(UiStrings.NumberFormat()) + UiStrings.FreeSuffix();
                    r[UiStrings.FromTextColumn()] = Convert.ToDateTime(r[UiStrings.ValidFromColumn()]).ToString(UiStrings.DateFormat());
                    r[UiStrings.ToTextColumn()] = Convert.ToDateTime(r[UiStrings.ValidToColumn()]).ToString(UiStrings.DateFormat());
                    r[UiStrings.StoreTextColumn()] = Convert.ToString(r[UiStrings.StoreNameColumn()]);
                    string scope = Convert.ToString(r[UiStrings.ScopeColumn()]);
                    string categoryNames = Convert.ToString(r[UiStrings.CategoryNamesColumn()]);
                    // Include and exclude scopes show their prefix followed by the category names
                    // from the query. Any other scope text, including an empty one, shows the
                    // all-categories label.
                    r[UiStrings.CategoriesTextColumn()] = string.Equals(scope, UiStrings.IncludeScopeCode(), StringComparison.OrdinalIgnoreCase)
                      ? UiStrings.IncludedPrefix() + categoryNames
                      : string.Equals(scope, UiStrings.ExcludeScopeCode(), StringComparison.OrdinalIgnoreCase)
                        ? UiStrings.ExcludedPrefix() + categoryNames
                        : UiStrings.AllCategories();
                    string status = Convert.ToString(r[UiStrings.StatusColumn()]);
                    // Only the display text becomes Expired, for an approved plan whose valid-to
                    // date is before today. For example, a plan valid to yesterday shows Expired,
                    // while one valid to today still shows approved. The stored status column is
                    // left unchanged.
                    r[UiStrings.StatusTextColumn()] = (status == UiStrings.ApprovedStatus()
                        && Convert.ToDateTime(r[UiStrings.ValidToColumn()]).Date < DateTime.Today)
                      ? UiStrings.ExpiredStatus()
                      : status;
                }
                // Filtering after the loop keeps the user's search and status choice across
                // reloads.
                ApplyPlanFilter();
            }
            catch (Exception exPlans)
            {
                MelroliaErrorHandling.TryLogException(exPlans, MelroliaErrorCategory.Business, UiStrings.LoadPlansFlow(), UiStrings.DiscountPlansScreen(), null, UiStrings.LoadPlansLog(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(exPlans, UiStrings.LoadPlansError(), MelroliaErrorCategory.Business), false);
            }
        }

        /// <summary>
        /// Builds a row filter from the trimmed search text and the chosen status, joins the
        /// non-empty parts with the and separator, and applies it to the plan table. With no search
        /// text and the first status choice, the filter string is empty.
        /// </summary>
        private void ApplyPlanFilter()
        {
            if (_plans == null) { return; }
            // The search text is escaped by FormKit.EscapeLike before being embedded in the like
            // expression.
            string search = FormKit.EscapeLike((_txtSearch.Text ?? string.Empty).Trim());
            // Index -1 (no selection) is treated as all statuses.
            string status = _cboStatusFilter.SelectedIndex >= 0
              ? StatusFilters[_cboStatusFilter.SelectedIndex]
              : UiStrings.AllStatuses();
            var parts = new List<string>();
            if (search.Length > 0)
            {
                parts.Add(UiStrings.PlanNameLikePrefix() + search + UiStrings.LikeSuffix());
            }
            if (status != UiStrings.AllStatuses())
            {
                parts.Add(UiStrings.StatusEqualsPrefix() + status + UiStrings.QuoteSuffix());
            }
            // The filter is applied through FormKit.SafeRowFilter rather than by setting RowFilter
            // directly.
            FormKit.SafeRowFilter(_plans, string.Join(UiStrings.AndSeparator(), parts));
            // Rebinding on each pass keeps the grid on the current table's view after LoadPlans
            // replaces _plans.
            _grid.ItemsSource = _plans.DefaultView;
        }

        /// <summary>
        /// Clears the editor to new-plan defaults and resets the tracker. It does not ask about
        /// unsaved edits, so callers that need that check call ConfirmDiscard first, as the New
        /// button does.
        /// </summary>
        private void NewPlan()
        {
            _editingId = 0;
            _lblEditing.Text = UiStrings.NewDiscountPlan();
            _txtName.Text = string.Empty;
            _cboType.SelectedIndex = 0;
            _txtPercent.Text = string.Empty;
            _txtBuyQty.Text = string.Empty;
            _txtFreeQty.Text = string.Empty;
            _dpFrom.SelectedDate = DateTime.Today;
            _dpTo.SelectedDate = DateTime.Today.AddMonths(1);
            _cboStore.SelectedIndex = 0;
            _cboScope.SelectedIndex = 0;
            _txtNotes.Text = string.Empty;
            foreach (object item in _lstCategories.Items)
            {
                ((CheckBox)item).IsChecked = false;
            }
            ApplyTypeFieldVisibility();
            // Reset comes after every field and visibility is set, so the cleared form becomes the
            // clean baseline.
            _tracker.Reset();
        }

        /// <summary>
        /// Returns the row behind the grid selection, or shows a select-first toast and returns
        /// null. Every action that uses it stops on null.
        /// </summary>
        private DataRow SelectedPlanRow()
        {
            DataRowView view = _grid.SelectedItem as DataRowView;
            if (view == null)
            {
                _toast.Show(UiStrings.SelectPlanFirst(), false);
                return null;
            }
            return view.Row;
        }

        /// <summary>
        /// Copies the selected row into the editor, fetches the plan's category ids in a separate
        /// query to set the checkboxes, and resets the tracker. The dirty check runs only after a
        /// row is confirmed selected.
        /// </summary>
        private void OpenForEdit()
        {
            DataRow r = SelectedPlanRow();
            if (r == null) { return; }
            // A dirty form asks before Edit re-populates it.
            if (!_tracker.ConfirmDiscard(this)) { return; }
            _editingId = Convert.ToInt32(r[UiStrings.IdColumn()]);
            // The caption gets a has-transactions suffix when the row's usage count is positive,
            // matching the SavePlan rule that such plans only accept new notes.
            _lblEditing.Text = UiStrings.EditingPrefix() + Convert.ToString(r[UiStrings.PlanNameColumn()])
              + (Convert.ToInt32(r[UiStrings.UsageCountColumn()]) > 0 ? UiStrings.HasTransactionsSuffix() : string.Empty);
            _txtName.Text = Convert.ToString(r[UiStrings.PlanNameColumn()]);
            // The buy-X-get-Y code selects index 1 and anything else selects index 0, which
            // depends on TypeNames keeping that order. The selection handler then updates field
            // visibility.
            _cboType.SelectedIndex = string.Equals(Convert.ToString(r[UiStrings.DiscountTypeColumn()]), UiStrings.BuyXGetYCode(),
                StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // All three numeric fields are filled whatever the type, so switching the type combo
            // reveals the stored values of the hidden fields.
            _txtPercent.Text = Convert.ToDecimal(r[UiStrings.Percentage()]).ToString(UiStrings.EditNumberFormat());
            _txtBuyQty.Text = Convert.ToDecimal(r[UiStrings.BuyQtyColumn()]).ToString(UiStrings.EditNumberFormat());
            _txtFreeQty.Text = Convert.ToDecimal(r[UiStrings.FreeQtyColumn()]).ToString(UiStrings.EditNumberFormat());
            _dpFrom.SelectedDate = Convert.ToDateTime(r[UiStrings.ValidFromColumn()]);
            _dpTo.SelectedDate = Convert.ToDateTime(r[UiStrings.ValidToColumn()]);
            _txtNotes.Text = Convert.ToString(r[UiStrings.NotesColumn()]);
            // The store combo is set by searching _stores for the row's store id. Row i sits at
            // combo index i + 1, so a store found at row 2 selects index 3. An id of 0, or one
            // that is not found, leaves index 0.
            int storeId = Convert.ToInt32(r[UiStrings.StoreIdColumn()]);
            _cboStore.SelectedIndex = 0;
            if (storeId > 0 && _stores != null)
            {
                for (int i = 0; i < _stores.Rows.Count; i++)
                {
                    if (Convert.ToInt32(_stores.Rows[i][UiStrings.StoreIdColumn()]) == storeId)
                    {
                        _cboStore.SelectedIndex = i + 1;
                        break;
                    }
                }
            }
            string scope = Convert.ToString(r[UiStrings.ScopeColumn()]);
            // Include maps to index 1, exclude to 2 and anything else to 0, mirroring the
            // ScopeCodes order.
            _cboScope.SelectedIndex = string.Equals(scope, UiStrings.IncludeScopeCode(), StringComparison.OrdinalIgnoreCase) ? 1
              : (string.Equals(scope, UiStrings.ExcludeScopeCode(), StringComparison.OrdinalIgnoreCase) ? 2 : 0);

            // If the plan-category query fails, the set stays empty, the error is logged with the
            // plan id and shown, and the editor still opens with every category unchecked.
            var selected = new HashSet<int>();
            try
            {
                var db = new DatabaseAccess();
                foreach (DataRow d in db.GetData(UiStrings.PlanCategoriesQuery(),
                  new[] { new MySqlParameter(UiStrings.IdParam(), _editingId) }).Rows)
                {
                    selected.Add(Convert.ToInt32(d[UiStrings.CategoryIdColumn()]));
                }
            }
            catch (Exception exPlanCategories)
            {
                MelroliaErrorHandling.TryLogException(exPlanCategories, MelroliaErrorCategory.Business, UiStrings.LoadPlanCategoriesFlow(), UiStrings.DiscountPlansScreen(), null, UiStrings.LoadPlanCategoriesLog(), null, UiStrings.DiscountPlanEntity(), _editingId.ToString(), MelroliaErrorSeverity.Error);
                _toast.Show(UiStrings.LoadPlanCategoriesError(), false);
            }
            // Setting IsChecked on each box raises its Checked or Unchecked handler, which keeps
            // the tagged CategoryItem in step.
            foreach (object item in _lstCategories.Items)
            {
                var cb = (CheckBox)item;
                cb.IsChecked = selected.Contains(((CategoryItem)cb.Tag).CategoryID);
            }
            ApplyTypeFieldVisibility();
            // The tracker is reset after the checkboxes are set, so the loaded plan counts as
            // unchanged.
            _tracker.Reset();
        }

        /// <summary>
        /// Validates the editor, then either updates an existing plan or inserts a new one and
        /// writes its category rows. It then logs the action, resets the tracker and reloads the
        /// list. Any exception is logged with the plan id and shown as a friendly error.
        /// </summary>
        private void SavePlan()
        {
            try
            {
                string name = (_txtName.Text ?? string.Empty).Trim();
                if (name.Length == 0) { _toast.Show(UiStrings.EnterPlanName(), false); return; }
                string type = CurrentType();
                // Unparseable or empty numbers become 0, which then fails the range check for
                // whichever type is selected.
                decimal percentage = FormKit.ParseUserDecimal(_txtPercent.Text, 0m);
                decimal buyQty = FormKit.ParseUserDecimal(_txtBuyQty.Text, 0m);
                decimal freeQty = FormKit.ParseUserDecimal(_txtFreeQty.Text, 0m);
                string notes = (_txtNotes.Text ?? string.Empty).Trim();
                // The percentage must be above 0 and at most 100: 100 passes, while 0 and 100.5
                // fail.
                if (type == UiStrings.Percentage())
                {
                    if (percentage <= 0m || percentage > 100m)
                    { _toast.Show(UiStrings.PercentageRangeMessage(), false); return; }
                }
                // Buy X get Y needs both quantities above 0. The percentage value is not checked
                // for this type but is still saved.
                if (type == UiStrings.BuyXGetYCode())
                {
                    if (buyQty <= 0m || freeQty <= 0m)
                    { _toast.Show(UiStrings.BuyGetRequiredMessage(), false); return; }
                }
                DateTime? vf = _dpFrom.SelectedDate;
                DateTime? vt = _dpTo.SelectedDate;
                if (!vf.HasValue || !vt.HasValue)
                { _toast.Show(UiStrings.DatesRequiredMessage(), false); return; }
                // Only the dates are compared, so equal start and end days are accepted as a
                // one-day plan.
                if (vt.Value.Date < vf.Value.Date)
                { _toast.Show(UiStrings.ValidToBeforeFromMessage(), false); return; }
                string scope = CurrentScope();
                var selectedCats = _lstCategories.Items.Cast<CheckBox>()
                  .Select(cb => (CategoryItem)cb.Tag)
                  .Where(c => c.IsChecked)
                  .Select(c => c.CategoryID)
                  .ToList();
                // An include or exclude scope needs at least one checked category. With the all
                // scope, checked boxes are ignored by SaveCategories.
                if (scope != UiStrings.AllScopeCode() && selectedCats.Count == 0)
                { _toast.Show(UiStrings.SelectCategoryMessage(), false); return; }
                // Combo index n above 0 maps to _stores row n - 1. Index 0 (the all option) or an
                // out-of-range index leaves storeId at 0, which is saved as a database null.
                int storeId = 0;
                if (_cboStore.SelectedIndex > 0 && _stores != null && _cboStore.SelectedIndex - 1 < _stores.Rows.Count)
                {
                    storeId = Convert.ToInt32(_stores.Rows[_cboStore.SelectedIndex - 1][UiStrings.StoreIdColumn()]);
                }
                var db = new DatabaseAccess();
                // Captured before the insert branch overwrites _editingId, so the log entry can
                // still tell creation from update.
                bool isNew = _editingId <= 0;

                if (_editingId > 0)
                {
                    // The current usage count is queried fresh rather than read from the grid row,
                    // and a null result counts as 0.
                    var usageRow = db.ExecuteScalar(UiStrings.PlanUsageCountQuery(),
                        new[] { new MySqlParameter(UiStrings.IdParam(), _editingId) });
                    int usageCount = Convert.ToInt32(usageRow ?? 0);
                    if (usageCount > 0)
                    {
                        // A plan with recorded sales only takes new notes.
                        db.RunSql(UiStrings.UpdatePlanNotesQuery(), new[] { new MySqlParameter(UiStrings.NotesParam(), (notes.Length > 0 ? notes : (object)DBNull.Value)), new MySqlParameter(UiStrings.IdParam(), _editingId) });
                        _toast.Show(UiStrings.NotesUpdatedMessage(), true);
                        _tracker.Reset();
                        LoadPlans();
                        // Returning here skips the category rewrite and the action log entry that
                        // full saves write.
                        return;
                    }
                    // Every editable column is rewritten, with store 0 and empty notes sent as
                    // database nulls.
                    db.RunSql(UiStrings.UpdatePlanQuery(), new[] { new MySqlParameter(UiStrings.PlanNameParam(), name), new MySqlParameter(UiStrings.TypeParam(), type), new MySqlParameter(UiStrings.PercentParam(), percentage), new MySqlParameter(UiStrings.BuyQtyParam(), buyQty), new MySqlParameter(UiStrings.FreeQtyParam(), freeQty), new MySqlParameter(UiStrings.FromDateParam(), vf.Value.Date), new MySqlParameter(UiStrings.ValidToParam(), vt.Value.Date), new MySqlParameter(UiStrings.StoreIdParam(), storeId > 0 ? (object)storeId : DBNull.Value), new MySqlParameter(UiStrings.ScopeParam(), scope), new MySqlParameter(UiStrings.NotesParam(), notes.Length > 0 ? (object)notes : (object)DBNull.Value), new MySqlParameter(UiStrings.IdParam(), _editingId) });
                    // The category reset and re-insert run inside db.InTransaction. Deleting first
                    // means that switching to the all scope leaves the plan with no category rows.
                    db.InTransaction(delegate ()
                    {
                        db.RunSql(MessageTexts.DeletePlanCategoriesQuery(), new[] { new MySqlParameter(UiStrings.IdParam(), _editingId) });
                        SaveCategories(db, _editingId, scope, selectedCats);
                    });
                }
                else
                {
                    // The insert records the current user id, or a database null when it is 0 or
                    // less, and returns the new id.
                    long newId = db.ExecuteInsertGetId(UiStrings.InsertPlanQuery(), new[] {
                      new MySqlParameter(UiStrings.PlanNameParam(), name), new MySqlParameter(UiStrings.TypeParam(), type),
                      new MySqlParameter(UiStrings.PercentParam(), percentage), new MySqlParameter(UiStrings.BuyQtyParam(), buyQty),
                      new MySqlParameter(UiStrings.FreeQtyParam(), freeQty), new MySqlParameter(UiStrings.FromDateParam(), vf.Value.Date),
                      new MySqlParameter(UiStrings.ValidToParam(), vt.Value.Date),
                      new MySqlParameter(UiStrings.StoreIdParam(), storeId > 0 ? (object)storeId : DBNull.Value),
                      new MySqlParameter(UiStrings.ScopeParam(), scope),
                      new MySqlParameter(UiStrings.NotesParam(), notes.Length > 0 ? (object)notes : (object)DBNull.Value),
                      new MySqlParameter(UiStrings.UserIdParam(), global::App.AppSettings2.Default.CurrentUserID > 0 ? (object)global::App.AppSettings2.Default.CurrentUserID : DBNull.Value) });
                    // The new id replaces 0, so SaveCategories gets a real plan id and a following
                    // save on the same form updates instead of inserting again.
                    _editingId = (int)newId;
                    SaveCategories(db, _editingId, scope, selectedCats);
                }
                // The log text joins every saved value, with dates in the display format, and
                // records the plan id as the target.
                ClsMain.Instance.LogAction(isNew ? UiStrings.PlanCreatedAction() : UiStrings.PlanUpdatedAction(),
                  UiStrings.LogPlanPrefix() + name + UiStrings.LogTypeLabel() + type + UiStrings.LogPercentLabel() + percentage.ToString() +
                  UiStrings.LogBuyLabel() + buyQty.ToString() + UiStrings.LogGetLabel() + freeQty.ToString() + UiStrings.LogFromLabel() + vf.Value.ToString(UiStrings.DateFormat()) +
                  UiStrings.LogToLabel() + vt.Value.ToString(UiStrings.DateFormat()) + UiStrings.LogStoreLabel() + storeId.ToString() +
                  UiStrings.LogScopeLabel() + scope, SystemRecord.RecordLevel.Info, UiStrings.SavePlanLogDescription(), UiStrings.DiscountPlanRecord(), _editingId.ToString());
                _toast.Show(UiStrings.PlanSavedPrefix() + name + UiStrings.PlanSavedSuffix(), true);
                _tracker.Reset();
                // Reloading rebuilds the grid from the database. The editor keeps its content and
                // _editingId, so further saves go to the same plan.
                LoadPlans();
            }
            catch (Exception exSavePlan)
            {
                // The log carries _editingId, which is still 0 if an insert failed.
                MelroliaErrorHandling.TryLogException(exSavePlan, MelroliaErrorCategory.Business, UiStrings.SavePlanFlow(), UiStrings.DiscountPlansScreen(), null, UiStrings.SavePlanLog(), null, UiStrings.DiscountPlanEntityName(), _editingId.ToString(), MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(exSavePlan, UiStrings.SavePlanError(), MelroliaErrorCategory.Business), false);
            }
        }

        /// <summary>
        /// Inserts one plan-category row per selected id. It writes nothing for the all scope or
        /// for a plan id of 0 or less, and it does not remove existing rows, which is left to the
        /// caller.
        /// </summary>
        private static void SaveCategories(DatabaseAccess db, int planId, string scope, List<int> selected)
        {
            if (scope == UiStrings.AllScopeCode() || planId <= 0) { return; }
            foreach (int catId in selected)
            {
                db.RunSql(UiStrings.InsertPlanCategoryQuery(), new[] { new MySqlParameter(UiStrings.PlanIdParam(), planId), new MySqlParameter(UiStrings.CategoryIdParam(), catId) });
            }
        }

        /// <summary>
        /// Approves the selected plan after checking that it is not already approved, re-validating
        /// its stored values and obtaining a supervisor PIN. It then runs the approve query, logs a
        /// warning-level action and reloads.
        /// </summary>
        private void ApprovePlan()
        {
            DataRow r = SelectedPlanRow();
            if (r == null) { return; }
            // The check reads the stored status column, not the display text that LoadPlans
            // derives.
            if (Convert.ToString(r[UiStrings.StatusColumn()]) == UiStrings.ApprovedStatus())
            { _toast.Show(UiStrings.AlreadyApprovedMessage(), false); return; }
            string name = Convert.ToString(r[UiStrings.PlanNameColumn()]);
            // A Percentage plan outside 0-100% or a Buy X Get Y plan without
            // buy/free quantities cannot be approved.
            if (string.Equals(Convert.ToString(r[UiStrings.DiscountTypeColumn()]), UiStrings.Percentage(),
                StringComparison.OrdinalIgnoreCase))
            {
                // Uses the stored row values rather than the editor fields, so unsaved edits do
                // not affect approval.
                decimal pct = Convert.ToDecimal(r[UiStrings.Percentage()]);
                if (pct <= 0m || pct > 100m)
                { _toast.Show(UiStrings.ApprovePercentageMessage(), false); return; }
            }
            else
            {
                if (Convert.ToDecimal(r[UiStrings.BuyQtyColumn()]) <= 0m || Convert.ToDecimal(r[UiStrings.FreeQtyColumn()]) <= 0m)
                { _toast.Show(UiStrings.ApproveBuyGetMessage(), false); return; }
            }
            // Approval requires a supervisor PIN.
            if (!FrmSupervisorPin.Require(UiStrings.ApprovePinPrompt() + name + UiStrings.PinPromptSuffix(), _owner))
            { return; }
            // Kept as a string for the error log in case the query throws.
            string id = Convert.ToString(r[UiStrings.IdColumn()]);
            try
            {
                // The approving user id is sent, or a database null when no user id above 0 is
                // set.
                new DatabaseAccess().RunSql(UiStrings.ApprovePlanQuery(), new[] {
                new MySqlParameter(UiStrings.UserIdParam(), global::App.AppSettings2.Default.CurrentUserID > 0 ? (object)global::App.AppSettings2.Default.CurrentUserID : DBNull.Value), new MySqlParameter(UiStrings.IdParam(), Convert.ToInt32(r[UiStrings.IdColumn()])) });
                ClsMain.Instance.LogAction(UiStrings.PlanApprovedAction(), UiStrings.LogPlanPrefix() + name + UiStrings.LogIdLabel() + r[UiStrings.IdColumn()]?.ToString(),
                SystemRecord.RecordLevel.Warning, UiStrings.ApprovePlanLogDescription(), UiStrings.DiscountPlanRecord(), Convert.ToString(r[UiStrings.IdColumn()]));
                _toast.Show(UiStrings.PlanApprovedPrefix() + name + UiStrings.PlanApprovedSuffix(), true);
                LoadPlans();
            }
            catch (Exception exApprovePlan)
            {
                MelroliaErrorHandling.TryLogException(exApprovePlan, MelroliaErrorCategory.Business, UiStrings.ApprovePlanFlow(), UiStrings.DiscountPlansScreen(), null, UiStrings.ApprovePlanLog(), null, UiStrings.DiscountPlanEntityName(), id, MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(exApprovePlan, UiStrings.ApprovePlanError(), MelroliaErrorCategory.Business), false);
            }
        }

        /// <summary>
        /// Stops an approved plan after a supervisor PIN, then logs a warning-level action and
        /// reloads the list.
        /// </summary>
        private void StopPlan()
        {
            DataRow r = SelectedPlanRow();
            if (r == null) { return; }
            // The status is read from the stored column, so an approved plan that the grid shows
            // as Expired can still be stopped. Any other status is refused with a toast.
            if (Convert.ToString(r[UiStrings.StatusColumn()]) != UiStrings.ApprovedStatus())
            { _toast.Show(UiStrings.NotApprovedMessage(), false); return; }
            string name = Convert.ToString(r[UiStrings.PlanNameColumn()]);
            // Stopping an approved plan requires a supervisor PIN.
            if (!FrmSupervisorPin.Require(UiStrings.StopPinPrompt() + name + UiStrings.PinPromptSuffix(), _owner))
            { return; }
            string id = Convert.ToString(r[UiStrings.IdColumn()]);
            try
            {
                // Only the plan id is sent; unlike approval, no user id is passed.
                new DatabaseAccess().RunSql(UiStrings.StopPlanQuery(), new[] {
                new MySqlParameter(UiStrings.IdParam(), Convert.ToInt32(r[UiStrings.IdColumn()])) });
                ClsMain.Instance.LogAction(UiStrings.PlanStoppedAction(), UiStrings.LogPlanPrefix() + name + UiStrings.LogIdLabel() + r[UiStrings.IdColumn()]?.ToString(),
                SystemRecord.RecordLevel.Warning, UiStrings.StopPlanLogDescription(),
                UiStrings.DiscountPlanRecord(), Convert.ToString(r[UiStrings.IdColumn()]));
                _toast.Show(UiStrings.PlanStoppedPrefix() + name + UiStrings.PlanStoppedSuffix(), true);
                LoadPlans();
            }
            catch (Exception exStopPlan)
            {
                MelroliaErrorHandling.TryLogException(exStopPlan, MelroliaErrorCategory.Business, UiStrings.StopPlanFlow(), UiStrings.DiscountPlansScreen(), null, UiStrings.StopPlanLog(), null, UiStrings.DiscountPlanEntityName(), id, MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(exStopPlan, UiStrings.StopPlanError(), MelroliaErrorCategory.Business), false);
            }
        }

        /// <summary>
        /// Deletes a pending plan with no recorded usage after a yes/no confirmation on the owner
        /// form, then logs the action and reloads.
        /// </summary>
        private void DeletePlan()
        {
            DataRow r = SelectedPlanRow();
            if (r == null) { return; }
            string status = Convert.ToString(r[UiStrings.StatusColumn()]);
            string name = Convert.ToString(r[UiStrings.PlanNameColumn()]);
            // Any status other than pending, or a usage count above 0 in the loaded row, blocks
            // deletion.
            if (status != UiStrings.PendingStatus() || Convert.ToInt32(r[UiStrings.UsageCountColumn()]) > 0)
            { _toast.Show(UiStrings.CannotDeleteMessage(), false); return; }
            // Any answer other than Yes, including closing the box, cancels the delete.
            if (System.Windows.Forms.MessageBox.Show(_owner, UiStrings.DeleteConfirmPrefix() + name + UiStrings.DeleteConfirmSuffix(), UiStrings.DeleteConfirmTitle(),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { return; }
            string id = Convert.ToString(r[UiStrings.IdColumn()]);
            try
            {
                new DatabaseAccess().RunSql(UiStrings.DeletePlanQuery(), new[] { new MySqlParameter(UiStrings.IdParam(), Convert.ToInt32(r[UiStrings.IdColumn()])) });
                ClsMain.Instance.LogAction(UiStrings.PlanDeletedAction(), UiStrings.LogPlanPrefix() + name + UiStrings.LogIdLabel() + r[UiStrings.IdColumn()]?.ToString(),
                SystemRecord.RecordLevel.Info, UiStrings.DeletePlanLogDescription(),
                UiStrings.DiscountPlanRecord(), Convert.ToString(r[UiStrings.IdColumn()]));
                _toast.Show(UiStrings.PlanDeletedPrefix() + name + UiStrings.PlanDeletedSuffix(), true);
                // If the deleted plan is open in the editor, the editor is cleared to a new plan
                // without asking, so a later save cannot target the deleted id.
                if (_editingId == Convert.ToInt32(r[UiStrings.IdColumn()])) { NewPlan(); }
                LoadPlans();
            }
            catch (Exception exDeletePlan)
            {
                MelroliaErrorHandling.TryLogException(exDeletePlan, MelroliaErrorCategory.Business, UiStrings.DeletePlanFlow(), UiStrings.DiscountPlansScreen(), null, UiStrings.DeletePlanLog(), null, UiStrings.DiscountPlanEntityName(), id, MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(exDeletePlan, UiStrings.DeletePlanError(), MelroliaErrorCategory.Business), false);
            }
        }

        /// <summary>
        /// Runs the usage report for the chosen date range and store, adds display columns and sums
        /// the amount and use count across rows. It then fills the grid and the three summary
        /// values.
        /// </summary>
        private void LoadReport()
        {
            try
            {
                // A cleared start picker falls back to the first of the current month, and the
                // time part is dropped.
                DateTime fromDate = _dpRepFrom.SelectedDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                fromDate = fromDate.Date;
                // The end bound is the start of the day after the chosen end date. For example, an
                // end of the 15th gives the 16th at midnight, so times during the 15th fall before
                // it. A cleared picker uses today.
                DateTime toExclusive = (_dpRepTo.SelectedDate ?? DateTime.Today).Date.AddDays(1);
                int storeId = 0;
                if (_cboRepStore.SelectedIndex > 0 && _stores != null && _cboRepStore.SelectedIndex - 1 < _stores.Rows.Count)
                {
                    storeId = Convert.ToInt32(_stores.Rows[_cboRepStore.SelectedIndex - 1][UiStrings.StoreIdColumn()]);
                }
                // The store clause is placed between the query head and tail only when a store is
                // chosen, and the store parameter is added only then, so the clause and its
                // parameter stay together.
                string storeClause = storeId > 0 ? UiStrings.StoreFilterClause() : string.Empty;
                var parms = new List<MySqlParameter> { new MySqlParameter(UiStrings.FromDateParam(), fromDate), new MySqlParameter(UiStrings.ToDateParam(), toExclusive) };
                if (storeId > 0) { parms.Add(new MySqlParameter(UiStrings.StoreIdParam(), storeId)); }
                DataTable dt = new DatabaseAccess().GetData(UiStrings.ReportQueryHead() + storeClause + UiStrings.ReportQueryTail(),
                parms.ToArray());
                dt.Columns.Add(UiStrings.TypeTextColumn(), typeof(string));
                dt.Columns.Add(UiStrings.StatusTextColumn(), typeof(string));
                dt.Columns.Add(UiStrings.FirstUseTextColumn(), typeof(string));
                dt.Columns.Add(UiStrings.LastUseTextColumn(), typeof(string));
                decimal totalValue = 0m;
                int totalUse = 0;
                // Display text and totals are computed in one pass. The status text is copied
                // unchanged, without the Expired rule that LoadPlans applies.
                foreach (DataRow r in dt.Rows)
                {
                    r[UiStrings.TypeTextColumn()] = string.Equals(Convert.ToString(r[UiStrings.DiscountTypeColumn()]), UiStrings.Percentage(),
                      StringComparison.OrdinalIgnoreCase) ? UiStrings.PercentageTypeName() : UiStrings.BuyXGetYTypeName();
                    r[UiStrings.StatusTextColumn()] = Convert.ToString(r[UiStrings.StatusColumn()]);
                    // Plans with no first or last use in the data show an empty string instead of
                    // a date.
                    r[UiStrings.FirstUseTextColumn()] = r[UiStrings.FirstUseColumn()] != DBNull.Value
                      ? Convert.ToDateTime(r[UiStrings.FirstUseColumn()]).ToString(UiStrings.DateFormat()) : string.Empty;
                    r[UiStrings.LastUseTextColumn()] = r[UiStrings.LastUseColumn()] != DBNull.Value
                      ? Convert.ToDateTime(r[UiStrings.LastUseColumn()]).ToString(UiStrings.DateFormat()) : string.Empty;
                    // For example, rows with amounts 12.50 and 7.50 and use counts 3 and 2 give a
                    // total of 20.00 and 5 uses.
                    totalValue += Convert.ToDecimal(r[UiStrings.DiscountAmountColumn()]);
                    totalUse += Convert.ToInt32(r[UiStrings.UseCountColumn()]);
                }
                _gridReport.ItemsSource = dt.DefaultView;
                _valRepTotal.Text = totalValue.ToString(UiStrings.MoneyFormat());
                _valRepInvoices.Text = totalUse.ToString(UiStrings.IntegerFormat());
                // The plan count is simply the number of report rows returned.
                _valRepPlans.Text = dt.Rows.Count.ToString(UiStrings.IntegerFormat());
            }
            catch (Exception exRunReport)
            {
                MelroliaErrorHandling.TryLogException(exRunReport, MelroliaErrorCategory.Business, UiStrings.ReportFlow(), UiStrings.DiscountPlansScreen(), null, UiStrings.ReportLog(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(exRunReport, UiStrings.ReportError(), MelroliaErrorCategory.Business), false);
            }
        }

        // ---------------------------------------------------------------
        // Category list item (ListBox)
        // ---------------------------------------------------------------
        private sealed class CategoryItem
        {
            /// <summary>
            /// Id that OpenForEdit matches against the plan-category ids and that SavePlan collects
            /// for checked boxes.
            /// </summary>
            public int CategoryID { get; set; }
            public string CategoryName { get; set; }
            /// <summary>
            /// Mirrors the owning CheckBox state through its Checked and Unchecked handlers.
            /// </summary>
            public bool IsChecked { get; set; }
            /// <summary>
            /// Returns the name, so the item prints as its category wherever it is shown as text.
            /// </summary>
            public override string ToString() { return CategoryName; }
        }
    }
}
