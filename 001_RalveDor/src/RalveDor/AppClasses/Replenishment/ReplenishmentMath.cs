using System;

namespace RalveDor.AppClasses.Replenishment
{
    /// <summary>
    /// Pure, deterministic calculation core for the replenishment engine. It has no
    /// database, UI or file-system dependency, which keeps every edge case directly
    /// unit-testable. Callers are responsible for excluding non-consumption invoice
    /// kinds from the consumed-quantity input.
    /// </summary>
    public static class ReplenishmentMath
    {
        public sealed class Input
        {
            /// <summary>Sold quantity net of returns.</summary>
            public decimal ConsumedQty;
            public int WindowDays;
            /// <summary>Calendar days inside the window that actually had sales data.</summary>
            public int ActiveDays;
            public decimal OnHandQty;
            public decimal OnOrderQty;
            public decimal ReservedQty;
            /// <summary>Whether reserved quantity is subtracted from available stock.</summary>
            public bool DeductReserved = true;
            public int LeadTimeDays;
            public int SafetyDays;
            public int CoverageDays;
            public decimal MinOrderQty;
            public decimal OrderMultiple;
            /// <summary>Estimated arrival of the earliest incoming shipment, if any.</summary>
            public DateTime? NextArrivalDate;
            public DateTime Today;
        }

        public sealed class Output
        {
            public decimal AvgDailyUsage;
            public decimal AvailableQty;
            public decimal SafetyStockQty;
            public decimal ReorderPointQty;
            /// <summary>Null when there is no usage history to project from.</summary>
            public DateTime? ProjectedStockoutDate;
            public decimal SuggestedQty;
            public int Urgency;
            public string ReasonText = string.Empty;
        }

        /// <summary>
        /// Clamps the analysed active days into [1, windowDays]. Zero or negative
        /// history falls back to the full window so "no sales ≠ no demand".
        /// </summary>
        public static int NormalizeActiveDays(int activeDays, int windowDays)
        {
            // A window below 1 becomes 1, so the result is always at least 1 and the division in
            // Compute never hits zero.
            if (windowDays < 1) windowDays = 1;
            if (activeDays < 1) return windowDays;
            if (activeDays > windowDays) return windowDays;
            return activeDays;
        }

        /// <summary>
        /// Rounds quantity up to the supplier's order multiple, then up to the minimum
        /// order quantity. A zero or negative multiple/MOQ is treated as "no constraint".
        /// Negative demand always suggests zero.
        /// </summary>
        public static decimal ApplyOrderConstraints(decimal qty, decimal orderMultiple, decimal minOrderQty)
        {
            if (qty <= 0m) return 0m;
            // The multiple is reapplied after the minimum so the result stays on a multiple. For
            // example, qty 7 with multiple 5 gives 10, and with a minimum of 12 it becomes 15.
            if (orderMultiple > 0m) qty = Math.Ceiling(qty / orderMultiple) * orderMultiple;
            if (minOrderQty > 0m && qty < minOrderQty)
            {
                qty = minOrderQty;
                if (orderMultiple > 0m) qty = Math.Ceiling(qty / orderMultiple) * orderMultiple;
            }
            return qty;
        }

        public static Output Compute(Input input)
        {
            if (input == null) throw new ArgumentNullException("input");
            Output output = new Output();

            int denom = NormalizeActiveDays(input.ActiveDays, input.WindowDays);
            // Returns exceeding sales clamp to zero usage, which leads to the no-suggestion exit.
            decimal consumed = input.ConsumedQty < 0m ? 0m : input.ConsumedQty;
            output.AvgDailyUsage = denom > 0 ? consumed / denom : 0m;

            decimal reserved = input.DeductReserved ? input.ReservedQty : 0m;
            // Available stock includes stock on order, while the stockout projection uses only
            // on-hand stock minus reserved.
            output.AvailableQty = input.OnHandQty + input.OnOrderQty - reserved;
            decimal effectiveOnHand = input.OnHandQty - reserved;

            output.SafetyStockQty = output.AvgDailyUsage * input.SafetyDays;
            // For example, usage 2/day with lead 30 and safety 10 gives safety stock 20 and a
            // reorder point of 80.
            output.ReorderPointQty = output.AvgDailyUsage * input.LeadTimeDays + output.SafetyStockQty;

            // This exit leaves the stockout date null, so the day arithmetic below always has a
            // date.
            if (output.AvgDailyUsage <= 0m)
            {
                output.ProjectedStockoutDate = null;
                output.SuggestedQty = 0m;
                output.Urgency = DaqiqReplenishment.UrgencyCovered;
                output.ReasonText = "مصرف میانگین صفر؛ نیازی به پیشنهاد خرید ناشی از بازه فعلی تشخیص داده نشد.";
                return output;
            }

            // Projected depletion of the remaining on-hand stock. The estimate is capped
            // at the end of a ten-year comparison horizon, which is effectively "beyond
            // the commercial horizon" without overflowing date arithmetic.
            if (effectiveOnHand <= 0m)
            {
                output.ProjectedStockoutDate = input.Today;
            }
            else
            {
                decimal daysLeft = effectiveOnHand / output.AvgDailyUsage;
                // For example, 100 units on hand at 2/day runs out on Today+50. Anything above
                // 3650 days is capped there.
                double maxDays = daysLeft > new decimal(3650) ? 3650.0 : (double)daysLeft;
                output.ProjectedStockoutDate = input.Today.Date.AddDays(Math.Floor(maxDays));
            }

            // For example, usage 2, lead 30, coverage 60 and safety stock 20 give a target of 200.
            // With 150 available, the shortfall is 50.
            decimal target = output.AvgDailyUsage * (input.LeadTimeDays + input.CoverageDays) + output.SafetyStockQty;
            decimal shortfall = target - output.AvailableQty;
            // Stock on order with no arrival date is not counted against the target.
            if (input.OnOrderQty > 0m && !input.NextArrivalDate.HasValue)
            {
                shortfall = target - effectiveOnHand;
            }
            output.SuggestedQty = ApplyOrderConstraints(shortfall, input.OrderMultiple, input.MinOrderQty);

            int daysToDepletion = output.ProjectedStockoutDate.HasValue
                ? (int)Math.Floor((output.ProjectedStockoutDate.Value.Date - input.Today.Date).TotalDays)
                : int.MaxValue;

            // With an arrival date, only arrival versus depletion decides, and the lead-time and
            // reorder-point checks are skipped. An arrival date of today or earlier ends as
            // covered unless the shipment is overdue and stock is already exhausted.
            if (input.NextArrivalDate.HasValue)
            {
                int daysToArrival = (int)Math.Floor((input.NextArrivalDate.Value.Date - input.Today.Date).TotalDays);
                if (daysToDepletion < daysToArrival || (daysToArrival < 0 && daysToDepletion <= 0))
                {
                    output.Urgency = DaqiqReplenishment.UrgencyStockoutBeforeArrival;
                    output.ReasonText = "خطر کسری پیش از رسیدن: موجودی فعلی طی "
                        + daysToDepletion + " روز تمام می‌شود و برآورد رسیدن محموله "
                        + daysToArrival + " روز دیگر است (" + (daysToArrival - daysToDepletion) + " روز فاصله).";
                    return output;
                }
                // A shipment is already scheduled to arrive before stock is projected
                // to run out. No additional demand is suggested.
                output.Urgency = DaqiqReplenishment.UrgencyCovered;
                output.SuggestedQty = 0m;
                output.ReasonText = "محموله در راه طی " + daysToArrival
                    + " روز می‌رسد و موجودی فعلی تا " + daysToDepletion
                    + " روز کافی است؛ پیشنهاد خرید تازه‌ای وجود ندارد.";
                return output;
            }

            // Without an arrival date, urgency is decided in order: depletion within the lead
            // time, then the reorder point, then covered. Only the covered outcome zeroes the
            // suggestion.
            if (daysToDepletion < input.LeadTimeDays)
            {
                output.Urgency = DaqiqReplenishment.UrgencyStockoutBeforeArrival;
                output.ReasonText = "خطر کسری پیش از رسیدن: موجودی فعلی طی " + daysToDepletion
                    + " روز تمام می‌شود و مهلت تامین " + input.LeadTimeDays
                    + " روز است؛ فاصله " + (input.LeadTimeDays - daysToDepletion) + " روز است.";
                return output;
            }
            if ((input.OnOrderQty > 0m ? effectiveOnHand : output.AvailableQty) <= output.ReorderPointQty)
            {
                output.Urgency = DaqiqReplenishment.UrgencyEdge;
                output.ReasonText = "به سطح نقطه سفارش می‌رسد: موجودی فعلی طی " + daysToDepletion
                    + " روز تمام می‌شود و مهلت تامین " + input.LeadTimeDays + " روز است.";
                return output;
            }

            output.Urgency = DaqiqReplenishment.UrgencyCovered;
            output.SuggestedQty = 0m;
            output.ReasonText = "پوشش موجودی فعلی " + daysToDepletion
                + " روز است.";
            return output;
        }
    }
}
