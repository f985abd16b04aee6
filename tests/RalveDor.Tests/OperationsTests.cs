using System;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Restaurant;
using Xunit;

namespace RalveDor.Tests
{
    // Restaurant and POS, factory, workshop, concrete, warranty and pharmacy: the services under
    // the screens, against MariaDB, and the rules they rest on.
    public class OperationsTests
    {
        private static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 10);

        private static long Insert(string sql, params MySqlParameter[] parameters)
        {
            using (var conn = new MySqlConnection(TestDb.ConnectionString))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    cmd.ExecuteNonQuery();
                    return cmd.LastInsertedId;
                }
            }
        }

        private static object Scalar(string sql, params MySqlParameter[] parameters)
        {
            using (var conn = new MySqlConnection(TestDb.ConnectionString))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    return cmd.ExecuteScalar();
                }
            }
        }

        // 4. Restaurant tables: the table map saves tables, seats guests, moves and closes sessions.
        [Fact]
        public void RestaurantTablesOpenTransferAndCloseSessions()
        {
            TestDb.Apply();
            string tag = Tag();
            int a = MelroliaRestaurantTableService.SaveTable(new RestaurantTableInfo { TableName = "A-" + tag, Zone = "Hall", Seats = 4 });
            int b = MelroliaRestaurantTableService.SaveTable(new RestaurantTableInfo { TableName = "B-" + tag, Zone = "Hall", Seats = 0 });

            // The name is trimmed before the duplicate check.
            var dup = Assert.Throws<InvalidOperationException>(() =>
                MelroliaRestaurantTableService.SaveTable(new RestaurantTableInfo { TableName = " A-" + tag + " " }));
            Assert.Equal("يوجد طاولة باسم A-" + tag + " مسبقاً.", dup.Message);

            long session = MelroliaRestaurantTableService.OpenSession(a, 3, 1, " birthday ");
            Assert.Equal("الطاولة مشغولة بالفعل. حدّث الخريطة وحاول مرة أخرى.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantTableService.OpenSession(a, 2, 1, null)).Message);
            Assert.Throws<InvalidOperationException>(() =>
                MelroliaRestaurantTableService.SaveTable(new RestaurantTableInfo { TableID = a, TableName = "A-" + tag, IsActive = false }));
            Assert.Equal("الطاولة الحالية هي نفسها الطاولة الهدف.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantTableService.TransferSession(session, a)).Message);

            MelroliaRestaurantTableService.TransferSession(session, b);
            var mine = MelroliaRestaurantTableService.GetTables(true).Where(t => t.TableName.EndsWith(tag)).ToList();
            Assert.Equal(2, mine.Count);
            RestaurantTableInfo tableA = mine.Single(t => t.TableID == a), tableB = mine.Single(t => t.TableID == b);
            Assert.False(tableA.IsOccupied);
            Assert.Equal(session, tableB.OpenSessionID);
            Assert.Equal(3, tableB.GuestsCount);
            Assert.Equal("birthday", tableB.SessionNotes);
            Assert.Equal(1, tableB.Seats);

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
            long first = Insert("INSERT INTO RestaurantOrders (OrderKind, OrderStatus, CustomerName) VALUES (2, 1, @n);", new MySqlParameter("@n", "K1-" + tag));
            long second = Insert("INSERT INTO RestaurantOrders (OrderKind, OrderStatus, CustomerName) VALUES (2, 1, @n);", new MySqlParameter("@n", "K2-" + tag));

            // The same item without a note merges into one line; a note makes a line of its own.
            MelroliaRestaurantOrderService.AddLine(first, 501, 1m, 12.5m, null);
            MelroliaRestaurantOrderService.AddLine(first, 501, 2m, 99m, "");
            MelroliaRestaurantOrderService.AddLine(first, 501, 1m, 12.5m, "no onion");
            MelroliaRestaurantOrderService.AddLine(second, 502, 4m, 3.125m, null);
            Assert.Equal("الكمية يجب أن تكون موجبة.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantOrderService.AddLine(second, 502, 0m, 1m, null)).Message);

            var board = MelroliaRestaurantOrderService.GetKitchenBoard().Where(o => o.CustomerName.EndsWith(tag)).OrderBy(o => o.OrderID).ToList();
            Assert.Equal(new[] { first, second }, board.Select(o => o.OrderID).ToArray());
            Assert.Equal(50m, board[0].Total);
            Assert.Equal(2, board[0].LinesCount);
            Assert.Equal(12.5m, board[1].Total);
            Assert.Equal(RestaurantOrderKind.Takeaway, board[0].Kind);

            Assert.Equal(2, MelroliaRestaurantOrderService.SendToKitchen(first).Count);
            Assert.Equal("كل العناصر مُرسلة بالفعل.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantOrderService.SendToKitchen(first)).Message);
            long sentLine = MelroliaRestaurantOrderService.GetLines(first).First().OrderItemID;
            Assert.Equal("لا يمكن تعديل سطر مرسل للمطبخ.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantOrderService.SetLineSeat(sentLine, 2)).Message);
            Assert.NotNull(MelroliaRestaurantOrderService.GetOrder(first).SentToKitchenAt);

            // 10% off the 50 of the first order; a percentage above 100 is refused.
            MelroliaRestaurantOrderService.SetOrderDiscount(first, 1, 10m);
            Assert.Equal(45m, MelroliaRestaurantOrderService.GetOrder(first).NetTotal);
            Assert.Equal("نسبة الخصم لازم تكون بين 1 و 100.",
                Assert.Throws<InvalidOperationException>(() => MelroliaRestaurantOrderService.SetOrderDiscount(first, 1, 150m)).Message);

            MelroliaRestaurantOrderService.MarkReady(first);
            Assert.Equal(new[] { second }, MelroliaRestaurantOrderService.GetKitchenBoard().Where(o => o.CustomerName.EndsWith(tag)).Select(o => o.OrderID).ToArray());
        }

        [Fact]
        public void RestaurantOrderDiscountAndServiceCharge()
        {
            // 10% off 250 gives 25 and a net of 225; a 12% service charge on the net adds 27.
            var order = new RestaurantOrderInfo { Total = 250m, DiscountKind = 1, DiscountValue = 10m, ServiceChargePercent = 12m };
            Assert.Equal(25m, order.DiscountAmount);
            Assert.Equal(225m, order.NetTotal);
            Assert.Equal(27m, order.EffectiveServiceCharge);
            Assert.Equal(252m, order.TotalWithService);

            // A fixed discount above the total is capped, so the net never goes below zero; a
            // fixed service amount wins over the percentage.
            order.DiscountKind = 2;
            order.DiscountValue = 300m;
            order.ServiceChargeAmount = 5m;
            Assert.Equal(250m, order.DiscountAmount);
            Assert.Equal(0m, order.NetTotal);
            Assert.Equal(5m, order.TotalWithService);
        }
    }
}
