/*
 * Adds attachment handling, permission and edit-block checks, multi-currency editing and error
 * reporting to a manual journal entry form. Attachment calls build a context from the current
 * header fields and lock state and open the attachment dialog. When the dialog asks for a save,
 * the entry is saved and the dialog reopens with a fresh context. Edit and save checks run
 * permission rules first and then GetBlockReason, which returns the first reason found, or an
 * empty string when writing may go ahead. The currency code keeps the lookup, the rate editor and
 * the shared _baseCurrencyId, _currentExchangeRateID and _currentRateSource fields in step.
 * ConvertDocumentRows then uses the chosen currency and rate to fill the document and base amounts
 * of each line.
 */
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.ComponentModel;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalveDor.AppForms.Items
{
    public partial class FrmRegsAddQuick : FrmTmp
    {
        public int RegHeadID { get; set; }
        #region Attachments

        /// <summary>
        /// The runtime type name is the key passed to PermissionService.For and to the currency
        /// permission checks, so a derived form would be looked up under its own name.
        /// </summary>
        private string ThisForm => GetType().Name;

        /// <summary>
        /// When the header has no saved ID (0 or less), PendingToken carries the token from
        /// GetAttachmentOwnerToken and SourceDocID is that non-positive value. Once the entry is
        /// saved, PendingToken is null and the ID alone identifies the document.
        /// </summary>
        private DocumentAttachmentContext BuildAttachmentContext()
        {
            int docId = GetCurrentRegHeadId();
            // Once the saved header is locked, attachments become read-only regardless of the
            // user's permissions.
            bool locked = IsSavedHeaderLocked();

            // A blank code box falls back to a fixed UiStrings value, blank notes become null, and
            // a created date equal to DateTime.MinValue is sent as null. Each Can flag is the
            // permission ANDed with not-locked, so a locked header turns all three off.
            return new DocumentAttachmentContext
            {
                SourceModule    = Localization2.UiStrings.fg(),
                SourceDocType   = Localization2.UiStrings.elH(),
                SourceDocID     = docId,
                PendingToken    = docId > 0 ? null : GetAttachmentOwnerToken(),
                DocumentTitle   = Localization2.UiStrings.FJd(),
                DocumentCode    = string.IsNullOrWhiteSpace(TxtRegHeadCode.Text) ? Localization2.UiStrings.HZ() : TxtRegHeadCode.Text.Trim(),
                DocumentDate    = dtCreatedDate.DateTime == DateTime.MinValue ? (DateTime?)null : dtCreatedDate.DateTime,
                DocumentNotes   = string.IsNullOrWhiteSpace(TxtRegHeadNotes.Text) ? null : TxtRegHeadNotes.Text.Trim(),
                CurrentUserID   = global::App.AppSettings2.Default.CurrentUserID,
                IsLocked        = locked,
                CanAdd          = !locked && Permissions.CanAdd,
                CanEdit         = !locked && Permissions.CanEdit,
                CanDelete       = !locked && Permissions.CanDelete
            };
        }

        /// <summary>
        /// A cancel result returns at once and leaves the button caption as it was. A need-save
        /// result saves the entry and shows the dialog a second time. Any other outcome refreshes
        /// the attachment count and brings the form back to the front.
        /// </summary>
        private async Task OpenAttachmentsAsync()
        {
            DocumentAttachmentContext context = BuildAttachmentContext();
            string result = await DocumentAttachmentDialogHelper.ShowAndGetResultAsync(context, _attachmentService);

            if (string.Equals(result, DocumentAttachmentDialogHelper.ResultCancel, StringComparison.Ordinal))
            {
                return;
            }

            if (string.Equals(result, DocumentAttachmentDialogHelper.ResultNeedSave, StringComparison.Ordinal))
            {
                // TopMost is cleared and the form is shown and activated before the save runs, so
                // the form is the active window while SaveOrUpdateRegAsync executes.
                TopMost = false;
                Show();
                Activate();
                Focus();
                BringToFront();

                await SaveOrUpdateRegAsync();

                await Task.Delay(150);

                // The context is rebuilt so the second dialog gets the header ID, lock state and
                // token as they stand after the save. The earlier context may still hold a zero ID
                // and a pending token.
                context = BuildAttachmentContext();
                result = await DocumentAttachmentDialogHelper.ShowAndGetResultAsync(context, _attachmentService);

                if (string.Equals(result, DocumentAttachmentDialogHelper.ResultCancel, StringComparison.Ordinal))
                {
                    return;
                }
            }

            // Reached when the first result was neither cancel nor need-save, or when the second
            // dialog did not return cancel.
            RefreshAttachmentButton();
            TopMost = false;
            Show();
            Activate();
            Focus();
            BringToFront();
        }
        /// <summary>
        /// Shows the attachment count in the button caption when the count is above zero. Zero, a
        /// null list, a missing service or any exception all leave the plain caption, so a failed
        /// lookup never surfaces as an error here.
        /// </summary>
        private void RefreshAttachmentButton()
        {
            if (BtnAttachments == null)
            {
                return;
            }

            if (_attachmentService == null)
            {
                BtnAttachments.Text = Localization2.UiStrings.EOZ();
                return;
            }

            try
            {
                DocumentAttachmentContext context = BuildAttachmentContext();
                // Uses the same module, document type, ID and pending token as the dialog. An
                // unsaved entry therefore counts the attachments held under its token, and a null
                // result counts as 0.
                int count = _attachmentService.GetByDocument(context.SourceModule, context.SourceDocType, context.SourceDocID, context.PendingToken)?.Count ?? 0;
                BtnAttachments.Text = count > 0 ? string.Format(Messages.MessageTexts.Ei(), count) : Localization2.UiStrings.EOZ();
            }
            catch (Exception)
            {
                BtnAttachments.Text = Localization2.UiStrings.EOZ();
            }
        }

        #endregion
        /// <summary>
        /// Loads the permission record on first use and stores it in CurrentPermission. Later reads
        /// reuse that record for as long as CurrentPermission stays non-null.
        /// </summary>
        private RalveDor.Permission.PermissionRecord Permissions
        {
            get { return CurrentPermission ?? (CurrentPermission = RalveDor.Permission.PermissionService.For(ThisForm)); }
        }
        /// <summary>
        /// True when HasDirectOrSupervisor accepts either the edit right or its supervisor-edit
        /// flag on the cached record.
        /// </summary>
        private bool CanEditWithSupervisor
        {
            get { return RalveDor.Permission.PermissionUI.HasDirectOrSupervisor(Permissions, record => record.CanEdit, record => record.RequireSupervisorEdit); }
        }
        /// <summary>
        /// Same combination as CanEditWithSupervisor, applied to the navigate right and its
        /// supervisor-navigate flag.
        /// </summary>
        private bool CanNavigateWithSupervisor
        {
            get { return RalveDor.Permission.PermissionUI.HasDirectOrSupervisor(Permissions, record => record.CanNavigate, record => record.RequireSupervisorNavigate); }
        }
        /// <summary>
        /// Both gates must pass. The permission gate reports a denial through ShowValidationMessage
        /// and stops there. Only when it passes does ValidateSaveAllowed run, and it alerts on any
        /// block reason.
        /// </summary>
        private bool EnsureEditAllowed()
        {
            if (!RalveDor.Permission.PermissionUI.EnsureAllowed(Permissions, record => record.CanEdit, record => record.RequireSupervisorEdit, Messages.MessageTexts.Ej(), Messages.MessageTexts.EK(), this, denyAction: ShowValidationMessage))
            {
                return false;
            }
            return ValidateSaveAllowed(true);
        }
        /// <summary>
        /// Covers only a hard-locked status and the closed-header and closed-fiscal-year flags. It
        /// skips engine ownership, status editability and draft policy, so a false result does not
        /// mean GetBlockReason is empty.
        /// </summary>
        private bool IsLocked()
        {
            return Regs.IsHardLockedAccountingStatus(xRegs?.RegHeadStatus) || _currentRegHeaderClosed || _currentRegFiscalYearClosed;
        }
        /// <summary>
        /// Checks run in a fixed order and the first non-empty reason wins: closed fiscal year,
        /// closed header or closed status, engine ownership, posted-from-financial-document status,
        /// a status that is not manually editable, then the draft policy. For example, with the
        /// fiscal year closed and the entry also posted, the fiscal-year reason is returned. An
        /// empty string means nothing blocks writing.
        /// </summary>
        private string GetBlockReason()
        {
            string status = Regs.DescribeStatus(xRegs?.RegHeadStatus);
            if (_currentRegFiscalYearClosed)
            {
                return Localization2.UiStrings.LAu();
            }
            if (_currentRegHeaderClosed || Regs.IsClosedStatus(status))
            {
                return Messages.MessageTexts.Ek();
            }
            string engineBlock = GetEngineOwnershipBlockReason();
            if (!string.IsNullOrWhiteSpace(engineBlock))
            {
                return engineBlock;
            }
            if (Regs.IsPostedFromFinancialDocumentStatus(status))
            {
                return Localization2.UiStrings.LMV();
            }
            if (!Regs.IsManualEditableStatus(status))
            {
                return Localization2.UiStrings.LAv();
            }
            // The draft policy compares the user who created the loaded entry with the current
            // user, together with the permission record and the current status.
            string draftPermissionBlock = ManualJournalDraftPolicy.GetModifyExistingBlockReason(Permissions, xRegs?.RegHeadStatus, _loadedRegUserId, global::App.AppSettings2.Default.CurrentUserID);
            if (!string.IsNullOrWhiteSpace(draftPermissionBlock))
            {
                return draftPermissionBlock;
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns an empty string for an unsaved header. A saved header is first classified as an
        /// asset entry. Otherwise its footnote is read from the database and checked for the
        /// periodic-engine markers. The result is cached per header ID, so repeat calls for the
        /// same ID skip the database.
        /// </summary>
        private string GetEngineOwnershipBlockReason()
        {
            int regHeadId = xRegs?.RegHeadID ?? 0;
            if (regHeadId <= 0)
            {
                return string.Empty;
            }

            // The cache holds a single header ID. Loading a different entry causes a fresh lookup,
            // and returning to the first entry repeats that lookup.
            if (_engineOwnershipRegHeadId == regHeadId)
            {
                return _engineOwnershipBlockReason ?? string.Empty;
            }

            string reason;
            try
            {
                var db = xRegs.xClsDb;
                AssetEntryKind kind = AssetEntryOwnership.Classify(regHeadId, db);
                if (kind != AssetEntryKind.None)
                {
                    reason = AssetEntryOwnership.DescribeRefusal(kind, "القيد");
                }
                else
                {
                    object footnoteObj = db.ExecuteScalar(Localization2.UiStrings.COH(),
                        new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.adn(), MySql.Data.MySqlClient.MySqlDbType.Int32)
                        { Value = regHeadId });

                    // A null or DBNull footnote becomes an empty string, so no marker matches and
                    // the reason stays empty.
                    string footnote = footnoteObj == null || footnoteObj == DBNull.Value
                        ? string.Empty
                        : Convert.ToString(footnoteObj);

                    reason = string.Empty;
                    // Markers are matched case-sensitively with ordinal comparison, and the search
                    // stops at the first hit. The order of PeriodicEngineMarkers therefore decides
                    // which description is reported when a footnote holds several markers.
                    foreach (var marker in PeriodicEngineMarkers)
                    {
                        if (footnote.IndexOf(marker.Marker, StringComparison.Ordinal) >= 0)
                        {
                            reason = Messages.MessageTexts.El() + Environment.NewLine + Messages.MessageTexts.EM() + marker.Description;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Accounting,
                    "ManualJournalEditOwnershipCheck",
                    Localization2.UiStrings.Rh(),
                    null,
                    "RegHeadID=" + regHeadId.ToString() + Environment.NewLine + "Ownership check failed. Writing is blocked for safety.",
                    null,
                    Localization2.UiStrings.fg(),
                    regHeadId.ToString(),
                    MelroliaErrorSeverity.Error);
                // A failed check logs the exception and returns a non-empty reason, so writing
                // stays blocked. That reason is cached below like any other, and it keeps blocking
                // this header ID until another ID replaces the cache.
                reason = Messages.MessageTexts.EO();
            }

            _engineOwnershipRegHeadId = regHeadId;
            _engineOwnershipBlockReason = reason;
            return reason;
        }
        /// <summary>
        /// A new entry (not in edit mode and with no saved ID) skips every block reason and needs
        /// only CanAdd. No alert is shown on that path even when showMessage is true. Existing
        /// entries pass only when GetBlockReason is empty.
        /// </summary>
        private bool ValidateSaveAllowed(bool showMessage)
        {
            if (!IsEditMode && GetCurrentRegHeadId() <= 0)
            {
                return Permissions.CanAdd;
            }
            string blocked = GetBlockReason();
            if (string.IsNullOrWhiteSpace(blocked))
            {
                return true;
            }
            if (showMessage)
            {
                xClsMain.ShowValidationAlert(blocked);
            }
            return false;
        }
        /// <summary>
        /// Reports only whether GetBlockReason is empty. It checks no permission and shows no
        /// message.
        /// </summary>
        private bool IsNoBlockReason()
        {
            return string.IsNullOrWhiteSpace(GetBlockReason());
        }
        /// <summary>
        /// Gates an action on the navigate right or its supervisor path. expectedOperation is
        /// passed through as the operation text, and a denial is shown with ShowValidationWarning.
        /// </summary>
        private bool EnsureAuthorizedAction(string expectedOperation)
        {
            return RalveDor.Permission.PermissionUI.EnsureAllowed(Permissions, record => record.CanNavigate, record => record.RequireSupervisorNavigate, Messages.MessageTexts.Eo(), expectedOperation, this, denyAction: ShowValidationWarning);
        }
        /// <summary>
        /// Only the direct CanPrint right counts here; no supervisor path is consulted.
        /// </summary>
        private bool EnsurePrintAllowed()
        {
            if (Permissions.CanPrint)
            {
                return true;
            }
            xClsMain.ShowValidationAlert(Localization2.UiStrings.iNF());
            return false;
        }
        /// <summary>
        /// Passes the current status (null when xRegs is null), the user's posting request, CanPost
        /// and the reconcile flag to the draft policy. The policy decides the status to store.
        /// </summary>
        private string ResolveSaveStatus(bool userRequestsPosting, bool explicitReconcile = false)
        {
            return ManualJournalDraftPolicy.ResolveStatusForSave(xRegs?.RegHeadStatus, userRequestsPosting, Permissions.CanPost, explicitReconcile);
        }

        #region Modifications For Multi Currency

        /// <summary>
        /// If the currency feature or system multi-currency is off, both currency layout items are
        /// hidden and the method returns. In that case the lookup is never bound and no change
        /// handlers are attached. Otherwise it loads the currencies and base ID, binds the lookup,
        /// attaches the currency, date and rate handlers, and selects the base currency. The
        /// finally block clears _loadingCurrencyUi on both paths.
        /// </summary>
        void InitializeCurrencyUi()
        {
            try
            {
                _loadingCurrencyUi = true;
                if (!_currencyUi.IsCurrencyFeatureAvailable() || !_currencyPerms.IsSystemMultiCurrencyEnabled())
                {
                    if (layoutControlItemCurrency != null) layoutControlItemCurrency.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
                    if (layoutControlItemExchangeRate != null) layoutControlItemExchangeRate.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
                    return;
                }
                _dtCurrencies = _currencyUi.GetCurrencies();                _baseCurrencyId = _currencyUi.GetBaseCurrencyId();                _currencyUi.BindCurrencyLookup(LkpCurrency, viewCurrency, _dtCurrencies);                LkpCurrency.EditValueChanged += OnCurrencyChanged;
                dtCreatedDate.EditValueChanged += OnCreatedDateChanged;                if (SpnExchangeRate != null) SpnExchangeRate.EditValueChanged += OnExchangeRateChanged;
                ApplyBaseCurrency();
            }
            finally { _loadingCurrencyUi = false; }
        }
        /// <summary>
        /// Selects the base currency, fetching the base ID first if it is not yet known.
        /// RefreshExchangeRate then sets the rate to 1, and permissions are reapplied, all while
        /// _loadingCurrencyUi is set.
        /// </summary>
        void ApplyBaseCurrency()
        {
            if (!_currencyUi.IsCurrencyFeatureAvailable()) return;
            _loadingCurrencyUi = true;
            try {
                if (_baseCurrencyId <= 0) _baseCurrencyId = _currencyUi.GetBaseCurrencyId();
                LkpCurrency.EditValue = _baseCurrencyId;
                RefreshExchangeRate();
                ApplyCurrencyPermissions();            }
            finally { _loadingCurrencyUi = false; }
        }
        /// <summary>
        /// The base-currency test falls back to ID 1 when no base ID is known. Example: base 1 and
        /// lookup 3 show the rate row. The rate is editable only when the user may both use foreign
        /// currency and override rates. Without foreign-currency permission, the lookup is forced
        /// back to the base and the rate to 1.
        /// </summary>
        void ApplyCurrencyPermissions()
        {
            bool available = _currencyUi.IsCurrencyFeatureAvailable() && _currencyPerms.IsSystemMultiCurrencyEnabled();
            bool canUseForeign = available && _currencyPerms.CanUseForeignCurrency(ThisForm);
            bool canOverrideRate = available && _currencyPerms.CanOverrideExchangeRate(ThisForm);
            if (layoutControlItemCurrency != null) layoutControlItemCurrency.Visibility = available ? DevExpress.XtraLayout.Utils.LayoutVisibility.Always : DevExpress.XtraLayout.Utils.LayoutVisibility.Never;            bool baseSelected = GetSelectedCurrencyId() == (_baseCurrencyId > 0 ? _baseCurrencyId : 1);
            if (layoutControlItemExchangeRate != null) layoutControlItemExchangeRate.Visibility = available && !baseSelected ? DevExpress.XtraLayout.Utils.LayoutVisibility.Always : DevExpress.XtraLayout.Utils.LayoutVisibility.Never;            if (LkpCurrency != null) { LkpCurrency.Enabled = canUseForeign; LkpCurrency.ReadOnly = !canUseForeign; if (!canUseForeign && _baseCurrencyId > 0) LkpCurrency.EditValue = _baseCurrencyId; }
            if (SpnExchangeRate != null) { bool rateEdit = canUseForeign && !baseSelected && canOverrideRate; SpnExchangeRate.Enabled = rateEdit; SpnExchangeRate.ReadOnly = !rateEdit; if (!canUseForeign || baseSelected) SpnExchangeRate.EditValue = 1m; }
        }
        /// <summary>
        /// The row's CurrencyID replaces _baseCurrencyId. A missing document currency falls back to
        /// the base, a missing rate to 1, and a missing rate ID to null. A missing rate source gets
        /// one of two UiStrings values, chosen by whether the document currency equals the base.
        /// ApplyCurrencyPermissions runs last and can reset a loaded foreign currency to the base
        /// when the user lacks that permission.
        /// </summary>
        void LoadCurrencyFromRow(DataRow dr)
        {
            if (dr == null || !_currencyUi.IsCurrencyFeatureAvailable()) return;
            _loadingCurrencyUi = true;
            try {
                if (dr.Table.Columns.Contains("CurrencyID") && dr["CurrencyID"] != DBNull.Value) _baseCurrencyId = Convert.ToInt32(dr["CurrencyID"]);
                if (_baseCurrencyId <= 0) _baseCurrencyId = _currencyUi.GetBaseCurrencyId();
                int docCurrencyId = dr.Table.Columns.Contains("DocumentCurrencyID") && dr["DocumentCurrencyID"] != DBNull.Value ? Convert.ToInt32(dr["DocumentCurrencyID"]) : _baseCurrencyId;
                decimal rate = dr.Table.Columns.Contains("ExchangeRate") && dr["ExchangeRate"] != DBNull.Value ? Convert.ToDecimal(dr["ExchangeRate"]) : 1m;
                _currentExchangeRateID = dr.Table.Columns.Contains("ExchangeRateID") && dr["ExchangeRateID"] != DBNull.Value ? Convert.ToInt64(dr["ExchangeRateID"]) : (long?)null;
                _currentRateSource = dr.Table.Columns.Contains("RateSource") && dr["RateSource"] != DBNull.Value ? Convert.ToString(dr["RateSource"]) : (docCurrencyId == _baseCurrencyId ? Localization2.UiStrings.bPy() : Localization2.UiStrings.CZH());
                LkpCurrency.EditValue = docCurrencyId;
                _currencyUi.ApplyCurrencyToRateEditor(SpnExchangeRate, docCurrencyId, _baseCurrencyId, rate);
                if (layoutControlItemExchangeRate != null) layoutControlItemExchangeRate.Visibility = docCurrencyId == _baseCurrencyId ? DevExpress.XtraLayout.Utils.LayoutVisibility.Never : DevExpress.XtraLayout.Utils.LayoutVisibility.Always;
                ApplyCurrencyPermissions();
            }
            finally { _loadingCurrencyUi = false; }
        }
        /// <summary>
        /// A base-currency document always gets rate 1 and no rate ID. A foreign currency is
        /// resolved for the created date, or now, and the result counts only when it is non-null,
        /// resolved and positive. On failure the rate ID is cleared, a warning box is shown, and
        /// the editor keeps its current value; for example 3.75 stays 3.75. A non-positive rate is
        /// written as 1.
        /// </summary>
        void RefreshExchangeRate()
        {
            if (!_currencyUi.IsCurrencyFeatureAvailable()) return;
            int docCurrencyId = GetSelectedCurrencyId();
            int baseCurrencyId = _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId();
            DateTime rateDate = GetCreatedDateOrNow();
            decimal rate = GetExchangeRateInput();
            if (docCurrencyId == baseCurrencyId)
            {
                rate = 1m;
                _currentExchangeRateID = null;
                _currentRateSource = Localization2.UiStrings.bPy();
            }
            else
            {
                DocumentExchangeRateResult resolved = _currencyUi.ResolveDocumentExchangeRate(docCurrencyId, rateDate, baseCurrencyId, Localization2.UiStrings.bPY(), false);
                if (resolved != null && resolved.IsResolved && resolved.ExchangeRate > 0m)
                {
                    rate = resolved.ExchangeRate;
                    _currentExchangeRateID = resolved.ExchangeRateID;
                    _currentRateSource = resolved.RateSource;
                }
                else
                {
                    _currentExchangeRateID = null;
                    _currentRateSource = Localization2.UiStrings.bpd();
                    MessageBox.Show(Messages.MessageTexts.EJ(), Localization2.UiStrings.awo(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            _currencyUi.ApplyCurrencyToRateEditor(SpnExchangeRate, docCurrencyId, baseCurrencyId, rate <= 0m ? 1m : rate);
            if (layoutControlItemExchangeRate != null) layoutControlItemExchangeRate.Visibility = docCurrencyId == baseCurrencyId ? DevExpress.XtraLayout.Utils.LayoutVisibility.Never : DevExpress.XtraLayout.Utils.LayoutVisibility.Always;
            ApplyCurrencyPermissions();
            // Captions are refreshed at the end of every rate refresh.
            UpdateSaveCaptions();
        }
        /// <summary>
        /// The lookup value is converted with the base ID as the fallback, or 1 when no base ID is
        /// known.
        /// </summary>
        int GetSelectedCurrencyId() => MultiCurrencyUiService.SafeToInt(LkpCurrency?.EditValue, _baseCurrencyId > 0 ? _baseCurrencyId : 1);
        decimal GetExchangeRateInput() => MultiCurrencyUiService.SafeToDecimal(SpnExchangeRate?.EditValue, 1m);
        /// <summary>
        /// Adds any missing currency columns, then rewrites every row. Document amounts come from
        /// the RegRec columns when amountsAlreadyInDocumentCurrency is true. Otherwise they come
        /// from the stored document amounts, or the RegRec values when those are DBNull. Passing
        /// true on rows whose RegRec columns already hold converted amounts would multiply them by
        /// the rate a second time. Repeated calls with false recompute from the stored document
        /// amounts instead.
        /// </summary>
        void ConvertDocumentRows(DataTable dt, bool amountsAlreadyInDocumentCurrency)
        {
            if (dt == null) return;
            if (!dt.Columns.Contains("DocumentCurrencyID")) dt.Columns.Add("DocumentCurrencyID", typeof(int));
            if (!dt.Columns.Contains("CurrencyID")) dt.Columns.Add("CurrencyID", typeof(int));
            if (!dt.Columns.Contains("ExchangeRate")) dt.Columns.Add("ExchangeRate", typeof(decimal));
            if (!dt.Columns.Contains("DocumentDebitAmount")) dt.Columns.Add("DocumentDebitAmount", typeof(decimal));
            if (!dt.Columns.Contains("DocumentCreditAmount")) dt.Columns.Add("DocumentCreditAmount", typeof(decimal));
            int docCurrencyId = GetSelectedCurrencyId();
            int baseCurrencyId = _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId();
            decimal rate = docCurrencyId == baseCurrencyId ? 1m : GetExchangeRateInput();
            // Guards against a zero or negative rate in the editor, so a foreign document is never
            // converted to zero amounts.
            if (rate <= 0m) rate = 1m;
            foreach (DataRow row in dt.Rows)
            {
                decimal originalDebit = row.Table.Columns.Contains("RegRecDebet") && row["RegRecDebet"] != DBNull.Value ? Convert.ToDecimal(row["RegRecDebet"]) : 0m;
                decimal originalCredit = row.Table.Columns.Contains("RegRecCredit") && row["RegRecCredit"] != DBNull.Value ? Convert.ToDecimal(row["RegRecCredit"]) : 0m;
                decimal docDebit = amountsAlreadyInDocumentCurrency ? originalDebit : row.Table.Columns.Contains("DocumentDebitAmount") && row["DocumentDebitAmount"] != DBNull.Value ? Convert.ToDecimal(row["DocumentDebitAmount"]) : originalDebit;
                decimal docCredit = amountsAlreadyInDocumentCurrency ? originalCredit : row.Table.Columns.Contains("DocumentCreditAmount") && row["DocumentCreditAmount"] != DBNull.Value ? Convert.ToDecimal(row["DocumentCreditAmount"]) : originalCredit;
                // Foreign amounts are rounded to 6 places, away from zero. Example: 100 at rate
                // 3.75 gives 375, and 33.3333335 at rate 1 gives 33.333334. Base-currency amounts
                // are copied unrounded.
                decimal functionalDebit = docCurrencyId == baseCurrencyId ? docDebit : Math.Round(docDebit * rate, 6, MidpointRounding.AwayFromZero);
                decimal functionalCredit = docCurrencyId == baseCurrencyId ? docCredit : Math.Round(docCredit * rate, 6, MidpointRounding.AwayFromZero);
                row["DocumentCurrencyID"] = docCurrencyId;
                row["CurrencyID"] = baseCurrencyId;
                row["ExchangeRate"] = rate;
                row["DocumentDebitAmount"] = docDebit;
                row["DocumentCreditAmount"] = docCredit;
                row["RegRecDebet"] = functionalDebit;
                row["RegRecCredit"] = functionalCredit;
            }
        }
        #endregion
        /// <summary>
        /// User-facing validation errors are shown as a warning with their own message and are not
        /// logged. Every other exception is logged at Error severity. The user then sees
        /// presentationMessage with the tracking number, not the exception text.
        /// </summary>
        private void ReportException(Exception ex, MelroliaErrorCategory category, string operation, string presentationMessage)
        {
            if (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                MelroliaErrorHandling.PresentToUser(xClsMain, ex.Message, string.Empty, MelroliaErrorSeverity.Warning, false);
                return;
            }

            string trackingNumber = MelroliaErrorHandling.LogException(ex, category, operation, Localization2.UiStrings.Rh(), null, presentationMessage, null, null, null, MelroliaErrorSeverity.Error);
            MelroliaErrorHandling.PresentToUser(xClsMain, presentationMessage, trackingNumber, MelroliaErrorSeverity.Error, false);
        }
        /// <summary>
        /// Logging happens only when the severity's numeric value is at or above Error. Otherwise
        /// the tracking number is empty, so calls at the default Warning severity are shown but
        /// never logged.
        /// </summary>
        private void ReportErrorMessage(string technicalMessage, MelroliaErrorCategory category, string operation, string presentationMessage, MelroliaErrorSeverity severity = MelroliaErrorSeverity.Warning)
        {
            string trackingNumber = (int)severity >= (int)MelroliaErrorSeverity.Error
                ? MelroliaErrorHandling.LogError(technicalMessage, category, operation, Localization2.UiStrings.Rh(), null, presentationMessage)
                : string.Empty;
            MelroliaErrorHandling.PresentToUser(xClsMain, presentationMessage, trackingNumber, severity, false);
        }
        /// <summary>
        /// CanPost picks between the posting and non-posting captions. The bulk-save and
        /// save-and-print captions also switch on IsEditMode. The draft button always shows the
        /// policy's caption with its shortcut.
        /// </summary>
        void UpdateSaveCaptions()
        {
            bool post = Permissions.CanPost;
            if (BtnSave != null) BtnSave.Caption = post ? Messages.MessageTexts.EP() : Localization2.UiStrings.KhT();
            if (BtnUpdate != null) BtnUpdate.Caption = post ? Messages.MessageTexts.EQ() : Messages.MessageTexts.Ep();
            if (BtnSaveBult != null) BtnSaveBult.Text = IsEditMode ? (post ? Messages.MessageTexts.EQ() : Messages.MessageTexts.Ep()) : (post ? Messages.MessageTexts.EP() : Localization2.UiStrings.KhT());
            if (BtnSaveAndPrint != null) BtnSaveAndPrint.Text = IsEditMode ? (post ? Messages.MessageTexts.ES() : Messages.MessageTexts.Er()) : (post ? Messages.MessageTexts.ER() : Messages.MessageTexts.Eq());
            if (BtnSaveDraft != null) BtnSaveDraft.Text = ManualJournalDraftPolicy.ButtonCaptionWithShortcut;
        }
        /// <summary>
        /// Designer components are released only on an explicit dispose, before the base class
        /// disposes the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
