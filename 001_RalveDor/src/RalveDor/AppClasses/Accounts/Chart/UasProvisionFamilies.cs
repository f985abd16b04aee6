/*
 * Declares provision ChartFamily values as static fields inside nested classes. AllFamilies
 * returns whatever UasChartMap.EnumerateFamilies yields for this type.
 */
using System.Collections.Generic;
using RalveDor.Resources.Languages;

namespace RalveDor.AppClasses.Accounts.Chart
{
    /// <summary>
    /// مخصصات الخسائر الائتمانية UAS.
    /// </summary>
    public static class UasProvisionFamilies
    {
        public static IEnumerable<KeyValuePair<string, ChartFamily>> AllFamilies()
            => UasChartMap.EnumerateFamilies(typeof(UasProvisionFamilies));

        public static class Receivables
        {
            /// <summary>
            /// Both families pass false for the two trailing constructor flags. AlwaysExcluded
            /// holds one code, and its second list is its own localized name.
            /// </summary>
            public static readonly ChartFamily DefaultScope = new ChartFamily(
                Emp.AccountName_AllowanceForDoubtfulDebts,
                new[] { "debtors", "sales revenue", "4120-1", "4110-1", "1):1112" },
                new[] { "debtors", "sales revenue", "4120-1", "4110-1", "allowance for doubtful debts" },
                false, false);

            public static readonly ChartFamily AlwaysExcluded = new ChartFamily(
                Emp.Account_AllowanceDoubtfulDebt,
                new[] { "1130-7022" },
                new[] { Emp.Account_AllowanceDoubtfulDebt },
                false, false);
        }
    }
}
