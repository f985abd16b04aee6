/*
 * Validates a journal head before posting, generates and checks head codes, and writes head and
 * detail rows through MySQL, running inside a caller's transaction when one is given.
 * ValidatePosting reads the stored head once and rejects it in a fixed order of checks, ending
 * with the debit/credit balance. InsertHead takes a reservation keyed by BuildCodePrefix,
 * regenerates the code from the numbering scheme or the date-stamped type counter, rejects
 * duplicates, inserts, and always releases the reservation. Shared instance state such as
 * RegHeadCode, RegHeadRef, RegHeadID and RegID is read and overwritten by these methods, so call
 * order matters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    public partial class Regs : ClsStatic
    {
        /// <summary>
        /// Reads the head by id and throws on the first failed rule: missing row, the optional flag
        /// column set, already posted or a locked status, a posting lock, fewer than two details,
        /// or an imbalance above 0.01. With a transaction the query runs on that transaction's
        /// connection so it sees uncommitted rows; without one it goes through xClsDb.GetData.
        /// </summary>
        private void ValidatePosting(int regHeadId, MySqlTransaction tx)
        {
            DataTable originalDoc = new DataTable();
            MySqlParameter[] originalParams = { new MySqlParameter(Localization2.UiStrings.kZu(), MySqlDbType.Int32) { Value = regHeadId } };
            if (tx != null)
            {
                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.Lac(), tx.Connection, tx))
                using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
                {
                    cmd.Parameters.AddRange(originalParams);
                    da.Fill(originalDoc);
                }
            }
            else xClsDb.GetData(Localization2.UiStrings.Lac(), originalParams, originalDoc);
            // Only the first row is used; zero rows means the head id does not exist.
            if (originalDoc.Rows.Count == 0)
                throw new InvalidOperationException(Localization2.UiStrings.LAU());
            DataRow row = originalDoc.Rows[0];
            string status = Convert.ToString(row[Localization2.UiStrings.bEl()]) ?? string.Empty;
            bool posted = row[Localization2.UiStrings.gZ()] != DBNull.Value && Convert.ToBoolean(row[Localization2.UiStrings.gZ()]);
            // Columns.Contains is checked first so a result without this column skips the check
            // instead of throwing on the indexer.
            if (
                row.Table.Columns.Contains(Localization2.UiStrings.bFg()) &&
                row[Localization2.UiStrings.bFg()] != DBNull.Value &&
                Convert.ToBoolean(row[Localization2.UiStrings.bFg()]))
                throw new InvalidOperationException(Localization2.UiStrings.LaD());
            if (posted || IsLockedAccountingStatus(status))
                throw new InvalidOperationException(Localization2.UiStrings.Lad());
            // Runs after the posted/status check, so an already posted head reports that error
            // rather than a lock error.
            CheckPostingLock(regHeadId, tx);
            // A null count is treated as 0 and fails the two-detail minimum.
            int originalDetails = row[Localization2.UiStrings.FdP()] == DBNull.Value ? 0 : Convert.ToInt32(row[Localization2.UiStrings.FdP()]);
            if (originalDetails < 2)
                throw new InvalidOperationException(Localization2.UiStrings.LaE());
            decimal originalDebit = row[Localization2.UiStrings.bhp()] == DBNull.Value ? 0m : Convert.ToDecimal(row[Localization2.UiStrings.bhp()]);
            decimal originalCredit = row[Localization2.UiStrings.DAx()] == DBNull.Value ? 0m : Convert.ToDecimal(row[Localization2.UiStrings.DAx()]);
            // The tolerance is inclusive: debit 100.00 against credit 100.01 differs by 0.01 and
            // passes, while 100.02 differs by 0.02 and throws. Null totals count as 0.
            if (Math.Abs(originalDebit - originalCredit) > 0.01m)
                throw new InvalidOperationException(Localization2.UiStrings.Lae());
        }

        /// <summary>
        /// Returns 0 when the query yields null or DBNull, so callers cannot tell a missing head
        /// from a zero reference.
        /// </summary>
        private long GetHeadRef(int regHeadId, MySqlTransaction tx)
        {
            MySqlParameter[] headParams = {
                new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int32) { Value = regHeadId }
            };
            object value = ExecuteScalarCommand(Localization2.UiStrings.LaF(), headParams, tx);
            return value == null || value == DBNull.Value ? 0L : Convert.ToInt64(value);
        }

        /// <summary>
        /// Null or DBNull becomes 0.
        /// </summary>
        private int GetDetailCount(int regHeadId, MySqlTransaction tx)
        {
            object value = ExecuteScalarCommand(Localization2.UiStrings.Laf(),
                new[] { new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int32) { Value = regHeadId } }, tx);
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// Needs a non-null transaction because it builds the command from tx.Connection. Any
        /// DBNull amount or id in a row makes Convert throw, since no null check is done per field.
        /// </summary>
        private List<(int AccountID, decimal Debit, decimal Credit, int SubID, decimal BaseDebit, decimal BaseCredit)> LoadDetailAmounts(int regHeadId, MySqlTransaction tx)
        {
            DataTable details = new DataTable();
            using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.LaG(), tx.Connection, tx))
            using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int32) { Value = regHeadId });
                da.Fill(details);
            }

            var result = new List<(int AccountID, decimal Debit, decimal Credit, int SubID, decimal BaseDebit, decimal BaseCredit)>(details.Rows.Count);
            foreach (DataRow row in details.Rows)
            {
                result.Add((
                    Convert.ToInt32(row[Localization2.UiStrings.BFe()]),
                    Convert.ToDecimal(row[Localization2.UiStrings.WX()]),
                    Convert.ToDecimal(row[Localization2.UiStrings.Ww()]),
                    Convert.ToInt32(row[Localization2.UiStrings.iO()]),
                    Convert.ToDecimal(row[Localization2.UiStrings.bIE()]),
                    Convert.ToDecimal(row[Localization2.UiStrings.bIe()])));
            }
            return result;
        }

        /// <summary>
        /// When RegHeadStatus is not financially effective, the cash check is skipped and
        /// BypassNegativeCashGuard is reset to false, so a bypass cannot carry over to a later
        /// save; otherwise the balance checks run with the given amounts, cost center and settled
        /// invoice.
        /// </summary>
        private void CheckNegativeCash(
            IEnumerable<(int AccountID, decimal Debit, decimal Credit, int SubID, decimal BaseDebit, decimal BaseCredit)> amounts,
            int costCenterId,
            int settledInvoiceId,
            MySqlTransaction tx)
        {
            if (!IsFinanciallyEffectiveStatus(RegHeadStatus))
            {
                BypassNegativeCashGuard = false;
                return;
            }

            CheckCashBalances(amounts, costCenterId, settledInvoiceId, tx);
        }

        /// <summary>
        /// Null or DBNull becomes 0.
        /// </summary>
        private int CountRegHeads(int regHeadId, MySqlTransaction tx)
        {
            MySqlParameter[] countParams = {
                new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int32) { Value = regHeadId }
            };
            object value = ExecuteScalarCommand(Localization2.UiStrings.Lag(), countParams, tx);
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// Creates Dt_Details if it is null and adds only the columns it lacks; existing columns
        /// keep their current types, so repeated calls change nothing.
        /// </summary>
        private void EnsureDetailColumns()
        {
            if (Dt_Details == null)
                Dt_Details = new DataTable(Localization2.UiStrings.kzf());

            var columns = new (string Name, Type Type)[] {
                (Localization2.UiStrings.cED(), typeof(int)),
                (Localization2.UiStrings.aEb(), typeof(int)),
                (Localization2.UiStrings.BFe(), typeof(long)),
                (Localization2.UiStrings.WX(), typeof(decimal)),
                (Localization2.UiStrings.bIE(), typeof(decimal)),
                (Localization2.UiStrings.Ww(), typeof(decimal)),
                (Localization2.UiStrings.bIe(), typeof(decimal)),
                (Localization2.UiStrings.iO(), typeof(int)),
                (Localization2.UiStrings.io(), typeof(int)),
                (Localization2.UiStrings.nD(), typeof(decimal)),
                (Localization2.UiStrings.Wx(), typeof(string)),
                (Localization2.UiStrings.bFt(), typeof(string)),
                (Localization2.UiStrings.bFU(), typeof(int)),
                (Localization2.UiStrings.bFu(), typeof(string)),
                (Localization2.UiStrings.adK(), typeof(int))
            };
            foreach (var column in columns)
            {
                if (!Dt_Details.Columns.Contains(column.Name))
                    Dt_Details.Columns.Add(column.Name, column.Type);
            }
        }

        /// <summary>
        /// Date-stamped types take their code from BuildTypeCode. Other types join the scheme
        /// prefix, a separator, the formatted period and another separator, then append the next
        /// sequence number, padded to the scheme's DigitCount through the format string.
        /// </summary>
        private string GenerateHeadCode(DateTime entryDate, MySqlTransaction tx)
        {
            if (IsDateStampedType(RegHeadType))
                return BuildTypeCode(entryDate, tx);

            NumberingScheme scheme = GetNumberingScheme();
            string period = FormatPeriod(scheme.Period, entryDate);
            string prefix = scheme.Prefix + Localization2.UiStrings.EmptyMarker() + period + Localization2.UiStrings.EmptyMarker();
            int next = NextSequenceNumber(prefix, scheme.Period, entryDate, tx);
            return prefix + next.ToString(string.Format(Localization2.UiStrings.kzG(), scheme.DigitCount));
        }

        /// <summary>
        /// Picks one of three type codes for the transfer kinds, with a fourth for any other type,
        /// and adds the entry date formatted as a string. The query result is used as the number
        /// directly, and 1 when it returns nothing.
        /// </summary>
        private string BuildTypeCode(DateTime entryDate, MySqlTransaction tx)
        {
            string typeCode;
            switch (RegHeadType)
            {
                case DaqiqRegHeadKinds.TransferWriteOff:
                    typeCode = Localization2.UiStrings.kzg();
                    break;
                case DaqiqRegHeadKinds.TransferAdjustPlus:
                    typeCode = Localization2.UiStrings.kzH();
                    break;
                case DaqiqRegHeadKinds.TransferAdjustMinus:
                    typeCode = Localization2.UiStrings.kzh();
                    break;
                default:
                    typeCode = Localization2.UiStrings.kzI();
                    break;
            }
            string datePart = entryDate.ToString(Localization2.UiStrings.kzi());
            object value = ExecuteScalarCommand(Localization2.UiStrings.LaH(), new[] {
                new MySqlParameter(Localization2.UiStrings.kDo(), MySqlDbType.VarChar) { Value = typeCode },
                new MySqlParameter(Localization2.UiStrings.kzj(), MySqlDbType.VarChar) { Value = datePart }
            }, tx);
            int next = value == null || value == DBNull.Value ? 1 : Convert.ToInt32(value);
            return string.Format(Localization2.UiStrings.kzK(), typeCode, datePart, next);
        }

        /// <summary>
        /// Maps the scheme period to one of three period filters, or a fallback filter for any
        /// other value, and adds only the parameters that filter needs: year for the first two
        /// periods, month for the first, the date for the third, and none for the fallback.
        /// </summary>
        private int NextSequenceNumber(string prefix, string period, DateTime entryDate, MySqlTransaction tx)
        {
            string periodFilter;
            if (period == Localization2.UiStrings.kzL())
                periodFilter = Localization2.UiStrings.kzU();
            else if (period == Localization2.UiStrings.JXY())
                periodFilter = Localization2.UiStrings.kzu();
            else if (period == Localization2.UiStrings.kzR())
                periodFilter = Localization2.UiStrings.kzV();
            else
                periodFilter = Localization2.UiStrings.Czl();

            // prefix.Length + 1 is the 1-based position of the first character after the prefix; a
            // 7-character prefix gives 8.
            string sql = string.Format(Localization2.UiStrings.Lah(), prefix.Length + 1, periodFilter);
            List<MySqlParameter> parameters = new List<MySqlParameter> {
                new MySqlParameter(Localization2.UiStrings.kzt(), prefix + Localization2.UiStrings.lh())
            };
            if (period == Localization2.UiStrings.kzL() || period == Localization2.UiStrings.JXY())
                parameters.Add(new MySqlParameter(Localization2.UiStrings.kAz(), entryDate.Year));
            if (period == Localization2.UiStrings.kzL())
                parameters.Add(new MySqlParameter(Localization2.UiStrings.gdS(), entryDate.Month));
            if (period == Localization2.UiStrings.kzR())
                parameters.Add(new MySqlParameter(Localization2.UiStrings.bct(), entryDate.Date));

            object value = ExecuteScalarCommand(sql, parameters.ToArray(), tx);
            // Unlike BuildTypeCode, here one is added to the query result; no result gives 1.
            return value == null || value == DBNull.Value ? 1 : Convert.ToInt32(value) + 1;
        }

        /// <summary>
        /// Returns the reservation key for InsertHead. Heads of the same date-stamped type and
        /// date, or the same scheme prefix and period, get the same key, so their code generation
        /// cannot run at the same time.
        /// </summary>
        private string BuildCodePrefix(DateTime entryDate)
        {
            if (IsDateStampedType(RegHeadType))
                return string.Format(Localization2.UiStrings.LaI(), RegHeadType, entryDate);

            NumberingScheme scheme = GetNumberingScheme();
            return Localization2.UiStrings.Lai() + scheme.Prefix + Localization2.UiStrings.pF() + FormatPeriod(scheme.Period, entryDate);
        }

        /// <summary>
        /// Returns true only when the trimmed code starts with the expected prefix, ignoring case,
        /// followed by one or more digits only. For example prefix + "0042" passes, while prefix +
        /// "" or prefix + "12a" fails. A null or blank code returns false.
        /// </summary>
        private bool IsValidHeadCode(string code, DateTime entryDate)
        {
            code = (code ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
                return false;

            string prefix;
            if (IsDateStampedType(RegHeadType))
            {
                // Every date-stamped type other than the first two falls to the third type code
                // here.
                string typeCode = RegHeadType == DaqiqRegHeadKinds.TransferWriteOff ? Localization2.UiStrings.kzg()
                    : RegHeadType == DaqiqRegHeadKinds.TransferAdjustPlus ? Localization2.UiStrings.kzH()
                    : Localization2.UiStrings.kzh();
                prefix = typeCode + entryDate.ToString(Localization2.UiStrings.kzi()) + Localization2.UiStrings.EmptyMarker();
            }
            else
            {
                NumberingScheme scheme = GetNumberingScheme();
                prefix = scheme.Prefix + Localization2.UiStrings.EmptyMarker() + FormatPeriod(scheme.Period, entryDate) + Localization2.UiStrings.EmptyMarker();
            }
            if (!code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            string suffix = code.Substring(prefix.Length);
            return suffix.Length > 0 && suffix.All(char.IsDigit);
        }

        /// <summary>
        /// Counts heads with this code other than the excluded id; a null result counts as not
        /// existing. Passing 0 as the excluded id checks against all heads.
        /// </summary>
        private bool CodeExists(string code, int excludedRegHeadId, MySqlTransaction tx)
        {
            object value = ExecuteScalarCommand(Localization2.UiStrings.LaJ(), new[] {
                new MySqlParameter(Localization2.UiStrings.kzw(), MySqlDbType.VarChar) { Value = code ?? string.Empty },
                new MySqlParameter(Localization2.UiStrings.kZu(), MySqlDbType.Int32) { Value = excludedRegHeadId }
            }, tx);
            return value != null && value != DBNull.Value && Convert.ToInt32(value) > 0;
        }

        /// <summary>
        /// Throws unless the reservation query returns exactly 1; null, DBNull or 0 all count as
        /// not acquired.
        /// </summary>
        private void ConfirmCodeReserved(string lockKey, MySqlTransaction tx)
        {
            object value = ExecuteScalarCommand(Localization2.UiStrings.kxG(), new[] {
                new MySqlParameter(Localization2.UiStrings.CoF(), MySqlDbType.VarChar) { Value = lockKey }
            }, tx);
            int acquired = value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            if (acquired != 1)
                throw new InvalidOperationException(Localization2.UiStrings.Laj());
        }

        /// <summary>
        /// Errors are logged and not rethrown, because this runs from InsertHead's finally block,
        /// where throwing would replace the original exception or fail an insert that already
        /// succeeded.
        /// </summary>
        private void ReleaseCodeReservation(string lockKey, MySqlTransaction tx)
        {
            try
            {
                ExecuteScalarCommand(Localization2.UiStrings.Coe(), new[] {
                    new MySqlParameter(Localization2.UiStrings.CoF(), MySqlDbType.VarChar) { Value = lockKey }
                }, tx);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Concurrency, Localization2.UiStrings.LaK(), null,
                    Localization2.UiStrings.fg(), Localization2.UiStrings.Lak(), null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Without a transaction the work goes through xClsDb.InConnection with the closure's
        /// Execute; with one, the head is inserted directly on that transaction.
        /// </summary>
        private void RegenerateOnConnection(MySqlTransaction tx, bool regenerateRef)
        {
            RegenerateClosure closure = new RegenerateClosure();
            closure.Owner = this;
            closure.regenerateRef = regenerateRef;
            if (tx == null)
            {
                xClsDb.InConnection(closure.Execute);
                return;
            }
            InsertHead(tx, closure.regenerateRef);
        }

        /// <summary>
        /// Inserts a new head and stores the returned id in RegHeadID. The entry date falls back to
        /// now when CreatedDate is unset, and the same date drives the reservation key, the code
        /// pattern and the generated code.
        /// </summary>
        private void InsertHead(MySqlTransaction tx, bool regenerateRef)
        {
            ResolveCurrencyAndRates();
            List<string> columns = new List<string> {
                Localization2.UiStrings.aEB(), Localization2.UiStrings.WY(), Localization2.UiStrings.bBg(), Localization2.UiStrings.FEl(), Localization2.UiStrings.bes(), Localization2.UiStrings.bBH(),
                Localization2.UiStrings.bEl(), Localization2.UiStrings.tt(), Localization2.UiStrings.gZ(), Localization2.UiStrings.gC(), Localization2.UiStrings.iO(), Localization2.UiStrings.io(), Localization2.UiStrings.nD(),
                Localization2.UiStrings.biA(), Localization2.UiStrings.bia(), Localization2.UiStrings.biB(), Localization2.UiStrings.bib(), Localization2.UiStrings.adj(), Localization2.UiStrings.dLd(),
                Localization2.UiStrings.CRs(), Localization2.UiStrings.CRT(), Localization2.UiStrings.cCU()
            };
            string sql = CurrencyCompat.BuildInsertSql(Localization2.UiStrings.aEa(), columns, true);
            DateTime entryDate = CreatedDate == default ? DateTime.Now : CreatedDate;
            string entryLockKey = BuildCodePrefix(entryDate);
            // Blank codes and codes that match the generated pattern are regenerated under the
            // reservation, so a typed code in that pattern is replaced by the next number. Codes
            // outside the pattern are kept as entered.
            bool shouldLockEntryNumber = string.IsNullOrWhiteSpace(RegHeadCode) || IsValidHeadCode(RegHeadCode, entryDate);
            bool entryLockAcquired = false;
            try
            {
                if (shouldLockEntryNumber)
                {
                    ConfirmCodeReserved(entryLockKey, tx);
                    // Set only after the reservation succeeds, so the finally block never releases
                    // a reservation this call did not get.
                    entryLockAcquired = true;
                    RegHeadCode = GenerateHeadCode(entryDate, tx);
                }
                // Runs for both generated and kept codes; because the excluded id is 0, any
                // existing head with the same code rejects the insert.
                if (CodeExists(RegHeadCode, 0, tx)) throw new InvalidOperationException(Localization2.UiStrings.LaL());
                // A new reference is drawn when requested or when none is set yet; a nonzero
                // RegHeadRef is otherwise kept.
                if (regenerateRef || RegHeadRef == 0) RegHeadRef = xClsMain.GetRefCode();
                object result = ExecuteScalarCommand(sql, BuildHeadParameters(), tx);
                // The insert must return the new id; null or DBNull throws before RegHeadID is
                // changed.
                if (result == null || result == DBNull.Value) throw new InvalidOperationException(Localization2.UiStrings.Lal());
                RegHeadID = Convert.ToInt32(result);
            }
            finally
            {
                if (entryLockAcquired)
                    ReleaseCodeReservation(entryLockKey, tx);
            }
        }
        private void UpdateHead(MySqlTransaction tx)
        {
            ResolveCurrencyAndRates();
            List<string> columns = new List<string> {
                Localization2.UiStrings.LaM(), Localization2.UiStrings.Lam(), Localization2.UiStrings.LaN(), Localization2.UiStrings.Lan(), Localization2.UiStrings.LaO(), Localization2.UiStrings.Lao(),
                Localization2.UiStrings.kxs(), Localization2.UiStrings.LaP(), Localization2.UiStrings.Lap(), Localization2.UiStrings.kxT(), Localization2.UiStrings.kxt(), Localization2.UiStrings.LaQ(),
                Localization2.UiStrings.kxu(), Localization2.UiStrings.kxV(), Localization2.UiStrings.kxv(), Localization2.UiStrings.kxW(), Localization2.UiStrings.kxN(), Localization2.UiStrings.Laq()
            };
            // The approver columns are added only when the schema contract reports them on this
            // database, so older schemas still get a valid statement.
            if (RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.HasJournalApproverColumns(xClsDb))
            {
                columns.Add(Localization2.UiStrings.LaR());
                columns.Add(Localization2.UiStrings.Lar());
            }
            string sql = CurrencyCompat.BuildUpdateSql(Localization2.UiStrings.aEa(), columns, Localization2.UiStrings.LaS());
            RunCommand(sql, BuildInsertParameters(), tx);
        }
        /// <summary>
        /// Sets RegID from the insert's returned value, then calls ResetDefaults when updated is
        /// true.
        /// </summary>
        private void InsertDetail(MySqlTransaction tx, bool updated)
        {
            ResolveCurrencyAndRates();
            List<string> columns = new List<string> { Localization2.UiStrings.aEb(), Localization2.UiStrings.BFe(), Localization2.UiStrings.Wx(), Localization2.UiStrings.bFu(), Localization2.UiStrings.WX(), Localization2.UiStrings.Ww(), Localization2.UiStrings.bFt(), Localization2.UiStrings.bFU(), Localization2.UiStrings.adK(), Localization2.UiStrings.iO(), Localization2.UiStrings.io(), Localization2.UiStrings.nD(), Localization2.UiStrings.bIE(), Localization2.UiStrings.bIe() };
            string sql = CurrencyCompat.BuildInsertSql(Localization2.UiStrings.cDZ(), columns, true);
            object result = ExecuteScalarCommand(sql, BuildUpdateParameters(), tx);
            RegID = Convert.ToInt32(result);
            if (updated) ResetDefaults();
        }
        /// <summary>
        /// Returns the value unchanged when it is null, short enough, or max is not positive.
        /// Otherwise it keeps max - 1 characters and adds the marker, so the result is exactly max
        /// long: a 600-character note with max 500 keeps 499 characters plus the marker. With max 1
        /// only the marker is returned.
        /// </summary>
        private static string TruncateText(string value, int max)
        {
            if (value == null || max <= 0 || value.Length <= max)
                return value;
            return max != 1 ? value.Substring(0, max - 1) + Localization2.UiStrings.bhW() : Localization2.UiStrings.bhW();
        }
        /// <summary>
        /// Builds the head insert parameters from current state. A new Guid string is made on every
        /// call, so each call gives a different value. UpdatedDate and RateDate fall back to the
        /// created date.
        /// </summary>
        private MySqlParameter[] BuildHeadParameters()
        {
            DateTime created = CreatedDate == default ? DateTime.Now : CreatedDate;
            DateTime updated = UpdatedDate ?? created;
            ResolveCurrencyAndRates();
            // Optional ids become DBNull unless they hold a value above zero. Notes are cut to 500
            // and the source document type to 50 through TruncateText; null notes and a blank
            // source type are sent as DBNull. IsFxRevaluation is sent as 1 or 0.
            return new MySqlParameter[] {
                new MySqlParameter(Localization2.UiStrings.kYG(), MySqlDbType.VarChar) { Value = Guid.NewGuid().ToString() },
                new MySqlParameter(Localization2.UiStrings.Las(), MySqlDbType.Int64) { Value = RegHeadRef },
                new MySqlParameter(Localization2.UiStrings.kzw(), MySqlDbType.VarChar) { Value = RegHeadCode },
                new MySqlParameter(Localization2.UiStrings.LaT(), MySqlDbType.DateTime) { Value = created },
                new MySqlParameter(Localization2.UiStrings.Lat(), MySqlDbType.DateTime) { Value = updated },
                new MySqlParameter(Localization2.UiStrings.Duv(), MySqlDbType.Int32) { Value = RegHeadType },
                new MySqlParameter(Localization2.UiStrings.DuW(), MySqlDbType.Text) { Value = TruncateText(RegHeadNotes, 500) ?? (object)DBNull.Value },
                new MySqlParameter(Localization2.UiStrings.LaU(), MySqlDbType.VarChar) { Value = RegHeadStatus },
                new MySqlParameter(Localization2.UiStrings.aDT(), MySqlDbType.Int32) { Value = UserID },
                new MySqlParameter(Localization2.UiStrings.Lau(), MySqlDbType.Bit) { Value = IsClosed },
                new MySqlParameter(Localization2.UiStrings.bqp(), MySqlDbType.Int32) { Value = FiscalYearID },
                new MySqlParameter(Localization2.UiStrings.bEp(), MySqlDbType.Int32) { Value = CurrencyID },
                new MySqlParameter(Localization2.UiStrings.bEQ(), MySqlDbType.Int32) { Value = BaseCurrencyID },
                new MySqlParameter(Localization2.UiStrings.bEq(), MySqlDbType.Decimal) { Value = ExchangeRate },
                new MySqlParameter(Localization2.UiStrings.bph(), MySqlDbType.DateTime) { Value = RateDate ?? created },
                new MySqlParameter(Localization2.UiStrings.bpI(), MySqlDbType.VarChar) { Value = DocumentExchangeRateService.NormalizeRateType(RateType) },
                new MySqlParameter(Localization2.UiStrings.kYL(), MySqlDbType.Int64) { Value = ExchangeRateID.HasValue && ExchangeRateID.Value > 0 ? (object)ExchangeRateID.Value : DBNull.Value },
                new MySqlParameter(Localization2.UiStrings.kYl(), MySqlDbType.VarChar) { Value = RateSource ?? string.Empty },
                new MySqlParameter(Localization2.UiStrings.BCz(), MySqlDbType.Int32) { Value = CostCenterID.HasValue && CostCenterID.Value > 0 ? (object)CostCenterID.Value : DBNull.Value },
                new MySqlParameter(Localization2.UiStrings.LaV(), MySqlDbType.Int16) { Value = IsFxRevaluation ? 1 : 0 },
                new MySqlParameter(Localization2.UiStrings.CRf(), MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(SourceDocType) ? (object)DBNull.Value : TruncateText(SourceDocType, 50) },
                new MySqlParameter(Localization2.UiStrings.CRG(), MySqlDbType.Int64) { Value = SourceDocID.HasValue && SourceDocID.Value > 0 ? (object)SourceDocID.Value : DBNull.Value }
            };
        }
    }
}
