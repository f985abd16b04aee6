using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppReports.Accounts;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Classes
{
    /// <summary>
    /// خدمة إنشاء قيد الافتتاح للسنة المالية من أرصدة السنة السابقة أو من الأرصدة اليدوية،
    /// مع التحقق من توازنه ومطابقته لأرصدة الإقفال.
    /// </summary>
    public class OpeningBalanceJournalService
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string AccountTypeAsset = nameof(AccountTypeAsset);
        /// <summary>
        /// OrderedRepresentativeRank matches account types against these values after trimming and
        /// with case ignored, so a type of "accounttypeliability" ranks the same as
        /// "AccountTypeLiability".
        /// </summary>
        public const string AccountTypeAssetUi = nameof(AccountTypeAssetUi);
        public const string AccountTypeCapital = nameof(AccountTypeCapital);
        public const string AccountTypeIncome = nameof(AccountTypeIncome);
        public const string AccountTypeLiability = nameof(AccountTypeLiability);

        /// <summary>Sort rank of an account type in the opening-balance tree: assets, liabilities,
        /// capital, income, then every other type.</summary>
        public static int OrderedRepresentativeRank(string accountType)
        {
            // A null type is treated as empty, which matches none of the constants and falls
            // through to rank 4; surrounding spaces are removed before comparing. The asset
            // constant and its UI variant share rank 0, so either spelling sorts first.
            string type = (accountType ?? string.Empty).Trim();
            if (string.Equals(type, AccountTypeAsset, StringComparison.OrdinalIgnoreCase) || string.Equals(type, AccountTypeAssetUi, StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(type, AccountTypeLiability, StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(type, AccountTypeCapital, StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(type, AccountTypeIncome, StringComparison.OrdinalIgnoreCase)) return 3;
            return 4;
        }
        /// <summary>
        /// Used by the instance methods for their queries and writes; the static helpers that take
        /// a connection or transaction do not touch it, and the static repair and inspect methods
        /// create or receive their own DatabaseAccess.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>نوع الرأس المحاسبي المحجوز لقيود الافتتاح.</summary>
        public const int OpeningRegHeadType = 1;

        /// <summary>
        /// علامة القيود المولّدة من الأرصدة اليدوية في ملاحظات القيد.
        /// </summary>
        public const string OpeningFromManualMarker = "[OPENING_FROM_MANUAL]";
        /// <summary>علامة بند قيد الافتتاح.</summary>
        public const string OpeningLineMarker = "Opening";
        /// <summary>نتيجة العملية على قيد الافتتاح: لا شيء / أُنشئ / حُدّث.</summary>
        public enum OpeningEntryAction
        {
            /// <summary>
            /// None is reported when balances were only saved or cleared without writing an entry.
            /// Created and Updated follow whether SaveOpeningEntry inserted a new head or rewrote
            /// the one found for the target year and center; the pre-closing path reports Updated
            /// when the target year already existed and the source is a summary pre-closing year.
            /// </summary>
            None,
            Created,
            Updated
        }

        /// <summary>
        /// وصف قيد الافتتاح الموجود لسنة الهدف ومركز التكلفة.
        /// </summary>
        public sealed class ExistingOpeningEntryInfo
        {
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; }
            /// <summary>
            /// DateTime.MinValue when the stored date is null; BuildPreview and GetReadOnlyReason
            /// then fall back to the target year's start date.
            /// </summary>
            public DateTime CreatedDate { get; set; }
            public string RegHeadNotes { get; set; }
            /// <summary>
            /// True when the notes contain the text of UiStrings.bbJ(), the same value
            /// SaveOpeningEntry passes into the notes it writes. BuildPreview refuses to replace an
            /// entry for which this is false. Null notes count as empty and give false.
            /// </summary>
            public bool IsFromManualBalances =>
                (RegHeadNotes ?? string.Empty).IndexOf(UiStrings.bbJ(), StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// بند مهيّأ (مدين/دائن) لقيد الافتتاح قبل تخزينه في DataTable القيد.
        /// </summary>
        public sealed class OpeningEntryLine
        {
            public int AccountID { get; set; }
            public string AccountCode { get; set; }
            public string AccountName { get; set; }
            public string AccountType { get; set; }
            /// <summary>
            /// Debit and Credit come from ManualBalanceToDebitCredit, so for lines built by
            /// CreateOpeningLine or RunPreClosingTrialBalance at most one of the two is non-zero.
            /// </summary>
            public decimal Debit { get; set; }
            public decimal Credit { get; set; }
        }

        /// <summary>
        /// النتيجة الكاملة للحساب قبل اتخاذ قرار التوليد/التحديث/الحجب.
        /// </summary>
        public sealed class OpeningEntryPreview
        {
            /// <summary>
            /// Set only after every check in BuildPreview passes; when false, BlockReason holds the
            /// message of the first check that stopped it.
            /// </summary>
            public bool CanGenerate { get; set; }
            public string BlockReason { get; set; }
            public int BalancesFiscalYearID { get; set; }
            public string BalancesFiscalYearName { get; set; }
            public int TargetFiscalYearID { get; set; }
            public string TargetFiscalYearName { get; set; }
            public DateTime TargetStartDate { get; set; }
            public int CostCenterID { get; set; }
            /// <summary>
            /// Sums over PermanentLines only; temporary account balances are kept out of the totals
            /// and summarized in ExcludedTemporaryCount and ExcludedTemporaryNet instead.
            /// </summary>
            public decimal TotalDebit { get; set; }
            public decimal TotalCredit { get; set; }
            /// <summary>
            /// TotalDebit minus TotalCredit after RoundToMoney; a positive value means debits
            /// exceed credits.
            /// </summary>
            public decimal Difference { get; set; }
            public int ExcludedTemporaryCount { get; set; }
            /// <summary>
            /// Accumulates credit minus debit of each skipped temporary balance, the sign that
            /// offsets a surplus of debits on the permanent side.
            /// </summary>
            public decimal ExcludedTemporaryNet { get; set; }
            /// <summary>
            /// True when temporary accounts were excluded and adding their net back balances the
            /// permanent lines within 0.01. Example: debits 1,000, credits 800 and an excluded net
            /// of 200 give 1,000 - 800 - 200 = 0, so the gap is explained by the temporary accounts
            /// left out rather than by wrong figures.
            /// </summary>
            public bool IsBalancedWithTemporaryAccounts =>
                ExcludedTemporaryCount > 0
                && Math.Abs(TotalDebit - TotalCredit - ExcludedTemporaryNet) <= 0.01m;
            /// <summary>
            /// Set when the balances year is its own target but the as-of date lies more than one
            /// day after that year's start; BuildPreview then blocks with a message pointing at the
            /// following year.
            /// </summary>
            public bool IsTemporalRoleMismatch { get; set; }
            /// <summary>
            /// The explicit as-of date given to BuildPreview, or else the date read by
            /// GetStoredAsOfDate; null when neither exists.
            /// </summary>
            public DateTime? StoredAsOfDate { get; set; }
            public List<OpeningEntryLine> PermanentLines { get; } = new List<OpeningEntryLine>();
            /// <summary>
            /// Non-zero only when a manual-balance opening entry from the same source year already
            /// exists, which turns the save into an update through IsUpdate.
            /// </summary>
            public int ExistingRegHeadID { get; set; }
            public string ExistingRegHeadCode { get; set; }
            /// <summary>
            /// Falls back to TargetStartDate when the stored creation date was null;
            /// CheckPostingLock tests this date for updates.
            /// </summary>
            public DateTime ExistingCreatedDate { get; set; }
            public bool IsUpdate => ExistingRegHeadID > 0;
        }

        /// <summary>
        /// Result of ResolveOpeningTarget: either Target is set and the flags describe the balances
        /// year's role, or Target is null and BlockReason and ShortReason explain why. The balances
        /// dates are filled only when the balances year was found.
        /// </summary>
        public sealed class OpeningTargetResolution
        {
            public int BalancesFiscalYearID { get; set; }
            public string BalancesFiscalYearName { get; set; }
            public DateTime BalancesStartDate { get; set; }
            public DateTime BalancesEndDate { get; set; }
            /// <summary>
            /// Tuple of target year id, name, start date and a boolean flag read from the fiscal
            /// year row; a set flag stops generation in BuildPreview, ResolveLockedTarget and
            /// GetReadOnlyReason.
            /// </summary>
            public (int, string, DateTime, bool)? Target { get; set; }
            public string BlockReason { get; set; }
            public string ShortReason { get; set; }
            /// <summary>
            /// True when an opening head already references the balances year; ResolveOpeningTarget
            /// then keeps that head's year as target without applying its other rules.
            /// </summary>
            public bool BoundToExistingEntry { get; set; }
            /// <summary>
            /// True when the balances year is the first year, has a following year, is a summary
            /// pre-closing year and is not finalized; the target is then the following year.
            /// </summary>
            public bool IsPreClosingTrialBalanceYear { get; set; }
            /// <summary>
            /// Offered only when no earlier year exists, the target is the balances year itself,
            /// the year spans at most 366 days and starts after 1980.
            /// </summary>
            public bool CanCreatePriorComparativeYear { get; set; }
            /// <summary>
            /// True when balances are kept in one year but the opening entry goes to another, as in
            /// the pre-closing and no-own-entries branches of ResolveOpeningTarget.
            /// </summary>
            public bool IsComparativeYear => Target.HasValue && Target.Value.Item1 != BalancesFiscalYearID;
        }

        /// <summary>
        /// One row of LoadClosingBalances. Callers group rows by AccountID; for accounts that carry
        /// currency buckets each row is posted as its own line in CurrencyID order, for the rest
        /// the rows are summed.
        /// </summary>
        public sealed class CarryForwardBalance
        {
            public int AccountID { get; set; }
            public string AccountCode { get; set; }
            public string AccountName { get; set; }
            public string AccountType { get; set; }
            /// <summary>
            /// Debit minus credit in base currency; GenerateCarryForwardOpeningEntry posts lines
            /// from this value and reconciles against it.
            /// </summary>
            public decimal NetDebit { get; set; }
            public int CurrencyID { get; set; }
            /// <summary>
            /// Foreign-currency amount of the same bucket; its sign chooses between DebitFC and
            /// CreditFC in AddLine.
            /// </summary>
            public decimal NetDebitFC { get; set; }
            /// <summary>
            /// Used instead of NetDebit when testing whether temporary accounts are still open, so
            /// the bucket values of an account are summed before a single rounding.
            /// </summary>
            public decimal NetDebitUnrounded { get; set; }
            public bool IsMonetary { get; set; }
            public bool AllowRevaluation { get; set; }
        }

        /// <summary>
        /// A row typed in the opening-balance editor. Debit and Credit must both be non-negative
        /// and main accounts must leave both at zero, or ValidateManualRows rejects the batch;
        /// SaveManualBalances turns the pair into one signed balance by AccountType.
        /// </summary>
        public sealed class ManualBalanceInput
        {
            public int AccountID { get; set; }
            public string AccountCode { get; set; }
            public string AccountType { get; set; }
            public bool IsMainAccount { get; set; }
            public decimal Debit { get; set; }
            public decimal Credit { get; set; }
        }

        /// <summary>
        /// Passed on to the closing run of RunPreClosingTrialBalance as ClosingRunOptions. A null
        /// options object is replaced by a default instance, where CreateTaxAdjustment starts true
        /// and the other values at zero or null.
        /// </summary>
        public sealed class PreClosingTrialBalanceOptions
        {
            public decimal TaxRatePercent { get; set; }
            public decimal LegalReserveRatePercent { get; set; }
            public decimal PermanentDifferences { get; set; }
            public decimal TemporaryDifferences { get; set; }
            public decimal TaxLossCarryforwardAvailable { get; set; }
            public decimal? AssessedCurrentTax { get; set; }
            public decimal DividendsPercent { get; set; }
            public bool CreateTaxAdjustment { get; set; } = true;
        }

        /// <summary>
        /// Shared result of the commit, clear and regenerate operations. Blocked with a Message
        /// means a rule stopped the work; RunWithOpeningLock resets counts and entry fields when an
        /// OpeningBalanceException ended the transaction.
        /// </summary>
        public sealed class OpeningBalancesCommitResult
        {
            public bool Success { get; set; }
            public bool Blocked { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// Rows written by SaveManualBalances; rows whose balance is zero are deleted and
            /// counted in RemovedCount instead.
            /// </summary>
            public int SavedCount { get; set; }
            public int RemovedCount { get; set; }
            public OpeningEntryAction EntryAction { get; set; }
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; }
            public int ActiveBalancesFiscalYearID { get; set; }
            public string ActiveBalancesFiscalYearName { get; set; }
            public bool CreatedNewPriorFiscalYear { get; set; }
            public int TargetFiscalYearID { get; set; }
            public string TargetFiscalYearName { get; set; }
            public bool CreatedNewTargetFiscalYear { get; set; }
            public string ClosingRegCode { get; set; }
            public string TaxRegCode { get; set; }
        }

        /// <summary>
        /// Filled by ResolvePreClosingByAsOfDate. BlockReason can be set while the other fields are
        /// still filled, for example when the as-of date is not the source year's end, so callers
        /// test SourceYearFound, IsExactYearEnd and BlockReason together as
        /// CommitPreClosingTrialBalance does.
        /// </summary>
        public sealed class PreClosingResolution
        {
            public DateTime AsOfDate { get; set; }
            public bool SourceYearFound { get; set; }
            public int SourceFiscalYearID { get; set; }
            public string SourceFiscalYearName { get; set; }
            public DateTime SourceStartDate { get; set; }
            public DateTime SourceEndDate { get; set; }
            public bool SourceIsSummaryPreClosing { get; set; }
            public bool IsExactYearEnd { get; set; }
            public int ExistingTargetFiscalYearID { get; set; }
            public string TargetFiscalYearName { get; set; }
            public DateTime TargetStartDate { get; set; }
            public DateTime TargetEndDate { get; set; }
            /// <summary>
            /// True when no fiscal year matched the computed next-year range;
            /// RunPreClosingTrialBalance then passes 0 as the explicit target year and reports
            /// CreatedNewTargetFiscalYear.
            /// </summary>
            public bool WillCreateTargetYearInTx { get; set; }
            /// <summary>
            /// Offered only when the as-of date falls before the earliest fiscal year and that year
            /// starts after 1980; the Suggested fields then describe the twelve months ending the
            /// day before it.
            /// </summary>
            public bool CanExplicitlyCreateOlderComparativeYear { get; set; }
            public int EarliestFiscalYearID { get; set; }
            public string SuggestedOlderYearName { get; set; }
            public DateTime SuggestedOlderStartDate { get; set; }
            public DateTime SuggestedOlderEndDate { get; set; }
            public string BlockReason { get; set; }
        }

        /// <summary>
        /// Built by DescribeEditState for the opening-balance editor. StatusText is set on every
        /// path, and IsReadOnly is set when there is no target, the target is flagged, or the
        /// existing entry may not be edited.
        /// </summary>
        public sealed class OpeningBalancesEditState
        {
            public OpeningTargetResolution Resolution { get; set; }
            public ExistingOpeningEntryInfo Existing { get; set; }
            public bool IsReadOnly { get; set; }
            public string StatusText { get; set; }
            public string RoleText { get; set; }
            public bool IsSummaryPreClosingYear { get; set; }
            public bool CanUsePreClosingTrialBalanceMode { get; set; }
            public string SuggestedPriorYearCaption { get; set; }
            /// <summary>
            /// Number of balance rows stored under the session cost center, filled only when a
            /// center above zero is given.
            /// </summary>
            public int StoredOnSessionCenterCount { get; set; }
            public string SyncWarningText { get; set; }
            /// <summary>
            /// Id of a misposted opening entry found in the target year by DetectTargetSyncIssues;
            /// zero when none was found.
            /// </summary>
            public int MispostedTargetOpeningRegHeadId { get; set; }
            public bool CanRegenerateTargetOpeningFromComparative { get; set; }
        }

        /// <summary>
        /// One row of InspectMispostedOpeningEntries, with the line counts and nets of
        /// result-account lines and permanent lines that the query reports.
        /// </summary>
        public sealed class MispostedOpeningEntryInfo
        {
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; }
            public int FiscalYearID { get; set; }
            public string FiscalYearName { get; set; }
            public DateTime FiscalStartDate { get; set; }
            public DateTime FiscalEndDate { get; set; }
            public bool FiscalYearClosed { get; set; }
            public DateTime CreatedDate { get; set; }
            public int ResultLineCount { get; set; }
            public int PermanentLineCount { get; set; }
            public decimal ResultNetCreditMinusDebit { get; set; }
            public decimal PermanentNetDebitMinusCredit { get; set; }
        }

        /// <summary>
        /// Marks rule violations raised inside a locked transaction. RunWithOpeningLock catches
        /// only this type and turns it into a blocked result; other exceptions propagate to the
        /// caller.
        /// </summary>
        private sealed class OpeningBalanceException : Exception
        {
            public OpeningBalanceException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Returns the first row found for the opening head type, year and cost center, or null
        /// when there is none. A null creation date becomes DateTime.MinValue, and code and notes
        /// are never null in the result.
        /// </summary>
        public ExistingOpeningEntryInfo FindExistingOpeningEntry(int targetFiscalYearId, int costCenterId)
        {
            var table = new DataTable();
            _db.GetData(UiStrings.bBf(), new[]
            {
                new MySqlParameter(UiStrings.bBG(), MySqlDbType.Int32) { Value = OpeningRegHeadType },
                new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = targetFiscalYearId },
                new MySqlParameter(UiStrings.BiI(), MySqlDbType.Int32) { Value = costCenterId }
            }, table);
            if (table.Rows.Count == 0)
                return null;

            DataRow row = table.Rows[0];
            return new ExistingOpeningEntryInfo
            {
                RegHeadID = Convert.ToInt32(row[UiStrings.aEb()]),
                RegHeadCode = Convert.ToString(row[UiStrings.WY()]) ?? string.Empty,
                CreatedDate = row[UiStrings.bBg()] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row[UiStrings.bBg()]),
                RegHeadNotes = Convert.ToString(row[UiStrings.bBH()]) ?? string.Empty
            };
        }

        /// <summary>
        /// Checks in order for an opening entry on the year and center, any opening entry on the
        /// year, stored balances, several activity counts and a settings value, stopping at the
        /// first hit and setting statusReason to its message. A year id of zero or less returns
        /// false at once. False can also mean a lookup failed, in which case statusReason carries
        /// the exception message.
        /// </summary>
        public bool HasOpeningBalancesOrOperationalActivity(int targetFiscalYearId, int costCenterId, out string statusReason)
        {
            statusReason = string.Empty;
            if (targetFiscalYearId <= 0)
            {
                statusReason = UiStrings.bBh();
                return false;
            }
            try
            {
                if (FindExistingOpeningEntry(targetFiscalYearId, costCenterId) != null)
                {
                    statusReason = UiStrings.bBI();
                    return true;
                }
                var openingEntries = new DataTable();
                _db.GetData(UiStrings.bBi(), new[]
                {
                    new MySqlParameter(UiStrings.bBG(), MySqlDbType.Int32) { Value = OpeningRegHeadType },
                    new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = targetFiscalYearId }
                }, openingEntries);
                if (openingEntries.Rows.Count > 0)
                {
                    statusReason = UiStrings.bBJ();
                    return true;
                }
                var storedBalances = new DataTable();
                _db.GetData(UiStrings.bBj(), new[]
                {
                    new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = targetFiscalYearId }
                }, storedBalances);
                if (storedBalances.Rows.Count > 0)
                {
                    statusReason = UiStrings.bBK();
                    return true;
                }
                // These counts run without parameters, so they do not depend on targetFiscalYearId
                // or costCenterId; the second argument only names the source in the warning log.
                if (QueryReturnsPositiveCount(UiStrings.bBk(), UiStrings.bBL()))
                {
                    statusReason = UiStrings.bBl();
                    return true;
                }
                if (QueryReturnsPositiveCount(UiStrings.bBM(), UiStrings.BbI()))
                {
                    statusReason = UiStrings.bBm();
                    return true;
                }
                // Compares a stored setting, read with a default value, against a fixed value with
                // case ignored; a match counts as activity.
                if (string.Equals(DaqiqSettingsService.GetString(UiStrings.bBN(), UiStrings.Rp()), UiStrings.BIx(), StringComparison.OrdinalIgnoreCase))
                {
                    statusReason = UiStrings.bBn();
                    return true;
                }
                if (QueryReturnsPositiveCount(UiStrings.bBO(), UiStrings.BbI()))
                {
                    statusReason = UiStrings.bBo();
                    return true;
                }
                if (QueryReturnsPositiveCount(UiStrings.bBP(), UiStrings.bBp()))
                {
                    statusReason = UiStrings.bBQ();
                    return true;
                }
                if (QueryReturnsPositiveCount(UiStrings.bBq(), UiStrings.aEa()))
                {
                    statusReason = UiStrings.bBR();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Reached only when a lookup outside QueryReturnsPositiveCount throws, since that
                // helper handles its own errors; the exception text is appended to the reason.
                statusReason = UiStrings.bBr() + ex.Message;
                return false;
            }
            statusReason = UiStrings.bBS();
            return false;
        }

        /// <summary>
        /// Runs a parameterless scalar count; null, DBNull or zero give false. Any exception is
        /// logged as a database warning tagged with sourceName and also gives false, so a failed
        /// count never stops HasOpeningBalancesOrOperationalActivity.
        /// </summary>
        private bool QueryReturnsPositiveCount(string sql, string sourceName)
        {
            try
            {
                object value = _db.ExecuteScalar(sql, null);
                return value != null && value != DBNull.Value && Convert.ToInt64(value) > 0L;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, UiStrings.bBs(), null, UiStrings.bBT(),
                    UiStrings.bBt() + sourceName + UiStrings.bBU(), UiStrings.bBu(), sourceName, null, DaqiqErrorSeverity.Warning);
                return false;
            }
        }

        /// <summary>
        /// Shortcut that returns only the target tuple of ResolveOpeningTarget, null when the year
        /// is blocked.
        /// </summary>
        public (int, string, DateTime, bool)? ResolveTargetFiscalYear(int balancesFiscalYearId)
        {
            return ResolveOpeningTarget(balancesFiscalYearId).Target;
        }

        /// <summary>
        /// Decides which fiscal year receives the opening entry for balances kept in
        /// balancesFiscalYearId. Rules apply in order: a head already bound to this year fixes its
        /// year; an unfinalized first-year summary pre-closing year with a following year targets
        /// that year; a year with no entries of its own and a following year targets the following
        /// year; a first year targets itself; otherwise it is blocked. Only reads are made, so data
        /// can change between two calls, which ResolveLockedTarget checks.
        /// </summary>
        public OpeningTargetResolution ResolveOpeningTarget(int balancesFiscalYearId)
        {
            var resolution = new OpeningTargetResolution { BalancesFiscalYearID = balancesFiscalYearId };
            var boundTable = new DataTable();
            // Looks for an opening-type head using a text value built around the balances year id,
            // so an entry saved earlier keeps the target it was saved against.
            _db.GetData(UiStrings.bBV(), new[]
            {
                new MySqlParameter(UiStrings.bBG(), MySqlDbType.Int32) { Value = OpeningRegHeadType },
                new MySqlParameter(UiStrings.bBv(), MySqlDbType.VarChar)
                {
                    Value = UiStrings.bBW() + balancesFiscalYearId.ToString(CultureInfo.InvariantCulture) + UiStrings.bBw()
                }
            }, boundTable);

            var yearTable = new DataTable();
            _db.GetData(UiStrings.bBX(), new[]
            {
                new MySqlParameter(UiStrings.bBx(), MySqlDbType.Int32) { Value = balancesFiscalYearId }
            }, yearTable);
            // An unknown year returns without a Target, with a placeholder name made from the id;
            // the date fields stay at their defaults.
            if (yearTable.Rows.Count == 0)
            {
                resolution.BalancesFiscalYearName = UiStrings.BCh() + balancesFiscalYearId.ToString(CultureInfo.InvariantCulture);
                resolution.ShortReason = UiStrings.bBY();
                resolution.BlockReason = UiStrings.bBy();
                return resolution;
            }

            DataRow yearRow = yearTable.Rows[0];
            resolution.BalancesFiscalYearName = Convert.ToString(yearRow[UiStrings.gN()]) ?? string.Empty;
            resolution.BalancesStartDate = Convert.ToDateTime(yearRow[UiStrings.gX()]).Date;
            resolution.BalancesEndDate = Convert.ToDateTime(yearRow[UiStrings.gY()]).Date;
            // Two counts returned with the year row feed hasEarlierYear and hasOwnEntries; a value
            // above zero sets each flag, and the pair decides which branch below applies.
            bool hasEarlierYear = Convert.ToInt64(yearRow[UiStrings.bBZ()]) > 0L;
            bool hasOwnEntries = Convert.ToInt64(yearRow[UiStrings.bBz()]) > 0L;
            // Inclusive day count: 1 Jan to 31 Dec of a leap year gives 365 + 1 = 366, which still
            // passes the <= 366 tests below, while a longer span does not.
            int yearDays = (resolution.BalancesEndDate - resolution.BalancesStartDate).Days + 1;

            if (boundTable.Rows.Count > 0)
            {
                resolution.Target = ReadFiscalYearTarget(boundTable.Rows[0]);
                resolution.BoundToExistingEntry = true;
                // The bound target keeps its role; a prior comparative year can still be offered
                // when this is the first year, it targets itself, spans at most 366 days and
                // starts after 1980.
                resolution.CanCreatePriorComparativeYear = !hasEarlierYear
                    && resolution.Target.Value.Item1 == balancesFiscalYearId
                    && yearDays <= 366
                    && resolution.BalancesStartDate.Year > 1980;
                return resolution;
            }

            var nextTable = new DataTable();
            _db.GetData(UiStrings.bbA(), new[]
            {
                new MySqlParameter(UiStrings.bBx(), MySqlDbType.Int32) { Value = balancesFiscalYearId }
            }, nextTable);

            // Tested before the no-own-entries rule, so a first summary year with a following year
            // is handled as pre-closing even when it has no entries. A finalized one is blocked
            // rather than targeting the next year.
            if (!hasEarlierYear && nextTable.Rows.Count > 0 && DaqiqFiscalYearPolicyService.IsSummaryPreClosingYear(_db, balancesFiscalYearId, null))
            {
                DaqiqFiscalYearPolicyService.FiscalYearMetadata metadata = DaqiqFiscalYearPolicyService.ReadMetadata(_db, balancesFiscalYearId);
                if (metadata != null && metadata.IsFinalized)
                {
                    resolution.ShortReason = UiStrings.bba() + resolution.BalancesFiscalYearName + UiStrings.bbB();
                    resolution.BlockReason = UiStrings.bbb() + resolution.BalancesFiscalYearName + UiStrings.bbC();
                    return resolution;
                }
                resolution.Target = ReadFiscalYearTarget(nextTable.Rows[0]);
                resolution.IsPreClosingTrialBalanceYear = true;
                return resolution;
            }
            // A year with nothing posted in it serves as a comparative year whose balances open
            // the following year.
            if (!hasOwnEntries && nextTable.Rows.Count > 0)
            {
                resolution.Target = ReadFiscalYearTarget(nextTable.Rows[0]);
                return resolution;
            }
            // A first year reaching this point targets itself, even when a following year exists,
            // because it has entries of its own and is not a summary pre-closing year.
            if (!hasEarlierYear)
            {
                resolution.Target = ReadFiscalYearTarget(yearRow);
                resolution.CanCreatePriorComparativeYear = yearDays <= 366 && resolution.BalancesStartDate.Year > 1980;
                return resolution;
            }
            // A year with earlier years and entries of its own cannot take opening balances; when
            // a following year exists, both messages name it.
            if (nextTable.Rows.Count > 0)
            {
                string nextName = Convert.ToString(nextTable.Rows[0][UiStrings.gN()]) ?? string.Empty;
                resolution.ShortReason = UiStrings.bbc() + resolution.BalancesFiscalYearName + UiStrings.bbD() + nextName + UiStrings.bbd();
                resolution.BlockReason = UiStrings.bbE() + resolution.BalancesFiscalYearName + UiStrings.bbe() + Environment.NewLine
                    + UiStrings.bbF() + nextName + UiStrings.bbf() + Environment.NewLine + UiStrings.bbG();
                return resolution;
            }
            // No rule matched and no following year exists, so the year is blocked with a general
            // three-line reason.
            resolution.ShortReason = UiStrings.bbg();
            resolution.BlockReason = UiStrings.bbH() + Environment.NewLine + UiStrings.bbh() + Environment.NewLine + UiStrings.bbI();
            return resolution;
        }

        /// <summary>
        /// Reads id, name, start date with time dropped, and the boolean flag used as Item4 from
        /// any row shaped like a fiscal year, whether it came from the bound-entry, next-year or
        /// year query.
        /// </summary>
        private static (int, string, DateTime, bool) ReadFiscalYearTarget(DataRow row)
        {
            return (Convert.ToInt32(row[UiStrings.gC()]),
                Convert.ToString(row[UiStrings.gN()]) ?? string.Empty,
                Convert.ToDateTime(row[UiStrings.gX()]).Date,
                Convert.ToBoolean(row[UiStrings.gZ()]));
        }

        /// <summary>
        /// Reads the source fiscal year id that manual-balance notes carry: it finds one marker,
        /// moves forward by the combined length of two marker strings, and parses the integer up to
        /// the next semicolon. A missing marker, no semicolon after the start, or a non-integer
        /// gives null, which callers treat as no conflicting source.
        /// </summary>
        public static int? ParseSourceFiscalYear(string regHeadNotes)
        {
            string notes = regHeadNotes ?? string.Empty;
            int markerIndex = notes.IndexOf(UiStrings.bbi(), StringComparison.Ordinal);
            if (markerIndex < 0)
                return null;

            int start = markerIndex + UiStrings.bbJ().Length + UiStrings.bbj().Length;
            int end = notes.IndexOf(';', start);
            // An end equal to the start means an empty number; a missing semicolon gives -1, so
            // both are rejected here.
            if (end <= start)
                return null;

            if (!int.TryParse(notes.Substring(start, end - start).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int fiscalYearId))
                return null;
            return fiscalYearId;
        }

        /// <summary>
        /// Uses the as-of date stored with the balances instead of an explicit one.
        /// </summary>
        public OpeningEntryPreview BuildPreview(int balancesFiscalYearId, int costCenterId)
        {
            return BuildPreview(balancesFiscalYearId, costCenterId, null);
        }

        /// <summary>
        /// Runs the full gate for generating an opening entry: target resolution, year flag, as-of
        /// role, ownership of an existing entry, posting lock, stored balances, account and chart
        /// checks, line building, quick accounts and balance. The first failing check sets
        /// BlockReason and returns, leaving later fields unset; CanGenerate is set only at the end.
        /// Reads go through the shared DatabaseAccess.
        /// </summary>
        public OpeningEntryPreview BuildPreview(int balancesFiscalYearId, int costCenterId, DateTime? explicitAsOfDate)
        {
            var preview = new OpeningEntryPreview
            {
                BalancesFiscalYearID = balancesFiscalYearId,
                CostCenterID = costCenterId,
                BalancesFiscalYearName = GetFiscalYearName(balancesFiscalYearId)
            };
            OpeningTargetResolution resolution = ResolveOpeningTarget(balancesFiscalYearId);
            (int, string, DateTime, bool)? target = resolution.Target;
            if (!target.HasValue)
            {
                preview.BlockReason = resolution.BlockReason;
                return preview;
            }
            // A flagged target stops generation before its dates are copied into the preview.
            if (target.Value.Item4)
            {
                preview.BlockReason = UiStrings.bbK() + target.Value.Item2 + UiStrings.bbk();
                return preview;
            }
            preview.TargetFiscalYearID = target.Value.Item1;
            preview.TargetFiscalYearName = target.Value.Item2;
            preview.TargetStartDate = target.Value.Item3;

            // An explicit date wins and is cut to its date part; otherwise the as-of date stored
            // with the balances is used.
            DateTime? storedAsOf = explicitAsOfDate.HasValue
                ? explicitAsOfDate.Value.Date
                : GetStoredAsOfDate(balancesFiscalYearId, costCenterId);
            preview.StoredAsOfDate = storedAsOf;
            // The timing test applies only when the year opens itself; comparative and pre-closing
            // years skip it.
            if (!resolution.IsComparativeYear && !resolution.IsPreClosingTrialBalanceYear
                && preview.TargetFiscalYearID == balancesFiscalYearId && storedAsOf.HasValue)
            {
                // Balances dated more than one day after the year start are refused for this role.
                // Example: a year starting 1 Jan 2024 with an as-of date of 31 Dec 2024 fails
                // because 31 Dec is after 2 Jan; an as-of date of 1 or 2 Jan passes.
                if (storedAsOf.Value.Date > resolution.BalancesStartDate.Date.AddDays(1d))
                {
                    preview.IsTemporalRoleMismatch = true;
                    DateTime nextYearStart = resolution.BalancesEndDate.Date.AddDays(1d);
                    preview.BlockReason = string.Format(UiStrings.bbL(), storedAsOf.Value, preview.BalancesFiscalYearName, nextYearStart, preview.TargetStartDate)
                        + Environment.NewLine
                        + string.Format(UiStrings.bbl(), nextYearStart.Year, resolution.BalancesStartDate.AddDays(-1d), preview.BalancesFiscalYearName);
                    return preview;
                }
            }

            ExistingOpeningEntryInfo existing = FindExistingOpeningEntry(preview.TargetFiscalYearID, costCenterId);
            if (existing != null)
            {
                // An entry whose notes lack the manual marker is not replaced by this path.
                if (!existing.IsFromManualBalances)
                {
                    preview.BlockReason = UiStrings.bbM() + preview.TargetFiscalYearName + UiStrings.bbm() + existing.RegHeadCode + UiStrings.bbN()
                        + Environment.NewLine + UiStrings.bbn() + Environment.NewLine + UiStrings.bbO();
                    return preview;
                }
                int? sourceYearId = ParseSourceFiscalYear(existing.RegHeadNotes);
                // An entry built from a different balances year is refused; notes without a
                // readable source id are accepted.
                if (sourceYearId.HasValue && sourceYearId.Value != balancesFiscalYearId)
                {
                    preview.BlockReason = UiStrings.bbM() + preview.TargetFiscalYearName + UiStrings.bbm() + existing.RegHeadCode + UiStrings.bbo()
                        + GetFiscalYearName(sourceYearId.Value) + UiStrings.bbP() + preview.BalancesFiscalYearName + UiStrings.eP()
                        + Environment.NewLine + UiStrings.bbp() + Environment.NewLine + UiStrings.bbQ();
                    return preview;
                }
                preview.ExistingRegHeadID = existing.RegHeadID;
                preview.ExistingRegHeadCode = existing.RegHeadCode;
                // Updates keep the existing creation date, and the lock check below uses it.
                preview.ExistingCreatedDate = existing.CreatedDate == DateTime.MinValue ? preview.TargetStartDate : existing.CreatedDate;
            }

            // New entries are tested at the target year's start, updates at the existing entry's
            // date; a date on or before the lock date blocks.
            string lockReason = CheckPostingLock(preview.IsUpdate ? preview.ExistingCreatedDate : preview.TargetStartDate, preview.TargetFiscalYearName, preview.IsUpdate);
            if (lockReason != null)
            {
                preview.BlockReason = lockReason;
                return preview;
            }

            DataTable storedRows = LoadStoredBalances(balancesFiscalYearId, costCenterId);
            // Without stored balances there is nothing to post; for an update the message names
            // the entry that would be left without source balances.
            if (storedRows.Rows.Count == 0)
            {
                preview.BlockReason = preview.IsUpdate
                    ? UiStrings.bbR() + preview.BalancesFiscalYearName + UiStrings.bbr() + preview.ExistingRegHeadCode + UiStrings.bbS()
                      + Environment.NewLine + UiStrings.bbs() + Environment.NewLine + UiStrings.bbT()
                    : UiStrings.bbq();
                return preview;
            }

            // Both validators return null when their query finds nothing; the chart check also
            // returns null when its query fails.
            string accountsReason = ValidateBalancesAgainstAccounts(balancesFiscalYearId, costCenterId);
            if (accountsReason != null)
            {
                preview.BlockReason = accountsReason;
                return preview;
            }

            string chartReason = ValidateBalancesAgainstChart(balancesFiscalYearId, costCenterId, preview.BalancesFiscalYearName);
            if (chartReason != null)
            {
                preview.BlockReason = chartReason;
                return preview;
            }

            var mainAccountRows = new List<string>();
            var unknownTypeRows = new List<string>();
            // Sorts each stored row into one of four outcomes: zero balances are skipped, main
            // accounts and unknown types are collected for error messages, permanent accounts
            // become lines, and temporary accounts are only counted.
            foreach (DataRow row in storedRows.Rows)
            {
                bool isMainAccount = row[UiStrings.bbt()] != DBNull.Value && Convert.ToBoolean(row[UiStrings.bbt()]);
                string accountType = (Convert.ToString(row[UiStrings.eZ()]) ?? string.Empty).Trim();
                string accountCode = Convert.ToString(row[UiStrings.z()]) ?? string.Empty;
                decimal balance = ParseDecimal(row[UiStrings.bbU()]);
                // Balances below 0.000001 in absolute value count as zero and are skipped before
                // classification, so a zero row on a main account does not block.
                if (Math.Abs(balance) < 0.000001m)
                    continue;

                // Main accounts are tested before type, so a non-zero main account is reported
                // even when its type is unknown.
                if (isMainAccount)
                {
                    mainAccountRows.Add(string.Format(UiStrings.bbu(), accountCode, Convert.ToString(row[UiStrings.aa()]), Math.Abs(balance)));
                }
                else if (!IsKnownAccountType(accountType))
                {
                    unknownTypeRows.Add(string.Format(UiStrings.bbu(), accountCode, Convert.ToString(row[UiStrings.aa()]), Math.Abs(balance)));
                }
                else if (IsPermanentAccountType(accountType))
                {
                    OpeningEntryLine line = CreateOpeningLine(row, accountType, balance);
                    preview.PermanentLines.Add(line);
                    preview.TotalDebit += line.Debit;
                    preview.TotalCredit += line.Credit;
                }
                else
                {
                    // Temporary accounts stay out of the opening entry; their net is kept as
                    // credit minus debit so IsBalancedWithTemporaryAccounts can test whether they
                    // explain a gap.
                    ManualBalanceToDebitCredit(accountType, balance, out decimal debit, out decimal credit);
                    preview.ExcludedTemporaryCount++;
                    preview.ExcludedTemporaryNet += credit - debit;
                }
            }

            // Main-account and unknown-type problems list at most five rows, with a suffix when
            // there are more.
            if (mainAccountRows.Count > 0)
            {
                preview.BlockReason = UiStrings.bbV() + preview.BalancesFiscalYearName + UiStrings.bbv() + Environment.NewLine
                    + string.Join(UiStrings.Lh(), mainAccountRows.Take(5)) + (mainAccountRows.Count > 5 ? UiStrings.bBF() : string.Empty)
                    + Environment.NewLine + UiStrings.bbW();
                return preview;
            }
            if (unknownTypeRows.Count > 0)
            {
                preview.BlockReason = UiStrings.bbw() + preview.BalancesFiscalYearName + UiStrings.bbX() + Environment.NewLine
                    + string.Join(UiStrings.Lh(), unknownTypeRows.Take(5)) + (unknownTypeRows.Count > 5 ? UiStrings.bBF() : string.Empty)
                    + Environment.NewLine + UiStrings.bbx();
                return preview;
            }
            // Only zero or temporary balances were stored, so there is nothing permanent to open.
            if (preview.PermanentLines.Count == 0)
            {
                preview.BlockReason = UiStrings.bbY();
                return preview;
            }

            string quickReason = FindQuickAccountBlockReason(preview.PermanentLines);
            if (!string.IsNullOrWhiteSpace(quickReason))
            {
                preview.BlockReason = quickReason;
                return preview;
            }

            // The rounded Difference drives the main test and the messages; the raw value is kept
            // to catch gaps that rounding would hide.
            preview.Difference = DaqiqDecimalPrecision.RoundToMoney(preview.TotalDebit - preview.TotalCredit);
            decimal rawDifference = preview.TotalDebit - preview.TotalCredit;
            // Blocks when the unrounded gap exceeds 0.0005 but rounding brings it to 0.0005 or
            // less, so a small real imbalance is reported with its raw figure instead of being
            // posted as balanced.
            if (Math.Abs(rawDifference) > 0.0005m && Math.Abs(preview.Difference) <= 0.0005m)
            {
                preview.BlockReason = UiStrings.bby() + preview.BalancesFiscalYearName + UiStrings.bbZ() + Environment.NewLine
                    + string.Format(UiStrings.bbz(), preview.TotalDebit) + Environment.NewLine
                    + string.Format(UiStrings.bCA(), preview.TotalCredit) + Environment.NewLine
                    + string.Format(UiStrings.bCa(), rawDifference) + Environment.NewLine
                    + UiStrings.bCB();
                return preview;
            }
            if (Math.Abs(preview.Difference) > 0.0005m)
            {
                // When the excluded temporary balances explain the gap, the message points at them
                // instead of listing totals.
                if (preview.IsBalancedWithTemporaryAccounts)
                {
                    preview.BlockReason = string.Format(UiStrings.bCb(), DaqiqMoneyPrint.FormatBase(Math.Abs(preview.Difference)), preview.ExcludedTemporaryCount)
                        + Environment.NewLine + UiStrings.bCC();
                    return preview;
                }
                // A positive Difference means debits exceed credits; the side text comes from that
                // sign and the amount shown is absolute.
                string side = preview.Difference > 0m ? UiStrings.bCD() : UiStrings.bCc();
                preview.BlockReason = UiStrings.bby() + preview.BalancesFiscalYearName + UiStrings.bCd() + Environment.NewLine
                    + UiStrings.bCE() + DaqiqMoneyPrint.FormatBase(preview.TotalDebit) + Environment.NewLine
                    + UiStrings.bCe() + DaqiqMoneyPrint.FormatBase(preview.TotalCredit) + Environment.NewLine
                    + UiStrings.bCF() + DaqiqMoneyPrint.FormatBase(Math.Abs(preview.Difference)) + UiStrings.Er() + side + UiStrings.EU() + Environment.NewLine
                    + (preview.ExcludedTemporaryCount > 0
                        ? string.Format(UiStrings.bCf(), preview.ExcludedTemporaryCount, DaqiqMoneyPrint.FormatBase(preview.ExcludedTemporaryNet)) + UiStrings.bCG() + Environment.NewLine
                        : string.Empty)
                    + UiStrings.bCg();
                return preview;
            }

            preview.CanGenerate = true;
            return preview;
        }

        /// <summary>
        /// Looks up which of the lines' accounts the query returns, using ids above zero with
        /// duplicates removed, and builds a message naming up to five of their codes. Returns null
        /// when there are no ids or no account matches.
        /// </summary>
        private string FindQuickAccountBlockReason(List<OpeningEntryLine> lines)
        {
            List<int> accountIds = lines.Select(line => line.AccountID).Where(id => id > 0).Distinct().ToList();
            if (accountIds.Count == 0)
                return null;

            string idList = string.Join(UiStrings.ld(), accountIds);
            DataTable table = _db.GetData(UiStrings.bCH() + idList + UiStrings.bCh(), null);
            var quickIds = new HashSet<int>();
            if (table != null)
            {
                foreach (DataRow row in table.Rows)
                {
                    if (row[UiStrings.BFe()] != DBNull.Value)
                        quickIds.Add(Convert.ToInt32(row[UiStrings.BFe()]));
                }
            }
            if (quickIds.Count == 0)
                return null;

            var message = new StringBuilder();
            message.AppendLine(UiStrings.bCI());
            List<string> quickCodes = lines.Where(line => quickIds.Contains(line.AccountID)).Select(line => line.AccountCode).Take(5).ToList();
            // A suffix is added when more than five accounts matched.
            message.AppendLine(UiStrings.bCi() + string.Join(UiStrings.Lh(), quickCodes) + (quickIds.Count > 5 ? UiStrings.bBF() : string.Empty));
            message.AppendLine(UiStrings.bCJ());
            return message.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns null when no lock date is set or the entry date is after it; otherwise a message
        /// with the year, both dates and update or create wording. Dates are compared without time.
        /// Example: a lock on 31 Dec 2023 allows an entry on 1 Jan 2024 but blocks one dated 31 Dec
        /// 2023.
        /// </summary>
        private string CheckPostingLock(DateTime entryDate, string fiscalYearName, bool isUpdate)
        {
            DateTime? lockDate = DaqiqPostingLockService.GetLockDate(null);
            if (!lockDate.HasValue || entryDate.Date > lockDate.Value.Date)
                return null;

            return (isUpdate ? UiStrings.bCK() : UiStrings.bCj()) + UiStrings.bCk() + fiscalYearName + UiStrings.eP() + Environment.NewLine
                + string.Format(UiStrings.bCL(), entryDate, lockDate.Value) + Environment.NewLine + UiStrings.bCl();
        }

        /// <summary>
        /// Runs a problem query over the stored balances of the year, narrowed to the cost center
        /// when one above zero is given. Every returned row is a problem and all of them are listed
        /// with id and amount; no rows means the balances pass.
        /// </summary>
        private string ValidateBalancesAgainstAccounts(int fiscalYearId, int costCenterId)
        {
            // The center clause and its parameter are chosen by the same test, keeping the SQL and
            // parameter list in step.
            string centerClause = costCenterId > 0 ? UiStrings.bCm() : UiStrings.bCM();
            string sql = UiStrings.bCN() + centerClause + UiStrings.bCn();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = fiscalYearId }
            };
            if (costCenterId > 0)
                parameters.Add(new MySqlParameter(UiStrings.BiI(), MySqlDbType.Int32) { Value = costCenterId });

            var table = new DataTable();
            _db.GetData(sql, parameters.ToArray(), table);
            if (table.Rows.Count == 0)
                return null;

            IEnumerable<string> rows = table.AsEnumerable()
                .Select(row => string.Format(UiStrings.Lsz(), Convert.ToString(row[UiStrings.ey()]), ParseDecimal(row[UiStrings.ad()])));
            return UiStrings.bCO() + Environment.NewLine + string.Join(UiStrings.Lh(), rows) + Environment.NewLine + UiStrings.bCo();
        }

        /// <summary>
        /// Same pattern as ValidateBalancesAgainstAccounts against a second query; returned rows
        /// are listed with code, name, amount and one more column, each on its own line.
        /// </summary>
        private string ValidateBalancesAgainstChart(int fiscalYearId, int costCenterId, string fiscalYearName)
        {
            string centerClause = costCenterId > 0 ? UiStrings.bCm() : UiStrings.bCM();
            string sql = UiStrings.bCP() + centerClause + UiStrings.bCp();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = fiscalYearId }
            };
            if (costCenterId > 0)
                parameters.Add(new MySqlParameter(UiStrings.BiI(), MySqlDbType.Int32) { Value = costCenterId });

            var table = new DataTable();
            // A MySqlException here skips the check rather than blocking generation.
            try
            {
                _db.GetData(sql, parameters.ToArray(), table);
            }
            catch (MySqlException)
            {
                return null;
            }
            if (table.Rows.Count == 0)
                return null;

            IEnumerable<string> rows = table.AsEnumerable()
                .Select(row => Convert.ToString(row[UiStrings.z()]) + UiStrings.FieldSeparator() + Convert.ToString(row[UiStrings.aa()]) + UiStrings.FieldSeparator()
                    + string.Format(UiStrings.LTA(), ParseDecimal(row[UiStrings.ad()]), Convert.ToString(row[UiStrings.mu()])));
            return UiStrings.bCQ() + fiscalYearName + UiStrings.bCq() + Environment.NewLine + string.Join(Environment.NewLine, rows)
                + Environment.NewLine + UiStrings.bCR() + Environment.NewLine + UiStrings.bCr();
        }

        /// <summary>
        /// Throws when opening heads other than excludeRegHeadId exist for the year, listing code,
        /// creation date and center of each. It runs on the given connection and transaction, so it
        /// sees work already done in that transaction, and does nothing for a year id of zero or
        /// less or a null connection.
        /// </summary>
        public static void EnsureSingleOpeningEntryOrThrow(int fiscalYearId, IEnumerable<int> costCenterIds, int excludeRegHeadId, string fiscalYearName, MySqlConnection connection, MySqlTransaction transaction)
        {
            if (fiscalYearId <= 0 || connection == null)
                return;

            string centerFilter = string.Empty;
            if (costCenterIds != null)
            {
                // Center ids of zero or less fold into 0 and duplicates are dropped; an empty
                // sequence becomes [0], while a null sequence adds no center filter at all.
                List<int> centers = costCenterIds.Select(id => id <= 0 ? 0 : id).Distinct().ToList();
                if (centers.Count == 0)
                    centers.Add(0);
                centerFilter = UiStrings.bCS() + string.Join(UiStrings.ld(), centers.Select(id => id.ToString(CultureInfo.InvariantCulture))) + UiStrings.EU();
            }
            string sql = UiStrings.bCs() + centerFilter + UiStrings.bCT();
            var table = new DataTable();
            using (var command = new MySqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add(new MySqlParameter(UiStrings.bBG(), MySqlDbType.Int32) { Value = OpeningRegHeadType });
                command.Parameters.Add(new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = fiscalYearId });
                command.Parameters.Add(new MySqlParameter(UiStrings.BBF(), MySqlDbType.Int32) { Value = excludeRegHeadId });
                using (var adapter = new MySqlDataAdapter(command))
                {
                    adapter.Fill(table);
                }
            }
            if (table.Rows.Count == 0)
                return;

            // Without a name the message uses a prefixed year id.
            string yearName = string.IsNullOrWhiteSpace(fiscalYearName) ? UiStrings.BCh() + fiscalYearId.ToString() : fiscalYearName;
            IEnumerable<string> entries = table.AsEnumerable().Select(row =>
            {
                int centerId = row[UiStrings.LTa()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.LTa()]);
                string created = row[UiStrings.bBg()] == DBNull.Value ? UiStrings.Jg() : Convert.ToDateTime(row[UiStrings.bBg()]).ToString(UiStrings.hy());
                return UiStrings.bIB() + Convert.ToString(row[UiStrings.WY()]) + UiStrings.beK() + created + UiStrings.LTB()
                    + (centerId > 0 ? UiStrings.BCh() + centerId.ToString() : UiStrings.ajz()) + UiStrings.EU();
            });
            throw new InvalidOperationException(UiStrings.bCt() + yearName + UiStrings.bCU() + Environment.NewLine + UiStrings.bCu() + Environment.NewLine
                + string.Join(Environment.NewLine, entries) + Environment.NewLine + UiStrings.bCV() + Environment.NewLine + UiStrings.bCv());
        }

        /// <summary>
        /// Reads per-account closing balances from posted entries up to asOfDateInclusive. The date
        /// parameter is the following day at midnight, for example 1 Jan 2025 00:00 for 31 Dec
        /// 2024. With a transaction the query runs on its connection and sees entries written
        /// earlier in it; without one it uses the shared DatabaseAccess.
        /// </summary>
        public List<CarryForwardBalance> LoadClosingBalances(DateTime asOfDateInclusive, MySqlTransaction transaction = null)
        {
            string sql = UiStrings.bCW() + PostedEntriesSqlFilter.Clause(UiStrings.bCw()) + UiStrings.bCX()
                + PostedEntriesSqlFilter.Clause(UiStrings.BDJ()) + UiStrings.bCx();
            var table = new DataTable();
            var endParameter = new MySqlParameter(UiStrings.bCY(), MySqlDbType.DateTime) { Value = asOfDateInclusive.Date.AddDays(1d) };
            if (transaction != null)
            {
                using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    command.Parameters.Add(endParameter);
                    using (var adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(table);
                    }
                }
            }
            else
            {
                _db.GetData(sql, new[] { endParameter }, table);
            }

            var balances = new List<CarryForwardBalance>();
            foreach (DataRow row in table.Rows)
            {
                balances.Add(new CarryForwardBalance
                {
                    AccountID = Convert.ToInt32(row[UiStrings.ey()]),
                    AccountCode = Convert.ToString(row[UiStrings.z()]) ?? string.Empty,
                    AccountName = Convert.ToString(row[UiStrings.aa()]) ?? string.Empty,
                    AccountType = (Convert.ToString(row[UiStrings.eZ()]) ?? string.Empty).Trim(),
                    NetDebit = ParseDecimal(row[UiStrings.bCy()]),
                    NetDebitUnrounded = ParseDecimal(row[UiStrings.bCZ()]),
                    IsMonetary = row[UiStrings.bCz()] != DBNull.Value && Convert.ToInt64(row[UiStrings.bCz()]) != 0L,
                    AllowRevaluation = row[UiStrings.bcA()] != DBNull.Value && Convert.ToInt64(row[UiStrings.bcA()]) != 0L,
                    CurrencyID = row[UiStrings.iO()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.iO()]),
                    NetDebitFC = ParseDecimal(row[UiStrings.bca()])
                });
            }
            return balances;
        }

        /// <summary>
        /// Builds and posts the opening entry of targetFiscalYearId from closing balances at
        /// sourceYearEndDate. Checks run in order: opening entries anchored to fiscal years, one
        /// opening entry per year when a transaction is given, balances present, known account
        /// types, temporary accounts already at zero, debits equal credits, and per-account
        /// agreement with a fresh reload. Every check throws before Regs posts anything.
        /// </summary>
        public int GenerateCarryForwardOpeningEntry(DateTime sourceYearEndDate, int targetFiscalYearId, string targetFiscalYearName, int costCenterId, int userId, DateTime createdDate, MySqlTransaction transaction)
        {
            EnsureOpeningEntriesAnchoredToFiscalYears(sourceYearEndDate, transaction);
            // Without a transaction the single-entry check is skipped.
            if (transaction != null)
                EnsureSingleOpeningEntryOrThrow(targetFiscalYearId, null, 0, targetFiscalYearName, transaction.Connection, transaction);

            List<CarryForwardBalance> balances = LoadClosingBalances(sourceYearEndDate, transaction);
            // No posted balances up to the date: thrown as a user-facing error that names the
            // date.
            if (balances.Count == 0)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.bcB()
                    + sourceYearEndDate.Date.ToString(UiStrings.hy(), CultureInfo.InvariantCulture) + UiStrings.El() + Environment.NewLine + UiStrings.bcb()));
            }

            // Unknown account types stop the whole run; the message counts them and lists the
            // first eight.
            List<CarryForwardBalance> unknownTypes = balances.Where(balance => !IsKnownAccountType(balance.AccountType)).ToList();
            if (unknownTypes.Count > 0)
            {
                string list = string.Join(UiStrings.Lh(), unknownTypes.Take(8).Select(balance => balance.AccountCode + UiStrings.FieldSeparator() + balance.AccountName));
                throw new InvalidOperationException(UiStrings.bcC() + Environment.NewLine + string.Format(UiStrings.bcc(), unknownTypes.Count)
                    + Environment.NewLine + UiStrings.bcD() + list + Environment.NewLine + UiStrings.bcd());
            }

            // Temporary accounts must net to zero per account before carrying forward. Unrounded
            // bucket nets are summed per account and rounded once, so buckets of 0.004 and -0.004
            // sum to 0 and count as closed.
            var openTemporary = balances
                .Where(balance => !IsPermanentAccountType(balance.AccountType))
                .GroupBy(balance => balance.AccountID)
                .Select(group => new
                {
                    Account = group.First(),
                    Net = DaqiqDecimalPrecision.RoundToMoney(group.Sum(balance => balance.NetDebitUnrounded))
                })
                .Where(item => Math.Abs(item.Net) > 0.0005m)
                .ToList();
            if (openTemporary.Count > 0)
            {
                string list = string.Join(UiStrings.Lh(), openTemporary.Take(8).Select(item =>
                    item.Account.AccountCode + UiStrings.FieldSeparator() + item.Account.AccountName + UiStrings.Er() + DaqiqMoneyPrint.FormatBase(item.Net) + UiStrings.EU()));
                throw new InvalidOperationException(UiStrings.bcE() + Environment.NewLine + string.Format(UiStrings.bcc(), openTemporary.Count)
                    + Environment.NewLine + UiStrings.bcD() + list + Environment.NewLine + UiStrings.bce());
            }

            // Cash prefixes, together with the monetary and revaluation flags, decide which
            // accounts keep one line per currency bucket; a null list becomes empty.
            string[] cashPrefixes = CashFlowRuleRepository.GetBalanceSheetCashPrefixes() ?? new string[0];
            var lines = new List<Regs.RegPostingLine>();
            int lineNo = 1;
            decimal totalDebit = 0m;
            decimal totalCredit = 0m;

            // Permanent accounts only, one group per account, ordered by account code with ordinal
            // comparison so line numbers follow code order.
            foreach (IGrouping<int, CarryForwardBalance> group in balances
                .Where(balance => IsPermanentAccountType(balance.AccountType))
                .GroupBy(balance => balance.AccountID)
                .OrderBy(g => g.First().AccountCode, StringComparer.Ordinal))
            {
                CarryForwardBalance first = group.First();
                // Currency-bucket accounts post each bucket as its own line with its own foreign
                // amount, in CurrencyID order, without the 0.0005 filter applied to single-line
                // accounts.
                if (CarriesForeignCurrencyBuckets(first, cashPrefixes))
                {
                    foreach (CarryForwardBalance bucket in group.OrderBy(balance => balance.CurrencyID))
                        AddLine(bucket, bucket.NetDebit, bucket.CurrencyID, bucket.NetDebitFC);
                    continue;
                }
                // Other accounts collapse to one rounded net line in base currency; nets of 0.0005
                // or less are dropped.
                decimal net = DaqiqDecimalPrecision.RoundToMoney(group.Sum(balance => balance.NetDebit));
                if (Math.Abs(net) > 0.0005m)
                    AddLine(first, net, 0, 0m);
            }

            // The totals that AddLine accumulated must agree after rounding.
            decimal difference = DaqiqDecimalPrecision.RoundToMoney(totalDebit - totalCredit);
            if (Math.Abs(difference) > 0.0005m)
            {
                throw new InvalidOperationException(UiStrings.bcF() + Environment.NewLine
                    + UiStrings.bCE() + DaqiqMoneyPrint.FormatBase(totalDebit) + UiStrings.bcf() + DaqiqMoneyPrint.FormatBase(totalCredit)
                    + UiStrings.bcG() + DaqiqMoneyPrint.FormatBase(Math.Abs(difference)) + Environment.NewLine
                    + UiStrings.bcg() + Environment.NewLine + UiStrings.bcH() + Environment.NewLine + UiStrings.bch());
            }

            // Reloads the closing balances and compares each account's rounded net with the net of
            // the built lines. Posted accounts missing from the reload, amounts differing by more
            // than 0.0005, and reloaded accounts with a non-zero net but no line are all reported,
            // at most ten plus a count of the rest.
            Dictionary<int, decimal> expected = LoadClosingBalances(sourceYearEndDate, transaction)
                .GroupBy(balance => balance.AccountID)
                .ToDictionary(g => g.Key, g => DaqiqDecimalPrecision.RoundToMoney(g.Sum(balance => balance.NetDebit)));
            Dictionary<int, decimal> posted = lines
                .GroupBy(line => line.AccID.Value)
                .ToDictionary(g => g.Key, g => DaqiqDecimalPrecision.RoundToMoney(g.Sum(line => line.Debit - line.Credit)));
            var mismatches = new List<string>();
            foreach (KeyValuePair<int, decimal> pair in posted)
            {
                if (!expected.TryGetValue(pair.Key, out decimal expectedNet))
                {
                    mismatches.Add(string.Format(UiStrings.bcI(), pair.Key));
                }
                else
                {
                    if (Math.Abs(pair.Value - expectedNet) > 0.0005m)
                        mismatches.Add(string.Format(UiStrings.bci(), pair.Key, DaqiqMoneyPrint.FormatBase(pair.Value), DaqiqMoneyPrint.FormatBase(expectedNet)));
                    // Matched accounts are removed so the next loop sees only accounts that got no
                    // posted line.
                    expected.Remove(pair.Key);
                }
            }
            foreach (KeyValuePair<int, decimal> pair in expected.Where(p => Math.Abs(p.Value) > 0.0005m))
                mismatches.Add(string.Format(UiStrings.bcJ(), pair.Key, DaqiqMoneyPrint.FormatBase(pair.Value)));

            if (mismatches.Count > 0)
            {
                throw new InvalidOperationException(UiStrings.bcj() + Environment.NewLine + string.Join(Environment.NewLine, mismatches.Take(10))
                    + (mismatches.Count > 10 ? Environment.NewLine + string.Format(UiStrings.bcK(), mismatches.Count - 10) : string.Empty)
                    + Environment.NewLine + UiStrings.bck());
            }

            // Posting goes through Regs with the prepared lines; a cost center of zero or less is
            // passed as null.
            var entry = new Regs();
            int regHeadId = entry.PostPreparedOpeningEntry(lines, targetFiscalYearName, targetFiscalYearId,
                costCenterId <= 0 ? (int?)null : costCenterId, userId, createdDate, transaction);
            // Logged after posting; RecordCarryForwardGenerated catches its own errors, so a
            // failed log does not surface to the caller.
            RecordCarryForwardGenerated(userId, targetFiscalYearId, targetFiscalYearName, sourceYearEndDate, lines.Count, totalDebit, totalCredit, regHeadId, entry.RegHeadCode);
            return regHeadId;

            // Local helper that appends one posting line and updates totalDebit, totalCredit and
            // lineNo of the enclosing method. A positive net becomes a debit and a negative one a
            // credit, so -250 gives credit 250; the foreign amount splits the same way. Currency
            // and foreign amounts are attached only when a currency id above zero and a non-zero
            // foreign amount are both present.
            void AddLine(CarryForwardBalance balance, decimal netDebit, int currencyId, decimal netDebitFC)
            {
                decimal debit = netDebit > 0m ? netDebit : 0m;
                decimal credit = netDebit < 0m ? Math.Abs(netDebit) : 0m;
                totalDebit += debit;
                totalCredit += credit;
                decimal debitFC = netDebitFC > 0m ? netDebitFC : 0m;
                decimal creditFC = netDebitFC < 0m ? Math.Abs(netDebitFC) : 0m;
                bool hasForeignAmount = currencyId > 0 && (debitFC > 0m || creditFC > 0m);
                lines.Add(new Regs.RegPostingLine
                {
                    AccID = balance.AccountID,
                    Debit = debit,
                    Credit = credit,
                    CurrencyID = hasForeignAmount ? currencyId : (int?)null,
                    DebitFC = hasForeignAmount ? debitFC : (decimal?)null,
                    CreditFC = hasForeignAmount ? creditFC : (decimal?)null,
                    RegType = UiStrings.bDR(),
                    Notes = UiStrings.bFX() + balance.AccountName,
                    LineNo = lineNo++,
                    CostCenterID = costCenterId <= 0 ? (int?)null : costCenterId
                });
            }
        }

        /// <summary>
        /// Throws when its query returns any rows for dates before the day after asOfDateInclusive,
        /// listing each head with code and creation date, plus fiscal year name and range when the
        /// row has one. With a transaction it runs on that connection and sees work done earlier in
        /// it.
        /// </summary>
        public void EnsureOpeningEntriesAnchoredToFiscalYears(DateTime asOfDateInclusive, MySqlTransaction transaction = null)
        {
            var table = new DataTable();
            var endParameter = new MySqlParameter(UiStrings.bCY(), MySqlDbType.DateTime) { Value = asOfDateInclusive.Date.AddDays(1d) };
            if (transaction != null)
            {
                using (var command = new MySqlCommand(UiStrings.bcL(), transaction.Connection, transaction))
                {
                    command.Parameters.Add(endParameter);
                    using (var adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(table);
                    }
                }
            }
            else
            {
                _db.GetData(UiStrings.bcL(), new[] { endParameter }, table);
            }
            if (table.Rows.Count == 0)
                return;

            IEnumerable<string> entries = table.AsEnumerable().Select(row =>
            {
                string code = Convert.ToString(row[UiStrings.WY()]) ?? UiStrings.Jg();
                string created = row[UiStrings.bBg()] == DBNull.Value ? UiStrings.Jg() : Convert.ToDateTime(row[UiStrings.bBg()]).ToString(UiStrings.gv());
                // A null year name gets a shorter line without a year range.
                if (row[UiStrings.LTb()] == DBNull.Value)
                    return UiStrings.bAo() + code + UiStrings.BBJ() + created + UiStrings.LTC();

                string yearName = Convert.ToString(row[UiStrings.LTb()]);
                string yearStart = Convert.ToDateTime(row[UiStrings.gX()]).ToString(UiStrings.gv());
                string yearEnd = Convert.ToDateTime(row[UiStrings.gY()]).ToString(UiStrings.gv());
                return UiStrings.bAo() + code + UiStrings.BBJ() + created + UiStrings.LTc() + yearName + UiStrings.KC() + yearStart + UiStrings.PayTypeSeparator() + yearEnd + UiStrings.EU();
            });
            throw new InvalidOperationException(UiStrings.bcl() + Environment.NewLine + string.Join(Environment.NewLine, entries)
                + Environment.NewLine + UiStrings.bcM() + Environment.NewLine + UiStrings.bcm());
        }

        /// <summary>
        /// Writes an informational system record describing the generated entry; any exception is
        /// logged as an audit error and not rethrown.
        /// </summary>
        private void RecordCarryForwardGenerated(int userId, int targetFiscalYearId, string targetFiscalYearName, DateTime sourceYearEndDate, int lineCount, decimal totalDebit, decimal totalCredit, int regHeadId, string regHeadCode)
        {
            try
            {
                // A regHeadId of zero or less switches the last line to a different phrase.
                string details = string.Format(UiStrings.bcN(), userId) + Environment.NewLine
                    + string.Format(UiStrings.bcn(), targetFiscalYearName, targetFiscalYearId) + Environment.NewLine
                    + string.Format(UiStrings.bcO(), sourceYearEndDate) + Environment.NewLine
                    + string.Format(UiStrings.bco(), lineCount) + Environment.NewLine
                    + string.Format(UiStrings.bcP(), totalDebit, totalCredit, totalDebit - totalCredit) + Environment.NewLine
                    + UiStrings.eF() + (regHeadId > 0 ? string.Format(UiStrings.bcQ(), regHeadCode, regHeadId) : UiStrings.bcp());
                new SystemRecord().Insert(UiStrings.bcq(), details, SystemRecord.RecordLevel.Info, UiStrings.bcR(), UiStrings.aEa(),
                    Convert.ToString(regHeadId), null, null, null, null, null);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Audit, UiStrings.bcr(), null, UiStrings.bBT(),
                    UiStrings.bcS() + regHeadCode + UiStrings.bcs(), null, UiStrings.aEa(), Convert.ToString(regHeadId), DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Saves manual balances and, when asked or when an opening entry already exists, creates
        /// or updates that entry, all inside RunWithOpeningLock. The target is resolved before
        /// locking to name the lock and again inside by ResolveLockedTarget, which blocks if it
        /// changed meanwhile.
        /// </summary>
        public OpeningBalancesCommitResult CommitManualBalances(int balancesFiscalYearId, int costCenterId, DateTime asOfDate, int userId, IEnumerable<ManualBalanceInput> rows, bool applyOpeningEntry, decimal? expectedTotalDebit = null, decimal? expectedTotalCredit = null)
        {
            var result = new OpeningBalancesCommitResult();
            OpeningTargetResolution resolution = ResolveOpeningTarget(balancesFiscalYearId);
            if (!resolution.Target.HasValue)
            {
                result.Blocked = true;
                result.Message = resolution.BlockReason;
                return result;
            }
            // Null rows stay null, which skips saving and only rebuilds the entry; null rows and
            // rows with AccountID of zero or less are dropped.
            List<ManualBalanceInput> materialized = rows == null ? null : rows.Where(row => row != null && row.AccountID > 0).ToList();
            int lockTargetId = resolution.Target.Value.Item1;
            RunWithOpeningLock(lockTargetId, costCenterId, result, (connection, transaction) =>
                CommitManualBalancesCore(connection, transaction, balancesFiscalYearId, costCenterId, asOfDate, userId, materialized,
                    applyOpeningEntry, expectedTotalDebit, expectedTotalCredit, result, lockTargetId));
            return result;
        }

        /// <summary>
        /// Finds the source fiscal year for asOfDate and checks whether it can be closed from a
        /// summary trial balance: not finalized, no operational entries beyond the summary, no
        /// earlier year, and a next year that either does not exist or starts exactly after it and
        /// is not flagged. Only reads are made. When the date falls before the earliest year it
        /// also suggests an older comparative year.
        /// </summary>
        public PreClosingResolution ResolvePreClosingByAsOfDate(DateTime asOfDate)
        {
            DateTime asOf = asOfDate.Date;
            var resolution = new PreClosingResolution { AsOfDate = asOf };
            var sourceTable = new DataTable();
            _db.GetData(UiStrings.bcT(), new[]
            {
                new MySqlParameter(UiStrings.bct(), MySqlDbType.Date) { Value = asOf }
            }, sourceTable);

            // No source year: when the date lies before the earliest year, a twelve-month year
            // ending the day before it is suggested. Example: an earliest start of 1 Jan 2024
            // gives 1 Jan 2023 to 31 Dec 2023, named with one year; 1 Jul 2024 gives 1 Jul 2023 to
            // 30 Jun 2024, named with both years.
            if (sourceTable.Rows.Count == 0)
            {
                var earliestTable = new DataTable();
                _db.GetData(UiStrings.bcU(), null, earliestTable);
                if (earliestTable.Rows.Count > 0)
                {
                    DateTime earliestStart = Convert.ToDateTime(earliestTable.Rows[0][UiStrings.gX()]).Date;
                    int earliestId = Convert.ToInt32(earliestTable.Rows[0][UiStrings.gC()]);
                    if (asOf < earliestStart)
                    {
                        DateTime olderEnd = earliestStart.AddDays(-1d);
                        DateTime olderStart = olderEnd.AddMonths(-12).AddDays(1d);
                        resolution.CanExplicitlyCreateOlderComparativeYear = earliestStart.Year > 1980;
                        resolution.EarliestFiscalYearID = earliestId;
                        resolution.SuggestedOlderStartDate = olderStart;
                        resolution.SuggestedOlderEndDate = olderEnd;
                        resolution.SuggestedOlderYearName = olderStart.Year == olderEnd.Year
                            ? UiStrings.bcV() + olderEnd.Year.ToString(CultureInfo.InvariantCulture)
                            : UiStrings.bcu() + olderStart.Year.ToString(CultureInfo.InvariantCulture) + UiStrings.Lu() + olderEnd.Year.ToString(CultureInfo.InvariantCulture);
                    }
                }
                resolution.BlockReason = string.Format(UiStrings.bcv(), asOf) + Environment.NewLine + UiStrings.bcW();
                return resolution;
            }

            DataRow sourceRow = sourceTable.Rows[0];
            resolution.SourceYearFound = true;
            resolution.SourceFiscalYearID = Convert.ToInt32(sourceRow[UiStrings.gC()]);
            resolution.SourceFiscalYearName = Convert.ToString(sourceRow[UiStrings.gN()]) ?? string.Empty;
            resolution.SourceStartDate = Convert.ToDateTime(sourceRow[UiStrings.gX()]).Date;
            resolution.SourceEndDate = Convert.ToDateTime(sourceRow[UiStrings.gY()]).Date;
            // Both dates are cut to their date part, so the comparison ignores time of day.
            resolution.IsExactYearEnd = asOf == resolution.SourceEndDate;
            resolution.SourceIsSummaryPreClosing = DaqiqFiscalYearPolicyService.IsSummaryPreClosingYear(_db, resolution.SourceFiscalYearID, null);

            DaqiqFiscalYearPolicyService.FiscalYearMetadata metadata = DaqiqFiscalYearPolicyService.ReadMetadata(_db, resolution.SourceFiscalYearID);
            if (metadata != null && metadata.IsFinalized)
            {
                resolution.BlockReason = UiStrings.bcw() + resolution.SourceFiscalYearName + UiStrings.bcX();
                return resolution;
            }
            if (DaqiqFiscalYearPolicyService.HasOperationalEntriesBeyondSummaryTb(_db, resolution.SourceFiscalYearID, null))
            {
                resolution.BlockReason = UiStrings.bcw() + resolution.SourceFiscalYearName + UiStrings.bcx();
                return resolution;
            }
            // A fiscal year starting before the source start blocks, so only the first year passes
            // this check.
            object earlierCount = _db.ExecuteScalar(UiStrings.bcY(), new[]
            {
                new MySqlParameter(UiStrings.bcy(), MySqlDbType.Date) { Value = resolution.SourceStartDate }
            });
            if (earlierCount != null && earlierCount != DBNull.Value && Convert.ToInt64(earlierCount) > 0L)
            {
                resolution.BlockReason = UiStrings.bcZ() + resolution.SourceFiscalYearName + UiStrings.bcz();
                return resolution;
            }

            // The next year's range comes from ClosingReadinessService; a fiscal year found for
            // that range is reused only when it starts on exactly the computed date and is not
            // flagged.
            ClosingReadinessService.NextFiscalYearAfter(resolution.SourceStartDate, resolution.SourceEndDate,
                out DateTime nextStart, out DateTime nextEnd, out string nextName);
            resolution.TargetStartDate = nextStart.Date;
            resolution.TargetEndDate = nextEnd.Date;
            resolution.TargetFiscalYearName = nextName;

            var targetTable = new DataTable();
            _db.GetData(UiStrings.bDA(), new[]
            {
                new MySqlParameter(UiStrings.bAu(), MySqlDbType.Date) { Value = resolution.TargetStartDate },
                new MySqlParameter(UiStrings.bDa(), MySqlDbType.Date) { Value = resolution.TargetEndDate }
            }, targetTable);
            if (targetTable.Rows.Count > 0)
            {
                DataRow targetRow = targetTable.Rows[0];
                DateTime existingStart = Convert.ToDateTime(targetRow[UiStrings.gX()]).Date;
                string existingName = Convert.ToString(targetRow[UiStrings.gN()]) ?? nextName;
                if (existingStart != resolution.TargetStartDate)
                {
                    resolution.BlockReason = string.Format(UiStrings.bDB(), existingName, existingStart, resolution.SourceFiscalYearName, resolution.TargetStartDate);
                    return resolution;
                }
                if (Convert.ToBoolean(targetRow[UiStrings.gZ()]))
                {
                    resolution.BlockReason = UiStrings.bbK() + existingName + UiStrings.bDb();
                    return resolution;
                }
                resolution.ExistingTargetFiscalYearID = Convert.ToInt32(targetRow[UiStrings.gC()]);
                resolution.TargetFiscalYearName = existingName;
                resolution.TargetEndDate = Convert.ToDateTime(targetRow[UiStrings.gY()]).Date;
                // The stored end date and name replace the computed ones.
                resolution.WillCreateTargetYearInTx = false;
            }
            else
            {
                resolution.ExistingTargetFiscalYearID = 0;
                resolution.WillCreateTargetYearInTx = true;
            }

            // A date that is not the year end is still resolved fully, so the target can be shown,
            // but BlockReason is set and CommitPreClosingTrialBalance refuses it.
            if (!resolution.IsExactYearEnd)
            {
                resolution.BlockReason = string.Format(UiStrings.bDC(), asOf, resolution.SourceFiscalYearName, resolution.SourceEndDate) + Environment.NewLine
                    + string.Format(UiStrings.bDc(), resolution.SourceFiscalYearName, resolution.TargetFiscalYearName, resolution.SourceEndDate);
            }
            return resolution;
        }

        /// <summary>
        /// Creates the fiscal year just before earliestFiscalYearId: twelve months ending the day
        /// before its start, named by one year or a span. It refuses when that year is missing,
        /// when an older year already exists, or when governance validation returns an error. The
        /// id comes from the insert's scalar result, and the fiscal-year cache is cleared before
        /// the audit entry.
        /// </summary>
        public (int, string, DateTime, DateTime) CreateExplicitPriorComparativeYear(int earliestFiscalYearId, int userId)
        {
            var yearTable = new DataTable();
            _db.GetData(UiStrings.bDD(), new[]
            {
                new MySqlParameter(UiStrings.NL(), MySqlDbType.Int32) { Value = earliestFiscalYearId }
            }, yearTable);
            if (yearTable.Rows.Count == 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.bDd()));

            DateTime earliestStart = Convert.ToDateTime(yearTable.Rows[0][UiStrings.gX()]).Date;
            object olderCount = _db.ExecuteScalar(UiStrings.bDE(), new[]
            {
                new MySqlParameter(UiStrings.bAu(), MySqlDbType.Date) { Value = earliestStart }
            });
            if (olderCount != null && olderCount != DBNull.Value && Convert.ToInt64(olderCount) > 0L)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.bDe()));

            DateTime endDate = earliestStart.AddDays(-1d);
            // Example: an earliest start of 1 Mar 2024 gives an end of 29 Feb 2024 and a start of
            // 28 Feb 2023 plus one day, that is 1 Mar 2023.
            DateTime startDate = endDate.AddMonths(-12).AddDays(1d);
            string yearName = startDate.Year == endDate.Year
                ? UiStrings.bcV() + endDate.Year.ToString(CultureInfo.InvariantCulture)
                : UiStrings.bcu() + startDate.Year.ToString(CultureInfo.InvariantCulture) + UiStrings.Lu() + endDate.Year.ToString(CultureInfo.InvariantCulture);
            string governanceError = DaqiqFiscalYearPolicyService.ValidateFiscalYearGovernance(_db, 0, startDate, endDate, false, null, null, true, null, null);
            if (!string.IsNullOrWhiteSpace(governanceError))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(governanceError));

            int currencyId = GetDefaultCurrencyId();
            bool hasExtendedMetadata = DaqiqSchemaContract.HasFiscalYearExtendedMetadataColumns(_db);
            // The extended statement and its extra parameter are used only when the schema has the
            // metadata columns.
            string insertSql = hasExtendedMetadata ? UiStrings.bDf() : UiStrings.bDF();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.bDG(), MySqlDbType.VarChar) { Value = yearName },
                new MySqlParameter(UiStrings.bAu(), MySqlDbType.Date) { Value = startDate },
                new MySqlParameter(UiStrings.bDa(), MySqlDbType.Date) { Value = endDate },
                new MySqlParameter(UiStrings.bDg(), MySqlDbType.VarChar) { Value = UiStrings.bDH() },
                new MySqlParameter(UiStrings.bDh(), MySqlDbType.Int32) { Value = currencyId > 0 ? (object)currencyId : DBNull.Value }
            };
            if (hasExtendedMetadata)
                parameters.Add(new MySqlParameter(UiStrings.bDI(), MySqlDbType.VarChar) { Value = UiStrings.bDi() });

            int newYearId = Convert.ToInt32(_db.ExecuteScalar(insertSql, parameters.ToArray()));
            DaqiqFiscalYearContext.InvalidateCache();
            new AuditTrailService(_db).Log(UiStrings.bDJ(), UiStrings.bDj(), Convert.ToString(newYearId),
                string.Format(UiStrings.bDK(), yearName, startDate, endDate), userId, newYearId, 0);
            return (newYearId, yearName, startDate, endDate);
        }

        /// <summary>
        /// Closes a summary pre-closing year from typed trial-balance rows and opens the next year,
        /// using ResolvePreClosingByAsOfDate as a gate before locking. Unlike CommitManualBalances,
        /// null rows become an empty list, and the lock uses center 0 with the existing target year
        /// or, when none exists yet, the source year. The fiscal-year cache is cleared only after
        /// success.
        /// </summary>
        public OpeningBalancesCommitResult CommitPreClosingTrialBalance(int loadedFiscalYearId, int costCenterId, DateTime asOfDate, int userId, IEnumerable<ManualBalanceInput> rows, PreClosingTrialBalanceOptions options)
        {
            var result = new OpeningBalancesCommitResult();
            int sessionCenterId = costCenterId > 0 ? costCenterId : 0;
            PreClosingResolution resolution = ResolvePreClosingByAsOfDate(asOfDate);
            if (!resolution.SourceYearFound || !resolution.IsExactYearEnd || !string.IsNullOrWhiteSpace(resolution.BlockReason))
            {
                result.Blocked = true;
                result.Message = resolution.BlockReason ?? UiStrings.bDk();
                return result;
            }
            List<ManualBalanceInput> materialized = rows == null
                ? new List<ManualBalanceInput>()
                : rows.Where(row => row != null && row.AccountID > 0).ToList();
            int lockFiscalYearId = resolution.ExistingTargetFiscalYearID > 0 ? resolution.ExistingTargetFiscalYearID : resolution.SourceFiscalYearID;
            RunWithOpeningLock(lockFiscalYearId, 0, result, (connection, transaction) =>
                RunPreClosingTrialBalance(connection, transaction, loadedFiscalYearId, sessionCenterId, asOfDate.Date, userId, materialized,
                    options ?? new PreClosingTrialBalanceOptions(), result));
            if (result.Success)
                DaqiqFiscalYearContext.InvalidateCache();
            return result;
        }

        /// <summary>
        /// Body of the pre-closing commit, run in the lock's transaction. It repeats the source and
        /// target checks against current data, builds summary lines for every known account and a
        /// permanent subset, checks them, then writes in order: update the source year row, reverse
        /// old opening entries, remove stale balances, save balances at the year end, post the
        /// summary entry, run the headless closing, and verify its opening entry. Rule failures
        /// throw OpeningBalanceException so the caller gets a blocked result.
        /// </summary>
        private void RunPreClosingTrialBalance(MySqlConnection connection, MySqlTransaction transaction, int loadedFiscalYearId, int sessionCenterId, DateTime asOfDate, int userId, List<ManualBalanceInput> rows, PreClosingTrialBalanceOptions options, OpeningBalancesCommitResult result)
        {
            ValidateManualRows(rows);
            var sourceTable = new DataTable();
            using (var command = new MySqlCommand(UiStrings.bDL(), connection, transaction))
            {
                command.Parameters.Add(new MySqlParameter(UiStrings.bct(), MySqlDbType.Date) { Value = asOfDate.Date });
                using (var adapter = new MySqlDataAdapter(command))
                {
                    adapter.Fill(sourceTable);
                }
            }
            if (sourceTable.Rows.Count == 0)
                throw new OpeningBalanceException(string.Format(UiStrings.bcv(), asOfDate) + Environment.NewLine + UiStrings.bDl());

            int sourceFiscalYearId = Convert.ToInt32(sourceTable.Rows[0][UiStrings.gC()]);
            string sourceName = Convert.ToString(sourceTable.Rows[0][UiStrings.gN()]) ?? string.Empty;
            DateTime sourceStart = Convert.ToDateTime(sourceTable.Rows[0][UiStrings.gX()]).Date;
            DateTime sourceEnd = Convert.ToDateTime(sourceTable.Rows[0][UiStrings.gY()]).Date;
            // The date must equal the source year end; the pre-lock check is repeated because data
            // may have changed before the lock was taken.
            if (asOfDate.Date != sourceEnd.Date)
            {
                throw new OpeningBalanceException(string.Format(UiStrings.bDC(), asOfDate, sourceName, sourceEnd) + Environment.NewLine
                    + string.Format(UiStrings.bDM(), sourceName, sourceEnd));
            }
            DaqiqFiscalYearPolicyService.FiscalYearMetadata metadata = DaqiqFiscalYearPolicyService.ReadMetadata(_db, sourceFiscalYearId);
            if (metadata != null && metadata.IsFinalized)
                throw new OpeningBalanceException(UiStrings.bcw() + sourceName + UiStrings.bDm());
            if (DaqiqFiscalYearPolicyService.HasOperationalEntriesBeyondSummaryTb(_db, sourceFiscalYearId, transaction))
                throw new OpeningBalanceException(UiStrings.bbc() + sourceName + UiStrings.bDN());

            ClosingReadinessService.NextFiscalYearAfter(sourceStart, sourceEnd, out DateTime targetStart, out DateTime targetEnd, out string suggestedName);
            int targetFiscalYearId = 0;
            string targetName = suggestedName;
            var targetTable = new DataTable();
            using (var command = new MySqlCommand(UiStrings.bDn(), connection, transaction))
            {
                command.Parameters.Add(new MySqlParameter(UiStrings.bAu(), MySqlDbType.Date) { Value = targetStart.Date });
                command.Parameters.Add(new MySqlParameter(UiStrings.bDa(), MySqlDbType.Date) { Value = targetEnd.Date });
                using (var adapter = new MySqlDataAdapter(command))
                {
                    adapter.Fill(targetTable);
                }
            }
            // Stays false when the target year does not exist yet, which makes the run report
            // Created and gives the lock check its new-entry wording.
            bool sourceIsSummary = false;
            if (targetTable.Rows.Count > 0)
            {
                DataRow targetRow = targetTable.Rows[0];
                DateTime existingStart = Convert.ToDateTime(targetRow[UiStrings.gX()]).Date;
                string existingName = Convert.ToString(targetRow[UiStrings.gN()]) ?? suggestedName;
                if (existingStart != targetStart.Date)
                    throw new OpeningBalanceException(string.Format(UiStrings.bDO(), existingName, existingStart, targetStart));
                if (Convert.ToBoolean(targetRow[UiStrings.gZ()]))
                    throw new OpeningBalanceException(UiStrings.bbK() + existingName + UiStrings.bDo());
                targetFiscalYearId = Convert.ToInt32(targetRow[UiStrings.gC()]);
                targetName = existingName;
                sourceIsSummary = DaqiqFiscalYearPolicyService.IsSummaryPreClosingYear(_db, sourceFiscalYearId, null);
            }

            // Tested at the target start date, the date of the opening entry.
            string lockReason = CheckPostingLock(targetStart.Date, targetName, sourceIsSummary);
            if (lockReason != null)
                throw new OpeningBalanceException(lockReason);

            // Accounts are loaded once; an input row whose id is not in this map stops the run.
            var accounts = new Dictionary<int, (string Code, string Name, string Type, bool IsMain)>();
            var accountTable = new DataTable();
            using (var command = new MySqlCommand(UiStrings.bDP(), connection, transaction))
            {
                using (var adapter = new MySqlDataAdapter(command))
                {
                    adapter.Fill(accountTable);
                }
            }
            foreach (DataRow row in accountTable.Rows)
            {
                accounts[Convert.ToInt32(row[UiStrings.ey()])] = (
                    Convert.ToString(row[UiStrings.z()]) ?? string.Empty,
                    Convert.ToString(row[UiStrings.aa()]) ?? string.Empty,
                    (Convert.ToString(row[UiStrings.eZ()]) ?? string.Empty).Trim(),
                    Convert.ToInt32(row[UiStrings.bbt()]) != 0);
            }

            var postingLines = new List<Regs.RegPostingLine>();
            var permanentLines = new List<OpeningEntryLine>();
            var unknownAccounts = new List<string>();
            decimal totalDebit = 0m;
            decimal totalCredit = 0m;
            int lineNo = 1;
            // Inputs are processed in ordinal code order, which fixes the line numbers. Main
            // accounts contribute zero and are skipped like zero balances; temporary accounts
            // become summary lines but not permanent lines.
            foreach (ManualBalanceInput input in rows.OrderBy(row => row.AccountCode ?? string.Empty, StringComparer.Ordinal))
            {
                if (!accounts.TryGetValue(input.AccountID, out var account))
                    throw new OpeningBalanceException(string.Format(UiStrings.bDp(), input.AccountID));

                decimal balance = account.IsMain ? 0m : ManualBalanceFromDebitCredit(account.Type, input.Debit, input.Credit);
                if (Math.Abs(balance) < 0.000001m)
                    continue;

                if (!IsKnownAccountType(account.Type))
                {
                    unknownAccounts.Add(account.Code + UiStrings.FieldSeparator() + account.Name);
                    continue;
                }

                // Converting to a signed balance and back nets a row that has both sides: debit
                // 100 and credit 30 on a debit-positive type become a single debit of 70.
                ManualBalanceToDebitCredit(account.Type, balance, out decimal debit, out decimal credit);
                debit = DaqiqDecimalPrecision.RoundToMoney(debit);
                credit = DaqiqDecimalPrecision.RoundToMoney(credit);
                // Amounts that round to zero are dropped here even when the unrounded balance
                // passed the earlier test.
                if (debit == 0m && credit == 0m)
                    continue;

                totalDebit += debit;
                totalCredit += credit;
                bool isPermanent = IsPermanentAccountType(account.Type);
                if (isPermanent)
                {
                    permanentLines.Add(new OpeningEntryLine
                    {
                        AccountID = input.AccountID,
                        AccountCode = account.Code,
                        AccountName = account.Name,
                        AccountType = account.Type,
                        Debit = debit,
                        Credit = credit
                    });
                }
                // Every kept row goes into the summary entry with CostCenterID 0; permanent and
                // temporary rows get different RegType values and note prefixes.
                postingLines.Add(new Regs.RegPostingLine
                {
                    AccID = input.AccountID,
                    Debit = debit,
                    Credit = credit,
                    RegType = isPermanent ? UiStrings.bDR() : UiStrings.bDq(),
                    Notes = isPermanent ? UiStrings.bDS() + account.Name : UiStrings.bDr() + account.Name,
                    LineNo = lineNo++,
                    CostCenterID = 0
                });
            }

            if (unknownAccounts.Count > 0)
                throw new OpeningBalanceException(UiStrings.bDs() + Environment.NewLine + string.Join(UiStrings.Lh(), unknownAccounts.Take(6)));
            // A trial balance without permanent lines cannot open the next year.
            if (postingLines.Count == 0 || permanentLines.Count == 0)
                throw new OpeningBalanceException(UiStrings.bDT());

            // These totals include temporary accounts, so the whole trial balance must balance,
            // not only its permanent part.
            decimal difference = DaqiqDecimalPrecision.RoundToMoney(totalDebit - totalCredit);
            if (Math.Abs(difference) > 0.0005m)
            {
                throw new OpeningBalanceException(UiStrings.bDt() + Environment.NewLine
                    + string.Format(UiStrings.bcP(), totalDebit, totalCredit, Math.Abs(difference)));
            }

            // Quick accounts are checked on the permanent lines only.
            string quickReason = FindQuickAccountBlockReason(permanentLines);
            if (!string.IsNullOrWhiteSpace(quickReason))
                throw new OpeningBalanceException(quickReason);

            // Updates the source fiscal year row, adding the metadata parameter only when the
            // schema has those columns.
            bool hasExtendedMetadata = DaqiqSchemaContract.HasFiscalYearExtendedMetadataColumns(_db);
            using (var command = new MySqlCommand(hasExtendedMetadata ? UiStrings.bDu() : UiStrings.bDU(), connection, transaction))
            {
                command.Parameters.AddWithValue(UiStrings.NL(), sourceFiscalYearId);
                if (hasExtendedMetadata)
                    command.Parameters.AddWithValue(UiStrings.bDI(), UiStrings.bDi());
                command.ExecuteNonQuery();
            }

            // Old opening entries are reversed before anything new is posted in this transaction.
            ReverseExistingOpeningEntries(connection, transaction, sourceFiscalYearId, targetFiscalYearId, userId);
            // Balances stored under a different loaded year are removed, through the shared
            // DatabaseAccess rather than the command objects used above.
            if (loadedFiscalYearId > 0 && loadedFiscalYearId != sourceFiscalYearId)
            {
                _db.ExecuteNonQuery(UiStrings.bDV(), new[]
                {
                    new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = loadedFiscalYearId }
                });
            }
            // Balances kept under the session cost center are removed, since this mode saves them
            // under center 0.
            if (sessionCenterId > 0)
            {
                _db.ExecuteNonQuery(UiStrings.bDv(), new[]
                {
                    new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = sourceFiscalYearId },
                    new MySqlParameter(UiStrings.bDW(), MySqlDbType.Int32) { Value = sessionCenterId }
                });
            }

            // Saved under center 0 and dated at the source year end.
            SaveManualBalances(sourceFiscalYearId, 0, sourceEnd, userId, rows, out int savedCount, out int removedCount);
            result.SavedCount = savedCount;
            result.RemovedCount = removedCount;

            var summaryEntry = new Regs { BypassNegativeCashGuard = true };
            // Posted with head type 6 at noon on the year end; a result of zero or less throws.
            if (summaryEntry.PostFromLines(ClsMain.Instance.GetRefCode(), 6, UiStrings.bDw() + sourceName + UiStrings.bDX(), UiStrings.OA(), userId,
                    sourceFiscalYearId, 0, sourceEnd.Date.AddHours(12d), postingLines, false, transaction, null, null, null, null, null, null, null,
                    false, UiStrings.bDx(), null) <= 0)
            {
                throw new OpeningBalanceException(UiStrings.bDY());
            }

            // Taken before closing, since targetFiscalYearId is not updated afterwards.
            bool createdTargetYear = targetFiscalYearId <= 0;
            RptClosingPreview.ClosingHeadlessResult closing;
            using (var closingPreview = new RptClosingPreview(true, transaction))
            {
                var runOptions = new RptClosingPreview.ClosingRunOptions
                {
                    CreateTaxAdjustment = options.CreateTaxAdjustment,
                    TaxRatePercent = options.TaxRatePercent,
                    LegalReserveRatePercentOverride = options.LegalReserveRatePercent,
                    PermanentDifferences = options.PermanentDifferences,
                    TemporaryDifferences = options.TemporaryDifferences,
                    TaxLossCarryforwardAvailable = options.TaxLossCarryforwardAvailable,
                    AssessedCurrentTax = options.AssessedCurrentTax,
                    DividendsPercent = options.DividendsPercent,
                    ExplicitTargetNextFiscalYearId = targetFiscalYearId,
                    IsSummaryTrialBalanceClosing = true,
                    MarkYearClosed = true
                };
                closing = closingPreview.RunHeadlessClosing(sourceFiscalYearId, sourceName, sourceStart, sourceEnd, runOptions, transaction);
            }
            // The closing run must return an opening head id; otherwise an
            // InvalidOperationException propagates, which RunWithOpeningLock does not turn into a
            // blocked result.
            if (closing == null || closing.OpeningRegHeadID <= 0)
                throw new InvalidOperationException(UiStrings.bDy());

            int openingFiscalYearId = targetFiscalYearId;
            // Reads back the year of the opening head and requires its start to equal the computed
            // target start, so an opening posted to another year fails.
            using (var command = new MySqlCommand(UiStrings.bDZ(), connection, transaction))
            {
                command.Parameters.Add(new MySqlParameter(UiStrings.bDz(), MySqlDbType.Int32) { Value = closing.OpeningRegHeadID });
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException(UiStrings.bdA());
                    openingFiscalYearId = Convert.ToInt32(reader[UiStrings.gC()]);
                    targetName = Convert.ToString(reader[UiStrings.gN()]) ?? targetName;
                    DateTime openingYearStart = Convert.ToDateTime(reader[UiStrings.gX()]).Date;
                    if (openingYearStart != targetStart.Date)
                        throw new InvalidOperationException(string.Format(UiStrings.bda(), openingYearStart, targetStart));
                }
            }

            VerifyOpeningMatchesClosing(connection, transaction, sourceFiscalYearId, sourceName, sourceEnd, openingFiscalYearId, targetName, closing.OpeningRegHeadID);

            result.Success = true;
            result.EntryAction = sourceIsSummary ? OpeningEntryAction.Updated : OpeningEntryAction.Created;
            result.RegHeadID = closing.OpeningRegHeadID;
            result.RegHeadCode = closing.OpeningRegCode;
            result.ClosingRegCode = closing.ClosingRegCode;
            result.TaxRegCode = closing.TaxRegCode;
            result.ActiveBalancesFiscalYearID = sourceFiscalYearId;
            result.ActiveBalancesFiscalYearName = sourceName;
            result.CreatedNewPriorFiscalYear = false;
            result.TargetFiscalYearID = openingFiscalYearId;
            result.TargetFiscalYearName = targetName;
            result.CreatedNewTargetFiscalYear = createdTargetYear;

            // Shows the accumulated deficit when there is one, otherwise the legal reserve rate
            // and amount and the retained surplus.
            string reserveText = closing.AccumulatedDeficitAmount > 0m
                ? string.Format(UiStrings.bdb(), closing.AccumulatedDeficitAmount)
                : string.Format(UiStrings.bdB(), closing.LegalReserveRate, closing.LegalReserveAmount, closing.RetainedSurplusAmount);
            result.Message = UiStrings.bdC() + sourceName + UiStrings.bdc() + targetName + UiStrings.bdD() + Environment.NewLine
                + string.Format(UiStrings.bdd(), sourceEnd, summaryEntry.RegHeadCode) + Environment.NewLine
                + (!string.IsNullOrWhiteSpace(closing.TaxRegCode) ? string.Format(UiStrings.bdE(), closing.TaxRegCode, closing.TotalTaxExpense) + Environment.NewLine : string.Empty)
                + (!string.IsNullOrWhiteSpace(closing.ClosingRegCode) ? UiStrings.bde() + sourceName + UiStrings.bdF() + closing.ClosingRegCode + Environment.NewLine : string.Empty)
                + (createdTargetYear ? string.Format(UiStrings.bdf(), targetName, targetStart) + Environment.NewLine : string.Empty)
                + UiStrings.bdG() + targetName + UiStrings.bdF() + closing.OpeningRegCode + Environment.NewLine
                + string.Format(UiStrings.bdg(), closing.ProfitBeforeTax, closing.ProfitAfterTax) + Environment.NewLine
                + UiStrings.EQ() + reserveText;
            new AuditTrailService(_db).Log(UiStrings.bDJ(), UiStrings.aEa(), Convert.ToString(closing.OpeningRegHeadID),
                string.Format(UiStrings.bdH(), sourceName, sourceEnd, targetName, closing.OpeningRegCode), userId, openingFiscalYearId, 0);
        }

        /// <summary>
        /// Confirms the closing produced a consistent opening: the source year query must return a
        /// non-zero value, opening lines must be permanent accounts outside two code prefixes and
        /// must balance, and each account's closing net at the year end must equal its opening net
        /// within 0.0005. Any breach throws InvalidOperationException.
        /// </summary>
        private static void VerifyOpeningMatchesClosing(MySqlConnection connection, MySqlTransaction transaction, int sourceFiscalYearId, string sourceName, DateTime sourceEndDate, int targetFiscalYearId, string targetName, int openingRegHeadId)
        {
            using (var command = new MySqlCommand(UiStrings.bdh(), connection, transaction))
            {
                command.Parameters.Add(new MySqlParameter(UiStrings.NL(), MySqlDbType.Int32) { Value = sourceFiscalYearId });
                object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value || Convert.ToInt32(value) == 0)
                    throw new InvalidOperationException(UiStrings.bdI() + sourceName + UiStrings.bdi());
            }

            var openingTable = new DataTable();
            using (var command = new MySqlCommand(UiStrings.bdJ(), connection, transaction))
            {
                command.Parameters.Add(new MySqlParameter(UiStrings.bDz(), MySqlDbType.Int32) { Value = openingRegHeadId });
                using (var adapter = new MySqlDataAdapter(command))
                {
                    adapter.Fill(openingTable);
                }
            }
            if (openingTable.Rows.Count == 0)
                throw new InvalidOperationException(UiStrings.bdj() + targetName + UiStrings.bdK());

            decimal openingDebit = 0m;
            decimal openingCredit = 0m;
            var openingBalances = new Dictionary<int, (string Code, decimal Net)>();
            foreach (DataRow row in openingTable.Rows)
            {
                int accountId = Convert.ToInt32(row[UiStrings.ey()]);
                string accountCode = (Convert.ToString(row[UiStrings.z()]) ?? string.Empty).Trim();
                string accountType = (Convert.ToString(row[UiStrings.eZ()]) ?? string.Empty).Trim();
                decimal debit = Convert.ToDecimal(row[UiStrings.bdk()]);
                decimal credit = Convert.ToDecimal(row[UiStrings.bdL()]);
                decimal net = Convert.ToDecimal(row[UiStrings.bdl()]);
                // Accounts whose code starts with either prefix are rejected just like
                // non-permanent types.
                if (!IsPermanentAccountType(accountType)
                    || accountCode.StartsWith(UiStrings.bdM(), StringComparison.Ordinal)
                    || accountCode.StartsWith(UiStrings.bdm(), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(UiStrings.bdN() + accountCode + UiStrings.PayTypeSeparator() + accountType + UiStrings.bdn() + targetName + UiStrings.bdO());
                }
                openingDebit += debit;
                openingCredit += credit;
                // Nets of 0.0005 or less stay out of the map and therefore compare as zero below.
                if (Math.Abs(net) > 0.0005m)
                    openingBalances[accountId] = (accountCode, net);
            }
            if (Math.Abs(openingDebit - openingCredit) > 0.0005m)
                throw new InvalidOperationException(string.Format(UiStrings.bdo(), targetName, openingDebit, openingCredit));

            var closingTable = new DataTable();
            using (var command = new MySqlCommand(UiStrings.bdP() + PostedEntriesSqlFilter.Clause(UiStrings.BDJ()) + UiStrings.bdp(), connection, transaction))
            {
                command.Parameters.Add(new MySqlParameter(UiStrings.bdQ(), MySqlDbType.Int32) { Value = sourceFiscalYearId });
                // The bound is the day after the source year end, as in LoadClosingBalances.
                command.Parameters.Add(new MySqlParameter(UiStrings.bdq(), MySqlDbType.DateTime) { Value = sourceEndDate.Date.AddDays(1d) });
                using (var adapter = new MySqlDataAdapter(command))
                {
                    adapter.Fill(closingTable);
                }
            }

            var closingBalances = new Dictionary<int, (string Code, decimal Net)>();
            foreach (DataRow row in closingTable.Rows)
            {
                int accountId = Convert.ToInt32(row[UiStrings.ey()]);
                string accountCode = (Convert.ToString(row[UiStrings.z()]) ?? string.Empty).Trim();
                string accountType = (Convert.ToString(row[UiStrings.eZ()]) ?? string.Empty).Trim();
                decimal net = Convert.ToDecimal(row[UiStrings.bdl()]);
                if (!IsPermanentAccountType(accountType)
                    || accountCode.StartsWith(UiStrings.bdM(), StringComparison.Ordinal)
                    || accountCode.StartsWith(UiStrings.bdm(), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(string.Format(UiStrings.bdR(), accountCode, sourceName, net));
                }
                closingBalances[accountId] = (accountCode, net);
            }

            // Union of both sides, so an account present on one side only is compared against
            // zero. Example: a closing net of 500 with no opening line gives a gap of 500 and
            // throws.
            var accountIds = new HashSet<int>(closingBalances.Keys);
            accountIds.UnionWith(openingBalances.Keys);
            foreach (int accountId in accountIds)
            {
                decimal closingNet = closingBalances.TryGetValue(accountId, out var closingEntry) ? closingEntry.Net : 0m;
                decimal openingNet = openingBalances.TryGetValue(accountId, out var openingEntry) ? openingEntry.Net : 0m;
                if (Math.Abs(closingNet - openingNet) > 0.0005m)
                {
                    // An account missing from one dictionary leaves that tuple at its default with
                    // a null Code, so the code falls back to the other side and then to a prefixed
                    // id.
                    string accountCode = closingEntry.Code ?? openingEntry.Code ?? UiStrings.BCh() + accountId.ToString();
                    throw new InvalidOperationException(string.Format(UiStrings.bdr(), accountCode, sourceName, closingNet, targetName, openingNet));
                }
            }
        }

        /// <summary>
        /// Posts mirrored reversals of the opening heads listed for the target year, when it
        /// exists, and then of those listed for the source year, each with its own query and
        /// description.
        /// </summary>
        private static void ReverseExistingOpeningEntries(MySqlConnection connection, MySqlTransaction transaction, int sourceFiscalYearId, int targetFiscalYearId, int userId)
        {
            var reversal = new ReversalEntryService();
            string reversalCode;
            if (targetFiscalYearId > 0)
            {
                foreach (int regHeadId in LoadRegHeadIds(connection, transaction, UiStrings.bdS(), targetFiscalYearId))
                    reversal.PostReversalMirrored(regHeadId, userId, UiStrings.bds(), transaction, out reversalCode, true, UiStrings.bdT());
            }
            foreach (int regHeadId in LoadRegHeadIds(connection, transaction, UiStrings.bdt(), sourceFiscalYearId))
                reversal.PostReversalMirrored(regHeadId, userId, UiStrings.bdU(), transaction, out reversalCode, true, UiStrings.bdT());
        }

        /// <summary>
        /// Runs a query that takes one fiscal year id parameter and returns the first column of
        /// each row as an id, in the order returned.
        /// </summary>
        private static List<int> LoadRegHeadIds(MySqlConnection connection, MySqlTransaction transaction, string sql, int fiscalYearId)
        {
            var ids = new List<int>();
            using (var command = new MySqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add(new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = fiscalYearId });
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        ids.Add(Convert.ToInt32(reader[0]));
                }
            }
            return ids;
        }

        /// <summary>
        /// Deletes stored manual balances of the year, for one cost center or with no center filter
        /// when the id is zero or less, inside the opening lock. It refuses while an opening entry
        /// exists for the target year and center.
        /// </summary>
        public OpeningBalancesCommitResult ClearManualBalances(int balancesFiscalYearId, int costCenterId, int userId)
        {
            var result = new OpeningBalancesCommitResult();
            OpeningTargetResolution resolution = ResolveOpeningTarget(balancesFiscalYearId);
            if (!resolution.Target.HasValue)
            {
                result.Blocked = true;
                result.Message = resolution.BlockReason;
                return result;
            }
            int lockTargetId = resolution.Target.Value.Item1;
            RunWithOpeningLock(lockTargetId, costCenterId, result, (connection, transaction) =>
            {
                (int, string, DateTime, bool) target = ResolveLockedTarget(balancesFiscalYearId, lockTargetId);
                ExistingOpeningEntryInfo existing = FindExistingOpeningEntry(target.Item1, costCenterId);
                if (existing != null)
                {
                    throw new OpeningBalanceException(UiStrings.IjC() + existing.RegHeadCode + UiStrings.Ijc() + Environment.NewLine
                        + UiStrings.IjD() + Environment.NewLine + UiStrings.LTD());
                }
                // The SQL and its parameters are picked by the same center test.
                string sql = costCenterId > 0 ? UiStrings.bDv() : UiStrings.LTd();
                var parameters = new List<MySqlParameter>
                {
                    new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = balancesFiscalYearId }
                };
                if (costCenterId > 0)
                    parameters.Add(new MySqlParameter(UiStrings.bDW(), MySqlDbType.Int32) { Value = costCenterId });

                int removed = _db.ExecuteNonQuery(sql, parameters.ToArray());
                result.Success = true;
                result.RemovedCount = removed;
                result.EntryAction = OpeningEntryAction.None;
                // Zero removed rows gives a message saying nothing was stored.
                result.Message = removed > 0
                    ? string.Format(UiStrings.LTF(), removed, resolution.BalancesFiscalYearName)
                      + (costCenterId > 0 ? string.Format(UiStrings.LTG(), costCenterId) : UiStrings.LTf())
                    : UiStrings.LTE() + resolution.BalancesFiscalYearName + UiStrings.LTe();
            });
            return result;
        }

        /// <summary>
        /// Runs work under a named database lock for the year and center. If the acquire query does
        /// not return 1, the result is marked blocked and work does not run. The lock is released
        /// in a finally block, ignoring MySqlException, ObjectDisposedException and
        /// InvalidOperationException during release. An OpeningBalanceException from work becomes a
        /// blocked result; any other exception propagates.
        /// </summary>
        private void RunWithOpeningLock(int targetFiscalYearId, int costCenterId, OpeningBalancesCommitResult result, Action<MySqlConnection, MySqlTransaction> work)
        {
            string blockMessage = null;
            try
            {
                _db.InConnection(() =>
                {
                    string lockName = BuildLockName(targetFiscalYearId, costCenterId);
                    object acquired = _db.ExecuteScalar(UiStrings.kxG(), new[]
                    {
                        new MySqlParameter(UiStrings.CoF(), MySqlDbType.VarChar) { Value = lockName }
                    });
                    if (acquired == null || acquired == DBNull.Value || Convert.ToInt32(acquired) != 1)
                    {
                        result.Blocked = true;
                        result.Message = UiStrings.LTg();
                        return;
                    }
                    try
                    {
                        _db.InTransaction(work);
                    }
                    finally
                    {
                        try
                        {
                            _db.ExecuteScalar(UiStrings.Coe(), new[]
                            {
                                new MySqlParameter(UiStrings.CoF(), MySqlDbType.VarChar) { Value = lockName }
                            });
                        }
                        catch (MySqlException)
                        {
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                });
            }
            catch (OpeningBalanceException ex)
            {
                blockMessage = ex.Message;
            }
            // Fields that work filled before the exception are reset, so the result does not
            // report a partial save.
            if (blockMessage != null)
            {
                result.Success = false;
                result.Blocked = true;
                result.SavedCount = 0;
                result.RemovedCount = 0;
                result.EntryAction = OpeningEntryAction.None;
                result.RegHeadID = 0;
                result.RegHeadCode = null;
                result.Message = blockMessage;
            }
        }

        /// <summary>
        /// Re-resolves the target inside the lock and requires it to be the year the lock was taken
        /// for; a changed target, a flagged target or no target throws.
        /// </summary>
        private (int, string, DateTime, bool) ResolveLockedTarget(int balancesFiscalYearId, int lockTargetId)
        {
            OpeningTargetResolution resolution = ResolveOpeningTarget(balancesFiscalYearId);
            if (!resolution.Target.HasValue)
                throw new OpeningBalanceException(resolution.BlockReason);

            (int, string, DateTime, bool) target = resolution.Target.Value;
            if (target.Item1 != lockTargetId)
            {
                throw new OpeningBalanceException(UiStrings.bdu() + resolution.BalancesFiscalYearName + UiStrings.bdV() + Environment.NewLine + UiStrings.bdv());
            }
            if (target.Item4)
                throw new OpeningBalanceException(UiStrings.bbK() + target.Item2 + UiStrings.bdW());
            return target;
        }

        /// <summary>
        /// Rejects the batch when a row has a negative debit or credit, or a main account has a
        /// non-zero amount; a main account with a negative amount is reported once, for the
        /// negative value. The message lists five problems and counts the rest. Null input passes.
        /// </summary>
        private static void ValidateManualRows(List<ManualBalanceInput> rows)
        {
            if (rows == null)
                return;

            var problems = new List<string>();
            foreach (ManualBalanceInput row in rows)
            {
                string label = string.IsNullOrWhiteSpace(row.AccountCode) ? UiStrings.BCh() + row.AccountID.ToString() : row.AccountCode;
                if (row.Debit < 0m || row.Credit < 0m)
                {
                    problems.Add(label + UiStrings.bdw());
                }
                else if (row.IsMainAccount)
                {
                    if (row.Debit != 0m || row.Credit != 0m)
                        problems.Add(label + UiStrings.bdX());
                }
            }
            if (problems.Count == 0)
                return;

            throw new OpeningBalanceException(UiStrings.bdx() + Environment.NewLine + string.Join(Environment.NewLine, problems.Take(5))
                + (problems.Count > 5 ? Environment.NewLine + string.Format(UiStrings.bdY(), problems.Count - 5) : string.Empty));
        }

        private void CommitManualBalancesCore(MySqlConnection connection, MySqlTransaction transaction, int balancesFiscalYearId, int costCenterId, DateTime asOfDate, int userId, List<ManualBalanceInput> rows, bool applyOpeningEntry, decimal? expectedTotalDebit, decimal? expectedTotalCredit, OpeningBalancesCommitResult result, int lockTargetId)
        {
            (int, string, DateTime, bool) target = ResolveLockedTarget(balancesFiscalYearId, lockTargetId);
            ValidateManualRows(rows);
            // Null rows skip saving; RegenerateTargetOpeningFromComparative uses this to rebuild
            // the entry from balances already stored.
            if (rows != null)
            {
                SaveManualBalances(balancesFiscalYearId, costCenterId, asOfDate, userId, rows, out int savedCount, out int removedCount);
                result.SavedCount = savedCount;
                result.RemovedCount = removedCount;
            }
            // With no entry yet and no request to apply one, the call only saves balances; an
            // existing entry is rebuilt even when applyOpeningEntry is false.
            if (FindExistingOpeningEntry(target.Item1, costCenterId) == null && !applyOpeningEntry)
            {
                result.Success = true;
                result.EntryAction = OpeningEntryAction.None;
                result.Message = BuildSavedOnlyMessage(result.SavedCount, result.RemovedCount, costCenterId);
                return;
            }

            // The preview takes asOfDate as the explicit date, so the timing test sees the date
            // just saved.
            OpeningEntryPreview preview = BuildPreview(balancesFiscalYearId, costCenterId, asOfDate);
            if (!preview.CanGenerate)
                throw new OpeningBalanceException(preview.BlockReason ?? UiStrings.bdy());

            // When an expected debit is given, both totals must match the preview within 0.0005; a
            // missing expected credit counts as 0, and a missing expected debit skips the check.
            if (expectedTotalDebit.HasValue)
            {
                if (Math.Abs(preview.TotalDebit - expectedTotalDebit.Value) > 0.0005m
                    || Math.Abs(preview.TotalCredit - expectedTotalCredit.GetValueOrDefault()) > 0.0005m)
                {
                    throw new OpeningBalanceException(UiStrings.bdZ() + Environment.NewLine
                        + UiStrings.bdz() + DaqiqMoneyPrint.FormatBase(expectedTotalDebit.Value) + UiStrings.bEA() + DaqiqMoneyPrint.FormatBase(expectedTotalCredit.GetValueOrDefault()) + Environment.NewLine
                        + UiStrings.bEa() + DaqiqMoneyPrint.FormatBase(preview.TotalDebit) + UiStrings.bEA() + DaqiqMoneyPrint.FormatBase(preview.TotalCredit) + Environment.NewLine
                        + UiStrings.bEB());
                }
            }
            SaveOpeningEntry(connection, transaction, preview, balancesFiscalYearId, costCenterId, userId, result);
        }

        /// <summary>
        /// Writes the preview's permanent lines as the opening head of the target year, either as a
        /// new head dated at the target start or by loading the existing head and replacing its
        /// lines. It then fills the result and message and writes a system record and an audit
        /// entry. The notes embed the balances year and center through a format string.
        /// </summary>
        private void SaveOpeningEntry(MySqlConnection connection, MySqlTransaction transaction, OpeningEntryPreview preview, int balancesFiscalYearId, int costCenterId, int userId, OpeningBalancesCommitResult result)
        {
            string notes = UiStrings.bEb() + preview.BalancesFiscalYearName + UiStrings.MT()
                + string.Format(UiStrings.bEC(), UiStrings.bbJ(), balancesFiscalYearId, costCenterId);
            var entry = new Regs
            {
                RegHeadType = OpeningRegHeadType,
                FiscalYearID = preview.TargetFiscalYearID,
                UserID = userId,
                RegHeadNotes = notes
            };
            bool isUpdate = preview.IsUpdate;
            if (isUpdate)
            {
                LoadExistingRegHead(connection, transaction, preview.ExistingRegHeadID, entry);
            }
            else
            {
                entry.CreatedDate = preview.TargetStartDate;
                entry.RegHeadStatus = UiStrings.OA();
            }
            entry.InitializeDetailsTable();
            int lineNo = 1;
            // Lines are sorted by account code with ordinal comparison and numbered from 1.
            foreach (OpeningEntryLine line in preview.PermanentLines.OrderBy(l => l.AccountCode, StringComparer.Ordinal))
                AddDetailRow(entry, line.AccountID, line.Debit, line.Credit, UiStrings.bEc() + line.AccountName, costCenterId, lineNo++);

            entry.SaveManualRegInTransaction(isUpdate, connection, transaction);
            result.Success = true;
            result.EntryAction = isUpdate ? OpeningEntryAction.Updated : OpeningEntryAction.Created;
            result.RegHeadID = entry.RegHeadID;
            result.RegHeadCode = entry.RegHeadCode;
            string title = isUpdate ? UiStrings.bEd() : UiStrings.bED();
            result.Message = title + Environment.NewLine
                + UiStrings.bEE() + entry.RegHeadCode + Environment.NewLine
                + UiStrings.bEe() + preview.TargetFiscalYearName + Environment.NewLine
                + string.Format(UiStrings.bEF(), entry.CreatedDate) + Environment.NewLine
                + string.Format(UiStrings.bco(), entry.Dt_Details.Rows.Count) + Environment.NewLine
                + UiStrings.bEf() + preview.TotalDebit.ToString(UiStrings.bEG())
                + (result.SavedCount > 0 || result.RemovedCount > 0
                    ? Environment.NewLine + string.Format(UiStrings.bEg(), result.SavedCount)
                      + (result.RemovedCount > 0 ? string.Format(UiStrings.bEH(), result.RemovedCount) : string.Empty)
                    : string.Empty);
            RecordManualOpeningSaved(isUpdate, userId, preview, entry.RegHeadID, entry.RegHeadCode, entry.Dt_Details.Rows.Count, result.SavedCount, result.RemovedCount, costCenterId);
            new AuditTrailService(_db).Log(UiStrings.bDJ(), UiStrings.aEa(), Convert.ToString(entry.RegHeadID),
                (isUpdate ? UiStrings.HX() : UiStrings.bEh()) + UiStrings.bEI() + entry.RegHeadCode + UiStrings.bEi() + preview.BalancesFiscalYearName + UiStrings.bEJ()
                + string.Format(UiStrings.bEj(), preview.TotalDebit, preview.TotalCredit),
                userId, preview.TargetFiscalYearID, costCenterId);
        }

        /// <summary>
        /// Copies id, reference, code, status, date, closed flag and center of the existing head
        /// into entry so the save rewrites that head. Null fields get defaults: reference 0, the
        /// status new entries use, today's date, not closed, no center. A missing head throws
        /// OpeningBalanceException, and a null connection falls back to the transaction's
        /// connection.
        /// </summary>
        private static void LoadExistingRegHead(MySqlConnection connection, MySqlTransaction transaction, int regHeadId, Regs entry)
        {
            var table = new DataTable();
            using (var command = new MySqlCommand(UiStrings.bEK(), connection ?? transaction.Connection, transaction))
            {
                command.Parameters.Add(new MySqlParameter(UiStrings.adn(), MySqlDbType.Int32) { Value = regHeadId });
                using (var adapter = new MySqlDataAdapter(command))
                {
                    adapter.Fill(table);
                }
            }
            if (table.Rows.Count == 0)
                throw new OpeningBalanceException(UiStrings.bEk() + Environment.NewLine + UiStrings.bEL());

            DataRow row = table.Rows[0];
            entry.RegHeadID = Convert.ToInt32(row[UiStrings.aEb()]);
            entry.RegHeadRef = row[UiStrings.aEB()] == DBNull.Value ? 0L : Convert.ToInt64(row[UiStrings.aEB()]);
            entry.RegHeadCode = Convert.ToString(row[UiStrings.WY()]) ?? string.Empty;
            entry.RegHeadStatus = Convert.ToString(row[UiStrings.bEl()]) ?? UiStrings.OA();
            entry.CreatedDate = row[UiStrings.bBg()] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(row[UiStrings.bBg()]);
            entry.IsClosed = row[UiStrings.gZ()] != DBNull.Value && Convert.ToBoolean(row[UiStrings.gZ()]);
            entry.CostCenterID = row[UiStrings.adj()] != DBNull.Value ? Convert.ToInt32(row[UiStrings.adj()]) : (int?)null;
        }

        /// <summary>
        /// Stores one signed balance for each non-zero row and deletes rows whose balance is zero,
        /// returning both counts. Main accounts are forced to zero, so their stored rows are
        /// deleted. A center of zero or less is stored as 0, and each saved row carries the default
        /// currency or NULL, a rate of 1 and the balance repeated in the last column.
        /// </summary>
        private void SaveManualBalances(int fiscalYearId, int costCenterId, DateTime asOfDate, int userId, List<ManualBalanceInput> rows, out int savedCount, out int removedCount)
        {
            savedCount = 0;
            removedCount = 0;
            int centerId = costCenterId > 0 ? costCenterId : 0;
            int currencyId = GetDefaultCurrencyId();
            var columns = new List<string>
            {
                UiStrings.gC(), UiStrings.ey(), UiStrings.adj(), UiStrings.bEM(), UiStrings.ad(), UiStrings.HA(),
                UiStrings.bEm(), UiStrings.iO(), UiStrings.io(), UiStrings.nD(), UiStrings.bEN()
            };
            var values = new List<string>
            {
                UiStrings.azc(), UiStrings.bEn(), UiStrings.bDW(), UiStrings.bEO(), UiStrings.bEo(), UiStrings.bDg(),
                UiStrings.bEP(), UiStrings.bEp(), UiStrings.bEQ(), UiStrings.bEq(), UiStrings.bER()
            };
            var updates = new List<string>
            {
                UiStrings.bEr(), UiStrings.bES(), UiStrings.bEs(), UiStrings.bET(), UiStrings.bEt(),
                UiStrings.bEU(), UiStrings.bEu(), UiStrings.bEV(), UiStrings.bEv(), UiStrings.bEW()
            };
            // The column and value lists are joined in order, so both must keep the same order and
            // length; the update list is joined separately.
            string sql = UiStrings.bEw() + string.Join(UiStrings.jw(), columns) + UiStrings.bEX() + string.Join(UiStrings.jw(), values)
                + UiStrings.bEx() + string.Join(UiStrings.bEY(), updates) + UiStrings.axF();

            var zeroAccountIds = new List<int>();
            foreach (ManualBalanceInput row in rows)
            {
                // Example: an account type that is not debit-positive with debit 0 and credit 500
                // stores 500, a positive value meaning the balance sits on its normal side.
                decimal balance = row.IsMainAccount ? 0m : ManualBalanceFromDebitCredit(row.AccountType, row.Debit, row.Credit);
                if (Math.Abs(balance) < 0.000001m)
                {
                    zeroAccountIds.Add(row.AccountID);
                    continue;
                }
                var parameters = new List<MySqlParameter>
                {
                    new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter(UiStrings.bEn(), MySqlDbType.Int32) { Value = row.AccountID },
                    new MySqlParameter(UiStrings.bDW(), MySqlDbType.Int32) { Value = centerId },
                    new MySqlParameter(UiStrings.bEO(), MySqlDbType.Date) { Value = asOfDate.Date },
                    new MySqlParameter(UiStrings.bEo(), MySqlDbType.Decimal) { Value = balance },
                    new MySqlParameter(UiStrings.bDg(), MySqlDbType.VarChar) { Value = DBNull.Value },
                    new MySqlParameter(UiStrings.bEP(), MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value }
                };
                parameters.Add(new MySqlParameter(UiStrings.bEp(), MySqlDbType.Int32) { Value = currencyId > 0 ? (object)currencyId : DBNull.Value });
                parameters.Add(new MySqlParameter(UiStrings.bEQ(), MySqlDbType.Int32) { Value = currencyId > 0 ? (object)currencyId : DBNull.Value });
                parameters.Add(new MySqlParameter(UiStrings.bEq(), MySqlDbType.Decimal) { Value = 1m });
                parameters.Add(new MySqlParameter(UiStrings.bER(), MySqlDbType.Decimal) { Value = balance });
                // One statement per row; ids with zero balance are deleted in batches afterwards.
                _db.RunSql(sql, parameters.ToArray());
                savedCount++;
            }
            removedCount = DeleteBalances(fiscalYearId, centerId, zeroAccountIds);
        }

        /// <summary>
        /// Deletes the balances of the listed accounts for the year and center in batches of 500
        /// ids, dropping ids of zero or less and duplicates. Example: 1,200 ids run three
        /// statements of 500, 500 and 200, and the return is the sum of affected rows.
        /// </summary>
        private int DeleteBalances(int fiscalYearId, int costCenterId, List<int> accountIds)
        {
            if (accountIds == null || accountIds.Count == 0)
                return 0;

            int deleted = 0;
            List<int> ids = accountIds.Where(id => id > 0).Distinct().ToList();
            for (int offset = 0; offset < ids.Count; offset += 500)
            {
                string idList = string.Join(UiStrings.ld(), ids.Skip(offset).Take(500).Select(id => id.ToString(CultureInfo.InvariantCulture)));
                deleted += _db.ExecuteNonQuery(UiStrings.bEy() + idList + UiStrings.mc(), new[]
                {
                    new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter(UiStrings.bDW(), MySqlDbType.Int32) { Value = costCenterId }
                });
            }
            return deleted;
        }

        /// <summary>
        /// Tries the primary query, then the fallback; returns 0 when neither gives a positive id,
        /// which callers store as NULL.
        /// </summary>
        private int GetDefaultCurrencyId()
        {
            object primary = _db.ExecuteScalar(UiStrings.bEZ(), null);
            int primaryId = primary == null || primary == DBNull.Value ? 0 : Convert.ToInt32(primary);
            if (primaryId > 0)
                return primaryId;

            object fallback = _db.ExecuteScalar(UiStrings.bEz(), null);
            int fallbackId = fallback == null || fallback == DBNull.Value ? 0 : Convert.ToInt32(fallback);
            if (fallbackId > 0)
                return fallbackId;
            return 0;
        }

        private static string BuildSavedOnlyMessage(int savedCount, int removedCount, int costCenterId)
        {
            string centerText = costCenterId > 0 ? string.Format(UiStrings.bea(), costCenterId) : UiStrings.beA();
            string removedText = removedCount > 0 ? string.Format(UiStrings.beB(), removedCount) : string.Empty;
            return string.Format(UiStrings.beb(), savedCount, removedText, centerText) + Environment.NewLine + UiStrings.beC();
        }

        /// <summary>
        /// Writes a warning-level system record of the manual opening save with totals, counts and
        /// whether it was an update; failures are logged as audit errors and not rethrown.
        /// </summary>
        private void RecordManualOpeningSaved(bool isUpdate, int userId, OpeningEntryPreview preview, int regHeadId, string regHeadCode, int lineCount, int savedCount, int removedCount, int costCenterId)
        {
            try
            {
                string details = string.Format(UiStrings.bcN(), userId) + Environment.NewLine
                    + string.Format(UiStrings.bcn(), preview.TargetFiscalYearName, preview.TargetFiscalYearID) + Environment.NewLine
                    + string.Format(UiStrings.bec(), preview.BalancesFiscalYearName, preview.BalancesFiscalYearID) + Environment.NewLine
                    + UiStrings.beD() + (costCenterId > 0 ? UiStrings.BCh() + costCenterId.ToString() : UiStrings.ajz()) + Environment.NewLine
                    + string.Format(UiStrings.bed(), regHeadCode, regHeadId, lineCount) + Environment.NewLine
                    + string.Format(UiStrings.bcP(), preview.TotalDebit, preview.TotalCredit, preview.TotalDebit - preview.TotalCredit) + Environment.NewLine
                    + string.Format(UiStrings.beE(), savedCount, removedCount) + Environment.NewLine
                    + UiStrings.eF() + (isUpdate ? UiStrings.beF() : UiStrings.bee());
                new SystemRecord().Insert(isUpdate ? UiStrings.beG() : UiStrings.bef(), details, SystemRecord.RecordLevel.Warning,
                    isUpdate ? UiStrings.beg() : UiStrings.bcR(), UiStrings.aEa(), Convert.ToString(regHeadId), null, null, null, null, null);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Audit, UiStrings.beH(), null, UiStrings.bBT(),
                    UiStrings.beh() + regHeadCode + UiStrings.beI(), null, UiStrings.aEa(), Convert.ToString(regHeadId), DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// The returned state always carries the resolution. A blocked resolution makes it
        /// read-only with the short reason.
        /// </summary>
        /// <summary>The name the opening-balance editor loads its state by.</summary>
        public OpeningBalancesEditState LoadEditState(int balancesFiscalYearId, int costCenterId, bool canEdit) => DescribeEditState(balancesFiscalYearId, costCenterId, canEdit);

        /// <summary>
        /// Builds editor state in steps: resolution, role flags and captions, existing entry
        /// lookup, sync warnings, then the read-only decision.
        /// </summary>
        public OpeningBalancesEditState DescribeEditState(int balancesFiscalYearId, int costCenterId, bool canEdit)
        {
            var state = new OpeningBalancesEditState();
            OpeningTargetResolution resolution = ResolveOpeningTarget(balancesFiscalYearId);
            state.Resolution = resolution;
            if (!resolution.Target.HasValue)
            {
                state.IsReadOnly = true;
                state.StatusText = UiStrings.bei() + resolution.ShortReason;
                return state;
            }

            (int, string, DateTime, bool) target = resolution.Target.Value;
            state.IsSummaryPreClosingYear = resolution.IsPreClosingTrialBalanceYear;
            // Pre-closing mode is offered for pre-closing years, comparative years, and first
            // years that could get a prior comparative year.
            state.CanUsePreClosingTrialBalanceMode = resolution.IsPreClosingTrialBalanceYear || resolution.IsComparativeYear || resolution.CanCreatePriorComparativeYear;
            if (costCenterId > 0)
                state.StoredOnSessionCenterCount = CountStoredOnCenter(balancesFiscalYearId, costCenterId);

            // For pre-closing and comparative years the prior year is the balances year itself;
            // otherwise it ends the day before the target start. Example: a target start of 1 Jan
            // 2025 gives 31 Dec 2024 and a caption built from 2024.
            DateTime priorYearEnd = resolution.IsPreClosingTrialBalanceYear || resolution.IsComparativeYear
                ? resolution.BalancesEndDate
                : target.Item3.Date.AddDays(-1d);
            state.SuggestedPriorYearCaption = resolution.IsPreClosingTrialBalanceYear || resolution.IsComparativeYear
                ? resolution.BalancesFiscalYearName
                : UiStrings.bcV() + priorYearEnd.Year.ToString(CultureInfo.InvariantCulture);
            string targetStartText = target.Item3.ToString(UiStrings.hy(), CultureInfo.InvariantCulture);
            if (resolution.IsPreClosingTrialBalanceYear)
            {
                state.RoleText = UiStrings.beJ() + resolution.BalancesFiscalYearName + UiStrings.bej() + target.Item2 + UiStrings.beK() + targetStartText + UiStrings.El();
            }
            else
            {
                state.RoleText = resolution.IsComparativeYear
                    ? UiStrings.bel() + resolution.BalancesFiscalYearName + UiStrings.beM() + target.Item2 + UiStrings.beK() + targetStartText + UiStrings.bem() + resolution.BalancesFiscalYearName + UiStrings.eP()
                    : UiStrings.bek() + target.Item2 + UiStrings.beL() + targetStartText + UiStrings.El();
            }

            // Pre-closing years look for the entry under center 0, the center
            // RunPreClosingTrialBalance saves under.
            int entryCenterId = resolution.IsPreClosingTrialBalanceYear ? 0 : costCenterId;
            ExistingOpeningEntryInfo existing = FindExistingOpeningEntry(target.Item1, entryCenterId);
            state.Existing = existing;
            // Runs even when no entry exists, so a sync warning can appear next to any status.
            DetectTargetSyncIssues(state, balancesFiscalYearId, entryCenterId, resolution, target);
            if (existing == null)
            {
                // Without an entry the state stays editable unless the target year is flagged.
                if (target.Item4)
                {
                    state.IsReadOnly = true;
                    state.StatusText = UiStrings.beN() + target.Item2 + UiStrings.ben();
                    return state;
                }
                state.StatusText = UiStrings.beO() + target.Item2 + UiStrings.beo();
                return state;
            }

            string readOnlyReason = GetReadOnlyReason(target, existing, balancesFiscalYearId, canEdit, resolution.IsPreClosingTrialBalanceYear);
            if (readOnlyReason != null)
            {
                state.IsReadOnly = true;
                state.StatusText = UiStrings.beP() + target.Item2 + UiStrings.bdF() + existing.RegHeadCode + UiStrings.PayTypeSeparator() + readOnlyReason;
                return state;
            }
            state.StatusText = resolution.IsPreClosingTrialBalanceYear
                ? UiStrings.beq() + resolution.BalancesFiscalYearName + UiStrings.beR() + target.Item2 + UiStrings.bdF() + existing.RegHeadCode + UiStrings.ber()
                : UiStrings.bep() + target.Item2 + UiStrings.bdF() + existing.RegHeadCode + UiStrings.beQ();
            return state;
        }

        /// <summary>
        /// Fills SyncWarningText for two problems: a misposted opening entry in the target year,
        /// which takes priority, or, for comparative years with an unflagged target, a gap between
        /// balances carried from the comparative year and the target's opening entry. Every error
        /// is swallowed, leaving the state without a warning.
        /// </summary>
        private void DetectTargetSyncIssues(OpeningBalancesEditState state, int balancesFiscalYearId, int costCenterId, OpeningTargetResolution resolution, (int, string, DateTime, bool) target)
        {
            try
            {
                var mispostedTable = new DataTable();
                _db.GetData(UiStrings.beS() + DaqiqRegHeadKinds.OpeningClause(UiStrings.BDJ(), UiStrings.bes()) + UiStrings.beT(), new[]
                {
                    new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = target.Item1 }
                }, mispostedTable);
                if (mispostedTable.Rows.Count > 0)
                {
                    int regHeadId = Convert.ToInt32(mispostedTable.Rows[0][UiStrings.aEb()]);
                    string regHeadCode = Convert.ToString(mispostedTable.Rows[0][UiStrings.WY()]) ?? UiStrings.BCh() + regHeadId.ToString();
                    decimal resultNet = Convert.ToDecimal(mispostedTable.Rows[0][UiStrings.bet()]);
                    int lineCount = Convert.ToInt32(mispostedTable.Rows[0][UiStrings.em()]);
                    state.MispostedTargetOpeningRegHeadId = regHeadId;
                    state.SyncWarningText = string.Format(UiStrings.beU(), regHeadCode, target.Item2, lineCount, DaqiqMoneyPrint.FormatBase(resultNet));
                    return;
                }

                if (resolution.IsComparativeYear && !target.Item4)
                {
                    object overallValue = _db.ExecuteScalar(UiStrings.beu() + (costCenterId > 0 ? UiStrings.bev() : UiStrings.beV()) + UiStrings.mc(),
                        costCenterId > 0
                            ? new[]
                            {
                                new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = balancesFiscalYearId },
                                new MySqlParameter(UiStrings.bDW(), MySqlDbType.Int32) { Value = costCenterId }
                            }
                            : new[]
                            {
                                new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = balancesFiscalYearId }
                            });
                    object carriedValue = _db.ExecuteScalar(UiStrings.beW() + (costCenterId > 0 ? UiStrings.bev() : UiStrings.beV()) + UiStrings.mc(),
                        costCenterId > 0
                            ? new[]
                            {
                                new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = balancesFiscalYearId },
                                new MySqlParameter(UiStrings.bDW(), MySqlDbType.Int32) { Value = costCenterId }
                            }
                            : new[]
                            {
                                new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = balancesFiscalYearId }
                            });
                    decimal overallNet = overallValue == null || overallValue == DBNull.Value ? 0m : Convert.ToDecimal(overallValue);
                    decimal carriedNet = carriedValue == null || carriedValue == DBNull.Value ? 0m : Convert.ToDecimal(carriedValue);
                    // Applies only when the carried part is non-zero while the overall net is near
                    // zero, both judged at 0.01. Example: a carried net of 1,500 against a target
                    // opening net of 1,200 gives a gap of 300, which allows regeneration.
                    if (Math.Abs(carriedNet) > 0.01m && Math.Abs(overallNet) <= 0.01m)
                    {
                        object openingValue = _db.ExecuteScalar(UiStrings.bew() + DaqiqRegHeadKinds.OpeningClause(UiStrings.BDJ(), UiStrings.bes()) + UiStrings.beX(), new[]
                        {
                            new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = target.Item1 }
                        });
                        decimal openingNet = openingValue == null || openingValue == DBNull.Value ? 0m : Convert.ToDecimal(openingValue);
                        decimal gap = carriedNet - openingNet;
                        if (Math.Abs(gap) > 0.01m)
                        {
                            state.CanRegenerateTargetOpeningFromComparative = true;
                            state.SyncWarningText = UiStrings.bex() + resolution.BalancesFiscalYearName + UiStrings.beY() + DaqiqMoneyPrint.FormatBase(carriedNet)
                                + UiStrings.bey() + target.Item2 + UiStrings.beZ() + DaqiqMoneyPrint.FormatBase(openingNet)
                                + UiStrings.bez() + DaqiqMoneyPrint.FormatBase(gap) + UiStrings.eP();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the twelve-month year after sourceFiscalYearId, creating it when no fiscal year
        /// is found for that range. Example: a source ending 31 Dec 2024 gives 1 Jan 2025 to 31 Dec
        /// 2025.
        /// </summary>
        public (int, string, DateTime, DateTime) CreateNextFiscalYearAfter(int sourceFiscalYearId, int userId)
        {
            var sourceTable = new DataTable();
            _db.GetData(UiStrings.bDD(), new[]
            {
                new MySqlParameter(UiStrings.NL(), MySqlDbType.Int32) { Value = sourceFiscalYearId }
            }, sourceTable);
            if (sourceTable.Rows.Count == 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.bFA()));

            DateTime sourceEnd = Convert.ToDateTime(sourceTable.Rows[0][UiStrings.gY()]).Date;
            DateTime startDate = sourceEnd.AddDays(1d);
            DateTime endDate = startDate.AddMonths(12).AddDays(-1d);
            string yearName = startDate.Year == endDate.Year
                ? UiStrings.bcV() + startDate.Year.ToString(CultureInfo.InvariantCulture)
                : UiStrings.bcu() + startDate.Year.ToString(CultureInfo.InvariantCulture) + UiStrings.Lu() + endDate.Year.ToString(CultureInfo.InvariantCulture);

            var existingTable = new DataTable();
            _db.GetData(UiStrings.bFa(), new[]
            {
                new MySqlParameter(UiStrings.bAu(), MySqlDbType.Date) { Value = startDate },
                new MySqlParameter(UiStrings.bDa(), MySqlDbType.Date) { Value = endDate }
            }, existingTable);
            // An existing match is returned with its stored name and dates, so repeated calls do
            // not insert a second year.
            if (existingTable.Rows.Count > 0)
            {
                DataRow row = existingTable.Rows[0];
                return (Convert.ToInt32(row[UiStrings.gC()]),
                    Convert.ToString(row[UiStrings.gN()]) ?? yearName,
                    Convert.ToDateTime(row[UiStrings.gX()]).Date,
                    Convert.ToDateTime(row[UiStrings.gY()]).Date);
            }

            string governanceError = DaqiqFiscalYearPolicyService.ValidateFiscalYearGovernance(_db, 0, startDate, endDate, false, null, null, false, null, null);
            if (!string.IsNullOrWhiteSpace(governanceError))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(governanceError));

            int currencyId = GetDefaultCurrencyId();
            bool hasExtendedMetadata = DaqiqSchemaContract.HasFiscalYearExtendedMetadataColumns(_db);
            string insertSql = hasExtendedMetadata ? UiStrings.bDf() : UiStrings.bDF();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.bDG(), MySqlDbType.VarChar) { Value = yearName },
                new MySqlParameter(UiStrings.bAu(), MySqlDbType.Date) { Value = startDate },
                new MySqlParameter(UiStrings.bDa(), MySqlDbType.Date) { Value = endDate },
                new MySqlParameter(UiStrings.bDg(), MySqlDbType.VarChar) { Value = UiStrings.bFB() },
                new MySqlParameter(UiStrings.bDh(), MySqlDbType.Int32) { Value = currencyId > 0 ? (object)currencyId : DBNull.Value }
            };
            if (hasExtendedMetadata)
                parameters.Add(new MySqlParameter(UiStrings.bDI(), MySqlDbType.VarChar) { Value = UiStrings.bFb() });

            int newYearId = Convert.ToInt32(_db.ExecuteScalar(insertSql, parameters.ToArray()));
            DaqiqFiscalYearContext.InvalidateCache();
            new AuditTrailService(_db).Log(UiStrings.bDJ(), UiStrings.bDj(), Convert.ToString(newYearId),
                string.Format(UiStrings.bFC(), yearName, sourceFiscalYearId), userId, newYearId, 0);
            return (newYearId, yearName, startDate, endDate);
        }

        /// <summary>
        /// Lists the opening heads that the misposted query returns, filtered to one year only when
        /// an id above zero is given. It runs on a caller's DatabaseAccess or a new one.
        /// </summary>
        public static List<MispostedOpeningEntryInfo> InspectMispostedOpeningEntries(DatabaseAccess db = null, int? fiscalYearId = null)
        {
            DatabaseAccess database = db ?? new DatabaseAccess();
            var entries = new List<MispostedOpeningEntryInfo>();
            string yearFilter = fiscalYearId.HasValue && fiscalYearId.Value > 0 ? UiStrings.bFc() : string.Empty;
            string sql = UiStrings.bFD() + DaqiqRegHeadKinds.OpeningClause(UiStrings.BDJ(), UiStrings.bes()) + UiStrings.bFd() + yearFilter
                + UiStrings.bFE() + PostedEntriesSqlFilter.Clause(UiStrings.BDJ()) + UiStrings.bFe();
            var table = new DataTable();
            database.GetData(sql, fiscalYearId.HasValue && fiscalYearId.Value > 0
                ? new[] { new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = fiscalYearId.Value } }
                : null, table);
            foreach (DataRow row in table.Rows)
            {
                entries.Add(new MispostedOpeningEntryInfo
                {
                    RegHeadID = Convert.ToInt32(row[UiStrings.aEb()]),
                    RegHeadCode = Convert.ToString(row[UiStrings.WY()]) ?? string.Empty,
                    FiscalYearID = row[UiStrings.gC()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.gC()]),
                    FiscalYearName = Convert.ToString(row[UiStrings.bFF()]) ?? string.Empty,
                    FiscalStartDate = Convert.ToDateTime(row[UiStrings.bFf()]).Date,
                    FiscalEndDate = Convert.ToDateTime(row[UiStrings.bFG()]).Date,
                    FiscalYearClosed = Convert.ToInt32(row[UiStrings.bFg()]) != 0,
                    CreatedDate = row[UiStrings.bBg()] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(row[UiStrings.bBg()]),
                    ResultLineCount = Convert.ToInt32(row[UiStrings.bFH()]),
                    PermanentLineCount = Convert.ToInt32(row[UiStrings.bFh()]),
                    ResultNetCreditMinusDebit = Convert.ToDecimal(row[UiStrings.bet()]),
                    PermanentNetDebitMinusCredit = Convert.ToDecimal(row[UiStrings.bFI()])
                });
            }
            return entries;
        }

        /// <summary>
        /// Repairs one misposted opening entry in a single transaction. After checking that the
        /// head exists, its year is not closed, its notes lack a given marker and a count query
        /// finds nothing, it splits the non-zero lines into result-account and other lines,
        /// reverses the original and reposts. Returns a message describing what was posted.
        /// </summary>
        public static string RepairMispostedOpeningEntry(int regHeadId, int userId)
        {
            if (regHeadId <= 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.bFi()));

            var db = new DatabaseAccess();
            string message = string.Empty;
            db.InTransaction((connection, transaction) =>
            {
                var headTable = new DataTable();
                using (var command = new MySqlCommand(UiStrings.LTH(), connection, transaction))
                {
                    command.Parameters.AddWithValue(UiStrings.NL(), regHeadId);
                    using (var adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(headTable);
                    }
                }
                if (headTable.Rows.Count == 0)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.LTh()));

                DataRow head = headTable.Rows[0];
                string regHeadCode = Convert.ToString(head[UiStrings.WY()]) ?? UiStrings.BCh() + regHeadId.ToString();
                int fiscalYearId = head[UiStrings.gC()] == DBNull.Value ? 0 : Convert.ToInt32(head[UiStrings.gC()]);
                string fiscalYearName = Convert.ToString(head[UiStrings.LTb()]) ?? UiStrings.BCh() + fiscalYearId.ToString();
                DateTime yearStart = Convert.ToDateTime(head[UiStrings.LTI()]).Date;
                DateTime yearEnd = Convert.ToDateTime(head[UiStrings.LTi()]).Date;
                bool yearClosed = Convert.ToInt32(head[UiStrings.LNb()]) != 0;
                DateTime createdDate = head[UiStrings.bBg()] == DBNull.Value ? yearStart : Convert.ToDateTime(head[UiStrings.bBg()]);
                string notes = Convert.ToString(head[UiStrings.bBH()]) ?? string.Empty;
                if (yearClosed)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.jn() + fiscalYearName + UiStrings.LTJ() + regHeadCode + UiStrings.eP()));
                }
                if (notes.IndexOf(UiStrings.bIG(), StringComparison.Ordinal) >= 0)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.bIB() + regHeadCode + UiStrings.LTj()));
                }
                using (var command = new MySqlCommand(UiStrings.LTK(), connection, transaction))
                {
                    command.Parameters.AddWithValue(UiStrings.NL(), regHeadId);
                    if (Convert.ToInt32(command.ExecuteScalar()) > 0)
                        throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.bIB() + regHeadCode + UiStrings.LTk()));
                }

                var detailTable = new DataTable();
                using (var command = new MySqlCommand(UiStrings.LTL(), connection, transaction))
                {
                    command.Parameters.AddWithValue(UiStrings.NL(), regHeadId);
                    using (var adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(detailTable);
                    }
                }

                var permanentLines = new List<Regs.RegPostingLine>();
                var resultLines = new List<Regs.RegPostingLine>();
                var allLines = new List<Regs.RegPostingLine>();
                decimal permanentDebit = 0m;
                decimal permanentCredit = 0m;
                decimal resultDebit = 0m;
                decimal resultCredit = 0m;
                int allLineNo = 1;
                int permanentLineNo = 1;
                int resultLineNo = 1;
                foreach (DataRow detail in detailTable.Rows)
                {
                    int accountId = Convert.ToInt32(detail[UiStrings.BFe()]);
                    decimal debit = DaqiqDecimalPrecision.RoundToMoney(Convert.ToDecimal(detail[UiStrings.WX()]));
                    decimal credit = DaqiqDecimalPrecision.RoundToMoney(Convert.ToDecimal(detail[UiStrings.Ww()]));
                    if (debit == 0m && credit == 0m)
                        continue;

                    int centerId = detail[UiStrings.adK()] == DBNull.Value ? 0 : Convert.ToInt32(detail[UiStrings.adK()]);
                    string lineNotes = Convert.ToString(detail[UiStrings.Wx()]) ?? string.Empty;
                    string accountType = (Convert.ToString(detail[UiStrings.eZ()]) ?? string.Empty).Trim();
                    string accountName = Convert.ToString(detail[UiStrings.aa()]) ?? string.Empty;
                    // Result accounts are the two known types that IsPermanentAccountType
                    // excludes.
                    bool isResultAccount = string.Equals(accountType, UiStrings.BVp(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(accountType, UiStrings.baU(), StringComparison.OrdinalIgnoreCase);
                    allLines.Add(new Regs.RegPostingLine
                    {
                        AccID = accountId,
                        Debit = debit,
                        Credit = credit,
                        CostCenterID = centerId,
                        RegType = UiStrings.bDq(),
                        Notes = string.IsNullOrWhiteSpace(lineNotes) ? UiStrings.LTl() + accountName : lineNotes,
                        LineNo = allLineNo++
                    });
                    if (isResultAccount)
                    {
                        resultDebit += debit;
                        resultCredit += credit;
                        resultLines.Add(new Regs.RegPostingLine
                        {
                            AccID = accountId,
                            Debit = debit,
                            Credit = credit,
                            CostCenterID = centerId,
                            RegType = UiStrings.bDq(),
                            Notes = string.IsNullOrWhiteSpace(lineNotes) ? UiStrings.LTM() + accountName : lineNotes,
                            LineNo = resultLineNo++
                        });
                    }
                    else
                    {
                        permanentDebit += debit;
                        permanentCredit += credit;
                        permanentLines.Add(new Regs.RegPostingLine
                        {
                            AccID = accountId,
                            Debit = debit,
                            Credit = credit,
                            CostCenterID = centerId,
                            RegType = UiStrings.bDR(),
                            Notes = string.IsNullOrWhiteSpace(lineNotes) ? UiStrings.LTm() + accountName : lineNotes,
                            LineNo = permanentLineNo++
                        });
                    }
                }
                // Refused when no result-account lines are found.
                if (resultLines.Count == 0)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.bIB() + regHeadCode + UiStrings.LTN()));

                var reversal = new ReversalEntryService();
                int reversalId = reversal.PostReversalMirrored(regHeadId, userId, UiStrings.LTn(), transaction, out string reversalCode, true, UiStrings.LTO());
                DateTime today = DateTime.Today;
                // Date for the result entry: year end at noon once today has reached it; else the
                // original creation date when it lies after the year start and within the year;
                // else today at noon; then clamped into the year. Example: a 2024 year repaired on
                // 1 Mar 2025 gets 31 Dec 2024 12:00.
                DateTime resultDate = today >= yearEnd
                    ? yearEnd.AddHours(12d)
                    : (createdDate.Date > yearStart && createdDate.Date <= yearEnd ? createdDate : today.AddHours(12d));
                if (resultDate.Date < yearStart)
                    resultDate = yearStart.AddHours(12d);
                if (resultDate.Date > yearEnd)
                    resultDate = yearEnd.AddHours(12d);

                // Both groups must balance separately within 0.0005; then the permanent lines
                // become a new opening entry dated 08:00 on the year start and the result lines a
                // separate type 6 entry.
                if (permanentLines.Count > 0 && Math.Abs(permanentDebit - permanentCredit) <= 0.0005m && Math.Abs(resultDebit - resultCredit) <= 0.0005m)
                {
                    var openingEntry = new Regs { BypassNegativeCashGuard = true };
                    openingEntry.PostFromLines(ClsMain.Instance.GetRefCode(), OpeningRegHeadType, UiStrings.LTo() + regHeadCode + UiStrings.EU(), UiStrings.OA(), userId,
                        fiscalYearId, 0, yearStart.AddHours(8d), permanentLines, false, transaction, null, null, null, null, null, null, null, false, null, null);
                    var resultEntry = new Regs { BypassNegativeCashGuard = true };
                    int resultEntryId = resultEntry.PostFromLines(ClsMain.Instance.GetRefCode(), 6, UiStrings.LTP() + regHeadCode + UiStrings.LTp(), UiStrings.OA(), userId,
                        fiscalYearId, 0, resultDate, resultLines, false, transaction, null, null, null, null, null, null, null, false, UiStrings.dLX(), null);
                    message = UiStrings.LTQ() + regHeadCode + UiStrings.LTq() + fiscalYearName + UiStrings.LTR() + Environment.NewLine
                        + UiStrings.LTr() + reversalCode + Environment.NewLine
                        + UiStrings.LTS() + openingEntry.RegHeadCode + Environment.NewLine
                        + string.Format(UiStrings.LTs(), resultEntry.RegHeadCode, resultDate);
                    new AuditTrailService(db).Log(UiStrings.bDJ(), UiStrings.aEa(), Convert.ToString(resultEntryId),
                        UiStrings.LTT() + regHeadCode + UiStrings.LTt() + reversalCode + UiStrings.LTU() + openingEntry.RegHeadCode + UiStrings.LTu() + resultEntry.RegHeadCode + UiStrings.EU(),
                        userId, fiscalYearId, 0);
                    return;
                }

                // Otherwise the whole original is reposted as one type 6 entry dated resultDate.
                var replacementEntry = new Regs { BypassNegativeCashGuard = true };
                int replacementId = replacementEntry.PostFromLines(ClsMain.Instance.GetRefCode(), 6, UiStrings.LTV() + fiscalYearName + UiStrings.LTv() + regHeadCode + UiStrings.LTp(), UiStrings.OA(), userId,
                    fiscalYearId, 0, resultDate, allLines, false, transaction, null, null, null, null, null, null, null, false, UiStrings.dLX(), null);
                message = UiStrings.LTQ() + regHeadCode + UiStrings.LTq() + fiscalYearName + UiStrings.LTR() + Environment.NewLine
                    + string.Format(UiStrings.LTW(), reversalCode, reversalId) + Environment.NewLine
                    + string.Format(UiStrings.LTw(), replacementEntry.RegHeadCode, replacementId, resultDate) + Environment.NewLine
                    + string.Format(UiStrings.LTX(), resultLines.Count, DaqiqMoneyPrint.FormatBase(resultCredit - resultDebit));
                new AuditTrailService(db).Log(UiStrings.bDJ(), UiStrings.aEa(), Convert.ToString(replacementId),
                    UiStrings.LTx() + regHeadCode + UiStrings.LTY() + reversalCode + UiStrings.LTy() + replacementEntry.RegHeadCode + UiStrings.EU(),
                    userId, fiscalYearId, 0);
            });
            // The cache is cleared after the transaction call returns.
            DaqiqFiscalYearContext.InvalidateCache();
            return message;
        }

        /// <summary>
        /// Repairs each listed entry one after another, each in its own transaction; an exception
        /// stops the loop and propagates after earlier repairs have run. Messages are joined with a
        /// line of 45 box-drawing characters.
        /// </summary>
        public static string RepairAllMispostedOpeningEntries(int userId, int? fiscalYearId = null)
        {
            List<MispostedOpeningEntryInfo> entries = InspectMispostedOpeningEntries(null, fiscalYearId);
            if (entries.Count == 0)
                return UiStrings.bFJ();

            var messages = new List<string>();
            foreach (MispostedOpeningEntryInfo entry in entries)
                messages.Add(RepairMispostedOpeningEntry(entry.RegHeadID, userId));
            return string.Join(Environment.NewLine + new string('─', 45) + Environment.NewLine, messages);
        }

        /// <summary>
        /// Rebuilds the target year's opening entry from balances already stored for a comparative
        /// year. Inside the lock it reverses the target's listed opening heads, then calls
        /// CommitManualBalancesCore with no rows and applyOpeningEntry true; the as-of date is the
        /// stored one or the comparative year's end.
        /// </summary>
        public OpeningBalancesCommitResult RegenerateTargetOpeningFromComparative(int comparativeFiscalYearId, int costCenterId, int userId)
        {
            var result = new OpeningBalancesCommitResult();
            OpeningTargetResolution resolution = ResolveOpeningTarget(comparativeFiscalYearId);
            if (!resolution.Target.HasValue || !resolution.IsComparativeYear)
            {
                result.Blocked = true;
                result.Message = resolution.BlockReason ?? UiStrings.bFj();
                return result;
            }
            int targetFiscalYearId = resolution.Target.Value.Item1;
            int effectiveCenter = costCenterId > 0 ? costCenterId : 0;
            RunWithOpeningLock(targetFiscalYearId, effectiveCenter, result, (connection, transaction) =>
            {
                var reversal = new ReversalEntryService();
                foreach (int regHeadId in LoadRegHeadIds(connection, transaction, UiStrings.bdS(), targetFiscalYearId))
                {
                    reversal.PostReversalMirrored(regHeadId, userId, UiStrings.LTZ() + resolution.BalancesFiscalYearName + UiStrings.EU(),
                        transaction, out string reversalCode, true, UiStrings.LTz());
                }
                DateTime? storedAsOf = GetStoredAsOfDate(comparativeFiscalYearId, effectiveCenter);
                DateTime asOfDate = storedAsOf ?? resolution.BalancesEndDate;
                CommitManualBalancesCore(connection, transaction, comparativeFiscalYearId, effectiveCenter, asOfDate, userId, null, true, null, null, result, targetFiscalYearId);
            });
            return result;
        }

        /// <summary>
        /// Copies each balance stored under fromCenterId with a per-row statement, then deletes
        /// that center's rows, all in one transaction. Returns the number copied, or 0 when an id
        /// is not positive or no rows exist.
        /// </summary>
        public int TransferCenterDraftToGeneral(int fiscalYearId, int fromCenterId, int userId)
        {
            if (fiscalYearId <= 0 || fromCenterId <= 0)
                return 0;

            int moved = 0;
            _db.InTransaction((connection, transaction) =>
            {
                var drafts = new DataTable();
                using (var command = new MySqlCommand(UiStrings.LtA(), connection, transaction))
                {
                    command.Parameters.AddWithValue(UiStrings.azc(), fiscalYearId);
                    command.Parameters.AddWithValue(UiStrings.bDW(), fromCenterId);
                    using (var adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(drafts);
                    }
                }
                if (drafts.Rows.Count == 0)
                    return;

                foreach (DataRow row in drafts.Rows)
                {
                    using (var command = new MySqlCommand(UiStrings.Lta(), connection, transaction))
                    {
                        command.Parameters.AddWithValue(UiStrings.azc(), fiscalYearId);
                        command.Parameters.AddWithValue(UiStrings.bEn(), Convert.ToInt32(row[UiStrings.ey()]));
                        command.Parameters.AddWithValue(UiStrings.bEO(), row[UiStrings.bEM()]);
                        command.Parameters.AddWithValue(UiStrings.bEo(), row[UiStrings.ad()]);
                        command.Parameters.AddWithValue(UiStrings.bDg(), row[UiStrings.HA()]);
                        command.Parameters.AddWithValue(UiStrings.bEP(), userId > 0 ? (object)userId : DBNull.Value);
                        command.Parameters.AddWithValue(UiStrings.Hxq(), row[UiStrings.iO()]);
                        command.Parameters.AddWithValue(UiStrings.bDh(), row[UiStrings.io()]);
                        command.Parameters.AddWithValue(UiStrings.LtB(), row[UiStrings.nD()]);
                        command.Parameters.AddWithValue(UiStrings.Ltb(), row[UiStrings.bEN()]);
                        command.ExecuteNonQuery();
                        moved++;
                    }
                }
                using (var command = new MySqlCommand(UiStrings.bDv(), connection, transaction))
                {
                    command.Parameters.AddWithValue(UiStrings.azc(), fiscalYearId);
                    command.Parameters.AddWithValue(UiStrings.bDW(), fromCenterId);
                    command.ExecuteNonQuery();
                }
            });
            return moved;
        }

        /// <summary>
        /// Returns 0 for non-positive ids or a null scalar.
        /// </summary>
        private int CountStoredOnCenter(int fiscalYearId, int costCenterId)
        {
            if (fiscalYearId <= 0 || costCenterId <= 0)
                return 0;

            object value = _db.ExecuteScalar(UiStrings.bFK(), new[]
            {
                new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.bDW(), MySqlDbType.Int32) { Value = costCenterId }
            });
            if (value != null && value != DBNull.Value)
                return Convert.ToInt32(value);
            return 0;
        }

        /// <summary>
        /// Returns the date part of the scalar for the year, filtered by center when one above zero
        /// is given, or null when nothing is stored.
        /// </summary>
        private DateTime? GetStoredAsOfDate(int fiscalYearId, int costCenterId)
        {
            string centerClause = costCenterId > 0 ? UiStrings.bFL() : UiStrings.bFk();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = fiscalYearId }
            };
            if (costCenterId > 0)
                parameters.Add(new MySqlParameter(UiStrings.bDW(), MySqlDbType.Int32) { Value = costCenterId });

            object value = _db.ExecuteScalar(UiStrings.bFl() + centerClause + UiStrings.axF(), parameters.ToArray());
            if (value != null && value != DBNull.Value)
                return Convert.ToDateTime(value).Date;
            return null;
        }

        /// <summary>
        /// Returns why an existing entry cannot be edited, checked in order: flagged target; for
        /// other than pre-closing years, an entry not from manual balances or from another source
        /// year; an entry date on or before the lock date; then missing edit permission. Null means
        /// editable.
        /// </summary>
        private string GetReadOnlyReason((int, string, DateTime, bool) target, ExistingOpeningEntryInfo existing, int balancesFiscalYearId, bool canEdit, bool isPreClosingYear = false)
        {
            if (target.Item4)
                return UiStrings.bFM();

            if (!isPreClosingYear)
            {
                if (!existing.IsFromManualBalances)
                    return UiStrings.bFm();
                int? sourceYearId = ParseSourceFiscalYear(existing.RegHeadNotes);
                if (sourceYearId.HasValue && sourceYearId.Value != balancesFiscalYearId)
                    return UiStrings.bFN() + GetFiscalYearName(sourceYearId.Value) + UiStrings.bFn();
            }

            DateTime? lockDate = DaqiqPostingLockService.GetLockDate(null);
            DateTime entryDate = existing.CreatedDate == DateTime.MinValue ? target.Item3 : existing.CreatedDate;
            if (lockDate.HasValue)
            {
                if (entryDate.Date <= lockDate.Value.Date)
                    return string.Format(UiStrings.bFO(), entryDate, lockDate.Value);
            }
            if (!canEdit)
                return UiStrings.Gw();
            return null;
        }

        public DataTable LoadBalancesSheet(int balancesFiscalYearId, int costCenterId)
        {
            // Summary pre-closing years drop the center, since their balances are saved under
            // center 0; other years filter by a center above zero.
            int centerId = costCenterId > 0 && DaqiqFiscalYearPolicyService.IsSummaryPreClosingYear(_db, balancesFiscalYearId, null) ? 0 : costCenterId;
            string centerClause = centerId > 0 ? UiStrings.bFo() : UiStrings.bCM();
            string visibilityClause = ChartFamilyService.SqlVisibilityClause(UiStrings.bFP());
            string sql = UiStrings.bFp() + centerClause + UiStrings.bFQ() + visibilityClause + UiStrings.bFq();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = balancesFiscalYearId }
            };
            if (centerId > 0)
                parameters.Add(new MySqlParameter(UiStrings.bDW(), MySqlDbType.Int32) { Value = centerId });

            var table = new DataTable();
            _db.GetData(sql, parameters.ToArray(), table);
            return table;
        }

        public string ResolveCostCenterName(int costCenterId)
        {
            // A center of zero or less gets the general label; a blank stored name falls back to a
            // prefixed id.
            if (costCenterId <= 0)
                return UiStrings.ajz();

            object value = _db.ExecuteScalar(UiStrings.bFR(), new[]
            {
                new MySqlParameter(UiStrings.NL(), MySqlDbType.Int32) { Value = costCenterId }
            });
            string name = value == null || value == DBNull.Value ? null : Convert.ToString(value);
            if (!string.IsNullOrWhiteSpace(name))
                return name.Trim();
            return UiStrings.BCh() + costCenterId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Known types are the four accepted by IsPermanentAccountType plus two result types;
        /// comparison is exact and case-sensitive after trimming, unlike
        /// IsManualBalanceDebitPositive.
        /// </summary>
        public static bool IsKnownAccountType(string accountType)
        {
            string type = (accountType ?? string.Empty).Trim();
            return type == UiStrings.aXV() || type == UiStrings.bat() || type == UiStrings.baT()
                || type == UiStrings.BVp() || type == UiStrings.baU() || type == UiStrings.baS();
        }

        public static bool IsPermanentAccountType(string accountType)
        {
            string type = (accountType ?? string.Empty).Trim();
            return type == UiStrings.aXV() || type == UiStrings.bat() || type == UiStrings.baT() || type == UiStrings.baS();
        }

        /// <summary>
        /// Same two types as IsManualBalanceDebitPositive, but matched case-sensitively.
        /// </summary>
        public static bool IsDebitNatureType(string accountType)
        {
            string type = (accountType ?? string.Empty).Trim();
            return type == UiStrings.aXV() || type == UiStrings.baU();
        }

        /// <summary>
        /// True for monetary or revaluable accounts, or when the trimmed code starts with a
        /// non-blank cash prefix, compared ordinally after trimming the prefix. A null account
        /// gives false, and an empty code matches no prefix.
        /// </summary>
        public static bool CarriesForeignCurrencyBuckets(CarryForwardBalance account, string[] cashPrefixes)
        {
            if (account == null)
                return false;
            if (account.IsMonetary || account.AllowRevaluation)
                return true;

            string code = (account.AccountCode ?? string.Empty).Trim();
            return code.Length > 0 && cashPrefixes != null
                && cashPrefixes.Any(prefix => !string.IsNullOrWhiteSpace(prefix) && code.StartsWith(prefix.Trim(), StringComparison.Ordinal));
        }

        public static bool IsManualBalanceDebitPositive(string accountType)
        {
            string type = (accountType ?? string.Empty).Trim();
            return string.Equals(type, UiStrings.aXV(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, UiStrings.baU(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Negative inputs are clamped to zero, then the sign follows the account type: positive
        /// means the balance sits on the type's normal side. Example: debit 100 and credit 30 give
        /// 70 for a debit-positive type and -70 for any other.
        /// </summary>
        public static decimal ManualBalanceFromDebitCredit(string accountType, decimal debit, decimal credit)
        {
            decimal net = Math.Max(0m, debit) - Math.Max(0m, credit);
            if (!IsManualBalanceDebitPositive(accountType))
                return -net;
            return net;
        }

        /// <summary>
        /// Inverse of ManualBalanceFromDebitCredit: a positive stored balance goes to the normal
        /// side and a negative one to the other side; zero leaves both at 0. Example: -70 on a type
        /// that is not debit-positive becomes debit 70.
        /// </summary>
        public static void ManualBalanceToDebitCredit(string accountType, decimal storedBalance, out decimal debit, out decimal credit)
        {
            debit = 0m;
            credit = 0m;
            bool debitPositive = IsManualBalanceDebitPositive(accountType);
            if (storedBalance > 0m)
            {
                if (debitPositive)
                {
                    debit = storedBalance;
                    return;
                }
                credit = storedBalance;
                return;
            }
            if (storedBalance < 0m)
            {
                if (debitPositive)
                {
                    credit = Math.Abs(storedBalance);
                    return;
                }
                debit = Math.Abs(storedBalance);
            }
        }

        /// <summary>
        /// Formatted from the target year and cost center; RunWithOpeningLock acquires and releases
        /// the lock under this name.
        /// </summary>
        private static string BuildLockName(int targetFiscalYearId, int costCenterId)
        {
            return string.Format(UiStrings.bFr(), targetFiscalYearId, costCenterId);
        }

        /// <summary>
        /// Parses a database value through its text: first invariant culture with any number style,
        /// then the current culture. Null or DBNull gives 0, and text neither parse accepts throws
        /// a user-facing error quoting it.
        /// </summary>
        private static decimal ParseDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0m;

            string text = Convert.ToString(value);
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal invariantValue))
                return invariantValue;
            if (decimal.TryParse(text, out decimal localValue))
                return localValue;

            throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.bFS() + text + UiStrings.bFs() + Environment.NewLine + UiStrings.bFT()));
        }

        private static OpeningEntryLine CreateOpeningLine(DataRow row, string accountType, decimal balance)
        {
            // The signed balance is split by account type, so the line carries either a debit or a
            // credit.
            ManualBalanceToDebitCredit(accountType, balance, out decimal debit, out decimal credit);
            return new OpeningEntryLine
            {
                AccountID = Convert.ToInt32(row[UiStrings.ey()]),
                AccountCode = Convert.ToString(row[UiStrings.z()]) ?? string.Empty,
                AccountName = Convert.ToString(row[UiStrings.aa()]) ?? string.Empty,
                AccountType = accountType,
                Debit = debit,
                Credit = credit
            };
        }

        /// <summary>
        /// Fills a new detail row of the entry; the center column is set only for centers above
        /// zero and otherwise keeps the table's default.
        /// </summary>
        private static void AddDetailRow(Regs entry, int accountId, decimal debit, decimal credit, string notes, int costCenterId, int lineNo)
        {
            DataRow row = entry.Dt_Details.NewRow();
            row[UiStrings.BFe()] = accountId;
            row[UiStrings.WX()] = debit;
            row[UiStrings.Ww()] = credit;
            row[UiStrings.Wx()] = notes;
            row[UiStrings.bFt()] = UiStrings.bDR();
            row[UiStrings.bFU()] = lineNo;
            row[UiStrings.bFu()] = string.Empty;
            if (costCenterId > 0)
                row[UiStrings.adK()] = costCenterId;
            entry.Dt_Details.Rows.Add(row);
        }

        private DataTable LoadStoredBalances(int fiscalYearId, int costCenterId)
        {
            // The center clause and its parameter are chosen by the same test.
            string centerClause = costCenterId > 0 ? UiStrings.bCm() : UiStrings.bCM();
            string sql = UiStrings.bFV() + centerClause + UiStrings.bFv();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = fiscalYearId }
            };
            if (costCenterId > 0)
                parameters.Add(new MySqlParameter(UiStrings.BiI(), MySqlDbType.Int32) { Value = costCenterId });

            var table = new DataTable();
            _db.GetData(sql, parameters.ToArray(), table);
            return table;
        }

        private string GetFiscalYearName(int fiscalYearId)
        {
            object value = _db.ExecuteScalar(UiStrings.bFW(), new[]
            {
                new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = fiscalYearId }
            });
            if (value != null && value != DBNull.Value)
                return Convert.ToString(value);
            // An unknown year gets a name formatted from its id.
            return string.Format(UiStrings.bFw(), fiscalYearId);
        }

        /// <summary>
        /// Creates the older comparative year offered by ResolvePreClosingByAsOfDate. Item4 is its
        /// end date, the posting date the pre-closing run then uses.
        /// </summary>
        public static (int, string, DateTime, DateTime) EnsureComparativeYearAndResolvePreClosing(int costCenterId, DateTime asOfDate, int userId)
        {
            // Uses a fresh service; when no older year may be created, the resolution's block
            // reason is thrown as a user-facing error.
            var service = new OpeningBalanceJournalService();
            PreClosingResolution resolution = service.ResolvePreClosingByAsOfDate(asOfDate);
            if (!resolution.CanExplicitlyCreateOlderComparativeYear || resolution.EarliestFiscalYearID <= 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(resolution.BlockReason));
            return service.CreateExplicitPriorComparativeYear(resolution.EarliestFiscalYearID, userId);
        }

        /// <summary>
        /// Closes the source year at sourceEndDate and carries the balances into the next year
        /// (CommitPreClosingTrialBalance, center 0).
        /// </summary>
        public static OpeningBalancesCommitResult EnsurePreClosingAndCarryForwardRetainedEarnings(int loadedFiscalYearId, IEnumerable<ManualBalanceInput> rows, DateTime targetStartDate, DateTime sourceEndDate, PreClosingTrialBalanceOptions options, int userId)
        {
            // Passes center 0 and sourceEndDate as the as-of date.
            return new OpeningBalanceJournalService().CommitPreClosingTrialBalance(loadedFiscalYearId, 0, sourceEndDate, userId, rows, options);
        }

        /// <summary>
        /// Removes the manual opening balances of the year and center (ClearManualBalances) and
        /// returns how many were removed. A blocked clear throws with its message.
        /// </summary>
        public static int DeleteOpeningManualEntries(int fiscalYearId, int costCenterId, int userId)
        {
            // A blocked or unsuccessful clear becomes a user-facing exception carrying the result
            // message.
            OpeningBalancesCommitResult result = new OpeningBalanceJournalService().ClearManualBalances(fiscalYearId, costCenterId, userId);
            if (result.Blocked || !result.Success)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(result.Message));
            return result.RemovedCount;
        }
    }
}
