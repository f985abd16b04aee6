using System.Collections.Generic;
using System.Linq;
using RalveDor.AppClasses.LettersOfCredit;
using Xunit;
using static RalveDor.AppClasses.LettersOfCredit.LetterOfCreditEngine;

namespace RalveDor.Tests
{
    /// <summary>Sales and purchases: letters of credit (landed cost spread over the goods).</summary>
    public class SalesTests
    {
        [Fact]
        public void LetterOfCredit_ExpensesSpreadByQuantity_AddUpExactly()
        {
            var items = new List<LetterOfCreditItem>
            {
                new LetterOfCreditItem { ItemUnitId = 1, Quantity = 1m, UnitPriceFob = 10m },
                new LetterOfCreditItem { ItemUnitId = 2, Quantity = 1m, UnitPriceFob = 20m },
                new LetterOfCreditItem { ItemUnitId = 3, Quantity = 1m, UnitPriceFob = 30m }
            };

            LandedCostAllocationResult result = AllocateLandedCosts(items, 100m, CostAllocationMethod.ByQuantity);

            Assert.Equal(new[] { 33.3333m, 33.3333m, 33.3334m }, result.Items.Select(i => i.AllocatedExpenses));
            Assert.Equal(100m, result.Items.Sum(i => i.AllocatedExpenses));
            Assert.Equal(160m, result.TotalLandedCost);
            Assert.Equal(0m, items[0].AllocatedExpenses);
        }

        [Fact]
        public void LetterOfCredit_GoldenTestOfTheProgram_Passes()
        {
            Assert.True(ValidateGoldenTest(out string details), details);
        }

        [Fact]
        public void LetterOfCredit_NegativeExpenses_LandAtFobValue()
        {
            var items = new[] { new LetterOfCreditItem { Quantity = 2m, UnitPriceFob = 5m, WeightKg = 0m } };

            LandedCostAllocationResult result = AllocateLandedCosts(items, -50m, CostAllocationMethod.ByWeight);

            Assert.Equal(0m, result.TotalExpenses);
            Assert.Equal(10m, result.TotalLandedCost);
            Assert.Equal(5m, result.Items[0].UnitLandedCost);
        }
    }
}
