using System.Collections.Generic;
using System.Linq;
using System;
using RalveDor.AppClasses.LettersOfCredit;
using RalveDor.Classes;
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

        [Fact]
        public void InstallmentInterest_SpreadOverMonths_LastSliceTakesTheRemainder()
        {
            var slices = InstallmentInterestAmortizationRules.BuildSchedule(100m, 3, new DateTime(2026, 1, 31));

            Assert.Equal(new[] { 33.333m, 33.333m, 33.334m }, slices.Select(x => x.AmountBC));
            Assert.Equal(100m, InstallmentInterestAmortizationRules.SumOf(slices));
            Assert.Equal(new[] { 1, 2, 3 }, slices.Select(x => x.Month));
            Assert.Equal(0m, InstallmentInterestAmortizationRules.RemainingToRecognize(100m, 120m));
        }

        [Fact]
        public void InstallmentInterest_ZeroMonths_IsRefused()
        {
            Assert.Throws<InvalidOperationException>(() => InstallmentInterestAmortizationRules.BuildSchedule(0m, 0, DateTime.Today));
        }
}
}
