/*
 * Runs a fixed sequence of database and application health checks and turns each one into a
 * MelroliaHealthCheckResult row for display, plus a per-status summary of those rows. RunAllChecks
 * empties the schema caches, then calls Add once per check in a set order; Add runs the check with
 * one retry on transient connection failures, stamps the group, name, time and status text, and
 * turns any exception into an Error row carrying a logged support code. Most checks run one scalar
 * query and map the count to a status through Result, CountEquals or CountCheck. Schema lookups go
 * through lazily loaded caches of object names, columns and foreign keys, which all checks of one
 * run share and which are emptied at the start of a run and before every retry. A hand-built
 * relation list feeds one aggregate foreign-key check and also one row per relation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using App.Transfers.Views;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using Ui = Localization2.UiStrings;
using Msg = Messages.MessageTexts;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// فحوصات للعرض والتشخيص فقط.
    /// </summary>
    public sealed class SystemHealthCheckService
    {
        /// <summary>
        /// Created once per service instance in the constructor and used by every query and cache
        /// loader below.
        /// </summary>
        private readonly DatabaseAccess _db;
        private const string ServiceName = nameof(SystemHealthCheckService);
        public const string MispostedOpeningResultCheckName = "خلوّ القيود الافتتاحية من حسابات النتيجة (3 و4)";

        /// <summary>
        /// Every object name returned by the schema query, matched case-insensitively. Null means
        /// "not loaded yet": LoadSchemaObjects fills it on first use and ClearSchemaProbeCache
        /// resets it, so the cache lives for one run or until a retry.
        /// </summary>
        private HashSet<string> _allSchemaObjects;
        /// <summary>
        /// Subset of _allSchemaObjects whose reported type matched Ui.guq. It is loaded and cleared
        /// together with _allSchemaObjects and _views, and only _allSchemaObjects is tested for
        /// null.
        /// </summary>
        private HashSet<string> _baseTables;
        /// <summary>
        /// Subset of _allSchemaObjects whose reported type matched Ui.bns. CheckViews and
        /// CheckViewColumns read it through ViewExists.
        /// </summary>
        private HashSet<string> _views;
        /// <summary>
        /// Maps each object name to its set of column names, both compared case-insensitively. An
        /// object with no column rows has no entry, so ColumnExists returns false for it rather
        /// than throwing.
        /// </summary>
        private Dictionary<string, HashSet<string>> _columnsByObject;
        /// <summary>
        /// Composite keys of existing foreign keys, each built by BuildForeignKeyKey from child
        /// table, child column, parent table and parent column. Lookups must build the key the same
        /// way to match.
        /// </summary>
        private HashSet<string> _foreignKeys;

        /// <summary>
        /// Caches start null and are loaded on first use, so construction itself runs no query.
        /// </summary>
        public SystemHealthCheckService()
        {
            _db = new DatabaseAccess();
        }

        /// <summary>
        /// Builds the full list of result rows in call order. Each Add call appends one row whether
        /// the check returns a result, returns null or throws. So the list length equals the number
        /// of Add calls plus one per relation from GetRelations.
        /// </summary>
        public List<MelroliaHealthCheckResult> RunAllChecks()
        {
            // Drops caches left by an earlier run on the same instance, so schema changes made
            // since then are seen; without this, stale table, column and key sets would feed every
            // check below.
            ClearSchemaProbeCache();

            var rows = new List<MelroliaHealthCheckResult>();

            // The first argument is the group and the second the check name shown in the row. Add
            // writes both over whatever the check itself set, so these values decide the display.
            // The call order fixes both the row numbers and which check loads each cache first.
            Add(rows, Ui.ajQ(), Ui.egI(), CheckProgramVersionRow);
            Add(rows, Ui.ajQ(), Ui.goI(), CheckCoreTables);
            Add(rows, Ui.ajQ(), Ui.goi(), CheckVersionTable);
            Add(rows, Ui.ajQ(), Ui.goJ(), CheckDatabaseVersion);
            Add(rows, Ui.ajQ(), Ui.goj(), CheckAppVersionConsistency);
            Add(rows, Ui.ajQ(), Ui.goK(), CheckSchemaCompleteness);
            Add(rows, Ui.ajQ(), Ui.gok(), CheckVersionHistory);
            Add(rows, Ui.goL(), Ui.gol(), CheckRule01);
            Add(rows, Ui.goL(), Ui.goM(), CheckRule02);
            Add(rows, Ui.aHF(), Ui.gjV(), CheckRule03);
            // CheckMispostedOpeningResultEntries sets its own group and name inside Result. Add
            // overwrites them with the values passed here.
            Add(rows, Ui.aHF(), Ui.gif(), CheckMispostedOpeningResultEntries);
            Add(rows, Ui.aHF(), Ui.gom(), CheckRule04);
            Add(rows, Ui.fh(), Ui.goN(), CheckRule05);
            Add(rows, Ui.fh(), Ui.gon(), CheckRule06);
            Add(rows, Ui.Dm(), Ui.goO(), CheckRule07);
            Add(rows, Ui.Dm(), Ui.goo(), CheckRule08);
            Add(rows, Ui.Dm(), Ui.goP(), CheckRule09);
            Add(rows, Ui.Dm(), Ui.gop(), CheckSuspectMeasureBalances);
            Add(rows, Ui.Dm(), Ui.goQ(), CheckLegacyPackFactors);
            Add(rows, Ui.Dm(), Ui.goq(), CheckRule10);
            Add(rows, Ui.aHF(), Ui.goR(), CheckRule11);
            Add(rows, Ui.gor(), Ui.goS(), CheckRule12);
            Add(rows, Ui.gor(), Ui.gos(), CheckRule13);
            Add(rows, Ui.gor(), Ui.goT(), CheckRule14);
            Add(rows, Ui.gor(), Ui.got(), CheckRule15);
            Add(rows, Ui.bUe(), Ui.goU(), CheckRule16);
            Add(rows, Ui.bUe(), Ui.gou(), CheckRule17);
            Add(rows, Ui.bUe(), Ui.goV(), CheckRule18);
            Add(rows, Ui.arY(), Ui.gov(), CheckRule19);
            Add(rows, Ui.giR(), Ui.goW(), CheckRule20);
            Add(rows, Ui.gow(), Ui.goX(), CheckRule21);
            Add(rows, Ui.gox(), Ui.goY(), CheckBaseTables);
            Add(rows, Ui.gox(), Ui.goy(), CheckViews);
            Add(rows, Ui.gox(), Ui.goZ(), CheckRule22);
            Add(rows, Ui.gox(), Ui.goz(), CheckRule23);
            Add(rows, Ui.gox(), Ui.gPA(), CheckRule24);
            Add(rows, Ui.gox(), Ui.gPa(), CheckColumnIssues);
            Add(rows, Ui.gox(), Ui.gPB(), CheckRule25);
            Add(rows, Ui.gox(), Ui.gPb(), CheckRule26);
            Add(rows, Ui.gox(), Ui.gPC(), CheckRule27);
            Add(rows, Ui.gox(), Ui.gPc(), CheckViewsReadable);
            Add(rows, Ui.gox(), Ui.gPD(), CheckViewColumns);
            Add(rows, Ui.gPd(), Ui.gPE(), CheckRule28);
            Add(rows, Ui.gPd(), Ui.gPe(), CheckRule29);
            Add(rows, Ui.gPd(), Ui.gPF(), CheckMissingForeignKeys);
            // Inserts one row per relation from GetRelations at this point. Adding or removing a
            // relation therefore shifts the numbers of every row after it.
            AddRelationChecks(rows);
            Add(rows, Ui.gPf(), Ui.gPG(), CheckRule30);
            Add(rows, Ui.gPf(), Ui.gPg(), CheckRule31);
            Add(rows, Ui.gPf(), Ui.gPH(), CheckRule32);
            Add(rows, Ui.gPh(), Ui.gPI(), CheckRule33);
            Add(rows, Ui.gPh(), Ui.gPi(), CheckRule34);
            Add(rows, Ui.gPh(), Ui.gPJ(), CheckRule35);
            Add(rows, Ui.gPj(), Ui.gPK(), CheckRule36);
            Add(rows, Ui.gPj(), Ui.gPk(), CheckRule37);
            Add(rows, Ui.gPL(), Ui.gPl(), CheckRule38);
            Add(rows, Ui.gPL(), Ui.gPM(), CheckRule39);
            Add(rows, Ui.gPL(), Ui.gPm(), CheckRule40);
            Add(rows, Ui.gPL(), Ui.gPN(), CheckRule41);
            Add(rows, Ui.gPn(), Ui.gPO(), CheckRule42);
            Add(rows, Ui.gPn(), Ui.gPo(), CheckRule43);
            Add(rows, Ui.gPn(), Ui.gjw(), CheckRule44);
            Add(rows, Ui.gPn(), Ui.gjW(), CheckRule45);
            Add(rows, Ui.gPn(), Ui.gPP(), CheckRule46);
            Add(rows, Ui.gPp(), Ui.gPQ(), CheckRule47);
            Add(rows, Ui.gPp(), Ui.gPq(), CheckRule48);
            Add(rows, Ui.gPp(), Ui.gPR(), CheckRule49);
            Add(rows, Ui.gPp(), Ui.gPr(), CheckRule50);
            Add(rows, Ui.gPp(), Ui.gPS(), CheckRule51);
            Add(rows, Ui.gPs(), Ui.gPT(), CheckRule52);
            Add(rows, Ui.gPs(), Ui.gPt(), CheckRule53);
            Add(rows, Ui.gPU(), Ui.gPu(), CheckRule54);
            Add(rows, Ui.gPU(), Ui.gPV(), CheckRule55);
            Add(rows, Ui.gPU(), Ui.gPv(), CheckRule56);
            Add(rows, Ui.gPU(), Ui.gPW(), CheckRule57);
            Add(rows, Ui.gPU(), Ui.gPw(), CheckRule58);
            Add(rows, Ui.gPU(), Ui.gPX(), CheckRule59);
            Add(rows, Ui.gPU(), Ui.gPx(), CheckRule60);
            Add(rows, Ui.gPU(), Ui.gPY(), CheckRule61);
            Add(rows, Ui.gPy(), Ui.gPZ(), CheckRule62);
            Add(rows, Ui.gPy(), Ui.gPz(), CheckRule63);
            Add(rows, Ui.gpA(), Ui.gpa(), CheckRule64);
            Add(rows, Ui.gpA(), Ui.gpB(), CheckRule65);
            Add(rows, Ui.gpb(), Ui.gpC(), CheckRule66);
            Add(rows, Ui.gpb(), Ui.gpc(), CheckRule67);
            Add(rows, Ui.gpD(), Ui.gpd(), CheckRule68);
            Add(rows, Ui.gpE(), Ui.gpe(), CheckRule69);
            Add(rows, Ui.gpE(), Ui.gpF(), CheckRule70);
            Add(rows, Ui.gpE(), Ui.gpf(), CheckRule71);
            Add(rows, Ui.gpG(), Ui.gpg(), CheckRule72);
            Add(rows, Ui.gpG(), Ui.gpH(), CheckRule73);
            // CheckRule74 passes the same group and name into its own Result that are given here,
            // so the overwrite in Add leaves them unchanged.
            Add(rows, Ui.gPU(), Ui.gph(), CheckRule74);
            Add(rows, Ui.gox(), Ui.gpI(), CheckRule75);

            // Numbering happens only after every row exists, so relation rows and error rows get
            // consecutive 1-based numbers in list order; the first row gets No 1.
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].No = i + 1;
            }

            return rows;
        }

        /// <summary>
        /// Counts rows per status for a summary header. A null input gives a summary of zeros. A
        /// row whose status is none of the four listed values adds only to Total, so Total can
        /// exceed the sum of the other four.
        /// </summary>
        public MelroliaSystemHealthSummary BuildSummary(IEnumerable<MelroliaHealthCheckResult> rows)
        {
            // Materialising once means the source is enumerated a single time, even though the
            // list is scanned five times below.
            var list = rows?.ToList() ?? new List<MelroliaHealthCheckResult>();
            return new MelroliaSystemHealthSummary
            {
                Total = list.Count,
                Success = list.Count(x => x.Status == MelroliaHealthStatus.Success),
                Warning = list.Count(x => x.Status == MelroliaHealthStatus.Warning),
                Danger = list.Count(x => x.Status == MelroliaHealthStatus.Danger),
                Error = list.Count(x => x.Status == MelroliaHealthStatus.Error)
            };
        }

        /// <summary>
        /// Wraps one check so that a failing check can never stop the run. Whatever happens,
        /// exactly one row is appended for this groupName and checkName. The check's own group,
        /// name, time and status text are replaced so the row always matches this call.
        /// </summary>
        private void Add(List<MelroliaHealthCheckResult> rows, string groupName, string checkName, Func<MelroliaHealthCheckResult> check)
        {
            try
            {
                var result = RunCheckWithTransientDatabaseRetry(check);
                // A check that returns null is recorded as an Error row with count 0 instead of
                // leaving a gap in the list.
                if (result == null)
                {
                    result = Result(groupName, checkName, MelroliaHealthStatus.Error, 0, Ui.gpi(), Ui.gpJ());
                }

                result.GroupName = groupName;
                result.CheckName = checkName;
                // Stamped after the check has finished, so a slow check shows when it completed
                // rather than when its Result object was built.
                result.CheckedAt = DateTime.Now;
                // Recomputed from the final Status so the text stays consistent even if the status
                // was changed after Result created the object.
                result.StatusText = GetStatusText(result.Status);
                rows.Add(result);
            }
            catch (Exception ex)
            {
                // Reached for non-transient failures and for a second failure during the retry.
                // The exception is logged under the Database category, and the returned support
                // code is appended to the row details so the user can quote it.
                string supportCode = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Database, Ui.gpj(), null, Ui.gpK(), Ui.gpk(), Ui.gpL(), null, null, MelroliaErrorSeverity.Error);
                rows.Add(Result(groupName, checkName, MelroliaHealthStatus.Error, 0, Ui.gpl() + supportCode, Ui.gpM()));
            }
        }

        /// <summary>
        /// Gives a check exactly one extra attempt, and only when
        /// IsTransientDatabaseConnectionException accepts the exception. Any other exception, and
        /// any exception from the second attempt, propagates to Add. Checks that catch their own
        /// exceptions internally are never retried here.
        /// </summary>
        private MelroliaHealthCheckResult RunCheckWithTransientDatabaseRetry(Func<MelroliaHealthCheckResult> check)
        {
            try
            {
                return check();
            }
            catch (Exception ex) when (IsTransientDatabaseConnectionException(ex))
            {
                // Forces the retried check to reload table, column and key data over a fresh
                // connection instead of using anything gathered before the failure.
                ClearSchemaProbeCache();
                // Discards pooled MySQL connections so the second attempt does not pick up the
                // same broken pooled connection.
                MySqlConnection.ClearAllPools();
                // Blocks the calling thread for 150 ms before the second attempt.
                Thread.Sleep(150);
                return check();
            }
        }

        /// <summary>
        /// Walks the exception and its InnerException chain and returns true at the first
        /// transient-looking link. That is an IOException or SocketException at any depth, or a
        /// MySqlException whose message contains any of five Ui texts, ignoring case. For example,
        /// an outer exception wrapping a SocketException gives true. A MySqlException with none of
        /// those texts, and any other exception type, gives false.
        /// </summary>
        private static bool IsTransientDatabaseConnectionException(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is IOException || current is System.Net.Sockets.SocketException)
                {
                    return true;
                }

                if (current is MySqlException)
                {
                    // A null message is treated as empty so that IndexOf cannot throw.
                    string message = current.Message ?? string.Empty;
                    if (message.IndexOf(Ui.gpm(), StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf(Ui.gpN(), StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf(Ui.aUn(), StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf(Ui.aUO(), StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf(Ui.gpn(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Single factory for result rows. Null details, fix and technical text become empty
        /// strings, so display code does not receive null in these three fields. The group and
        /// check name passed by most callers are overwritten later in Add.
        /// </summary>
        private MelroliaHealthCheckResult Result(string groupName, string checkName, MelroliaHealthStatus status,
            long countValue, string details, string suggestedFix, string technicalDetails = null)
        {
            return new MelroliaHealthCheckResult
            {
                GroupName = groupName,
                CheckName = checkName,
                Status = status,
                StatusText = GetStatusText(status),
                CountValue = countValue,
                Details = details ?? string.Empty,
                SuggestedFix = suggestedFix ?? string.Empty,
                TechnicalDetails = technicalDetails ?? string.Empty,
                CheckedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Error and any status not listed here fall through to the default text.
        /// </summary>
        private string GetStatusText(MelroliaHealthStatus status)
        {
            switch (status)
            {
                case MelroliaHealthStatus.Success: return Ui.fHx();
                case MelroliaHealthStatus.Warning: return Ui.KA();
                case MelroliaHealthStatus.Danger: return Ui.Dzt();
                default: return Ui.ak();
            }
        }

        /// <summary>
        /// Succeeds only when the scalar equals expectedCount exactly; any other value is Danger
        /// with fix text Ui.gpO. For example, with expectedCount 1, both 0 and 2 are Danger, and
        /// the actual number is kept in CountValue.
        /// </summary>
        private MelroliaHealthCheckResult CountEquals(string sql, long expectedCount, string okDetails, string badDetails)
        {
            // ToLong turns a null or DBNull scalar into 0, so a query that returns no row counts
            // as 0.
            long count = ToLong(_db.ExecuteScalar(sql, null));
            bool ok = count == expectedCount;
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), ok ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                ok ? okDetails : badDetails,
                ok ? Ui.EmptyValueText() : Ui.gpO());
        }

        private MelroliaHealthCheckResult CheckProgramVersionRow()
        {
            // Requires the query's scalar to be exactly 1; zero rows and duplicates both fail.
            return CountEquals(Ui.tE(), 1, Ui.gVa(), Ui.gVB());
        }

        /// <summary>
        /// Tests each required name against every schema object and reports the names that are
        /// absent. Success carries the number of names checked. Danger carries the number missing,
        /// with their names joined in the technical details.
        /// </summary>
        private MelroliaHealthCheckResult CheckCoreTables()
        {
            string[] requiredTables =
            {
                Ui.BAc(), Ui.ceN(), Ui.BbI(), Ui.NP(), Ui.aEa(), Ui.cDZ(), Ui.lC(), Ui.Bav(), Ui.boc(),
                Ui.bkj(), Ui.Uj(), Ui.BJp(), Ui.Bjo(), Ui.Bjf(), Ui.bDj(), Ui.chB(), Ui.cFH(), Ui.cDY()
            };

            var missing = new List<string>();
            foreach (string table in requiredTables)
            {
                // SchemaObjectExists matches tables and views alike, so a view with a required
                // name satisfies this test.
                if (!SchemaObjectExists(table))
                {
                    missing.Add(table);
                }
            }

            if (missing.Count == 0)
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Success, requiredTables.Length, Ui.gpo(), Ui.EmptyValueText());
            }

            // For example, two absent names give CountValue 2 and a details text with the number 2
            // placed between Ui.gpP and Ui.gpp.
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Danger, missing.Count,
                Ui.gpP() + missing.Count + Ui.gpp(), Ui.gpQ(), string.Join(Ui.jw(), missing));
        }

        /// <summary>
        /// Delegates the probe to MelroliaDatabaseVersion.ProbeSchemaObjects and treats a null
        /// DescribeProblem result as no problem.
        /// </summary>
        private MelroliaHealthCheckResult CheckSchemaCompleteness()
        {
            MelroliaSchemaObjectsReport report = MelroliaDatabaseVersion.ProbeSchemaObjects(_db);
            string problem = report.DescribeProblem();

            if (problem == null)
            {
                // On success the count is the sum of actual tables, views and triggers found; on
                // failure the count is 0.
                return Result(
                    Ui.EmptyValueText(),
                    Ui.EmptyValueText(),
                    MelroliaHealthStatus.Success,
                    report.ActualTables + report.ActualViews + report.ActualTriggers,
                    Ui.gpq() + report.Describe(),
                    Ui.EmptyValueText());
            }

            return Result(
                Ui.EmptyValueText(),
                Ui.EmptyValueText(),
                MelroliaHealthStatus.Danger,
                0,
                problem,
                Ui.gJa(),
                Ui.gpR());
        }

        /// <summary>
        /// A missing history table is Danger, and the query is then skipped because it would fail.
        /// An existing but empty table is Warning, and any positive count is Success.
        /// </summary>
        private MelroliaHealthCheckResult CheckVersionHistory()
        {
            if (!SchemaObjectExists(Ui.eEl()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Danger, 0, Ui.gpr(), Ui.gpS(), Ui.eEl());
            }

            // Runs only after the existence check above, so this query never targets a missing
            // table.
            long count = ToLong(_db.ExecuteScalar(Ui.gps(), null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(),
                count > 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning,
                count,
                count > 0 ? Ui.gpt() : Ui.gpT(),
                count > 0 ? Ui.EmptyValueText() : Ui.gpU(),
                Ui.gpu());
        }

        /// <summary>
        /// CountValue doubles as a flag: 1 when the version table exists, 0 when it does not. The
        /// table name is always placed in the technical details.
        /// </summary>
        private MelroliaHealthCheckResult CheckVersionTable()
        {
            bool exists = SchemaObjectExists(Ui.eEK());
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(),
                exists ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger,
                exists ? 1 : 0,
                exists ? Ui.gpv() : Ui.gpV(),
                exists ? Ui.EmptyValueText() : Ui.gpS(),
                Ui.eEK());
        }

        /// <summary>
        /// The version table is checked before calling Evaluate. The states are then tested in
        /// order: not initialised with a blank version is Danger, not initialised with a version is
        /// Warning, an older database is Danger, and a newer one is Warning.
        /// </summary>
        private MelroliaHealthCheckResult CheckDatabaseVersion()
        {
            string appVersion = AppVersionInfo.Version;
            if (!SchemaObjectExists(Ui.eEK()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Danger, 0,
                    Ui.gpW() + appVersion + Ui.El(), Ui.gpw(), Ui.eEK());
            }

            // Exceptions here are logged and turned into an Error row inside this method, so they
            // never reach the retry in RunCheckWithTransientDatabaseRetry.
            try
            {
                // Only the applied version string is used; the second out value is discarded.
                MelroliaDatabaseVersionState state = MelroliaDatabaseVersion.Evaluate(_db, out string appliedVersion, out _);
                string version = appliedVersion;

                if (state == MelroliaDatabaseVersionState.NotInitialized && string.IsNullOrWhiteSpace(version))
                {
                    return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Danger, 0,
                        Ui.gpX() + appVersion + Ui.El(), Ui.gpw(), Ui.gpx());
                }

                if (state == MelroliaDatabaseVersionState.NotInitialized)
                {
                    return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0,
                        Ui.gpY() + appVersion + Ui.gpy() + version + Ui.eP(), Ui.gpZ(), Ui.gpz());
                }

                if (state == MelroliaDatabaseVersionState.DatabaseOlder)
                {
                    return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Danger, 0,
                        Ui.gQA() + version + Ui.gQa() + appVersion + Ui.eP(), Ui.gQB(), null);
                }

                if (state == MelroliaDatabaseVersionState.DatabaseNewer)
                {
                    return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0,
                        Ui.gQb() + version + Ui.gQa() + appVersion + Ui.eP(), Ui.gQC(), null);
                }

                // Any state not tested above is treated as matching and reported as Success.
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Success, 0,
                    Ui.gQc() + version + Ui.gQD() + appVersion + Ui.eP(), Ui.EmptyValueText());
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Ui.gQd(), null, Ui.gpK(), Ui.gQE() + appVersion + Ui.gQe(), Ui.gQF(), null, null, MelroliaErrorSeverity.Error);
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Error, 0,
                    Ui.gQf() + appVersion + Ui.eP(), Ui.gQG());
            }
        }

        private MelroliaHealthCheckResult CheckAppVersionConsistency()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Version assemblyVersion = assembly.GetName().Version;
            string fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            string informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            // The TryParse return values are ignored on purpose: a failed parse leaves the out
            // variable null, and the mismatch expression skips null versions.
            Version.TryParse(NormalizeVersionText(fileVersion), out Version parsedFileVersion);
            Version.TryParse(NormalizeVersionText(informationalVersion), out Version parsedInformationalVersion);

            // Either side differing is enough for a mismatch, and a null assembly version disables
            // both comparisons.
            bool mismatch =
                (parsedFileVersion != null && assemblyVersion != null && (parsedFileVersion.Major != assemblyVersion.Major || parsedFileVersion.Minor != assemblyVersion.Minor || parsedFileVersion.Build != assemblyVersion.Build)) ||
                (parsedInformationalVersion != null && assemblyVersion != null && (parsedInformationalVersion.Major != assemblyVersion.Major || parsedInformationalVersion.Minor != assemblyVersion.Minor || parsedInformationalVersion.Build != assemblyVersion.Build));

            if (mismatch)
            {
                return Result(
                    Ui.EmptyValueText(),
                    Ui.EmptyValueText(),
                    MelroliaHealthStatus.Warning,
                    0,
                    Ui.gQg(),
                    Ui.gQH(),
                    string.Concat(
                        Ui.gQh(),
                        assemblyVersion?.ToString(),
                        Ui.gQI(),
                        fileVersion ?? Ui.EmptyMarker(),
                        Ui.gQi(),
                        informationalVersion ?? Ui.EmptyMarker(),
                        Ui.gQJ()));
            }

            // The success text quotes AppVersionInfo.Version, not any of the three assembly values
            // compared above.
            return Result(
                Ui.EmptyValueText(),
                Ui.EmptyValueText(),
                MelroliaHealthStatus.Success,
                0,
                Ui.gQj() + AppVersionInfo.Version + Ui.eP(),
                Ui.EmptyValueText());
        }

        /// <summary>
        /// Null becomes an empty string, which Version.TryParse rejects, so an absent attribute is
        /// simply not compared.
        /// </summary>
        private static string NormalizeVersionText(string versionText)
        {
            return (versionText ?? string.Empty).Trim();
        }

        /// <summary>
        /// Typical rule check: the query counts offending rows, zero is Success and anything else
        /// is Danger with a fix text. A query error propagates to Add, which records an Error row.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule01()
        {
            string sql = Ui.gQK();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gQL() : Ui.gQk(), count == 0 ? Ui.EmptyValueText() : Ui.gQl(), Ui.gQM());
        }

        /// <summary>
        /// Inverted rule: at least one row is required, and zero gives a Warning rather than
        /// Danger.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule02()
        {
            string sql = Ui.gQm();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count > 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning, count,
                count > 0 ? Ui.gQn() : Ui.gQN(), count > 0 ? Ui.EmptyValueText() : Ui.gQO(), Ui.gQo());
        }

        /// <summary>
        /// Same zero-is-success rule as CheckRule01, but without technical details.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule03()
        {
            string sql = Ui.gQP();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gML() : Ui.gMl(), count == 0 ? Ui.EmptyValueText() : Ui.gQp());
        }

        private MelroliaHealthCheckResult CheckRule12()
        {
            string sql = Ui.gQQ();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gQR() : Ui.gQq(), count == 0 ? Ui.EmptyValueText() : Ui.gQr(), Ui.gQS());
        }

        private MelroliaHealthCheckResult CheckRule04()
        {
            string sql = Ui.gQs();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gQt() : Ui.gQT(), count == 0 ? Ui.EmptyValueText() : Ui.gQU(), Ui.gQu());
        }

        private MelroliaHealthCheckResult CheckRule05()
        {
            string sql = Ui.gQV();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gQW() : Ui.gQv(), count == 0 ? Ui.EmptyValueText() : Ui.gQw(), Ui.gQX());
        }

        /// <summary>
        /// A nonzero count here is only a Warning, not Danger.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule06()
        {
            string sql = Ui.gQx();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning, count,
                count == 0 ? Ui.gQy() : Ui.gQY(), count == 0 ? Ui.EmptyValueText() : Ui.gQZ());
        }

        private MelroliaHealthCheckResult CheckRule07()
        {
            string sql = Ui.gQz();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gqa() : Ui.gqA(), count == 0 ? Ui.EmptyValueText() : Ui.gqB(), Ui.gqb());
        }

        private MelroliaHealthCheckResult CheckRule08()
        {
            string sql = Ui.gqC();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gqD() : Ui.gqc(), count == 0 ? Ui.EmptyValueText() : Ui.gqd(), Ui.gqE());
        }

        /// <summary>
        /// Zero is Success; any other count is only a Warning.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule09()
        {
            string sql = Ui.gqe();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning, count,
                count == 0 ? Ui.gqf() : Ui.gqF(), count == 0 ? Ui.EmptyValueText() : Ui.gqG());
        }

        private MelroliaHealthCheckResult CheckRule11()
        {
            // The number 75 is spliced into both the query and the technical text, so changing one
            // copy without the other makes the shown text disagree with what was queried.
            string sql = Ui.gqg() + 75 + Ui.gqH();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gqI() : Ui.gqh(), count == 0 ? Ui.EmptyValueText() : Ui.gqi(), Ui.gqJ() + 75 + Ui.gqj());
        }

        private MelroliaHealthCheckResult CheckRule10()
        {
            // The integers 0, 3, 4 and 5 are joined into one text and spliced into the query
            // between Ui.gqK and a closing fragment; the query therefore depends on this exact
            // list.
            string typeList = string.Join(Ui.ld(), new[] { 0, 3, 4, 5 });
            string sql = Ui.gqK() + typeList + Ui.mc();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gqL() : Ui.gqk(), count == 0 ? Ui.EmptyValueText() : Ui.gql());
        }

        /// <summary>
        /// Both objects must exist before the query runs. Otherwise the check returns a Warning
        /// with count 0 instead of letting the query fail and become an Error row.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule13()
        {
            if (!SchemaObjectExists(Ui.cFd()) || !SchemaObjectExists(Ui.cFc()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.gqM(), Ui.gqm());
            }

            string sql = Ui.gqN();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gqO() : Ui.gqn(), count == 0 ? Ui.EmptyValueText() : Ui.gqo(), Ui.gqP());
        }

        /// <summary>
        /// Guard on the single object Ui.cFd, with the same Warning and count 0 as the guard in
        /// CheckRule15.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule14()
        {
            if (!SchemaObjectExists(Ui.cFd()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.gNE(), Ui.gqp());
            }

            string sql = Ui.gqQ();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gqR() : Ui.gqq(), count == 0 ? Ui.EmptyValueText() : Ui.gqr(), Ui.gqS());
        }

        private MelroliaHealthCheckResult CheckRule15()
        {
            if (!SchemaObjectExists(Ui.cFd()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.gNE(), Ui.gqp());
            }

            string sql = Ui.gqs();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gqt() : Ui.gqT(), count == 0 ? Ui.EmptyValueText() : Ui.gqU(), Ui.gqu());
        }

        /// <summary>
        /// Runs two scalars: one text value and one count. Success needs a positive count and a
        /// text that starts with Ui.EUF, ignoring case. The text fetched is echoed in the technical
        /// details either way.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule16()
        {
            if (!SchemaObjectExists(Ui.cDY()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.gqV(), Ui.gqv(), Ui.cDY());
            }

            string textSql = Ui.gqW();
            // Convert.ToString returns an empty string for a null scalar, so StartsWith below
            // cannot throw and simply fails the test.
            string text = Convert.ToString(_db.ExecuteScalar(textSql, null));
            string countSql = Ui.gqw();
            long count = ToLong(_db.ExecuteScalar(countSql, null));
            bool ok = count > 0 && text.StartsWith(Ui.EUF(), StringComparison.OrdinalIgnoreCase);
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), ok ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning, count,
                ok ? Ui.gqx() : Ui.gqX(), ok ? Ui.EmptyValueText() : Ui.gqY(), Ui.gqy() + text + Ui.EU());
        }

        private MelroliaHealthCheckResult CheckRule17()
        {
            if (!SchemaObjectExists(Ui.cDY()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.gqV(), Ui.gqv(), Ui.cDY());
            }

            string sql = Ui.gqZ();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 0 ? Ui.gRA() : Ui.gqz(), count == 0 ? Ui.EmptyValueText() : Ui.gRa(), Ui.gRB());
        }

        /// <summary>
        /// A missing table is Danger here, unlike most guards, which return Warning. An empty table
        /// is Warning, and any rows give Success.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule18()
        {
            if (!SchemaObjectExists(Ui.cFH()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Danger, 0, Ui.gRb(), Ui.gpS());
            }

            long count = ToLong(_db.ExecuteScalar(Ui.gRC(), null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count > 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning, count,
                count > 0 ? Ui.gRD() : Ui.gRc(), count > 0 ? Ui.EmptyValueText() : Ui.gRd());
        }

        /// <summary>
        /// Zero is Success; any other count is only a Warning.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule19()
        {
            string sql = Ui.gRE();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning, count,
                count == 0 ? Ui.gRF() : Ui.gRe(), count == 0 ? Ui.EmptyValueText() : Ui.gRf(), Ui.gRG());
        }

        /// <summary>
        /// Tries a primary query first. If it throws for any reason, a fallback query is tried. If
        /// that also throws, the check reports Success with count 0. Because every exception is
        /// caught here, transient failures are not retried by Add.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule20()
        {
            long count;
            try
            {
                count = ToLong(_db.ExecuteScalar(Ui.gRg(), null));
            }
            catch (Exception)
            {
                long fallbackCount;
                try
                {
                    fallbackCount = ToLong(_db.ExecuteScalar(Ui.gRH(), null));
                }
                catch (Exception)
                {
                    // Both queries failing is reported as Success, not Error.
                    return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Success, 0, Ui.gRh(), Ui.EmptyValueText());
                }

                // The fallback result uses Warning for a nonzero count, while the primary result
                // below uses Error.
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), fallbackCount == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning, fallbackCount,
                    fallbackCount == 0 ? Ui.gRi() : Ui.gRI(), fallbackCount == 0 ? Ui.EmptyValueText() : Ui.gRJ(), Ui.gRj());
            }

            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Error, count,
                count == 0 ? Ui.gRk() : Ui.gRK(), count == 0 ? Ui.EmptyValueText() : Ui.gRL(), Ui.gRl());
        }

        /// <summary>
        /// The table is checked first so the query does not run against a missing table; nonzero
        /// counts are Warnings.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule21()
        {
            if (!SchemaObjectExists(Ui.ceq()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.gRM(), Ui.gRm(), Ui.ceq());
            }

            string sql = Ui.gRN();
            long count = ToLong(_db.ExecuteScalar(sql, null));
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning, count,
                count == 0 ? Ui.gRO() : Ui.gRn(), count == 0 ? Ui.EmptyValueText() : Ui.gRo(), Ui.gRP());
        }

        /// <summary>
        /// Shorthand used by CountCheck, CheckRelation and the rules that need a raw count.
        /// </summary>
        private long ExecuteCount(string sql)
        {
            return ToLong(_db.ExecuteScalar(sql, null));
        }

        /// <summary>
        /// Wraps the name in Ui.BhO and replaces every Ui.BhO inside it with Ui.bOW. A null name
        /// becomes an empty name between the two delimiters.
        /// </summary>
        private string QuoteIdentifier(string identifier)
        {
            return Ui.BhO() + (identifier ?? string.Empty).Replace(Ui.BhO(), Ui.bOW()) + Ui.BhO();
        }

        /// <summary>
        /// Generic zero-is-success check. The caller chooses the failure status, and the fix text
        /// is filled in only when the count is nonzero.
        /// </summary>
        private MelroliaHealthCheckResult CountCheck(string okDetails, string badDetails, string fix, string sql, MelroliaHealthStatus failStatus, string technicalDetails = null)
        {
            long count = ExecuteCount(sql);
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 0 ? MelroliaHealthStatus.Success : failStatus, count,
                count == 0 ? okDetails : badDetails,
                count == 0 ? Ui.EmptyValueText() : fix,
                technicalDetails);
        }

        /// <summary>
        /// Tests every name in KnownMelroliaBaseTables against the base-table set only, so a view
        /// with a listed name counts as missing. Missing tables give a Warning with their names in
        /// the technical details.
        /// </summary>
        private MelroliaHealthCheckResult CheckBaseTables()
        {
            List<string> missing = KnownMelroliaBaseTables.Where(IsMissingBaseTable).ToList();
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(),
                missing.Count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning, missing.Count,
                missing.Count == 0 ? Ui.gRQ() + KnownMelroliaBaseTables.Length + Ui.gRq() : Ui.gRp() + missing.Count + Ui.gpp(),
                missing.Count == 0 ? Ui.EmptyValueText() : Ui.gRR() + KnownMelroliaBaseTables.Length + Ui.gRr(),
                string.Join(Ui.jw(), missing));
        }

        /// <summary>
        /// Same pattern as CheckBaseTables, against KnownMelroliaViews and the view set only.
        /// </summary>
        private MelroliaHealthCheckResult CheckViews()
        {
            List<string> missing = KnownMelroliaViews.Where(IsMissingView).ToList();
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(),
                missing.Count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning, missing.Count,
                missing.Count == 0 ? Ui.gRs() + KnownMelroliaViews.Length + Ui.gRq() : Ui.gRS() + missing.Count + Ui.gpp(),
                missing.Count == 0 ? Ui.EmptyValueText() : Ui.gRR() + KnownMelroliaViews.Length + Ui.gRT(),
                string.Join(Ui.jw(), missing));
        }

        /// <summary>
        /// CountCheck wrappers differ only in their texts, their query and whether a nonzero count
        /// means Warning or Danger.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule22()
        {
            string sql = Ui.gRt();
            return CountCheck(Ui.gRU(), Ui.gRu(), Ui.gRV(), sql, MelroliaHealthStatus.Warning, Ui.gRv());
        }

        private MelroliaHealthCheckResult CheckRule23()
        {
            string sql = Ui.gRW();
            return CountCheck(Ui.gRw(), Ui.gRX(), Ui.gRx(), sql, MelroliaHealthStatus.Danger, Ui.gRY());
        }

        private MelroliaHealthCheckResult CheckRule24()
        {
            string sql = Ui.gRy();
            return CountCheck(Ui.gRZ(), Ui.gRz(), Ui.grA(), sql, MelroliaHealthStatus.Warning, Ui.gra());
        }

        /// <summary>
        /// Lists offending columns from one query. CountValue is the full row count, while the
        /// technical text shows at most 20 formatted rows plus the number left out. For example, 27
        /// rows give 20 lines followed by Ui.gre and 7. A null table counts as 0 and gives Success.
        /// </summary>
        private MelroliaHealthCheckResult CheckColumnIssues()
        {
            DataTable table = _db.GetData(Ui.grB(), null);
            long count = table?.Rows.Count ?? 0;
            if (count == 0)
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Success, 0, Ui.grb(), string.Empty);
            }

            var lines = new List<string>();
            if (table != null)
            {
                foreach (DataRow row in table.Rows)
                {
                    string tableName = Convert.ToString(row[Ui.grC()]);
                    string columnName = Convert.ToString(row[Ui.grc()]);
                    string detail1 = Convert.ToString(row[Ui.grD()]);
                    string detail2 = Convert.ToString(row[Ui.grd()]);
                    string detail3 = Convert.ToString(row[Ui.grE()]);
                    lines.Add(tableName + Ui.El() + columnName + Ui.Er() + detail3 + Ui.jw() + detail1 + Ui.Lu() + detail2 + Ui.EU());
                    // The limit is checked after adding a line, so exactly 20 lines are kept when
                    // more rows exist.
                    if (lines.Count >= 20)
                    {
                        break;
                    }
                }
            }

            string technical = string.Join(Ui.Lh(), lines);
            // Only when rows were cut off is the remainder count appended.
            if (count > lines.Count)
            {
                technical = technical + Ui.gre() + (count - lines.Count);
            }

            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, count,
                Ui.grF() + count + Ui.gpp(), Ui.grf(), technical);
        }

        private MelroliaHealthCheckResult CheckRule25()
        {
            string sql = Ui.grG();
            return CountCheck(Ui.grg(), Ui.grH(), Ui.grh(), sql, MelroliaHealthStatus.Danger, Ui.grI());
        }

        private MelroliaHealthCheckResult CheckRule26()
        {
            string sql = Ui.gri();
            return CountCheck(Ui.grJ(), Ui.grj(), Ui.grK(), sql, MelroliaHealthStatus.Warning, Ui.grk());
        }

        private MelroliaHealthCheckResult CheckRule27()
        {
            string sql = Ui.grL();
            return CountCheck(Ui.grl(), Ui.grM(), Ui.grm(), sql, MelroliaHealthStatus.Warning);
        }

        /// <summary>
        /// Lists the views and then reads each one with its own query. Any exception marks that
        /// view as broken, and the first error message is kept. Because each failure is caught
        /// here, one bad view does not stop the rest and the loop is never retried by Add.
        /// </summary>
        private MelroliaHealthCheckResult CheckViewsReadable()
        {
            DataTable views = _db.GetData(Ui.grN(), null);
            var broken = new List<string>();
            string firstError = null;
            foreach (DataRow row in views.Rows)
            {
                string viewName = Convert.ToString(row[Ui.grC()]);
                // Rows with a blank name are skipped rather than producing a query with an empty
                // identifier.
                if (string.IsNullOrWhiteSpace(viewName))
                {
                    continue;
                }

                try
                {
                    // The returned data is discarded; only whether the query throws matters.
                    _db.GetData(Ui.ceA() + QuoteIdentifier(viewName) + Ui.grn(), null);
                }
                catch (Exception ex)
                {
                    broken.Add(viewName);
                    if (firstError == null)
                    {
                        firstError = viewName + Ui.KC() + ex.Message;
                    }
                }
            }

            if (broken.Count > 0)
            {
                // Logged once per run, listing every broken view and the first error.
                MelroliaErrorHandling.LogError(
                    Ui.grO() + broken.Count + Ui.bdF() + string.Join(Ui.jw(), broken) + Ui.gro() + (firstError ?? Ui.EmptyMarker()),
                    MelroliaErrorCategory.Database, Ui.grP(), null, Ui.gpK(), Ui.dXp() + broken.Count + Ui.grp());
            }

            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(),
                broken.Count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, broken.Count,
                broken.Count == 0 ? Ui.grq() : Ui.grQ() + broken.Count + Ui.gpp(),
                broken.Count == 0 ? Ui.EmptyValueText() : Ui.grR(),
                broken.Count == 0 ? null : string.Join(Ui.jw(), broken.Take(20)) + Ui.gro() + (firstError ?? Ui.EmptyMarker()));
        }

        private MelroliaHealthCheckResult CheckRule28()
        {
            string sql = Ui.grr();
            return CountCheck(Ui.grS(), Ui.grs(), Ui.grT(), sql, MelroliaHealthStatus.Warning, Ui.grt());
        }

        private MelroliaHealthCheckResult CheckRule29()
        {
            string sql = Ui.grU();
            return CountCheck(Ui.gru(), Ui.grV(), Ui.grv(), sql, MelroliaHealthStatus.Danger, Ui.grW());
        }

        /// <summary>
        /// Counts relations whose two tables and two columns all exist but which have no matching
        /// foreign key. Relations with a missing table or column are left out of this count; their
        /// own rows from CheckRelation report them.
        /// </summary>
        private MelroliaHealthCheckResult CheckMissingForeignKeys()
        {
            int notCreated = 0;
            foreach (ForeignKeyRelation relation in GetRelations())
            {
                if (SchemaObjectExists(relation.ChildTable) && SchemaObjectExists(relation.ParentTable)
                    && ColumnExists(relation.ChildTable, relation.ChildColumn) && ColumnExists(relation.ParentTable, relation.ParentColumn)
                    && !ForeignKeyExists(relation.ChildTable, relation.ChildColumn, relation.ParentTable, relation.ParentColumn))
                {
                    notCreated++;
                }
            }

            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(),
                notCreated == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning,
                notCreated,
                notCreated == 0 ? Ui.grX() : Ui.grw(),
                notCreated == 0 ? Ui.EmptyValueText() : Ui.grx());
        }

        /// <summary>
        /// Each relation gets its own Add call, so it has its own retry, error isolation and row.
        /// Its group is Ui.grY and its name is the relation caption.
        /// </summary>
        private void AddRelationChecks(List<MelroliaHealthCheckResult> rows)
        {
            foreach (ForeignKeyRelation relation in GetRelations())
            {
                // The foreach variable is scoped to each iteration, so every lambda captures its
                // own relation; Add also invokes it immediately.
                Add(rows, Ui.grY(), relation.Caption, () => CheckRelation(relation));
            }
        }

        /// <summary>
        /// Decides in order: a missing table gives Warning, then a missing column gives Warning.
        /// Next, orphan child rows are counted. Orphans give Danger for a critical relation and
        /// Warning otherwise, with a details text saying whether the constraint exists. No orphans
        /// but no constraint gives Warning; otherwise Success. For example, a critical relation
        /// with 3 orphans and an existing key gives Danger, count 3, details Ui.gSE followed by
        /// Ui.gSF.
        /// </summary>
        private MelroliaHealthCheckResult CheckRelation(ForeignKeyRelation relation)
        {
            string technical = relation.ChildTable + Ui.El() + relation.ChildColumn + Ui.gry() + relation.ParentTable + Ui.El() + relation.ParentColumn;
            if (!SchemaObjectExists(relation.ChildTable) || !SchemaObjectExists(relation.ParentTable))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.grZ(), Ui.grz(), technical);
            }

            if (!ColumnExists(relation.ChildTable, relation.ChildColumn) || !ColumnExists(relation.ParentTable, relation.ParentColumn))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.gSA(), Ui.gSa(), technical);
            }

            // Looked up before the orphan query so that the orphan message can say whether a
            // constraint is already in place.
            bool exists = ForeignKeyExists(relation.ChildTable, relation.ChildColumn, relation.ParentTable, relation.ParentColumn);
            // Built from Ui fragments and quoted identifiers; the parent and child columns each
            // appear twice in the text.
            string sql =
                Ui.cea() + QuoteIdentifier(relation.ChildTable) +
                Ui.gSB() + QuoteIdentifier(relation.ParentTable) +
                Ui.gSb() + QuoteIdentifier(relation.ParentColumn) +
                Ui.gSC() + QuoteIdentifier(relation.ChildColumn) +
                Ui.gSc() + QuoteIdentifier(relation.ChildColumn) +
                Ui.gSD() + QuoteIdentifier(relation.ParentColumn) +
                Ui.gSd();
            long missingCount = ExecuteCount(sql);

            if (missingCount > 0)
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(),
                    relation.Critical ? MelroliaHealthStatus.Danger : MelroliaHealthStatus.Warning,
                    missingCount,
                    Ui.gSE() + (exists ? Ui.gSF() : Ui.gSe()),
                    Ui.gSf(),
                    technical);
            }

            // A relation with clean data but no declared key is still only a Warning.
            if (!exists)
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.gSG(), Ui.gSg(), technical);
            }

            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Success, 0, Ui.gSH(), Ui.EmptyValueText(), technical);
        }

        /// <summary>
        /// Builds a new list on every call; it is called twice per run, by CheckMissingForeignKeys
        /// and by AddRelationChecks. The entry order fixes the order of the relation rows. The last
        /// argument of each entry sets Critical, which decides Danger or Warning for orphans.
        /// </summary>
        private List<ForeignKeyRelation> GetRelations()
        {
            var relations = new List<ForeignKeyRelation>();
            // Child and parent table are the same here, so this relation points a column of a
            // table at another column of that same table.
            AddRelation(relations, Ui.BAc(), Ui.CPR(), Ui.BAc(), Ui.ey(), Ui.gSh(), true);
            AddRelation(relations, Ui.BAc(), Ui.CPv(), Ui.ceN(), Ui.CPv(), Ui.gSI(), true);
            AddRelation(relations, Ui.Uj(), Ui.ceL(), Ui.BJp(), Ui.ceL(), Ui.gSi(), true);
            AddRelation(relations, Ui.Bjf(), Ui.ceL(), Ui.BJp(), Ui.ceL(), Ui.gSJ(), true);
            AddRelation(relations, Ui.Bjo(), Ui.tt(), Ui.Uj(), Ui.tt(), Ui.gSj(), true);
            AddRelation(relations, Ui.aEa(), Ui.tt(), Ui.Uj(), Ui.tt(), Ui.gSK(), true);
            AddRelation(relations, Ui.aEa(), Ui.gC(), Ui.bDj(), Ui.gC(), Ui.gSk(), true);
            AddRelation(relations, Ui.cDZ(), Ui.aEb(), Ui.aEa(), Ui.aEb(), Ui.gSL(), true);
            AddRelation(relations, Ui.cDZ(), Ui.BFe(), Ui.BAc(), Ui.ey(), Ui.gSl(), true);
            // False marks a non-critical relation: orphan rows in it give only a Warning.
            AddRelation(relations, Ui.cDZ(), Ui.adK(), Ui.BjN(), Ui.adj(), Ui.gSM(), false);
            AddRelation(relations, Ui.cDY(), Ui.cED(), Ui.cDZ(), Ui.cED(), Ui.gSm(), true);
            AddRelation(relations, Ui.BbI(), Ui.Bxx(), Ui.BAc(), Ui.ey(), Ui.gSN(), true);
            AddRelation(relations, Ui.BbI(), Ui.GNQ(), Ui.BAc(), Ui.ey(), Ui.gSn(), false);
            AddRelation(relations, Ui.BbI(), Ui.adj(), Ui.BjN(), Ui.adj(), Ui.gSO(), false);
            AddRelation(relations, Ui.BbI(), Ui.tt(), Ui.Uj(), Ui.tt(), Ui.gSo(), true);
            AddRelation(relations, Ui.BbI(), Ui.gC(), Ui.bDj(), Ui.gC(), Ui.gSP(), true);
            AddRelation(relations, Ui.BbI(), Ui.iO(), Ui.BBS(), Ui.iO(), Ui.gSp(), false);
            AddRelation(relations, Ui.NP(), Ui.mG(), Ui.BbI(), Ui.mG(), Ui.gSQ(), true);
            AddRelation(relations, Ui.NP(), Ui.UnitIdField(), Ui.Bav(), Ui.UnitIdField(), Ui.gSq(), true);
            AddRelation(relations, Ui.NP(), Ui.hW(), Ui.boc(), Ui.hW(), Ui.gSR(), false);
            AddRelation(relations, Ui.lC(), Ui.Bze(), Ui.bod(), Ui.Bze(), Ui.gSr(), false);
            AddRelation(relations, Ui.Bav(), Ui.bot(), Ui.lC(), Ui.bot(), Ui.gSS(), true);
            AddRelation(relations, Ui.Bav(), Ui.boR(), Ui.boD(), Ui.boR(), Ui.gSs(), true);
            AddRelation(relations, Ui.bkj(), Ui.UnitIdField(), Ui.Bav(), Ui.UnitIdField(), Ui.gST(), true);
            AddRelation(relations, Ui.bkj(), Ui.hW(), Ui.boc(), Ui.hW(), Ui.gSt(), true);
            AddRelation(relations, Ui.bkj(), Ui.mG(), Ui.BbI(), Ui.mG(), Ui.gSU(), false);
            AddRelation(relations, Ui.bkj(), Ui.cVi(), Ui.NP(), Ui.adF(), Ui.gSu(), false);
            AddRelation(relations, Ui.bkj(), Ui.tt(), Ui.Uj(), Ui.tt(), Ui.gSV(), false);
            AddRelation(relations, Ui.bkj(), Ui.adj(), Ui.BjN(), Ui.adj(), Ui.gSv(), false);
            AddRelation(relations, Ui.cFc(), Ui.UnitIdField(), Ui.Bav(), Ui.UnitIdField(), Ui.gSW(), true);
            AddRelation(relations, Ui.cFc(), Ui.hW(), Ui.boc(), Ui.hW(), Ui.gSw(), true);
            AddRelation(relations, Ui.cFd(), Ui.cFD(), Ui.cFc(), Ui.cFD(), Ui.gSX(), true);
            AddRelation(relations, Ui.cFd(), Ui.UnitIdField(), Ui.Bav(), Ui.UnitIdField(), Ui.gSx(), true);
            AddRelation(relations, Ui.cFd(), Ui.hW(), Ui.boc(), Ui.hW(), Ui.gSY(), true);
            AddRelation(relations, Ui.cFd(), Ui.tt(), Ui.Uj(), Ui.tt(), Ui.gSy(), false);
            AddRelation(relations, Ui.ceq(), Ui.UnitIdField(), Ui.Bav(), Ui.UnitIdField(), Ui.gSZ(), true);
            AddRelation(relations, Ui.ceq(), Ui.hW(), Ui.boc(), Ui.hW(), Ui.gSz(), true);
            AddRelation(relations, Ui.ceR(), Ui.bot(), Ui.lC(), Ui.bot(), Ui.gsA(), true);
            AddRelation(relations, Ui.ceR(), Ui.gsa(), Ui.BAc(), Ui.ey(), Ui.gsB(), false);
            AddRelation(relations, Ui.ceR(), Ui.gsb(), Ui.BAc(), Ui.ey(), Ui.gsC(), false);
            AddRelation(relations, Ui.ceT(), Ui.BbX(), Ui.Bav(), Ui.UnitIdField(), Ui.gsc(), true);
            AddRelation(relations, Ui.ceU(), Ui.cet(), Ui.ceT(), Ui.cet(), Ui.gsD(), true);
            AddRelation(relations, Ui.ceU(), Ui.Bbx(), Ui.Bav(), Ui.UnitIdField(), Ui.gsd(), true);
            AddRelation(relations, Ui.bBp(), Ui.EqT(), Ui.BAc(), Ui.ey(), Ui.gsE(), true);
            AddRelation(relations, Ui.bBp(), Ui.tt(), Ui.Uj(), Ui.tt(), Ui.gse(), true);
            AddRelation(relations, Ui.bBp(), Ui.gC(), Ui.bDj(), Ui.gC(), Ui.gsF(), true);
            AddRelation(relations, Ui.cDu(), Ui.cbx(), Ui.bBp(), Ui.cbx(), Ui.gsf(), true);
            AddRelation(relations, Ui.cDu(), Ui.CUp(), Ui.BAc(), Ui.ey(), Ui.gsG(), true);
            AddRelation(relations, Ui.cCl(), Ui.gsg(), Ui.boc(), Ui.hW(), Ui.gsH(), true);
            AddRelation(relations, Ui.cCl(), Ui.gsh(), Ui.boc(), Ui.hW(), Ui.gsI(), false);
            AddRelation(relations, Ui.cCl(), Ui.bEm(), Ui.Uj(), Ui.tt(), Ui.gsi(), true);
            AddRelation(relations, Ui.cCl(), Ui.gC(), Ui.bDj(), Ui.gC(), Ui.gsJ(), true);
            AddRelation(relations, Ui.cdb(), Ui.cdZ(), Ui.cCl(), Ui.cdZ(), Ui.gsj(), true);
            AddRelation(relations, Ui.cdb(), Ui.bot(), Ui.lC(), Ui.bot(), Ui.gsK(), true);
            AddRelation(relations, Ui.cdb(), Ui.UnitIdField(), Ui.Bav(), Ui.UnitIdField(), Ui.gsk(), true);
            AddRelation(relations, Ui.ceW(), Ui.UnitIdField(), Ui.Bav(), Ui.UnitIdField(), Ui.gsL(), false);
            AddRelation(relations, Ui.ceW(), Ui.cev(), Ui.ceV(), Ui.cev(), Ui.gsl(), false);
            AddRelation(relations, Ui.edA(), Ui.cev(), Ui.ceV(), Ui.cev(), Ui.gsM(), false);
            AddRelation(relations, Ui.edA(), Ui.tt(), Ui.Uj(), Ui.tt(), Ui.gsm(), false);
            AddRelation(relations, Ui.edB(), Ui.fsm(), Ui.edA(), Ui.fsm(), Ui.gsN(), false);
            AddRelation(relations, Ui.edB(), Ui.bot(), Ui.lC(), Ui.bot(), Ui.gsn(), false);
            AddRelation(relations, Ui.edB(), Ui.UnitIdField(), Ui.Bav(), Ui.UnitIdField(), Ui.gsO(), false);
            return relations;
        }

        /// <summary>
        /// Appends one relation. childColumn is matched against parentColumn, and caption becomes
        /// the row's check name.
        /// </summary>
        private void AddRelation(List<ForeignKeyRelation> relations, string childTable, string childColumn, string parentTable, string parentColumn, string caption, bool critical)
        {
            relations.Add(new ForeignKeyRelation
            {
                ChildTable = childTable,
                ChildColumn = childColumn,
                ParentTable = parentTable,
                ParentColumn = parentColumn,
                Caption = caption,
                Critical = critical
            });
        }

        /// <summary>
        /// Without the column the query cannot run, so a Warning is returned instead. Otherwise any
        /// nonzero count is Danger.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule30()
        {
            if (!ColumnExists(Ui.Uj(), Ui.BKK()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.gso(), Ui.gsP(), Ui.gsp());
            }

            return CountCheck(Ui.gsQ(), Ui.gsq(), Ui.gsR(), Ui.gsr(), MelroliaHealthStatus.Danger, Ui.gsp());
        }

        /// <summary>
        /// At least one row is required; an empty result is Danger, as is a missing table.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule31()
        {
            if (!SchemaObjectExists(Ui.Uj()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Danger, 0, Ui.gsS(), Ui.gss(), Ui.Uj());
            }

            long count = ExecuteCount(Ui.gsT());
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count > 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count > 0 ? Ui.gsU() : Ui.gst(), count > 0 ? Ui.EmptyValueText() : Ui.gsu());
        }

        /// <summary>
        /// All three prerequisites must exist, otherwise the check returns a Warning and skips the
        /// query.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule32()
        {
            if (!SchemaObjectExists(Ui.Uj()) || !SchemaObjectExists(Ui.BJp()) || !ColumnExists(Ui.Uj(), Ui.ceL()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.gsV(), Ui.gsv());
            }

            return CountCheck(Ui.gsW(), Ui.gsw(), Ui.gsX(), Ui.gsx(), MelroliaHealthStatus.Danger, Ui.gsY());
        }

        /// <summary>
        /// Exactly one row is required; for example, 0 or 2 both give Danger.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule33()
        {
            if (!SchemaObjectExists(Ui.BBS()) || !ColumnExists(Ui.BBS(), Ui.bPU()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Warning, 0, Ui.gsy(), Ui.gsZ());
            }

            long count = ExecuteCount(Ui.gsz());
            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), count == 1 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, count,
                count == 1 ? Ui.gTa() : Ui.gTA(), count == 1 ? Ui.EmptyValueText() : Ui.gTB(), Ui.gTb());
        }

        private MelroliaHealthCheckResult CheckRule34()
        {
            // No schema guard: if an object the query uses is missing, the query throws and Add
            // records an Error row, retrying only for transient failures.
            return CountCheck(Ui.gTC(), Ui.gTc(), Ui.gTD(), Ui.gTd(), MelroliaHealthStatus.Danger, Ui.gTE());
        }

        private MelroliaHealthCheckResult CheckRule35()
        {
            return CountCheck(Ui.gTe(), Ui.gTF(), Ui.gTf(), Ui.gTG(), MelroliaHealthStatus.Warning, Ui.gTg());
        }

        private MelroliaHealthCheckResult CheckRule36()
        {
            return CountCheck(Ui.gTH(), Ui.gTh(), Ui.gTI(), Ui.gTi(), MelroliaHealthStatus.Danger, Ui.gTJ());
        }

        private MelroliaHealthCheckResult CheckRule37()
        {
            // This wrapper and several below pass no technical details, so that field stays empty.
            return CountCheck(Ui.gTj(), Ui.gTK(), Ui.gTk(), Ui.gTL(), MelroliaHealthStatus.Danger);
        }

        private MelroliaHealthCheckResult CheckRule38()
        {
            return CountCheck(Ui.gTl(), Ui.gTM(), Ui.gTm(), Ui.gTN(), MelroliaHealthStatus.Danger, Ui.gTn());
        }

        private MelroliaHealthCheckResult CheckRule39()
        {
            return CountCheck(Ui.gTO(), Ui.gTo(), Ui.gTP(), Ui.gTp(), MelroliaHealthStatus.Danger, Ui.gTQ());
        }

        private MelroliaHealthCheckResult CheckRule40()
        {
            return CountCheck(Ui.gTq(), Ui.gTR(), Ui.gTr(), Ui.gTS(), MelroliaHealthStatus.Danger, Ui.gTs());
        }

        private MelroliaHealthCheckResult CheckRule41()
        {
            return CountCheck(Ui.gTT(), Ui.gTt(), Ui.gTU(), Ui.gTu(), MelroliaHealthStatus.Warning);
        }

        private MelroliaHealthCheckResult CheckRule42()
        {
            return CountCheck(Ui.gMn(), Ui.gTV(), Ui.gTv(), Ui.gTW(), MelroliaHealthStatus.Danger);
        }

        private MelroliaHealthCheckResult CheckRule43()
        {
            return CountCheck(Ui.gTw(), Ui.gTX(), Ui.gTx(), Ui.gTY(), MelroliaHealthStatus.Danger, Ui.gTy());
        }

        private MelroliaHealthCheckResult CheckRule44()
        {
            return CountCheck(Ui.gTZ(), Ui.gTz(), Ui.gtA(), Ui.gta(), MelroliaHealthStatus.Warning);
        }

        private MelroliaHealthCheckResult CheckRule45()
        {
            return CountCheck(Ui.gmg(), Ui.gmf(), Ui.gtB(), Ui.gtb(), MelroliaHealthStatus.Warning);
        }

        private MelroliaHealthCheckResult CheckRule46()
        {
            return CountCheck(Ui.gtC(), Ui.gtc(), Ui.gtD(), Ui.gtd(), MelroliaHealthStatus.Danger, Ui.gtE());
        }

        private MelroliaHealthCheckResult CheckRule47()
        {
            return CountCheck(Ui.gte(), Ui.gtF(), Ui.gtf(), Ui.gtG(), MelroliaHealthStatus.Danger, Ui.gtg());
        }

        private MelroliaHealthCheckResult CheckRule48()
        {
            return CountCheck(Ui.gmk(), Ui.gtH(), Ui.gth(), Ui.gtI(), MelroliaHealthStatus.Danger, Ui.gti());
        }

        private MelroliaHealthCheckResult CheckRule49()
        {
            return CountCheck(Ui.gNo(), Ui.gNP(), Ui.gtJ(), Ui.gtj(), MelroliaHealthStatus.Warning);
        }

        private MelroliaHealthCheckResult CheckRule50()
        {
            return CountCheck(Ui.gNR(), Ui.gtK(), Ui.gtk(), Ui.gtL(), MelroliaHealthStatus.Warning, Ui.gtl());
        }

        private MelroliaHealthCheckResult CheckRule51()
        {
            return CountCheck(Ui.gtM(), Ui.gtm(), Ui.gtN(), Ui.gtn(), MelroliaHealthStatus.Warning);
        }

        private MelroliaHealthCheckResult CheckRule52()
        {
            return CountCheck(Ui.gtO(), Ui.gto(), Ui.gtP(), Ui.gtp(), MelroliaHealthStatus.Warning);
        }

        private MelroliaHealthCheckResult CheckRule53()
        {
            return CountCheck(Ui.gtQ(), Ui.gtq(), Ui.gtR(), Ui.gtr(), MelroliaHealthStatus.Danger, Ui.gtS());
        }

        private MelroliaHealthCheckResult CheckRule54()
        {
            return CountCheck(Ui.gts(), Ui.gtT(), Ui.gtt(), Ui.gtU(), MelroliaHealthStatus.Danger, Ui.gtu());
        }

        private MelroliaHealthCheckResult CheckRule55()
        {
            return CountCheck(Ui.gtV(), Ui.gtv(), Ui.gtW(), Ui.gtw(), MelroliaHealthStatus.Danger, Ui.gtX());
        }

        private MelroliaHealthCheckResult CheckRule56()
        {
            return CountCheck(Ui.gtx(), Ui.gtY(), Ui.gty(), Ui.gtZ(), MelroliaHealthStatus.Warning);
        }

        private MelroliaHealthCheckResult CheckRule57()
        {
            return CountCheck(Ui.gtz(), Ui.gUA(), Ui.gUa(), Ui.gUB(), MelroliaHealthStatus.Warning, Ui.gUb());
        }

        private MelroliaHealthCheckResult CheckRule58()
        {
            return CountCheck(Ui.gUC(), Ui.gUc(), Ui.gUD(), Ui.gUd(), MelroliaHealthStatus.Danger, Ui.gUE());
        }

        private MelroliaHealthCheckResult CheckRule59()
        {
            return CountCheck(Ui.gUe(), Ui.gUF(), Ui.gUf(), Ui.gUG(), MelroliaHealthStatus.Warning, Ui.gUg());
        }

        private MelroliaHealthCheckResult CheckRule60()
        {
            return CountCheck(Ui.gUH(), Ui.gUh(), Ui.gUI(), Ui.gUi(), MelroliaHealthStatus.Warning, Ui.gUJ());
        }

        private MelroliaHealthCheckResult CheckRule61()
        {
            return CountCheck(Ui.gUj(), Ui.gUK(), Ui.gUk(), Ui.gUL(), MelroliaHealthStatus.Warning, Ui.gUl());
        }

        private MelroliaHealthCheckResult CheckRule62()
        {
            return CountCheck(Ui.gUM(), Ui.gUm(), Ui.gUN(), Ui.gUn(), MelroliaHealthStatus.Danger, Ui.gUO());
        }

        private MelroliaHealthCheckResult CheckRule63()
        {
            // The technical details hold the object name Ui.cFd rather than a separate text.
            return CountCheck(Ui.gNi(), Ui.gNh(), Ui.gUo(), Ui.gUP(), MelroliaHealthStatus.Warning, Ui.cFd());
        }

        private MelroliaHealthCheckResult CheckRule64()
        {
            return CountCheck(Ui.gUp(), Ui.gUQ(), Ui.gUq(), Ui.gUR(), MelroliaHealthStatus.Danger, Ui.gUr());
        }

        private MelroliaHealthCheckResult CheckRule65()
        {
            return CountCheck(Ui.gUS(), Ui.gUs(), Ui.gUT(), Ui.gUt(), MelroliaHealthStatus.Danger, Ui.gUU());
        }

        private MelroliaHealthCheckResult CheckRule66()
        {
            return CountCheck(Ui.gUu(), Ui.gUV(), Ui.gUv(), Ui.gUW(), MelroliaHealthStatus.Warning, Ui.gUw());
        }

        private MelroliaHealthCheckResult CheckRule67()
        {
            return CountCheck(Ui.gUX(), Ui.gUx(), Ui.gUY(), Ui.gUy(), MelroliaHealthStatus.Warning, Ui.gUZ());
        }

        private MelroliaHealthCheckResult CheckRule68()
        {
            return CountCheck(Ui.gUz(), Ui.guA(), Ui.gua(), Ui.guB(), MelroliaHealthStatus.Warning);
        }

        private MelroliaHealthCheckResult CheckRule69()
        {
            return CountCheck(Ui.gub(), Ui.guC(), Ui.guc(), Ui.guD(), MelroliaHealthStatus.Warning);
        }

        private MelroliaHealthCheckResult CheckRule70()
        {
            return CountCheck(Ui.gud(), Ui.guE(), Ui.gue(), Ui.guF(), MelroliaHealthStatus.Warning, Ui.guf());
        }

        private MelroliaHealthCheckResult CheckRule71()
        {
            return CountCheck(Ui.guG(), Ui.gug(), Ui.guH(), Ui.guh(), MelroliaHealthStatus.Warning);
        }

        private MelroliaHealthCheckResult CheckRule72()
        {
            return CountCheck(Ui.guI(), Ui.gui(), Ui.guJ(), Ui.guj(), MelroliaHealthStatus.Warning);
        }

        private MelroliaHealthCheckResult CheckRule73()
        {
            return CountCheck(Ui.guK(), Ui.guk(), Ui.guL(), Ui.gul(), MelroliaHealthStatus.Danger, Ui.guM());
        }

        /// <summary>
        /// First requires Ui.eep to exist as a view. Then each expected column name is tested
        /// against the column cache for that view. Missing names give Danger, listed after Ui.gcd
        /// in the technical details.
        /// </summary>
        private MelroliaHealthCheckResult CheckViewColumns()
        {
            if (!ViewExists(Ui.eep()))
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Danger, 0, Ui.gum(), Ui.guN(), Ui.eep());
            }

            // IsMissingViewColumn always looks up columns of Ui.eep, so this list is only
            // meaningful for that view.
            List<string> missing = new[]
            {
                Ui.mG(), Ui.mg(), Ui.mi(), Ui.mr(), Ui.mO(), Ui.mp(), Ui.ey(), Ui.aa(), Ui.tt(), Ui.tr(),
                Ui.iO(), Ui.io(), Ui.nD(), Ui.adj(), Ui.btw(), Ui.GNQ(), Ui.gC(), Ui.eN(), Ui.nI(), Ui.nj(),
                Ui.ni(), Ui.nJ(), Ui.ng(), Ui.nh(), Ui.adF(), Ui.UnitIdField(), Ui.bot(), Ui.ItemCodeField(), Ui.MZ(), Ui.boR(),
                Ui.ItemNameField(), Ui.Bze(), Ui.mf(), Ui.QuantityField(), Ui.PriceField(), Ui.aEX(), Ui.DiscountField(), Ui.TotalField(), Ui.aEY(), Ui.IF(),
                Ui.aEy(), Ui.ma(), Ui.aEz(), Ui.hW(), Ui.Xo(), Ui.bAb(), Ui.IE(), Ui.cYt()
            }.Where(IsMissingViewColumn).ToList();

            if (missing.Count == 0)
            {
                return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Success, 0, Ui.gun(), Ui.EmptyValueText(), Ui.eep());
            }

            return Result(Ui.EmptyValueText(), Ui.EmptyValueText(), MelroliaHealthStatus.Danger, missing.Count,
                Ui.guO() + missing.Count + Ui.guo(), Ui.guP(), Ui.gcd() + string.Join(Ui.jw(), missing));
        }

        #region فحوصات مساعدة

        /// <summary>
        /// Null names are looked up as empty strings. The loader skips blank names, so such a
        /// lookup returns false.
        /// </summary>
        private bool BaseTableExists(string name)
        {
            LoadSchemaObjects();
            return _baseTables.Contains(name ?? string.Empty);
        }

        private bool ViewExists(string name)
        {
            LoadSchemaObjects();
            return _views.Contains(name ?? string.Empty);
        }

        /// <summary>
        /// Loads the column cache on first use; an unknown object and an unknown column both give
        /// false.
        /// </summary>
        private bool ColumnExists(string objectName, string columnName)
        {
            LoadColumns();
            if (_columnsByObject.TryGetValue(objectName ?? string.Empty, out HashSet<string> columns))
            {
                return columns.Contains(columnName ?? string.Empty);
            }

            return false;
        }

        /// <summary>
        /// Matches all four parts exactly, ignoring case, after building the key the same way
        /// LoadForeignKeys did.
        /// </summary>
        private bool ForeignKeyExists(string childTable, string childColumn, string parentTable, string parentColumn)
        {
            LoadForeignKeys();
            return _foreignKeys.Contains(BuildForeignKeyKey(childTable, childColumn, parentTable, parentColumn));
        }

        /// <summary>
        /// Matches any object type (table, view or other), unlike BaseTableExists and ViewExists.
        /// </summary>
        private bool SchemaObjectExists(string name)
        {
            LoadSchemaObjects();
            return _allSchemaObjects.Contains(name ?? string.Empty);
        }

        /// <summary>
        /// Runs one query and fills all three name sets. The fields are assigned only after the
        /// loop ends, so an exception mid-load leaves the cache null and the next call queries
        /// again. Objects of any other type go only into the full set.
        /// </summary>
        private void LoadSchemaObjects()
        {
            if (_allSchemaObjects != null)
            {
                return;
            }

            DataTable table = _db.GetData(Ui.gup(), null);
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var baseTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var views = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in table.Rows)
            {
                string name = Convert.ToString(row[Ui.grC()]);
                string type = Convert.ToString(row[Ui.guQ()]);
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                all.Add(name);
                if (string.Equals(type, Ui.guq(), StringComparison.OrdinalIgnoreCase))
                {
                    baseTables.Add(name);
                }
                else if (string.Equals(type, Ui.bns(), StringComparison.OrdinalIgnoreCase))
                {
                    views.Add(name);
                }
            }

            _allSchemaObjects = all;
            _baseTables = baseTables;
            _views = views;
        }

        /// <summary>
        /// One query for every object's columns, grouped by object name. Rows with a blank object
        /// or column name are skipped. Like the other loaders, it assigns the field only when
        /// finished.
        /// </summary>
        private void LoadColumns()
        {
            if (_columnsByObject != null)
            {
                return;
            }

            DataTable table = _db.GetData(Ui.guR(), null);
            var columnsByObject = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in table.Rows)
            {
                string objectName = Convert.ToString(row[Ui.grC()]);
                string columnName = Convert.ToString(row[Ui.grc()]);
                if (string.IsNullOrWhiteSpace(objectName) || string.IsNullOrWhiteSpace(columnName))
                {
                    continue;
                }

                if (!columnsByObject.TryGetValue(objectName, out HashSet<string> columns))
                {
                    columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    columnsByObject[objectName] = columns;
                }

                columns.Add(columnName);
            }

            _columnsByObject = columnsByObject;
        }

        /// <summary>
        /// Unlike the other loaders, it skips no rows: null parts become empty strings inside the
        /// key.
        /// </summary>
        private void LoadForeignKeys()
        {
            if (_foreignKeys != null)
            {
                return;
            }

            DataTable table = _db.GetData(Ui.gur(), null);
            var foreignKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in table.Rows)
            {
                foreignKeys.Add(BuildForeignKeyKey(
                    Convert.ToString(row[Ui.grC()]),
                    Convert.ToString(row[Ui.grc()]),
                    Convert.ToString(row[Ui.guS()]),
                    Convert.ToString(row[Ui.gus()])));
            }

            _foreignKeys = foreignKeys;
        }

        /// <summary>
        /// Joins the four parts with Ui.guT. Null parts become empty so the key always has four
        /// slots.
        /// </summary>
        private static string BuildForeignKeyKey(string childTable, string childColumn, string parentTable, string parentColumn)
        {
            return string.Join(Ui.guT(), new[] { childTable ?? string.Empty, childColumn ?? string.Empty, parentTable ?? string.Empty, parentColumn ?? string.Empty });
        }

        /// <summary>
        /// The count is formatted into the failure text with string.Format. Unlike CountCheck, the
        /// fix text is returned even when the count is zero.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule74()
        {
            long count = ToLong(_db.ExecuteScalar(Ui.gut(), null));
            return Result(Ui.gPU(), Ui.gph(), count == 0 ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Warning, count,
                count == 0 ? Ui.guu() : string.Format(Ui.guU(), count), Ui.guV(), Ui.guv());
        }

        /// <summary>
        /// Both columns must exist on Ui.BbI. CountValue is 1 as a flag when either is missing and
        /// 0 otherwise, and the fix text is always set.
        /// </summary>
        private MelroliaHealthCheckResult CheckRule75()
        {
            bool firstColumn = ColumnExists(Ui.BbI(), Ui.guW());
            bool secondColumn = ColumnExists(Ui.BbI(), Ui.guw());
            bool ok = firstColumn && secondColumn;
            return Result(Ui.gox(), Ui.gpI(), ok ? MelroliaHealthStatus.Success : MelroliaHealthStatus.Danger, ok ? 0 : 1,
                ok ? Ui.gux() : Ui.guX(), Ui.guY(), Ui.guy());
        }

        /// <summary>
        /// Resets all five caches to null so the next lookup reloads them; RunAllChecks calls it at
        /// the start of a run, and the retry path calls it before a second attempt.
        /// </summary>
        private void ClearSchemaProbeCache()
        {
            _allSchemaObjects = null;
            _baseTables = null;
            _views = null;
            _columnsByObject = null;
            _foreignKeys = null;
        }

        /// <summary>
        /// Converts a scalar to long, returning 0 for null, DBNull and any value it cannot read as
        /// a number. Integers up to 32 bits convert directly. A ulong above long.MaxValue is
        /// clamped to long.MaxValue. Decimal, double and float are truncated toward zero, so 12.9
        /// gives 12 and -12.9 gives -12. Strings are parsed, first with the invariant culture and
        /// then with the current culture.
        /// </summary>
        private long ToLong(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            if (value is long longValue) return longValue;
            if (value is int || value is short || value is byte || value is sbyte || value is uint || value is ushort)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            // For example, ulong.MaxValue becomes long.MaxValue instead of wrapping to a negative
            // number.
            if (value is ulong ulongValue) return ulongValue <= long.MaxValue ? (long)ulongValue : long.MaxValue;
            if (value is decimal || value is double || value is float)
            {
                decimal d = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                // Clamps decimals outside the long range before decimal.ToInt64, which would
                // otherwise throw.
                if (d < long.MinValue) return long.MinValue;
                if (d > long.MaxValue) return long.MaxValue;
                return decimal.ToInt64(decimal.Truncate(d));
            }
            // NumberStyles.Any with the invariant culture accepts group separators and surrounding
            // spaces, so "1,234" gives 1234.
            if (long.TryParse(Convert.ToString(value), NumberStyles.Any, CultureInfo.InvariantCulture, out long parsedNumber)) return parsedNumber;
            if (long.TryParse(Convert.ToString(value), out parsedNumber)) return parsedNumber;
            return 0;
        }

        /// <summary>
        /// Delegates the search to OpeningBalanceJournalService.InspectMispostedOpeningEntries. An
        /// empty result is Success. Otherwise the details hold one line per entry, formatted from
        /// its RegHeadCode, FiscalYearName, ResultLineCount and ResultNetCreditMinusDebit, and the
        /// technical text lists each RegHeadID.
        /// </summary>
        private MelroliaHealthCheckResult CheckMispostedOpeningResultEntries()
        {
            List<OpeningBalanceJournalService.MispostedOpeningEntryInfo> misposted = OpeningBalanceJournalService.InspectMispostedOpeningEntries(_db, null);
            if (misposted.Count == 0)
            {
                return Result(Ui.aHF(), Ui.gif(), MelroliaHealthStatus.Success, 0, Ui.guZ(), string.Empty, Ui.guz());
            }

            string details = string.Join(Environment.NewLine, misposted.Select(x =>
                string.Format(Msg.lV(), x.RegHeadCode, x.FiscalYearName, x.ResultLineCount, x.ResultNetCreditMinusDebit)));

            return Result(
                Ui.aHF(),
                Ui.gif(),
                MelroliaHealthStatus.Danger,
                misposted.Count,
                details,
                Ui.gVA(),
                string.Join(Ui.jw(), misposted.Select(x => Msg.lv() + x.RegHeadID)));
        }

        /// <summary>
        /// Static list built once when the type initialises. CheckBaseTables compares it
        /// case-insensitively against the base-table cache, and its length appears in that check's
        /// messages.
        /// </summary>
        private static readonly string[] KnownMelroliaBaseTables = new[]
        {
            Ui.bPP(), Ui.cfU(), Ui.bLw(), Ui.ceN(), Ui.BAc(), Ui.cfV(), Ui.cfs(), Ui.cFH(), Ui.iR(), Ui.BjN(),
            Ui.BBS(), Ui.ayP(), Ui.bKX(), Ui.chb(), Ui.aZe(), Ui.Cor(), Ui.bYS(), Ui.cCe(), Ui.cfm(), Ui.cfN(),
            Ui.CLM(), Ui.cfo(), Ui.cfO(), Ui.CJs(), Ui.CWj(), Ui.bLa(), Ui.cdV(), Ui.CMA(), Ui.CMX(), Ui.cCH(),
            Ui.ccA(), Ui.cFV(), Ui.cFX(), Ui.eEm(), Ui.eEl(), Ui.eEK(), Ui.ceX(), Ui.Bzi(), Ui.Cqt(), Ui.bpB(),
            Ui.bDj(), Ui.cfW(), Ui.bJM(), Ui.cGD(), Ui.ceY(), Ui.edo(), Ui.edR(), Ui.cDS(), Ui.cDr(), Ui.cDs(),
            Ui.Bzo(), Ui.Byo(), Ui.cDP(), Ui.eEa(), Ui.bRt(), Ui.bPo(), Ui.NP(), Ui.BbI(), Ui.ceR(), Ui.edT(),
            Ui.cFd(), Ui.cFc(), Ui.ceU(), Ui.ceT(), Ui.eDr(), Ui.BBI(), Ui.bBL(), Ui.eDP(), Ui.edU(), Ui.ceS(),
            Ui.ceW(), Ui.cFf(), Ui.cFe(), Ui.cep(), Ui.bod(), Ui.lC(), Ui.ceq(), Ui.Bav(), Ui.bkj(), Ui.ceo(),
            Ui.cey(), Ui.cFb(), Ui.cFa(), Ui.cez(), Ui.BAK(), Ui.bqq(), Ui.cfY(), Ui.cfx(), Ui.cDZ(), Ui.cDY(),
            Ui.aEa(), Ui.cfZ(), Ui.cfz(), Ui.cFi(), Ui.cFM(), Ui.cFN(), Ui.cFO(), Ui.cFL(), Ui.cFk(), Ui.cFj(),
            Ui.Bjf(), Ui.BjK(), Ui.BJp(), Ui.cDu(), Ui.bBp(), Ui.ceV(), Ui.edB(), Ui.edA(), Ui.cCl(), Ui.cdb(),
            Ui.cGC(), Ui.boc(), Ui.chB(), Ui.eEb(), Ui.boD(), Ui.Bjo(), Ui.Uj(), Ui.ceM(), Ui.bYJ(), Ui.bYr(),
            Ui.cfg(), Ui.cfD(), Ui.cfe(), Ui.cff(), Ui.cfC(), Ui.cfh(), Ui.cfE(), Ui.cen(), Ui.cGa(), Ui.cDR(),
            Ui.ces(), Ui.cfp(), Ui.cfq(), Ui.cfP(), Ui.cfM(), Ui.cfL(), Ui.cfK(), Ui.cfr(), Ui.cFW(), Ui.bAl(),
            Ui.cfw(), Ui.cFP(), Ui.cFQ(), Ui.cFR(), Ui.cFS(), Ui.cFT(), Ui.cFU(), Ui.cFY(), Ui.cFy(), Ui.cfa(),
            Ui.cFz(), Ui.cfi(), Ui.cGE(), Ui.cGd(), Ui.CqT(), Ui.cFh()
        };

        /// <summary>
        /// Static list of expected views; CheckViews compares it against the view cache and quotes
        /// its length.
        /// </summary>
        private static readonly string[] KnownMelroliaViews = new[]
        {
            Ui.eer(), Ui.eex(), Ui.ees(), Ui.eet(), Ui.eeu(), Ui.eev(), Ui.eew(), Ui.eeK(), Ui.eel(), Ui.eem(),
            Ui.een(), Ui.eeo(), Ui.eez(), Ui.eey(), Ui.eep(), Ui.eFa(), Ui.eFb(), Ui.eeq(), Ui.eFc(), Ui.eFd()
        };

        /// <summary>
        /// Delegates to MeasureStockText.InspectSuspectBalances with a fixed date argument and
        /// writes one details line per returned row. Any row gives a Warning, and the fix text is
        /// returned even on success.
        /// </summary>
        private MelroliaHealthCheckResult CheckSuspectMeasureBalances()
        {
            DataTable suspects = MeasureStockText.InspectSuspectBalances(new DateTime(2026, 10, 5));
            string details = string.Join(Environment.NewLine, suspects.Rows.Cast<DataRow>().Select(r =>
                r[Ui.aDq()]?.ToString() + Ui.LB() + r[Ui.iBO()]?.ToString() + Msg.lU() + r[Ui.KQa()]?.ToString() + Msg.lu() + r[Ui.KQB()]?.ToString() + Ui.LB() + r[Ui.EHu()]?.ToString() + Ui.LB() + r[Ui.KQb()]?.ToString()));
            return Result(Ui.Dm(), Ui.gVb(), suspects.Rows.Count > 0 ? MelroliaHealthStatus.Warning : MelroliaHealthStatus.Success, suspects.Rows.Count,
                suspects.Rows.Count > 0 ? details : Ui.gVC(),
                Ui.gVc(),
                null);
        }

        private MelroliaHealthCheckResult CheckLegacyPackFactors()
        {
            DataTable factors = MeasureStockText.InspectLegacyPackFactors();
            // Converts each cell with the invariant culture and formats it through
            // MeasureCalculator.FormatNumber, so the numbers in the details use its formatting.
            Func<object, string> formatValue = value => MeasureCalculator.FormatNumber(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
            string details = string.Join(Environment.NewLine, factors.Rows.Cast<DataRow>().Select(r =>
                r[Ui.aDq()]?.ToString() + Ui.LB() + r[Ui.KQe()]?.ToString() + Ui.LK() + formatValue(r[Ui.KQF()]) + Ui.FieldSeparator() + r[Ui.iBO()]?.ToString() + Ui.LK() + formatValue(r[Ui.KQf()]) + Msg.lW() + formatValue(r[Ui.KQG()]) + Ui.LB() + r[Ui.KQg()]?.ToString()));
            // Any row gives a Warning with one line per row. The fix text Ui.gVE is returned even
            // on success.
            return Result(Ui.Dm(), Ui.gVD(), factors.Rows.Count > 0 ? MelroliaHealthStatus.Warning : MelroliaHealthStatus.Success, factors.Rows.Count,
                factors.Rows.Count > 0 ? details : Ui.gVd(),
                Ui.gVE(),
                null);
        }

        /// <summary>
        /// Method-group predicates used by the Where calls in CheckBaseTables, CheckViews and
        /// CheckViewColumns.
        /// </summary>
        private bool IsMissingBaseTable(string t)
        {
            return !BaseTableExists(t);
        }

        private bool IsMissingView(string v)
        {
            return !ViewExists(v);
        }

        /// <summary>
        /// Always tests the view Ui.eep, matching CheckViewColumns.
        /// </summary>
        private bool IsMissingViewColumn(string c)
        {
            return !ColumnExists(Ui.eep(), c);
        }

        #endregion
    }
}
