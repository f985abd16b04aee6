/*
 * Audits the current database's chart of accounts and posting setup and collects severity-tagged
 * findings into a ChartComplianceReport. Validate loads every account once through LoadAccounts
 * and then runs the general checks: guide codes, posting roles, family prefixes, header posting
 * accounts and leaf accounts with children. Under the Uas2026 standard it adds the family,
 * hidden-role, memo-balance, reclassification and posted-journal layers, and each of these runs
 * inside RunLayer. The finished report is stored under a lock as LastReport, and a callback
 * registered with the database context clears it. RunInBackground runs Validate on a pool task and
 * logs the result. EnsureAccountAllowedByChart and the internal balance helpers reuse the same
 * catalog and query logic for callers outside the report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// All state is static and shared by every caller. Sync guards only _lastReport, so concurrent
    /// Validate runs each build their own report and whichever finishes last becomes LastReport.
    /// </summary>
    public static class ChartComplianceValidator
    {
        private const string Source = nameof(ChartComplianceValidator);

        /// <summary>
        /// Caps the items LogReport writes; items past this cap are only counted in a trailing
        /// line.
        /// </summary>
        private const int MaxLoggedItems = 80;

        public const string CodeMemoBalance = "MEMO-BALANCE";

        /// <summary>
        /// Lock object for every read and write of _lastReport.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// QueryAccountBalances uses this as the retained_at value of the lower-bound clause when
        /// neither from nor asOf is given.
        /// </summary>
        private static readonly DateTime OpenEndedAsOf = new DateTime(9999, 12, 31);

        /// <summary>
        /// Each key is an account code whose balance FindReclassIssues checks against the
        /// tolerance; the value is the account named in the resulting message. The key codes
        /// Sql040, Sql044 and Sql046 are all among the codes FindReclassIssues queries (the first
        /// into balances, the other two into results), so LookupBalance finds a figure for each.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] GuideAltReclassTargets =
        {
            new KeyValuePair<string, string>(ChartComplianceQueries.Sql040(), ChartComplianceQueries.Sql041()),
            new KeyValuePair<string, string>(ChartComplianceQueries.Sql044(), ChartComplianceQueries.Sql045()),
            new KeyValuePair<string, string>(ChartComplianceQueries.Sql046(), ChartComplianceQueries.Sql047())
        };

        /// <summary>
        /// Holds the last report Validate completed. It is null before the first run and after the
        /// database-context callback clears it.
        /// </summary>
        private static ChartComplianceReport _lastReport;

        /// <summary>
        /// Returns the very object Validate stored, so a caller reading it shares its Items list
        /// with any other reader.
        /// </summary>
        public static ChartComplianceReport LastReport
        {
            get { lock (Sync) { return _lastReport; } }
        }

        /// <summary>
        /// Registers a reset with DaqiqDatabaseContext under this class's name. When the context
        /// runs its registered callbacks, a report built for one database key stops being served as
        /// LastReport.
        /// </summary>
        static ChartComplianceValidator()
        {
            DaqiqDatabaseContext.Register(nameof(ChartComplianceValidator), () =>
            {
                lock (Sync) { _lastReport = null; }
            });
        }

        /// <summary>
        /// Fire-and-forget: the caller gets no task to await or inspect. When the database is not
        /// applied, it returns at once and nothing is queued.
        /// </summary>
        public static void RunInBackground(string trigger)
        {
            if (!DatabaseAccess.IsDatabaseApplied)
                return;

            Task.Run(() =>
            {
                // Exceptions from Validate or LogReport are caught here and logged at Info
                // severity, so the pool task does not end in an unobserved fault.
                try
                {
                    LogReport(Validate(trigger));
                }
                catch (Exception ex)
                {
                    DaqiqErrorHandling.LogNonCritical(ex, ChartComplianceTexts.SVC031, DaqiqErrorCategory.Accounting,
                        null, Source, DaqiqErrorSeverity.Info);
                }
            });
        }

        /// <summary>
        /// Runs synchronously on one DatabaseAccess shared by all checks. The order matters:
        /// CheckPostingRoles fills resolvedRoles, which CheckHiddenFamilyRolesReadOnly reads later.
        /// The general checks are not wrapped by RunLayer, so an exception in them leaves this
        /// method and _lastReport keeps its previous value.
        /// </summary>
        public static ChartComplianceReport Validate(string trigger = null)
        {
            // A null trigger is stored as an empty string. The standard and its raw setting value
            // are captured once here and used by every check below.
            ChartComplianceReport report = new ChartComplianceReport
            {
                Trigger = trigger ?? string.Empty,
                DatabaseKey = DaqiqDatabaseContext.CurrentKey,
                Standard = ChartStandardResolver.Current,
                StandardSettingValue = ChartStandardResolver.CurrentSettingValue
            };

            using (DatabaseAccess db = new DatabaseAccess())
            {
                // This one probe decides both the column list of LoadAccounts and whether the
                // family layers run.
                report.HasFamilyColumn = DaqiqSchemaContract.HasChartFamilyColumn(db);

                List<PostingAccountSettingsService.AccountSnapshot> accounts;
                Dictionary<int, ChartAccountRow> rowsById;
                LoadAccounts(db, report.HasFamilyColumn, out accounts, out rowsById);
                report.AccountsCount = accounts.Count;

                // Opening Info item: the standard caption, then either the empty-value text or a
                // separator followed by the raw setting value.
                Add(report, ChartComplianceSeverity.Info, ChartComplianceTexts.SVC032,
                    ChartComplianceTexts.SVC033 + report.StandardCaption +
                    (string.IsNullOrWhiteSpace(report.StandardSettingValue)
                        ? Localization2.UiStrings.EmptyValueText()
                        : ChartComplianceTexts.SVC034 + report.StandardSettingValue));

                CheckGuideAccounts(report, rowsById);
                // Ordinal map from role key to effective AccountID. CheckPostingRoles fills it
                // only with resolved roles, and only the hidden-family layer reads it.
                Dictionary<string, int> resolvedRoles = new Dictionary<string, int>(StringComparer.Ordinal);
                CheckPostingRoles(db, report, accounts, resolvedRoles);
                CheckInactiveEnums(report, accounts);
                CheckHeaderPostingAccounts(db, report);
                CheckLeafHasOpenChildren(db, report);

                // Every layer from here on runs only under Uas2026. Under any other standard the
                // report holds only the general checks.
                if (report.Standard == ChartStandard.Uas2026)
                {
                    if (report.HasFamilyColumn)
                    {
                        // Both family layers read ChartAccountRow.Family, which is always empty
                        // without the column, so they are skipped and a MEMO-SKIP Info item is
                        // added instead.
                        RunLayer(report, ChartComplianceTexts.SVC120, () => CheckFamilies(report, rowsById));
                        RunLayer(report, ChartComplianceTexts.SVC121, () => CheckHiddenFamilyRolesReadOnly(db, report, rowsById, resolvedRoles));
                    }
                    else
                    {
                        Add(report, ChartComplianceSeverity.Info, "MEMO-SKIP",
                            ChartComplianceTexts.SVC035);
                    }
                    // The tolerance is read and clamped once, so the memo layer and the statement
                    // layer compare against the same value.
                    decimal tolerance = ReadMemoTolerance();
                    RunLayer(report, ChartComplianceTexts.SVC070, () => CheckMemoBalance(db, report, tolerance));
                    RunLayer(report, ChartComplianceTexts.SVC076, () => CheckFinancialStatementBalance(db, report, tolerance));
                    // The posted-journal layer takes no tolerance; any row its query returns is
                    // reported.
                    RunLayer(report, ChartComplianceTexts.SVC022, () => CheckPostedJournalBalance(db, report));
                }
            }

            // The report is published only after every check has run, so LastReport never exposes
            // a half-filled report from this method.
            lock (Sync)
            {
                _lastReport = report;
            }

            return report;
        }

        /// <summary>
        /// One Accounts row with its string columns trimmed. Family stays empty when the schema has
        /// no family column.
        /// </summary>
        private sealed class ChartAccountRow
        {
            public int AccountID;
            public int? ParentAccountID;
            public string Code;
            public string Name;
            public string AccountType;
            public int DMType;
            public bool IsMain;
            public string Family;
        }

        /// <summary>
        /// When the family column is absent, an empty literal is selected under the same alias, so
        /// the row reads below work on either schema. accounts receives every account, headers
        /// included, with IsMainAccount set. A null table leaves both collections empty. With a
        /// repeated AccountID, the last row wins in rowsById but both rows enter accounts.
        /// </summary>
        private static void LoadAccounts(DatabaseAccess db, bool hasFamilyColumn,
            out List<PostingAccountSettingsService.AccountSnapshot> accounts, out Dictionary<int, ChartAccountRow> rowsById)
        {
            DataTable dt = db.GetData(
                "SELECT AccountID, ParentAccountID, Code, Name, AccountType, DMType, IsMain, " +
                (hasFamilyColumn ? "ChartFamily" : "''") +
                " AS ChartFamily FROM Accounts");

            accounts = new List<PostingAccountSettingsService.AccountSnapshot>();
            rowsById = new Dictionary<int, ChartAccountRow>();
            if (dt == null)
                return;

            foreach (DataRow row in dt.Rows)
            {
                // ParentAccountID is the only column checked for DBNull. Convert.ToInt32 throws on
                // DBNull in AccountID, DMType or IsMain, and that exception leaves Validate.
                // Convert.ToString returns an empty string for DBNull, so the ?? guards apply only
                // to a null object.
                ChartAccountRow r = new ChartAccountRow
                {
                    AccountID = Convert.ToInt32(row[AccountsTable.AccountID]),
                    ParentAccountID = row[AccountsTable.ParentAccountID] != DBNull.Value
                        ? (int?)Convert.ToInt32(row[AccountsTable.ParentAccountID])
                        : null,
                    Code = (Convert.ToString(row[AccountsTable.Code]) ?? string.Empty).Trim(),
                    Name = (Convert.ToString(row[AccountsTable.Name]) ?? string.Empty).Trim(),
                    AccountType = (Convert.ToString(row[AccountsTable.AccountType]) ?? string.Empty).Trim(),
                    DMType = Convert.ToInt32(row[AccountsTable.DMType]),
                    IsMain = Convert.ToInt32(row[AccountsTable.IsMain]) != 0,
                    Family = (Convert.ToString(row[AccountsTable.ChartFamily]) ?? string.Empty).Trim()
                };

                rowsById[r.AccountID] = r;
                accounts.Add(new PostingAccountSettingsService.AccountSnapshot
                {
                    AccountID = r.AccountID,
                    AccountCode = r.Code,
                    AccountType = r.AccountType,
                    IsMainAccount = r.IsMain
                });
            }
        }

        /// <summary>
        /// Puts each coded account in one of three groups: listed in the catalog (then its name is
        /// compared after Fold), an analytic descendant of a catalog account, or outside the guide.
        /// Both counts are written to the report under any standard, but the per-code items appear
        /// only under Uas2026. Because of Fold, a stored name that differs from the catalog name
        /// only in repeated spaces or in أ versus ا is not a mismatch.
        /// </summary>
        private static void CheckGuideAccounts(ChartComplianceReport report, Dictionary<int, ChartAccountRow> rowsById)
        {
            bool uas = report.Standard == ChartStandard.Uas2026;
            List<string> outsideGuide = new List<string>();
            List<string> nameMismatch = new List<string>();
            int analyticAccounts = 0;

            // Ordinal code order makes the capped lists below deterministic: the lowest 40 codes
            // are the ones reported.
            foreach (ChartAccountRow row in rowsById.Values.OrderBy(a => a.Code, StringComparer.Ordinal))
            {
                // Accounts with an empty code are skipped and enter no list and no count.
                if (row.Code.Length == 0)
                    continue;

                UasChart2026Entry entry;
                if (UasChart2026Catalog.TryGet(row.Code, out entry))
                {
                    if (!string.Equals(Fold(entry.Name), Fold(row.Name), StringComparison.Ordinal))
                        nameMismatch.Add(row.Code);
                }
                else if (IsEffectiveAnalyticParent(row, rowsById))
                {
                    analyticAccounts++;
                }
                else
                {
                    outsideGuide.Add(row.Code);
                }
            }

            report.AccountsOutsideGuide = outsideGuide.Count;
            report.AnalyticAccounts = analyticAccounts;

            // Outside-guide codes become Danger items and name mismatches become Warning items,
            // each capped at 40. The report counters above still hold the full totals.
            if (uas)
            {
                foreach (string code in outsideGuide.Take(40))
                    Add(report, ChartComplianceSeverity.Danger, ChartComplianceTexts.SVC122, ChartComplianceTexts.SVC123 + code);

                foreach (string code in nameMismatch.Take(40))
                    Add(report, ChartComplianceSeverity.Warning, ChartComplianceTexts.SVC124, ChartComplianceTexts.SVC125 + code);

                // Catalog codes with no matching Accounts row. This is Danger when the family
                // column exists and Warning otherwise, with at most 30 codes shown before the
                // overflow marker.
                HashSet<string> dbCodes = new HashSet<string>(rowsById.Values.Select(a => a.Code), StringComparer.Ordinal);
                List<string> missingFromDb = UasChart2026Catalog.All.Keys
                    .Where(k => !dbCodes.Contains(k))
                    .OrderBy(k => k, StringComparer.Ordinal)
                    .ToList();
                if (missingFromDb.Count > 0)
                {
                    Add(report, report.HasFamilyColumn ? ChartComplianceSeverity.Danger : ChartComplianceSeverity.Warning, ChartComplianceTexts.SVC126,
                        ChartComplianceTexts.SVC127 + missingFromDb.Count.ToString(CultureInfo.InvariantCulture) + ChartComplianceTexts.SVC042 + Preview(missingFromDb, 30));
                }
            }
            else
            {
                // Outside Uas2026, only one Info item is added, giving both counts.
                Add(report, ChartComplianceSeverity.Info, ChartComplianceTexts.SVC128,
                    ChartComplianceTexts.SVC129 + outsideGuide.Count.ToString(CultureInfo.InvariantCulture) +
                    ChartComplianceTexts.SVC130 + nameMismatch.Count.ToString(CultureInfo.InvariantCulture) + ChartComplianceTexts.SVC131);
            }
        }

        /// <summary>
        /// Walks up the parent chain, and the first ancestor found in the catalog decides. If that
        /// ancestor is not a header, the row counts as analytic. If it is a header, the row counts
        /// only when the child on the path below that ancestor has an analytic-suffix code. For a
        /// chain R → P (not in catalog) → G (catalog header), the test is IsAnalyticSuffix(P.Code,
        /// G.Code). A missing parent, no parent, or no catalog ancestor yields false.
        /// </summary>
        private static bool IsEffectiveAnalyticParent(ChartAccountRow row, Dictionary<int, ChartAccountRow> rowsById)
        {
            int guard = 0;
            ChartAccountRow current = row;
            // guard runs from 0 to 19, so at most 20 steps are taken. A ParentAccountID cycle
            // therefore ends and returns false instead of looping.
            while (current.ParentAccountID.HasValue && guard++ < 20)
            {
                ChartAccountRow parent;
                if (!rowsById.TryGetValue(current.ParentAccountID.Value, out parent))
                    return false;
                UasChart2026Entry entry;
                if (UasChart2026Catalog.TryGet(parent.Code, out entry))
                    return !entry.IsHeader || UasChart2026Catalog.IsAnalyticSuffix(current.Code, parent.Code);
                current = parent;
            }
            return false;
        }

        /// <summary>
        /// Normalizes a name for comparison. It trims the ends, turns each run of whitespace into
        /// one space, drops U+0640, and maps three alef forms to bare alef. For example, "  أصول
        /// ثابتة " becomes "اصول ثابتة". Null or empty input gives an empty string, and the letter
        /// case is left unchanged.
        /// </summary>
        private static string Fold(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            StringBuilder sb = new StringBuilder(value.Length);
            bool space = false;
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsWhiteSpace(c))
                {
                    if (!space)
                        sb.Append(' ');
                    space = true;
                    continue;
                }
                space = false;
                if (c == '\u0640')
                    continue; // تطويل عربي بلا معنى
                // Only these three letters are rewritten; every other character is appended as it
                // is.
                switch (c)
                {
                    case 'أ':
                    case 'إ':
                    case 'آ':
                        c = 'ا';
                        break;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads PostingAccountSettings and indexes its rows by role key. Each expected role is
        /// then resolved from its own row, or else from the row of its read alias, and the report
        /// counters are updated. Role problems are Danger under Uas2026 and Info otherwise. The
        /// method ends by cross-checking the role registry against the Uas2026 catalog in both
        /// directions, under any standard.
        /// </summary>
        private static void CheckPostingRoles(DatabaseAccess db, ChartComplianceReport report,
            List<PostingAccountSettingsService.AccountSnapshot> accounts,
            Dictionary<string, int> resolvedRoles)
        {
            LookupTables lookup = new LookupTables
            {
                IsUas = report.Standard == ChartStandard.Uas2026
            };

            // When the column is missing, a literal 0 is selected under the same alias, so Resolve
            // can read IsMinimalChartSnapshot on either schema.
            bool hasMinimalColumn = DaqiqSchemaProbeCache.ColumnExists(
                db,
                DaqiqConstants.Tables.PostingAccountSettings,
                PostingAccountSettingsTable.IsMinimalChartSnapshot);

            DataTable settings = db.GetData(
                "SELECT RoleKey, AccountCode, RuleIsEnabled, RuleIsRequired, AccountID, BlockedCount, AccountType, " +
                (hasMinimalColumn ? "IsMinimalChartSnapshot" : "0") +
                " AS IsMinimalChartSnapshot " +
                "FROM PostingAccountSettings");

            Dictionary<string, DataRow> byRole = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            if (settings != null)
            {
                foreach (DataRow row in settings.Rows)
                {
                    string key = (Convert.ToString(row[PostingAccountSettingsTable.RoleKey]) ?? string.Empty).Trim();
                    // Blank keys are ignored, and for a repeated RoleKey the first row returned is
                    // the one kept.
                    if (key.Length > 0 && !byRole.ContainsKey(key))
                        byRole[key] = row;
                }
            }

            // ToDictionary throws on a repeated AccountID. This check is not wrapped by RunLayer,
            // so such an exception leaves Validate.
            lookup.AccountsById = accounts.ToDictionary(a => a.AccountID);
            // Accounts with an empty code are left out, and a code shared by several accounts maps
            // to all of them, so the resolver can see ambiguous codes.
            lookup.byCode = accounts
                .Where(a => a.AccountCode.Length > 0)
                .GroupBy(a => a.AccountCode, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

            // Under Uas2026, only enabled catalog roles are expected; otherwise every role in
            // PostingRuleKeys.AllRoles is. Duplicates are removed and the keys are ordered
            // ordinally, so the item order is stable.
            IEnumerable<string> expectedRoles = lookup.IsUas
                ? UasPostingRoles2026Catalog.All.Values.Where(r => r.IsEnabled).Select(r => r.RuleKey)
                : PostingRuleKeys.AllRoles;

            foreach (string roleKey in expectedRoles.Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
            {
                report.RolesChecked++;

                // The TryGet result is deliberately not checked. role2026 stays null for roles
                // outside the catalog, and it is used only for the preset-account warning below.
                UasPostingRole2026 role2026;
                UasPostingRoles2026Catalog.TryGet(roleKey, out role2026);

                PostingAccountSettingsService.PostingRuleResolution resolution = null;
                string aliasTarget = null;
                DataRow row;
                // An alias is tried only when the role has no row of its own. The resolution is
                // computed under the alias key and then tagged with it, which RolesViaAlias counts
                // below.
                if (byRole.TryGetValue(roleKey, out row))
                {
                    resolution = Resolve(row, roleKey, ref lookup);
                }
                else
                {
                    DataRow aliasRow;
                    if (PostingRuleKeys.TryGetReadAlias(roleKey, out aliasTarget) &&
                        byRole.TryGetValue(aliasTarget, out aliasRow))
                    {
                        resolution = Resolve(aliasRow, aliasTarget, ref lookup);
                        resolution.AliasOfRuleKey = aliasTarget;
                    }
                }

                // Neither the role nor its alias has a settings row. Under Uas2026 this is Danger;
                // otherwise it is Info, and an extra trailing text is appended to the message.
                if (resolution == null)
                {
                    report.RolesUnresolved++;
                    Add(report, lookup.IsUas ? ChartComplianceSeverity.Danger : ChartComplianceSeverity.Info, ChartComplianceTexts.SVC045,
                        ChartComplianceTexts.SVC046 + roleKey + (lookup.IsUas ? Localization2.UiStrings.EmptyValueText() : ChartComplianceTexts.SVC048));
                    continue;
                }

                if (!string.IsNullOrEmpty(resolution.AliasOfRuleKey))
                    report.RolesViaAlias++;

                // A type mismatch is reported, but it does not stop the role from being counted
                // below as resolved or unresolved, so one role can add to both RolesTypeMismatch
                // and RolesResolved.
                if (resolution.TypeMismatch)
                {
                    report.RolesTypeMismatch++;
                    Add(report, lookup.IsUas ? ChartComplianceSeverity.Danger : ChartComplianceSeverity.Info, ChartComplianceTexts.SVC049,
                        ChartComplianceTexts.SVC050 + resolution.ExpectedAccountType + ChartComplianceTexts.SVC042 + roleKey);
                }

                if (resolution.IsResolved)
                {
                    report.RolesResolved++;
                    if (resolvedRoles != null)
                        resolvedRoles[roleKey] = resolution.EffectiveAccountID;
                    // Warns when the catalog gives a preset AccountId that differs from the
                    // effective account and the resolution's Source equals SVC132.
                    if (lookup.IsUas && role2026 != null && role2026.AccountId.HasValue &&
                        role2026.AccountId.Value != resolution.EffectiveAccountID &&
                        resolution.Source == ChartComplianceTexts.SVC132)
                    {
                        Add(report, ChartComplianceSeverity.Warning, ChartComplianceTexts.SVC051,
                            ChartComplianceTexts.SVC052 + roleKey);
                    }
                }
                else
                {
                    report.RolesUnresolved++;
                    // An unresolved role is Danger only under Uas2026 and only when the rule is
                    // required or enabled; in every other case it is Info.
                    ChartComplianceSeverity level = lookup.IsUas && (resolution.IsRequired || resolution.IsEnabled)
                        ? ChartComplianceSeverity.Danger
                        : ChartComplianceSeverity.Info;
                    Add(report, level, ChartComplianceTexts.SVC133,
                        (resolution.IsEnabled ? ChartComplianceTexts.SVC053 : ChartComplianceTexts.SVC054) + roleKey);
                }
            }

            // Settings rows whose key is not in the role registry each get an Info item, in
            // ordinal order.
            foreach (string unknownKey in byRole.Keys.Where(k => !PostingRuleKeys.AllRoles.Contains(k, StringComparer.Ordinal))
                         .OrderBy(k => k, StringComparer.Ordinal))
            {
                Add(report, ChartComplianceSeverity.Info, ChartComplianceTexts.SVC055,
                    ChartComplianceTexts.SVC134 + unknownKey);
            }

            // Catalog roles missing from the registry, and, in the next loop, registry roles
            // missing from the catalog, each give a Warning under the same code.
            foreach (string missedInRegistry in UasPostingRoles2026Catalog.All.Keys.Where(k => !PostingRuleKeys.AllRoles.Contains(k, StringComparer.Ordinal)))
            {
                Add(report, ChartComplianceSeverity.Warning, ChartComplianceTexts.SVC135,
                    ChartComplianceTexts.SVC136 + missedInRegistry);
            }

            foreach (string missedInCatalog in PostingRuleKeys.AllRoles.Where(k => !UasPostingRoles2026Catalog.All.ContainsKey(k)))
            {
                Add(report, ChartComplianceSeverity.Warning, ChartComplianceTexts.SVC135,
                    ChartComplianceTexts.SVC137 + missedInCatalog);
            }
        }

        /// <summary>
        /// Each family from the four maps lists prefixes for the current standard, and at least one
        /// account code must start with each prefix unless the family is optional under that
        /// standard. Missing pairs are collected as key, colon, prefix. Separately, under any
        /// standard, a Uas2026 prefix of family class 1–4 that the catalog reports no prefix for
        /// gives a Warning.
        /// </summary>
        private static void CheckInactiveEnums(ChartComplianceReport report,
            List<PostingAccountSettingsService.AccountSnapshot> accounts)
        {
            bool uas = report.Standard == ChartStandard.Uas2026;
            string[] accountCodes = accounts.Select(a => a.AccountCode).Where(code => code.Length > 0).ToArray();

            // Concat keeps duplicates, so a family key that appears in more than one map is
            // checked, and its missing prefixes listed, once per map.
            List<KeyValuePair<string, ChartFamily>> expectedFamilies =
                UasChartMap.AllFamilies()
                    .Concat(RalveDor.AppReports.Common.UasStatementMap.AllFamilies())
                    .Concat(UasProvisionFamilies.AllFamilies())
                    .Concat(RalveDor.AppReports.Common.UasStatementMapB3.AllFamilies())
                    .ToList();
            List<string> missingFamily = new List<string>();
            foreach (KeyValuePair<string, ChartFamily> kv in expectedFamilies)
            {
                ChartFamily family = kv.Value;
                bool optional = uas ? family.OptionalUas2026 : family.OptionalLegacy;

                foreach (string prefix in family.For(report.Standard))
                {
                    report.PrefixesChecked++;
                    // This is a linear scan for each prefix, so the cost grows with accounts times
                    // prefixes.
                    bool present = AnyCodeStartsWith(accountCodes, prefix);
                    if (!present && !optional)
                    {
                        report.PrefixesMissing++;
                        missingFamily.Add(kv.Key + Localization2.UiStrings.ColonSuffix() + prefix);
                    }
                }

                foreach (string prefix in family.Uas2026.Where(p => IsStandardClassCode(p) && !UasChart2026Catalog.HasPrefix(p)))
                    Add(report, ChartComplianceSeverity.Warning, ChartComplianceTexts.SVC056, ChartComplianceTexts.SVC057 + kv.Key + Localization2.UiStrings.ColonSuffix() + prefix);
            }

            // One summary item shows the first 30 missing pairs, followed by the overflow marker
            // when more exist. This is the same rule Preview applies.
            if (missingFamily.Count > 0)
            {
                Add(report, uas ? ChartComplianceSeverity.Danger : ChartComplianceSeverity.Info, ChartComplianceTexts.SVC058,
                    ChartComplianceTexts.SVC059 + missingFamily.Count.ToString(CultureInfo.InvariantCulture) + ChartComplianceTexts.SVC042 +
                    string.Join(ChartComplianceTexts.SVC029, missingFamily.Take(30)) +
                    (missingFamily.Count > 30 ? ChartComplianceTexts.SVC061 : string.Empty));
            }
        }

        private static bool AnyCodeStartsWith(string[] codes, string prefix)
        {
            for (int i = 0; i < codes.Length; i++)
            {
                if (codes[i].StartsWith(prefix, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the first character is '1' through '4'. For example, "3" and "41" pass,
        /// while "5" and an empty string fail.
        /// </summary>
        private static bool IsStandardClassCode(string code)
        {
            return !string.IsNullOrEmpty(code) && code[0] >= '1' && code[0] <= '4';
        }

        /// <summary>
        /// Stores the number of rows Sql050 returns. If there are any, it adds one item listing the
        /// Code column of every row, with no cap. The item is Danger under Uas2026 and Info
        /// otherwise.
        /// </summary>
        private static void CheckHeaderPostingAccounts(DatabaseAccess db, ChartComplianceReport report)
        {
            DataTable dt = db.GetData(ChartComplianceQueries.Sql050());
            int count = dt == null ? 0 : dt.Rows.Count;
            report.HeaderPostingAccounts = count;
            if (count == 0)
                return;

            string sample = string.Join(ChartComplianceTexts.SVC029,
                dt.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[AccountsTable.Code])));

            Add(report, report.Standard == ChartStandard.Uas2026 ? ChartComplianceSeverity.Danger : ChartComplianceSeverity.Info,
                ChartComplianceTexts.SVC138, ChartComplianceTexts.SVC139 + sample);
        }

        /// <summary>
        /// Same shape as the header check, but the item is Danger under every standard.
        /// </summary>
        private static void CheckLeafHasOpenChildren(DatabaseAccess db, ChartComplianceReport report)
        {
            DataTable dt = db.GetData(ChartComplianceQueries.Sql011());
            int count = dt == null ? 0 : dt.Rows.Count;
            report.LeafAccountsWithChildren = count;
            if (count == 0)
                return;

            string sample = string.Join(ChartComplianceTexts.SVC029,
                dt.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[AccountsTable.Code])));

            Add(report, ChartComplianceSeverity.Danger, ChartComplianceTexts.SVC027,
                ChartComplianceTexts.SVC062 + sample);
        }

        /// <summary>
        /// Acts only under Uas2026 and throws InvalidOperationException to reject a code. A code
        /// passes when it is empty, equals the stored code of an existing account, is in the
        /// catalog, or sits under a parent that is not in the catalog or is not a header. Under a
        /// header parent it passes when it is an analytic suffix, or when it starts with the parent
        /// code and the catalog reports neither the code nor a prefix for it. Without a resolvable
        /// parent, any other code is rejected.
        /// </summary>
        public static void EnsureAccountAllowedByChart(MySqlConnection con, MySqlTransaction tx,
            int accountId, string accountCode, int parentAccountId)
        {
            if (ChartStandardResolver.Current != ChartStandard.Uas2026)
                return;

            string code = (accountCode ?? string.Empty).Trim();
            if (code.Length == 0)
                return;

            // ReadScalar returns an empty string for a missing row, so an unknown accountId never
            // matches. A matching stored code lets an off-guide code pass as long as it is not
            // changed.
            if (accountId > 0 && string.Equals(ReadScalar(con, tx,
                    AccountsTable.SelectCodeByIdSql, ChartComplianceQueries.Sql080(), accountId).Trim(), code,
                StringComparison.Ordinal))
            {
                return;
            }

            if (UasChart2026Catalog.Contains(code))
                return;

            // A parentAccountId of zero or below, or a parent row with no code, leaves parentCode
            // empty and skips the whole parent block, which leads to the throw.
            string parentCode = parentAccountId > 0
                ? ReadScalar(con, tx, ChartComplianceQueries.Sql081(), ChartComplianceQueries.Sql082(), parentAccountId).Trim()
                : string.Empty;

            if (parentCode.Length > 0)
            {
                UasChart2026Entry parentEntry;
                if (!UasChart2026Catalog.TryGet(parentCode, out parentEntry))
                    return;
                if (!parentEntry.IsHeader)
                    return;
                if (UasChart2026Catalog.IsAnalyticSuffix(code, parentCode))
                    return;

                // Worked case: under a header parent "12", the code "1299" that is not an analytic
                // suffix passes when "1299" is neither a catalog code nor a catalog prefix.
                bool codeIsPresetOnly = code.StartsWith(parentCode, StringComparison.Ordinal) && !UasChart2026Catalog.HasPrefix(code) && !UasChart2026Catalog.Contains(code);
                if (codeIsPresetOnly)
                    return;
            }

            // The message adds the parent code only when one was read.
            throw new InvalidOperationException(ChartComplianceTexts.SVC063 + code +
                                                ChartComplianceTexts.SVC001 +
                                                (parentCode.Length > 0 ? ChartComplianceTexts.SVC064 + parentCode + ChartComplianceTexts.SVC039 : string.Empty) +
                                                ChartComplianceTexts.SVC002);
        }

        /// <summary>
        /// Runs on the caller's connection and transaction, so it sees rows written earlier in that
        /// transaction. The parameter name is passed in separately from the SQL text. Null or
        /// DBNull becomes an empty string.
        /// </summary>
        private static string ReadScalar(MySqlConnection con, MySqlTransaction tx, string sql, string idParameter, int id)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, con, tx))
            {
                cmd.Parameters.AddWithValue(idParameter, id);
                object value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
            }
        }

        /// <summary>
        /// For each coded account, a catalog account must carry the catalog family after Normalize;
        /// this is skipped when the catalog family normalizes to null. A non-catalog account is
        /// listed as blank when it has no family, and as invalid when it has a family that
        /// Normalize rejects. Then, whenever both child and parent normalize, the parent's family
        /// must lie in the closure of the child's family.
        /// </summary>
        private static void CheckFamilies(ChartComplianceReport report, Dictionary<int, ChartAccountRow> rowsById)
        {
            List<string> mismatchVsGuide = new List<string>();
            List<string> invalid = new List<string>();
            List<string> parentConflicts = new List<string>();
            List<string> blank = new List<string>();
            Dictionary<string, ISet<string>> closures = new Dictionary<string, ISet<string>>(StringComparer.Ordinal);

            foreach (ChartAccountRow row in rowsById.Values.OrderBy(a => a.Code, StringComparer.Ordinal))
            {
                if (row.Code.Length == 0)
                    continue;

                string stored = row.Family ?? string.Empty;
                string effective = ChartFamilyService.Normalize(stored);

                UasChart2026Entry entry;
                if (UasChart2026Catalog.TryGet(row.Code, out entry))
                {
                    string guide = ChartFamilyService.Normalize(entry.Family);
                    if (guide != null && !string.Equals(effective, guide, StringComparison.Ordinal))
                    {
                        mismatchVsGuide.Add(row.Code + ChartComplianceTexts.SVC036 +
                                            (stored.Length == 0 ? ChartComplianceTexts.SVC037 : stored) +
                                            ChartComplianceTexts.SVC038 + guide + ChartComplianceTexts.SVC039);
                    }
                }
                else if (stored.Length == 0)
                {
                    blank.Add(row.Code);
                }
                else if (effective == null)
                {
                    invalid.Add(row.Code + ChartComplianceTexts.SVC036 + stored + ChartComplianceTexts.SVC039);
                }

                ChartAccountRow parent;
                if (effective != null && row.ParentAccountID.HasValue && rowsById.TryGetValue(row.ParentAccountID.Value, out parent))
                {
                    string parentFamily = ChartFamilyService.Normalize(parent.Family);
                    if (parentFamily != null)
                    {
                        ISet<string> closure;
                        // Closures are cached per normalized family, so each distinct family is
                        // expanded only once per run.
                        if (!closures.TryGetValue(effective, out closure))
                        {
                            closure = ChartFamilyService.Closure(new string[] { effective });
                            closures[effective] = closure;
                        }
                        if (!closure.Contains(parentFamily))
                        {
                            parentConflicts.Add(row.Code + ChartComplianceTexts.SVC036 + effective + ChartComplianceTexts.SVC140 +
                                                parent.Code + ChartComplianceTexts.SVC036 + parentFamily + ChartComplianceTexts.SVC039);
                        }
                    }
                }
            }

            // FamilyIssues counts guide mismatches, invalid values and parent conflicts. Blank
            // families are not counted and appear only as an Info item previewing 10 codes.
            report.FamilyIssues = mismatchVsGuide.Count + invalid.Count + parentConflicts.Count;
            if (mismatchVsGuide.Count > 0)
            {
                Add(report, ChartComplianceSeverity.Danger, ChartComplianceTexts.SVC040,
                    ChartComplianceTexts.SVC041 + mismatchVsGuide.Count.ToString(CultureInfo.InvariantCulture) + ChartComplianceTexts.SVC042 + Preview(mismatchVsGuide, 30) + ChartComplianceTexts.SVC043);
            }

            if (invalid.Count > 0)
            {
                Add(report, ChartComplianceSeverity.Warning, ChartComplianceTexts.SVC040,
                    ChartComplianceTexts.SVC044 + invalid.Count.ToString(CultureInfo.InvariantCulture) + ChartComplianceTexts.SVC042 + Preview(invalid, 30));
            }

            if (parentConflicts.Count > 0)
            {
                Add(report, ChartComplianceSeverity.Warning, ChartComplianceTexts.SVC141,
                    ChartComplianceTexts.SVC142 + parentConflicts.Count.ToString(CultureInfo.InvariantCulture) + ChartComplianceTexts.SVC042 + Preview(parentConflicts, 30));
            }

            if (blank.Count > 0)
            {
                Add(report, ChartComplianceSeverity.Info, ChartComplianceTexts.SVC143,
                    ChartComplianceTexts.SVC144 + blank.Count.ToString(CultureInfo.InvariantCulture) + ChartComplianceTexts.SVC042 + Preview(blank, 10));
            }
        }

        /// <summary>
        /// Returns the first family that normalizes, starting at the row itself and moving up
        /// through its parents for at most 20 steps. If the chain breaks or has none, it falls back
        /// to FamilyOfCode applied to the starting row's code, not to the last ancestor reached.
        /// </summary>
        private static string ResolveEffectiveFamily(ChartAccountRow row, Dictionary<int, ChartAccountRow> rows)
        {
            ChartAccountRow current = row;
            int guard = 0;
            while (current != null && guard++ < 20)
            {
                string normalized = ChartFamilyService.Normalize(current.Family);
                if (normalized != null)
                    return normalized;
                ChartAccountRow parent;
                if (!current.ParentAccountID.HasValue || !rows.TryGetValue(current.ParentAccountID.Value, out parent))
                    break;
                current = parent;
            }

            return ChartFamilyService.FamilyOfCode(row.Code);
        }

        /// <summary>
        /// Reads only; nothing is written to the database. Each resolved role whose account's
        /// effective family is not visible counts as dormant. It then gives either a Warning of its
        /// own (when legacyPayroll or legacyCash holds) or one line in a combined Info item. It
        /// returns early when there are no resolved roles, or when the effective set is null or
        /// everything is visible.
        /// </summary>
        private static void CheckHiddenFamilyRolesReadOnly(DatabaseAccess db, ChartComplianceReport report,
            Dictionary<int, ChartAccountRow> rowsById,
            Dictionary<string, int> resolvedRoles)
        {
            if (resolvedRoles == null || resolvedRoles.Count == 0)
                return;

            ChartFamilyService.EffectiveSet effective = ChartFamilyService.Effective();
            if (effective == null || effective.AllVisible)
                return;

            // The setting defaults to true when it is absent.
            bool materializeAllChartFamilies = DaqiqSettingsService.GetBool(DaqiqConstants.Settings.MaterializeAllChartFamilies, true);
            bool cashRegisterVisible = IsTableFlagSet(db, DaqiqConstants.Tables.CashRegisters);

            List<string> hiddenResolved = new List<string>();
            foreach (KeyValuePair<string, int> kv in resolvedRoles.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                ChartAccountRow row;
                // A role whose account id is not among the loaded accounts is skipped silently.
                if (!rowsById.TryGetValue(kv.Value, out row))
                    continue;

                string family = ResolveEffectiveFamily(row, rowsById);
                if (family != null && !ChartFamilyService.IsVisible(family))
                {
                    report.DormantRoles++;
                    string detail = kv.Key + ChartComplianceTexts.SVC038 + row.Code + ChartComplianceTexts.SVC036 + family + ChartComplianceTexts.SVC039;

                    // LegacyGroupOf returns SVC145, SVC146 or null. The Warning applies only when
                    // the group matches and that group's flag is set; otherwise the detail joins
                    // the Info summary.
                    string legacyGroup = LegacyGroupOf(kv.Key);
                    bool legacyPayroll = legacyGroup == ChartComplianceTexts.SVC145 && materializeAllChartFamilies;
                    bool legacyCash = legacyGroup == ChartComplianceTexts.SVC146 && cashRegisterVisible;
                    if (legacyPayroll || legacyCash)
                    {
                        Add(report, ChartComplianceSeverity.Warning, ChartComplianceTexts.SVC121,
                            ChartComplianceTexts.SVC066 + ChartFamilyService.Title(family) +
                            ChartComplianceTexts.SVC067 + detail + ChartComplianceTexts.SVC068);
                    }
                    else
                    {
                        hiddenResolved.Add(detail);
                    }
                }
            }

            if (hiddenResolved.Count > 0)
            {
                Add(report, ChartComplianceSeverity.Info, ChartComplianceTexts.SVC121,
                    ChartComplianceTexts.SVC069 + hiddenResolved.Count.ToString(CultureInfo.InvariantCulture) +
                    ChartComplianceTexts.SVC042 + Preview(hiddenResolved, 30));
            }
        }

        /// <summary>
        /// Trims the key and returns null for an empty one. The first group is tested first, so a
        /// key that would match both groups gets SVC145.
        /// </summary>
        private static string LegacyGroupOf(string roleKey)
        {
            string key = (roleKey ?? string.Empty).Trim();
            if (key.Length == 0)
                return null;

            if (key.StartsWith(ChartComplianceTexts.SVC147, StringComparison.Ordinal) ||
                key == ChartComplianceTexts.SVC148 ||
                key == ChartComplianceTexts.SVC149 ||
                key == ChartComplianceTexts.SVC150 ||
                (key.StartsWith(ChartComplianceTexts.SVC151, StringComparison.Ordinal) && key.EndsWith(ChartComplianceTexts.SVC152, StringComparison.Ordinal)))
            {
                return ChartComplianceTexts.SVC145;
            }

            if (key == ChartComplianceTexts.SVC153 ||
                key == ChartComplianceTexts.SVC154 ||
                key.StartsWith(ChartComplianceTexts.SVC155, StringComparison.Ordinal) ||
                key == ChartComplianceTexts.SVC156 ||
                key == ChartComplianceTexts.SVC157 ||
                key == ChartComplianceTexts.SVC158 ||
                key == ChartComplianceTexts.SVC159)
            {
                return ChartComplianceTexts.SVC146;
            }

            return null;
        }

        /// <summary>
        /// Returns false when the table does not exist. Otherwise the table name is placed between
        /// two query fragments, and only a scalar equal to 1 counts; null, DBNull, 0 or any other
        /// number gives false.
        /// </summary>
        private static bool IsTableFlagSet(DatabaseAccess db, string table)
        {
            if (!DaqiqSchemaProbeCache.TableExists(db, table))
                return false;

            object value = db.ExecuteScalar(ChartComplianceQueries.Sql091() + table + ChartComplianceQueries.Sql092(), null);
            return value != null && value != DBNull.Value && Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// MemoDifference is always stored, but an item is added only when the absolute difference
        /// exceeds the tolerance. With a tolerance of 0.01, a difference of 0.01 adds nothing and a
        /// difference of -0.02 adds a Danger item.
        /// </summary>
        private static void CheckMemoBalance(DatabaseAccess db, ChartComplianceReport report, decimal tolerance)
        {
            decimal debitTotal;
            decimal creditTotal;
            decimal diff = ComputeMemoDifference(db, null, out debitTotal, out creditTotal);
            report.MemoDifference = diff;

            if (Math.Abs(diff) <= tolerance)
                return;

            Add(report, ChartComplianceSeverity.Danger, ChartComplianceTexts.SVC070,
                ChartComplianceTexts.SVC071 + FormatAmount(debitTotal) + ChartComplianceTexts.SVC072 + FormatAmount(creditTotal) + ChartComplianceTexts.SVC073 + FormatAmount(diff) + ChartComplianceTexts.SVC074 + FormatAmount(tolerance) + ChartComplianceTexts.SVC075);
        }

        /// <summary>
        /// Passes no period and no from date, so the result accounts are read over the same
        /// unbounded range as the balance accounts. Each issue string becomes its own Warning.
        /// </summary>
        private static void CheckFinancialStatementBalance(DatabaseAccess db, ChartComplianceReport report, decimal tolerance)
        {
            List<string> issues = FindReclassIssues(db, tolerance, null, null, null);
            foreach (string issue in issues)
                Add(report, ChartComplianceSeverity.Warning, ChartComplianceTexts.SVC076, issue);
        }

        /// <summary>
        /// Needs both tables to exist; the extra filter is added only when the optional column is
        /// present. Every returned row becomes one entry in a single Warning, with no cap.
        /// </summary>
        private static void CheckPostedJournalBalance(DatabaseAccess db, ChartComplianceReport report)
        {
            if (!DaqiqSchemaProbeCache.TableExists(db, ChartComplianceQueries.Sql093()) ||
                !DaqiqSchemaProbeCache.TableExists(db, ChartComplianceQueries.Sql094()))
            {
                return;
            }

            string extraFilter = DaqiqSchemaProbeCache.ColumnExists(db, ChartComplianceQueries.Sql093(), ChartComplianceQueries.Sql095())
                ? ChartComplianceQueries.Sql096()
                : string.Empty;

            DataTable dt = db.GetData(ChartComplianceQueries.Sql097() +
                                      PostedEntriesSqlFilter.Clause(ChartComplianceQueries.Sql090()) +
                                      ChartComplianceQueries.Sql098() + extraFilter + ChartComplianceQueries.Sql099());

            if (dt == null || dt.Rows.Count == 0)
                return;

            List<string> ids = new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                // A null in the packed column counts as 0. The value is shown as its quotient by
                // 100, a marker, and its remainder by 100 in format SVC030; for example, 2503
                // shows 25, then the marker, then 3 formatted.
                int packed = row[DaqiqConstants.Aliases.BudgetNumber] == DBNull.Value
                    ? 0
                    : Convert.ToInt32(row[DaqiqConstants.Aliases.BudgetNumber], CultureInfo.InvariantCulture);
                ids.Add(Convert.ToString(row[JournalEntriesTable.VoucherNumber]) + ChartComplianceTexts.SVC160 +
                        Convert.ToString(row[AccountsTable.Code]) + ChartComplianceTexts.SVC078 + Convert.ToInt32(row[JournalEntriesTable.LineNo], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) +
                        ChartComplianceTexts.SVC079 + FormatAmount(row[JournalEntriesTable.BaseAmount] == DBNull.Value
                            ? decimal.Zero
                            : Convert.ToDecimal(row[JournalEntriesTable.BaseAmount], CultureInfo.InvariantCulture)) +
                        ChartComplianceTexts.SVC080 + (packed / 100).ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.EmptyMarker() +
                        (packed % 100).ToString(ChartComplianceTexts.SVC030, CultureInfo.InvariantCulture));
            }

            Add(report, ChartComplianceSeverity.Warning, ChartComplianceTexts.SVC022,
                ChartComplianceTexts.SVC082 + string.Join(ChartComplianceTexts.SVC029, ids));
        }

        /// <summary>
        /// An exception is logged as non-critical and turned into one Info item naming the layer.
        /// Items the action added before it threw stay in the report.
        /// </summary>
        private static void RunLayer(ChartComplianceReport report, string layerName, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.LogNonCritical(ex, ChartComplianceTexts.SVC084 + layerName, DaqiqErrorCategory.Accounting,
                    null, Source, DaqiqErrorSeverity.Info);
                Add(report, ChartComplianceSeverity.Info, ChartComplianceTexts.SVC026,
                    ChartComplianceTexts.SVC085 + layerName + ChartComplianceTexts.SVC086);
            }
        }

        /// <summary>
        /// The default is 0.01, since new decimal(1,0,0,false,2) is 1 scaled by 10^-2. The stored
        /// value is clamped to the range 0 to 1.00: for example, 5 becomes 1.00 and -0.5 becomes 0.
        /// A failing read is logged and returns 0.01.
        /// </summary>
        internal static decimal ReadMemoTolerance()
        {
            try
            {
                decimal value = DaqiqSettingsService.GetDecimal(DaqiqConstants.Settings.ChartCheckTolerance, new decimal(1, 0, 0, false, 2));
                if (value < decimal.Zero) value = decimal.Zero;
                if (value > new decimal(100, 0, 0, false, 2)) value = new decimal(100, 0, 0, false, 2);
                return value;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.LogNonCritical(ex, ChartComplianceTexts.SVC087, DaqiqErrorCategory.Accounting,
                    null, Source, DaqiqErrorSeverity.Info);
                return new decimal(1, 0, 0, false, 2);
            }
        }

        /// <summary>
        /// Each target is trimmed, and only non-empty all-digit codes are kept, without duplicates.
        /// For example, " 12", "12", "1a" and null leave just "12". Every kept code starts at zero,
        /// and the kept codes are what gets concatenated into the SQL. The query returns one row
        /// with one summed column per code, and column i belongs to codeList[i].
        /// </summary>
        internal static Dictionary<string, decimal> QueryAccountBalances(DatabaseAccess db, IEnumerable<string> targets,
            DateTime? from, DateTime? asOf)
        {
            Dictionary<string, decimal> totals = new Dictionary<string, decimal>(StringComparer.Ordinal);
            List<string> codeList = (targets ?? Enumerable.Empty<string>())
                .Select(c => (c ?? string.Empty).Trim())
                .Where(c => c.Length > 0 && c.All(ch => ch >= '0' && ch <= '9'))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            foreach (string code in codeList)
            {
                totals[code] = decimal.Zero;
            }
            // A null db or an empty code list returns the zero-seeded totals without running a
            // query.
            if (db == null || codeList.Count == 0)
                return totals;

            StringBuilder sb = new StringBuilder(ChartComplianceQueries.Sql014());
            List<string> likes = new List<string>();
            for (int i = 0; i < codeList.Count; i++)
            {
                string like = ChartComplianceQueries.Sql015() + codeList[i] + ChartComplianceQueries.Sql016();
                likes.Add(like);
                // The first code uses the Sql017 fragment and later codes use Sql018. The index
                // suffix on each column alias is what the read-back loop relies on.
                sb.Append(i == 0 ? ChartComplianceQueries.Sql017() : ChartComplianceQueries.Sql018())
                  .Append(ChartComplianceQueries.Sql019()).Append(like).Append(ChartComplianceQueries.Sql020()).Append(i.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append(ChartComplianceQueries.Sql021()).Append(ChartComplianceQueries.Sql026()).Append(ChartComplianceQueries.Sql027()).Append(ChartComplianceQueries.Sql028())
              .Append(string.Join(ChartComplianceQueries.Sql029(), likes)).Append(ChartComplianceTexts.SVC039);

            List<MySqlParameter> parameters = new List<MySqlParameter>();
            // An asOf value adds an upper-bound condition on RetainedAt.
            if (asOf.HasValue)
            {
                sb.Append(ChartComplianceQueries.Sql031());
                parameters.Add(new MySqlParameter(DaqiqConstants.Params.RetainedAt, MySqlDbType.DateTime) { Value = asOf.Value });
            }
            // A from value adds the start-date condition and binds PeriodId. Without a from value,
            // the anchor lower-bound clause is used instead, with retained_at set to one day
            // before asOf or to OpenEndedAsOf.
            if (from.HasValue)
            {
                sb.Append(ChartComplianceQueries.Sql032());
                parameters.Add(new MySqlParameter(DaqiqConstants._GeneralLedgerFilter_startDate, MySqlDbType.DateTime) { Value = from.Value });
                parameters.Add(new MySqlParameter(DaqiqConstants.Sql.PeriodId, MySqlDbType.Int32) { Value = 7 });
            }
            else
            {
                sb.Append(AccountBalanceAnchorSql.LowerBoundClause(ChartComplianceQueries.Sql033(), "retained_at"));
                parameters.Add(new MySqlParameter("retained_at", MySqlDbType.DateTime) { Value = asOf.HasValue ? asOf.Value.AddDays(-1) : OpenEndedAsOf });
            }

            sb.Append(PostedEntriesSqlFilter.Clause(ChartComplianceQueries.Sql090())).Append(ChartComplianceQueries.Sql034());
            DataTable dt = db.GetData(sb.ToString(), parameters.ToArray());
            // With no rows returned, every code keeps its zero.
            if (dt != null && dt.Rows.Count > 0)
            {
                for (int i = 0; i < codeList.Count; i++)
                {
                    object value = dt.Rows[0][ChartComplianceQueries.Sql035() + i.ToString(CultureInfo.InvariantCulture)];
                    totals[codeList[i]] = value == null || value == DBNull.Value ? decimal.Zero : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                }
            }

            return totals;
        }

        /// <summary>
        /// The second code's balance is negated to give a positive credit total. For example,
        /// balances of 500 and -480 give debit 500, credit 480 and a difference of 20.
        /// </summary>
        internal static decimal ComputeMemoDifference(DatabaseAccess db, DateTime? asOf, out decimal debitTotal, out decimal creditTotal)
        {
            Dictionary<string, decimal> balances = QueryAccountBalances(db, new[] { ChartComplianceQueries.Sql036(), ChartComplianceQueries.Sql037() }, null, asOf);
            debitTotal = balances[ChartComplianceQueries.Sql036()];
            creditTotal = -balances[ChartComplianceQueries.Sql037()];
            return debitTotal - creditTotal;
        }

        /// <summary>
        /// Makes two balance queries: Sql040 and Sql042 without a from bound, and the four result
        /// codes over from..asOf. It then checks the guide targets, then the reclass account
        /// (reported only when posting-account rows exist), then the two stock codes (reported
        /// together, only when stock moved). periodId affects only CountPostingAccountRows.
        /// </summary>
        internal static List<string> FindReclassIssues(DatabaseAccess db, decimal tolerance, int? periodId,
            DateTime? from, DateTime? asOf)
        {
            BalanceSet set = new BalanceSet();
            List<string> issues = new List<string>();
            set.balances = QueryAccountBalances(db, new[] { ChartComplianceQueries.Sql040(), ChartComplianceQueries.Sql042() }, null, asOf);
            set.results = QueryAccountBalances(db, new[]
            {
                ChartComplianceQueries.Sql044(), ChartComplianceQueries.Sql046(),
                ChartComplianceQueries.Sql048(), ChartComplianceQueries.Sql049()
            }, from, asOf);

            foreach (KeyValuePair<string, string> target in GuideAltReclassTargets)
            {
                decimal balance = LookupBalance(target.Key, ref set);
                if (Math.Abs(balance) > tolerance)
                {
                    issues.Add(ChartComplianceTexts.SVC162 + DescribeAccount(target.Key) + ChartComplianceTexts.SVC078 +
                               FormatSignedAmount(balance) + ChartComplianceTexts.SVC163 + DescribeAccount(target.Value) +
                               ChartComplianceTexts.SVC164);
                }
            }

            // Sql042 comes from the balances query. An over-tolerance balance is reported only
            // when CountPostingAccountRows finds at least one row.
            decimal reclassBalance = LookupBalance(ChartComplianceQueries.Sql042(), ref set);
            if (Math.Abs(reclassBalance) > tolerance)
            {
                int postingRows = CountPostingAccountRows(db, periodId);
                if (postingRows > 0)
                {
                    issues.Add(ChartComplianceTexts.SVC162 + DescribeAccount(ChartComplianceQueries.Sql042()) + ChartComplianceTexts.SVC078 +
                               FormatSignedAmount(reclassBalance) + ChartComplianceTexts.SVC165 +
                               postingRows.ToString(CultureInfo.InvariantCulture) + ChartComplianceTexts.SVC166);
                }
            }

            List<string> stockIssues = new List<string>();
            foreach (string code in new[] { ChartComplianceQueries.Sql048(), ChartComplianceQueries.Sql049() })
            {
                decimal value = LookupBalance(code, ref set);
                if (Math.Abs(value) > tolerance)
                    stockIssues.Add(DescribeAccount(code) + ChartComplianceTexts.SVC078 + FormatSignedAmount(value));
            }

            // The stock figures are checked against the tolerance first; the movement query runs
            // only when at least one of them is over.
            if (stockIssues.Count > 0 && HasStockMovement(db, from, asOf))
                issues.Add(ChartComplianceTexts.SVC167 + string.Join(ChartComplianceTexts.SVC029, stockIssues) + ChartComplianceTexts.SVC168);

            return issues;
        }

        /// <summary>
        /// Returns 0 when db is null or the table is missing. Optional filters are added only when
        /// their columns exist, and the period filter also needs a periodId above zero. A null
        /// scalar counts as 0.
        /// </summary>
        internal static int CountPostingAccountRows(DatabaseAccess db, int? periodId)
        {
            if (db == null || !DaqiqSchemaProbeCache.TableExists(db, ChartComplianceQueries.Sql100()))
                return 0;

            StringBuilder sb = new StringBuilder(ChartComplianceQueries.Sql101());
            if (DaqiqSchemaProbeCache.ColumnExists(db, ChartComplianceQueries.Sql100(), ChartComplianceQueries.Sql102()))
                sb.Append(ChartComplianceQueries.Sql103());

            List<MySqlParameter> parameters = new List<MySqlParameter>();
            if (periodId.HasValue && periodId.Value > 0 &&
                DaqiqSchemaProbeCache.ColumnExists(db, ChartComplianceQueries.Sql100(), ChartComplianceQueries.Sql104()))
            {
                sb.Append(ChartComplianceQueries.Sql105());
                parameters.Add(new MySqlParameter(ChartComplianceQueries.Sql106(), MySqlDbType.Int32) { Value = periodId.Value });
            }

            object value = db.ExecuteScalar(sb.Append(ChartComplianceQueries.Sql034()).ToString(), parameters.ToArray());
            if (value != null && value != DBNull.Value)
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return 0;
        }

        /// <summary>
        /// Returns false when db is null. Otherwise it builds a movement query from the
        /// affects-stock clause plus optional from and asOf bounds, and is true only when the
        /// scalar equals 1.
        /// </summary>
        internal static bool HasStockMovement(DatabaseAccess db, DateTime? from, DateTime? asOf)
        {
            if (db == null)
                return false;

            StringBuilder sb = new StringBuilder(ChartComplianceQueries.Sql107());
            sb.Append(ChartComplianceQueries.Sql108()).Append(InventoryBalanceSql.AffectsStockClause(ChartComplianceQueries.Sql109()));

            List<MySqlParameter> parameters = new List<MySqlParameter>();
            if (from.HasValue)
            {
                sb.Append(ChartComplianceQueries.Sql110());
                parameters.Add(new MySqlParameter(DaqiqConstants._GeneralLedgerFilter_startDate, MySqlDbType.DateTime) { Value = from.Value });
            }
            if (asOf.HasValue)
            {
                sb.Append(ChartComplianceQueries.Sql111());
                parameters.Add(new MySqlParameter(DaqiqConstants.Params.RetainedAt, MySqlDbType.DateTime) { Value = asOf.Value });
            }

            object value = db.ExecuteScalar(sb.Append(ChartComplianceQueries.Sql112()).ToString(), parameters.ToArray());
            return value != null && value != DBNull.Value && Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// Gives the code, a field separator and the catalog name when the catalog has a non-blank
        /// name for it; otherwise the bare code. A failing catalog lookup is logged and the bare
        /// code is returned.
        /// </summary>
        internal static string DescribeAccount(string code)
        {
            try
            {
                UasChart2026Entry entry;
                if (UasChart2026Catalog.TryGet(code, out entry) && !string.IsNullOrWhiteSpace(entry.Name))
                    return code + Localization2.UiStrings.FieldSeparator() + entry.Name;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.LogNonCritical(ex, ChartComplianceTexts.SVC112, DaqiqErrorCategory.Accounting,
                    null, Source, DaqiqErrorSeverity.Info);
            }
            return code;
        }

        /// <summary>
        /// Uses the invariant culture, so the decimal separator does not depend on the machine's
        /// locale.
        /// </summary>
        internal static string FormatAmount(decimal value)
        {
            return value.ToString(ChartComplianceTexts.SVC011, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows the absolute value followed by a side suffix: SVC024 for negative values and
        /// SVC117 for zero or positive ones. For example, -5 gives FormatAmount(5) followed by
        /// SVC024.
        /// </summary>
        internal static string FormatSignedAmount(decimal value)
        {
            return FormatAmount(Math.Abs(value)) + (value < decimal.Zero ? ChartComplianceTexts.SVC024 : ChartComplianceTexts.SVC117);
        }

        /// <summary>
        /// Returns an empty string for null or empty input. For example, 35 values with max 30 give
        /// the first 30 joined, then the SVC061 overflow marker.
        /// </summary>
        private static string Preview(IList<string> values, int max)
        {
            if (values == null || values.Count == 0)
                return string.Empty;

            return string.Join(ChartComplianceTexts.SVC029, values.Take(max)) +
                   (values.Count > max ? ChartComplianceTexts.SVC061 : string.Empty);
        }

        /// <summary>
        /// Appends without de-duplication, so repeated findings each become their own item.
        /// </summary>
        private static void Add(ChartComplianceReport report, ChartComplianceSeverity severity, string code, string message)
        {
            report.Items.Add(new ChartComplianceItem { Severity = severity, Code = code, Message = message });
        }

        /// <summary>
        /// Items are sorted by Severity value in descending order. OrderByDescending is stable, so
        /// items of equal severity keep their insertion order. The log is a Warning only when the
        /// report is not informational-only and has Danger items. It is Info when there are any
        /// Danger or Warning items otherwise, and nothing is logged when there are neither.
        /// </summary>
        private static void LogReport(ChartComplianceReport report)
        {
            if (report == null)
                return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(report.Summary);
            foreach (ChartComplianceItem item in report.Items.OrderByDescending(i => i.Severity).Take(MaxLoggedItems))
            {
                sb.AppendLine(item.ToString());
            }

            // For example, with 95 items, 80 are listed and a closing line reports the 15 left
            // out.
            if (report.Items.Count > MaxLoggedItems)
                sb.AppendLine(ChartComplianceTexts.SVC025 + (report.Items.Count - MaxLoggedItems).ToString(CultureInfo.InvariantCulture));

            if (!report.IsInformationalOnly && report.DangerCount > 0)
            {
                DaqiqErrorHandling.LogWarning(sb.ToString(), DaqiqErrorCategory.Accounting,
                    Source, null, Source, report.Summary, ChartComplianceTexts.SVC013, null, null);
            }
            else if (report.DangerCount > 0 || report.WarningCount > 0)
            {
                DaqiqErrorHandling.LogInfo(sb.ToString(), DaqiqErrorCategory.Accounting,
                    Source, null, Source, ChartComplianceTexts.SVC161);
            }
        }

        /// <summary>
        /// Maps one settings row onto ResolveFromSnapshot. Convert.ToInt32 throws on a DBNull in
        /// any of the integer columns. lookup is passed by ref and only read here.
        /// </summary>
        private static PostingAccountSettingsService.PostingRuleResolution Resolve(DataRow row, string ruleKey, ref LookupTables lookup)
        {
            return PostingAccountSettingsService.ResolveFromSnapshot(
                ruleKey,
                Convert.ToString(row[PostingAccountSettingsTable.AccountCode]),
                Convert.ToInt32(row[PostingAccountSettingsTable.RuleIsEnabled]) != 0,
                Convert.ToInt32(row[PostingAccountSettingsTable.RuleIsRequired]) != 0,
                Convert.ToInt32(row[PostingAccountSettingsTable.AccountID]),
                Convert.ToInt32(row[PostingAccountSettingsTable.BlockedCount]),
                Convert.ToString(row[PostingAccountSettingsTable.AccountType]),
                Convert.ToString(row[PostingAccountSettingsTable.IsMinimalChartSnapshot]),
                lookup.AccountsById,
                lookup.byCode,
                lookup.IsUas);
        }

        /// <summary>
        /// Looks in balances first and then in results, and returns zero for a code found in
        /// neither.
        /// </summary>
        private static decimal LookupBalance(string code, ref BalanceSet set)
        {
            decimal value;
            if (set.balances.TryGetValue(code, out value))
                return value;
            if (set.results.TryGetValue(code, out value))
                return value;
            return decimal.Zero;
        }

        /// <summary>
        /// Bundles the two account indexes and the standard flag that every Resolve call needs.
        /// </summary>
        private struct LookupTables
        {
            public Dictionary<int, PostingAccountSettingsService.AccountSnapshot> AccountsById;
            public Dictionary<string, List<PostingAccountSettingsService.AccountSnapshot>> byCode;
            public bool IsUas;
        }

        /// <summary>
        /// balances holds codes queried without a from bound; results holds codes queried over the
        /// from..asOf window.
        /// </summary>
        private struct BalanceSet
        {
            public Dictionary<string, decimal> balances;
            public Dictionary<string, decimal> results;
        }
    }
}
