/*
 * Turns a project's ledger figures into a list of alerts for the dashboard. ProjectAlertInput
 * copies the figures, and each static predicate in ProjectAlertRules tests one condition. Evaluate
 * runs the predicates in a fixed order and adds an alert with Arabic title and detail text for
 * each one that holds. Percentages use a 0–100 scale rounded to two places, and a zero or negative
 * denominator yields 0 instead of dividing. A project whose normalized status is "3" gets no
 * alerts at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Projects
{
    public enum ProjectAlertKind
    {
        LateBilling,

        LateCollection,

        OnerousContract,

        OverBudget,

        NearBudget,

        /// <summary>مشروع «تحت التنفيذ» لم يتحرّك منذ <see cref="ProjectAlertRules.StallDays"/> يوماً فأكثر.</summary>
        LongStall,

        /// <summary>«طريقة تقسيم الربح» = نسبة الإنجاز لكن الموازنة غير مُدخلة (0) — أين خطة التكلفة؟</summary>
        NoEstimate,
    }

    public sealed class ProjectAlert
    {
        /// <summary>
        /// Setters are internal, so alerts are built inside this assembly, as Evaluate does.
        /// </summary>
        public ProjectAlertKind Kind { get; internal set; }

        public string Title { get; internal set; }

        public string Detail { get; internal set; }

        /// <summary>
        /// Evaluate sets this true only for onerous-contract and over-budget alerts.
        /// </summary>
        public bool IsDanger { get; internal set; }
    }

    public sealed class ProjectAlertInput
    {
        public string Status { get; set; }

        public string RevenueMethod { get; set; }

        public decimal ContractValue { get; set; }

        public decimal EstimatedTotalCost { get; set; }

        public decimal CostIncurred { get; set; }

        public decimal CompletionPercent { get; set; }

        public decimal BilledToDate { get; set; }

        public decimal CollectionsToDate { get; set; }

        public decimal CustomerBalance { get; set; }

        public decimal ExpectedProfit { get; set; }

        public decimal LossProvisionBalance { get; set; }

        public DateTime? LastActivityDate { get; set; }

        /// <summary>
        /// Field-for-field copy. A null source throws ArgumentNullException rather than yielding an
        /// empty input.
        /// </summary>
        public static ProjectAlertInput From(ProjectLedgerFigures f)
        {
            if (f == null)
            {
                throw new ArgumentNullException("f");
            }

            return new ProjectAlertInput
            {
                Status = f.Status,
                RevenueMethod = f.RevenueMethod,
                ContractValue = f.ContractValue,
                EstimatedTotalCost = f.EstimatedTotalCost,
                CostIncurred = f.CostIncurred,
                CompletionPercent = f.CompletionPercent,
                BilledToDate = f.BilledToDate,
                CollectionsToDate = f.CollectionsToDate,
                CustomerBalance = f.CustomerBalance,
                ExpectedProfit = f.ExpectedProfit,
                LossProvisionBalance = f.LossProvisionBalance,
                LastActivityDate = f.LastActivityDate,
            };
        }
    }

    public static class ProjectAlertRules
    {
        /// <summary>عدد الأيام التي يعدّ بعدها المشروع «راكداً».</summary>
        public const int StallDays = 60;

        /// <summary>
        /// تفاوت نقاط الإنجاز بين الإنجاز والفوترة:
        /// &gt;10 ⇔ الفوترة مستحقة وتأخرت.
        /// </summary>
        public const decimal BillingGapPoints = 10m;

        /// <summary>التحصيل «متأخر» حين يتجاوز الرصيد القائم هذا الجزء من المفوتر.</summary>
        public const decimal CollectionRatioOfBilled = 0.25m;

        /// <summary>تحذير مبكر: الصرف بلغ هذه النسبة من الموازنة ولمّا يتجاوزها.</summary>
        public const decimal NearBudgetPercent = 90m;

        /// <summary>
        /// Example: billing 250,000 on a contract of 1,000,000 gives 25.00, and 1 of 3 gives 33.33
        /// after rounding. A contract value of zero or less gives 0 instead of dividing by zero.
        /// </summary>
        public static decimal BilledPercent(decimal billedToDate, decimal contractValue)
        {
            return contractValue <= 0m
                ? 0m
                : Math.Round(billedToDate / contractValue * 100m, 2, MidpointRounding.AwayFromZero);
        }

        public static decimal CollectedPercent(decimal collectionsToDate, decimal contractValue)
        {
            return contractValue <= 0m
                ? 0m
                : Math.Round(collectionsToDate / contractValue * 100m, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Same shape as BilledPercent, with the estimate as denominator. For example, 95,000 spent
        /// of 100,000 gives 95.00, while an estimate of 0 or less gives 0.
        /// </summary>
        public static decimal BudgetConsumedPercent(decimal costIncurred, decimal estimatedTotalCost)
        {
            return estimatedTotalCost <= 0m
                ? 0m
                : Math.Round(costIncurred / estimatedTotalCost * 100m, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// فوترة متأخرة: التقدّم تجاوز الفوترة بأكثر من هامش <see cref="BillingGapPoints"/>.
        /// </summary>
        public static bool IsLateBilling(ProjectAlertInput p)
        {
            // The gap must be strictly greater than 10 points. Completion of 40 with 250,000
            // billed of 1,000,000 (25%) is a 15-point gap and flags; a gap of exactly 10 does not.
            // With a zero contract value the billed percent is 0, so any completion above 10
            // flags.
            return p.CompletionPercent - BilledPercent(p.BilledToDate, p.ContractValue) > BillingGapPoints;
        }

        /// <summary>تحصيل متأخر: مفوتر لم يُحصَّل منه ما يكفي.</summary>
        public static bool IsLateCollection(ProjectAlertInput p)
        {
            // The first test drops zero and negative balances. The second is strict: with 100,000
            // billed, a balance of 30,000 flags but a balance of exactly 25,000 does not.
            return p.CustomerBalance > 0m && p.CustomerBalance > CollectionRatioOfBilled * p.BilledToDate;
        }

        public static bool IsOnerous(ProjectAlertInput p)
        {
            // Either signal alone is enough. Evaluate's detail text tells which of the two fired.
            return p.ExpectedProfit < 0m || p.LossProvisionBalance > 0m;
        }

        /// <summary>
        /// تجاوز الموازنة: الصرف فعلاً تجاوز التكلفة المقدّرة. صفر التقدير
        /// يعني «غير مُدخلة» لا «مجانية» — فلا تجاوز بلا خطة.
        /// </summary>
        public static bool IsOverBudget(ProjectAlertInput p)
        {
            // The comparison is strict. Spending exactly the estimate is not over budget and is
            // caught by IsNearBudget instead.
            return p.EstimatedTotalCost > 0m && p.CostIncurred > p.EstimatedTotalCost;
        }

        /// <summary>
        /// مشارفة على الموازنة: الاستهلاك بلغ <see cref="NearBudgetPercent"/> ولمّا يتجاوز بعد
        /// (التجاوز تحمله <see cref="IsOverBudget"/>). صفر التقدير = غير مُدخلة فلا مشارفة.
        /// </summary>
        public static bool IsNearBudget(ProjectAlertInput p)
        {
            // Excluding the over-budget case keeps the two alerts mutually exclusive. Example: an
            // estimate of 100,000 with cost of 90,000 gives 90.00 and flags. Cost of exactly
            // 100,000 gives 100.00 and still flags here, because IsOverBudget needs cost above the
            // estimate.
            return p.EstimatedTotalCost > 0m
                && !IsOverBudget(p)
                && BudgetConsumedPercent(p.CostIncurred, p.EstimatedTotalCost) >= NearBudgetPercent;
        }

        /// <summary>
        /// مشروع راكد: تحت التنفيذ بلا حركة منذ <see cref="StallDays"/> يوماً فأكثر.
        /// </summary>
        public static bool IsLongStall(ProjectAlertInput p, DateTime today)
        {
            // Only status "1" after normalization qualifies, and a missing activity date never
            // flags. The cutoff is today minus 60 days with times dropped, and the test is strict:
            // activity exactly 60 days back does not flag, but 61 days back does.
            return string.Equals(ProjectProfileService.NormalizeProjectStatus(p.Status), "1", StringComparison.OrdinalIgnoreCase)
                && p.LastActivityDate.HasValue
                && p.LastActivityDate.Value.Date < today.Date.AddDays(-StallDays);
        }

        /// <summary>بيانات إعداد ناقصة: نسبة إنجاز بلا موازنة.</summary>
        public static bool IsMissingEstimate(ProjectAlertInput p)
        {
            // Only an estimate of exactly zero counts; a negative estimate does not flag here.
            return ProjectProfileService.NormalizeRevenueMethod(p.RevenueMethod) == "2"
                && p.EstimatedTotalCost == 0m;
        }

        /// <summary>مراجعة التقدير: الصرف الحقيقي تجاوز الموازنة المقدّرة وطريقة التقسيم «نسبة إنجاز».</summary>
        public static bool IsEstimateReviewNeeded(ProjectAlertInput p)
        {
            // Used only to extend the over-budget detail text; it adds no alert of its own.
            return IsOverBudget(p)
                && ProjectProfileService.NormalizeRevenueMethod(p.RevenueMethod) == "2";
        }

        /// <summary>
        /// Alerts are appended in a fixed order: onerous contract, over or near budget, late
        /// billing, late collection, stall, then missing estimate. Several can fire for one
        /// project, and the list is empty when none does.
        /// </summary>
        public static List<ProjectAlert> Evaluate(ProjectAlertInput p, DateTime today)
        {
            if (p == null)
            {
                throw new ArgumentNullException("p");
            }

            List<ProjectAlert> output = new List<ProjectAlert>();
            // Status "3" short-circuits every other rule, so such a project returns an empty list
            // even when it is over budget or has an outstanding balance.
            if (string.Equals(ProjectProfileService.NormalizeProjectStatus(p.Status), "3", StringComparison.OrdinalIgnoreCase))
            {
                return output;
            }

            if (IsOnerous(p))
            {
                // When profit is negative, the provision is appended only if it is also positive.
                // Otherwise the provision alone explains why IsOnerous held.
                output.Add(new ProjectAlert
                {
                    Kind = ProjectAlertKind.OnerousContract,
                    Title = "عقد مرهق",
                    IsDanger = true,
                    Detail = p.ExpectedProfit < 0m
                        ? "الربح المتوقع سالب: " + Money(p.ExpectedProfit)
                            + (p.LossProvisionBalance > 0m ? "، ومخصّص خسارة قائم " + Money(p.LossProvisionBalance) : string.Empty)
                        : "مخصّص خسارة عقد قائم " + Money(p.LossProvisionBalance),
                });
            }

            if (IsOverBudget(p))
            {
                // IsEstimateReviewNeeded only adds a suffix to this detail, asking the user to
                // revisit the estimate when the method normalizes to "2".
                output.Add(new ProjectAlert
                {
                    Kind = ProjectAlertKind.OverBudget,
                    Title = "متجاوز الموازنة",
                    IsDanger = true,
                    Detail = "صُرف " + Money(p.CostIncurred) + " من أصل " + Money(p.EstimatedTotalCost) + " — متجاوز بـ " + Money(p.CostIncurred - p.EstimatedTotalCost)
                        + (IsEstimateReviewNeeded(p) ? "، والتقدير لا يعكس التكلفة الفعلية — راجع التقدير" : string.Empty),
                });
            }
            else if (IsNearBudget(p))
            {
                // Reached only when the project is not over budget. The remaining amount is
                // estimate minus cost, which is zero when cost equals the estimate.
                output.Add(new ProjectAlert
                {
                    Kind = ProjectAlertKind.NearBudget,
                    Title = "استهلاك عالٍ للموازنة",
                    IsDanger = false,
                    Detail = "مصروف " + Percent(BudgetConsumedPercent(p.CostIncurred, p.EstimatedTotalCost))
                        + " من أصل الموازنة " + Money(p.EstimatedTotalCost) + " — متبقٍ " + Money(p.EstimatedTotalCost - p.CostIncurred),
                });
            }

            if (IsLateBilling(p))
            {
                output.Add(new ProjectAlert
                {
                    Kind = ProjectAlertKind.LateBilling,
                    Title = "فوترة متأخرة",
                    IsDanger = false,
                    Detail = "الإنجاز " + Percent(p.CompletionPercent) + " بينما المفوتر " + Percent(BilledPercent(p.BilledToDate, p.ContractValue))
                        + " من قيمة العقد",
                });
            }

            if (IsLateCollection(p))
            {
                output.Add(new ProjectAlert
                {
                    Kind = ProjectAlertKind.LateCollection,
                    Title = "تحصيل متأخر",
                    IsDanger = false,
                    Detail = "الرصيد القائم " + Money(p.CustomerBalance) + " من أصل مفوتر " + Money(p.BilledToDate),
                });
            }

            if (IsLongStall(p, today))
            {
                // The day count is whole days between the two dates; because IsLongStall held, it
                // is at least 61.
                output.Add(new ProjectAlert
                {
                    Kind = ProjectAlertKind.LongStall,
                    Title = "مشروع راكد",
                    IsDanger = false,
                    Detail = "قيد تشغيلي آخر (غير الفواتير آلية المصدر) في "
                        + DaqiqFormats.FormatDate(p.LastActivityDate.Value) + " — قبل "
                        + ((int)(today.Date - p.LastActivityDate.Value.Date).TotalDays) + " يوماً",
                });
            }

            if (IsMissingEstimate(p))
            {
                output.Add(new ProjectAlert
                {
                    Kind = ProjectAlertKind.NoEstimate,
                    Title = "بيانات إعداد ناقصة",
                    IsDanger = false,
                    Detail = "طريقة «نسبة الإنجاز» بلا موازنة مقدّرة — التكلفة صفر والإنجاز بلا أساس",
                });
            }

            return output;
        }

        public static List<ProjectAlert> Evaluate(ProjectLedgerFigures f, DateTime today)
        {
            // Null figures throw from ProjectAlertInput.From with parameter name "f".
            return Evaluate(ProjectAlertInput.From(f), today);
        }

        private static string Money(decimal value)
        {
            return DaqiqFormats.FormatMoney(value, 0);
        }

        private static string Percent(decimal value)
        {
            // Invariant culture with "0.##" drops trailing zeros, so 25.00 prints as 25 while
            // 33.33 stays 33.33, followed by an Arabic percent sign.
            return value.ToString("0.##", CultureInfo.InvariantCulture) + "٪";
        }
    }
}
