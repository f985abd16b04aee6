/*
 * Supplies the checks and helpers that SaveRegsAsync calls in sequence: header checks, copying
 * form values onto xRegs, currency, balance and inventory checks, the reserved reference code and
 * the busy state of the save buttons. It also sets up the draft button, the detailed-mode grid and
 * the navigation buttons. Each check shows its own alert and returns false, so the caller only has
 * to return. The reserved code lives in _reservedRegHeadRef; GetReservedRefCode fills it when
 * empty and ClearReservedRefCode empties it after a successful save. SetSaveBusyState keeps button
 * states in fields between its true and false calls.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid.Views.Grid;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// The save helpers of the quick journal form (header checks, header fill, detail grid, reserved
    /// reference, busy state and the draft button), written from their callers in the other pieces.
    /// </summary>
    public partial class FrmRegsAddQuick : FrmTmp
    {
        /// <summary>Hidden-style text of the update prompt: returns its own name.</summary>
        private static class DraftModePolicy
        {
            internal const string ModFormText = nameof(ModFormText);
        }

        /// <summary>Hidden-style texts of the save checks: each returns its own name.</summary>
        private static class QuickRegTexts
        {
            internal const string InventoryConfirmCancel = nameof(InventoryConfirmCancel);
            internal const string InventoryConfirmProceed = nameof(InventoryConfirmProceed);
            internal const string HeaderTypeMissing = nameof(HeaderTypeMissing);
            internal const string HeaderCodeMissing = nameof(HeaderCodeMissing);
            internal const string NotBalanced = nameof(NotBalanced);
            internal const string ReservedRefTaken = nameof(ReservedRefTaken);
            internal const string InventoryConfirmTitle = nameof(InventoryConfirmTitle);
            internal const string InventoryLinesRefused = nameof(InventoryLinesRefused);
        }

        /// <summary>The page rows' id selector used by PageLoadContext.</summary>
        private sealed class LookupPredicates
        {
            internal static readonly LookupPredicates Instance = new LookupPredicates();
            internal int GetIdField(DataRow row) => Convert.ToInt32(row[Localization2.UiStrings.aEb()]);
        }

        /// <summary>
        /// The type is checked before the code, so when both are missing only the type alert is
        /// shown.
        /// </summary>
        private bool ValidateHeader()
        {
            if (LkpRegHeadType.EditValue == null)
            {
                xClsMain.ShowValidationAlert(QuickRegTexts.HeaderTypeMissing);
                return false;
            }
            if (string.IsNullOrWhiteSpace(TxtRegHeadCode.Text))
            {
                xClsMain.ShowValidationAlert(QuickRegTexts.HeaderCodeMissing);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called after the fiscal-year checks and before the detail rows are built. SaveRegsAsync
        /// may still replace the CostCenterID set here if it is null or not positive.
        /// </summary>
        private void FillRegsFromForm(bool isUpdate)
        {
            xRegs.RegHeadType = Convert.ToInt32(LkpRegHeadType.EditValue);
            xRegs.RegHeadCode = TxtRegHeadCode.Text.Trim();
            xRegs.RegHeadNotes = (TxtRegHeadNotes.Text ?? string.Empty).Trim();
            xRegs.CostCenterID = GetResolvedCostCenterId();
            xRegs.BaseCurrencyID = _baseCurrencyId;
            xRegs.CurrencyID = GetSelectedCurrencyId();
            // A missing spin editor or an empty value falls back to an exchange rate of 1.
            xRegs.ExchangeRate = SpnExchangeRate != null && SpnExchangeRate.EditValue != null ? Convert.ToDecimal(SpnExchangeRate.EditValue) : 1m;
            xRegs.ExchangeRateID = _currentExchangeRateID;
            xRegs.RateSource = _currentRateSource;
            // New entries keep whatever RegHeadID xRegs already has here; SaveRegsAsync sets it to
            // 0 later.
            if (isUpdate && RegHeadID > 0) xRegs.RegHeadID = RegHeadID;
        }

        private bool ValidateAccountCurrencies()
        {
            // Each row is checked against the currency selected now and the base currency. The
            // first failing row stops the loop, and the policy's message is shown.
            foreach (DataRow row in xRegs.Dt_Details.Rows)
            {
                // Deleted rows and rows with no account value are skipped.
                if (row.RowState == DataRowState.Deleted || row[Localization2.UiStrings.BFe()] == DBNull.Value) continue;
                if (!_accountCurrencyPolicy.CheckCurrency(Convert.ToInt32(row[Localization2.UiStrings.BFe()]), GetSelectedCurrencyId(), _baseCurrencyId, out string message))
                {
                    xClsMain.ShowValidationAlert(message);
                    return false;
                }
            }
            return true;
        }

        private bool ValidateBalance()
        {
            // The balance rule itself is in Regs.ValidateBalance; this method only turns a false
            // result into an alert.
            if (xRegs.ValidateBalance()) return true;
            xClsMain.ShowValidationAlert(QuickRegTexts.NotBalanced);
            return false;
        }

        /// <summary>Inventory accounts need approve or close-period rights, a confirmation and a supervisor PIN.</summary>
        private bool ConfirmManualInventoryLines()
        {
            var lines = ManualInventoryJournalGuardService.FindInventoryLines(xRegs.Dt_Details);
            // A journal with no inventory lines passes without any prompt.
            if (lines.Count == 0) return true;
            string joined = string.Join(", ", lines);
            // Without either right the save is refused at once, and the list of lines is appended
            // to the message.
            if (!(Permissions.CanApprove || Permissions.CanClosePeriod))
            {
                xClsMain.ShowValidationAlert(QuickRegTexts.InventoryLinesRefused + " " + joined);
                return false;
            }
            // Because && short-circuits, the supervisor PIN is asked for only after the user
            // chooses to proceed, and both steps must succeed.
            return MelroliaDialogs.Confirm(this, QuickRegTexts.InventoryConfirmTitle, joined, QuickRegTexts.InventoryConfirmCancel, QuickRegTexts.InventoryConfirmProceed, false, true)
                && FrmSupervisorPin.Require(QuickRegTexts.InventoryConfirmTitle, this);
        }

        private long GetReservedRefCode()
        {
            // The reserved reference is kept across failed attempts and cleared only after a save.
            if (_reservedRegHeadRef <= 0)
                _reservedRegHeadRef = ClsMain.Instance.GetRefCode();
            // A value of 0 or less means nothing is reserved. Any positive value is returned
            // unchanged, so repeated attempts from this form reuse the same code.
            return _reservedRegHeadRef;
        }

        private void ClearReservedRefCode()
        {
            _reservedRegHeadRef = 0;
        }

        /// <summary>
        /// MySQL server error 1062 is the duplicate-entry error on a unique or primary key.
        /// </summary>
        private static bool IsDuplicateKeyError(MySqlException ex) => ex.Number == 1062;

        private void ShowReservedRefAlert()
        {
            xClsMain.ShowValidationAlert(QuickRegTexts.ReservedRefTaken);
        }

        /// <summary>Disables the save commands while a save runs and puts back their previous state after.</summary>
        private void SetSaveBusyState(bool busy)
        {
            if (busy)
            {
                // A second true call without a false in between returns here. Otherwise the
                // already-disabled states would overwrite the saved ones.
                if (_saveBusyUiApplied) return;
                _saveBusyUiApplied = true;
                _saveBusyPrevSaveBultEnabled = BtnSaveBult.Enabled;
                _saveBusyPrevSaveAndPrintEnabled = BtnSaveAndPrint.Enabled;
                // A draft button that does not exist yet is recorded as disabled.
                _saveBusyPrevSaveDraftEnabled = BtnSaveDraft != null && BtnSaveDraft.Enabled;
                _saveBusyPrevSaveEnabled = BtnSave.Enabled;
                _saveBusyPrevUpdateEnabled = BtnUpdate.Enabled;
                // The two button texts are saved here as well and written back when the busy state
                // is released.
                _saveBusyPrevSaveBultText = BtnSaveBult.Text;
                _saveBusyPrevSaveAndPrintText = BtnSaveAndPrint.Text;
                BtnSaveBult.Enabled = BtnSaveAndPrint.Enabled = BtnSave.Enabled = BtnUpdate.Enabled = false;
                if (BtnSaveDraft != null) BtnSaveDraft.Enabled = false;
                return;
            }
            // A false call with no earlier true call does nothing, so buttons are never set from
            // stale fields.
            if (!_saveBusyUiApplied) return;
            _saveBusyUiApplied = false;
            BtnSaveBult.Enabled = _saveBusyPrevSaveBultEnabled;
            BtnSaveAndPrint.Enabled = _saveBusyPrevSaveAndPrintEnabled;
            BtnSave.Enabled = _saveBusyPrevSaveEnabled;
            BtnUpdate.Enabled = _saveBusyPrevUpdateEnabled;
            if (BtnSaveDraft != null) BtnSaveDraft.Enabled = _saveBusyPrevSaveDraftEnabled;
            BtnSaveBult.Text = _saveBusyPrevSaveBultText;
            BtnSaveAndPrint.Text = _saveBusyPrevSaveAndPrintText;
        }

        /// <summary>The draft button sits beside save-and-print and runs the draft save (Ctrl+Shift+S).</summary>
        private void AddSaveDraftButton()
        {
            BtnSaveDraft = new DevExpress.XtraEditors.SimpleButton
            {
                Text = ManualJournalDraftPolicy.ButtonCaptionWithShortcut,
                Size = BtnSaveAndPrint.Size,
                Font = BtnSaveAndPrint.Font
            };
            // If save-and-print has no parent, the button is still created and wired but is not
            // placed in any container.
            BtnSaveAndPrint.Parent?.Controls.Add(BtnSaveDraft);
            BtnSaveDraft.Click += OnSaveDraftClick;
        }

        private void SetSaveDraftEnabled(bool canCreate, bool canEdit)
        {
            if (BtnSaveDraft == null) return;
            // Edit mode uses the edit right and other modes use the create right, and the draft
            // policy must also allow it. For example, in edit mode with canEdit false the button
            // stays disabled whatever the policy says.
            BtnSaveDraft.Enabled = (IsEditMode ? canEdit : canCreate) && ManualJournalDraftPolicy.CanSaveDraft(Permissions);
        }

        /// <summary>The controls are set up once: the quick grid is built so the account lookup can be filled.</summary>
        private void InitializeControls()
        {
            CreateQuickTable();
            BuildGridColumns();
        }

        /// <summary>The detailed-mode grid: account, debit, credit, notes and cost center, with its own handlers.</summary>
        private void ConfigureDetailGrid()
        {
            // Detaching first keeps repeated calls from stacking the four subscriptions added at
            // the end, as long as DetachGridHandlers removes those same four.
            DetachGridHandlers();
            DetailsGrid.DataSource = null;
            GridView view = AccountGrid;
            view.Columns.Clear();
            // New rows are entered at the top of the grid.
            view.OptionsView.NewItemRowPosition = NewItemRowPosition.Top;
            view.OptionsView.ShowGroupPanel = false;
            view.Columns.AddVisible(Localization2.UiStrings.BFe(), Messages.MessageTexts.dD()).ColumnEdit = CreateAccountLookupRepository();
            DaqiqGridDecimalFormatHelper.ApplyToColumn(view.Columns.AddVisible(Localization2.UiStrings.WX(), DecompiledRuntimeTerms.GetActiveString("DAmount")));
            DaqiqGridDecimalFormatHelper.ApplyToColumn(view.Columns.AddVisible(Localization2.UiStrings.Ww(), DecompiledRuntimeTerms.GetActiveString("CAmount")));
            view.Columns.AddVisible(Localization2.UiStrings.Wx(), Localization2.UiStrings.awW());
            var sectorEdit = CreateCostCenterLookup();
            // The cost-center editor is registered in the grid's repository items before it is set
            // as the column editor.
            DetailsGrid.RepositoryItems.Add(sectorEdit);
            view.Columns.AddVisible(Localization2.UiStrings.adK(), Localization2.UiStrings.Bgn()).ColumnEdit = sectorEdit;
            AccountGrid.InitNewRow += AddNewRowDefaults;
            AccountGrid.CellValueChanged += NormalizeNettingCells;
            AccountGrid.ValidateRow += ValidateRowAmounts;
            AccountGrid.InvalidRowException += SetRowExceptionMode;
        }

        private void UpdateNavigationButtons()
        {
            // All four buttons require CanNavigateWithSupervisor.
            bool nav = CanNavigateWithSupervisor;
            // Next also needs a row index or a page index above zero. At index 0 on page 0, Next
            // is disabled while Prev, First and Last stay enabled.
            BtnNext.Enabled = nav && (currentRegIndex > 0 || currentPageIndex > 0);
            BtnPrev.Enabled = nav;
            BtnFirst.Enabled = nav;
            BtnLast.Enabled = nav;
        }
    }
}
