/*
 * Builds the XtraReport for an invoice. CreateReport fills in missing appearance options and
 * resolves the requested template through NormalizeTemplate and, optionally, a kind-based choice.
 * It copies the barcode settings into the context and adds a plan-discount line to the invoice
 * note. BuildReport then picks and binds the report class, and the terms and identity steps run on
 * the result. Helpers set the report's export display name and resolve a creator's name from the
 * user table, keeping found names in a process-wide cache that MelroliaDatabaseContext can clear.
 */
global using DaqiqInvoicePrintTemplateService = RalveDor.Classes.MelroliaInvoicePrintTemplateService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using App;
using RalveDor.AppReborts.Foater;
using RalveDor.AppReports.Report;
using RalveDor.AppSettings;
using RalveDor.Models;
using DevExpress.XtraReports.UI;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    public static class MelroliaInvoicePrintTemplateService
    {
        /// <summary>
        /// NormalizeTemplate accepts a name only if it appears here, compared case-insensitively.
        /// Both the InvoicePrintContext codes and the appearance-option template codes are listed,
        /// because BuildReport handles both forms.
        /// </summary>
        private static readonly HashSet<string> AllowedTemplates = new(StringComparer.OrdinalIgnoreCase)
        {
            InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_A,
            InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B,
            InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_C,
            InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B_Barcode,
            InvoicePrintContext.ORDER_FATORA_80MM_OfficialEnglish,
            InvoicePrintContext.ORDER_FATORA_80MM_OfficialTurkish,
            InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_Barcode,
            InvoicePrintContext.ORDER_FATORA_80MM_OfficialEnglish_Barcode,
            InvoicePrintContext.ORDER_FATORA_80MM_OfficialTurkish_Barcode,
            InvoicePrintContext.ORDER_FATORA_A4_Ganeral,
            InvoicePrintContext.ORDER_FATORA_A4_Official,
            InvoicePrintContext.ORDER_FATORA_A5_Ganeral,
            InvoicePrintContext.ORDER_FATORA_A4_GaneralEnglish,
            InvoicePrintContext.ORDER_FATORA_OfficialA4Arabic,
            InvoicePrintContext.ORDER_FATORA_OfficialA4English,
            InvoicePrintContext.ORDER_FATORA_A4_Modern_Theme,
            InvoicePrintContext.ORDER_FATORA_Tiles_A4,
            InvoicePrintContext.ORDER_FATORA_OfficialA4Turkish,
            MelroliaInvoicePrintAppearanceOptions.Template80mmTr,
            MelroliaInvoicePrintAppearanceOptions.Template80mmEn,
            MelroliaInvoicePrintAppearanceOptions.Template80mmAr,
            MelroliaInvoicePrintAppearanceOptions.TemplateA4Tr,
            MelroliaInvoicePrintAppearanceOptions.TemplateA4En,
            MelroliaInvoicePrintAppearanceOptions.TemplateA4Ar,
            MelroliaInvoicePrintAppearanceOptions.TemplateA5En,
            InvoicePrintContext.ORDER_INVOICE_PREPARE_A4
        };

        /// <summary>
        /// Declared before CreatorNames so the lock object already exists when the static
        /// initializer registers the clear callback that locks on it.
        /// </summary>
        private static readonly object CreatorNamesGate = new();
        private static readonly Dictionary<int, string> CreatorNames = CreatorCacheRegister();

        /// <summary>
        /// This registers a clear-callback for the cache with MelroliaDatabaseContext. The lambda
        /// only runs later, after CreatorNames has been assigned.
        /// </summary>
        private static Dictionary<int, string> CreatorCacheRegister()
        {
            MelroliaDatabaseContext.Register("InvoicePrintTemplateService.CreatorNames",
                () => { lock (CreatorNamesGate) { CreatorNames.Clear(); } });
            return new Dictionary<int, string>();
        }

        /// <summary>
        /// The set itself is returned, typed as a read-only collection.
        /// </summary>
        public static IReadOnlyCollection<string> GetAllowedTemplates() => AllowedTemplates;

        /// <summary>
        /// The name is trimmed before lookup; null or blank is never allowed.
        /// </summary>
        public static bool IsAllowedTemplate(string templateName)
            => !string.IsNullOrWhiteSpace(templateName) && AllowedTemplates.Contains(templateName.Trim());

        /// <summary>
        /// قالب 80mm من الإعدادات: English_80mm أو Turkish_80mm.
        /// </summary>
        public static string ResolveForeign80TemplateCode()
        {
            // Options are loaded on every call, which may include a settings-table read.
            MelroliaInvoicePrintAppearanceOptions opt = MelroliaInvoicePrintAppearanceStore.Load();
            // Turkish is chosen only on an exact case-insensitive match with the Turkish constant;
            // any other value, including null, gives the English template.
            return string.Equals(opt.ForeignLanguage, MelroliaInvoicePrintAppearanceOptions.ForeignLanguageTurkish,
                StringComparison.OrdinalIgnoreCase)
                ? opt.Turkish80Template
                : opt.English80Template;
        }

        public static XtraReport CreateReport(DataTable details, InvoicePrintContext context, string requestedTemplate = null)
            => CreateReport(details, context, requestedTemplate, applyKindTemplateChoice: true);

        /// <param name="applyKindTemplateChoice">
        /// true: يُطبَّق اختيار القالب حسب نوع الفاتورة.
        /// false: يُحترم القالب المطلوب دون تحويل حسب النوع.
        /// </param>
        public static XtraReport CreateReport(DataTable details, InvoicePrintContext context, string requestedTemplate, bool applyKindTemplateChoice)
        {
            // A null context is replaced by an empty one. Options already on the context are kept,
            // so a caller can print with options other than the stored ones.
            context ??= new InvoicePrintContext();
            context.AppearanceOptions ??= MelroliaInvoicePrintAppearanceStore.Load();

            MelroliaInvoicePrintAppearanceOptions opt = context.AppearanceOptions;
            // The configured Arabic 80mm template is the fallback when the requested name is blank
            // or not allowed.
            string templateName = NormalizeTemplate(requestedTemplate, opt.Arabic80Template);
            if (applyKindTemplateChoice)
            {
                // The kind-adjusted name is not passed through NormalizeTemplate again; any name
                // BuildReport does not match gets the A4 general report.
                templateName = FatoraReportA4ModernTheme.ApplyKindTemplateChoice(
                    templateName, FatoraReportA4ModernTheme.ResolveKind(context));
            }

            // These context fields are written before the context is passed to BuildReport.
            context.ReportTemplateName = templateName;
            context.BarcodeMode = opt.BarcodeMode;
            context.BarcodeSource = opt.BarcodeSource;
            // A barcode value supplied by the caller is kept; only a blank one is resolved here.
            if (string.IsNullOrWhiteSpace(context.BarcodeValue))
            {
                context.BarcodeValue = context.ResolveBarcodeValue();
            }
            // Runs before BuildReport so the context's note already carries the plan-discount line
            // when the report is bound.
            EnsurePlanDiscountLineFromRows(details, context);

            XtraReport report = BuildReport(templateName, details, context);
            MelroliaInvoiceTermsAppender.Apply(report, context);
            // The preparation report is the only one that skips the identity step; the terms step
            // runs for every template.
            if (!string.Equals(templateName, InvoicePrintContext.ORDER_INVOICE_PREPARE_A4, StringComparison.OrdinalIgnoreCase))
            {
                MelroliaInvoicePrintIdentityService.Apply(report, context);
            }

            return report;
        }

        /// <summary>
        /// A C# string switch matches exactly and is case-sensitive, so a name that passed the
        /// case-insensitive allowed check with different casing lands in the default branch. Each
        /// case pairs an InvoicePrintContext code with its appearance-option alias where one
        /// exists. Some reports bind themselves through BindData, and the rest go through
        /// MelroliaInvoiceLegacyReportBinder.
        /// </summary>
        private static XtraReport BuildReport(string templateName, DataTable details, InvoicePrintContext context)
        {
            switch (templateName)
            {
                case InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_A:
                case MelroliaInvoicePrintAppearanceOptions.Template80mmAr:
                {
                    RpInvoice80mmAr r = new();
                    r.BindData(details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case InvoicePrintContext.ORDER_FATORA_80MM_OfficialEnglish:
                case MelroliaInvoicePrintAppearanceOptions.Template80mmEn:
                {
                    RpInvoice80mmEn r = new();
                    r.BindData(details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case InvoicePrintContext.ORDER_FATORA_80MM_OfficialTurkish:
                case MelroliaInvoicePrintAppearanceOptions.Template80mmTr:
                {
                    RpInvoice80mmTr r = new();
                    r.BindData(details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B:
                {
                    FatoraReport80mm r = new();
                    MelroliaInvoiceLegacyReportBinder.Bind(r, details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B_Barcode:
                {
                    FatoraReport80mmBar r = new();
                    MelroliaInvoiceLegacyReportBinder.Bind(r, details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_C:
                {
                    FatoraReportA4Modern r = new();
                    r.BindData(details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case InvoicePrintContext.ORDER_FATORA_Tiles_A4:
                {
                    FatoraReportA4Tiles r = new();
                    r.BindData(details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case InvoicePrintContext.ORDER_FATORA_A4_Official:
                {
                    FatoraReportA4Official r = new();
                    MelroliaInvoiceLegacyReportBinder.Bind(r, details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case InvoicePrintContext.ORDER_FATORA_A5_Ganeral:
                {
                    FatoraReportA5Ganeral r = new();
                    MelroliaInvoiceLegacyReportBinder.Bind(r, details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case InvoicePrintContext.ORDER_FATORA_A4_GaneralEnglish:
                {
                    FatoraReportA4GaneralEnglish r = new();
                    MelroliaInvoiceLegacyReportBinder.Bind(r, details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case MelroliaInvoicePrintAppearanceOptions.TemplateA4En:
                {
                    FatoraReportA4OfficialEnglish r = new();
                    MelroliaInvoiceLegacyReportBinder.Bind(r, details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case MelroliaInvoicePrintAppearanceOptions.TemplateA5En:
                {
                    FatoraReportA5GaneralEnglish r = new();
                    MelroliaInvoiceLegacyReportBinder.Bind(r, details, context);
                    return ApplyExportDisplayName(r, context);
                }
                case InvoicePrintContext.ORDER_INVOICE_PREPARE_A4:
                {
                    // This report takes separate values instead of the context and gets no export
                    // display name. The company name comes from app settings when present there,
                    // and an unset date (DateTime.MinValue) prints as the current time.
                    PrepOrderReportA4 r = new();
                    r.BindData(details,
                        AppSettings2.Default?.ComName ?? context.CompanyName,
                        context.InvoiceCode,
                        context.InvoiceDate == DateTime.MinValue ? DateTime.Now : context.InvoiceDate,
                        context.CustomerName,
                        context.StoreName);
                    return r;
                }
                case InvoicePrintContext.ORDER_FATORA_A4_Ganeral:
                default:
                {
                    FatoraReportA4Ganeral r = new();
                    MelroliaInvoiceLegacyReportBinder.Bind(r, details, context);
                    return ApplyExportDisplayName(r, context);
                }
            }
        }

        private static void EnsurePlanDiscountLineFromRows(DataTable details, InvoicePrintContext c)
        {
            // Does nothing unless the details table has the plan-discount column.
            if (c == null || details == null || !details.Columns.Contains(OrdersGValu.TBL_Order_DETAILS_Column_BuyDisPlan))
            {
                return;
            }

            // A positive total already on the context is trusted; the rows are summed only when it
            // is zero or negative.
            if (c.PlanDiscountTotal <= 0)
            {
                decimal sum = 0;
                foreach (DataRow dr in details.Rows)
                {
                    // Deleted and detached rows are skipped here because their values are not read
                    // as current rows.
                    if (dr.RowState == DataRowState.Deleted || dr.RowState == DataRowState.Detached)
                    {
                        continue;
                    }

                    decimal lineDiscount = ReportHelpers.ConvertToDecimalOrZero(dr[OrdersGValu.TBL_Order_DETAILS_Column_BuyDisPlan]);
                    if (lineDiscount == 0m)
                    {
                        continue;
                    }

                    decimal discountAmt = lineDiscount;
                    if (details.Columns.Contains(OrdersGValu.TBL_Order_DETAILS_Column_BuyDisPercent))
                    {
                        decimal discPct = ReportHelpers.ConvertToDecimalOrZero(dr[OrdersGValu.TBL_Order_DETAILS_Column_BuyDisPercent]);
                        int mainG = details.Columns.Contains(OrdersGValu.TBL_Order_DETAILS_Column_MainG)
                            ? (int)ReportHelpers.ConvertToDecimalOrZero(dr[OrdersGValu.TBL_Order_DETAILS_Column_MainG])
                            : 0;
                        int minG = details.Columns.Contains(OrdersGValu.TBL_Order_DETAILS_Column_MinG)
                            ? (int)ReportHelpers.ConvertToDecimalOrZero(dr[OrdersGValu.TBL_Order_DETAILS_Column_MinG])
                            : 0;
                        // The amount is divided by the percent column only when all three values
                        // are positive and the two group values differ. For example, discount 10,
                        // percent 2, groups 3 and 1 gives 5; otherwise the raw amount is summed,
                        // so rows of 5 and 3 give 8.
                        if (discPct > 0 && mainG > 0 && minG > 0 && mainG != minG)
                        {
                            discountAmt = lineDiscount / discPct;
                        }
                    }

                    sum += discountAmt;
                }

                c.PlanDiscountTotal = sum;
            }

            // No line is added when the total stays zero or negative.
            if (c.PlanDiscountTotal <= 0)
            {
                return;
            }

            // A label already set on the context is kept. Otherwise the plan names in the rows
            // decide which label is used.
            if (string.IsNullOrWhiteSpace(c.PlanDiscountLabel))
            {
                string plan = null;
                bool multipleNonEmpty = false;
                if (details.Columns.Contains(OrdersGValu.TBL_Order_DETAILS_Column_DisPlanName))
                {
                    foreach (DataRow dr in details.Rows)
                    {
                        if (dr.RowState == DataRowState.Deleted || dr.RowState == DataRowState.Detached)
                        {
                            continue;
                        }

                        string name = Convert.ToString(dr[OrdersGValu.TBL_Order_DETAILS_Column_DisPlanName] ?? string.Empty).Trim();
                        if (name.Length == 0)
                        {
                            continue;
                        }

                        if (plan == null)
                        {
                            plan = name;
                        }
                        else if (!string.Equals(plan, name, StringComparison.Ordinal))
                        {
                            // Names are trimmed and compared ordinally; empty names are skipped. A
                            // second distinct name stops the scan, so "A","A","" gives the label
                            // for "A", but "A","B" gives the generic label.
                            multipleNonEmpty = true;
                            break;
                        }
                    }
                }

                c.PlanDiscountLabel = !multipleNonEmpty && !string.IsNullOrWhiteSpace(plan)
                    ? MelroliaOrderPrintText.ReportPlanDiscountLabel(plan)
                    : MelroliaOrderPrintText.ReportPlanDiscount();
            }

            string planLine = c.PlanDiscountLabel + MelroliaOrderPrintText.InvoiceNoteKindSeparator() +
                              ReportHelpers.FormatAmountWithNote(c.PlanDiscountTotal, c.CurrencyName) + MelroliaOrderPrintText.ReportPlanDiscountSuffix();
            // Returns early if the exact line is already in the note, so repeated calls with the
            // same context add it only once.
            if ((c.InvoiceNote ?? string.Empty).IndexOf(planLine, StringComparison.Ordinal) >= 0)
            {
                return;
            }

            // The line is appended on a new line after any trailing whitespace in the note is
            // trimmed.
            c.InvoiceNote = string.IsNullOrWhiteSpace(c.InvoiceNote) ? planLine : (c.InvoiceNote.TrimEnd() + Environment.NewLine + planLine);
        }

        /// <summary>
        /// يضبط DisplayName على التقرير الناتج من بيانات الفاتورة.
        /// الصيغة: «نوع الفاتورة + طريقة الدفع → الكود + الاسم → التاريخ».
        /// </summary>
        public static XtraReport ApplyExportDisplayName(XtraReport report, InvoicePrintContext c)
        {
            // A null context leaves the report unchanged, and an unset invoice date is passed on
            // as null.
            if (report == null || c == null)
            {
                return report;
            }

            return ApplyExportDisplayName(report,
                c.InvoiceTypeName,
                c.PayTypeName,
                c.InvoiceCode,
                c.CustomerName,
                c.InvoiceDate == DateTime.MinValue ? null : c.InvoiceDate);
        }

        /// <summary>
        /// نفس تنسيق الاسم بمعطيات منفصلة.
        /// </summary>
        public static XtraReport ApplyExportDisplayName(XtraReport report, string invoiceTypeName, string payTypeName,
            string invoiceCode, string partyName, DateTime? invoiceDate)
        {
            if (report == null)
            {
                return report;
            }

            // The display type is the payment classification when there is one, then the invoice
            // type name, then a generic receipt name.
            string paymentKind = ReportHelpers.ClassifyPaymentKind(invoiceTypeName, payTypeName);
            string type = !string.IsNullOrWhiteSpace(paymentKind) ? paymentKind : invoiceTypeName;

            if (string.IsNullOrWhiteSpace(type))
            {
                type = MelroliaOrderPrintText.InvoiceReceiptTypeName();
            }

            // The payment type is left out of the first line when it is card or transfer, and
            // otherwise follows the type after the separator.
            string pay = ReportHelpers.IsCardOrTransfer(type, payTypeName) ? string.Empty : (payTypeName ?? string.Empty).Trim();
            string line1 = type.Trim() + (pay.Length > 0 ? MelroliaOrderPrintText.InvoiceNoteKindSeparator() + pay : string.Empty);
            string code = (invoiceCode ?? string.Empty).Trim();
            string name = (partyName ?? string.Empty).Trim();
            // Code and party name are joined by the separator only when both are present; with
            // code "INV-7" and no name the line is just "INV-7".
            string line2 = code.Length > 0 && name.Length > 0 ? code + MelroliaOrderPrintText.InvoiceNoteKindSeparator() + name : code + name;
            report.DisplayName = MelroliaReportDisplayNames.Build(line1, line2, invoiceDate);
            return report;
        }

        public static string ResolveInvoiceCreatorName(int? userId, string fallbackName = null)
        {
            // A null or non-positive id returns the trimmed fallback, or an empty string; the
            // fallback is not used for positive ids.
            int resolvedUserId = userId.GetValueOrDefault();
            if (resolvedUserId <= 0)
            {
                return (fallbackName ?? string.Empty).Trim();
            }

            // The logged-in user's name comes from settings without a query.
            string currentUserName = AppSettings2.Default?.CurrentUserID == resolvedUserId
                ? AppSettings2.Default?.CurrUserFullName
                : null;
            if (!string.IsNullOrWhiteSpace(currentUserName))
            {
                return currentUserName.Trim();
            }

            // The lock covers only the cache lookup and store, not the query, so two threads may
            // both query the same id; both then store the same result.
            lock (CreatorNamesGate)
            {
                if (CreatorNames.TryGetValue(resolvedUserId, out string cachedName))
                {
                    return cachedName;
                }
            }

            try
            {
                object value;
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    value = db.ExecuteScalar(
                        @"SELECT UserFullName
                            FROM sysusers
                           WHERE UserID = @UserID
                             AND COALESCE(IsDeleted,0)=0
                           LIMIT 1;",
                        new MySqlParameter("@UserID", resolvedUserId));
                }

                // A missing or deleted user yields an empty string, which is cached like a real
                // name, so later calls for that id skip the query.
                string resolvedName = value == null || value == DBNull.Value
                    ? string.Empty
                    : Convert.ToString(value).Trim();
                lock (CreatorNamesGate)
                {
                    CreatorNames[resolvedUserId] = resolvedName;
                }

                return resolvedName;
            }
            catch (MySqlException mysqlEx) when (MelroliaConnectionSupervisor.IsConnectionFailure(mysqlEx))
            {
                // A connection failure returns an empty string without caching it, so a later call
                // tries again; other exceptions propagate.
                return string.Empty;
            }
        }

        public static string NormalizeTemplate(string templateName, string fallback)
        {
            // A blank name falls back to the fallback; a null result becomes an empty string,
            // which is not allowed and so goes to the fallback checks below.
            string candidate = (string.IsNullOrWhiteSpace(templateName) ? fallback : templateName.Trim()) ?? string.Empty;
            // Known alias names are mapped to the names BuildReport uses before the allowed check.
            // The branches that map a name to itself only replace the caller's casing with the
            // constant's.
            if (candidate.Equals(InvoicePrintContext.ORDER_FATORA_OfficialA4Arabic, StringComparison.OrdinalIgnoreCase))
            {
                candidate = InvoicePrintContext.ORDER_FATORA_A4_Ganeral;
            }
            else if (candidate.Equals(InvoicePrintContext.ORDER_FATORA_OfficialA4Turkish, StringComparison.OrdinalIgnoreCase)
                     || candidate.Equals(InvoicePrintContext.ORDER_FATORA_OfficialA5Arabic, StringComparison.OrdinalIgnoreCase))
            {
                candidate = InvoicePrintContext.ORDER_FATORA_A4_Official;
            }
            else if (candidate.Equals(InvoicePrintContext.ORDER_FATORA_OfficialA4English, StringComparison.OrdinalIgnoreCase))
            {
                candidate = InvoicePrintContext.ORDER_FATORA_A5_Ganeral;
            }
            else if (candidate.Equals(InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B, StringComparison.OrdinalIgnoreCase))
            {
                candidate = InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B;
            }
            else if (candidate.Equals(InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B_Barcode, StringComparison.OrdinalIgnoreCase))
            {
                candidate = InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B_Barcode;
            }
            else if (candidate.Equals(MelroliaInvoicePrintAppearanceOptions.Template80mmAr, StringComparison.OrdinalIgnoreCase))
            {
                candidate = InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_A;
            }
            else if (candidate.Equals(MelroliaInvoicePrintAppearanceOptions.Template80mmEn, StringComparison.OrdinalIgnoreCase))
            {
                candidate = InvoicePrintContext.ORDER_FATORA_80MM_OfficialEnglish;
            }
            else if (candidate.Equals(MelroliaInvoicePrintAppearanceOptions.Template80mmTr, StringComparison.OrdinalIgnoreCase))
            {
                candidate = InvoicePrintContext.ORDER_FATORA_80MM_OfficialTurkish;
            }

            if (IsAllowedTemplate(candidate))
            {
                return candidate;
            }

            // The fallback gets the same alias mapping and allowed check as the requested name.
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                string fb = fallback.Trim();
                if (fb.Equals(InvoicePrintContext.ORDER_FATORA_OfficialA4Arabic, StringComparison.OrdinalIgnoreCase))
                {
                    fb = InvoicePrintContext.ORDER_FATORA_A4_Ganeral;
                }
                else if (fb.Equals(InvoicePrintContext.ORDER_FATORA_OfficialA4Turkish, StringComparison.OrdinalIgnoreCase)
                         || fb.Equals(InvoicePrintContext.ORDER_FATORA_OfficialA5Arabic, StringComparison.OrdinalIgnoreCase))
                {
                    fb = InvoicePrintContext.ORDER_FATORA_A4_Official;
                }
                else if (fb.Equals(InvoicePrintContext.ORDER_FATORA_OfficialA4English, StringComparison.OrdinalIgnoreCase))
                {
                    fb = InvoicePrintContext.ORDER_FATORA_A5_Ganeral;
                }
                else if (fb.Equals(InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B, StringComparison.OrdinalIgnoreCase))
                {
                    fb = InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B;
                }
                else if (fb.Equals(InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B_Barcode, StringComparison.OrdinalIgnoreCase))
                {
                    fb = InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_B_Barcode;
                }
                else if (fb.Equals(MelroliaInvoicePrintAppearanceOptions.Template80mmAr, StringComparison.OrdinalIgnoreCase))
                {
                    fb = InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_A;
                }
                else if (fb.Equals(MelroliaInvoicePrintAppearanceOptions.Template80mmEn, StringComparison.OrdinalIgnoreCase))
                {
                    fb = InvoicePrintContext.ORDER_FATORA_80MM_OfficialEnglish;
                }
                else if (fb.Equals(MelroliaInvoicePrintAppearanceOptions.Template80mmTr, StringComparison.OrdinalIgnoreCase))
                {
                    fb = InvoicePrintContext.ORDER_FATORA_80MM_OfficialTurkish;
                }

                if (IsAllowedTemplate(fb))
                {
                    return fb;
                }
            }

            // The last resort when neither the requested name nor the fallback resolves to an
            // allowed template.
            return InvoicePrintContext.ORDER_FATORA_80MM_OfficialArabic_A;
        }

        public static string ResolveBarcodeValue(InvoicePrintContext c, MelroliaInvoicePrintAppearanceOptions opt)
        {
            // Null arguments are replaced by an empty context and default options instead of
            // failing.
            if (c == null) c = new InvoicePrintContext();
            if (opt == null) opt = MelroliaInvoicePrintAppearanceOptions.Defaults();
            string src = opt.BarcodeSource ?? string.Empty;
            if (src.Equals(MelroliaInvoicePrintAppearanceOptions.BarcodeSourceInvoiceId, StringComparison.OrdinalIgnoreCase))
            {
                return c.InvoiceID.ToString();
            }

            if (src.Equals(MelroliaInvoicePrintAppearanceOptions.BarcodeSourceInvoiceReference, StringComparison.OrdinalIgnoreCase))
            {
                return c.InvoiceReference ?? string.Empty;
            }

            // Any other source, including an empty one, uses the invoice code, or the invoice ID
            // when the code is blank.
            return string.IsNullOrWhiteSpace(c.InvoiceCode) ? c.InvoiceID.ToString() : c.InvoiceCode;
        }
    }
}
