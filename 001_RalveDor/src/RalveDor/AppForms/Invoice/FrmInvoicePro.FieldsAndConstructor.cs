/*
 * Holds the invoice form's shared state and a set of its editing, layout and printing helpers. The
 * fields keep per-form state that other parts of the class read: pending per-line selections,
 * lookup and picker caches, the undo throttle, currency and discount-plan timestamps, and the grid
 * editors. The constructor builds the controls first, then sets the document kind, title, currency
 * UI, startup sequence and WPF hosts, and ends with an entry-bar layout pass. Keyboard quantity
 * steps flow from TryGetStepDirection and GetStepAmount through AdjustSelectedRows into
 * ApplyAmountToRow. ApplyAmountToRow then deletes or rewrites the row, recalculates totals, marks
 * the form dirty and records an undo snapshot through SaveUndoState.
 */
using RalveDor.AppClasses.Delivery;
using RalveDor.AppClasses.Calculator;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Warranty;
using RalveDor.AppForms.Files;
using RalveDor.AppForms.Invoice.PurchaseInvoice;
using RalveDor.AppForms.Invoice.PurchaseInvoice.Traders;
using RalveDor.AppForms.Invoice.SaleInvoice;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Roles;
using RalveDor.AppForms.UserControls;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.AppInterfaces;
using BCrypt.Net;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Menu;
using DevExpress.Utils.Menu;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraReports.UI;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;


namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm , IMelroliaGridLayoutOwner
    {
        private readonly InvoiceItemBehaviorResolverService _invoiceBehaviorResolver = new InvoiceItemBehaviorResolverService();
        private readonly InvoiceAdvancedPersistenceService _invoiceAdvancedPersistence = new InvoiceAdvancedPersistenceService();
        private readonly InvoiceBatchFefoAllocationService _invoiceBatchFefoAllocator = new InvoiceBatchFefoAllocationService();
        /// <summary>
        /// These three dictionaries are keyed by an int per invoice line and hold selections made
        /// before the invoice is saved: batch allocations, serial selections and composition
        /// usages.
        /// </summary>
        private readonly Dictionary<int, List<InvoiceBatchAllocation>> _pendingBatchAllocationsByLineNo = new Dictionary<int, List<InvoiceBatchAllocation>>();
        private readonly Dictionary<int, List<InvoiceSerialSelection>> _pendingSerialsByLineNo = new Dictionary<int, List<InvoiceSerialSelection>>();
        private readonly Dictionary<int, List<InvoiceCompositionUsage>> _pendingComponentsByLineNo = new Dictionary<int, List<InvoiceCompositionUsage>>();
        private InvoiceOrderContextData _orderContext = new InvoiceOrderContextData();
        private readonly global::ItemEditor.AccountCurrencyService _accountCurrencyPolicy = new global::ItemEditor.AccountCurrencyService(null);
        private readonly RalveDor.AppForms.Projects.ProjectCostCenterValidationService _projectCostCenterValidator = new RalveDor.AppForms.Projects.ProjectCostCenterValidationService();
        private int _payTypeId = 2;
        private string _pendingPrintTemplateCode = string.Empty;
        private List<InvoicePaymentSplit> _currentPaymentSplits = new List<InvoicePaymentSplit>();

        // Per-Account Pricing Tier State
        private int _currentTier = 1;
        private int _globalDefaultTier = 1;
        /// <summary>
        /// A value of -1 means no row is remembered. AdjustSelectedRows falls back to this handle
        /// only when it is non-negative and still a data row.
        /// </summary>
        private int _lastRowHandle = -1;
        private int _cellAuditRowHandle = -1;
        private string _cellAuditField = "";
        private readonly object _syncLock = new object();
        /// <summary>
        /// Keyed by a pair of ints and holds a decimal quantity for each pair.
        /// </summary>
        private Dictionary<(int, int), decimal> _originalQty = new Dictionary<(int, int), decimal>();
        private readonly Dictionary<int, DataRow> _itemsCache = new Dictionary<int, DataRow>();
        private readonly MultiCurrencyUiService _currencyUi = new MultiCurrencyUiService(new DatabaseAccess());
        private readonly DocumentCurrencyPermissionService _currencyPerms = new DocumentCurrencyPermissionService(new DatabaseAccess());
        private DataTable _dtCurrencies = new DataTable();
        private string _currentRateSource = "INVOICE_DATE";
        private readonly System.Windows.Forms.Timer _draftTimer = new System.Windows.Forms.Timer();
        private DateTime _lastDraftSavedAt = DateTime.MinValue;
        private System.Threading.CancellationTokenSource _draftCts = new System.Threading.CancellationTokenSource();
        private Stack<DataTable> _undoStack = new Stack<DataTable>();
        /// <summary>
        /// Together with _lastUndoOperation, this throttles SaveUndoState. A repeat of the same
        /// operation inside UNDO_SAVE_COOLDOWN_MS is dropped. Starting at DateTime.MinValue lets
        /// the first save always pass.
        /// </summary>
        private DateTime _lastUndoSaveTime = DateTime.MinValue;
        private string _lastUndoOperation = "";
        private readonly System.ComponentModel.BackgroundWorker bgwSave = new System.ComponentModel.BackgroundWorker();
        private readonly System.ComponentModel.BackgroundWorker bgwLoadInvoice = new System.ComponentModel.BackgroundWorker();
        private string errorMessage = string.Empty;
        private string _loadErrorMessage = string.Empty;
        private string _supervisorConfirmationType = "";
        private readonly string ThisForm = nameof(FrmInvoicePro);
        private readonly CostCenter xCostCenter = new CostCenter();
        private readonly Account xAccount = new Account();
        private readonly Stores xStores = new Stores();
        private readonly Item xItem = new Item();
        private readonly RalveDor.Invoice xInvoice = new RalveDor.Invoice();
        private readonly DatabaseAccess database = new DatabaseAccess();
        private readonly ClsMain xClsMain = ClsMain.Instance;
        private readonly DocumentAttachmentService _attachmentService = new DocumentAttachmentService();
        private readonly InvoiceItemPickerSourceService _invoicePickerSource = new InvoiceItemPickerSourceService();
        private string _lastPickerSourceCacheKey = string.Empty;
        private DateTime _lastPickerSourceCacheAt = DateTime.MinValue;
        private readonly ScaleLabelSupportService _scaleLabels = new ScaleLabelSupportService(null);
        /// <summary>
        /// Each form instance gets a new GUID in "N" format, which is 32 hex digits with no
        /// hyphens.
        /// </summary>
        private string _attachmentPendingToken = Guid.NewGuid().ToString("N");

        // UI Components managed globally
        private readonly RepositoryItemSpinEdit _repQty = new RepositoryItemSpinEdit();
        private readonly RepositoryItemSpinEdit _repMoney = new RepositoryItemSpinEdit();
        private readonly RepositoryItemSpinEdit _repDiscountPercent = new RepositoryItemSpinEdit();
        private readonly RepositoryItemCheckEdit _repCheck = new RepositoryItemCheckEdit();
        private readonly RepositoryItemButtonEdit _repDel = new RepositoryItemButtonEdit();
        private readonly RepositoryItemButtonEdit _repChangeItem = new RepositoryItemButtonEdit();
        private readonly RepositoryItemButtonEdit _repSerials = new RepositoryItemButtonEdit();
        private readonly RepositoryItemGridLookUpEdit _repUnit = new RepositoryItemGridLookUpEdit();
        private readonly RepositoryItemTextEdit _repBatchText = new RepositoryItemTextEdit();
        private readonly RepositoryItemDateEdit _repBatchDate = new RepositoryItemDateEdit();
        private readonly RepositoryItemSpinEdit _repExpiryAlertDays = new RepositoryItemSpinEdit();
        /// <summary>
        /// Unit lookup tables and their editors are both cached by the same ordinal, case-sensitive
        /// string key.
        /// </summary>
        private readonly Dictionary<string, DataTable> _unitLookupTablesByKey = new Dictionary<string, DataTable>(StringComparer.Ordinal);
        private readonly Dictionary<string, RepositoryItemGridLookUpEdit> _unitEditorsByKey = new Dictionary<string, RepositoryItemGridLookUpEdit>(StringComparer.Ordinal);
        private readonly Dictionary<int, int> _itemIdByItemUnitIdCache = new Dictionary<int, int>();
        /// <summary>
        /// Table-existence and column-set lookups are cached with case-insensitive keys, so names
        /// that differ only in letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, bool> _readOnlyTableExistsCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<string>> _readOnlyTableColumnsCache = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        private int _detailsLastRowHandle = -1;
        private Point _detailsLastHitPoint = Point.Empty;

        private InvoiceState _state = new InvoiceState();
        private string _currentAccountName = string.Empty;

        private readonly Dictionary<string, bool> _smartColumnDecision = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _permissionHiddenColumns = new HashSet<string>(StringComparer.Ordinal);

        // Typed-text buffer for live highlight in the picker
        private string _lastLiveTypedText = string.Empty;

        // Global scanner buffer – accumulates characters when focus is outside any edit.
        private string _globalScannerBuffer = string.Empty;

        // Paged picker cache (List view / SearchInventory)
        private readonly object _pickerPageCacheSync = new object();
        /// <summary>
        /// Each page entry records when it was cached, plus the page table and the total row count
        /// for the query. The row count lets paging work without a recount.
        /// </summary>
        private readonly Dictionary<string, (DateTime CachedAt, DataTable Table, int TotalCount)> _pickerPageCache
            = new Dictionary<string, (DateTime, DataTable, int)>(StringComparer.Ordinal);

        // Dedup store-lookup warnings so a broken lookup op doesn't toast on every grid event.
        private readonly HashSet<string> _storeLookupFailedOps = new HashSet<string>(StringComparer.Ordinal);

        // Correlation trace token for autosave instrumentation.
        private string _lastSaveTraceToken = string.Empty;

        private string _originInvoiceCodeDisplay = string.Empty;

        // ── Per-invoice discount plan cache ───────────────────────────
        private readonly RalveDor.Models.DiscountPlanService _discountPlanSvc
            = new RalveDor.Models.DiscountPlanService();
        /// <summary>
        /// The first timestamp records the document date the plans were loaded for. The second
        /// records the wall-clock time of the load, so a cache can be judged by either.
        /// </summary>
        private DateTime _discountPlansCacheDate = DateTime.MinValue;
        private DateTime _discountPlansCacheLoadedAt = DateTime.MinValue;

        private readonly Dictionary<int, int> _itemUnitCategoryCache = new Dictionary<int, int>();
        /// <summary>
        /// These start at -1 so that the first real measurement of width, DPI or account count
        /// always differs from the stored value.
        /// </summary>
        private int _lastMeasuredHostClientW = -1;
        private double _lastMeasuredHostDpi = -1.0;
        private int _lastWpfAccountsCount = -1;

        // Bucket signature the current grid VAT values were last auto-seeded from.
        private string _vatSeedBasisSignature = string.Empty;

        /// <summary>
        /// Keyed by DataRow reference, not by row values, so an entry belongs to one row object in
        /// the details table.
        /// </summary>
        private readonly Dictionary<DataRow, Tuple<int, int>> _inspectorSaleTiers = new Dictionary<DataRow, Tuple<int, int>>();
        private readonly List<PendingInspectorMasterPrice> _pendingInspectorMasterPrices = new List<PendingInspectorMasterPrice>();

        public FrmInvoicePro(string savedInvType, string savedInvOfferSale)
        {
            // WarmUpOpenPath and the input sentinel run before the controls exist, so they must
            // not touch form controls.
            WarmUpOpenPath();
            MelroliaUserInputSentinel.Ensure();
            using (MelroliaPerformanceScope.Begin(Messages.MessageTexts.InitializeComponentsScope(), 500))
            {
                // Controls are created inside a performance scope. Every later step in the
                // constructor relies on them existing.
                InitializeComponents();
            }
            ApplyGridPerformance();
            KeyPreview = true;
            KeyDown += OnHelpShortcutKeyDown;
            _helpFlyout = new FormHelpFlyoutService(this);
            InvType = savedInvType;
            InvOfferSale = savedInvOfferSale;
            // The title puts the offer/sale text and a separator in front of the invoice type, and
            // uses fallback texts for either part when it is empty. For example, with both values
            // set, the title is the offer/sale text, the separator, then the type. With neither
            // set, it is the empty-value text followed by the default form title.
            Text = (!string.IsNullOrEmpty(savedInvOfferSale) ? savedInvOfferSale + Localization2.UiStrings.PayTypeSeparator() : Localization2.UiStrings.EmptyValueText())
                + (!string.IsNullOrEmpty(savedInvType) ? savedInvType : Localization2.UiStrings.DefaultFormTitle());
            txtItem.Properties.NullValuePrompt = Messages.MessageTexts.ItemSearchPrompt();
            txtNote.Properties.NullValuePrompt = Messages.MessageTexts.NotePrompt();
            // The default date comes from the fiscal-year context rather than the clock.
            deDate.EditValue = MelroliaFiscalYearContext.GetDefaultDocumentDate();
            InitCurrencyUi();
            ApplyButtonTooltips();
            RunStartupSequence();
            InitializeWpfHosts();
            pnlEntry.Resize += OnEntryPanelResize;
            Shown += OnShownAdjustEntryBar;
            // The visibility handlers are attached only to currency controls that exist. Toggling
            // those controls changes the space left for the note box.
            if (SpnExchangeRate != null)
            {
                SpnExchangeRate.VisibleChanged += OnExchangeRateVisibleChanged;
            }
            if (LkpCurrency != null)
            {
                LkpCurrency.VisibleChanged += OnCurrencyVisibleChanged;
            }
            if (lblCurrency != null)
            {
                lblCurrency.VisibleChanged += OnCurrencyLabelVisibleChanged;
            }
            // The first layout pass happens here. Resize and Shown hooks are also registered
            // above.
            AdjustEntryBarLayout();
        }

        public void AdjustEntryBarLayout()
        {
            // Without the panel or any of the core entry controls, layout is skipped entirely and
            // no control is moved.
            if (pnlEntry == null || !pnlEntry.Visible || txtItem == null || txtNote == null || lblItem == null || lblQty == null)
            {
                return;
            }

            int panelWidth = pnlEntry.ClientSize.Width;
            // Panels 150 px wide or narrower keep the current positions instead of squeezing
            // controls.
            if (panelWidth <= 150)
            {
                return;
            }

            int panelHeight = pnlEntry.ClientSize.Height;
            int rightMargin = 14;
            // The right-hand side is laid out from the right edge inward: item label, item box,
            // optional calculator button, then the quantity label. Each control is vertically
            // centred in the panel.
            lblItem.Left = panelWidth - rightMargin - lblItem.Width;
            lblItem.Top = (panelHeight - lblItem.Height) / 2;

            // The item box gets 38% of the panel width, clamped to 300..500. A 1000 px panel gives
            // 380, a 2000 px panel gives 500, and a 600 px panel gives 300.
            int itemWidth = Math.Max(300, Math.Min(500, (int)(panelWidth * 0.38)));
            bool showCalculator = _btnMeasureCalculator != null && _btnMeasureCalculator.Visible;
            if (showCalculator)
            {
                // The calculator button and its 6 px gap come out of the item box, which never
                // drops below 260. For example, 380 minus (30 + 6) gives 344.
                itemWidth = Math.Max(260, itemWidth - (_btnMeasureCalculator.Width + 6));
            }

            int itemLeft = lblItem.Left - 8 - itemWidth;
            txtItem.Left = itemLeft;
            txtItem.Width = itemWidth;
            txtItem.Top = (panelHeight - txtItem.Height) / 2;

            int leftmostEntry = txtItem.Left;
            if (showCalculator)
            {
                _btnMeasureCalculator.Left = itemLeft - 6 - _btnMeasureCalculator.Width;
                _btnMeasureCalculator.Top = (panelHeight - _btnMeasureCalculator.Height) / 2;
                leftmostEntry = _btnMeasureCalculator.Left;
            }

            // The quantity label sits 12 px left of whichever entry control is leftmost, whether
            // the item box or the calculator button.
            lblQty.Left = leftmostEntry - 12 - lblQty.Width;
            lblQty.Top = (panelHeight - lblQty.Height) / 2;

            // The left side is laid out left to right from x = 14. Exchange rate, currency lookup
            // and currency label are each placed only if visible, and each one advances nextLeft
            // past itself.
            int nextLeft = 14;
            if (SpnExchangeRate != null && SpnExchangeRate.Visible)
            {
                SpnExchangeRate.Left = nextLeft;
                SpnExchangeRate.Top = (panelHeight - SpnExchangeRate.Height) / 2;
                nextLeft = SpnExchangeRate.Right + 8;
            }
            if (LkpCurrency != null && LkpCurrency.Visible)
            {
                LkpCurrency.Left = nextLeft;
                LkpCurrency.Top = (panelHeight - LkpCurrency.Height) / 2;
                nextLeft = LkpCurrency.Right + 8;
            }
            if (lblCurrency != null && lblCurrency.Visible)
            {
                lblCurrency.Left = nextLeft;
                lblCurrency.Top = (panelHeight - lblCurrency.Height) / 2;
                nextLeft = lblCurrency.Right + 14;
            }

            int noteMinLeft = nextLeft + 10;
            int noteRight = lblQty.Left - 6;
            // When the sales-type lookup is visible, the note cannot start left of it. Otherwise
            // the note may start right after the currency group.
            int salesTypeLeft = LkpSlaesType != null && LkpSlaesType.Visible ? LkpSlaesType.Left : noteMinLeft;
            int noteLeft = Math.Max(noteMinLeft, salesTypeLeft);
            // The note fills the gap only if the gap is wider than 40 px.
            if (noteRight > noteLeft + 40)
            {
                txtNote.Left = noteLeft;
                txtNote.Width = noteRight - noteLeft;
            }
            else
            {
                // In a narrow gap, a width of 70..180 is aligned against the quantity label, but
                // the left edge never goes below noteMinLeft. With noteRight 300 and noteMinLeft
                // 280, the width is Max(70, 20) = 70. The left edge is then Max(280, 230) = 280,
                // so the note ends up only 20 px wide.
                int noteWidth = Math.Max(70, Math.Min(180, noteRight - noteMinLeft));
                txtNote.Left = Math.Max(noteMinLeft, noteRight - noteWidth);
                txtNote.Width = noteRight - txtNote.Left;
            }
            txtNote.Top = (panelHeight - txtNote.Height) / 2;
        }

        public void LoadPredefinedDetails(DataTable sourceDetails, string headerNote = null)
        {
            // A null or empty source leaves the grid, note and totals untouched.
            if (sourceDetails == null || sourceDetails.Rows.Count == 0)
            {
                return;
            }

            // The advanced services and line schema are prepared before any row is created, so the
            // new rows get the full column set.
            EnsureAdvancedInvoiceReady();
            EnsureLineSchema();
            RegisterInvoiceColumns(xInvoice.Dt_Details);

            foreach (DataRow sourceRow in sourceDetails.Rows)
            {
                DataRow newRow = xInvoice.Dt_Details.NewRow();
                // Only columns whose names exist in the details table are copied. Other source
                // columns are ignored, and target columns missing from the source keep their
                // defaults. Rows are appended to any lines already present.
                foreach (DataColumn column in sourceDetails.Columns)
                {
                    if (xInvoice.Dt_Details.Columns.Contains(column.ColumnName))
                    {
                        newRow[column.ColumnName] = sourceRow[column.ColumnName];
                    }
                }
                xInvoice.Dt_Details.Rows.Add(newRow);
            }

            // A blank or whitespace-only header note does not overwrite the existing note.
            if (!string.IsNullOrWhiteSpace(headerNote) && txtNote != null)
            {
                txtNote.Text = headerNote;
            }

            // The grid is rebound and reformatted after all rows are added, then totals are
            // recalculated once for the whole batch.
            gridControl.DataSource = xInvoice.Dt_Details;
            MelroliaGridDecimalFormatHelper.ApplySmartDecimalFormat(InvoiceView, null);
            RecalculateTotals();
        }

        /// <summary>
        /// Offers only warranty certificates. It runs for a saved sale
        /// invoice with print permission, never for quotation-like or purchase-order-like
        /// documents, and only when a certificate exists.
        /// </summary>
        private void OfferWarrantyCertificates()
        {
            try
            {
                if (_permissionRecord == null || !_permissionRecord.CanPrint)
                {
                    return;
                }

                // A null invoice yields 0, so it exits here just like an unsaved invoice.
                int invoiceId = xInvoice?.InvoiceID ?? 0;
                if (invoiceId <= 0)
                {
                    return;
                }

                if (!MelroliaInvoiceKinds.IsSale(GetCurrentTypeId()))
                {
                    return;
                }

                if ((_orderContext?.IsQuotationLike ?? false) || (_orderContext?.IsPurchaseOrderLike ?? false))
                {
                    return;
                }

                WarrantyCertificateData certificate = global::App.InvoiceReports.GetWarrantyCertificate(invoiceId);
                if (certificate == null)
                {
                    return;
                }

                // When the remember-choice setting is on, no dialog is shown. The remembered
                // template is peeked, and any template other than Analytical builds the official
                // layout.
                if (MelroliaSettingsService.GetBool(Messages.MessageTexts.WarrantyRememberChoiceKey(), false))
                {
                    MelroliaPrintTemplate rememberedTemplate = MelroliaPrintChoiceDialog.PeekRememberedTemplate(this, Messages.MessageTexts.WarrantyPrintChoiceKey());
                    XtraReport report = global::App.InvoiceReports.BuildWarrantyReport(certificate, rememberedTemplate != MelroliaPrintTemplate.Analytical);
                    if (report != null)
                    {
                        // Disposing the report after PrintOrPreview returns frees it whether it
                        // was printed or previewed.
                        using (report)
                        {
                            MelroliaPrintCenterService.PrintOrPreview(report, Localization2.UiStrings.WarrantyCertificateDocument(), new MelroliaPrintOverrides { ForcePreview = ShouldShowPreview() });
                        }
                    }
                    // This return is reached even when no report was built, so the confirmation
                    // path below is never used while the setting is on.
                    return;
                }

                // The confirmation text embeds the certificate's line count, formatted with the
                // invariant culture.
                string message = Messages.MessageTexts.WarrantyConfirmPrefix()
                    + certificate.Lines.Count.ToString(CultureInfo.InvariantCulture)
                    + Messages.MessageTexts.WarrantyConfirmSuffix();
                if (!MelroliaDialogs.Confirm(this, Localization2.UiStrings.WarrantyPrintTitle(), message, Messages.MessageTexts.WarrantyConfirmPrint(), Localization2.UiStrings.WarrantySkipButton(), true, false))
                {
                    return;
                }

                PromptAndPrintCertificate(certificate);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, Messages.MessageTexts.WarrantyPrintOperation(), ThisForm, null, Messages.MessageTexts.WarrantyPrintErrorDetails(), null, null, null, MelroliaErrorSeverity.Error);
                ShowInfoMessage(Messages.MessageTexts.WarrantyPrintFailed());
            }
        }

        private void PromptAndPrintCertificate(WarrantyCertificateData certificate)
        {
            // Official is passed as the preselected template. The dialog is asked under the same
            // choice key that the remembered-choice path peeks.
            MelroliaPrintChoiceResult choice = MelroliaPrintChoiceDialog.Ask(this, MelroliaPrintTemplate.Official, Messages.MessageTexts.WarrantyPrintChoiceKey(), Localization2.UiStrings.WarrantyCertificateKind(), new MelroliaPrintChoiceText
            {
                WindowTitle = Messages.MessageTexts.WarrantyChoiceWindowTitle(),
                Heading = Messages.MessageTexts.WarrantyChoiceHeading(),
                OfficialTitle = Messages.MessageTexts.WarrantyOfficialTitle(),
                OfficialHint = Messages.MessageTexts.WarrantyOfficialHint(),
                AnalyticalTitle = Messages.MessageTexts.WarrantyAnalyticalTitle(),
                AnalyticalHint = Messages.MessageTexts.WarrantyAnalyticalHint(),
                SkipText = Messages.MessageTexts.WarrantySkipText()
            });
            if (choice.IsCancelled)
            {
                return;
            }

            // The same mapping as the remembered path applies: only Analytical produces the
            // non-official layout.
            XtraReport report = global::App.InvoiceReports.BuildWarrantyReport(certificate, choice.Template != MelroliaPrintTemplate.Analytical);
            if (report == null)
            {
                return;
            }

            using (report)
            {
                MelroliaPrintCenterService.PrintOrPreview(report, Localization2.UiStrings.WarrantyCertificateDocument(), new MelroliaPrintOverrides { ForcePreview = ShouldShowPreview() });
            }
        }

        private string GetPrintTemplateName(int templateIndex)
        {
            // Indexes 0, 1 and 2 have their own names. Any other value, including a negative one,
            // gets the default name.
            switch (templateIndex)
            {
                case 0:
                    return Localization2.UiStrings.PrintTemplateFirst();
                case 1:
                    return Localization2.UiStrings.PrintTemplateSecond();
                case 2:
                    return Localization2.UiStrings.PrintTemplateThird();
                default:
                    return Localization2.UiStrings.PrintTemplateDefault();
            }
        }

        private bool IsActiveEditorEmpty()
        {
            // When the grid editor is open on the barcode, code, name, note or batch column, the
            // input is reported as non-empty whatever it contains.
            if (gridView != null && gridView.ActiveEditor != null)
            {
                string fieldName = gridView.FocusedColumn?.FieldName;
                if (fieldName == Localization2.UiStrings.ItemBarcodeField()
                    || fieldName == Localization2.UiStrings.ItemCodeField()
                    || fieldName == Localization2.UiStrings.ItemNameField()
                    || fieldName == Localization2.UiStrings.ItemNoteField()
                    || fieldName == Localization2.UiStrings.BatchNumberField())
                {
                    return false;
                }
            }

            Control active = ActiveControl;
            // Walks down nested container controls to the innermost focused control.
            while (active is ContainerControl container && container.ActiveControl != null)
            {
                active = container.ActiveControl;
            }

            if (active is TextBoxBase textBox)
            {
                // Whitespace-only text counts as empty.
                return string.IsNullOrEmpty(textBox.Text?.Trim());
            }

            // SpinEdit is excluded, so a focused spin editor falls through and counts as empty.
            // Any control that is not a text box or a non-spin BaseEdit also counts as empty.
            if (active is BaseEdit edit && !(edit is SpinEdit))
            {
                return string.IsNullOrEmpty(edit.Text?.Trim());
            }

            return true;
        }

        private bool IsActiveInputEmpty()
        {
            return IsActiveEditorEmpty();
        }

        private bool TryGetStepDirection(Keys keyData, out int direction)
        {
            direction = 0;
            // Numpad keys are compared against the full key data, so they match only with no
            // modifier. Numpad plus with Ctrl returns false here.
            if (keyData == Keys.Add)
            {
                direction = 1;
                return true;
            }
            if (keyData == Keys.Subtract)
            {
                direction = -1;
                return true;
            }

            // The main-keyboard plus and minus keys are checked after the modifiers are masked
            // off. Ctrl and Shift therefore still reach GetStepAmount only through these keys.
            Keys keyCode = keyData & Keys.KeyCode;
            if (keyCode == Keys.Oemplus)
            {
                direction = 1;
                return true;
            }
            if (keyCode == Keys.OemMinus)
            {
                direction = -1;
                return true;
            }
            return false;
        }

        private decimal GetStepAmount(Keys keyData)
        {
            // Control takes precedence over Shift, so Ctrl+Shift steps by 10.
            bool control = (keyData & Keys.Control) == Keys.Control;
            bool shift = (keyData & Keys.Shift) == Keys.Shift;
            if (control)
            {
                return 10m;
            }
            if (shift)
            {
                return 0.10m;
            }
            return 1m;
        }

        private void ApplyAmountToRow(int rowHandle, decimal delta)
        {
            if (gridView == null)
            {
                return;
            }
            if (!gridView.IsDataRow(rowHandle))
            {
                return;
            }

            DataRow row = gridView.GetDataRow(rowHandle);
            if (row == null)
            {
                return;
            }

            decimal currentQty = SafeConvert.ToDecimal(row[Localization2.UiStrings.QuantityField()]);
            // ApplyMeasureStep turns the current quantity and delta into the new quantity.
            decimal newQty = ApplyMeasureStep(row, currentQty, delta);
            // A step that reaches zero or below deletes the line when deletion is allowed.
            // Otherwise the quantity is clamped to 1.
            if (newQty <= 0m)
            {
                if (CanDeleteLines())
                {
                    gridView.DeleteRow(rowHandle);
                    RecalculateInvoiceTotal();
                    MarkDirty();
                    SaveUndoState(Messages.MessageTexts.UndoDeleteLine());
                    if (_detailsShown)
                    {
                        RefreshDetailsForFocusedRow();
                    }
                    return;
                }
                newQty = 1m;
            }

            // _init is set only while the quantity is written and the row recalculated. The
            // finally block resets it even if recalculation throws.
            _init = true;
            try
            {
                row[Localization2.UiStrings.QuantityField()] = newQty;
                RecalculateGridRow(rowHandle);
            }
            finally
            {
                _init = false;
            }

            gridView.RefreshRow(rowHandle);
            RecalculateInvoiceTotal();
            MarkDirty();
            // The undo snapshot is taken after the change, so it captures the state that includes
            // this step.
            SaveUndoState(Messages.MessageTexts.UndoQuantityStep());
            if (_detailsShown)
            {
                RefreshDetailsForFocusedRow();
            }
        }

        private void SaveUndoState(string operation = "")
        {
            try
            {
                // During undo or redo, no snapshot is taken, so replaying a state does not push a
                // new one.
                if (_isUndoRedoInProgress)
                {
                    return;
                }
                if (Lines == null)
                {
                    return;
                }

                DateTime now = DateTime.Now;
                // Only a repeat of the same operation name inside the cooldown is skipped. A
                // different operation is always saved, however soon it comes.
                if ((now - _lastUndoSaveTime).TotalMilliseconds < UNDO_SAVE_COOLDOWN_MS && _lastUndoOperation == operation)
                {
                    return;
                }

                _lastUndoSaveTime = now;
                _lastUndoOperation = operation;
                _undoManager.SaveState(Lines);
            }
            catch (Exception)
            {
            }
        }

        private void AdjustSelectedRows(Keys keyData, int direction)
        {
            if (gridView == null)
            {
                return;
            }

            // Direction sets the sign. For example, Ctrl with the minus key gives 10 × -1 = -10.
            decimal step = GetStepAmount(keyData) * direction;
            int[] selectedRows = gridView.GetSelectedRows();
            if (selectedRows != null && selectedRows.Length != 0)
            {
                // Selected rows are processed from the highest handle down. A row deleted at zero
                // quantity then does not shift the handles of rows still to be processed.
                foreach (int rowHandle in selectedRows.OrderByDescending(h => h))
                {
                    ApplyAmountToRow(rowHandle, step);
                }
                return;
            }

            // Without a selection, the target falls back in order to the focused data row, then
            // the remembered row, then the last data row in the view.
            int focusedHandle = gridView.FocusedRowHandle;
            if (gridView.IsDataRow(focusedHandle))
            {
                ApplyAmountToRow(focusedHandle, step);
                return;
            }

            if (_lastRowHandle >= 0 && gridView.IsDataRow(_lastRowHandle))
            {
                ApplyAmountToRow(_lastRowHandle, step);
                return;
            }

            int lastIndex = gridView.DataRowCount - 1;
            if (lastIndex >= 0)
            {
                int lastHandle = gridView.GetRowHandle(lastIndex);
                if (gridView.IsDataRow(lastHandle))
                {
                    ApplyAmountToRow(lastHandle, step);
                }
            }
        }
    }
}
