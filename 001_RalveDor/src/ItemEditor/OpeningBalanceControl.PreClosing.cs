/*
 * Runs the pre-closing of a fiscal year from the opening-balance screen, along with the close
 * button, deletion of manually entered balances, and two status enums. Pre-closing first checks
 * for pending later-year postings and validates the tax and reserve rates. It then asks the
 * journal service for a pre-closing context on a worker thread, and may move the posting date or
 * create an older comparative year once the operator confirms. After a final summary confirmation,
 * it commits through the service and reloads the fiscal year list. SetBusy, _loadedYear, _rows and
 * _suppressYearEvent are shared with other parts of the class.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using App;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace ItemEditor
{
    internal sealed partial class OpeningBalanceControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Runs the pre-closing path:
        /// validate inputs → resolve source fiscal year (with optional
        /// one-time creation of an older comparative year when the operator
        /// confirms) → close the source year and carry the balances forward.
        /// Returns true on success.
        /// </summary>
        private async Task<bool> EnsurePreClosingForWithinYearBalances(bool reloadAfter)
        {
            // Any pending row blocks the whole run. The warning lists at most five names: with 7
            // pending it shows the first 5 followed by an ellipsis, and with 5 or fewer it shows
            // all of them and no ellipsis.
            var pending = CollectRowsNeedingAttention();
            if (pending.Count > 0)
            {
                ShowWarning("لا يمكن تنفيذ الإقفالات النظامية لأن ترحيل السنوات التالية معلّق. يجب أولًا إلغاء ترحيل السنوات التالية (حتى تصبح مسودّة) وإغلاق جميع فترات الرصيد الافتتاحي المفتوحة اللاحقة:"
                  + newLine
                  + string.Join("، ", pending.Take(5)) + (pending.Count > 5 ? "، ..." : string.Empty));
                return false;
            }

            // A missing checkbox counts as unchecked. The tax rate is parsed and range-checked
            // only when tax is on, so taxRate stays 0 otherwise.
            bool applyTax = _chkPreClosingTax?.IsChecked == true;
            decimal taxRate = 0m;
            if (applyTax)
            {
                if (!FormKit.TryParseUserDecimal(_txtPreClosingTaxRate?.Text ?? string.Empty, out taxRate) || taxRate < 0m || taxRate > 100m)
                {
                    ShowWarning("نسبة الضريبة غير سليمة. يجب أن تكون بين 0 و 100.");
                    return false;
                }
            }
            decimal reserveRate = 0m;
            // The reserve rate is validated whether or not tax is on. Both bounds are inclusive,
            // so 100 passes and 100.01 is rejected.
            if (!FormKit.TryParseUserDecimal(_txtPreClosingReserveRate?.Text ?? string.Empty, out reserveRate) || reserveRate < 0m || reserveRate > 100m)
            {
                ShowWarning("نسبة الاحتياطي القانوني غير سليمة. يجب أن تكون بين 0 و 100.");
                return false;
            }

            // Reading Value assumes a date is selected; a null SelectedDate throws here.
            DateTime asOf = asOfPicker.SelectedDate.Value.Date;
            int userId = AppSettings2.Default.CurrentUserID;

            // asOf and userId are read on the UI thread before Task.Run, so the worker never
            // touches controls or settings UI state.
            OpeningBalanceJournalService.PreClosingResolution preCtx =
                await Task.Run(() => ResolvePreClosingContext(asOf, userId));

            // With no source year there is only one way forward: the service must allow creating
            // an older comparative year and report a positive earliest year id. Otherwise its
            // BlockReason is shown and the run stops.
            if (!preCtx.SourceYearFound)
            {
                if (preCtx.CanExplicitlyCreateOlderComparativeYear && preCtx.EarliestFiscalYearID > 0)
                {
                    var ask = string.Format("لا توجد سنة مالية سابقة تغطي تاريخ الترحيل {0:yyyy-MM-dd}.", asOf)
                               + newLine
                               + "يمكن إنشاء سنة تاريخية سابقة مرتبطة بالسنة الحالية، ثم تنفيذ الإقفال وإنشاء الأرصدة الافتتاحية تلقائيًا."
                               + newLine + newLine
                               + string.Format("هل تريد إنشاء «{0}» من {1:yyyy-MM-dd} إلى {2:yyyy-MM-dd} بصلاحية استثنائية ورقابة تعارض تواريخ؟",
                                   preCtx.SuggestedOlderYearName,
                                   preCtx.SuggestedOlderStartDate,
                                   preCtx.SuggestedOlderEndDate);
                    if (!DaqiqDialogs.Confirm(this, "السنة التاريخية السابقة غير موجودة", ask,
                            "نعم، أنشئ «" + preCtx.SuggestedOlderYearName + "» وأقفلها",
                            Icons.ArrowDown, destructive: false))
                    {
                        return false;
                    }
                    SetBusy(true, "جارٍ إنشاء «" + preCtx.SuggestedOlderYearName + "» وتنفيذ الإقفال...");
                    try
                    {
                        // The returned Item4 date can differ from the chosen date. The picker and
                        // asOf are moved to it before re-resolving, so the context and the
                        // displayed date agree.
                        var ensured = await Task.Run(() =>
                            OpeningBalanceJournalService
                                .EnsureComparativeYearAndResolvePreClosing(
                                    _centerId,
                                    asOf,
                                    userId));
                        if (asOf != ensured.Item4.Date)
                        {
                            asOfPicker.SelectedDate = ensured.Item4.Date;
                            asOf = ensured.Item4.Date;
                        }
                        // This context is not trusted blindly: it still passes through the
                        // year-end and BlockReason checks below.
                        preCtx = await Task.Run(() => ResolvePreClosingContext(asOf, userId));
                    }
                    catch (Exception ex)
                    {
                        // Any failure while creating the year ends the run with false. The finally
                        // clause clears the busy state on every path.
                        DaqiqUiGuard.Report(ex,
                            "تعذّر إنشاء السنة السابقة تلقائيًا",
                            Icons.StatusWarning,
                            "راجِع الاستثناء والتواريخ ثم أعد المحاولة.",
                            DaqiqErrorCategory.Accounting,
                            DaqiqErrorSeverity.Error);
                        return false;
                    }
                    finally { SetBusy(false, null); }
                }
                else
                {
                    ShowWarning(preCtx.BlockReason);
                    return false;
                }
            }

            // A date inside the source year, not at its end, gives three outcomes. Yes moves the
            // date to SourceEndDate and re-resolves. No submits the period summary and returns
            // false. Cancel simply returns false.
            if (preCtx.SourceYearFound && !preCtx.IsExactYearEnd)
            {
                var ask = string.Format("تاريخ الترحيل {0:yyyy-MM-dd} داخل السنة المالية {1}.", asOf, preCtx.SourceFiscalYearName, preCtx.SourceEndDate)
                    + newLine
                    + string.Format("أقرب نهاية قابلة للإقفال في هذا الصندوق هي {1:yyyy-MM-dd} ({0}).", preCtx.SourceFiscalYearName, preCtx.SourceEndDate)
                    + newLine
                    + newLine
                    + string.Format("هل تريد ترحيل الإقفال الختامي لـ {0} في {1:yyyy-MM-dd}", preCtx.SourceFiscalYearName, preCtx.SourceEndDate)
                    + newLine
                    + string.Format("بدل التاريخ المختار {0:yyyy-MM-dd}؟", asOf);
                var choice = DaqiqDialogs.ConfirmYesNoCancel(this,
                    "لا يوجد إقفال ختامي في تاريخ الترحيل",
                    ask,
                    string.Format("استخدام {0:yyyy-MM-dd}", preCtx.SourceEndDate),
                    "اختيار تاريخ مختلف عمدًا",
                    Icons.ArrowDown);
                if (choice == DaqiqDialogResult.Yes)
                {
                    asOfPicker.SelectedDate = preCtx.SourceEndDate.Date;
                    asOf = preCtx.SourceEndDate.Date;
                    preCtx = await Task.Run(() => ResolvePreClosingContext(asOf, userId));
                }
                else if (choice == DaqiqDialogResult.No)
                {
                    SubmitPeriodSummary();
                    return false;
                }
                else
                {
                    return false;
                }
            }

            // BlockReason is checked after every possible re-resolution, so a context obtained for
            // a new date can still stop the run.
            if (!string.IsNullOrWhiteSpace(preCtx.BlockReason))
            {
                ShowWarning(preCtx.BlockReason);
                return false;
            }

            // The totals supply the account count and the temporary (revenue/expense) count shown
            // in the summary.
            var totals = ComputeTotals();
            string sourceName = preCtx.SourceFiscalYearName;
            string targetName = preCtx.TargetFiscalYearName;
            DateTime adjustedStartDate = preCtx.TargetStartDate;
            DateTime adjustedEndDate = preCtx.SourceEndDate;
            var confirmText = new StringBuilder();
            // The first summary line depends on the context. A source already holding a summary
            // pre-closing needs no second internal closing. Otherwise the text describes closing
            // the source, optionally creating the target year in the same transaction, and
            // carrying balances forward.
            confirmText.AppendLine(
                preCtx.SourceIsSummaryPreClosing
                    ? "«" + sourceName + "» تحتوي على " + targetName + " من السنة الافتتاحية ولا تحتاج إقفال داخلي ثانٍ."
                    : "سيتم إقفال «" + sourceName + "» داخليًا وترحيل نتيجة «" + sourceName + "»"
                      + (preCtx.WillCreateTargetYearInTx ? "، وإنشاء «" + targetName + "»" : string.Empty)
                      + " ثم ترحيل الأرصدة إلى «" + targetName + "».");
            confirmText.AppendLine();
            confirmText.AppendLine(string.Format("ملخص الإقفال من {0}: {1:yyyy-MM-dd}.", sourceName, adjustedEndDate));
            confirmText.AppendLine(string.Format("ملخص الترحيل إلى {0}: {1:yyyy-MM-dd}", targetName, adjustedStartDate) + (preCtx.WillCreateTargetYearInTx ? "، وستُنشأ في نفس المعاملة." : string.Empty));
            // The result figures are taken from the live labels as currently displayed, not
            // recomputed here.
            confirmText.AppendLine("نتيجة النشاط قبل الضريبة: " + _lblLivePbt.Text);
            confirmText.AppendLine("ضريبة تعديلية "
                + (applyTax ? taxRate.ToString("0.####", CultureInfo.InvariantCulture) + "%" : "غير مطبقة")
                + ": " + _lblLiveTax.Text);
            confirmText.AppendLine("صافي النتيجة بعد الضريبة: " + _lblLivePat.Text);
            confirmText.AppendLine(string.Format("احتياطي قانوني بنسبة {0:0.####}%: {1}", reserveRate, _lblLiveReserve.Text));
            confirmText.AppendLine("المبلغ القابل للتوزيع قبل الترحيل: " + _lblLiveCarry.Text);
            confirmText.AppendLine(string.Format("الأرصدة الفعلية الحالية: {0} حساب (منها {1} حساب إيرادات/مصروفات سترحَّل إلى الترحيل).", totals.Count, totals.TemporaryCount));
            confirmText.AppendLine();
            confirmText.Append("سيُحسم الكبير، والربط، وترحيل حسابات الإيرادات والمصروفات للسنة القديمة في نفس المعاملة، ثم تُرحَّل جملة الرصيد الافتتاحي إلى السنة الجديدة.");

            // Declining this summary is the last exit before anything is written.
            if (!DaqiqDialogs.Confirm(this,
                    "تأكيد تنفيذ الإقفالات والترحيل",
                    confirmText.ToString(),
                    "ترحيل ",
                    Icons.ArrowDown,
                    destructive: false))
            {
                return false;
            }

            // The year id and manual inputs are captured on the UI thread before the worker call.
            int yearId = _loadedYear.Id;
            var inputs = BuildManualBalanceInputs();
            // TaxRatePercent is 0 whenever tax is off, regardless of what the rate box contains.
            var opts = new OpeningBalanceJournalService.PreClosingTrialBalanceOptions
            {
                CreateTaxAdjustment = applyTax,
                TaxRatePercent = applyTax ? taxRate : 0m,
                LegalReserveRatePercent = reserveRate,
            };
            // The exception is stored rather than handled inside the try, so the finally clears
            // the busy state before the error dialog appears.
            OpeningBalanceJournalService.OpeningBalancesCommitResult result = null;
            Exception commitError = null;
            SetBusy(true, "جارٍ تنفيذ الإقفالات داخل " + sourceName + " وترحيل الرصيد الافتتاحي إلى " + targetName + "...");
            try
            {
                result = await Task.Run(() =>
                {
                    return OpeningBalanceJournalService
                        .EnsurePreClosingAndCarryForwardRetainedEarnings(
                            yearId,
                            inputs,
                            preCtx.TargetStartDate,
                            preCtx.SourceEndDate,
                            opts,
                            userId);
                });
            }
            catch (Exception ex) { commitError = ex; }
            finally { SetBusy(false, null); }

            if (commitError != null)
            {
                DaqiqUiGuard.Report(commitError,
                    "تعذّر تنفيذ الإقفالات والترحيل",
                    Icons.StatusWarning,
                    "لم يتم تنفيذ أي تعديل — راجِع رسالة الخطأ.",
                    DaqiqErrorCategory.Accounting,
                    DaqiqErrorSeverity.Error);
                // RunAsync is awaited on both failure paths before returning false.
                await RunAsync();
                return false;
            }

            // A null result, a Blocked result or a non-successful result all count as failure. The
            // service message is shown when it is not blank, otherwise a generic one.
            if (result == null || result.Blocked || !result.Success)
            {
                ShowWarning(((result != null && !string.IsNullOrWhiteSpace(result.Message))
                    ? result.Message
                    : "تعذّر تنفيذ الإقفالات وترحيل الرصيد الافتتاحي."));
                await RunAsync();
                return false;
            }

            // Success → persist local draft state and refresh.
            _rows.AcceptChanges();
            // The refresh is scheduled after local rows are accepted, so it sees the committed
            // state as unchanged.
            ScheduleRefresh();

            if (reloadAfter)
            {
                // _suppressYearEvent is raised only while ItemsSource is replaced, so the
                // year-selection handler ignores that change. The finally resets it even if the
                // assignment throws.
                var rebuilt = await Task.Run(() => LoadFiscalYearList());
                _suppressYearEvent = true;
                try { _year.ItemsSource = rebuilt; }
                finally { _suppressYearEvent = false; }
                // The reload target is the service's active balances year when its id is positive,
                // else the year just closed. If the id is missing from the rebuilt list, for
                // example 12 when the list lacks it, _loadedYear is used.
                int reloadTargetId = result.ActiveBalancesFiscalYearID > 0
                    ? result.ActiveBalancesFiscalYearID
                    : yearId;
                var target = rebuilt.FirstOrDefault(y => y.Id == reloadTargetId) ?? _loadedYear;
                SelectYear(target.Id);
                await LoadYearAsync(target);
            }

            // The success message comes from the service result and is shown after any reload.
            DaqiqDialogs.Info(this, "نجاح", result.Message, null);
            return true;
        }

        /// <summary>
        /// As an async void handler, this catches every exception so none escapes to the
        /// dispatcher. The host is closed only when ConfirmSaveAsync returns true.
        /// </summary>
        private async void OnCloseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var saved = await ConfirmSaveAsync(false, false);
                if (saved) _closeHost?.Invoke();
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex,
                    "تعذّر إغلاق الشاشة",
                    Icons.StatusWarning,
                    "لم يتم إغلاق الرصيد الافتتاحي — لم يضيع أي تعديل.",
                    DaqiqErrorCategory.Accounting,
                    DaqiqErrorSeverity.Error);
            }
        }

        private async Task DeleteManualBalancesAsync()
        {
            // Does nothing while busy, with no year loaded, or when the center id is not positive.
            if (_busy || _loadedYear == null || _centerId <= 0) return;
            if (!DaqiqDialogs.Confirm(this,
                "تأكيد حذف الرصيد الافتتاحي",
                "سيتم حذف رصيد افتتاحي مدخل يدويًا لمركز «" + _centerName + "» في " + _loadedYear.Name + "." + newLine +
                "إذا وُجدت جملة ترحيل سيتم إلغاؤها أولًا ثم تعطيل إدخالات الرصيد الافتتاحي المحددة.",
                "حذف ",
                Icons.ArrowDown,
                destructive: false)) return;

            // Ids are captured before the worker call so the lambda does not read fields that may
            // change meanwhile.
            int yearId = _loadedYear.Id;
            int fromCc = _centerId;
            int userId = AppSettings2.Default.CurrentUserID;
            SetBusy(true, "جارٍ حذف الرصيد الافتتاحي...");
            try
            {
                // n is the count returned by the service, reported back to the operator in the
                // success notice.
                int n = await Task.Run(() =>
                    OpeningBalanceJournalService.DeleteOpeningManualEntries(yearId, fromCc, userId));
                // Unsaved local edits are discarded before reloading, so the grid reflects only
                // stored data.
                _rows.RejectChanges();
                await LoadYearAsync(_loadedYear);
                ShowNotice(string.Format("تم الحذف بنجاح ({0}).", n), StatusKind.Success);
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex,
                    "تعذّر حذف الرصيد الافتتاحي",
                    Icons.StatusWarning,
                    "لم تتم أي تعديل — حالة البيانات محفوظة.",
                    DaqiqErrorCategory.Accounting,
                    DaqiqErrorSeverity.Error);
            }
            finally { SetBusy(false, null); }
        }

        /// <summary>
        /// Kind passed to ShowNotice to style the status message.
        /// </summary>
        private enum StatusKind
        {
            Success,
            Warning,
            Error,
        }

        private enum MessageSeverity
        {
            Info,
            Warning,
            Error,
        }
    }
}
