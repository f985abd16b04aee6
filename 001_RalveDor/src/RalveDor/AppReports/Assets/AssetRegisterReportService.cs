/*
 * Builds a fixed-asset register for a reporting window, with an opening and a closing balance per
 * asset and the period's movements between them. Build loads the asset rows, the depreciation runs
 * and, when the schema has them, the asset events, then turns each asset into a row and groups the
 * rows by class, cost center and account. BuildSnapshotAtDate rebuilds an asset card at a given
 * date by undoing events dated after it and adding run movements up to that month. BuildRow calls
 * it for the day before FromDate and for AsOfDate and derives movements from the two results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppReports.Assets
{
    public sealed class AssetRegisterReportService
    {
        /// <summary>
        /// Shared with _assets, so the asset queries and the schema checks go through the same
        /// DatabaseAccess instance.
        /// </summary>
        private readonly DatabaseAccess _db;
        private readonly FixedAssetService _assets;
        /// <summary>
        /// Notes that contain this text mark an impairment as a carried provision. IsProvisionCarry
        /// looks for it with an ordinal search.
        /// </summary>
        public const string ProvisionCarryMarkerText = "[PROVISION_CARRY]";
        /// <summary>
        /// Marks an impairment reversal as a provision release. It is only looked for when the
        /// event kind is an impairment reversal.
        /// </summary>
        internal const string ProvisionReleaseMarker = "[HFS_RELEASE]";

        /// <summary>
        /// When no DatabaseAccess is passed, a new one is created. FixedAssetService is then built
        /// on that same instance.
        /// </summary>
        public AssetRegisterReportService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
            _assets = new FixedAssetService(_db);
        }

        /// <summary>
        /// A null query is replaced by a default AssetRegisterQuery. The result's dates are stored
        /// without their time part, so the echoed window matches the whole-day comparisons used
        /// later.
        /// </summary>
        public AssetRegisterResult Build(AssetRegisterQuery query)
        {
            AssetRegisterQuery q = query ?? new AssetRegisterQuery();
            AssetRegisterResult result = new AssetRegisterResult
            {
                AsOfDate = q.AsOfDate.Date,
                FromDate = q.FromDate.Date
            };

            // With no asset rows, Build returns after adding a single note. Runs and events are
            // then never queried.
            DataTable assets = LoadAssets(q);
            if (assets.Rows.Count == 0)
            {
                result.Notes.Add(UiStrings.AssetRegisterNoAssets);
                return result;
            }

            // Runs and events are loaded once for every asset and keyed by asset id. BuildRow then
            // only does dictionary lookups per row.
            Dictionary<int, AccountPeriodLedger> aggregations = LoadRunAggregations(q);
            Dictionary<int, List<AssetEvent>> events = LoadEvents(q);
            // The missing-events note does not stop the report. Rows are still built, but with no
            // events to undo, so accounts and status come from the current columns.
            if (!_assets.HasEventsSchema)
            {
                result.Notes.Add(UiStrings.AssetRegisterEventsMissing);
            }

            foreach (DataRow row in assets.Rows)
            {
                // BuildRow returns null for rows that fail the closing account filter or have no
                // cost and no accumulated depreciation at either end. Such rows are dropped here.
                AssetRegisterRow built = BuildRow(row, aggregations, events, q);
                if (built != null)
                {
                    result.Rows.Add(built);
                }
            }

            // Rows are sorted by code before grouping. GroupBy keeps source order inside each
            // group, so the rows in every group also stay in code order.
            result.Rows.Sort((a, b) => string.Compare(a.AssetCode, b.AssetCode, StringComparison.Ordinal));
            GroupInto(result.ByClass, result.Rows, r => string.IsNullOrWhiteSpace(r.AssetClassName)
                ? UiStrings.AssetRegisterClassUnclassified : r.AssetClassName);
            GroupInto(result.ByCostCenter, result.Rows, r => string.IsNullOrWhiteSpace(r.CostCenterName)
                ? UiStrings.AssetRegisterCostCenterUnassigned : r.CostCenterName);
            // Trim removes leading and trailing spaces and hyphens from the joined key, so an
            // empty code or name does not leave those characters at the ends.
            GroupInto(result.ByAccount, result.Rows, r =>
                (r.AssetAccountCode + UiStrings.PayTypeSeparator() + r.AssetAccountName).Trim(' ', '-'));

            return result;
        }

        /// <summary>
        /// Each distinct key becomes one group, and the groups are appended in ordinal key order.
        /// Key and Caption are both set to the key text, and target is only added to, never
        /// cleared.
        /// </summary>
        private static void GroupInto(List<AssetRegisterGroup> target, List<AssetRegisterRow> rows,
            Func<AssetRegisterRow, string> keySelector)
        {
            foreach (IGrouping<string, AssetRegisterRow> grouping in rows.GroupBy(keySelector)
                         .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                AssetRegisterGroup group = new AssetRegisterGroup { Key = grouping.Key, Caption = grouping.Key };
                group.Rows.AddRange(grouping);
                target.Add(group);
            }
        }

        private DataTable LoadAssets(AssetRegisterQuery query)
        {
            // The two schema flags pick SQL fragments. Extended columns decide whether real or
            // null-filled columns are selected; the events schema decides the account source, the
            // account filter clause and whether a disposed filter fragment is inserted.
            bool ext = _assets.HasExtendedColumns;
            bool e = _assets.HasEventsSchema;
            List<string> where = new List<string> { UiStrings.AssetsLiveCoa };
            // The cutoff parameter is always bound to AsOfDate without time. Each optional filter
            // adds its parameter only when its clause is added, so clauses and parameters stay
            // paired.
            List<MySql.Data.MySqlClient.MySqlParameter> parameters = new List<MySql.Data.MySqlClient.MySqlParameter>
            {
                new MySql.Data.MySqlClient.MySqlParameter(UiStrings.FixedAssetParamCutoff,
                    MySql.Data.MySqlClient.MySqlDbType.Date) { Value = query.AsOfDate.Date }
            };

            // Disposed assets are excluded in SQL unless the query asks for them.
            if (!query.IncludeDisposed)
            {
                where.Add(UiStrings.AssetRegisterExcludeDisposedSql);
            }

            // A filter id of zero or below means no filter. The same rule holds for the asset
            // account and asset class filters below.
            if (query.CostCenterID > 0)
            {
                where.Add(UiStrings.AssetRegisterFilterCostCenterSql);
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter(
                    UiStrings.AssetRegisterParamCostCenterId, MySql.Data.MySqlClient.MySqlDbType.Int32)
                { Value = query.CostCenterID });
            }

            if (query.AssetAccountID > 0)
            {
                where.Add(e ? UiStrings.AssetsEventAssetCurrent : UiStrings.AssetsAssetAccountOf);
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter(
                    UiStrings.FixedAssetParamAssetAccountId, MySql.Data.MySqlClient.MySqlDbType.Int32)
                { Value = query.AssetAccountID });
            }

            // The asset class filter is silently skipped when the extended columns are missing,
            // even if an id was given.
            if (query.AssetClassID > 0 && ext)
            {
                where.Add(UiStrings.AssetsFilterSql);
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter(
                    UiStrings.FixedAssetParamAssetClassId, MySql.Data.MySqlClient.MySqlDbType.Int32)
                { Value = query.AssetClassID });
            }

            // The fragments are concatenated in a fixed order: select list, extended columns,
            // account source, joins, optional disposed filter, the WHERE keyword, the clauses
            // joined by the AND fragment, then the ordering. Filter values travel only as
            // parameters.
            string extendedColumns = ext ? UiStrings.AssetRegisterExtendedColumnsSql : UiStrings.AssetRegisterExtendedColumnsNullSql;
            string accountSource = e ? UiStrings.AssetRegisterSourceEvents : UiStrings.AssetRegisterSourceAssets;
            string disposedFilter = e ? UiStrings.AssetRegisterDisposedFilterSql : string.Empty;

            DataTable dt = new DataTable();
            _db.GetData(
                UiStrings.AssetRegisterBuildSelectSql
                + extendedColumns
                + accountSource
                + UiStrings.AssetRegisterBuildJoinsSql
                + disposedFilter
                + UiStrings.AssetRegisterBuildWhereSql
                + string.Join(UiStrings.AssetRegisterBuildAndJoinSql, where)
                + UiStrings.AssetRegisterBuildOrderSql,
                parameters.ToArray(),
                dt);
            return dt;
        }

        private Dictionary<int, AccountPeriodLedger> LoadRunAggregations(AssetRegisterQuery query)
        {
            Dictionary<int, AccountPeriodLedger> map = new Dictionary<int, AccountPeriodLedger>();
            DataTable dt = new DataTable();
            // The active clause comes from FixedAssetService with the run alias. The query takes
            // no parameters, so runs for every asset are read regardless of the window.
            _db.GetData(
                UiStrings.AssetRegisterLoadRunsSql
                + _assets.RunsActiveClause(UiStrings.AssetRegisterAliasRun, true)
                + UiStrings.AssetRegisterLoadRunsOrderSql,
                null,
                dt);
            foreach (DataRow row in dt.Rows)
            {
                int assetId = Convert.ToInt32(row[UiStrings.FixedAssetColAssetId]);
                if (!map.TryGetValue(assetId, out AccountPeriodLedger agg))
                {
                    agg = new AccountPeriodLedger();
                    map[assetId] = agg;
                }
                // Each run row adds one tuple: its period sort key, the accumulated depreciation
                // before the run and the accumulated depreciation after it. An asset's rows are
                // kept in the order the query returns them.
                agg.Periods.Add((Convert.ToInt32(row[UiStrings.AssetRegisterColPeriodSortKey]),
                    ToDecimal(row[UiStrings.AssetRegisterColPreviousAccumulated]),
                    ToDecimal(row[UiStrings.AssetRegisterColNewAccumulated])));
            }
            return map;
        }

        private Dictionary<int, List<AssetEvent>> LoadEvents(AssetRegisterQuery query)
        {
            // Without the events schema the map stays empty. BuildRow then falls back to an empty
            // list for each asset.
            Dictionary<int, List<AssetEvent>> map = new Dictionary<int, List<AssetEvent>>();
            if (!_assets.HasEventsSchema)
            {
                return map;
            }

            DataTable dt = new DataTable();
            _db.GetData(UiStrings.AssetRegisterLoadEventsSql, null, dt);
            foreach (DataRow row in dt.Rows)
            {
                int assetId = Convert.ToInt32(row[UiStrings.FixedAssetColAssetId]);
                if (!map.TryGetValue(assetId, out List<AssetEvent> list))
                {
                    list = new List<AssetEvent>();
                    map[assetId] = list;
                }
                // A null event type becomes an empty string, so the kind comparisons below never
                // see null.
                string kind = Convert.ToString(row[UiStrings.FixedAssetColEventType]) ?? string.Empty;
                // En una baja parcial, el marcador guarda la amortización acumulada de apertura retirada.
                decimal openingAccumRemoved = 0m;
                // The marker is parsed for both disposal kinds, but its opening accumulated amount
                // is kept only when the marker says the disposal was partial. Otherwise it stays
                // zero.
                if (kind == UiStrings.FixedAssetEventKindDisposal || kind == UiStrings.FixedAssetEventKindPartialDisposal)
                {
                    AssetDisposalMarkerData marker = AssetDisposalMarkerData.Parse(
                        Convert.ToString(row[UiStrings.AssetRegisterColEventNotes]) ?? string.Empty);
                    if (marker != null && marker.IsPartial)
                    {
                        openingAccumRemoved = marker.OpeningAccumRemoved;
                    }
                }
                // One AssetEvent is built per event row and appended to its asset's list in query
                // order. Dates are truncated to whole days so they compare cleanly with the report
                // dates.
                list.Add(new AssetEvent
                {
                    Kind = kind,
                    EffectiveDate = Convert.ToDateTime(row[UiStrings.FixedAssetColEventDate]).Date,
                    Amount = ToDecimal(row[UiStrings.FixedAssetColAmount]),
                    OpeningAccumRemoved = openingAccumRemoved,
                    Notes = Convert.ToString(row[UiStrings.Col_Notes]) ?? string.Empty,
                    ProvisionAccountID = Convert.ToInt32(row[UiStrings.AssetRegisterColProvisionAccountId]),
                    FromAssetAccountID = Convert.ToInt32(row[UiStrings.AssetRegisterColFromAssetAccountId]),
                    ToAssetAccountID = Convert.ToInt32(row[UiStrings.AssetRegisterColToAssetAccountId]),
                    FromAccumDepAccountID = Convert.ToInt32(row[UiStrings.AssetRegisterColFromAccumDepAccountId]),
                    ToAccumDepAccountID = Convert.ToInt32(row[UiStrings.AssetRegisterColProvisionAccountId]),
                    FromDepExpenseAccountID = Convert.ToInt32(row[UiStrings.AssetRegisterColFromDepExpenseAccountId]),
                    ToDepExpenseAccountID = Convert.ToInt32(row[UiStrings.AssetRegisterColToDepExpenseAccountId]),
                    FromStatus = Convert.ToString(row[UiStrings.AssetRegisterColFromDepreciationStatus]) ?? string.Empty,
                    ToStatus = Convert.ToString(row[UiStrings.AssetRegisterColToDepreciationStatus]) ?? string.Empty
                });
            }
            return map;
        }

        /// <summary>
        /// Returns cost, accumulated depreciation, impairment, status and the three account ids as
        /// they stood at the end of asOf. BuildRow calls it for the opening date, the closing date
        /// and, for assets acquired in the window, the acquisition date.
        /// </summary>
        private AssetBalances BuildSnapshotAtDate(DataRow row, List<AssetEvent> events, AccountPeriodLedger ledger, DateTime asOf)
        {
            // The account ids start from the row's current columns and are changed only if later
            // events are undone.
            AssetBalances snapshot = new AssetBalances
            {
                AssetAccountID = Convert.ToInt32(row[UiStrings.FixedAssetColAssetAccountId]),
                AccumDepAccountID = Convert.ToInt32(row[UiStrings.FixedAssetColAccumDepAccountId]),
                DepExpenseAccountID = Convert.ToInt32(row[UiStrings.FixedAssetColDepExpenseAccountId])
            };

            DateTime acquisitionDate = Convert.ToDateTime(row[UiStrings.FixedAssetColAcquisitionDate]).Date;
            // Before acquisition the card does not exist yet. All amounts stay zero and the
            // accounts are set to zero, which BuildRow reads as "keep the row's current accounts".
            if (asOf < acquisitionDate)
            {
                snapshot.AssetAccountID = 0;
                snapshot.AccumDepAccountID = 0;
                snapshot.DepExpenseAccountID = 0;
                return snapshot;
            }

            DateTime? disposalDate = row[UiStrings.FixedAssetColDisposalDate] != DBNull.Value
                ? Convert.ToDateTime(row[UiStrings.FixedAssetColDisposalDate]).Date : (DateTime?)null;
            // When disposed on or before asOf, the snapshot keeps the row's accounts and zero
            // amounts and carries only the disposed status.
            if (disposalDate.HasValue && disposalDate.Value <= asOf)
            {
                snapshot.Status = UiStrings.AssetCardStatusDisposed;
                return snapshot;
            }

            // These start at the card's current values. The loop below moves them back to asOf by
            // undoing each later event.
            decimal cost = ToDecimal(row[UiStrings.FixedAssetColCost]);
            decimal accumulated = ToDecimal(row[UiStrings.FixedAssetColOpeningAccumulated]);
            string status = AssetCardStatus.Normalize(Convert.ToString(row[UiStrings.FixedAssetColDepreciationStatus]));
            int assetAccountId = snapshot.AssetAccountID;
            int accumDepAccountId = snapshot.AccumDepAccountID;
            int depExpenseAccountId = snapshot.DepExpenseAccountID;

            // Los eventos posteriores a la fecha se deshacen para recomponer la tarjeta a esa fecha.
            foreach (AssetEvent ev in events.Where(e => e.EffectiveDate > asOf))
            {
                // Only events dated after asOf are undone, in list order. Because each revert
                // overwrites the account and status variables, the event processed last sets their
                // final values.
                string kind = ev.Kind;
                if (kind == UiStrings.FixedAssetEventKindAcquisition)
                {
                    // A later acquisition added cost, so that amount is taken off again.
                    cost -= ev.Amount;
                }
                else if (kind == UiStrings.FixedAssetEventKindDisposal)
                {
                    // A later full disposal gives back its amount and the opening accumulated
                    // amount it removed, unless the event's target status is disposed. The status
                    // always goes back to the event's FromStatus, or to active when that is blank.
                    if (!string.Equals(ev.ToStatus, UiStrings.AssetCardStatusDisposed, StringComparison.OrdinalIgnoreCase))
                    {
                        cost += ev.Amount;
                        accumulated += ev.OpeningAccumRemoved;
                    }
                    status = string.IsNullOrWhiteSpace(ev.FromStatus)
                        ? UiStrings.AssetCardStatusActive
                        : AssetCardStatus.Normalize(ev.FromStatus);
                }
                else if (kind == UiStrings.FixedAssetEventKindPartialDisposal)
                {
                    // For a partial disposal the test is on FromStatus: amounts are given back
                    // unless the card was already disposed before the event.
                    if (!string.Equals(ev.FromStatus, UiStrings.AssetCardStatusDisposed, StringComparison.OrdinalIgnoreCase))
                    {
                        cost += ev.Amount;
                        accumulated += ev.OpeningAccumRemoved;
                    }
                    status = AssetCardStatus.Normalize(ev.FromStatus);
                }
                else if (kind == UiStrings.FixedAssetEventKindClassification)
                {
                    // When the notes carry the disposal marker prefix, cost is replaced by the
                    // marker's original cost (if positive) and accumulated by its released amount.
                    // Without the prefix both stay unchanged.
                    ParseDisposalMarker(ev.Notes, ref cost, ref accumulated);
                    status = AssetCardStatus.Normalize(ev.FromStatus);
                    RevertAccounts(ev, ref assetAccountId, ref accumDepAccountId, ref depExpenseAccountId);
                }
                else if (kind == UiStrings.FixedAssetEventKindTransfer)
                {
                    RevertAccounts(ev, ref assetAccountId, ref accumDepAccountId, ref depExpenseAccountId);
                }
                else if (kind == UiStrings.FixedAssetEventKindStatusChange)
                {
                    status = AssetCardStatus.Normalize(ev.FromStatus);
                    // A status change moves accounts back only when it recorded a target asset
                    // account.
                    if (ev.ToAssetAccountID > 0)
                    {
                        RevertAccounts(ev, ref assetAccountId, ref accumDepAccountId, ref depExpenseAccountId);
                    }
                }
                else if (kind == UiStrings.FixedAssetEventKindReclassification)
                {
                    status = AssetCardStatus.Normalize(ev.FromStatus);
                    RevertAccounts(ev, ref assetAccountId, ref accumDepAccountId, ref depExpenseAccountId);
                }
            }

            DateTime? openingAccumDate = row[UiStrings.FixedAssetColOpeningAccumDate] != DBNull.Value
                ? Convert.ToDateTime(row[UiStrings.FixedAssetColOpeningAccumDate]).Date : (DateTime?)null;
            // An opening accumulated figure dated after asOf did not exist yet, so it is dropped
            // before run movements are added.
            if (openingAccumDate.HasValue && openingAccumDate.Value > asOf)
            {
                accumulated = 0m;
            }

            // Month key as year times 100 plus month, so keys sort in calendar order. The ledger's
            // period keys are compared on the same scale.
            int key = (asOf.Year * 100) + asOf.Month;
            // Movement is the sum of (new minus previous) for runs up to the month. For example,
            // runs 0→100 and 100→200 give 300 minus 100, which is 200.
            decimal movement = ledger.SumClosingThrough(key) - ledger.SumOpeningThrough(key);
            snapshot.Cost = ToCents(cost);
            // Accumulated depreciation is floored at zero after adding the movement.
            snapshot.Accumulated = ToCents(Math.Max(0m, accumulated + movement));
            // Net impairment to date is impairments minus reversals, floored at zero. For example,
            // 500 impaired and 200 reversed gives 300; with 600 reversed instead, it gives 0.
            snapshot.Impairment = ToCents(Math.Max(0m, events
                .Where(e => e.EffectiveDate <= asOf)
                .Sum(e => e.Kind == UiStrings.FixedAssetEventKindImpairment
                    ? e.Amount
                    : e.Kind == UiStrings.FixedAssetEventKindImpairmentReversal ? -e.Amount : 0m)));
            snapshot.Status = status;
            snapshot.AssetAccountID = assetAccountId;
            snapshot.AccumDepAccountID = accumDepAccountId;
            snapshot.DepExpenseAccountID = depExpenseAccountId;
            return snapshot;
        }

        /// <summary>
        /// Each account moves back to the event's From account only when that id is positive. A
        /// zero From id leaves the current value as it is.
        /// </summary>
        private static void RevertAccounts(AssetEvent ev, ref int assetAccountId, ref int accumDepAccountId, ref int depExpenseAccountId)
        {
            if (ev.FromAssetAccountID > 0)
            {
                assetAccountId = ev.FromAssetAccountID;
            }
            if (ev.FromAccumDepAccountID > 0)
            {
                accumDepAccountId = ev.FromAccumDepAccountID;
            }
            if (ev.FromDepExpenseAccountID > 0)
            {
                depExpenseAccountId = ev.FromDepExpenseAccountID;
            }
        }

        /// <summary>
        /// Returns null when the asset falls outside the account filter or is empty at both ends.
        /// Otherwise it fills balances and movements so that opening plus movements reconciles to
        /// closing.
        /// </summary>
        private AssetRegisterRow BuildRow(DataRow row, Dictionary<int, AccountPeriodLedger> aggregations,
            Dictionary<int, List<AssetEvent>> events, AssetRegisterQuery query)
        {
            int assetId = Convert.ToInt32(row[UiStrings.FixedAssetColAssetId]);
            AssetRegisterRow r = new AssetRegisterRow
            {
                AssetID = assetId,
                AssetCode = Convert.ToString(row[UiStrings.FixedAssetColAssetCode]) ?? string.Empty,
                AssetName = Convert.ToString(row[UiStrings.AssetRegisterColAssetName]) ?? string.Empty,
                AssetClassName = Convert.ToString(row[UiStrings.FixedAssetColAssetClassName]) ?? string.Empty,
                CostCenterName = Convert.ToString(row[UiStrings.AssetRegisterColCostCenterName]) ?? string.Empty,
                AssetAccountID = Convert.ToInt32(row[UiStrings.FixedAssetColAssetAccountId]),
                AssetAccountCode = Convert.ToString(row[UiStrings.AssetRegisterColSourceAssetCode]) ?? string.Empty,
                AssetAccountName = Convert.ToString(row[UiStrings.AssetRegisterColFromAssetAccountName]) ?? string.Empty,
                AccumDepAccountID = Convert.ToInt32(row[UiStrings.FixedAssetColAccumDepAccountId]),
                AccumAccountCode = Convert.ToString(row[UiStrings.AssetRegisterColFromAccumDepCode]) ?? string.Empty,
                DepExpenseAccountID = Convert.ToInt32(row[UiStrings.FixedAssetColDepExpenseAccountId]),
                ExpenseAccountCode = Convert.ToString(row[UiStrings.AssetRegisterColFromDepExpenseCode]) ?? string.Empty,
                AcquisitionDate = Convert.ToDateTime(row[UiStrings.FixedAssetColAcquisitionDate]).Date,
                DisposalDate = row[UiStrings.FixedAssetColDisposalDate] != DBNull.Value
                    ? Convert.ToDateTime(row[UiStrings.FixedAssetColDisposalDate]).Date : (DateTime?)null,
                SerialNo = Convert.ToString(row[UiStrings.FixedAssetColSerialNo]) ?? string.Empty,
                Location = Convert.ToString(row[UiStrings.FixedAssetColLocation]) ?? string.Empty,
                Custodian = Convert.ToString(row[UiStrings.FixedAssetColCustodian]) ?? string.Empty,
                UsefulLifeMonths = Convert.ToInt32(row[UiStrings.FixedAssetColUsefulLifeMonths]),
                MethodCaption = DepreciationScheduleCalculator.MethodCaption(
                    Convert.ToString(row[UiStrings.FixedAssetColDepreciationMethod]))
            };

            // Las cuentas y el estado de la tarjeta pueden haber cambiado después del
            // corte, así que se reconstruyen desde los eventos en vez de confiar solo
            // en las columnas actuales.
            List<AssetEvent> eventList = events.TryGetValue(assetId, out List<AssetEvent> found) ? found : new List<AssetEvent>();
            // Assets without runs get an empty ledger, so all run sums for them are zero.
            AccountPeriodLedger agg = aggregations.TryGetValue(assetId, out AccountPeriodLedger found2) ? found2 : new AccountPeriodLedger();

            AssetBalances closing = BuildSnapshotAtDate(row, eventList, agg, query.AsOfDate.Date);
            // The opening balance is the closing balance of the day before FromDate.
            AssetBalances opening = BuildSnapshotAtDate(row, eventList, agg, query.FromDate.Date.AddDays(-1d));

            // When events show a different asset account at the cutoff, the row takes that account
            // and looks up its code and name. A zero id from the snapshot never replaces the row's
            // value.
            if (closing.AssetAccountID > 0 && closing.AssetAccountID != r.AssetAccountID)
            {
                r.AssetAccountID = closing.AssetAccountID;
                (string code, string name) = LookupAccount(closing.AssetAccountID);
                r.AssetAccountCode = code;
                r.AssetAccountName = name;
            }
            // Only the code is looked up for the accumulated and expense accounts, because the row
            // has no name field for them.
            if (closing.AccumDepAccountID > 0 && closing.AccumDepAccountID != r.AccumDepAccountID)
            {
                r.AccumDepAccountID = closing.AccumDepAccountID;
                r.AccumAccountCode = LookupAccount(closing.AccumDepAccountID).Code;
            }
            if (closing.DepExpenseAccountID > 0 && closing.DepExpenseAccountID != r.DepExpenseAccountID)
            {
                r.DepExpenseAccountID = closing.DepExpenseAccountID;
                r.ExpenseAccountCode = LookupAccount(closing.DepExpenseAccountID).Code;
            }

            // El filtro por cuenta de activo se decide por la cuenta al cierre, no por los
            // eventos intermedios.
            if (query.AssetAccountID > 0 && r.AssetAccountID != query.AssetAccountID)
            {
                // This second check uses the reconstructed closing account. It can drop assets
                // that the SQL account filter let through.
                return null;
            }

            r.ClosingCost = closing.Cost;
            r.ClosingAccumulated = closing.Accumulated;
            r.ClosingImpairment = closing.Impairment;
            r.OpeningCost = opening.Cost;
            r.OpeningAccumulated = opening.Accumulated;
            r.OpeningImpairment = opening.Impairment;

            // An asset with no cost and no accumulated depreciation at either end is left out.
            // Impairment alone does not keep it.
            if (r.ClosingCost == 0m && r.OpeningCost == 0m && r.ClosingAccumulated == 0m && r.OpeningAccumulated == 0m)
            {
                return null;
            }

            // The provision account is taken from the first impairment, in loaded order, dated on
            // or before the cutoff that has a positive account. It is zero when there is none.
            r.ProvisionAccountID = eventList
                .Where(e => e.Kind == UiStrings.FixedAssetEventKindImpairment
                    && e.EffectiveDate <= query.AsOfDate.Date
                    && e.ProvisionAccountID > 0)
                .Select(e => e.ProvisionAccountID)
                .FirstOrDefault();

            // Period events fall inside the window with both ends included.
            List<AssetEvent> periodEvents = eventList
                .Where(e => e.EffectiveDate >= query.FromDate.Date && e.EffectiveDate <= query.AsOfDate.Date)
                .ToList();
            int fromKey = (query.FromDate.Year * 100) + query.FromDate.Month;
            int toKey = (query.AsOfDate.Year * 100) + query.AsOfDate.Month;
            // Acquisition events inside the window are summed as additions.
            decimal acquisitions = ToCents(periodEvents.Where(e => e.Kind == UiStrings.FixedAssetEventKindAcquisition).Sum(e => e.Amount));
            // Un activo adquirido dentro del periodo entra con el costo que tenía en su
            // fecha de adquisición.
            decimal acquisitionOpeningCost = r.AcquisitionDate >= query.FromDate.Date && r.AcquisitionDate <= query.AsOfDate.Date
                ? BuildSnapshotAtDate(row, eventList, agg, r.AcquisitionDate).Cost : 0m;

            // For an asset acquired in the window, additions also include the cost rebuilt at the
            // acquisition date. The opening snapshot holds zero cost for it, because the day
            // before FromDate is before acquisition.
            r.Additions = ToCents(acquisitions + acquisitionOpeningCost);

            // Clasificación como mantenido para la venta: el marcador guarda el costo
            // original; la diferencia con el importe del evento es lo traspasado.
            decimal transferredOut = 0m;
            // For each in-period classification whose marker holds a positive original cost, the
            // amount moved to held for sale is that cost minus the event amount. For example, 1000
            // minus 700 gives 300. The released amount from the marker is read but not used here.
            foreach (AssetEvent ev in periodEvents.Where(e => e.IsClassification))
            {
                decimal originalCost = 0m;
                decimal released = 0m;
                ParseDisposalMarker(ev.Notes, ref originalCost, ref released);
                if (originalCost > 0m)
                {
                    transferredOut += (originalCost - ev.Amount);
                }
            }
            r.TransferredToHeldForSale = ToCents(transferredOut);
            // Depreciation of the period is the run movement for every month key from FromDate to
            // AsOfDate, both included.
            r.DepreciationOfPeriod = ToCents(agg.SumClosingRange(fromKey, toKey) - agg.SumOpeningRange(fromKey, toKey));
            // Carried-provision impairments are left out of the loss, and provision-release
            // reversals are left out of the reversal. Both appear only in ImpairmentReleased.
            r.ImpairmentLoss = ToCents(periodEvents.Where(e => e.Kind == UiStrings.FixedAssetEventKindImpairment && !e.IsProvisionCarry)
                .Sum(e => e.Amount));
            r.ImpairmentReversal = ToCents(periodEvents.Where(e => e.Kind == UiStrings.FixedAssetEventKindImpairmentReversal && !e.IsProvisionRelease)
                .Sum(e => e.Amount));
            // Released is release reversals minus carried impairments, so it can come out
            // negative.
            r.ImpairmentReleased = ToCents(
                periodEvents.Where(e => e.Kind == UiStrings.FixedAssetEventKindImpairmentReversal && e.IsProvisionRelease).Sum(e => e.Amount)
                - periodEvents.Where(e => e.Kind == UiStrings.FixedAssetEventKindImpairment && e.IsProvisionCarry).Sum(e => e.Amount));

            // Disposals are derived as a balancing figure rather than summed from events. For
            // example, opening 1000, additions 200, transfers 0 and closing 900 give 300.
            r.Disposals = ToCents(r.OpeningCost + r.Additions - r.TransferredToHeldForSale - r.ClosingCost);
            // Accumulated depreciation removed balances the same way: opening plus period
            // depreciation minus closing.
            r.AccumulatedRemoved = ToCents(r.OpeningAccumulated + r.DepreciationOfPeriod - r.ClosingAccumulated);

            r.Status = closing.Status;
            // A disposal date on or before the cutoff overrides the snapshot status with the
            // disposed caption.
            r.StatusCaption = r.DisposalDate.HasValue && r.DisposalDate.Value <= query.AsOfDate.Date
                ? UiStrings.AssetRegisterDisposedCaption
                : AssetCardStatus.Caption(closing.Status);
            r.IsDisposedInPeriod = r.DisposalDate.HasValue
                && r.DisposalDate.Value >= query.FromDate.Date
                && r.DisposalDate.Value <= query.AsOfDate.Date;

            return r;
        }

        /// <summary>
        /// Does nothing when the notes lack the marker prefix. When the prefix is present, released
        /// is always overwritten (zero if its field is absent), while originalCost changes only for
        /// a positive parsed cost.
        /// </summary>
        private static void ParseDisposalMarker(string notes, ref decimal originalCost, ref decimal released)
        {
            string text = notes ?? string.Empty;
            if (text.IndexOf(UiStrings.AssetDisposalMarkerPrefix, StringComparison.Ordinal) < 0)
            {
                return;
            }

            decimal parsedCost = ParseMarkerAmount(text, UiStrings.AssetDisposalMarkerOriginalCost);
            decimal parsedReleased = ParseMarkerAmount(text, UiStrings.AssetDisposalMarkerReleased);
            if (parsedCost > 0m)
            {
                originalCost = parsedCost;
            }
            released = parsedReleased;
        }

        /// <summary>
        /// Reads the text after the field up to the next semicolon, or to the end of the string,
        /// trims it and parses it with invariant culture. NumberStyles.Number accepts a sign,
        /// thousands separators and a decimal point, so "1,250.50" gives 1250.50. A missing field
        /// or unparsable text gives zero.
        /// </summary>
        private static decimal ParseMarkerAmount(string text, string field)
        {
            int start = text.IndexOf(field, StringComparison.Ordinal);
            if (start < 0)
            {
                return 0m;
            }
            int from = start + field.Length;
            int until = text.IndexOf(';', from);
            if (until < 0)
            {
                until = text.Length;
            }
            decimal value;
            return decimal.TryParse(text.Substring(from, until - from).Trim(), NumberStyles.Number,
                CultureInfo.InvariantCulture, out value) ? value : 0m;
        }

        /// <summary>
        /// Returns empty code and name for ids of zero or below, or when no account row is found.
        /// Each call runs one query, and BuildRow calls it only when a reconstructed account
        /// differs.
        /// </summary>
        private (string Code, string Name) LookupAccount(int accountId)
        {
            if (accountId <= 0)
            {
                return (string.Empty, string.Empty);
            }

            DataTable dt = new DataTable();
            _db.GetData(UiStrings.AssetRegisterLookupAccountSql,
                new[] { new MySql.Data.MySqlClient.MySqlParameter(UiStrings.AssetRegisterParamAccountId, MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = accountId } },
                dt);
            return dt.Rows.Count == 0
                ? (string.Empty, string.Empty)
                : (Convert.ToString(dt.Rows[0][UiStrings.Col_Code]) ?? string.Empty,
                   Convert.ToString(dt.Rows[0][UiStrings.Col_Name]) ?? string.Empty);
        }

        /// <summary>
        /// Null and DBNull both read as zero, so missing amounts add nothing to sums.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value);
        }

        /// <summary>
        /// Rounds to three decimal places, with midpoint values rounded away from zero. For
        /// example, 1.2345 becomes 1.235 and -1.2345 becomes -1.235.
        /// </summary>
        private static decimal ToCents(decimal value)
        {
            return Math.Round(value, 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Per-asset run history as (month key, accumulated before, accumulated after) tuples. The
        /// sums subtract previous from new to get movement.
        /// </summary>
        private sealed class AccountPeriodLedger
        {
            public readonly List<(int Key, decimal Prev, decimal New)> Periods = new List<(int, decimal, decimal)>();

            /// <summary>
            /// Cumulative sums include every period whose key is at or below the given key.
            /// </summary>
            public decimal SumOpeningThrough(int key)
            {
                return Periods.Where(p => p.Key <= key).Sum(p => p.Prev);
            }

            public decimal SumClosingThrough(int key)
            {
                return Periods.Where(p => p.Key <= key).Sum(p => p.New);
            }

            /// <summary>
            /// Range sums include both the from and the to key.
            /// </summary>
            public decimal SumOpeningRange(int fromKey, int toKey)
            {
                return Periods.Where(p => p.Key >= fromKey && p.Key <= toKey).Sum(p => p.Prev);
            }

            public decimal SumClosingRange(int fromKey, int toKey)
            {
                return Periods.Where(p => p.Key >= fromKey && p.Key <= toKey).Sum(p => p.New);
            }
        }

        /// <summary>
        /// One asset event with its amounts, notes, the before and after account ids and status, as
        /// loaded in LoadEvents. A zero account id means the event has no value for that account.
        /// </summary>
        private sealed class AssetEvent
        {
            public string Kind = string.Empty;
            public DateTime EffectiveDate;
            public decimal Amount;
            /// <summary>
            /// Filled only for partial disposals from the marker, and zero otherwise. Undoing a
            /// disposal adds it back to accumulated depreciation.
            /// </summary>
            public decimal OpeningAccumRemoved;
            public string Notes = string.Empty;
            public int ProvisionAccountID;
            public int FromAssetAccountID;
            public int ToAssetAccountID;
            public int FromAccumDepAccountID;
            public int ToAccumDepAccountID;
            public int FromDepExpenseAccountID;
            public int ToDepExpenseAccountID;
            public string FromStatus = string.Empty;
            public string ToStatus = string.Empty;

            /// <summary>
            /// True only when both the kind and ToStatus equal the classification kind text,
            /// compared ordinally.
            /// </summary>
            public bool IsClassification
            {
                get { return Kind == UiStrings.FixedAssetEventKindClassification
                    && string.Equals(ToStatus, UiStrings.FixedAssetEventKindClassification, StringComparison.Ordinal); }
            }

            /// <summary>
            /// Checked for every kind, but the register uses it only on impairment events.
            /// </summary>
            public bool IsProvisionCarry
            {
                get { return Notes.IndexOf(AssetRegisterReportService.ProvisionCarryMarkerText, StringComparison.Ordinal) >= 0; }
            }

            public bool IsProvisionRelease
            {
                get { return Kind == UiStrings.FixedAssetEventKindImpairmentReversal
                    && Notes.IndexOf(AssetRegisterReportService.ProvisionReleaseMarker, StringComparison.Ordinal) >= 0; }
            }
        }

        /// <summary>
        /// Snapshot result of BuildSnapshotAtDate. Zero account ids mean no account is known at
        /// that date.
        /// </summary>
        private sealed class AssetBalances
        {
            public decimal Cost;
            public decimal Accumulated;
            public decimal Impairment;
            /// <summary>
            /// Defaults to active, so an asset not yet acquired at the snapshot date reports active
            /// with zero amounts.
            /// </summary>
            public string Status = UiStrings.AssetCardStatusActive;
            public int AssetAccountID;
            public int AccumDepAccountID;
            public int DepExpenseAccountID;
        }
    }
}
