/*
 * Computes the VAT expected on an invoice's detail rows and applies it to the invoice before
 * saving. LoadLineRates reads every line's rate in one database query, then ComputeExpected
 * spreads the header discount over the lines by their share of the total basis and adds up the
 * tax. For each line, an exempt item forces a rate of 0, an item's own rate overrides the default,
 * and units the query does not return fall back to the default rate for the document's date. A
 * read failure is logged and turned into VatRatesUnavailableException, so nothing is saved with a
 * made-up tax. ApplyVatPolicy may first rescale a new invoice's amounts to tax-inclusive, then
 * recomputes the tax and either stamps TaxAmount or adds warnings, depending on the payment type,
 * whether it is a return, and the retroactive-change check.
 */
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>خدمة احتساب وفرض ضريبة القيمة المضافة.</summary>
    public sealed class InvoiceVatService
    {
        /// <summary>
        /// Outcome of one computation. Applicable stays false when the type is not taxable, when
        /// details are null, or when there is neither a positive default rate nor any item
        /// override. ExpectedTax and TaxableBasis are rounded to 2 decimals.
        /// </summary>
        public sealed class VatComputation
        {
            public bool Applicable { get; set; }
            public decimal DefaultRate { get; set; }
            public decimal ExpectedTax { get; set; }
            public decimal TaxableBasis { get; set; }
            public bool HasItemOverrides { get; set; }
            public bool ExtractedFromInclusiveBasis { get; set; }
            /// <summary>
            /// Units the rate query did not return, which were priced at the default rate. It is
            /// null when the computation returns before rates are looked up.
            /// </summary>
            public List<int> UnresolvedItemUnitIds { get; set; }
        }

        /// <summary>
        /// One row's share of the computation. RowIndex counts deleted rows too, so it indexes
        /// details.Rows directly. Tax and TaxableBasis stay 0 on lines whose rate is 0.
        /// </summary>
        public sealed class VatLineAllocation
        {
            public int RowIndex { get; set; }
            public int ItemUnitID { get; set; }
            public decimal Basis { get; set; }
            public decimal Rate { get; set; }
            public decimal TaxableBasis { get; set; }
            public decimal Tax { get; set; }
        }

        /// <summary>
        /// A separate type so LoadLineRates can rethrow it unchanged and callers can tell a
        /// rate-read failure apart from other InvalidOperationExceptions.
        /// </summary>
        public sealed class VatRatesUnavailableException : InvalidOperationException
        {
            public VatRatesUnavailableException(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        public const string RatesUnavailableUserMessage =
            "تعذر قراءة نسب ضريبة الأصناف (الإعفاءات والنسب الخاصة) من قاعدة البيانات، وأُوقِف الحفظ. " +
            "لا يجوز اعتماد النسبة الافتراضية للجميع في هذه الحالة: فهي تجعل الأصناف المعفاة خاضعة فيُرحَّل التزام ضريبي غير مستحق، " +
            "ولو كان المستند بأسعار شاملة الضريبة لقُسِّمت أسعار الأصناف المعفاة أيضاً وخُزِّنت ناقصة نهائياً. " +
            "تحقق من الاتصال بقاعدة البيانات وسلامة جدولَي (items) و(itemsunit) ثم أعد المحاولة.";
        /// <summary>
        /// Stored and expected tax that differ by 0.01 or less count as equal in ApplyVatPolicy.
        /// </summary>
        private static readonly decimal Tolerance = 0.01m;

        /// <summary>
        /// Only these six types carry VAT; any other type makes ComputeExpected return a
        /// non-applicable result and makes ApplyVatPolicy return without changes.
        /// </summary>
        public static bool IsTaxableInvoiceType(int invoiceType)
        {
            return invoiceType == InvoiceTypePolicy.Purchase || invoiceType == InvoiceTypePolicy.Sale || invoiceType == InvoiceTypePolicy.PurchaseReturn
                || invoiceType == InvoiceTypePolicy.SaleReturn || invoiceType == InvoiceTypePolicy.ConsumablePurchase || invoiceType == InvoiceTypePolicy.ServiceSale;
        }

        public static decimal GetDefaultRatePercent()
        {
            // The result is clamped to 0..100, so a stored 150 reads as 100 and -5 as 0. Unlike
            // GetRatePercentAt, it does not depend on the document date.
            decimal value = MelroliaSettingsService.GetDecimal(MelroliaSettingsService.KeyVatDefaultRatePercent, 0m);
            if (value < 0m) return 0m;
            return value > 100m ? 100m : value;
        }

        public static bool GetPricesIncludeTaxDefault()
        {
            return MelroliaSettingsService.GetBool(MelroliaSettingsService.KeyVatPricesIncludeTax, false);
        }

        public static decimal GetRatePercentAt(DateTime? documentDate)
        {
            return VatRateHistoryService.GetPolicyAt(documentDate).RatePercent;
        }

        public static bool GetPricesIncludeTaxAt(DateTime? documentDate)
        {
            return VatRateHistoryService.GetPolicyAt(documentDate).PricesIncludeTax;
        }

        /// <summary>
        /// Uses the undated default rate as the fallback, while ComputeExpected uses the rate for
        /// the document's date. It can throw VatRatesUnavailableException.
        /// </summary>
        public Dictionary<int, decimal> GetLineRatesForDisplay(DataTable details)
        {
            return LoadLineRates(details, GetDefaultRatePercent()).Rates;
        }

        /// <summary>
        /// Rates is keyed by ItemUnitID. Unresolved holds ids the query did not return.
        /// HasOverrides is set when any returned row is exempt or has its own rate.
        /// </summary>
        private sealed class RateResolution
        {
            public readonly Dictionary<int, decimal> Rates = new Dictionary<int, decimal>();
            public readonly List<int> Unresolved = new List<int>();
            public bool HasOverrides;
        }

        private RateResolution LoadLineRates(DataTable details, decimal defaultRate)
        {
            RateResolution lookup = new RateResolution();
            if (details == null) return lookup;
            // Deleted rows and ids of 0 or less are skipped; ReadInt32 gives 0 for a missing
            // column. Distinct keeps duplicate units out of the IN list.
            List<int> ids = details.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Select(r => InvoiceVatService.ReadInt32(r, "ItemUnitID"))
                .Where(id => id > 0)
                .Distinct().ToList();
            if (ids.Count == 0) return lookup;

            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    const string sql =
                        "SELECT u.ItemUnitID, i.IsVatExempt, u.VatRatePercent " +
                        "FROM itemsunit u LEFT JOIN items i ON i.ItemID = u.ItemID " +
                        "WHERE u.ItemUnitID IN (";
                    // The IN list is joined from the integer ids, so ids 5 and 9 end the query
                    // with "IN (5,9)".
                    DataTable rates = db.GetData(sql + string.Join(",", ids) + ")", null);
                    // A null table is treated as a failure, so the general catch below logs it and
                    // wraps it.
                    if (rates == null)
                        throw new InvalidOperationException("GetData returned no result.");
                    foreach (DataRow r in rates.Rows)
                    {
                        int unitId = Convert.ToInt32(r["ItemUnitID"]);
                        // Only a flag equal to 1 means exempt. A null flag, as the LEFT JOIN gives
                        // when no item matches, counts as not exempt.
                        bool exempt = r["IsVatExempt"] != DBNull.Value && Convert.ToInt32(r["IsVatExempt"]) == 1;
                        decimal? itemRate = r["VatRatePercent"] != DBNull.Value
                            ? (decimal?)Convert.ToDecimal(r["VatRatePercent"]) : null;
                        // Exemption wins over the item's own rate, which wins over the default.
                        // With a default of 15, an item rate of 5 gives 5, and an exempt item with
                        // rate 5 gives 0. A negative result is clamped to 0 next.
                        decimal rate = exempt ? 0m : (itemRate ?? defaultRate);
                        if (rate < 0m) rate = 0m;
                        lookup.Rates[unitId] = rate;
                        // An item rate equal to the default still counts as an override. So a zero
                        // default still leads to a computation when any item is exempt or has a
                        // rate.
                        if (exempt || itemRate.HasValue) lookup.HasOverrides = true;
                    }
                }
            }
            catch (VatRatesUnavailableException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw LogVatReadFailure(
                    "InvoiceVatService.LoadLineRates",
                    ex);
            }

            // Runs after the try, so units missing from the query are filled with the default rate
            // and recorded for a warning rather than treated as a failure.
            foreach (int unitId in ids)
            {
                if (!lookup.Rates.ContainsKey(unitId))
                {
                    lookup.Rates[unitId] = defaultRate;
                    lookup.Unresolved.Add(unitId);
                }
            }
            return lookup;
        }

        /// <summary>يسجّل فشل قراءة بيانات الأصناف (لا يمكن حساب الضريبة بثقة) ويُعيد استثناء قاطعاً حتى لا يُحفظ المستند بضريبة ملفّقة.</summary>
        private static VatRatesUnavailableException LogVatReadFailure(string source, Exception ex)
        {
            VatRatesUnavailableException thrown = new VatRatesUnavailableException(RatesUnavailableUserMessage, ex);

            // Logs the original exception, or the new one when ex is null. The exception is
            // returned rather than thrown, so the caller writes "throw LogVatReadFailure(...)".
            MelroliaErrorHandling.TryLogException(
                ex ?? thrown,
                MelroliaErrorCategory.Accounting,
                source,
                null,
                "A3",
                RatesUnavailableUserMessage,
                null,
                null,
                null,
                MelroliaErrorSeverity.Error);

            return thrown;
        }

        public VatComputation ComputeExpected(RalveDor.Invoice inv)
        {
            // A null invoice gives an empty, non-applicable result.
            if (inv == null)
                return new VatComputation();
            // Always passes false for useDocumentAmounts and pricesIncludeTax, whatever the
            // invoice's own PricesIncludeTax flag says.
            return ComputeExpected(inv.Dt_Details, inv.InvoiceType, inv.TotalDiscount, false, inv.InvoiceDate, false);
        }

        public VatComputation ComputeExpected(DataTable details, int invoiceType, decimal headerDiscount,
            bool useDocumentAmounts = false, DateTime? documentDate = null, bool pricesIncludeTax = false)
        {
            return ComputeExpected(details, invoiceType, headerDiscount, useDocumentAmounts, documentDate,
                pricesIncludeTax, null);
        }

        public VatComputation ComputeExpected(DataTable details, int invoiceType, decimal headerDiscount,
            out List<VatLineAllocation> allocations, bool useDocumentAmounts = false,
            DateTime? documentDate = null, bool pricesIncludeTax = false)
        {
            // The list is never null and stays empty when the computation returns early.
            allocations = new List<VatLineAllocation>();
            return ComputeExpected(details, invoiceType, headerDiscount, useDocumentAmounts, documentDate,
                pricesIncludeTax, allocations);
        }

        private VatComputation ComputeExpected(DataTable details, int invoiceType, decimal headerDiscount,
            bool useDocumentAmounts, DateTime? documentDate, bool pricesIncludeTax, List<VatLineAllocation> allocations)
        {
            // The flag is recorded even when the method returns early below.
            VatComputation result = new VatComputation { ExtractedFromInclusiveBasis = pricesIncludeTax };
            if (details == null || !IsTaxableInvoiceType(invoiceType))
                return result;

            decimal defaultRate = GetRatePercentAt(documentDate);
            RateResolution lookup = LoadLineRates(details, defaultRate);
            Dictionary<int, decimal> lineRate = lookup.Rates;
            result.DefaultRate = defaultRate;
            result.HasItemOverrides = lookup.HasOverrides;
            result.UnresolvedItemUnitIds = lookup.Unresolved;

            // With a zero default and no item overrides, no line can carry tax, so the result
            // stays non-applicable with a tax of 0.
            if (defaultRate <= 0m && !lookup.HasOverrides)
                return result;

            result.Applicable = true;

            decimal totalBase = 0m;
            List<VatLineAllocation> allocList = new List<VatLineAllocation>();
            // Starts at -1 and counts every row, deleted ones included, so RowIndex matches the
            // row's position in Rows.
            int idx = -1;
            foreach (DataRow r in details.Rows)
            {
                idx++;
                if (r.RowState == DataRowState.Deleted)
                    continue;
                // useDocumentAmounts reads GrossAmount first; otherwise
                // ExcBaseSalePriceLocalCurrency comes first. The other column is the fallback, and
                // 0 is used when both are missing.
                decimal gross = useDocumentAmounts
                    ? ReadAmount(r, "GrossAmount", "ExcBaseSalePriceLocalCurrency")
                    : ReadAmount(r, "ExcBaseSalePriceLocalCurrency", "GrossAmount");
                // Lines of zero or less add nothing to the basis and get no share of the discount.
                if (gross <= 0m)
                    continue;

                int unitId = ReadInt32(r, "ItemUnitID");
                decimal rate;
                // TryGetValue leaves the rate at 0 for units not in the lookup, such as id 0. Such
                // a line still adds to totalBase and takes part of the discount, but carries no
                // tax.
                lineRate.TryGetValue(unitId, out rate);
                totalBase += gross;
                allocList.Add(new VatLineAllocation { RowIndex = idx, ItemUnitID = unitId, Basis = gross, Rate = rate });
            }

            if (totalBase <= 0m)
                return result;

            // A negative header discount is treated as no discount.
            decimal allocatedDiscount = Math.Max(0m, headerDiscount);
            decimal tax = 0m;
            decimal taxableBaseSum = 0m;
            foreach (VatLineAllocation a in allocList)
            {
                // Example: lines of 100 and 300 with a discount of 40 take shares of 10 and 30,
                // giving net amounts of 90 and 270. At 15% exclusive, the tax is 13.5 + 40.5 = 54.
                decimal share = allocatedDiscount * a.Basis / totalBase;
                // Clamped so a discount larger than the total basis cannot produce a negative net
                // amount.
                decimal netBasis = Math.Max(0m, a.Basis - share);

                if (a.Rate > 0m)
                {
                    if (pricesIncludeTax)
                    {
                        // Extracts the tax from an inclusive amount: a net of 115 at 15% gives
                        // 115*15/115 = 15 tax and a taxable basis of 100.
                        a.Tax = netBasis * a.Rate / (100m + a.Rate);
                        a.TaxableBasis = netBasis - a.Tax;
                    }
                    else
                    {
                        a.Tax = netBasis * a.Rate / 100m;
                        a.TaxableBasis = netBasis;
                    }

                    tax += a.Tax;
                    taxableBaseSum += a.TaxableBasis;
                }

                // Every line with a positive basis is reported, zero-rate lines included, with Tax
                // at 0.
                if (allocations != null)
                    allocations.Add(a);
            }

            // Line amounts are summed unrounded and rounded once at the end, away from zero, so
            // 54.005 becomes 54.01.
            result.TaxableBasis = Math.Round(taxableBaseSum, 2, MidpointRounding.AwayFromZero);
            result.ExpectedTax = Math.Round(tax, 2, MidpointRounding.AwayFromZero);
            return result;
        }

        /// <summary>
        /// Builds "type|unit:amount;unit:amount;..." from the non-deleted rows, with each amount
        /// rounded to 4 places in invariant culture. Row order affects the string.
        /// useDocumentAmounts defaults to true here, unlike in ComputeExpected.
        /// </summary>
        public static string BuildBasisSignature(DataTable details, int invoiceType, bool useDocumentAmounts = true)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(invoiceType).Append('|');
            if (details != null)
            {
                foreach (DataRow r in details.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    decimal gross = useDocumentAmounts
                        ? ReadAmount(r, "GrossAmount", "ExcBaseSalePriceLocalCurrency")
                        : ReadAmount(r, "ExcBaseSalePriceLocalCurrency", "GrossAmount");
                    sb.Append(ReadInt32(r, "ItemUnitID")).Append(':')
                      .Append(Math.Round(gross, 4, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture))
                      .Append(';');
                }
            }
            return sb.ToString();
        }

        public void ApplyVatPolicy(RalveDor.Invoice inv, List<string> warnings)
        {
            // Returns quietly for a null invoice, null details or a non-taxable type.
            if (inv?.Dt_Details == null || !IsTaxableInvoiceType(inv.InvoiceType))
                return;

            decimal defaultRate = GetRatePercentAt(inv.InvoiceDate);
            RateResolution lookup = LoadLineRates(inv.Dt_Details, defaultRate);
            Dictionary<int, decimal> lineRate = lookup.Rates;
            // Nothing to enforce when no line can carry tax. Rates are loaded here for the
            // conversion and loaded again inside ComputeExpected.
            if (defaultRate <= 0m && !lookup.HasOverrides)
                return;

            // A saved invoice keeps its own flag. A new one (InvoiceID of 0 or less) also becomes
            // inclusive when the policy for its date says prices include tax.
            bool pricesInclusive =
                inv.PricesIncludeTax || (inv.InvoiceID <= 0 && GetPricesIncludeTaxAt(inv.InvoiceDate));
            // Based on OriginInvoiceID. The later checks use MelroliaInvoiceKinds.IsReturn on the
            // type instead.
            bool isReturn = inv.OriginInvoiceID.GetValueOrDefault() > 0;
            bool convertedToInclusive = false;

            // Amounts are only rescaled for unsaved invoices. For returns, the flag is cleared
            // instead and the amounts stay exclusive.
            if (pricesInclusive && inv.InvoiceID <= 0)
            {
                if (isReturn)
                {
                    inv.PricesIncludeTax = false;
                    warnings?.Add(
                        "⛔ تم تجاهل تحويل أسعار الإرجاع إلى شاملة الضريبة — فرض الضريبة في الإرجاع يغيّر الرصيد الدائن ويُجمّد الالتزام السابق.");
                }
                else
                {
                    // Has to run before ComputeExpected so the expected tax is worked out on the
                    // rescaled amounts.
                    ConvertExclusiveToInclusive(inv, lineRate, warnings);
                    inv.PricesIncludeTax = true;
                    convertedToInclusive = true;
                }
            }

            VatComputation v = ComputeExpected(inv);
            if (!v.Applicable)
                return;

            if (v.UnresolvedItemUnitIds != null && v.UnresolvedItemUnitIds.Count > 0)
            {
                warnings?.Add("⛔ تعذر قراءة نسبة الضريبة لصنف/أصناف بأرقام وحدات [" +
                              string.Join(", ", v.UnresolvedItemUnitIds) +
                              "] — اعتُمدت له النسبة الافتراضية.");
            }

            DateTime? vatChangedAt;
            // The retroactive check is reached only when a non-return would otherwise be stamped:
            // stored tax is 0 and the expected tax is positive.
            if (inv.TaxAmount <= 0m && v.ExpectedTax > 0m && !MelroliaInvoiceKinds.IsReturn(inv.InvoiceType)
                && IsRetroactiveTaxStampBlocked(inv.InvoiceID, inv.InvoiceDate, out vatChangedAt))
            {
                warnings?.Add("⛔ تم رفض ختم الضريبة (" + v.ExpectedTax.ToString("0.###") +
                              ") بأثر رجعي على فاتورة تاريخها قبل آخر تغيير لنسبة الضريبة (بتاريخ " +
                              (vatChangedAt.HasValue ? vatChangedAt.Value.ToString("yyyy-MM-dd") : "—") +
                              ") — فاتورة مطبوعة قديمة. راجعها يدوياً إن استوجب الأمر.");
            }
            else if (inv.TaxAmount <= 0m && v.ExpectedTax > 0m)
            {
                if (MelroliaInvoiceKinds.IsReturn(inv.InvoiceType))
                {
                    warnings?.Add("⚠️ إرجاع سبق فرض الضريبة عليه — لم يُحسب لها رصيد/التزام ضريبي.");
                }
                else if (inv.InvoicePayType == MelroliaInvoiceKinds.PayCash)
                {
                    inv.TaxAmount = v.ExpectedTax;
                    inv.Rimining += v.ExpectedTax;
                    warnings?.Add("✅ تم احتساب واضافة مبلغ الضريبة (" + v.ExpectedTax.ToString("0.###") + ") يحسب الاعدادات.");
                }
                else if (convertedToInclusive)
                {
                    inv.TaxAmount = v.ExpectedTax;
                    warnings?.Add("🧾 تم ختم ضريبة فاتورة شاملة الضريبة عند الحفظ (" + v.ExpectedTax.ToString("0.###") + ").");
                }
                else
                {
                    warnings?.Add("⚠️ فاتورة " + MelroliaInvoiceKinds.ByType(inv.InvoiceType).Name +
                                  " لم تُحسب لها ضريبة (المستحق " + v.ExpectedTax.ToString("0.###") + ")" +
                                  " — فاتورة غير نقدية لا تُعدَّل تلقائياً، أضف الضريبة يدوياً إن لزم.");
                }
            }
            else if (inv.TaxAmount > 0m && Math.Abs(inv.TaxAmount - v.ExpectedTax) > Tolerance)
            {
                if (isReturn)
                {
                    warnings?.Add("🧾 ضريبة الإرجاع (" + inv.TaxAmount.ToString("0.###") +
                                  ") تختلف عن المستحق المحسوب حالياً (" + v.ExpectedTax.ToString("0.###") +
                                  ") على نفس الكميات — سيُرحَّل إشعار الدائن بالمبلغ المحسوم فعلياً من المشتريات الأصلية، لا بالنسبة الحالية، حتى يطابق الأثر المحاسبي الأصلي.");
                }
                else
                {
                    warnings?.Add("⚠️ ضريبة الفاتورة (" + inv.TaxAmount.ToString("0.###") +
                                  ") تختلف عن المستحق المحسوب (" + v.ExpectedTax.ToString("0.###") + ") على نفس الأسطر" +
                                  ((lookup.HasOverrides || (inv.InvoiceID > 0 && VatRateHistoryService.HasHistory()))
                                      ? " (حسب نسب الأصناف/الفترات)."
                                      : " (الفرق في التقريب غالباً)."));
                }
            }
        }

        /// <summary>
        /// Returns false for unsaved invoices and whenever rate history exists. Otherwise it
        /// compares the latest change to either VAT setting with the invoice's latest
        /// item_vat_rate_history SetDate, or with the document date when there is none. A date on
        /// an earlier calendar day blocks the stamp.
        /// </summary>
        public static bool IsRetroactiveTaxStampBlocked(int invoiceId, DateTime? documentDate, out DateTime? lastPolicyChangeAt)
        {
            lastPolicyChangeAt = null;
            if (invoiceId <= 0)
                return false;

            if (VatRateHistoryService.HasHistory())
                return false;

            using (DatabaseAccess db = new DatabaseAccess())
            {
                object policyResult = db.ExecuteScalar(
                    "SELECT MAX(SetAt) FROM settings WHERE SettingKey IN (@Key1, @Key2)",
                    new MySql.Data.MySqlClient.MySqlParameter("@Key1",
                        MySql.Data.MySqlClient.MySqlDbType.VarChar) { Value = MelroliaSettingsService.KeyVatDefaultRatePercent },
                    new MySql.Data.MySqlClient.MySqlParameter("@Key2",
                        MySql.Data.MySqlClient.MySqlDbType.VarChar) { Value = MelroliaSettingsService.KeyVatPricesIncludeTax });
                // With no recorded setting change there is nothing to compare against, so the
                // stamp is not blocked.
                if (policyResult == null || policyResult == DBNull.Value)
                    return false;
                lastPolicyChangeAt = Convert.ToDateTime(policyResult);

                object itemScalar = db.ExecuteScalar(
                    "SELECT MAX(SetDate) FROM item_vat_rate_history WHERE InvoiceID = @InvoiceId",
                    new MySql.Data.MySqlClient.MySqlParameter("@InvoiceId",
                        MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = invoiceId });
                DateTime? invoiceChangeDate = (itemScalar == null || itemScalar == DBNull.Value)
                    ? documentDate
                    : (DateTime?)Convert.ToDateTime(itemScalar);
                if (!invoiceChangeDate.HasValue)
                    return false;

                // Only calendar dates are compared, so a change made on the document's own day
                // does not block.
                return invoiceChangeDate.Value.Date < lastPolicyChangeAt.Value.Date;
            }
        }

        /// <summary>تبديل الأسطر والخصم المخزنين من حالة «غير شاملة الضريبة» إلى «شاملة الضريبة» قبل الحفظ.</summary>
        private void ConvertExclusiveToInclusive(RalveDor.Invoice inv, Dictionary<int, decimal> lineRate, List<string> warnings)
        {
            // The totals before the change are kept so the net change can be applied to Rimining
            // afterwards.
            decimal preTotal = inv.TotalAmount;
            decimal preDiscount = inv.TotalDiscount;

            decimal discNumerator = 0m, discDenominator = 0m;
            foreach (DataRow r in inv.Dt_Details.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                decimal rate;
                lineRate.TryGetValue(ReadInt32(r, "ItemUnitID"), out rate);
                // Zero-rate lines are left as they are. At 15%, f is 1.15, and each listed column
                // that is present and non-null is divided by it, so 115 becomes 100.
                if (rate > 0m)
                {
                    decimal f = 1m + rate / 100m;
                    ScaleAmount(r, "GrossBeforeDiscount", f);
                    ScaleAmount(r, "GrossAmount", f);
                    ScaleAmount(r, "ItemAmount", f);
                    ScaleAmount(r, "DiscountAmount", f);
                    ScaleAmount(r, "DiscountedNetAmount", f);
                    ScaleAmount(r, "ExcBaseSalePriceLocalCurrency", f);
                    ScaleAmount(r, "NetAmount", f);
                    ScaleAmount(r, "SalePriceLocalCurrency", f);
                    ScaleAmount(r, "LineBaseSalePriceLocalCurrency", f);
                    ScaleAmount(r, "ExcBasePurchasePriceLocalCurrency", f);
                }
                // Read after scaling, so the weights use the new amounts. Zero-rate lines still
                // count in the denominator: 100 at 15% plus 100 at 0% gives an average of 7.5.
                decimal gross = ReadAmount(r, "ExcBaseSalePriceLocalCurrency", "GrossAmount");
                if (gross > 0m)
                {
                    discNumerator += gross * rate;
                    discDenominator += gross;
                }
            }

            decimal wAvg = discDenominator > 0m ? discNumerator / discDenominator : 0m;
            if (inv.TotalDiscount > 0m && wAvg > 0m)
                inv.TotalDiscount = Math.Round(inv.TotalDiscount / (1m + wAvg / 100m), 3, MidpointRounding.AwayFromZero);

            decimal total = 0m;
            foreach (DataRow r in inv.Dt_Details.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                total += ReadAmount(r, "ExcBaseSalePriceLocalCurrency", "GrossAmount");
            }

            // TotalAmount is rebuilt from the converted rows. TaxAmount is reset to 0 so the
            // stamping branch in ApplyVatPolicy, which needs a stored tax of 0, can fill it.
            inv.TotalAmount = Math.Round(total, 3, MidpointRounding.AwayFromZero);
            inv.TaxAmount = 0m;
            if (inv.Rimining != 0m)
            {
                // أثر التحويل على صافي المستند: تغيّر الإجمالي مطروحاً منه أيّ تغيّر في الخصم.
                decimal invoiceNetDelta = (inv.TotalAmount - preTotal) - (inv.TotalDiscount - preDiscount);
                // The net change is the change in total minus the change in discount, applied only
                // when Rimining is non-zero and never taking it below 0.
                inv.Rimining = Math.Max(0m, Math.Round(inv.Rimining + invoiceNetDelta, 3, MidpointRounding.AwayFromZero));
            }

            warnings?.Add("ℹ️ تحويل أسعار الفاتورة من «غير شاملة الضريبة» إلى «شاملة الضريبة» عند الحفظ (وفق الإعداد) — الإجمالي قد يرتفع بمقدار الضريبة.");
        }

        private static void ScaleAmount(DataRow r, string col, decimal factor)
        {
            // Skips a factor of zero or less, a missing column or a null value. The quotient is
            // kept to 7 places.
            if (factor <= 0m || !r.Table.Columns.Contains(col) || r[col] == DBNull.Value)
                return;
            decimal v = Convert.ToDecimal(r[col]);
            r[col] = Math.Round(v / factor, 7, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Falls back only when the primary column is missing or null; a stored 0 in the primary
        /// column is returned as it is. Gives 0 when neither column has a value.
        /// </summary>
        private static decimal ReadAmount(DataRow r, string primary, string fallback)
        {
            if (r.Table.Columns.Contains(primary) && r[primary] != DBNull.Value)
                return Convert.ToDecimal(r[primary]);
            if (r.Table.Columns.Contains(fallback) && r[fallback] != DBNull.Value)
                return Convert.ToDecimal(r[fallback]);
            return 0m;
        }

        private static int ReadInt32(DataRow r, string col)
        {
            // A missing column or a null value reads as 0, which LoadLineRates then skips as an
            // item unit.
            if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value)
                return 0;
            return Convert.ToInt32(r[col]);
        }
    }
}
