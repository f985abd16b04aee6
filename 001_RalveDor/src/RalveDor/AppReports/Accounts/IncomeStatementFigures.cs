/*
 * Reads headline income statement amounts from a report DataTable, finding each row by its line
 * key through DataValueReader. From needs a key column and the bpV() amount column; without them
 * the object stays unavailable with every amount null. Each lookup passes zeroWhenMissing as true,
 * so once Available the main amounts are 0 rather than null when their line is absent. OCI in
 * result accounts and depreciation stay null unless their own conditions hold, and the
 * previous-period profit is read only when a comparison source and date are recorded.
 */
using System;
using System.Data;

namespace RalveDor.AppReports.Accounts
{
    public sealed class IncomeStatementFigures
    {
        public bool Available;

        public decimal? ProfitAfterTax;
        public decimal? ProfitBeforeTax;
        public decimal? IncomeTax;
        public decimal? OtherComprehensiveIncome;
        public decimal? Depreciation;
        public decimal? ProfitAfterTaxPrevious;

        public DateTime? PreviousAsOf;

        public decimal? OciInResultAccounts;
        public bool HasOciInResultLine;

        public string PreviousSource = Localization2.UiStrings.Caz();

        public static IncomeStatementFigures From(DataTable table)
        {
            var f = new IncomeStatementFigures();
            if (table == null
                || App.DataValueReader.FindKeyColumn(table) == null
                || !table.Columns.Contains(Localization2.UiStrings.bpV()))
            {
                return f;
            }

            f.Available = true;
            f.ProfitAfterTax = App.DataValueReader.LookupDecimal(table, Localization2.UiStrings.CTc(), Localization2.UiStrings.bpV(), true);
            f.ProfitBeforeTax = App.DataValueReader.LookupDecimal(table, Localization2.UiStrings.CTC(), Localization2.UiStrings.bpV(), true);
            f.IncomeTax = App.DataValueReader.LookupDecimal(table, Localization2.UiStrings.CTb(), Localization2.UiStrings.bpV(), true);
            f.OtherComprehensiveIncome = App.DataValueReader.LookupDecimal(table, Localization2.UiStrings.DpB(), Localization2.UiStrings.bpV(), true);

            f.HasOciInResultLine = App.DataValueReader.HasLineKey(table, Localization2.UiStrings.DpI());
            // Left null rather than 0 when the DpI() line is absent, so callers can tell a missing
            // line from a zero one.
            f.OciInResultAccounts = f.HasOciInResultLine
                ? App.DataValueReader.LookupDecimal(table, Localization2.UiStrings.DpI(), Localization2.UiStrings.bpV(), true)
                : null;

            var basisDiffers = !string.Equals(
                App.DataValueReader.GetExtendedString(table, Localization2.UiStrings.dBA()),
                Localization2.UiStrings.ajH(),
                StringComparison.OrdinalIgnoreCase);
            // Depreciation is looked up when its line exists or when the dBA() basis text differs
            // from ajH(), ignoring case. In the second case a missing line gives 0; if neither
            // holds, the value is null.
            f.Depreciation = App.DataValueReader.HasLineKey(table, Localization2.UiStrings.dBa()) || basisDiffers
                ? App.DataValueReader.LookupDecimal(table, Localization2.UiStrings.dBa(), Localization2.UiStrings.bpV(), true)
                : null;

            f.PreviousSource = App.DataValueReader.GetExtendedString(table, Localization2.UiStrings.Dfl());
            if (f.PreviousSource.Length == 0)
            {
                f.PreviousSource = Localization2.UiStrings.Caz();
            }

            f.PreviousAsOf = App.DataValueReader.GetExtendedDate(table, Localization2.UiStrings.DGu());
            // This uses the same comparison test as BalanceSheetFigures.HasPrevious, but checks
            // the DGm() column. When the test fails, ProfitAfterTaxPrevious stays null.
            if (table.Columns.Contains(Localization2.UiStrings.DGm())
                && !string.Equals(f.PreviousSource, Localization2.UiStrings.Caz(), StringComparison.OrdinalIgnoreCase)
                && f.PreviousAsOf != null)
            {
                f.ProfitAfterTaxPrevious = App.DataValueReader.LookupDecimal(table, Localization2.UiStrings.CTc(), Localization2.UiStrings.DGm(), true);
            }

            return f;
        }
    }
}
