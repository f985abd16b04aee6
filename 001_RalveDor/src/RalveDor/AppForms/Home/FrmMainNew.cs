/*
 * Opens child forms inside the main window's tabbed MDI area, reusing an already open child of the
 * same type unless that type allows multiple instances. Permission checks by form type name run
 * before opening. The permitted-open helpers then record that type name in _lastReportKeyForHelp,
 * which ShowReportGuide uses as its default selection when called without a key. Handle creation
 * is hooked in two ways: OnHandleCreated can cloak and force-paint this window's own handle under
 * a flag the navigation host can clear, and TrackHandleCreated attaches a per-form timing logger
 * to a child's HandleCreated event. RunActivation shows the activation dialog modally, then
 * re-validates the stored license, and guards against being re-entered.
 */
using App;
using DevExpress.Utils;
using DevExpress.Utils.Svg;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Navigation;
using DevExpress.XtraEditors;
using DevExpress.XtraTabbedMdi;
using RalveDor.AppClasses;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.AI;
using RalveDor.AppForms.HelpCenter;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using ItemEditor;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace RalveDor.AppForms.Home
{
    public partial class FrmMainNew : DevExpress.XtraEditors.XtraForm, IMelroliaMainWindow, IMainNavigationHost
    {
        private MelroliaMainWindowDuties _duties;
        private AccordionControlElement navBarItemRoles;
        private AccordionControlElement navBarItemRolePermissions;
        private AccordionControlElement navBarItemUsers;
        private AccordionControlElement navBarItemUserPermissions;
        private AccordionControlElement navBarItemBackup;
        private AccordionControlElement navBarItemRestore;
        private AccordionControlElement navBarItemSystemHealthCheck;
        private AccordionControlElement navBarItemDbMigrations;
        private AccordionControlElement navBarItemInvoiceAccountingTestSuite;
        private AccordionControlElement navBarItemSqlConsole;
        private AccordionControlElement navBarItemInitializeDB;
        private AccordionControlElement navBarItemCloudBackup;
        private AccordionControlElement navBarItemDbSettings;
        private AccordionControlElement navBarItemSkinSettings;
        private AccordionControlElement navBarItemSystemSettingsCenter;
        private AccordionControlElement navBarItemPrinterSettings;
        private AccordionControlElement navBarItemRestart;
        private AccordionControlElement navBarItemAiChat;
        private AccordionControlElement navBarItemAppGuide;
        private AccordionControlElement navBarItemReportsGuide;
        private AccordionControlElement navBarItemSupportCenter;
        private LabelControl _lblSyncStatus;
        private AccordionControlElement _navBarItemAssetClasses;
        private AccordionControlElement _navBarItemAssetEvents;
        private AccordionControlElement _navBarItemProjectFile;
        private AccordionControlElement _navBarItemContracts;
        private AccordionControlElement _navBarItemProjectCompletion;
        private AccordionControlElement _navBarItemProjectClose;
        private AccordionControlElement _navBarItemContractNew;
        private AccordionControlElement _navBarItemContractTemplates;
        private AccordionControlElement _navBarItemLeaseContracts;
        private AccordionControlElement _navBarItemProjectBilling;
        private AccordionControlElement _navBarItemProjectWages;
        private AccordionControlElement _navBarItemProjectExpense;
        private AccordionControlElement _navBarItemProjectSubcontractor;
        private AccordionControlElement _navBarItemProjectAdvance;
        private AccordionControlElement _navBarItemProjectCollection;
        private AccordionControlElement _navBarItemAssetImpairment;
        private AccordionControlElement _navBarItemAssetRegister;
        private AccordionControlElement _navBarItemAssetReconciliation;
        private AccordionControlElement _navBarItemDepreciationForecast;
        private bool _fillingFY;
        private FrmHomeWelcome _homeWelcomeTab;
        private bool _homeWelcomeOpenScheduled;
        private bool _developerToolsUnlocked;
        private AccordionControlElement navBarItemCompanyInfo;
        private AccordionControlElement navBarItemStores;
        private AccordionControlElement navBarItemUnits;
        private AccordionControlElement navBarItemItemCategories;
        private AccordionControlElement navBarItemCostCenters;
        private AccordionControlElement navBarItemAddProjectQuick;
        private AccordionControlElement navBarItemFiscalYears;
        private AccordionControlElement navBarItemCurrencies;
        private AccordionControlElement navBarItemExchangeRates;
        private AccordionControlElement navBarItemCurrencyRevaluation;
        private AccordionControlElement navBarItemAccountCategories;
        private AccordionControlElement navBarItemAccounts;
        private AccordionControlElement navBarItemAddAccount;
        private AccordionControlElement navBarItemAddSupplier;
        private AccordionControlElement navBarItemAddCustomer;
        private AccordionControlElement navBarItemAddEmployee;
        private AccordionControlElement navBarItemAddCashBox;
        private AccordionControlElement navBarItemAccountsQuickHub;
        private AccordionControlElement navBarItemPartyAccountsReview;
        private AccordionControlElement navBarItemWhatsAppHub;
        private AccordionControlElement navBarItemManualBalances;
        private AccordionControlElement navBarItemPostingAccountRules;
        private AccordionControlElement navBarItemPaymentCardTypes;
        private AccordionControlElement navBarItemAssetCards;
        private AccordionControlElement navBarItemInvestmentProperty;
        private AccordionControlElement navBarItemAssetDisposal;
        private AccordionControlElement navBarItemDepreciationRun;
        private AccordionControlElement navBarItemPayroll;
        private AccordionControlElement navBarItemLettersOfCredit;
        private AccordionControlElement navBarItemInstallmentInterestAmortization;
        private AccordionControlElement navBarItemProvisionsWizard;
        private AccordionControlElement navBarItemAccountReconciliation;
        private AccordionControlElement navBarItemDeferredTax;
        private AccordionControlElement navBarItemProductionOrder;
        private AccordionControlElement navBarItemProductionBoard;
        private AccordionControlElement navBarItemWorkshopWorkers;
        private AccordionControlElement navBarItemWorkshopReport;
        private AccordionControlElement navGroupManufacturing;
        private AccordionControlElement navBarItemStockCount;
        private AccordionControlElement navBarItemBulkPriceUpdate;
        private AccordionControlElement navBarItemInstallmentProfit;
        private AccordionControlElement navBarItemReplenishment;
        private AccordionControlElement navBarItemImportTracking;
        private AccordionControlElement navBarItemReplProfiles;
        private AccordionControlElement navBarItemReplReports;
        private AccordionControlElement navBarItemProjectRevenue;
        private AccordionControlElement navBarItemFinancialPackage;
        private AccordionControlElement navBarItemFiscalYearsClosing;
        private AccordionControlElement navBarItemCreateDatabase;
        private AccordionControlElement navBarItemItems;
        private AccordionControlElement navBarItemAddItem;
        private AccordionControlElement navBarItemAddItemQuick;
        private AccordionControlElement navBarItemPriceLabelBlue;
        private AccordionControlElement navBarItemBarcode;
        private AccordionControlElement navBarItemScaleProfiles;
        private AccordionControlElement navBarItemSearch;
        private AccordionControlElement navBarItemsMoveCategory;
        private AccordionControlElement navBarItemTransfer;
        private AccordionControlElement navBarItemTransferReview;
        private AccordionControlElement navBarItemInvoiceReview;
        private AccordionControlElement navBarItemInvoicePayment;
        private AccordionControlElement navBarItemInstallments;
        private AccordionControlElement navBarItemDiscountPlans;
        private AccordionControlElement navBarItemSaleOffer;
        private AccordionControlElement navBarItemSaleInvoice;
        private AccordionControlElement navBarItemSaleReturn;
        private AccordionControlElement navBarItemPOS;
        private AccordionControlElement navBarItemPosShiftCenter;
        private AccordionControlElement navBarItemPosTerminals;
        private AccordionControlElement navBarItemPrepOrders;
        private AccordionControlElement navBarItemSwitchDatabase;
        private AccordionControlElement navBarItemSetupWizard;
        private AccordionControlElement navBarItemItemSerials;
        private AccordionControlElement navBarItemWarrantyTracking;
        private AccordionControlElement navBarItemWarrantyPolicies;
        private AccordionControlElement navBarItemShortcutsGuide;
        private AccordionControlElement navBarItemCentralUsers;
        private AccordionControlElement navBarItemUserSessions;
        private AccordionControlElement navBarItemInventoryOut;
        private AccordionControlElement navBarItemOpeningInventory;
        private AccordionControlElement navBarItemPurchaseInvoice;
        private AccordionControlElement navBarItemPurchaseReturn;
        private AccordionControlElement navBarItemPurchaseOrder;
        private AccordionControlElement navBarItemVouchers;
        private AccordionControlElement navBarItemReceiptVoucher;
        private AccordionControlElement navBarItemPaymentVoucher;
        private AccordionControlElement navBarItemExpenseEntry;
        private AccordionControlElement navBarItemRevenueEntry;
        private AccordionControlElement navBarItemMultiVoucher;
        private AccordionControlElement navBarItemJournals;
        private AccordionControlElement navBarItemPendingJournalApproval;
        private AccordionControlElement navBarItemAddJournal;
        private AccordionControlElement navBarItemTreeJournal;
        private AccordionControlElement navBarItemOpeningBalancesJournal;
        private AccordionControlElement navBarItemDashboard;
        private AccordionControlElement navBarItemReportCenter;
        private AccordionControlElement navBarItemKPIs;
        private AccordionControlElement navBarItemGeneralLedger;
        private AccordionControlElement navBarItemJournalBook;
        private AccordionControlElement navBarItemAccountBalances;
        private AccordionControlElement navBarItemCostCenterStatement;
        private AccordionControlElement navBarItemCashStatement;
        private AccordionControlElement navBarItemAccountStatement;
        private AccordionControlElement navBarItemDailyReconciliation;
        private AccordionControlElement navBarItemOverdueReceivables;
        private AccordionControlElement navBarItemAgingDebtors;
        private AccordionControlElement navBarItemAPAging;
        private AccordionControlElement navBarItemCompanyCost;
        private AccordionControlElement navBarItemProjectStatement;
        private AccordionControlElement navBarItemProjectPosition;
        private AccordionControlElement navBarItemProjectWipBalances;
        private AccordionControlElement navBarItemTrialBalance;
        private AccordionControlElement navBarItemBalanceSheet;
        private AccordionControlElement navBarItemBalanceSheetInterim;
        private AccordionControlElement navBarItemIncomeStatementComparison;
        private AccordionControlElement navBarItemIncomeStatementSummary;
        private AccordionControlElement navBarItemEquityChangesComparison;
        private AccordionControlElement navBarItemCashFlowComparison;
        private AccordionControlElement navBarItemCashFlowReview;
        private AccordionControlElement navBarItemCashFlowRules;
        private AccordionControlElement navBarItemDisclosureCatalog;
        private AccordionControlElement navBarItemCashDisclosure;
        private AccordionControlElement navBarItemReceivablesDisclosure;
        private AccordionControlElement navBarItemInventoryDisclosure;
        private AccordionControlElement navBarItemRevenueDisclosure;
        private AccordionControlElement navBarItemExpenseDisclosure;
        private AccordionControlElement navBarItemPPEDisclosure;
        private AccordionControlElement navBarItemPayablesDisclosure;
        private AccordionControlElement navBarItemProvisionsDisclosure;
        private AccordionControlElement navBarItemInvoiceRegister;
        private AccordionControlElement navBarItemSalesStatement;
        private AccordionControlElement navBarItemSalesByCategory;
        private AccordionControlElement navBarItemCashVouchers;
        private AccordionControlElement navBarItemInvoicesByUser;
        private AccordionControlElement navBarItemCashVsCredit;
        private AccordionControlElement navBarItemRevenueExpense;
        private AccordionControlElement navBarItemSalesByCustomer;
        private AccordionControlElement navBarItemPurchasesBySupplier;
        private AccordionControlElement navBarItemSalesForecast;
        private AccordionControlElement navBarItemStockOnHand;
        private AccordionControlElement navBarItemStockTransaction;
        private AccordionControlElement navBarItemInventoryLedger;
        private AccordionControlElement navBarItemInventoryInsights;
        private AccordionControlElement navBarItemInventoryByStore;
        private AccordionControlElement navBarItemItemExpiryBatches;
        private AccordionControlElement navBarItemSystemLog;
        /// <summary>
        /// Standard WinForms designer container that collects components owned by the form, so they
        /// are disposed along with it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panelTop;
        private LabelControl lblClock;
        private LabelControl lblBranch;
        private LabelControl lblCompany;
        private LabelControl lblUser;
        private LookUpEdit lookUpFiscalYear;
        private LabelControl labelControl1;
        private LabelControl lblDBName;
        private AccordionControl accordionControl1;
        /// <summary>
        /// DevExpress manager that presents MDI children as tabs; OpenChildForm's reuse search
        /// walks those same MdiChildren.
        /// </summary>
        private XtraTabbedMdiManager xtraTabbedMdiManager;
        private SimpleButton _notificationButton;
        private System.Windows.Forms.Timer _notificationTimer;
        private bool _notificationRefreshRunning;
        private bool _notificationRefreshFailureReported;

        /// <summary>
        /// Explicit interface member: callers that only hold IMelroliaMainWindow get this form
        /// instance back as a plain Form.
        /// </summary>
        System.Windows.Forms.Form IMelroliaMainWindow.MainForm => this;
        /// <summary>
        /// Clearing the flag makes the next OnHandleCreated skip the cloak and forced paint, so a
        /// handle recreated after this call is shown normally.
        /// </summary>
        void IMainNavigationHost.ResetCloakOnHandleCreatedAfterWinFormsReplace() { _cloakOnHandleCreated = false; }
        /// <summary>
        /// The native cloak and forced paint run before base.OnHandleCreated, which raises the
        /// HandleCreated event. Subscribers therefore always see the handle already in its cloaked
        /// or painted state.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            if (_cloakOnHandleCreated)
            {
                NativeWindowHelper.CloakWindowHandle(this.Handle);
                NativeWindowHelper.ShowWindowHandleForcePaint(this.Handle);
            }
            base.OnHandleCreated(e);
        }
        /// <summary>
        /// Measures how long a child form takes to get its window handle, by subscribing a fresh
        /// FormLoadLogger's LogFormReady to the form's HandleCreated event.
        /// </summary>
        private void TrackHandleCreated(Form form, string formName)
        {
            // A new logger per call keeps each tracked form's name, stopwatch and handler
            // separate. Tracking two forms at once therefore never shares timing state.
            var logger = new FormLoadLogger();
            logger.form = form;
            logger.formName = formName;
            // A null or disposed form cannot be timed. A form whose handle already exists will not
            // raise HandleCreated again for this creation, so subscribing would measure nothing.
            if (logger.form == null || logger.form.IsDisposed || logger.form.IsHandleCreated)
            {
                return;
            }

            // Timing starts here rather than inside the handler, so the logged figure covers the
            // span from this call until the handle appears.
            logger.LoadClock = Stopwatch.StartNew();
            logger.handler = new EventHandler(logger.LogFormReady);
            try
            {
                logger.form.HandleCreated += logger.handler;
            }
            catch (Exception ex)
            {
                // A failed subscription is only logged and not rethrown. The form still opens,
                // just without a load-time entry.
                RalveDor.Classes.MelroliaPerformanceScope.LogException("MDI.TrackHandleCreated:" + logger.formName, ex);
            }
        }

        private static SvgImage _restaurantGroupSvg;
        /// <summary>
        /// Shared path for every child-form open. It either focuses an existing single-instance
        /// child or builds a new one through the factory and shows it. The factory is called only
        /// when no reusable child is found, so a reused open constructs nothing.
        /// </summary>
        private void OpenChildForm<TForm>(Func<TForm> factory) where TForm : System.Windows.Forms.Form
        {
            if (factory == null)
            {
                return;
            }

            // Only types that are not marked multi-instance are searched. A type that allows
            // multiple instances always gets a fresh form from the factory.
            if (!RalveDor.Classes.MelroliaMultiInstanceDocs.AllowsMultiInstance(typeof(TForm)))
            {
                foreach (var exist in base.MdiChildren)
                {
                    // The match is on the exact runtime type, so a subclass of TForm that is
                    // already open is not reused. For example, opening TForm while only a derived
                    // form is open still creates a new TForm.
                    if (exist.GetType() == typeof(TForm))
                    {
                        exist.BringToFront();
                        exist.Activate();
                        RalveDor.Classes.MelroliaPerformanceScope.LogPoint("MDI.OpenForm.Focus", "Reused:" + typeof(TForm).Name);
                        return;
                    }
                }
            }

            // The previous cursor is saved so the finally block can restore it on every exit path,
            // including the early return for a null form and the catch path.
            var prevCursor = Cursor.Current;
            try
            {
                // Both are set: UseWaitCursor covers the form and its controls, while
                // Cursor.Current changes the cursor immediately while the factory blocks the UI
                // thread.
                UseWaitCursor = true;
                Cursor.Current = Cursors.WaitCursor;
                TForm form;
                // The timing scope is disposed as soon as the factory returns. It therefore times
                // construction only, not ShowMdiChild, and 500 is passed as its second argument.
                using (RalveDor.Classes.MelroliaPerformanceScope.Begin("MDI.OpenForm." + typeof(TForm).Name, 500))
                {
                    form = factory();
                }
                // A factory may decline by returning null. Nothing is shown and no error is
                // raised, and the finally block still restores the cursor.
                if (form == null)
                {
                    return;
                }

                ShowMdiChild(form);
            }
            catch (Exception ex)
            {
                // Exceptions from construction or from ShowMdiChild are reported through
                // HandleException, tagged with the form type name, instead of propagating to the
                // menu handler that started the open.
                HandleException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, "FrmMainNew.OpenForm." + typeof(TForm).Name, "OpenForm", true, RalveDor.Models.DaqiqErrorSeverity.Error, null);
            }
            finally
            {
                Cursor.Current = prevCursor;
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Same as OpenPermittedForm, but for forms that need constructor arguments or setup, which
        /// the caller supplies as a factory.
        /// </summary>
        private void OpenPermittedFactoryForm<TForm>(Func<TForm> factory) where TForm : System.Windows.Forms.Form
        {
            // Permission is checked against the form's type name. When it is denied, nothing opens
            // and the help key keeps its previous value.
            if (!RalveDor.Permission.PermissionUI.EnsureCanView(typeof(TForm).Name, this))
            {
                return;
            }

            OpenChildForm(factory);
            // The key is recorded after OpenChildForm returns, whether a new form was shown, an
            // existing one was focused, or the open failed and was reported.
            _lastReportKeyForHelp = typeof(TForm).Name;
        }

        /// <summary>
        /// Opens a form type that has a parameterless constructor, behind the same type-name
        /// permission check. The lambda delays construction until OpenChildForm knows it has no
        /// existing instance to reuse.
        /// </summary>
        private void OpenPermittedForm<TForm>() where TForm : System.Windows.Forms.Form, new()
        {
            if (!RalveDor.Permission.PermissionUI.EnsureCanView(typeof(TForm).Name, this))
            {
                return;
            }

            OpenChildForm(() => new TForm());
            _lastReportKeyForHelp = typeof(TForm).Name;
        }

        /// <summary>
        /// Shows the report guide on a given report, falling back to the last permitted form's type
        /// name. With neither available, the guide opens or is focused with no report selected.
        /// </summary>
        private void ShowReportGuide(string reportKeyOrTitle = null)
        {
            if (string.IsNullOrEmpty(reportKeyOrTitle))
            {
                reportKeyOrTitle = _lastReportKeyForHelp;
            }

            foreach (var exist in base.MdiChildren)
            {
                // The is-pattern also matches subclasses of FrmReportGuide. Disposed guides that
                // are still listed are skipped, so the search continues past them.
                if (exist is FrmReportGuide openGuide && !openGuide.IsDisposed)
                {
                    // An open guide is re-pointed at the requested report before being brought
                    // forward. A second call with a different key switches the existing guide
                    // rather than opening another.
                    if (!string.IsNullOrEmpty(reportKeyOrTitle))
                    {
                        openGuide.SelectReport(reportKeyOrTitle);
                    }

                    openGuide.BringToFront();
                    openGuide.Activate();
                    return;
                }
            }

            // The guide is built and its report selected before OpenChildForm is called. That work
            // therefore runs outside the wait cursor and timing scope, and an exception from it is
            // not caught by OpenChildForm's handler.
            var guide = new FrmReportGuide();
            if (!string.IsNullOrEmpty(reportKeyOrTitle))
            {
                guide.SelectReport(reportKeyOrTitle);
            }

            OpenChildForm(() => guide);
        }

        /// <summary>
        /// True only while RunActivation is running. A second call during that time, such as one
        /// re-entered from a message handled while the modal dialog is up, returns at once.
        /// </summary>
        private bool _activationOpen;
        /// <summary>
        /// Type name of the form last opened through the permitted-open helpers. It stays null
        /// until one has been opened.
        /// </summary>
        private string _lastReportKeyForHelp;
        /// <summary>
        /// Shows the activation dialog modally, then re-reads the stored license so the result of
        /// the dialog takes effect without a restart.
        /// </summary>
        private void RunActivation()
        {
            if (_activationOpen)
            {
                return;
            }

            _activationOpen = true;
            try
            {
                // The using block disposes the dialog once ShowDialog returns; a modal WinForms
                // dialog is only hidden, not disposed, when it closes.
                using (var frm = new RalveDor.AppForms.Activation.FrmActivation())
                {
                    frm.ShowDialog(this);
                }

                // A license that fails validation is reported through HandleException with a
                // user-facing message and does not escape RunActivation. Such failures are routed
                // with the Activation category rather than Ui.
                try
                {
                    LicenseManager2.ValidateStoredLicense();
                }
                catch (Exception refreshEx)
                {
                    var userMessage = MelroliaErrorHandling.ToUserFriendlyMessage(refreshEx, "WindowsFramework.Component.Leaseslicense", RalveDor.Models.DaqiqErrorCategory.Activation);
                    HandleException(refreshEx, RalveDor.Models.DaqiqErrorCategory.Activation, "FrmMainNew.RefreshLicense", userMessage, false, RalveDor.Models.DaqiqErrorSeverity.Error, null);
                }
            }
            finally
            {
                // The guard is cleared in finally, so an exception from the dialog itself does not
                // leave activation permanently blocked.
                _activationOpen = false;
            }
        }
    }
}
