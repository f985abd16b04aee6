/*
 * Helper classes nested in Regs that act on a Regs instance through its Owner field and work on
 * its Dt_Details table and its database connection. The two context classes post and unpost one
 * registration head inside a transaction the caller supplies. Each runs its checks first, then
 * writes the new status, then refreshes the owner's state and cash flow. Small holder classes keep
 * the values that their one-method predicates, mappers and actions need. Four iterator classes
 * walk Dt_Details and return each row that is not deleted as a tuple, turning DBNull or missing
 * columns into 0 or an empty string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using AccountModels;
using RalveDor.AppForms.Projects;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    public partial class Regs : ClsStatic
    {
        private sealed partial class ApprovalContext
        {
            /// <summary>
            /// Posts the head held in regHeadId, using the connection and transaction the caller
            /// supplies. Validation runs first: the posting check, then the cost center ids, then
            /// the opening-kind accounts, then the cash balances. The status write runs only if
            /// none of them throws. A failure therefore leaves the write undone, and what happens
            /// to the transaction is up to the caller.
            /// </summary>
            internal void PostRegistration(MySqlConnection connection, MySqlTransaction transaction)
            {
                // Runs first, so a head that fails the owner's posting check throws before any
                // query or write below.
                this.Owner.ValidatePosting(this.regHeadId, transaction);
                // Collects int ids from two sources, the scalar below and the first column of the
                // adapter query, for a single call to EnsureCanPostToCostCenters.
                List<int?> costCenterIds = new List<int?>();
                // The scalar result is added only when it is neither null nor DBNull. A head with
                // no value here adds nothing to the list.
                object headerCostCenter = this.Owner.ExecuteScalarCommand(
                    Messages.MessageTexts.ayH(),
                    new MySqlParameter[1]
                    {
                        new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int32)
                        {
                            // regHeadId is the only parameter of the scalar query and is bound as
                            // Int32.
                            Value = this.regHeadId
                        }
                    },
                    transaction);
                // Both null (no row) and DBNull (a row holding NULL) are checked, because
                // Convert.ToInt32 would throw on DBNull.
                if (headerCostCenter != null && headerCostCenter != DBNull.Value)
                    costCenterIds.Add(new int?(Convert.ToInt32(headerCostCenter)));
                // Filled by the adapter below. Only column 0 of each row is read afterward.
                DataTable dataTable = new DataTable();
                // The command uses the caller's connection and transaction, so it sees any
                // uncommitted work done earlier in the same transaction.
                using (MySqlCommand selectCommand =
                       new MySqlCommand(Messages.MessageTexts.ayh(), connection, transaction))
                {
                    // Disposing the adapter and the command after Fill leaves dataTable filled,
                    // since the rows are copied into it.
                    using (MySqlDataAdapter mySqlDataAdapter =
                           new MySqlDataAdapter(selectCommand))
                    {
                        // The parameter is added before Fill, because the adapter runs
                        // selectCommand with whatever parameters it has at that moment.
                        selectCommand.Parameters.Add(
                            new MySqlParameter(Localization2.UiStrings.NL(),
                                MySqlDbType.Int32)
                            {
                                Value =
                                    regHeadId
                            });
                        // Fill opens no new connection here; it runs on the connection the
                        // transaction already uses.
                        mySqlDataAdapter.Fill(dataTable);
                    }
                }

                // Rows whose first column is DBNull are skipped. The same id can appear more than
                // once, for example when the header and a detail row carry the same value.
                foreach (DataRow row in dataTable.Rows)
                {
                    // Example: rows holding 5, DBNull and 7, together with a header value of 5,
                    // give the list [5, 5, 7].
                    if (row[0] != DBNull.Value)
                        costCenterIds.Add(new int?(Convert.ToInt32(row[0])));
                }

                // The validation service is built and called only when at least one id was found.
                // A head with no ids skips this check.
                if (costCenterIds.Count > 0)
                    new ProjectCostCenterValidationService(this.Owner.xClsDb)
                        .EnsureCanPostToCostCenters(costCenterIds);
                // The Owner fields are set here, before the later checks and helpers run, so any
                // of them that read the owner see this head.
                this.Owner.RegHeadID = this.regHeadId;
                // RegHeadRef on the owner comes from GetHeadRef. The local RegHeadRef passed to
                // EnsureAccountsAcceptPostings comes from a separate scalar query below.
                this.Owner.RegHeadRef = this.Owner.GetHeadRef(this.regHeadId, transaction);
                // The result of CountRegHeads is stored as RegHeadType and then decides, through
                // IsOpening, whether the account check below runs.
                this.Owner.RegHeadType = this.Owner.CountRegHeads(this.regHeadId, transaction);
                // A null or DBNull result becomes an empty reference string on the next line, so
                // the value passed on is never null.
                object rawHeadRef = this.Owner.ExecuteScalarCommand(
                    Messages.MessageTexts.ayI(),
                    new MySqlParameter[1]
                    {
                        new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int32)
                        {
                            // Bound as Int32, like every regHeadId parameter in this class.
                            Value =
                                this.regHeadId
                        }
                    },
                    transaction);
                // Convert.ToString gives an empty string for null, and the ?? keeps the value
                // non-null whatever it returns.
                string RegHeadRef = Convert.ToString(rawHeadRef) ?? string.Empty;
                // The detail lines of the head, loaded inside the transaction. Item4 is the int in
                // the six-part tuple that BaseCurrencyFilter compares with the base currency id.
                IEnumerable<ValueTuple<int, decimal, decimal, int, decimal, decimal>>
                    detailAmounts = this.Owner.LoadDetailAmounts(this.regHeadId, transaction);
                // The account check runs only for head types that IsOpening accepts. The tuples
                // are mapped lazily through ExtendWithLabel into four-part tuples.
                if (MelroliaRegHeadKinds.IsOpening(this.Owner.RegHeadType))
                    this.Owner.EnsureAccountsAcceptPostings(
                        detailAmounts.Select<
                            ValueTuple<int, decimal, decimal, int, decimal, decimal>,
                            ValueTuple<int, decimal, decimal, string>>(DelegateCache.LabeledTupleMapper ??
                                                                       (DelegateCache.LabeledTupleMapper =
                                                                           new Func<ValueTuple<int, decimal, decimal, int, decimal, decimal>,
                                                                               ValueTuple<int, decimal, decimal, string>>(
                                                                               DelegateCache.Shared.ExtendWithLabel))),
                        this.Owner.RegHeadType, RegHeadRef, transaction);
                // UserID and BypassNegativeCashGuard are assigned before CheckCashBalances, so any
                // read of them inside that call sees this approval's user and override flag.
                this.Owner.UserID = this.approvingUserId;
                this.Owner.BypassNegativeCashGuard = this.negativeCashOverrideApproved;
                // LoadDetailAmounts is called again here to get a fresh sequence for the cash
                // check, which also gets the detail count and head type.
                this.Owner.CheckCashBalances(this.Owner.LoadDetailAmounts(this.regHeadId, transaction),
                    this.Owner.GetDetailCount(this.regHeadId, transaction), this.Owner.RegHeadType, transaction);
                // writeApprover chooses between two status update statements. Only the first one
                // is given the extra approver parameter added below.
                string CommandText = this.writeApprover
                    ? Messages.MessageTexts.ayJ()
                    : Messages.MessageTexts.ayi();
                // Both statements share these two parameters: a status string and the head id.
                List<MySqlParameter> statusParameters =
                    new List<MySqlParameter>()
                    {
                        new MySqlParameter(Messages.MessageTexts.ayj(), MySqlDbType.VarString)
                        {
                            // The same OA() string is written to the owner's RegHeadStatus after
                            // the command runs, so the in-memory status matches the value sent to
                            // the database.
                            Value =
                                Localization2.UiStrings.OA()
                        },
                        new MySqlParameter(Localization2.UiStrings.kZu(), MySqlDbType.Int32)
                        {
                            Value =
                                this.regHeadId
                        }
                    };
                // An approvingUserId of 0 or below is sent as DBNull, not as 0. For example, 12 is
                // bound as 12, while 0 is bound as NULL.
                if (this.writeApprover)
                    statusParameters.Add(
                        new MySqlParameter(
                            Localization2.UiStrings.JVa(),
                            MySqlDbType.Int32)
                        {
                            Value =
                                this.approvingUserId >
                                0
                                    ? (object)
                                    this
                                        .approvingUserId
                                    : DBNull.Value
                        });
                // The only write in this method. Every check above has to pass before it runs.
                this.Owner.RunCommand(CommandText, statusParameters.ToArray<MySqlParameter>(), transaction);
                // The owner's status changes only after RunCommand returns. If the update throws,
                // the in-memory status keeps its old value.
                this.Owner.RegHeadStatus = Localization2.UiStrings.OA();
                // Runs last, after the status is set on the owner and in the database.
                this.Owner.SyncCashFlowOnSave(transaction);
            }
        }

        /// <summary>
        /// Holds the head id and owner for UnpostRegistration, which moves a head back to the nz()
        /// status after a set of checks.
        /// </summary>
        private sealed class DraftReturnContext
        {
            /// <summary>
            /// The head to unpost. It is bound as Int32 into both the select and the update.
            /// </summary>
            public int regHeadId;

            /// <summary>
            /// The Regs instance whose checks, commands and fields UnpostRegistration uses and
            /// changes.
            /// </summary>
            public Regs Owner;

            /// <summary>
            /// Checks run in this order: a row must exist, then the fiscal-year flag, then the
            /// closed flag or a hard-locked stage, then a permanent stage, then the owner's posting
            /// lock. The status update runs only after all of them pass.
            /// </summary>
            internal void UnpostRegistration(MySqlConnection connection, MySqlTransaction transaction)
            {
                // Gets one row for the head. Only Rows[0] is read, through three named columns.
                DataTable dataTable = new DataTable();
                // Uses the caller's connection and transaction, like the select in
                // PostRegistration.
                using (MySqlCommand selectCommand =
                       new MySqlCommand(Localization2.UiStrings.LbW(), connection, transaction))
                {
                    // The adapter fills dataTable in Fill; both objects are disposed once the rows
                    // are copied.
                    using (MySqlDataAdapter mySqlDataAdapter =
                           new MySqlDataAdapter(selectCommand))
                    {
                        // The parameter is named with kZu(), the same name the update statement
                        // below uses for the head id.
                        selectCommand.Parameters.Add(
                            new MySqlParameter(Localization2.UiStrings.kZu(),
                                MySqlDbType.Int32)
                            {
                                Value =
                                    this
                                        .regHeadId
                            });
                        // Gives zero rows when the query matches nothing, which the next check
                        // turns into an exception.
                        mySqlDataAdapter.Fill(dataTable);
                    }
                }

                // With no row there is nothing to check, so the method throws before any write.
                if (dataTable.Rows.Count == 0)
                    throw new InvalidOperationException(Localization2.UiStrings.LAU());
                // The stage string feeds IsHardLockedAccountingStatus and IsPermanentStatus. The
                // ?? falls back to EmptyValueText() if the conversion gives null.
                string Stage = Convert.ToString(dataTable.Rows[0][Localization2.UiStrings.bEl()]) ??
                               Localization2.UiStrings.EmptyValueText();
                // DBNull counts as false here and in the flag below. Only a non-null value that
                // converts to true blocks the unposting.
                bool isClosed = dataTable.Rows[0][Localization2.UiStrings.gZ()] != DBNull.Value &&
                             Convert.ToBoolean(dataTable.Rows[0][Localization2.UiStrings.gZ()]);
                // Read separately from isClosed, so each condition throws its own message.
                bool isFiscalYearClosed = dataTable.Rows[0][Localization2.UiStrings.bFg()] != DBNull.Value &&
                             Convert.ToBoolean(dataTable.Rows[0][Localization2.UiStrings.bFg()]);
                // Checked before the other conditions. A head with the fiscal-year flag set gets
                // the ayK() message even if it is also closed or locked.
                if (isFiscalYearClosed)
                    throw new InvalidOperationException(
                        Messages.MessageTexts
                            .ayK());
                // Either a set closed flag or a stage that the static check treats as hard-locked
                // gives the same ayk() exception.
                if (isClosed || Regs.IsHardLockedAccountingStatus(Stage))
                    throw new InvalidOperationException(
                        Messages.MessageTexts
                            .ayk());
                // Checked after the lock test, so a stage that is both hard-locked and permanent
                // reports the lock message.
                if (Regs.IsPermanentStatus(Stage))
                    throw new InvalidOperationException(
                        Messages.MessageTexts
                            .ayL());
                // The owner's own posting-lock check runs last and can still throw before the
                // update.
                this.Owner.CheckPostingLock(this.regHeadId, transaction);
                // Writes the nz() status for the head. It is the only write in this method and
                // runs inside the caller's transaction.
                this.Owner.RunCommand(Messages.MessageTexts.ayl(), new MySqlParameter[2]
                {
                    new MySqlParameter(Localization2.UiStrings.bZw(), MySqlDbType.VarString)
                    {
                        // The same nz() value is copied to Owner.RegHeadStatus after the command,
                        // keeping the database and the owner in step.
                        Value =
                            Localization2.UiStrings
                                .nz()
                    },
                    new MySqlParameter(Localization2.UiStrings.kZu(), MySqlDbType.Int32)
                    {
                        Value =
                            this
                                .regHeadId
                    }
                }, transaction);
                // The owner fields are set only after the update succeeds, so SyncCashFlow runs
                // against this head.
                this.Owner.RegHeadID = this.regHeadId;
                this.Owner.RegHeadStatus = Localization2.UiStrings.nz();
                // Calls SyncCashFlow, while PostRegistration calls SyncCashFlowOnSave. Each
                // context ends with its own cash-flow call.
                this.Owner.SyncCashFlow(transaction);
            }
        }

        /// <summary>
        /// Stores a flag so that a later call to Execute can run InsertHead with no argument in its
        /// first parameter.
        /// </summary>
        private sealed class RegenerateClosure
        {
            public Regs Owner;

            /// <summary>
            /// Passed unchanged as the second argument of InsertHead.
            /// </summary>
            public bool regenerateRef;

            /// <summary>
            /// Takes no parameters, so it fits a parameterless action. The first argument of
            /// InsertHead is always null here.
            /// </summary>
            internal void Execute() => this.Owner.InsertHead(null, this.regenerateRef);
        }

        /// <summary>
        /// A predicate holder that picks out detail lines whose currency is set and differs from
        /// the base currency.
        /// </summary>
        private sealed class BaseCurrencyFilter
        {
            /// <summary>
            /// Must be set before IsForeignCurrencyLine is used. If it is left at 0, every line
            /// with a positive currency counts as foreign.
            /// </summary>
            public int baseCurrencyId;

            /// <summary>
            /// Item4 is the currency id in the six-part detail tuple. With baseCurrencyId 1, a line
            /// with 3 is foreign, while lines with 0 or 1 are not, because 0 means no currency was
            /// set.
            /// </summary>
            internal bool IsForeignCurrencyLine(ValueTuple<int, decimal, decimal, int, decimal, decimal> line) =>
                line.Item4 > 0 && line.Item4 != this.baseCurrencyId;
        }

        /// <summary>
        /// Holds an account id and a currency id for two overloaded predicates: one matches on the
        /// account alone, the other on account and currency.
        /// </summary>
        private sealed class AccountMatcher
        {
            public int accId;
            /// <summary>
            /// Read only by the AccountCurrencyAmount overload. The AccountCredit overload ignores
            /// it.
            /// </summary>
            public int accountCurrencyId;

            /// <summary>
            /// Matches any line with this account whatever its currency. For example, with accId
            /// 40, lines for account 40 in two currencies both match.
            /// </summary>
            internal bool MatchesAccount(AccountCredit<int, decimal> line) => line.AccId == this.accId;

            /// <summary>
            /// Both parts must be equal. With accId 40 and accountCurrencyId 2, a line for account
            /// 40 in currency 3 does not match.
            /// </summary>
            internal bool MatchesAccount(AccountCurrencyAmount<int, int, decimal> line) =>
                line.AccId == this.accId && line.CurrencyId == this.accountCurrencyId;
        }

        /// <summary>
        /// Runs a statement on the connection of the stored transaction, so callers need to pass
        /// only the text and the parameters.
        /// </summary>
        private sealed class CommandExecutor
        {
            /// <summary>
            /// The command takes its connection from this transaction, so the transaction must
            /// still be open when ExecuteCommand runs.
            /// </summary>
            public MySqlTransaction effectiveTransaction;

            internal void ExecuteCommand(string commandText, MySqlParameter[] parameters)
            {
                using (MySqlCommand command = new MySqlCommand(commandText,
                           this.effectiveTransaction.Connection, this.effectiveTransaction))
                {
                    // Allows 120 seconds, instead of the provider's shorter default, before the
                    // command times out.
                    command.CommandTimeout = 120;
                    // A null parameter array is allowed and runs the statement with no parameters.
                    if (parameters != null)
                        command.Parameters.AddRange(parameters);
                    // The affected-row count is discarded. A failure surfaces only as an
                    // exception.
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads one amount from a row, trying the preferred column first and then the fallback
        /// column.
        /// </summary>
        private sealed class AmountReader
        {
            /// <summary>
            /// Used only when it is non-blank, exists in the row's table and holds a non-null value
            /// in that row.
            /// </summary>
            public string preferredBaseColumn;
            /// <summary>
            /// Tried only when the preferred column gives nothing. If it also fails the same tests,
            /// the result is 0.
            /// </summary>
            public string fallbackColumn;

            /// <summary>
            /// Example: if the preferred column holds DBNull and the fallback holds 15.5, the
            /// result is 15.5. If neither column exists, the result is 0, so a missing column never
            /// throws here.
            /// </summary>
            internal decimal ReadAmount(DataRow row)
            {
                // The column name is checked with Contains before row[...] is indexed, because
                // indexing a missing column throws.
                if (!string.IsNullOrWhiteSpace(this.preferredBaseColumn) &&
                    row.Table.Columns.Contains(this.preferredBaseColumn) &&
                    row[this.preferredBaseColumn] != DBNull.Value)
                    return MelroliaDecimalPrecision.ToDecimalOrZero(row[this.preferredBaseColumn]);
                // Non-null values still go through ToDecimalOrZero, the same conversion the
                // preferred column uses.
                return !string.IsNullOrWhiteSpace(this.fallbackColumn) &&
                       row.Table.Columns.Contains(this.fallbackColumn) &&
                       row[this.fallbackColumn] != DBNull.Value
                    ? MelroliaDecimalPrecision.ToDecimalOrZero(row[this.fallbackColumn])
                    : 0M;
            }
        }

        /// <summary>
        /// Turns an (account id, amount) pair into a SanadPostingAccountLine that takes its cost
        /// center from the stored sanad.
        /// </summary>
        private sealed class PostingLineMapper
        {
            public Sanad sanad;

            /// <summary>
            /// The pair's account id may be null and is copied as it is. Every line made from one
            /// mapper gets the same CenterID.
            /// </summary>
            internal Regs.SanadPostingAccountLine ToAccountLine(
                ValueTuple<int?, decimal> x)
            {
                // When sanad is null, the ?. gives a null CostCenterID instead of throwing.
                return new Regs.SanadPostingAccountLine()
                {
                    AccID = x.Item1,
                    Amount = x.Item2,
                    CostCenterID = this.sanad?.CenterID,
                };
            }
        }

        /// <summary>
        /// Shared state for building posting lines from a list of account lines. Its predicates
        /// compare account ids, and CreatePostingLine stamps each new line with the next line
        /// number.
        /// </summary>
        private sealed class AccountPostingContext
        {
            /// <summary>
            /// IsFirstAccount reads accounts[0], so the list must hold at least one line before
            /// that predicate is used.
            /// </summary>
            public List<Regs.SanadPostingAccountLine> accounts;
            /// <summary>
            /// May be null. IsPartyAccount then matches only lines whose AccID is also null.
            /// </summary>
            public int? partyAcc;
            public string regTypeText;
            public Sanad sanad;
            public string noPaper;
            /// <summary>
            /// The number for the next line. CreatePostingLine hands it out and then increases it,
            /// so it keeps growing across calls.
            /// </summary>
            public int lineNo;

            /// <summary>
            /// Two nullable ids are equal when both are null, or when both hold the same value. For
            /// example, 7 against 7 gives true, null against null gives true, and 7 against null
            /// gives false.
            /// </summary>
            internal bool IsFirstAccount(Regs.SanadPostingAccountLine l)
            {
                int? accId = l.AccID;
                int? accId2 = this.accounts[0].AccID;
                // The non-short-circuit & evaluates both sides. The HasValue test stops a null
                // from matching an actual 0, since GetValueOrDefault turns null into 0.
                return accId.GetValueOrDefault() == accId2.GetValueOrDefault() & accId.HasValue == accId2.HasValue;
            }

            /// <summary>
            /// Uses the same null-aware equality as IsFirstAccount, but compares against partyAcc.
            /// </summary>
            internal bool IsPartyAccount(Regs.SanadPostingAccountLine l)
            {
                int? accId = l.AccID;
                int? partyAcc = this.partyAcc;
                return accId.GetValueOrDefault() == partyAcc.GetValueOrDefault() & accId.HasValue == partyAcc.HasValue;
            }

            /// <summary>
            /// Builds one posting line with the debit, credit and cost center given by the caller.
            /// Notes come from sanad.ShNotes, so sanad must not be null.
            /// </summary>
            internal Regs.RegPostingLine CreatePostingLine(
                Regs.SanadPostingAccountLine l, decimal debit, decimal credit, int? costCenterId)
            {
                Regs.RegPostingLine postingLine = new Regs.RegPostingLine();
                postingLine.AccID = l.AccID;
                postingLine.Debit = debit;
                postingLine.Credit = credit;
                postingLine.RegType = this.regTypeText;
                postingLine.Notes = this.sanad.ShNotes;
                postingLine.NoPaper = this.noPaper;
                int lineNo = this.lineNo;
                this.lineNo = lineNo + 1;
                postingLine.LineNo = lineNo;
                postingLine.CostCenterID = costCenterId;
                // Runs after every other field is set, so ApplyForeignCurrency receives the
                // complete posting line.
                Regs.ApplyForeignCurrency(this.sanad, l, postingLine);
                return postingLine;
            }
        }

        /// <summary>
        /// Maps pairs the same way PostingLineMapper does: the account id and amount are copied,
        /// and the cost center comes from sanad.
        /// </summary>
        private sealed class AccountLineMapper
        {
            public Sanad sanad;

            /// <summary>
            /// A null sanad gives a null CostCenterID. A null account id stays null.
            /// </summary>
            internal Regs.SanadPostingAccountLine ToAccountLine(
                ValueTuple<int?, decimal> x)
            {
                return new Regs.SanadPostingAccountLine()
                {
                    AccID = x.Item1,
                    Amount = x.Item2,
                    CostCenterID = this.sanad?.CenterID,
                };
            }
        }

        /// <summary>
        /// Walks Dt_Details lazily as (account, debit, credit) tuples. A single object acts as both
        /// the sequence and its enumerator, and the state field tracks its progress.
        /// </summary>
        private sealed class DetailAmountsIterator : IEnumerable<ValueTuple<int, decimal, decimal>>, IEnumerable,
            IEnumerator<ValueTuple<int, decimal, decimal>>, IDisposable, IEnumerator
        {
            /// <summary>
            /// -2 means the sequence has not been enumerated yet, 0 means ready to start, -3 means
            /// inside the row loop, 1 means paused after a result, and -1 means finished or
            /// running.
            /// </summary>
            private int state;
            private ValueTuple<int, decimal, decimal> current;
            /// <summary>
            /// GetEnumerator reuses this object only on the thread that created it, so a sequence
            /// shared across threads gives each thread its own enumerator.
            /// </summary>
            private int initialThreadId;
            public Regs Owner;
            /// <summary>
            /// The enumerator of Dt_Details.Rows. It is set on the first MoveNext and released when
            /// the rows run out or on Dispose.
            /// </summary>
            private IEnumerator rowEnumerator;

            /// <summary>
            /// The state passed in is kept as it is. GetEnumerator later moves a fresh -2 instance
            /// to 0.
            /// </summary>
            [DebuggerHidden]
            public DetailAmountsIterator(int initialState)
            {
                this.state = initialState;
                this.initialThreadId = Environment.CurrentManagedThreadId;
            }

            /// <summary>
            /// Releases the row enumerator only when enumeration is in progress (-3 or 1). Any
            /// other state just resets to -2.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                int currentState = this.state;
                if (currentState == -3 || currentState == 1)
                    this.ReleaseEnumerator();

                this.rowEnumerator = null;
                this.state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                // Stays false only if an exception leaves the try block, and in that case the
                // finally block disposes this iterator.
                bool finished = false;
                try
                {
                    Regs owner = this.Owner;
                    // Case 0 sets up on the first call, case 1 resumes after a result, and every
                    // other state means enumeration has already ended.
                    switch (this.state)
                    {
                        case 0:
                            this.state = -1;
                            // A null Dt_Details gives an empty sequence instead of throwing.
                            if (owner.Dt_Details == null)
                            {
                                finished = true;
                                return false;
                            }

                            // Rows are read as they are while enumerating. Changing
                            // Dt_Details.Rows during enumeration can make the underlying
                            // enumerator throw.
                            this.rowEnumerator = owner.Dt_Details.Rows.GetEnumerator();
                            this.state = -3;
                            break;
                        case 1:
                            this.state = -3;
                            break;
                        // Covers -1 and -2 as well, so calling MoveNext after the end, or before
                        // GetEnumerator, keeps returning false.
                        default:
                            finished = true;
                            return false;
                    }

                    while (this.rowEnumerator.MoveNext())
                    {
                        DataRow row = (DataRow)this.rowEnumerator.Current;
                        // Deleted rows are skipped, because reading fields of a deleted row
                        // through the default version throws.
                        if (row.RowState == DataRowState.Deleted)
                            continue;
                        int accountId;
                        // A DBNull account becomes 0. Debit and credit likewise become 0 when
                        // DBNull.
                        if (row[Localization2.UiStrings.BFe()] != DBNull.Value)
                            accountId = Convert.ToInt32(row[Localization2.UiStrings.BFe()]);
                        else
                            accountId = 0;
                        decimal debit;
                        if (row[Localization2.UiStrings.WX()] != DBNull.Value)
                            debit = MelroliaDecimalPrecision.ToDecimalOrZero(row[Localization2.UiStrings.WX()]);
                        else
                            debit = 0M;
                        decimal credit;
                        if (row[Localization2.UiStrings.Ww()] != DBNull.Value)
                            credit = MelroliaDecimalPrecision.ToDecimalOrZero(row[Localization2.UiStrings.Ww()]);
                        else
                            credit = 0M;
                        // The tuple is stored in current, and state 1 makes the next MoveNext
                        // resume the loop at the following row.
                        this.current = new ValueTuple<int, decimal, decimal>(accountId, debit, credit);
                        this.state = 1;
                        finished = true;
                        return true;
                    }

                    // Once the rows run out, the enumerator is released and state becomes -1, so
                    // further calls fall into the default case.
                    this.ReleaseEnumerator();
                    this.rowEnumerator = null;
                    finished = true;
                    return false;
                }
                finally
                {
                    // Disposing here on an exception releases the row enumerator, so a failed
                    // conversion does not leave it open.
                    if (!finished)
                        ((IDisposable)this).Dispose();
                }
            }

            /// <summary>
            /// Sets state to -1 before disposing the enumerator, so a second Dispose does not
            /// release it again.
            /// </summary>
            private void ReleaseEnumerator()
            {
                this.state = -1;
                (this.rowEnumerator as IDisposable)?.Dispose();
            }

            ValueTuple<int, decimal, decimal> IEnumerator<ValueTuple<int, decimal, decimal>>.Current
            {
                [DebuggerHidden] get { return this.current; }
            }

            /// <summary>
            /// Not supported: restarting means asking the sequence for a new enumerator.
            /// </summary>
            [DebuggerHidden]
            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current
            {
                [DebuggerHidden] get { return this.current; }
            }

            /// <summary>
            /// The first call on the creating thread reuses this object when it is still at -2. Any
            /// other call gets a fresh instance that shares the same Owner, so two loops over one
            /// sequence do not disturb each other.
            /// </summary>
            [DebuggerHidden]
            IEnumerator<ValueTuple<int, decimal, decimal>>
                IEnumerable<ValueTuple<int, decimal, decimal>>.
                GetEnumerator()
            {
                DetailAmountsIterator local;
                if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
                {
                    this.state = 0;
                    local = this;
                }
                else
                {
                    local = new DetailAmountsIterator(0);
                    local.Owner = this.Owner;
                }

                return local;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator() =>
                ((IEnumerable<ValueTuple<int, decimal, decimal>>)this).GetEnumerator();
        }

        /// <summary>
        /// Same state scheme as DetailAmountsIterator, with a cost center id added to each tuple.
        /// The id is null when the column is missing, holds DBNull, or is not positive.
        /// </summary>
        private sealed class CostCenterLineIterator : IEnumerable<ValueTuple<int, decimal, decimal, int?>>, IEnumerable,
            IEnumerator<ValueTuple<int, decimal, decimal, int?>>, IDisposable, IEnumerator
        {
            private int state;
            private ValueTuple<int, decimal, decimal, int?> current;
            private int initialThreadId;
            public Regs Owner;
            /// <summary>
            /// Set once on the first MoveNext. Rows are not checked for the column again later.
            /// </summary>
            private bool hasCostCenterColumn;
            private IEnumerator rowEnumerator;

            [DebuggerHidden]
            public CostCenterLineIterator(int initialState)
            {
                this.state = initialState;
                this.initialThreadId = System.Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                int currentState = this.state;
                if (currentState == -3 || currentState == 1)
                    this.ReleaseEnumerator();

                this.rowEnumerator = null;
                this.state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                bool finished = false;
                try
                {
                    Regs owner = this.Owner;
                    switch (this.state)
                    {
                        case 0:
                            this.state = -1;
                            if (owner.Dt_Details == null)
                            {
                                finished = true;
                                return false;
                            }

                            // If Dt_Details has no cost center column, every tuple gets a null
                            // cost center, and indexing that column is never tried.
                            this.hasCostCenterColumn = owner.Dt_Details.Columns.Contains(Localization2.UiStrings.adK());
                            this.rowEnumerator = owner.Dt_Details.Rows.GetEnumerator();
                            this.state = -3;
                            break;
                        case 1:
                            this.state = -3;
                            break;
                        default:
                            finished = true;
                            return false;
                    }

                    while (this.rowEnumerator.MoveNext())
                    {
                        DataRow row = (DataRow)this.rowEnumerator.Current;
                        if (row.RowState == DataRowState.Deleted)
                            continue;
                        int? costCenterId;
                        // The column test comes first, so row[...] is never indexed when the
                        // column does not exist.
                        if (!this.hasCostCenterColumn || row[Localization2.UiStrings.adK()] == DBNull.Value)
                            costCenterId = new int?();
                        else
                            costCenterId = new int?(Convert.ToInt32(row[Localization2.UiStrings.adK()]));

                        int accountId;
                        if (row[Localization2.UiStrings.BFe()] != DBNull.Value)
                            accountId = Convert.ToInt32(row[Localization2.UiStrings.BFe()]);
                        else
                            accountId = 0;
                        decimal debit;
                        if (row[Localization2.UiStrings.WX()] != DBNull.Value)
                            debit = MelroliaDecimalPrecision.ToDecimalOrZero(row[Localization2.UiStrings.WX()]);
                        else
                            debit = 0M;
                        decimal credit;
                        if (row[Localization2.UiStrings.Ww()] != DBNull.Value)
                            credit = MelroliaDecimalPrecision.ToDecimalOrZero(row[Localization2.UiStrings.Ww()]);
                        else
                            credit = 0M;
                        int? positiveCostCenterId;
                        // Only values above 0 are kept. For example, 4 stays 4, while 0 or -1
                        // become null, the same as a missing value.
                        if (!(costCenterId.GetValueOrDefault() > 0 & costCenterId.HasValue))
                            positiveCostCenterId = new int?();
                        else
                            positiveCostCenterId = costCenterId;

                        // A null cost center in this tuple means either no value or a value that
                        // is not positive. The two cases cannot be told apart.
                        this.current = new ValueTuple<int, decimal, decimal, int?>(accountId, debit, credit, positiveCostCenterId);
                        this.state = 1;
                        finished = true;
                        return true;
                    }

                    this.ReleaseEnumerator();
                    this.rowEnumerator = null;
                    finished = true;
                    return false;
                }
                finally
                {
                    // As in DetailAmountsIterator, an exception during conversion disposes this
                    // iterator and releases its row enumerator.
                    if (!finished)
                        ((IDisposable)this).Dispose();
                }
            }

            private void ReleaseEnumerator()
            {
                this.state = -1;
                (this.rowEnumerator as IDisposable)?.Dispose();
            }

            ValueTuple<int, decimal, decimal, int?> IEnumerator<ValueTuple<int, decimal, decimal, int?>>.Current
            {
                [DebuggerHidden] get { return this.current; }
            }

            [DebuggerHidden]
            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current
            {
                [DebuggerHidden] get { return this.current; }
            }

            /// <summary>
            /// The creating thread reuses this object on the first call; every other call gets a
            /// fresh instance that shares Owner.
            /// </summary>
            [DebuggerHidden]
            IEnumerator<ValueTuple<int, decimal, decimal, int?>>
                IEnumerable<ValueTuple<int, decimal, decimal, int?>>
                .GetEnumerator()
            {
                CostCenterLineIterator local;
                if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
                {
                    this.state = 0;
                    local = this;
                }
                else
                {
                    local = new CostCenterLineIterator(0);
                    local.Owner = this.Owner;
                }

                return local;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator() =>
                ((IEnumerable<ValueTuple<int, decimal, decimal, int?>>)this).GetEnumerator();
        }

        /// <summary>
        /// Same state scheme as DetailAmountsIterator, returning six-part tuples: account, debit,
        /// credit, currency id, and two more amounts. Each optional column may be absent, in which
        /// case its value is 0.
        /// </summary>
        private sealed class DetailFullLinesIterator : IEnumerable<ValueTuple<int, decimal, decimal, int, decimal, decimal>>,
            IEnumerable, IEnumerator<ValueTuple<int, decimal, decimal, int, decimal, decimal>>,
            IDisposable, IEnumerator
        {
            private int state;

            private ValueTuple<int, decimal, decimal, int, decimal, decimal> current;
            private int initialThreadId;
            public Regs Owner;
            /// <summary>
            /// The three column flags are computed once, on the first MoveNext, from
            /// Dt_Details.Columns.
            /// </summary>
            private bool hasCurrencyColumn;
            private bool hasBaseAmountColumn;
            private bool hasLocalAmountColumn;
            private IEnumerator rowEnumerator;

            [DebuggerHidden]
            public DetailFullLinesIterator(int initialState)
            {
                this.state = initialState;
                this.initialThreadId = System.Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                int currentState = this.state;
                if (currentState == -3 || currentState == 1)
                    this.ReleaseEnumerator();

                this.rowEnumerator = null;
                this.state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                bool finished = false;
                try
                {
                    Regs owner = this.Owner;
                    switch (this.state)
                    {
                        case 0:
                            this.state = -1;
                            if (owner.Dt_Details == null)
                            {
                                finished = true;
                                return false;
                            }

                            // Each optional column is tested on its own, so a table with only the
                            // currency column still gives 0 for both later amounts.
                            this.hasCurrencyColumn = owner.Dt_Details.Columns.Contains(Localization2.UiStrings.iO());
                            this.hasBaseAmountColumn = owner.Dt_Details.Columns.Contains(Localization2.UiStrings.bIE());
                            this.hasLocalAmountColumn = owner.Dt_Details.Columns.Contains(Localization2.UiStrings.bIe());
                            this.rowEnumerator = owner.Dt_Details.Rows.GetEnumerator();
                            this.state = -3;
                            break;
                        case 1:
                            this.state = -3;
                            break;
                        default:
                            finished = true;
                            return false;
                    }

                    while (this.rowEnumerator.MoveNext())
                    {
                        DataRow row = (DataRow)this.rowEnumerator.Current;
                        if (row.RowState == DataRowState.Deleted)
                            continue;
                        int accountId;
                        if (row[Localization2.UiStrings.BFe()] != DBNull.Value)
                            accountId = Convert.ToInt32(row[Localization2.UiStrings.BFe()]);
                        else
                            accountId = 0;
                        decimal debit;
                        if (row[Localization2.UiStrings.WX()] != DBNull.Value)
                            debit = MelroliaDecimalPrecision.ToDecimalOrZero(row[Localization2.UiStrings.WX()]);
                        else
                            debit = 0M;
                        decimal credit;
                        if (row[Localization2.UiStrings.Ww()] != DBNull.Value)
                            credit = MelroliaDecimalPrecision.ToDecimalOrZero(row[Localization2.UiStrings.Ww()]);
                        else
                            credit = 0M;
                        int currencyId;
                        // 0 stands for no currency. BaseCurrencyFilter treats a currency of 0 as
                        // not foreign.
                        if (!this.hasCurrencyColumn || row[Localization2.UiStrings.iO()] == DBNull.Value)
                            currencyId = 0;
                        else
                            currencyId = Convert.ToInt32(row[Localization2.UiStrings.iO()]);
                        decimal baseAmount;
                        // A missing column and a DBNull value both give 0, so a 0 here does not
                        // show which case it was.
                        if (!this.hasBaseAmountColumn || row[Localization2.UiStrings.bIE()] == DBNull.Value)
                            baseAmount = 0M;
                        else
                            baseAmount = MelroliaDecimalPrecision.ToDecimalOrZero(row[Localization2.UiStrings.bIE()]);
                        decimal localAmount;
                        if (!this.hasLocalAmountColumn || row[Localization2.UiStrings.bIe()] == DBNull.Value)
                            localAmount = 0M;
                        else
                            localAmount = MelroliaDecimalPrecision.ToDecimalOrZero(row[Localization2.UiStrings.bIe()]);

                        // The order of items matches what the other members of this document read
                        // from the six-part tuple: Item4 is the currency, compared with the base
                        // currency id.
                        this.current = new ValueTuple<int, decimal, decimal, int, decimal, decimal>(accountId, debit, credit,
                            currencyId, baseAmount, localAmount);
                        this.state = 1;
                        finished = true;
                        return true;
                    }

                    this.ReleaseEnumerator();
                    this.rowEnumerator = null;
                    finished = true;
                    return false;
                }
                finally
                {
                    // Disposes on exceptions, like the other iterators, so the row enumerator is
                    // not left open.
                    if (!finished)
                        ((IDisposable)this).Dispose();
                }
            }

            private void ReleaseEnumerator()
            {
                this.state = -1;
                (this.rowEnumerator as IDisposable)?.Dispose();
            }

            ValueTuple<int, decimal, decimal, int, decimal, decimal> System.Collections.Generic
                .
                IEnumerator<ValueTuple<int, decimal, decimal, int, decimal, decimal>>.Current
            {
                [DebuggerHidden] get { return this.current; }
            }

            [DebuggerHidden]
            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current
            {
                [DebuggerHidden] get { return this.current; }
            }

            [DebuggerHidden]
            IEnumerator<ValueTuple<int, decimal, decimal, int, decimal, decimal>>
                IEnumerable<ValueTuple<int, decimal, decimal, int, decimal, decimal>>
                .GetEnumerator()
            {
                DetailFullLinesIterator local;
                // Reuses this object only while it is at -2 on the creating thread; otherwise a
                // new instance shares the same Owner.
                if (this.state == -2 && this.initialThreadId == System.Environment.CurrentManagedThreadId)
                {
                    this.state = 0;
                    local = this;
                }
                else
                {
                    local = new DetailFullLinesIterator(0);
                    local.Owner = this.Owner;
                }

                return local;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator() =>
                ((IEnumerable<ValueTuple<int, decimal, decimal, int, decimal, decimal>>)this).GetEnumerator();
        }

        private sealed partial class DetailLineIterator : IEnumerable<ValueTuple<int, decimal, decimal, string>>, IEnumerable,
            IEnumerator<ValueTuple<int, decimal, decimal, string>>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Same state values as the other iterators: -2 not yet enumerated, 0 ready, -3 in the
            /// loop, 1 paused, -1 done.
            /// </summary>
            private int state;

            private ValueTuple<int, decimal, decimal, string> current;
            private int initialThreadId;
            public Regs Owner;
            /// <summary>
            /// Checked once on the first MoveNext. When the note column is absent, every tuple gets
            /// an empty note.
            /// </summary>
            private bool hasNoteColumn;
            private IEnumerator rowEnumerator;

            [DebuggerHidden]
            public DetailLineIterator(int initialState)
            {
                this.state = initialState;
                this.initialThreadId = System.Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Releases the row enumerator only while rows are being walked (-3 or 1), then
                // returns to -2.
                int currentState = this.state;
                if (currentState == -3 || currentState == 1)
                    this.ReleaseEnumerator();

                this.rowEnumerator = null;
                this.state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                bool finished = false;
                try
                {
                    Regs owner = this.Owner;
                    switch (this.state)
                    {
                        case 0:
                            this.state = -1;
                            if (owner.Dt_Details == null)
                            {
                                finished = true;
                                return false;
                            }

                            // Only the note column is optional here. The account, debit and credit
                            // columns are indexed directly, so they must exist in Dt_Details.
                            this.hasNoteColumn = owner.Dt_Details.Columns.Contains(Localization2.UiStrings.bFt());
                            this.rowEnumerator = owner.Dt_Details.Rows.GetEnumerator();
                            this.state = -3;
                            break;
                        case 1:
                            this.state = -3;
                            break;
                        default:
                            finished = true;
                            return false;
                    }

                    while (this.rowEnumerator.MoveNext())
                    {
                        DataRow row = (DataRow)this.rowEnumerator.Current;
                        // Deleted rows are skipped here as well, so the note sequence lines up
                        // with the other iterators over the same table.
                        if (row.RowState == DataRowState.Deleted)
                            continue;
                        int accountId;
                        if (row[Localization2.UiStrings.BFe()] != DBNull.Value)
                            accountId = Convert.ToInt32(row[Localization2.UiStrings.BFe()]);
                        else
                            accountId = 0;
                        decimal debit;
                        if (row[Localization2.UiStrings.WX()] != DBNull.Value)
                            debit = MelroliaDecimalPrecision.ToDecimalOrZero(row[Localization2.UiStrings.WX()]);
                        else
                            debit = 0M;
                        decimal credit;
                        if (row[Localization2.UiStrings.Ww()] != DBNull.Value)
                            credit = MelroliaDecimalPrecision.ToDecimalOrZero(row[Localization2.UiStrings.Ww()]);
                        else
                            credit = 0M;
                        string note;
                        // A missing column and DBNull both give string.Empty, so the note in the
                        // tuple is never null.
                        if (!this.hasNoteColumn || row[Localization2.UiStrings.bFt()] == DBNull.Value)
                            note = string.Empty;
                        else
                            note = Convert.ToString(row[Localization2.UiStrings.bFt()]);

                        // State 1 makes the next MoveNext carry on from the row after this one.
                        this.current = new ValueTuple<int, decimal, decimal, string>(accountId, debit, credit, note);
                        this.state = 1;
                        finished = true;
                        return true;
                    }

                    // At the end of the rows, the enumerator is released and state becomes -1.
                    this.ReleaseEnumerator();
                    this.rowEnumerator = null;
                    finished = true;
                    return false;
                }
                finally
                {
                    // On an exception the iterator disposes itself, releasing the row enumerator.
                    if (!finished)
                        ((IDisposable)this).Dispose();
                }
            }

            /// <summary>
            /// Sets state to -1 first, so that Dispose does not release the enumerator a second
            /// time.
            /// </summary>
            private void ReleaseEnumerator()
            {
                this.state = -1;
                (this.rowEnumerator as IDisposable)?.Dispose();
            }

            ValueTuple<int, decimal, decimal, string> System.Collections.Generic.IEnumerator<ValueTuple<int, decimal, decimal, string>
                >
                .Current
            {
                [DebuggerHidden] get { return this.current; }
            }

            /// <summary>
            /// Throws NotSupportedException; to walk the rows again, get a new enumerator instead.
            /// </summary>
            [DebuggerHidden]
            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current
            {
                [DebuggerHidden] get { return this.current; }
            }
        }
    }
}
