/*
 * Models investment property valuations, register rows per property, transfers, rental results and
 * a disclosure report, and supplies static calculations over them. InvestmentPropertyEngine
 * computes carrying amount as cost less depreciation and impairment, floored at zero. It also
 * computes the fair value surplus against that amount and the change in fair value when the
 * capitalisation rate shifts. ValidateValuation checks a valuation before it is used.
 * RunGoldenTestUasC3020 chains the calculations and validation on fixed figures and returns false
 * with a message at the first mismatch; the model classes share no state, and their derived
 * properties recompute on every read.
 */
using System;
using System.Globalization;

namespace RalveDor.AppClasses.Assets
{
    /// <summary>
    /// One fair value measurement of a property. CarryingAmount is stored rather than derived, so
    /// the caller must set it, as the golden test does from CalculateCarryingAmount; otherwise both
    /// surplus properties compare against zero.
    /// </summary>
    public sealed class InvestmentPropertyValuation
    {
        public long ValuationId { get; set; }
        public int AssetId { get; set; }
        public string AssetCode { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        /// <summary>
        /// ValuationDate and CreatedAt take their defaults when the object is constructed: the date
        /// only for the first, the full clock time for the second.
        /// </summary>
        public DateTime ValuationDate { get; set; } = DateTime.Today;

        public decimal FairValue { get; set; }
        public decimal Cost { get; set; }
        public decimal AccumulatedDepreciation { get; set; }
        public decimal Impairment { get; set; }
        public decimal CarryingAmount { get; set; }
        /// <summary>
        /// Positive for a surplus and negative for a deficit; for example, fair value 400 against
        /// carrying amount 450 gives -50.
        /// </summary>
        public decimal FairValueSurplusDeficit => FairValue - CarryingAmount;
        /// <summary>
        /// Returns 0 instead of dividing when CarryingAmount is zero or negative; 620 against 450
        /// gives 170 / 450 * 100, about 37.78.
        /// </summary>
        public decimal FairValueSurplusPercentage =>
            CarryingAmount > 0m ? (FairValue - CarryingAmount) / CarryingAmount * 100m : 0m;

        public string ValuerName { get; set; } = string.Empty;
        public bool IsIndependentValuer { get; set; } = true;
        public string ValuationApproach { get; set; } = "بازار/عایدی/بهای تمام‌شده";
        /// <summary>
        /// Defaults to Level3, which ValidateValuation pairs with a required SignificantInputs
        /// text.
        /// </summary>
        public ValuationHierarchyLevel HierarchyLevel { get; set; } = ValuationHierarchyLevel.Level3;

        public string SignificantInputs { get; set; } = string.Empty;
        public string UnobservableInputs { get; set; } = string.Empty;
        /// <summary>
        /// The rate fields are nullable so an unmeasured input stays distinct from zero; the golden
        /// test stores CapRate as a percentage, 8.5 rather than 0.085.
        /// </summary>
        public decimal? DiscountRate { get; set; }
        public decimal? CapRate { get; set; }
        public decimal? RentalYield { get; set; }
        public decimal? OccupancyRate { get; set; }
        public string SensitivityAnalysis { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public int? UserId { get; set; }
    }

    /// <summary>
    /// A register row for one property joined with its class, its asset account and its latest
    /// valuation; carrying amount and surplus are derived here instead of stored.
    /// </summary>
    public sealed class InvestmentPropertyItem
    {
        public int AssetId { get; set; }
        public string AssetCode { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        /// <summary>Code and name, as the valuation screen lists the properties.</summary>
        public string AssetDisplay => AssetCode + " - " + AssetName;
        public int AssetClassId { get; set; }
        public string ClassCode { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        public int AssetAccountId { get; set; }
        public string AssetAccountCode { get; set; } = string.Empty;
        public string AssetAccountName { get; set; } = string.Empty;
        public DateTime AcquisitionDate { get; set; }
        public decimal Cost { get; set; }
        public decimal AccumulatedDepreciation { get; set; }
        public decimal Impairment { get; set; }
        /// <summary>
        /// Uses the same formula as CalculateCarryingAmount but without its negative-input checks;
        /// the floor still keeps the result at zero or above, so cost 100, depreciation 80 and
        /// impairment 30 give 0.
        /// </summary>
        public decimal CarryingAmount => Math.Max(0m, Cost - AccumulatedDepreciation - Impairment);

        public DateTime? LastValuationDate { get; set; }
        public decimal LastFairValue { get; set; }
        public ValuationHierarchyLevel? LastHierarchyLevel { get; set; }
        public string LastValuationApproach { get; set; } = string.Empty;
        public string LastValuerName { get; set; } = string.Empty;
        public bool LastIsIndependentValuer { get; set; }
        /// <summary>
        /// A LastFairValue of zero is read as no valuation yet and yields 0, instead of reporting
        /// the whole carrying amount as a deficit.
        /// </summary>
        public decimal FairValueSurplusDeficit => LastFairValue > 0m ? LastFairValue - CarryingAmount : 0m;
        /// <summary>
        /// Both guards must pass: a positive carrying amount to divide by and a recorded fair
        /// value.
        /// </summary>
        public decimal FairValueSurplusPercentage => CarryingAmount > 0m && LastFairValue > 0m
            ? (LastFairValue - CarryingAmount) / CarryingAmount * 100m
            : 0m;

        public string SignificantInputs { get; set; } = string.Empty;
        public string UnobservableInputs { get; set; } = string.Empty;
        public string SensitivityNotes { get; set; } = string.Empty;
        public string Status { get; set; } = "فعال";
    }

    /// <summary>
    /// One transfer event moving an amount between two accounts, which are identified by their
    /// codes.
    /// </summary>
    public sealed class InvestmentPropertyTransfer
    {
        public long EventId { get; set; }
        public int AssetId { get; set; }
        public string AssetCode { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public DateTime EffectiveDate { get; set; }
        public decimal Amount { get; set; }
        public string TransferDirection { get; set; } = string.Empty;
        public string FromAccountCode { get; set; } = string.Empty;
        public string ToAccountCode { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public int? RegHeadId { get; set; }
    }

    public sealed class InvestmentPropertyOperatingResult
    {
        public decimal RentalIncome { get; set; }
        public decimal DirectOperatingExpensesLeased { get; set; }
        public decimal DirectOperatingExpensesVacant { get; set; }
        /// <summary>
        /// Both expense kinds are subtracted from income; income 100, leased expenses 30 and vacant
        /// expenses 10 give 60.
        /// </summary>
        public decimal NetRentalResult => RentalIncome - (DirectOperatingExpensesLeased + DirectOperatingExpensesVacant);
    }

    /// <summary>
    /// The totals are set by the caller; only TotalFairValueSurplusDeficit is derived from them.
    /// </summary>
    public sealed class InvestmentPropertyDisclosureReport
    {
        public string CompanyName { get; set; } = string.Empty;
        public DateTime AsOfDate { get; set; }
        public int FiscalYearId { get; set; }
        public InvestmentPropertyAccountingPolicy AccountingPolicy { get; set; }

        public decimal TotalCost { get; set; }
        public decimal TotalAccumulatedDepreciation { get; set; }
        public decimal TotalImpairment { get; set; }
        public decimal TotalCarryingAmount { get; set; }
        public decimal TotalFairValue { get; set; }
        public decimal TotalFairValueSurplusDeficit => TotalFairValue - TotalCarryingAmount;

        public decimal Level1FairValueTotal { get; set; }
        public decimal Level2FairValueTotal { get; set; }
        public decimal Level3FairValueTotal { get; set; }

        /// <summary>
        /// The two lists are get-only and created with the report, so callers fill them with Add
        /// rather than replacing them.
        /// </summary>
        public System.Collections.Generic.List<InvestmentPropertyItem> Properties { get; } = new System.Collections.Generic.List<InvestmentPropertyItem>();
        public InvestmentPropertyOperatingResult OperatingResult { get; set; } = new InvestmentPropertyOperatingResult();
        public System.Collections.Generic.List<InvestmentPropertyTransfer> Transfers { get; } = new System.Collections.Generic.List<InvestmentPropertyTransfer>();
    }

    public static class InvestmentPropertyEngine
    {
        /// <summary>
        /// Rejects any negative input with ArgumentOutOfRangeException, then floors the result at
        /// zero so depreciation plus impairment above cost cannot produce a negative carrying
        /// amount.
        /// </summary>
        public static decimal CalculateCarryingAmount(decimal cost, decimal accumulatedDepreciation, decimal impairment)
        {
            if (cost < 0m) throw new ArgumentOutOfRangeException(nameof(cost));
            if (accumulatedDepreciation < 0m) throw new ArgumentOutOfRangeException(nameof(accumulatedDepreciation));
            if (impairment < 0m) throw new ArgumentOutOfRangeException(nameof(impairment));

            return Math.Max(0m, cost - accumulatedDepreciation - impairment);
        }

        /// <summary>
        /// Inputs must be non-negative, but the result is not floored, so a fair value below the
        /// carrying amount returns a negative deficit.
        /// </summary>
        public static decimal CalculateFairValueSurplus(decimal fairValue, decimal carryingAmount)
        {
            if (fairValue < 0m) throw new ArgumentOutOfRangeException(nameof(fairValue));
            if (carryingAmount < 0m) throw new ArgumentOutOfRangeException(nameof(carryingAmount));

            return fairValue - carryingAmount;
        }

        /// <summary>
        /// محاسبه حساسیت ارزش منصفانه نسبت به تغییر نرخ سرمایه‌سازی
        /// </summary>
        public static (decimal sensitivityValue, decimal deltaValue) CalculateSensitivity(decimal baseFairValue, decimal baseCapRatePercent, decimal deltaRatePercent)
        {
            // With a non-positive value or base rate there is nothing to scale, so the base value
            // comes back unchanged with zero change.
            if (baseFairValue <= 0m || baseCapRatePercent <= 0m)
                return (baseFairValue, 0m);

            decimal capRate = baseCapRatePercent / 100m;
            // Percent inputs become fractions, and deltaRatePercent may be negative. A new rate at
            // or below 0.001 is raised to 0.001 so the division stays finite; base 8.5 with delta
            // -9 gives -0.5%, which is floored and scales the value by 85. Value is inversely
            // proportional to the rate and is rounded to 2 decimals with Math.Round's default
            // to-even midpoint rule.
            decimal newCapRate = (baseCapRatePercent + deltaRatePercent) / 100m;

            // محافظت از تقسیمات بی‌نهایت اگر نرخ منفی شود
            if (newCapRate <= 0.001m) newCapRate = 0.001m;

            // ارزش منصفانه جدید = ارزش منصفانه پایه * (نرخ سرمایه‌سازی قدیم / نرخ سرمایه‌سازی جدید)
            decimal newFairValue = Math.Round(baseFairValue * (capRate / newCapRate), 2);
            // The change is taken from the rounded value; 620,000,000 at 8.5% plus 0.5 gives a new
            // value of 585,555,555.56 and a change of -34,444,444.44.
            decimal delta = newFairValue - baseFairValue;

            return (newFairValue, delta);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure with an InvalidOperationException
        /// carrying a Persian message; a null argument throws ArgumentNullException instead.
        /// </summary>
        public static void ValidateValuation(InvestmentPropertyValuation valuation)
        {
            if (valuation == null) throw new ArgumentNullException(nameof(valuation));
            if (valuation.AssetId <= 0) throw new InvalidOperationException("سرفصل دارایی الزامی است.");
            if (valuation.FairValue <= 0m) throw new InvalidOperationException("ارزش منصفانه باید بزرگ‌تر از صفر باشد.");
            if (string.IsNullOrWhiteSpace(valuation.ValuerName)) throw new InvalidOperationException("نام ارزیاب الزامی است.");
            // Enum.IsDefined catches integers cast into the enum that name no member.
            if (!Enum.IsDefined(typeof(ValuationHierarchyLevel), valuation.HierarchyLevel))
                throw new InvalidOperationException("سطح سلسله‌مراتب ارزش منصفانه نامعتبر است.");
            // Only Level3 requires SignificantInputs; other levels pass with it blank.
            if (valuation.HierarchyLevel == ValuationHierarchyLevel.Level3 && string.IsNullOrWhiteSpace(valuation.SignificantInputs))
                throw new InvalidOperationException("در سطح ۳ ارزش منصفانه، درج ورودی‌های مهم الزامی است.");
        }

        /// <summary>
        /// تست طلایی پذیرش مطابق بند ۱۵
        /// بهاء تمام شده 500، استهلاک 50، ارزش منصفانه 620 => مانده دفتری 450، مازاد 170، نسبت 37.78%
        /// </summary>
        public static bool RunGoldenTestUasC3020(out string report)
        {
            // Each step compares against hard-coded expectations and returns false with a
            // formatted message at the first mismatch, so later steps run only when earlier ones
            // pass.
            decimal cost = 500_000_000m;
            decimal depreciation = 50_000_000m;
            decimal impairment = 0m;
            decimal fairValue = 620_000_000m;

            decimal expectedCarryingAmount = 450_000_000m;
            decimal expectedSurplus = 170_000_000m;
            decimal expectedPercent = 37.7778m; // 170 / 450 * 100 = 37.777...

            decimal carry = CalculateCarryingAmount(cost, depreciation, impairment);
            if (carry != expectedCarryingAmount)
            {
                report = string.Format(CultureInfo.InvariantCulture, "خطای محاسبه مانده دفتری: انتظار {0:N0}، واقع {1:N0}", expectedCarryingAmount, carry);
                return false;
            }

            decimal surplus = CalculateFairValueSurplus(fairValue, carry);
            if (surplus != expectedSurplus)
            {
                report = string.Format(CultureInfo.InvariantCulture, "خطای محاسبه مازاد ارزش منصفانه: انتظار {0:N0}، واقع {1:N0}", expectedSurplus, surplus);
                return false;
            }

            // The percentage is checked with a 0.01 tolerance because 170 / 450 * 100 is a
            // repeating decimal that 37.7778 can only approximate.
            decimal percent = (surplus / carry) * 100m;
            if (Math.Abs(percent - expectedPercent) > 0.01m)
            {
                report = string.Format(CultureInfo.InvariantCulture, "خطای محاسبه درصد مازاد: انتظار {0:F2}%، واقع {1:F2}%", expectedPercent, percent);
                return false;
            }

            // The valuation is built to pass ValidateValuation, including the SignificantInputs
            // required at Level3; a failure there throws instead of returning false.
            var valuation = new InvestmentPropertyValuation
            {
                AssetId = 101,
                AssetCode = "11003",
                AssetName = "زمین و آرماتور ساختمان مرکزی",
                ValuationDate = new DateTime(2026, 12, 31),
                Cost = cost,
                AccumulatedDepreciation = depreciation,
                Impairment = impairment,
                CarryingAmount = carry,
                FairValue = fairValue,
                ValuerName = "کارشناس رسمی دادگستری حسابرسی",
                IsIndependentValuer = true,
                ValuationApproach = "بازار/عایدی/بهای تمام‌شده",
                HierarchyLevel = ValuationHierarchyLevel.Level3,
                SignificantInputs = "نرخ سرمایه‌سازی ۸.۵٪، نرخ اشغال ۹۵٪",
                UnobservableInputs = "نرخ سرمایه‌سازی، نرخ تنزیل",
                CapRate = 8.5m,
                RentalYield = 8.5m
            };

            ValidateValuation(valuation);

            // تست حساسیت افزایش نرخ سرمایه‌سازی به میزان 0.5 واحد (از 8.5 به 9.0)
            var (sensitivityValue, sensitivityDelta) = CalculateSensitivity(fairValue, 8.5m, 0.5m);
            decimal expectedSensitivityValue = 585_555_555.56m; // 620,000,000 * (0.085 / 0.090)

            // A tolerance of 1.0 covers the rounding of the repeating quotient 0.085 / 0.090.
            if (Math.Abs(sensitivityValue - expectedSensitivityValue) > 1.0m)
            {
                report = string.Format(CultureInfo.InvariantCulture, "خطای محاسبه حساسیت: انتظار {0:N0}، واقع {1:N0}", expectedSensitivityValue, sensitivityValue);
                return false;
            }

            // The percentage shown comes from the valuation's own property, which recomputes it
            // from the CarryingAmount assigned above rather than reusing percent.
            report = string.Format(CultureInfo.InvariantCulture,
                "تست اصلی موفق: ارزش دفتری {2:N0} | مازاد {4:N0} | نسبت {5:F2}% | حساسیت سرمایه‌سازی (+۰.۵٪): جدید {6:N0}، تغییر {7:N0}",
                cost, depreciation, carry, fairValue, surplus, valuation.FairValueSurplusPercentage, sensitivityValue, sensitivityDelta);
            return true;
        }
    }
}
