/*
 * Builds the measure text printed on each invoice line for weight or volume items. Build runs once
 * per invoice table and returns null when nothing can be printed: the table is null or empty, the
 * unit id column is missing, the measure schema is absent, the print setting blocks it, no data is
 * found, or an exception occurs. Otherwise it loads item info keyed by unit id and saved snapshots
 * keyed by selected unit id. TextFor then renders one row at a time. Each value is taken from the
 * row first, and the two loaded dictionaries fill in whatever the row lacks.
 */
using RalveDor.AppClasses;
using RalveDor.AppClasses.MelroliaConstants;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace RalveDor.AppClasses.Items.Measure
{
    public sealed class InvoiceMeasurePrint
    {
        public const string Column = "MeasurePrintText";

        private sealed class MeasureSnapshot
        {
            public int Kind;
            public decimal PerPiece;
            public decimal? Requested;
            public string Breakdown;
        }

        private readonly Dictionary<int, MeasureItemInfo> _infos;
        private readonly Dictionary<int, MeasureSnapshot> _snapshots;

        private InvoiceMeasurePrint(Dictionary<int, MeasureItemInfo> infos, Dictionary<int, MeasureSnapshot> snapshots)
        {
            _infos = infos;
            _snapshots = snapshots;
        }

        /// <summary>
        /// Build returns null whenever this is true. The setting counts as set only when its
        /// trimmed value equals One, ignoring case; a missing setting defaults to Zero.
        /// </summary>
        public static bool IsHidden()
        {
            return string.Equals(
                (MelroliaSettingsService.GetString(MelroliaConstant.PrintMeasureInInvoice, MelroliaInvariantValue.Zero) ?? string.Empty).Trim(),
                MelroliaInvariantValue.One,
                StringComparison.OrdinalIgnoreCase);
        }

        public static InvoiceMeasurePrint Build(DataTable table, List<Exception> errors)
        {
            if (table == null || table.Rows.Count == 0
                || !table.Columns.Contains(Localization2.UiStrings.UnitIdField()))
                return null;
            // Failures from the schema check, the item service or the snapshot query go into
            // errors when that list is given, and the caller gets null rather than an exception.
            try
            {
                if (!MeasureModuleGate.HasSchema() || IsHidden())
                    return null;
                // Reading fields of a deleted row throws, so deleted and detached rows are dropped
                // before any id is read.
                var rows = table.Rows.Cast<DataRow>()
                    .Where(row => row != null
                        && row.RowState != DataRowState.Deleted
                        && row.RowState != DataRowState.Detached)
                    .ToList();
                // Rows whose unit id is null or unreadable contribute 0 here, because ReadInt
                // returns 0 in that case.
                Dictionary<int, MeasureItemInfo> infos = MeasureItemService.GetByItemUnits(
                    rows.Select(row => ReadInt(row, Localization2.UiStrings.UnitIdField())));
                Dictionary<int, MeasureSnapshot> snapshots = LoadSnapshots(rows);
                // The object is built only if at least one source matched, so callers must check
                // for null before calling TextFor.
                if (infos.Count == 0 && snapshots.Count == 0)
                    return null;
                return new InvoiceMeasurePrint(infos, snapshots);
            }
            catch (Exception ex)
            {
                if (errors != null)
                    errors.Add(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns an empty string when the kind is neither weight nor volume, or when no positive
        /// per-piece value is found.
        /// </summary>
        public string TextFor(DataRow row)
        {
            if (row == null)
                return string.Empty;
            int unitId = ReadInt(row, Localization2.UiStrings.UnitIdField());
            _infos.TryGetValue(unitId, out MeasureItemInfo info);
            _snapshots.TryGetValue(
                ReadInt(row, InvoiceDetailsTempCols.SelectedUnitId, InvoiceDetailsTempCols.SelectedUnitIdLegacy),
                out MeasureSnapshot snapshot);
            // The row's own kind wins when it is weight or volume; otherwise the snapshot's kind
            // is used, then the item info's kind.
            int kind = ReadInt(row, MelroliaItemSharedColumns.MeasureKind);
            if (kind != (int)MeasureKind.Weight && kind != (int)MeasureKind.Volume)
                kind = snapshot != null ? snapshot.Kind : info != null ? (int)info.Kind : 0;
            if (kind != (int)MeasureKind.Weight && kind != (int)MeasureKind.Volume)
                return string.Empty;
            var measureKind = (MeasureKind)kind;

            decimal perPiece = ReadDecimal(row, MelroliaItemSharedColumns.MeasurePerPiece);
            // Zero or negative counts as missing, so the fallback order is row, then snapshot,
            // then item info.
            if (perPiece <= 0 && snapshot != null)
                perPiece = snapshot.PerPiece;
            if (perPiece <= 0 && info != null)
                perPiece = info.MeasurePerPiece;
            if (perPiece <= 0)
                return string.Empty;

            MeasureUnit unit = info == null ? null : info.FindUnit(unitId);
            decimal unitFactor = unit != null && unit.Factor > 0 ? unit.Factor : 1m;
            decimal movementQty = ReadDecimal(row, Localization2.UiStrings.QuantityField(), Localization2.UiStrings.QuantityAltField());
            // The quantity is converted to base units. For example, 3 of a unit whose factor is 12
            // gives 36; a missing or non-positive factor counts as 1.
            decimal baseQty = movementQty * unitFactor;
            // Items whose base is already a measure divide by 1, so covered equals the base
            // quantity; other items divide by the per-piece amount.
            decimal denominator = info != null && info.BaseKind == MeasureBaseKind.Measure ? 1m : perPiece;
            decimal covered = MeasureCalculator.CoveredMeasure(baseQty, denominator);
            decimal? requested = null;
            // A non-null SelectedPieces value is used even when it is zero. The snapshot is
            // consulted only when that column is missing or null.
            if (row.Table.Columns.Contains(InvoiceDetailsTempCols.SelectedPieces) && row[InvoiceDetailsTempCols.SelectedPieces] != DBNull.Value)
                requested = Convert.ToDecimal(row[InvoiceDetailsTempCols.SelectedPieces], CultureInfo.InvariantCulture);
            else if (snapshot != null)
                requested = snapshot.Requested;
            // The breakdown is computed live from item info first, then falls back to the row's
            // stored text, then to the snapshot.
            string breakdown = info != null ? MeasureCalculator.BreakdownText(info, baseQty) : string.Empty;
            if (string.IsNullOrWhiteSpace(breakdown))
                breakdown = ReadString(row, InvoiceDetailsTempCols.UnitBreakdown);
            if (string.IsNullOrWhiteSpace(breakdown) && snapshot != null)
                breakdown = snapshot.Breakdown;
            decimal pricePerMeasure = MeasureCalculator.PricePerMeasure(
                ReadDecimal(row, Localization2.UiStrings.PriceField(), Localization2.UiStrings.PriceAltField()), unitFactor, denominator);

            var parts = new List<string>();
            string spec = info != null ? MeasureCalculator.FormatSize(info.Spec) : string.Empty;
            if (!string.IsNullOrWhiteSpace(spec))
                parts.Add(spec);
            parts.Add(MeasureCalculator.LineText(measureKind, covered, requested, breakdown));
            // The price part is added only when positive. It is rounded to 4 places away from
            // zero, so 2.34565 becomes 2.3457, and the kind symbol is appended after the slash.
            if (pricePerMeasure > 0)
                parts.Add(MeasureCalculator.FormatNumber(Math.Round(
                    pricePerMeasure,
                    4,
                    MidpointRounding.AwayFromZero)) + MelroliaInvoiceViewColumns.PerUnitSlash
                    + MeasureCalculator.Symbol(measureKind));
            return string.Join(Localization2.UiStrings.ArabicWordsSeparator(), parts);
        }

        /// <summary>
        /// Queries once for all distinct positive selected unit ids, and returns an empty
        /// dictionary without touching the database when there are none. If the result holds
        /// repeated ids, a later row overwrites an earlier one.
        /// </summary>
        private static Dictionary<int, MeasureSnapshot> LoadSnapshots(List<DataRow> rows)
        {
            var result = new Dictionary<int, MeasureSnapshot>();
            List<int> ids = rows
                .Select(row => ReadInt(row, InvoiceDetailsTempCols.SelectedUnitId, InvoiceDetailsTempCols.SelectedUnitIdLegacy))
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            if (ids.Count == 0)
                return result;
            var table = new DataTable();
            using (var db = new DatabaseAccess())
                db.GetData(MelroliaMeasureSqlC.SnapshotByUnits + string.Join(MelroliaSeparators.Comma, ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + MelroliaMeasureSqlC.SnapshotClose, null, table);
            foreach (DataRow row in table.Rows)
                result[Convert.ToInt32(row[InvoiceDetailsTempCols.SelectedUnitId], CultureInfo.InvariantCulture)] = new MeasureSnapshot
                {
                    Kind = Convert.ToInt32(row[MelroliaItemSharedColumns.MeasureKind], CultureInfo.InvariantCulture),
                    PerPiece = Convert.ToDecimal(row[MelroliaItemSharedColumns.MeasurePerPiece], CultureInfo.InvariantCulture),
                    Requested = row[MelroliaMeasureColumns.RequestedPieces] != DBNull.Value
                        ? Convert.ToDecimal(row[MelroliaMeasureColumns.RequestedPieces], CultureInfo.InvariantCulture)
                        : (decimal?)null,
                    Breakdown = Convert.ToString(row[MelroliaMeasureColumns.UnitBreakdown], CultureInfo.InvariantCulture)
                };
            return result;
        }

        /// <summary>
        /// Tries each column in order and returns the first that is present, non-null, parses and
        /// is non-zero. A zero value falls through to the next column, so SelectedUnitId 0 with a
        /// legacy value of 7 gives 7. Returns 0 when no column qualifies.
        /// </summary>
        private static int ReadInt(DataRow row, params string[] columns)
        {
            foreach (string column in columns)
                if (row.Table.Columns.Contains(column) && row[column] != DBNull.Value
                    && int.TryParse(Convert.ToString(row[column], CultureInfo.InvariantCulture),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out int result) && result != 0)
                    return result;
            return 0;
        }

        /// <summary>
        /// Unlike ReadInt, a zero in an earlier column is returned and hides later columns. Only
        /// missing, null or unparseable values move on to the next column. Boxed decimals are
        /// returned as they are; other values are parsed as invariant-culture text.
        /// </summary>
        private static decimal ReadDecimal(DataRow row, params string[] columns)
        {
            foreach (string column in columns)
                if (row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
                {
                    object value = row[column];
                    if (value is decimal)
                        return (decimal)value;
                    if (decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result))
                        return result;
                }
            return 0m;
        }

        /// <summary>
        /// Gives an empty string for a missing column or a null value.
        /// </summary>
        private static string ReadString(DataRow row, string column)
        {
            return !row.Table.Columns.Contains(column) || row[column] == DBNull.Value
                ? string.Empty
                : Convert.ToString(row[column], CultureInfo.InvariantCulture);
        }
    }
}
