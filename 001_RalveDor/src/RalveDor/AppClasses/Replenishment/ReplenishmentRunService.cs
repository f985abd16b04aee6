/*
 * Computes per-product reorder suggestions from consumption, stock, open procurement and reserved
 * quotation quantities, then saves a run header with its suggestion rows. Run reads settings
 * through RunParameters and fetches one fact row per product with the SQL from BuildFactsSql. It
 * adds classification and arrival-month seasonality when those calls succeed, and passes each row
 * through ReplenishmentMath.Compute. Kept rows become 19-slot object arrays whose slot order must
 * match the column and parameter order in InsertSuggestions. The header insert and the batched
 * detail inserts run inside one InTransaction callback, and the saved rows are then read back
 * through GetSuggestions, which adds short ABC/XYZ display columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Replenishment
{
    /// <summary>
    /// Runs the consumption-based replenishment engine: reads the consumption and stock
    /// facts, computes order suggestions in memory and saves the run with its suggestions.
    /// </summary>
    public sealed class ReplenishmentRunService
    {
        /// <summary>
        /// Database helper used by every query and write in this class; the constructor supplies a
        /// new DatabaseAccess when none is passed.
        /// </summary>
        private readonly DatabaseAccess _db;

        /// <summary>Seasonal index thresholds above or below which the arrival month is noted in the reason.</summary>
        public const decimal SeasonHighFactor = 1.30m;
        /// <summary>
        /// Both thresholds are inclusive, because Run compares with &gt;= and &lt;=; a factor of
        /// exactly 0.70 or 1.30 adds the note, while 1.25 does not.
        /// </summary>
        public const decimal SeasonLowFactor = 0.70m;

        /// <summary>
        /// Passing null, or nothing, makes the service create its own DatabaseAccess, so callers
        /// need no setup.
        /// </summary>
        public ReplenishmentRunService(DatabaseAccess db = null) { _db = db ?? new DatabaseAccess(); }

        // ------------------------------------------------------------------
        // Consumption fact query (scope + qty kind applied in SQL)
        // ------------------------------------------------------------------
        private string BuildFactsSql()
        {
            // Both fragments depend on the configured scope and quantity kind. scopeSql is spliced
            // in right after FROM tbl_Products P, and qtySql goes inside SUM, so a settings change
            // alters the query text itself rather than a parameter.
            var scopeSql = MelroliaReplenishment.ConsumptionScopeSql(MelroliaReplenishment.ConsumptionScope);
            var qtySql = MelroliaReplenishment.ConsumptionQtySql(MelroliaReplenishment.ConsumptionScope, MelroliaReplenishment.ConsumptionQtyKind);
            // One row comes back per product, grouped with its suggested planning fields. Stock,
            // on-order and reserved sums are correlated subqueries, so the LEFT JOINs used for
            // consumption do not multiply them. On-order counts only the unreceived remainder of
            // orders that are not deleted. A subquery with no matching rows yields NULL, which
            // ToDecimal later reads as 0.
            return @"
SELECT
    P.fld_ProductID                               AS ProductID,
    SUM(" + qtySql + @")                              AS ConsumedQty,
    (SELECT SUM(IT.fld_UnitQuantity) FROM tbl_InventoryTransactions IT
        WHERE IT.fld_ItemID = P.fld_ProductID) AS StockQty,
    (SELECT SUM(PO.fld_Quantity - PO.fld_ReceivedQty) FROM tbl_ProcurementOrders PO
        WHERE PO.fld_ProductID = P.fld_ProductID AND PO.fld_Status NOT IN (3,5)
          AND PO.fld_ReceivedQty < PO.fld_Quantity AND PO.fld_OrderDeletd = 0)                      AS OnOrderQty,
    (SELECT SUM(QS.fld_Qyt) FROM tbl_QuotationProducts QS JOIN tbl_Quotations Q ON Q.fld_QuotationID = QS.fld_QuotationID
        WHERE QS.fld_ProductID = P.fld_ProductID AND Q.fld_QuotationStatus = 25
          AND Q.fld_QuotationDate >= @p_reservationWindowStart)                                     AS ReservedQty,
    GD.fld_SuggestedLeadTimeDays                  AS LeadTimeDays,
    GD.fld_SuggestedLeadTimeAirDays               AS LeadTimeAirDays,
    GD.fld_SuggestedLeadTimeLandDays              AS LeadTimeLandDays,
    GD.fld_SuggestedSafetyDays                    AS SafetyDays,
    GD.fld_SuggestedCoverageDays                  AS CoverageDays,
    GD.fld_SuggestedUsageDate                     AS LastUsageDate,
    GD.fld_SuggestedMinOrderQty                   AS MinOrderQty,
    GD.fld_SuggestedOrderMultipleQty              AS OrderMultiple
FROM tbl_Products P
" + scopeSql + @"
LEFT JOIN tbl_QuotationProducts QP ON QP.fld_ProductID = P.fld_ProductID
LEFT JOIN tbl_SalesInvoicesSupplies SA ON SA.fld_ItemID = P.fld_ProductID AND SA.fld_DocumentSource = 2
LEFT JOIN tbl_Products GD ON GD.fld_ProductID = P.fld_ProductID
WHERE " + 4 + @"
GROUP BY P.fld_ProductID, GD.fld_SuggestedLeadTimeDays, GD.fld_SuggestedLeadTimeAirDays,
         GD.fld_SuggestedLeadTimeLandDays, GD.fld_SuggestedSafetyDays, GD.fld_SuggestedCoverageDays,
         GD.fld_SuggestedUsageDate, GD.fld_SuggestedMinOrderQty, GD.fld_SuggestedOrderMultipleQty;";
        }

        // ------------------------------------------------------------------
        // Main entry point
        // ------------------------------------------------------------------
        /// <summary>Runs the engine and returns the persisted result set for inspection / export.</summary>
        public RunResult Run(int userId, DateTime? asOf = null, string notes = null)
        {
            // The stopwatch is stopped before the save step, so DurationMs covers reading and
            // computing but not the database writes.
            var watch = Stopwatch.StartNew();
            // Settings are read once per run, and every numeric value is clamped there before use.
            var p = RunParameters.FromSettings();
            // Only the date part is kept, so the reservation boundary falls at midnight whatever
            // the time of the call.
            var today = (asOf ?? DateTime.Now).Date;

            // Reservations are ignored on quotations older than this date.
            var reservationWindowStart = today.AddDays(-p.ReservationValidityDays);

            // 1) Read eligible items only.
            var facts = new DataTable();
            _db.GetData(BuildFactsSql(),
                new[] { new MySqlParameter("p_reservationWindowStart", MySqlDbType.DateTime) { Value = reservationWindowStart } },
                facts);

            // 2) Classification and arrival-month seasonality; failures are logged and the run goes on.
            Dictionary<int, ReplenishmentClassificationService.ItemClass> classes = null;
            Dictionary<int, decimal> seasonFactors = null;
            // zoneMonth is the month in which a sea shipment ordered today would arrive under the
            // default lead time. For example, 10 January plus 55 days is 6 March in a non-leap
            // year, giving 3.
            int zoneMonth = today.AddDays(p.DefaultLeadTimeSeaDays).Month;
            // If either classifier call throws, the error is logged and the run continues. Any
            // dictionary still null then saves DBNull for class or season factor on every row.
            try
            {
                var classifier = new ReplenishmentClassificationService();
                classes = classifier.Classify(p.ConsumptionWindowDays);
                seasonFactors = classifier.GetArrivalMonthSeasonality(zoneMonth, 24);
            }
            catch (Exception ex) { MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "RalveDor", null, "compute-replenishment-consumption-rate", "Replenishment classification failed.", null, null, null, MelroliaErrorSeverity.Error); }

            // 3) Compute suggestions in memory.
            var rows = new List<Object[]>();
            // Counts only kept rows whose urgency is stockout-before-arrival; the value goes into
            // RunResult and is not written to the run header.
            int urgentCount = 0;
            foreach (DataRow r in facts.Rows)
            {
                int productId = Convert.ToInt32(r["ProductID"]);
                // A null LeadTimeDays value means sea shipment. The resulting value chooses the
                // lead-time column that ReadLeadTime reads, and it is stored as fld_ShipmentMode.
                int shipMode = r["LeadTimeDays"] != DBNull.Value ? Convert.ToInt32(r["LeadTimeDays"]) : MelroliaReplenishment.ShipmentModeSea; // sea default
                int lt = ReadLeadTime(r, shipMode, p);
                // Only DBNull falls back to the defaults; a per-item value of 0 is kept as 0.
                int safety = r["SafetyDays"] != DBNull.Value ? Convert.ToInt32(r["SafetyDays"]) : p.DefaultSafetyDays;
                int cov = r["CoverageDays"]  != DBNull.Value ? Convert.ToInt32(r["CoverageDays"])  : p.DefaultCoverageDays;
                DateTime? lastUsage = r["LastUsageDate"] != DBNull.Value ? Convert.ToDateTime(r["LastUsageDate"]) : (DateTime?)null;

                // ActiveDays starts as the full window and shrinks to the number of days since
                // last usage, inclusive. For example, today 20 March with last usage on 11 March
                // gives 9 + 1 = 10. A future usage date (result of 0 or less) or a result of at
                // least the window leaves the full window in place.
                var activeWindow = p.ConsumptionWindowDays;
                if (lastUsage.HasValue)
                {
                    int activeDays = (int)Math.Floor((today - lastUsage.Value.Date).TotalDays) + 1;
                    if (activeDays > 0 && activeDays < activeWindow) activeWindow = activeDays;
                }

                // WindowDays always carries the full window, while ActiveDays may be shorter. Null
                // sums and null minimum or multiple quantities reach Compute as 0.
                var input = new ReplenishmentMath.Input
                {
                    ConsumedQty = ToDecimal(r["ConsumedQty"]), WindowDays = p.ConsumptionWindowDays, ActiveDays = activeWindow,
                    OnHandQty = ToDecimal(r["StockQty"]), OnOrderQty = ToDecimal(r["OnOrderQty"]), ReservedQty = ToDecimal(r["ReservedQty"]), DeductReserved = p.DeductReserved,
                    LeadTimeDays = lt, SafetyDays = safety, CoverageDays = cov,
                    MinOrderQty = ToDecimal(r["MinOrderQty"]), OrderMultiple = ToDecimal(r["OrderMultiple"]),
                    NextArrivalDate = r["NextArrivalDate"] != DBNull.Value ? Convert.ToDateTime(r["NextArrivalDate"]) : (DateTime?)null,
                    Today = today
                };
                // Every output field used below, including the reason text, comes from this single
                // call.
                var output = ReplenishmentMath.Compute(input);
                // A row is dropped only when all three conditions hold. An item that is covered
                // but still has quantity on order is kept.
                if (output.SuggestedQty <= 0m && output.Urgency == MelroliaReplenishment.UrgencyCovered && input.OnOrderQty <= 0m) continue;
                if (output.Urgency == MelroliaReplenishment.UrgencyStockoutBeforeArrival) urgentCount++;
                ReplenishmentClassificationService.ItemClass cls = null;
                // When the product is missing or classification failed, cls stays null and both
                // class slots are saved as DBNull.
                if (classes != null) classes.TryGetValue(productId, out cls);

                decimal seasonFactor = 0m;
                // seasonFactor keeps 0 when the product has no entry; hasSeasonFactor, not the
                // value, decides whether DBNull is saved.
                bool hasSeasonFactor = seasonFactors != null && seasonFactors.TryGetValue(productId, out seasonFactor);
                var reason = output.ReasonText;
                // The note rounds to two decimals for display only; slot 18 below stores the
                // unrounded factor. For example, 1.347 appears as 1.35 in the text but is saved as
                // 1.347.
                if (hasSeasonFactor && (seasonFactor >= SeasonHighFactor || seasonFactor <= SeasonLowFactor))
                    reason = reason + " | " + MelroliaCalendarNames.MonthName(zoneMonth) + " arrivals are seasonal index " +
                             MelroliaDecimalPrecision.FormatSmart(Math.Round(seasonFactor, 2)) + '.';

                // Slot positions 0 to 18 are read by index in InsertSuggestions, so adding or
                // reordering a value here needs the same change there. Null dates are converted to
                // DBNull.
                rows.Add(new Object[]
                {
                    productId, input.OnHandQty, input.OnOrderQty, input.ReservedQty, output.AvailableQty,
                    output.AvgDailyUsage, lt, safety, output.SafetyStockQty, output.ReorderPointQty,
                    (object)output.ProjectedStockoutDate ?? DBNull.Value,
                    (object)input.NextArrivalDate ?? DBNull.Value,
                    output.SuggestedQty, shipMode, output.Urgency, reason,
                    cls != null ? (object)cls.Abc : DBNull.Value,
                    cls != null ? (object)cls.Xyz : DBNull.Value,
                    hasSeasonFactor ? (object)seasonFactor : DBNull.Value
                });
            }
            watch.Stop();

            // 4) Save the run header, then its suggestions.
            long runId = 0;
            // The header and all detail batches are written through one InTransaction call, with
            // InsertSuggestions invoked from inside the callback.
            _db.InTransaction((cn, tx) =>
            {
                // LAST_INSERT_ID runs in the same command and connection, so ExecuteScalar returns
                // the id of this header row.
                using (var hc = new MySqlCommand(@"INSERT INTO tbl_IItemsConsumptionRuns
                    (fld_RunDate,fld_RunUserID,fld_WindowDays,fld_SafetyDaysUsed,fld_CoverageDaysUsed,fld_DeductReserved,
                     fld_ItemsScanned,fld_SuggestionsCount,fld_DurationMs,fld_Notes)
                    VALUES (NOW(),@u,@w,@sd,@cd,@dr,@sc,@sug,@ms,@n); SELECT LAST_INSERT_ID();", cn, tx))
                {
                    // A userId of 0 or below is saved as NULL.
                    hc.Parameters.Add(new MySqlParameter("u", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value });
                    hc.Parameters.Add(new MySqlParameter("w", MySqlDbType.Int32) { Value = p.ConsumptionWindowDays });
                    hc.Parameters.Add(new MySqlParameter("sd", MySqlDbType.Int32) { Value = p.DefaultSafetyDays });
                    hc.Parameters.Add(new MySqlParameter("cd", MySqlDbType.Int32) { Value = p.DefaultCoverageDays });
                    hc.Parameters.Add(new MySqlParameter("dr", MySqlDbType.Bit) { Value = p.DeductReserved });
                    // sc records every fact row read, while sug records only the rows kept after
                    // the skip rule.
                    hc.Parameters.Add(new MySqlParameter("sc", MySqlDbType.Int32) { Value = facts.Rows.Count });
                    hc.Parameters.Add(new MySqlParameter("sug", MySqlDbType.Int32) { Value = rows.Count });
                    // Elapsed milliseconds are truncated to int for the Int32 column.
                    hc.Parameters.Add(new MySqlParameter("ms", MySqlDbType.Int32) { Value = (int)watch.ElapsedMilliseconds });
                    hc.Parameters.Add(new MySqlParameter("n", MySqlDbType.VarChar) { Value = (object)notes ?? DBNull.Value });
                    runId = Convert.ToInt64(hc.ExecuteScalar());
                }
                // Details are written only when a positive header id came back and at least one
                // row was kept.
                if (runId > 0 && rows.Count > 0) InsertSuggestions(runId, rows);
            });

            // Suggestions are read back from the database rather than built from rows, so they
            // include the joined product and price columns and the short class names.
            return new RunResult
            {
                RunID = runId, ItemsScanned = facts.Rows.Count, SuggestionsCount = rows.Count,
                UrgentCount = urgentCount, DurationMs = (int)watch.ElapsedMilliseconds,
                Suggestions = GetSuggestions(runId)
            };
        }

        /// <summary>Run parameters read from the settings, with built-in defaults.</summary>
        public sealed class RunParameters
        {
            /// <summary>
            /// The field defaults equal the fallbacks passed in FromSettings, so a directly
            /// constructed instance behaves like one built from empty settings.
            /// </summary>
            public int ConsumptionWindowDays = 180;
            public int DefaultSafetyDays = 15;
            public int DefaultCoverageDays = 60;
            public int DefaultLeadTimeSeaDays = 55;
            public int DefaultLeadTimeAirDays = 9;
            public int DefaultLeadTimeLandDays = 20;
            public bool DeductReserved = true;
            public int ReservationValidityDays = 30;

            /// <summary>
            /// The window is clamped to at least 1 day and every other day count to at least 0; a
            /// setting of -5 safety days, for example, becomes 0.
            /// </summary>
            public static RunParameters FromSettings()
            {
                return new RunParameters
                {
                    ConsumptionWindowDays = Math.Max(1, MelroliaSettingsService.GetInt(MelroliaReplenishment.SettingsKeys.ConsumptionWindowDays, 180)),
                    DefaultSafetyDays = Math.Max(0, MelroliaSettingsService.GetInt(MelroliaReplenishment.SettingsKeys.DefaultSafetyStockDays, 15)),
                    DefaultCoverageDays = Math.Max(0, MelroliaSettingsService.GetInt(MelroliaReplenishment.SettingsKeys.DefaultCoverageDays, 60)),
                    DefaultLeadTimeSeaDays = Math.Max(0, MelroliaSettingsService.GetInt(MelroliaReplenishment.SettingsKeys.DefaultLeadTimeSeaDays, 55)),
                    DefaultLeadTimeAirDays = Math.Max(0, MelroliaSettingsService.GetInt(MelroliaReplenishment.SettingsKeys.DefaultLeadTimeAirDays, 9)),
                    DefaultLeadTimeLandDays = Math.Max(0, MelroliaSettingsService.GetInt(MelroliaReplenishment.SettingsKeys.DefaultLeadTimeLandDays, 20)),
                    DeductReserved = MelroliaSettingsService.GetBool(MelroliaReplenishment.SettingsKeys.DeductReservedFromSuggestion, true),
                    ReservationValidityDays = Math.Max(0, MelroliaSettingsService.GetInt(MelroliaReplenishment.SettingsKeys.ReservationValidityDays, 30))
                };
            }

            /// <summary>
            /// Any mode value other than air or land, including unknown values, gets the sea
            /// default.
            /// </summary>
            public int LeadTimeFor(int shipmentMode)
            {
                if (shipmentMode == MelroliaReplenishment.ShipmentModeAir) return DefaultLeadTimeAirDays;
                if (shipmentMode == MelroliaReplenishment.ShipmentModeLand) return DefaultLeadTimeLandDays;
                return DefaultLeadTimeSeaDays;
            }
        }

        /// <summary>Per-item lead time comes from tbl_Products; the global defaults are the fallback.</summary>
        private static int ReadLeadTime(DataRow r, int shippingmode, RunParameters p)
        {
            // The column name for the shipment mode comes from shared constants. The default from
            // LeadTimeFor is returned when the fact table has no such column or the value is null.
            string col = shippingmode == MelroliaReplenishment.ShipmentModeAir ? MelroliaReplenishment.Columns.LeadTimeAirDays
                       : shippingmode == MelroliaReplenishment.ShipmentModeLand ? MelroliaReplenishment.Columns.LeadTimeLandDays
                       : MelroliaReplenishment.Columns.LeadTimeSeaDays;
            if (r.Table.Columns.Contains(col) && r[col] != DBNull.Value) return Convert.ToInt32(r[col]);
            return p.LeadTimeFor(shippingmode);
        }

        private static decimal ToDecimal(object o)
        {
            // Both null and DBNull become 0, so a missing sum counts as zero quantity.
            return o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
        }

        // ------------------------------------------------------------------
        // Run header insert without a transaction
        // ------------------------------------------------------------------
        private long InsertRunHeader(RunParameters p, int itemsScanned, int suggestionsCount, int durationMs, int userId, string notes)
        {
            // The header is inserted without a transaction, and the highest fld_RunID in the table
            // is then returned as its id, or 0 when none is found.
            _db.RunSql(@"INSERT INTO tbl_IItemsConsumptionRuns
                    (fld_RunDate,fld_RunUserID,fld_WindowDays,fld_SafetyDaysUsed,fld_CoverageDaysUsed,fld_DeductReserved,
                     fld_ItemsScanned,fld_SuggestionsCount,fld_DurationMs,fld_Notes)
                    VALUES (NOW(),@u,@w,@sd,@cd,@dr,@sc,@sug,@ms,@n)",
                new[] { new MySqlParameter("u", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value },
                        new MySqlParameter("w", MySqlDbType.Int32) { Value = p.ConsumptionWindowDays },
                        new MySqlParameter("sd", MySqlDbType.Int32) { Value = p.DefaultSafetyDays },
                        new MySqlParameter("cd", MySqlDbType.Int32) { Value = p.DefaultCoverageDays },
                        new MySqlParameter("dr", MySqlDbType.Bit) { Value = p.DeductReserved },
                        new MySqlParameter("sc", MySqlDbType.Int32) { Value = itemsScanned },
                        new MySqlParameter("sug", MySqlDbType.Int32) { Value = suggestionsCount },
                        new MySqlParameter("ms", MySqlDbType.Int32) { Value = durationMs },
                        new MySqlParameter("n", MySqlDbType.VarChar) { Value = (object)notes ?? DBNull.Value } });
            var dt = new DataTable();
            // Highest-id lookup, the same query GetLastRunId uses.
            _db.GetData("SELECT fld_RunID FROM tbl_IItemsConsumptionRuns ORDER BY fld_RunID DESC LIMIT 1", null, dt);
            return dt.Rows.Count > 0 && dt.Rows[0]["fld_RunID"] != DBNull.Value ? Convert.ToInt64(dt.Rows[0]["fld_RunID"]) : 0L;
        }

        /// <summary>Writes the suggestion rows of a run on one open connection.</summary>
        private void SaveSuggestions(long runId, List<Object[]> rows)
        {
            // Nothing is written for a non-positive run id or an empty list.
            if (runId <= 0 || rows.Count == 0) return;
            // InConnection wraps every batch insert for this run in one call.
            _db.InConnection(() => InsertSuggestions(runId, rows));
        }

        // ------------------------------------------------------------------
        // Batched, parameter-safe detail insert
        // ------------------------------------------------------------------
        private void InsertSuggestions(long runId, List<Object[]> rows)
        {
            // Each row binds 19 parameters, so a full batch sends 1,900. For example, 250 rows
            // produce three statements of 100, 100 and 50 rows.
            const int batch = 100;
            for (int start = 0; start < rows.Count; start += batch)
            {
                var sb = new StringBuilder();
                sb.Append(@"INSERT INTO tbl_IItemsReplenishmentSuggestions
                    (fld_RunID,fld_ProductID,fld_OnHandQty,fld_OnOrderQty,fld_ReservedQty,fld_AvailableQty,fld_AvgDailyUsage,
                     fld_LeadTimeDaysUsed,fld_SafetyDaysUsed,fld_SafetyStockQty,fld_ReorderPointQty,
                     fld_ProjectedStockoutDate,fld_NextArrivalDate,fld_SuggestedQty,fld_ShipmentMode,fld_Urgency,
                     fld_ReasonText,fld_AbcClass,fld_XyzClass,fld_SeasonFactor)
                    VALUES ");
                var list = new List<MySqlParameter>();
                int end = Math.Min(start + batch, rows.Count);
                for (int i = start; i < end; i++)
                {
                    // A comma goes before every tuple except the first one in each batch.
                    if (i > start) sb.Append(',');
                    // Parameter names carry the overall row index i, not the position within the
                    // batch, so they stay unique inside each statement.
                    sb.Append("(@r").Append(i).Append(",@p").Append(i).Append(",@q").Append(i)
                      .Append(",@o").Append(i).Append(",@v").Append(i).Append(",@a").Append(i).Append(",@d").Append(i)
                      .Append(",@lt").Append(i).Append(",@sd").Append(i).Append(",@ss").Append(i).Append(",@rop").Append(i)
                      .Append(",@so").Append(i).Append(",@na").Append(i).Append(",@qty").Append(i).Append(",@sm").Append(i).Append(",@u").Append(i)
                      .Append(",@reason").Append(i).Append(",@abc").Append(i).Append(",@xyz").Append(i).Append(",@sf").Append(i).Append(')');

                    var x = rows[i];
                    // The same run id is bound again for every row in the batch.
                    list.Add(new MySqlParameter("r" + i, MySqlDbType.Int64) { Value = runId });
                    list.Add(new MySqlParameter("p" + i, MySqlDbType.Int32) { Value = x[0] });
                    list.Add(new MySqlParameter("q" + i, MySqlDbType.Decimal) { Value = x[1] });
                    list.Add(new MySqlParameter("o" + i, MySqlDbType.Decimal) { Value = x[2] });
                    list.Add(new MySqlParameter("v" + i, MySqlDbType.Decimal) { Value = x[3] });
                    list.Add(new MySqlParameter("a" + i, MySqlDbType.Decimal) { Value = x[4] });
                    list.Add(new MySqlParameter("d" + i, MySqlDbType.Decimal) { Value = x[5] });
                    list.Add(new MySqlParameter("lt" + i, MySqlDbType.Int32) { Value = x[6] });
                    list.Add(new MySqlParameter("sd" + i, MySqlDbType.Int32) { Value = x[7] });
                    list.Add(new MySqlParameter("ss" + i, MySqlDbType.Decimal) { Value = x[8] });
                    list.Add(new MySqlParameter("rop" + i, MySqlDbType.Decimal) { Value = x[9] });
                    // Slots 10 and 11 may hold DBNull, which is saved as NULL.
                    list.Add(new MySqlParameter("so" + i, MySqlDbType.Date) { Value = x[10] });
                    list.Add(new MySqlParameter("na" + i, MySqlDbType.Date) { Value = x[11] });
                    list.Add(new MySqlParameter("qty" + i, MySqlDbType.Decimal) { Value = x[12] });
                    list.Add(new MySqlParameter("sm" + i, MySqlDbType.Int32) { Value = x[13] });
                    list.Add(new MySqlParameter("u" + i, MySqlDbType.Int32) { Value = x[14] });
                    list.Add(new MySqlParameter("reason" + i, MySqlDbType.VarChar) { Value = x[15] });
                    list.Add(new MySqlParameter("abc" + i, MySqlDbType.VarChar) { Value = x[16] });
                    list.Add(new MySqlParameter("xyz" + i, MySqlDbType.VarChar) { Value = x[17] });
                    list.Add(new MySqlParameter("sf" + i, MySqlDbType.Decimal) { Value = x[18] });
                }
                // One multi-row INSERT is run per batch.
                sb.Append(';');
                _db.RunSql(sb.ToString(), list.ToArray());
            }
        }

        // ------------------------------------------------------------------
        // Reads / decisions
        // ------------------------------------------------------------------
        /// <summary>Returns the persisted suggestion rows for one run, ready for direct binding.</summary>
        public DataTable GetSuggestions(long runId)
        {
            var dt = new DataTable();
            // LEFT JOINs keep suggestion rows even when the product or its last purchase price
            // list is missing; those joined columns are then null.
            _db.GetData(@"SELECT S.*, P.fld_ProductName,CP.fld_CurrencyIsoCode,CP.fld_PriceFOROriginVAT,P.fld_ProductCode,CP.fld_ManufacturingCountryID,CP.fld_SupplierID
                          FROM tbl_IItemsReplenishmentSuggestions S
                          LEFT JOIN tbl_Products P ON P.fld_ProductID = S.fld_ProductID
                          LEFT JOIN tbl_PriceLists CP ON  CP.fld_PriceListID =P.fld_lastPurchasePriceListID where fld_RunID = @id",
                new[] { new MySqlParameter("id", MySqlDbType.Int64) { Value = runId } }, dt);
            // Display columns are added only when absent, so the method still works if the table
            // already has them.
            if (!dt.Columns.Contains(MelroliaReplenishment.Output.AbcShort)) dt.Columns.Add(MelroliaReplenishment.Output.AbcShort, typeof(string));
            if (!dt.Columns.Contains(MelroliaReplenishment.Output.XyzShort)) dt.Columns.Add(MelroliaReplenishment.Output.XyzShort, typeof(string));
            // The class columns are checked once, before the loop, so a result without them fills
            // empty strings instead of failing on each row.
            bool hasAbc = dt.Columns.Contains(MelroliaReplenishment.Columns.AbcClass);
            bool hasXyz = dt.Columns.Contains(MelroliaReplenishment.Columns.XyzClass);
            foreach (DataRow x in dt.Rows)
            {
                // Null classes become an empty string rather than DBNull, so bound grids show
                // blank cells.
                x[MelroliaReplenishment.Output.AbcShort] = hasAbc && x[MelroliaReplenishment.Columns.AbcClass] != DBNull.Value ? ReplenishmentClassificationService.AbcShortName(Convert.ToString(x[MelroliaReplenishment.Columns.AbcClass])) : string.Empty;
                x[MelroliaReplenishment.Output.XyzShort] = hasXyz && x[MelroliaReplenishment.Columns.XyzClass] != DBNull.Value ? ReplenishmentClassificationService.XyzShortName(Convert.ToString(x[MelroliaReplenishment.Columns.XyzClass])) : string.Empty;
            }
            return dt;
        }

        /// <summary>Most recent run id, or 0 when the engine has never run.</summary>
        public long GetLastRunId()
        {
            var dt = new DataTable();
            // Returns 0 when the runs table is empty or the id is null.
            _db.GetData("SELECT fld_RunID FROM tbl_IItemsConsumptionRuns ORDER BY fld_RunID DESC LIMIT 1", null, dt);
            return dt.Rows.Count > 0 && dt.Rows[0]["fld_RunID"] != DBNull.Value ? Convert.ToInt64(dt.Rows[0]["fld_RunID"]) : 0L;
        }

        /// <summary>Records a buyer decision; the suggestion is never changed silently.</summary>
        public void SetDecision(long suggestionId, int decision, int userId, int? linkedInvoiceId = null)
        {
            // Only the decision columns are overwritten and the stored quantities are left alone.
            // A userId of 0 or below, or a missing or non-positive invoice id, is saved as NULL,
            // and no check is made that the id matched a row.
            _db.RunSql(@"UPDATE tbl_IItemsReplenishmentSuggestions
                         SET fld_Decision = @d, fld_DecisionUserID = @u, fld_DecisionDate = NOW(), fld_LinkedInvoiceID = @inv
                         WHERE fld_SuggestionID = @id",
                new[] { new MySqlParameter("d", MySqlDbType.Int32) { Value = decision },
                        new MySqlParameter("u", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value },
                        new MySqlParameter("inv", MySqlDbType.Int32) { Value = linkedInvoiceId.HasValue && linkedInvoiceId.Value > 0 ? (object)linkedInvoiceId.Value : DBNull.Value },
                        new MySqlParameter("id", MySqlDbType.Int64) { Value = suggestionId } });
        }

        /// <summary>
        /// Run summary returned to the UI; <see cref="Suggestions"/> holds the
        /// persisted rows already hydrated with display fields.
        /// </summary>
        public sealed class RunResult
        {
            /// <summary>
            /// RunID is 0 when no header id came back, and no detail rows were written in that
            /// case.
            /// </summary>
            public long RunID;
            public int ItemsScanned;
            public int SuggestionsCount;
            public int UrgentCount;
            public int DurationMs;
            public DataTable Suggestions;
        }
    }
}
