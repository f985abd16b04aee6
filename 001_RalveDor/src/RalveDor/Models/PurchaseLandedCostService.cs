/*
 * Spreads a later charge on a purchase invoice over the invoice's stock rows, raises the unit cost
 * of the cost layers those rows created, sends the share that belongs to already-issued quantity
 * to cost of sales, and posts a balancing journal entry; Undo reverses all of it. BuildPreview and
 * Post both call Validate, which reads the invoice header, its stock rows and the layer balances
 * through a query delegate and returns a LandedCostPlan. The preview runs Validate on a plain
 * connection. Post runs it inside one transaction with posting-only query fragments, then writes
 * layer updates, takeouts through TakeOut and ConsumedPieces, journal lines built by Lines, and
 * one record row per invoice row that Undo later reads back. Every public entry point first
 * checks, through TableExists or a cached schema probe, that the feature's storage is present, and
 * validation failures travel as exceptions marked by UserFacing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using AccountModels;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Models
{
    /// <summary>
    /// Post-purchase cost adjustment: a later charge on a purchase invoice is spread over its
    /// inventory rows, the cost layers the invoice created are uplifted, the part that belongs to
    /// goods already issued goes to cost of sales, and a balancing journal entry is posted.
    /// A posted adjustment can be cancelled again.
    /// </summary>
    public static class PurchaseLandedCostService
    {
        public const string SourceDocType = "DAQIQ_LANDED_COST";
        public const string AuditActionPosted = "PURCHASE_LANDED_COST_POSTED";
        public const string AuditActionCancelled = "PURCHASE_LANDED_COST_CANCELLED";
        public const string StatusActive = "معتمد";
        public const string StatusCancelled = "ملغى";

        /// <summary>
        /// Journal header type passed to PostFromLines for both the posting entry and the reversing
        /// entry.
        /// </summary>
        private const int RegHeadTypeAdjustment = 6;

        private const string MissingTableMessage =
            "قاعدة البيانات لا تحوي جدول التكاليف اللاحقة على فواتير الشراء بعد" +
            " - ترقِّ القاعدة بملف التحديث ثم أعد المحاولة.";

        /// <summary>Creates a validation exception the facade layer displays verbatim (see <see cref="DaqiqErrorHandling"/>).</summary>
        private static Exception UserFacing(string message)
        {
            // Callers throw the returned exception. The catch filters in BuildPreview, Post and
            // Undo recognise the mark and turn the message into a BlockReason or a failed result
            // instead of logging a fault.
            return DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(message));
        }

        private static bool TableExists(DatabaseAccess db)
        {
            // Runs a parameterless scalar query and treats any count above zero as present; a null
            // or DBNull result counts as absent.
            object raw = db.ExecuteScalar(UiStrings.Bzu(), null);
            return raw != null && raw != DBNull.Value && Convert.ToInt32(raw) > 0;
        }

        /// <summary>
        /// Preview for an existing invoice: the per-unit-row split of the charge. No database change.
        /// </summary>
        public static LandedCostPreview BuildPreview(int invoiceId, decimal charge, LandedCostBasis basis)
        {
            // Charge is set before any check, so the caller still sees the amount when the preview
            // comes back blocked.
            LandedCostPreview preview = new LandedCostPreview { Charge = charge };
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // Without the table the preview returns a blocked result instead of throwing.
                    if (!TableExists(db))
                    {
                        preview.BlockReason = UiStrings.BzV();
                        return preview;
                    }
                    // Policy is read here outside any transaction; Post reads it again inside its
                    // own transaction, so the two can differ.
                    DaqiqCostPolicyCode policy = CostPolicyService.GetEffectivePolicy();
                    // Adapts db.GetData to the query delegate Validate expects; forPosting false
                    // leaves out the posting-only query fragments.
                    LandedCostPlan v = Validate((sql, pars) => { DataTable t = new DataTable(); db.GetData(sql, pars, t); return t; },
                        invoiceId, charge, basis, policy, false);
                    preview.InvoiceCode = v.InvoiceCode;
                    preview.BlockReason = v.BlockReason;
                    // Lines are copied only when nothing blocked, so a blocked preview carries a
                    // code and a reason but no rows.
                    if (v.BlockReason == null)
                    {
                        preview.Lines.AddRange(v.Rows);
                    }
                }
            }
            catch (Exception ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                // Only marked validation exceptions become a reason; any other exception
                // propagates to the caller.
                preview.BlockReason = ex.Message;
            }
            return preview;
        }

        /// <summary>
        /// Working totals for one item-unit and store pair on the invoice: received quantity, its
        /// share of the charge, remaining quantity on the layers to uplift, the per-unit uplift,
        /// and how the share splits between inventory and cost of sales, with the account for each
        /// side.
        /// </summary>
        private sealed class LandedCostGroup
        {
            public int ItemUnitId;
            public int StoreId;
            public decimal ReceivedQty;
            public decimal Share;
            public decimal TargetRemaining;
            public decimal UnitDelta;
            public decimal InventoryPart;
            public decimal CogsPart;
            public int InventoryAcc;
            public int CogsAcc;
            public List<long> TargetLayerIds = new List<long>();
            public List<LandedCostLine> Rows = new List<LandedCostLine>();
        }

        /// <summary>
        /// Result of Validate: either a BlockReason with whatever header fields were read before
        /// the block, or the full set of rows and groups ready to post.
        /// </summary>
        private sealed class LandedCostPlan
        {
            public string BlockReason;
            public string InvoiceCode;
            public DateTime InvoiceDate;
            public int CenterId;
            public decimal Charge;
            public List<LandedCostGroup> Groups = new List<LandedCostGroup>();
            public List<LandedCostLine> Rows = new List<LandedCostLine>();
        }

        /// <summary>
        /// Shared by posting and preview: splits the charge over the invoice rows and works out,
        /// per (item, store) group, the layers to uplift and the inventory / cost-of-sales parts.
        /// </summary>
        private static LandedCostPlan Validate(Func<string, MySqlParameter[], DataTable> query, int invoiceId, decimal charge, LandedCostBasis basis, DaqiqCostPolicyCode policy, bool forPosting)
        {
            // Each failed check sets BlockReason and returns at once. The caller decides whether
            // that becomes a preview message or a thrown validation error.
            LandedCostPlan v = new LandedCostPlan { Charge = charge };
            if (invoiceId <= 0)
            {
                v.BlockReason = UiStrings.Bzv();
                return v;
            }
            if (charge <= 0)
            {
                v.BlockReason = UiStrings.BzW();
                return v;
            }

            // Header query bound to the invoice id; in posting mode an extra fragment goes in
            // before the closing text.
            DataTable hdr = query(UiStrings.Bzw() + (forPosting ? UiStrings.BzX() : UiStrings.axF()),
                new[] { new MySqlParameter(UiStrings.Bzx(), MySqlDbType.Int32) { Value = invoiceId } });
            if (hdr.Rows.Count == 0)
            {
                v.BlockReason = UiStrings.BzY();
                return v;
            }
            // The header supplies the invoice code, cost center and date. A null date falls back
            // to today, and Post uses this date as the earliest allowed adjustment date.
            v.InvoiceCode = Convert.ToString(hdr.Rows[0][UiStrings.mi()]);
            v.CenterId = Convert.ToInt32(hdr.Rows[0][UiStrings.adj()]);
            v.InvoiceDate = hdr.Rows[0][UiStrings.mr()] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(hdr.Rows[0][UiStrings.mr()]).Date;

            // A nonzero value in this header column blocks the adjustment.
            if (Convert.ToInt32(hdr.Rows[0][UiStrings.mO()]) != 0)
            {
                v.BlockReason = UiStrings.Bzy();
                return v;
            }

            // Loads the invoice's stock rows, filtered through the shared affects-stock clause,
            // with the same posting-only fragment as the header query.
            DataTable units = query(UiStrings.BzZ() + InventoryBalanceSql.AffectsStockClause(UiStrings.Bzz())
                + UiStrings.bAA() + (forPosting ? UiStrings.bAa() : string.Empty) + UiStrings.axF(),
                new[] { new MySqlParameter(UiStrings.Bzx(), MySqlDbType.Int32) { Value = invoiceId } });
            if (units.Rows.Count == 0)
            {
                v.BlockReason = UiStrings.bAB();
                return v;
            }
            // Each stock row becomes a LandedCostLine. A null current value reads as zero, which
            // under the value basis gives that row no share of the charge.
            foreach (DataRow u in units.Rows)
            {
                v.Rows.Add(new LandedCostLine
                {
                    TransId = Convert.ToInt64(u[UiStrings.bAb()]),
                    ItemUnitId = Convert.ToInt32(u[UiStrings.UnitIdField()]),
                    StoreId = Convert.ToInt32(u[UiStrings.hW()]),
                    Quantity = Convert.ToDecimal(u[UiStrings.QuantityField()]),
                    CurrentValue = u[UiStrings.bAC()] == DBNull.Value ? 0m : Convert.ToDecimal(u[UiStrings.bAC()]),
                    ItemDisplay = Convert.ToString(u[UiStrings.bAc()])
                });
            }

            // The basis total sums current values under LandedCostBasis.Value and quantities
            // otherwise. Zero or a negative total leaves nothing to prorate against, so the plan
            // is blocked.
            decimal basisTotal = v.Rows.Sum(r => basis == LandedCostBasis.Value ? r.CurrentValue : r.Quantity);
            if (basisTotal <= 0)
            {
                v.BlockReason = UiStrings.bAD();
                return v;
            }

            // Prorate the charge across the rows; the final row takes the rounding remainder so the
            // rows add up to the charge.
            decimal allocated = 0;
            // Example: charge 100 over quantities 1, 1 and 1 gives 33.3333333 to each of the first
            // two rows and 33.3333334 to the last.
            for (int i = 0; i < v.Rows.Count; i++)
            {
                LandedCostLine r = v.Rows[i];
                decimal b = basis == LandedCostBasis.Value ? r.CurrentValue : r.Quantity;
                r.Share = i == v.Rows.Count - 1 ? charge - allocated
                    : Math.Round(charge * b / basisTotal, 7, MidpointRounding.AwayFromZero);
                allocated += r.Share;
            }

            // Distinct unit ids are joined with a separator and spliced into the balance query
            // text, so one query returns balances for every item unit on the invoice.
            string unitIdList = string.Join(UiStrings.ld(), v.Rows.Select(r => r.ItemUnitId).Distinct());
            DataTable balances = query(UiStrings.bAd() + unitIdList + UiStrings.bAE() + (forPosting ? UiStrings.bAa() : string.Empty) + UiStrings.axF(),
                new[] { new MySqlParameter(UiStrings.Bzx(), MySqlDbType.Int32) { Value = invoiceId } });

            // One settings service and one behavior resolver are shared by all groups when
            // accounts are resolved.
            PostingAccountSettingsService acctService = new PostingAccountSettingsService();
            InvoiceItemBehaviorResolverService behaviorResolver = new InvoiceItemBehaviorResolverService();

            // Rows are grouped by item unit and store, the pair that layers and accounts are
            // resolved for; ReceivedQty and Share are the sums over the group's rows.
            foreach (IGrouping<ItemStoreKey<int, int>, LandedCostLine> g0 in v.Rows.GroupBy(r => new ItemStoreKey<int, int>(r.ItemUnitId, r.StoreId)))
            {
                LandedCostGroup g = new LandedCostGroup
                {
                    ItemUnitId = g0.Key.ItemUnitId,
                    StoreId = g0.Key.StoreId,
                    ReceivedQty = g0.Sum(r => r.Quantity),
                    Share = g0.Sum(r => r.Share),
                    Rows = g0.ToList()
                };

                // Balance rows for this pair only, filtered in memory from the single query above.
                List<DataRow> sourceSlices = balances.Rows.Cast<DataRow>()
                    .Where(b => Convert.ToInt32(b[UiStrings.UnitIdField()]) == g.ItemUnitId && Convert.ToInt32(b[UiStrings.hW()]) == g.StoreId)
                    .ToList();

                decimal coveredQty;
                // Under the DAQIQ policy only balance rows whose source columns match the auF type
                // and this invoice id qualify, and having none blocks the plan with the item
                // named. Under any other policy every balance row of the pair with quantity
                // remaining is a target.
                if (policy == DaqiqCostPolicyCode.DAQIQ)
                {
                    List<DataRow> imputed = sourceSlices.Where(b => Convert.ToString(b[UiStrings.CRs()]) == UiStrings.auF() && Convert.ToInt32(b[UiStrings.CRT()]) == invoiceId).ToList();
                    if (imputed.Count == 0)
                    {
                        v.BlockReason = UiStrings.bAe() + g.Rows[0].ItemDisplay + UiStrings.bAF();
                        return v;
                    }
                    // Only rows with remaining quantity above zero are uplifted; a fully consumed
                    // layer adds nothing to TargetRemaining.
                    foreach (DataRow m in imputed.Where(b => Convert.ToDecimal(b[UiStrings.bAG()]) > 0))
                    {
                        g.TargetLayerIds.Add(Convert.ToInt64(m[UiStrings.bAf()]));
                        g.TargetRemaining += Convert.ToDecimal(m[UiStrings.bAG()]);
                    }
                    // Covered quantity is capped at the received quantity, so remaining stock
                    // beyond what the invoice brought in never draws more than the group's share
                    // into inventory.
                    coveredQty = Math.Min(g.TargetRemaining, g.ReceivedQty);
                }
                else
                {
                    foreach (DataRow s in sourceSlices.Where(b => Convert.ToDecimal(b[UiStrings.bAG()]) > 0))
                    {
                        g.TargetLayerIds.Add(Convert.ToInt64(s[UiStrings.bAf()]));
                        g.TargetRemaining += Convert.ToDecimal(s[UiStrings.bAG()]);
                    }
                    coveredQty = Math.Min(g.TargetRemaining, g.ReceivedQty);
                }

                // The inventory part is the share scaled by covered over received quantity.
                // Example: share 100, received 10, remaining 4 gives an inventory part of 40, a
                // unit delta of 10, InventoryPart 40 and CogsPart 60.
                decimal inventoryPart = g.ReceivedQty > 0 ? Math.Round(g.Share * coveredQty / g.ReceivedQty, 7, MidpointRounding.AwayFromZero) : 0;
                // The delta is rounded to 7 places and InventoryPart is recomputed from it, so the
                // amount booked to inventory equals what the layer updates add; any rounding
                // difference falls into CogsPart, which keeps Share equal to InventoryPart plus
                // CogsPart.
                g.UnitDelta = g.TargetRemaining > 0 ? Math.Round(inventoryPart / g.TargetRemaining, 7, MidpointRounding.AwayFromZero) : 0;
                g.InventoryPart = Math.Round(g.UnitDelta * g.TargetRemaining, 7, MidpointRounding.AwayFromZero);
                g.CogsPart = g.Share - g.InventoryPart;

                (int inventoryAcc, int cogsAcc) = CostLayerRebuildService.ResolveItemAccounts(acctService, behaviorResolver, g.ItemUnitId);
                // Accounts come from the same resolver the cost-layer rebuild uses; Post refuses a
                // credit account equal to either of them.
                g.InventoryAcc = inventoryAcc;
                g.CogsAcc = cogsAcc;

                // The group's parts are spread over its rows in proportion to each row's share,
                // and the last row takes what remains so the row parts add back to the group
                // totals.
                decimal invRunning = g.InventoryPart, cogRunning = g.CogsPart;
                for (int i = 0; i < g.Rows.Count; i++)
                {
                    LandedCostLine l = g.Rows[i];
                    if (i == g.Rows.Count - 1) { l.InventoryPart = invRunning; l.CogsPart = cogRunning; }
                    else
                    {
                        // A zero group share gives every row but the last a zero inventory part;
                        // each row's cost-of-sales part is its share minus its inventory part.
                        l.InventoryPart = g.Share != 0 ? Math.Round(g.InventoryPart * l.Share / g.Share, 7, MidpointRounding.AwayFromZero) : 0;
                        l.CogsPart = l.Share - l.InventoryPart;
                        invRunning -= l.InventoryPart; cogRunning -= l.CogsPart;
                    }
                }
                v.Groups.Add(g);
            }
            return v;
        }

        /// <summary>
        /// Posts the adjustment for <paramref name="invoiceId"/>.
        /// </summary>
        public static CostLayerOperationResult Post(int invoiceId, decimal charge, LandedCostBasis basis, DateTime date, int creditAccountId, string notes, int userId)
        {
            // The charge is rounded to 7 places first, the same precision the allocation uses, so
            // the recorded shares add up to exactly this figure.
            charge = Math.Round(charge, 7, MidpointRounding.AwayFromZero);
            if (charge <= 0)
            {
                return CostLayerOperationResult.Fail(UiStrings.BzW());
            }
            // A credit account is required; the journal needs it as the balancing side.
            if (creditAccountId <= 0)
            {
                return CostLayerOperationResult.Fail(UiStrings.bAg());
            }

            int regHeadId = 0;
            string regCode = string.Empty;
            string postNote = string.Empty;
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    if (!TableExists(db))
                    {
                        return CostLayerOperationResult.Fail(UiStrings.BzV());
                    }
                    // The fiscal year is resolved outside the transaction from the adjustment date
                    // and reused for the journal and the audit entry.
                    int fyId = new FiscalYear().EnsureOpenYearForDate(date.Date);
                // All layer, takeout, journal and record writes below happen inside this one
                // callback; a throw anywhere leaves the callback and the catch blocks turn it into
                // a failed result.
                db.InTransaction((con, tx) =>
                    {
                        // Posting is refused while the costing engine is off.
                        if (!ItemCostingEngine.IsEnabled(tx))
                        {
                            throw UserFacing(UiStrings.LSZ());
                        }
                        // The in-transaction read, so a concurrent policy change cannot slip past the check.
                        DaqiqCostPolicyCode policy = CostPolicyService.ReadPolicyForPosting(tx);
                        // Validate runs again in posting mode on the transaction's connection, so
                        // the plan is built from the data the writes will change and can differ
                        // from an earlier preview.
                        LandedCostPlan v = Validate((sql, pars) => Query(con, tx, sql, pars), invoiceId, charge, basis, policy, true);
                        if (v.BlockReason != null)
                        {
                            throw UserFacing(v.BlockReason);
                        }
                        // The adjustment may not be dated before the invoice; both dates appear in
                        // the message in invariant format.
                        if (date.Date < v.InvoiceDate)
                        {
                            throw UserFacing(UiStrings.LSz() + date.ToString(UiStrings.hy(), CultureInfo.InvariantCulture)
                                            + UiStrings.LsA() + v.InvoiceDate.ToString(UiStrings.hy(), CultureInfo.InvariantCulture) + UiStrings.eP());
                        }

                        // The credit account must differ from every inventory and cost-of-sales
                        // account involved, otherwise one account would be both debited and
                        // credited.
                        if (v.Groups.Any(g => g.InventoryAcc == creditAccountId || g.CogsAcc == creditAccountId))
                        {
                            throw UserFacing(UiStrings.Lsa());
                        }

                        // 1) Uplift the target layers.
                        foreach (LandedCostGroup g in v.Groups)
                        {
                            // A zero unit delta, from no remaining target quantity or a zero
                            // inventory part, leaves that group's layers untouched.
                            if (g.UnitDelta == 0)
                            {
                                continue;
                            }
                            foreach (long layerId in g.TargetLayerIds)
                            {
                                // Every target layer of the group gets the same per-unit delta,
                                // bound with the layer id.
                                Exec(con, tx, UiStrings.LsB(),
                                    new MySqlParameter(UiStrings.bct(), MySqlDbType.Decimal) { Value = g.UnitDelta },
                                    new MySqlParameter(UiStrings.NL(), MySqlDbType.Int64) { Value = layerId });
                            }
                        }

                        // 2) Record the takeout per invoice row; under FIFO also on the pieces already consumed.
                        decimal unallocatedQty = 0;
                        // Under FIFO each invoice row records its whole share as takeout, and the
                        // issuing rows that consumed the invoice's layers record their piece at
                        // the unit delta; under other policies a row records only its inventory
                        // part.
                        foreach (LandedCostGroup g in v.Groups)
                        {
                            bool isFifo = policy == DaqiqCostPolicyCode.FIFO;
                            foreach (LandedCostLine l in g.Rows)
                            {
                                decimal take = isFifo ? l.Share : l.InventoryPart;
                                if (take != 0)
                                {
                                    TakeOut(con, tx, l.TransId, take);
                                }
                            }
                            // Consumed quantity that ConsumedPieces cannot trace to an issuing row
                            // is summed across groups and reported in the success message.
                            if (isFifo && g.UnitDelta != 0)
                            {
                                decimal unallocatedPart;
                                foreach (KeyValuePair<long, decimal> e in ConsumedPieces(con, tx, invoiceId, g.ItemUnitId, g.StoreId, g.UnitDelta, out unallocatedPart))
                                {
                                    TakeOut(con, tx, e.Key, e.Value);
                                }
                                unallocatedQty += unallocatedPart;
                            }
                        }
                        if (unallocatedQty > 0)
                        {
                            // The note is appended after the journal code in the result text.
                            postNote = UiStrings.CNt() + unallocatedQty.ToString(UiStrings.XS(), CultureInfo.InvariantCulture) + UiStrings.Lsb();
                        }

                        // 3) Journal entry: inventory and cost-of-sales parts against the credit account.
                        (int currencyId, int precision) = ItemCostingEngine.ReadCurrencyPrecision(tx);
                        // Parts are totalled per account, so groups that share an account produce
                        // a single journal line for it.
                        Dictionary<int, decimal> invAcc = new Dictionary<int, decimal>();
                        Dictionary<int, decimal> cogsAcc = new Dictionary<int, decimal>();
                        foreach (LandedCostGroup g in v.Groups)
                        {
                            Add(invAcc, g.InventoryAcc, g.InventoryPart);
                            Add(cogsAcc, g.CogsAcc, g.CogsPart);
                        }
                        string memo = UiStrings.HTB() + v.InvoiceCode + (string.IsNullOrWhiteSpace(notes) ? string.Empty : UiStrings.PayTypeSeparator() + notes.Trim());
                        // Lines balances the rounded parts against the rounded charge on
                        // creditAccountId; with reverse false the parts are debits and the credit
                        // account is credited.
                        List<Regs.RegPostingLine> lines = Lines(invAcc, cogsAcc, creditAccountId, charge, precision, memo, v.CenterId, false);

                        // Transaction and base currency are the same with an exchange rate of 1.
                        Regs head = new Regs
                        {
                            CurrencyID = currencyId, BaseCurrencyID = currencyId,
                            ExchangeRate = 1, RateDate = date.Date, RateType = UiStrings.Bdn()
                        };
                        // The entry is tied to the invoice through sourceDocType and sourceDocId.
                        // A non-positive id means the journal was not posted, and the whole
                        // operation fails.
                        regHeadId = head.PostFromLines(ClsMain.Instance.GetRefCode(), RegHeadTypeAdjustment,
                            Truncate(memo, 500), UiStrings.Oa(), userId, fyId, v.CenterId > 0 ? (int?)v.CenterId : null,
                            date.Date, lines, false, tx, currencyId, currencyId, 1, date.Date, UiStrings.Bdn(),
                            sourceDocType: UiStrings.LsC(), sourceDocId: invoiceId);
                        if (regHeadId <= 0)
                        {
                            throw UserFacing(UiStrings.Lsc());
                        }
                        // The journal code is kept for the success message once the transaction
                        // returns.
                        regCode = head.RegHeadCode;

                        // 4) Record what was done, line by line (undo and the audit report).
                        foreach (LandedCostGroup g in v.Groups)
                        {
                            // One record row per invoice row. The group's unit delta is stored
                            // only on the first row, so a per-group sum of that column, as Undo
                            // does, yields the delta exactly once.
                            for (int i = 0; i < g.Rows.Count; i++)
                            {
                                LandedCostLine l = g.Rows[i];
                                Exec(con, tx, UiStrings.LsD(),
                                    new MySqlParameter(UiStrings.dkA(), MySqlDbType.Int32) { Value = regHeadId },
                                    new MySqlParameter(UiStrings.bAU(), MySqlDbType.Int32) { Value = invoiceId },
                                    new MySqlParameter(UiStrings.bAs(), MySqlDbType.Int64) { Value = l.TransId },
                                    new MySqlParameter(UiStrings.ID(), MySqlDbType.Int32) { Value = l.ItemUnitId },
                                    new MySqlParameter(UiStrings.bAu(), MySqlDbType.Int32) { Value = l.StoreId },
                                    new MySqlParameter(UiStrings.bct(), MySqlDbType.Date) { Value = date.Date },
                                    new MySqlParameter(UiStrings.Cmn(), MySqlDbType.VarChar) { Value = basis == LandedCostBasis.Value ? UiStrings.LsE() : UiStrings.Lsd() },
                                    new MySqlParameter(UiStrings.Lse(), MySqlDbType.Decimal) { Value = l.Share },
                                    new MySqlParameter(UiStrings.LsF(), MySqlDbType.Decimal) { Value = i == 0 ? g.UnitDelta : 0 },
                                    new MySqlParameter(UiStrings.Lsf(), MySqlDbType.Decimal) { Value = l.InventoryPart },
                                    new MySqlParameter(UiStrings.HXw(), MySqlDbType.Decimal) { Value = l.CogsPart },
                                    new MySqlParameter(UiStrings.LsG(), MySqlDbType.Int32) { Value = creditAccountId },
                                    new MySqlParameter(UiStrings.bDW(), MySqlDbType.Int32) { Value = v.CenterId > 0 ? (object)v.CenterId : DBNull.Value },
                                    new MySqlParameter(UiStrings.ccd(), MySqlDbType.VarChar) { Value = UiStrings.bAn() },
                                    new MySqlParameter(UiStrings.bDG(), MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : Truncate(notes.Trim(), 300) },
                                    new MySqlParameter(UiStrings.KpV(), MySqlDbType.Int32) { Value = userId });
                            }
                        }

                        // The audit entry carries the memo, the charge and the inventory and
                        // cost-of-sales totals.
                        new AuditTrailService(con, tx).Log(UiStrings.bMH(), UiStrings.aEa(), regHeadId.ToString(CultureInfo.InvariantCulture),
                            memo + UiStrings.CCk() + charge.ToString(UiStrings.baM(), CultureInfo.InvariantCulture) + UiStrings.HTL() + v.Groups.Sum(g => g.InventoryPart).ToString(UiStrings.baM(), CultureInfo.InvariantCulture) + UiStrings.HTl() + v.Groups.Sum(g => g.CogsPart).ToString(UiStrings.baM(), CultureInfo.InvariantCulture),
                            userId, fiscalYearId: fyId);
                    });
                }
            }
            catch (Exception ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                // Validation failures return their own message.
                return CostLayerOperationResult.Fail(ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception is logged under the inventory category, and the message
                // LogFaultForResult returns becomes the failure text.
                return CostLayerOperationResult.Fail(DaqiqErrorHandling.LogFaultForResult(ex, DaqiqErrorCategory.Inventory, UiStrings.bAH(), UiStrings.bAh(), UiStrings.bAI(), DaqiqErrorSeverity.Error));
            }
            // Success text is the journal code plus the optional note about untraced quantity.
            return CostLayerOperationResult.Ok(UiStrings.bAi() + regCode + postNote);
        }

        /// <summary>
        /// Cancels a posted adjustment: marks its rows cancelled, reverses the layer uplift and the
        /// recorded takeouts, and posts a reversing journal entry.
        /// </summary>
        public static CostLayerOperationResult Undo(int regHeadId, string reason, int userId)
        {
            // A reason of at least five characters after trimming is required; null counts as
            // empty.
            reason = (reason ?? string.Empty).Trim();
            if (reason.Length < 5)
            {
                return CostLayerOperationResult.Fail(UiStrings.bAJ());
            }

            string undoCode = string.Empty;
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    if (!TableExists(db))
                    {
                        return CostLayerOperationResult.Fail(UiStrings.BzV());
                    }
                    // The reversing entry is dated today, so the fiscal year used is the one open
                    // for today, not the one of the original adjustment.
                    int fyId = new FiscalYear().EnsureOpenYearForDate(DateTime.Today);
                db.InTransaction((con, tx) =>
                    {
                        // Loads the record rows written for this journal id; none means there is
                        // nothing to cancel.
                        DataTable rows = Query(con, tx, UiStrings.Lsg(), new[] { new MySqlParameter(UiStrings.dkA(), MySqlDbType.Int32) { Value = regHeadId } });
                        if (rows.Rows.Count == 0)
                        {
                            throw UserFacing(UiStrings.LsH());
                        }

                        int cancelCount;
                        // Marks the rows cancelled with the reason, bound to the journal id and
                        // the active status value. If no row changes, the undo is refused before
                        // anything else is reversed.
                        using (MySqlCommand cmd = new MySqlCommand(UiStrings.Lsh(), con, tx))
                        {
                            cmd.Parameters.Add(new MySqlParameter(UiStrings.cdl(), MySqlDbType.VarChar) { Value = UiStrings.CCH() });
                            cmd.Parameters.Add(new MySqlParameter(UiStrings.cDx(), MySqlDbType.VarChar) { Value = Truncate(reason, 300) });
                            cmd.Parameters.Add(new MySqlParameter(UiStrings.dkA(), MySqlDbType.Int32) { Value = regHeadId });
                            cmd.Parameters.Add(new MySqlParameter(UiStrings.bAN(), MySqlDbType.VarChar) { Value = UiStrings.bAn() });
                            cancelCount = cmd.ExecuteNonQuery();
                        }
                        if (cancelCount == 0)
                        {
                            throw UserFacing(UiStrings.LsI());
                        }

                        // Invoice, credit account and cost center come from the first record row;
                        // Post writes the same values on every row of one posting.
                        int invoiceId = Convert.ToInt32(rows.Rows[0][UiStrings.mG()]);
                        int creditAccountId = Convert.ToInt32(rows.Rows[0][UiStrings.Lsi()]);
                        int centerId = rows.Rows[0][UiStrings.adK()] == DBNull.Value ? 0 : Convert.ToInt32(rows.Rows[0][UiStrings.adK()]);
                        // The policy is read at undo time, not taken from the record, so the
                        // reversal follows the policy in force now.
                        DaqiqCostPolicyCode policy = CostPolicyService.ReadPolicyForPosting(tx);
                        PostingAccountSettingsService acctService = new PostingAccountSettingsService();
                        InvoiceItemBehaviorResolverService behaviorResolver = new InvoiceItemBehaviorResolverService();

                        Dictionary<int, decimal> invAcc = new Dictionary<int, decimal>();
                        Dictionary<int, decimal> cogsAcc = new Dictionary<int, decimal>();
                        decimal total = 0;
                        bool isFifo = policy == DaqiqCostPolicyCode.FIFO;
                        Dictionary<long, decimal> takeoutReversals = new Dictionary<long, decimal>();
                        // Rows are regrouped per item unit and store, rebuilding each group's
                        // total share and unit delta from the stored columns.
                        foreach (IGrouping<StockLayerKey<int, int>, DataRow> g in rows.Rows.Cast<DataRow>().GroupBy(r => new StockLayerKey<int, int>(Convert.ToInt32(r[UiStrings.UnitIdField()]), Convert.ToInt32(r[UiStrings.hW()]))))
                        {
                            decimal shareSum = g.Sum(r => Convert.ToDecimal(r[UiStrings.LSY()]));
                            decimal unitDelta = g.Sum(r => Convert.ToDecimal(r[UiStrings.LSy()]));
                            total += shareSum;
                            // Under DAQIQ the layer query is narrowed to this invoice by appending
                            // its id to the SQL text.
                            string invoiceFilter = policy == DaqiqCostPolicyCode.DAQIQ ? UiStrings.LsJ() + invoiceId.ToString() : string.Empty;
                            DataTable layers = Query(con, tx, UiStrings.Lsj() + invoiceFilter + UiStrings.BzX(), new[]
                            {
                                new MySqlParameter(UiStrings.ID(), MySqlDbType.Int32) { Value = g.Key.UnitId },
                                new MySqlParameter(UiStrings.bAu(), MySqlDbType.Int32) { Value = g.Key.StoreId }
                            });
                            decimal inventoryPart = 0m;
                            // Each layer is lowered by the unit delta, capped at the layer's
                            // available amount, and the inventory reversed is the applied amount
                            // times the layer's current remaining quantity. Example: delta 10,
                            // available 6, remaining 4 gives applied 6 and 24 taken back from
                            // inventory.
                            if (unitDelta > 0)
                            {
                                foreach (DataRow layer in layers.Rows)
                                {
                                    decimal remaining = Convert.ToDecimal(layer[UiStrings.bAG()]);
                                    decimal available = Convert.ToDecimal(layer[UiStrings.ckc()]);
                                    decimal applied = Math.Min(unitDelta, available);
                                    Exec(con, tx, UiStrings.LsK(),
                                        new MySqlParameter(UiStrings.bct(), MySqlDbType.Decimal) { Value = applied },
                                        new MySqlParameter(UiStrings.NL(), MySqlDbType.Int64) { Value = Convert.ToInt64(layer[UiStrings.bAf()]) });
                                    inventoryPart += applied * remaining;
                                }
                            }
                            // Cost of sales takes the rest of the share, so the reversal's total
                            // always equals the recorded shares even when the layers were consumed
                            // after posting.
                            inventoryPart = Math.Round(inventoryPart, 7, MidpointRounding.AwayFromZero);

                            (int invAcc1, int cogsAcc1) = CostLayerRebuildService.ResolveItemAccounts(acctService, behaviorResolver, g.Key.UnitId);
                            Add(invAcc, invAcc1, inventoryPart);
                            Add(cogsAcc, cogsAcc1, shareSum - inventoryPart);

                            List<DataRow> lineRows = g.ToList();
                            // Under FIFO each row's full stored share is reversed, matching what
                            // Post recorded for FIFO.
                            if (isFifo)
                            {
                                foreach (DataRow r in lineRows)
                                {
                                    long transId = Convert.ToInt64(r[UiStrings.bAb()]);
                                    decimal current;
                                    takeoutReversals.TryGetValue(transId, out current);
                                    takeoutReversals[transId] = current + Convert.ToDecimal(r[UiStrings.LSY()]);
                                }
                                if (unitDelta != 0)
                                {
                                    // Consumed pieces are recomputed from current consumption data
                                    // at the stored delta and negated; untraced quantity is
                                    // ignored here.
                                    foreach (KeyValuePair<long, decimal> e in ConsumedPieces(con, tx, invoiceId, g.Key.UnitId, g.Key.StoreId, unitDelta, out _))
                                    {
                                        TakeOut(con, tx, e.Key, -e.Value);
                                    }
                                }
                            }
                            else
                            {
                                // Outside FIFO the recomputed inventory part is spread back over
                                // the rows in proportion to a stored per-row value column, the
                                // last row taking the rest; a zero total gives zero to every row
                                // but the last.
                                decimal valueTotal = lineRows.Sum(r => r[UiStrings.HTJ()] != DBNull.Value ? Convert.ToDecimal(r[UiStrings.HTJ()]) : 0m);
                                decimal rest = inventoryPart;
                                for (int i = 0; i < lineRows.Count; i++)
                                {
                                    long transId = Convert.ToInt64(lineRows[i][UiStrings.bAb()]);
                                    decimal value = lineRows[i][UiStrings.HTJ()] == DBNull.Value ? 0m : Convert.ToDecimal(lineRows[i][UiStrings.HTJ()]);
                                    decimal part = i == lineRows.Count - 1 ? rest
                                        : valueTotal != 0 ? Math.Round(inventoryPart * value / valueTotal, 7, MidpointRounding.AwayFromZero) : 0m;
                                    rest -= part;
                                    decimal current;
                                    takeoutReversals.TryGetValue(transId, out current);
                                    takeoutReversals[transId] = current + part;
                                }
                            }
                        }
                        // Reversals are gathered per stock movement row first and each applied
                        // once, negated; zero totals are skipped.
                        foreach (KeyValuePair<long, decimal> cr in takeoutReversals)
                        {
                            if (cr.Value != 0)
                            {
                                TakeOut(con, tx, cr.Key, -cr.Value);
                            }
                        }

                        (int currencyId, int precision) = ItemCostingEngine.ReadCurrencyPrecision(tx);
                        string memo = UiStrings.Lsk() + reason;
                        // With reverse true every sign flips: inventory and cost-of-sales accounts
                        // are credited and the credit account is debited with the total share.
                        List<Regs.RegPostingLine> lines = Lines(invAcc, cogsAcc, creditAccountId, total, precision, memo, centerId, true);
                        Regs head = new Regs
                        {
                            CurrencyID = currencyId, BaseCurrencyID = currencyId,
                            ExchangeRate = 1, RateDate = DateTime.Today, RateType = UiStrings.Bdn()
                        };
                        // Like the posting, the reversal is tied to the invoice through the source
                        // document fields.
                        int revId = head.PostFromLines(ClsMain.Instance.GetRefCode(), RegHeadTypeAdjustment,
                            Truncate(memo, 500), UiStrings.Oa(), userId, fyId, centerId > 0 ? (int?)centerId : null,
                            DateTime.Today, lines, false, tx, currencyId, currencyId, 1, DateTime.Today, UiStrings.Bdn(),
                            sourceDocType: UiStrings.LsC(), sourceDocId: invoiceId);
                        if (revId <= 0)
                        {
                            throw UserFacing(UiStrings.LsL());
                        }
                        undoCode = head.RegHeadCode;

                        // Runs a statement binding the reversing journal id together with the
                        // original journal id.
                        Exec(con, tx, UiStrings.Lsl(),
                            new MySqlParameter(UiStrings.ID(), MySqlDbType.Int32) { Value = revId },
                            new MySqlParameter(UiStrings.dkA(), MySqlDbType.Int32) { Value = regHeadId });

                        // The audit entry carries the memo and the total reversed.
                        new AuditTrailService(con, tx).Log(UiStrings.bMP(), UiStrings.aEa(), regHeadId.ToString(CultureInfo.InvariantCulture),
                            memo + UiStrings.CCk() + total.ToString(UiStrings.baM(), CultureInfo.InvariantCulture),
                            userId, fiscalYearId: fyId);
                    });
                }
            }
            catch (Exception ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                return CostLayerOperationResult.Fail(ex.Message);
            }
            catch (Exception ex)
            {
                return CostLayerOperationResult.Fail(DaqiqErrorHandling.LogFaultForResult(ex, DaqiqErrorCategory.Inventory, UiStrings.bAj(), UiStrings.bAh(), UiStrings.bAK(), DaqiqErrorSeverity.Error));
            }
            // Success text carries the reversing journal's code.
            return CostLayerOperationResult.Ok(UiStrings.bAk() + undoCode);
        }

        // ------------------------- guards for other flows ------------------------- //

        /// <summary>
        /// Guard for flows that change or delete an invoice: refuses while an active adjustment
        /// references it. A no-op when the feature table is absent.
        /// </summary>
        public static void EnsureNoActiveLandedCost(MySqlTransaction transaction, int invoiceId, string invoiceCode, string actionLabel)
        {
            // Non-positive invoice ids pass without a check, while a missing transaction is an
            // internal error rather than a user message.
            if (invoiceId <= 0)
            {
                return;
            }
            if (transaction == null)
            {
                throw new InvalidOperationException(UiStrings.bAL());
            }
            bool hasTable;
            using (DatabaseAccess db = new DatabaseAccess())
            {
                // Existence is checked through the cached schema probe on a separate connection,
                // outside the caller's transaction.
                hasTable = DaqiqSchemaProbeCache.TableExists(db, UiStrings.bAl());
            }
            if (!hasTable)
            {
                return;
            }
            MySqlConnection con = transaction.Connection;
            Query(con, transaction, UiStrings.bAM(), new[] { new MySqlParameter(UiStrings.Bzx(), MySqlDbType.Int32) { Value = invoiceId } });
            // Active adjustments for the invoice, matched on the active status value.
            DataTable rows = Query(con, transaction, UiStrings.bAm(), new[]
            {
                new MySqlParameter(UiStrings.Bzx(), MySqlDbType.Int32) { Value = invoiceId },
                new MySqlParameter(UiStrings.bAN(), MySqlDbType.VarChar) { Value = UiStrings.bAn() }
            });
            if (rows.Rows.Count == 0)
            {
                return;
            }
            List<string> parts = new List<string>();
            foreach (DataRow r in rows.Rows)
            {
                // Each adjustment is described by its code, or a fallback built from its id, then
                // its date when present and its amount, with a null amount shown as zero.
                string code = Convert.ToString(r[UiStrings.WY()]);
                if (string.IsNullOrWhiteSpace(code))
                {
                    code = UiStrings.BCh() + Convert.ToString(r[UiStrings.aEb()], CultureInfo.InvariantCulture);
                }
                string date = r[UiStrings.bAO()] == DBNull.Value ? string.Empty : Convert.ToDateTime(r[UiStrings.bAO()]).ToString(UiStrings.gv(), CultureInfo.InvariantCulture);
                decimal amount = r[UiStrings.Yh()] == DBNull.Value ? 0 : Convert.ToDecimal(r[UiStrings.Yh()]);
                parts.Add(UiStrings.bAo() + code + (date.Length > 0 ? UiStrings.BBJ() + date : string.Empty) + UiStrings.bAP() + amount.ToString(UiStrings.ET(), CultureInfo.InvariantCulture));
            }
            // The message names the invoice by code, or by id when the code is blank.
            string invoiceLabel = string.IsNullOrWhiteSpace(invoiceCode) ? invoiceId.ToString(CultureInfo.InvariantCulture) : invoiceCode.Trim();
            // Throws whenever any active adjustment exists, so the calling flow stops with a
            // message listing them all.
            throw UserFacing(UiStrings.BxQ() + (actionLabel ?? UiStrings.aLY()) + UiStrings.bAp() + invoiceLabel + UiStrings.bAQ()
                            + string.Join(UiStrings.Lh(), parts) + UiStrings.El() + Environment.NewLine
                            + UiStrings.bAq() + Environment.NewLine + UiStrings.bAR());
        }

        // ------------------------- reads & helpers ------------------------- //

        /// <summary>
        /// The adjustments recorded for an invoice.
        /// </summary>
        public static DataTable ListForInvoice(int invoiceId)
        {
            // Without the feature table an empty table with no columns comes back, so callers see
            // no rows instead of an error.
            using (DatabaseAccess db = new DatabaseAccess())
            {
                if (!TableExists(db))
                {
                    return new DataTable();
                }
            DataTable t = new DataTable();
                db.GetData(UiStrings.bAr(), new[] { new MySqlParameter(UiStrings.Bzx(), MySqlDbType.Int32) { Value = invoiceId } }, t);
                return t;
            }
        }

        /// <summary>
        /// Each account total is rounded to currency precision and dropped if zero; the gap between
        /// the rounded charge and their sum goes onto the largest entry so the lines balance.
        /// Example: precision 2 and three parts of 33.3333333, 33.3333333 and 33.3333334 on
        /// different accounts give 33.33 each, 99.99 in all, and the 0.01 gap lands on the first
        /// entry.
        /// </summary>
        private static List<Regs.RegPostingLine> Lines(Dictionary<int, decimal> invAcc, Dictionary<int, decimal> cogsAcc, int creditAccountId, decimal charge, int precision, string memo, int centerId, bool reverse)
        {
            List<KeyValuePair<int, decimal>> entries = new List<KeyValuePair<int, decimal>>();
            foreach (KeyValuePair<int, decimal> e in invAcc)
            {
                decimal v0 = Math.Round(e.Value, precision, MidpointRounding.AwayFromZero);
                if (v0 != 0) { entries.Add(new KeyValuePair<int, decimal>(e.Key, v0)); }
            }
            foreach (KeyValuePair<int, decimal> e in cogsAcc)
            {
                decimal v0 = Math.Round(e.Value, precision, MidpointRounding.AwayFromZero);
                if (v0 != 0) { entries.Add(new KeyValuePair<int, decimal>(e.Key, v0)); }
            }
            decimal signed = Math.Round(charge, precision, MidpointRounding.AwayFromZero);
            decimal adjustment = signed - entries.Sum(e => e.Value);
            // The gap is only applied when at least one entry exists to take it.
            if (adjustment != 0 && entries.Count > 0)
            {
                // Largest absolute value wins; ties keep the earliest entry, and inventory entries
                // come before cost-of-sales ones.
                int maxIndex = 0;
                for (int i = 1; i < entries.Count; i++)
                {
                    if (Math.Abs(entries[i].Value) > Math.Abs(entries[maxIndex].Value))
                    {
                        maxIndex = i;
                    }
                }
                entries[maxIndex] = new KeyValuePair<int, decimal>(entries[maxIndex].Key, entries[maxIndex].Value + adjustment);
            }

            List<Regs.RegPostingLine> lines = new List<Regs.RegPostingLine>();
            int no = 1;
            int? costCenterId = centerId > 0 ? (int?)centerId : null;
            // After the optional sign flip, positive amounts become debits and negative ones
            // credits; zero amounts and non-positive account ids are skipped, and line numbers run
            // from 1 in the order lines are added.
            Action<int, decimal> add = (acc, v) =>
            {
                decimal a = reverse ? -v : v;
                if (a != 0 && acc > 0)
                {
                    lines.Add(new Regs.RegPostingLine
                    {
                        AccID = acc,
                        Debit = a > 0 ? a : 0,
                        Credit = a < 0 ? -a : 0,
                        RegType = UiStrings.EW(), Notes = Truncate(memo, 480), NoPaper = UiStrings.LsM(), LineNo = no++, CostCenterID = costCenterId
                    });
                }
            };
            foreach (KeyValuePair<int, decimal> e in entries)
            {
                add(e.Key, e.Value);
            }
            // The credit account line comes last with the negated rounded charge, a credit when
            // posting and a debit when reversing.
            add(creditAccountId, -signed);
            return lines;
        }

        /// <summary>
        /// Accumulates per account; a missing key starts from zero through the default that
        /// TryGetValue sets.
        /// </summary>
        private static void Add(Dictionary<int, decimal> map, int acc, decimal v)
        {
            decimal cur;
            map.TryGetValue(acc, out cur);
            map[acc] = cur + v;
        }

        /// <summary>
        /// Cuts to at most max characters; null returns an empty string.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            return s != null && s.Length > max ? s.Substring(0, max) : (s ?? string.Empty);
        }

        /// <summary>
        /// Adds <paramref name="amount"/> to the takeout recorded against a stock movement row.
        /// A negative amount puts it back.
        /// </summary>
        private static void TakeOut(MySqlConnection con, MySqlTransaction tx, long transId, decimal amount)
        {
            // Zero amounts write nothing.
            if (amount == 0)
            {
                return;
            }
            Exec(con, tx, UiStrings.bAS(),
                new MySqlParameter(UiStrings.bAN(), MySqlDbType.Decimal) { Value = amount },
                new MySqlParameter(UiStrings.bAs(), MySqlDbType.Int64) { Value = transId });
        }

        /// <summary>
        /// The takeout per issuing row for the pieces of the invoice's layers that were already
        /// consumed, at <paramref name="unitDelta"/> per unit. Consumed quantity that cannot be
        /// traced to an issuing row is returned in <paramref name="unallocatedQty"/>.
        /// </summary>
        private static Dictionary<long, decimal> ConsumedPieces(MySqlConnection con, MySqlTransaction tx, int invoiceId, int itemUnitId, int storeId, decimal unitDelta, out decimal unallocatedQty)
        {
            // A zero delta leaves nothing to distribute, so the result is empty and nothing is
            // unallocated.
            unallocatedQty = 0;
            Dictionary<long, decimal> result = new Dictionary<long, decimal>();
            if (unitDelta == 0)
            {
                return result;
            }

            // Consumption rows for this invoice's layers, bound with the auF source type, the
            // invoice, the item unit and the store; each row gives the consuming source type, id,
            // line and quantity.
            DataTable consumption = Query(con, tx, UiStrings.bAT(), new[]
            {
                new MySqlParameter(UiStrings.bAt(), MySqlDbType.VarChar) { Value = UiStrings.auF() },
                new MySqlParameter(UiStrings.bAU(), MySqlDbType.Int32) { Value = invoiceId },
                new MySqlParameter(UiStrings.ID(), MySqlDbType.Int32) { Value = itemUnitId },
                new MySqlParameter(UiStrings.bAu(), MySqlDbType.Int32) { Value = storeId }
            });
            foreach (DataRow r in consumption.Rows)
            {
                string srcType = Convert.ToString(r[UiStrings.bAV()], CultureInfo.InvariantCulture) ?? string.Empty;
                int srcId = Convert.ToInt32(r[UiStrings.bAv()], CultureInfo.InvariantCulture);
                int srcLine = Convert.ToInt32(r[UiStrings.adF()], CultureInfo.InvariantCulture);
                decimal qty = Convert.ToDecimal(r[UiStrings.QuantityAltField()], CultureInfo.InvariantCulture);
                // Rows with no positive quantity are skipped and are not counted as unallocated
                // either.
                if (qty <= 0)
                {
                    continue;
                }
                string issueFilter = null;
                // The issue-row filter depends on the source type. An invoice source must be a
                // different invoice, and its line filter is added only when a line number is
                // known; an unrecognised type or a non-positive id leaves the filter null and the
                // quantity unallocated.
                if (srcType == UiStrings.auF() && srcId > 0 && srcId != invoiceId)
                {
                    issueFilter = UiStrings.bAW() + (srcLine > 0 ? UiStrings.bAw() : string.Empty);
                }
                else if (srcType == UiStrings.Bcy() && srcId > 0)
                {
                    issueFilter = UiStrings.bAX();
                }
                else if (srcType == UiStrings.BcZ() && srcId > 0)
                {
                    issueFilter = UiStrings.bAx();
                }
                else if (srcType == UiStrings.Bcz() && srcId > 0)
                {
                    issueFilter = UiStrings.bAY();
                }
                else if (srcType == UiStrings.BDA() && srcId > 0)
                {
                    issueFilter = UiStrings.bAy();
                }
                else if (srcType == UiStrings.BDa() && srcId > 0)
                {
                    issueFilter = UiStrings.bAZ();
                }

                DataTable issues = issueFilter == null ? null : Query(con, tx, UiStrings.bAz() + issueFilter + UiStrings.baA(), new[]
                {
                    new MySqlParameter(UiStrings.baa(), MySqlDbType.Int32) { Value = srcId },
                    new MySqlParameter(UiStrings.baB(), MySqlDbType.Int32) { Value = srcLine },
                    new MySqlParameter(UiStrings.ID(), MySqlDbType.Int32) { Value = itemUnitId },
                    new MySqlParameter(UiStrings.bAu(), MySqlDbType.Int32) { Value = storeId }
                });
                if (issues == null || issues.Rows.Count == 0)
                {
                    unallocatedQty += qty;
                    continue;
                }

                // The amount is quantity times delta, spread over the issue rows by their
                // quantities with the last row taking the rest. Example: quantity 3 at delta 2.5
                // gives 7.5; issue rows of 2 and 1 get 5 and 2.5.
                decimal amount = Math.Round(qty * unitDelta, 7, MidpointRounding.AwayFromZero);
                decimal issuedQty = issues.Rows.Cast<DataRow>().Sum(i => Convert.ToDecimal(i[UiStrings.QuantityField()], CultureInfo.InvariantCulture));
                decimal rest = amount;
                for (int x = 0; x < issues.Rows.Count; x++)
                {
                    long transId = Convert.ToInt64(issues.Rows[x][UiStrings.bAb()], CultureInfo.InvariantCulture);
                    decimal part = x == issues.Rows.Count - 1 ? rest
                        : Math.Round(amount * Convert.ToDecimal(issues.Rows[x][UiStrings.QuantityField()], CultureInfo.InvariantCulture) / issuedQty, 7, MidpointRounding.AwayFromZero);
                    rest -= part;
                    decimal current;
                    result.TryGetValue(transId, out current);
                    // Amounts add up when several consumption rows point to the same stock
                    // movement row.
                    result[transId] = current + part;
                }
            }
            return result;
        }

        /// <summary>
        /// Runs a reader on the given connection and transaction and loads every row into a new
        /// table; a null parameter array adds no parameters.
        /// </summary>
        private static DataTable Query(MySqlConnection con, MySqlTransaction tx, string sql, MySqlParameter[] pars)
        {
            DataTable dt = new DataTable();
            using (MySqlCommand cmd = new MySqlCommand(sql, con, tx))
            {
                if (pars != null)
                {
                    foreach (MySqlParameter p in pars)
                    {
                        cmd.Parameters.Add(p);
                    }
                }
                using (MySqlDataReader rd = cmd.ExecuteReader())
                {
                    dt.Load(rd);
                }
            }
            return dt;
        }

        /// <summary>
        /// Runs a non-query statement on the given connection and transaction; the affected row
        /// count is discarded.
        /// </summary>
        private static void Exec(MySqlConnection con, MySqlTransaction tx, string sql, params MySqlParameter[] pars)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, con, tx))
            {
                if (pars != null)
                {
                    foreach (MySqlParameter p in pars)
                    {
                        cmd.Parameters.Add(p);
                    }
                }
                cmd.ExecuteNonQuery();
            }
        }
    }
}
