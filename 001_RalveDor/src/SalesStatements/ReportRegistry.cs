/*
 * Builds the cash voucher report screen: the filter bar collects date range, cash box, counter
 * account, user, voucher type, a line-detail toggle and a column set, and LoadData turns them into
 * one of two OpsCashReports queries (per-voucher register or per-line details). The returned
 * DataTable is kept whole for printing, and each row is also copied into a StatementRow for the
 * on-screen grid, with column totals gathered into one grand-total row. ApplyResult then sizes and
 * fills the grid, and the print builder renders the same payload through
 * StandardGridPrintExportService using a fixed print column list. The payload's Details flag picks
 * the grid caption, columns, titles and totals in every later step. The file also declares a
 * caption holder, an aging-oriented result holder and a struct that labels three aging day
 * boundaries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using Localization2;
using Messages;

namespace SalesStatements
{
    /// <summary>
    /// Cash voucher report: a per-voucher register or a line-detail view,
    /// filterable by date range, voucher type, cash box, counter account and user.
    /// </summary>
    internal sealed class CashVoucherReportSurface :
        ReportSurfaceBase<DueStatement>
    {
        /// <summary>
        /// Invariant culture keeps the numeric suffix of generated row keys in plain digits
        /// whatever the user's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Created in BuildContent and reconfigured in every ApplyResult call, so BuildContent must
        /// run before any result is applied.
        /// </summary>
        private StatementGrid _grid;
        private const string ReportCode = "RptOpsCashVouchers";

        private const string KeyType = "voucherType";
        private const string KeyDetails = "details";
        private const string KeyColumns = "columns";

        private const string TypeAll = "all";
        private const string TypeReceipt = "2";
        private const string TypePayment = "1";

        private const string ColumnsBasic = "basic";
        private const string ColumnsFull = "full";

        private const string KeyDate = "Date";
        private const string KeyTypeName = "TypeName";
        private const string KeyUserName = "UserName";
        private const string KeyCashBox = "CashBoxName";
        private const string KeyLineCount = "LineCount";
        private const string KeyTotalAmount = "TotalAmount";
        private const string KeyReceipts = "Receipts";
        private const string KeyPayments = "Payments";
        private const string KeySignedNet = "SignedNet";
        private const string KeyAmount = "SbAmount";
        private const string KeyNotes = "SbNotes";

        public CashVoucherReportSurface(
            MelroliaReportHost host,
            ReportPermissions permissions)
            : base(
                host,
                permissions,
                UiStrings.OpsCashVouchersReportCode(),
                UiStrings.OpsCashVouchersGroupName())
        {
        }

        protected override string IdleTitle => UiStrings.OpsCashVouchersIdleTitle();
        protected override string NoDataTitle => UiStrings.OpsCashVouchersNoDataTitle();
        protected override string NoDataHint => UiStrings.OpsCashVouchersNoDataHint();
        protected override string LoadFailedMessage => UiStrings.OpsCashVouchersLoadFailed();

        protected override void ConfigureFilters(
            ReportFilterBar bar)
        {
            // The keys and default values registered here ("all" voucher type, details off, basic
            // columns) are the same UiStrings keys that LoadData, GetVoucherType and ExtraColumns
            // read back, so they must change together.
            bar
                .UseFiscalYear(UiStrings.MsgReportFiscalYear())
                .UseDateRange(ReportDateMode.Range, null)
                .UseCashBox(
                    allItemText: UiStrings.MsgReportCashBox(),
                    caption: UiStrings.MsgReportSpecificCashBox())
                .UseAccount(
                    allItemText: UiStrings.MsgReportAccount(),
                    caption: UiStrings.MsgReportSpecificCounterAccount(),
                    includeMainAccounts: true)
                .UseUser(
                    allItemText: UiStrings.MsgReportUser(),
                    caption: UiStrings.MsgReportSpecificUser())
                .AddChoice(
                    UiStrings.VoucherTypeKey(),
                    UiStrings.MsgReportVoucherTypeShort(),
                    new[]
                    {
                        ReportOptions.Item(
                            UiStrings.AllValue(),
                            UiStrings.MsgReportAllVoucherTypes()),
                        ReportOptions.Item(
                            UiStrings.ReceiptValue(),
                            UiStrings.MsgReportReceiptVouchers()),
                        ReportOptions.Item(
                            UiStrings.PaymentValue(),
                            UiStrings.MsgReportPaymentVouchers())
                    },
                    UiStrings.AllValue(),
                    UiStrings.MsgReportVoucherTypeScope(),
                    true)
                .AddToggle(
                    UiStrings.DetailsKey(),
                    UiStrings.MsgReportShowLineDetails(),
                    false,
                    UiStrings.MsgReportShowLineDetailsHint())
                .AddChoice(
                    UiStrings.ColumnsKey(),
                    UiStrings.MsgReportColumnsHint(),
                    new[]
                    {
                        ReportOptions.Item(
                            UiStrings.BasicValue(),
                            UiStrings.MsgReportColumnsBasic()),
                        ReportOptions.Item(
                            UiStrings.FullValue(),
                            UiStrings.MsgReportColumnsFull())
                    },
                    UiStrings.BasicValue(),
                    UiStrings.MsgReportColumnsScope(),
                    true);

            // Runs while the query is assembled and rewrites the captions shown for the two choice
            // filters before chips are built from them.
            bar.QueryBuilding +=
                query =>
                {
                    // A missing voucher-type choice falls back to the "all" value, which
                    // VoucherTypeTitle maps to an empty string.
                    string type = VoucherTypeTitle(
                        query.Choices.ContainsKey(UiStrings.VoucherTypeKey())
                            ? query.Choices[UiStrings.VoucherTypeKey()]
                            : UiStrings.AllValue());

                    // With no specific voucher type the caption stays empty; otherwise the filter
                    // label is prefixed to the type title, e.g. label + receipt-vouchers text.
                    query.ChoiceCaptions[UiStrings.VoucherTypeKey()] = type.Length == 0
                        ? string.Empty
                        : UiStrings.MsgReportFilterLabelVoucherType() + type;

                    // The column-set choice only changes the layout, so it gets an empty caption
                    // instead of a filter description.
                    query.ChoiceCaptions[UiStrings.ColumnsKey()] = string.Empty;
                };
        }

        protected override UIElement BuildContent()
        {
            // The code column shows voucher numbers and the caption column starts as the cash box;
            // ApplyResult switches the caption header to the account when line details are loaded.
            _grid = new StatementGrid
            {
                AllowSorting = true,
                // Voucher numbers are short; sizing the code column to them leaves
                // the caption room to breathe.
                CodeHeader = UiStrings.MsgReportVoucherNumber(),
                CodeWidth = 112,
                CaptionHeader = UiStrings.MsgReportCashBox(),
                CaptionMinWidth = 220
            };

            // Exposes the grid to the base class as the primary grid as well as returning it as
            // the surface content.
            PrimaryGrid = _grid;
            return _grid;
        }

        // -----------------------------------------------------------------
        // Query
        // -----------------------------------------------------------------

        protected override DueStatement LoadData(
            ReportQuery query,
            System.Threading.CancellationToken cancellationToken)
        {
            // The details toggle decides both which stored query runs and how every row and total
            // is shaped below, and it is carried in the payload so rendering and printing agree
            // with it.
            bool details = query.Toggle(UiStrings.DetailsKey(), false);

            var payload = new DueStatement { Details = details };

            // Receipt becomes 2, payment becomes 1 and any other choice becomes null, which is
            // passed straight through to the query.
            int? voucherType = GetVoucherType(query);
            int cashBoxAccountId = ReportQueryLookups.CashBoxAccountId(query);
            int counterAccountId = query.AccountId;

            string user = ReportQueryLookups.UserName(query);
            // A blank or whitespace user name is turned into null so the query receives no user
            // filter rather than an empty name.
            if (string.IsNullOrWhiteSpace(user))
            {
                user = null;
            }

            var reports = new OpsCashReports();
            // Ids of zero or less mean no specific cash box or counter account was chosen and are
            // passed as null; both dates are trimmed to their date part so the time of day never
            // narrows the range.
            DataTable table = details
                ? reports.GetVouchersDetails(
                    query.DateFrom.Date,
                    query.DateTo.Date,
                    voucherType,
                    user,
                    cashBoxAccountId > 0 ? cashBoxAccountId : (int?)null,
                    counterAccountId > 0 ? counterAccountId : (int?)null)
                : reports.GetVouchersRegister(
                    query.DateFrom.Date,
                    query.DateTo.Date,
                    voucherType,
                    user,
                    cashBoxAccountId > 0 ? cashBoxAccountId : (int?)null,
                    counterAccountId > 0 ? counterAccountId : (int?)null);

            // Cancellation is only observed after the query returns and again per row, so a
            // long-running query itself is not interrupted here.
            cancellationToken.ThrowIfCancellationRequested();

            // The raw table is stored before the empty check, so the print path receives the table
            // even when no grid rows are produced.
            payload.PrintTable = table;

            if (table == null || table.Rows.Count == 0)
            {
                return payload;
            }

            // Collects every amount shown in the grid so a single display format can be derived
            // from all of them; register rows add four values each, detail rows one.
            var amounts = new List<decimal>();

            decimal totalVoucherAmount = 0;
            decimal totalReceipts = 0;
            decimal totalPayments = 0;
            decimal totalNet = 0;

            decimal totalAmount = 0;

            int totalLineCount = 0;

            foreach (DataRow row in table.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Detail rows use the counter account name as the caption and register rows the
                // cash box name; every row is a leaf at level 0 and keeps its source DataRow in
                // Tag.
                var gridRow = new StatementRow(
                        StatementRowKind.Leaf,
                        details
                            ? RowValues.GetString(row, UiStrings.AccountNameField())
                            : RowValues.GetString(row, UiStrings.CashBoxNameField()),
                        0)
                    {
                        // Keys are numbered from the current row count before the row is added, so
                        // the first row gets prefix + "0", the third prefix + "2", and keys stay
                        // unique within one load.
                        Key = UiStrings.RowKeyPrefix() + payload.Rows.Count.ToString(Inv),
                        Code = RowValues.GetString(row, UiStrings.VoucherNumberField()),
                        Tag = row
                    };

                gridRow
                    .Set(UiStrings.MsgReportHeaderDate(), RowValues.GetNullableDate(row, UiStrings.DateField()))
                    .Set(UiStrings.MsgReportHeaderType(),
                         RowValues.GetString(row, UiStrings.TypeNameField()))
                    .Set(UiStrings.UserNameField(),
                         RowValues.GetString(row, UiStrings.UserNameField()));

                // Detail mode reads a single line amount and keeps the cash box as a separate
                // column because the caption is already taken by the account name.
                if (details)
                {
                    decimal amount = RowValues.GetDecimal(
                        row,
                        UiStrings.AmountField());

                    gridRow
                        .Set(
                            UiStrings.CashBoxNameField(),
                            RowValues.GetString(row, UiStrings.CashBoxNameField()))
                        .Set(UiStrings.AmountField(), amount)
                        .Set(
                            UiStrings.NotesField(),
                            RowValues.GetString(row, UiStrings.NotesField()));

                    amounts.Add(amount);
                    totalAmount += amount;
                }
                else
                {
                    // Register mode reads the voucher total, receipts, payments, signed net and
                    // line count, and accumulates each into its own grand total.
                    decimal voucherAmount = RowValues.GetDecimal(
                        row,
                        UiStrings.TotalAmountField());

                    decimal receipts = RowValues.GetDecimal(
                        row,
                        UiStrings.ReceiptsField());

                    decimal payments = RowValues.GetDecimal(
                        row,
                        UiStrings.PaymentsField());

                    decimal signedNet = RowValues.GetDecimal(
                        row,
                        UiStrings.SignedNetField());

                    int lines = RowValues.GetInt(
                        row,
                        UiStrings.LineCountField());

                    // The line count is stored as decimal so it goes through the same value path
                    // as the amounts; it is not added to the amounts list and so does not affect
                    // the amount format.
                    gridRow
                        .Set(UiStrings.LineCountField(), (decimal)lines)
                        .Set(
                            UiStrings.TotalAmountField(),
                            voucherAmount)
                        .Set(
                            UiStrings.ReceiptsField(),
                            receipts)
                        .Set(
                            UiStrings.PaymentsField(),
                            payments)
                        .Set(
                            UiStrings.SignedNetField(),
                            signedNet);

                    amounts.Add(voucherAmount);
                    amounts.Add(receipts);
                    amounts.Add(payments);
                    amounts.Add(signedNet);

                    totalVoucherAmount += voucherAmount;
                    totalReceipts += receipts;
                    totalPayments += payments;
                    totalNet += signedNet;
                    totalLineCount += lines;
                }

                payload.Rows.Add(gridRow);
            }

            // The format is chosen from all gathered values together, so one large or finely
            // fractional amount affects how every amount column displays.
            payload.Format =
                ReportAmountFormat.ForValues(
                    amounts);

            // The grand-total row is only built when at least one data row exists, because empty
            // results return earlier.
            payload.Total =
                new StatementRow(
                        StatementRowKind.Grand,
                        UiStrings.ItemCodeHeader(),
                        0)
                    {
                        Key = UiStrings.GrandTotalKey()
                    };

            // Detail totals carry only the summed line amount; for example lines of 100 and 250.5
            // give a total of 350.5.
            if (details)
            {
                payload.Total
                    .Set(
                        UiStrings.AmountField(),
                        totalAmount);
            }
            else
            {
                // Register totals sum each column over all vouchers, e.g. two vouchers with 3 and
                // 2 lines give a line-count total of 5.
                payload.Total
                    .Set(
                        UiStrings.LineCountField(),
                        (decimal)totalLineCount)
                    .Set(
                        UiStrings.TotalAmountField(),
                        totalVoucherAmount)
                    .Set(
                        UiStrings.ReceiptsField(),
                        totalReceipts)
                    .Set(
                        UiStrings.PaymentsField(),
                        totalPayments)
                    .Set(
                        UiStrings.SignedNetField(),
                        totalNet);
            }

            return payload;
        }

        protected override bool HasData(
            DueStatement result)
        {
            // A null result or one with no grid rows counts as no data, even when the stored print
            // table is non-null.
            return result != null
                && result.Rows.Count > 0;
        }

        protected override void ApplyResult(
            ReportQuery query,
            DueStatement result)
        {
            // Matches the caption column to what LoadData put in the row caption: account name for
            // details, cash box name for the register.
            _grid.CaptionHeader = result.Details
                ? UiStrings.MsgReportAccount()
                : UiStrings.MsgReportCashBox();

            _grid.AmountFormat = result.Format;

            // The grid column set depends on both the details flag from the loaded result and the
            // column choice read from the current query.
            _grid.SetColumns(
                Columns(
                    result.Details,
                    ExtraColumns(query)));

            // The total row is passed as a footer only when it exists and there are rows;
            // otherwise null is passed so no footer row is shown.
            _grid.SetRows(
                result.Rows,
                result.Total != null
                    && result.Rows.Count > 0
                    ? new[]
                    {
                        result.Total
                    }
                    : null);

            // The query's own filter chips are extended with one informational chip naming the
            // amount type, debit values for details and credit values for the register.
            var chips = query.BuildChips().ToList();

            chips.Add(
                new ReportChip(
                    UiStrings.MsgReportAmountType(),
                    string.Empty,
                    result.Details
                        ? UiStrings.MsgReportDebitValues()
                        : UiStrings.MsgReportCreditValues(),
                    ReportChipTone.Info));

            SetChips(chips);

            // Validation is always reset to empty after a successful apply.
            Shell.SetValidation(
                ReportValidationState.Empty);

            SetDynamicTitle(
                Title(result.Details));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // The builder reads the payload and query from the print request, not from the grid,
            // so printing reflects the data as it was loaded.
            return new DelegateReportPrintBuilder(
                (request, settings) =>
                {
                    var payload = request.Payload as DueStatement;
                    ReportQuery query = request.Query;

                    // Printing without a loaded DueStatement or without the query that produced it
                    // fails with an InvalidOperationException carrying the no-data message.
                    if (payload == null || query == null)
                    {
                        throw new InvalidOperationException(
                            MessageTexts.ReportNoData());
                    }

                    // The print context uses the detail or register title, a subtitle rebuilt from
                    // the query's filters and the query's dates, and it requests landscape with
                    // right-to-left column order.
                    var context =
                        new StandardGridPrintExportService.ReportContext
                        {
                            Code = UiStrings.OpsCashVouchersReportCode(),
                            Title = Title(payload.Details),
                            SubTitle = SubTitle(query, payload.Details),
                            DateFrom = query.DateFrom.Date,
                            DateTo = query.DateTo.Date,
                            PreferLandscape = true,
                            ForceRightToLeftColumnOrder = true,
                            ShowCompanyIdentity = true,
                            ShowCompanyLogo = true,
                            FooterNote =
                                UiStrings.MsgReportOpsCashVouchersFooter()
                        };

                    // The raw PrintTable is printed with the fixed print column list, so the
                    // on-screen column-set choice does not change the printout.
                    return ReportHelpers3.CreateGridReport(
                        context,
                        payload.PrintTable,
                        Columns(payload.Details),
                        settings,
                        MessageTexts.ReportNoData());
                });
        }

        protected override ReportOutputRequest BuildOutputRequest(
            ReportOutputAction action)
        {
            // The base request may be null; the analytical template and landscape are only applied
            // when a request exists.
            ReportOutputRequest request =
                base.BuildOutputRequest(action);

            if (request != null)
            {
                request.DefaultTemplate =
                    MelroliaPrintTemplate.Analytical;

                request.PreferLandscape = true;
            }

            return request;
        }

        /// <summary>
        /// Picks the detail or register title, used both for the on-screen dynamic title and for
        /// the print header.
        /// </summary>
        private static string Title(bool details)
        {
            return details
                ? UiStrings.MsgReportOpsCashVouchersDetailTitle()
                : UiStrings.MsgReportOpsCashVouchersTitle();
        }

        /// <summary>
        /// Builds the print subtitle as a list joined by the UI separator: the amount-type text
        /// always comes first, followed by voucher type, cash box, account and user labels only for
        /// the filters that have a value.
        /// </summary>
        private static string SubTitle(
            ReportQuery query,
            bool details)
        {
            // The detail/register amount-type wording here matches the chip added in ApplyResult.
            var parts = new List<string>
            {
                details
                    ? UiStrings.MsgReportDebitValues()
                    : UiStrings.MsgReportCreditValues()
            };

            string type =
                SelectedVoucherTypeTitle(query);

            if (!string.IsNullOrWhiteSpace(type))
            {
                parts.Add(
                    UiStrings.MsgReportFilterLabelVoucherType()
                    + type);
            }

            string cashBox =
                ReportQueryLookups.CashBoxName(query);

            if (!string.IsNullOrWhiteSpace(cashBox))
            {
                parts.Add(
                    UiStrings.MsgReportFilterLabelCashBox()
                    + cashBox);
            }

            // The account is listed only when an id above zero was chosen and a non-blank name is
            // available.
            if (query.AccountId > 0
                && !string.IsNullOrWhiteSpace(query.AccountName))
            {
                parts.Add(
                    UiStrings.MsgReportFilterLabelAccount()
                    + query.AccountName);
            }

            string user =
                ReportQueryLookups.UserName(query);

            if (!string.IsNullOrWhiteSpace(user))
            {
                parts.Add(
                    UiStrings.MsgReportFilterLabelUser()
                    + user);
            }

            return string.Join(
                UiStrings.MsgUiValueSeparator(),
                parts);
        }

        private static int? GetVoucherType(
            ReportQuery query)
        {
            // Reads the voucher-type choice with "all" as the default, then compares it ordinally
            // against the receipt and payment values.
            string selected =
                query.Choice(
                    UiStrings.VoucherTypeKey(),
                    UiStrings.AllValue());

            if (string.Equals(
                selected,
                UiStrings.ReceiptValue(),
                StringComparison.Ordinal))
            {
                return 2;
            }

            if (string.Equals(
                selected,
                UiStrings.PaymentValue(),
                StringComparison.Ordinal))
            {
                return 1;
            }

            // Covers "all" and any unrecognised value, so no voucher-type filter is applied.
            return null;
        }

        private static string SelectedVoucherTypeTitle(
            ReportQuery query)
        {
            return VoucherTypeTitle(
                query.Choice(
                    UiStrings.VoucherTypeKey(),
                    UiStrings.AllValue()));
        }

        /// <summary>
        /// Returns the display title for a specific voucher type, or an empty string for "all" or
        /// an unknown value; callers treat the empty string as no filter to show.
        /// </summary>
        private static string VoucherTypeTitle(string selected)
        {
            if (string.Equals(selected, UiStrings.ReceiptValue(), StringComparison.Ordinal))
            {
                return UiStrings.MsgReportReceiptVouchers();
            }

            if (string.Equals(selected, UiStrings.PaymentValue(), StringComparison.Ordinal))
            {
                return UiStrings.MsgReportPaymentVouchers();
            }

            return string.Empty;
        }

        private static bool ExtraColumns(
            ReportQuery query)
        {
            // Only the "full" choice, compared case-insensitively, turns on the extra register
            // columns; a missing choice defaults to basic.
            return string.Equals(
                query.Choice(
                    UiStrings.ColumnsKey(),
                    UiStrings.BasicValue()),
                UiStrings.FullValue(),
                StringComparison.OrdinalIgnoreCase);
        }

        // -----------------------------------------------------------------
        // Grid surface
        // -----------------------------------------------------------------

        private static IEnumerable<ReportColumnDefinition> Columns(
            bool details,
            bool allColumns)
        {
            // Defines the on-screen columns after the grid's built-in voucher-number and caption
            // columns; date and type always come first.
            yield return ReportColumnDefinition.Date(
                UiStrings.MsgReportHeaderDate(),
                UiStrings.MsgReportDateShort(),
                104);

            yield return new ReportColumnDefinition(
                    UiStrings.MsgReportHeaderType(),
                    UiStrings.MsgReportVoucherTypeShort(),
                    ReportColumnKind.Text)
                {
                    Width = 104,
                    MinWidth = 80,
                    PrintWeight = 0.85f
                };

            // Detail mode shows cash box, line amount, notes and user, then stops, so the
            // column-set choice never affects it.
            if (details)
            {
                yield return ReportColumnDefinition.Text(
                    UiStrings.CashBoxNameField(),
                    UiStrings.MsgReportCashBox(),
                    0.8);

                yield return ReportColumnDefinition.Amount(
                    UiStrings.AmountField(),
                    UiStrings.MsgReportAmountShort(),
                    width: 132);

                yield return ReportColumnDefinition.Text(
                    UiStrings.NotesField(),
                    UiStrings.MsgReportNotesShort(),
                    1);

                yield return ReportColumnDefinition.Text(
                    UiStrings.UserNameField(),
                    UiStrings.MsgReportUser(),
                    0.7);

                yield break;
            }

            yield return ReportColumnDefinition.Text(
                UiStrings.UserNameField(),
                UiStrings.MsgReportUser(),
                0.7);

            // The full column set adds line count and voucher total between user and the
            // receipts/payments/net amounts shown in every register layout.
            if (allColumns)
            {
                yield return new ReportColumnDefinition(
                        UiStrings.LineCountField(),
                        UiStrings.MsgReportLineCountShort(),
                        ReportColumnKind.Integer)
                    {
                        Width = 96,
                        MinWidth = 72,
                        ColorNegative = false,
                        PrintWeight = 0.6f
                    };

                yield return ReportColumnDefinition.Amount(
                    UiStrings.TotalAmountField(),
                    UiStrings.MsgReportTotalAmountShort(),
                    width: 132);
            }

            yield return ReportColumnDefinition.Amount(
                UiStrings.ReceiptsField(),
                UiStrings.MsgReportReceiptsShort(),
                width: 124);

            yield return ReportColumnDefinition.Amount(
                UiStrings.PaymentsField(),
                UiStrings.MsgReportPaymentsShort(),
                width: 124);

            yield return ReportColumnDefinition.Amount(
                UiStrings.SignedNetField(),
                UiStrings.MsgReportNetShort(),
                width: 128);
        }

        /// <summary>
        /// Print columns are fixed per mode and include the voucher number, cash box and account as
        /// ordinary data columns, because the printout is built from the raw DataTable rather than
        /// from StatementRows.
        /// </summary>
        private static List<
            StandardGridPrintExportService.GridColumnDefinition
        > Columns(bool details)
        {
            string format =
                MelroliaMoneyPrint.BaseColumnFormat;

            if (details)
            {
                return new List<
                    StandardGridPrintExportService.GridColumnDefinition
                >
                {
                    ReportHelpers3.CreateDateColumn(
                        UiStrings.DateField(),
                        UiStrings.MsgReportDateShort(),
                        0.9f),

                    ReportHelpers3.CreateTextColumn(
                        UiStrings.VoucherNumberField(),
                        UiStrings.MsgReportVoucherNumber(),
                        0.9f,
                        DevExpress.Utils.HorzAlignment.Near),

                    ReportHelpers3.CreateTextColumn(
                        UiStrings.TypeNameField(),
                        UiStrings.MsgReportVoucherTypeShort(),
                        0.85f,
                        DevExpress.Utils.HorzAlignment.Near),

                    ReportHelpers3.CreateTextColumn(
                        UiStrings.CashBoxNameField(),
                        UiStrings.MsgReportCashBox(),
                        1.3f,
                        DevExpress.Utils.HorzAlignment.Near),

                    ReportHelpers3.CreateTextColumn(
                        UiStrings.AccountNameField(),
                        UiStrings.MsgReportAccount(),
                        1.6f,
                        DevExpress.Utils.HorzAlignment.Near),

                    ReportHelpers3.CreateAmountColumn(
                        UiStrings.AmountField(),
                        UiStrings.MsgReportAmountShort(),
                        1.1f,
                        format),

                    ReportHelpers3.CreateTextColumn(
                        UiStrings.NotesField(),
                        UiStrings.MsgReportNotesShort(),
                        1.8f,
                        DevExpress.Utils.HorzAlignment.Near),

                    ReportHelpers3.CreateTextColumn(
                        UiStrings.UserNameField(),
                        UiStrings.MsgReportUser(),
                        1f,
                        DevExpress.Utils.HorzAlignment.Near)
                };
            }

            // The register printout starts with a serial-number column and always includes line
            // count and total amount, unlike the grid's basic column set.
            return new List<
                StandardGridPrintExportService.GridColumnDefinition
            >
            {
                ReportHelpers3.CreateSerialColumn(0.55f),

                ReportHelpers3.CreateTextColumn(
                    UiStrings.UserNameField(),
                    UiStrings.MsgReportUser(),
                    1f,
                    DevExpress.Utils.HorzAlignment.Near),

                ReportHelpers3.CreateDateColumn(
                    UiStrings.DateField(),
                    UiStrings.MsgReportDateShort(),
                    0.9f),

                ReportHelpers3.CreateTextColumn(
                    UiStrings.VoucherNumberField(),
                    UiStrings.MsgReportVoucherNumber(),
                    0.9f,
                    DevExpress.Utils.HorzAlignment.Near),

                ReportHelpers3.CreateTextColumn(
                    UiStrings.TypeNameField(),
                    UiStrings.MsgReportVoucherTypeShort(),
                    0.85f,
                    DevExpress.Utils.HorzAlignment.Near),

                ReportHelpers3.CreateTextColumn(
                    UiStrings.CashBoxNameField(),
                    UiStrings.MsgReportCashBox(),
                    1.3f,
                    DevExpress.Utils.HorzAlignment.Near),

                ReportHelpers3.CreateNumberColumn(
                    UiStrings.LineCountField(),
                    UiStrings.MsgReportLineCountShort(),
                    0.6f),

                ReportHelpers3.CreateAmountColumn(
                    UiStrings.TotalAmountField(),
                    UiStrings.MsgReportTotalAmountShort(),
                    1.1f,
                    format),

                ReportHelpers3.CreateAmountColumn(
                    UiStrings.ReceiptsField(),
                    UiStrings.MsgReportReceiptsShort(),
                    1f,
                    format),

                ReportHelpers3.CreateAmountColumn(
                    UiStrings.PaymentsField(),
                    UiStrings.MsgReportPaymentsShort(),
                    1f,
                    format),

                ReportHelpers3.CreateAmountColumn(
                    UiStrings.SignedNetField(),
                    UiStrings.MsgReportNetShort(),
                    1.05f,
                    format)
            };
        }
    }
    /// <summary>
    /// Plain holder for report-specific caption texts and a report code; it has no behaviour of its
    /// own.
    /// </summary>
    internal sealed class ReportCaptions
    {
        public string ReportCode;
        public string CaptionHeader;
        public string UnappliedColumn;
        public string UnappliedCaption;
        public string NetCaption;
        public string PaperTitle;
        public string DiwanPaperTitle;
        public string NotAgedCaption;
    }
    /// <summary>
    /// Mutable result holder for an account-based report: grid rows, a printable table, a total
    /// row, account and unapplied counts and totals, and a validation state that starts empty.
    /// </summary>
    internal sealed class VoucherReportResult
    {
        public readonly System.Collections.Generic.List<StatementRow> Rows =
            new System.Collections.Generic.List<StatementRow>();

        public DataTable PrintTable;
        /// <summary>
        /// Starts with a two-decimal amount format, so a result that never recomputes its format
        /// still displays amounts.
        /// </summary>
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public StatementRow Total;
        public int AccountCount;
        public int UnappliedCount;
        public decimal UnappliedTotal;
        public int NegativeNetCount;
        public bool Diwan;
        public bool HasNotAged;
        public ReportValidationState Validation =
            ReportValidationState.Empty;
        /// <summary>
        /// Starts with the default 30/60/90 day boundaries.
        /// </summary>
        public AgingBuckets Buckets = AgingBuckets.Default;
    }
    /// <summary>
    /// Value type describing three aging boundaries in days and building the captions for the four
    /// day ranges they define.
    /// </summary>
    internal struct AgingBuckets
    {
        /// <summary>
        /// Each access returns a fresh copy, so changing the boundaries of one copy never alters
        /// the default.
        /// </summary>
        public static AgingBuckets Default => new AgingBuckets { FirstBoundary = 30, SecondBoundary = 60, ThirdBoundary = 90 };

        public int FirstBoundary;
        public int SecondBoundary;
        public int ThirdBoundary;

        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// With the default boundaries the labels read: not-due text + "30"; days text + "31" +
        /// to-text + "60"; days text + "61" + to-text + "90"; and days text + "91" + days suffix
        /// for everything beyond.
        /// </summary>
        public string FirstRangeLabel => UiStrings.MsgReportAgingHeadNotDue() + FirstBoundary.ToString(Inv);
        /// <summary>
        /// Each later range starts one day after the previous boundary, so the ranges do not
        /// overlap as long as the boundaries increase.
        /// </summary>
        public string SecondRangeLabel => UiStrings.MsgReportAgingFieldDays() + (FirstBoundary + 1).ToString(Inv) + UiStrings.MsgReportHeaderTo() + SecondBoundary.ToString(Inv);
        public string ThirdRangeLabel => UiStrings.MsgReportAgingFieldDays() + (SecondBoundary + 1).ToString(Inv) + UiStrings.MsgReportHeaderTo() + ThirdBoundary.ToString(Inv);
        /// <summary>
        /// The last range is open-ended: it names only its starting day, one past ThirdBoundary.
        /// </summary>
        public string OverflowRangeLabel => UiStrings.MsgReportAgingFieldDays() + (ThirdBoundary + 1).ToString(Inv) + UiStrings.MsgReportAgingDaysSuffix();
    }
}
