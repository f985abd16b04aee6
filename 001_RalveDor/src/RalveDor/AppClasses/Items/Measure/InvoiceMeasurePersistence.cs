using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Globalization;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Items.Measure
{
    /// <summary>
    /// Persists and restores the measurement breakdown of invoice lines.
    /// The six measurement columns of the grid table are filled from the item profile through
    /// <see cref="FillRowFromInfo"/>.
    /// </summary>
    public static class InvoiceMeasurePersistence
    {
        public const string ColKind       = "MeasureKind";
        public const string ColPerPiece   = "MeasurePerPiece";
        public const string ColRequested  = "MeasureRequested";
        public const string ColCovered    = "MeasureCovered";
        public const string ColBreakdown  = "MeasureBreakdown";
        public const string ColPrice      = "MeasurePrice";

        /// <summary>Adds the six transient measurement columns to a grid table when missing.</summary>
        public static void EnsureColumns(DataTable dt)
        {
            // A null table is ignored, and columns that already exist keep their type.
            if (dt == null) return;
            if (!dt.Columns.Contains(ColKind))       dt.Columns.Add(ColKind, typeof(int));
            if (!dt.Columns.Contains(ColPerPiece))   dt.Columns.Add(ColPerPiece, typeof(decimal));
            if (!dt.Columns.Contains(ColRequested))  dt.Columns.Add(ColRequested, typeof(decimal));
            if (!dt.Columns.Contains(ColCovered))    dt.Columns.Add(ColCovered, typeof(decimal));
            if (!dt.Columns.Contains(ColBreakdown))  dt.Columns.Add(ColBreakdown, typeof(string));
            if (!dt.Columns.Contains(ColPrice))      dt.Columns.Add(ColPrice, typeof(decimal));
        }

        /// <summary>
        /// Checks every live line whose unit carries a measurement profile. Without a profile in the invoice
        /// or without the measurement schema the guard does nothing.
        /// </summary>
        public static void GuardLines(DataTable details)
        {
            GuardLines(details, invoiceType: -1);
        }

        /// <summary>Invoice-aware variant: applies the return and sale rounding rules of the invoice type.</summary>
        public static void GuardLines(DataTable details, int invoiceType)
        {
            if (details == null || !MeasureModuleGate.HasSchema()) return;

            List<DataRow> lines = LiveRows(details).ToList();
            Dictionary<int, MeasureItemInfo> profiles = MeasureItemService
                .GetByItemUnits(lines.Select(r => ReadInt(r, Cols.AddedUnitId)));
            // Lines without a profile are skipped in the loop, and no profile at all means no
            // check.
            if (profiles.Count == 0) return;

            // The overload without an invoice type passes -1, which turns off both the sale
            // rounding and the return rules.
            bool saleRounding = invoiceType >= 0 && MeasureCalculator.SaleRoundingApplies(invoiceType);
            bool returnDocument = invoiceType >= 0 && MeasureCalculator.IsReturnDocument(invoiceType);

            // Stored unit and quantity of the flagged lines, loaded once and only when such a line appears.
            Dictionary<int, KeyValuePair<int, decimal>> referenceUnitsAndCosts = null;

            foreach (DataRow r in lines)
            {
                int unitId = ReadInt(r, Cols.AddedUnitId);
                MeasureItemInfo info;
                if (!profiles.TryGetValue(unitId, out info)) continue;

                MeasureUnit unit = info.FindUnit(unitId);

                bool manual = ReadInt(r, Cols.IsMeasureManual) > 0;

                // Manual lines are exempt from these guards.
                if (!manual)
                {
                    // A flagged line whose unit and quantity still match the stored line is left as it was saved.
                    bool referenceRestock = false;
                    if (IsReferenceReturn(r))
                    {
                        int refRowId = ReadInt(r, Cols.RowId);
                        if (refRowId > 0)
                        {
                            // Loaded lazily and only once, so invoices without flagged lines never
                            // query the database.
                            if (referenceUnitsAndCosts == null)
                                referenceUnitsAndCosts = LoadReferenceLines(lines);
                            KeyValuePair<int, decimal> original;
                            // Restock holds only when both the unit and the quantity equal the
                            // stored line. Changing either one sends the line through every guard
                            // below.
                            referenceRestock = referenceUnitsAndCosts.TryGetValue(refRowId, out original)
                                               && original.Key == unitId
                                               && original.Value == ReadDecimal(r, Cols.Quantity);
                        }
                    }
                    // A matching flagged line skips the pack, base-unit, whole-quantity and
                    // rounding checks.
                    if (referenceRestock) continue;

                    // An unconfirmed pack factor is refused on every document except returns.
                    string packRefusal = returnDocument ? null : MeasureCalculator.UnconfirmedPackFactorError(info);
                    if (packRefusal != null)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(packRefusal));

                    // Any non-manual line still in a non-base unit is refused, and the message
                    // shows the conversion for the entered quantity.
                    if (unit != null && !info.IsBaseUnit(unit))
                    {
                        string baseName = info.BaseUnit != null ? info.BaseUnit.UnitName : "واحد پایۀ کالا";
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                            "کالای «" + info.ItemName + "» (واحد پایه: " + baseName + ") واحد سنجش با ضریب «" + unit.UnitName + "» (" +
                            MeasureCalculator.PackConversionText(info, unit, ReadDecimal(r, Cols.Quantity)) +
                            ") دارد و تا پیش از تبدیل به واحد پایه، ضریب آن تایید نشده است. تعداد ثبت شده باعث افزایش موجودی می شود."));
                    }
                    decimal lineQty = ReadDecimal(r, Cols.Quantity);
                    // The return flag goes along so the whole-quantity check can apply the return
                    // rule.
                    MeasureCalculator.GuardWholeBaseQuantity(info, lineQty, returnDocument);
                    if (saleRounding) MeasureCalculator.GuardSaleRounding(info, lineQty);
                }
            }
        }

        /// <summary>
        /// Loads the stored unit and quantity of the flagged lines from <c>db_invoice_details</c>, keyed by the
        /// line's row id.
        /// </summary>
        private static Dictionary<int, KeyValuePair<int, decimal>> LoadReferenceLines(List<DataRow> lines)
        {
            Dictionary<int, KeyValuePair<int, decimal>> found = new Dictionary<int, KeyValuePair<int, decimal>>();

            // Only positive, distinct row ids of flagged lines are looked up.
            List<int> refIds = lines
                .Where(l => IsReferenceReturn(l))
                .Select(l => ReadInt(l, Cols.RowId))
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            if (refIds.Count == 0) return found;

            DataTable dt = new DataTable();
            using (DatabaseAccess db = new DatabaseAccess())
            {
                // The ids are integers formatted with the invariant culture, so they are inlined
                // into the IN list.
                db.GetData(
                    "SELECT `" + Cols.RowId + "`, `" + Cols.AddedUnitId + "`, `" + Cols.Quantity +
                    "` FROM db_invoice_details WHERE `" + Cols.RowId + "` IN (" +
                    string.Join(",", refIds.Select(id => id.ToString(CultureInfo.InvariantCulture))) + ")",
                    null, dt);
            }

            foreach (DataRow r in dt.Rows)
            {
                // A repeated row id keeps the last row read.
                found[Convert.ToInt32(r[Cols.RowId], CultureInfo.InvariantCulture)] = new KeyValuePair<int, decimal>(
                    Convert.ToInt32(r[Cols.AddedUnitId], CultureInfo.InvariantCulture),
                    Convert.ToDecimal(r[Cols.Quantity], CultureInfo.InvariantCulture));
            }
            return found;
        }

        /// <summary>
        /// Rewrites the measurement rows of an invoice inside the caller's transaction.
        /// </summary>
        public static void SaveLines(int invoiceId, IEnumerable<DataRow> rows, MySqlTransaction transaction)
        {
            if (invoiceId <= 0 || rows == null || transaction == null || !MeasureModuleGate.HasSchema()) return;

            List<DataRow> liveRows = rows.Where(PersistableLine).ToList();

            // The delete runs before the profile lookup, so an invoice whose lines no longer have
            // profiles ends with no stored measurement rows.
            using (MySqlCommand cmd = new MySqlCommand(
                "DELETE FROM db_invoice_measurements WHERE IN_ID = @id", transaction.Connection, transaction))
            {
                cmd.Parameters.AddWithValue("@id", invoiceId);
                cmd.ExecuteNonQuery();
            }

            Dictionary<int, MeasureItemInfo> profiles = MeasureItemService
                .GetByItemUnits(liveRows.Select(r => ReadInt(r, Cols.AddedUnitId)));
            if (profiles.Count == 0) return;

            // Collect every qualifying line first, then write them in batches through MelroliaMultiRowInsert.
            var columns = new List<string>
            {
                Cols.RowId, Cols.IN_ID, ColKind, ColPerPiece, "MsrRequested", "MsrPrice"
            };
            var valueSets = new List<MySqlParameter[]>();

            foreach (DataRow r in liveRows)
            {
                int ind = ReadInt(r, Cols.RowId);
                // Lines without a positive row id are skipped.
                if (ind <= 0) continue;

                MeasureItemInfo info;
                if (!profiles.TryGetValue(ReadInt(r, Cols.AddedUnitId), out info)) continue;

                MeasureUnit unit = info.FindUnit(ReadInt(r, Cols.AddedUnitId));
                decimal factor = unit != null ? unit.Factor : 1m;
                // A unit not found in the profile counts as factor 1. For example, 3 of a unit
                // with factor 12 gives a requested measure of 36.
                decimal requested = ReadDecimal(r, Cols.Quantity) * factor;

                decimal perPiece = ReadDecimal(r, ColPerPiece);
                // A missing or non-positive per-piece value on the row falls back to the profile
                // value.
                if (perPiece <= 0m) perPiece = info.MeasurePerPiece;

                int kind = ReadInt(r, ColKind);
                // Any kind other than Weight or Length is replaced by the profile's kind.
                if (kind != (int)MeasureKind.Weight && kind != (int)MeasureKind.Length)
                    kind = (int)info.Kind;

                object price = DBNull.Value;
                if (r.Table.Columns.Contains(ColRequested) && r[ColRequested] != DBNull.Value)
                {
                    decimal p = Convert.ToDecimal(r[ColRequested], CultureInfo.InvariantCulture);
                    // Only persist it when it actually explains the requested measure.
                    if (MeasureCalculator.RequestedExplains(info, perPiece, p, requested)) price = p;
                }

                decimal derivedPrice = DerivedPrice(r, info, perPiece, factor);

                valueSets.Add(new[]
                {
                    new MySqlParameter("@ind", ind),
                    new MySqlParameter("@id", invoiceId),
                    new MySqlParameter("@k", kind),
                    new MySqlParameter("@pp", perPiece),
                    new MySqlParameter("@p", price),
                    new MySqlParameter("@mp", derivedPrice)
                });
            }

            if (valueSets.Count == 0) return;

            // Rows are inserted 100 per statement. Every command joins the caller's transaction,
            // so the delete and the inserts commit or roll back together with it.
            MelroliaMultiRowInsert.Execute("db_invoice_measurements", columns, valueSets,
                (sql, ps) =>
                {
                    using (MySqlCommand ins = new MySqlCommand(sql, transaction.Connection, transaction))
                    {
                        ins.Parameters.AddRange(ps);
                        ins.ExecuteNonQuery();
                    }
                }, 100);
        }

        /// <summary>
        /// Fills the transient grid columns of one line straight from its item profile. Returns
        /// <b>false</b> when the line has no usable profile.
        /// </summary>
        public static bool FillRowFromInfo(DataRow row, MeasureItemInfo info)
        {
            if (row == null) return false;
            EnsureColumns(row.Table);

            if (info == null || !info.IsUsable)
            {
                // Kind 0 makes IsMeasureRow return false for this line.
                Set(row, ColKind, 0);
                return false;
            }

            MeasureUnit unit = info.FindUnit(ReadInt(row, Cols.AddedUnitId));
            decimal factor = unit != null ? unit.Factor : 1m;

            int kind = ReadInt(row, ColKind);
            if (kind != (int)MeasureKind.Weight && kind != (int)MeasureKind.Length)
                Set(row, ColKind, (int)info.Kind);

            decimal pp = ReadDecimal(row, ColPerPiece);
            if (pp <= 0m) { pp = info.MeasurePerPiece; Set(row, ColPerPiece, pp); }

            // Same conversion as in SaveLines: the line quantity times the unit factor.
            decimal measure = ReadDecimal(row, Cols.Quantity) * factor;
            Set(row, ColCovered, MeasureCalculator.CoveredMeasure(measure,
                info.BaseKind == MeasureBaseKind.Measure ? 1m : pp));
            Set(row, ColBreakdown, MeasureCalculator.BreakdownText(info, measure));

            Set(row, ColPrice, DerivedPrice(row, info, pp, factor));

            return true;
        }

        /// <summary>
        /// Line price per measure unit, shared by SaveLines and FillRowFromInfo. For example, a
        /// per-piece base with pp 2.5 and factor 2 gives baseQty 5, so a price of 100 gives 20 per
        /// measure unit. A measure base uses 1 instead of pp, giving 2 and 50. The result is rounded
        /// to 7 decimals, midpoint away from zero.
        /// </summary>
        private static decimal DerivedPrice(DataRow row, MeasureItemInfo info, decimal pp, decimal factor)
        {
            decimal baseQty = (info.BaseKind == MeasureBaseKind.Measure ? 1m : pp) * factor;
            return baseQty > 0m
                ? Math.Round(ReadDecimal(row, Cols.Price) / baseQty, 7, MidpointRounding.AwayFromZero)
                : 0m;
        }

        /// <summary>True when the line is (still) flagged as a measurement line.</summary>
        public static bool IsMeasureRow(DataRow row)
        {
            // A missing column or NULL kind counts as not a measurement line.
            if (row == null || !row.Table.Columns.Contains(ColKind) || row[ColKind] == DBNull.Value) return false;
            int k = Convert.ToInt32(row[ColKind], CultureInfo.InvariantCulture);
            return k == (int)MeasureKind.Weight || k == (int)MeasureKind.Length;
        }

        private static void Set(DataRow r, string col, object v)
        {
            object cur = r[col];
            // A matching value is not written again, so an unchanged row keeps its state. Boxed
            // values only match when their types also match.
            if (cur != DBNull.Value && v != null && cur.Equals(v)) return;
            // Both sides empty also counts as unchanged, and a null value is stored as DBNull.
            if (cur == DBNull.Value && v == null) return;
            r[col] = v ?? DBNull.Value;
        }

        private static IEnumerable<DataRow> LiveRows(DataTable table)
        {
            // Deleted and detached rows are excluded because their values cannot be read through
            // the default row version.
            return table.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted
                            && r.RowState != DataRowState.Detached);
        }

        private static bool PersistableLine(DataRow r)
        {
            return r != null
                   && r.RowState != DataRowState.Deleted
                   && r.RowState != DataRowState.Detached;
        }

        private static bool IsReferenceReturn(DataRow r)
        {
            return r.Table.Columns.Contains(Cols.IsReferenceReturn)
                   && r[Cols.IsReferenceReturn] != DBNull.Value
                   && Convert.ToBoolean(r[Cols.IsReferenceReturn], CultureInfo.InvariantCulture);
        }

        /// <summary>An integer off a line column, or 0 when the column is missing/NULL.</summary>
        private static int ReadInt(DataRow r, string column)
        {
            if (!r.Table.Columns.Contains(column) || r[column] == DBNull.Value) return 0;
            return Convert.ToInt32(r[column], CultureInfo.InvariantCulture);
        }

        /// <summary>A decimal off a line column, or 0 when the column is missing/NULL.</summary>
        private static decimal ReadDecimal(DataRow r, string column)
        {
            if (!r.Table.Columns.Contains(column) || r[column] == DBNull.Value) return 0m;
            return Convert.ToDecimal(r[column], CultureInfo.InvariantCulture);
        }
    }
}
