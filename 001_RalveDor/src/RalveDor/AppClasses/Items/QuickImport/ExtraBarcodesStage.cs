/*
 * Adds extra barcodes, read from one import column, to an item unit alongside its primary barcode.
 * Validate checks the parsed list against the context's IsBarcodeTakenElsewhere callback and
 * reports only the first conflict. AfterCorePosted works inside the save transaction: it drops
 * barcodes the unit already has, checks the rest against ctx.UsedBarcodes and then a database
 * lookup, and inserts each remaining barcode. Each inserted barcode is recorded in
 * ctx.AddedBarcodes. ReverseIdentityArtifacts runs one command for the item unit id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Models;

namespace RalveDor.AppClasses.Items.QuickImport
{
    // =========================================================
    //  Extra barcodes stage -- additional barcode scans for an ItemUnit
    // =========================================================
    public sealed class ExtraBarcodesStage : QuickRowStageBase
    {
        public const string FieldExtraBarcodes = "ExtraBarcodes";

        public override string Name { get { return Localization2.UiStrings.lxp(); } }

        public static QuickImportColumn[] Columns()
        {
            return new[]
            {
                new QuickImportColumn{ Header = Localization2.UiStrings.fjU(), LegacyHeader = Localization2.UiStrings.fIb(), Field = Localization2.UiStrings.fIb(), HelpText = Messages.MessageTexts.BkN()},
            };
        }

        public override void Validate(QuickRowCheckContext ctx)
        {
            // Without a callback no conflict check happens at all. FirstOrDefault stops at the
            // first taken barcode, so at most one error is added per row.
            if (ctx == null || ctx.IsBarcodeTakenElsewhere == null) return;
            string conflict = ReadBarcodes(ctx.SourceRow, ctx.Barcode)
                .FirstOrDefault(b => ctx.IsBarcodeTakenElsewhere(b));
            if (conflict != null) ctx.Errors.Add(FormatConflictMessage(ctx.ItemName, conflict));
        }

        public override void AfterCorePosted(QuickRowSaveContext ctx)
        {
            if (ctx == null || ctx.ItemUnitId <= 0) return;
            List<string> wanted = ReadBarcodes(ctx.SourceRow, ctx.Barcode);
            if (wanted.Count == 0) return;

            // Barcodes this unit already holds are removed ignoring case, so re-importing the same
            // row does not conflict with itself. For example, wanted A1 and B2 with the unit
            // already holding a1 leaves only B2.
            HashSet<string> alreadyOwnedHere = GetCurrentItemUnitBarcodes(ctx);
            wanted = wanted.Where(b => !alreadyOwnedHere.Contains(b)).ToList();
            if (wanted.Count == 0) return;

            // The in-memory UsedBarcodes set is checked first. Because of the ?? operator, the
            // database lookup runs only when no in-memory conflict is found, and its returned
            // string becomes the conflict text.
            string conflict = wanted.FirstOrDefault(b =>
                (ctx.UsedBarcodes != null && ctx.UsedBarcodes.Contains(b)))
                ?? FindExactBarcodeOwner(ctx, wanted);
            if (conflict != null) throw new InvalidOperationException(FormatConflictMessage(ctx.ItemName, conflict));

            // Each barcode is inserted on its own. If a later insert fails, the earlier ones are
            // already inserted in the transaction and already listed in AddedBarcodes.
            foreach (string barcode in wanted)
            {
                try
                {
                    using (MySqlCommand sql = new MySqlCommand(Messages.MessageTexts.Bkn(), ctx.Transaction.Connection, ctx.Transaction))
                    {
                        sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.ID(), MySqlDbType.Int32) { Value = ctx.ItemUnitId });
                        sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Cmn(), MySqlDbType.VarChar) { Value = barcode });
                        sql.ExecuteNonQuery();
                    }
                }
                catch (MySqlException sqlEx) when (sqlEx.Number == 1062)
                {
                    throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(
                        new InvalidOperationException(FormatConflictMessage(ctx.ItemName, barcode), sqlEx));
                }
                ctx.AddedBarcodes.Add(barcode);
            }
        }

        /// <summary>
        /// The primary barcode is trimmed, then entries equal to it ignoring case are dropped.
        /// Case-insensitive duplicates keep the first spelling. For example, "X1, x1; P" with
        /// primary "p" yields only X1.
        /// </summary>
        private static List<string> ReadBarcodes(DataRow row, string primaryBarcode)
        {
            string primary = (primaryBarcode ?? string.Empty).Trim();
            return ReadBarcodeList(row, Localization2.UiStrings.fIb())
                .Where(b => !string.Equals(b, primary, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string FormatConflictMessage(string itemName, string barcode)
        {
            return Messages.MessageTexts.aSv() + itemName + Messages.MessageTexts.BkO() + barcode + Messages.MessageTexts.Bko() + Environment.NewLine + Messages.MessageTexts.BkP();
        }

        private static HashSet<string> GetCurrentItemUnitBarcodes(QuickRowSaveContext ctx)
        {
            // The set is case-insensitive and holds trimmed values with nulls skipped, matching
            // how AfterCorePosted compares wanted barcodes.
            HashSet<string> barcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (MySqlCommand sql = new MySqlCommand(Messages.MessageTexts.Bkp(), ctx.Transaction.Connection, ctx.Transaction))
            {
                sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.ID(), MySqlDbType.Int32) { Value = ctx.ItemUnitId });
                using (MySqlDataReader reader = sql.ExecuteReader())
                {
                    while (reader.Read()) { if (!reader.IsDBNull(0)) barcodes.Add(Convert.ToString(reader.GetValue(0)).Trim()); }
                }
            }
            return barcodes;
        }

        private static string FindExactBarcodeOwner(QuickRowSaveContext ctx, List<string> barcodes)
        {
            // An empty list returns null without running any query.
            if (barcodes == null || barcodes.Count == 0) return null;
            List<string> parameters = new List<string>();
            using (MySqlCommand sql = new MySqlCommand())
            {
                sql.Connection = ctx.Transaction.Connection;
                sql.Transaction = ctx.Transaction;
                sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.ID(), MySqlDbType.Int32) { Value = ctx.ItemUnitId });
                // Each barcode gets its own parameter, named by the same prefix plus its index (0,
                // 1, ...). The joined name list is placed twice into the command text, with the
                // item unit id as a separate parameter.
                for (int index = 0; index < barcodes.Count; index++)
                {
                    parameters.Add(Localization2.UiStrings.Cmn() + index);
                    sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Cmn() + index, MySqlDbType.VarChar) { Value = barcodes[index] });
                }
                string list = string.Join(Localization2.UiStrings.ld(), parameters);
                sql.CommandText = Messages.MessageTexts.BkQ()
                    + list + Messages.MessageTexts.Bkq() + list + Messages.MessageTexts.BkR();
                object raw = sql.ExecuteScalar();
                // No row, or a database null, means no conflict was found.
                return raw == null || raw == DBNull.Value ? null : Convert.ToString(raw);
            }
        }

        public override void ReverseIdentityArtifacts(MySqlTransaction transaction, int itemId, int itemUnitId)
        {
            if (transaction == null || itemUnitId <= 0) return;
            using (MySqlCommand sql = new MySqlCommand(Messages.MessageTexts.Bkr(), transaction.Connection, transaction))
            {
                sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.ID(), MySqlDbType.Int32) { Value = itemUnitId });
                sql.ExecuteNonQuery();
            }
        }

        internal static List<string> ReadBarcodeList(DataRow row, string field)
        {
            string text = ReadText(row, field); if (text.Length == 0) return new List<string>();
            // Splits on comma, Arabic comma, semicolon, pipe and line breaks, then trims and drops
            // blanks. For example, "A, ,B|C" gives A, B, C. Duplicates are kept here and removed
            // later by ReadBarcodes.
            return text.Split(new[] { ',', '،', ';', '|', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        }
    }
}
