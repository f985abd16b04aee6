using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppClasses.Leases
{
    /// <summary>
    /// IFRS16 - محرك حساب القسط وجدول التأجير وإهلاك حق الاستخدام والذمم.
    /// 
    /// الصيغة المعتمدة:
    ///   الرصيد بعد الدفعة  = الرصيد - الدفعة + الرصيد × معدل الخصم  (معادل: الفوائد تُضاف دائماً للرصيد أولاً)
    ///   فائدة الفترة       = الرصيد الافتتاحي × معدل الخصم
    ///
    /// دالة الربط:
    ///   PV = PMT × [1 - (1+i)^-n] / i   (لحسابات الدفعات المتساوية)
    /// </summary>
    public static class Ifrs16LeaseEngine
    {
        // ================================================================
        //  أنواع البيانات
        // ================================================================

        public sealed class LeaseParameters
        {
            /// <summary>مدة الإيجار بالأشهر.</summary>
            public int LeaseTermMonths { get; set; } = 36;
            /// <summary>تكرار الدفعة (1=شهري, 3=ربع سنوي, 6=نصف سنوي, 12=سنوي).</summary>
            public int PaymentFrequencyMonths { get; set; } = 1;
            /// <summary>قيمة الدفعة الدورية.</summary>
            public decimal PeriodicPayment { get; set; } = 1_000_000m;
            /// <summary>معدل الخصم السنوي بالنسبة المئوية (e.g. 12 = 12%).</summary>
            public decimal AnnualDiscountRatePercent { get; set; } = 12m;
            /// <summary>
            /// معدل الخصم للفترة بالنسبة المئوية.
            /// إن كان صفراً و AnnualDiscountRatePercent > 0:
            ///   معدل الفترة = المعدل السنوي / (12 / freq)
            /// </summary>
            public decimal PeriodicDiscountRatePercent { get; set; } = 1m;

            /// <summary>نوع الدفعة: أقرب مرة كدفعة مقدمة، أو آخر مدة كدفعة مؤخرة.</summary>
            public bool IsAdvance { get; set; } = false;

            /// <summary>تاريخ بداية الإيجار.</summary>
            public DateTime StartDate { get; set; } = DateTime.Today;

            // --- IAS 17 / IFRS 16 Extra Requirements ---
            /// <summary>تكاليف مباشرة أولية: تُضاف لحق الاستخدام.</summary>
            public decimal InitialDirectCosts { get; set; } = 0m;
            /// <summary>حوافز إيجار مستلمة: تُطرح من حق الاستخدام.</summary>
            public decimal LeaseIncentives { get; set; } = 0m;
            /// <summary>التزام تفكيك واستعادة الأصل: يُضاف لحق الاستخدام.</summary>
            public decimal RestorationObligation { get; set; } = 0m;

            // --- IFRS 16 Exemption (Short Term / Low Value) ---
            public bool IsExempt { get; set; } = false;
            public string ExemptionReason { get; set; } = string.Empty;
        }

        public sealed class LeaseScheduleLine
        {
            public int PeriodNumber { get; set; }
            public DateTime DueDate { get; set; }
            public decimal OpeningLiability { get; set; }
            /// <summary>فوائد الفترة = الرصيد الافتتاحي × معدل الخصم.</summary>
            public decimal InterestExpense { get; set; }
            /// <summary>مبلغ الدفعة.</summary>
            public decimal PaymentAmount { get; set; }
            /// <summary>تخفيض التزام الأصل = الدفعة - الفوائد.</summary>
            public decimal PrincipalReduction { get; set; }
            /// <summary>الرصيد الختامي = الرصيد - الدفعة + الفوائد (الفوائد تُضاف أولاً).</summary>
            public decimal ClosingLiability { get; set; }

            /// <summary>الرصيد المتداول: مجموع تخفيضات الأصل للفترات الـ 12 شهر القادمة فقط (IAS 1.69/70).</summary>
            public decimal CurrentPortion { get; set; }
            /// <summary>الرصيد غير المتداول: الباقي من الرصيد.</summary>
            public decimal NonCurrentPortion { get; set; }

            /// <summary>قسط إهلاك حق الاستخدام لهذه الفترة.</summary>
            public decimal DepreciationExpense { get; set; }
            /// <summary>إهلاك أصل حق الاستخدام المتراكم حتى نهاية الفترة.</summary>
            public decimal AccumulatedDepreciation { get; set; }

            // --- ترحيل محاسبي ---
            public bool IsInterestPosted { get; set; } = false;
            /// <summary>
            /// Posting fields keep their unposted defaults; ComputeSchedule never sets them.
            /// </summary>
            public int? InterestRegHeadId { get; set; } = null;
            public bool IsPaymentPosted { get; set; } = false;
            public int? PaymentVoucherId { get; set; } = null;
        }

        public sealed class LeaseScheduleResult
        {
            /// <summary>
            /// One line per payment period, in period order.
            /// </summary>
            public List<LeaseScheduleLine> Lines { get; } = new List<LeaseScheduleLine>();

            /// <summary>القيمة الحالية لالتزام الأصل (Round ≤ 2 عشري).</summary>
            public decimal PresentValue { get; set; }
            /// <summary>التزام الأصل الأولي = PresentValue.</summary>
            public decimal InitialLiability { get; set; }
            /// <summary>تكلفة حق الاستخدام الأولية = PV + تكاليف مباشرة
            /// + التزامات تفكيك - حوافز مستلمة.</summary>
            public decimal InitialRouCost { get; set; }
            /// <summary>قسط الإهلاك الشهري (InitialRouCost / LeaseTerm).</summary>
            public decimal MonthlyDepreciation { get; set; }

            // --- ملخصات ---
            public decimal TotalInterest { get; set; }
            public decimal TotalPayments { get; set; }
            public decimal Year1Interest { get; set; }
            public decimal Year1ClosingLiability { get; set; }
            public decimal Year1CurrentPortion { get; set; }
        }

        // ================================================================
        //  محرك حساب الدفعة وجدول السداد
        // ================================================================

        /// <summary>
        /// يحسب القيمة الحالية لالتزام الإيجار وتكلفة حق الاستخدام
        /// والجدول الدوري المتكرر بالصيغة الموحدة.
        /// </summary>
        public static LeaseScheduleResult ComputeSchedule(LeaseParameters p)
        {
            if (p is null) throw new ArgumentNullException(nameof(p));
            if (p.LeaseTermMonths <= 0) throw new ArgumentException("مدة الإيجار يجب أن تكون أكبر من صفر.", nameof(p));
            // This writes back to the caller's object; a frequency of zero or below is treated as
            // monthly.
            if (p.PaymentFrequencyMonths <= 0) p.PaymentFrequencyMonths = 1;

            var result = new LeaseScheduleResult();

            // Step 1: Check Short-Term Exemption (<= 12 months)
            if (p.LeaseTermMonths <= 12 && string.IsNullOrEmpty(p.ExemptionReason))
            {
                // This also changes the caller's parameters. It only applies when no reason was
                // given, and the schedule is still computed in full for exempt leases.
                p.IsExempt = true;
                p.ExemptionReason = "عقد إيجار قصير الأجل (أقل من أو يساوي 12 شهراً - IFRS 16.6)";
            }

            // Rounds up so a partial final period still gets a payment: 10 months paid quarterly
            // gives ceil(3.33) = 4 periods.
            int periodCount = (int)Math.Ceiling(p.LeaseTermMonths / (double)p.PaymentFrequencyMonths);

            // حساب معدل الخصم الفعلي للفترة
            decimal ratePerPeriod;
            // A positive periodic rate always wins. Because it defaults to 1, the annual rate is
            // only used when the periodic rate is set to zero or below.
            if (p.PeriodicDiscountRatePercent > 0m)
            {
                ratePerPeriod = p.PeriodicDiscountRatePercent / 100m;
            }
            else if (p.AnnualDiscountRatePercent > 0m)
            {
                // The annual rate is split over the periods in a year: 12% paid quarterly gives
                // 0.12 / (12 / 3) = 0.03 per period.
                ratePerPeriod = p.AnnualDiscountRatePercent / 100m / (12m / p.PaymentFrequencyMonths);
            }
            else
            {
                ratePerPeriod = 0m;
            }

            // حساب القيمة الحالية للإيجارات (Present Value) وفقاً للتدفقات المستقبلية
            decimal initialPayment = p.PeriodicPayment; // المدخل المبدئي من المستخدم
            decimal pv = 0m;

            if (ratePerPeriod <= 0m)
            {
                // With no discount rate the present value is the undiscounted sum of all payments.
                pv = initialPayment * periodCount;
            }
            else
            {
                if (!p.IsAdvance)
                {
                    // Formula for ordinary annuity (due at end):
                    // PV = PMT * [1 - (1+i)^-n] / i
                    double monthlyRate = (double)ratePerPeriod;
                    // Math.Pow needs double, so the factor is computed in double and the result
                    // rounded back to 2 decimals. For 1% over 36 periods and a payment of
                    // 1,000,000 this gives 30,107,505.04.
                    double factor = (1 - Math.Pow(1 + monthlyRate, -periodCount)) / monthlyRate;
                    pv = Math.Round((decimal)((double)initialPayment * factor), 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // Formula for annuity due (advance at beginning):
                    // PV = PMT * ([1 - (1+i)^-(n-1)] / i + 1)
                    double monthlyRate = (double)ratePerPeriod;
                    // The first payment is not discounted, so a single period gives factor 1 and
                    // PV equals one payment.
                    double factor = 1 + (periodCount > 1 ? (1 - Math.Pow(1 + monthlyRate, -(periodCount - 1))) / monthlyRate : 0);
                    pv = Math.Round((decimal)((double)initialPayment * factor), 2, MidpointRounding.AwayFromZero);
                }
            }

            result.PresentValue = pv;
            result.InitialLiability = pv;

            // Calculate Initial Right-of-Use Asset (RoU)
            decimal prepaidAmount = pv;
            // PV plus direct costs plus restoration minus incentives; a negative total is clamped
            // to zero just below.
            result.InitialRouCost = prepaidAmount
                + p.InitialDirectCosts
                + p.RestorationObligation
                - p.LeaseIncentives;

            // Ensure non-negative RoU
            if (result.InitialRouCost < 0m) result.InitialRouCost = 0m;

            // Monthly Straight-Line Depreciation
            decimal monthlyDepreciation = p.LeaseTermMonths > 0
                ? Math.Round(result.InitialRouCost / p.LeaseTermMonths, 2, MidpointRounding.AwayFromZero)
                : 0m;
            // For quarterly payments this is three months of depreciation per line.
            decimal periodicDepreciation = monthlyDepreciation * p.PaymentFrequencyMonths;

            result.MonthlyDepreciation = monthlyDepreciation;

            // The liability schedule runs from the present value, not from the right-of-use cost.
            decimal openingBalance = pv;
            decimal totalInterest = 0m;
            decimal totalPaid = 0m;
            decimal accumulatedDepreciation = 0m;
            DateTime periodStart = p.StartDate;

            for (int i = 1; i <= periodCount; i++)
            {
                // Arrears payments fall at the end of each period (i × freq months) and advance
                // payments at its start. AddMonths moves a day that does not exist to the month's
                // last day, e.g. 31 January plus one month.
                var dueDate = periodStart.AddMonths((p.IsAdvance ? (i - 1) : i) * p.PaymentFrequencyMonths);

                decimal interest;
                decimal payment = p.PeriodicPayment;
                decimal principalReduction;
                decimal closingBalance;

                if (!p.IsAdvance)
                {
                    // Due at End of Period
                    interest = Math.Round(openingBalance * ratePerPeriod, 2, MidpointRounding.AwayFromZero);
                    // If interest exceeds the payment, the principal reduction is negative and the
                    // balance grows.
                    principalReduction = Math.Round(payment - interest, 2, MidpointRounding.AwayFromZero);
                    if (i == periodCount)
                    {
                        // On the last arrears period the principal is forced to the whole opening
                        // balance and the payment is recomputed. The closing balance is then
                        // exactly zero, and all rounding drift lands in this final payment, which
                        // can differ from PeriodicPayment.
                        principalReduction = openingBalance;
                        payment = principalReduction + interest;
                        closingBalance = 0m;
                    }
                    else
                    {
                        closingBalance = Math.Round(openingBalance - principalReduction, 2, MidpointRounding.AwayFromZero);
                    }
                }
                else
                {
                    // Due at Start of Period — الدفعة تُسدَّد أولاً ثم تُحسب فائدة الفترة التالية على الرصيد المتبقي
                    decimal balanceS = Math.Max(0m, openingBalance - payment);
                    // In advance mode the payment is taken first and interest accrues on what
                    // remains. The Max above keeps that remainder from going negative, and the
                    // closing balance becomes the next period's opening balance.
                    interest = Math.Round(balanceS * ratePerPeriod, 2, MidpointRounding.AwayFromZero);
                    principalReduction = Math.Round(payment - interest, 2, MidpointRounding.AwayFromZero);
                    closingBalance = Math.Round(balanceS + interest, 2, MidpointRounding.AwayFromZero);
                }



                decimal previousAccumulatedDepreciation = accumulatedDepreciation;
                accumulatedDepreciation = Math.Min(
                    result.InitialRouCost,
                    Math.Round(accumulatedDepreciation + periodicDepreciation, 2,
                        MidpointRounding.AwayFromZero));

                // The final period sets accumulated depreciation to the full right-of-use cost,
                // which absorbs rounding. The cap above stops earlier periods overshooting when
                // periodCount times frequency exceeds the term.
                if (i == periodCount) accumulatedDepreciation = result.InitialRouCost;
                var line = new LeaseScheduleLine
                {
                    PeriodNumber = i,
                    DueDate = dueDate,
                    OpeningLiability = openingBalance,
                    InterestExpense = interest,
                    PaymentAmount = payment,
                    PrincipalReduction = principalReduction,
                    ClosingLiability = closingBalance,
                    DepreciationExpense = accumulatedDepreciation - previousAccumulatedDepreciation,
                    AccumulatedDepreciation = accumulatedDepreciation,
                };

                result.Lines.Add(line);
                totalInterest += interest;
                // In arrears mode this includes the adjusted last payment.
                totalPaid += payment;
                openingBalance = closingBalance;
            }

            result.TotalInterest = totalInterest;
            result.TotalPayments = totalPaid;

            // --- تصنيف الأرصدة المتداولة / غير المتداولة (IAS 1.69/70) ---
            // CurrentPortion = مجموع اختزالات الأصل للفترات التالية ضمن سنة واحدة بعد الفترة الحالية
            int periodsInOneYear = Math.Max(1, 12 / p.PaymentFrequencyMonths);
            // The current portion of line i is the principal repaid in the following
            // periodsInOneYear lines, capped at line i's closing balance. The last line has no
            // later lines, so its current portion is zero.
            for (int i = 0; i < result.Lines.Count; i++)
            {
                decimal sumPrincipalNext12 = 0m;
                // This is an exclusive bound: for monthly payments it covers lines i+1 through
                // i+12.
                int nextEnd = Math.Min(result.Lines.Count, i + 1 + periodsInOneYear);
                for (int j = i + 1; j < nextEnd; j++)
                    sumPrincipalNext12 += result.Lines[j].PrincipalReduction;

                // CurrentPortion لا يتجاوز الرصيد الختامي الحالي
                decimal curr = Math.Min(result.Lines[i].ClosingLiability, sumPrincipalNext12);
                result.Lines[i].CurrentPortion = Math.Round(curr, 2, MidpointRounding.AwayFromZero);
                result.Lines[i].NonCurrentPortion = Math.Round(
                    Math.Max(0m, result.Lines[i].ClosingLiability - result.Lines[i].CurrentPortion),
                    2, MidpointRounding.AwayFromZero);
            }

            // ملخص السنة الأولى (أول 12/freq فترة)
            int year1Periods = Math.Min(result.Lines.Count, 12 / p.PaymentFrequencyMonths);
            // 12 / frequency uses integer division, so a frequency above 12 gives zero periods and
            // the year-one summaries stay zero.
            if (year1Periods > 0)
            {
                result.Year1Interest = result.Lines.Take(year1Periods).Sum(l => l.InterestExpense);
                result.Year1ClosingLiability = result.Lines[year1Periods - 1].ClosingLiability;
                result.Year1CurrentPortion = result.Lines[year1Periods - 1].CurrentPortion;
            }

            return result;
        }

        // ================================================================
        //  اختبار المثال المرجعي (36 شهر)
        // ================================================================

        public static bool ValidateGoldenExample(out string report)
        {
            // The explicit 1% periodic rate takes precedence over the 12% annual rate.
            var p = new LeaseParameters
            {
                LeaseTermMonths = 36,
                PaymentFrequencyMonths = 1,
                PeriodicPayment = 1_000_000m,
                AnnualDiscountRatePercent = 12m,
                PeriodicDiscountRatePercent = 1.0m, // 12% / 12 = 1%
                IsAdvance = false,
                InitialDirectCosts = 0m,
                LeaseIncentives = 0m,
                RestorationObligation = 0m
            };

            var result = ComputeSchedule(p);

            // القيم المتوقعة
            var expectedPV = 30107505.04m;
            var expectedInterest = 301075.05m;
            var expectedPrincipal = 698924.95m;
            var expectedRoUDepreciation = 836319.58m;
            var expectedClosingLiability = 21243387.26m;
            var expectedCurrentPortion = 9988309.78m;
            var expectedYear1Interest = 3135882.22m;

            // Each check allows a difference of up to 0.05 for rounding.
            bool pvOk = Math.Abs(result.PresentValue - expectedPV) <= 0.05m;
            // 30,107,505.04 × 1% = 301,075.05 interest, and 1,000,000 − 301,075.05 = 698,924.95
            // principal.
            bool interestOk = Math.Abs(result.Lines[0].InterestExpense - expectedInterest) <= 0.05m;
            bool principalOk = Math.Abs(result.Lines[0].PrincipalReduction - expectedPrincipal) <= 0.05m;
            // 30,107,505.04 / 36 = 836,319.58 monthly depreciation, which equals the period charge
            // at monthly frequency.
            bool depOk = Math.Abs(result.Lines[0].DepreciationExpense - expectedRoUDepreciation) <= 0.05m;
            bool closeOk = Math.Abs(result.Year1ClosingLiability - expectedClosingLiability) <= 0.05m;
            bool currentOk = Math.Abs(result.Year1CurrentPortion - expectedCurrentPortion) <= 0.05m;
            bool year1InterestOk = Math.Abs(result.Year1Interest - expectedYear1Interest) <= 0.05m;
            bool allOk = pvOk && interestOk && principalOk && depOk && closeOk && currentOk && year1InterestOk;

            // Invariant culture keeps N2 output comma-grouped with a dot decimal, whatever the UI
            // culture.
            report = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "1. Present Value: {0:N2} (Expected: 30,107,505.04)  {1}\r\n" +
                "2. Interest P1: {2:N2} (Expected: 301,075.05)      {3}\r\n" +
                "3. Principal P1: {4:N2} (Expected: 698,924.95)     {5}\r\n" +
                "4. RoU Depreciation: {6:N2} (Expected: 836,319.58) {7}\r\n" +
                "5. Closing Liability Year1: {8:N2} (Expected: 21,243,387.26) {9}\r\n" +
                "6. Current Portion Next 12 Mo: {10:N2} (Expected: 9,988,309.78) {11}\r\n" +
                "7. Total Interest Year1: {12:N2} (Expected: 3,135,882.22) {13}",
                result.PresentValue, pvOk ? "✓" : "✗",
                result.Lines[0].InterestExpense, interestOk ? "✓" : "✗",
                result.Lines[0].PrincipalReduction, principalOk ? "✓" : "✗",
                result.Lines[0].DepreciationExpense, depOk ? "✓" : "✗",
                result.Year1ClosingLiability, closeOk ? "✓" : "✗",
                result.Year1CurrentPortion, currentOk ? "✓" : "✗",
                result.Year1Interest, year1InterestOk ? "✓" : "✗");

            return allOk;
        }
    }
}
