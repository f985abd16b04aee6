/*
 * Shows one account's statement for a chosen period and cost center in a native WPF report
 * surface, with an option to start after the account's latest approved reconciliation.
 * ConfigureFilters builds the filter bar and a WhatsApp send area. OnFiltersReadyAsync loads the
 * account lookups once, fills the picker, then either applies the host's initial context (and may
 * auto-load) or restores the saved account. Through the base class, each load passes through
 * ValidateQuery, LoadData, HasData and ApplyResult, which fill the grid, the four total pills and
 * the header chips. Printing, Excel export and WhatsApp sharing all rebuild their output from the
 * loaded AccountStatementState, so _lookups and the last loaded result are the state these paths
 * share.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DevExpress.XtraReports.UI;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Sharing;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using ClosedXML.Excel;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace ItemEditor
{
    /// <summary>
    /// Native WPF account statement: one account over a period; optionally
    /// starting after its latest approved reconciliation.
    /// </summary>
    internal sealed class AccountStatementReport : ReportSurfaceBase<AccountStatementState>
    {
        internal const string ReportCode = "RptKashefHesab";
        private const string KeyAfterReconciliation = "afterRecon";

        /// <summary>
        /// Supplies both the account lookups and the statement itself; one instance serves the
        /// whole life of this surface.
        /// </summary>
        private readonly AccountStatementApplicationService _service = new AccountStatementApplicationService();
        /// <summary>
        /// Builds the DevExpress reports used both by the print builder and by the PDF that Share
        /// sends.
        /// </summary>
        private readonly StandardGridPrintExportService _printing = new StandardGridPrintExportService();
        private readonly WhatsAppShareService _whatsApp = new WhatsAppShareService();

        /// <summary>
        /// Stays null until OnFiltersReadyAsync finishes, so Account() returns null before then;
        /// its Accounts list can later be replaced by NormalizeLegacyInactiveAccount or by a
        /// quick-add reload.
        /// </summary>
        private AccountStatementLookupsDto _lookups;
        /// <summary>
        /// Set only when the lookups load fails; ValidateQuery returns it first, so every later
        /// load is refused with that message.
        /// </summary>
        private string _lookupsError;
        /// <summary>
        /// Created in ConfigureFilters, which therefore has to run before OnFiltersReadyAsync, the
        /// quick-add handler or AddAccountToQuery touch it.
        /// </summary>
        private MelroliaAccountLookup _account;

        private DataGrid _grid;
        /// <summary>
        /// The three money columns are kept so ApplyMoneyColumns can give them a new display format
        /// after each load.
        /// </summary>
        private DataGridTextColumn _colDebit;
        private DataGridTextColumn _colCredit;
        private DataGridTextColumn _colRun;
        /// <summary>
        /// These four pill values are created in BuildContent and rewritten by ApplyMoneyColumns in
        /// the order opening, debit, credit, closing.
        /// </summary>
        private TextBlock _opening;
        private TextBlock _debit;
        private TextBlock _credit;
        private TextBlock _closing;
        /// <summary>
        /// Shows the outcome message of the last share; ApplyResult hides it again whenever a new
        /// result arrives.
        /// </summary>
        private TextBlock _status;
        /// <summary>
        /// Stays disabled until ApplyResult sees print permission and at least one row.
        /// </summary>
        private Button _whatsAppButton;

        /// <summary>Optional: prefill the account + period from a hosting form.</summary>
        public int InitialAccountId { get; set; }
        /// <summary>
        /// Used only by NormalizeLegacyInactiveAccount: an initial account missing from the lookups
        /// is added there only when this code is not blank; otherwise ApplyInitialContext cannot
        /// find it and skips auto-load.
        /// </summary>
        public string InitialAccountCode { get; set; }
        public string InitialAccountName { get; set; }
        /// <summary>
        /// A null start or end falls back in ApplyInitialContext to January 1 of the current year
        /// or to today.
        /// </summary>
        public DateTime? InitialDateFrom { get; set; }
        public DateTime? InitialDateTo { get; set; }
        /// <summary>
        /// Ignored, with 0 used instead, when no center in the filter bar has this id.
        /// </summary>
        public int InitialCostCenterId { get; set; }
        public bool InitialIncludeChildCenters { get; set; }

        public AccountStatementReport(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, UiStrings.CheckingAccountsReportCode(), UiStrings.CheckingAccountsReportName())
        {
        }

        protected override string IdleTitle => UiStrings.AccountStatementIdleTitle();
        protected override string NoDataTitle => UiStrings.AccountStatementNoDataTitle();
        protected override string NoDataHint => UiStrings.AccountStatementNoDataHint();
        protected override string LoadFailedMessage => UiStrings.AccountStatementLoadFailed();
        protected override string OutputTitle => UiStrings.AccountStatementOutputTitle();

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            _account = new MelroliaAccountLookup(false);
            _account.SetCompactHeight(31);
            _account.SelectionChanged += OnAccountChanged;
            _account.QuickAddRequested += OpenQuickAddAccount;
            // The account picker goes into the bar as a custom field ahead of the cost center and
            // date range.
            bar.AddCustomField(UiStrings.AccountStatementAccountLabel(), _account, 2, 205);
            bar.UseCostCenter(UiStrings.CostCenterLabel());
            bar.CostCenter.AllowIncludeChildren = true;
            bar.CalendarYearWithoutFiscalYear = true;
            bar.UseDateRange(ReportDateMode.Range);

            // The minimum widths are set by position, so they assume the fields added above occupy
            // children 1 to 3; with fewer than four children the widths are left as they are.
            if (bar.FlowPanel.Children.Count >= 4)
            {
                FilterFlowPanel.SetMinItemWidth(bar.FlowPanel.Children[1], 210);
                FilterFlowPanel.SetMinItemWidth(bar.FlowPanel.Children[2], 210);
                FilterFlowPanel.SetMinItemWidth(bar.FlowPanel.Children[3], 305);
            }

            // Defaults to off; the same key is read again in ApplyInitialContext and LoadData, so
            // all three calls have to use one key.
            bar.AddToggle(UiStrings.AfterReconciliationToggleKey(), UiStrings.AfterReconciliationLabel(), false, UiStrings.AfterReconciliationHint());
            // A two-column grid: an Auto column for the button and a star column where the status
            // text takes the remaining width and trims with an ellipsis.
            var sendArea = new Grid();
            sendArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sendArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _whatsAppButton = FormKit.SuccessButton(UiStrings.SendWhatsAppLabel());
            _whatsAppButton.MinWidth = 96;
            _whatsAppButton.Height = 31;
            _whatsAppButton.FontSize = 11.5;
            _whatsAppButton.Padding = new Thickness(12, 0, 12, 0);
            // Enabled only by ApplyResult; ShowOnDisabled lets the hint tooltip appear while the
            // button is still disabled.
            _whatsAppButton.IsEnabled = false;
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(_whatsAppButton, true);
            _whatsAppButton.ToolTip = UiStrings.SendWhatsAppHint();
            _whatsAppButton.Click += OnWhatsAppClick;
            Grid.SetColumn(_whatsAppButton, 0);
            sendArea.Children.Add(_whatsAppButton);
            _status = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                FontSize = 11,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Visibility = Visibility.Collapsed
            };
            Grid.SetColumn(_status, 1);
            sendArea.Children.Add(_status);
            bar.AddCustomField(UiStrings.FieldSeparator(), sendArea, 1.3, 125);
            // Copies the picker selection into every query the bar builds; without it
            // ValidateQuery would not see an AccountId.
            bar.QueryBuilding += AddAccountToQuery;
        }

        /// <summary>
        /// Returning a message blocks the load and returning null lets it proceed; a lookup failure
        /// takes priority over a missing account.
        /// </summary>
        protected override string ValidateQuery(ReportQuery query)
        {
            if (!string.IsNullOrWhiteSpace(_lookupsError)) return _lookupsError;
            if (query.AccountId <= 0) return UiStrings.AccountRequiredMessage();
            return null;
        }

        /// <summary>One lazy lookups load on the first shown filter frame.</summary>
        protected override async Task OnFiltersReadyAsync()
        {
            // Records whether ApplyInitialContext selected an account, so auto-load runs only
            // after the lookup try block has completed.
            bool prefilled = false;
            try
            {
                _lookups = await _service.LoadLookupsAsync(LifetimeToken);
                // The surface may have closed while the lookups loaded; returning here avoids
                // touching controls that are no longer shown.
                if (IsClosed) return;

                // Must run before ApplyInitialContext: it may append the host's account to the
                // lookups so that Account(InitialAccountId) can find it, and it sets the picker's
                // source.
                NormalizeLegacyInactiveAccount();
                prefilled = ApplyInitialContext();
                // The saved account is restored only when the host gave no context, so the host's
                // account, dates and center always take precedence.
                if (!HasInitialContext) RestoreState();
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                if (IsClosed) return;
                // Keeping the message here makes ValidateQuery reject every later load instead of
                // running against missing lookups.
                _lookupsError = MessageTexts.LookupsFailedMessage();
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, MessageTexts.LookupsFailedLogTitle(), UiStrings.CheckingAccountsReportCode(), null, MessageTexts.LookupsFailedLogMessage());
                Shell.ShowEmpty(ReportEmptyKind.Error, MessageTexts.LookupsFailedTitle(), _lookupsError);
                return;
            }
            // Auto-load sits outside the first try so that its failure is reported as a UI error
            // and not recorded as a lookup failure.
            if (prefilled && !IsClosed)
            {
                try
                {
                    await RequestAutoLoadAsync();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    MelroliaUiGuard.Report(ex, MessageTexts.AutoLoadFailedMessage(), UiStrings.CheckingAccountsReportCode(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
                }
                return;
            }
            // With no account selected, focus moves into the picker so the user can type an
            // account right away.
            if (_account.SelectedAccountId <= 0) _account.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First));
        }

        /// <summary>
        /// An async void event handler: every exception is caught inside, because one escaping an
        /// async void method would be raised on the UI synchronization context.
        /// </summary>
        private async void OpenQuickAddAccount(string typedText)
        {
            try
            {
                int createdAccountId;
                using (var quickAdd = new FrmAccountQuickAddNew(null, null, typedText ?? string.Empty))
                {
                    // Cancelling the dialog or getting no new id leaves the lookups and the
                    // selection untouched.
                    if (quickAdd.ShowDialog(Owner) != System.Windows.Forms.DialogResult.OK || quickAdd.CreatedAccountId <= 0) return;
                    createdAccountId = quickAdd.CreatedAccountId;
                }

                // Reloads all lookups so the newly created account appears in the list.
                var updated = await _service.LoadLookupsAsync(LifetimeToken);
                if (IsClosed) return;

                // When lookups already exist only their Accounts list is replaced, so the other
                // lookup data loaded earlier is kept.
                if (_lookups == null) _lookups = updated;
                else _lookups.Accounts = updated.Accounts;
                // Rebuilds the picker's table and selects the new account in a single call.
                _account.RefreshAndSelect(AccountsTable(_lookups.Accounts), createdAccountId);
                // Focus moves to Load only when the new account was really selected.
                if (_account.SelectedAccountId == createdAccountId) Shell.LoadButton.Focus();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, MessageTexts.QuickAddFailedLogTitle(), UiStrings.CheckingAccountsReportCode(), null, MessageTexts.QuickAddFailedMessage());
                ReportMessages.Error(Owner, MessageTexts.QuickAddFailedMessage(), UiStrings.GeneralCaption());
            }
        }

        /// <summary>The entry menu opens from a specific account: select it and run immediately.</summary>
        private bool ApplyInitialContext()
        {
            // Cost center, dates and the toggle are applied even when the account cannot be used;
            // only the return value decides whether auto-load runs.
            if (!HasInitialContext) return false;
            if (Filters.CostCenter != null)
            {
                // Falls back to 0 when the requested center is missing; SetCenters is given the
                // same Centers list, so only the selected id and the child-centers flag change.
                int id = InitialCostCenterId > 0 && Filters.CostCenter.Centers.Any(MatchesInitialCenter)
                    ? InitialCostCenterId
                    : 0;
                Filters.CostCenter.SetCenters(Filters.CostCenter.Centers, id, InitialIncludeChildCenters);
            }
            if (Filters.DateRange != null)
            {
                // With both dates null, a report opened in year Y covers January 1 of Y through
                // today; time parts are dropped by .Date.
                var from = (InitialDateFrom ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
                var to = (InitialDateTo ?? DateTime.Today).Date;
                Filters.DateRange.SetRange(from, to);
                Filters.MarkCustomPeriod();
            }
            // Forced off so that a host-opened statement covers the whole requested period.
            var toggle = Filters.ToggleBox(UiStrings.AfterReconciliationToggleKey());
            if (toggle != null) toggle.IsChecked = false;
            // Returns false, meaning no auto-load, when the account id is not positive or is not
            // in the lookups.
            if (InitialAccountId <= 0 || Account(InitialAccountId) == null) return false;
            _account.SetSelectedById(InitialAccountId);
            return true;
        }

        private bool HasInitialContext
        {
            // InitialIncludeChildCenters on its own does not count as context, because it only
            // matters together with a center id.
            get { return InitialAccountId > 0 || InitialDateFrom.HasValue || InitialDateTo.HasValue || InitialCostCenterId > 0; }
        }

        private void RestoreState()
        {
            // A saved account is reselected only while it is still present in the current lookups.
            var saved = Filters.SavedState;
            if (saved != null && saved.AccountId > 0 && Account(saved.AccountId) != null)
                _account.SetSelectedById(saved.AccountId);
        }

        protected override UIElement BuildContent()
        {
            // Two rows: an Auto-height row for the total pills and a star row that gives the grid
            // the remaining height.
            var main = new ReportContentMarker { Margin = new Thickness(6) };
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Four equal cells in one row, in the same order ApplyMoneyColumns writes them.
            var stats = new UniformGrid { Rows = 1, Columns = 4, Margin = new Thickness(0, 0, 0, 6) };
            _opening = Stat();
            _debit = Stat();
            _credit = Stat();
            _closing = Stat();
            stats.Children.Add(FormKit.CompactStatPill(UiStrings.OpeningLabel(), _opening, Color.FromRgb(0x25, 0x63, 0xEB)));
            stats.Children.Add(FormKit.CompactStatPill(UiStrings.DebitLabel(), _debit, Color.FromRgb(0x05, 0x96, 0x69)));
            stats.Children.Add(FormKit.CompactStatPill(UiStrings.CreditLabel(), _credit, Color.FromRgb(0xD9, 0x77, 0x06)));
            stats.Children.Add(FormKit.CompactStatPill(UiStrings.ClosingLabel(), _closing, Color.FromRgb(0x1E, 0x40, 0xAF)));
            Grid.SetRow(stats, 0);
            main.Children.Add(stats);

            _grid = FormKit.MakeGrid();
            _grid.FlowDirection = FlowDirection.RightToLeft;
            _grid.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            _grid.RowHeight = 31;
            _grid.MinRowHeight = 31;
            _grid.ColumnHeaderHeight = 32;
            // Has to run after _grid is assigned, because BuildColumns adds its columns to that
            // field.
            BuildColumns();

            var card = FormKit.Card(new Thickness(1), 8, _grid);
            Grid.SetRow(card, 1);
            main.Children.Add(card);
            return main;
        }

        private void BuildColumns()
        {
            FormKit.AddRoleColumn(_grid, UiStrings.GridDateColumn(), UiStrings.DateCaption(), MelroliaColumnRole.Date, 0, UiStrings.DateFormat(), false);
            FormKit.AddRoleColumn(_grid, UiStrings.GridSourceColumn(), UiStrings.SourceCaption(), MelroliaColumnRole.Code, 0, null, false);
            FormKit.AddRoleColumn(_grid, UiStrings.GridNumberColumn(), UiStrings.NumberCaption(), MelroliaColumnRole.Code, 0, null, false);
            FormKit.AddRoleColumn(_grid, UiStrings.GridNameColumn(), UiStrings.NameCaption(), MelroliaColumnRole.PrimaryText, 170, null, false);
            FormKit.AddRoleColumn(_grid, UiStrings.GridDetailsColumn(), UiStrings.DetailsCaption(), MelroliaColumnRole.Description, 0, null, false);
            // The base money format is only a starting point; ApplyMoneyColumns replaces it on the
            // three money columns after each load.
            string amountFormat = MelroliaMoneyPrint.BaseColumnFormat;
            _colDebit = FormKit.AddRoleColumn(_grid, UiStrings.GridDebitColumn(), UiStrings.DebitCaption(), MelroliaColumnRole.Amount, 135, amountFormat, false);
            _colCredit = FormKit.AddRoleColumn(_grid, UiStrings.GridCreditColumn(), UiStrings.CreditCaption(), MelroliaColumnRole.Amount, 135, amountFormat, false);
            _colRun = FormKit.AddRoleColumn(_grid, UiStrings.GridRunningBalanceColumn(), UiStrings.RunningBalanceCaption(), MelroliaColumnRole.Amount, 145, amountFormat, false);
        }

        protected override AccountStatementState LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // The toggle default of false here matches the default the toggle was created with in
            // ConfigureFilters.
            var request = new AccountStatementRequest
            {
                AccountId = query.AccountId,
                CostCenterId = query.CostCenterId,
                DateFrom = query.DateFrom,
                DateTo = query.DateTo,
                StartAfterLastApprovedReconciliation = query.Toggle(UiStrings.AfterReconciliationToggleKey(), false)
            };
            // Blocks on the async build; GetAwaiter().GetResult() rethrows the original exception
            // instead of wrapping it in an AggregateException.
            var statement = _service.BuildAsync(request, cancellationToken).GetAwaiter().GetResult();
            // Checked again after the build so that a load cancelled while the service was
            // finishing is not passed on as a result.
            cancellationToken.ThrowIfCancellationRequested();
            AccountStatementAccountDto account = Account(query.AccountId);
            if (account == null)
            {
                account = new AccountStatementAccountDto
                {
                    Id = query.AccountId,
                    Code = query.AccountCode,
                    Name = query.AccountName,
                    Phone = string.Empty
                };
            }
            return new AccountStatementState
            {
                Result = statement,
                Account = account,
                AfterReconciliation = request.StartAfterLastApprovedReconciliation
            };
        }

        protected override bool HasData(AccountStatementState result)
        {
            // A null result or zero rows both count as no data, which makes the base class show
            // the NoDataTitle and NoDataHint texts.
            return result != null && result.RowCount > 0;
        }

        protected override void ApplyResult(ReportQuery query, AccountStatementState load)
        {
            // The grid binds to the DataTable's default view, not to a copy of it.
            _grid.ItemsSource = load.Result.Rows.DefaultView;
            ApplyMoneyColumns(load.Result);
            var chips = query.BuildChips().ToList();
            if (load.AfterReconciliation)
            {
                // The service reports the start it actually used. When it differs from the
                // requested start (for example a requested January 1 moved to a later
                // reconciliation day), a Warning chip shows the real start; when they match, a
                // Success chip is shown.
                bool adjusted = load.Result.EffectiveDateFrom.Date != query.DateFrom.Date;
                chips.Add(new ReportChip(
                    UiStrings.AfterReconciliationChipCaption(),
                    string.Empty,
                    adjusted ? UiStrings.StartsOnPrefix() + MelroliaFormats.FormatDate(load.Result.EffectiveDateFrom) : UiStrings.FromLastClosingText(),
                    adjusted ? ReportChipTone.Warning : ReportChipTone.Success));
            }
            // The row-count chip is formatted with the current culture and has no caption.
            chips.Add(new ReportChip(null, string.Empty, load.RowCount.ToString(UiStrings.CountFormat(), System.Globalization.CultureInfo.CurrentCulture) + UiStrings.RowsSuffix(), ReportChipTone.Neutral));
            SetChips(chips);
            Shell.SetValidation(ReportValidationState.Empty);
            // Share checks permission and rows again on its own, so this state only mirrors those
            // checks for the button.
            _whatsAppButton.IsEnabled = Permissions.CanPrint && load.RowCount > 0;
            // Hides the message from an earlier share so it does not sit beside a different
            // statement.
            _status.Visibility = Visibility.Collapsed;
            // Uses the lookup name when an account object exists, otherwise the name carried in
            // the query.
            SetDynamicTitle(UiStrings.AccountStatementTitlePrefix() + (load.Account == null ? query.AccountName : load.Account.Name));
        }

        private void ApplyMoneyColumns(AccountStatementResult result)
        {
            // One format is chosen from the four totals and then applied to the three money
            // columns and the four pills, so the grid and the summary display amounts the same
            // way.
            var format = MoneyPrintFormat.ForValues(MoneyPrintFormat.Base().CurrencyDisplay, result.OpeningBalance, result.TotalDebit, result.TotalCredit, result.ClosingBalance);
            FormKit.SetColumnFormat(_colDebit, format.DisplayFormatString);
            FormKit.SetColumnFormat(_colCredit, format.DisplayFormatString);
            FormKit.SetColumnFormat(_colRun, format.DisplayFormatString);
            _opening.Text = format.Format(result.OpeningBalance);
            _debit.Text = format.Format(result.TotalDebit);
            _credit.Text = format.Format(result.TotalCredit);
            _closing.Text = format.Format(result.ClosingBalance);
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Printing goes through BuildStandardReport, which reads the state from the request's
            // Payload.
            return new DelegateReportPrintBuilder(delegate(ReportOutputRequest request, ReportPrintSettings settings)
            {
                return BuildStandardReport(request, settings);
            });
        }

        protected override IReportExcelWriter CreateExcelWriter()
        {
            return new DelegateReportExcelWriter(delegate(string filePath, ReportOutputRequest request)
            {
                // Reads the state from the output request's Payload rather than from LoadedResult,
                // and refuses to write when there are no rows.
                AccountStatementState loaded = request.Payload as AccountStatementState;
                if (loaded == null || loaded.RowCount == 0) throw new InvalidOperationException(UiStrings.NoDataToShareMessage());
                using (var workbook = new XLWorkbook())
                {
                    // Sheet content comes from PrintTable, so the Excel file includes the 1-based
                    // sequence column as its first column.
                    var worksheet = workbook.Worksheets.Add(PrintTable(loaded), UiStrings.GeneralCaption());
                    worksheet.RightToLeft = true;
                    // Freezing the first row keeps the header row visible while scrolling through
                    // the sheet.
                    worksheet.SheetView.FreezeRows(1);
                    worksheet.Columns().AdjustToContents();
                    workbook.SaveAs(filePath);
                }
            });
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            AccountStatementState loaded = LoadedResult;
            // Returns null when nothing has been loaded or no query is recorded.
            if (loaded == null || LoadedQuery == null) return null;
            var rows = new List<StatementRow>();
            var summaryRows = new List<StatementRow>();
            var amounts = new List<decimal>();
            // One counter for both lists, so the row keys stay unique across normal and summary
            // rows.
            int sequence = 0;
            foreach (DataRow row in loaded.Result.Rows.Rows)
            {
                string type = DataString(row, UiStrings.RowTypeField());
                // Rows are classified by their type field, case-insensitively: a match on the
                // total value becomes a Summary row, a match on the closing value becomes a Total
                // row, and every other row is Normal.
                bool opening = string.Equals(type, UiStrings.TotalField(), StringComparison.OrdinalIgnoreCase);
                bool closing = string.Equals(type, UiStrings.ClosingRowType(), StringComparison.OrdinalIgnoreCase);
                decimal debit = DataDecimal(row, UiStrings.DebitField());
                decimal credit = DataDecimal(row, UiStrings.CreditField());
                decimal? running = DataNullableDecimal(row, UiStrings.RunningBalanceField());
                // Every row contributes its debit and credit, plus its running balance when
                // present, so ReportAmountFormat.ForValues can choose one format for the whole
                // output.
                amounts.Add(debit); amounts.Add(credit);
                if (running.HasValue) amounts.Add(running.Value);
                // Opening and closing rows take the summary caption and fall back to the details
                // text when it is blank; normal rows use the details text directly.
                StatementRow r = new StatementRow(closing ? StatementRowKind.Total : (opening ? StatementRowKind.Summary : StatementRowKind.Normal),
                    opening || closing ? DataWithFallback(DataString(row, UiStrings.SummaryCaptionField()), DataString(row, UiStrings.DetailsField())) : DataString(row, UiStrings.DetailsField()), 0)
                {
                    // Keys are the prefix followed by a 0-based counter, such as prefix+0 and
                    // prefix+1 for the first two rows.
                    Key = UiStrings.StatementRowKeyPrefix() + (sequence++.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    Code = opening || closing ? string.Empty : DataString(row, UiStrings.SourceField()),
                    Tag = row
                };
                // The date is set only when the column exists and holds a DateTime; a DBNull or a
                // missing column gives null.
                r.Set(UiStrings.DateField(), row.Table.Columns.Contains(UiStrings.DateField()) && row[UiStrings.DateField()] is DateTime ? (DateTime)row[UiStrings.DateField()] : (DateTime?)null)
                    .Set(UiStrings.CodeField(), DataString(row, UiStrings.CodeField()))
                    .Set(UiStrings.NameField(), DataString(row, UiStrings.NameField()))
                    .Set(UiStrings.DebitField(), debit)
                    .Set(UiStrings.CreditField(), credit)
                    .Set(UiStrings.RunningBalanceField(), running);
                (opening || closing ? summaryRows : rows).Add(r);
            }
            return new ReportOutputRequest
            {
                ReportKey = UiStrings.CheckingAccountsReportCode(),
                Title = OutputTitle,
                Query = LoadedQuery,
                Columns = new List<ReportColumnDefinition>
                {
                    ReportColumnDefinition.Date(UiStrings.DateField(), UiStrings.DateCaption(), 105),
                    ReportColumnDefinition.Code(UiStrings.CodeField(), UiStrings.NumberCaption(), 105),
                    ReportColumnDefinition.Text(UiStrings.NameField(), UiStrings.NameCaption(), .8),
                    ReportColumnDefinition.Amount(UiStrings.DebitField(), UiStrings.DebitCaption(), null, 135),
                    ReportColumnDefinition.Amount(UiStrings.CreditField(), UiStrings.CreditCaption(), null, 135),
                    ReportColumnDefinition.Amount(UiStrings.RunningBalanceField(), UiStrings.RunningBalanceCaption(), null, 145)
                },
                Rows = rows,
                SummaryRows = summaryRows,
                AmountFormat = ReportAmountFormat.ForValues(amounts),
                HeaderChips = LoadedChips,
                Validation = ReportValidationState.Empty,
                ShowCodeColumn = true,
                CodeCaption = UiStrings.SourceCaption(),
                CaptionCaption = UiStrings.DetailsCaption(),
                DefaultTemplate = MelroliaPrintTemplate.Analytical,
                PreferLandscape = true,
                Payload = loaded
            };
        }

        /// <summary>
        /// Uses the effective dates from the result, so a statement that starts after a
        /// reconciliation prints its adjusted start date.
        /// </summary>
        private static StandardGridPrintExportService.ReportContext PrintContext(AccountStatementState loaded)
        {
            return new StandardGridPrintExportService.ReportContext
            {
                Code = UiStrings.CheckingAccountsReportCode(),
                Title = UiStrings.AccountStatementOutputTitle(),
                SubTitle = UiStrings.AccountSubtitlePrefix() + (loaded.Account == null ? string.Empty : loaded.Account.Display),
                DateFrom = loaded.Result.EffectiveDateFrom,
                DateTo = loaded.Result.EffectiveDateTo,
                PreferLandscape = true
            };
        }

        /// <summary>
        /// Nine columns with relative width weights; the sequence column comes first to match the
        /// column order produced by PrintTable.
        /// </summary>
        private static List<StandardGridPrintExportService.GridColumnDefinition> PrintColumns()
        {
            return new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                Column(UiStrings.SequenceField(), UiStrings.NoHeader(), StandardGridPrintExportService.ColumnDataType.Integer, .5f, DevExpress.Utils.HorzAlignment.Center),
                Column(UiStrings.DateField(), UiStrings.DateCaption(), StandardGridPrintExportService.ColumnDataType.Date, .9f, DevExpress.Utils.HorzAlignment.Center),
                Column(UiStrings.SourceField(), UiStrings.SourceCaption(), StandardGridPrintExportService.ColumnDataType.Text, .85f, DevExpress.Utils.HorzAlignment.Center),
                Column(UiStrings.CodeField(), UiStrings.NumberCaption(), StandardGridPrintExportService.ColumnDataType.Text, .9f, DevExpress.Utils.HorzAlignment.Center),
                Column(UiStrings.NameField(), UiStrings.NameCaption(), StandardGridPrintExportService.ColumnDataType.Text, 1.6f, DevExpress.Utils.HorzAlignment.Near),
                Column(UiStrings.DetailsField(), UiStrings.DetailsCaption(), StandardGridPrintExportService.ColumnDataType.Text, 2.25f, DevExpress.Utils.HorzAlignment.Near),
                Column(UiStrings.DebitField(), UiStrings.DebitCaption(), StandardGridPrintExportService.ColumnDataType.Amount, 1f, DevExpress.Utils.HorzAlignment.Far),
                Column(UiStrings.CreditField(), UiStrings.CreditCaption(), StandardGridPrintExportService.ColumnDataType.Amount, 1f, DevExpress.Utils.HorzAlignment.Far),
                Column(UiStrings.RunningBalanceField(), UiStrings.RunningBalanceCaption(), StandardGridPrintExportService.ColumnDataType.Amount, 1.1f, DevExpress.Utils.HorzAlignment.Far)
            };
        }

        private static StandardGridPrintExportService.GridColumnDefinition Column(string field, string caption, StandardGridPrintExportService.ColumnDataType type, float width, DevExpress.Utils.HorzAlignment alignment, string format = null)
        {
            return new StandardGridPrintExportService.GridColumnDefinition
            {
                FieldName = field,
                Caption = caption,
                DataType = type,
                WidthWeight = width,
                Alignment = alignment,
                FormatString = format
            };
        }

        /// <summary>
        /// Works on a copy so that adding and reordering the sequence column does not change the
        /// table bound to the grid. Three rows are numbered 1, 2 and 3, and the column is moved to
        /// position 0.
        /// </summary>
        private static DataTable PrintTable(AccountStatementState loaded)
        {
            DataTable source = loaded.Result.Rows.Copy();
            if (!source.Columns.Contains(UiStrings.SequenceField())) source.Columns.Add(UiStrings.SequenceField(), typeof(int));
            for (int i = 0; i < source.Rows.Count; i++) source.Rows[i][UiStrings.SequenceField()] = i + 1;
            source.Columns[UiStrings.SequenceField()].SetOrdinal(0);
            return source;
        }

        /// <summary>
        /// The checks run in order: permission, loaded rows, a phone number. Only then are the
        /// template chosen, the PDF exported, the message rendered and the file handed to the
        /// WhatsApp service.
        /// </summary>
        private void Share()
        {
            // Read at the start, so the key state at click time decides whether a template choice
            // is offered.
            bool controlHeld = MelroliaDocumentPrintSettings.IsControlHeld();
            if (!Permissions.CanPrint)
            {
                ReportMessages.Warning(Owner, UiStrings.ShareNotAllowedMessage(), UiStrings.InformationCaption());
                return;
            }
            AccountStatementState loaded = LoadedResult;
            if (loaded == null || loaded.RowCount == 0)
            {
                ReportMessages.Warning(Owner, UiStrings.NoDataToShareMessage(), UiStrings.InformationCaption());
                return;
            }
            try
            {
                if (loaded.Account == null || string.IsNullOrWhiteSpace(loaded.Account.Phone))
                {
                    ReportMessages.Warning(Owner, UiStrings.MissingPhoneMessage(), UiStrings.InformationCaption());
                    return;
                }
                StandardGridPrintExportService.ReportTemplate template = ChooseShareTemplate(controlHeld);
                // None means the template dialog was dismissed, so the share stops without a
                // message.
                if (template == StandardGridPrintExportService.ReportTemplate.None) return;
                string tempFolder = Path.Combine(Path.GetTempPath(), UiStrings.TempFolderName(), UiStrings.AccountStatementTempFolderName());
                Directory.CreateDirectory(tempFolder);
                // The file name is the prefix, the account name, a separator and a timestamp; the
                // timestamp keeps repeated shares from reusing a name, and Sanitize makes the
                // combined name safe to use as one file name.
                string path = Path.Combine(tempFolder, Sanitize(UiStrings.AccountStatementTitlePrefix() + loaded.Account.Name + UiStrings.PayTypeSeparator() + DateTime.Now.ToString(UiStrings.FileTimestampFormat())) + UiStrings.PdfExtension());
                // The report is disposed once the PDF has been written.
                using (var report = _printing.CreateReport(PrintContext(loaded), PrintTable(loaded), PrintColumns(), template))
                {
                    MelroliaPrintCenterService.ApplyOutputGuards(report, UiStrings.OutputGuardKey());
                    report.ExportToPdf(path);
                }
                // The period uses the effective dates, which may start later than the requested
                // range.
                string period = loaded.Result.EffectiveDateFrom.ToString(UiStrings.DateFormat()) + UiStrings.PeriodSeparator() + loaded.Result.EffectiveDateTo.ToString(UiStrings.DateFormat());
                // Keys are compared case-insensitively; the same dictionary goes to both Render
                // and Share.
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [UiStrings.AccountNameKey()] = loaded.Account.Name,
                    [UiStrings.PeriodKey()] = period,
                    [UiStrings.BalanceKey()] = loaded.Result.ClosingBalance.ToString(UiStrings.AmountFormat(), System.Globalization.CultureInfo.CurrentCulture)
                };
                string message = MelroliaWhatsAppTemplateService.Render(UiStrings.WhatsAppTemplateKey(), values, null);
                var outcome = _whatsApp.Share(loaded.Account.Phone, message, path, true, UiStrings.WhatsAppTemplateKey(), values);
                _status.Text = outcome.UserMessage;
                _status.ToolTip = outcome.UserMessage;
                // The status line is shown only when the outcome carries a non-blank message.
                _status.Visibility = string.IsNullOrWhiteSpace(outcome.UserMessage) ? Visibility.Collapsed : Visibility.Visible;
                // When the message was not sent automatically, the user gets an info dialog;
                // otherwise a success toast appears, but only when there is a message to show.
                if (!outcome.SentAutomatically) ReportMessages.Info(Owner, outcome.UserMessage, UiStrings.ManualShareCaption());
                else if (!string.IsNullOrWhiteSpace(outcome.UserMessage)) Shell.ShowToast(outcome.UserMessage, ReportChipTone.Success);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, UiStrings.ShareFailedLogTitle(), UiStrings.CheckingAccountsReportCode(), null, UiStrings.ShareFailedMessage());
                ReportMessages.Error(Owner, UiStrings.ShareFailedMessage(), UiStrings.GeneralCaption());
            }
        }

        private StandardGridPrintExportService.ReportTemplate ChooseShareTemplate(bool controlHeld)
        {
            // Without Ctrl the Official template is used directly; holding Ctrl opens a dialog
            // that defaults to Official and may return None.
            if (!controlHeld) return StandardGridPrintExportService.ReportTemplate.Official;
            return MelroliaPrintChoiceDialog.AskTemplate(Owner, StandardGridPrintExportService.ReportTemplate.Official, UiStrings.ShareTemplateTitle(), UiStrings.ShareTemplateMessage());
        }

        /// <summary>
        /// Builds the picker's source table. A null list gives an empty table that still has all
        /// columns, null entries are skipped, and null strings become empty.
        /// </summary>
        private static DataTable AccountsTable(IReadOnlyList<AccountStatementAccountDto> rows)
        {
            var table = new DataTable(UiStrings.AccountsTableName());
            table.Columns.Add(UiStrings.IdField(), typeof(int));
            table.Columns.Add(UiStrings.CodeField(), typeof(string));
            table.Columns.Add(UiStrings.NameField(), typeof(string));
            table.Columns.Add(UiStrings.PhoneField(), typeof(string));
            table.Columns.Add(UiStrings.DisplayField(), typeof(string));
            if (rows != null)
            {
                foreach (AccountStatementAccountDto row in rows)
                {
                    if (row != null) table.Rows.Add(row.Id, row.Code ?? string.Empty, row.Name ?? string.Empty, row.Phone ?? string.Empty, row.Display ?? string.Empty);
                }
            }
            return table;
        }

        private static string DataString(DataRow row, string column)
        {
            // Returns an empty string for a null row, a missing column or DBNull, and converts
            // other values with the invariant culture.
            return row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value
                ? string.Empty
                : Convert.ToString(row[column], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static decimal DataDecimal(DataRow row, string column)
        {
            // A missing or DBNull value becomes 0.
            return DataNullableDecimal(row, column).GetValueOrDefault();
        }

        /// <summary>
        /// Keeps a missing running balance as null instead of 0, so BuildOutputRequest can leave it
        /// out of the amounts list and the output row.
        /// </summary>
        private static decimal? DataNullableDecimal(DataRow row, string column)
        {
            return row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value
                ? (decimal?)null
                : ReportAmountFormat.ToDecimal(row[column]);
        }

        private static string DataWithFallback(string value, string fallback)
        {
            // A whitespace-only value counts as blank and is replaced by the fallback, or by an
            // empty string when the fallback is null.
            return string.IsNullOrWhiteSpace(value) ? (fallback ?? string.Empty) : value;
        }

        private static TextBlock Stat()
        {
            // The placeholder text stays until the first result calls ApplyMoneyColumns.
            return new TextBlock { Text = UiStrings.EmptyStatText(), FontSize = 19, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), TextAlignment = TextAlignment.Left };
        }

        private static string Sanitize(string value)
        {
            // Every character invalid in a file name, directory separators included, becomes '_',
            // so an account name cannot add folders to the path.
            foreach (char item in System.IO.Path.GetInvalidFileNameChars()) value = value.Replace(item, '_');
            return value;
        }

        private void OnAccountChanged()
        {
            // After a real account is picked, focus moves to the Load button so a single keypress
            // runs the report.
            if (_account.SelectedAccountId > 0) Shell.LoadButton.Focus();
        }

        private void OnWhatsAppClick(object sender, RoutedEventArgs e)
        {
            Share();
        }

        private void AddAccountToQuery(ReportQueryBuilder builder)
        {
            // When the selected id is not in the lookups, the code comes from the picker itself
            // and the name is left empty; AccountId is always taken from the picker.
            AccountStatementAccountDto selected = Account(_account.SelectedAccountId);
            builder.AccountId = _account.SelectedAccountId;
            builder.AccountCode = selected == null ? _account.SelectedAccountCode : selected.Code ?? string.Empty;
            builder.AccountName = selected == null ? string.Empty : selected.Name ?? string.Empty;
        }

        private void NormalizeLegacyInactiveAccount()
        {
            // A copy is made so that appending does not change the service's list;
            // _lookups.Accounts is replaced only when an entry is actually added.
            var accounts = (_lookups.Accounts ?? new List<AccountStatementAccountDto>()).ToList();
            // Keep an account passed in by the host selectable even when the lookups no longer list it.
            if (InitialAccountId > 0 && !string.IsNullOrWhiteSpace(InitialAccountCode) && !accounts.Any(MatchesInitialAccount))
            {
                accounts.Add(new AccountStatementAccountDto
                {
                    Id = InitialAccountId,
                    Code = InitialAccountCode.Trim(),
                    Name = (InitialAccountName ?? string.Empty).Trim(),
                    Phone = string.Empty
                });
                _lookups.Accounts = accounts;
            }
            // The picker source is reset on every call, whether or not an account was appended.
            _account.SetSource(AccountsTable(_lookups.Accounts));
        }

        private AccountStatementAccountDto Account(int id)
        {
            // Returns null for a non-positive id, for lookups not yet loaded or without accounts,
            // and when no entry matches; null entries are skipped.
            if (id <= 0) return null;
            var accounts = _lookups == null ? null : _lookups.Accounts;
            if (accounts == null) return null;
            return accounts.FirstOrDefault(delegate(AccountStatementAccountDto item) { return item != null && item.Id == id; });
        }

        private bool MatchesInitialAccount(AccountStatementAccountDto item)
        {
            return item != null && item.Id == InitialAccountId;
        }

        private bool MatchesInitialCenter(ReportCostCenter item)
        {
            return item.Id == InitialCostCenterId;
        }

        private DevExpress.XtraReports.UI.XtraReport BuildStandardReport(ReportOutputRequest request, ReportPrintSettings settings)
        {
            // Needs the state in the request's Payload and at least one row; otherwise it throws
            // with the no-data message.
            AccountStatementState loaded = request.Payload as AccountStatementState;
            if (loaded == null || loaded.RowCount == 0) throw new InvalidOperationException(UiStrings.NoDataToShareMessage());
            // Only an Official print setting maps to the Official template; every other setting
            // produces the Analytical one.
            return _printing.CreateReport(PrintContext(loaded), PrintTable(loaded), PrintColumns(), settings.Template == MelroliaPrintTemplate.Official
                ? StandardGridPrintExportService.ReportTemplate.Official
                : StandardGridPrintExportService.ReportTemplate.Analytical);
        }
    }
}
