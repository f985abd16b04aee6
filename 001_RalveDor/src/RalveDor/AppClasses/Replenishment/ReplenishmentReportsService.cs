/*
 * Runs read-only queries for the replenishment reports and returns each result as a new DataTable
 * filled through the shared _db helper. The methods are independent of one another, so no call
 * depends on another having run first. GetClassification alone post-processes its rows, adding
 * label and advice columns from ReplenishmentClassificationService's static helpers.
 */
using System;
using System.Data;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Replenishment
{
    /// <summary>
    /// Read-only data access for the Replenishment reports section. Nothing here
    /// changes state.
    /// </summary>
    public class ReplenishmentReportsService
    {
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// History of past runs, newest first, including each run's settings
        /// snapshot (<c>SettingsJson</c>).
        /// </summary>
        public DataTable GetRuns(int maxRows = 200)
        {
            var dt = new DataTable();
            // A maxRows of 0 or less falls back to 200, concatenated into LIMIT as an integer;
            // SettingsJson is returned as stored, without parsing.
            _db.GetData(
                "SELECT RunID, RunDate, ReferenceDate, HorizonDays, PlanningMode, SupplierAccID, " +
                "       TotalItems, TotalSuggestedQty, TotalSuggestedValue, " +
                "       UserExceptions, PlanningExceptions, SyncDuration, Notes, SettingsJson " +
                "FROM item_replenish_runs ORDER BY RunDate DESC LIMIT " +
                (maxRows > 0 ? maxRows : 200).ToString() + " ",
                null, dt);
            return dt;
        }

        /// <summary>
        /// Past run suggestions set against the receipts that followed them, for
        /// the most recent <paramref name="maxRuns"/> runs.
        /// </summary>
        public DataTable GetPlanningAccuracy(int maxRuns = 50)
        {
            var dt = new DataTable();
            // The statement is assembled from eight Localization2.UiStrings fragments with integer
            // literals concatenated between them; the last value appended is maxRuns, or 50 when
            // maxRuns is 0 or negative.
            _db.GetData(
                Localization2.UiStrings.PlanningAccuracySqlPart1() + 2.ToString() +
                Localization2.UiStrings.PlanningAccuracySqlPart2() + 0.ToString() +
                Localization2.UiStrings.PlanningAccuracySqlPart3() + 1.ToString() +
                Localization2.UiStrings.PlanningAccuracySqlPart4() + 5.ToString() +
                Localization2.UiStrings.PlanningAccuracySqlPart5() + 6.ToString() +
                Localization2.UiStrings.PlanningAccuracySqlPart6() + 2.ToString() +
                Localization2.UiStrings.PlanningAccuracySqlPart7() + 1.ToString() +
                Localization2.UiStrings.PlanningAccuracySqlPart8() +
                (maxRuns > 0 ? maxRuns : 50).ToString() + " ",
                null, dt);
            return dt;
        }

        /// <summary>
        /// ABC × XYZ classification of a run's suggestions, with readable labels and
        /// action advice added per row.
        /// </summary>
        public DataTable GetClassification(long runId)
        {
            var dt = new DataTable();
            // Only suggestions with an ABC class are returned. FIELD() orders classes A, B, C and
            // then X, Y, Z within each, with higher annual consumption value first, so an AX row
            // valued 900 precedes an AX row valued 400 and every AY row follows both. The run id
            // is bound as Int64 to match the long parameter.
            _db.GetData(
                "SELECT s.ItemUnitID, ih.ItemHeaderName AS ItemHeaderName, " +
                "       COALESCE(ih.ItemHeaderCode,'') AS ItemHeaderCode, uom.unit_name AS UomName, " +
                "       s.AbcClass, s.XyzClass, s.AnnualConsumptionValue, s.CumulativeValueShare, " +
                "       s.DemandVariation, s.ActiveMonths, s.SeasonalityIndex, " +
                "       s.CurrentStock, s.OpenPurchaseQty, s.OpenSalesQty, " +
                "       s.SuggestedQty, s.SafetyStock, s.ReorderPoint, s.ConsumptionRate, s.RunOutDate, s.EstimatedValue " +
                "FROM item_replenish_suggestions s JOIN item_units iu ON iu.ID=s.ItemUnitID " +
                "  JOIN items ih ON ih.ItemHeaderID=iu.ItemHeaderID " +
                "  LEFT JOIN unit_of_measures uom ON uom.ID=iu.UnitOfMeasureID " +
                "WHERE s.RunID=@rid AND s.AbcClass IS NOT NULL " +
                "ORDER BY FIELD(s.AbcClass,'A','B','C'), FIELD(s.XyzClass,'X','Y','Z'), s.AnnualConsumptionValue DESC",
                new[] { new MySqlParameter("@rid", MySqlDbType.Int64) { Value = runId } }, dt);
            // Readable ABC/XYZ labels and the action advice, filled per row so the
            // grid and any export show words rather than codes.
            dt.Columns.Add("AbcLabel", typeof(string));
            dt.Columns.Add("XyzLabel", typeof(string));
            dt.Columns.Add("Advice", typeof(string));
            // Convert.ToString turns a DBNull XyzClass into an empty string, which XyzName labels
            // as Z and Advice treats as neither X nor Z, e.g. class A with no XYZ gets the plain A
            // advice.
            foreach (DataRow row in dt.Rows)
            {
                var abc = Convert.ToString(row["AbcClass"]);
                var xyz = Convert.ToString(row["XyzClass"]);
                row["AbcLabel"] = ReplenishmentClassificationService.AbcName(abc);
                row["XyzLabel"] = ReplenishmentClassificationService.XyzName(xyz);
                row["Advice"] = ReplenishmentClassificationService.Advice(abc, xyz);
            }
            // Marks the filled label and advice values as unchanged, so the table reports no
            // pending row changes to any caller that inspects row state.
            dt.AcceptChanges();
            return dt;
        }

        /// <summary>
        /// "On order vs. received" detail per run suggestion, optionally limited to
        /// late rows.
        /// </summary>
        public DataTable GetOnOrderDetail(bool lateOnly)
        {
            var dt = new DataTable();
            // Restricted to rs.RunDate within nine months of the server's current date, and
            // lateOnly adds rs.IsLate=1. Rows come newest run date first and, within a date, most
            // days late first. The supplier join is a left join, so a suggestion with no matching
            // account shows an empty SupplierName.
            _db.GetData(
                "SELECT rs.SRsID, rs.RunID, r.RunDate, r.ReferenceDate, r.PlanningMode, " +
                "       rs.ItemUnitID, ih.ItemHeaderName AS ItemHeaderName, " +
                "       COALESCE(ih.ItemHeaderCode,'') AS ItemHeaderCode, " +
                "       uom.unit_name AS UomName, " +
                "       rs.SupplierAccID, COALESCE(a.acc_name,'') AS SupplierName, " +
                "       rs.CurrentStockAtRun, rs.SuggestedQty, rs.ReceivedQty, " +
                "       rs.RemainingQty, rs.SuggestionStatus, rs.UnitPrice, rs.EstimatedValue, " +
                "       rs.ActualValue, rs.DeliveryName, rs.DeliveryEta, rs.FirstReceiveDate, " +
                "       rs.LastReceiveDate, rs.DaysLate " +
                "FROM item_replenish_rs_split rs " +
                " JOIN item_replenish_runs r ON r.RunID=rs.RunID " +
                " JOIN item_units iu ON iu.ID=rs.ItemUnitID " +
                " JOIN items ih ON ih.ItemHeaderID=iu.ItemHeaderID " +
                " LEFT JOIN unit_of_measures uom ON uom.ID=iu.UnitOfMeasureID " +
                " LEFT JOIN accounts a ON a.ID=rs.SupplierAccID " +
                "WHERE rs.RunDate >= DATE_SUB(CURDATE(), INTERVAL 9 MONTH) " +
                (lateOnly ? "  AND rs.IsLate=1 " : "") +
                "ORDER BY rs.RunDate DESC, rs.DaysLate DESC",
                null, dt);
            return dt;
        }
    }
}
