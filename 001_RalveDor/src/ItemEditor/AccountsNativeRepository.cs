/*
 * Reads and writes the accounts table for the native accounts page and maps reader rows straight
 * into WPF-native models. The listing methods build one WHERE clause from the search text, the
 * family-visibility filter and the party-isolation filter. They then add select fragments that
 * depend on which optional columns a schema probe reports. Saving takes a lock on its own
 * connection and runs code resolution, validation, insert or update (with a subtree move when the
 * parent changes) in one `DatabaseAccess.InTransaction` call. After that call returns it marks the
 * accounts cache dirty, writes audit entries and posts the opening balance of a new account.
 * Deletion runs its guards and the delete in one transaction and then settles the former parent.
 * The converters at the bottom turn DBNull and unparsable values into 0, empty, false or null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using AccountModels;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.Accounts.WpfNative;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace ItemEditor
{
    /// <summary>
    /// Data layer of the native accounts page: lookups, statistics, listing /
    /// search / paging, editor models, save (insert / update / move) and delete
    /// over the <c>accounts</c> table. Everything returns WPF-native models so
    /// the page never has to map DataRows itself.
    /// </summary>
    internal sealed class AccountsNativeRepository
    {
        /// <summary>
        /// Evaluated on every access, so each connection reads `DbPath` from the settings store
        /// again and normalizes it. A changed setting is used by the next connection opened.
        /// </summary>
        private string ConnectionString =>
            MelroliaDbConnectionTuner.Normalize(global::App.AppSettingsStore.Default.DbPath);

        // ─────────────────────────────────────────────────────────
        // Common filters
        // ─────────────────────────────────────────────────────────
        private static string FamilyStubVisibilityWhere(string tableAlias, bool showSystemFamiliesOverride, int parentId = 0)
        {
            // With the override on there is no visibility filter at all, so every family shows
            // whatever the parent id is.
            if (showSystemFamiliesOverride) return string.Empty;
            // A positive parent id goes to the keeping variant as a one-element array. Zero or a
            // negative id uses the plain clause.
            string clause = parentId > 0
                ? ChartFamilyService.SqlVisibilityClauseKeeping(tableAlias, new[] { parentId })
                : ChartFamilyService.SqlVisibilityClause(tableAlias);
            // A clause equal to the `Czl` text counts as "no filter" and becomes empty. Callers
            // therefore only need to test `Length > 0`.
            return clause == Localization2.UiStrings.Czl() ? string.Empty : clause;
        }

        /// <summary>Combines the main search condition with the family-stub and
        /// party-isolation filters into one WHERE clause. Returns empty when no
        /// filter is active.</summary>
        private static string PrependWhereLikeFamily(string existingMainWhere, bool showSystemFamiliesOverride)
        {
            // Parts are collected in a fixed order: the wrapped main condition, then the family
            // clause, then the party clause. Each part is added only when non-empty.
            List<string> bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(existingMainWhere))
            {
                // The caller's condition is placed between the `lf` and `EU` fragments before it
                // is joined with the other filters. Whitespace-only input is skipped.
                bits.Add(Localization2.UiStrings.lf() + existingMainWhere + Localization2.UiStrings.EU());
            }
            // The family filter uses the `bFP` table alias and parent id 0, so only the plain
            // visibility clause can apply here.
            string fam = FamilyStubVisibilityWhere(Localization2.UiStrings.bFP(), showSystemFamiliesOverride, 0);
            if (fam.Length > 0) bits.Add(fam);
            // A `DatabaseAccess` is opened only to build the party-isolation clause and is
            // disposed straight away. That clause uses the same `bFP` alias as the family clause.
            using (DatabaseAccess db = new DatabaseAccess())
            {
                string party = global::RalveDor.Account.BuildPartnerPartyIsolationClause(db, Localization2.UiStrings.bFP());
                if (!string.IsNullOrWhiteSpace(party)) bits.Add(party);
            }
            // With nothing to filter the result is empty, so callers can append it to their SQL
            // unconditionally.
            if (bits.Count == 0) return string.Empty;
            // Example: a search condition plus a family clause gives `cNp` + wrapped search +
            // `axl` + family clause + `FieldSeparator`.
            return Localization2.UiStrings.cNp()
                + string.Join(Localization2.UiStrings.axl(), bits)
                + Localization2.UiStrings.FieldSeparator();
        }

        // ─────────────────────────────────────────────────────────
        // Optional-column probes
        // ─────────────────────────────────────────────────────────
        private static bool HasDefaultCostCenterColumn()
        {
            // Asks the schema cache whether table `BAc` has column `BhT`. The answer picks the
            // cost-center select fragment and decides whether INSERT and UPDATE include that
            // column.
            return ColumnExists(null, Localization2.UiStrings.BAc(), Localization2.UiStrings.BhT());
        }

        private static string DefaultCostCenterSelect()
        {
            // Returns `ImJ` when the column exists, otherwise `Imi`. In both cases `ReadRow` reads
            // the column through `ReadOptionalColumn`, which yields empty when the reader lacks
            // it.
            return HasDefaultCostCenterColumn() ? Localization2.UiStrings.ImJ() : Localization2.UiStrings.Imi();
        }

        private static bool HasUasFamilyColumn()
        {
            // The same probe against table `BAc` for column `CPW`. It gates the family select
            // fragment, the family stamping on insert and update, and the family activation check
            // in `ValidateSave`.
            return ColumnExists(null, Localization2.UiStrings.BAc(), Localization2.UiStrings.CPW());
        }

        private static string UasFamilySelect()
        {
            // Returns `ImK` when the family column exists, otherwise `Imj`.
            return HasUasFamilyColumn() ? Localization2.UiStrings.ImK() : Localization2.UiStrings.Imj();
        }

        private static bool RelatedPartyColumnsSupported()
        {
            // Nothing here is cached: each call opens and disposes its own `DatabaseAccess` and
            // asks `RelatedPartyService` again.
            using (DatabaseAccess db = new DatabaseAccess())
            {
                return RelatedPartyService.IsSupported(db);
            }
        }

        private static string RelatedPartySelect()
        {
            // Returns `ImL` when related-party columns are supported, otherwise `Imk`. `ReadRow`
            // and `LoadAccountModel` read those columns through `ReadOptionalColumn`.
            return RelatedPartyColumnsSupported() ? Localization2.UiStrings.ImL() : Localization2.UiStrings.Imk();
        }

        /// <summary>
        /// Public entry so the page can check the related-party support itself, for example before
        /// showing related-party fields.
        /// </summary>
        public bool SupportsRelatedParty()
        {
            return RelatedPartyColumnsSupported();
        }

        // ─────────────────────────────────────────────────────────
        // Reference / lookup data
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Loads the four lookup collections the editor needs: parent accounts,
        /// account categories, currencies and cost centers.
        /// </summary>
        public AccountsNativeLookups GetLookups()
        {
            // Equivalent to `LoadLookups` with the visibility filter active and no parent id to
            // keep.
            return LoadLookups(false, 0);
        }

        public AccountsNativeLookups LoadLookups(bool showParties, int parentAccountId)
        {
            AccountsNativeLookups lookups = new AccountsNativeLookups();
            // `showParties` is passed as the override flag, so true removes the family filter
            // completely. The table alias is null here, unlike the `bFP` alias the listing filters
            // use.
            string filter = FamilyStubVisibilityWhere(null, showParties, parentAccountId);

            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                // One connection serves all four lookups. Each reader is disposed before the next
                // command starts, because a MySQL connection allows only one open reader at a
                // time.
                conn.Open();

                // 1) Parent account lookup.
                string acctSql = Localization2.UiStrings.Iml()
                    + (filter.Length > 0 ? Localization2.UiStrings.axl() + filter : string.Empty)
                    + Localization2.UiStrings.ImM();
                // The parent-account SQL is `Iml`, then the `axl` separator and the filter only
                // when the filter is non-empty, then `ImM`.
                using (MySqlCommand cmd = new MySqlCommand(acctSql, conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // `ToInt` and `ToStr` turn NULL columns into 0 and empty, so a lookup
                        // option never carries a null code or name.
                        lookups.Accounts.Add(new AccountsNativeLookupOption
                        {
                            Id = ToInt(r[Localization2.UiStrings.ey()]),
                            Code = ToStr(r[Localization2.UiStrings.z()]),
                            Name = ToStr(r[Localization2.UiStrings.aa()])
                        });
                    }
                }

                // 2) Account category lookup.
                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.Imm(), conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Categories use their own column names (`CPv`, `DSf`, `DAt`) but the same
                        // `Id`/`Code`/`Name` option shape as the other lookups.
                        lookups.Categories.Add(new AccountsNativeLookupOption
                        {
                            Id = ToInt(r[Localization2.UiStrings.CPv()]),
                            Code = ToStr(r[Localization2.UiStrings.DSf()]),
                            Name = ToStr(r[Localization2.UiStrings.DAt()])
                        });
                    }
                }

                // 3) Currency lookup.
                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.ImN(), conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Currencies are mapped to the same option shape from the `iO`, `nG` and
                        // `mu` columns.
                        lookups.Currencies.Add(new AccountsNativeLookupOption
                        {
                            Id = ToInt(r[Localization2.UiStrings.iO()]),
                            Code = ToStr(r[Localization2.UiStrings.nG()]),
                            Name = ToStr(r[Localization2.UiStrings.mu()])
                        });
                    }
                }

                // 4) Cost center lookup.
                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.hlT(), conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Cost centers come from query `hlT` and are mapped from the `adj`, `CiD`
                        // and `btw` columns.
                        lookups.CostCenters.Add(new AccountsNativeLookupOption
                        {
                            Id = ToInt(r[Localization2.UiStrings.adj()]),
                            Code = ToStr(r[Localization2.UiStrings.CiD()]),
                            Name = ToStr(r[Localization2.UiStrings.btw()])
                        });
                    }
                }
            }
            return lookups;
        }

        /// <summary>Roll-up the page uses for the bottom KPI strip.</summary>
        public AccountsNativeStats LoadStats()
        {
            // If the summary query returns no row, the three counts stay at their defaults; the
            // recent count and the last-change fields are still filled.
            AccountsNativeStats stats = new AccountsNativeStats();
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                // `SingleRow` tells the provider only one row is expected; that row carries all
                // three counts.
                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.Imn(), conn))
                using (MySqlDataReader r = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (r.Read())
                    {
                        // The three counts are read from the single summary row, keyed by column
                        // names `ImO`, `Imo` and `ImP`.
                        stats.TotalAccounts = ToInt(r[Localization2.UiStrings.ImO()]);
                        stats.MainAccounts = ToInt(r[Localization2.UiStrings.Imo()]);
                        stats.ChildAccounts = ToInt(r[Localization2.UiStrings.ImP()]);
                    }
                }
                // The two extra queries run on the same connection after the summary reader is
                // disposed. Each one catches and logs its own failure, so one bad query does not
                // blank the whole strip.
                stats.RecentAccounts   = GetRecentCount(conn);
                stats.LastChangedAt    = GetLastChanged(conn);
                // The display text is derived from the value just read, so the two fields always
                // agree.
                stats.LastChangedText  = FormatRelative(stats.LastChangedAt);
            }
            return stats;
        }

        private int GetRecentCount(MySqlConnection conn)
        {
            try
            {
                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.Imp(), conn))
                {
                    // `ToInt` maps NULL or a non-integer result to 0.
                    return ToInt(cmd.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                Log(ex, Localization2.UiStrings.ImQ(), Localization2.UiStrings.Imq());
                // On error the count is logged and reported as 0, the same value an empty table
                // gives.
                return 0;
            }
        }

        /// <summary>Returns null when no usable value exists.</summary>
        private System.Nullable<DateTime> GetLastChanged(MySqlConnection conn)
        {
            try
            {
                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.ImR(), conn))
                {
                    object val = cmd.ExecuteScalar();
                    // A missing row or a NULL value gives null rather than `DateTime.MinValue`.
                    if (val == null || val == System.DBNull.Value) return null;
                    DateTime d;
                    // The value is turned into a string and parsed with the current culture. A
                    // string that does not parse also gives null.
                    return DateTime.TryParse(Convert.ToString(val), out d) ? d : (DateTime?)null;
                }
            }
            catch (Exception ex)
            {
                Log(ex, Localization2.UiStrings.Imr(), Localization2.UiStrings.ImS());
                return null;
            }
        }

        private static string FormatRelative(System.Nullable<DateTime> when)
        {
            // No timestamp gives the `Ims` placeholder text instead of a date.
            if (!when.HasValue) return Localization2.UiStrings.Ims();
            // The date is formatted with pattern `Zr` in the invariant culture, so the text does
            // not vary with the user's regional settings, and is prefixed by `ImT`.
            return Localization2.UiStrings.ImT() + when.Value.ToString(Localization2.UiStrings.Zr(), CultureInfo.InvariantCulture);
        }

        // MelroliaSchemaProbeCache.ColumnExists owns the single per-process cache.
        private static bool ColumnExists(MySqlConnection conn, string tableName, string columnName)
        {
            // Opens a `DatabaseAccess` only for the length of the probe and passes it to the
            // shared cache, which answers the lookup.
            using (DatabaseAccess probe = new DatabaseAccess())
            {
                return MelroliaSchemaProbeCache.ColumnExists(probe, tableName, columnName);
            }
        }

        // ─────────────────────────────────────────────────────────
        // Listing / search / paging
        // ─────────────────────────────────────────────────────────
        public List<AccountsNativeRow> SearchAccounts(string searchText, bool showSystemFamiliesOverride = false)
        {
            // Returns every matching row with no paging. The paged form is `GetAccountPage`.
            List<AccountsNativeRow> rows = new List<AccountsNativeRow>();
            string searchWhere = string.Empty;
            List<MySqlParameter> pars = new List<MySqlParameter>();
            // Blank or whitespace search text adds no condition and no parameter; the family and
            // party filters still apply.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                searchWhere = Localization2.UiStrings.Imt();
                // The search text is trimmed, wrapped in `lh` on both sides and bound as parameter
                // `FEC`, never spliced into the SQL. Example: " 101 " is bound as `lh` + "101" +
                // `lh`.
                pars.Add(new MySqlParameter(Localization2.UiStrings.FEC(), Localization2.UiStrings.lh() + searchText.Trim() + Localization2.UiStrings.lh()));
            }
            // After this call `searchWhere` is either empty or a complete clause including its
            // `cNp` prefix.
            searchWhere = PrependWhereLikeFamily(searchWhere, showSystemFamiliesOverride);

            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                // Column list = `ImU` + family fragment + `ld` + related-party fragment + `ld` +
                // cost-center fragment, then `Imu`, the WHERE clause and the `ImV` tail. All three
                // probes run on every call.
                string sql = Localization2.UiStrings.ImU() + UasFamilySelect() + Localization2.UiStrings.ld()
                           + RelatedPartySelect() + Localization2.UiStrings.ld() + DefaultCostCenterSelect()
                           + Localization2.UiStrings.Imu() + searchWhere + Localization2.UiStrings.ImV();
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    // The parameter is attached only when a search condition was added, matching
                    // the `FEC` placeholder in that condition.
                    if (pars.Count > 0) cmd.Parameters.AddRange(pars.ToArray());
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read()) rows.Add(ReadRow(r));
                    }
                }
            }
            // When nothing matches, the result is an empty list rather than null.
            return rows;
        }

        /// <summary>
        /// Paged native listing: a sibling COUNT(*) query gives the total so the UI
        /// can render the status strip without pulling every row.
        /// </summary>
        public AccountsNativePage GetAccountPage(string searchText,
                                                 int pageIndex,
                                                 int pageSize,
                                                 bool showSystemFamiliesOverride = false)
        {
            // The requested index and size are echoed into the result as given; no clamping
            // happens here.
            AccountsNativePage outcome = new AccountsNativePage
            {
                PageIndex = pageIndex,
                PageSize = pageSize
            };
            // Starts from `EmptyValueText`; `PrependWhereLikeFamily` keeps this value only if it
            // is not null or whitespace.
            string searchWhere = Localization2.UiStrings.EmptyValueText();
            List<MySqlParameter> pars = new List<MySqlParameter>();
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // Uses the `Imv` condition, the same one `ListAccounts` uses. `SearchAccounts`
                // uses `Imt` instead.
                searchWhere = Localization2.UiStrings.Imv();
                pars.Add(new MySqlParameter(Localization2.UiStrings.FEC(), Localization2.UiStrings.lh() + searchText.Trim() + Localization2.UiStrings.lh()));
            }
            searchWhere = PrependWhereLikeFamily(searchWhere, showSystemFamiliesOverride);

            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                // 1) COUNT first – the UI needs the total to render the status strip.
                using (MySqlCommand cmd = new MySqlCommand(
                    Localization2.UiStrings.ImW() + searchWhere, conn))
                {
                    // The count uses the same WHERE clause and parameter as the page query, so
                    // `TotalRows` matches the rows that paging walks through.
                    if (pars.Count > 0) cmd.Parameters.AddRange(pars.ToArray());
                    // Runs before the page query; the UI needs this total to draw the status
                    // strip.
                    outcome.TotalRows = ToInt(cmd.ExecuteScalar());
                }
                // 2) Page – LIMIT + OFFSET.
                string sql = Localization2.UiStrings.ImU() + UasFamilySelect() + Localization2.UiStrings.ld()
                           + RelatedPartySelect() + Localization2.UiStrings.ld() + DefaultCostCenterSelect()
                           + Localization2.UiStrings.Imu() + searchWhere + Localization2.UiStrings.Imw();
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    // The page command gets new parameter objects with the same names and values
                    // instead of re-adding the ones already attached to the count command.
                    if (pars.Count > 0) cmd.Parameters.AddRange(pars.Select(p => new MySqlParameter(p.ParameterName, p.Value)).ToArray());
                    // Parameter `fVH` carries the page size as the row limit.
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.fVH(), pageSize);
                    // Offset = page index × page size. Example: page 2 with size 50 skips 100 rows
                    // and returns rows 101–150 in the ordering of `Imw`.
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.ImX(), pageIndex * pageSize);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read()) outcome.Rows.Add(ReadRow(r));
                    }
                }
                // Runs after the page reader is disposed, on the same connection. It fills net
                // balances only for the rows on this page.
                MapNativeParentBalance(conn, outcome.Rows);
            }
            return outcome;
        }

        private static void MapNativeParentBalance(
            MySqlConnection conn,
            List<AccountsNativeRow> rows)
        {
            // With a null or empty page there is nothing to do and no query is sent.
            if (rows == null || rows.Count == 0) return;
            // Only child rows with a positive id are summed, each id once; main accounts are left
            // untouched.
            List<int> accountIds = rows
                .Where(r => r != null && !r.IsMainAccount && r.AccountID > 0)
                .Select(r => r.AccountID)
                .Distinct()
                .ToList();
            // A page made up only of main accounts also sends no query.
            if (accountIds.Count == 0) return;

            try
            {
                // The ids are integers from `ToInt`, joined with `ld` and written directly into
                // the SQL text rather than bound as parameters.
                string idList = string.Join(Localization2.UiStrings.ld(), accountIds);
                // SQL = `Imx` + id list + `EU`, then the balance-anchor lower bound (`bgZ`,
                // `CWK`), the posted-entries filter on alias `BDJ`, and the `cwH` tail.
                string sql = Localization2.UiStrings.Imx() + idList + Localization2.UiStrings.EU()
                           + AccountBalanceAnchorSql.LowerBoundClause(Localization2.UiStrings.bgZ(), Localization2.UiStrings.CWK())
                           + PostedEntriesSqlFilter.Clause(Localization2.UiStrings.BDJ())
                           + Localization2.UiStrings.cwH();
                Dictionary<int, decimal> balances = new Dictionary<int, decimal>();
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        int accountId = ToInt(r[Localization2.UiStrings.BFe()]);
                        // A NULL sum becomes 0 rather than being skipped.
                        decimal value = r[Localization2.UiStrings.ImY()] == null || r[Localization2.UiStrings.ImY()] == System.DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(r[Localization2.UiStrings.ImY()]);
                        // If the result holds an id more than once, the later row overwrites the
                        // earlier one.
                        balances[accountId] = value;
                    }
                }
                foreach (AccountsNativeRow row in rows)
                {
                    decimal aggregate;
                    // Rows with no entry in the result keep their existing `NetBalance`.
                    if (row != null && balances.TryGetValue(row.AccountID, out aggregate))
                        row.NetBalance = aggregate;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed, so the page is still returned without the
                // balances.
                Log(ex, Localization2.UiStrings.Imy(), Localization2.UiStrings.ImZ());
            }
        }

        /// <summary>
        /// The same shape as `SearchAccounts`, but it uses the `Imv` condition and the `Imz` tail.
        /// </summary>
        public List<AccountsNativeRow> ListAccounts(string searchText, bool showSystemFamiliesOverride = false)
        {
            List<AccountsNativeRow> rows = new List<AccountsNativeRow>();
            string searchWhere = string.Empty;
            List<MySqlParameter> pars = new List<MySqlParameter>();
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                searchWhere = Localization2.UiStrings.Imv();
                pars.Add(new MySqlParameter(Localization2.UiStrings.FEC(), Localization2.UiStrings.lh() + searchText.Trim() + Localization2.UiStrings.lh()));
            }
            searchWhere = PrependWhereLikeFamily(searchWhere, showSystemFamiliesOverride);

            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                string sql = Localization2.UiStrings.ImU() + UasFamilySelect() + Localization2.UiStrings.ld()
                           + RelatedPartySelect() + Localization2.UiStrings.ld() + DefaultCostCenterSelect()
                           + Localization2.UiStrings.Imu() + searchWhere + Localization2.UiStrings.Imz();
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    if (pars.Count > 0) cmd.Parameters.AddRange(pars.ToArray());
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read()) rows.Add(ReadRow(r));
                    }
                }
            }
            return rows;
        }

        // ─────────────────────────────────────────────────────────
        // Editor backing service
        // ─────────────────────────────────────────────────────────
        /// <summary>
        /// Returns a NEW-account model pre-filled with defaults (child account,
        /// auto-generated code, default cost center from the cost-center scope).
        /// </summary>
        public AccountsNativeEditorModel CreateAccountModel(int parentId)
        {
            // Default cost center precedence: the locked center first; then the current center,
            // only when it is positive and the database is an accounting-office one; otherwise
            // none. Example: locked 0, current 7 in an office database gives 7; outside an office
            // database it gives null.
            int lockedCenterId = MelroliaCostCenterScope.LockedCenterId;
            // A null settings object counts as current center 0.
            int currentCenterId = global::App.AppSettings2.Default != null ? global::App.AppSettings2.Default.CurrentCostCenterID : 0;
            int? defaultCenterId = lockedCenterId > 0
                ? (int?)lockedCenterId
                : (currentCenterId > 0 && global::RalveDor.Account.IsAccountingOfficeDatabase(null)
                    ? (int?)currentCenterId
                    : null);

            // A new account starts as a child account with automatic code generation switched on.
            AccountsNativeEditorModel model = new AccountsNativeEditorModel
            {
                ParentAccountID = parentId,
                IsMainAccount = false,
                AutoGenerateCode = true,
                DefaultCostCenterID = defaultCenterId
            };

            // If the parent is known, mirror its account type / DMType / category.
            if (parentId > 0)
            {
                // Throws when the parent does not exist, so an invalid parent id never reaches the
                // editor as a blank model.
                ApplyParentInheritanceToModel(model, parentId);
            }
            return model;
        }

        /// <summary>
        /// Loads an existing account into the editor model, including its
        /// current opening balance.
        /// </summary>
        public AccountsNativeEditorModel LoadAccountModel(int accountId)
        {
            // Ids of 0 or below give a blank new model with no parent instead of querying the
            // database.
            if (accountId <= 0) return CreateAccountModel(0);

            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                // Loads account row `INA` by id through parameter `NL`.
                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.INA(), conn))
                {
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.NL(), accountId);
                    AccountsNativeEditorModel model;
                    using (MySqlDataReader r = cmd.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        // An id with no row falls back to the same blank model, so callers never
                        // get null.
                        if (!r.Read()) return CreateAccountModel(0);
                        model = new AccountsNativeEditorModel
                        {
                            AccountID         = ToInt(r[Localization2.UiStrings.ey()]),
                            AccountCode       = ToStr(r[Localization2.UiStrings.z()]),
                            AccountName       = ToStr(r[Localization2.UiStrings.aa()]),
                            ParentAccountID   = ToInt(r[Localization2.UiStrings.CPR()]),
                            AccountType       = ToStr(r[Localization2.UiStrings.eZ()]),
                            DMType           = ToInt(r[Localization2.UiStrings.CPs()]),
                            AccountCatID     = ToInt(r[Localization2.UiStrings.CPv()]),
                            IsMainAccount    = ToBool(r[Localization2.UiStrings.bbt()]),
                            IsSystem         = ToBool(r[Localization2.UiStrings.bxT()]),
                            Phone            = ToStr(r[Localization2.UiStrings.ac()]),
                            Email            = ToStr(r[Localization2.UiStrings.iw()]),
                            Address          = ToStr(r[Localization2.UiStrings.iW()]),
                            ContactPerson    = ToStr(r[Localization2.UiStrings.EFG()]),
                            Notes            = ToStr(r[Localization2.UiStrings.HA()]),
                            CreditLimit      = ToDecimal(r[Localization2.UiStrings.DDb()]),
                            DefaultPriceTier = ToInt(r[Localization2.UiStrings.gyF()]),
                            CurrencyPolicy   = ToStr(r[Localization2.UiStrings.IcR()]),
                            DefaultCurrencyID = ToNullableInt(r[Localization2.UiStrings.IcS()]),
                            DefaultCostCenterID = ToNullableInt(ReadOptionalColumn(r, Localization2.UiStrings.BhT())),
                            IsMonetary       = ToBool(r[Localization2.UiStrings.bCz()]),
                            AllowRevaluation = ToBool(r[Localization2.UiStrings.bcA()]),
                            // Auto-generate is off in EDIT mode – an existing code is preserved.
                            AutoGenerateCode = false,
                            UasFamily               = ReadOptionalColumn(r, Localization2.UiStrings.CPW()),
                            RelatedPartyType        = ReadOptionalColumn(r, Localization2.UiStrings.dgq()),
                            RelatedPartyNote        = ReadOptionalColumn(r, Localization2.UiStrings.Igo()),
                            RelatedPartyKnown       = true,
                            OpeningLocked           = true,
                            InheritedParentLevel    = Math.Max(0, ToInt(r[Localization2.UiStrings.Dep()]) - 1)
                        };
                    }
                    // Read after the account reader is disposed, on the same connection.
                    decimal opening = ReadOpeningBalance(conn, accountId);
                    // The opening balance is stored as a positive amount plus a debit/credit side.
                    model.OpeningBalance = Math.Abs(opening);
                    // Example: -250 gives 250 on the credit side; +100 gives debit; 0 is debit
                    // unless `DMType` is 1. That zero case matches the rule
                    // `ApplyParentInheritanceToModel` applies to new accounts.
                    model.OpeningIsDebit = opening > 0m || (opening >= 0m && model.DMType != 1);
                    return model;
                }
            }
        }

        private static decimal ReadOpeningBalance(MySqlConnection conn, int accountId)
        {
            // SQL = `INa` + posted-entries filter on alias `BDJ` + `dbI` + opening-entry clause
            // (`BDJ`, `bes`) + `INB`, so only posted opening entries of the account are summed.
            string sql = Localization2.UiStrings.INa()
                       + PostedEntriesSqlFilter.Clause(Localization2.UiStrings.BDJ())
                       + Localization2.UiStrings.dbI()
                       + MelroliaRegHeadKinds.OpeningClause(Localization2.UiStrings.BDJ(), Localization2.UiStrings.bes())
                       + Localization2.UiStrings.INB();
            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue(Localization2.UiStrings.NL(), accountId);
                object val = cmd.ExecuteScalar();
                // NULL or no result gives 0.
                return val == null || val == DBNull.Value ? 0m : Convert.ToDecimal(val);
            }
        }

        public AccountTreeMovePlan PlanAccountMove(int accountId, int newParentId, int mainDigits, int childDigits)
        {
            // Ids of 0 or below give no plan. Otherwise the plan is built on a short-lived
            // connection with no transaction.
            if (accountId <= 0) return null;
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                return AccountTreeMoveService.BuildPlan(conn, null, accountId, newParentId, mainDigits, childDigits);
            }
        }

        public string BuildChildCode(int parentId, bool isMainChild, int digits)
        {
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                // Code generation goes ahead even when the lock is not obtained; `SaveAccount`
                // refuses in that case. The lock is released only if it was taken.
                bool locked = TryAcquireLock(conn);
                try
                {
                    // Runs with a null transaction because there is no save in progress here.
                    return GenerateChildCodeTx(conn, null, parentId, isMainChild, digits);
                }
                finally
                {
                    if (locked)
                        ReleaseLock(conn);
                }
            }
        }

        /// <summary>Saves the editor model in one transaction (code resolution,
        /// validation, insert / update / move, related-party flag), then writes
        /// the audit entries and posts the opening balance of a new account.</summary>
        public AccountsNativeSaveOutcome SaveAccount(AccountsNativeEditorModel m,
                                                     bool allowSystemEdit,
                                                     int mainDigits,
                                                     int childDigits)
        {
            // A null model is rejected before any connection is opened.
            if (m == null) throw new ArgumentNullException(Localization2.UiStrings.HtQ());

            AccountsNativeSaveOutcome outcome = new AccountsNativeSaveOutcome
            {
                AccountID = m.AccountID
            };

            // Whether the account is new is captured before the transaction; `InsertNew` returns
            // the new id into `saved` and leaves `m.AccountID` unchanged.
            bool isNew  = m.AccountID <= 0;
            int saved = m.AccountID;
            bool relatedPartyChanged = false;
            DatabaseAccess db = new DatabaseAccess();
            AccountTreeMovePlan movePlan = null;
            // The lock lives on its own connection, separate from the transaction. It is held for
            // the whole transaction and released in `finally`, even when the transaction throws.
            using (MySqlConnection lockConn = new MySqlConnection(ConnectionString))
            {
                lockConn.Open();
                bool locked = TryAcquireLock(lockConn);
                // Without the lock the save stops with a user-facing error before anything is
                // written.
                if (!locked)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(Localization2.UiStrings.INb()));
                try
                {
                    // Every step below shares one connection and transaction: code resolution,
                    // validation, insert or update, descendant move and related-party flag.
                    db.InTransaction((conn, tx) =>
                    {
                        // The code width depends on whether the account being saved is a main
                        // account.
                        int digits = m.IsMainAccount ? mainDigits : childDigits;
                        if (m.AccountID > 0)
                        {
                            // For an existing account whose parent changes, the new parent is
                            // prepared before the move plan is built.
                            int curParent = AccountHierarchyRules.CurrentParentOf(conn, tx, m.AccountID);
                            if (m.ParentAccountID > 0 && m.ParentAccountID != curParent)
                            {
                                AccountHierarchyRules.PrepareParentForChild(conn, tx, m.ParentAccountID);
                            }
                            // A non-null plan means the account is moving. The plan supplies the
                            // new code, account type and `DMType`, and a category only when its
                            // category id is positive.
                            movePlan = AccountTreeMoveService.BuildPlan(conn, tx, m.AccountID, m.ParentAccountID, mainDigits, childDigits);
                            if (movePlan != null)
                            {
                                // The subtree is parked before the account row is updated. The
                                // descendants are re-coded after the update, further down.
                                AccountTreeMoveService.ParkSubtree(conn, tx, movePlan);
                                m.AccountCode = movePlan.NewCode;
                                m.AccountType = movePlan.NewAccountType;
                                m.DMType = movePlan.NewDMType;
                                if (movePlan.NewAccountCatID > 0) m.AccountCatID = movePlan.NewAccountCatID;
                            }
                            else
                            {
                                // Without a move the stored code is kept, unless a system
                                // edit explicitly supplies a different one.
                                string currentCode = ExecuteScalarString(conn, tx,
                                    Localization2.UiStrings.kci(),
                                    new MySqlParameter(Localization2.UiStrings.NL(), m.AccountID));
                                // Example: with a system edit, model code "1201" and stored
                                // "1200", "1201" is kept. A difference only in case, such as "ab"
                                // vs "AB", counts as equal, so the stored code wins. Without a
                                // system edit a non-empty stored code always replaces the model's
                                // code.
                                if (allowSystemEdit && !string.IsNullOrWhiteSpace(m.AccountCode)
                                    && !string.Equals(m.AccountCode.Trim(), currentCode.Trim(), StringComparison.OrdinalIgnoreCase))
                                    m.AccountCode = m.AccountCode.Trim();
                                else if (!string.IsNullOrWhiteSpace(currentCode))
                                    m.AccountCode = currentCode.Trim();
                            }
                        }
                        else if (string.IsNullOrWhiteSpace(m.AccountCode)
                              || SiblingExists(conn, tx, m.AccountCode.Trim(), m.AccountID))
                        {
                            // INSERT path with an empty or already taken code → generate one.
                            m.AccountCode = GenerateChildCodeTx(conn, tx,
                                m.ParentAccountID, m.IsMainAccount, digits);
                        }

                        // Validation runs after code resolution, so the uniqueness and chart
                        // checks see the final code.
                        ValidateSave(conn, tx, m, allowSystemEdit);

                        if (m.AccountID <= 0)
                        {
                            // `InsertNew` returns the new id; `m.AccountID` itself stays at 0 or
                            // below.
                            saved = InsertNew(conn, tx, m);
                        }
                        else
                        {
                            // The update goes through `UpdateExisting`, which prepares a new
                            // parent and settles the old one itself.
                            UpdateExisting(conn, tx, m);
                            // Descendants are re-coded only after the parent row has its new code.
                            if (movePlan != null) AccountTreeMoveService.ApplyDescendants(conn, tx, movePlan);
                            saved = m.AccountID;
                        }

                        // The related-party flag is written only when the model marks it known;
                        // `LoadAccountModel` sets this to true.
                        if (m.RelatedPartyKnown)
                        {
                            relatedPartyChanged = RelatedPartyService.WriteFlag(
                                conn, tx, saved, m.RelatedPartyType, m.RelatedPartyNote, m.IsMainAccount);
                        }
                    });
                }
                finally
                {
                    if (locked)
                        ReleaseLock(lockConn);
                }
            }
            // Reached only when the transaction call returned without throwing.
            MelroliaCacheInvalidationService.MarkAccountsDirty(Localization2.UiStrings.INC());

            // The update audit is written only for existing accounts; a new account gets no audit
            // row here.
            if (!isNew)
                LogAudit(Localization2.UiStrings.INc(), Localization2.UiStrings.cGq(), saved, m.AccountCode + Localization2.UiStrings.PayTypeSeparator() + m.AccountName, SystemRecord.RecordLevel.Info);
            // A move is audited separately, at warning severity, with the details the plan builds.
            if (movePlan != null)
                LogAudit(Localization2.UiStrings.IND(), Localization2.UiStrings.cGS(), saved, movePlan.BuildAuditDetails(), SystemRecord.RecordLevel.Warning);
            // A related-party change is audited with its label, or `INF` when the label is empty,
            // and the disclosure catalog cache is dropped.
            if (relatedPartyChanged)
            {
                string partyLabel = RelatedPartyKinds.Label(m.RelatedPartyType);
                LogAudit(Localization2.UiStrings.INd(), Localization2.UiStrings.INE(), saved,
                    m.AccountCode + Localization2.UiStrings.PayTypeSeparator() + m.AccountName
                    + Localization2.UiStrings.INe() + (partyLabel.Length == 0 ? Localization2.UiStrings.INF() : partyLabel),
                    SystemRecord.RecordLevel.Info);
                RalveDor.AppReports.Accounts.DisclosureCatalogHelper.InvalidateCache();
            }
            // Without a move the moved-code fields stay null and the descendant count is 0.
            outcome.MovedFromCode    = (movePlan == null) ? (string)null : movePlan.OldCode;
            outcome.MovedToCode      = (movePlan == null) ? (string)null : movePlan.NewCode;
            outcome.MovedDescendants = (movePlan == null) ? 0 : movePlan.DescendantCount;
            outcome.AccountID        = saved;

            // The opening balance is posted after the account transaction commits.
            decimal openingMagnitude = Math.Round(m.OpeningBalance, 7, MidpointRounding.AwayFromZero);
            // The amount is rounded to 7 decimals away from zero. A value such as 0.00000004
            // becomes 0 and is not posted; posting needs a new account, a positive id and a
            // positive amount.
            if (isNew && saved > 0 && openingMagnitude > 0m)
                PostOpeningBalance(outcome, saved, m.AccountName, openingMagnitude, m.OpeningIsDebit);

            return outcome;
        }

        /// <summary>Posts the opening-balance entry for a newly created account.
        /// Failures are non-fatal: the account is already saved; the outcome just
        /// reports that no opening was posted.</summary>
        private void PostOpeningBalance(AccountsNativeSaveOutcome outcome, int accountId, string accountName, decimal amount, bool debit)
        {
            try
            {
                // The service is created with a null argument; everything below runs inside the
                // `try`, so any failure only changes the outcome.
                AccountOpeningEntryService svc = new AccountOpeningEntryService(null);

                // If the account already has an opening entry, nothing is posted and message `INf`
                // explains why.
                if (svc.HasOpeningEntry(accountId))
                {
                    outcome.OpeningMessage = Localization2.UiStrings.INf();
                    return;
                }

                // The entry is dated today and posted for the current user, with the trimmed
                // account name (empty if null).
                AccountOpeningEntryService.OpeningEntryResult result = svc.PostPreviousBalance(
                    accountId,
                    (accountName ?? string.Empty).Trim(),
                    amount,
                    debit,
                    DateTime.Today,
                    global::App.AppSettings2.Default.CurrentUserID
                );

                // Counts as posted only when a result exists and reports success.
                outcome.OpeningPosted   = result != null && result.Success;
                outcome.OpeningRegCode  = result == null ? null : result.RegHeadCode;
                outcome.OpeningMessage  = result == null ? Localization2.UiStrings.ING() : result.Message;
                // A failure that is not "already exists" and has no message of its own gets the
                // generic `INg` text.
                if (result != null && !result.Success && !result.AlreadyExists
                    && string.IsNullOrWhiteSpace(result.Message))
                    outcome.OpeningMessage = Localization2.UiStrings.INg();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into a friendly message in the outcome; they
                // are not rethrown because the account is already committed.
                Log(ex, Localization2.UiStrings.INH(), Localization2.UiStrings.INh());
                outcome.OpeningPosted  = false;
                outcome.OpeningMessage  = Localization2.UiStrings.INI() + MelroliaErrorHandling.ToUserFriendlyMessage(ex, Localization2.UiStrings.INi(), MelroliaErrorCategory.Accounting) + Localization2.UiStrings.INJ();
            }
        }

        /// <summary>True when the account is referenced by other records.</summary>
        internal bool IsAccountInUse(MySqlConnection conn, MySqlTransaction tx, int accountId)
        {
            // Checked in order with short-circuiting: the blocklist first, then `INj`, then `INK`.
            // A blocklist probe error throws instead of returning false.
            return BlockedByBlocklist(conn, tx, accountId)
                || ExecuteScalarInt(conn, tx, Localization2.UiStrings.INj(),
                       new MySqlParameter(Localization2.UiStrings.NL(), accountId)) > 0
                || ExecuteScalarInt(conn, tx, Localization2.UiStrings.INK(),
                       new MySqlParameter(Localization2.UiStrings.NL(), accountId)) > 0;
        }

        /// <summary>
        /// Delete inside the supplied db's ambient transaction; never opens its own.
        /// </summary>
        internal void DeleteInTransaction(int accountId, DatabaseAccess db)
        {
            // The maintenance-access check runs before the transaction check.
            RalveDor.AppClasses.SystemTools.MelroliaDemoCleanupService.EnsureMaintenanceAccess();
            // Fails fast when the caller has no ambient transaction open on this `db`.
            if (db.CurrentAmbientTransaction == null)
                throw new InvalidOperationException(Localization2.UiStrings.INk());
            DeleteAccount(accountId, false, db);
        }

        public void DeleteAccount(int accountId, bool allowSystemDelete)
        {
            using (DatabaseAccess db = new DatabaseAccess())
            {
                // The `DatabaseAccess` created for this delete is disposed once the shared body
                // finishes.
                DeleteAccount(accountId, allowSystemDelete, db);
            }
        }

        /// <summary>Shared body of DeleteAccount. All guards and the delete run in
        /// one transaction.</summary>
        private void DeleteAccount(int accountId, bool allowSystemDelete, DatabaseAccess db)
        {
            // Ids of 0 or below are rejected before the name lookup and the transaction.
            if (accountId <= 0)
                throw new InvalidOperationException(Localization2.UiStrings.INL());

            // Fetch the name up-front so the audit row can carry it.
            string accountName = ReadAccountName(db, accountId);

            // Guards run in this order and each one throws to stop the delete. The first uses
            // `Ina`, the same count `ValidateSave` uses to refuse turning an account into a
            // non-main one.
            db.InTransaction((conn, tx) =>
            {
                if (ExecuteScalarInt(conn, tx,
                    Localization2.UiStrings.Ina(), new MySqlParameter(Localization2.UiStrings.NL(), accountId)) > 0)
                    throw new InvalidOperationException(Messages.MessageTexts.aGA());

                // `Inb` equal to 1 (the system check `ValidateSave` also uses) blocks the delete
                // unless the caller allows system deletes.
                if (ExecuteScalarInt(conn, tx,
                    Localization2.UiStrings.Inb(), new MySqlParameter(Localization2.UiStrings.NL(), accountId)) == 1
                    && !allowSystemDelete)
                {
                    throw new InvalidOperationException(Messages.MessageTexts.aGa());
                }

                // A failing blocklist probe also ends the delete, through the exception
                // `BlockedByBlocklist` throws.
                if (BlockedByBlocklist(conn, tx, accountId))
                    throw new InvalidOperationException(Messages.MessageTexts.aGB());

                // A non-null usage description becomes a user-facing message with that description
                // placed between `aGb` and `aGC`.
                string usage = AccountHierarchyRules.DescribePostingUsage(conn, tx, accountId);
                if (usage != null)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        string.Concat(Messages.MessageTexts.aGb(), usage, Messages.MessageTexts.aGC())));

                // This guard's query text comes from `MessageTexts.aGc`; any count above 0 blocks
                // the delete.
                if (ExecuteScalarInt(conn, tx,
                    Messages.MessageTexts.aGc(), new MySqlParameter(Localization2.UiStrings.NL(), accountId)) > 0)
                    throw new InvalidOperationException(Messages.MessageTexts.aGD());

                // The parent id is read with `INZ` before the row disappears, so that parent can
                // be settled afterwards. It is 0 for a root account.
                int parentId = ExecuteScalarInt(conn, tx,
                    Localization2.UiStrings.INZ(), new MySqlParameter(Localization2.UiStrings.NL(), accountId));
                using (MySqlCommand cmd = new MySqlCommand(Messages.MessageTexts.aGd(), conn, tx))
                {
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.NL(), accountId);
                    // If no row is deleted, for example because it is already gone, the
                    // transaction fails instead of reporting success.
                    if (cmd.ExecuteNonQuery() <= 0)
                        throw new InvalidOperationException(Messages.MessageTexts.aGE());
                }
                // The former parent is settled inside the same transaction as the delete.
                AccountHierarchyRules.SettleParentAfterChildLeft(conn, tx, parentId);
            });

            // Cache invalidation and the audit happen only after the transaction succeeds. The
            // audit carries the name read before the delete.
            MelroliaCacheInvalidationService.MarkAccountsDirty(Localization2.UiStrings.INl());
            LogAudit(Localization2.UiStrings.INM(), Localization2.UiStrings.cGR(), accountId, accountName, SystemRecord.RecordLevel.Warning);
        }

        /// <summary>Account-name lookup used by the delete audit.</summary>
        private static string ReadAccountName(DatabaseAccess db, int accountId)
        {
            try
            {
                // The id is bound as an explicit `Int32` parameter on the `DatabaseAccess` helper.
                object val = db.ExecuteScalar(
                    Localization2.UiStrings.INm(),
                    new MySqlParameter(Localization2.UiStrings.NL(), MySqlDbType.Int32) { Value = accountId });
                return (val == null || val == DBNull.Value) ? string.Empty : Convert.ToString(val);
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>Writes an audit entry via <c>ClsMain.LogAction</c>. Best-effort –
        /// a failed audit row must never reverse a successful save.</summary>
        private static void LogAudit(
            string subsystem,
            string action,
            int relatedRecordId,
            string description,
            SystemRecord.RecordLevel severity)
        {
            try
            {
                // A description that already starts with `INN` is used as is. Otherwise it becomes
                // `INN` + id + `INn` + description. Example: id 42 and "1201 - Cash" give `INN` +
                // "42" + `INn` + "1201 - Cash".
                string prefix = (description ?? string.Empty).StartsWith(
                    Localization2.UiStrings.INN(),
                    StringComparison.Ordinal)
                    ? description
                    : Localization2.UiStrings.INN() + relatedRecordId.ToString() + Localization2.UiStrings.INn() + description;
                // The record id is passed as text together with source `aXK`.
                ClsMain.Instance.LogAction(
                    subsystem,
                    prefix,
                    severity,
                    action,
                    Localization2.UiStrings.aXK(),
                    relatedRecordId.ToString());
            }
            catch (Exception ex)
            {
                // An audit failure is only logged, under the Accounting category, and does not
                // reach the caller.
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Accounting,
                    Localization2.UiStrings.INO(), null, Localization2.UiStrings.INo(), Localization2.UiStrings.INP(), null, null, null,
                    MelroliaErrorSeverity.Error);
            }
        }

        private bool BlockedByBlocklist(MySqlConnection conn, MySqlTransaction tx, int accountId)
        {
            // Three labelled probes run in order; the first positive count returns true without
            // running the rest.
            foreach (SqlLabel<string, string> probe in new[]
            {
                new SqlLabel<string, string>(Localization2.UiStrings.INp(), Localization2.UiStrings.INQ()),
                new SqlLabel<string, string>(Localization2.UiStrings.INq(), Localization2.UiStrings.INR()),
                new SqlLabel<string, string>(Localization2.UiStrings.INr(), Localization2.UiStrings.FrT())
            })
            {
                try
                {
                    if (ExecuteScalarInt(conn, tx, probe.Sql,
                        new MySqlParameter(Localization2.UiStrings.NL(), accountId)) > 0) return true;
                }
                catch (Exception ex)
                {
                    // A probe error is wrapped with that probe's label. The check fails loudly
                    // rather than counting as "not blocked".
                    throw new InvalidOperationException(Localization2.UiStrings.INS() + probe.Label + Localization2.UiStrings.INs(), ex);
                }
            }
            return false;
        }

        /// <summary>Applies the parent's account type / DMType / category to a new
        /// editor model.</summary>
        private void ApplyParentInheritanceToModel(AccountsNativeEditorModel m, int parentId)
        {
            // A missing parent throws the same `INT` message that `ValidateSave` and
            // `GenerateChildCodeTx` use.
            AccountsNativeParentDefaults d = LoadParentDefaults(parentId);
            if (!d.Exists) throw new InvalidOperationException(Localization2.UiStrings.INT());
            m.AccountType  = d.AccountType;
            m.DMType      = d.DMType;
            m.AccountCatID = d.AccountCatID;
            m.InheritedParentCode = d.AccountCode;
            m.InheritedParentLevel = d.AccLevel;
            m.UasFamily = d.UasFamily;
            // A new account defaults to credit when `DMType` is 1 and to debit otherwise.
            m.OpeningIsDebit = (m.DMType != 1);
        }

        public AccountsNativeParentDefaults LoadParentDefaults(int parentId)
        {
            // Without a positive parent id the defaults are returned with `Exists` false and no
            // query is sent.
            AccountsNativeParentDefaults d = new AccountsNativeParentDefaults();
            if (parentId <= 0) return d;

            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                // The select list includes `INU` when the family column exists, otherwise `lQ`,
                // between `INt` and `INu`.
                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.INt() + (HasUasFamilyColumn() ? Localization2.UiStrings.INU() : Localization2.UiStrings.lQ()) + Localization2.UiStrings.INu(), conn))
                {
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.NL(), parentId);
                    using (MySqlDataReader r = cmd.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        // A parent id with no row leaves `Exists` false, which callers treat as a
                        // missing parent.
                        if (!r.Read()) return d;
                        d.Exists       = true;
                        d.AccountType  = ToStr(r[Localization2.UiStrings.eZ()]);
                        d.DMType      = ToInt(r[Localization2.UiStrings.CPs()]);
                        d.AccountCatID = ToInt(r[Localization2.UiStrings.CPv()]);
                        d.AccountCode = ToStr(r[Localization2.UiStrings.z()]);
                        d.AccLevel = ToInt(r[Localization2.UiStrings.Dep()]);
                        d.IsMainAccount = ToBool(r[Localization2.UiStrings.bbt()]);
                        d.UasFamily = ToStr(r[Localization2.UiStrings.CPW()]);
                    }
                }
            }
            return d;
        }

        private bool SiblingExists(MySqlConnection conn, MySqlTransaction tx,
                                   string code, int currentAccountId)
        {
            // A blank code never counts as taken.
            if (string.IsNullOrWhiteSpace(code)) return false;
            // Uses the same `INV` query as the code-uniqueness check in `ValidateSave`, with the
            // account's own id passed alongside. For a new account that id is 0 or below.
            return ExecuteScalarInt(conn, tx,
                Localization2.UiStrings.INV(),
                new MySqlParameter(Localization2.UiStrings.cdl(), code),
                new MySqlParameter(Localization2.UiStrings.NL(), currentAccountId)) > 0;
        }

        /// <summary>Validates a save request inside the save transaction: required
        /// fields, hierarchy, in-use and system guards, unique code and name,
        /// duplicates and chart rules.</summary>
        private void ValidateSave(MySqlConnection conn, MySqlTransaction tx, AccountsNativeEditorModel m, bool allowSystemEdit)
        {
            // Checks that need no query come first: a new account needs a parent, and every
            // account needs a name.
            if (m.AccountID <= 0 && m.ParentAccountID <= 0)
                throw new InvalidOperationException(Localization2.UiStrings.INv());
            if (string.IsNullOrWhiteSpace(m.AccountName))
                throw new InvalidOperationException(Localization2.UiStrings.Idx());
            // A negative opening balance is rejected only for new accounts, the only ones that
            // post an opening.
            if (m.AccountID <= 0 && m.OpeningBalance < 0m)
                throw new InvalidOperationException(Localization2.UiStrings.INW());
            if (m.CreditLimit < 0m)
                throw new InvalidOperationException(Localization2.UiStrings.INw());
            if (string.IsNullOrWhiteSpace(m.AccountCode))
                throw new InvalidOperationException(Localization2.UiStrings.INX());
            // An account cannot be its own parent.
            if (m.ParentAccountID == m.AccountID && m.AccountID > 0)
                throw new InvalidOperationException(Localization2.UiStrings.INx());
            // The parent must exist according to the `INY` count, the same check
            // `GenerateChildCodeTx` uses.
            if (m.ParentAccountID > 0 && ExecuteScalarInt(conn, tx, Localization2.UiStrings.INY(),
                    new MySqlParameter(Localization2.UiStrings.cDA(), m.ParentAccountID)) == 0)
                throw new InvalidOperationException(Localization2.UiStrings.INT());
            // Refuses a new parent that sits below the account itself, which would make a loop in
            // the tree.
            if (m.AccountID > 0 && m.ParentAccountID > 0 && IsDescendantOf(conn, tx, m.AccountID, m.ParentAccountID))
                throw new InvalidOperationException(Localization2.UiStrings.INy());

            if (m.AccountID > 0)
            {
                int currentParent = ExecuteScalarInt(conn, tx, Localization2.UiStrings.INZ(),
                    new MySqlParameter(Localization2.UiStrings.NL(), m.AccountID));
                bool currentIsMain = ExecuteScalarInt(conn, tx, Localization2.UiStrings.INz(),
                    new MySqlParameter(Localization2.UiStrings.NL(), m.AccountID)) == 1;
                // `Math.Max` makes a negative parent id compare as 0, the root. Example: current
                // parent 0 and model parent -1 count as unchanged.
                bool parentChanged = currentParent != Math.Max(0, m.ParentAccountID);
                bool kindChanged = currentIsMain != m.IsMainAccount;
                // A blocklisted account may still be edited, but it cannot be moved or switch
                // between main and child.
                if ((parentChanged || kindChanged) && BlockedByBlocklist(conn, tx, m.AccountID))
                    throw new InvalidOperationException(Localization2.UiStrings.InA());
            }

            // With an `Ina` count above 0 the account cannot be saved as a non-main account.
            if (m.AccountID > 0 && !m.IsMainAccount && ExecuteScalarInt(conn, tx, Localization2.UiStrings.Ina(),
                    new MySqlParameter(Localization2.UiStrings.NL(), m.AccountID)) > 0)
                throw new InvalidOperationException(Localization2.UiStrings.InB());

            // The `Inb` system check blocks edits unless system edits are allowed.
            if (m.AccountID > 0 && !allowSystemEdit && ExecuteScalarInt(conn, tx, Localization2.UiStrings.Inb(),
                    new MySqlParameter(Localization2.UiStrings.NL(), m.AccountID)) == 1)
                throw new InvalidOperationException(Localization2.UiStrings.InC());

            // The trimmed code must be unused, checked against every other account while the
            // account's own id is passed alongside.
            if (ExecuteScalarInt(conn, tx, Localization2.UiStrings.INV(),
                    new MySqlParameter(Localization2.UiStrings.cdl(), m.AccountCode.Trim()),
                    new MySqlParameter(Localization2.UiStrings.NL(), m.AccountID)) > 0)
                throw new InvalidOperationException(Localization2.UiStrings.Inc());

            // The trimmed name must be unique in the same way, with the `bDG` parameter.
            if (ExecuteScalarInt(conn, tx, Localization2.UiStrings.InD(),
                    new MySqlParameter(Localization2.UiStrings.bDG(), m.AccountName.Trim()),
                    new MySqlParameter(Localization2.UiStrings.NL(), m.AccountID)) > 0)
                throw new InvalidOperationException(Localization2.UiStrings.Ind());

            // The duplicate check on name and phone runs through a new `DatabaseAccess`, not the
            // save's connection and transaction.
            AccountDuplicateGuard.EnsureNotDuplicate(new DatabaseAccess(), m.AccountName, m.Phone, m.AccountID);
            // Chart compliance is checked inside the save transaction with the final code and
            // parent.
            RalveDor.AppClasses.SystemTools.ChartComplianceValidator.EnsureAccountAllowedByChart(conn, tx, m.AccountID, m.AccountCode, m.ParentAccountID);

            // The family check runs only when there is a parent and the family column exists, and
            // only for a new account or a changed parent.
            if (m.ParentAccountID > 0 && HasUasFamilyColumn())
            {
                if (m.AccountID <= 0 || ExecuteScalarInt(conn, tx, Localization2.UiStrings.INZ(),
                        new MySqlParameter(Localization2.UiStrings.NL(), m.AccountID)) != m.ParentAccountID)
                {
                    // The parent's family is normalized; a null result means no family and skips
                    // the check.
                    string family = ChartFamilyService.Normalize(ExecuteScalarString(conn, tx, Localization2.UiStrings.InE(),
                        new MySqlParameter(Localization2.UiStrings.cDA(), m.ParentAccountID)));
                    // A hidden family stops the save with an exception that carries the family
                    // name.
                    if (family != null && !ChartFamilyService.IsVisible(family))
                        throw new ChartFamilyActivationRequiredException(family);
                }
            }
        }

        /// <summary>True when <paramref name="accountId"/> appears on the parent
        /// chain of <paramref name="candidateParentId"/> (walks at most 100 levels).</summary>
        private bool IsDescendantOf(MySqlConnection conn, MySqlTransaction tx, int accountId, int candidateParentId)
        {
            // The walk stops after 100 steps, so a longer chain counts as "not a descendant".
            // Example: account 5, candidate 9, chain 9→7→5 gives true.
            int guard = 0;
            // Each step replaces `current` with its parent via `INZ`; a parent of 0 ends the walk.
            for (int current = candidateParentId;
                 current > 0 && guard++ < 100;
                 current = ExecuteScalarInt(conn, tx, Localization2.UiStrings.INZ(),
                     new MySqlParameter(Localization2.UiStrings.NL(), current)))
            {
                if (current == accountId) return true;
            }
            return false;
        }

        // ─────────────────────────────────────────────────────────
        // Row & transaction builders
        // ─────────────────────────────────────────────────────────
        private static void PopulateAccountPars(MySqlCommand cmd, AccountsNativeEditorModel m)
        {
            // Code and name are trimmed, and null becomes empty.
            cmd.Parameters.AddWithValue(Localization2.UiStrings.DUe(), (m.AccountCode ?? string.Empty).Trim());
            cmd.Parameters.AddWithValue(Localization2.UiStrings.DUf(), (m.AccountName ?? string.Empty).Trim());
            // Parent 0 or below is written as NULL (a root account).
            cmd.Parameters.AddWithValue(Localization2.UiStrings.Ink(),             m.ParentAccountID > 0 ? (object)m.ParentAccountID : (object)System.DBNull.Value);
            // An empty type falls back to `aXV`, the first type that `DescribeAccountType` knows.
            cmd.Parameters.AddWithValue(Localization2.UiStrings.Hxj(),        string.IsNullOrWhiteSpace(m.AccountType) ? Localization2.UiStrings.aXV() : m.AccountType);
            cmd.Parameters.AddWithValue(Localization2.UiStrings.Hxl(),              m.DMType);
            // Category 0 or below is written as NULL.
            cmd.Parameters.AddWithValue(Localization2.UiStrings.HxK(),            m.AccountCatID > 0 ? (object)m.AccountCatID : (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue(Localization2.UiStrings.bDg(),               m.Notes ?? string.Empty);
            cmd.Parameters.AddWithValue(Localization2.UiStrings.InL(),        m.IsMainAccount ? 1 : 0);
            cmd.Parameters.AddWithValue(Localization2.UiStrings.Inl(),               m.Email ?? string.Empty);
            cmd.Parameters.AddWithValue(Localization2.UiStrings.InM(),               m.Phone ?? string.Empty);
            cmd.Parameters.AddWithValue(Localization2.UiStrings.HxL(),             m.Address ?? string.Empty);
            // Credit limit is bound to parameter `fVH`, the same name the paging query uses for
            // its row limit.
            cmd.Parameters.AddWithValue(Localization2.UiStrings.fVH(),          m.CreditLimit);
            // A price tier of 0 or below is stored as 1.
            cmd.Parameters.AddWithValue(Localization2.UiStrings.Inm(),             m.DefaultPriceTier > 0 ? m.DefaultPriceTier : 1);
            // Main accounts never carry a default cost center.
            int? defaultCenterId = !m.IsMainAccount ? m.DefaultCostCenterID : (int?)null;

            // Child accounts without a cost center fall back to the user's locked
            // cost center.
            if (!m.IsMainAccount && (!defaultCenterId.HasValue || defaultCenterId.Value <= 0))
            {
                int lockedCenterId = MelroliaCostCenterScope.LockedCenterId;
                if (lockedCenterId > 0) defaultCenterId = lockedCenterId;
            }
            cmd.Parameters.AddWithValue(Localization2.UiStrings.InN(),             m.ContactPerson ?? string.Empty);
            // An empty currency policy falls back to `Icr`; otherwise it is trimmed.
            cmd.Parameters.AddWithValue(Localization2.UiStrings.Inn(),              string.IsNullOrWhiteSpace(m.CurrencyPolicy) ? Localization2.UiStrings.Icr() : m.CurrencyPolicy.Trim());
            // A currency id of 0 or below, or null, is written as NULL.
            cmd.Parameters.AddWithValue(Localization2.UiStrings.InO(),    m.DefaultCurrencyID != null && m.DefaultCurrencyID.Value > 0 ? (object)m.DefaultCurrencyID.Value : (object)DBNull.Value);
            // The center is bound only as a value; `InsertNew` and `UpdateExisting` decide whether
            // the SQL uses the column.
            cmd.Parameters.AddWithValue(Localization2.UiStrings.Ino(),        defaultCenterId != null && defaultCenterId.Value > 0 ? (object)defaultCenterId.Value : (object)DBNull.Value);
            cmd.Parameters.AddWithValue(Localization2.UiStrings.InP(),               m.IsMonetary ? 1 : 0);
            cmd.Parameters.AddWithValue(Localization2.UiStrings.Inp(),    m.AllowRevaluation ? 1 : 0);
        }

        internal int InsertNew(MySqlConnection conn, MySqlTransaction tx, AccountsNativeEditorModel m)
        {
            // Level = the parent's computed level + 1; a root account is level 1. The value is
            // later clamped to at least 1.
            int level = m.ParentAccountID > 0
                ? AccountTreeMoveService.ComputeLevel(conn, tx, m.ParentAccountID) + 1
                : 1;
            bool hasFamily = HasUasFamilyColumn();
            // A child takes its family from the parent's `InE` value; without a parent or a family
            // column it is empty.
            string family = hasFamily && m.ParentAccountID > 0
                ? ExecuteScalarString(conn, tx, Localization2.UiStrings.InE(),
                    new MySqlParameter(Localization2.UiStrings.cDA(), m.ParentAccountID))
                : string.Empty;
            if (m.ParentAccountID > 0)
            {
                // The parent is prepared for a child before the insert.
                AccountHierarchyRules.PrepareParentForChild(conn, tx, m.ParentAccountID);
            }
            bool hasCostCenter = HasDefaultCostCenterColumn();
            // Column list and value list grow in step: `InF`/`Ing` for the family, `Inf`/`InH` for
            // the cost center. `cEr` closes the statement.
            string sql =
                Localization2.UiStrings.Ine() +
                (hasFamily ? Localization2.UiStrings.InF() : string.Empty) +
                (hasCostCenter ? Localization2.UiStrings.Inf() : string.Empty) +
                Localization2.UiStrings.InG() +
                (hasFamily ? Localization2.UiStrings.Ing() : string.Empty) +
                (hasCostCenter ? Localization2.UiStrings.InH() : string.Empty) +
                Localization2.UiStrings.cEr();
            using (MySqlCommand cmd = new MySqlCommand(sql, conn, tx))
            {
                PopulateAccountPars(cmd, m);
                // A computed level of 0 or below is stored as 1.
                cmd.Parameters.AddWithValue(Localization2.UiStrings.Inh(), level <= 0 ? 1 : level);
                if (hasFamily)
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.InI(),
                        !string.IsNullOrWhiteSpace(family) ? (object)family.Trim() : (object)DBNull.Value);
                // The statement's scalar result is returned as the new account id.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        private void UpdateExisting(MySqlConnection conn, MySqlTransaction tx, AccountsNativeEditorModel m)
        {
            // The family is re-stamped only when the column exists, a parent is set and the code
            // is not in `UasChart2026Catalog`. Catalog accounts keep their stored family.
            bool stampFamily = HasUasFamilyColumn() && m.ParentAccountID > 0
                && !UasChart2026Catalog.Contains((m.AccountCode ?? string.Empty).Trim());
            string family = stampFamily
                ? ExecuteScalarString(conn, tx, Localization2.UiStrings.InE(),
                    new MySqlParameter(Localization2.UiStrings.cDA(), m.ParentAccountID))
                : string.Empty;
            int level = m.ParentAccountID > 0
                ? AccountTreeMoveService.ComputeLevel(conn, tx, m.ParentAccountID) + 1
                : 1;
            // The previous parent is read before the update, so the code can tell whether the
            // account moved.
            int previousParent = AccountHierarchyRules.CurrentParentOf(conn, tx, m.AccountID);
            // A different new parent is prepared, as `SaveAccount` already did before building the
            // move plan.
            if (m.ParentAccountID > 0 && m.ParentAccountID != previousParent)
            {
                AccountHierarchyRules.PrepareParentForChild(conn, tx, m.ParentAccountID);
            }
            bool hasCostCenter = HasDefaultCostCenterColumn();
            // `Ini` is followed by the cost-center part (`InJ`) and the family part (`Inj`) only
            // when they apply, then `InK` with the id filter.
            string sql =
                Localization2.UiStrings.Ini() +
                (hasCostCenter ? Localization2.UiStrings.InJ() : string.Empty) +
                (stampFamily ? Localization2.UiStrings.Inj() : string.Empty) +
                Localization2.UiStrings.InK();

            using (MySqlCommand cmd = new MySqlCommand(sql, conn, tx))
            {
                PopulateAccountPars(cmd, m);
                cmd.Parameters.AddWithValue(Localization2.UiStrings.NL(), m.AccountID);
                cmd.Parameters.AddWithValue(Localization2.UiStrings.Inh(), level <= 0 ? 1 : level);
                if (stampFamily)
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.InI(),
                        !string.IsNullOrWhiteSpace(family) ? (object)family.Trim() : (object)DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            // The old parent is settled after the account has left it, in the same transaction.
            if (previousParent > 0 && previousParent != m.ParentAccountID)
            {
                AccountHierarchyRules.SettleParentAfterChildLeft(conn, tx, previousParent);
            }
        }

        /// <summary>Generates the next free child code under a parent. Runs on the
        /// caller's connection and transaction.</summary>
        private string GenerateChildCodeTx(MySqlConnection conn, MySqlTransaction tx,
                                           int parentId, bool isMainChild, int digits)
        {
            // Requires a positive parent that exists, checked with the same `INY` count as
            // `ValidateSave`.
            if (parentId <= 0)
                throw new InvalidOperationException(Localization2.UiStrings.InQ());
            if (ExecuteScalarInt(conn, tx, Localization2.UiStrings.INY(),
                    new MySqlParameter(Localization2.UiStrings.cDA(), parentId)) == 0)
                throw new InvalidOperationException(Localization2.UiStrings.INT());
            // Width is clamped to 1..8; for example 12 becomes 8 and 0 becomes 1.
            if (digits < 1) digits = 1;
            if (digits > 8) digits = 8;
            // A blank `Inq` value for the parent stops generation with `INR`.
            if (string.IsNullOrWhiteSpace(ExecuteScalarString(conn, tx, Localization2.UiStrings.Inq(),
                    new MySqlParameter(Localization2.UiStrings.cDA(), parentId))))
                throw new InvalidOperationException(Localization2.UiStrings.InR());
            // Reads the parent row; a null row throws the missing-parent message `INT`.
            AccountTreeMoveService.AccountRow parent = AccountTreeMoveService.ReadAccount(conn, tx, parentId);
            if (parent == null)
                throw new InvalidOperationException(Localization2.UiStrings.INT());
            // The numbering itself is delegated to the tree-move service, with the clamped width
            // and the kind of child.
            return AccountTreeMoveService.GenerateChildCode(conn, tx, parent, digits, null, isMainChild);
        }

        private static void Log(Exception ex, string operation, string detail)
        {
            // All repository failures are logged under the Database category at Error severity,
            // with the caller's operation and detail text.
            MelroliaErrorHandling.TryLogException(
                ex, MelroliaErrorCategory.Database,
                operation, null, Localization2.UiStrings.INo(), detail, null, null, null,
                MelroliaErrorSeverity.Error);
        }

        private AccountsNativeRow ReadRow(IDataRecord r)
        {
            // The type is read once and used for both the raw value and the display text.
            string accType = ToStr(r[Localization2.UiStrings.eZ()]);
            // Core columns are read directly from the row. A NULL parent becomes null, while other
            // NULLs become 0, empty or false.
            AccountsNativeRow row = new AccountsNativeRow
            {
                AccountID         = ToInt(r[Localization2.UiStrings.ey()]),
                AccountCode       = ToStr(r[Localization2.UiStrings.z()]),
                AccountName       = ToStr(r[Localization2.UiStrings.aa()]),
                ParentAccountID   = ToNullableInt(r[Localization2.UiStrings.CPR()]),
                ParentName        = ToStr(r[Localization2.UiStrings.CWV()]),
                AccountType       = accType,
                AccountTypeText   = DescribeAccountType(accType),
                AccountCatID     = ToInt(r[Localization2.UiStrings.CPv()]),
                AccountCatName    = ToStr(r[Localization2.UiStrings.DAt()]),
                DMType           = ToInt(r[Localization2.UiStrings.CPs()]),
                AccLevel         = ToInt(r[Localization2.UiStrings.Dep()]),
                IsMainAccount    = ToBool(r[Localization2.UiStrings.bbt()]),
                IsSystem         = ToBool(r[Localization2.UiStrings.bxT()]),
                Phone            = ToStr(r[Localization2.UiStrings.ac()]),
                Address          = ToStr(r[Localization2.UiStrings.iW()]),
                Notes            = ToStr(r[Localization2.UiStrings.HA()]),
                CreditLimit      = ToDecimal(r[Localization2.UiStrings.DDb()])
            };
            // Optional columns go through `ReadOptionalColumn`, so their absence gives empty or
            // null instead of an exception.
            row.UasFamily = ReadOptionalColumn(r, Localization2.UiStrings.CPW());
            // A row is hidden only when it has a family and that family is not visible; a blank
            // family is never hidden.
            row.IsFamilyHidden = !string.IsNullOrWhiteSpace(row.UasFamily)
                && !ChartFamilyService.IsVisible(row.UasFamily);
            row.RelatedPartyType = ReadOptionalColumn(r, Localization2.UiStrings.dgq());
            row.DefaultCostCenterID = ToNullableInt(ReadOptionalColumn(r, Localization2.UiStrings.BhT()));
            return row;
        }

        // Reads an optional column; returns empty when the reader lacks it.
        private static string ReadOptionalColumn(IDataRecord r, string columnName)
        {
            for (int i = 0; i < r.FieldCount; i++)
            {
                // Names are compared case-insensitively and the first match wins; every call scans
                // all columns.
                if (!string.Equals(r.GetName(i), columnName, StringComparison.OrdinalIgnoreCase)) continue;
                return ToStr(r.GetValue(i));
            }
            return string.Empty;
        }

        private static string DescribeAccountType(string accountType)
        {
            // Known type codes map to display text; any other value, including empty, is returned
            // as is.
            if (accountType == Localization2.UiStrings.aXV()) return Localization2.UiStrings.FU();
            if (accountType == Localization2.UiStrings.bat()) return Localization2.UiStrings.Fu();
            if (accountType == Localization2.UiStrings.baT()) return Localization2.UiStrings.FV();
            if (accountType == Localization2.UiStrings.BVp()) return Localization2.UiStrings.Ikg();
            if (accountType == Localization2.UiStrings.baU()) return Localization2.UiStrings.IkG();
            return accountType;
        }

        // ─────────────────────────────────────────────────────────
        // Save lock and one-shot helpers
        // ─────────────────────────────────────────────────────────
        private static bool TryAcquireLock(MySqlConnection conn)
        {
            try
            {
                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.Inr(), conn))
                {
                    // True only when the scalar is exactly 1; any other result, or an exception,
                    // counts as not locked.
                    return ToInt(cmd.ExecuteScalar()) == 1;
                }
            }
            catch (Exception ex)
            {
                Log(ex, Localization2.UiStrings.InS(), Localization2.UiStrings.Ins());
                return false;
            }
        }

        private static void ReleaseLock(MySqlConnection conn)
        {
            try
            {
                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.InT(), conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // A release failure is logged and not thrown, so it cannot hide the result of the
                // save.
                Log(ex, Localization2.UiStrings.Int(), Localization2.UiStrings.InU());
            }
        }

        private static int ExecuteScalarInt(MySqlConnection conn, MySqlTransaction tx, string sql, params MySqlParameter[] pars)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, conn, tx))
            {
                // A null or empty parameter array adds nothing.
                if (pars != null && pars.Length != 0) cmd.Parameters.AddRange(pars);
                return ToInt(cmd.ExecuteScalar());
            }
        }

        private static string ExecuteScalarString(MySqlConnection conn, MySqlTransaction tx, string sql, params MySqlParameter[] pars)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, conn, tx))
            {
                if (pars != null && pars.Length != 0) cmd.Parameters.AddRange(pars);
                // Never returns null, so callers can call `Trim` on the result.
                return ToStr(cmd.ExecuteScalar());
            }
        }

        private static string ToStr(object value)
        {
            if (value != null && value != System.DBNull.Value) return Convert.ToString(value);
            return string.Empty;
        }

        private static int ToInt(object value)
        {
            if (value == null || value == System.DBNull.Value) return 0;
            int result;
            // Parses the string form, so values that are not plain integers give 0. Example:
            // decimal 12.5 gives "12.5" and then 0; 5000000000 overflows `int` and also gives 0.
            return int.TryParse(Convert.ToString(value), out result) ? result : 0;
        }

        private static int? ToNullableInt(object value)
        {
            int result = ToInt(value);
            // 0 and negative values become null, so "no id" and "no row" look the same.
            if (result <= 0) return null;
            return result;
        }

        private static decimal ToDecimal(object value)
        {
            // Unlike the other converters here, this one delegates to `FormKit.ToDecimalOrThrow`
            // rather than mapping bad input to a default.
            return FormKit.ToDecimalOrThrow(value);
        }

        private static bool ToBool(object value)
        {
            if (value == null || value == System.DBNull.Value) return false;
            // A real `bool` is returned as is. Otherwise the value's text must equal `Ro`, or
            // `BIx` ignoring case; anything else is false.
            if (value is bool) return (bool)value;
            string s = Convert.ToString(value);
            return s == Localization2.UiStrings.Ro() || s.Equals(Localization2.UiStrings.BIx(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
