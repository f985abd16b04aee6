/*
 * Turns the detail rows of an invoice into ledger buckets keyed by account, cost center and note,
 * and checks that every account the posting will need can be resolved for the invoice type. The
 * Build*LedgerTotals methods walk the detail rows, read amounts through ReadDecimalColumn and feed
 * AddLedgerAmount, and EmitLedgerLines then hands the merged buckets out in a fixed order. Shared
 * instance state ties the steps together. CalculatePurchaseReturnTotals must run before
 * AllocateExpenseDiscount and BuildItemLedgerTotals for returns, and ApplyAdvanceRevaluation must
 * run before the builders so that GetAdvanceRateShare has per-row shares to subtract.
 * Foreign-currency lines are later rewritten to base currency unless their account is monetary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Invoice
{
    public sealed partial class InvoiceAdvancedExecutionService
    {
        /// <summary>
        /// Merges one amount into the bucket for its account, cost center and note, so several rows
        /// that hit the same combination become a single ledger line.
        /// </summary>
        private static void AddLedgerAmount(Dictionary<string, LedgerEntry> buckets, int accId,
            int? ccId, string note, decimal debit, decimal credit)
        {
            // Rows with no resolved account (zero or negative id) are dropped rather than posted.
            if (accId <= 0) return;
            // Amounts below 0.00001 on both sides count as zero and would only add empty lines.
            // Negative amounts are not filtered and simply reduce the running totals.
            if (Math.Abs(debit) < 0.00001m && Math.Abs(credit) < 0.00001m) return;

            string key = FormatAccountKey(accId, ccId, note);
            // The first amount for a key creates the bucket, and later amounts only add to it. A
            // null note is stored as an empty string.
            if (!buckets.TryGetValue(key, out LedgerEntry bucket))
            {
                bucket = new LedgerEntry
                {
                    AccID = accId,
                    CostCenterID = ccId,
                    Note = note ?? string.Empty
                };
                buckets[key] = bucket;
            }

            bucket.Debit += debit;
            bucket.Credit += credit;
        }

        /// <summary>
        /// Sorts by account, then cost center (a null center counts as 0), then note, so the same
        /// invoice always yields the lines in the same order no matter how the rows were arranged.
        /// </summary>
        private void EmitLedgerLines(
            Action<int, decimal, decimal, string, int?> addLine,
            Dictionary<string, LedgerEntry> buckets)
        {
            foreach (LedgerEntry item in buckets.Values
                         .OrderBy(x => x.AccID)
                         .ThenBy(x => x.CostCenterID ?? 0)
                         .ThenBy(x => x.Note))
            {
                addLine(item.AccID, item.Debit, item.Credit, item.Note, item.CostCenterID);
            }
        }

        /// <summary>
        /// Chooses the note that groups item rows. Service and ConsumablePurchase share one note,
        /// RawMaterial has its own, and every other kind falls to the goods note.
        /// </summary>
        private string ResolveLineAccountKey(InvoiceLineKind kind)
        {
            switch (kind)
            {
                case InvoiceLineKind.RawMaterial:
                    return UiStrings.RawMaterialLineNote();
                case InvoiceLineKind.Service:
                case InvoiceLineKind.ConsumablePurchase:
                    return UiStrings.ServiceLineNote();
                default:
                    return UiStrings.GoodsLineNote();
            }
        }

        /// <summary>
        /// Only Service gets the service note here. ConsumablePurchase and all other kinds get the
        /// goods note, unlike ResolveLineAccountKey.
        /// </summary>
        private string ResolveLineCostKey(InvoiceLineKind kind)
        {
            return kind == InvoiceLineKind.Service
                ? UiStrings.PurchaseServiceNote()
                : UiStrings.PurchaseGoodsNote();
        }

        private string ResolveLineRevenueKey(InvoiceLineKind kind)
        {
            return kind == InvoiceLineKind.Service
                ? UiStrings.ReturnServiceNote()
                : UiStrings.ReturnGoodsNote();
        }

        /// <summary>
        /// Reads the primary column when it exists and is not DBNull, otherwise the secondary
        /// column, otherwise 0. A primary column that is present but null still falls through to
        /// the secondary one.
        /// </summary>
        private decimal ReadDecimalColumn(DataRow row, string primary, string secondary)
        {
            if (row == null || row.Table == null) return 0m;
            if (!string.IsNullOrWhiteSpace(primary) && row.Table.Columns.Contains(primary) && row[primary] != DBNull.Value)
                return MelroliaDecimalPrecision.ToDecimalOrZero(row[primary]);
            if (!string.IsNullOrWhiteSpace(secondary) && row.Table.Columns.Contains(secondary) && row[secondary] != DBNull.Value)
                return MelroliaDecimalPrecision.ToDecimalOrZero(row[secondary]);
            return 0m;
        }

        /// <summary>
        /// Treats ConsumablePurchase and Service rows as expense-like. These rows are posted to
        /// expense accounts and can take a share of the document discount.
        /// </summary>
        private static bool IsExpenseLikeRow(DataRow row)
        {
            InvoiceLineKind kind = (InvoiceLineKind)GetIntColumn(row, UiStrings.LineKindField());
            return kind == InvoiceLineKind.ConsumablePurchase || kind == InvoiceLineKind.Service;
        }

        /// <summary>
        /// Works out, for a return, whether stock rows are valued at cost and how much of the
        /// header discount belongs to expense-like rows. It sets _purchaseReturnUsesCostValue and
        /// _purchaseReturnExpenseDiscountShare, which AllocateExpenseDiscount and
        /// BuildItemLedgerTotals read later.
        /// </summary>
        private void CalculatePurchaseReturnTotals(RalveDor.Invoice i)
        {
            // Both fields are reset first so a previous invoice's values never carry over when
            // this one returns early.
            _purchaseReturnUsesCostValue = false;
            _purchaseReturnExpenseDiscountShare = 0m;
            if (i?.Dt_Details == null) return;

            // With the layer engine active and the return stock engine already run, the stock
            // totals are left as that engine set them.
            bool engine = _layerEngineActive && _purchaseReturnStockEngineRan;
            decimal docTotal = 0m, stockTotal = 0m, stockDocTotal = 0m, stockEngCost = 0m;
            bool hasStock = false;
            foreach (DataRow row in i.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                decimal rowTotal = ReadDecimalColumn(row, UiStrings.NetTotalField(), UiStrings.TotalField());
                docTotal += rowTotal;
                // Totals of expense-like rows are summed into stockTotal, and those rows are
                // skipped for the stock totals below.
                if (IsExpenseLikeRow(row))
                {
                    stockTotal += rowTotal;
                    continue;
                }
                hasStock = true;
                stockDocTotal += rowTotal;
                stockEngCost += ReadDecimalColumn(row, UiStrings.TotalCostField(), UiStrings.CostField());
            }
            if (!engine)
            {
                // Without the engine, an invoice made only of expense-like rows keeps the
                // cost-value flag false and gets no discount share.
                if (!hasStock) return;
                _purchaseReturnStockDocTotal = stockDocTotal;
                _purchaseReturnStockEngineCost = stockEngCost;
            }
            _purchaseReturnUsesCostValue = true;
            decimal discount = Math.Max(0m, i.TotalDiscount);
            // The discount is split in proportion to totals. For example, a discount of 30 with
            // 200 in expense-like rows out of a 600 document gives 30 × 200 / 600 = 10. The share
            // is rounded to money and capped at the discount.
            if (discount > 0m && stockTotal > 0m && docTotal > 0m)
            {
                decimal share = MelroliaDecimalPrecision.RoundToMoney(discount * stockTotal / docTotal);
                if (share > discount) share = discount;
                _purchaseReturnExpenseDiscountShare = share;
            }
        }

        /// <summary>
        /// Spreads _purchaseReturnExpenseDiscountShare across the expense-like rows by their net
        /// totals. It returns null when the invoice is not flagged, has no share or has no rows
        /// with a positive total.
        /// </summary>
        private Dictionary<DataRow, decimal> AllocateExpenseDiscount(RalveDor.Invoice i, bool salesLikeInvoice)
        {
            if (!salesLikeInvoice || !_purchaseReturnUsesCostValue
                                  || _purchaseReturnExpenseDiscountShare <= 0m
                                  || i?.Dt_Details == null) return null;

            List<DataRow> rows = new List<DataRow>();
            List<decimal> weights = new List<decimal>();
            decimal weightSum = 0m;
            foreach (DataRow row in i.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted || !IsExpenseLikeRow(row)) continue;
                decimal w = ReadDecimalColumn(row, UiStrings.NetTotalField(), UiStrings.TotalField());
                // Rows with a zero or negative total are left out, so they get no slice and do not
                // dilute the weights.
                if (w <= 0m) continue;
                rows.Add(row);
                weights.Add(w);
                weightSum += w;
            }

            if (rows.Count == 0 || weightSum <= 0m) return null;

            Dictionary<DataRow, decimal> result = new Dictionary<DataRow, decimal>();
            decimal assigned = 0m;
            for (int k = 0; k < rows.Count; k++)
            {
                // Every row but the last gets its rounded proportional part, and the last row
                // takes the remainder so the slices add up exactly to the share. For example, a
                // share of 10 over weights 100 and 200 gives 3.33 and then 10 − 3.33 = 6.67.
                decimal share = k == rows.Count - 1
                    ? _purchaseReturnExpenseDiscountShare - assigned
                    : MelroliaDecimalPrecision.RoundToMoney(_purchaseReturnExpenseDiscountShare * weights[k] / weightSum);

                assigned += share;
                result[rows[k]] = share;
            }

            return result;
        }

        /// <summary>
        /// Builds item-side buckets. A normal invoice puts each row's amount on the debit side, and
        /// a return puts it on the credit side. Expense-like rows post to their expense account,
        /// and other rows post to the account for their line kind.
        /// </summary>
        private Dictionary<string, LedgerEntry> BuildItemLedgerTotals(RalveDor.Invoice i, int? suggestedCCID, bool isReturn)
        {
            Dictionary<string, LedgerEntry> buckets = new Dictionary<string, LedgerEntry>();
            // isReturn is passed as the salesLikeInvoice flag, so discount slices exist only for
            // returns.
            Dictionary<DataRow, decimal> expenseSlices = AllocateExpenseDiscount(i, isReturn);
            foreach (DataRow row in i.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;

                ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(GetIntColumn(row, UiStrings.UnitIdField()));
                InvoiceLineKind kind = (InvoiceLineKind)GetIntColumn(row, UiStrings.LineKindField());
                bool isConsumableOrService = IsExpenseLikeRow(row);
                int accID = isConsumableOrService
                    ? ResolveRowExpenseAccount(i, row, behavior)
                    : ResolveLineAccount(kind, behavior);
                int? ccID = ResolveCostCenterId(row, behavior, suggestedCCID);
                // Stock rows are valued at their cost columns when the purchase layer engine
                // allocated stock (non-returns) or when CalculatePurchaseReturnTotals chose cost
                // value (returns). Otherwise the row's net total is used.
                bool usesPurchaseEngineBasis = !isReturn && _layerEngineActive && _purchaseStockAllocationApplied;
                bool usesReturnCostBasis = isReturn && _purchaseReturnUsesCostValue;
                decimal stockCost = !isConsumableOrService
                                          && (usesPurchaseEngineBasis || usesReturnCostBasis)
                              ? ReadDecimalColumn(row, UiStrings.TotalCostField(), UiStrings.CostField())
                              : ReadDecimalColumn(row, UiStrings.NetTotalField(), UiStrings.TotalField()) - (isReturn ? 0m : GetAdvanceRateShare(row));

                decimal rowExpenseDiscount = 0m;
                // Only expense-like rows absorb a discount slice. The slice reduces whichever side
                // the row posts to.
                if (isConsumableOrService && expenseSlices != null && expenseSlices.TryGetValue(row, out decimal sliceVal))
                    rowExpenseDiscount = sliceVal;

                AddLedgerAmount(
                    buckets,
                    accID,
                    ccID,
                    ResolveLineAccountKey(kind),
                    isReturn ? 0m : stockCost - rowExpenseDiscount,
                    isReturn ? stockCost - rowExpenseDiscount : 0m);
            }
            return buckets;
        }

        /// <summary>
        /// Builds project-side buckets with the sides reversed from BuildItemLedgerTotals. A normal
        /// invoice puts each row on the credit side, and a return puts it on the debit side. The
        /// project ledger accounts are looked up once through a DatabaseAccess that is disposed
        /// after the loop.
        /// </summary>
        private Dictionary<string, LedgerEntry> BuildProjectLedgerTotals(RalveDor.Invoice i, int? suggestedCCID, bool isReturn)
        {
            Dictionary<string, LedgerEntry> buckets = new Dictionary<string, LedgerEntry>();
            using (DatabaseAccess db = new DatabaseAccess())
            {
                ProjectLedgerAccounts projectLedgerAccounts = ProjectLedgerAccounts.Resolve(db);
                foreach (DataRow row in i.Dt_Details.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;

                    ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(GetIntColumn(row, UiStrings.UnitIdField()));
                    InvoiceLineKind kind = (InvoiceLineKind)GetIntColumn(row, UiStrings.LineKindField());
                    // The starting account comes from the ResolveCostCenterId overload that takes
                    // the line kind. For returns of non-service lines it then goes through
                    // ResolvePostingAccount.
                    int accID = ResolveCostCenterId(row, behavior, kind);
                    if (isReturn && kind != InvoiceLineKind.Service)
                        accID = ResolvePostingAccount(accID, ShouldUseInventoryAccount(kind, behavior));
                    int? ccID = ResolveCostCenterId(row, behavior, suggestedCCID);

                    // A row counts as billable only when its resolved cost center is positive and
                    // the cached check passes for that center and the invoice's party account.
                    // Only then does a positive billing account replace accID.
                    bool isBillableProject = ccID.HasValue && ccID.Value > 0
                        && IsBillableProjectCached(ccID.Value, i.AccID.GetValueOrDefault());
                    if (isBillableProject)
                    {
                        int billingAccountId = projectLedgerAccounts.Billing;
                        if (billingAccountId > 0)
                            accID = billingAccountId;
                    }

                    decimal incomeAmount = ReadDecimalColumn(row, UiStrings.NetTotalField(), UiStrings.TotalField()) - (isReturn ? 0m : GetAdvanceRateShare(row));
                    // Billable rows get the project billing or project return note. Other rows get
                    // the revenue note on returns and the cost note otherwise.
                    string note = isBillableProject
                        ? (isReturn ? UiStrings.ProjectReturnNote() : UiStrings.ProjectBillingNote())
                        : (isReturn ? ResolveLineRevenueKey(kind) : ResolveLineCostKey(kind));
                    AddLedgerAmount(
                        buckets,
                        accID,
                        ccID,
                        note,
                        isReturn ? incomeAmount : 0m,
                        isReturn ? 0m : incomeAmount);
                }
            }
            return buckets;
        }

        /// <summary>
        /// Builds goods-issue buckets that always post each row's cost columns as a debit, with one
        /// note for raw material and another for all other kinds.
        /// </summary>
        private Dictionary<string, LedgerEntry> BuildStockLedgerTotals(RalveDor.Invoice i, int? suggestedCCID)
        {
            Dictionary<string, LedgerEntry> buckets = new Dictionary<string, LedgerEntry>();
            foreach (DataRow row in i.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;

                ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(GetIntColumn(row, UiStrings.UnitIdField()));
                InvoiceLineKind kind = (InvoiceLineKind)GetIntColumn(row, UiStrings.LineKindField());
                int accID = ResolveLineAccount(kind, behavior);
                int? ccID = ResolveCostCenterId(row, behavior, suggestedCCID);
                decimal cost = ReadDecimalColumn(row, UiStrings.TotalCostField(), UiStrings.CostField());

                AddLedgerAmount(
                    buckets,
                    accID,
                    ccID,
                    kind == InvoiceLineKind.RawMaterial ? UiStrings.RawMaterialIssueNote() : UiStrings.GoodsIssueNote(),
                    cost,
                    0m);
            }
            return buckets;
        }

        /// <summary>
        /// Throws the invoice error when the invoice has positive expenses but no positive cash box
        /// id. It returns quietly for a null invoice or zero expenses.
        /// </summary>
        private void ThrowIfExpenseAccountMissing(RalveDor.Invoice i, string noteLabel)
        {
            if (i == null || i.Expenses <= 0m) return;
            if (i.CashBoxID.GetValueOrDefault() > 0) return;

            throw CreateInvoiceError(
                i,
                UiStrings.ExpenseAccountMissingMessage(),
                noteLabel,
                noteLabel);
        }

        /// <summary>
        /// Before posting, resolves every account the invoice will need, based on which line kinds
        /// are present and the invoice type. Results are not kept here, so only the resolving
        /// calls' own effects matter.
        /// </summary>
        private void PostInvoiceLedger(RalveDor.Invoice i)
        {
            if (i?.Dt_Details == null) return;

            bool hasGoods = false;
            bool hasRawMaterial = false;
            bool hasSalesService = false;
            bool hasServiceOrConsumable = false;
            foreach (DataRow row in i.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;

                ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(GetIntColumn(row, UiStrings.UnitIdField()));
                InvoiceLineKind kind = (InvoiceLineKind)GetIntColumn(row, UiStrings.LineKindField());
                // A row whose kind column holds the enum's default value gets its kind from the
                // item behavior. Composition types 1 and 2 act directly as the selection mode, and
                // any other value reads the row's selection mode column.
                if (kind == default(InvoiceLineKind) && behavior != null)
                {
                    int compositionType = GetCompositionType(row, behavior, i.InvoiceType, false);
                    int selectionMode = compositionType == 1 || compositionType == 2
                        ? compositionType
                        : GetIntColumn(row, UiStrings.SelectionModeField());
                    kind = behavior.ResolveLineKind(i.InvoiceType, (InvoicePickerSelectionMode)selectionMode);
                }

                // Every kind other than RawMaterial, Service, ConsumablePurchase and
                // OperationalOnly counts as goods, including a default kind that could not be
                // resolved.
                if (kind == InvoiceLineKind.RawMaterial)
                    hasRawMaterial = true;
                else if (kind != InvoiceLineKind.Service && kind != InvoiceLineKind.ConsumablePurchase
                         && kind != InvoiceLineKind.OperationalOnly)
                    hasGoods = true;

                // Services count as sales services only on invoice types that the net calculator
                // treats as sales-like.
                if (kind == InvoiceLineKind.Service && InvoiceNetCalculator.IsSalesLikeInvoiceType(i.InvoiceType))
                    hasSalesService = true;

                if (kind == InvoiceLineKind.Service || kind == InvoiceLineKind.ConsumablePurchase)
                    hasServiceOrConsumable = true;
            }

            if (hasGoods)
            {
                ResolveVatAccount();
                if (MelroliaInvoiceKinds.IsSale(i.InvoiceType) || i.InvoiceType == 3)
                    ResolveSuspenseAccount();
            }

            if (hasRawMaterial)
                _postingSettings.ResolveRequiredAccount(UiStrings.RawMaterialAccountKey(), UiStrings.RawMaterialAccountLabel(), 0, null, false);

            switch (i.InvoiceType)
            {
                // Types 0 and 6 are the ones ApplyAdvanceRevaluation treats as purchases. Type 6
                // differs here only in the label passed to the expense check.
                case 0:
                case 6:
                    if (hasServiceOrConsumable)
                        EnsureServiceExpenseAccounts(i);
                    if (i.TotalDiscount > 0m)
                        ResolveAdditionsAccount();
                    if (i.Expenses > 0m)
                    {
                        ResolveInvoiceExpenseAccount(i);
                        ThrowIfExpenseAccountMissing(i, i.InvoiceType == 6
                            ? UiStrings.PurchaseReturnExpensesNote()
                            : UiStrings.PurchaseExpensesNote());
                    }
                    break;

                // Types 1 and 3 share this branch. Type 3 also resolves a posting account when
                // goods or raw material are present.
                case 1:
                case 3:
                    if (hasSalesService)
                        ResolveFreightAccount();
                    if (hasGoods || hasRawMaterial)
                        ResolveReceivableAccount();
                    if (i.InvoiceType == 3 && (hasGoods || hasRawMaterial))
                        ResolvePostingAccount(0, false);
                    if (GetSafeAdditions(i) > 0m)
                        ResolvePayableAccount();
                    if (i.TotalDiscount > 0m)
                        ResolveDiscountGivenAccount();
                    // Expenses with bearer id 1 resolve the note account, and those with bearer id
                    // 2 resolve withholding and must also pass the cash box check.
                    if (i.ExpensesBearerId == 1 && i.Expenses > 0m)
                        ResolveNoteAccount(i);
                    if (i.ExpensesBearerId == 2 && i.Expenses > 0m)
                    {
                        ResolveWithholdingAccount();
                        ThrowIfExpenseAccountMissing(i, UiStrings.SalesExpensesNote());
                    }
                    break;

                case 4:
                    ResolveTaxPayableAccount();
                    break;

                case 5:
                    ResolveProjectWipAccount(i.CenterID);
                    break;

                // Freight is resolved for type 7 whenever the details table has any rows at all.
                // Rows.Count also counts rows marked deleted.
                case 7:
                    if (hasSalesService || i.Dt_Details.Rows.Count > 0)
                        ResolveFreightAccount();
                    if (GetSafeAdditions(i) > 0m)
                        ResolvePayableAccount();
                    if (i.ExpensesBearerId == 1 && i.Expenses > 0m)
                        ResolveNoteAccount(i);
                    if (i.TotalDiscount > 0m)
                        ResolveDiscountGivenAccount();
                    if (i.ExpensesBearerId == 2 && i.Expenses > 0m)
                    {
                        ResolveWithholdingAccount();
                        ThrowIfExpenseAccountMissing(i, UiStrings.SalesReturnExpensesNote());
                    }
                    break;
            }
        }

        /// <summary>
        /// Both parameters are ignored, and the default expense account is always resolved from
        /// posting settings.
        /// </summary>
        private int ResolveDefaultExpenseAccount(RalveDor.Invoice invoice, DataRow headerRow)
        {
            return _postingSettings.ResolveRequiredAccount(
                UiStrings.DefaultExpenseAccountKey(),
                UiStrings.DefaultExpenseAccountLabel(),
                0,
                null,
                false);
        }

        /// <summary>
        /// Resolves the default expense account only when at least one service or consumable row
        /// has neither its own expense account column nor a default from its item behavior.
        /// </summary>
        private void EnsureServiceExpenseAccounts(RalveDor.Invoice i)
        {
            if (i?.Dt_Details == null) return;

            foreach (DataRow row in i.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;

                InvoiceLineKind kind = (InvoiceLineKind)GetIntColumn(row, UiStrings.LineKindField());
                if (kind != InvoiceLineKind.Service && kind != InvoiceLineKind.ConsumablePurchase)
                    continue;

                if (GetIntColumn(row, UiStrings.ExpenseAccountIdField()) > 0)
                    continue;

                ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(GetIntColumn(row, UiStrings.UnitIdField()));
                if (behavior != null && behavior.DefaultExpenseAccID > 0)
                    continue;

                ResolveDefaultExpenseAccount(i, row);
            }
        }

        /// <summary>
        /// Rewrites posting lines on non-monetary accounts to plain base-currency lines. Lines on
        /// monetary accounts keep their foreign amounts. The method does nothing when the invoice,
        /// its currencies or its lines are missing, or when the invoice is already in base
        /// currency.
        /// </summary>
        private void ConvertForeignCurrencyLines(
            RalveDor.Invoice i,
            List<Regs.RegPostingLine> lines,
            List<PaymentSettlementLine> materialBuckets,
            MySqlTransaction tx)
        {
            if (i == null || lines == null || lines.Count == 0)
                return;

            int currencyId = i.CurrencyID ?? 0;
            int baseCurrencyId = i.BaseCurrencyID ?? 0;
            if (currencyId <= 0 || baseCurrencyId <= 0 || currencyId == baseCurrencyId) return;

            // The party account, the cash box and each settlement bucket's accounts are always
            // treated as monetary without a lookup.
            HashSet<int> monetary = new HashSet<int>();
            if (i.AccID.GetValueOrDefault() > 0) monetary.Add(i.AccID.Value);
            if (i.CashBoxID.GetValueOrDefault() > 0) monetary.Add(i.CashBoxID.Value);
            if (materialBuckets != null)
            {
                foreach (PaymentSettlementLine bucket in materialBuckets)
                {
                    if (bucket == null) continue;
                    if (bucket.SettlementAccountID > 0) monetary.Add(bucket.SettlementAccountID);
                    if (bucket.CashBoxID > 0) monetary.Add(bucket.CashBoxID);
                }
            }

            // Despite its name, monetaryIds holds the accounts not yet known to be monetary. These
            // are the candidates that the query checks.
            List<int> monetaryIds = lines
                .Where(x => x != null && x.AccID.HasValue && !monetary.Contains(x.AccID.Value))
                .Select(x => x.AccID ?? 0).Distinct().ToList();

            // Without a transaction the lookup is skipped, so every account outside the fixed set
            // is converted to base currency.
            if (monetaryIds.Count > 0 && tx != null)
            {
                string sql = UiStrings.MonetaryAccountsQueryStart()
                    + string.Join(UiStrings.CommaSeparator(), monetaryIds.Select(x => x.ToString()))
                    + UiStrings.MonetaryAccountsQueryEnd();

                // Each id returned by the query is added to the monetary set, and lines on those
                // accounts are then left untouched.
                using (MySqlCommand cmd = new MySqlCommand(sql, tx.Connection, tx))
                using (MySqlDataReader mr = cmd.ExecuteReader())
                {
                    while (mr.Read()) monetary.Add(Convert.ToInt32(mr[0]));
                }
            }

            foreach (Regs.RegPostingLine line in lines)
            {
                if (line == null || !line.AccID.HasValue) continue;
                if (monetary.Contains(line.AccID.Value)) continue;
                // Rate 1 and zeroed foreign amounts turn the line into a pure base-currency line.
                line.CurrencyID = baseCurrencyId;
                line.BaseCurrencyID = baseCurrencyId;
                line.ExchangeRate = 1m;
                line.DebitFC = 0m;
                line.CreditFC = 0m;
            }
        }

        /// <summary>
        /// Returns the per-row revaluation share filled in by ApplyAdvanceRevaluation, or 0 for a
        /// null row or a row without a share.
        /// </summary>
        private decimal GetAdvanceRateShare(DataRow row)
        {
            return row != null && _advanceRateShareByRow.TryGetValue(row, out decimal share) ? share : 0m;
        }

        /// <summary>
        /// When a foreign-currency invoice settles against an earlier advance booked at a different
        /// rate, computes the base-currency difference and spreads it over the detail rows. It also
        /// records an AdvanceApplication and adds a warning. State from the previous call is
        /// cleared first, so a skipped invoice leaves no shares.
        /// </summary>
        private void ApplyAdvanceRevaluation(RalveDor.Invoice i, MySqlTransaction tx)
        {
            _advanceApplication = null;
            _advanceRateShareByRow.Clear();
            if (i?.Dt_Details == null || tx == null || IsSaleOrPayModeAdvanced(i)) return;

            int invoiceType = i.InvoiceType;
            bool isPurchase = invoiceType == 0 || invoiceType == 6;
            bool isSale = invoiceType == 1 || invoiceType == 7;
            // Only types 0 and 6 (purchase) and 1 and 7 (sale) are handled, and only when the pay
            // type is non-zero.
            if (!isPurchase && !isSale || i.InvoicePayType == 0) return;

            int partyAccountId = i.AccID.GetValueOrDefault();
            int currencyId = i.CurrencyID.GetValueOrDefault();
            int baseCurrencyId = i.BaseCurrencyID.GetValueOrDefault();
            decimal invoiceRate = i.ExchangeRate;
            if (partyAccountId <= 0 || currencyId <= 0 || baseCurrencyId <= 0
                || currencyId == baseCurrencyId || invoiceRate <= 0m) return;

            // Sales add additions and bearer-1 expenses to the total, and purchases use the total
            // alone. Both then subtract the discount and the amount already paid, with negatives
            // clamped to 0. An open amount of 0.01 or less stops here.
            decimal openAmount = (isPurchase
                    ? i.TotalAmount
                    : i.TotalAmount + GetSafeAdditions(i) + (i.ExpensesBearerId == 1 && i.Expenses > 0m ? i.Expenses : 0m))
                - Math.Max(0m, i.TotalDiscount)
                - Math.Max(0m, i.PaidAmount);
            if (openAmount <= 0.01m) return;

            string accountType;
            using (MySqlCommand cmd = new MySqlCommand(UiStrings.AccountTypeQuery(), tx.Connection, tx))
            {
                cmd.Parameters.Add(new MySqlParameter(UiStrings.AccountIdParameter(), MySqlDbType.Int32) { Value = partyAccountId });
                object value = cmd.ExecuteScalar();
                accountType = value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
            }

            DateTime invoiceDate = (i.InvoiceDate ?? DateTime.Now).Date;
            (decimal balanceFC, decimal balanceBC) = new InvoiceSettlementFxService(new DatabaseAccess())
                .ReadAccountForeignBalance(partyAccountId, currencyId, i.FiscalYearID, invoiceDate, i.InvoiceRef, tx);
            // The balance must be non-zero, with foreign and base amounts of the same sign, and
            // must count as a non-monetary advance for the account type. A purchase needs a
            // positive foreign balance and a sale a negative one.
            if (Math.Abs(balanceFC) < 0.000001m || Math.Sign(balanceFC) != Math.Sign(balanceBC)) return;
            if (!CurrencyRevaluationService.IsNonMonetaryAdvanceBalance(accountType, balanceFC)) return;
            if (isPurchase && balanceFC < 0m) return;
            if (isSale && balanceFC > 0m) return;

            decimal advanceFC = Math.Abs(balanceFC);
            // The advance rate is base over foreign balance, rounded to 7 places. For example, 300
            // base over 100 foreign gives 3.0.
            decimal advanceRate = Math.Round(balanceBC / balanceFC, 7, MidpointRounding.AwayFromZero);
            if (advanceRate <= 0m) return;

            // Coverage is capped by both the advance and the open amount converted at the invoice
            // rate. With an open amount of 640 at a rate of 3.2, 200 is open in foreign currency,
            // so a 100 advance covers 100.
            decimal coveredFC = Math.Round(Math.Min(advanceFC, openAmount / invoiceRate), 6, MidpointRounding.AwayFromZero);
            if (coveredFC <= 0.000001m) return;

            // The difference is the covered amount valued at the invoice rate minus the same
            // amount at the advance rate. With the numbers above this is 100 × 3.2 − 100 × 3.0 =
            // 20. Differences under 0.01 are ignored.
            decimal deltaBC = MelroliaDecimalPrecision.RoundToMoney(coveredFC * invoiceRate - coveredFC * advanceRate);
            if (Math.Abs(deltaBC) < 0.01m) return;

            var rows = i.Dt_Details.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Select(CreateRowValuePair)
                .Where(x => x.Value > 0m)
                .ToList();
            decimal weightSum = rows.Sum(x => x.Value);
            // The difference is not spread when no row has a positive value or when its size would
            // reach the sum of the row values.
            if (rows.Count == 0 || weightSum <= 0m || Math.Abs(deltaBC) >= weightSum) return;

            decimal assigned = 0m;
            for (int k = 0; k < rows.Count; k++)
            {
                // Non-last rows get 4-place proportional shares, and the last row takes the
                // remainder so the shares add up to exactly deltaBC.
                decimal share = k == rows.Count - 1
                    ? deltaBC - assigned
                    : Math.Round(deltaBC * rows[k].Value / weightSum, 4, MidpointRounding.AwayFromZero);
                assigned += share;
                _advanceRateShareByRow[rows[k].Row] = share;
            }

            _advanceApplication = new AdvanceApplication
            {
                PartyAccountId = partyAccountId,
                CurrencyId = currencyId,
                IsPurchase = isPurchase,
                AdvanceFC = advanceFC,
                CoveredFC = coveredFC,
                AdvanceRate = advanceRate,
                InvoiceRate = invoiceRate,
                DeltaBC = deltaBC
            };

            _warnings.Add(UiStrings.AdvanceWarningPrefix() + coveredFC.ToString(UiStrings.QuantityFormat())
                + UiStrings.AdvanceWarningRatePart() + advanceRate.ToString(UiStrings.RateFormat())
                + UiStrings.AdvanceWarningInvoiceRatePart() + invoiceRate.ToString(UiStrings.RateFormat())
                + UiStrings.AdvanceWarningSidePart() + (isPurchase ? UiStrings.PurchaseWord() : UiStrings.SalesWord())
                + (deltaBC > 0m ? UiStrings.GainWord() : UiStrings.LossWord())
                + UiStrings.AmountSeparator() + Math.Abs(deltaBC).ToString(UiStrings.MoneyFormat())
                + UiStrings.AdvanceWarningSuffix());
        }

        /// <summary>
        /// Picks the cost center in this order: the row's own positive center, then the suggested
        /// center if it is a project center, then the behavior's default, then any positive
        /// suggested center, and finally null.
        /// </summary>
        private int? ResolveCostCenterId(DataRow row, ResolvedInvoiceItemBehavior behavior, int? suggestedCCID)
        {
            int rowCenterId = GetIntColumn(row, UiStrings.CostCenterIdField());
            if (rowCenterId > 0)
                return rowCenterId;
            if (suggestedCCID.HasValue && suggestedCCID.Value > 0 && IsProjectCenterCached(suggestedCCID.Value))
                return suggestedCCID.Value;
            if (behavior.DefaultCostCenterID > 0)
                return behavior.DefaultCostCenterID;
            if (suggestedCCID.HasValue && suggestedCCID.Value > 0)
                return suggestedCCID.Value;
            return null;
        }

        /// <summary>
        /// Produces the prefix and item code joined by the pay-type separator, with the name
        /// separator and name appended when a name is present.
        /// </summary>
        private string BuildLedgerKey(string prefix, DataRow row)
        {
            string code = GetStringColumn(row, UiStrings.ItemCodeField());
            string name = GetStringColumn(row, UiStrings.ItemNameField());
            if (!string.IsNullOrWhiteSpace(name))
                return prefix + UiStrings.PayTypeSeparator() + code + UiStrings.NameSeparator() + name;
            return prefix + UiStrings.PayTypeSeparator() + code;
        }

        private string BuildCompositionNote(DataRow row, InvoiceCompositionUsage usage)
        {
            string label = BuildLedgerKey(UiStrings.CompositionNotePrefix(), row);
            // Notes are trimmed and added with the same separator, and blank notes add nothing.
            string notes = string.IsNullOrWhiteSpace(usage.Notes)
                ? string.Empty
                : UiStrings.PayTypeSeparator() + usage.Notes.Trim();
            return label + notes;
        }

        /// <summary>
        /// Writes the value only when the column exists, the value is positive and the current cell
        /// is DBNull or not above zero, so an existing positive id is never overwritten.
        /// </summary>
        private void SetIntIfMissing(DataRow row, string column, int value)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column) || value <= 0)
                return;
            if ((row[column] == DBNull.Value ? 0 : Convert.ToInt32(row[column])) <= 0)
                row[column] = value;
        }

        private void EnsureDetailColumns(DataTable table)
        {
            (string Name, Type Type)[] columns =
            {
                (UiStrings.ItemTypeField(), typeof(int)),
                (UiStrings.LineKindField(), typeof(int)),
                (UiStrings.SelectionModeField(), typeof(int)),
                (UiStrings.ComponentItemIdField(), typeof(int)),
                (UiStrings.ParentLineIdField(), typeof(int)),
                (UiStrings.AffectsStockField(), typeof(bool)),
                (UiStrings.BatchRequiredField(), typeof(bool)),
                (UiStrings.ExpiryRequiredField(), typeof(bool)),
                (UiStrings.CountryOriginRequiredField(), typeof(bool)),
                (UiStrings.ManufacturerRequiredField(), typeof(bool)),
                (UiStrings.SupplierRequiredField(), typeof(bool)),
                (UiStrings.InventoryAccountIdField(), typeof(int)),
                (UiStrings.ExpenseAccountIdField(), typeof(int)),
                (UiStrings.CostCenterIdField(), typeof(int)),
                (UiStrings.IsCompositeField(), typeof(bool)),
                (UiStrings.CompositionNotesField(), typeof(string)),
                (UiStrings.RateShareIdsField(), typeof(string)),
                (UiStrings.BatchNoField(), typeof(string)),
                (UiStrings.ExpiryDateField(), typeof(DateTime)),
                (UiStrings.CountryOriginField(), typeof(string)),
                (UiStrings.QuantityField(), typeof(decimal)),
                (UiStrings.NetTotalField(), typeof(decimal)),
                (UiStrings.TotalCostField(), typeof(decimal)),
                (UiStrings.UnitCostField(), typeof(decimal))
            };

            foreach ((string Name, Type Type) column in columns)
            {
                // Missing columns are added with the listed type. Existing columns are left as
                // they are, whatever their type.
                if (!table.Columns.Contains(column.Name))
                    table.Columns.Add(column.Name, column.Type);
            }
        }

        /// <summary>
        /// Counts how often each positive id appears in the comma-separated rate share column. For
        /// example, "5,5,7" gives 5 → 2 and 7 → 1. Entries that are blank, not numeric or not
        /// positive are skipped.
        /// </summary>
        private static Dictionary<long, decimal> ParseRateShareIds(DataRow row)
        {
            Dictionary<long, decimal> result = new Dictionary<long, decimal>();
            foreach (string part in GetStringColumn(row, UiStrings.RateShareIdsField())
                         .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (long.TryParse(part.Trim(), out long id) && id > 0L)
                {
                    result.TryGetValue(id, out decimal count);
                    result[id] = count + 1m;
                }
            }
            return result;
        }
    }
}
