/*
 * Folds a statement-of-changes-in-equity DataTable into one record of per-component figures plus
 * statement totals. From first reads the previous-period and opening settings from the table's
 * extended properties. It then picks a layout by which columns exist, testing the movement layout
 * first, so a table carrying both column sets is read as movements. The movement reader classifies
 * each row with KindOf and spreads the row's per-component columns through AddKind. The template
 * reader copies one row per component instead. Components are created on demand by Component,
 * keyed by ordinal string, and DividendsTotal later sums them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using App;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Figures of the statement of changes in equity: one column per equity
    /// component, keyed by <see cref="ComponentKeys"/>.
    ///
    /// Two source layouts are folded into one figures record:
    ///   a movement layout — one row per movement category, split across the
    ///                 component columns;
    ///   a template layout — one row per component with its opening,
    ///                 movements and closing.
    /// </summary>
    public sealed class EquityChangesFigures
    {
        /// <summary>
        /// True only when one of the two layouts was recognised and read. Extended-property fields
        /// such as the previous-period data are filled even when this stays false.
        /// </summary>
        public bool Available;
        /// <summary>
        /// Stays empty when neither layout's columns are present. Otherwise it holds the constant
        /// of the layout that was read.
        /// </summary>
        public string Layout = string.Empty;

        /// <summary>
        /// Filled only through Component, so each key maps to exactly one figures object.
        /// </summary>
        public readonly Dictionary<string, EquityComponentFigures> Components =
            new Dictionary<string, EquityComponentFigures>(StringComparer.Ordinal);

        /// <summary>
        /// In the movement layout these are sums of the rows' amount column, not of the component
        /// columns. In the template layout they are copied from the total row.
        /// </summary>
        public decimal? OpeningTotal, ClosingTotal, ProfitTotal, OciTotal, PeriodProfitProperty;
        /// <summary>
        /// From resets this to the same default whenever the extended property is empty. It
        /// therefore never ends up as an empty string after From.
        /// </summary>
        public string PreviousSource = Localization2.UiStrings.Caz();
        /// <summary>Opening balances are entered manually.</summary>
        public bool ManualOpening;
        /// <summary>
        /// True only when the previous-period extended property holds a DataTable, the source
        /// differs from the default (case-insensitively), and both the previous date and the
        /// previous closing total are present.
        /// </summary>
        public bool HasPrevious;
        public DateTime? PreviousAsOf;
        public decimal? PreviousClosingTotal;
        public bool PreviousRestated;
        /// <summary>
        /// Zero unless PreviousRestated is set; a missing restatement amount also becomes zero.
        /// </summary>
        public decimal PreviousRestatementEquityDelta;

        /// <summary>Non-controlling interest component key.</summary>
        public const string NciKey = "2615";

        /// <summary>The component keys of the template layout.</summary>
        public static readonly string[] ComponentKeys = {
            Localization2.UiStrings.DpQ(), Localization2.UiStrings.Dpq(), Localization2.UiStrings.Dic(), Localization2.UiStrings.bar(),
            Localization2.UiStrings.Dpo() };

        /// <summary>
        /// Maps each component key to the movement-layout column that holds its share of a row. It
        /// has six entries, one more than ComponentKeys, so the movement layout always creates six
        /// components.
        /// </summary>
        private static readonly Dictionary<string, string> SummaryColumns =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { Localization2.UiStrings.DpQ(), Localization2.UiStrings.Dgt() },
                { Localization2.UiStrings.Dpq(), Localization2.UiStrings.DgU() },
                { Localization2.UiStrings.Dic(), Localization2.UiStrings.Dgu() },
                { Localization2.UiStrings.bar(), Localization2.UiStrings.DgV() },
                { Localization2.UiStrings.Dpo(), Localization2.UiStrings.Dgv() },
                { Localization2.UiStrings.DpR(), Localization2.UiStrings.DgW() },
            };

        /// <summary>The presentation column a movement row belongs to.</summary>
        private enum EquityMovementKind { Oci, Profit, Dividends, Reserve, Capital, Transfer, LossWriteOff, Policy, Minority, Other }

        /// <summary>Sum of the dividends of all components, when figures are available.</summary>
        public decimal? DividendsTotal
        {
            get
            {
                // Returns null rather than zero when no layout was read.
                if (!Available) return null;
                // An available record with no components reports 0.
                return Components.Values.Sum(c => c.Dividends);
            }
        }

        /// <summary>Returns the figures of a component, creating them on first use.</summary>
        public EquityComponentFigures Component(string key)
        {
            EquityComponentFigures f;
            // Ordinal lookup, so keys differing only in case create separate components.
            if (!Components.TryGetValue(key, out f))
            {
                // A new component is not marked Present here; each caller sets that flag itself.
                f = new EquityComponentFigures { Key = key };
                Components[key] = f;
            }
            return f;
        }

        #region Construction from the data table

        public EquityChangesFigures()
        {
        }

        /// <summary>
        /// Builds the column figures. A table carrying the movement layout
        /// yields the movement rows; a table carrying the template layout
        /// yields one row per component.
        /// </summary>
        public static EquityChangesFigures From(DataTable table)
        {
            EquityChangesFigures f = new EquityChangesFigures();
            // A null table yields an unavailable record with every default in place, including the
            // default PreviousSource.
            if (table == null) return f;
            f.PeriodProfitProperty = DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.dBB());
            // Manual opening is recognised only when the property equals one constant, ignoring
            // case. Any other value, or an empty one, leaves it false.
            f.ManualOpening = string.Equals(DataValueReader.GetExtendedString(table, Localization2.UiStrings.dBb()), Localization2.UiStrings.Dfo(), StringComparison.OrdinalIgnoreCase);
            f.PreviousSource = DataValueReader.GetExtendedString(table, Localization2.UiStrings.Dfl());
            if (f.PreviousSource.Length == 0) f.PreviousSource = Localization2.UiStrings.Caz();
            f.PreviousAsOf = DataValueReader.GetExtendedDate(table, Localization2.UiStrings.DGu());
            f.PreviousClosingTotal = DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.dBC());
            f.PreviousRestated = DataValueReader.GetExtendedBool(table, Localization2.UiStrings.daZ());
            // The delta is read only for restated periods, so a stale delta property is ignored
            // when the restated flag is off.
            f.PreviousRestatementEquityDelta = f.PreviousRestated ? DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.dBc()).GetValueOrDefault() : 0m;
            f.HasPrevious = DataValueReader.GetExtendedProperty(table, Localization2.UiStrings.DGs()) is DataTable
                && !string.Equals(f.PreviousSource, Localization2.UiStrings.Caz(), StringComparison.OrdinalIgnoreCase)
                && f.PreviousAsOf.HasValue && f.PreviousClosingTotal.HasValue;

            // Requires the category, amount and first component-share column together. Missing any
            // of them falls through to the template test.
            if (table.Columns.Contains(Localization2.UiStrings.cTz())
                && table.Columns.Contains(Localization2.UiStrings.eN())
                && table.Columns.Contains(Localization2.UiStrings.Dgt()))
            {
                // Layout and Available are set only after reading, but the readers do not look at
                // them, so this order has no effect on the result.
                ReadingMovements(table, f);
                f.Available = true;
                f.Layout = Localization2.UiStrings.ajH();
            }
            else if (table.Columns.Contains(Localization2.UiStrings.avg()) && table.Columns.Contains(Localization2.UiStrings.DFN())
                 && table.Columns.Contains(Localization2.UiStrings.DGF()))
            {
                ReadingMemoranda(table, f);
                f.Available = true;
                f.Layout = Localization2.UiStrings.dBD();
            }
            return f;
        }

        /// <summary>
        /// Classifies a movement row into the presentation column its change
        /// kind belongs to: first by its category, then by its order code,
        /// then by the description keywords. An unrecognised movement is
        /// still counted as <see cref="EquityMovementKind.Other"/>.
        /// </summary>
        private static EquityMovementKind KindOf(string category, int? order, string text)
        {
            // The category is trimmed and upper-cased with the invariant culture, so surrounding
            // spaces and letter case do not affect the ordinal matches below.
            string normalised = (category ?? string.Empty).Trim().ToUpperInvariant();
            if (normalised == Localization2.UiStrings.dBd() || normalised == Localization2.UiStrings.baS()
                || normalised == Localization2.UiStrings.daS())
                return EquityMovementKind.Oci;
            if (normalised == Localization2.UiStrings.dBe()) return EquityMovementKind.Profit;
            if (normalised == Localization2.UiStrings.CkJ()) return EquityMovementKind.Dividends;
            if (normalised == Localization2.UiStrings.dBf()) return EquityMovementKind.Reserve;
            if (normalised == Localization2.UiStrings.dBg()) return EquityMovementKind.Capital;
            if (normalised == Localization2.UiStrings.dBE()) return EquityMovementKind.Transfer;
            if (normalised == Localization2.UiStrings.dBH()) return EquityMovementKind.LossWriteOff;
            if (normalised == Localization2.UiStrings.dBF()) return EquityMovementKind.Policy;
            if (normalised == Localization2.UiStrings.dBG()) return EquityMovementKind.Minority;

            // A missing order becomes -1, which matches no case. Example: an empty category with
            // order 25 returns Oci, and with order 65 returns Transfer.
            switch (order.GetValueOrDefault(-1))
            {
                case 20:
                case 25:
                    return EquityMovementKind.Oci;
                case 30:
                    return EquityMovementKind.Profit;
                case 40:
                    return EquityMovementKind.Dividends;
                case 50:
                    return EquityMovementKind.Reserve;
                case 60:
                    return EquityMovementKind.Capital;
                case 65:
                    return EquityMovementKind.Transfer;
                case 70:
                    return EquityMovementKind.LossWriteOff;
                case 80:
                    return EquityMovementKind.Policy;
                case 90:
                    return EquityMovementKind.Minority;
            }
            // No recognised category or order: fall back to the description keywords.
            string t = text ?? string.Empty;
            // These keyword checks use a case-sensitive ordinal Contains on the raw description,
            // and the first match wins. A text holding both the profit and the dividend keywords
            // is therefore classed as Profit.
            if (t.Contains(Localization2.UiStrings.DlJ())) return EquityMovementKind.Profit;
            if (t.Contains(Localization2.UiStrings.arO()) || t.Contains(Localization2.UiStrings.aNX())) return EquityMovementKind.Oci;
            if (t.Contains(Localization2.UiStrings.dBh())) return EquityMovementKind.Dividends;
            if (t.Contains(Localization2.UiStrings.dBI())) return EquityMovementKind.Reserve;
            if (t.Contains(Localization2.UiStrings.dBi())) return EquityMovementKind.Transfer;
            if (t.Contains(Localization2.UiStrings.dBJ())) return EquityMovementKind.LossWriteOff;
            if (t.Contains(Localization2.UiStrings.dBj())) return EquityMovementKind.Policy;
            if (t.Contains(Localization2.UiStrings.DgY())) return EquityMovementKind.Minority;
            if (t.Contains(Localization2.UiStrings.Dzp())) return EquityMovementKind.Capital;
            return EquityMovementKind.Other;
        }

        /// <summary>Adds a signed amount into the column the kind belongs to.</summary>
        private static void AddKind(EquityComponentFigures component, EquityMovementKind kind, decimal value)
        {
            // Values are added with their sign, so several rows of the same kind accumulate. Any
            // kind without its own case, Other included, goes to OtherMovement.
            switch (kind)
            {
                case EquityMovementKind.Oci: component.Oci += value; break;
                case EquityMovementKind.Profit: component.Profit += value; break;
                case EquityMovementKind.Dividends: component.Dividends += value; break;
                case EquityMovementKind.Reserve: component.Reserve += value; break;
                case EquityMovementKind.Capital: component.Capital += value; break;
                case EquityMovementKind.Transfer: component.Transfer += value; break;
                case EquityMovementKind.LossWriteOff: component.LossWriteOff += value; break;
                case EquityMovementKind.Policy: component.Policy += value; break;
                case EquityMovementKind.Minority: component.Minority += value; break;
                default: component.OtherMovement += value; break;
            }
        }

        /// <summary>Reads the movement layout: one row per movement, split across the component columns.</summary>
        private static void ReadingMovements(DataTable table, EquityChangesFigures figures)
        {
            // These accumulate over the amount column only; the per-component values are summed
            // separately inside the components.
            decimal openingSum = 0m;
            decimal closingSum = 0m;
            decimal profitSum = 0m;
            decimal ociSum = 0m;
            bool hasOpening = false;
            bool hasClosing = false;
            foreach (DataRow row in table.Rows)
            {
                // Upper-cased but not trimmed, unlike in KindOf, so a category with stray spaces
                // falls through to the movement branch.
                string category = DataValueReader.GetRowString(row, Localization2.UiStrings.cTz()).ToUpperInvariant();
                // A missing or unreadable amount counts as zero.
                decimal amount = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.eN()).GetValueOrDefault();
                // Rows with this category are dropped entirely: they reach neither the components
                // nor any total.
                if (category == Localization2.UiStrings.dBK()) continue;

                EquityMovementKind kind = EquityMovementKind.Other;
                // Only rows with this category or an empty one are classified. A row with any
                // other category that is not opening, adjustment or closing adds its values to
                // OtherMovement.
                if (category == Localization2.UiStrings.cGS() || category.Length == 0)
                {
                    kind = KindOf(DataValueReader.GetRowString(row, Localization2.UiStrings.daQ()),
                        DataValueReader.GetRowInt(row, Localization2.UiStrings.bxt()),
                        DataValueReader.GetRowString(row, Localization2.UiStrings.DgJ()));
                }

                // Every row that is not skipped marks all six components Present, even when its
                // component values are zero.
                foreach (KeyValuePair<string, string> column in SummaryColumns)
                {
                    decimal value = DataValueReader.GetRowDecimal(row, column.Value).GetValueOrDefault();
                    EquityComponentFigures component = figures.Component(column.Key);
                    component.Present = true;
                    // Opening, adjustment and closing rows go to their dedicated component fields.
                    // All other rows go to the column chosen by the row's kind.
                    if (category == Localization2.UiStrings.daR())
                        component.Opening += value;
                    else if (category == Localization2.UiStrings.dBk())
                        component.Adjustment += value;
                    else if (category == Localization2.UiStrings.bpQ())
                        component.Closing += value;
                    else
                        AddKind(component, kind, value);
                }

                // Adjustment rows feed the components but none of the totals.
                if (category == Localization2.UiStrings.daR())
                {
                    openingSum += amount;
                    hasOpening = true;
                }
                else if (category == Localization2.UiStrings.bpQ())
                {
                    closingSum += amount;
                    hasClosing = true;
                }
                else if (category != Localization2.UiStrings.dBk())
                {
                    // Other kinds, such as dividends, contribute to no total here.
                    if (kind == EquityMovementKind.Profit)
                        profitSum += amount;
                    else if (kind == EquityMovementKind.Oci)
                        ociSum += amount;
                }
            }
            // Example: rows with opening amount 100 and profit amount 20 and no closing row give
            // OpeningTotal 100, ProfitTotal 20 and a null ClosingTotal. With no opening row,
            // OpeningTotal becomes 0 rather than null.
            figures.OpeningTotal = hasOpening ? openingSum : 0m;
            figures.ClosingTotal = hasClosing ? closingSum : (decimal?)null;
            figures.ProfitTotal = profitSum;
            figures.OciTotal = ociSum;
        }

        /// <summary>Reads the template layout: a total row and one row per component.</summary>
        private static void ReadingMemoranda(DataTable table, EquityChangesFigures figures)
        {
            // Only template keys count as components here. The extra summary key is admitted
            // separately in the condition below.
            HashSet<string> keys = new HashSet<string>(ComponentKeys, StringComparer.Ordinal);
            foreach (DataRow row in table.Rows)
            {
                string code = DataValueReader.GetRowString(row, Localization2.UiStrings.DGF());
                // A row counts as the total row when its flag is set or its type equals the total
                // constant, ignoring case.
                if (DataValueReader.GetRowBool(row, Localization2.UiStrings.DGn())
                    || string.Equals(DataValueReader.GetRowString(row, Localization2.UiStrings.DFk()), Localization2.UiStrings.CUc(), StringComparison.OrdinalIgnoreCase))
                {
                    // Totals are assigned rather than added, so the last total row wins. Missing
                    // values become zero.
                    figures.OpeningTotal = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.avg()).GetValueOrDefault();
                    figures.ClosingTotal = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.DFN()).GetValueOrDefault();
                    figures.ProfitTotal = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.Dgp()).GetValueOrDefault();
                    figures.OciTotal = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.DgP()).GetValueOrDefault();
                }
                else if (keys.Contains(code) && DataValueReader.GetRowBool(row, Localization2.UiStrings.DGN())
                    || code == Localization2.UiStrings.DpR())
                {
                    // Fields are assigned, not added, so a later row with the same code replaces
                    // an earlier one. Transfer, adjustment and other-movement values are not read
                    // from this layout.
                    EquityComponentFigures component = figures.Component(code);
                    component.Present = true;
                    component.Opening = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.avg()).GetValueOrDefault();
                    component.Oci = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.DgP()).GetValueOrDefault();
                    component.Profit = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.Dgp()).GetValueOrDefault();
                    component.Dividends = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.DgQ()).GetValueOrDefault();
                    component.Reserve = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.Dgq()).GetValueOrDefault();
                    component.Capital = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.DgR()).GetValueOrDefault();
                    component.LossWriteOff = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.Dgr()).GetValueOrDefault();
                    component.Policy = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.DgS()).GetValueOrDefault();
                    component.Minority = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.Dgs()).GetValueOrDefault();
                    component.Closing = DataValueReader.GetRowDecimal(row, Localization2.UiStrings.DFN()).GetValueOrDefault();
                }
            }
        }
        #endregion
    }
}
