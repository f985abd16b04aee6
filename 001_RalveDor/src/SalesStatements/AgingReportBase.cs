/*
 * Base screen for account aging reports. It collects three day boundaries and an optional diwan
 * mode from the filter bar, gets the aged rows from a subclass through QueryRows, and turns them
 * into grid rows, totals, warnings and a print table. The boundaries flow from the text boxes, or
 * from DiwanAgingLayout when diwan is on, into the query's Choices in OnQueryBuilding. LoadData
 * then reads them back with BucketsFromQuery, using the same 30/60/90 fallbacks, and builds a
 * VoucherReportResult. ApplyResult pushes that result into the grid, chips, validation banner,
 * title and share buttons. The loaded result and query also feed WhatsApp sharing and the printed
 * report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.Sharing;
using RalveDor.AppForms.Sharing;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraReports.UI;
using Localization2;
using MySql.Data.MySqlClient;

namespace SalesStatements
{
    /// <summary>
    /// Subclasses supply QueryRows and GuideLines and may add filters through
    /// ConfigureExtraFilters. The loading, layout, sharing and printing pipeline below is shared by
    /// every aging report.
    /// </summary>
    internal abstract class AgingReportBase : ReportSurfaceBase<VoucherReportResult>
    {
        protected const string KeyDiwan = @"diwan";

        protected const string KeyBucket1 = @"bucket1";

        protected const string KeyBucket2 = @"bucket2";

        protected const string KeyBucket3 = @"bucket3";

        protected const string ColAccountCode = @"AccountCode";

        protected const string ColAccountName = @"AccountName";

        protected const string ColOpening = @"Opening";

        protected const string ColNetBalance = @"NetBalance";

        protected const string ColNotAged = @"NotAged";

        /// <summary>
        /// Every boundary, count and date is formatted and parsed with the invariant culture. This
        /// lets the text stored in query choices round-trip through int.TryParse whatever the
        /// user's regional settings.
        /// </summary>
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Captions and column names for the concrete report. Its ReportCode also picks the
        /// creditor wording in the share bar and the supplier message template.
        /// </summary>
        private readonly ReportCaptions _profile;

        private StatementGrid _grid;

        private TextBlock _whatsAppStatus;

        private Button _whatsAppSingleBtn;

        private Button _whatsAppBulkBtn;

        /// <summary>
        /// The three boundary boxes, in ascending order. They hold user-typed days in manual mode
        /// and read-only computed days while diwan is on.
        /// </summary>
        private TextBox _box1;

        private TextBox _box2;

        private TextBox _box3;

        /// <summary>
        /// Null until ConfigureFilters runs, and also null if the bar returns no toggle for the
        /// label, so every use checks for null.
        /// </summary>
        private CheckBox _diwanBox;

        /// <summary>
        /// True while the boxes show diwan boundaries and the user's own values sit in the
        /// _customBucket fields. It stops repeated diwan refreshes from overwriting that stash and
        /// tells ApplyDiwanState to restore it on uncheck.
        /// </summary>
        private bool _diwanApplied;

        /// <summary>
        /// Manual boundaries saved when diwan is switched on. For example, 45, 90 and 120 typed by
        /// the user come back into the boxes when diwan is switched off.
        /// </summary>
        private int _customBucket1;

        private int _customBucket2;

        private int _customBucket3;

        /// <summary>
        /// Requested diwan state that may arrive before the filter bar exists. It is the toggle's
        /// initial value and is applied again in OnFiltersReadyAsync.
        /// </summary>
        private bool _presetDiwan;

        /// <summary>
        /// Returns the aged rows for one query. LoadData reads each amount by the names from
        /// AmountColumns, plus account code, name and, when present, the not-aged column. A null or
        /// empty table gives an empty result rather than an error.
        /// </summary>
        protected abstract DataTable QueryRows(ReportQuery query, AgingBuckets buckets, CancellationToken cancellationToken);

        /// <summary>
        /// Chart families passed to DiwanAgingLayout.AddGuideGroupColumn; they are read only when
        /// diwan is on.
        /// </summary>
        protected abstract IEnumerable<ChartFamily> GuideLines { get; }

        /// <summary>
        /// The profile's ReportCode doubles as the base report code, so the profile must be
        /// non-null here.
        /// </summary>
        protected AgingReportBase(MelroliaReportHost host, ReportPermissions permissions, ReportCaptions profile, string reportSubTitle) : base(host, permissions, profile.ReportCode, reportSubTitle)
        {
            _profile = profile;
        }

        protected ReportCaptions Profile => _profile;

        /// <summary>
        /// Can be called before or after the filters are built. The flag is always stored. The
        /// checkbox is updated only when it exists, and a change of value raises its Checked or
        /// Unchecked handler, which runs ApplyDiwanState.
        /// </summary>
        internal void SetPresetDiwan(bool presetDiwan)
        {
            _presetDiwan = presetDiwan;
            if (_diwanBox != null)
                _diwanBox.IsChecked = presetDiwan;
        }

        /// <summary>
        /// Subclass filters go after the date controls and before the bucket boxes. The boxes start
        /// at 30, 60 and 90 days, matching the fallbacks in ReadBox and ChoiceDays.
        /// </summary>
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear(UiStrings.FiscalYearLabel()).UseDateRange(ReportDateMode.AsOf, UiStrings.AsOfLabel());
            ConfigureExtraFilters(bar);
            _box1 = CreateBucketBox(UiStrings.FirstBucketLabel(), 30, UiStrings.FirstBucketHint());
            _box2 = CreateBucketBox(UiStrings.SecondBucketLabel(), 60, UiStrings.SecondBucketHint());
            _box3 = CreateBucketBox(UiStrings.ThirdBucketLabel(), 90, UiStrings.ThirdBucketHint());
            bar.AddCustomField(UiStrings.FirstBucketLabel(), _box1, 0.8, 140);
            bar.AddCustomField(UiStrings.SecondBucketLabel(), _box2, 0.8, 140);
            bar.AddCustomField(UiStrings.ThirdBucketLabel(), _box3, 0.8, 140);
            bar.AddToggle(UiStrings.DiwanToggleLabel(), UiStrings.DiwanToggleTooltip(), _presetDiwan, UiStrings.DiwanToggleSubtitle());
            // The toggle is looked up by the same label passed to AddToggle just above. If this
            // returns null, diwan mode can never be turned on and IsDiwan stays false.
            _diwanBox = bar.ToggleBox(UiStrings.DiwanToggleLabel());
            if (_diwanBox != null)
            {
                _diwanBox.Checked += OnDiwanChecked;
                _diwanBox.Unchecked += OnDiwanUnchecked;
            }

            // FiltersChanged keeps diwan boundaries in step with the as-of date, and QueryBuilding
            // copies the boundaries into each query.
            bar.FiltersChanged += OnFiltersChanged;
            bar.QueryBuilding += OnQueryBuilding;
        }

        protected virtual void ConfigureExtraFilters(ReportFilterBar bar)
        {
        }

        /// <summary>
        /// Before deferring to the base implementation, this applies the preset diwan state and
        /// puts back positive saved boundaries from the last filter state.
        /// </summary>
        protected override Task OnFiltersReadyAsync()
        {
            if (_presetDiwan && _diwanBox != null)
            {
                _diwanBox.IsChecked = true;
            }

            ReportFilterState saved = Filters.SavedState;
            if (saved != null && saved.Choices != null)
            {
                RestoreBox(_box1, saved, UiStrings.FirstBucketKey());
                RestoreBox(_box2, saved, UiStrings.SecondBucketKey());
                RestoreBox(_box3, saved, UiStrings.ThirdBucketKey());
            }

            // Runs last so the lock and the box values reflect both the preset and any restored
            // boundaries.
            ApplyDiwanState();
            return base.OnFiltersReadyAsync();
        }

        /// <summary>
        /// IsChecked is nullable, and only an explicit true counts. An indeterminate state or a
        /// missing box means manual buckets.
        /// </summary>
        protected bool IsDiwan => _diwanBox != null && _diwanBox.IsChecked == true;

        /// <summary>
        /// Called on every toggle change and when the filters become ready. Switching on stashes
        /// the current box values once, then shows boundaries computed for the as-of date.
        /// Switching off restores the stash only if one was taken, so a call with diwan already off
        /// leaves user edits alone.
        /// </summary>
        private void ApplyDiwanState()
        {
            bool diwan = IsDiwan;
            if (diwan)
            {
                // This guard keeps a second call while diwan is on from stashing the computed
                // diwan values as if they were user input.
                if (!_diwanApplied)
                {
                    _customBucket1 = ReadBox(_box1, 30);
                    _customBucket2 = ReadBox(_box2, 60);
                    _customBucket3 = ReadBox(_box3, 90);
                    _diwanApplied = true;
                }

                ShowBuckets(DiwanBucketsFor(AsOfDate()));
            } else if (_diwanApplied)
            {
                // Restores the stashed manual values and clears the flag, so the next switch-on
                // takes a fresh stash.
                ShowBuckets(new AgingBuckets { FirstBoundary = _customBucket1, SecondBoundary = _customBucket2, ThirdBoundary = _customBucket3 });
                _diwanApplied = false;
            }

            // Locks and dims the boxes to 0.65 opacity while diwan is on, with an explanatory
            // tooltip. Null boxes are skipped.
            foreach (TextBox box in new[] { _box1, _box2, _box3 })
            {
                if (box != null)
                {
                    box.IsReadOnly = diwan;
                    box.Opacity = diwan ? 0.65 : 1;
                    box.ToolTip = diwan ? UiStrings.BucketBoxLockedTooltip() : null;
                }
            }
        }

        /// <summary>
        /// Only the date part of asOf is passed, so any time of day on the same calendar day gives
        /// the same buckets.
        /// </summary>
        private static AgingBuckets DiwanBucketsFor(DateTime asOf)
        {
            DiwanAgingLayout.GetBuckets(asOf.Date, out int first, out int second, out int third);
            return new AgingBuckets { FirstBoundary = first, SecondBoundary = second, ThirdBoundary = third };
        }

        private DateTime AsOfDate()
        {
            // Falls back to today when the filter bar has no date range.
            return Filters.DateRange == null ? DateTime.Today : Filters.DateRange.To;
        }

        /// <summary>
        /// Only rewrites the box texts; it does not start a query. Null boxes are skipped.
        /// </summary>
        private void ShowBuckets(AgingBuckets buckets)
        {
            if (_box1 != null)
                _box1.Text = buckets.FirstBoundary.ToString(Inv);
            if (_box2 != null)
                _box2.Text = buckets.SecondBoundary.ToString(Inv);
            if (_box3 != null)
                _box3.Text = buckets.ThirdBoundary.ToString(Inv);
        }

        /// <summary>
        /// Ignores missing keys, non-numeric text and zero or negative values. A bad saved choice
        /// therefore leaves the box's current text, for example the default 30.
        /// </summary>
        private static void RestoreBox(TextBox box, ReportFilterState state, string key)
        {
            if (box != null && state.Choices.TryGetValue(key, out string saved) && int.TryParse(saved, NumberStyles.Integer, Inv, out int days) && days > 0)
                box.Text = days.ToString(Inv);
        }

        /// <summary>
        /// Two-row layout: the grid fills the star row and the share bar takes its natural height
        /// below. The grid is also registered as PrimaryGrid for the base class.
        /// </summary>
        protected override UIElement BuildContent()
        {
            ReportContentMarker root = new ReportContentMarker
            {
                RowDefinitions = { new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = GridLength.Auto } }
            };
            // Leaf rows keep their source DataRow in Tag, set in LoadData. The share actions read
            // that Tag back from the selection.
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = UiStrings.AccountCodeHeader(),
                CodeWidth = 118,
                CaptionHeader = _profile.CaptionHeader,
                CaptionMinWidth = 220
            };
            _grid.ShowDrillColumn = false;
            PrimaryGrid = _grid;
            Grid.SetRow(_grid, 0);
            root.Children.Add(_grid);
            UIElement actions = BuildShareBar();
            Grid.SetRow(actions, 1);
            root.Children.Add(actions);
            return root;
        }

        /// <summary>
        /// A report is the creditor variant when its code equals the suppliers aging code, compared
        /// without case. That choice only switches the hint and button texts here.
        /// </summary>
        private UIElement BuildShareBar()
        {
            bool creditor = string.Equals(_profile.ReportCode, UiStrings.SuppliersAgingReportCode(), StringComparison.OrdinalIgnoreCase);
            Border bar = new Border
            {
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // This text later also shows share outcomes and errors. Its brush is switched between
            // success and danger.
            _whatsAppStatus = new TextBlock
            {
                Text = creditor ? UiStrings.ShareSupplierHint() : UiStrings.ShareCustomerHint(),
                Foreground = FormKit.MutedBrush(),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(_whatsAppStatus, 0);
            grid.Children.Add(_whatsAppStatus);
            StackPanel actionsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            _whatsAppSingleBtn = FormKit.SecondaryButton(creditor ? UiStrings.ShareSupplierStatement() : UiStrings.ShareCustomerStatement(), 160);
            // Both buttons start disabled; ApplyResult enables them once at least one account is
            // loaded.
            _whatsAppSingleBtn.IsEnabled = false;
            _whatsAppSingleBtn.Margin = new Thickness(8, 0, 0, 0);
            _whatsAppSingleBtn.Click += OnShareSingleClick;
            actionsRow.Children.Add(_whatsAppSingleBtn);
            _whatsAppBulkBtn = FormKit.SuccessButton(creditor ? UiStrings.ShareAllSupplierStatements() : UiStrings.ShareAllCustomerStatements(), 180);
            _whatsAppBulkBtn.IsEnabled = false;
            _whatsAppBulkBtn.Margin = new Thickness(8, 0, 0, 0);
            _whatsAppBulkBtn.Click += OnShareBulkClick;
            actionsRow.Children.Add(_whatsAppBulkBtn);
            Grid.SetColumn(actionsRow, 1);
            grid.Children.Add(actionsRow);
            bar.Child = grid;
            return bar;
        }

        /// <summary>
        /// A null result, or one with zero accounts, counts as no data, even though a zero-account
        /// result still carries an empty print table.
        /// </summary>
        protected override bool HasData(VoucherReportResult result)
        {
            return result != null && result.AccountCount > 0;
        }

        /// <summary>
        /// Sealed so every subclass shares this pipeline. It reads the boundaries and diwan flag
        /// back from the query, fetches rows, adds the guide group column in diwan mode, then
        /// builds section, leaf and grand rows with running totals. It also counts accounts,
        /// accounts with a positive unapplied amount and accounts with a negative net balance;
        /// Validate turns the last two into warnings.
        /// </summary>
        protected sealed override VoucherReportResult LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // Boundaries come from the query choices, not the boxes, so the result matches exactly
            // what OnQueryBuilding recorded.
            AgingBuckets buckets = BucketsFromQuery(query);
            bool diwan = query.Toggle(UiStrings.DiwanToggleLabel(), false);
            VoucherReportResult result = new VoucherReportResult { Diwan = diwan, Buckets = buckets };
            DataTable table = QueryRows(query, buckets, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Empty path: AccountCount stays 0 and Total stays null. ApplyResult and
            // BuildPrintReport both treat that as nothing to show.
            if (table == null || table.Rows.Count == 0)
            {
                result.PrintTable = BuildPrintTable(new List<DataRow>(), buckets, diwan, table, false);
                return result;
            }

            if (diwan)
            {
                // Adds the guide group column that the grouping below reads.
                DiwanAgingLayout.AddGuideGroupColumn(table, GuideLines, UiStrings.AccountCodeColumn());
            }

            // The not-aged column is shown only when it exists and at least one row has a non-zero
            // value there.
            result.HasNotAged = table.Columns.Contains(UiStrings.NotAgedColumn()) && table.Rows.Cast<DataRow>().Any(row => DataRowReader.ReadDecimal(row, UiStrings.NotAgedColumn()) != 0m);
            string unapplied = _profile.UnappliedColumn;
            string[] columns = AmountColumns(buckets, diwan, unapplied, result.HasNotAged);
            // Grand totals per amount column. Every key is pre-seeded at zero so the additions
            // below never miss a key.
            Dictionary<string, decimal> columnTotals = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (string column in columns)
            {
                columnTotals[column] = 0m;
            }

            List<decimal> amounts = new List<decimal>();
            List<DataRow> printRows = new List<DataRow>();
            // In diwan mode rows are grouped by guide group and ordered by ordinal key. Otherwise
            // all rows fall into one group with an empty key and keep the table's order, so the
            // loop below serves both modes.
            IEnumerable<IGrouping<string, DataRow>> groups = diwan
                ? table.Rows.Cast<DataRow>().GroupBy(row => DataRowReader.ReadString(row, UiStrings.GuideGroupColumn()), StringComparer.Ordinal).OrderBy(group => group.Key, StringComparer.Ordinal).ToList()
                : table.Rows.Cast<DataRow>().GroupBy(row => string.Empty, StringComparer.Ordinal).ToList();
            foreach (IGrouping<string, DataRow> group in groups)
            {
                // Cancellation is checked before each group and again before each row, so a long
                // table stops promptly.
                cancellationToken.ThrowIfCancellationRequested();
                StatementRow section = null;
                Dictionary<string, decimal> sectionTotals = new Dictionary<string, decimal>(StringComparer.Ordinal);
                foreach (string column in columns)
                {
                    sectionTotals[column] = 0m;
                }

                if (diwan)
                {
                    // A blank group key gets a fixed caption, but the section Key still uses the
                    // raw key after the prefix.
                    section = new StatementRow(StatementRowKind.Section, string.IsNullOrWhiteSpace(group.Key) ? UiStrings.BlankGroupCaption() : group.Key, 0) { Key = UiStrings.SectionKeyPrefix() + group.Key };
                    result.Rows.Add(section);
                }

                foreach (DataRow row in group)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    printRows.Add(row);
                    // The counter is incremented before the key is built, so leaf keys are
                    // numbered from 1 in table order. They stay unique even when account codes
                    // repeat.
                    result.AccountCount++;
                    // Leaves sit one level under their section in diwan mode and at level 0
                    // otherwise. Tag holds the source row for sharing.
                    StatementRow leaf = new StatementRow(StatementRowKind.Leaf, DataRowReader.ReadString(row, UiStrings.AccountNameColumn()), diwan ? 1 : 0) { Key = UiStrings.AccountKeyPrefix() + result.AccountCount.ToString(Inv), Code = DataRowReader.ReadString(row, UiStrings.AccountCodeColumn()), Tag = row };
                    foreach (string column in columns)
                    {
                        decimal value = DataRowReader.ReadDecimal(row, column);
                        leaf.Set(column, value);
                        sectionTotals[column] = sectionTotals[column] + value;
                        columnTotals[column] = columnTotals[column] + value;
                        // Every amount of every row goes into one list, so the display format is
                        // chosen from the full range of values.
                        amounts.Add(value);
                    }

                    // Only positive unapplied amounts count toward the unapplied warning and its
                    // total.
                    decimal notApplied = DataRowReader.ReadDecimal(row, unapplied);
                    if (notApplied > 0)
                    {
                        result.UnappliedCount++;
                        result.UnappliedTotal += notApplied;
                    }

                    // A negative net balance is counted per account, whatever section it falls in.
                    if (DataRowReader.ReadDecimal(row, UiStrings.NetBalanceColumn()) < 0)
                        result.NegativeNetCount++;
                    result.Rows.Add(leaf);
                }

                // Section totals are written after the group's leaves are added. The section row
                // therefore appears first in Rows but carries the sum of the leaves that follow
                // it.
                if (section != null)
                {
                    foreach (string column in columns)
                    {
                        section.Set(column, sectionTotals[column]);
                    }
                }
            }

            // The grand row comes from columnTotals, which sums every leaf across all groups
            // rather than the section rows, so nothing is counted twice.
            result.Total = new StatementRow(StatementRowKind.Grand, UiStrings.ItemCodeHeader(), 0) { Key = UiStrings.GrandKey() };
            foreach (string column in columns)
            {
                result.Total.Set(column, columnTotals[column]);
            }

            // The format must be set before Validate runs, because Validate formats the unapplied
            // total with it.
            result.Format = ReportAmountFormat.ForValues(amounts, null);
            result.PrintTable = BuildPrintTable(printRows, buckets, diwan, table, result.HasNotAged);
            result.Validation = Validate(result);
            return result;
        }

        /// <summary>
        /// Screen columns are rebuilt for each result because the captions and column order depend
        /// on the boundaries and the diwan mode.
        /// </summary>
        protected override void ApplyResult(ReportQuery query, VoucherReportResult result)
        {
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(ScreenColumns(result.Buckets, result.Diwan, result.HasNotAged));
            // The grand row is passed as a footer only when there are accounts.
            _grid.SetRows(result.Rows, result.Total != null && result.AccountCount > 0 ? new[] { result.Total } : null);
            List<ReportChip> chips = query.BuildChips(null, true).ToList();
            // Adds a buckets chip after the query's own chips. In diwan mode it carries only the
            // toggle tooltip. In manual mode it lists the three boundaries joined by the
            // separator, with the days suffix, for example 30, 60, 90.
            chips.Add(result.Diwan ? new ReportChip(UiStrings.BucketsChipLabel(), string.Empty, UiStrings.DiwanToggleTooltip(), ReportChipTone.Info, null) : new ReportChip(UiStrings.BucketsChipLabel(), UiStrings.ManualBucketsChipText(), result.Buckets.FirstBoundary.ToString(Inv) + UiStrings.ArabicWordsSeparator() + result.Buckets.SecondBoundary.ToString(Inv) + UiStrings.ArabicWordsSeparator() + result.Buckets.ThirdBoundary.ToString(Inv) + UiStrings.DaysSuffix(), ReportChipTone.Neutral, null));
            SetChips(chips);
            // With no accounts, the validation banner is reset to the empty state instead of
            // showing Verified.
            Shell.SetValidation(result.AccountCount > 0 ? result.Validation : ReportValidationState.Empty);
            bool hasGridData = result.AccountCount > 0;
            if (_whatsAppSingleBtn != null)
            {
                _whatsAppSingleBtn.IsEnabled = hasGridData;
            }

            if (_whatsAppBulkBtn != null)
            {
                _whatsAppBulkBtn.IsEnabled = hasGridData;
            }

            // The title is the diwan or normal paper title, followed by the closing-balance phrase
            // and the as-of date in the display format.
            SetDynamicTitle(TitleFor(result.Diwan) + UiStrings.ClosingBalanceAsOf() + query.DateTo.ToString(UiStrings.DisplayDateFormat(), Inv));
        }

        /// <summary>
        /// Shares one account: the grid's selected row if it is a leaf with a DataRow, otherwise
        /// the first such leaf in the result. The phone found by account code and the rendered
        /// message pre-fill the share dialog. After OK, the possibly edited message goes to each
        /// chosen recipient in turn.
        /// </summary>
        private void ShareSelectedStatement()
        {
            VoucherReportResult result = LoadedResult;
            ReportQuery query = LoadedQuery;
            // Uses the last loaded result and query, not the current filter values.
            if (result == null || query == null || result.AccountCount == 0)
                return;
            StatementRow selected = _grid != null ? _grid.SelectedRow : null;
            DataRow row = selected != null ? selected.Tag as DataRow : null;
            if (row == null)
            {
                StatementRow firstLeaf = result.Rows.FirstOrDefault(item => item != null && item.Kind == StatementRowKind.Leaf && item.Tag is DataRow);
                row = firstLeaf != null ? firstLeaf.Tag as DataRow : null;
            }

            if (row == null)
                return;
            string code = DataRowReader.ReadString(row, UiStrings.AccountCodeColumn());
            string name = DataRowReader.ReadString(row, UiStrings.AccountNameColumn());
            decimal net = DataRowReader.ReadDecimal(row, UiStrings.NetBalanceColumn());
            // The returned account id is not needed here; only the phone is used. The phone is
            // empty when the code is blank, nothing matches or the lookup fails.
            LookupAccountPhone(code, out string phone);
            string message = BuildShareMessage(name, net, row, result.Buckets, query.DateTo, out string templateCode, out Dictionary<string, string> variables);
            // The display name is code, separator and name, or just the name when the code is
            // blank.
            using (ProjectReports.ShareDialog dialog = new ProjectReports.ShareDialog(UiStrings.ShareStatementTitlePrefix() + _profile.PaperTitle, (string.IsNullOrWhiteSpace(code) ? string.Empty : code + UiStrings.PayTypeSeparator()) + name, phone, message, null, null, null))
            {
                // Cancel, or an empty recipient list, ends without sending or changing the status
                // text.
                if (dialog.ShowDialog(Host) != System.Windows.Forms.DialogResult.OK || dialog.Recipients.Count == 0)
                    return;

                try
                {
                    WhatsAppShareService share = new WhatsAppShareService();
                    WhatsAppShareService.ShareOutcome outcome = null;
                    // Only the last recipient's outcome is kept for the status text. An exception
                    // from any send jumps to the catch, leaving later recipients unsent and
                    // showing the error message in the danger brush.
                    foreach (string recipient in dialog.Recipients)
                    {
                        outcome = share.ShareText(recipient, dialog.Message, true, templateCode, variables);
                    }

                    if (_whatsAppStatus != null && outcome != null)
                    {
                        _whatsAppStatus.Text = outcome.UserMessage;
                        _whatsAppStatus.Foreground = FormKit.SuccessBrush();
                    }

                    return;
                }
                catch (Exception ex)
                {
                    if (_whatsAppStatus != null)
                    {
                        _whatsAppStatus.Text = ex.Message;
                        _whatsAppStatus.Foreground = FormKit.DangerBrush();
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Queues a statement for every leaf whose net balance is above zero; zero or negative
        /// balances are dropped and not counted as skipped. Accounts whose phone does not normalize
        /// to a valid number are counted as skipped. With an automated provider the user confirms
        /// once and each message is sent in turn; without one, the queue goes to the local queue
        /// dialog.
        /// </summary>
        private void ShareAllStatements()
        {
            VoucherReportResult result = LoadedResult;
            ReportQuery query = LoadedQuery;
            if (result == null || query == null || result.AccountCount == 0)
                return;
            // Distinct non-blank codes, compared without case. LoadAccountContacts only checks
            // whether this list is empty before loading contacts.
            List<string> codes = result.Rows
                .Where(item => item != null && item.Kind == StatementRowKind.Leaf && item.Tag is DataRow)
                .Select(item => DataRowReader.ReadString((DataRow)item.Tag, UiStrings.AccountCodeColumn()))
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Keyed by trimmed code, ignoring case. A code missing from the map gives an empty
            // phone and account id 0.
            Dictionary<string, Tuple<int, string>> contacts = LoadAccountContacts(codes);
            List<WhatsAppLocalQueueItem> queue = new List<WhatsAppLocalQueueItem>();
            // Template code and variables per account id, used only by the automated path. Rows
            // with id 0 get none, and a repeated id keeps the last entry.
            Dictionary<int, Tuple<string, Dictionary<string, string>>> dispatchTemplates = new Dictionary<int, Tuple<string, Dictionary<string, string>>>();
            int skipped = 0;
            foreach (StatementRow item in result.Rows)
            {
                if (item != null && item.Kind == StatementRowKind.Leaf)
                {
                    DataRow row = item.Tag as DataRow;
                    if (row != null)
                    {
                        decimal net = DataRowReader.ReadDecimal(row, UiStrings.NetBalanceColumn());
                        // Keeps only positive balances.
                        if (!(net <= 0))
                        {
                            string code = DataRowReader.ReadString(row, UiStrings.AccountCodeColumn());
                            string name = DataRowReader.ReadString(row, UiStrings.AccountNameColumn());
                            contacts.TryGetValue(code ?? string.Empty, out Tuple<int, string> contact);
                            string rawPhone = contact != null ? contact.Item2 : string.Empty;
                            int accountId = contact != null ? contact.Item1 : 0;
                            if (!WhatsAppShareService.TryNormalizeValidPhone(rawPhone, out string phone))
                            {
                                skipped++;
                            }
                            else
                            {
                                string body = BuildShareMessage(name, net, row, result.Buckets, query.DateTo, out string templateCode, out Dictionary<string, string> variables);
                                // The queued message is already rendered, so the local dialog can
                                // send it without the template data.
                                queue.Add(new WhatsAppLocalQueueItem { AccountId = accountId, DisplayName = (string.IsNullOrWhiteSpace(code) ? string.Empty : code + UiStrings.PayTypeSeparator()) + name, Phone = phone, Message = body });
                                if (accountId > 0)
                                {
                                    dispatchTemplates[accountId] = Tuple.Create(templateCode, variables);
                                }
                            }
                        }
                    }
                }
            }

            // No valid phone at all: report the skipped count in the danger brush and stop.
            if (queue.Count == 0)
            {
                if (_whatsAppStatus != null)
                {
                    _whatsAppStatus.Text = UiStrings.NoPhoneQueuePrefix() + skipped.ToString(UiStrings.CountFormat(), Inv) + UiStrings.NoPhoneQueueSuffix();
                    _whatsAppStatus.Foreground = FormKit.DangerBrush();
                }

                return;
            }

            // Each automated send runs in its own try, so one failure is counted and the loop goes
            // on. Entries without an account id or stored template are sent with null template
            // data.
            if (WhatsAppShareService.IsAutomatedProviderConfigured())
            {
                // The confirmation states the queue size and, when any were skipped, the skipped
                // count before the question.
                string body = UiStrings.AutoSendBodyPrefix() + queue.Count.ToString(UiStrings.CountFormat(), Inv) + UiStrings.AutoSendBodyMiddle() + (skipped > 0 ? UiStrings.AutoSendSkippedPrefix() + skipped.ToString(UiStrings.CountFormat(), Inv) + UiStrings.AutoSendSkippedSuffix() : UiStrings.EmptyText()) + Environment.NewLine + UiStrings.AutoSendQuestion();
                if (!MelroliaDialogs.Confirm(Host, UiStrings.AutoSendTitle(), body, UiStrings.AutoSendConfirm(), UiStrings.CancelText(), false, false))
                    return;
                WhatsAppShareService share = new WhatsAppShareService();
                int sent = 0;
                int failed = 0;
                foreach (WhatsAppLocalQueueItem entry in queue)
                {
                    try
                    {
                        Tuple<string, Dictionary<string, string>> template = null;
                        if (entry.AccountId > 0)
                        {
                            dispatchTemplates.TryGetValue(entry.AccountId, out template);
                        }

                        share.ShareText(entry.Phone, entry.Message, false, template != null ? template.Item1 : null, template != null ? template.Item2 : null);
                        sent++;
                    }
                    catch
                    {
                        failed++;
                    }
                }

                if (_whatsAppStatus != null)
                {
                    // The summary lists sent, then failed and skipped counts only when they are
                    // non-zero. The brush turns to danger if any send failed.
                    _whatsAppStatus.Text = UiStrings.SentSummaryPrefix() + sent.ToString(UiStrings.CountFormat(), Inv) + UiStrings.SummaryItemSuffix() + (failed > 0 ? UiStrings.FailedSummaryPrefix() + failed.ToString(UiStrings.CountFormat(), Inv) + UiStrings.SummaryItemSuffix() : string.Empty) + (skipped > 0 ? UiStrings.SkippedSummaryPrefix() + skipped.ToString(UiStrings.CountFormat(), Inv) + UiStrings.NoPhoneQueueSuffix() : UiStrings.EmptyText());
                    _whatsAppStatus.Foreground = failed == 0 ? FormKit.SuccessBrush() : FormKit.DangerBrush();
                }

                return;
            }

            // Local path: the dialog drives the sends and returns how many were opened. The status
            // reports that number against the queue size.
            WhatsAppLocalQueueResult run = WhatsAppLocalQueueDialog.Run(queue, UiStrings.LocalQueueTitlePrefix() + _profile.PaperTitle);
            if (_whatsAppStatus != null)
            {
                _whatsAppStatus.Text = UiStrings.OpenedSummaryPrefix() + run.OpenedCount.ToString(UiStrings.CountFormat(), Inv) + UiStrings.OpenedSummaryOf() + queue.Count.ToString(UiStrings.CountFormat(), Inv) + UiStrings.SummaryItemSuffix() + (skipped > 0 ? UiStrings.QueueSkippedPrefix() + skipped.ToString(UiStrings.CountFormat(), Inv) + UiStrings.QueueSkippedSuffix() : UiStrings.EmptyText());
                _whatsAppStatus.Foreground = FormKit.SuccessBrush();
            }
        }

        /// <summary>
        /// Overdue is the sum of the second, third and overflow bucket columns, so the first bucket
        /// never counts as overdue. overdueDays is the lower day bound of the oldest non-empty
        /// overdue bucket. With boundaries 30/60/90, a row with 0 overflow and 500 in the third
        /// bucket gives 60; one with only the second bucket filled gives 30.
        /// </summary>
        private string BuildShareMessage(string name, decimal balance, DataRow row, AgingBuckets buckets, DateTime asOf, out string templateCode, out Dictionary<string, string> variables)
        {
            bool creditor = string.Equals(_profile.ReportCode, UiStrings.SuppliersAgingReportCode(), StringComparison.OrdinalIgnoreCase);
            decimal overdue = DataRowReader.ReadDecimal(row, buckets.SecondRangeLabel) + DataRowReader.ReadDecimal(row, buckets.ThirdRangeLabel) + DataRowReader.ReadDecimal(row, buckets.OverflowRangeLabel);
            int overdueDays = DataRowReader.ReadDecimal(row, buckets.OverflowRangeLabel) > 0 ? buckets.ThirdBoundary : DataRowReader.ReadDecimal(row, buckets.ThirdRangeLabel) > 0 ? buckets.SecondBoundary : DataRowReader.ReadDecimal(row, buckets.SecondRangeLabel) > 0 ? buckets.FirstBoundary : 0;
            // The supplier template is used only for creditor reports with a positive balance.
            // Everything else, including a supplier with a negative balance, uses the customer
            // template.
            templateCode = creditor && balance > 0 ? UiStrings.SupplierOutstandingTemplate() : UiStrings.CustomerOutstandingTemplate();
            // The balance is formatted as its absolute value. OverdueDays falls back to the first
            // boundary when nothing is overdue, and the alert text then switches to an as-of
            // phrase.
            variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [UiStrings.AccountNameVariable()] = name ?? string.Empty,
                [UiStrings.BalanceVariable()] = Math.Abs(balance).ToString(UiStrings.CountFormat(), Inv),
                [UiStrings.ReportDateVariable()] = asOf.ToString(UiStrings.ShortDateFormat(), Inv),
                [UiStrings.OverdueDaysVariable()] = (overdueDays > 0 ? overdueDays : buckets.FirstBoundary).ToString(Inv),
                [UiStrings.OverdueAlertVariable()] = overdue > 0 ? UiStrings.OverdueAlertPrefix() + overdueDays.ToString(Inv) + UiStrings.DaysSuffix() : UiStrings.AgingAsOfPrefix() + asOf.ToString(UiStrings.ShortDateFormat(), Inv)
            };
            // The same template code and variables are also handed back through the out
            // parameters, so callers can pass them to the send.
            return MelroliaWhatsAppTemplateService.Render(templateCode, variables, null);
        }

        /// <summary>
        /// Returns the account id of the first matching row, or 0 when the code is blank, nothing
        /// matches or the query throws. Phone stays empty unless a row is found. Database errors
        /// are logged, not rethrown.
        /// </summary>
        private static int LookupAccountPhone(string accountCode, out string phone)
        {
            phone = string.Empty;
            if (string.IsNullOrWhiteSpace(accountCode))
                return 0;
            try
            {
                DatabaseAccess db = new DatabaseAccess();
                // The trimmed code is passed as a MySQL parameter, not joined into the SQL text.
                DataTable table = db.GetData(UiStrings.AccountPhoneByCodeSql(), new[] { new MySqlParameter(UiStrings.AccountCodeParameter(), MySqlDbType.VarChar) { Value = accountCode.Trim() } });
                if (table != null && table.Rows.Count > 0)
                {
                    phone = Convert.ToString(table.Rows[0][UiStrings.MobilePhoneColumn()] ?? string.Empty).Trim();
                    return Convert.ToInt32(table.Rows[0][UiStrings.IdColumn()], Inv);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, UiStrings.PhoneLookupErrorTitle(), null, null, null, null, null, null, MelroliaErrorSeverity.Error);
            }

            return 0;
        }

        /// <summary>
        /// Builds a case-insensitive map from code to id and mobile, using a single query without
        /// parameters, so it holds every row the query returns, not just the requested codes. Blank
        /// codes are skipped and a repeated code keeps the last row. On failure the error is logged
        /// and whatever was read so far is returned.
        /// </summary>
        private static Dictionary<string, Tuple<int, string>> LoadAccountContacts(List<string> codes)
        {
            Dictionary<string, Tuple<int, string>> map = new Dictionary<string, Tuple<int, string>>(StringComparer.OrdinalIgnoreCase);
            if (codes == null || codes.Count == 0)
                return map;
            try
            {
                DatabaseAccess db = new DatabaseAccess();
                DataTable table = db.GetData(UiStrings.AccountContactsSql(), null);
                if (table != null)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        string code = Convert.ToString(row[UiStrings.AccountCodeColumn()] ?? string.Empty).Trim();
                        if (!string.IsNullOrEmpty(code))
                        {
                            int id = Convert.ToInt32(row[UiStrings.IdColumn()], Inv);
                            string mobile = Convert.ToString(row[UiStrings.MobilePhoneColumn()] ?? string.Empty).Trim();
                            map[code] = Tuple.Create(id, mobile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, UiStrings.ContactsLookupErrorTitle(), null, null, null, null, null, null, MelroliaErrorSeverity.Error);
            }

            return map;
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Printing and export go through BuildPrintReport with the loaded result as payload.
            return new DelegateReportPrintBuilder(BuildPrintReport, null);
        }

        /// <summary>
        /// Requests default to the analytical template in landscape. A null request from the base
        /// passes through unchanged.
        /// </summary>
        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }

            return request;
        }

        protected string TitleFor(bool diwan)
        {
            return diwan ? _profile.DiwanPaperTitle : _profile.PaperTitle;
        }

        /// <summary>
        /// Single source of column order for the grid, the print table and the print columns.
        /// Manual order is opening, first, second, third, overflow, unapplied; diwan moves overflow
        /// right after opening. Not-aged, when present, comes just before the net balance, which is
        /// always last.
        /// </summary>
        private static string[] AmountColumns(AgingBuckets buckets, bool diwan, string unappliedColumn, bool notAged)
        {
            List<string> columns = diwan ? new List<string> { UiStrings.OpeningColumn(), buckets.OverflowRangeLabel, buckets.FirstRangeLabel, buckets.SecondRangeLabel, buckets.ThirdRangeLabel, unappliedColumn } : new List<string> { UiStrings.OpeningColumn(), buckets.FirstRangeLabel, buckets.SecondRangeLabel, buckets.ThirdRangeLabel, buckets.OverflowRangeLabel, unappliedColumn };
            if (notAged)
                columns.Add(UiStrings.NotAgedColumn());
            columns.Add(UiStrings.NetBalanceColumn());
            return columns.ToArray();
        }

        /// <summary>
        /// Checks the fixed names first, then the bucket labels. In manual mode captions spell out
        /// day ranges: with 30/60/90 the second bucket reads 31, separator, 60 and the days suffix,
        /// and overflow reads the over prefix with 90. Diwan mode uses fixed captions. Unknown
        /// names fall back to the name itself.
        /// </summary>
        private string ColumnCaption(string column, AgingBuckets buckets, bool diwan)
        {
            if (column == UiStrings.OpeningColumn())
                return UiStrings.OpeningCaption();
            if (column == UiStrings.NetBalanceColumn())
                return _profile.NetCaption;
            if (column == UiStrings.NotAgedColumn())
                return string.IsNullOrWhiteSpace(_profile.NotAgedCaption) ? UiStrings.NotAgedDefaultCaption() : _profile.NotAgedCaption;
            if (column == _profile.UnappliedColumn)
                return diwan ? UiStrings.DiwanUnappliedCaption() : _profile.UnappliedCaption;
            if (column == buckets.FirstRangeLabel)
            {
                if (!diwan)
                    return UiStrings.WithinDaysPrefix() + buckets.FirstBoundary.ToString(Inv) + UiStrings.DaysSuffix();
                return UiStrings.DiwanFirstBucketCaption();
            }

            if (column == buckets.SecondRangeLabel)
            {
                if (!diwan)
                    return (buckets.FirstBoundary + 1).ToString(Inv) + UiStrings.PayTypeSeparator() + buckets.SecondBoundary.ToString(Inv) + UiStrings.DaysSuffix();
                return UiStrings.DiwanSecondBucketCaption();
            }

            if (column == buckets.ThirdRangeLabel)
            {
                if (!diwan)
                    return (buckets.SecondBoundary + 1).ToString(Inv) + UiStrings.PayTypeSeparator() + buckets.ThirdBoundary.ToString(Inv) + UiStrings.DaysSuffix();
                return UiStrings.DiwanThirdBucketCaption();
            }

            if (column == buckets.OverflowRangeLabel)
            {
                if (!diwan)
                    return UiStrings.OverDaysPrefix() + buckets.ThirdBoundary.ToString(Inv) + UiStrings.DaysSuffix();
                return UiStrings.DiwanOverflowBucketCaption();
            }

            return column;
        }

        /// <summary>
        /// Screen widths are fixed per kind: 132 for net balance, 124 for unapplied, 110 for
        /// opening and 112 for buckets. The minimum is 75 percent rounded down, so 132 gives 99.
        /// PrintWeight comes from the overridable ColumnWidth, not from the screen width.
        /// </summary>
        private IEnumerable<ReportColumnDefinition> ScreenColumns(AgingBuckets buckets, bool diwan, bool notAged)
        {
            string[] columns = AmountColumns(buckets, diwan, _profile.UnappliedColumn, notAged);
            foreach (string column in columns)
            {
                double width = column == UiStrings.NetBalanceColumn() ? 132 : column == _profile.UnappliedColumn ? 124 : column == UiStrings.OpeningColumn() ? 110 : 112;
                yield return new ReportColumnDefinition(column, ColumnCaption(column, buckets, diwan), ReportColumnKind.Amount) { Width = width, MinWidth = Math.Floor(width * 0.75), PrintWeight = WidthWeightOf(ColumnWidth(column, buckets, diwan)) };
            }
        }

        /// <summary>
        /// Flat copy of the source rows for printing: the guide group column in diwan mode, then
        /// code, name and the AmountColumns. All columns are typed object so values pass through
        /// unchanged.
        /// </summary>
        private DataTable BuildPrintTable(List<DataRow> rows, AgingBuckets buckets, bool diwan, DataTable source, bool notAged)
        {
            DataTable table = new DataTable(UiStrings.AgingDisplayTableName());
            if (diwan)
                table.Columns.Add(UiStrings.GuideGroupColumn(), typeof(object));
            table.Columns.Add(UiStrings.AccountCodeColumn(), typeof(object));
            table.Columns.Add(UiStrings.AccountNameColumn(), typeof(object));
            string[] columns = AmountColumns(buckets, diwan, _profile.UnappliedColumn, notAged);
            foreach (string column in columns)
            {
                table.Columns.Add(column, typeof(object));
            }

            foreach (DataRow sourceRow in rows)
            {
                DataRow row = table.NewRow();
                foreach (DataColumn column in table.Columns)
                {
                    // A column the source table lacks, for example not-aged on a table without it,
                    // is filled with DBNull instead of throwing.
                    row[column.ColumnName] = source != null && source.Columns.Contains(column.ColumnName) ? sourceRow[column.ColumnName] : DBNull.Value;
                }

                table.Rows.Add(row);
            }

            return table;
        }

        private List<StandardGridPrintExportService.GridColumnDefinition> PrintColumns(AgingBuckets buckets, bool diwan, bool notAged)
        {
            // The leading row-number column gets a narrow 0.56 weight and right alignment.
            List<StandardGridPrintExportService.GridColumnDefinition> columns = new List<StandardGridPrintExportService.GridColumnDefinition> { new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.RowNumberColumn(), Caption = UiStrings.NoHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.56f, Alignment = DevExpress.Utils.HorzAlignment.Far } };
            if (diwan)
            {
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.GuideGroupColumn(), Caption = UiStrings.GuideAccountCaption(), DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1f, Alignment = DevExpress.Utils.HorzAlignment.Near });
            }

            columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.AccountCodeColumn(), Caption = UiStrings.AccountCodeHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.22f, Alignment = DevExpress.Utils.HorzAlignment.Near });
            columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.AccountNameColumn(), Caption = _profile.CaptionHeader, DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 2.44f, Alignment = DevExpress.Utils.HorzAlignment.Near });
            string[] amountColumns = AmountColumns(buckets, diwan, _profile.UnappliedColumn, notAged);
            foreach (string column in amountColumns)
            {
                // Amount columns follow AmountColumns order, use the base money format and are
                // weighted by ColumnWidth.
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = column, Caption = ColumnCaption(column, buckets, diwan), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = WidthWeightOf(ColumnWidth(column, buckets, diwan)), Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = MelroliaMoneyPrint.BaseColumnFormat });
            }

            return columns;
        }

        /// <summary>
        /// Override to change print widths. The default of 110 gives each amount column a weight of
        /// about 1.22 (110 / 90).
        /// </summary>
        protected virtual int ColumnWidth(string column, AgingBuckets buckets, bool diwan)
        {
            return 110;
        }

        /// <summary>
        /// Scales width against 90 with a floor of 0.45. For example, 90 gives 1.0, 180 gives 2.0
        /// and 30 gives 0.45 instead of 0.33. Zero or negative widths count as 90.
        /// </summary>
        protected static float WidthWeightOf(int width)
        {
            return Math.Max(0.45f, (width > 0 ? width : 90) / 90f);
        }

        /// <summary>
        /// One warning message for each condition found: positive unapplied amounts or negative net
        /// balances. The overall state is Warning if either is present and Verified otherwise.
        /// </summary>
        private ReportValidationState Validate(VoucherReportResult result)
        {
            List<ReportValidationMessage> messages = new List<ReportValidationMessage>();
            if (result.UnappliedCount > 0)
            {
                messages.Add(new ReportValidationMessage(ReportValidationStatus.Warning, UiStrings.UnappliedWarningTitle(), result.UnappliedCount.ToString(Inv) + UiStrings.UnappliedWarningMiddle() + _profile.UnappliedCaption + UiStrings.UnappliedWarningValuePrefix() + result.Format.Format(result.UnappliedTotal) + UiStrings.EmptyText()));
            }

            if (result.NegativeNetCount > 0)
            {
                messages.Add(new ReportValidationMessage(ReportValidationStatus.Warning, UiStrings.NegativeNetWarningTitle(), result.NegativeNetCount.ToString(Inv) + UiStrings.NegativeNetWarningBody()));
            }

            return new ReportValidationState(messages.Count > 0 ? ReportValidationStatus.Warning : ReportValidationStatus.Verified, messages, null);
        }

        /// <summary>
        /// Reads the boundaries written by OnQueryBuilding. Missing, non-numeric or non-positive
        /// values fall back to 30, 60 and 90 respectively.
        /// </summary>
        protected static AgingBuckets BucketsFromQuery(ReportQuery query)
        {
            return new AgingBuckets { FirstBoundary = ChoiceDays(query, UiStrings.FirstBucketKey(), 30), SecondBoundary = ChoiceDays(query, UiStrings.SecondBucketKey(), 60), ThirdBoundary = ChoiceDays(query, UiStrings.ThirdBucketKey(), 90) };
        }

        private static int ChoiceDays(ReportQuery query, string key, int fallback)
        {
            return int.TryParse(query.Choice(key, string.Empty), NumberStyles.Integer, Inv, out int days) && days > 0 ? days : fallback;
        }

        /// <summary>
        /// Blank, non-numeric or non-positive text gives the fallback. Parsing as long lets a very
        /// large number clamp to int.MaxValue instead of failing, although MaxLength 6 already caps
        /// user input at 999999.
        /// </summary>
        private static int ReadBox(TextBox box, int fallback)
        {
            string text = box == null ? string.Empty : (box.Text ?? string.Empty).Trim();
            if (text.Length == 0)
                return fallback;
            if (!long.TryParse(text, NumberStyles.Integer, Inv, out long days) || days <= 0L)
                return fallback;
            return days < int.MaxValue ? (int)days : int.MaxValue;
        }

        /// <summary>
        /// Digits-only box. Typed input and pasted text are rejected unless every character is an
        /// ASCII digit, and a paste without Unicode text is cancelled.
        /// </summary>
        private static TextBox CreateBucketBox(string name, int days, string tooltip)
        {
            TextBox box = new TextBox
            {
                Height = 38,
                Text = days.ToString(Inv),
                MaxLength = 6,
                FontFamily = ReportGlyphs.UiFont,
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1.0),
                Padding = new Thickness(10.0, 0.0, 10.0, 0.0),
                FlowDirection = FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = tooltip
            };
            // The label becomes the automation name so assistive tools can announce the box.
            System.Windows.Automation.AutomationProperties.SetName(box, name);
            // Blocks the keystroke when its text holds any non-digit, including minus signs and
            // spaces.
            box.PreviewTextInput += (sender, args) => args.Handled = !IsDigits(args.Text);
            DataObject.AddPastingHandler(box, (sender, args) =>
            {
                if (!IsDigits(args.SourceDataObject != null && args.SourceDataObject.GetDataPresent(DataFormats.UnicodeText) ? args.SourceDataObject.GetData(DataFormats.UnicodeText) as string : null))
                    args.CancelCommand();
            });
            return box;
        }

        /// <summary>
        /// Only '0' to '9' pass. Other Unicode digits, signs and spaces fail, and null or empty
        /// text returns false.
        /// </summary>
        private static bool IsDigits(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            for (int index = 0; index < text.Length; index++)
            {
                char ch = text[index];
                if (ch < '0' || ch > '9')
                    return false;
            }

            return true;
        }

        private void OnDiwanChecked(object sender, RoutedEventArgs e)
        {
            ApplyDiwanState();
        }

        private void OnDiwanUnchecked(object sender, RoutedEventArgs e)
        {
            ApplyDiwanState();
        }

        /// <summary>
        /// Any filter change while diwan is on recomputes the boundaries for the current as-of
        /// date, so the locked boxes show what the next query will use.
        /// </summary>
        private void OnFiltersChanged()
        {
            if (!IsDiwan)
                return;
            ShowBuckets(DiwanBucketsFor(AsOfDate()));
        }

        /// <summary>
        /// Uses the builder's DateTo rather than the filter bar date, so diwan boundaries match the
        /// query's own as-of date. Manual values pass through ReadBox, so an empty box is sent as
        /// its default. The values are stored as invariant text under the keys read by
        /// BucketsFromQuery and RestoreBox.
        /// </summary>
        private void OnQueryBuilding(ReportQueryBuilder builder)
        {
            AgingBuckets buckets = IsDiwan ? DiwanBucketsFor(builder.DateTo) : new AgingBuckets
            {
                FirstBoundary = ReadBox(_box1, 30),
                SecondBoundary = ReadBox(_box2, 60),
                ThirdBoundary = ReadBox(_box3, 90)
            };
            if (IsDiwan)
                ShowBuckets(buckets);
            builder.Choices[UiStrings.FirstBucketKey()] = buckets.FirstBoundary.ToString(Inv);
            builder.Choices[UiStrings.SecondBucketKey()] = buckets.SecondBoundary.ToString(Inv);
            builder.Choices[UiStrings.ThirdBucketKey()] = buckets.ThirdBoundary.ToString(Inv);
        }

        private void OnShareSingleClick(object sender, RoutedEventArgs e)
        {
            ShareSelectedStatement();
        }

        private void OnShareBulkClick(object sender, RoutedEventArgs e)
        {
            ShareAllStatements();
        }

        /// <summary>
        /// Throws when there is nothing to print, rather than producing an empty page. DateFrom and
        /// DateTo are both the as-of date, since the aging is a balance at one date. Only the
        /// Official template maps to Official; any other setting prints as Analytical.
        /// </summary>
        private XtraReport BuildPrintReport(ReportOutputRequest request, ReportPrintSettings settings)
        {
            VoucherReportResult result = request.Payload as VoucherReportResult;
            ReportQuery query = request.Query;
            if (result == null || result.PrintTable == null || query == null || result.AccountCount == 0)
                throw new InvalidOperationException(UiStrings.NoRecordsToPrint());
            StandardGridPrintExportService.ReportContext context = new StandardGridPrintExportService.ReportContext
            {
                Code = _profile.ReportCode,
                Title = TitleFor(result.Diwan),
                SubTitle = result.Diwan ? UiStrings.DiwanAsOfPrefix() + query.DateTo.ToString(UiStrings.DisplayDateFormat(), Inv) : UiStrings.AgingAsOfPrefix() + query.DateTo.ToString(UiStrings.DisplayDateFormat(), Inv),
                DateFrom = query.DateTo,
                DateTo = query.DateTo,
                PreferLandscape = true,
                ShowCompanyIdentity = true,
                ShowCompanyLogo = true,
                ForceRightToLeftColumnOrder = true
            };
            StandardGridPrintExportService.ReportTemplate template = settings.Template == MelroliaPrintTemplate.Official ? StandardGridPrintExportService.ReportTemplate.Official : StandardGridPrintExportService.ReportTemplate.Analytical;
            // Columns come from PrintColumns with the same boundaries, diwan flag and not-aged
            // flag used to build PrintTable, so field names line up.
            return new StandardGridPrintExportService().CreateReport(context, result.PrintTable, PrintColumns(result.Buckets, result.Diwan, result.HasNotAged), template);
        }
    }
}
