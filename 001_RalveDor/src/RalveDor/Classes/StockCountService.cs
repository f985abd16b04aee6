/*
 * Runs a physical stock count for one store. BuildCountSheet opens a freeze session and returns a
 * DataTable with each item's system balance and cost and an empty counted cell. After the screen
 * fills in counted quantities, RecomputeDiffs and TryValidateCountSheet derive and check the
 * differences, and PostCount writes everything in one transaction and then closes the session.
 * Surpluses and shortages become cost layers or consumptions, serial and batch changes, movement
 * log rows and up to two adjustment heads linked back to the count. CancelCount undoes a posted
 * count, and PostDifferenceCharge later moves suspense-account balances to income, expense or a
 * responsible account.
 */
using App;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Classes
{
    // Physical-count sheet: system balance per item at a store vs the counter's
    // counted quantity, then post the differences as surplus / shortage stock adjustments.
    public sealed class StockCountService
    {
        /// <summary>
        /// Used for the store lookup, the history query, the open-session query and the release and
        /// cancel audits. PostCount, CancelCount and PostDifferenceCharge run their SQL through the
        /// DatabaseAccess of a new Regs instead, so those writes share the Regs transaction.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();
        public const string StatusNotCounted = "لم يُعدّ";
        public const string AbnormalQtyColumn = "عجز غير عادي";
        public const string AbnormalReasonColumn = "سبب العجز غير العادي";
        /// <summary>
        /// Upper bound on the trimmed abnormal-shortage reason. AbnormalCountProblem refuses a
        /// 151-character reason and reports this limit in its message.
        /// </summary>
        public const int AbnormalReasonMaxLength = 150;
        public const string AuditActionDifferenceChargePosted = "STOCK_DIFF_CHARGE_POSTED";
        public const string StockCountSourceDocType = "DAQIQ_STOCK_COUNT";

        /// <summary>
        /// Head type passed to PostFromLines for every difference charge. CancelCount sets the same
        /// value, 6, as a literal on its reversing heads.
        /// </summary>
        private const int DifferenceChargeRegHeadType = 6;

        /// <summary>
        /// Fetches measure info for every unit id on the sheet in one batch call, skipping deleted
        /// rows and null unit ids. A null sheet, or one without the unit-id column, yields an empty
        /// dictionary, so callers find no measure item and fall back to the piece tolerance.
        /// </summary>
        private static Dictionary<int, MeasureItemInfo> LoadMeasureItems(DataTable sheet)
        {
            if (sheet == null || !sheet.Columns.Contains(UiStrings.UnitIdField()))
                return new Dictionary<int, MeasureItemInfo>();
            return MeasureItemService.GetByItemUnits(
                sheet.Rows.Cast<DataRow>()
                    .Where(value => value.RowState != DataRowState.Deleted
                        && value[UiStrings.UnitIdField()] != DBNull.Value)
                    .Select(value => Convert.ToInt32(value[UiStrings.UnitIdField()])));
        }

        /// <summary>حد تطابق الفرق: 0.00001 للقطعة أو 0.00000005 للقياس العشري المرجعي.</summary>
        private static decimal DifferenceMatchTolerance(int itemUnitId)
        {
            // Looks the unit up on its own on every call, unlike the batch load in
            // LoadMeasureItems. Only a measure item that has a spec and a measure base unit gets
            // the tighter value; an unknown unit gets 0.00001.
            MeasureItemInfo info = MeasureItemService.GetByItemUnit(itemUnitId);
            return info?.Spec != null && info.BaseIsMeasureUnit
                ? 0.00000005m
                : 0.00001m;
        }

        /// <summary>
        /// Reads the reason column defensively. A null row, a detached row, a missing column or
        /// DBNull each give an empty string, and stored text is trimmed, so a reason of only spaces
        /// counts as missing.
        /// </summary>
        private static string CountReason(DataRow row) =>
            row != null && row.Table != null && row.Table.Columns.Contains(UiStrings.Clk())
                && row[UiStrings.Clk()] != DBNull.Value
                ? (Convert.ToString(row[UiStrings.Clk()]) ?? string.Empty).Trim()
                : string.Empty;

        /// <summary>
        /// Reads the abnormal-quantity column with the same guards and returns zero when anything
        /// is missing; callers treat zero as no abnormal loss recorded.
        /// </summary>
        private static decimal CountDiff(DataRow row) =>
            row != null && row.Table != null && row.Table.Columns.Contains(UiStrings.ClL())
                && row[UiStrings.ClL()] != DBNull.Value ? Convert.ToDecimal(row[UiStrings.ClL()]) : decimal.Zero;

        /// <summary>
        /// Returns null when the row's abnormal shortage is acceptable, and otherwise the message
        /// for the first problem found. Checks run in order: none recorded, negative, within
        /// tolerance, no counted quantity, no shortage, more than the shortage, then a missing or
        /// overlong reason. Example: system 10, counted 7, abnormal 2, tolerance 0.00001 gives a
        /// shortage of 3, so 2 passes and only the reason is checked; abnormal 4 exceeds 3.00001
        /// and is refused.
        /// </summary>
        private static string AbnormalCountProblem(
            DataRow row,
            decimal? countedQty,
            decimal systemQty,
            decimal tolerance)
        {
            decimal abnormalQty = CountDiff(row);
            if (abnormalQty == decimal.Zero)
                return null;
            string itemName = Convert.ToString(row[UiStrings.bAc()]);
            // The negative test runs before the tolerance test, so even -0.000001 is rejected.
            if (abnormalQty < decimal.Zero)
                return UiStrings.Cll() + itemName + UiStrings.ClM();
            // Small positive values up to the tolerance are treated as zero. TryValidateCountSheet
            // passes tolerance 0 for uncounted rows, so any positive amount on such a row goes on
            // to the next check.
            if (abnormalQty <= tolerance)
                return null;
            // Reached for rows with an empty counted cell: an abnormal shortage cannot be recorded
            // on an item that was not counted.
            if (!countedQty.HasValue)
                return UiStrings.Clm() + itemName + UiStrings.ClN();

            // The abnormal quantity may not exceed the shortage between system and counted quantity.
            decimal remainingShortage = systemQty - countedQty.Value;
            // A row with no shortage, or with a surplus, leaves nothing for an abnormal loss to
            // belong to. For example, system 5 and counted 6 gives -1 and is refused with both
            // quantities in the message.
            if (remainingShortage <= tolerance)
                return string.Format(UiStrings.Cln(), itemName, systemQty, countedQty.Value);
            // The comparison adds the tolerance, so abnormal 3.000005 against a shortage of 3
            // still passes with the piece tolerance.
            if (abnormalQty > remainingShortage + tolerance)
                return string.Format(UiStrings.ClO(), abnormalQty, itemName, remainingShortage);

            string reason = CountReason(row);
            if (reason.Length == 0)
                return UiStrings.Clo() + itemName + UiStrings.ClP();
            if (reason.Length > AbnormalReasonMaxLength)
                return string.Format(UiStrings.Clp(), itemName, AbnormalReasonMaxLength);
            return null;
        }

        private static void AddCostLine(
            Regs.StoreAdjustmentCostLine line,
            DataRow row,
            decimal totalLossQty)
        {
            // Moves part of a shortage line's total cost into AbnormalCost, in proportion to
            // quantity. Lines with no cost, no loss quantity or no recorded abnormal quantity keep
            // AbnormalCost unchanged.
            if (line == null || line.TotalCost <= decimal.Zero || totalLossQty <= decimal.Zero)
                return;
            decimal abnormalQty = CountDiff(row);
            if (abnormalQty <= decimal.Zero)
                return;
            // Capping at the total loss makes the whole cost abnormal once the recorded quantity
            // reaches the loss. Example: TotalCost 30, loss 3, abnormal 1 gives 30 × 1 / 3 = 10,
            // rounded to 7 places; abnormal 5 is capped to 3 and takes all 30.
            abnormalQty = Math.Min(abnormalQty, totalLossQty);
            line.AbnormalCost = abnormalQty >= totalLossQty
                ? line.TotalCost
                : Math.Round(
                    line.TotalCost * abnormalQty / totalLossQty,
                    7,
                    MidpointRounding.AwayFromZero);
            // The reason is copied as read, already trimmed; TryValidateCountSheet has already
            // enforced that it is present and short enough.
            line.AbnormalReason = CountReason(row);
        }

        /// <summary>
        /// Summarises the recorded abnormal item losses (item count, quantity, distinct reasons)
        /// for the count header notes.
        /// </summary>
        private static string BuildAbnormalLossNote(DataTable sheet, out int itemCount)
        {
            // itemCount is reset first, so callers get 0 on every early return; without the
            // abnormal column the note is empty.
            itemCount = 0;
            if (sheet == null || !sheet.Columns.Contains(UiStrings.ClL()))
                return string.Empty;
            decimal quantity = 0m;
            var reasons = new List<string>();
            foreach (DataRow row in sheet.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;
                // Reads the stored quantity difference, so RecomputeDiffs must have run first. A
                // DBNull difference counts as zero, and the row is then skipped.
                decimal productDiff = row[UiStrings.ClQ()] == DBNull.Value
                    ? decimal.Zero
                    : Convert.ToDecimal(row[UiStrings.ClQ()]);
                if (productDiff >= decimal.Zero)
                    continue;
                // Only shortage rows count, and the abnormal amount is capped at the size of the
                // shortage. A difference of -2 with abnormal 5 contributes 2; abnormal 0 drops the
                // row.
                decimal abnormalQty = Math.Min(CountDiff(row), -productDiff);
                if (abnormalQty <= decimal.Zero)
                    continue;
                itemCount++;
                quantity += abnormalQty;
                string reason = CountReason(row);
                // Reasons are compared as exact strings and kept in first-seen order, so the same
                // text on several items appears once.
                if (reason.Length > 0 && !reasons.Contains(reason))
                    reasons.Add(reason);
            }
            if (itemCount == 0)
                return string.Empty;
            // The note always carries the item count and the total quantity; the distinct reasons
            // are appended, joined by a separator, only when at least one was given.
            return string.Format(UiStrings.Clq(), itemCount, quantity)
                + (reasons.Count > 0 ? UiStrings.ClR() + string.Join(UiStrings.Lh(), reasons) + UiStrings.EU() : string.Empty);
        }

        /// <summary>Numeric serial ids listed in the given column (comma separated, positive, distinct).</summary>
        private static List<long> NumericSerialAdditionIds(DataRow row, string column)
        {
            // Tokens that do not parse, or are not positive, become 0 and are dropped before
            // duplicates are removed. Example: "12, x, 12, -3" yields [12]. A missing column or
            // DBNull gives an empty list, which counts as zero recorded serials.
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return new List<long>();
            return Convert.ToString(row[column]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => long.TryParse(part.Trim(), out long sn) ? sn : 0L)
                .Where(sn => sn > 0).Distinct().ToList();
        }

        /// <summary>Scanned serials listed in the given column (comma/newline separated).</summary>
        private static List<string> ScanSerialAdditionList(DataRow row, string column)
        {
            // Splits on carriage return, line feed and comma, drops empty pieces, and passes the
            // rest to DaqiqSerialService.NormalizeSerials. Validation adds the size of this list
            // to the numeric list and compares the total with the counted quantity.
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return new List<string>();
            return DaqiqSerialService.NormalizeSerials(
                Convert.ToString(row[column]).Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public void EnsureSchema()
        {
        }

        public DataTable GetStoresLookup()
        {
            // Fills a new table from a parameterless query on the shared _db.
            var dt = new DataTable();
            _db.GetData(UiStrings.CkS(), null, dt);
            return dt;
        }

        /// <summary>
        /// Computes the count sheet for a store: every item with its system balance, an empty
        /// counted quantity and the item's average cost.
        /// </summary>
        public DataTable BuildCountSheet(int storeId)
        {
            // Passes user id 0 to the other overload, so this overload also opens a freeze
            // session.
            return BuildCountSheet(storeId, 0);
        }

        /// <summary>Builds the sheet after opening a freeze session for the store.</summary>
        public DataTable BuildCountSheet(int storeId, int userId)
        {
            EnsureSchema();
            // The session is opened before the balances are read. PostCount closes it only after a
            // successful post, and ReleaseCountSession closes it without posting.
            // EnsureSystemQuantitiesUnchanged later compares the balances captured here with the
            // current ones.
            StockCountFreezeService.OpenSession(_db, storeId, userId, 240);
            var products = new DataTable();
            // The balance query is built from fixed fragments and the InventoryBalanceSql helpers;
            // the store id is its only parameter.
            _db.GetData(
                UiStrings.Clr() + InventoryBalanceSql.BalanceSum(UiStrings.Bzz()) + UiStrings.ClS()
                    + InventoryBalanceSql.AffectsStockClause(UiStrings.Bzz()) + UiStrings.Cls(),
                new[] { new MySqlParameter(UiStrings.BAX(), MySqlDbType.Int32) { Value = storeId } }, products);

            var avgByUnit = new Dictionary<int, decimal>();
            // Adds the cost column when the query did not return it, so ApplyCostForPage has
            // somewhere to write each row's cost.
            if (!products.Columns.Contains(UiStrings.IF()))
                products.Columns.Add(UiStrings.IF(), typeof(decimal));
            new Item().ApplyCostForPage(products);
            foreach (DataRow row in products.Rows)
            {
                if (row[UiStrings.UnitIdField()] == DBNull.Value)
                    continue;
                decimal avgCost = row[UiStrings.IF()] == DBNull.Value
                    ? decimal.Zero
                    : Convert.ToDecimal(row[UiStrings.IF()]);
                // Costs are kept per unit id and rounded to 5 places away from zero, so 1.234565
                // becomes 1.23457. A later row with the same unit overwrites an earlier one.
                avgByUnit[Convert.ToInt32(row[UiStrings.UnitIdField()])] = Math.Round(avgCost, 5, MidpointRounding.AwayFromZero);
            }
            // When item costing is on, each positive display cost for a (unit, store) pair
            // replaces the page cost; zero or negative layer costs leave the page cost in place.
            if (ItemCostingEngine.IsEnabled())
            {
                foreach (var layer in ItemCostingEngine.GetDisplayCostsBatch(
                    products.AsEnumerable()
                        .Where(row => row[UiStrings.UnitIdField()] != DBNull.Value)
                        .Select(row => (Convert.ToInt32(row[UiStrings.UnitIdField()]), storeId))
                        .Distinct()
                        .ToList()))
                {
                    if (layer.Value > decimal.Zero)
                        avgByUnit[layer.Key.Item1] = Math.Round(layer.Value, 5, MidpointRounding.AwayFromZero);
                }
            }

            // The columns and types added here are the sheet layout that RecomputeDiffs,
            // TryValidateCountSheet, BuildAbnormalLossNote and PostCount all read.
            var sheet = new DataTable();
            sheet.Columns.Add(UiStrings.UnitIdField(), typeof(int));
            sheet.Columns.Add(UiStrings.My(), typeof(string));
            sheet.Columns.Add(UiStrings.MZ(), typeof(string));
            sheet.Columns.Add(UiStrings.ClT(), typeof(string));
            sheet.Columns.Add(UiStrings.bAc(), typeof(string));        // item name
            sheet.Columns.Add(UiStrings.Clt(), typeof(decimal));       // system quantity
            sheet.Columns.Add(UiStrings.ClU(), typeof(decimal));       // counted quantity (editable)
            sheet.Columns.Add(UiStrings.Clu(), typeof(decimal));       // average cost
            sheet.Columns.Add(UiStrings.ClQ(), typeof(decimal));       // quantity difference
            sheet.Columns.Add(UiStrings.ClV(), typeof(decimal));       // difference value
            sheet.Columns.Add(UiStrings.bUC(), typeof(string));        // status
            sheet.Columns.Add(UiStrings.Clv(), typeof(bool));
            sheet.Columns.Add(UiStrings.ClW(), typeof(string));        // numeric serial additions
            sheet.Columns.Add(UiStrings.Clw(), typeof(string));        // scanned serial additions
            sheet.Columns.Add(UiStrings.ClX(), typeof(string));
            sheet.Columns.Add(UiStrings.ClL(), typeof(decimal));       // abnormal shortage quantity
            sheet.Columns.Add(UiStrings.Clk(), typeof(string));        // abnormal shortage reason
            foreach (DataRow p in products.Rows)
            {
                int unitId = Convert.ToInt32(p[UiStrings.UnitIdField()]);
                decimal qty = Convert.ToDecimal(p[UiStrings.Clx()]);

                // A unit with no cost entry gets zero, which also makes its difference value zero.
                decimal avgCost = avgByUnit.TryGetValue(unitId, out var c) ? c : decimal.Zero;

                DataRow r = sheet.NewRow();
                r[UiStrings.UnitIdField()] = unitId;
                r[UiStrings.My()] = Convert.ToString(p[UiStrings.My()]);
                r[UiStrings.MZ()] = Convert.ToString(p[UiStrings.MZ()]);
                r[UiStrings.ClT()] = Convert.ToString(p[UiStrings.ClT()]);
                r[UiStrings.bAc()] = Convert.ToString(p[UiStrings.bAc()]);
                r[UiStrings.Clt()] = qty;
                r[UiStrings.ClU()] = DBNull.Value;                 // empty by default: an untouched row is skipped at posting
                r[UiStrings.Clu()] = avgCost;
                r[UiStrings.ClQ()] = 0m;
                r[UiStrings.ClV()] = 0m;
                // Every row starts with the same status text that RecomputeDiffs writes back for
                // rows still left uncounted.
                r[UiStrings.bUC()] = UiStrings.ClY();
                // The boolean flag is copied from the query. When it is true,
                // TryValidateCountSheet requires serials matching the counted quantity and
                // PostCount applies serial changes.
                r[UiStrings.Clv()] = Convert.ToBoolean(p[UiStrings.Clv()]);
                r[UiStrings.ClW()] = UiStrings.EmptyValueText();
                r[UiStrings.Clw()] = UiStrings.EmptyValueText();
                // The last text column gets a fixed marker only on flagged rows; both serial
                // columns start with the empty-value text.
                r[UiStrings.ClX()] = Convert.ToBoolean(p[UiStrings.Clv()]) ? UiStrings.Cly() : UiStrings.EmptyValueText();
                r[UiStrings.ClL()] = 0m;
                r[UiStrings.Clk()] = string.Empty;
                sheet.Rows.Add(r);
            }
            return sheet;
        }

        /// <summary>Releases the open count session of a store; a supervisor override is audited.</summary>
        public bool ReleaseCountSession(int storeId, int userId, bool supervisorOverride = false,
            string storeName = null)
        {
            // Builds the store label once for both the audit note and the error text; a blank name
            // falls back to a generic label.
            string label = string.IsNullOrWhiteSpace(storeName) ? UiStrings.ClZ()
                : UiStrings.lf() + storeName.Trim() + UiStrings.EU();
            try
            {
                // CloseSession returns how many sessions it closed. The audit entry is written
                // only for a positive count with a supervisor override, and the method returns
                // false when nothing was open.
                int closed = StockCountFreezeService.CloseSession(_db, storeId,
                    UiStrings.Clz(), userId, null, supervisorOverride);
                if (closed > 0 && supervisorOverride)
                    new AuditTrailService(_db).Log(
                        UiStrings.bMf(),
                        UiStrings.CMA(),
                        Convert.ToString(storeId),
                        UiStrings.CMa() + label + UiStrings.CMB() + userId + UiStrings.EU(),
                        userId,
                        null,
                        null);
                return closed > 0;
            }
            catch (Exception ex)
            {
                // A failure is logged first and then rethrown as an InvalidOperationException
                // marked user-facing, with the original as inner exception. The log id is added on
                // its own line only when logging returned one.
                string logId = DaqiqErrorHandling.LogException(
                    ex,
                    DaqiqErrorCategory.Inventory,
                    UiStrings.CMb(),
                    null,
                    UiStrings.CMC(),
                    UiStrings.CMc() + label + UiStrings.CMD(),
                    null,
                    UiStrings.CMA(),
                    Convert.ToString(storeId),
                    DaqiqErrorSeverity.Error);
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    UiStrings.CMc() + label + UiStrings.CMd() + Environment.NewLine
                        + UiStrings.CME() + Environment.NewLine
                        + UiStrings.CMe()
                        + (string.IsNullOrWhiteSpace(logId) ? string.Empty : Environment.NewLine + UiStrings.oU() + logId),
                    ex));
            }
        }

        public StockCountSession GetOpenCountSession(int storeId)
        {
            return StockCountFreezeService.GetOpenSession(_db, storeId);
        }

        /// <summary>
        /// Recomputes the per-row difference and status. Returns
        /// (lineCount, surplusValue, shortageValue, untouchedCount).
        /// </summary>
        public (int lineCount, decimal surplusValue, decimal shortageValue, int untouchedCount) RecomputeDiffs(DataTable sheet)
        {
            // Writes the difference, value and status back into each row, and adds to the totals
            // only rows whose difference exceeds the unit's tolerance. The totals are summed
            // unrounded and rounded to 7 places only at the end.
            int lines = 0, untouched = 0;
            decimal surplus = 0m, shortage = 0m;
            var measureByUnit = LoadMeasureItems(sheet);
            foreach (DataRow row in sheet.Rows)
            {
                if (row[UiStrings.ClU()] == DBNull.Value)
                {
                    // Not touched yet — skipped at posting.
                    row[UiStrings.ClQ()] = 0m;
                    row[UiStrings.ClV()] = 0m;
                    if (sheet.Columns.Contains(UiStrings.bUC())) row[UiStrings.bUC()] = UiStrings.ClY();
                    // Uncounted rows are counted for the caller but add to neither total nor to
                    // lineCount.
                    untouched++;
                    continue;
                }
                decimal system = Convert.ToDecimal(row[UiStrings.Clt()]);
                decimal counted = Convert.ToDecimal(row[UiStrings.ClU()]);
                decimal avgCost = Convert.ToDecimal(row[UiStrings.Clu()]);
                measureByUnit.TryGetValue(Convert.ToInt32(row[UiStrings.UnitIdField()]), out MeasureItemInfo measureItem);
                bool isDecimalMeasure = measureItem != null && measureItem.Spec != null
                    && measureItem.BaseIsMeasureUnit;
                // Decimal-measure items use 0.00000005 and 7-place rounding; other items use
                // 0.00001 and 5 places, the same split as DifferenceMatchTolerance.
                decimal tolerance = isDecimalMeasure ? 0.00000005m : 0.00001m;
                // Example: system 10, counted 7.5, average cost 2.4 gives a difference of -2.5 and
                // a value of -6.0. The status becomes the shortage text, and 6.0 is added to the
                // shortage total.
                decimal productDiff = Math.Round(counted - system, isDecimalMeasure ? 7 : 5, MidpointRounding.AwayFromZero);
                decimal diff = Math.Round(productDiff * avgCost, 7, MidpointRounding.AwayFromZero);
                row[UiStrings.ClQ()] = productDiff;
                row[UiStrings.ClV()] = diff;
                // Status is written only when the column exists; a difference within ±tolerance
                // gets the matched status.
                if (sheet.Columns.Contains(UiStrings.bUC()))
                    row[UiStrings.bUC()] = productDiff > tolerance ? UiStrings.CMG()
                        : productDiff < -tolerance ? UiStrings.CMf()
                        : UiStrings.CMF();

                // Rows within tolerance keep their rounded difference but are not counted as
                // lines, and PostCount refuses when lineCount is 0. A real quantity difference at
                // zero average cost still counts as a line, and its zero value falls into the
                // shortage branch.
                if (Math.Abs(productDiff) > tolerance)
                {
                    lines++;
                    if (diff > 0) surplus += diff; else shortage += -diff;
                }
            }
            return (lines, Math.Round(surplus, 7, MidpointRounding.AwayFromZero), Math.Round(shortage, 7, MidpointRounding.AwayFromZero), untouched);
        }

        /// <summary>Validates every editable count cell before posting.</summary>
        public bool TryValidateCountSheet(DataTable sheet, out DataRow invalidRow, out string message)
        {
            // Stops at the first bad row and returns that row with the message, so the screen can
            // point at it. A null or empty sheet fails with a generic message.
            invalidRow = null;
            message = string.Empty;
            if (sheet == null || sheet.Rows.Count == 0)
            {
                message = UiStrings.CMg();
                return false;
            }
            var measureByUnit = LoadMeasureItems(sheet);
            foreach (DataRow row in sheet.Rows)
            {
                object value = row[UiStrings.ClU()];
                if (value == DBNull.Value)
                {
                    // Uncounted rows pass unless they carry an abnormal shortage. A system
                    // quantity and tolerance of 0 make any positive abnormal amount fail at the
                    // missing-count check.
                    string missingReason = AbnormalCountProblem(row, null, decimal.Zero, decimal.Zero);
                    if (missingReason == null) continue;
                    invalidRow = row;
                    message = missingReason;
                    return false;
                }
                // The cell is parsed from its string form with the current culture; a value that
                // does not parse stops validation with a message naming the item.
                if (!decimal.TryParse(Convert.ToString(value), out decimal countedQty))
                {
                    invalidRow = row;
                    message = string.Format(UiStrings.CMH(), row[UiStrings.bAc()]);
                    return false;
                }
                if (countedQty < decimal.Zero)
                {
                    invalidRow = row;
                    message = string.Format(UiStrings.CMh(), row[UiStrings.bAc()]);
                    return false;
                }
                measureByUnit.TryGetValue(Convert.ToInt32(row[UiStrings.UnitIdField()]), out MeasureItemInfo measureItem);
                if (measureItem != null)
                {
                    // For measure items, the counted quantity is multiplied by the unit factor (1
                    // when the unit is not found) and passed to PiecesFromBase. A configuration
                    // problem rejects the row. When the base is a measure unit, so does a result
                    // more than 0.000001 from a whole number: 2.5 fails, 3.0000005 passes.
                    string measureProblem = MeasureCalculator.ConfigurationError(measureItem);
                    MeasureUnit unit = measureItem.FindUnit(Convert.ToInt32(row[UiStrings.UnitIdField()]));
                    decimal countedPieces = measureItem.PiecesFromBase(
                        countedQty * (unit == null ? 1m : unit.Factor));
                    if (measureProblem != null
                        || (measureItem.BaseIsMeasureUnit
                        && Math.Abs(countedPieces - decimal.Round(countedPieces))
                            > 0.000001m))
                    {
                        invalidRow = row;
                        message = measureProblem ?? UiStrings.CMI();
                        return false;
                    }
                }
                // Serial rules apply only to rows whose flag is true and whose count differs from
                // the system quantity by more than 0.00001; a matching count needs no serials
                // listed.
                bool touched = sheet.Columns.Contains(UiStrings.Clv()) && Convert.ToBoolean(row[UiStrings.Clv()]);
                decimal systemQty = Convert.ToDecimal(row[UiStrings.Clt()]);
                // The abnormal check uses the per-unit tolerance from DifferenceMatchTolerance and
                // runs before the serial checks.
                string abnormalProblem = AbnormalCountProblem(
                    row,
                    countedQty,
                    systemQty,
                    DifferenceMatchTolerance(Convert.ToInt32(row[UiStrings.UnitIdField()])));
                if (abnormalProblem != null)
                {
                    invalidRow = row;
                    message = abnormalProblem;
                    return false;
                }
                if (touched && Math.Abs(countedQty - systemQty) > 0.00001m)
                {
                    // A fractional count on such a row is refused before any serials are counted,
                    // because the counted quantity is compared with a whole number of serials.
                    if (countedQty != decimal.Truncate(countedQty))
                    {
                        invalidRow = row;
                        message = string.Format(UiStrings.CMi(), row[UiStrings.bAc()]);
                        return false;
                    }
                    // Example: counted 3 with two numeric ids and one scanned serial passes; two
                    // ids alone fail, and the message shows 3 and 2.
                    int recordedSerials = NumericSerialAdditionIds(row, UiStrings.ClW()).Count
                        + ScanSerialAdditionList(row, UiStrings.Clw()).Count;
                    if (recordedSerials != decimal.ToInt32(countedQty))
                    {
                        invalidRow = row;
                        message = string.Format(UiStrings.CMJ(), row[UiStrings.bAc()], countedQty, recordedSerials);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Posts a count in one transaction: stores the header and item lines, costs surpluses as
        /// new layers and shortages by consumption, applies serial and batch changes, then posts
        /// the surplus and shortage stock adjustments and links them to the count.
        /// </summary>
        public PostResult PostCount(int storeId, DateTime countDate, DataTable sheet, string notes, int userId)
        {
            // Every early failure returns a PostResult with Success false and only Message set;
            // nothing is written before the transaction starts.
            var result = new PostResult();
            try
            {
                EnsureSchema();
                if (storeId <= 0)
                {
                    result.Message = UiStrings.Ckt();
                    return result;
                }
                // Validation runs before RecomputeDiffs, so the stored differences used below are
                // always derived from the validated counted values.
                if (!TryValidateCountSheet(sheet, out DataRow invalidRow, out string validationMessage))
                {
                    result.Message = validationMessage;
                    return result;
                }
                var stats = RecomputeDiffs(sheet);
                // A sheet where every counted row matches within tolerance, or where nothing was
                // counted, posts nothing.
                if (stats.lineCount == 0)
                {
                    result.Message = UiStrings.CMj();
                    return result;
                }

                // The Regs instance both supplies the DatabaseAccess for the transaction and posts
                // the adjustment heads later, so both use the same connection.
                var regsPoster = new Regs();
                var regDb = regsPoster.xClsDb;
                int abnormalItems = 0;
                decimal abnormalCostPosted = decimal.Zero;
                // The abnormal note is built from the differences just recomputed. It is appended
                // to the user's notes with a separator, or used alone when the notes are blank,
                // and it also feeds the audit text.
                string abnormalSummary = BuildAbnormalLossNote(sheet, out abnormalItems);
                string headerNotes = string.IsNullOrEmpty(abnormalSummary)
                    ? notes
                    : (string.IsNullOrWhiteSpace(notes) ? abnormalSummary : notes.Trim() + UiStrings.LB() + abnormalSummary);

                regDb.InConnection(() =>
                {
                    // A scalar query must return exactly 1 before anything is posted. Otherwise
                    // the method returns with that message, and the paired query in the finally
                    // block never runs.
                    object isPoster = regDb.ExecuteScalar(UiStrings.LXI(), null);
                    if (isPoster == null || isPoster == DBNull.Value
                        || Convert.ToInt32(isPoster) != 1)
                    {
                        result.Message = UiStrings.LXi();
                        return;
                    }
                    try
                    {
                        // The date lock and the open fiscal year are checked before the
                        // transaction opens; the resolved year id goes on the header and on both
                        // adjustment heads.
                        DaqiqPostingLockService.EnsureDateNotLocked(countDate.Date, null);
                        var fy = new FiscalYear();
                        int fyId = fy.EnsureOpenYearForDate(countDate.Date);

                        regDb.InTransaction((conn, tx) =>
                        {
                            // A missing connection or transaction aborts before any write.
                            if (conn == null || tx == null)
                                throw new InvalidOperationException(
                                    UiStrings.LXO() + Environment.NewLine
                                    + UiStrings.LXo() + Environment.NewLine
                                    + UiStrings.CVW());
                            bool itemCosting = ItemCostingEngine.IsEnabled();
                            decimal differenceCost = 0m;
                            decimal shortageCost = 0m;
                            var abnormalSurplusLines = new List<Regs.StoreAdjustmentCostLine>();
                            var abnormalShortageLines = new List<Regs.StoreAdjustmentCostLine>();

                            // Runs first inside the transaction. If a store balance has moved
                            // since the sheet was built, it throws before the header is inserted,
                            // and the whole transaction rolls back.
                            EnsureSystemQuantitiesUnchanged(regDb, storeId, sheet);

                            // The header is written first because every later line, batch,
                            // movement and link refers to the count id read back by the next
                            // scalar query on the same connection.
                            string countCode = GenerateCountCode(regDb, countDate);
                            regDb.RunSql(
                                UiStrings.LXP(),
                                new[]
                                {
                                    new MySqlParameter(UiStrings.aDw(), MySqlDbType.VarChar) { Value = countCode },
                                    new MySqlParameter(UiStrings.BAX(), MySqlDbType.Int32) { Value = storeId },
                                    new MySqlParameter(UiStrings.aWK(), MySqlDbType.Date) { Value = countDate.Date },
                                    new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = fyId },
                                    new MySqlParameter(UiStrings.LXp(), MySqlDbType.Decimal) { Value = stats.surplusValue },
                                    new MySqlParameter(UiStrings.LXQ(), MySqlDbType.Decimal) { Value = stats.shortageValue },
                                    new MySqlParameter(UiStrings.BZf(), MySqlDbType.VarChar) { Value = headerNotes ?? (object)DBNull.Value },
                                    new MySqlParameter(UiStrings.bLT(), MySqlDbType.Int32) { Value = userId }
                                });
                            long countId = Convert.ToInt64(regDb.ExecuteScalar(UiStrings.BCw(), null));

                            foreach (DataRow row in sheet.Rows)
                            {
                                decimal diff = Convert.ToDecimal(row[UiStrings.ClQ()]);
                                // Rows whose absolute difference is below the unit's tolerance are
                                // skipped here. This includes uncounted rows, whose difference was
                                // reset to 0.
                                if (Math.Abs(diff) < DifferenceMatchTolerance(Convert.ToInt32(row[UiStrings.UnitIdField()]))) continue;
                                int unitId = Convert.ToInt32(row[UiStrings.UnitIdField()]);
                                decimal found = Convert.ToDecimal(row[UiStrings.Clt()]);
                                decimal counted = Convert.ToDecimal(row[UiStrings.ClU()]);
                                decimal avgCost = Convert.ToDecimal(row[UiStrings.Clu()]);
                                decimal diffValue = Convert.ToDecimal(row[UiStrings.ClV()]);
                                long? costLayerId = null;
                                // The costing, serial and batch calls take an int reference, so
                                // the count id is clamped: 3,000,000,000 becomes 2,147,483,647.
                                int inventoryRef = (int)Math.Min(countId, int.MaxValue);
                                if (itemCosting)
                                {
                                    // With item costing, a surplus opens a new cost layer at the
                                    // sheet's average cost; its id is kept for the serial call,
                                    // and its value is added to differenceCost.
                                    if (diff > 0)
                                    {
                                        costLayerId = ItemCostingEngine.AddLayerForInflow(
                                            tx,
                                            unitId,
                                            storeId,
                                            diff,
                                            avgCost,
                                            0m,
                                            countDate.Date,
                                            UiStrings.Bcz(),
                                            inventoryRef,
                                            null,
                                            null);
                                        differenceCost += diffValue;
                                        abnormalSurplusLines.Add(new Regs.StoreAdjustmentCostLine
                                        {
                                            ItemUnitID = unitId,
                                            TotalCost = diffValue
                                        });
                                    }
                                    else
                                    {
                                        // A shortage consumes existing layers. The consumed unit
                                        // cost and total replace the sheet's average cost and
                                        // value for this row, so the line record, serial call,
                                        // batch and movement log all use the consumed cost rather
                                        // than the sheet estimate.
                                        var consume = ItemCostingEngine.ConsumeForOutflow(
                                            tx,
                                            unitId,
                                            storeId,
                                            Math.Abs(diff),
                                            countDate.Date,
                                            UiStrings.Bcz(),
                                            inventoryRef,
                                            null,
                                            Convert.ToString(row[UiStrings.bAc()]),
                                            false);
                                        avgCost = Math.Round(consume.UnitCost, 7, MidpointRounding.AwayFromZero);
                                        diffValue = -consume.TotalCost;
                                        shortageCost += consume.TotalCost;
                                        var abnormalLine = new Regs.StoreAdjustmentCostLine
                                        {
                                            ItemUnitID = unitId,
                                            TotalCost = consume.TotalCost
                                        };
                                        // AddCostLine splits out the abnormal part of the shortage
                                        // line's cost before the line is queued for the shortage
                                        // adjustment.
                                        AddCostLine(abnormalLine, row, Math.Abs(diff));
                                        abnormalShortageLines.Add(abnormalLine);
                                    }
                                }
                                else if (diff > 0)
                                {
                                    // Without item costing, the sheet's own value is used:
                                    // positive for a surplus, and negated to a positive cost for a
                                    // shortage in the branch below.
                                    abnormalSurplusLines.Add(new Regs.StoreAdjustmentCostLine
                                    {
                                        ItemUnitID = unitId,
                                        TotalCost = diffValue
                                    });
                                }
                                else
                                {
                                    var abnormalLine = new Regs.StoreAdjustmentCostLine
                                    {
                                        ItemUnitID = unitId,
                                        TotalCost = -diffValue
                                    };
                                    AddCostLine(abnormalLine, row, Math.Abs(diff));
                                    abnormalShortageLines.Add(abnormalLine);
                                }

                                // Serial changes are applied only to flagged rows. The call passes
                                // the counted quantity as a whole number (validation already
                                // required that), the current cost, and the layer id when one was
                                // created.
                                if (row.Table.Columns.Contains(UiStrings.Clv()) && Convert.ToBoolean(row[UiStrings.Clv()]))
                                {
                                    DaqiqSerialService.ApplyStockCount(tx,
                                        inventoryRef, unitId, storeId,
                                        decimal.ToInt32(counted),
                                        NumericSerialAdditionIds(row, UiStrings.ClW()),
                                        ScanSerialAdditionList(row, UiStrings.Clw()),
                                        avgCost, costLayerId, countDate.Date, userId,
                                        AppSettings2.Default.CurrentCostCenterID > 0
                                            ? AppSettings2.Default.CurrentCostCenterID
                                            : (int?)null);
                                }

                                // The batch ledger uses the count id as batch number and the
                                // clamped id as head id; ReverseCountBatches looks entries up by
                                // the same pair.
                                long cBatchNo = countId;
                                int batchRegHeadId = (int)Math.Min(countId, int.MaxValue);
                                if (diff > 0)
                                    InventoryBatchLedgerService.ReceiveSurplus(
                                        tx, unitId, storeId, diff, avgCost, countDate.Date,
                                        cBatchNo, batchRegHeadId, UiStrings.Hev() + countCode, UiStrings.LXq());
                                else if (diff < 0)
                                    InventoryBatchLedgerService.ConsumeForOutflow(
                                        tx, unitId, storeId, Math.Abs(diff), countDate.Date,
                                        cBatchNo, batchRegHeadId, UiStrings.Hev() + countCode, UiStrings.LXR());

                                // Each posted row is stored with its system and counted
                                // quantities, the cost used, and the signed difference and value.
                                regDb.RunSql(UiStrings.LXr(),
                                    new[]
                                    {
                                        new MySqlParameter(UiStrings.KWd(), MySqlDbType.Int64) { Value = countId },
                                        new MySqlParameter(UiStrings.cIA(), MySqlDbType.Int32) { Value = unitId },
                                        new MySqlParameter(UiStrings.LXS(), MySqlDbType.Decimal) { Value = found },
                                        new MySqlParameter(UiStrings.LXs(), MySqlDbType.Decimal) { Value = counted },
                                        new MySqlParameter(UiStrings.bZt(), MySqlDbType.Decimal) { Value = avgCost },
                                        new MySqlParameter(UiStrings.LUu(), MySqlDbType.Decimal) { Value = diff },
                                        new MySqlParameter(UiStrings.LXT(), MySqlDbType.Decimal) { Value = diffValue }
                                    });

                                // The movement log gets direction 1 and type 90 for a surplus, and
                                // direction 0 and type 91 for a shortage; CancelCount writes the
                                // opposite pair when reversing.
                                LogStockCountMovement(regDb, unitId, storeId, Math.Abs(diff), avgCost,
                                    diff > 0 ? 1 : 0, diff > 0 ? 90 : 91, countId,
                                    UiStrings.LXt() + countCode + UiStrings.Er()
                                    + (diff > 0 ? UiStrings.CMG() : UiStrings.CMf()) + UiStrings.EU(),
                                    userId, countDate.Date);
                            }

                            // With item costing, the totals come from the layers actually created
                            // and consumed, and the header totals are overwritten with them;
                            // otherwise the sheet totals already on the header are used.
                            decimal postedSurplus = itemCosting ? differenceCost : stats.surplusValue;
                            decimal postedShortage = itemCosting ? shortageCost : stats.shortageValue;
                            // Only shortage lines carry an abnormal cost, so this sum is the
                            // abnormal share of the posted shortage.
                            abnormalCostPosted = Math.Round(abnormalShortageLines.Sum(
                                line => line.AbnormalCost), 7, MidpointRounding.AwayFromZero);
                            if (itemCosting)
                            {
                                regDb.RunSql(
                                    UiStrings.LXU(),
                                    new[]
                                    {
                                        new MySqlParameter(UiStrings.aZy(), MySqlDbType.Decimal) { Value = postedSurplus },
                                        new MySqlParameter(UiStrings.Biu(), MySqlDbType.Decimal) { Value = postedShortage },
                                        new MySqlParameter(UiStrings.adn(), MySqlDbType.Int64) { Value = countId }
                                    });
                            }

                            int surplusMovementRef = 0;
                            int shortageMovementRef = 0;
                            // An adjustment head is posted only when its total exceeds 0.0005, so
                            // a count with only surpluses produces no shortage head. A
                            // non-positive reference from the poster throws and rolls everything
                            // back.
                            if (postedSurplus > 0.0005m)
                            {
                                long surplusMoveCode = ClsMain.Instance.GetRefCode();
                                surplusMovementRef = regsPoster.PostStoreTransferAdjustment(
                                    surplusMoveCode,
                                    InventoryMovements.MovementKind.AdjustPlus,
                                    abnormalSurplusLines,
                                    UiStrings.Hev() + countCode + UiStrings.LXu(),
                                    fyId, null, null, countDate.Date, tx);
                                if (surplusMovementRef <= 0)
                                    throw new InvalidOperationException(
                                        UiStrings.LXV() + countCode + UiStrings.LXv() + Environment.NewLine
                                        + UiStrings.LXW() + Environment.NewLine
                                        + UiStrings.LXw());
                                LinkStockCountDoc(conn, tx, surplusMovementRef, countId, countCode, UiStrings.CMG());
                            }
                            if (postedShortage > 0.0005m)
                            {
                                long shortageMoveCode = ClsMain.Instance.GetRefCode();
                                shortageMovementRef = regsPoster.PostStoreTransferAdjustment(
                                    shortageMoveCode,
                                    InventoryMovements.MovementKind.AdjustMinus,
                                    abnormalShortageLines,
                                    UiStrings.Hev() + countCode + UiStrings.LXX(),
                                    fyId, null, null, countDate.Date, tx);
                                if (shortageMovementRef <= 0)
                                    throw new InvalidOperationException(
                                        UiStrings.LXx() + countCode + UiStrings.LXv() + Environment.NewLine
                                        + UiStrings.LXW() + Environment.NewLine
                                        + UiStrings.LXw());
                                LinkStockCountDoc(conn, tx, shortageMovementRef, countId, countCode, UiStrings.CMf());
                            }

                            // Writes both adjustment references for the count, with NULL for a
                            // side that was not posted.
                            regDb.RunSql(
                                UiStrings.LXY(),
                                new[]
                                {
                                    new MySqlParameter(UiStrings.aZy(), MySqlDbType.Int32) { Value = surplusMovementRef > 0 ? (object)surplusMovementRef : DBNull.Value },
                                    new MySqlParameter(UiStrings.Biu(), MySqlDbType.Int32) { Value = shortageMovementRef > 0 ? (object)shortageMovementRef : DBNull.Value },
                                    new MySqlParameter(UiStrings.adn(), MySqlDbType.Int64) { Value = countId }
                                });

                            // Success is set last inside the transaction, so any throw above
                            // leaves it false.
                            result.Success = true;
                            result.CountID = countId;
                            result.CountCode = countCode;
                        });

                        // These steps run only after the transaction succeeded: closing the freeze
                        // session with the count id, building the message and writing the audit
                        // entry.
                        if (result.Success)
                        {
                            StockCountFreezeService.CloseSession(
                                regDb, storeId, UiStrings.iRG(),
                                userId, result.CountID, false);

                            // Values appear in the message only when the user may view costs, and
                            // the abnormal cost follows the same rule. The message and the audit
                            // show the sheet statistics, not the layer-based posted totals.
                            DaqiqReportCostGuard.ReadScreenPermission(
                                UiStrings.afW(),
                                UiStrings.CMC(),
                                out bool canViewCosts,
                                out bool canAudit);
                            result.Message = UiStrings.LXJ() + Environment.NewLine
                                + string.Format(UiStrings.LXj(), result.CountCode, stats.lineCount)
                                + (canViewCosts ? Environment.NewLine
                                    + string.Format(UiStrings.LXK(), stats.surplusValue, stats.shortageValue) : string.Empty)
                                + (abnormalItems > 0 ? Environment.NewLine
                                    + string.Format(UiStrings.LXk(), abnormalItems)
                                    + (canViewCosts ? string.Format(UiStrings.LXL(), abnormalCostPosted) : string.Empty)
                                    + UiStrings.LXl() : string.Empty);

                            new AuditTrailService(regDb).Log(
                                UiStrings.blI(),
                                UiStrings.CMX(),
                                Convert.ToString(result.CountID),
                                string.Format(UiStrings.LXM(), result.CountCode, storeId, stats.lineCount,
                                    stats.surplusValue, stats.shortageValue)
                                + (abnormalItems > 0
                                    ? string.Format(UiStrings.LXm(), abnormalSummary, abnormalCostPosted)
                                    : string.Empty),
                                userId,
                                fyId,
                                null);
                        }
                    }
                    finally
                    {
                        // Runs whenever the opening check passed, even after an exception; a
                        // failure here is logged at info level and leaves the result unchanged.
                        try { regDb.ExecuteScalar(UiStrings.LXN(), null); }
                        catch (Exception ex) { DaqiqErrorHandling.LogNonCritical(ex, UiStrings.LXn(), DaqiqErrorCategory.Database, null, UiStrings.CMC(), DaqiqErrorSeverity.Info); }
                    }
                });
                return result;
            }
            catch (OperationCanceledException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (InvalidOperationException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Message = DaqiqErrorHandling.LogFaultForResult(
                    ex,
                    DaqiqErrorCategory.Accounting,
                    UiStrings.CMK(),
                    UiStrings.CMC(),
                    UiStrings.CMk(),
                    DaqiqErrorSeverity.Error);
                return result;
            }
        }

        /// <summary>
        /// Values are explicit, 1 to 5; PostDifferenceCharge rejects anything else through
        /// Enum.IsDefined, for example a cast 0.
        /// </summary>
        public enum DifferenceChargeTarget
        {
            ShortageToExpense = 1,
            ShortageToResponsible = 2,
            AbnormalShortageToExpense = 3,
            AbnormalShortageToResponsible = 4,
            SurplusToIncome = 5
        }

        private static bool IsSurplus(DifferenceChargeTarget target)
        {
            return target == DifferenceChargeTarget.SurplusToIncome;
        }

        private static bool NeedsResponsible(DifferenceChargeTarget target)
        {
            return target == DifferenceChargeTarget.ShortageToResponsible
                || target == DifferenceChargeTarget.AbnormalShortageToResponsible;
        }

        /// <summary>
        /// Chooses one of three setting keys: the surplus key, one key shared by both abnormal
        /// targets, and another shared by the two ordinary shortage targets.
        /// </summary>
        private static string SuspenseSetting(DifferenceChargeTarget target)
        {
            if (IsSurplus(target)) return UiStrings.bKG();
            return target == DifferenceChargeTarget.AbnormalShortageToExpense
                || target == DifferenceChargeTarget.AbnormalShortageToResponsible
                ? UiStrings.bKf()
                : UiStrings.bKF();
        }

        private const string SuspenseBalanceSql = @"
SELECT IFNULL(SUM(IFNULL(b.RegM, 0) - IFNULL(b.RegD, 0)), 0)
FROM regs_b b
INNER JOIN regs_h h ON h.RegHeadID = b.RegHeadID
WHERE b.RegAccID = @Acc
  AND h.CreatedDate < @Before
  AND IFNULL(h.RegHeadStatus, '') <> @Temporary;";

        /// <summary>
        /// Balance of the suspense account of the given target as of a date; surplus balances
        /// are returned with the sign reversed.
        /// </summary>
        public decimal GetDifferenceSuspenseBalance(
            DifferenceChargeTarget target,
            DateTime asOfDate)
        {
            // An unresolved account (0 or below) gives zero without any query. This read runs
            // outside a transaction, so PostDifferenceCharge reads the balance again inside its
            // own.
            var settings = new PostingAccountSettingsService();
            int suspense = settings.ResolveAccount(SuspenseSetting(target), 0, null);
            if (suspense <= 0) return decimal.Zero;
            var poster = new Regs();
            object result = poster.xClsDb.ExecuteScalar(UiStrings.CML(),
                BalanceParameters(suspense, asOfDate));
            decimal balance = result == null || result == DBNull.Value
                ? decimal.Zero : Convert.ToDecimal(result);
            // Negation makes an available surplus balance positive, matching how
            // PostDifferenceCharge computes available.
            return IsSurplus(target) ? -balance : balance;
        }

        /// <summary>
        /// The cut-off is midnight after the given day, so entries at any time on that day are
        /// included: 10:30 on a day becomes 00:00 of the next day.
        /// </summary>
        private static MySqlParameter[] BalanceParameters(int accountId, DateTime asOfDate)
        {
            return new[]
            {
                new MySqlParameter(UiStrings.BAJ(), MySqlDbType.Int32) { Value = accountId },
                new MySqlParameter(UiStrings.CMv(), MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                new MySqlParameter(UiStrings.CMW(), MySqlDbType.VarChar) { Value = UiStrings.nz() }
            };
        }

        /// <summary>
        /// Posts a final difference entry (type 6). Surplus: dr suspense, cr income.
        /// Shortage: dr expense/responsible, cr suspense. The amount may not exceed the
        /// suspense balance at the charge date.
        /// </summary>
        public PostResult PostDifferenceCharge(
            DateTime chargeDate,
            DifferenceChargeTarget target,
            decimal amount,
            int responsibleAccountId,
            string notes,
            int userId)
        {
            // An undefined target, a non-positive amount after rounding, a missing destination, or
            // a destination equal to the suspense account each return a message before any
            // connection opens.
            var result = new PostResult();
            try
            {
                if (!Enum.IsDefined(typeof(DifferenceChargeTarget), target))
                {
                    result.Message = UiStrings.CMl();
                    return result;
                }
                // Rounded to 7 places: 0.00000004 becomes 0 and is refused, and 12.345678951
                // becomes 12.3456790.
                amount = Math.Round(amount, 7, MidpointRounding.AwayFromZero);
                if (amount <= 0m)
                {
                    result.Message = UiStrings.CMM();
                    return result;
                }
                bool isSurplus = IsSurplus(target);
                bool usesResponsible = NeedsResponsible(target);
                string suspenseKey = SuspenseSetting(target);
                string destinationKey = isSurplus ? UiStrings.CMN() : UiStrings.CMm();
                var settings = new PostingAccountSettingsService();
                int suspenseAccount = settings.ResolveRequiredAccount(
                    suspenseKey, isSurplus ? UiStrings.CMO() : UiStrings.CMn(),
                    0, null, false);
                // Responsible targets use the caller's account id as destination, so 0 or a
                // negative id fails the next check; other targets resolve the destination from
                // settings.
                int destinationAccount = usesResponsible
                    ? responsibleAccountId
                    : settings.ResolveRequiredAccount(
                        destinationKey,
                        isSurplus ? UiStrings.CMP() : UiStrings.CMo(),
                        0, null, false);
                if (destinationAccount <= 0)
                {
                    result.Message = UiStrings.CMp();
                    return result;
                }
                if (destinationAccount == suspenseAccount)
                {
                    result.Message = UiStrings.CMQ();
                    return result;
                }
                // The cost center comes from the suspense setting for responsible targets and from
                // the destination setting otherwise; a non-positive id is treated as none.
                var centerId = settings.ResolveCostCenter(
                    usesResponsible ? suspenseKey : destinationKey, null);
                if (centerId.HasValue && centerId.Value <= 0) centerId = null;
                string targetName = target == DifferenceChargeTarget.ShortageToExpense ? UiStrings.CMq()
                    : target == DifferenceChargeTarget.ShortageToResponsible ? UiStrings.CMR()
                    : target == DifferenceChargeTarget.AbnormalShortageToExpense ? UiStrings.CMr()
                    : target == DifferenceChargeTarget.AbnormalShortageToResponsible ? UiStrings.CMS()
                    : UiStrings.CMs();
                string entryNotes = UiStrings.CMT() + targetName
                    + (string.IsNullOrWhiteSpace(notes) ? string.Empty : UiStrings.PayTypeSeparator() + notes.Trim());

                var poster = new Regs();
                var regDb = poster.xClsDb;
                regDb.InConnection(() =>
                {
                    // A scalar query must return exactly 1 before anything is posted; otherwise
                    // the method returns, and the paired query in the finally block never runs.
                    object isPoster = regDb.ExecuteScalar(UiStrings.LXy(), null);
                    if (isPoster == null || isPoster == DBNull.Value
                        || Convert.ToInt32(isPoster) != 1)
                    {
                        result.Message = UiStrings.LXZ();
                        return;
                    }
                    try
                    {
                        DaqiqPostingLockService.EnsureDateNotLocked(chargeDate.Date, null);
                        int fyId = new FiscalYear().EnsureOpenYearForDate(chargeDate.Date);
                        regDb.InTransaction((conn, tx) =>
                        {
                            if (conn == null || tx == null)
                                throw new InvalidOperationException(
                                    UiStrings.Lxa() + Environment.NewLine
                                    + UiStrings.LxB());
                            // The balance is read with a command on the transaction's own
                            // connection, so the check sees the state inside this transaction.
                            decimal suspenseBefore;
                            using (var balanceCmd = new MySqlCommand(
                                UiStrings.CML(), conn, tx))
                            {
                                balanceCmd.Parameters.AddRange(
                                    BalanceParameters(suspenseAccount, chargeDate));
                                object currentBalance = balanceCmd.ExecuteScalar();
                                suspenseBefore = currentBalance == null
                                    || currentBalance == DBNull.Value
                                    ? decimal.Zero : Convert.ToDecimal(currentBalance);
                            }
                            decimal available = isSurplus ? -suspenseBefore : suspenseBefore;
                            // Allows 0.0005 of rounding slack: with 100 available, 100.0005 is
                            // accepted and 100.0006 refused. The message shows the available
                            // balance floored at zero.
                            if (amount > available + 0.0005m)
                            {
                                throw new InvalidOperationException(
                                    UiStrings.Lxb() + amount.ToString(UiStrings.baM()) + UiStrings.LxC()
                                    + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(chargeDate) + UiStrings.Er()
                                    + Math.Max(decimal.Zero, available).ToString(UiStrings.baM()) + UiStrings.eP()
                                    + Environment.NewLine
                                    + UiStrings.Lxc());
                            }

                            var lines = new List<Regs.RegPostingLine>
                            {
                                new Regs.RegPostingLine
                                {
                                    AccID = isSurplus ? suspenseAccount : destinationAccount,
                                    Debit = amount, Credit = 0m,
                                    RegType = UiStrings.Ex(),
                                    Notes = entryNotes,
                                    NoPaper = UiStrings.LxD(),
                                    LineNo = 1,
                                    CostCenterID = centerId
                                },
                                new Regs.RegPostingLine
                                {
                                    AccID = isSurplus ? destinationAccount : suspenseAccount,
                                    Debit = 0m, Credit = amount,
                                    RegType = UiStrings.Ex(),
                                    Notes = entryNotes,
                                    NoPaper = UiStrings.LxD(),
                                    LineNo = 2,
                                    CostCenterID = centerId
                                }
                            };
                            int headId = poster.PostFromLines(
                                ClsMain.Instance.GetRefCode(),
                                DifferenceChargeRegHeadType,
                                entryNotes,
                                UiStrings.Oa(),
                                userId, fyId, centerId, chargeDate.Date, lines,
                                false, tx);
                            // A non-positive head id throws and rolls back. The audit is written
                            // through the same connection and transaction, so it commits only
                            // together with the entry.
                            if (headId <= 0)
                                throw new InvalidOperationException(UiStrings.Lxd());
                            new AuditTrailService(conn, tx).Log(
                                UiStrings.bMK(),
                                UiStrings.aEa(),
                                Convert.ToString(headId),
                                entryNotes + UiStrings.CCk()
                                + amount.ToString(UiStrings.baM()) + UiStrings.LxE()
                                + available.ToString(UiStrings.baM()),
                                userId,
                                fyId,
                                centerId);

                            result.Success = true;
                            // For a charge, CountID and CountCode hold the journal head's id and
                            // code, not a count's.
                            result.CountID = headId;
                            result.CountCode = poster.RegHeadCode;
                        });
                        if (result.Success)
                        {
                            result.Message = UiStrings.CMt() + Environment.NewLine
                                + UiStrings.bEE() + result.CountCode
                                + UiStrings.CMU() + amount.ToString(UiStrings.baM());
                        }
                    }
                    finally
                    {
                        // Runs whenever the opening check passed; a failure is only logged at info
                        // level.
                        try { regDb.ExecuteScalar(UiStrings.LXz(), null); }
                        catch (Exception ex) { DaqiqErrorHandling.LogNonCritical(ex, UiStrings.LxA(), DaqiqErrorCategory.Database, null, UiStrings.CMC(), DaqiqErrorSeverity.Info); }
                    }
                });
                return result;
            }
            catch (OperationCanceledException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message; return result;
            }
            catch (InvalidOperationException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message; return result;
            }
            catch (Exception ex)
            {
                result.Message = DaqiqErrorHandling.LogFaultForResult(
                    ex, DaqiqErrorCategory.Accounting, UiStrings.CMu(),
                    UiStrings.CMC(), UiStrings.CMV(), DaqiqErrorSeverity.Error);
                return result;
            }
        }

        public DataTable GetCountsHistory()
        {
            EnsureSchema();
            var dt = new DataTable();
            _db.GetData(UiStrings.CMw(), null, dt);
            return dt;
        }

        /// <summary>
        /// Cancels a posted count in one transaction: reverses serials, cost layers, batches and
        /// stock movements, and posts reversing entries for the linked adjustment heads.
        /// </summary>
        public PostResult CancelCount(long countId, int userId, string reason)
        {
            var result = new PostResult();
            try
            {
                EnsureSchema();
                var reg = new Regs();
                var regDb = reg.xClsDb;
                // All reversal work runs inside one transaction, so any throw rolls back the
                // serial, cost, batch, movement and entry changes together.
                regDb.InConnection(() => regDb.InTransaction((conn, tx) =>
                {
                    if (conn == null || tx == null)
                        throw new InvalidOperationException(
                            UiStrings.Lxe() + Environment.NewLine + UiStrings.LxF());
                    var header = new DataTable();
                    regDb.GetData(UiStrings.Lxf(),
                        new[] { new MySqlParameter(UiStrings.adn(), MySqlDbType.Int64) { Value = countId } }, header);
                    if (header.Rows.Count == 0)
                        throw new InvalidOperationException(UiStrings.LxG());
                    DataRow head = header.Rows[0];
                    using (var cmd = new MySqlCommand(UiStrings.Lxg(), conn, tx))
                    {
                        cmd.Parameters.Add(new MySqlParameter(UiStrings.adn(), MySqlDbType.Int64) { Value = countId });
                        // This command must affect at least one row; otherwise it throws before
                        // any reversal runs.
                        if (cmd.ExecuteNonQuery() == 0)
                            throw new InvalidOperationException(UiStrings.LxH());
                    }
                    string countCode = Convert.ToString(head[UiStrings.fFX()]);
                    int storeId = Convert.ToInt32(head[UiStrings.hW()]);
                    // Any non-null value from this query blocks the cancel and is shown in the
                    // message.
                    object blocker = regDb.ExecuteScalar(UiStrings.Lxh(), new[]
                    {
                        new MySqlParameter(UiStrings.ElA(), MySqlDbType.Int32) { Value = storeId },
                        new MySqlParameter(UiStrings.adn(), MySqlDbType.Int64) { Value = countId }
                    });
                    if (blocker != null && blocker != DBNull.Value)
                        throw new InvalidOperationException(UiStrings.LxI() + Convert.ToString(blocker) + UiStrings.Lxi());
                    // A missing count date falls back to today for the existing-entry lock check.
                    // The reversal itself is dated today and uses today's fiscal year.
                    DateTime countDate = head[UiStrings.fFY()] != DBNull.Value
                        ? Convert.ToDateTime(head[UiStrings.fFY()]) : DateTime.Today;
                    DaqiqPostingLockService.EnsureExistingEntryNotLocked(countDate.Date, tx);
                    DaqiqPostingLockService.EnsureDateNotLocked(DateTime.Today, tx);
                    int fyId = new FiscalYear().EnsureOpenYearForDate(DateTime.Today);
                    int countRef = (int)Math.Min(countId, int.MaxValue);
                    // Reversal order: serials, then cost layers for the count's document
                    // reference, then batches, then the per-item movement log and entry reversals
                    // below.
                    DaqiqSerialService.ReverseStockCount(tx, countRef, userId,
                        AppSettings2.Default.CurrentCostCenterID > 0
                            ? AppSettings2.Default.CurrentCostCenterID
                            : (int?)null);
                    ItemCostingEngine.ReverseDocEffects(tx, UiStrings.Bcz(), countRef, null, null);
                    ReverseCountBatches(tx, countId);

                    var items = new DataTable();
                    regDb.GetData(UiStrings.LxJ(),
                        new[] { new MySqlParameter(UiStrings.adn(), MySqlDbType.Int64) { Value = countId } }, items);
                    bool itemCosting = ItemCostingEngine.IsEnabled(tx);
                    foreach (DataRow item in items.Rows)
                    {
                        int unitId = Convert.ToInt32(item[UiStrings.UnitIdField()]);
                        decimal diff = Convert.ToDecimal(item[UiStrings.Lxj()]);
                        // Items within the tolerance were skipped when posting, so they get no
                        // reversing movement.
                        if (Math.Abs(diff) < DifferenceMatchTolerance(unitId)) continue;
                        // Writes the movement with the opposite direction and type from PostCount,
                        // at the stored unit cost and dated today.
                        LogStockCountMovement(regDb, unitId, storeId, Math.Abs(diff),
                            Convert.ToDecimal(item[UiStrings.ckc()]),
                            diff > 0 ? 0 : 1, diff > 0 ? 91 : 90, countId,
                            UiStrings.CMx() + countCode + UiStrings.LxK(), userId, DateTime.Today);
                        // Without item costing, after a surplus is reversed a scalar query for the
                        // unit and store is checked; a result below -0.00001 aborts the cancel.
                        if (diff > 0 && !itemCosting)
                        {
                            using (var balanceCmd = new MySqlCommand(UiStrings.Lxk(), conn, tx))
                            {
                                balanceCmd.Parameters.AddWithValue(UiStrings.LxL(), unitId);
                                balanceCmd.Parameters.AddWithValue(UiStrings.ElA(), storeId);
                                if (Convert.ToDecimal(balanceCmd.ExecuteScalar()) < -0.00001m)
                                    throw new InvalidOperationException(UiStrings.Lxl());
                            }
                        }
                    }

                    // Walks the two adjustment-head columns of the header; a NULL column or a head
                    // with no lines is skipped.
                    foreach (string column in new[] { UiStrings.LxM(), UiStrings.Lxm() })
                    {
                        if (head[column] == DBNull.Value) continue;
                        int movementHeadId = Convert.ToInt32(head[column]);
                        var entryLines = new DataTable();
                        regDb.GetData(UiStrings.LxN(),
                            new[] { new MySqlParameter(UiStrings.adn(), MySqlDbType.Int32) { Value = movementHeadId } }, entryLines);
                        if (entryLines.Rows.Count == 0) continue;

                        // The same Regs object is reused for each head, so its header fields and
                        // detail table are reset before each reversing entry is built.
                        reg.RegHeadID = 0;
                        reg.RegHeadCode = string.Empty;
                        reg.RegHeadRef = 0L;
                        reg.RegHeadType = 6;
                        reg.CreatedDate = DateTime.Today;
                        reg.FiscalYearID = fyId;
                        reg.UserID = userId;
                        reg.RegHeadStatus = UiStrings.OA();
                        reg.RegHeadNotes = string.Format(UiStrings.Lxn(), countCode, movementHeadId,
                            (reason ?? UiStrings.EmptyValueText()).Trim());
                        reg.InitializeDetailsTable();
                        int lineNo = 1;
                        foreach (DataRow line in entryLines.Rows)
                        {
                            decimal debit = line[UiStrings.WX()] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(line[UiStrings.WX()]);
                            decimal credit = line[UiStrings.Ww()] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(line[UiStrings.Ww()]);
                            // Lines with both sides below 0.000001 are dropped. The rest keep
                            // their account and cost center, get prefixed notes, and are numbered
                            // from 1.
                            if (Math.Abs(debit) < 0.000001m && Math.Abs(credit) < 0.000001m) continue;
                            // Reversing line: debit and credit swapped.
                            DataRow detail = reg.Dt_Details.NewRow();
                            detail[UiStrings.BFe()] = line[UiStrings.BFe()];
                            detail[UiStrings.WX()] = credit;
                            detail[UiStrings.Ww()] = debit;
                            detail[UiStrings.Wx()] = UiStrings.bIF() + Convert.ToString(line[UiStrings.Wx()]);
                            detail[UiStrings.bFt()] = UiStrings.Ex();
                            detail[UiStrings.bFU()] = lineNo++;
                            detail[UiStrings.bFu()] = countCode;
                            detail[UiStrings.adK()] = line[UiStrings.adK()];
                            reg.Dt_Details.Rows.Add(detail);
                        }
                        reg.SaveManualRegInTransaction(false, conn, tx);
                    }

                    // This final command runs only after every reversal step succeeded.
                    regDb.RunSql(UiStrings.LxO(),
                        new[] { new MySqlParameter(UiStrings.adn(), MySqlDbType.Int64) { Value = countId } });
                    result.Success = true;
                    result.CountID = countId;
                    result.CountCode = countCode;
                }));
                if (result.Success)
                {
                    // The audit entry is written through _db after the transaction has completed,
                    // outside it.
                    new AuditTrailService(_db).Log(
                        UiStrings.bMd(),
                        UiStrings.CMX(),
                        Convert.ToString(countId),
                        UiStrings.CMx() + result.CountCode + UiStrings.bIi() + reason,
                        userId,
                        null,
                        null);
                    result.Message = UiStrings.CMY();
                }
                return result;
            }
            catch (OperationCanceledException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (InvalidOperationException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Message = DaqiqErrorHandling.LogFaultForResult(
                    ex, DaqiqErrorCategory.Accounting, UiStrings.CMy(),
                    UiStrings.CMC(), UiStrings.CMZ(), DaqiqErrorSeverity.Error);
                return result;
            }
        }

        /// <summary>
        /// Success is false by default; callers read Message whether the call succeeded or failed.
        /// </summary>
        public sealed class PostResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public long CountID { get; set; }
            public string CountCode { get; set; }
        }

        /// <summary>
        /// Produces the count code from the date-based prefix and the next ordinal for that prefix.
        /// </summary>
        private static string GenerateCountCode(DatabaseAccess regDb, DateTime countDate)
        {
            // The prefix is formatted from the count date, and the next ordinal comes from a
            // scalar query on that prefix and is formatted with a fixed pattern; a NULL result
            // starts at 1. It runs on the same DatabaseAccess as PostCount's transaction.
            string prefix = string.Format(UiStrings.CmK(), countDate);
            object count = regDb.ExecuteScalar(
                UiStrings.Cmk(),
                new[] { new MySqlParameter(UiStrings.bqK(), MySqlDbType.VarChar) { Value = prefix } });
            int next = count == null || count == DBNull.Value ? 1 : Convert.ToInt32(count);
            return prefix + next.ToString(UiStrings.CLZ());
        }

        /// <summary>
        /// Links the posted movement head to the count; throws when no row was linked.
        /// </summary>
        private static void LinkStockCountDoc(MySqlConnection conn, MySqlTransaction tx,
            int movementRef, long countId, string countCode, string sideLabel)
        {
            // A non-positive reference is ignored; PostCount calls this only after checking that
            // the reference is positive.
            if (movementRef <= 0)
                return;
            int linked;
            using (var cmd = new MySqlCommand(UiStrings.CMz(), conn, tx))
            {
                cmd.Parameters.Add(new MySqlParameter(UiStrings.bXu(), MySqlDbType.VarChar) { Value = UiStrings.OM() });
                cmd.Parameters.Add(new MySqlParameter(UiStrings.CmA(), MySqlDbType.Int64) { Value = countId });
                cmd.Parameters.Add(new MySqlParameter(UiStrings.Cma(), MySqlDbType.Int32) { Value = movementRef });
                linked = cmd.ExecuteNonQuery();
            }
            // If no row was linked, it throws, which rolls back the whole count posting.
            if (linked == 0)
                throw new InvalidOperationException(
                    UiStrings.CmB() + sideLabel + UiStrings.Cmb() + countCode + UiStrings.CmC() + Environment.NewLine
                    + UiStrings.Cmc() + Environment.NewLine
                    + UiStrings.CmD());
        }

        private static void LogStockCountMovement(DatabaseAccess db, int itemUnitId, int storeId,
            decimal quantity, decimal unitCost, int direction, int movementType, long countId,
            string notes, int userId, DateTime? movementDate = null)
        {
            // A null date falls back to the current time, and the cost-center parameter is NULL
            // when no current cost center is set.
            db.RunSql(UiStrings.Cmd(), new[]
            {
                new MySqlParameter(UiStrings.ByB(), MySqlDbType.Int32) { Value = itemUnitId },
                new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId },
                new MySqlParameter(UiStrings.CLW(), MySqlDbType.Decimal) { Value = quantity },
                new MySqlParameter(UiStrings.bZt(), MySqlDbType.Decimal) { Value = unitCost },
                new MySqlParameter(UiStrings.CLw(), MySqlDbType.Int32) { Value = direction },
                new MySqlParameter(UiStrings.CLX(), MySqlDbType.Int32) { Value = movementType },
                new MySqlParameter(UiStrings.BCp(), MySqlDbType.Int64) { Value = 90 },
                new MySqlParameter(UiStrings.BCQ(), MySqlDbType.Int64) { Value = countId },
                new MySqlParameter(UiStrings.CLx(), MySqlDbType.DateTime) { Value = movementDate ?? DateTime.Now },
                new MySqlParameter(UiStrings.BZf(), MySqlDbType.VarChar) { Value = notes },
                new MySqlParameter(UiStrings.aDT(), MySqlDbType.Int32) { Value = userId },
                new MySqlParameter(UiStrings.BCz(), MySqlDbType.Int32)
                {
                    Value = AppSettings2.Default.CurrentCostCenterID > 0
                        ? (object)AppSettings2.Default.CurrentCostCenterID
                        : DBNull.Value
                }
            });
        }

        /// <summary>
        /// Refuses to post when the store's current balances no longer match the system
        /// quantities captured on the sheet.
        /// </summary>
        private void EnsureSystemQuantitiesUnchanged(DatabaseAccess db, int storeId, DataTable sheet)
        {
            // Units missing from the current balances count as zero, so an item whose balance row
            // disappeared is compared against 0.
            if (sheet == null || sheet.Rows.Count == 0)
                return;
            var currentByUnit = new Dictionary<int, decimal>();
            var balances = new DataTable();
            db.GetData(InventoryBalanceSql.GroupedByUnitForStore(true),
                new[] { new MySqlParameter(UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId } }, balances);
            foreach (DataRow row in balances.Rows)
            {
                currentByUnit[Convert.ToInt32(row[UiStrings.UnitIdField()])] = row[UiStrings.CmE()] == DBNull.Value
                    ? decimal.Zero : Convert.ToDecimal(row[UiStrings.CmE()]);
            }

            var changes = new List<string>();
            foreach (DataRow row in sheet.Rows)
            {
                // Deleted rows and rows without a unit id are ignored; any difference above
                // 0.00001 is recorded.
                if (row.RowState == DataRowState.Deleted || row[UiStrings.UnitIdField()] == DBNull.Value)
                    continue;
                int unitId = Convert.ToInt32(row[UiStrings.UnitIdField()]);
                decimal sheetQty = row[UiStrings.Clt()] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(row[UiStrings.Clt()]);
                decimal currentQty = currentByUnit.TryGetValue(unitId, out var q) ? q : decimal.Zero;
                if (Math.Abs(currentQty - sheetQty) <= 0.00001m)
                    continue;
                // Only the first ten changed items are listed; the rest are counted.
                changes.Add(changes.Count < 10
                    ? UiStrings.BcJ() + Convert.ToString(row[UiStrings.bAc()]) + UiStrings.Cme()
                        + sheetQty.ToString(UiStrings.XS()) + UiStrings.CmF() + currentQty.ToString(UiStrings.XS())
                    : string.Empty);
            }
            if (changes.Count == 0)
                return;

            var message = new StringBuilder();
            // Three states: null when the session lookup failed with a MySqlException or
            // InvalidOperationException, true when no open session exists, and false when one is
            // still open. Each state selects a different explanation in the message.
            bool? sessionClosed = null;
            try
            {
                StockCountSession session = StockCountFreezeService.GetOpenSession(db, storeId);
                sessionClosed = session == null;
            }
            catch (MySqlException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            void AppendChanges()
            {
                // The header line reports the full number of changes, while only the non-empty
                // entries, at most ten, are printed.
                message.AppendLine(UiStrings.Cmg() + changes.Count + UiStrings.El());
                foreach (string change in changes)
                {
                    if (!string.IsNullOrEmpty(change))
                        message.AppendLine(change);
                }
            }

            if (!sessionClosed.HasValue)
            {
                message.AppendLine(UiStrings.Cmf());
                message.AppendLine(UiStrings.CmG());
                AppendChanges();
                message.AppendLine(UiStrings.CmH());
            }
            else if (sessionClosed.Value)
            {
                message.AppendLine(UiStrings.Cmh());
                AppendChanges();
                message.AppendLine(UiStrings.CmI());
            }
            else
            {
                message.AppendLine(UiStrings.Cmi());
                AppendChanges();
                message.AppendLine(UiStrings.CmJ());
                message.AppendLine(UiStrings.Cmj());
            }
            // Reached whenever any change was found; the throw aborts PostCount's transaction.
            throw new InvalidOperationException(message.ToString());
        }

        /// <summary>
        /// Reverses the batch-ledger entries of a count and refuses when a batch would go negative.
        /// </summary>
        private static void ReverseCountBatches(MySqlTransaction tx, long countId)
        {
            using (var cmd = new MySqlCommand(UiStrings.CmL(), tx.Connection, tx))
            {
                // A parameterless scalar query returning 0 ends the method without touching any
                // batch.
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0)
                    return;
            }
            int regHeadId = (int)Math.Min(countId, int.MaxValue);
            var batchIds = new List<long>();
            // Collects the batch ids recorded for this count's reference pair before reversing, so
            // each batch can be checked afterwards.
            using (var cmd = new MySqlCommand(UiStrings.Cml(), tx.Connection, tx))
            {
                cmd.Parameters.Add(new MySqlParameter(UiStrings.CmM(), MySqlDbType.Int64) { Value = countId });
                cmd.Parameters.Add(new MySqlParameter(UiStrings.Cmm(), MySqlDbType.Int32) { Value = regHeadId });
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                            batchIds.Add(Convert.ToInt64(reader.GetValue(0)));
                    }
                }
            }
            if (batchIds.Count == 0)
                return;
            InventoryBatchLedgerService.ReverseByRef(tx, countId, regHeadId);
            // After ReverseByRef, any batch whose remaining value is below -0.00001 throws and
            // rolls back the cancel.
            foreach (long batchId in batchIds)
            {
                using (var cmd = new MySqlCommand(UiStrings.CmN(), tx.Connection, tx))
                {
                    cmd.Parameters.Add(new MySqlParameter(UiStrings.Cmn(), MySqlDbType.Int64) { Value = batchId });
                    decimal remaining = Convert.ToDecimal(cmd.ExecuteScalar() ?? decimal.Zero);
                    if (remaining < -0.00001m)
                        throw new InvalidOperationException(
                            UiStrings.CmO() + batchId + UiStrings.Cmo() + remaining.ToString(UiStrings.XS()) + UiStrings.CmP());
                }
            }
        }
    }
}
