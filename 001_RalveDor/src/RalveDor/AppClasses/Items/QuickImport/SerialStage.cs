/*
 * Opens serial-number stock for an imported item unit from a serials column and an optional
 * warranty column. PrepareUnitRow sets three flag columns, and the warranty when positive, on the
 * unit row when serials are present. Validate checks the serial list against the row's quantity
 * and item type. AfterCorePosted repeats that check inside the save transaction, then finds the
 * opening cost layer when ItemCostingEngine is enabled. It then runs MarkByOrderIfNeeded and
 * passes the serials to MelroliaSerialService.ReceiveOpeningSerials. ReverseOpeningArtifacts
 * cancels them through the same service, and both service calls take the current user and cost
 * center from application settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Models;

namespace RalveDor.AppClasses.Items.QuickImport
{
    // =========================================================
    //  Serial stage — serial-tracked items get their pool opened
    // =========================================================
    public sealed class SerialStage : QuickRowStageBase
    {
        public const string FieldSerials = "Serials";
        public const string FieldWarranty = "WarrantyMonths";

        public override string Name { get { return Localization2.UiStrings.apv(); } }

        /// <summary>
        /// The Field keys here are the same keys that ReadSerials and ReadWarranty read. The
        /// warranty key is also the unit-row column that PrepareUnitRow writes.
        /// </summary>
        public static QuickImportColumn[] Columns()
        {
            return new[]
            {
                new QuickImportColumn{ Header = Localization2.UiStrings.apv(), LegacyHeader = Localization2.UiStrings.fIB(), Field = Localization2.UiStrings.fIB(), HelpText = Messages.MessageTexts.Bkb()},
                new QuickImportColumn{ Header = Localization2.UiStrings.fjt(), LegacyHeader = Localization2.UiStrings.epk(), Field = Localization2.UiStrings.epk(), HelpText = Messages.MessageTexts.BkC()},
            };
        }

        public override void PrepareUnitRow(DataRow unitRow, DataRow sourceRow)
        {
            if (unitRow == null || unitRow.Table == null) return;
            List<string> serials = ReadSerials(sourceRow);
            // Without serials the unit row is left unchanged, including the warranty, even when a
            // warranty value is given.
            if (serials.Count == 0) return;
            if (unitRow.Table.Columns.Contains(Localization2.UiStrings.Clv())) unitRow[Localization2.UiStrings.Clv()] = true;
            if (unitRow.Table.Columns.Contains(Localization2.UiStrings.flG())) unitRow[Localization2.UiStrings.flG()] = true;
            if (unitRow.Table.Columns.Contains(Localization2.UiStrings.flg())) unitRow[Localization2.UiStrings.flg()] = true;
            int warranty = ReadWarranty(sourceRow);
            // Only a positive warranty is written; zero leaves the column's current value.
            if (warranty > 0 && unitRow.Table.Columns.Contains(Localization2.UiStrings.epk())) unitRow[Localization2.UiStrings.epk()] = warranty;
        }

        public override void Validate(QuickRowCheckContext ctx)
        {
            if (ctx == null) return;
            // Unlike the batch stage, there is no quantity guard here. ValidateSerials itself
            // reports a non-positive quantity, but only when serials are present.
            ValidateSerials(ReadSerials(ctx.SourceRow), ctx.ItemName, ctx.EffectiveItemType, ctx.Quantity, ctx.Errors);
        }

        public override void AfterCorePosted(QuickRowSaveContext ctx)
        {
            if (ctx == null) return;
            List<string> serials = ReadSerials(ctx.SourceRow);
            if (serials.Count == 0) return;

            List<string> errors = new List<string>();
            ValidateSerials(serials, ctx.ItemName, ctx.EffectiveItemType, ctx.Quantity, errors);
            // The same checks run again inside the transaction, and the first error aborts the
            // stage with that message.
            if (errors.Count > 0) throw new InvalidOperationException(errors[0]);

            long? openingLayerRef = null;
            // With costing enabled, an opening layer must already exist for this item, unit and
            // store. If none is found, the exception names the store through
            // ResolveSerialStoreCode. With costing disabled, a null layer reference is passed on.
            if (ItemCostingEngine.IsEnabled())
            {
                openingLayerRef = MelroliaSerialService.FindOpeningLayerId(ctx.Transaction, ctx.ItemId, ctx.ItemUnitId, ctx.StoreId);
                if (!openingLayerRef.HasValue)
                    throw new InvalidOperationException(Messages.MessageTexts.aSv() + ctx.ItemName + Messages.MessageTexts.Bkc() + ResolveSerialStoreCode(ctx) + Messages.MessageTexts.BkD()
                        + Environment.NewLine + Messages.MessageTexts.Bkd() + Environment.NewLine + Messages.MessageTexts.BkE());
            }

            // This runs after the layer check and before the serials are received.
            MarkByOrderIfNeeded(ctx);
            MelroliaSerialService.ReceiveOpeningSerials(
                ctx.Transaction, ctx.ItemId, ctx.ItemUnitId, ctx.StoreId, serials, ctx.UnitCost,
                openingLayerRef, ReadOpeningMovementDate(ctx),
                global::App.AppSettings2.Default.CurrentUserID, global::App.AppSettings2.Default.CurrentCostCenterID);
        }

        // ---------------------------------------------
        private static void ValidateSerials(List<string> serials, string itemName, int effectiveItemType, decimal qty, List<string> errors)
        {
            // Each check returns on failure, so a row gets at most one of these messages, and
            // duplicates are only checked once the count matches the quantity. For example,
            // quantity 2.5 fails the whole-number check. Quantity 3 with serials "A,B,a" passes
            // the count check and then reports A as a case-insensitive duplicate. At most five
            // duplicates are listed.
            if (serials == null || serials.Count == 0) return;
            if (qty <= 0) { errors.Add(Messages.MessageTexts.aSv() + itemName + Messages.MessageTexts.Bke() + Environment.NewLine + Messages.MessageTexts.BkF()); return; }
            if (effectiveItemType == ItemTypePolicy.WeightedStock) { errors.Add(Messages.MessageTexts.aSv() + itemName + Messages.MessageTexts.Bkf() + Environment.NewLine + Messages.MessageTexts.BkG()); return; }
            if (qty != Math.Floor(qty)) { errors.Add(Messages.MessageTexts.aSv() + itemName + Messages.MessageTexts.Bkg() + qty.ToString(Localization2.UiStrings.XS()) + Messages.MessageTexts.BkH()); return; }
            int qtyInt = (int)qty;
            if (serials.Count != qtyInt) { errors.Add(Messages.MessageTexts.aSv() + itemName + Messages.MessageTexts.Bkh() + serials.Count.ToString() + Messages.MessageTexts.BkI() + qtyInt.ToString() + Localization2.UiStrings.eP() + Environment.NewLine + Messages.MessageTexts.Bki()); return; }
            List<string> dups = serials.GroupBy(s => s, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (dups.Count > 0) errors.Add(Messages.MessageTexts.aSv() + itemName + Messages.MessageTexts.BkJ() + string.Join(Localization2.UiStrings.Lh(), dups.Take(5)) + Localization2.UiStrings.eP());
        }

        private static string ResolveSerialStoreCode(QuickRowSaveContext ctx)
        {
            DataRow source = ctx.SourceRow;
            // The source row is used only when it is still attached, not deleted, and holds a
            // non-null store code.
            if (source != null && source.RowState != DataRowState.Deleted && source.RowState != DataRowState.Detached
                && source.Table.Columns.Contains(Localization2.UiStrings.Xo()) && source[Localization2.UiStrings.Xo()] != DBNull.Value)
            {
                // A missing or null comparison column counts as a match. Otherwise its invariant
                // text must equal ctx.StoreId. For example, 7 matches "7", but "8" falls through
                // to the database lookup.
                bool committedIsForThisStore = !source.Table.Columns.Contains(Localization2.UiStrings.hW()) || source[Localization2.UiStrings.hW()] == DBNull.Value
                    || Convert.ToString(source[Localization2.UiStrings.hW()], System.Globalization.CultureInfo.InvariantCulture) == ctx.StoreId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string committedStoreCode = (Convert.ToString(source[Localization2.UiStrings.Xo()]) ?? string.Empty).Trim();
                if (committedIsForThisStore && committedStoreCode.Length > 0)
                    return Messages.MessageTexts.Bkj() + committedStoreCode + Localization2.UiStrings.Mr();
            }
            if (ctx.StoreId > 0 && ctx.Transaction != null)
            {
                try
                {
                    using (MySqlCommand sql = new MySqlCommand(Messages.MessageTexts.BkK(), ctx.Transaction.Connection, ctx.Transaction))
                    {
                        sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.bAu(), MySqlDbType.Int32) { Value = ctx.StoreId });
                        object raw = sql.ExecuteScalar();
                        string code = (raw == null || raw == DBNull.Value) ? string.Empty : Convert.ToString(raw).Trim();
                        if (code.Length > 0) return Messages.MessageTexts.Bkj() + code + Localization2.UiStrings.Mr();
                    }
                }
                catch (MySqlException lookupEx) { MelroliaErrorHandling.LogNonCritical(lookupEx, Messages.MessageTexts.Bkk(), MelroliaErrorCategory.Inventory, null, Messages.MessageTexts.BkL(), MelroliaErrorSeverity.Warning); }
            }
            return Messages.MessageTexts.Bkl();
        }

        private static void MarkByOrderIfNeeded(QuickRowSaveContext ctx)
        {
            try
            {
                using (MySqlCommand sql = new MySqlCommand(Messages.MessageTexts.BkM(), ctx.Transaction.Connection, ctx.Transaction))
                {
                    sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.ID(), MySqlDbType.Int32) { Value = ctx.ItemUnitId });
                    // The serial service cache is cleared only when the command changed at least
                    // one row. Any MySqlException is wrapped with the item name.
                    if (sql.ExecuteNonQuery() > 0) MelroliaSerialService.InvalidateCache();
                }
            }
            catch (MySqlException innerException)
            {
                throw new InvalidOperationException(Messages.MessageTexts.aSv() + ctx.ItemName + Messages.MessageTexts.Bkm(), innerException);
            }
        }

        public override void ReverseOpeningArtifacts(MySqlTransaction transaction, int itemId, int itemUnitId, int storeId)
        {
            // The store id is not checked and is passed to the service as given.
            if (transaction == null || itemId <= 0 || itemUnitId <= 0) return;
            MelroliaSerialService.CancelOpeningSerials(transaction, itemId, itemUnitId, storeId, global::App.AppSettings2.Default.CurrentUserID, global::App.AppSettings2.Default.CurrentCostCenterID);
        }

        private static List<string> ReadSerials(DataRow row)
        {
            string text = ReadText(row, Localization2.UiStrings.fIB()); if (text.Length == 0) return new List<string>();
            // Uses the same separators as ReadBarcodeList, and keeps duplicates so that
            // ValidateSerials can report them.
            return text.Split(new[] { ',', '،', ';', '\n', '\r', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        }
        private static int ReadWarranty(DataRow row)
        {
            // An empty cell gives 0, which PrepareUnitRow treats as no warranty.
            string text = ReadText(row, Localization2.UiStrings.epk()); if (text.Length == 0) return 0;
            return QuickImportText.ParsePositiveInt(text);
        }
    }

}
