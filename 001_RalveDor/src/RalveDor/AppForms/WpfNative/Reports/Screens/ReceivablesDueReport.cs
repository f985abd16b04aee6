/*
 * Builds a receivables-due report screen, plus a small host class that supplies a legacy
 * permission key and title and creates a cash-voucher report surface. The filter bar gathers
 * fiscal year, date range, customer, an overdue-only toggle, an overdue-days box and a column set
 * into a query. LoadData has KashfHisab build a due schedule table and turns its rows into grid
 * rows and one total row, counting late invoices as it goes. ApplyResult then pushes columns,
 * rows, chips, validation and title to the shell. The overdue-days box is a custom field outside
 * the bar's own choices, so Bar_QueryBuilding copies its value into the query and
 * OnFiltersReadyAsync restores it from saved state. Printing reads the raw schedule table rather
 * than the grid rows.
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
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.Utils;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using Re = RalveDor.AppDataContracts.RptReceivablesDueVouqars.RptReceivablesDueVouqarsContracts;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Host that gives the legacy permission key and title text and builds its report surface from
    /// the permissions it is handed.
    /// </summary>
    public sealed class FrmCashVouchersWpfHost : DaqiqReportHost
    {
        protected override string LegacyPermissionKey { get { return "FrmCashVouchers"; } }
        protected override string TitleText { get { return "«” ÕﬁﬂÌﬁ ”‰œ«  ﬁ»÷"; } }
        protected override RalveDor.AppForms.WpfNative.Reports.IReportSurface CreateReportSurface(RalveDor.AppForms.WpfNative.Reports.ReportPermissions permissions) { return new SalesStatements.CashVoucherReportSurface(this, permissions); }
    }
}

namespace SalesStatements
{
    /// <summary>
    /// Report surface typed on ReconcileModel: LoadData fills the model under a cancellation token,
    /// HasData decides whether it is shown, and ApplyResult and the print builder both read it.
    /// </summary>
    internal sealed class ReceivablesDueReport : ReportSurfaceBase<ReconcileModel>
    {
        // ---------- Œ’«∆’ «· ﬁ—Ì—» ----------
        private const string ReportCode = "RptReceivablesDue";
        private const string ReportPaperTitle = "المستحقات للتسديد حسب فترة";
        /// <summary>
        /// Passed to Build_ReceivablesDueSchedule as its credit-days argument.
        /// </summary>
        private const int DefaultCreditDays = 30;

        /// <summary>
        /// Keys under which toggle and choice values are stored; KeyOverdueDays is never registered
        /// with the bar and is written only by Bar_QueryBuilding.
        /// </summary>
        private const string KeyOnlyOverdue = "onlyOverdue";
        private const string KeyOverdueDays = "overdueDays";
        private const string KeyColumns = "columns";
        private const string ColumnsBasic = "basic";
        private const string ColumnsFull = "full";

        /// <summary>
        /// Compared ordinally with each detail row's Status, so only an exact match counts toward
        /// LateCount and LateBalance.
        /// </summary>
        private const string LateStatus = "متأخر";

        /// <summary>
        /// Column names in the schedule table that double as grid cell keys, so the same name ties
        /// DataRow values, StatementRow.Set calls and column definitions together.
        /// </summary>
        private const string KeyInvDate = "InvDate";
        private const string KeyDueDate = "DueDate";
        private const string KeyDaysLate = "DaysLate";
        private const string KeyStatus = "Status";
        private const string KeyNetTotal = "NetTotal";
        private const string KeyPaidTotal = "PaidTotal";
        private const string KeyBalance = "Balance";

        /// <summary>
        /// Every parse and format of day counts uses this culture, so saved text, query choices and
        /// the box agree whatever the user's culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---------- «·√⁄„œ… ----------
        private StatementGrid _grid;
        /// <summary>
        /// Created in ConfigureFilters, read by ParseDays and refilled by OnFiltersReadyAsync.
        /// </summary>
        private TextBox _days;

        public ReceivablesDueReport(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, ReceivablesDueReport.ReportCode, ReceivablesDueReport.ReportPaperTitle)
        {
        }

        protected override string IdleTitle { get { return Re.Msg.Idle; } }
        protected override string NoDataTitle { get { return Re.Msg.NoData; } }
        protected override string NoDataHint { get { return Re.Msg.NoDataHint; } }
        protected override string LoadFailedMessage { get { return Re.Msg.LoadFailed; } }

        // ------------------------------------------------- ⁄‰«’— «· ÕﬂÊž
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear(Re.L.FiscalYear)
               .UseDateRange(ReportDateMode.Range, Re.L.AsOfDate)
               .UseAccount(Re.L.Customer, Re.L.AnyCustomer, false)
               .AddToggle(KeyOnlyOverdue, Re.L.OnlyOverdue, false, Re.L.OnlyOverdueHint);
            // The box is added as a custom field, so its text does not reach the query on its own;
            // the QueryBuilding handler subscribed below carries it across.
            _days = CreateNumberBox(Re.L.OverdueDays, Re.L.OverdueDaysHint);
            bar.AddCustomField(Re.L.OverdueDays, _days, 0.8, 140d);
            bar.AddChoice(KeyColumns, Re.L.ColumnSet,
                new[] { ReportOptions.Item(ColumnsBasic, Re.L.ColumnsBasic), ReportOptions.Item(ColumnsFull, Re.L.ColumnsFull) },
                ColumnsBasic, Re.L.ColumnSetHint, true);
            bar.QueryBuilding += Bar_QueryBuilding;
        }

        protected override Task OnFiltersReadyAsync()
        {
            var saved = Filters.SavedState;
            string storedText;
            int stored;
            // Only a positive integer is restored; missing, zero, negative or unparsable saved
            // text leaves the box at its default.
            if (saved != null && saved.Choices != null
                && saved.Choices.TryGetValue(KeyOverdueDays, out storedText)
                && int.TryParse(storedText, NumberStyles.Integer, Inv, out stored) && stored > 0)
            {
                _days.Text = stored.ToString(Inv);
            }
            return Task.CompletedTask;
        }

        // ------------------------------------------------- «·ÃœÊœ
        protected override UIElement BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = "—ﬁ„ «·›« Ê—…",
                CodeWidth = 128,
                CaptionHeader = "«·⁄„Ì·",
                CaptionMinWidth = 220
            };
            // Registers the grid as the surface's primary grid.
            PrimaryGrid = _grid;
            return _grid;
        }

        // ------------------------------------------------- «· Õ„Ì·
        protected override ReconcileModel LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var result = new ReconcileModel();
            // Moves the end bound to the last tick of DateTo's day, so a DateTo at any hour
            // becomes 23:59:59.9999999 of that day and the whole day is included.
            var to = query.DateTo.Date.AddDays(1).AddTicks(-1);
            var accountId = query.AccountId;
            var onlyOverdue = query.Toggle(KeyOnlyOverdue);
            var overdueMinDays = ReadOverdueDays(query);

            var kh = new RalveDor.Classes.KashfHisab { DateFrom = query.DateFrom.Date, DateTo = to };
            // A non-positive account id passes null, which asks for every customer instead of one.
            kh.Build_ReceivablesDueSchedule(to, accountId > 0 ? (int?)accountId : null, onlyOverdue,
                overdueMinDays, ReceivablesDueReport.DefaultCreditDays, Re.B.ExcludeZeroBalanceCustomers);

            // The build call takes no token, so cancellation is checked only once it returns and
            // then on each row.
            cancellationToken.ThrowIfCancellationRequested();
            var table = kh.Dt_ARDue;
            // The table is kept for printing before the empty check, so an empty result still
            // carries it.
            result.PrintTable = table;
            if (table == null || table.Rows.Count == 0) return result;

            var amounts = new List<decimal>();
            foreach (DataRow row in table.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A total row is recognised only by its Status text matching TotalRow
                // case-insensitively; its name and status cells are replaced below.
                var isTotal = string.Equals(RowValues.GetString(row, KeyStatus), Re.Msg.TotalRow, StringComparison.OrdinalIgnoreCase);
                var net = RowValues.GetDecimal(row, KeyNetTotal);
                var paid = RowValues.GetDecimal(row, KeyPaidTotal);
                var balance = RowValues.GetDecimal(row, KeyBalance);
                // All three amounts of every row, total included, feed the shared amount format so
                // it fits the largest value.
                amounts.Add(net);
                amounts.Add(paid);
                amounts.Add(balance);
                var status = RowValues.GetString(row, KeyStatus);
                // Detail keys use the current detail count as a suffix: the first detail gets 0
                // and the second 1, and a total row in between does not move the count.
                var statementRow = new StatementRow(isTotal ? StatementRowKind.Total : StatementRowKind.Document, isTotal ? Re.Msg.TotalRow : RowValues.GetString(row, Re.F.Name), 0)
                {
                    Key = isTotal ? Re.Msg.MarkerTotal : Re.Msg.MarkerRow + result.Rows.Count.ToString(Inv),
                    Code = RowValues.GetString(row, Re.F.InvNumber),
                    Tag = row
                };
                // Total rows get a null DaysLate and an empty Status, so those cells stay blank on
                // the footer.
                statementRow.Set(KeyInvDate, RowValues.GetNullableDate(row, KeyInvDate)).Set(KeyDueDate, RowValues.GetNullableDate(row, KeyDueDate))
                    .Set(KeyDaysLate, isTotal ? null : (decimal?)RowValues.GetDecimal(row, KeyDaysLate))
                    .Set(KeyStatus, isTotal ? string.Empty : status)
                    .Set(KeyNetTotal, net).Set(KeyPaidTotal, paid).Set(KeyBalance, balance);

                // If the table holds more than one total row, the last one read is kept.
                if (isTotal)
                {
                    result.Total = statementRow;
                }
                else
                {
                    if (string.Equals(status, LateStatus, StringComparison.Ordinal))
                    {
                        result.LateCount++;
                        result.LateBalance += balance;
                    }
                    result.Rows.Add(statementRow);
                }
            }
            // Format must be set before BuildValidation, which uses it to format LateBalance.
            result.Format = ReportAmountFormat.ForValues(amounts, null);
            result.Validation = ReceivablesDueReport.BuildValidation(result);
            return result;
        }

        /// <summary>
        /// Only detail rows count, so a table holding just a total row is treated as no data.
        /// </summary>
        protected override bool HasData(ReconcileModel result) { return result != null && result.Rows.Count > 0; }

        protected override void ApplyResult(ReportQuery query, ReconcileModel result)
        {
            _grid.AmountFormat = result.Format;
            // The column set is rebuilt on every apply, so switching between basic and full takes
            // effect on the next run.
            _grid.SetColumns(ReceivablesDueReport.StandardColumns(ShowInvoiceDate(query)));
            // The footer total is passed only when detail rows exist.
            _grid.SetRows(result.Rows, result.Total != null && result.Rows.Count > 0 ? new[] { result.Total } : null);
            var chips = query.BuildChips().ToList();
            if (query.Toggle(KeyOnlyOverdue))
            {
                var days = ReadOverdueDays(query);
                // With a positive day count the chip shows prefix, days and suffix; at 0 it falls
                // back to the plain overdue-only label.
                chips.Add(new ReportChip(Re.L.View, string.Empty, days > 0 ? Re.Msg.OverdueChipPrefix + days.ToString(Inv) + Re.Msg.OverdueChipSuffix : Re.L.OnlyOverdue, ReportChipTone.Warning, null));
            }
            SetChips(chips);
            // An empty row list clears validation rather than showing the stored state.
            Shell.SetValidation(result.Rows.Count > 0 ? result.Validation : ReportValidationState.Empty);
            SetDynamicTitle(ReceivablesDueReport.BuildTitle(query) + Re.Msg.TitleSeparator + ReceivablesDueReport.AccountLabel(query));
        }

        // ------------------------------------------------- «·ÿ»«⁄…/«· ’œÌ—
        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Reads the model and query from the request payload instead of the grid, so output
            // matches the last loaded result.
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                var r = request.Payload as ReconcileModel;
                var q = request.Query;
                // A payload of any other type or a missing query stops printing with the NoPrint
                // message.
                if (r == null || q == null) throw new InvalidOperationException(Re.Msg.NoPrint);
                // Print columns come from PrintColumns, which always includes the invoice date
                // whatever column set is chosen, and read the raw table by its own column names.
                return ReportHelpers3.CreateGridReport(
                    new StandardGridPrintExportService.ReportContext
                    {
                        Code = ReceivablesDueReport.ReportCode,
                        Title = ReceivablesDueReport.BuildTitle(q),
                        SubTitle = Re.Msg.CompanyPrefix + ReceivablesDueReport.AccountLabel(q) + Re.Msg.SubTitleSuffix,
                        DateFrom = q.DateFrom,
                        DateTo = q.DateTo,
                        PreferLandscape = true,
                        ForceRightToLeftColumnOrder = true,
                        FooterNote = null
                    }, r.PrintTable, ReceivablesDueReport.PrintColumns(), settings, Re.Msg.NoPrint);
            }, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // The base may return null; the template and landscape overrides apply only to a real
            // request.
            var request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        // ============================== „”«⁄œ«  «·⁄—÷ ==============================
        private static string BuildTitle(ReportQuery query)
        {
            // Without the toggle the title is just Completed; with it, a positive day count adds
            // the inline days text, and 0 adds Title.
            if (!query.Toggle(KeyOnlyOverdue)) return Re.Msg.Completed;
            var days = ReadOverdueDays(query);
            return Re.Msg.Completed + (days > 0 ? Re.Msg.OverdueInline + days.ToString(Inv) + Re.Msg.OverdueInlineSuffix : Re.Msg.Title);
        }

        private static string AccountLabel(ReportQuery query)
        {
            // The account name is used only when an account is chosen and the name is not blank;
            // otherwise the any-customer label is shown.
            return query.AccountId > 0 && !string.IsNullOrWhiteSpace(query.AccountName) ? query.AccountName : Re.L.AnyCustomer;
        }

        private static int ReadOverdueDays(ReportQuery query)
        {
            int days;
            // Reads the value Bar_QueryBuilding stored; unparsable or non-positive text yields 0,
            // meaning no minimum.
            if (!int.TryParse(query.Choice(KeyOverdueDays, Re.NumV.Default), NumberStyles.Integer, Inv, out days) || days <= 0)
            {
                return 0;
            }
            return days;
        }

        private static bool ShowInvoiceDate(ReportQuery query)
        {
            // Only a case-insensitive match with ColumnsFull shows the invoice date; a missing
            // choice falls back to basic.
            return string.Equals(
                query.Choice(KeyColumns, ColumnsBasic),
                ColumnsFull,
                StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<ReportColumnDefinition> StandardColumns(bool showInvoiceDate)
        {
            // The invoice-date column comes first when shown, so the remaining columns keep their
            // order either way.
            if (showInvoiceDate)
            {
                yield return ReportColumnDefinition.Date(KeyInvDate, Re.F.H_InvDate, 108);
            }
            yield return ReportColumnDefinition.Date(KeyDueDate, Re.F.H_DueDate, 116);
            // Negative day counts are not coloured as negative amounts would be.
            yield return new ReportColumnDefinition(KeyDaysLate, Re.F.H_DaysLate, ReportColumnKind.Integer) { Width = 96, MinWidth = 72, PrintWeight = 0.75f, ColorNegative = false };
            yield return new ReportColumnDefinition(KeyStatus, Re.F.H_Status, ReportColumnKind.Text) { Width = 104, MinWidth = 80, PrintWeight = 0.8f };
            yield return ReportColumnDefinition.Amount(KeyNetTotal, Re.F.H_Net, null, 128);
            yield return ReportColumnDefinition.Amount(KeyPaidTotal, Re.F.H_Paid, null, 124);
            yield return ReportColumnDefinition.Amount(KeyBalance, Re.F.H_Balance, null, 128);
        }

        private static ReportValidationState BuildValidation(ReconcileModel result)
        {
            var messages = new List<ReportValidationMessage>();
            // A warning is raised only when at least one detail row matched LateStatus; its text
            // joins count, formatted late balance and fixed pieces.
            if (result.LateCount > 0)
            {
                messages.Add(new ReportValidationMessage(ReportValidationStatus.Warning, Re.Msg.OverdueTitle, result.LateCount.ToString(Inv) + Re.Msg.OverdueCountMid + result.Format.Format(result.LateBalance) + Re.Msg.OverdueCountTail));
            }
            // Any message makes the state Warning, otherwise Valid with an empty list.
            return new ReportValidationState(messages.Count > 0 ? ReportValidationStatus.Warning : ReportValidationStatus.Valid, messages, null);
        }

        private static List<StandardGridPrintExportService.GridColumnDefinition> PrintColumns()
        {
            // Printed layout starts with a serial column and lists dates and status before invoice
            // number and customer; the float values are relative widths.
            return new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                ReportHelpers3.CreateSerialColumn(0.45f),
                ReportHelpers3.CreateDateColumn(KeyInvDate, Re.F.H_InvDate, 0.9f),
                ReportHelpers3.CreateDateColumn(KeyDueDate, Re.F.H_DueDate, 0.9f),
                ReportHelpers3.CreateNumberColumn(KeyDaysLate, Re.F.H_DaysLate, 0.75f),
                ReportHelpers3.CreateTextColumn(KeyStatus, Re.F.H_Status, 0.8f, HorzAlignment.Center),
                ReportHelpers3.CreateTextColumn(Re.F.InvNumber, "—ﬁ„ «·›« Ê—…", 1f, HorzAlignment.Center),
                ReportHelpers3.CreateTextColumn(Re.F.Name, "«·⁄„Ì·", 1.6f, HorzAlignment.Near),
                ReportHelpers3.CreateAmountColumn(KeyNetTotal, Re.F.H_Net, 1f, Re.F.AmountFormat),
                ReportHelpers3.CreateAmountColumn(KeyPaidTotal, Re.F.H_Paid, 1f, Re.F.AmountFormat),
                ReportHelpers3.CreateAmountColumn(KeyBalance, Re.F.H_Balance, 1f, Re.F.AmountFormat)
            };
        }

        private static bool IsDigitsOnly(string text)
        {
            // Null or empty text is rejected, and only ASCII 0 to 9 pass, so signs, spaces and
            // other digit scripts are refused.
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var ch in text)
            {
                if (ch < '0' || ch > '9') return false;
            }
            return true;
        }

        private static TextBox CreateNumberBox(string name, string tip)
        {
            // MaxLength 6 limits typed or pasted input to at most 999999.
            var box = new TextBox
            {
                Height = 38,
                Text = Re.NumV.Default,
                MaxLength = 6,
                FontFamily = ReportGlyphs.UiFont,
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 0, 10, 0),
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = tip
            };
            AutomationProperties.SetName(box, name);
            // Blocks any typed text chunk that is not all digits.
            box.PreviewTextInput += (s, e) => e.Handled = !IsDigitsOnly(e.Text);
            // Pastes that are not Unicode text give null, which IsDigitsOnly rejects, so the paste
            // is cancelled as well.
            DataObject.AddPastingHandler(box, (s, e) =>
            {
                var text = e.SourceDataObject != null && e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText)
                    ? e.SourceDataObject.GetData(DataFormats.UnicodeText) as string : null;
                if (!IsDigitsOnly(text)) e.CancelCommand();
            });
            return box;
        }

        private void Bar_QueryBuilding(ReportQueryBuilder builder)
        {
            // Runs each time a query is built, so the query always carries the box's current
            // value, written as 0 when the box is empty or invalid.
            builder.Choices[KeyOverdueDays] = ParseDays().ToString(Inv);
            builder.ChoiceCaptions[KeyColumns] = string.Empty;
        }

        private int ParseDays()
        {
            // A missing box or null text is treated as empty and gives 0.
            var text = _days == null ? string.Empty : (_days.Text ?? string.Empty).Trim();
            if (text.Length == 0) return 0;
            long v;
            if (!long.TryParse(text, NumberStyles.Integer, Inv, out v)) return 0;
            if (v <= 0) return 0;
            // Parsing as long lets oversized values clamp instead of failing, so 3000000000
            // becomes int.MaxValue.
            return v >= int.MaxValue ? int.MaxValue : (int)v;
        }
    }
}
