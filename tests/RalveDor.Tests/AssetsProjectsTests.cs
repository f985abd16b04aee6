using System;
using RalveDor.AppClasses.Assets;
using RalveDor.AppClasses.Contracts;
using Xunit;

namespace RalveDor.Tests
{
    // Fixed assets, contracts, leases, projects and payroll: the rules the screens rest on, through
    // the program's own classes. The services below the screens still wait on the shared data
    // classes (DatabaseAccess, FormKit ...) to compile; their tests follow once they do.
    public class AssetsProjectsTests
    {
        [Fact]
        public void InvestmentPropertyCarryingAmountAndSurplus()
        {
            // The engine's own acceptance case: cost 500m, depreciation 50m, fair value 620m.
            decimal carrying = InvestmentPropertyEngine.CalculateCarryingAmount(500_000_000m, 50_000_000m, 0m);
            Assert.Equal(450_000_000m, carrying);
            Assert.Equal(170_000_000m, InvestmentPropertyEngine.CalculateFairValueSurplus(620_000_000m, carrying));
            // Over-depreciation floors at zero; a deficit stays negative.
            Assert.Equal(0m, InvestmentPropertyEngine.CalculateCarryingAmount(100m, 80m, 30m));
            Assert.Equal(-50m, InvestmentPropertyEngine.CalculateFairValueSurplus(400m, 450m));
            Assert.True(InvestmentPropertyEngine.RunGoldenTestUasC3020(out string report), report);
            Assert.Throws<ArgumentOutOfRangeException>(() => InvestmentPropertyEngine.CalculateCarryingAmount(-1m, 0m, 0m));
        }

        [Fact]
        public void InvestmentPropertyValuationIsValidatedBeforeSaving()
        {
            var valuation = new InvestmentPropertyValuation { AssetId = 7, FairValue = 1000m, ValuerName = "valuer", HierarchyLevel = ValuationHierarchyLevel.Level2 };
            InvestmentPropertyEngine.ValidateValuation(valuation);

            // A level-3 valuation needs its significant inputs; a zero fair value and an unknown
            // level are refused.
            valuation.HierarchyLevel = ValuationHierarchyLevel.Level3;
            Assert.Throws<InvalidOperationException>(() => InvestmentPropertyEngine.ValidateValuation(valuation));
            valuation.SignificantInputs = "cap rate 8.5%";
            InvestmentPropertyEngine.ValidateValuation(valuation);
            valuation.HierarchyLevel = (ValuationHierarchyLevel)9;
            Assert.Throws<InvalidOperationException>(() => InvestmentPropertyEngine.ValidateValuation(valuation));
            valuation.HierarchyLevel = ValuationHierarchyLevel.Level1;
            valuation.FairValue = 0m;
            Assert.Throws<InvalidOperationException>(() => InvestmentPropertyEngine.ValidateValuation(valuation));
        }

        [Fact]
        public void InvestmentPropertyCapRateSensitivity()
        {
            var (value, delta) = InvestmentPropertyEngine.CalculateSensitivity(620_000_000m, 8.5m, 0.5m);
            Assert.Equal(585_555_555.56m, value);
            Assert.Equal(-34_444_444.44m, delta);
            Assert.Equal((0m, 0m), InvestmentPropertyEngine.CalculateSensitivity(0m, 8.5m, 0.5m));
        }

        [Fact]
        public void ContractAmendmentKindsShowEachPart()
        {
            Assert.NotEqual(ContractDisplay.KindFlagsName(ContractAmendmentKind.Scope),
                ContractDisplay.KindFlagsName(ContractAmendmentKind.Scope | ContractAmendmentKind.Price));
            Assert.Equal(ContractDisplay.MilestoneStatusName(ContractMilestoneStatus.Superseded),
                ContractDisplay.MilestoneStatusName(ContractMilestoneStatus.SupersededByAmendment));
        }
        [Fact]
        public void LeaseScheduleRunsTheLiabilityDownToZero()
        {
            Assert.True(RalveDor.AppClasses.Leases.Ifrs16LeaseEngine.ValidateGoldenExample(out string report), report);
            var p = new RalveDor.AppClasses.Leases.Ifrs16LeaseEngine.LeaseParameters { LeaseTermMonths = 12, PeriodicPayment = 1000m, AnnualDiscountRatePercent = 12m, PeriodicDiscountRatePercent = 1m, StartDate = new DateTime(2026, 1, 1) };
            var schedule = RalveDor.AppClasses.Leases.Ifrs16LeaseEngine.ComputeSchedule(p);
            Assert.Equal(12, schedule.Lines.Count);
            Assert.Equal(12000m, schedule.TotalPayments, 0); // the last payment absorbs the rounding
            // Interest is what the payments carry above the present value, and the last line
            // closes the liability.
            Assert.Equal(schedule.TotalPayments - schedule.InitialLiability, schedule.TotalInterest, 0);
            Assert.Equal(0m, Math.Round(schedule.Lines[11].ClosingLiability, 0));
        }

        [Fact]
        public void PayrollNetIsGrossLessDeductions()
        {
            Assert.True(RalveDor.AppClasses.Payroll.Ias19PayrollEngine.ValidateGoldenTest(out string details), details);
            var parameters = new RalveDor.AppClasses.Payroll.Ias19PayrollEngine.PayrollParameters();
            var a = RalveDor.AppClasses.Payroll.Ias19PayrollEngine.CalculateEmployeeSalary(
                new RalveDor.AppClasses.Payroll.Ias19PayrollEngine.EmployeeSalaryInput { WorkerId = 1, BasicSalary = 1_000_000m, Allowances = 200_000m, AdvancesDeduction = 50_000m }, parameters);
            var b = RalveDor.AppClasses.Payroll.Ias19PayrollEngine.CalculateEmployeeSalary(
                new RalveDor.AppClasses.Payroll.Ias19PayrollEngine.EmployeeSalaryInput { WorkerId = 2, BasicSalary = 600_000m }, parameters);
            Assert.Equal(1_200_000m, a.GrossSalary);
            Assert.Equal(a.GrossSalary - a.TotalDeductions, a.NetPayable);
            Assert.Equal(50_000m, a.EmployeeSocialSecurity); // 5% of the basic salary only
            var run = RalveDor.AppClasses.Payroll.Ias19PayrollEngine.SummarizePayroll(new[] { a, b });
            Assert.Equal(a.NetPayable + b.NetPayable, run.TotalNetPayable);
        }
    }
}
