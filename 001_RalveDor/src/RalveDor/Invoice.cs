/*
 * Stores invoices in MySQL and restores them: header fields, detail lines, numbering, currency
 * amounts, and the deletion or reversal of their stock, accounting and cheque effects.
 * SaveInvoiceInTransaction drives a save. It replays an earlier save that used the same
 * ClientOperationKey, checks that the row was not changed since it was loaded, and reserves a code
 * under a named lock. It validates, and on update removes the prior effects, then inserts the
 * header and the lines and lets the advanced services post. EnsureRateFields runs before every
 * read or write of amounts, so the currency, rate and foreign-amount fields are always resolved
 * first. Dt_Details, the version-stamp fields, the preview code and the captured cash-flow
 * snapshot are shared across calls. RunScalar and RunNonQuery send each statement through the
 * caller's transaction when one is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using App;
using Daqiq_Morphed.Helper;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.Pharmacy;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Warranty;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Items.Display;
using RalveDor.AppForms.Returns.Models;
using RalveDor.AppTools;
using RalveDor.AppVariables.InvoiceNet;
using RalveDor.ClassDataAccess;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    public partial class Invoice : ClsStatic
    {
        /// <summary>
        /// Invoice id that LoadedVersionStamp was read for. EnsureNotModifiedSinceLoad compares
        /// stamps only when this equals InvoiceID, so a stamp taken from another invoice is never
        /// checked against the current one.
        /// </summary>
        private int _versionStampInvoiceId;
        /// <summary>
        /// Column name that TrackLoadedVersion looks for in a loaded header row. If the column is
        /// absent or NULL, no stamp is tracked and the stale-edit check is skipped.
        /// </summary>
        public const string VersionStampColumn = "DocVersionStamp";
        private const string InvoiceScopeGlobal = "GLOBAL";
        /// <summary>
        /// Last code returned by GenerateNextInvoiceCode. ShouldAutoAssignInvoiceCode treats an
        /// InvoiceCode equal to it as an unreserved preview, so the save replaces it with a freshly
        /// reserved code.
        /// </summary>
        private string _pendingPreviewInvoiceCode;
        /// <summary>
        /// InsertInvoiceWithAutoCode loops with attempt = 0, 1, 2, and so on. After a
        /// duplicate-code failure at attempt 25 it throws, so at most 26 inserts run with 25 fresh
        /// reservations between them.
        /// </summary>
        private const int InvoiceCodeInsertRetryLimit = 25;
        /// <summary>
        /// MySQL reports a violated unique key with this error number.
        /// IsDuplicateInvoiceCodeException also requires the index name below, so duplicates on
        /// other keys propagate unchanged.
        /// </summary>
        private const int MySqlDuplicateKeyErrorNumber = 1062;
        /// <summary>
        /// Index name that must appear in the duplicate-key message before an insert failure is
        /// treated as a code clash worth retrying.
        /// </summary>
        private const string InvoiceCodeUniqueIndexName = "UX_invoices_code_type";
        /// <summary>
        /// Manual cash-flow overrides captured from the old accounting head during an update,
        /// before its regs are deleted. TakeManualCashFlowOverride hands this out once and then
        /// clears it.
        /// </summary>
        private CashFlowSyncService.ManualOverrideSnapshot _pendingManualCashFlow;

        // ==================== خواص اصلی الصاق شده ====================
        public int InvoiceID { get; set; }
        public int FiscalYearID { get; set; }
        public long InvoiceRef { get; set; }
        public int InvoiceType { get; set; } // 0-خرید, 1-فروش, 2-مرجوعی خرید, 3-مرجوعی فروش, 4-موجودی افتتاحیه
        public int TransID { get; set; }
        public int InvoicePayType { get; set; }
        public int SaleMode { get; set; }
        /// <summary>
        /// Persisted only when it is 1 to 4; any other value, or null, is written as NULL by both
        /// parameter builders.
        /// </summary>
        public int? PriceTier { get; set; } = null;
        public bool PricesIncludeTax { get; set; } = false; // قالب قیمت سند: مابه‌ازای خام یا قیمت فروش نهایی آماده پرداخت
        /// <summary>
        /// Copied into Regs.BypassNegativeCashGuard for both the reversal check and the post-update
        /// cash check.
        /// </summary>
        public bool AllowNegativeCashOverride { get; set; }
        /// <summary>
        /// Written as NULL when it is zero or negative.
        /// </summary>
        public int? OriginInvoiceID { get; set; }
        public bool AllowUnlinkedReturnOverride { get; set; }
        public bool AllowCashRefundForNonCashSaleOverride { get; set; }
        /// <summary>
        /// Set from outside; nothing in this class reads it.
        /// </summary>
        public int CashRefundOverrideApproverUserID { get; set; }
        public decimal CashRefundOverrideApprovedAmount { get; set; }
        public string CashRefundOverrideReason { get; set; } = string.Empty;
        public string CashRefundOverrideApproverName { get; set; } = string.Empty;

        // ==================== خواص جدید قسطی ====================
        public decimal InstallmentInterestBC { get; set; }   // سود اقساط (ستون InstallmentInterestBC)
        /// <summary>
        /// Handed to InvoiceInstallmentService.SavePlanForInvoice near the end of every successful
        /// save.
        /// </summary>
        public RalveDor.Models.InstallmentPlanDraft InstallmentPlanDraft { get; set; }
        public bool InstallmentPlanResolved { get; set; }

        // ==================== خواص جدید داروخانه ====================
        public long PharmacyPrescriptionID { get; set; }
        public string PharmacyPrescriptionNo { get; set; } = string.Empty;
        public string PharmacyDoctorName { get; set; } = string.Empty;
        public string PharmacyPatientName { get; set; } = string.Empty;
        public string PharmacyInsuranceCardNo { get; set; } = string.Empty;
        public int PharmacyDoctorID { get; set; }
        public int PharmacyPatientID { get; set; }
        public int PharmacyInsuranceCompanyID { get; set; }
        public decimal PharmacyCoveragePercent { get; set; }
        public decimal PharmacyInsuranceClaimAmount { get; set; }
        public decimal PharmacyPatientShareAmount { get; set; }
        public bool PharmacySupervisorOverride { get; set; }
        public int PharmacySupervisorUserID { get; set; }
        public string PharmacyOverrideReason { get; set; } = string.Empty;
        // ==================== خواص اختیاری و سایر فیلدها ====================
        public string InvoiceCode { get; set; }
        public string ReceiptNo { get; set; }
        /// <summary>
        /// Defaults to the moment the object is constructed. EnsureRateFields uses it for RateDate
        /// when no rate date is set, and EnsureFiscalYearOpen checks its date part against the
        /// posting lock.
        /// </summary>
        public DateTime? InvoiceDate { get; set; } = DateTime.Now;
        public string AccName { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// NormalizeReferenceIdentifiers turns zero or negative values of this, CashBoxID and
        /// CenterID into null before every header write, so they are stored as NULL.
        /// </summary>
        public int? AccID { get; set; }
        public int? CashBoxID { get; set; }
        public int? CenterID { get; set; }
        public int? StoreID { get; set; }
        public int? UserID { get; set; }
        /// <summary>
        /// Stored as NULL unless positive. PreparePosNumberingScope and ResolveCurrentPosTerminalId
        /// fill it from the current terminal.
        /// </summary>
        public int? PosID { get; set; }
        /// <summary>
        /// Set by GenerateAndReserveInvoiceCode to the counter value that produced the code;
        /// written as NULL when not positive.
        /// </summary>
        public long? InvoiceSeqNo { get; set; }
        public string InvoiceNumberScope { get; set; }
        /// <summary>
        /// When true, a new save first calls PreparePosNumberingScope, which requires a resolvable
        /// terminal id and otherwise throws.
        /// </summary>
        public bool UsePosNumberingScope { get; set; }
        public int? CurrencyID { get; set; }
        public int? BaseCurrencyID { get; set; }
        public DateTime? RateDate { get; set; }
        public string RateType { get; set; }
        public long? ExchangeRateID { get; set; }
        public string RateSource { get; set; }
        /// <summary>
        /// Starts at 1 and is overwritten by EnsureRateFields with the rate that
        /// CurrencyRateContract resolves.
        /// </summary>
        public decimal ExchangeRate { get; set; } = 1m;
        /// <summary>
        /// ادیتور داخلی آخرین نسخه بارگذاری‌شده از Invoices.DocVersionStamp؛ فقط هنگام ذخیره مقایسه می‌شود.
        /// </summary>
        public string LoadedVersionStamp { get; private set; }

        /// <summary>
        /// Resets both tracking fields before looking at the row. A null row, or a row without the
        /// stamp or id column or with a NULL stamp, therefore leaves nothing tracked, and
        /// EnsureNotModifiedSinceLoad returns early for this object.
        /// </summary>
        public void TrackLoadedVersion(DataRow loadedHeaderRow)
        {
            _versionStampInvoiceId = 0;
            LoadedVersionStamp = null;
            if (loadedHeaderRow == null ||
                !loadedHeaderRow.Table.Columns.Contains(VersionStampColumn) ||
                !loadedHeaderRow.Table.Columns.Contains("InvoiceID") ||
                loadedHeaderRow[VersionStampColumn] == DBNull.Value)
            {
                return;
            }

            // Records which invoice the stamp belongs to, so a later save of a different InvoiceID
            // does not compare against this stamp.
            _versionStampInvoiceId = Convert.ToInt32(loadedHeaderRow["InvoiceID"]);
            LoadedVersionStamp = Convert.ToString(loadedHeaderRow[VersionStampColumn]);
        }
        /// <summary>
        /// The *FC totals are set to zero by EnsureRateFields when the document is in base
        /// currency. Otherwise each is recomputed from its base-currency twin and its current value
        /// through CurrencyCompat.ResolveForeignAmount.
        /// </summary>
        public decimal TotalAmountFC { get; set; }
        public decimal TotalDiscountFC { get; set; }
        public decimal? TotalDiscountPercent { get; set; } = null; // درصد تخفیف کل
        public decimal ExpensesFC { get; set; }
        public decimal AdditionsFC { get; set; }
        public decimal TaxAmountFC { get; set; }
        public decimal WithholdingTaxAmountFC { get; set; }
        public decimal PaidAmountFC { get; set; }
        public decimal RiminingFC { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Idempotency key. A new save that finds an invoice already carrying this key returns that
        /// invoice instead of inserting, and sets WasIdempotentReplay.
        /// </summary>
        public string ClientOperationKey { get; set; }
        /// <summary>True when a prior save with the same idempotency key was replayed.</summary>
        public bool WasIdempotentReplay { get; private set; }
        private readonly CashFlowSyncService _cashFlowSync = new CashFlowSyncService();
        /// <summary>
        /// Created on first use by the CurrencyCompat property; it wraps the inherited xClsDb.
        /// </summary>
        private MultiCurrencyDbCompat _currencyCompat;
        /// <summary>
        /// Per-instance flag; it is set only after the detail table and its sale-context columns
        /// are confirmed, so a failed check is repeated on the next call.
        /// </summary>
        private bool _invoiceDetailStorageValidated;
        private readonly CashFlowClassifierService _cashFlowClassifier = new CashFlowClassifierService();
        private readonly ClsMain xClsMain = ClsMain.Instance;
        public Regs xRegs = new Regs();
        /// <summary>
        /// Filled by LoadInvoiceWithID with the selected header row; a new empty table replaces it
        /// on each load.
        /// </summary>
        public DataTable Dt_Invoice = new DataTable();
        /// <summary>
        /// Replaced with the advanced service's warnings at the end of each successful save; a
        /// replayed save leaves the previous list.
        /// </summary>
        public List<string> AdvancedWarnings { get; private set; } = new List<string>();
        public IReadOnlyList<int> PostedAccountIds { get; private set; } = new List<int>();
        /// <summary>
        /// Working line table. LoadDetails fills it, the save reads its non-deleted rows, and
        /// InsertInvoiceDetails writes the generated DetailsID values back into it.
        /// </summary>
        public DataTable Dt_Details = new DataTable();
        public DataTable Dt_Stores_Lkp = new DataTable();

        /// <summary>
        /// Static, so schema validation for numbering is shared by every Invoice in the process and
        /// runs once per database key.
        /// </summary>
        private static readonly object EnsureNumberingSchemaSync = new object();
        private static readonly HashSet<string> EnsuredNumberingSchemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The base-currency header amounts; EnsureRateFields derives the matching *FC properties
        /// from them.
        /// </summary>
        public decimal TotalDiscount { get; set; } = 0m;
        public decimal Expenses { get; set; } = 0m;
        public decimal Additions { get; set; } = 0m;
        public decimal TaxAmount { get; set; } = 0m;
        public decimal? WithholdingTaxPercent { get; set; } = null;
        public decimal WithholdingTaxAmount { get; set; } = 0m;
        public decimal PaidAmount { get; set; } = 0m;
        public decimal Rimining { get; set; } = 0m;
        public string Notes { get; set; }
        /// <summary>
        /// Passed through InvoiceNetCalculator.NormalizeBearer before it is stored.
        /// </summary>
        public int ExpensesBearerId { get; set; }
        /// <summary>
        /// When true, updates and deletions skip collecting item and store pairs, so the
        /// after-the-fact negative-stock check never runs.
        /// </summary>
        public bool AllowNegativeStockOutflow { get; set; } = false;
        /// <summary>
        /// Optimistic version counter. Inserts write it (at least 1), updates write it plus one,
        /// and after a save it is reread from the row.
        /// </summary>
        public int DocVersion { get; set; } = 1;

        /// <summary>
        /// The numeric values are the ones stored in InvoiceType; the save path compares against
        /// Purchase, PurchaseReturn and OpeningInventory through this enum.
        /// </summary>
        public enum InvoiceTypeEnum
        {
            Purchase = 0,              // خرید
            Sale = 1,                  // فروش
            PurchaseReturn = 2,        // مرجوعی خرید
            SaleReturn = 3,            // مرجوعی فروش
            OpeningInventory = 4,       // موجودی افتتاحیه
            InventoryWithdrawal = 5,    // خروج موجودی
            ConsumablePurchase = 6,     // خرید مصرفی
            ServiceSale = 7             // فروش خدمات
        }

        /// <summary>
        /// Lazily built so that no compatibility object is created until a currency-aware operation
        /// needs one.
        /// </summary>
        private MultiCurrencyDbCompat CurrencyCompat
        {
            get { return _currencyCompat ?? (_currencyCompat = new MultiCurrencyDbCompat(xClsDb)); }
        }

        /// <summary>
        /// Returns true when the resolved document currency equals the base currency. An unset
        /// BaseCurrencyID is looked up first; for example, with base 1 and CurrencyID null,
        /// ResolveDocumentCurrencyId decides what null maps to before the comparison.
        /// </summary>
        private bool UsesBaseCurrency()
        {
            int baseCurrencyId = BaseCurrencyID.GetValueOrDefault();
            if (baseCurrencyId <= 0)
            {
                baseCurrencyId = CurrencyCompat.ResolveBaseCurrencyId();
            }

            return CurrencyCompat.ResolveDocumentCurrencyId(CurrencyID, baseCurrencyId) == baseCurrencyId;
        }

        private bool ColumnAllowsNull(string tableName, string columnName)
        {
            return DaqiqSchemaProbeCache.ColumnAllowsNull(xClsDb, tableName, columnName);
        }

        /// <summary>
        /// Chooses what to store in a foreign-amount column. A foreign-currency document stores the
        /// amount. A base-currency document stores NULL when the named column accepts NULL, and 0
        /// when it does not, so inserts into NOT NULL columns still succeed.
        /// </summary>
        private object ValueOrNullForBaseCurrency(string tableName, string nonNullableColumn, decimal amount)
        {
            if (!UsesBaseCurrency())
            {
                return amount;
            }

            if (!ColumnAllowsNull(tableName, nonNullableColumn))
            {
                return 0m;
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Normalises every currency field before amounts are read or written. It resolves the base
        /// and document currency and defaults RateDate. It validates manual rates and resolves a
        /// usable rate, throwing when none is usable. It fills RateType, RateSource and
        /// ExchangeRateID, then zeroes or recomputes all eight *FC totals. Most readers and writers
        /// call it first, so it runs many times per save and must stay repeatable.
        /// </summary>
        private void EnsureRateFields()
        {
            int baseCurrencyId = BaseCurrencyID.GetValueOrDefault();
            if (baseCurrencyId <= 0)
            {
                baseCurrencyId = CurrencyCompat.ResolveBaseCurrencyId();
            }

            int currencyId = CurrencyCompat.ResolveDocumentCurrencyId(CurrencyID, baseCurrencyId);
            // Rates are looked up for a date, so an unset RateDate takes the invoice date, or now
            // when that is also unset.
            if (!RateDate.HasValue)
            {
                RateDate = InvoiceDate ?? DateTime.Now;
            }

            // A manually entered rate for a foreign document is checked up front, before
            // ResolveForeignDocument could replace it, so an unusable typed rate fails with its
            // own message.
            if (currencyId != baseCurrencyId && string.Equals(RateSource, DaqiqDocumentRateSources.ManualEntry, StringComparison.OrdinalIgnoreCase))
            {
                CurrencyRateContract.EnsureUsableOrThrow(
                    ExchangeRate,
                    currencyId,
                    baseCurrencyId,
                    CurrencyRateContract.CurrencyLabel(xClsDb, currencyId),
                    RateDate.Value);
            }

            var resolvedRate = CurrencyRateContract.ResolveForDocument(
                xClsDb,
                ExchangeRate,
                currencyId,
                baseCurrencyId,
                RateDate.Value,
                RateType);
            // Guards the resolved rate as well; EnsureUsableOrThrow is expected to throw here,
            // since the rate was just found unusable.
            if (!CurrencyRateContract.IsUsable(resolvedRate.Rate, currencyId, baseCurrencyId))
            {
                CurrencyRateContract.EnsureUsableOrThrow(
                    resolvedRate.Rate,
                    currencyId,
                    baseCurrencyId,
                    CurrencyRateContract.CurrencyLabel(xClsDb, currencyId),
                    RateDate.Value);
            }

            BaseCurrencyID = baseCurrencyId;
            CurrencyID = currencyId;
            ExchangeRate = resolvedRate.Rate;
            // A missing or non-positive id from the resolver keeps whatever ExchangeRateID was
            // already set, rather than clearing it.
            if (resolvedRate.ExchangeRateID.HasValue && resolvedRate.ExchangeRateID.Value > 0)
            {
                ExchangeRateID = resolvedRate.ExchangeRateID;
            }

            if (string.IsNullOrWhiteSpace(RateType))
            {
                RateType = DaqiqDocumentRateBasis.Operational;
            }

            // A blank source becomes SameCurrency for base-currency documents and Auto otherwise;
            // an existing source is kept.
            if (string.IsNullOrWhiteSpace(RateSource))
            {
                RateSource = currencyId == baseCurrencyId
                    ? DaqiqDocumentRateSources.SameCurrency
                    : DaqiqDocumentRateSources.Auto;
            }

            // Base-currency documents carry no foreign amounts, so every *FC total is forced to
            // zero and the foreign recomputation is skipped.
            if (currencyId == baseCurrencyId)
            {
                TotalAmountFC = 0m;
                TotalDiscountFC = 0m;
                ExpensesFC = 0m;
                AdditionsFC = 0m;
                TaxAmountFC = 0m;
                WithholdingTaxAmountFC = 0m;
                PaidAmountFC = 0m;
                RiminingFC = 0m;
                return;
            }

            decimal rate = resolvedRate.Rate;
            // Each total passes its base amount and its current foreign value to the resolver, so
            // a foreign figure that was already entered can be preferred over a fresh conversion.
            TotalAmountFC = CurrencyCompat.ResolveForeignAmount(TotalAmount, TotalAmountFC, null, currencyId, baseCurrencyId, rate);
            TotalDiscountFC = CurrencyCompat.ResolveForeignAmount(TotalDiscount, TotalDiscountFC, null, currencyId, baseCurrencyId, rate);
            ExpensesFC = CurrencyCompat.ResolveForeignAmount(Expenses, ExpensesFC, null, currencyId, baseCurrencyId, rate);
            AdditionsFC = CurrencyCompat.ResolveForeignAmount(Additions, AdditionsFC, null, currencyId, baseCurrencyId, rate);
            TaxAmountFC = CurrencyCompat.ResolveForeignAmount(TaxAmount, TaxAmountFC, null, currencyId, baseCurrencyId, rate);
            WithholdingTaxAmountFC = CurrencyCompat.ResolveForeignAmount(WithholdingTaxAmount, WithholdingTaxAmountFC, null, currencyId, baseCurrencyId, rate);
            PaidAmountFC = CurrencyCompat.ResolveForeignAmount(PaidAmount, PaidAmountFC, null, currencyId, baseCurrencyId, rate);
            RiminingFC = CurrencyCompat.ResolveForeignAmount(Rimining, RiminingFC, null, currencyId, baseCurrencyId, rate);
        }

        /// <summary>
        /// Converts one base amount with the document's resolved rate. Amounts whose magnitude is
        /// below 0.000001 return 0 directly, so rounding noise is never converted.
        /// </summary>
        private decimal ConvertBaseToForeign(decimal amount)
        {
            EnsureRateFields();
            if (Math.Abs(amount) < 0.000001m)
            {
                return 0m;
            }

            return CurrencyCompat.ResolveForeignAmount(
                amount,
                null,
                null,
                CurrencyID.GetValueOrDefault(),
                BaseCurrencyID.GetValueOrDefault(),
                ExchangeRate);
        }

        /// <summary>
        /// Reads a base amount from a detail row that may hold any mix of foreign, base and legacy
        /// columns. Missing or NULL legacy values count as 0, and CurrencyCompat.ResolveBaseAmount
        /// decides which source wins for the document's currency and rate.
        /// </summary>
        private decimal ReadBaseAmount(DataRow row, string foreignField, string baseField, string legacyBaseField)
        {
            EnsureRateFields();
            object foreignValue = CurrencyCompat.GetRowValue(row, foreignField, DBNull.Value);
            object baseValue = CurrencyCompat.GetRowValue(row, baseField, DBNull.Value);
            decimal legacy = row != null && row.Table.Columns.Contains(legacyBaseField) && row[legacyBaseField] != DBNull.Value
                ? row[legacyBaseField].ToDecimalOrZero()
                : 0m;

            return CurrencyCompat.ResolveBaseAmount(
                legacy,
                foreignValue,
                baseValue,
                CurrencyID.GetValueOrDefault(),
                BaseCurrencyID.GetValueOrDefault(),
                ExchangeRate);
        }

        /// <summary>
        /// Mirror of ReadBaseAmount for the foreign side: the same three sources go to
        /// ResolveForeignAmount, with the legacy column as the base-side fallback.
        /// </summary>
        private decimal ReadForeignAmount(DataRow row, string foreignField, string baseField, string legacyField)
        {
            EnsureRateFields();
            object baseValue = CurrencyCompat.GetRowValue(row, baseField, DBNull.Value);
            object foreignValue = CurrencyCompat.GetRowValue(row, foreignField, DBNull.Value);
            decimal legacy = row != null && row.Table.Columns.Contains(legacyField) && row[legacyField] != DBNull.Value
                ? row[legacyField].ToDecimalOrZero()
                : 0m;

            return CurrencyCompat.ResolveForeignAmount(
                legacy,
                foreignValue,
                baseValue,
                CurrencyID.GetValueOrDefault(),
                BaseCurrencyID.GetValueOrDefault(),
                ExchangeRate);
        }
        /// <summary>
        /// Clamps negative tax to zero; for example, -5 returns 0 and 12 returns 12. The
        /// withholding variant below does the same.
        /// </summary>
        public decimal GetNormalizedTaxAmount()
        {
            return TaxAmount < 0 ? 0 : TaxAmount;
        }

        public decimal GetNormalizedWithholdingAmount()
        {
            return WithholdingTaxAmount < 0 ? 0 : WithholdingTaxAmount;
        }

        /// <summary>
        /// Replaces Dt_Details with an empty table in the full column layout, discarding any loaded
        /// rows. InvoiceMeasurePersistence then adds its measure columns.
        /// </summary>
        public void Data_Get_NewInvoiceDetails()
        {
            Dt_Details = new DataTable();
            Dt_Details.Columns.Add("DetailsID", typeof(int));
            Dt_Details.Columns.Add("InvoiceID", typeof(int));
            Dt_Details.Columns.Add("Row", typeof(int));
            Dt_Details.Columns.Add("ItemID", typeof(int));
            Dt_Details.Columns.Add("StoreID", typeof(int));
            Dt_Details.Columns.Add("Qty", typeof(decimal));
            Dt_Details.Columns.Add("Price", typeof(decimal));
            Dt_Details.Columns.Add("Discount", typeof(decimal));
            Dt_Details.Columns.Add("Additions", typeof(decimal));
            Dt_Details.Columns.Add("UnitPrice", typeof(decimal));
            Dt_Details.Columns.Add("Total", typeof(decimal));
            Dt_Details.Columns.Add("CurrencyID", typeof(int));
            Dt_Details.Columns.Add("BaseCurrencyID", typeof(int));
            Dt_Details.Columns.Add("Rate", typeof(decimal));
            Dt_Details.Columns.Add("PriceBC", typeof(decimal));
            Dt_Details.Columns.Add("PriceFC", typeof(decimal));
            Dt_Details.Columns.Add("DiscountBC", typeof(decimal));
            Dt_Details.Columns.Add("DiscountFC", typeof(decimal));
            Dt_Details.Columns.Add("AdditionsBC", typeof(decimal));
            Dt_Details.Columns.Add("AdditionsFC", typeof(decimal));
            Dt_Details.Columns.Add("UnitPriceBC", typeof(decimal));
            Dt_Details.Columns.Add("UnitPriceFC", typeof(decimal));
            Dt_Details.Columns.Add("TotalBC", typeof(decimal));
            Dt_Details.Columns.Add("TotalFC", typeof(decimal));
            Dt_Details.Columns.Add("IsFree", typeof(bool));
            Dt_Details.Columns.Add("ItemKind", typeof(int));
            Dt_Details.Columns.Add("ItemName", typeof(string));
            Dt_Details.Columns.Add("ItemCode", typeof(string));
            Dt_Details.Columns.Add("BarCode", typeof(string));
            Dt_Details.Columns.Add("VariantDisplayName", typeof(string));
            Dt_Details.Columns.Add("VariantCode", typeof(string));
            Dt_Details.Columns.Add("VariantBarcode", typeof(string));
            Dt_Details.Columns.Add("UnitName", typeof(string));
            Dt_Details.Columns.Add("Description", typeof(string));
            Dt_Details.Columns.Add("AvailableQty", typeof(decimal));
            Dt_Details.Columns.Add("LastPrice", typeof(decimal));
            Dt_Details.Columns.Add("AverageCost", typeof(decimal));
            Dt_Details.Columns.Add("MinSalePrice", typeof(decimal));
            Dt_Details.Columns.Add("FormulaValuesJson", typeof(string));
            Dt_Details.Columns.Add("FormulaResult", typeof(decimal));
            Dt_Details.Columns.Add("PriceTier", typeof(int));
            Dt_Details.Columns.Add("SaleType", typeof(int));
            Dt_Details.Columns.Add("OperationType", typeof(int));
            Dt_Details.Columns.Add("CompositionHeaderID", typeof(int));
            Dt_Details.Columns.Add("CompositionMode", typeof(int));
            Dt_Details.Columns.Add("IsService", typeof(bool));
            Dt_Details.Columns.Add("IsCartonLineItem", typeof(bool));
            Dt_Details.Columns.Add("SerialNumber", typeof(string));
            Dt_Details.Columns.Add("BatchNumber", typeof(string));
            Dt_Details.Columns.Add("IsAssembly", typeof(bool));
            Dt_Details.Columns.Add("IsDisassembly", typeof(bool));
            Dt_Details.Columns.Add("IsAssemblyComponent", typeof(bool));
            Dt_Details.Columns.Add("IsDisassemblyComponent", typeof(bool));
            Dt_Details.Columns.Add("IsLocked", typeof(bool));
            Dt_Details.Columns.Add("RetailCartonID", typeof(int));
            Dt_Details.Columns.Add("ConversionStatus", typeof(int));
            Dt_Details.Columns.Add("UnitID", typeof(int));
            Dt_Details.Columns.Add("SerialNo", typeof(string));
            Dt_Details.Columns.Add("ExpiryDate", typeof(DateTime));
            Dt_Details.Columns.Add("SupplierGiftCartonBarCode", typeof(string));
            Dt_Details.Columns.Add("Tax", typeof(decimal));
            Dt_Details.Columns.Add("TaxTypeID", typeof(int));
            Dt_Details.Columns.Add("TaxTitle", typeof(string));
            Dt_Details.Columns.Add("BaseQty", typeof(decimal));
            Dt_Details.Columns.Add("MeasureID", typeof(int));
            Dt_Details.Columns.Add("DisplayMeasureID", typeof(int));
            Dt_Details.Columns.Add("LineStatus", typeof(int));
            InvoiceMeasurePersistence.EnsureColumns(Dt_Details);
        }

        /// <summary>
        /// Makes a loaded or caller-supplied Dt_Details usable by the save path. It only adds
        /// columns that are absent; existing columns keep their type and data, and nothing is
        /// removed. The measure columns are added last, as in Data_Get_NewInvoiceDetails.
        /// </summary>
        private void EnsureInvoiceDetailColumns()
        {
            if (Dt_Details == null)
            {
                Dt_Details = new DataTable();
            }

            var requiredColumns = new Dictionary<string, Type>
            {
                { "DetailsID", typeof(int) },
                { "InvoiceID", typeof(int) },
                { "Row", typeof(int) },
                { "ItemID", typeof(int) },
                { "Qty", typeof(decimal) },
                { "Price", typeof(decimal) },
                { "Discount", typeof(decimal) },
                { "Additions", typeof(decimal) },
                { "UnitPrice", typeof(decimal) },
                { "Total", typeof(decimal) },
                { "CurrencyID", typeof(int) },
                { "BaseCurrencyID", typeof(int) },
                { "Rate", typeof(decimal) },
                { "PriceBC", typeof(decimal) },
                { "PriceFC", typeof(decimal) },
                { "DiscountBC", typeof(decimal) },
                { "DiscountFC", typeof(decimal) },
                { "AdditionsBC", typeof(decimal) },
                { "AdditionsFC", typeof(decimal) },
                { "UnitPriceBC", typeof(decimal) },
                { "UnitPriceFC", typeof(decimal) },
                { "TotalBC", typeof(decimal) },
                { "TotalFC", typeof(decimal) },
                { "IsFree", typeof(bool) },
                { "ItemName", typeof(string) },
                { "ItemCode", typeof(string) },
                { "BarCode", typeof(string) },
                { "VariantDisplayName", typeof(string) },
                { "VariantCode", typeof(string) },
                { "VariantBarcode", typeof(string) },
                { "UnitName", typeof(string) },
                { "StoreID", typeof(int) },
                { "Description", typeof(string) },
                { "PriceTier", typeof(int) },
                { "SaleType", typeof(int) },
                { "OperationType", typeof(int) },
                { "CompositionHeaderID", typeof(int) },
                { "CompositionMode", typeof(int) },
                { "IsService", typeof(bool) },
                { "IsCartonLineItem", typeof(bool) },
                { "SerialNumber", typeof(string) },
                { "BatchNumber", typeof(string) },
                { "IsAssembly", typeof(bool) },
                { "IsDisassembly", typeof(bool) },
                { "IsAssemblyComponent", typeof(bool) },
                { "IsDisassemblyComponent", typeof(bool) },
                { "IsLocked", typeof(bool) },
                { "RetailCartonID", typeof(int) },
                { "ConversionStatus", typeof(int) },
                { "UnitID", typeof(int) },
                { "SerialNo", typeof(string) },
                { "ExpiryDate", typeof(DateTime) },
                { "SupplierGiftCartonBarCode", typeof(string) },
                { "BaseQty", typeof(decimal) },
                { "MeasureID", typeof(int) },
                { "DisplayMeasureID", typeof(int) },
                { "LineStatus", typeof(int) }
            };

            foreach (var requiredColumn in requiredColumns)
            {
                if (!Dt_Details.Columns.Contains(requiredColumn.Key))
                {
                    Dt_Details.Columns.Add(requiredColumn.Key, requiredColumn.Value);
                }
            }

            InvoiceMeasurePersistence.EnsureColumns(Dt_Details);
        }

        /// <summary>
        /// Checks, once per instance, that invoicedetails exists with the sale-context columns that
        /// the load SELECT and the detail insert use. It throws a DataException that names every
        /// missing column rather than letting a later SQL statement fail.
        /// </summary>
        private void EnsureInvoiceDetailStorage()
        {
            if (_invoiceDetailStorageValidated)
            {
                return;
            }

            if (!CurrencyCompat.TableExists("invoicedetails"))
            {
                throw new DataException("جدول آیتم‌های فاکتور یافت نشد. Display زمینه بعدی فعال نمی‌شود.");
            }

            var requiredColumns = new[]
            {
                "PriceTier",
                "SaleType",
                "OperationType",
                "CompositionHeaderID",
                "CompositionMode",
                "SaleVariantDisplayName",
                "SaleVariantCode",
                "SaleVariantBarcode"
            };

            var missingColumns = requiredColumns
                .Where(column => !CurrencyCompat.ColumnExists("invoicedetails", column))
                .ToList();
            if (missingColumns.Count > 0)
            {
                throw new DataException(
                    "ستون‌های زمینه فروش در جدول invoicedetails موجود نیست: " +
                    string.Join(", ", missingColumns) +
                    "." + Environment.NewLine +
                    "لطفاً برنامه را روی دیتابیس مناسب اجرا کرده و ابتدا روال یکسان‌سازی verison.sql را در سطح دیتابیس مربوط به این منبع داده اجرا کنید. MySqlBackup فقط بک‌آپ می‌گیرد و این امکانات SELL_CONTEXT را نصب نمی‌کند.");
            }

            _invoiceDetailStorageValidated = true;
        }

        /// <summary>
        /// Runs before any delete or insert in a save. It requires at least one non-deleted row and
        /// a positive ItemID and StoreID on each, each found in items and stores within the same
        /// transaction. Row numbers in messages count only active rows: if the first row is
        /// deleted, the second row is reported as row 1.
        /// </summary>
        private void ValidateDetailReferences(MySqlTransaction transaction)
        {
            EnsureInvoiceDetailStorage();
            EnsureRateFields();
            if (Dt_Details == null)
            {
                throw new InvalidOperationException("جزئیات فاکتور برای اعتبارسنجی واحد ارائه نشده است.");
            }

            var activeRows = Dt_Details.Rows.Cast<DataRow>()
                .Where(row => row.RowState != DataRowState.Deleted)
                .ToList();
            if (activeRows.Count == 0)
            {
                throw new InvalidOperationException("ذخیره فاکتور بدون حداقل یک ردیف کالا امکان‌پذیر نیست.");
            }

            for (int index = 0; index < activeRows.Count; index++)
            {
                DataRow row = activeRows[index];
                int rowNumber = index + 1;
                int itemID = ReadPositiveInt(row, "ItemID");
                if (itemID <= 0)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(
                        new InvalidOperationException(
                            $"کالای ردیف {rowNumber} مشخص نیست. ذخیره فاکتور ممکن نیست."));
                }

                int storeId = ReadPositiveInt(row, "StoreID");
                if (storeId <= 0)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(
                        new InvalidOperationException(
                            $"انبار ردیف {rowNumber} مشخص نیست. ذخیره فاکتور ممکن نیست."));
                }

                if (!ReferenceExists("items", "ItemID", itemID, transaction))
                {
                    throw DaqiqErrorHandling.MarkUserFacing(
                        new InvalidOperationException(
                            $"کالای ردیف {rowNumber} در فهرست کالاها وجود ندارد. ذخیره متوقف شد."));
                }

                if (!ReferenceExists("stores", "StoreID", storeId, transaction))
                {
                    throw DaqiqErrorHandling.MarkUserFacing(
                        new InvalidOperationException(
                            $"انبار ردیف {rowNumber} در فهرست انبارها وجود ندارد. ذخیره متوقف شد."));
                }
            }
        }

        /// <summary>
        /// Returns 0 when the column is missing or the value is null or unparseable. Ints come back
        /// as they are, longs only when they fit an int, and text is parsed invariantly and
        /// truncated, so "12.9" gives 12. Negative numbers are returned unchanged; callers treat
        /// anything up to 0 as unset.
        /// </summary>
        private static int ReadPositiveInt(DataRow row, string columnName)
        {
            if (row == null || string.IsNullOrWhiteSpace(columnName) ||
                row.Table == null || !row.Table.Columns.Contains(columnName))
            {
                return 0;
            }

            object rawValue = row[columnName];
            if (rawValue == null || rawValue == DBNull.Value)
            {
                return 0;
            }

            if (rawValue is int intValue)
            {
                return intValue;
            }

            if (rawValue is long longValue)
            {
                return longValue <= int.MaxValue && longValue >= int.MinValue ? (int)longValue : 0;
            }

            string text = Convert.ToString(
                rawValue,
                System.Globalization.CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            return decimal.TryParse(
                       text.Trim(),
                       System.Globalization.NumberStyles.Any,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out decimal decimalValue) &&
                   decimalValue >= int.MinValue &&
                   decimalValue <= int.MaxValue
                ? (int)decimal.Truncate(decimalValue)
                : 0;
        }

        /// <summary>
        /// Identifiers cannot be SQL parameters, so the table and column names pass
        /// EnsureSafeSqlIdentifier before they are concatenated, and only the id is bound. A blank
        /// name or an id of 0 or less returns false without any query.
        /// </summary>
        private bool ReferenceExists(string tableName, string columnName, int id, MySqlTransaction transaction)
        {
            if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName) || id <= 0)
            {
                return false;
            }

            string safeTable = DatabaseAccess.EnsureSafeSqlIdentifier(tableName, "validation table");
            string safeColumn = DatabaseAccess.EnsureSafeSqlIdentifier(columnName, "validation column");
            string sql = "SELECT COUNT(1) FROM `" + safeTable + "` WHERE `" + safeColumn + "` = @Id;";

            return Convert.ToInt32(
                       RunScalar(
                           sql,
                           new[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = id } },
                           transaction) ?? 0) > 0;
        }

        private string BuildDetailJoinClause(string detailAlias, string joinAlias)
        {
            return "LEFT JOIN items " + joinAlias + " ON " + joinAlias + ".ItemID = " + detailAlias + ".ItemID";
        }

        /// <summary>
        /// Builds the extra SELECT columns for LoadDetails. Each sale-context value is wrapped in
        /// COALESCE with a default. Composition header and mode fall back to the joined item's own
        /// values, then to 0. The stored SaleVariant* columns are aliased to the
        /// VariantDisplayName, VariantCode and VariantBarcode names used in Dt_Details. With d and
        /// i, it yields COALESCE(d.CompositionMode, COALESCE(i.CompositionMode, 0)) AS
        /// CompositionMode.
        /// </summary>
        private string BuildDetailSelectExtras(string detailAlias, string joinAlias)
        {
            string Coalesce(string column, string fallback)
            {
                return "COALESCE(" + detailAlias + "." + column + ", " + fallback + ")";
            }

            string CoalesceText(string column)
            {
                return "COALESCE(" + detailAlias + "." + column + ", '')";
            }

            string headerFallback = "COALESCE(" + joinAlias + ".CompositionHeaderID, 0)";
            string modeFallback = "COALESCE(" + joinAlias + ".CompositionMode, 0)";
            string compositionHeader = Coalesce("CompositionHeaderID", headerFallback);
            string compositionMode = Coalesce("CompositionMode", modeFallback);

            return ",\r\n       " + Coalesce("PriceTier", "0") + " AS PriceTier" +
                   ",\r\n       " + Coalesce("SaleType", "0") + " AS SaleType" +
                   ",\r\n       " + Coalesce("OperationType", "0") + " AS OperationType" +
                   ",\r\n       " + compositionHeader + " AS CompositionHeaderID" +
                   ",\r\n       " + compositionMode + " AS CompositionMode" +
                   ",\r\n       " + CoalesceText("SaleVariantDisplayName") + " AS VariantDisplayName" +
                   ",\r\n       " + CoalesceText("SaleVariantCode") + " AS VariantCode" +
                   ",\r\n       " + CoalesceText("SaleVariantBarcode") + " AS VariantBarcode";
        }

        /// <summary>
        /// Normalises composition rows after loading. Mode 1 sets OperationType 1 and IsAssembly,
        /// and a SaleType of 0 or less becomes 2. Mode 2 sets OperationType 2 and IsDisassembly,
        /// and such a SaleType becomes 3. Missing or generic variant names, codes and barcodes are
        /// filled from the resolved composition header. Non-empty results overwrite ItemName,
        /// ItemCode and BarCode, which the detail insert stores back as the SaleVariant* columns.
        /// </summary>
        private void EnsureConcreteItemDisplayNames(DataTable details)
        {
            if (details == null)
            {
                return;
            }

            // This call prepares Dt_Details itself, which LoadDetails passes in as details. The
            // checks that follow cover the four variant columns on whatever table was passed.
            EnsureInvoiceDetailColumns();
            if (!details.Columns.Contains("ItemCode"))
            {
                details.Columns.Add("ItemCode", typeof(string));
            }
            if (!details.Columns.Contains("VariantDisplayName"))
            {
                details.Columns.Add("VariantDisplayName", typeof(string));
            }
            if (!details.Columns.Contains("VariantCode"))
            {
                details.Columns.Add("VariantCode", typeof(string));
            }
            if (!details.Columns.Contains("VariantBarcode"))
            {
                details.Columns.Add("VariantBarcode", typeof(string));
            }

            var behaviorResolver = new InvoiceItemBehaviorResolverService();
            foreach (DataRow row in details.Rows.Cast<DataRow>().Where(row => row.RowState != DataRowState.Deleted))
            {
                int compositionMode = ReadIntOrZero(row, "CompositionMode");
                int compositionHeaderId = ReadIntOrZero(row, "CompositionHeaderID");
                // Only modes 1 and 2 are composition modes; rows with any other mode keep their
                // OperationType, flags and SaleType.
                if (compositionMode == 1 || compositionMode == 2)
                {
                    row["OperationType"] = compositionMode == 1 ? 1 : 2;
                    row["IsAssembly"] = compositionMode == 1;
                    row["IsDisassembly"] = compositionMode == 2;
                    int saleType = ReadIntOrZero(row, "SaleType");
                    if (saleType <= 0)
                    {
                        row["SaleType"] = compositionMode == 1 ? 2 : 3;
                    }
                }

                string displayName = ReadStringOrEmpty(row, "VariantDisplayName");
                string variantCode = ReadStringOrEmpty(row, "VariantCode");
                string variantBarcode = ReadStringOrEmpty(row, "VariantBarcode");
                bool displayNameIsGeneric = IsGenericCompositionLabel(displayName, compositionMode);

                // The header lookup runs only when something is missing or generic and the row has
                // a positive header id with mode 1 or 2, so ordinary rows never hit the resolver.
                if ((string.IsNullOrWhiteSpace(displayName) || displayNameIsGeneric ||
                     string.IsNullOrWhiteSpace(variantCode) || string.IsNullOrWhiteSpace(variantBarcode)) &&
                    compositionHeaderId > 0 &&
                    (compositionMode == 1 || compositionMode == 2))
                {
                    ResolvedCompositionHeader header = behaviorResolver.ResolveCompositionHeader(
                        ReadIntOrZero(row, "ItemID"),
                        compositionHeaderId,
                        compositionMode,
                        false);
                    if (header != null)
                    {
                        // A generic name is replaced even though it is not empty. A real existing
                        // name is kept unless it is blank.
                        string resolvedName = ChooseCompositionDisplayName(header.DisplayName, displayName, compositionMode);
                        if (string.IsNullOrWhiteSpace(displayName) || displayNameIsGeneric)
                        {
                            displayName = resolvedName;
                        }
                        if (string.IsNullOrWhiteSpace(variantCode))
                        {
                            variantCode = header.SaleVariantCode ?? string.Empty;
                        }
                        if (string.IsNullOrWhiteSpace(variantBarcode))
                        {
                            variantBarcode = header.SaleVariantBarcode ?? string.Empty;
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(displayName) && row.Table.Columns.Contains("ItemName"))
                {
                    row["ItemName"] = displayName;
                }
                if (!string.IsNullOrWhiteSpace(variantCode) && row.Table.Columns.Contains("ItemCode"))
                {
                    row["ItemCode"] = variantCode;
                }
                if (!string.IsNullOrWhiteSpace(variantBarcode) && row.Table.Columns.Contains("BarCode"))
                {
                    row["BarCode"] = variantBarcode;
                }
            }
        }

        /// <summary>
        /// Missing columns and NULL give 0; other values go through Convert.ToInt32, which throws
        /// on text that is not numeric.
        /// </summary>
        private static int ReadIntOrZero(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
            {
                return 0;
            }

            return Convert.ToInt32(row[columnName]);
        }

        private static string ReadStringOrEmpty(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
            {
                return string.Empty;
            }

            return Convert.ToString(row[columnName]) ?? string.Empty;
        }

        /// <summary>
        /// Treats a bare operation word as generic when it does not match the row's mode. An
        /// assembly word is generic for mode 0 or 2, and a disassembly word for mode 0 or 1. So an
        /// assembly row labelled with the assembly word keeps that label, while a disassembly row
        /// labelled with it has the label replaced.
        /// </summary>
        private static bool IsGenericCompositionLabel(string displayName, int compositionMode)
        {
            string normalized = NormalizeCompositionLabel(displayName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            if (normalized == "مونتاژ" || normalized == "assembly")
            {
                return compositionMode == 0 || compositionMode == 2;
            }

            return (normalized == "دمونتاژ" || normalized == "disassembly") && (compositionMode == 0 || compositionMode == 1);
        }

        /// <summary>
        /// Prefers the trimmed header name unless it is empty or generic for this mode. Next it
        /// takes the current name when that is not generic. Otherwise it returns empty, which
        /// leaves ItemName untouched.
        /// </summary>
        private static string ChooseCompositionDisplayName(string headerName, string currentName, int compositionMode)
        {
            string candidate = string.IsNullOrWhiteSpace(headerName) ? string.Empty : headerName.Trim();
            if (!string.IsNullOrWhiteSpace(candidate) && !IsGenericCompositionLabel(candidate, compositionMode))
            {
                return candidate;
            }

            if (!IsGenericCompositionLabel(currentName, compositionMode))
            {
                return (currentName ?? string.Empty).Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Makes label comparisons tolerant of spelling variants by folding the hamza and madda
        /// alef forms to plain alef, teh marbuta to heh and alef maksura to yeh, then trimming and
        /// lower-casing invariantly.
        /// </summary>
        private static string NormalizeCompositionLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Trim()
                .Replace('أ', 'ا')
                .Replace('إ', 'ا')
                .Replace('آ', 'ا')
                .Replace('ة', 'ه')
                .Replace('ى', 'ي')
                .ToLowerInvariant();
        }
        /// <summary>
        /// محاسبه موجودی حساب
        /// </summary>
        public decimal Data_Get_AccountBalance(int AccountID)
        {
            // Sums only posted regs for the account. When nothing matches, SUM yields NULL and the
            // method returns 0.
            string SQL = string.Format(
                "SELECT SUM(Debit) - SUM(Credit) AS Balance " +
                // v1.6 پاسخ مرجع Finance.md بخش 16: تعادل حساب فقط از سند ثبت‌شده فیلتر می‌شود.
                "FROM regs WHERE AccID = @AccID AND {0};",
                PostedEntriesSqlFilter.Condition(PostedEntriesSqlFilter.RegsAlias));

            var Params = new List<MySqlParameter>
            {
                new MySqlParameter("@AccID", MySqlDbType.Int32) { Value = AccountID }
            };

            var Dt_Balance = new DataTable();
            xClsDb.GetData(SQL, Params.ToArray(), Dt_Balance);

            if (Dt_Balance.Rows.Count > 0 && Dt_Balance.Rows[0]["Balance"] != DBNull.Value)
                return Dt_Balance.Rows[0]["Balance"].ToDecimalOrZero();

            return 0m;
        }
        /// <summary>
        /// بارگذاری اطلاعات فاکتور
        /// </summary>
        public void LoadInvoiceWithID(int invoiceId)
        {
            // Reads one header row into Dt_Invoice and copies a subset into properties: the
            // version fields, type, pay type, sale mode, price tier, tax-inclusive flag and user.
            // Other columns, such as amounts and codes, stay only in Dt_Invoice. The storage check
            // runs first so a missing schema fails before any query.
            EnsureInvoiceDetailStorage();

            // The presence of DocVersion is taken to mean that DocVersionStamp and
            // ClientOperationKey exist too, so all three are selected together or none is.
            string versionColumns = DaqiqSchemaProbeCache.ColumnExists(xClsDb, "invoices", "DocVersion")
                ? ", DocVersion, DocVersionStamp, ClientOperationKey"
                : string.Empty;
            string sql =
                "SELECT InvoiceID, InvoiceCode, ReceiptNo, InvoiceDate, InvoiceType, InvoicePayType, SaleMode, PriceTier, PricesIncludeTax, AccID, AccName,\r\n" +
                "       CashBoxID, CenterID, UserID, StoreID, FiscalYearID,\r\n" +
                "       CurrencyID, ExchangeRate, TotalAmountFC, TotalDiscountFC, TotalDiscountPercent, ExpensesFC, AdditionsFC, TaxAmountFC, WithholdingTaxAmountFC,\r\n" +
                "       PaidAmountFC, RiminingFC, TotalAmount, TotalDiscount, Expenses, Additions, TaxAmount, PaidAmount, Rimining,\r\n" +
                "       WithholdingTaxPercent, WithholdingTaxAmount, InstallmentInterestBC, Notes" +
                versionColumns + "\r\n" +
                "FROM invoices\r\n" +
                "WHERE InvoiceID = @InvoiceID\r\n" +
                "LIMIT 1;";

            var parameters = new[] { new MySqlParameter("@InvoiceID", invoiceId) };

            Dt_Invoice = new DataTable();
            xClsDb.GetData(sql, parameters, Dt_Invoice);

            if (Dt_Invoice.Rows.Count > 0)
            {
                var r = Dt_Invoice.Rows[0];
                // Records the stamp before anything else, so a following save of this invoice can
                // detect edits made by others since this load.
                TrackLoadedVersion(r);
                DocVersion = r.Table.Columns.Contains("DocVersion") && r["DocVersion"] != DBNull.Value
                    ? Convert.ToInt32(r["DocVersion"])
                    : 1;
                ClientOperationKey = r.Table.Columns.Contains("ClientOperationKey") && r["ClientOperationKey"] != DBNull.Value
                    ? Convert.ToString(r["ClientOperationKey"])
                    : null;
                InvoiceType = Convert.ToInt32(r["InvoiceType"]);
                InvoicePayType = Convert.ToInt32(r["InvoicePayType"]);
                SaleMode = r.Table.Columns.Contains("SaleMode") && r["SaleMode"] != DBNull.Value ? Convert.ToInt32(r["SaleMode"]) : 0;
                PriceTier = r.Table.Columns.Contains("PriceTier") && r["PriceTier"] != DBNull.Value ? (int?)Convert.ToInt32(r["PriceTier"]) : (int?)null;
                // Stored as an integer flag; only 1 counts as true, and NULL or a missing column
                // counts as false.
                PricesIncludeTax = r.Table.Columns.Contains("PricesIncludeTax")
                    && r["PricesIncludeTax"] != DBNull.Value
                    && Convert.ToInt32(r["PricesIncludeTax"]) == 1;
                if (r.Table.Columns.Contains("UserID") && r["UserID"] != DBNull.Value)
                    UserID = Convert.ToInt32(r["UserID"]);
            }
        }

        /// <summary>
        /// بارگذاری جزئیات فاکتور
        /// </summary>
        public void LoadDetails(int invoiceId)
        {
            // Skips the query when the first row already belongs to this invoice. Reloading the
            // same invoice after outside changes therefore needs Dt_Details cleared or replaced
            // first.
            if (Dt_Details != null &&
                Dt_Details.Rows.Count > 0 &&
                Dt_Details.Rows[0]["InvoiceID"] != DBNull.Value &&
                Convert.ToInt32(Dt_Details.Rows[0]["InvoiceID"]) == invoiceId)
            {
                return;
            }

            string joinClause = BuildDetailJoinClause("d", "i");
            string extraColumns = BuildDetailSelectExtras("d", "i");
            string SQL =
                "SELECT d.*" + extraColumns + "\r\n" +
                "FROM invoicedetails d\r\n" +
                joinClause + "\r\n" +
                "WHERE d.InvoiceID = @InvoiceID\r\n" +
                "ORDER BY d.Row ASC;";

            var Params = new[] { new MySqlParameter("@InvoiceID", invoiceId) };

            if (Dt_Details == null)
            {
                Dt_Details = new DataTable();
            }
            else
            {
                // Clear removes rows but keeps the columns, so GetData refills the same table and
                // the later column check only adds what is new.
                Dt_Details.Clear();
            }

            xClsDb.GetData(SQL, Params, Dt_Details);
            EnsureInvoiceDetailColumns();
            EnsureConcreteItemDisplayNames(Dt_Details);
        }

        private static string GetCurrentDatabaseKey()
        {
            return DaqiqDatabaseContext.CurrentKey;
        }

        /// <summary>
        /// Runs the full numbering schema validation at most once per database key per process. The
        /// key is recorded only after EnsureNumberingSchemaInternal returns, so a failed validation
        /// is retried on the next call, and the lock keeps two threads from validating the same key
        /// at once.
        /// </summary>
        public void EnsureInvoiceNumberingSchema()
        {
            string databaseKey = GetCurrentDatabaseKey();

            lock (EnsureNumberingSchemaSync)
            {
                if (EnsuredNumberingSchemas.Contains(databaseKey))
                {
                    return;
                }

                EnsureNumberingSchemaInternal();
                EnsuredNumberingSchemas.Add(databaseKey);
            }
        }

        private void EnsureNumberingSchemaInternal()
        {
            // Checks the columns, indexes and foreign key that numbering, POS resolution and
            // idempotency rely on. If any of these calls throws, the database key is not cached.
            DaqiqSchemaContract.ValidateApplicationSchema(xClsDb, false);

            DaqiqSchemaContract.ValidateRequiredColumns(
                xClsDb,
                "mand",
                new[] { "PosID", "DefaultCashBoxID", "CostCentersID", "FiscalYearID", "IsEmployee", "Username", "FullName", "UsesSellTimeDiscount", "UsesCustomerDiscount", "CenterID", "CreatedAt", "ModifyCode" });
            DaqiqSchemaContract.ValidateRequiredColumns(
                xClsDb,
                "daqiqrunningnumbers",
                new[] { "NumberScope", "FiscalYearID", "InvoiceType", "LastCounter", "UserID", "PosID", "FiscalYearCode", "Source", "CreatedAt", "ModifyCode" });
            DaqiqSchemaContract.ValidateRequiredColumns(
                xClsDb,
                "invoices",
                new[] { "PosID", "InvoiceSeqNo", "InvoiceNumberScope" });

            DaqiqSchemaContract.ValidateRequiredIndexes(
                xClsDb,
                "mand",
                new[] { "UX_mand_UserName", "UX_mand_PosID", "IDX_mand_FiscalYearID", "IDX_mand_DefaultCashBoxID" });

            DaqiqSchemaContract.ValidateRequiredIndexes(
                xClsDb,
                "daqiqrunningnumbers",
                new[] { "UX_daqiqrunningnumbers_scope", "IDX_daqiqrunningnumbers_pos", "IDX_daqiqrunningnumbers_user" });

            DaqiqSchemaContract.ValidateRequiredIndexes(
                xClsDb,
                "invoices",
                new[] { "IDX_invoices_pos_invoice_seq", "UX_invoices_client_op_key" });

            DaqiqSchemaContract.ValidateRequiredForeignKeys(
                xClsDb,
                new[] { "FK_daqiqrunningnumbers_pos" });
        }

        private static string GetCurrentMachineNameForPos()
        {
            string machineName = Environment.MachineName;
            if (!string.IsNullOrWhiteSpace(machineName))
            {
                return machineName.Trim();
            }

            return "Unknown-POS";
        }

        private static string GetCurrentWindowsUserNameForPos()
        {
            string userName = Environment.UserName;
            return string.IsNullOrWhiteSpace(userName) ? string.Empty : userName.Trim();
        }
        /// <summary>
        /// Resolves the terminal for the current user and stores it in PosID. A missing terminal,
        /// or an id of 0 or less, throws, so no sale code is issued without a terminal.
        /// </summary>
        public int ResolveCurrentPosTerminalId()
        {
            EnsureInvoiceNumberingSchema();

            var terminal = PosTerminalService.ResolveCurrentTerminal(global::App.AppSettings2.Default.CurrentUserID, true);
            int posId = terminal == null ? 0 : terminal.PosID;

            if (posId <= 0)
            {
                throw new InvalidOperationException("شناسه ترمینال فروش فعال تعیین نشد. شماره فاکتور فروش بدون شناسه ترمینال صادر نمی‌شود.");
            }

            PosID = posId;
            return posId;
        }

        /// <summary>
        /// Switches on POS scoping and fills PosID only when it is not already positive;
        /// InvoiceNumberScope becomes "POS".
        /// </summary>
        public void PreparePosNumberingScope()
        {
            UsePosNumberingScope = true;
            if (PosID.GetValueOrDefault() <= 0)
            {
                PosID = ResolveCurrentPosTerminalId();
            }
            InvoiceNumberScope = "POS";
        }

        private int ResolveCashBoxIdForNumbering()
        {
            return 0;
        }

        /// <summary>
        /// When POS scoping is on, makes sure PosID is resolved, which can throw. The value it
        /// returns for numbering is 0 either way.
        /// </summary>
        private int ResolvePosIdForNumbering()
        {
            if (UsePosNumberingScope)
            {
                if (PosID.GetValueOrDefault() <= 0)
                {
                    PosID = ResolveCurrentPosTerminalId();
                }
            }

            return 0;
        }

        private string ResolveInvoiceNumberScope()
        {
            return "POS";
        }

        private string BuildInvoiceCodePrefix(int cashBoxId, int posId)
        {
            return string.Empty;
        }

        /// <summary>
        /// Recognises codes shaped as an optional prefix, then type text, fiscal-year code, a dash
        /// and digits. For a prefix "U4_P2" and suffix "105", the tail is found, "105" is all
        /// digits, and both parts start with U or P followed by digits, so it returns true. A
        /// prefix of "X9", three underscore parts, or a non-digit suffix all return false. Only the
        /// first occurrence of the tail is used.
        /// </summary>
        private bool MatchesScopedInvoiceCodeFormat(string invoiceCode)
        {
            invoiceCode = (invoiceCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(invoiceCode))
            {
                return false;
            }

            string expectedTail = GetBaseTypeText() + ResolveCurrentFiscalYearCode() + "-";
            int tailIndex = invoiceCode.IndexOf(expectedTail, StringComparison.OrdinalIgnoreCase);
            if (tailIndex < 0)
            {
                return false;
            }

            string seqSuffix = invoiceCode.Substring(tailIndex + expectedTail.Length);
            if (seqSuffix.Length == 0 || !seqSuffix.All(char.IsDigit))
            {
                return false;
            }

            string prefix = invoiceCode.Substring(0, tailIndex);
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return true;
            }

            var prefixParts = prefix.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (prefixParts.Length == 0 || prefixParts.Length > 2)
            {
                return false;
            }

            foreach (string part in prefixParts)
            {
                string trimmed = (part ?? string.Empty).Trim();
                if (trimmed.Length < 2)
                {
                    return false;
                }

                char scopeType = char.ToUpperInvariant(trimmed[0]);
                if (scopeType != 'U' && scopeType != 'P')
                {
                    return false;
                }

                string digits = trimmed.Substring(1);
                if (digits.Length == 0 || !digits.All(char.IsDigit))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the highest numeric suffix among codes that start with the pattern, for this
        /// year and type. It takes the text after the last dash and casts it to unsigned, so
        /// "ABC2024-42" counts as 42. No match gives 0.
        /// </summary>
        private long GetMaxExistingInvoiceSequence(string invoiceCodePattern, int fiscalYearId, int invoiceType, MySqlTransaction transaction)
        {
            string pattern = invoiceCodePattern ?? string.Empty;

            object value = RunScalar(
                @"SELECT COALESCE(MAX(CAST(SUBSTRING_INDEX(InvoiceCode, '-', -1) AS UNSIGNED)), 0) AS MaxSequence
                  FROM invoices
                  WHERE InvoiceCode LIKE CONCAT(@InvoiceCodePattern, '%')
                    AND FiscalYearID = @FiscalYearID
                    AND InvoiceType = @InvoiceType;",
                new[]
                {
                    new MySqlParameter("@InvoiceCodePattern", MySqlDbType.VarChar) { Value = pattern },
                    new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("@InvoiceType", MySqlDbType.Int32) { Value = invoiceType }
                },
                transaction);

            if (value != null && value != DBNull.Value)
            {
                return Convert.ToInt64(value);
            }

            return 0L;
        }

        /// <summary>
        /// Advances the counter row for this scope. INSERT IGNORE creates the row seeded with the
        /// largest existing code number, or does nothing if it exists. The UPDATE then sets it to
        /// the larger of itself and that number, plus one, and the SELECT reads the result back.
        /// With a counter of 40 and an existing code ending in 42, the next value is 43, so typed
        /// codes are never reissued.
        /// </summary>
        private long ReserveNextContinuousInvoiceSequence(
            MySqlTransaction transaction,
            int fiscalYearId,
            int invoiceType,
            string numberScope,
            int cashBoxId,
            int posId,
            string fiscalYearCode,
            string currentCodePattern)
        {
            long existingMax = GetMaxExistingInvoiceSequence(currentCodePattern, fiscalYearId, invoiceType, transaction);

            // Builds a fresh parameter array for each statement, since one MySqlParameter cannot
            // sit in two commands. Only the INSERT and UPDATE need @LastCounter.
            MySqlParameter[] CounterParameters(bool includeCounter)
            {
                var parameters = new List<MySqlParameter>
                {
                    new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("@InvoiceType", MySqlDbType.Int32) { Value = invoiceType },
                    new MySqlParameter("@NumberScope", MySqlDbType.VarChar) { Value = numberScope },
                    new MySqlParameter("@UserID", MySqlDbType.Int32) { Value = cashBoxId },
                    new MySqlParameter("@PosID", MySqlDbType.Int32) { Value = posId },
                    new MySqlParameter("@FiscalYearCode", MySqlDbType.VarChar) { Value = fiscalYearCode }
                };
                if (includeCounter)
                {
                    parameters.Add(new MySqlParameter("@LastCounter", MySqlDbType.Int64) { Value = existingMax });
                }
                return parameters.ToArray();
            }

            RunNonQuery(@"INSERT IGNORE INTO daqiqrunningnumbers
                          (NumberScope, FiscalYearID, InvoiceType, UserID, PosID, FiscalYearCode, LastCounter, Source)
                          VALUES (@NumberScope, @FiscalYearID, @InvoiceType, @UserID, @PosID, @FiscalYearCode, @LastCounter, 'continuous-init');",
                CounterParameters(true),
                transaction);

            RunNonQuery(@"UPDATE daqiqrunningnumbers
                          SET LastCounter = GREATEST(LastCounter, @LastCounter) + 1
                          WHERE NumberScope = @NumberScope
                            AND FiscalYearID = @FiscalYearID
                            AND InvoiceType = @InvoiceType
                            AND UserID = @UserID
                            AND PosID = @PosID
                            AND FiscalYearCode = @FiscalYearCode;",
                CounterParameters(true),
                transaction);

            object currentValue = RunScalar(
                @"SELECT LastCounter
                  FROM daqiqrunningnumbers
                  WHERE NumberScope = @NumberScope
                    AND FiscalYearID = @FiscalYearID
                    AND InvoiceType = @InvoiceType
                    AND UserID = @UserID
                    AND PosID = @PosID
                    AND FiscalYearCode = @FiscalYearCode
                  LIMIT 1;",
                CounterParameters(false),
                transaction);

            if (currentValue != null && currentValue != DBNull.Value)
            {
                return Convert.ToInt64(currentValue);
            }

            return 0L;
        }

        private string BuildInvoiceCode(int cashBoxId, int posId, string invoiceTypeCode, string fiscalYearCode, long sequenceNumber)
        {
            return BuildInvoiceCodePrefix(cashBoxId, posId) + invoiceTypeCode + fiscalYearCode + "-" + sequenceNumber.ToString();
        }

        private int GetFiscalYearId()
        {
            return FiscalYearID > 0 ? FiscalYearID : global::App.AppSettings2.Default.ActiveFiscalYearID;
        }

        /// <summary>
        /// Picks the year code for the active or assigned year, ignoring codes with an underscore
        /// other than at the very end, and preferring the highest SortOrder. With no row, it falls
        /// back to the current year formatted as "yyyy" with the current culture.
        /// </summary>
        private string ResolveCurrentFiscalYearCode()
        {
            object fiscalCode = xClsDb.ExecuteScalar(
                @"SELECT Code
                  FROM lkpfiscalyears
                  WHERE FiscalYearID = @FiscalYearID
                    AND (INSTR(Code, '_') = 0 OR INSTR(Code, '_') = LENGTH(Code))
                  ORDER BY SortOrder DESC, Code DESC
                  LIMIT 1;",
                new[] { new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = GetFiscalYearId() } });

            if (fiscalCode != null && fiscalCode != DBNull.Value)
            {
                return fiscalCode.ToString();
            }
            return DateTime.Now.ToString("yyyy");
        }

        /// <summary>
        /// The type text is part of every generated code, so changing these strings changes the
        /// pattern used to find existing numbers and to recognise auto-format codes.
        /// </summary>
        private string GetBaseTypeText()
        {
            switch (InvoiceType)
            {
                case InvoiceTypePolicy.Purchase: return "خرید";
                case InvoiceTypePolicy.Sale: return "فروش";
                case InvoiceTypePolicy.PurchaseReturn: return "مرجوع خرید";
                case InvoiceTypePolicy.SaleReturn: return "مرجوع فروش";
                case InvoiceTypePolicy.OpeningGoods: return "افتتاحیه";
                case InvoiceTypePolicy.StockIssue: return "خروج موجودی";
                case InvoiceTypePolicy.ConsumablePurchase: return "خرید مصرفی";
                case InvoiceTypePolicy.ServiceSale: return "فروش خدمات";
                default: return "سایر";
            }
        }

        private string GetNumberingPrefix()
        {
            int cashBoxId = ResolveCashBoxIdForNumbering();
            int posId = ResolvePosIdForNumbering();
            return BuildInvoiceCodePrefix(cashBoxId, posId);
        }

        private string GetMachineCodeForNumbering()
        {
            return GetNumberingPrefix();
        }

        private string BuildCurrentCodeStart()
        {
            string invoiceTypeCode = GetBaseTypeText();
            string fiscalYearCode = ResolveCurrentFiscalYearCode();
            return GetNumberingPrefix() + invoiceTypeCode + fiscalYearCode + "-";
        }

        /// <summary>
        /// True when the code starts with the prefix, type text, year code and dash of the current
        /// moment and ends in at least one digit only. A code from another fiscal year therefore
        /// does not match.
        /// </summary>
        private bool DoesInvoiceCodeMatchNewFormat(string invoiceCode)
        {
            invoiceCode = (invoiceCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(invoiceCode))
                return false;

            string expectedStart = BuildCurrentCodeStart();
            if (!invoiceCode.StartsWith(expectedStart, StringComparison.OrdinalIgnoreCase))
                return false;

            string afterExpected = invoiceCode.Substring(expectedStart.Length);
            return afterExpected.Length > 0 && afterExpected.All(char.IsDigit);
        }

        /// <summary>
        /// Decides whether the save assigns a code. That happens when the code is blank, equals the
        /// last preview, or has either automatic shape. A code in the automatic shape is
        /// re-reserved even if the user typed it; any other code is kept as entered.
        /// </summary>
        private bool ShouldAutoAssignInvoiceCode()
        {
            if (string.IsNullOrWhiteSpace(InvoiceCode))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(_pendingPreviewInvoiceCode) &&
                string.Equals(InvoiceCode.Trim(), _pendingPreviewInvoiceCode, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return DoesInvoiceCodeMatchNewFormat(InvoiceCode) || MatchesScopedInvoiceCodeFormat(InvoiceCode);
        }

        /// <summary>
        /// Shows the likely next code without reserving it. It runs no lock, reads outside any
        /// transaction, and uses the highest existing code plus one, or 1 when none exists. The
        /// code actually saved can differ if others save first; the preview is remembered so the
        /// save knows to replace it.
        /// </summary>
        public string GenerateNextInvoiceCode()
        {
            EnsureInvoiceNumberingSchema();

            int fiscalYearId = GetFiscalYearId();
            int cashBoxId = ResolveCashBoxIdForNumbering();
            int posId = ResolvePosIdForNumbering();
            string invoiceTypeCode = GetBaseTypeText();
            string fiscalYearCode = ResolveCurrentFiscalYearCode();
            string currentCodePattern = BuildInvoiceCodePrefix(cashBoxId, posId) + invoiceTypeCode + fiscalYearCode + "-";
            long tailMaxExisting = GetMaxExistingInvoiceSequence(currentCodePattern, fiscalYearId, InvoiceType, null);

            long nextSequence = tailMaxExisting <= 0L ? 1L : tailMaxExisting + 1L;
            string preview = BuildInvoiceCode(cashBoxId, posId, invoiceTypeCode, fiscalYearCode, nextSequence);
            _pendingPreviewInvoiceCode = preview;
            return preview;
        }

        /// <summary>
        /// Looks for another invoice of the same type with this code. An exclude id of 0 or less
        /// excludes nothing, which suits new invoices; a positive id skips the invoice's own row
        /// during updates.
        /// </summary>
        private bool IsInvoiceCodeAlreadyUsed(string invoiceCode, int invoiceType, int excludeInvoiceId, MySqlTransaction transaction)
        {
            object existing = RunScalar(
                @"SELECT InvoiceID
                  FROM invoices
                  WHERE InvoiceCode = @InvoiceCode
                    AND InvoiceType = @InvoiceType
                    AND (@InvoiceID <= 0 OR InvoiceID <> @InvoiceID)
                  LIMIT 1;",
                new[]
                {
                    new MySqlParameter("@InvoiceCode", MySqlDbType.VarChar) { Value = invoiceCode },
                    new MySqlParameter("@InvoiceType", MySqlDbType.Int32) { Value = invoiceType },
                    new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = excludeInvoiceId }
                },
                transaction);

            return Convert.ToInt32(existing ?? 0) > 0;
        }

        /// <summary>
        /// Reserves a unique code inside the caller's transaction. It takes a server-wide named
        /// lock per database, year, type, scope and year code, then advances the counter until the
        /// built code is unused by another invoice of this type. It sets InvoiceSeqNo and
        /// InvoiceNumberScope on success, and releases the lock in all cases once it was taken.
        /// </summary>
        private string GenerateAndReserveInvoiceCode(MySqlTransaction transaction)
        {
            EnsureInvoiceNumberingSchema();

            int fiscalYearId = GetFiscalYearId();
            int cashBoxId = ResolveCashBoxIdForNumbering();
            int posId = ResolvePosIdForNumbering();
            string numberScope = ResolveInvoiceNumberScope();
            string invoiceTypeCode = GetBaseTypeText();
            string fiscalYearCode = ResolveCurrentFiscalYearCode();
            string currentCodePattern = BuildInvoiceCodePrefix(cashBoxId, posId) + invoiceTypeCode + fiscalYearCode + "-";

            // The hashed database key keeps lock names short while separating databases on one
            // server, since MySQL named locks are server-wide.
            string lockName = string.Format(
                "daqiq_inv_{0}_{1}_{2}_{3}_{4}_{5}_{6}",
                GetDatabaseKeyHash(),
                fiscalYearId,
                InvoiceType,
                numberScope,
                cashBoxId,
                posId,
                fiscalYearCode);
            bool lockAcquired = false;

            try
            {
                AcquireNamedLock(lockName, transaction);
                lockAcquired = true;

                // Each pass advances the counter by one, so codes already taken by typed invoices
                // are skipped. After 100 taken codes in a row, it gives up.
                for (int attempt = 0; attempt < 100; attempt++)
                {
                    long candidateSequence = ReserveNextContinuousInvoiceSequence(
                        transaction,
                        fiscalYearId,
                        InvoiceType,
                        numberScope,
                        cashBoxId,
                        posId,
                        fiscalYearCode,
                        currentCodePattern);

                    if (candidateSequence <= 0L)
                    {
                        throw new InvalidOperationException("توالی فاکتور برای این دوره برقرار نشد.");
                    }

                    string candidateCode = BuildInvoiceCode(cashBoxId, posId, invoiceTypeCode, fiscalYearCode, candidateSequence);

                    if (!IsInvoiceCodeAlreadyUsed(candidateCode, InvoiceType, InvoiceID, transaction))
                    {
                        InvoiceSeqNo = candidateSequence;
                        InvoiceNumberScope = numberScope;
                        if (UsePosNumberingScope && posId > 0)
                        {
                            PosID = posId;
                        }
                        return candidateCode;
                    }
                }

                throw new InvalidOperationException("تخصیص شماره فاکتور ایمن تعداد ناموفق بود.");
            }
            finally
            {
                if (lockAcquired)
                    ReleaseNamedLock(lockName, transaction);
            }
        }

        /// <summary>
        /// Computes 32-bit FNV-1a over the database key, starting from the offset basis and
        /// multiplying by the FNV prime per character, and returns it as eight lowercase hex
        /// digits. Equal keys always give the same lock-name fragment.
        /// </summary>
        private static string GetDatabaseKeyHash()
        {
            string databaseKey = GetCurrentDatabaseKey() ?? string.Empty;
            uint hash = 2166136261u;
            foreach (char character in databaseKey)
            {
                hash ^= character;
                hash *= 16777619u;
            }

            return hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Waits up to 10 seconds. GET_LOCK returns 1 when the lock is taken, 0 on timeout and NULL
        /// on error; anything but 1 throws, so numbering never proceeds unlocked.
        /// </summary>
        private void AcquireNamedLock(string lockName, MySqlTransaction transaction)
        {
            object result = RunScalar(
                "SELECT GET_LOCK(@LockName, 10);",
                new[] { new MySqlParameter("@LockName", MySqlDbType.VarChar) { Value = lockName } },
                transaction);

            int acquired = result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
            if (acquired != 1)
            {
                throw new InvalidOperationException("قفل شماره فاکتور دریافت نشد. لطفاً دوباره تلاش کنید.");
            }
        }

        /// <summary>
        /// Errors while releasing are logged at info level and swallowed. This runs from a finally
        /// block, so a release failure cannot hide the exception that ended the reservation.
        /// </summary>
        private void ReleaseNamedLock(string lockName, MySqlTransaction transaction)
        {
            try
            {
                RunScalar(
                    "SELECT RELEASE_LOCK(@LockName);",
                    new[] { new MySqlParameter("@LockName", MySqlDbType.VarChar) { Value = lockName } },
                    transaction);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.LogNonCritical(
                    ex,
                    "InvoiceNumberingLockRelease",
                    DaqiqErrorCategory.Database,
                    null,
                    "Invoice",
                    DaqiqErrorSeverity.Info);
            }
        }
        /// <summary>
        /// Chooses the unit price stored for a line. For purchases, purchase returns and opening
        /// stock, a free line gives 0, a positive net price that differs from the gross price wins,
        /// and otherwise the gross price is used when positive. With gross 100 and net 90 the
        /// result is 90; with gross 100 and net 100, it is 100. All other types use the net unit
        /// price.
        /// </summary>
        private decimal ResolveUnitPriceBase(DataRow r)
        {
            if (r == null) return 0m;

            bool excludeFromBilling = DaqiqInvoiceKinds.IsPurchase(InvoiceType)
                || InvoiceType == (int)InvoiceTypeEnum.PurchaseReturn
                || InvoiceType == (int)InvoiceTypeEnum.OpeningInventory;

            decimal unitPriceBase = ReadBaseAmount(r, "PriceFC", "PriceBC", "Price");
            decimal netUnitPriceBase = ReadBaseAmount(r, "UnitPriceFC", "UnitPriceBC", "UnitPrice");

            if (excludeFromBilling)
            {
                if (r.Table.Columns.Contains("IsFree") && r["IsFree"] != DBNull.Value && Convert.ToBoolean(r["IsFree"]))
                {
                    return 0m;
                }

                if (netUnitPriceBase > 0m && Math.Abs(netUnitPriceBase - unitPriceBase) > 0.000001m)
                {
                    return netUnitPriceBase;
                }

                return unitPriceBase > 0m ? unitPriceBase : netUnitPriceBase;
            }

            return netUnitPriceBase;
        }
        /// <summary>
        /// ذخیره فاکتور
        /// </summary>
        public void InsertInvoice(MySqlTransaction transaction = null)
        {
            EnsureRateFields();
            var cols = new System.Collections.Generic.List<string>
            {
                "InvoiceRef","InvoiceType","InvoicePayType","InvoiceCode","ReceiptNo","InvoiceDate",
                "AccID","CashBoxID","UserID","InvoiceGuid","CenterID","TotalAmount","TotalDiscount","Expenses","Additions",
                "TaxAmount","PaidAmount","Rimining","Notes","Address","Phone","AccName","FiscalYearID",
                "CurrencyID", "BaseCurrencyID", "ExchangeRate", "ExchangeRateID", "RateDate", "RateType", "RateSource", "TotalAmountFC", "TotalDiscountFC", "TotalDiscountPercent", "ExpensesFC", "AdditionsFC", "TaxAmountFC", "WithholdingTaxAmountFC",
                "PaidAmountFC", "RiminingFC", "WithholdingTaxPercent", "WithholdingTaxAmount", "InstallmentInterestBC", "PosID", "PricesIncludeTax", "InvoiceSeqNo", "InvoiceNumberScope", "OriginInvoiceID","PriceTier","ExpensesBearerID"
            };

            if (DaqiqSchemaProbeCache.ColumnExists(xClsDb, "invoices", "DocVersion"))
            {
                cols.Add("DocVersion");
            }

            if (DaqiqSchemaProbeCache.ColumnExists(xClsDb, "invoices", "ClientOperationKey"))
            {
                cols.Add("ClientOperationKey");
            }

            string SQL = CurrencyCompat.BuildInsertSql("invoices", cols, true);

            var Params = BuildInvoiceHeaderParameters();
            object result = RunScalar(SQL, Params, transaction);
            InvoiceID = Convert.ToInt32(result);
        }

        /// <summary>
        /// True only for MySQL duplicate-key errors whose message names the invoice code and type
        /// unique index.
        /// </summary>
        private static bool IsDuplicateInvoiceCodeException(MySqlException ex)
        {
            if (ex == null || ex.Number != MySqlDuplicateKeyErrorNumber)
            {
                return false;
            }

            return (ex.Message ?? string.Empty).IndexOf(InvoiceCodeUniqueIndexName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Inserts the header, retrying only on a code clash. If the code was typed, or otherwise
        /// not assigned by this save, a clash becomes a user-facing error. An auto-assigned code is
        /// reserved again and the insert repeated, until the retry limit makes it throw.
        /// </summary>
        private void InsertInvoiceWithAutoCode(MySqlTransaction transaction, bool assignCode)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    InsertInvoice(transaction);
                    return;
                }
                catch (MySqlException ex) when (IsDuplicateInvoiceCodeException(ex))
                {
                    if (!assignCode)
                    {
                        throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                            "شمارهٔ سند «" + InvoiceCode + "» تکراری است و داخل ذخیره همان شماره عوض نمی‌شود. لطفاً سند را دوباره ذخیره کنید.",
                            ex));
                    }
                    if (attempt >= InvoiceCodeInsertRetryLimit)
                    {
                        throw new InvalidOperationException("تخصیص شماره منحصربه‌فرد فاکتور پس از چند تلاش ناموفق بود.", ex);
                    }
                    InvoiceCode = GenerateAndReserveInvoiceCode(transaction);
                }
            }
        }
        /// <summary>
        /// Rewrites the header in place. InvoiceRef, InvoiceGuid and ClientOperationKey are not in
        /// the list, so those stay as first inserted, and DocVersion is written as the loaded value
        /// plus one when the column exists.
        /// </summary>
        public void UpdateInvoice(MySqlTransaction transaction = null)
        {
            EnsureRateFields();
            var cols = new System.Collections.Generic.List<string>
            {
                "InvoiceType","InvoicePayType","InvoiceCode","ReceiptNo","InvoiceDate",
                "AccID","CashBoxID","UserID","CenterID","TotalAmount","TotalDiscount","Expenses","Additions",
                "TaxAmount","PaidAmount","Rimining","Notes","Address","Phone","AccName",
                "FiscalYearID","CurrencyID", "BaseCurrencyID", "ExchangeRate", "ExchangeRateID", "RateDate", "RateType", "RateSource",
                "TotalAmountFC","TotalDiscountFC","TotalDiscountPercent","ExpensesFC","AdditionsFC",
                "TaxAmountFC","WithholdingTaxAmountFC","PaidAmountFC","RiminingFC","WithholdingTaxPercent","WithholdingTaxAmount","InstallmentInterestBC","PosID","PricesIncludeTax","InvoiceSeqNo","InvoiceNumberScope","OriginInvoiceID","PriceTier","ExpensesBearerID"
            };

            if (DaqiqSchemaProbeCache.ColumnExists(xClsDb, "invoices", "DocVersion"))
            {
                cols.Add("DocVersion");
            }

            string SQL = CurrencyCompat.BuildUpdateSql("invoices", cols, "InvoiceID = @InvoiceID");

            var Params = BuildInvoiceUpdateParameters();
            RunNonQuery(SQL, Params, transaction);
        }

        /// <summary>
        /// Stores positive ids and turns null, 0 or negatives into NULL.
        /// </summary>
        private static object SaleNumberOrDbNull(int? value)
        {
            return value.HasValue && value.Value > 0 ? (object)value.Value : DBNull.Value;
        }

        /// <summary>
        /// Blank references become null. A missing UserID falls back to the current application
        /// user, or stays null when that is not positive.
        /// </summary>
        private void NormalizeReferenceIdentifiers()
        {
            if (AccID.GetValueOrDefault() <= 0) AccID = null;
            if (CashBoxID.GetValueOrDefault() <= 0) CashBoxID = null;
            if (CenterID.GetValueOrDefault() <= 0) CenterID = null;
            if (UserID.GetValueOrDefault() <= 0) UserID = global::App.AppSettings2.Default.CurrentUserID > 0 ? global::App.AppSettings2.Default.CurrentUserID : (int?)null;
        }

        /// <summary>
        /// Fills 50 fixed slots whose names must cover every column InsertInvoice lists. A fresh
        /// InvoiceGuid is generated on every call. The optional DocVersion (at least 1) and
        /// ClientOperationKey (trimmed, or NULL when blank) parameters are appended only when the
        /// schema has those columns.
        /// </summary>
        private MySqlParameter[] BuildInvoiceHeaderParameters()
        {
            EnsureRateFields();
            NormalizeReferenceIdentifiers();

            var parameters = new MySqlParameter[50];
            parameters[0] = new MySqlParameter("@InvoiceGuid", Guid.NewGuid().ToString());
            parameters[1] = new MySqlParameter("@InvoiceRef", InvoiceRef);
            parameters[2] = new MySqlParameter("@InvoiceType", InvoiceType);
            parameters[3] = new MySqlParameter("@InvoicePayType", InvoicePayType);
            parameters[4] = new MySqlParameter("@InvoiceCode", InvoiceCode);
            parameters[5] = new MySqlParameter("@ReceiptNo", ReceiptNo);
            parameters[6] = new MySqlParameter("@InvoiceDate", InvoiceDate);
            parameters[7] = new MySqlParameter("@AccID", SaleNumberOrDbNull(AccID));
            parameters[8] = new MySqlParameter("@CashBoxID", SaleNumberOrDbNull(CashBoxID));
            parameters[9] = new MySqlParameter("@UserID", SaleNumberOrDbNull(UserID));
            parameters[10] = new MySqlParameter("@CenterID", SaleNumberOrDbNull(CenterID));
            parameters[11] = new MySqlParameter("@TotalAmount", TotalAmount);
            parameters[12] = new MySqlParameter("@TotalDiscount", TotalDiscount);
            parameters[13] = new MySqlParameter("@Expenses", Expenses);
            parameters[14] = new MySqlParameter("@Additions", Additions);
            parameters[15] = new MySqlParameter("@TaxAmount", TaxAmount);
            parameters[16] = new MySqlParameter("@PaidAmount", PaidAmount);
            parameters[17] = new MySqlParameter("@Rimining", Rimining);
            parameters[18] = new MySqlParameter("@Notes", Notes ?? "");
            parameters[19] = new MySqlParameter("@Address", Address ?? "");
            parameters[20] = new MySqlParameter("@Phone", Phone ?? "");
            parameters[21] = new MySqlParameter("@AccName", AccName ?? "");
            parameters[22] = new MySqlParameter("@FiscalYearID", FiscalYearID);
            parameters[23] = new MySqlParameter("@CurrencyID", CurrencyID);
            parameters[24] = new MySqlParameter("@BaseCurrencyID", BaseCurrencyID);
            parameters[25] = new MySqlParameter("@ExchangeRate", ExchangeRate);
            parameters[26] = new MySqlParameter("@Rate", ExchangeRate);
            parameters[27] = new MySqlParameter("@RateDate", RateDate);
            parameters[28] = new MySqlParameter("@RateType", DocumentExchangeRateService.NormalizeRateType(RateType));
            parameters[29] = new MySqlParameter("@ExchangeRateID", MySqlDbType.Int64)
            {
                Value = ExchangeRateID.HasValue && ExchangeRateID.Value > 0
                    ? (object)ExchangeRateID.Value
                    : DBNull.Value
            };
            parameters[30] = new MySqlParameter("@RateSource", MySqlDbType.VarChar)
            {
                Value = RateSource ?? string.Empty
            };
            parameters[31] = new MySqlParameter("@TotalAmountFC", ValueOrNullForBaseCurrency("invoices", "TotalAmountFC", TotalAmountFC));
            parameters[32] = new MySqlParameter("@TotalDiscountFC", ValueOrNullForBaseCurrency("invoices", "TotalDiscountFC", TotalDiscountFC));
            parameters[33] = new MySqlParameter("@TotalDiscountPercent", MySqlDbType.Decimal) { Value = TotalDiscountPercent.HasValue ? (object)TotalDiscountPercent.Value : DBNull.Value };
            parameters[34] = new MySqlParameter("@ExpensesFC", ValueOrNullForBaseCurrency("invoices", "ExpensesFC", ExpensesFC));
            parameters[35] = new MySqlParameter("@AdditionsFC", ValueOrNullForBaseCurrency("invoices", "AdditionsFC", AdditionsFC));
            parameters[36] = new MySqlParameter("@TaxAmountFC", ValueOrNullForBaseCurrency("invoices", "TaxAmountFC", TaxAmountFC));
            parameters[37] = new MySqlParameter("@WithholdingTaxPercent", MySqlDbType.Decimal) { Value = WithholdingTaxPercent.HasValue ? (object)WithholdingTaxPercent.Value : DBNull.Value };
            parameters[38] = new MySqlParameter("@WithholdingTaxAmount", WithholdingTaxAmount);
            parameters[39] = new MySqlParameter("@WithholdingTaxAmountFC", ValueOrNullForBaseCurrency("invoices", "WithholdingTaxAmountFC", WithholdingTaxAmountFC));
            parameters[40] = new MySqlParameter("@PaidAmountFC", ValueOrNullForBaseCurrency("invoices", "PaidAmountFC", PaidAmountFC));
            parameters[41] = new MySqlParameter("@RiminingFC", ValueOrNullForBaseCurrency("invoices", "RiminingFC", RiminingFC));
            parameters[42] = new MySqlParameter("@PosID", MySqlDbType.Int32) { Value = PosID.GetValueOrDefault() > 0 ? (object)PosID.Value : DBNull.Value };
            parameters[43] = new MySqlParameter("@PricesIncludeTax", MySqlDbType.Int16) { Value = PricesIncludeTax ? 1 : 0 };
            parameters[44] = new MySqlParameter("@InvoiceSeqNo", MySqlDbType.Int64) { Value = InvoiceSeqNo.GetValueOrDefault() > 0 ? (object)InvoiceSeqNo.Value : DBNull.Value };
            parameters[45] = new MySqlParameter("@InvoiceNumberScope", MySqlDbType.VarChar) { Value = InvoiceNumberScope ?? string.Empty };
            parameters[46] = new MySqlParameter("@OriginInvoiceID", MySqlDbType.Int32) { Value = OriginInvoiceID.GetValueOrDefault() > 0 ? (object)OriginInvoiceID.Value : DBNull.Value };
            parameters[47] = new MySqlParameter("@InstallmentInterestBC", MySqlDbType.Decimal) { Value = InstallmentInterestBC };
            // Only tiers 1 to 4 are stored; 0, 5 or null become NULL.
            parameters[48] = new MySqlParameter("@PriceTier", MySqlDbType.Int32) { Value = (PriceTier.HasValue && PriceTier.Value >= 1 && PriceTier.Value <= 4) ? (object)PriceTier.Value : DBNull.Value };
            parameters[49] = new MySqlParameter("@ExpensesBearerID", MySqlDbType.Int16) { Value = InvoiceNetCalculator.NormalizeBearer(ExpensesBearerId) };

            var list = new System.Collections.Generic.List<MySqlParameter>(parameters);
            if (DaqiqSchemaProbeCache.ColumnExists(xClsDb, "invoices", "DocVersion"))
            {
                list.Add(new MySqlParameter("@DocVersion", MySqlDbType.Int32) { Value = DocVersion > 0 ? DocVersion : 1 });
            }

            if (DaqiqSchemaProbeCache.ColumnExists(xClsDb, "invoices", "ClientOperationKey"))
            {
                list.Add(new MySqlParameter("@ClientOperationKey", MySqlDbType.VarChar, 64)
                {
                    Value = string.IsNullOrWhiteSpace(ClientOperationKey)
                        ? (object)DBNull.Value
                        : ClientOperationKey.Trim()
                });
            }

            return list.ToArray();
        }

        private MySqlParameter[] BuildInvoiceUpdateParameters()
        {
            EnsureRateFields();
            NormalizeReferenceIdentifiers();

            var parameters = new MySqlParameter[49];
            parameters[0] = new MySqlParameter("@InvoiceType", InvoiceType);
            parameters[1] = new MySqlParameter("@InvoicePayType", InvoicePayType);
            parameters[2] = new MySqlParameter("@InvoiceCode", InvoiceCode);
            parameters[3] = new MySqlParameter("@ReceiptNo", ReceiptNo);
            parameters[4] = new MySqlParameter("@InvoiceDate", InvoiceDate);
            parameters[5] = new MySqlParameter("@AccID", SaleNumberOrDbNull(AccID));
            parameters[6] = new MySqlParameter("@CashBoxID", SaleNumberOrDbNull(CashBoxID));
            parameters[7] = new MySqlParameter("@UserID", SaleNumberOrDbNull(UserID));
            parameters[8] = new MySqlParameter("@CenterID", SaleNumberOrDbNull(CenterID));
            parameters[9] = new MySqlParameter("@TotalAmount", TotalAmount);
            parameters[10] = new MySqlParameter("@TotalDiscount", TotalDiscount);
            parameters[11] = new MySqlParameter("@Expenses", Expenses);
            parameters[12] = new MySqlParameter("@Additions", Additions);
            parameters[13] = new MySqlParameter("@TaxAmount", TaxAmount);
            parameters[14] = new MySqlParameter("@PaidAmount", PaidAmount);
            parameters[15] = new MySqlParameter("@Rimining", Rimining);
            parameters[16] = new MySqlParameter("@Notes", Notes ?? "");
            parameters[17] = new MySqlParameter("@Address", Address ?? "");
            parameters[18] = new MySqlParameter("@Phone", Phone ?? "");
            parameters[19] = new MySqlParameter("@AccName", AccName ?? "");
            parameters[20] = new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = FiscalYearID };
            parameters[21] = new MySqlParameter("@CurrencyID", CurrencyID);
            parameters[22] = new MySqlParameter("@BaseCurrencyID", BaseCurrencyID);
            parameters[23] = new MySqlParameter("@ExchangeRate", ExchangeRate);
            parameters[24] = new MySqlParameter("@Rate", ExchangeRate);
            parameters[25] = new MySqlParameter("@RateDate", RateDate);
            parameters[26] = new MySqlParameter("@RateType", DocumentExchangeRateService.NormalizeRateType(RateType));
            parameters[27] = new MySqlParameter("@ExchangeRateID", MySqlDbType.Int64)
            {
                Value = ExchangeRateID.HasValue && ExchangeRateID.Value > 0
                    ? (object)ExchangeRateID.Value
                    : DBNull.Value
            };
            parameters[28] = new MySqlParameter("@RateSource", MySqlDbType.VarChar)
            {
                Value = RateSource ?? string.Empty
            };
            parameters[29] = new MySqlParameter("@TotalAmountFC", ValueOrNullForBaseCurrency("invoices", "TotalAmountFC", TotalAmountFC));
            parameters[30] = new MySqlParameter("@TotalDiscountFC", ValueOrNullForBaseCurrency("invoices", "TotalDiscountFC", TotalDiscountFC));
            parameters[31] = new MySqlParameter("@TotalDiscountPercent", MySqlDbType.Decimal) { Value = TotalDiscountPercent.HasValue ? (object)TotalDiscountPercent.Value : DBNull.Value };
            parameters[32] = new MySqlParameter("@ExpensesFC", ValueOrNullForBaseCurrency("invoices", "ExpensesFC", ExpensesFC));
            parameters[33] = new MySqlParameter("@AdditionsFC", ValueOrNullForBaseCurrency("invoices", "AdditionsFC", AdditionsFC));
            parameters[34] = new MySqlParameter("@TaxAmountFC", ValueOrNullForBaseCurrency("invoices", "TaxAmountFC", TaxAmountFC));
            parameters[35] = new MySqlParameter("@WithholdingTaxPercent", MySqlDbType.Decimal) { Value = WithholdingTaxPercent.HasValue ? (object)WithholdingTaxPercent.Value : DBNull.Value };
            parameters[36] = new MySqlParameter("@WithholdingTaxAmount", WithholdingTaxAmount);
            parameters[37] = new MySqlParameter("@WithholdingTaxAmountFC", ValueOrNullForBaseCurrency("invoices", "WithholdingTaxAmountFC", WithholdingTaxAmountFC));
            parameters[38] = new MySqlParameter("@PaidAmountFC", ValueOrNullForBaseCurrency("invoices", "PaidAmountFC", PaidAmountFC));
            parameters[39] = new MySqlParameter("@RiminingFC", ValueOrNullForBaseCurrency("invoices", "RiminingFC", RiminingFC));
            parameters[40] = new MySqlParameter("@PosID", MySqlDbType.Int32) { Value = PosID.GetValueOrDefault() > 0 ? (object)PosID.Value : DBNull.Value };
            parameters[41] = new MySqlParameter("@PricesIncludeTax", MySqlDbType.Int16) { Value = PricesIncludeTax ? 1 : 0 };
            parameters[42] = new MySqlParameter("@InvoiceSeqNo", MySqlDbType.Int64) { Value = InvoiceSeqNo.GetValueOrDefault() > 0 ? (object)InvoiceSeqNo.Value : DBNull.Value };
            parameters[43] = new MySqlParameter("@InvoiceNumberScope", MySqlDbType.VarChar) { Value = InvoiceNumberScope ?? string.Empty };
            parameters[44] = new MySqlParameter("@OriginInvoiceID", MySqlDbType.Int32) { Value = OriginInvoiceID.GetValueOrDefault() > 0 ? (object)OriginInvoiceID.Value : DBNull.Value };
            parameters[45] = new MySqlParameter("@InstallmentInterestBC", MySqlDbType.Decimal) { Value = InstallmentInterestBC };
            parameters[46] = new MySqlParameter("@PriceTier", MySqlDbType.Int32) { Value = (PriceTier.HasValue && PriceTier.Value >= 1 && PriceTier.Value <= 4) ? (object)PriceTier.Value : DBNull.Value };
            parameters[47] = new MySqlParameter("@ExpensesBearerID", MySqlDbType.Int16) { Value = InvoiceNetCalculator.NormalizeBearer(ExpensesBearerId) };
            parameters[48] = new MySqlParameter("@InvoiceID", InvoiceID);

            if (DaqiqSchemaProbeCache.ColumnExists(xClsDb, "invoices", "DocVersion"))
            {
                var list = new System.Collections.Generic.List<MySqlParameter>(parameters);
                // Bumps the stored version: a document loaded at version 3 is written as 4, so
                // another editor still holding 3 fails its version check.
                list.Add(new MySqlParameter("@DocVersion", MySqlDbType.Int32) { Value = DocVersion > 0 ? DocVersion + 1 : 1 });
                return list.ToArray();
            }

            return parameters;
        }
        private System.Collections.Generic.List<string> GetDetailColumnNames()
        {
            return new System.Collections.Generic.List<string>
            {
                "InvoiceID","ItemID","Qty","Price","Discount","Additions","UnitPrice","IsFree","Total","StoreID",
                "CurrencyID","BaseCurrencyID","Rate",
                "PriceBC","PriceFC","DiscountBC","DiscountFC","AdditionsBC","AdditionsFC","UnitPriceBC","UnitPriceFC","TotalBC","TotalFC",
                "PriceTier","SaleType","OperationType","CompositionHeaderID","CompositionMode",
                "SaleVariantDisplayName","SaleVariantCode","SaleVariantBarcode",
                "MeasureID","Tax","TaxTypeID","BaseQty"
            };
        }

        /// <summary>
        /// Turns one line into insert parameters. Base amounts come from the foreign, base and
        /// legacy columns through ReadBaseAmount, and the total is recomputed as the rounded unit
        /// price times the rounded quantity. A line with unit 150 and quantity 3 is stored with
        /// Total and TotalBC of 450, whatever Total it carried. Foreign unit and total are
        /// converted from base, or 0 for base-currency documents.
        /// </summary>
        private MySqlParameter[] BuildDetailInsertParameters(DataRow r)
        {
            // Reads the current version for added or modified rows and the default version
            // otherwise. Deleted rows never reach here, because callers filter them out first.
            object Value(string column)
            {
                if (r.RowState == DataRowState.Modified || r.RowState == DataRowState.Added)
                {
                    return r[column, DataRowVersion.Current] ?? r[column];
                }

                return r[column];
            }

            decimal resolvedUnitPrice = ResolveUnitPriceBase(r);
            decimal qty = Value("Qty") == DBNull.Value ? 0m : DaqiqDecimalPrecision.ToDecimalOrZero(Value("Qty"));
            decimal priceBase = ReadBaseAmount(r, "PriceFC", "PriceBC", "Price");
            decimal discountBase = ReadBaseAmount(r, "DiscountFC", "DiscountBC", "Discount");
            decimal additionsBase = ReadBaseAmount(r, "AdditionsFC", "AdditionsBC", "Additions");
            decimal unitPriceBase = DaqiqDecimalPrecision.ToDecimalOrZero(resolvedUnitPrice);
            // A zero unit price from ResolveUnitPriceBase, such as a free purchase line, is
            // retried from the unit-price columns directly. A free line with a stored unit price
            // is therefore still priced here.
            if (unitPriceBase <= 0m)
            {
                unitPriceBase = ReadBaseAmount(r, "UnitPriceFC", "UnitPriceBC", "UnitPrice");
            }

            decimal totalBase = DaqiqDecimalPrecision.RoundMoney(DaqiqDecimalPrecision.RoundMoney(unitPriceBase) * DaqiqDecimalPrecision.RoundQty(qty));
            decimal priceForeign = ReadForeignAmount(r, "PriceFC", "PriceBC", "Price");
            decimal discountForeign = ReadForeignAmount(r, "DiscountFC", "DiscountBC", "Discount");
            decimal additionsForeign = ReadForeignAmount(r, "AdditionsFC", "AdditionsBC", "Additions");
            decimal unitPriceForeign = UsesBaseCurrency() ? 0m : ConvertBaseToForeign(unitPriceBase);
            decimal totalForeign = UsesBaseCurrency() ? 0m : ConvertBaseToForeign(totalBase);

            var parameters = new System.Collections.Generic.List<MySqlParameter>
            {
                new MySqlParameter("@InvoiceID", InvoiceID),
                new MySqlParameter("@ItemID", Value("ItemID")),
                new MySqlParameter("@StoreID", Value("StoreID")),
                new MySqlParameter("@Qty", Value("Qty")),
                new MySqlParameter("@Price", priceBase),
                new MySqlParameter("@Discount", discountBase),
                new MySqlParameter("@Additions", additionsBase),
                new MySqlParameter("@UnitPrice", unitPriceBase),
                new MySqlParameter("@IsFree", Value("IsFree")),
                new MySqlParameter("@Total", totalBase),
                new MySqlParameter("@CurrencyID", CurrencyID),
                new MySqlParameter("@BaseCurrencyID", BaseCurrencyID),
                new MySqlParameter("@Rate", ExchangeRate),
                new MySqlParameter("@PriceBC", priceBase),
                new MySqlParameter("@DiscountBC", discountBase),
                new MySqlParameter("@AdditionsBC", additionsBase),
                new MySqlParameter("@UnitPriceBC", unitPriceBase),
                new MySqlParameter("@PriceFC", ValueOrNullForBaseCurrency("invoicedetails", "PriceBC", priceForeign)),
                new MySqlParameter("@DiscountFC", ValueOrNullForBaseCurrency("invoicedetails", "DiscountBC", discountForeign)),
                new MySqlParameter("@AdditionsFC", ValueOrNullForBaseCurrency("invoicedetails", "AdditionsBC", additionsForeign)),
                new MySqlParameter("@UnitPriceFC", ValueOrNullForBaseCurrency("invoicedetails", "UnitPriceBC", unitPriceForeign)),
                new MySqlParameter("@TotalFC", ValueOrNullForBaseCurrency("invoicedetails", "TotalBC", totalForeign)),
                new MySqlParameter("@TotalBC", totalBase)
            };

            parameters.Add(new MySqlParameter("@PriceTier", r.Table.Columns.Contains("PriceTier") ? Value("PriceTier") : 0));
            parameters.Add(new MySqlParameter("@SaleType", r.Table.Columns.Contains("SaleType") ? Value("SaleType") : 0));
            parameters.Add(new MySqlParameter("@OperationType", r.Table.Columns.Contains("OperationType") ? Value("OperationType") : 0));
            parameters.Add(new MySqlParameter("@CompositionHeaderID", r.Table.Columns.Contains("CompositionHeaderID") && Value("CompositionHeaderID") != DBNull.Value ? Value("CompositionHeaderID") : DBNull.Value));
            parameters.Add(new MySqlParameter("@CompositionMode", r.Table.Columns.Contains("CompositionMode") ? Value("CompositionMode") : 0));
            // The display fields that EnsureConcreteItemDisplayNames may have replaced are stored
            // in the SaleVariant* columns, so a reload shows the same variant name, code and
            // barcode.
            parameters.Add(new MySqlParameter("@SaleVariantDisplayName", r.Table.Columns.Contains("ItemName") ? (object)(Convert.ToString(Value("ItemName")) ?? string.Empty) : DBNull.Value));
            parameters.Add(new MySqlParameter("@SaleVariantCode", r.Table.Columns.Contains("ItemCode") ? (object)(Convert.ToString(Value("ItemCode")) ?? string.Empty) : DBNull.Value));
            parameters.Add(new MySqlParameter("@SaleVariantBarcode", r.Table.Columns.Contains("BarCode") ? (object)(Convert.ToString(Value("BarCode")) ?? string.Empty) : DBNull.Value));
            // MeasureID, TaxTypeID and BaseQty are stored as NULL unless positive; Tax defaults to
            // 0.
            parameters.Add(new MySqlParameter("@MeasureID", r.Table.Columns.Contains("MeasureID") && Value("MeasureID") != DBNull.Value && Convert.ToInt32(Value("MeasureID")) > 0 ? Value("MeasureID") : DBNull.Value));
            parameters.Add(new MySqlParameter("@Tax", r.Table.Columns.Contains("Tax") && Value("Tax") != DBNull.Value ? Value("Tax") : 0m));
            parameters.Add(new MySqlParameter("@TaxTypeID", r.Table.Columns.Contains("TaxTypeID") && Value("TaxTypeID") != DBNull.Value && Convert.ToInt32(Value("TaxTypeID")) > 0 ? Value("TaxTypeID") : DBNull.Value));
            parameters.Add(new MySqlParameter("@BaseQty", r.Table.Columns.Contains("BaseQty") && Value("BaseQty") != DBNull.Value && DaqiqDecimalPrecision.ToDecimalOrZero(Value("BaseQty")) > 0m ? Value("BaseQty") : DBNull.Value));

            return parameters.ToArray();
        }
        /// <summary>
        /// Inserts all non-deleted lines in batches of 100 and reads back the ids created from the
        /// first id onward. The ids are assigned to rows by position in ascending DetailsID order.
        /// A count mismatch throws instead of guessing, so printed output never points at the wrong
        /// detail row.
        /// </summary>
        private void InsertInvoiceDetails(MySqlTransaction transaction)
        {
            if (Dt_Details == null || Dt_Details.Rows.Count == 0) return;
            EnsureInvoiceDetailStorage();
            EnsureRateFields();

            System.Collections.Generic.List<DataRow> rowsToSave = new System.Collections.Generic.List<DataRow>();
            foreach (DataRow row in Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;
                rowsToSave.Add(row);
            }

            if (rowsToSave.Count == 0) return;

            System.Collections.Generic.List<string> cols = GetDetailColumnNames();
            var paramSets = new System.Collections.Generic.List<MySqlParameter[]>(rowsToSave.Count);
            foreach (DataRow r in rowsToSave)
            {
                paramSets.Add(BuildDetailInsertParameters(r));
            }

            long firstId = DaqiqMultiRowInsert.ExecuteReturnFirstId(
                "invoicedetails",
                cols,
                paramSets,
                (sql, parameters) => RunScalar(sql, parameters, transaction),
                100);

            System.Collections.Generic.List<int> generatedIds = GetGeneratedInvoiceDetailIds(firstId, transaction);
            if (generatedIds.Count != rowsToSave.Count)
            {
                throw new InvalidOperationException(
                    "شناسه‌های ذخیره‌شده جزئیات فاکتور با تعداد ردیف‌های مورد انتظار هم‌خوان نیست. " +
                    "خروجی چاپی فعال نشد تا هویت جزئیات چاپی با دیتابیس مطابقت داشته باشد: " +
                    rowsToSave.Count.ToString() + " در برابر " + generatedIds.Count.ToString() + ".");
            }

            for (int index = 0; index < rowsToSave.Count; index++)
            {
                if (rowsToSave[index].Table.Columns.Contains("DetailsID"))
                {
                    rowsToSave[index]["DetailsID"] = generatedIds[index];
                }
            }
        }

        /// <summary>
        /// Lists this invoice's detail ids at or above firstId in ascending order. It reads through
        /// the transaction's connection when one is given, so uncommitted rows are visible, and
        /// through xClsDb otherwise.
        /// </summary>
        private System.Collections.Generic.List<int> GetGeneratedInvoiceDetailIds(long firstId, MySqlTransaction transaction)
        {
            var generatedIds = new System.Collections.Generic.List<int>();
            var confirmationParameters = new[]
            {
                new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = InvoiceID },
                new MySqlParameter("@FirstId", MySqlDbType.Int64) { Value = firstId }
            };
            if (transaction != null)
            {
                using (var command = new MySqlCommand(
                    "SELECT DetailsID FROM invoicedetails WHERE InvoiceID = @InvoiceID AND DetailsID >= @FirstId ORDER BY DetailsID;",
                    transaction.Connection,
                    transaction))
                {
                    command.CommandTimeout = GetSqlCommandTimeoutSeconds();
                    command.Parameters.AddRange(confirmationParameters);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            generatedIds.Add(Convert.ToInt32(reader[0]));
                        }
                    }
                }

                return generatedIds;
            }

            var detailIdTable = new DataTable();
            xClsDb.GetData(
                "SELECT DetailsID FROM invoicedetails WHERE InvoiceID = @InvoiceID AND DetailsID >= @FirstId ORDER BY DetailsID;",
                confirmationParameters,
                detailIdTable);
            foreach (DataRow row in detailIdTable.Rows)
            {
                generatedIds.Add(Convert.ToInt32(row[0]));
            }

            return generatedIds;
        }

        /// <summary>
        /// One-shot handover. The pending snapshot is cleared even when nothing is returned. An
        /// empty snapshot or an invoice id of 0 or less yields null, and otherwise the items are
        /// rebound to the given invoice id.
        /// </summary>
        internal CashFlowSyncService.ManualOverrideSnapshot TakeManualCashFlowOverride(int invoiceId)
        {
            var snapshot = _pendingManualCashFlow;
            _pendingManualCashFlow = null;
            if (snapshot == null || snapshot.Count == 0 || invoiceId <= 0)
            {
                return null;
            }

            return new CashFlowSyncService.ManualOverrideSnapshot(invoiceId, snapshot.Items);
        }

        /// <summary>
        /// Blocks changes to an accounting head that has posted cash-flow items, comparing the
        /// state trimmed and lower-cased. When a posting lock date exists, it also checks that the
        /// earliest entry under this reference is not dated inside the locked period.
        /// </summary>
        private void EnsureRegHeadEditable(long refToUse, MySqlTransaction transaction)
        {
            var linkedResult = RunScalar(
                "SELECT COUNT(1) " +
                "FROM cashflowitems ci " +
                "JOIN reghead rh ON rh.RegHeadID = ci.RegHeadID " +
                "WHERE rh.RegHeadRef = @RefToUse " +
                "  AND LOWER(TRIM(ci.CashFlowState)) = 'posted';",
                new[] { new MySqlParameter("@RefToUse", MySqlDbType.Int64) { Value = refToUse } },
                transaction);

            if (linkedResult != null && linkedResult != DBNull.Value && Convert.ToInt32(linkedResult) != 0)
            {
                throw new InvalidOperationException(
                    "فاکتور به ردیف ثبت‌شده در جریان وجوه نقد وصل است. برای حفظ هم‌ترازی مالی، حذف مستقیم این فاکتور مجاز نیست.");
            }

            DateTime? lockDate = DaqiqPostingLockService.GetLockDate(transaction);
            if (!lockDate.HasValue)
            {
                return;
            }

            object entryDate = RunScalar(
                "SELECT RegDate FROM reghead WHERE RegHeadRef = @RefToUse ORDER BY RegDate LIMIT 1;",
                new[] { new MySqlParameter("@RefToUse", MySqlDbType.Int64) { Value = refToUse } },
                transaction);
            if (entryDate != null && entryDate != DBNull.Value)
            {
                DaqiqPostingLockService.EnsureExistingEntryNotLocked(Convert.ToDateTime(entryDate), lockDate.Value);
            }
        }

        /// <summary>
        /// Refuses saves into a closed fiscal year and onto a locked date. Advanced sale or pay
        /// modes skip both checks. Inside a transaction, the year row is read with LOCK IN SHARE
        /// MODE, so it cannot be changed by another transaction until this one ends. A missing year
        /// row is not an error; the date check still applies.
        /// </summary>
        private void EnsureFiscalYearOpen(MySqlTransaction transaction)
        {
            if (InvoiceAdvancedExecutionService.IsSaleOrPayModeAdvanced(this))
            {
                return;
            }

            if (FiscalYearID > 0)
            {
                var fiscalYear = new DataTable();
                var parameters = new[] { new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = FiscalYearID } };
                if (transaction != null)
                {
                    using (var command = new MySqlCommand(
                        "SELECT IsClosed, Code FROM lkpfiscalyears WHERE FiscalYearID = @FiscalYearID LOCK IN SHARE MODE;",
                        transaction.Connection,
                        transaction))
                    using (var adapter = new MySqlDataAdapter(command))
                    {
                        command.Parameters.AddRange(parameters);
                        adapter.Fill(fiscalYear);
                    }
                }
                else
                {
                    xClsDb.GetData("SELECT IsClosed, Code FROM lkpfiscalyears WHERE FiscalYearID = @FiscalYearID;", parameters, fiscalYear);
                }

                if (fiscalYear.Rows.Count > 0 &&
                    fiscalYear.Rows[0]["IsClosed"] != DBNull.Value &&
                    Convert.ToBoolean(fiscalYear.Rows[0]["IsClosed"]))
                {
                    throw new InvalidOperationException(
                        "سال مالی " + Convert.ToString(fiscalYear.Rows[0]["Code"]) + " بسته شده است و ثبت یا ویرایش فاکتور در آن مجاز نیست.");
                }
            }

            DaqiqPostingLockService.EnsureDateNotLocked((InvoiceDate ?? DateTime.Now).Date, transaction);
        }

        /// <summary>
        /// Label for messages: the quoted code when present, then "#" and the id, otherwise empty.
        /// </summary>
        private string GetInvoiceReferenceLabel()
        {
            if (!string.IsNullOrWhiteSpace(InvoiceCode))
            {
                return "«" + InvoiceCode.Trim() + "»";
            }

            if (InvoiceID > 0)
            {
                return "#" + InvoiceID.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Decides whether a missing accounting reference is expected. When the in-memory type is 0
        /// or less, the stored type is read. A type of 0 or less still returns false, and other
        /// types are checked by building a throwaway Invoice for the advanced-mode test.
        /// </summary>
        private bool IsAdvancedInvoiceWithoutRef(MySqlTransaction transaction)
        {
            int invoiceType = InvoiceType;
            if (invoiceType <= 0 && InvoiceID > 0)
            {
                object storedType = RunScalar(
                    "SELECT InvoiceType FROM invoices WHERE InvoiceID = @InvoiceID LIMIT 1;",
                    new[] { new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = InvoiceID } },
                    transaction);
                if (storedType != null && storedType != DBNull.Value)
                {
                    invoiceType = Convert.ToInt32(storedType);
                }
            }

            if (invoiceType <= 0)
            {
                return false;
            }

            return InvoiceAdvancedExecutionService.IsSaleOrPayModeAdvanced(new Invoice { InvoiceType = invoiceType });
        }

        /// <summary>
        /// Returns distinct positive head ids for the reference. Inside a transaction it uses FOR
        /// UPDATE, so those heads stay locked until the reversal commits.
        /// </summary>
        private List<int> GetLinkedRegHeadIds(long refToUse, MySqlTransaction transaction)
        {
            var regHeadIds = new List<int>();
            if (refToUse <= 0L)
            {
                return regHeadIds;
            }

            string sql = transaction != null
                ? "SELECT RegHeadID FROM reghead WHERE RegHeadRef = @RefToUse FOR UPDATE;"
                : "SELECT RegHeadID FROM reghead WHERE RegHeadRef = @RefToUse;";
            var rows = new DataTable();
            var refParameter = new MySqlParameter("@RefToUse", MySqlDbType.Int64) { Value = refToUse };
            if (transaction != null)
            {
                using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
                using (var adapter = new MySqlDataAdapter(command))
                {
                    command.CommandTimeout = GetSqlCommandTimeoutSeconds();
                    command.Parameters.Add(refParameter);
                    adapter.Fill(rows);
                }
            }
            else
            {
                xClsDb.GetData(sql, new[] { refParameter }, rows);
            }

            foreach (DataRow row in rows.Rows)
            {
                if (row["RegHeadID"] == DBNull.Value)
                {
                    continue;
                }

                int regHeadId = Convert.ToInt32(row["RegHeadID"]);
                if (regHeadId > 0 && !regHeadIds.Contains(regHeadId))
                {
                    regHeadIds.Add(regHeadId);
                }
            }

            return regHeadIds;
        }

        /// <summary>
        /// Loads only posted lines under the reference; a NULL currency or foreign amount becomes
        /// 0. A reference of 0 or less returns an empty list without querying.
        /// </summary>
        private List<(int AccID, decimal Debit, decimal Credit, int CurrencyID, decimal DebitFC, decimal CreditFC)> LoadPostedRegLines(long refToUse, MySqlTransaction transaction)
        {
            var lines = new List<(int AccID, decimal Debit, decimal Credit, int CurrencyID, decimal DebitFC, decimal CreditFC)>();
            if (refToUse <= 0L)
            {
                return lines;
            }

            string sql =
                "SELECT r.AccID, r.Debit, r.Credit, COALESCE(r.CurrencyID, 0) AS CurrencyID, " +
                "COALESCE(r.DebitFC, 0) AS DebitFC, COALESCE(r.CreditFC, 0) AS CreditFC " +
                "FROM regs r WHERE r.RegHeadRef = @RefToUse AND " +
                PostedEntriesSqlFilter.Condition("r") + ";";
            var rows = new DataTable();
            var refParameter = new MySqlParameter("@RefToUse", MySqlDbType.Int64) { Value = refToUse };
            if (transaction != null)
            {
                using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
                using (var adapter = new MySqlDataAdapter(command))
                {
                    command.CommandTimeout = GetSqlCommandTimeoutSeconds();
                    command.Parameters.Add(refParameter);
                    adapter.Fill(rows);
                }
            }
            else
            {
                xClsDb.GetData(sql, new[] { refParameter }, rows);
            }

            foreach (DataRow row in rows.Rows)
            {
                lines.Add((
                    Convert.ToInt32(row["AccID"]),
                    Convert.ToDecimal(row["Debit"]),
                    Convert.ToDecimal(row["Credit"]),
                    Convert.ToInt32(row["CurrencyID"]),
                    Convert.ToDecimal(row["DebitFC"]),
                    Convert.ToDecimal(row["CreditFC"])));
            }

            return lines;
        }

        /// <summary>
        /// Simulates removing the posted lines by swapping debit with credit, including the foreign
        /// columns. A cash debit of 500 becomes a credit of 500. Regs.CheckCashBalances then judges
        /// whether that removal would overdraw an account, with the negative-cash bypass copied
        /// from this invoice.
        /// </summary>
        private void CheckCashBalancesForReversal(long refToUse, int fiscalYearId, MySqlTransaction transaction)
        {
            if (refToUse <= 0L)
            {
                return;
            }

            var postedLines = LoadPostedRegLines(refToUse, transaction);
            if (postedLines.Count == 0)
            {
                return;
            }

            var reversedLines = postedLines
                .Select(line => (line.AccID, line.Credit, line.Debit, line.CurrencyID, line.CreditFC, line.DebitFC))
                .ToList();

            var regs = new Regs();
            regs.UserID = UserID.HasValue && UserID.Value > 0 ? UserID.Value : global::App.AppSettings2.Default.CurrentUserID;
            regs.RegHeadRef = refToUse;
            regs.BypassNegativeCashGuard = AllowNegativeCashOverride;
            regs.CheckCashBalances(reversedLines, fiscalYearId, 3, transaction);
        }

        /// <summary>
        /// Runs after the new postings exist. For each account whose net debit fell by more than
        /// 0.005, and which is not now a net credit, it queries the posted balance since the anchor
        /// date. For example, net debit going from 1000 to 300 triggers the query, and a balance
        /// below -0.005 is recorded. Foreign balances are checked per account and currency with a
        /// 0.0000005 tolerance.
        /// </summary>
        private void EnsureCashNotOverdrawnAfterUpdate(
            List<(int AccID, decimal Debit, decimal Credit, int CurrencyID, decimal DebitFC, decimal CreditFC)> priorLines,
            long refToUse,
            MySqlTransaction transaction)
        {
            if (priorLines == null || priorLines.Count == 0)
            {
                return;
            }

            var currentLines = LoadPostedRegLines(refToUse, transaction);
            var priorNet = priorLines
                .Where(line => line.AccID > 0)
                .GroupBy(line => line.AccID)
                .ToDictionary(group => group.Key, group => group.Sum(line => line.Debit - line.Credit));
            var currentNet = currentLines
                .Where(line => line.AccID > 0)
                .GroupBy(line => line.AccID)
                .ToDictionary(group => group.Key, group => group.Sum(line => line.Debit - line.Credit));

            int baseCurrencyId = CurrencyCompat.ResolveBaseCurrencyId();
            var priorForeignNet = priorLines
                .Where(line => line.AccID > 0 && line.CurrencyID > 0 && line.CurrencyID != baseCurrencyId)
                .GroupBy(line => (line.AccID, line.CurrencyID))
                .ToDictionary(group => group.Key, group => group.Sum(line => line.DebitFC - line.CreditFC));
            var currentForeignNet = currentLines
                .Where(line => line.AccID > 0 && line.CurrencyID > 0 && line.CurrencyID != baseCurrencyId)
                .GroupBy(line => (line.AccID, line.CurrencyID))
                .ToDictionary(group => group.Key, group => group.Sum(line => line.DebitFC - line.CreditFC));

            var violations = new List<(int AccID, decimal Debit, decimal Credit, int CurrencyID, decimal DebitFC, decimal CreditFC)>();
            string anchorClause = AccountBalanceAnchorSql.LowerBoundClause("r", "RegDate");
            string postedClause = PostedEntriesSqlFilter.Condition("r");

            foreach (var entry in priorNet)
            {
                int accountId = entry.Key;
                decimal priorAmount = entry.Value;
                if (priorAmount <= 0.005m)
                {
                    continue;
                }

                decimal currentAmount = currentNet.TryGetValue(accountId, out decimal currentValue) ? currentValue : 0m;
                if (currentAmount < -0.005m || priorAmount - currentAmount <= 0.005m)
                {
                    continue;
                }

                object balance = RunScalar(
                    "SELECT COALESCE(SUM(r.Debit - r.Credit), 0) FROM regs r WHERE r.AccID = @AccID AND " +
                    anchorClause + " AND " + postedClause + ";",
                    new[] { new MySqlParameter("@AccID", MySqlDbType.Int32) { Value = accountId } },
                    transaction);
                decimal balanceValue = balance == null || balance == DBNull.Value ? 0m : Convert.ToDecimal(balance);
                if (balanceValue < -0.005m)
                {
                    // A token credit line stands in for each overdrawn account, so the shared
                    // Regs.CheckCashBalances check produces the outcome and applies
                    // BypassNegativeCashGuard.
                    violations.Add((accountId, 0m, 0.006m, 0, 0m, 0m));
                }
            }

            foreach (var entry in priorForeignNet)
            {
                int accountId = entry.Key.AccID;
                int currencyId = entry.Key.CurrencyID;
                decimal priorAmount = entry.Value;
                if (priorAmount <= 0.0000005m)
                {
                    continue;
                }

                decimal currentAmount = currentForeignNet.TryGetValue(entry.Key, out decimal currentValue) ? currentValue : 0m;
                if (currentAmount < -0.0000005m || priorAmount - currentAmount <= 0.0000005m)
                {
                    continue;
                }

                object balance = RunScalar(
                    "SELECT COALESCE(SUM(r.DebitFC - r.CreditFC), 0) FROM regs r WHERE r.AccID = @AccID AND r.CurrencyID = @CurrencyID AND " +
                    anchorClause + " AND " + postedClause + ";",
                    new[]
                    {
                        new MySqlParameter("@AccID", MySqlDbType.Int32) { Value = accountId },
                        new MySqlParameter("@CurrencyID", MySqlDbType.Int32) { Value = currencyId }
                    },
                    transaction);
                decimal balanceValue = balance == null || balance == DBNull.Value ? 0m : Convert.ToDecimal(balance);
                if (balanceValue < -0.0000005m)
                {
                    violations.Add((accountId, 0m, 0m, currencyId, 0m, 0.000001m));
                }
            }

            if (violations.Count == 0)
            {
                return;
            }

            var regs = new Regs();
            regs.UserID = UserID.HasValue && UserID.Value > 0 ? UserID.Value : global::App.AppSettings2.Default.CurrentUserID;
            regs.RegHeadRef = refToUse;
            regs.BypassNegativeCashGuard = AllowNegativeCashOverride;
            regs.CheckCashBalances(violations, FiscalYearID, 3, transaction);
        }
        // ============================
        // حذف مؤثر (بازگشت اثر فاکتور)
        // ============================
        public void DeleteRegsByRef(long refToUse, MySqlTransaction transaction = null)
        {
            if (refToUse <= 0)
            {
                if (IsAdvancedInvoiceWithoutRef(transaction))
                    return;

                string refInfo = GetInvoiceReferenceLabel();
                throw DaqiqErrorHandling.MarkUserFacing(
                    new InvalidOperationException(
                        "شماره مرجع سند مالی فاکتور" +
                        (string.IsNullOrEmpty(refInfo) ? string.Empty : " " + refInfo) +
                        " نامعتبر است." + Environment.NewLine +
                        "لطفاً برای برگرداندن اثر مالی، فاکتور را به‌درستی بازگردانید."));
            }

            EnsureRegHeadEditable(refToUse, transaction);

            var regHeadIds = GetLinkedRegHeadIds(refToUse, transaction);
            foreach (int regHeadId in regHeadIds)
            {
                string reconciliationId = AccountReconciliationService.FindApprovedReconciliationForRegHead(regHeadId, transaction);
                if (!string.IsNullOrEmpty(reconciliationId))
                {
                    string invoiceInfo = GetInvoiceReferenceLabel();
                    throw DaqiqErrorHandling.MarkUserFacing(
                        new InvalidOperationException(
                            "نمی‌توان اثر مالی فاکتور" +
                            (string.IsNullOrEmpty(invoiceInfo) ? string.Empty : " " + invoiceInfo) +
                            " را بازگرداند؛ فاکتور در صورت حسابی با شماره " + reconciliationId + " دخیل است." + Environment.NewLine +
                            "ابتدا صورت حساب را باطل کنید."));
                }
            }
            ReleaseChequesLinkedToRegHead(refToUse, transaction);
            foreach (int regHeadId in regHeadIds)
            {
                _cashFlowSync.SyncAfterDelete(regHeadId, transaction);
            }

            var refParam = new[] { new MySqlParameter("@RefToUse", MySqlDbType.Int64) { Value = refToUse } };
            RunNonQuery("DELETE FROM regs WHERE RegHeadRef = @RefToUse;", refParam, transaction);

            RunNonQuery("DELETE FROM reghead WHERE RegHeadRef = @RefToUse;", refParam, transaction);
        }

        /// <summary>
        /// Undoes cheque deliveries recorded under this reference. It does nothing when the cheque
        /// table or its delivery column is absent. A cheque that was later cleared, returned,
        /// transferred or finally delivered makes the whole operation throw. Otherwise its delivery
        /// history is deleted and its delivery fields are cleared.
        /// </summary>
        private void ReleaseChequesLinkedToRegHead(long refToUse, MySqlTransaction transaction)
        {
            if (refToUse <= 0)
            {
                return;
            }

            if (!DaqiqSchemaProbeCache.TableExists(xClsDb, "chequeportfolio")
                || !DaqiqSchemaProbeCache.ColumnExists(xClsDb, "chequeportfolio", "ChequeDeliveredRegHeadRef"))
            {
                return;
            }

            const string linkedChequesSql =
                "SELECT ChequeID, ChequeNumber, ChequeBankName, ChequeClearedRegHeadRef, ChequeReturnedRegHeadRef " +
                "FROM chequeportfolio WHERE ChequeDeliveredRegHeadRef = @RefToUse;";
            var cheques = new DataTable();
            var refParameter = new MySqlParameter("@RefToUse", MySqlDbType.Int64) { Value = refToUse };
            if (transaction != null)
            {
                using (var command = new MySqlCommand(linkedChequesSql, transaction.Connection, transaction))
                {
                    command.CommandTimeout = GetSqlCommandTimeoutSeconds();
                    command.Parameters.Add(refParameter);
                    using (var adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(cheques);
                    }
                }
            }
            else
            {
                xClsDb.GetData(linkedChequesSql, new[] { refParameter }, cheques);
            }

            if (cheques.Rows.Count == 0)
            {
                return;
            }

            bool hasTransfers = DaqiqSchemaProbeCache.TableExists(xClsDb, "chequetransfers");
            bool hasDeliveryHistory = DaqiqSchemaProbeCache.TableExists(xClsDb, "chequedeliveryhistory");

            foreach (DataRow cheque in cheques.Rows)
            {
                int chequeId = Convert.ToInt32(cheque["ChequeID"]);
                string chequeNumber = Convert.ToString(cheque["ChequeNumber"]) ?? "#" + chequeId.ToString();
                string bankName = Convert.ToString(cheque["ChequeBankName"]) ?? string.Empty;
                var chequeParameter = new[] { new MySqlParameter("@ChequeID", MySqlDbType.Int32) { Value = chequeId } };

                if (cheque["ChequeClearedRegHeadRef"] != DBNull.Value || cheque["ChequeReturnedRegHeadRef"] != DBNull.Value)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(
                        new InvalidOperationException(
                            "چک شماره " + chequeNumber + " - " + bankName +
                            " پس از تحویل وصول یا برگشت شده است و امکان اصلاح این سند وجود ندارد."));
                }

                if (hasTransfers)
                {
                    object transferCount = RunScalar(
                        "SELECT COUNT(1) FROM chequetransfers WHERE ChequeID = @ChequeID;",
                        new[] { new MySqlParameter("@ChequeID", MySqlDbType.Int32) { Value = chequeId } },
                        transaction);
                    if (transferCount != null && transferCount != DBNull.Value && Convert.ToInt32(transferCount) > 0)
                    {
                        throw DaqiqErrorHandling.MarkUserFacing(
                            new InvalidOperationException(
                                "چک شماره " + chequeNumber + " - " + bankName +
                                " پس از تحویل دوباره منتقل شده است و امکان اصلاح این سند وجود ندارد."));
                    }
                }

                if (hasDeliveryHistory)
                {
                    object finalCount = RunScalar(
                        "SELECT COUNT(1) FROM chequedeliveryhistory WHERE ChequeID = @ChequeID AND IsFinal = 1;",
                        new[] { new MySqlParameter("@ChequeID", MySqlDbType.Int32) { Value = chequeId } },
                        transaction);
                    if (finalCount != null && finalCount != DBNull.Value && Convert.ToInt32(finalCount) > 0)
                    {
                        throw DaqiqErrorHandling.MarkUserFacing(
                            new InvalidOperationException(
                                "چک شماره " + chequeNumber + " - " + bankName +
                                " در تاریخچه تحویل قطعی شده است و امکان اصلاح این سند وجود ندارد."));
                    }

                    RunNonQuery(
                        "DELETE FROM chequedeliveryhistory WHERE ChequeID = @ChequeID;",
                        chequeParameter,
                        transaction);
                }

                RunNonQuery(
                    @"UPDATE chequeportfolio
                      SET ChequeDeliveredRegHeadRef = NULL,
                          ChequeDeliveredRegHeadCode = NULL,
                          ChequeDeliveredInvoiceId = NULL,
                          ChequeDeliveredInvoiceCode = NULL,
                          ChequeDeliveredAt = NULL,
                          ChequeDeliveredBy = NULL,
                          ChequeDeliveredDescription = ''
                      WHERE ChequeID = @ChequeID;",
                    new[] { new MySqlParameter("@ChequeID", MySqlDbType.Int32) { Value = chequeId } },
                    transaction);
            }
        }

        /// <summary>
        /// Collects the item and store pairs touched by this invoice's stock rows, matched by
        /// reference or invoice id, before they are deleted, so the balances can be rechecked
        /// afterwards. An invoice id of 0 or less returns no pairs.
        /// </summary>
        private List<(int ItemID, int StoreID)> GetStockPairsForInvoice(long refToUse, int invoiceId, MySqlTransaction transaction)
        {
            var pairs = new List<(int ItemID, int StoreID)>();
            if (invoiceId <= 0)
            {
                return pairs;
            }

            const string pairsSql =
                "SELECT DISTINCT ItemID, StoreID FROM transactions WHERE TransRef = @RefToUse OR InvoiceID = @InvoiceID;";
            var rows = new DataTable();
            var parameters = new[]
            {
                new MySqlParameter("@RefToUse", MySqlDbType.Int64) { Value = refToUse },
                new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = invoiceId }
            };
            if (transaction != null)
            {
                using (var command = new MySqlCommand(pairsSql, transaction.Connection, transaction))
                {
                    command.CommandTimeout = GetSqlCommandTimeoutSeconds();
                    command.Parameters.AddRange(parameters);
                    using (var adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(rows);
                    }
                }
            }
            else
            {
                xClsDb.GetData(pairsSql, parameters, rows);
            }

            foreach (DataRow row in rows.Rows)
            {
                int itemId = row["ItemID"] == DBNull.Value ? 0 : Convert.ToInt32(row["ItemID"]);
                int storeId = row["StoreID"] == DBNull.Value ? 0 : Convert.ToInt32(row["StoreID"]);
                if (itemId > 0 && storeId > 0)
                {
                    pairs.Add((itemId, storeId));
                }
            }

            return pairs;
        }

        /// <summary>
        /// Rechecks stock for each distinct pair, in item then store order, summing QtyIn minus
        /// QtyOut over all rows. A balance below -0.0001 throws a user-facing message that names
        /// the item, the store and the resulting quantity.
        /// </summary>
        private void EnsureNoNegativeStock(IEnumerable<(int ItemID, int StoreID)> pairs, MySqlTransaction transaction)
        {
            if (pairs == null)
            {
                return;
            }

            foreach (var pair in pairs.Distinct().OrderBy(pair => pair.ItemID).ThenBy(pair => pair.StoreID))
            {
                object balance = RunScalar(
                    "SELECT COALESCE(SUM(QtyIn - QtyOut), 0) FROM transactions WHERE ItemID = @ItemID AND StoreID = @StoreID;",
                    new[]
                    {
                        new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = pair.ItemID },
                        new MySqlParameter("@StoreID", MySqlDbType.Int32) { Value = pair.StoreID }
                    },
                    transaction);
                decimal stock = balance == null || balance == DBNull.Value ? 0m : Convert.ToDecimal(balance);
                if (stock < -0.0001m)
                {
                    object itemName = RunScalar(
                        "SELECT Name FROM items WHERE ItemID = @ItemID LIMIT 1;",
                        new[] { new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = pair.ItemID } },
                        transaction);
                    object storeName = RunScalar(
                        "SELECT StoreName FROM stores WHERE StoreID = @StoreID LIMIT 1;",
                        new[] { new MySqlParameter("@StoreID", MySqlDbType.Int32) { Value = pair.StoreID } },
                        transaction);
                    string itemLabel = Convert.ToString(itemName) ?? "#" + pair.ItemID.ToString();
                    string storeLabel = Convert.ToString(storeName) ?? "#" + pair.StoreID.ToString();
                    throw DaqiqErrorHandling.MarkUserFacing(
                        new InvalidOperationException(
                            string.Format("موجودی کالای «{0}» در انبار «{1}» منفی می‌شود ({2}).", itemLabel, storeLabel, stock)));
                }
            }
        }

        /// <summary>
        /// Deletes stock rows by reference only when the reference is positive, so a reference of 0
        /// cannot match unrelated rows; rows with this invoice id always match. Regs rows under the
        /// reference whose src contains the given marker text are removed too, with cloned
        /// parameters, because each command needs its own parameter objects.
        /// </summary>
        public void DeleteTransactionsByRef(long refToUse, int invoiceId, MySqlTransaction transaction = null)
        {
            var parameters = new[]
            {
                new MySqlParameter("@RefToUse", MySqlDbType.Int64) { Value = refToUse },
                new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = invoiceId }
            };

            RunNonQuery("DELETE FROM transactions WHERE (@RefToUse > 0 AND TransRef = @RefToUse) OR InvoiceID = @InvoiceID;", parameters, transaction);
            RunNonQuery("DELETE FROM regs WHERE RegHeadRef = @RefToUse AND src LIKE '%اسقاط سطري%';", CloneParameters(parameters), transaction);
        }

        public void DeleteDetailsByInvoice(int invoiceId, MySqlTransaction transaction = null)
        {
            var parameters = new[] { new MySqlParameter("@InvoiceID", invoiceId) };
            RunNonQuery("DELETE FROM invoicedetails WHERE InvoiceID = @InvoiceID;", parameters, transaction);
        }

        /// <summary>
        /// Rereads the invoice inside the transaction instead of trusting values held in memory,
        /// and throws when the row is gone. It uses transaction.Connection, so the transaction must
        /// not be null. IsFiscalYearClosed comes from InvoicePeriodState, and NULL references,
        /// types, years or shifts become 0.
        /// </summary>
        private InvoiceDeleteTarget LoadInvoiceDeleteTarget(InvoiceDeleteTarget requested, MySqlTransaction transaction)
        {
            if (requested == null || requested.InvoiceID <= 0)
            {
                throw new InvalidOperationException("شماره فاکتور مورد نظر به‌درستی تعیین نشده است.");
            }

            var dt = new DataTable();
            using (var cmd = new MySqlCommand(
                "SELECT InvoiceID, InvoiceRef, InvoiceCode, InvoiceType, FiscalYearID, InvoicePeriodState, ShiftID " +
                "FROM invoices WHERE InvoiceID = @InvoiceID LIMIT 1;",
                transaction.Connection,
                transaction))
            {
                cmd.CommandTimeout = GetSqlCommandTimeoutSeconds();
                cmd.Parameters.Add(new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = requested.InvoiceID });
                using (var adapter = new MySqlDataAdapter(cmd))
                {
                    adapter.Fill(dt);
                }
            }

            if (dt.Rows.Count == 0)
            {
                throw new InvalidOperationException("فاکتور مورد نظر توسط کاربر یا برنامه دیگری حذف شده است. شماره مرجع: " + requested.InvoiceID);
            }

            DataRow row = dt.Rows[0];
            return new InvoiceDeleteTarget
            {
                InvoiceID = Convert.ToInt32(row["InvoiceID"]),
                InvoiceRef = row["InvoiceRef"] == DBNull.Value ? 0L : Convert.ToInt64(row["InvoiceRef"]),
                InvoiceCode = Convert.ToString(row["InvoiceCode"]),
                InvoiceType = row["InvoiceType"] == DBNull.Value ? 0 : Convert.ToInt32(row["InvoiceType"]),
                FiscalYearID = row["FiscalYearID"] == DBNull.Value ? 0 : Convert.ToInt32(row["FiscalYearID"]),
                IsFiscalYearClosed = row["InvoicePeriodState"] != DBNull.Value && Convert.ToBoolean(row["InvoicePeriodState"]),
                ShiftID = row["ShiftID"] == DBNull.Value ? 0L : Convert.ToInt64(row["ShiftID"])
            };
        }

        /// <summary>
        /// Edits are refused when the invoice takes part in any settlement, as the debit or the
        /// credit invoice; an id of 0 or less skips the check.
        /// </summary>
        private void EnsureNoSettlementsForEdit(int invoiceId, MySqlTransaction transaction)
        {
            if (invoiceId <= 0)
            {
                return;
            }

            if (Convert.ToInt32(RunScalar(
                    "SELECT COUNT(1) FROM invoicesettlements WHERE InvoiceID = @InvoiceID OR CreditInvoiceID = @InvoiceID;",
                    new[] { new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = invoiceId } },
                    transaction) ?? 0) > 0)
            {
                string invoiceInfo = string.IsNullOrWhiteSpace(InvoiceCode) ? invoiceId.ToString() : InvoiceCode.Trim();
                throw new InvalidOperationException(
                    "نمی‌توان فاکتور شماره " + invoiceInfo + " را ویرایش کرد." + Environment.NewLine +
                    "برای این فاکتور تسویه ثبت شده است؛ اصلاح این حالت نیازمند انتقال در واحد تسویه است.");
            }
        }

        /// <summary>
        /// All checks run before anything is deleted: a closed period, settlements, linked returns,
        /// active landed cost, a closed shift, and any cheque referring to the invoice as
        /// delivered, received or linked. Each one throws with the code, or the id when the code is
        /// blank.
        /// </summary>
        private void ValidateInvoiceDeletion(InvoiceDeleteTarget target, MySqlTransaction transaction)
        {
            if (target == null || target.InvoiceID <= 0)
            {
                throw new InvalidOperationException("شماره فاکتور مورد نظر به‌درستی تعیین نشده است.");
            }

            string invoiceInfo = string.IsNullOrWhiteSpace(target.InvoiceCode) ? target.InvoiceID.ToString() : target.InvoiceCode.Trim();
            if (target.IsFiscalYearClosed)
            {
                throw new InvalidOperationException("نمی‌توان فاکتور شماره " + invoiceInfo + " را حذف کرد؛ دوره مالی آن بسته شده است.");
            }

            if (Convert.ToInt32(RunScalar(
                    "SELECT COUNT(1) FROM invoicesettlements WHERE InvoiceID = @InvoiceID OR CreditInvoiceID = @InvoiceID;",
                    new[] { new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = target.InvoiceID } },
                    transaction) ?? 0) > 0)
            {
                throw new InvalidOperationException("نمی‌توان فاکتور شماره " + invoiceInfo + " را حذف کرد؛ برای این فاکتور تسویه ثبت شده است.");
            }

            InvoiceReturnOriginService.EnsureNoLinkedReturns(target.InvoiceID, "حذف", transaction);
            PurchaseLandedCostService.EnsureNoActiveLandedCost(transaction, target.InvoiceID, invoiceInfo, "حذف");
            EnsureShiftOpen(target.ShiftID, invoiceInfo, "حذف", transaction);

            object chequeCount = RunScalar(
                "SELECT COUNT(1) " +
                "FROM chequeportfolio " +
                "WHERE ChequeDeliveredInvoiceId = @InvoiceID " +
                "   OR ChequeReceivedInvoiceId = @InvoiceID " +
                "   OR ChequeLinkedInvoiceId = @InvoiceID;",
                new[] { new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = target.InvoiceID } },
                transaction);
            if (Convert.ToInt32(chequeCount ?? 0) > 0)
            {
                throw new InvalidOperationException(
                    "نمی‌توان فاکتور شماره " + invoiceInfo + " را حذف کرد؛ " +
                    Convert.ToInt32(chequeCount).ToString() + " چک مرتبط با این فاکتور ثبت شده است.");
            }
        }

        /// <summary>
        /// Only a shift with a stored status other than Open blocks the action. No shift, no
        /// transaction or no status row lets it through, and the comparison trims and ignores case.
        /// </summary>
        private void EnsureShiftOpen(long shiftId, string invoiceCode, string actionLabel, MySqlTransaction transaction)
        {
            if (shiftId <= 0 || transaction == null)
            {
                return;
            }

            object result = RunScalar(
                "SELECT CommandStatus FROM posshifts WHERE ShiftID = @ShiftID LIMIT 1;",
                new[] { new MySqlParameter("@ShiftID", MySqlDbType.Int64) { Value = shiftId } },
                transaction);
            string status = result == null || result == DBNull.Value ? null : Convert.ToString(result);

            if (status == null)
            {
                return;
            }

            if (!string.Equals(status.Trim(), global::ItemEditor.PosShiftCodec.Open, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "امکان " + actionLabel + " فاکتور شماره " + (invoiceCode ?? string.Empty) + " نیست؛ این فاکتور متعلق به شیفتی است که دیگر باز نیست.");
            }
        }

        /// <summary>
        /// Returns 0 without a transaction, so EnsureShiftOpen is skipped for non-transactional
        /// callers.
        /// </summary>
        private long GetInvoiceShiftId(int invoiceId, MySqlTransaction transaction)
        {
            if (invoiceId <= 0 || transaction == null)
            {
                return 0L;
            }

            object result = RunScalar(
                "SELECT ShiftID FROM invoices WHERE InvoiceID = @InvoiceID LIMIT 1;",
                new[] { new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = invoiceId } },
                transaction);

            if (result != null && result != DBNull.Value)
            {
                return Convert.ToInt64(result);
            }

            return 0L;
        }

        private void DeleteInvoiceSubRecords(int invoiceId, MySqlTransaction transaction)
        {
            RunNonQuery(
                "DELETE FROM advancedinvoicecompositionusages WHERE InvoiceID = @InvoiceID;",
                new[] { new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = invoiceId } },
                transaction);
        }

        /// <summary>
        /// Deletes this invoice by id. Without a caller transaction, the load, validation and
        /// deletion run together inside a new xClsDb transaction; otherwise they use the given one.
        /// </summary>
        private void DeleteInvoiceCore(MySqlTransaction transaction = null)
        {
            var requested = new InvoiceDeleteTarget
            {
                InvoiceID = InvoiceID,
                InvoiceRef = InvoiceRef,
                InvoiceCode = InvoiceCode
            };

            if (transaction == null)
            {
                xClsDb.InTransaction((connection, activeTransaction) =>
                {
                    InvoiceDeleteTarget loaded = LoadInvoiceDeleteTarget(requested, activeTransaction);
                    ValidateInvoiceDeletion(loaded, activeTransaction);
                    DeleteInvoiceWithinTransaction(loaded, activeTransaction);
                });
                return;
            }

            InvoiceDeleteTarget target = LoadInvoiceDeleteTarget(requested, transaction);
            ValidateInvoiceDeletion(target, transaction);
            DeleteInvoiceWithinTransaction(target, transaction);
        }

        /// <summary>
        /// Removes dependants before the rows they refer to. The order is advanced artifacts,
        /// warranty, serials and composition usages. Then come the stock rows, with a balance
        /// recheck unless negative stock is allowed by flag or permission. Then costing and
        /// pharmacy reversal, the accounting reversal, and finally the detail rows and the header
        /// row.
        /// </summary>
        private void DeleteInvoiceWithinTransaction(InvoiceDeleteTarget target, MySqlTransaction transaction)
        {
            if (target == null || target.InvoiceID <= 0)
            {
                throw new InvalidOperationException("شماره فاکتور مورد نظر به‌درستی تعیین نشده است.");
            }

            if (transaction == null)
            {
                throw new InvalidOperationException("حذف فاکتور فقط داخل تراکنش پایگاه داده مجاز است.");
            }

            var advancedPersistence = new InvoiceAdvancedPersistenceService();
            advancedPersistence.DeleteAdvancedArtifacts(target.InvoiceID, target.InvoiceRef, transaction);
            WarrantyRegistrationService.OnInvoiceDeleting(transaction, target.InvoiceID, global::App.AppSettings2.Default.CurrentUserID);
            DaqiqSerialService.ReverseInvoiceEffects(
                transaction,
                target.InvoiceID,
                global::App.AppSettings2.Default.CurrentUserID,
                global::App.AppSettings2.Default.CurrentCostCenterID <= 0 ? (int?)null : global::App.AppSettings2.Default.CurrentCostCenterID);
            DeleteInvoiceSubRecords(target.InvoiceID, transaction);

            // Pairs are gathered before the stock rows are deleted; afterwards there would be
            // nothing to find them by.
            List<(int ItemID, int StoreID)> stockPairs =
                AllowNegativeStockOutflow || PermissionService.For("Sales").CanSellNegativeStock
                    ? null
                    : GetStockPairsForInvoice(target.InvoiceRef, target.InvoiceID, transaction);
            DeleteTransactionsByRef(target.InvoiceRef, target.InvoiceID, transaction);
            if (stockPairs != null && stockPairs.Count > 0)
            {
                EnsureNoNegativeStock(stockPairs, transaction);
            }

            ItemCostingEngine.ReverseInvoiceEffects(transaction, target.InvoiceID);
            DaqiqPharmacyEnforcementService.ReverseInvoiceDispense(target.InvoiceID, transaction);

            int previousInvoiceId = InvoiceID;
            int previousInvoiceType = InvoiceType;
            string previousInvoiceCode = InvoiceCode;
            try
            {
                // The target's id, type and code are applied for the duration of the reversal,
                // because DeleteRegsByRef reads them for messages and for the advanced-mode test.
                // The finally block restores them even when the reversal throws.
                InvoiceID = target.InvoiceID;
                if (target.InvoiceType > 0)
                {
                    InvoiceType = target.InvoiceType;
                }
                if (!string.IsNullOrWhiteSpace(target.InvoiceCode))
                {
                    InvoiceCode = target.InvoiceCode;
                }

                CheckCashBalancesForReversal(target.InvoiceRef, target.FiscalYearID > 0 ? target.FiscalYearID : FiscalYearID, transaction);
                DeleteRegsByRef(target.InvoiceRef, transaction);
            }
            finally
            {
                InvoiceID = previousInvoiceId;
                InvoiceType = previousInvoiceType;
                InvoiceCode = previousInvoiceCode;
            }

            DeleteDetailsByInvoice(target.InvoiceID, transaction);
            RunNonQuery(
                "DELETE FROM invoices WHERE InvoiceID = @InvoiceID;",
                new[] { new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = target.InvoiceID } },
                transaction);
        }

        /// <summary>
        /// Drops null entries and ids of 0 or less, keeps the first target per id, and throws when
        /// none remain. Inside one InTransaction callback, every invoice is loaded and validated
        /// before any is deleted, so one rejected invoice stops the batch before deleting anything.
        /// </summary>
        public void DeleteInvoicesInTransaction(IEnumerable<InvoiceDeleteTarget> targets)
        {
            var requestedTargets = (targets ?? Enumerable.Empty<InvoiceDeleteTarget>())
                .Where(target => target != null && target.InvoiceID > 0)
                .GroupBy(target => target.InvoiceID)
                .Select(group => group.First())
                .ToList();
            if (requestedTargets.Count == 0)
            {
                throw new InvalidOperationException("هیچ فاکتوری برای حذف انتخاب نشده است.");
            }

            xClsDb.InTransaction((connection, transaction) =>
            {
                var loadedTargets = new List<InvoiceDeleteTarget>();
                foreach (InvoiceDeleteTarget requested in requestedTargets)
                {
                    InvoiceDeleteTarget loaded = LoadInvoiceDeleteTarget(requested, transaction);
                    ValidateInvoiceDeletion(loaded, transaction);
                    loadedTargets.Add(loaded);
                }

                foreach (InvoiceDeleteTarget loaded in loadedTargets)
                {
                    DeleteInvoiceWithinTransaction(loaded, transaction);
                }
            });
        }

        /// <summary>
        /// DeleteInvoice and DeleteInvoicePOS do the same thing: each deletes this invoice in its
        /// own new transaction.
        /// </summary>
        public void DeleteInvoice()
        {
            DeleteInvoiceCore(null);
        }
        public void DeleteInvoicePOS()
        {
            DeleteInvoiceCore(null);
        }

        /// <summary>
        /// Snapshot of the fields a deletion needs, filled from the database by
        /// LoadInvoiceDeleteTarget rather than from screen values.
        /// </summary>
        public sealed class InvoiceDeleteTarget
        {
            public int InvoiceID { get; set; }
            public long InvoiceRef { get; set; }
            public string InvoiceCode { get; set; }
            public int InvoiceType { get; set; }
            public int FiscalYearID { get; set; }
            public bool IsFiscalYearClosed { get; set; }
            public long ShiftID { get; set; }
        }

        /// <summary>
        /// Opening stock may hold each item and store pair once. A pair repeated within the
        /// document throws, and so does a pair already present on any other opening-stock invoice,
        /// naming that invoice's code. Rows with a missing item or store are ignored here.
        /// </summary>
        private void ValidateOpeningInventoryRows(MySqlTransaction transaction)
        {
            if (Dt_Details == null)
            {
                return;
            }

            var seenKeys = new HashSet<string>();
            var rowsToCheck = new List<(int ItemID, int StoreID, string ItemName)>();

            foreach (DataRow row in Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                int itemId = row.Table.Columns.Contains("ItemID") ? SafeConvert.ToInt(row["ItemID"]) : 0;
                int storeId = row.Table.Columns.Contains("StoreID") ? SafeConvert.ToInt(row["StoreID"]) : 0;
                if (itemId <= 0 || storeId <= 0)
                {
                    continue;
                }

                string itemName = row.Table.Columns.Contains("ItemName")
                    ? Convert.ToString(row["ItemName"]) ?? string.Empty
                    : string.Empty;
                if (!seenKeys.Add(itemId.ToString() + ":" + storeId.ToString()))
                {
                    throw new InvalidOperationException(
                        "گروه ورود برای کالای " + (string.IsNullOrWhiteSpace(itemName) ? "#" + itemId.ToString() : itemName) +
                        " در همین سند تکراری شده است." + Environment.NewLine +
                        "لطفاً قبل از ذخیره، سطرهای تکراری همان انبار را در یک سطر جمع کنید.");
                }

                rowsToCheck.Add((itemId, storeId, itemName));
            }

            foreach (var rowInfo in rowsToCheck.OrderBy(x => x.ItemID).ThenBy(x => x.StoreID))
            {
                object existingCode = RunScalar(
                    "SELECT i.InvoiceCode " +
                    "FROM invoices i " +
                    "INNER JOIN invoicedetails d ON d.InvoiceID = i.InvoiceID " +
                    "WHERE i.InvoiceType = " + ((int)InvoiceTypeEnum.OpeningInventory).ToString() + " " +
                    "  AND i.InvoiceID <> @CurrentInvoiceID " +
                    "  AND d.ItemID = @ItemID " +
                    "  AND d.StoreID = @StoreID " +
                    "LIMIT 1;",
                    new[]
                    {
                        new MySqlParameter("@CurrentInvoiceID", MySqlDbType.Int32) { Value = InvoiceID },
                        new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = rowInfo.ItemID },
                        new MySqlParameter("@StoreID", MySqlDbType.Int32) { Value = rowInfo.StoreID }
                    },
                    transaction);

                if (existingCode != null && existingCode != DBNull.Value)
                {
                    string itemLabel = !string.IsNullOrWhiteSpace(rowInfo.ItemName)
                        ? rowInfo.ItemName
                        : "#" + rowInfo.ItemID.ToString();
                    throw new InvalidOperationException(
                        "موجودی افتتاحیه کالای " + itemLabel + " قبلاً در سند " + Convert.ToString(existingCode) + " ثبت شده است." +
                        Environment.NewLine +
                        "برای اصلاح، همان سند افتتاحیه را ویرایش کنید.");
                }
            }
        }

        /// <summary>
        /// Saves the whole invoice inside the caller's transaction and returns true. A failure
        /// anywhere throws and leaves the rollback to the caller. On update, every prior effect is
        /// removed inside the same transaction before the new one is written, so a rollback
        /// restores the old invoice intact.
        /// </summary>
        public bool SaveInvoiceInTransaction(MySqlTransaction transaction, bool isUpdate)
        {
            InvoiceNumberConcurrencyService.ValidateInvoiceWillBeSavedInsideTransaction(transaction, "Invoice");
            // Clears the per-save state, so a snapshot or replay flag from an earlier save cannot
            // leak into this one.
            _pendingManualCashFlow = null;
            WasIdempotentReplay = false;

            // Idempotent replay: a new save whose key already exists adopts that invoice's id and
            // code and returns at once, writing nothing.
            if (!isUpdate &&
                !string.IsNullOrWhiteSpace(ClientOperationKey) &&
                DaqiqSchemaProbeCache.ColumnExists(xClsDb, "invoices", "ClientOperationKey"))
            {
                using (var command = new MySqlCommand(
                    "SELECT InvoiceID, InvoiceCode FROM invoices WHERE ClientOperationKey = @ClientOperationKey LIMIT 1;",
                    transaction.Connection,
                    transaction))
                {
                    command.CommandTimeout = GetSqlCommandTimeoutSeconds();
                    command.Parameters.Add(new MySqlParameter("@ClientOperationKey", MySqlDbType.VarChar, 64) { Value = ClientOperationKey.Trim() });
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            InvoiceID = Convert.ToInt32(reader["InvoiceID"]);
                            InvoiceCode = Convert.ToString(reader["InvoiceCode"]);
                            WasIdempotentReplay = true;
                            reader.Close();
                            return true;
                        }
                    }
                }
            }

            // The stale-edit check runs before the code or any data is touched, and it also locks
            // the header row for the rest of the transaction.
            if (isUpdate)
            {
                EnsureNotModifiedSinceLoad(transaction);
            }

            // The reference is captured before any insert. On update it names the existing
            // accounting and stock rows to remove; on insert it is refreshed after InvoiceRef is
            // assigned.
            long regHeadRef = InvoiceRef;
            InvoiceCode = (InvoiceCode ?? string.Empty).Trim();
            NormalizeReferenceIdentifiers();
            bool codeAssigned = false;
            if (!isUpdate)
            {
                if (UsePosNumberingScope)
                {
                    PreparePosNumberingScope();
                }

                // Codes are assigned only for new invoices. Updates keep their code, which is
                // checked for duplicates like any other code.
                if (ShouldAutoAssignInvoiceCode())
                {
                    InvoiceCode = GenerateAndReserveInvoiceCode(transaction);
                    codeAssigned = true;
                }
            }

            // A code is required; a blank code on update, or a failed assignment, stops here.
            if (string.IsNullOrWhiteSpace(InvoiceCode))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("شماره سند فاکتور مشخص نیست و ذخیره انجام نشد."));
            }

            // Checked after assignment, so a typed code used by another invoice of the same type
            // fails with a user message before any data changes.
            if (IsInvoiceCodeAlreadyUsed(InvoiceCode, InvoiceType, InvoiceID, transaction))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "شمارهٔ سند «" + InvoiceCode + "» تکراری است و داخل ذخیره همان شماره عوض نمی‌شود. لطفاً سند را دوباره ذخیره کنید."));
            }

            // These checks run before the old effects are torn down, so a rejected save leaves the
            // stored invoice untouched even before rollback.
            ValidateDetailReferences(transaction);
            EnsureFiscalYearOpen(transaction);
            if (DaqiqInvoiceKinds.IsReturn(InvoiceType))
            {
                new InvoiceReturnOriginService().ValidateReturnAgainstOrigin(this, transaction);
            }

            List<(int ItemID, int StoreID)> stockPairs = null;
            List<(int AccID, decimal Debit, decimal Credit, int CurrencyID, decimal DebitFC, decimal CreditFC)> priorRegLines = null;

            // Teardown for edits. Settlements, linked returns, landed cost or a closed shift block
            // the edit. Then pharmacy and serial effects are reversed, stock pairs and manual
            // cash-flow overrides are captured, the prior posted lines are kept for the later cash
            // check, and regs, stock rows, costing, usages and details are deleted.
            if (isUpdate)
            {
                EnsureNoSettlementsForEdit(InvoiceID, transaction);
                InvoiceReturnOriginService.EnsureNoLinkedReturns(InvoiceID, "ویرایش", transaction);
                PurchaseLandedCostService.EnsureNoActiveLandedCost(transaction, InvoiceID, InvoiceCode, "ویرایش");
                EnsureShiftOpen(GetInvoiceShiftId(InvoiceID, transaction), InvoiceCode, "ویرایش", transaction);
                DaqiqPharmacyEnforcementService.ReverseInvoiceDispense(InvoiceID, transaction);
                DaqiqSerialService.ReverseInvoiceEffects(
                    transaction,
                    InvoiceID,
                    UserID.HasValue && UserID.Value > 0 ? UserID.Value : global::App.AppSettings2.Default.CurrentUserID,
                    CenterID.HasValue && CenterID.Value > 0 ? CenterID : null);
                if (!AllowNegativeStockOutflow)
                {
                    stockPairs = GetStockPairsForInvoice(regHeadRef, InvoiceID, transaction);
                }

                _pendingManualCashFlow = null;
                int? regHeadId = _cashFlowSync.TryGetRegHeadIdByRef(regHeadRef, transaction);
                if (regHeadId.HasValue)
                {
                    _pendingManualCashFlow = _cashFlowSync.CaptureManualOverrides(regHeadId.Value, transaction);
                }

                // Loaded before DeleteRegsByRef removes them; EnsureCashNotOverdrawnAfterUpdate
                // compares against this list after the new postings.
                priorRegLines = LoadPostedRegLines(regHeadRef, transaction);
                DeleteRegsByRef(regHeadRef, transaction);
                DeleteTransactionsByRef(regHeadRef, InvoiceID, transaction);
                ItemCostingEngine.ReverseInvoiceEffects(transaction, InvoiceID);
                DeleteInvoiceSubRecords(InvoiceID, transaction);
                DeleteDetailsByInvoice(InvoiceID, transaction);
            }

            if (DaqiqInvoiceKinds.IsSale(InvoiceType))
            {
                DaqiqPharmacyEnforcementService.ValidateInvoicePrescription(this, transaction);
            }

            if (InvoiceType == (int)InvoiceTypeEnum.OpeningInventory)
            {
                ValidateOpeningInventoryRows(transaction);
            }

            // Lines and header totals are prepared after the teardown and before the header is
            // written, so the stored totals match the lines that will be inserted.
            var advancedService = new InvoiceAdvancedExecutionService();
            advancedService.PrepareLinesForAdvancedProcessing(this);
            advancedService.DeriveAndGuardHeaderTotals(this);

            if (isUpdate)
            {
                UpdateInvoice(transaction);
            }
            else
            {
                // New invoices get a reference from ClsMain only when none was supplied, and
                // regHeadRef follows it after the insert.
                if (InvoiceRef == 0L)
                {
                    InvoiceRef = xClsMain.GetRefCode();
                }

                InsertInvoiceWithAutoCode(transaction, codeAssigned);
                regHeadRef = InvoiceRef;
            }

            var inventoryValidator = new InvoiceInventoryValidationService();
            int storeId = StoreID.HasValue && StoreID.Value > 0 ? StoreID.Value : 0;
            InvoiceMeasurePersistence.GuardLines(Dt_Details, InvoiceType);
            // Advanced sale or pay modes skip this inventory validation; the update's own id is
            // passed so its old quantities are not counted against it.
            var validation = InvoiceAdvancedExecutionService.IsSaleOrPayModeAdvanced(this)
                ? null
                : inventoryValidator.Validate(Dt_Details, InvoiceType, storeId, AllowNegativeStockOutflow, isUpdate ? InvoiceID : 0, transaction);
            if (validation != null && !validation.IsValid)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(validation.Message));
            }

            // Details are inserted after the header because they need the InvoiceID that the
            // insert produced.
            InsertInvoiceDetails(transaction);
            advancedService.InsertAdvancedTransactions(this, transaction);
            // The recheck follows the new stock rows, so only a net negative result across old and
            // new effects is rejected.
            if (stockPairs != null && stockPairs.Count > 0)
            {
                EnsureNoNegativeStock(stockPairs, transaction);
            }

            var advancedPersistence = new InvoiceAdvancedPersistenceService();
            advancedPersistence.SaveComponentUsages(
                InvoiceID,
                Dt_Details.Rows.Cast<DataRow>().Where(row => row.RowState != DataRowState.Deleted),
                row => advancedService.ResolveComponentUsagesForRow(row, InvoiceType),
                transaction);
            InvoiceMeasurePersistence.SaveLines(InvoiceID, Dt_Details.Rows.Cast<DataRow>(), transaction);
            advancedService.PostAdvancedAccounting(this, transaction);

            // Only updates that had posted lines before get the cash recheck; new invoices rely on
            // the posting path itself.
            if (isUpdate && priorRegLines != null && priorRegLines.Count > 0)
            {
                EnsureCashNotOverdrawnAfterUpdate(priorRegLines, regHeadRef, transaction);
            }

            new DiscountPlanService().VerifyAndLogInTransaction(this, isUpdate, transaction);
            new InvoiceInstallmentService().SavePlanForInvoice(this, InstallmentPlanDraft, transaction);
            if (DaqiqInvoiceKinds.IsSale(InvoiceType))
            {
                DaqiqPharmacyEnforcementService.RecordInvoiceDispense(this, transaction);
            }

            AdvancedWarnings = advancedService.Warnings.ToList();
            PostedAccountIds = advancedService.PostedAccountIds.ToList();
            // Rereads the stamp and version that the database now holds, so a second save from the
            // same object passes its own stale-edit check.
            _versionStampInvoiceId = InvoiceID;
            LoadedVersionStamp = ReadVersionStamp(InvoiceID, false, transaction);
            if (DaqiqSchemaProbeCache.ColumnExists(xClsDb, "invoices", "DocVersion"))
            {
                object storedVersion = RunScalar(
                    "SELECT DocVersion FROM invoices WHERE InvoiceID = @InvoiceID;",
                    new[] { new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = InvoiceID } },
                    transaction);
                DocVersion = storedVersion == null || storedVersion == DBNull.Value ? 1 : Convert.ToInt32(storedVersion);
            }

            return true;
        }

        /// <summary>
        /// Reads the stamp used for stale-edit detection, optionally with FOR UPDATE. Without
        /// version columns it falls back to the id as text, which never changes, so only deletion
        /// is detected then. A missing row returns an empty string.
        /// </summary>
        private string ReadVersionStamp(int invoiceId, bool lockRow, MySqlTransaction transaction)
        {
            string sql;
            if (DaqiqSchemaProbeCache.ColumnExists(xClsDb, "invoices", "DocVersion"))
            {
                sql = "SELECT DocVersionStamp FROM invoices WHERE InvoiceID = @InvoiceID" + (lockRow ? " FOR UPDATE;" : ";");
            }
            else
            {
                sql = "SELECT CAST(InvoiceID AS CHAR) FROM invoices WHERE InvoiceID = @InvoiceID" + (lockRow ? " FOR UPDATE;" : ";");
            }

            object stamp = RunScalar(
                sql,
                new[] { new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = invoiceId } },
                transaction);
            if (stamp != null && stamp != DBNull.Value)
            {
                return Convert.ToString(stamp);
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs only when a stamp was tracked for this same invoice. It locks the row and throws if
        /// the row is gone. It compares the stored DocVersion with the loaded one when that column
        /// exists, then compares the locked stamp exactly against LoadedVersionStamp. Any mismatch
        /// asks the user to reopen the invoice.
        /// </summary>
        private void EnsureNotModifiedSinceLoad(MySqlTransaction transaction)
        {
            if (InvoiceID <= 0 || string.IsNullOrEmpty(LoadedVersionStamp) || _versionStampInvoiceId != InvoiceID)
            {
                return;
            }

            object existing = RunScalar(
                "SELECT InvoiceID FROM invoices WHERE InvoiceID = @InvoiceID FOR UPDATE;",
                new[] { new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = InvoiceID } },
                transaction);
            if (existing == null || existing == DBNull.Value)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "فاکتور «" + InvoiceCode + "» توسط کاربر یا برنامه دیگری حذف شده است و ذخیره انجام نشد."));
            }

            if (DocVersion > 0 && DaqiqSchemaProbeCache.ColumnExists(xClsDb, "invoices", "DocVersion"))
            {
                object storedVersion = RunScalar(
                    "SELECT DocVersion FROM invoices WHERE InvoiceID = @InvoiceID;",
                    new[] { new MySqlParameter("@InvoiceID", MySqlDbType.Int32) { Value = InvoiceID } },
                    transaction);
                int currentVersion = storedVersion == null || storedVersion == DBNull.Value ? 1 : Convert.ToInt32(storedVersion);
                if (currentVersion != DocVersion)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                        string.Format("فاکتور «{0}» پس از بارگذاری تغییر کرده است (نسخه فعلی {1}، نسخه بارگذاری‌شده {2}).", InvoiceCode, currentVersion, DocVersion) +
                        Environment.NewLine +
                        "لطفاً فاکتور را دوباره باز کرده و تغییرات را مجدداً اعمال کنید."));
                }
            }

            if (!string.Equals(ReadVersionStamp(InvoiceID, true, transaction), LoadedVersionStamp, StringComparison.Ordinal))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "فاکتور «" + InvoiceCode + "» پس از بارگذاری توسط کاربر دیگری تغییر کرده است." +
                    Environment.NewLine +
                    "لطفاً فاکتور را دوباره باز کرده و تغییرات را مجدداً اعمال کنید."));
            }
        }

        /// <summary>
        /// Copies only names and values, giving a second command its own parameter objects; types
        /// and sizes are inferred again from the values.
        /// </summary>
        private MySqlParameter[] CloneParameters(MySqlParameter[] parameters)
        {
            if (parameters == null)
            {
                return null;
            }

            var clones = new MySqlParameter[parameters.Length];
            for (int index = 0; index < parameters.Length; index++)
            {
                clones[index] = new MySqlParameter(parameters[index].ParameterName, parameters[index].Value);
            }

            return clones;
        }

        /// <summary>
        /// The timeout is resolved from the configured database path on every command.
        /// </summary>
        private static int GetSqlCommandTimeoutSeconds()
        {
            return DaqiqDbConnectionTuner.ResolveCommandTimeoutSeconds(global::App.AppSettingsStore.Default.DbPath);
        }

        /// <summary>
        /// Inside a transaction, the command runs on the transaction's connection so it sees and
        /// joins the uncommitted work. Without one, it goes through xClsDb.RunSql on that helper's
        /// own connection.
        /// </summary>
        private void RunNonQuery(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction != null)
            {
                using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    command.CommandTimeout = GetSqlCommandTimeoutSeconds();
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                xClsDb.RunSql(sql, parameters);
            }
        }

        /// <summary>
        /// Same routing as RunNonQuery. Callers treat a null or DBNull result as "no row" or 0,
        /// depending on the query.
        /// </summary>
        private object RunScalar(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction != null)
            {
                using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    command.CommandTimeout = GetSqlCommandTimeoutSeconds();
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    return command.ExecuteScalar();
                }
            }

            return xClsDb.ExecuteScalar(sql, parameters);
        }
    }
}
