/*
 * Drives the restaurant, POS search, concrete, vehicle, workshop worker, repair and
 * work-in-progress services against a MariaDB database; the search test and the discount test need
 * no database. Each database test calls TestDb.Apply first. It then takes a fresh tag from Tag and
 * appends it to the names and codes it writes, so it can pick its own rows out of a database that
 * other tests and earlier runs share. Where a service is not driven directly, rows go in through
 * TestDb.Execute in the shape the service reads them. The assertions pin exact messages, totals,
 * codes and row order, so each one also serves as a worked example of a rule.
 */
using System;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Restaurant;
using RalveDor.AppClasses.Workshop;
using Xunit;

namespace RalveDor.Tests
{
    // Restaurant and POS, factory, workshop, concrete, warranty and pharmacy: the services under
    // the screens, against MariaDB, and the rules they rest on.
    public class OperationsTests
    {
        /// <summary>
        /// Takes the first ten hex digits of a new GUID ("N" format has no dashes). The tests
        /// filter service results on this suffix, mostly with EndsWith, so rows left by other tests
        /// never count.
        /// </summary>
        private static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 10);

        // Runs one statement as the screens leave their records; returns the id an INSERT made.
        // 1. POS sale: the catalog loads behind hidden SQL; the screen searches the loaded rows with
        // PosCatalogSearchText, which folds Arabic letter forms and digits.
        [Fact]
        public void PosSearchFoldsArabicLettersAndDigits()
        {
            // The query pairs show each fold in turn: a final taa marbuta matches a final haa, and
            // an alef with hamza matches a bare alef.
            Assert.True(PosCatalogSearchText.Contains("قهوة عربية ٢٥٠ غ", "قهوه"));
            Assert.True(PosCatalogSearchText.Contains("أرز بسمتي", "ارز"));
            // Arabic-Indic digits in the query match Western digits in the text, and short-vowel
            // marks in the text are ignored.
            Assert.True(PosCatalogSearchText.Contains("علبة 250", "٢٥٠"));
            Assert.True(PosCatalogSearchText.Contains("مُعَلَّبات", "معلبات"));
            // A whitespace-only query matches any text, and an empty text matches no non-empty
            // query. The last case shows that folding does not make unrelated words match.
            Assert.True(PosCatalogSearchText.Contains("anything", " "));
            Assert.False(PosCatalogSearchText.Contains("", "x"));
            Assert.False(PosCatalogSearchText.Contains("شاي", "قهوه"));
        }

        // 4. Restaurant tables: the table map saves tables, seats guests, moves and closes sessions.
        [Fact]
        public void RestaurantTablesOpenTransferAndCloseSessions()
        {
            TestDb.Apply();
            string tag = Tag();
            int a = MelroliaRestaurantTableService.SaveTable(new RestaurantTableInfo { TableName = "A-" + tag, Zone = "Hall", Seats = 4 });
            // Table B is saved with 0 seats and reads back below with Seats 1, so a zero seat
            // count is not stored as zero.
            int b = MelroliaRestaurantTableService.SaveTable(new RestaurantTableInfo { TableName = "B-" + tag, Zone = "Hall", Seats = 0 });

            // The name is trimmed before the duplicate check.
            var dup = Assert.Throws<InvalidOperationException>(() =>
                MelroliaRestaurantTableService.SaveTable(new RestaurantTableInfo { TableName = " A-" + tag + " " }));
            // The message quotes the name without the padding, which proves the trim happened
            // before the lookup found table A.
            Assert.Equal("يوجد طاولة باسم A-" + tag + " مسبقاً.", dup.Message);

            // Opens a session for 3 guests on table A with padded notes, which read back as
            // birthday after the transfer.
            long session = MelroliaRestaurantTableService.OpenSession(a, 3, 1, " birthday ");
            // A second open on an occupied table is refused rather than stacking a second session.
            Assert.Equal("الطاولة مشغولة بالفعل. حدّث الخريطة وحاول مرة أخرى.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantTableService.OpenSession(a, 2, 1, null)).Message);
            // Saving table A as inactive while it holds an open session is refused. Only the
            // exception type is checked.
            Assert.Throws<InvalidOperationException>(() =>
                MelroliaRestaurantTableService.SaveTable(new RestaurantTableInfo { TableID = a, TableName = "A-" + tag, IsActive = false }));
            Assert.Equal("الطاولة الحالية هي نفسها الطاولة الهدف.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantTableService.TransferSession(session, a)).Message);

            // After the move, A reads free and B holds the same session id, guest count and notes,
            // so the session itself moves to B.
            MelroliaRestaurantTableService.TransferSession(session, b);
            // The tag filter leaves exactly the two tables made above.
            var mine = MelroliaRestaurantTableService.GetTables(true).Where(t => t.TableName.EndsWith(tag)).ToList();
            Assert.Equal(2, mine.Count);
            RestaurantTableInfo tableA = mine.Single(t => t.TableID == a), tableB = mine.Single(t => t.TableID == b);
            Assert.False(tableA.IsOccupied);
            Assert.Equal(session, tableB.OpenSessionID);
            Assert.Equal(3, tableB.GuestsCount);
            Assert.Equal("birthday", tableB.SessionNotes);
            Assert.Equal(1, tableB.Seats);

            // After closing, B reads free in GetTables(false) too. The closed id can no longer be
            // transferred and gets the no-open-session message.
            MelroliaRestaurantTableService.CloseSession(session);
            Assert.False(MelroliaRestaurantTableService.GetTables(false).Single(t => t.TableID == b).IsOccupied);
            Assert.Equal("لا توجد جلسة مفتوحة بهذا الرقم.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantTableService.TransferSession(session, a)).Message);
        }

        // 4. Kitchen screen: open orders with their lines, sent to the kitchen once, then ready.
        [Fact]
        public void KitchenBoardShowsOpenOrdersUntilReady()
        {
            TestDb.Apply();
            string tag = Tag();
            // Orders are opened behind a POS shift (PosShiftService, schema probe), so the two
            // takeaway orders are put in place as the order screen leaves them.
            long first = TestDb.Execute("INSERT INTO RestaurantOrders (OrderKind, OrderStatus, CustomerName) VALUES (2, 1, @n);", new MySqlParameter("@n", "K1-" + tag));
            long second = TestDb.Execute("INSERT INTO RestaurantOrders (OrderKind, OrderStatus, CustomerName) VALUES (2, 1, @n);", new MySqlParameter("@n", "K2-" + tag));

            // The same item without a note merges into one line; a note makes a line of its own.
            MelroliaRestaurantOrderService.AddLine(first, 501, 1m, 12.5m, null);
            // Same item, and the empty-string note counts as no note, so this merges into the
            // first line for a quantity of 3. The 99 price does not reach the 50 total below, so
            // the merged line keeps the first line's 12.5.
            MelroliaRestaurantOrderService.AddLine(first, 501, 2m, 99m, "");
            // The note keeps this as a separate line of 1 x 12.5.
            MelroliaRestaurantOrderService.AddLine(first, 501, 1m, 12.5m, "no onion");
            MelroliaRestaurantOrderService.AddLine(second, 502, 4m, 3.125m, null);
            // A zero quantity is refused with the positive-quantity message.
            Assert.Equal("الكمية يجب أن تكون موجبة.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantOrderService.AddLine(second, 502, 0m, 1m, null)).Message);

            var board = MelroliaRestaurantOrderService.GetKitchenBoard().Where(o => o.CustomerName.EndsWith(tag)).OrderBy(o => o.OrderID).ToList();
            Assert.Equal(new[] { first, second }, board.Select(o => o.OrderID).ToArray());
            Assert.Equal(50m, board[0].Total);
            Assert.Equal(2, board[0].LinesCount);
            Assert.Equal(12.5m, board[1].Total);
            Assert.Equal(RestaurantOrderKind.Takeaway, board[0].Kind);

            // The first send returns the two unsent lines. A second send finds nothing left and
            // throws, and a sent line's seat can no longer be changed.
            Assert.Equal(2, MelroliaRestaurantOrderService.SendToKitchen(first).Count);
            Assert.Equal("كل العناصر مُرسلة بالفعل.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantOrderService.SendToKitchen(first)).Message);
            long sentLine = MelroliaRestaurantOrderService.GetLines(first).First().OrderItemID;
            Assert.Equal("لا يمكن تعديل سطر مرسل للمطبخ.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantOrderService.SetLineSeat(sentLine, 2)).Message);
            // Sending also stamps SentToKitchenAt on the order header.
            Assert.NotNull(MelroliaRestaurantOrderService.GetOrder(first).SentToKitchenAt);

            // 10% off the 50 of the first order; a percentage above 100 is refused.
            MelroliaRestaurantOrderService.SetOrderDiscount(first, 1, 10m);
            // DiscountKind 1 is a percentage: 50 less 10% is 45. A value of 150 is outside the 1
            // to 100 range and is refused.
            Assert.Equal(45m, MelroliaRestaurantOrderService.GetOrder(first).NetTotal);
            Assert.Equal("نسبة الخصم لازم تكون بين 1 و 100.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantOrderService.SetOrderDiscount(first, 1, 150m)).Message);

            // Marking the first order ready takes it off the board; the second, never sent, stays.
            MelroliaRestaurantOrderService.MarkReady(first);
            Assert.Equal(new[] { second }, MelroliaRestaurantOrderService.GetKitchenBoard().Where(o => o.CustomerName.EndsWith(tag)).Select(o => o.OrderID).ToArray());
        }

        // 4. Order lines: a delivered order gets no new line, and its lines are neither changed nor removed.
        [Fact]
        public void DeliveredOrderLinesCannotBeAddedChangedOrRemoved()
        {
            TestDb.Apply();
            string tag = Tag();
            // The line is added while the order is still at status 1, and only then is the order
            // forced to status 4, so a line exists before the lock applies.
            long order = TestDb.Execute("INSERT INTO RestaurantOrders (OrderKind, OrderStatus, CustomerName) VALUES (2, 1, @n);", new MySqlParameter("@n", "D-" + tag));
            MelroliaRestaurantOrderService.AddLine(order, 501, 1m, 12.5m, null);
            TestDb.Execute("UPDATE RestaurantOrders SET OrderStatus = 4 WHERE RestaurantOrderID = @o;", new MySqlParameter("@o", order));
            long line = MelroliaRestaurantOrderService.GetLines(order).Single().OrderItemID;

            // All three edits must throw, and the line still reads quantity 1, so a refused edit
            // writes nothing.
            Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantOrderService.AddLine(order, 501, 1m, 12.5m, null));
            Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantOrderService.UpdateLineQty(line, 5m));
            Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantOrderService.RemoveLine(line));
            Assert.Equal(1m, MelroliaRestaurantOrderService.GetLines(order).Single().Qty);
        }

        // 6. Concrete lab: cube tests saved against their dispatch, numbered per day, found by order.
        [Fact]
        public void ConcreteLabTestsSavedAgainstTheirDispatch()
        {
            TestDb.Apply();
            string tag = Tag();
            // The workshop order and dispatch are written directly. GetLabTests later filters by
            // this order id and reads client_name from it.
            long order = TestDb.Execute("INSERT INTO tbl_workshop_orders (order_number, client_name) VALUES (@n, @c);",
                new MySqlParameter("@n", "CO-" + tag), new MySqlParameter("@c", "Client " + tag));
            long dispatch = TestDb.Execute("INSERT INTO tbl_workshop_dispatches (dispatch_number, order_id, dispatch_date) VALUES (@n, @o, CURDATE());",
                new MySqlParameter("@n", "D-" + tag), new MySqlParameter("@o", order));
            var service = new ConcreteLabTestService();

            // 450 kN on a 150 mm cube is 20 MPa, on a cylinder 25.46 MPa; no force gives none.
            Assert.Equal(20m, ConcreteLabTestService.CalculateMpa(450m));
            // The force is in kN. 450000 N over a 150 x 150 mm face (22500 mm2) gives 20 MPa. The
            // cylinder result matches a 150 mm diameter face of about 17671 mm2, which gives
            // 25.4648, rounded to 25.46. A negative force gives 0.
            Assert.Equal(25.46m, ConcreteLabTestService.CalculateMpa(450m, "Cylinder"));
            Assert.Equal(0m, ConcreteLabTestService.CalculateMpa(-5m));

            // Id 0 inserts. The padded sampler and blank cube number read back as "lab tech" and
            // "CUBE", so text is trimmed and an empty cube number takes a default.
            var day7 = service.SaveLabTest(0, dispatch, DateTime.Today, " lab tech ", " ", 10m, 25m, 7, 450m, 20m, 25m, false, null, 1);
            // This one is saved with age 0 and the boolean flag set, and it reads back with
            // age_days 28.
            var day28 = service.SaveLabTest(0, dispatch, DateTime.Today, "lab tech", "C-2", null, null, 0, 720m, 32m, 25m, true, "ok", 1);
            Assert.True(day7.Success, day7.Message);
            Assert.True(day28.Success, day28.Message);
            Assert.StartsWith("LAB-", day7.TestCode);
            // Codes are "LAB-" followed by a number from index 4, and two saves in a row get
            // consecutive numbers.
            Assert.Equal(int.Parse(day7.TestCode.Substring(4)) + 1, int.Parse(day28.TestCode.Substring(4)));

            // Rows come newest first, so row 0 is the 28-day test and row 1 the 7-day one. With
            // the ageDays filter only the 7-day test remains.
            var rows = service.GetLabTests(orderId: order);
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal(day28.TestId, Convert.ToInt64(rows.Rows[0]["test_id"]));
            Assert.Equal(28, Convert.ToInt32(rows.Rows[0]["age_days"]));
            Assert.Equal("CUBE", rows.Rows[1]["cube_number"]);
            Assert.Equal("lab tech", rows.Rows[1]["sampled_by"]);
            Assert.Equal("Client " + tag, rows.Rows[0]["client_name"]);
            Assert.Single(service.GetLabTests(orderId: order, ageDays: 7).Rows);

            // A test deleted from the day leaves a gap; the next one still gets a code of its own.
            var gone = service.SaveLabTest(0, dispatch, DateTime.Today, "lab tech", "C-3", null, null, 7, 450m, 20m, 25m, false, null, 1);
            var kept = service.SaveLabTest(0, dispatch, DateTime.Today, "lab tech", "C-4", null, null, 7, 450m, 20m, 25m, false, null, 1);
            // Deleting gone lowers today's row count below kept's number. The next code must still
            // differ from kept's, so it cannot come from that remaining count, which would land on
            // kept's code again.
            TestDb.Execute("DELETE FROM tbl_workshop_lab_tests WHERE test_id = @id;", new MySqlParameter("@id", gone.TestId));
            var next = service.SaveLabTest(0, dispatch, DateTime.Today, "lab tech", "C-5", null, null, 7, 450m, 20m, 25m, false, null, 1);
            Assert.True(next.Success, next.Message);
            Assert.NotEqual(kept.TestCode, next.TestCode);
            // Removes the extra rows so that only the first two tests remain against this
            // dispatch.
            TestDb.Execute("DELETE FROM tbl_workshop_lab_tests WHERE test_id IN (@a, @b);", new MySqlParameter("@a", kept.TestId), new MySqlParameter("@b", next.TestId));

            // An edit keeps the code given at insert.
            Assert.Equal(day7.TestCode, service.SaveLabTest(day7.TestId, dispatch, DateTime.Today, "x", "C-1", null, null, 7, 500m, 22.22m, 25m, false, "retest", 1).TestCode);
            // A dispatch id of 0 comes back with Success false and a message rather than an
            // exception.
            var noDispatch = service.SaveLabTest(0, 0, DateTime.Today, "x", "C-3", null, null, 7, 1m, 1m, 1m, false, null, 1);
            Assert.False(noDispatch.Success);
            Assert.Equal("رقم التوصيلة مطلوب.", noDispatch.Message);
        }

        // 6. Concrete orders: numbered from the next id; once delivered, the quantity cannot drop
        // below what went out and the customer, mix and price stay.
        [Fact]
        public void ConcreteOrdersNumberedAndLockedByDeliveries()
        {
            TestDb.Apply();
            string tag = Tag();
            var service = new ConcreteOrderService();
            // Id 0 inserts. The code is "CON-ORD-" plus the new id padded to three digits; id 7,
            // for example, gives CON-ORD-007. A null status saves as OPEN, while the second order
            // keeps the APPROVED it was given.
            var first = service.SaveOrder(0, DateTime.Today, 5, null, " Site " + tag + " ", 3, null, 40m, 12m, true, null, "Eng. A", "0790", 55m, null, null, 1);
            var second = service.SaveOrder(0, DateTime.Today, 5, null, "Yard " + tag, 3, null, 8m, null, false, null, null, null, 60m, "APPROVED", "rush", 1);
            Assert.True(first.Success, first.Message);
            Assert.Equal("CON-ORD-" + first.OrderId.ToString("D3"), first.OrderCode);
            Assert.Equal("CON-ORD-" + second.OrderId.ToString("D3"), second.OrderCode);

            var row = service.GetOrderById(first.OrderId);
            // The site location is stored without its padding.
            Assert.Equal("Site " + tag, row["site_location"]);
            Assert.Equal("OPEN", row["status"]);
            Assert.Equal(40m, Convert.ToDecimal(row["total_requested_qty_m3"]));
            Assert.Equal("APPROVED", service.GetOrderById(second.OrderId)["status"]);

            // 30 m3 delivered at 55: the order may shrink to 30 but not below, and its price is fixed.
            TestDb.Execute("UPDATE concrete_order SET delivered_qty_m3 = 30 WHERE concrete_order_id = @o;", new MySqlParameter("@o", first.OrderId));
            // The delivered quantity and one linked delivery are written directly; the save checks
            // below read both.
            TestDb.Execute("INSERT INTO concrete_delivery (concrete_order_id, customer_account_id, mix_design_id, price_per_m3) VALUES (@o, 5, 3, 55);", new MySqlParameter("@o", first.OrderId));
            // A requested quantity of exactly the delivered 30 passes. A quantity of 25 fails,
            // with both figures shown to three decimals. Changing the price from 55 to 60 fails
            // because a delivery is linked.
            Assert.True(service.SaveOrder(first.OrderId, DateTime.Today, 5, null, "Site " + tag, 3, null, 30m, 12m, true, null, "Eng. A", "0790", 55m, "OPEN", null, 1).Success);
            Assert.Equal("Requested quantity cannot be lower than delivered quantity (25.000 < 30.000).",
                service.SaveOrder(first.OrderId, DateTime.Today, 5, null, "Site " + tag, 3, null, 25m, 12m, true, null, "Eng. A", "0790", 55m, "OPEN", null, 1).Message);
            Assert.StartsWith("This order already has 1 linked deliveries.",
                service.SaveOrder(first.OrderId, DateTime.Today, 5, null, "Site " + tag, 3, null, 30m, 12m, true, null, "Eng. A", "0790", 60m, "OPEN", null, 1).Message);
            // The refused saves left the quantity at the 30 of the last good save.
            Assert.Equal(30m, Convert.ToDecimal(service.GetOrderById(first.OrderId)["total_requested_qty_m3"]));

            // A customer id of 0 is refused before anything is written.
            Assert.Equal("Select a customer.", service.SaveOrder(0, DateTime.Today, 0, null, "x", 3, null, 1m, null, false, null, null, null, 1m, null, null, 1).Message);
            // UpdateStatus returns true and stores the status trimmed.
            Assert.True(service.UpdateStatus(second.OrderId, " CLOSED "));
            Assert.Equal("CLOSED", service.GetOrderById(second.OrderId)["status"]);
        }

        // 6. Concrete dispatches: the list with its vehicle and product, the orders open for
        // dispatch, and the delivered total of an order. Saving a dispatch checks the plant day
        // behind hidden SQL (PlantDailyClosingService.EnsureDayOpen), so the dispatches are put in
        // place as a save leaves them.
        [Fact]
        public void ConcreteDispatchesListAndDeliveredTotals()
        {
            TestDb.Apply();
            string tag = Tag();
            // The product, two orders and a truck are written directly. Only the scheduled order
            // should be offered for dispatch, not the draft.
            long product = TestDb.Execute("INSERT INTO concrete_products (product_name) VALUES (@n);", new MySqlParameter("@n", "C30 " + tag));
            const string orderSql = "INSERT INTO concrete_orders (order_number, order_date, client_name_text, product_id, quantity_ordered, status) VALUES (@n, CURDATE(), 'Client', @p, 30, @s);";
            long order = TestDb.Execute(orderSql, new MySqlParameter("@n", "O-" + tag), new MySqlParameter("@p", product), new MySqlParameter("@s", "scheduled"));
            long draft = TestDb.Execute(orderSql, new MySqlParameter("@n", "P-" + tag), new MySqlParameter("@p", product), new MySqlParameter("@s", "draft"));
            long truck = TestDb.Execute("INSERT INTO concrete_vehicles (vehicle_code, vehicle_plate, load_capacity_m3) VALUES (@c, 'TR-1', 8);", new MySqlParameter("@c", "M-" + tag));
            const string dispatchSql = "INSERT INTO concrete_dispatches (dispatch_code, order_id, vehicle_id, loaded_qty_m3, dispatch_time, status) VALUES (@c, @o, @v, @q, @t, @s);";
            // Every dispatch goes on the scheduled order and the same truck, with the tag appended
            // to its code.
            Func<string, decimal, DateTime, string, long> dispatch = (code, qty, at, status) => TestDb.Execute(dispatchSql,
                new MySqlParameter("@c", code + tag), new MySqlParameter("@o", order), new MySqlParameter("@v", truck),
                new MySqlParameter("@q", qty), new MySqlParameter("@t", at), new MySqlParameter("@s", status));
            // Three loads: D1 is 8 m3 delivered today at 09:00, D2 is 6 m3 closed yesterday, and
            // D3 is 7 m3 today at 11:00 with no status.
            long delivered = dispatch("D1-", 8m, DateTime.Today.AddHours(9), "delivered");
            dispatch("D2-", 6m, DateTime.Today.AddDays(-1).AddHours(9), "closed");
            dispatch("D3-", 7m, DateTime.Today.AddHours(11), null);
            var service = new ConcreteDispatchService();

            // With the flag set, all three come back, latest dispatch_time first (D3), joined to
            // the truck code and product name. Without the flag only one row returns; with today
            // as both dates, the two loads of today return.
            var all = service.GetDispatches(order, true);
            Assert.Equal(3, all.Rows.Count);
            Assert.Equal("D3-" + tag, all.Rows[0]["dispatch_code"]);
            Assert.Equal("M-" + tag, all.Rows[0]["vehicle_code"]);
            Assert.Equal("C30 " + tag, all.Rows[0]["concrete_name"]);
            Assert.Single(service.GetDispatches(order).Rows);
            Assert.Equal(2, service.GetDispatches(order, true, DateTime.Today, DateTime.Today).Rows.Count);

            // Delivered and closed loads count in full (8 + 6); the load still on the road does not.
            using (var conn = new MySqlConnection(TestDb.ConnectionString))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    // RecomputeOrderDelivered works on a connection and transaction the caller
                    // opens, and it is committed here so the order list below reads the new
                    // figure: 8 + 6 = 14, with D3's 7 left out.
                    Assert.Equal(14m, ConcreteDispatchService.RecomputeOrderDelivered(conn, tx, order));
                    tx.Commit();
                }
            }
            // The scheduled order is offered and the draft is not; the delivered quantity shown
            // for the order is the recomputed 14.
            var activeRows = service.GetActiveOrdersForDispatch().Rows.Cast<System.Data.DataRow>().ToList();
            var active = activeRows.Select(r => Convert.ToInt64(r["order_id"])).ToList();
            Assert.Contains(order, active);
            Assert.DoesNotContain(draft, active);
            // The recomputed total is the delivered quantity the order list shows.
            Assert.Equal(14m, Convert.ToDecimal(activeRows.Single(r => Convert.ToInt64(r["order_id"]) == order)["quantity_delivered"]));

            // A breakdown move needs a reason and another vehicle; both are checked before the day.
            var sameTruck = service.ReassignVehicleOnBreakdown(delivered, (int)truck, null, "flat tyre", 1);
            Assert.False(sameTruck.Success);
            Assert.Equal("ErrDispatchVehicleReassignMustDiffer", sameTruck.Message);
            Assert.Equal("ErrDispatchVehicleReassignReasonRequired", service.ReassignVehicleOnBreakdown(delivered, (int)truck + 1, null, " ", 1).Message);
        }

        // 6. Vehicles: registered with the next code; an edit keeps it.
        [Fact]
        public void VehiclesRegisteredWithTheNextCode()
        {
            TestDb.Apply();
            string tag = Tag();
            var service = new RalveDor.Classes.VehicleService();
            // The plate is padded and no type or status is given. The row reads back with the
            // trimmed plate and default type and status text. The code is "VEH-" plus the id to
            // four digits.
            var mixer = service.SaveVehicle(0, " P-" + tag + " ", "Mixer " + tag, null, 9m, "2020", null, null, null, null, null, 1200m, null, true, null, 1);
            var pump = service.SaveVehicle(0, "Q-" + tag, "Pump " + tag, "مضخة", 0m, null, null, null, null, null, null, 0m, null, true, "boom", 1);
            Assert.True(mixer.Success, mixer.Message);
            Assert.Equal("VEH-" + mixer.VehicleId.ToString("D4"), mixer.VehicleCode);
            Assert.Equal("VEH-" + pump.VehicleId.ToString("D4"), pump.VehicleCode);

            var row = service.GetVehicleById(mixer.VehicleId);
            Assert.Equal("P-" + tag, row["plate_number"]);
            Assert.Equal("شاحنة", row["vehicle_type"]);
            Assert.Equal("نشطة", row["status"]);

            // Editing the pump with the active flag false keeps its code and stores is_active 0.
            var edited = service.SaveVehicle(pump.VehicleId, "Q-" + tag, "Pump " + tag, "مضخة", 0m, null, null, null, null, null, null, 10m, "متوقفة", false, null, 1);
            Assert.Equal(pump.VehicleCode, edited.VehicleCode);
            Assert.Equal(0, Convert.ToInt32(service.GetVehicleById(pump.VehicleId)["is_active"]));

            // A blank name and an empty plate are each refused with their own message.
            Assert.Equal("اسم المركبة مطلوب", service.SaveVehicle(0, "R-" + tag, " ", null, 0m, null, null, null, null, null, null, 0m, null, true, null, 1).Message);
            Assert.Equal("رقم اللوحة مطلوب", service.SaveVehicle(0, "", "Van", null, 0m, null, null, null, null, null, null, 0m, null, true, null, 1).Message);
        }

        // 6. Vehicle logs: the list per vehicle and type, and the checks before a log is saved.
        [Fact]
        public void VehicleLogsListAndSaveChecks()
        {
            TestDb.Apply();
            string tag = Tag();
            // The vehicle row is written directly, and its id is used by both logs and the save
            // checks.
            int vehicle = (int)TestDb.Execute("INSERT INTO daqiq_vehicles (VehicleCode, VehicleName, PlateNo, Active, ExpenseAccID) VALUES (@c, 'Mixer', @c, 1, 5101);",
                new MySqlParameter("@c", "V-" + tag));
            // A save that goes through builds its lambda over WorkshopCodeNames, whose WPF value
            // converter cannot load under Mono, so the two logs are put in place as a save leaves them.
            const string log = "INSERT INTO daqiq_vehicle_logs (VehicleID, LogType, LogDate, OdometerReading, QtyLiters, TotalCost, CreateUserID, Notes, Active) VALUES (@v, @t, @d, @o, 80, 0, 1, '', 1);";
            // A fuel log today at 1500 and a service log three days back at 1200. GetVehicleLogs
            // returns the newest first, joined to the vehicle code.
            long fuel = TestDb.Execute(log, new MySqlParameter("@v", vehicle), new MySqlParameter("@t", WorkshopCodeNames.LogTypeFuel), new MySqlParameter("@d", DateTime.Today), new MySqlParameter("@o", 1500));
            TestDb.Execute(log, new MySqlParameter("@v", vehicle), new MySqlParameter("@t", "Service"), new MySqlParameter("@d", DateTime.Today.AddDays(-3)), new MySqlParameter("@o", 1200));
            var service = new VehicleLogService();

            var logs = service.GetVehicleLogs(vehicle);
            Assert.Equal(2, logs.Rows.Count);
            Assert.Equal(fuel, Convert.ToInt64(logs.Rows[0]["VehicleLogID"]));
            Assert.Equal("V-" + tag, logs.Rows[0]["VehicleCode"]);
            // A type filter keeps only the service log, and a start date of today keeps only the
            // fuel log.
            Assert.Single(service.GetVehicleLogs(vehicle, "Service").Rows);
            Assert.Single(service.GetVehicleLogs(vehicle, null, DateTime.Today).Rows);

            // A cost is posted, so it needs an account to pay from; a negative cost and an
            // unknown vehicle are refused, and nothing is written.
            Assert.Equal("للترحيل حدد حساب الدفع (المورد أو الصندوق).",
                service.SaveVehicleLog(0, vehicle, null, DateTime.Today, 0m, 10m, 150m, null, null, null, 1).Message);
            Assert.Equal("إجمالي التكلفة لا يمكن أن يكون سالباً.",
                service.SaveVehicleLog(0, vehicle, null, DateTime.Today, 0m, 10m, -1m, null, null, null, 1).Message);
            Assert.Equal("المركبة المحددة غير موجودة.",
                service.SaveVehicleLog(0, int.MaxValue, null, DateTime.Today, 0m, 10m, 0m, null, null, null, 1).Message);
            // None of the three refused saves added a row; the count stays at the two written
            // above.
            Assert.Equal(2, service.GetVehicleLogs(vehicle).Rows.Count);
        }

        // 7. Workshop workers: registered with the next code, listed while active, PIN for the floor.
        [Fact]
        public void WorkshopWorkersGetCodesAndPins()
        {
            TestDb.Apply();
            string tag = Tag();
            var service = new RalveDor.Classes.WorkshopWorkerService();
            // A random user id from 700000 to 899999 makes it unlikely that a link left by an
            // earlier run turns the first save into an already-linked refusal.
            int linkedUser = 700000 + new Random().Next(200000);

            // The padded name is listed trimmed, with its daily rate of 150.5.
            var fitter = service.SaveWorker(0, " Fitter " + tag + " ", true, linkedUser, null, "0790", "fitter", false, 150.5m, "N-1", null, 1);
            var driver = service.SaveWorker(0, "Driver " + tag, true, null, null, null, "driver", true, 0m, null, null, 1);
            Assert.True(fitter.Success, fitter.Message);
            Assert.True(driver.Success, driver.Message);
            // The code is "WRK-" plus the id to three digits (42 gives WRK-042), and the success
            // message quotes the name and the code.
            Assert.Equal(string.Format("WRK-{0:000}", driver.WorkerId), driver.WorkerCode);
            Assert.Equal("تم تسجيل العامل \"Driver " + tag + "\" برقم " + driver.WorkerCode + ".", driver.Message);

            // Stopping a worker keeps its code and drops it from the active list.
            var stopped = service.SaveWorker(driver.WorkerId, "Driver " + tag, false, null, null, 1);
            Assert.Equal(driver.WorkerCode, stopped.WorkerCode);
            // GetWorkers(false) leaves out the stopped driver, while GetWorkers(true) returns both
            // tagged workers.
            var active = service.GetWorkers(false).Rows.Cast<System.Data.DataRow>().Where(r => Convert.ToString(r["display_name"]).EndsWith(tag)).ToList();
            Assert.Single(active);
            Assert.Equal("Fitter " + tag, active[0]["display_name"]);
            Assert.Equal(150.5m, Convert.ToDecimal(active[0]["daily_rate"]));
            Assert.Equal(2, service.GetWorkers(true).Rows.Cast<System.Data.DataRow>().Count(r => Convert.ToString(r["display_name"]).EndsWith(tag)));

            // A blank name is refused.
            Assert.Equal("ادخل اسم العامل أو السائق.", service.SaveWorker(0, "  ", true, null, null, 1).Message);
            // Linking the fitter's user to the driver is refused, and the message names the
            // fitter.
            Assert.Equal("مستخدم النظام هذا مرتبط بالفعل بعامل آخر: Fitter " + tag + ".",
                service.SaveWorker(driver.WorkerId, "Driver " + tag, true, linkedUser, null, 1).Message);

            // A PIN must be 4 to 12 characters: "12" fails, and the padded " 4321 " is stored as
            // 4321. VerifyPin checks the given worker only, so the driver, who has no PIN, does
            // not match.
            Assert.Equal("اختر PIN من 4 إلى 12 خانة.", service.SetPin(fitter.WorkerId, "12", 1).Message);
            Assert.True(service.SetPin(fitter.WorkerId, " 4321 ", 1).Success);
            Assert.True(service.VerifyPin(fitter.WorkerId, "4321"));
            Assert.False(service.VerifyPin(fitter.WorkerId, "1234"));
            Assert.False(service.VerifyPin(driver.WorkerId, "4321"));
        }

        // 8. Repair orders: received, parts and labour added, totals split between warranty and
        // customer, then ready for pick-up.
        [Fact]
        public void RepairOrdersTotalPartsLabourAndWarranty()
        {
            TestDb.Apply();
            string tag = Tag();
            var service = new RalveDor.Classes.WorkshopRepairOrderService();
            // The worker is both assigned to the paid order and billed on the labour lines.
            var worker = new RalveDor.Classes.WorkshopWorkerService().SaveWorker(0, "Mechanic " + tag, true, null, null, 1);

            // The padded description reads back trimmed. The second order is under warranty, with
            // a 12-month note.
            var paid = service.CreateRepairOrder(5, " Mould " + tag + " ", "SN-" + tag, DateTime.Today, false, assignedWorkerId: worker.WorkerId, userId: 1);
            var covered = service.CreateRepairOrder(5, "Pump " + tag, null, DateTime.Today, true, "12 months", userId: 1);
            Assert.True(paid.Success, paid.Message);
            // The code is "WS-", the year and month, a dash, and then a number from index 10; the
            // two orders get consecutive numbers.
            Assert.StartsWith(string.Format("WS-{0:yyyyMM}-", DateTime.Today), paid.OrderCode);
            Assert.Equal(int.Parse(paid.OrderCode.Substring(10)) + 1, int.Parse(covered.OrderCode.Substring(10)));

            // Two parts at 7.5 (one of them on warranty) and 2.5 hours of labour at 40 an hour.
            string msg;
            // Part 9001 is 2 x 7.5 = 15, billed to the customer, and part 9002 is 1 x 7.5, flagged
            // warranty. The last labour argument, 10, is the internal hourly cost: 2.5 x 10 = 25.
            Assert.True(service.AddPart(paid.RepairOrderID, 9001, 2m, 7.5m, false, null, 1, out msg), msg);
            Assert.True(service.AddPart(paid.RepairOrderID, 9002, 1m, 7.5m, true, null, 1, out msg), msg);
            Assert.True(service.AddLaborLine(paid.RepairOrderID, worker.WorkerId, null, 2.5m, 40m, false, null, 1, 10m, out msg), msg);
            Assert.True(service.AddLaborLine(covered.RepairOrderID, worker.WorkerId, "seal", 1m, 30m, false, null, 1, 10m, out msg), msg);

            var order = service.GetRepairOrder(paid.RepairOrderID);
            Assert.Equal("Mould " + tag, order.ItemDescription);
            Assert.Equal("Mechanic " + tag, order.WorkerName);
            // Parts 15 + 7.5 = 22.5, labour 2.5 x 40 = 100, total 122.5. Only the flagged part's
            // 7.5 is covered, which leaves 115 due.
            Assert.Equal(22.5m, order.TotalPartsSale);
            Assert.Equal(100m, order.TotalLaborCharge);
            Assert.Equal(122.5m, order.TotalAmount);
            Assert.Equal(7.5m, order.WarrantyCoveredAmount);
            Assert.Equal(115m, order.CustomerDueAmount);
            Assert.Equal(2, service.GetOrderParts(paid.RepairOrderID).Rows.Count);
            Assert.Equal(25m, Convert.ToDecimal(service.GetOrderLabor(paid.RepairOrderID).Rows[0]["TotalInternalCost"]));
            // With no line marked, an order under warranty is covered whole.
            Assert.Equal(0m, service.GetRepairOrder(covered.RepairOrderID).CustomerDueAmount);
            Assert.Equal(30m, service.GetRepairOrder(covered.RepairOrderID).WarrantyCoveredAmount);
            // Saving a loaded order writes its header in place; the totals follow the warranty flag.
            var edited = service.UpdateRepairOrder(covered.RepairOrderID, 5, "Pump " + tag, "SN2-" + tag, DateTime.Today, false);
            // With warranty turned off, the same 30 labour moves from covered to due.
            Assert.True(edited.Success, edited.Message);
            Assert.Equal("SN2-" + tag, service.GetRepairOrder(covered.RepairOrderID).SerialNo);
            Assert.Equal(30m, service.GetRepairOrder(covered.RepairOrderID).CustomerDueAmount);

            // MarkReady sets the status to "Ready", and the order list holds both tagged orders.
            Assert.True(service.MarkReady(paid.RepairOrderID, 1, out msg));
            Assert.Equal("Ready", service.GetRepairOrder(paid.RepairOrderID).Status);
            Assert.Equal(2, service.GetRepairOrders().Rows.Cast<System.Data.DataRow>().Count(r => Convert.ToString(r["ItemDescription"]).EndsWith(tag)));

            // Account 0 is refused. A labour line with zero hours fails, with the incomplete-data
            // text in msg.
            Assert.Equal("يـجب تحديد حساب العميل", service.CreateRepairOrder(0, "x", null, DateTime.Today, false).Message);
            Assert.False(service.AddLaborLine(paid.RepairOrderID, worker.WorkerId, null, 0m, 40m, false, null, 1, 10m, out msg));
            Assert.Equal("بـيانات غير مكتملة", msg);
        }

        // 8. Work in progress: open and scheduled orders up to the day, and the overhead absorbed
        // by the hours logged on completed orders.
        [Fact]
        public void WorkInProgressCountsOpenOrdersAndAbsorbedOverhead()
        {
            TestDb.Apply();
            string tag = Tag();
            // One product and four orders, each with quantity 10 and overhead 5. The status
            // strings are what decide whether the report picks up an order.
            long product = TestDb.Execute("INSERT INTO prd_productsmaster (ProductName) VALUES (@n);", new MySqlParameter("@n", "Frame " + tag));
            const string order = "INSERT INTO pmp_ordermaster (OrderCode, OrderDate, Status, ProductID, OrderQty, OrderTotalCost, LaborCost, OverheadCost) VALUES (@c, @d, @s, @p, 10, @t, @l, 5);";
            Func<string, DateTime, string, decimal, decimal, long> add = (code, date, status, total, labour) => TestDb.Execute(order,
                new MySqlParameter("@c", code + tag), new MySqlParameter("@d", date), new MySqlParameter("@s", status),
                new MySqlParameter("@p", product), new MySqlParameter("@t", total), new MySqlParameter("@l", labour));
            // A is open, two days back, costing 100 with 20 labour. B is scheduled yesterday at
            // 50, C is open but dated tomorrow, and D is completed.
            long open = add("A-", DateTime.Today.AddDays(-2), "مفتوح", 100m, 20m);
            add("B-", DateTime.Today.AddDays(-1), "مجدول", 50m, 0m);
            add("C-", DateTime.Today.AddDays(1), "مفتوح", 70m, 0m);
            // A random day from 1990 to about 2014 keeps D's work log alone on its date, so the
            // variance report for that day sees only it.
            DateTime day = new DateTime(1990, 1, 1).AddDays(new Random().Next(9000));
            long done = add("D-", day, "مكتمل", 10m, 0m);
            // A logs 3 total hours today, and D logs 4 total hours with 2.5 labour hours on its
            // day.
            TestDb.Execute("INSERT INTO pmp_orderworklog (OrderID, OrderLogDate, TotalHours, LaborHours) VALUES (@o, @d, 3, 0);", new MySqlParameter("@o", open), new MySqlParameter("@d", DateTime.Today));
            TestDb.Execute("INSERT INTO pmp_orderworklog (OrderID, OrderLogDate, TotalHours, LaborHours) VALUES (@o, @d, 4, 2.5);", new MySqlParameter("@o", done), new MySqlParameter("@d", day));

            var service = new RalveDor.Classes.WorkshopWipService();
            // The report for today holds A and B only, oldest first: C is dated after the day, and
            // D is completed.
            var mine = service.BuildWipReport(DateTime.Today).OpenOrders.Where(o => o.OrderCode.EndsWith(tag)).ToList();
            Assert.Equal(new[] { "A-" + tag, "B-" + tag }, mine.Select(o => o.OrderCode).ToArray());
            // WIP cost is order total plus labour plus overhead: A is 100 + 20 + 5 = 125, and B is
            // 50 + 0 + 5 = 55. A's hours are the 3 TotalHours of its log.
            Assert.Equal(125m, mine[0].TotalWipCost);
            Assert.Equal(3m, mine[0].LaborHours);
            Assert.Equal("Frame " + tag, mine[0].ProductName);
            Assert.Equal(55m, mine[1].TotalWipCost);
            // Reporting on tomorrow brings C in as well, for 3 orders.
            Assert.Equal(3, service.BuildWipReport(DateTime.Today.AddDays(1)).OpenOrders.Count(o => o.OrderCode.EndsWith(tag)));

            // 4 hours at an absorption of 2.5 an hour, with nothing posted to overhead that day.
            var variance = service.BuildOverheadAbsorptionVarianceReport(day, day);
            // The hours counted are the log's TotalHours (4), not its LaborHours (2.5). The
            // variance is the actual 0 minus the absorbed 10, and a negative figure means
            // over-absorbed, so the flag is false.
            Assert.Equal(4m, variance.TotalLaborHours);
            Assert.Equal(10m, variance.AbsorbedOverhead);
            Assert.Equal(-10m, variance.VarianceAmount);
            Assert.False(variance.IsUnderAbsorbed);
        }

        // 4. Splitting a table's bill: equal shares with the remainder on the last, shares per
        // seat with the service charge in proportion, hand-entered shares that must add up.
        [Fact]
        public void RestaurantBillSplitsAddUpToTheOrder()
        {
            TestDb.Apply();
            long order = TestDb.Execute("INSERT INTO RestaurantOrders (OrderKind, OrderStatus, CustomerName) VALUES (2, 1, @n);", new MySqlParameter("@n", "S-" + Tag()));
            // Seat 1 has 2 x 20 = 40 and seat 2 has 1 x 60 = 60, a subtotal of 100. The service
            // charge is 10 percent with a fixed amount of 0, so the percentage applies: 10.
            MelroliaRestaurantOrderService.AddLine(order, 601, 2m, 20m, null, 1);
            MelroliaRestaurantOrderService.AddLine(order, 602, 1m, 60m, null, 2);
            MelroliaRestaurantOrderService.SetOrderServiceCharge(order, 10m, 0m);

            var equal = MelroliaRestaurantSplitService.CreateSplits(order, RestaurantSplitMode.Equal, 3);
            // 100 / 3 rounds to 33.33 twice, and the last share takes 33.34 so the shares add to
            // 100. The charge of 10 splits the same way, and the full shares sum to 110.
            Assert.Equal(new[] { 33.33m, 33.33m, 33.34m }, equal.Select(x => x.Amount).ToArray());
            Assert.Equal(new[] { 3.33m, 3.33m, 3.34m }, equal.Select(x => x.ServiceChargeAmount).ToArray());
            Assert.Equal(110m, equal.Sum(x => x.TotalAmount));

            // A new split replaces the old one: seat 1 ate 40 of the 100, so it carries 4 of the 10.
            var seats = MelroliaRestaurantSplitService.CreateSplits(order, RestaurantSplitMode.BySeats);
            // There is one share per seat that has lines, in seat order: 40 + 4 = 44 and 60 + 6 =
            // 66. GetSplits returning 2 shows the three equal shares were replaced.
            Assert.Equal(2, seats.Count);
            Assert.Equal(new int?[] { 1, 2 }, seats.Select(x => x.SeatNumber).ToArray());
            Assert.Equal(new[] { 44m, 66m }, seats.Select(x => x.TotalAmount).ToArray());
            Assert.Equal(2, MelroliaRestaurantSplitService.GetSplits(order).Count);

            // Custom shares of 50 + 40 = 90 are checked against the 100 subtotal, not the 110 with
            // service, and refused. Both figures are formatted N2 in the current culture.
            var wrongSum = new System.Collections.Generic.List<RestaurantSplitDraft> { new RestaurantSplitDraft { Amount = 50m }, new RestaurantSplitDraft { Amount = 40m } };
            Assert.Equal("مجموع مبالغ الحصص (" + 90m.ToString("N2") + ") يجب أن يساوي إجمالي الفاتورة (" + 100m.ToString("N2") + ").",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantSplitService.CreateSplits(order, RestaurantSplitMode.Custom, 2, wrongSum)).Message);
            // Fewer than two parts is refused.
            Assert.Equal("عدد الأجزاء أقل من 2 غير منطقي.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantSplitService.CreateSplits(order, RestaurantSplitMode.Equal, 1)).Message);

            // After CancelSplits, no shares remain on the order.
            MelroliaRestaurantSplitService.CancelSplits(order);
            Assert.Empty(MelroliaRestaurantSplitService.GetSplits(order));
        }

        /// <summary>
        /// Needs no database: RestaurantOrderInfo derives its discount, net and service figures
        /// from its own properties.
        /// </summary>
        [Fact]
        public void RestaurantOrderDiscountAndServiceCharge()
        {
            // 10% off 250 gives 25 and a net of 225; a 12% service charge on the net adds 27.
            var order = new RestaurantOrderInfo { Total = 250m, DiscountKind = 1, DiscountValue = 10m, ServiceChargePercent = 12m };
            Assert.Equal(25m, order.DiscountAmount);
            Assert.Equal(225m, order.NetTotal);
            Assert.Equal(27m, order.EffectiveServiceCharge);
            // 225 net + 27 charge = 252.
            Assert.Equal(252m, order.TotalWithService);

            // A fixed discount above the total is capped, so the net never goes below zero; a
            // fixed service amount wins over the percentage.
            order.DiscountKind = 2;
            // DiscountKind 2 is a fixed amount: 300 is cut back to the 250 total.
            order.DiscountValue = 300m;
            // The fixed 5 replaces the 12 percent, so the total is 0 net + 5 = 5.
            order.ServiceChargeAmount = 5m;
            Assert.Equal(250m, order.DiscountAmount);
            Assert.Equal(0m, order.NetTotal);
            Assert.Equal(5m, order.TotalWithService);
        }

        // 8. A labour line with no rate given takes the worker's rate: the stored hourly rate, or
        // else the monthly salary of the staff record over eight.
        [Fact]
        public void RepairLabourFallsBackToTheWorkersSalaryRate()
        {
            TestDb.Apply();
            string tag = Tag();
            var service = new RalveDor.Classes.WorkshopRepairOrderService();
            var worker = new RalveDor.Classes.WorkshopWorkerService().SaveWorker(0, "Welder " + tag, true, null, null, 1);
            // The staff row's FiscalStaffNumber is set to the worker id, which links the salary to
            // the worker: 1000 / 8 = 125 an hour.
            TestDb.Execute("INSERT INTO hrp_fiscal_staff (FiscalStaffNumber, BasicSalary) VALUES (@w, 1000);", new MySqlParameter("@w", worker.WorkerId));
            var order = service.CreateRepairOrder(5, "Gate " + tag, null, DateTime.Today, false, userId: 1);

            string msg;
            // 40 is the charge rate. The internal rate is null, so it falls back to the worker's
            // rate: 2 hours x 125 = 250 internal cost.
            Assert.True(service.AddLaborLine(order.RepairOrderID, worker.WorkerId, null, 2m, 40m, false, null, 1, null, out msg), msg);
            var line = service.GetOrderLabor(order.RepairOrderID).Rows[0];
            Assert.Equal(125m, Convert.ToDecimal(line["HourlyRate"]));
            Assert.Equal(250m, Convert.ToDecimal(line["TotalInternalCost"]));
        }

        // 7. Vehicles take their driver from the workshop workers marked as drivers.
        [Fact]
        public void DriversAreTheWorkersMarkedAsDrivers()
        {
            TestDb.Apply();
            string tag = Tag();
            var service = new RalveDor.Classes.WorkshopWorkerService();
            // Two tagged workers are saved, and only the first is flagged as a driver.
            var driver = service.SaveWorker(0, "Driver " + tag, true, null, null, null, "driver", true, 0m, null, null, 1);
            service.SaveWorker(0, "Fitter " + tag, true, null, null, null, "fitter", false, 0m, null, null, 1);

            // GetDrivers returns Id and Name columns. Of the two tagged workers only the driver
            // appears, under its worker id.
            var mine = service.GetDrivers().Rows.Cast<System.Data.DataRow>().Where(r => Convert.ToString(r["Name"]).EndsWith(tag)).ToList();
            Assert.Single(mine);
            Assert.Equal(driver.WorkerId, Convert.ToInt32(mine[0]["Id"]));
        }
    }
}
