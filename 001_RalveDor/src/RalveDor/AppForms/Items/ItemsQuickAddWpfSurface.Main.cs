/*
 * Holds the shared state of the quick add surface: permission flags, a staging DataTable of item
 * rows with per-row dirty and edited-column bookkeeping, barcode sets, picker option lists, and
 * the catalog snapshot and barcode allocator. The constructor copies the permissions and price
 * percents, creates the table's columns, builds and docks the panels, and wires the combo, button
 * and shortcut handlers. The host then calls InitializeSurface, which reloads profiles before
 * awaiting the catalog load. After that it reads Tracker, IsSavingOrImporting, UnsavedRowCount and
 * HasUnsavedEntry, which SyncTrackerState also combines to mark the tracker dirty or reset it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Items.QuickImport;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// The main piece of the quick add surface, written from the other pieces: the fields they share,
    /// the constructor that puts their panels together, and the members the host form calls.
    /// </summary>
    public sealed partial class ItemsQuickAddWpfSurface : UserControl
    {
        /// <summary>
        /// Fixed at construction. CanEditCost requires both _canViewCost and _canChangePrice, so a
        /// user who may change prices but not view cost cannot edit cost.
        /// </summary>
        private readonly bool _canAdd, _canEdit, _canChangePrice, _canViewCost;
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        private readonly MelroliaDirtyTracker _tracker = new MelroliaDirtyTracker();
        private readonly DataTable _rowsDt = new DataTable();
        /// <summary>
        /// Both collections are keyed by the DataRow instance, so a row's entries follow that
        /// object and not its values.
        /// </summary>
        private readonly HashSet<DataRow> _dirtyRows = new HashSet<DataRow>();
        private readonly Dictionary<DataRow, HashSet<string>> _editedColumns = new Dictionary<DataRow, HashSet<string>>();
        /// <summary>
        /// Ordinal ignore-case comparers make "ab12" and "AB12" count as the same barcode in either
        /// set.
        /// </summary>
        private readonly HashSet<string> _gridBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _typedBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private DataGrid _grid;
        private TextBlock _lblStatus, _lblBarcodeWatermark;
        private Border _entryPanel, _emptyState;
        private ComboBox _cboProfile, _cboCategory, _cboUnit, _cboStore, _cboType;
        private CheckBox _chkEntryPackaging, _chkAutoBarcode, _chkForceBarcode;
        private TextBox _txtName, _txtBarcode, _txtItemCode, _txtQty, _txtPurPrice, _txtSale1, _txtSale2, _txtSale3, _txtSale4, _txtColor, _txtSize, _txtNotes;
        private Button _btnSave, _btnDelete, _btnUpdateSelected, _btnSkipSelected, _btnAddRow, _btnImport, _btnTemplate,
            _btnRecipeTemplate, _btnBundleTemplate, _btnToggleEntry, _btnPercent, _btnFilterAll, _btnFilterReady, _btnFilterWarn, _btnFilterError;
        private DataGridComboBoxColumn _colCategory, _colUnit, _colItemType, _colStore;
        private List<AccountPickerOption> _categoryOptions = new List<AccountPickerOption>(), _unitOptions = new List<AccountPickerOption>(),
            _storeOptions = new List<AccountPickerOption>(), _itemTypeOptions = new List<AccountPickerOption>();

        private QuickItemCatalogSnapshot _snapshot;
        private BarcodeAllocator _allocator;
        private DataSet _pendingRecipeWorkbook, _pendingBundleWorkbook;
        private string _filter = string.Empty;
        private string _profileKey;
        private int _nextRowKey = 1;
        private decimal _percentSale1, _percentSale2, _percentSale3, _percentSale4;
        private bool _busy, _loading, _suppressRowEvents, _suppressPriceAutofill, _suppressProfileEvent, _evalScheduled;

        /// <summary>Raised after a save with the opening quantities of the saved rows.</summary>
        public event Action<List<OpeningQtyLine>> OpeningQuantitiesReady;

        public ItemsQuickAddWpfSurface(bool canAdd, bool canEdit, bool canChangePrice, bool canViewCost)
        {
            _canAdd = canAdd;
            _canEdit = canEdit;
            _canChangePrice = canChangePrice;
            _canViewCost = canViewCost;
            // The four percents are copied once here. A later change to the settings is not seen
            // by this instance unless the fields are reassigned.
            var settings = App.AppSettings2.Default;
            _percentSale1 = settings.PercentSale1;
            _percentSale2 = settings.PercentSale2;
            _percentSale3 = settings.PercentSale3;
            _percentSale4 = settings.PercentSale4;
            // Runs before any panel is built, so the table's columns already exist when grid and
            // row code first touch _rowsDt.
            CreateRowsTable();

            var defaults = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            defaults.Children.Add(FormKit.ComboField(Localization2.UiStrings.Bze(), out _cboProfile));
            defaults.Children.Add(FormKit.EditableTextComboField(Localization2.UiStrings.Bze(), out _cboCategory));
            defaults.Children.Add(FormKit.EditableTextComboField(Localization2.UiStrings.boR(), out _cboUnit));
            defaults.Children.Add(FormKit.EditableTextComboField(Localization2.UiStrings.hW(), out _cboStore));
            defaults.Children.Add(FormKit.ComboField(Localization2.UiStrings.aYc(), out _cboType));
            _chkAutoBarcode = FormKit.Check(Localization2.UiStrings.BarcodeCaption());
            _chkForceBarcode = FormKit.Check(Localization2.UiStrings.BarcodeCaption());
            _btnPercent = FormKit.OutlineActionButton(Localization2.UiStrings.FTK(), 120, false);
            defaults.Children.Add(_chkAutoBarcode);
            defaults.Children.Add(_chkForceBarcode);
            defaults.Children.Add(_btnPercent);
            // Shows each AccountPickerOption by its Name in the three editable combos.
            foreach (var combo in new[] { _cboCategory, _cboUnit, _cboStore })
                combo.DisplayMemberPath = nameof(AccountPickerOption.Name);
            _cboProfile.DisplayMemberPath = nameof(AccountPickerOption.Name);
            _cboType.DisplayMemberPath = nameof(AccountPickerOption.Name);
            // Each editable combo gets its own ComboKeyHandler. Enter with trimmed text that
            // differs from the selected option's name awaits the matching quick-add method, and a
            // failure is logged and shown under the given operation name.
            _cboCategory.PreviewKeyDown += new ComboKeyHandler { combo = _cboCategory, quickAdd = QuickAddCategoryAsync, operationName = Localization2.UiStrings.Bze(), owner = this }.OnComboKeyDown;
            _cboUnit.PreviewKeyDown += new ComboKeyHandler { combo = _cboUnit, quickAdd = QuickAddUnitAsync, operationName = Localization2.UiStrings.boR(), owner = this }.OnComboKeyDown;
            _cboStore.PreviewKeyDown += new ComboKeyHandler { combo = _cboStore, quickAdd = QuickAddStoreAsync, operationName = Localization2.UiStrings.hW(), owner = this }.OnComboKeyDown;
            _cboType.SelectionChanged += OnTypeSelectionChanged;
            _btnPercent.Click += OnRecalcPriceClick;
            _chkAutoBarcode.Checked += OnAutoBarcodeChecked;
            _chkAutoBarcode.Unchecked += OnAutoBarcodeUnchecked;

            _entryPanel = BuildEntryPanel();
            var root = new DockPanel { Margin = new Thickness(12) };
            // DockPanel stacks top-docked children in insertion order: defaults first, then the
            // toolbar, then the entry panel.
            foreach (var top in new FrameworkElement[] { defaults, BuildToolbar(), _entryPanel })
            {
                DockPanel.SetDock(top, Dock.Top);
                root.Children.Add(top);
            }
            var actionBar = BuildActionBar();
            // Bottom-docked children stack upward in insertion order, so the action bar sits at
            // the very bottom and the toast sits just above it.
            DockPanel.SetDock(actionBar, Dock.Bottom);
            root.Children.Add(actionBar);
            DockPanel.SetDock(_toast.Root, Dock.Bottom);
            root.Children.Add(_toast.Root);
            // The grid is added last and undocked, so with DockPanel's default LastChildFill it
            // takes all the remaining space. Adding any child after it would take that fill away
            // from the grid.
            root.Children.Add(BuildItemsGrid());
            Content = root;

            // Attached only after the whole tree is in root, so every panel built above is already
            // under it.
            _tracker.Attach(root);
            PreviewKeyDown += OnShortcutKeyDown;
            Loaded += OnSurfaceLoaded;
        }

        public MelroliaDirtyTracker Tracker => _tracker;

        public bool IsSavingOrImporting => _busy;

        /// <summary>
        /// A row counts as unsaved unless IsSaved holds boolean true. With three rows holding true,
        /// DBNull and false, the count is 2.
        /// </summary>
        public int UnsavedRowCount => EnumerateRows().Count(r => !(r[ImportColumns.IsSaved] is bool saved && saved));

        /// <summary>
        /// Boxes that are still null are skipped, and whitespace-only text counts as empty.
        /// </summary>
        public bool HasUnsavedEntry =>
            new[] { _txtName, _txtBarcode, _txtItemCode, _txtQty, _txtPurPrice, _txtSale1, _txtSale2, _txtSale3, _txtSale4, _txtColor, _txtSize, _txtNotes }
                .Any(box => box != null && !string.IsNullOrWhiteSpace(box.Text));

        /// <summary>Loads the profiles and the catalog once the host has shown the surface.</summary>
        public async void InitializeSurface()
        {
            ReloadProfiles();
            await LoadCatalogAsync();
        }

        private bool CanEditCost => _canViewCost && _canChangePrice;

        private QuickImportProfile ActiveProfile => QuickImportProfileService.ByKey(_profileKey);

        /// <summary>
        /// Each call returns a new enumerator that skips Deleted and Detached rows. It takes the
        /// Rows enumerator lazily, so rows added before the loop starts are included.
        /// </summary>
        private IEnumerable<DataRow> EnumerateRows() => new NonDeletedRowEnumerator(-2) { owner = this };

        /// <summary>
        /// Exact match against the error status token. A value that is not a string becomes null
        /// and is not blocking.
        /// </summary>
        private bool RowHasBlockingError(DataRow row) => row[ImportColumns.Status] as string == CellStatusHasErrors;

        private void SyncTrackerState()
        {
            // Any unsaved row or any entry text marks the tracker dirty; only when both are absent
            // is it reset.
            if (UnsavedRowCount > 0 || HasUnsavedEntry) _tracker.MarkDirty();
            else _tracker.Reset();
        }

        /// <summary>Drops the issue lines that name the given field.</summary>
        private static string FilterLinesByField(string issues, string field)
        {
            // Null issues return an empty string. A null or empty field returns the issues
            // unchanged.
            if (string.IsNullOrEmpty(issues) || string.IsNullOrEmpty(field)) return issues ?? string.Empty;
            // Drops any line containing the field text anywhere, ignoring case. For issues "Qty:
            // bad\nName: missing" and field "qty", the result is "Name: missing".
            var kept = issues.Split('\n').Where(line => line.IndexOf(field, StringComparison.OrdinalIgnoreCase) < 0);
            return string.Join("\n", kept);
        }

        /// <summary>Options by normalized name; the first option of a name wins.</summary>
        private static Dictionary<string, AccountPickerOption> MapOptionsByNormalizedName(List<AccountPickerOption> options)
        {
            var map = new Dictionary<string, AccountPickerOption>();
            // A null list is treated as empty and yields an empty map.
            foreach (var option in options ?? new List<AccountPickerOption>())
            {
                string key = BulkQuickItemSaveService.NormalizeName(option.Name);
                // Names that normalize to an empty key are left out of the map.
                if (key.Length > 0 && !map.ContainsKey(key)) map[key] = option;
            }
            return map;
        }

        private void CreateRowsTable()
        {
            // Keys and lookup ids are int, amounts decimal, flags bool, and every text column
            // string: 5, 6, 3 and 17 columns, 31 in all. UnsavedRowCount relies on IsSaved being
            // bool.
            foreach (var name in new[] { ImportColumns.Key, ImportColumns.Category, ImportColumns.Unit, ImportColumns.Store, ImportColumns.ItemType })
                _rowsDt.Columns.Add(name, typeof(int));
            foreach (var name in new[] { ImportColumns.Qty, ImportColumns.PurchasePrice, ImportColumns.SalePrice1, ImportColumns.SalePrice2, ImportColumns.SalePrice3, ImportColumns.SalePrice4 })
                _rowsDt.Columns.Add(name, typeof(decimal));
            foreach (var name in new[] { ImportColumns.IsSaved, ImportColumns.CanEdit, ImportColumns.BarcodeGenerated })
                _rowsDt.Columns.Add(name, typeof(bool));
            foreach (var name in new[] { ImportColumns.Status, ImportColumns.Issues, ImportColumns.ItemName, ImportColumns.Barcode, ImportColumns.ResolvedBarcode, ImportColumns.ItemCode, ImportColumns.ItemCodeInternal, ImportColumns.CategoryName,
                ImportColumns.UnitName, ImportColumns.StoreName, ImportColumns.ItemTypeName, ImportColumns.ItemTypeLog, ImportColumns.Color, ImportColumns.Size, ImportColumns.Notes, ImportColumns.MatchedNames, ImportColumns.SaveError })
                _rowsDt.Columns.Add(name, typeof(string));
        }

        // Status tokens: the same keys the filter buttons and the row triggers compare against.
        private static string CellStatusReady => Localization2.UiStrings.cIc();
        /// <summary>
        /// Tokens are localized strings compared by exact value. RowHasBlockingError and the filter
        /// expressions both use them, so all of them change together.
        /// </summary>
        private static string CellStatusWarnings => Localization2.UiStrings.DAW();
        private static string CellStatusHasErrors => Localization2.UiStrings.DPy();
        private static string CellStatusFoundNotUpdated => Localization2.UiStrings.fiF();

        /// <summary>Row filters that show one status.</summary>
        private static class ImportStatusColumn
        {
            public static string Ready => Of(CellStatusReady);
            public static string Warnings => Of(CellStatusWarnings);
            public static string Errors => Of(CellStatusHasErrors);
            /// <summary>
            /// Builds a DataView RowFilter expression with the column in brackets and each quote in
            /// the value doubled. A status O'K becomes [column] = 'O''K', so a quote cannot end the
            /// literal early.
            /// </summary>
            private static string Of(string status) => "[" + ImportColumns.Status + "] = '" + status.Replace("'", "''") + "'";
        }

        // Texts of this surface, named by the callers; no text table was shipped, so each returns its name.
        private static string MessageCancel => nameof(MessageCancel);
        private static string SavedTemplateLockRule => nameof(SavedTemplateLockRule);
        private static string SelectionRequired => nameof(SelectionRequired);
        private static string SelectionRequiredForDelete => nameof(SelectionRequiredForDelete);
        private static string RequireAddForStaging => nameof(RequireAddForStaging);
        private static string NameRequired => nameof(NameRequired);
        private static string InvalidNumberMessage => nameof(InvalidNumberMessage);
        private static string ChangePriceRequired => nameof(ChangePriceRequired);
        private static string CannotEditMessage => nameof(CannotEditMessage);
        private static string ExportFailedPrefix => nameof(ExportFailedPrefix);
        private static string ExcelFilter => nameof(ExcelFilter);
        private static string DefaultNewItemCode => nameof(DefaultNewItemCode);
        private static string PackagingMarker => nameof(PackagingMarker);
        private static string PackagingNoteSuffix => nameof(PackagingNoteSuffix);
        private static string QtyLabel => nameof(QtyLabel);
        private static string PurchasePriceLabel => nameof(PurchasePriceLabel);
        private static string Sale1Label => nameof(Sale1Label);
        private static string Sale2Label => nameof(Sale2Label);
        private static string Sale3Label => nameof(Sale3Label);
        private static string Sale4Label => nameof(Sale4Label);
    }
}
