/*
 * Builds the inventory ledger report for one account. The host supplies a permission key and title
 * and creates the surface. The surface sets up fiscal-year, date-range, account and cost-centre
 * filters, and loads the account list on a background task once the filters are ready. When the
 * report runs, the chosen account is written into the query, a KashfHisab ledger table is read and
 * each DataRow becomes a body or summary StatementRow. ApplyResult then fills the grid, chips and
 * title. The cost permission, read once in the constructor, decides whether value cells, value
 * columns and a warning chip appear.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;
using RalveDor.Core;
using RalveDor.Models;
using RalveDor.ViewModels;
using ProjectReports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>Inventory ledger — per-account movement card with account, period and
    /// cost-centre filters and exports.</summary>
    public sealed class FrmInventoryLedgerWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey => ScreenNames.FrmInventoryLedger;
        protected override string TitleText => UiLabels.FrmInventoryLedger_Title;

        /// <summary>
        /// Each call returns a new surface bound to this host and the permissions passed in.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
            => new InventoryLedgerSurface(this, permissions);
    }
}

namespace ProjectReports
{
    /// <summary>
    /// Carries LoadData's output to ApplyResult. Rows fill the grid body and Summary fills its
    /// footer. Format keeps its FromDecimals default whenever LoadData returns early on a null or
    /// empty table.
    /// </summary>
    internal sealed class LedgerResult
    {
        /// <summary>
        /// Counts only Ledger rows, never opening or total rows, and feeds the movements chip.
        /// </summary>
        public int MovementCount;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public readonly List<StatementRow> Summary = new List<StatementRow>();
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }

    internal sealed class InventoryLedgerSurface : ReportSurfaceBase<LedgerResult>
    {
        /// <summary>
        /// Keys into query.Choices. BuildQuery writes them, and LoadData and ApplyResult read them
        /// back. LoadAccountsAsync also reads KeyAccount from the saved filter state to restore the
        /// selection.
        /// </summary>
        private const string KeyAccount = "invacc";
        private const string KeyAccountName = "invacc.name";
        private const int ClosingRegHeadType = DaqiqRegHeadKinds.Closing;
        // The ledger's row markers for the opening and grand-total rows; hidden strings, each names itself.
        private const string OpeningPrefix = nameof(OpeningPrefix);
        private const string TotalPrefix = nameof(TotalPrefix);

        private static readonly int[] InventoryCatCodes = new int[] { 12 };
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Read once in the constructor and fixed for the surface's life. LoadData, Columns and
        /// ApplyResult all branch on it.
        /// </summary>
        private readonly bool _canViewCost;
        private StatementGrid _grid;
        private ReportLookupPicker _account;
        private ReportFilterField _accountField;

        public InventoryLedgerSurface(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, ScreenNames.FrmInventoryLedger, UiLabels.FrmInventoryLedger_Title)
        {
            // The second permission output is discarded; only the cost flag is kept.
            MelroliaReportCostGuard.ReadScreenPermission(ScreenNames.FrmInventoryLedger, ScreenNames.FrmInventoryLedger, out _canViewCost, out _);
        }

        protected override string OutputTitle => UiLabels.FrmInventoryLedger_Output_Title;
        protected override string NoDataTitle => UiLabels.FrmInventoryLedger_Empty_Title;
        protected override string NoDataHint => UiLabels.FrmInventoryLedger_Empty_Hint;
        protected override string LoadFailedMessage => UiLabels.FrmInventoryLedger_Error_Load;

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear(UiLabels.DateFilter_FiscalYear_Label)
                .UseDateRange(ReportDateMode.Range);

            _account = new ReportLookupPicker(UiLabels.FrmInventoryLedger_Account_Placeholder, UiLabels.FrmInventoryLedger_Account_Label);
            // The picker's retry request reloads the account list through RetryAccounts.
            _account.RetryRequested += () => RetryAccounts();
            // The returned field is kept so RefreshAccountHint can show load-failure or empty
            // hints under the picker.
            _accountField = bar.AddCustomField(UiLabels.FrmInventoryLedger_Account_Label, _account, 2, 220);

            bar.UseCostCenter(UiLabels.AccReportFilter_CostCenter_Label);
            bar.CostCenter.AllowIncludeChildren = false;

            // BuildQuery runs whenever the bar builds a query, which puts the picker's current
            // selection into every run.
            bar.QueryBuilding += BuildQuery;
        }

        private void BuildQuery(ReportQueryBuilder query)
        {
            // With no selection (an id of 0 or less), the stored name is empty, so ApplyResult
            // shows the placeholder instead of a stale name.
            int accountId = _account.SelectedId;
            query.Choices[KeyAccount] = accountId.ToString(Inv);
            query.Choices[KeyAccountName] = accountId > 0 ? _account.SelectedName : string.Empty;
            query.ChoiceCaptions[KeyAccount] = string.Empty;
        }

        /// <summary>
        /// Uses LifetimeToken, so closing the screen cancels a pending account load.
        /// </summary>
        protected override async Task OnFiltersReadyAsync()
            => await LoadAccountsAsync(LifetimeToken).ConfigureAwait(true);

        protected override UIElement BuildContent()
        {
            // ApplyResult writes to _grid, so BuildContent must run before any result is applied.
            // Sorting stays off so rows keep the order LoadData adds them.
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = Localization2.UiStrings.NoHeader(),
                CodeWidth = 54,
                CaptionHeader = UiLabels.StatementGrid_Column_Title,
                CaptionMinWidth = 280,
                CaptionMaxLines = 3
            };
            PrimaryGrid = _grid;
            return _grid;
        }

        /// <summary>
        /// Blocks a run only when the account lookup failed. Having no account selected passes,
        /// because LoadData then sends id 0.
        /// </summary>
        protected override string ValidateQuery(ReportQuery query)
            => _account is { IsFailed: true } ? UiLabels.ReportLookup_Error_NotLoaded : null;

        protected override LedgerResult LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var data = new LedgerResult();
            // A missing, non-numeric or non-positive choice becomes 0. For example, "abc" gives 0,
            // "-3" gives 0 and "17" gives 17.
            if (!int.TryParse(query.Choice(KeyAccount, "0"), NumberStyles.Integer, Inv, out int accountId)
                || accountId < 1) accountId = 0;

            var report = new KashfHisab
            {
                ExcludeClosedEntries = false,
                ExcludeClosingJournals = true,
                ClosingRegHeadType = ClosingRegHeadType,
                CurrentCostCenterID = query.CostCenterId,
                CurrentFiscalYearID = query.FiscalYearId
            };

            // GetInventoryLedger takes no token, so cancellation is checked just before and just
            // after it.
            cancellationToken.ThrowIfCancellationRequested();
            DataTable table = report.GetInventoryLedger(query.DateFrom, query.DateTo, accountId, true, InventoryCatCodes);
            cancellationToken.ThrowIfCancellationRequested();
            // A null or empty table yields a LedgerResult with no rows, which HasData reports as
            // no data.
            if (table == null || table.Rows.Count == 0) return data;

            // Gathers every cost amount shown, so the amount format can be sized from the real
            // values at the end.
            var values = new List<decimal>();
            int movementSeq = 0;
            foreach (DataRow row in table.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A missing or DBNull "recsign" gives an empty prefix, which matches no marker, so
                // the row is treated as a movement.
                string prefix = Cell(row, "recsign");
                string documentType = ReportFormatHelper.NormalizeRegType(Cell(row, "tran_name"));
                string note = Cell(row, "reg_notes");
                decimal? inValue = Nullable(row, "in_val");
                decimal? outValue = Nullable(row, "out_val");
                decimal? balance = Nullable(row, KashfHisab.COL_CURRENT_BALANCE);

                // The markers are compared ignoring case, so "TOTALPREFIX" still counts as the
                // grand total. The checks are tested in order opening, totals, grand total, and
                // the first match picks the kind.
                bool opening = string.Equals(prefix, OpeningPrefix, StringComparison.OrdinalIgnoreCase);
                bool totals = string.Equals(prefix, Localization2.UiStrings.TotalField(), StringComparison.OrdinalIgnoreCase);
                bool grandTotal = string.Equals(prefix, TotalPrefix, StringComparison.OrdinalIgnoreCase);

                var kind = opening ? StatementRowKind.TotalsBalance
                         : totals ? StatementRowKind.Totals
                         : grandTotal ? StatementRowKind.GrandTotal
                         : StatementRowKind.Ledger;

                // Marker rows join the type and the note with the separator. Movement rows show
                // the note in place of the type. A blank note leaves just the type. For example,
                // type "A" with note "B" gives "A"+separator+"B" on a marker row and "B" on a
                // movement.
                string caption = (opening || totals || grandTotal)
                    ? (string.IsNullOrWhiteSpace(note) ? documentType : documentType + Localization2.UiStrings.ArabicWordsSeparator() + note)
                    : (string.IsNullOrWhiteSpace(note) ? documentType : note);

                // Tag keeps the source DataRow on the grid line.
                var line = new StatementRow(kind, caption) { Tag = row };

                if (kind == StatementRowKind.Ledger)
                {
                    // Movements are numbered from 1, skipping marker rows. The third movement gets
                    // Key "w-3" and Code "3".
                    movementSeq++;
                    data.MovementCount++;
                    line.Key = "w-" + movementSeq.ToString(Inv);
                    line.Code = movementSeq.ToString(Inv);

                    // The date cell is null when the value isn't a DateTime, for example DBNull.
                    // The document column shows the normalized type.
                    line.Set(UiLabels.AccReportFilter_Date_Label, row[KashfHisab.COL_REG_DATE] is DateTime date ? (object)date : null)
                        .Set(UiLabels.StatementGrid_Column_DocType, Cell(row, KashfHisab.COL_TRAN_CODE))
                        .Set(UiLabels.StatementGrid_Column_Quantity, Nullable(row, "reg_qty"))
                        .Set(UiLabels.AccReportFilter_AccountName_Label, documentType);
                }
                else
                {
                    // A marker row's key comes from its prefix. Only the opening row shows its
                    // type in the document column.
                    line.Key = "s-" + prefix;
                    line.Set(UiLabels.AccReportFilter_AccountName_Label, opening ? documentType : string.Empty);
                }
                // Without cost permission, no value cells are set and nothing is collected, so
                // values stays empty. Balance is left off Totals rows but set on opening and
                // grand-total rows.
                if (_canViewCost)
                {
                    line.Set(UiLabels.StatementGrid_Column_Input, inValue)
                        .Set(UiLabels.StatementGrid_Column_Output, outValue);
                    if (!totals) line.Set(UiLabels.StatementGrid_Column_Balance, balance);
                    CollectAmounts(values, inValue, outValue, balance);
                }

                // Totals and grand-total rows go to the footer. The opening row stays in the body,
                // so a table holding only an opening row still counts as data.
                if (totals || grandTotal) data.Summary.Add(line);
                else data.Rows.Add(line);
            }

            data.Format = ReportAmountFormat.ForValues(values);
            return data;
        }

        /// <summary>
        /// Only body rows count, so a result with footer rows alone, or a null result, shows the
        /// no-data state.
        /// </summary>
        protected override bool HasData(LedgerResult result) => result is { Rows.Count: > 0 };

        protected override void ApplyResult(ReportQuery query, LedgerResult result)
        {
            // The format is set before the rows are pushed so the amounts render with it. An empty
            // footer is passed as null.
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(Columns());
            _grid.SetRows(result.Rows, result.Summary.Count > 0 ? result.Summary : null);

            // This parse keeps negative ids, but every later check needs an id above 0, so they
            // fall back just as 0 does.
            int accountId = int.TryParse(query.Choice(KeyAccount, "0"), NumberStyles.Integer, Inv, out int parsed) ? parsed : 0;
            string accountName = query.Choice(KeyAccountName, string.Empty);

            var chips = new List<ReportChip>();
            if (query.FiscalYear != null)
                chips.Add(new ReportChip(UiLabels.AccReportFilter_FiscalPeriod_Label, UiLabels.DateFilter_FiscalYear_Label,
                    query.FiscalYear.Name + Localization2.UiStrings.ArabicWordsSeparator() + query.FiscalYear.StatusText));
            chips.Add(new ReportChip(UiLabels.FilterBar_Chip_Period, UiLabels.DateFilter_DateRange_Label,
                UiLabels.BalanceStatement_Chip_Range + MelroliaFormats.FormatDate(query.DateFrom) + UiLabels.BalanceSheet_Range_To + MelroliaFormats.FormatDate(query.DateTo)));
            // The text needs both a positive id and a non-empty name, but the tone needs only the
            // id. So an id with no name shows the placeholder in the Active tone.
            chips.Add(new ReportChip(UiLabels.FilterBar_Chip_FundAccount, UiLabels.AccReportFilter_Account_Label,
                accountId > 0 && accountName.Length > 0 ? accountName : UiLabels.FrmInventoryLedger_Account_Placeholder,
                accountId > 0 ? ReportChipTone.Active : ReportChipTone.Neutral));
            chips.Add(new ReportChip(UiLabels.FilterBar_Chip_CostCenter, UiLabels.AccReportFilter_CostCenter_Label,
                query.CostCenterId > 0 ? query.CostCenterName : UiLabels.BalanceSheet_Scope_All, query.CostCenterId > 0 ? ReportChipTone.Active : ReportChipTone.Neutral));
            // For example, 1234 movements show as "1,234" under the invariant culture.
            chips.Add(new ReportChip(UiLabels.FilterBar_Chip_Movements, UiLabels.FrmInventoryLedger_Movements_Label,
                result.MovementCount.ToString("N0", Inv)));
            chips.Add(new ReportChip(UiLabels.FilterBar_Chip_Sort, string.Empty, UiLabels.FrmInventoryLedger_Chip_Sort));
            // Adds a warning chip telling the user that cost values are hidden.
            if (!_canViewCost)
                chips.Add(new ReportChip(UiLabels.FilterBar_Chip_Cost, string.Empty, UiLabels.FrmInventoryLedger_Chip_CostHidden, ReportChipTone.Warning));
            SetChips(chips);

            Shell.SetValidation(ReportValidationState.Empty);
            SetDynamicTitle(UiLabels.FrmInventoryLedger_Title_Prefix + (accountId > 0 && accountName.Length > 0 ? accountName : UiLabels.FrmInventoryLedger_Account_Placeholder));
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // The base may return null. Only a real request is switched to the analytical template
            // and landscape layout.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                // A ledger with input, output and balance columns is analytical.
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        /// <summary>
        /// The first argument of each column is the same label value LoadData passes to line.Set,
        /// which ties cells to columns. The sequence is lazy and is rebuilt on each ApplyResult.
        /// </summary>
        private IEnumerable<ReportColumnDefinition> Columns()
        {
            yield return ReportColumnDefinition.Date(UiLabels.AccReportFilter_Date_Label, UiLabels.StatementGrid_Column_Date, 106);
            yield return new ReportColumnDefinition(UiLabels.StatementGrid_Column_DocType, UiLabels.StatementGrid_Column_DocNo, ReportColumnKind.Code)
            {
                Width = 100,
                MinWidth = 78,
                PrintWeight = 0.9f
            };
            yield return ReportColumnDefinition.Integer(UiLabels.StatementGrid_Column_Quantity, UiLabels.FrmInventoryLedger_Column_Quantity, 88);
            yield return new ReportColumnDefinition(UiLabels.AccReportFilter_AccountName_Label, UiLabels.FrmInventoryLedger_Column_Document, ReportColumnKind.Text)
            {
                Width = 136,
                MinWidth = 100,
                PrintWeight = 1.1f
            };
            // Without cost permission the grid ends with four columns; with it, the three amount
            // columns follow for seven in all.
            if (!_canViewCost) yield break;

            yield return ReportColumnDefinition.Amount(UiLabels.StatementGrid_Column_Input, UiLabels.FrmInventoryLedger_Column_InputValue, null, 124);
            yield return ReportColumnDefinition.Amount(UiLabels.StatementGrid_Column_Output, UiLabels.FrmInventoryLedger_Column_OutputValue, null, 124);
            yield return ReportColumnDefinition.Amount(UiLabels.StatementGrid_Column_Balance, UiLabels.FrmInventoryLedger_Column_Balance, null, 140);
        }

        /// <summary>
        /// Runs the lookup on a pool thread, then resumes on the captured context so the picker can
        /// be updated. IsClosed is checked after the await so a closed screen is not touched. A
        /// missing or unparsable saved id becomes 0.
        /// </summary>
        private async Task LoadAccountsAsync(CancellationToken cancellationToken)
        {
            try
            {
                ReportLookupResult result = await Task.Run(() => LoadAccounts(cancellationToken), cancellationToken).ConfigureAwait(true);
                if (IsClosed) return;

                int savedAccount = 0;
                ReportFilterState state = Filters.SavedState;
                if (state?.Choices.TryGetValue(KeyAccount, out string raw) == true)
                    int.TryParse(raw, NumberStyles.Integer, Inv, out savedAccount);
                _account.SetResult(result, savedAccount);
                RefreshAccountHint();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Other failures are logged as warnings and put the picker in its failed state,
                // which ValidateQuery then uses to block runs.
                if (IsClosed) return;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting,
                    LegacyIdentifiers.ErrorScreen_WpfNativeLookup, ScreenNames.FrmInventoryLedger,
                    null, LegacyIdentifiers.ErrorReportClass_LoadAccountLookup, null, null, null, MelroliaErrorSeverity.Warning);
                _account.SetResult(ReportLookupResult.Failed(UiLabels.ReportLookup_Error_Load, ReportLoadErrors.ArabicReason(ex)), 0);
                RefreshAccountHint();
            }
        }

        /// <summary>
        /// Runs off the UI thread and touches only a new Account and its table.
        /// </summary>
        private static ReportLookupResult LoadAccounts(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var account = new Account();
            account.Data_Get_LkpAcc_Inventory(false);
            cancellationToken.ThrowIfCancellationRequested();

            DataTable table = account.Dt_Get_LkpAcc;
            var items = new List<ReportLookupItem>();
            // A null table gives a successful, empty list rather than a failure.
            if (table == null) return ReportLookupResult.Loaded(items);

            foreach (DataRow row in table.Rows)
            {
                // A row is skipped when the id column is absent, DBNull or not above 0.
                if (!table.Columns.Contains(AccountFields.ClosingIKey) || row[AccountFields.ClosingIKey] == DBNull.Value) continue;
                int id = Convert.ToInt32(row[AccountFields.ClosingIKey], Inv);
                if (id <= 0) continue;

                string name = Cell(row, AccountFields.Name);
                // A blank name falls back to a label followed by the id.
                items.Add(new ReportLookupItem(id, name.Length > 0 ? name : LegacyIdentifiers.ReportLabel_RecordId + id.ToString(Inv), Cell(row, AccountFields.Aid)));
            }
            
            // Sorts by name in the current culture, with ties ordered by id. Two entries both
            // named "Stock" with ids 9 and 4 list 4 first.
            items.Sort((x, y) =>
            {
                int byName = System.String.Compare(x.Name, y.Name, StringComparison.CurrentCulture);
                return byName != 0 ? byName : x.Id.CompareTo(y.Id);
            });
            return ReportLookupResult.Loaded(items);
        }

        /// <summary>
        /// Runs as a fire-and-forget event handler, so everything is wrapped to report errors
        /// rather than let them escape. The picker shows its retrying state before the reload
        /// starts.
        /// </summary>
        private async void RetryAccounts()
        {
            try
            {
                if (IsClosed) return;
                _account.SetRetrying();
                await LoadAccountsAsync(LifetimeToken).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                RalveDor.Classes.DaqiqUiGuard.Report(ex, LegacyIdentifiers.ErrorUiGuard_UiAction, ScreenNames.FrmInventoryLedger, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private void RefreshAccountHint()
        {
            // Returns early if the filters have not been configured yet.
            if (_accountField == null) return;

            if (_account.IsFailed)
            {
                // On failure the hint shows the error text followed by two guidance lines.
                _accountField.SetHint(UiLabels.FilterBar_Chip_Stale, ReportChipTone.Danger,
                    _account.Error + System.Environment.NewLine + UiLabels.FrmInventoryLedger_Account_NotLoadedHint + System.Environment.NewLine + UiLabels.FrmInventoryLedger_Account_Recover);
            }
            else if (_account.IsEmpty)
            {
                _accountField.SetHint(UiLabels.FrmInventoryLedger_Account_EmptyHint, ReportChipTone.Warning, UiLabels.FrmInventoryLedger_Account_EmptyDetail);
            }
            else _accountField.SetHint(null, ReportChipTone.Neutral, null);
        }

        /// <summary>
        /// Skips null amounts, so blank input, output or balance cells don't shape the format.
        /// </summary>
        private static void CollectAmounts(List<decimal> target, params decimal?[] values)
        {
            foreach (decimal? value in values)
                if (value.HasValue) target.Add(value.Value);
        }

        private static string Cell(DataRow row, string column)
        {
            // Returns an empty string for a missing column or a DBNull, so callers never see null.
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return string.Empty;
            return Convert.ToString(row[column], Inv) ?? string.Empty;
        }

        private static decimal? Nullable(DataRow row, string column)
        {
            // Returns null only for a missing column; other values are converted by
            // ReportAmountFormat.ToDecimal.
            if (!row.Table.Columns.Contains(column)) return null;
            return ReportAmountFormat.ToDecimal(row[column]);
        }
    }
}
