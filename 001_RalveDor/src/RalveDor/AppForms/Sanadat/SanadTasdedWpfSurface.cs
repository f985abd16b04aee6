/*
 * Builds a right-to-left WPF surface that settles one account's open invoices in a single collect
 * or pay voucher, in the base currency or in a chosen foreign currency. The constructor only
 * builds controls. OnLoaded fills lookups, turns the supplied invoice list into a DataTable, sets
 * header defaults and totals, and runs an edit load if one was queued. Currency, rate, date,
 * discount, advance and grid edits all lead to RefreshRateAndTotals or RecalcTotals, which
 * rebalance each invoice's pay-now amount and rewrite the totals and notes. Save validates the
 * screen, builds a voucher with one detail line, and posts the voucher, its ledger and its FX
 * entries in one transaction, retrying once after a supervisor PIN.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppClasses.Sharing;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using App;

namespace RalveDor.AppForms.Sanadat
{
    public sealed class SanadTasdedWpfSurface : UserControl
    {
        private const string ThisForm = "FrmSanadTasdedInvoices";
        /// <summary>
        /// Party account for the voucher. It starts as the constructor argument, an edit load
        /// replaces it with the account on the stored detail line, and ResetSurfaceStateForNextEdit
        /// puts the opening value back.
        /// </summary>
        private int _accId;
        private string _accName;
        /// <summary>
        /// The opening account is kept separately so every reset before an edit load can restore
        /// the account the surface was opened for, even after a previous edit load switched to
        /// another account.
        /// </summary>
        private readonly int _openingAccId;
        private readonly string _openingAccName;
        /// <summary>
        /// Seed list from the caller. It is never null, and PopulateGridFromScreenData copies it
        /// into _dtInvoices once; later edits work on the table, not on this list.
        /// </summary>
        private readonly List<InvoiceTasdedInfo> _invoices;
        /// <summary>
        /// Replaced inside the posting transaction with the accounts touched by the new entries,
        /// and cleared by each reset. The public LastPostedAccountIds property exposes it.
        /// </summary>
        private List<int> _lastPostedAccountIds = new List<int>();
        /// <summary>
        /// Backing table of the grid. On first load it is built from _invoices; an edit load
        /// replaces it with rows read by LoadInvoicesForSanad. Each pay-now value lives in a column
        /// of this table.
        /// </summary>
        private DataTable _dtInvoices;
        private DataTable _dtCurrencies;
        private readonly MultiCurrencyUiService _currencyUi;
        private readonly InvoiceSettlementFxService _fxService;
        /// <summary>
        /// Owns its own DatabaseAccess, separate from the one shared by _currencyUi and _fxService,
        /// and answers whether multi-currency entry is switched on for the system.
        /// </summary>
        private readonly DocumentCurrencyPermissionService _currencyPerms =
            new DocumentCurrencyPermissionService(new DatabaseAccess());

        private int _baseCurrencyId;
        /// <summary>
        /// Currency shared by all invoices, as reported by GetCommonInvoiceCurrencyId.
        /// LoadHeaderCurrencyDefaults selects it in preference to the base currency. It is
        /// recomputed each time the table is enriched again.
        /// </summary>
        private int _commonInvoiceCurrencyId;
        private string _commonInvoiceCurrencyCode = string.Empty;
        private bool _isEditMode;
        private bool _isEditPeriodLocked;
        private string _editPeriodLockMessage = string.Empty;
        /// <summary>
        /// _editShId is the voucher being edited. _pendingEditShId holds an id requested by
        /// InitEditFromOutside before lookups were loaded, and OnLoadedBody consumes it once.
        /// </summary>
        private int _editShId;
        private int _pendingEditShId;
        private bool _lookupsLoaded;
        private long _editingShRef;
        /// <summary>
        /// Ledger head of the realized-FX entry from the last posting. An edit load reads it from
        /// the invoice rows, a save replaces it with the new FX entry id, and an edit save adds it
        /// to the heads that are purged.
        /// </summary>
        private int _editingFxRegHeadId;
        /// <summary>
        /// Snapshot of the settlement currency and rate, taken at the end of RefreshRateAndTotals
        /// and in ApplyTypedRate. OnCurrencyChanged reads it as the "from" side when converting
        /// amounts to the newly chosen currency.
        /// </summary>
        private int _lastSettlementCurrencyId;
        private decimal _lastSettlementRate;
        /// <summary>
        /// Currency and rate stored on the voucher being edited. ResolveCurrentRate returns them
        /// only while _preferLoadedSettlementRate is true, which lasts for a single refresh during
        /// the edit load.
        /// </summary>
        private int _loadedSettlementCurrencyId;
        private decimal _loadedSettlementRate;
        private bool _preferLoadedSettlementRate;
        /// <summary>
        /// Rate provenance that Save copies onto the voucher. ResolveCurrentRate sets it from a
        /// successful lookup or clears it, ApplyTypedRate marks a typed rate as explicit, and the
        /// failure flag chooses which warning RequireValidRate shows.
        /// </summary>
        private long? _settlementExchangeRateID;
        private string _settlementRateSource = frmSanadTasded.csRateSourceDaqiq;
        private bool _settlementRateLookupFailed;
        /// <summary>
        /// Base-currency pay-now amounts from SeedPayNowBC, keyed by invoice id. They stay in base
        /// currency and are converted on each rebalance, and an invoice's seed is dropped once the
        /// user types its amount.
        /// </summary>
        private readonly Dictionary<int, decimal> _payNowSeedBC = new Dictionary<int, decimal>();
        /// <summary>
        /// Pay-now amounts the user typed, keyed by invoice id and held in the current settlement
        /// currency. They take precedence over seeds and full remainders, and
        /// RecalcPayNowForCurrencySwitch converts them when the currency changes.
        /// </summary>
        private readonly Dictionary<int, decimal> _payNowOverrides = new Dictionary<int, decimal>();
        private readonly DaqiqDirtyTracker _tracker =
            new DaqiqDirtyTracker(frmSanadTasded.csEditingFlagName);
        /// <summary>
        /// Blocks a second Save while one is running, for example F3 pressed while the save
        /// button's click is still being handled.
        /// </summary>
        private bool _isSavingSettlement;
        /// <summary>
        /// Set around programmatic writes to the header controls. Only OnCurrencyChanged and
        /// OnRateChanged check it. The discount, advance and checkbox handlers still recalculate
        /// totals when their controls are written.
        /// </summary>
        private bool _suppressUiEvents;
        private PermissionRecord _pr;

        public event Action SavedOk;
        public event Action CancelRequested;
        /// <summary>
        /// Becomes true only after a committed posting and is never reset, so TrySaveFromCloseGuard
        /// also reports true after any earlier successful save on this surface.
        /// </summary>
        public bool WasSaved { get; private set; }
        public IReadOnlyList<int> LastPostedAccountIds => _lastPostedAccountIds;
        public DaqiqDirtyTracker Tracker => _tracker;

        /// <summary>
        /// Created lazily on first use. OnLoadedBody assigns it again so the permissions used for
        /// the rest of the session are the ones read when the screen opens.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(frmSanadTasded.csEntrySource));

        #region controls
        /// <summary>
        /// _shTypeLocked becomes true when every typed invoice row falls on one side, which keeps
        /// the voucher type combo disabled in LoadDefaultHeader and ApplyActionState.
        /// </summary>
        TextBox _txtSanadCode; DatePicker _dpDate; ComboBox _cboShType; bool _shTypeLocked;
        ComboBox _cboCashBox; ComboBox _cboCurrency; FrameworkElement _fldCurrency; TextBox _txtRate;
        TextBox _txtAccName;
        TextBox _txtTotalRemaining, _txtDiscount;
        CheckBox _chkDiscountTotal;
        TextBox _txtNetAfterDiscount;
        TextBox _txtAdvanceExcess;
        TextBox _txtNotes;
        DataGrid _grid;
        Button _btnSave, _btnWhatsApp, _btnClose;
        TextBlock _lblStatus;
        #endregion

        /// <summary>
        /// Null account names become empty and a null invoice list becomes empty, so later code
        /// needs no null checks. One DatabaseAccess is shared by the currency UI and FX services.
        /// All data loading waits for the Loaded event.
        /// </summary>
        public SanadTasdedWpfSurface(int accId, string accName, List<InvoiceTasdedInfo> invoices)
        {
            _accId = accId;
            _accName = accName ?? string.Empty;
            _openingAccId = accId;
            _openingAccName = _accName;
            _invoices = invoices ?? new List<InvoiceTasdedInfo>();
            var cls = new DatabaseAccess();
            _currencyUi = new MultiCurrencyUiService(cls);
            _fxService = new InvoiceSettlementFxService(cls);
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            Build();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Lays out a host grid of two columns. The first holds the header form at a fixed width of
        /// 640 and the second holds the invoice grid. Because FlowDirection is right-to-left, the
        /// first column is drawn on the right.
        /// </summary>
        private void Build()
        {
            var host = new Grid { Margin = new Thickness(10) };
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(640) });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var form = new StackPanel { Margin = new Thickness(0, 0, 0, 0) };
            form.Children.Add(FormKit.SectionTitle(frmSanadTasded.cs_SanadHeaderCaption));

            var grid = new UniformGrid { Columns = 2 };
            grid.Children.Add(FormKit.Field(frmSanadTasded.cs_Sh_CodeCaption, out _txtSanadCode));
            _txtSanadCode.IsReadOnly = true;
            _txtSanadCode.Background = FormKit.ReadOnlyFieldBrush();
            grid.Children.Add(FormKit.DateField(frmSanadTasded.cs_DateCaption, out _dpDate));
            // Date, currency and rate changes are wired before any value is set. Later
            // programmatic writes therefore rely on _suppressUiEvents or on the handlers running
            // harmlessly.
            _dpDate.SelectedDateChanged += OnDateChanged;
            grid.Children.Add(FormKit.ComboField(frmSanadTasded.cs_Sh_TypeCaption, out _cboShType));
            grid.Children.Add(FormKit.ComboField(frmSanadTasded.cs_CashBoxCaption, out _cboCashBox));
            _fldCurrency = FormKit.ComboField(frmSanadTasded.cs_CurrencyCaption, out _cboCurrency);
            grid.Children.Add(_fldCurrency);
            _cboCurrency.SelectionChanged += OnCurrencyChanged;
            grid.Children.Add(FormKit.NumberField(frmSanadTasded.cs_RateCaption, out _txtRate));
            _txtRate.TextChanged += OnRateChanged;
            grid.Children.Add(FormKit.Field(frmSanadTasded.cs_AccNameCaption, out _txtAccName));
            _txtAccName.IsReadOnly = true;
            _txtAccName.Background = FormKit.ReadOnlyFieldBrush();
            grid.Children.Add(FormKit.NumberField(frmSanadTasded.cs_TotalRemainingCaption, out _txtTotalRemaining));
            _txtTotalRemaining.IsReadOnly = true; _txtTotalRemaining.Background = FormKit.ReadOnlyFieldBrush();
            grid.Children.Add(FormKit.NumberField(Localization2.UiStrings.ItemNameHeader(), out _txtDiscount));
            _txtDiscount.TextChanged += OnDiscountChanged;
            _chkDiscountTotal = FormKit.Check(frmSanadTasded.cs_DiscountTotalCaption);
            _chkDiscountTotal.Margin = new Thickness(2, 6, 2, 0);
            // Checked means the discount is one amount for the whole voucher. Unchecked,
            // RecalcTotals multiplies it by the number of live invoice rows.
            _chkDiscountTotal.IsChecked = true;
            _chkDiscountTotal.Checked += OnShellHeaderChanged;
            _chkDiscountTotal.Unchecked += OnShellHeaderChanged;
            grid.Children.Add(_chkDiscountTotal);
            grid.Children.Add(FormKit.NumberField(frmSanadTasded.cs_NetAfterDiscountCaption, out _txtNetAfterDiscount));
            _txtNetAfterDiscount.IsReadOnly = true;
            _txtNetAfterDiscount.Background = FormKit.ReadOnlyFieldBrush();
            grid.Children.Add(FormKit.NumberField(frmSanadTasded.cs_AdvanceExcessCaption, out _txtAdvanceExcess));
            _txtAdvanceExcess.Text = frmSanadTasded.csDefaultZero;
            _txtAdvanceExcess.ToolTip = frmSanadTasded.cs_AdvanceExcessHint;
            _txtAdvanceExcess.TextChanged += OnAdvanceHeaderChanged;
            // Runs after every field has been added, so each child of the two-column header grid
            // gets the same horizontal spacing.
            foreach (var child in grid.Children)
                if (child is FrameworkElement fe) fe.Margin = new Thickness(4, 0, 4, 0);
            form.Children.Add(grid);

            form.Children.Add(FormKit.MultiField(frmSanadTasded.cs_NotesCaption, out _txtNotes, 74));
            _lblStatus = new TextBlock
            {
                FontSize = 11.5,
                Foreground = FormKit.MutedBrush(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 2, 0),
                Text = DaqiqBusinessTypeService.IsInstallmentsVisible()
                    ? frmSanadTasded.cs_SettlementReadyStatus
                    : frmSanadTasded.csReadyNoInstallmentsStatus
            };
            form.Children.Add(_lblStatus);

            var actions = new UniformGrid { Columns = 3, Margin = new Thickness(0, 12, 0, 0) };
            _btnSave = FormKit.ActionButton(frmSanadTasded.cstxt_SaveButton, FormKit.PrimaryBrush(), Brushes.White, 0);
            _btnSave.Margin = new Thickness(4, 0, 4, 0);
            _btnSave.HorizontalAlignment = HorizontalAlignment.Stretch;
            _btnSave.Click += (_, __) => Save();
            actions.Children.Add(_btnSave);
            _btnWhatsApp = FormKit.ActionButton(frmSanadTasded.cs_BtnWhatsAppCaption, FormKit.SuccessBrush(), Brushes.White, 0);
            _btnWhatsApp.Margin = new Thickness(4, 0, 4, 0);
            _btnWhatsApp.HorizontalAlignment = HorizontalAlignment.Stretch;
            _btnWhatsApp.ToolTip = frmSanadTasded.cs_WhatsAppTooltip;
            _btnWhatsApp.Click += (_, __) => SendWhatsApp();
            actions.Children.Add(_btnWhatsApp);
            _btnClose = FormKit.OutlineActionButton(frmSanadTasded.Edit_Exit, 0, false);
            _btnClose.Margin = new Thickness(4, 0, 4, 0);
            _btnClose.HorizontalAlignment = HorizontalAlignment.Stretch;
            _btnClose.Click += (_, __) => CancelRequested?.Invoke();
            actions.Children.Add(_btnClose);
            form.Children.Add(actions);

            // The form scrolls by panning, with a hidden vertical scrollbar and no horizontal
            // scrolling. CanContentScroll is false, so scrolling is smooth by pixel rather than by
            // item.
            var formShell = FormKit.Card(new Thickness(14), 14, new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                PanningMode = PanningMode.VerticalOnly,
                CanContentScroll = false,
                Content = form
            });
            Grid.SetColumn(formShell, 0);
            host.Children.Add(formShell);

            _grid = FormKit.MakeGrid();
            // The grid starts read-only and ApplyActionState unlocks it. CellEditEnding is how
            // typed pay-now amounts reach _payNowOverrides.
            _grid.IsReadOnly = true;
            _grid.CellEditEnding += OnGridCellEditEnding;
            var gridShell = FormKit.Card(new Thickness(10), 14, _grid);
            gridShell.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(gridShell, 1);
            host.Children.Add(gridShell);

            Content = host;
        }

        private void FillLookups()
        {
            // Offers two voucher types, ID 2 and ID 1, and selects 2 by default. LoadDefaultHeader
            // and the edit load then set the actual value.
            _cboShType.ItemsSource = new List<ShTypeItem>
            {
                new ShTypeItem { ID = 2, Name = frmSanadTasded.cs_TypeCollect },
                new ShTypeItem { ID = 1, Name = frmSanadTasded.cs_TypePay }
            };
            _cboShType.DisplayMemberPath = frmSanadTasded.csb_DisplayMemberName;
            _cboShType.SelectedValuePath = frmSanadTasded.csSh_TypeColumn;
            _cboShType.SelectedValue = 2;

            var acc = new Account();
            // Cash boxes are fetched only when the connection check passes. Otherwise the
            // null-conditional leaves the combo without items, and Save later stops on its
            // null-selection check.
            if (acc.xClsDb.CheckConn()) acc.Data_Get_LkpAcc_CashBox(true);
            _cboCashBox.ItemsSource = acc.Dt_Get_LkpCashBox?.DefaultView;
            _cboCashBox.DisplayMemberPath = frmSanadTasded.csAccName;
            _cboCashBox.SelectedValuePath = frmSanadTasded.csAccID;
            _cboCashBox.IsTextSearchEnabled = true;
        }

        private void LoadHeaderData()
        {
            // When the currency feature is unavailable or multi-currency is off, the currency
            // field is hidden. GetSelectedCurrencyId then always returns the base currency, so
            // every rate resolves to 1.
            if (!_currencyUi.IsCurrencyFeatureAvailable() || !_currencyPerms.IsSystemMultiCurrencyEnabled())
            {
                _fldCurrency.Visibility = Visibility.Collapsed;
                _baseCurrencyId = _fxService.ResolveBaseCurrencyId();
                SetRateSilently(decimal.One); return;
            }
            _dtCurrencies = _currencyUi.GetCurrencies(true);
            _baseCurrencyId = _currencyUi.GetBaseCurrencyId();
            // Falls back to the FX service when the currency UI reports no base currency, so
            // _baseCurrencyId is set before PopulateGridFromScreenData uses it as the base
            // currency for each row.
            if (_baseCurrencyId <= 0) _baseCurrencyId = _fxService.ResolveBaseCurrencyId();
            _suppressUiEvents = true;
            try
            {
                _cboCurrency.ItemsSource = _dtCurrencies?.DefaultView;
                // Shows the CurName column when the currencies table has one, and CurNameAr
                // otherwise.
                _cboCurrency.DisplayMemberPath = _dtCurrencies != null && _dtCurrencies.Columns.Contains("CurName") ? "CurName" : "CurNameAr";
                _cboCurrency.SelectedValuePath = frmSanadTasded.csCurrencyIdColumn;
            }
            finally { _suppressUiEvents = false; }
            SetRateSilently(decimal.One);
        }

        /// <summary>يبني جدول الفواتير من بيانات الشاشة ثم يكملها بمعادلات العملة.</summary>
        private void PopulateGridFromScreenData()
        {
            _dtInvoices = new DataTable();
            _dtInvoices.Columns.Add(frmSanadTasded.cs_InvoiceIdColumn, typeof(int));
            _dtInvoices.Columns.Add(frmSanadTasded.csInvoiceRefColumn, typeof(long));
            _dtInvoices.Columns.Add(frmSanadTasded.cs_Code, typeof(string));
            _dtInvoices.Columns.Add(frmSanadTasded.csDateColumn, typeof(DateTime));
            _dtInvoices.Columns.Add(frmSanadTasded.cs_Remaining_Col, typeof(decimal));
            _dtInvoices.Columns.Add(frmSanadTasded.csRemainingFC, typeof(decimal));
            _dtInvoices.Columns.Add(frmSanadTasded.csRemainingBC, typeof(decimal));
            _dtInvoices.Columns.Add(frmSanadTasded.csInvoiceRemainingFC, typeof(decimal));
            _dtInvoices.Columns.Add(frmSanadTasded.csInvoiceCurrencyID, typeof(int));
            _dtInvoices.Columns.Add(frmSanadTasded.csBaseCurrencyID, typeof(int));
            _dtInvoices.Columns.Add(frmSanadTasded.csInvoiceRate, typeof(decimal));
            _dtInvoices.Columns.Add(frmSanadTasded.csInvoiceCurrencyCode, typeof(string));
            foreach (var inv in _invoices ?? Enumerable.Empty<InvoiceTasdedInfo>())
            {
                var r = _dtInvoices.NewRow();
                r[frmSanadTasded.cs_InvoiceIdColumn] = inv.InvoiceID;
                r[frmSanadTasded.csInvoiceRefColumn] = inv.InvoiceRef;
                r[frmSanadTasded.cs_Code] = inv.InvoiceCode ?? string.Empty;
                r[frmSanadTasded.csDateColumn] = inv.InvoiceDate ?? DateTime.Now;
                // The base-currency remainder uses RemainingBC when it is positive and falls back
                // to Rimining, so an invoice without a positive base figure still shows its plain
                // remainder.
                r[frmSanadTasded.cs_Remaining_Col] = inv.RemainingBC > decimal.Zero ? inv.RemainingBC : inv.Rimining;
                r[frmSanadTasded.csRemainingBC] = inv.RemainingBC > decimal.Zero ? inv.RemainingBC : inv.Rimining;
                // Missing foreign amounts, currency, and invoice rate are stored as DBNull instead
                // of zero, so the enrichment step can tell a missing value from a real zero.
                r[frmSanadTasded.csRemainingFC] = inv.RemainingFC > decimal.Zero ? inv.RemainingFC : (object)DBNull.Value;
                r[frmSanadTasded.csInvoiceRemainingFC] = inv.RemainingFC > decimal.Zero ? inv.RemainingFC : (object)DBNull.Value;
                r[frmSanadTasded.csInvoiceCurrencyID] = inv.InvoiceCurrencyID > 0 ? inv.InvoiceCurrencyID : (object)DBNull.Value;
                r[frmSanadTasded.csBaseCurrencyID] = inv.BaseCurrencyID > 0 ? inv.BaseCurrencyID : _baseCurrencyId;
                r[frmSanadTasded.csInvoiceRate] = inv.InvoiceRate > decimal.Zero ? inv.InvoiceRate : (object)DBNull.Value;
                r[frmSanadTasded.csInvoiceCurrencyCode] = inv.InvoiceCurrencyCode ?? string.Empty;
                _dtInvoices.Rows.Add(r);
            }
            _fxService.EnrichSettlementInvoices(_dtInvoices, SelectedDocumentDate());
            // After enrichment, the plain remaining column is overwritten from RemainingBC, with
            // DBNull read as 0. This keeps both columns in step with whatever enrichment computed.
            if (_dtInvoices.Columns.Contains(frmSanadTasded.csRemainingBC) && _dtInvoices.Columns.Contains(frmSanadTasded.cs_Remaining_Col))
            {
                foreach (DataRow r in _dtInvoices.Rows)
                    r[frmSanadTasded.cs_Remaining_Col] = r[frmSanadTasded.csRemainingBC] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(r[frmSanadTasded.csRemainingBC]);
            }
            // The common currency and code are taken after enrichment, because they are read from
            // the enriched rows.
            _commonInvoiceCurrencyId = _fxService.GetCommonInvoiceCurrencyId(_dtInvoices, _baseCurrencyId);
            _commonInvoiceCurrencyCode = _fxService.GetCommonInvoiceCurrencyCode(_dtInvoices);
            SetupGridColumns();
        }

        /// <summary>إعداد أعمدة شبكة الخصم مع تنسيق سعر الصرف وعملة التسديد.</summary>
        private void SetupGridColumns()
        {
            // Numbers the rows 1, 2, 3 in table order and skips deleted rows. The row-number
            // column is added on the first call, so later calls only renumber.
            if (_dtInvoices != null && !_dtInvoices.Columns.Contains(frmSanadTasded.ColNumberColumnName))
                _dtInvoices.Columns.Add(frmSanadTasded.ColNumberColumnName, typeof(int));

            if (_dtInvoices != null)
            {
                int seq = 1;
                foreach (DataRow r in _dtInvoices.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    r[frmSanadTasded.ColNumberColumnName] = seq++;
                }
            }

            // Columns are rebuilt on every call, because an edit load replaces _dtInvoices with a
            // table whose columns can differ.
            _grid.Columns.Clear();
            FormKit.AddColumn(_grid, frmSanadTasded.ColNumberColumnName, Localization2.UiStrings.NoHeader(), 42, null, false, false, false);
            FormKit.AddColumn(_grid, frmSanadTasded.cs_Code, frmSanadTasded.cs_Code_Col, 115, null, false, false, false);
            FormKit.AddColumn(_grid, frmSanadTasded.csDateColumn, frmSanadTasded.csDate_Col, 100, null, false, false, false).Binding.StringFormat = frmSanadTasded.csb_DatePattern;

            AddNumericColumn(frmSanadTasded.csInvoiceCurrencyCode, frmSanadTasded.csInvoiceCurrencyColumn, 90, null);
            AddNumericColumn(frmSanadTasded.csInvoiceRate, frmSanadTasded.csInvoiceRateColumn, 115, frmSanadTasded.csFormat_RateFmt);
            AddNumericColumn(frmSanadTasded.csInvoiceRemainingInInvoiceCurrency, frmSanadTasded.csInvoiceRemainingColumn, 115, frmSanadTasded.csFormat_RateFmt);
            AddNumericColumn(frmSanadTasded.csRemainingBC, frmSanadTasded.csRemainingBCColumn, 125, frmSanadTasded.csFormat_MoneyFmt);
            AddNumericColumn(frmSanadTasded.csInvoiceRemainingFC, frmSanadTasded.csInvoiceRemainingFCColumn, 125, frmSanadTasded.csFormat_MoneyFmt);

            // The pay-now column is created in the table if it is missing and is always added to
            // the grid, so RebalancePayNow and the cell-edit handler always have a column to write
            // to.
            if (_dtInvoices != null && !_dtInvoices.Columns.Contains(frmSanadTasded.csPayNowBCColumn))
                _dtInvoices.Columns.Add(frmSanadTasded.csPayNowBCColumn, typeof(decimal));
            FormKit.AddColumn(_grid, frmSanadTasded.csPayNowBCColumn, frmSanadTasded.csPayNowBCCaption, 120, frmSanadTasded.csFormat_MoneyFmt, true, true, false);

            _grid.ItemsSource = _dtInvoices?.DefaultView;
        }

        private void AddNumericColumn(string bindingPath, string caption, double width, string stringFormat)
        {
            // Skips any column the current table does not contain, so a table without an optional
            // currency column just shows fewer columns instead of failing on a bad binding.
            if (_dtInvoices == null || !_dtInvoices.Columns.Contains(bindingPath)) return;
            var col = FormKit.AddColumn(_grid, bindingPath, caption, width, null, stringFormat != null, false, false);
            if (stringFormat != null) col.Binding.StringFormat = stringFormat;
        }

        /// <summary>
        /// A new voucher takes the locked type when the invoices settle it and type 2 otherwise.
        /// GenerateNewSanadCode supplies the displayed code, the date comes from the fiscal-year
        /// context, and the cash box comes from app settings.
        /// </summary>
        private void LoadDefaultHeader()
        {
            string warning;
            int lockedTypeId = ResolveLockedTypeFromSelection(out warning);
            _shTypeLocked = lockedTypeId > 0;
            var sanad = new Sanad { ShType = lockedTypeId > 0 ? lockedTypeId : 2 };
            sanad.GenerateNewSanadCode();
            _suppressUiEvents = true;
            try
            {
                _txtSanadCode.Text = sanad.ShCode;
                _dpDate.SelectedDate = DaqiqFiscalYearContext.GetDefaultDocumentDate();
                _cboShType.SelectedValue = sanad.ShType;
                _cboShType.IsEnabled = !_shTypeLocked;
                _cboShType.ToolTip = _shTypeLocked ? frmSanadTasded.csLockedSettlementTypePrefix + SanadTypePolicy.GetTypeName(sanad.ShType) + frmSanadTasded.csLockedSettlementTypeSuffix : null;
                _cboCashBox.SelectedValue = AppSettings2.Default.AccCashBoxID;
                _txtAccName.Text = _accName;
                _txtDiscount.Text = frmSanadTasded.csDefaultZero;
                _chkDiscountTotal.IsChecked = true;
            }
            finally { _suppressUiEvents = false; }
            // Notes are built after suppression ends and after the account name and discount are
            // set, because BuildSettlementNotes reads those controls.
            _txtNotes.Text = BuildSettlementNotes();
            if (!string.IsNullOrEmpty(warning))
                DaqiqDialogs.Warn(this, frmSanadTasded.cs_Sh_TypeCaption, warning);
        }

        /// <summary>
        /// Scans the invoice-type column of the live rows. Types 1, 2 or 7 set hasSales and types
        /// 0, 3 or 6 set hasPurchases. For example, rows of types 1 and 7 return 2, and rows of
        /// types 1 and 3 return 0 with a warning. Other values, DBNull, or a missing column
        /// contribute nothing.
        /// </summary>
        private int ResolveLockedTypeFromSelection(out string warningMessage)
        {
            warningMessage = null;
            if (_dtInvoices == null || !_dtInvoices.Columns.Contains(ClsCustomer.OtherAccntINV_InvoiceType)) return 0;
            bool hasSales = false, hasPurchases = false;
            foreach (DataRow row in _dtInvoices.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                if (row[ClsCustomer.OtherAccntINV_InvoiceType] == DBNull.Value) continue;
                int type = MultiCurrencyUiService.SafeToInt(row[ClsCustomer.OtherAccntINV_InvoiceType], -1);
                if (type == 1 || type == 2 || type == 7)
                    hasSales = true;
                else if (type == 0 || type == 3 || type == 6)
                    hasPurchases = true;
            }
            if (hasSales && hasPurchases)
            {
                warningMessage = frmSanadTasded.csMixedSettlementTypeWarning;
                return 0;
            }
            if (hasSales) return 2;
            if (hasPurchases) return 1;
            return 0;
        }

        private void LoadHeaderCurrencyDefaults()
        {
            // Prefers the currency shared by all invoices, so a batch all in one foreign currency
            // opens in that currency. The second check keeps the base currency when neither id is
            // positive.
            int preferred = _commonInvoiceCurrencyId > 0 ? _commonInvoiceCurrencyId : _baseCurrencyId;
            if (preferred <= 0) preferred = _baseCurrencyId;
            _suppressUiEvents = true;
            try { _cboCurrency.SelectedValue = preferred; }
            finally { _suppressUiEvents = false; }
            RefreshRateAndTotals();
        }

        /// <summary>
        /// Saving needs add or edit permission and an unlocked period, and every editable control
        /// follows that one flag. The type combo also stays disabled for locked types and in edit
        /// mode.
        /// </summary>
        private void ApplyActionState()
        {
            bool canSave = (PR.CanAdd || PR.CanEdit) && !_isEditPeriodLocked;
            _btnSave.IsEnabled = canSave;
            _txtDiscount.IsReadOnly = !canSave;
            if (_txtAdvanceExcess != null) _txtAdvanceExcess.IsReadOnly = !canSave;
            _grid.IsReadOnly = !canSave;
            _chkDiscountTotal.IsEnabled = canSave;
            _cboCashBox.IsEnabled = canSave;
            _cboShType.IsEnabled = canSave && !_shTypeLocked && !_isEditMode;
            _dpDate.IsEnabled = canSave;
            _txtNotes.IsReadOnly = !canSave;
            bool multi = _currencyUi.IsCurrencyFeatureAvailable();
            bool allowed = _currencyPerms.IsSystemMultiCurrencyEnabled();
            if (_baseCurrencyId <= 0)
                _baseCurrencyId = _fxService.ResolveBaseCurrencyId();
            // The currency field is shown whenever the feature is available. Its combo is enabled
            // only when multi-currency is also switched on and the user can save.
            _fldCurrency.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
            _cboCurrency.IsEnabled = multi && allowed && canSave;
            _txtRate.IsReadOnly = !canSave;
        }

        private DateTime? SelectedDocumentDate() => _dpDate?.SelectedDate;

        /// <summary>
        /// The previous currency and rate are captured before deferring, because
        /// RefreshRateAndTotals overwrites _lastSettlementCurrencyId and _lastSettlementRate. The
        /// discount, advance and override conversions must run before RefreshRateAndTotals. Its
        /// RecalcTotals then works on the converted values.
        /// </summary>
        private void OnCurrencyChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressUiEvents) return;
            // When no snapshot exists yet, the "from" side falls back to the base currency and the
            // rate in the box, so the first switch still converts.
            int previousCurrencyId  = _lastSettlementCurrencyId > 0 ? _lastSettlementCurrencyId : _baseCurrencyId;
            decimal previousRate    = _lastSettlementRate > decimal.Zero ? _lastSettlementRate : GetTypedRate();

            Dispatcher.BeginInvoke(new Action(() => RunUi(() =>
            {
                // Validation may put the combo back on the base currency (with events suppressed)
                // before newCurrencyId is read, so the conversions below target the currency that
                // is actually selected.
                ValidateSelectedCurrency();
                _preferLoadedSettlementRate = false;
                int newCurrencyId = GetSelectedCurrencyId();
                decimal newRate = ResolveCurrentRate(false);

                // Discount, advance and typed pay-now overrides are converted before
                // RefreshRateAndTotals takes a new snapshot. This keeps the amounts the user
                // entered equal in value under the new currency.
                RecalcDiscountForCurrencySwitch(previousCurrencyId, previousRate, newCurrencyId, newRate);
                RecalcAdvanceForCurrencySwitch(previousCurrencyId, previousRate, newCurrencyId, newRate);
                RecalcPayNowForCurrencySwitch(previousCurrencyId, previousRate, newCurrencyId, newRate);

                RefreshRateAndTotals();
            }, frmSanadTasded.csOnCurrencyChanged)));
        }

        private void OnRateChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressUiEvents) return;
            // Runs only for user typing, because SetRateSilently and SetRateEmpty suppress it.
            // ApplyTypedRate then treats the box content as an explicit rate.
            RunUi(ApplyTypedRate, frmSanadTasded.csOnRateChanged);
        }

        private void SetRateSilently(decimal rate)
        {
            _suppressUiEvents = true;
            // Uses the invariant culture so the rate text always has a period as its decimal
            // point, whatever the user's locale.
            try { _txtRate.Text = rate.ToString(frmSanadTasded.csFormat_Money4, CultureInfo.InvariantCulture); }
            finally { _suppressUiEvents = false; }
        }

        private void SetRateEmpty()
        {
            _suppressUiEvents = true;
            try { _txtRate.Text = string.Empty; }
            finally { _suppressUiEvents = false; }
        }

        /// <summary>
        /// Returns the base currency when the field is hidden, then a positive numeric
        /// SelectedValue, then a lookup by selected value and combo text, and the base currency as
        /// the last fallback. It also fills in a missing base id first.
        /// </summary>
        private int GetSelectedCurrencyId()
        {
            if (_baseCurrencyId <= 0)
                _baseCurrencyId = _fxService.ResolveBaseCurrencyId();
            if (_cboCurrency == null || _fldCurrency.Visibility != Visibility.Visible)
                return _baseCurrencyId;

            int id = MultiCurrencyUiService.SafeToInt(_cboCurrency.SelectedValue, 0);
            if (id > 0)
                return id;

            int resolved = _currencyUi.ResolveCurrencyIdFromLookup(
                _dtCurrencies, _cboCurrency.SelectedValue, _cboCurrency.Text, _baseCurrencyId);
            return resolved > 0 ? resolved : _baseCurrencyId;
        }

        private void ValidateSelectedCurrency()
        {
            int selectedCurrencyId = GetSelectedCurrencyId();
            if (IsValidLookupCurrencyId(selectedCurrencyId))
                return;

            DaqiqDialogs.Warn(this, frmSanadTasded.cs_CurrencyCaption,
                frmSanadTasded.cs_CurrencyRateInvalidMessage + Environment.NewLine +
                frmSanadTasded.cs_CurrencyRateInvalidHint);

            // An invalid choice is replaced by the base currency with events suppressed, so this
            // reset starts no second round of currency-switch handling.
            _suppressUiEvents = true;
            try { _cboCurrency.SelectedValue = _baseCurrencyId; }
            finally { _suppressUiEvents = false; }
        }

        private bool IsValidLookupCurrencyId(int selectedCurrencyId)
        {
            // Zero or negative ids, and an empty or absent currency table, count as valid. Only a
            // positive id missing from a loaded table triggers the warning.
            if (selectedCurrencyId <= 0)
                return true;
            if (_dtCurrencies == null || _dtCurrencies.Rows.Count == 0)
                return true;
            return _dtCurrencies.AsEnumerable().Any(r => MultiCurrencyUiService.SafeToInt(r[frmSanadTasded.csCurrencyIdColumn], 0) == selectedCurrencyId);
        }

        private int GetEffectiveDocumentCurrencyId()
        {
            int selected = GetSelectedCurrencyId();
            return selected > 0 ? selected : _baseCurrencyId;
        }

        /// <summary>
        /// Tried in order: base currency gives 1; a missing base gives 0 with a warning; the stored
        /// voucher rate or the first invoice settlement rate while the loaded rate is preferred;
        /// the typed rate if the currency has not changed since the last snapshot; the official
        /// rate for the document date; and finally 0 with a warning.
        /// </summary>
        private decimal ResolveCurrentRate(bool preferLoadedSettlementRate)
        {
            int currencyId = GetEffectiveDocumentCurrencyId();
            if (currencyId <= 0 || currencyId == _baseCurrencyId)
            {
                _settlementExchangeRateID = null;
                _settlementRateSource = frmSanadTasded.csRateSourceDaqiq;
                _settlementRateLookupFailed = false;
                return decimal.One;
            }
            if (_baseCurrencyId <= 0)
            {
                _settlementExchangeRateID = null;
                _settlementRateSource = frmSanadTasded.csRateSourceMissing;
                _settlementRateLookupFailed = false;
                DaqiqDialogs.Warn(this, frmSanadTasded.csBaseCurrencyMissingTitle, CurrencyRateContract.BuildMissingBaseCurrencyMessage());
                return decimal.Zero;
            }

            int selectedCurrencyId = GetSelectedCurrencyId();
            if (preferLoadedSettlementRate && _loadedSettlementCurrencyId > 0 &&
                selectedCurrencyId == _loadedSettlementCurrencyId &&
                _loadedSettlementRate > decimal.Zero)
                return _loadedSettlementRate;

            DateTime rateDate;
            if (preferLoadedSettlementRate && _dtInvoices != null && _dtInvoices.Columns.Contains(ClsExchange.InvoiceSettlementRateColumn))
            {
                object invoiceRate = _dtInvoices.AsEnumerable()
                    .Where(r => r.RowState != DataRowState.Deleted && r[ClsExchange.InvoiceSettlementRateColumn] != DBNull.Value)
                    .Select(r => r[ClsExchange.InvoiceSettlementRateColumn])
                    .FirstOrDefault();
                if (invoiceRate != null && invoiceRate != DBNull.Value)
                {
                    decimal invoiceContextRate = Convert.ToDecimal(invoiceRate);
                    if (invoiceContextRate > decimal.Zero)
                        return invoiceContextRate;
                }
            }
            // Keeps a manually typed rate through date or total refreshes. For example, with
            // currency 3 as both the snapshot and the selection and "1.25" in the box, 1.25 is
            // returned without any lookup.
            if (!preferLoadedSettlementRate && _lastSettlementCurrencyId > 0 && selectedCurrencyId == _lastSettlementCurrencyId)
            {
                decimal typedRate = GetTypedRate();
                if (typedRate > decimal.Zero)
                    return typedRate;
            }

            // The lookup uses the document date, or today when no date is selected, and the
            // official rate type. The ExchangeRateID and source it returns go onto the saved
            // voucher.
            rateDate = SelectedDocumentDate() ?? DateTime.Now;
            var result = _currencyUi.ResolveDocumentExchangeRate(currencyId, rateDate, _baseCurrencyId, ClsExchange.DocumentRateTypeOfficial, false);
            if (result != null && result.IsResolved && result.ExchangeRate > decimal.Zero)
            {
                _settlementExchangeRateID = result.ExchangeRateID;
                _settlementRateSource = result.RateSource;
                _settlementRateLookupFailed = false;
                return result.ExchangeRate;
            }

            _settlementExchangeRateID = null;
            _settlementRateSource = frmSanadTasded.csRateSourceMissing;
            // Tells a failed lookup apart from a rate that simply does not exist, so the user sees
            // the lookup-failure text instead of the hint to enter a rate.
            _settlementRateLookupFailed = result != null && result.LookupFailed;
            DaqiqDialogs.Warn(this, frmSanadTasded.cs_RateMissingTitle, _settlementRateLookupFailed
                    ? CurrencyRateContract.BuildLookupFailureMessage(currencyId,
                        GetSelectedCurrencyName(), rateDate.Date)
                    : CurrencyRateContract.BuildMissingMessage(currencyId,
                        GetSelectedCurrencyName(), rateDate.Date) + Environment.NewLine +
                        frmSanadTasded.cs_RateMissingHint);
            return decimal.Zero;
        }

        private void ShowCurrencyRateHintOnce()
        {
            // Shows the rate help text in one information dialog. OnWindowKeyDown opens it for
            // Ctrl+Q.
            DaqiqDialogs.Info(this, frmSanadTasded.cs_RateHintTitle,
                frmSanadTasded.cs_RateHintMessage + Environment.NewLine + Environment.NewLine +
                frmSanadTasded.cs_RateHintPath + Environment.NewLine + Environment.NewLine +
                frmSanadTasded.cs_RateHintNote + Environment.NewLine + Environment.NewLine +
                frmSanadTasded.cs_RateHintPriority);
        }

        private decimal GetTypedRate()
        {
            // Unparsable, empty, zero or negative text all give 0, which callers treat as "no
            // rate".
            decimal rate = ParseMoney(_txtRate?.Text);
            return rate > decimal.Zero ? rate : decimal.Zero;
        }

        /// <summary>
        /// Runs just before saving. It needs a selected currency, and for a foreign one a resolved
        /// base currency and a positive rate in the box. The warning shown depends on whether the
        /// last lookup failed or no rate exists.
        /// </summary>
        private bool RequireValidRate()
        {
            int selectedCurrencyId = GetSelectedCurrencyId();
            if (selectedCurrencyId <= 0)
            {
                DaqiqDialogs.Warn(this, frmSanadTasded.cs_CurrencyCaption, frmSanadTasded.cs_SelectCurrencyMessage);
                _cboCurrency?.Focus();
                return false;
            }

            if (selectedCurrencyId == _baseCurrencyId)
                return true;

            DateTime rateDate = (SelectedDocumentDate() ?? DateTime.Now).Date;
            string currencyName = GetSelectedCurrencyName();
            if (_baseCurrencyId <= 0)
            {
                DaqiqDialogs.Warn(this, frmSanadTasded.csBaseCurrencyMissingTitle, CurrencyRateContract.BuildMissingBaseCurrencyMessage());
                _cboCurrency?.Focus();
                return false;
            }
            if (GetDocumentRateBC() > decimal.Zero)
                return true;

            if (_settlementRateLookupFailed)
            {
                DaqiqDialogs.Warn(this, frmSanadTasded.cs_RateMissingTitle,
                    CurrencyRateContract.BuildLookupFailureMessage(selectedCurrencyId, currencyName, rateDate));
                _txtRate?.Focus();
                return false;
            }
            DaqiqDialogs.Warn(this, frmSanadTasded.cs_RateMissingTitle, CurrencyRateContract.BuildMissingMessage(selectedCurrencyId, currencyName, rateDate) + Environment.NewLine + frmSanadTasded.cs_RateMissingHint);
            _txtRate?.Focus();
            return false;
        }

        private decimal ConvertMoney(decimal amount, int fromCurrencyId, decimal fromRate, int toCurrencyId, decimal toRate)
        {
            // Pivots through the base currency. A rate means base units per foreign unit, so 100
            // at rate 2 becomes 200 in base, and then 50 at a target rate of 4. Amounts below
            // 0.000001 and any missing foreign rate give 0, and results are rounded to 6 places
            // away from zero.
            if (Math.Abs(amount) < 0.000001m) return decimal.Zero;
            if (fromCurrencyId <= 0) fromCurrencyId = _baseCurrencyId;
            if (toCurrencyId <= 0)   toCurrencyId   = _baseCurrencyId;

            decimal fromR = fromCurrencyId == _baseCurrencyId ? decimal.One
                          : (fromRate > decimal.Zero ? fromRate : decimal.Zero);
            decimal toR   = toCurrencyId   == _baseCurrencyId ? decimal.One
                          : (toRate > decimal.Zero ? toRate : decimal.Zero);
            if (fromR <= decimal.Zero || toR <= decimal.Zero) return decimal.Zero;

            decimal baseAmount = fromCurrencyId == _baseCurrencyId ? amount : amount * fromR;
            if (toCurrencyId == _baseCurrencyId) return Math.Round(baseAmount, 6, MidpointRounding.AwayFromZero);
            return Math.Round(baseAmount / toR, 6, MidpointRounding.AwayFromZero);
        }

        private void RecalcDiscountForCurrencySwitch(int previousCurrencyId, decimal previousRate,
                                                     int newCurrencyId, decimal newRate)
        {
            decimal oldDiscountInSource = ParseMoney(_txtDiscount?.Text);
            // A zero discount or an unchanged currency leaves the text alone. A zero result from
            // ConvertMoney means a rate was missing, and the status label then shows that saving
            // is blocked.
            if (Math.Abs(oldDiscountInSource) < 0.000001m) return;
            if (previousCurrencyId == newCurrencyId) return;

            decimal converted = ConvertMoney(oldDiscountInSource, previousCurrencyId, previousRate,
                                             newCurrencyId, newRate);
            if (converted == decimal.Zero) ShowRateBlockingStatus(Localization2.UiStrings.ItemNameHeader());

            _suppressUiEvents = true;
            // The write is suppressed for the currency and rate handlers, but OnDiscountChanged
            // does not check the flag, so this text change still runs RecalcTotals.
            try { _txtDiscount.Text = converted.ToString(frmSanadTasded.csFormat_Money4, CultureInfo.InvariantCulture); }
            finally { _suppressUiEvents = false; }
        }

        private void ShowRateBlockingStatus(string missingRatesDescription)
        {
            if (_lblStatus == null) return;
            // Turns the status label red with a "saving blocked" message naming the missing rate.
            // It stays until another status write replaces it.
            _lblStatus.Text = frmSanadTasded.csSavingBlockedPrefix + missingRatesDescription + frmSanadTasded.csSavingBlockedSuffix;
            _lblStatus.Foreground = FormKit.DangerBrush();
        }

        private void RecalcAdvanceForCurrencySwitch(int previousCurrencyId, decimal previousRate,
                                                    int newCurrencyId, decimal newRate)
        {
            // Mirrors the discount conversion for the advance/excess amount, so an advance typed
            // in one currency keeps its value after a switch.
            decimal oldAdvance = ParseMoney(_txtAdvanceExcess?.Text);
            if (Math.Abs(oldAdvance) < 0.000001m) return;
            if (previousCurrencyId == newCurrencyId) return;

            decimal converted = ConvertMoney(oldAdvance, previousCurrencyId, previousRate,
                                             newCurrencyId, newRate);
            if (converted == decimal.Zero) ShowRateBlockingStatus(frmSanadTasded.csAdvanceExcessLabel);

            _suppressUiEvents = true;
            try { _txtAdvanceExcess.Text = converted.ToString(frmSanadTasded.csFormat_Money4, CultureInfo.InvariantCulture); }
            finally { _suppressUiEvents = false; }
        }

        private decimal GetAdvanceExcessAmount()
        {
            decimal v = ParseMoney(_txtAdvanceExcess?.Text);
            // Negative or unparsable advance text counts as 0 in notes, save and share amounts.
            return v > decimal.Zero ? v : decimal.Zero;
        }

        private string GetSelectedCurrencyName()
        {
            return _currencyUi?.GetCurrencyName(_dtCurrencies, GetSelectedCurrencyId()) ?? string.Empty;
        }

        /// <summary>
        /// Reads only the rate box, so the rate used by totals, allocations and saving is whatever
        /// the box shows. The base currency gives 1, and a foreign currency with no base or no
        /// typed rate gives 0.
        /// </summary>
        private decimal GetDocumentRateBC()
        {
            int cur = GetEffectiveDocumentCurrencyId();
            if (cur <= 0 || cur == _baseCurrencyId) return decimal.One;
            if (_baseCurrencyId <= 0) return decimal.Zero;
            decimal r = GetTypedRate();
            if (r <= decimal.Zero) return decimal.Zero;
            return r;
        }

        private void RefreshRateAndTotals()
        {
            int selectedCurrencyId = GetSelectedCurrencyId();
            // The loaded voucher rate is preferred only in edit mode while the one-shot flag is
            // set. Otherwise the typed-rate or lookup rules apply.
            decimal r = ResolveCurrentRate(_isEditMode && _preferLoadedSettlementRate);
            if (selectedCurrencyId <= 0 || selectedCurrencyId == _baseCurrencyId)
                SetRateSilently(decimal.One);
            else if (r > decimal.Zero)
                SetRateSilently(r);
            else if (GetTypedRate() <= decimal.Zero)
                SetRateEmpty();

            if (_dtInvoices != null && _dtInvoices.Rows.Count > 0)
            {
                _fxService.EnrichSettlementInvoices(_dtInvoices, SelectedDocumentDate());
                _commonInvoiceCurrencyId = _fxService.GetCommonInvoiceCurrencyId(_dtInvoices, _baseCurrencyId);
                _commonInvoiceCurrencyCode = _fxService.GetCommonInvoiceCurrencyCode(_dtInvoices);
            }
            // The snapshot is taken after the box is settled, so the next currency switch converts
            // from the rate actually shown, not from a rate that failed to resolve.
            _lastSettlementCurrencyId = selectedCurrencyId;
            _lastSettlementRate = GetTypedRate();
            RecalcTotals();
            _grid?.Items.Refresh();
        }

        private decimal GetInvoiceRemainingInCurrentCurrency(DataRow row)
        {
            if (row == null)
                return decimal.Zero;
            int settlementCurrencyId = GetEffectiveDocumentCurrencyId();
            decimal settlementRate = GetDocumentRateBC();
            // A foreign settlement currency with no rate gives 0. RebalancePayNow then caps each
            // pay-now amount at 0 until a rate is entered.
            if (settlementCurrencyId > 0 && settlementCurrencyId != _baseCurrencyId && settlementRate <= decimal.Zero)
                return decimal.Zero;
            return _fxService.GetRemainingInSettlementCurrency(
                row, settlementCurrencyId, _baseCurrencyId, settlementRate, SelectedDocumentDate());
        }

        private decimal GetTotalRemainingInCurrentCurrency()
        {
            if (_dtInvoices == null || _dtInvoices.Rows.Count == 0) return decimal.Zero;
            return _dtInvoices.AsEnumerable()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Sum(r => GetInvoiceRemainingInCurrentCurrency(r));
        }

        public void SeedPayNowBC(IReadOnlyDictionary<int, decimal> payNowByInvoiceBC)
        {
            // Replaces every earlier seed and keeps only entries whose invoice id and amount are
            // both positive. Before the table exists the seeds wait, and the RecalcTotals in
            // OnLoadedBody applies them.
            _payNowSeedBC.Clear();
            if (payNowByInvoiceBC != null)
                foreach (var kv in payNowByInvoiceBC)
                    if (kv.Key > 0 && kv.Value > decimal.Zero) _payNowSeedBC[kv.Key] = kv.Value;
            if (_dtInvoices != null)
                RunUi(() => { RecalcTotals(); _grid?.Items.Refresh(); }, frmSanadTasded.cs_ApplyPayNowQuickText);
        }

        private void RebalancePayNow()
        {
            if (_dtInvoices == null) return;
            if (!_dtInvoices.Columns.Contains(frmSanadTasded.csPayNowBCColumn))
                _dtInvoices.Columns.Add(frmSanadTasded.csPayNowBCColumn, typeof(decimal));

            int settlementCurrencyId = GetEffectiveDocumentCurrencyId();
            decimal settlementRate = GetDocumentRateBC();

            // For each live row the amount is the user's override, otherwise the base-currency
            // seed converted to the settlement currency, otherwise the full remainder. It is then
            // clamped between 0 and the remainder. For example, with a remainder of 80 an override
            // of 100 becomes 80, and a seed of 50 at rate 2 becomes 25.
            foreach (DataRow row in _dtInvoices.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                decimal remainingSettlement = GetInvoiceRemainingInCurrentCurrency(row);
                int invoiceId = MultiCurrencyUiService.SafeToInt(row[frmSanadTasded.cs_InvoiceIdColumn], 0);

                decimal assigned;
                if (invoiceId > 0 && _payNowOverrides.TryGetValue(invoiceId, out var ov))
                    assigned = ov;
                else if (invoiceId > 0 && _payNowSeedBC.TryGetValue(invoiceId, out var fromQuick))
                    assigned = ConvertMoney(fromQuick, _baseCurrencyId, decimal.One,
                                            settlementCurrencyId, settlementRate);
                else
                    assigned = remainingSettlement;

                if (assigned < decimal.Zero) assigned = decimal.Zero;
                if (assigned > remainingSettlement) assigned = remainingSettlement;
                row[frmSanadTasded.csPayNowBCColumn] = assigned;
            }
        }

        private decimal GetTotalPayNowBC()
        {
            // Sums the pay-now column over live rows. RebalancePayNow fills that column in the
            // settlement currency. Returns 0 when the table or column is missing.
            if (_dtInvoices == null || !_dtInvoices.Columns.Contains(frmSanadTasded.csPayNowBCColumn)) return decimal.Zero;
            return _dtInvoices.AsEnumerable()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Sum(r => ToDecimal(r[frmSanadTasded.csPayNowBCColumn]));
        }

        private void OnGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits of the pay-now column are handled. The typed text is read now
            // because the editing TextBox is not used again once the queued work runs.
            if (e.EditAction != DataGridEditAction.Commit) return;
            if (!string.Equals(e.Column?.SortMemberPath, frmSanadTasded.csPayNowBCColumn, StringComparison.Ordinal)) return;
            var rowView = e.Row?.Item as DataRowView;
            var tb = e.EditingElement as TextBox;
            if (rowView == null || tb == null) return;
            string typedText = tb.Text;
            // Queued at Background priority, so it runs after the edit-ending event has finished.
            // Without an invoice id the clamped value is not stored, and the next rebalance
            // overwrites it.
            _grid.Dispatcher.BeginInvoke((Action)(() => RunUi(() =>
            {
                decimal remainingBC = GetInvoiceRemainingInCurrentCurrency(rowView.Row);
                decimal typed = ParseMoney(typedText);
                if (typed < decimal.Zero) typed = decimal.Zero;
                if (typed > remainingBC) typed = remainingBC;
                int invoiceId = MultiCurrencyUiService.SafeToInt(rowView.Row[frmSanadTasded.cs_InvoiceIdColumn], 0);
                if (invoiceId > 0)
                {
                    // Storing the override and dropping any seed for the invoice makes the typed
                    // amount win in every later RebalancePayNow.
                    _payNowOverrides[invoiceId] = typed;
                    _payNowSeedBC.Remove(invoiceId);
                }
                RecalcTotals();
                _grid?.Items.Refresh();
            }, frmSanadTasded.csOnPayNowEdited)), DispatcherPriority.Background);
        }

        private void RecalcPayNowForCurrencySwitch(int previousCurrencyId, decimal previousRate,
                                                   int newCurrencyId, decimal newRate)
        {
            if (previousCurrencyId == newCurrencyId) return;
            // Only the overrides are converted here. Seeds stay in base currency and are converted
            // again on every rebalance.
            if (_payNowOverrides.Count == 0) return;
            foreach (var key in _payNowOverrides.Keys.ToList())
                _payNowOverrides[key] = ConvertMoney(_payNowOverrides[key],
                                                     previousCurrencyId, previousRate,
                                                     newCurrencyId, newRate);
        }

        /// <summary>
        /// Rebalances first so the total comes from fresh per-row values. For example, a pay-now
        /// total of 300 over 3 rows with a discount of 10 unchecked gives 30 off and a net of 270.
        /// The discount is capped at the amount paid.
        /// </summary>
        private void RecalcTotals()
        {
            RebalancePayNow();
            decimal totalRemain = GetTotalRemainingInCurrentCurrency();
            _txtTotalRemaining.Text = totalRemain.ToString(frmSanadTasded.csFormat_MoneyFmt, CultureInfo.InvariantCulture);

            decimal paid = GetTotalPayNowBC();
            decimal desc = ParseMoney(_txtDiscount?.Text);
            if (desc < decimal.Zero) desc = decimal.Zero;
            int rowsCount = _dtInvoices?.AsEnumerable().Count(r => r.RowState != DataRowState.Deleted) ?? 0;
            decimal actual = _chkDiscountTotal.IsChecked == true ? desc : desc * rowsCount;
            if (actual > paid) actual = paid;
            decimal net = paid - actual;
            if (net < decimal.Zero) net = decimal.Zero;
            _txtNetAfterDiscount.Text = net.ToString(frmSanadTasded.csFormat_MoneyFmt, CultureInfo.InvariantCulture);
            // Notes are rebuilt from scratch on every recalculation, so hand-typed notes are
            // replaced by the next total change. This runs after the net text is written because
            // BuildSettlementNotes reads it.
            _txtNotes.Text = BuildSettlementNotes();
        }

        /// <summary>ملاحظات السند التلقائية في التحصيل/التسديد.</summary>
        private string BuildSettlementNotes()
        {
            var sb = new StringBuilder();
            string currencyName = GetSelectedCurrencyName();
            if (string.IsNullOrWhiteSpace(currencyName)) currencyName = frmSanadTasded.cs_DefaultPrimaryCurrency;
            sb.AppendLine(frmSanadTasded.csSettlementNotesLineAuto);
            if (_dtInvoices != null)
                foreach (DataRow r in _dtInvoices.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    string code = Convert.ToString(r[frmSanadTasded.cs_Code] ?? string.Empty);
                    DateTime date = r[frmSanadTasded.csDateColumn] == DBNull.Value
                        ? DateTime.Now : Convert.ToDateTime(r[frmSanadTasded.csDateColumn]);
                    decimal pay = _dtInvoices.Columns.Contains(frmSanadTasded.csPayNowBCColumn) && r[frmSanadTasded.csPayNowBCColumn] != DBNull.Value
                        ? ToDecimal(r[frmSanadTasded.csPayNowBCColumn])
                        : GetInvoiceRemainingInCurrentCurrency(r);
                    sb.AppendLine(DaqiqFormats.FormatDate(date) + frmSanadTasded.csCommaJoin + code + frmSanadTasded.csCommaJoin + currencyName + Localization2.UiStrings.FieldSeparator() + DaqiqFormats.FormatMoney(pay, 2));
                }

            decimal desc = ParseMoney(_txtDiscount?.Text);
            if (desc > decimal.Zero)
            {
                string descKind = _chkDiscountTotal.IsChecked == true ? frmSanadTasded.cs_DiscountTotalCaption : frmSanadTasded.cs_KindPerInvoiceDiscount;
                sb.AppendLine(descKind + frmSanadTasded.csSettlementNotesPair + DaqiqFormats.FormatMoney(desc, 2) + Localization2.UiStrings.FieldSeparator() + currencyName);
            }

            // Net and advance are read back from the boxes. A positive advance adds a line for the
            // advance and a line for net plus advance, and Trim removes the final newline.
            decimal net = ParseMoney(_txtNetAfterDiscount?.Text);
            if (net > decimal.Zero)
                sb.AppendLine(frmSanadTasded.csSettlementNotesNetAfterDiscount + DaqiqFormats.FormatMoney(net, 2) + Localization2.UiStrings.FieldSeparator() + currencyName);

            decimal adv = GetAdvanceExcessAmount();
            if (adv > decimal.Zero)
            {
                sb.AppendLine(frmSanadTasded.csSettlementNotesAdvanceExcessPair + DaqiqFormats.FormatMoney(adv, 2) + Localization2.UiStrings.FieldSeparator() + currencyName);
                sb.AppendLine(frmSanadTasded.csSettlementNotesTotalWithAdvance + DaqiqFormats.FormatMoney(net + adv, 2) + Localization2.UiStrings.FieldSeparator() + currencyName);
            }
            return sb.ToString().Trim();
        }

        #region edit load
        public void InitEditFromOutside(int shId)
        {
            // Resets first, so even a call with an invalid id drops any previous edit state.
            // Before lookups load, the id is queued for OnLoadedBody; after that, the load is
            // queued on the dispatcher with an error dialog on failure.
            ResetSurfaceStateForNextEdit();
            if (shId <= 0) return;
            if (!_lookupsLoaded) { _pendingEditShId = shId; return; }
            Dispatcher.BeginInvoke((Action)(() => RunUi(() => LoadExistingSanadForEdit(shId),
                frmSanadTasded.csLoadEditTransferTitle, frmSanadTasded.csLoadEditFailedMessage)));
        }

        private void ResetSurfaceStateForNextEdit()
        {
            // Clears edit mode, ids, the loaded rate, seeds, overrides and the lock flags, and
            // restores the opening account. It does not touch _dtInvoices or the grid.
            _isEditMode = false;
            _editShId = 0;
            _pendingEditShId = 0;
            _editingShRef = 0;
            _editingFxRegHeadId = 0;
            _loadedSettlementCurrencyId = 0;
            _loadedSettlementRate = decimal.Zero;
            _preferLoadedSettlementRate = false;
            _payNowSeedBC.Clear();
            _payNowOverrides.Clear();
            _lastPostedAccountIds = new List<int>();
            _isEditPeriodLocked = false;
            _editPeriodLockMessage = string.Empty;
            _accId = _openingAccId;
            _accName = _openingAccName ?? string.Empty;
            if (_txtAccName != null)
            {
                _suppressUiEvents = true;
                try { _txtAccName.Text = _accName; }
                finally { _suppressUiEvents = false; }
            }
        }

        private void LoadExistingSanadForEdit(int shId)
        {
            // Called both from InitEditFromOutside and from OnLoadedBody, so it resets again
            // itself. On an early return the surface stays out of edit mode.
            ResetSurfaceStateForNextEdit();

            if (shId <= 0) return;

            var sanad = new Sanad { ShID = shId };
            sanad.Data_Get_WithID();
            sanad.Data_Get_Details();
            if (sanad.Dt_Get_WithID == null || sanad.Dt_Get_WithID.Rows.Count == 0)
            {
                DaqiqDialogs.Warn(this, frmSanadTasded.cs_SaveFailureTitle, frmSanadTasded.cs_SanadNotFound + shId.ToString() + frmSanadTasded.csSanadNotFoundSuffix + Environment.NewLine + frmSanadTasded.csSanadNotFoundHint);
                return;
            }

            DataRow header = sanad.Dt_Get_WithID.Rows[0];
            int accountId = 0;
            string accountName = string.Empty;
            // The account is taken from the first live detail row that has one. A voucher whose
            // details carry no account is rejected with a warning.
            if (sanad.Dt_Details != null)
                foreach (DataRow d in sanad.Dt_Details.Rows)
                {
                    if (d.RowState != DataRowState.Deleted && d[frmSanadTasded.cs_AccId_param] != DBNull.Value)
                    {
                        accountId = Convert.ToInt32(d[frmSanadTasded.cs_AccId_param]);
                        accountName = d.Table.Columns.Contains(frmSanadTasded.csAccName) ? Convert.ToString(d[frmSanadTasded.csAccName] ?? string.Empty) : string.Empty;
                        break;
                    }
                }
            if (accountId <= 0)
            {
                DaqiqDialogs.Warn(this, frmSanadTasded.cs_SaveFailureTitle, frmSanadTasded.cs_SanadNotFound + shId.ToString() + frmSanadTasded.cs_SanadNotFoundHint1 + Environment.NewLine + frmSanadTasded.cs_SanadNotFoundHint2);
                return;
            }

            _accId = accountId;
            if (!string.IsNullOrWhiteSpace(accountName)) _accName = accountName;
            _editShId = shId;
            // Edit mode is entered only after the header and account checks pass, and the stored
            // reference is kept for the guard inside the save transaction.
            _editingShRef = header[frmSanadTasded.csShRef] == DBNull.Value ? 0L : Convert.ToInt64(header[frmSanadTasded.csShRef]);
            _isEditMode = true;

            _suppressUiEvents = true;
            try
            {
                _txtSanadCode.Text = Convert.ToString(header[frmSanadTasded.csShCode] ?? string.Empty);
                _dpDate.SelectedDate = header[frmSanadTasded.csShDateColumn] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(header[frmSanadTasded.csShDateColumn]);
                _cboShType.SelectedValue = header[frmSanadTasded.csShTypeColumn] == DBNull.Value ? 2 : Convert.ToInt32(header[frmSanadTasded.csShTypeColumn]);
                _cboCashBox.SelectedValue = header[frmSanadTasded.cs_CashBox_ShCashBoxID] == DBNull.Value ? (object)null : header[frmSanadTasded.cs_CashBox_ShCashBoxID];
                _txtNotes.Text = Convert.ToString(header[frmSanadTasded.csNotes] ?? string.Empty);
                _cboShType.IsEnabled = false;   // نوع سند تسوية موجود لا يُغيَّر
            }
            finally { _suppressUiEvents = false; }

            // The voucher's own base currency, when present, replaces the current one, so
            // conversions for the loaded rows use the currency the voucher was posted with.
            int headerBaseCurrencyId = header.Table.Columns.Contains(frmSanadTasded.csBaseCurrencyID) && header[frmSanadTasded.csBaseCurrencyID] != DBNull.Value
                ? Convert.ToInt32(header[frmSanadTasded.csBaseCurrencyID])
                : _baseCurrencyId;
            if (headerBaseCurrencyId > 0)
                _baseCurrencyId = headerBaseCurrencyId;
            int settlementCurrencyId = header.Table.Columns.Contains(frmSanadTasded.csCurrencyIdColumn) && header[frmSanadTasded.csCurrencyIdColumn] != DBNull.Value
                ? Convert.ToInt32(header[frmSanadTasded.csCurrencyIdColumn])
                : _baseCurrencyId;
            decimal loadedSettlementRate = decimal.Zero;
            if (header.Table.Columns.Contains(frmSanadTasded.csRateColumn) && header[frmSanadTasded.csRateColumn] != DBNull.Value)
                loadedSettlementRate = Convert.ToDecimal(header[frmSanadTasded.csRateColumn]);
            if (loadedSettlementRate < decimal.Zero) loadedSettlementRate = decimal.Zero;

            _suppressUiEvents = true;
            try { _cboCurrency.SelectedValue = settlementCurrencyId; }
            finally { _suppressUiEvents = false; }
            // A foreign voucher shows its stored rate, or an empty box when none was stored. A
            // base-currency voucher shows 1.
            if (settlementCurrencyId > 0 && _baseCurrencyId > 0 && settlementCurrencyId != _baseCurrencyId)
            {
                if (loadedSettlementRate > decimal.Zero)
                    SetRateSilently(loadedSettlementRate);
                else
                    SetRateEmpty();
            }
            else
            {
                SetRateSilently(decimal.One);
            }
            _txtAccName.Text = _accName ?? string.Empty;

            _dtInvoices = LoadInvoicesForSanad(shId);
            _fxService.EnrichSettlementInvoices(_dtInvoices, SelectedDocumentDate());
            _commonInvoiceCurrencyId = _fxService.GetCommonInvoiceCurrencyId(_dtInvoices, _baseCurrencyId);
            _commonInvoiceCurrencyCode = _fxService.GetCommonInvoiceCurrencyCode(_dtInvoices);
            // Takes the first positive value of RegsNewMainInvCode in the loaded rows as the
            // earlier FX ledger head, so an edit save purges it too.
            _editingFxRegHeadId = _dtInvoices != null && _dtInvoices.Rows.Count > 0
                && _dtInvoices.Columns.Contains(ClsFinance.RegsNewMainInvCode)
                ? _dtInvoices.AsEnumerable().Select(r => ToDecimal(r[ClsFinance.RegsNewMainInvCode])).Select(v => Convert.ToInt32(v)).FirstOrDefault(v => v > 0)
                : 0;
            SetupGridColumns();

            // Rebuilds discount mode from the stored rows' paid-amount column, in base or
            // settlement currency. Amounts 5, 5, 5 on three rows give a per-invoice mode with 5 in
            // the box. Amounts 15, 0, 0 give total mode with 15, and a single row is always total
            // mode.
            bool settlementIsBase = GetSelectedCurrencyId() == _baseCurrencyId;
            Func<DataRow, decimal> settlementAmount = r => settlementIsBase
                ? ToDecimal(r[frmSanadTasded.csPaidAmountBCColumn])
                : ToDecimal(r[frmSanadTasded.csPaidAmountSettlementColumn]);
            decimal invSum = _dtInvoices == null ? decimal.Zero : _dtInvoices.AsEnumerable().Sum(settlementAmount);
            var distinctAmounts = _dtInvoices == null ? new List<decimal>() : _dtInvoices.AsEnumerable().Select(settlementAmount).Where(v => Math.Abs(v) > 0.000001m).Distinct().ToList();
            bool singleCommon;
            if (distinctAmounts.Count > 1)
                singleCommon = false;
            else if (distinctAmounts.Count == 1 && (_dtInvoices?.Rows.Count ?? 0) > 1)
                singleCommon = Math.Abs(invSum - distinctAmounts[0]) <= 0.000001m;
            else
                singleCommon = true;
            decimal sumDetails = sanad.Dt_Details != null
                ? sanad.Dt_Details.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted).Sum(r =>
                    !r.Table.Columns.Contains(frmSanadTasded.csDetailKindColumn) || r[frmSanadTasded.csDetailKindColumn] == DBNull.Value
                        ? ToDecimal(r[frmSanadTasded.cs_Sh_DebS_param])
                        : ToDecimal(r[frmSanadTasded.csDetailKindColumn]))
                : decimal.Zero;
            // The implied advance is the detail total minus the sum of RemainingBC minus
            // PaidAmountBC over all rows. For example, details of 1000 against 900 due give 100 in
            // base, which at a stored rate of 4 shows 25. Amounts up to 0.005 are ignored.
            decimal sumInvoiceDue = _dtInvoices == null ? decimal.Zero : _dtInvoices.AsEnumerable().Sum(r => ToDecimal(r[frmSanadTasded.csRemainingBC]) - ToDecimal(r[frmSanadTasded.csPaidAmountBCColumn]));
            decimal impliedAdvance = Math.Round(sumDetails - sumInvoiceDue, 6, MidpointRounding.AwayFromZero);
            decimal advanceInSettlement = decimal.Zero;
            if (impliedAdvance > 0.005m)
                advanceInSettlement = settlementIsBase ? impliedAdvance : (loadedSettlementRate > decimal.Zero ? Math.Round(impliedAdvance / loadedSettlementRate, 6, MidpointRounding.AwayFromZero) : decimal.Zero);

            _suppressUiEvents = true;
            try
            {
                _chkDiscountTotal.IsChecked = singleCommon;
                decimal bodyNumericText = singleCommon ? invSum : (distinctAmounts.Count == 1 ? distinctAmounts[0] : decimal.Zero);
                _txtDiscount.Text = bodyNumericText.ToString(frmSanadTasded.csFormat_Money4, CultureInfo.InvariantCulture);
                if (_txtAdvanceExcess != null)
                    _txtAdvanceExcess.Text = advanceInSettlement.ToString(frmSanadTasded.csFormat_Money4, CultureInfo.InvariantCulture);
            }
            finally { _suppressUiEvents = false; }

            _loadedSettlementCurrencyId = settlementCurrencyId <= 0 ? _baseCurrencyId : settlementCurrencyId;
            _loadedSettlementRate = loadedSettlementRate > decimal.Zero ? loadedSettlementRate : decimal.Zero;
            // The preference lasts for this one refresh only. Later date, rate or currency changes
            // go through the normal typed-rate and lookup rules.
            _preferLoadedSettlementRate = true;
            RefreshRateAndTotals();
            _preferLoadedSettlementRate = false;

            DateTime docDate = _dpDate.SelectedDate ?? DaqiqFiscalYearContext.GetDefaultDocumentDate();
            string lockMessage = GetEditPeriodLockMessage(header, docDate);
            // Any non-empty message, including the validation-failure text, switches the surface
            // to read-only. The status label then shows the lock reason in red.
            if (!string.IsNullOrWhiteSpace(lockMessage))
            {
                _isEditPeriodLocked = true;
                _editPeriodLockMessage = lockMessage;
                ApplyActionState();
                if (_lblStatus != null)
                {
                    _lblStatus.Text = frmSanadTasded.csReadOnlyViewPrefix + lockMessage;
                    _lblStatus.Foreground = FormKit.DangerBrush();
                }
                return;
            }

            ApplyActionState();
        }

        private static string GetEditPeriodLockMessage(DataRow header, DateTime docDate)
        {
            try
            {
                // The posting lock date is checked first. Then the fiscal year is looked up by the
                // header's id when present, and by the document date otherwise. Any exception
                // returns the validation-failed text, which the caller treats as a lock.
                DateTime? lockDate = RalveDor.Models.DaqiqPostingLockService.GetLockDate(null);
                if (lockDate.HasValue && docDate.Date <= lockDate.Value.Date)
                    return frmSanadTasded.cs_PostingLockedUpToPrefix + lockDate.Value.ToString(frmSanadTasded.csb_DatePattern, CultureInfo.InvariantCulture) + frmSanadTasded.cs_PostingLockedUpToSuffix;

                int fyId = (header != null && header.Table.Columns.Contains(frmSanadTasded.csFiscalYearIdColumn) && header[frmSanadTasded.csFiscalYearIdColumn] != DBNull.Value)
                    ? Convert.ToInt32(header[frmSanadTasded.csFiscalYearIdColumn], CultureInfo.InvariantCulture) : 0;
                using (var cls = new DatabaseAccess())
                {
                    var dt = new DataTable();
                    if (fyId > 0)
                        cls.GetData(frmSanadTasded.csSql_SelectPeriodLockStatus,
                            new[] { new MySqlParameter(frmSanadTasded.csParam_FiscalYearId, MySqlDbType.Int32) { Value = fyId } }, dt);
                    else
                        cls.GetData(frmSanadTasded.csSql_SelectYearByDate,
                            new[] { new MySqlParameter(frmSanadTasded.csParam_Date, MySqlDbType.Date) { Value = docDate.Date } }, dt);
                    if (dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0]["FiscalYearIsLocked"], CultureInfo.InvariantCulture) != 0)
                    {
                        string yn = Convert.ToString(dt.Rows[0][frmSanadTasded.csb_DisplayMemberName] ?? string.Empty).Trim();
                        return frmSanadTasded.cs_PeriodLockedPrefix + (yn.Length > 0 ? frmSanadTasded.csb_Space_ + yn + frmSanadTasded.csLockedEditSuffix : string.Empty) + frmSanadTasded.cs_PostingLockedUpToSuffix;
                    }
                }
            }
            catch (Exception) { return frmSanadTasded.cs_PostingLockValidationFailed; }
            return string.Empty;
        }

        private DataTable LoadInvoicesForSanad(int shId)
        {
            // Reads the voucher's invoice rows with the id as a parameter. It then adds or
            // overwrites the plain remaining column from RemainingBC, with DBNull read as 0, as
            // the first load does.
            var dt = new DataTable();
            var cls = new DatabaseAccess();
            cls.GetData(frmSanadTasded.csSql_InvoicesForSanadEdit,
                new[] { new MySqlParameter(frmSanadTasded.cs_Sh_Id_param, MySqlDbType.Int32) { Value = shId } }, dt);
            if (!dt.Columns.Contains(frmSanadTasded.cs_Remaining_Col))
                dt.Columns.Add(frmSanadTasded.cs_Remaining_Col, typeof(decimal));
            foreach (DataRow r in dt.Rows)
                r[frmSanadTasded.cs_Remaining_Col] = r[frmSanadTasded.csRemainingBC] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(r[frmSanadTasded.csRemainingBC]);
            return dt;
        }

        private static List<int> ReadPostedAccountIdsWithinTransaction(int shId, MySqlConnection conn, MySqlTransaction tx)
        {
            // Runs inside the caller's transaction and returns distinct positive ids in reader
            // order. A non-positive voucher id returns an empty list without a query.
            var ids = new List<int>();
            if (shId <= 0) return ids;
            using (var getCmd = new MySqlCommand(frmSanadTasded.csSql_SelectDistinctAccountsForSanad, conn, tx))
            {
                getCmd.Parameters.Add(new MySqlParameter(frmSanadTasded.cs_Sh_Id_param, MySqlDbType.Int32) { Value = shId });
                using (var rd = getCmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        if (rd.IsDBNull(0)) continue;
                        int accId = Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture);
                        if (accId > 0 && !ids.Contains(accId)) ids.Add(accId);
                    }
                }
            }
            return ids;
        }

        private static void PurgeRegsLinesForHeads(IEnumerable<int> regHeadIds, MySqlConnection conn, MySqlTransaction tx)
        {
            var regs = new Regs();
            // For each distinct positive head id, reads its entry reference and type. The entry is
            // deleted by reference and type only when both are positive, and a head that is not
            // found is skipped.
            foreach (int regHeadId in (regHeadIds ?? Enumerable.Empty<int>()).Where(id => id > 0).Distinct())
            {
                long entryRef = 0;
                int entryType = 0;
                using (var cmd = new MySqlCommand(frmSanadTasded.csSql_SelectRegsHeadRefAndType, conn, tx))
                {
                    cmd.Parameters.Add(new MySqlParameter(frmSanadTasded.csParam_RegHeadId, MySqlDbType.Int32) { Value = regHeadId });
                    using (var rd = cmd.ExecuteReader())
                    {
                        if (!rd.Read()) continue;
                        entryRef = rd.IsDBNull(0) ? 0L : Convert.ToInt64(rd.GetValue(0), CultureInfo.InvariantCulture);
                        entryType = rd.IsDBNull(1) ? 0 : Convert.ToInt32(rd.GetValue(1), CultureInfo.InvariantCulture);
                    }
                }
                if (entryRef > 0 && entryType > 0)
                    regs.DeleteEntryByRefAndType(entryRef, entryType, tx);
            }
        }

        private static void ValidateEditableExistingSanadWithinTransaction(int shId, MySqlConnection conn, MySqlTransaction tx,
            out long existingShRef, out int existingAccId)
        {
            // The out values start at 0. When the header is not found they stay 0, and the caller
            // turns that into a user-facing error.
            existingShRef = 0;
            existingAccId = 0;
            if (shId <= 0) return;
            DateTime? existingDate = null;
            int existingFiscalYearId = 0;
            using (var cmd = new MySqlCommand(frmSanadTasded.csSql_SelectSanadGuardHeader, conn, tx))
            {
                cmd.Parameters.Add(new MySqlParameter(frmSanadTasded.cs_Sh_Id_param, MySqlDbType.Int32) { Value = shId });
                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read()) return;
                    existingShRef = rd.IsDBNull(0) ? 0L : Convert.ToInt64(rd.GetValue(0), CultureInfo.InvariantCulture);
                    if (!rd.IsDBNull(1)) existingDate = Convert.ToDateTime(rd.GetValue(1), CultureInfo.InvariantCulture).Date;
                    existingFiscalYearId = rd.IsDBNull(2) ? 0 : Convert.ToInt32(rd.GetValue(2), CultureInfo.InvariantCulture);
                }
            }
            // Checks the posting lock by the stored date. Then a type guard runs for the stored
            // fiscal year, throwing a user-facing error when it reports a lock, or when there is
            // no fiscal year the date must fall in an open year.
            if (existingDate.HasValue)
                RalveDor.Models.DaqiqPostingLockService.EnsureExistingEntryNotLocked(existingDate.Value, tx);
            if (existingFiscalYearId > 0)
            {
                using (var rt = new MySqlCommand(frmSanadTasded.csSql_SelectSanadTypeGuard, conn, tx))
                {
                    rt.Parameters.Add(new MySqlParameter(frmSanadTasded.csParam_FiscalYearId, MySqlDbType.Int32) { Value = existingFiscalYearId });
                    using (var rdr = rt.ExecuteReader())
                    {
                        if (rdr.Read() && Convert.ToInt32(rdr.GetValue(0), CultureInfo.InvariantCulture) != 0)
                        {
                            string typeName = Convert.ToString(rdr.GetValue(1) ?? string.Empty).Trim();
                            throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing<InvalidOperationException>(
                                new InvalidOperationException(frmSanadTasded.csFiscalYearLockedPrefix + (typeName.Length > 0 ? frmSanadTasded.csb_Space_ + typeName + frmSanadTasded.cs_TypeLockedSuffix : frmSanadTasded.csProtectionException)));
                        }
                    }
                }
            }
            else if (existingDate.HasValue)
                new FiscalYear().EnsureOpenFiscalYearOrThrow(existingDate.Value, null);

            // The account on the first invoice row linked to the voucher is returned, so the
            // caller can refuse to move an existing voucher to a different account.
            using (var cmd = new MySqlCommand(frmSanadTasded.csSql_SelectInvoicesForExistingSanad, conn, tx))
            {
                cmd.Parameters.Add(new MySqlParameter(frmSanadTasded.cs_Sh_Id_param, MySqlDbType.Int32) { Value = shId });
                using (var rd = cmd.ExecuteReader())
                {
                    if (rd.Read() && !rd.IsDBNull(0))
                        existingAccId = Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture);
                }
            }
        }

        private static string GetAccountNumberWithinTransaction(int accId, MySqlConnection conn, MySqlTransaction tx)
        {
            // Used only to build the account-mismatch message. Query errors return a prefixed id
            // instead of throwing, so the mismatch error itself is still raised.
            if (accId <= 0) return frmSanadTasded.cs_ProtectionStatusImported;
            try
            {
                using (var cmd = new MySqlCommand(frmSanadTasded.csSql_SelectSanadProtectionStatus, conn, tx))
                {
                    cmd.Parameters.Add(new MySqlParameter(frmSanadTasded.csParam_AccId, MySqlDbType.Int32) { Value = accId });
                    object result = cmd.ExecuteScalar();
                    string normalized = result == null || result == DBNull.Value ? string.Empty : Convert.ToString(result);
                    return string.IsNullOrWhiteSpace(normalized) ? frmSanadTasded.cs_ProtectionStatusRegular : normalized.Trim();
                }
            }
            catch (MySqlException)
            {
                return frmSanadTasded.csMissingColumnPrefix + accId.ToString();
            }
            catch (InvalidOperationException)
            {
                return frmSanadTasded.csMissingColumnPrefix + accId.ToString();
            }
        }

        private static void LogBusinessEvent(Sanad sanad, bool isEdit, MySqlTransaction tx)
        {
            // Writes the log row inside the posting transaction, so a rollback also removes the
            // log of a save that never committed.
            SystemRecord syslog = new SystemRecord();
            string details             = isEdit ? frmSanadTasded.cs_LogEditDetails : frmSanadTasded.cs_LogInsertDetails;
            string notesArabic         = frmSanadTasded.cs_LogDocNumberPrefix + sanad.ShCode + frmSanadTasded.cs_LogTypePrefix + SanadTypePolicy.GetTypeName(sanad.ShType) + frmSanadTasded.cs_LogDatePrefix + sanad.ShDate.ToString(frmSanadTasded.csb_DatePattern);
            var level                  = SystemRecord.RecordLevel.Info;
            string icon                = isEdit ? frmSanadTasded.cs_Edit : frmSanadTasded.cs_Save;
            string notesTable          = frmSanadTasded.csSanad;
            string rowIDInTable        = sanad.ShID.ToString();

            syslog.Insert(details, notesArabic, level, icon, notesTable, rowIDInTable, null, null, null, null, tx);
        }

        #endregion

        #region save
        private void Save()
        {
            // Disables the button for the whole run. The finally block enables it again only if
            // the save did not succeed.
            if (_isSavingSettlement) return;
            _isSavingSettlement = true;
            _btnSave.IsEnabled = false;
            try
            {
                if (_isEditPeriodLocked)
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.cs_EditNotAllowedTitle, !string.IsNullOrWhiteSpace(_editPeriodLockMessage) ? _editPeriodLockMessage : frmSanadTasded.cs_PeriodClosedForEdit);
                    return;
                }

                if (!PR.CanAdd && !PR.CanEdit)
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.Edit_PermSaveCaption, frmSanadTasded.cs_NoSavePermissionMessage + Environment.NewLine + frmSanadTasded.cs_NoSavePermissionHint);
                    return;
                }

                // Commits any open row edit and recalculates, so the checks below read current
                // totals and the rate box.
                _grid.CommitEdit(DataGridEditingUnit.Row, true);
                RecalcTotals();
                if (!RequireValidRate())
                    return;

                // Saving needs a positive total remainder, a positive pay-now total, a party
                // account and a cash box, checked in that order, each with its own warning.
                decimal totalRemaining = ParseMoney(_txtTotalRemaining?.Text);
                if (totalRemaining <= decimal.Zero)
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.cs_SaveFailureTitle, frmSanadTasded.cs_NoNetRemainingMessage + Environment.NewLine + frmSanadTasded.cs_NoNetRemainingHint);
                    return;
                }

                if (GetTotalPayNowBC() <= decimal.Zero)
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.cs_SaveFailureTitle, frmSanadTasded.cs_NoSettlementAmountMessage + Environment.NewLine + frmSanadTasded.cs_NoSettlementAmountHint);
                    return;
                }
                if (_accId <= 0)
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.cs_SaveFailureTitle, frmSanadTasded.cs_NoDebitAccountMessage + Environment.NewLine + frmSanadTasded.cs_NoDebitAccountHint);
                    return;
                }
                if (_cboCashBox.SelectedValue == null)
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.cs_SaveFailureTitle, frmSanadTasded.cs_NoCashBoxMessage);
                    return;
                }

                int settlementCurrencyId = GetSelectedCurrencyId();
                decimal settlementRate = GetDocumentRateBC();

                string warning;
                // The mixed-type check is repeated at save time. A locked type must also match the
                // type in the combo, which defaults to 2 when nothing is selected.
                int lockedTypeId = ResolveLockedTypeFromSelection(out warning);
                if (!string.IsNullOrEmpty(warning))
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.cs_Sh_TypeCaption, warning);
                    return;
                }
                int shType = MultiCurrencyUiService.SafeToInt(_cboShType.SelectedValue, 2);
                if (lockedTypeId > 0 && shType != lockedTypeId)
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.cs_Sh_TypeCaption, frmSanadTasded.cs_SelectedTypeMismatchMessage + SanadTypePolicy.GetTypeName(shType) + frmSanadTasded.cs_SelectedTypeMismatchExpectedPrefix + SanadTypePolicy.GetTypeName(lockedTypeId) + frmSanadTasded.cs_SelectedTypeMismatchSuffix + Environment.NewLine + frmSanadTasded.cs_SelectedTypeMismatchHint);
                    return;
                }

                decimal discountAmount = ParseMoney(_txtDiscount?.Text);
                if (discountAmount < decimal.Zero) discountAmount = decimal.Zero;

                // Turns the pay-now column, discount mode and discount amount into per-invoice
                // allocations. Their settlement and base totals drive the detail line and the
                // ledger discount.
                var allocations = _fxService.BuildAllocations(_dtInvoices, settlementCurrencyId, settlementRate, _chkDiscountTotal.IsChecked == true, discountAmount, _baseCurrencyId, SelectedDocumentDate());

                if (allocations.Count == 0)
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.cs_SaveFailureTitle, frmSanadTasded.cs_NoValidAllocationsMessage + Environment.NewLine + frmSanadTasded.cs_NoValidAllocationsHint);
                    return;
                }

                decimal totalPaidSettlement = allocations.Sum(a => a.PaidAmountSettlement);
                decimal totalDiscountSettlement = allocations.Sum(a => a.DiscountAmountSettlement);
                decimal totalPaidBC    = allocations.Sum(a => a.PaidAmountBC);
                decimal totalDiscountBCForRegs = allocations.Sum(a => a.DiscountAmountBC);
                DateTime effectiveDateForGuard = (SelectedDocumentDate() ?? DateTime.Now).Date;
                // Stops before any write when an allocation needs a cross-currency spot rate that
                // is missing for the document date.
                string missingSpotPair = _fxService.FindMissingCrossCurrencySpotRate(allocations, effectiveDateForGuard);
                if (!string.IsNullOrEmpty(missingSpotPair))
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.cs_RateMissingTitle,
                        frmSanadTasded.cs_RateMissingBeforeSavePrefix + missingSpotPair + frmSanadTasded.cs_RateMissingBeforeSaveMiddle + DaqiqFormats.FormatDate(effectiveDateForGuard) + frmSanadTasded.cs_RateMissingBeforeSaveSuffix + Environment.NewLine + frmSanadTasded.cs_RateMissingBeforeSaveHint + Environment.NewLine + frmSanadTasded.cs_RateMissingBeforeSaveHint2);
                    return;
                }

                decimal advanceExcessInSettlementCurrency = GetAdvanceExcessAmount();
                // Converts the advance to base currency with the box rate. For example, an advance
                // of 25 at rate 4 gives 100.
                decimal advanceExcessBC = settlementCurrencyId == _baseCurrencyId
                    ? advanceExcessInSettlementCurrency
                    : Math.Round(advanceExcessInSettlementCurrency * settlementRate, 6, MidpointRounding.AwayFromZero);

                // Throws when the document date has no open fiscal year. The outer catch turns
                // that into an error dialog.
                int shFiscalYearId = new FiscalYear().EnsureOpenFiscalYearOrThrow(effectiveDateForGuard, null);

                var sanad = new Sanad
                {
                    ShID         = _editShId, ShRef = _editingShRef,
                    ShCode       = _txtSanadCode.Text?.Trim() ?? string.Empty,
                    ShType       = shType,
                    ShDate       = effectiveDateForGuard,
                    ShCashBoxID  = Convert.ToInt32(_cboCashBox.SelectedValue),
                    UserID       = AppSettings2.Default.CurrentUserID,
                    FiscalYearID = shFiscalYearId,
                    CenterID     = AppSettings2.Default.CurrentCostCenterID,
                    ShNotes      = _txtNotes.Text?.Trim() ?? string.Empty,
                    CurrencyID       = settlementCurrencyId,
                    BaseCurrencyID   = _baseCurrencyId,
                    ExchangeRate     = settlementRate,
                    RateDate         = effectiveDateForGuard,
                    RateType         = ClsExchange.DocumentRateTypeOfficial,
                    ExchangeRateID   = _settlementExchangeRateID,
                    RateSource       = string.IsNullOrWhiteSpace(_settlementRateSource) ? (settlementCurrencyId == _baseCurrencyId ? frmSanadTasded.csRateSourceDaqiq : frmSanadTasded.csRateSourceExplicit) : _settlementRateSource,
                    EntrySource      = frmSanadTasded.csEntrySource,
                };
                // A new voucher gets a fresh code here, so the saved code can differ from the one
                // shown when the screen opened. An edit keeps the displayed code.
                if (!_isEditMode) sanad.GenerateNewSanadCode();

                sanad.InitializeDetailsTable();
                // The voucher has one detail line: the party account debited with paid plus
                // advance in base currency, with the settlement-currency amount stored only for
                // foreign currencies.
                DataRow row = sanad.Dt_Details.NewRow();
                row[frmSanadTasded.cs_AccId_param] = _accId;
                row[frmSanadTasded.cs_Sh_DebS_param] = totalPaidBC + advanceExcessBC;
                if (sanad.Dt_Details.Columns.Contains(frmSanadTasded.csDetailKindColumn))
                    row[frmSanadTasded.csDetailKindColumn] = totalPaidBC + advanceExcessBC;
                if (sanad.Dt_Details.Columns.Contains(frmSanadTasded.csDebSOriginalCurrencyColumn))
                    row[frmSanadTasded.csDebSOriginalCurrencyColumn] = settlementCurrencyId == _baseCurrencyId
                        ? decimal.Zero
                        : totalPaidSettlement + advanceExcessInSettlementCurrency;
                row[frmSanadTasded.csCurrencyIdColumn]     = settlementCurrencyId;
                row[frmSanadTasded.csBaseCurrencyID] = _baseCurrencyId;
                row[frmSanadTasded.cs_ExchangeRate_param]   = settlementRate;
                var settlementKind = _chkDiscountTotal.IsChecked == true
                    ? frmSanadTasded.cs_DiscountTotalCaption
                    : frmSanadTasded.cs_KindPerInvoiceDiscount;
                string currencyName = GetSelectedCurrencyName();
                row[frmSanadTasded.cs_SanadNotes_param] = string.Format(frmSanadTasded.cs_Sb_AppendFormat, allocations.Count, settlementKind, DaqiqFormats.FormatMoney(totalDiscountSettlement, 2), currencyName)
                    + (advanceExcessInSettlementCurrency > decimal.Zero ? frmSanadTasded.cs_SanadAdvancePrefix + DaqiqFormats.FormatMoney(advanceExcessInSettlementCurrency, 2) + Localization2.UiStrings.FieldSeparator() + currencyName : string.Empty);
                sanad.Dt_Details.Rows.Add(row);

                // The cash box and then the party account must both accept the settlement
                // currency. Either failure stops the save with the service's message.
                var currencyCheck = new ItemEditor.AccountCurrencyService(sanad.xClsDb);
                string currencyCheckMessage;
                if (!currencyCheck.CheckCurrency(sanad.ShCashBoxID, settlementCurrencyId, _baseCurrencyId, out currencyCheckMessage))
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.csCurrencyCheckTitle, currencyCheckMessage);
                    return;
                }
                if (!currencyCheck.CheckCurrency(_accId, settlementCurrencyId, _baseCurrencyId, out currencyCheckMessage))
                {
                    DaqiqDialogs.Warn(this, frmSanadTasded.csCurrencyCheckTitle, currencyCheckMessage);
                    return;
                }
                // Can throw on cost-center rules. The exception reaches the outer catch before any
                // transaction starts.
                new ProjectCostCenterValidationService(sanad.xClsDb).EnsureCanPostSanadDetails(sanad.CenterID, sanad.Dt_Details);

                if (!sanad.xClsDb.CheckConn())
                {
                    DaqiqDialogs.Error(this, frmSanadTasded.cs_NoConnectionTitle, frmSanadTasded.cs_NoConnectionMessage, frmSanadTasded.Edit3_CopyDetails);
                    return;
                }

                var accountsForRegs = _fxService.BuildSettlementPartyLines(allocations, _accId, settlementCurrencyId, _baseCurrencyId, advanceExcessBC, sanad.CenterID);

                // The ids are captured before the first try so each Attempt starts from them, even
                // though the failed first run may have set ShID before its rollback.
                int preAttemptShId = sanad.ShID;
                long preAttemptShRef = sanad.ShRef;
                try
                {
                    Attempt();
                }
                catch (Exception innerEx)
                    when ((innerEx.Message ?? string.Empty).Contains(frmSanadTasded.csNoPermOverrideMarker))
                {
                    string reason = innerEx.Message.Replace(frmSanadTasded.csNoPermOverrideMarker, string.Empty).Trim();
                    if (!FrmSupervisorPin.Require(frmSanadTasded.cs_PermissionRequiredPrefix + reason))
                    {
                        DaqiqDialogs.Warn(this, frmSanadTasded.cs_SupervisorPinDeniedTitle, reason + Environment.NewLine + Environment.NewLine + frmSanadTasded.cs_SupervisorPinDeniedHint);
                        return;
                    }
                    sanad.AllowNegativeCashOverride = true;
                    Attempt();
                }

                void Attempt()
                {
                    sanad.ShID = preAttemptShId;
                    sanad.ShRef = preAttemptShRef;
                    sanad.xClsDb.InTransaction((conn, tx) =>
                    {
                        // An edit first re-checks the stored voucher and its account inside the
                        // transaction. It then updates the header, logs, purges the ledger lines
                        // of the old heads, and deletes the voucher's ledger head rows before
                        // reposting.
                        if (_isEditMode)
                        {
                            long existingShRef; int existingAccId;
                            ValidateEditableExistingSanadWithinTransaction(sanad.ShID, conn, tx, out existingShRef, out existingAccId);
                            if (existingShRef <= 0)
                                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing<InvalidOperationException>(
                                    new InvalidOperationException(frmSanadTasded.cs_SanadHeaderNotFoundPrefix + (sanad.ShCode ?? string.Empty) + frmSanadTasded.cs_SanadHeaderNotFoundMiddle + sanad.ShID.ToString() + frmSanadTasded.cs_SanadHeaderNotFoundSuffix + Environment.NewLine + frmSanadTasded.cs_SanadHeaderNotFoundHint));
                            if (existingAccId > 0 && existingAccId != _accId)
                                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing<InvalidOperationException>(
                                    new InvalidOperationException(frmSanadTasded.cs_SanadInvoiceAccountMismatchPrefix + (sanad.ShCode ?? string.Empty) + frmSanadTasded.cs_SanadInvoiceAccountMismatchSecondPrefix + GetAccountNumberWithinTransaction(existingAccId, conn, tx) + frmSanadTasded.cs_SanadInvoiceAccountMismatchSecondMiddle + existingAccId.ToString() + frmSanadTasded.cs_SanadInvoiceAccountMismatchNameSeparator + (_accName ?? string.Empty) + frmSanadTasded.cs_SanadInvoiceAccountMismatchSecondMiddle + _accId.ToString() + frmSanadTasded.cs_SanadInvoiceAccountMismatchAmountPrefix + (totalPaidBC + advanceExcessBC).ToString(frmSanadTasded.csFormat_Money, CultureInfo.InvariantCulture) + frmSanadTasded.cs_SanadInvoiceAccountMismatchSecondSuffix + Environment.NewLine + frmSanadTasded.cs_SanadInvoiceAccountMismatchSecondHint));

                            sanad.ShRef = existingShRef;
                            sanad.Update(tx);
                            LogBusinessEvent(sanad, true, tx);

                            List<int> oldRegHeadIds = ReadPostedAccountIdsWithinTransaction(sanad.ShID, conn, tx);
                            if (_editingFxRegHeadId > 0 && !oldRegHeadIds.Contains(_editingFxRegHeadId))
                                oldRegHeadIds.Add(_editingFxRegHeadId);
                            PurgeRegsLinesForHeads(oldRegHeadIds, conn, tx);
                            using (var conR = new MySqlCommand(frmSanadTasded.csSql_DeleteRegsHeadForSanad, conn, tx))
                            {
                                conR.Parameters.Add(new MySqlParameter(frmSanadTasded.cs_Sh_Id_param, MySqlDbType.Int32) { Value = sanad.ShID });
                                conR.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            sanad.Insert(tx);
                            LogBusinessEvent(sanad, false, tx);
                        }

                        // Everything after this line runs for new and edited vouchers alike: the
                        // remainder guard, the ledger repost with its discount kind, realized FX,
                        // settlement rows and average-rate FX, all in the same transaction.
                        _fxService.EnsureAllocationsWithinRemaining(allocations, sanad.ShID, tx);

                        int regHeadId = new Regs().RepostSanadDocument(sanad, accountsForRegs, tx, totalDiscountBCForRegs,
                            sanad.ShType == 2
                                ? Sanad.TasdedDiscountKind.SalesOrVoucher   // تحصيل = خصم مسموح
                                : Sanad.TasdedDiscountKind.PurchaseOrCash); // تسديد = خصم مكتسب
                        int fxRezId = _fxService.PostRealizedFxEntry(sanad, _accId, allocations, tx);
                        _fxService.InsertSettlementRows(sanad, allocations, fxRezId > 0 ? (int?)fxRezId : null, tx);
                        int voucherFxRegHeadId = _fxService.PostVoucherAverageRateRealizedFx(sanad, regHeadId, new[] { _accId }, tx);
                        // The ledger, FX and voucher-FX heads give the accounts touched, which are
                        // later used to warn about postings on hidden chart accounts.
                        _lastPostedAccountIds = _fxService.ReadPostedAccountIds(new[] { regHeadId, fxRezId, voucherFxRegHeadId }, tx);
                        _editingFxRegHeadId = fxRezId;
                        _editShId = sanad.ShID; _editingShRef = sanad.ShRef;
                    });
                }

                // Runs only after the transaction committed. It notifies, confirms with the
                // voucher code and invoice count, marks the surface saved, clears dirty tracking,
                // and raises SavedOk.
                ChartFamilyService.NotifyIfPostedOnHidden(_lastPostedAccountIds);
                DaqiqDialogs.ShowAlert(this,
                    (_isEditMode ? frmSanadTasded.cs_SanadUpdatedMessage : frmSanadTasded.cs_SanadSavedMessage) + (sanad.ShCode ?? string.Empty) + Localization2.UiStrings.ArabicWordsSeparator() + allocations.Count.ToString() + frmSanadTasded.cs_InvoicesCountSuffix,
                    true);
                WasSaved = true;
                _tracker.Reset();
                SavedOk?.Invoke();
            }
            catch (Exception ex)
            {
                // Every failure from the checks, guards or posting is logged, and the user sees a
                // friendly message built from the exception.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, frmSanadTasded.cs_SaveSettlementOperation, frmSanadTasded.csEntrySource, null, frmSanadTasded.csSaveSettlementFailedLog, null, null, null, DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, frmSanadTasded.csEditingFlagName, DaqiqErrorHandling.ToUserFriendlyMessage(ex, frmSanadTasded.csSaveSettlementErrorMessage, DaqiqErrorCategory.Posting), frmSanadTasded.cs_CopyErrorText, ex);
            }
            finally
            {
                _isSavingSettlement = false;
                if (!WasSaved)
                    _btnSave.IsEnabled = true;
            }
        }
        #endregion

        #region whatsapp
        private void SendWhatsApp()
        {
            // Commits the grid and recalculates so the message uses current figures. The shared
            // amount is net plus a non-negative advance, falling back to the pay-now total, and
            // the amount left is the total remainder minus the pay-now total, floored at 0.
            if (_accId <= 0) { DaqiqDialogs.Warn(this, frmSanadTasded.cs_SaveFailureTitle, frmSanadTasded.cs_NoAccountMessage); return; }
            try
            {
                _grid?.CommitEdit(DataGridEditingUnit.Row, true);
                RecalcTotals();
                var contact = DaqiqAccountContactService.Load(_accId);
                string accName = !string.IsNullOrWhiteSpace(_accName)
                    ? _accName
                    : (contact != null && !string.IsNullOrWhiteSpace(contact.AccountName) ? contact.AccountName : frmSanadTasded.csUnknownAccountName);
                decimal shareAmount = ParseMoney(_txtNetAfterDiscount?.Text) + Math.Max(decimal.Zero, ParseMoney(_txtAdvanceExcess?.Text));
                if (shareAmount <= decimal.Zero)
                    shareAmount = GetTotalPayNowBC();
                decimal totalRemaining  = ParseMoney(_txtTotalRemaining?.Text);
                decimal totalWillRem    = GetTotalPayNowBC();
                decimal willRemain      = Math.Max(decimal.Zero, totalRemaining - totalWillRem);

                // The currency shown is the combo's display text, so the message uses the name the
                // user sees rather than an id.
                var cur = (this._cboCurrency != null && !string.IsNullOrWhiteSpace(this._cboCurrency.Text))
                              ? this._cboCurrency.Text.Trim() : frmSanadTasded.csDefaultCurrencyDisplay;
                var dt  = _dpDate?.SelectedDate ?? DaqiqFiscalYearContext.GetDefaultDocumentDate();
                var doc = !string.IsNullOrWhiteSpace(_txtSanadCode?.Text) ? _txtSanadCode.Text.Trim() : frmSanadTasded.csNoDocumentNumber;

                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [DaqiqWhatsAppTemplateService.ValAccountName]        = accName,
                    [DaqiqWhatsAppTemplateService.ValAmount]             = shareAmount.ToString(ClsMoneyService.MoneyDigitString, CultureInfo.InvariantCulture),
                    [DaqiqWhatsAppTemplateService.ValMainCurrency]       = cur,
                    [DaqiqWhatsAppTemplateService.ValDate]               = dt.ToString(frmSanadTasded.csb_DatePattern, CultureInfo.InvariantCulture),
                    [DaqiqWhatsAppTemplateService.ValDocumentNumber]     = doc,
                    [DaqiqWhatsAppTemplateService.ValVoucherRemainAmt]   = willRemain.ToString(ClsMoneyService.MoneyDigitString, CultureInfo.InvariantCulture)
                };
                string renderedTemplate = DaqiqWhatsAppTemplateService.Render(
                                          frmSanadTasded.cs_ControlTemplateMovedName, values, null);

                using (var dlg = new ProjectReports.ShareDialog(
                    frmSanadTasded.cs_SharingCaption,
                    contact != null ? contact.Display : accName,
                    contact != null ? contact.Phone : string.Empty,
                    renderedTemplate,
                    null, null, null))
                {
                    // Nothing is sent unless the dialog returns OK with at least one recipient.
                    // Each recipient gets the edited message, and only the last outcome is shown.
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || dlg.Recipients.Count == 0)
                        return;

                    var sharing = new WhatsAppShareService();
                    WhatsAppShareService.ShareOutcome lastOutcome = null;
                    foreach (string recipient in dlg.Recipients)
                        lastOutcome = sharing.ShareText(recipient, dlg.Message, true, frmSanadTasded.cs_ControlTemplateMovedName, values);
                    if (lastOutcome != null) DaqiqDialogs.ShowAlert(this, lastOutcome.UserMessage, true);
                }
            }
            catch (Exception ex) { DaqiqDialogs.Warn(this, frmSanadTasded.cs_WhatsAppTitle, ex.Message); }
        }
        #endregion

        private void RunUi(Action action, string source, string messageText)
        {
            // Logs under the given source and shows an error dialog with the given message. Used
            // for loading steps where the user must know the action failed.
            try { action(); }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, frmSanadTasded.cs_Prefix_4 + source, frmSanadTasded.csEntrySource, null, messageText, null, null, null, DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, frmSanadTasded.cs_SaveFailureTitle, messageText, frmSanadTasded.cs_Edit3_CopyDetails2, ex);
            }
        }

        private void RunUi(Action action, string source)
        {
            // Logs and turns the status label red without a dialog. Used for handlers that fire
            // often, such as typing, so a failure does not open repeated dialogs.
            try { action(); }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, frmSanadTasded.cs_Prefix_4 + source, frmSanadTasded.csEntrySource, null, frmSanadTasded.cs_UiActionCompleteMessagePrefix + source, null, null, null, DaqiqErrorSeverity.Error);
                if (_lblStatus != null)
                {
                    _lblStatus.Text = frmSanadTasded.cs_UiActionStoppedControlDisplay;
                    _lblStatus.Foreground = FormKit.DangerBrush();
                }
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RunUi(OnLoadedBody, frmSanadTasded.cs_SettlementScreenOpening, frmSanadTasded.csSettlementScreenOpenFailed);
        }

        private void OnLoadedBody()
        {
            // Loaded can fire again when the control is re-hosted, and this guard keeps the setup
            // to a single run.
            if (_lookupsLoaded)
                return;

            _pr = PermissionService.For(frmSanadTasded.csEntrySource);
            if (!PR.CanView)
            {
                DaqiqDialogs.Warn(this, frmSanadTasded.Edit_PermSaveCaption, frmSanadTasded.cs_SettlementViewDenied + Environment.NewLine + frmSanadTasded.cs_ContactAdministratorMessage);
                CancelRequested?.Invoke(); return;
            }

            // The order matters. Lookups set the base currency used when rows are built, the grid
            // must exist before the type lock reads it, currency defaults need the common invoice
            // currency, and a queued edit load runs last over those defaults.
            FillLookups();
            LoadHeaderData();
            _lookupsLoaded = true;
            PopulateGridFromScreenData();
            LoadDefaultHeader();
            LoadHeaderCurrencyDefaults();
            ApplyActionState();
            RecalcTotals();
            if (_pendingEditShId > 0)
            {
                int pendingShId = _pendingEditShId;
                _pendingEditShId = 0;
                LoadExistingSanadForEdit(pendingShId);
            }
            // Tracking is attached and reset after all setup and any edit load, so programmatic
            // loading does not count as unsaved changes.
            PreviewKeyDown += OnWindowKeyDown;
            _tracker.Attach(this);
            if (_grid != null) _tracker.TrackGrid(_grid);
            _tracker.Reset();
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // F3 saves from anywhere in the surface, and Ctrl+Q opens the rate help. Both mark the
            // key as handled.
            if (e.Key == Key.F3)
            {
                Save();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Q && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ShowCurrencyRateHintOnce();
                e.Handled = true;
            }
        }

        /// <summary>
        /// A date change drops the loaded-rate preference, so the rate is resolved again for the
        /// new date, unless the user kept a typed rate for the same currency.
        /// </summary>
        private void OnDateChanged(object sender, SelectionChangedEventArgs e) { RunUi(() => { _preferLoadedSettlementRate = false; RefreshRateAndTotals(); }, frmSanadTasded.cs_OnDateChanged); }
        private void OnDiscountChanged(object sender, TextChangedEventArgs e) { RunUi(() => RecalcTotals(), frmSanadTasded.csOnDiscountChanged); }
        private void OnShellHeaderChanged(object sender, RoutedEventArgs e) { RunUi(() => RecalcTotals(), frmSanadTasded.cs_OnShellHeaderChanged); }
        private void OnAdvanceHeaderChanged(object sender, TextChangedEventArgs e) { RunUi(() => RecalcTotals(), frmSanadTasded.cs_OnAdvanceHeaderChanged); }

        /// <summary>
        /// A typed rate becomes the new snapshot and is marked explicit for a foreign currency,
        /// with no rate-table id. The rows are enriched again so per-invoice figures use it.
        /// </summary>
        private void ApplyTypedRate()
        {
            _preferLoadedSettlementRate = false;
            _lastSettlementRate = GetTypedRate();
            _settlementExchangeRateID = null;
            _settlementRateSource = GetSelectedCurrencyId() == _baseCurrencyId ? frmSanadTasded.csRateSourceDaqiq : frmSanadTasded.csRateSourceExplicit;
            if (_dtInvoices != null && _dtInvoices.Rows.Count > 0)
            {
                _fxService.EnrichSettlementInvoices(_dtInvoices, SelectedDocumentDate());
                _commonInvoiceCurrencyId = _fxService.GetCommonInvoiceCurrencyId(_dtInvoices, _baseCurrencyId);
                _commonInvoiceCurrencyCode = _fxService.GetCommonInvoiceCurrencyCode(_dtInvoices);
            }
            RecalcTotals();
            _grid?.Items.Refresh();
        }

        /// <summary>
        /// Runs a full Save and reports WasSaved. That flag also stays true from any earlier
        /// successful save.
        /// </summary>
        public bool TrySaveFromCloseGuard()
        {
            Save();
            return WasSaved;
        }

        private static decimal ParseMoney(string text)
        {
            // Unparsable or empty input gives 0, which every caller treats as "no amount".
            return FormKit.ParseUserDecimal(text, decimal.Zero);
        }

        private static decimal ToDecimal(object value)
        {
            // Null, DBNull and values that cannot be converted or that overflow all give 0, so
            // sums over loosely typed columns never throw.
            if (value == null || value == DBNull.Value) return decimal.Zero;
            try
            {
                return Convert.ToDecimal(value);
            }
            catch (FormatException) { return decimal.Zero; }
            catch (InvalidCastException) { return decimal.Zero; }
            catch (OverflowException) { return decimal.Zero; }
        }

        /// <summary>
        /// Item of the voucher type combo. ToString returns Name so the item shows readable text
        /// wherever it is rendered without the display path.
        /// </summary>
        private sealed class ShTypeItem
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public override string ToString() => Name;
        }
    }
}
