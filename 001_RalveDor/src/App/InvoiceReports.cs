/*
 * Turns a saved invoice into a printable report and sends it to preview or to a PDF file, and does
 * the same for a warranty certificate. Both invoice paths load the header and detail rows through
 * Invoice, fill empty detail cells from the database with FillMissingFromDatabase, then pass them
 * to BuildInvoiceReport. BuildInvoiceReport gathers header fields and totals into an
 * InvoicePrintContext for DaqiqInvoicePrintTemplateService. Template codes go through a chain of
 * normalizers: legacy codes map to current ones, restaurant codes collapse to one ticket template,
 * and saved document print settings can swap a template for its A4 or 80mm counterpart. The
 * warranty path reads certificate data only when the warranty policy is enabled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using DevExpress.XtraReports.UI;
using MySql.Data.MySqlClient;
using RalveDor;
using RalveDor.AppClasses.Warranty;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Warranty;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using Localization2;

namespace App
{
    /// <summary>
    /// تدفق طباعة موحد للفواتير:
    ///  - إدخال رقم الفاتورة وتحميل الرأس والتفاصيل
    ///  - استكمال القيم الناقصة في التفاصيل من قاعدة البيانات
    ///  - بناء التقرير عبر DaqiqInvoicePrintTemplateService
    ///  - الطباعة / المعاينة / التصدير عبر DaqiqPrintCenterService
    /// </summary>
    internal static class InvoiceReports
    {
        /// <summary>إدخال رقم الفاتورة يدوياً ثم طباعتها.</summary>
        internal static void PrintInvoice(string actualPrintedTemplateCode)
        {
            // All three checks must pass before any database access: there must be a signed-in
            // user, and the sales permission must grant both view and print. Otherwise a
            // user-facing error is thrown instead of returning quietly.
            var printPermission = PermissionService.For(UiStrings.SalesPermissionKey());
            if (Auth.CurrentUser == null || !printPermission.CanView || !printPermission.CanPrint)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.QuickPrintNoPermission()));

            // Administrators get no extra filter. Other users get a scope clause appended to both
            // lookup queries below, so the default value and the final lookup are limited in the
            // same way.
            var scopeClause = PermissionService.IsCurrentUserAdministrator ? string.Empty : UiStrings.QuickPrintScopeClause();
            // The same user-id parameter object is reused by both queries, which is why the second
            // query takes element zero of this array.
            var quickPrintParameters = new[]
            {
                new MySqlParameter(UiStrings.UserIdParam(), Auth.CurrentUser.UserID)
            };

            // The scalar result only becomes the default text in the input dialog. An empty or
            // whitespace result means no invoice is in scope for this user, and the flow stops
            // with a user-facing error.
            string text;
            using (var db = new DatabaseAccess())
                text = Convert.ToString(db.ExecuteScalar(UiStrings.QuickPrintRecentSql() + scopeClause + UiStrings.QuickPrintSqlTail(), quickPrintParameters));
            if (string.IsNullOrWhiteSpace(text))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.QuickPrintNoInvoices()));

            // Ask returns null when the user cancels. In that case the method returns without any
            // message.
            string raw = DaqiqDialogs.Ask(
                null,
                UiStrings.QuickPrintTitle(),
                UiStrings.QuickPrintMessage(),
                text,
                UiStrings.QuickPrintInputOption());
            if (raw == null)
                return;

            // The typed text is sent as a parameter rather than parsed here. Any value that finds
            // no in-scope invoice ends up as 0 and gets the combined
            // invalid-number-or-no-permission message.
            int invoiceID;
            using (var db = new DatabaseAccess())
                invoiceID = Convert.ToInt32(db.ExecuteScalar(UiStrings.QuickPrintFindSql() + scopeClause + UiStrings.QuickPrintSqlTail(), new[] { quickPrintParameters[0], new MySqlParameter(UiStrings.QuickPrintInvoiceParam(), raw) }) ?? 0);
            if (invoiceID <= 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.QuickPrintInvalidNoOrNoPermission()));

            // Header and details are loaded separately. An invoice is printable only when both
            // tables have at least one row.
            var inv = new Invoice();
            inv.LoadInvoiceWithID(invoiceID);
            inv.LoadDetails(invoiceID);
            if (inv.Dt_Invoice.Rows.Count == 0 || inv.Dt_Details.Rows.Count == 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.QuickPrintCannotLoad()));

            // Empty detail cells are filled before the report is built, so the printed lines show
            // values from the database instead of blanks.
            FillMissingFromDatabase(inv.Dt_Details, invoiceID);

            // The template code is passed as given. If it is blank, BuildInvoiceReport falls back
            // to the configured Arabic template. The generated barcode is turned off on this
            // interactive path and on for PDF export.
            using (var report = BuildInvoiceReport(inv.Dt_Invoice.Rows[0], inv.Dt_Details, actualPrintedTemplateCode, useGeneratedBarcode: false))
            {
                // Preview is forced, so the user always sees the report before any printing. The
                // paper size defined by the report is kept rather than replaced by the profile
                // chosen from the template code.
                DaqiqPrintCenterService.PrintOrPreview(report, DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(actualPrintedTemplateCode), new DaqiqPrintOverrides
                {
                    ForcePreview = true,
                    PreserveReportPaper = true
                });
            }
        }

        /// <summary>
        /// يحفظ ملف PDF لفاتورة برقم محدد باستخدام نفس قالب طباعة الفاتورة.
        /// هذا المسار مخصص لعمليات التصدير فقط ولا يطبع الفاتورة.
        /// </summary>
        public static bool ExportInvoicePdf(int invoiceID, string targetPath, string actualPrintedTemplateCode = null)
        {
            // Invalid arguments return false, but load failures below throw user-facing
            // exceptions. Callers must handle both outcomes.
            if (invoiceID <= 0 || string.IsNullOrWhiteSpace(targetPath))
                return false;

            var inv = new Invoice();
            inv.LoadInvoiceWithID(invoiceID);
            // The header is checked before details are loaded so its invoice code can go into the
            // no-details message.
            if (inv.Dt_Invoice == null || inv.Dt_Invoice.Rows.Count == 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.PdfInvoiceCannotLoad()));

            inv.LoadDetails(invoiceID);
            if (inv.Dt_Details == null || inv.Dt_Details.Rows.Count == 0)
            {
                // When the code is blank, the message is built without the code part. For example,
                // a code of " S-12 " is trimmed to "S-12" and wrapped in the code prefix and
                // suffix strings.
                string invoiceCode = ReportHelpers.GetRowText(inv.Dt_Invoice.Rows[0], new[] { UiStrings.InvoiceCodeField() });
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    UiStrings.PdfInvoiceNoDetails() + (string.IsNullOrWhiteSpace(invoiceCode) ? string.Empty : UiStrings.PdfInvoiceNoDetailsCodePart() + invoiceCode.Trim() + UiStrings.PdfInvoiceNoDetailsCodeSuffix()) + UiStrings.PdfInvoiceNoDetailsSuffix()));
            }

            FillMissingFromDatabase(inv.Dt_Details, invoiceID);

            DataRow invRow = inv.Dt_Invoice.Rows[0];
            // Unlike PrintInvoice, export normalizes the template code up front. The same resolved
            // code then picks both the report template and the print profile, so the two always
            // agree.
            string effectiveTemplateCode = ResolveInvoiceTemplate(actualPrintedTemplateCode);

            using (var report = BuildInvoiceReport(invRow, inv.Dt_Details, effectiveTemplateCode, useGeneratedBarcode: true))
            {
                if (report == null)
                    return false;
                // The profile settings are applied to the report before export. The final false
                // argument is passed through unchanged to the print center.
                DaqiqPrintCenterService.PrepareReportForPdfExport(
                    report,
                    DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(effectiveTemplateCode),
                    false);
                report.ExportToPdf(targetPath);
            }
            // Success is judged only by whether a file exists at the target path after ExportToPdf
            // returns.
            return System.IO.File.Exists(targetPath);
        }

        /// <summary>
        /// يرجع بيانات شهادة الضمان لفاتورة محفوظة إن كان الضمان مفعلاً ووُجدت بيانات.
        /// </summary>
        internal static WarrantyCertificateData GetWarrantyCertificate(int invoiceID)
        {
            // Returns null rather than throwing when the id is not positive, when the warranty
            // policy is off, or when the registration service has no data or data with nothing in
            // it.
            if (invoiceID <= 0 || !WarrantyPolicyService.IsEnabled())
                return null;

            var reg = WarrantyRegistrationService.GetCertificateData(invoiceID);
            return reg != null && reg.HasAny ? reg : null;
        }

        /// <summary>
        /// يبني تقرير شهادة الضمان من البيانات الممررة.
        /// </summary>
        internal static XtraReport BuildWarrantyReport(WarrantyCertificateData data, bool showTerms)
        {
            if (data == null || !data.HasAny)
                return null;

            // This clears the terms on the caller's own data object. Any later use of the same
            // instance will also have no terms.
            if (!showTerms)
                data.Terms.Clear();

            // Online mode is on only when the stored setting, trimmed, matches the show-URL value
            // ignoring case. A missing setting becomes an empty string, which never matches.
            bool isOnlineMode = string.Equals(
                (DaqiqSettingsService.GetString(UiStrings.ShowUrlInCertificateKey(), UiStrings.ShowUrlInCertificateDefault()) ?? string.Empty).Trim(),
                UiStrings.ShowUrlValue(),
                StringComparison.OrdinalIgnoreCase);
            return WarrantyCertificateReport.Build(data, isOnlineMode);
        }

        /// <summary>
        /// يحفظ ملف PDF لشهادة الضمان المحسوبة لفاتورة معلومة دون طباعة.
        /// </summary>
        /// <param name="invoiceID">رقم الفاتورة.</param>
        /// <param name="targetPath">مسار ملف PDF الهدف.</param>
        /// <returns>True إذا تم إنشاء الملف، False إذا تعذر التصدير أو لا توجد بيانات ضمان للفاتورة.</returns>
        public static bool ExportWarrantyPdf(int invoiceID, string targetPath)
        {
            if (invoiceID <= 0 || string.IsNullOrWhiteSpace(targetPath))
                return false;

            // GetWarrantyCertificate has already checked the policy and the data content, so a
            // null here simply means there is nothing to export.
            var data = GetWarrantyCertificate(invoiceID);
            if (data == null)
                return false;

            using (var report = BuildWarrantyReport(data, showTerms: true))
            {
                if (report == null)
                    return false;

                // The fixed A4 certificate profile is applied to every warranty export regardless
                // of the invoice's own print template.
                DaqiqPrintCenterService.ApplyOutputGuards(report, UiStrings.WarrantyProfileCertificateA4());
                report.ExportToPdf(targetPath);
            }

            return System.IO.File.Exists(targetPath);
        }

        /// <summary>
        /// توحيد أسماء أكواد قوالب الفواتير القديمة إلى قوالب الطباعة الفعلية.
        /// </summary>
        internal static string ResolveInvoiceTemplate(string templateCode)
        {
            // A blank code falls back to the application's configured Arabic template rather than
            // to a fixed default.
            if (string.IsNullOrWhiteSpace(templateCode))
                return GetArabicTemplateCode();

            // Two normalizers run in order. The print center first maps any invoice code, with the
            // simple template as fallback, then the local mapper rewrites the five legacy codes. A
            // code that ends up as a restaurant code becomes the single restaurant ticket
            // template.
            var arTemplate = NormalizeInvoicePdfTemplateCode(DaqiqPrintCenterService.NormalizeAnyInvoiceTemplateCode(
                templateCode,
                UiStrings.TemplateInvoiceSimple()));
            return DaqiqPrintCenterService.IsRestaurantTemplateCode(arTemplate)
                ? UiStrings.TemplateRestaurantTicket()
                : arTemplate;
        }

        /// <summary>
        /// Returns a template code only when saved settings actually changed the choice. In every
        /// other case it returns null so the caller keeps its own template.
        /// </summary>
        internal static string ResolveArabicInvoiceTemplate(DaqiqDocumentPrintSettingsModel settings)
        {
            if (settings == null || !settings.IsSet)
                return null;

            // The requested code comes from the effective Arabic template setting, not from a
            // caller argument, and is normalized with the simple template as fallback.
            var effectiveRequestedTemplateCode = DaqiqPrintCenterService.NormalizeAnyInvoiceTemplateCode(
                DaqiqPrintCenterService.GetEffectiveArabicInvoiceTemplateCode(UiStrings.TemplateInvoiceSimple()),
                UiStrings.TemplateInvoiceSimple());
            // preferSavedInvoiceSettings is true, so restaurant and legacy preview codes come back
            // as the simple template with usedSavedSettings still false. This method then returns
            // null for them.
            var resolvedTemplateCode = ResolveTemplateForSettings(
                effectiveRequestedTemplateCode,
                settings,
                true,
                out bool usedSavedSettings);

            return usedSavedSettings ? resolvedTemplateCode : null;
        }

        internal static string ResolveTemplateForSettings(
            string requestedTemplateCode,
            DaqiqDocumentPrintSettingsModel settings,
            bool preferSavedInvoiceSettings,
            out bool usedSavedSettings)
        {
            // The out flag starts false and is set true only on branches that pick a template from
            // the saved paper settings.
            usedSavedSettings = false;
            var normalizedRequestedTemplateCode = (requestedTemplateCode ?? string.Empty).Trim();
            // With the saved-settings preference on, restaurant codes and the five legacy preview
            // codes are answered with the simple template before settings are considered.
            if (preferSavedInvoiceSettings &&
                (DaqiqPrintCenterService.IsRestaurantTemplateCode(normalizedRequestedTemplateCode) ||
                 IsRestaurantPreviewTemplateCode(normalizedRequestedTemplateCode)))
            {
                return UiStrings.TemplateInvoiceSimple();
            }

            // The basic template has its own rules. On A4 it becomes standard A4 when the settings
            // are official, and otherwise it stays basic but still counts as settings-driven. On
            // 80mm paper it becomes the thermal template. Any other paper leaves it unchanged with
            // the flag false.
            if (settings != null && settings.IsSet &&
                string.Equals(normalizedRequestedTemplateCode, UiStrings.TemplateInvoiceBasic(), StringComparison.OrdinalIgnoreCase))
            {
                if (settings.IsA4)
                {
                    usedSavedSettings = true;
                    return settings.IsOfficial
                        ? UiStrings.TemplateStandardA4()
                        : normalizedRequestedTemplateCode;
                }

                if (string.Equals((settings.PaperSize ?? string.Empty).Trim(), UiStrings.PaperSize80mm(), StringComparison.OrdinalIgnoreCase))
                {
                    usedSavedSettings = true;
                    return UiStrings.TemplateThermal80mm();
                }
                return normalizedRequestedTemplateCode;
            }

            // With no saved settings, or with a template outside the six known codes, the trimmed
            // request is returned unchanged.
            if (settings == null ||
                !settings.IsSet ||
                !IsKnownTemplate(normalizedRequestedTemplateCode))
            {
                return normalizedRequestedTemplateCode;
            }

            // Summary variants keep their summary form on every paper size. For example, a
            // compact-A4 request with 80mm paper settings becomes the thermal 80mm summary
            // template, and a plain simple request with official A4 settings becomes standard A4.
            bool isSummaryVariant = IsSimpleInvoiceSummaryTemplateCode(normalizedRequestedTemplateCode);
            if (settings.IsA4)
            {
                usedSavedSettings = true;
                if (settings.IsOfficial)
                    return isSummaryVariant ? UiStrings.TemplateSummaryA4() : UiStrings.TemplateStandardA4();
                return isSummaryVariant ? UiStrings.TemplateCompactA4() : UiStrings.TemplateInvoiceSimple();
            }

            // The paper size is trimmed and compared ignoring case. Any size other than 80mm, when
            // not A4, returns the request unchanged with the flag left false.
            if (string.Equals((settings.PaperSize ?? string.Empty).Trim(), UiStrings.PaperSize80mm(), StringComparison.OrdinalIgnoreCase))
            {
                usedSavedSettings = true;
                return isSummaryVariant ? UiStrings.TemplateThermal80mmSummary() : UiStrings.TemplateThermal80mm();
            }
            return normalizedRequestedTemplateCode;
        }

        /// <summary>
        /// Six codes count as known: simple, standard A4, thermal 80mm and the three summary
        /// variants. The basic template is not among them because ResolveTemplateForSettings
        /// handles it on an earlier branch.
        /// </summary>
        internal static bool IsKnownTemplate(string templateCode)
        {
            var normalized = (templateCode ?? string.Empty).Trim();
            return string.Equals(normalized, UiStrings.TemplateInvoiceSimple(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, UiStrings.TemplateStandardA4(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, UiStrings.TemplateThermal80mm(), StringComparison.OrdinalIgnoreCase) ||
                   IsSimpleInvoiceSummaryTemplateCode(normalized);
        }

        /// <summary>
        /// A summary code is compact A4, summary A4 or thermal 80mm summary, compared after
        /// trimming and ignoring case.
        /// </summary>
        private static bool IsSimpleInvoiceSummaryTemplateCode(string templateCode)
        {
            var normalized = (templateCode ?? string.Empty).Trim();
            return string.Equals(normalized, UiStrings.TemplateCompactA4(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, UiStrings.TemplateSummaryA4(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, UiStrings.TemplateThermal80mmSummary(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Nothing is done without detail rows or without an item-id column, because filled values
        /// are matched to detail rows by item id.
        /// </summary>
        internal static void FillMissingFromDatabase(DataTable details, int invoiceID)
        {
            if (details == null || details.Rows.Count == 0 || !details.Columns.Contains(UiStrings.ItemIdField()))
                return;

            // جلب قيم الأصناف من قاعدة البيانات
            string[] columns =
            {
                UiStrings.PriceField(),
                UiStrings.DiscountField(),
                UiStrings.TotalField(),
                UiStrings.CostField(),
                UiStrings.NetField()
            };
            // Each of the five columns adds two select items, one from BuildColumnSelect and one
            // from BuildColumnExpression. The query therefore grows by ten items between the
            // prefix and the tail.
            var selectColsSql = UiStrings.DetailsRateSelectPrefix();
            foreach (string column in columns)
                selectColsSql = selectColsSql + UiStrings.Comma() + BuildColumnSelect(column) + UiStrings.Comma() + BuildColumnExpression(column);
            selectColsSql += UiStrings.DetailsRateSelectTail();

            var dtProd = new DataTable();
            using (var db = new DatabaseAccess())
                db.GetData(selectColsSql, new[] { new MySqlParameter(UiStrings.InvoiceIdParam(), invoiceID) }, dtProd);

            // Result rows are indexed by item id. If the query returns the same item twice, the
            // later row replaces the earlier one.
            var prodByID = new Dictionary<int, DataRow>();
            foreach (DataRow r in dtProd.Rows)
                prodByID[Convert.ToInt32(r[UiStrings.ItemIdField()], CultureInfo.InvariantCulture)] = r;

            foreach (DataRow row in details.Rows)
            {
                // Deleted rows and rows without an item id are skipped, as are rows whose item has
                // no match in the query result.
                if (row.RowState == DataRowState.Deleted || row[UiStrings.ItemIdField()] == DBNull.Value)
                    continue;

                int itemID = Convert.ToInt32(row[UiStrings.ItemIdField()], CultureInfo.InvariantCulture);
                if (!prodByID.TryGetValue(itemID, out DataRow prodRow))
                    continue;

                // Only result columns that the details table also has are copied. Read-only
                // columns are skipped, and so is any cell that already holds a value.
                foreach (DataColumn col in dtProd.Columns)
                {
                    if (col.ColumnName == UiStrings.ItemIdField())
                        continue;
                    if (!details.Columns.Contains(col.ColumnName))
                        continue;

                    var detailCol = details.Columns[col.ColumnName];
                    if (detailCol.ReadOnly)
                        continue;
                    if (row[detailCol] != DBNull.Value) // لا نغير أي قيمة موجودة أصلاً في التفصيلة
                        continue;

                    // The value is converted to the detail column's own type with the invariant
                    // culture. For example, a price of 12.5 from the query goes into a decimal
                    // column as 12.5m.
                    row[detailCol] = Convert.ChangeType(prodRow[col], detailCol.DataType, CultureInfo.InvariantCulture);
                }
            }
        }

        private static XtraReport BuildInvoiceReport(DataRow inv, DataTable details, string templateCode = null, bool useGeneratedBarcode = true)
        {
            // Header totals and currency data come from InvoiceTotals2 and feed both the detail
            // conversion and the totals printed in the context.
            var info = InvoiceTotals2.FromDataRow(inv);
            // A blank template code falls back to the configured Arabic template, so callers may
            // pass null.
            if (string.IsNullOrWhiteSpace(templateCode))
                templateCode = GetArabicTemplateCode();

            // The exchange rate is written onto the source details table before the copy is taken.
            // Expense totals are written onto the printable copy after it is built. The source
            // table is never converted itself.
            details.ExtendedProperties[UiStrings.ExchangeRateExtKey()] = info.ExchangeRate;
            // The second argument is true only for a foreign-currency invoice, which signals
            // BuildReportTable to work with document-currency values.
            var printableDetails = ReportHelpers.BuildReportTable(details.Copy(), !info.IsBaseCurrency, false);
            printableDetails.ExtendedProperties[UiStrings.ExpensesDetailTotalExtKey()] = info.ExpensesOnCustomerDocument;
            printableDetails.ExtendedProperties[UiStrings.ExpensesDetailTotalBaseExtKey()] = info.ExpensesBase;
            printableDetails.ExtendedProperties[UiStrings.ExpenseBearerIdKey()] = info.ExpensesBearerId;
            InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(printableDetails);
            string invoiceCode = ReportHelpers.GetRowText(inv, new[]
            {
                UiStrings.InvoiceCodeField(),
                UiStrings.InvoiceRefNumberField()
            });
            // Each header value is read from the first listed column that has text, with an
            // alternate column as fallback. Phone and address use PickFirstNonEmpty, so a missing
            // value becomes an empty string.
            string customer = ReportHelpers.TrimOrDefault(
                ReportHelpers.GetRowText(inv, new[] { UiStrings.CustomerNameField(), UiStrings.CustomerField(), UiStrings.CustNameField() }),
                ReportHelpers.GetRowText(inv, new[] { UiStrings.CustomerNameAltField() }));
            string customerPhone = PickFirstNonEmpty(
                ReportHelpers.GetRowText(inv, new[] { UiStrings.CustomerPhoneField(), UiStrings.PhoneField(), UiStrings.MobileField() }),
                ReportHelpers.GetRowText(inv, new[] { UiStrings.CustomerPhoneAltField() }));
            string customerAddress = PickFirstNonEmpty(
                ReportHelpers.GetRowText(inv, new[] { UiStrings.AddressField(), UiStrings.CustomerAddressField(), UiStrings.Address1Field() }),
                ReportHelpers.GetRowText(inv, new[] { UiStrings.CustomerAddressAltField() }));
            string invoiceTypeName = ReportHelpers.FormatRowInvoiceTypeName(inv, new[]
            {
                UiStrings.InvoiceTypeNameField(),
                UiStrings.InvoiceTypeField()
            });
            string payTypeName = ReportHelpers.FormatRowPayTypeName(inv, new[]
            {
                UiStrings.PayTypeNameField(),
                UiStrings.PayTypeIdField(),
                UiStrings.PayTypeAltField()
            });
            string invoiceNote = ReportHelpers.GetRowText(inv, new[]
            {
                UiStrings.InvNoteField(),
                UiStrings.StmtField(),
                UiStrings.NoteField()
            });
            long invoiceReference = ReportHelpers.GetRowLong(inv, new[]
            {
                UiStrings.InvRefField(),
                UiStrings.RefNumberField(),
                UiStrings.InvNumberField()
            });

            // The invoice date defaults to the current time when the header has no date column or
            // the date is null.
            DateTime invoiceDate = DateTime.Now;
            if (inv.Table.Columns.Contains(UiStrings.InvDateField()) &&
                inv[UiStrings.InvDateField()] != DBNull.Value)
            {
                invoiceDate = Convert.ToDateTime(inv[UiStrings.InvDateField()]);
            }

            // Header ids are read as decimals and cast to int. A cost center id of zero or less
            // gives an empty cost center name.
            int costCenterID = (int)ReportHelpers.GetRowDecimal(inv, new[]
            {
                UiStrings.CostCenterIdField(),
                UiStrings.CostCenterIdAltField()
            });

            // نستخدم اسم الموظف المسجّل على الفاتورة
            string invUserName = DaqiqInvoicePrintTemplateService.ResolveInvoiceCreatorName(
                (int?)(int)ReportHelpers.GetRowDecimal(inv, new[] { UiStrings.UserIdField() }), null);

            var ctx = new InvoicePrintContext
            {
                InvoiceID = (int)ReportHelpers.GetRowDecimal(inv, new[] { UiStrings.InvoiceIdField() }),
                InvoiceCode = invoiceCode ?? string.Empty,
                InvoiceReference = invoiceReference.ToString(CultureInfo.InvariantCulture),
                ReceiptNo = ReportHelpers.GetRowText(inv, new[] { UiStrings.ReceiptNoField() }),
                InvoiceDate = invoiceDate,
                CustomerName = customer ?? string.Empty,
                CustomerPhone = customerPhone ?? string.Empty,
                CustomerAddress = customerAddress ?? string.Empty,
                CashierName = invUserName,
                UserName = invUserName,
                CompanyName = AppSettings2.Default?.ComName ?? string.Empty,
                CompanyActivity = AppSettings2.Default?.ComActivity ?? string.Empty,
                CompanyAddress = AppSettings2.Default?.ComAddress ?? string.Empty,
                CompanyPhone = AppSettings2.Default?.ComPhone ?? string.Empty,
                CostCenterID = costCenterID,
                CostCenterName = GetCostCenterName(costCenterID),
                PayTypeName = !ReportHelpers.IsCardOrTransfer(invoiceTypeName, payTypeName)
                    ? payTypeName ?? string.Empty
                    : string.Empty,
                CurrencyName = info.DocumentCurrencyName ?? string.Empty,
                CurrencySymbol = info.DocumentCurrencySymbol ?? string.Empty,
                TotalBeforeDiscount = info.TotalDocument,
                InvoiceDiscount = info.DiscountDocument,
                TaxAmount = info.TaxDocument,
                WithholdingAmount = info.WithholdingDocument,
                WithholdingPercent = info.WithholdingPercent,
                ExpensesAmount = info.ExpensesOnCustomerDocument,
                ExtraAmount = info.AdditionsDocument,
                NetAmount = info.NetDocument,
                PaidAmount = info.PaidDocument,
                RemainingAmount = info.RemainingDocument,
                GrandTotal = info.NetDocument,
                AmountInWordsArabic = "",
                AmountInWordsEnglish = "",
                BarcodeValue = invoiceCode ?? string.Empty,
                ReportTemplateName = templateCode,
                InvoiceNote = invoiceNote ?? string.Empty,
                InvoiceTypeName = invoiceTypeName ?? string.Empty,
                InvoiceType = inv.Table.Columns.Contains(UiStrings.InvoiceTypeField()) &&
                              inv[UiStrings.InvoiceTypeField()] != DBNull.Value
                    ? (int)ReportHelpers.GetRowDecimal(inv, new[] { UiStrings.InvoiceTypeField() })
                    : -1,
                PayTypeId = inv.Table.Columns.Contains(UiStrings.PayTypeIdField()) &&
                              inv[UiStrings.PayTypeIdField()] != DBNull.Value
                    ? (int?)(int)ReportHelpers.GetRowDecimal(inv, new[] { UiStrings.PayTypeIdField() })
                    : (int?)null,
                SaleModeID = (int)ReportHelpers.GetRowDecimal(inv, new[] { UiStrings.SaleModeIdField() }),
                AppearanceOptions = DaqiqInvoicePrintAppearanceStore.Load()
            };

            // The tax column of the details is summed. Only a positive total adds a plan-discount
            // line to the context.
            decimal expensesNatureAmount = ReportHelpers.SumColumnValues(details, new[] { UiStrings.TaxField() });
            if (expensesNatureAmount > 0m)
            {
                // Foreign-currency invoices with a positive rate have the sum divided by the
                // exchange rate. For example, 150 at a rate of 3 gives 50. Base-currency invoices
                // and rates of zero or less keep the sum unchanged, which also avoids dividing by
                // zero.
                ctx.PlanDiscountTotal = info.IsBaseCurrency || info.ExchangeRate <= 0m
                    ? expensesNatureAmount
                    : expensesNatureAmount / info.ExchangeRate;
                ctx.PlanDiscountLabel = ResolveTaxCardLabel(details);
            }

            return DaqiqInvoicePrintTemplateService.CreateReport(printableDetails, ctx, templateCode, useGeneratedBarcode);
        }

        /// <summary>
        /// يرجع وصف البند من مجموعة الأصناف إذا كانت كل التفاصيل تنتمي لمجموعة واحدة،
        /// وإلا يرجع الوصف العام.
        /// </summary>
        private static string ResolveTaxCardLabel(DataTable details)
        {
            try
            {
                // Without a group-id column the default label is used.
                if (details == null || !details.Columns.Contains(UiStrings.ItemGroupIdField()))
                    return UiStrings.PlanDiscountDefaultLabel();

                // Null and non-positive group ids are ignored. The label is group-specific only if
                // all remaining rows share one id. For example, ids 3, 3 and 0 resolve to group 3,
                // while 3 and 5 fall back to the default label.
                int groupId = 0;
                foreach (DataRow row in details.Rows)
                {
                    if (row.RowState == DataRowState.Deleted || row[UiStrings.ItemGroupIdField()] == DBNull.Value)
                        continue;

                    int value = Convert.ToInt32(row[UiStrings.ItemGroupIdField()]);
                    if (value <= 0)
                        continue;

                    if (groupId == 0)
                        groupId = value;
                    else if (groupId != value)
                        return UiStrings.PlanDiscountDefaultLabel();
                }

                // If no row had a positive group id, the default label is returned without a
                // database query.
                if (groupId <= 0)
                    return UiStrings.PlanDiscountDefaultLabel();

                object groupName = new DatabaseAccess().ExecuteScalar(UiStrings.ItemGroupNameSql(), new[] { new MySqlParameter(UiStrings.IdParam(), MySqlDbType.Int32) { Value = groupId } });
                // A null, DBNull or blank group name gives the default label. Otherwise the
                // trimmed name is wrapped in the label prefix and suffix.
                return groupName == null || groupName == DBNull.Value || string.IsNullOrWhiteSpace(Convert.ToString(groupName))
                    ? UiStrings.PlanDiscountDefaultLabel()
                    : UiStrings.PlanDiscountLabelPrefix() + Convert.ToString(groupName).Trim() + UiStrings.PlanDiscountLabelSuffix();
            }
            catch (MySqlException mex) when (DaqiqConnectionSupervisor.IsConnectionFailure(mex)) { return UiStrings.PlanDiscountDefaultLabel(); }
            catch (FormatException) { return UiStrings.PlanDiscountDefaultLabel(); }
            catch (InvalidCastException) { return UiStrings.PlanDiscountDefaultLabel(); }
        }

        private static string GetArabicTemplateCode()
        {
            // The template setting is used when it is non-blank, trimmed; otherwise the simple
            // template is used. The result then goes through the same normalization and restaurant
            // mapping as ResolveInvoiceTemplate.
            string templateCode = DaqiqPrintCenterService.GetEffectiveArabicInvoiceTemplateCode(
                !string.IsNullOrWhiteSpace(AppSettings2.Default?.InvoicePrintTemplate)
                    ? AppSettings2.Default.InvoicePrintTemplate.Trim()
                    : UiStrings.TemplateInvoiceSimple());
            templateCode = NormalizeInvoicePdfTemplateCode(
                DaqiqPrintCenterService.NormalizeAnyInvoiceTemplateCode(templateCode, UiStrings.TemplateInvoiceSimple()));
            return DaqiqPrintCenterService.IsRestaurantTemplateCode(templateCode)
                ? UiStrings.TemplateRestaurantTicket()
                : templateCode;
        }

        /// <summary>
        /// Maps the five legacy codes to current templates. Any other code is returned trimmed but
        /// otherwise unchanged, so null becomes an empty string.
        /// </summary>
        private static string NormalizeInvoicePdfTemplateCode(string templateCode)
        {
            string normalized = (templateCode ?? string.Empty).Trim();
            if (string.Equals(normalized, UiStrings.TemplateLegacyA4(), StringComparison.OrdinalIgnoreCase))
                return UiStrings.TemplateInvoiceSimple();

            if (string.Equals(normalized, UiStrings.TemplateLotusA5(), StringComparison.OrdinalIgnoreCase))
                return UiStrings.TemplateStandardA4();

            if (string.Equals(normalized, UiStrings.PaperSize80mm(), StringComparison.OrdinalIgnoreCase))
                return UiStrings.TemplateThermal80mm();

            if (string.Equals(normalized, UiStrings.TemplateRestaurantCheckLegacy(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, UiStrings.TemplateRestaurantCheckLegacyAlt(), StringComparison.OrdinalIgnoreCase))
                return UiStrings.TemplateRestaurantTicket();

            return normalized;
        }

        /// <summary>
        /// Matches exactly the five codes that NormalizeInvoicePdfTemplateCode rewrites, compared
        /// after trimming and ignoring case.
        /// </summary>
        private static bool IsRestaurantPreviewTemplateCode(string templateCode)
        {
            string normalized = (templateCode ?? string.Empty).Trim();
            return string.Equals(normalized, UiStrings.TemplateLegacyA4(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, UiStrings.TemplateLotusA5(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, UiStrings.PaperSize80mm(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, UiStrings.TemplateRestaurantCheckLegacy(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, UiStrings.TemplateRestaurantCheckLegacyAlt(), StringComparison.OrdinalIgnoreCase);
        }

        private static string GetCostCenterName(int costCenterID)
        {
            // Non-positive ids skip the query. A null or DBNull result and connection failures all
            // give an empty name, while other database errors propagate.
            if (costCenterID <= 0)
                return string.Empty;

            try
            {
                object costCenterNameResult = new DatabaseAccess().ExecuteScalar(UiStrings.CostCenterNameSql(), new[] { new MySqlParameter(UiStrings.IdParam(), MySqlDbType.Int32) { Value = costCenterID } });
                return costCenterNameResult == null || costCenterNameResult == DBNull.Value
                    ? string.Empty
                    : Convert.ToString(costCenterNameResult);
            }
            catch (MySqlException mex) when (DaqiqConnectionSupervisor.IsConnectionFailure(mex)) { return string.Empty; }
        }

        /// <summary>
        /// A whitespace-only primary value counts as empty. The fallback is returned as is, or as
        /// an empty string when it is null.
        /// </summary>
        private static string PickFirstNonEmpty(string primary, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(primary))
                return primary;
            return fallback ?? string.Empty;
        }

        /// <summary>
        /// Builds one select fragment by placing the column name four times between five fixed
        /// string parts. FillMissingFromDatabase pairs it with BuildColumnExpression for each
        /// column.
        /// </summary>
        internal static string BuildColumnSelect(string column)
        {
            return UiStrings.ColumnSelectPrefix() + column + UiStrings.ColumnSelectPart2() + column +
                   UiStrings.ColumnSelectPart3() + column + UiStrings.ColumnSelectPart4() + column +
                   UiStrings.ColumnSelectSuffix();
        }

        /// <summary>
        /// Builds the second fragment by placing the column name three times between four fixed
        /// string parts, starting with the same prefix as BuildColumnSelect.
        /// </summary>
        internal static string BuildColumnExpression(string column)
        {
            return UiStrings.ColumnSelectPrefix() + column + UiStrings.ColumnExpressionPart2() + column +
                   UiStrings.ColumnExpressionPart3() + column + UiStrings.ColumnExpressionSuffix();
        }
    }
}
