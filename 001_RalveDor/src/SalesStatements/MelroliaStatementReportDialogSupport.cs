/*
 * Supports the statement report screens with two pieces. RootDisclosureStatement holds the state
 * of one rendered statement. ReportHelpers pushes saved selections into a filter bar and writes
 * the as-of date into a query builder. ResolveComparison later reads that date back in the same
 * invariant format. The helpers also read flags and ids leniently and build a note band:
 * CreateHeaderBorder makes the collapsed band and its two text blocks, and ApplyValidationStyle
 * later fills, colours and shows or hides them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;

namespace SalesStatements
{
    /// <summary>
    /// State carrier for a rendered statement presentation.
    /// </summary>
    internal sealed class RootDisclosureStatement
    {
        /// <summary>
        /// String fields start empty rather than null, so a statement that was never filled still
        /// has displayable text.
        /// </summary>
        public string StatementName = string.Empty;
        public string RootDisplay = string.Empty;
        public string Title = string.Empty;
        public string SubTitle = string.Empty;
        public string Note = string.Empty;
        public DateTime AsOf;
        public DateTime? PreviousAsOf;
        public ReportValidationStatus NoteTone;
        public bool IsIncomeStatement;
        /// <summary>
        /// Rows is readonly: the list instance is fixed and is filled in place.
        /// </summary>
        public readonly List<RalveDor.AppForms.WpfNative.Reports.StatementRow> Rows = new List<RalveDor.AppForms.WpfNative.Reports.StatementRow>();
        public StatementRow Total;
        public DataTable PrintTable;
        public List<RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition> Columns = new List<RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition>();
        /// <summary>
        /// Until set otherwise, a statement has no comparison and a two-decimal amount format.
        /// </summary>
        public ReportComparisonResolution Comparison = ReportComparisonResolution.Disabled();
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }

    internal static class ReportHelpers
    {
        public const string PreviousAsOfKey = "pasof";
        public const string ManualKey = "manual";

        /// <summary>
        /// Invariant culture keeps the as-of text written by ApplyDateChoice and parsed by
        /// ResolveComparison identical whatever the user's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Selects the fiscal year, the as-of date, the prior-year comparison
        /// (only when that year ends before the selected one) and the cost center.
        /// </summary>
        internal static void ApplyFiscalYearFilter(ReportFilterBar filterBar, int fiscalYearId, DateTime asOf, int? previousFiscalYearId, int costCenterId)
        {
            if (filterBar == null)
            {
                return;
            }
            IReadOnlyList<ReportFiscalYear> years = filterBar.FiscalYears;
            // If fiscalYearId is not listed, the picker, date range and comparison year keep their
            // state, but the as-of range, comparison selection and cost center below are still
            // applied.
            ReportFiscalYear year = years.FirstOrDefault(y => y.Id == fiscalYearId);
            if (year != null && filterBar.FiscalYearPicker != null)
            {
                filterBar.FiscalYearPicker.SetYears(years, year.Id);
                if (filterBar.DateRange != null)
                {
                    filterBar.DateRange.SetFiscalYear(year, DateTime.Today, true);
                }
                if (filterBar.Comparison != null)
                {
                    filterBar.Comparison.SetCurrentYear(year, years);
                }
            }
            // The year is read back from the picker rather than taken from year, so an unknown
            // fiscalYearId falls back to whatever the picker already holds.
            ReportFiscalYear current = filterBar.FiscalYearPicker != null ? filterBar.FiscalYearPicker.SelectedYear : null;
            if (filterBar.DateRange != null)
            {
                // This runs after SetFiscalYear, so the as-of date range is the one left in place.
                filterBar.DateRange.SetRange(asOf, asOf);
            }
            if (filterBar.Comparison != null)
            {
                // A prior year qualifies only if it ends before the current year starts; a year
                // whose end falls on or after that start leaves the comparison at None. With no
                // current year, any listed id qualifies.
                bool hasPrevious = previousFiscalYearId.HasValue
                    && years.Any(y => y.Id == previousFiscalYearId.Value && (current == null || y.End < current.Start));
                filterBar.Comparison.SetSelection(
                    hasPrevious ? ReportComparisonMode.FiscalYear : ReportComparisonMode.None,
                    hasPrevious ? previousFiscalYearId : null);
            }
            if (filterBar.CostCenter != null)
            {
                // Keeps the bar's own center list and only changes the selection to costCenterId.
                filterBar.CostCenter.SetCenters(filterBar.CostCenter.Centers, costCenterId, false);
            }
        }

        internal static void ApplyDateChoice(ReportQueryBuilder builder, DateTime? asOf, bool isLatest)
        {
            // No builder or no date leaves the choices untouched; otherwise both entries are
            // overwritten on every call.
            if (builder == null || !asOf.HasValue)
            {
                return;
            }
            builder.Choices[Localization2.UiStrings.iZI()] = asOf.Value.ToString(Localization2.UiStrings.hy(), Inv);
            builder.Choices[Localization2.UiStrings.Dfo()] = isLatest ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP();
        }

        /// <summary>
        /// Comparison for a query: with a parsable as-of date the prior fiscal
        /// year (fiscal-year mode only) is paired with that date; otherwise the
        /// statement helpers resolve it.
        /// </summary>
        internal static ComparisonSpec ResolveComparison(ReportQuery query, IReadOnlyList<ReportFiscalYear> years, DatabaseAccess db)
        {
            // A null query or mode None yields NoComparison without reading any choices.
            if (query == null || query.ComparisonMode == ReportComparisonMode.None)
            {
                return ComparisonSpec.NoComparison;
            }
            string asOfText = query.Choice(Localization2.UiStrings.iZI(), null);
            DateTime asOfDate;
            // An empty or malformed as-of choice falls through to
            // IncomeStatementHelpers.ResolveComparison instead of failing.
            if (!string.IsNullOrEmpty(asOfText) && DateTime.TryParseExact(asOfText, Localization2.UiStrings.hy(), Inv, System.Globalization.DateTimeStyles.None, out asOfDate))
            {
                int? priorId;
                // Only FiscalYear mode carries a prior year id; other modes pair a null id with
                // the as-of date, whose time part is dropped.
                priorId = query.ComparisonMode == ReportComparisonMode.FiscalYear ? query.ComparisonFiscalYearId : null;
                return new ComparisonSpec(priorId, new DateTime?(asOfDate.Date), IncomeStatementHelpers.FindFiscalYearById(years, priorId), false);
            }
            return IncomeStatementHelpers.ResolveComparison(query, years, db);
        }

        internal static bool ReadBoolProperty(DataTable table, string key)
        {
            // A missing table or key gives false. A stored bool is returned as is; any other value
            // is true only if its invariant text parses as true, so null, DBNull or "yes" give
            // false.
            if (table == null || !table.ExtendedProperties.ContainsKey(key))
            {
                return false;
            }
            object value = table.ExtendedProperties[key];
            if (value is bool)
            {
                return (bool)value;
            }
            bool parsed;
            return value != null && value != DBNull.Value && bool.TryParse(Convert.ToString(value, Inv), out parsed) && parsed;
        }

        internal static bool TryParseFiscalYearId(string text, out int rootCode)
        {
            // Null input is treated as empty and fails both parses.
            string trimmed = (text ?? string.Empty).Trim();
            if (int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, Inv, out rootCode) && rootCode > 0)
            {
                return true;
            }
            // As a fallback, only ASCII digits are kept: " FY-12 " becomes 12, and "-5" fails the
            // positive check above but comes back as 5. More than nine digits is rejected, which
            // keeps the value within int range.
            string digits = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(trimmed, (System.Func<char, bool>)delegate(char ch) { return ch >= '0' && ch <= '9'; })));
            return digits.Length > 0 && digits.Length <= 9 && int.TryParse(digits, System.Globalization.NumberStyles.Integer, Inv, out rootCode) && rootCode > 0;
        }

        // Report note band: glyph + wrapped text, collapsed until a note is applied.
        internal static Border CreateHeaderBorder(out TextBlock iconText, out TextBlock noteText)
        {
            // The glyph starts in the default info style, matching the default branch of
            // ApplyValidationStyle.
            iconText = ReportGlyphs.Glyph(Localization2.UiStrings.elz(), 13, ReportBrushes.PrimaryDark);
            iconText.VerticalAlignment = VerticalAlignment.Top;
            iconText.Margin = new Thickness(0, 3, 0, 0);
            noteText = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid noteGrid = new Grid();
            noteGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            noteGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            noteGrid.Children.Add(iconText);
            Grid.SetColumn(noteText, 1);
            noteGrid.Children.Add(noteText);
            // The band starts collapsed until ApplyValidationStyle receives a note; only the top
            // corners are rounded, and a bottom rule separates it from what follows.
            return new Border
            {
                Padding = new Thickness(14, 7, 14, 7),
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = ReportBrushes.HeaderBackground,
                CornerRadius = new CornerRadius(11, 11, 0, 0),
                Visibility = Visibility.Collapsed,
                Child = noteGrid
            };
        }

        /// <summary>
        /// Shows the note with the tone's colours and glyph, or collapses the
        /// band when there is no note.
        /// </summary>
        internal static void ApplyValidationStyle(Border border, TextBlock iconText, TextBlock noteText, string noteHtml, ReportValidationStatus tone)
        {
            // A missing element makes this a no-op, so callers pass the blocks created by
            // CreateHeaderBorder.
            if (border == null || iconText == null || noteText == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(noteHtml))
            {
                noteText.Text = string.Empty;
                border.Visibility = Visibility.Collapsed;
                return;
            }
            // The note goes into TextBlock.Text, so any markup in noteHtml is shown as literal
            // text.
            noteText.Text = noteHtml.Trim();
            switch (tone)
            {
                case ReportValidationStatus.Danger:
                    border.Background = ReportBrushes.DangerSoft;
                    iconText.Text = Localization2.UiStrings.elZ();
                    iconText.Foreground = ReportBrushes.Danger;
                    noteText.Foreground = ReportBrushes.Danger;
                    break;
                case ReportValidationStatus.Warning:
                    border.Background = ReportBrushes.WarningSoft;
                    iconText.Text = Localization2.UiStrings.uJ();
                    iconText.Foreground = ReportBrushes.Warning;
                    noteText.Foreground = ReportBrushes.Warning;
                    break;
                // Any tone other than Danger or Warning restores the look CreateHeaderBorder set,
                // so a reused band does not keep an earlier warning's colours.
                default:
                    border.Background = ReportBrushes.HeaderBackground;
                    iconText.Text = Localization2.UiStrings.elz();
                    iconText.Foreground = ReportBrushes.PrimaryDark;
                    noteText.Foreground = ReportBrushes.Navy;
                    break;
            }
            border.Visibility = Visibility.Visible;
        }
    }
}
