/*
 * Builds the journal book report on a WPF report surface and feeds its print output. The filter
 * bar collects fiscal year, date range, user, entry type, cost center and one toggle.
 * AddApplicationChoices copies the two combo selections into every query. LoadData fetches voucher
 * heads and lines, groups the lines under their head, and emits a section row, line rows and a
 * total row per voucher, plus a grand row. It then checks each voucher's balance against half a
 * printed unit. ConfigureFilters must run before LoadEditorsAsync fills the user list, because
 * that method uses both combos, and _restoringEditors keeps those fills from triggering reloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using App;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Builders;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraReports.UI;
using Localization2;
using Messages;

namespace SalesStatements
{
    /// <summary>
    /// The journal book: every voucher of the period in date order with its lines, a total per
    /// voucher, a balance check, drill-down into the voucher, reversal, and printing.
    /// </summary>
    internal sealed class JournalBookReport : ReportSurfaceBase<JournalBookData>
    {
        private const string KeyPosted = "posted";
        private const string KeyUser = "user";
        private const string KeyUserName = "userName";
        private const string KeyType = "type";
        private const string KeyTypeName = "typeName";

        private const string PostedStatus = "مرحل";

        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Each code becomes one option in the type combo, after the "all" item and in this order.
        /// The list is fixed here, so the type combo is never reloaded later.
        /// </summary>
        private static readonly int[] EntryTypes =
            { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 20, 21, 70, 71, 72, 73, 74, 75, 76 };

        protected override string NoDataTitle { get { return UiStrings.iYA(); } }

        protected override string NoDataHint { get { return UiStrings.iYm(); } }

        protected override string LoadFailedMessage { get { return UiStrings.iYN(); } }

        /// <summary>
        /// Created in BuildContent and also registered as PrimaryGrid; ApplyResult and the
        /// context-menu handler assume it exists.
        /// </summary>
        private StatementGrid _grid;
        private ComboBox _user;
        private ComboBox _type;
        private MenuItem _reverseItem;
        private MenuItem _openItem;
        /// <summary>
        /// The voucher under the last right-click. It is set by ContextMenuOpening and read by both
        /// menu-item Click handlers, so it only holds a meaningful value between opening the menu
        /// and clicking an item.
        /// </summary>
        private RegisterHeadInfo _menuTarget;

        // Setting SelectedItem raises SelectionChanged; while the saved editors are being restored
        // that must not reload the report.
        private bool _restoringEditors;

        /// <summary>
        /// No work of its own: host, permissions and the two captions go straight to the base
        /// surface.
        /// </summary>
        public JournalBookReport(
            MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, UiStrings.aHL(), UiStrings.aHl())
        {
        }

        /// <summary>
        /// Called by the base once the filter bar exists. LoadEditorsAsync handles its own errors,
        /// so nothing escapes to the base from here.
        /// </summary>
        protected override async Task OnFiltersReadyAsync()
        {
            await LoadEditorsAsync();
        }

        /// <summary>Lookups are independent reads, fetched off the UI thread while the chips are
        /// already showing; the editor preset waits until the UI thread owns the combos again.</summary>
        private async Task LoadEditorsAsync()
        {
            try
            {
                // Captured on the UI thread before Task.Run, because the lambda runs on a pool
                // thread and must not read form state.
                var token = LifetimeToken;
                var saved = Filters.SavedState;                // on the UI thread, as always
                List<FilterOption> users = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    // Data_Get_Lkp fills Dt_Get_Lkp. If that table stays null, the list holds only
                    // the "all" item.
                    var lookup = new User();
                    lookup.Data_Get_Lkp();
                    var loaded = new List<FilterOption> { AllItem() };
                    if (lookup.Dt_Get_Lkp != null)
                    {
                        foreach (DataRow row in lookup.Dt_Get_Lkp.Rows)
                        {
                            // A null id becomes 0, and ids of 0 or below are skipped, so no user
                            // option can share Id 0 with the "all" item.
                            int id = row[UiStrings.tt()] == DBNull.Value ? 0
                                : Convert.ToInt32(row[UiStrings.tt()], Inv);
                            if (id <= 0) continue;
                            string login =
                                Convert.ToString(row[UiStrings.tr()], Inv) ?? string.Empty;
                            // The name column is optional. For login "a" and name "b" the display
                            // is "a", the separator, then "b"; for name "a" or a blank name it is
                            // just "a".
                            string name = lookup.Dt_Get_Lkp.Columns.Contains(UiStrings.tU())
                                ? Convert.ToString(row[UiStrings.tU()], Inv) ?? string.Empty
                                : string.Empty;
                            // The login and the name are two columns of one row; printing both only
                            // when they differ keeps the common case to one bounded token.
                            loaded.Add(new FilterOption
                            {
                                Id = id, Name = login,
                                Display = string.IsNullOrWhiteSpace(name) || name == login
                                    ? login : login + UiStrings.PayTypeSeparator() + name,
                            });
                        }
                    }
                    return loaded;
                }, token);
                // The form may have closed while the lookup ran; in that case the combos are left
                // untouched.
                if (IsClosed)
                {
                    return;
                }
                // Replacing ItemsSource and SelectedItem both raise SelectionChanged. The flag is
                // cleared in finally, so a failed selection cannot leave reloads switched off for
                // good.
                _restoringEditors = true;
                try
                {
                    _user.ItemsSource = users;
                    // Restores the saved user by id. A missing, non-numeric or no-longer-listed id
                    // falls back to users[0], which is always the "all" item.
                    _user.SelectedItem = users.FirstOrDefault(u => u.Id == SavedInt(saved, UiStrings.Uo()))
                        ?? users[0];
                    // The cast holds because ConfigureFilters assigned a List<FilterOption> and
                    // nothing replaces it.
                    var types = (List<FilterOption>) _type.ItemsSource;   // fully built, never reloaded
                    _type.SelectedItem = types.FirstOrDefault(t => t.Id == SavedInt(saved, UiStrings.clh()))
                        ?? types[0];
                }
                finally
                {
                    _restoringEditors = false;
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown expected; the form is disposing.
            }
            catch (Exception error)
            {
                // Keep whatever the combos already show (at least the "everything" item): losing the
                // lookups is chip text, losing the report would be the complaint.
                if (!IsClosed)
                {
                    // Only logged, as a warning, while the form is still open; a closed form gets
                    // nothing.
                    MelroliaErrorHandling.TryLogException(error, MelroliaErrorCategory.Reporting,
                        MessageTexts.aMp(), UiStrings.aHL(), null,
                        MessageTexts.aMQ(), null, null, null, MelroliaErrorSeverity.Warning);
                }
            }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // Fiscal year and the date range come first on the bar; the builder calls chain on the
            // returned bar.
            bar.UseFiscalYear(UiStrings.HJ()).UseDateRange(ReportDateMode.Range, null);

            // The combo starts with only the "all" item, so it is usable and selected before the
            // lookup arrives; LoadEditorsAsync later replaces this list.
            _user = Combo(UiStrings.aXN());
            _user.ItemsSource = new List<FilterOption> { AllItem() };
            _user.SelectedIndex = 0;
            bar.AddCustomField(UiStrings.aXN(), _user, 1, 170);

            // Each option shows its code, the separator and the name from GetRegHeadTypeName,
            // while Name keeps the bare name for captions.
            var typeItems = new List<FilterOption> { AllItem() };
            foreach (int code in EntryTypes)
            {
                string name = ReportFormatHelper.GetRegHeadTypeName(code, null);
                typeItems.Add(new FilterOption
                {
                    Id = code, Name = name,
                    Display = code.ToString(Inv) + UiStrings.PayTypeSeparator() + name,
                });
            }
            _type = Combo(UiStrings.DSj());
            _type.ItemsSource = typeItems;
            _type.SelectedIndex = 0;
            bar.AddCustomField(UiStrings.DSj(), _type, 1.1, 190);

            // The handlers are attached after both SelectedIndex = 0 assignments, so building the
            // bar does not trigger a reload.
            _user.SelectionChanged += (s, e) => { if (!_restoringEditors) ReloadIfLoaded(); };
            _type.SelectionChanged += (s, e) => { if (!_restoringEditors) ReloadIfLoaded(); };

            bar.UseCostCenter(UiStrings.Bgn())
               .AddToggle(UiStrings.iYn(), UiStrings.Oa(), false, UiStrings.iYO());
            // The cost-center field does not offer the option to include child centers.
            bar.CostCenter.AllowIncludeChildren = false;
            // Every query the bar builds then gets the combo selections through
            // AddApplicationChoices.
            bar.QueryBuilding += AddApplicationChoices;
        }

        protected override UIElement BuildContent()
        {
            // Sorting is off because row order carries the structure: each head, then its lines,
            // then its total, with vouchers in date order. Sorting would split vouchers apart.
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = UiStrings.NoHeader(), CodeWidth = 54,
                CaptionHeader = UiStrings.iYo(), CaptionMinWidth = 280,
            };
            // Uses the row's own Drill, which ApplyResult may already have cleared when drilling
            // is not permitted.
            _grid.DrillRequested += row => OpenDrill(row.Drill);
            PrimaryGrid = _grid;

            _openItem = new MenuItem { Header = UiStrings.FDY() };
            // Opens a fresh drill built from the menu target. ContextMenuOpening disables this
            // item when the row carries no Drill.
            _openItem.Click += (s, e) => { if (_menuTarget != null) OpenDrill(new JournalEntryDrill(_menuTarget.RegHeadId, _menuTarget.RegHeadCode)); };
            _reverseItem = new MenuItem { Header = UiStrings.dUQ() };
            _reverseItem.Click += (s, e) => { if (_menuTarget != null) ReverseJournalEntry(_menuTarget.RegHeadId, _menuTarget.RegHeadCode); };
            var menu = new ContextMenu
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                FontFamily = ReportGlyphs.UiFont,
            };
            menu.Items.Add(_openItem);
            menu.Items.Add(_reverseItem);
            _grid.Body.ContextMenu = menu;
            // Right-clicking a row is where the document actions live. The row is resolved from the
            // visual tree because the event is raised once for the whole body.
            _grid.Body.ContextMenuOpening += (s, e) =>
            {
                // The event is raised for the whole body, so the clicked row is found by walking
                // up from the element under the pointer.
                var row = ReportShell.FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
                var line = row != null ? row.Item as StatementRow : null;
                _menuTarget = line != null ? line.Tag as RegisterHeadInfo : null;
                // Rows without a RegisterHeadInfo tag or a positive id, such as the grand total,
                // cancel the menu through e.Handled.
                if (_menuTarget == null || _menuTarget.RegHeadId <= 0)
                {
                    e.Handled = true;                        // a grand total is not a document
                    return;
                }
                // Selecting the row keeps the highlighted row the same as the one the menu acts
                // on.
                _grid.Body.SelectedItem = line;
                _openItem.IsEnabled = line.Drill != null;
                // The reverse item's text is rebuilt on every opening, so it always names the
                // voucher under the pointer.
                _reverseItem.Header = UiStrings.iYT() + _menuTarget.RegHeadCode + UiStrings.iYt();
            };
            return _grid;
        }

        /// <summary>
        /// Shared style for both filter combos. IsEditable is off, so only listed options can be
        /// chosen, and the label becomes the automation name.
        /// </summary>
        private static ComboBox Combo(string label)
        {
            var combo = new ComboBox
            {
                Height = 38,
                FontFamily = ReportGlyphs.UiFont,
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                IsEditable = false,
            };
            AutomationProperties.SetName(combo, label);
            return combo;
        }

        private static FilterOption AllItem()
        {
            // Id 0 means "no filter" throughout. AddApplicationChoices writes an empty name for
            // it, and LoadData passes null to the data call.
            return new FilterOption { Id = 0, Name = string.Empty, Display = UiStrings.cIl() };
        }

        /// <summary>
        /// Returns 0 when the state is null, the key is absent or the value is not an integer; for
        /// example "abc" gives 0, which restores the "all" item.
        /// </summary>
        private static int SavedInt(ReportFilterState saved, string key)
        {
            string raw;
            int value;
            return saved != null && saved.Choices.TryGetValue(key, out raw)
                && int.TryParse(raw, NumberStyles.Integer, Inv, out value) ? value : 0;
        }

        private static int SelectedId(ReportQuery query, string key)
        {
            // An absent or unparsable choice reads as 0, the same as "all".
            return int.TryParse(query.Choice(key, UiStrings.RP()), NumberStyles.Integer, Inv, out int id)
                ? id : 0;
        }

        /// <summary>
        /// Writes each id, a name and a chip caption into the query. The two name keys are what
        /// BuildStatementCaption reads back for printing.
        /// </summary>
        private void AddApplicationChoices(ReportQueryBuilder builder)
        {
            // A null selection is treated as the "all" item, so the query always gets both keys.
            var user = _user.SelectedItem as FilterOption ?? AllItem();
            var type = _type.SelectedItem as FilterOption ?? AllItem();
            builder.Choices[UiStrings.Uo()] = user.Id.ToString(Inv);
            builder.Choices[UiStrings.iYS()] = user.Id > 0 ? user.Name : string.Empty;
            builder.ChoiceCaptions[UiStrings.Uo()] = user.Id > 0
                ? UiStrings.bJF() + user.Name : string.Empty;
            builder.Choices[UiStrings.clh()] = type.Id.ToString(Inv);
            builder.Choices[UiStrings.iYs()] = type.Id > 0 ? type.Name : string.Empty;
            builder.ChoiceCaptions[UiStrings.clh()] = type.Id > 0 ? UiStrings.fE() + type.Name : string.Empty;
        }

        /// <summary>
        /// The pipeline is: fetch the DataSet, index the lines by head, build rows in one pass,
        /// choose one amount format, then caption and balance-check every voucher in a second pass.
        /// </summary>
        protected override JournalBookData LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            int userId = SelectedId(query, UiStrings.Uo());
            int typeId = SelectedId(query, UiStrings.clh());
            // The date range, cost center and fiscal year are set on the object and also passed
            // explicitly to the call below.
            var flow = new KashfHisab();
            flow.AccountIDFilter = 0;
            flow.IncludeChildren = false;
            flow.DateFrom = query.DateFrom;
            flow.DateTo = query.DateTo;
            flow.CurrentCostCenterID = query.CostCenterId;
            flow.CurrentFiscalYearID = query.FiscalYearId;
            DateTime from = query.DateFrom;
            DateTime to = query.DateTo;
            // Each optional filter is passed as null when its id is not positive; the toggle
            // passes its value only when switched on.
            DataSet dataSet =
                flow.GetJournalHeadsWithDetailsReportData(
                    from, to,
                    userId > 0 ? (int?) userId : null,
                    typeId > 0 ? (int?) typeId : null,
                    query.Toggle(UiStrings.iYn(), false) ? UiStrings.Oa() : null,
                    query.CostCenterId > 0 ? (int?) query.CostCenterId : null);
            // The data call does not take the token, so cancellation is checked right after it
            // returns.
            cancellationToken.ThrowIfCancellationRequested();

            var result = new JournalBookData { Data = dataSet };
            DataTable heads = dataSet != null && dataSet.Tables.Contains(UiStrings.DFX())
                ? dataSet.Tables[UiStrings.DFX()] : null;
            DataTable details = dataSet != null && dataSet.Tables.Contains(UiStrings.DFx())
                ? dataSet.Tables[UiStrings.DFx()] : null;
            // With no heads the result has no rows and no Format, and HasData reports it as empty.
            if (heads == null || heads.Rows.Count == 0)
            {
                return result;
            }

            // Lines are grouped by head id. Within a head, lines that repeat the same cED value
            // collapse to the first one, then sort by bFU and cED. For example, cED values 7, 7
            // and 3 leave two lines.
            var linesByHead = (details == null ? Enumerable.Empty<DataRow>() : details.AsEnumerable())
                .GroupBy(line => IntOf(line, UiStrings.aEb()))
                .ToDictionary(group => group.Key, group => group
                    .GroupBy(line => IntOf(line, UiStrings.cED())).Select(same => same.First())
                    .OrderBy(line => IntOf(line, UiStrings.bFU()))
                    .ThenBy(line => IntOf(line, UiStrings.cED()))
                    .ToList());
            // Heads are deduplicated by id and sorted by date, then by id. A head whose date is
            // not a DateTime sorts first, as MinValue.
            List<DataRow> ordered = heads.AsEnumerable()
                .GroupBy(head => IntOf(head, UiStrings.aEb())).Select(group => group.First())
                .OrderBy(head => head[UiStrings.CNo()] is DateTime
                    ? (DateTime) head[UiStrings.CNo()] : DateTime.MinValue)
                .ThenBy(head => IntOf(head, UiStrings.aEb()))
                .ToList();

            // Collects every amount that will be displayed, so that one format can be chosen for
            // the whole column.
            var pendingAmounts = new List<decimal>();
            // Remembers each head row with its source row and totals for the caption and balance
            // pass.
            var headRows = new List<Tuple<StatementRow, DataRow, decimal, decimal>>();
            // Lines are numbered across the whole report, not per voucher. If the first voucher
            // has 3 lines, the next voucher's lines start at 4.
            int leafNo = 0;
            decimal grandDebit = 0m, grandCredit = 0m;
            foreach (DataRow head in ordered)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int regHeadId = IntOf(head, UiStrings.aEb());
                string headCode = StringOf(head, UiStrings.WY());
                string headKey = UiStrings.iYP()
                    + regHeadId.ToString(Inv);
                // One RegisterHeadInfo instance is shared by the head, its lines and its total
                // row. The second pass finds a voucher's total by reference equality on this Tag.
                var menu = new RegisterHeadInfo { RegHeadId = regHeadId, RegHeadCode = headCode };
                // Only heads with a positive id can drill; a missing id reads as 0 and gets no
                // target.
                DrillTarget drill = regHeadId > 0
                    ? (DrillTarget) new JournalEntryDrill(regHeadId, headCode) : null;
                List<DataRow> voucherLines;
                // A head with no lines gets an empty list, so it still shows a header and a total
                // row of zero.
                if (!linesByHead.TryGetValue(regHeadId, out voucherLines))
                {
                    voucherLines = new List<DataRow>();
                }
                decimal headDebit = voucherLines.Sum(line => Amount(line, UiStrings.WX()));
                decimal headCreditAmount = voucherLines.Sum(line => Amount(line, UiStrings.Ww()));

                // The caption stays empty for now and is filled in the second pass, once the
                // amount format is known.
                var headRow = new StatementRow(StatementRowKind.Section, string.Empty, 0)
                {
                    Key = headKey, Tag = menu, Drill = drill,
                };
                headRow.Set(UiStrings.aXA(), head[UiStrings.CNo()] is DateTime ? (DateTime?) head[UiStrings.CNo()] : null)
                    .Set(UiStrings.HA(), StringOf(head, UiStrings.bBH()))
                    .Set(UiStrings.bfE(), headDebit)
                    .Set(UiStrings.aAY(), headCreditAmount)
                    .Set(UiStrings.DAY(), headDebit - headCreditAmount);
                result.Rows.Add(headRow);
                headRows.Add(Tuple.Create(headRow, head, headDebit, headCreditAmount));
                foreach (DataRow line in voucherLines)
                {
                    leafNo++;
                    var row = new StatementRow(StatementRowKind.Leaf, StringOf(line, UiStrings.aa()), 1)
                    {
                        ParentKey = headKey, Tag = menu, Drill = drill, Code = leafNo.ToString(Inv),
                    };
                    row.Set(UiStrings.aXA(), line[UiStrings.CNo()] is DateTime
                            ? (DateTime?) line[UiStrings.CNo()] : null)
                        .Set(UiStrings.eGe(), StringOf(line, UiStrings.z()))
                        .Set(UiStrings.HA(), StringOf(line, UiStrings.Wx()))
                        .Set(UiStrings.bfE(), Amount(line, UiStrings.WX()))
                        .Set(UiStrings.aAY(), Amount(line, UiStrings.Ww()));
                    // Both amounts of every line feed the format choice, even when one of them is
                    // zero.
                    pendingAmounts.Add(Amount(line, UiStrings.WX()));
                    pendingAmounts.Add(Amount(line, UiStrings.Ww()));
                    result.Rows.Add(row);
                }
                var total = new StatementRow(StatementRowKind.Total, string.Empty, 1)
                {
                    ParentKey = headKey, Tag = menu, Drill = drill,
                };
                total.Set(UiStrings.bfE(), headDebit)
                    .Set(UiStrings.aAY(), headCreditAmount)
                    .Set(UiStrings.DAY(), headDebit - headCreditAmount);
                result.Rows.Add(total);
                // The voucher totals are displayed too, so they join the format sample.
                pendingAmounts.Add(headDebit);
                pendingAmounts.Add(headCreditAmount);
                grandDebit += headDebit;
                grandCredit += headCreditAmount;
                // Counts heads after deduplication, so a repeated head id counts once.
                result.EntryCount++;
            }

            // Formatted once all rows are built, not per line: the column must agree with
            // itself, which means one decimal count for every amount.
            result.Format = ReportAmountFormat.ForValues(pendingAmounts, null);

            // With 2 decimals Half returns 0.005, so a difference has to round to at least one
            // printed unit to count as unbalanced.
            decimal halfStep = Half(result.Format.Decimals);   // balanced: less than half a printed unit off
            int searchFrom = 0;                                // heads appear in insertion order

            foreach (Tuple<StatementRow, DataRow, decimal, decimal> entry in headRows)
            {
                StatementRow headRow = entry.Item1;
                DataRow head = entry.Item2;
                // For example, 100.004 minus 100 gives 0.004, which is below 0.005 and so counts
                // as balanced at 2 decimals.
                decimal difference = entry.Item3 - entry.Item4;
                string date = head[UiStrings.CNo()] is DateTime
                    ? ((DateTime) head[UiStrings.CNo()]).ToString(UiStrings.gv(), Inv) : string.Empty;
                // The caption shows the first sum, formatted. An empty formatted amount is
                // replaced by the marker string so the caption never ends blank.
                string amount = result.Format.Format(entry.Item3);
                headRow.Caption = UiStrings.DfB()
                    + StringOf(head, UiStrings.WY()) + UiStrings.Dfb() + date + UiStrings.LA()
                    + StringOf(head, UiStrings.DFv()) + UiStrings.DfC() + StringOf(head, UiStrings.cvm())
                    + UiStrings.dUi() + (amount.Length == 0 ? UiStrings.EmptyMarker() : amount);

                // Totals appear in the same order as headRows, so the search starts just after the
                // previous total. Every head added a total row, so First always finds one.
                var totalRow = result.Rows.Skip(searchFrom).First(
                    other => other.Kind == StatementRowKind.Total && ReferenceEquals(other.Tag, headRow.Tag));
                bool balanced = Math.Abs(difference) < halfStep;
                if (!balanced)
                {
                    result.UnbalancedCount++;
                }
                // A balanced total gets a fixed caption; an unbalanced one shows the formatted
                // difference.
                totalRow.Caption = balanced
                    ? UiStrings.DfA()
                    : UiStrings.iYp() + result.Format.Format(difference);
                searchFrom = result.Rows.IndexOf(totalRow) + 1;
            }
            // The grand row is kept in Total, not in Rows, and its caption carries the voucher
            // count.
            result.Total = new StatementRow(StatementRowKind.Grand,
                UiStrings.iYQ()
                    + result.EntryCount.ToString(Inv) + UiStrings.iYq(), 0)
            {
                Key = UiStrings.iYj()
            };
            // Grand sums are the sums of the voucher totals, so the grand difference is the sum of
            // all voucher differences.
            result.Total.Set(UiStrings.bfE(), grandDebit)
                .Set(UiStrings.aAY(), grandCredit)
                .Set(UiStrings.DAY(), grandDebit - grandCredit);

            // A warning, not a clean bill: an unbalanced voucher is a data problem to be found,
            // reported, and corrected at the entry. One summary entry, not one per voucher.
            var notes = new List<ReportValidationMessage>();
            if (result.UnbalancedCount > 0)
            {
                notes.Add(new ReportValidationMessage(ReportValidationStatus.Warning,
                    UiStrings.iYR(),
                    result.UnbalancedCount.ToString(Inv) + UiStrings.iYr()));
            }
            // The status is Warning exactly when at least one voucher is unbalanced, and Clean
            // otherwise.
            result.Validation = new ReportValidationState(
                notes.Count > 0 ? ReportValidationStatus.Warning : ReportValidationStatus.Clean,
                notes, null);
            return result;
        }

        protected override bool HasData(JournalBookData result)
        {
            // Only Rows is counted, and rows exist only when at least one head was returned.
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, JournalBookData result)
        {
            // The drill capability is per report, so it is decided here, once per result:
            // a row target survives only when the report may open journal entries.
            if (!CanDrill(new JournalEntryDrill(1, string.Empty)))
            {
                foreach (StatementRow row in result.Rows)
                {
                    row.Drill = null;
                }
            }

            _grid.AmountFormat = result.Format;
            // The drill column is shown only while at least one row keeps a target.
            _grid.ShowDrillColumn = result.Rows.Any(row => row.Drill != null);

            _grid.SetColumns(ColumnDefinitions());
            // The grand total is passed only when there are rows to total.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 ? new[] { result.Total } : null);

            // Built from the same query that produced the rows, so the chips can never
            // disagree about which period, which cost center, or which toggle was used.
            var chips = query.BuildChips(null, false).ToList();
            // The toggle adds its own informational chip on top of the standard ones.
            if (query.Toggle(UiStrings.iYn(), false))
            {
                chips.Add(new ReportChip(
                    UiStrings.fNE(), string.Empty, UiStrings.dUL(),
                    ReportChipTone.Info, null));
            }
            SetChips(chips);
            // An empty result shows empty validation rather than a stale Clean state.
            Shell.SetValidation(result.Rows.Count > 0
                ? result.Validation : ReportValidationState.Empty);
        }

        /// <summary>
        /// Six columns, whose keys match the keys LoadData passes to Set on the rows; the last two
        /// numbers in the amount columns are widths.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> ColumnDefinitions()
        {
            yield return ReportColumnDefinition.Date(UiStrings.aXA(), UiStrings.wf(), 100);
            yield return ReportColumnDefinition.Code(UiStrings.eGe(), UiStrings.DAs(), 104);
            yield return ReportColumnDefinition.Text(UiStrings.HA(), UiStrings.wd(), 0.9);
            yield return ReportColumnDefinition.Amount(UiStrings.bfE(), UiStrings.bfd(), null, 124);
            yield return ReportColumnDefinition.Amount(UiStrings.aAY(), UiStrings.bfe(), null, 124);
            yield return ReportColumnDefinition.Amount(UiStrings.DAY(), UiStrings.DaL(), null, 112);
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder(BuildPrintDocument, null);
        }

        /// <summary>
        /// Throws when the payload is not JournalBookData, or when the DataSet or the query is
        /// missing. The builder gets the raw DataSet, the template, the caption built from the
        /// query and the company name.
        /// </summary>
        private static XtraReport BuildPrintDocument(ReportOutputRequest request, ReportPrintSettings settings)
        {
            var data = request.Payload as JournalBookData;
            if (data == null || data.Data == null || request.Query == null)
            {
                throw new InvalidOperationException(MessageTexts.aMO());
            }
            return JournalBookStatementReportBuilder.Build(data.Data,
                new JournalBookPrintRequest(ReportTemplates.ToStatement(settings.Template),
                    BuildStatementCaption(request.Query), StatementPrintRequest.CurrentCompanyName));
        }

        /// <summary>
        /// The base may return null, and only a non-null request is changed.
        /// </summary>
        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // Every output path uses the official template on a landscape sheet.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = MelroliaPrintTemplate.Official;
                request.PreferLandscape = true;
            }
            return request;
        }

        /// <summary>
        /// The period is always included. User and type appear only when their names are non-empty,
        /// which AddApplicationChoices ensures for the "all" item. The cost center appears when its
        /// id is positive, and the toggle adds its marker.
        /// </summary>
        private static string BuildStatementCaption(ReportQuery query)
        {
            var parts = new List<string>
            {
                UiStrings.Cri() + query.DateFrom.ToString(UiStrings.gv(), Inv)
                    + UiStrings.aYe() + query.DateTo.ToString(UiStrings.gv(), Inv)
            };
            string user = query.Choice(UiStrings.iYS(), string.Empty);
            string type = query.Choice(UiStrings.iYs(), string.Empty);
            if (!string.IsNullOrWhiteSpace(user))
            {
                parts.Add(UiStrings.bJF() + user);
            }
            if (!string.IsNullOrWhiteSpace(type))
            {
                parts.Add(UiStrings.fE() + type);
            }
            if (query.CostCenterId > 0)
            {
                parts.Add(UiStrings.beD() + query.CostCenterName);
            }
            if (query.Toggle(UiStrings.iYn(), false))
            {
                parts.Add(UiStrings.dUL());
            }
            return string.Join(UiStrings.LB(), parts);
        }

        /// <summary>
        /// Gives 0.5 for 0 decimals and 0.0005 for 3: one printed unit divided by two. A negative
        /// count gives 0.5.
        /// </summary>
        private static decimal Half(int decimals)
        {
            decimal unit = 1m;
            for (int i = 0; i < decimals; i++)
            {
                unit /= 10m;
            }
            return unit / 2m;                                // half of one printed unit
        }

        /// <summary>
        /// Defensive row reads: a missing or null column is a zero or an empty string,
        /// never an exception mid-render.
        /// </summary>
        private static string StringOf(DataRow row, string column)
        {
            // A column missing from the table and a DBNull value both give an empty string.
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return string.Empty;
            }
            return Convert.ToString(row[column], Inv) ?? string.Empty;
        }

        /// <summary>
        /// Conversion failures give 0, so a non-numeric id lands in the same group as a missing
        /// one.
        /// </summary>
        private static int IntOf(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt32(row[column], Inv);
            }
            catch (FormatException) { return 0; }
            catch (InvalidCastException) { return 0; }
            catch (OverflowException) { return 0; }
        }

        /// <summary>
        /// A missing column gives 0, as does any value ToDecimal returns null for.
        /// </summary>
        private static decimal Amount(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column))
            {
                return 0m;
            }
            return ReportAmountFormat.ToDecimal(row[column]) ?? 0m;
        }

        /// <summary>
        /// The steps run in order: check the void permission, refuse if a reversal already exists,
        /// ask for a reason, confirm, post, then reload. Every early exit shows a message first.
        /// </summary>
        private void ReverseJournalEntry(int regHeadId, string regHeadCode)
        {
            try
            {
                PermissionRecord permission = PermissionService.For(UiStrings.aHe());
                if (permission == null || !permission.CanVoid)
                {
                    ReportMessages.Warning(Owner, UiStrings.dUq(), UiStrings.GW());
                    return;
                }
                var service = new ReversalEntryService();
                // An existing reversal code stops the process, so a voucher is not reversed twice
                // from here.
                string existingCode = service.FindExistingReversalCode(regHeadId);
                if (!string.IsNullOrWhiteSpace(existingCode))
                {
                    ReportMessages.Info(Owner, UiStrings.dUR() + existingCode + UiStrings.eP()
                        + Environment.NewLine + UiStrings.dUr(), UiStrings.dUS());
                    return;
                }
                string reason = DevExpress.XtraEditors.XtraInputBox.Show(UiStrings.dUs(),
                    UiStrings.bIu() + regHeadCode, string.Empty);
                // A blank reason stops the process before the confirmation step.
                if (string.IsNullOrWhiteSpace(reason))
                {
                    ReportMessages.Warning(Owner, UiStrings.dUT(), UiStrings.dUS());
                    return;
                }
                if (!ReportMessages.Confirm(Owner, UiStrings.dUt() + regHeadCode + UiStrings.dUU()
                        + Environment.NewLine + UiStrings.dUu() + Environment.NewLine
                        + Environment.NewLine + UiStrings.dUV(), UiStrings.dUv()))
                {
                    return;
                }
                // Posts with the fiscal-year default document date, the current user id and the
                // trimmed reason.
                ReversalEntryService.ReversalResult reversal = service.PostReversal(regHeadId,
                    MelroliaFiscalYearContext.GetDefaultDocumentDate(), ReportLookupService.SafeCurrentUserId(),
                    reason.Trim(), false, false);
                if (reversal != null && reversal.Success)
                {
                    ReportMessages.Info(Owner, UiStrings.dUW() + Environment.NewLine + UiStrings.dUw()
                        + reversal.ReversalRegHeadCode, UiStrings.dUS());
                    // Reloads with the same query, so the grid reflects the new posting under
                    // unchanged filters.
                    if (LoadedQuery != null)
                    {
                        ReloadQuery(LoadedQuery);
                    }
                }
                else
                {
                    ReportMessages.Warning(Owner,
                        reversal == null || string.IsNullOrWhiteSpace(reversal.Message)
                            ? UiStrings.dUX() : reversal.Message,
                        UiStrings.dUS());
                }
            }
            catch (Exception error)
            {
                // Any exception along the way is logged as an accounting error and also shown to
                // the user in friendly form.
                MelroliaErrorHandling.TryLogException(error, MelroliaErrorCategory.Accounting,
                    UiStrings.dUx(), UiStrings.aHL(), null, UiStrings.dUX(), null, null, null,
                    MelroliaErrorSeverity.Error);
                ReportMessages.Error(Owner,
                    MelroliaErrorHandling.ToUserFriendlyMessage(error, UiStrings.iYU(), MelroliaErrorCategory.Accounting),
                    UiStrings.dUS());
            }
        }

        /// <summary>
        /// Called from the synchronous reversal path. The catch keeps load failures from escaping
        /// an async void method.
        /// </summary>
        private async void ReloadQuery(ReportQuery query)
        {
            try
            {
                await LoadQueryAsync(query);
            }
            catch (Exception error)
            {
                MelroliaUiGuard.Report(error, MessageTexts.aMq(), UiStrings.aHL(), null,
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// The combo shows Display through ToString, Name holds the bare label used in queries and
        /// captions, and Id 0 stands for "all".
        /// </summary>
        private sealed class FilterOption
        {
            public int Id;
            public string Name;
            public string Display;
            public override string ToString() { return Display; }
        }
    }
}
