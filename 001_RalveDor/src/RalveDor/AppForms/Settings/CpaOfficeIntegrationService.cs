/*
 * Links a client's company database to an accountant's office database on the same MySQL server.
 * LoadMasterTemplate finds the office database and reads its company name, a fixed set of settings
 * and its cost centers into a snapshot. ApplyMasterTemplateToClientDb then copies those settings
 * into the client database inside the caller's transaction. ProvisionClientEngagementInOfficeDb
 * uses the snapshot to find or create the client's account in the office database and, when a
 * first-year fee is given, posts a journal entry for it. It works either through the application's
 * current DatabaseAccess connection or through a dedicated non-pooled connection, then stores the
 * office account id back in the client database's settings, which
 * SyncClientMetadataToOfficeAccount later reads to push edited contact details to the same
 * account. The entry points that talk to the office database catch their errors and log them or
 * return warning text, while ApplyMasterTemplateToClientDb lets errors reach its caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Accounts;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// تكامل بين سجلّ الزبائن ونظام مكتب المحاسب:
    ///   - قراءة إعدادات القالب ومراكز التكلفة من قاعدة مكتب المحاسب
    ///   - إنشاء/تحديث حساب الزبون في قاعدة المكتب
    ///   - ترحيل أتعاب السنة الأولى كقيد إثبات في المكتب
    ///   - مزامنة بيانات الزبون مع حسابه في المكتب
    /// </summary>
    public static class CpaOfficeIntegrationService
    {
        /// <summary>
        /// Setting keys copied from the office database into each client database. They are read in
        /// one IN (...) query, so their order does not matter. The accountant-name pair among them
        /// is also parsed for default role names.
        /// </summary>
        private static readonly string[] InheritedTemplateKeys =
        {
            DatabaseAccess.SETTING_DashboardKey,
            DatabaseAccess.SETTING_DashboardInstallationKey,
            DatabaseAccess.SETTING_DashboardLicenseKey,
            DatabaseAccess.SETTING_DashboardAccountingProviderKey,
            DatabaseAccess.SETTING_DashboardAccountantName,
            DatabaseAccess.SETTING_DashboardAccountantEng,
            DatabaseAccess.SETTING_DashboardManagerName,
            DatabaseAccess.SETTING_DashboardManagerEng
        };

        /// <summary>
        /// يحدِّد قاعدة مكتب المحاسب على السيرفر ويقرأ منها اسم المكتب وإعدادات القالب ومراكز التكلفة:
        /// - تُفضَّل القاعدة الحالية إن كانت من المرشّحين وتحمل بنية المكتب
        /// - وإلا أول مرشّح يحمل بنية المكتب، وإلا أول مرشّح
        /// </summary>
        public static CpaOfficeMasterTemplateSnapshot LoadMasterTemplate(string adminConnStr)
        {
            // The snapshot is returned in every case. On a blank connection string, with no
            // candidates, or after an error part way through, it carries only what was filled
            // before that point.
            var snapshot = new CpaOfficeMasterTemplateSnapshot();
            if (string.IsNullOrWhiteSpace(adminConnStr)) return snapshot;

            try
            {
                // اتصال غير مجمّع بمهلة أوامر قصيرة (6 ثوانٍ).
                var fastBuilder = new MySqlConnectionStringBuilder(MelroliaDbConnectionTuner.Normalize(adminConnStr))
                {
                    Pooling           = false,
                    MinimumPoolSize   = 0,
                    DefaultCommandTimeout = 6
                };
                // Pooling is off, so this discovery connection closes fully when disposed.
                // Commands on it time out after six seconds and the open itself gets five.
                using (var con = new MySqlConnection(fastBuilder.ConnectionString))
                {
                    MelroliaDbConnectionTuner.OpenSafe(con, timeoutSecondsOverride: 5);

                    // قائمة القواعد المرشّحة لتكون قاعدة مكتب المحاسب.
                    var candidates = new List<string>();
                    // Each row's first column is taken as a database name. Rows are kept in the
                    // order the query returns them, and that order decides the fallback choices
                    // below.
                    using (var cmd = new MySqlCommand(CpaOfficeSqlCatalog.QueryCandidateDatabasesUsingSchemaCompat, con))
                    {
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                string dbn = Convert.ToString(r.GetValue(0))?.Trim();
                                if (string.IsNullOrWhiteSpace(dbn)) continue;
                                // اسم قاعدة بسيط ASCII آمن للاستخدام داخل `backticks`.
                                if (!Regex.IsMatch(dbn, @"^[A-Za-z0-9_$]{1,64}$")) continue;
                                candidates.Add(dbn);
                            }
                        }
                    }

                    // With no usable candidate, OfficeDbName stays unset and the empty snapshot is
                    // returned at once.
                    if (candidates.Count == 0) return snapshot;

                    // اختيار المكتب:
                    //   1) القاعدة الحالية إن كانت من المرشّحين وتحمل بنية المكتب
                    //   2) وإلا أول مرشّح يحمل بنية المكتب
                    //   3) وإلا أول مرشّح
                    var currentDb = CompanyPortfolioService.GetCurrentDatabaseName();
                    string officeDb = null;
                    // The current database is preferred only if it is also a candidate, compared
                    // without regard to case, and carries the office structure. A current database
                    // that is not among the candidates is never chosen, even if it is recognized.
                    if (!string.IsNullOrWhiteSpace(currentDb)
                        && candidates.Any(c => string.Equals(c, currentDb, StringComparison.OrdinalIgnoreCase))
                        && IsRecognizedMelroliaIdentityDb(con, currentDb))
                    {
                        officeDb = currentDb;
                    }
                    if (string.IsNullOrWhiteSpace(officeDb))
                    {
                        // Each recognition check runs its own query, so this loop costs one round
                        // trip per candidate until one matches. With three candidates where only
                        // the last is recognized, three checks run.
                        foreach (var cand in candidates)
                        {
                            if (IsRecognizedMelroliaIdentityDb(con, cand))
                            { officeDb = cand; break; }
                        }
                    }
                    // When no candidate is recognized, the first candidate is used anyway, so
                    // OfficeDbName can name a database without the office structure.
                    // MySqlDatabaseExists checks it again before provisioning.
                    if (string.IsNullOrWhiteSpace(officeDb)) officeDb = candidates[0];

                    snapshot.OfficeDbName = officeDb;
                    // The suggested code counts candidates, not clients. With 3 candidates it is
                    // OfficeFileCodePrefix followed by 00000003; past eight digits, D8 simply
                    // yields more digits.
                    snapshot.SuggestedNextFileCode = CpaOfficeSqlCatalog.OfficeFileCodePrefix + candidates.Count.ToString("D8", CultureInfo.InvariantCulture);

                    // The backticked name is passed into every following catalog query, so they
                    // target the office database whatever database the admin connection string
                    // selects.
                    var dbBq = CpaOfficeSqlCatalog.Backtick(officeDb);
                    using (var cmdName = new MySqlCommand(CpaOfficeSqlCatalog.QueryOfficeCompanyName(dbBq), con))
                    {
                        // A missing name gives an empty OfficeCompanyName, which later keeps
                        // ApplyMasterTemplateToClientDb from writing the client's company-name
                        // setting.
                        snapshot.OfficeCompanyName = (Convert.ToString(cmdName.ExecuteScalar()) ?? string.Empty).Trim();
                    }

                    // قراءة إعدادات القالب الموروثة — بطلبٍ IN(...) واحد
                    var inList = string.Join(",", InheritedTemplateKeys.Select(k => "'" + k.Replace("'", "''") + "'"));
                    // The IN list is built from quoted literals with any single quote doubled: a
                    // key O'x becomes 'O''x'. Keys with a blank name or a zero-length value are
                    // skipped, and a key returned twice keeps the last value read.
                    using (var cmd3 = new MySqlCommand(
                        CpaOfficeSqlCatalog.QuerySettingsKeyValueWhereKeyIn(dbBq, inList), con))
                    using (var r3 = cmd3.ExecuteReader())
                    {
                        while (r3.Read())
                        {
                            var key = Convert.ToString(r3.GetValue(0)) ?? string.Empty;
                            var val = Convert.ToString(r3.GetValue(1)) ?? string.Empty;
                            if (!string.IsNullOrWhiteSpace(key) && val.Length > 0)
                                snapshot.TemplateSettingsRaw[key] = val;
                        }
                    }

                    // TryGetValue leaves a name null when its key was not read.
                    // ApplyDefaultsFromProviderText treats null and blank alike as nothing to
                    // parse.
                    snapshot.TemplateSettingsRaw.TryGetValue(DatabaseAccess.SETTING_DashboardAccountantName, out string accountantName);
                    snapshot.TemplateSettingsRaw.TryGetValue(DatabaseAccess.SETTING_DashboardAccountantEng, out string accountantEng);
                    ApplyDefaultsFromProviderText(accountantName, accountantEng, snapshot);

                    // قراءة مراكز التكلفة من المكتب لاستخدامها كمرجع
                    try
                    {
                        // Cost centers are optional. Any failure here, including a row whose
                        // parent column cannot convert to an int, ends the loop and keeps the
                        // centers already added. Rows with an id of zero or less are skipped.
                        using (var cmdLeaves = new MySqlCommand(
                            CpaOfficeSqlCatalog.QueryCostCentersIdCodeNameParentIdThreeColumns(dbBq), con))
                        using (var r4 = cmdLeaves.ExecuteReader())
                        {
                            while (r4.Read())
                            {
                                int id = Convert.ToInt32(r4.GetValue(0));
                                if (id <= 0) continue;
                                snapshot.OfficeCostCenters.Add(new OfficeCostCenterOption
                                {
                                    Id = id,
                                    Code = (Convert.ToString(r4.GetValue(1)) ?? string.Empty).Trim(),
                                    Name = (Convert.ToString(r4.GetValue(2)) ?? string.Empty).Trim(),
                                    ParentId = Convert.ToInt32(r4.GetValue(3))
                                });
                            }
                        }
                    }
                    catch
                    {
                        // لا نجعل فشل القراءة يكسر النموذج
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors above are only logged under the database category, and the partly filled
                // snapshot is still returned.
                MelroliaErrorHandling.LogNonCritical(
                    ex,
                    @"CpaOfficeIntegrationService.LoadMasterTemplate/ForceConnect",
                    MelroliaErrorCategory.Database);
            }

            return snapshot;
        }

        /// <summary>
        /// يتحقق من أن القاعدة المعطاة تحمل بنية قاعدة مكتب المحاسب.
        /// </summary>
        private static bool IsRecognizedMelroliaIdentityDb(MySqlConnection con, string dbName)
        {
            // Recognition rests on the fingerprint query's count being above zero; a null result
            // counts as zero. Any error returns false instead of propagating, so callers can probe
            // many candidates on one open connection.
            try
            {
                string dbBq = CpaOfficeSqlCatalog.Backtick(dbName);
                using (var cmd = new MySqlCommand(
                    CpaOfficeSqlCatalog.QueryFingerprintTablesWithStaging(dbBq),
                    con))
                {
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the accountant name and its English counterpart into one text, name first, and
        /// scans it line by line for tab-separated rows. The third field names a role and the
        /// fourth holds a value. For a line a TAB b TAB Chief Accountant TAB V, the accountant
        /// default becomes V. Each default is set only while still blank, so the first matching
        /// line wins. A role containing both the accountant and the manager words counts as
        /// accountant, because that test runs first.
        /// </summary>
        private static void ApplyDefaultsFromProviderText(string name, string eng, CpaOfficeMasterTemplateSnapshot snapshot)
        {
            string combined;
            if (!string.IsNullOrWhiteSpace(eng))
            {
                combined = string.IsNullOrWhiteSpace(name) ? eng : name + Environment.NewLine + eng;
            }
            else
            {
                combined = name ?? string.Empty;
            }
            string raw = combined;
            // Blank combined text ends here, so missing settings leave all three defaults unset.
            if (string.IsNullOrWhiteSpace(raw)) return;

            // CRLF is turned into LF before splitting, so either line ending gives the same lines,
            // and empty lines are dropped. Lines with fewer than four fields or a blank value are
            // ignored.
            foreach (var line in raw.Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split('\t');
                if (parts.Length < 4) continue;
                string role = parts[2].Trim();
                string value = parts[3].Trim();
                if (string.IsNullOrWhiteSpace(value)) continue;

                if (role.IndexOf("محاسب", StringComparison.OrdinalIgnoreCase) >= 0
                    || role.IndexOf("Accountant", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (string.IsNullOrWhiteSpace(snapshot.DefaultAccountantName))
                        snapshot.DefaultAccountantName = value;
                }
                else if (role.IndexOf("مدير", StringComparison.OrdinalIgnoreCase) >= 0
                         || role.IndexOf("Manager", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (string.IsNullOrWhiteSpace(snapshot.DefaultManagerName))
                        snapshot.DefaultManagerName = value;
                }
                else if (role.IndexOf("مدقق", StringComparison.OrdinalIgnoreCase) >= 0
                         || role.IndexOf("Auditor", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (string.IsNullOrWhiteSpace(snapshot.DefaultAuditorName))
                        snapshot.DefaultAuditorName = value;
                }
            }
        }

        /// <summary>
        /// نسخ إعدادات القالب من مكتب المحاسب إلى قاعدة الزبون.
        /// </summary>
        public static void ApplyMasterTemplateToClientDb(MySqlConnection con, MySqlTransaction tx, CpaOfficeMasterTemplateSnapshot master, bool isClientOfCpaOffice)
        {
            // Nothing happens without a connection or snapshot. The transaction belongs to the
            // caller and is neither committed nor rolled back here, so the upserts take effect
            // only when the caller commits.
            if (con == null || master == null) return;
            foreach (var kv in master.TemplateSettingsRaw)
            {
                if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                // The audit tag names the office by company name, or by database name only when
                // the company name is null. An empty company name is used as it is.
                CompanyPortfolioService.UpsertSetting(con, tx, kv.Key, kv.Value, @"CpaOfficeIntegrationService.ApplyMasterTemplateToClientDb terminal=" + (master.OfficeCompanyName ?? master.OfficeDbName) + @" source=inherited");
            }

            // The company-name setting is written only for clients of the office, only when the
            // office name was read, and after the inherited keys.
            if (isClientOfCpaOffice && !string.IsNullOrWhiteSpace(master.OfficeCompanyName))
            {
                // تثبيت الهوية الأساسية للشركة = اسم مكتب المحاسب
                CompanyPortfolioService.UpsertSetting(con, tx, DatabaseAccess.SETTING_CompanyName, master.OfficeCompanyName, @"CpaOfficeIntegrationService.ApplyMasterTemplateToClientDb terminal=CompanyName");
            }
        }

        /// <summary>
        /// إنشاء/تحديث حساب الزبون في قاعدة المكتب + ترحيل الأتعاب كقيد إثبات.
        /// تُستدعى بعد الحفظ على قاعدة الزبون.
        /// </summary>
        public static ClientEngagementProvisionResult ProvisionClientEngagementInOfficeDb(
            string adminConnStr,
            string clientDbName,
            string clientCompanyName,
            string clientAddress,
            string clientPhone,
            string clientTaxNo,
            CpaOfficeMasterTemplateSnapshot master,
            ClientEngagementSnapshot engagement)
        {
            // Each early return hands back an empty result with no office names set, so callers
            // see that nothing was provisioned.
            var result = new ClientEngagementProvisionResult();
            if (engagement == null || !engagement.CreateReceivableAccount) return result;
            if (master == null || !master.HasOfficeDatabase) return result;
            // When the office database equals the client database, compared without regard to
            // case, provisioning stops. Otherwise the client's account would be created in its own
            // books.
            if (string.Equals(master.OfficeDbName, clientDbName, StringComparison.OrdinalIgnoreCase))
            {
                return result;
            }

            // The chosen office database is probed again on a fresh connection, because
            // LoadMasterTemplate may have fallen back to an unrecognized candidate.
            if (!MySqlDatabaseExists(adminConnStr, master.OfficeDbName))
            {
                return result;
            }

            result.OfficeDbName = master.OfficeDbName;
            result.OfficeCompanyName = master.OfficeCompanyName;

            // A contact phone from the engagement wins over the company phone. Both are trimmed,
            // and a null company phone becomes empty text.
            string phone = !string.IsNullOrWhiteSpace(engagement.ContactPhone)
                ? engagement.ContactPhone.Trim()
                : (clientPhone ?? string.Empty).Trim();
            string notes = BuildEngagementNotes(engagement, clientTaxNo);

            try
            {
                // إن كانت قاعدة المكتب هي القاعدة الحالية للتطبيق نستخدم اتصال DatabaseAccess مباشرة
                // بدلاً من فتح اتصال مستقل جديد.
                if (DatabaseAccess.IsDatabaseApplied
                    && string.Equals(CompanyPortfolioService.GetCurrentDatabaseName(), master.OfficeDbName, StringComparison.OrdinalIgnoreCase))
                {
                    // Both branches fill the same result fields. This one reads the revenue
                    // account and posts the fee through the application's own services instead of
                    // raw catalog SQL.
                    ProvisionViaCurrentClsConnection(clientCompanyName, clientAddress, phone, engagement, notes, result);
                }
                else
                {
                    ProvisionClientAccountAndFeeInOffice(
                        adminConnStr,
                        master.OfficeDbName,
                        clientCompanyName,
                        clientAddress,
                        phone,
                        engagement,
                        notes,
                        result);
                }

                // The link is written back only when an account id was obtained. A fee entry id of
                // zero leaves any stored last-fee setting untouched, because
                // PersistClientEngagementSettings skips it.
                if (result.ClientAccountId > 0 && !string.IsNullOrWhiteSpace(clientDbName))
                {
                    PersistClientEngagementSettings(adminConnStr, clientDbName, master.OfficeDbName, result.ClientAccountId, result.FeeJournalHeadId);
                }
            }
            catch (Exception ex)
            {
                // An exception from either branch, including the missing-parent error, is logged
                // as an accounting warning and turned into WarningMessage. No exception reaches
                // the caller, and result fields set before the failure stay set.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting,
                 @"Provision client engagement in office DB",
                 null,
                 @"تحقق من اعدادات شجرة الحسابات مكتب المحاسب وقيم الإعدادات",
                 @"يرجى مراجعة حسابات الفرع في مكتب المحاسب.",
                 null,
                 null,
                 null,
                 RalveDor.Models.DaqiqErrorSeverity.Warning);
                result.WarningMessage = @"تم حفظ ملف الزبون في السجل المحلي، لكن ترحيل حسابه أو أتعابه في مكتب المحاسب لم يكتمل. " +
                                        MelroliaErrorHandling.ToUserFriendlyMessage(ex, @"الرجاء مراجعة حسابات الفرع في مكتب المحاسب.", MelroliaErrorCategory.Accounting) + @".";
            }

            return result;
        }

        /// <summary>
        /// Returns true only when a connection opens within 4 seconds and dbName passes
        /// IsRecognizedMelroliaIdentityDb. Every error returns false.
        /// </summary>
        private static bool MySqlDatabaseExists(string adminConnStr, string dbName)
        {
            try
            {
                // The builder keeps whatever database the connection string names, so the check
                // depends on the backticked name inside the fingerprint query rather than on
                // connecting to dbName. The open gets four seconds.
                var b = new MySqlConnectionStringBuilder(MelroliaDbConnectionTuner.Normalize(adminConnStr))
                {
                    Pooling = false,
                    MinimumPoolSize = 0
                };
                using (var con = new MySqlConnection(b.ConnectionString))
                {
                    MelroliaDbConnectionTuner.OpenSafe(con, timeoutSecondsOverride: 4);
                    return CpaOfficeIntegrationService.IsRecognizedMelroliaIdentityDb(con, dbName);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the non-blank engagement details and the tax number, each trimmed and labelled,
        /// with " | " in a fixed order: partner center, file code, engagement type, contact person,
        /// tax number. With only file code F1 and tax number 123 set, the result has two labelled
        /// parts. With nothing set it is empty, which the dedicated path stores as NULL.
        /// </summary>
        private static string BuildEngagementNotes(ClientEngagementSnapshot engagement, string taxNo)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(engagement.PartnerCostCenterName))
            {
                parts.Add("مركز شريكنا: " + engagement.PartnerCostCenterName.Trim());
            }
            if (!string.IsNullOrWhiteSpace(engagement.ClientFileCode))
            {
                parts.Add("ملف الزبون: " + engagement.ClientFileCode.Trim());
            }
            if (!string.IsNullOrWhiteSpace(engagement.EngagementType))
            {
                parts.Add("نوع الارتباط: " + engagement.EngagementType.Trim());
            }
            if (!string.IsNullOrWhiteSpace(engagement.ContactPerson))
            {
                parts.Add("مسؤول التواصل: " + engagement.ContactPerson.Trim());
            }
            if (!string.IsNullOrWhiteSpace(taxNo))
            {
                parts.Add("الرقم الضريبي: " + taxNo.Trim());
            }
            return string.Join(" | ", parts);
        }

        private static int? ResolveCostCenterId(DatabaseAccess db, int costId)
        {
            // The requested center first passes MelroliaCostCenterScope.Enforce. A result of zero
            // or less, a missing or deleted center, or any error all yield null, and posting then
            // runs without a cost center.
            int id = MelroliaCostCenterScope.Enforce(costId, Account.KOSOT_TBL);
            if (id <= 0) return null;
            try
            {
                // The query runs through the given DatabaseAccess, so it checks cost_center in
                // whatever database that object is connected to.
                object value = db.ExecuteScalar(
                    @"SELECT ID FROM cost_center WHERE ID = @id AND IsDel = 0 LIMIT 1",
                    new[] { new MySqlParameter("id", MySqlDbType.Int32) { Value = id } });
                return value != null && value != DBNull.Value ? (int?)Convert.ToInt32(value) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Transaction-bound twin of ResolveCostCenterId for the dedicated office connection. It
        /// applies the same scope enforcement and existence check, but the query joins the caller's
        /// transaction on the office database the connection was opened on. Every failure again
        /// yields null.
        /// </summary>
        private static int? ResolveCostCenterIdWithTransaction(MySqlConnection con, MySqlTransaction tx, int costId)
        {
            int id = MelroliaCostCenterScope.Enforce(costId, Account.KOSOT_TBL);
            if (id <= 0) return null;
            try
            {
                using (var cmd = new MySqlCommand(
                    @"SELECT ID FROM cost_center WHERE ID = @id AND IsDel = 0 LIMIT 1",
                    con,
                    tx))
                {
                    cmd.Parameters.AddWithValue("id", id);
                    object value = cmd.ExecuteScalar();
                    return value != null && value != DBNull.Value ? (int?)Convert.ToInt32(value) : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the workspace user's id by passing the trimmed saved user name to the login-log
        /// lookup query inside the caller's transaction. The id is stamped on the fee journal
        /// header.
        /// </summary>
        private static int GetCurrentUserIdFromWorkspace(MySqlConnection con, MySqlTransaction tx)
        {
            try
            {
                string currentUser = (global::App.AppSettings2.Default.CurrUserName
                    ?? string.Empty).Trim();
                using (var cmd = new MySqlCommand(
                    MelroliaUserLoginLog.SqlSelectFirstUserIdForDisplayOrUserName,
                    con,
                    tx))
                {
                    cmd.Parameters.AddWithValue("name", currentUser);
                    object userIdObj = cmd.ExecuteScalar();
                    if (userIdObj != null && userIdObj != DBNull.Value)
                    {
                        return Convert.ToInt32(userIdObj);
                    }
                }
            }
            catch
            {
                // نتابع مع القيمة الافتراضية 1 حتى لا يفشل الحفظ لمجرد تعذّر قراءة المستخدم الحالي
            }

            return 1;
        }

        /// <summary>
        /// Finds or creates the client's account in the office database and optionally posts the
        /// first-year fee, all on one non-pooled connection bound to that database and one
        /// transaction. Commit is the last step, so an exception anywhere, such as a missing parent
        /// account, skips it and nothing here is committed. The exception then goes on to
        /// ProvisionClientEngagementInOfficeDb. Results are written straight into the passed result
        /// object.
        /// </summary>
        private static void ProvisionClientAccountAndFeeInOffice(
            string adminConnStr,
            string officeDbName,
            string clientCompanyName,
            string clientAddress,
            string clientPhone,
            ClientEngagementSnapshot engagement,
            string engagementNotes,
            ClientEngagementProvisionResult result)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(MelroliaDbConnectionTuner.Normalize(adminConnStr))
            {
                Database = officeDbName,
                Pooling = false,
                MinimumPoolSize = 0
            };

            using (var con = new MySqlConnection(builder.ConnectionString))
            {
                MelroliaDbConnectionTuner.OpenSafe(con, timeoutSecondsOverride: 8);

                using (var tx = con.BeginTransaction())
                {
                    // The cost center, user id and Kost_ID check are resolved once, inside the
                    // transaction, and reused for the account and the journal rows.
                    int? partnerCenterId = ResolveCostCenterIdWithTransaction(con, tx, engagement.PartnerCostCenterId);
                    int currentUserId = GetCurrentUserIdFromWorkspace(con, tx);

                    // The presence of Kost_ID decides whether the account insert and the
                    // cost-center update mention that column at all.
                    bool hasKostColumn = ColumnExistsInSchema(con, tx, officeDbName, CpaOfficeSqlCatalog.AccountsTable, @"Kost_ID");
                    // --- حساب الزبون ---
                    using (var selectCmd = new MySqlCommand(
                        CpaOfficeSqlCatalog.SelectAccountByNameTrimmedTop1,
                        con,
                        tx))
                    {
                        // Matching is by trimmed company name only, so an account with that name
                        // is reused instead of creating a second one. Only the first row read is
                        // used.
                        selectCmd.Parameters.Add(new MySqlParameter("aName", MySqlDbType.VarChar) { Value = clientCompanyName.Trim() });
                        using (var reader = selectCmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                result.ClientAccountId = Convert.ToInt32(reader.GetValue(0));
                                result.ClientAccountCode = Convert.ToString(reader.GetValue(1)) ?? string.Empty;
                            }
                        }
                    }

                    // A reused account gets the partner center only through the catalog's
                    // set-if-null statement, and only when the column exists and a center was
                    // resolved.
                    if (result.ClientAccountId > 0 && hasKostColumn && partnerCenterId.HasValue)
                    {
                        using (var updKost = new MySqlCommand(
                            CpaOfficeSqlCatalog.AccountSetKostIfNullForAccId,
                            con,
                            tx))
                        {
                            updKost.Parameters.AddWithValue("kid", partnerCenterId.Value);
                            updKost.Parameters.AddWithValue("aid", result.ClientAccountId);
                            updKost.ExecuteNonQuery();
                        }
                    }

                    // A new account needs a parent. The clients quick key is tried with one
                    // fallback code prefix, then with a second one. With no parent found, the
                    // exception aborts the whole transaction.
                    if (result.ClientAccountId <= 0)
                    {
                        int parentId = ResolveAccountIdByKey(con, tx, Account.QUICK_KEY_CLIENTS_DISTRIBUTORS, @"COL 6", false);
                        if (parentId <= 0)
                        {
                            // احتياطي: حساب أب بالكود الاحتياطي لفئة الزبائن
                            parentId = ResolveAccountIdByKey(con, tx, Account.QUICK_KEY_CLIENTS_DISTRIBUTORS, "10010", false);
                        }
                        if (parentId <= 0)
                        {
                            throw new InvalidOperationException(@"لم يُعثَر على حساب أب مناسب لإنشاء حساب الزبون في مكتب المحاسب.");
                        }

                        // اشتقاق الكود الفرعي: أكبر رقم تابع + 1
                        string parentCode = string.Empty;
                        // These values are used as they stand when the parent row cannot be read:
                        // level 3, the catalog's default nature, final flag 1, general flag 0 and
                        // no staff group.
                        int parentLevel = 3;
                        string parentNat = CpaOfficeSqlCatalog.Natures;
                        int parentIsFinal = 1;
                        byte parentIsGeneral = 0;
                        string parentStaff = null;

                        // The staff-group column is optional too. Its presence changes both the
                        // columns the parent query selects and the insert statement used.
                        bool hasStaffColumn = ColumnExistsInSchema(con, tx, officeDbName, CpaOfficeSqlCatalog.AccountsTable, @"COL 4");

                        using (var parentCmd = new MySqlCommand(
                            CpaOfficeSqlCatalog.SelectParentCodesAccountByParentId(hasStaffColumn),
                            con,
                            tx))
                        {
                            parentCmd.Parameters.AddWithValue(@"pid", parentId);
                            using (var rp = parentCmd.ExecuteReader())
                            {
                                if (rp.Read())
                                {
                                    parentCode = Convert.ToString(rp.GetValue(0))?.Trim() ?? string.Empty;
                                    parentLevel = Convert.ToInt32(rp.GetValue(1));
                                    parentNat = Convert.ToString(rp.GetValue(2)) ?? CpaOfficeSqlCatalog.Natures;
                                    parentIsFinal = Convert.ToInt32(rp.GetValue(3));
                                    parentIsGeneral = Convert.ToByte(rp.GetValue(4));
                                    // The staff group is read only when that column was selected;
                                    // a NULL keeps it null.
                                    if (hasStaffColumn && !rp.IsDBNull(5))
                                    {
                                        parentStaff = Convert.ToString(rp.GetValue(5))?.Trim();
                                    }
                                }
                            }
                        }

                        // The parent is prepared for a child before the new code is derived. This
                        // call shares the transaction, so its changes are committed only together
                        // with the rest.
                        AccountHierarchyRules.PrepareParentForChild(con, tx, parentId);

                        string clientAccCode = BuildNextSubAccountCode(con, tx, parentId, parentCode);

                        using (var insertCmd = new MySqlCommand(
                            CpaOfficeSqlCatalog.InsertAccountClientSubLeafFlags(
                                hasStaffColumn,
                                hasKostColumn),
                               con,
                               tx))
                        {
                            insertCmd.Parameters.AddWithValue(@"accCode", clientAccCode);
                            // The child sits one level below its parent: a parent at level 3 gives
                            // accLabel 4. Nature, final and general flags are copied from the
                            // parent.
                            insertCmd.Parameters.AddWithValue(@"accLabel", parentLevel + 1);
                            insertCmd.Parameters.AddWithValue(CpaOfficeSqlCatalog.ParamAccType, clientCompanyName.Trim());
                            insertCmd.Parameters.AddWithValue(@"innerPid", parentId);
                            insertCmd.Parameters.AddWithValue(CpaOfficeSqlCatalog.ParamAccNatures, parentNat);
                            insertCmd.Parameters.AddWithValue(@"isFinal", parentIsFinal);
                            // Blank phone, address, contact person, staff group and notes are sent
                            // as NULL rather than empty text.
                            insertCmd.Parameters.Add(new MySqlParameter(@"phone", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(clientPhone) ? (object)DBNull.Value : clientPhone });
                            insertCmd.Parameters.Add(new MySqlParameter(CpaOfficeSqlCatalog.ParamAccAddress, MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(clientAddress) ? (object)DBNull.Value : clientAddress.Trim() });
                            insertCmd.Parameters.Add(new MySqlParameter(@"contactPerson", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(engagement.ContactPerson) ? (object)DBNull.Value : engagement.ContactPerson.Trim() });
                            insertCmd.Parameters.AddWithValue(@"isGeneral", parentIsGeneral);
                            if (hasStaffColumn)
                            {
                                insertCmd.Parameters.Add(new MySqlParameter(CpaOfficeSqlCatalog.ParamAccStaffGroup, MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(parentStaff) ? (object)DBNull.Value : parentStaff });
                            }
                            insertCmd.Parameters.Add(new MySqlParameter(@"notes", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(engagementNotes) ? (object)DBNull.Value : engagementNotes });
                            if (hasKostColumn)
                            {
                                insertCmd.Parameters.AddWithValue(CpaOfficeSqlCatalog.ParamAccKostId, partnerCenterId.HasValue ? (object)partnerCenterId.Value : DBNull.Value);
                            }
                            // The insert returns the new account id through ExecuteScalar, and the
                            // derived code becomes the result's account code.
                            result.ClientAccountId = Convert.ToInt32(insertCmd.ExecuteScalar());
                            result.ClientAccountCode = clientAccCode;
                        }
                    }

                    // The summary is set even when no fee is posted below; fee details are
                    // appended only after a successful post.
                    result.SummaryMessage = @"تم إعداد حساب الزبون في سجل المحاسب. رمز الحساب: " + result.ClientAccountCode + @".";

                    // --- قيد أتعاب السنة الأولى ---
                    if (engagement.FirstYearFee > 0m && result.ClientAccountId > 0)
                    {
                        // The credit side is looked up with forCredit true. It tries the
                        // other-operating-revenue key with its fallback prefix first, then the
                        // sales key with another prefix.
                        int revenueAccId = ResolveAccountIdByKey(con, tx, Account.QUICK_KEY_OTHER_OPERATING_REVENUE, @"COL 5", true);
                        if (revenueAccId <= 0)
                        {
                            revenueAccId = ResolveAccountIdByKey(con, tx, Account.QUICK_KEY_SALES_PURCHASES, @"4000007", true);
                        }

                        // Without a financial-year row, financialYearId stays 0 and the revenue
                        // warning below is set; the dates default to today.
                        int financialYearId = 0;
                        DateTime fyFrom = DateTime.Today;
                        DateTime fyTo = DateTime.Today;
                        using (var fyCmd = new MySqlCommand(
                            CpaOfficeSqlCatalog.SelectFinancialYearPeriodForCompany,
                            con,
                            tx))
                        using (var fyReader = fyCmd.ExecuteReader())
                        {
                            if (fyReader.Read())
                            {
                                financialYearId = Convert.ToInt32(fyReader.GetValue(0));
                                fyFrom = Convert.ToDateTime(fyReader.GetValue(1)).Date;
                                fyTo = Convert.ToDateTime(fyReader.GetValue(2)).Date;
                            }
                        }

                        if (revenueAccId > 0 && financialYearId > 0)
                        {
                            // Base currency id 1 and zero decimals are used when no currency row
                            // is read.
                            int baseCurId = 1;
                            int decPlaces = 0;
                            using (var cmdC = new MySqlCommand(
                                CpaOfficeSqlCatalog.CurrencySelectBaseIdRateAndDigits,
                                con,
                                tx))
                            using (var rc = cmdC.ExecuteReader())
                            {
                                if (rc.Read())
                                {
                                    baseCurId = Convert.ToInt32(rc.GetValue(0));
                                    decPlaces = Convert.ToInt32(rc.GetValue(2));
                                }
                            }

                            // Decimals are clamped to 0 through 6 before rounding half away from
                            // zero. With 0 decimals, a fee of 1234.5 becomes 1235, and 0.4 becomes
                            // 0, which skips the posting with no warning. A currency reporting 9
                            // decimals rounds to 6.
                            decimal roundedFee = Math.Round(engagement.FirstYearFee, Math.Max(0, Math.Min(6, decPlaces)), MidpointRounding.AwayFromZero);
                            if (roundedFee > 0m)
                            {
                                // The entry date is today, pulled into the financial year. A year
                                // that has already ended gives its last day, and one not yet
                                // started gives its first day.
                                DateTime entryDate = DateTime.Today;
                                if (entryDate < fyFrom) entryDate = fyFrom;
                                if (entryDate > fyTo) entryDate = fyTo;

                                long journalNumber;
                                // The journal number comes from the next-number query inside the
                                // same transaction. The voucher code is OfficeFileCodePrefix
                                // followed by that number in invariant digits.
                                using (var nextCmd = new MySqlCommand(
                                    CpaOfficeSqlCatalog.NextAccountsHeadJournalNumberDefaultIncomeType14,
                                    con,
                                    tx))
                                {
                                    journalNumber = Convert.ToInt64(nextCmd.ExecuteScalar());
                                }

                                string voucherCode = CpaOfficeSqlCatalog.OfficeFileCodePrefix + journalNumber.ToString(CultureInfo.InvariantCulture);
                                string engType = string.IsNullOrWhiteSpace(engagement.EngagementType) ? @"الارتباط" : engagement.EngagementType.Trim();
                                string notes = @"تسجيل أتعاب السنة الأولى لارتباط الزبون: " + engType + @" — " + clientCompanyName.Trim() +
                                               (string.IsNullOrWhiteSpace(engagement.ClientFileCode) ? string.Empty : @" (ملف: " + engagement.ClientFileCode.Trim() + @")");

                                // The header insert returns the new header id, which the body row
                                // references. The client account id is also passed as the sc
                                // value.
                                using (var headCmd = new MySqlCommand(
                                    CpaOfficeSqlCatalog.AccountsHeadInsertDefaultIncomeTypeO14,
                                    con,
                                    tx))
                                {
                                    headCmd.Parameters.AddWithValue(@"journal", journalNumber);
                                    headCmd.Parameters.AddWithValue(@"voucher", voucherCode);
                                    headCmd.Parameters.AddWithValue(@"entryDate", entryDate);
                                    headCmd.Parameters.AddWithValue(@"notes", notes);
                                    headCmd.Parameters.AddWithValue(@"pyIn", Regs.REGS_UMODTY_Sales);
                                    headCmd.Parameters.AddWithValue(@"userId", currentUserId);
                                    headCmd.Parameters.AddWithValue(@"fyId", financialYearId);
                                    headCmd.Parameters.AddWithValue(@"costId", partnerCenterId.HasValue ? (object)partnerCenterId.Value : DBNull.Value);
                                    headCmd.Parameters.AddWithValue(@"cur", baseCurId);
                                    headCmd.Parameters.AddWithValue(@"sc", result.ClientAccountId);
                                    result.FeeJournalHeadId = Convert.ToInt32(headCmd.ExecuteScalar());
                                    result.FeeJournalCode = voucherCode;
                                }

                                // A single body row carries the whole rounded fee as a debit on
                                // the client account, with the revenue account as its counter
                                // account and the same cost center and currency as the header.
                                using (var lineCmd = new MySqlCommand(
                                    CpaOfficeSqlCatalog.AccountsBodyInsertDefaultCostType0,
                                    con,
                                    tx))
                                {
                                    lineCmd.Parameters.AddWithValue(@"headId", result.FeeJournalHeadId);
                                    lineCmd.Parameters.AddWithValue(@"accId", result.ClientAccountId);
                                    lineCmd.Parameters.AddWithValue(@"counter", revenueAccId);
                                    lineCmd.Parameters.AddWithValue(@"debit", roundedFee);
                                    lineCmd.Parameters.AddWithValue(@"notes", notes);
                                    lineCmd.Parameters.AddWithValue(@"costId", partnerCenterId.HasValue ? (object)partnerCenterId.Value : DBNull.Value);
                                    lineCmd.Parameters.AddWithValue(@"cur", baseCurId);
                                    lineCmd.ExecuteNonQuery();
                                }

                                // Only at this point are the fee amount and voucher code added to
                                // the summary.
                                result.SummaryMessage += string.Format(@"؛ أُرحِل قيد إثبات بأتعاب السنة الأولى ({0}) تحت رقم قيد: {1}", roundedFee, result.FeeJournalCode);
                            }
                        }
                        else
                        {
                            result.WarningMessage = @"تعذّر ترحيل قيد الأتعاب: لا يوجد حساب إيرادات مسجَّل في مكتب المحاسب (إعدادات ترحيل الإيرادات غير مكتملة).";
                        }
                    }

                    // Commit is reached on every path that does not throw, including when no fee
                    // was posted or a warning was set. The account work is kept even if the fee
                    // step was skipped.
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the id of an account for a quick key, or 0. It reads the top account for the
        /// key, then looks for a leaf under that account's id, then for an account matching its
        /// code. The forCredit flag picks the catalog variant of each query. Errors in these steps
        /// are swallowed and lead to the prefix search, whose LIKE pattern is the fallback prefix
        /// plus %, so prefix P gives P%. That last query sits outside the try, so its errors reach
        /// the caller.
        /// </summary>
        private static int ResolveAccountIdByKey(MySqlConnection con, MySqlTransaction tx, string quickKey, string fallbackCodePrefix, bool forCredit = false)
        {
            try
            {
                using (var cmd = new MySqlCommand(
                    CpaOfficeSqlCatalog.SelectTopAccountByQuickKeyLikeSubKey,
                    con,
                    tx))
                {
                    cmd.Parameters.AddWithValue(@"qk", quickKey);
                    int baseId = 0;
                    string baseCode = string.Empty;
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            baseId = Convert.ToInt32(reader.GetValue(0));
                            baseCode = (Convert.ToString(reader.GetValue(1)) ?? string.Empty).Trim();
                        }
                    }

                    if (baseId > 0)
                    {
                        using (var leafCmd = new MySqlCommand(
                            CpaOfficeSqlCatalog.SelectLeafAccountIdUnderParentId(forCredit),
                            con,
                            tx))
                        {
                            leafCmd.Parameters.AddWithValue(@"id", baseId);
                            object leafId = leafCmd.ExecuteScalar();
                            if (leafId != null && leafId != DBNull.Value) return Convert.ToInt32(leafId);
                        }
                    }

                    // The base code is tried only when no leaf was found under the base id.
                    if (!string.IsNullOrWhiteSpace(baseCode))
                    {
                        using (var codeCmd = new MySqlCommand(
                            CpaOfficeSqlCatalog.SelectAccountIdByBaseCode(forCredit),
                            con,
                            tx))
                        {
                            codeCmd.Parameters.AddWithValue(@"cd", baseCode);
                            object codeId = codeCmd.ExecuteScalar();
                            if (codeId != null && codeId != DBNull.Value) return Convert.ToInt32(codeId);
                        }
                    }
                }
            }
            catch
            {
                // نتابع إلى البحث بالكود الاحتياطي
            }

            if (!string.IsNullOrWhiteSpace(fallbackCodePrefix))
            {
                using (var fallbackCmd = new MySqlCommand(
                    CpaOfficeSqlCatalog.SelectAccountIdByAccCodePrefixFallback(forCredit),
                    con,
                    tx))
                {
                    fallbackCmd.Parameters.AddWithValue(@"pid", fallbackCodePrefix + @"%");
                    object fResult = fallbackCmd.ExecuteScalar();
                    if (fResult != null && fResult != DBNull.Value) return Convert.ToInt32(fResult);
                }
            }

            return 0;
        }

        /// <summary>
        /// Derives the next free child code under a parent by appending a zero-padded numeric
        /// suffix to the parent code. Parent 1201 with children 12010001 and 12010007 gives
        /// maxSuffix 7 and length 4, so 12010008 is tried first. Each attempt is counted against
        /// all accounts, not just the parent's children, and the first unused code is returned.
        /// </summary>
        private static string BuildNextSubAccountCode(MySqlConnection con, MySqlTransaction tx, int parentId, string parentCode)
        {
            var existingCodes = new List<string>();
            using (var cmd = new MySqlCommand(
                CpaOfficeSqlCatalog.SelectAccCodeWhereParIdEqualsAnyTradingOrNonTrading,
                con,
                tx))
            {
                cmd.Parameters.AddWithValue(@"pid", parentId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string c = Convert.ToString(r.GetValue(0))?.Trim();
                        if (!string.IsNullOrWhiteSpace(c)) existingCodes.Add(c);
                    }
                }
            }

            // نحاول تحديد طول الذيل الرقمي المستخدم:
            //   إن وُجد فرعٌ سابق تحت الأب، نستخرج طوله؛ وإلّا نفرض ٤.
            int suffixLength = 4;
            // Only children that start with the parent code, are longer than it, and whose
            // remaining text is all digits count; NumberStyles.None rejects signs and spaces. The
            // longest such suffix widens the padding, so a child 120100012 under 1201 makes later
            // codes five digits long.
            long maxSuffix = 0;
            // With an empty parent code no suffix is read, so candidate codes start at 0001.
            if (!string.IsNullOrEmpty(parentCode))
            {
                foreach (var code in existingCodes)
                {
                    if (code.Length <= parentCode.Length) continue;
                    if (!code.StartsWith(parentCode, StringComparison.Ordinal)) continue;
                    string suffix = code.Substring(parentCode.Length);
                    if (long.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out long n))
                    {
                        if (n > maxSuffix) maxSuffix = n;
                        if (suffix.Length > suffixLength) suffixLength = suffix.Length;
                    }
                }
            }

            // Up to 9999 numbers are tried, each with its own count query, so a clash with a code
            // used elsewhere moves on to the next number.
            for (long candidate = 1; candidate <= 9999; candidate++)
            {
                string code = parentCode + (maxSuffix + candidate).ToString(CultureInfo.InvariantCulture).PadLeft(suffixLength, '0');

                using (var checkCmd = new MySqlCommand(
                    CpaOfficeSqlCatalog.CountAccountsWhereAccCodeEquals,
                    con,
                    tx))
                {
                    checkCmd.Parameters.AddWithValue(@"cd", code);
                    int exists = Convert.ToInt32(checkCmd.ExecuteScalar() ?? 0);
                    if (exists == 0) return code;
                }
            }

            // احتياطي نهائي: لاحقة بالوقت لتفادي الاصطدام
            return parentCode + DateTime.UtcNow.ToString(@"fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts the column in the named schema and table through the catalog query, inside the
        /// caller's transaction. A null count reads as zero, which gives false.
        /// </summary>
        private static bool ColumnExistsInSchema(MySqlConnection con, MySqlTransaction tx, string schemaName, string tableName, string columnName)
        {
            using (var cmd = new MySqlCommand(
                CpaOfficeSqlCatalog.CountColumnInSchema,
                con,
                tx))
            {
                cmd.Parameters.AddWithValue(@"schemaName", schemaName);
                cmd.Parameters.AddWithValue(@"tableName", tableName);
                cmd.Parameters.AddWithValue(@"cd", columnName);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
            }
        }

        /// <summary>
        /// Stores the office database name and office account id in the client database's settings,
        /// plus the fee journal header id when it is above zero. This uses its own non-pooled
        /// connection and transaction. A fee id of 0, as passed by the metadata sync, leaves any
        /// earlier stored value alone.
        /// </summary>
        private static void PersistClientEngagementSettings(string adminConnStr, string clientDbName, string officeDbName, int officeAccId, int feeHeadId)
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder(MelroliaDbConnectionTuner.Normalize(adminConnStr))
                {
                    Database = clientDbName,
                    Pooling = false,
                    MinimumPoolSize = 0
                };
                using (var con = new MySqlConnection(builder.ConnectionString))
                {
                    MelroliaDbConnectionTuner.OpenSafe(con, timeoutSecondsOverride: 5);
                    using (var tx = con.BeginTransaction())
                    {
                        CompanyPortfolioService.UpsertSetting(con, tx, DatabaseAccess.SETTING_CpaOfficeDb, officeDbName, @"CpaOfficeIntegrationService.PersistClientEngagementSettings");
                        CompanyPortfolioService.UpsertSetting(con, tx, DatabaseAccess.SETTING_CpaOfficeAccountId, officeAccId.ToString(CultureInfo.InvariantCulture), @"CpaOfficeIntegrationService.PersistClientEngagementSettings office_account_id");
                        if (feeHeadId > 0)
                        {
                            CompanyPortfolioService.UpsertSetting(con, tx, DatabaseAccess.SETTING_LastFeeJournalHeadId, feeHeadId.ToString(CultureInfo.InvariantCulture), @"CpaOfficeIntegrationService.PersistClientEngagementSettings last_fee_journal_head_id");
                        }
                        tx.Commit();
                    }
                }
            }
            catch
            {
                // فشل تخزين الربط لا يوقف الترحيل
            }
        }

        /// <summary>
        /// ينفّذ إنشاء حساب الزبون وترحيل الأتعاب عبر اتصال DatabaseAccess الحالي
        /// عندما تكون قاعدة مكتب المحاسب هي القاعدة الحالية للتطبيق.
        /// </summary>
        private static void ProvisionViaCurrentClsConnection(
            string clientCompanyName,
            string clientAddress,
            string clientPhone,
            ClientEngagementSnapshot engagement,
            string engagementNotes,
            ClientEngagementProvisionResult result)
        {
            // The caller has confirmed that the application's current database is the office
            // database, so these DatabaseAccess calls read and write the office books. The fee
            // posting itself runs inside InTransaction.
            using (var db = new DatabaseAccess())
            {
                int? partnerCenterId = ResolveCostCenterId(db, engagement.PartnerCostCenterId);
                // Column presence for the accounts table comes from MelroliaSchemaProbeCache.
                bool hasKostColumn = MelroliaSchemaProbeCache.ColumnExists(db, Account.TBL_Account, @"Kost_ID");

                var existing = new DataTable();
                db.GetData(CpaOfficeSqlCatalog.AccountSelectIdAccCodeByNameTrimmed,
                    new[] { new MySqlParameter("aName", MySqlDbType.VarChar) { Value = clientCompanyName.Trim() } },
                    existing);
                // The first row with the trimmed client name is reused, and its Kost_ID is set
                // only through the set-if-null statement.
                if (existing.Rows.Count > 0)
                {
                    result.ClientAccountId = Convert.ToInt32(existing.Rows[0]["ID"]);
                    result.ClientAccountCode = Convert.ToString(existing.Rows[0]["Acc_Code"]) ?? string.Empty;
                    if (hasKostColumn && partnerCenterId.HasValue)
                    {
                        db.ExecuteNonQuery(CpaOfficeSqlCatalog.AccountSetKostIfNullForAccId,
                            new[] { new MySqlParameter("kid", MySqlDbType.Int32) { Value = partnerCenterId.Value },
                                    new MySqlParameter("aid", MySqlDbType.Int32) { Value = result.ClientAccountId } });
                    }
                }
                else
                {
                    // A new account is created through Account.AddQuickAccountToDb under the
                    // clients quick key. The contact person and, when the column exists, the cost
                    // center are then written separately, the center without the if-null guard.
                    // The account code is read back by id.
                    var account = new Account();
                    result.ClientAccountId = account.AddQuickAccountToDb(new Account.QuickAcc
                    {
                        AccountName = clientCompanyName.Trim(),
                        QuickRuleKey = Account.QUICK_KEY_CLIENTS_DISTRIBUTORS,
                        Phone = string.IsNullOrWhiteSpace(clientPhone) ? null : clientPhone,
                        Address = string.IsNullOrWhiteSpace(clientAddress) ? null : clientAddress.Trim(),
                        Notes = engagementNotes,
                        DefaultCostCenterID = partnerCenterId
                    }, null);

                    if (result.ClientAccountId > 0)
                    {
                        if (!string.IsNullOrWhiteSpace(engagement.ContactPerson))
                        {
                            db.ExecuteNonQuery(CpaOfficeSqlCatalog.AccountSetContactPersonForAccId,
                                new[] { new MySqlParameter("cp", MySqlDbType.VarChar) { Value = engagement.ContactPerson.Trim() },
                                        new MySqlParameter("aid", MySqlDbType.Int32) { Value = result.ClientAccountId } });
                        }
                        if (hasKostColumn && partnerCenterId.HasValue)
                        {
                            db.ExecuteNonQuery(CpaOfficeSqlCatalog.AccountSetKostForAccId,
                                new[] { new MySqlParameter("kid", MySqlDbType.Int32) { Value = partnerCenterId.Value },
                                        new MySqlParameter("aid", MySqlDbType.Int32) { Value = result.ClientAccountId } });
                        }
                        object codeObj = db.ExecuteScalar(CpaOfficeSqlCatalog.AccountAccountCodeTextById,
                            new[] { new MySqlParameter("aid", MySqlDbType.Int32) { Value = result.ClientAccountId } });
                        result.ClientAccountCode = Convert.ToString(codeObj) ?? string.Empty;
                    }
                }

                result.SummaryMessage = @"تم إعداد حساب الزبون في سجل المحاسب. رمز الحساب: " + result.ClientAccountCode + @".";

                // The credit account comes from the posting settings service, falling back from
                // the other-operating-revenue rule to the sales rule. If neither resolves, the
                // account stays as set up and only a warning is returned.
                if (engagement.FirstYearFee > 0m && result.ClientAccountId > 0)
                {
                    var postSettings = new PostingAccountSettingsService();
                    var revRes = postSettings.GetRuleResolution(Account.QUICK_KEY_OTHER_OPERATING_REVENUE);
                    if (revRes == null || !revRes.IsResolved)
                    {
                        revRes = postSettings.GetRuleResolution(Account.QUICK_KEY_SALES_PURCHASES);
                    }
                    if (revRes == null || !revRes.IsResolved)
                    {
                        result.WarningMessage = @"تعذّر ترحيل قيد الأتعاب: لا يوجد حساب إيرادات مسجَّل في مكتب المحاسب (إعدادات ترحيل الإيرادات غير مكتملة).";
                        return;
                    }

                    var finTbl = new DataTable();
                    db.GetData(CpaOfficeSqlCatalog.SelectFinancialYearPeriodForCompany, null, finTbl);
                    // A missing financial year gets its own warning text and stops the posting.
                    if (finTbl.Rows.Count == 0)
                    {
                        result.WarningMessage = @"تعذّر ترحيل الأتعاب: لا توجد سنة مالية مفتوحة في مكتب المحاسب.";
                        return;
                    }
                    int officeFyId = Convert.ToInt32(finTbl.Rows[0]["ID"]);
                    DateTime fyFrom = Convert.ToDateTime(finTbl.Rows[0]["From_Date"]).Date;
                    DateTime fyTo = Convert.ToDateTime(finTbl.Rows[0]["To_Date"]).Date;
                    DateTime entryDate = DateTime.Today;
                    if (entryDate < fyFrom) entryDate = fyFrom;
                    if (entryDate > fyTo) entryDate = fyTo;

                    var currencyTbl = new DataTable();
                    db.GetData(CpaOfficeSqlCatalog.CurrencySelectBaseIdRateAndDigits, null, currencyTbl);
                    // Columns are read by name here, ID and RecentDecimal from the first currency
                    // row, with 1 and 0 as defaults; rounding then follows the same clamp as the
                    // dedicated path.
                    int baseCurId = currencyTbl.Rows.Count > 0 ? Convert.ToInt32(currencyTbl.Rows[0]["ID"]) : 1;
                    int decPlaces = currencyTbl.Rows.Count > 0 ? Convert.ToInt32(currencyTbl.Rows[0]["RecentDecimal"]) : 0;
                    decimal roundedFee = Math.Round(engagement.FirstYearFee, Math.Max(0, Math.Min(6, decPlaces)), MidpointRounding.AwayFromZero);
                    // A fee that rounds to zero ends the method silently, with the summary already
                    // set.
                    if (roundedFee <= 0m)
                    {
                        return;
                    }

                    string engType = string.IsNullOrWhiteSpace(engagement.EngagementType) ? @"الارتباط" : engagement.EngagementType.Trim();
                    string regNotes = @"تسجيل أتعاب السنة الأولى لارتباط الزبون: " + engType + @" — " + clientCompanyName.Trim() +
                                      (string.IsNullOrWhiteSpace(engagement.ClientFileCode) ? string.Empty : @" (ملف: " + engagement.ClientFileCode.Trim() + @")");

                    // The user lookup ignores deleted users and compares the saved user name
                    // case-insensitively after trimming both sides. With no match, the id is 1.
                    object userIdObj = db.ExecuteScalar(@"SELECT ID FROM users WHERE IsDel = 0 AND LOWER(TRIM(`_UserName`)) = LOWER(TRIM(@name)) LIMIT 1",
                        new[] { new MySqlParameter("name", MySqlDbType.VarChar) { Value = global::App.AppSettings2.Default.CurrUserName ?? string.Empty } });
                    int userId = (userIdObj != null && userIdObj != DBNull.Value) ? Convert.ToInt32(userIdObj) : 1;
                    // The reference comes from the clock. Ticks modulo 900,000,000,000 plus
                    // 100,000,000,000 always lies between 100,000,000,000 and 999,999,999,999, so
                    // it is a twelve-digit number.
                    long regRef = DateTime.UtcNow.Ticks % 900000000000L + 100000000000L;

                    // The two lines balance by construction. The client account is debited and the
                    // resolved revenue account credited with the same rounded fee and cost center.
                    // PostFromLines writes them with the transaction InTransaction supplies, and
                    // its return value becomes the header id.
                    db.InTransaction((_, tx) =>
                    {
                        var regs = new Regs();
                        var lines = new List<Regs.RegPostingLine>
                        {
                            new Regs.RegPostingLine { LineNo = 1, AccID = result.ClientAccountId, Debit = roundedFee, Credit = 0m, CostCenterID = partnerCenterId, Notes = regNotes },
                            new Regs.RegPostingLine { LineNo = 2, AccID = revRes.EffectiveAccountID, Debit = 0m, Credit = roundedFee, CostCenterID = partnerCenterId, Notes = regNotes }
                        };
                        result.FeeJournalHeadId = regs.PostFromLines(
                            regRef,
                            0,
                            regNotes,
                            Regs.REGS_UMODTY_Sales,
                            userId,
                            officeFyId,
                            partnerCenterId,
                            entryDate,
                            lines,
                            tx,
                            baseCurId,
                            baseCurId,
                            1m,
                            null,
                            null,
                            null,
                            null,
                            false,
                            global::Messages.MessageTexts.Xe(),
                            sourceDocId: result.ClientAccountId);
                    });

                    // The voucher code is read back from the header; per the COALESCE and NULLIF
                    // expression, a blank one falls back to the header id as text.
                    if (result.FeeJournalHeadId > 0)
                    {
                        object voucherCodeObj = db.ExecuteScalar(@"SELECT COALESCE(NULLIF(TRIM(VoucherCode), ''), CAST(ID AS CHAR)) FROM accounts_head WHERE ID = @id LIMIT 1",
                            new[] { new MySqlParameter("id", MySqlDbType.Int32) { Value = result.FeeJournalHeadId } });
                        result.FeeJournalCode = Convert.ToString(voucherCodeObj) ?? result.FeeJournalHeadId.ToString(CultureInfo.InvariantCulture);
                        result.SummaryMessage += string.Format(@"؛ أُرحِل قيد إثبات بأتعاب السنة الأولى ({0}) تحت رقم قيد: {1}", roundedFee, result.FeeJournalCode);
                    }
                }
            }
        }

        /// <summary>
        /// مزامنة بعد أي حفظ لملف الزبون: تحديث بيانات الحساب في مكتب المحاسب (اسم/هاتف/عنوان/مسؤول/بريد/مركز كلفة/ملاحظات)
        /// دون ترحيل أتعاب جديدة.
        /// </summary>
        public static void SyncClientMetadataToOfficeAccount(
            string adminConnStr,
            string clientDbName,
            CompanySafeMetadataEditModel model)
        {
            // Nothing runs without a model, an admin connection string and a client database name.
            if (model == null || string.IsNullOrWhiteSpace(adminConnStr) || string.IsNullOrWhiteSpace(clientDbName)) return;
            try
            {
                // 1) تحديد قاعدة مكتب المحاسب: المخزّنة أو المكتشفة بنفس آلية LoadMasterTemplate.
                string officeDbName = (model.CpaOfficeDb ?? string.Empty).Trim();
                int officeAccId = model.CpaOfficeAccountId;
                // Without a stored office database, the full LoadMasterTemplate discovery runs on
                // its own connection. Its result is ignored when it points at the client database
                // itself.
                if (string.IsNullOrWhiteSpace(officeDbName))
                {
                    var detected = LoadMasterTemplate(adminConnStr);
                    if (detected != null && detected.HasOfficeDatabase
                        && !string.Equals(detected.OfficeDbName, clientDbName, StringComparison.OrdinalIgnoreCase))
                    {
                        officeDbName = detected.OfficeDbName;
                    }
                }
                if (string.IsNullOrWhiteSpace(officeDbName) || string.Equals(officeDbName, clientDbName, StringComparison.OrdinalIgnoreCase)) return;
                // The office name, stored or discovered, must match the same character pattern
                // used for discovered candidates before it is set as the connection's database.
                if (!Regex.IsMatch(officeDbName, @"^[A-Za-z0-9_$]{1,64}$")) return;

                var builder = new MySqlConnectionStringBuilder(MelroliaDbConnectionTuner.Normalize(adminConnStr))
                {
                    Database = officeDbName,
                    Pooling = false,
                    MinimumPoolSize = 0
                };
                using (var con = new MySqlConnection(builder.ConnectionString))
                {
                    MelroliaDbConnectionTuner.OpenSafe(con, timeoutSecondsOverride: 5);

                    using (var tx = con.BeginTransaction())
                    {
                        // Lookup order is the stored account id, then the account bearing the
                        // previous company name, then the one bearing the current name. With none
                        // found, the transaction is rolled back and nothing changes.
                        if (officeAccId <= 0 && !string.IsNullOrWhiteSpace(model.PreviousCompanyName))
                        {
                            using (var findCmd = new MySqlCommand(
                                CpaOfficeSqlCatalog.SelectAccountIdByNameTrimmedTop1,
                                con,
                                tx))
                            {
                                findCmd.Parameters.AddWithValue(@"q", model.PreviousCompanyName.Trim());
                                object idObj = findCmd.ExecuteScalar();
                                if (idObj != null && idObj != DBNull.Value) officeAccId = Convert.ToInt32(idObj);
                            }
                        }
                        if (officeAccId <= 0)
                        {
                            using (var findCmd2 = new MySqlCommand(
                                CpaOfficeSqlCatalog.SelectAccountIdByNameTrimmedTop1,
                                con,
                                tx))
                            {
                                findCmd2.Parameters.AddWithValue(@"q", (model.CompanyName ?? string.Empty).Trim());
                                object idObj2 = findCmd2.ExecuteScalar();
                                if (idObj2 != null && idObj2 != DBNull.Value) officeAccId = Convert.ToInt32(idObj2);
                            }
                        }
                        if (officeAccId <= 0) { tx.Rollback(); return; }

                        // 2) لا نغيّر الاسم إن كان مستخدماً لحساب آخر.
                        string clientCoName = (model.CompanyName ?? string.Empty).Trim();
                        // nameChanged only means a non-empty new name will be written. It is
                        // cleared when another account, other than this id, already has that name,
                        // and the rest of the update still runs.
                        bool nameChanged = clientCoName.Length > 0;
                        if (nameChanged)
                        {
                            using (var dupCmd = new MySqlCommand(
                                CpaOfficeSqlCatalog.CountAccountsWhereAccNameEqualsAndIdNotEquals,
                                con,
                                tx))
                            {
                                dupCmd.Parameters.AddWithValue(@"q", clientCoName);
                                dupCmd.Parameters.AddWithValue(@"cur", officeAccId);
                                if (Convert.ToInt32(dupCmd.ExecuteScalar() ?? 0) > 0)
                                    nameChanged = false; // اسم مستخدم من قبل، لا نغيّر.
                            }
                        }

                        // Same phone preference as provisioning: the contact phone wins over the
                        // company phone.
                        string phone = !string.IsNullOrWhiteSpace(model.ContactPhone) ? model.ContactPhone.Trim() : (model.Phone ?? string.Empty).Trim();
                        bool hasKostColumn = ColumnExistsInSchema(con, tx, officeDbName, CpaOfficeSqlCatalog.AccountsTable, @"Kost_ID");

                        int? partnerCenterId = null;
                        // A partner center is applied only if Kost_ID exists, the id is positive
                        // and the catalog query finds it. Otherwise @kid is NULL, and COALESCE
                        // keeps the account's current center.
                        if (hasKostColumn && model.PartnerCostCenterId > 0)
                        {
                            using (var verifyCost = new MySqlCommand(
                                CpaOfficeSqlCatalog.SelectIdCostCenterWhereIdEqualsLimitOne,
                                con,
                                tx))
                            {
                                verifyCost.Parameters.AddWithValue(@"cid", model.PartnerCostCenterId);
                                object cv = verifyCost.ExecuteScalar();
                                if (cv != null && cv != DBNull.Value) partnerCenterId = Convert.ToInt32(cv);
                            }
                        }

                        // 3) ملاحظات موحّدة للحساب.
                        var noteParts = new List<string>();
                        if (!string.IsNullOrWhiteSpace(model.PartnerCostCenterName)) noteParts.Add(@"مركز شريكنا: " + model.PartnerCostCenterName.Trim());
                        if (!string.IsNullOrWhiteSpace(model.ClientFileCode)) noteParts.Add(@"ملف الزبون: " + model.ClientFileCode.Trim());
                        if (!string.IsNullOrWhiteSpace(model.EngagementType)) noteParts.Add(@"نوع الارتباط: " + model.EngagementType.Trim());
                        if (!string.IsNullOrWhiteSpace(model.ContactPerson)) noteParts.Add(@"مسؤول التواصل: " + model.ContactPerson.Trim());
                        if (!string.IsNullOrWhiteSpace(model.TaxNumber)) noteParts.Add(@"الرقم الضريبي: " + model.TaxNumber.Trim());

                        // Notes use the same labels and order as BuildEngagementNotes, built from
                        // the model; AccNotes is left untouched when they are empty.
                        string sharedNotes = string.Join(@" | ", noteParts);

                        // Only fixed SQL fragments are concatenated, and all values go in as
                        // parameters. Phone, address, contact person and email are always written,
                        // so a blank value in the model sets the stored one to NULL.
                        using (var updateCmd = new MySqlCommand(
                               @"UPDATE accounts
                                 SET "
                                 + (nameChanged ? @"Acc_Name = @aName, " : string.Empty)
                                 + @"Phone = @phone, Address = @addr, ContactPerson = @cPerson, EmailAddress = @email "
                                 + (sharedNotes.Length > 0 ? @", AccNotes = @notes" : string.Empty)
                                 + (hasKostColumn ? @", Kost_ID = COALESCE(@kid, Kost_ID)" : string.Empty)
                                 + @" WHERE ID = @id", con, tx))
                        {
                            if (nameChanged) updateCmd.Parameters.AddWithValue(@"aName", clientCoName);
                            updateCmd.Parameters.AddWithValue(@"phone", string.IsNullOrWhiteSpace(phone) ? (object)DBNull.Value : phone);
                            updateCmd.Parameters.AddWithValue(@"addr", string.IsNullOrWhiteSpace(model.Address) ? (object)DBNull.Value : model.Address.Trim());
                            updateCmd.Parameters.AddWithValue(@"cPerson", string.IsNullOrWhiteSpace(model.ContactPerson) ? (object)DBNull.Value : model.ContactPerson.Trim());
                            updateCmd.Parameters.AddWithValue(@"email", string.IsNullOrWhiteSpace(model.Email) ? (object)DBNull.Value : model.Email.Trim());
                            if (sharedNotes.Length > 0) updateCmd.Parameters.AddWithValue(@"notes", sharedNotes);
                            if (hasKostColumn) updateCmd.Parameters.AddWithValue(@"kid", partnerCenterId.HasValue ? (object)partnerCenterId.Value : DBNull.Value);
                            updateCmd.Parameters.AddWithValue(@"id", officeAccId);
                            updateCmd.ExecuteNonQuery();
                        }

                        tx.Commit();
                    }
                }

                // 4) تخزين الربط في قاعدة الزبون إن لم يكن مخزّناً.
                if (string.IsNullOrWhiteSpace(model.CpaOfficeDb) || model.CpaOfficeAccountId <= 0)
                {
                    // The link is stored when either part was missing from the model. Passing 0 as
                    // the fee id leaves any stored last-fee setting alone.
                    PersistClientEngagementSettings(adminConnStr, clientDbName, officeDbName, officeAccId, 0);
                }

                // إن كانت قاعدة المكتب هي القاعدة الحالية نعلِّم كاش الحسابات للتحديث.
                if (DatabaseAccess.IsDatabaseApplied
                    && string.Equals(CompanyPortfolioService.GetCurrentDatabaseName(), officeDbName, StringComparison.OrdinalIgnoreCase))
                {
                    MelroliaCacheInvalidationService.MarkAccountsDirty(@"CpaOfficeIntegrationService.SyncClientMetadataSameIdentity");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including discovery or connection errors, is logged as
                // non-critical. Commit is skipped, so an open transaction's changes are not
                // committed.
                MelroliaErrorHandling.LogNonCritical(
                    ex,
                    "CpaOfficeIntegrationService.SyncClientMetadata",
                    MelroliaErrorCategory.Accounting);
            }
        }
    }
}
