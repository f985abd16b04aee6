/*
 * Provides the pieces of a WPF report workspace. A header panel places a title beside a command
 * strip and, on each measure pass, tells the strip which density to use for the current width. A
 * collapsible reconciliation strip shows a report's worst severity and summary and rebuilds a grid
 * of its checks on every SetReport call. The second namespace holds one-way binding converters for
 * amounts, signs, indentation and visibility, a comparer for sorting statement rows by column key,
 * and a helper that links flat statement rows into a parent tree. ReportHeaderPanel's arrange pass
 * reads DesiredSize values that only its measure pass sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppReports.Accounts;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// Horizontal stack that holds a density value set from outside and raises DensityChanged only
    /// when that value actually changes, so listeners can swap their content for the new size.
    /// </summary>
    public sealed class ReportCommandStrip : StackPanel
    {
        /// <summary>
        /// Starts at the enum's default value; no event fires for this initial value, only for
        /// later changes made through SetDensity.
        /// </summary>
        private ReportCommandDensity _density;

        public event Action<ReportCommandDensity> DensityChanged;

        public ReportCommandStrip()
        {
            Orientation = Orientation.Horizontal;
            VerticalAlignment = VerticalAlignment.Center;
        }

        public ReportCommandDensity Density
        {
            get { return _density; }
        }

        /// <summary>
        /// ReportHeaderPanel calls this on every measure pass, so the equality check keeps repeated
        /// passes at the same width from raising the event again.
        /// </summary>
        public void SetDensity(ReportCommandDensity density)
        {
            if (_density == density)
                return;
            _density = density;
            // Copying the delegate to a local before the null check means a handler removed
            // between the check and the call cannot leave a null invocation.
            Action<ReportCommandDensity> handler = DensityChanged;
            if (handler != null)
                handler(density);
        }
    }

    /// <summary>
    /// Two-child panel: the title sits on the left and takes whatever width remains, the command
    /// strip sits on the right at its desired width, and both are centred vertically.
    /// </summary>
    public sealed class ReportHeaderPanel : Panel
    {
        /// <summary>
        /// Added to the measured width before comparing against the density thresholds, so the
        /// thresholds apply to the width plus this margin rather than to the panel's own width.
        /// </summary>
        private const double RootHorizontalMargin = 20;
        public const double CompactShellWidth = 860;
        public const double TinyShellWidth = 620;
        private readonly UIElement _title;
        private readonly ReportCommandStrip _commands;

        public ReportHeaderPanel(UIElement title, ReportCommandStrip commands)
        {
            if (title == null)
                throw new ArgumentNullException("title");
            if (commands == null)
                throw new ArgumentNullException("commands");
            _title = title;
            _commands = commands;
            Children.Add(_title);
            Children.Add(_commands);
        }

        /// <summary>
        /// Comparisons are strict, so a boundary value falls into the wider band: 600 gives Tiny,
        /// 620 and 700 give Compact, 860 gives Full.
        /// </summary>
        public static ReportCommandDensity DensityFor(double shellWidth)
        {
            if (shellWidth < TinyShellWidth)
                return ReportCommandDensity.Tiny;
            if (shellWidth < CompactShellWidth)
                return ReportCommandDensity.Compact;
            return ReportCommandDensity.Full;
        }

        /// <summary>
        /// Density is set before the strip is measured, so the strip's desired size already
        /// reflects any content its DensityChanged listeners swapped in. Example: an available
        /// width of 700 becomes 720, which selects Compact; if the strip then wants 300, the title
        /// is measured against 400.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            double widthValue = availableSize.Width;
            // With unbounded or NaN width, density falls back to Full and both children are
            // measured against infinity.
            bool unbounded = double.IsInfinity(widthValue) || double.IsNaN(widthValue);
            _commands.SetDensity(DensityFor(unbounded ? double.PositiveInfinity : widthValue + RootHorizontalMargin));
            _commands.Measure(new Size(unbounded ? double.PositiveInfinity : widthValue, double.PositiveInfinity));
            double commandWidth = _commands.DesiredSize.Width;
            _title.Measure(new Size(unbounded ? double.PositiveInfinity : Math.Max(0, widthValue - commandWidth), double.PositiveInfinity));
            double height = Math.Max(_title.DesiredSize.Height, _commands.DesiredSize.Height);
            // When the width is bounded the panel claims all of it; only when unbounded does it
            // report the sum of the two children's widths.
            return new Size(unbounded ? _title.DesiredSize.Width + commandWidth : widthValue, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The strip is clamped to the final width, so when it is wider than the panel it takes
            // the whole width and the title gets zero.
            double commandWidth = Math.Min(_commands.DesiredSize.Width, finalSize.Width);
            double titleWidth = Math.Max(0, finalSize.Width - commandWidth);
            _title.Arrange(new Rect(0, Center(_title, finalSize.Height), titleWidth, _title.DesiredSize.Height));
            _commands.Arrange(new Rect(titleWidth, Center(_commands, finalSize.Height), commandWidth, _commands.DesiredSize.Height));
            return finalSize;
        }

        /// <summary>
        /// Returns the top offset that centres the child, e.g. slot height 40 and child height 20
        /// give 10; a child taller than the slot gets 0 and is top-aligned.
        /// </summary>
        private static double Center(UIElement element, double height)
        {
            return Math.Max(0, (height - element.DesiredSize.Height) / 2);
        }
    }

    /// <summary>
    /// Adds no members or behaviour beyond Grid.
    /// </summary>
    public sealed class ReportContentMarker : Grid
    {
        public ReportContentMarker() { }
    }

    /// <summary>
    /// Stays collapsed until SetReport receives a report. Row 0 holds a status glyph, summary
    /// title, scope caption and a toggle button; row 1 holds a height-capped scroller around the
    /// checks table, collapsed until the toggle is clicked.
    /// </summary>
    public sealed class ReconciliationStrip : Border
    {
        private readonly TextBlock _glyph;
        private readonly TextBlock _title;
        private readonly TextBlock _scope;
        private readonly Button _toggle;
        private readonly TextBlock _toggleText;
        private readonly Grid _table;
        private readonly ScrollViewer _details;
        private bool _expanded;
        /// <summary>
        /// One format, fixed at two decimals, used for every amount cell the table writes.
        /// </summary>
        private readonly ReportAmountFormat _format = ReportAmountFormat.FromDecimals(2, true, false);

        public ReconciliationStrip()
        {
            // Only a top border is drawn, which separates the strip from the content above it.
            BorderThickness = new Thickness(0, 1, 0, 0);
            BorderBrush = ReportBrushes.Line;
            Padding = new Thickness(12, 5, 12, 5);
            Visibility = Visibility.Collapsed;
            SnapsToDevicePixels = true;
            AutomationProperties.SetName(this, "بیلانس‌چک و آزمون تطابق مالی");

            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid headerRow = new Grid();
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _glyph = ReportGlyphs.Glyph("\u2714", 14, ReportBrushes.Success);
            _glyph.Margin = new Thickness(0, 0, 8, 0);
            headerRow.Children.Add(_glyph);

            WrapPanel textPanel = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _title = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            _scope = new TextBlock
            {
                FontSize = 11,
                Foreground = ReportBrushes.Muted,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            textPanel.Children.Add(_title);
            textPanel.Children.Add(_scope);
            Grid.SetColumn(textPanel, 1);
            headerRow.Children.Add(textPanel);

            _toggleText = new TextBlock
            {
                Text = "آزمون‌ها",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The button is created with empty text and its content is replaced by _toggleText, so
            // SetExpanded can relabel it by setting Text alone.
            _toggle = FormKit.OutlineActionButton(string.Empty, 0, false);
            _toggle.Content = _toggleText;
            _toggle.Height = 26;
            _toggle.Padding = new Thickness(10, 0, 10, 0);
            _toggle.Margin = new Thickness(10, 0, 0, 0);
            _toggle.VerticalAlignment = VerticalAlignment.Center;
            _toggle.ToolTip = "نمایش سطرهای کنترلی";
            _toggle.Click += OnToggleClick;
            Grid.SetColumn(_toggle, 2);
            headerRow.Children.Add(_toggle);
            root.Children.Add(headerRow);

            _table = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            // Vertical scrolling starts past 240 pixels. Horizontal scrolling is disabled, so the
            // star columns are sized to the viewport width and cell text wraps.
            _details = new ScrollViewer
            {
                MaxHeight = 240,
                Focusable = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _table,
                Visibility = Visibility.Collapsed
            };
            Grid.SetRow(_details, 1);
            root.Children.Add(_details);

            Child = root;
        }

        /// <summary>
        /// The table is cleared before the null check so a null report leaves no stale rows behind.
        /// Every non-null call rebuilds the table and collapses the details, so an expanded view
        /// closes whenever a new report arrives.
        /// </summary>
        public void SetReport(ReconciliationReport report)
        {
            _table.Children.Clear();
            _table.RowDefinitions.Clear();
            _table.ColumnDefinitions.Clear();
            if (report == null)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            // Only Danger and Warning get their own styling; any other severity is shown with the
            // success brush and glyph.
            FinancialStatementValidationSeverity severity = report.MaxSeverity;
            Brush accent;
            Brush surface;
            string glyph;
            if (severity == FinancialStatementValidationSeverity.Danger)
            {
                accent = ReportBrushes.Danger;
                surface = ReportBrushes.DangerSoft;
                glyph = "\u2716";
            }
            else if (severity == FinancialStatementValidationSeverity.Warning)
            {
                accent = ReportBrushes.Warning;
                surface = ReportBrushes.WarningSoft;
                glyph = "\u26A0";
            }
            else
            {
                accent = ReportBrushes.Success;
                surface = ReportBrushes.SuccessSoft;
                glyph = "\u2714";
            }
            Background = surface;
            _glyph.Text = glyph;
            _glyph.Foreground = accent;
            _title.Foreground = accent;
            // A report that blocks official release gets a fixed suffix appended to its summary.
            _title.Text = report.BlocksOfficial ? report.Summary + " · انتشار رسمی مسدود" : report.Summary;
            // The scope caption is shown, with a prefix, only when it holds non-whitespace text;
            // otherwise it is emptied and collapsed.
            _scope.Text = string.IsNullOrWhiteSpace(report.ScopeCaption) ? string.Empty : "دامنه: " + report.ScopeCaption;
            _scope.Visibility = string.IsNullOrWhiteSpace(report.ScopeCaption) ? Visibility.Collapsed : Visibility.Visible;
            BuildTable(report);
            Visibility = Visibility.Visible;
            SetExpanded(false);
        }

        /// <summary>
        /// The expanded flag, the details visibility and the toggle label all change only here,
        /// which keeps the three in step.
        /// </summary>
        private void SetExpanded(bool expanded)
        {
            _expanded = expanded;
            _details.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            _toggleText.Text = expanded ? "پنهان‌سازی" : "آزمون‌ها";
        }

        /// <summary>
        /// Uses eight columns. The first two have fixed pixel widths (34 and 52, for the icon and
        /// the row number); the other six share the remaining width by star weights totalling 9.6,
        /// each with a 70-pixel floor. This gives a minimum table width of 86 + 6 × 70 = 506. With
        /// spare width, the label column gets 2.2/9.6 of it.
        /// </summary>
        private void BuildTable(ReconciliationReport report)
        {
            double[] widths = new[] { 34d, 52d, 2.2d, 2d, 1.2d, 2d, 1.2d, 1d };
            for (int index = 0; index < widths.Length; index++)
            {
                _table.ColumnDefinitions.Add(index < 2
                    ? new ColumnDefinition { Width = new GridLength(widths[index]) }
                    : new ColumnDefinition { Width = new GridLength(widths[index], GridUnitType.Star), MinWidth = 70 });
            }

            // The header row has eight cells, matching the column count, because AppendRow spans
            // the row background across cells.Length columns.
            AppendRow(new[] { string.Empty, "#", "آزمون کنترلی", "دشواره چپ", "بدهکار", "دشواره راست", "بدهکار", "اختلاف" },
                true, null, ReportBrushes.TextSoft);
            // Failed checks sort first (key 0), passed checks next (1) and skipped checks last
            // (2); within each group, checks are ordered by Severity descending, following the
            // enum's underlying values.
            IEnumerable<ReconciliationCheck> orderedChecks = report.Checks
                .OrderBy(f => f.IsSkipped ? 2 : !f.IsFailure ? 1 : 0)
                .ThenByDescending(f => f.Severity);
            // Numbering starts at 1 and follows the sorted order, so the numbers match the display
            // order rather than the order in the report.
            int row = 0;
            foreach (ReconciliationCheck check in orderedChecks)
            {
                row++;
                string icon;
                Brush tone;
                // A skipped check is muted whatever its severity.
                if (check.IsSkipped)
                {
                    icon = "\u25CB";
                    tone = ReportBrushes.Muted;
                }
                else if (check.Severity == FinancialStatementValidationSeverity.Danger)
                {
                    icon = "\u2716";
                    tone = ReportBrushes.Danger;
                }
                else if (check.Severity == FinancialStatementValidationSeverity.Warning)
                {
                    icon = "\u26A0";
                    tone = ReportBrushes.Warning;
                }
                else
                {
                    icon = "\u2714";
                    tone = ReportBrushes.Success;
                }
                // For a skipped check the note follows the label in the same cell, and all the
                // amount and caption columns are left blank.
                string label = check.IsSkipped ? check.Label + " — " + check.Note : check.Label;
                string[] cells = new[]
                {
                    icon,
                    row.ToString(CultureInfo.InvariantCulture),
                    label,
                    check.IsSkipped ? string.Empty : check.LeftCaption,
                    check.IsSkipped ? string.Empty : _format.Format(check.LeftAmount),
                    check.IsSkipped ? string.Empty : check.RightCaption,
                    check.IsSkipped ? string.Empty : _format.Format(check.RightAmount),
                    check.IsSkipped || check.Difference == null ? string.Empty : _format.Format(check.Difference)
                };
                // The check's message becomes the tooltip of the whole row band.
                string message = check.ToMessage();
                AppendRow(cells, false, message, check.IsSkipped ? ReportBrushes.Muted : ReportBrushes.Text, tone);
            }

        }

        /// <summary>
        /// Each call appends an auto-height row, then puts a border across all columns behind it
        /// for the banded background, bottom separator and tooltip, then adds one text element per
        /// cell in the same row.
        /// </summary>
        private void AppendRow(string[] cells, bool header, string tooltip, Brush foreground, Brush accent = null)
        {
            int rowIndex = _table.RowDefinitions.Count;
            _table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Border band = new Border
            {
                Background = header ? ReportBrushes.HeaderBackground : (rowIndex % 2 == 0 ? ReportBrushes.AlternateRow : ReportBrushes.Surface),
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(0, 0, 0, 1),
                ToolTip = tooltip
            };
            Grid.SetRow(band, rowIndex);
            Grid.SetColumnSpan(band, cells.Length);
            _table.Children.Add(band);
            for (int columnIndex = 0; columnIndex < cells.Length; columnIndex++)
            {
                TextBlock text;
                // In data rows, column 0 shows the status glyph in the accent colour, or in the
                // row foreground when no accent is given; the header's column 0 is a plain empty
                // text cell.
                if (columnIndex == 0 && !header)
                {
                    text = ReportGlyphs.Glyph(cells[columnIndex], 13, accent ?? foreground);
                    text.Margin = new Thickness(6, 5, 6, 5);
                }
                else
                {
                    // Columns 4, 6 and 7 hold formatted amounts. They are right-aligned and forced
                    // to left-to-right flow so that digits and signs keep their order inside a
                    // right-to-left parent.
                    bool numeric = !header && (columnIndex == 4 || columnIndex == 6 || columnIndex == 7);
                    // These text blocks are not hit-test visible, so the pointer reaches the band
                    // underneath and the row tooltip shows over any cell. The difference column
                    // (7) takes the accent colour.
                    text = new TextBlock
                    {
                        Text = cells[columnIndex],
                        FontSize = header ? 11.5 : 12,
                        FontWeight = header || columnIndex == 1 ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = columnIndex == 7 && !header && accent != null ? accent : foreground,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = numeric ? TextAlignment.Right : TextAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(6, 5, 6, 5),
                        IsHitTestVisible = false
                    };
                    if (numeric)
                        text.FlowDirection = FlowDirection.LeftToRight;
                }
                Grid.SetRow(text, rowIndex);
                Grid.SetColumn(text, columnIndex);
                _table.Children.Add(text);
            }
        }

        private void OnToggleClick(object sender, RoutedEventArgs e)
        {
            SetExpanded(!_expanded);
        }
    }

    /// <summary>
    /// Wraps an execute delegate and an optional predicate. CanExecuteChanged is forwarded to
    /// CommandManager.RequerySuggested, so WPF re-queries availability on its own input events
    /// instead of relying on an explicit raise.
    /// </summary>
    public sealed class ReportRelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public ReportRelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            // The execute delegate is required; a null predicate means the command is always
            // enabled.
            _execute = execute ?? throw new ArgumentNullException("execute");
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        /// <summary>
        /// The predicate is checked again here, so a direct call while the command is disabled does
        /// nothing.
        /// </summary>
        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                _execute(parameter);
        }
    }
}

namespace ItemCatalog.Views
{
    using RalveDor.AppForms.WpfNative.Reports;

    /// <summary>
    /// One-way converter: display text comes from the column's own FormatValue with the given
    /// format, and ConvertBack returns Binding.DoNothing so edits never write back to the source.
    /// </summary>
    internal sealed class ColumnValueConverter : IValueConverter
    {
        private readonly ReportColumnDefinition _column;
        private readonly ReportAmountFormat _format;

        public ColumnValueConverter(ReportColumnDefinition column, ReportAmountFormat format)
        {
            _column = column;
            _format = format;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return _column.FormatValue(value, _format);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// Returns false for values that do not convert to a decimal. Percentages are rounded to one
    /// decimal, away from zero, before the sign test, so -0.04 rounds to 0.0 and is not negative
    /// while -0.05 becomes -0.1 and is; other amounts use the format's own test.
    /// </summary>
    internal sealed class IsNegativeConverter : IValueConverter
    {
        private readonly ReportAmountFormat _format;
        private readonly bool _percent;

        public IsNegativeConverter(ReportAmountFormat format, bool percent)
        {
            _format = format;
            _percent = percent;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            decimal? amount = ReportAmountFormat.ToDecimal(value);
            if (amount == null)
                return false;
            return _percent ? Math.Round(amount.Value, 1, MidpointRounding.AwayFromZero) < 0 : _format.IsNegative(amount);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// Mirrors IsNegativeConverter: percentages round to one decimal first, e.g. 0.04 gives false
    /// and 0.05 gives true; other amounts are rounded by the format and then compared against zero.
    /// </summary>
    internal sealed class IsPositiveConverter : IValueConverter
    {
        private readonly ReportAmountFormat _format;
        private readonly bool _percent;

        public IsPositiveConverter(ReportAmountFormat format, bool percent)
        {
            _format = format;
            _percent = percent;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            decimal? amount = ReportAmountFormat.ToDecimal(value);
            if (amount == null)
                return false;
            return _percent ? Math.Round(amount.Value, 1, MidpointRounding.AwayFromZero) > 0 : _format.Round(amount.Value) > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// Indents 18 pixels per level, e.g. level 3 gives 54. Negative levels and non-int values give
    /// 0.
    /// </summary>
    internal sealed class LevelIndentConverter : IValueConverter
    {
        public static readonly LevelIndentConverter Instance = new LevelIndentConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int ? Math.Max(0, (int)value) * 18.0 : 0.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// True shows a minus glyph; false, null or any non-bool value shows a plus sign.
    /// </summary>
    internal sealed class ExpandToggleTextConverter : IValueConverter
    {
        public static readonly ExpandToggleTextConverter Instance = new ExpandToggleTextConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool && (bool)value ? "−" : "+";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// The two shared instances differ only in what false maps to: Hidden keeps the element's
    /// layout space, Collapsed removes it. Any non-bool value is treated as false.
    /// </summary>
    internal sealed class VisibilityConverter : IValueConverter
    {
        public static readonly VisibilityConverter Hidden = new VisibilityConverter(Visibility.Hidden);
        public static readonly VisibilityConverter Collapsed = new VisibilityConverter(Visibility.Collapsed);
        private readonly Visibility _off;

        private VisibilityConverter(Visibility off)
        {
            _off = off;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool && (bool)value ? Visibility.Visible : _off;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// Sorts statement rows by column key. Caption compares by current culture, Code and NoteRef
    /// use natural code ordering, and any other key reads both values through the row indexer.
    /// </summary>
    internal sealed class StatementRowComparer : System.Collections.IComparer
    {
        private readonly string _key;
        private readonly bool _descending;

        public StatementRowComparer(string key, bool descending)
        {
            _key = key;
            _descending = descending;
        }

        public int Compare(object x, object y)
        {
            StatementRow left = x as StatementRow;
            StatementRow right = y as StatementRow;
            // Items that are not StatementRow compare as equal.
            if (left == null || right == null)
                return 0;
            int result;
            if (string.Equals(_key, ReportColumnKeys.Caption, StringComparison.Ordinal))
                result = string.Compare(left.Caption, right.Caption, StringComparison.CurrentCulture);
            else if (string.Equals(_key, ReportColumnKeys.Code, StringComparison.Ordinal))
                result = NaturalCodeComparer.Instance.Compare(left.Code, right.Code);
            else if (string.Equals(_key, ReportColumnKeys.NoteRef, StringComparison.Ordinal))
                result = NaturalCodeComparer.Instance.Compare(left.NoteRef, right.NoteRef);
            else
            {
                object leftValue = left[_key];
                object rightValue = right[_key];
                decimal? leftAmount = ReportAmountFormat.ToDecimal(leftValue);
                decimal? rightAmount = ReportAmountFormat.ToDecimal(rightValue);
                // A row without a numeric value sorts after a row with one. These early returns
                // skip the descending negation at the end, so blank values stay last in both sort
                // directions.
                if (leftAmount != null || rightAmount != null)
                {
                    if (leftAmount == null)
                        return 1;
                    if (rightAmount == null)
                        return -1;
                    result = leftAmount.Value.CompareTo(rightAmount.Value);
                }
                else
                {
                    // When neither value is numeric, both are turned into invariant-culture
                    // strings and compared by current culture.
                    result = string.Compare(Convert.ToString(leftValue, CultureInfo.InvariantCulture), Convert.ToString(rightValue, CultureInfo.InvariantCulture), StringComparison.CurrentCulture);
                }
            }
            return _descending ? -result : result;
        }
    }

    internal static class StatementTreeBuilder
    {
        /// <summary>
        /// The first pass clears every row's links and indexes rows by Key, keeping the first row
        /// for a duplicate key. The second pass keeps a stack of open ancestors by Level: an
        /// explicit ParentKey wins, and an unknown ParentKey leaves the row without a parent rather
        /// than falling back to the stack. Levels 0, 1, 2, 1 give rows B and D the parent A, and
        /// row C the parent B.
        /// </summary>
        public static bool LinkParents(IList<StatementRow> rows)
        {
            bool changed = false;
            Dictionary<string, StatementRow> byKey = new Dictionary<string, StatementRow>(StringComparer.Ordinal);
            foreach (StatementRow row in rows)
            {
                row.Parent = null;
                row.HasChildren = false;
                if (!string.IsNullOrEmpty(row.Key) && !byKey.ContainsKey(row.Key))
                    byKey[row.Key] = row;
            }
            List<StatementRow> ancestors = new List<StatementRow>();
            foreach (StatementRow row in rows)
            {
                // Pops every ancestor at the same or a deeper level, so the top of the stack is
                // the nearest earlier row with a smaller level.
                while (ancestors.Count > 0 && ancestors[ancestors.Count - 1].Level >= row.Level)
                    ancestors.RemoveAt(ancestors.Count - 1);
                StatementRow parent = null;
                if (!string.IsNullOrEmpty(row.ParentKey))
                    byKey.TryGetValue(row.ParentKey, out parent);
                else if (ancestors.Count > 0)
                    parent = ancestors[ancestors.Count - 1];
                // Prevents a row from becoming its own parent when its ParentKey names its own
                // Key.
                if (parent != null && parent != row)
                {
                    row.Parent = parent;
                    parent.HasChildren = true;
                    changed = true;
                }
                ancestors.Add(row);
            }
            // True when at least one link was set; a false result can still follow the first pass
            // having cleared links from an earlier call.
            return changed;
        }

        /// <summary>
        /// Walks up the parent chain and returns false at the first collapsed ancestor. The walk
        /// stops after 64 steps, and reaching that limit also returns true.
        /// </summary>
        public static bool AreAncestorsExpanded(StatementRow row)
        {
            StatementRow current = row.Parent;
            int guard = 0;
            while (current != null && guard++ < 64)
            {
                if (!current.IsExpanded)
                    return false;
                current = current.Parent;
            }
            return true;
        }
    }
}
