/*
 * Provides three WPF report filter controls built entirely in code: a comparison chooser whose
 * fiscal-year column appears only in fiscal-year mode, a From/To date picker that keeps its range
 * normalized through ReportDateGuard against the current fiscal year, and a period selector made
 * of a trigger button and a checkable context menu. Callers push state in through the Set and
 * Select methods and read results from properties, while user edits surface through the Changed
 * events, plus Adjusted on the date picker. Each control sets a _suppress flag while it writes its
 * own selections, so those writes do not come back to callers as Changed events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ItemCatalog.Views;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// Shared two-column comparison chooser: PERIOD (automatic /
    /// prior fiscal year / none) + FISCAL YEAR (visible only in
    /// fiscal-year mode).
    /// </summary>
    public sealed class ComparisonPicker : Grid
    {
        /// <summary>
        /// Holds the three ModeOption items; _year holds the ReportFiscalYear list supplied by
        /// SetCurrentYear.
        /// </summary>
        private readonly ComboBox _mode;
        private readonly ComboBox _year;
        /// <summary>
        /// True while SetCurrentYear or SetSelection writes the combo boxes; RaiseChanged drops the
        /// events those writes cause.
        /// </summary>
        private bool _suppress;

        /// <summary>
        /// Raised only for selection changes made while _suppress is false, which in practice means
        /// user picks in either combo box.
        /// </summary>
        public event Action Changed;

        public ComparisonPicker()
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Column 1 starts at zero width; ApplyVisibility widens it to a star column only in
            // fiscal-year mode.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });

            _mode = ReportControlFactory.CreateComboBox();
            _mode.DisplayMemberPath = "Caption";
            _mode.ItemsSource = new List<ModeOption>
            {
                new ModeOption { Mode = ReportComparisonMode.Automatic, Caption = ReportsStrings.ComparisonAuto },
                new ModeOption { Mode = ReportComparisonMode.FiscalYear, Caption = ReportsStrings.ComparisonFiscalYears },
                new ModeOption { Mode = ReportComparisonMode.None, Caption = ReportsStrings.ComparisonNone }
            };
            // Set before the SelectionChanged handler is attached, so construction raises no
            // Changed; the ApplyVisibility call at the end lays out the initial state instead.
            _mode.SelectedIndex = 0;
            _mode.SelectionChanged += (s, e) => { ApplyVisibility(); RaiseChanged(); };
            Children.Add(_mode);

            _year = ReportControlFactory.CreateComboBox();
            _year.DisplayMemberPath = "DisplayName";
            _year.Margin = new Thickness(6, 0, 0, 0);
            _year.SelectionChanged += (s, e) => RaiseChanged();
            SetColumn(_year, 1);
            Children.Add(_year);

            AutomationProperties.SetName(_mode, ReportsStrings.ComparisonPeriodLabel);
            AutomationProperties.SetName(_year, ReportsStrings.ComparisonYearLabel);
            ApplyVisibility();
        }

        public ReportComparisonMode Mode
        {
            get
            {
                // With no ModeOption selected the picker reports Automatic.
                if (!(_mode.SelectedItem is ModeOption choice)) return ReportComparisonMode.Automatic;
                return choice.Mode;
            }
        }

        public int? FiscalYearId
        {
            get
            {
                // Returns null outside fiscal-year mode even when the hidden year combo still has
                // a selection, so callers can pass the value through unchanged.
                if (Mode != ReportComparisonMode.FiscalYear) return null;
                if (!(_year.SelectedItem is ReportFiscalYear fy)) return null;
                return fy.Id;
            }
        }

        /// <summary>
        /// Fills the fiscal-year dropdown with the years that end before
        /// <paramref name="current"/> starts, newest first, keeping the
        /// previous selection when it is still listed.
        /// </summary>
        public void SetCurrentYear(ReportFiscalYear current, IReadOnlyList<ReportFiscalYear> years)
        {
            _suppress = true;
            try
            {
                // The previous choice is remembered by Id, so it survives when the new list holds
                // a different object with the same Id.
                var keep = _year.SelectedItem is ReportFiscalYear k ? (int?)k.Id : null;
                // Null years gives an empty list, and a null current keeps every year. Otherwise a
                // year must end strictly before current starts: if current starts on day 100, a
                // year ending on day 99 is kept and one ending on day 100 is dropped.
                var list = (years ?? new List<ReportFiscalYear>())
                    .Where(f => current == null || f.End < current.Start)
                    .OrderByDescending(f => f.End)
                    .ToList();
                _year.ItemsSource = list;
                // Falls back to the newest listed year; an empty list leaves no selection, so
                // FiscalYearId then returns null.
                var selected = list.FirstOrDefault(f => keep.HasValue && f.Id == keep.Value)
                    ?? list.FirstOrDefault();
                _year.SelectedItem = selected;
            }
            finally { _suppress = false; }
        }

        public void SetSelection(ReportComparisonMode mode, int? fiscalYearId)
        {
            _suppress = true;
            try
            {
                // First throws if mode matches none of the three options built in the constructor.
                _mode.SelectedItem = ((IEnumerable<ModeOption>)_mode.ItemsSource).First(c => c.Mode == mode);
                // A null Id, or one not in the current list, leaves the year selection as it was.
                if (fiscalYearId.HasValue && _year.ItemsSource is IEnumerable<ReportFiscalYear> list)
                {
                    var fy = list.FirstOrDefault(f => f.Id == fiscalYearId.Value);
                    if (fy != null) _year.SelectedItem = fy;
                }
                // Runs even when the mode did not change, since no SelectionChanged (and so no
                // ApplyVisibility) fires in that case.
                ApplyVisibility();
            }
            finally { _suppress = false; }
        }

        private void ApplyVisibility()
        {
            bool fy = Mode == ReportComparisonMode.FiscalYear;
            // Collapsing the combo alone would leave an empty star column taking half the width; a
            // zero-width column lets the mode combo fill the grid.
            ColumnDefinitions[1].Width = fy ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            _year.Visibility = fy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RaiseChanged()
        {
            if (_suppress) return;
            Changed?.Invoke();
        }

        private sealed class ModeOption
        {
            public ReportComparisonMode Mode { get; set; }
            public string Caption { get; set; }
            /// <summary>
            /// Caption is also returned by ToString, so any display path that ignores
            /// DisplayMemberPath still shows the caption.
            /// </summary>
            public override string ToString() => Caption;
        }
    }

    /// <summary>
    /// From/To picker that keeps the range valid for the fiscal year;
    /// any adjustment is announced via <see cref="Adjusted"/>.
    /// </summary>
    public sealed class ReportDateRangePicker : Grid
    {
        private readonly DatePicker _from;
        private readonly DatePicker _to;
        /// <summary>
        /// Null until SetFiscalYear is called; while null, the pickers have no display cap and AsOf
        /// mode's From falls back to To.
        /// </summary>
        private ReportFiscalYear _fiscalYear;
        private bool _suppress;

        public event Action Changed;
        /// <summary>
        /// Carries the guard's message when a user edit was corrected, and null when the edit stood
        /// as entered.
        /// </summary>
        public event Action<string> Adjusted;

        public ReportDateRangePicker(ReportDateMode mode)
        {
            Mode = mode;
            _from = ReportControlFactory.CreateDatePicker();
            _to = ReportControlFactory.CreateDatePicker();
            AutomationProperties.SetName(_from, ReportsStrings.FromDate);
            AutomationProperties.SetName(_to, mode == ReportDateMode.AsOf ? ReportsStrings.AsOfDate : ReportsStrings.ToDate);

            // Range mode lays out From, a dash and To in three columns; AsOf mode places only the
            // To picker, because From is computed rather than read from _from.
            if (mode == ReportDateMode.Range)
            {
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Children.Add(_from);
                var dash = new TextBlock
                {
                    Text = "–",
                    Foreground = ReportBrushes.Muted,
                    FontSize = 11.5,
                    Margin = new Thickness(6, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                SetColumn(dash, 1);
                Children.Add(dash);
                SetColumn(_to, 2);
                Children.Add(_to);
            }
            else
            {
                Children.Add(_to);
            }

            _from.SelectedDateChanged += OnSelectedDateChanged;
            _to.SelectedDateChanged += OnSelectedDateChanged;
        }

        public ReportDateMode Mode { get; }
        public DatePicker FromPicker => _from;
        public DatePicker ToPicker => _to;

        /// <summary>Effective From: snapshot reports use the year start.</summary>
        public DateTime From
        {
            get
            {
                if (Mode == ReportDateMode.AsOf)
                {
                    // In AsOf mode without a fiscal year, From equals To, giving a one-day range.
                    return _fiscalYear != null ? _fiscalYear.Start : To;
                }
                // An empty picker reads as today; .Date strips any time part so comparisons are
                // day-based.
                return (_from.SelectedDate ?? DateTime.Today).Date;
            }
        }

        public DateTime To => (_to.SelectedDate ?? DateTime.Today).Date;

        public void SetFiscalYear(ReportFiscalYear fiscalYear, DateTime today, bool applyQuickRange)
        {
            // Stored before normalizing, so ApplyRange caps the pickers to this new year.
            _fiscalYear = fiscalYear;
            // With applyQuickRange the user's current dates are discarded. Otherwise they are kept,
            // normalized against the new year.
            var range = applyQuickRange
                ? ReportDateGuard.DefaultRange(fiscalYear, today)
                : ReportDateGuard.NormalizeRange(_from.SelectedDate, _to.SelectedDate, fiscalYear, today);
            ApplyRange(range.From, range.To);
        }

        public void SetRange(DateTime from, DateTime to)
        {
            // Normalized against the current fiscal year and today; ApplyRange writes under
            // suppression, so no Changed or Adjusted is raised.
            var range = ReportDateGuard.NormalizeRange(from, to, _fiscalYear, DateTime.Today);
            ApplyRange(range.From, range.To);
        }

        /// <summary>
        /// Enforces range invariants and applies any adjustment without
        /// raising events; returns the result.
        /// </summary>
        public ReportDateClamp Normalize()
        {
            // In AsOf mode the computed From (year start, or To) is passed, so the guard checks
            // the year start against the chosen date.
            var range = ReportDateGuard.NormalizeRange(
                Mode == ReportDateMode.AsOf ? (DateTime?)From : _from.SelectedDate,
                _to.SelectedDate, _fiscalYear, DateTime.Today);
            // Pickers are rewritten only when the guard changed something, so a valid range is
            // left untouched.
            if (range.Adjusted)
            {
                ApplyRange(range.From, range.To);
            }
            return range;
        }

        private void ApplyRange(DateTime from, DateTime to)
        {
            // Suppression keeps these writes from re-entering OnSelectedDateChanged; the finally
            // clears it even when an assignment throws.
            _suppress = true;
            try
            {
                // Clear the display cap first so the target month is
                // legal in both directions, then re-cap.
                foreach (var p in new[] { _from, _to })
                {
                    p.DisplayDateStart = null;
                    p.DisplayDateEnd = null;
                }
                _from.SelectedDate = from;
                _to.SelectedDate = to;
                // Without a fiscal year both pickers stay uncapped after the write.
                if (_fiscalYear != null)
                {
                    foreach (var p in new[] { _from, _to })
                    {
                        p.DisplayDateStart = _fiscalYear.Start;
                        p.DisplayDateEnd = _fiscalYear.End;
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // An out-of-range date is ignored.
            }
            finally { _suppress = false; }
        }

        /// <summary>
        /// Handles user edits of either picker; programmatic writes are filtered out by _suppress.
        /// </summary>
        private void OnSelectedDateChanged(object s, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            // The same input shape as Normalize, so user edits and explicit normalization apply
            // the same rules.
            var range = ReportDateGuard.NormalizeRange(
                Mode == ReportDateMode.AsOf ? (DateTime?)From : _from.SelectedDate,
                _to.SelectedDate, _fiscalYear, DateTime.Today);
            if (range.Adjusted)
            {
                // Let the picker finish its own commit before we rewrite it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The corrected dates are written before Adjusted and Changed fire, so
                    // listeners read normalized From and To values.
                    ApplyRange(range.From, range.To);
                    Adjusted?.Invoke(range.Message);
                    Changed?.Invoke();
                }), DispatcherPriority.Input);
                // The immediate events are skipped here; they are raised once, from the deferred
                // action.
                return;
            }
            // A null Adjusted marks an edit that needed no correction.
            Adjusted?.Invoke(null);
            Changed?.Invoke();
        }
    }
    /// <summary>
    /// Period selector: a trigger button showing the selected period that
    /// opens a menu of periods. Selecting a period raises Changed.
    /// </summary>
    public sealed class ReportPeriodChips : Border
    {
        private readonly Button _triggerButton;
        private readonly TextBlock _triggerLabel;
        private readonly ContextMenu _menu;
        /// <summary>
        /// One entry per chip, in the order the chips were supplied; the menu items are added in
        /// the same order.
        /// </summary>
        private readonly List<ChipEntry> _entries = new List<ChipEntry>();
        /// <summary>
        /// Starts at the All key; the constructor's Select call then resolves it against the actual
        /// entries.
        /// </summary>
        private string _selectedKey = ReportsStrings.ActivityAll;
        private bool _suppress;

        /// <summary>
        /// Carries the resolved key and is raised only from menu clicks, never from Select, so
        /// programmatic selection stays silent.
        /// </summary>
        public event Action<string> Changed;

        /// <summary>
        /// Uses the default period chips, the standard All/other tooltips and the period-group
        /// automation name.
        /// </summary>
        public ReportPeriodChips(string groupName)
            : this(groupName, ReportPeriods.Chips,
                   null, ReportsStrings.PeriodGroup)
        {
        }
        public ReportPeriodChips(string groupName,
            IEnumerable<KeyValuePair<string, string>> chips,
            Func<string, string> tooltipOf,
            string automationName)
        {
            Height = 31;
            CornerRadius = new CornerRadius(8);
            BorderThickness = new Thickness(0);
            Background = Brushes.Transparent;
            Padding = new Thickness(0);

            _triggerLabel = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ReportBrushes.Text,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            var scheduleGlyph = ReportGlyphs.Glyph(
                ReportGlyphs.ScheduleOutline, 11.5, ReportBrushes.PrimaryDark);
            scheduleGlyph.Margin = new Thickness(0, 0, 6, 0);
            var caretGlyph = ReportGlyphs.Glyph(
                ReportGlyphs.ChevronDown, 9.5, ReportBrushes.Muted);
            caretGlyph.Margin = new Thickness(6, 0, 0, 0);

            var triggerFace = new Grid();
            triggerFace.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            triggerFace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            triggerFace.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            triggerFace.Children.Add(scheduleGlyph);
            Grid.SetColumn(_triggerLabel, 1);
            triggerFace.Children.Add(_triggerLabel);
            Grid.SetColumn(caretGlyph, 2);
            triggerFace.Children.Add(caretGlyph);

            // Created with an empty caption; the content is replaced by triggerFace below.
            _triggerButton = FormKit.OutlineActionButton(
                string.Empty, 0, false);
            _triggerButton.Height = 31;
            _triggerButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            _triggerButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            _triggerButton.Padding = new Thickness(8, 0, 8, 0);
            _triggerButton.Content = triggerFace;

            // The menu flows right to left and opens below the trigger button.
            _menu = new ContextMenu
            {
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = ReportGlyphs.UiFont,
                PlacementTarget = _triggerButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };
            // Null chips gives an empty menu; Select then finds no target and the label shows
            // PeriodSelectedNone.
            foreach (var pair in chips ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                var key = pair.Key;
                var caption = pair.Value ?? string.Empty;
                // A supplied tooltipOf decides every tip; otherwise the All key (matched
                // ordinally) gets PeriodAllTip and every other key gets PeriodTip.
                var tip = tooltipOf != null
                    ? tooltipOf(key)
                    : string.Equals(key, ReportsStrings.ActivityAll, StringComparison.Ordinal)
                        ? ReportsStrings.PeriodAllTip : ReportsStrings.PeriodTip;
                var item = new MenuItem
                {
                    Header = caption,
                    Tag = key,
                    IsCheckable = true,
                    ToolTip = tip
                };
                // Disabled entries explain themselves instead of vanishing.
                ToolTipService.SetShowOnDisabled(item, true);
                // A checkable MenuItem toggles its own IsChecked on click; Select then resets all
                // items, so exactly the clicked one ends up checked, even when it was already
                // checked.
                item.Click += (s, e) =>
                {
                    if (_suppress) return;
                    Select(key);
                    Changed?.Invoke(_selectedKey);
                };
                _entries.Add(new ChipEntry { Key = key, Caption = caption, Item = item });
                _menu.Items.Add(item);
            }

            // Clicking the trigger toggles the menu, so a second click closes it.
            _triggerButton.Click += (s, e) => { _menu.IsOpen = !_menu.IsOpen; };
            AutomationProperties.SetName(_triggerButton, automationName ?? ReportsStrings.PeriodGroup);
            Child = _triggerButton;
            // Initial selection; no Changed is raised because Select never raises it.
            Select(ReportsStrings.ActivityAll);
        }

        /// <summary>Lets a report disable/annotate a period entry. requiresActiveFiscalYear is the as-of
        /// bar's note on the entry; the picker shows the entry the same either way.</summary>
        public void SetChipState(string key, bool enabled, string tooltip, bool visible = true, bool requiresActiveFiscalYear = false)
        {
            // Keys match case-insensitively; an unknown key is ignored without error.
            var entry = _entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return;
            // Disabling does not change the current selection, even when the disabled entry is
            // selected.
            entry.Item.IsEnabled = enabled;
            // A disabled entry stays visible; entries marked invisible
            // collapse.
            entry.Item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // A blank tooltip keeps the entry's existing tip.
            if (!string.IsNullOrWhiteSpace(tooltip))
            {
                entry.Item.ToolTip = tooltip;
            }
            // When the annotated entry is the selected one, the trigger button's tooltip follows
            // it.
            if (string.Equals(_selectedKey, entry.Key, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(tooltip))
            {
                _triggerButton.ToolTip = tooltip;
            }
        }

        /// <summary>
        /// Falls back to the All key if _selectedKey is ever null.
        /// </summary>
        public string SelectedKey => _selectedKey ?? ReportsStrings.ActivityAll;

        /// <summary>Selects a period; the value the filter should carry.</summary>
        public void Select(string key)
        {
            _suppress = true;
            try
            {
                // An unknown key falls back to the All entry, matched ordinally; if that entry is
                // missing too, target is null.
                var target = _entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))
                    ?? _entries.FirstOrDefault(e => string.Equals(e.Key, ReportsStrings.ActivityAll, StringComparison.Ordinal));
                // The entry's own key is stored, so an argument that differs only in case comes
                // back as the entry's key.
                _selectedKey = target != null ? target.Key : ReportsStrings.ActivityAll;
                foreach (var chip in _entries)
                {
                    // Reference comparison leaves exactly one item checked, or none when target is
                    // null.
                    chip.Item.IsChecked = ReferenceEquals(chip, target);
                }
                _triggerLabel.Text = target != null ? target.Caption : ReportsStrings.PeriodSelectedNone;
                // Any non-All period is an active selection; All stays
                // the calm default.
                bool restricted = target != null
                    && !string.Equals(target.Key, ReportsStrings.ActivityAll, StringComparison.Ordinal);
                // Example: selecting a non-All period gives the primary label colour with info
                // background and border; selecting All or nothing restores the surface look.
                _triggerLabel.Foreground = restricted ? ReportBrushes.PrimaryDark : ReportBrushes.TextSoft;
                _triggerButton.Background = restricted ? ReportBrushes.InfoSoft : ReportBrushes.Surface;
                _triggerButton.BorderBrush = restricted ? ReportBrushes.InfoBorder : ReportBrushes.Line;
                // ToolTip borrows the chip's state tip (disabled annotation
                // included) instead of restating it.
                _triggerButton.ToolTip = target != null ? target.Item.ToolTip : ReportsStrings.PeriodGroup;
            }
            finally { _suppress = false; }
        }

        private sealed class ChipEntry
        {
            /// <summary>
            /// Key is the value reported through Changed; Caption is the trigger label text; Item
            /// is the menu entry that Select checks.
            /// </summary>
            public string Key;
            public string Caption;
            public MenuItem Item;
        }
    }
}
