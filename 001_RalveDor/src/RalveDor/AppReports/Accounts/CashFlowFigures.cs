/*
 * Reads the cash-flow statement's figures from a DataTable into one record of nullable amounts and
 * dates, built by the static From factory. Amounts come from keyed lines in a chosen value column.
 * The method flag, the operating totals, the profit after tax and the period bounds come from the
 * table's extended properties instead.
 */
using System;
using System.Data;
using App;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Figures of the statement of cash flows: net cash movements read from
    /// the statement's data table.
    /// </summary>
    public sealed class CashFlowFigures
    {
        /// <summary>
        /// Set only after both a key column and a value column are found. While false, every other
        /// field keeps its default of null or false.
        /// </summary>
        public bool Available;
        public bool Indirect;
        public decimal? Opening, Closing, TotalNet, FxEffect;
        public decimal? OperatingTotal, OperatingBalancingLine;
        public decimal? AddDepreciation;          // indirect method only
        public decimal? OperatingIndirect, OperatingDirect;
        public decimal? PeriodProfitAfterTax;
        public DateTime? PeriodFrom, PeriodTo;
        #region Construction from the data table

        public static CashFlowFigures From(DataTable table)
        {
            CashFlowFigures f = new CashFlowFigures();
            if (table == null || DataValueReader.FindKeyColumn(table) == null) return f;
            // The first of the two candidate value columns that exists is used. If neither exists,
            // the record is returned unavailable.
            string valueKey = table.Columns.Contains(Localization2.UiStrings.bpV()) ? Localization2.UiStrings.bpV()
                : (table.Columns.Contains(Localization2.UiStrings.Yh()) ? Localization2.UiStrings.Yh() : null);
            if (valueKey == null) return f;
            f.Available = true;

            string method = DataValueReader.GetExtendedString(table, Localization2.UiStrings.dBL());
            // An explicit method property decides, compared case-insensitively. Only when that
            // property is empty does the presence of a particular line key mark the statement as
            // indirect.
            f.Indirect = method.Length > 0
                ? string.Equals(method, Localization2.UiStrings.dBl(), StringComparison.OrdinalIgnoreCase)
                : DataValueReader.HasLineKey(table, Localization2.UiStrings.DHK());

            f.Opening = DataValueReader.LookupDecimal(table, Localization2.UiStrings.Crl(), valueKey, true);
            f.Closing = DataValueReader.LookupDecimal(table, Localization2.UiStrings.CrM(), valueKey, true);
            f.TotalNet = DataValueReader.LookupDecimal(table, Localization2.UiStrings.DHh(), valueKey, true);
            f.FxEffect = DataValueReader.LookupDecimal(table, Localization2.UiStrings.EE(), valueKey, true);
            // The total of changes in cash from operating activities.
            f.OperatingTotal = DataValueReader.LookupDecimal(table, Localization2.UiStrings.CrK(), valueKey, true);
            f.OperatingBalancingLine = DataValueReader.LookupDecimal(table, Localization2.UiStrings.dBM(), valueKey, true);
            // Looked up only for the indirect method, so a direct-method statement leaves this
            // null even if such a line exists in the table.
            f.AddDepreciation = f.Indirect ? DataValueReader.LookupDecimal(table, Localization2.UiStrings.dBm(), valueKey, true) : (decimal?)null;
            // These extended-property reads do not depend on the chosen value column.
            f.OperatingIndirect = DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.dBN());
            f.OperatingDirect = DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.dBn());
            f.PeriodProfitAfterTax = DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.dBB());
            f.PeriodFrom = DataValueReader.GetExtendedDate(table, Localization2.UiStrings.dBO());
            f.PeriodTo = DataValueReader.GetExtendedDate(table, Localization2.UiStrings.dBo());
            return f;
        }
        #endregion
    }
}
