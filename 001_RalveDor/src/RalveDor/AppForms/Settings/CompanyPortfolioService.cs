/*
 * Builds MySQL database names from company names, records and reads a short-lived pending database
 * switch, loads one card per company database for a portfolio view, and saves editable company
 * details back into a company database. Name generation runs TransliterateCompanyToSlug, then
 * DaqiqDatabaseNaming, which adds a numeric suffix until the name is free on the server.
 * LoadPortfolioAsync decides which databases to show, then opens one admin connection and calls
 * LoadPortfolioItemForDatabase for each. Those calls share a database-to-company-name cache that
 * is read first and saved afterwards. UpdateSafeCompanyMetadata writes the company row and several
 * key/value settings inside one transaction, including the signatory lines rebuilt by
 * UpdateSignatoriesInSettings. Only after commit does it run best-effort refreshes of caches, the
 * directory and office records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using RalveDor;
using RalveDor.AppReports.Common;
using RalveDor.AppSettings;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// خدمات محفظة الشركات: توليد اسم قاعدة، تبديل القاعدة المعلّق، تحميل بطاقات الشركات، وتحديث بياناتها الآمنة.
    /// </summary>
    public static class CompanyPortfolioService
    {
        /// <summary>
        /// Prefix of every generated database name; the last-resort server listing in
        /// LoadPortfolioAsync also keeps databases that start with it.
        /// </summary>
        private const string DbPrefix = "daqiq_";

        // Statements CreateDatabaseWpfSurface runs through this service; their text is not in the
        // repo, so each is its own name and the query fails at run time.
        internal const string UpdateSettingSql = nameof(UpdateSettingSql);
        internal const string InsertSettingSql = nameof(InsertSettingSql);
        internal const string ResetTransactionalDataSql = nameof(ResetTransactionalDataSql);

        /// <summary>خريطة نطق الأحرف العربية/الكردية والأرقام الشرقية إلى محارف لاتينية.</summary>
        private static readonly Dictionary<char, string> PhoneticMap = new Dictionary<char, string>
        {
            ['ا'] = "a", ['أ'] = "a", ['إ'] = "i", ['آ'] = "aa", ['ٱ'] = "a", ['ء'] = "a",
            ['ؤ'] = "w", ['ئ'] = "i", ['ب'] = "b", ['پ'] = "p", ['ت'] = "t", ['ة'] = "a",
            ['ث'] = "th", ['ج'] = "j", ['چ'] = "ch", ['ح'] = "h", ['خ'] = "kh", ['د'] = "d",
            ['ذ'] = "dh", ['ر'] = "r", ['ز'] = "z", ['ژ'] = "zh", ['ڕ'] = "r", ['س'] = "s",
            ['ش'] = "sh", ['ص'] = "s", ['ض'] = "d", ['ط'] = "t", ['ظ'] = "z", ['ع'] = "a",
            ['غ'] = "gh", ['ف'] = "f", ['ڤ'] = "v", ['ق'] = "q", ['ك'] = "k", ['ک'] = "k",
            ['گ'] = "g", ['ل'] = "l", ['ڵ'] = "l", ['م'] = "m", ['ن'] = "n", ['ه'] = "h",
            ['ھ'] = "h", ['ە'] = "a", ['و'] = "o", ['ۆ'] = "o", ['ي'] = "y", ['ى'] = "a",
            ['ی'] = "y", ['ێ'] = "e", ['٠'] = "0", ['١'] = "1", ['٢'] = "2", ['٣'] = "3",
            ['٤'] = "4", ['٥'] = "5", ['٦'] = "6", ['٧'] = "7", ['٨'] = "8", ['٩'] = "9",
            ['۰'] = "0", ['۱'] = "1", ['۲'] = "2", ['۳'] = "3", ['۴'] = "4", ['۵'] = "5",
            ['۶'] = "6", ['۷'] = "7", ['۸'] = "8", ['۹'] = "9"
        };

        /// <summary>
        /// The application data folder, then the product folder, then the file name;
        /// SetPendingSwitchTarget creates the folder when it is missing.
        /// </summary>
        private static string PendingSwitchFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                ApplicationIdentityService.CurrentProductName,
                ApplicationIdentityService.PendingDatabaseSwitchFileName);

        /// <summary>
        /// ترجمة ذكية للاسم العربي/الكردي إلى slug إنكليزي ثابت يصلح لاسم قاعدة بيانات MySQL.
        /// </summary>
        public static string TransliterateCompanyToSlug(string companyName, int maxLength = 42)
        {
            // Blank or null names give the fixed slug "company" without hashing.
            if (string.IsNullOrWhiteSpace(companyName))
                return "company";

            // FormD splits precomposed letters into a base letter plus combining marks, so an
            // accented Latin letter such as "é" keeps its base "e" and the mark is dropped by the
            // next check.
            string normalized = companyName.Trim().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length * 2);

            for (int i = 0; i < normalized.Length; i++)
            {
                char ch = normalized[i];
                var cat = CharUnicodeInfo.GetUnicodeCategory(ch);
                // Combining marks, including Arabic short vowels, and invisible format characters
                // add nothing to the slug.
                if (cat == UnicodeCategory.NonSpacingMark || cat == UnicodeCategory.Format)
                {
                    continue;
                }

                // The Arabic tatweel is an elongation stroke only and is skipped.
                if (ch == 'ـ')
                {
                    continue;
                }

                // ASCII letters and digits pass through, upper case lowered, so "Al Noor 2" keeps
                // "alnoor2" as its letters and digits, with the spaces handled further down.
                if (ch >= 'a' && ch <= 'z')
                {
                    sb.Append(ch);
                    continue;
                }

                if (ch >= 'A' && ch <= 'Z')
                {
                    sb.Append(char.ToLowerInvariant(ch));
                    continue;
                }

                if (ch >= '0' && ch <= '9')
                {
                    sb.Append(ch);
                    continue;
                }

                // An alef followed by a lam at the start of a word becomes "al", and i++ skips the
                // lam. Trace: "الرافدين" gives "al" and then r, a, f, d, y, n, which is
                // "alrafdyn". An alef-lam in mid-word falls through to the phonetic map letter by
                // letter.
                if (ch == 'ا' && i + 1 < normalized.Length && normalized[i + 1] == 'ل')
                {
                    bool wordStart = i == 0
                        || char.IsWhiteSpace(normalized[i - 1])
                        || normalized[i - 1] == '-'
                        || normalized[i - 1] == '_';
                    if (wordStart)
                    {
                        sb.Append("al");
                        i++;
                        continue;
                    }
                }

                // Arabic and Kurdish letters and both Arabic-Indic digit sets map to Latin text
                // through PhoneticMap; some letters give two characters, such as "sh" or "kh".
                if (PhoneticMap.TryGetValue(ch, out string mapped))
                {
                    sb.Append(mapped);
                    continue;
                }

                // Spaces and common separators, the Arabic comma among them, all become "_"; runs
                // of these are collapsed after the loop.
                if (char.IsWhiteSpace(ch) || ch == '-' || ch == '_' || ch == '/' || ch == '\\' || ch == '.' || ch == '،' || ch == ',')
                {
                    sb.Append('_');
                    continue;
                }

                // Other letters or digits produce output only for the six lowercase forms listed
                // here; any other character from another script is dropped without a trace.
                if (char.IsLetterOrDigit(ch))
                {
                    char lower = char.ToLowerInvariant(ch);
                    if (lower == 'ç')
                        sb.Append("ch");
                    else if (lower == 'ğ')
                        sb.Append("gh");
                    else if (lower == 'ı')
                        sb.Append('i');
                    else if (lower == 'ö')
                        sb.Append('o');
                    else if (lower == 'ş')
                        sb.Append("sh");
                    else if (lower == 'ü')
                        sb.Append('u');
                }
            }

            // Collapses "_" runs, replaces anything outside [a-z0-9_], then trims underscores at
            // both ends. Trace: "Al-Noor Co." builds "al_noor_co_" and ends as "al_noor_co".
            string slug = Regex.Replace(sb.ToString(), @"_+", "_");
            slug = Regex.Replace(slug, @"[^a-z0-9_]", "_").Trim('_');

            // When nothing usable remains, as with a name made only of punctuation, the slug
            // becomes "c" plus the first four bytes of the SHA-256 of the trimmed name. Those
            // bytes are written as eight lowercase hex digits, so the same name always gives the
            // same slug.
            if (string.IsNullOrWhiteSpace(slug))
            {
                using (SHA256 hasher = SHA256.Create())
                {
                    byte[] hash = hasher.ComputeHash(Encoding.UTF8.GetBytes(companyName.Trim()));
                    slug = "c" + BitConverter.ToString(hash, 0, 4).Replace("-", string.Empty).ToLowerInvariant();
                }
            }

            // A leading digit gets a "c" prefix: "2024 Trading" gives "c2024_trading".
            if (char.IsDigit(slug[0]))
                slug = "c" + slug;

            // Cuts the slug to maxLength and drops trailing underscores left by the cut; the
            // "company" fallback covers a cut that leaves nothing.
            if (slug.Length > maxLength)
            {
                slug = slug.Substring(0, maxLength).TrimEnd('_');
                if (slug.Length == 0)
                    slug = "company";
            }

            // "user" and slugs starting with "user_" get a "c" prefix, so "user_shop" becomes
            // "cuser_shop".
            if (string.Equals(slug, "user", StringComparison.OrdinalIgnoreCase)
                || slug.StartsWith("user_", StringComparison.OrdinalIgnoreCase))
            {
                slug = "c" + slug;
            }

            return slug;
        }

        /// <summary>
        /// يولّد اسم قاعدة فريداً من اسم الشركة، مع لاحقة رقمية عند وجود قاعدة بالاسم نفسه.
        /// </summary>
        public static string GenerateUniqueDatabaseName(string adminConnStr, string companyName)
        {
            // The result is DbPrefix plus the slug, with "_2", "_3" and so on added only while
            // that name already exists on the server.
            return DaqiqDatabaseNaming.GenerateUniqueFromCompanyName(
                adminConnStr,
                companyName,
                DbPrefix);
        }

        /// <summary>يتحقق مما إذا كانت البيئة مكتب محاسبة (وضع المكتب أو قاعدة نوع نشاطها مكتب).</summary>
        public static bool IsAccountingOfficeEnvironment(string adminConnStr = null)
        {
            // First check: the database the app already uses is in office mode. Any exception here
            // is ignored and the server scan follows.
            try
            {
                if (DatabaseAccess.IsDatabaseApplied
                    && DaqiqFiscalYearPolicyService.IsAccountingOfficeMode())
                    return true;
            }
            catch { /* ignore */ }

            // Without admin credentials only the first check can answer.
            if (string.IsNullOrWhiteSpace(adminConnStr))
                return false;

            try
            {
                // No pooling and short timeouts bound a scan that visits every database: 4 seconds
                // to open and 5 per command.
                var adminCs = new MySqlConnectionStringBuilder(DaqiqDbConnectionTuner.Normalize(adminConnStr))
                {
                    Pooling = false,
                    MinimumPoolSize = 0,
                    DefaultCommandTimeout = 5
                };
                using (var c = new MySqlConnection(adminCs.ConnectionString))
                {
                    DaqiqDbConnectionTuner.OpenSafe(c, 4);
                    // The database list is read fully before the per-database queries, because the
                    // connection cannot run another command while this reader is open.
                    var dbs = new List<string>();
                    using (var cmdDbs = new MySqlCommand("SHOW DATABASES", c))
                    using (var rdrDbs = cmdDbs.ExecuteReader())
                    {
                        while (rdrDbs.Read())
                            dbs.Add(Convert.ToString(rdrDbs.GetValue(0)));
                    }
                    foreach (string dn in dbs)
                    {
                        // Only names made of letters, digits and underscores are spliced into the
                        // backquoted SQL below; others are skipped.
                        if (string.IsNullOrWhiteSpace(dn) || !Regex.IsMatch(dn, @"^[a-zA-Z0-9_]+$"))
                            continue;
                        try
                        {
                            // A database counts when its accompany row with id 1 has a
                            // BusinessTypes value containing "office"; the first such database
                            // ends the scan with true. Databases lacking that table or column
                            // throw and are skipped.
                            using (var cmd = new MySqlCommand(
                                "SELECT COUNT(*) FROM `" + dn + "`.`accompany` WHERE `id` = 1 AND COALESCE(BusinessTypes,'') LIKE '%office%'", c))
                            {
                                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0)
                                    return true;
                            }
                        }
                        catch { /* skip DB */ }
                    }
                }
            }
            catch { /* ignore */ }
            return false;
        }

        /// <summary>
        /// Points the default config profile at dbName and writes the pending switch file; blank
        /// names are ignored and the stored name is trimmed.
        /// </summary>
        public static void SetPendingSwitchTarget(string dbName)
        {
            if (string.IsNullOrWhiteSpace(dbName))
                return;
            // Every failure in here is swallowed, so the caller gets no sign that the profile or
            // the file was not written.
            try
            {
                var cfg = AppConfigService.LoadSafe();
                if (cfg?.DatabaseProfiles != null)
                {
                    // Both LastDatabase and Database of the default profile are set, and the
                    // config is saved before the pending file is written.
                    var (_, prof) = AppConfigService.GetDefaultProfile(cfg);
                    if (prof != null)
                    {
                        prof.LastDatabase = dbName.Trim();
                        prof.Database = dbName.Trim();
                        AppConfigService.SaveSafe(cfg);
                    }
                }

                var dir = Path.GetDirectoryName(PendingSwitchFilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // The payload is "<UTC ticks>|<name>", the form that TryConsumePendingSwitchTarget
                // reads back.
                string payload = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + dbName.Trim();
                File.WriteAllText(PendingSwitchFilePath, payload, Encoding.UTF8);
            }
            catch
            {
                /* ignore */
            }
        }

        public static bool TryConsumePendingSwitchTarget(out string targetDbName)
        {
            // Returns false with a null name for a file that is missing, malformed, stale or
            // unreadable.
            targetDbName = null;
            try
            {
                if (!File.Exists(PendingSwitchFilePath))
                    return false;

                // The file is deleted right after reading and before any check, so a target is
                // consumed at most once, even when it is rejected.
                var raw = (File.ReadAllText(PendingSwitchFilePath, Encoding.UTF8) ?? string.Empty).Trim();
                try { File.Delete(PendingSwitchFilePath); } catch { /* ignore */ }

                int split = raw.IndexOf('|');
                // split <= 0 rejects a missing "|" or an empty ticks part; the second test rejects
                // a file with nothing after the "|".
                if (split <= 0 || split + 1 >= raw.Length)
                    return false;

                long ticks;
                if (!long.TryParse(raw.Substring(0, split), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
                    return false;

                DateTime stamp = new DateTime(ticks, DateTimeKind.Utc);
                // Stamps more than 120 seconds old, or more than 120 seconds ahead, are rejected;
                // a file written three minutes before the read returns false.
                if (Math.Abs((DateTime.UtcNow - stamp).TotalSeconds) > 120)
                    return false;

                var db = raw.Substring(split + 1).Trim();
                if (db.Length == 0)
                    return false;

                targetDbName = db;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// profileName falls back to DefaultProfileName when the default profile has no name. The
        /// connection comes from the profile's admin string, else the stored DbPath setting, else
        /// an empty string.
        /// </summary>
        public static string BuildAdminConnectionFromActiveProfile(out string profileName)
        {
            var (name, prof) = AppConfigService.GetDefaultProfile(AppConfigService.LoadSafe());
            profileName = string.IsNullOrWhiteSpace(name) ? AppConfigService.DefaultProfileName : name;
            if (prof != null)
                return prof.ToAdminConnectionString();
            return global::App.AppSettingsStore.Default.DbPath ?? string.Empty;
        }

        public static string GetCurrentDatabaseName()
        {
            try
            {
                // Reads the Database key of the stored DbPath connection string; a missing key or
                // an unparsable string gives an empty string.
                return new MySqlConnectionStringBuilder(global::App.AppSettingsStore.Default.DbPath ?? string.Empty).Database?.Trim() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>يحمّل المحفظة في مهمة خلفية: قواعد الشركات المسموح بها مع إحصاءات مختصرة.</summary>
        public static Task<List<CompanyPortfolioItem>> LoadPortfolioAsync(
                    string adminConnStr,
                    string authorizedUserName,
                    CancellationToken token)
        {
            // Runs on a pool thread; the token can cancel the task before it starts and between
            // databases.
            return Task.Run(() =>
            {
                var portfolio = new List<CompanyPortfolioItem>();
                string currentDb = GetCurrentDatabaseName();

                // allowed takes its names from the first source that yields any: the master
                // directory's list for this user, then the directory's registered databases, then
                // a filtered server listing.
                List<string> allowed = null;
                bool portfolioFailClosed = false;
                if (!string.IsNullOrWhiteSpace(authorizedUserName)
                    && (MasterDirectoryService.IsAvailable || MasterDirectoryService.TryEnsureMasterLazy()))
                {
                    allowed = MasterDirectoryService.GetAllowedDatabasesFor(authorizedUserName);

                    // Fail-closed rule: when the directory has central users and not all databases
                    // are shared, a user whose directory record is not admin sees only their own
                    // list. This holds even when that list is empty, and the two fallbacks below
                    // are skipped.
                    if (MasterDirectoryService.HasCentralUsers()
                        && !MasterDirectoryService.IsAllDatabasesShared())
                    {
                        string displayName, roleName;
                        bool isAdmin, accountDisabled;
                        MasterDirectoryService.TryGetCentralUser(
                            authorizedUserName,
                            out displayName,
                            out roleName,
                            out isAdmin,
                            out accountDisabled);
                        if (!isAdmin)
                            portfolioFailClosed = true;
                    }
                }

                // Registered databases are used when no per-user list applied or that list was
                // empty.
                if (!portfolioFailClosed
                    && (allowed == null || allowed.Count == 0))
                {
                    var registered = MasterDirectoryService.GetRegisteredDatabases();
                    if (registered != null && registered.Count > 0)
                        allowed = registered.ConvertAll(kv => kv.Key);
                }

                if (!portfolioFailClosed
                    && (allowed == null || allowed.Count == 0))
                {
                    // Last resort: server databases that start with DbPrefix or that DbProvisioner
                    // treats as managed, minus mysql and performance_schema. A listing error
                    // leaves the list empty.
                    try
                    {
                        var prov = new DbProvisioner(adminConnStr);
                        allowed = (prov.ListDatabases(null) ?? new List<string>())
                            .Where(n => !string.IsNullOrWhiteSpace(n)
                                        && !string.Equals(n, "mysql", StringComparison.OrdinalIgnoreCase)
                                        && !n.StartsWith("performance_schema", StringComparison.OrdinalIgnoreCase)
                                        && (n.StartsWith(DbPrefix, StringComparison.OrdinalIgnoreCase)
                                            || DbProvisioner.IsManagedDatabaseName(n)))
                            .ToList();
                    }
                    catch
                    {
                        allowed = new List<string>();
                    }
                }

                allowed = allowed ?? new List<string>();

                // ضمان ظهور الشركة المفتوحة حتى لو كان دليل الهوية متأخراً عن قائمة المخزن.
                if (!string.IsNullOrWhiteSpace(currentDb) && !allowed.Any(x =>
                        string.Equals(x, currentDb, StringComparison.OrdinalIgnoreCase)))
                {
                    // The open company is always considered; a fail-closed user with an empty list
                    // can still get this one card.
                    allowed.Insert(0, currentDb);
                }

                // Cached names fill cards whose accompany row has no name, and the loop refreshes
                // the cache with every name it reads.
                var names = DbCompanyNameService.LoadCache();
                var adminCsb = new MySqlConnectionStringBuilder(adminConnStr ?? string.Empty);
                // A non-loopback server gets longer limits, 15 seconds to connect and 12 per
                // command, against 5 and 6 for a local one.
                bool remit = !AppConfigService.IsLoopbackServer(adminCsb.Server);
                int connectTimeout = remit ? 15 : 5;
                var opt = new MySqlConnectionStringBuilder(DaqiqDbConnectionTuner.Normalize(adminConnStr ?? string.Empty))
                {
                    Pooling = false,
                    MinimumPoolSize = 0,
                    DefaultCommandTimeout = (uint)(remit ? 12 : 6)
                };
                using (var con = new MySqlConnection(opt.ConnectionString))
                {
                    DaqiqDbConnectionTuner.OpenSafe(con, connectTimeout);
                    // pmDbs holds what SHOW DATABASES returns. If that query fails or returns
                    // nothing, each card checks its schema through information_schema instead.
                    var pmDbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        using (var pmCmd = new MySqlCommand("SHOW DATABASES", con))
                        using (var pmRdr = pmCmd.ExecuteReader())
                        {
                            while (pmRdr.Read())
                            {
                                var dn = Convert.ToString(pmRdr.GetValue(0));
                                if (!string.IsNullOrWhiteSpace(dn))
                                    pmDbs.Add(dn);
                            }
                        }
                    }
                    catch { /* ignore */ }

                    // Names are deduplicated ignoring case, and each must pass the letters, digits
                    // and underscores check before it is used in SQL.
                    foreach (var dbName in allowed.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        token.ThrowIfCancellationRequested();
                        if (string.IsNullOrWhiteSpace(dbName) || !Regex.IsMatch(dbName, @"^[a-zA-Z0-9_]+$"))
                            continue;
                        if (string.Equals(dbName, "mysql", StringComparison.OrdinalIgnoreCase)
                            || dbName.StartsWith("performance_schema", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // While a server list is available, directory names that no longer exist
                        // on the server are dropped here without a query.
                        if (pmDbs.Count > 0 && !pmDbs.Contains(dbName))
                            continue;

                        // A null item means the schema is missing or its accompany row could not
                        // be read, so the database is left out.
                        var item = LoadPortfolioItemForDatabase(con, dbName, currentDb, names, pmDbs.Count > 0);
                        if (item == null)
                            continue;
                        portfolio.Add(item);
                        if (!string.IsNullOrWhiteSpace(item.CompanyName))
                            names[dbName] = item.CompanyName;
                    }
                }

                // The cache is saved even when no card loaded; a cancellation throws before this
                // line and skips the save.
                DbCompanyNameService.SaveCache(names);

                // Under a locked cost center only three kinds of card remain: the current company,
                // the primary CPA office, and companies whose partner cost center the scope
                // allows.
                if (DaqiqCostCenterScope.GetLockedCenterId() > 0)
                {
                    portfolio = portfolio
                        .Where(p => p.IsCurrentCompany
                                    || p.IsPrimaryCpaOffice
                                    || (p.PartnerCostCenterId > 0
                                        && DaqiqCostCenterScope.CanAccessCenter(p.PartnerCostCenterId)))
                        .ToList();
                }

                // The current company comes first, then the rest by name in current-culture order
                // ignoring case; a null name sorts as empty.
                return portfolio
                    .OrderByDescending(p => p.IsCurrentCompany)
                    .ThenBy(p => p.CompanyName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }, token);
        }

        /// <summary>يحمّل بطاقة محفظة لقاعدة واحدة عبر اتصال مُوحّد.</summary>
        private static CompanyPortfolioItem LoadPortfolioItemForDatabase(
            MySqlConnection con,
            string dbName,
            string currentDb,
            Dictionary<string, string> names,
            bool perDatabaseSchemaQuery = false)
        {
            // The caller has limited dbName to letters, digits and underscores; q is its
            // backquoted form, used as the schema in every query below.
            string q = "`" + dbName + "`";

            try
            {
                // Skipped when the caller already matched the name against SHOW DATABASES;
                // otherwise a missing schema returns null.
                if (!perDatabaseSchemaQuery)
                {
                    using (var existsCmd = new MySqlCommand(
                        "SELECT COUNT(*) FROM information_schema.schemata WHERE schema_name=@db", con))
                    {
                        existsCmd.Parameters.AddWithValue("@db", dbName);
                        if (Convert.ToInt32(existsCmd.ExecuteScalar() ?? 0) < 1)
                            return null;
                    }
                }

                // Currency starts as the Iraqi dinar, IQD, until the queries below override it.
                var meta = new CompanyPortfolioItem
                {
                    DbName = dbName,
                    IsCurrentCompany = string.Equals(dbName, currentDb, StringComparison.OrdinalIgnoreCase),
                    BaseCurrencyName = "دينار عراقي",
                    BaseCurrencyCode = "IQD"
                };

                // An error here, such as a missing accompany table, escapes to the outer catch and
                // drops the whole card. Each later section has its own catch and only loses its
                // own fields.
                string sqlMeta =
                    "SELECT CompanyName, Activity, Address, Phone, Email, " +
                    "COALESCE(NULLIF(TRIM(BaseCurrency),''),'دينار عراقي') AS BaseCurrency, Logo " +
                    "FROM " + q + ".accompany WHERE id = 1";
                using (var cmdMeta = new MySqlCommand(sqlMeta, con))
                using (var rdrMeta = cmdMeta.ExecuteReader())
                {
                    // Without a row for id 1 every field keeps its default and the name stays
                    // empty, which the next block fills.
                    if (rdrMeta.Read())
                    {
                        meta.CompanyName = Convert.ToString(rdrMeta.GetValue(0))?.Trim() ?? string.Empty;
                        meta.Activity = Convert.ToString(rdrMeta.GetValue(1))?.Trim() ?? string.Empty;
                        meta.Address = Convert.ToString(rdrMeta.GetValue(2))?.Trim() ?? string.Empty;
                        meta.Phone = Convert.ToString(rdrMeta.GetValue(3))?.Trim() ?? string.Empty;
                        meta.Email = Convert.ToString(rdrMeta.GetValue(4))?.Trim() ?? string.Empty;
                        var bc = Convert.ToString(rdrMeta.GetValue(5))?.Trim() ?? string.Empty;
                        if (bc.Length > 0)
                            meta.BaseCurrencyName = bc;
                        if (!rdrMeta.IsDBNull(6))
                            meta.LogoBytes = rdrMeta.GetValue(6) as byte[];
                    }
                }

                // A blank name falls back to the cache and then to a fixed placeholder, so a card
                // never shows an empty name.
                if (string.IsNullOrWhiteSpace(meta.CompanyName))
                {
                    if (names != null && names.TryGetValue(dbName, out string fromCache)
                        && !string.IsNullOrWhiteSpace(fromCache))
                    {
                        meta.CompanyName = fromCache;
                    }
                    else
                    {
                        meta.CompanyName = "شركة بدون اسم";
                    }
                }

                try
                {
                    // Each column is the MIN over the whole currencies table, computed separately;
                    // an empty table yields the dinar defaults and 0. These values override the
                    // BaseCurrency read from accompany, and FinalRounding becomes
                    // CurrencyDecimals.
                    using (var curCmd = new MySqlCommand(
                        "SELECT COALESCE(MIN(Name),'دينار عراقي'), COALESCE(MIN(Code),'IQD'), COALESCE(MIN(CAST(COALESCE(FinalRounding,'0') AS SIGNED)),0) FROM " + q + ".currencies",
                        con))
                    using (var curRdr = curCmd.ExecuteReader())
                    {
                        if (curRdr.Read())
                        {
                            string nm = Convert.ToString(curRdr.GetValue(0))?.Trim();
                            string cd = Convert.ToString(curRdr.GetValue(1))?.Trim();
                            if (!string.IsNullOrWhiteSpace(nm)) meta.BaseCurrencyName = nm;
                            if (!string.IsNullOrWhiteSpace(cd)) meta.BaseCurrencyCode = cd;
                            meta.CurrencyDecimals = Convert.ToInt32(curRdr.GetValue(2));
                        }
                    }
                }
                catch { /* جداول قديمة */ }

                try
                {
                    string sigAccountant = string.Empty;
                    string sigManager = string.Empty;

                    // Only the listed setting names are requested; a name with no row leaves its
                    // field at the default.
                    using (var csCmd = new MySqlCommand(
                        "SELECT name, num FROM " + q + ".category WHERE name IN ('BusinessTypes','BusinessTypesRaw','FirstRunCompleted','TaxNumber','CommercialRegistrationNumber','ClientFileCode','AuditorFirmName','CpaNotes','CpaContactPerson','CpaContactPhone','CpaEngagementType','CpaIsManaged','CpaPartnerCostCenterId','CpaPartnerCostCenterName','CpaManagesOfficeDb','CpaManagesOfficeAccountId','FinancialPackageSignatorySlots','FinancialPackageSignatorySlotsV2')", con))
                    using (var csRdr = csCmd.ExecuteReader())
                    {
                        while (csRdr.Read())
                        {
                            // Flags such as CpaIsManaged and FirstRunCompleted are true only for
                            // "1" or "true" in any case. The two ids are kept only when they parse
                            // as positive integers.
                            string key = Convert.ToString(csRdr.GetValue(0)) ?? string.Empty;
                            string val = Convert.ToString(csRdr.GetValue(1)) ?? string.Empty;
                            if (key == "CpaContactPerson") meta.ContactPerson = val?.Trim() ?? string.Empty;
                            else if (key == "CpaContactPhone") meta.ContactPhone = val?.Trim() ?? string.Empty;
                            else if (key == "FinancialPackageSignatorySlots") sigAccountant = val;
                            else if (key == "FinancialPackageSignatorySlotsV2") sigManager = val;
                            else if (key == "CpaEngagementType") meta.EngagementType = val?.Trim() ?? string.Empty;
                            else if (key == "CpaIsManaged") meta.IsCpaManaged = val?.Trim() == "1" || string.Equals(val?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
                            else if (key == "CpaPartnerCostCenterId")
                            {
                                int cid;
                                if (int.TryParse(val?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out cid) && cid > 0)
                                    meta.PartnerCostCenterId = cid;
                            }
                            else if (key == "CpaPartnerCostCenterName")
                                meta.PartnerCostCenterName = val?.Trim() ?? string.Empty;
                            else if (key == "CpaManagesOfficeDb")
                                meta.CpaOfficeDb = val?.Trim() ?? string.Empty;
                            else if (key == "CpaManagesOfficeAccountId")
                            {
                                int oid;
                                if (int.TryParse(val?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out oid) && oid > 0)
                                    meta.CpaOfficeAccountId = oid;
                            }
                            else if (key == "BusinessTypes") meta.BusinessTypeKey = val?.Trim() ?? string.Empty;
                            else if (key == "BusinessTypesRaw") meta.BusinessTypesRaw = val?.Trim() ?? string.Empty;
                            else if (key == "FirstRunCompleted") meta.FirstRunCompleted = val?.Trim() == "1" || string.Equals(val?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
                            else if (key == "TaxNumber") meta.TaxNumber = val?.Trim() ?? string.Empty;
                            else if (key == "CommercialRegistrationNumber") meta.CommercialRegNo = val?.Trim() ?? string.Empty;
                            else if (key == "ClientFileCode") meta.ClientFileCode = val?.Trim() ?? string.Empty;
                            else if (key == "AuditorFirmName") meta.AuditorFirmName = val?.Trim() ?? string.Empty;
                            else if (key == "CpaNotes") meta.CpaNotes = val?.Trim() ?? string.Empty;
                        }
                    }

                    // Only the exact key "cpa_office" marks the primary office, whereas
                    // IsAccountingOfficeEnvironment uses a substring match on the accompany row.
                    meta.IsPrimaryCpaOffice = string.Equals(meta.BusinessTypeKey, "cpa_office", StringComparison.OrdinalIgnoreCase);
                    // The two signatory settings are merged only after the loop, because they may
                    // arrive in either order.
                    ApplySignatoriesFromSettings(sigAccountant, sigManager, meta);
                }
                catch { /* ignore */ }

                try
                {
                    var sbSum = new List<string>();
                    // Ordered by PeriodStart, so the summary runs oldest to newest and the last
                    // non-blank document reference among extended periods wins.
                    using (var yCmd = new MySqlCommand(
                        "SELECT FiscalYearLabel, PeriodStart, PeriodEnd, IsClosed, BusinessEntityType, IncorporationDocRef FROM " + q + ".periods ORDER BY PeriodStart", con))
                    using (var yRdr = yCmd.ExecuteReader())
                    {
                        while (yRdr.Read())
                        {
                            string label = Convert.ToString(yRdr.GetValue(0))?.Trim() ?? string.Empty;
                            DateTime ps = Convert.ToDateTime(yRdr.GetValue(1));
                            DateTime pe = Convert.ToDateTime(yRdr.GetValue(2));
                            bool closed = Convert.ToInt32(yRdr.GetValue(3)) != 0;
                            string entityType = Convert.ToString(yRdr.GetValue(4)) ?? string.Empty;
                            string docRef = Convert.ToString(yRdr.GetValue(5))?.Trim() ?? string.Empty;

                            meta.FiscalYearsCount++;
                            if (closed) meta.ClosedFiscalYearsCount++; else meta.OpenFiscalYearsCount++;

                            // A period is extended when marked "Extended" or when it spans more
                            // than 366 days; a span of 455 days qualifies whatever its type.
                            if (string.Equals(entityType, "Extended", StringComparison.OrdinalIgnoreCase) || (pe - ps).TotalDays > 366)
                            {
                                meta.HasExtendedIncorporation = true;
                                if (!string.IsNullOrWhiteSpace(docRef))
                                    meta.IncorporationDocRef = docRef;
                            }

                            // A blank label falls back to the start year; ✓ marks a closed period
                            // and ○ an open one.
                            string shortLabel = !string.IsNullOrWhiteSpace(label) ? label : ps.Year.ToString(CultureInfo.InvariantCulture);
                            sbSum.Add(shortLabel + (closed ? "✓" : "○"));
                        }
                    }

                    // Up to three periods are listed in full. Five periods labelled A to E, with
                    // only E open, give "A✓ … E○" followed by the count.
                    if (sbSum.Count == 0)
                        meta.FiscalYearsSummary = "(لا توجد سنوات مسجلة)";
                    else if (sbSum.Count <= 3)
                        meta.FiscalYearsSummary = string.Join(" / ", sbSum);
                    else
                        meta.FiscalYearsSummary = sbSum[0] + " … " + sbSum[sbSum.Count - 1] + "  (" + sbSum.Count + " سنوات)";
                }
                catch
                {
                    // A failed query shows a dash instead of the no-periods text, so the card
                    // tells the two cases apart.
                    meta.FiscalYearsSummary = "—";
                }

                try
                {
                    // The entry count, last activity and balance use only posted entries, as
                    // PostedEntriesSqlFilter defines them on alias h. The voucher and invoice
                    // counts take every row of their sources.
                    string postedCond = PostedEntriesSqlFilter.Condition("h");
                    string sql =
                        "SELECT " +
                        "  (SELECT COUNT(*) FROM " + q + ".entries h WHERE " + postedCond + "), " +
                        "  (SELECT MAX(`When`) FROM " + q + ".entries h WHERE " + postedCond + "), " +
                        "  (SELECT COUNT(*) FROM " + q + ".entries WHERE Source IN ('Pay','Buy')), " +
                        "  (SELECT COUNT(*) FROM " + q + ".entries WHERE Source IN ('BuyBill','SaleBill')), " +
                        "  (SELECT COALESCE(SUM(Dbit) - SUM(Cdit),0) FROM " + q + ".entries h WHERE " + postedCond + ")";
                    using (var cmd = new MySqlCommand(sql, con))
                    using (var rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            meta.JournalEntriesCount = Convert.ToInt64(rdr.GetValue(0) ?? 0);
                            if (!rdr.IsDBNull(1))
                                meta.LastActivityDate = Convert.ToDateTime(rdr.GetValue(1));
                            meta.VouchersCount = Convert.ToInt64(rdr.GetValue(2) ?? 0);
                            meta.InvoicesCount = Convert.ToInt64(rdr.GetValue(3) ?? 0);
                            // diff is total debit minus total credit, rounded to two places away
                            // from zero, and anything within 1.0 either way counts as balanced.
                            // 1.004 rounds to 1.00 and is balanced; 1.005 rounds to 1.01 and is
                            // not.
                            decimal diff = rdr.IsDBNull(4) ? 0m : Convert.ToDecimal(rdr.GetValue(4));
                            meta.TrialBalanceDiff = Math.Round(diff, 2, MidpointRounding.AwayFromZero);
                            meta.IsTrialBalanceBalanced = Math.Abs(meta.TrialBalanceDiff) <= 1.0m;
                        }
                    }
                }
                catch { /* ignore */ }

                return meta;
            }
            catch
            {
                return null;
            }
        }

        private static void ApplySignatoriesFromSettings(string sigAccountant, string sigManager, CompanyPortfolioItem item)
        {
            // The two settings are read as one text. Each line is tab-separated, with the role in
            // the third field and the name in the fourth, and lines with fewer than four fields
            // are ignored.
            string linesText = string.IsNullOrWhiteSpace(sigManager) ? sigAccountant : string.IsNullOrWhiteSpace(sigAccountant) ? sigManager : sigAccountant + "\n" + sigManager;
            if (string.IsNullOrWhiteSpace(linesText))
                return;

            var lines = linesText.Replace("\r", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var parts = line.Split('\t');
                if (parts.Length >= 4)
                {
                    var role = parts[2].Trim();
                    var name = parts[3].Trim();
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // Role keywords choose the slot, and the accountant pair is tested first, so a
                    // role matching both pairs fills the accountant slot. The first named line per
                    // slot wins, and lines matching no pair are ignored.
                    if (role.IndexOf("مدقق", StringComparison.OrdinalIgnoreCase) >= 0 || role.IndexOf("محاسب", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (string.IsNullOrWhiteSpace(item.SignatoryAccountant))
                            item.SignatoryAccountant = name;
                    }
                    else if (role.IndexOf("مدير", StringComparison.OrdinalIgnoreCase) >= 0 || role.IndexOf("شريك", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (string.IsNullOrWhiteSpace(item.SignatoryManager))
                            item.SignatoryManager = name;
                    }
                    else if (role.IndexOf("مراجع", StringComparison.OrdinalIgnoreCase) >= 0 || role.IndexOf("إدارة", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (string.IsNullOrWhiteSpace(item.SignatoryAuditor))
                            item.SignatoryAuditor = name;
                    }
                }
            }
        }

        /// <summary>تحديث البيانات الآمنة (نشاط، هاتف، بريد، عنوان، شعار، رقم ضريبي) لقاعدة شركة عميل.</summary>
        public static void UpdateSafeCompanyMetadata(string adminConnStr, CompanySafeMetadataEditModel model)
        {
            // Both checks throw before any connection opens; the two user-facing errors carry
            // display text.
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (string.IsNullOrWhiteSpace(model.DbName) || !Regex.IsMatch(model.DbName, @"^[a-zA-Z0-9_]+$"))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("اسم قاعدة البيانات غير صالح."));

            string newSignName = (model.CompanyName ?? string.Empty).Trim();
            if (newSignName.Length == 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("اسم الشركة مطلوب."));

            // The connection's default database is model.DbName, so the unqualified table names
            // below resolve to that company.
            var csb = new MySqlConnectionStringBuilder(DaqiqDbConnectionTuner.Normalize(adminConnStr ?? string.Empty))
            {
                Database = model.DbName,
                Pooling = false,
                MinimumPoolSize = 0
            };

            using (var c = new MySqlConnection(csb.ConnectionString))
            {
                DaqiqDbConnectionTuner.OpenSafe(c, 10);
                // All writes share this transaction. An exception before Commit disposes it
                // uncommitted, so none of the accompany, setting or signatory changes persist.
                using (var tx = c.BeginTransaction())
                {
                    const string sqlNoLogo =
                        "UPDATE `accompany` SET CompanyName=@n, Activity=@act, Address=@addr, Phone=@ph, Email=@em WHERE id=1";
                    const string sqlWithLogo =
                        "UPDATE `accompany` SET CompanyName=@n, Activity=@act, Address=@addr, Phone=@ph, Email=@em, Logo=@logo WHERE id=1";

                    // The Logo column is touched only when LogoChanged is set, and then null or
                    // empty bytes store NULL, which removes the logo.
                    using (var cmd = new MySqlCommand(model.LogoChanged ? sqlWithLogo : sqlNoLogo, c, tx))
                    {
                        cmd.Parameters.AddWithValue("@n", newSignName);
                        cmd.Parameters.AddWithValue("@act", (model.Activity ?? string.Empty).Trim());
                        cmd.Parameters.AddWithValue("@addr", (model.Address ?? string.Empty).Trim());
                        cmd.Parameters.AddWithValue("@ph", (model.Phone ?? string.Empty).Trim());
                        cmd.Parameters.AddWithValue("@em", (model.Email ?? string.Empty).Trim());
                        if (model.LogoChanged)
                        {
                            cmd.Parameters.Add(new MySqlParameter("@logo", MySqlDbType.LongBlob)
                            {
                                Value = model.NewLogoBytes == null || model.NewLogoBytes.Length == 0
                                    ? (object)DBNull.Value
                                    : model.NewLogoBytes
                            });
                        }
                        cmd.ExecuteNonQuery();
                    }

                    // These settings are always written, with null stored as an empty string; the
                    // last argument fills the notes column.
                    UpsertSetting(c, tx, "TaxNumber", model.TaxNumber, "RegistrationNumber");
                    UpsertSetting(c, tx, "CommercialRegistrationNumber", model.CommercialRegNo, "CommercialRegistrationNumber");
                    UpsertSetting(c, tx, "ClientFileCode", model.ClientFileCode, "ClientFileCode");
                    UpsertSetting(c, tx, "AuditorFirmName", model.AuditorFirmName, "AuditorFirmName");
                    UpsertSetting(c, tx, "CpaNotes", model.CpaNotes, "CpaNotes");
                    // These three are written only when non-null, so null keeps the stored value
                    // while an empty string clears it.
                    if (model.ContactPerson != null)
                        UpsertSetting(c, tx, "CpaContactPerson", model.ContactPerson, "CpaContactPerson");
                    if (model.ContactPhone != null)
                        UpsertSetting(c, tx, "CpaContactPhone", model.ContactPhone, "CpaContactPhone");
                    if (model.EngagementType != null)
                        UpsertSetting(c, tx, "CpaEngagementType", model.EngagementType, "CpaEngagementType");

                    // The requested partner cost center passes through
                    // DaqiqCostCenterScope.Enforce, and the result is written back to the model so
                    // the directory update and office sync below see the enforced id. A result of
                    // 0 or less stores an empty id and name.
                    int scopeCid = DaqiqCostCenterScope.Enforce(model.PartnerCostCenterId);
                    model.PartnerCostCenterId = scopeCid;
                    UpsertSetting(c, tx, "CpaPartnerCostCenterId", scopeCid > 0 ? scopeCid.ToString(CultureInfo.InvariantCulture) : string.Empty, "CpaPartnerCostCenterId");
                    UpsertSetting(c, tx, "CpaPartnerCostCenterName", scopeCid > 0 ? (model.PartnerCostCenterName ?? string.Empty) : string.Empty, "CpaPartnerCostCenterName");

                    UpdateSignatoriesInSettings(c, tx, model.SignatoryAccountant, model.SignatoryManager, model.SignatoryAuditor);

                    tx.Commit();
                }
            }

            // The post-commit steps are best-effort: each failure is swallowed, and the committed
            // database changes stay.
            try
            {
                var cache = DbCompanyNameService.LoadCache();
                cache[model.DbName] = newSignName;
                DbCompanyNameService.SaveCache(cache);
            }
            catch { /* ignore */ }

            try
            {
                MasterDirectoryService.UpdateCompanyPartnerCenter(
                    model.DbName,
                    newSignName,
                    model.PartnerCostCenterId,
                    model.PartnerCostCenterName);
            }
            catch
            {
                /* دليل الهوية غير متاح — لا يمنع حفظ القاعدة */
            }

            try
            {
                CpaOfficeIntegrationService.SyncClientMetadataToOfficeAccount(adminConnStr, model.DbName, model);
            }
            catch { /* ignore */ }

            // Applies only when the edited database is the one the app uses: the app's company
            // name setting takes the new name and three cached company views are invalidated.
            if (string.Equals(model.DbName, GetCurrentDatabaseName(), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    global::App.AppSettings2.Default.ComName = newSignName;
                    DaqiqSettingsService.Invalidate();
                    CompanyPrintMedia.Invalidate();
                    DaqiqCompanyIdentity.Invalidate();
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Writes through the caller's connection and transaction. The value is trimmed, null
        /// becomes empty, and anything past 480 characters is cut. The insert turns into an update
        /// only when the key collides with a unique key on setting.
        /// </summary>
        public static void UpsertSetting(MySqlConnection con, MySqlTransaction tx, string key, string value, string notes)
        {
            string v = (value ?? string.Empty).Trim();
            if (v.Length > 480) v = v.Substring(0, 480);
            using (var cmd = new MySqlCommand("INSERT INTO `setting` (category,num,notes) VALUES(@k,@v,@n) ON DUPLICATE KEY UPDATE num=@v, notes=@n", con, tx))
            {
                cmd.Parameters.AddWithValue("@k", key);
                cmd.Parameters.AddWithValue("@v", v);
                cmd.Parameters.AddWithValue("@n", notes ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        public static void UpdateSignatoriesInSettings(
            MySqlConnection con,
            MySqlTransaction tx,
            string accountantName,
            string managerName,
            string auditorName)
        {
            // Tabs and line breaks become spaces because the stored format uses them as field and
            // line separators.
            string accountant = (accountantName ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            string manager = (managerName ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            string auditor = (auditorName ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

            string rawAccountant = string.Empty;
            string rawManager = string.Empty;
            // Reads the current slot text inside the same transaction, so it sees changes made
            // earlier in it.
            using (var cmdRead = new MySqlCommand(
                "SELECT name, num FROM `category` WHERE name IN ('FinancialPackageSignatorySlots','FinancialPackageSignatorySlotsV2')", con, tx))
            using (var rdr = cmdRead.ExecuteReader())
            {
                while (rdr.Read())
                {
                    string key = Convert.ToString(rdr.GetValue(0));
                    string val = Convert.ToString(rdr.GetValue(1));
                    if (key == "FinancialPackageSignatorySlots") rawAccountant = val;
                    else if (key == "FinancialPackageSignatorySlotsV2") rawManager = val;
                }
            }

            // Nothing is written when every name is empty and no slot text exists; otherwise both
            // settings are rewritten, even just to clear names.
            if (accountant.Length == 0 && manager.Length == 0 && auditor.Length == 0
                && string.IsNullOrWhiteSpace(rawAccountant)
                && string.IsNullOrWhiteSpace(rawManager))
            {
                return;
            }

            // Starts from the default slot list. Stored text replaces it only when it does not
            // start with "{" and at least one line parses.
            var defaults = FinancialPackageTemplateSettings.CreateDefaultSignatories();
            string combinedRaw = string.IsNullOrWhiteSpace(rawManager) ? rawAccountant : rawAccountant + "\n" + rawManager;
            if (!string.IsNullOrWhiteSpace(combinedRaw) && !combinedRaw.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                var parsed = new List<FinancialPackageSignatureSlot>();
                int fallbackOrder = 1;
                foreach (var line in combinedRaw.Replace("\r", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = line.Split('\t');
                    if (parts.Length >= 3)
                    {
                        string flags = parts[0] ?? string.Empty;
                        // Flag characters by position are visible, footer, name, signature, date.
                        // A missing visible, name, signature or date flag means on, and a missing
                        // footer flag means off, so flags "1" give a visible row outside the
                        // footer showing name, signature and date.
                        bool visible = flags.Length < 1 || flags[0] == '1';
                        int sortOrder;
                        // A missing or non-positive order takes the line's position among the
                        // parsed lines, counting from 1.
                        if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out sortOrder) || sortOrder <= 0)
                            sortOrder = fallbackOrder;

                        parsed.Add(new FinancialPackageSignatureSlot
                        {
                            Visible = visible,
                            IsEnabled = visible,
                            ShowInReportFooter = flags.Length >= 2 && flags[1] == '1',
                            ShowName = flags.Length < 3 || flags[2] == '1',
                            ShowSignature = flags.Length < 4 || flags[3] == '1',
                            ShowDate = flags.Length < 5 || flags[4] == '1',
                            SortOrder = sortOrder,
                            Role = parts[2].Trim(),
                            Name = parts.Length >= 4 ? parts[3].Trim() : string.Empty,
                            DateText = parts.Length >= 5 ? parts[4].Trim() : string.Empty
                        });
                        fallbackOrder++;
                    }
                }

                if (parsed.Count > 0)
                {
                    defaults = parsed;
                }
            }

            // Each row whose role matches a keyword pair gets the new name, even an empty one,
            // replacing what was stored; rows matching no pair keep their names.
            foreach (var row in defaults)
            {
                if (row == null || string.IsNullOrWhiteSpace(row.Role)) continue;
                if (row.Role.IndexOf("مدقق", StringComparison.OrdinalIgnoreCase) >= 0
                    || row.Role.IndexOf("محاسب", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    row.Name = accountant;
                }
                else if (row.Role.IndexOf("مدير", StringComparison.OrdinalIgnoreCase) >= 0
                         || row.Role.IndexOf("شريك", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    row.Name = manager;
                }
                else if (row.Role.IndexOf("مراجع", StringComparison.OrdinalIgnoreCase) >= 0
                         || row.Role.IndexOf("إدارة", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    row.Name = auditor;
                }
            }

            var accountantSb = new StringBuilder();
            var managerSb = new StringBuilder();
            int order = 1;
            // At most 8 rows are written, ordered by SortOrder; the stable sort keeps ties in list
            // order.
            foreach (var row in defaults.OrderBy(r => r.SortOrder).Take(8))
            {
                char[] flags =
                {
                    row.Visible && row.IsEnabled ? '1' : '0',
                    row.ShowInReportFooter ? '1' : '0',
                    row.ShowName ? '1' : '0',
                    row.ShowSignature ? '1' : '0',
                    row.ShowDate ? '1' : '0'
                };
                // A non-positive order is replaced by the write position.
                int sortOrder = row.SortOrder > 0 ? row.SortOrder : order;
                string role = (row.Role ?? string.Empty).Replace('\t', ' ').Trim();
                string name = (row.Name ?? string.Empty).Replace('\t', ' ').Trim();
                string dateText = (row.DateText ?? string.Empty).Replace('\t', ' ').Trim();

                // The caps bound a line: 5 flags, the order, 60 + 60 + 20 characters and 4 tabs,
                // which is 150 characters with a one-digit order.
                if (role.Length > 60) role = role.Substring(0, 60);
                if (name.Length > 60) name = name.Substring(0, 60);
                if (dateText.Length > 20) dateText = dateText.Substring(0, 20);

                string line = new string(flags) + "\t"
                    + sortOrder.ToString(CultureInfo.InvariantCulture) + "\t"
                    + role + "\t"
                    + name + "\t"
                    + dateText;
                // Lines fill the first setting while it stays within 480 characters, and the first
                // line always goes there whatever its length. Three 150-character lines take 452,
                // and a fourth would take 603, so it and every later line go to the second
                // setting.
                if (managerSb.Length == 0)
                {
                    int candidateLength = accountantSb.Length + (accountantSb.Length > 0 ? 1 : 0) + line.Length;
                    if (accountantSb.Length == 0 || candidateLength <= 480)
                    {
                        if (accountantSb.Length > 0) accountantSb.Append('\n');
                        accountantSb.Append(line);
                        order++;
                        continue;
                    }
                }

                // The second setting has the same 480 cap. Lines that do not fit are dropped,
                // though order still advances.
                int managerCandidate = managerSb.Length + (managerSb.Length > 0 ? 1 : 0) + line.Length;
                if (managerSb.Length == 0 || managerCandidate <= 480)
                {
                    if (managerSb.Length > 0) managerSb.Append('\n');
                    managerSb.Append(line);
                }

                order++;
            }

            // Both settings are rewritten, an empty second one included, which clears any earlier
            // overflow.
            UpsertSetting(
                con,
                tx,
                "FinancialPackageSignatorySlots",
                accountantSb.ToString(),
                "بيانات المدققين والموقعين في القوالب المالية");
            UpsertSetting(
                con,
                tx,
                "FinancialPackageSignatorySlotsV2",
                managerSb.ToString(),
                "امتداد قائمة المدققين والموقعين في القوالب المالية");
        }
    }

    /// <summary>The program's identity as its files on disk name it.</summary>
    internal static class ApplicationIdentityService
    {
        /// <summary>The folder under the user's application data, as the backup service names it.</summary>
        internal const string CurrentProductName = "Melrolia";
        internal const string PendingDatabaseSwitchFileName = nameof(PendingDatabaseSwitchFileName);
    }

    /// <summary>Database names made from a company name, unique on the server.</summary>
    internal static class DaqiqDatabaseNaming
    {
        /// <summary>prefix + slug of the company name; "_2", "_3"... is added while the name is taken.</summary>
        internal static string GenerateUniqueFromCompanyName(string adminConnStr, string companyName, string prefix)
        {
            // Uses the same slug rules as the portfolio service, so the name is the prefix plus at
            // most 42 slug characters.
            string baseName = (prefix ?? string.Empty) + CompanyPortfolioService.TransliterateCompanyToSlug(companyName);
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var con = new MySqlConnection(adminConnStr))
            using (var cmd = new MySqlCommand("SELECT SCHEMA_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME LIKE @pattern", con))
            {
                // "_" is a single-character wildcard in LIKE, so it is escaped; the trailing %
                // fetches the base name and every name that starts with it.
                cmd.Parameters.AddWithValue("@pattern", baseName.Replace("_", "\\_") + "%");
                con.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) taken.Add(reader.GetString(0));
                }
            }
            string name = baseName;
            // Tries the base name, then base_2, base_3 and so on, ignoring case. With
            // "daqiq_al_noor_co" and "daqiq_al_noor_co_2" taken, the result is
            // "daqiq_al_noor_co_3"; longer names sharing the start are fetched but never equal a
            // candidate.
            for (int suffix = 2; taken.Contains(name); suffix++)
                name = baseName + "_" + suffix.ToString(CultureInfo.InvariantCulture);
            return name;
        }
    }
}
