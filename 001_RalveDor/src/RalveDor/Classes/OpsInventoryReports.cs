using RalveDor.AppForms.Settings;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.Classes
{
    /// <summary>
    /// تقارير العمليات والمبيعات والمشتريات والمخزون
    /// </summary>
    public class OpsInventoryReports : Classes.Classes_General.ClsStatic
    {
        /// <summary>
        /// Settings role keys for the inventory accounts. A role value read from a valuation row is
        /// used as an index into this array and into InventoryRoleNames, so both arrays must keep
        /// the same length and order. ResolveInventoryRoleAccounts also returns one account id per
        /// key, in this same order.
        /// </summary>
        static readonly string[] InventoryRoleKeys = { UiStrings.BBn(), UiStrings.BBj(), UiStrings.BBl() };
        /// <summary>
        /// Display labels that line up index-for-index with InventoryRoleKeys. They are written
        /// into valuation rows and used as the role labels in the reconciliation by-account table.
        /// </summary>
        static readonly string[] InventoryRoleNames = { UiStrings.lFL(), UiStrings.lFl(), UiStrings.lFM() };

        /// <summary>
        /// Settings role keys whose accounts make up the COGS side of ReconcileInventoryWithLedger.
        /// Several keys can resolve to the same account, and in that case they are listed together
        /// on that account's row.
        /// </summary>
        static readonly string[] CogsRoleKeys = { UiStrings.huK(), UiStrings.BBk(), UiStrings.BBm(), UiStrings.htf(), UiStrings.HJU() };

        /// <summary>
        /// Entry-number text for recost entries. It is declared here but not read anywhere in this
        /// class.
        /// </summary>
        const string RecostEntryNoPaper = "COST-RECOST";
        /// <summary>
        /// Entry-number text for cost-layer activation entries. Like RecostEntryNoPaper, it is not
        /// read anywhere in this class.
        /// </summary>
        const string LayerActivationEntryNoPaper = "COST-LAYERS";

        /// <summary>
        /// Public settings key for the reconciliation tolerance base. ReadToleranceBase reads its
        /// value through UiStrings.Dzs(), not through this constant.
        /// </summary>
        public const string ReconciliationToleranceBaseSettingKey = "Reconciliation.Tolerance.Base";

        /// <summary>
        /// Upper bound for both the configured tolerance base and any computed tolerance. With the
        /// per-line rate, 2000 or more lines already reach this cap (2000 × 0.0005 = 1.00).
        /// </summary>
        const decimal ReconciliationToleranceCap = 1.00m;
        /// <summary>
        /// Tolerance added per posted or valued line. For example, 300 lines give 0.15, which
        /// replaces a 0.01 base because ComputeTolerance takes the larger of the two.
        /// </summary>
        const decimal ReconciliationTolerancePerLine = 0.0005m;

        /// <summary>
        /// Returns the cost-center restriction for the given table alias. When a center is locked,
        /// it adds an equality on that center id. The id is formatted with the invariant culture
        /// and written straight into the text, so it is never culture-dependent.
        /// </summary>
        internal static string BuildCostCenterScope(string alias)
        {
            // A blank or null alias gives unqualified column references. Otherwise the trimmed
            // alias is followed by the UiStrings.El() separator.
            string prefix = string.IsNullOrWhiteSpace(alias) ? string.Empty : alias.Trim() + UiStrings.El();
            // Only a positive locked id narrows the scope. With zero or a negative value, the
            // center clause is left out and only the base part is returned.
            int center = DaqiqCostCenterScope.LockedCenterId;
            // The id becomes part of the SQL text instead of a parameter. This is why the same
            // string can be reused across queries that have different parameter lists.
            string centerClause = center > 0 ? UiStrings.bSd() + prefix + UiStrings.lcy() + center.ToString(CultureInfo.InvariantCulture) : string.Empty;
            // The alias prefix appears twice in the base clause, so both column references in it
            // are qualified with the same alias.
            return UiStrings.bSe() + prefix + UiStrings.lcZ() + prefix + UiStrings.lcz() + centerClause;
        }

        /// <summary>
        /// Puts the UiStrings.axl() joiner in front of the cost-center scope so it can be appended
        /// after an existing condition.
        /// </summary>
        private static string CostCenterScopeAnd(string alias)
        {
            return UiStrings.axl() + BuildCostCenterScope(alias);
        }

        /// <summary>
        /// Combines the sale-kind scope from DaqiqInvoiceKinds with the cost-center restriction,
        /// both for the same alias.
        /// </summary>
        private static string SaleScopeWithCostCenter(string alias)
        {
            return DaqiqInvoiceKinds.SaleScopeClause(alias) + CostCenterScopeAnd(alias);
        }

        /// <summary>
        /// Adds the non-gift line condition on top of SaleScopeWithCostCenter. Reports built on it
        /// leave gift lines out of their row selection and show gift amounts only through their
        /// separate gift-money expressions.
        /// </summary>
        private static string SaleScopeNonGift(string alias)
        {
            return SaleScopeWithCostCenter(alias) + UiStrings.axl() + DaqiqInvoiceKinds.NonGiftLine(alias);
        }

        /// <summary>
        /// Common CTE text that the forecast and historical-analysis queries place after
        /// UiStrings.leh(). It is rebuilt on every access, so it always reflects the current locked
        /// cost center.
        /// </summary>
        private static string ForecastInvoiceLinesCte
        {
            get
            {
                // The type-name expression and the cost-center scope both use the alias
                // UiStrings.cYB(), so the CTE body must use that same alias.
                return UiStrings.lDA() + DaqiqInvoiceKinds.TypeNameCase(UiStrings.cYB(), null) + UiStrings.lDa() + BuildCostCenterScope(UiStrings.cYB()) + UiStrings.lDB();
            }
        }

        /// <summary>
        /// Returns the column as an int, or 0 when it is DBNull. Callers therefore cannot tell a
        /// stored zero from a missing value. Conversion errors for non-numeric content still
        /// propagate.
        /// </summary>
        private static int ReadInt(System.Data.DataRow row, string column)
        {
            if (row[column] != DBNull.Value)
            {
                return Convert.ToInt32(row[column]);
            }

            return 0;
        }

        /// <summary>
        /// Like ReadInt, but returns null for DBNull so that callers can tell a missing value from
        /// zero.
        /// </summary>
        private static int? ReadNullableInt(System.Data.DataRow row, string column)
        {
            if (row[column] != DBNull.Value)
            {
                return Convert.ToInt32(row[column]);
            }

            return default(int?);
        }

        /// <summary>
        /// Returns the column as a decimal, or 0 when it is DBNull. Cost and quantity sums rely on
        /// this so that missing values add nothing instead of throwing.
        /// </summary>
        private static decimal ReadDecimal(System.Data.DataRow row, string column)
        {
            if (row[column] != DBNull.Value)
            {
                return Convert.ToDecimal(row[column]);
            }

            return 0m;
        }

        /// <summary>
        /// Returns null for DBNull. The layer sorts turn null into DateTime.MinValue, so undated
        /// rows sort first.
        /// </summary>
        private static DateTime? ReadNullableDate(System.Data.DataRow row, string column)
        {
            if (row[column] != DBNull.Value)
            {
                return Convert.ToDateTime(row[column]);
            }

            return default(DateTime?);
        }

        /// <summary>
        /// Reads the base currency from the first row of the UiStrings.lDb() query. Each call runs
        /// the query again, so callers that stamp several tables query it once per table.
        /// </summary>
        private CurrencyInfo LoadBaseCurrency()
        {
            DataTable t = new DataTable();
            // Runs without parameters. An empty result falls through to the default currency
            // further down.
            DatabaseAccess.GetData(UiStrings.lDb(), null, t);
            // Only the first row is used. Any further rows are ignored.
            if (t.Rows.Count > 0)
            {
                DataRow row = t.Rows[0];
                return new CurrencyInfo
                {
                    CurrencyID = row[UiStrings.iO()] == DBNull.Value ? 1 : Convert.ToInt32(row[UiStrings.iO()]),
                    CurrencyCode = row[UiStrings.nG()] == DBNull.Value ? UiStrings.iI() : row[UiStrings.nG()].ToString(),
                    CurrencyName = row[UiStrings.mu()] == DBNull.Value ? UiStrings.iI() : row[UiStrings.mu()].ToString(),
                    Symbol = t.Columns.Contains(UiStrings.bPx()) && row[UiStrings.bPx()] != DBNull.Value ? row[UiStrings.bPx()].ToString() : null
                };
            }

            // Default used when no currency row exists: id 1, with code and name both set to the
            // UiStrings.iI() text and no symbol.
            return new CurrencyInfo { CurrencyID = 1, CurrencyCode = UiStrings.iI(), CurrencyName = UiStrings.iI(), Symbol = null };
        }

        /// <summary>
        /// Makes sure the three base-currency columns exist, then writes the same currency id, code
        /// and name into every row. A null table is ignored, and an empty table only gains the
        /// columns.
        /// </summary>
        private void ApplyBaseCurrency(System.Data.DataTable table)
        {
            if (table == null)
            {
                return;
            }

            // Columns are added only when missing. Tables whose query already returns these
            // columns keep their own column types, and the values are overwritten below.
            if (!table.Columns.Contains(UiStrings.io()))
            {
                table.Columns.Add(UiStrings.io(), typeof(int));
            }

            if (!table.Columns.Contains(UiStrings.ne()))
            {
                table.Columns.Add(UiStrings.ne(), typeof(string));
            }

            if (!table.Columns.Contains(UiStrings.nE()))
            {
                table.Columns.Add(UiStrings.nE(), typeof(string));
            }

            // The currency is loaded once for the table, so every row gets the same values.
            CurrencyInfo currency = LoadBaseCurrency();
            foreach (System.Data.DataRow row in table.Rows)
            {
                row[UiStrings.io()] = currency.CurrencyID;
                row[UiStrings.ne()] = currency.CurrencyCode;
                row[UiStrings.nE()] = currency.CurrencyName;
            }
        }

        /// <summary>
        /// يملأ عمود الكمية المتاحة لكل صنف (لكل مخزن أو إجمالي كل المخازن).
        /// </summary>
        private void FillStockQuantity(System.Data.DataTable table, string column, bool acrossStores)
        {
            // Nothing is done for a null or empty table, or one without the unit-id column. In
            // those cases the target column is not created either.
            if (table == null || table.Rows.Count == 0 || !table.Columns.Contains(UiStrings.UnitIdField()))
            {
                return;
            }

            // Collects each distinct positive unit id. Null, zero and negative ids are skipped, so
            // those rows later get 0 stock because no lookup matches them.
            List<int> ids = table.AsEnumerable()
                .Where(x => x[UiStrings.UnitIdField()] != DBNull.Value)
                .Select(x => Convert.ToInt32(x[UiStrings.UnitIdField()]))
                .Where(id => id > 0).Distinct().ToList();
            // If no row has a usable id, the stock query is skipped and no column is added.
            if (ids.Count == 0)
            {
                return;
            }

            // Creates one named Int32 parameter per id (prefix UiStrings.lDC() plus the index), so
            // the id list is bound and never formatted into the text.
            List<MySqlParameter> ps = new List<MySqlParameter>();
            List<string> names = new List<string>();
            for (int i = 0; i < ids.Count; i++)
            {
                string pn = UiStrings.lDC() + i.ToString();
                names.Add(pn);
                ps.Add(new MySqlParameter(pn, MySqlDbType.Int32) { Value = ids[i] });
            }

            // The parameter names are joined with UiStrings.ld() between the two fixed parts of
            // the stock query. With three ids, the list is the prefix followed by 0, 1 and 2.
            string sql = UiStrings.lDc() + string.Join(UiStrings.ld(), names) + UiStrings.lDD();
            DataTable stock = new DataTable();
            DatabaseAccess.GetData(sql, ps.ToArray(), stock);

            // Per unit/store stock. The query must return at most one row for each pair, because
            // ToDictionary throws on a repeated key. A null id or store becomes 0 in the key.
            Dictionary<Tuple<int, int>, decimal> byStore = stock.AsEnumerable().ToDictionary(
                x => Tuple.Create(
                    x[UiStrings.UnitIdField()] == DBNull.Value ? 0 : Convert.ToInt32(x[UiStrings.UnitIdField()]),
                    x[UiStrings.hW()] == DBNull.Value ? 0 : Convert.ToInt32(x[UiStrings.hW()])),
                x => x[UiStrings.cUK()] != DBNull.Value ? Convert.ToDecimal(x[UiStrings.cUK()]) : 0m);
            // Per-item stock is the sum over all stores. For example, 4 in store 1 plus 6 in store
            // 2 gives 10 for that unit.
            Dictionary<int, decimal> byItem = stock.AsEnumerable()
                .GroupBy(x => x[UiStrings.UnitIdField()] != DBNull.Value ? Convert.ToInt32(x[UiStrings.UnitIdField()]) : 0)
                .ToDictionary(g => g.Key, g => g.Sum(x => x[UiStrings.cUK()] != DBNull.Value ? Convert.ToDecimal(x[UiStrings.cUK()]) : 0m));

            // When the target column is missing, it is created while the first row is processed.
            // Every row then receives a value, and 0 is used when no lookup matches.
            foreach (System.Data.DataRow row in table.Rows)
            {
                int itemId = row[UiStrings.UnitIdField()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.UnitIdField()]);
                // Tables without a store column, or rows with a null store, look up store 0. In
                // per-store mode, that only matches stock rows whose store is also 0 or null.
                int storeId = row.Table.Columns.Contains(UiStrings.hW()) && row[UiStrings.hW()] != DBNull.Value ? Convert.ToInt32(row[UiStrings.hW()]) : 0;
                decimal itemTotal, storeTotal;
                // acrossStores picks the summed per-item figure. Otherwise the exact unit/store
                // pair is used. A missing key gives 0 rather than leaving the previous value.
                decimal value = acrossStores
                    ? (byItem.TryGetValue(itemId, out itemTotal) ? itemTotal : 0m)
                    : (byStore.TryGetValue(Tuple.Create(itemId, storeId), out storeTotal) ? storeTotal : 0m);
                // This check runs for every row, but it only adds the column once.
                if (!row.Table.Columns.Contains(column))
                {
                    row.Table.Columns.Add(column, typeof(decimal));
                }
                row[column] = value;
            }
        }

        /// <summary>
        /// An explicit method always wins. Otherwise the method is derived from
        /// AppCostSettings.CurrentPolicy, so it follows the current setting at the time of the
        /// call.
        /// </summary>
        private Item.CostMethod ResolveCostMethod(Item.CostMethod? preferred)
        {
            if (preferred.HasValue)
            {
                return preferred.Value;
            }

            Item.CostMethod method;
            // Both last-purchase policies map to Last. The per-store and global difference is
            // handled separately by UsesGlobalPolicy.
            switch (AppCostSettings.CurrentPolicy)
            {
                case AppCostPolicy.FifoPerStore: method = Item.CostMethod.FIFO; break;
                case AppCostPolicy.LastPurchasePerStore: method = Item.CostMethod.Last; break;
                case AppCostPolicy.LastPurchaseGlobal: method = Item.CostMethod.Last; break;
                case AppCostPolicy.WeightedAverageGlobal: method = Item.CostMethod.Average; break;
                // Any policy not listed above, including PurPriceFallback, maps to FIFO here.
                // ResolveUnitCost returns the purchase price for PurPriceFallback before this
                // method is consulted.
                default: method = Item.CostMethod.FIFO; break;
            }
            return method;
        }

        /// <summary>
        /// True only when no method was requested and the policy is PurPriceFallback.
        /// ResolveUnitCost then returns the row's purchase price (or 0) without looking at any
        /// layers.
        /// </summary>
        private bool UsesPurchasePriceFallback(Item.CostMethod? preferred)
        {
            return !preferred.HasValue && AppCostSettings.CurrentPolicy == AppCostPolicy.PurPriceFallback;
        }

        /// <summary>
        /// An explicit method never counts as global. Such calls still try the per-store layers
        /// first.
        /// </summary>
        private bool UsesGlobalPolicy(Item.CostMethod? preferred)
        {
            if (preferred.HasValue)
            {
                return false;
            }

            // Only the two global policies skip the per-store fallback in ResolveUnitCost.
            return AppCostSettings.CurrentPolicy == AppCostPolicy.LastPurchaseGlobal || AppCostSettings.CurrentPolicy == AppCostPolicy.WeightedAverageGlobal;
        }

        /// <summary>
        /// سجل الفواتير - كل الفواتير في فترة مع الأصناف
        /// </summary>
        public System.Data.DataTable GetInvoicesRegister(DateTime dateFrom, DateTime dateTo, int? invoiceType = null, int? payType = null, int? userId = null, int? storeId = null, int? accountId = null)
        {
            // The table is created with the UiStrings.lDd() name. GetData fills its columns from
            // the query.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lDd());

            // The end date is sent as midnight of the day after dateTo, so rows with any time of
            // day on dateTo still fall before it. Each unused optional filter is sent as DBNull.
            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter(UiStrings.kXZ(), MySqlDbType.Int32) { Value = invoiceType.HasValue ? (object)invoiceType.Value : DBNull.Value },
                new MySqlParameter(UiStrings.lDE(), MySqlDbType.Int32) { Value = payType.HasValue ? (object)payType.Value : DBNull.Value },
                new MySqlParameter(UiStrings.aDT(), MySqlDbType.Int32) { Value = userId.HasValue ? (object)userId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.CPV(), MySqlDbType.Int32) { Value = accountId.HasValue ? (object)accountId.Value : DBNull.Value }
            };

            // Base-money expressions over the total and gift columns under alias UiStrings.wp().
            // Both are spliced into several aggregate positions of the query below.
            string typeFull = DaqiqInvoiceKinds.BaseMoney(UiStrings.wp(), UiStrings.TotalField());
            string typeGift = DaqiqInvoiceKinds.BaseMoney(UiStrings.wp(), UiStrings.ma());
            // The cost-center scope uses alias UiStrings.cYB(), so the query fragments around it
            // must bind that alias.
            string custFull = BuildCostCenterScope(UiStrings.cYB());
            // The statement is pure concatenation, and the order of the fragments fixes the output
            // columns. When the cost center is locked, its id is formatted into the text with the
            // invariant culture.
            string sql = UiStrings.lDe()
                + DaqiqInvoiceKinds.TypeNameCase(null, UiStrings.lDF()) + UiStrings.lDf() + typeFull
                + UiStrings.lDG() + typeGift + UiStrings.lDg()
                + typeFull + UiStrings.PayTypeSeparator() + typeGift + UiStrings.lDH() + custFull + UiStrings.lDh()
                + typeFull + UiStrings.lDI() + typeFull + UiStrings.lDi() + custFull + UiStrings.lDh()
                + typeGift + UiStrings.lDI() + typeGift + UiStrings.lDJ() + custFull + UiStrings.lDh()
                + typeFull + UiStrings.jIH() + typeGift + UiStrings.lDj()
                + typeFull + UiStrings.jIH() + typeGift + UiStrings.lDK()
                + (DaqiqCostCenterScope.LockedCenterId > 0 ? UiStrings.lDk() + DaqiqCostCenterScope.LockedCenterId.ToString(CultureInfo.InvariantCulture) : string.Empty) + UiStrings.lDL();
            // After this call, the invoice-type and pay-type codes in the result are turned into
            // display names by the helper calls that follow.
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            // Fills the UiStrings.mn() name column from the UiStrings.mO() code column. The
            // pay-type names come next the same way.
            App.ReportFormatHelper.FillInvoiceTypeNames(r, UiStrings.mO(), UiStrings.mn());
            App.ReportFormatHelper.FillInvoicePayTypeNames(r, UiStrings.mp(), UiStrings.mP());
            App.ReportFormatHelper.InitializeCurrencyInfo(r, null);
            // This step runs only if the query returned both the extra-label column and the
            // type-name column.
            if (r.Columns.Contains(UiStrings.lDl()) && r.Columns.Contains(UiStrings.mn()))
            {
                // The type-name column is unlocked and its length limit removed, so the extra
                // label can be appended even if GetData marked the column read-only or sized it to
                // the query result.
                r.Columns[UiStrings.mn()].ReadOnly = false;
                r.Columns[UiStrings.mn()].MaxLength = -1;
                foreach (DataRow lr in r.Rows)
                {
                    // DBNull becomes an empty string, and rows without a label keep their type
                    // name unchanged.
                    string gg = lr[UiStrings.lDl()] == DBNull.Value ? string.Empty : Convert.ToString(lr[UiStrings.lDl()]);
                    // Builds the display text as the type name, then the pay-type separator, the
                    // label, and the closing UiStrings.lDM() text.
                    if (gg.Length > 0)
                        lr[UiStrings.mn()] = Convert.ToString(lr[UiStrings.mn()]) + UiStrings.PayTypeSeparator() + gg + UiStrings.lDM();
                }
            }
            // Returns the raw query columns plus the filled name columns and the currency info
            // from InitializeCurrencyInfo.
            return r;
        }

        /// <summary>
        /// مبيعات حسب التصنيف
        /// </summary>
        public System.Data.DataTable GetSalesByItemCat(DateTime dateFrom, DateTime dateTo, int? storeId = null, int? categoryId = null, int? userId = null)
        {
            // Sales by category. The signed quantity and money expressions come from
            // DaqiqInvoiceKinds, and rows are limited by SaleScopeNonGift.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lDm());

            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32) { Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.aDT(), MySqlDbType.Int32) { Value = userId.HasValue ? (object)userId.Value : DBNull.Value }
            };

            // The signed sale expressions use an empty alias, so the whole statement refers to
            // unqualified columns.
            string qty = DaqiqInvoiceKinds.SignedSaleQuantity(UiStrings.EmptyValueText(), UiStrings.QuantityField());
            string money = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.TotalField());
            string moneyGift = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.ma());
            // The money and gift expressions appear in more than one aggregate slot. Keep these
            // fragments in matching positions when changing the text.
            string sql = UiStrings.lDN()
                + qty + UiStrings.lDn() + money + UiStrings.lDO() + moneyGift + UiStrings.lDo()
                + money + UiStrings.brE() + moneyGift + UiStrings.lDP() + qty + UiStrings.lDp()
                + money + UiStrings.lDQ() + qty + UiStrings.lDq() + SaleScopeNonGift(UiStrings.EmptyValueText()) + UiStrings.lDR();
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            App.ReportFormatHelper.InitializeCurrencyInfo(r, null);

            return r;
        }

        /// <summary>
        /// المشتريات حسب المورد
        /// </summary>
        public System.Data.DataTable GetPurchasesBySupplier(System.DateTime dateFrom, System.DateTime dateTo, int? accountID = null)
        {
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lDr());

            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter(UiStrings.CPV(), MySqlDbType.Int32) { Value = accountID.HasValue ? (object)accountID.Value : DBNull.Value }
            };

            // The signed purchase expressions mirror the sale variants used by the sales reports,
            // over the same total and gift columns.
            string money = DaqiqInvoiceKinds.SignedPurchaseMoney(UiStrings.EmptyValueText(), UiStrings.TotalField());
            string moneyGift = DaqiqInvoiceKinds.SignedPurchaseMoney(UiStrings.EmptyValueText(), UiStrings.ma());
            // The purchase scope and the cost-center scope are joined with the same empty alias.
            // An account filter of DBNull leaves every supplier in the result.
            string sql = UiStrings.lDS()
                + money + UiStrings.lDs() + moneyGift + UiStrings.lDT()
                + DaqiqInvoiceKinds.PurchaseScopeClause(UiStrings.EmptyValueText()) + CostCenterScopeAnd(UiStrings.EmptyValueText()) + UiStrings.lDt();
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            App.ReportFormatHelper.InitializeCurrencyInfo(r, null);
            return r;
        }

        /// <summary>
        /// المبيعات حسب العميل
        /// </summary>
        public System.Data.DataTable GetSalesByCustomer(System.DateTime dateFrom, System.DateTime dateTo, int? accountID = null)
        {
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lDU());

            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter(UiStrings.CPV(), MySqlDbType.Int32) { Value = accountID.HasValue ? (object)accountID.Value : DBNull.Value }
            };

            // Same money and gift expressions as GetSalesByItemCat, here grouped per customer
            // account.
            string money = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.TotalField());
            string moneyGift = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.ma());
            // SaleScopeNonGift keeps gift lines out of the selected rows, while the money
            // expressions still split the total and gift amounts into separate columns.
            string sql = UiStrings.lDu()
                + money + UiStrings.lDO() + moneyGift + UiStrings.lDo()
                + money + UiStrings.brE() + moneyGift + UiStrings.lDV()
                + SaleScopeNonGift(UiStrings.EmptyValueText()) + UiStrings.lDv();
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            App.ReportFormatHelper.InitializeCurrencyInfo(r, null);
            return r;
        }

        /// <summary>
        /// المبيعات حسب المندوب
        /// </summary>
        public System.Data.DataTable GetSalesByUser(DateTime dateFrom, DateTime dateTo, int? invoiceType = null, int? payType = null, int? userId = null)
        {
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lDW());

            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter(UiStrings.kXZ(), MySqlDbType.Int32) { Value = invoiceType.HasValue ? (object)invoiceType.Value : DBNull.Value },
                new MySqlParameter(UiStrings.lDE(), MySqlDbType.Int32) { Value = payType.HasValue ? (object)payType.Value : DBNull.Value },
                new MySqlParameter(UiStrings.aDT(), MySqlDbType.Int32) { Value = userId.HasValue ? (object)userId.Value : DBNull.Value }
            };

            // These overloads take two aliases: UiStrings.cYB() for the header and UiStrings.wp()
            // for the line. The later fragments must join those same aliases.
            string qty = DaqiqInvoiceKinds.SignedSaleQuantity(UiStrings.cYB(), UiStrings.wp(), UiStrings.QuantityField());
            string money = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.cYB(), UiStrings.wp(), UiStrings.TotalField());
            string moneyGift = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.cYB(), UiStrings.wp(), UiStrings.ma());
            // The scope uses the header alias, and the non-gift condition is added separately on
            // the line alias near the end of the statement.
            string sql = UiStrings.lDw() + qty + UiStrings.lDX() + money + UiStrings.lDx() + moneyGift + UiStrings.lDY()
                + money + UiStrings.lDy() + moneyGift + UiStrings.lDZ() + SaleScopeWithCostCenter(UiStrings.cYB()) + UiStrings.lDz()
                + DaqiqInvoiceKinds.NonGiftLine(UiStrings.wp()) + UiStrings.ldA();
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            App.ReportFormatHelper.FillInvoiceTypeNames(r, UiStrings.mO(), UiStrings.mn());
            App.ReportFormatHelper.FillInvoicePayTypeNames(r, UiStrings.mp(), UiStrings.mP());
            App.ReportFormatHelper.InitializeCurrencyInfo(r, null);
            return r;
        }

        /// <summary>
        /// ملخص المبيعات النقدية vs الآجلة
        /// </summary>
        public System.Data.DataTable GetCashVsCreditSummary(DateTime dateFrom, DateTime dateTo, int? invoiceType = null)
        {
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lda());

            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter(UiStrings.kXZ(), MySqlDbType.Int32) { Value = invoiceType.HasValue ? (object)invoiceType.Value : DBNull.Value }
            };

            // Cash versus credit: one money and one gift expression, grouped by pay type. The pay
            // type is turned into a name below.
            string money = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.TotalField());
            string moneyGift = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.ma());
            // Only the invoiceType filter is bound. Store, user and account are not parameters of
            // this report.
            string sql = UiStrings.ldB() + money + UiStrings.ldb() + moneyGift + UiStrings.ldC()
                + money + UiStrings.jIH() + moneyGift + UiStrings.ldc() + SaleScopeNonGift(UiStrings.EmptyValueText()) + UiStrings.ldD();
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            App.ReportFormatHelper.FillInvoicePayTypeNames(r, UiStrings.mp(), UiStrings.mP());
            App.ReportFormatHelper.InitializeCurrencyInfo(r, null);
            return r;
        }

        /// <summary>
        /// أول تاريخ لحركة صنف/مخزن.
        /// </summary>
        public DateTime? GetFirstTransactionDateForItem(int itemUnitId, int? storeId = null)
        {
            // Looks up the earliest transaction date for one unit, optionally in one store.
            string sql = UiStrings.ldd();
            List<MySqlParameter> ps = new List<MySqlParameter>
        {
            new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32){Value = itemUnitId},
            new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32){Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value}
        };
            // A scalar query, so only the first column of the first row matters.
            object v = DatabaseAccess.ExecuteScalar(sql, ps.ToArray());
            // Returns null both when no row comes back and when the aggregate itself is NULL.
            if (v == null || v == DBNull.Value) return null;
            return Convert.ToDateTime(v);
        }

        /// <summary>
        /// تقرير حركات الصنف مع الرصيد التراكمي.
        /// </summary>
        public System.Data.DataTable GetItemKardex_ByTransactions(DateTime dateFrom, DateTime dateTo, int itemUnitId, int? storeId = null)
        {
            // Builds the stock card for one unit. The query rows are processed in the order the
            // database returns them, and each row's running balance depends on that order.
            System.Data.DataTable kardex = new System.Data.DataTable(UiStrings.ldE());
            List<MySqlParameter> ps = new List<MySqlParameter>
        {
            new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime){Value = dateFrom.Date},
            new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime){Value = dateTo.Date.AddDays(1)},
            new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32){Value = itemUnitId},
            new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32){Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value},
        };
            // The movement query fills the table first. Any running-total columns that are still
            // missing are added right after.
            string sql = UiStrings.lde();
            DatabaseAccess.GetData(sql, ps.ToArray(), kardex);

            // ضمان الأعمدة المطلوبة
            if (!kardex.Columns.Contains(UiStrings.cuT())) kardex.Columns.Add(UiStrings.cuT(), typeof(decimal));
            // These columns are created as decimal only when the query did not supply them.
            // Columns that came from the query keep their own types.
            if (!kardex.Columns.Contains(UiStrings.ma())) kardex.Columns.Add(UiStrings.ma(), typeof(decimal));
            if (!kardex.Columns.Contains(UiStrings.cuZ())) kardex.Columns.Add(UiStrings.cuZ(), typeof(decimal));
            if (!kardex.Columns.Contains(UiStrings.cVJ())) kardex.Columns.Add(UiStrings.cVJ(), typeof(decimal));

            // Running quantity and running value both start at zero and are replaced by the
            // opening balance before dateFrom when one exists.
            decimal runningRegistered = 0m;
            decimal runningSequential = 0m;

            // The opening query takes only the start date, the unit and the store, so it covers
            // everything before the report period.
            System.Data.DataTable opening = new System.Data.DataTable();
            // Uses the same DBNull convention for the store as the main query, so both queries
            // apply the same store scope.
            DatabaseAccess.GetData(UiStrings.ldF(), new[] {
            new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
            new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId },
            new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value }
        }, opening);
            // When there is no opening row, both running figures start at zero.
            if (opening.Rows.Count > 0)
            {
                runningRegistered = opening.Rows[0][UiStrings.ldf()] == DBNull.Value ? 0m : Convert.ToDecimal(opening.Rows[0][UiStrings.ldf()]);
                runningSequential = opening.Rows[0][UiStrings.ldG()] == DBNull.Value ? 0m : Convert.ToDecimal(opening.Rows[0][UiStrings.ldG()]);
            }

            // Example: opening quantity 5 with a row of 3 in and 1 out gives a running quantity of
            // 7. Value is tracked in the same way from the in and out value columns.
            foreach (System.Data.DataRow row in kardex.Rows)
            {
                decimal inQ = row[UiStrings.cuS()] == DBNull.Value ? 0m : Convert.ToDecimal(row[UiStrings.cuS()]);
                decimal outQ = row[UiStrings.cus()] == DBNull.Value ? 0m : Convert.ToDecimal(row[UiStrings.cus()]);
                decimal inValue = row[UiStrings.cuu()] == DBNull.Value ? 0m : Convert.ToDecimal(row[UiStrings.cuu()]);
                decimal outValue = row[UiStrings.cuv()] == DBNull.Value ? 0m : Convert.ToDecimal(row[UiStrings.cuv()]);

                // A row with neither movement still repeats the previous balance, because DBNull
                // reads as zero.
                runningRegistered += (inQ - outQ);
                runningSequential += (inValue - outValue);

                // Three columns are written per row: the running quantity, the running value, and
                // the row's own net value, which goes into two columns.
                row[UiStrings.cuT()] = runningRegistered;
                row[UiStrings.cVJ()] = (inValue - outValue);
                row[UiStrings.ma()] = (inValue - outValue);
                row[UiStrings.cuZ()] = runningSequential;
            }
            return kardex;
        }

        /// <summary>
        /// يكتب قيمة عشرية في عمود مع تحويلها إلى نوع العمود.
        /// </summary>
        private static void SetNumeric(System.Data.DataRow row, string column, decimal value)
        {
            // Converts the decimal to whatever type the existing column has, so report tables can
            // hold double or float cost columns.
            var k = row.Table.Columns[column].DataType;
            if (k == typeof(decimal)){ row[column] = value; return; }
            if (k == typeof(double)){ row[column] = (double)value; return; }
            if (k == typeof(float)){ row[column] = (float)value; return; }
            if (k == typeof(object)){ row[column] = value; return; }
            // Any other type is handled by Convert.ChangeType. For an int column, the value is
            // rounded to the nearest integer, with halves going to the even neighbour.
            row[column] = Convert.ChangeType(value, k);
        }
        // ==================== تقارير المخازن ====================

        /// <summary>
        /// الرصيد الحالي للمخزون مع تكلفة الوحدة والقيمة
        /// </summary>
        public System.Data.DataTable GetStockOnHand(int? storeId = null, int? categoryId = null, int? itemUnitId = null, Item.CostMethod? preferredCostMethod = null)
        {
            // Returns one row per unit and store with quantity, unit cost and value. An empty
            // query result is returned unchanged, without currency columns.
            System.Data.DataTable qty = new System.Data.DataTable(UiStrings.ldg());

            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32){Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value},
                new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32){Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value},
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32){Value = itemUnitId.HasValue ? (object)itemUnitId.Value : DBNull.Value}
            };

            // The base query takes the store, category and unit filters. Quantity and cost are
            // overwritten further down.
            string sql = UiStrings.ldH();

            DatabaseAccess.GetData(sql, ps.ToArray(), qty);

            // This early return skips both costing and ApplyBaseCurrency.
            if (qty.Rows.Count == 0) return qty;

            // Replaces the query's quantity with the per-store balance from FillStockQuantity.
            // Rows whose unit/store pair has no stock row end up with 0.
            FillStockQuantity(qty, UiStrings.cUK(), false);

            // The distinct positive unit ids drive both the layer query and the consolidated-cost
            // query.
            List<int> costItemIds = qty.AsEnumerable()
                .Select(x => x[UiStrings.UnitIdField()] == DBNull.Value ? 0 : Convert.ToInt32(x[UiStrings.UnitIdField()]))
                .Where(id => id > 0).Distinct().ToList();
            // When no row has a usable id, no cost is computed and only the currency columns are
            // added.
            if (costItemIds.Count == 0)
            {
                ApplyBaseCurrency(qty);
                return qty;
            }
            // احضار كل حركات الأصناف المحددة دفعة واحدة
            List<MySqlParameter> ip = new List<MySqlParameter>();
            // The placeholder names use prefix UiStrings.Hmf() plus an index. The
            // consolidated-cost query below rebuilds parameters with the same names, because a
            // parameter object is not shared between the two commands.
            List<string> ph = new List<string>();
            for (int i = 0; i < costItemIds.Count; i++)
            {
                string pn = UiStrings.Hmf() + i;
                ph.Add(pn);
                ip.Add(new MySqlParameter(pn, MySqlDbType.Int32) { Value = costItemIds[i] });
            }
            // A single batch query returns the layer rows for every unit in the report, so costing
            // needs no query per row.
            string layerSql = UiStrings.ldh() + string.Join(UiStrings.ld(), ph) + UiStrings.ldI();
            DataTable batchCostRows = new DataTable(UiStrings.ldi());
            // The result is split two ways below: per unit and store, and per unit across all
            // stores.
            DatabaseAccess.GetData(layerSql, ip.ToArray(), batchCostRows);

            // Layers per unit/store, sorted by date (undated rows first) and then by the
            // UiStrings.bAb() column. The FIFO walks depend on this order.
            Dictionary<Tuple<int, int>, List<DataRow>> layersByStoreItem = batchCostRows.AsEnumerable()
                .Where(x => x[UiStrings.UnitIdField()] != DBNull.Value)
                .GroupBy(x => Tuple.Create(ReadInt(x, UiStrings.UnitIdField()), ReadInt(x, UiStrings.hW())))
                .ToDictionary(g => g.Key, g => g
                    .OrderBy(x => ReadNullableDate(x, UiStrings.cYU()) ?? DateTime.MinValue)
                    .ThenBy(x => ReadInt(x, UiStrings.bAb())).ToList());
            // The same rows grouped per unit across all stores, in the same order. Global policies
            // and fallbacks read from these lists.
            Dictionary<int, List<DataRow>> layersByItemGlobal = batchCostRows.AsEnumerable()
                .Where(x => x[UiStrings.UnitIdField()] != DBNull.Value)
                .GroupBy(x => ReadInt(x, UiStrings.UnitIdField()))
                .ToDictionary(g => g.Key, g => g
                    .OrderBy(x => ReadNullableDate(x, UiStrings.cYU()) ?? DateTime.MinValue)
                    .ThenBy(x => ReadInt(x, UiStrings.bAb())).ToList());

            // Consolidated quantity and value per unit/store from the engine tables. It stays
            // empty when the costing engine is disabled.
            Dictionary<ValueTuple<int, int>, ValueTuple<decimal, decimal>> directAt =
                new Dictionary<ValueTuple<int, int>, ValueTuple<decimal, decimal>>();
            Dictionary<ValueTuple<int, int>, decimal> engCostByStoreItem =
                new Dictionary<ValueTuple<int, int>, decimal>();
            // When the engine is disabled, both dictionaries stay empty and every row is priced by
            // ResolveUnitCost.
            if (ItemCostingEngine.IsEnabled())
            {
                // Asks the engine for display costs for every row's unit/store pair. Pairs with no
                // positive id are filtered out, and a null store becomes store 0.
                engCostByStoreItem = ItemCostingEngine.GetDisplayCostsBatch(qty.AsEnumerable()
                    .Select(x => new ValueTuple<int, int>(
                        x[UiStrings.UnitIdField()] == DBNull.Value ? 0 : Convert.ToInt32(x[UiStrings.UnitIdField()]),
                        x[UiStrings.hW()] == DBNull.Value ? 0 : Convert.ToInt32(x[UiStrings.hW()]))).Where(k => k.Item1 > 0));
                // Reuses the placeholder list built above, so the ids are given in the same order
                // as the parameters created next.
                string sqlCon = UiStrings.ldJ() + string.Join(UiStrings.ld(), ph) + UiStrings.ldj();
                DataTable conRows = new DataTable();
                // Creates new parameter objects with the same names, because the objects in ip are
                // not reused for this second command.
                MySqlParameter[] conParams = costItemIds
                    .Select((id, index) => new MySqlParameter(UiStrings.Hmf() + index.ToString(), MySqlDbType.Int32) { Value = id })
                    .ToArray();
                DatabaseAccess.GetData(sqlCon, conParams, conRows);
                // Only positive consolidated quantities are kept, which also keeps the division
                // further down from hitting zero.
                foreach (DataRow c in conRows.Rows)
                {
                    decimal conQty = ReadDecimal(c, UiStrings.ldK());
                    // A later row for the same unit/store replaces an earlier one.
                    if (conQty > 0m)
                        directAt[new ValueTuple<int, int>(ReadInt(c, UiStrings.UnitIdField()), ReadInt(c, UiStrings.hW()))] =
                            new ValueTuple<decimal, decimal>(conQty, ReadDecimal(c, UiStrings.ldk()));
                }
            }

            // Cost priority per row: engine consolidated value divided by quantity, then the
            // engine display cost, then ResolveUnitCost. Each step is used only when it gives a
            // positive figure.
            foreach (System.Data.DataRow r in qty.Rows)
            {
                int id = r[UiStrings.UnitIdField()] == DBNull.Value ? 0 : Convert.ToInt32(r[UiStrings.UnitIdField()]);
                int st = r[UiStrings.hW()] == DBNull.Value ? 0 : Convert.ToInt32(r[UiStrings.hW()]);
                decimal onHand = r[UiStrings.cUK()] == DBNull.Value ? 0m : Convert.ToDecimal(r[UiStrings.cUK()]);
                decimal purchasePrice = r[UiStrings.aXZ()] == DBNull.Value ? 0m : Convert.ToDecimal(r[UiStrings.aXZ()]);

                decimal cost;
                ValueTuple<decimal, decimal> dp;
                decimal engCost;
                // Example: consolidated quantity 100 and value 1234.5 give a unit cost of 12.345,
                // rounded to 7 decimals with halves away from zero.
                if (directAt.TryGetValue(new ValueTuple<int, int>(id, st > 0 ? st : 0), out dp) && dp.Item1 > decimal.Zero)
                    cost = decimal.Round(dp.Item2 / dp.Item1, 7, MidpointRounding.AwayFromZero);
                else if (engCostByStoreItem.TryGetValue(new ValueTuple<int, int>(id, st > 0 ? st : 0),
                             out engCost) && engCost > decimal.Zero)
                    cost = engCost;
                else
                    cost = ResolveUnitCost(id, st, onHand, purchasePrice, layersByStoreItem, layersByItemGlobal,
                             preferredCostMethod);
                // The computed cost is written back into the purchase-price column. It goes
                // through SetNumeric so the value matches whatever type that column has.
                SetNumeric(r, UiStrings.aXZ(), cost);
                // Stock value is the on-hand quantity times the unit cost. For example, 7 × 12.345
                // = 86.415.
                SetNumeric(r, UiStrings.ctV(), onHand * cost);
                // A second value uses the query's own UiStrings.aXz() cost, not the computed cost,
                // so both valuations appear side by side.
                decimal cogsBandCost = r[UiStrings.aXz()] == DBNull.Value ? 0m : Convert.ToDecimal(r[UiStrings.aXz()]);
                SetNumeric(r, UiStrings.ctW(), onHand * cogsBandCost);
            }

            // Three decimal copy columns are added if missing. They hold the cost and both values
            // again as plain decimals, whatever the source column types are.
            if (qty.Columns.Contains(UiStrings.ldL()) == false) qty.Columns.Add(UiStrings.ldL(), typeof(decimal));
            if (qty.Columns.Contains(UiStrings.ldl()) == false) qty.Columns.Add(UiStrings.ldl(), typeof(decimal));
            if (qty.Columns.Contains(UiStrings.ldM()) == false) qty.Columns.Add(UiStrings.ldM(), typeof(decimal));

            // DBNull in the source columns becomes 0 in the copies.
            foreach (System.Data.DataRow r in qty.Rows)
            {
                r[UiStrings.ldL()] = r[UiStrings.aXZ()] == DBNull.Value ? 0m : Convert.ToDecimal(r[UiStrings.aXZ()]);
                r[UiStrings.ldl()] = r[UiStrings.ctV()] == DBNull.Value ? 0m : Convert.ToDecimal(r[UiStrings.ctV()]);
                r[UiStrings.ldM()] = r[UiStrings.ctW()] == DBNull.Value ? 0m : Convert.ToDecimal(r[UiStrings.ctW()]);
            }

            // The currency columns are added only on this path and the no-id path, not on the
            // empty-table return.
            ApplyBaseCurrency(qty);

            return qty;
        }

        /// <summary>
        /// تكلفة الوحدة حسب طريقة التكلفة المفضلة أو سياسة التكلفة العامة مع بدائل متتالية.
        /// </summary>
        private decimal ResolveUnitCost(int itemId, int storeId, decimal quantity, decimal purchasePrice, Dictionary<Tuple<int, int>, List<DataRow>> byStoreItem, Dictionary<int, List<DataRow>> byItem, Item.CostMethod? preferred = null)
        {
            // Two layer lists are used: m for this unit in this store and n for this unit across
            // all stores. Either list may be null when no layers exist.
            List<DataRow> m = null;
            List<DataRow> n = null;

            Tuple<int, int> key = Tuple.Create(itemId, storeId);
            List<DataRow> sl;
            if (byStoreItem.TryGetValue(key, out sl))
                m = sl;

            List<DataRow> an;
            if (byItem.TryGetValue(itemId, out an))
                n = an;

            // The purchase-price policy returns before any layer is read. A non-positive purchase
            // price becomes 0.
            if (UsesPurchasePriceFallback(preferred))
                return purchasePrice > 0 ? purchasePrice : 0m;

            // The method and the global flag are fixed once here and used in the fallback chain
            // below.
            Item.CostMethod method = ResolveCostMethod(preferred);
            // Under a global policy, the per-store retry in the fallback chain is skipped.
            bool globalOnly = UsesGlobalPolicy(preferred);
            decimal selected = 0m;

            // An explicit method is tried on the store's layers first and then across all stores.
            if (preferred.HasValue)
            {
                selected = CostByMethod(m, quantity, method);
                if (selected <= 0) selected = CostByMethod(n, quantity, method);
            }
            else
            {
                // Without an explicit method, the current policy chooses both the layer list and
                // the costing function.
                switch (AppCostSettings.CurrentPolicy)
                {
                    // Per-store FIFO: first the average cost of the layers still remaining, then,
                    // if that gives 0, the cost of the oldest remaining layer.
                    case AppCostPolicy.FifoPerStore: selected = FifoRemainingAverageCost(m); if (selected <= 0) selected = FifoOldestLayerCost(m); break;
                    case AppCostPolicy.LastPurchasePerStore: selected = LastPurchaseCost(m); break;
                    case AppCostPolicy.LastPurchaseGlobal: selected = LastPurchaseCost(n); break;
                    // Despite the policy name, the remaining-layer FIFO average comes first, and
                    // the plain weighted purchase average is used only when that is not positive.
                    case AppCostPolicy.WeightedAverageGlobal: selected = FifoRemainingAverageCost(n); if (selected <= 0) selected = WeightedAverageCost(n); break;
                    case AppCostPolicy.PurPriceFallback: default: selected = purchasePrice; break;
                }
            }

            // Fallback chain. Each step runs only while the cost is still zero or below. For
            // example, per-store FIFO with no layers in this store falls through to FIFO across
            // all stores.
            if (selected <= 0 && !globalOnly) selected = CostByMethod(m, quantity, method);
            if (selected <= 0) selected = CostByMethod(n, quantity, method);
            if (selected <= 0) selected = LastPurchaseCost(n);
            if (selected <= 0) selected = WeightedAverageCost(n);
            // The last resort is the purchase price from the stock row. If that is also not
            // positive, the result stays at or below zero.
            if (selected <= 0) selected = purchasePrice;

            return selected;
        }

        /// <summary>
        /// Returns the cost of the newest purchase row (role 1) that has both a positive quantity
        /// and a positive cost, scanning from the end of the date-sorted list. An empty or null
        /// list gives 0.
        /// </summary>
        private decimal LastPurchaseCost(List<DataRow> f)
        {
            if (f == null || f.Count == 0) return 0m;
            // Walks backwards so the newest matching row wins. For purchases of 10 at 5 and 5 at
            // 8, the result is 8.
            for (int i = f.Count - 1; i >= 0; i--)
            {
                DataRow r = f[i];
                // Rows with any role other than 1 are not purchases for this purpose and are
                // skipped.
                if (ReadInt(r, UiStrings.IE()) != 1) continue;
                decimal q = ReadDecimal(r, UiStrings.QuantityField()), t = ReadDecimal(r, UiStrings.IF());
                // A purchase with zero cost is skipped, so an older priced purchase is used
                // instead.
                if (q > 0 && t > 0) return t;
            }
            return 0m;
        }

        /// <summary>
        /// Quantity-weighted average over purchase rows with positive quantity and cost. For 10 at
        /// 5 and 5 at 8, it gives (50 + 40) / 15 = 6.
        /// </summary>
        private decimal WeightedAverageCost(List<DataRow> f)
        {
            if (f == null || f.Count == 0) return 0m;
            decimal tq = 0m, tov = 0m;
            foreach (DataRow r in f)
            {
                // Issue rows are ignored, so this is an average of purchases, not of the stock
                // that remains.
                if (ReadInt(r, UiStrings.IE()) != 1) continue;
                decimal q = ReadDecimal(r, UiStrings.QuantityField()), t = ReadDecimal(r, UiStrings.IF());
                if (q <= 0 || t <= 0) continue;
                tq += q; tov += q * t;
            }
            // No qualifying rows gives 0. The result is not rounded, unlike
            // FifoRemainingAverageCost.
            return tq <= 0 ? 0m : tov / tq;
        }

        /// <summary>
        /// Replays purchases (role 1) and issues (role 0) in list order and returns the cost of the
        /// oldest layer still remaining.
        /// </summary>
        private decimal FifoOldestLayerCost(List<DataRow> f)
        {
            if (f == null || f.Count == 0) return 0m;
            // Each layer is a (remaining quantity, unit cost) pair.
            List<ValueTuple<decimal, decimal>> lay = new List<ValueTuple<decimal, decimal>>();
            foreach (DataRow r in f)
            {
                int role = ReadInt(r, UiStrings.IE());
                decimal q = ReadDecimal(r, UiStrings.QuantityField()), t = ReadDecimal(r, UiStrings.IF());
                // Rows with zero or negative quantity are skipped for both roles.
                if (q <= 0) continue;
                // Purchases add a layer even when their cost is zero. Roles other than 0 and 1 are
                // ignored.
                if (role == 1) lay.Add(new ValueTuple<decimal, decimal>(q, t));
                else if (role == 0)
                {
                    // An issue eats layers from the front. Quantity beyond all layers is dropped,
                    // so the stock never goes negative here.
                    decimal rm = q;
                    int ri = 0;
                    // ri never moves past 0, because a partly consumed layer ends the loop and a
                    // fully consumed layer is removed, which shifts the next one to index 0.
                    while (rm > 0 && ri < lay.Count)
                    {
                        ValueTuple<decimal, decimal> l = lay[ri];
                        // Example: layers 10 at 5 and 5 at 8 with an issue of 12. The first layer
                        // is removed, leaving 2 to take, and the second becomes 3 at 8.
                        if (l.Item1 > rm) { lay[ri] = new ValueTuple<decimal, decimal>(l.Item1 - rm, l.Item2); rm = 0m; }
                        else { rm -= l.Item1; lay.RemoveAt(ri); }
                    }
                }
            }
            // With layers left, the front layer's cost is returned, which is 8 in the example
            // above. If everything was consumed, the result is 0.
            return lay.Count > 0 ? lay[0].Item2 : 0m;
        }

        /// <summary>
        /// Same replay as FifoOldestLayerCost, but returns the value-weighted average of every
        /// remaining layer.
        /// </summary>
        private decimal FifoRemainingAverageCost(List<DataRow> f)
        {
            if (f == null || f.Count == 0) return 0m;
            List<ValueTuple<decimal, decimal>> lay = new List<ValueTuple<decimal, decimal>>();
            foreach (DataRow r in f)
            {
                int role = ReadInt(r, UiStrings.IE());
                decimal q = ReadDecimal(r, UiStrings.QuantityField()), t = ReadDecimal(r, UiStrings.IF());
                if (q <= 0) continue;
                if (role == 1) lay.Add(new ValueTuple<decimal, decimal>(q, t));
                else if (role == 0)
                {
                    decimal rm = q;
                    // Consumes from the front until the issue is covered or no layers are left.
                    while (rm > 0 && lay.Count > 0)
                    {
                        ValueTuple<decimal, decimal> l = lay[0];
                        // A layer larger than what is still needed is reduced in place. Otherwise
                        // it is removed and its quantity is taken off what is still needed.
                        if (l.Item1 > rm) { lay[0] = new ValueTuple<decimal, decimal>(l.Item1 - rm, l.Item2); rm = 0m; }
                        else { rm -= l.Item1; lay.RemoveAt(0); }
                    }
                }
            }
            decimal rem = 0m, val = 0m;
            foreach (var l in lay) { rem += l.Item1; val += l.Item1 * l.Item2; }
            // Example: remaining layers 3 at 8 and 4 at 9 give (24 + 36) / 7 ≈ 8.5714286, rounded
            // to 7 decimals with halves away from zero.
            return rem <= 0 ? 0m : decimal.Round(val / rem, 7, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Applies one named cost method to a layer list. A null or empty list always gives 0,
        /// whatever the method.
        /// </summary>
        private decimal CostByMethod(List<DataRow> f, decimal quantity, Item.CostMethod h)
        {
            if (f == null || f.Count == 0) return 0m;
            switch (h)
            {
                // First picks the earliest purchase with positive quantity and returns its cost
                // even if that cost is zero, which lets ResolveUnitCost move on to its next
                // fallback.
                case Item.CostMethod.First:
                {
                    // Sorts again by date and then by UiStrings.bAb(), so the result does not
                    // depend on the order of the list passed in.
                    var dr = f.Where(p => ReadInt(p, UiStrings.IE()) == 1 && ReadDecimal(p, UiStrings.QuantityField()) > 0)
                        .OrderBy(p => ReadNullableDate(p, UiStrings.cYU()) ?? DateTime.MinValue).ThenBy(p => ReadInt(p, UiStrings.bAb())).FirstOrDefault();
                    return dr == null ? 0m : ReadDecimal(dr, UiStrings.IF());
                }
                case Item.CostMethod.Last:
                    return LastPurchaseCost(f);
                // Min and Max consider only purchases with positive quantity and positive cost.
                // For costs 5 and 8, Min gives 5 and Max gives 8.
                case Item.CostMethod.Min:
                {
                    var v = f.Where(p => ReadInt(p, UiStrings.IE()) == 1 && ReadDecimal(p, UiStrings.QuantityField()) > 0 && ReadDecimal(p, UiStrings.IF()) > 0).Select(p => ReadDecimal(p, UiStrings.IF())).ToList();
                    return v.Count == 0 ? 0m : v.Min();
                }
                case Item.CostMethod.Max:
                {
                    var v = f.Where(p => ReadInt(p, UiStrings.IE()) == 1 && ReadDecimal(p, UiStrings.QuantityField()) > 0 && ReadDecimal(p, UiStrings.IF()) > 0).Select(p => ReadDecimal(p, UiStrings.IF())).ToList();
                    return v.Count == 0 ? 0m : v.Max();
                }
                // Average is the purchase-weighted average, with no FIFO replay.
                case Item.CostMethod.Average:
                    return WeightedAverageCost(f);
                // FIFO, and any method not listed above, uses the remaining-layer average, or the
                // oldest-layer cost when that average is not positive.
                case Item.CostMethod.FIFO:
                default:
                {
                    // When all layers were consumed, both FIFO helpers give 0, so the caller moves
                    // on to its next fallback.
                    decimal fifoCost = FifoRemainingAverageCost(f);
                    return fifoCost > 0 ? fifoCost : FifoOldestLayerCost(f);
                }
            }
        }

        /// <summary>
        /// ملخص المخزون حسب كل مخزن
        /// </summary>
        public System.Data.DataTable GetInventoryByStoreSummary(int? categoryId = null, Item.CostMethod? preferredCostMethod = null, int? storeId = null)
        {
            // كل الأصناف لكل مخزن (لا تجميع عبر المخازن قبل التكلفة)
            System.Data.DataTable qty = GetStockOnHand(storeId, categoryId, null, preferredCostMethod);

            // تجميع صف واحد لكل مخزن: رمز المخزن + اسم المخزن
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.ldm());
            // The summary table has store id and name, a quantity total and two value totals. Each
            // store from the GetStockOnHand result becomes one row.
            r.Columns.Add(UiStrings.hW(), typeof(int));
            r.Columns.Add(UiStrings.Xo(), typeof(string));
            r.Columns.Add(UiStrings.QuantityAltField(), typeof(decimal));
            r.Columns.Add(UiStrings.ctV(), typeof(decimal));
            r.Columns.Add(UiStrings.ctW(), typeof(decimal));

            // Groups by both store id and store name. A null name becomes
            // UiStrings.EmptyValueText(), and the groups are sorted by name.
            var grouped = qty.AsEnumerable().GroupBy(x => new
            {
                StoreID = x[UiStrings.hW()] == DBNull.Value ? 0 : Convert.ToInt32(x[UiStrings.hW()]),
                StoreName = x[UiStrings.Xo()] == DBNull.Value ? UiStrings.EmptyValueText() : x[UiStrings.Xo()].ToString()
            }).OrderBy(g => g.Key.StoreName);

            // Every group always has at least one row, so each store in the source produces
            // exactly one output row.
            foreach (var gr in grouped)
            {
                System.Data.DataRow rr = r.NewRow();
                rr[UiStrings.hW()] = gr.Key.StoreID;
                rr[UiStrings.Xo()] = gr.Key.StoreName;
                // Quantity is converted with the UiStrings.BYo() factor when the column exists and
                // is positive, and otherwise with a factor of 1. For example, 3 on hand with a
                // factor of 12 adds 36.
                rr[UiStrings.QuantityAltField()] = gr.Sum(x => (x[UiStrings.cUK()] == DBNull.Value ? 0m : Convert.ToDecimal(x[UiStrings.cUK()]))
                    * (x.Table.Columns.Contains(UiStrings.BYo()) && x[UiStrings.BYo()] != DBNull.Value && Convert.ToDecimal(x[UiStrings.BYo()]) > 0 ? Convert.ToDecimal(x[UiStrings.BYo()]) : 1m));
                // The two value totals add up the per-row values already computed by
                // GetStockOnHand, with no further conversion.
                rr[UiStrings.ctV()] = gr.Sum(x => x[UiStrings.ctV()] != DBNull.Value ? Convert.ToDecimal(x[UiStrings.ctV()]) : 0m);
                rr[UiStrings.ctW()] = gr.Sum(x => x[UiStrings.ctW()] != DBNull.Value ? Convert.ToDecimal(x[UiStrings.ctW()]) : 0m);
                r.Rows.Add(rr);
            }

            // An empty source gives an empty table that still gets the currency columns.
            ApplyBaseCurrency(r);
            return r;
        }

        /// <summary>
        /// تقييم المخزون في تاريخ معين
        /// </summary>
        public System.Data.DataTable GetInventoryValuationAsOf(
            DateTime asOf,
            int? storeId = null,
            int? categoryId = null)
        {
            // The valuation as of the end of the asOf day. Each row carries a role value, an
            // account and the signed quantity and value from the query.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.ldN());

            // The store expression depends on whether a column exists, checked through
            // DaqiqSchemaProbeCache, so the query works on schemas with or without that column.
            string storeExpr = DaqiqSchemaProbeCache.ColumnExists(DatabaseAccess, UiStrings.ceR(), UiStrings.kFF())
                ? UiStrings.ldn()
                : UiStrings.RP();
            // Combines the manufactured-item check, the store expression, the signed quantity and
            // the affects-stock clause from InventoryBalanceSql, all on the same alias.
            string sql = UiStrings.ldO()
                + ProductionOrderService.ManufacturedItemExistsSql(UiStrings.ldo())
                + UiStrings.ldP() + storeExpr + UiStrings.ldp() + InventoryBalanceSql.SignedQty(UiStrings.ht()) + UiStrings.ldQ()
                + InventoryBalanceSql.AffectsStockClause(UiStrings.ht()) + UiStrings.ldq();

            // The date bound is midnight of the day after asOf, so movements from any time on asOf
            // are included.
            DatabaseAccess.GetData(sql, new[] {
            new MySqlParameter(UiStrings.hV(), MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) },
            new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value },
            new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32) { Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value }
        }, r);

            // خرائط الأدوار والحسابات
            int[] roleIds = ResolveInventoryRoleAccounts(new PostingAccountSettingsService());

            // Six columns are added unconditionally. If the query already returned one with the
            // same name, Columns.Add throws.
            r.Columns.Add(UiStrings.ldR(), typeof(string));
            r.Columns.Add(UiStrings.ldr(), typeof(string));
            r.Columns.Add(UiStrings.ldS(), typeof(int));
            r.Columns.Add(UiStrings.z(), typeof(string));
            r.Columns.Add(UiStrings.aa(), typeof(string));
            r.Columns.Add(UiStrings.ckc(), typeof(decimal));

            // تعيين الحسابات حسب Role لكل سطر
            var acs = new HashSet<int>();
            // First pass: works out the role, the account and the unit price for each row, and
            // collects the account ids whose names are needed.
            foreach (DataRow k in r.Rows)
            {
                int role = ReadInt(k, UiStrings.lds());
                // A role outside the range of InventoryRoleKeys falls back to 0, which keeps the
                // array indexing in bounds.
                if (role < 0 || role >= InventoryRoleKeys.Length) role = 0;

                int acc = ReadInt(k, UiStrings.ldT());
                // Only role 1 may use the row's own account, and only when that account is
                // positive. Every other row gets the default account for its role.
                int accId = (role == 1 && acc > 0) ? acc : roleIds[role];

                // Quantity and value are read before the role columns are written. The unit price
                // comes from them.
                decimal inQty = ReadDecimal(k, UiStrings.QuantityAltField());
                decimal inVal = ReadDecimal(k, UiStrings.hX());

                // The role label and key come from the two parallel arrays, at the same index.
                k[UiStrings.ldR()] = InventoryRoleNames[role];
                k[UiStrings.ldr()] = InventoryRoleKeys[role];
                k[UiStrings.ldS()] = accId;

                // سعر الوحدة = القيمة / الكمية
                k[UiStrings.ckc()] = inQty != 0m
                    ? decimal.Round(inVal / inQty, 7, MidpointRounding.AwayFromZero)
                    : 0m;

                // Only positive account ids are collected, so unassigned rows add nothing to the
                // name lookup.
                if (accId > 0) acs.Add(accId);
            }

            // خرائط أسماء الحسابات/الرموز
            var accountMap = LoadAccountNames(acs);

            // Second pass: fills in the account code and name from one batched lookup.
            foreach (DataRow k in r.Rows)
            {
                int accId = ReadInt(k, UiStrings.ldS());
                Tuple<string, string> meta;
                // A missing entry, including account 0, gets an empty code and the UiStrings.ldt()
                // text as its name.
                if (accountMap.TryGetValue(accId, out meta))
                {
                    k[UiStrings.z()] = meta.Item1;
                    k[UiStrings.aa()] = meta.Item2;
                }
                else
                {
                    // An empty string is written instead of DBNull, so later string concatenation
                    // does not need null checks.
                    k[UiStrings.z()] = string.Empty;
                    k[UiStrings.aa()] = UiStrings.ldt();
                }
            }

            // The stamp is applied after all computed columns exist, so it covers the whole
            // finished table.
            ApplyBaseCurrency(r);
            return r;
        }

        /// <summary>
        /// مطابقة قيمة المخزون وتكلفة البضاعة المباعة مع أرصدة الحسابات في الدفتر.
        /// </summary>
        public InventoryLedgerReconciliation ReconcileInventoryWithLedger(DateTime asOf, DateTime? cogsFrom = null)
        {
            // Both the subledger date and the COGS end date are the asOf date with its time
            // removed.
            InventoryLedgerReconciliation result = new InventoryLedgerReconciliation { AsOf = asOf.Date, CogsTo = asOf.Date };
            // The tolerance base is read from settings and clamped to the range 0 to 1.00, and it
            // is the floor for every tolerance computed here.
            decimal toleranceBase = ReadToleranceBase();
            PostingAccountSettingsService settings = new PostingAccountSettingsService();
            // The valuation covers every store and category. Its rows drive both the subledger
            // totals and the per-store breakdown.
            DataTable valuation = GetInventoryValuationAsOf(asOf, null, null);
            int[] roleIds = ResolveInventoryRoleAccounts(settings);
            // Maps each account id to the list of role labels that make it part of the
            // reconciliation. Every key becomes one by-account row.
            Dictionary<int, List<string>> roles = new Dictionary<int, List<string>>();

            // Adds a label to the account's list, creating the list on first use. A label already
            // present is not added twice.
            void AddRole(int accountId, string label)
            {
                List<string> list;
                if (!roles.TryGetValue(accountId, out list))
                {
                    list = new List<string>();
                    roles[accountId] = list;
                }

                if (!list.Contains(label))
                {
                    list.Add(label);
                }
            }

            // Only role accounts that resolve to a positive id are added.
            for (int i = 0; i < roleIds.Length; i++)
            {
                if (roleIds[i] > 0)
                    AddRole(roleIds[i], InventoryRoleNames[i]);
            }

            // The revaluation account is added only when the setting resolves to a positive id.
            int revaluationAccount = settings.ResolveAccount(UiStrings.bkQ(), 0, null);
            if (revaluationAccount > 0)
                AddRole(revaluationAccount, UiStrings.ldU());

            // Bound inventory accounts from CostLayerRebuildService get their label only if the
            // account is not yet listed under another role.
            foreach (int boundId in CostLayerRebuildService.GetBoundInventoryAccountIds())
            {
                // Zero or negative ids and already-listed accounts are skipped here.
                if (boundId > 0 && !roles.ContainsKey(boundId))
                    AddRole(boundId, UiStrings.ldu());
            }

            // For each account, keeps the valued amount and the number of valuation rows.
            Dictionary<int, ValueTuple<decimal, long>> subledger = new Dictionary<int, ValueTuple<decimal, long>>();
            // Every valuation row is counted, including those with account 0, which form their own
            // bucket.
            foreach (DataRow row in valuation.Rows)
            {
                int accId = ReadInt(row, UiStrings.ldS());
                // A row whose assigned account equals its own account is labelled as an
                // item-specific account. Account 0 gets the unassigned label.
                if (accId > 0 && ReadInt(row, UiStrings.ldT()) == accId)
                    AddRole(accId, UiStrings.ldV());
                else if (accId <= 0)
                    AddRole(0, UiStrings.ldv());
                ValueTuple<decimal, long> current;
                subledger.TryGetValue(accId, out current);
                // The count is taken from the UiStrings.em() column of each row, not from counting
                // rows.
                subledger[accId] = new ValueTuple<decimal, long>(current.Item1 + ReadDecimal(row, UiStrings.hX()), current.Item2 + Convert.ToInt64(row[UiStrings.em()]));
            }

            // Account 0 is left out of the ledger and name queries. Its by-account row therefore
            // shows a ledger figure of 0.
            List<int> accountIds = roles.Keys.Where(id => id > 0).ToList();
            // Two queries are run over the same accounts: normal posted balances up to asOf, and
            // the reconciling-only entries.
            Dictionary<int, ValueTuple<decimal, long>> ledger = LoadLedgerBalances(accountIds, asOf, false);
            Dictionary<int, ValueTuple<decimal, long>> reconciling = LoadLedgerBalances(accountIds, asOf, true);
            Dictionary<int, Tuple<string, string>> names = LoadAccountNames(accountIds);

            // One row per account in roles, with subledger, ledger, reconciling, difference,
            // tolerance and a pass flag.
            DataTable byAccount = new DataTable(UiStrings.ldW());
            byAccount.Columns.Add(UiStrings.ey(), typeof(int));
            byAccount.Columns.Add(UiStrings.z(), typeof(string));
            byAccount.Columns.Add(UiStrings.aa(), typeof(string));
            byAccount.Columns.Add(UiStrings.Bwe(), typeof(string));
            byAccount.Columns.Add(UiStrings.bkL(), typeof(decimal));
            byAccount.Columns.Add(UiStrings.ldw(), typeof(long));
            byAccount.Columns.Add(UiStrings.bkM(), typeof(decimal));
            byAccount.Columns.Add(UiStrings.ldX(), typeof(long));
            byAccount.Columns.Add(UiStrings.bkm(), typeof(decimal));
            byAccount.Columns.Add(UiStrings.bkO(), typeof(decimal));
            byAccount.Columns.Add(UiStrings.bkP(), typeof(decimal));
            byAccount.Columns.Add(UiStrings.bkK(), typeof(bool));

            // Adds up the line counts of every account, and the total tolerance is computed from
            // it.
            long lineCount = 0L;
            // Accounts are listed in ascending id order, so account 0 comes first when it is
            // present.
            foreach (int accId in roles.Keys.OrderBy(id => id))
            {
                ValueTuple<decimal, long> sub;
                subledger.TryGetValue(accId, out sub);
                ValueTuple<decimal, long> led;
                ledger.TryGetValue(accId, out led);
                ValueTuple<decimal, long> rec;
                reconciling.TryGetValue(accId, out rec);
                // Difference = ledger − subledger − reconciling. For example, 1000 − 990 − 5 = 5.
                decimal diff = led.Item1 - sub.Item1 - rec.Item1;
                // Per-account tolerance comes from that account's subledger and ledger line count.
                // With 200 lines and a base of 0.01 it is 0.1, so a difference of 5 fails the
                // check.
                decimal tol = ComputeTolerance(toleranceBase, sub.Item2 + led.Item2);
                Tuple<string, string> meta;
                names.TryGetValue(accId, out meta);
                DataRow row = byAccount.NewRow();
                row[UiStrings.ey()] = accId;
                // A missing name entry gives an empty code. The name is handled separately below.
                row[UiStrings.z()] = meta?.Item1 ?? string.Empty;
                string accName = meta?.Item2;
                // A real account with no name entry gets an empty name. Account 0 gets the
                // unassigned text.
                if (accName == null)
                    accName = accId > 0 ? string.Empty : UiStrings.ldt();
                row[UiStrings.aa()] = accName;
                // All labels for the account are joined with the UiStrings.Lh() separator into a
                // single cell.
                row[UiStrings.Bwe()] = string.Join(UiStrings.Lh(), roles[accId]);
                row[UiStrings.bkL()] = sub.Item1;
                row[UiStrings.ldw()] = sub.Item2;
                row[UiStrings.bkM()] = led.Item1;
                row[UiStrings.ldX()] = led.Item2;
                row[UiStrings.bkm()] = rec.Item1;
                row[UiStrings.bkO()] = diff;
                row[UiStrings.bkP()] = tol;
                // The pass flag is inclusive, so a difference exactly equal to the tolerance
                // passes.
                row[UiStrings.bkK()] = Math.Abs(diff) <= tol;
                byAccount.Rows.Add(row);
                // The overall totals add up every listed account, including the account-0 bucket.
                result.SubledgerValue += sub.Item1;
                result.LedgerValue += led.Item1;
                result.ReconcilingEntriesValue += rec.Item1;
                lineCount += sub.Item2 + led.Item2;
            }
            // The overall tolerance comes from all lines together, so it can be larger than any
            // single account's tolerance, up to the cap.
            result.Tolerance = ComputeTolerance(toleranceBase, lineCount);
            result.ByAccount = byAccount;

            // Per-store breakdown: one row for each store and account pair in the valuation.
            DataTable byStore = new DataTable(UiStrings.ldx());
            byStore.Columns.Add(UiStrings.hW(), typeof(int));
            byStore.Columns.Add(UiStrings.Xo(), typeof(string));
            byStore.Columns.Add(UiStrings.ey(), typeof(int));
            byStore.Columns.Add(UiStrings.z(), typeof(string));
            byStore.Columns.Add(UiStrings.aa(), typeof(string));
            byStore.Columns.Add(UiStrings.bkL(), typeof(decimal));
            byStore.Columns.Add(UiStrings.Htt(), typeof(int));
            byStore.Columns.Add(UiStrings.ldY(), typeof(int));
            byStore.Columns.Add(UiStrings.ldy(), typeof(decimal));

            // Groups by store id, store name and account, sorted by name and then by account id.
            var storeGroups = valuation.AsEnumerable()
                .GroupBy(x => new
                {
                    StoreID = ReadInt(x, UiStrings.hW()),
                    StoreName = Convert.ToString(x[UiStrings.Xo()]),
                    AccountID = ReadInt(x, UiStrings.ldS())
                })
                .OrderBy(g => g.Key.StoreName).ThenBy(g => g.Key.AccountID).ToList();
            foreach (var sg in storeGroups)
            {
                // The value is the sum over that store's rows for the account. It is compared with
                // the account-wide subledger total.
                decimal value = sg.Sum(x => ReadDecimal(x, UiStrings.hX()));
                ValueTuple<decimal, long> sub;
                subledger.TryGetValue(sg.Key.AccountID, out sub);
                Tuple<string, string> meta;
                names.TryGetValue(sg.Key.AccountID, out meta);
                DataRow row = byStore.NewRow();
                row[UiStrings.hW()] = sg.Key.StoreID;
                row[UiStrings.Xo()] = sg.Key.StoreName;
                row[UiStrings.ey()] = sg.Key.AccountID;
                row[UiStrings.z()] = meta?.Item1 ?? string.Empty;
                row[UiStrings.aa()] = meta?.Item2 ?? string.Empty;
                row[UiStrings.bkL()] = value;
                row[UiStrings.Htt()] = sg.Count();
                // Counts the rows whose quantity is negative, so stores with negative stock stand
                // out.
                row[UiStrings.ldY()] = sg.Count(x => ReadDecimal(x, UiStrings.QuantityAltField()) < 0m);
                // Share of the account's subledger value, in percent to 2 decimals. For example,
                // 250 of 1000 gives 25.00. A zero subledger gives 0 instead of a division error.
                row[UiStrings.ldy()] = sub.Item1 != 0m ? decimal.Round(value / sub.Item1 * 100m, 2, MidpointRounding.AwayFromZero) : 0m;
                byStore.Rows.Add(row);
            }
            result.ByStore = byStore;
            // This note is always added, whatever the figures are.
            result.Notes.Add(UiStrings.ldZ());

            // Without an explicit start, the COGS period begins at the fiscal year start of asOf,
            // or at January 1 of that year when no fiscal year is found.
            DateTime from = cogsFrom.HasValue ? cogsFrom.Value.Date : GetFiscalYearStart(asOf);
            result.CogsFrom = from;

            // Maps each COGS account to every role key that resolves to it. For example, two keys
            // on account 40 produce one row listing both keys.
            Dictionary<int, List<string>> cogsAccounts = new Dictionary<int, List<string>>();
            foreach (string roleKey in CogsRoleKeys)
            {
                int accId = settings.ResolveAccount(roleKey, 0, null);
                if (accId > 0)
                {
                    List<string> keys;
                    if (!cogsAccounts.TryGetValue(accId, out keys))
                    {
                        keys = new List<string>();
                        cogsAccounts[accId] = keys;
                    }
                    keys.Add(roleKey);
                }
            }

            DataTable cogsByAccount = new DataTable(UiStrings.ldz());
            cogsByAccount.Columns.Add(UiStrings.ey(), typeof(int));
            cogsByAccount.Columns.Add(UiStrings.z(), typeof(string));
            cogsByAccount.Columns.Add(UiStrings.aa(), typeof(string));
            cogsByAccount.Columns.Add(UiStrings.Bwe(), typeof(string));
            cogsByAccount.Columns.Add(UiStrings.lEA(), typeof(decimal));
            cogsByAccount.Columns.Add(UiStrings.ldX(), typeof(long));
            cogsByAccount.Columns.Add(UiStrings.bkm(), typeof(decimal));

            long cogsLines = 0L;
            // When no COGS role resolves to an account, the movement query is skipped and only a
            // note is added.
            if (cogsAccounts.Count > 0)
            {
                // COGS names are looked up separately, because these accounts may not be among the
                // inventory accounts.
                Dictionary<int, Tuple<string, string>> cogsNames = LoadAccountNames(cogsAccounts.Keys);
                DataTable movement = new DataTable();
                // The account ids are integers placed directly into the text. The dates give a
                // half-open period from `from` up to the day after asOf, together with two fixed
                // filter values.
                DatabaseAccess.GetData(UiStrings.lEa() + string.Join(UiStrings.ld(), cogsAccounts.Keys) + UiStrings.lEB() + PostedEntriesSqlFilter.Clause(UiStrings.BDJ()) + UiStrings.cwH(), new[] {
                    new MySqlParameter(UiStrings.aYP(), MySqlDbType.DateTime) { Value = from },
                    new MySqlParameter(UiStrings.hV(), MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) },
                    new MySqlParameter(UiStrings.lEb(), MySqlDbType.Int32) { Value = 7 },
                    new MySqlParameter(UiStrings.lEC(), MySqlDbType.VarChar) { Value = UiStrings.BBG() }
                }, movement);
                // The movement query must return at most one row per account, because ToDictionary
                // throws on a repeated key.
                Dictionary<int, DataRow> movementByAccount = movement.AsEnumerable().ToDictionary(x => ReadInt(x, UiStrings.ey()), x => x);
                // Every resolved COGS account gets a row, with zeros when the query returned
                // nothing for it.
                foreach (KeyValuePair<int, List<string>> kv in cogsAccounts.OrderBy(k => k.Key))
                {
                    DataRow src;
                    movementByAccount.TryGetValue(kv.Key, out src);
                    Tuple<string, string> meta;
                    cogsNames.TryGetValue(kv.Key, out meta);
                    // A missing row gives zero movement and zero lines. A present row is read for
                    // its ledger movement, line count and reconciling movement.
                    decimal ledgerMove = src == null ? 0m : ReadDecimal(src, UiStrings.Yh());
                    long lines = src == null ? 0L : Convert.ToInt64(src[UiStrings.em()]);
                    decimal reconcilingMove = src == null ? 0m : ReadDecimal(src, UiStrings.lEc());
                    DataRow row = cogsByAccount.NewRow();
                    row[UiStrings.ey()] = kv.Key;
                    row[UiStrings.z()] = meta?.Item1 ?? string.Empty;
                    row[UiStrings.aa()] = meta?.Item2 ?? string.Empty;
                    row[UiStrings.Bwe()] = string.Join(UiStrings.Lh(), kv.Value);
                    row[UiStrings.lEA()] = ledgerMove;
                    row[UiStrings.ldX()] = lines;
                    row[UiStrings.bkm()] = reconcilingMove;
                    cogsByAccount.Rows.Add(row);
                    result.CogsLedger += ledgerMove;
                    result.CogsReconcilingEntries += reconcilingMove;
                    cogsLines += lines;
                }
            }
            else
            {
                // Without COGS accounts, CogsLedger stays 0 and the comparison rests on the issue
                // total alone.
                result.Notes.Add(UiStrings.lED());
            }
            result.CogsByAccount = cogsByAccount;

            // Stock issues over the same period, limited by the affects-stock clause, are the
            // other side of the COGS comparison.
            DataTable issues = new DataTable();
            // Two fixed integer filter values are passed next to the period bounds. Only the first
            // row of the result is read.
            DatabaseAccess.GetData(UiStrings.lEd() + InventoryBalanceSql.AffectsStockClause(UiStrings.ht()) + UiStrings.axF(), new[] {
                new MySqlParameter(UiStrings.aYP(), MySqlDbType.DateTime) { Value = from },
                new MySqlParameter(UiStrings.hV(), MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) },
                new MySqlParameter(UiStrings.lEE(), MySqlDbType.Int32) { Value = 3 },
                new MySqlParameter(UiStrings.lEe(), MySqlDbType.Int32) { Value = 31 }
            }, issues);
            // With no row, CogsIssues stays 0 and no lines are added.
            if (issues.Rows.Count > 0)
            {
                result.CogsIssues = ReadDecimal(issues.Rows[0], UiStrings.lEF());
                cogsLines += Convert.ToInt64(issues.Rows[0][UiStrings.em()]);
            }
            // The COGS tolerance counts both ledger movement lines and issue lines.
            result.CogsTolerance = ComputeTolerance(toleranceBase, cogsLines);

            // The engine bridge is filled only when asOf is today or later and the costing engine
            // is on. Historical dates leave it null.
            if (asOf.Date >= DateTime.Today && ItemCostingEngine.IsEnabled())
            {
                result.EngineBridge = CostLayerRebuildService.Reconcile();
                result.Notes.Add(UiStrings.lEf());
            }
            return result;
        }

        /// <summary>
        /// Resolves one account per inventory role, in the order of InventoryRoleKeys. An
        /// unresolved role keeps whatever ResolveAccount returns for it.
        /// </summary>
        private static int[] ResolveInventoryRoleAccounts(PostingAccountSettingsService settings)
        {
            int[] ids = new int[InventoryRoleKeys.Length];
            for (int i = 0; i < InventoryRoleKeys.Length; i++)
            {
                ids[i] = settings.ResolveAccount(InventoryRoleKeys[i], 0, null);
            }
            return ids;
        }

        /// <summary>
        /// Looks up account code and name by id in a single query. Null, empty, non-positive and
        /// duplicate ids are removed first.
        /// </summary>
        private Dictionary<int, Tuple<string, string>> LoadAccountNames(IEnumerable<int> accountIds)
        {
            Dictionary<int, Tuple<string, string>> map = new Dictionary<int, Tuple<string, string>>();
            // A null argument is treated as an empty list.
            List<int> ids = (accountIds ?? Enumerable.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                return map;
            }

            DataTable t = new DataTable();
            // The ids are integers joined straight into the text, so this needs no parameters.
            DatabaseAccess.GetData(UiStrings.CBR() + string.Join(UiStrings.ld(), ids) + UiStrings.mc(), null, t);
            foreach (DataRow row in t.Rows)
            {
                // If an id appears twice in the result, the later row's code and name are kept.
                map[ReadInt(row, UiStrings.ey())] = Tuple.Create(Convert.ToString(row[UiStrings.z()]), Convert.ToString(row[UiStrings.aa()]));
            }
            return map;
        }

        /// <summary>
        /// Returns the posted balance and line count per account up to the end of asOf. With
        /// reconcilingOnly, it covers just the reconciling entries.
        /// </summary>
        private Dictionary<int, ValueTuple<decimal, long>> LoadLedgerBalances(ICollection<int> accountIds, DateTime asOf, bool reconcilingOnly)
        {
            Dictionary<int, ValueTuple<decimal, long>> balances = new Dictionary<int, ValueTuple<decimal, long>>();
            // With no ids, the query is skipped and an empty map is returned, which the callers
            // read as zero for every account.
            if (accountIds == null || accountIds.Count == 0)
            {
                return balances;
            }

            // The reconciling variant appends an extra condition on its own line. The normal
            // variant adds the balance-anchor lower-bound clause instead, with its own date
            // parameter.
            string sql = UiStrings.lEG() + string.Join(UiStrings.ld(), accountIds) + UiStrings.lEg() + PostedEntriesSqlFilter.Clause(UiStrings.BDJ())
                + (reconcilingOnly ? Environment.NewLine + UiStrings.lEH() : AccountBalanceAnchorSql.LowerBoundClause(UiStrings.bgZ(), UiStrings.bgz()))
                + UiStrings.cwH();
            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.hV(), MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) }
            };
            // The parameter sets differ per variant and must match the clause added above.
            // Otherwise the query has unbound or unused names.
            if (reconcilingOnly)
            {
                ps.Add(new MySqlParameter(UiStrings.lEC(), MySqlDbType.VarChar) { Value = UiStrings.BBG() });
                ps.Add(new MySqlParameter(UiStrings.lEh(), MySqlDbType.VarChar) { Value = UiStrings.Bdr() });
            }
            else
            {
                // The anchor clause is bound to the asOf date itself, while the upper bound is the
                // day after.
                ps.Add(new MySqlParameter(UiStrings.bgz(), MySqlDbType.DateTime) { Value = asOf.Date });
            }

            DataTable t = new DataTable();
            DatabaseAccess.GetData(sql, ps.ToArray(), t);
            // Accounts with no posted rows are missing from the map. Callers read them as a zero
            // value and count through TryGetValue.
            foreach (DataRow row in t.Rows)
            {
                balances[ReadInt(row, UiStrings.ey())] = new ValueTuple<decimal, long>(ReadDecimal(row, UiStrings.Yh()), Convert.ToInt64(row[UiStrings.em()]));
            }
            return balances;
        }

        /// <summary>
        /// بداية السنة المالية التي يقع فيها التاريخ، أو بداية السنة الميلادية إن لم توجد.
        /// </summary>
        private DateTime GetFiscalYearStart(DateTime date)
        {
            // Asks for the start of the fiscal year that contains the given date.
            object v = DatabaseAccess.ExecuteScalar(UiStrings.lEI(), new[] {
                new MySqlParameter(UiStrings.BBP(), MySqlDbType.Date) { Value = date.Date }
            });
            // A NULL or missing result falls through to the calendar-year default.
            if (v != null && v != DBNull.Value)
            {
                return Convert.ToDateTime(v).Date;
            }

            // The fallback is January 1 of the date's own year.
            return new DateTime(date.Year, 1, 1);
        }

        /// <summary>
        /// Reads the configured base, defaulting to 0.01, and clamps it to the range 0 to
        /// ReconciliationToleranceCap. For example, −0.5 becomes 0 and 3 becomes 1.00.
        /// </summary>
        private static decimal ReadToleranceBase()
        {
            decimal value = DaqiqSettingsService.GetDecimal(UiStrings.Dzs(), 0.01m);
            if (value < 0m)
            {
                value = 0m;
            }

            if (value > ReconciliationToleranceCap)
            {
                value = ReconciliationToleranceCap;
            }

            return value;
        }

        /// <summary>
        /// Tolerance = min(cap, max(base, 0.0005 × lines)). For example, a base of 0.01 with 100
        /// lines gives 0.05, and 5000 lines give 2.5, which is capped to 1.00.
        /// </summary>
        private static decimal ComputeTolerance(decimal toleranceBase, long lineCount)
        {
            // A negative line count is treated as zero lines.
            decimal perLines = ReconciliationTolerancePerLine * Math.Max(0L, lineCount);
            return Math.Min(ReconciliationToleranceCap, Math.Max(toleranceBase, perLines));
        }

        /// <summary>
        /// تحليل الحركات البطيئة
        /// </summary>
        public System.Data.DataTable GetSlowMovingItems(
            DateTime asOf,
            int lookbackDays = 60,
            int? storeId = null,
            int? categoryId = null,
            decimal minQtyOnHand = 0m,
            decimal? maxQtySoldPeriod = null)
        {
            // Slow movers: the query returns candidate items, and the C# loop below keeps only
            // those that pass the three thresholds.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lEi());

            // The window runs from lookbackDays before asOf up to the end of the asOf day.
            DateTime toDate = asOf.Date.AddDays(1);
            DateTime fromDate = asOf.Date.AddDays(-lookbackDays);

            // maxQtySoldPeriod is bound as a decimal parameter. Its null case is handled by the
            // filter loop, not by this binding.
            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = fromDate },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = toDate },
                new MySqlParameter(UiStrings.CJX(), MySqlDbType.DateTime) { Value = asOf.Date },
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32) { Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.lEJ(), MySqlDbType.Decimal) { Value = minQtyOnHand },
                new MySqlParameter(UiStrings.lEj(), MySqlDbType.Decimal) { Value = maxQtySoldPeriod },
                new MySqlParameter(UiStrings.lEK(), MySqlDbType.Int32) { Value = lookbackDays }
            };

            // Kind lists for sales and for sale returns, used inside the quantity and money sums
            // of the query.
            string soldIn = DaqiqInvoiceKinds.In(UiStrings.EmptyValueText(), DaqiqInvoiceKinds.SaleKinds);
            string retIn = DaqiqInvoiceKinds.In(UiStrings.EmptyValueText(), DaqiqInvoiceKinds.SaleReturnKinds);
            string soldMoney = DaqiqInvoiceKinds.BaseMoney(UiStrings.EmptyValueText(), UiStrings.TotalField());
            // The statement uses the sale-scope kinds twice, once on its own with the cost-center
            // scope and once through SaleScopeWithCostCenter, so both parts look at the same
            // invoices.
            string sql = UiStrings.lEk() + DaqiqInvoiceKinds.In(UiStrings.EmptyValueText(), DaqiqInvoiceKinds.SaleScopeKinds) + UiStrings.lEL() + CostCenterScopeAnd(UiStrings.EmptyValueText())
                + UiStrings.lEl() + soldIn + UiStrings.lEM() + retIn
                + UiStrings.lEm() + soldIn + UiStrings.brY() + soldMoney
                + UiStrings.lEN() + retIn + UiStrings.brY() + soldMoney
                + UiStrings.lEn() + SaleScopeWithCostCenter(UiStrings.EmptyValueText()) + UiStrings.lEO();

            DatabaseAccess.GetData(sql, ps.ToArray(), r);

            // Replaces the query's quantity with the per-store stock before the thresholds are
            // tested.
            FillStockQuantity(r, UiStrings.cUK(), false);

            // Currency columns are added before filtering. Rows removed later simply take their
            // values with them.
            ApplyBaseCurrency(r);

            // تطبيق فلاتر العتبات
            for (int i = r.Rows.Count - 1; i >= 0; i--)
            {
                // Loops backwards so that RemoveAt does not shift rows that have not been checked
                // yet.
                decimal qtyOnHand = r.Rows[i][UiStrings.cUK()] == DBNull.Value ? 0m : Convert.ToDecimal(r.Rows[i][UiStrings.cUK()]);
                decimal soldQty = r.Rows[i][UiStrings.cUw()] == DBNull.Value ? 0m : Convert.ToDecimal(r.Rows[i][UiStrings.cUw()]);
                DateTime? lastSaleAsOf = r.Rows[i][UiStrings.cUu()] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r.Rows[i][UiStrings.cUu()]);

                // Stock must be strictly above the minimum. With the default of 0, an item with
                // zero stock is dropped.
                bool keep = qtyOnHand > minQtyOnHand;
                // Items never sold are kept. Otherwise the last sale must be at least lookbackDays
                // before asOf. For example, with 60 days, a sale 70 days ago passes and one 30
                // days ago fails.
                keep &= (lastSaleAsOf == null) || ((asOf.Date - lastSaleAsOf.Value.Date).TotalDays >= lookbackDays);
                // With no maximum set, this test always passes. Otherwise the quantity sold in the
                // window must not exceed it.
                keep &= (maxQtySoldPeriod == null) || (soldQty <= maxQtySoldPeriod.Value);

                // The three tests are combined with AND, so failing any one of them removes the
                // row.
                if (!keep) r.Rows.RemoveAt(i);
            }

            return r;
        }

        /// <summary>
        /// الأصناف الأكثر مبيعاً
        /// </summary>
        public System.Data.DataTable GetTopSellingItems(
            DateTime dateFrom,
            DateTime dateTo,
            int? storeId = null,
            int? categoryId = null,
            int? itemUnitId = null)
        {
            // Ranks items by sales. It shares every fragment with GetMostProfitableItems except
            // the final ordering text.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lEo());

            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32) { Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId.HasValue ? (object)itemUnitId.Value : DBNull.Value }
            };

            // The signed expressions let returns reduce the quantity and money totals of an item.
            string qty = DaqiqInvoiceKinds.SignedSaleQuantity(UiStrings.EmptyValueText(), UiStrings.QuantityField());
            string money = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.TotalField());
            string moneyGift = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.ma());
            // The statement ends with UiStrings.lES(). GetMostProfitableItems builds the same text
            // but ends with UiStrings.lET().
            string sql = UiStrings.lEP() + qty + UiStrings.lEp() + money + UiStrings.lEQ() + moneyGift + UiStrings.lEq()
                + money + UiStrings.lER() + moneyGift + UiStrings.lEr() + SaleScopeNonGift(UiStrings.EmptyValueText()) + UiStrings.lES();
            // Unlike the invoice reports, this one goes through ApplyBaseCurrency instead of
            // InitializeCurrencyInfo.
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            ApplyBaseCurrency(r);

            return r;
        }

        /// <summary>
        /// الأصناف الأكثر ربحية
        /// </summary>
        public System.Data.DataTable GetMostProfitableItems(
            DateTime dateFrom,
            DateTime dateTo,
            int? storeId = null,
            int? categoryId = null,
            int? itemUnitId = null)
        {
            // Same parameters and filters as GetTopSellingItems.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lEs());

            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32) { Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId.HasValue ? (object)itemUnitId.Value : DBNull.Value }
            };

            string qty = DaqiqInvoiceKinds.SignedSaleQuantity(UiStrings.EmptyValueText(), UiStrings.QuantityField());
            string money = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.TotalField());
            string moneyGift = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.ma());
            // Identical to the top-selling statement except for the closing UiStrings.lET()
            // fragment.
            string sql = UiStrings.lEP() + qty + UiStrings.lEp() + money + UiStrings.lEQ() + moneyGift + UiStrings.lEq()
                + money + UiStrings.lER() + moneyGift + UiStrings.lEr() + SaleScopeNonGift(UiStrings.EmptyValueText()) + UiStrings.lET();
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            ApplyBaseCurrency(r);

            return r;
        }

        /// <summary>
        /// كشف المبيعات الموسع مع المرتجعات والهدايا
        /// </summary>
        public System.Data.DataTable GetSalesStatementEx(
            DateTime dateFrom, DateTime dateTo,
            int? storeId = null, int? accountId = null, int? userId = null, int? payType = null,
            int? categoryId = null, int? itemUnitId = null,
            string textLike = null,
            bool includeReturns = true, bool onlyReturns = false,
            bool includeGifts = true)
        {
            // Detailed sales lines. The flag arguments choose which invoice kinds are included.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lEt());

            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime){Value = dateFrom.Date},
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime){Value = dateTo.Date.AddDays(1)},
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32){Value = storeId.HasValue?(object)storeId.Value:DBNull.Value},
                new MySqlParameter(UiStrings.CPV(), MySqlDbType.Int32){Value = accountId.HasValue?(object)accountId.Value:DBNull.Value},
                new MySqlParameter(UiStrings.aDT(), MySqlDbType.Int32){Value = userId.HasValue?(object)userId.Value:DBNull.Value},
                new MySqlParameter(UiStrings.lDE(), MySqlDbType.Int32){Value = payType.HasValue?(object)payType.Value:DBNull.Value},
                new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32){Value = categoryId.HasValue?(object)categoryId.Value:DBNull.Value},
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32){Value = itemUnitId.HasValue?(object)itemUnitId.Value:DBNull.Value},
                new MySqlParameter(UiStrings.cMf(), MySqlDbType.VarChar){Value = string.IsNullOrWhiteSpace(textLike)? (object)DBNull.Value : textLike},
                new MySqlParameter(UiStrings.lEU(), MySqlDbType.Int32){Value = includeGifts?1:0},
            };

            // Three cases: onlyReturns limits to return kinds, includeReturns alone uses the full
            // sale scope, and no returns uses sale kinds only. onlyReturns has no effect when
            // includeReturns is false.
            string sales = includeReturns
                ? (onlyReturns ? UiStrings.axl() + DaqiqInvoiceKinds.In(UiStrings.EmptyValueText(), DaqiqInvoiceKinds.SaleReturnKinds) + UiStrings.FieldSeparator() : UiStrings.axl() + DaqiqInvoiceKinds.In(UiStrings.EmptyValueText(), DaqiqInvoiceKinds.SaleScopeKinds) + UiStrings.FieldSeparator())
                : UiStrings.axl() + DaqiqInvoiceKinds.In(UiStrings.EmptyValueText(), DaqiqInvoiceKinds.SaleKinds) + UiStrings.FieldSeparator();

            string soldQty = DaqiqInvoiceKinds.SignedSaleQuantity(UiStrings.EmptyValueText(), UiStrings.QuantityField());
            string soldMoney = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.TotalField());

            // This signed expression is built over UiStrings.DiscountField() and goes into the
            // slot after the gift money.
            string soldCost = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.DiscountField());

            string moneyGift = DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.EmptyValueText(), UiStrings.ma());
            // Unlike the grouped reports, the kind clause here comes from the sales variable
            // above, not from SaleScopeNonGift, and the gift flag is passed as a 1/0 parameter.
            string sql = UiStrings.lEu() + soldQty + UiStrings.lEV() + soldMoney + UiStrings.lEv() + moneyGift + UiStrings.lEW() + soldCost + UiStrings.lEw()
                + soldMoney + UiStrings.cZy() + moneyGift + UiStrings.lEX() + sales + CostCenterScopeAnd(UiStrings.EmptyValueText()) + UiStrings.lEx();

            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            App.ReportFormatHelper.FillInvoicePayTypeNames(r, UiStrings.mp(), UiStrings.mP());
            // Makes sure the UiStrings.HA() text column exists so callers can rely on it even when
            // the query does not return it.
            if (!r.Columns.Contains(UiStrings.HA())) r.Columns.Add(UiStrings.HA(), typeof(string));
            return r;
        }

        // === حدود الأصناف (حد أدنى / حد أقصى / نقطة إعادة الطلب) ===
        private static string StockBalanceSql() => UiStrings.lEY();

        /// <summary>
        /// Per-store thresholds. The query supplies minimum, maximum and reorder levels, and C#
        /// adds stock, status, margins and values.
        /// </summary>
        public System.Data.DataTable GetItemThresholds(int? storeId = null, int? categoryId = null, int? itemUnitId = null, string textLike = null)
        {
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lEy());

            // Local helper that adds a column only when it is missing, so query columns with the
            // same name keep their types.
            void EnsureColumn(string name, Type type)
            {
                if (!r.Columns.Contains(name))
                {
                    r.Columns.Add(name, type);
                }
            }

            List<MySqlParameter> ps = new List<MySqlParameter>
        {
            new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32){Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value},
            new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32){Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value},
            new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32){Value = itemUnitId.HasValue ? (object)itemUnitId.Value : DBNull.Value},
            new MySqlParameter(UiStrings.cMf(), MySqlDbType.VarChar){Value = string.IsNullOrWhiteSpace(textLike)? (object)DBNull.Value : textLike.Trim()}
        };
            // The shared stock-balance SQL is wrapped between the two fixed parts of the threshold
            // query.
            string sql = UiStrings.lEZ() + StockBalanceSql() + UiStrings.lEz();
            DatabaseAccess.GetData(sql, ps.ToArray(), r);

            // كمية المخزون (للمقارنة مع الحدود)
            FillStockQuantity(r, UiStrings.cUK(), false);
            // The stock quantity is filled in just before the currency columns, and it is this
            // quantity that the threshold checks use.
            ApplyBaseCurrency(r);

            // حالة الحد
            EnsureColumn(UiStrings.Bzd(), typeof(string));
            // Margin, room and flag columns. Then four value columns, each the quantity times a
            // unit figure.
            EnsureColumn(UiStrings.cuB(), typeof(decimal));
            EnsureColumn(UiStrings.cuC(), typeof(decimal));
            EnsureColumn(UiStrings.cuA(), typeof(bool));
            // القيم
            EnsureColumn(UiStrings.cUn(), typeof(decimal));
            EnsureColumn(UiStrings.cUo(), typeof(decimal));
            EnsureColumn(UiStrings.cUp(), typeof(decimal));
            EnsureColumn(UiStrings.cUq(), typeof(decimal));

            // Every row is evaluated against its own levels, with DBNull levels read as 0.
            foreach (System.Data.DataRow k in r.Rows)
            {
                decimal qty = k[UiStrings.cUK()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.cUK()]);
                decimal min = k[UiStrings.cJq()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.cJq()]);
                decimal max = k[UiStrings.cJR()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.cJR()]);
                decimal reorder = k[UiStrings.cJr()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.cJr()]);
                decimal unitCost = k[UiStrings.aXz()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.aXz()]);
                // The three alternate cost columns are optional. When a column is missing, its
                // value is 0 and so are the resulting products.
                decimal minC = k.Table.Columns.Contains(UiStrings.axA()) ? (k[UiStrings.axA()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.axA()])) : 0m;
                decimal maxC = k.Table.Columns.Contains(UiStrings.axa()) ? (k[UiStrings.axa()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.axa()])) : 0m;
                decimal reorderC = k.Table.Columns.Contains(UiStrings.axB()) ? (k[UiStrings.axB()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.axB()])) : 0m;
                // Margin above the minimum. It goes negative when stock is below the minimum. For
                // example, 12 − 10 = 2.
                k[UiStrings.cuB()] = qty - min;
                // Room left under the maximum, or 0 when no positive maximum is set. For example,
                // 50 − 12 = 38.
                k[UiStrings.cuC()] = max > 0 ? (max - qty) : 0m;
                string s;
                // Status precedence: above maximum, then below minimum, then at or under reorder,
                // then normal. For example, min 10, max 50, reorder 15 with quantity 12 gives the
                // reorder status.
                if (max > 0 && qty > max) s = UiStrings.leA();
                else if (qty < min) s = UiStrings.lea();
                else if (reorder > 0 && qty <= reorder) s = UiStrings.leB();
                else s = UiStrings.leb();
                k[UiStrings.Bzd()] = s;
                // The flag uses the reorder level when it is positive and the minimum otherwise.
                // In the example, 12 ≤ 15 sets it to true.
                k[UiStrings.cuA()] = (reorder > 0 ? qty <= reorder : qty < min);
                // Stock value uses the UiStrings.aXz() unit cost from the query, not the cost
                // computed in GetStockOnHand.
                k[UiStrings.cUn()] = qty * unitCost;
                k[UiStrings.cUo()] = qty * minC;
                k[UiStrings.cUp()] = qty * maxC;
                k[UiStrings.cUq()] = qty * reorderC;
            }
            return r;
        }

        // ملخص الحدود عبر جميع المخازن
        public System.Data.DataTable GetItemThresholdsSummaryAcrossStores(int? categoryId = null, int? itemUnitId = null, string textLike = null)
        {
            // Same threshold logic over stock summed across all stores, using the summary level
            // columns from the query.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.leC());
            List<MySqlParameter> ps = new List<MySqlParameter>
        {
            new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32){Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value},
            new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32){Value = itemUnitId.HasValue ? (object)itemUnitId.Value : DBNull.Value},
            new MySqlParameter(UiStrings.cMf(), MySqlDbType.VarChar){Value = string.IsNullOrWhiteSpace(textLike)? (object)DBNull.Value : textLike.Trim()}
        };
            // Reuses the stock-balance SQL inside the summary statement.
            string sql = UiStrings.lec() + StockBalanceSql() + UiStrings.leD();
            DatabaseAccess.GetData(sql, ps.ToArray(), r);

            // acrossStores is true, so the quantity column holds the per-unit total over every
            // store.
            FillStockQuantity(r, UiStrings.cuD(), true);
            ApplyBaseCurrency(r);

            if (!r.Columns.Contains(UiStrings.Bzd())) r.Columns.Add(UiStrings.Bzd(), typeof(string));
            if (!r.Columns.Contains(UiStrings.cuA())) r.Columns.Add(UiStrings.cuA(), typeof(bool));
            if (!r.Columns.Contains(UiStrings.cuB())) r.Columns.Add(UiStrings.cuB(), typeof(decimal));
            if (!r.Columns.Contains(UiStrings.cuC())) r.Columns.Add(UiStrings.cuC(), typeof(decimal));

            // Same status precedence and flag rule as GetItemThresholds, but with its own status
            // texts and no value columns.
            foreach (System.Data.DataRow k in r.Rows)
            {
                decimal qty = k[UiStrings.cuD()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.cuD()]);
                decimal min = k[UiStrings.cuE()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.cuE()]);
                decimal max = k[UiStrings.cuF()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.cuF()]);
                decimal reorder = k[UiStrings.cuG()] == DBNull.Value ? 0m : Convert.ToDecimal(k[UiStrings.cuG()]);
                // For example, a total of 8 with a minimum of 10 gives a margin of −2 and the
                // below-minimum status.
                k[UiStrings.cuB()] = qty - min;
                k[UiStrings.cuC()] = max > 0 ? (max - qty) : 0m;
                string s;
                if (max > 0 && qty > max) s = UiStrings.led();
                else if (qty < min) s = UiStrings.leE();
                else if (reorder > 0 && qty <= reorder) s = UiStrings.lee();
                else s = UiStrings.leF();
                k[UiStrings.Bzd()] = s;
                // With no positive reorder level, the flag falls back to the below-minimum test.
                k[UiStrings.cuA()] = (reorder > 0 ? qty <= reorder : qty < min);
            }
            return r;
        }

        /// <summary>
        /// بداية فترة التوقع: التاريخ نفسه، أو الغد إن كان التاريخ في المستقبل.
        /// </summary>
        private static System.DateTime ClampForecastStart(System.DateTime date)
        {
            // Using today's date D, a start of D+5 becomes D+1, and a start of D−3 stays D−3, so
            // the history window never reaches into the future.
            return date.Date <= System.DateTime.Today ? date.Date : System.DateTime.Today.AddDays(1);
        }

        /// <summary>
        /// Counts the days in [from, to) that fall in the given month. The end is exclusive, so a
        /// range ending on the first of a month adds nothing for that month.
        /// </summary>
        private static int CountDaysInMonth(System.DateTime from, System.DateTime to, int month)
        {
            int i = 0;
            // Walks day by day, so the cost grows with the length of the range.
            for (var d = from.Date; d < to.Date; d = d.AddDays(1))
                if (d.Month == month) i++;
            return i;
        }

        /// <summary>
        /// Builds twelve fragments, one per month, each holding the month number and its day count
        /// within the history range, for the daily forecast query.
        /// </summary>
        private static string BuildMonthDayWeights(System.DateTime from, System.DateTime to)
        {
            var parts = new List<string>();
            // All twelve months are always written, even when their count is 0.
            for (int m = 1; m <= 12; m++)
                parts.Add(UiStrings.bqe() + m.ToString(CultureInfo.InvariantCulture)
                    + UiStrings.lef() + CountDaysInMonth(from, to, m).ToString(CultureInfo.InvariantCulture)
                    + UiStrings.leG());
            // The fragments are joined with UiStrings.leg() and placed between UiStrings.lFc() and
            // UiStrings.lFD() in the daily forecast SQL.
            return string.Join(UiStrings.leg(), parts);
        }

        /// <summary>
        /// اسم أو رمز العملة للعرض، مع قيمة افتراضية عند غيابه.
        /// </summary>
        private string GetCurrencyLabel(CurrencyInfo currency)
        {
            // Fallback order: name, then code, then symbol, then the UiStrings.iI() default. A
            // blank value counts as missing.
            if (currency == null)
            {
                return UiStrings.iI();
            }
            // Whitespace-only names are skipped, so the code is shown instead.
            if (!string.IsNullOrWhiteSpace(currency.CurrencyName))
            {
                return currency.CurrencyName;
            }

            if (!string.IsNullOrWhiteSpace(currency.CurrencyCode))
            {
                return currency.CurrencyCode;
            }

            if (!string.IsNullOrWhiteSpace(currency.Symbol))
            {
                return currency.Symbol;
            }

            return UiStrings.iI();
        }

        /// <summary>
        /// يضيف أعمدة العملة وسياق القراءة إلى كل صفوف الجدول.
        /// </summary>
        private void ApplyCurrencyContext(System.Data.DataTable table, string unitText, string contextText, string noteText)
        {
            // Adds the three currency columns plus four text columns (symbol, unit, context and
            // note) and writes the same values into every row. A null table is ignored.
            if (table == null)
            {
                return;
            }

            // Each column is added only if missing, as in ApplyBaseCurrency.
            if (!table.Columns.Contains(UiStrings.io()))
            {
                table.Columns.Add(UiStrings.io(), typeof(int));
            }

            if (!table.Columns.Contains(UiStrings.ne()))
            {
                table.Columns.Add(UiStrings.ne(), typeof(string));
            }

            if (!table.Columns.Contains(UiStrings.nE()))
            {
                table.Columns.Add(UiStrings.nE(), typeof(string));
            }

            if (!table.Columns.Contains(UiStrings.clM()))
            {
                table.Columns.Add(UiStrings.clM(), typeof(string));
            }

            if (!table.Columns.Contains(UiStrings.cln()))
            {
                table.Columns.Add(UiStrings.cln(), typeof(string));
            }

            if (!table.Columns.Contains(UiStrings.clm()))
            {
                table.Columns.Add(UiStrings.clm(), typeof(string));
            }

            if (!table.Columns.Contains(UiStrings.clN()))
            {
                table.Columns.Add(UiStrings.clN(), typeof(string));
            }

            // The currency is loaded once, and the label is derived from it with the
            // GetCurrencyLabel fallbacks.
            CurrencyInfo lv = LoadBaseCurrency();
            string symbol = GetCurrencyLabel(lv);

            // Null text arguments become empty strings, so none of these cells is DBNull.
            foreach (System.Data.DataRow r in table.Rows)
            {
                r[UiStrings.io()] = lv.CurrencyID;
                r[UiStrings.ne()] = lv.CurrencyCode ?? string.Empty;
                r[UiStrings.nE()] = lv.CurrencyName ?? string.Empty;
                r[UiStrings.clM()] = symbol;
                r[UiStrings.cln()] = unitText ?? string.Empty;
                r[UiStrings.clm()] = contextText ?? string.Empty;
                r[UiStrings.clN()] = noteText ?? string.Empty;
            }
        }

        /// <summary>
        /// تحليل المبيعات التاريخية
        /// </summary>
        public System.Data.DataTable GetHistoricalSalesAnalysis(
            DateTime dateFrom, DateTime dateTo,
            int? itemUnitId = null,
            int? categoryId = null,
            int? storeId = null)
        {
            // Historical sales analysis over the forecast CTE, using outflow quantity and sale
            // money expressions on the UiStrings.CNk() alias.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.leH());

            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId.HasValue ? (object)itemUnitId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32) { Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value }
            };

            // Quantity uses the outflow expression while the three money columns use the sale
            // expression. The rows are limited by the outflow scope clause.
            string sql = UiStrings.leh() + ForecastInvoiceLinesCte + UiStrings.leI()
                + DaqiqInvoiceKinds.SignedOutflowQuantity(UiStrings.CNk(), UiStrings.QuantityField()) + UiStrings.lei()
                + DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.CNk(), UiStrings.wp(), UiStrings.TotalField()) + UiStrings.leJ()
                + DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.CNk(), UiStrings.wp(), UiStrings.ma()) + UiStrings.lej()
                + DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.CNk(), UiStrings.wp(), UiStrings.PriceField()) + UiStrings.leK()
                + DaqiqInvoiceKinds.TypeNameCase(UiStrings.CNk(), null) + UiStrings.lek()
                + DaqiqInvoiceKinds.OutflowQuantityScopeClause(UiStrings.CNk()) + UiStrings.leL();
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            // The context text is UiStrings.lel() followed by the currency label. Each forecast
            // method builds its text the same way with its own prefix.
            var lv = LoadBaseCurrency();
            string symbol = GetCurrencyLabel(lv);
            string ctx = UiStrings.lel() + symbol;
            string note = UiStrings.leM();
            // The unit, context and note texts are written into every row by ApplyCurrencyContext.
            ApplyCurrencyContext(r, UiStrings.lem(), ctx, note);
            return r;
        }

        /// <summary>
        /// توقع المبيعات المبني على المعدل التاريخي
        /// </summary>
        public System.Data.DataTable GetSalesForecast(
            DateTime forecastFrom, DateTime forecastTo,
            int? itemUnitId = null,
            int? categoryId = null,
            int? storeId = null,
            int historicalMonths = 12)
        {
            // Monthly forecast from past sales. The windows below are all measured backwards from
            // the clamped start date.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.leN());

            // The history ends at the clamped start, so a future forecast is based on sales up to
            // tomorrow.
            DateTime effectiveFrom = ClampForecastStart(forecastFrom);
            // At least three months of history are used. For example, historicalMonths = 1 becomes
            // 3.
            int lookback = Math.Max(3, historicalMonths);
            DateTime histFrom = effectiveFrom.AddMonths(-lookback);

            // The recent window is the last 90 days before the start, but it never begins before
            // the history start.
            DateTime recentFrom = effectiveFrom.AddDays(-90) < histFrom ? histFrom : effectiveFrom.AddDays(-90);
            // The earlier 90-day comparison window lies just before the recent window and is cut
            // off at histFrom the same way. It can shrink to zero days.
            DateTime yearBeforeFrom = recentFrom.AddDays(-90) < histFrom ? histFrom : recentFrom.AddDays(-90);
            // The day count is inclusive and based on the requested dates, not the clamped ones.
            // The same day gives 1, and an end before the start also gives 1.
            int requestedForecastDays = Math.Max(1, (forecastTo.Date - forecastFrom.Date).Days + 1);
            // The window lengths are sent as day counts, at least 0, so the query can turn totals
            // into daily rates.
            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.len(), MySqlDbType.DateTime) { Value = histFrom },
                new MySqlParameter(UiStrings.leO(), MySqlDbType.DateTime) { Value = effectiveFrom },
                new MySqlParameter(UiStrings.leo(), MySqlDbType.DateTime) { Value = forecastFrom.Date },
                new MySqlParameter(UiStrings.leP(), MySqlDbType.Int32) { Value = requestedForecastDays },
                new MySqlParameter(UiStrings.lep(), MySqlDbType.Int32) { Value = lookback },
                new MySqlParameter(UiStrings.leQ(), MySqlDbType.DateTime) { Value = recentFrom },
                new MySqlParameter(UiStrings.leq(), MySqlDbType.Int32) { Value = Math.Max(0, (effectiveFrom - recentFrom).Days) },
                new MySqlParameter(UiStrings.leR(), MySqlDbType.DateTime) { Value = yearBeforeFrom },
                new MySqlParameter(UiStrings.ler(), MySqlDbType.Int32) { Value = Math.Max(0, (recentFrom - yearBeforeFrom).Days) },
                new MySqlParameter(UiStrings.leS(), MySqlDbType.Int32) { Value = CountDaysInMonth(histFrom, effectiveFrom, forecastFrom.Month) },
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId.HasValue ? (object)itemUnitId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32) { Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value }
            };

            // SrcQ and TgtQ are text fragments used more than once in the closing part of the
            // statement.
            string SrcQ = UiStrings.les();
            string TgtQ = UiStrings.leT();
            // The sale scope with cost center is applied twice, once per sub-query, and both use
            // alias UiStrings.CNk().
            string sql = UiStrings.leh() + ForecastInvoiceLinesCte + UiStrings.let()
                + SaleScopeWithCostCenter(UiStrings.CNk()) + UiStrings.leU()
                + DaqiqInvoiceKinds.SignedSaleQuantity(UiStrings.CNk(), UiStrings.QuantityField()) + UiStrings.leu()
                + DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.CNk(), UiStrings.wp(), UiStrings.TotalField()) + UiStrings.leV()
                + SaleScopeWithCostCenter(UiStrings.CNk()) + UiStrings.lev()
                + TgtQ + UiStrings.leW() + SrcQ + UiStrings.Lkr() + TgtQ + UiStrings.lew()
                + SrcQ + UiStrings.Lkr() + TgtQ + UiStrings.leX();
            // The result is stamped with currency context from UiStrings.lex() plus the currency
            // label.
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            var lv = LoadBaseCurrency();
            string symbol = GetCurrencyLabel(lv);
            string ctx = UiStrings.lex() + symbol;
            string note = UiStrings.leY();
            ApplyCurrencyContext(r, UiStrings.ley(), ctx, note);
            return r;
        }

        /// <summary>
        /// توقع المبيعات اليومي: صف لكل يوم في فترة التوقع مع الرصيد التراكمي.
        /// </summary>
        public System.Data.DataTable GetDailySalesForecast(
            DateTime forecastFrom,
            DateTime forecastTo,
            int? itemUnitId = null,
            int? storeId = null,
            int? categoryId = null,
            int historyMonths = 6)
        {
            // Daily forecast: one row per forecast day, plus a running total added in C#.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.leZ());

            // As in the monthly forecast, the history ends at the clamped start.
            DateTime effectiveFrom = ClampForecastStart(forecastFrom);
            // At least one month of history is used. Zero or negative values become 1.
            DateTime histFrom = effectiveFrom.AddMonths(-Math.Max(1, historyMonths));
            // An inclusive day count from the requested dates, at least 1.
            int forecastDays = Math.Max(1, (forecastTo.Date - forecastFrom.Date).Days + 1);

            // Besides the history window, two fixed windows of 28 and 56 days before the start are
            // bound.
            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.len(), MySqlDbType.DateTime) { Value = histFrom },
                new MySqlParameter(UiStrings.leO(), MySqlDbType.DateTime) { Value = effectiveFrom },
                new MySqlParameter(UiStrings.leQ(), MySqlDbType.DateTime) { Value = effectiveFrom.AddDays(-28) },
                new MySqlParameter(UiStrings.leR(), MySqlDbType.DateTime) { Value = effectiveFrom.AddDays(-56) },
                new MySqlParameter(UiStrings.leo(), MySqlDbType.DateTime) { Value = forecastFrom.Date },
                new MySqlParameter(UiStrings.lez(), MySqlDbType.DateTime) { Value = forecastTo.Date },
                new MySqlParameter(UiStrings.leP(), MySqlDbType.Int32) { Value = forecastDays },
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId.HasValue ? (object)itemUnitId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32) { Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value }
            };

            // Two reused text fragments. dailyMonthly appears twice in the closing part of the
            // statement.
            string dailyRecent = UiStrings.lFA();
            string dailyMonthly = UiStrings.lFa();
            // The month-day weights for the history range are built at call time and embedded as
            // text.
            string sql = UiStrings.leh() + ForecastInvoiceLinesCte + UiStrings.lFB()
                + DaqiqInvoiceKinds.OutflowQuantityScopeClause(UiStrings.CNk()) + UiStrings.lFb()
                + DaqiqInvoiceKinds.SignedOutflowQuantity(UiStrings.CNk(), UiStrings.QuantityField()) + UiStrings.lFC()
                + DaqiqInvoiceKinds.SignedSaleMoney(UiStrings.CNk(), UiStrings.wp(), UiStrings.TotalField()) + UiStrings.leV()
                + DaqiqInvoiceKinds.OutflowQuantityScopeClause(UiStrings.CNk()) + UiStrings.lFc()
                + BuildMonthDayWeights(histFrom, effectiveFrom) + UiStrings.lFD() + dailyMonthly + UiStrings.lFd() + dailyRecent
                + UiStrings.lFE() + dailyMonthly + UiStrings.lFe();
            // The query returns the per-day rows. The running total below follows their returned
            // order.
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            // The cumulative column is added only when the query does not return it.
            if (!r.Columns.Contains(UiStrings.DBL()))
                r.Columns.Add(UiStrings.DBL(), typeof(decimal));
            // Example: daily values 3, 5 and 2 give cumulative values 3, 8 and 10.
            decimal run = 0m;
            foreach (DataRow dr in r.Rows)
            {
                // A DBNull daily value counts as 0, so the running total simply carries over.
                run += ReadDecimal(dr, UiStrings.clX());
                dr[UiStrings.DBL()] = run;
            }
            var lv = LoadBaseCurrency();
            string symbol = GetCurrencyLabel(lv);
            string ctx = UiStrings.lFF() + symbol;
            string note = UiStrings.lFf();
            // Context text is added after the running total has been filled in.
            ApplyCurrencyContext(r, UiStrings.lFG(), ctx, note);
            return r;
        }

        /// <summary>
        /// توقع المخزون حسب الحركات المتوقعة والحالية
        /// </summary>
        public System.Data.DataTable GetInventoryForecast(
            DateTime forecastFrom, DateTime forecastTo,
            int? storeId = null,
            int? categoryId = null,
            int? itemUnitId = null)
        {
            // Inventory forecast combining current stock with outflow rates from the recent past.
            System.Data.DataTable r = new System.Data.DataTable(UiStrings.lFg());
            // Inclusive day count from the requested dates, at least 1.
            int forecastDays = Math.Max(1, (forecastTo.Date - forecastFrom.Date).Days + 1);
            // The history windows end at the clamped start.
            DateTime effectiveFrom = ClampForecastStart(forecastFrom);
            // The history window is a fixed 90 days, with sub-windows of 28 and 56 days bound
            // below.
            DateTime recentFrom = effectiveFrom.AddDays(-90);
            List<MySqlParameter> ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.len(), MySqlDbType.DateTime) { Value = recentFrom },
                new MySqlParameter(UiStrings.leO(), MySqlDbType.DateTime) { Value = effectiveFrom },
                new MySqlParameter(UiStrings.leQ(), MySqlDbType.DateTime) { Value = effectiveFrom.AddDays(-28) },
                new MySqlParameter(UiStrings.leR(), MySqlDbType.DateTime) { Value = effectiveFrom.AddDays(-56) },
                new MySqlParameter(UiStrings.leS(), MySqlDbType.Int32) { Value = CountDaysInMonth(recentFrom, effectiveFrom, forecastFrom.Month) },
                new MySqlParameter(UiStrings.leo(), MySqlDbType.DateTime) { Value = forecastFrom.Date },
                new MySqlParameter(UiStrings.lez(), MySqlDbType.DateTime) { Value = forecastTo.Date },
                new MySqlParameter(UiStrings.leP(), MySqlDbType.Int32) { Value = forecastDays },
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.axi(), MySqlDbType.Int32) { Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId.HasValue ? (object)itemUnitId.Value : DBNull.Value }
            };

            // Uses the same stock-balance SQL as the threshold reports, so all three share one
            // stock figure.
            string stockSql = StockBalanceSql();
            // The outflow scope appears in both outflow parts of the statement, and the stock SQL
            // is placed between the CTE and the first of them.
            string sql = UiStrings.leh() + ForecastInvoiceLinesCte + UiStrings.lFH()
                + stockSql + UiStrings.lFh() + DaqiqInvoiceKinds.OutflowQuantityScopeClause(UiStrings.CNk()) + UiStrings.lFI()
                + DaqiqInvoiceKinds.SignedOutflowQuantity(UiStrings.CNk(), UiStrings.QuantityField()) + UiStrings.lFi()
                + DaqiqInvoiceKinds.OutflowQuantityScopeClause(UiStrings.CNk()) + UiStrings.lFJ();
            // The rows returned by the query are not changed. Only the context columns are added.
            DatabaseAccess.GetData(sql, ps.ToArray(), r);
            var lv = LoadBaseCurrency();
            string symbol = GetCurrencyLabel(lv);
            string ctx = UiStrings.lFj() + symbol;
            string cur = UiStrings.lFK();
            // Here the note argument is the text held in cur.
            ApplyCurrencyContext(r, UiStrings.lFk(), ctx, cur);
            return r;
        }

        /// <summary>
        /// No setup happens here. Every report method builds its own parameters and tables, and
        /// nothing is kept between calls.
        /// </summary>
        public OpsInventoryReports()
        {
        }

        /// <summary>
        /// Holds the currency values loaded by LoadBaseCurrency. Symbol may be null when the source
        /// query has no symbol column.
        /// </summary>
        private sealed class CurrencyInfo
        {
            public int CurrencyID { get; set; }
            public string CurrencyCode { get; set; }
            public string CurrencyName { get; set; }
            public string Symbol { get; set; }
        }

        /// <summary>
        /// Result of ReconcileInventoryWithLedger. The difference and reconciled properties are
        /// computed from the stored totals each time they are read.
        /// </summary>
        public sealed class InventoryLedgerReconciliation
        {
            public DateTime AsOf { get; set; }
            public DateTime CogsFrom { get; set; }
            public DateTime CogsTo { get; set; }
            public decimal SubledgerValue { get; set; }
            public decimal LedgerValue { get; set; }
            public decimal ReconcilingEntriesValue { get; set; }
            /// <summary>
            /// Example: ledger 1000, subledger 990 and reconciling 5 give 5.
            /// </summary>
            public decimal Difference => LedgerValue - SubledgerValue - ReconcilingEntriesValue;
            public decimal Tolerance { get; set; }
            /// <summary>
            /// Reconciled when the absolute difference is at or below Tolerance, matching the
            /// per-account check.
            /// </summary>
            public bool IsReconciled => Math.Abs(Difference) <= Tolerance;
            public decimal CogsLedger { get; set; }
            public decimal CogsIssues { get; set; }
            public decimal CogsReconcilingEntries { get; set; }
            /// <summary>
            /// COGS difference = ledger movement − stock issues − reconciling entries.
            /// </summary>
            public decimal CogsDifference => CogsLedger - CogsIssues - CogsReconcilingEntries;
            public decimal CogsTolerance { get; set; }
            /// <summary>
            /// Uses CogsTolerance, which counts both movement lines and issue lines.
            /// </summary>
            public bool IsCogsReconciled => Math.Abs(CogsDifference) <= CogsTolerance;
            public DataTable ByAccount { get; set; }
            public DataTable ByStore { get; set; }
            public DataTable CogsByAccount { get; set; }
            public CostLayerReconciliation EngineBridge { get; set; }
            /// <summary>
            /// Read-only list reference that starts empty. ReconcileInventoryWithLedger adds notes
            /// to it.
            /// </summary>
            public List<string> Notes { get; } = new List<string>();

            /// <summary>
            /// Renders a text summary: the inventory totals and verdict, each account's line, the
            /// COGS period and verdict, the engine bridge report when present, and then the notes.
            /// </summary>
            public string BuildReport()
            {
                StringBuilder f = new StringBuilder();
                // The date uses the UiStrings.hy() format with the invariant culture, while the
                // amounts below are formatted with the current culture.
                f.AppendLine(MessageTexts.BAI() + AsOf.ToString(UiStrings.hy(), CultureInfo.InvariantCulture));
                f.AppendLine(MessageTexts.BAi() + SubledgerValue.ToString(UiStrings.aYG()));
                f.AppendLine(UiStrings.BcD() + LedgerValue.ToString(UiStrings.aYG()));
                // The reconciling-entries line is printed only when that total is non-zero.
                if (ReconcilingEntriesValue != decimal.Zero)
                    f.AppendLine(MessageTexts.BAJ() + ReconcilingEntriesValue.ToString(UiStrings.aYG()));
                // One verdict line showing the ok or mismatch text, the difference and the
                // tolerance.
                f.AppendLine((IsReconciled ? UiStrings.HFM() : MessageTexts.BAj()) + UiStrings.bCF() + Difference.ToString(UiStrings.aYG()) + UiStrings.bko() + Tolerance.ToString(UiStrings.aYG()) + UiStrings.EU());

                if (ByAccount != null)
                {
                    // Each by-account row is printed with its own pass flag, code, name,
                    // subledger, ledger and difference.
                    foreach (DataRow r in ByAccount.Rows)
                    {
                        decimal diff = r[UiStrings.bkO()] == DBNull.Value ? 0M : Convert.ToDecimal(r[UiStrings.bkO()]);
                        // A missing flag is treated as not passed.
                        bool ok = r[UiStrings.bkK()] != DBNull.Value && Convert.ToBoolean(r[UiStrings.bkK()]);
                        // The subledger and ledger cells are converted without DBNull checks.
                        // ReconcileInventoryWithLedger always fills them, so tables built
                        // elsewhere must do the same.
                        f.AppendLine(UiStrings.bjB() + (ok ? UiStrings.HFM() : MessageTexts.BAj()) + Convert.ToString(r[UiStrings.z()]) + UiStrings.FieldSeparator() + Convert.ToString(r[UiStrings.aa()])
                            + UiStrings.bkk() + Convert.ToDecimal(r[UiStrings.bkL()]).ToString(UiStrings.aYG())
                            + UiStrings.bkl() + Convert.ToDecimal(r[UiStrings.bkM()]).ToString(UiStrings.aYG())
                            + UiStrings.bkn() + diff.ToString(UiStrings.aYG()));
                    }
                }
                f.AppendLine();
                // The COGS period is printed from CogsFrom to CogsTo, both in the invariant date
                // format.
                f.AppendLine(MessageTexts.BAK() + CogsFrom.ToString(UiStrings.hy(), CultureInfo.InvariantCulture) + UiStrings.aYe() + CogsTo.ToString(UiStrings.hy(), CultureInfo.InvariantCulture));
                f.AppendLine(MessageTexts.BAk() + CogsLedger.ToString(UiStrings.aYG())
                    + MessageTexts.BAL() + CogsIssues.ToString(UiStrings.aYG()));
                if (CogsReconcilingEntries != decimal.Zero)
                    f.AppendLine(MessageTexts.BAl() + CogsReconcilingEntries.ToString(UiStrings.aYG()));
                // Same verdict layout as the inventory line, using the COGS difference and
                // tolerance.
                f.AppendLine((
                    IsCogsReconciled ? UiStrings.HFM() : MessageTexts.BAj()) + UiStrings.bCF() + CogsDifference.ToString(UiStrings.aYG()) + UiStrings.bko() + CogsTolerance.ToString(UiStrings.aYG()) + UiStrings.EU());
                // The bridge section appears only when ReconcileInventoryWithLedger filled it,
                // which needs asOf today or later and the costing engine enabled.
                if (EngineBridge != null)
                {
                    f.AppendLine();
                    f.AppendLine(MessageTexts.BAM());
                    f.Append(EngineBridge.BuildReport());
                }
                // Each note goes on its own line, prefixed with MessageTexts.BAm(), in the order
                // it was added.
                foreach (string i in Notes)
                    f.AppendLine(MessageTexts.BAm() + i);
                return f.ToString();
            }
        }
    }
}
