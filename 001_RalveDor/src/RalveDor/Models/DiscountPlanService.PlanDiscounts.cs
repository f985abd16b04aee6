/*
 * Computes automatic discount-plan amounts for invoice lines and enforces them when an invoice is
 * saved. ComputePlanDiscounts is a pure planner that turns plan definitions and line inputs into
 * one result per line. LoadPlans, ResolveItemUnitCategories and BuildLineInputs feed it from the
 * database and the details grid, and StampResults writes its answers back onto the grid. At save,
 * VerifyAndLogInTransaction rebuilds the same inputs inside the transaction, recomputes, rejects
 * any mismatch and rewrites the plan unit-discount rows. Inputs, results and grid rows are linked
 * only by the position of each non-deleted, non-detached row, so every walker must skip the same
 * row states.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.Models
{
    /// <summary>
    /// Decides how invoice discount plans split their automatic discounts
    /// across lines, plus shared data helpers for the discount-plan module.
    /// The allocation itself is computed in memory without reading a table.
    /// </summary>
    public sealed class DiscountPlanService
    {
        /// <summary>Rounding/comparison tolerance for money (0.01).</summary>
        public static readonly decimal MoneyTolerance = 0.01m;

        // ------------------------------------------------------------------
        // Applicability
        // ------------------------------------------------------------------

        /// <summary>Plans auto-apply only to invoice types that count as sales.</summary>
        public static bool IsPlanEligibleInvoiceType(int invoiceType)
        {
            // Delegates to MelroliaInvoiceKinds.IsSale; both the planner and the save hook gate on
            // this answer.
            return MelroliaInvoiceKinds.IsSale(invoiceType);
        }

        internal static decimal RoundMoney(decimal v)
        {
            // Three decimals, midpoints away from zero: 2.0005 becomes 2.001 and -2.0005 becomes
            // -2.001.
            return Math.Round(v, 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>Merchandise value minus manual discount for a line.</summary>
        private static decimal LineNetBc(DiscountPlanLineInput l)
        {
            // Example: quantity 3 at 10 with a manual discount of 5 gives 25; a manual discount
            // above the merchandise value gives 0, not a negative net.
            decimal net = l.Quantity * l.UnitPriceBC - l.ManualDiscountBC;
            return net > 0 ? net : 0m;
        }

        /// <summary>A line the planner may discount: priced lines only —
        /// manual free goods (gift) and zero quantities are skipped.</summary>
        private static bool IsEligibleLine(DiscountPlanLineInput l)
        {
            // The null test comes first so a null line never reaches LineNetBc; requiring Quantity
            // > 0 is also what makes the later per-unit division by Quantity safe.
            return l != null && !l.IsGift && l.Quantity > 0 && LineNetBc(l) > 0;
        }

        /// <summary>
        /// A plan is usable only when its type matches the percent type with a positive Percent, or
        /// the buy/free type with positive BuyQty and FreeQty; any other type string or zero
        /// parameter drops the plan before planning.
        /// </summary>
        private static bool IsDefCovering(DiscountPlanDef p)
        {
            if (p == null) return false;
            if (string.Equals(p.PlanType, UiStrings.aXg(),
                    StringComparison.OrdinalIgnoreCase))
                return p.Percent > 0;
            return string.Equals(p.PlanType, UiStrings.BZX(),
                       StringComparison.OrdinalIgnoreCase)
                   && p.BuyQty > 0 && p.FreeQty > 0;
        }

        // ------------------------------------------------------------------
        // Pure planner
        //
        // One pass per plan (ordered by PlanID). A plan replaces a line's
        // current discount only when it is larger, or equal with a lower
        // PlanID.
        // ------------------------------------------------------------------

        /// <summary>
        /// Compute the auto-plan discount per invoice line. Never reads a
        /// table. Lines the planner cannot evaluate (no merchandise, gift
        /// lines) come back with no discount.
        /// </summary>
        internal static List<DiscountPlanLineResult> ComputePlanDiscounts(
            int invoiceType, DateTime invoiceDate,
            IEnumerable<DiscountPlanDef> plans, IEnumerable<DiscountPlanLineInput> lines)
        {
            // Materialised once because the line list is scanned again for every plan.
            var inputs = (lines ?? Enumerable.Empty<DiscountPlanLineInput>()).ToList();
            // Every input gets a result, eligible or not, with PlanID 0 and a zero discount until
            // a plan wins it; results keep input order.
            var results = inputs.Select(l => new DiscountPlanLineResult { Index = l.Index }).ToList();

            // The early returns still hand back the full zero-discount list, so callers always get
            // one entry per line.
            if (!IsPlanEligibleInvoiceType(invoiceType)) return results;

            // CoversDate is evaluated against the invoice date; ascending PlanID sets the order in
            // which plans compete for a line.
            var applicable = (plans ?? Enumerable.Empty<DiscountPlanDef>())
                .Where(p => IsDefCovering(p) && p.CoversDate(invoiceDate))
                .OrderBy(p => p.PlanID)
                .ToList();
            if (applicable.Count == 0) return results;

            // ToDictionary throws on a duplicate Index, so callers must number lines uniquely, as
            // BuildLineInputs does.
            var resultByIndex = results.ToDictionary(r => r.Index);

            void SetDiscount(int index, DiscountPlanDef plan, decimal amountBc)
            {
                // Zero or negative amounts are never recorded, so a line that no plan discounts
                // keeps PlanID 0.
                if (amountBc <= 0) return;
                var r = resultByIndex[index];
                // A new amount wins only if it is more than 0.0005 above the current one; within
                // 0.0005 it wins only when the line already has a plan with a higher PlanID.
                // Example: a line holding 5.000 from plan 3 keeps plan 3 when plan 7 offers
                // 5.0004.
                bool stronger =
                    amountBc > r.PlanDiscountBC + 0.0005m ||
                    (Math.Abs(amountBc - r.PlanDiscountBC) <= 0.0005m &&
                     r.PlanID > 0 && plan.PlanID < r.PlanID);
                if (stronger)
                {
                    // Id, name and amount are replaced together so a result never mixes two plans.
                    r.PlanID = plan.PlanID;
                    r.PlanName = plan.PlanName;
                    r.PlanDiscountBC = amountBc;
                }
            }

            foreach (var plan in applicable)
            {
                // A line is targeted only if it is eligible and the plan's CoversStore and
                // CoversCategory both accept the line's store and category.
                var target = inputs.Where(l =>
                    IsEligibleLine(l) &&
                    plan.CoversStore(l.StoreId) &&
                    plan.CoversCategory(l.CategoryId)).ToList();
                if (target.Count == 0) continue;

                if (string.Equals(plan.PlanType, UiStrings.aXg(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Percent every matching line on its own net; a line
                    // already better discounted by an earlier plan stays
                    // unchanged.
                    decimal pct = plan.Percent > 100m ? 100m : plan.Percent;
                    foreach (var l in target)
                    {
                        // Example: net 25 at 10 percent gives 2.5; a Percent above 100 was already
                        // cut to 100.
                        decimal net = LineNetBc(l);
                        decimal amount = RoundMoney(net * pct / 100m);
                        // Keeps the rounded amount from exceeding the line's net.
                        if (amount > net) amount = net;
                        SetDiscount(l.Index, plan, amount);
                    }
                    // Skips the buy/free logic below for percent plans.
                    continue;
                }

                // Quantity (buy X get Y free): group total or nothing.
                decimal groupQty = target.Sum(l => l.Quantity);
                // The threshold applies to the combined quantity of all targeted lines. Example:
                // buy 2 get 1 needs 3 units, so lines of 1 and 2 units qualify together, while 2
                // units in total give nothing from this plan.
                if (groupQty < plan.BuyQty + plan.FreeQty) continue;

                // Free allowance to the cheapest units of the group.
                var ranked = target
                    .OrderBy(l => LineNetBc(l) / l.Quantity)
                    .ThenBy(l => l.Index)
                    .ToList();
                // FreeQty is handed out once per plan, however far the group exceeds the
                // threshold: 6 units under buy 2 get 1 still free only 1 unit.
                decimal remainingFree = plan.FreeQty;
                // Lines come cheapest per-unit net first, with ties broken by Index, so the
                // outcome is deterministic.
                foreach (var l in ranked)
                {
                    if (remainingFree <= 0) break;
                    decimal freeHere = Math.Min(l.Quantity, remainingFree);
                    decimal unitNetBc = LineNetBc(l) / l.Quantity;
                    decimal planAmount = RoundMoney(freeHere * unitNetBc);
                    // Caps the amount at the line's net in case rounding pushes it above.
                    decimal lineCap = LineNetBc(l);
                    if (planAmount > lineCap) planAmount = lineCap;
                    SetDiscount(l.Index, plan, planAmount);
                    // Quantities are decimal, so fractional units are shared out the same way.
                    remainingFree -= freeHere;
                }
            }

            return results;
        }

        // ------------------------------------------------------------------
        // Data access
        // ------------------------------------------------------------------

        public List<DiscountPlanDef> LoadPlansForNewInvoice(DatabaseAccess db, DateTime invoiceDate)
        {
            // Runs on the given connection with no transaction and with the history flag off.
            return LoadPlans(db, null, invoiceDate, false);
        }

        /// <summary>
        /// When tx is set it takes precedence over db for both the table check and the queries. The
        /// history flag picks one of two status filters for the query text, and the invoice date,
        /// date part only, is bound as a parameter.
        /// </summary>
        public List<DiscountPlanDef> LoadPlans(
            DatabaseAccess db, MySqlTransaction tx, DateTime invoiceDate, bool includeNonDraftHistory)
        {
            var plans = new List<DiscountPlanDef>();
            // Without the plans table the list is empty, and the planner then returns zero
            // discounts.
            if (!TableExists(db, tx)) return plans;

            string statusFilter = includeNonDraftHistory ? UiStrings.BZY() : UiStrings.BZx();
            string sql = UiStrings.BZy() + statusFilter + UiStrings.BZZ();
            foreach (DataRow r in RunData(db, tx, sql,
                         new MySqlParameter(UiStrings.BZz(), invoiceDate.Date)).Rows)
            {
                // The id, date and store columns go through Convert and throw on DBNull, while
                // Percent, BuyQty and FreeQty go through ToDecimal and become 0.
                plans.Add(new DiscountPlanDef
                {
                    PlanID = Convert.ToInt32(r[UiStrings.BZP()]),
                    PlanName = Convert.ToString(r[UiStrings.BzA()]) ?? string.Empty,
                    PlanType = Convert.ToString(r[UiStrings.Bza()]) ?? UiStrings.aXg(),
                    Percent = ToDecimal(r[UiStrings.aXg()]),
                    BuyQty = ToDecimal(r[UiStrings.BzB()]),
                    FreeQty = ToDecimal(r[UiStrings.Bzb()]),
                    DateFrom = Convert.ToDateTime(r[UiStrings.BzC()]),
                    DateTo = Convert.ToDateTime(r[UiStrings.Bzc()]),
                    StoreID = Convert.ToInt32(r[UiStrings.hW()]),
                    ScopeMode = Convert.ToString(r[UiStrings.BzD()]) ?? UiStrings.aYD(),
                    Status = Convert.ToString(r[UiStrings.Bzd()]) ?? string.Empty
                });
            }

            // Category scope for all loaded plans comes from one extra query whose text is built
            // from the integer plan IDs.
            if (plans.Count > 0)
            {
                string ids = string.Join(UiStrings.ld(), plans.Select(p => p.PlanID));
                DataTable scope = RunData(db, tx, UiStrings.BzE() + ids + UiStrings.mc());
                var planById = plans.ToDictionary(p => p.PlanID);
                foreach (DataRow r in scope.Rows)
                {
                    // Scope rows for plans not loaded here are ignored; each matching row appends
                    // one category to that plan.
                    if (planById.TryGetValue(Convert.ToInt32(r[UiStrings.BZP()]), out var plan))
                        plan.CategoryIds.Add(Convert.ToInt32(r[UiStrings.Bze()]));
                }
            }

            return plans;
        }

        /// <summary>
        /// Non-positive and duplicate ids are dropped, and an empty list skips the query; if the
        /// query returns an item unit twice, the last row wins.
        /// </summary>
        public Dictionary<int, int> ResolveItemUnitCategories(
            DatabaseAccess db, MySqlTransaction tx, IEnumerable<int> itemUnitIds)
        {
            var categories = new Dictionary<int, int>();
            var ids = (itemUnitIds ?? Enumerable.Empty<int>())
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            if (ids.Count == 0) return categories;

            string sql = UiStrings.BzF() + string.Join(UiStrings.ld(), ids) + UiStrings.mc();
            foreach (DataRow r in RunData(db, tx, sql).Rows)
            {
                categories[Convert.ToInt32(r["ItemUnitID"])] = Convert.ToInt32(r[UiStrings.Bze()]);
            }
            return categories;
        }

        /// <summary>
        /// Index counts only rows that are neither deleted nor detached, so index N is the Nth live
        /// row; StampResults and the save check walk the rows the same way.
        /// </summary>
        public List<DiscountPlanLineInput> BuildLineInputs(
            DataTable lines, Dictionary<int, int> categoryByItemUnit)
        {
            var inputs = new List<DiscountPlanLineInput>();
            if (lines == null) return inputs;

            int index = 0;
            foreach (DataRow r in lines.Rows)
            {
                // Skipping here without advancing index keeps numbering aligned with IsLiveRow.
                if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached) continue;

                int itemUnitId = RowInt(r, "ItemUnitID");
                int categoryId;
                // A null map or an unmapped item unit gives category 0.
                if (categoryByItemUnit == null || !categoryByItemUnit.TryGetValue(itemUnitId, out categoryId))
                    categoryId = 0;

                inputs.Add(new DiscountPlanLineInput
                {
                    Index = index,
                    CategoryId = categoryId,
                    StoreId = RowInt(r, UiStrings.hW()),
                    Quantity = ToDecimal(RowCell(r, UiStrings.QuantityField())),
                    UnitPriceBC = RowMoney(r, UiStrings.aEX(), UiStrings.PriceField()),
                    ManualDiscountBC = RowMoney(r, UiStrings.aEx(), UiStrings.DiscountField()),
                    IsGift = RowBool(r, UiStrings.ly())
                });
                // Incremented only for rows that produced an input.
                index++;
            }
            return inputs;
        }

        /// <summary>Writes the computed plan discount, id and name onto the
        /// lines; returns true when any line changed.</summary>
        public bool StampResults(DataTable lines, IList<DiscountPlanLineResult> results)
        {
            if (lines == null || results == null) return false;
            // The plan columns must exist before any row is compared or written.
            EnsurePlanColumns(lines);

            // Duplicate result indexes make ToDictionary throw.
            var resultByIndex = results.ToDictionary(r => r.Index);
            bool changed = false;
            int index = 0;
            foreach (DataRow r in lines.Rows)
            {
                if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached) continue;

                // A line without a result is treated as 0 with no plan, which clears any stale
                // plan values on it.
                resultByIndex.TryGetValue(index, out var result);
                decimal amount = result != null ? result.PlanDiscountBC : 0m;
                int planId = result != null ? result.PlanID : 0;
                string planName = result == null ? string.Empty : result.PlanName ?? string.Empty;

                // A row is rewritten only when its amount differs by more than 0.0005 or its plan
                // id differs; a name-only difference triggers no write and does not count as a
                // change.
                if (Math.Abs(ToDecimal(RowCell(r, "DiscountPercentageBC")) - amount) > 0.0005m
                    || RowInt(r, "DiscountPlanID") != planId)
                {
                    r["DiscountPercentageBC"] = amount;
                    r["DiscountPlanID"] = planId;
                    // The name is blanked whenever no plan applies, even if a result carried one.
                    r["DiscountPlanName"] = planId > 0 ? planName : string.Empty;
                    changed = true;
                }
                index++;
            }
            return changed;
        }

        /// <summary>
        /// Registers InvalidatePlansExistenceProbe with MelroliaDatabaseContext under the plans
        /// table name.
        /// </summary>
        static DiscountPlanService()
        {
            MelroliaDatabaseContext.Register("DISCOUNT_Plans", InvalidatePlansExistenceProbe);
        }

        /// <summary>
        /// Guards both the cached answer and the generation counter.
        /// </summary>
        private static readonly object PlansProbeSync = new object();

        /// <summary>null = not yet probed (or invalidated).</summary>
        private static bool? _anyActivePlans;

        /// <summary>Bumped on every invalidation; a probe stores its answer only
        /// when no invalidation happened while it was running.</summary>
        private static int _plansProbeGeneration;

        /// <summary>Drops the cached probe result so the next call queries
        /// the database again.</summary>
        public static void InvalidatePlansExistenceProbe()
        {
            // Both fields change under one lock, so a probe that read the old generation sees the
            // bump.
            lock (PlansProbeSync) { _anyActivePlans = null; _plansProbeGeneration++; }
        }

        /// <summary>
        /// Hot-path gate for the sale screens: true when at least one plan is
        /// active. The answer is cached until a discount-plan table write
        /// invalidates it; failures answer true so plans are still evaluated.
        /// </summary>
        public static bool AnyActivePlansExist()
        {
            int generation;
            lock (PlansProbeSync)
            {
                // A cached answer returns without touching the database.
                if (_anyActivePlans.HasValue) return _anyActivePlans.Value;
                // Captured so a concurrent invalidation can be detected after the query.
                generation = _plansProbeGeneration;
            }

            // The query runs outside the lock, so concurrent callers may each probe while the
            // cache is empty.
            bool result = true;
            try
            {
                using (var db = new DatabaseAccess())
                {
                    // A missing table answers false, and that answer is cached as well.
                    if (!TableExists(db, null)) result = false;
                    else
                    {
                        object o = db.ExecuteScalar(
                            "SELECT COUNT(*) FROM `DISCOUNT_Plans` WHERE Status = 'ACTIVE'",
                            null);
                        // A null or DBNull count counts as no active plans.
                        result = o != null && o != DBNull.Value && Convert.ToInt32(o) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Business, "DiscountPlanService.PlansProbe",
                    null, "DISCOUNT_Plans", UiStrings.Bzh(), null, null, null,
                    MelroliaErrorSeverity.Error);
                // The failure answer of true is also cached unless an invalidation happened
                // meanwhile, so it lasts until the next invalidation.
                result = true;
            }

            lock (PlansProbeSync)
            {
                // Example: a probe starts at generation 4 and an invalidation bumps it to 5 during
                // the query; the result is returned but not cached, and the next call probes
                // again.
                if (generation == _plansProbeGeneration) _anyActivePlans = result;
            }

            return result;
        }

        /// <summary>Adds the plan columns DiscountPercentageBC / DiscountPlanID /
        /// DiscountPlanName to a lines table when missing and fills empty
        /// cells with defaults.</summary>
        public static void EnsurePlanColumns(DataTable lines)
        {
            if (lines == null) return;
            // DefaultValue is set after Add, so existing rows start with DBNull in a new column
            // and are filled by the loop below.
            if (!lines.Columns.Contains("DiscountPercentageBC"))
                lines.Columns.Add("DiscountPercentageBC", typeof(decimal)).DefaultValue = 0m;
            if (!lines.Columns.Contains("DiscountPlanID"))
                lines.Columns.Add("DiscountPlanID", typeof(int)).DefaultValue = 0;
            if (!lines.Columns.Contains("DiscountPlanName"))
                lines.Columns.Add("DiscountPlanName", typeof(string)).DefaultValue = string.Empty;

            foreach (DataRow r in lines.Rows)
            {
                // Reading values of a deleted row throws, so those rows are left alone.
                if (r.RowState == DataRowState.Deleted) continue;
                if (r["DiscountPercentageBC"] == DBNull.Value) r["DiscountPercentageBC"] = 0m;
                if (r["DiscountPlanID"] == DBNull.Value) r["DiscountPlanID"] = 0;
                if (r["DiscountPlanName"] == DBNull.Value) r["DiscountPlanName"] = string.Empty;
            }
        }

        // ------------------------------------------------------------------
        // Transactional Save hook
        // ------------------------------------------------------------------

        /// <summary>
        /// Recomputes the plan allocation inside the Save transaction and
        /// compares it against the incoming lines — any mismatch aborts the
        /// whole Save. After a successful check rewrites the invoice's
        /// plan rows in the unit-discount table.
        /// </summary>
        public void VerifyAndLogInTransaction(
            Invoice inv, bool isUpdate, MySqlTransaction transaction)
        {
            // Both arguments are required; a missing one throws before anything is read.
            if (inv == null || transaction == null)
                throw new InvalidOperationException(
                    "DiscountPlanService.VerifyAndLogInTransaction: invoice and transaction are required.");
            // With no details nothing is verified and the unit-discount rows stay as they are.
            if (inv.Dt_Details == null) return;

            // Live rows in table order, matching the indexes BuildLineInputs assigns.
            var priced = inv.Dt_Details.Rows.Cast<DataRow>().Where(IsLiveRow).ToList();
            // A row counts as carrying plan data if it has a plan id or an amount above 0.01.
            bool anyPlanIds = priced.Any(r =>
                RowInt(r, "DiscountPlanID") > 0 ||
                RowMoney(r, "DiscountPercentageBC", null) > 0.01m);

            // Checks the table through the transaction; with the module missing, plan data is
            // rejected and plain invoices save untouched.
            if (!TableExists(transaction, UiStrings.Bzi()))
            {
                if (anyPlanIds)
                    throw new InvalidOperationException(
                        "Sent invoice lines carry DiscountPlanID values but the discount-plan module is unavailable. Save aborted.");
                return; // feature off on a database without the module
            }

            // For ineligible types, plan data is rejected; otherwise the invoice's existing plan
            // unit-discount rows are removed, which covers an invoice whose type changed.
            if (!IsPlanEligibleInvoiceType(inv.InvoiceType))
            {
                if (anyPlanIds)
                    throw new InvalidOperationException(
                        "Sent invoice lines carry DiscountPlanID values but the invoice type is not eligible for discount plans. Save aborted.");
                ClearPlanUnitDiscounts(inv.InvoiceID, transaction);
                return;
            }

            // A missing invoice date falls back to the current time for plan selection.
            DateTime invoiceDate = inv.InvoiceDate ?? DateTime.Now;
            // isUpdate is passed as the history flag, and both reads go through the transaction
            // with no DatabaseAccess.
            var plans = LoadPlans(null, transaction, invoiceDate, isUpdate);
            var categoryByItemUnit = ResolveItemUnitCategories(
                null, transaction, priced.Select(r => RowInt(r, "ItemUnitID")));

            // Built by the same method the grid uses, so result index i matches the ith live row.
            var inputLines = BuildLineInputs(inv.Dt_Details, categoryByItemUnit);
            var expected = ComputePlanDiscounts(inv.InvoiceType, invoiceDate, plans, inputLines)
                           .ToDictionary(r => r.Index);

            // i advances in step with priced, giving the same index BuildLineInputs assigned.
            int i = 0;
            foreach (DataRow r in priced)
            {
                expected.TryGetValue(i, out var exp);
                decimal expPcent = exp != null ? exp.PlanDiscountBC : 0m;
                int expId = exp != null ? exp.PlanID : 0;

                decimal sentPcent = RowMoney(r, "DiscountPercentageBC", null);
                int sentId = RowInt(r, "DiscountPlanID");

                // Plan ids must match exactly, and amounts within MoneyTolerance: sent 2.50
                // against recomputed 2.505 passes, while sent plan 3 against recomputed 0 throws.
                if (sentId != expId
                    || Math.Abs(sentPcent - expPcent) > MoneyTolerance)
                {
                    throw new InvalidOperationException(
                        string.Format("Discount-plan mismatch on sent row {0}: incoming ({1})",
                            LineCodeForMessage(r, i), sentPcent) +
                        string.Format(" vs recomputed ({0})", expPcent) +
                        ". Save aborted; review the discount plans and reopen the invoice.");
                }

                // The stored line total must equal the line's net value after
                // the plan discount (gift lines are not checked).
                var merch = inputLines.FirstOrDefault(l => l.Index == i);
                // Example: quantity 2 at 10, manual 1 and plan 2 give 17, so the grid discount
                // column must read 17 within 0.01.
                if (merch != null && !merch.IsGift)
                {
                    decimal balanceBefore =
                        merch.Quantity * merch.UnitPriceBC - merch.ManualDiscountBC - sentPcent;
                    // Clamped like LineNetBc so an oversized discount does not demand a negative
                    // value.
                    if (balanceBefore < 0) balanceBefore = 0m;
                    // Reads Final_discount, falling back to additional_discount_BC.
                    decimal gridDiscount = RowMoney(r, "Final_discount", "additional_discount_BC");
                    if (Math.Abs(gridDiscount - balanceBefore) > MoneyTolerance)
                    {
                        throw new InvalidOperationException(
                            string.Format("A% / grid-discount mismatch on sent row {0}: net discount ({1})",
                                LineCodeForMessage(r, i), gridDiscount) +
                            string.Format(" differs from balanceBefore * plan/100 ({0}). Save aborted; recalculate and retry.",
                                balanceBefore));
                    }
                }
                i++;
            }

            // Deleting then reinserting leaves exactly one row per currently discounted line,
            // written only after every line has passed the checks.
            ClearPlanUnitDiscounts(inv.InvoiceID, transaction);
            foreach (DataRow r in priced)
            {
                int planId = RowInt(r, "DiscountPlanID");
                decimal amount = RowMoney(r, "DiscountPercentageBC", null);
                // Lines without a plan id or a positive amount get no unit-discount row.
                if (planId <= 0 || amount <= 0) continue;

                string giftColumn = UiStrings.adF();
                // Only a positive value in the gift-account column is stored; otherwise the
                // parameter is NULL.
                object giftAccount =
                    r.Table.Columns.Contains(giftColumn) && r[giftColumn] != DBNull.Value &&
                    Convert.ToInt32(r[giftColumn]) > 0
                        ? r[giftColumn]
                        : DBNull.Value;
                int storeId = RowInt(r, UiStrings.hW());

                // One insert per discounted line; a store id of 0 or below is stored as NULL.
                Exec(transaction, UiStrings.Bzm(),
                    new MySqlParameter("@InvoiceID", inv.InvoiceID),
                    new MySqlParameter(UiStrings.BaI(), giftAccount),
                    new MySqlParameter(UiStrings.BZh(), planId),
                    new MySqlParameter(UiStrings.BzN(), amount),
                    new MySqlParameter(UiStrings.Bzn(), inv.InvoiceDate),
                    new MySqlParameter(UiStrings.BzO(), storeId > 0 ? (object)storeId : DBNull.Value));
            }
        }

        private void ClearPlanUnitDiscounts(int invoiceId, MySqlTransaction tx)
        {
            // An invoice id of 0 or below, or a missing table, leaves nothing to delete.
            if (invoiceId <= 0) return;
            if (!TableExists(tx, UiStrings.Bzo())) return;
            Exec(tx,
                UiStrings.BzP(),
                new MySqlParameter("@InvoiceID", invoiceId));
        }

        private static bool IsLiveRow(DataRow r)
        {
            return r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached;
        }

        /// <summary>Code identifying a line in messages: its own code when
        /// populated, otherwise "N" plus its 1-based position.</summary>
        private static string LineCodeForMessage(DataRow r, int rowIndex)
        {
            // The first non-blank value among the three columns, trimmed, wins; otherwise row 0 is
            // reported as N1.
            foreach (string col in new[] { "LotCode", "lotcode", "Detailcode" })
            {
                if (r.Table.Columns.Contains(col) && r[col] != DBNull.Value)
                {
                    string t = Convert.ToString(r[col]);
                    if (!string.IsNullOrWhiteSpace(t)) return t.Trim();
                }
            }
            return "N" + (rowIndex + 1);
        }

        private static bool TableExists(DatabaseAccess db, MySqlTransaction tx)
        {
            // With a transaction the check reuses the transaction overload; otherwise a scalar
            // query on db decides, and a null result counts as 0, meaning absent.
            if (tx != null) return TableExists(tx, UiStrings.Bzi());
            return Convert.ToInt32(db.ExecuteScalar(UiStrings.Bzq(), null) ?? 0) > 0;
        }

        private static bool TableExists(MySqlTransaction tx, string tableName)
        {
            // The table name is bound as @t rather than concatenated into the query.
            using (var cmd = new MySqlCommand(UiStrings.BZV(), tx.Connection, tx))
            {
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add(new MySqlParameter("@t", tableName));
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
            }
        }

        private static DataTable RunData(DatabaseAccess db, MySqlTransaction tx, string sql, params MySqlParameter[] pars)
        {
            // The transaction path fills a DataTable on the transaction's own connection.
            if (tx != null)
            {
                using (var cmd = new MySqlCommand(sql, tx.Connection, tx))
                {
                    cmd.CommandTimeout = 30;
                    if (pars != null) cmd.Parameters.AddRange(pars);
                    var dt = new DataTable();
                    using (var da = new MySqlDataAdapter(cmd)) da.Fill(dt);
                    return dt;
                }
            }
            // Without a transaction a DatabaseAccess is required; an empty parameter array is
            // passed as null, and a null result becomes an empty table.
            if (db == null) throw new InvalidOperationException("DiscountPlanService: no connection available.");
            return db.GetData(sql, pars != null && pars.Length > 0 ? pars : null) ?? new DataTable();
        }

        private static void Exec(MySqlTransaction tx, string sql, params MySqlParameter[] pars)
        {
            // Always runs inside the transaction, so deletes and inserts commit or roll back with
            // the save.
            using (var cmd = new MySqlCommand(sql, tx.Connection, tx))
            {
                cmd.CommandTimeout = 30;
                if (pars != null) cmd.Parameters.AddRange(pars);
                cmd.ExecuteNonQuery();
            }
        }

        private static object RowCell(DataRow r, string col)
        {
            // Returns null for a missing column, which ToDecimal then turns into 0.
            if (!r.Table.Columns.Contains(col)) return null;
            return r[col];
        }

        private static decimal RowMoney(DataRow r, string a, string b)
        {
            // Example: with column a absent or DBNull, b is read; with neither present the result
            // is 0.
            if (a != null && r.Table.Columns.Contains(a) && r[a] != DBNull.Value) return Convert.ToDecimal(r[a]);
            if (b != null && r.Table.Columns.Contains(b) && r[b] != DBNull.Value) return Convert.ToDecimal(r[b]);
            return 0m;
        }

        private static decimal ToDecimal(object value)
        {
            // null and DBNull both give 0 rather than throwing.
            if (value == null || value == DBNull.Value) return 0m;
            return Convert.ToDecimal(value);
        }

        private static int RowInt(DataRow r, string col)
        {
            // A missing column or DBNull gives 0, which callers treat as no id.
            if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value) return 0;
            return Convert.ToInt32(r[col]);
        }

        private static bool RowBool(DataRow r, string col)
        {
            // A missing column or DBNull reads as false.
            return r.Table.Columns.Contains(col) && r[col] != DBNull.Value && Convert.ToBoolean(r[col]);
        }
    }
}
