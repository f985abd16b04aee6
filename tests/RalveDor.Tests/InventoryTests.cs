/*
 * xUnit tests that drive the inventory services against a real MariaDB database through TestDb,
 * plus a few pure rule and report checks that need no database. Database tests call TestDb.Apply
 * first, then give their rows fresh random ids or a short random tag so runs sharing one database
 * do not see each other's data. Writes that the services expect inside a transaction go through
 * InTransaction, and results are read back with the services' own queries or with TestDb.Scalar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.Items;
using RalveDor.Classes;
using RalveDor.Models;
using Xunit;

namespace RalveDor.Tests
{
    /// <summary>Inventory and items: the services under the area's screens, on MariaDB.</summary>
    public class InventoryTests
    {
        /// <summary>
        /// Shared by every test in the class; FreshId locks on it because Random is not safe for
        /// concurrent use.
        /// </summary>
        private static readonly Random Rng = new Random();

        /// <summary>An id no other run uses, so records of this run stay apart in a shared database.</summary>
        private static int FreshId() { lock (Rng) return Rng.Next(100000000, int.MaxValue); }

        /// <summary>
        /// Runs work on a new connection and commits only if work returns normally. If work throws,
        /// Commit is skipped, disposing the transaction rolls it back, and the exception reaches
        /// the caller, so Assert.Throws sees it and the database keeps its earlier state.
        /// </summary>
        private static void InTransaction(Action<MySqlTransaction> work)
        {
            using (var conn = new MySqlConnection(TestDb.ConnectionString))
            {
                conn.Open();
                using (MySqlTransaction tx = conn.BeginTransaction())
                {
                    work(tx);
                    tx.Commit();
                }
            }
        }

        // ---- Units of measure: measurements typed as arithmetic (AppClasses/Items/Measure) ----

        [Fact]
        public void Measure_ArithmeticWithArabicDigitsAndSigns_IsEvaluated()
        {
            // Arabic-Indic digits and the × sign are accepted: 2×3 + 1/3 gives 6 + 0.3333, and the
            // expected 6.3333 pins the result to four decimals.
            Assert.True(MeasureExpression.TryEvaluate("٢×٣ + 1/3", out decimal value, out string error), error);
            Assert.Equal(6.3333m, value);
            // A difference between two numbers counts as an expression, while a lone leading minus
            // is read as a sign and not as arithmetic.
            Assert.True(MeasureExpression.LooksLikeExpression("5-2"));
            Assert.False(MeasureExpression.LooksLikeExpression("-5"));
        }

        [Fact]
        public void Measure_NegativeOrDividedByZero_IsRefusedWithAMessage()
        {
            // A negative result such as 2-5 = -3 is refused like a division by zero or blank
            // input, each case with a non-empty error text.
            Assert.False(MeasureExpression.TryEvaluate("2-5", out _, out string negative));
            Assert.False(string.IsNullOrEmpty(negative));
            Assert.False(MeasureExpression.TryEvaluate("4/0", out _, out string byZero));
            Assert.False(string.IsNullOrEmpty(byZero));
            Assert.False(MeasureExpression.TryEvaluate("   ", out _, out string empty));
            Assert.False(string.IsNullOrEmpty(empty));
        }

        // ---- Serial numbers (FrmItemSerialsWpfHost -> MelroliaSerialService) ----

        [Fact]
        public void Serials_OpeningSerialsAreListedInTheirStore_ARepeatedSerialIsRefused()
        {
            // The three ids are random, so unit, store and item start with no serials in this run.
            TestDb.Apply();
            int unit = FreshId(), store = FreshId(), item = FreshId();
            // Three entries are sent and 2 are stored: the padded " SN-0001 " is trimmed and the
            // empty string is dropped.
            InTransaction(tx => Assert.Equal(2, MelroliaSerialService.ReceiveOpeningSerials(
                tx, item, unit, store, new[] { " SN-0001 ", "SN-0002", "" }, 12.5m, null, DateTime.Today, 1, null)));

            // The listing shows trimmed serials in receipt order, each carrying the 12.5 unit cost
            // given at receipt.
            List<AvailableSerial> listed = MelroliaSerialService.GetAvailable(unit, store);
            Assert.Equal(new[] { "SN-0001", "SN-0002" }, listed.Select(s => s.SerialNo).ToArray());
            Assert.All(listed, s => Assert.Equal(12.5m, s.UnitCost));
            Assert.Equal(2, MelroliaSerialService.CountAvailable(unit, store));
            // Counts are per store: store + 1 is a different random store with nothing in it.
            Assert.Equal(0, MelroliaSerialService.CountAvailable(unit, store + 1));
            Assert.Equal(new[] { "SN-0002" }, MelroliaSerialService.GetAvailable(unit, store, "SN-0002").Select(s => s.SerialNo).ToArray());
            // Unit 0 yields an empty list rather than every unit's serials.
            Assert.Empty(MelroliaSerialService.GetAvailable(0, store)); // no unit typed on the screen

            // A serial already in stock for the unit, or typed twice in one list, is refused.
            var again = Assert.Throws<InvalidOperationException>(() => InTransaction(tx =>
                MelroliaSerialService.ReceiveOpeningSerials(tx, item, unit, store, new[] { "SN-0001" }, 1m, null, DateTime.Today, 1, null)));
            // The refusal names the serial that is already in stock.
            Assert.Contains("SN-0001", again.Message);
            // "ab-1" and "AB-1" are treated as the same serial, so case alone does not make a
            // serial distinct; the message shows it as AB-1.
            var twice = Assert.Throws<InvalidOperationException>(() => MelroliaSerialService.NormalizeSerials(new[] { "ab-1", "AB-1" }));
            Assert.Contains("AB-1", twice.Message);
            // Still 2, because the throwing transaction above was rolled back by InTransaction.
            Assert.Equal(2, MelroliaSerialService.CountAvailable(unit, store));
        }

        // ---- Stock transfer (FrmStoreTransfer: serials move with the transfer; convert lines) ----

        [Fact]
        public void Transfer_SerialsMoveToTheDestinationStoreAndBack_WrongStoresAreRefused()
        {
            TestDb.Apply();
            int unit = FreshId(), from = FreshId(), to = FreshId(), transferId = FreshId();
            // Three serials land in the source store at cost 4 each, for item id 1.
            InTransaction(tx => MelroliaSerialService.ReceiveOpeningSerials(
                tx, 1, unit, from, new[] { "TR-1", "TR-2", "TR-3" }, 4m, null, DateTime.Today, 1, null));
            // The first two listed are TR-1 and TR-2; their ids are reused below to probe the
            // refusals and the reversal.
            List<long> moving = MelroliaSerialService.GetAvailable(unit, from).Take(2).Select(s => s.SerialID).ToList();

            InTransaction(tx => MelroliaSerialService.TransferSerials(tx, transferId, unit, from, to, moving, DateTime.Today, 1, null));
            // 3 received minus 2 moved leaves 1 in the source store.
            Assert.Equal(1, MelroliaSerialService.CountAvailable(unit, from));
            Assert.Equal(new[] { "TR-1", "TR-2" }, MelroliaSerialService.GetAvailable(unit, to).Select(s => s.SerialNo).ToArray());
            // One log row per moved serial, keyed by the transfer id with m_type 5 and the
            // destination store, gives 2 rows.
            Assert.Equal(2L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM inventory_transactions_serials WHERE m_key = @k AND m_type = 5 AND Store_cs_id_to = @to",
                new MySqlParameter("@k", transferId), new MySqlParameter("@to", to))));

            // The same store on both sides, or a serial that is no longer in the source store.
            var same = Assert.Throws<InvalidOperationException>(() => InTransaction(tx =>
                MelroliaSerialService.TransferSerials(tx, transferId, unit, to, to, moving, DateTime.Today, 1, null)));
            // Source and destination both equal to; the refusal must carry a message.
            Assert.False(string.IsNullOrWhiteSpace(same.Message));
            var gone = Assert.Throws<InvalidOperationException>(() => InTransaction(tx =>
                MelroliaSerialService.TransferSerials(tx, transferId, unit, from, to, moving, DateTime.Today, 1, null)));
            // TR-1 and TR-2 now sit in the destination, so sending them again from the source is
            // refused and the message names TR-1.
            Assert.Contains("TR-1", gone.Message);
            // The failed attempts rolled back, so the destination still holds its 2.
            Assert.Equal(2, MelroliaSerialService.CountAvailable(unit, to));

            // Cancelling the transfer brings its serials back to the source store.
            InTransaction(tx => MelroliaSerialService.ReverseTransfer(tx, transferId, 1, null));
            // Reversal by transfer id alone returns both serials: the source is back to 3 and the
            // destination to 0.
            Assert.Equal(3, MelroliaSerialService.CountAvailable(unit, from));
            Assert.Equal(0, MelroliaSerialService.CountAvailable(unit, to));
        }

        /// <summary>
        /// A pure rules test with no database call.
        /// </summary>
        [Fact]
        public void Transfer_ConvertLines_ResultQuantityAndItsChecks()
        {
            // Convert result = Qty × FromUnitFactory / ToUnitFactory: 3 × 12 / 4 = 9.
            var line = new StoreTransferEntryLine { ItemUnitID = 10, ToItemUnitID = 11, Qty = 3m, FromUnitFactory = 12m, ToUnitFactory = 4m };
            StoreTransferEntryRules.RecalculateResultQty(line, StoreTransferEntryRules.KindConvert);
            Assert.Equal(9m, line.ResultQty);
            Assert.True(StoreTransferEntryRules.ValidateLines(StoreTransferEntryRules.KindConvert, new[] { line }, out _, out _));

            // A plain transfer has no result quantity.
            StoreTransferEntryRules.RecalculateResultQty(line, StoreTransferEntryRules.KindTransfer);
            // The transfer kind clears ResultQty to null even though the line already held 9.
            Assert.Null(line.ResultQty);

            // No target unit on a convert line.
            var noTarget = new StoreTransferEntryLine { ItemUnitID = 10, Qty = 1m };
            // Target unit equal to the source unit.
            var sameUnit = new StoreTransferEntryLine { ItemUnitID = 10, ToItemUnitID = 10, Qty = 1m };
            // A zero source factor, so no positive result can be derived.
            var zeroFactor = new StoreTransferEntryLine { ItemUnitID = 10, ToItemUnitID = 11, Qty = 1m, FromUnitFactory = 0m, ToUnitFactory = 4m };
            // Recalculated first so the zero factor shows up in the line's result before
            // validation.
            StoreTransferEntryRules.RecalculateResultQty(zeroFactor, StoreTransferEntryRules.KindConvert);
            foreach (var bad in new[] { noTarget, sameUnit, zeroFactor })
            {
                // ValidateLines returns false, hands back the offending line itself through the
                // out parameter and gives a non-empty message.
                Assert.False(StoreTransferEntryRules.ValidateLines(StoreTransferEntryRules.KindConvert, new[] { bad }, out string message, out var invalid));
                Assert.Same(bad, invalid);
                Assert.False(string.IsNullOrWhiteSpace(message));
            }
        }

        // ---- Stock transfer review (FrmStoreTransferReview -> TransferReportHelpers -> StoreTransfer) ----

        [Fact]
        public void TransferReview_ListsTheSourceStoreTransfersNewestFirstWithTheirTypeAndStatus()
        {
            TestDb.Apply();
            // The first 8 hex characters of a new Guid make the store names and transfer numbers
            // unique to this run.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The value Execute returns is taken as the new store's id.
            int source = (int)TestDb.Execute("INSERT INTO stores (StoreName) VALUES (@n)", new MySqlParameter("@n", "src " + tag));
            int dest = (int)TestDb.Execute("INSERT INTO stores (StoreName) VALUES (@n)", new MySqlParameter("@n", "dst " + tag));
            DateTime today = DateTime.Today;
            // Three headers: yesterday type 0 draft status 0 from source, today at 18:30 type 4
            // status 1 from source, and today from dest, which the source filter must exclude.
            foreach (var (no, date, type, status, from) in new[]
            {
                (tag + "-1", today.AddDays(-1), 0, 0, source),
                (tag + "-2", today.AddHours(18.5), 4, 1, source),
                (tag + "-3", today, 0, 1, dest)
            })
                TestDb.Execute("INSERT INTO StoreTransfer (TransferNo, TransferDate, TransferType, SourceStoreID, DestStoreID, TotalQty, TotalCost, Status) VALUES (@no, @d, @t, @s, @to, 3, 30, @st)",
                    new MySqlParameter("@no", no), new MySqlParameter("@d", date), new MySqlParameter("@t", type),
                    new MySqlParameter("@s", from), new MySqlParameter("@to", from == source ? dest : source), new MySqlParameter("@st", status));

            var transfers = new StoreTransfer();
            transfers.LoadTransfers(new StoreTransfer.TransferFilter { SourceStoreID = source, DateTo = today });
            DataRow[] rows = transfers.Dt_Headers.Rows.Cast<DataRow>().ToArray();
            // Newest first: -2 (today 18:30) before -1 (yesterday). -2 is kept although it is
            // later than midnight on DateTo, so DateTo covers the whole day.
            Assert.Equal(new[] { tag + "-2", tag + "-1" }, rows.Select(r => (string)r["TransferNo"]).ToArray());
            // The type and status labels are resolved per row from the numeric codes, in the same
            // row order.
            Assert.Equal(new[] { "تحويل وحدات", "نقل بين المخازن" }, rows.Select(r => (string)r["TransferTypeName"]).ToArray());
            Assert.Equal(new[] { "مرحل", "مسودة" }, rows.Select(r => (string)r["StatusName"]).ToArray());
            // Store names come joined from the stores table for both sides.
            Assert.All(rows, r => Assert.Equal("src " + tag, r["SourceStoreName"]));
            Assert.All(rows, r => Assert.Equal("dst " + tag, r["DestStoreName"]));

            // Status 0 with no date bound leaves only the yesterday draft.
            transfers.LoadTransfers(new StoreTransfer.TransferFilter { SourceStoreID = source, Status = 0 });
            Assert.Single(transfers.Dt_Headers.Rows);

            var one = new StoreTransfer();
            // rows[0] is -2, so the single-record load must return its type 4, destination store
            // and total cost of 30.
            one.LoadTransferByID(Convert.ToInt32(rows[0]["TransferID"]));
            Assert.Equal(tag + "-2", one.TransferNo);
            Assert.Equal(4, one.TransferTypeID);
            Assert.Equal(dest, one.DestStoreID);
            Assert.Equal(30m, one.TotalCost);
        }

        // ---- Price catalog: bulk price update (FrmBulkPriceUpdate -> BulkPriceUpdateService) ----

        [Fact]
        public void BulkPrice_PageListsTheCategoryItems_EmptyOrUnpermittedRequestsAreRefused()
        {
            TestDb.Apply();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            int category = FreshId();
            // Inserted b before a, so the ordering asserted below comes from the query, not from
            // insert order.
            foreach (var (name, sale) in new[] { ("b-" + tag, 250m), ("a-" + tag, 1000m) })
            {
                long itemId = TestDb.Execute("INSERT INTO items (Code, Name, CategoryID, Is_Active) VALUES (@c, @n, @cat, 1)",
                    new MySqlParameter("@c", name), new MySqlParameter("@n", name), new MySqlParameter("@cat", category));
                // Each item gets one unit, with purchase price at half the sale price.
                TestDb.Execute("INSERT INTO item_units (ItemID, Pur_Price, Sale_Price1) VALUES (@i, @p, @s)",
                    new MySqlParameter("@i", itemId), new MySqlParameter("@p", sale / 2), new MySqlParameter("@s", sale));
            }
            var service = new BulkPriceUpdateService();
            // Page 0 of size 50, filtered by category; total reports the full match count, 2 here.
            DataTable page = service.LoadPage(new BulkPriceScope { CategoryId = category }, 0, 50, out int total);
            Assert.Equal(2, total);
            // Rows are ordered by name, so a-tag comes first with its 1000 price.
            Assert.Equal(new[] { "a-" + tag, "b-" + tag }, page.Rows.Cast<DataRow>().Select(r => (string)r["Name"]).ToArray());
            Assert.Equal(new[] { 1000m, 250m }, page.Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["Sale_Price1"])).ToArray());

            // No price chosen, or no right to change prices: refused before anything is written.
            BulkPriceResult none = service.Execute(new BulkPriceRequest { ChangeValue = 10m, Scope = new BulkPriceScope { CategoryId = category } });
            Assert.False(none.Success);
            Assert.False(string.IsNullOrWhiteSpace(none.Message));
            var request = new BulkPriceRequest { ChangeValue = 10m, Scope = new BulkPriceScope { CategoryId = category } };
            request.Fields.Add(BulkPriceField.SalePrice1);
            // A field is now chosen and the request is still refused; per the test's name this is
            // the permission refusal, and its message must differ from the first one.
            BulkPriceResult refused = service.Execute(request);
            Assert.False(refused.Success);
            Assert.NotEqual(none.Message, refused.Message);
            // The highest sale price in the category is still 1000, so neither refusal wrote
            // anything.
            Assert.Equal(1000m, Convert.ToDecimal(TestDb.Scalar("SELECT MAX(iu.Sale_Price1) FROM items i JOIN item_units iu ON iu.ItemID = i.ItemID WHERE i.CategoryID = @c", new MySqlParameter("@c", category))));
        }

        // ---- Expiry batches: a deleted document's batch movements are reversed (InventoryBatchLedgerService) ----

        [Fact]
        public void Batches_ReversingAReceiptOrASale_RestoresTheBatchBalances()
        {
            TestDb.Apply();
            // Random unit, store and document ids keep these batches and movements apart from
            // other runs.
            int unit = FreshId(), store = FreshId(), receipt = FreshId(), sale = FreshId();
            // Batch A got 10 from the receipt; batch B is at 6 after the sale took 4 from it.
            long batchA = TestDb.Execute("INSERT INTO batches (itemunit_idfk, store_idfk, batch_no, qty_received, qty_on_hand, unit_cost) VALUES (@u, @s, 'A', 10, 10, 2)",
                new MySqlParameter("@u", unit), new MySqlParameter("@s", store));
            long batchB = TestDb.Execute("INSERT INTO batches (itemunit_idfk, store_idfk, batch_no, qty_received, qty_on_hand, unit_cost) VALUES (@u, @s, 'B', 10, 6, 2)",
                new MySqlParameter("@u", unit), new MySqlParameter("@s", store));
            // Direction 1 with ref_type 1 is the receipt's inflow of 10 into batch A.
            long inMove = TestDb.Execute("INSERT INTO inventory_batch_movements (batch_id, itemunit_idfk, store_idfk, direction, qty, unit_cost, ref_type, ref_id) VALUES (@b, @u, @s, 1, 10, 2, 1, @r)",
                new MySqlParameter("@b", batchA), new MySqlParameter("@u", unit), new MySqlParameter("@s", store), new MySqlParameter("@r", receipt));
            // Direction 0 with ref_type 2 is the sale's outflow of 4 from batch B.
            long outMove = TestDb.Execute("INSERT INTO inventory_batch_movements (batch_id, itemunit_idfk, store_idfk, direction, qty, unit_cost, ref_type, ref_id) VALUES (@b, @u, @s, 0, 4, 2, 2, @r)",
                new MySqlParameter("@b", batchB), new MySqlParameter("@u", unit), new MySqlParameter("@s", store), new MySqlParameter("@r", sale));
            // Remaining quantities for both movements, 10 and 6, to be restored by the reversal.
            TestDb.Execute("INSERT INTO inventory_batch_costs (batch_movement_id, qty_remaining) VALUES (@in, 10), (@out, 6)",
                new MySqlParameter("@in", inMove), new MySqlParameter("@out", outMove));

            // Reversal is looked up by reference type and id; the receipt and the sale are
            // reversed in separate transactions.
            InTransaction(tx => InventoryBatchLedgerService.ReverseByRef(tx, 1, receipt));
            InTransaction(tx => InventoryBatchLedgerService.ReverseByRef(tx, 2, sale));

            Func<long, decimal> onHand = b => Convert.ToDecimal(TestDb.Scalar("SELECT qty_on_hand FROM batches WHERE batch_id = @b", new MySqlParameter("@b", b)));
            Func<long, decimal> remaining = m => Convert.ToDecimal(TestDb.Scalar("SELECT qty_remaining FROM inventory_batch_costs WHERE batch_movement_id = @m", new MySqlParameter("@m", m)));
            // Reversing the receipt takes its 10 out of batch A: 10 - 10 = 0, and its cost row
            // drops to 0 too.
            Assert.Equal(0m, onHand(batchA));
            Assert.Equal(0m, remaining(inMove));
            // Reversing the sale puts its 4 back into batch B: 6 + 4 = 10, and its cost row rises
            // from 6 to 10.
            Assert.Equal(10m, onHand(batchB));
            Assert.Equal(10m, remaining(outMove));
        }

        // ---- Item cost: FIFO outflow cost over the unit's stock rows (DaqiqTraditionalCostService) ----

        [Fact]
        public void Cost_AReceiptWithNoCostCountsAtZeroInTheOutflowCost()
        {
            TestDb.Apply();
            int unit = FreshId(), store = FreshId();
            // Forces the FIFO policy in the settings row with Id 1, whether or not that row
            // exists.
            TestDb.Execute("INSERT INTO daqiq_system_settings (Id, CostingPolicyCode) VALUES (1, 'FIFO') ON DUPLICATE KEY UPDATE CostingPolicyCode = 'FIFO'");
            // Two receipts of 5 each: two days ago with a null cost, yesterday at cost 10.
            foreach (var (days, cost) in new[] { (-2, (decimal?)null), (-1, (decimal?)10m) })
                TestDb.Execute("INSERT INTO store_transactions (itemunit_id, store_id, transaction_type, qty, cost, transaction_date) VALUES (@u, @s, 1, 5, @c, @d)",
                    new MySqlParameter("@u", unit), new MySqlParameter("@s", store), new MySqlParameter("@c", (object)cost ?? DBNull.Value),
                    new MySqlParameter("@d", DateTime.Today.AddDays(days)));

            // Starts at -1 so a lambda that never ran cannot pass the assertion by accident.
            decimal outflow = -1m;
            InTransaction(tx => outflow = DaqiqTraditionalCostService.ResolveOutflowUnitCost(tx, unit, store, 10m, null));
            // FIFO over 10 units takes both receipts: (5 × 0 + 5 × 10) / 10 = 5, so the null cost
            // counts as zero.
            Assert.Equal(5m, outflow);
        }

        // ---- Cost layer audit report (CostLayerReconciliation.BuildReport) ----

        [Fact]
        public void CostLayerAudit_ADifferenceBelowACentIsShownAndNotReportedAsNoDifference()
        {
            const string noDifference = "لا توجد فروق مسجلة";
            // The ledger is 0.004 above the layers, less than a cent.
            var off = new CostLayerReconciliation { LayersValue = 1000m, LedgerValue = 1000.004m };
            string report = off.BuildReport();
            // The difference is formatted with up to 12 decimals, so 0.004 prints as 0.004 and
            // must appear in the report.
            Assert.Contains(0.004m.ToString("0.############"), report);
            Assert.DoesNotContain(noDifference, report);
            // Equal values, a difference of exactly 0, do produce the no-difference sentence.
            Assert.Contains(noDifference, new CostLayerReconciliation { LayersValue = 1000m, LedgerValue = 1000m }.BuildReport());
        }

        // ---- Stock transfer audit summary (StoreTransferEntryRules.BuildHeaderSummary) ----

        [Fact]
        public void TransferSummary_ACancelledDocumentShowsItsStatusName()
        {
            // Status 2 is passed; per the test's name it is the cancelled state.
            string summary = StoreTransferEntryRules.BuildHeaderSummary(StoreTransferEntryRules.KindTransfer, "7", "7", "A", "B", 1, 5m, 2, null);
            // The summary must end with the status segment built from StatusName for the same
            // code.
            Assert.EndsWith(" | الحالة " + StoreTransferEntryRules.StatusName(2), summary);
        }

        // ---- Item card (FrmItemsAdd): the item-type lookup ----

        [Fact]
        public void ItemCard_EachItemTypeHasItsOwnLabelInTheTypeLookup()
        {
            TestDb.Apply();
            // The form is disposed after the check by the using block.
            using (var form = new FrmItemsAdd())
            {
                // LkpType is a non-public instance field, so it is read through reflection.
                var lookup = (DevExpress.XtraEditors.GridLookUpEdit)typeof(FrmItemsAdd).GetField("LkpType", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                var types = (List<RalveDor.Classes.Classes_General.ClsStatic.ValueAndID>)lookup.Properties.DataSource;
                // Six distinct names: two item types sharing a label would lower the count and
                // fail.
                Assert.Equal(6, types.Select(t => t.Name).Distinct().Count());
            }
        }
    }
}
