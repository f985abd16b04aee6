/*
 * Works out which chart account and posting attributes apply to each quick-account rule, and where
 * document attachments are stored on disk. QuickAccountPostingRuleResolver starts from a fixed
 * table of default profiles. It maps alias and currency-variant keys onto those defaults, asks the
 * posting-account settings service whether the rule is enabled and pinned to an account, and then
 * overlays the matching Qrt_ChartAccount row onto a copy of the default.
 * DocumentAttachmentPathHelper keeps one attachment root in the user preference store, asking for
 * it or falling back silently. It builds per-database, per-year folders beneath that root and
 * sanitises names for the file system.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;

namespace RalveDor.Classes
{
    /// <summary>
    /// Stateless resolver. Every public lookup reads only the DefaultProfiles array, and no method
    /// here changes that array, so results depend only on the settings service and the database.
    /// </summary>
    public static class QuickAccountPostingRuleResolver
    {

        /// <summary>
        /// Seven built-in profiles, each with its own RuleKey, CategoryId and a SortOrder from 510
        /// to 570 in steps of 10. Lookups use FirstOrDefault, so the first match wins.
        /// ResolveProfile clones a profile before changing it, so these defaults stay unchanged.
        /// </summary>
        private static readonly QuickAccountContextProfile[] DefaultProfiles = new[]
        {
            new QuickAccountContextProfile
            {
                RuleKey = QuickAccountRuleKeys.FixedAssets,
                CategoryId = 156,
                CategoryName = "أصول ثابتة",
                RuleName = "أصول ثابتة",
                AccountType = "رئيسي",
                DMType = Account.AccountDirection.مدين,
                IsMonetary = true,
                AllowRevaluation = true,
                SortOrder = 510,
                Notes = "حساب تشغيل سريع متنقل مرتبط بتصنيف الأصول الثابتة."
            },
            new QuickAccountContextProfile
            {
                RuleKey = QuickAccountRuleKeys.AccumulatedDepreciation,
                CategoryId = 172,
                CategoryName = "أصول ثابتة",
                RuleName = "مجمع إهلاك",
                AccountType = "رئيسي",
                DMType = Account.AccountDirection.دائن,
                IsMonetary = true,
                AllowRevaluation = true,
                SortOrder = 520,
                Notes = "حساب تشغيل سريع متنقل مرتبط بمجمع إهلاك الأصول الثابتة."
            },
            new QuickAccountContextProfile
            {
                RuleKey = QuickAccountRuleKeys.AccumulatedDepreciationExpense,
                CategoryId = 19,
                CategoryName = "مصاريف",
                RuleName = "مصروف اهلاك الأصول الثابتة",
                AccountType = "فرعي",
                DMType = Account.AccountDirection.مدين,
                IsMonetary = false,
                AllowRevaluation = false,
                SortOrder = 530,
                Notes = "حساب تشغيل سريع متنقل مرتبط بمصروف اهلاك الأصول الثابتة."
            },
            new QuickAccountContextProfile
            {
                RuleKey = QuickAccountRuleKeys.FixedAssetDisposals,
                CategoryId = 161,
                CategoryName = "استبعاد وبيع الأصول الثابتة",
                RuleName = "استبعاد واخراج",
                AccountType = "رئيسي",
                DMType = Account.AccountDirection.مدين,
                IsMonetary = true,
                AllowRevaluation = true,
                SortOrder = 540,
                Notes = "حساب تشغيل سريع متنقل مرتبط بعمليات استبعاد واخراج الأصول الثابتة."
            },
            new QuickAccountContextProfile
            {
                RuleKey = QuickAccountRuleKeys.GainOnDisposal,
                CategoryId = 162,
                CategoryName = "استبعاد وبيع الأصول الثابتة",
                RuleName = "ارباح بيع الأصول الثابتة",
                AccountType = "رئيسي",
                DMType = Account.AccountDirection.دائن,
                IsMonetary = true,
                AllowRevaluation = true,
                SortOrder = 550,
                Notes = "حساب تشغيل سريع متنقل مرتبط بارباح بيع الأصول الثابتة."
            },
            new QuickAccountContextProfile
            {
                RuleKey = QuickAccountRuleKeys.LossOnDisposal,
                CategoryId = 163,
                CategoryName = "استبعاد وبيع الأصول الثابتة",
                RuleName = "خسائر بيع الأصول الثابتة",
                AccountType = "رئيسي",
                DMType = Account.AccountDirection.مدين,
                IsMonetary = true,
                AllowRevaluation = true,
                SortOrder = 560,
                Notes = "حساب تشغيل سريع متنقل مرتبط بخسائر بيع الأصول الثابتة."
            },
            new QuickAccountContextProfile
            {
                RuleKey = QuickAccountRuleKeys.Receivable,
                CategoryId = 164,
                CategoryName = "حركات عملاء افتتاحي",
                RuleName = "حسابات مدينة",
                AccountType = "رئيسي",
                DMType = Account.AccountDirection.مدين,
                IsMonetary = true,
                AllowRevaluation = true,
                SortOrder = 570,
                Notes = "حساب تشغيل سريع متنقل مرتبط بربط حركات العملاء الافتتاحية."
            }
        };

        /// <summary>
        /// Blank or null input returns null instead of throwing. The key is trimmed and passed
        /// through NormalizeRuleKey, then compared case-insensitively. For example, " Customs "
        /// becomes the GainOnDisposal key and returns that profile, while a key matching no profile
        /// returns null.
        /// </summary>
        public static QuickAccountContextProfile GetDefaultProfileByRuleKey(string ruleKey)
        {
            if (string.IsNullOrWhiteSpace(ruleKey))
                return null;

            var key = NormalizeRuleKey(ruleKey.Trim());
            return DefaultProfiles.FirstOrDefault(p =>
                string.Equals(p.RuleKey, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps the three alias keys (Fx, Customs, MaterialCustoms) onto the default profiles they
        /// share. Any other value is returned unchanged, including case and spacing.
        /// </summary>
        private static string NormalizeRuleKey(string ruleKey)
        {
            if (string.Equals(ruleKey, QuickAccountRuleKeys.Fx, StringComparison.OrdinalIgnoreCase))
                return QuickAccountRuleKeys.AccumulatedDepreciationExpense;

            if (string.Equals(ruleKey, QuickAccountRuleKeys.Customs, StringComparison.OrdinalIgnoreCase))
                return QuickAccountRuleKeys.GainOnDisposal;

            if (string.Equals(ruleKey, QuickAccountRuleKeys.MaterialCustoms, StringComparison.OrdinalIgnoreCase))
                return QuickAccountRuleKeys.LossOnDisposal;

            return ruleKey;
        }

        /// <summary>
        /// Only the AccumulatedDepreciationExpense key is rewritten, to Fx. ResolveProfile applies
        /// this just before querying the settings service, so that profile's settings are looked up
        /// under the Fx key.
        /// </summary>
        private static string NormalizeStoredRuleKey(string ruleKey)
        {
            if (string.Equals(ruleKey, QuickAccountRuleKeys.AccumulatedDepreciationExpense, StringComparison.OrdinalIgnoreCase))
                return QuickAccountRuleKeys.Fx;

            return ruleKey;
        }

        /// <summary>
        /// True only for the gain-on-disposal and loss-on-disposal keys; the comparison ignores
        /// case.
        /// </summary>
        public static bool HasCurrencyVariant(string ruleKey)
        {
            return string.Equals(ruleKey, QuickAccountRuleKeys.GainOnDisposal, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ruleKey, QuickAccountRuleKeys.LossOnDisposal, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Switches to a variant key only when both currency ids are positive and differ. For
        /// example, GainOnDisposal with currencyId 3 and baseCurrencyId 1 returns Customs, and
        /// LossOnDisposal returns MaterialCustoms. A null, zero or negative id, or a currency equal
        /// to the base, keeps the original key. A variant key still resolves to its base default
        /// profile through NormalizeRuleKey.
        /// </summary>
        public static string ApplyCurrencyVariant(string ruleKey, int? currencyId, int baseCurrencyId)
        {
            if (!HasCurrencyVariant(ruleKey))
                return ruleKey;

            if (!currencyId.HasValue || currencyId.Value <= 0 || baseCurrencyId <= 0 || currencyId.Value == baseCurrencyId)
                return ruleKey;

            if (string.Equals(ruleKey, QuickAccountRuleKeys.GainOnDisposal, StringComparison.OrdinalIgnoreCase))
                return QuickAccountRuleKeys.Customs;

            return QuickAccountRuleKeys.MaterialCustoms;
        }

        /// <summary>
        /// Matches on the profile's CategoryId exactly; returns null when no default has that
        /// category.
        /// </summary>
        public static QuickAccountContextProfile GetDefaultProfileByCategoryId(int categoryId)
        {
            return DefaultProfiles.FirstOrDefault(p => p.CategoryId == categoryId);
        }

        /// <summary>
        /// For a category with no default profile, returns a placeholder with an empty RuleKey and
        /// "not monetary" flags, without touching the settings service or the database. A known
        /// category goes through ResolveProfile, so it can throw when that rule is disabled.
        /// </summary>
        public static QuickAccountContextProfile ResolveForCategoryId(int categoryId)
        {
            var profile = GetDefaultProfileByCategoryId(categoryId);
            if (profile == null)
            {
                // The placeholder's labels are fixed display text. It keeps the requested
                // categoryId so callers can still show which category was asked for.
                return new QuickAccountContextProfile
                {
                    RuleKey = string.Empty,
                    CategoryId = categoryId,
                    CategoryName = "غير معروف",
                    RuleName = "غير معروف",
                    AccountType = "رئيسي",
                    DMType = Account.AccountDirection.مدين,
                    IsMonetary = false,
                    AllowRevaluation = false
                };
            }

            return ResolveProfile(profile.RuleKey);
        }

        /// <summary>
        /// Order matters. The key must match a default profile, or an ArgumentException is thrown.
        /// The settings schema is ensured before the service is queried. The result starts as a
        /// clone of the default, and database values are merged in only when the rule resolves to
        /// an account.
        /// </summary>
        public static QuickAccountContextProfile ResolveProfile(string ruleKey)
        {
            var defaultProfile = GetDefaultProfileByRuleKey(ruleKey);
            if (defaultProfile == null)
                throw new ArgumentException("سياق الحساب السريع غير موجود." + ruleKey, nameof(ruleKey));

            // Runs on every call, so each resolution, including each row of
            // GetQuickAccountProfilesTable, asks the settings service to ensure its schema.
            EnsureQuickAccountRules();

            var resolved = Clone(defaultProfile);
            // ruleKey cannot be null here, because GetDefaultProfileByRuleKey returned a profile.
            // An alias such as Customs is kept as the result's RuleKey, but a key that differs
            // only in case keeps the default's spelling.
            var requestedRuleKey = ruleKey.Trim();
            if (!string.Equals(requestedRuleKey, defaultProfile.RuleKey, StringComparison.OrdinalIgnoreCase))
                resolved.RuleKey = requestedRuleKey;

            // A rule key that differs only in case from the default keeps the default spelling, so
            // an AccumulatedDepreciationExpense request written in any case is sent to the service
            // as Fx.
            var canonicalRuleKey = NormalizeStoredRuleKey(resolved.RuleKey);
            var service = new RalveDor.AppForms.Settings.PostingAccountSettingsService();
            var resolution = service.GetRuleResolution(canonicalRuleKey, 0, null, false);
            // A rule that exists in settings but is switched off stops the caller with an
            // exception. A rule with no settings entry, or one that does not resolve to an
            // account, falls through to the unmodified defaults.
            if (resolution != null && resolution.Exists && !resolution.IsEnabled)
                throw new InvalidOperationException("حساب التشغيل السريع معطل: " + canonicalRuleKey + ". فعّله من تنفيذ قواعد الحسابات والأقسام قبل استخدامه.");
            if (resolution == null || !resolution.IsResolved)
                return resolved;

            // Fetch account row by pinned EffectiveAccountID
            using (DatabaseAccess db = new DatabaseAccess())
            {
                // When the pinned account id has no row, the clone is returned with default values
                // only.
                DataRow row = FetchChartAccountById(db, resolution.EffectiveAccountID);
                if (row != null)
                    MergeAccountRow(resolved, row);
            }

            return resolved;
        }

        /// <summary>
        /// Fetches a single Qrt_ChartAccount row by its primary key (AccountID).
        /// </summary>
        private static DataRow FetchChartAccountById(DatabaseAccess db, int chartAccountId)
        {
            // uas_family is selected only when the schema reports the column. MergeAccountRow
            // checks Columns.Contains, so either shape of the result table is accepted.
            string familyColumn = MelroliaSchemaContract.HasChartFamilyColumn(db)
                ? ", uas_family"
                : string.Empty;

            var tbl = new DataTable();
            db.GetData(
                "SELECT AccountID, parent_code, parent_id, parent_name, AccountCategoryID, accType, DMType, IsMonetary, AllowRevaluation" + familyColumn + " FROM Qrt_ChartAccount WHERE AccountID = @Id",
                new[]
                {
                    new MySqlParameter("@Id", MySqlDbType.Int32) { Value = chartAccountId }
                },
                tbl
            );
            // Only the first row is used; an empty result gives null.
            return tbl.Rows.Count > 0 ? tbl.Rows[0] : null;
        }

        /// <summary>
        /// Copies database values onto the profile in place. ParentAccountId takes the row's own
        /// AccountID. Code and name are always overwritten, while the other fields change only when
        /// the column is present and non-null.
        /// </summary>
        private static void MergeAccountRow(QuickAccountContextProfile profile, DataRow row)
        {
            profile.ParentAccountId = row["AccountID"] != DBNull.Value
                ? (int?)Convert.ToInt32(row["AccountID"])
                : null;

            profile.ParentAccountCode = Convert.ToString(row["parent_code"]) ?? profile.ParentAccountCode;
            profile.ParentAccountName = Convert.ToString(row["parent_name"]) ?? string.Empty;

            // A blank accType keeps the profile's default account type.
            if (row["accType"] != DBNull.Value && !string.IsNullOrWhiteSpace(Convert.ToString(row["accType"])))
            {
                profile.AccountType = Convert.ToString(row["accType"]);
            }

            if (row["DMType"] != DBNull.Value)
            {
                // The stored DMType is read as a byte and cast directly to the enum, so the
                // numeric values in the database must match the enum's members.
                profile.DMType = (Account.AccountDirection)Convert.ToByte(row["DMType"]);
            }

            if (row.Table.Columns.Contains("AccountCategoryID") &&
                row["AccountCategoryID"] != DBNull.Value)
            {
                profile.AccountCategoryId = Convert.ToInt32(row["AccountCategoryID"]);
            }

            // The flags can only be switched on by the row. A stored 0 leaves a default of true in
            // place, so FixedAssets stays monetary even if its account row says 0.
            if (row.Table.Columns.Contains("IsMonetary") &&
                row["IsMonetary"] != DBNull.Value &&
                Convert.ToInt64(row["IsMonetary"]) == 1)
            {
                profile.IsMonetary = true;
            }

            if (row.Table.Columns.Contains("AllowRevaluation") &&
                row["AllowRevaluation"] != DBNull.Value &&
                Convert.ToInt64(row["AllowRevaluation"]) == 1)
            {
                profile.AllowRevaluation = true;
            }

            if (row.Table.Columns.Contains("uas_family") && row["uas_family"] != DBNull.Value)
                profile.ParentUasFamily = Convert.ToString(row["uas_family"]);
        }

        /// <summary>
        /// Builds a grid-ready table with one row per default profile, in SortOrder order. Each row
        /// is fully resolved, so one disabled rule throws and aborts the whole table.
        /// </summary>
        public static DataTable GetQuickAccountProfilesTable(string onlyRuleKey = null)
        {
            EnsureQuickAccountRules();

            var outputTable = new DataTable();
            outputTable.Columns.Add("CategoryID", typeof(int));
            outputTable.Columns.Add("CategoryName", typeof(string));
            outputTable.Columns.Add("RuleKey", typeof(string));
            outputTable.Columns.Add("RuleName", typeof(string));
            outputTable.Columns.Add("AccountID", typeof(int));
            outputTable.Columns.Add("parent_code", typeof(string));
            outputTable.Columns.Add("parent_name", typeof(string));
            outputTable.Columns.Add("accType", typeof(string));
            outputTable.Columns.Add("DMType", typeof(byte));
            outputTable.Columns.Add("IsMonetary", typeof(bool));
            outputTable.Columns.Add("AllowRevaluation", typeof(bool));
            outputTable.Columns.Add("displayParent", typeof(string));
            outputTable.Columns.Add("SortOrder", typeof(int));

            IEnumerable<QuickAccountContextProfile> profiles = DefaultProfiles;
            // The filter compares against the default RuleKey values directly, without trimming or
            // alias mapping. An alias such as Fx therefore produces an empty table.
            if (!string.IsNullOrWhiteSpace(onlyRuleKey))
            {
                profiles = profiles.Where(p =>
                    string.Equals(p.RuleKey, onlyRuleKey, StringComparison.OrdinalIgnoreCase));
            }

            foreach (var profile in profiles.OrderBy(p => p.SortOrder))
            {
                var resolvedProfile = ResolveProfile(profile.RuleKey);
                var row = outputTable.NewRow();
                row["CategoryID"] = resolvedProfile.CategoryId;
                row["CategoryName"] = resolvedProfile.CategoryName;
                row["RuleKey"] = resolvedProfile.RuleKey;
                row["RuleName"] = resolvedProfile.RuleName;
                // A nullable id is boxed, and a missing account is stored as DBNull so the int
                // column accepts it.
                row["AccountID"] = (object)resolvedProfile.ParentAccountId ?? DBNull.Value;
                row["parent_code"] = resolvedProfile.ParentAccountCode ?? string.Empty;
                row["parent_name"] = resolvedProfile.ParentAccountName ?? string.Empty;
                row["accType"] = resolvedProfile.AccountType ?? "رئيسي";
                row["DMType"] = resolvedProfile.DMTypeByte;
                row["IsMonetary"] = resolvedProfile.IsMonetary;
                row["AllowRevaluation"] = resolvedProfile.AllowRevaluation;
                row["displayParent"] = BuildDisplayParent(resolvedProfile);
                row["SortOrder"] = resolvedProfile.SortOrder;
                outputTable.Rows.Add(row);
            }

            return outputTable;
        }

        /// <summary>
        /// Creates a new settings service on every call and delegates schema creation to it. Both
        /// ResolveProfile and GetQuickAccountProfilesTable call this first.
        /// </summary>
        public static void EnsureQuickAccountRules()
        {
            var service = new RalveDor.AppForms.Settings.PostingAccountSettingsService();
            service.EnsureSchema();
        }

        /// <summary>
        /// Returns "code: name" when both are present, for example "1201: Cash". It returns the
        /// code with a no-name marker when only the code exists, and a not-assigned marker when
        /// there is no code.
        /// </summary>
        private static string BuildDisplayParent(QuickAccountContextProfile profile)
        {
            if (!string.IsNullOrWhiteSpace(profile.ParentAccountCode) &&
                !string.IsNullOrWhiteSpace(profile.ParentAccountName))
            {
                return profile.ParentAccountCode + ": " + profile.ParentAccountName;
            }

            if (!string.IsNullOrWhiteSpace(profile.ParentAccountCode))
                return profile.ParentAccountCode + " (بدون اسم)";

            return "❌ لم يعين";
        }

        /// <summary>
        /// Copies every property into a new instance, so changes to the result, such as RuleKey or
        /// merged account data, never reach DefaultProfiles.
        /// </summary>
        private static QuickAccountContextProfile Clone(QuickAccountContextProfile source)
        {
            return new QuickAccountContextProfile
            {
                RuleKey = source.RuleKey,
                ModuleCode = source.ModuleCode,
                CategoryName = source.CategoryName,
                RuleName = source.RuleName,
                CategoryId = source.CategoryId,
                AccountCategoryId = source.AccountCategoryId,
                ParentAccountCode = source.ParentAccountCode,
                ParentAccountId = source.ParentAccountId,
                ParentAccountName = source.ParentAccountName,
                ParentUasFamily = source.ParentUasFamily,
                AccountType = source.AccountType,
                DMType = source.DMType,
                IsMonetary = source.IsMonetary,
                AllowRevaluation = source.AllowRevaluation,
                SortOrder = source.SortOrder,
                Notes = source.Notes
            };
        }
    }

    /// <summary>
    /// Centralises determination of the effective attachment root and per-year
    /// folder for document attachments.
    ///
    /// Precedence (highest first):
    ///   1. Configured attachment root setting (saved per user preference store).
    ///   2. Environment variable MELROLIA_ATTACHMENTS_ROOT — admin override.
    ///   3. %ProgramData%\Ralvedor\cache, %Public%\Ralvedor\cache,
    ///      %LocalAppData%\Ralvedor\cache, and finally %TEMP%\Ralvedor\cache.
    ///
    /// Per-year subfolder is appended so each calendar year gets an isolated directory.
    /// </summary>
    public static class DocumentAttachmentPathHelper
    {
        /// <summary>
        /// Preference-store key under which the chosen attachment root is saved.
        /// </summary>
        private const string ArchiveRootKey = "attachments_archive_root";

        private const string AttachmentRootEnvironmentVariable =
            "MELROLIA_ATTACHMENTS_ROOT";

        /// <summary>
        /// Folder name used under the root when no usable database name can be read.
        /// </summary>
        private const string DefaultDatabaseFolder = "default";

        /// <summary>
        /// Returns true only when this branch has an explicitly configured attachment root.
        /// This intentionally does NOT fall through to the fallback locations, otherwise
        /// the one-time setup prompt would never show.
        /// </summary>
        public static bool HasConfiguredAttachmentRoot()
        {
            // IsWritableDir creates the folder if it is missing and writes a probe file, so this
            // check can change the disk.
            string configured = GetConfiguredAttachmentRoot();
            return !string.IsNullOrWhiteSpace(configured) && IsWritableDir(configured);
        }

        public static string GetConfiguredAttachmentRoot()
        {
            // A blank stored value is reported as null, and a stored value is trimmed before it is
            // returned.
            string configured = UserDocumentPrintPreferenceStore.Get(ArchiveRootKey, string.Empty);
            return string.IsNullOrWhiteSpace(configured) ? null : configured.Trim();
        }

        public static string SetConfiguredAttachmentRoot(string rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
                throw new ArgumentException("مسار مجلد حفظ المستندات المرفقة فارغ.", nameof(rootPath));

            // The path is made absolute and checked for writability before it is saved. A path
            // that cannot be created or written throws and is never stored.
            string normalized = Path.GetFullPath(rootPath.Trim());
            EnsureWritableDirectory(normalized);
            UserDocumentPrintPreferenceStore.Set(ArchiveRootKey, normalized);
            return normalized;
        }

        public static string EnsureConfiguredAttachmentRoot(System.Windows.Forms.IWin32Window owner = null, bool forceAsk = false)
        {
            // With forceAsk the stored root is ignored, even when it is valid, so the user is
            // always shown the folder dialog.
            string configured = forceAsk ? null : GetConfiguredAttachmentRoot();
            if (!string.IsNullOrWhiteSpace(configured) && IsWritableDir(configured))
                return configured;

            if (forceAsk)
            {
                // configured is null in this branch, so the dialog suggests the stored root, or a
                // fallback root when that folder no longer exists.
                string picked = PromptForAttachmentRoot(owner, configured);
                if (string.IsNullOrWhiteSpace(picked))
                    throw new OperationCanceledException("لم يتم تحديد مجلد حفظ المستندات المرفقة.");

                return SetConfiguredAttachmentRoot(picked);
            }

            // Headless fallback (still caches so this prompt won't re-fire).
            string silent = ResolveFallbackAttachmentRoot();
            // The fallback is saved as the configured root. Later calls, and
            // HasConfiguredAttachmentRoot, then treat it as chosen as long as it stays writable.
            UserDocumentPrintPreferenceStore.Set(ArchiveRootKey, silent);
            return silent;
        }

        /// <summary>
        /// Shows a folder picker and returns the chosen path, or null when the dialog is not
        /// confirmed. It does not validate or save the choice.
        /// </summary>
        public static string PromptForAttachmentRoot(System.Windows.Forms.IWin32Window owner = null, string initialPath = null)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "اختر المجلد الرئيسي لحفظ المستندات المرفقة. سيتم إنشاء هيكل داخلي خاص بالنظام داخل ملف آمن يعتمد على اسم قاعدة البيانات.";
                dlg.ShowNewFolderButton = true;

                string suggested = !string.IsNullOrWhiteSpace(initialPath)
                    ? initialPath
                    : GetConfiguredAttachmentRoot();

                // A suggested folder that no longer exists is replaced by a fallback root.
                // Resolving that fallback can create directories even if the user then cancels.
                if (!string.IsNullOrWhiteSpace(suggested) && Directory.Exists(suggested))
                {
                    dlg.SelectedPath = suggested;
                }
                else
                {
                    dlg.SelectedPath = ResolveFallbackAttachmentRoot();
                }

                return dlg.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK
                    ? dlg.SelectedPath
                    : null;
            }
        }

        /// <summary>
        /// Cancelling the dialog does not clear anything. It returns the current writable root, or
        /// saves a silent fallback when there is none.
        /// </summary>
        public static string ChangeAttachmentRoot(System.Windows.Forms.IWin32Window owner = null)
        {
            string picked = PromptForAttachmentRoot(owner, GetConfiguredAttachmentRoot());
            if (string.IsNullOrWhiteSpace(picked))
                return EnsureConfiguredAttachmentRoot(owner, false);

            return SetConfiguredAttachmentRoot(picked);
        }

        public static string GetSystemAttachmentRoot()
        {
            // Never shows a dialog, because forceAsk is false and the no-root case takes the
            // silent fallback path.
            return EnsureConfiguredAttachmentRoot(null, false);
        }

        public static string GetCurrentSafeDatabaseFolder()
        {
            // Any failure reading settings or parsing the connection string is swallowed, and the
            // shared default folder is used.
            try
            {
                string connStr = global::App.AppSettingsStore.Default?.DbPath;
                if (!string.IsNullOrWhiteSpace(connStr))
                {
                    var builder = new MySqlConnectionStringBuilder(connStr, false);
                    // The database name is lowercased before sanitising, so "Shop:A" becomes the
                    // folder "shop_a". Blank names, "melrolia_sys" and any connection-string parse
                    // error all map to "default".
                    string dbName = (builder.Database ?? string.Empty).Trim().ToLowerInvariant();
                    if (!string.IsNullOrWhiteSpace(dbName) &&
                        !string.Equals(dbName, "melrolia_sys", StringComparison.OrdinalIgnoreCase))
                    {
                        return SanitizeName(dbName, DefaultDatabaseFolder);
                    }
                }
            }
            catch
            {
            }

            return DefaultDatabaseFolder;
        }

        /// <summary>
        /// Folder that stores a year's attachments:
        ///   {attachment root}\{database}\attachments\{yyyy}\
        /// </summary>
        public static string GetDatabaseCacheFolder(int year)
        {
            // The root can be created on demand here, so the first call may save a fallback root.
            string rootPath = EnsureConfiguredAttachmentRoot(null, false);

            // A year outside 1900 to 2200 is replaced by the current year; for example, year 50 is
            // stored under the current year's folder. The invariant culture keeps the folder name
            // in plain ASCII digits.
            string y = (year >= 1900 && year <= 2200 ? year : DateTime.Now.Year)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);

            string dir = Path.Combine(rootPath, GetCurrentSafeDatabaseFolder(), "attachments", y);
            EnsureDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Tries the candidate roots in order and returns the first writable one;
        /// falls back to a folder under %TEMP%.
        /// </summary>
        private static string ResolveFallbackAttachmentRoot()
        {
            // Candidates are tried lazily and in order, and the first that can be created and
            // written wins. The listed I/O, permission and path-format errors move on to the next
            // candidate, while other exception types propagate.
            foreach (string candidate in EnumerateCandidateRoots())
            {
                try
                {
                    EnsureWritableDirectory(candidate);
                    return candidate;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (System.Security.SecurityException)
                {
                }
                catch (ArgumentException)
                {
                }
                catch (NotSupportedException)
                {
                }
            }

            // Last resort — %TEMP% is writable for the current user.
            string fallback = Path.Combine(Path.GetTempPath(), "Ralvedor", "cache");
            // Unlike the candidates, this final check is not caught, so a temp folder that cannot
            // be written makes the whole resolution throw.
            EnsureWritableDirectory(fallback);
            return fallback;
        }

        /// <summary>
        /// An iterator that skips any location the environment cannot supply. The
        /// environment-variable root gets "cache" appended instead of being used as given.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> EnumerateCandidateRoots()
        {
            // (a) Admin override via environment variable.
            string env = Environment.GetEnvironmentVariable(AttachmentRootEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(env))
                yield return Path.Combine(env.Trim(), "cache");

            // (b) %ProgramData%\Ralvedor\cache — machine-wide.
            string pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrWhiteSpace(pd))
                yield return Path.Combine(pd, "Ralvedor", "cache");

            // (c) %Public%\Ralvedor\cache.
            string comdoc = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            if (!string.IsNullOrWhiteSpace(comdoc))
                yield return Path.Combine(comdoc, "Ralvedor", "cache");

            // (d) %LocalAppData%\Ralvedor\cache — per-user.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(local))
                yield return Path.Combine(local, "Ralvedor", "cache");
        }

        /// <summary>
        /// Creates the directory, then proves it is writable with a probe file. Failure is reported
        /// as UnauthorizedAccessException, which the fallback loop catches.
        /// </summary>
        private static void EnsureWritableDirectory(string path)
        {
            EnsureDirectory(path);
            if (!IsWritableDir(path))
                throw new UnauthorizedAccessException("المجلد غير قابل للكتابة: " + path);
        }

        /// <summary>
        /// Returns false instead of throwing for any failure, including a blank path, a folder that
        /// cannot be created, or a failed write or delete of the probe file.
        /// </summary>
        private static bool IsWritableDir(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return false;

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                // The probe name includes a fresh GUID in "N" format, so concurrent checks on the
                // same folder never write to the same file.
                string probe = Path.Combine(path,
                    ".melrolia_attachment_probe_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "Melrolia attachment writable check");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character, plus slashes and the colon, with an
        /// underscore, then trims spaces and trailing dots. For example, "a:b. " becomes "a_b",
        /// while "..." or blank input returns the fallback.
        /// </summary>
        private static string SanitizeName(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            foreach (char c in Path.GetInvalidFileNameChars())
                value = value.Replace(c, '_');
            value = value.Replace('/', '_').Replace('\\', '_').Replace(':', '_');
            // Windows silently trims trailing dots and spaces on directory
            // names. Trim it ourselves and never return an empty/dot-only name.
            value = value.Trim().TrimEnd('.', ' ');
            if (value.Length == 0 || value.Trim('.').Length == 0)
                return fallback;
            return value;
        }

        /// <summary>
        /// Returns a filesystem-safe folder name. UTF-8 (including Arabic) is
        /// preserved; only characters forbidden by Windows are replaced.
        /// </summary>
        public static string SafeFolderName(string value)
        {
            // Blank names and names that are only dots or spaces fall back to a fixed placeholder
            // folder name.
            return SanitizeName(value, "بدون_رقم");
        }

        /// <summary>
        /// Same as SafeFolderName but returns "بدون_مستند" for empty inputs.
        /// </summary>
        public static string SafeFileName(string value)
        {
            return SanitizeName(value, "بدون_مستند");
        }

        /// <summary>
        /// Ignores blank paths. An existing directory is left untouched, so repeated calls are
        /// harmless.
        /// </summary>
        public static void EnsureDirectory(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir))
                return;

            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches GB, and prints at most
        /// two decimals. For example, 1536 gives "1.5 KB", and 2 TB shows as "2048 GB". Negative
        /// values stay in bytes, and the decimal separator follows the current culture.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            double v = bytes;
            string[] units = { "B", "KB", "MB", "GB" };
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return string.Format("{0:0.##} {1}", v, units[i]);
        }
    }

}
