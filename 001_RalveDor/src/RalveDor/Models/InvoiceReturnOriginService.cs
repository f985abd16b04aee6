/*
 * Checks a linked sale or purchase return against the origin invoice it points at, and works out
 * how much of the origin's header discount and tax the returned quantities carry.
 * ValidateReturnAgainstOrigin is the entry point and runs every query on the caller's transaction.
 * It loads the origin header and checks eligibility, loads the origin detail rows and checks each
 * linked return line for unit, price and remaining quantity, then compares the return discount
 * with the origin share and may rewrite the return tax. Last, it caps the return's net amount and
 * its cash refund against the origin. The public static helpers compute per-line shares, block
 * deleting invoices that have linked returns, and resolve origin line costs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;

namespace RalveDor.Models
{
    // Origin pricing + validation for linked sale/purchase returns.
    public class InvoiceReturnOriginService
    {
        /// <summary>
        /// Allowed gap for money comparisons: amounts within 0.01 of a limit pass. It is used for
        /// discount, price, net-amount, cash-capacity and tax checks.
        /// </summary>
        private static readonly decimal MoneyTolerance = 0.01m;
        private static readonly decimal QtyTolerance = 0.0001m;

        /// <summary>
        /// Distributes the origin invoice-level discount and tax across origin detail rows. The discount
        /// follows line value (ValueBC); the tax follows the VAT computed per origin line, falling back to
        /// line value. Shares are rounded to 3 dp and the remainder goes to the last valued row, so the sum
        /// matches the rounded origin total.
        /// </summary>
        public static Dictionary<int, OriginLineShare> BuildOriginLineShares(
            IList<OriginLineInput> originLines,
            int originInvoiceType,
            decimal originHeaderDiscountBC,
            decimal originTaxAmountBC,
            DateTime? originInvoiceDate)
        {
            // Keys are OriginDetailID. Null or empty input yields an empty dictionary.
            var shares = new Dictionary<int, OriginLineShare>();
            if (originLines == null || originLines.Count == 0) return shares;

            var valuedLines = new List<OriginLineInput>();
            var totalValueBC = 0m;
            foreach (var line in originLines)
            {
                // Every origin line gets a share entry, even a zero-valued one, so callers can
                // look up any origin detail ID and read zero shares.
                var share = new OriginLineShare
                {
                    OriginDetailID = line.OriginDetailID,
                    OriginQuantity = line.Quantity,
                    ValueBC = line.ValueBC
                };
                shares[line.OriginDetailID] = share;
                // Lines with zero or negative value keep zero discount and tax shares and are left
                // out of both denominators.
                if (line.ValueBC <= 0m) continue;
                valuedLines.Add(line);
                totalValueBC += line.ValueBC;
            }

            // With no positive-valued line there is nothing to spread, so every share stays at
            // zero.
            if (valuedLines.Count == 0 || totalValueBC <= 0m) return shares;

            var allocatedDisc = 0m;
            // A negative header discount is treated as zero. The total is rounded first so the
            // last-row remainder closes exactly on the rounded value.
            var safeTotalBC = Math.Max(0m, RoundMoney(originHeaderDiscountBC));
            for (int i = 0; i < valuedLines.Count; i++)
            {
                // Each row but the last gets its proportional share rounded to 3 dp, and the last
                // takes whatever is left. For example, discount 10 over values 100, 200 and 300
                // (total 600) gives 1.667, then 3.333, then 10 − 5.000 = 5.000, which sums to
                // 10.000.
                decimal discountShareBC = (i == valuedLines.Count - 1)
                    ? safeTotalBC - allocatedDisc
                    : RoundMoney(safeTotalBC * valuedLines[i].ValueBC / totalValueBC);
                allocatedDisc += discountShareBC;
                shares[valuedLines[i].OriginDetailID].HeaderDiscountShareBC = discountShareBC;
            }

            // Tax is clamped and rounded the same way. A zero or negative origin tax leaves every
            // tax share at zero and skips the VAT computation.
            var safeOriginTaxBC = Math.Max(0m, RoundMoney(originTaxAmountBC));
            if (safeOriginTaxBC <= 0m) return shares;

            // Weights come from the VAT the origin lines would carry, so lines with zero-rated
            // items draw less of the tax than their value alone suggests.
            var taxAllocationByLine = BuildReturnTaxAllocationValues(originLines, valuedLines, originInvoiceType,
                originHeaderDiscountBC, originInvoiceDate);
            // The denominator sums weights over valued lines only. A valued line with no weight
            // entry adds zero.
            var taxDenominatorBC = 0m;
            foreach (var line in valuedLines)
                taxDenominatorBC += taxAllocationByLine.TryGetValue(line.OriginDetailID, out var t) ? t : 0m;
            // When the VAT weights give nothing, for example VAT is not applicable or no line has
            // positive tax, the tax is spread by line value instead, the same way as the discount.
            if (taxDenominatorBC <= 0m)
            {
                taxAllocationByLine = new Dictionary<int, decimal>();
                foreach (var line in valuedLines) taxAllocationByLine[line.OriginDetailID] = line.ValueBC;
                taxDenominatorBC = totalValueBC;
            }

            var allocatedTax = 0m;
            for (int i = 0; i < valuedLines.Count; i++)
            {
                // A line missing from the weights reads 0 and gets a zero share, unless it is the
                // last row, which always takes the remainder.
                taxAllocationByLine.TryGetValue(valuedLines[i].OriginDetailID, out var lineTaxAllocation);
                // For example, tax 15 with weights 5 and 10 gives the first row 15 × 5 / 15 =
                // 5.000 and the last row 15 − 5 = 10.000.
                decimal taxShareBC = (i == valuedLines.Count - 1)
                    ? safeOriginTaxBC - allocatedTax
                    : RoundMoney(safeOriginTaxBC * lineTaxAllocation / taxDenominatorBC);
                allocatedTax += taxShareBC;
                shares[valuedLines[i].OriginDetailID].TaxShareBC = taxShareBC;
            }

            return shares;
        }

        /// <summary>
        /// Runs the origin lines through InvoiceVatService.ComputeExpected and maps each returned
        /// per-row tax back to its origin detail ID by row index. Only positive taxes are kept, and
        /// valued lines without one are filled with 0. If VAT is not applicable the result is
        /// empty, which makes BuildOriginLineShares fall back to value weights.
        /// </summary>
        private static Dictionary<int, decimal> BuildReturnTaxAllocationValues(
            IList<OriginLineInput> originLines,
            IList<OriginLineInput> valuedLines,
            int originInvoiceType,
            decimal originHeaderDiscountBC,
            DateTime? originInvoiceDate)
        {
            var result = new Dictionary<int, decimal>();
            // One row per origin line, in list order, so a RowIndex in the VAT result matches the
            // same position in originDetailIds.
            var rows = new DataTable();
            rows.Columns.Add(DB.ItemUnitID, typeof(int));
            rows.Columns.Add("TotalBC", typeof(decimal));

            var originDetailIds = new List<int>();
            foreach (var line in originLines)
            {
                rows.Rows.Add(line.ItemUnitID, line.ValueBC);
                originDetailIds.Add(line.OriginDetailID);
            }

            var vatService = new InvoiceVatService();
            InvoiceVatService.VatComputation computation = vatService.ComputeExpected(
                rows,
                originInvoiceType,
                originHeaderDiscountBC,
                out var lineAllocations,
                false,
                originInvoiceDate,
                false);
            // A null or non-applicable computation, or no per-line allocations, returns the empty
            // map.
            if (computation == null || !computation.Applicable || lineAllocations == null) return result;

            foreach (var allocation in lineAllocations)
            {
                // Allocations whose RowIndex falls outside the rows that were passed in are
                // ignored.
                if (allocation.RowIndex < 0 || allocation.RowIndex >= originDetailIds.Count) continue;
                if (allocation.Tax <= 0m) continue;
                result[originDetailIds[allocation.RowIndex]] = allocation.Tax;
            }

            // Gives every valued line an explicit entry, using 0 when the VAT result had no
            // positive tax for it.
            foreach (var line in valuedLines)
            {
                if (!result.ContainsKey(line.OriginDetailID)) result[line.OriginDetailID] = 0m;
            }

            return result;
        }

        /// <summary>
        /// Turns per-line shares into header totals for one return: each origin line's discount and
        /// tax share is multiplied by the fraction of that line being returned, and the products
        /// are summed. For example, a line with discount share 5.000 and tax share 10.000 returned
        /// at fraction 0.5 adds 2.5 and 5.0.
        /// </summary>
        public static ReturnOriginDerivedHeader DeriveReturnHeaderShares(
            Dictionary<int, OriginLineShare> shares,
            IDictionary<int, decimal> returnedFractionByOriginDetail)
        {
            var derived = new ReturnOriginDerivedHeader();
            // Either map being null yields zero discount and zero tax.
            if (shares == null || returnedFractionByOriginDetail == null) return derived;

            decimal discountBC = 0m;
            decimal taxBC = 0m;
            foreach (var konp in returnedFractionByOriginDetail)
            {
                // Fractions for origin detail IDs that have no share entry are skipped.
                if (!shares.TryGetValue(konp.Key, out var share)) continue;
                var fraction = konp.Value;
                if (fraction <= 0m) continue;
                // Fractions of zero or less add nothing, and fractions above 1 are capped at 1, so
                // a return never claims more than the full line share.
                if (fraction > 1m) fraction = 1m;
                discountBC += share.HeaderDiscountShareBC * fraction;
                taxBC += share.TaxShareBC * fraction;
            }
            // Rounding happens once on the sums, not per line, so small per-line fractions are not
            // lost to rounding.
            derived.HeaderDiscountBC = RoundMoney(discountBC);
            derived.TaxAmountBC = RoundMoney(taxBC);
            return derived;
        }

        /// <summary>
        /// Rounds to 3 decimal places, with midpoints away from zero: 1.2345 becomes 1.235 and
        /// −1.2345 becomes −1.235.
        /// </summary>
        private static decimal RoundMoney(decimal value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);

        // ------------------------------------------------------------------
        // Origin data model (the original invoice a return points at)
        // ------------------------------------------------------------------
        public sealed class OriginLineInput
        {
            /// <summary>
            /// Identifies the origin detail row. BuildOriginLineShares uses it as the dictionary
            /// key.
            /// </summary>
            public int OriginDetailID { get; set; }
            public int ItemUnitID { get; set; }
            public decimal Quantity { get; set; }
            /// <summary>
            /// Line value used as the discount weight and the fallback tax weight.
            /// ValidateReturnHeaderMatchesOriginShare fills it from the origin row's TotalBC.
            /// </summary>
            public decimal ValueBC { get; set; }
        }

        public sealed class OriginLineShare
        {
            /// <summary>
            /// Output of BuildOriginLineShares for one origin line. The identity, quantity and
            /// value are copied from the input.
            /// </summary>
            public int OriginDetailID { get; set; }
            public decimal OriginQuantity { get; set; }
            public decimal ValueBC { get; set; }
            /// <summary>
            /// Rounded 3 dp share of the origin header discount, zero for lines whose value is not
            /// positive.
            /// </summary>
            public decimal HeaderDiscountShareBC { get; set; }
            /// <summary>
            /// Rounded 3 dp share of the origin tax, zero when the origin tax is zero or the line's
            /// value is not positive.
            /// </summary>
            public decimal TaxShareBC { get; set; }
        }

        public sealed class ReturnOriginDerivedHeader
        {
            /// <summary>
            /// Both totals are rounded to 3 dp by DeriveReturnHeaderShares.
            /// </summary>
            public decimal HeaderDiscountBC { get; set; }
            public decimal TaxAmountBC { get; set; }
        }

        private sealed class OriginInvoiceSnapshot
        {
            /// <summary>
            /// Holds the origin invoice header as read by LoadOriginInvoice. InvoiceRef,
            /// InvoiceDate and OriginInvoiceID may come back empty in the database.
            /// </summary>
            public int InvoiceID;
            public long InvoiceRef;
            public string InvoiceCode;
            public int InvoiceType;
            public int InvoicePayType;
            public DateTime? InvoiceDate;
            public int AccID;
            /// <summary>
            /// A positive value means the origin is itself linked to another invoice, and
            /// ValidateOriginInvoiceEligibility then rejects it.
            /// </summary>
            public int? OriginInvoiceID;
            /// <summary>
            /// SaleMode 4 and 5 make the origin ineligible.
            /// </summary>
            public int SaleMode;
            /// <summary>
            /// Used by InvoiceNetBeforeTax when the origin pay type is non-zero.
            /// </summary>
            public decimal PaidAmountBC;
            public decimal TotalAmount;
            public decimal TotalDiscount;
            public decimal TaxAmount;
            public int CurrencyID;
            public int BaseCurrencyID;
            public decimal CurrencyRate;
        }

        private sealed class OriginDetailRow
        {
            /// <summary>
            /// Holds one detail row of the origin invoice, keyed in LoadOriginDetails by DetailID.
            /// </summary>
            public int DetailID;
            public int ItemUnitID;
            public string ItemName;
            public decimal Quantity;
            /// <summary>
            /// Unit price in the row's own unit. It is divided by unit capacity before being
            /// compared with the return price.
            /// </summary>
            public decimal UnitPriceBC;
            public decimal CostBC;
            /// <summary>
            /// Line value that becomes OriginLineInput.ValueBC for the share computation.
            /// </summary>
            public decimal TotalBC;
        }

        private sealed class ReturnLineValidation
        {
            /// <summary>
            /// Set when the return carries a row with no origin link but a positive TotalBC or
            /// DTotalBC. It lets the return discount exceed the origin share.
            /// </summary>
            public bool HasUnlinkedValuedLines;
            /// <summary>
            /// Filled only for linked origin details with a positive returned quantity. It holds
            /// this invoice's returned capacity-weighted quantity divided by the origin's, capped
            /// at 1.
            /// </summary>
            public readonly Dictionary<int, decimal> ReturnedFractionByOriginDetail = new Dictionary<int, decimal>();
        }

        /// <summary>
        /// Validates a linked sale/purchase return against its origin (accounting, currency, return caps,
        /// header amounts and line prices) and aligns the return tax with the origin's share.
        /// Runs inside the save transaction.
        /// </summary>
        public void ValidateReturnAgainstOrigin(RalveDor.Invoice inv, MySqlTransaction transaction)
        {
            // Both arguments are required, because every later check reads the invoice and runs
            // its queries on the transaction.
            if (inv == null || transaction == null)
                throw new InvalidOperationException("لا يمكن التحقق من المرتجع بدون فاتورة ومعاملة قاعدة بيانات.");
            // Invoices that are not returns need no origin check.
            if (!MelroliaInvoiceKinds.IsReturn(inv.InvoiceType)) return;

            // A missing or non-positive OriginInvoiceID means the return is unlinked.
            int originId = inv.OriginInvoiceID.GetValueOrDefault();
            if (originId <= 0)
            {
                // Unlinked returns are blocked only when the RequireReturnOrigin setting is on
                // (default off) and the invoice does not carry AllowUnlinkedReturnOverride.
                if (RequireReturnOriginSetting() && !inv.AllowUnlinkedReturnOverride)
                    throw new InvalidOperationException("هذه الفاتورة المرتجعة غير مرتبطة بأي فاتورة أصلية. فعّل ربط المرتجع بالأصل أو أجرِ المرتجع من شاشة الفاتورة الأصلية داخل المدة المسموحة.");
                // An allowed unlinked return must still not hold rows that point at origin detail
                // rows.
                EnsureReturnCostsCoverable(inv);
                return;
            }

            // The origin is read inside the same transaction, so the checks see the same data the
            // save will commit against.
            var origin = LoadOriginInvoice(originId, transaction);
            if (origin == null)
                throw new InvalidOperationException("الفاتورة الأصلية المرتبطة بهذا المرتجع غير موجودة.");

            // Order matters. Eligibility comes first. Line validation then produces the returned
            // fractions that the header-share check needs. The header-share check may rewrite
            // inv.TaxAmount before ValidateReturnedHeaderAmounts reads the normalized tax. Any
            // failed check throws and stops the sequence.
            ValidateOriginInvoiceEligibility(inv, origin);

            var originDetails = LoadOriginDetails(originId, transaction);
            var returnTargets = ValidateReturnLinesAgainstOriginDetails(inv, origin, originDetails, transaction);
            ValidateReturnHeaderMatchesOriginShare(inv, origin, originDetails, returnTargets);
            ValidateReturnedHeaderAmounts(inv, origin, transaction);
        }

        /// <summary>
        /// Recomputes what discount and tax the return should carry from the origin. A return
        /// discount below the expected share is rejected. A discount above it is rejected unless
        /// the return also has unlinked valued lines. The return tax is silently replaced by the
        /// expected share when they differ.
        /// </summary>
        private static void ValidateReturnHeaderMatchesOriginShare(
            RalveDor.Invoice inv,
            OriginInvoiceSnapshot origin,
            Dictionary<int, OriginDetailRow> originDetails,
            ReturnLineValidation returnTargets)
        {
            string originLabel = origin.InvoiceCode ?? origin.InvoiceID.ToString();
            var originLines = new List<OriginLineInput>();
            // Origin lines are ordered by detail ID so the last-row remainder in
            // BuildOriginLineShares always falls on the highest ID, giving the same split on every
            // save.
            foreach (var originDetail in originDetails.OrderBy(kvp => kvp.Key))
            {
                var originDetailSnapshot = originDetail.Value;
                originLines.Add(new OriginLineInput
                {
                    OriginDetailID = originDetailSnapshot.DetailID,
                    ItemUnitID = originDetailSnapshot.ItemUnitID,
                    Quantity = originDetailSnapshot.Quantity,
                    ValueBC = originDetailSnapshot.TotalBC
                });
            }

            var expectedHeader = DeriveReturnHeaderShares(
                BuildOriginLineShares(originLines, origin.InvoiceType, origin.TotalDiscount, origin.TaxAmount, origin.InvoiceDate),
                returnTargets.ReturnedFractionByOriginDetail);

            // A negative return discount counts as zero.
            decimal actualDiscBC = Math.Max(0m, inv.TotalDiscount);
            // For example, with an expected share of 2.500, a discount of 2.505 passes, 2.48 is
            // below 2.49 and is rejected, and 2.52 is above 2.51 and is rejected unless unlinked
            // valued lines exist.
            bool isClearSplit = (actualDiscBC > expectedHeader.HeaderDiscountBC + MoneyTolerance);
            if (actualDiscBC < expectedHeader.HeaderDiscountBC - MoneyTolerance
                || (isClearSplit && !returnTargets.HasUnlinkedValuedLines))
            {
                throw new InvalidOperationException(
                    $"خصم المرتجع غير مطابق لحصة الأصل.\nالخصم المكتوب: {actualDiscBC:N2}\nالفاتورة الأصلية {originLabel}: {expectedHeader.HeaderDiscountBC:N2}"
                    + Environment.NewLine
                    + $"خصم الأصل: {origin.TotalDiscount:N2}"
                    + Environment.NewLine
                    + "تم منع الحفظ لمنع تضخيم المرتجع وخفض تكلفة المستودع.");
            }

            // A tax differing from the origin share by more than the tolerance is overwritten
            // rather than rejected.
            if (Math.Abs(inv.GetNormalizedTaxAmount() - expectedHeader.TaxAmountBC) > MoneyTolerance) inv.TaxAmount = expectedHeader.TaxAmountBC;
        }

        /// <summary>
        /// Blocks deleting or editing an invoice whose detail lines are referenced by return lines via
        /// invdetail.OriginDetailID. MUST run before any DELETE statement.
        /// </summary>
        public static void EnsureNoLinkedReturns(int invoiceId, string operationLabel, MySqlTransaction transaction)
        {
            // Returns without checking when the ID is not positive or there is no transaction.
            if (invoiceId <= 0 || transaction == null) return;
            var linkedReturnCodes = new List<string>();
            // Finds the codes of invoices holding any detail row whose OriginDetailID points at
            // one of this invoice's detail rows. Deleted flags and invoice types are not filtered,
            // so any such row blocks the operation.
            const string sql = @"SELECT DISTINCT ref.InvoiceCode
                                    FROM invdetail origin
                                    INNER JOIN invdetail refl ON refl.OriginDetailID = origin.IDetailID
                                    INNER JOIN invoice ref ON ref.InvoiceID = refl.InvoiceID
                                    WHERE origin.InvoiceID = @id;";
            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                // Every query in this class uses a 30-second command timeout.
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("id", MySqlDbType.Int32) { Value = invoiceId });
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) linkedReturnCodes.Add(Convert.ToString(reader["InvoiceCode"]));
                }
            }
            // Any match throws, listing the referencing invoice codes and inserting operationLabel
            // into the message.
            if (linkedReturnCodes.Count > 0)
                throw new InvalidOperationException(
                    $"لا يمكن {operationLabel} هذه الفاتورة لأنها مرتبطة بمرتجع/إرجاع {(linkedReturnCodes.Count > 1 ? "فواتير" : "")} "
                    + $"هي: {string.Join("، ", linkedReturnCodes)}."
                    + Environment.NewLine
                    + "احذف/عدّل الفاتورة المرتجعة أولاً ثم أعد المحاولة.");
        }

        /// <summary>
        /// Lookup of the BaseCost of an origin detail row. Returns 0 if not found.
        /// </summary>
        public static decimal ResolveOriginDetailUnitCost(int originDetailId, MySqlTransaction transaction)
        {
            // Returns 0 for a non-positive ID, a missing transaction, a missing row or a null
            // BaseCost.
            if (originDetailId <= 0 || transaction == null) return 0m;
            const string sql = "SELECT COALESCE(BaseCost, 0) AS BaseCost FROM invdetail WHERE IDetailID = @detailId LIMIT 1;";
            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("detailId", MySqlDbType.Int32) { Value = originDetailId });
                var scalar = command.ExecuteScalar();
                return scalar == null || scalar == DBNull.Value ? 0m : Convert.ToDecimal(scalar);
            }
        }

        /// <summary>
        /// Origin line cost expressed in a target return unit:
        /// cost / origin inventory unit capacity × target unit capacity. Returns 0 when not found.
        /// </summary>
        public static decimal ResolveOriginDetailUnitCostForUnit(int originDetailId, int targetItemUnitId, MySqlTransaction transaction)
        {
            // Converts the origin row's BaseCost from the origin unit to the target unit through
            // their capacities. For example, BaseCost 12 on a unit of capacity 12, converted to a
            // unit of capacity 1, gives 12 / 12 × 1 = 1. If either unit is absent from
            // viewitems_units_inventory, the inner joins return no row and the result is 0.
            if (originDetailId <= 0 || targetItemUnitId <= 0 || transaction == null) return 0m;
            const string sql = @"SELECT d.BaseCost, inv_u.Qty AS InventoryUnitCapacity, target_u.Qty AS TargetUnitCapacity
                                    FROM invdetail d
                                    INNER JOIN viewitems_units_inventory inv_u ON inv_u.IUnitID = d.ItemUnitID
                                    INNER JOIN viewitems_units_inventory target_u ON target_u.IUnitID = @targetItemUnitId
                                    WHERE d.IDetailID = @detailId LIMIT 1;";
            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("detailId", MySqlDbType.Int32) { Value = originDetailId });
                command.Parameters.Add(new MySqlParameter("targetItemUnitId", MySqlDbType.Int32) { Value = targetItemUnitId });
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return 0m;
                    var originCost = Convert.ToDecimal(reader["BaseCost"]);
                    var inventoryCapacity = Convert.ToDecimal(reader["InventoryUnitCapacity"]);
                    var targetCapacity = Convert.ToDecimal(reader["TargetUnitCapacity"]);
                    // Non-positive capacities are treated as 1, which avoids division by zero and
                    // leaves the cost unscaled for that side.
                    if (inventoryCapacity <= 0m) inventoryCapacity = 1m;
                    if (targetCapacity <= 0m) targetCapacity = 1m;
                    // Rounded to 7 decimal places, away from zero at midpoints.
                    return Math.Round(originCost / inventoryCapacity * targetCapacity, 7, MidpointRounding.AwayFromZero);
                }
            }
        }

        // ------------------------------------------------------------------
        // Private helpers
        // ------------------------------------------------------------------
        private static bool RequireReturnOriginSetting()
        {
            // Defaults to false when the setting is absent.
            return MelroliaSettingsService.GetBool("RequireReturnOrigin", false);
        }

        private static int ReturnOriginMaxAgeDays()
        {
            // Defaults to 0, and ValidateOriginInvoiceEligibility treats 0 or less as no age
            // limit.
            return MelroliaSettingsService.GetInt("ReturnOriginMaxAgeDays", 0);
        }

        // A return without an origin invoice may not carry lines that point at origin detail rows.
        private static void EnsureReturnCostsCoverable(RalveDor.Invoice inv)
        {
            // Without an OriginDetailID column no row can point at an origin, so there is nothing
            // to reject.
            if (inv.Dt_Details == null || !inv.Dt_Details.Columns.Contains(DB.OriginDetailID)) return;
            foreach (DataRow row in inv.Dt_Details.Rows)
            {
                // Deleted rows are skipped because their current values cannot be read.
                if (row.RowState == DataRowState.Deleted) continue;
                // An empty or non-positive OriginDetailID is fine. The first row with a positive
                // one throws.
                if (row[DB.OriginDetailID] == DBNull.Value || Convert.ToInt32(row[DB.OriginDetailID]) <= 0) continue;
                throw new InvalidOperationException("يجب ربط المرتجع بالفاتورة الأصلية لإعادة المخزون بالتكلفة الأصلية. أجرِ المرتجع من شاشة الفاتورة الأصلية (زر ارتجاع) بدلاً من الإدخال اليدوي.");
            }
        }

        /// <summary>
        /// Reads one invoice row by ID into a snapshot, or returns null when no row exists. Only
        /// InvoiceRef, InvoiceDate and OriginInvoiceID are null-checked. The other columns are
        /// converted directly.
        /// </summary>
        private OriginInvoiceSnapshot LoadOriginInvoice(int originId, MySqlTransaction transaction)
        {
            var table = new DataTable();
            const string sql = @"SELECT InvoiceID, InvoiceRef, InvoiceCode, InvoiceType, InvoicePayType, InvoiceDate, AccID,
                                        OriginInvoiceID, SaleMode, PaidAmountBC, TotalAmount,
                                        TotalDiscount, TaxAmount, CurrencyID, BaseCurrencyID, CurrencyRate
                                 FROM invoice WHERE InvoiceID = @id LIMIT 1;";
            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("id", MySqlDbType.Int32) { Value = originId });
                using (var adapter = new MySqlDataAdapter(command)) adapter.Fill(table);
            }
            if (table.Rows.Count == 0) return null;
            var row = table.Rows[0];
            return new OriginInvoiceSnapshot
            {
                InvoiceID = Convert.ToInt32(row["InvoiceID"]),
                InvoiceRef = row["InvoiceRef"] == DBNull.Value ? 0L : Convert.ToInt64(row["InvoiceRef"]),
                InvoiceCode = Convert.ToString(row["InvoiceCode"]),
                InvoiceType = Convert.ToInt32(row["InvoiceType"]),
                InvoicePayType = Convert.ToInt32(row["InvoicePayType"]),
                InvoiceDate = row["InvoiceDate"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(row["InvoiceDate"]) : null,
                AccID = Convert.ToInt32(row["AccID"]),
                OriginInvoiceID = row["OriginInvoiceID"] != DBNull.Value ? (int?)Convert.ToInt32(row["OriginInvoiceID"]) : null,
                SaleMode = Convert.ToInt32(row["SaleMode"]),
                PaidAmountBC = Convert.ToDecimal(row["PaidAmountBC"]),
                TotalAmount = Convert.ToDecimal(row["TotalAmount"]),
                TotalDiscount = Convert.ToDecimal(row["TotalDiscount"]),
                TaxAmount = Convert.ToDecimal(row["TaxAmount"]),
                CurrencyID = Convert.ToInt32(row["CurrencyID"]),
                BaseCurrencyID = Convert.ToInt32(row["BaseCurrencyID"]),
                CurrencyRate = Convert.ToDecimal(row["CurrencyRate"])
            };
        }

        /// <summary>
        /// Runs the header-level checks in a fixed order: not linked to itself, origin not itself a
        /// linked return, matching kind, SaleMode, account, date order, currency, and maximum age.
        /// Each failure throws.
        /// </summary>
        private void ValidateOriginInvoiceEligibility(RalveDor.Invoice inv, OriginInvoiceSnapshot origin)
        {
            string originLabel = origin.InvoiceCode ?? origin.InvoiceID.ToString();
            if (origin.InvoiceID == inv.InvoiceID)
                throw new InvalidOperationException("لا يمكن ربط المرتجع بنفسه.");
            // The origin's OriginInvoiceID is only positive when the origin is itself linked to
            // another invoice, and such origins are rejected.
            if (origin.OriginInvoiceID.GetValueOrDefault() > 0)
                throw new InvalidOperationException("الفاتورة الأصلية" + $" {originLabel} هي مرتجع مرتبط بفاتورة أخرى. لا يتم قبول المرتجع من مرتجع.");
            // A SaleReturn needs a sale origin. Every other return type is checked for a purchase
            // origin.
            bool originKindMatches = inv.InvoiceType == InvoiceTypePolicy.SaleReturn
                ? MelroliaInvoiceKinds.IsSale(origin.InvoiceType)
                : MelroliaInvoiceKinds.IsPurchase(origin.InvoiceType);
            if (!originKindMatches)
                throw new InvalidOperationException(inv.InvoiceType == InvoiceTypePolicy.SaleReturn
                    ? "المرتجع المرتبط يجب أن يشير إلى فاتورة مبيعات:" + $" {originLabel}" + "."
                    : "المرتجع المرتبط يجب أن يشير إلى فاتورة مشتريات:" + $" {originLabel}" + ".");
            if (origin.SaleMode == 4 || origin.SaleMode == 5)
                throw new InvalidOperationException("الفاتورة الأصلية" + $" {originLabel} إضافة مصنعية أو تكلفة صيانة، وليست بنداً مادياً يعاد للمخزون.");
            int currentAccountId = inv.AccID.GetValueOrDefault();
            // The account check is skipped when the origin has no account. A return without an
            // account reads as 0 and fails against an origin that has one.
            if (origin.AccID > 0 && currentAccountId != origin.AccID)
                throw new InvalidOperationException("عميل/مورد المرتجع يجب أن يطابق الفاتورة الأصلية." + $" {originLabel}.");
            if (origin.InvoiceDate.HasValue)
            {
                // Only the date parts are compared, and only when both invoices have a date.
                if (inv.InvoiceDate.HasValue && inv.InvoiceDate.Value.Date < origin.InvoiceDate.Value.Date)
                    throw new InvalidOperationException($"تاريخ المرتجع ({inv.InvoiceDate:yyyy-MM-dd}) لا يمكن أن يسبق تاريخ الفاتورة الأصلية {originLabel} ({origin.InvoiceDate:yyyy-MM-dd}).");
            }
            ValidateOriginCurrency(inv, origin, originLabel);
            int maxAgeDays = ReturnOriginMaxAgeDays();
            if (maxAgeDays > 0 && origin.InvoiceDate.HasValue)
            {
                if (inv.InvoiceDate.HasValue)
                {
                    // Age in whole days. For example, an origin on day 0 and a return on day 31
                    // gives 31, which fails a limit of 30, while day 30 passes.
                    int age = (inv.InvoiceDate.Value.Date - origin.InvoiceDate.Value.Date).Days;
                    if (age > maxAgeDays)
                        throw new InvalidOperationException($"تاريخ المرتجع بعد تاريخ الفاتورة الأصلية بأكثر من {maxAgeDays} يوماً ({originLabel}: {age} يوم). الحد المسموح: {maxAgeDays} يوم (إعداد ReturnOriginMaxAgeDays).");
                }
            }
        }

        /// <summary>
        /// Resolves the base currency from the return, falling back to the origin, and skips the
        /// check if neither has one. Missing invoice currencies default to the base. If both
        /// invoices are in the base currency the check passes. Otherwise the currencies must match,
        /// and the exchange rate must match to within 0.0000001 when the origin rate is positive.
        /// </summary>
        private static void ValidateOriginCurrency(RalveDor.Invoice inv, OriginInvoiceSnapshot origin, string originLabel)
        {
            int baseCurrencyId = inv.BaseCurrencyID.GetValueOrDefault() > 0
                ? inv.BaseCurrencyID.GetValueOrDefault()
                : origin.BaseCurrencyID;
            if (baseCurrencyId <= 0) return;

            int originCurrencyId = origin.CurrencyID > 0 ? origin.CurrencyID : baseCurrencyId;
            int returnCurrencyId = inv.CurrencyID.GetValueOrDefault() > 0
                ? inv.CurrencyID.GetValueOrDefault()
                : baseCurrencyId;
            // For example, with base 1, origin currency 2 and a return with no currency, the
            // return reads as currency 1 and is rejected as a mismatch.
            if (originCurrencyId == baseCurrencyId && returnCurrencyId == baseCurrencyId) return;

            if (originCurrencyId != returnCurrencyId)
                throw new InvalidOperationException("عملة المرتجع وعملة الفاتورة الأصلية يجب أن تكون متطابقة عند الربط." + $" {originLabel}.");
            if (origin.CurrencyRate > 0m && Math.Abs(inv.ExchangeRate - origin.CurrencyRate) > 0.0000001m)
                throw new InvalidOperationException($"سعر صرف المرتجع ({inv.ExchangeRate:0.0000000}) يجب أن يطابق سعر الفاتورة الأصلية {originLabel} ({origin.CurrencyRate:0.0000000})" + ".");
        }

        /// <summary>
        /// Loads every detail row of the origin invoice keyed by IDetailID. The items join is LEFT,
        /// so a missing item gives an empty ItemName rather than dropping the row.
        /// </summary>
        private Dictionary<int, OriginDetailRow> LoadOriginDetails(int originId, MySqlTransaction transaction)
        {
            var result = new Dictionary<int, OriginDetailRow>();
            var table = new DataTable();
            const string sql = @"SELECT d.IDetailID, d.ItemUnitID, it.ItemName, d.Quantity, d.UnitPriceBC, d.BaseCost, d.TotalBC
                                 FROM invdetail d LEFT JOIN items it ON it.ItemID = d.ItemID WHERE d.InvoiceID = @id;";
            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("id", MySqlDbType.Int32) { Value = originId });
                using (var adapter = new MySqlDataAdapter(command)) adapter.Fill(table);
            }
            foreach (DataRow row in table.Rows)
            {
                var detail = new OriginDetailRow
                {
                    DetailID = Convert.ToInt32(row["IDetailID"]),
                    ItemUnitID = Convert.ToInt32(row[DB.ItemUnitID]),
                    ItemName = Convert.ToString(row["ItemName"]),
                    Quantity = Convert.ToDecimal(row["Quantity"]),
                    UnitPriceBC = Convert.ToDecimal(row["UnitPriceBC"]),
                    CostBC = Convert.ToDecimal(row["BaseCost"]),
                    TotalBC = Convert.ToDecimal(row["TotalBC"])
                };
                result[detail.DetailID] = detail;
            }
            return result;
        }

        /// <summary>
        /// Checks each linked return line against its origin row and sums the returned quantity per
        /// origin detail in capacity units. Each total is then capped by what remains after other
        /// returns. The result carries the returned fractions and the unlinked-value flag.
        /// </summary>
        private ReturnLineValidation ValidateReturnLinesAgainstOriginDetails(
            RalveDor.Invoice inv,
            OriginInvoiceSnapshot origin,
            Dictionary<int, OriginDetailRow> originDetails,
            MySqlTransaction transaction)
        {
            // A return with no detail table cannot be matched to origin lines.
            if (inv.Dt_Details == null) throw new InvalidOperationException("لا توجد بنود في المرتجع للتحقق من الفاتورة الأصلية.");
            var result = new ReturnLineValidation();
            // Without this column every row counts as unlinked, which ends in the no-linked-lines
            // error below.
            bool hasOriginColumn = inv.Dt_Details.Columns.Contains(DB.OriginDetailID);
            string originLabel = origin.InvoiceCode ?? origin.InvoiceID.ToString();
            // Accumulated quantity × unit capacity per origin detail, so returns in different
            // units of the same item add up on one scale.
            var byOriginComparable = new Dictionary<int, decimal>();
            // Shared by all UnitCapacity calls in this validation so each unit is looked up once.
            var capacityCache = new Dictionary<int, decimal>();
            int validatedLines = 0;

            foreach (DataRow row in inv.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                int originDetailId = hasOriginColumn && row[DB.OriginDetailID] != DBNull.Value ? Convert.ToInt32(row[DB.OriginDetailID]) : 0;
                if (originDetailId <= 0)
                {
                    // Value is read from TotalBC, falling back to DTotalBC.
                    if (DecimalValue(row, "TotalBC", "DTotalBC") > 0m)
                        result.HasUnlinkedValuedLines = true;
                    continue;
                }
                // Counted before the unit and quantity checks, so a linked row with no unit or
                // quantity still counts as linked.
                validatedLines++;
                // A link to a detail row that is not in this origin throws.
                if (!originDetails.TryGetValue(originDetailId, out var originDetail))
                    throw new InvalidOperationException("أحد سطور المرتجع يشير إلى بند غير موجود في الفاتورة الأصلية" + $" {originLabel}.");

                int returnItemUnitId = row[DB.ItemUnitID] == DBNull.Value ? 0 : Convert.ToInt32(row[DB.ItemUnitID]);
                decimal returnQty = row[DB.Quantity] == DBNull.Value ? 0m : Convert.ToDecimal(row[DB.Quantity]);
                // Rows without a unit or a positive quantity skip the price and quantity checks.
                if (returnItemUnitId <= 0 || returnQty <= 0m) continue;

                decimal returnMainCapacity = UnitCapacity(returnItemUnitId, capacityCache, transaction);
                decimal originMainCapacity = UnitCapacity(originDetail.ItemUnitID, capacityCache, transaction);
                // The return unit must be the origin unit or another unit of the same item.
                if (!UnitIsCompatible(returnItemUnitId, originDetail.ItemUnitID, transaction))
                    throw new InvalidOperationException($"وحدة المرتجع {DetailName(row, returnItemUnitId)} لا تنتمي لنفس صنف الفاتورة الأصلية" + $" {originLabel}.");

                // Price comes from UnitPriceBC, falling back to BaseCost. The line discount comes
                // from CurCostTBC, falling back to FTotalBC.
                decimal returnUnitPriceBC = DecimalValue(row, "UnitPriceBC", DB.BaseCost);
                decimal returnLineDiscountBC = DecimalValue(row, "CurCostTBC", "FTotalBC");
                // Net price per unit after the line discount. For example, quantity 2, price 10
                // and discount 4 gives (20 − 4) / 2 = 8.
                decimal returnNetUnitPriceBC = returnQty > 0m ? (returnQty * returnUnitPriceBC - returnLineDiscountBC) / returnQty : returnUnitPriceBC;
                if (returnNetUnitPriceBC < 0m) returnNetUnitPriceBC = 0m;
                // Both prices are divided by their unit capacity before comparing. For example, a
                // return at 8 per capacity-1 unit against an origin at 120 per capacity-12 unit
                // compares 8 with 10, which passes.
                decimal returnUnitPriceInMainUnitBC = returnMainCapacity > 0m ? returnNetUnitPriceBC / returnMainCapacity : returnNetUnitPriceBC;
                decimal originUnitPriceInMainUnitBC = originMainCapacity > 0m ? originDetail.UnitPriceBC / originMainCapacity : originDetail.UnitPriceBC;
                if (returnUnitPriceInMainUnitBC > originUnitPriceInMainUnitBC + MoneyTolerance)
                    throw new InvalidOperationException($"التكلفة في المرتجع للصنف {DetailName(row, returnItemUnitId)} ({returnNetUnitPriceBC:N2}) أعلى من تكلفة الفاتورة الأصلية {originLabel}.");

                byOriginComparable.TryGetValue(originDetailId, out var comparableQty);
                // Adds this row's quantity in capacity units to the running total for its origin
                // detail.
                byOriginComparable[originDetailId] = comparableQty + returnQty * returnMainCapacity;
            }

            // Throws when no row links to the origin, even though the header does.
            if (validatedLines == 0)
                throw new InvalidOperationException("هذه الفاتورة المرتجعة غير مرتبطة ببنود الفاتورة الأصلية" + $" {originLabel}.");

            // Ordered by origin detail ID so the first failing line reported is the same on every
            // save.
            foreach (var item in byOriginComparable.OrderBy(k => k.Key))
            {
                // Every key here passed the origin lookup above, so the indexer finds it.
                var originDetail = originDetails[item.Key];
                decimal originMainCapacity = UnitCapacity(originDetail.ItemUnitID, capacityCache, transaction);
                decimal originComparable = originDetail.Quantity * originMainCapacity;
                // Quantity already returned by other non-deleted return invoices. The current
                // invoice is excluded so editing it does not count its own saved rows.
                decimal alreadyReturned = AlreadyReturnedQty(item.Key, inv.InvoiceID, transaction);
                // For example, an origin of 2 units of capacity 12 is 24. With 10 already returned
                // and 15 requested, 25 exceeds 24.0001 and is rejected with 14 remaining.
                if (alreadyReturned + item.Value > originComparable + 0.0001m)
                {
                    decimal remainingComparable = Math.Max(0m, originComparable - alreadyReturned);
                    throw new InvalidOperationException(
                        "المرتجع يتجاوز الكمية المتبقية من الفاتورة الأصلية"
                        + $" {(string.IsNullOrWhiteSpace(originDetail.ItemName) ? "بند " + originDetail.ItemUnitID : originDetail.ItemName)} في {originLabel}."
                        + Environment.NewLine
                        + $"الأصل: {originComparable:N4} | مرتجع سابق: {alreadyReturned:N4} | متبقي: {remainingComparable:N4} | حالي: {item.Value:N4}");
                }

                // For example, returning 12 of 24 gives 0.5. An origin with zero quantity gives a
                // fraction of 0.
                result.ReturnedFractionByOriginDetail[item.Key] = originComparable > 0m
                    ? Math.Min(1m, item.Value / originComparable)
                    : 0m;
            }
            return result;
        }

        /// <summary>
        /// Sums quantity × unit capacity over detail rows of other non-deleted return invoices
        /// linked to this origin detail. A unit missing from the inventory view counts with
        /// capacity 1.
        /// </summary>
        private decimal AlreadyReturnedQty(int originDetailId, int excludeInvoiceId, MySqlTransaction transaction)
        {
            var table = new DataTable();
            const string sql = @"SELECT d.Quantity, COALESCE(u.Qty, 1) AS UnitCapacity FROM invdetail d
                                 LEFT JOIN viewitems_units_inventory u ON u.IUnitID = d.ItemUnitID
                                 INNER JOIN invoice inv ON inv.InvoiceID = d.InvoiceID
                                 WHERE d.OriginDetailID = @originDetailId AND d.InvoiceID <> @excludeInvoiceId
                                   AND COALESCE(inv.Deleted,0) = 0 AND inv.InvoiceType IN ";
            // The invoice-type IN list is appended from MelroliaInvoiceKinds.In over ReturnKinds.
            using (var command = new MySqlCommand(sql + MelroliaInvoiceKinds.In("returnKind", MelroliaInvoiceKinds.ReturnKinds) + ";", transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("originDetailId", MySqlDbType.Int32) { Value = originDetailId });
                command.Parameters.Add(new MySqlParameter("excludeInvoiceId", MySqlDbType.Int32) { Value = excludeInvoiceId });
                using (var adapter = new MySqlDataAdapter(command)) adapter.Fill(table);
            }
            decimal total = 0m;
            foreach (DataRow row in table.Rows)
                total += Convert.ToDecimal(row["Quantity"]) * Convert.ToDecimal(row["UnitCapacity"]);
            return total;
        }

        /// <summary>
        /// Caps the return's net amount by the origin's net plus settled refunds, minus the nets of
        /// earlier returns. For a SaleReturn it also checks the cash refundable against the
        /// origin's paid amount when that cap applies, allowing an audited approval override.
        /// </summary>
        private void ValidateReturnedHeaderAmounts(
            RalveDor.Invoice inv,
            OriginInvoiceSnapshot origin,
            MySqlTransaction transaction)
        {
            // Reads the tax after ValidateReturnHeaderMatchesOriginShare may have rewritten it.
            decimal requestedNet = InvoiceNetBeforeTax(inv.InvoicePayType, inv.PaidAmount, inv.TotalAmount, inv.TotalDiscount, inv.GetNormalizedTaxAmount());
            // A return with no positive net has nothing to cap.
            if (requestedNet <= 0m) return;

            // Refunds already settled against the origin raise the origin side of the cap.
            decimal originNet = InvoiceNetBeforeTax(origin.InvoicePayType, origin.PaidAmountBC, origin.TotalAmount, origin.TotalDiscount, origin.TaxAmount)
                                + SettledRefundsAgainstOriginCash(origin.InvoiceID, transaction);
            decimal alreadyReturnedNet = ExistingReturnNetAgainstOriginCash(origin.InvoiceID, inv.InvoiceID, transaction);

            // For example, an origin net of 100, 60 already returned and 45 requested gives 105,
            // which exceeds 100.01 and is rejected with 40 remaining.
            if (alreadyReturnedNet + requestedNet > originNet + MoneyTolerance)
            {
                decimal remainingNet = Math.Max(0m, originNet - alreadyReturnedNet);
                string originLabel = origin.InvoiceCode ?? origin.InvoiceID.ToString();
                throw new InvalidOperationException(
                    $"مبلغ المرتجع قبل الضريبة ({requestedNet:N2}) يتجاوز المتبقي من الفاتورة الأصلية" + $" {originLabel}" + "."
                    + Environment.NewLine
                    + $"الأصل: {originNet:N2} | مرتجع سابق: {alreadyReturnedNet:N2} | متبقي: {remainingNet:N2}"
                    + Environment.NewLine
                    + "الضريبة لا تعاد من دفتر المخزون ولا تدخل في حد صافي المرتجع مقابل الإيراد.");
            }

            if (requestedNet > 0m && inv.InvoiceType == InvoiceTypePolicy.SaleReturn)
            {
                decimal cashRefundCapacity = CashRefundCapacity(origin.InvoiceID, transaction);
                // The cash cap applies only when the origin has positive PayType 0 entries in
                // recybin.
                bool capacityActive = CashRefundCapacityIsActive(origin.InvoiceID, transaction);
                decimal cashCapacityLeft = cashRefundCapacity - alreadyReturnedNet;
                // For example, paid 50 and 30 already returned leaves 20. A request of 25 exceeds
                // 20.01, so it needs an approved override.
                if (capacityActive && cashCapacityLeft + MoneyTolerance < requestedNet)
                {
                    string originLabel = origin.InvoiceCode ?? origin.InvoiceID.ToString();
                    decimal remainingCashCapacity = Math.Max(0m, cashCapacityLeft);
                    // An approved override is logged to the audit trail and the save continues.
                    if (CanOverrideCashRefund(inv, requestedNet, transaction))
                    {
                        AuditApprovedCashRefund(inv, originLabel, requestedNet, remainingCashCapacity, transaction);
                    }
                    else
                    {
                        // Without a valid approval, the caller gets a dedicated exception carrying
                        // the origin ID, label, requested amount and remaining capacity.
                        throw new CashRefundOverrideRequiredException(
                        $"سداد المرتجع على {originLabel} يتجاوز المتبقي القابل للاسترداد النقدي ({cashRefundCapacity:N2}) "
                        + (alreadyReturnedNet > 0m ? $"({alreadyReturnedNet:N2} مرتجعات سابقة، متبقي قابل للاسترداد نقداً: {remainingCashCapacity:N2}) " : "")
                        + $"بمقدار {requestedNet:N2}."
                        + Environment.NewLine
                        + "الأصل بالتكلفة لا يمنع إكمال السداد، لكن الإعداد DisableNegativeSales يمنع رد نقد لفاتورة غير نقدية.\n"
                        + "يحتاج الطلب إلى موافقة مدير الإعدادات أو الموقف الرئيسي مع إعادة المصادقة بكلمة المرور.",
                        origin.InvoiceID,
                        originLabel,
                        requestedNet,
                        remainingCashCapacity);
                    }
                }
            }

        }

        /// <summary>Backend-approval enforcement. Returns true when an approval override by an active admin user (management level 1 or 2, or user 1) has been exercised and must be audited by the caller. Throws if the override is claimed but no valid approval reason/approver is supplied.</summary>
        private static bool CanOverrideCashRefund(RalveDor.Invoice inv, decimal requestedNetBC, MySqlTransaction transaction)
        {
            // Without the override flag the caller raises the override-required exception.
            if (!inv.AllowCashRefundForNonCashSaleOverride) return false;
            // A claimed override with no reason or approver ID throws a user-facing error.
            if (string.IsNullOrWhiteSpace(inv.CashRefundOverrideReason) || inv.CashRefundOverrideApproverUserID <= 0)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "موافقة مدير الإعدادات مطلوبة عند السماح برد نقدي لفاتورة أصلية غير نقدية. اذكر سبب الموافقة واستخدم المدير العام أو موظفاً بصلاحية إدارية."));
            // A request above the approved amount plus tolerance is not covered, and the caller
            // then raises the override-required exception.
            if (requestedNetBC > inv.CashRefundOverrideApprovedAmount + MoneyTolerance)
                return false;
            bool approved = false;
            // Only users who are not disabled are found. A missing user leaves approved false.
            using (var command = new MySqlCommand("SELECT ManagementLevel, IsAdmin FROM users WHERE UserID = @userId AND COALESCE(Disabled,0) = 0 LIMIT 1;", transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("userId", MySqlDbType.Int32) { Value = inv.CashRefundOverrideApproverUserID });
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        int level = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                        bool isAdmin = !reader.IsDBNull(1) && Convert.ToInt32(reader.GetValue(1)) != 0;
                        // Approval needs IsAdmin set, and either user ID 1 or ManagementLevel 1 or
                        // 2.
                        approved = isAdmin && (inv.CashRefundOverrideApproverUserID == 1 || level == 1 || level == 2);
                    }
                }
            }
            if (!approved)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("موافقة السماح بالرد النقدي غير صالحة: يجب أن يكون المعتمد مستخدماً نشطاً بصلاحية إدارية (مستوى ادارة 2 أو أكثر أو المدير العام)."));
            return true;
        }

        /// <summary>
        /// Writes one audit-trail entry on the same transaction. The entry names the return (or the
        /// origin label when the return has no code), the amounts, the approver name or a default
        /// label, and the reason. FiscalYearID is passed only when positive.
        /// </summary>
        private static void AuditApprovedCashRefund(RalveDor.Invoice inv, string originLabel, decimal requestedNetBC, decimal remainingCashCapacity, MySqlTransaction transaction)
        {
            string approverName = string.IsNullOrWhiteSpace(inv.CashRefundOverrideApproverName) ? "غير مسمى" : inv.CashRefundOverrideApproverName.Trim();
            string note = "موافقة سماح برد نقدي لمرتجع على فاتورة غير نقدية" + Environment.NewLine
                          + "الفاتورة: " + (string.IsNullOrWhiteSpace(inv.InvoiceCode) ? "غير مسمى" : inv.InvoiceCode.Trim()) + ", الأصل: " + originLabel + "\n"
                          + "المرتجع: " + requestedNetBC.ToString("N3") + ", متبقي قابل للاسترداد نقداً: " + remainingCashCapacity.ToString("N3") + ". المعتمد: " + approverName + "\n"
                          + "السبب: " + inv.CashRefundOverrideReason.Trim();
            var floor = new AuditTrailService(transaction.Connection, transaction);
            floor.Log("cash-refund-approval", "create", string.IsNullOrWhiteSpace(inv.InvoiceCode) ? originLabel : inv.InvoiceCode.Trim(), note, 0, inv.FiscalYearID > 0 ? (int?)inv.FiscalYearID : null, null);
        }

        /// <summary>
        /// For pay type 0, the amount is total − discount + tax. Any other pay type uses the paid
        /// amount. Both results are clamped at zero. For example, pay type 0 with 100, 10 and 15
        /// gives 105, and pay type 1 with 40 paid gives 40.
        /// </summary>
        private static decimal InvoiceNetBeforeTax(int payType, decimal paidAmountBC, decimal totalAmount, decimal totalDiscount, decimal taxAmount)
        {
            return payType != 0
                ? Math.Max(0m, paidAmountBC)
                : Math.Max(0m, totalAmount - totalDiscount + taxAmount);
        }

        /// <summary>
        /// Sums non-opening, non-deleted recybin amounts of PayType 4 linked to the origin, and
        /// gives 0 when none exist.
        /// </summary>
        private static decimal SettledRefundsAgainstOriginCash(int originId, MySqlTransaction transaction)
        {
            const string sql = @"SELECT COALESCE(SUM(AmountBC), 0)
                                 FROM recybin
                                 WHERE OriginInvoiceID = @originId AND PayType = 4
                                 AND COALESCE(IsOpening,0)=0 AND COALESCE(Deleted,0)=0;";
            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("originId", MySqlDbType.Int32) { Value = originId });
                object result = command.ExecuteScalar();
                return result == null || result == DBNull.Value ? 0m : Convert.ToDecimal(result);
            }
        }

        /// <summary>
        /// The origin's PaidAmountBC, or 0 when the origin is deleted or missing.
        /// </summary>
        private static decimal CashRefundCapacity(int originId, MySqlTransaction transaction)
        {
            const string sql = @"SELECT PaidAmountBC FROM invoice
                                 WHERE COALESCE(Deleted,0)=0 AND InvoiceID = @originId LIMIT 1;";
            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("originId", MySqlDbType.Int32) { Value = originId });
                object result = command.ExecuteScalar();
                return result == null || result == DBNull.Value ? 0m : Convert.ToDecimal(result);
            }
        }

        /// <summary>
        /// True when the summed non-opening, non-deleted PayType 0 recybin amounts for the origin
        /// are positive.
        /// </summary>
        private static bool CashRefundCapacityIsActive(int originId, MySqlTransaction transaction)
        {
            const string sql = @"SELECT COALESCE(SUM(AmountBC), 0)
                                 FROM recybin
                                 WHERE PayType = 0
                                 AND OriginInvoiceID = @originId
                                 AND COALESCE(IsOpening,0)=0 AND COALESCE(Deleted,0)=0;";
            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("originId", MySqlDbType.Int32) { Value = originId });
                object result = command.ExecuteScalar();
                // The sum is converted with Convert.ToInt32, which rounds, so a total of 0.5 or
                // less counts as inactive.
                return result != null && result != DBNull.Value && Convert.ToInt32(result) > 0;
            }
        }

        /// <summary>
        /// Sums InvoiceNetBeforeTax over other non-deleted return invoices linked to the origin.
        /// Null columns are read as 0, and the current invoice is excluded so re-saving it does not
        /// double count.
        /// </summary>
        private static decimal ExistingReturnNetAgainstOriginCash(int originId, int excludeInvoiceId, MySqlTransaction transaction)
        {
            var table = new DataTable();
            const string sql = @"SELECT ref.InvoicePayType,
                                        COALESCE(ref.PaidAmount,0) AS PaidAmount,
                                        COALESCE(ref.TotalAmount,0) AS TotalAmount,
                                        COALESCE(ref.TotalDiscount,0) AS TotalDiscount,
                                        COALESCE(ref.TaxAmount,0) AS TaxAmount
                                 FROM invoice ref
                                 WHERE ref.OriginInvoiceID = @id AND ref.InvoiceID <> @excludeInvoiceId AND COALESCE(ref.Deleted,0) = 0
                                   AND ref.InvoiceType IN ";
            using (var command = new MySqlCommand(sql + MelroliaInvoiceKinds.In("", MelroliaInvoiceKinds.ReturnKinds) + ";", transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("id", MySqlDbType.Int32) { Value = originId });
                command.Parameters.Add(new MySqlParameter("excludeInvoiceId", MySqlDbType.Int32) { Value = excludeInvoiceId });
                using (var adapter = new MySqlDataAdapter(command)) adapter.Fill(table);
            }
            decimal total = 0m;
            foreach (DataRow row in table.Rows)
            {
                total += InvoiceNetBeforeTax(
                    Convert.ToInt32(row["InvoicePayType"]),
                    Convert.ToDecimal(row["PaidAmount"]),
                    Convert.ToDecimal(row["TotalAmount"]),
                    Convert.ToDecimal(row["TotalDiscount"]),
                    Convert.ToDecimal(row["TaxAmount"]));
            }
            return total;
        }

        /// <summary>
        /// Returns the capacity of an item unit from the inventory view. A non-positive ID, a
        /// missing row or a non-positive value gives 1. Each result is stored in the cache passed
        /// in.
        /// </summary>
        private static decimal UnitCapacity(int itemUnitId, Dictionary<int, decimal> cache, MySqlTransaction transaction)
        {
            if (itemUnitId <= 0) return 1m;
            if (cache.TryGetValue(itemUnitId, out var c)) return c;

            const string sql = @"SELECT Qty FROM viewitems_units_inventory WHERE IUnitID = @itemUnitId LIMIT 1;";
            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("itemUnitId", MySqlDbType.Int32) { Value = itemUnitId });
                var scalar = command.ExecuteScalar();
                decimal value = scalar == null || scalar == DBNull.Value ? 1m : Convert.ToDecimal(scalar);
                if (value <= 0m) value = 1m;
                cache[itemUnitId] = value;
                return value;
            }
        }

        /// <summary>
        /// Two different unit IDs are compatible when items_units lists both under the same
        /// non-zero ItemID. With no such item the query returns no row, which reads as 0 and gives
        /// false.
        /// </summary>
        private static bool UnitIsCompatible(int itemUnitId, int originItemUnitId, MySqlTransaction transaction)
        {
            if (itemUnitId == originItemUnitId) return true;
            const string sql = @"SELECT COUNT(*) FROM items_units WHERE IUnitID IN (@itemUnitId, @originItemUnitId) AND ItemID <> 0
                                 GROUP BY ItemID HAVING COUNT(DISTINCT IUnitID) = 2 LIMIT 1;";
            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add(new MySqlParameter("itemUnitId", MySqlDbType.Int32) { Value = itemUnitId });
                command.Parameters.Add(new MySqlParameter("originItemUnitId", MySqlDbType.Int32) { Value = originItemUnitId });
                int found = Convert.ToInt32(command.ExecuteScalar() ?? 0);
                return found > 0;
            }
        }

        /// <summary>
        /// Reads the primary column if it exists and is not null, otherwise the fallback column,
        /// otherwise 0.
        /// </summary>
        private static decimal DecimalValue(DataRow row, string primaryColumn, string fallbackColumn)
        {
            if (row.Table.Columns.Contains(primaryColumn) && row[primaryColumn] != DBNull.Value) return Convert.ToDecimal(row[primaryColumn]);
            if (row.Table.Columns.Contains(fallbackColumn) && row[fallbackColumn] != DBNull.Value) return Convert.ToDecimal(row[fallbackColumn]);
            return 0m;
        }

        /// <summary>
        /// Uses the return row's ItemName when present. Otherwise it builds a label from the unit
        /// ID for error messages.
        /// </summary>
        private static string DetailName(DataRow row, int itemUnitId)
        {
            string itemName = row.Table.Columns.Contains("ItemName") ? Convert.ToString(row["ItemName"]) : null;
            return string.IsNullOrWhiteSpace(itemName) ? "بند " + itemUnitId : itemName;
        }
    }
}
