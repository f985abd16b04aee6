/*
 * Reads, validates and saves the single sign-off row per fiscal year in fiscal_year_statements,
 * and turns it into the authorisation, going-concern and subsequent-events sentences of the
 * statements. Load always hands back a record whose Supported and Exists flags tell the caller
 * whether the table is present and whether a row was found. Save runs the schema check and
 * ValidateForSave first and only then upserts and logs, so a rejected record never reaches the
 * table. IncompleteReasons and the text builders work on the same record. When fiscalYearClosed is
 * false they switch to provisional wording and looser checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
 
namespace RalveDor.AppClasses.Accounts
{
    public static class FiscalYearStatementService
    {
        /// <summary>
        /// The SQL strings spell the table name out literally; only the existence probe reads this
        /// constant.
        /// </summary>
        public const string Table = "fiscal_year_statements";
 
        /// <summary>
        /// A null db counts as unsupported, so the probe is never asked about it.
        /// </summary>
        public static bool IsSupported(DatabaseAccess db)
        {
            return db != null && MelroliaSchemaProbeCache.TableExists(db, Table);
        }
 
        /// <summary>
        /// Never returns null. With the table missing or an id of zero or less, no query runs and
        /// the record keeps its defaults with Exists false.
        /// </summary>
        public static FiscalYearStatementRecord Load(DatabaseAccess db, int fiscalYearId)
        {
            var r = new FiscalYearStatementRecord { FiscalYearID = fiscalYearId, Supported = IsSupported(db) };
            if (!r.Supported || fiscalYearId <= 0)
            {
                return r;
            }
            // Only the first returned row is read.
            DataTable dt = db.GetData(
                "SELECT AuthorisedForIssueDate, AuthorisedBy, AuthorityNote, GoingConcernBasis, " +
                "GoingConcernNote, SubsequentEventsNote, NoSubsequentEvents, KeyMgmtCompManual, KeyMgmtCompSource " +
                "FROM fiscal_year_statements WHERE FiscalYearID=@f",
                new MySqlParameter("@f", MySqlDbType.Int32) { Value = fiscalYearId });
            // No row yet: the record comes back Supported but Exists false, with every field empty
            // or null.
            if (dt.Rows.Count == 0)
            {
                return r;
            }
            DataRow row = dt.Rows[0];
            r.Exists = true;
            // The time part is dropped so later comparisons with the year end are by calendar date
            // only.
            r.AuthorisedForIssueDate = row["AuthorisedForIssueDate"] == DBNull.Value
                ? (DateTime?)null
                : Convert.ToDateTime(row["AuthorisedForIssueDate"], CultureInfo.InvariantCulture).Date;
            r.AuthorisedBy = Str(row["AuthorisedBy"]);
            r.AuthorityNote = Str(row["AuthorityNote"]);
            // Three states: NULL means not yet assessed, 0 means an uncertainty was assessed, and
            // any other number means going concern. A stored 1 gives true.
            r.GoingConcernBasis = row["GoingConcernBasis"] == DBNull.Value
                ? (bool?)null
                : Convert.ToInt32(row["GoingConcernBasis"], CultureInfo.InvariantCulture) != 0;
            r.GoingConcernNote = Str(row["GoingConcernNote"]);
            r.SubsequentEventsNote = Str(row["SubsequentEventsNote"]);
            // Unlike going concern, a NULL here collapses to false, so "not ticked" and "never
            // recorded" read the same.
            r.NoSubsequentEvents = row["NoSubsequentEvents"] != DBNull.Value
                && Convert.ToInt32(row["NoSubsequentEvents"], CultureInfo.InvariantCulture) != 0;
            r.KeyMgmtCompManual = row["KeyMgmtCompManual"] == DBNull.Value
                ? (decimal?)null
                : Convert.ToDecimal(row["KeyMgmtCompManual"], CultureInfo.InvariantCulture);
            r.KeyMgmtCompSource = Str(row["KeyMgmtCompSource"]);
            return r;
        }
 
        /// <summary>
        /// Overload that opens its own connection and disposes it once the record is loaded.
        /// </summary>
        public static FiscalYearStatementRecord Load(int fiscalYearId)
        {
            using (var db = new DatabaseAccess())
            {
                return Load(db, fiscalYearId);
            }
        }
 
        /// <summary>
        /// Maps null and DBNull to empty and trims everything else, so string fields on a loaded
        /// record are never null.
        /// </summary>
        private static string Str(object o)
        {
            return o == null || o == DBNull.Value ? string.Empty : (Convert.ToString(o, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
        }
 
        /// <summary>Null when the record is acceptable. <paramref name="fiscalYearClosed"/> is false for an
        /// open year (live flow), which frees the editor from the closed-year date bounds.</summary>
        public static string ValidateForSave(FiscalYearStatementRecord r, DateTime fiscalYearEnd, DateTime? fiscalYearStart = null, bool fiscalYearClosed = true)
        {
            if (r == null)
            {
                return "No fiscal year selected.";
            }
            // For a closed year the authorisation date may not precede the year end. With a year
            // end of 31-Mar-2024, 30-Mar-2024 is refused and 31-Mar-2024 passes.
            if (r.AuthorisedForIssueDate.HasValue && fiscalYearClosed)
            {
                if (r.AuthorisedForIssueDate.Value.Date < fiscalYearEnd.Date)
                {
                    return "Accounts cannot be authorised for issue on " + Fmt(r.AuthorisedForIssueDate.Value)
                        + " — that is before the year end (" + Fmt(fiscalYearEnd) + ").";
                }
            }
            // For an open year with no start date supplied, the authorisation date is not checked
            // at all.
            if (r.AuthorisedForIssueDate.HasValue && !fiscalYearClosed && fiscalYearStart.HasValue)
            {
                // A live (unclosed) year may carry an authorisation date — bounded below by the year's start,
                // not the not-yet-approved year end.
                if (r.AuthorisedForIssueDate.Value.Date < fiscalYearStart.Value.Date)
                {
                    return "Accounts cannot be authorised for issue on " + Fmt(r.AuthorisedForIssueDate.Value)
                        + " — that is before the fiscal year start (" + Fmt(fiscalYearStart.Value) + ").";
                }
            }
            // A note is demanded only when the basis is explicitly false; a null basis passes
            // here.
            if (r.GoingConcernBasis.HasValue && !r.GoingConcernBasis.Value && string.IsNullOrWhiteSpace(r.GoingConcernNote))
            {
                return "A note is required when basis of preparation is not going concern.";
            }
            // The tick and the note contradict each other, so both together are refused.
            if (r.NoSubsequentEvents && !string.IsNullOrWhiteSpace(r.SubsequentEventsNote))
            {
                return "Clear the subsequent events note, or untick the 'no subsequent events' disclosure.";
            }
            if (r.KeyMgmtCompManual.HasValue && r.KeyMgmtCompManual.Value < 0)
            {
                return "Key management compensation cannot be negative.";
            }
            // A recorded amount of exactly zero needs no source; any positive amount does.
            if (r.KeyMgmtCompManual.HasValue && r.KeyMgmtCompManual.Value != 0 && string.IsNullOrWhiteSpace(r.KeyMgmtCompSource))
            {
                return "A source is required when key management compensation is recorded — note who the related party is.";
            }
            // Only the first failing check is reported, so the order of the checks decides which
            // message the user sees.
            return null;
        }
 
        /// <summary>Every sign-off item still outstanding.
        /// <paramref name="fiscalYearClosed"/> false ⇒ only going concern is checked.</summary>
        public static IList<string> IncompleteReasons(FiscalYearStatementRecord r, DateTime fiscalYearEnd, bool fiscalYearClosed = true)
        {
            // Unlike ValidateForSave, this collects every outstanding item rather than stopping at
            // the first.
            var reasons = new List<string>();
            // A null record or a missing table gives this single reason and skips every other
            // check.
            if (r == null || !r.Supported)
            {
                reasons.Add("Fiscal-year statement record unavailable (migration 16 pending).");
                return reasons;
            }
            // An open year is checked only for a false going-concern basis with no note;
            // authorisation and subsequent events are not expected yet.
            if (!fiscalYearClosed)
            {
                if (r.GoingConcernBasis.HasValue && !r.GoingConcernBasis.Value && string.IsNullOrWhiteSpace(r.GoingConcernNote))
                {
                    reasons.Add("Going-concern outcome recorded but no basis note entered.");
                }
                return reasons;
            }
            // A missing date and a date before the year end are reported separately; only one of
            // the two can apply.
            if (!r.AuthorisedForIssueDate.HasValue)
            {
                reasons.Add("Not authorised for issue.");
            }
            else if (r.AuthorisedForIssueDate.Value.Date < fiscalYearEnd.Date)
            {
                reasons.Add("Authorisation date " + Fmt(r.AuthorisedForIssueDate.Value) + " is before the year end " + Fmt(fiscalYearEnd) + ".");
            }
            if (string.IsNullOrWhiteSpace(r.AuthorisedBy))
            {
                reasons.Add("Authoriser name not recorded.");
            }
            if (!r.GoingConcernBasis.HasValue)
            {
                reasons.Add("Going-concern outcome not recorded.");
            }
            else if (!r.GoingConcernBasis.Value && string.IsNullOrWhiteSpace(r.GoingConcernNote))
            {
                reasons.Add("Going-concern basis note missing.");
            }
            // Either the tick or a non-blank note satisfies the subsequent-events item.
            if (!r.NoSubsequentEvents && string.IsNullOrWhiteSpace(r.SubsequentEventsNote))
            {
                reasons.Add("Subsequent events disclosure not recorded.");
            }
            return reasons;
        }
 
        public static void Save(DatabaseAccess db, FiscalYearStatementRecord r, DateTime fiscalYearEnd, int userId, DateTime? fiscalYearStart = null, bool fiscalYearClosed = true)
        {
            // Both this and a validation failure surface as user-facing
            // InvalidOperationExceptions, and nothing is written.
            if (!IsSupported(db))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("Fiscal-year statement table missing — apply migration 16 (/migrate)."));
            }
            string bad = ValidateForSave(r, fiscalYearEnd, fiscalYearStart, fiscalYearClosed);
            if (bad != null)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(bad));
            }
            // When the box is ticked, the note column is written as NULL whatever the record
            // holds.
            bool nse = r.NoSubsequentEvents;
            // The insert falls through to an update on a duplicate key, so one call both creates
            // and edits a year's row. FiscalYearID is left out of the update list, and UpdatedBy
            // is stored as NULL for a user id of zero or less.
            db.ExecuteNonQuery(
                "INSERT INTO fiscal_year_statements " +
                "(FiscalYearID, AuthorisedForIssueDate, AuthorisedBy, AuthorityNote, GoingConcernBasis, " +
                "GoingConcernNote, SubsequentEventsNote, NoSubsequentEvents, KeyMgmtCompManual, KeyMgmtCompSource, UpdatedBy) " +
                "VALUES (@FiscalYearID, @Auth, @By, @Note, @Gc, @GcNote, @Evt, @Nse, @Comp, @CompSrc, @UserID) " +
                "ON DUPLICATE KEY UPDATE " +
                "AuthorisedForIssueDate=VALUES(AuthorisedForIssueDate), AuthorisedBy=VALUES(AuthorisedBy), " +
                "AuthorityNote=VALUES(AuthorityNote), GoingConcernBasis=VALUES(GoingConcernBasis), " +
                "GoingConcernNote=VALUES(GoingConcernNote), SubsequentEventsNote=VALUES(SubsequentEventsNote), " +
                "NoSubsequentEvents=VALUES(NoSubsequentEvents), KeyMgmtCompManual=VALUES(KeyMgmtCompManual), " +
                "KeyMgmtCompSource=VALUES(KeyMgmtCompSource), UpdatedBy=VALUES(UpdatedBy)",
                new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = r.FiscalYearID },
                new MySqlParameter("@Auth", MySqlDbType.Date) { Value = r.AuthorisedForIssueDate.HasValue ? (object)r.AuthorisedForIssueDate.Value.Date : DBNull.Value },
                new MySqlParameter("@By", MySqlDbType.VarChar) { Value = Cap(r.AuthorisedBy, 200) },
                new MySqlParameter("@Note", MySqlDbType.VarChar) { Value = Cap(r.AuthorityNote, 500) },
                new MySqlParameter("@Gc", MySqlDbType.Int32) { Value = r.GoingConcernBasis.HasValue ? (object)(r.GoingConcernBasis.Value ? 1 : 0) : DBNull.Value },
                new MySqlParameter("@GcNote", MySqlDbType.VarChar) { Value = Cap(r.GoingConcernNote, 1000) },
                new MySqlParameter("@Evt", MySqlDbType.Text) { Value = nse ? (object)DBNull.Value : Cap(r.SubsequentEventsNote, 20000) },
                new MySqlParameter("@Nse", MySqlDbType.Int32) { Value = nse ? 1 : 0 },
                new MySqlParameter("@Comp", MySqlDbType.Decimal) { Value = r.KeyMgmtCompManual.HasValue ? (object)r.KeyMgmtCompManual.Value : DBNull.Value },
                new MySqlParameter("@CompSrc", MySqlDbType.VarChar) { Value = Cap(r.KeyMgmtCompSource, 300) },
                new MySqlParameter("@UserID", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value });
            // The log runs only after the write succeeds. It shows the untruncated authoriser name
            // and "-" when no date is set.
            ClsMain.Instance.LogAction("fiscal_year_statement", "Saved sign-off; fiscal_year " + r.FiscalYearID.ToString(CultureInfo.InvariantCulture)
                + "; authorised=" + (r.AuthorisedForIssueDate.HasValue ? Fmt(r.AuthorisedForIssueDate.Value) : "-")
                + "; by=" + (r.AuthorisedBy ?? string.Empty),
                Classes.SystemRecord.RecordLevel.Info, "Accounts", "FiscalStatement", r.FiscalYearID.ToString(CultureInfo.InvariantCulture));
        }
 
        /// <summary>
        /// Trims the text, stores blank as NULL, and cuts anything longer than max characters. A
        /// 250-character name with max 200 keeps its first 200.
        /// </summary>
        private static object Cap(string s, int max)
        {
            string t = (s ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return DBNull.Value;
            }
            return t.Length > max ? t.Substring(0, max) : t;
        }
 
        /// <summary>
        /// Invariant culture keeps month names fixed: 5 April 2024 gives "05-Apr-2024".
        /// </summary>
        public static string Fmt(DateTime date)
        {
            return date.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
        }
 
        /// <summary>The statements' authorisation block line.</summary>
        public static string AuthorisationLine(FiscalYearStatementRecord r, bool fiscalYearClosed = true)
        {
            // Both a date and an authoriser name are needed; if either is missing, the fallback
            // wording is used.
            if (r != null && r.AuthorisedForIssueDate.HasValue && !string.IsNullOrWhiteSpace(r.AuthorisedBy))
            {
                return "Authorised for issue on " + Fmt(r.AuthorisedForIssueDate.Value) + " by " + r.AuthorisedBy;
            }
            // Where the explicit records are absent, fall back clearly rather than inventing an officer.
            // A live (unclosed) year is provisional and its statements are computed as of today, not the
            // year end — so the fallback says so instead of citing the year end.
            if (!fiscalYearClosed) { return "Provisional — computed as of " + Fmt(DateTime.Today); }
            return "Approved and authorised by the approving officer of the fiscal year.";
        }
 
        /// <summary>The statements' going-concern disclosure sentence.</summary>
        public static string GoingConcernLine(FiscalYearStatementRecord r, bool includeNote = true, bool fiscalYearClosed = true)
        {
            // A null record and an unassessed basis share the same fallback sentences.
            if (r == null || !r.GoingConcernBasis.HasValue)
            {
                // A live (unclosed) year is provisional — the outcome is assessed at year close, so do not
                // assert it here.
                if (!fiscalYearClosed) { return "The going-concern outcome is to be assessed at year close."; }
                return "The financial statements are prepared on the going-concern basis of the company.";
            }
            // The note is appended after a dash only when includeNote is set and the note is
            // non-blank.
            string note = includeNote && !string.IsNullOrWhiteSpace(r.GoingConcernNote) ? " — " + r.GoingConcernNote : string.Empty;
            return r.GoingConcernBasis.Value
                ? "The officer has assessed the going-concern basis and is satisfied the company and its subsidiary " + "remain a going concern." + note
                : "A significant uncertainty about going concern was assessed." + note;
        }
 
        /// <summary>The statements' subsequent-events sentence.</summary>
        public static string SubsequentEventsText(FiscalYearStatementRecord r, bool fiscalYearClosed = true)
        {
            // The tick takes precedence over any stored note text.
            if (r != null && r.NoSubsequentEvents)
            {
                return "No material events occurred between the reporting date and the date of authorisation of " + "these accounts.";
            }
            if (r != null && !string.IsNullOrWhiteSpace(r.SubsequentEventsNote))
            {
                // The note is returned as entered, with no wrapping sentence.
                return r.SubsequentEventsNote;
            }
            // A live (unclosed) year is provisional — no reporting date has passed and nothing can have
            // happened "between" it and authorisation, so the closed-year sentence would be false.
            if (!fiscalYearClosed) { return "None assessed to date in this provisional period."; }
            return "No subsequent events recorded.";
        }
    }
}
