/*
 * Converts raw audit-trail codes into Arabic display text for the columns of a process-log grid:
 * operation, document, data category and result. Each public method first turns null into an empty
 * string and trims it, returns empty for blank input, and then looks the code up in static
 * case-insensitive tables. When nothing matches, most methods return a fixed Arabic fallback
 * phrase, but TranslateSeverity returns empty. The action and entity translators pass through any
 * text that already holds Arabic-script characters, using ContainsArabicText.
 * ExtractDocumentNumber builds the document cell from three inputs: the entity code, regex scans
 * of the free-text description, and the record id. The tables are static readonly fields that no
 * method here modifies, so the calls share no changing state and may run in any order.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RalveDor.Classes;

namespace App
{
    /// <summary>
    /// Dictionaries used by the Process Logs (سجل العمليات) presenter to convert raw audit
    /// trail codes (actions such as <c>Creation</c>, entity kinds such as
    /// <c>purchase_invoice</c>, category codes such as <c>ledger_transaction</c>, severities
    /// such as <c>Normal</c>) into clear, auditor-friendly Arabic correspondence.
    /// </summary>
    internal static class LabelTranslator
    {
        // ---- Operation column (اسم العملية) -----------------------------------
        // English and Turkish actions; Arabic values pass through untouched.
        private static readonly Dictionary<string, string> Operations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // English (standard audit trail naming)
            { "Creation", "\u0627\u0646\u0634\u0627\u0621 \u0627\u0644\u0639\u0645\u0644\u064A\u0629" },
            { "Update", "\u062A\u0639\u062F\u064A\u0644 \u0627\u0644\u0639\u0645\u0644\u064A\u0629" },
            { "Removal", "\u062D\u0630\u0641 \u0627\u0644\u0639\u0645\u0644\u064A\u0629" },
            { "Post", "\u062A\u0631\u062D\u064A\u0644 \u0627\u0644\u0639\u0645\u0644\u064A\u0629" },
            { "Unpost", "\u0625\u0644\u063A\u0627\u0621 \u062A\u0631\u062D\u064A\u0644 \u0627\u0644\u0639\u0645\u0644\u064A\u0629" },
            { "Void", "\u0625\u0644\u063A\u0627\u0621 \u0627\u0644\u0639\u0645\u0644\u064A\u0629" },
            { "Unvoid", "\u0625\u0639\u0627\u062F\u0629 \u062A\u0641\u0639\u064A\u0644 \u0627\u0644\u0639\u0645\u0644\u064A\u0629" },
            { "Complete", "\u0625\u0646\u0647\u0627\u0621 \u0627\u0644\u0639\u0645\u0644\u064A\u0629" },
            { "Approve", "\u0627\u0639\u062A\u0645\u0627\u062F \u0627\u0644\u0639\u0645\u0644\u064A\u0629" },
            { "Override", "\u062A\u062C\u0627\u0648\u0632 \u0627\u0644\u062A\u0631\u062D\u064A\u0644 \u0627\u0644\u0639\u0627\u062F\u064A" },
            { "PasswordChange", "\u062A\u063A\u064A\u064A\u0631 \u0643\u0644\u0645\u0629 \u0627\u0644\u0645\u0631\u0648\u0631" },
            { "ModuleAccessRemoval", "\u062D\u0630\u0641 \u0635\u0644\u0627\u062D\u064A\u0629 \u0637\u0631\u0641\u064A\u0629 \u0639\u0645\u0644\u064A\u0629" },
            { "Login", "\u062A\u0633\u062C\u064A\u0644 \u062F\u062E\u0648\u0644" },
            { "Logout", "\u062A\u0633\u062A\u062C\u064A\u0644 \u062E\u0631\u0648\u062C" },
            { "Edit", "\u062A\u0639\u062F\u064A\u0644 \u0639\u0645\u0644\u064A\u0629" },
            { "Delete", "\u062D\u0630\u0641 \u0639\u0645\u0644\u064A\u0629" },
            { "FailedLogin", "\u0645\u062D\u0627\u0648\u0644\u0629 \u062F\u062E\u0648\u0644 \u0641\u0627\u0634\u0644\u0629" },
            { "CreditLimitOverride", "\u062A\u062C\u0627\u0648\u0632 \u062D\u062F \u0627\u0644\u0627\u0626\u062A\u0645\u0627\u0646" },
            { "GenericApproval", "\u0627\u0639\u062A\u0645\u0627\u062F \u0645\u0633\u062A\u0646\u062F\u064A" },
            { "InvoiceCancellation", "\u0625\u0644\u063A\u0627\u0621 \u0641\u0627\u062A\u0648\u0631\u0629" },
            { "InvoiceVoidCancellation", "\u0625\u0644\u063A\u0627\u0621 \u0625\u0644\u063A\u0627\u0621 \u0641\u0627\u062A\u0648\u0631\u0629" },
            { "PaymentClaimCancellation", "\u0625\u0644\u063A\u0627\u0621 \u0645\u0637\u0627\u0644\u0628\u0629 \u062F\u0641\u0639\u0629" },
            { "PaymentVoucherCancellation", "\u0625\u0644\u063A\u0627\u0621 \u0633\u0646\u062F \u0635\u0631\u0641" },
            { "ReportAccessOverride", "\u062A\u062C\u0627\u0648\u0632 \u0635\u0644\u0627\u062D\u064A\u0629 \u0639\u0631\u0636 \u062A\u0642\u0631\u064A\u0631 \u0645\u0627\u0644\u064A" },
            { "TelegramSubscriptionPayment", "\u0627\u0634\u062A\u0631\u0627\u0643 \u0628\u0648\u062A \u062A\u064A\u0644\u064A\u062C\u0631\u0627\u0645" },
            { "TelegramPurchase", "\u0634\u0631\u0627\u0621 \u0639\u0628\u0631 \u0628\u0648\u062A \u062A\u064A\u0644\u064A\u062C\u0631\u0627\u0645" },
            { "AssemblyLineCreation", "\u0625\u0646\u0634\u0627\u0621 \u062E\u0637 \u0625\u0646\u062A\u0627\u062C" },
            { "AssemblyExecutionCreation", "\u062A\u0646\u0641\u064A\u0630 \u062A\u062C\u0645\u064A\u0639" },
            { "AssemblyExecutionCreation_ProductionOrder", "\u0625\u0635\u062F\u0627\u0631 \u0623\u0645\u0631 \u062A\u062C\u0645\u064A\u0639" },
            { "AssemblyExecutionUpdate_ProductionOrder", "\u062A\u0639\u062F\u064A\u0644 \u0623\u0645\u0631 \u062A\u062C\u0645\u064A\u0639" },
            { "AssemblyExecutionDelete_ProductionOrder", "\u0625\u0644\u063A\u0627\u0621 \u0623\u0645\u0631 \u062A\u062C\u0645\u064A\u0639" },
            { "AssemblyExecution_ProductionOrderReferenceChange", "\u062A\u063A\u064A\u064A\u0631 \u0644\u0623\u0645\u0631 \u062A\u062C\u0645\u064A\u0639" },
            { "AssemblyExecutionPost", "\u0627\u0639\u062A\u0645\u0627\u062F \u0623\u0645\u0631 \u062A\u062C\u0645\u064A\u0639" },
            { "AssemblyExecutionUnpost", "\u0633\u062D\u0628 \u0627\u0639\u062A\u0645\u0627\u062F \u0623\u0645\u0631 \u062A\u062C\u0645\u064A\u0639" },
            { "ProductionOrderCreation", "\u0625\u0635\u062F\u0627\u0631 \u0623\u0645\u0631 \u0625\u0646\u062A\u0627\u062C" },
            { "ProductionOrderPartial", "\u0625\u0648\u0627\u0645\u0631 \u0625\u0646\u062A\u0627\u062C \u062C\u0632\u0626\u064A\u0629" },
            { "ProductionOrderFullReceipt", "\u0627\u0633\u062A\u0644\u0627\u0645 \u0628\u0643\u0627\u0645\u0644 \u0623\u0645\u0631 \u0625\u0646\u062A\u0627\u062C" },
            { "ProductionOrderCancel", "\u0625\u0644\u063A\u0627\u0621 \u0623\u0645\u0631 \u0625\u0646\u062A\u0627\u062C" },
            { "ProductionOrderClose", "\u0625\u063A\u0644\u0627\u0642 \u0623\u0645\u0631 \u0625\u0646\u062A\u0627\u062C" },
            { "ProductionOrderOverReceiptOverride", "\u062A\u062C\u0627\u0648\u0632 \u0627\u0633\u062A\u0644\u0627\u0645 \u0623\u0645\u0631 \u0625\u0646\u062A\u0627\u062C" },
            { "BarcodeScanQueued", "\u0625\u062F\u062E\u0627\u0644 \u0645\u0639\u062A\u0627\u0645\u062F \u0644\u0628\u0637\u0627\u0642\u0629 \u0627\u0644\u0623\u0633\u0639\u0627\u0631" },
            { "BarcodeScanReplaced", "\u0627\u0633\u062A\u0628\u062F\u0627\u0644 \u0625\u062F\u062E\u0627\u0644 \u0628\u0637\u0627\u0642\u0629 \u0623\u0633\u0639\u0627\u0631" },
            { "BarcodeScanRemoved", "\u062D\u0630\u0641 \u0625\u062F\u062E\u0627\u0644 \u0628\u0637\u0627\u0642\u0629 \u0623\u0633\u0639\u0627\u0631" },
            { "InventoryCountCapture", "\u0625\u062F\u062E\u0627\u0644 \u0645\u0639\u062A\u0627\u0645\u062F \u0644\u0639\u062F\u0627\u062F \u0627\u0644\u0645\u062E\u0632\u0648\u0646" },
            { "InventoryCountRecount", "\u0639\u062F \u0623\u0648 \u0627\u0633\u062A\u0628\u062F\u0627\u0644 \u0625\u062F\u062E\u0627\u0644 \u0639\u062F\u0627\u062F \u0627\u0644\u0645\u062E\u0632\u0648\u0646" },
            { "PosBarcodeScan", "\u0625\u062F\u062E\u0627\u0644 \u0645\u0639\u062A\u0627\u0645\u062F \u0644\u0628\u0637\u0627\u0642\u0629 \u0623\u0633\u0639\u0627\u0631 \u0641\u064A \u0634\u0627\u0634\u0629 \u0627\u0644\u0645\u0628\u064A\u0639\u0627\u062A" },
            { "PortableAdditions", "\u062A\u062D\u0645\u064A\u0644 \u0630\u0627\u0643\u0631\u0629 \u062A\u0637\u0628\u064A\u0642 \u0627\u0644\u0623\u0633\u0639\u0627\u0631" },
            { "PortableWriteTest", "\u0627\u062E\u062A\u0628\u0627\u0631 \u062A\u0641\u0639\u064A\u0644 \u0630\u0627\u0643\u0631\u0629 \u062A\u0637\u0628\u064A\u0642 \u0627\u0644\u0623\u0633\u0639\u0627\u0631" },
            { "PortableRemoval", "\u0633\u062D\u0628 \u062A\u0641\u0639\u064A\u0644 \u0630\u0627\u0643\u0631\u0629 \u062A\u0637\u0628\u064A\u0642 \u0627\u0644\u0623\u0633\u0639\u0627\u0631" },
            { "ImportExport", "\u0627\u0633\u062A\u064A\u0631\u0627\u062F/ \u062A\u0635\u062F\u064A\u0631" },
            { "Export", "\u062A\u0635\u062F\u064A\u0631" }
        };

        // Fragment-based fallback for occasional composite actions.
        private static readonly KeyValuePair<string, string>[] OperationWords = new[]
        {
            new KeyValuePair<string, string>("PLACE", "\u0627\u0639\u062A\u0645\u0627\u062F \u0627\u0644\u0639\u0645\u0644\u064A\u0629"),
            new KeyValuePair<string, string>("POSTING", "\u0627\u0639\u062A\u0645\u0627\u062F \u0627\u0644\u0639\u0645\u0644\u064A\u0629"),
            new KeyValuePair<string, string>("ATIFYA", "\u0627\u0639\u062A\u0645\u0627\u062F \u0627\u0644\u0639\u0645\u0644\u064A\u0629"),
            new KeyValuePair<string, string>("REMOVE", "\u062D\u0630\u0641 \u0627\u0644\u0639\u0645\u0644\u064A\u0629"),
            new KeyValuePair<string, string>("SIIL", "\u062D\u0630\u0641 \u0627\u0644\u0639\u0645\u0644\u064A\u0629"),
            new KeyValuePair<string, string>("DELETE", "\u062D\u0630\u0641 \u0639\u0645\u0644\u064A\u0629"),
            new KeyValuePair<string, string>("CONTROL", "\u062A\u062C\u0627\u0648\u0632 \u0627\u0644\u062A\u0631\u062D\u064A\u0644 \u0627\u0644\u0639\u0627\u062F\u064A"),
            new KeyValuePair<string, string>("KONTROL", "\u062A\u062C\u0627\u0648\u0632 \u0627\u0644\u062A\u0631\u062D\u064A\u0644 \u0627\u0644\u0639\u0627\u062F\u064A"),
            new KeyValuePair<string, string>("AVOID", "\u062A\u062C\u0627\u0648\u0632 \u0627\u0644\u062A\u0631\u062D\u064A\u0644 \u0627\u0644\u0639\u0627\u062F\u064A"),
            new KeyValuePair<string, string>("SHIFRE", "\u062A\u063A\u064A\u064A\u0631 \u0643\u0644\u0645\u0629 \u0627\u0644\u0645\u0631\u0648\u0631"),
            new KeyValuePair<string, string>("PASSWORD", "\u062A\u063A\u064A\u064A\u0631 \u0643\u0644\u0645\u0629 \u0627\u0644\u0645\u0631\u0648\u0631"),
            new KeyValuePair<string, string>("YETKI", "\u062D\u0630\u0641 \u0635\u0644\u0627\u062D\u064A\u0629 \u0637\u0631\u0641\u064A\u0629 \u0639\u0645\u0644\u064A\u0629"),
            new KeyValuePair<string, string>("FAILED", "\u0645\u062D\u0627\u0648\u0644\u0629 \u062F\u062E\u0648\u0644 \u0641\u0627\u0634\u0644\u0629"),
            new KeyValuePair<string, string>("BASARISIZ", "\u0645\u062D\u0627\u0648\u0644\u0629 \u062F\u062E\u0648\u0644 \u0641\u0627\u0634\u0644\u0629"),
            new KeyValuePair<string, string>("GIRIS", "\u062A\u0633\u062C\u064A\u0644 \u062F\u062E\u0648\u0644"),
            new KeyValuePair<string, string>("OTURUM", "\u062A\u0633\u062A\u062C\u064A\u0644 \u062E\u0631\u0648\u062C"),
            new KeyValuePair<string, string>("YAZILDI", "\u062A\u0633\u062C\u064A\u0644 \u062F\u062E\u0648\u0644"),
            new KeyValuePair<string, string>("KAPADI", "\u062A\u0633\u062A\u062C\u064A\u0644 \u062E\u0631\u0648\u062C"),
            new KeyValuePair<string, string>("BASARILI", "\u062A\u0633\u062C\u064A\u0644 \u062F\u062E\u0648\u0644"),
            new KeyValuePair<string, string>("OLUSTURMA", "\u0625\u0646\u0634\u0627\u0621 \u0639\u0645\u0644\u064A\u0629"),
            new KeyValuePair<string, string>("GUNCELLEME", "\u062A\u0639\u062F\u064A\u0644 \u0639\u0645\u0644\u064A\u0629")
        };

        // ---- Document column (المستند) ----------------------------------------
        // English and Turkish entity_type codes and their Arabic terms.
        private static readonly Dictionary<string, string> Entities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "INVOICE", "\u0641\u0627\u062A\u0648\u0631\u0629" }, { "FATURA", "\u0641\u0627\u062A\u0648\u0631\u0629" },
            { "PROFORMA", "\u0641\u0627\u062A\u0648\u0631\u0629 \u0645\u0628\u062F\u0626\u064A\u0629" }, { "PROFORMAINVOICE", "\u0641\u0627\u062A\u0648\u0631\u0629 \u0645\u0628\u062F\u0626\u064A\u0629" },
            { "JOURNAL_ENTRY", "\u0633\u0646\u062F \u064A\u0648\u0645\u064A\u0629" }, { "YEVMIYE", "\u0633\u0646\u062F \u064A\u0648\u0645\u064A\u0629" },
            { "USER", "\u0645\u0633\u062A\u062E\u062F\u0645" }, { "KULLANICI", "\u0645\u0633\u062A\u062E\u062F\u0645" },
            { "TELEGRAM_USER", "\u0627\u0634\u062A\u0631\u0627\u0643 \u0628\u0648\u062A \u062A\u064A\u0644\u064A\u062C\u0631\u0627\u0645" }, { "TELEGRAMKULLANICI", "\u0627\u0634\u062A\u0631\u0627\u0643 \u0628\u0648\u062A \u062A\u064A\u0644\u064A\u062C\u0631\u0627\u0645" },
            { "ADD", "\u0635\u0646\u0641" }, { "URUN", "\u0635\u0646\u0641" }, { "STockITEM", "\u0635\u0646\u0641" }, { "STOCK_ITEM", "\u0635\u0646\u0641" },
            { "FISCAL_YEAR", "\u0627\u0644\u0633\u0646\u0629 \u0627\u0644\u0645\u0627\u0644\u064A\u0629" }, { "MALIYILI", "\u0627\u0644\u0633\u0646\u0629 \u0627\u0644\u0645\u0627\u0644\u064A\u0629" },
            { "SYSTEM", "\u0627\u0644\u0646\u0638\u0627\u0645" }, { "SISTEM", "\u0627\u0644\u0646\u0638\u0627\u0645" },
            { "REPORT", "\u062A\u0642\u0631\u064A\u0631 \u0645\u0627\u0644\u064A" }, { "RAPOR", "\u062A\u0642\u0631\u064A\u0631 \u0645\u0627\u0644\u064A" },
            { "ASSEMBLY_EXECUTION", "\u0623\u0645\u0631 \u062A\u062C\u0645\u064A\u0639" }, { "URETIMEMIRI", "\u0623\u0645\u0631 \u062A\u062C\u0645\u064A\u0639" },
            { "ASSEMBLY_LINE_SET", "\u062E\u0637 \u062A\u062C\u0645\u064A\u0639" }, { "URETIMHATTI", "\u062E\u0637 \u062A\u062C\u0645\u064A\u0639" },
            { "ASSEMBLY_INCIDENT", "\u062D\u0627\u062F\u062B\u0629 \u0625\u0646\u062A\u0627\u062C" }, { "URETIMARIZASI", "\u062D\u0627\u062F\u062B\u0629 \u0625\u0646\u062A\u0627\u062C" },
            { "PRODUCTION_ORDER", "\u0623\u0645\u0631 \u0625\u0646\u062A\u0627\u062C" }, { "URETIMFISI", "\u0623\u0645\u0631 \u0625\u0646\u062A\u0627\u062C" },
            { "PRICE_LIST_LINE", "\u0633\u0637\u0631 \u0628\u0637\u0627\u0642\u0629 \u0623\u0633\u0639\u0627\u0631" }, { "FIYATKARTISATIRI", "\u0633\u0637\u0631 \u0628\u0637\u0627\u0642\u0629 \u0623\u0633\u0639\u0627\u0631" },
            { "INVENTORY_COUNT_LINE", "\u0633\u0637\u0631 \u0639\u062F \u0645\u062E\u0632\u0648\u0646" }, { "SAYIMSATIRI", "\u0633\u0637\u0631 \u0639\u062F \u0645\u062E\u0632\u0648\u0646" },
            { "POS_BARCODE", "\u0628\u0637\u0627\u0642\u0629 \u0623\u0633\u0639\u0627\u0631 \u0641\u064A \u0634\u0627\u0634\u0629 \u0627\u0644\u0645\u0628\u064A\u0639\u0627\u062A" }, { "POSBARKODU", "\u0628\u0637\u0627\u0642\u0629 \u0623\u0633\u0639\u0627\u0631 \u0641\u064A \u0634\u0627\u0634\u0629 \u0627\u0644\u0645\u0628\u064A\u0639\u0627\u062A" },
            { "PORTABLE_SECURE_AREA", "\u0645\u0633\u0627\u062D\u0629 \u0622\u0645\u0646\u0629 \u0641\u064A \u0627\u0644\u0630\u0627\u0643\u0631\u0629 \u0627\u0644\u0645\u062A\u0646\u0642\u0644\u0629 \u0644\u062A\u0637\u0628\u064A\u0642 \u0627\u0644\u0623\u0633\u0639\u0627\u0631" }, { "PORTABLEGUVENLIALAN", "\u0645\u0633\u0627\u062D\u0629 \u0622\u0645\u0646\u0629 \u0641\u064A \u0627\u0644\u0630\u0627\u0643\u0631\u0629 \u0627\u0644\u0645\u062A\u0646\u0642\u0644\u0629 \u0644\u062A\u0637\u0628\u064A\u0642 \u0627\u0644\u0623\u0633\u0639\u0627\u0631" }
        };

        // ---- User accounts column (مستخدمون) ----------------------------------
        private static readonly HashSet<string> UserDataRefEntities = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "USER", "KULLANICI", "TELEGRAM_USER", "TELEGRAMKULLANICI"
        };

        // ---- Entities whose description may carry a document number ------------
        private static readonly HashSet<string> DocumentEntities = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "INVOICE", "FATURA", "PROFORMA", "PROFORMAINVOICE", "JOURNAL_ENTRY", "YEVMIYE", "FISCALYEAR_CLOSE"
        };

        // Trailing labeled number inside free-text descriptions.
        private static readonly Regex[] DocumentNumberPatterns = new[]
        {
            new Regex(@"(?:^|[^\p{L}])(?:Fatura|Ba\u015f\u0130\u015f\u0338 Belgei|Fatura Belge No|Bastaki[zm\u0131]? Belge(?: No|: No|No:)|(?<!Bas)Tabaki[zm\u0131]? Belge(?: No|: No|No:)|Belge Numaras|Belge No|Fecile No|Fi\u015f Numaras|Fi\u015f No|Invoice(?: No| Number)?)\s*[:\=\u00A0-\u2015-[\p{L}]][ \t]*([^,\u060C\n]+)", RegexOptions.CultureInvariant),
            new Regex(@"(?:^|[^\p{L}])(?:No|Referans|Ref)\s*[:\=][ \t]*([^,\u060C\n]+?)(?=\s*,|\s*$)", RegexOptions.CultureInvariant),
            new Regex(@"Price\s*#(\d+)(?:\s*[\-\u2013]\s*(?:GUID\s+)?([0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12}))?(?![0-9a-f])", RegexOptions.CultureInvariant)
        };

        /// <summary>
        /// Used only for YEVMIYE entities in ExtractDocumentNumber. Group 1 takes the whole run of
        /// letters, digits, hyphens and underscores after "Mali Yil" or "Fiscal Year". The
        /// lookahead stops it exactly where that run ends, so "closed Fiscal Year FY_A1 by admin"
        /// yields "FY_A1". The leading \b requires a word boundary before the label.
        /// </summary>
        private static readonly Regex FiscalYearNamePattern = new Regex(@"\b(?:Mali Yil|Fiscal Year) ([A-Za-z0-9\-_]+)(?=\z|[^A-Za-z0-9\-_])", RegexOptions.CultureInvariant);

        // ---- Data category column (فئة البيانات) -------------------------------
        private static readonly Dictionary<string, string> Categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ledger_transaction", "\u0633\u0646\u062F \u064A\u0648\u0645\u064A\u0629" }, { "USER_REQUEST", "\u0637\u0644\u0628 \u0645\u0633\u062A\u062E\u062F\u0645" },
            { "permission", "\u0635\u0644\u0627\u062D\u064A\u0629 \u062A\u0634\u063A\u064A\u0644\u064A\u0629" }, { "user_access", "\u0635\u0644\u0627\u062D\u064A\u0629 \u062A\u0634\u063A\u064A\u0644\u064A\u0629" },
            { "stock_movement", "\u062D\u0631\u0643\u0629 \u0645\u062E\u0632\u0648\u0646" }, { "DATA_TRANSFER", "\u0627\u0633\u062A\u064A\u0631\u0627\u062F/ \u062A\u0635\u062F\u064A\u0631" },
            { "fiscal_period", "\u0627\u0644\u0633\u0646\u0629 \u0627\u0644\u0645\u0627\u0644\u064A\u0629" }, { "set", "\u0648\u0636\u0639 \u0627\u0644\u0627\u0633\u062A\u0639\u0645\u0627\u0644" },
            { "session", "\u062D\u0644\u0633\u0629 \u0627\u0633\u062A\u062E\u062F\u0627\u0645" }, { "financial_report", "\u062A\u0642\u0631\u064A\u0631 \u0645\u0627\u0644\u064A" },
            { "portable_application_secure_area", "\u0627\u0644\u0647\u0627\u0645 \u062A\u0637\u0628\u064A\u0642 \u0627\u0644\u0623\u0633\u0639\u0627\u0631" }, { "price_list", "\u0628\u0637\u0627\u0642\u0629 \u0627\u0644\u0623\u0633\u0639\u0627\u0631" },
            { "barcode_scan", "\u0625\u062F\u062E\u0627\u0644 \u0631\u0645\u0632 \u0634\u0631\u064A\u0637\u064A" }, { "assembly", "\u0627\u0644\u062A\u0637\u064A\u0631" }
        };

        // ---- Result column (النتيجة) -------------------------------------------
        private static readonly Dictionary<string, string> Severities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Normal", "\u0646\u0627\u062C\u062D" }, { "warning", "\u062A\u062D\u0630\u064A\u0631" },
            { "critical", "\u062D\u0631\u062C" }, { "Hata", "\u0641\u0634\u0644" }
        };

        /// <summary>Converts a raw operation/action code to the module's clear Arabic correspondence.</summary>
        internal static string TranslateAction(string actionType)
        {
            // Null and surrounding whitespace are removed before any lookup, so " Update " matches
            // the "Update" entry.
            var key = (actionType ?? string.Empty).Trim();
            // Blank input gives empty, not the generic fallback phrase, so an empty log field
            // leaves an empty cell. TranslateActionLabel then supplies its own wording for that
            // case.
            if (key.Length == 0) return string.Empty;
            // Codes that already contain Arabic characters are shown exactly as stored and skip
            // the service call and both tables.
            if (ContainsArabicText(key)) return key;

            // The audit service's own description is consulted first, so its wording takes
            // precedence over the local Operations table.
            var describedAction = AuditTrailService.DescribeAction(key);
            // Its answer is used only when it is non-blank and differs ordinally from the trimmed
            // key. A reply that just echoes the code back counts as "not described" and falls
            // through to the local lookup.
            if (!string.IsNullOrWhiteSpace(describedAction) && !string.Equals(describedAction, key, StringComparison.Ordinal))
                return describedAction;

            // Exact whole-code match. Case is ignored because Operations was built with
            // OrdinalIgnoreCase, so "creation" and "CREATION" both hit "Creation".
            if (Operations.TryGetValue(key, out var value)) return value;

            // Every fragment key in OperationWords is upper case, so upper-casing the input with
            // the invariant culture lets an ordinal IndexOf stand in for a case-insensitive
            // substring search.
            var upper = key.ToUpperInvariant();
            // Fragments are tried in array order and the first substring hit wins, so order
            // decides overlapping codes. For example, "LOGIN_FAILED_GIRIS" contains both "FAILED"
            // and "GIRIS", and "FAILED" comes first, so it gets the failed-login wording.
            foreach (var entry in OperationWords) if (upper.IndexOf(entry.Key, StringComparison.Ordinal) >= 0) return entry.Value;
            // Fixed generic phrase for any non-Arabic code that neither the service, the table nor
            // a fragment recognised.
            return "\u0639\u0645\u0644\u064A\u0629 \u062A\u0634\u063A\u064A\u0644\u064A\u0629 \u0623\u062E\u0631\u0649";
        }

        /// <summary>
        /// Builds the labelled form of the operation: a fixed Arabic prefix and a colon, followed
        /// by the translated operation.
        /// </summary>
        internal static string TranslateActionLabel(string actionType)
        {
            // TranslateAction returns empty only for blank input. Every other input yields some
            // text, at least its fallback phrase.
            var operation = TranslateAction(actionType);
            // For blank input the same generic phrase that TranslateAction uses for unknown codes
            // is put in, so the prefix is never followed by nothing.
            return "\u0639\u0645\u0644\u064A\u0629: " + (operation.Length == 0 ? "\u0639\u0645\u0644\u064A\u0629 \u062A\u0634\u063A\u064A\u0644\u064A\u0629 \u0623\u062E\u0631\u0649" : operation);
        }

        /// <summary>Converts an entity (entity_type) code to a complete Arabic noun.</summary>
        internal static string TranslateEntity(string entityType)
        {
            // Same normalisation as actions: null becomes empty and whitespace is trimmed before
            // lookup.
            var key = (entityType ?? string.Empty).Trim();
            // A blank entity code leaves the document-type cell empty instead of showing the
            // fallback.
            if (key.Length == 0) return string.Empty;
            // Arabic entity text is returned unchanged, without a table lookup.
            if (ContainsArabicText(key)) return key;
            // Unlike actions, entities get no service call and no fragment matching. Any code
            // missing from Entities, case-insensitively, gets one fixed generic phrase.
            if (!Entities.TryGetValue(key, out var value)) return "\u0633\u062C\u0644 \u0646\u0638\u0627\u0645 \u0622\u062E\u0631";
            // Both English and Turkish spellings map to the same Arabic noun, so "INVOICE" and
            // "FATURA" show identically.
            return value;
        }

        /// <summary>
        /// Resolves the human-readable document cell. Descriptions matter because
        /// some screens keep the document number only in the description. Purely
        /// numeric record ids are hidden; user records keep their identifier.
        /// </summary>
        internal static string ExtractDocumentNumber(string entityType, string recordId, string description)
        {
            // The entity code is trimmed because the set lookups below need an exact,
            // case-insensitive match.
            var key = (entityType ?? string.Empty).Trim();
            // The record id is trimmed so the digit and "0" checks below are not defeated by
            // padding.
            var id = (recordId ?? string.Empty).Trim();
            // The description is not trimmed; the regexes anchor on its own content, and captured
            // values are trimmed on return.
            var text = description ?? string.Empty;
            // Descriptions are scanned only for entities in DocumentEntities. For any other entity
            // a document-like label in the text is ignored, and the result depends on the
            // fiscal-year check and the record id alone.
            if (DocumentEntities.Contains(key) && text.Length > 0)
                foreach (var pattern in DocumentNumberPatterns)
                {
                    // The patterns are tried in array order. The first captures text after invoice
                    // or document labels up to a comma, Arabic comma or newline. The second
                    // captures, non-greedily, what follows "No", "Referans" or "Ref" plus a colon
                    // or equals sign, up to the next comma or the end. The third takes the digits
                    // after "Price #". For example, "Status changed, Ref: A-17, by admin" is
                    // matched by the second pattern and yields "A-17".
                    var match = pattern.Match(text);
                    // A pattern that matches but captures only whitespace is skipped, so the next
                    // pattern still gets a chance. Only a non-blank, trimmed group 1 is returned;
                    // for the third pattern that is the number, never the optional GUID.
                    if (match.Success && match.Groups[1].Value.Trim().Length > 0) return match.Groups[1].Value.Trim();
                }
            // Reached only when no labelled number was found. It applies to the Turkish journal
            // code YEVMIYE alone, not to JOURNAL_ENTRY, and then tries the fiscal-year name.
            if (string.Equals(key, "YEVMIYE", StringComparison.OrdinalIgnoreCase) && text.Length > 0)
            {
                // FiscalYearNamePattern takes the first "Mali Yil" or "Fiscal Year" label in the
                // text.
                var fiscalMatch = FiscalYearNamePattern.Match(text);
                // Group 1 cannot be empty here, because the pattern requires at least one name
                // character.
                if (fiscalMatch.Success) return fiscalMatch.Groups[1].Value.Trim();
            }
            // Blank, "0" and all-ASCII-digit ids, such as "1234", produce an empty cell. This
            // check comes before the user check, so user records with purely numeric ids are
            // hidden too.
            if (id.Length == 0 || id == "0" || IsAllDigits(id)) return string.Empty;
            // A non-numeric id is shown when it holds Arabic characters or belongs to a user
            // entity. For example, entity "USER" with id "ops_admin" displays "ops_admin". An id
            // written in Arabic-Indic digits fails IsAllDigits and counts as Arabic, so it is
            // shown as well.
            if (ContainsArabicText(id) || UserDataRefEntities.Contains(key)) return id;
            // Any other non-numeric id, such as a GUID on an invoice record, is hidden rather than
            // displayed.
            return string.Empty;
        }

        /// <summary>Data-category cell.</summary>
        internal static string TranslateCategory(string category)
        {
            // Null and surrounding whitespace are removed so a padded code still matches.
            var key = (category ?? string.Empty).Trim();
            // A blank category leaves the cell empty.
            if (key.Length == 0) return string.Empty;
            // There is no Arabic pass-through here. An Arabic category misses the table and gets
            // the same generic phrase as any unknown code. Keys are case-insensitive, so
            // "LEDGER_TRANSACTION" matches "ledger_transaction".
            if (!Categories.TryGetValue(key, out var value)) return "\u0628\u064A\u0627\u0646\u0627\u062A \u0623\u062E\u0631\u0649";
            // Returns the mapped Arabic term for a recognised category.
            return value;
        }

        /// <summary>Converts the operation result field into user-facing wording.</summary>
        internal static string TranslateSeverity(string severity)
        {
            // Same trim and null handling as the other translators.
            var key = (severity ?? string.Empty).Trim();
            // A blank severity yields an empty result cell.
            if (key.Length == 0) return string.Empty;
            // Unlike the other translators, an unknown severity also yields empty, so an
            // unrecognised result leaves the cell blank instead of showing a fallback. Matching
            // ignores case: "NORMAL" and "normal" both hit "Normal".
            if (!Severities.TryGetValue(key, out var value)) return string.Empty;
            // Returns the mapped wording for one of the four known severities.
            return value;
        }

        /// <summary>True when the text contains any Arabic-script character (U+0600-U+06FF).</summary>
        internal static bool ContainsArabicText(string value)
        {
            // Null and empty strings count as having no Arabic, so callers can pass raw values.
            if (string.IsNullOrEmpty(value)) return false;
            // Scans char by char and stops at the first code unit in the basic Arabic block,
            // U+0600 to U+06FF. Characters from other Arabic-related blocks, such as presentation
            // forms, are not counted.
            foreach (var ch in value)
                if (ch >= '\u0600' && ch <= '\u06FF') return true;
            // Reached only when no character falls in the range.
            return false;
        }

        /// <summary>
        /// Helper for ExtractDocumentNumber, which uses it to hide purely numeric record ids.
        /// </summary>
        private static bool IsAllDigits(string value)
        {
            // Only ASCII '0' to '9' count as digits. Arabic-Indic or other Unicode digits make
            // this return false.
            foreach (var ch in value)
                if (ch < '0' || ch > '9') return false;
            // An empty string returns false, so a value counts as all digits only if it has at
            // least one character.
            return value.Length > 0;
        }
    }
}
