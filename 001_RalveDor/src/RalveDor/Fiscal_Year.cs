/*
 * Models one fiscal-year record and wraps the database work around it: mapping a date to the year
 * that covers it, checking whether that year is closed, listing years, and inserting, updating or
 * deleting the row. All SQL text, parameter names and messages come from UiStrings, and every
 * query runs through DatabaseAccess, returning DataTables, scalar ids or names. Each write runs in
 * a fixed order: Normalize, then lock, range and governance checks, then the SQL, then
 * MelroliaFiscalYearContext.InvalidateCache so cached year bounds are read again. Guards that
 * reject a date throw MelroliaFiscalYearGuardException, built by factories that mark the message
 * as user-facing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using AccountModels;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using Localization2;

namespace RalveDor
{
    public class FiscalYear : Classes.Classes_General.ClsStatic
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string tbl_FiscalYear_Col_AutoNum = nameof(tbl_FiscalYear_Col_AutoNum);
        public const string tbl_FiscalYear_Col_mFrom = nameof(tbl_FiscalYear_Col_mFrom);
        public const string tbl_FiscalYear_Col_mTo = nameof(tbl_FiscalYear_Col_mTo);
        /// <summary>
        /// Bound as the id parameter by Data_Get_WithID, Update, Delete and the lock probes; a
        /// value of 0 or less means the row is not stored yet, and EnsureNotLocked and
        /// ThrowIfFiscalYearChildLinksExist then skip their checks.
        /// </summary>
        [Key] public int FiscalYearID { get; set; }
        [Required, MaxLength(50)] public string Name { get; set; }
        [Required] public DateTime StartDate { get; set; }
        [Required] public DateTime EndDate { get; set; }
        public bool IsClosed { get; set; }

        /// <summary>
        /// Insert does not read this property; it binds the id that MultiCurrencyDbCompat resolves
        /// at insert time.
        /// </summary>
        public int BaseCurrencyID { get; set; }
        public DateTime? IncorporationDate { get; set; }
        public bool IsExtendedIncorporation { get; set; }
        /// <summary>
        /// The value can be replaced on save: NormalizeOriginForPersist forces the incorporation
        /// origin for extended or over-long years.
        /// </summary>
        public string OriginKind { get; set; } = UiStrings.OriginStandard();
        public string IncorporationDocRef { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Returns 0 when no fiscal year covers the date, so callers must test for 0 rather than
        /// expect an exception.
        /// </summary>
        public int ResolveByDate(DateTime d) => GetFiscalYearIdByDate(d);

        /// <summary>
        /// These three tables are assigned anew on each Data_Get call rather than cleared, so a
        /// reference taken earlier keeps its old rows.
        /// </summary>
        public DataTable Dt_Get = new DataTable();
        public DataTable Dt_Get_WithID = new DataTable();
        public DataTable Dt_Get_Lkp = new DataTable();

        // ---------- Retrieval / Queries ----------

        public DataTable GetAll()
        {
            var dt = new DataTable();
            // The null parameter array is passed because this query binds no parameters.
            DatabaseAccess.GetData(UiStrings.GetAllSql(), null, dt);
            return dt;
        }

        public bool IsClosedById(int fyId)
        {
            string sql = UiStrings.IsClosedByIdSql();

            var p = new MySqlParameter[]
            {
                new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32) { Value = fyId }
            };

            object o = DatabaseAccess.ExecuteScalar(sql, p);
            // A missing row or a NULL column both read as not closed, so an id that matches no
            // year is treated as open.
            return o != null && o != DBNull.Value && Convert.ToBoolean(o);
        }

        // ---------- Fiscal-year resolution ----------

        public int EnsureOpenYearForDate(DateTime d)
        {
            // A result of 0 is the no-covering-year case.
            int fyId = ResolveByDate(d);
            if (fyId == 0)
                throw MelroliaFiscalYearGuardException.NoYearCovers(d);

            // The closed check is a second query; the name lookup for the message runs only when
            // the year turns out to be closed.
            if (IsClosedById(fyId))
                throw MelroliaFiscalYearGuardException.YearClosed(GetFiscalYearNameById(fyId), d);

            return fyId;
        }

        /// <summary>
        /// Non-throwing form of EnsureOpenYearForDate: both out values are reset first, so on
        /// failure the caller gets 0 and a reason text, and only on success a positive id with an
        /// empty reason.
        /// </summary>
        public bool TryGetOpenFiscalYearIdForDate(DateTime date, out int fiscalYearId, out string reason)
        {
            fiscalYearId = 0;
            reason = string.Empty;

            int fyId = GetFiscalYearIdByDate(date);
            if (fyId <= 0)
            {
                // The unmatched date is formatted into the reason so the user sees which posting
                // date had no year.
                reason = string.Format(UiStrings.ErrNoCoverFmt(), date);
                return false;
            }

            if (IsClosedById(fyId))
            {
                string fyName = GetFiscalYearNameById(fyId);
                reason = UiStrings.YearClosedPrefix() + fyName + UiStrings.YearClosedShortSuffix();
                return false;
            }

            fiscalYearId = fyId;
            return true;
        }

        public DataTable GetActiveYears()
        {
            var dt = new DataTable();
            DatabaseAccess.GetData(UiStrings.ActiveYearsSql(), null, dt);
            return dt;
        }

        /// <summary>
        /// RecordsCount is set from the fresh table so it matches what Dt_Get now holds.
        /// </summary>
        public void Data_Get()
        {
            Dt_Get = GetAll();
            RecordsCount = Dt_Get.Rows.Count;
        }

        public void Data_Get_WithID()
        {
            // A new table is created first so rows from a previous FiscalYearID are not mixed into
            // the result.
            Dt_Get_WithID = new DataTable();
            string sql = UiStrings.DataGetWithIdSql();

            var p = new MySqlParameter[]
            {
                new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32) { Value = FiscalYearID }
            };

            DatabaseAccess.GetData(sql, p, Dt_Get_WithID);
        }

        public void Data_Get_Lkp()
        {
            Dt_Get_Lkp = new DataTable();
            DatabaseAccess.GetData(UiStrings.DataGetLkpSql(), null, Dt_Get_Lkp);
        }

        public int GetFiscalYearIdByDate(DateTime date)
        {
            string sql = UiStrings.FyIdByDateSql();

            var p = new[]
            {
                new MySqlParameter(UiStrings.ParamDate(), MySqlDbType.Date) { Value = date.Date }
            };

            object o = DatabaseAccess.ExecuteScalar(sql, p);
            // 0 stands for no match; Convert.ToInt32 is reached only for a real value.
            return (o != null && o != DBNull.Value) ? Convert.ToInt32(o) : 0;
        }

        public string GetFiscalYearNameById(int id)
        {
            string sql = UiStrings.FyNameByIdSql();

            var p = new[]
            {
                new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32) { Value = id }
            };

            object o = DatabaseAccess.ExecuteScalar(sql, p);
            return (o != null && o != DBNull.Value) ? Convert.ToString(o) : string.Empty;
        }

        public string GetCurrentFiscalYearName()
        {
            // The banner name cached by MelroliaFiscalYearContext is preferred; the database is
            // queried only when that lookup fails or gives a blank name, and NotAvailableText is
            // returned when the query also finds nothing.
            if (MelroliaFiscalYearContext.TryGetActiveFiscalYearBounds(out int activeFyId, out _, out _, out string bannerName, out _) &&
                !string.IsNullOrWhiteSpace(bannerName))
                return bannerName;

            string sql = UiStrings.CurrentFiscalYearNameSql();

            object o = DatabaseAccess.ExecuteScalar(sql, null);
            return (o != null && o != DBNull.Value) ? Convert.ToString(o) : UiStrings.NotAvailableText();
        }

        public DataTable Data_Get_Years(bool includeClosed = true)
        {
            // includeClosed picks between two separate queries, so the open-only filter sits in
            // the SQL, not in code.
            string sql = includeClosed ? UiStrings.DataGetYearsInclClosedSql() : UiStrings.DataGetYearsOpenOnlySql();
            var dt = new DataTable();
            DatabaseAccess.GetData(sql, null, dt);
            return dt;
        }

        /// <summary>
        /// Despite its name this does not throw; it returns 0 when no year covers today's date.
        /// </summary>
        public int TryGetTodayFiscalYearId() => ResolveByDate(DateTime.Today);

        // ---------- Persistence ----------

        public bool Insert()
        {
            // Normalize runs first so the trimmed Name is what validation sees. The governance
            // check gets id 0 because the row does not exist yet. A base currency id of 0 or less
            // stops the insert with a three-line message, and the resolved id is appended after
            // BuildParams, with no FiscalYearID parameter since includeId is false.
            Normalize();
            if (!ValidateRange(out string msg))
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(msg));
            string govIns = MelroliaFiscalYearPolicyService.ValidateFiscalYearGovernance(
                DatabaseAccess, 0, StartDate, EndDate, IsExtendedIncorporation, IncorporationDate);
            if (!string.IsNullOrWhiteSpace(govIns))
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(govIns));

            int baseCurrencyId = new MultiCurrencyDbCompat(DatabaseAccess).ResolveBaseCurrencyId();
            if (baseCurrencyId <= 0)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    UiStrings.ErrNoActiveBaseCurrencyInsert() + Environment.NewLine +
                    UiStrings.ErrNoActiveBaseCurrencyFixLine() + Environment.NewLine +
                    UiStrings.ErrNoActiveBaseCurrencyNavLine()));

            // When the schema lacks the extended metadata columns, the plain insert SQL is used
            // and BuildParams omits origin, incorporation date and document reference.
            bool ext = MelroliaSchemaContract.HasFiscalYearExtendedMetadataColumns(DatabaseAccess);
            string origin = NormalizeOriginForPersist();
            string sql = ext ? UiStrings.FyInsertExtendedSql() : UiStrings.FyInsertSql();

            var ps = new List<MySqlParameter>(BuildParams(includeId: false, extended: ext, originKind: origin))
            {
                new MySqlParameter(UiStrings.ParamBaseCurrency(), MySqlDbType.Int32) { Value = baseCurrencyId }
            };
            DatabaseAccess.RunSql(sql, ps.ToArray());
            // The cache is cleared only after RunSql returns, so a failed write leaves cached
            // bounds untouched.
            MelroliaFiscalYearContext.InvalidateCache();
            return true;
        }

        public bool Update()
        {
            Normalize();
            // The lock check runs before range validation, so a locked year is reported as locked
            // even when its new range is also invalid.
            EnsureNotLocked(UiStrings.MutationEditFy());
            if (!ValidateRange(out string msg))
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(msg));
            string govUp = MelroliaFiscalYearPolicyService.ValidateFiscalYearGovernance(
                DatabaseAccess, FiscalYearID, StartDate, EndDate, IsExtendedIncorporation, IncorporationDate);
            if (!string.IsNullOrWhiteSpace(govUp))
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(govUp));
            // Runs after the governance check and raises its own error when records in child
            // tables would fall outside a changed range.
            ThrowIfFiscalYearChildLinksExist();

            bool ext = MelroliaSchemaContract.HasFiscalYearExtendedMetadataColumns(DatabaseAccess);
            string origin = NormalizeOriginForPersist();
            string sql = ext ? UiStrings.FyUpdateExtendedSql() : UiStrings.FyUpdateSql();
            DatabaseAccess.RunSql(sql, BuildParams(includeId: true, extended: ext, originKind: origin));
            MelroliaFiscalYearContext.InvalidateCache();
            return true;
        }

        private string NormalizeOriginForPersist()
        {
            // The span counts both ends: 2024-01-01 to 2024-12-31 gives 365 + 1 = 366 days, which
            // keeps the given origin, while 2024-01-01 to 2025-03-31 gives 455 + 1 = 456 days,
            // over 366, so the incorporation origin is forced.
            int spanDays = (EndDate.Date - StartDate.Date).Days + 1;
            if (IsExtendedIncorporation || spanDays > 366) return UiStrings.OriginIncorporation();
            if (!string.IsNullOrWhiteSpace(OriginKind)) return OriginKind.Trim();
            return UiStrings.OriginStandard();
        }

        private void EnsureNotLocked(string mutation)
        {
            // An unsaved record has nothing posted against it, so no probe is run.
            if (FiscalYearID <= 0) return;
            // The archived column is selected only when the GL table has it, so the same probe
            // works on schemas without that column.
            bool hasArchivedColumn = MelroliaSchemaProbeCache.ColumnExists(DatabaseAccess, UiStrings.TableGl(), UiStrings.ColArchived());
            string sql = UiStrings.LockProbeSqlHead() +
                         (hasArchivedColumn ? UiStrings.LockProbeArchivedColumn() : UiStrings.EmptyValueText()) +
                         UiStrings.LockProbeSqlTail();
            var dt = new DataTable();
            DatabaseAccess.GetData(sql, new[]
            {
                new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32) { Value = FiscalYearID }
            }, dt);
            // No row back from the probe means nothing locks the year.
            if (dt.Rows.Count == 0) return;
            bool hasGl = Convert.ToInt32(dt.Rows[0][UiStrings.LockColHasGl()]) != 0;
            // The archived flag is read only when the column was part of the select, since the row
            // would not contain it otherwise.
            bool hasArchived = hasArchivedColumn &&
                               Convert.ToInt32(dt.Rows[0][UiStrings.ColArchived()]) != 0;
            if (hasGl || hasArchived)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    UiStrings.ErrLockMutationPrefix() + mutation + UiStrings.ErrLockMutationSuffix()));
        }

        private void ThrowIfFiscalYearChildLinksExist()
        {
            // Only stored years can have child rows; a new record skips the scan.
            if (FiscalYearID <= 0) return;
            var current = new DataTable();
            DatabaseAccess.GetData(UiStrings.FyRangeByIdSql(), new[]
            {
                new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32) { Value = FiscalYearID }
            }, current);
            // If the stored start and end dates equal the new ones, the range is unchanged and no
            // child rows can fall outside it, so the scan is skipped.
            if (current.Rows.Count > 0 &&
                Convert.ToDateTime(current.Rows[0][UiStrings.ColStartDate()]).Date == StartDate.Date &&
                Convert.ToDateTime(current.Rows[0][UiStrings.ColEndDate()]).Date == EndDate.Date)
                return;

            // Each triple names a child table, its date column and a label for the message; table
            // and column names go into the SQL text, while id and dates are bound as parameters.
            var links = new[]
            {
                new TableColumnLabel<string, string, string>(UiStrings.ChildTable1(), UiStrings.ChildColumn1(), UiStrings.ChildLabel1()),
                new TableColumnLabel<string, string, string>(UiStrings.ChildTable2(), UiStrings.ChildColumn2(), UiStrings.ChildLabel2()),
                new TableColumnLabel<string, string, string>(UiStrings.ChildTable3(), UiStrings.ChildColumn3(), UiStrings.ChildLabel3())
            };

            var problems = new List<string>();
            foreach (var link in links)
            {
                var dt = new DataTable();
                string sql = UiStrings.ChildRangeSqlPart1() + link.Col + UiStrings.ChildRangeSqlPart2() + link.Col +
                             UiStrings.ChildRangeSqlPart3() + link.Table + UiStrings.ChildRangeSqlPart4() + link.Col +
                             UiStrings.ChildRangeSqlPart5() + link.Col + UiStrings.ChildRangeSqlPart6();
                DatabaseAccess.GetData(sql, new[]
                {
                    new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32) { Value = FiscalYearID },
                    new MySqlParameter(UiStrings.ParamStart(), MySqlDbType.Date) { Value = StartDate.Date },
                    new MySqlParameter(UiStrings.ParamEnd(), MySqlDbType.Date) { Value = EndDate.Date }
                }, dt);
                // A count above 0 adds one line naming how many rows are affected, the label and
                // the first and last dates found, in the UI date format.
                if (dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0][UiStrings.ColCount()]) > 0)
                {
                    int count = Convert.ToInt32(dt.Rows[0][UiStrings.ColCount()]);
                    problems.Add(count.ToString() + UiStrings.FieldSeparator() + link.Label + UiStrings.RangeOpenText() +
                                 Convert.ToDateTime(dt.Rows[0][UiStrings.ColFirstDate()]).ToString(UiStrings.DateUiFmt()) +
                                 UiStrings.RangeToText() +
                                 Convert.ToDateTime(dt.Rows[0][UiStrings.ColLastDate()]).ToString(UiStrings.DateUiFmt()) +
                                 UiStrings.RangeCloseText());
                }
            }

            // All three tables are checked before throwing, so one message lists every blocking
            // table, each on its own line.
            if (problems.Count > 0)
                throw new InvalidOperationException(
                    UiStrings.ErrRangeChangeBlockedPrefix() + string.Join(UiStrings.LineBreakText(), problems) + UiStrings.ErrRangeChangeBlockedSuffix());
        }

        /// <summary>
        /// Parameters are built in this order: name, start, end, closed flag and notes, then the
        /// three extended ones when requested, and the id last when includeId is set.
        /// </summary>
        private MySqlParameter[] BuildParams(bool includeId, bool extended = false, string originKind = null)
        {
            var ps = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.ParamName(), MySqlDbType.VarChar){ Value = (Name ?? string.Empty) },
                new MySqlParameter(UiStrings.ParamStart(),MySqlDbType.Date){ Value = StartDate.Date },
                new MySqlParameter(UiStrings.ParamEnd(),MySqlDbType.Date){ Value = EndDate.Date },
                new MySqlParameter(UiStrings.ParamClosed(),MySqlDbType.Bit){ Value = IsClosed },
                new MySqlParameter(UiStrings.ParamNotes(), MySqlDbType.VarChar)
                {
                    Value = string.IsNullOrWhiteSpace(Notes) ? (object)DBNull.Value : Notes.Trim()
                }
            };

            if (extended)
            {
                DateTime? inc = IncorporationDate;
                // An incorporation-origin year with no incorporation date takes its start date:
                // origin incorporation, IncorporationDate null and StartDate 2024-01-01 bind
                // 2024-01-01.
                if (!inc.HasValue && string.Equals(originKind, UiStrings.OriginIncorporation(), StringComparison.OrdinalIgnoreCase))
                    inc = StartDate.Date;
                ps.Add(new MySqlParameter(UiStrings.ParamOrigin(), MySqlDbType.VarChar)
                {
                    Value = string.IsNullOrWhiteSpace(originKind) ? UiStrings.OriginStandard() : originKind
                });
                ps.Add(new MySqlParameter(UiStrings.ParamInc(), MySqlDbType.Date)
                {
                    Value = inc.HasValue ? (object)inc.Value.Date : DBNull.Value
                });
                ps.Add(new MySqlParameter(UiStrings.ParamDoc(), MySqlDbType.VarChar)
                {
                    Value = string.IsNullOrWhiteSpace(IncorporationDocRef) ? (object)DBNull.Value : IncorporationDocRef.Trim()
                });
            }

            if (includeId) ps.Add(new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32) { Value = FiscalYearID });
            return ps.ToArray();
        }

        /// <summary>
        /// Same guard as EnsureOpenYearForDate, but both lookups run on the DatabaseAccess passed
        /// in, falling back to this instance's one when db is null. The closed check uses its own
        /// SQL, and the name for the closed-year message is still read through the instance's
        /// DatabaseAccess.
        /// </summary>
        public int EnsureOpenFiscalYearOrThrow(DateTime date, RalveDor.Classes.DatabaseAccess db = null)
        {
            var ssh = db ?? DatabaseAccess;
            string qOur = UiStrings.FyIdByDateSql();
            object o = ssh.ExecuteScalar(qOur, new[] { new MySqlParameter(UiStrings.ParamDate(), MySqlDbType.Date) { Value = date.Date } });
            // A missing or NULL id is the no-covering-year case here, in place of the 0 test used
            // elsewhere.
            if (o == null || o == DBNull.Value)
                throw MelroliaFiscalYearGuardException.NoYearCovers(date);

            int fyId = Convert.ToInt32(o);
            string qC = UiStrings.SelIsClosedFromFiscalByIdSql();
            object c = ssh.ExecuteScalar(qC, new[] { new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32) { Value = fyId } });
            if (c != null && c != DBNull.Value && Convert.ToBoolean(c))
                throw MelroliaFiscalYearGuardException.YearClosed(GetFiscalYearNameById(fyId), date);

            return fyId;
        }

        /// <summary>
        /// Name becomes trimmed and never null; blank notes become empty, which BuildParams then
        /// stores as NULL.
        /// </summary>
        public void Normalize()
        {
            Name = (Name ?? string.Empty).Trim();
            Notes = string.IsNullOrWhiteSpace(Notes) ? string.Empty : Notes.Trim();
        }

        /// <summary>
        /// Checks run cheapest first: a required name, then End not before Start (a one-day year
        /// with equal dates passes), then one overlap query. That query gets FiscalYearID with the
        /// range, and any count above 0 fails.
        /// </summary>
        public bool ValidateRange(out string message)
        {
            message = string.Empty;
            if (string.IsNullOrWhiteSpace(Name)) { message = UiStrings.ErrValidateNameRequired(); return false; }
            if (EndDate.Date < StartDate.Date) { message = UiStrings.ErrValidateEndBeforeStart(); return false; }

            string overlapSql = UiStrings.OverlapSql();
            var p = new[]
            {
                new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32){ Value = FiscalYearID },
                new MySqlParameter(UiStrings.ParamStart(),MySqlDbType.Date){ Value = StartDate.Date },
                new MySqlParameter(UiStrings.ParamEnd(),MySqlDbType.Date){ Value = EndDate.Date }
            };
            int cnt = Convert.ToInt32(DatabaseAccess.ExecuteScalar(overlapSql, p));
            if (cnt > 0) { message = UiStrings.ErrValidateOverlap(); return false; }
            return true;
        }

        /// <summary>
        /// Delete runs the deletion guard, then the lock check, then the GL count and the
        /// child-link count, and only then the delete. The GL and child-link errors are plain
        /// InvalidOperationException, not marked user-facing.
        /// </summary>
        public bool Delete()
        {
            MelroliaDeletionGuard.Ensure(UiStrings.DeleteEntity(), UiStrings.DeleteReason());
            EnsureNotLocked(UiStrings.MutationDeleteFy());

            string sqlGl = UiStrings.DeleteGlCountSql();
            int glCount = Convert.ToInt32(DatabaseAccess.ExecuteScalar(sqlGl, new[]
            {
                new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32){ Value = FiscalYearID }
            }));
            if (glCount > 0)
                throw new InvalidOperationException(UiStrings.ErrDeleteHasGl());

            string sqlChild = UiStrings.DeleteChildAnyLinkSql();
            int childCount = Convert.ToInt32(DatabaseAccess.ExecuteScalar(sqlChild, new[]
            {
                new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32){ Value = FiscalYearID }
            }));
            if (childCount > 0)
                throw new InvalidOperationException(string.Format(UiStrings.ErrChildLinksDeleteFmt(), childCount));

            string sql = UiStrings.DeleteRowSql();
            DatabaseAccess.RunSql(sql, new[]
            {
                new MySqlParameter(UiStrings.ParamFy(), MySqlDbType.Int32){ Value = FiscalYearID }
            });
            // The cache is cleared after the row is gone so the context cannot still resolve dates
            // to the deleted year.
            MelroliaFiscalYearContext.InvalidateCache();
            return true;
        }
    }

    /// <summary>
    /// Derives from OperationCanceledException, and both constructors are private, so instances
    /// come only from the factories below, each passed through MarkUserFacing.
    /// </summary>
    [Serializable]
    public sealed class MelroliaFiscalYearGuardException : OperationCanceledException
    {
        private MelroliaFiscalYearGuardException(string message) : base(message) { }
        /// <summary>
        /// Serialization constructor that the Serializable attribute needs for rebuilding the
        /// exception from serialized data.
        /// </summary>
        private MelroliaFiscalYearGuardException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

        private static MelroliaFiscalYearGuardException Make(string message) =>
            MelroliaErrorHandling.MarkUserFacing(new MelroliaFiscalYearGuardException(message));

        public static MelroliaFiscalYearGuardException NoYearCovers(DateTime date)
        {
            return Make(
                UiStrings.NoCoverPrefix() + date.ToString(UiStrings.DateUiFmt()) + UiStrings.NoCoverDateSuffix() + Environment.NewLine +
                UiStrings.NoCoverBody() + Environment.NewLine +
                UiStrings.NoCoverHint());
        }

        public static MelroliaFiscalYearGuardException YearClosed(string fiscalYearName, DateTime date)
        {
            // A blank year name, such as when GetFiscalYearNameById finds no row, is replaced by
            // the unknown-year fallback text.
            string name = string.IsNullOrWhiteSpace(fiscalYearName) ? UiStrings.YearUnknownFallback() : fiscalYearName.Trim();
            return Make(
                UiStrings.YearClosedPrefix() + name + UiStrings.YearClosedMiddle() + date.ToString(UiStrings.DateUiFmt()) + UiStrings.YearClosedDateSuffix() + Environment.NewLine +
                UiStrings.YearClosedAskReopen() + Environment.NewLine +
                UiStrings.YearClosedHint());
        }
    }
}
