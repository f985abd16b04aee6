/*
 * Produces measure-based stock text and two report tables for items measured by weight or volume.
 * Apply converts each row's quantity to base units with the unit's factor and writes Text's result
 * into a string column. It returns false and leaves the table untouched when there is nothing to
 * do. InspectSuspectBalances and InspectLegacyPackFactors scan items one by one, opening a
 * database connection for each item. Both return a table with the same columns, empty when the
 * measure schema is absent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.MelroliaConstants;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Items.Measure
{
    public static class MeasureStockText
    {
        public const string Column = "MeasureText";

        /// <summary>
        /// True means at least one row's unit matched a measure item and the target column now
        /// exists. Rows whose unit has no info keep their previous target value.
        /// </summary>
        public static bool Apply(DataTable table, string unitColumn, string qtyColumn, string targetColumn = Column)
        {
            if (table == null || table.Rows.Count == 0 || !table.Columns.Contains(unitColumn) || !table.Columns.Contains(qtyColumn))
                return false;
            if (!MeasureModuleGate.HasSchema() || !MeasureModuleGate.HasMeasureItems())
                return false;

            // Rows with a null unit are skipped here, so Convert.ToInt32 below only sees non-null
            // values.
            var rows = table.Rows.Cast<DataRow>()
                .Where(row => row.RowState != DataRowState.Deleted
                              && row.RowState != DataRowState.Detached
                              && row[unitColumn] != DBNull.Value)
                .ToList();
            Dictionary<int, MeasureItemInfo> infos = MeasureItemService.GetByItemUnits(
                rows.Select(row => Convert.ToInt32(row[unitColumn], CultureInfo.InvariantCulture)));
            if (infos.Count == 0)
                return false;

            // The column is added only after matching info has been found, so a false return never
            // adds it.
            if (!table.Columns.Contains(targetColumn))
                table.Columns.Add(targetColumn, typeof(string));

            foreach (var row in rows)
            {
                int unitId = Convert.ToInt32(row[unitColumn], CultureInfo.InvariantCulture);
                if (!infos.TryGetValue(unitId, out MeasureItemInfo info))
                    continue;
                MeasureUnit unit = info.FindUnit(unitId);
                decimal factor = unit != null && unit.Factor > 0 ? unit.Factor : 1m;
                // A null quantity becomes 0, and Text then writes an empty string.
                decimal opened = row[qtyColumn] == DBNull.Value
                    ? 0m
                    : Convert.ToDecimal(row[qtyColumn], CultureInfo.InvariantCulture);
                row[targetColumn] = Text(info, opened * factor);
            }
            return true;
        }

        /// <summary>
        /// Snapshot of balances that are fractional or still carry legacy openings.
        /// These balances are reported, not converted.
        /// </summary>
        public static DataTable InspectSuspectBalances(DateTime cutoffDate)
        {
            var table = new DataTable();
            table.Columns.Add(MelroliaBaseText.ColItemName, typeof(string));
            table.Columns.Add(MelroliaBaseText.ColBaseUnitName, typeof(string));
            table.Columns.Add(MelroliaBaseText.ColBaseQty, typeof(decimal));
            table.Columns.Add(MelroliaBaseText.ColPieces, typeof(decimal));
            table.Columns.Add(MelroliaBaseText.ColStatus, typeof(string));
            table.Columns.Add(MelroliaBaseText.ColStores, typeof(string));
            // Without the schema, callers still get the column layout with no rows.
            if (!MeasureModuleGate.HasSchema())
                return table;

            var items = new DataTable();
            using (var db = new DatabaseAccess())
                db.GetData(MelroliaStockSqlC.ItemsList, null, items);
            foreach (DataRow row in items.Rows)
            {
                int itemId = Convert.ToInt32(row[MelroliaItemSharedColumns.ItemId]);
                MeasureItemInfo info = MeasureItemService.GetByItem(itemId);
                // Items without info, or whose info is not usable, produce no row.
                if (info == null || !info.IsUsable)
                    continue;
                var storeBalances = MeasureItemService.GetBaseBalancesByStore(itemId);
                decimal baseQty = storeBalances.Sum(x => x.Value);
                // An item is flagged when any store's balance converts to a non-whole number of
                // pieces beyond a tolerance of 0.000001. For example, a store holding 2.5 pieces
                // is flagged, while 3.0000001 is not.
                bool fractioned = storeBalances.Any(x => Math.Abs(info.PiecesFromBase(x.Value) - decimal.Round(info.PiecesFromBase(x.Value))) > 0.000001m);
                var openings = new DataTable();
                using (var db = new DatabaseAccess())
                    db.GetData(
                        MelroliaOpeningSqlC.ToOpenMeasureUnits,
                        new[] { new MySqlParameter(MelroliaStandardParam.ItemId, itemId), new MySqlParameter(MelroliaMeasureParam.Before, cutoffDate) },
                        openings);
                // Openings before the cutoff count only when the base unit is itself the measure
                // unit.
                bool legacyOpenings = info.BaseIsMeasureUnit && openings.Rows.Count > 0;
                if (!fractioned && !legacyOpenings)
                    continue;
                table.Rows.Add(
                    info.ItemName,
                    info.BaseUnit.UnitName,
                    baseQty,
                    legacyOpenings ? Math.Round(baseQty * info.MeasurePerPiece, 7) : info.BaseFromPieces(decimal.Round(info.PiecesFromBase(baseQty))),
                    legacyOpenings ? "شروع با واحد بنیاد" : "کسری",
                    string.Join(MelroliaTextLabels.ValueSeparatorComma, openings.Rows.Cast<DataRow>()
                        .Select(x => Convert.ToString(x[MelroliaMeasureColumns.StoreName]))));
            }
            return table;
        }

        /// <summary>
        /// Legacy packs are not hidden or corrected here.
        /// The source value and the derived factors are reported instead of inventing a conversion.
        /// </summary>
        public static DataTable InspectLegacyPackFactors()
        {
            var table = new DataTable();
            table.Columns.Add(MelroliaBaseText.ColItemName, typeof(string));
            table.Columns.Add(MelroliaBaseText.ColBaseUnitName, typeof(string));
            table.Columns.Add(MelroliaBaseText.ColPackName, typeof(string));
            table.Columns.Add(MelroliaBaseText.ColPieces, typeof(decimal));
            table.Columns.Add(MelroliaBaseText.ColOldFactor, typeof(decimal));
            table.Columns.Add(MelroliaBaseText.ColBaseQty, typeof(decimal));
            table.Columns.Add(MelroliaBaseText.ColStatus, typeof(string));
            if (!MeasureModuleGate.HasSchema())
                return table;

            var rows = new DataTable();
            using (var db = new DatabaseAccess())
            {
                // The PackOrder fragment is included only when the confirmation columns exist, so
                // the query works on databases both with and without them.
                bool metadataReady = MelroliaSchemaContract.HasPackFactorConfirmationColumns(db);
                db.GetData(MelroliaMeasureSqlC.WeightItems + (metadataReady ? MelroliaMeasureSqlC.PackOrder : string.Empty) + MelroliaMeasureSqlC.WeightItemsTail,
                    new[] { new MySqlParameter(MelroliaMeasureParam.Before, MeasureCalculator.LegacyPackFactorCutoff) }, rows);
            }
            foreach (DataRow data in rows.Rows)
            {
                MeasureItemInfo info;
                using (var db = new DatabaseAccess())
                    info = MeasureItemService.Load(db, Convert.ToInt32(data[MelroliaItemSharedColumns.ItemId], CultureInfo.InvariantCulture));
                // Adds one report row per unconfirmed legacy pack. The stored factor is shown raw
                // in the pieces column, and it is also read in two ways: through PiecesFromBase
                // and through BaseFromPieces. The status text spells out both readings with the
                // measure symbol.
                foreach (MeasureUnit pack in MeasureCalculator.UnconfirmedLegacyPacks(info))
                {
                    table.Rows.Add(
                        info.ItemName,
                        info.BaseUnit.UnitName,
                        (pack.UnitName ?? string.Empty).Trim(),
                        pack.Factor,
                        info.PiecesFromBase(pack.Factor),
                        info.BaseFromPieces(pack.Factor),
                        MelroliaTextLabels.LegacyPackPrefix + (pack.UnitName ?? string.Empty).Trim()
                        + MelroliaBaseText.LegacyPackSourceSeparator + MeasureCalculator.PieceCountText(pack.Factor)
                        + MelroliaTextLabels.LegacyPackSourcePerPackMiddle + MeasureCalculator.FormatNumber(info.BaseFromPieces(pack.Factor))
                        + Localization2.UiStrings.FieldSeparator() + info.MeasureSymbol
                        + MelroliaTextLabels.LegacyPackSourcePackText + MeasureCalculator.FormatNumber(pack.Factor)
                        + Localization2.UiStrings.FieldSeparator() + info.MeasureSymbol
                        + MelroliaTextLabels.LegacyPackSourceSuffix);
                }
            }
            return table;
        }

        public static string Text(MeasureItemInfo info, decimal baseQty)
        {
            // Zero stock and missing info both give an empty string, which Apply writes for rows
            // with a null quantity.
            if (info == null || baseQty == 0)
                return string.Empty;
            string main = MeasureCalculator.FormatMeasure(info.CoveredFromBase(baseQty), info.Kind);
            // Negative stock remains signed; detailing it by pack count would be misleading.
            if (baseQty < 0)
                return main;
            string detail = MeasureCalculator.BreakdownText(info, baseQty);
            // When there is no breakdown, only the main measure is returned, without a separator.
            return string.IsNullOrWhiteSpace(detail) ? main : main + Localization2.UiStrings.ArabicWordsSeparator() + detail;
        }
    }
}
