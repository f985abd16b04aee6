/*
 * Generates, validates and applies invoice codes, and wires the invoice form's type changes,
 * keyboard shortcuts, settings dialogs, default price tier and stock lookups. A code is built from
 * the invoice type and the fiscal year taken from the invoice date. It is checked against an
 * "<part codes><kind abbreviation><two digits>_<digits>" shape. It is replaced only when blank, a
 * placeholder, or valid but not already in the generated prefix form. The shared `_init` flag is
 * raised around every programmatic write to a control, so change handlers that test it ignore
 * those writes. `xInvoice` carries the accepted type, fiscal year and code for the rest of the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DevExpress.XtraGrid;
using System.Linq;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout.Utils;
using DevExpress.Utils;
using DevExpress.Data;
using DevExpress.LookAndFeel;
using DevExpress.XtraPrinting;
using MySql.Data.MySqlClient;
using RalveDor;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IDaqiqGridLayoutOwner
    {
        #region Invoice Code Generation

        /// <summary>
        /// توليد كود ذكي بناءً على نوع الفاتورة والسنة المالية.
        /// </summary>
        private string GetFiscalYearCode(int invoiceType)
        {
            // Non-positive ids short-circuit to an empty string without touching the database.
            if (invoiceType <= 0)
                return string.Empty;

            // Any failure here, including a missing database object on `xInvoice`, ends in the
            // empty-string return below, so callers only ever see a string.
            try
            {
                // The query joins the fiscal type to its fiscal year and joins the type shortcut
                // and year with a space; CONCAT_WS skips NULL parts, so a missing shortcut gives
                // just the year. A null or DBNull scalar converts to an empty string.
                var value = Convert.ToString(xInvoice?.xClsDb?.ExecuteScalar(
                    @"SELECT TRIM(CONCAT_WS(' ', ft.TypeShortCut, f.FiscalYearYear))
FROM fiscal_types ft
JOIN fiscal_year f ON f.FiscalYearId = ft.FiscalYearId
WHERE ft.FiscalTypeID = @FiscalTypeID
LIMIT 1",
                    new MySqlParameter("@FiscalTypeID", MySqlDbType.Int32) { Value = invoiceType }));

                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            catch (Exception ex)
            {
                // The flag makes this log once per form instance, so repeated code refreshes after
                // a database failure do not flood the error log.
                if (!_invoiceCodeFiscalYearFailureLogged)
                {
                    _invoiceCodeFiscalYearFailureLogged = true;
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database,
                        "FrmInvoicePro.GenerateSmartInvoiceCode", ApplicationDefaults.AppName, null,
                        "Could not read the fiscal year code for the invoice.", null, null, null,
                        DaqiqErrorSeverity.Error);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The code prefix is the concatenation of the placeholder, the label for the type, the
        /// fiscal year code and a trailing underscore. `IsPrefixedNumber` compares against this
        /// exact string, so a change here changes which existing codes count as generated.
        /// </summary>
        private string BuildInvoiceCode(int invoiceType, int fiscalYearId)
        {
            var prefix = GetEmptyPlaceholder();
            var typeCode = GetPriceTierLabel(invoiceType);
            var yearCode = GetFiscalYearCode(fiscalYearId);
            return prefix + typeCode + yearCode + "_";
        }

        /// <summary>
        /// Validation works from right to left. There must be an underscore that is neither the
        /// first nor the last character, followed only by digits. The text before it must contain
        /// one of the listed kind abbreviations, preceded by valid part codes and followed by
        /// exactly two digits. For example, "U12_P3" + abbreviation + "24" + "_7" passes, and the
        /// same code with "_7a" or "2024" after the abbreviation fails.
        /// </summary>
        private bool IsValidInvoiceCode(string code)
        {
            code = (code ?? string.Empty).Trim();
            if (IsBlankOrPlaceholderCode(code))
                return false;

            var us = code.LastIndexOf('_');
            if (us <= 0 || us >= code.Length - 1)
                return false;

            var sfx = code.Substring(us + 1);
            if (sfx.Length == 0 || !sfx.All(char.IsDigit))
                return false;

            var withoutSuffix = code.Substring(0, us);
            // The abbreviations are tried longest first, so a longer one that contains a shorter
            // one is matched before the shorter one.
            foreach (var k in new[]
            {
                DaqiqInvoiceKinds.AbbrServiceOut,
                DaqiqInvoiceKinds.AbbrDamagedGoodsOut,
                DaqiqInvoiceKinds.AbbrGiftOut,
                DaqiqInvoiceKinds.AbbrDiscountPlusToCustomers,
                DaqiqInvoiceKinds.AbbrSampleIn,
                DaqiqInvoiceKinds.AbbrDiscountMinesOut,
                DaqiqInvoiceKinds.AbbrDiscountPlusOut,
                DaqiqInvoiceKinds.AbbrSampleOut,
                DaqiqInvoiceKinds.AbbrSalesWithoutPayment
            }.OrderByDescending(s => s.Length))
            {
                // Only the first occurrence of each abbreviation is tried. If the text before it
                // is not valid part codes, the next abbreviation is tried.
                var idx = withoutSuffix.IndexOf(k, StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                    continue;
                var beforeAbbr = withoutSuffix.Substring(0, idx);
                if (!IsValidPartCodes(beforeAbbr))
                    continue;
                var afterAbbr = withoutSuffix.Substring(idx + k.Length);
                // The first abbreviation with a valid prefix decides the result; a wrong tail
                // returns false at once and no other abbreviation is tried.
                return afterAbbr.Length == 2 && afterAbbr.All(char.IsDigit);
            }

            return false;
        }

        /// <summary>
        /// An empty or blank prefix is valid. Otherwise it must split on underscores into one or
        /// two pieces, each a U or P (any case) followed by at least one digit. "U12_P3" and "U12_"
        /// pass, while "U12_P3_U4", "X1" and "U" fail.
        /// </summary>
        private bool IsValidPartCodes(string code)
        {
            code = (code ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
                return true;

            // Empty entries are dropped, so leading, trailing or doubled underscores do not create
            // empty parts.
            var parts = code.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Length > 2)
                return false;

            foreach (var p in parts)
            {
                var t = (p ?? string.Empty).Trim();
                if (t.Length < 2)
                    return false;
                var prefix = char.ToUpperInvariant(t[0]);
                if (prefix != 'U' && prefix != 'P')
                    return false;
                var tail = t.Substring(1);
                if (tail.Length == 0 || !tail.All(char.IsDigit))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the code is the prefix that `BuildInvoiceCode` produces for this type
        /// and the date's fiscal year, followed by one or more digits. For example, the prefix plus
        /// "15" passes, and the prefix alone fails.
        /// </summary>
        private bool IsPrefixedNumber(string code, int invoiceTypeId)
        {
            code = (code ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
                return false;

            var prefix = BuildInvoiceCode(invoiceTypeId, GetFiscalYearFromDate());
            if (!code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            var suffix = code.Substring(prefix.Length);
            return suffix.Length > 0 && suffix.All(char.IsDigit);
        }

        /// <summary>
        /// Blank or placeholder codes count as replaceable, and malformed codes do not. A valid
        /// code counts as replaceable only when it is not already in the generated
        /// prefix-plus-number form. `RefreshInvoiceCode` and `EnsureInvoiceCode` generate a new
        /// code only when this returns true, unless refresh is forced.
        /// </summary>
        private bool IsAvailableCode(string code, int invoiceTypeId)
        {
            if (IsBlankOrPlaceholderCode(code))
                return true;
            if (!IsValidInvoiceCode(code))
                return false;
            return !IsPrefixedNumber(code, invoiceTypeId);
        }

        /// <summary>
        /// `GenerateNextInvoiceCode` reads its type and fiscal year from `xInvoice`, so they are
        /// set temporarily. The finally block puts the previous values back even if generation
        /// throws. A fiscal year of zero or less from the date yields an empty string and no
        /// generation.
        /// </summary>
        private string GenerateNextCode(int invoiceTypeId)
        {
            var prevType = xInvoice.InvoiceType;
            var prevFiscal = xInvoice.FiscalYearID;
            var fy = GetFiscalYearFromDate();
            if (fy <= 0)
                return string.Empty;

            try
            {
                xInvoice.InvoiceType = invoiceTypeId;
                xInvoice.FiscalYearID = fy;
                return xInvoice.GenerateNextInvoiceCode();
            }
            finally
            {
                xInvoice.InvoiceType = prevType;
                xInvoice.FiscalYearID = prevFiscal;
            }
        }

        /// <summary>
        /// Returns true only when the text box actually received a different generated code.
        /// Without `forceRefresh`, a current code that is not replaceable is left as is. A blank
        /// generated code or one equal to the current text (ignoring case) also returns false.
        /// </summary>
        private bool RefreshInvoiceCode(bool forceRefresh = false)
        {
            int invoiceType = GetCurrentTypeId();
            var current = (txtInvoiceNo?.Text ?? string.Empty).Trim();
            if (!forceRefresh && !IsAvailableCode(current, invoiceType))
                return false;

            var generated = GenerateNextCode(invoiceType);
            if (string.IsNullOrWhiteSpace(generated))
                return false;

            if (string.Equals(current, generated, StringComparison.OrdinalIgnoreCase))
                return false;

            // The previous `_init` value is saved and restored rather than reset to false, so a
            // write made during an outer initialisation does not end that outer suppression early.
            var prevInit = _init;
            _init = true;
            try
            {
                txtInvoiceNo.Text = generated;
            }
            finally
            {
                _init = prevInit;
            }

            // The invoice object is updated only after the text box, so it always ends up with the
            // code that is displayed.
            xInvoice.InvoiceType = invoiceType;
            xInvoice.FiscalYearID = GetFiscalYearFromDate();
            xInvoice.InvoiceCode = generated;
            RefreshDirtyIndicator();
            return true;
        }

        /// <summary>
        /// Used before saving. With `forceRefresh`, a blank code is rejected outright rather than
        /// regenerated. Otherwise a replaceable code is regenerated, and an empty result throws an
        /// error marked for the user. Whatever code remains is then copied to `xInvoice`, with a
        /// placeholder stored as an empty string.
        /// </summary>
        private void EnsureInvoiceCode(bool forceRefresh)
        {
            int invoiceType = GetCurrentTypeId();
            var current = (txtInvoiceNo?.Text ?? string.Empty).Trim();

            if (forceRefresh && string.IsNullOrWhiteSpace(current))
                throw new InvalidOperationException(DaqiqLn.QuWhileInvoiceCodeBlankBeforeSave());

            if (IsAvailableCode(current, invoiceType))
            {
                current = GenerateNextCode(invoiceType);
                if (string.IsNullOrWhiteSpace(current))
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                        DaqiqLn.QuTheSelectedInvoiceTypeDidNotReturnAFiscalioidsungDaqiqV21() + Environment.NewLine + DaqiqLn.QuVerifyThatTheFiscalPeriodWasCorrectlyConfigured()));

                var prevInit = _init;
                _init = true;
                try
                {
                    txtInvoiceNo.Text = current;
                }
                finally
                {
                    _init = prevInit;
                }
            }

            xInvoice.InvoiceType = invoiceType;
            xInvoice.FiscalYearID = GetFiscalYearFromDate();
            xInvoice.InvoiceCode = IsBlankOrPlaceholderCode(current) ? string.Empty : current;
            RefreshDirtyIndicator();
        }

        /// <summary>
        /// Ignored while `_init` is set, while an invoice is loading, or after disposal, so
        /// programmatic writes to `LkpType`, including the revert below, do not start a second
        /// confirmation.
        /// </summary>
        private void OnInvoiceTypeChanged(object sender, EventArgs e)
        {
            if (_init || IsDisposed || _loadingInvoice)
                return;

            var previousType = xInvoice.InvoiceType;
            var typeId = GetCurrentTypeId();

            // This stays true when the type did not actually change, so re-selecting the same type
            // still recalculates lines.
            var shouldClearLinesOnTypeChange = true;
            if (typeId != previousType && !ConfirmTypeChange(typeId, out shouldClearLinesOnTypeChange))
            {
                // When the user cancels, the lookup is set back to the invoice's current type with
                // `_init` raised, and nothing else on the invoice changes.
                var prevInit = _init;
                _init = true;
                try
                {
                    LkpType.EditValue = previousType;
                }
                finally
                {
                    _init = prevInit;
                }
                return;
            }

            // The new type is stored before `RefreshInvoiceCode` runs. The account choice is also
            // reset here, because the previously accepted account may not suit the new type.
            xInvoice.InvoiceType = typeId;
            _lastAcceptedAccountId = 0;
            ResetAccountSection(true);
            RefreshInvoiceCode(false);
            if (shouldClearLinesOnTypeChange) RecalculateLines();
            RebindSalesTypeLookup();
            MarkDirty();
            RefreshDirtyIndicator();
            ApplyStockOutRules();
            ApplyEditPermissions();
            RefreshBatchVisibility();
            UpdateHeaderTitle();
            UpdateTypeButton();

            // The audit entry records the lookup's display text and its numeric value as read
            // after the change.
            if (CanAuditChanges())
            {
                LogInvoiceAction("InvoiceTypeChanged",
                    string.Format("Invoice type changed to {0} ({1})", LkpType.Text, SafeConvert.ToInt(LkpType.EditValue)));
            }
        }

        /// <summary>
        /// تسمية حقل الحساب بالعربية حسب النوع — مورد، عميل، أو حساب.
        /// </summary>
        private void UpdateAccountLabel()
        {
            try
            {
                // The label may be gone while the form is closing, so the method returns quietly
                // then. Together with the two catch blocks below, this keeps a label refresh from
                // raising during teardown.
                if (lblAccount == null || lblAccount.IsDisposed)
                    return;

                var kind = GetCurrentTypeId();
                string label;
                switch (kind)
                {
                    // Type ids 1, 3 and 7 use the supplier label, ids 0, 2 and 6 use the customer
                    // label, and any other id uses the generic account label.
                    case 1:
                    case 3:
                    case 7:
                        label = DaqiqLn.QuSupplier();
                        break;
                    case 0:
                    case 2:
                    case 6:
                        label = DaqiqLn.QuCustomer();
                        break;
                    default:
                        label = DaqiqLn.QuAccount();
                        break;
                }

                lblAccount.Text = label;
                if (accountLookup != null && !accountLookup.IsDisposed && accountLookup.Properties != null)
                {
                    // The prompt and tooltip are built around the chosen label. The generic
                    // account label has its own fixed texts instead of the "select or enter a
                    // <label>" form.
                    accountLookup.Properties.NullValuePrompt = label == DaqiqLn.QuAccount()
                        ? DaqiqLn.QuSelectOrEnterAnAccount()
                        : DaqiqLn.QuSelectOrEnterA() + label + DaqiqLn.QuFor();
                    accountLookup.Properties.ShowNullValuePromptWhenFocused = true;
                    accountLookup.ToolTip = label == DaqiqLn.QuAccount()
                        ? DaqiqLn.QuSelectOrEnterAnAccountOrType()
                        : DaqiqLn.QuSelectOrEnterA() + label + DaqiqLn.QuOrType() + label +
                          DaqiqLn.QuFor();
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>تأكيد عند تغيير النوع وبقاء بنود في الفاتورة — يرجع false لو ألغى المستخدم. shouldClearLines: فقط عند الموافقة على المسح.</summary>
        private bool ConfirmTypeChange(int newTypeId, out bool shouldClearLines)
        {
            // `shouldClearLines` defaults to true, so the no-lines path and any accepted answer
            // other than a partial one clear lines.
            shouldClearLines = true;
            int lineCount = 0;
            if (Lines != null)
            {
                // Only rows that are still live are counted, so lines already deleted in the grid
                // do not trigger the prompt.
                foreach (DataRow row in Lines.Rows)
                {
                    if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                        continue;
                    lineCount++;
                }
            }

            if (lineCount == 0)
                return true;

            // If the kind name is blank or looks like a generic type caption, the lookup's text is
            // used instead. The generic line wording is the last fallback.
            var name = DaqiqInvoiceKinds.Name(newTypeId);
            if (string.IsNullOrWhiteSpace(name) || name.Contains(DaqiqLn.QuType()))
            {
                name = (LkpType.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name) || name.Contains(DaqiqLn.QuType()))
                    name = DaqiqLn.QuLine();
            }

            var choice = DaqiqDialogs.ConfirmYesNoCancel(
                this,
                DaqiqLn.QuConfirm(),
                DaqiqLn.QuChangingTheInvoiceTypeTo() + name + DaqiqLn.QuWillDeleteExistingItemsThisActionIsIrreversibleDeleteLinesAndRenamingItEgSalesWithoutPaymentDaqiqV23() + lineCount + DaqiqLn.QuItemThisActionCannotBeUndone(),
                DaqiqLn.QuConfirm(),
                DaqiqLn.QuCancel(),
                DaqiqLn.QuRenameOnlyWithoutDeleting());

            // Cancel aborts the change. Yes accepts it and clears lines. Any other answer, the
            // rename-only button, accepts the change but keeps the existing lines.
            if (choice == DaqiqDialogResult.Cancel)
                return false;

            shouldClearLines = choice == DaqiqDialogResult.Yes;
            return true;
        }

        /// <summary>
        /// فواتير صرف المخزون: لا أسعار بيع ولا خصم ولا هدية ما لم تسمح الإعدادات بذلك.
        /// </summary>
        private void ApplyStockOutRules()
        {
            // For the stock-issue type, each of the three columns shows only if its setting allows
            // it. Every other type shows all three columns.
            var t = GetCurrentTypeId();

            bool showSale = t != InvoiceTypePolicy.StockIssue || StockOut_AllowPrices;
            SetColumnVisibility(C.UnitSalePrice, showSale);

            bool showDisc = t != InvoiceTypePolicy.StockIssue || StockOut_AllowDiscount;
            SetColumnVisibility(C.DiscountValue, showDisc);

            bool showGift = t != InvoiceTypePolicy.StockIssue || StockOut_AllowGift;
            SetColumnVisibility(C.GiftQuantity, showGift);

            RefreshBatchVisibility();
            UpdateHeaderTitle();
            UpdateTypeButton();
            // Data is refreshed after the visibility changes so cells redraw under the new column
            // set.
            gridView.RefreshData();
        }
        #endregion Invoice Code Generation

        #region Shortcuts

        /// <summary>
        /// F2 and barcode-scanner keys are handled before the hot-key table, so neither can be
        /// overridden by a branch in `ProcessHotKey`.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F2)
            {
                CloseItemPicker();
                FocusWpfItemInput(true);
                return true;
            }

            if (TryHandleGlobalScannerKey(keyData))
                return true;

            return ProcessHotKey(ref msg, keyData);
        }

        /// <summary>
        /// Branches are tested in order, and the first match consumes the key. The step-adjust test
        /// runs before Ctrl+Z, Ctrl+Y and everything below it, so any key `TryGetStepDirection`
        /// accepts while the active input is empty never reaches those later branches.
        /// </summary>
        private bool ProcessHotKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Shift | Keys.Control | Keys.A))
            {
                OpenInvoiceAttachmentAsync();
                return true;
            }

            if (keyData == Keys.F1 || keyData == (Keys.Control | Keys.Q))
            {
                _helpFlyout?.Toggle(BuildHelpContent());
                return true;
            }
            if (keyData == Keys.Insert)
            {
                InsertEditableInlineInvoiceRow();
                return true;
            }
            if (keyData == (Keys.N | Keys.Control))
            {
                QuickAddItemFromInput();
                return true;
            }
            if (keyData == (Keys.K | Keys.Control)) // Ctrl+K
            {
                OpenPosCalculator();
                return true;
            }

            if (keyData == (Keys.M | Keys.Control)) // Ctrl+M
            {
                // When the measure calculator button is missing or hidden, Ctrl+M is not consumed
                // here and falls through to the later checks.
                if (_btnMeasureCalculator != null && _btnMeasureCalculator.Visible)
                {
                    OpenMeasureCalculator();
                    return true;
                }
            }
            if (IsActiveInputEmpty() && TryGetStepDirection(keyData, out int stepDirection))
            {
                AdjustSelectedRows(keyData, stepDirection);
                return true;
            }

            if (keyData == (Keys.Z | Keys.Control)) // Ctrl+Z
            {
                UndoLastChange();
                return true;
            }

            if (keyData == (Keys.Y | Keys.Control)) // Ctrl+Y
            {
                RedoLastChange();
                return true;
            }

            if (keyData == (Keys.F | Keys.Control))
            {
                CloseItemPicker();
                FocusWpfItemInput(true);
                return true;
            }
            if (keyData == (Keys.F2 | Keys.Control))
            {
                if (LkpDefaultPriceType != null)
                {
                    // Cycles the default price tier through 1, 2, 3 and 4 and back to 1. A null
                    // value counts as 1, so the first press gives 2, and any value of 4 or more
                    // wraps to 1.
                    int cur = SafeConvert.ToInt(LkpDefaultPriceType.EditValue ?? 1);
                    LkpDefaultPriceType.EditValue = cur >= 4 ? 1 : cur + 1;
                    UpdatePriceTierButton();
                }
                return true;
            }
            if (keyData == (Keys.N | Keys.Alt))
            {
                StartNewInvoice();
                return true;
            }

            if (keyData == (Keys.P | Keys.Control))
            {
                PrintCurrentInvoice();
                return true;
            }

            // F3, F6 and Ctrl+S save with the print prompt flag cleared. The F5 branch below
            // differs only in passing true as the first argument and in letting Ctrl set the
            // prompt flag.
            if (keyData == Keys.F3 || keyData == Keys.F6 || keyData == (Keys.S | Keys.Control))
            {
                _printForceAsk = false;
                SaveAsync(false, true);
                return true;
            }

            if (keyData == Keys.F4)
            {
                // If user is inside a popup search, let the popup handle F4 to close itself.
                if (this.ActiveControl is PopupBaseEdit popupEdit && popupEdit.IsPopupOpen)
                {
                    return base.ProcessCmdKey(ref msg, keyData);
                }

                SaveFromWpf();
                return true;
            }

            if (keyData == Keys.F5 || keyData == (Keys.F5 | Keys.Control))
            {
                _printForceAsk = (keyData & Keys.Control) == Keys.Control;
                SaveAsync(true, true);
                return true;
            }

            if (keyData == Keys.F7)
            {
                ToggleDetailsPanel();
                return true;
            }

            if (keyData == Keys.F8)
            {
                DeleteSelectedRows();
                return true;
            }

            if (keyData == Keys.F9)
            {
                ToggleAccountFlyout();
                return true;
            }

            if (keyData == Keys.F10)
            {
                ExecuteSmartInvoiceProShiftAction();
                return true;
            }

            if (keyData == Keys.F11)
            {
                OpenPaymentSettings();
                return true;
            }

            if (keyData == Keys.F12)
            {
                OpenInvoiceSettings();
                return true;
            }

            if (keyData == (Keys.Control | Keys.Delete))
            {
                DeleteInvoiceAsync();
                return true;
            }

            if (keyData == Keys.Escape)
            {
                CloseForm();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }
        #endregion Shortcuts

        #region Settings

        /// <summary>
        /// The permission record is loaded once and cached for later checks. Any exception is
        /// logged and denies access, so settings never open after a failed check.
        /// </summary>
        private bool CheckAccessPermission()
        {
            try
            {
                if (_permissionRecord == null)
                    _permissionRecord = PermissionService.For(ThisForm);

                return CheckPermission(
                    p => p.CanApprove,
                    p => p.RequireSupervisorEdit,
                    "Invoice payment settings",
                    "You do not have permission to open the payment settings.",
                    "A supervisor must approve opening the payment settings.");
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security,
                    "FrmInvoicePro.CheckAccessPermission", ApplicationDefaults.AppName, null,
                    "The permission check failed.", null, null, null,
                    DaqiqErrorSeverity.Error);
                ShowWarningMessage("The permission check failed.");
                return false;
            }
        }

        private bool IsDarkSkin()
        {
            // The dark-mode check is a case-insensitive substring match on the active skin name.
            // For example, "Office 2019 Black" counts as dark.
            var skin = UserLookAndFeel.Default?.ActiveSkinName ?? string.Empty;
            return skin.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0
                || skin.IndexOf("Black", StringComparison.OrdinalIgnoreCase) >= 0
                || skin.IndexOf("Night", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The permission check runs first. The popup is modal and disposed by the using block, and
        /// a confirmation appears only when it closes with OK.
        /// </summary>
        private void OpenPaymentSettings()
        {
            try
            {
                if (!CheckAccessPermission())
                    return;

                using (var popup = new FrmInvoicePaymentSettingsPopup())
                {
                    popup.StartPosition = FormStartPosition.CenterParent;
                    popup.IsDarkMode = IsDarkSkin();
                    if (popup.ShowDialog(this) == DialogResult.OK)
                        xClsMain.ShowAlert("Payment settings saved.");
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui,
                    "FrmInvoicePro.OpenPaymentSettings", ApplicationDefaults.AppName, null,
                    "Could not open the payment settings.", null, null, null,
                    DaqiqErrorSeverity.Error);
                ShowWarningMessage("Could not open the payment settings.");
            }
        }

        /// <summary>
        /// Preferences, cost policy and the invoice state are reloaded only when the settings
        /// dialog returns OK, so Cancel leaves the session as it was.
        /// </summary>
        private void OpenInvoiceSettings()
        {
            using (var settings = new FrmSettingInvoice())
            {
                settings.StartPosition = FormStartPosition.CenterParent;
                if (settings.ShowDialog(this) != DialogResult.OK)
                    return;
            }

            InvoiceUserPreferenceService.ApplyToSession();
            AppCostSettings.LoadEffectivePolicy();
            LoadInvoiceState();
        }
        #endregion Settings

        #region Price Tier

        private void OnDefaultPriceTierChanged(object sender, EventArgs e)
        {
            if (_init || _loadingInvoice || IsDisposed)
                return;

            // Out-of-range values are replaced by the fallback tier: the stored global default if
            // it is between 1 and 4, otherwise 1. For example, a stored default of 3 and a lookup
            // value of 0 give a selected tier of 3.
            int fallbackTier = _globalDefaultTier >= 1 && _globalDefaultTier <= 4 ? _globalDefaultTier : 1;
            int selectedTier = NormalizeTier(SafeConvert.ToInt(LkpDefaultPriceType?.EditValue));
            if (selectedTier < 1 || selectedTier > 4)
                selectedTier = fallbackTier;

            // `GetPriceTier` is read once before and once after the two field assignments.
            // Comparing the results shows whether the selection actually changes the effective
            // tier; if not, nothing else happens.
            int previousTier = GetPriceTier();
            _globalDefaultTier = selectedTier;
            _priceTierOverriddenByUser = true;

            int newTier = GetPriceTier();
            if (newTier < 1 || newTier > 4)
                newTier = selectedTier;

            if (newTier == previousTier)
                return;

            // With no line rows there are no prices to reprice, so the new tier is recorded
            // without asking.
            if (!(Lines != null && Lines.Rows.Count > 0))
            {
                _currentTier = newTier;
                return;
            }

            var answer = ConfirmTierChange(previousTier, newTier);
            if (answer == DialogResult.Cancel)
            {
                // Cancel resets the lookup to the fallback tier, not to the value shown before the
                // user's pick. It also clears the user-override flag, with `_init` raised so this
                // handler does not run again.
                var prevInit = _init;
                _init = true;
                try
                {
                    _priceTierOverriddenByUser = false;
                    _globalDefaultTier = fallbackTier;
                    LkpDefaultPriceType.EditValue = fallbackTier;
                }
                finally
                {
                    _init = prevInit;
                }
                _currentTier = GetPriceTier();
                return;
            }

            _currentTier = newTier;
            // Yes reprices the existing lines to the new tier. Any other non-cancel answer keeps
            // their prices, but later lines use the new tier and totals are still recalculated.
            if (answer == DialogResult.Yes)
                ApplyTier(newTier, false);

            RecalculateInvoiceTotal();
            gridView?.RefreshData();
        }
        #endregion Price Tier

        #region Stock

        /// <summary>
        /// Only lines with a positive unit, a positive store and a positive quantity are added to
        /// the original-quantity tally. Lines with zero or negative values are skipped.
        /// </summary>
        private void ReserveStockForRow(DataRow row, int storeId)
        {
            foreach (var line in EnumerateLines(row, storeId))
            {
                if (line.ItemUnitID > 0 && line.StoreID > 0 && line.Quantity > 0m)
                    AddOriginalQuantity(line.ItemUnitID, line.StoreID, line.Quantity);
            }
        }

        private Dictionary<int, ItemUnitConversion> LoadUnitConversions(IEnumerable<int> itemUnitIds)
        {
            // Ids are filtered to positive values and de-duplicated, and one named parameter is
            // made per id. For example, [5, 5, 0, 9] becomes @u0 = 5 and @u1 = 9. An empty or null
            // input returns an empty dictionary without a query.
            var ids = itemUnitIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
            var result = new Dictionary<int, ItemUnitConversion>();
            if (ids.Count == 0)
                return result;

            var parameters = new List<MySqlParameter>();
            var names = new List<string>();
            for (int i = 0; i < ids.Count; i++)
            {
                var name = "@u" + i;
                names.Add(name);
                parameters.Add(new MySqlParameter(name, ids[i]));
            }

            var sql = "SELECT ItemUnitID, ItemID, UnitFactory FROM item_units WHERE ItemUnitID IN ("
                      + string.Join(", ", names) + ")";
            var table = new DataTable();
            database.GetData(sql, parameters.ToArray(), table);

            foreach (DataRow row in table.Rows)
            {
                int itemUnitId = SafeConvert.ToInt(row["ItemUnitID"]);
                if (itemUnitId <= 0)
                    continue;

                // A factor of zero or less, or one that does not convert, becomes 1, so later
                // multiplication by the factor never zeroes a quantity.
                decimal factor = SafeConvert.ToDecimal(row["UnitFactory"]);
                result[itemUnitId] = new ItemUnitConversion
                {
                    ItemUnitID = itemUnitId,
                    ItemID = SafeConvert.ToInt(row["ItemID"]),
                    UnitFactory = factor > 0m ? factor : 1m
                };
            }

            return result;
        }

        /// <summary>
        /// Returns the summed active, non-deleted balance for each (item, store) pair found. Pairs
        /// with no matching rows are simply absent from the dictionary, so callers must treat a
        /// missing key on their own. Either id list being empty after filtering returns an empty
        /// result without a query.
        /// </summary>
        private Dictionary<(int, int), decimal> LoadStockQuantities(IEnumerable<int> itemIds, IEnumerable<int> storeIds)
        {
            var items = itemIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
            var stores = storeIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
            var result = new Dictionary<(int, int), decimal>();
            if (items.Count == 0 || stores.Count == 0)
                return result;

            var parameters = new List<MySqlParameter>();
            var itemNames = new List<string>();
            var storeNames = new List<string>();
            for (int i = 0; i < items.Count; i++)
            {
                var name = "@i" + i;
                itemNames.Add(name);
                parameters.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = items[i] });
            }
            for (int i = 0; i < stores.Count; i++)
            {
                var name = "@s" + i;
                storeNames.Add(name);
                parameters.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = stores[i] });
            }
            // The active and deleted flags are passed as parameters, like the id lists, instead of
            // being written into the SQL text.
            parameters.Add(new MySqlParameter("@IsActive", MySqlDbType.Int32) { Value = 1 });
            parameters.Add(new MySqlParameter("@IsDeleted", MySqlDbType.Int32) { Value = 0 });

            var sql = "SELECT ItemID, StoreID, SUM(Quantity) AS Balance FROM item_store_balance "
                      + "WHERE IsActive = @IsActive AND IsDeleted = @IsDeleted AND ItemID IN ("
                      + string.Join(", ", itemNames) + ") AND StoreID IN ("
                      + string.Join(", ", storeNames) + ") GROUP BY ItemID, StoreID";
            var table = new DataTable();
            database.GetData(sql, parameters.ToArray(), table);

            foreach (DataRow row in table.Rows)
            {
                int itemId = SafeConvert.ToInt(row["ItemID"]);
                int storeId = SafeConvert.ToInt(row["StoreID"]);
                decimal balance = SafeConvert.ToDecimal(row["Balance"]);
                if (itemId > 0 && storeId > 0)
                    result[(itemId, storeId)] = balance;
            }

            return result;
        }
        #endregion Stock

        #region Names

        /// <summary>
        /// Uses a wider word list than `IsDarkSkin`, so names such as "Graphite" or "Carbon" count
        /// as dark here but not there.
        /// </summary>
        private bool IsDarkThemeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            name = name.Trim();
            return name.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Black", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Night", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Midnight", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Graphite", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Carbon", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A blank name and any name starting with "Unknown" both become "Cash". A leading "Name:"
        /// label is stripped first, so "Name: Unknown" also becomes "Cash". "Name:" followed only
        /// by spaces returns an empty string.
        /// </summary>
        private string NormalizeAccountName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Cash";

            name = name.Trim();
            if (name.StartsWith("Name:", StringComparison.OrdinalIgnoreCase))
                name = name.Substring("Name:".Length).Trim();

            if (name.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase))
                return "Cash";

            return name;
        }
        #endregion Names

        /// <summary>
        /// Returns a detached copy with the same schema and every row except those marked Deleted;
        /// the values of Deleted rows cannot be read as current values. The copied rows are new
        /// rows in the Added state, and a null source returns null.
        /// </summary>
        private static DataTable CopyActiveRows(DataTable source)
        {
            if (source == null)
                return null;

            // `Clone` copies the structure and constraints but no rows, so each row is copied by
            // column name below.
            var snapshot = source.Clone();
            foreach (DataRow row in source.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                var newRow = snapshot.NewRow();
                foreach (DataColumn column in source.Columns)
                {
                    if (snapshot.Columns.Contains(column.ColumnName))
                        newRow[column.ColumnName] = row[column.ColumnName];
                }
                snapshot.Rows.Add(newRow);
            }

            return snapshot;
        }
    }
}
