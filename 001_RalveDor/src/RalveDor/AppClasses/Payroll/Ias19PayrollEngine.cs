/*
 * Computes one worker's monthly pay from an EmployeeSalaryInput and a PayrollParameters set, then
 * rolls many results up into totals for a journal entry. CalculateEmployeeSalary runs fixed stages
 * in order. It clamps and rounds the inputs, builds gross pay and derives social-security
 * contributions. It then taxes what remains after the employee contribution and a monthly
 * exemption, through CalculateProgressiveTax, and finally works out net pay and employer cost.
 * SummarizePayroll only adds up results already produced, so it is fed the output of
 * CalculateEmployeeSalary. A leave-provision helper and a self-check with hard-coded figures sit
 * beside the main path, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppClasses.Payroll
{
    /// <summary>
    /// محرك رواتب متوافق مع متطلبات معيار IAS 19 (مزايا العاملين)
    /// يوفر حسابات شفافة لاستحقاقات وخصومات الرواتب الشهرية ورصد التكلفة للموظفين
    /// </summary>
    public static class Ias19PayrollEngine
    {
        /// <summary>
        /// نتائج حساب راتب الموظف الفردي الشفافة
        /// </summary>
        public sealed class EmployeeSalaryResult
        {
            public int WorkerId { get; set; }
            public string WorkerCode { get; set; }
            public string DisplayName { get; set; }
            public int? AccountId { get; set; }
            public int? CenterId { get; set; }
            public int? ProjectId { get; set; }
            public string WorkerCategory { get; set; }

            // الاستحقاقات الأساسية
            public decimal BasicSalary { get; set; }
            public decimal Allowances { get; set; }
            public decimal OvertimeAmount { get; set; }
            public decimal GrossSalary { get; set; }

            // الاشتراكات والخصومات الشرعية والقانونية
            public decimal SubjectToSocialSecurityWage { get; set; }
            public decimal EmployeeSocialSecurity { get; set; }
            public decimal EmployerSocialSecurity { get; set; }

            public decimal TaxableIncome { get; set; }
            public decimal IncomeTax { get; set; }

            public decimal AdvancesDeduction { get; set; }
            public decimal AbsenceDeduction { get; set; }
            public decimal OtherDeductions { get; set; }

            public decimal TotalDeductions { get; set; }

            // صافي الاستحقاق
            public decimal NetPayable { get; set; }

            // تكلفة الموظف على جهة العمل (مرجع IAS 19)
            public decimal TotalEmployerCost { get; set; }
        }

        /// <summary>
        /// شريحة الضريبة على الدخل
        /// </summary>
        public sealed class TaxBracket
        {
            public decimal MinAmount { get; set; }
            public decimal MaxAmount { get; set; }
            public decimal RatePercent { get; set; }
        }

        /// <summary>
        /// معلمات القوانين والنسب لمنظومة الرواتب لضمان الشفافية المحاسبية
        /// </summary>
        public sealed class PayrollParameters
        {
            public decimal EmployeeContributionRate { get; set; } = 0.05m; // 5% الضمان الاجتماعي المتوجب على الموظف
            public decimal EmployerContributionRate { get; set; } = 0.12m; // 12% الضمان الاجتماعي المتوجب على الجهة الكافلة (الشركة)
            public bool SocialSecurityOnBasicOnly { get; set; } = true;    // احتساب الضمان الاجتماعي على الراتب الأساسي حصراً
            /// <summary>
            /// A value of zero or below means no ceiling, because CalculateEmployeeSalary caps the
            /// wage only when this is positive.
            /// </summary>
            public decimal SocialSecurityWageCeiling { get; set; }         // سقف أرباح الضمان الاجتماعي الشهري

            // الإعفاء الشخصي الضريبي الشهري
            public decimal MonthlyTaxExemption { get; set; } = 250000m;

            // شرائح ضريبية تصاعدية شهرية
            public List<TaxBracket> TaxBrackets { get; set; } = new List<TaxBracket>
            {
                new TaxBracket { MinAmount = 0, MaxAmount = 250000, RatePercent = 0.03m },
                new TaxBracket { MinAmount = 250000, MaxAmount = 500000, RatePercent = 0.05m },
                new TaxBracket { MinAmount = 500000, MaxAmount = 1000000, RatePercent = 0.10m },
                new TaxBracket { MinAmount = 1000000, MaxAmount = decimal.MaxValue, RatePercent = 0.15m }
            };
        }

        /// <summary>
        /// مدخلات حساب راتب الموظف
        /// </summary>
        public sealed class EmployeeSalaryInput
        {
            public int WorkerId { get; set; }
            public string WorkerCode { get; set; }
            public string DisplayName { get; set; }
            public int? AccountId { get; set; }
            public int? CenterId { get; set; }
            public int? ProjectId { get; set; }

            /// <summary>
            /// The result falls back to "Monthly" again if this is set to null.
            /// </summary>
            public string WorkerCategory { get; set; } = "Monthly";

            public decimal BasicSalary { get; set; }
            public decimal Allowances { get; set; }
            public decimal OvertimeHours { get; set; }
            public decimal OvertimeRate { get; set; } // Hourly Overtime Rate
            
            public decimal AdvancesDeduction { get; set; }
            public decimal AbsenceDeduction { get; set; }
            public decimal OtherDeductions { get; set; }
        }

        /// <summary>
        /// تنفيذ خوارزمية حساب الراتب لموظف واحد بكامل التفاصيل المحاسبية
        /// </summary>
        public static EmployeeSalaryResult CalculateEmployeeSalary(EmployeeSalaryInput input, PayrollParameters parameters)
        {
            // Only input is required; a null parameters object is replaced by the defaults of
            // PayrollParameters.
            if (input == null) throw new ArgumentNullException("input");
            
            // استخدام معلمات افتراضية موحدة عند غيابها لضمان الثبات البنيوي
            if (parameters == null) parameters = new PayrollParameters();

            // Negative amounts are clamped to zero and every money input is rounded to two
            // decimals before use, so an AbsenceDeduction of -15.25 becomes 0 and 1234.567 becomes
            // 1234.57.
            var result = new EmployeeSalaryResult
            {
                WorkerId = input.WorkerId,
                WorkerCode = input.WorkerCode,
                DisplayName = input.DisplayName,
                AccountId = input.AccountId,
                CenterId = input.CenterId,
                ProjectId = input.ProjectId,
                WorkerCategory = input.WorkerCategory ?? "Monthly",
                BasicSalary = Math.Round(Math.Max(0m, input.BasicSalary), 2),
                Allowances = Math.Round(Math.Max(0m, input.Allowances), 2),
                AdvancesDeduction = Math.Round(Math.Max(0m, input.AdvancesDeduction), 2),
                AbsenceDeduction = Math.Round(Math.Max(0m, input.AbsenceDeduction), 2),
                OtherDeductions = Math.Round(Math.Max(0m, input.OtherDeductions), 2)
            };

            // 1. حساب الاستحقاقات والعمل الإضافي
            result.OvertimeAmount = Math.Round(Math.Max(0m, input.OvertimeHours) * Math.Max(0m, input.OvertimeRate), 2);
            // Gross is the sum of parts that are already rounded, so it needs no further rounding.
            result.GrossSalary = result.BasicSalary + result.Allowances + result.OvertimeAmount;

            // 2. حساب الضمان الاجتماعي بمرونة حسب اللوائح
            decimal ssApplicableWage = parameters.SocialSecurityOnBasicOnly ? result.BasicSalary : result.GrossSalary;
            // With basic 1,500,000 and a ceiling of 1,000,000, contributions are computed on
            // 1,000,000 only; a ceiling of zero leaves the wage uncapped.
            if (parameters.SocialSecurityWageCeiling > 0 && ssApplicableWage > parameters.SocialSecurityWageCeiling)
            {
                ssApplicableWage = parameters.SocialSecurityWageCeiling;
            }

            result.SubjectToSocialSecurityWage = ssApplicableWage;
            // Both contributions come from the same capped wage and are rounded separately; at 5%
            // and 12% a wage of 1,000,000 yields 50,000 and 120,000.
            result.EmployeeSocialSecurity = Math.Round(ssApplicableWage * parameters.EmployeeContributionRate, 2);
            result.EmployerSocialSecurity = Math.Round(ssApplicableWage * parameters.EmployerContributionRate, 2);

            // 3. حساب ضريبة الدخل
            decimal taxableBase = result.GrossSalary - result.EmployeeSocialSecurity - parameters.MonthlyTaxExemption;
            // With default parameters and basic 1,000,000 plus allowances 200,000, the base is
            // 1,200,000 − 50,000 − 250,000 = 900,000. The tax is then 250,000×3% + 250,000×5% +
            // 400,000×10% = 60,000. A zero or negative base leaves both tax fields at zero.
            if (taxableBase > 0)
            {
                result.TaxableIncome = taxableBase;
                result.IncomeTax = CalculateProgressiveTax(taxableBase, parameters.TaxBrackets);
            }
            else
            {
                result.TaxableIncome = 0m;
                result.IncomeTax = 0m;
            }

            // 4. صافي الرواتب النهائي بعد الحسميات
            result.TotalDeductions = result.EmployeeSocialSecurity + result.IncomeTax + result.AdvancesDeduction + result.AbsenceDeduction + result.OtherDeductions;
            // TotalDeductions keeps its full value while net pay is floored at zero, so when
            // deductions exceed gross, NetPayable no longer equals GrossSalary minus
            // TotalDeductions.
            result.NetPayable = Math.Max(0m, result.GrossSalary - result.TotalDeductions);

            // 5. تكلفة الموظف الإجمالية على جهة العمل
            result.TotalEmployerCost = result.GrossSalary + result.EmployerSocialSecurity;

            return result;
        }

        /// <summary>
        /// Walks the brackets in list order and, at each one, takes at most its width from the
        /// income still untaxed and taxes that slice at its rate, stopping once the income is used
        /// up.
        /// </summary>
        private static decimal CalculateProgressiveTax(decimal taxableIncome, List<TaxBracket> brackets)
        {
            if (brackets == null || brackets.Count == 0 || taxableIncome <= 0) return 0m;
            decimal tax = 0m;
            decimal remaining = taxableIncome;

            foreach (var bracket in brackets)
            {
                if (remaining <= 0) break;
                decimal bracketRange = bracket.MaxAmount - bracket.MinAmount;
                // A bracket with zero or reversed bounds is skipped without consuming income, so
                // the next bracket's width applies to that income instead.
                if (bracketRange <= 0) continue;

                // The last default bracket is decimal.MaxValue minus 1,000,000 wide, so it absorbs
                // all income left after the first three.
                decimal taxableInBracket = Math.Min(remaining, bracketRange);
                tax += taxableInBracket * bracket.RatePercent;
                remaining -= taxableInBracket;
            }
            // Only the total is rounded, not each slice.
            return Math.Round(tax, 2);
        }

        /// <summary>
        /// تجميع تكاليف الرواتب لتسجيلها في دفتر اليومية المحاسبي التفصيلي
        /// </summary>
        public sealed class PayrollRunSummary
        {
            public int TotalEmployees { get; set; }
            public decimal TotalBasicSalary { get; set; }
            public decimal TotalAllowances { get; set; }
            public decimal TotalOvertime { get; set; }
            public decimal TotalGrossSalary { get; set; }
            
            public decimal TotalEmployeeSocialSecurity { get; set; }
            public decimal TotalEmployerSocialSecurity { get; set; }
            public decimal TotalSocialSecurityRemittance { get; set; }
            
            public decimal TotalIncomeTax { get; set; }
            public decimal TotalAdvancesDeduction { get; set; }
            public decimal TotalAbsenceDeduction { get; set; }
            public decimal TotalDeductions { get; set; }
            
            public decimal TotalNetPayable { get; set; }
            public decimal TotalEmployerCost { get; set; }
        }

        /// <summary>
        /// Returns an all-zero summary for null input; otherwise it counts each result and adds its
        /// fields. OtherDeductions has no total of its own and reaches the summary only through
        /// TotalDeductions.
        /// </summary>
        public static PayrollRunSummary SummarizePayroll(IEnumerable<EmployeeSalaryResult> results)
        {
            var summary = new PayrollRunSummary();
            if (results == null) return summary;

            foreach (var res in results)
            {
                summary.TotalEmployees++;
                summary.TotalBasicSalary += res.BasicSalary;
                summary.TotalAllowances += res.Allowances;
                summary.TotalOvertime += res.OvertimeAmount;
                summary.TotalGrossSalary += res.GrossSalary;
                
                summary.TotalEmployeeSocialSecurity += res.EmployeeSocialSecurity;
                summary.TotalEmployerSocialSecurity += res.EmployerSocialSecurity;
                
                summary.TotalIncomeTax += res.IncomeTax;
                summary.TotalAdvancesDeduction += res.AdvancesDeduction;
                summary.TotalAbsenceDeduction += res.AbsenceDeduction;
                summary.TotalDeductions += res.TotalDeductions;
                
                summary.TotalNetPayable += res.NetPayable;
                summary.TotalEmployerCost += res.TotalEmployerCost;
            }

            // Derived after the loop as employee plus employer contributions, giving 50,000 +
            // 120,000 = 170,000 for a single worker on basic 1,000,000.
            summary.TotalSocialSecurityRemittance = summary.TotalEmployeeSocialSecurity + summary.TotalEmployerSocialSecurity;
            return summary;
        }

        /// <summary>
        /// حساب مخصص إجازات مستحقة مدفوع (Accumulated Liability) وفق معيار IAS 19
        /// </summary>
        public static decimal CalculateAccumulatedLeaveProvision(decimal unusedLeaveDays, decimal dailyRate)
        {
            // Returns zero if either input is zero or negative; otherwise 12.5 days × 40,000 gives
            // 500,000.
            if (unusedLeaveDays <= 0 || dailyRate <= 0) return 0m;
            return Math.Round(unusedLeaveDays * dailyRate, 2);
        }

        /// <summary>
        /// اختبار ذاتي شفاف للتأكد من توازن حسابات المعيار الدولي
        /// </summary>
        public static bool ValidateGoldenTest(out string details)
        {
            // An exemption of 2,000,000 exceeds the taxable base, so the check covers social
            // security and net pay with income tax forced to zero.
            var configJson = new PayrollParameters
            {
                EmployeeContributionRate = 0.05m,
                EmployerContributionRate = 0.12m,
                SocialSecurityOnBasicOnly = true,
                SocialSecurityWageCeiling = 0, // بدون سقف
                MonthlyTaxExemption = 2000000m
            };

            var input = new EmployeeSalaryInput
            {
                WorkerId = 1,
                DisplayName = "العامل الاختباري",
                BasicSalary = 1000000m,
                Allowances = 200000m,
                OvertimeHours = 0,
                OvertimeRate = 0,
                AdvancesDeduction = 0,
                AbsenceDeduction = 0
            };

            // Trace: gross is 1,200,000, and contributions on basic 1,000,000 are 50,000 and
            // 120,000. The tax base 1,200,000 − 50,000 − 2,000,000 is negative, so tax is 0 and
            // net is 1,150,000.
            var result = CalculateEmployeeSalary(input, configJson);

            // التوقعات الحرفية:
            // الراتب الإجمالي = 1,200,000
            // ضمان موظف 5% من الأساسي = 50,000
            // ضمان جهة عمل 12% من الأساسي = 120,000
            // صافي الراتب = 1,200,000 - 50,000 = 1,150,000
            // إجمالي الضمان = 170,000
            bool c1 = result.GrossSalary == 1200000m;
            bool c2 = result.EmployeeSocialSecurity == 50000m;
            bool c3 = result.EmployerSocialSecurity == 120000m;
            bool c4 = result.NetPayable == 1150000m;
            decimal totalSocialSecurity = result.EmployeeSocialSecurity + result.EmployerSocialSecurity;
            bool c5 = totalSocialSecurity == 170000m;

            bool success = c1 && c2 && c3 && c4 && c5;
            // details is filled whether or not the checks pass, pairing each actual value with its
            // expected figure and a match marker.
            details = string.Format("Gross Salary: {0} (Expected: 1200000) -> {1}, Emp SSR: {2} (Expected: 50000) -> {3}, Employer SSR: {4} (Expected: 120000) -> {5}, Net Payable: {6} (Expected: 1150000) -> {7}, Total SSR: {8} (Expected: 170000) -> {9}",
                result.GrossSalary, c1 ? "تطابق" : "خطأ", result.EmployeeSocialSecurity, c2 ? "تطابق" : "خطأ", result.EmployerSocialSecurity, c3 ? "تطابق" : "خطأ", result.NetPayable, c4 ? "تطابق" : "خطأ", totalSocialSecurity, c5 ? "تطابق" : "خطأ");

            return success;
        }
    }
}
