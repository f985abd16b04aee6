using RalveDor.AppClasses.Restaurant;
using RalveDor.AppForms.Invoice;
using Xunit;

namespace RalveDor.Tests
{
    // Restaurant and POS, factory, workshop, concrete, warranty and pharmacy: the rules the screens
    // rest on, through the program's own classes. The services below the screens still wait on the
    // shared data classes (DatabaseAccess, FormKit ...) to compile; their tests follow once they do.
    public class OperationsTests
    {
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

        [Fact]
        public void RestaurantOrderKindTitles()
        {
            Assert.NotEqual(new RestaurantOrderInfo { Kind = RestaurantOrderKind.Takeaway }.KindTitle,
                new RestaurantOrderInfo { Kind = RestaurantOrderKind.DineIn }.KindTitle);
            Assert.True(new RestaurantTableInfo { OpenSessionID = 4 }.IsOccupied);
            Assert.False(new RestaurantTableInfo().IsOccupied);
        }

        [Fact]
        public void PosKeypadFieldClampsItsDecimals()
        {
            Assert.Equal(0, new PosKeypadField(null, 1m, decimals: -2).Decimals);
            Assert.Equal(7, new PosKeypadField("q", 1m, decimals: 9).Decimals);
            Assert.Equal(string.Empty, new PosKeypadField(null, 1m).Caption);
        }
    }
}
