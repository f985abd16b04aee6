/*
 * Builds and prints accounting voucher reports with DevExpress XtraReports, in an official and an
 * analytical style, on A5 landscape or A4 portrait paper. A print selection holds the style,
 * paper, copies and preview flag. It comes from per-user preferences or the shared document print
 * settings, can be confirmed through a settings dialog, and is cached in a static field that
 * callers only ever receive as clones. Report builders turn one voucher, a list of detail rows or
 * a DataTable into an XtraReport. Their bands are filled by layout helpers that hard-code
 * positions for each paper size and style. PrintOrPreview then reads the voucher id and the
 * earlier print count from MySQL, stamps a reprint watermark when needed, and hands the report to
 * the shared print center, whose completion callback writes an audit entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using App;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.Settings;
using RalveDor.AppReports.Common;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// سرویس مرکزی چاپ سند با دو قالب رسمی و تحلیلی و انتخاب قطع کاغذ A5 یا A4.
    /// </summary>
    public static class SanadPrintService
    {
        // کلیدهای ذخیره‌سازی ترجیحات کاربر
        private const string PrefKeyTemplate = "sanad_print_template";
        /// <summary>
        /// Together with the template key above, these three keys are read by LoadSelection and
        /// removed by ClearSavedSelection. LoadSelection falls back to defaults for any key it
        /// cannot find or parse, so a renamed key would quietly stop restoring the stored value.
        /// </summary>
        private const string PrefKeyPaperSize = "sanad_print_paper_size";
        private const string PrefKeyCopies = "sanad_print_copies";
        private const string PrefKeyPreview = "sanad_print_preview";

        // رنگ‌های قالب تحلیلی
        private static readonly Color AnalyticalPrimary = Color.FromArgb(235, 126, 27);
        /// <summary>
        /// Fill and divider colours of the analytical style. AnalyticalSoft backs the info boxes
        /// and the multi-row table header; AnalyticalBorder colours rule lines, signature lines and
        /// table borders.
        /// </summary>
        private static readonly Color AnalyticalSoft = Color.FromArgb(250, 245, 240);
        private static readonly Color AnalyticalBorder = Color.FromArgb(233, 221, 210);

        // رنگ‌های قالب رسمی
        private static readonly Color OfficialPrimary = Color.FromArgb(32, 63, 118);
        /// <summary>
        /// Accent of the official style, used for the header divider line and for the titles inside
        /// official info boxes.
        /// </summary>
        private static readonly Color OfficialAccent = Color.FromArgb(214, 162, 33);
        private static readonly Color OfficialSoft = Color.FromArgb(249, 250, 252);

        // رنگ‌های عمومی
        private static readonly Color NeutralText = Color.FromArgb(70, 70, 70);
        private static readonly Color SoftBorder = Color.FromArgb(220, 220, 220);

        // حافظه موقت انتخاب فعلی تا پایان عمر برنامه
        private static SanadPrintSelection _lastSelection = LoadSelection();

        /// <summary>
        /// Drops every stored choice and then re-reads the preferences into the cache, so the next
        /// GetCurrentSelection returns defaults rather than the old selection. Calling
        /// ClearSavedSelection alone would leave the cached selection in place.
        /// </summary>
        public static void ResetSavedTemplate()
        {
            ClearSavedSelection();
            _lastSelection = LoadSelection();
        }

        /// <summary>
        /// Clears both stores that hold the voucher print choice: the shared document print
        /// settings for the Sanad scope and the four per-user preference keys. The cached
        /// _lastSelection is not touched here.
        /// </summary>
        public static void ClearSavedSelection()
        {
            MelroliaDocumentPrintSettings.Clear(MelroliaPrintScope.Sanad);
            UserDocumentPrintPreferenceStore.Clear(PrefKeyTemplate);
            UserDocumentPrintPreferenceStore.Clear(PrefKeyPaperSize);
            UserDocumentPrintPreferenceStore.Clear(PrefKeyCopies);
            UserDocumentPrintPreferenceStore.Clear(PrefKeyPreview);
        }

        /// <summary>
        /// Returns a clone, so callers can change copies, ids or callbacks on their copy without
        /// altering the cache. If the cache is null, a selection is rebuilt from preferences for
        /// this call only and is not stored back.
        /// </summary>
        public static SanadPrintSelection GetCurrentSelection()
        {
            return (_lastSelection ?? LoadSelection()).Clone();
        }

        /// <summary>
        /// Wrapper for callers that only need the style. A cancelled dialog or a null selection
        /// yields the enum's default value, so through this method a cancel cannot be told apart
        /// from a choice of that default style.
        /// </summary>
        public static SanadPrintTemplate ResolveTemplate(System.Windows.Forms.IWin32Window owner, bool forceAsk = false)
        {
            var selection = ResolvePrintSelection(owner, forceAsk);
            if (selection != null && !selection.IsCancelled)
                return selection.Template;
            return default(SanadPrintTemplate);
        }

        /// <summary>
        /// Uses the Sanad scope of the shared print settings. The three-argument overload lets
        /// other document types reuse the same dialog and mapping with their own scope.
        /// </summary>
        public static SanadPrintSelection ResolvePrintSelection(System.Windows.Forms.IWin32Window owner, bool forceAsk = false)
        {
            return ResolvePrintSelection(owner, forceAsk, MelroliaPrintScope.Sanad);
        }

        /// <summary>
        /// Decision order: when forceAsk is false and the scope already has saved settings, they
        /// are mapped and returned without a dialog. Otherwise the settings dialog is shown, and a
        /// null result means the user cancelled. Only results that are not cancelled replace
        /// _lastSelection, and they are stored as a clone so the returned object stays independent
        /// of the cache.
        /// </summary>
        public static SanadPrintSelection ResolvePrintSelection(System.Windows.Forms.IWin32Window owner, bool forceAsk, MelroliaPrintScope scope)
        {
            var model = MelroliaDocumentPrintSettings.Load(scope);
            if (!forceAsk && model.IsSet)
            {
                var saved = FromSharedModel(model);
                _lastSelection = saved.Clone();
                return saved;
            }

            var selected = FrmDocumentPrintSettings.Show(owner, scope);
            if (selected == null)
            {
                // The cancelled selection still carries the stored style, paper and copies, so
                // callers that ignore IsCancelled still get usable values. The cache is left
                // unchanged on this path.
                var cancelled = FromSharedModel(model);
                cancelled.IsCancelled = true;
                return cancelled;
            }

            var result = FromSharedModel(selected);
            _lastSelection = result.Clone();
            return result;
        }

        /// <summary>
        /// Maps the shared settings model onto a SanadPrintSelection. Copies are clamped to 1..20:
        /// for example 0 becomes 1 and 35 becomes 20. RememberChoice is always true and IsCancelled
        /// always false; callers set the cancel flag afterwards.
        /// </summary>
        private static SanadPrintSelection FromSharedModel(MelroliaDocumentPrintSettingsModel model)
        {
            return new SanadPrintSelection
            {
                Template = model.IsOfficial ? SanadPrintTemplate.Official : SanadPrintTemplate.Analytical,
                PaperSize = model.IsA4 ? SanadPaperSize.A4 : SanadPaperSize.A5,
                Copies = (short)Math.Max(1, Math.Min(20, model.Copies)),
                UsePreview = model.UsePreview,
                RememberChoice = true,
                IsCancelled = false
            };
        }

        /// <summary>
        /// اعمال چاپگر ذخیره‌شده برای قطع کاغذ سند؛ تنظیمات صفحه گزارش حفظ می‌شود.
        /// </summary>
        public static void ApplyPrinterProfile(XtraReport report, SanadPaperSize paperSize)
        {
            // A null report is ignored. The key comes from ResolvePrinterProfileKey, so an A4
            // request uses the A5 profile's printer when no A4 profile exists.
            if (report == null) return;
            MelroliaReportLaunch.ApplyPrinterOnly(report, ResolvePrinterProfileKey(paperSize));
        }

        /// <summary>
        /// Picks the A4 or A5 voucher printer profile key. When no A4 profile is configured, the
        /// key falls back to A5. The A5 key is then returned without any further check that this
        /// profile exists.
        /// </summary>
        public static string ResolvePrinterProfileKey(SanadPaperSize paperSize)
        {
            var key = paperSize == SanadPaperSize.A4
                ? MelroliaPrintProfileKeys.SanadA4
                : MelroliaPrintProfileKeys.SanadA5;
            if (SettingsService.Printing.PrintProfiles.TryGetProfile(key) == null)
                key = MelroliaPrintProfileKeys.SanadA5;
            return key;
        }

        /// <summary>
        /// Looks up the voucher head id by its code. A blank code returns 0 without touching the
        /// database. No match, a null or DBNull result, or any exception (logged as a warning) also
        /// returns 0, so callers treat 0 as unknown.
        /// </summary>
        public static int ResolveSanadIdByCode(string sanadCode)
        {
            if (string.IsNullOrWhiteSpace(sanadCode))
                return 0;
            try
            {
                using (var db = new DatabaseAccess())
                {
                    // The same trimmed code fills both placeholders. The first condition compares
                    // against the trimmed stored column, the second against the raw column
                    // exactly. LIMIT 1 keeps only the first row when several heads share a code.
                    var scalar = db.ExecuteScalar(@"
SELECT Sanad_ID FROM acc_sanad_head WHERE TRIM(Sanad_Code) = TRIM(?) OR Sanad_Code = ? LIMIT 1;",
                        new[]
                        {
                            new MySqlParameter("SanadCode", MySqlDbType.VarString) { Value = sanadCode.Trim() },
                            new MySqlParameter("SanadCodeExact", MySqlDbType.VarString) { Value = sanadCode.Trim() }
                        });
                    return scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing,
                    "SanadPrintService.ResolveSanadIdByCode", null, MelroliaDebugFlows.SanadPrint, "resolve_by_code", null, null, null, MelroliaErrorSeverity.Warning);
                return 0;
            }
        }

        /// <summary>شماره چاپ این چاپ (۱ = اصلی، ۲+ = المثنی).</summary>
        public static int ResolvePrintCount(int sanadId)
        {
            // An id of zero or less means the voucher is unknown, so the print is treated as the
            // first, original print.
            if (sanadId <= 0)
                return 1;
            try
            {
                using (var db = new DatabaseAccess())
                {
                    // Counts every audit row for the reports module and this voucher id, whatever
                    // action the row records. The id is sent as an invariant-culture string.
                    var scalar = db.ExecuteScalar(
                        @"SELECT COUNT(*) FROM audit_log WHERE Module_Name = ? AND Entity_ID = ?;",
                        new[]
                        {
                            new MySqlParameter("Module", MySqlDbType.VarString) { Value = MelroliaModuleNames.AccReports },
                            new MySqlParameter("EntityID", MySqlDbType.VarString) { Value = sanadId.ToString(CultureInfo.InvariantCulture) }
                        });
                    // The next print number is the count plus one, capped below int.MaxValue so
                    // the cast cannot overflow. Example: two earlier audit rows give 3, which
                    // PrintOrPreview treats as a reprint. On a database error the method logs it
                    // and returns 1, so a failure prints as an original.
                    var printed = scalar == null || scalar == DBNull.Value ? 0L : Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
                    return (int)Math.Min(int.MaxValue - 1L, printed + 1L);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, "SanadPrintService.ResolvePrintCount", null, MelroliaDebugFlows.SanadPrint, "count_prints", null, null, null, MelroliaErrorSeverity.Error);
                return 1;
            }
        }

        /// <summary>شماره چاپ سند بر اساس کد سند.</summary>
        public static int ResolvePrintCountByCode(string sanadCode)
        {
            // An unknown or blank code resolves to id 0 and so to print number 1. Otherwise the
            // count is taken by id.
            var id = ResolveSanadIdByCode(sanadCode);
            return id <= 0 ? 1 : ResolvePrintCount(id);
        }

        /// <summary>
        /// Writes the audit row that later calls to ResolvePrintCount will count. When the id is
        /// missing but a code is given, the id is looked up by code; without a resolvable id
        /// nothing is written. The description shows the code (or the id when the code is blank)
        /// and a print number clamped to at least 1. The user id comes from the application
        /// settings.
        /// </summary>
        public static void RecordPrintCompleted(int sanadId, string sanadCode, int printNumber)
        {
            if (sanadId <= 0 && !string.IsNullOrWhiteSpace(sanadCode))
                sanadId = ResolveSanadIdByCode(sanadCode);
            if (sanadId <= 0)
                return;
            var code = string.IsNullOrWhiteSpace(sanadCode) ? sanadId.ToString(CultureInfo.InvariantCulture) : sanadCode.Trim();
            new AuditTrailService(null).Log(
                MelroliaModuleNames.AccReports,
                MelroliaAuditActions.Print,
                sanadId.ToString(CultureInfo.InvariantCulture),
                "کد سند " + code + " · نسخه پرینت " + Math.Max(1, printNumber).ToString(CultureInfo.InvariantCulture),
                global::App.AppSettings2.Default.CurrentUserID);
        }

        /// <summary>
        /// Builds the per-print overrides for the print center: the preview flag, the report's own
        /// paper, the physical copy count and a completion callback. The id, code, print number and
        /// custom callback are copied into locals first. The callback therefore uses the values
        /// present when the overrides were built, even if the selection object changes afterwards.
        /// A null selection yields null.
        /// </summary>
        public static MelroliaPrintOverrides BuildPrintOverrides(SanadPrintSelection selection)
        {
            if (selection == null)
                return null;
            var sanadId = selection.SanadHeadId;
            var sanadCode = selection.SanadCode;
            var printCount = selection.PrintCount;
            var customPrinted = selection.OnCustomPrinted;
            return new MelroliaPrintOverrides
            {
                ForcePreview = selection.UsePreview,
                PreserveReportPaper = true,
                Copies = ResolvePrinterCopies(selection.Template, selection.PaperSize, selection.Copies),
                OnPrinted = () =>
                {
                    // A custom callback replaces audit logging entirely. Otherwise a print is
                    // recorded only when an id or a code is known.
                    if (customPrinted != null)
                        customPrinted();
                    else if (sanadId > 0 || !string.IsNullOrWhiteSpace(sanadCode))
                        RecordPrintCompleted(sanadId, sanadCode, printCount);
                }
            };
        }

        /// <summary>
        /// چاپ سند با تنظیمات چاپ سراسری برنامه.
        /// </summary>
        public static bool PrintOrPreview(XtraReport report, SanadPrintSelection selection)
        {
            // Returns false without printing when the report or selection is null. Order matters
            // here: the id must be resolved before the print count can be read. The count must be
            // set before the watermark is applied and before BuildPrintOverrides captures it for
            // the audit entry. The selection passed in is updated in place with both values.
            if (report == null || selection == null)
                return false;
            if (selection.SanadHeadId <= 0 && !string.IsNullOrWhiteSpace(selection.SanadCode))
                selection.SanadHeadId = ResolveSanadIdByCode(selection.SanadCode);
            if (selection.SanadHeadId > 0)
                selection.PrintCount = ResolvePrintCount(selection.SanadHeadId);
            // A print number above 1 marks the output as a reprint; for example, the third print
            // of a voucher gets a reprint watermark carrying 3.
            if (selection.PrintCount > 1)
                MelroliaDraftWatermark.ApplyReprint(report, selection.PrintCount);
            return MelroliaPrintCenterService.PrintOrPreview(
                report,
                ResolvePrinterProfileKey(selection.PaperSize),
                BuildPrintOverrides(selection));
        }

        /// <summary>
        /// Sets right-to-left layout and the page geometry in hundredths of an inch, the XtraReport
        /// default unit. A4 portrait is 827 by 1169 with 34/26 margins, leaving 759 by 1117 of
        /// content. A5 landscape is 827 by 583 with 14/10 margins, leaving 799 by 563. The layout
        /// helpers derive widths from these margins, so changing them shifts every computed
        /// position.
        /// </summary>
        public static void ApplyPaperSize(XtraReport report, SanadPaperSize paperSize)
        {
            if (report == null) return;
            report.RightToLeft = RightToLeft.Yes;
            if (paperSize == SanadPaperSize.A4)
            {
                report.Landscape = false;
                report.PaperKind = DXPaperKind.A4;
                report.PageWidth = 827;
                report.PageHeight = 1169;
                report.Margins = new Margins(34, 34, 26, 26);
            }
            else
            {
                report.Landscape = true;
                report.PaperKind = DXPaperKind.A5;
                report.PageWidth = 827;
                report.PageHeight = 583;
                report.Margins = new Margins(14, 14, 10, 10);
            }
        }

        /// <summary>
        /// Creates a report for one voucher from a VoucherPrintData model. The page plan allows
        /// more than one voucher per sheet only for the official style on A4 with vouchersPerPage
        /// 2. In that case the model is cloned once per slot and laid out through
        /// CreateCombinedVoucherReport, so the sheet carries the voucher twice. Otherwise a single
        /// official or analytical report is built directly.
        /// </summary>
        public static XtraReport CreateSingleVoucherReport(
            SanadPrintTemplate template,
            DateTime date,
            string code,
            string accountName,
            string note,
            string type,
            decimal amount,
            decimal balance,
            decimal remaining,
            string currName,
            string externalDocNo = null,
            string cashBoxName = null,
            string sanadNotes = null,
            SanadPaperSize paperSize = SanadPaperSize.A5,
            short vouchersPerPage = 1)
        {
            var model = CreateModel(date, code, accountName, note, type, amount, balance, remaining, currName, externalDocNo, cashBoxName, sanadNotes);
            var pages = ResolveVouchersPerPage(template, paperSize, vouchersPerPage);
            if (pages > 1)
            {
                var repeated = new List<VoucherPrintData>();
                for (var i = 0; i < pages; i++)
                    repeated.Add(CloneModel(model));

                // Each slot gets its own clone, so the sub-reports never share a model instance.
                // The title suffix only changes the report's display name.
                return CreateCombinedVoucherReport(template, repeated, paperSize, pages, model.ArabicTitle + " - چاپ المثنی");
            }

            return template == SanadPrintTemplate.Official
                ? CreateOfficialReport(model, paperSize)
                : CreateAnalyticalReport(model, paperSize);
        }

        /// <summary>
        /// Finds the text shown as the account on a voucher. Named account columns come first.
        /// ReadColumnString returns null only when a column is absent, so a present but empty
        /// ListedAccountName stops the chain and details_name is not consulted. Without a name, the
        /// invoice id from Acc_inv_id or Invoice_ID is used to read the invoice number from
        /// acc_invoice_head.
        /// </summary>
        private static string ResolveDisplayAccountName(DataRow head)
        {
            var fromExtended = ReadColumnString(head, "ListedAccountName") ?? ReadColumnString(head, "details_name") ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(fromExtended))
                return fromExtended.Trim();

            int invoiceId = 0;
            object invObj = null;
            if (head != null)
            {
                if (head.Table.Columns.Contains("Acc_inv_id"))
                    invObj = head["Acc_inv_id"];
                else if (head.Table.Columns.Contains("Invoice_ID"))
                    invObj = head["Invoice_ID"];
            }
            if (invObj != null && invObj != DBNull.Value)
            {
                // An int is used as is. Any other value is parsed as a decimal and accepted only
                // in 1..int.MaxValue, with the cast truncating fractions: 12.7 gives 12, while 0,
                // negatives or text are rejected.
                if (invObj is int invInt)
                    invoiceId = invInt;
                else if (decimal.TryParse(Convert.ToString(invObj, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var invDec)
                    && invDec >= 1 && invDec <= int.MaxValue)
                    invoiceId = (int)invDec;
            }
            // Without a usable invoice id there is no account text at all, and an empty string is
            // returned.
            if (invoiceId <= 0)
                return string.Empty;
            try
            {
                using (var db = new DatabaseAccess())
                {
                    // When the connection check fails or the invoice number is blank, control
                    // falls through to returning the raw invoice id text.
                    if (db.CheckConn())
                    {
                        var scalar = db.ExecuteScalar(
                            "SELECT TRIM(Invoice_NoFac) FROM acc_invoice_head WHERE Invoice_ID = ?;",
                            new[] { new MySqlParameter("Inv", invoiceId) });
                        var text = scalar == null || scalar == DBNull.Value ? string.Empty : Convert.ToString(scalar);
                        if (!string.IsNullOrWhiteSpace(text))
                            return text.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting,
                    "SanadPrintService.ResolveExternalDocNoForPrint", MelroliaDebugFlows.SanadPrint,
                    null, "ReadInvoiceNo", null, "Invoice", invoiceId.ToString(CultureInfo.InvariantCulture), MelroliaErrorSeverity.Error);
            }
            // Fallback after a failed or empty lookup: the raw column value as text, for example
            // 57 for invoice 57 when it has no number.
            return Convert.ToString(invObj)?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Builds a report from a detail table, choosing the layout by how many rows are not marked
        /// deleted. A null table counts as zero rows. With zero rows, a display table is built and
        /// laid out as a multi-row table. With exactly one row, it becomes a single voucher. With
        /// several, each row becomes its own voucher model and is printed through the combined slot
        /// report.
        /// </summary>
        public static XtraReport CreateMultiVoucherReport(
            SanadPrintTemplate template,
            DataTable details,
            string title,
            string code = null,
            DateTime? date = null,
            string cashBoxName = null,
            string externalDocNo = null,
            string sanadNotes = null,
            string currName = null,
            SanadPaperSize paperSize = SanadPaperSize.A5,
            short vouchersPerPage = 1)
        {
            var visibleRows = details?.AsEnumerable()
                .Where(r => r.RowState != DataRowState.Deleted)
                .ToList() ?? new List<DataRow>();
            if (visibleRows.Count == 0)
            {
                // EnsureDisplayAccountName also accepts null and then returns an empty table with
                // the display columns. The multi-row builders therefore always get a table whose
                // TableName they can use as DataMember.
                var fallback = EnsureDisplayAccountName(details, currName);
                return template == SanadPrintTemplate.Official
                    ? CreateOfficialMultiReport(fallback, title, code, date, cashBoxName, externalDocNo, sanadNotes, currName, paperSize)
                    : CreateAnalyticalMultiReport(fallback, title, code, date, cashBoxName, externalDocNo, sanadNotes, currName, paperSize);
            }

            if (visibleRows.Count == 1)
            {
                var row = visibleRows[0];
                var account = ResolveDisplayAccountName(row);
                // Line note precedence is details_notes, then Notes, then the document notes, and
                // the chosen text then passes through JournalNoteDisplay.Clean. As with the
                // account name, a present but empty column ends the chain.
                var lineNote = JournalNoteDisplay.Clean(
                    ReadColumnString(row, "details_notes")
                    ?? ReadColumnString(row, "Notes")
                    ?? sanadNotes
                    ?? string.Empty);
                var amount = RowAmount(row);
                // Balance and remaining are passed as zero, which CreateModel turns into empty
                // texts, so those rows are left out of the amount box. A missing date falls back
                // to the current time.
                return CreateSingleVoucherReport(
                    template,
                    date ?? DateTime.Now,
                    code,
                    account,
                    lineNote,
                    title,
                    amount,
                    0m,
                    0m,
                    currName,
                    externalDocNo,
                    cashBoxName,
                    sanadNotes,
                    paperSize,
                    vouchersPerPage);
            }

            // Each row gets its own model and its own currency label, while the document's code,
            // date, title and notes are shared by all of them.
            var models = CreateModels(visibleRows, date ?? DateTime.Now, code, title, currName, externalDocNo, cashBoxName, sanadNotes);
            var pagePlan = ResolveVouchersPerPage(template, paperSize, vouchersPerPage);
            return CreateCombinedVoucherReport(template, models, paperSize, pagePlan, (title ?? "سند حسابداری") + " - چند ردیف");
        }

        /// <summary>
        /// تعداد کپی فیزیکی برای چاپگر. وقتی چند سند در هر برگ چاپ می‌شود،
        /// تعداد کپی برگ‌ها کمتر می‌شود تا جمع سندهای چاپ‌شده با تعداد درخواستی برابر بماند.
        /// </summary>
        public static short ResolvePrinterCopies(SanadPrintTemplate template, SanadPaperSize paperSize, short copies)
        {
            // requestedCopies is at least 1, so zero or negative copies still print once.
            var requestedCopies = Math.Max(1, (int)copies);
            var pagePlan = ResolveVouchersPerPage(template, paperSize, copies);
            if (pagePlan <= 1)
                return (short)requestedCopies;

            // The page plan is derived from the copies argument itself. Worked example for the
            // official style on A4: 5 copies give a plan of 2 and ceil(5 / 2) = 3 sheets; 2 copies
            // give 1 sheet; 1 copy gives a plan of 1 and 1 sheet. For A5 or the analytical style,
            // the requested count passes through unchanged.
            var physicalCopies = (int)Math.Ceiling(requestedCopies / (double)pagePlan);
            return (short)Math.Max(1, physicalCopies);
        }

        /// <summary>
        /// Only the official style on A4 can hold two vouchers per sheet; every other combination
        /// gets 1. The request is clamped to 1..2, so 0 gives 1 and 5 gives 2.
        /// </summary>
        private static int ResolveVouchersPerPage(SanadPrintTemplate template, SanadPaperSize paperSize, short vouchersPerPage)
        {
            if (paperSize != SanadPaperSize.A4)
                return 1;
            if (template != SanadPrintTemplate.Official)
                return 1;
            return Math.Max(1, Math.Min(2, (int)vouchersPerPage));
        }

        /// <summary>
        /// Copies every property into a new model. The logo Image is shared by reference rather
        /// than duplicated. A null model yields a fresh, empty model.
        /// </summary>
        private static VoucherPrintData CloneModel(VoucherPrintData model)
        {
            if (model == null)
                return new VoucherPrintData();
            return new VoucherPrintData
            {
                IsReceipt = model.IsReceipt,
                ArabicTitle = model.ArabicTitle,
                CompanyName = model.CompanyName,
                CompanyAddress = model.CompanyAddress,
                CompanyPhone = model.CompanyPhone,
                CompanyLogo = model.CompanyLogo,
                DateText = model.DateText,
                CodeText = model.CodeText,
                ExternalDocNo = model.ExternalDocNo,
                CashBoxName = model.CashBoxName,
                AccountName = model.AccountName,
                Note = model.Note,
                SanadNotes = model.SanadNotes,
                AmountText = model.AmountText,
                BalanceText = model.BalanceText,
                RemainingText = model.RemainingText,
                AmountWordsText = model.AmountWordsText,
                SubjectLabel = model.SubjectLabel,
                PurposeLabel = model.PurposeLabel,
                AboutLabel = model.AboutLabel,
                SystemFooter = model.SystemFooter,
                CurrencyNoteText = model.CurrencyNoteText
            };
        }

        /// <summary>
        /// Returns the first non-zero amount among details_damdar, Value_vch, Value_Sanad and
        /// Value, in that order. Missing columns and unparsable values read as 0. Example:
        /// details_damdar 0 and Value_vch 1500 give 1500. A negative value counts as non-zero and
        /// stops the search.
        /// </summary>
        private static decimal RowAmount(DataRow row)
        {
            if (row == null) return 0m;
            var amount = ReadDecimal(row, "details_damdar");
            if (amount == 0m) amount = ReadDecimal(row, "Value_vch");
            if (amount == 0m) amount = ReadDecimal(row, "Value_Sanad");
            if (amount == 0m) amount = ReadDecimal(row, "Value");
            return amount;
        }

        /// <summary>
        /// A null list yields an empty list, which CreateCombinedVoucherReport accepts.
        /// </summary>
        private static List<VoucherPrintData> CreateModels(List<DataRow> rows, DateTime date, string code, string title, string currName, string externalDocNo, string cashBoxName, string sanadNotes)
        {
            var result = new List<VoucherPrintData>();
            if (rows == null) return result;

            foreach (var row in rows)
            {
                var account = ResolveDisplayAccountName(row);
                var lineNote = JournalNoteDisplay.Clean(
                    ReadColumnString(row, "details_notes")
                    ?? ReadColumnString(row, "Notes")
                    ?? sanadNotes
                    ?? string.Empty);
                var amount = RowAmount(row);
                var lineCurrency = ResolveRowCurrencyLabel(row, currName);
                result.Add(CreateModel(date, code, account, lineNote, title, amount, 0m, 0m, lineCurrency, externalDocNo, cashBoxName, sanadNotes));
            }
            return result;
        }

        /// <summary>
        /// Lays out one voucher per data item inside a fixed-height slot. The report's data source
        /// is the model list, so the detail band repeats once per model. In each BeforePrint the
        /// current row is read back, and a fresh single-voucher report is built and attached to the
        /// slot subreport. With one voucher per sheet, a page break follows every band except the
        /// last; with two, no break is set and two half-height bands fill a page.
        /// </summary>
        private static XtraReport CreateCombinedVoucherReport(
            SanadPrintTemplate template,
            IList<VoucherPrintData> models,
            SanadPaperSize paperSize,
            int vouchersPerPage,
            string title)
        {
            var slots = (models ?? new List<VoucherPrintData>()).ToList();
            var report = CreateBaseReport(title ?? "سند حسابداری", paperSize);
            var width = GetContentWidth(report);
            var pageHeight = report.PageHeight - report.Margins.Top - report.Margins.Bottom;
            // Slot height is an integer share of the printable height. On A4 that height is 1169 -
            // 26 - 26 = 1117, and two slots get 1117 / 2 = 558 each by integer division.
            var slotHeight = vouchersPerPage <= 1 ? pageHeight : pageHeight / vouchersPerPage;

            report.DataSource = slots;

            var detail = new DetailBand
            {
                HeightF = slotHeight
            };
            if (vouchersPerPage <= 1)
                detail.PageBreak = PageBreak.AfterBandExceptLastEntry;

            // CanShrink is off, so every slot keeps its full height and stacked vouchers stay
            // aligned on the sheet. GenerateOwnPages is off, so the embedded report stays inside
            // the slot instead of producing separate pages.
            var slot = new XRSubreport
            {
                BoundsF = new RectangleF(0, 0, width, slotHeight),
                CanShrink = false
            };
            slot.GenerateOwnPages = false;
            slot.BeforePrint += (sender, e) =>
            {
                // A current row that is not a VoucherPrintData clears the slot, so nothing from
                // the previous band carries over.
                var model = report.GetCurrentRow() as VoucherPrintData;
                if (model == null)
                {
                    slot.ReportSource = null;
                    return;
                }

                // The model is cloned again before building, so the layout helpers never work on
                // the list item itself.
                var sub = template == SanadPrintTemplate.Official
                    ? CreateOfficialReport(CloneModel(model), paperSize)
                    : CreateAnalyticalReport(CloneModel(model), paperSize);

                // The sub-report is resized to the slot before it is attached, so its page matches
                // the slot bounds instead of its own paper size and margins.
                PrepareRepeatingVoucherReport(sub, width, slotHeight, paperSize, vouchersPerPage);
                slot.ReportSource = sub;
            };
            detail.Controls.Add(slot);
            report.Bands.Add(detail);
            return report;
        }

        /// <summary>
        /// Reshapes a single-voucher report to fit a slot: no margins, a page equal to the slot
        /// size rounded up, portrait, right-to-left. Bands are allowed to split. The page footer is
        /// capped at 24 and skipped on the page with the report header. With two vouchers per A4
        /// sheet, the report header is capped at the slot height minus 28, for example 558 - 28 =
        /// 530.
        /// </summary>
        private static void PrepareRepeatingVoucherReport(XtraReport report, float width, float height, SanadPaperSize paperSize, int vouchersPerPage)
        {
            if (report == null) return;

            report.Margins = new Margins(0, 0, 0, 0);
            report.PageWidth = (int)Math.Ceiling(width);
            report.PageHeight = (int)Math.Ceiling(height);
            report.Landscape = false;
            report.RightToLeft = RightToLeft.Yes;

            foreach (Band band in report.Bands)
            {
                band.KeepTogether = false;

                var footerBand = band as PageFooterBand;
                if (footerBand != null)
                {
                    footerBand.PrintOn = PrintOnPages.NotWithReportHeader;
                    if (footerBand.HeightF > 24)
                        footerBand.HeightF = 24;
                }

                if (paperSize == SanadPaperSize.A4 && vouchersPerPage > 1)
                {
                    var reportHeaderBand = band as ReportHeaderBand;
                    if (reportHeaderBand == null)
                        continue;
                    var maxStackHeight = height - 28;
                    if (reportHeaderBand.HeightF > maxStackHeight)
                        reportHeaderBand.HeightF = maxStackHeight;
                }
            }
        }

        /// <summary>
        /// Turns raw voucher values into display text, choosing the wording by keywords in the type
        /// text. Receipt keywords win first, then payment keywords, then transfer keywords;
        /// otherwise a generic accounting-voucher wording is used. Every payment match also counts
        /// as a transfer. Amounts get thousands grouping plus the currency, and zero balance or
        /// remaining become empty strings, so AddAmountBox drops those rows.
        /// </summary>
        private static VoucherPrintData CreateModel(
            DateTime date,
            string code,
            string accountName,
            string note,
            string type,
            decimal amount,
            decimal balance,
            decimal remaining,
            string currName,
            string externalDocNo = null,
            string cashBoxName = null,
            string sanadNotes = null)
        {
            var isReceipt = IsReceiptTemplate(type);
            var isDisbursement = IsDisbursementTemplate(type);
            var isTransfer = isDisbursement || (!isReceipt && IsTransferTemplate(type));
            var currency = CurrencyFormatter.ResolveNameOrFallback(0, currName, CurrencyFormatter.ResolveDefaultCurrencyName(null));

            var title = isReceipt ? "رسید" : isDisbursement ? "پرداخت" : isTransfer ? "حواله" : "سند حسابداری";
            return new VoucherPrintData
            {
                IsReceipt = isTransfer,
                ArabicTitle = title,
                CompanyName = GetCompanyName(),
                CompanyAddress = GetCompanyAddress(),
                CompanyPhone = GetCompanyPhone(),
                CompanyLogo = MelroliaCompanyIdentity.Logo(),
                DateText = FormatDate(date),
                CodeText = code ?? string.Empty,
                ExternalDocNo = externalDocNo ?? string.Empty,
                CashBoxName = cashBoxName ?? string.Empty,
                AccountName = accountName ?? string.Empty,
                Note = note ?? string.Empty,
                SanadNotes = sanadNotes ?? string.Empty,
                AmountText = FormatAmount(amount, currency),
                BalanceText = balance != 0m ? FormatAmount(balance, currency) : string.Empty,
                RemainingText = remaining != 0m ? FormatAmount(remaining, currency) : string.Empty,
                AmountWordsText = NumberToPersianWords(amount, currency),
                SubjectLabel = isReceipt ? "دریافت از" : isDisbursement ? "در وجه" : isTransfer ? "در وجه" : "ذیحساب",
                PurposeLabel = isReceipt ? "بابت" : isDisbursement ? "بابت" : isTransfer ? "موضوع" : "شرح",
                AboutLabel = isReceipt ? "مربوط به خرید شماره" : isDisbursement ? "مربوط به نمایندگی" : isTransfer ? "جهت واریز به حساب" : "بابت",
                SystemFooter = MelroliaCompanyIdentity.SystemFooter,
                CurrencyNoteText = CurrencyFormatter.FormatCurrencyLabel(currency, CurrencyFormatter.ResolveDefaultCurrencyName(null), 1m, false)
            };
        }

        /// <summary>
        /// Builds the analytical single-voucher report as one report header band. The three section
        /// tops are fixed per paper size: 86, 146 and 190 on A4, and 58, 96 and 112 on A5. After
        /// the amount box is laid out, the band height is recomputed from its real height. Example:
        /// on A5, an amount box 170 high gives a band of 112 + 170 + 2 = 284.
        /// </summary>
        private static XtraReport CreateAnalyticalReport(VoucherPrintData model, SanadPaperSize paperSize)
        {
            var report = CreateBaseReport(CompactRptTitle(model, "(Analytical)"), paperSize);
            var contentWidth = GetContentWidth(report);

            var band = new ReportHeaderBand
            {
                HeightF = paperSize == SanadPaperSize.A4 ? 440 : 280,
                KeepTogether = true
            };
            report.Bands.Add(band);
            var infoTop = paperSize == SanadPaperSize.A4 ? 86f : 58f;
            var noteTop = paperSize == SanadPaperSize.A4 ? 146f : 96f;
            var amountTop = paperSize == SanadPaperSize.A4 ? 190f : 112f;

            AddCompanyHeader(band, contentWidth, model, true, paperSize);
            // The first call draws three info boxes with the date, the voucher code and the
            // amount. The second draws one full-width line with the model's AboutLabel (trailing
            // spaces and colons removed) and the external document number, or '-' when that number
            // is blank.
            AddMetaBoxes(band, contentWidth, true, paperSize, "taReportMetaTop", model.AmountText, "کد سند", model.CodeText, "تاریخ", model.DateText, infoTop);
            AddMetaBoxes(band, contentWidth, true, paperSize, null, null, model.AboutLabel.TrimEnd(' ', ':'), model.ExternalDocNo, noteTop);
            var amountHeight = AddAmountBox(band, contentWidth, model, true, paperSize, amountTop);
            band.HeightF = amountTop + amountHeight + (paperSize == SanadPaperSize.A4 ? 8 : 2);

            report.Bands.Add(CreateFooter(contentWidth, true, model.SystemFooter, paperSize));
            return report;
        }

        /// <summary>
        /// Official counterpart of CreateAnalyticalReport, with its own offsets. On A5 the header
        /// band may split across pages, while on A4 it is kept together. The band height is again
        /// recomputed from the amount box, adding 2 on A5 and 10 on A4.
        /// </summary>
        private static XtraReport CreateOfficialReport(VoucherPrintData model, SanadPaperSize paperSize)
        {
            var report = CreateBaseReport(CompactRptTitle(model, "(Official)"), paperSize);
            var contentWidth = GetContentWidth(report);
            var singlePage = paperSize == SanadPaperSize.A5;

            var band = new ReportHeaderBand
            {
                HeightF = singlePage ? 500 : 470,
                KeepTogether = !singlePage
            };
            report.Bands.Add(band);
            var infoTop = singlePage ? 60f : 86f;
            var noteTop = singlePage ? 102f : 146f;
            var amountTop = singlePage ? 156f : 198f;

            AddCompanyHeader(band, contentWidth, model, false, paperSize);
            AddMetaBoxes(band, contentWidth, false, paperSize, "taReportMetaTop", model.AmountText, "کد سند", model.CodeText, "تاریخ", model.DateText, infoTop);
            AddMetaBoxes(band, contentWidth, false, paperSize, null, null, model.AboutLabel.TrimEnd(' ', ':'), model.ExternalDocNo, noteTop);
            var amountHeight = AddAmountBox(band, contentWidth, model, false, paperSize, amountTop);
            band.HeightF = amountTop + amountHeight + (singlePage ? 2 : 10);

            report.Bands.Add(CreateFooter(contentWidth, false, model.SystemFooter, paperSize));
            return report;
        }

        private static void AddCompanyHeader(Band band, float width, VoucherPrintData model, bool isAnalytical, SanadPaperSize paperSize)
        {
            AddCompanyHeader(band, width, model.ArabicTitle, model.CompanyName, model.CompanyAddress, model.CompanyPhone, model.CompanyLogo, isAnalytical, paperSize);
        }

        /// <summary>
        /// Draws the header strip shared by all layouts: logo at the left edge, company name,
        /// address and phone stacked at the right, the title centred, and a rule line underneath.
        /// Sizes come from three tiers: A4, compact analytical on A5 and compact official on A5.
        /// Example: on A4 the content width is 759 and the title block is 320 wide, so it starts at
        /// (759 - 320) / 2 = 219.5.
        /// </summary>
        private static void AddCompanyHeader(Band band, float width, string title, string companyName, string companyAddress, string companyPhone, Image companyLogo, bool isAnalytical, SanadPaperSize paperSize)
        {
            var analyticalCompact = isAnalytical && paperSize == SanadPaperSize.A5;
            var officialCompact = !isAnalytical && paperSize == SanadPaperSize.A5;
            var compact = analyticalCompact || officialCompact;
            var rightWidth = paperSize == SanadPaperSize.A4 ? 300f : analyticalCompact ? 220f : officialCompact ? 235f : 250f;
            var logoSize = paperSize == SanadPaperSize.A4 ? 88f : analyticalCompact ? 56f : officialCompact ? 54f : 70f;
            var centerWidth = paperSize == SanadPaperSize.A4 ? 320f : analyticalCompact ? 240f : officialCompact ? 245f : 270f;
            var centerLeft = (width - centerWidth) / 2f;
            var titleTop = isAnalytical ? analyticalCompact ? 4f : 8f : officialCompact ? 3f : 10f;

            // The logo is optional. Without one, the left side stays blank and nothing else moves.
            if (companyLogo != null)
            {
                band.Controls.Add(new XRPictureBox
                {
                    BoundsF = new RectangleF(0, compact ? 0 : 2, logoSize, analyticalCompact ? 46 : officialCompact ? 48 : logoSize - 6),
                    Sizing = ImageSizeMode.ZoomImage,
                    Image = companyLogo
                });
            }

            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(width - rightWidth, compact ? 0 : 2, rightWidth, compact ? 20 : 24),
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 13.2f : (analyticalCompact ? 10.2f : officialCompact ? 10.4f : 11.2f), FontStyle.Bold),
                ForeColor = isAnalytical ? AnalyticalPrimary : OfficialPrimary,
                TextAlignment = TextAlignment.MiddleLeft,
                RightToLeft = RightToLeft.Yes,
                Padding = new PaddingInfo(2, 8, 0, 0),
                Text = companyName
            });

            // The address and phone rows keep fixed positions, so a missing address leaves a gap
            // above the phone instead of moving the phone up.
            if (!string.IsNullOrWhiteSpace(companyAddress))
            {
                band.Controls.Add(new XRLabel
                {
                    BoundsF = new RectangleF(width - rightWidth, compact ? 20 : 27, rightWidth, compact ? 13 : 18),
                    Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 9.2f : (compact ? 7.6f : 8.5f), FontStyle.Regular),
                    ForeColor = NeutralText,
                    TextAlignment = TextAlignment.MiddleLeft,
                    RightToLeft = RightToLeft.Yes,
                    Padding = new PaddingInfo(2, 6, 0, 0),
                    Text = companyAddress
                });
            }

            if (!string.IsNullOrWhiteSpace(companyPhone))
            {
                band.Controls.Add(new XRLabel
                {
                    BoundsF = new RectangleF(width - rightWidth, compact ? 33 : 45, rightWidth, compact ? 13 : 18),
                    Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 9.2f : (compact ? 7.6f : 8.5f), FontStyle.Regular),
                    ForeColor = NeutralText,
                    TextAlignment = TextAlignment.MiddleLeft,
                    RightToLeft = RightToLeft.Yes,
                    Padding = new PaddingInfo(2, 6, 0, 0),
                    Text = companyPhone
                });
            }

            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(centerLeft, titleTop, centerWidth, compact ? 24 : 30),
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 21f : (analyticalCompact ? 15f : officialCompact ? 15.2f : 17.5f), FontStyle.Bold),
                ForeColor = isAnalytical ? AnalyticalPrimary : OfficialPrimary,
                TextAlignment = TextAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes,
                Text = title
            });

            // The divider sits at a height set per layout: 52 or 54 on A5, 78 or 72 on A4. The
            // section tops passed by the callers all start below it.
            band.Controls.Add(new XRLine
            {
                BoundsF = new RectangleF(0, analyticalCompact ? 52 : officialCompact ? 54 : isAnalytical ? 78 : 72, width, 2),
                LineWidth = isAnalytical ? 1 : 2,
                ForeColor = isAnalytical ? AnalyticalBorder : OfficialAccent
            });
        }

        /// <summary>
        /// Draws one titled value box. The analytical style uses the soft fill, a primary-coloured
        /// title and a centred bold value. The official style uses a warm fill, an accent-coloured
        /// title and a single-line value with wrapping switched off. Official A5 boxes use tighter
        /// offsets and smaller fonts.
        /// </summary>
        private static void AddInfoBox(Band band, float x, float y, float width, float height, string title, string value, bool isAnalytical, SanadPaperSize paperSize)
        {
            var singlePage = !isAnalytical && paperSize == SanadPaperSize.A5;
            if (isAnalytical)
            {
                var analyticalPanel = new XRPanel
                {
                    BoundsF = new RectangleF(x, y, width, height),
                    Borders = BorderSide.None,
                    BorderWidth = 0,
                    BorderColor = Color.Transparent,
                    BackColor = AnalyticalSoft,
                    RightToLeft = RightToLeft.Yes
                };
                analyticalPanel.Controls.Add(new XRLabel
                {
                    BoundsF = new RectangleF(8, 4, width - 16, 16),
                    Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 8.8f : 8f, FontStyle.Bold),
                    ForeColor = AnalyticalPrimary,
                    TextAlignment = TextAlignment.MiddleCenter,
                    Text = title ?? string.Empty
                });
                analyticalPanel.Controls.Add(new XRLabel
                {
                    BoundsF = new RectangleF(8, 19, width - 16, height - 22),
                    Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 12.2f : 10.6f, FontStyle.Bold),
                    ForeColor = NeutralText,
                    TextAlignment = TextAlignment.MiddleCenter,
                    RightToLeft = RightToLeft.Yes,
                    Text = value ?? string.Empty
                });
                band.Controls.Add(analyticalPanel);
                return;
            }

            var panel = new XRPanel
            {
                BoundsF = new RectangleF(x, y, width, height),
                Borders = BorderSide.None,
                BorderWidth = 0,
                BorderColor = Color.Transparent,
                BackColor = Color.FromArgb(250, 247, 243),
                RightToLeft = RightToLeft.Yes
            };
            panel.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(6, singlePage ? 2 : 4, width - 12, singlePage ? 13 : 16),
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 9.8f : (singlePage ? 8f : 9f), FontStyle.Bold),
                ForeColor = OfficialAccent,
                TextAlignment = TextAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes,
                Text = title ?? string.Empty
            });
            panel.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(6, singlePage ? 14 : 19, width - 12, singlePage ? height - 15 : height - 22),
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 13.8f : (singlePage ? 10.6f : 12.2f), FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 45, 45),
                TextAlignment = TextAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes,
                WordWrap = false,
                Multiline = false,
                Text = value ?? string.Empty
            });
            band.Controls.Add(panel);
        }

        private static void AddCompactLine(Band band, float x, float y, float width, float height, string label, string value, bool isAnalytical, SanadPaperSize paperSize)
        {
            var title = (label ?? string.Empty).Trim();
            var singlePage = !isAnalytical && paperSize == SanadPaperSize.A5;
            float labelWidth;
            if (title.Contains("مربوط") || title.Contains("جهت") || title.Contains("شماره"))
                labelWidth = paperSize == SanadPaperSize.A4 ? (isAnalytical ? 215f : 195f) : (isAnalytical ? 200f : singlePage ? 150f : 180f);
            else
                labelWidth = paperSize == SanadPaperSize.A4 ? (isAnalytical ? 165f : 145f) : (isAnalytical ? 140f : singlePage ? 110f : 122f);
            var maxLabelWidth = width * 0.55f;
            if (labelWidth > maxLabelWidth)
                labelWidth = maxLabelWidth;

            // Official lines are placed directly on the band, using band coordinates offset by x.
            // The analytical branch below wraps both labels in a panel and positions them relative
            // to that panel.
            var valueLeft = x + (singlePage ? 4f : 6f);
            var valueWidth = width - labelWidth - (singlePage ? 12f : 16f);
            var labelLeft = x + width - labelWidth;

            if (isAnalytical)
            {
                var panel = new XRPanel
                {
                    BoundsF = new RectangleF(x, y, width, height),
                    Borders = BorderSide.None,
                    BorderWidth = 0,
                    BorderColor = Color.Transparent,
                    BackColor = Color.White,
                    RightToLeft = RightToLeft.Yes
                };
                panel.Controls.Add(new XRLabel
                {
                    BoundsF = new RectangleF(width - labelWidth - 4, 0, labelWidth, height),
                    Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 9f : 8.3f, FontStyle.Bold),
                    ForeColor = AnalyticalPrimary,
                    TextAlignment = TextAlignment.MiddleLeft,
                    RightToLeft = RightToLeft.Yes,
                    Padding = new PaddingInfo(8, 2, 0, 0),
                    Multiline = false,
                    WordWrap = false,
                    CanGrow = false,
                    Text = title + ":"
                });
                panel.Controls.Add(new XRLabel
                {
                    BoundsF = new RectangleF(6, 0, valueWidth, height),
                    Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 9.1f : 8.4f, FontStyle.Regular),
                    ForeColor = NeutralText,
                    TextAlignment = TextAlignment.MiddleRight,
                    RightToLeft = RightToLeft.Yes,
                    Padding = new PaddingInfo(2, 10, 0, 0),
                    Multiline = true,
                    WordWrap = true,
                    Text = value ?? string.Empty
                });
                band.Controls.Add(panel);
                return;
            }

            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(labelLeft, y, labelWidth, height),
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 9.2f : (singlePage ? 7.8f : 8.5f), FontStyle.Bold),
                ForeColor = OfficialPrimary,
                TextAlignment = TextAlignment.MiddleLeft,
                RightToLeft = RightToLeft.Yes,
                Padding = singlePage ? new PaddingInfo(4, 2, 0, 0) : new PaddingInfo(8, 2, 0, 0),
                Multiline = false,
                WordWrap = false,
                CanGrow = false,
                Text = title + ":"
            });
            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(valueLeft, y, valueWidth, height),
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 9f : (singlePage ? 7.8f : 8.3f)),
                ForeColor = NeutralText,
                TextAlignment = TextAlignment.MiddleRight,
                RightToLeft = RightToLeft.Yes,
                Padding = singlePage ? new PaddingInfo(2, 4, 0, 0) : new PaddingInfo(2, 8, 0, 0),
                Multiline = true,
                WordWrap = true,
                Text = value ?? string.Empty
            });
        }

        /// <summary>
        /// Lays out, in order, the subject, amount, amount in words, optional balance and
        /// remaining, purpose and optional cash box rows in a white panel, then a divider and the
        /// signature row. Each AddRow call advances y by the row height plus a gap, so rows stack
        /// in call order. The panel starts 10 high and receives its final height at the end, which
        /// is returned so the caller can size the band.
        /// </summary>
        private static float AddAmountBox(Band band, float width, VoucherPrintData model, bool isAnalytical, SanadPaperSize paperSize, float top)
        {
            var singlePage = !isAnalytical && paperSize == SanadPaperSize.A5;
            var leftContainer = new XRPanel
            {
                BoundsF = new RectangleF(0, top, width, 10),
                Borders = BorderSide.None,
                BorderWidth = 0,
                BorderColor = Color.Transparent,
                BackColor = Color.White,
                RightToLeft = RightToLeft.Yes
            };
            band.Controls.Add(leftContainer);

            var labelWidth = paperSize == SanadPaperSize.A4 ? 180f : (singlePage ? 135f : 160f);
            var valueWidth = width - labelWidth - (singlePage ? 14 : 24);

            // Analytical rows start 10 below the panel top; official rows start at its top edge.
            var y = isAnalytical ? 10f : 0f;
            var spacing = paperSize == SanadPaperSize.A4 ? 24f : (singlePage ? 18f : 22f);
            var tallValueRowHeight = paperSize == SanadPaperSize.A4 ? 36f : (singlePage ? 23f : 32f);

            AddRow(leftContainer, width, ref y, labelWidth, valueWidth, model.SubjectLabel, model.AccountName, paperSize, spacing, false, isAnalytical);
            AddRow(leftContainer, width, ref y, labelWidth, valueWidth, "مبلغ", model.AmountText, paperSize, spacing, false, isAnalytical);
            // Rows with measureText true size themselves to their wrapped text and are never
            // shorter than the tall row height. The other rows use the fixed spacing as their
            // height.
            AddRow(leftContainer, width, ref y, labelWidth, valueWidth, "به حروف", model.AmountWordsText, paperSize, tallValueRowHeight, true, isAnalytical);
            if (!string.IsNullOrWhiteSpace(model.BalanceText))
                AddRow(leftContainer, width, ref y, labelWidth, valueWidth, "موجودی", model.BalanceText, paperSize, spacing, false, isAnalytical);

            if (!string.IsNullOrWhiteSpace(model.RemainingText))
                AddRow(leftContainer, width, ref y, labelWidth, valueWidth, "مانده", model.RemainingText, paperSize, spacing, false, isAnalytical);

            // The purpose row prints the line note, or the document notes when the line note is
            // blank.
            AddRow(leftContainer, width, ref y, labelWidth, valueWidth, model.PurposeLabel, NoteForPrint(model.Note, model.SanadNotes), paperSize, tallValueRowHeight, true, isAnalytical);
            if (!string.IsNullOrWhiteSpace(model.CashBoxName))
                AddRow(leftContainer, width, ref y, labelWidth, valueWidth, "صندوق/بانک", model.CashBoxName, paperSize, spacing, false, isAnalytical);

            var dividerTop = y + (singlePage ? 4 : 8);
            leftContainer.Controls.Add(new XRLine
            {
                BoundsF = new RectangleF(0, dividerTop, width, 1),
                LineWidth = 1,
                ForeColor = isAnalytical ? AnalyticalBorder : Color.FromArgb(205, 205, 205)
            });

            // IsReceipt on the model chooses the first signature label. The signature row begins 4
            // (official A5) or 8 below the divider, and the panel height adds 36, 50 or 56 below
            // the divider to hold it.
            AddSignatures(leftContainer, width, dividerTop + (singlePage ? 4 : 8), paperSize, isAnalytical, model.IsReceipt ? "امضای کننده" : "امضای گیرنده");
            leftContainer.HeightF = dividerTop + (paperSize == SanadPaperSize.A4 ? 56 : (singlePage ? 36 : 50));

            return leftContainer.HeightF;
        }

        /// <summary>
        /// Adds one label and value pair at y and advances y past it. Measured rows take their
        /// height from EstimateTextHeight, using the value font and the value width minus padding.
        /// The label shares that height so it stays level with a wrapped value. The gap after the
        /// row is 4 for analytical, 2 for official A5 and 5 otherwise.
        /// </summary>
        private static void AddRow(XRPanel container, float width, ref float y, float labelWidth, float valueWidth, string label, string value, SanadPaperSize paperSize, float minimumHeight, bool measureText, bool isAnalytical)
        {
            var singlePage = !isAnalytical && paperSize == SanadPaperSize.A5;
            var labelLeft = width - labelWidth - (singlePage ? 6 : 10);
            var valueLeft = singlePage ? 4f : 6f;
            var valueWidthResolved = valueWidth - (singlePage ? 2 : 6);
            var smallFont = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? (measureText ? 9.2f : 9.5f) : (singlePage ? (measureText ? 7.35f : 7.75f) : (measureText ? 8.5f : 8.8f)), FontStyle.Regular);
            var estimatedHeight = measureText
                ? EstimateTextHeight(value ?? string.Empty, smallFont, valueWidthResolved - (singlePage ? 8 : 12), minimumHeight)
                : minimumHeight;

            container.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(labelLeft, y, labelWidth, estimatedHeight),
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 9.8f : (singlePage ? 7.75f : 8.9f), FontStyle.Bold),
                TextAlignment = TextAlignment.TopLeft,
                RightToLeft = RightToLeft.Yes,
                Padding = singlePage ? new PaddingInfo(2, 4, 1, 1) : new PaddingInfo(2, 8, 2, 2),
                ForeColor = isAnalytical ? Color.FromArgb(55, 55, 55) : OfficialPrimary,
                Multiline = true,
                WordWrap = true,
                Text = label ?? string.Empty
            });

            container.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(valueLeft, y, valueWidthResolved, estimatedHeight),
                Font = smallFont,
                TextAlignment = TextAlignment.TopLeft,
                RightToLeft = RightToLeft.Yes,
                Padding = singlePage ? new PaddingInfo(2, 5, 1, 1) : new PaddingInfo(2, 10, 2, 2),
                Multiline = true,
                WordWrap = true,
                CanGrow = true,
                Borders = BorderSide.Bottom,
                BorderColor = isAnalytical ? Color.FromArgb(225, 225, 225) : Color.FromArgb(210, 210, 210),
                BorderWidth = singlePage ? 0.45f : 0.7f,
                Text = value ?? string.Empty
            });

            y += (estimatedHeight + (isAnalytical ? 4 : (singlePage ? 2 : 5)));
        }

        /// <summary>
        /// Measures wrapped text with GDI+, using a throwaway 10 by 10 bitmap only to obtain a
        /// Graphics object. The measured height is rounded up, padded by 6 and never falls below
        /// minHeight; blank text returns minHeight directly. Example: a measured 31.2 gives 32 + 6
        /// = 38, which exceeds a minimum of 36.
        /// </summary>
        private static float EstimateTextHeight(string text, Font font, float width, float minHeight)
        {
            if (string.IsNullOrWhiteSpace(text)) return minHeight;
            using (var bitmap = new Bitmap(10, 10))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                var measured = graphics.MeasureString(text, font, (int)Math.Ceiling(width));
                return Math.Max(minHeight, (float)Math.Ceiling(measured.Height) + 6f);
            }
        }

        /// <summary>
        /// Delegates to the shared footer builder. The official flag is the inverse of
        /// isAnalytical, and the extra note carries the system footer text.
        /// </summary>
        private static PageFooterBand CreateFooter(float width, bool isAnalytical, string extraNote, SanadPaperSize paperSize)
        {
            return MelroliaReportFooter.Build(width, new MelroliaReportFooter.FooterOptions
            {
                IsOfficial = !isAnalytical,
                ExtraNote = extraNote
            });
        }

        /// <summary>
        /// Header row of the multi-row table. The column shares 0.34, 0.24, 0.18, 0.18 and 0.06 add
        /// up to the full width and match CreateMultiDetailsRow cell for cell. Header and data
        /// columns line up only while both lists keep the same order and both are reversed.
        /// </summary>
        private static XRTable CreateMultiDetailsHeaderTable(bool isAnalytical, float width, SanadPaperSize paperSize)
        {
            var table = new XRTable
            {
                BoundsF = new RectangleF(0, 0, width, paperSize == SanadPaperSize.A4 ? 32 : 30),
                Borders = BorderSide.Bottom,
                BorderWidth = 0.8f,
                BorderColor = isAnalytical ? AnalyticalBorder : Color.FromArgb(195, 195, 195),
                BackColor = isAnalytical ? AnalyticalSoft : Color.White,
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 9.2f : 8.6f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes
            };
            var row = new XRTableRow { HeightF = paperSize == SanadPaperSize.A4 ? 32 : 30 };
            row.Cells.Add(CreateHeaderCell("شرح", width * 0.34f, paperSize));
            row.Cells.Add(CreateHeaderCell("مبلغ به حروف", width * 0.24f, paperSize));
            row.Cells.Add(CreateHeaderCell("taReportMetaTop", width * 0.18f, paperSize));
            row.Cells.Add(CreateHeaderCell("حساب", width * 0.18f, paperSize));
            row.Cells.Add(CreateHeaderCell("ردیف", width * 0.06f, paperSize));
            table.Rows.Add(row);
            ReverseTableCells(table);
            return table;
        }

        private static XRTableCell CreateHeaderCell(string text, float width, SanadPaperSize paperSize)
        {
            return new XRTableCell
            {
                WidthF = width,
                Text = text,
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 9.1f : 8.5f, FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Multiline = true,
                WordWrap = true,
                Padding = new PaddingInfo(4, 4, 2, 2),
                RightToLeft = RightToLeft.Yes
            };
        }

        /// <summary>
        /// Data row template for the multi-row table. Each cell binds to a column of the display
        /// table that EnsureDisplayAccountName produces, with the same order and widths as the
        /// header.
        /// </summary>
        private static XRTable CreateMultiDetailsRow(bool isAnalytical, float width, SanadPaperSize paperSize)
        {
            var table = new XRTable
            {
                BoundsF = new RectangleF(0, 0, width, paperSize == SanadPaperSize.A4 ? 30 : 28),
                Borders = BorderSide.Bottom,
                BorderWidth = 0.6f,
                BorderColor = isAnalytical ? AnalyticalBorder : Color.FromArgb(215, 215, 215),
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 8.9f : 8.3f),
                BackColor = Color.White,
                RightToLeft = RightToLeft.Yes
            };
            var row = new XRTableRow { HeightF = paperSize == SanadPaperSize.A4 ? 30 : 28 };
            row.Cells.Add(CreateDataCell("details_notes", width * 0.34f, TextAlignment.MiddleLeft, paperSize));
            row.Cells.Add(CreateDataCell("details_damdarx", width * 0.24f, TextAlignment.MiddleLeft, paperSize));
            row.Cells.Add(CreateDataCell("details_namekol", width * 0.18f, TextAlignment.MiddleLeft, paperSize));
            row.Cells.Add(CreateDataCell("details_name", width * 0.18f, TextAlignment.MiddleLeft, paperSize));
            row.Cells.Add(CreateDataCell("details_numerosanad", width * 0.06f, TextAlignment.MiddleCenter, paperSize));
            table.Rows.Add(row);
            ReverseTableCells(table);
            return table;
        }

        /// <summary>
        /// In the display table, details_namekol holds the formatted amount, so it gets left
        /// alignment and wider right padding regardless of the alignment passed in. The text
        /// binding is evaluated on BeforePrint from the current data row.
        /// </summary>
        private static XRTableCell CreateDataCell(string columnName, float width, TextAlignment alignment, SanadPaperSize paperSize)
        {
            var isAmountColumn = string.Equals(columnName, "details_namekol", StringComparison.OrdinalIgnoreCase);
            var cell = new XRTableCell { WidthF = width };
            cell.Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 8.9f : 8.2f, FontStyle.Regular);
            cell.RightToLeft = RightToLeft.Yes;
            cell.TextAlignment = isAmountColumn ? TextAlignment.MiddleLeft : alignment;
            cell.Multiline = true;
            cell.WordWrap = true;
            cell.Padding = isAmountColumn ? new PaddingInfo(2, 10, 2, 2) : new PaddingInfo(2, 8, 2, 2);
            cell.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[" + columnName + "]"));
            return cell;
        }

        /// <summary>
        /// Analytical multi-row report, bound directly to the detail table. The report header holds
        /// the company strip, three info boxes (total, code, date), the external number line and,
        /// only when present, the document notes. The page header repeats the column titles, the
        /// detail band prints one table row per data row, and the report footer shows the total,
        /// the total in words and the signatures.
        /// </summary>
        private static XtraReport CreateAnalyticalMultiReport(DataTable details, string title, string code, DateTime? date, string cashBoxName, string externalDocNo, string sanadNotes, string currName, SanadPaperSize paperSize)
        {
            var report = CreateBaseReport(MelroliaReportDisplayNames.Build((title ?? "سند حسابداری") + " - چند ردیف", code, date), paperSize);
            var width = GetContentWidth(report);
            report.DataSource = details;
            report.DataMember = details.TableName;
            var companyName = GetCompanyName();
            var companyAddress = GetCompanyAddress();
            var companyPhone = GetCompanyPhone();
            var companyLogo = MelroliaCompanyIdentity.Logo();
            // The total sums Value_Sanad over all rows; EnsureDisplayAccountName writes the raw
            // amount into that column. The currency label is resolved once for the whole table.
            var total = details.AsEnumerable().Sum(r => ReadDecimal(r, "Value_Sanad"));
            var currency = ResolveTableCurrencyLabel(details, currName);

            var header = new ReportHeaderBand { HeightF = paperSize == SanadPaperSize.A4 ? 240 : 220, KeepTogether = true };
            report.Bands.Add(header);

            AddCompanyHeader(header, width, title ?? "سند حسابداری", companyName, companyAddress, companyPhone, companyLogo, true, paperSize);

            AddMetaBoxes(
                header,
                width,
                true,
                paperSize,
                "شماره حواله بانکی",
                FormatAmount(total, currency),
                "کد سند",
                code ?? string.Empty,
                "تاریخ",
                date.HasValue ? FormatDate(date.Value) : string.Empty,
                92f);

            AddMetaBoxes(header, width, true, paperSize, null, null, "شماره خارجی", externalDocNo, 152f);

            if (!string.IsNullOrWhiteSpace(sanadNotes))
                AddMetaBoxes(header, width, true, paperSize, "یادداشت سند", sanadNotes, 208f);

            // A page header band prints on every page, so the column titles reappear when the rows
            // run onto a second page.
            var pageHeader = new PageHeaderBand { HeightF = 34 };
            var headerTable = CreateMultiDetailsHeaderTable(true, width, paperSize);
            headerTable.LocationF = new PointFloat(0, 0);
            pageHeader.Controls.Add(headerTable);
            report.Bands.Add(pageHeader);

            var detail = new DetailBand { HeightF = paperSize == SanadPaperSize.A4 ? 30 : 28 };
            detail.Controls.Add(CreateMultiDetailsRow(true, width, paperSize));
            report.Bands.Add(detail);
            report.Bands.Add(CreateMultiFooter(width, true, total, currency, paperSize));
            report.Bands.Add(CreateFooter(width, true, MelroliaCompanyIdentity.SystemFooter, paperSize));

            return report;
        }

        /// <summary>
        /// Official version of the multi-row report. On A5 the header is shorter and may split
        /// across pages, with every section top moved up; on A4 it uses the larger offsets and band
        /// heights.
        /// </summary>
        private static XtraReport CreateOfficialMultiReport(DataTable details, string title, string code, DateTime? date, string cashBoxName, string externalDocNo, string sanadNotes, string currName, SanadPaperSize paperSize)
        {
            var report = CreateBaseReport(MelroliaReportDisplayNames.Build((title ?? "سند حسابداری") + " - چند ردیف", code, date), paperSize);
            var width = GetContentWidth(report);
            report.DataSource = details;
            report.DataMember = details.TableName;
            var companyName = GetCompanyName();
            var companyAddress = GetCompanyAddress();
            var companyPhone = GetCompanyPhone();
            var companyLogo = MelroliaCompanyIdentity.Logo();
            var total = details.AsEnumerable().Sum(r => ReadDecimal(r, "Value_Sanad"));
            var currency = ResolveTableCurrencyLabel(details, currName);
            var singlePage = paperSize == SanadPaperSize.A5;

            var header = new ReportHeaderBand { HeightF = paperSize == SanadPaperSize.A4 ? 230 : (singlePage ? 164 : 210), KeepTogether = !singlePage };
            report.Bands.Add(header);

            AddCompanyHeader(header, width, title ?? "سند حسابداری", companyName, companyAddress, companyPhone, companyLogo, false, paperSize);

            AddMetaBoxes(
                header,
                width,
                false,
                paperSize,
                "شماره حواله بانکی",
                FormatAmount(total, currency),
                "کد سند",
                code ?? string.Empty,
                "تاریخ",
                date.HasValue ? FormatDate(date.Value) : string.Empty,
                singlePage ? 60f : 86f);

            AddMetaBoxes(header, width, false, paperSize, null, null, "شماره خارجی", externalDocNo, singlePage ? 102f : 146f);

            if (!string.IsNullOrWhiteSpace(sanadNotes))
                AddMetaBoxes(header, width, false, paperSize, "یادداشت سند", sanadNotes, singlePage ? 132f : 200f);

            var pageHeader = new PageHeaderBand { HeightF = singlePage ? 30 : 34 };
            pageHeader.Controls.Add(CreateMultiDetailsHeaderTable(false, width, paperSize));
            report.Bands.Add(pageHeader);

            var detail = new DetailBand { HeightF = paperSize == SanadPaperSize.A4 ? 30 : 28 };
            detail.Controls.Add(CreateMultiDetailsRow(false, width, paperSize));
            report.Bands.Add(detail);
            report.Bands.Add(CreateMultiFooter(width, false, total, currency, paperSize));
            report.Bands.Add(CreateFooter(width, false, MelroliaCompanyIdentity.SystemFooter, paperSize));

            return report;
        }

        /// <summary>
        /// Builds the display name for single-voucher reports: the title plus the style suffix is
        /// combined with the code by MelroliaReportDisplayNames.Build. When a date text exists, it
        /// is appended and the whole name is sanitized. Null model parts fall back to the generic
        /// title or empty text.
        /// </summary>
        private static string CompactRptTitle(VoucherPrintData model, string suffix)
        {
            var t = ((model?.ArabicTitle ?? "سند حسابداری").Trim() + " " + (suffix ?? string.Empty)).Trim();
            var code = (model?.CodeText ?? string.Empty).Trim();
            var date = (model?.DateText ?? string.Empty).Trim();
            var built = MelroliaReportDisplayNames.Build(t, code, null);
            if (date.Length > 0)
                return MelroliaReportDisplayNames.Sanitize(built + " - " + date);
            return built;
        }

        /// <summary>
        /// Every generated report starts here, so it has its display name and the paper geometry
        /// from ApplyPaperSize before any band is laid out. All widths computed later depend on
        /// this order.
        /// </summary>
        private static XtraReport CreateBaseReport(string title, SanadPaperSize paperSize)
        {
            var report = new XtraReport { DisplayName = title };
            ApplyPaperSize(report, paperSize);
            return report;
        }

        /// <summary>
        /// Printable width: 759 on A4 and 799 on A5, given the margins set by ApplyPaperSize.
        /// </summary>
        private static float GetContentWidth(XtraReport report)
        {
            return report.PageWidth - report.Margins.Left - report.Margins.Right;
        }

        /// <summary>
        /// Draws three equal boxes in a row, separated by fixed gaps. With x growing to the right,
        /// the right pair goes at x 0, the left pair in the middle and the top pair at the far end.
        /// Example: on A4, 759 minus two gaps of 10 gives boxes 246.33 wide, at x 0, 256.33 and
        /// 512.67.
        /// </summary>
        private static void AddMetaBoxes(
            Band band,
            float width,
            bool isAnalytical,
            SanadPaperSize paperSize,
            string topTitle,
            string topValue,
            string leftTitle,
            string leftValue,
            string rightTitle,
            string rightValue,
            float top)
        {
            var gap = paperSize == SanadPaperSize.A4 ? 10f : 8f;
            var boxWidth = (width - gap * 2) / 3f;
            var boxHeight = paperSize == SanadPaperSize.A4 ? 54f : (isAnalytical ? 30f : 34f);

            AddInfoBox(band, 0, top, boxWidth, boxHeight, rightTitle, rightValue, isAnalytical, paperSize);
            AddInfoBox(band, boxWidth + gap, top, boxWidth, boxHeight, leftTitle, leftValue, isAnalytical, paperSize);
            AddInfoBox(band, boxWidth * 2 + gap * 2, top, boxWidth, boxHeight, topTitle, topValue, isAnalytical, paperSize);
        }

        /// <summary>
        /// Draws up to two compact lines side by side, and prints blank values as '-'. When only
        /// one pair has content, it spans the full width; when neither has, nothing is drawn. With
        /// both, the left pair takes 58% of the width from x 0 and the right pair gets the rest
        /// after the gap. Example: on A5 (width 799, gap 8) the split is 463.42 and 327.58.
        /// </summary>
        private static void AddMetaBoxes(
            Band band,
            float width,
            bool isAnalytical,
            SanadPaperSize paperSize,
            string rightTitle,
            string rightValue,
            string leftTitle,
            string leftValue,
            float top)
        {
            var gap = paperSize == SanadPaperSize.A5 ? 8f : 10f;
            var boxHeight = paperSize == SanadPaperSize.A4 ? 34f : (!isAnalytical ? 26f : 32f);

            var hasRight = !string.IsNullOrWhiteSpace(rightTitle) || !string.IsNullOrWhiteSpace(rightValue);
            var hasLeft = !string.IsNullOrWhiteSpace(leftTitle) || !string.IsNullOrWhiteSpace(leftValue);
            if (hasLeft && !hasRight)
            {
                AddCompactLine(band, 0, top, width, boxHeight, leftTitle, string.IsNullOrWhiteSpace(leftValue) ? "-" : leftValue, isAnalytical, paperSize);
                return;
            }
            if (!hasLeft && hasRight)
            {
                AddCompactLine(band, 0, top, width, boxHeight, rightTitle, string.IsNullOrWhiteSpace(rightValue) ? "-" : rightValue, isAnalytical, paperSize);
                return;
            }
            if (!hasLeft && !hasRight)
                return;

            var primaryWidth = width * 0.58f;
            var secondaryWidth = width - gap - primaryWidth;
            AddCompactLine(band, 0, top, primaryWidth, boxHeight, leftTitle, string.IsNullOrWhiteSpace(leftValue) ? "-" : leftValue, isAnalytical, paperSize);
            AddCompactLine(band, primaryWidth + gap, top, secondaryWidth, boxHeight, rightTitle, string.IsNullOrWhiteSpace(rightValue) ? "-" : rightValue, isAnalytical, paperSize);
        }

        /// <summary>
        /// Single full-width compact line. Unlike the two-pair overload, it passes the value
        /// through unchanged, so a blank value prints blank rather than '-'.
        /// </summary>
        private static void AddMetaBoxes(Band band, float width, bool isAnalytical, SanadPaperSize paperSize, string title, string value, float top)
        {
            AddCompactLine(band, 0, top, width, paperSize == SanadPaperSize.A4 ? 30f : 28f, title, value, isAnalytical, paperSize);
        }

        private static void AddSignatures(XRPanel container, float width, float top, SanadPaperSize paperSize, bool isAnalytical, string specialLabel)
        {
            AddSignatures(c => container.Controls.Add(c), width, top, paperSize, isAnalytical, specialLabel);
        }

        /// <summary>
        /// Draws evenly spaced signature captions with a line under each, through a sink so the
        /// same code can fill a panel or a band. A null sink or zero width draws nothing. A special
        /// label switches to a different four-caption list headed by that label. Example: on A4,
        /// 759 splits into four columns of 189.75. Below 145 the font shrinks by 0.8 down to a
        /// floor, below 130 the line inset narrows, and lines are never shorter than 24.
        /// </summary>
        private static void AddSignatures(Action<XRControl> sink, float width, float top, SanadPaperSize paperSize, bool isAnalytical, string specialLabel = null)
        {
            if (sink == null || width <= 0)
                return;

            var items = string.IsNullOrWhiteSpace(specialLabel)
                ? new[] { "امضا", "واحد مالی", "حسابدار", "مدیر مالی" }
                : new[] { specialLabel.Trim(), "امضا", "حسابدار", "مدیر مالی" };
            var singlePage = paperSize == SanadPaperSize.A5;
            var itemWidth = width / items.Length;
            var fontSize = paperSize == SanadPaperSize.A4 ? 9.3f : (singlePage ? 7.4f : 8.3f);
            if (itemWidth < 145f)
                fontSize = Math.Max(singlePage ? 7.5f : 8f, fontSize - 0.8f);
            var labelHeight = paperSize == SanadPaperSize.A4 ? 20f : (singlePage ? 14f : 18f);
            var lineTop = top + labelHeight + (paperSize == SanadPaperSize.A4 ? 7f : (singlePage ? 4f : 6f));
            var lineMargin = itemWidth < 130 ? (singlePage ? 12f : 14f) : (singlePage ? 18f : 22f);

            for (var i = 0; i < items.Length; i++)
            {
                var x = i * itemWidth;
                sink(new XRLabel
                {
                    BoundsF = new RectangleF(x, top, itemWidth, labelHeight),
                    Font = new Font("B Yekan", fontSize, FontStyle.Bold),
                    TextAlignment = TextAlignment.MiddleCenter,
                    RightToLeft = RightToLeft.Yes,
                    ForeColor = isAnalytical ? AnalyticalPrimary : OfficialPrimary,
                    Multiline = false,
                    WordWrap = false,
                    Text = items[i]
                });

                sink(new XRLine
                {
                    BoundsF = new RectangleF(x + lineMargin, lineTop, Math.Max(24, itemWidth - lineMargin * 2), 1),
                    LineWidth = 1,
                    ForeColor = isAnalytical ? AnalyticalBorder : Color.FromArgb(150, 150, 150)
                });
            }
        }

        /// <summary>
        /// Report footer for the multi-row reports: a rule line, the total with its currency, the
        /// total in words, and the signature row at 54 on A5 or 76 otherwise. As a report footer,
        /// it prints once after the last detail row.
        /// </summary>
        private static ReportFooterBand CreateMultiFooter(float width, bool isAnalytical, decimal total, string currName, SanadPaperSize paperSize)
        {
            var singlePage = paperSize == SanadPaperSize.A5;
            var footer = new ReportFooterBand
            {
                HeightF = paperSize == SanadPaperSize.A4 ? 122 : (singlePage ? 92 : 112)
            };

            footer.Controls.Add(new XRLine
            {
                BoundsF = new RectangleF(0, 0, width, 2),
                LineWidth = 1,
                ForeColor = isAnalytical ? AnalyticalBorder : Color.FromArgb(205, 205, 205)
            });

            footer.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, singlePage ? 5 : 8, width, singlePage ? 18 : 22),
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 10.2f : (singlePage ? 8.3f : 9.2f), FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleRight,
                ForeColor = isAnalytical ? AnalyticalPrimary : OfficialPrimary,
                Text = "مبلغ و شرح: " + FormatAmount(total, currName)
            });

            footer.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, singlePage ? 24 : 32, width, paperSize == SanadPaperSize.A4 ? 30 : (singlePage ? 22 : 28)),
                Font = new Font("B Yekan", paperSize == SanadPaperSize.A4 ? 9.2f : (singlePage ? 7.5f : 8.6f), FontStyle.Regular),
                TextAlignment = TextAlignment.TopRight,
                Multiline = true,
                WordWrap = true,
                Text = "به حروف: " + NumberToPersianWords(total, currName)
            });

            AddSignatures(c => footer.Controls.Add(c), width, singlePage ? 54 : 76, paperSize, isAnalytical, null);

            return footer;
        }

        /// <summary>
        /// Builds a display table with fixed columns for the multi-row cells to bind to. Deleted
        /// rows are skipped, so row numbers stay consecutive from 1. The amount is details_damdar,
        /// or Value when that is zero; it is stored raw in Value_Sanad for totals and formatted
        /// with the table's currency label in details_namekol. The amount in words is cut to 55
        /// characters plus an ellipsis, so a 70-character text becomes 58.
        /// </summary>
        private static DataTable EnsureDisplayAccountName(DataTable table, string currName)
        {
            var result = new DataTable("SanadDetailsDisplay");
            result.Columns.Add("details_numerosanad", typeof(int));
            result.Columns.Add("details_name", typeof(string));
            result.Columns.Add("details_namekol", typeof(string));
            result.Columns.Add("Value_Sanad", typeof(decimal));
            result.Columns.Add("details_damdarx", typeof(string));
            result.Columns.Add("details_notes", typeof(string));

            if (table == null) return result;

            var caption = ResolveTableCurrencyLabel(table, currName);
            var displayRow = 1;
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;
                var account = ResolveDisplayAccountName(row);
                var amount = ReadDecimal(row, "details_damdar");
                if (amount == 0m) amount = ReadDecimal(row, "Value");
                var notes = JournalNoteDisplay.Clean(
                    ReadColumnString(row, "details_notes")
                    ?? ReadColumnString(row, "Notes")
                    ?? string.Empty);
                var amountText = CurrencyFormatter.FormatAmountInWords(amount, caption);
                if (amountText.Length > 55) amountText = amountText.Substring(0, 55) + "...";
                result.Rows.Add(displayRow++, account, FormatAmount(amount, caption), amount, amountText, notes);
            }

            return result;
        }

        /// <summary>
        /// Builds a selection from the per-user preference keys. Unrecognised template or paper
        /// values keep the defaults of a new SanadPrintSelection. Copies are clamped to 1..2 here,
        /// unlike 1..20 in FromSharedModel, and unparsable copies give 1. Preview is on only when
        /// the stored text matches the preview or always-preview setting.
        /// </summary>
        private static SanadPrintSelection LoadSelection()
        {
            var result = new SanadPrintSelection();
            var templateValue = UserDocumentPrintPreferenceStore.Get(PrefKeyTemplate, string.Empty);
            if (string.Equals(templateValue, "Official", StringComparison.OrdinalIgnoreCase))
                result.Template = SanadPrintTemplate.Official;
            else if (string.Equals(templateValue, "Analytical", StringComparison.OrdinalIgnoreCase))
                result.Template = SanadPrintTemplate.Analytical;

            var paperValue = UserDocumentPrintPreferenceStore.Get(PrefKeyPaperSize, string.Empty);
            if (string.Equals(paperValue, "A4", StringComparison.OrdinalIgnoreCase))
                result.PaperSize = SanadPaperSize.A4;
            else if (string.Equals(paperValue, "A5", StringComparison.OrdinalIgnoreCase))
                result.PaperSize = SanadPaperSize.A5;

            if (int.TryParse(UserDocumentPrintPreferenceStore.Get(PrefKeyCopies, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var copies))
                result.Copies = (short)Math.Max(1, Math.Min(2, copies));
            else
                result.Copies = 1;

            var preview = UserDocumentPrintPreferenceStore.Get(PrefKeyPreview, MelroliaPrintDefaults.AskPreview);
            result.UsePreview = string.Equals(preview, "Preview", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(preview, MelroliaPrintDefaults.AlwaysPreview, StringComparison.OrdinalIgnoreCase);
            result.RememberChoice = true;
            return result;
        }

        /// <summary>
        /// A null table or row collection is left alone; each row is reversed independently.
        /// </summary>
        private static void ReverseTableCells(XRTable table)
        {
            if (table == null || table.Rows == null)
                return;

            foreach (XRTableRow row in table.Rows)
            {
                ReverseRowCells(row);
            }
        }

        /// <summary>
        /// XTable در پیش‌نمایش/خروجی واقعی DevExpress گاهی ستون‌های لاتین را از چپ می‌سازد.
        /// برای جدول‌های مالی فارسی، ترتیب سلول‌ها را صریحاً راست‌به‌چپ می‌کنیم تا هدر و بدنه
        /// در ادامه‌ی همان جدول همراه بمانند و سرستون‌ها سمت چپ داده‌ها قرار نگیرند.
        /// </summary>
        private static void ReverseRowCells(XRTableRow row)
        {
            // The cells are copied out before the collection is cleared, because clearing would
            // otherwise lose them. Rows with zero or one cell need no change. Example: A, B, C
            // become C, B, A.
            if (row == null || row.Cells == null || row.Cells.Count <= 1)
                return;

            var cells = new List<XRTableCell>();
            for (var i = 0; i < row.Cells.Count; i++)
                cells.Add(row.Cells[i]);

            row.Cells.Clear();
            for (var i = cells.Count - 1; i >= 0; i--)
                row.Cells.Add(cells[i]);
        }

        /// <summary>
        /// Keyword checks on the voucher type text. Each is a plain substring test after trimming,
        /// with the English keyword matched case-insensitively. Null text becomes empty and matches
        /// nothing. The payment and purchase keywords appear both here and in the disbursement
        /// list.
        /// </summary>
        private static bool IsTransferTemplate(string text)
        {
            var value = (text ?? string.Empty).Trim();
            return value.Contains("روز") || value.Contains("داخلی")
                   || value.Contains("پرداخت") || value.Contains("خرید")
                   || value.IndexOf("bank", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// CreateModel checks receipt keywords first, so they decide the title even when payment
        /// keywords are also present.
        /// </summary>
        private static bool IsReceiptTemplate(string text)
        {
            var value = (text ?? string.Empty).Trim();
            return value.Contains("دریافت") || value.Contains("فروش")
                   || value.IndexOf("receipt", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsDisbursementTemplate(string text)
        {
            var value = (text ?? string.Empty).Trim();
            return value.Contains("پرداخت")
                   || value.Contains("خرید")
                   || value.IndexOf("payment", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Both texts are trimmed, and a null fallback gives an empty string.
        /// </summary>
        private static string NoteForPrint(string note, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(note))
                return note.Trim();
            return fallback?.Trim() ?? string.Empty;
        }

        private static string GetCompanyName()
        {
            return MelroliaCompanyIdentity.Name;
        }

        private static string GetCompanyAddress()
        {
            return MelroliaCompanyIdentity.Address;
        }

        private static string GetCompanyPhone()
        {
            return MelroliaCompanyIdentity.Phone;
        }

        /// <summary>
        /// Year, month and day separated by slashes; the invariant culture formats with the
        /// Gregorian calendar whatever the user's locale is.
        /// </summary>
        private static string FormatDate(DateTime date)
        {
            return date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds to a whole number with comma grouping and appends the currency after a space. For
        /// example, 1234567.6 prints as 1,234,568 followed by the currency name. A null currency
        /// leaves a trailing space.
        /// </summary>
        private static string FormatAmount(decimal amount, string currName)
        {
            return amount.ToString("#,##0", CultureInfo.InvariantCulture) + " " + (currName ?? string.Empty);
        }

        private static string NumberToPersianWords(decimal amount, string currName)
        {
            return CurrencyFormatter.FormatAmountInWords(amount, currName);
        }

        /// <summary>
        /// Resolves a row's currency. The id comes from Curr_ID or Currency_ID, and the name from
        /// the first non-empty of several possible columns, then currName. CurrencyFormatter
        /// combines these with the default-currency fallback.
        /// </summary>
        private static string ResolveRowCurrencyLabel(DataRow row, string currName = null)
        {
            var fallback = CurrencyFormatter.ResolveNameOrFallback(0, currName, CurrencyFormatter.ResolveDefaultCurrencyName(null));
            if (row == null || row.Table == null)
                return fallback;

            var currencyId = 0;
            if (row.Table.Columns.Contains("Curr_ID") && row["Curr_ID"] != DBNull.Value)
                currencyId = CurrencyFormatter.ToInt(row["Curr_ID"]);
            else if (row.Table.Columns.Contains("Currency_ID") && row["Currency_ID"] != DBNull.Value)
                currencyId = CurrencyFormatter.ToInt(row["Currency_ID"]);

            var name = FirstNonEmpty(
                ReadColumnString(row, "currName"),
                ReadColumnString(row, "DispCurrName"),
                ReadColumnString(row, "Curr_Name"),
                ReadColumnString(row, "CurrencyName"),
                ReadColumnString(row, "Currency_Name"),
                ReadColumnString(row, "details_currname"),
                ReadColumnString(row, "Curr_Symbol"),
                ReadColumnString(row, "CurrSymbol"),
                ReadColumnString(row, "Currency"),
                currName);
            return CurrencyFormatter.ResolveNameOrFallback(currencyId, name, fallback);
        }

        /// <summary>
        /// Tries, in order, the table-level label stored under CurrencyLabel in the table's
        /// extended properties after ReportFormatHelper.InitializeCurrencyInfo runs, then the first
        /// non-deleted row that yields a label, then the fallback.
        /// </summary>
        private static string ResolveTableCurrencyLabel(DataTable table, string currName = null)
        {
            var fallback = CurrencyFormatter.ResolveNameOrFallback(0, currName, CurrencyFormatter.ResolveDefaultCurrencyName(null));
            if (table == null)
                return fallback;

            ReportFormatHelper.InitializeCurrencyInfo(table, fallback);
            var label = Convert.ToString(table.ExtendedProperties["CurrencyLabel"]);
            if (!string.IsNullOrWhiteSpace(label))
                return label.Trim();

            foreach (DataRow row in table.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;
                label = ResolveRowCurrencyLabel(row, currName);
                if (!string.IsNullOrWhiteSpace(label))
                    return label;
            }

            return fallback;
        }

        /// <summary>
        /// Returns the first value with non-whitespace content, trimmed. Empty text comes back when
        /// no value qualifies or the array is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
                return string.Empty;
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Null means the column is absent, which lets callers chain alternatives with ??. A
        /// present DBNull value converts to an empty string.
        /// </summary>
        private static string ReadColumnString(DataRow row, string colName)
        {
            if (row == null || !row.Table.Columns.Contains(colName))
                return null;
            return Convert.ToString(row[colName] ?? string.Empty);
        }

        /// <summary>
        /// Reads a column as a decimal. Absent columns, DBNull and unparsable text all give 0.
        /// Other values are formatted and parsed with the invariant culture and NumberStyles.Any,
        /// so the string 1,250.50 gives 1250.50.
        /// </summary>
        private static decimal ReadDecimal(DataRow row, string colName)
        {
            if (row == null || !row.Table.Columns.Contains(colName))
                return 0m;
            var value = row[colName];
            if (value == null || value == DBNull.Value)
                return 0m;
            if (value is decimal decimalValue)
                return decimalValue;
            if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return 0m;
            return parsed;
        }

        /// <summary>
        /// Precomputed texts for one voucher. The single-voucher layouts only place these strings
        /// and do no number formatting of their own. CloneModel copies each property by hand, so a
        /// newly added property must be added there too or clones will lose it.
        /// </summary>
        private sealed class VoucherPrintData
        {
            public bool IsReceipt { get; set; }
            public string ArabicTitle { get; set; }
            public string CompanyName { get; set; }
            public string CompanyAddress { get; set; }
            public string CompanyPhone { get; set; }
            public Image CompanyLogo { get; set; }
            public string DateText { get; set; }
            public string CodeText { get; set; }
            public string ExternalDocNo { get; set; }
            public string CashBoxName { get; set; }
            public string AccountName { get; set; }
            public string Note { get; set; }
            public string SanadNotes { get; set; }
            public string AmountText { get; set; }
            public string BalanceText { get; set; }
            public string RemainingText { get; set; }
            public string AmountWordsText { get; set; }
            public string SubjectLabel { get; set; }
            public string PurposeLabel { get; set; }
            public string AboutLabel { get; set; }
            public string SystemFooter { get; set; }
            public string CurrencyNoteText { get; set; }
        }
    }
}
