/*
 * Manages the sale mode of an invoice form and relays header, footer and save actions.
 * RebindSalesTypeLookup builds the list of modes allowed for the current invoice type and
 * permissions, binds it, and picks a mode that is in the list. The two lookup handlers ask the
 * order dialog for restaurant modes and apply the result through ApplySaleModeDialogResult.
 * ResetOrderContextForMode then clears every order-context field that does not belong to the new
 * mode. The suppress and opening flags stop writes made by code to the lookup from re-entering the
 * handlers. The remaining helpers check and start the background save, pass header events to a
 * lazily created relay, and load the account summary off the UI thread.
 */
#region Using Directives
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.AppClasses.Data;
using RalveDor.AppClasses.Purchasing;
using RalveDor.AppClasses.Reporting;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.MelroliaBanking.Constants;
using RalveDor.AppForms.Payment;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppForms;
using RalveDor.AppForms.Items;
#endregion
namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        #region Private Fields
        /// <summary>
        /// Set once EnsureAdvancedInvoiceReady has extended the line schema and wired the sale-mode
        /// events; later calls then return at once.
        /// </summary>
        private bool _advancedInvoiceReady;
        /// <summary>
        /// True while code itself writes to the sale-mode lookup; both lookup handlers return while
        /// it is set, so those writes are not treated as user choices.
        /// </summary>
        private bool _suppressSalesTypeEvents;
        /// <summary>
        /// Set by the value-changed handler once it has handled a new pick; the next drop-down
        /// Closed event clears it and returns, so one pick never opens the dialog twice.
        /// </summary>
        private bool _suppressNextSalesTypeClosedDialog;
        /// <summary>
        /// True while the Closed handler shows the sale-mode dialog, so a second Closed event
        /// raised during that dialog is ignored.
        /// </summary>
        private bool _openingSalesTypeDialog;
        /// <summary>
        /// The sale-mode id that was last accepted, stored as the enum's int value.
        /// </summary>
        private int _lastCommittedSalesTypeId;
        private bool _invoiceProLookupRefreshEventsAttached;
        /// <summary>
        /// Static, so the value is shared by every instance of this form in the process.
        /// </summary>
        private static int _openPathWarmupRunning;
        private bool _isFiscalYearClosed;
        private int _fiscalYearId;
        private bool _priceTierOverriddenByUser;
        private int _hdrExpensesBearerId;
        private int _cashBoxId;
        private long _currentInvoiceProShiftId;
        private FrmItemPicker _itemPickerPopup;
        private decimal _hdrDiscount;
        private decimal? _hdrDiscountPercent;
        private decimal _hdrExpenses;
        private decimal _hdrAdditions;
        private decimal _hdrTaxAmount;
        private decimal _hdrWithholdingAmount;
        private decimal? _hdrWithholdingPercent;
        private decimal _hdrPaid;
        private decimal _hdrNet;
        private decimal _hdrRemaining;
        private bool _init;
        private bool _printAfterSave;
        private bool _isEditMode;
        private bool _loadingInvoice;
        private bool _suspendInitialHeaderDefaults;
        private bool _disposed;
        private int _currentInvoiceId;
        private int originalInvoiceType;
        private const int INV_OPENING = 4;
        private const int INV_STOCK_OUT = 5;
        private const int LegacyCashCustomerAccountId = 1045;
        private const int LegacyCashSupplierAccountId = 1047;
        private int? _resolvedCashCustomerAccountId;
        private int? _resolvedCashSupplierAccountId;
        private bool _cashPartyDefaultedForThisSave;
        private bool? _pickerShowAllUnits;
        private bool StockOut_RequireAccount;
        private bool StockOut_AllowPrices;
        private bool StockOut_AllowGift;
        private bool StockOut_AllowDiscount;
        private bool _detailsShown;
        private object _cellOldValueForAudit;
        private int _baseCurrencyId;
        private bool _loadingCurrencyUi;
        private long? _currentExchangeRateID;
        private bool _clearingAccountLookupState;
        private bool _currencyCountProbeReported;
        private long _draftVersion;
        private long _draftLastSavedVersion;
        private int _draftSaving;
        private SimpleUndoManager _undoManager;
        private bool _isUndoRedoInProgress;
        private const int UNDO_SAVE_COOLDOWN_MS = 300;
        private int errType;
        private int _loadErrType;
        private decimal customerCreditLimit;
        private decimal fhprevbalance;
        private bool _supervisorConfirmed;
        private PermissionRecord _permissionRecord;
        private Account.QuickAcc _lastQuickAdded;
        private FormHelpFlyoutService _helpFlyout;
        private DataTable _lastPickerSourceCache;
        private FrmItemPicker.PickedItem _pendingPickedItemContext;
        private ScaleLabelSaleMatchResult _pendingScaleLabelContext;
        private SimpleButton _btnAttachments;
        private FlyoutPanel flyDetails;
        private PanelControl flyDetailsCtrl;
        private FlowLayoutPanel flyDetailsBody;
        private TableLayoutPanel flyDetailsStack;
        private GridColumn _detailsLastColumn;
        private bool _draftRestoreChecked;
        private bool _auditLogLinesInNewInvoice;
        private FlyoutPanel flyAccount;
        private PanelControl flyAccountCtrl;
        private FlowLayoutPanel flyAccountBody;
        private TableLayoutPanel flyAccountStack;
        private bool _accountFlyoutShown;
        private LabelControl lblAccName;
        private LabelControl lblAccPhone;
        private LabelControl lblAccAddress;
        private LabelControl lblAccBalance;
        private LabelControl lblAccLastTrans;
        private LabelControl lblAccStatus;
        private SimpleButton btnCloseFlyout;
        private SimpleButton btnOpenStatement;
        private SimpleButton btnQuickPayment;
        private SimpleButton btnQuickReceipt;
        private int _currentAccountId;
        private bool _eventsHooked;
        private const string InvoiceProGridKey = "InvoicePro.Details";
        private string _gridDefaultLayout;
        private bool _applyingSmartColumnDefaults;
        private bool _smartColumnCaptureWired;
        private static bool _smartPlansExistCache;
        private bool _warrantyColumnEnabled;
        private bool _printForceAsk;
        private bool _closeDiscardConfirmed;
        private long _cleanInputStamp;
        private int? _sessionTierBeforeLoadedInvoice;
        private bool _masterDataLoadDone;
        private int? _prefillCenterId;
        private int? _prefillAccountId;
        private CheckEdit _chkShareWhatsApp;
        private const int LiveItemSearchDelayMs = 240;
        private const int LiveItemMinChars = 2;
        private System.Windows.Forms.Timer _liveItemTimer;
        private bool _liveItemWired;
        private int _liveBurstFromLen;
        private int _liveBurstStartTick;
        private int _liveBurstLastTick;
        private int _globalScannerLastTick;
        private bool _typeThemeWired;
        private const string StoreLookupOpExists = "FrmInvoicePro.StoreExistsInLookup";
        private const string StoreLookupOpFirstStore = "FrmInvoicePro.GetFirstAvailableStoreId";
        private const string StoreLookupOpAvailableQty = "FrmInvoicePro.GetAvailableQuantity";
        private bool _itemInspectorReadFailureLogged;
        private bool _medicalProfileReadFailureLogged;
        private bool _pharmacyAlternativesFailureLogged;
        private InvoiceAccountSummaryCardWpfSurface _accountCardWpfSurface;
        private System.Windows.Forms.Integration.ElementHost _accountCardHost;
        private XtraForm _proAccountFlyout;
        private InvoiceAccountSummaryCardWpfSurface _proAccountCardSurface;
        private int _lastAcceptedAccountId;
        private bool _revertingAccountNature;
        private bool _invoiceCodeFiscalYearFailureLogged;
        private bool _negativeCashRetryIsUpdate;
        private bool _saveFlowRunning;
        private bool _supervisorNegativeStockApproved;
        private const int MinCashRefundOverrideReasonLength = 5;
        private CashRefundOverrideRequiredException _pendingCashRefundRefusal;
        private bool _cashRefundRetryIsUpdate;
        private RepositoryItemTextEdit _repMeasure;
        private SimpleButton _btnMeasureCalculator;
        private bool _measureUiWired;
        private bool _measureColumnsShown;
        private InstallmentPlanDraft _installmentDraft;
        private bool _installmentHadStoredPlan;
        private bool _installmentLoadFailed;
        private bool _installmentsUiSuppress;
        private List<DiscountPlanDef> _discountPlansCache;
        private bool _discountPlansCacheIsEdit;
        private bool _discountPlansLoadWarned;
        private bool _itemCategoriesLoadWarned;
        private bool _applyingDiscountPlans;
        private PanelControl pnlHeader;
        private PanelControl pnlEntry;
        private PanelControl pnlBottom;
        private LabelControl lblInvoiceNo;
        private TextEdit txtInvoiceNo;
        private LabelControl lblDate;
        private DateEdit deDate;
        private LabelControl lblCurrency;
        private GridLookUpEdit LkpCurrency;
        private GridView viewCurrency;
        private SpinEdit SpnExchangeRate;
        private LabelControl lblAccount;
        private GridLookUpEdit accountLookup;
        private GridView viewAcc;
        private LabelControl lblStore;
        private GridLookUpEdit LkpStore;
        private GridView viewStore;
        private LookUpEdit LkpType;
        private LabelControl lblItem;
        private TextEdit txtItem;
        private GridControl gridControl;
        private GridView gridView;
        private PanelControl boxTotalInvoice;
        private LabelControl lblBoxTotal1;
        private SpinEdit spTotalInvoice;
        private PanelControl boxPrevBalance;
        private LabelControl lblBoxTotal2;
        private CheckEdit chkPrint;
        private CheckEdit chkQuickCash;
        private SimpleButton btnReturnFromInvoice;
        private ButtonEdit txtOriginInvoice;
        private CheckEdit chkInstallments;
        private SimpleButton btnInstallmentSchedule;
        private CheckEdit chkPricesIncludeTax;
        private SimpleButton btnNew;
        private SimpleButton btnSave;
        private SimpleButton btnDelete;
        private LabelControl lblType;
        private LabelControl labelControl3;
        private TextEdit txtPhone;
        private LabelControl labelControl2;
        private TextEdit txtAccName;
        private LabelControl labelControl1;
        private TextEdit txtAddress;
        private SpinEdit spPrevBalance;
        private PanelControl detailsPanel;
        private LabelControl lblQty;
        private SimpleButton BtnShowArbahItems;
        private MemoEdit txtNote;
        private LabelControl labelControl5;
        private GridLookUpEdit LkpCostCenter;
        private GridView gridView1;
        private LookUpEdit LkpPayType;
        private SimpleButton BtnAddAttachment;
        private LabelControl labelControl6;
        private LookUpEdit LkpSlaesType;
        private LookUpEdit LkpDefaultPriceType;
        private System.Windows.Forms.Integration.ElementHost _headerElementHost;
        private System.Windows.Forms.Integration.ElementHost _bottomElementHost;
        private InvoiceProHeaderWpfSurface _headerWpfSurface;
        private InvoiceProBottomWpfSurface _bottomWpfSurface;
        /// <summary>
        /// Set while the form writes its state into the WPF surfaces; WpfComboToDevEdit checks it
        /// so those writes are not copied back into the editors.
        /// </summary>
        private bool _syncingToWpf;
        /// <summary>
        /// Set while a change coming from the WPF surfaces is applied; ApplyPayTypeSelection then
        /// skips pushing the pay type back to WPF.
        /// </summary>
        private bool _syncingFromWpf;
        private bool _updatingHybridHostHeights;
        private bool _initialWpfSyncDone;
        private bool _lastMeasuredInstallmentsVisible;
        /// <summary>
        /// Static shift cache shared by all instances of the form, unlike the per-form fields
        /// above.
        /// </summary>
        private static PosShiftInfo _cachedShiftInfo;
        private static decimal _cachedShiftBalance;
        private static bool _shiftRefreshInFlight;
        private DataTable _lastWpfAccountsTable;
        private List<InvoiceAccountLookupItem> _cachedWpfAccountsList;
        #endregion

        #region Sales Type
        /// <summary>
        /// Runs the one-time setup: the schema step comes first, then event wiring. The ready flag
        /// is set last, so an exception in either step leaves it false and the next call tries
        /// again.
        /// </summary>
        private void EnsureAdvancedInvoiceReady()
        {
            if (_advancedInvoiceReady)
            {
                return;
            }

            EnsureLineSchema();
            WireSalesTypeEvents();
            _advancedInvoiceReady = true;
        }

        /// <summary>
        /// With no line table yet there is nothing to extend. Otherwise the advanced persistence
        /// helper adds its line columns to Lines.
        /// </summary>
        private void EnsureLineSchema()
        {
            if (Lines == null)
            {
                return;
            }

            _invoiceAdvancedPersistence.EnsureAdvancedLineSchema(Lines);
        }

        private void WireSalesTypeEvents()
        {
            // Returns without doing anything while the form is disposed or before the header panel
            // exists.
            if (IsDisposed || pnlHeader == null)
            {
                return;
            }

            if (LkpSlaesType != null)
            {
                // Each handler is removed before it is added, so calling this method again does
                // not subscribe the handler twice.
                LkpSlaesType.EditValueChanged -= OnSalesTypeEditValueChanged;
                LkpSlaesType.EditValueChanged += OnSalesTypeEditValueChanged;
                LkpSlaesType.Closed -= OnSalesTypeDropDownClosed;
                LkpSlaesType.Closed += OnSalesTypeDropDownClosed;
                LkpSlaesType.Properties.ShowFooter = false;
                LkpSlaesType.Properties.NullText = maa.quh.aG();
                // ImmediatePopup opens the list while the user types, and the Standard style
                // allows typing into the editor.
                LkpSlaesType.Properties.ImmediatePopup = true;
                LkpSlaesType.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
                // Binding the list also chooses and writes the starting mode, with the handlers
                // suppressed, before the panels are refreshed.
                RebindSalesTypeLookup();
                RefreshPanels();
            }
        }

        /// <summary>
        /// Handles a new pick in the sale-mode lookup. Picks made while loading, during init, or
        /// while code writes the value are ignored.
        /// </summary>
        private void OnSalesTypeEditValueChanged(object sender, EventArgs e)
        {
            if (_suppressSalesTypeEvents || LkpSlaesType == null || _loadingInvoice || _init)
            {
                return;
            }

            // The lookup's edit value is turned into an int (zero when it cannot be read) and cast
            // straight to the enum.
            InvoiceSaleMode newMode = (InvoiceSaleMode)ToIntOrZero(LkpSlaesType.EditValue);
            // The copy keeps the state from before the change, so it can be put back if the dialog
            // is cancelled or the result is refused.
            InvoiceOrderContextData currentContext = CloneOrderContext(_orderContext);
            InvoiceSaleMode currentMode = currentContext?.SaleMode ?? InvoiceSaleMode.Normal;
            // Choosing the mode that is already active only records it as committed; no dialog
            // opens and the invoice is not marked dirty.
            if (newMode == currentMode)
            {
                _lastCommittedSalesTypeId = (int)newMode;
                RefreshPanels();
                return;
            }

            _suppressNextSalesTypeClosedDialog = true;
            // The live context becomes a separate copy with the new mode, while currentContext
            // stays untouched for a possible restore.
            _orderContext = CloneOrderContext(currentContext);
            _orderContext.SaleMode = newMode;

            // Hall, TakeAway and Delivery open the order dialog with a copy of the context. A null
            // result means the user cancelled, and the previous context and lookup value are put
            // back.
            if (IsRestaurantMode(newMode))
            {
                InvoiceOrderContextData contextToAsk = CloneOrderContext(_orderContext);
                contextToAsk.SaleMode = newMode;
                InvoiceSaleModeDialogResult result = InvoiceSaleModeWindow.Ask(this, contextToAsk, IsServiceInvoiceType());
                if (result == null)
                {
                    _orderContext = currentContext ?? new InvoiceOrderContextData { SaleMode = currentMode };
                    SetSalesTypeValue(currentMode);
                    RefreshPanels();
                    return;
                }

                // On false, ApplySaleModeDialogResult has already restored the previous state, so
                // nothing is recorded and the invoice is not marked dirty.
                if (!ApplySaleModeDialogResult(result, currentContext, currentMode))
                {
                    return;
                }
            }
            else
            {
                // For a non-restaurant mode no dialog opens: fields that do not belong to the mode
                // are cleared, and the delivery details and lookup are updated.
                ResetOrderContextForMode(newMode);
                RefreshDeliveryDetails();
                SetSalesTypeValue(newMode);
            }

            // The committed id comes from the context, not from the pick. Example: Hall chosen,
            // but the dialog returns a service sale, so the context mode becomes Normal and Normal
            // is recorded.
            _lastCommittedSalesTypeId = (int)(_orderContext?.SaleMode ?? InvoiceSaleMode.Normal);
            RefreshPanels();
            MarkDirty();
        }

        /// <summary>
        /// Reopens the order dialog when the user closes the list on the restaurant mode that is
        /// already active, so the table or customer details can be edited.
        /// </summary>
        private void OnSalesTypeDropDownClosed(object sender, DevExpress.XtraEditors.Controls.ClosedEventArgs e)
        {
            if (_suppressSalesTypeEvents || _openingSalesTypeDialog || LkpSlaesType == null || _loadingInvoice || _init)
            {
                return;
            }

            if (_suppressNextSalesTypeClosedDialog)
            {
                _suppressNextSalesTypeClosedDialog = false;
                return;
            }

            // Only a close whose mode name matches a fixed name (compared case-insensitively)
            // continues; any other way of closing the list does nothing.
            if (e == null || !string.Equals(e.CloseMode.ToString(), maa.quh.EDQ(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            InvoiceSaleMode selectedMode = (InvoiceSaleMode)ToIntOrZero(LkpSlaesType.EditValue);
            InvoiceSaleMode originalMode = _orderContext?.SaleMode ?? InvoiceSaleMode.Normal;
            // A different mode is left to the value-changed handler, and a non-restaurant mode has
            // no dialog. Example: Hall active and Hall picked again opens the dialog; TakeAway
            // picked while Hall is active returns here.
            if (selectedMode != originalMode || !IsRestaurantMode(selectedMode))
            {
                return;
            }

            InvoiceOrderContextData currentContext = CloneOrderContext(_orderContext);
            InvoiceSaleMode restoreMode = currentContext?.SaleMode ?? selectedMode;
            try
            {
                // The finally block clears this flag even when the dialog or the apply step
                // throws, so later Closed events are not ignored for good.
                _openingSalesTypeDialog = true;
                InvoiceOrderContextData contextToAsk = CloneOrderContext(_orderContext);
                contextToAsk.SaleMode = selectedMode;
                InvoiceSaleModeDialogResult result = InvoiceSaleModeWindow.Ask(this, contextToAsk, IsServiceInvoiceType());
                if (result == null)
                {
                    _orderContext = currentContext ?? new InvoiceOrderContextData { SaleMode = restoreMode };
                    SetSalesTypeValue(restoreMode);
                    RefreshPanels();
                    return;
                }

                // Only an applied result is recorded and marks the invoice dirty; a refused result
                // has already restored itself.
                if (ApplySaleModeDialogResult(result, currentContext, restoreMode))
                {
                    _lastCommittedSalesTypeId = (int)(_orderContext?.SaleMode ?? InvoiceSaleMode.Normal);
                    RefreshPanels();
                    MarkDirty();
                }
            }
            finally
            {
                _openingSalesTypeDialog = false;
            }
        }

        /// <summary>
        /// Turns a dialog result into the live context. It returns false for a null result or a
        /// refused delivery, and true once the mode, context, invoice type and lookup have been
        /// updated.
        /// </summary>
        private bool ApplySaleModeDialogResult(InvoiceSaleModeDialogResult result, InvoiceOrderContextData previousContext, InvoiceSaleMode restoreMode)
        {
            if (result == null)
            {
                return false;
            }

            // A service sale always runs in Normal mode, whatever mode the dialog reported.
            InvoiceSaleMode selectedMode = result.IsServiceSale ? InvoiceSaleMode.Normal : result.SaleMode;
            // Delivery needs the CanSellDelivery permission. Without it the user is warned and the
            // previous context and lookup value are restored.
            if (selectedMode == InvoiceSaleMode.Delivery && !this.CurrentPermission.CanSellDelivery)
            {
                ShowWarningMessage(mab.quj.MI());
                _orderContext = previousContext ?? new InvoiceOrderContextData { SaleMode = restoreMode };
                SetSalesTypeValue(restoreMode);
                RefreshPanels();
                return false;
            }

            // The dialog's context replaces the live one; a null context becomes an empty one, so
            // the following writes never hit null.
            _orderContext = result.Context ?? new InvoiceOrderContextData();
            _orderContext.SaleMode = selectedMode;
            ResetOrderContextForMode(selectedMode);
            // A restaurant mode, when those modes are enabled for the business type, gets today's
            // date as business day if the dialog left it empty.
            if (IsRestaurantSaleModeActive(selectedMode))
            {
                _orderContext.BusinessDay = _orderContext.BusinessDay ?? DateTime.Today;
            }
            RefreshDeliveryDetails();
            ApplyServiceSaleType(result.IsServiceSale);
            // The mode is written again after the invoice-type switch, so the context ends on the
            // selected mode.
            _orderContext.SaleMode = selectedMode;
            SetSalesTypeValue(selectedMode);
            RefreshPanels();
            return true;
        }

        /// <summary>
        /// Switches the invoice type only between Sale and ServiceSale. Example: type Sale with
        /// isServiceSale true becomes ServiceSale; any other type, such as a purchase, is left
        /// unchanged.
        /// </summary>
        private void ApplyServiceSaleType(bool isServiceSale)
        {
            try
            {
                if (LkpType == null) return;
                int invoiceType = SafeConvert.ToInt(LkpType.EditValue);
                switch (invoiceType)
                {
                    case InvoiceTypePolicy.Sale:
                    case InvoiceTypePolicy.ServiceSale:
                    {
                        int targetType = isServiceSale ? InvoiceTypePolicy.ServiceSale : InvoiceTypePolicy.Sale;
                        // Nothing is written when the type already matches, so the type lookup's
                        // change events are not raised.
                        if (invoiceType == targetType) return;
                        LkpType.EditValue = targetType;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged as a UI error and the user gets an info message; the
                // exception does not reach the caller.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, mab.quj.Mi(), maa.quh.aDr(), null, mab.quj.MJ(), null, null, null, MelroliaErrorSeverity.Error);
                ShowInfoMessage(mab.quj.Mj());
            }
        }

        /// <summary>
        /// On the UI thread the type lookup is read first, then the loaded invoice's type, then 0.
        /// From another thread only the loaded invoice is read, so the control is never touched
        /// there.
        /// </summary>
        private bool IsServiceInvoiceType()
        {
            object invoiceType;
            if (!InvokeRequired)
            {
                invoiceType = LkpType?.EditValue ?? (object)(xInvoice?.InvoiceType ?? 0);
            }
            else
            {
                invoiceType = xInvoice?.InvoiceType ?? 0;
            }

            return SafeConvert.ToInt(invoiceType) == InvoiceTypePolicy.ServiceSale;
        }

        /// <summary>
        /// Matches the three restaurant modes by value alone, whatever the business-type settings
        /// say.
        /// </summary>
        private static bool IsRestaurantMode(InvoiceSaleMode saleMode)
        {
            return saleMode == InvoiceSaleMode.Hall
                || saleMode == InvoiceSaleMode.TakeAway
                || saleMode == InvoiceSaleMode.Delivery;
        }

        /// <summary>
        /// Same three modes, but false whenever restaurant sale modes are hidden for the business
        /// type. Example: with those modes hidden, Delivery counts here as not active, so its daily
        /// order number is cleared.
        /// </summary>
        private static bool IsRestaurantSaleModeActive(InvoiceSaleMode saleMode)
        {
            if (!MelroliaBusinessTypeService.IsRestaurantSaleModesVisible())
            {
                return false;
            }

            return saleMode == InvoiceSaleMode.Hall
                || saleMode == InvoiceSaleMode.TakeAway
                || saleMode == InvoiceSaleMode.Delivery;
        }

        /// <summary>
        /// Never returns null: a null source gives an empty context, and null text fields become
        /// empty strings in the copy.
        /// </summary>
        private static InvoiceOrderContextData CloneOrderContext(InvoiceOrderContextData source)
        {
            if (source == null)
            {
                return new InvoiceOrderContextData();
            }

            return new InvoiceOrderContextData
            {
                SaleMode = source.SaleMode,
                DailyOrderNo = source.DailyOrderNo,
                BusinessDay = source.BusinessDay,
                TableNo = source.TableNo,
                CustomerName = source.CustomerName ?? string.Empty,
                Phone = source.Phone ?? string.Empty,
                Address = source.Address ?? string.Empty,
                OrderNotes = source.OrderNotes ?? string.Empty,
                TelephonyCallID = source.TelephonyCallID,
                TelephonyCallerNumber = source.TelephonyCallerNumber ?? string.Empty
            };
        }

        /// <summary>
        /// Writes the lookup value with the handlers suppressed. The finally block turns
        /// suppression off even when the write throws.
        /// </summary>
        private void SetSalesTypeValue(InvoiceSaleMode saleMode)
        {
            if (LkpSlaesType == null)
            {
                return;
            }

            _suppressSalesTypeEvents = true;
            try
            {
                LkpSlaesType.EditValue = (int)saleMode;
            }
            finally
            {
                _suppressSalesTypeEvents = false;
            }
        }

        /// <summary>
        /// Builds the id/text table behind the sale-mode lookup. Normal is always the first row.
        /// </summary>
        private DataTable BuildSalesTypeTable(int invoiceType)
        {
            DataTable table = new DataTable(mab.quj.MK());
            table.Columns.Add(maa.quh.bWi(), typeof(int));
            table.Columns.Add(maa.quh.gN(), typeof(string));

            void AddSaleModeRow(InvoiceSaleMode saleMode, string text)
            {
                table.Rows.Add((int)saleMode, text);
            }

            // Sale invoices can add Hall and TakeAway (when restaurant modes are visible),
            // Delivery (with permission and visibility) and Quotation (with permission). Purchase
            // invoices add only PurchaseOrder, and any other type lists Normal alone.
            bool isSale = MelroliaInvoiceKinds.IsSale(invoiceType);
            bool isPurchase = MelroliaInvoiceKinds.IsPurchase(invoiceType);
            AddSaleModeRow(InvoiceSaleMode.Normal, maa.quh.lS());
            if (isSale)
            {
                if (MelroliaBusinessTypeService.IsRestaurantSaleModesVisible())
                {
                    AddSaleModeRow(InvoiceSaleMode.Hall, maa.quh.ls());
                    AddSaleModeRow(InvoiceSaleMode.TakeAway, maa.quh.lT());
                }

                if (CurrentPermission.CanSellDelivery && MelroliaBusinessTypeService.IsDeliverySaleModeVisible())
                {
                    AddSaleModeRow(InvoiceSaleMode.Delivery, maa.quh.lt());
                }

                if (CurrentPermission.CanConvertQuotation)
                {
                    AddSaleModeRow(InvoiceSaleMode.Quotation, maa.quh.lU());
                }
            }
            else if (isPurchase)
            {
                AddSaleModeRow(InvoiceSaleMode.PurchaseOrder, maa.quh.lu());
            }

            return table;
        }

        /// <summary>
        /// Turns the InvOfferSale text into a mode by comparing it with the same labels
        /// GetSaleModeLabel uses. A restaurant or delivery label counts only when that mode is
        /// visible; blank, unknown or hidden labels give Normal.
        /// </summary>
        private InvoiceSaleMode ResolveOfferSaleMode(int invoiceType)
        {
            if (!string.IsNullOrWhiteSpace(InvOfferSale))
            {
                string offer = InvOfferSale.Trim();
                if (offer == maa.quh.ls() && MelroliaBusinessTypeService.IsRestaurantSaleModesVisible())
                {
                    return InvoiceSaleMode.Hall;
                }
                if (offer == maa.quh.lT() && MelroliaBusinessTypeService.IsRestaurantSaleModesVisible())
                {
                    return InvoiceSaleMode.TakeAway;
                }
                if (offer == maa.quh.lt() && MelroliaBusinessTypeService.IsDeliverySaleModeVisible())
                {
                    return InvoiceSaleMode.Delivery;
                }
                if (offer == maa.quh.lU())
                {
                    return InvoiceSaleMode.Quotation;
                }
                if (offer == maa.quh.lu())
                {
                    return InvoiceSaleMode.PurchaseOrder;
                }
            }

            return InvoiceSaleMode.Normal;
        }

        /// <summary>
        /// A null table counts as not containing the mode.
        /// </summary>
        private bool TableHasSaleMode(DataTable table, InvoiceSaleMode saleMode)
        {
            return table != null
                && table.AsEnumerable().Any(row => Convert.ToInt32(row[maa.quh.bWi()]) == (int)saleMode);
        }

        /// <summary>
        /// Rebinds the lookup for the current invoice type and chooses a mode that the list
        /// contains. The type comes from the type lookup, then the loaded invoice, then Sale.
        /// </summary>
        private void RebindSalesTypeLookup()
        {
            if (LkpSlaesType == null)
            {
                return;
            }

            object typeValue = LkpType?.EditValue;
            if (typeValue == null)
            {
                typeValue = xInvoice?.InvoiceType ?? InvoiceTypePolicy.Sale;
            }

            int invoiceType = SafeConvert.ToInt(typeValue);
            DataTable table = BuildSalesTypeTable(invoiceType);
            _suppressSalesTypeEvents = true;
            try
            {
                LkpSlaesType.Properties.DataSource = table;
                LkpSlaesType.Properties.DisplayMember = maa.quh.gN();
                LkpSlaesType.Properties.ValueMember = maa.quh.bWi();
                LkpSlaesType.Properties.Columns.Clear();
                LkpSlaesType.Properties.Columns.Add(new LookUpColumnInfo(maa.quh.gN(), maa.quh.HAt()));
                LkpSlaesType.Properties.Columns.Add(new LookUpColumnInfo(maa.quh.bWi(), maa.quh.bWi(), 0) { Visible = false });

                // An existing context keeps its mode; without one, the mode comes from the offer
                // setting.
                InvoiceSaleMode mode = _orderContext?.SaleMode ?? ResolveOfferSaleMode(invoiceType);
                // A saved invoice, or one being edited or loaded, keeps a mode that the current
                // list no longer offers: a row is added for it so the stored value still shows.
                // Example: a Delivery invoice opened by a user without delivery permission.
                if ((_isEditMode || _loadingInvoice || (xInvoice != null && xInvoice.InvoiceID > 0))
                    && mode != default(InvoiceSaleMode)
                    && !TableHasSaleMode(table, mode))
                {
                    table.Rows.Add((int)mode, GetSaleModeLabel(mode));
                }

                // A mode that is still not listed falls back to the offer mode, then to the first
                // row, which is Normal. The context is then cleared to match the fallback.
                if (!TableHasSaleMode(table, mode))
                {
                    mode = ResolveOfferSaleMode(invoiceType);
                    if (!TableHasSaleMode(table, mode) && table.Rows.Count > 0)
                    {
                        mode = (InvoiceSaleMode)Convert.ToInt32(table.Rows[0][maa.quh.bWi()]);
                    }

                    ResetOrderContextForMode(mode);
                }

                // The value, committed id and context mode are written inside the suppressed
                // block, so the value-changed handler does not treat them as a user pick.
                LkpSlaesType.EditValue = (int)mode;
                _lastCommittedSalesTypeId = (int)mode;
                if (_orderContext == null)
                {
                    _orderContext = new InvoiceOrderContextData();
                }

                _orderContext.SaleMode = mode;
            }
            finally
            {
                _suppressSalesTypeEvents = false;
            }

            // The panels are refreshed after suppression is lifted.
            RefreshPanels();
        }

        /// <summary>
        /// Keeps only the context fields that fit the mode: table number for Hall, daily number and
        /// business day for active restaurant modes, customer name, phone and address for Delivery
        /// and TakeAway, and telephony data for Delivery alone.
        /// </summary>
        private void ResetOrderContextForMode(InvoiceSaleMode saleMode)
        {
            if (_orderContext == null)
            {
                _orderContext = new InvoiceOrderContextData();
            }

            _orderContext.SaleMode = saleMode;
            if (saleMode != InvoiceSaleMode.Hall)
            {
                _orderContext.TableNo = 0;
            }
            if (!IsRestaurantSaleModeActive(saleMode))
            {
                _orderContext.DailyOrderNo = null;
                _orderContext.BusinessDay = null;
            }

            if (saleMode != InvoiceSaleMode.Delivery
                && saleMode != InvoiceSaleMode.TakeAway)
            {
                _orderContext.CustomerName = string.Empty;
                _orderContext.Phone = string.Empty;
                _orderContext.Address = string.Empty;
            }
            if (saleMode != InvoiceSaleMode.Delivery)
            {
                _orderContext.TelephonyCallID = null;
                _orderContext.TelephonyCallerNumber = string.Empty;
            }

            switch (saleMode)
            {
                case InvoiceSaleMode.Normal:
                case InvoiceSaleMode.Quotation:
                case InvoiceSaleMode.PurchaseOrder:
                    _orderContext.TableNo = 0;
                    break;
            }
        }

        /// <summary>
        /// Returns the display label for a mode; Normal and any mode not listed get the Normal
        /// label.
        /// </summary>
        private string GetSaleModeLabel(InvoiceSaleMode saleMode)
        {
            switch (saleMode)
            {
                case InvoiceSaleMode.Hall:
                    return maa.quh.ls();
                case InvoiceSaleMode.TakeAway:
                    return maa.quh.lT();
                case InvoiceSaleMode.Delivery:
                    return maa.quh.lt();
                case InvoiceSaleMode.Quotation:
                    return maa.quh.lU();
                case InvoiceSaleMode.PurchaseOrder:
                    return maa.quh.lu();
                default:
                    return maa.quh.lS();
            }
        }

        private void RefreshPanels()
        {
            UpdateTypeButton();
            UpdateHeaderTitle();
        }
        #endregion

        #region Order Context Helpers
        /// <summary>
        /// Null input gives an empty string instead of throwing.
        /// </summary>
        private string TrimText(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Joins the order details into one line with a fixed separator, or returns an empty string
        /// when there are none. Example: Hall with daily order 12 and table 5 gives the mode label,
        /// order 12 and table 5.
        /// </summary>
        private string BuildOrderSummaryText()
        {
            var context = _orderContext ?? new InvoiceOrderContextData();
            var parts = new List<string>();
            InvoiceSaleMode mode = context.SaleMode;
            string modeText = GetSaleModeLabel(mode);

            // The mode label is added for any mode other than the enum's default value.
            if (mode != default(InvoiceSaleMode) || IsRestaurantSaleModeActive(mode))
            {
                parts.Add(mab.quj.Mk() + modeText);
            }

            // The daily number shows only for an active restaurant mode whose context says it
            // needs one, and only when it is above zero.
            if (IsRestaurantSaleModeActive(mode) && context.NeedsDailyOrderNo
                && context.DailyOrderNo.HasValue && context.DailyOrderNo.Value > 0)
            {
                parts.Add(mab.quj.ML() + context.DailyOrderNo.Value.ToString(CultureInfo.InvariantCulture));
            }

            if (mode == InvoiceSaleMode.Hall && context.TableNo > 0)
            {
                parts.Add(mab.quj.Ml() + context.TableNo.ToString(CultureInfo.InvariantCulture));
            }

            // Customer name, phone and address appear only for Delivery and TakeAway, each only
            // when not blank, and trimmed.
            if (mode == InvoiceSaleMode.Delivery || mode == InvoiceSaleMode.TakeAway)
            {
                if (!string.IsNullOrWhiteSpace(context.CustomerName))
                    parts.Add(mab.quj.MM() + context.CustomerName.Trim());
                if (!string.IsNullOrWhiteSpace(context.Phone))
                    parts.Add(maa.quh.XY() + context.Phone.Trim());
                if (!string.IsNullOrWhiteSpace(context.Address))
                    parts.Add(maa.quh.DmW() + context.Address.Trim());
            }

            if (!string.IsNullOrWhiteSpace(context.OrderNotes))
            {
                parts.Add(mab.quj.Mm() + context.OrderNotes.Trim());
            }

            return parts.Count > 0 ? string.Join(maa.quh.LB(), parts) : string.Empty;
        }
        #endregion

        #region Header and footer sync
        /// <summary>
        /// Save request: the open cell edit is committed, the invoice is checked, the payment
        /// dialog confirms the totals when asked for, and the background save then runs; with
        /// print set the saved invoice is printed afterwards.
        /// </summary>
        private void SaveAsync(bool print, bool showPaymentDialog)
        {
            // A second request while the background save runs, or while an invoice is loading, is
            // ignored.
            if (bgwSave.IsBusy || _loadingInvoice) return;
            // The open cell edit is closed and the row committed first, so the checks and
            // FillInvoiceFromForm see the last typed value.
            gridView?.CloseEditor();
            gridView?.UpdateCurrentRow();
            // Counts as an update only when in edit mode with a saved invoice id; the value goes
            // on to the credit check and the worker.
            bool isUpdate = _isEditMode && _currentInvoiceId > 0;
            // The checks run in this order and stop at the first failure, so later ones (credit
            // limit, unlinked-return override) do not run after an earlier one fails.
            if (!ValidateInvoice() || !ValidateFiscalYear() || !ValidateAccountNature() || !ValidateLinePrices()
                || !ValidatePolicyLimits() || !ValidateStockAvailability() || !ValidateInstallments(true)
                || !CheckCreditLimit(isUpdate) || !CheckUnlinkedReturnOverride())
                return;
            bool saveAndPrint = print;
            // The payment dialog can change the print choice through the ref argument. Cancelling
            // it stops the save before the invoice object is filled.
            if (showPaymentDialog && !ShowPaymentDialog(ref saveAndPrint)) return;
            FillInvoiceFromForm(true);
            _printAfterSave = saveAndPrint;
            // The update flag is passed as the worker's argument, and _printAfterSave is set
            // beforehand so the completion step can print.
            bgwSave.RunWorkerAsync(isUpdate);
        }

        // ─── Header surface events, carried out by the header relay ───
        private HeaderEventRelay _headerRelay;

        /// <summary>
        /// The relay is created on first use; the more-flyout reference is read from the header
        /// surface only then and is kept afterwards.
        /// </summary>
        private HeaderEventRelay HeaderRelay =>
            _headerRelay ?? (_headerRelay = new HeaderEventRelay { owner = this, more = _headerWpfSurface?.MoreFlyout });

        private void ShowSaleModeMenuFromWpf() => HeaderRelay.ShowSaleModeMenu();

        private void ShowPriceTierMenuFromWpf() => HeaderRelay.ShowPriceTierMenu();

        private void OnAccountSelectedFromWpf() => HeaderRelay.UpdatePriceTierButton(_headerWpfSurface, EventArgs.Empty);

        private void OnAccountNameTextChanged() => HeaderRelay.SyncAccountNameFromWpf(_headerWpfSurface, null);

        private void QueueItemBarcodeLiveSearch() => HeaderRelay.SyncItemBarcodeFromWpf(_headerWpfSurface, null);

        private void OnItemBarcodeKeyDownFromWpf(object sender, System.Windows.Input.KeyEventArgs e) => HeaderRelay.HandleItemBarcodeKey(sender, e);

        private void ApplyItemBarcodeLiveSearch(string query) => HeaderRelay.SearchItemPicker(query);

        private void OpenPickAccount() => HeaderRelay.PickAccount();

        private void OpenSuspendedSalesFromWpf() => HeaderRelay.PickSuspendedSale();

        private void BeginQuantityShortcutFromWpf(int step) => HeaderRelay.AdjustSelectedRows(step);

        /// <summary>The pay type chosen in the legacy lookup becomes the invoice's pay type and is shown on the header.</summary>
        private void ApplyPayTypeSelection(int payTypeId)
        {
            // The pay type is stored first. It is pushed back to the WPF header only when the
            // change did not come from WPF, which avoids an update loop.
            _payTypeId = payTypeId;
            if (!_syncingFromWpf) SyncPayTypeLookupToWpf();
            RefreshMoreFlyoutState();
        }

        private void OpenInlineCreateFromToolbarFromWpf() => HeaderRelay.InsertInvoiceRow();

        /// <summary>The open account flyout follows a newly chosen account.</summary>
        private System.Threading.Tasks.Task OpenFlyoutAsync() => LoadAccountDetailsAsync(SafeConvert.ToInt(accountLookup.EditValue));

        /// <summary>A shortcut badge of the footer shows the screen's help panel.</summary>
        private void ShowShortcutHelp(string key) => _helpFlyout.Show(BuildHelpContent());

        /// <summary>The header's picker button opens the item picker for several items.</summary>
        private void OpenPickItemsFromWpf() => OpenItemPicker(true);

        private void OnInstallmentsClick(object sender, EventArgs e) => OnInstallmentScheduleClick(sender, e);

        private void OpenProfitsOptions() => ShowProfitReport(this, EventArgs.Empty);

        /// <summary>Closes the item picker and the account and details flyouts the header opened.</summary>
        private void DismissHeaderPopups()
        {
            CloseItemPicker();
            CloseAccountFlyout();
            HideDetailsFlyout();
        }

        /// <summary>A typed amount in the user's number format; an invalid entry is reported and the fallback is used.</summary>
        private decimal ParseDecimalValue(string text, string invalidMessage, string fieldKey, decimal fallback)
        {
            // A blank entry returns the fallback without a warning; only text that fails to parse
            // warns the user.
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            if (RalveDor.AppForms.WpfNative.FormKit.TryParseUserDecimal(text, out decimal value)) return value;
            ShowWarningMessage(invalidMessage);
            return fallback;
        }

        /// <summary>Runs the work off the UI thread and hands its result to the callback on the UI thread.</summary>
        private async void RunInBackground<T>(Func<T> work, Action<T> onDone)
        {
            // The work runs on the thread pool. If it throws, the error is logged as a warning and
            // the callback is never called.
            T result;
            try
            {
                result = await System.Threading.Tasks.Task.Run(work);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, nameof(RunInBackground), ThisForm, null, null, null, null, null, MelroliaErrorSeverity.Warning);
                return;
            }
            // The callback is skipped once the form is disposed; otherwise it is marshalled to the
            // UI thread.
            if (IsDisposed) return;
            InvokeOnUi(() => onDone(result));
        }

        /// <summary>A key raised for the form (the header's shift buttons send F12 and F2) runs the form's shortcut handling.</summary>
        private void FrmInvoicePro_KeyDown(object sender, KeyEventArgs e)
        {
            // Builds a WM_KEYDOWN message (0x0100) for the key and passes it to ProcessCmdKey, so
            // keys forwarded from the header run the same shortcut handling as real key presses.
            Message msg = Message.Create(Handle, 0x0100, (IntPtr)e.KeyCode, IntPtr.Zero);
            if (ProcessCmdKey(ref msg, e.KeyData)) e.Handled = true;
        }

        /// <summary>The WPF combo's selected item id goes into the matching editor, unless the form is writing to WPF.</summary>
        private void WpfComboToDevEdit(System.Windows.Controls.ComboBox source, BaseEdit target)
        {
            // Only a lookup item with a positive id is copied; a cleared or placeholder selection
            // leaves the editor unchanged.
            if (source == null || target == null || _syncingToWpf) return;
            if (source.SelectedItem is InvoiceGeneralLookupItem item && SafeConvert.ToInt(item.ID) > 0)
                target.EditValue = SafeConvert.ToInt(item.ID);
        }

        /// <summary>The prices-include-tax switch changed: every line and the totals are worked out again.</summary>
        private void CalculateValues()
        {
            RecalculateGridRows();
            RecalculateInvoiceTotal();
        }

        /// <summary>Keeps the legacy quick-cash box in step with the state the footer reports.</summary>
        private void UpdateQuickCashState(bool isChecked)
        {
            // The box is written only when its state differs from the footer's; the flyout state
            // is refreshed either way.
            if (chkQuickCash != null && chkQuickCash.Checked != isChecked)
                chkQuickCash.Checked = isChecked;
            RefreshMoreFlyoutState();
        }

        /// <summary>
        /// Account panel: loading texts at once, then the summary read in the background; no
        /// account shows the empty-account state.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAccountDetailsAsync(int accountId)
        {
            // The scope object carries the form and account id into the callbacks that fill the
            // labels. An id of zero or less shows the empty-account state and loads nothing.
            AccountInfoScope scope = new AccountInfoScope { Form = this, accountId = accountId };
            if (accountId <= 0)
            {
                InvokeOnUi(scope.ApplyEmptyAccountLabels);
                return;
            }
            InvokeOnUi(scope.ApplyAccountLabels);
            AccountSummaryScope result = new AccountSummaryScope { Parent = scope };
            try
            {
                // The summary is read on the thread pool, so the database call does not block the
                // UI.
                result.summary = await System.Threading.Tasks.Task.Run(new Func<AccountInfo>(scope.LoadAccountSummary));
            }
            catch (Exception ex)
            {
                // A failed read is logged as a database warning with the account id, and the
                // labels stay at the loading texts.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, nameof(LoadAccountDetailsAsync), ThisForm, null, null, null, null, accountId.ToString(CultureInfo.InvariantCulture), MelroliaErrorSeverity.Warning);
                return;
            }
            // No summary, or a form closed meanwhile, leaves the labels unchanged; otherwise the
            // summary is applied on the UI thread.
            if (IsDisposed || result.summary == null) return;
            InvokeOnUi(result.ApplySummary);
        }
        #endregion
    }
}
