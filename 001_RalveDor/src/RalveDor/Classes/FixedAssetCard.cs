/*
 * Holds a fixed asset's card data along with derived depreciation figures. When a latest Revision
 * exists, the derived properties prefer its life, rate, residual and method over the card's own
 * values. The arithmetic is delegated to DepreciationScheduleCalculator, which also receives the
 * whole card for resume-month and opening-balance questions. The status flags go through
 * AssetCardStatus.Normalize, so status text in any letter case works.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.Classes
{
    /// <summary>بطاقة أصل ثابت — Domain model.</summary>
    public sealed class FixedAssetCard
    {
        public int AssetID { get; set; }
        public string AssetCode { get; set; }
        public string AssetName { get; set; }
        public int AssetAccountID { get; set; }
        public int AccumDepAccountID { get; set; }
        public int DepExpenseAccountID { get; set; }
        public int? CostCenterID { get; set; }
        public DateTime AcquisitionDate { get; set; }
        public decimal Cost { get; set; }
        public decimal ResidualValue { get; set; }
        public int UsefulLifeMonths { get; set; }
        public decimal OpeningAccumDep { get; set; }
        public DateTime? DepreciationStart { get; set; }
        public DateTime? DisposalDate { get; set; }
        public string Notes { get; set; }
        public bool IsActive { get; set; } = true;
        public string DepreciationMethod { get; set; } = DepreciationScheduleCalculator.MethodStraightLine;
        public int? AssetClassID { get; set; }
        public DateTime? OpeningAccumAsOf { get; set; }
        /// <summary>قيد الاستبعاد المرتبط بالأصل.</summary>
        public int? DisposalRegHeadID { get; set; }
        /// <summary>قيد اقتناء الأصل.</summary>
        public int? AcquisitionRegHeadID { get; set; }
        public int? SupplierAccountID { get; set; }
        public decimal? AnnualRate { get; set; }
        public decimal? TaxAnnualRate { get; set; }
        /// <summary>
        /// Without an explicit start, depreciation begins on the first day of the month after
        /// acquisition. An asset acquired mid-December starts on 1 January of the next year,
        /// because AddMonths rolls the year.
        /// </summary>
        public DateTime EffectiveStart => DepreciationStart?.Date ?? new DateTime(AcquisitionDate.Year, AcquisitionDate.Month, 1).AddMonths(1);
        /// <summary>قيمة الانقاض الفعّالة بعد آخر مراجعة.</summary>
        public decimal EffectiveResidualValue => Revision != null ? Revision.ResidualValue : ResidualValue;
        /// <summary>
        /// Clamped at zero, so cost 1000 with residual 1200 gives 0 instead of -200.
        /// </summary>
        public decimal DepreciableBase => Math.Max(0m, Cost - EffectiveResidualValue);
        /// <summary>
        /// Built from the card's own residual and life, not from the revision-adjusted values that
        /// DepreciableBase and EffectiveUsefulLifeMonths use.
        /// </summary>
        public decimal MonthlyInstallment => DepreciationScheduleCalculator.MonthlyInstallment(Cost, ResidualValue, UsefulLifeMonths);
        /// <summary>
        /// Derived from the effective life, so a revision changes it.
        /// </summary>
        public decimal AnnualRatePercent => DepreciationScheduleCalculator.AnnualRatePercent(EffectiveUsefulLifeMonths);
        /// <summary>
        /// العمر الفعّال: بعد المراجعة يساوي الشهور المنقضية قبل شهر المراجعة
        /// مضافاً إليها الشهور المتبقية. بدون مراجعة = العمر الأصلي.
        /// </summary>
        public int EffectiveUsefulLifeMonths
        {
            get
            {
                // A revision with no positive remaining months is ignored, and the original life
                // applies.
                if (Revision == null || Revision.RemainingMonths <= 0)
                    return UsefulLifeMonths;
                // Months already run, from the resume month up to the revision month, with
                // negatives clamped to 0. For example, 24 months run plus 36 remaining gives 60.
                int run = Math.Max(0, DepreciationScheduleCalculator.MonthsBetween(
                    DepreciationScheduleCalculator.ResumeMonthWithoutRuns(this), Revision.EffectiveMonth));
                return run + Revision.RemainingMonths;
            }
        }
        /// <summary>
        /// معدّل الاستهلاك السنوي الفعّال: للقسط المتناقص من الحاسب، وإلا معدّل المراجعة
        /// أو المحسوب من عمرها المتبقي، وإلا المعدّل المسجّل فالمحسوب من العمر.
        /// </summary>
        public decimal EffectiveAnnualRatePercent
        {
            get
            {
                // The order matters: declining balance always takes the calculator's rate, even
                // when a revision exists. Next comes a positive revision rate, then a rate derived
                // from the revision's remaining months, then the card's positive rate, and last
                // the rate derived from the effective life.
                if (DepreciationScheduleCalculator.IsDecliningBalance(EffectiveMethod))
                    return DepreciationScheduleCalculator.DecliningRatePercent(this, Revision);
                if (Revision != null && Revision.AnnualRate.HasValue && Revision.AnnualRate.Value > 0)
                    return Revision.AnnualRate.Value;
                if (Revision != null)
                    return DepreciationScheduleCalculator.AnnualRatePercent(Revision.RemainingMonths);
                if (AnnualRate.HasValue && AnnualRate.Value > 0)
                    return AnnualRate.Value;
                return AnnualRatePercent;
            }
        }
        /// <summary>
        /// طريقة الاستهلاك الفعّالة: طريقة المراجعة إن وُجدت، وإلا طريقة الأصل.
        /// </summary>
        public string EffectiveMethod
        {
            get
            {
                // A blank revision method falls back to the card's method, and the result is
                // normalized either way.
                return DepreciationScheduleCalculator.NormalizeMethod(
                    (Revision != null && !string.IsNullOrWhiteSpace(Revision.Method))
                        ? Revision.Method : DepreciationMethod);
            }
        }
        public DateTime ResumeMonthWithoutRuns => DepreciationScheduleCalculator.ResumeMonthWithoutRuns(this);
        public DateTime? EffectiveOpeningAccumAsOf => DepreciationScheduleCalculator.EffectiveOpeningAccumAsOf(this);
        /// <summary>الأصل مستبعَد متى وُجد تاريخ استبعاد.</summary>
        public bool IsDisposed => DisposalDate.HasValue;
        /// <summary>
        /// The comparison is ordinal, but Normalize has already mapped any letter case onto the
        /// canonical spelling.
        /// </summary>
        public bool IsIdle => string.Equals(AssetCardStatus.Normalize(Status), AssetCardStatus.Idle, StringComparison.Ordinal);
        /// <summary>
        /// True either through the status or when the calculator classifies the asset account code
        /// as a held-for-sale account.
        /// </summary>
        public bool IsHeldForSale => string.Equals(AssetCardStatus.Normalize(Status), AssetCardStatus.HeldForSale, StringComparison.Ordinal) || DepreciationScheduleCalculator.IsHeldForSaleAccount(AssetAccountCode);
        public string AssetAccountCode { get; set; } = string.Empty;
        public string AssetClassName { get; set; } = string.Empty;
        public bool IsDepreciable { get; set; } = true;
        /// <summary>
        /// New cards start Active, which is also what Normalize returns for blank text.
        /// </summary>
        public string Status { get; set; } = AssetCardStatus.Active;
        public string SerialNo { get; set; } = string.Empty;
        public bool IsStraightLine => DepreciationScheduleCalculator.IsStraightLine(EffectiveMethod);
        public string Location { get; set; } = string.Empty;
        public string Custodian { get; set; } = string.Empty;
        public string StatusCaption => AssetCardStatus.Caption(Status);
        /// <summary>آخر مراجعة لتقدير العمر/القيمة.</summary>
        public DepreciationRevision Revision { get; set; }
        /// <summary>سجل مراجعات التقدير.</summary>
        public List<DepreciationRevision> RevisionHistory { get; set; } = new List<DepreciationRevision>();
    }
}
