/*
 * Validates, balances and writes manual journal entries held in the detail table, and runs
 * approval and return-to-draft for stored entries. A save first nets rows that carry both sides
 * and refuses a journal whose debit and credit totals differ by more than 0.0005. It then posts
 * either inside a transaction the database helper opens or inside one the caller supplies. Inside
 * that transaction an update runs its reference, account, editability, version, asset-ownership,
 * fiscal-year and opening-entry checks before it rewrites the header and lines, while a new entry
 * runs its own checks and then inserts each row. Rows are written by loading each one into the
 * object's own fields, so the header's currency values are saved before the loop and restored
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace RalveDor
{
    public partial class Regs : ClsStatic
    {
        // ---------------------------------------------------------------------
        // التحقق من الفترة المالية: تسجيل العملية يجب أن يتم ضمن fiscal year نشطة و ليست مغلقة
        // ---------------------------------------------------------------------

        /// <summary>Ensure the posting date is within an open (non-closed) FY and not locked.</summary>
        private void ValidateDateInFiscalYear(int fiscalYearId, DateTime postingDate, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            // A fiscal year id of zero or less is refused before any query runs.
            if (fiscalYearId <= 0)
                throw new InvalidOperationException(UiStrings.LAa());

            // The query text gets one of two suffixes depending on whether a transaction is
            // supplied; both paths bind the same single Int32 parameter.
            string sql = UiStrings.LAB() + (transaction != null ? UiStrings.kZp() : UiStrings.axF());
            DataTable dt = new DataTable();
            var p = new[] { new MySql.Data.MySqlClient.MySqlParameter(UiStrings.BdH(), MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = fiscalYearId } };

            if (transaction != null)
            {
                // With a transaction, the command runs on that transaction's connection and inside
                // it, so the lookup belongs to the same unit of work as the save; without one, the
                // shared helper fills the table.
                using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(sql, transaction.Connection, transaction))
                using (var adap = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd))
                {
                    cmd.Parameters.AddRange(p);
                    adap.Fill(dt);
                }
            }
            else
            {
                xClsDb.GetData(sql, p, dt);
            }

            // An id that matches no fiscal-year row is refused.
            if (dt.Rows.Count == 0)
                throw new InvalidOperationException(UiStrings.LAb());

            // The year name is used only in refusal messages.
            string name = Convert.ToString(dt.Rows[0][UiStrings.gN()]) ?? UiStrings.EmptyValueText();
            // A null closed flag counts as open; only a stored true value refuses.
            bool isClosed = dt.Rows[0][UiStrings.gZ()] != DBNull.Value && Convert.ToBoolean(dt.Rows[0][UiStrings.gZ()]);
            if (isClosed)
                throw new InvalidOperationException(UiStrings.jn() + name + UiStrings.LAC());

            // Both bounds and the posting date are compared by date only, so the range is
            // inclusive at both ends and a posting late on the last day of the year still passes.
            DateTime fyStart = Convert.ToDateTime(dt.Rows[0][UiStrings.gX()]).Date;
            DateTime fyEnd = Convert.ToDateTime(dt.Rows[0][UiStrings.gY()]).Date;
            DateTime stamp = postingDate.Date;

            if (stamp < fyStart || stamp > fyEnd)
                throw new InvalidOperationException(string.Format(UiStrings.LAc(), stamp, name, fyStart, fyEnd)
                    + Environment.NewLine + UiStrings.LAD());

            // The lock check runs last, only after the year checks pass, and it gets the date with
            // its time part removed.
            MelroliaPostingLockService.EnsureDateNotLocked(stamp, transaction);
        }

        /// <summary>Protect existing vouchers whose stored date lies in a locked period.</summary>
        private void CheckPostingLock(int regHeadId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            // A head id of zero or less means no stored voucher exists yet, so there is no stored
            // date to protect.
            if (regHeadId <= 0)
                return;
            // When no lock date is set, nothing is locked.
            DateTime? lockDate = MelroliaPostingLockService.GetLockDate(transaction);
            if (!lockDate.HasValue)
                return;
            // This checks the voucher's stored date, not the new one, so moving a voucher out of a
            // locked period is still refused; a missing row or a null date means there is nothing
            // to protect.
            object existing = ExecuteScalarCommand(
                UiStrings.LAd(),
                new[] { new MySql.Data.MySqlClient.MySqlParameter(UiStrings.kZu(), MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = regHeadId } },
                transaction);
            if (existing == null || existing == DBNull.Value)
                return;
            MelroliaPostingLockService.EnsureExistingEntryNotLocked(Convert.ToDateTime(existing), lockDate.Value);
        }

        // ---------------------------------------------------------------------
        // قاعدة التوازن: Σ(مدين) = Σ(دائن) لكل رأس قيد
        // ---------------------------------------------------------------------

        /// <summary>Reject an unbalanced journal before it becomes a posted entry.</summary>
        public static void EnsureJournalBalancedOrThrow(
            IEnumerable<(int AccountId, decimal Debit, decimal Credit)> lines,
            string sourcePath, int regHeadType, int fiscalYearId, int userId,
            string documentReference = null)
        {
            decimal totalDebit = 0m, totalCredit = 0m;
            int active = 0, zeroed = 0;

            // Null lines skip the per-line checks and fall through to the no-active-lines refusal
            // below.
            if (lines != null)
            {
                int negative = 0, bothSides = 0;
                foreach (var l in lines)
                {
                    // Amounts within 0.000001 of zero are ignored. Every line is scanned before
                    // anything is thrown, so the messages can report how many lines broke each
                    // rule.
                    if (l.Debit < -0.000001m || l.Credit < -0.000001m)
                        negative++;
                    if (l.Debit > 0.000001m && l.Credit > 0.000001m)
                        bothSides++;
                    // The totals include every line, even those below the tolerance.
                    totalDebit += l.Debit;
                    totalCredit += l.Credit;
                    // A line is active when either side is non-negligible. Only active lines
                    // without an account count as missing one, so an empty placeholder row with no
                    // account is tolerated.
                    if (Math.Abs(l.Debit) > 0.000001m || Math.Abs(l.Credit) > 0.000001m)
                    {
                        active++;
                        if (l.AccountId <= 0)
                            zeroed++;
                    }
                }
                // The negative-amount and two-sided refusals are marked user-facing; the refusals
                // after this block are thrown unmarked.
                if (negative > 0)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        string.Format(UiStrings.LAE(), negative)));
                if (bothSides > 0)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        string.Format(UiStrings.LAe(), bothSides)));
            }

            // The order is missing account first, then no active lines, then fewer than two.
            if (zeroed > 0)
                throw new InvalidOperationException(string.Format(UiStrings.LAF(), zeroed));
            if (active == 0)
                throw new InvalidOperationException(UiStrings.LAf());
            if (active < 2)
                throw new InvalidOperationException(UiStrings.LAG());

            // The difference is rounded to 7 places and tolerated up to 0.0005: debits of 100.0004
            // against credits of 100 pass, but 100.0006 against 100 is refused.
            decimal difference = Math.Round(totalDebit - totalCredit, 7, MidpointRounding.AwayFromZero);
            if (Math.Abs(difference) <= 0.0005m)
                return;

            // A positive difference means the debits exceed the credits; the side is picked from
            // the sign and named in the message.
            string side = difference > 0 ? UiStrings.bCD() : UiStrings.bCc();
            string path = string.IsNullOrWhiteSpace(sourcePath) ? UiStrings.LAg() : sourcePath;
            string message = UiStrings.LAH() + Environment.NewLine
                + UiStrings.kY() + path + Environment.NewLine
                + string.Format(UiStrings.LAh(), regHeadType, fiscalYearId, userId)
                + (string.IsNullOrWhiteSpace(documentReference) ? string.Empty : UiStrings.dUj() + documentReference) + Environment.NewLine
                + string.Format(UiStrings.LAI(), totalDebit, totalCredit, Math.Abs(difference).ToString(UiStrings.lJ()), side)
                + Environment.NewLine + UiStrings.LAi();

            // The imbalance is logged before the throw; the logger swallows its own errors, so
            // this refusal is still thrown.
            LogJournalImbalance(path, regHeadType, fiscalYearId, userId, documentReference, totalDebit, totalCredit, difference, active);
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Auto-balance. A rounding gap of at most 0.01 is taken off the largest line on the
        /// short side that can carry it. Lines with foreign amounts never receive it, and lines
        /// tagged with a currency only when no other line qualifies.
        /// </summary>
        private static void BalanceLinesToRounding(List<RegPostingLine> lines, int regHeadType, long regHeadRef)
        {
            // A null or empty list is left unchanged.
            if (lines == null || lines.Count == 0)
                return;

            decimal debit = 0m, credit = 0m;
            for (int i = 0; i < lines.Count; i++)
            {
                debit += lines[i].Debit;
                credit += lines[i].Credit;
            }
            // The gap is measured after rounding to 7 places; an exact balance returns without
            // touching any line.
            decimal difference = Math.Round(debit - credit, 7, MidpointRounding.AwayFromZero);
            if (difference == 0m)
                return;

            decimal gap = Math.Abs(difference);
            // When the debits exceed the credits, the gap is taken off a debit line. For example,
            // debits of 100.005 against credits of 100 give a gap of 0.005, which is subtracted
            // from the largest eligible debit line.
            bool debitShort = difference > 0m;
            string side = debitShort ? UiStrings.bCD() : UiStrings.bCc();

            // A gap above 0.01 is refused, while a gap of exactly 0.01 is still balanced.
            if (gap > 0.01m)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    UiStrings.LAJ() + gap.ToString(UiStrings.lJ()) + UiStrings.Er() + side + UiStrings.EU()
                    + Environment.NewLine + string.Format(UiStrings.LAj(), regHeadType, regHeadRef)
                    + Environment.NewLine + UiStrings.LAK()));

            // A plug index of -1 means no line has been chosen yet.
            int plug = -1;
            decimal plugMagnitude = 0m;
            // The second pass runs only when the first found nothing, and it also admits
            // currency-tagged lines.
            for (int pass = 0; pass < 2 && plug < 0; pass++)
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    RegPostingLine line = lines[i];
                    // Lines without a positive account id, or with a foreign amount on either
                    // side, are never chosen in either pass.
                    if (!(line.AccID > 0))
                        continue;
                    if (line.DebitFC != null || line.CreditFC != null)
                        continue;
                    // pass 0 keeps every currency-tagged line out of the plug
                    if (pass == 0 && line.CurrencyID != null)
                        continue;

                    // A line must cover the whole gap and be strictly larger than the current
                    // best, so ties keep the earliest line. With debit lines of 50, 70 and 70 and
                    // a gap of 0.005, the first 70 line is chosen.
                    decimal magnitude = debitShort ? line.Debit : line.Credit;
                    if (magnitude < gap || magnitude <= plugMagnitude)
                        continue;
                    plugMagnitude = magnitude;
                    plug = i;
                }
            }

            // When no line qualifies in either pass, the entry is refused instead of being
            // balanced partly.
            if (plug < 0)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    UiStrings.LAk() + gap.ToString(UiStrings.lJ()) + UiStrings.LAL()
                    + Environment.NewLine + string.Format(UiStrings.LAl(), regHeadType, regHeadRef)
                    + Environment.NewLine + UiStrings.LAM()));

            RegPostingLine target = lines[plug];
            if (debitShort)
                target.Debit = Math.Round(target.Debit - gap, 7, MidpointRounding.AwayFromZero);
            else
                target.Credit = Math.Round(target.Credit - gap, 7, MidpointRounding.AwayFromZero);
            // The adjustment is recorded in the line's notes; the final trim removes the leading
            // separator space when the line had no note before.
            target.Notes = (target.Notes ?? string.Empty).TrimEnd() + UiStrings.LAm() + gap.ToString(UiStrings.lJ()) + UiStrings.LAN();
            target.Notes = target.Notes.Trim();
        }

        /// <summary>
        /// A refusal a review can reconstruct. The operator sees the real reason; this entry is
        /// for the person asking why no voucher exists for a document that clearly persisted.
        /// </summary>
        private static void LogJournalImbalance(string sourcePath, int regHeadType, int fiscalYearId, int userId,
            string documentReference, decimal debit, decimal credit, decimal difference, int lineCount)
        {
            // Any failure while building or inserting the record is swallowed.
            try
            {
                string message = UiStrings.kY() + sourcePath + Environment.NewLine
                    + string.Format(UiStrings.LAh(), regHeadType, fiscalYearId, userId)
                    + Environment.NewLine + string.Format(UiStrings.LAn(), documentReference ?? UiStrings.EmptyMarker(), lineCount)
                    + Environment.NewLine + string.Format(UiStrings.bcP(), debit, credit, difference)
                    + Environment.NewLine + UiStrings.LAO();
                new RalveDor.Classes.SystemRecord().Insert(
                    UiStrings.LAo(), message,
                    RalveDor.Classes.SystemRecord.RecordLevel.Error,
                    UiStrings.cgk(), UiStrings.aEa(), documentReference,
                    null, null, null, null, null);
            }
            catch (Exception)
            {
                // Logging must never replace the refusal the operator is shown.
            }
        }

        /// <summary>
        /// Nets detail rows that carry a positive debit and a positive credit at the same time.
        /// </summary>
        private void NormalizeDetailAmounts()
        {
            // With no table, or without either amount column, there is nothing to net.
            if (Dt_Details == null) return;
            if (!Dt_Details.Columns.Contains(UiStrings.WX()) ||
                !Dt_Details.Columns.Contains(UiStrings.Ww())) return;

            foreach (DataRow dr in Dt_Details.Rows)
            {
                // Deleted rows are skipped, because a DataRow in the Deleted state throws when its
                // current values are read.
                if (dr.RowState == DataRowState.Deleted) continue;

                decimal debit = MelroliaDecimalPrecision.ToDecimalOrZero(dr[UiStrings.WX()]);
                decimal credit = MelroliaDecimalPrecision.ToDecimalOrZero(dr[UiStrings.Ww()]);
                // Only rows with both sides positive reach the netting helper; rows with one side
                // zero are left as they are.
                if (debit < 0m || credit < 0m || debit <= 0m || credit <= 0m)
                    continue;

                // The helper nets the pair at 7 decimal places, and the row gets back whatever
                // values it leaves in both variables.
                JournalLineNettingHelper.NormalizeDebitCredit(ref debit, ref credit, 7);
                dr[UiStrings.WX()] = debit;
                dr[UiStrings.Ww()] = credit;
            }
        }

        /// <summary>
        /// Requires detail rows, nets them and refuses an unbalanced journal before persistence.
        /// </summary>
        private void ValidateAndBalance()
        {
            // An empty or missing detail table is refused before anything else runs.
            if (Dt_Details == null || Dt_Details.Rows.Count == 0)
                throw new InvalidOperationException(UiStrings.LAP());
            // Netting must run before the balance check, or a row carrying both sides would be
            // refused there as two-sided.
            NormalizeDetailAmounts();
            // The source path carries the head type, and the head code is passed as the document
            // reference in the message and the log.
            EnsureJournalBalancedOrThrow(GetDetailAmounts(), string.Format(UiStrings.LAp(), RegHeadType),
                RegHeadType, FiscalYearID, UserID, RegHeadCode);
        }

        #region حفظ القيد اليدوي
        public void SaveManualReg(bool isUpdate = false)
        {
            // Validation runs before any transaction is opened, so an invalid journal is refused
            // without touching the database.
            ValidateAndBalance();

            // The update branch needs a positive head id; an update request with no id takes the
            // other delegate.
            if (isUpdate && RegHeadID > 0)
            {
                xClsDb.InTransaction(DeleteRegistration);
                // The hidden-account notice runs after the transaction delegate returns, using the
                // account ids of the detail rows.
                ChartFamilyService.NotifyIfPostedOnHidden(GetDetailAmounts().Select(l => l.Item1));
            }
            else
            {
                xClsDb.InTransaction(PurgeRegistration);
                ChartFamilyService.NotifyIfPostedOnHidden(GetDetailAmounts().Select(l => l.Item1));
            }
        }

        /// <summary>Saves the entry inside the caller's transaction.</summary>
        public void SaveManualRegInTransaction(bool isUpdate, MySql.Data.MySqlClient.MySqlConnection connection,
            MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            // The transaction is required, but the connection may be null; the update path falls
            // back to the transaction's own connection.
            if (transaction == null)
                throw new ArgumentNullException(UiStrings.eqU());

            ValidateAndBalance();

            // Both branches call CaptureLoadedVersion on the same transaction right after posting.
            if (isUpdate && RegHeadID > 0)
            {
                PostManualRegInTransaction(connection ?? transaction.Connection, transaction);
                CaptureLoadedVersion(transaction);
            }
            else
            {
                PostNewManualReg(transaction);
                CaptureLoadedVersion(transaction);
            }
        }

        private void PostManualRegInTransaction(MySql.Data.MySqlClient.MySqlConnection connection, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            // Every check here runs before UpdateHead, so a refusal happens before this method
            // writes anything.
            EnsureNotReferenced(GetDetailAmounts().Select(l => l.Item1), transaction);
            EnsureAccountsAcceptPostings(GetDetailLines(), RegHeadType, RegHeadNotes, transaction);

            ValidateRegHeadEditable(RegHeadID, transaction);

            VerifyLoadedVersion(RegHeadID, transaction);

            // Only heads classified as AdHoc may be edited through this path; every other kind is
            // refused with its own description.
            RalveDor.Classes.AssetEntryKind ownership =
                RalveDor.Classes.AssetEntryOwnership.Classify(connection, transaction, RegHeadID);
            if (ownership != RalveDor.Classes.AssetEntryKind.AdHoc)
                throw new InvalidOperationException(
                    RalveDor.Classes.AssetEntryOwnership.DescribeRefusal(ownership, UiStrings.FgV()));

            // التحقق من الفترة المالية: السنة الموجودة يجب أن تبقى مفتوحة عند التعديل
            ValidateDateInFiscalYear(FiscalYearID, CreatedDate == default ? DateTime.Now : CreatedDate, transaction);

            // A missing reference is read from the stored head before the header is updated.
            if (RegHeadRef == 0)
            {
                RegHeadRef = GetHeadRef(RegHeadID, transaction);
            }

            CheckOpeningBalanceEntry(RegHeadID, connection, transaction);
            // The cash-flow lines are read before the header is updated and the lines are deleted,
            // and they are written back for the same head after the new detail lines are posted.
            List<CashFlowEntry> cashFlowLines = LoadLines(RegHeadID, transaction);

            UpdateHead(transaction);

            DeleteLinesByHead(transaction);

            PostDetailLines(transaction);

            InsertLines(RegHeadID, cashFlowLines, transaction);

            SyncCashFlow(transaction);
        }

        private void CheckOpeningBalanceEntry(int regHeadId, MySql.Data.MySqlClient.MySqlConnection connection, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            // This rule applies only to opening-accounts heads.
            if (RegHeadType != DaqiqRegHeadKinds.OpeningAccounts)
                return;

            // Notes containing this marker skip the check; the same marker also skips the
            // account-posting check.
            if ((RegHeadNotes ?? string.Empty).IndexOf(UiStrings.bIG(), StringComparison.Ordinal) >= 0)
                return;

            // The current head id goes along, zero for a new entry, together with the cost centres
            // collected from the detail rows.
            RalveDor.Classes.OpeningBalanceJournalService.EnsureSingleOpeningEntryOrThrow(
                FiscalYearID,
                GetCostCenterIds(),
                regHeadId,
                null,
                connection ?? transaction.Connection,
                transaction);
        }

        /// <summary>Cost centres of the detail rows; the header's cost centre when there are none.</summary>
        private IEnumerable<int> GetCostCenterIds()
        {
            // The set removes duplicates, so each cost centre is passed once.
            HashSet<int> centers = new HashSet<int>();
            if (Dt_Details != null && Dt_Details.Columns.Contains(UiStrings.adK()))
            {
                foreach (DataRow row in Dt_Details.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                        continue;
                    // A null cost centre is added as 0, so a table whose rows all lack one gives
                    // {0} rather than the header's centre.
                    centers.Add(row[UiStrings.adK()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.adK()]));
                }
            }
            // The header's cost centre is used only when the column is missing or there are no
            // non-deleted rows; a null header value gives 0.
            if (centers.Count == 0)
                centers.Add(CostCenterID.GetValueOrDefault());
            return centers;
        }

        private void PostNewManualReg(MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            // The checks run before a reference is assigned, so a refused entry takes no
            // reference.
            EnsureNotReferenced(GetDetailAmounts().Select(l => l.Item1), transaction);
            EnsureAccountsAcceptPostings(GetDetailLines(), RegHeadType, RegHeadNotes, transaction);
            ValidateDateInFiscalYear(FiscalYearID, CreatedDate == default ? DateTime.Now : CreatedDate, transaction);
            CheckOpeningBalanceEntry(0, transaction.Connection, transaction);

            CheckNegativeCash(GetFxLines(), FiscalYearID, RegHeadType, transaction);
            new RalveDor.AppForms.Projects.ProjectCostCenterValidationService(xClsDb)
                .EnsureNoNewCostOnSuspendedProjects(CostCenterID, GetCostCenterLines(), RegHeadType);

            // A reserved reference is used when it is positive; otherwise a new one comes from
            // GetRefCode.
            RegHeadRef = (ReservedRegHeadRef > 0)
                ? ReservedRegHeadRef
                : xClsMain.GetRefCode();

            RegenerateOnConnection(transaction, false);

            // With no detail rows, the method returns here and the cash-flow sync does not run.
            if (Dt_Details == null || Dt_Details.Rows.Count == 0)
                return;

            // LoadFromRow overwrites the object's currency fields for each row, so the header
            // values are kept here and restored after the loop.
            int? currencyId = CurrencyID;
            int? baseCurrencyId = BaseCurrencyID;
            decimal exchangeRate = ExchangeRate;
            // Sort numbers count only non-deleted rows, so they run 1, 2, 3 with no gaps.
            int sort = 1;
            foreach (DataRow row in Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;
                LoadFromRow(row, sort++, currencyId, baseCurrencyId, exchangeRate);
                // The explicit-foreign-amount flag is reset in finally after every insert, so it
                // cannot carry over to the next row or stay set after an exception.
                try { InsertDetail(transaction, false); }
                finally { _keepExplicitLineForeignAmounts = false; }
            }

            CurrencyID = currencyId;
            BaseCurrencyID = baseCurrencyId;
            ExchangeRate = exchangeRate;

            SyncCashFlow(transaction);
        }

        /// <summary>
        /// Refuses opening lines, or lines carrying the matching note, whose accounts the lookup
        /// reports as not accepting postings; lists up to six of them.
        /// </summary>
        private void EnsureAccountsAcceptPostings(IEnumerable<(int AccountId, decimal Debit, decimal Credit, string Notes)> lines,
            int regHeadType, string regHeadNotes, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            AccountLabelFormatter formatter = new AccountLabelFormatter();
            // A head whose notes contain the marker skips this check.
            if ((regHeadNotes ?? string.Empty).IndexOf(UiStrings.bIG(), StringComparison.Ordinal) >= 0)
                return;

            bool isOpening = RalveDor.Classes.DaqiqRegHeadKinds.IsOpening(regHeadType);
            List<(int AccountId, decimal Debit, decimal Credit)> candidates = new List<(int AccountId, decimal Debit, decimal Credit)>();
            if (lines != null)
            {
                foreach (var line in lines)
                {
                    // Item1 to Item4 are account id, debit, credit and notes. Lines without an
                    // account, or with both amounts negligible, are ignored.
                    if (line.Item1 <= 0)
                        continue;
                    if (Math.Abs(line.Item2) <= 0.000001m && Math.Abs(line.Item3) <= 0.000001m)
                        continue;
                    // For an opening head every remaining line is a candidate; otherwise only
                    // lines whose trimmed note equals the marker, ignoring case, are candidates.
                    if (isOpening || string.Equals((line.Item4 ?? string.Empty).Trim(), UiStrings.bDR(), StringComparison.OrdinalIgnoreCase))
                        candidates.Add((line.Item1, line.Item2, line.Item3));
                }
            }
            if (candidates.Count == 0)
                return;

            // Each distinct account is bound as its own numbered parameter; for three accounts,
            // the names end in 0, 1 and 2 and are joined into the query's list.
            List<int> accountIds = candidates.Select(c => c.AccountId).Distinct().ToList();
            List<string> parameterNames = new List<string>(accountIds.Count);
            List<MySql.Data.MySqlClient.MySqlParameter> parameters = new List<MySql.Data.MySqlClient.MySqlParameter>(accountIds.Count);
            for (int i = 0; i < accountIds.Count; i++)
            {
                string parameterName = UiStrings.LAQ() + i.ToString();
                parameterNames.Add(parameterName);
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter(parameterName, MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = accountIds[i] });
            }
            string sql = UiStrings.LAq() + string.Join(UiStrings.ld(), parameterNames) + UiStrings.LAR();
            DataTable dt = new DataTable();

            if (transaction != null)
            {
                using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(sql, transaction.Connection, transaction))
                using (var adap = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd))
                {
                    cmd.Parameters.AddRange(parameters.ToArray());
                    adap.Fill(dt);
                }
            }
            else
            {
                xClsDb.GetData(sql, parameters.ToArray(), dt);
            }

            // The query returns the accounts to refuse, so no rows means every candidate accepts
            // postings.
            if (dt.Rows.Count == 0)
                return;

            // Each returned account maps to its two label columns; a repeated id keeps its last
            // row.
            formatter.map = new Dictionary<int, (string, string)>();
            foreach (DataRow row in dt.Rows)
            {
                formatter.map[Convert.ToInt32(row[UiStrings.ey()])] = (
                    Convert.ToString(row[UiStrings.z()]) ?? string.Empty,
                    Convert.ToString(row[UiStrings.aa()]) ?? string.Empty);
            }

            // Candidates are kept only when their account was returned, and they are grouped so an
            // account used on several lines is labelled once.
            List<string> labels = candidates
                .Where(formatter.HasAccountLabel)
                .GroupBy(c => c.AccountId)
                .Select(formatter.FormatAccountLabel)
                .ToList();

            // At most six labels are shown; with nine refused accounts, the message lists six and
            // adds a count of 3 more.
            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                UiStrings.LAr() + Environment.NewLine
                + UiStrings.LAS() + string.Join(UiStrings.Lh(), labels.Take(6))
                + (labels.Count > 6 ? string.Format(UiStrings.LAs(), labels.Count - 6) : string.Empty)
                + Environment.NewLine + UiStrings.LAT()));
        }

        /// <summary>Account labels (code and name by account id) for the refused-accounts message.</summary>
        private sealed class AccountLabelFormatter
        {
            /// <summary>
            /// The map must be filled before either method is called, or the lookups throw on a
            /// null dictionary.
            /// </summary>
            public Dictionary<int, (string, string)> map;

            public bool HasAccountLabel((int AccountId, decimal Debit, decimal Credit) candidate)
            {
                return map.ContainsKey(candidate.AccountId);
            }

            public string FormatAccountLabel(IGrouping<int, (int AccountId, decimal Debit, decimal Credit)> group)
            {
                (string code, string name) = map[group.Key];
                // The label joins the first mapped value and the second with a dash.
                return code + " - " + name;
            }
        }

        /// <summary>
        /// Checks cash and suspended projects, then writes every detail row of the entry.
        /// </summary>
        private void PostDetailLines(MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            // An empty table returns before the cash and project checks run.
            if (Dt_Details == null || Dt_Details.Rows.Count == 0)
                return;

            CheckNegativeCash(GetFxLines(), FiscalYearID, RegHeadType, transaction);
            new RalveDor.AppForms.Projects.ProjectCostCenterValidationService(xClsDb)
                .EnsureNoNewCostOnSuspendedProjects(CostCenterID, GetCostCenterLines(), RegHeadType);

            // The header's currency values are kept here because LoadFromRow overwrites them for
            // each row.
            int? currencyId = CurrencyID;
            int? baseCurrencyId = BaseCurrencyID;
            decimal exchangeRate = ExchangeRate;
            int sort = 1;

            foreach (DataRow row in Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                LoadFromRow(row, sort++, currencyId, baseCurrencyId, exchangeRate);
                try
                {
                    InsertDetail(transaction, false);
                }
                finally
                {
                    _keepExplicitLineForeignAmounts = false;
                }
            }

            CurrencyID = currencyId;
            BaseCurrencyID = baseCurrencyId;
            ExchangeRate = exchangeRate;
        }

        private void ValidateRegHeadEditable(int regHeadId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            DataTable dt = new DataTable();
            var p = new[] { new MySql.Data.MySqlClient.MySqlParameter(UiStrings.kZu(), MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = regHeadId } };

            if (transaction != null)
            {
                using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(UiStrings.LAt(), transaction.Connection, transaction))
                using (var adap = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd))
                {
                    cmd.Parameters.AddRange(p);
                    adap.Fill(dt);
                }
            }
            else
            {
                xClsDb.GetData(UiStrings.LAt(), p, dt);
            }

            // A head id with no matching row is refused.
            if (dt.Rows.Count == 0)
                throw new InvalidOperationException(UiStrings.LAU());

            var row = dt.Rows[0];
            string accountingStatus = Convert.ToString(row[UiStrings.bEl()]) ?? string.Empty;
            // Null flags count as false.
            bool isClosed = row[UiStrings.gZ()] != DBNull.Value && Convert.ToBoolean(row[UiStrings.gZ()]);
            bool isRowDeleted = row[UiStrings.bFg()] != DBNull.Value && Convert.ToBoolean(row[UiStrings.bFg()]);

            // The refusals come in a fixed order: deleted, then closed or hard-locked, then a
            // status not open to manual edits, then the posting lock, then an approved
            // reconciliation.
            if (isRowDeleted)
                throw new InvalidOperationException(UiStrings.LAu());

            if (isClosed || IsHardLockedAccountingStatus(accountingStatus))
                throw new InvalidOperationException(UiStrings.LAV());

            if (!IsManualEditableStatus(accountingStatus))
                throw new InvalidOperationException(UiStrings.LAv());

            CheckPostingLock(regHeadId, transaction);
            // A non-empty result lists the approvals; its separator is replaced before the list is
            // shown.
            string reconciledApprovals = RalveDor.Classes.AccountReconciliationService.FindApprovedReconciliationForRegHead(regHeadId, transaction);
            if (!string.IsNullOrEmpty(reconciledApprovals))
                throw new InvalidOperationException(UiStrings.LAW()
                    + Environment.NewLine + UiStrings.LAw() + reconciledApprovals.Replace(UiStrings.kc(), UiStrings.BBJ()) + UiStrings.eP()
                    + Environment.NewLine + UiStrings.LAX());
        }

        #endregion

        #region تدقیق الاعتماد (مدخل/معتمِد)

        public static JournalSignatories ReadJournalSignatories(int regHeadId)
        {
            // An empty object is returned, never null, when the id is not positive or no row
            // matches.
            JournalSignatories signatories = new JournalSignatories();
            if (regHeadId <= 0)
                return signatories;

            RalveDor.Classes.DatabaseAccess db = new RalveDor.Classes.DatabaseAccess();
            // The query is picked by whether the schema has the approver columns; both results are
            // read through the same three column names.
            string sql = RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.HasJournalApproverColumns(db)
                ? UiStrings.LAY()
                : UiStrings.LAx();
            DataTable dt = new DataTable();
            db.GetData(sql,
                new[] { new MySql.Data.MySqlClient.MySqlParameter(UiStrings.NL(), MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = regHeadId } },
                dt);
            if (dt.Rows.Count == 0)
                return signatories;

            DataRow row = dt.Rows[0];
            signatories.MakerName = Convert.ToString(row[UiStrings.LAy()]) ?? string.Empty;
            signatories.ApproverName = Convert.ToString(row[UiStrings.imM()]) ?? string.Empty;
            // A null approval time stays null instead of becoming a default date.
            signatories.ApprovedAt = row[UiStrings.fzV()] == DBNull.Value
                ? (DateTime?)null
                : Convert.ToDateTime(row[UiStrings.fzV()]);
            return signatories;
        }

        public void MakeManualRegPermanent(int regHeadId, int approvingUserId)
        {
            // Approval without an override passes false for the negative-cash override.
            MakeManualRegPermanent(regHeadId, approvingUserId, false);
        }

        public void MakeManualRegPermanent(int regHeadId, int approvingUserId, bool negativeCashOverrideApproved)
        {
            // The context carries these values into the delegate that runs inside the transaction.
            ApprovalContext approval = new ApprovalContext();
            approval.Owner = this;
            approval.regHeadId = regHeadId;
            approval.approvingUserId = approvingUserId;
            approval.negativeCashOverrideApproved = negativeCashOverrideApproved;
            if (approval.regHeadId <= 0)
                throw new InvalidOperationException(UiStrings.LAZ());

            // The schema check runs once, before the transaction, and its result is stored on the
            // context.
            approval.writeApprover = RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.HasJournalApproverColumns(xClsDb);
            xClsDb.InTransaction(approval.PostRegistration);

            // The action is logged only after the delegate returns without throwing, and the
            // override flag adds extra text to the message.
            xClsMain.LogAction(UiStrings.LAz(),
                string.Format(UiStrings.LaA(), approval.regHeadId, approval.approvingUserId) + (approval.negativeCashOverrideApproved
                    ? UiStrings.Laa() : string.Empty),
                SystemRecord.RecordLevel.Info, UiStrings.cgl(), UiStrings.aEa(), Convert.ToString(approval.regHeadId));
        }

        #endregion

        #region إرجاع القيد إلى المسودة

        /// <summary>يُعيد القيد المثبت إلى المسودة لتعديله، ثم اعتماده من جديد.</summary>
        public void ReturnManualRegToDraft(int regHeadId, int returningUserId)
        {
            // The context hands the head id and this object to the delegate that runs inside the
            // transaction.
            DraftReturnContext draftReturn = new DraftReturnContext();
            draftReturn.regHeadId = regHeadId;
            draftReturn.Owner = this;
            if (draftReturn.regHeadId <= 0)
                throw new InvalidOperationException(UiStrings.LaB());

            // A non-positive id is refused above before any transaction is opened.
            xClsDb.InTransaction(draftReturn.UnpostRegistration);

            // The returning user id is used only in this log entry, which is written at Warning
            // level.
            xClsMain.LogAction(UiStrings.Lab(),
                string.Format(UiStrings.LaC(), draftReturn.regHeadId, returningUserId),
                SystemRecord.RecordLevel.Warning, UiStrings.cgm(), UiStrings.aEa(), Convert.ToString(draftReturn.regHeadId));
        }

        #endregion
    }
}
