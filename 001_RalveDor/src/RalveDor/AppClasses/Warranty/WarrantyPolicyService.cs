/*
 * Decides which service-warranty policy and how many months apply to an inventory unit, and keeps
 * the policy catalogue, terms templates and unit/category policy links in MySQL. Resolve checks
 * IsEnabled, reads the unit's link row through LoadUnitLink, walks the cascade, and then looks the
 * policy up in the catalogue built by LoadPolicies. Three caches share the one Sync lock: the
 * schema flag, the whole policy map, and per-unit link entries, and the last two expire after
 * CacheTtl. PreloadUnits can fill the unit cache in one query before many Resolve calls. Save,
 * Delete and AssignToCategories clear every cache afterwards, and SetUnitPolicy drops one link
 * entry.
 */
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace RalveDor.AppClasses.Warranty
{
    /// <summary>
    /// Service-warranty policy engine. A warranty resolves to a policy per line with a
    /// deterministic cascade:
    ///     line override → itemsunit.WarrantyPolicyID → itemcategories.WarrantyPolicyID
    ///     → system default policy (only when itemsunit.WarrantyMonths is set).
    /// <para>
    /// Reads degrade gracefully when the warranty schema is not installed.
    /// </para>
    /// </summary>
    public static class WarrantyPolicyService
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string FormatPlain = nameof(FormatPlain);
        /// <summary>
        /// Guards every cache field. It is held only while reading or writing those fields and
        /// never across a database call, so two threads can both miss, both query, and the last
        /// writer's result stays.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Lifetime of policy-map and unit-link entries; IsFresh compares the UTC age of an entry
        /// against it.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Null means not yet probed. A completed probe's answer, true or false, is kept until
        /// InvalidateCache; a probe that throws leaves it null.
        /// </summary>
        private static bool? _hasSchema;

        /// <summary>
        /// Whole catalogue keyed by PolicyID; null or older than CacheTtl (by _policiesAt, in UTC)
        /// forces LoadPolicies to read the table again.
        /// </summary>
        private static Dictionary<int, WarrantyPolicy> _policies;
        private static DateTime _policiesAt;

        /// <summary>itemunit id → resolved unit/category policy links.</summary>
        private static readonly Dictionary<int, UnitLinkEntry> UnitLinkCache = new Dictionary<int, UnitLinkEntry>();

        /// <summary>
        /// Limits LogReadFailure to one logged non-schema read error between cache resets.
        /// </summary>
        private static bool _readFailureLogged;

        /// <summary>
        /// Base query with no WHERE clause; callers append one. IFNULL turns NULL links and months
        /// into 0, which Resolve reads as unset. The inner join to items drops units without an
        /// item row, while the left join keeps units whose category row is absent, with
        /// CategoryPolicyID 0.
        /// </summary>
        private const string UnitLinkSql = "\nSELECT iu.ItemUnitID,\n       IFNULL(iu.WarrantyPolicyID, 0) AS UnitPolicyID,\n       IFNULL(ic.WarrantyPolicyID, 0) AS CategoryPolicyID,\n       IFNULL(iu.WarrantyMonths, 0)   AS UnitMonths\n  FROM itemsunit iu\n  JOIN items i ON i.ItemID = iu.ItemID\n  LEFT JOIN itemcategories ic ON ic.CategoryID = i.CategoryID";

        static WarrantyPolicyService()
        {
            // Hands InvalidateCache to the database context under the name "WarrantyPolicy", so
            // code outside this class can reset these caches.
            DaqiqDatabaseContext.Register("WarrantyPolicy", InvalidateCache);
        }

        /// <summary>
        /// Resets all cached state, so the next call probes the schema again, reloads the
        /// catalogue, rereads unit links and may log one more read failure.
        /// </summary>
        public static void InvalidateCache()
        {
            lock (Sync)
            {
                _hasSchema = null;
                _policies = null;
                _policiesAt = DateTime.MinValue;
                UnitLinkCache.Clear();
                _readFailureLogged = false;
            }
        }

        #region Availability

        /// <summary>True once the warranty policy tables and columns are installed.</summary>
        public static bool HasSchema()
        {
            // Fast path: return the cached probe result without opening a connection.
            lock (Sync)
            {
                if (_hasSchema.HasValue) return _hasSchema.Value;
            }

            var found = false;
            try
            {
                using (var db = new DatabaseAccess())
                {
                    found = DaqiqSchemaContract.HasWarrantySchema(db);
                }
            }
            catch (Exception)
            {
                // Any probe failure, a lost connection included, reports "no schema" without
                // caching it, so the next call probes again.
                return false;
            }

            // Concurrent first calls may each probe; they store the same answer, so the last write
            // is harmless.
            lock (Sync) { _hasSchema = found; }
            return found;
        }

        public static bool IsEnabled()
        {
            // Checks run in this order: schema present, inventory and warehouses visible, stored
            // setting, then the business-type default.
            if (!HasSchema()) return false;
            if (!DaqiqBusinessTypeService.IsInventoryAndWarehousesVisible()) return false;

            var stored = DaqiqSettingsService.GetString(
                DaqiqServiceWarrantySettingsKeys.Enabled, null);

            // Accepts "1"/"true" and "0"/"false" after trimming, case-insensitively; for example "
            // TRUE " gives true. Any other text, such as "yes", is ignored and falls through to
            // the business-type default.
            if (!string.IsNullOrWhiteSpace(stored))
            {
                var value = stored.Trim();
                if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            }

            // No stored value → default to on only for business types that move goods.
            return DaqiqBusinessTypeService.SelectedTypes.Any(IsDefaultForBusinessType);
        }

        /// <summary>
        /// Pharmacy, Electronics and Comprehensive turn warranties on when no setting is stored;
        /// every other type leaves them off.
        /// </summary>
        public static bool IsDefaultForBusinessType(DaqiqBusinessType type)
        {
            switch (type)
            {
                case DaqiqBusinessType.Pharmacy:
                case DaqiqBusinessType.Electronics:
                case DaqiqBusinessType.Comprehensive:
                    return true;
                default:
                    return false;
            }
        }

        public static int DefaultPolicyID
        {
            get
            {
                // Reads the setting with 1 as fallback; a stored 0 or negative value also becomes
                // 1, so the result is always positive.
                var value = DaqiqSettingsService.GetInt(DaqiqServiceWarrantySettingsKeys.DefaultPolicyID, 1);
                return value > 0 ? value : 1;
            }
        }

        #endregion

        #region Resolution

        /// <summary>
        /// Resolves the policy for one inventory unit. <paramref name="policyOverrideId"/>
        /// short-circuits the cascade (caller passed a per-line override);
        /// <paramref name="monthsOverride"/> beats the policy's own duration.
        /// Returns null when no policy applies, the resolved policy is missing or inactive,
        /// or no positive duration can be found.
        /// </summary>
        public static ResolvedWarrantyPolicy Resolve(int itemUnitId,
            int policyOverrideId = 0, int monthsOverride = 0)
        {
            // A negative monthsOverride rejects the call, while 0 means "no override".
            if (itemUnitId <= 0 || monthsOverride < 0 || !IsEnabled()) return null;

            // Null here means the link read threw. A unit with no matching row comes back as an
            // all-zero entry and ends at the final else of the cascade.
            var link = LoadUnitLink(itemUnitId);
            if (link == null) return null;

            int policyId;
            WarrantyPolicySource source;
            // The first positive id wins. Example: override 0, unit policy 0, category policy 4
            // gives policy 4 with source Category.
            if (policyOverrideId > 0)
            {
                policyId = policyOverrideId;
                source = WarrantyPolicySource.LineOverride;
            }
            else if (link.UnitPolicyID > 0)
            {
                policyId = link.UnitPolicyID;
                source = WarrantyPolicySource.Unit;
            }
            else if (link.CategoryPolicyID > 0)
            {
                policyId = link.CategoryPolicyID;
                source = WarrantyPolicySource.Category;
            }
            else if (link.UnitMonths > 0)
            {
                policyId = DefaultPolicyID;
                source = WarrantyPolicySource.DefaultPolicy;
            }
            else
            {
                return null;
            }

            var policy = GetPolicy(policyId);
            // A missing or inactive policy ends resolution; the cascade does not fall back to the
            // next level. For example, an inactive unit policy returns null even if the category
            // has an active one.
            if (policy == null || !policy.IsActive) return null;

            // Months precedence is override, then the policy's duration, then the unit's months.
            // Example: no override, DurationMonths 0, UnitMonths 12 gives 12; DurationMonths 24
            // with UnitMonths 12 gives 24.
            var months = monthsOverride > 0
                ? monthsOverride
                : policy.DurationMonths > 0 ? policy.DurationMonths : link.UnitMonths;

            if (months <= 0) return null;

            // Parts and labor months of zero or null both become null in the result.
            return new ResolvedWarrantyPolicy
            {
                PolicyID = policy.PolicyID,
                PolicyName = policy.Name,
                WarrantyType = policy.WarrantyType,
                Provider = policy.Provider,
                Source = source,
                Months = months,
                PartsMonths = policy.PartsMonths > 0 ? policy.PartsMonths : (int?)null,
                LaborMonths = policy.LaborMonths > 0 ? policy.LaborMonths : (int?)null,
                StartTrigger = policy.StartTrigger,
                TermsTemplateID = policy.TermsTemplateID,
                PrintTermsOnInvoice = policy.PrintTermsOnInvoice,
                PrintCertificate = policy.PrintCertificate,
                RequireSerial = policy.RequireSerial,
            };
        }

        /// <summary>Bulk-resolves links for many units in one query (invoice scanning path).</summary>
        public static void PreloadUnits(IEnumerable<int> itemUnitIds)
        {
            // A null id sequence or disabled warranties make this a no-op.
            if (itemUnitIds == null || !IsEnabled()) return;

            var missing = new List<int>();
            lock (Sync)
            {
                foreach (var id in itemUnitIds)
                {
                    // Skips non-positive and repeated ids, so each id is queried once.
                    if (id <= 0 || missing.Contains(id)) continue;
                    UnitLinkEntry cached;
                    // Only ids with no entry or a stale entry are fetched.
                    if (!UnitLinkCache.TryGetValue(id, out cached) || !IsFresh(cached.At))
                        missing.Add(id);
                }
            }

            if (missing.Count == 0) return;

            try
            {
                // The ids are integers formatted with the invariant culture and placed directly
                // into the IN list.
                var inList = string.Join(",", missing.Select(id => id.ToString(CultureInfo.InvariantCulture)));

                DataTable rows;
                using (var db = new DatabaseAccess())
                {
                    rows = db.GetData(UnitLinkSql + " WHERE iu.ItemUnitID IN (" + inList + ")");
                }

                // One timestamp is used for the whole batch, so these entries expire together.
                var now = DateTime.UtcNow;
                lock (Sync)
                {
                    // Ids that return no row, such as units without an item row, stay uncached,
                    // and Resolve later looks each of them up on its own.
                    foreach (DataRow row in rows.Rows)
                    {
                        UnitLinkCache[ToInt(row["ItemUnitID"])] = new UnitLinkEntry
                        {
                            UnitPolicyID = ToInt(row["UnitPolicyID"]),
                            CategoryPolicyID = ToInt(row["CategoryPolicyID"]),
                            UnitMonths = ToInt(row["UnitMonths"]),
                            At = now,
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the cache is left as it was and Resolve falls back to single-unit
                // reads.
                LogReadFailure(ex, "Preload item warranty policies");
            }
        }

        /// <summary>
        /// Returns a fresh cached entry if there is one; otherwise it queries one unit and caches
        /// the result. A unit with no row is cached as all zeros, so repeated lookups skip the
        /// database until the entry expires. A read that throws returns null and caches nothing.
        /// </summary>
        private static UnitLinkEntry LoadUnitLink(int itemUnitId)
        {
            lock (Sync)
            {
                UnitLinkEntry cached;
                if (UnitLinkCache.TryGetValue(itemUnitId, out cached) && IsFresh(cached.At))
                    return cached;
            }

            // The timestamp is taken before the query, so the entry's age counts from the start of
            // the read.
            var link = new UnitLinkEntry { At = DateTime.UtcNow };
            try
            {
                using (var db = new DatabaseAccess())
                {
                    var rows = db.GetData(UnitLinkSql + " WHERE iu.ItemUnitID = @id",
                        new MySqlParameter("@id", MySqlDbType.Int32) { Value = itemUnitId });
                    if (rows != null && rows.Rows.Count > 0)
                    {
                        link.UnitPolicyID = ToInt(rows.Rows[0]["UnitPolicyID"]);
                        link.CategoryPolicyID = ToInt(rows.Rows[0]["CategoryPolicyID"]);
                        link.UnitMonths = ToInt(rows.Rows[0]["UnitMonths"]);
                    }
                }
            }
            catch (Exception ex)
            {
                LogReadFailure(ex, "Resolve item warranty policy");
                return null;
            }

            lock (Sync) { UnitLinkCache[itemUnitId] = link; }
            return link;
        }

        #endregion

        #region Policy catalogue

        /// <summary>
        /// Returns a new list sorted by name in the current culture; the WarrantyPolicy objects are
        /// the cached instances. With activeOnly false, inactive policies are included.
        /// </summary>
        public static List<WarrantyPolicy> GetAll(bool activeOnly = false)
        {
            var all = LoadPolicies();
            var result = all.Values.Where(p => !activeOnly || p.IsActive).ToList();
            result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return result;
        }

        public static WarrantyPolicy GetPolicy(int policyId)
        {
            // Non-positive ids return null without touching the cache.
            if (policyId <= 0) return null;
            var all = LoadPolicies();
            WarrantyPolicy policy;
            return all.TryGetValue(policyId, out policy) ? policy : null;
        }

        /// <summary>
        /// Returns the cached map while it is fresh; otherwise it rebuilds the map from
        /// warranty_policy and stores it with the current UTC time.
        /// </summary>
        private static Dictionary<int, WarrantyPolicy> LoadPolicies()
        {
            lock (Sync)
            {
                if (_policies != null && IsFresh(_policiesAt)) return _policies;
            }

            var map = new Dictionary<int, WarrantyPolicy>();
            // Without the schema an empty map is cached for CacheTtl, so callers see no policies
            // and no query runs until it expires or the cache is reset.
            if (!HasSchema())
            {
                lock (Sync) { _policies = map; _policiesAt = DateTime.UtcNow; }
                return map;
            }

            try
            {
                DataTable rows;
                using (var db = new DatabaseAccess())
                {
                    rows = db.GetData("SELECT * FROM warranty_policy");
                }

                foreach (DataRow row in rows.Rows)
                {
                    // WarrantyType 2 maps to Extended and Provider 2 maps to ThirdParty; any other
                    // stored value maps to Standard and Manufacturer. Nullable columns keep null,
                    // and missing flags read as false.
                    var policy = new WarrantyPolicy
                    {
                        PolicyID = ToInt(row["PolicyID"]),
                        PolicyCode = ToText(row["PolicyCode"]),
                        Name = ToText(row["Name"]),
                        WarrantyType = ToInt(row["WarrantyType"]) == 2
                            ? WarrantyTypeKind.Extended
                            : WarrantyTypeKind.Standard,
                        Provider = ToInt(row["Provider"]) == 2
                            ? WarrantyProviderKind.ThirdParty
                            : WarrantyProviderKind.Manufacturer,
                        DurationMonths = ToInt(row["DurationMonths"]),
                        PartsMonths = ToNullableInt(row["PartsMonths"]),
                        LaborMonths = ToNullableInt(row["LaborMonths"]),
                        StartTrigger = ParseStartTrigger(ToInt(row["StartTrigger"])),
                        TermsTemplateID = ToNullableInt(row["TermsTemplateID"]),
                        PrintTermsOnInvoice = ToBool(row["PrintTermsOnInvoice"]),
                        PrintCertificate = ToBool(row["PrintCertificate"]),
                        RequireSerial = ToBool(row["RequireSerial"]),
                        ProvisionRatePercent = ToNullableDecimal(row["ProvisionRatePercent"]),
                        IsActive = ToBool(row["IsActive"]),
                        Notes = ToText(row["Notes"]),
                    };
                    map[policy.PolicyID] = policy;
                }
            }
            catch (Exception ex)
            {
                // After a read error, the rows mapped before the exception are still cached below
                // for the full CacheTtl.
                LogReadFailure(ex, "Read warranty policies");
            }

            lock (Sync)
            {
                _policies = map;
                _policiesAt = DateTime.UtcNow;
            }

            return map;
        }

        /// <summary>term_templates rows for the policy combo.</summary>
        public static List<KeyValuePair<int, string>> GetTermsTemplates()
        {
            // Not cached: every call reads term_templates again and returns the rows ordered by
            // name. Without the schema, or on a read error, the list is empty.
            var list = new List<KeyValuePair<int, string>>();
            if (!HasSchema()) return list;

            try
            {
                DataTable rows;
                using (var db = new DatabaseAccess())
                {
                    rows = db.GetData("SELECT TermsTemplateID, Name FROM term_templates ORDER BY Name");
                }

                foreach (DataRow row in rows.Rows)
                {
                    list.Add(new KeyValuePair<int, string>(ToInt(row["TermsTemplateID"]), ToText(row["Name"])));
                }
            }
            catch (Exception ex)
            {
                LogReadFailure(ex, "Read warranty term templates");
            }

            return list;
        }

        /// <summary>
        /// Loads the editable body of one terms template. Returns <see cref="string.Empty"/>
        /// for an unknown template so the editor still opens on a blank canvas.
        /// <paramref name="format"/> is set to the stored format (defaults to html when
        /// the stored format is blank).
        /// </summary>
        public static string GetTermsTemplateBody(int templateId, out string format)
        {
            // Set before any return, so the out value is "html" on every early exit and on error.
            format = "html";
            if (templateId <= 0 || !HasSchema()) return string.Empty;

            try
            {
                DataTable rows;
                using (var db = new DatabaseAccess())
                {
                    rows = db.GetData(
                        "SELECT BodyHtml, `Format` FROM term_templates WHERE TermsTemplateID = @id",
                        new MySqlParameter("@id", MySqlDbType.Int32) { Value = templateId });
                }

                // An unknown id gives an empty body and leaves the format as "html".
                if (rows.Rows.Count == 0) return string.Empty;
                var storedFormat = ToText(rows.Rows[0]["Format"]);
                if (!string.IsNullOrWhiteSpace(storedFormat)) format = storedFormat;
                return ToText(rows.Rows[0]["BodyHtml"]);
            }
            catch (Exception ex)
            {
                LogReadFailure(ex, "Read warranty terms template body");
                return string.Empty;
            }
        }

        /// <summary>Saves an edited template body. No-op for a non-positive template id.</summary>
        public static void SaveTermsTemplateBody(int templateId, string body)
        {
            // A non-positive id returns silently, but a missing schema throws.
            if (templateId <= 0) return;
            if (!HasSchema()) throw new InvalidOperationException("جداول الكفالة غير مثبتة.");

            using (var db = new DatabaseAccess())
            {
                var affected = db.ExecuteNonQuery(
                    "UPDATE term_templates SET BodyHtml = @body WHERE TermsTemplateID = @id",
                    new MySqlParameter("@body", MySqlDbType.Text) { Value = body ?? string.Empty },
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = templateId });

                // Zero affected rows, for example because no template has this id, is reported as
                // an exception rather than ignored.
                if (affected == 0) throw new InvalidOperationException("تعذر حفظ شروط الكفالة المحددة.");
            }
        }

        /// <summary>Creates a new terms template row and returns its id.</summary>
        public static int CreateTermsTemplate(string name, string body)
        {
            if (!HasSchema()) throw new InvalidOperationException("جداول الكفالة غير مثبتة.");

            // A blank or null name is replaced by a fixed default label after trimming.
            var trimmedName = (name ?? string.Empty).Trim();
            if (trimmedName.Length == 0) trimmedName = "قالب شروط كفالة";

            using (var db = new DatabaseAccess())
            {
                // The Code value is "WAR_" plus the local time to the millisecond, and the
                // returned id is narrowed to int.
                var id = db.ExecuteInsertGetId(
                    "INSERT INTO term_templates (Code, Name, BodyHtml) VALUES (@code, @name, @body)",
                    new[] {
                    new MySqlParameter("@code", MySqlDbType.VarChar) { Value = "WAR_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) },
                    new MySqlParameter("@name", MySqlDbType.VarChar) { Value = trimmedName },
                    new MySqlParameter("@body", MySqlDbType.Text) { Value = body ?? string.Empty } });

                return (int)id;
            }
        }

        /// <summary>Inserts or updates one policy (PolicyCode auto-generated when blank). Returns the policy id.</summary>
        public static int Save(WarrantyPolicy policy)
        {
            if (policy == null) throw new ArgumentNullException("policy");
            if (!HasSchema()) throw new InvalidOperationException("جداول الكفالة غير مثبتة.");

            // Validation runs before any database work: the name must not be blank, each month
            // count must be 0 to 1200, and the provision rate 0 to 100.
            var name = (policy.Name ?? string.Empty).Trim();
            if (name.Length == 0) throw new InvalidOperationException("اسم سياسة الكفالة مطلوب.");
            if (policy.DurationMonths < 0 || policy.DurationMonths > 1200)
                throw new InvalidOperationException("مدة الكفالة بالأشهر غير صحيحة.");
            if (policy.PartsMonths.HasValue && (policy.PartsMonths.Value < 0 || policy.PartsMonths.Value > 1200))
                throw new InvalidOperationException("مدة كفالة القطع غير صحيحة.");
            if (policy.LaborMonths.HasValue && (policy.LaborMonths.Value < 0 || policy.LaborMonths.Value > 1200))
                throw new InvalidOperationException("مدة كفالة العمالة غير صحيحة.");
            if (policy.ProvisionRatePercent.HasValue
                && (policy.ProvisionRatePercent.Value < 0 || policy.ProvisionRatePercent.Value > 100))
                throw new InvalidOperationException("نسبة التحويط يجب أن تكون بين 0 و 100.");

            var code = (policy.PolicyCode ?? string.Empty).Trim();
            // A blank code is replaced by a timestamp code from GenerateCode.
            if (code.Length == 0) code = GenerateCode(name);

            // Through NullableToDb, a parts or labor value of 0 is stored as NULL, the same as
            // unset. A non-positive TermsTemplateID and a null rate are also stored as NULL.
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@code", MySqlDbType.VarChar) { Value = code },
                new MySqlParameter("@name", MySqlDbType.VarChar) { Value = name },
                new MySqlParameter("@warrantyType", MySqlDbType.Int16) { Value = (int)policy.WarrantyType },
                new MySqlParameter("@provider", MySqlDbType.Int16) { Value = (int)policy.Provider },
                new MySqlParameter("@duration", MySqlDbType.Int32) { Value = policy.DurationMonths },
                new MySqlParameter("@partsMonths", MySqlDbType.Int32) { Value = NullableToDb(policy.PartsMonths) },
                new MySqlParameter("@laborMonths", MySqlDbType.Int32) { Value = NullableToDb(policy.LaborMonths) },
                new MySqlParameter("@startTrigger", MySqlDbType.Int16) { Value = (int)policy.StartTrigger },
                new MySqlParameter("@termsId", MySqlDbType.Int32) { Value = policy.TermsTemplateID.HasValue && policy.TermsTemplateID.Value > 0 ? policy.TermsTemplateID.Value : (object)DBNull.Value },
                new MySqlParameter("@printTerms", MySqlDbType.Bit) { Value = policy.PrintTermsOnInvoice },
                new MySqlParameter("@printCert", MySqlDbType.Bit) { Value = policy.PrintCertificate },
                new MySqlParameter("@requireSerial", MySqlDbType.Bit) { Value = policy.RequireSerial },
                new MySqlParameter("@rate", MySqlDbType.Decimal) { Value = policy.ProvisionRatePercent.HasValue ? (object)policy.ProvisionRatePercent.Value : DBNull.Value },
                new MySqlParameter("@isActive", MySqlDbType.Bit) { Value = policy.IsActive },
                new MySqlParameter("@notes", MySqlDbType.VarChar) { Value = (policy.Notes ?? string.Empty).Trim() },
            };

            var result = policy.PolicyID;
            using (var db = new DatabaseAccess())
            {
                // A positive PolicyID updates that row; zero or negative inserts a new row and
                // returns the new id.
                if (result > 0)
                {
                    // @id is added only for the update, so the insert's parameter list matches its
                    // fifteen placeholders.
                    parameters.Add(new MySqlParameter("@id", MySqlDbType.Int32) { Value = result });
                    db.ExecuteNonQuery(
                        "UPDATE warranty_policy SET PolicyCode = @code, Name = @name, WarrantyType = @warrantyType, Provider = @provider, DurationMonths = @duration, PartsMonths = @partsMonths, LaborMonths = @laborMonths, StartTrigger = @startTrigger, TermsTemplateID = @termsId, PrintTermsOnInvoice = @printTerms, PrintCertificate = @printCert, RequireSerial = @requireSerial, ProvisionRatePercent = @rate, IsActive = @isActive, Notes = @notes WHERE PolicyID = @id",
                        parameters.ToArray());
                }
                else
                {
                    result = (int)db.ExecuteInsertGetId(
                        "INSERT INTO warranty_policy (PolicyCode, Name, WarrantyType, Provider, DurationMonths, PartsMonths, LaborMonths, StartTrigger, TermsTemplateID, PrintTermsOnInvoice, PrintCertificate, RequireSerial, ProvisionRatePercent, IsActive, Notes) VALUES (@code, @name, @warrantyType, @provider, @duration, @partsMonths, @laborMonths, @startTrigger, @termsId, @printTerms, @printCert, @requireSerial, @rate, @isActive, @notes)",
                        parameters.ToArray());
                }
            }

            // Clears every cache because edited policies change what Resolve and GetPolicy return.
            InvalidateCache();
            return result;
        }

        public static void Delete(int policyId)
        {
            if (policyId <= 0) return;
            if (!HasSchema()) return; // schema absent → nothing can be deleted
            // The current default policy cannot be deleted, since the cascade's last step points
            // to it.
            if (policyId == DefaultPolicyID)
                throw new InvalidOperationException("لا يمكن حذف السياسة الافتراضية المستخدمة للكفالة. غيّر الإعداد أولاً.");

            using (var db = new DatabaseAccess())
            {
                // Deletion is refused while any unit or category still points at the policy; the
                // exception message includes the count found. Unit references are checked before
                // category references.
                var unitRefs = ToLong(db.ExecuteScalar(
                    "SELECT COUNT(*) FROM itemsunit WHERE WarrantyPolicyID = @id",
                    new MySqlParameter("@id", policyId)));
                if (unitRefs > 0)
                    throw new InvalidOperationException(
                        "لا يمكن حذف السياسة لأنها مرتبطة بـ " + unitRefs.ToString(CultureInfo.InvariantCulture) +
                        " من وحدات المخزون. انقل الوحدات أولاً أو عطّل السياسة.");

                var categoryRefs = ToLong(db.ExecuteScalar(
                    "SELECT COUNT(*) FROM itemcategories WHERE WarrantyPolicyID = @id",
                    new MySqlParameter("@id", policyId)));
                if (categoryRefs > 0)
                    throw new InvalidOperationException(
                        "لا يمكن حذف السياسة لأنها مرتبطة بـ " + categoryRefs.ToString(CultureInfo.InvariantCulture) +
                        " من أصناف البضاعة.");

                db.ExecuteNonQuery(
                    "DELETE FROM warranty_policy WHERE PolicyID = @id",
                    new MySqlParameter("@id", policyId));
            }

            // Runs only after a successful delete; any refusal above throws before it.
            InvalidateCache();
        }

        #endregion

        #region Unit / category assignment

        /// <summary>itemunit id → WarrantyPolicyID (0 when unset) for one item's units.</summary>
        public static Dictionary<int, int> GetUnitPolicies(int itemId)
        {
            // A non-positive item id or a missing schema returns an empty map. Unset links appear
            // as 0 through IFNULL.
            var map = new Dictionary<int, int>();
            if (itemId <= 0 || !HasSchema()) return map;

            try
            {
                DataTable rows;
                using (var db = new DatabaseAccess())
                {
                    rows = db.GetData(
                        "SELECT ItemUnitID, IFNULL(WarrantyPolicyID, 0) AS WarrantyPolicyID FROM itemsunit WHERE ItemID = @itemId ORDER BY ItemUnitID",
                        new MySqlParameter("@itemId", itemId));
                }

                foreach (DataRow row in rows.Rows)
                    map[ToInt(row["ItemUnitID"])] = ToInt(row["WarrantyPolicyID"]);
            }
            catch (Exception ex)
            {
                LogReadFailure(ex, "Read unit warranty policies");
            }

            return map;
        }

        public static void SetUnitPolicy(int itemUnitId, int policyId)
        {
            // A non-positive unit id is ignored silently.
            if (itemUnitId <= 0) return;
            if (!HasSchema()) throw new InvalidOperationException("جداول الكفالة غير مثبتة.");

            using (var db = new DatabaseAccess())
            {
                // A policyId of 0 or less clears the link by storing NULL.
                db.ExecuteNonQuery(
                    "UPDATE itemsunit SET WarrantyPolicyID = @pid WHERE ItemUnitID = @id",
                    new MySqlParameter("@pid", policyId > 0 ? (object)policyId : DBNull.Value),
                    new MySqlParameter("@id", itemUnitId));
            }

            // Only this unit's link entry is dropped; the policy map is kept because policies
            // themselves did not change.
            lock (Sync) { UnitLinkCache.Remove(itemUnitId); }
        }

        /// <summary>(category id, name, WarrantyPolicyID — 0 when unset) for every category.</summary>
        public static List<Tuple<int, string, int>> GetCategoriesWithPolicy()
        {
            // Each tuple holds category id, name and policy id, with 0 for no policy; the list is
            // empty when the schema is missing or the read fails.
            var list = new List<Tuple<int, string, int>>();
            if (!HasSchema()) return list;

            try
            {
                DataTable rows;
                using (var db = new DatabaseAccess())
                {
                    rows = db.GetData(
                        "SELECT CategoryID, Name, IFNULL(WarrantyPolicyID, 0) AS WarrantyPolicyID FROM itemcategories ORDER BY Name");
                }

                foreach (DataRow row in rows.Rows)
                {
                    list.Add(Tuple.Create(ToInt(row["CategoryID"]), ToText(row["Name"]), ToInt(row["WarrantyPolicyID"])));
                }
            }
            catch (Exception ex)
            {
                LogReadFailure(ex, "Read category warranty policies");
            }

            return list;
        }

        public static int AssignToCategories(int policyId, IEnumerable<int> categoryIds)
        {
            if (categoryIds == null) return 0;
            if (!HasSchema()) throw new InvalidOperationException("جداول الكفالة غير مثبتة.");

            // Example: ids [3, 3, -1, 7] become the IN list "3,7".
            var ids = categoryIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0) return 0;

            var inList = string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            int affected;
            using (var db = new DatabaseAccess())
            {
                affected = db.ExecuteNonQuery(
                    "UPDATE itemcategories SET WarrantyPolicyID = @pid WHERE CategoryID IN (" + inList + ")",
                    new MySqlParameter("@pid", policyId > 0 ? (object)policyId : DBNull.Value));
            }

            // A full reset is needed because a category change affects the cached links of every
            // unit in those categories.
            InvalidateCache();
            return affected;
        }

        #endregion

        #region Helpers

        /// <summary>Expiry date for a warranty that starts at <paramref name="start"/>.</summary>
        public static DateTime AddWarrantyMonths(DateTime start, int months)
        {
            // The time of day is dropped and negative months count as 0. AddMonths clamps to the
            // month's last day, so 31 January plus 1 month gives the end of February.
            return start.Date.AddMonths(Math.Max(0, months));
        }

        public static string DescribeStartTrigger(WarrantyStartTrigger trigger)
        {
            // Delivery and Installation get their own labels; Invoice and any other value share
            // the invoice-date label.
            switch (trigger)
            {
                case WarrantyStartTrigger.Delivery:
                    return "من تاريخ التسليم";
                case WarrantyStartTrigger.Installation:
                    return "من تاريخ التركيب";
                default:
                    return "من تاريخ الفاتورة";
            }
        }

        private static WarrantyStartTrigger ParseStartTrigger(int value)
        {
            // Stored 2 is Delivery and 3 is Installation; any other value, null included (read as
            // 0), is Invoice.
            switch (value)
            {
                case 2: return WarrantyStartTrigger.Delivery;
                case 3: return WarrantyStartTrigger.Installation;
                default: return WarrantyStartTrigger.Invoice;
            }
        }

        private static string GenerateCode(string name)
        {
            // The code is "WP-" plus the local time to the millisecond.
            return "WP-" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        }

        private static object NullableToDb(int? value)
        {
            // Both null and non-positive values become DBNull, so 0 months is never stored.
            return value.HasValue && value.Value > 0 ? (object)value.Value : DBNull.Value;
        }

        private static bool IsFresh(DateTime loadedAt) => DateTime.UtcNow - loadedAt < CacheTtl;

        private static void LogReadFailure(Exception ex, string context)
        {
            // Missing-schema errors are never logged. Any other error is logged only if none has
            // been since the last InvalidateCache, and an error while logging is swallowed so
            // reads still return their fallback.
            if (IsMissingSchemaError(ex)) return;

            lock (Sync)
            {
                if (_readFailureLogged) return;
                _readFailureLogged = true;
            }

            try
            {
                DaqiqErrorHandling.TryLogException(ex,
                    DaqiqErrorCategory.Database, context,
                    null, "WarrantyPolicy", "Read", null, null, null, DaqiqErrorSeverity.Error);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// True when any exception in the InnerException chain is a MySqlException carrying either
        /// of the two error numbers checked here.
        /// </summary>
        internal static bool IsMissingSchemaError(Exception ex)
        {
            // DatabaseAccess wraps provider errors in another exception, so walk the chain.
            for (var current = ex; current != null; current = current.InnerException)
            {
                var sql = current as MySqlException;
                if (sql != null && (sql.Number == 1146 || sql.Number == 1054)) return true;
            }

            return false;
        }

        internal static int ToInt(object value)
        {
            // Null, DBNull and any value Convert cannot turn into an int all become 0.
            if (value == null || value == DBNull.Value) return 0;
            try { return Convert.ToInt32(value); } catch (Exception) { return 0; }
        }

        internal static long ToLong(object value)
        {
            if (value == null || value == DBNull.Value) return 0L;
            try { return Convert.ToInt64(value); } catch (Exception) { return 0L; }
        }

        internal static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            try { return Convert.ToDecimal(value); } catch (Exception) { return 0m; }
        }

        internal static string ToText(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
        }

        internal static bool ToBool(object value)
        {
            // Byte arrays are read from their first byte, so {1} is true and an empty array is
            // false. Other values are true when they convert to a non-zero integer, and a value
            // that cannot convert is false.
            if (value == null || value == DBNull.Value) return false;
            if (value is bool) return (bool)value;
            var bytes = value as byte[];
            if (bytes != null) return bytes.Length > 0 && bytes[0] != 0;
            try { return Convert.ToInt64(value) != 0; } catch (Exception) { return false; }
        }

        internal static int? ToNullableInt(object value)
        {
            // Unlike ToInt, this keeps the difference between a NULL column (null) and a stored 0.
            if (value == null || value == DBNull.Value) return null;
            try { return Convert.ToInt32(value); } catch (Exception) { return null; }
        }

        internal static decimal? ToNullableDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            try { return Convert.ToDecimal(value); } catch (Exception) { return null; }
        }

        internal static DateTime? ToNullableDateTime(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            try { return Convert.ToDateTime(value); } catch (Exception) { return null; }
        }

        /// <summary>
        /// Cached link row for one unit. Zero ids and months mean unset, and At is the UTC time
        /// that IsFresh checks.
        /// </summary>
        private sealed class UnitLinkEntry
        {
            public int UnitPolicyID;
            public int CategoryPolicyID;
            public int UnitMonths;
            public DateTime At;
        }

        #endregion
    }
}
