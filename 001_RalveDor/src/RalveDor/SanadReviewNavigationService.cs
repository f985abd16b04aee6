/*
 * Opens the right editor window for a selected accounting voucher (sanad), and prints,
 * batch-prints or shares vouchers as PDF. OpenSanad picks an editor from the row's entry source,
 * settlement links and detail count. Expense, revenue and quick editors are reused when already
 * open; multi-voucher and settlement editors are replaced only after the user confirms. Printing
 * builds one XtraReport per row through BuildSanadReport, merging the pages for batches. Sharing
 * first checks which account the vouchers belong to, then exports PDFs on demand. Every editor
 * opened here raises SanadEditorClosed when it closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.WpfNative;

namespace RalveDor
{
    /// <summary>
    /// Holds only the owner form; each call reads fresh state from Application.OpenForms and the
    /// database.
    /// </summary>
    public sealed class SanadReviewNavigationService : ISanadReviewNavigationService
    {
        /// <summary>
        /// May be null or disposed; ShowSanadForm and the dialogs get this value as it is.
        /// </summary>
        private readonly Form _owner;

        /// <summary>
        /// Raised with no arguments whenever any editor window opened through this service closes,
        /// including ones created by OpenNewSanad.
        /// </summary>
        public event Action SanadEditorClosed;

        public SanadReviewNavigationService(Form owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Always creates a new multi-voucher host, even if one is already open; it gets no
        /// SanadId, so it starts as a blank voucher.
        /// </summary>
        public void OpenNewSanad()
        {
            var frm = new AppForms.Sanadat.FrmMultiVoucherWpfHost();
            frm.FormClosed += OnSanadEditorClosed;
            ShowSanadForm(frm);
        }

        /// <summary>
        /// A null row or a non-positive ShId does nothing. The checks run in order, and the first
        /// match wins.
        /// </summary>
        public void OpenSanad(SanadReviewRowDto row)
        {
            if (row == null || row.ShId <= 0)
                return;

            var source = row.EntrySource ?? string.Empty;

            // Settlement links take priority over every source string, so a linked Expense voucher
            // still opens in the settlement editor.
            if (row.HasSettlementLinks
                || string.Equals(source, SanadEntrySourceSmart.Prepaid, StringComparison.OrdinalIgnoreCase))
            {
                OpenSanadForEditTasdid(row.ShId);
                return;
            }
            if (string.Equals(source, SanadEntrySourceSmart.Expense, StringComparison.OrdinalIgnoreCase))
            {
                OpenSanadForEditExpense(row.ShId);
                return;
            }
            if (string.Equals(source, SanadEntrySourceSmart.Revenue, StringComparison.OrdinalIgnoreCase))
            {
                OpenSanadForEditRevenue(row.ShId);
                return;
            }

            if (string.Equals(source, SanadEntrySourceLegacy.Quick, StringComparison.OrdinalIgnoreCase))
            {
                OpenSanadForEditQuick(row.ShId);
                return;
            }

            if (string.Equals(source, SanadEntrySourceLegacy.MultiVoucher, StringComparison.OrdinalIgnoreCase))
            {
                OpenSanadForEdit(row.ShId);
                return;
            }

            // Fallback for unknown or empty sources: 0 or 1 detail lines open the quick editor,
            // and 2 or more open the multi-voucher editor.
            if (row.DetailsCount <= 1)
                OpenSanadForEditQuick(row.ShId);
            else
                OpenSanadForEdit(row.ShId);
        }

        /// <summary>
        /// Only one multi-voucher host is kept for editing. An open one must be closed before a new
        /// one is shown with the requested SanadId.
        /// </summary>
        private void OpenSanadForEdit(int shId)
        {
            foreach (Form frm in Application.OpenForms)
            {
                // The pattern match also binds h for the Close call below, and disposed forms
                // still in the collection are skipped.
                if (frm is not AppForms.Sanadat.FrmMultiVoucherWpfHost h || frm.IsDisposed)
                    continue;

                // Choosing the cancel button returns at once, so the open form stays and no new
                // editor is created.
                if (!DaqiqDialogs.Confirm(
                        _owner,
                        "سند جدید — بدون ذخیره",
                        "سند ثبت نشده در FrmMultiVoucherWpfHost هنوز باز است."
                        + Environment.NewLine + "با باز کردن سند دیگر، آن فرم هزینه بسته خواهد شد. ادامه می‌دهید؟",
                        "بله، تغییر سند",
                        "بازگشت",
                        false,
                        true))
                    return;
                h.Close();
                // Close removes the form from Application.OpenForms, so enumeration must stop
                // here; continuing the foreach over the changed collection would throw.
                break;
            }

            // Built after the loop, whether or not an older host was found and closed.
            var f = new AppForms.Sanadat.FrmMultiVoucherWpfHost { SanadId = shId };
            f.FormClosed += OnSanadEditorClosed;
            ShowSanadForm(f);
        }

        /// <summary>
        /// Unlike the multi-voucher path, an open quick editor is reused. It is restored, brought
        /// forward and told to load the voucher, and then the method returns without creating a new
        /// form.
        /// </summary>
        private void OpenSanadForEditQuick(int shId)
        {
            foreach (Form frm in Application.OpenForms)
            {
                if (frm is not AppForms.Sanadat.FrmSanadQuickWpfHost openedWpf || frm.IsDisposed)
                    continue;

                openedWpf.WindowState = FormWindowState.Normal;
                openedWpf.BringToFront();
                openedWpf.Activate();
                // BeginInvoke queues the load on the form's message loop, so it runs after the
                // restore and activation have been processed rather than inside this call.
                openedWpf.BeginInvoke(new Action(() => openedWpf.InitEditSanadFromOutside(shId)));
                return;
            }

            // Only a new quick editor gets a default type; a reused one keeps whatever type it
            // already has.
            int defaultType = ResolveSanadBusinessType(shId);
            var f = new AppForms.Sanadat.FrmSanadQuickWpfHost { SanadId = shId, DefaultSanadType = defaultType };
            f.FormClosed += OnSanadEditorClosed;
            ShowSanadForm(f);
        }

        /// <summary>
        /// Same reuse pattern as the quick editor: an open expense form is restored and loads the
        /// voucher through its own message queue, or else a new one is shown.
        /// </summary>
        private void OpenSanadForEditExpense(int shId)
        {
            foreach (Form frm in Application.OpenForms)
            {
                if (frm is not AppForms.Expenses.FrmExpenseEntryWpfHost openedWpf || frm.IsDisposed)
                    continue;

                openedWpf.WindowState = FormWindowState.Normal;
                openedWpf.BringToFront();
                openedWpf.Activate();
                openedWpf.BeginInvoke(new Action(() => openedWpf.InitEditSanadFromOutside(shId)));
                return;
            }

            var f = new AppForms.Expenses.FrmExpenseEntryWpfHost { SanadId = shId };
            f.FormClosed += OnSanadEditorClosed;
            ShowSanadForm(f);
        }

        /// <summary>
        /// Mirrors the expense path for revenue entry forms, with the same reuse and deferred load.
        /// </summary>
        private void OpenSanadForEditRevenue(int shId)
        {
            foreach (Form frm in Application.OpenForms)
            {
                if (frm is not AppForms.Revenues.FrmRevenueEntryWpfHost openedWpf || frm.IsDisposed)
                    continue;

                openedWpf.WindowState = FormWindowState.Normal;
                openedWpf.BringToFront();
                openedWpf.Activate();
                openedWpf.BeginInvoke(new Action(() => openedWpf.InitEditSanadFromOutside(shId)));
                return;
            }

            var f = new AppForms.Revenues.FrmRevenueEntryWpfHost { SanadId = shId };
            f.FormClosed += OnSanadEditorClosed;
            ShowSanadForm(f);
        }

        /// <summary>
        /// Maps the stored voucher type to 1 or 2. Only a value that parses to exactly 1 gives 1.
        /// For example, "1" gives 1, while "3", a non-numeric value, null or DBNull all give 2.
        /// </summary>
        private int ResolveSanadBusinessType(int shId)
        {
            try
            {
                DatabaseAccess db = new DatabaseAccess();
                object value = db.ExecuteScalar(SanadReviewSql.SanadTypeSql, new[] { new MySqlParameter(SanadReviewSqlParams.ShId, MySqlDbType.Int32) { Value = shId } });
                if (value == null || value == DBNull.Value)
                    return 2;

                return int.TryParse(Convert.ToString(value), out int sanadType) && sanadType == 1 ? 1 : 2;
            }
            catch (MySqlException)
            {
                return 2;
            }
            catch (InvalidOperationException)
            {
                return 2;
            }
        }

        /// <summary>
        /// Opens the settlement editor preloaded with the invoices the voucher settles. When there
        /// is no invoice header id or no detail rows, including after a read error, it falls back
        /// to the multi-voucher editor.
        /// </summary>
        private void OpenSanadForEditTasdid(int shId)
        {
            var (invoiceId, preloadText, details) = GetTasdedInvoiceDetails(shId);
            if (invoiceId <= 0 || details == null || details.Count == 0)
            {
                OpenSanadForEdit(shId);
                return;
            }

            foreach (Form frm in Application.OpenForms)
            {
                // Only the first open settlement form is considered. Declining the prompt leaves
                // it open and aborts the new one.
                if (frm is not AppForms.Sanadat.FrmSanadTasdedInvoices openedTasdidForm || frm.IsDisposed)
                    continue;

                if (!DaqiqDialogs.Confirm(
                        _owner,
                        "سند تسویه جدید — بدون ذخیره",
                        "سند تسویه ثبت نشده در FrmSanadTasdedInvoices هنوز باز است."
                        + Environment.NewLine + "با باز کردن سند تسویه دیگر، آن سند تسویه بسته خواهد شد. ادامه می‌دهید؟",
                        "بله، تغییر سند",
                        "بازگشت",
                        false,
                        true))
                    return;

                openedTasdidForm.Close();
                // A disposed form means the close went through, so the loop breaks and a new
                // settlement editor is built below.
                if (openedTasdidForm.IsDisposed)
                    break;

                // Reached when the form is still not disposed after Close. A warning is shown and
                // the method returns without opening the new settlement editor.
                DaqiqDialogs.Warn(_owner, "ویرایش سند تسویه",
                    "سند تسویه جدید قبلی هنوز باز بود و ذخیره نشده‌ بود؛ بنابراین بسته شد." +
                    Environment.NewLine + "سند تسویه انتخاب‌شده مجدداً باز شد.", null);
                return;
            }

            // The invoice list is passed at construction time; the voucher itself is loaded
            // afterwards by InitEditSanadFromOutside.
            var frmTasded = new AppForms.Sanadat.FrmSanadTasdedInvoices(invoiceId, preloadText, details);
            frmTasded.FormClosed += OnSanadEditorClosed;
            ShowSanadForm(frmTasded);
            // Queued after ShowSanadForm, because Show creates the window handle that BeginInvoke
            // needs and the load then runs once the form is up.
            frmTasded.BeginInvoke(new Action(() => frmTasded.InitEditSanadFromOutside(shId)));
        }

        /// <summary>
        /// If the owner is an MDI child, the editor becomes a sibling child of the same MDI parent.
        /// Otherwise it is owned by a live owner, or shown unowned when the owner is null or
        /// disposed.
        /// </summary>
        private void ShowSanadForm(Form f)
        {
            if (_owner != null && _owner.MdiParent != null)
            {
                f.MdiParent = _owner.MdiParent;
                f.Show();
            }
            else if (_owner != null && !_owner.IsDisposed)
                f.Show(_owner);
            else
                f.Show();

            f.BringToFront();
        }

        /// <summary>
        /// Reads the settlement header (invoice id and preload text) from the first row of one
        /// query, and the invoice lines from a second query. Both queries take the same ShId
        /// parameter.
        /// </summary>
        private (int invoiceId, string preloadText, List<AppForms.Sanadat.InvoiceTasdedInfo> details) GetTasdedInvoiceDetails(int shId)
        {
            List<AppForms.Sanadat.InvoiceTasdedInfo> details = new List<AppForms.Sanadat.InvoiceTasdedInfo>();
            int resultId = 0;
            string resultPreloadText = string.Empty;

            try
            {
                DatabaseAccess db = new DatabaseAccess();
                DataTable dt = new DataTable();
                db.GetData(SanadReviewSql.RefDocHeadSql, new[] { new MySqlParameter(SanadReviewSqlParams.ShId, MySqlDbType.Int32) { Value = shId } }, dt);
                if (dt.Rows.Count > 0)
                {
                    // DBNull gives 0, which OpenSanadForEditTasdid treats as "no settlement" and
                    // falls back to the multi-voucher editor.
                    resultId = dt.Rows[0][RD.dtfi.mm] == DBNull.Value ? 0 : Convert.ToInt32(dt.Rows[0][RD.dtfi.mm]);
                    resultPreloadText = Convert.ToString(dt.Rows[0][RD.dtfi.tit] ?? string.Empty) ?? string.Empty;
                }

                DataTable detailTable = new DataTable();
                db.GetData(SanadReviewSql.RefDocDetailSql, new[] { new MySqlParameter(SanadReviewSqlParams.ShId, MySqlDbType.Int32) { Value = shId } }, detailTable);
                // Each detail row becomes one InvoiceTasdedInfo. Null ids become 0, a null date
                // stays null, and a null remaining amount becomes 0m.
                foreach (DataRow row in detailTable.Rows)
                {
                    details.Add(new AppForms.Sanadat.InvoiceTasdedInfo
                    {
                        InvoiceID = row[RD.dtf1.mg] == DBNull.Value ? 0 : Convert.ToInt32(row[RD.dtf1.mg]),
                        InvoiceRef = row[RD.dtf1.hid] == DBNull.Value ? 0L : Convert.ToInt64(row[RD.dtf1.hid]),
                        InvoiceCode = Convert.ToString(row[RD.dtf1.hcd] ?? string.Empty),
                        InvoiceDate = row[RD.dtf1.hdt] != DBNull.Value ? Convert.ToDateTime(row[RD.dtf1.hdt]) : (DateTime?)null,
                        Rimining = row["DtL_Remine"] == DBNull.Value ? 0m : DaqiqDecimalPrecision.ToDecimalOrZero(row["DtL_Remine"])
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and shown to the user, and the detail list is emptied so the
                // caller takes the fallback path; any header id already read is still returned.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, "SanadReviewNavigationService", "GetTasdedInvoicesDetails", null, "دریافت جزئیات سند تسویه انجام نشد.", null, null, null, DaqiqErrorSeverity.Error);
                ClsMain.Instance.ShowErrorAlert("دریافت جزئیات سندهای تسویه انجام نشد.");
                details.Clear();
            }

            return (resultId, resultPreloadText, details);
        }

        /// <summary>
        /// Asks for a template and paper size first, passing whether Ctrl is held at click time. A
        /// cancelled or null selection prints nothing.
        /// </summary>
        public void PrintSanad(SanadReviewRowDto row)
        {
            if (row == null || row.ShId <= 0) return;

            var selection = SanadPrintService.ResolvePrintSelection(
                this._owner,
                (Control.ModifierKeys & Keys.Control) == Keys.Control);
            if (selection == null || selection.IsCancelled) return;

            if (row != null)
            {
                selection.SanadHeadId = row.ShId;
                selection.SanadCode = row.ShCode;
            }

            PrintCore(row, selection);
        }

        /// <summary>
        /// Rows that are null or have a non-positive ShId are dropped after the print dialog. One
        /// remaining row goes through the single-print path, and two or more are merged into one
        /// batch job.
        /// </summary>
        public void PrintSanads(IReadOnlyList<SanadReviewRowDto> rows)
        {
            if (rows == null || rows.Count == 0) return;

            var selection = SanadPrintService.ResolvePrintSelection(
                this._owner,
                (Control.ModifierKeys & Keys.Control) == Keys.Control);
            if (selection == null || selection.IsCancelled) return;

            var validRows = rows.Where(r => r != null && r.ShId > 0).ToList();
            if (validRows.Count == 0) return;
            if (validRows.Count == 1) PrintCore(validRows[0], selection);
            else PrintSelectedBatch(validRows, selection);
        }

        /// <summary>
        /// Builds a report per row, merges them into one document and prints or previews it. The
        /// reports built here are disposed in the finally block.
        /// </summary>
        private void PrintSelectedBatch(IReadOnlyList<SanadReviewRowDto> rows, SanadPrintSelection selection)
        {
            var reports = new List<XtraReport>(rows.Count);
            try
            {
                foreach (var row in rows)
                {
                    var report = BuildSanadReport(row, selection);
                    // Rows whose report comes back null are left out of the merge rather than
                    // aborting the batch.
                    if (report != null) reports.Add(report);
                }

                var merged = MergeReportsWithProfile(reports, selection.PaperSize);
                if (merged == null) return;

                // The callback goes on a clone, so the caller's selection object does not get this
                // batch-specific handler attached.
                var batchSelection = selection.Clone();
                // After a custom print, each row's print count is resolved again and recorded, so
                // every voucher in the batch counts as printed.
                batchSelection.OnCustomPrinted = () =>
                {
                    foreach (var row in rows)
                    {
                        if (row != null && row.ShId > 0)
                        {
                            int printCount = SanadPrintService.ResolvePrintCount(row.ShId);
                            SanadPrintService.RecordPrintCompleted(row.ShId, row.ShCode, printCount);
                        }
                    }
                };
                SanadPrintService.PrintOrPreview(merged, batchSelection);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing, "SanadReviewNavigationService", "Print", null, "چاپ دسته‌ای اسناد با خطا مواجه شد.", null, null, null, DaqiqErrorSeverity.Error);
                ClsMain.Instance.ShowErrorAlert("چاپ دسته‌ای با خطا مواجه شد.");
            }
            finally
            {
                foreach (var r in reports)
                {
                    try { r.Dispose(); } catch (ObjectDisposedException) { }
                }
            }
        }

        /// <summary>
        /// Applies the output guards for the paper size's printer profile to every non-null report
        /// before merging, so each voucher's pages are generated with the same profile. A null list
        /// is treated as empty.
        /// </summary>
        internal static XtraReport MergeReportsWithProfile(IList<XtraReport> reports, SanadPaperSize paperSize)
        {
            string printerProfile = SanadPrintService.ResolvePrinterProfileKey(paperSize);
            foreach (var r in reports ?? new List<XtraReport>())
            {
                if (r != null)
                    DaqiqPrintCenterService.ApplyOutputGuards(r, printerProfile);
            }

            return MergeReports(reports);
        }

        /// <summary>
        /// Uses the first non-null report as the container and appends the generated pages of each
        /// later one. For three reports A, B and C, A's document gets B's pages and then C's, and A
        /// is returned. Null or empty input gives null.
        /// </summary>
        internal static XtraReport MergeReports(IList<XtraReport> reports)
        {
            var valid = (reports ?? new List<XtraReport>()).Where(r => r != null).ToList();
            if (valid.Count == 0) return null;

            var merged = valid[0];
            merged.CreateDocument();
            for (int i = 1; i < valid.Count; i++)
            {
                var pages = valid[i];
                pages.CreateDocument();
                var pageList = pages.Pages.Cast<Page>().ToList();
                merged.ModifyDocument(m => m.AddPages(pageList));
            }

            // Turns off continuous numbering, so the page numbers printed in each voucher are not
            // continued across the merged vouchers.
            merged.PrintingSystem.ContinuousPageNumbering = false;
            return merged;
        }

        /// <summary>
        /// Chooses the printed type label in this order: Expense or Revenue entry source first,
        /// then the row's type name, then the default label when the type name is blank.
        /// </summary>
        private XtraReport BuildSanadReport(SanadReviewRowDto r, SanadPrintSelection selection)
        {
            var code = r.ShCode ?? string.Empty;
            var entrySource = r.EntrySource ?? string.Empty;
            var type = string.Equals(entrySource, SanadEntrySourceSmart.Expense, StringComparison.OrdinalIgnoreCase)
                ? SanadPrintConstants.ExpenseType
                : string.Equals(entrySource, SanadEntrySourceSmart.Revenue, StringComparison.OrdinalIgnoreCase)
                    ? SanadPrintConstants.RevenueType
                    : string.IsNullOrWhiteSpace(r.ShTypeName) ? SanadPrintConstants.DefaultType : r.ShTypeName;
            var note = r.Notes ?? string.Empty;
            // A voucher without a date is printed with the current date and time.
            var date = r.ShDate ?? DateTime.Now;
            var treasury = r.CashBoxName ?? string.Empty;
            var scheme = r.ShNoPaper ?? string.Empty;
            var currency = string.IsNullOrWhiteSpace(r.CurrencyCode) ? App.CurrencyFormatter.ResolveDefaultCurrencyName(null) : r.CurrencyCode;
            // Prefers the foreign-currency total. A value within 0.000001 of zero falls back to
            // the base total; for example, TotalAmountFC 0 and TotalAmount 1500 print 1500.
            var amount = r.TotalAmountFC;
            if (Math.Abs(amount) < 0.000001m) amount = r.TotalAmount;

            XtraReport report;
            var details = SanadReviewReadService.LoadLinesTable(r.ShId);
            // Vouchers with stored line rows use the multi-line layout with one voucher per page.
            // Otherwise a single-voucher layout is built from header fields only, with balance and
            // remaining fixed at 0.
            if (details != null && details.Rows.Count > 0)
            {
                report = SanadPrintService.CreateMultiVoucherReport(
                    selection.Template,
                    details,
                    type,
                    code,
                    date,
                    treasury,
                    scheme,
                    note,
                    currency,
                    selection.PaperSize,
                    vouchersPerPage: 1);
            }
            else
            {
                report = SanadPrintService.CreateSingleVoucherReport(
                    selection.Template,
                    date,
                    code,
                    treasury,
                    note,
                    type,
                    amount: amount,
                    balance: 0,
                    remaining: 0,
                    currName: currency,
                    externalDocNo: scheme,
                    cashBoxName: treasury,
                    sanadNotes: note,
                    paperSize: selection.PaperSize,
                    vouchersPerPage: 1);
            }

            // Paper size and printer profile are applied after creation for both layouts.
            SanadPrintService.ApplyPaperSize(report, selection.PaperSize);
            SanadPrintService.ApplyPrinterProfile(report, selection.PaperSize);
            if (r != null && r.ShId > 0)
            {
                int printCount = SanadPrintService.ResolvePrintCount(r.ShId);
                // A reprint watermark is added only when the resolved print count is above 1; a
                // first print stays clean.
                if (printCount > 1)
                    DaqiqDraftWatermark.ApplyReprint(report, printCount);
            }

            return report;
        }

        /// <summary>
        /// Shares the valid rows as one PDF through the sharing service. If no row is valid, an
        /// error is shown and the method stops before any dialog.
        /// </summary>
        public void ShareSanads(IReadOnlyList<SanadReviewRowDto> rows, int accountId)
        {
            var valid = (rows ?? new List<SanadReviewRowDto>()).Where(r => r != null && r.ShId > 0).ToList();
            if (valid.Count == 0)
            {
                ClsMain.Instance.ShowErrorAlert("سندی برای اشتراک‌گذاری انتخاب نشده است.");
                return;
            }

            // The guard is given the settlement links found for the selected vouchers and decides
            // whether they resolve to a single account.
            var guard = RalveDor.AppClasses.Sharing.MelroliaShareAccountGuard.RequireSingleAccount(
                BuildSanadShareRelations(valid.Select(r => r.ShId).ToList()));
            if (!guard.Allowed)
            {
                // When the guard refuses, a single voucher is still shared with account 0, while a
                // multi-voucher share is blocked and shows the guard's reason.
                if (valid.Count == 1)
                    accountId = 0;
                else
                {
                    ClsMain.Instance.ShowErrorAlert(guard.Reason);
                    return;
                }
            }
            else
            {
                // When allowed, the account id comes from the guard result.
                accountId = guard.AccountId;
            }

            // The print selection is asked for after the account check, so a blocked multi-voucher
            // share never shows the print dialog.
            var selection = SanadPrintService.ResolvePrintSelection(
                _owner,
                (Control.ModifierKeys & Keys.Control) == Keys.Control);
            if (selection == null || selection.IsCancelled)
                return;

            var req = new RalveDor.AppClasses.Sharing.MelroliaDocumentShareRequest
            {
                Title = valid.Count == 1 ? "اشتراک‌گذاری سند " + (valid[0].ShCode ?? string.Empty) : "اشتراک‌گذاری " + valid.Count.ToString() + " سند",
                AccountId = accountId,
                Message = BuildSanadShareMessage(valid),
                FileBaseName = valid.Count == 1
                    ? "سند_" + (valid[0].ShCode ?? "سند")
                    : "اسناد_حسابداری",
                ExportPdf = pdfPath => ExportSanadsPdf(valid, selection, pdfPath)
            };

            try
            {
                // A cancelled share returns silently; otherwise the service's summary is shown as
                // an alert.
                var result = RalveDor.AppClasses.Sharing.MelroliaDocumentShareService.Share(_owner, req);
                if (result.Cancelled) return;
                ClsMain.Instance.ShowAlert(result.Summarize());
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex, DaqiqErrorCategory.Ui,
                    "SanadReviewNavigationService", "ShareSanads", null,
                    "اشتراک‌گذاری سند با خطا مواجه شد.",
                    null, null, null, DaqiqErrorSeverity.Error);
                ClsMain.Instance.ShowErrorAlert("اشتراک سند انجام نشد.");
            }
        }

        /// <summary>
        /// Returns the distinct Inv_refH values from the joint table that match the given voucher
        /// ids. Non-positive and duplicate ids are removed first, and an empty input gives an empty
        /// list without a query.
        /// </summary>
        private static List<int> BuildSanadShareRelations(IReadOnlyList<int> headIds)
        {
            var relations = new List<int>();
            var distinct = (headIds ?? new List<int>()).Where(id => id > 0).Distinct().ToList();
            if (distinct.Count == 0) return relations;

            try
            {
                var parameters = new List<MySqlParameter>();
                var placeholders = new List<string>();
                // One named parameter per id keeps the IN list parameterized. For example, ids [5,
                // 5, 9, -1] become [5, 9] and produce "IN (@s0,@s1)".
                for (int i = 0; i < distinct.Count; i++)
                {
                    var name = "@s" + i.ToString();
                    placeholders.Add(name);
                    parameters.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = distinct[i] });
                }

                var db = new DatabaseAccess();
                var dt = new DataTable();
                db.GetData(
                    @"
SELECT DISTINCT j.Inv_refH FROM tbl_Acc_AccHead_Joint j WHERE j.Inv_refH IN (" + string.Join(",", placeholders) + ")",
                    parameters.ToArray(),
                    dt);
                foreach (DataRow row in dt.Rows)
                {
                    if (row[0] != DBNull.Value) relations.Add(Convert.ToInt32(row[0]));
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex, DaqiqErrorCategory.Database,
                    "SanadReviewNavigationService", "BuildSanadShareRelations", null,
                    "همبندهای تسویه سندها خوانده نشد.",
                    null, null, null, DaqiqErrorSeverity.Error);
                // On a read error the list is emptied, so the guard receives no relations rather
                // than a partial set.
                relations.Clear();
            }

            return relations;
        }

        /// <summary>
        /// One voucher gives a sentence with its type, code and date, formatted with the invariant
        /// culture; several give a sentence with only the count.
        /// </summary>
        private static string BuildSanadShareMessage(IReadOnlyList<SanadReviewRowDto> valid)
        {
            if (valid.Count == 1)
            {
                var r = valid[0];
                var type = string.IsNullOrWhiteSpace(r.ShTypeName) ? SanadPrintConstants.DefaultType : r.ShTypeName;
                var date = (r.ShDate ?? DateTime.Now).ToString(RalveDor.AppForms.WpfNative.DaqiqFormats.DateTime, CultureInfo.InvariantCulture);
                return type + " شماره " + (r.ShCode ?? string.Empty) + " با تاریخ " + date + " نمایش گذاشته شده است.";
            }

            return "تعداد " + valid.Count.ToString() + " سند حسابداری نمایش گذاشته شده است.";
        }

        /// <summary>
        /// Returns true only if the target file exists after export. A null report for a single
        /// voucher returns false.
        /// </summary>
        private bool ExportSanadsPdf(IReadOnlyList<SanadReviewRowDto> valid, SanadPrintSelection selection, string pdfPath)
        {
            if (valid.Count == 1)
            {
                using (var report = BuildSanadReport(valid[0], selection))
                {
                    if (report == null) return false;
                    App.PaperSizeHelper.ApplyPaperGuards(report, selection.PaperSize);
                    report.ExportToPdf(pdfPath);
                }
                return File.Exists(pdfPath);
            }

            var perSanadPdfs = new System.Collections.Generic.List<string>();
            try
            {
                foreach (var row in valid)
                {
                    // Each temporary PDF sits next to the target and carries the voucher id. For
                    // example, target out.pdf and ShId 42 give out.tmp42.pdf in the same folder.
                    var tempPath = Path.Combine(
                        Path.GetDirectoryName(pdfPath),
                        Path.GetFileNameWithoutExtension(pdfPath) + ".tmp" + row.ShId.ToString() + ".pdf");
                    using (var report = BuildSanadReport(row, selection))
                    {
                        // A voucher whose report is null is skipped, so it is left out of the
                        // merged PDF.
                        if (report == null) continue;
                        App.PaperSizeHelper.ApplyPaperGuards(report, selection.PaperSize);
                        report.ExportToPdf(tempPath);
                    }

                    if (File.Exists(tempPath)) perSanadPdfs.Add(tempPath);
                }

                // If no voucher produced a file, nothing is merged and false is returned.
                if (perSanadPdfs.Count == 0) return false;
                RalveDor.AppClasses.Sharing.MelroliaPdfMerge.Merge(perSanadPdfs, pdfPath);
                return File.Exists(pdfPath);
            }
            finally
            {
                // Temporary files are removed whether the merge succeeded or threw. Delete
                // failures from locked or protected files are ignored, so they do not hide the
                // result.
                foreach (var tempPath in perSanadPdfs)
                {
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Sets the voucher id and code on the selection before building, so the print service
        /// knows which voucher is being printed. The report is disposed once PrintOrPreview
        /// returns.
        /// </summary>
        private void PrintCore(SanadReviewRowDto row, SanadPrintSelection selection)
        {
            try
            {
                if (row != null)
                {
                    selection.SanadHeadId = row.ShId;
                    selection.SanadCode = row.ShCode;
                }

                using (var report = BuildSanadReport(row, selection))
                {
                    SanadPrintService.PrintOrPreview(report, selection);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or printing is logged under the printing category and
                // shown to the user instead of propagating.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing, "SanadReviewNavigationService", "Print", null, "چاپ سند با خطا مواجه شد.", null, null, null, DaqiqErrorSeverity.Error);
                ClsMain.Instance.ShowErrorAlert("چاپ سند با خطا مواجه شد.");
            }
        }

        /// <summary>
        /// Shared handler attached to every editor opened here, forwarding each form's close as the
        /// SanadEditorClosed event.
        /// </summary>
        private void OnSanadEditorClosed(object sender, FormClosedEventArgs e)
        {
            SanadEditorClosed?.Invoke();
        }
    }
}
