/*
 * Posts stock movements between stores and units inside a MySQL connection and transaction that
 * the caller supplies. ExecuteWithTransaction checks the document first, and for outflow kinds it
 * checks the summed balances before any write. It then walks each live line: it resolves a unit
 * cost, moves cost-engine layers and batch-ledger quantities, and inserts movement rows. Transfers
 * and unit conversions write an out row and an in row, AdjustPlus writes only an in row, and the
 * other kinds write only an out row. The caller owns the transaction, so an exception thrown part
 * way leaves earlier writes from this call for the caller to roll back.
 */
using App;
using AccountModels;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor;
using RalveDor.Classes;
using RalveDor.Models;

/// <summary>
/// Holds no instance fields, so each call depends only on its arguments, the static settings it
/// reads and the database.
/// </summary>
public class InventoryMovements : RalveDor.Classes.Classes_General.ClsStatic
{
    // نفس النوع لحركات المخزون
public enum MovementKind
{
    /// <summary>
    /// The ordinal of each kind is stored as the fallback reference whenever transferID is not
    /// positive: Transfer 0, AdjustPlus 1, AdjustMinus 2, WriteOff 3, ConvertUnits 4, AssembleUnits
    /// 5. Reordering or inserting members changes the values written to new rows.
    /// </summary>
    Transfer,                  // محولة داخليه
    AdjustPlus,          // تسوية زيادة
    AdjustMinus,         // تسوية نقص
    WriteOff,            // هالك
    /// <summary>
    /// ConvertUnits and AssembleUnits follow the same branch and differ only in the stored fallback
    /// ordinal.
    /// </summary>
    ConvertUnits,        // تحويل وحدة
    AssembleUnits,       // تجميع وحدة
}
    /// <summary>
    /// One unit row, with its item, its factor and its stored purchase price. Conversion compares
    /// ItemID across the two units and divides by UnitFactory, which is why both factors must be
    /// positive.
    /// </summary>
    private class UnitConversionInfo
    {
        public int ItemUnitID { get; set; }
        public int ItemID { get; set; }
        public decimal UnitFactory { get; set; }
        public decimal PurPrice { get; set; }
    }

    /// <summary>
    /// Reads a unit through xClsDb.GetData, outside any caller transaction, and maps only the first
    /// returned row.
    /// </summary>
    private UnitConversionInfo LoadUnitInfo(int itemUnitId)
    {
        var table = new DataTable();
        xClsDb.GetData(Localization2.UiStrings.kVJ(), new MySqlParameter[]
        {
            new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId)
        }, table);

        // An unknown unit id throws rather than returning null, so callers never receive an empty
        // info object.
        if (table.Rows.Count == 0)
        {
            throw new Exception(Localization2.UiStrings.kVj());
        }

        DataRow row = table.Rows[0];
        return new UnitConversionInfo
        {
            ItemUnitID = Convert.ToInt32(row[Localization2.UiStrings.UnitIdField()]),
            ItemID = Convert.ToInt32(row[Localization2.UiStrings.bot()]),
            UnitFactory = Convert.ToDecimal(row[Localization2.UiStrings.BYo()]),
            PurPrice = Convert.ToDecimal(row[Localization2.UiStrings.aXZ()])
        };
    }

    /// <summary>رسالة عجز بفرق صريح بين الرصيد والمطلوب.</summary>
    private static string BuildShortageMessage(DataTable lines, int itemUnitId, decimal available, decimal requested)
    {
        // Builds the shortage text from the item label, the available and requested amounts, and
        // their difference, all formatted with the invariant culture. For example, available 3 and
        // requested 5 print a shortfall of 2. When the lines carry no usable code, a generic item
        // phrase is used in place of the label.
        string itemName = GetItemDisplayName(lines, itemUnitId);
        string itemPart = string.IsNullOrEmpty(itemName)
            ? Localization2.UiStrings.kVK()
            : Localization2.UiStrings.lf() + itemName + Localization2.UiStrings.EU();
        return Localization2.UiStrings.kVk() + itemPart + Localization2.UiStrings.El() + Environment.NewLine
            + Localization2.UiStrings.kVL() + available.ToString(Localization2.UiStrings.XS(), CultureInfo.InvariantCulture) + Localization2.UiStrings.kVl() + requested.ToString(Localization2.UiStrings.XS(), CultureInfo.InvariantCulture) + Localization2.UiStrings.ksJ() + (requested - available).ToString(Localization2.UiStrings.XS(), CultureInfo.InvariantCulture) + Localization2.UiStrings.El() + Environment.NewLine
            + Localization2.UiStrings.kVM() + Environment.NewLine
            + Localization2.UiStrings.kVm();
    }

    /// <summary>جلب اسم الصنف من صفوف الطلب.</summary>
    private static string GetItemDisplayName(DataTable lines, int itemUnitId)
    {
        // Returns an empty label when the lines table is null or lacks the unit id column, so
        // message building never fails on a bare table.
        if (lines == null || !lines.Columns.Contains(Localization2.UiStrings.UnitIdField()))
        {
            return string.Empty;
        }

        foreach (DataRow dataRow in lines.Rows)
        {
            // Deleted rows are skipped because reading their current values would throw.
            if (dataRow.RowState == DataRowState.Deleted)
            {
                continue;
            }

            // Rows whose unit id is DBNull are passed over, and only the first live row with a
            // matching unit id is considered.
            if (dataRow[Localization2.UiStrings.UnitIdField()] != DBNull.Value && Convert.ToInt32(dataRow[Localization2.UiStrings.UnitIdField()]) == itemUnitId)
            {
                // Code and name are optional columns; a missing column or a DBNull value both
                // become an empty string before trimming.
                string itemCode = lines.Columns.Contains(Localization2.UiStrings.ItemCodeField())
                    ? Convert.ToString(dataRow[Localization2.UiStrings.ItemCodeField()] == DBNull.Value ? string.Empty : dataRow[Localization2.UiStrings.ItemCodeField()]).Trim()
                    : string.Empty;
                string itemName = lines.Columns.Contains(Localization2.UiStrings.ItemNameField())
                    ? Convert.ToString(dataRow[Localization2.UiStrings.ItemNameField()] == DBNull.Value ? string.Empty : dataRow[Localization2.UiStrings.ItemNameField()]).Trim()
                    : string.Empty;
                // A name is shown only together with a code: code alone gives the code, code and
                // name give the code, a separator and the name, and a name without a code gives an
                // empty label.
                if (itemCode.Length > 0)
                {
                    return ((itemName.Length > 0) ? (itemCode + Localization2.UiStrings.qK() + itemName) : itemCode);
                }

                // Stops at the first matching row even when it has no code, so later rows for the
                // same unit are never used as a label.
                break;
            }
        }

        return string.Empty;
    }

    /// <summary>جلب اسم المخزن لتوضيح رسالة الخطأ — يشارك المعاملة الجارية.</summary>
    private static string GetStoreLabel(int storeId, MySqlConnection connection, MySqlTransaction transaction)
    {
        // Falls back to a generic store phrase when there is no positive store id or no
        // connection, so the caller's error message can still be built.
        if (storeId <= 0 || connection == null)
        {
            return Localization2.UiStrings.fTK();
        }
        try
        {
            // Runs on the caller's connection and transaction, so the lookup does not open a
            // second connection while the transaction is active.
            using (MySqlCommand mySqlCommand = new MySqlCommand(Localization2.UiStrings.kVN(), connection, transaction))
            {
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.BCS(), storeId);
                object nameValue = mySqlCommand.ExecuteScalar();
                string storeName = ((nameValue == null || nameValue == DBNull.Value) ? string.Empty : Convert.ToString(nameValue).Trim());
                // A null, DBNull or blank name gives the generic phrase; otherwise the trimmed
                // name is wrapped in the label text.
                return (storeName.Length == 0) ? Localization2.UiStrings.fTK() : (Localization2.UiStrings.CZq() + storeName + Localization2.UiStrings.EU());
            }
        }
        catch (MySqlException ex)
        {
            // Only MySqlException is caught and logged as non-critical. That lets the calling
            // throw report the cost error instead of a lookup failure; other exception types still
            // propagate.
            RalveDor.Models.DaqiqErrorHandling.LogNonCritical(ex, Localization2.UiStrings.kVn(), MelroliaErrorCategory.Inventory, null, Localization2.UiStrings.kVO(), MelroliaErrorSeverity.Info);
            return Localization2.UiStrings.fTK();
        }
    }

    /// <summary>
    /// Stand-alone balance read through xClsDb, not tied to any caller transaction. forUpdate is
    /// passed straight to the shared balance SQL builder.
    /// </summary>
    public decimal GetAvailableQty(int storeId, int itemUnitId, bool forUpdate = false)
    {
        string sqlall = InventoryBalanceSql.ScalarForUnitStore(forUpdate);
        MySqlParameter[] prm = new MySqlParameter[]
        {
            new MySqlParameter(Localization2.UiStrings.BzO(), storeId),
            new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId)
        };

        DataTable dt = new DataTable();
        xClsDb.GetData(sqlall, prm, dt);

        // No rows or a NULL scalar both mean zero available, so an item never stocked in the store
        // reads as 0 rather than failing.
        if (dt.Rows.Count == 0)
            return 0m;

        object val = dt.Rows[0][0];
        return val == null || val == DBNull.Value ? 0m : Convert.ToDecimal(val);
    }

   

    /// <summary>
    /// Main entry point. con and tx must be open and active; every command and engine call below is
    /// bound to them. Lines need a unit id and a quantity column. For outflows the method may write
    /// resolved unit costs back into each row's price column, so the caller's table changes.
    /// </summary>
    public void ExecuteWithTransaction(
    MovementKind kind,
    int sourceStoreId,
    int? destStoreId,
    DataTable dtLines,
    string docNote,
    MySqlConnection con,
    MySqlTransaction tx,
    int transferID,
    long movementRef,
    DateTime? movementDate = null,
    int? costCenterIdOverride = null)
    {
        // A null table or one with no rows is rejected before any database work.
        if (dtLines == null || dtLines.Rows.Count == 0)
            throw new Exception(Localization2.UiStrings.kVo());

        // A transfer needs a positive destination store that differs from the source. Other kinds
        // do not check destStoreId at this point.
        if (kind == MovementKind.Transfer)
        {
            if (!destStoreId.HasValue || destStoreId.Value <= 0)
                throw new Exception(Localization2.UiStrings.kVP());

            if (destStoreId.Value == sourceStoreId)
                throw new Exception(Localization2.UiStrings.kVp());
        }

        // A positive movementRef is reused as the reference type shared by every row written in
        // this call; otherwise a fresh code is taken once from ClsMain.
        long refType = movementRef > 0 ? movementRef : ClsMain.Instance.GetRefCode();
        int userId = AppSettings2.Default.CurrentUserID;
        // A positive override wins over the current cost-centre setting. A final value of zero or
        // below is stored as DBNull, not as 0.
        int centerID = costCenterIdOverride.HasValue && costCenterIdOverride.Value > 0 ? costCenterIdOverride.Value : (int)AppSettings2.Default.CurrentCostCenterID;
        object centerIDParam = centerID > 0 ? (object)centerID : DBNull.Value;
        // A null note becomes the empty-value text before trimming, so the later note merge never
        // sees null.
        string baseNote = (docNote ?? Localization2.UiStrings.EmptyValueText()).Trim();
        // A missing date or default(DateTime) is treated as "now". Every row in this call
        // therefore shares one timestamp.
        DateTime eventTime = movementDate.HasValue && movementDate.Value != default(DateTime)
            ? movementDate.Value
            : DateTime.Now;
        // Every kind except AdjustPlus takes stock out of the source store, so only AdjustPlus
        // skips the balance check and the outflow costing.
        bool isOutflow = kind == MovementKind.Transfer ||
                          kind == MovementKind.AdjustMinus ||
                          kind == MovementKind.WriteOff ||
                          kind == MovementKind.ConvertUnits ||
                          kind == MovementKind.AssembleUnits;

        // When the costing engine is on, its consume and add calls receive transferID as the
        // reference, so a non-positive id is rejected before anything is written.
        bool costingEngineEnabled = ItemCostingEngine.IsEnabled();
        bool useTraditionalCosting = !costingEngineEnabled;
        if (costingEngineEnabled && transferID <= 0)
            throw new Exception(Localization2.UiStrings.kVQ());

        // التحقق من الرصيد قبل التنفيذ باستخدام نفس المعاملة
        if (isOutflow)
        {
            // Quantities are summed per unit across all live lines before comparing. Two lines of
            // 3 against a balance of 5 fail together (6 > 5) even though each fits alone. A DBNull
            // unit id or quantity makes the conversion throw here. Quantity signs are checked only
            // later, in the posting loop.
            foreach (var requested in dtLines.AsEnumerable().Where(row => row.RowState != DataRowState.Deleted).GroupBy(row => Convert.ToInt32(row[Localization2.UiStrings.UnitIdField()])).Select(grp => new ItemQuantity<int, decimal>(grp.Key, grp.Sum(row => Convert.ToDecimal(row[Localization2.UiStrings.QuantityAltField()])))).ToList())
            {
                decimal balance;
                // Uses the forUpdate form of the balance query on the caller's connection and
                // transaction, so the read sees rows this transaction has already written.
                using (MySqlCommand selectBalance = new MySqlCommand(InventoryBalanceSql.ScalarForUnitStore(true), con, tx))
                {
                    selectBalance.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BzO(), sourceStoreId));
                    selectBalance.Parameters.Add(new MySqlParameter(Localization2.UiStrings.ByB(), requested.ItemUnitID));

                    object val = selectBalance.ExecuteScalar();
                    balance = (val == null || val == DBNull.Value) ? 0m : Convert.ToDecimal(val);
                }
                // The shortage check runs for every unit before the posting loop, so a shortage
                // throws before this call writes any movement.
                if (requested.Qty > balance)
                    throw new InvalidOperationException(InventoryMovements.BuildShortageMessage(dtLines, requested.ItemUnitID, balance, requested.Qty));
            }
        }

        // A dated cost lookup is used only for traditional-costing outflows with the dated switch
        // on; otherwise null is passed and the cost services choose their own basis.
        DateTime? dated = useTraditionalCosting && isOutflow && ItemCostingEngine.IsDatedCostingSwitchOn()
            ? eventTime
            : (DateTime?)null;

        // Posts each live row in table order; each row is costed and written on its own, with no
        // totals kept between rows.
        foreach (DataRow dr in dtLines.Rows)
        {
            if (dr.RowState == DataRowState.Deleted)
                continue;

            int itemUnitId = Convert.ToInt32(dr[Localization2.UiStrings.UnitIdField()]);
            decimal qty = Convert.ToDecimal(dr[Localization2.UiStrings.QuantityAltField()]);
            // Zero or negative quantities stop the whole call here. Rows posted before this one
            // remain in the transaction.
            if (qty <= 0)
                throw new Exception(Localization2.UiStrings.kVq());

            // A DBNull price starts at zero; negative prices are rejected. The price is
            // overwritten below whenever a cost is resolved.
            decimal purPrice = (dr[Localization2.UiStrings.IF()] == DBNull.Value) ? 0m : Convert.ToDecimal(dr[Localization2.UiStrings.IF()]);
            if (purPrice < 0)
                throw new Exception(Localization2.UiStrings.kVR());

            if (useTraditionalCosting && isOutflow)
            {
                // Traditional costing first asks for the outflow cost of this exact quantity, then
                // for the plain unit cost if that gives nothing positive.
                decimal traditionalExitCost = MelroliaTraditionalCostService.ResolveOutflowUnitCost(itemUnitId, sourceStoreId, qty, dated);
                if (traditionalExitCost <= 0)
                    traditionalExitCost = MelroliaTraditionalCostService.ResolveUnitCost(itemUnitId, sourceStoreId, dated);

                // A positive resolved cost replaces the row price and is written back into the
                // row, so the caller sees the cost that was posted.
                if (traditionalExitCost > 0)
                {
                    purPrice = traditionalExitCost;
                    dr[Localization2.UiStrings.IF()] = purPrice;
                }
                else if (kind == MovementKind.Transfer || kind == MovementKind.ConvertUnits || kind == MovementKind.AssembleUnits)
                {
                    string itemNameForCostError = GetItemDisplayName(dtLines, itemUnitId);
                    throw new InvalidOperationException(Localization2.UiStrings.kVr() +
                        (string.IsNullOrEmpty(itemNameForCostError) ? Localization2.UiStrings.kVK() : Localization2.UiStrings.Clm() + itemNameForCostError + Localization2.UiStrings.EU()) + Localization2.UiStrings.CaU() +
                        GetStoreLabel(sourceStoreId, con, tx) + Localization2.UiStrings.kVS() + Environment.NewLine +
                        Localization2.UiStrings.kVs() + Environment.NewLine +
                        Localization2.UiStrings.kVT() + Environment.NewLine +
                        Localization2.UiStrings.kVt());
                }
            }

            // A DBNull row note becomes the empty-value text.
            string rowNote = dr[Localization2.UiStrings.HA()] == DBNull.Value ? Localization2.UiStrings.EmptyValueText() : dr[Localization2.UiStrings.HA()].ToString();
            // Merges notes: an empty document note gives the row note, an empty row note gives the
            // document note, and otherwise the two are joined with the separator.
            string note = string.IsNullOrEmpty(baseNote) ? rowNote : (string.IsNullOrEmpty(rowNote) ? baseNote : baseNote + Localization2.UiStrings.PayTypeSeparator() + rowNote);

            if (kind == MovementKind.Transfer)
            {
                // The engine layers are moved only when the engine is on. The batch-ledger
                // consumption from the source and the receipt of the same slices into the
                // destination, just below, run in both costing modes.
                if (costingEngineEnabled)
                {
                    CostConsumptionResult tConsumed = ItemCostingEngine.ConsumeForOutflow(tx, itemUnitId, sourceStoreId, qty, eventTime, Localization2.UiStrings.Bcy(), transferID, null, null, false);
                    // The posted transfer cost is the engine's average over the consumed layers,
                    // rounded to 7 places away from zero (for example 1.23456785 becomes
                    // 1.2345679), and it is written back to the row.
                    purPrice = Math.Round(tConsumed.UnitCost, 7, MidpointRounding.AwayFromZero);
                    dr[Localization2.UiStrings.IF()] = purPrice;

                    // Each consumed slice is re-added at the destination with its own quantity and
                    // unit cost, so the destination inherits the source's cost layers rather than
                    // one averaged layer.
                    foreach (CostConsumptionSlice s in tConsumed.Slices)
                    {
                        ItemCostingEngine.AddLayerForInflow(tx, itemUnitId, destStoreId.Value, s.Qty, s.UnitCost, 0m, eventTime, Localization2.UiStrings.Bcy(), transferID, null, null);
                    }
                }
                // ── خروج: دفعات بالكميات من المخزن المصدر.
                var outSlices = InventoryBatchLedgerService.ConsumeForOutflow(
                    tx, itemUnitId, sourceStoreId, qty, eventTime, refType,
                    transferID, note, Localization2.UiStrings.HZl());

                // ── دخول المخزن المستهدف: نفس كميات كل دفعة وتكلفتها.
                InventoryBatchLedgerService.ReceiveSlices(
                    tx, itemUnitId, destStoreId.Value, outSlices, eventTime, refType,
                    transferID, note);

                // حركتا خروج وإدخال فقط.
                // OUT Movement
                using (MySqlCommand outCommand = new MySqlCommand(Localization2.UiStrings.kVU(), con, tx))
                {
                    // The out and in rows of a transfer share refType, reference, user, cost
                    // centre, note and event time. They differ only in store, direction flag and
                    // movement code (40 for out, 41 for in).
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.ByB(), itemUnitId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BzO(), sourceStoreId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLW(), qty);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.bZt(), purPrice);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLw(), 0); // OUT
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLX(), 40);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCp(), refType);
                    // The reference column falls back to the kind ordinal (0 for Transfer) when
                    // transferID is not positive, while the separate transfer column always
                    // receives transferID as given.
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCQ(), transferID > 0 ? transferID : (int)kind);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BZf(), note);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.aDT(), userId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCz(), centerIDParam);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.fVN(), transferID);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLx(), eventTime);
                    outCommand.ExecuteNonQuery();
                }

                // IN Movement
                using (MySqlCommand inCommand = new MySqlCommand(Localization2.UiStrings.kVU(), con, tx))
                {
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.ByB(), itemUnitId);
                    // The in row mirrors the out row: same quantity and the same posted unit cost,
                    // recorded against the destination store.
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BzO(), destStoreId.Value);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLW(), qty);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.bZt(), purPrice);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLw(), 1); // IN
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLX(), 41);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BCp(), refType);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BCQ(), transferID > 0 ? transferID : (int)kind);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BZf(), note);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.aDT(), userId);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BCz(), centerIDParam);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.fVN(), transferID);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLx(), eventTime);
                    inCommand.ExecuteNonQuery();
                }
            }
            else if (kind == MovementKind.ConvertUnits || kind == MovementKind.AssembleUnits)
            {
                // Conversion needs a destination-unit column in the table and a value in this row;
                // a missing column or a DBNull value stops the call.
                if (!dtLines.Columns.Contains(Localization2.UiStrings.ezw()))
                {
                    throw new Exception(Localization2.UiStrings.kVu());
                }

                var sourceItemUnitId = itemUnitId;
                if (dr[Localization2.UiStrings.ezw()] == DBNull.Value)
                {
                    throw new Exception(Localization2.UiStrings.kVV());
                }
                int destItemUnitId = Convert.ToInt32(dr[Localization2.UiStrings.ezw()]);

                // Converting a unit into itself is rejected before any lookup.
                if (sourceItemUnitId == destItemUnitId) throw new Exception(Localization2.UiStrings.fuo());

                // Both units are read through the transactional overload, so the lookups run on
                // the caller's connection and transaction.
                var source = LoadUnitInfo(sourceItemUnitId, con, tx);
                var dest = LoadUnitInfo(destItemUnitId, con, tx);

                // فالتحويل بين وحدات مختلفة في الحصة يتطلب اتحاد الصنف
                if (source.ItemID != dest.ItemID) throw new Exception(Localization2.UiStrings.kVv());
                // Units of different items cannot be converted. Factors must be positive because
                // they are used as divisors just below.
                if (source.UnitFactory <= 0 || dest.UnitFactory <= 0) throw new Exception(Localization2.UiStrings.kVW());

                // إجمالي الإدخال في الوحدة الهدف = كميتنا * (حصة المصدر / حصة الهدف)
                decimal qtyDest = qty * (source.UnitFactory / dest.UnitFactory);

                // qtyDest scales by the factor ratio without rounding: 2 units of factor 12 into a
                // unit of factor 1 give 24. Without the engine, a row price that is not positive
                // falls back to the unit's stored price. The destination cost scales the other
                // way, so 60 per source unit becomes 60 × 1 / 12 = 5, and the total value (2 × 60
                // = 24 × 5 = 120) is kept.
                decimal sourceUnitCost = purPrice > 0 ? purPrice : source.PurPrice;
                decimal destUnitCost = sourceUnitCost * (dest.UnitFactory / source.UnitFactory);

                // The receiving store is destStoreId when supplied, otherwise the source store; no
                // check here that the two differ.
                int receiveStoreId = destStoreId.HasValue ? destStoreId.Value : sourceStoreId;

                if (costingEngineEnabled)
                {
                    CostConsumptionResult convertConsumed = ItemCostingEngine.ConsumeForOutflow(tx, sourceItemUnitId, sourceStoreId, qty, eventTime, Localization2.UiStrings.Bcy(), transferID, null, null, false);
                    sourceUnitCost = Math.Round(convertConsumed.UnitCost, 7, MidpointRounding.AwayFromZero);
                    // With the engine on, the destination cost is the consumed total divided by
                    // qtyDest, rounded to 7 places; for example 120 / 24 = 5. This replaces the
                    // ratio formula above, and a zero qtyDest gives a cost of zero.
                    destUnitCost = qtyDest > 0 ? Math.Round(convertConsumed.TotalCost / qtyDest, 7, MidpointRounding.AwayFromZero) : 0m;
                    dr[Localization2.UiStrings.IF()] = sourceUnitCost;
                    // The converted quantity enters the engine as one new layer of the destination
                    // unit at that averaged cost.
                    ItemCostingEngine.AddLayerForInflow(tx, destItemUnitId, receiveStoreId, qtyDest, destUnitCost, 0m, eventTime, Localization2.UiStrings.Bcy(), transferID, null, null);
                }

                // OUT Source
                using (MySqlCommand outCommand = new MySqlCommand(Localization2.UiStrings.kVU(), con, tx))
                {
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.ByB(), sourceItemUnitId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BzO(), sourceStoreId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLW(), qty);
                    // The out row is in source units at the source cost, with movement code 60;
                    // the in row below is in destination units with code 61.
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.bZt(), sourceUnitCost);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLw(), 0); // OUT
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLX(), 60);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCp(), refType);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCQ(), transferID > 0 ? transferID : (int)kind);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BZf(), note);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.aDT(), userId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCz(), centerIDParam);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.fVN(), transferID);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLx(), eventTime);
                    outCommand.ExecuteNonQuery();
                }

                // IN Dest
                using (MySqlCommand inCommand = new MySqlCommand(Localization2.UiStrings.kVU(), con, tx))
                {
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.ByB(), destItemUnitId);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BzO(), receiveStoreId);
                    // The in row carries the converted quantity and the destination unit cost, so
                    // its value matches the out row apart from rounding.
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLW(), qtyDest);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.bZt(), destUnitCost);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLw(), 1); // IN
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLX(), 61);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BCp(), refType);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BCQ(), transferID > 0 ? transferID : (int)kind);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BZf(), note);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.aDT(), userId);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BCz(), centerIDParam);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.fVN(), transferID);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLx(), eventTime);
                    inCommand.ExecuteNonQuery();
                }
            }
            else if (kind == MovementKind.AdjustPlus)
            {
                // A stock-count surplus adds a live engine layer at the row price, which is zero
                // when the row had none, so later sales or transfers can consume it.
                if (costingEngineEnabled)
                {
                    // زيادة الجرد تضيف رصيداً حياً يجب أن يُعرف حتى يُخصم لاحقاً عند البيع/النقل.
                    ItemCostingEngine.AddLayerForInflow(tx, itemUnitId, sourceStoreId, qty, purPrice, 0m, eventTime, Localization2.UiStrings.Bcy(), transferID, null, null);
                }

                // وارد فائض الجرد = دفعة مستقلة.
                RalveDor.Models.InventoryBatchLedgerService.ReceiveSurplus(
                    tx, itemUnitId, sourceStoreId, qty, purPrice, eventTime, refType,
                    transferID, note, Localization2.UiStrings.kVw());

                // زيادة جرد (إدخال فقط).
                using (MySqlCommand inCommand = new MySqlCommand(Localization2.UiStrings.kVU(), con, tx))
                {
                    // AdjustPlus writes only an in row to the source store, with movement code 51
                    // and fallback reference 1. No balance check applies to it.
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.ByB(), itemUnitId);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BzO(), sourceStoreId);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLW(), qty);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.bZt(), purPrice);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLw(), 1); // IN
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLX(), 51);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BCp(), refType);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BCQ(), transferID > 0 ? transferID : (int)MovementKind.AdjustPlus);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BZf(), note);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.aDT(), userId);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.BCz(), centerIDParam);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.fVN(), transferID);
                    inCommand.Parameters.AddWithValue(Localization2.UiStrings.CLx(), eventTime);
                    inCommand.ExecuteNonQuery();
                }
            }
            else if (kind == MovementKind.AdjustMinus)
            {
                // With the engine on, the cost comes from specific-identity consumption when the
                // row pins layers, otherwise from normal consumption. It is rounded to 7 places
                // and written back to the row.
                if (costingEngineEnabled)
                {
                    purPrice = Math.Round(ResolveSpecificIdentityOutflowCost(dr, itemUnitId, sourceStoreId, qty, eventTime, con, tx, transferID).UnitCost, 7, MidpointRounding.AwayFromZero);
                    dr[Localization2.UiStrings.IF()] = purPrice;
                }
                RalveDor.Models.InventoryBatchLedgerService.ConsumeForOutflow(
                    tx, itemUnitId, sourceStoreId, qty, eventTime, refType,
                    transferID, note,
                    kind == MovementKind.WriteOff ? Localization2.UiStrings.kVx() : Localization2.UiStrings.kVX());

                // عجز/هالك
                using (MySqlCommand outCommand = new MySqlCommand(Localization2.UiStrings.kVU(), con, tx))
                {
                    // A stock-count shortage writes one out row with movement code 50 and fallback
                    // reference 2.
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.ByB(), itemUnitId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BzO(), sourceStoreId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLW(), qty);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.bZt(), purPrice);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLw(), 0); // OUT
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLX(), 50);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCp(), refType);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCQ(), transferID > 0 ? transferID : (int)MovementKind.AdjustMinus);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BZf(), note);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.aDT(), userId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCz(), centerIDParam);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.fVN(), transferID);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLx(), eventTime);
                    outCommand.ExecuteNonQuery();
                }
            }
            else
            {
                // Reached only by WriteOff, since every other kind is handled above. Costing and
                // batch consumption follow the same steps as AdjustMinus.
                if (costingEngineEnabled)
                {
                    purPrice = Math.Round(ResolveSpecificIdentityOutflowCost(dr, itemUnitId, sourceStoreId, qty, eventTime, con, tx, transferID).UnitCost, 7, MidpointRounding.AwayFromZero);
                    dr[Localization2.UiStrings.IF()] = purPrice;
                }
                RalveDor.Models.InventoryBatchLedgerService.ConsumeForOutflow(
                    tx, itemUnitId, sourceStoreId, qty, eventTime, refType,
                    transferID, note,
                    kind == MovementKind.WriteOff ? Localization2.UiStrings.kVx() : Localization2.UiStrings.kVX());

                using (MySqlCommand outCommand = new MySqlCommand(Localization2.UiStrings.kVU(), con, tx))
                {
                    // WriteOff writes one out row with movement code 6, and the reference falls
                    // back to ordinal 3.
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.ByB(), itemUnitId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BzO(), sourceStoreId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLW(), qty);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.bZt(), purPrice);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLw(), 0); // OUT
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLX(), 6);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCp(), refType);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCQ(), transferID > 0 ? transferID : (int)kind);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BZf(), note);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.aDT(), userId);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.BCz(), centerIDParam);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.fVN(), transferID);
                    outCommand.Parameters.AddWithValue(Localization2.UiStrings.CLx(), eventTime);
                    outCommand.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>
    /// Uses the row's pinned layers when they pass every check in
    /// TryReadPinnedIdentityConsumptions; any null or empty result falls back to ordinary engine
    /// consumption with the same reference and time.
    /// </summary>
    private static CostConsumptionResult ResolveSpecificIdentityOutflowCost(DataRow dataRow, int itemUnitId, int sourceStoreId, decimal quantity, DateTime consumptionTime, MySqlConnection connection, MySqlTransaction transaction, int referenceId)
    {
        Dictionary<long, decimal> identityConsumptions = TryReadPinnedIdentityConsumptions(dataRow, itemUnitId, quantity, connection, transaction);
        if (identityConsumptions != null && identityConsumptions.Count > 0)
        {
            return ItemCostingEngine.ConsumeForOutflowByLayers(transaction, itemUnitId, sourceStoreId, quantity, consumptionTime, Localization2.UiStrings.Bcy(), referenceId, identityConsumptions, null, null);
        }

        return ItemCostingEngine.ConsumeForOutflow(transaction, itemUnitId, sourceStoreId, quantity, consumptionTime, Localization2.UiStrings.Bcy(), referenceId, null, null, false);
    }

    /// <summary>
    /// Reads a comma-separated list of layer ids from an optional row column and maps each id to
    /// its source layer. A missing column, DBNull, or a list with no valid id returns null, which
    /// means "no pinning".
    /// </summary>
    private static Dictionary<long, decimal> TryReadPinnedIdentityConsumptions(DataRow dataRow, int itemUnitId, decimal quantity, MySqlConnection connection, MySqlTransaction transaction)
    {
        if (dataRow == null || dataRow.Table == null || !dataRow.Table.Columns.Contains(Localization2.UiStrings.fuE()) || dataRow[Localization2.UiStrings.fuE()] == DBNull.Value)
        {
            return null;
        }
        // Ids are trimmed and parsed; unparsable, zero and negative entries are dropped, and
        // duplicates are removed. For example "12, 7,x,7,0" gives [12, 7].
        List<long> requestedLayerIds = (Convert.ToString(dataRow[Localization2.UiStrings.fuE()]) ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(value => { long parsedId; return long.TryParse(value.Trim(), out parsedId) ? parsedId : 0L; }).Where(layerId => layerId > 0).Distinct().ToList();
        if (requestedLayerIds.Count == 0)
        {
            return null;
        }

        Dictionary<long, decimal> identityConsumptions = new Dictionary<long, decimal>();
        int sourceRowsCount = 0;
        // The parsed ids are formatted with the invariant culture and joined into the query text,
        // while the unit id goes in as a parameter.
        string inIds = string.Join(Localization2.UiStrings.ld(), requestedLayerIds.Select(id => id.ToString(CultureInfo.InvariantCulture)));
        using (MySqlCommand layerCommand = new MySqlCommand(Localization2.UiStrings.kVY() + inIds + Localization2.UiStrings.mc(), connection, transaction))
        {
            layerCommand.Parameters.AddWithValue(Localization2.UiStrings.ID(), itemUnitId);
            using (MySqlDataReader reader = layerCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Each returned row counts as one unit taken from its source layer. Ids 5, 6
                    // and 9 mapping to layers A, A and B give {A: 2, B: 1}.
                    sourceRowsCount++;
                    if (reader[Localization2.UiStrings.bAf()] == DBNull.Value)
                    {
                        // A row without a positive source layer cancels pinning for the whole
                        // line, not just for that id.
                        return null;
                    }
                    long sourceLayerId = Convert.ToInt64(reader[Localization2.UiStrings.bAf()]);
                    if (sourceLayerId <= 0)
                    {
                        return null;
                    }
                    decimal orderedQuantity;
                    identityConsumptions.TryGetValue(sourceLayerId, out orderedQuantity);
                    identityConsumptions[sourceLayerId] = orderedQuantity + 1m;
                }
            }
        }
        // Pinning is kept only when every requested id returned exactly one row and the row count
        // equals the line quantity. A quantity of 2.5, or an id that does not match this unit,
        // falls back to normal consumption.
        if (sourceRowsCount != requestedLayerIds.Count || sourceRowsCount != quantity)
        {
            return null;
        }
        return identityConsumptions;
    }

    /// <summary>
    /// Same mapping as the non-transactional overload, but read through a data reader on the
    /// caller's connection and transaction. An unknown unit throws the same error.
    /// </summary>
    private UnitConversionInfo LoadUnitInfo(int itemUnitId, MySqlConnection connection, MySqlTransaction transaction)
    {
        using (MySqlCommand command = new MySqlCommand(Localization2.UiStrings.kVy(), connection, transaction))
        {
            command.Parameters.AddWithValue(Localization2.UiStrings.ByB(), itemUnitId);
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                {
                    throw new Exception(Localization2.UiStrings.kVj());
                }

                return new UnitConversionInfo
                {
                    ItemUnitID = Convert.ToInt32(reader[Localization2.UiStrings.UnitIdField()]),
                    ItemID = Convert.ToInt32(reader[Localization2.UiStrings.bot()]),
                    UnitFactory = Convert.ToDecimal(reader[Localization2.UiStrings.BYo()]),
                    PurPrice = Convert.ToDecimal(reader[Localization2.UiStrings.aXZ()])
                };
            }
        }
    }

    /// <summary>
    /// Same locking balance query as the pre-check in ExecuteWithTransaction, run on the given
    /// connection and transaction. No rows or NULL read as zero.
    /// </summary>
    private decimal GetAvailableQtyInTransaction(int storeId, int itemUnitId, MySqlConnection connection, MySqlTransaction transaction)
    {
        using (MySqlCommand command = new MySqlCommand(InventoryBalanceSql.ScalarForUnitStore(true), connection, transaction))
        {
            command.Parameters.AddWithValue(Localization2.UiStrings.BzO(), storeId);
            command.Parameters.AddWithValue(Localization2.UiStrings.ByB(), itemUnitId);
            object val = command.ExecuteScalar();
            return val == null || val == DBNull.Value ? 0m : Convert.ToDecimal(val);
        }
    }

    /// <summary>سطر حركة النمط الأقدم في هذه الوحدة — يبقى مجمداً بلا مسارات مضادة.
    /// كل الحركات تذهب حصراً عبر الخدمة الأساسية ‏ExecuteWithTransaction.</summary>
    [Obsolete("مسار حركة قديم بلا محرك كلفة - استعمل ExecuteWithTransaction.", true)]
    public void Execute(
        MovementKind kind,
        int sourceStoreId,
        int? destStoreId,
        DataTable dtLines,
        string docNote,
        int transferID = 0,
        long movementRef = 0)
    {
        // Always throws with no database work. The Obsolete attribute is marked as an error, so
        // compiled calls to this method are rejected at build time.
        throw new InvalidOperationException(Localization2.UiStrings.kVZ() + Environment.NewLine + Localization2.UiStrings.kVz());
    }
}
