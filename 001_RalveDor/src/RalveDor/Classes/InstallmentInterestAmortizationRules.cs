/*
 * Spreads an installment's interest over monthly slices, either evenly over a given number of
 * months or along an effective-interest curve fitted to dated cash flows. Both builders round each
 * slice to MoneyDecimals places. The last slice absorbs the rounding difference, so the slices add
 * up to the rounded interest. The effective builder checks that total and returns false with an
 * empty list instead of a partial schedule. The other helpers compare year-month periods, sum
 * slices, clamp the amount still to recognize at zero and format period labels.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.Classes
{
    /// <summary>
    /// قواعد توزيع فوائد التقسيط: توزيع متساوٍ، أو جدول شهري وفق العائد الفعال
    /// مع بقاء المجموع مساوياً للفوائد.
    /// </summary>
    public static class InstallmentInterestAmortizationRules
    {
        /// <summary>
        /// Every rounding here uses three decimals with midpoint away from zero, so 0.0005 becomes
        /// 0.001.
        /// </summary>
        public const int MoneyDecimals = 3;

        /// <summary>أقصى أفق بالأشهر لتفادٍ عن حلقات لا نهائية عند بيانات تالفة.</summary>
        public const int MaxHorizonMonths = 600;

        /// <summary>شريحة شهرية للفوائد.</summary>
        public sealed class Slice
        {
            /// <summary>
            /// In the effective schedule this is the month offset from the invoice month, so
            /// numbers skip where a month had no expense.
            /// </summary>
            public int SeqNo;
            public int Year;
            public int Month;
            public decimal AmountBC;
        }

        /// <summary>
        /// توزيع متساوٍ: فائدة / عدد الأقساط، والفرق على الشريحة الأخيرة.
        /// </summary>
        public static List<Slice> BuildSchedule(decimal interestBC, int monthsCount, DateTime firstPeriod)
        {
            var slices = new List<Slice>();
            // The month count is checked before the interest, so a bad count throws even when the
            // interest is zero. Zero or negative interest with a valid count gives an empty list.
            if (monthsCount <= 0)
            {
                throw new InvalidOperationException(Res.IPPrevInterestMisplacedFields);
            }

            if (interestBC <= 0m)
            {
                return slices;
            }

            // Example: 100 over 3 months gives 33.333 for the first two slices and 100 - 66.666 =
            // 33.334 for the last, totalling exactly 100.
            decimal perMonth = Math.Round(interestBC / monthsCount, MoneyDecimals, MidpointRounding.AwayFromZero);
            decimal allocated = 0m;
            for (int i = 0; i < monthsCount; i++)
            {
                // Periods step by calendar month from the first period. AddMonths may clamp the
                // day, but only Year and Month are stored.
                DateTime period = firstPeriod.Date.AddMonths(i);
                decimal amount = i == monthsCount - 1
                    ? Math.Round(interestBC - allocated, MoneyDecimals, MidpointRounding.AwayFromZero)
                    : perMonth;
                allocated += amount;
                slices.Add(new Slice
                {
                    SeqNo = i + 1,
                    Year = period.Year,
                    Month = period.Month,
                    AmountBC = amount
                });
            }

            return slices;
        }

        /// <summary>مفتاح زمني صحيح للمقارنة بين السنة والشهر.</summary>
        public static int MonthIndex(DateTime date)
        {
            // Counts months from year 0, so subtracting two keys gives a month distance across
            // year ends: December of one year and January of the next differ by 1.
            return date.Year * 12 + (date.Month - 1);
        }

        /// <summary>
        /// جدول شهري وفق العائد الفعال: يُحسب المعدل الشهري الذي تساوي عنده القيمة الحالية
        /// للتدفقات أصل المبلغ، ثم تُحمَّل فائدة كل شهر على الرصيد المتبقي.
        /// الأشهر تُحسب من شهر الفاتورة. يرجع false عندما لا يمكن بناء الجدول
        /// أو لا يطابق مجموعه الفوائد.
        /// </summary>
        public static bool TryBuildEffectiveInterestSchedule(
            decimal interestBC,
            IList<Flow> flows,
            DateTime invoiceDate,
            out List<Slice> slices)
        {
            slices = new List<Slice>();
            // The out list stays non-null and empty on every false return.
            if (interestBC <= 0m || flows == null || flows.Count == 0)
            {
                return false;
            }

            int anchor = MonthIndex(invoiceDate);
            int count = flows.Count;
            int[] offset = new int[count];
            double[] amount = new double[count];
            decimal totalFlows = 0m;
            decimal firstYearTotal = 0m;
            int horizon = 0;
            for (int i = 0; i < count; i++)
            {
                Flow flow = flows[i];
                // A null or negative flow rejects the whole schedule instead of skipping that
                // flow.
                if (flow == null || flow.AmountBC < 0m)
                {
                    return false;
                }

                // Flows dated before the invoice month are clamped to offset 0 and count as due in
                // the invoice month.
                offset[i] = Math.Max(0, MonthIndex(flow.DueDate) - anchor);
                amount[i] = (double)flow.AmountBC;
                totalFlows += flow.AmountBC;
                // Offset-0 flows are held apart; they reduce the opening balance before any
                // interest accrues.
                if (offset[i] == 0)
                {
                    firstYearTotal += flow.AmountBC;
                }

                if (offset[i] > horizon)
                {
                    horizon = offset[i];
                }
            }

            // The target is the principal, total flows minus interest. For example, 3 flows of 400
            // with interest 200 give 1000.
            decimal target = Math.Round(totalFlows - interestBC, MoneyDecimals, MidpointRounding.AwayFromZero);
            // Returns false when every flow falls in the invoice month, the last flow lies beyond
            // MaxHorizonMonths, interest is at least the total flows, or invoice-month flows
            // already cover the principal, leaving no balance to accrue on.
            if (horizon <= 0 || horizon > MaxHorizonMonths || target <= 0m || firstYearTotal >= target)
            {
                return false;
            }

            // القيمة الحالية للتدفقات تتناقص مع r، فيُبحث عن الجذر بالتنصيف.
            Func<double, double> pvGap = r =>
            {
                // The gap is positive while r is too low; the root is the monthly rate at which
                // the discounted flows equal the target.
                double pv = 0.0;
                for (int i = 0; i < count; i++)
                {
                    pv += amount[i] / Math.Pow(1.0 + r, offset[i]);
                }

                return pv - (double)target;
            };
            // At r = 0 the gap is total flows minus target, roughly the interest, which is
            // positive, so 0 is a valid lower bound.
            double lo = 0.0;
            double hi = 1.0;
            int guard = 0;
            // Doubles the upper bound up to 60 times until the gap is no longer positive.
            while (pvGap(hi) > 0.0 && guard++ < 60)
            {
                hi *= 2.0;
            }

            // If even the last doubling leaves the gap positive, no bracketing rate was found.
            if (pvGap(hi) > 0.0)
            {
                return false;
            }

            // 200 halvings narrow the bracket to the limit of double precision, so the midpoint
            // serves as the converged rate.
            for (int i = 0; i < 200; i++)
            {
                double mid = (lo + hi) / 2.0;
                if (pvGap(mid) > 0.0)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            decimal r2 = (decimal)((lo + hi) / 2.0);
            // The opening balance is the principal less invoice-month flows. For example, 1000
            // with nothing paid up front at r2 = 0.02 gives 20.000 expense in month 1.
            decimal remainingExpense = target - firstYearTotal;
            decimal allocated = 0m;
            // Month 1 is dated to the invoice month itself, and month m to m - 1 months after it.
            DateTime firstMonth = new DateTime(invoiceDate.Year, invoiceDate.Month, 1);
            for (int month = 1; month <= horizon; month++)
            {
                bool last = month == horizon;
                decimal share = Math.Round(remainingExpense * r2, MoneyDecimals, MidpointRounding.AwayFromZero);
                decimal expense = last
                    ? Math.Round(interestBC - allocated, MoneyDecimals, MidpointRounding.AwayFromZero)
                    : share;
                // A negative expense, or a last-month balancing amount that differs from the
                // rate-based share by more than 0.0005 per month plus 0.01, discards the schedule.
                // A 12-month horizon allows up to 0.016.
                if (expense < 0m || (last && Math.Abs(expense - share) > 0.0005m * horizon + 0.01m))
                {
                    slices.Clear();
                    return false;
                }

                allocated += expense;
                decimal monthFlows = 0m;
                for (int i = 0; i < count; i++)
                {
                    if (offset[i] == month)
                    {
                        monthFlows += flows[i].AmountBC;
                    }
                }

                // The balance grows by the month's expense and falls by the flows due at that
                // offset.
                remainingExpense = remainingExpense + expense - monthFlows;
                // Months with zero expense produce no slice.
                if (expense > 0m)
                {
                    DateTime period = firstMonth.AddMonths(month - 1);
                    slices.Add(new Slice
                    {
                        SeqNo = month,
                        Year = period.Year,
                        Month = period.Month,
                        AmountBC = expense
                    });
                }
            }

            // Compares against the rounded interest; any mismatch clears the list before returning
            // false.
            if (SumOf(slices) != Math.Round(interestBC, MoneyDecimals, MidpointRounding.AwayFromZero))
            {
                slices.Clear();
                return false;
            }

            return true;
        }

        /// <summary>مجموع الشرائح بعد التقريب.</summary>
        public static decimal SumOf(IEnumerable<Slice> slices)
        {
            // A null input gives 0. The sum is rounded once, at the end.
            decimal sum = 0m;
            if (slices != null)
            {
                foreach (Slice slice in slices)
                {
                    sum += slice.AmountBC;
                }
            }

            return Math.Round(sum, MoneyDecimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>مفتاح زمني صحيح للمقارنة: السنة مع الشهر.</summary>
        public static int PeriodKey(int year, int month)
        {
            // year * 100 + month sorts periods correctly while month stays within 1 to 12, but
            // unlike MonthIndex the difference of two keys is not a month count.
            return year * 100 + month;
        }

        /// <summary>هل الشريحة مستحقة حتى الفترة المحددة (شاملاً)؟</summary>
        public static bool IsDueUpTo(int sliceYear, int sliceMonth, int upToYear, int upToMonth)
        {
            return PeriodKey(sliceYear, sliceMonth) <= PeriodKey(upToYear, upToMonth);
        }

        /// <summary>المتبقي بعد ما أُطفئ سابقاً (لا يرجع أبداً بالسالب).</summary>
        public static decimal RemainingToRecognize(decimal interestBC, decimal alreadyAmortizedBC)
        {
            // For example, interest 100 with 120 already amortized returns 0, not -20.
            decimal remaining = Math.Round(interestBC - alreadyAmortizedBC, MoneyDecimals, MidpointRounding.AwayFromZero);
            return remaining > 0m ? remaining : 0m;
        }

        /// <summary>وصف العرض للسنة والشهر.</summary>
        public static string PeriodLabel(int year, int month)
        {
            return MelroliaCalendarNames.MonthYear(year, month);
        }

        /// <summary>تدفق نقدي مستقبلي لحساب العائد الفعال للجدول الشهري.</summary>
        public sealed class Flow
        {
            /// <summary>
            /// A negative amount makes TryBuildEffectiveInterestSchedule return false.
            /// </summary>
            public DateTime DueDate;
            public decimal AmountBC;
        }
    }
}
