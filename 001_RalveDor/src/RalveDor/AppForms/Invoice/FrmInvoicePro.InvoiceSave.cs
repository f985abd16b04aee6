/*
 * Saves and loads an invoice on background workers and turns each outcome into what the user sees.
 * RunSaveWork runs on the save worker: it checks the connection and the fiscal year, saves inside
 * one database transaction, runs the after-commit steps, and records the outcome as a numeric code
 * in errType with text in errorMessage. OnSaveWorkCompleted and ApplySaveResult read that shared
 * code once the worker ends and branch on it. They show messages, retry with supervisor approval,
 * or call FinishSave for the work that follows a save. Error text goes through
 * TranslateErrorMessage and BuildErrorDetails before it is shown, and RunLoadInvoiceWork loads an
 * invoice into a separate object and reports through its own load fields.
 */
using App;
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.Invoice;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

using AccountModels;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro
    {
        /// <summary>
        /// Runs on the save worker's thread with e.Argument as the update flag. It reports only
        /// through errType, errorMessage and the retry fields, never through e.Result. Every
        /// Exception from its try block is caught, so ApplySaveResult can branch on the code.
        /// </summary>
        private void RunSaveWork(object sender, DoWorkEventArgs e)
        {
            bool isUpdate = (bool)e.Argument;
            // Clears the outcome of any earlier run, because the same worker is reused, including
            // for the supervisor-approved retries started from ApplySaveResult.
            errType = 0;
            errorMessage = Localization2.UiStrings.EmptyValueText();
            // Cleared here so that BuildErrorDetails only shows a trace token logged during this
            // run.
            _lastSaveTraceToken = string.Empty;
            // The success code is chosen up front: 5 for an update and 0 for a new invoice. The
            // InvalidOperationException catch falls back to it when the failure came after the
            // commit.
            int successErrType = isUpdate ? 5 : 0;
            // saveSucceeded turns true only after the transaction returns, and transactionEntered
            // as soon as the callback starts. Together they let the catches tell apart pre-check,
            // in-transaction and after-commit failures.
            bool saveSucceeded = false;
            bool transactionEntered = false;
            try
            {
                // A failed connection check gives code 1. The finally block still runs on this
                // early return, as it does on the returns below.
                if (!xInvoice.xClsDb.CheckConn())
                {
                    errType = 1;
                    return;
                }                // ── تحديد السنة المالية حسب تاريخ الفاتورة ────────────────
                // The fiscal year is found from the invoice date. A result of 0 means no year was
                // found for that date and yields code 7.
                int fyId = new FiscalYear().GetFiscalYearIdByDate(xInvoice.InvoiceDate.Value);
                if (fyId == 0)
                {
                    errType = 7;
                    errorMessage = Messages.MessageTexts.RW();
                    return;
                }

                // A scalar query keyed on fyId whose result converts to true stops the save with
                // code 8 before anything is written.
                if (Convert.ToBoolean(xInvoice.xClsDb.ExecuteScalar(
                    Localization2.UiStrings.LGF(),
                    new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int32) { Value = fyId })))
                {
                    errType = 8;
                    errorMessage = Messages.MessageTexts.Rw();
                    return;
                }

                // Stamped only after both checks pass, so the transaction saves under the year
                // that was just checked.
                xInvoice.FiscalYearID = fyId;

                xInvoice.ExpensesBearerId = InvoiceNetCalculator.NormalizeBearer(xInvoice.ExpensesBearerId);
                // A code is generated only for a new invoice whose code is blank. An update keeps
                // its code as it is.
                if (string.IsNullOrWhiteSpace(xInvoice.InvoiceCode) && !isUpdate)
                {
                    xInvoice.InvoiceCode =
                        xInvoice.GenerateNextInvoiceCode();
                }
                // Runs before the transaction starts. If it throws InvalidOperationException, the
                // save ends with code 9 and, since transactionEntered is still false, nothing is
                // logged.
                _projectCostCenterValidator.EnsureCanPostInvoice(xInvoice);
                // An exception thrown from the callback propagates out of InTransaction to the
                // catch blocks below, and saveSucceeded stays false.
                xInvoice.xClsDb.InTransaction((conn, tran) =>
                {
                    transactionEntered = true;
                    // 1) حفظ الفاتورة — the form's save closure (SaveRequestContext) runs the whole save in
                    // this transaction: payment splits, SaveInvoiceAndArtifacts -> SaveInvoiceInTransaction
                    // (header, lines, stock, totals, posting), then the shift link and the split rows.
                    new SaveRequestContext { form = this, isUpdate = isUpdate }.SaveInTransaction(conn, tran);
                });
                // Every step after this line runs after the commit, so a failure in them cannot
                // undo the save.
                saveSucceeded = true;
                if (xInvoice != null && !string.IsNullOrWhiteSpace(xInvoice.Phone))
                {
                    // Only a positive account id is passed on. Zero or a negative id becomes null
                    // for the directory record.
                    int? customerDirectoryId = xInvoice.AccID > 0 ? xInvoice.AccID : (int?)null;
                    CustomerPhoneDirectoryService.RecordContactFromInvoice(
                        xInvoice.Phone,
                        xInvoice.AccName,
                        xInvoice.Address,
                        xInvoice.Notes,
                        customerDirectoryId);
                }
                // The hook reports problems as returned text instead of throwing. Non-blank text
                // is added once to AdvancedWarnings, so the committed save still counts as a
                // success. If AdvancedWarnings is null, the text is dropped.
                var revenueHookError = ProjectInvoiceRevenueHook.AfterSaleInvoiceCommitted(
                    xInvoice,
                    AppSettings2.Default.CurrentUserID);
                if (!string.IsNullOrWhiteSpace(revenueHookError)
                    && xInvoice.AdvancedWarnings != null
                    && !xInvoice.AdvancedWarnings.Contains(revenueHookError))
                {
                    xInvoice.AdvancedWarnings.Add(revenueHookError);
                }
                ChartFamilyService.NotifyIfPostedOnHidden(xInvoice.PostedAccountIds);
                // Reached only when every step above completed without an exception.
                errType = successErrType;
            }
            catch (CashRefundOverrideRequiredException ex)
            {
                // نُخزّن الاستثناء ليُعاد لواجهة العرض، ونُعلم المستدعي بخطأ من النوع "استرداد نقدي يحتاج مدير".
                _pendingCashRefundRefusal = ex;
                // Remembers which kind of save was refused, so the approved retry runs with the
                // same update flag.
                _cashRefundRetryIsUpdate = isUpdate;
                errType = 14;
                errorMessage = ex.Message;
            }
            catch (InvalidOperationException ex)
            {
                // A marker string inside the message flags a negative-cash refusal. It becomes
                // code 13 with the marker removed and the rest trimmed, and the update flag is
                // kept for the supervisor retry.
                var invalidMessage = ex.Message ?? Localization2.UiStrings.EmptyValueText();
                if (invalidMessage.Contains(Localization2.UiStrings.ERm()))
                {
                    _negativeCashRetryIsUpdate = isUpdate;
                    errType = 13;
                    errorMessage = ex.Message.Replace(Localization2.UiStrings.ERm(), Localization2.UiStrings.EmptyValueText()).Trim();
                    return;
                }

                // Only errors raised once the transaction started are logged. Errors from the
                // pre-checks reach the user with no log entry and no trace token.
                if (transactionEntered)
                {
                    LogSaveException(ex, Messages.MessageTexts.rY(), Messages.MessageTexts.ry());
                }
                // Example: an update whose commit succeeded but whose after-commit step throws
                // InvalidOperationException keeps code 5, so the user sees success. Before the
                // commit, the same exception gives code 9.
                errType = saveSucceeded ? successErrType : 9;
                errorMessage = MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex,
                    Messages.MessageTexts.rZ(),
                    MelroliaErrorCategory.Business);
            }
            catch (Exception ex)
            {
                // Same marker check as above, for refusals raised as other exception types.
                var exMessage = ex.Message ?? Localization2.UiStrings.EmptyValueText();
                if (exMessage.Contains(Localization2.UiStrings.ERm()))
                {
                    _negativeCashRetryIsUpdate = isUpdate;
                    errType = 13;
                    errorMessage = ex.Message.Replace(Localization2.UiStrings.ERm(), Localization2.UiStrings.EmptyValueText()).Trim();
                    return;
                }

                // Unlike the InvalidOperationException branch, every other exception is logged,
                // whether or not the transaction started.
                LogSaveException(ex, Messages.MessageTexts.rz(), Messages.MessageTexts.SA());
                // After a committed save, errType keeps the 0 set at the start of the method, so
                // ApplySaveResult takes a success branch while errorMessage holds the friendly
                // text.
                if (!saveSucceeded && errType != 13)
                {
                    errType = 6; // فشل الحفظ بسبب خطأ قاعدة بيانات
                }
                errorMessage = MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex,
                    Messages.MessageTexts.rZ(),
                    MelroliaErrorCategory.Business);
            }
            finally
            {
                // Clears the payment-split posting context on every exit, including the early
                // returns, so this save's context cannot reach the next one. The per-invoice clear
                // uses the id and reference as they stand after the save.
                InvoicePaymentSplitPostingContext.ClearCurrent();
                if (xInvoice != null)
                {
                    InvoicePaymentSplitPostingContext.ClearForInvoice(xInvoice.InvoiceID, xInvoice.InvoiceRef);
                }
            }
        }
        /// <summary>
        /// Runs when the save worker finishes. For a worker started from the UI thread,
        /// BackgroundWorker raises this event on that thread, so the controls can be used here.
        /// </summary>
        private void OnSaveWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                ShowPlainMessage(Messages.MessageTexts.Sa());
                return;
            }

            // RunSaveWork catches every Exception in its try block, so e.Error comes only from
            // code in its catch or finally blocks. That case is logged and shown as a database
            // error, and ApplySaveResult is not called.
            if (e.Error != null)
            {
                LogSaveException(e.Error, Messages.MessageTexts.SB(), Messages.MessageTexts.Sb());
                MelroliaDialogs.Error(this,
                    Messages.MessageTexts.SC(),
                    MelroliaErrorHandling.ToUserFriendlyMessage(
                        e.Error,
                        Messages.MessageTexts.Sc(),
                        MelroliaErrorCategory.Database),
                    GetCategoryTitle(MelroliaErrorCategory.Database),
                    BuildErrorDetails(
                        e.Error.Message,
                        MelroliaErrorCategory.Database,
                        Messages.MessageTexts.SB()));
                return;
            }

            ApplySaveResult();
        }
        /// <summary>
        /// Logs under the Business category and keeps the returned trace token for
        /// BuildErrorDetails. A null token becomes empty.
        /// </summary>
        private void LogSaveException(Exception ex, string operationName, string methodName)
        {
            try
            {
                _lastSaveTraceToken = MelroliaErrorHandling.LogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    operationName,
                    Localization2.UiStrings.aDr(),
                    null,
                    methodName,
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error) ?? string.Empty;
            }
            catch (Exception logEx)
            {
                // If logging itself fails, the token is cleared and the failure goes to Trace, so
                // a logging error never replaces the save error being reported.
                _lastSaveTraceToken = string.Empty;
                Trace.WriteLine(Messages.MessageTexts.SD() + logEx);
            }
        }
        /// <summary>
        /// The only place that acts on errType after a save attempt.
        /// </summary>
        private void ApplySaveResult()
        {
            // The negative-cash override is cleared on every result, so one supervisor approval
            // covers only the single retry started in case 13.
            xInvoice.AllowNegativeCashOverride = false;

            // For code 13 the reset is left to the prompt below: a refusal resets, while an
            // approval leaves the state in place for the retry.
            if (errType != 13)
            {
                ResetCashRefundOverride();
            }

            switch (errType)
            {
                case 0: // حفظ جديد ناجح
                    // A new save prefers the generated InvoiceCode and falls back to the text box
                    // when the code is null.
                    string savedCode = xInvoice.InvoiceCode
                        ?? txtInvoiceNo.Text.Trim();
                    ShowPlainMessage(
                        Messages.MessageTexts.Sd() +
                        savedCode +
                        GetPrintSuffix());
                    FinishSave();
                    break;

                case 5: // تعديل ناجح
                    // An update shows the code from the text box and does not read
                    // xInvoice.InvoiceCode.
                    string updatedCode = txtInvoiceNo.Text.Trim();
                    ShowPlainMessage(
                        Messages.MessageTexts.SE() +
                        updatedCode +
                        GetPrintSuffix());
                    FinishSave();
                    break;

                case 2: // فشل الحفظ
                    ShowWarningMessage(Messages.MessageTexts.Se());
                    if (!_isEditMode) txtInvoiceNo.Text = Localization2.UiStrings.EmptyValueText(); // فقط في الحفظ الجديد — لا تمس كود الفاتورة الجارية عند فشل التعديل
                    break;

                case 1: // لا يوجد اتصال
                    // Logged here because the worker returns code 1 without throwing, so nothing
                    // was logged for it earlier.
                    MelroliaErrorHandling.LogError(
                        Messages.MessageTexts.SF(),
                        MelroliaErrorCategory.Database,
                        Messages.MessageTexts.Sf(),
                        Localization2.UiStrings.aDr(),
                        null,
                        Messages.MessageTexts.SG());
                    ShowErrorDialog(
                        Messages.MessageTexts.Sg(),
                        MelroliaErrorCategory.Database,
                        Messages.MessageTexts.SH());
                    break;

                case 6: // خطأ قاعدة بيانات أثناء الحفظ
                    ShowErrorDialog(
                        errorMessage,
                        MelroliaErrorCategory.Database,
                        Messages.MessageTexts.Sh());
                    break;

                case 7: // تاريخ الفاتورة خارج السنوات المالية المُعرَّفة
                case 8: // السنة المالية الموافقة لتاريخ الفاتورة مقفلة — الحفظ غير مسموح
                case 9: // رسالة تشغيلية من طبقة الفاتورة
                // Code 10 shares the Business display with 7, 8 and 9, which show errorMessage
                // through TranslateErrorMessage as a validation alert.
                case 10:
                    ShowErrorDialog(
                        errorMessage,
                        MelroliaErrorCategory.Business,
                        Messages.MessageTexts.SI());
                    break;

                case 11: // فشل القيد المحاسبي
                    // Codes 11 and 12 are logged under Accounting with errorMessage appended,
                    // treating null as empty. The dialog text uses errorMessage directly.
                    MelroliaErrorHandling.LogError(
                        Messages.MessageTexts.Si() + (errorMessage ?? string.Empty),
                        MelroliaErrorCategory.Accounting,
                        Messages.MessageTexts.SJ(),
                        Localization2.UiStrings.aDr(),
                        null,
                        Messages.MessageTexts.Sj());
                    ShowErrorDialog(
                        Messages.MessageTexts.Si() + errorMessage,
                        MelroliaErrorCategory.Accounting,
                        Messages.MessageTexts.SK());
                    break;

                case 12:
                    MelroliaErrorHandling.LogError(
                        Messages.MessageTexts.Sk() + (errorMessage ?? string.Empty),
                        MelroliaErrorCategory.Accounting,
                        Messages.MessageTexts.SL(),
                        Localization2.UiStrings.aDr(),
                        null,
                        Messages.MessageTexts.Sl());
                    ShowErrorDialog(
                        Messages.MessageTexts.Sk() + errorMessage,
                        MelroliaErrorCategory.Accounting,
                        Messages.MessageTexts.SM());
                    break;
                case 13: // رصيد الصندوق سالب — يُسأل المدير للموافقة
                    // The confirm dialog is shown first, and the supervisor PIN is asked only if
                    // it is accepted, because && stops at the first false. A blank errorMessage is
                    // replaced by a default text.
                    if (MelroliaDialogs.Confirm(this,
                            Messages.MessageTexts.Sm(),
                            (string.IsNullOrWhiteSpace(errorMessage)
                             ? Messages.MessageTexts.SN()
                             : errorMessage)
                            + Environment.NewLine
                            + Messages.MessageTexts.Sn(),
                            Localization2.UiStrings.lUX(), Messages.MessageTexts.SO(), false, false)
                        && FrmSupervisorPin.Require(Messages.MessageTexts.So(), this))
                    {
                        // Set before the worker restarts so the retried save sees the override.
                        // The next ApplySaveResult clears it again.
                        xInvoice.AllowNegativeCashOverride = true;
                        // إعادة الحفظ بنفس نوع العملية الذي ردّ الرفض
                        if (!bgwSave.IsBusy)
                            bgwSave.RunWorkerAsync(_negativeCashRetryIsUpdate);
                    }
                    else
                    {
                        // On refusal the override state is reset and the save is not retried.
                        ResetCashRefundOverride();
                        xClsMain.ShowValidationAlert(
                            Messages.MessageTexts.SP());
                    }
                    break;

                case 14: // الاسترداد النقدي يحتاج موافقة مدير
                    // Code 14 comes from CashRefundOverrideRequiredException. The stored exception
                    // and update flag are left for RetryCashRefundWithApproval.
                    RetryCashRefundWithApproval();
                    break;

                default:
                    // Any code without its own case is logged with the code and message so it can
                    // be traced, then shown as a generic database error.
                    MelroliaErrorHandling.LogError(
                        Messages.MessageTexts.Sp() +
                        errType +
                        Localization2.UiStrings.LB() +
                        (errorMessage ?? string.Empty),
                        MelroliaErrorCategory.Database,
                        Messages.MessageTexts.SQ(),
                        Localization2.UiStrings.aDr(),
                        null,
                        Messages.MessageTexts.Sq());
                    ShowErrorDialog(
                        Messages.MessageTexts.Sq(),
                        MelroliaErrorCategory.Database,
                        Messages.MessageTexts.SR());
                    break;
            }
        }
        /// <summary>
        /// Appended to both success messages. Which text is used depends only on whether printing
        /// after save is pending.
        /// </summary>
        private string GetPrintSuffix()
        {
            if (_printAfterSave)
            {
                return Messages.MessageTexts.Sr();
            }
            return Localization2.UiStrings.El();
        }
        /// <summary>
        /// The shown text is translated, but the details block gets the original userMessage, so
        /// the raw text stays visible there.
        /// </summary>
        private void ShowErrorDialog(
            string userMessage,
            MelroliaErrorCategory category,
            string operationName)
        {
            string finalMessage = TranslateErrorMessage(userMessage);
            // Business errors get the plain validation alert with no details block. Other
            // categories get the full error dialog.
            if (category == MelroliaErrorCategory.Business)
            {
                xClsMain.ShowValidationAlert(finalMessage);
                return;
            }

            MelroliaDialogs.Error(
                this,
                Messages.MessageTexts.SC(),
                finalMessage,
                GetCategoryTitle(category),
                BuildErrorDetails(
                    userMessage,
                    category,
                    operationName));
        }
        /// <summary>
        /// Database and Accounting have their own titles. Every other category, Business included,
        /// shares the default title.
        /// </summary>
        private static string GetCategoryTitle(MelroliaErrorCategory category)
        {
            switch (category)
            {
                case MelroliaErrorCategory.Database:
                    return Messages.MessageTexts.SS();

                case MelroliaErrorCategory.Accounting:
                    return Messages.MessageTexts.Ss();

                default:
                    return Messages.MessageTexts.ST();
            }
        }
        /// <summary>
        /// Builds the details text one line at a time: the operation, the category, a fixed line,
        /// the trace token if one was logged, the invoice id in edit mode, and then the trimmed
        /// user message after a blank line.
        /// </summary>
        private string BuildErrorDetails(
            string userMessage,
            MelroliaErrorCategory category,
            string operationName)
        {
            StringBuilder sb = new StringBuilder();
            // A null operation name falls back to a fixed text.
            sb.AppendLine(Localization2.UiStrings.hRs() + (operationName ?? Messages.MessageTexts.Sh()));
            sb.AppendLine(Localization2.UiStrings.Ln() + category.ToString());
            sb.AppendLine(Messages.MessageTexts.St());
            if (!string.IsNullOrWhiteSpace(_lastSaveTraceToken))
            {
                sb.AppendLine(Localization2.UiStrings.oU() + _lastSaveTraceToken);
            }

            // The id appears only for an invoice being edited that has a positive id.
            if (_isEditMode && _currentInvoiceId > 0)
            {
                sb.AppendLine(Messages.MessageTexts.SU() + _currentInvoiceId.ToString());
            }

            if (!string.IsNullOrWhiteSpace(userMessage))
            {
                sb.AppendLine();
                sb.AppendLine(Messages.MessageTexts.Su());
                sb.AppendLine(userMessage.Trim());
            }

            return sb.ToString();
        }
        /// <summary>
        /// The checks run in order and the first match wins. Some markers map to fixed texts, some
        /// return the trimmed message as it is, and text matched by MatchesKnownErrorText becomes a
        /// generic text. Anything else is returned unchanged, and every match is ordinal and
        /// ignores case.
        /// </summary>
        private string TranslateErrorMessage(string userMessage)
        {
            string source = (userMessage ?? string.Empty).Trim();
            // Null, empty or blank input returns a default text.
            if (string.IsNullOrWhiteSpace(source))
            {
                return Messages.MessageTexts.Sc();
            }

            if (source.IndexOf(Messages.MessageTexts.SV(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Messages.MessageTexts.RW();
            }

            if (source.IndexOf(Localization2.UiStrings.fUw(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Messages.MessageTexts.Rw();
            }

            // Messages with any of these pass-through markers are returned trimmed but otherwise
            // unchanged. Because they are tested before the rewriting rules below, a message
            // matching both kinds is kept.
            if (source.IndexOf(Localization2.UiStrings.KdM(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return source;
            }

            if (source.IndexOf(Messages.MessageTexts.Sv(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return source;
            }

            if (source.IndexOf(Messages.MessageTexts.SW(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return source;
            }

            if (source.IndexOf(Messages.MessageTexts.Sw(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return source;
            }

            if (source.IndexOf(Messages.MessageTexts.SX(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return source;
            }

            if (source.IndexOf(Messages.MessageTexts.Sx(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return source;
            }

            // This rule needs both markers. A message with only one of them falls through to the
            // later checks.
            if (source.IndexOf(Messages.MessageTexts.SY(), StringComparison.OrdinalIgnoreCase) >= 0
                && source.IndexOf(Localization2.UiStrings.aXI(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return source;
            }

            if (source.IndexOf(Messages.MessageTexts.Sy(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Messages.MessageTexts.SZ();
            }

            // Also needs both markers before it replaces the message.
            if (source.IndexOf(Localization2.UiStrings.Xj(), StringComparison.OrdinalIgnoreCase) >= 0
                && source.IndexOf(Localization2.UiStrings.gKD(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Messages.MessageTexts.Sz();
            }

            if (source.IndexOf(Messages.MessageTexts.sA(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Messages.MessageTexts.sa();
            }

            if (source.IndexOf(Messages.MessageTexts.sB(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Messages.MessageTexts.sb();
            }

            // Any one of these three markers keeps the message.
            if (source.IndexOf(Messages.MessageTexts.rt(), StringComparison.OrdinalIgnoreCase) >= 0
                || source.IndexOf(Localization2.UiStrings.jNV(), StringComparison.OrdinalIgnoreCase) >= 0
                || source.IndexOf(Messages.MessageTexts.sC(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return source;
            }

            // The last rule: a message matching the known list is swapped for a generic text, and
            // one that does not match is returned as given.
            if (MatchesKnownErrorText(source))
            {
                return Messages.MessageTexts.sc();
            }

            return source;
        }
        /// <summary>
        /// Returns false at once if any character falls in the Arabic Unicode block, U+0600 to
        /// U+06FF, so such a message is never replaced. Otherwise it returns true when any of the
        /// 20 markers occurs, ignoring case.
        /// </summary>
        private bool MatchesKnownErrorText(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return false;
            }

            string normalized = source.Trim();

            foreach (char c in normalized)
            {
                if (c >= '\u0600' && c <= '\u06FF')
                {
                    return false;
                }
            }

            // Rebuilt on every call. Their order does not matter, since any single hit returns
            // true.
            string[] markers = new string[]
            {
                Localization2.UiStrings.cNl(),
                Localization2.UiStrings.aVC(),
                Localization2.UiStrings.cNM(),
                Localization2.UiStrings.cNO(),
                Localization2.UiStrings.cNm(),
                Localization2.UiStrings.cNN(),
                Localization2.UiStrings.aUJ(),
                Localization2.UiStrings.cNv(),
                Localization2.UiStrings.aUp(),
                Messages.MessageTexts.sD(),
                Messages.MessageTexts.sd(),
                Localization2.UiStrings.aUn(),
                Localization2.UiStrings.cNu(),
                Localization2.UiStrings.atP(),
                Messages.MessageTexts.sE(),
                Localization2.UiStrings.bqe(),
                Localization2.UiStrings.cNo(),
                Localization2.UiStrings.BiF(),
                Localization2.UiStrings.cNP(),
                Localization2.UiStrings.bYy()
            };

            for (int i = 0; i < markers.Length; i++)
            {
                if (normalized.IndexOf(markers[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Runs after a successful save, for codes 0 and 5. Each side step after the price commit
        /// catches its own errors, so a failure there leaves the saved invoice saved.
        /// </summary>
        private void FinishSave()
        {
            // Read first and used later when linking attachments.
            string attachmentToken = GetPendingAttachmentToken();
            string warningsText = GetAdvancedWarningsText();
            if (!string.IsNullOrWhiteSpace(warningsText))
            {
                xClsMain.ShowAlert(Messages.MessageTexts.se() + warningsText);
            }

            if (xInvoice != null)
            {
                // Keeps the form's current id and code in step with the saved invoice. A zero id
                // or a blank code leaves the old value.
                if (xInvoice.InvoiceID > 0)
                {
                    _currentInvoiceId = xInvoice.InvoiceID;
                }

                if (!string.IsNullOrWhiteSpace(xInvoice.InvoiceCode))
                {
                    txtInvoiceNo.Text = xInvoice.InvoiceCode.Trim();
                }

                if (xInvoice.InvoiceID > 0 && Lines != null)
                {
                    // The line grid is checked and refreshed only once the invoice has an id.
                    _invoiceAdvancedPersistence.EnsureAdvancedLineSchema(Lines);
                    gridView?.RefreshData();
                }

                // Set even after a new save, so from here on the form is in edit mode for this
                // invoice.
                _isEditMode = true;
            }

            CommitPendingPriceChanges();

            // بعد نجاح الحفظ — علّم الأصناف وكاش نقطة البيع أنهما باتا قديمين
            // حتى تُعاد قراءتهما من قاعدة البيانات عند الفتح القادم
            try
            {
                MelroliaCacheInvalidationService.MarkItemsDirty(Messages.MessageTexts.sF());
                FrmInvoicePos.InvalidatePosCatalogCache();
            }
            catch { /* الإبطال يحسّن الحداثة فقط — لا يوقف الحفظ */ }

            // تحديث حالة الوردية بعد الحفظ الناجح
            try { RefreshHybridShiftStatus(false); } catch { /* لا توقف العملية */ }

            try
            {
                // ربط المرفقات المؤقتة بالمستند بعد حفظ ناجح فقط.
                if (xInvoice != null && xInvoice.InvoiceID > 0)
                {
                    // Linking runs only for a positive InvoiceID. A failure is logged and a
                    // message shown, but the invoice stays saved.
                    _attachmentService.LinkPendingAttachmentsIfNeeded(
                        Localization2.UiStrings.ff(),
                        GetSourceDocType(),
                        xInvoice.InvoiceID,
                        attachmentToken,
                        AppSettings2.Default.CurrentUserID);
                }
            }
            catch (Exception attachEx)
            {
                MelroliaErrorHandling.TryLogException(
                    attachEx,
                    MelroliaErrorCategory.Business,
                    Messages.MessageTexts.sf(),
                    Localization2.UiStrings.aDr(),
                    null,
                    Messages.MessageTexts.sG(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                // لا توقف الحفظ — التنبيه فقط
                ShowPlainMessage(Messages.MessageTexts.sg());
            }

            // The template code is kept before printing and written back only if the field is
            // blank afterwards, so the share step can still use the same template.
            string postSavePrintTemplateCode = _pendingPrintTemplateCode;
            if (_printAfterSave)
            {
                // Cleared before printing, so the next save does not print again unless it is
                // asked to.
                _printAfterSave = false;
                PrintCurrentInvoice();
            }

            // Either checkbox can request sharing. The WPF one is read with null checks, and the
            // WinForms one only while it is not disposed.
            bool shareAfterSave = (_bottomWpfSurface?.ChkShareWhatsApp?.IsChecked ?? false)
                || (_chkShareWhatsApp != null && !_chkShareWhatsApp.IsDisposed && _chkShareWhatsApp.Checked);

            if (shareAfterSave)
            {
                // A missing permission record allows sharing. Otherwise CanPrint must be true.
                if (_permissionRecord == null || _permissionRecord.CanPrint)
                {
                    if (string.IsNullOrWhiteSpace(_pendingPrintTemplateCode) &&
                        !string.IsNullOrWhiteSpace(postSavePrintTemplateCode))
                    {
                        _pendingPrintTemplateCode = postSavePrintTemplateCode;
                    }
                    ShareCurrentInvoiceWhatsApp();
                }
            }

            // errType still holds the worker's result here. Code 0 also deletes drafts and resets
            // with false, while code 5 keeps drafts and resets with true.
            if (errType == 0)
            {
                LogInvoiceAction(
                    Localization2.UiStrings.cGQ(),
                    Localization2.UiStrings.EmptyValueText());
                DeleteAllDrafts();
                MarkClean();
                RefreshAttachmentCount();
                ResetAfterSave(false);
            }
            else if (errType == 5)
            {
                LogInvoiceAction(
                    Localization2.UiStrings.cGq(),
                    Localization2.UiStrings.EmptyValueText());
                MarkClean();
                RefreshAttachmentCount();
                ResetAfterSave(true);
            }
        }
        /// <summary>
        /// Attaches the handlers for both workers. Calling this more than once would subscribe them
        /// again, and each handler would then run once per subscription.
        /// </summary>
        private void WireWorkerEvents()
        {
            bgwSave.WorkerReportsProgress = false;
            bgwSave.WorkerSupportsCancellation = true;
            bgwSave.DoWork += RunSaveWork;
            bgwSave.RunWorkerCompleted += OnSaveWorkCompleted;

            bgwLoadInvoice.WorkerReportsProgress = false;
            bgwLoadInvoice.WorkerSupportsCancellation = true;
            bgwLoadInvoice.DoWork += RunLoadInvoiceWork;
            bgwLoadInvoice.RunWorkerCompleted += LoadInvoiceCompleted;
        }
        /// <summary>
        /// Loads into a new Invoice object rather than xInvoice, so the form's invoice is not
        /// touched from the worker thread. Copies of the tables go out in e.Result, and the status
        /// goes out through the load fields.
        /// </summary>
        private void RunLoadInvoiceWork(object sender, DoWorkEventArgs e)
        {
            int loadInvoiceId = (int)e.Argument;
            // Resets every load field first, so values from an earlier load do not survive an
            // early return.
            _loadErrType = 0;
            _loadErrorMessage = Localization2.UiStrings.EmptyValueText();
            _isFiscalYearClosed = false;
            _fiscalYearId = 0;

            try
            {
                RalveDor.Invoice tempInvoice = new RalveDor.Invoice
                {
                    InvoiceID = loadInvoiceId
                };

                // Load codes: 1 is no connection, 3 is no header row, 4 is no detail rows, 2 is an
                // exception, and 0 is success.
                if (!tempInvoice.xClsDb.CheckConn())
                {
                    _loadErrType = 1;
                    return;
                }

                tempInvoice.LoadInvoiceWithID(loadInvoiceId);

                if (tempInvoice.Dt_Invoice == null || tempInvoice.Dt_Invoice.Rows.Count == 0)
                {
                    _loadErrType = 3;
                    return;
                }

                DataRow row = tempInvoice.Dt_Invoice.Rows[0];
                // The fiscal year id is read from the first header row.
                _fiscalYearId = SafeConvert.ToInt(row[Localization2.UiStrings.gC()]);

                string sql = Messages.MessageTexts.sH();

                object result = database.ExecuteScalar(sql,
                    new MySqlParameter(Localization2.UiStrings.bqp(), _fiscalYearId));

                // Null or DBNull counts as not closed. Only a result that converts to true marks
                // the year closed.
                _isFiscalYearClosed = result != null && result != DBNull.Value && Convert.ToBoolean(result);

                tempInvoice.LoadDetails(loadInvoiceId);

                // A header with no detail rows gives code 4, and no result is set.
                if (tempInvoice.Dt_Details == null || tempInvoice.Dt_Details.Rows.Count == 0)
                {
                    _loadErrType = 4;
                    return;
                }

                // DataTable.Copy copies structure and data, so the form receives tables separate
                // from the temporary object's.
                e.Result = new InvoiceDetailsPair<DataTable, DataTable>(
                    tempInvoice.Dt_Invoice.Copy(),
                    tempInvoice.Dt_Details.Copy());

                _loadErrType = 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    Messages.MessageTexts.sh(),
                    Localization2.UiStrings.aDr(),
                    null,
                    Messages.MessageTexts.sI(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                // An exception gives code 2 with a friendly message built from it. The fiscal-year
                // fields keep whatever was set before the failure.
                _loadErrType = 2;
                _loadErrorMessage = MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex,
                    Messages.MessageTexts.si(),
                    MelroliaErrorCategory.Business);
            }
        }
    }
}
