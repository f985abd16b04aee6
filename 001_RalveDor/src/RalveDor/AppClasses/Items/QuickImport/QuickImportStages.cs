using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Items.QuickImport
{

    /// <summary>Typed cell reads + shared error assembly for stages.</summary>
    public abstract class QuickRowStageBase : IQuickRowStage
    {
        public abstract string Name { get; }

        /// <summary>
        /// Every hook does nothing by default, so a stage overrides only the concerns it owns.
        /// </summary>
        public virtual void PrepareUnitRow(DataRow unitRow, DataRow sourceRow) { }
        public virtual void Validate(QuickRowCheckContext ctx) { }
        public virtual void AfterCorePosted(QuickRowSaveContext ctx) { }
        public virtual void ReverseOpeningArtifacts(MySqlTransaction transaction, int itemId, int itemUnitId, int storeId) { }
        public virtual void ReverseIdentityArtifacts(MySqlTransaction transaction, int itemId, int itemUnitId) { }

        /// <summary>Trimmed text of a source cell; null/DBNull/missing and blank => "".</summary>
        protected static string ReadText(DataRow row, string column)
        {
            // A missing column reads as blank rather than throwing, so a stage can read columns a
            // grid lacks.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column)) return string.Empty;
            object v = row[column];
            // Convert.ToString formats non-text cells such as numbers and dates with the current
            // culture before trimming.
            return (v == null || v == DBNull.Value) ? string.Empty : Convert.ToString(v).Trim();
        }

        /// <summary>
        /// Strict date cell read: blank => null, parse => value, unparsable => THROWS,
        /// so a filled cell never silently becomes "no date".
        /// </summary>
        protected static DateTime? ReadDateStrict(DataRow row, string column, string fieldLabel, string itemName)
        {
            // In this overload, month-only dates read as the first day of the month.
            return ReadDateStrict(row, column, fieldLabel, itemName, false);
        }

        /// <param name="monthOnlyMeansEndOfMonth">
        /// When true, a month-only date reads as the month's last day; otherwise as its first day.
        /// </param>
        protected static DateTime? ReadDateStrict(DataRow row, string column, string fieldLabel, string itemName, bool monthOnlyMeansEndOfMonth)
        {
            DateTime? value;
            string error = TryReadDateStrict(row, column, fieldLabel, itemName, monthOnlyMeansEndOfMonth, out value);
            // The error text becomes the exception message unchanged.
            if (error != null) throw new InvalidOperationException(error);
            return value;
        }

        /// <summary>
        /// Non-throwing strict date read, for pre-check passes that report a bad cell as
        /// an in-grid error. Returns the error text (null on success).
        /// </summary>
        protected static string TryReadDateStrict(DataRow row, string column, string fieldLabel, string itemName, bool monthOnlyMeansEndOfMonth, out DateTime? value)
        {
            value = null;
            string raw = ReadText(row, column);
            // A blank cell counts as success with a null value, not as an error.
            if (raw.Length == 0) return null; // blank => no source date
            DateTime? parsed = QuickImportText.ParseDateStrict(raw, monthOnlyMeansEndOfMonth);
            if (parsed != null) { value = parsed; return null; }
            // A null itemName shows as "?" in the message, and the raw cell text is quoted as
            // entered.
            return "مادة \"" + (itemName ?? "?") + "\": تاريخ «" + fieldLabel + "» «" + raw + "» غير مفهوم."
                 + System.Environment.NewLine + "استخدم الصيغة MM/DD/YYYY (مثال 31/12/2026) — تجاهل التاريخ سيؤدي إلى رفض المادة في وقت التواريخ.";
        }

        /// <summary>The date of the item's opening stock row (the batch's row when
        /// <see cref="QuickRowSaveContext.OpeningBatchRef"/> is set); throws when none exists.</summary>
        protected static DateTime ReadOpeningMovementDate(QuickRowSaveContext ctx)
        {
            object result;
            // Runs on the save transaction's own connection, so rows written earlier in the same
            // uncommitted transaction are visible.
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT date_add FROM stock WHERE item_unit_id=@unit AND store_id=@store AND item_id=@item"
                + (ctx.OpeningBatchRef > 0 ? " AND stock_id=@batch" : string.Empty)
                + " ORDER BY stock_id LIMIT 1", ctx.Transaction.Connection, ctx.Transaction))
            {
                cmd.Parameters.Add(new MySqlParameter("@unit", MySqlDbType.Int32) { Value = ctx.ItemUnitId });
                cmd.Parameters.Add(new MySqlParameter("@store", MySqlDbType.Int32) { Value = ctx.StoreId });
                cmd.Parameters.Add(new MySqlParameter("@item", MySqlDbType.Int32) { Value = ctx.ItemId });
                // @batch is added only when the clause using it is appended. The SQL text and the
                // parameter list must change together.
                if (ctx.OpeningBatchRef > 0) cmd.Parameters.Add(new MySqlParameter("@batch", MySqlDbType.Int64) { Value = ctx.OpeningBatchRef });
                result = cmd.ExecuteScalar();
            }
            // With no row, this throws rather than returning a default date.
            if (result == null || result == DBNull.Value)
                throw new InvalidOperationException("مادة \"" + ctx.ItemName + "\": تعذر العثور على تاريخ حركة الافتتاحي.");
            return Convert.ToDateTime(result);
        }
    }
}
