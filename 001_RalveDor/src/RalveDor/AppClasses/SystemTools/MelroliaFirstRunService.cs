/*
 * Runs the one-time setup of a newly opened database. It reports setup status, decides whether the
 * setup screen is offered, and applies the user's choices. Apply holds a lock while ApplyCore
 * runs. ApplyCore first writes company identity, owner password, base currency, fiscal year and
 * default cost center and store in one transaction. It then syncs the owner password to the master
 * directory after that commit and saves business type and module flags through the settings
 * service. The completion flag is written in a second transaction, and caches are cleared last.
 * Notices about requested changes that were held back are collected in model.AppliedNotices for
 * the caller.
 */
global using DaqiqFirstRunService = RalveDor.AppClasses.SystemTools.MelroliaFirstRunService;
using System;
using System.Collections.Generic;
using System.Linq;
using BCrypt.Net;

using RalveDor.Models;

using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.AppClasses.FiscalYears;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// خدمة الإعداد الأولي للنظام بعد أول فتح قاعدة بيانات.
    /// </summary>
    public static class MelroliaFirstRunService
    {
        public const string SettingCompleted    = "Setup.FirstRunCompleted";
        public const string SettingCompletedAt  = "Setup.FirstRunCompletedAt";
        public const string SettingActivityKind = "Setup.ActivityKind";

        private const string TemplateOwnerPasswordHash = "BCRYPT_HASH_PLACEHOLDER";

        /// <summary>
        /// إن كان الغلاف قيد التقفيل (مكتمل، أو قاعدة بيانات تحوي نشاطاً تشغيلياً مسبقاً).
        /// </summary>
        public static bool IsInitialSetupLocked
        {
            // Returns true when no database is applied. Otherwise it answers from the
            // per-connection cache, or queries and caches only a true answer. A false answer is
            // not stored, so it is re-queried on every read. Once a key is cached as locked, it
            // stays locked for the life of the process.
            get
            {
                // With no database there is nothing to set up, so the setup is reported as locked
                // rather than open.
                if (!DatabaseAccess.IsDatabaseApplied) return true;

                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // A null cache key becomes empty, which turns off caching for this connection,
                    // so every read runs the queries again.
                    string dbKey = db.ConnectionCacheKey ?? string.Empty;
                    if (dbKey.Length > 0)
                    {
                        lock (LockedSync)
                        {
                            // A cache hit returns before any query runs, which keeps repeated
                            // checks cheap once a database is known to be locked.
                            if (LockedDatabases.Contains(dbKey)) return true;
                        }
                    }

                    // Locked when the scalar read matches Ro() exactly (ordinal, case-sensitive),
                    // or when the currency guard finds operational activity. Because of the
                    // short-circuit ||, the activity check runs only when the first test fails.
                    bool isLocked = string.Equals(Convert.ToString(db.ExecuteScalar(Localization2.UiStrings.kue(),
                                         new MySqlParameter(Localization2.UiStrings.alU(), Localization2.UiStrings.HZw()))),
                                     Localization2.UiStrings.Ro(), StringComparison.Ordinal)
                                 || new CurrencySystemGuardService(db).HasAnyOperationalActivity();

                    // Only positive results are added to the shared set, under the same lock
                    // object used for reading it.
                    if (isLocked && dbKey.Length > 0)
                    {
                        lock (LockedSync)
                        {
                            LockedDatabases.Add(dbKey);
                        }
                    }

                    return isLocked;
                }
            }
        }

        // قواعد البيانات التي ثبت قفل الغلاف عليها، مفتاحها مفتاح الاتصال.
        private static readonly object LockedSync = new object();
        /// <summary>
        /// Keys are compared ignoring case, so connection keys that differ only in letter case
        /// share one entry.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> LockedDatabases =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a status snapshot. Every path that cannot read the database reports Completed as
        /// true, so ShouldShow will not offer the setup screen on error.
        /// </summary>
        public static MelroliaFirstRunStatus GetStatus()
        {
            MelroliaFirstRunStatus status = new MelroliaFirstRunStatus();

            if (!DatabaseAccess.IsDatabaseApplied)
            {
                // No database applied: marked completed with a blocking reason, and the count
                // fields stay at their defaults.
                status.Completed      = true;
                status.BlockingReason = Localization2.UiStrings.kuF();
                return status;
            }

            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // The completion value is read through the settings service with RP() as its
                    // fallback. It counts as completed only when it equals Ro() exactly.
                    status.Completed = string.Equals(
                        MelroliaSettingsService.GetString(Localization2.UiStrings.HZw(), Localization2.UiStrings.RP()),
                        Localization2.UiStrings.Ro(), StringComparison.Ordinal);

                    // Each count query goes through ReadCount, so a null or DBNull result reads as
                    // 0 and the flag is false.
                    status.HasCompanyIdentity = ReadCount(db.ExecuteScalar(Localization2.UiStrings.JTG(), null)) > 0;
                    status.HasFiscalYear      = ReadCount(db.ExecuteScalar(Localization2.UiStrings.kuf(), null)) > 0;
                    status.HasBaseCurrency    = ReadCount(db.ExecuteScalar(Localization2.UiStrings.kuG(), null)) > 0;
                    // IsOwnerPasswordStillDefault catches its own errors and returns false, so a
                    // failure there does not reach the catch below.
                    status.OwnerPasswordIsDefault = IsOwnerPasswordStillDefault(db);
                }
            }
            catch (Exception ex)
            {
                // On any exception, fields already set keep their values, Completed is forced to
                // true, and the message is turned into a user-facing reason and logged as a
                // database error.
                status.Completed      = true;
                status.BlockingReason = MelroliaErrorHandling.ToUserFriendlyMessage(ex, Localization2.UiStrings.kug(), MelroliaErrorCategory.Database);
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Localization2.UiStrings.kuH(),
                    null, Localization2.UiStrings.kuh(), Localization2.UiStrings.kuI(), null, null, null, MelroliaErrorSeverity.Error);
            }

            return status;
        }

        /// <summary>هل يظهر الغلاف؟ — فقط عندما لم يكتمل الإعداد ولا توجد هوية شركة.</summary>
        public static bool ShouldShow()
        {
            // Shown only when setup is not completed and no company identity exists. For example,
            // Completed false but HasCompanyIdentity true gives false.
            MelroliaFirstRunStatus status = GetStatus();
            return !status.Completed && !status.HasCompanyIdentity;
        }

        /// <summary>
        /// هل كلمة مرور مالك النظام ما زالت كلمة المرور الافتراضية المبذورة من القالب؟
        /// </summary>
        private static bool IsOwnerPasswordStillDefault(DatabaseAccess db)
        {
            // Reads one scalar and compares its trimmed text with kuJ() by ordinal match. A null,
            // DBNull or blank value gives false, and so does any exception, so an error is
            // reported as "not default".
            try
            {
                object activeScalar = db.ExecuteScalar(Localization2.UiStrings.kui(), null);
                string activeHash = activeScalar == null || activeScalar == DBNull.Value
                    ? null
                    : Convert.ToString(activeScalar);

                if (string.IsNullOrWhiteSpace(activeHash))
                    return false;

                return string.Equals(activeHash.Trim(), Localization2.UiStrings.kuJ(), StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// يطبّق بيانات الغلاف تحت قفل على مستوى قاعدة البيانات يمنع تطبيقين متزامنين.
        /// </summary>
        public static void Apply(MelroliaFirstRunModel model)
        {
            // Acquiring and releasing the lock both happen inside one InConnection callback on
            // lockDb, while ApplyCore opens its own DatabaseAccess instances for the actual
            // writes.
            using (DatabaseAccess lockDb = new DatabaseAccess())
            {
                lockDb.InConnection(() =>
                {
                    // The lock token is a fixed prefix joined with a scalar read from the
                    // database. The same token string is passed to both the acquire and the
                    // release query.
                    string lockToken = Messages.MessageTexts.aYZ()
                        + Convert.ToString(lockDb.ExecuteScalar(Localization2.UiStrings.bOi(), null));
                    // The acquire query must return exactly 1. A null result converts to 0, so it
                    // also fails here, and the user-facing error is thrown before ApplyCore runs
                    // and before any release is attempted.
                    if (Convert.ToInt32(lockDb.ExecuteScalar(Messages.MessageTexts.aYz(),
                            new MySqlParameter(Localization2.UiStrings.alU(), lockToken))) != 1)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(Messages.MessageTexts.ayA()));
                    // The finally releases the lock whether ApplyCore returns or throws.
                    try
                    {
                        MelroliaFirstRunService.ApplyCore(model);
                    }
                    finally
                    {
                        // A failed release is logged as a warning and swallowed, so it does not
                        // replace ApplyCore's own exception or turn a success into a failure.
                        try { lockDb.ExecuteScalar(Messages.MessageTexts.aya(), new MySqlParameter(Localization2.UiStrings.alU(), lockToken)); }
                        catch (Exception unlockEx)
                        {
                            MelroliaErrorHandling.TryLogException(unlockEx, MelroliaErrorCategory.Database,
                                Messages.MessageTexts.ayB(), null, Localization2.UiStrings.kuh(), Messages.MessageTexts.ayb(),
                                null, null, null, MelroliaErrorSeverity.Warning);
                        }
                    }
                });
            }
        }

        /// <summary>التطبيق الفعلي للغلاف — لا يُستدعى إلا تحت القفل أعلاه.</summary>
        private static void ApplyCore(MelroliaFirstRunModel model)
        {
            // Validates the model, runs the main transaction, syncs the password, saves flags,
            // writes the completion flag, then clears caches, strictly in that order. An exception
            // at any step stops all later steps, but steps already committed stay committed.
            if (model == null) throw new ArgumentNullException(Localization2.UiStrings.cQB());
            // Refuses when setup is locked, unless a developer session is unlocked. Because a
            // locked result is cached per connection key, a rerun on the same database is refused
            // without re-querying.
            if (IsInitialSetupLocked && !MelroliaDeveloperGate.IsSessionUnlocked)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(Localization2.UiStrings.kuj()));
            if (string.IsNullOrWhiteSpace(model.CompanyName))
                throw new InvalidOperationException(Localization2.UiStrings.kuK());

            string ownerLogin = null;
            using (DatabaseAccess db = new DatabaseAccess())
            {
                // Operational activity is read once, before the transaction, and passed in, so the
                // currency step inside the transaction decides from this single reading.
                bool hasOperationalActivity = new CurrencySystemGuardService(db).HasAnyOperationalActivity();

                // ownerLogin is captured from the inner ApplyCore. It stays null when no new
                // password was given, and then the master sync below is skipped.
                db.InTransaction((f, g) => ownerLogin = ApplyCore(f, g, model, hasOperationalActivity));
            }

            // The central directory is synced only once the local password change has committed.
            if (ownerLogin != null)
                SyncOwnerPasswordToMaster(ownerLogin, model.NewOwnerPassword.Trim());

            // Flags are saved only after the main transaction has committed. applyPolicies is the
            // inverse of PoliciesSkipped. If this throws, the completion flag is not written, so
            // setup remains incomplete even though identity data is saved.
            ApplyBusinessTypeAndFlags(model, !model.PoliciesSkipped);

            // The completion flag goes in its own transaction, after the flags have succeeded, so
            // a database is marked complete only when every earlier step got through.
            using (DatabaseAccess flagDb = new DatabaseAccess())
            {
                flagDb.InTransaction((f, g) => ApplyBusinessTypeAndCompletionFlag(f, g, model));
            }

            // The settings cache is cleared first, so the refreshes below read the newly written
            // values.
            MelroliaSettingsService.Invalidate(null);
            RefreshApplicationCaches();
        }

        /// <summary>
        /// مسح كاش هوية الشركة وصيغة المبالغ وإعلام شاشة بيانات الشركة بعد تطبيق الغلاف.
        /// </summary>
        private static void RefreshApplicationCaches()
        {
            // Each refresh has its own empty catch, so one failing refresh does not skip the
            // others, and none of them can fail Apply.
            try { MelroliaCompanyIdentity.Refresh(); } catch (System.Exception) { }

            try { MoneyPrintFormat.ResetCache(); } catch (System.Exception) { }

            try { FrmComInFo.RaiseCompanyInfoSaved(); } catch (System.Exception) { }
        }

        /// <summary>
        /// داخل معاملة الغلاف: الشركة + كلمة مرور المالك + العملة الأساسية + السنة المالية + مركز الكلفة والمخزن.
        /// </summary>
        private static string ApplyCore(MySqlConnection db, MySqlTransaction trans, MelroliaFirstRunModel model, bool hasOperationalActivity)
        {
            // Notices are cleared first, so a model reused for a second Apply does not carry
            // notices from the earlier run.
            model.AppliedNotices.Clear();
            // Company identity comes first and throws when no row is affected, which stops every
            // later step in this transaction.
            ApplyCompanyIdentity(db, trans, model);
            string ownerLogin = ApplyOwnerPasswordChange(db, trans, model);
            ApplyBaseCurrencyIdentity(db, trans, model, hasOperationalActivity);
            HandleFiscalYear(db, trans, model);
            // Cost center and store are written only when the operational step was not skipped.
            // The method itself also skips any blank name.
            if (!model.OperationalSkipped)
                ApplyOperationalIdentity(db, trans, model);
            return ownerLogin;
        }

        /// <summary>هوية الشركة.</summary>
        private static void ApplyCompanyIdentity(MySqlConnection db, MySqlTransaction trans, MelroliaFirstRunModel model)
        {
            // All optional text fields pass through NullIfEmpty, so blank input is stored as
            // DBNull and other input is trimmed. The company name has already been checked
            // non-blank by the outer ApplyCore.
            using (MySqlCommand cmdId = new MySqlCommand(Localization2.UiStrings.kuk(), db, trans))
            {
                cmdId.Parameters.AddWithValue(Localization2.UiStrings.DUf(), model.CompanyName.Trim());
                cmdId.Parameters.AddWithValue(Localization2.UiStrings.HxL(), NullIfEmpty(model.Address));
                cmdId.Parameters.AddWithValue(Localization2.UiStrings.InM(), NullIfEmpty(model.Phone));
                cmdId.Parameters.AddWithValue(Localization2.UiStrings.kuL(), NullIfEmpty(model.Email));
                cmdId.Parameters.AddWithValue(Localization2.UiStrings.kul(), NullIfEmpty(model.Activity));
                // The logo is typed as LongBlob. A null or zero-length array is stored as DBNull.
                cmdId.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Hzk(), MySqlDbType.LongBlob)
                {
                    Value = (model.Logo != null && model.Logo.Length > 0) ? (object)model.Logo : DBNull.Value
                });

                int affected = cmdId.ExecuteNonQuery();

                // Zero affected rows is treated as an error rather than ignored, so the rest of
                // setup does not run against a missing identity row.
                if (affected == 0)
                    throw new InvalidOperationException(Localization2.UiStrings.kuM());
            }
        }

        /// <summary>
        /// إن أُدخلت كلمة مرور جديدة للمالك تُحدَّث في قاعدة العميل؛ وتُزامَن الإدارة المركزية بعد اعتماد المعاملة.
        /// </summary>
        private static string ApplyOwnerPasswordChange(MySqlConnection db, MySqlTransaction trans, MelroliaFirstRunModel model)
        {
            // A blank password is skipped silently here, returning null, while
            // ApplyOwnerPasswordOnly throws on blank.
            if (string.IsNullOrWhiteSpace(model.NewOwnerPassword))
                return null;

            // The trimmed password is hashed with BCrypt at work factor 11. The same trimmed text
            // is what the callers later send to the master directory.
            string newPlain = model.NewOwnerPassword.Trim();
            string newHash = BCrypt.Net.BCrypt.HashPassword(newPlain, 11);

            // The login whose hash is replaced comes from ReadOwnerLogin, which falls back to
            // aaJ().
            string ownerLogin = ReadOwnerLogin(db, trans);

            using (MySqlCommand cmd = new MySqlCommand(
                Localization2.UiStrings.kum(), db, trans))
            {
                cmd.Parameters.AddWithValue(Localization2.UiStrings.dkA(), newHash);
                // The update is keyed on ownerLogin. Its affected-row count is not checked, so a
                // login with no matching row changes nothing here and still returns that login for
                // syncing.
                cmd.Parameters.AddWithValue(Localization2.UiStrings.ID(), ownerLogin);

                cmd.ExecuteNonQuery();
            }
            return ownerLogin;
        }

        /// <summary>
        /// Starts from aaJ() and replaces it only with a non-blank trimmed scalar result. Any query
        /// error is swallowed and leaves the fallback in place.
        /// </summary>
        private static string ReadOwnerLogin(MySqlConnection db, MySqlTransaction trans)
        {
            string ownerLogin = Localization2.UiStrings.aaJ();
            try
            {
                using (MySqlCommand cmdFolder = new MySqlCommand(Localization2.UiStrings.gVe(), db, trans))
                {
                    object folder = cmdFolder.ExecuteScalar();
                    if (folder != null && folder != DBNull.Value)
                    {
                        string f = Convert.ToString(folder).Trim();
                        if (!string.IsNullOrWhiteSpace(f)) ownerLogin = f;
                    }
                }
            }
            catch { }
            return ownerLogin;
        }

        /// <summary>
        /// Resets ownerLogin, then aaJ() and aMC(), each only when it differs from ownerLogin
        /// ignoring case, so no account is reset twice. For example, if ownerLogin equals aaJ(),
        /// only two resets run. Nothing happens when the master directory is unavailable.
        /// </summary>
        private static void SyncOwnerPasswordToMaster(string ownerLogin, string newPlain)
        {
            try
            {
                MasterDirectoryService.TryEnsureMasterLazy();
                if (MasterDirectoryService.IsAvailable)
                {
                    MasterDirectoryService.ResetUserPassword(ownerLogin, newPlain);
                    if (!string.Equals(ownerLogin, Localization2.UiStrings.aaJ(), StringComparison.OrdinalIgnoreCase))
                        MasterDirectoryService.ResetUserPassword(Localization2.UiStrings.aaJ(), newPlain);
                    if (!string.Equals(ownerLogin, Localization2.UiStrings.aMC(), StringComparison.OrdinalIgnoreCase))
                        MasterDirectoryService.ResetUserPassword(Localization2.UiStrings.aMC(), newPlain);
                }
            }
            catch (Exception)
            {
                // إن تعذرت مزامنة الإدارة المركزية يبقى تحديث قاعدة العميل قائماً.
            }
        }

        /// <summary>تغيير كلمة مرور المالك وحدها في معاملة مستقلة.</summary>
        public static void ApplyOwnerPasswordOnly(string newPassword)
        {
            // A blank password is rejected here with an ArgumentException. Because the password is
            // non-blank, the inner call always updates the hash and returns a login, and syncing
            // runs only after the transaction returns.
            if (string.IsNullOrWhiteSpace(newPassword))
                throw new ArgumentException(Localization2.UiStrings.JgZ(), Localization2.UiStrings.kuN());
            string ownerLogin = null;
            using (DatabaseAccess db = new DatabaseAccess())
                db.InTransaction((f, g) => ownerLogin = ApplyOwnerPasswordChange(f, g, new MelroliaFirstRunModel { NewOwnerPassword = newPassword }));
            SyncOwnerPasswordToMaster(ownerLogin, newPassword.Trim());
        }

        /// <summary>
        /// العملة الأساسية: بعد وجود نشاط تشغيلي لا يُغيَّر الاسم أو الرمز أو العلامة ولا تُخفَّض الأعداد العشرية،
        /// ويُسجَّل تنبيه بدل ذلك.
        /// </summary>
        private static void ApplyBaseCurrencyIdentity(MySqlConnection db, MySqlTransaction trans, MelroliaFirstRunModel model, bool hasOperationalActivity)
        {
            // The step is skipped only when the name is blank and no decimals were given. A code
            // or symbol alone, without a name or decimals, is not applied.
            if (string.IsNullOrWhiteSpace(model.CurrencyName) && model.CurrencyDecimals == null) return;

            string finalName     = model.CurrencyName;
            string finalCode     = model.CurrencyCode;
            string finalSymbol   = model.CurrencySymbol;
            int?   finalDecimals = model.CurrencyDecimals;

            // With operational activity, the requested values are checked against the stored row.
            // Without activity, they are written as given.
            if (hasOperationalActivity)
            {
                bool exists = false;
                string dbName = string.Empty;
                string dbCode = string.Empty;
                string dbSym  = string.Empty;
                int    dbDec  = 0;

                using (MySqlCommand cmd = new MySqlCommand(Localization2.UiStrings.kun(), db, trans))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        exists = true;
                        dbName = Convert.ToString(r.GetValue(0));
                        dbCode = Convert.ToString(r.GetValue(1));
                        dbSym  = Convert.ToString(r.GetValue(2));
                        dbDec  = Convert.ToInt32(r.GetValue(3));
                    }
                }

                // No stored row means nothing to protect, and nothing is written either. The
                // method returns before the write and before the follow-up command.
                if (!exists) return;

                // Any one non-blank difference in name, code or symbol blocks all three together.
                // For example, the same name with a new symbol clears name, code and symbol, and a
                // notice naming the stored name and code is added.
                if (IsNameOrCodeDifferent(finalName, dbName)
                    || IsNameOrCodeDifferent(finalCode, dbCode)
                    || IsNameOrCodeDifferent(finalSymbol, dbSym))
                {
                    model.AppliedNotices.Add(Localization2.UiStrings.kuO() + dbName + Localization2.UiStrings.kuo() + dbCode + Localization2.UiStrings.kuP());
                    finalName = finalCode = finalSymbol = null;
                }

                // Decimals may only rise. For example, stored 3 with requested 2 adds a notice and
                // drops the request, while requested 4 is kept.
                if (finalDecimals.HasValue && finalDecimals.Value < dbDec)
                {
                    model.AppliedNotices.Add(Localization2.UiStrings.kup() + dbDec.ToString() + Localization2.UiStrings.aYe()
                        + finalDecimals.Value.ToString() + Localization2.UiStrings.kuQ());
                    finalDecimals = null;
                }
            }

            using (MySqlCommand cmdCur = new MySqlCommand(
                Localization2.UiStrings.kuq(), db, trans))
            {
                // Null values are sent as empty strings, and MinorUnitName is passed through
                // without the activity check.
                cmdCur.Parameters.AddWithValue(Localization2.UiStrings.DUf(), finalName ?? string.Empty);
                cmdCur.Parameters.AddWithValue(Localization2.UiStrings.DUe(), finalCode ?? string.Empty);
                cmdCur.Parameters.AddWithValue(Localization2.UiStrings.hBT(), finalSymbol ?? string.Empty);
                cmdCur.Parameters.AddWithValue(Localization2.UiStrings.hBt(), model.MinorUnitName ?? string.Empty);
                // Decimals dropped or not given are sent as DBNull.
                cmdCur.Parameters.Add(new MySqlParameter(Localization2.UiStrings.hBU(), MySqlDbType.Int32)
                {
                    Value = finalDecimals != null ? (object)finalDecimals.Value : DBNull.Value
                });
                cmdCur.ExecuteNonQuery();
            }

            // This parameterless command runs after every currency write, on the same transaction.
            using (MySqlCommand cmdSeed = new MySqlCommand(Localization2.UiStrings.hBu(), db, trans))
                cmdSeed.ExecuteNonQuery();
        }

        /// <summary>هل القيمة المُدخلة تختلف عن القيمة المخزّنة؟ القيمة الفارغة لا تُعد اختلافاً.</summary>
        private static bool IsNameOrCodeDifferent(string value, string dbValue)
        {
            // Blank input never counts as a change. Otherwise both sides are trimmed and compared
            // ignoring case, so " usd " against "USD" is not different, and a stored null compares
            // as empty.
            if (string.IsNullOrWhiteSpace(value))
                return false;
            return !string.Equals(value.Trim(), (dbValue ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>مركز الكلفة والمخزن الافتراضيان.</summary>
        private static void ApplyOperationalIdentity(MySqlConnection db, MySqlTransaction trans, MelroliaFirstRunModel model)
        {
            // Each name is written only when non-blank, trimmed, through its own command. Both
            // commands bind the same parameter name.
            if (!string.IsNullOrWhiteSpace(model.CostCenterName))
            {
                using (MySqlCommand cmdCC = new MySqlCommand(Localization2.UiStrings.kuZ(), db, trans))
                {
                    cmdCC.Parameters.AddWithValue(Localization2.UiStrings.bDG(), model.CostCenterName.Trim());
                    cmdCC.ExecuteNonQuery();
                }
            }

            if (!string.IsNullOrWhiteSpace(model.StoreName))
            {
                using (MySqlCommand cmdSt = new MySqlCommand(Localization2.UiStrings.kuz(), db, trans))
                {
                    cmdSt.Parameters.AddWithValue(Localization2.UiStrings.bDG(), model.StoreName.Trim());
                    cmdSt.ExecuteNonQuery();
                }
            }
        }

    /// <summary>عَلَم الإكمال + وقت الإكمال + نوع النشاط (إن اختير).</summary>
    private static void ApplyBusinessTypeAndCompletionFlag(MySqlConnection db, MySqlTransaction trans, MelroliaFirstRunModel model)
        {
            // Three settings are written on the caller's transaction. The timestamp uses local
            // DateTime.Now, formatted with pb() under invariant culture, and the activity kind is
            // written only when it is non-blank.
            SetDbSetting(db, trans, Localization2.UiStrings.HZw(), Localization2.UiStrings.Ro(), Localization2.UiStrings.kVA());
            SetDbSetting(db, trans, Localization2.UiStrings.hbC(),
                DateTime.Now.ToString(Localization2.UiStrings.pb(), System.Globalization.CultureInfo.InvariantCulture),
                Localization2.UiStrings.kVa());
            if (!string.IsNullOrWhiteSpace(model.ActivityKind))
                SetDbSetting(db, trans, Localization2.UiStrings.hbD(), model.ActivityKind.Trim(), Localization2.UiStrings.kVB());
        }

        /// <summary>
        /// Runs one parameterized command with key, value and description on the caller's
        /// connection and transaction, and does not check the affected-row count.
        /// </summary>
        private static void SetDbSetting(MySqlConnection db, MySqlTransaction trans, string key, string value, string description)
        {
            using (MySqlCommand cmd = new MySqlCommand(
                Localization2.UiStrings.kVb(), db, trans))
            {
                cmd.Parameters.AddWithValue(Localization2.UiStrings.gxh(), key);
                cmd.Parameters.AddWithValue(Localization2.UiStrings.HzP(), value);
                cmd.Parameters.AddWithValue(Localization2.UiStrings.bDG(), description);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// نوع النشاط وخيارات الوحدات الإضافية (التقسيط، التصنيع، الضريبة المؤجلة، الأرقام التسلسلية، قياس البلاط).
        /// تُجمع الإخفاقات ثم يُرفع خطأ واحد بعد تسجيله.
        /// </summary>
        private static void ApplyBusinessTypeAndFlags(MelroliaFirstRunModel model, bool applyPolicies)
        {
            // If reading the current user ID throws, 0 is used so flag saving can still go ahead.
            int userId = 0;
            try
            {
                userId = global::App.AppSettings2.Default.CurrentUserID;
            }
            catch (Exception)
            {
                userId = 0;
            }

            // Failures are collected as labels rather than thrown at once, so every flag is
            // attempted. Only the first exception is kept, as the inner exception.
            List<string> failures = new List<string>();
            Exception firstError = null;

            try
            {
                // The type step runs only when the trimmed activity kind is non-blank.
                string kind = (model.ActivityKind ?? Localization2.UiStrings.EmptyValueText()).Trim();
                if (kind.Length > 0)
                {
                    // A key is matched against the registered definitions first, ignoring case.
                    // Only if none matches are the three fixed keys tried, and any other key falls
                    // to Comprehensive.
                    MelroliaBusinessTypeService.BusinessTypeDefinition definition = MelroliaBusinessTypeService.Definitions
                        .FirstOrDefault(d => string.Equals(d.Key, kind, StringComparison.OrdinalIgnoreCase));

                    MelroliaBusinessType type;
                    if (definition != null)
                        type = definition.Type;
                    else if (kind.Equals(Localization2.UiStrings.klJ(), StringComparison.OrdinalIgnoreCase))
                        type = MelroliaBusinessType.General;
                    else if (kind.Equals(Localization2.UiStrings.uZ(), StringComparison.OrdinalIgnoreCase))
                        type = MelroliaBusinessType.Manufacturing;
                    else if (kind.Equals(Localization2.UiStrings.Bwj(), StringComparison.OrdinalIgnoreCase))
                        type = MelroliaBusinessType.General;
                    else
                        type = MelroliaBusinessType.Comprehensive;

                    // The selection call is skipped only when policies are skipped, a type is
                    // already chosen and equal to the resolved one, and at most one kind is
                    // listed. With policies applied, it always runs.
                    bool unchanged = !applyPolicies
                                  && MelroliaBusinessTypeService.IsChosen
                                  && MelroliaBusinessTypeService.Current == type
                                  && model.ActivityKinds.Count <= 1;

                    if (!unchanged)
                    {
                        // With no listed kinds the single resolved type is used. Otherwise each
                        // key goes through ResolveType, whose InvalidOperationException for an
                        // unknown key is caught below as an ordinary failure.
                        MelroliaBusinessTypeService.BusinessTypeChangeResult result = MelroliaBusinessTypeService.SetSelection(
                            model.ActivityKinds.Count == 0
                                ? new[] { type }
                                : model.ActivityKinds.Select(ResolveType).ToArray(),
                            userId);

                        if (result != null)
                        {
                            // Notes about flags kept on are added through AddNotice, which drops
                            // blanks and duplicates.
                            foreach (string note in result.KeptFlagNotes)
                                AddNotice(model, note);
                        }
                    }
                }
            }
            catch (MelroliaBusinessTypeService.BusinessTypeChangeRefusedException refused)
            {
                // A refused business-type change is rethrown at once as user-facing. It skips the
                // flag steps and the aggregated error below.
                throw MelroliaErrorHandling.MarkUserFacing(refused);
            }
            catch (Exception ex)
            {
                failures.Add(Localization2.UiStrings.ijk());
                if (firstError == null) firstError = ex;
            }

            // When reading sector usage fails, usage stays null, so additive flags that are turned
            // off are left unwritten, while flags that are turned on are still saved.
            if (applyPolicies)
            {
                MelroliaBusinessTypeService.SectorUsage usage = null;
                try
                {
                    usage = MelroliaBusinessTypeService.ReadSectorUsage();
                }
                catch (Exception ex)
                {
                    failures.Add(Localization2.UiStrings.kVC());
                    if (firstError == null) firstError = ex;
                }

                ApplyAdditiveFlag(Localization2.UiStrings.aye(), model.InstallmentsEnabled, usage, userId, Localization2.UiStrings.GKx(), model, failures, ref firstError);
                ApplyAdditiveFlag(Localization2.UiStrings.amX(), model.ManufacturingEnabled, usage, userId, Localization2.UiStrings.Fqd(), model, failures, ref firstError);
                // Deferred tax and tile measure are plain on/off settings, written as Ro() or RP()
                // with no sector-usage check.
                SaveFlag(Localization2.UiStrings.Cou(), model.DeferredTaxEnabled ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP(), userId, Localization2.UiStrings.aRX(), failures, ref firstError);
                ApplyAdditiveFlag(Localization2.UiStrings.amY(), model.SerialsEnabled, usage, userId, Localization2.UiStrings.kVc(), model, failures, ref firstError);
                SaveFlag(Localization2.UiStrings.hEj(), model.TilesMeasureEnabled ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP(), userId, Localization2.UiStrings.hET(), failures, ref firstError);
                // The measure module cache is cleared after the flags, even when some of them
                // failed.
                RalveDor.AppClasses.Items.Measure.MeasureModuleGate.InvalidateCache();
            }
            else if (string.Equals((model.ActivityKind ?? string.Empty).Trim(), Localization2.UiStrings.Bwj(), StringComparison.OrdinalIgnoreCase))
            {
                // With policies skipped, an activity kind equal to Bwj() forces these two flags to
                // Ro(). Any other kind writes no flags at all.
                SaveFlag(Localization2.UiStrings.aye(), Localization2.UiStrings.Ro(), userId, Localization2.UiStrings.GKx(), failures, ref firstError);
                SaveFlag(Localization2.UiStrings.amY(), Localization2.UiStrings.Ro(), userId, Localization2.UiStrings.kVc(), failures, ref firstError);
            }

            // The failure labels are joined into one message, logged as a business error, and
            // thrown with the first exception as inner. Settings already saved are not undone.
            if (failures.Count > 0)
            {
                string details = string.Join(Localization2.UiStrings.Lh(), failures.ToArray());
                string message = Localization2.UiStrings.kVD() + details + Localization2.UiStrings.kVd();
                MelroliaErrorHandling.TryLogException(firstError ?? new InvalidOperationException(details), MelroliaErrorCategory.Business,
                    Localization2.UiStrings.kVE(), null, Localization2.UiStrings.kuh(), message, null, null, null, MelroliaErrorSeverity.Error);
                throw new InvalidOperationException(message, firstError);
            }
        }

        /// <summary>يحوّل مفتاح نوع النشاط إلى نوعه المسجّل؛ المفتاح المجهول يُرفض برسالة للمستخدم.</summary>
        private static MelroliaBusinessType ResolveType(string key)
        {
            // Looks the key up in the registered definitions, ignoring case. An unknown key throws
            // a user-facing error that includes the key, with no fallback type.
            MelroliaBusinessTypeService.BusinessTypeDefinition definition = MelroliaBusinessTypeService.Definitions
                .FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));
            if (definition == null)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(Messages.MessageTexts.aYy() + key));
            return definition.Type;
        }

        private static void SaveFlag(string key, string value, int userId, string failureLabel, List<string> failures, ref Exception firstError)
        {
            // A blank key is ignored without recording a failure.
            if (string.IsNullOrWhiteSpace(key))
                return;

            try
            {
                // Goes through the settings service with kVe() as description. An exception
                // becomes a failure label, with the first exception kept.
                MelroliaSettingsService.Set(key, value, userId, Localization2.UiStrings.kVe());
            }
            catch (Exception ex)
            {
                failures.Add(failureLabel);
                if (firstError == null) firstError = ex;
            }
        }

        /// <summary>خيار إضافي: إن لم يُفعَّل يبقى مفعّلاً ما دام القطاع يستعمله.</summary>
        private static void ApplyAdditiveFlag(string key, bool enabled, MelroliaBusinessTypeService.SectorUsage usage, int userId,
            string failureLabel, MelroliaFirstRunModel model, List<string> failures, ref Exception firstError)
        {
            // A flag that is turned on is saved as Ro() directly. A flag that is turned off is
            // decided by ResolveAdditiveFlag against sector usage, which may keep it on, and its
            // note is recorded.
            bool value = enabled;
            if (!enabled)
            {
                // Without usage data, a flag that is turned off is not written, so the stored
                // value stays as it is.
                if (usage == null)
                    return;

                string note;
                value = MelroliaBusinessTypeService.ResolveAdditiveFlag(key, false, usage, out note);
                AddNotice(model, note);
            }

            SaveFlag(key, value ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP(), userId, failureLabel, failures, ref firstError);
        }

        private static void AddNotice(MelroliaFirstRunModel model, string notice)
        {
            // Blank notices are ignored, and a notice already present is not added twice.
            if (model == null || string.IsNullOrWhiteSpace(notice))
                return;

            if (!model.AppliedNotices.Contains(notice))
                model.AppliedNotices.Add(notice);
        }

        // ──────────── المساعدات ────────────

    /// <summary>
    /// السنة المالية: إما سلسلة سنوات تاريخية (وضع مكتب المحاسبة) أو سنة واحدة تُحدَّث أو تُنشأ.
    /// </summary>
    private static void HandleFiscalYear(MySqlConnection db, MySqlTransaction trans, MelroliaFirstRunModel model)
        {
            // The kinds used for policy checks are the ActivityKinds list when it is non-empty,
            // otherwise the single ActivityKind, otherwise null.
            IEnumerable<string> selectedKinds = (model.ActivityKinds == null || model.ActivityKinds.Count <= 0)
                ? (string.IsNullOrWhiteSpace(model.ActivityKind) ? (IEnumerable<string>)null : new[] { model.ActivityKind })
                : (IEnumerable<string>)model.ActivityKinds;

            // The historical series runs only in accounting-office mode with series generation
            // asked for. If either year is missing, control falls through to the single-year path.
            if (MelroliaFiscalYearPolicyService.IsAccountingOfficeMode(selectedKinds) && model.GenerateHistoricalSeries)
            {
                if (model.SeriesFromYear != null && model.SeriesToYear != null)
                {
                    int from = model.SeriesFromYear.Value;
                    int to = model.SeriesToYear.Value;
                    int max = DateTime.Today.Year + 1;
                    // Accepted range: from at least 1980, to at most next calendar year, and from
                    // not after to. A single-year series with from equal to to is allowed.
                    if (from < 1980 || to > max || from > to)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(Localization2.UiStrings.kuR()));

                    // The schema check picks between two SQL variants. The extended one takes one
                    // extra parameter, set to kus().
                    bool hasExtColumnsSeries = MelroliaSchemaContract.HasFiscalYearExtendedMetadataColumns(new DatabaseAccess());

                    object seedYearObj;
                    // If an existing seed year has zero documents, it is re-dated to the whole
                    // first series year and renamed with the bcV() prefix. A year with documents
                    // is left as it is.
                    using (MySqlCommand cmdSeedYear = new MySqlCommand(Localization2.UiStrings.hBV(), db, trans))
                        seedYearObj = cmdSeedYear.ExecuteScalar();

                    if (seedYearObj != null && seedYearObj != DBNull.Value)
                    {
                        int seedYear = Convert.ToInt32(seedYearObj);
                        if (FiscalYearBaseCurrencyService.CountFiscalYearDocuments(db, trans, seedYear) == 0)
                        {
                            DateTime seedStart = new DateTime(from, 1, 1);
                            DateTime seedEnd = new DateTime(from, 12, 31);
                            string seedName = Localization2.UiStrings.bcV() + from.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            using (MySqlCommand cmd = new MySqlCommand(
                                hasExtColumnsSeries
                                    ? Localization2.UiStrings.kuS()
                                    : Localization2.UiStrings.kur(), db, trans))
                            {
                                cmd.Parameters.AddWithValue(Localization2.UiStrings.bDG(), seedName);
                                cmd.Parameters.AddWithValue(Localization2.UiStrings.bAu(), seedStart);
                                cmd.Parameters.AddWithValue(Localization2.UiStrings.bDa(), seedEnd);
                                if (hasExtColumnsSeries)
                                    cmd.Parameters.AddWithValue(Localization2.UiStrings.bDI(), Localization2.UiStrings.kus());
                                cmd.Parameters.AddWithValue(Localization2.UiStrings.bDg(), Localization2.UiStrings.kuT());
                                cmd.Parameters.AddWithValue(Localization2.UiStrings.NL(), seedYear);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // Each calendar year from from through to is inserted only when the conflict
                    // query returns null or DBNull, so rerunning the series skips years it finds.
                    for (int year = from; year <= to; year++)
                    {
                        DateTime start = new DateTime(year, 1, 1);
                        DateTime end = new DateTime(year, 12, 31);
                        object conflict;
                        using (MySqlCommand cmd = new MySqlCommand(
                            Localization2.UiStrings.hBW(), db, trans))
                        {
                            cmd.Parameters.AddWithValue(Localization2.UiStrings.bAu(), start);
                            cmd.Parameters.AddWithValue(Localization2.UiStrings.bDa(), end);
                            conflict = cmd.ExecuteScalar();
                        }

                        if (conflict == null || conflict == DBNull.Value)
                        {
                            using (MySqlCommand cmd = new MySqlCommand(
                                hasExtColumnsSeries
                                    ? Localization2.UiStrings.kuU()
                                    : Localization2.UiStrings.kut(), db, trans))
                            {
                                cmd.Parameters.AddWithValue(Localization2.UiStrings.bDG(), Localization2.UiStrings.bcV() + year.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                cmd.Parameters.AddWithValue(Localization2.UiStrings.bAu(), start);
                                cmd.Parameters.AddWithValue(Localization2.UiStrings.bDa(), end);
                                if (hasExtColumnsSeries)
                                    cmd.Parameters.AddWithValue(Localization2.UiStrings.bDI(), Localization2.UiStrings.kus());
                                cmd.Parameters.AddWithValue(Localization2.UiStrings.bDg(), Localization2.UiStrings.kuT());
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // The series path clears the fiscal-year cache and returns, so the single-year
                    // dates in the model are not used.
                    MelroliaFiscalYearContext.InvalidateCache();
                    return;
                }
            }

            // Without both dates nothing is written. An end date equal to or before the start date
            // throws.
            if (!model.FiscalYearStart.HasValue || !model.FiscalYearEnd.HasValue) return;
            if (model.FiscalYearEnd.Value.Date <= model.FiscalYearStart.Value.Date)
                throw new InvalidOperationException(Localization2.UiStrings.Kzy());

            object seedYearExisting;
            using (MySqlCommand cmdSeed = new MySqlCommand(Localization2.UiStrings.hBV(), db, trans))
                seedYearExisting = cmdSeed.ExecuteScalar();

            // 0 stands for "no existing year" when the policy check is called.
            int existingYearId = (seedYearExisting != null && seedYearExisting != DBNull.Value) ? Convert.ToInt32(seedYearExisting) : 0;
            DateTime checkStart = model.FiscalYearStart.Value.Date;
            DateTime checkEnd = model.FiscalYearEnd.Value.Date;
            bool checkExtended = model.IsExtendedIncorporation;
            // An extended start date is passed only for extended incorporation, and null
            // otherwise.
            DateTime? checkExtendedStart = model.IsExtendedIncorporation ? model.FiscalYearStart : (DateTime?)null;

            // Any non-blank message from the governance check becomes a user-facing error before
            // anything is written.
            string govERR = MelroliaFiscalYearPolicyService.ValidateFiscalYearGovernance(
                null, existingYearId, checkStart, checkEnd, checkExtended,
                checkExtendedStart, selectedKinds, false, db, trans);
            if (!string.IsNullOrWhiteSpace(govERR))
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(govERR));

            bool hasExtColumns = MelroliaSchemaContract.HasFiscalYearExtendedMetadataColumns(new DatabaseAccess());

            // The count includes both ends. A 12-month year gives 365 or 366 days and stays bFb()
            // unless marked extended, while an 18-month span gives about 547 days and is written
            // as Dhb().
            int daySpan = (model.FiscalYearEnd.Value.Date - model.FiscalYearStart.Value.Date).Days + 1;
            string incorporationKindToWrite =
                model.IsExtendedIncorporation || daySpan > 366
                    ? Localization2.UiStrings.Dhb()
                    : Localization2.UiStrings.bFb();

            if (seedYearExisting != null && seedYearExisting != DBNull.Value)
            {
                int seedYear2 = Convert.ToInt32(seedYearExisting);

                DateTime? curStart = null;
                DateTime? curEnd = null;
                string curName = string.Empty;
                using (MySqlCommand cmdYear = new MySqlCommand(Localization2.UiStrings.kuu(), db, trans))
                {
                    cmdYear.Parameters.AddWithValue(Localization2.UiStrings.NL(), seedYear2);
                    using (MySqlDataReader r = cmdYear.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            curStart = r.IsDBNull(0) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(0));
                            curEnd = r.IsDBNull(1) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(1));
                            curName = Convert.ToString(r.GetValue(2));
                        }
                    }
                }

                // Only the date parts are compared. A missing stored start or end counts as
                // changed.
                bool datesChanged = !(curStart.HasValue && curEnd.HasValue
                    && curStart.Value.Date == model.FiscalYearStart.Value.Date
                    && curEnd.Value.Date == model.FiscalYearEnd.Value.Date);

                if (datesChanged)
                {
                    // The document count decides whether the dates can still be moved.
                    int hist = FiscalYearBaseCurrencyService.CountFiscalYearDocuments(db, trans, seedYear2);
                    if (hist > 0)
                    {
                        // توجد حركات في السنة الحالية: يُغيَّر الاسم فقط وتبقى الحدود مع تنبيه.
                        model.AppliedNotices.Add(Localization2.UiStrings.kuV() + curName + Localization2.UiStrings.dGW() + (curStart.HasValue ? curStart.Value.ToString(Localization2.UiStrings.hy(), System.Globalization.CultureInfo.InvariantCulture) : Localization2.UiStrings.EmptyMarker()) + Localization2.UiStrings.gry() + (curEnd.HasValue ? curEnd.Value.ToString(Localization2.UiStrings.hy(), System.Globalization.CultureInfo.InvariantCulture) : Localization2.UiStrings.EmptyMarker()) + Localization2.UiStrings.kuv() + hist.ToString(System.Globalization.CultureInfo.InvariantCulture) + Localization2.UiStrings.kuW());
                        // This path does not touch incorporation columns and returns before the
                        // cache is cleared. A null name is written as empty, untrimmed.
                        using (MySqlCommand cmdOpen = new MySqlCommand(Localization2.UiStrings.kuw(), db, trans))
                        {
                            cmdOpen.Parameters.AddWithValue(Localization2.UiStrings.bDG(), model.FiscalYearName ?? string.Empty);
                            cmdOpen.Parameters.AddWithValue(Localization2.UiStrings.NL(), seedYear2);
                            cmdOpen.ExecuteNonQuery();
                        }
                        return;
                    }
                }

                // Updates the existing year. The name is not trimmed and may be empty. The
                // extended start is written only when the kind is Dhb(), otherwise as DBNull.
                using (MySqlCommand cmd = new MySqlCommand(hasExtColumns
                        ? Localization2.UiStrings.kux()
                        : Localization2.UiStrings.kuX(), db, trans))
                {
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.bDG(), model.FiscalYearName ?? string.Empty);
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.bAu(), model.FiscalYearStart.Value.Date);
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.bDa(), model.FiscalYearEnd.Value.Date);
                    if (hasExtColumns)
                    {
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.bDI(), incorporationKindToWrite);
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.hBY(), string.Equals(incorporationKindToWrite, Localization2.UiStrings.Dhb(), StringComparison.OrdinalIgnoreCase) ? (object)model.FiscalYearStart.Value.Date : DBNull.Value);
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.hBy(), NullIfEmpty(model.IncorporationDocRef));
                    }
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.NL(), seedYear2);
                    cmd.ExecuteNonQuery();
                }
                MelroliaFiscalYearContext.InvalidateCache();
            }
            else
            {
                // With no existing year a new one is inserted. A blank name defaults to the bcV()
                // prefix plus the start year, and any other name is trimmed.
                using (MySqlCommand cmd = new MySqlCommand(hasExtColumns
                        ? Localization2.UiStrings.kuy()
                        : Localization2.UiStrings.kuY(), db, trans))
                {
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.bDG(), string.IsNullOrWhiteSpace(model.FiscalYearName)
                        ? Localization2.UiStrings.bcV() + model.FiscalYearStart.Value.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : model.FiscalYearName.Trim());
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.bAu(), model.FiscalYearStart.Value.Date);
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.bDa(), model.FiscalYearEnd.Value.Date);
                    if (hasExtColumns)
                    {
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.bDI(), incorporationKindToWrite);
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.hBY(), string.Equals(incorporationKindToWrite, Localization2.UiStrings.Dhb(), StringComparison.OrdinalIgnoreCase) ? (object)model.FiscalYearStart.Value.Date : DBNull.Value);
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.hBy(), NullIfEmpty(model.IncorporationDocRef));
                    }
                    cmd.ExecuteNonQuery();
                }
                MelroliaFiscalYearContext.InvalidateCache();
            }
        }

        /// <summary>
        /// Returns trimmed text, or DBNull for null, empty or whitespace, so optional columns get
        /// SQL NULL instead of blanks.
        /// </summary>
        private static object NullIfEmpty(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
            return DBNull.Value;
        }

        /// <summary>
        /// Treats null and DBNull as 0. Any other value goes through Convert.ToInt32, which throws
        /// on non-numeric text.
        /// </summary>
        private static int ReadCount(object value)
        {
            if (value != null && value != DBNull.Value)
                return Convert.ToInt32(value);
            return 0;
        }
    }
}
