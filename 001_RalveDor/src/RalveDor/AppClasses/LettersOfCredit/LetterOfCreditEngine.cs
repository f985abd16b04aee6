/*
 * Spreads a pool of extra costs over letter-of-credit line items so that each item's landed cost
 * is its FOB value plus its share. AllocateLandedCosts copies the input items and totals their FOB
 * value. It then picks a basis (value, quantity or weight) and writes AllocatedExpenses on the
 * copies, with the last item taking whatever rounding leaves over. ValidateGoldenTest runs a fixed
 * two-item ByValue case through that method and checks the figures. The nested classes and enums
 * carry the data and the choice of method.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppClasses.LettersOfCredit
{
    public static class LetterOfCreditEngine
    {
        /// <summary>
        /// Returns a new result built from copies of the items, so the caller's objects are never
        /// changed. Any method value outside the three named ones falls to the ByValue branch.
        /// </summary>
        public static LandedCostAllocationResult AllocateLandedCosts(
            IEnumerable<LetterOfCreditItem> items,
            decimal totalExpenses,
            CostAllocationMethod method = CostAllocationMethod.ByValue)
        {
            var result = new LandedCostAllocationResult
            {
                Method = method,
                TotalExpenses = Math.Max(0m, totalExpenses)
            };

            // With null items the result has an empty Items list and zero FOB and landed totals,
            // while TotalExpenses keeps the clamped input.
            if (items == null)
            {
                return result;
            }

            // Only input fields are copied, so every copy starts with AllocatedExpenses at zero.
            // TotalFobAmount is recomputed from Quantity and UnitPriceFob.
            var normalizedItems = items.Select(f => new LetterOfCreditItem
            {
                ItemUnitId = f.ItemUnitId,
                ItemCode = f.ItemCode,
                ItemName = f.ItemName,
                UnitName = f.UnitName,
                Quantity = f.Quantity,
                UnitPriceFob = f.UnitPriceFob,
                WeightKg = f.WeightKg
            }).ToList();

            result.Items = normalizedItems;
            result.TotalFobAmount = normalizedItems.Sum(f => f.TotalFobAmount);

            // With an empty list TotalLandedCost stays zero even when expenses are positive.
            if (normalizedItems.Count == 0)
            {
                return result;
            }

            if (result.TotalExpenses <= 0)
            {
                foreach (var item in normalizedItems)
                {
                    item.AllocatedExpenses = 0m;
                }

                result.TotalLandedCost = result.TotalFobAmount;
                return result;
            }

            decimal basis = 0m;

            switch (method)
            {
                case CostAllocationMethod.ByQuantity:
                    basis = normalizedItems.Sum(f => f.Quantity);
                    break;
                case CostAllocationMethod.ByWeight:
                    basis = normalizedItems.Sum(f => f.WeightKg);
                    // When no item has a positive total weight, ByWeight falls back to FOB value
                    // as its basis.
                    if (basis <= 0m)
                    {
                        basis = result.TotalFobAmount;
                    }
                    break;
                case CostAllocationMethod.ByValue:
                default:
                    basis = result.TotalFobAmount;
                    break;
            }

            // A zero or negative basis, such as all quantities zero under ByQuantity, splits the
            // expenses equally. For example, 100 over three items gives 33.3333, 33.3333 and a
            // remainder of 33.3334.
            if (basis <= 0m)
            {
                var equalShare = Math.Round(result.TotalExpenses / normalizedItems.Count, 4);
                var running = 0m;
                for (var i = 0; i < normalizedItems.Count; i++)
                {
                    if (i == normalizedItems.Count - 1)
                    {
                        normalizedItems[i].AllocatedExpenses = result.TotalExpenses - running;
                    }
                    else
                    {
                        normalizedItems[i].AllocatedExpenses = equalShare;
                        running += equalShare;
                    }
                }
            }
            else
            {
                var running = 0m;
                for (var i = 0; i < normalizedItems.Count; i++)
                {
                    decimal itemBasis = 0m;

                    if (method == CostAllocationMethod.ByQuantity)
                    {
                        itemBasis = normalizedItems[i].Quantity;
                    }
                    else if (method == CostAllocationMethod.ByWeight && normalizedItems.Sum(f => f.WeightKg) > 0m)
                    {
                        itemBasis = normalizedItems[i].WeightKg;
                    }
                    else
                    {
                        itemBasis = normalizedItems[i].TotalFobAmount;
                    }

                    // The last item takes the remainder rather than a rounded share, so the
                    // allocations add up exactly to TotalExpenses.
                    if (i == normalizedItems.Count - 1)
                    {
                        normalizedItems[i].AllocatedExpenses = result.TotalExpenses - running;
                    }
                    else
                    {
                        // Share is the item's fraction of the basis, rounded to four places. For
                        // example, 550000 × (50,000,000 / 100,000,000) = 275000.
                        var share = Math.Round(result.TotalExpenses * (itemBasis / basis), 4);
                        normalizedItems[i].AllocatedExpenses = share;
                        running += share;
                    }
                }
            }

            // Because the shares reconcile, this equals the sum of the items' TotalLandedCost
            // values.
            result.TotalLandedCost = result.TotalFobAmount + result.TotalExpenses;
            return result;
        }

        /// <summary>
        /// Each golden item has 500 × 100000 = 50,000,000 FOB, and the combined 550000 expenses are
        /// split by value. So each item should get 275000 and land at 50,275,000, with 100,550,000
        /// in total. details reports PASS or FAIL for each check.
        /// </summary>
        public static bool ValidateGoldenTest(out string details)
        {
            var items = new List<LetterOfCreditItem>
            {
                new LetterOfCreditItem
                {
                    ItemUnitId = 1,
                    ItemCode = "GT-A",
                    ItemName = "Golden Item A",
                    Quantity = 500m,
                    UnitPriceFob = 100000m
                },
                new LetterOfCreditItem
                {
                    ItemUnitId = 2,
                    ItemCode = "GT-B",
                    ItemName = "Golden Item B",
                    Quantity = 500m,
                    UnitPriceFob = 100000m
                }
            };

            var expenses = 400000m;
            var premiums = 150000m;
            var total = expenses + premiums;

            var result = AllocateLandedCosts(items, total, CostAllocationMethod.ByValue);

            var isValidItemA = result.Items[0].TotalLandedCost == 50275000m && result.Items[0].AllocatedExpenses == 275000m;
            var isValidItemB = result.Items[1].TotalLandedCost == 50275000m && result.Items[1].AllocatedExpenses == 275000m;
            var isValidTotal = result.TotalLandedCost == 100550000m;
            // This check confirms that the remainder step made the shares sum exactly to the
            // expenses passed in.
            var isReconciled = result.Items.Sum(f => f.AllocatedExpenses) == total;

            var valid = isValidItemA && isValidItemB && isValidTotal && isReconciled;

            details = $"ItemA={result.Items[0].TotalLandedCost:N2} ({(isValidItemA ? "PASS" : "FAIL")}); " +
                      $"ItemB={result.Items[1].TotalLandedCost:N2} ({(isValidItemB ? "PASS" : "FAIL")}); " +
                      $"Total={result.TotalLandedCost:N2} ({(isValidTotal ? "PASS" : "FAIL")}); " +
                      $"Reconciliation={(isReconciled ? "PASS" : "FAIL")}";

            return valid;
        }

        public sealed class LetterOfCreditItem
        {
            public int ItemUnitId { get; set; }
            public string ItemCode { get; set; } = string.Empty;
            public string ItemName { get; set; } = string.Empty;
            public string UnitName { get; set; } = string.Empty;
            public decimal Quantity { get; set; }
            public decimal UnitPriceFob { get; set; }
            /// <summary>
            /// Recomputed on every read and rounded to four decimal places.
            /// </summary>
            public decimal TotalFobAmount => Math.Round(Quantity * UnitPriceFob, 4);
            public decimal WeightKg { get; set; }
            public decimal AllocatedExpenses { get; set; }
            /// <summary>
            /// Includes whatever AllocatedExpenses currently holds, so it reflects an allocation
            /// only after AllocateLandedCosts has set it.
            /// </summary>
            public decimal TotalLandedCost => TotalFobAmount + AllocatedExpenses;
            /// <summary>
            /// Yields zero when Quantity is zero or negative, which avoids division by zero.
            /// </summary>
            public decimal UnitLandedCost => Quantity > 0 ? Math.Round(TotalLandedCost / Quantity, 4) : 0m;
        }

        public sealed class LetterOfCreditExpense
        {
            public int ExpenseId { get; set; }
            public string ExpenseType { get; set; } = string.Empty;
            public decimal Amount { get; set; }
            public DateTime ExpenseDate { get; set; }
            public string ReferenceNo { get; set; } = string.Empty;
            public string Notes { get; set; } = string.Empty;
        }

        public sealed class LandedCostAllocationResult
        {
            /// <summary>
            /// Starts as an empty list, so early returns still give callers a list to enumerate.
            /// </summary>
            public List<LetterOfCreditItem> Items { get; set; } = new List<LetterOfCreditItem>();
            public decimal TotalFobAmount { get; set; }
            public decimal TotalExpenses { get; set; }
            public decimal TotalLandedCost { get; set; }
            public CostAllocationMethod Method { get; set; }
        }

        public enum CostAllocationMethod
        {
            /// <summary>
            /// ByValue also serves as the default argument of AllocateLandedCosts.
            /// </summary>
            ByValue = 1,
            ByQuantity = 2,
            ByWeight = 3
        }

        public enum LetterOfCreditType
        {
            Goods = 1,
            CapitalAssets = 2
        }

        public enum LcStatus
        {
            Draft = 0,
            Issued = 1,
            Shipped = 2,
            Received = 3,
            Cancelled = 4
        }
    }
}
