/*
 * Turns free text into a cost-volume-profit scenario and, when the user may view financial
 * analysis, adds ratios from actual ledger data. Build is the entry point. It writes the formula
 * definitions and reads each named input with Decimal. It passes those inputs to EvaluateScenario
 * and formats the results with FormatNumber. It then checks CanReadFinancialAnalysis before
 * requesting an insights packet. IsIntent is a separate keyword test that shares no state with the
 * rest.
 */
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Workflow;
using RalveDor.Data;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RalveDor.AppClasses.AI
{
    /// <summary>
    /// Holds one scenario's outputs. The nullable members stay null when quantity or discount was
    /// not supplied, and the recovery factor also stays null when the discounted contribution is
    /// not positive.
    /// </summary>
    public sealed class AccountingScenarioResult
    {
        public decimal ContributionPerUnit { get; set; }
        public decimal BreakEvenUnits { get; set; }
        public decimal BreakEvenSales { get; set; }
        public decimal? Profit { get; set; }
        public decimal? SafetyMarginPercent { get; set; }
        public decimal? MaximumBreakEvenDiscountPercent { get; set; }
        public decimal? DiscountRecoveryVolumeFactor { get; set; }
    }

    public static class DaqiqAccountingFormulaService
    {
        /// <summary>
        /// Plain substring match against English and Arabic keywords. Null text becomes empty and
        /// yields false, and lowercasing leaves the Arabic keywords unchanged.
        /// </summary>
        public static bool IsIntent(string text)
        {
            string value = (text ?? string.Empty).ToLowerInvariant();
            return new[] { "break-even", "contribution", "profit", "discount", "sales price", "variable cost", "fixed cost", "نقطة التعادل", "هامش المساهمة", "سعر البيع", "تكلفة متغيرة", "تكلفة ثابتة" }.Any(value.Contains);
        }

        public static bool CanReadFinancialAnalysis
        {
            get
            {
                // Requires a signed-in user and view rights on both permission keys. The property
                // is evaluated afresh on every read.
                return Auth.CurrentUser != null
                    && PermissionService.For(DevPermKeys.FINANCIALANALYSIS).CanView
                    && PermissionService.For(DevPermKeys.FINANCIALKPIS).CanView;
            }
        }

        public static AccountingScenarioResult EvaluateScenario(decimal fixedCost, decimal variableUnitCost, decimal price, decimal? quantity, decimal? discountPercent)
        {
            // Quantity must be positive because it is a divisor below. A discount of 100 or more
            // would make the discounted price zero or negative.
            if (fixedCost < 0 || variableUnitCost < 0 || price <= 0 || (quantity.HasValue && quantity.Value <= 0) || (discountPercent.HasValue && (discountPercent.Value < 0 || discountPercent.Value >= 100)))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("ادخل تكاليف غير سالبة وسعر أكبر من صفر وعدداً أو نسبة خصم صالحة."));
            decimal contribution = price - variableUnitCost;
            // Contribution is a divisor in both break-even figures, so zero or a negative value is
            // rejected here.
            if (contribution <= 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("هامش المساهمة لا يجوز أن يكون صفراً أو سالباً."));
            // Example: fixed 1000, variable 6, price 10 give contribution 4, break-even units
            // ceiling(250) = 250, and break-even sales 1000 / 0.4 = 2500.
            var result = new AccountingScenarioResult
            {
                ContributionPerUnit = contribution,
                BreakEvenUnits = Math.Ceiling(fixedCost / contribution),
                BreakEvenSales = fixedCost / (contribution / price)
            };
            if (quantity.HasValue)
            {
                // With quantity 300 and the example above, profit is 300 × 4 − 1000 = 200.
                result.Profit = quantity.Value * contribution - fixedCost;
                // Safety margin is (3000 − 2500) / 3000 × 100 = 16.67.
                result.SafetyMarginPercent = (quantity.Value * price - result.BreakEvenSales) / (quantity.Value * price) * 100m;
                // Discount at which volume 300 still breaks even: (1 − (6 + 3.33) / 10) × 100 =
                // 6.67. The result is negative when the quantity is below break-even.
                result.MaximumBreakEvenDiscountPercent = (1m - (variableUnitCost + fixedCost / quantity.Value) / price) * 100m;
            }
            if (discountPercent.HasValue)
            {
                // A 10% discount gives discounted price 9 and contribution 3, so the factor is 4 /
                // 3 = 1.33 times the volume.
                decimal discountedContribution = price * (1m - discountPercent.Value / 100m) - variableUnitCost;
                if (discountedContribution > 0)
                    result.DiscountRecoveryVolumeFactor = contribution / discountedContribution;
            }
            return result;
        }

        /// <summary>
        /// Two decimals, comma grouping and a dot decimal point, whatever the UI culture.
        /// </summary>
        private static string FormatNumber(decimal value)
        {
            return value.ToString("N2", CultureInfo.InvariantCulture);
        }

        public static string Definitions()
        {
            return
                "Financial formulas measure rule-defined business effects; they do not evaluate business type itself." + Environment.NewLine +
                "PBT = revenue − COGS − operating expenses + other income − other expenses." + Environment.NewLine +
                "PAT = PBT − corporate tax. AAT = revenue − COGS." + Environment.NewLine +
                "CM = price − variable cost per unit. FBE = ceiling(fixed cost ÷ CM)." + Environment.NewLine +
                "Revenue BEP = fixed cost ÷ (CM ÷ price). Profit = units × CM − fixed cost." + Environment.NewLine +
                "Safety margin = forecast revenue − BEP revenue. Maximum break-even discount = 1 − ((variable cost + fixed cost/volume) ÷ discounted/base price)." + Environment.NewLine +
                "Discount child factor = base CM ÷ discounted CM; maintain the same child/base ratio when metrics and targets are tenant-defined." + Environment.NewLine +
                "Discount start rule = variable cost + (fixed cost ÷ denominator) + (target total under AAT ÷ forecast sales total) + (OPEX × parent/child sales ratio).";
        }

        /// <summary>
        /// Returns null when the key is absent and throws when it occurs twice. The key must start
        /// the text or follow whitespace, may be followed by ":" or "=", and is matched without
        /// regard to case. Example: "price = 12.5" yields 12.5.
        /// </summary>
        private static decimal? Decimal(string text, string key)
        {
            MatchCollection matches = Regex.Matches(text ?? string.Empty, @"(?:^|\s)-?\s*" + key + @"\s*[:=]?\s*([+-]?\d+(?:[.,]\d+)?)", RegexOptions.IgnoreCase);
            if (matches.Count == 0) return null;
            if (matches.Count > 1)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(key + " appears more than once in the same calculation."));
            // In .NET, \d also matches Arabic-Indic and extended Arabic-Indic digits, so they are
            // mapped to ASCII before invariant parsing.
            var digits = new string(matches[0].Groups[1].Value.Select(ch => ch >= '\u0660' && ch <= '\u0669' ? (char)('0' + ch - 0x0660) : ch >= '\u06F0' && ch <= '\u06F9' ? (char)('0' + ch - 0x06F0) : ch == '\u066B' ? '.' : ch).ToArray());
            decimal result;
            // A leading sign is accepted, so negative inputs get through here and are rejected
            // later by EvaluateScenario's range checks.
            if (!decimal.TryParse(digits, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("The value of " + key + " is not valid."));
            return result;
        }

        public static string Build(string raw)
        {
            var output = new StringBuilder();
            // The definitions and the selected business type are written on every call, even when
            // no scenario or ledger data follows.
            output.AppendLine(Definitions()).AppendLine().AppendLine("Selected business type: " + DaqiqBusinessTypeService.SelectedDefinition.Title);
            // All five keys are parsed first, so a duplicate or invalid value throws before any
            // output beyond the header is built.
            decimal? fixedCost = Decimal(raw, "fixed_cost"), variableCost = Decimal(raw, "variable_unit_cost"), price = Decimal(raw, "price"), quantity = Decimal(raw, "quantity"), discount = Decimal(raw, "discount_percent");
            // The scenario section appears only if at least one key was given. Once any key is
            // present, the three core keys become mandatory.
            if (fixedCost.HasValue || variableCost.HasValue || price.HasValue || quantity.HasValue || discount.HasValue)
            {
                if (!fixedCost.HasValue || !variableCost.HasValue || !price.HasValue)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("Scenario calculations require fixed_cost, variable_unit_cost and price; quantity and discount_percent are optional."));
                var scenario = EvaluateScenario(fixedCost.Value, variableCost.Value, price.Value, quantity, discount);
                output.AppendLine("Tenant-entered scenario read-only result:");
                output.AppendLine("Unit contribution: " + FormatNumber(scenario.ContributionPerUnit));
                output.AppendLine("Break-even units: " + FormatNumber(scenario.BreakEvenUnits));
                output.AppendLine("Break-even revenue: " + FormatNumber(scenario.BreakEvenSales));
                // SafetyMarginPercent is set together with Profit, so reading its Value here
                // cannot fail.
                if (scenario.Profit.HasValue) output.AppendLine("Profit at scenario volume: " + FormatNumber(scenario.Profit.Value) + "; safety margin: " + FormatNumber(scenario.SafetyMarginPercent.Value) + "%.");
                // A negative value means price is below variable cost plus fixed cost spread over
                // the quantity, so any discount widens the loss.
                if (scenario.MaximumBreakEvenDiscountPercent.HasValue) output.AppendLine(scenario.MaximumBreakEvenDiscountPercent.Value < 0 ? "The scenario is already below break-even; a discount would increase the break-even gap." : "Maximum break-even neutral discount = " + FormatNumber(scenario.MaximumBreakEvenDiscountPercent.Value) + "%.");
                // Discounted break-even units scale the quantity by the factor. For example, 300 ×
                // 1.33 gives ceiling(400) = 400.
                if (discount.HasValue) output.AppendLine(scenario.DiscountRecoveryVolumeFactor.HasValue ? "To maintain contribution, required volume factor = " + FormatNumber(scenario.DiscountRecoveryVolumeFactor.Value) + (quantity.HasValue ? "; discounted break-even units = " + FormatNumber(Math.Ceiling(quantity.Value * scenario.DiscountRecoveryVolumeFactor.Value)) : string.Empty) : "The discounted unit contribution is not positive; no neutral volume factor exists.");
            }
            // Without both permissions, only the scenario text is returned and no ledger data is
            // loaded.
            if (!CanReadFinancialAnalysis)
            {
                output.AppendLine("Actual ledger analysis requires view permission for قائمة الدخل والمركز المالي (C1) and مؤشرات الأداء المالي (C2), enforced by the backend.");
                return output.ToString();
            }
            DaqiqInsightsPacket insights = new DaqiqInsightsService().Build(0);
            // This exception is not passed through MarkUserFacing, unlike the input errors above.
            if (!insights.Identity.IsAvailable || insights.Identity.FiscalYearId <= 0) throw new InvalidOperationException("An active tenant fiscal year is required for actual ledger analysis.");
            output.AppendLine("Actual ledger analysis for " + insights.Identity.BaseCurrencyName + " and " + insights.Identity.FiscalYearName + " from " + insights.Identity.PeriodFrom.ToString("yyyy-MM-dd") + " to " + insights.Identity.PeriodTo.ToString("yyyy-MM-dd") + ":");
            // Example: net profit 50 on sales 1000 gives 5.00%. Zero sales would divide by zero,
            // so the margin is skipped.
            if (insights.Performance.IsAvailable && insights.Performance.Sales > 0) output.AppendLine("Net margin: " + FormatNumber(insights.Performance.NetProfit / insights.Performance.Sales * 100m) + "%.");
            else output.AppendLine("Net margin is unavailable because actual sales are zero or unavailable.");
            if (insights.Liquidity.IsAvailable)
            {
                output.AppendLine("Working capital = " + FormatNumber(insights.Liquidity.CurrentAssets - insights.Liquidity.CurrentLiabilities));
                // The ratio is only computed when current liabilities are positive, to avoid
                // dividing by zero.
                output.AppendLine(insights.Liquidity.CurrentLiabilities > 0 ? "Current ratio = " + FormatNumber(insights.Liquidity.CurrentAssets / insights.Liquidity.CurrentLiabilities) : "Current ratio is unavailable because current liabilities are zero.");
            }
            else output.AppendLine("Current ratio is unavailable because the mapped current-asset and current-liability rule metrics are not configured for the active tenant.");
            output.AppendLine("No model-supplied sales or margin value is accepted as an actual answer.");
            return output.ToString();
        }
    }
}
