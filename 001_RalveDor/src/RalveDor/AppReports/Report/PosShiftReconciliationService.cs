/*
 * Gathers a read-only reconciliation of a point-of-sale shift, or of a free date window, from
 * MySQL and returns it as DataTables for a report. BuildByShift and BuildByPeriod each settle a
 * half-open window; BuildSnapshot then runs every query (payments by method and cash box, ledger
 * totals, cash-box balances, link and count checks, diagnostics), and Recompute derives the
 * difference summary and a one-row header from that snapshot and the counted cash. Recompute only
 * reads the snapshot, so a caller can load once with BuildSnapshotByShift and recompute as the
 * counted amount changes. A shift id of 0 switches the payment and ledger queries from shift
 * filtering to user and cash-box filtering. The count checks return -1 instead of throwing, and
 * diagnostics report that as a failed check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Report
{
    /// <summary>
    /// Builds a dataset-only reconciliation snapshot and recomputes totals/variance in memory.
    /// No database writes are performed by this service.
    /// </summary>
    public sealed partial class PosShiftReconciliationService
    {
        /// <summary>
        /// Reads the shift row to get its window, user, main cash box, opening cash and status,
        /// then builds the full result. A shift with no close time is reconciled up to the current
        /// moment. Example: opened at 08:00, ClosedAt null, called at 14:30 gives the window
        /// [08:00, 14:30). Any failure inside the try, including the missing-shift exception, is
        /// logged and then rethrown unchanged.
        /// </summary>
        public PosShiftReconciliationResult BuildByShift(long shiftId, decimal countedCash, string notes)
        {
            // This check sits outside the try block, so an invalid id reaches the caller without
            // being logged.
            if (shiftId <= 0)
            {
                throw new ArgumentException("رقم الوردية غير صالح.", "shiftId");
            }

            try
            {
                // Calls the schema routines of the shift, multi-cash-box and payment-method
                // repositories before any query below reads their tables.
                EnsureSchema();

                PosShiftRecord meta = LoadShiftMeta(shiftId);
                if (meta == null)
                {
                    // Thrown inside the try, so a missing shift is logged by the catch block
                    // before it propagates.
                    throw new InvalidOperationException("الوردية غير موجودة في النظام.");
                }

                DateTime from = meta.OpenedAt;
                DateTime to = meta.ClosedAt.HasValue ? meta.ClosedAt.Value : DateTime.Now;
                // A close time equal to the open time would give an empty half-open window, so
                // that case also falls back to the current time.
                if (to <= from)
                {
                    to = DateTime.Now;
                }

                // The shift's stored status is passed through to diagnostics and the header;
                // BuildByPeriod passes a fixed marker in its place.
                return BuildResult(
                    shiftId,
                    from,
                    to,
                    meta.UserID,
                    meta.MainCashBoxID,
                    meta.OpeningCash,
                    countedCash,
                    meta.Status,
                    notes);
            }
            catch (Exception ex)
            {
                // Logs with the shift id as context; the bare throw that follows keeps the
                // original exception and its stack trace.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    "BuildByShift",
                    null,
                    "PosShiftReconciliationService",
                    "بناء بيانات تسوية الوردية",
                    null,
                    "ShiftID",
                    shiftId.ToString(CultureInfo.InvariantCulture),
                    MelroliaErrorSeverity.Error);
                throw;
            }
        }

        /// <summary>
        /// Builds the same result for a window with no shift, so shift id 0 is passed and the
        /// status is the marker "report_period", which ShiftStatusText turns into its own label. A
        /// userId or mainCashBoxId of 0 does not restrict the invoice-based queries; it widens them
        /// to any user or any cash box.
        /// </summary>
        public PosShiftReconciliationResult BuildByPeriod(
            DateTime from,
            DateTime to,
            int userId,
            int mainCashBoxId,
            decimal openingCash,
            decimal countedCash,
            string notes)
        {
            try
            {
                EnsureSchema();

                if (to <= from)
                {
                    // An empty or reversed window becomes the rest of the calendar day of from.
                    // Example: from at 10:15 and to at 09:00 give the window from 10:15 to the
                    // next midnight.
                    to = from.Date.AddDays(1);
                }

                return BuildResult(
                    0,
                    from,
                    to,
                    userId,
                    mainCashBoxId,
                    openingCash,
                    countedCash,
                    "report_period",
                    notes);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    "BuildByPeriod",
                    null,
                    "PosShiftReconciliationService",
                    "بناء بيانات تسوية الوردية",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                throw;
            }
        }

        /// <summary>
        /// Runs the full shift build only to read one number: GetDecimal on the header takes
        /// ExpectedCash from its first row. The expected cash is the opening cash plus the drawer
        /// movement and does not use the counted amount, so any preview value returns the same
        /// figure. Only the difference columns would change.
        /// </summary>
        public decimal CalculateExpectedCash(long shiftId, decimal countedCashForPreview)
        {
            PosShiftReconciliationResult result = BuildByShift(shiftId, countedCashForPreview, string.Empty);
            return GetDecimal(result.Header, "ExpectedCash");
        }

        /// <summary>
        /// Shared by the build entry points. BuildSnapshotByShift calls it directly because it does
        /// not go through BuildByShift.
        /// </summary>
        private static void EnsureSchema()
        {
            PosShiftService.EnsureSchema();
            InvoiceMultiCashBoxRepository.EnsureSchema();
            InvoicePaymentMethodRepository.EnsureSchema();
        }

        /// <summary>
        /// Joins the two stages: BuildSnapshot reads the database and Recompute does all of the
        /// arithmetic in memory.
        /// </summary>
        private PosShiftReconciliationResult BuildResult(
            long shiftId,
            DateTime from,
            DateTime to,
            int userId,
            int mainCashBoxId,
            decimal openingCash,
            decimal countedCash,
            string shiftStatus,
            string notes)
        {
            return Recompute(
                BuildSnapshot(shiftId, from, to, userId, mainCashBoxId, openingCash, shiftStatus),
                countedCash,
                notes);
        }

        /// <summary>
        /// Resolves the window the same way as BuildByShift but returns the raw snapshot. It is not
        /// wrapped in the logging try/catch, so its exceptions reach the caller unlogged. Pair it
        /// with Recompute to recalculate totals for different counted amounts without querying
        /// again.
        /// </summary>
        public PosShiftReconciliationSnapshot BuildSnapshotByShift(long shiftId)
        {
            if (shiftId <= 0)
            {
                throw new ArgumentException("رقم الوردية غير صالح.", "shiftId");
            }

            EnsureSchema();

            PosShiftRecord meta = LoadShiftMeta(shiftId);
            if (meta == null)
            {
                throw new InvalidOperationException("الوردية غير موجودة في النظام.");
            }

            DateTime from = meta.OpenedAt;
            DateTime to = meta.ClosedAt.HasValue ? meta.ClosedAt.Value : DateTime.Now;
            if (to <= from)
            {
                to = DateTime.Now;
            }

            return BuildSnapshot(
                shiftId,
                from,
                to,
                meta.UserID,
                meta.MainCashBoxID,
                meta.OpeningCash,
                meta.Status);
        }

        /// <summary>
        /// The order of the steps matters. The drawer query needs the cash-box ids found in the
        /// payment summary, and BuildDiagnostics needs the payment and ledger tables plus every
        /// count computed before it. Each Load or Get method opens its own DatabaseAccess block, so
        /// the parts of the snapshot are read one after another in separate queries.
        /// </summary>
        private PosShiftReconciliationSnapshot BuildSnapshot(
            long shiftId,
            DateTime from,
            DateTime to,
            int userId,
            int mainCashBoxId,
            decimal openingCash,
            string shiftStatus)
        {
            var snapshot = new PosShiftReconciliationSnapshot
            {
                ShiftID = shiftId,
                From = from,
                To = to,
                UserID = userId,
                MainCashBoxID = mainCashBoxId,
                OpeningCash = openingCash,
                ShiftStatus = shiftStatus
            };

            snapshot.PaymentSummary = LoadPaymentSummary(shiftId, from, to, userId, mainCashBoxId);
            snapshot.LedgerSummary = LoadLedgerSummary(shiftId, from, to, userId, mainCashBoxId);
            // Drawer movement covers the main cash box and every cash box that appears on a cash
            // row of the payment summary just loaded.
            snapshot.DrawerMovement = LoadDrawerMovementSummary(
                from,
                to,
                GetCashMethodIds(mainCashBoxId, snapshot.PaymentSummary));
            // These four counts use -1 for a failed query. BuildDiagnostics turns that into a
            // warning, and BuildHeader shows it as 0.
            snapshot.MissingShiftLinks = GetMissingShiftCount(shiftId, from, to, userId, mainCashBoxId);
            snapshot.MissingInvoiceShiftLinks = GetMissingInvoiceShiftCount(shiftId, from, to, userId, mainCashBoxId);
            snapshot.InvoicesWithoutPaymentSplits = GetCashInvoicesWithoutSplits(from, to, userId, mainCashBoxId);
            snapshot.SavedCountRows = GetSavedCountRows(shiftId);
            snapshot.Diagnostics = BuildDiagnostics(
                shiftId,
                from,
                to,
                userId,
                mainCashBoxId,
                snapshot.PaymentSummary,
                snapshot.LedgerSummary,
                shiftStatus,
                snapshot.MissingShiftLinks,
                snapshot.MissingInvoiceShiftLinks,
                snapshot.InvoicesWithoutPaymentSplits,
                snapshot.SavedCountRows);
            // Names are resolved last. A lookup that fails gives an empty name rather than an
            // exception, so it cannot stop the snapshot.
            snapshot.UserName = ResolveUserName(userId);
            snapshot.MainCashBoxName = ResolveAccountName(mainCashBoxId);
            return snapshot;
        }

        /// <summary>
        /// Runs entirely in memory. The snapshot's tables are assigned by reference, so every
        /// result built from the same snapshot shares them and a change to one table shows in all
        /// of those results. The difference summary is built first because the header reads its
        /// expected-cash and difference rows by item name. A null snapshot throws
        /// ArgumentNullException.
        /// </summary>
        public PosShiftReconciliationResult Recompute(PosShiftReconciliationSnapshot snapshot, decimal countedCash, string notes)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }

            var result = new PosShiftReconciliationResult();
            result.PaymentSummary = snapshot.PaymentSummary;
            result.LedgerSummary = snapshot.LedgerSummary;
            result.DrawerMovement = snapshot.DrawerMovement;
            result.Diagnostics = snapshot.Diagnostics;
            result.DifferenceSummary = BuildDifferenceSummary(
                snapshot.PaymentSummary,
                snapshot.LedgerSummary,
                snapshot.DrawerMovement,
                snapshot.OpeningCash,
                countedCash);
            result.Header = BuildHeader(snapshot, countedCash, notes, result.DifferenceSummary);
            return result;
        }

        /// <summary>
        /// Flattens the snapshot into a one-row table for the report header. Rows.Add matches
        /// values to columns by position, so a column that is added or moved must be mirrored at
        /// the same place in the value list further down.
        /// </summary>
        private DataTable BuildHeader(PosShiftReconciliationSnapshot snapshot, decimal countedCash, string notes, DataTable differenceSummary)
        {
            long shiftId = snapshot.ShiftID;
            DateTime from = snapshot.From;
            DateTime to = snapshot.To;
            int userId = snapshot.UserID;
            int mainCashBoxId = snapshot.MainCashBoxID;
            decimal openingCash = snapshot.OpeningCash;
            string shiftStatus = snapshot.ShiftStatus;
            DataTable paymentSummary = snapshot.PaymentSummary;
            DataTable diagnostics = snapshot.Diagnostics;

            var t = new DataTable("PosShiftReconciliationHeader");
            t.Columns.Add("ShiftID", typeof(long));
            t.Columns.Add("OpenedAt", typeof(DateTime));
            t.Columns.Add("ClosedAt", typeof(DateTime));
            t.Columns.Add("UserID", typeof(int));
            t.Columns.Add("UserName", typeof(string));
            t.Columns.Add("MainCashBoxID", typeof(int));
            t.Columns.Add("MainCashBoxName", typeof(string));
            t.Columns.Add("OpeningCash", typeof(decimal));
            t.Columns.Add("CountedCash", typeof(decimal));
            t.Columns.Add("ExpectedCash", typeof(decimal));
            t.Columns.Add("DifferenceAmount", typeof(decimal));
            t.Columns.Add("ShiftStatus", typeof(string));
            t.Columns.Add("Notes", typeof(string));
            t.Columns.Add("TotalInvoices", typeof(int));
            t.Columns.Add("PaidInvoices", typeof(int));
            t.Columns.Add("TotalReturns", typeof(decimal));
            t.Columns.Add("PeriodSales", typeof(decimal));
            t.Columns.Add("GeneratedAt", typeof(DateTime));
            t.Columns.Add("MissingShiftLinks", typeof(int));
            t.Columns.Add("MissingInvoiceShiftLinks", typeof(int));
            t.Columns.Add("CashInvoicesWithoutSplit", typeof(int));
            t.Columns.Add("ReturnInvoices", typeof(int));
            t.Columns.Add("ReturnTotal", typeof(decimal));
            t.Columns.Add("SavedCountRows", typeof(int));
            t.Columns.Add("DiagnosticProblems", typeof(int));

            // Each of these reads a difference-summary row by its exact item name, compared
            // case-insensitively. Renaming an item in BuildDifferenceSummary without changing it
            // here silently gives 0.
            decimal expectedCash = GetDecimalFromRows(differenceSummary, "الرصيد المتوقع");
            decimal differenceAmount = GetDecimalFromRows(differenceSummary, "الفرق");
            decimal cashSales = GetDecimalFromRows(differenceSummary, "مبيعات نقدية حسب الفترة");
            decimal creditSales = GetDecimalFromRows(differenceSummary, "مبيعات آجلة");
            decimal ledgerDifference = GetDecimalFromRows(differenceSummary, "موقف الجرد");
            int totalInvoices = 0;
            int paidInvoices = 0;
            int returnInvoices = 0;

            // Every row's InvoicesCount is added to one total, and only the rows flagged IsCash
            // are added to the other. In the payment query InvoicesCount counts invoices only for
            // the cash method, so it is non-zero only on cash rows.
            if (paymentSummary != null)
            {
                foreach (DataRow row in paymentSummary.Rows)
                {
                    // GetInt raises a user-facing missing-column error when the table lacks this
                    // column; it does not return 0 in that case.
                    int cnt = GetInt(row, "InvoicesCount");
                    paidInvoices += cnt;
                    if (GetBool(row, "IsCash"))
                    {
                        totalInvoices += cnt;
                    }
                    returnInvoices += GetInt(row, "ReturnInvoices");
                }
            }

            // Any diagnostic whose status is not OK, compared case-insensitively, counts as one
            // problem, so each WARN row adds one.
            int problems = 0;
            if (diagnostics != null)
            {
                foreach (DataRow row in diagnostics.Rows)
                {
                    if (!string.Equals(GetString(row, "Status"), "OK", StringComparison.OrdinalIgnoreCase))
                    {
                        problems++;
                    }
                }
            }

            // A negative count marks a failed check. The header shows it as 0, and the diagnostics
            // table carries the failure message.
            int missingShiftLinks = snapshot.MissingShiftLinks < 0 ? 0 : snapshot.MissingShiftLinks;
            int missingInvoiceShifts = snapshot.MissingInvoiceShiftLinks < 0 ? 0 : snapshot.MissingInvoiceShiftLinks;
            int cashInvoicesWithoutSplit = snapshot.InvoicesWithoutPaymentSplits < 0 ? 0 : snapshot.InvoicesWithoutPaymentSplits;
            int savedCountRows = snapshot.SavedCountRows < 0 ? 0 : snapshot.SavedCountRows;

            // The DateTime.Now in this list stamps when the header was computed, so each Recompute
            // call gets its own time.
            t.Rows.Add(
                shiftId,
                from,
                to,
                userId,
                snapshot.UserName ?? string.Empty,
                mainCashBoxId,
                snapshot.MainCashBoxName ?? string.Empty,
                openingCash,
                countedCash,
                expectedCash,
                differenceAmount,
                shiftStatus ?? string.Empty,
                notes ?? string.Empty,
                totalInvoices,
                paidInvoices,
                cashSales,
                creditSales,
                DateTime.Now,
                missingShiftLinks,
                missingInvoiceShifts,
                cashInvoicesWithoutSplit,
                returnInvoices,
                ledgerDifference,
                savedCountRows,
                problems);

            return t;
        }

        /// <summary>
        /// Groups posted journal entries of sale invoices by recognized payment method and cash
        /// box. Each row carries the IsCash flag, the amount, and the invoice and return counts
        /// used by the header, the drawer id list, the difference summary and diagnostics.
        /// </summary>
        private DataTable LoadPaymentSummary(long shiftId, DateTime from, DateTime to, int userId, int mainCashBoxId)
        {
            var dt = new DataTable("PosReconciliationPaymentSummary");
            // The inner CASE folds several type keys into the three methods 'cash', 'bank_card'
            // and 'credit_customer'. Any other key passes through as it is, and a NULL key becomes
            // an empty string.
            using (var db = new DatabaseAccess())
            {
                // Journal entries are joined to every qualifying detail line, so one entry
                // contributes once per line to the sums. COUNT(DISTINCT InvoiceID) is not affected
                // by that repetition. LineNetTotal scales the line's RowTotal by RemainingAmount /
                // TotalAfterDiscount. Example: NetTotal 100, RowTotal 40, RemainingAmount 50 and
                // TotalAfterDiscount 200 give 100 - 40 + 40 * 0.25 = 70. When TotalAfterDiscount
                // is 0 or less, NetTotal is used unchanged, which avoids dividing by zero. The
                // window is half-open: from <= Date < to. In shift mode only inv.ShiftId filters.
                // In period mode a zero user or main cash box means "any" for the invoice filters.
                // The last condition also treats a zero main cash box as "any"; otherwise the
                // entry's cash box must equal @MainCashBoxId exactly.
                db.GetData(
                    @"
SELECT
    COALESCE(RecognizedPaymentMethod, '') AS PaymentMethod,
    CashBoxId,
    (RecognizedPaymentMethod = 'cash') AS IsCash,
    COALESCE(SUM(LineNetTotal), 0) AS Amount,
    COUNT(DISTINCT CASE
               WHEN RecognizedPaymentMethod = 'cash' THEN InvoiceID
               ELSE NULL
           END) AS InvoicesCount,
    COALESCE(SUM(CASE
                WHEN RecognizedPaymentMethod = 'cash' THEN LineNetTotal
                ELSE 0
            END), 0) AS InvoicesTotal,
    COUNT(DISTINCT InvoiceID) AS AllPaidInvoicesCount,
    COALESCE(SUM(LineNetTotal), 0) AS AllPaidInvoicesTotal,
    COUNT(DISTINCT CASE
               WHEN InvoiceTypeKey LIKE '%return%' THEN InvoiceID
               ELSE NULL
           END) AS ReturnInvoices,
    COALESCE(SUM(CASE
                WHEN InvoiceTypeKey LIKE '%return%' THEN LineNetTotal
                ELSE 0
            END), 0) AS ReturnsTotal
FROM
(
SELECT
    me.InvoiceID_FK AS InvoiceID,
    inv.TypeKey AS InvoiceTypeKey,
    inv.PaymentMethodTypeKey AS PaymentMethodKey,
    CASE
        WHEN me.TypeKey = 'cash' THEN 'cash'
        WHEN me.TypeKey IN ('bank_card','card','network_card','credit_card','mastercard','visa') THEN 'bank_card'
        WHEN me.TypeKey IN ('credit_customer','payment_later','deferred_payment','on_credit','credit') THEN 'credit_customer'
        ELSE COALESCE(me.TypeKey, '')
    END AS RecognizedPaymentMethod,
    me.CashBox_ID_FK AS CashBoxId,
    me.ShiftID_FK AS ShiftID,
    d.DetailID AS InvoiceDetailID,
    COALESCE(d.OrderTakerUserID_FK, inv.OrderTakerUserID_FK, 0) AS OrderTakerUserID,
    me.NetTotal AS TotalAfterVat,
    CASE
        WHEN inv.TotalAfterDiscount > 0 THEN me.NetTotal - d.RowTotal + d.RowTotal * (inv.RemainingAmount / inv.TotalAfterDiscount)
        ELSE me.NetTotal
    END AS LineNetTotal
FROM tb_acct_journal_entries me
INNER JOIN tb_invoice_header inv ON inv.InvoiceID = me.InvoiceID_FK
INNER JOIN tb_invoice_detail d ON d.InvoiceID_FK = inv.InvoiceID
WHERE me.Status = 'posted' AND me.IsDeleted = 0
  AND inv.InvoiceRemoved = 0

  AND (
        (d.RowTypeKey IN ('RowTypeSelloff','RowTypeSell') OR d.RowTypeKey IS NULL)
        AND d.Removed = 0
    )

  AND me.Date >= @FromDate
  AND me.Date < @ToDate
  AND COALESCE(me.InvoiceID_FK,0) > 0
  AND (@ShiftID = 0 OR inv.ShiftId = @ShiftID)
  AND (@ShiftID <> 0 OR @UserId = 0 OR inv.BranchUser_ID_FK = @UserId)
  AND (@ShiftID <> 0 OR @MainCashBoxId = 0 OR inv.MainCashBox_ID_FK = @MainCashBoxId)
  AND (@ShiftID <> 0 OR @MainCashBoxId = 0 OR me.CashBox_ID_FK = @MainCashBoxId)
) x
GROUP BY RecognizedPaymentMethod, CashBoxId;
",
                    new MySqlParameter[]
                    {
                        new MySqlParameter("@ShiftID", shiftId),
                        new MySqlParameter("@FromDate", from),
                        new MySqlParameter("@ToDate", to),
                        new MySqlParameter("@UserId", userId),
                        new MySqlParameter("@MainCashBoxId", mainCashBoxId)
                    },
                    dt);
            }

            // Replaces the raw method keys with the text from MethodKindText after loading. The
            // column's ReadOnly flag is lifted for the loop and then set back to its earlier
            // value, and only values that change are written. Cash detection elsewhere uses the
            // IsCash column, so rewriting this text does not change which rows count as cash.
            if (dt.Columns.Contains("PaymentMethod"))
            {
                DataColumn paymentMethodColumn = dt.Columns["PaymentMethod"];
                bool readOnly = paymentMethodColumn.ReadOnly;
                paymentMethodColumn.ReadOnly = false;
                foreach (DataRow row in dt.Rows)
                {
                    // DBNull becomes an empty string so MethodKindText always receives a string.
                    string rawMethod = row["PaymentMethod"] == DBNull.Value
                        ? string.Empty
                        : Convert.ToString(row["PaymentMethod"]);
                    string normalizedMethod = InvoicePaymentMethodRepository.MethodKindText(rawMethod);
                    if (!string.Equals(normalizedMethod, rawMethod, StringComparison.Ordinal))
                    {
                        row["PaymentMethod"] = normalizedMethod;
                    }
                }
                paymentMethodColumn.ReadOnly = readOnly;
            }

            return dt;
        }

        /// <summary>
        /// Concatenates LedgerBase, the posted-entry condition for alias me, and the window, filter
        /// and grouping text. The appended part starts with AND, so the first two pieces must leave
        /// the query inside a WHERE clause. Rows are grouped by order-taker user. The window and
        /// the shift-versus-period switch match the payment query, but there is no filter on the
        /// entry's own cash box. BuildDifferenceSummary sums PostedSalesTotal from these rows.
        /// </summary>
        private DataTable LoadLedgerSummary(long shiftId, DateTime from, DateTime to, int userId, int mainCashBoxId)
        {
            var dt = new DataTable("PosReconciliationLedgerSummary");
            using (var db = new DatabaseAccess())
            {
                db.GetData(
                    PosShiftReconciliationSql.LedgerBase +
                    PostedEntriesSqlFilter.Condition("me") +
                    @"
  AND me.Date >= @FromDate
  AND me.Date < @ToDate
  AND (@ShiftID = 0 OR inv.ShiftId = @ShiftID)
  AND (@ShiftID <> 0 OR @UserId = 0 OR inv.BranchUser_ID_FK = @UserId)
  AND (@ShiftID <> 0 OR @MainCashBoxId = 0 OR inv.MainCashBox_ID_FK = @MainCashBoxId)
GROUP BY d.OrderTakerUserID_FK
ORDER BY d.OrderTakerUserID_FK;
",
                    new MySqlParameter[]
                    {
                        new MySqlParameter("@ShiftID", shiftId),
                        new MySqlParameter("@FromDate", from),
                        new MySqlParameter("@ToDate", to),
                        new MySqlParameter("@UserId", userId),
                        new MySqlParameter("@MainCashBoxId", mainCashBoxId)
                    },
                    dt);
            }

            return dt;
        }

        /// <summary>
        /// Collects distinct positive cash-box ids: the main box first when it is set, then each
        /// box on a cash row of the payment summary. Example: main box 12 with cash rows for boxes
        /// 12 and 15 gives [12, 15]. Non-cash rows, deleted rows and ids of 0 or less are skipped.
        /// </summary>
        private static List<int> GetCashMethodIds(int mainCashBoxId, DataTable paymentSummary)
        {
            var ids = new List<int>();
            if (mainCashBoxId > 0)
            {
                ids.Add(mainCashBoxId);
            }

            if (paymentSummary != null)
            {
                foreach (DataRow row in paymentSummary.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted || !GetBool(row, "IsCash"))
                    {
                        continue;
                    }

                    int accountId = GetInt(row, "CashBoxId");
                    if (accountId > 0 && !ids.Contains(accountId))
                    {
                        ids.Add(accountId);
                    }
                }
            }

            return ids;
        }

        /// <summary>
        /// The columns are declared before any query, so an empty id list returns a table with the
        /// full schema but no rows. BuildDifferenceSummary then sees zero movement, and the
        /// expected cash equals the opening amount.
        /// </summary>
        private DataTable LoadDrawerMovementSummary(DateTime from, DateTime to, List<int> cashMethodIds)
        {
            var dt = new DataTable("PosReconciliationDrawerMovement");
            dt.Columns.Add("CashBoxId", typeof(int));
            dt.Columns.Add("CashBoxName", typeof(string));
            dt.Columns.Add("BalanceBeforeFrom", typeof(decimal));
            dt.Columns.Add("MovementInPeriod", typeof(decimal));
            dt.Columns.Add("BalanceAtTo", typeof(decimal));
            dt.Columns.Add("EntriesCount", typeof(int));

            if (cashMethodIds == null || cashMethodIds.Count == 0)
            {
                return dt;
            }

            // The ids come from GetCashMethodIds as ints, and the early return above means the
            // list has at least one id, so the IN clause is never empty.
            string idsSql = string.Join(",", cashMethodIds);
            using (var db = new DatabaseAccess())
            {
                // All three balances come from one pass over entries dated before @ToDate, so for
                // each box BalanceAtTo equals BalanceBeforeFrom plus MovementInPeriod. Example: a
                // net debit of 500 before the window and 120 inside it give 500, 120 and 620. Only
                // accounts that are not deleted and have one of the listed type codes appear, so
                // an id in the list can yield no row.
                db.GetData(
                    @"
SELECT
    a.AccountID AS CashBoxId,
    a.AccountArabicName AS CashBoxName,
    COALESCE(SUM(CASE WHEN me.Date < @FromDate THEN me.Debit - me.Credit ELSE 0 END), 0) AS BalanceBeforeFrom,
    COALESCE(SUM(CASE WHEN me.Date >= @FromDate AND me.Date < @ToDate THEN me.Debit - me.Credit ELSE 0 END), 0) AS MovementInPeriod,
    COALESCE(SUM(CASE WHEN me.Date < @ToDate THEN me.Debit - me.Credit ELSE 0 END), 0) AS BalanceAtTo,
    COUNT(CASE WHEN me.Date >= @FromDate AND me.Date < @ToDate THEN 1 ELSE NULL END) AS EntriesCount
FROM tb_account a
LEFT JOIN tb_acct_journal_entries me ON me.CashBox_ID_FK = a.AccountID
    AND me.Date < @ToDate
WHERE a.AccountID IN (" + idsSql + @")
  AND a.IsDeleted = 0
  AND a.AccountType IN ('0101', '0102', '0103', '0104')" +
                    PostedEntriesSqlFilter.Clause("me") +
                    @"
GROUP BY a.AccountID, a.AccountArabicName
ORDER BY a.AccountArabicName;
",
                    new MySqlParameter[]
                    {
                        new MySqlParameter("@FromDate", from),
                        new MySqlParameter("@ToDate", to)
                    },
                    dt);
            }

            return dt;
        }

        /// <summary>
        /// Turns the three tables into named rows. Each payment-summary row adds its amount to the
        /// overall total and to the cash or non-cash bucket, chosen by IsCash. Example: cash 300
        /// and card 200 give cash 300, non-cash 200 and total 500; with a ledger total of 480 the
        /// last row shows 20.
        /// </summary>
        private DataTable BuildDifferenceSummary(
            DataTable paymentSummary,
            DataTable ledgerSummary,
            DataTable drawerMovement,
            decimal openingCash,
            decimal countedCash)
        {
            var dt = new DataTable("PosReconciliationDifferenceSummary");
            dt.Columns.Add("ItemName", typeof(string));
            dt.Columns.Add("Amount", typeof(decimal));
            dt.Columns.Add("Notes", typeof(string));

            decimal cashInvoices = 0m;
            decimal creditInvoices = 0m;
            decimal paymentVouchers = 0m;

            if (paymentSummary != null)
            {
                foreach (DataRow row in paymentSummary.Rows)
                {
                    decimal amount = GetDecimal(row, "Amount");
                    paymentVouchers += amount;
                    if (GetBool(row, "IsCash"))
                    {
                        cashInvoices += amount;
                    }
                    else
                    {
                        creditInvoices += amount;
                    }
                }
            }

            decimal ledgerTotal = 0m;
            if (ledgerSummary != null)
            {
                foreach (DataRow row in ledgerSummary.Rows)
                {
                    ledgerTotal += GetDecimal(row, "PostedSalesTotal");
                }
            }

            decimal balanceBeforeFrom = 0m;
            decimal movementInPeriod = 0m;
            decimal balanceAtTo = 0m;
            // Amounts from every listed cash box are added together. With several boxes, the
            // expected cash therefore covers all of them against a single opening amount.
            if (drawerMovement != null && drawerMovement.Rows.Count > 0)
            {
                foreach (DataRow row in drawerMovement.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    balanceBeforeFrom += GetDecimal(row, "BalanceBeforeFrom");
                    movementInPeriod += GetDecimal(row, "MovementInPeriod");
                    balanceAtTo += GetDecimal(row, "BalanceAtTo");
                }
            }

            // Expected cash is the opening amount plus the drawer movement within the window.
            // The balance from before the window is not added, since the opening amount stands
            // for it. Example: opening 200 and movement 120 give 320; counting 300 gives a
            // difference of -20, so a negative difference means less cash was counted than
            // expected.
            decimal calculatedExpectedCash = openingCash + movementInPeriod;

            // The rows are added in the order the report shows them. BuildHeader finds rows by
            // ItemName rather than by position, so reordering them is harmless there but renaming
            // them is not.
            dt.Rows.Add("الرصيد الافتتاحي", openingCash, "");
            dt.Rows.Add("رصيد الصندوق قبل الفترة", balanceBeforeFrom, "");
            dt.Rows.Add("حركة الصندوق خلال الفترة", movementInPeriod, "");
            dt.Rows.Add("رصيد الصندوق في نهاية الفترة", balanceAtTo, "");
            dt.Rows.Add("الرصيد المتوقع", calculatedExpectedCash, "");
            dt.Rows.Add("النقدية الفعلية", countedCash, "");
            dt.Rows.Add("الفرق", countedCash - calculatedExpectedCash, "");
            dt.Rows.Add("مبيعات نقدية حسب الفترة", cashInvoices, "فواتير بيع");
            // Compares the drawer's closing balance, which includes the balance from before the
            // window, with the cash sales inside the window.
            dt.Rows.Add("فرق الصندوق عن المبيعات النقدية", balanceAtTo - cashInvoices, "فواتير بيع");
            dt.Rows.Add("مبيعات آجلة", creditInvoices, "بطاقة وآجل");
            dt.Rows.Add("إجمالي المبيعات", paymentVouchers, "فواتير بيع");
            dt.Rows.Add("الصافي المحاسبي", ledgerTotal, "فواتير بيع");
            dt.Rows.Add("موقف الجرد", paymentVouchers - ledgerTotal, "فواتير بيع");

            return dt;
        }

        /// <summary>
        /// Produces rows of Status, CheckName and Details, and BuildHeader counts every row that is
        /// not OK. Some checks add no row at all: the match row appears only when there are payment
        /// rows and the total difference is within 0.01, and a journal-link success row appears
        /// only in shift mode.
        /// </summary>
        private DataTable BuildDiagnostics(
            long shiftId,
            DateTime from,
            DateTime to,
            int userId,
            int mainCashBoxId,
            DataTable paymentSummary,
            DataTable ledgerSummary,
            string shiftStatus,
            int missingShiftLinks,
            int missingInvoiceShifts,
            int cashInvoicesWithoutSplit,
            int savedCountRows)
        {
            var dt = new DataTable("PosReconciliationDiagnostics");
            dt.Columns.Add("Status", typeof(string));
            dt.Columns.Add("CheckName", typeof(string));
            dt.Columns.Add("Details", typeof(string));

            AddDiagnostic(dt, "OK", "Read-only dataset", "لا توجد عمليات حفظ أو ترحيل أو حذف؛ البيانات قابلة للتحديث في معاينة التقرير.");

            // Only the open status, compared case-insensitively, gives a warning. Any other
            // status, including the period marker, is reported as closed.
            bool shiftOpen = string.Equals(shiftStatus, PosShiftService.StatusOpen, StringComparison.OrdinalIgnoreCase);
            AddDiagnostic(
                dt,
                shiftOpen ? "WARN" : "OK",
                "Shift closed and posted",
                shiftOpen ? "الوردية ليست مغلقة ومرحلة؛ تحذير إشغال." : "الوردية مغلقة ومرحّلة محاسبياً.");

            int paymentRows = paymentSummary == null ? 0 : paymentSummary.Rows.Count;
            if (paymentRows == 0)
            {
                AddDiagnostic(dt, "WARN", "Payment summary", "لم يتم العثور على مدفوعات ضمن الفترة المحددة.");
            }
            else
            {
                AddDiagnostic(dt, "OK", "Payment methods found", "عدد طرق الدفع: " + paymentRows.ToString(CultureInfo.InvariantCulture));
            }

            // For each payment row, the ledger amount is the PostedSalesTotal of the ledger row
            // with the same CashBoxId, or 0 when none matches. A difference above 0.01 in either
            // direction adds a warning for that row. The signed sum decides the overall match row,
            // so +5 on one box and -5 on another give two warnings and also the match message.
            decimal totalDifference = 0m;
            if (paymentSummary != null)
            {
                foreach (DataRow row in paymentSummary.Rows)
                {
                    int cashBoxId = GetInt(row, "CashBoxId");
                    decimal paymentAmount = GetDecimal(row, "Amount");
                    decimal ledgerAmount = GetReturnMetricForAccount(ledgerSummary, cashBoxId);
                    decimal difference = paymentAmount - ledgerAmount;
                    totalDifference += difference;
                    if (Math.Abs(difference) > 0.01m)
                    {
                        AddDiagnostic(
                            dt,
                            "WARN",
                            "Payment vs ledger difference",
                            "الصندوق: " + GetString(row, "CashBoxName") +
                            " | المدفوعات: " + MoneyText(paymentAmount) +
                            " | القيود: " + MoneyText(ledgerAmount) +
                            " | الفرق: " + MoneyText(difference));
                    }
                }
            }

            if (Math.Abs(totalDifference) <= 0.01m && paymentRows > 0)
            {
                AddDiagnostic(dt, "OK", "Payment vs ledger match", "المدفوعات مطابقة للقيود المحاسبية.");
            }

            // A negative count means the query failed and was logged. In period mode
            // GetMissingShiftCount returns 0 without querying, and then no row is added.
            if (missingShiftLinks < 0)
            {
                AddDiagnostic(dt, "WARN", "Missing journal ShiftID_FK", "تعذر تنفيذ الفحص؛ راجع سجل الأخطاء.");
            }
            else if (missingShiftLinks > 0)
            {
                AddDiagnostic(dt, "WARN", "Missing journal ShiftID_FK", "يوجد " + missingShiftLinks.ToString(CultureInfo.InvariantCulture) + " قيد يومية ضمن الفترة بدون ShiftID_FK.");
            }
            else if (shiftId > 0)
            {
                AddDiagnostic(dt, "OK", "Journal shift links", "جميع قيود الفترة مرتبطة بالوردية.");
            }

            // Unlike the journal check, a count of zero here reports success in both modes,
            // because the invoice query also runs without a shift.
            if (missingInvoiceShifts < 0)
            {
                AddDiagnostic(dt, "WARN", "Missing invoice ShiftId", "تعذر تنفيذ الفحص؛ راجع سجل الأخطاء.");
            }
            else if (missingInvoiceShifts > 0)
            {
                AddDiagnostic(dt, "WARN", "Missing invoice ShiftId", "يوجد " + missingInvoiceShifts.ToString(CultureInfo.InvariantCulture) + " فاتورة في الفترة نفسها بدون ShiftId.");
            }
            else
            {
                AddDiagnostic(dt, "OK", "Invoice shift links", "جميع فواتير الفترة مرتبطة بوردية.");
            }

            if (cashInvoicesWithoutSplit < 0)
            {
                AddDiagnostic(dt, "WARN", "Cash invoice with no payment split", "تعذر تنفيذ الفحص؛ راجع سجل الأخطاء.");
            }
            else if (cashInvoicesWithoutSplit > 0)
            {
                AddDiagnostic(dt, "WARN", "Cash invoice with no payment split", "يوجد " + cashInvoicesWithoutSplit.ToString(CultureInfo.InvariantCulture) + " فاتورة نقدية ذات قيمة بدون توزيع دفع أو سند قبض.");
            }

            // Return counts are summed again from the payment summary. Any return invoice in the
            // window gives a warning, not an error.
            int returnInvoices = 0;
            if (paymentSummary != null)
            {
                foreach (DataRow row in paymentSummary.Rows)
                {
                    returnInvoices += GetInt(row, "ReturnInvoices");
                }
            }

            if (returnInvoices > 0)
            {
                AddDiagnostic(dt, "WARN", "Return invoices", "يوجد " + returnInvoices.ToString(CultureInfo.InvariantCulture) + " فاتورة مرتجع ضمن الفترة.");
            }

            // In period mode GetSavedCountRows returns 0, so no row is added; only a real shift
            // with no saved count gets a warning.
            if (savedCountRows < 0)
            {
                AddDiagnostic(dt, "WARN", "Saved count rows", "تعذر قراءة سجلات الحصر المحفوظة.");
            }
            else if (savedCountRows > 0)
            {
                AddDiagnostic(dt, "OK", "Saved count rows", "عدد سجلات الحصر المحفوظة: " + savedCountRows.ToString(CultureInfo.InvariantCulture) + ".");
            }
            else if (shiftId > 0)
            {
                AddDiagnostic(dt, "WARN", "No saved count", "لم يتم حفظ حصر نقدية لهذه الوردية.");
            }

            return dt;
        }

        /// <summary>
        /// Counts posted, non-deleted journal entries on non-removed invoices in the window whose
        /// ShiftID_FK is null or 0. Entries without a shift link cannot be matched by shift id, so
        /// the query filters by user and main cash box, with 0 meaning any. Returns 0 without a
        /// query in period mode, and -1 after logging on any exception.
        /// </summary>
        private int GetMissingShiftCount(long shiftId, DateTime from, DateTime to, int userId, int mainCashBoxId)
        {
            if (shiftId <= 0)
            {
                return 0;
            }

            try
            {
                using (var db = new DatabaseAccess())
                {
                    object value = db.ExecuteScalar(
                        @"
SELECT COUNT(*)
FROM tb_acct_journal_entries me
INNER JOIN tb_invoice_header inv ON inv.InvoiceID = me.InvoiceID_FK
WHERE me.Status = 'posted' AND me.IsDeleted = 0
  AND inv.InvoiceRemoved = 0
  AND me.Date >= @FromDate AND me.Date < @ToDate
  AND COALESCE(me.ShiftID_FK,0)=0
  AND (@UserId = 0 OR inv.BranchUser_ID_FK = @UserId)
  AND (@MainCashBoxId = 0 OR inv.MainCashBox_ID_FK = @MainCashBoxId);
",
                        new MySqlParameter("@FromDate", from),
                        new MySqlParameter("@ToDate", to),
                        new MySqlParameter("@UserId", userId),
                        new MySqlParameter("@MainCashBoxId", mainCashBoxId));
                    // A null or DBNull result is read as 0, and any other value is converted to
                    // int.
                    return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Database,
                    "GetMissingShiftCount",
                    null,
                    "PosShiftReconciliationService",
                    "مراجعة قيود الوردية",
                    null,
                    "ShiftID",
                    shiftId.ToString(CultureInfo.InvariantCulture),
                    MelroliaErrorSeverity.Error);
                return -1;
            }
        }

        /// <summary>
        /// Counts non-removed invoices dated in the window with a null or zero ShiftId, using the
        /// same optional user and cash-box filters. It runs in both modes and returns -1 after
        /// logging on failure.
        /// </summary>
        private int GetMissingInvoiceShiftCount(long shiftId, DateTime from, DateTime to, int userId, int mainCashBoxId)
        {
            try
            {
                using (var db = new DatabaseAccess())
                {
                    object value = db.ExecuteScalar(
                        @"
SELECT COUNT(*)
FROM tb_invoice_header inv
WHERE inv.InvoiceRemoved = 0 AND inv.Date >= @FromDate AND inv.Date < @ToDate
  AND COALESCE(inv.ShiftId,0)=0
  AND (@UserId = 0 OR inv.BranchUser_ID_FK = @UserId)
  AND (@MainCashBoxId = 0 OR inv.MainCashBox_ID_FK = @MainCashBoxId);
",
                        new MySqlParameter("@FromDate", from),
                        new MySqlParameter("@ToDate", to),
                        new MySqlParameter("@UserId", userId),
                        new MySqlParameter("@MainCashBoxId", mainCashBoxId),
                        new MySqlParameter("@ShiftID", shiftId));
                    return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Database,
                    "GetMissingInvoiceShiftCount",
                    null,
                    "PosShiftReconciliationService",
                    "مراجعة ربط الفواتير بالوردية",
                    null,
                    "ShiftID",
                    shiftId.ToString(CultureInfo.InvariantCulture),
                    MelroliaErrorSeverity.Error);
                return -1;
            }
        }

        /// <summary>
        /// Counts cash invoices with a positive total after discount that have no rows in
        /// tb_invoice_multi_cash_box, matched by invoice code, and no rows in tb_invoice_receipts.
        /// Both sides of each text join are cast to utf8mb4 with the same collation, so MySQL
        /// compares them under one collation. An entry whose InvoiceID_FK is 0 gets a NULL key and
        /// joins no invoice. Returns -1 after logging on failure.
        /// </summary>
        private int GetCashInvoicesWithoutSplits(DateTime from, DateTime to, int userId, int mainCashBoxId)
        {
            try
            {
                using (var db = new DatabaseAccess())
                {
                    object value = db.ExecuteScalar(
                        @"
SELECT COUNT(*)
FROM tb_invoice_header inv
LEFT JOIN (
    SELECT CAST(NULLIF(CAST(me.InvoiceID_FK AS CHAR),'0') AS CHAR CHARACTER SET utf8mb4) COLLATE utf8mb4_unicode_ci AS InvoiceKey,
           me.Status, me.IsDeleted
    FROM tb_acct_journal_entries me
) je ON je.InvoiceKey = CAST(CAST(inv.InvoiceID AS CHAR) AS CHAR CHARACTER SET utf8mb4) COLLATE utf8mb4_unicode_ci
    AND je.Status = 'posted' AND je.IsDeleted = 0
LEFT JOIN (
    SELECT InvoiceCode, COUNT(*) AS SplitCount
    FROM tb_invoice_multi_cash_box
    GROUP BY InvoiceCode
) sp ON sp.InvoiceCode COLLATE utf8mb4_unicode_ci = inv.Code COLLATE utf8mb4_unicode_ci
WHERE inv.InvoiceRemoved = 0
  AND inv.Date >= @FromDate AND inv.Date < @ToDate
  AND inv.TotalAfterDiscount > 0
  AND inv.PaymentMethodTypeKey = CAST('cash' AS CHAR CHARACTER SET utf8mb4) COLLATE utf8mb4_unicode_ci
  AND COALESCE(sp.SplitCount,0)=0
  AND NOT EXISTS (
      SELECT 1 FROM tb_invoice_receipts sp2 WHERE sp2.InvoiceID_FK = inv.InvoiceID
)
  AND (@UserId = 0 OR inv.BranchUser_ID_FK = @UserId)
  AND (@MainCashBoxId = 0 OR inv.MainCashBox_ID_FK = @MainCashBoxId);
",
                        new MySqlParameter("@FromDate", from),
                        new MySqlParameter("@ToDate", to),
                        new MySqlParameter("@UserId", userId),
                        new MySqlParameter("@MainCashBoxId", mainCashBoxId));
                    return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Database,
                    "GetCashInvoicesWithoutSplits",
                    null,
                    "PosShiftReconciliationService",
                    "مراجعة فواتير النقد",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                return -1;
            }
        }

        /// <summary>
        /// Counts rows saved for the shift in tb_pos_shift_reconciliation, which this service only
        /// reads. Returns 0 without a query in period mode, and -1 after logging on failure.
        /// </summary>
        private int GetSavedCountRows(long shiftId)
        {
            if (shiftId <= 0)
            {
                return 0;
            }

            try
            {
                using (var db = new DatabaseAccess())
                {
                    object value = db.ExecuteScalar(
                        "SELECT COUNT(*) FROM tb_pos_shift_reconciliation r WHERE r.ShiftID = @ShiftID;",
                        new MySqlParameter("@ShiftID", shiftId));
                    return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Database,
                    "GetSavedCountRows",
                    null,
                    "PosShiftReconciliationService",
                    "مراجعة سجلات الحصر المحفوظة",
                    null,
                    "ShiftID",
                    shiftId.ToString(CultureInfo.InvariantCulture),
                    MelroliaErrorSeverity.Error);
                return -1;
            }
        }

        /// <summary>
        /// Reads the single shift row and returns null when none exists; both callers turn that
        /// into an InvalidOperationException. A missing OpenedAt falls back to the current time.
        /// ClosedAt stays null when it is not set, and the callers then reconcile up to the current
        /// time.
        /// </summary>
        private PosShiftRecord LoadShiftMeta(long shiftId)
        {
            DataTable dt;
            DataRow row;
            PosShiftRecord meta;

            using (var db = new DatabaseAccess())
            {
                dt = new DataTable();
                db.GetData(
                    "SELECT ShiftID, UserID, MainCashBoxID, OpenedAt, ClosedAt, OpeningCash, Status FROM tb_pos_shift WHERE ShiftID = @ShiftID;",
                    new MySqlParameter[] { new MySqlParameter("@ShiftID", shiftId) },
                    dt);

                if (dt.Rows.Count == 0)
                {
                    return null;
                }

                row = dt.Rows[0];
                meta = new PosShiftRecord
                {
                    ShiftID = shiftId,
                    UserID = GetInt(row, "UserID"),
                    MainCashBoxID = GetInt(row, "MainCashBoxID"),
                    OpenedAt = GetDateTime(row, "OpenedAt") ?? DateTime.Now,
                    ClosedAt = GetDateTime(row, "ClosedAt"),
                    OpeningCash = GetDecimal(row, "OpeningCash"),
                    Status = GetString(row, "Status")
                };
            }

            return meta;
        }

        /// <summary>
        /// Maps a stored status to a display label. The value is trimmed and compared
        /// case-insensitively with the open and closed constants and the period marker. A null or
        /// blank value gives the unspecified label, and an unknown value is returned trimmed as it
        /// stands.
        /// </summary>
        public static string ShiftStatusText(string status)
        {
            string normalized = (status ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return "غير محدد";
            }

            if (string.Equals(normalized, PosShiftService.StatusOpen, StringComparison.OrdinalIgnoreCase))
            {
                return "مفتوحة";
            }

            if (string.Equals(normalized, PosShiftService.StatusClosed, StringComparison.OrdinalIgnoreCase))
            {
                return "مغلقة";
            }

            if (string.Equals(normalized, "report_period", StringComparison.OrdinalIgnoreCase))
            {
                return "فترة مخصصة للمحاسب";
            }

            return normalized;
        }

        /// <summary>
        /// Returns an empty string for ids of 0 or less, for no matching user, and for any
        /// exception, which is swallowed without logging. A failed lookup therefore never stops the
        /// report.
        /// </summary>
        public static string ResolveUserName(int userId)
        {
            if (userId <= 0)
            {
                return string.Empty;
            }

            try
            {
                using (var db = new DatabaseAccess())
                {
                    object value = db.ExecuteScalar(
                        "SELECT user_name FROM tb_user WHERE user_id=@UserId LIMIT 1",
                        new MySqlParameter("@UserId", userId));
                    return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same contract as ResolveUserName, applied to the account's Arabic name.
        /// </summary>
        public static string ResolveAccountName(int accountId)
        {
            if (accountId <= 0)
            {
                return string.Empty;
            }

            try
            {
                using (var db = new DatabaseAccess())
                {
                    object value = db.ExecuteScalar(
                        "SELECT AccountArabicName FROM tb_account WHERE AccountID=@pid LIMIT 1",
                        new MySqlParameter("@pid", accountId));
                    return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads from the first row only; a null or empty table gives 0. CalculateExpectedCash
        /// relies on this for the one-row header.
        /// </summary>
        private static decimal GetDecimal(DataTable dt, string columnName)
        {
            if (dt == null || dt.Rows.Count == 0)
            {
                return 0m;
            }

            return GetDecimal(dt.Rows[0], columnName);
        }

        /// <summary>
        /// Returns the Amount of the first row whose ItemName matches case-insensitively, and 0
        /// when no row matches. A missing item therefore looks the same as a real zero.
        /// </summary>
        private static decimal GetDecimalFromRows(DataTable dt, string itemName)
        {
            if (dt == null)
            {
                return 0m;
            }

            foreach (DataRow row in dt.Rows)
            {
                if (string.Equals(GetString(row, "ItemName"), itemName, StringComparison.OrdinalIgnoreCase))
                {
                    return GetDecimal(row, "Amount");
                }
            }

            return 0m;
        }

        /// <summary>
        /// Returns the PostedSalesTotal of the first row whose CashBoxId equals accountId. A null
        /// table, an id of 0 or less, or no match gives 0. Because GetInt checks columns, a table
        /// with rows but without a CashBoxId column raises the user-facing missing-column error.
        /// </summary>
        private static decimal GetReturnMetricForAccount(DataTable dt, int accountId)
        {
            if (dt == null || accountId <= 0)
            {
                return 0m;
            }

            foreach (DataRow row in dt.Rows)
            {
                if (GetInt(row, "CashBoxId") == accountId)
                {
                    return GetDecimal(row, "PostedSalesTotal");
                }
            }

            return 0m;
        }

        /// <summary>
        /// Null parts become empty strings, so every diagnostic cell holds a string.
        /// </summary>
        private static void AddDiagnostic(DataTable dt, string status, string checkName, string details)
        {
            dt.Rows.Add(status ?? string.Empty, checkName ?? string.Empty, details ?? string.Empty);
        }

        /// <summary>
        /// Uses two fixed decimals and the invariant culture, so the separator is always a dot:
        /// 1234.5 gives 1234.50.
        /// </summary>
        private static string MoneyText(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Throws only when a row exists and its table lacks the column. A null row passes, and the
        /// getters then return their default. The exception is marked for display to the user.
        /// </summary>
        private static void RequireColumn(DataRow row, string columnName)
        {
            if (row != null && row.Table != null && !row.Table.Columns.Contains(columnName))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "عمود مطلوب في نتيجة التقرير غير موجود: " + columnName + "."));
            }
        }

        /// <summary>
        /// A missing column is an error through RequireColumn, but DBNull, a value that cannot be
        /// converted and an overflow all give 0. Example: the decimal 12.6 becomes 13 because
        /// Convert.ToInt32 rounds, while 3000000000 overflows and gives 0.
        /// </summary>
        private static int GetInt(DataRow row, string columnName)
        {
            RequireColumn(row, columnName);
            try
            {
                return row != null && row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                    ? Convert.ToInt32(row[columnName])
                    : 0;
            }
            catch (FormatException)
            {
                return 0;
            }
            catch (InvalidCastException)
            {
                return 0;
            }
            catch (OverflowException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Same contract as GetInt, applied to decimals: a missing column throws, while DBNull, bad
        /// formats and overflow give 0.
        /// </summary>
        private static decimal GetDecimal(DataRow row, string columnName)
        {
            RequireColumn(row, columnName);
            try
            {
                return row != null && row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                    ? Convert.ToDecimal(row[columnName])
                    : 0m;
            }
            catch (FormatException)
            {
                return 0m;
            }
            catch (InvalidCastException)
            {
                return 0m;
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }

        /// <summary>
        /// Unlike GetInt and GetDecimal, this getter has no column check: a missing column, DBNull
        /// or an unconvertible value all give false. A numeric value converts to true when it is
        /// non-zero.
        /// </summary>
        private static bool GetBool(DataRow row, string columnName)
        {
            try
            {
                return row != null && row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value && Convert.ToBoolean(row[columnName]);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any failure, DBNull or a missing column gives null. LoadShiftMeta relies on this for a
        /// shift that has no close time.
        /// </summary>
        private static DateTime? GetDateTime(DataRow row, string columnName)
        {
            try
            {
                return row != null && row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                    ? Convert.ToDateTime(row[columnName])
                    : (DateTime?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing column, DBNull or a conversion error all give an empty string, never null.
        /// </summary>
        private static string GetString(DataRow row, string columnName)
        {
            try
            {
                return row != null && row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                    ? Convert.ToString(row[columnName]) ?? string.Empty
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Holds the shift row read by LoadShiftMeta. A null ClosedAt is treated by the callers as
        /// a shift still running, so they reconcile it up to the current time.
        /// </summary>
        private sealed class PosShiftRecord
        {
            public long ShiftID { get; set; }
            public int UserID { get; set; }
            public int MainCashBoxID { get; set; }
            public DateTime OpenedAt { get; set; }
            public DateTime? ClosedAt { get; set; }
            public decimal OpeningCash { get; set; }
            public string Status { get; set; }
        }
    }
}
