using RalveDor.AppClasses.Items.Measure;
using Xunit;

namespace RalveDor.Tests
{
    /// <summary>Inventory and items: units of measure (measurements typed as arithmetic).</summary>
    public class InventoryTests
    {
        [Fact]
        public void Measure_ArithmeticWithArabicDigitsAndSigns_IsEvaluated()
        {
            Assert.True(MeasureExpression.TryEvaluate("٢×٣ + 1/3", out decimal value, out string error), error);
            Assert.Equal(6.3333m, value);
            Assert.True(MeasureExpression.LooksLikeExpression("5-2"));
            Assert.False(MeasureExpression.LooksLikeExpression("-5"));
        }

        [Fact]
        public void Measure_NegativeOrDividedByZero_IsRefusedWithAMessage()
        {
            Assert.False(MeasureExpression.TryEvaluate("2-5", out _, out string negative));
            Assert.False(string.IsNullOrEmpty(negative));
            Assert.False(MeasureExpression.TryEvaluate("4/0", out _, out string byZero));
            Assert.False(string.IsNullOrEmpty(byZero));
            Assert.False(MeasureExpression.TryEvaluate("   ", out _, out string empty));
            Assert.False(string.IsNullOrEmpty(empty));
        }
    }
}
