/*
 * Decides whether a given document form may open more than one window at a time. It checks the
 * form's type name against a fixed list and reads an on/off flag from the system_parameters table.
 * The flag is cached for 60 seconds under a lock. IsEnabled falls back to true when the database
 * is not applied, the value is absent or the read fails. SetEnabled writes the flag, records an
 * audit entry and refreshes the cache.
 */
using System;
using System.Collections.Generic;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    // Central policy for user-opened document windows. Control/tab forms stay singleton.
    public static class MelroliaMultiInstanceDocs
    {
        public const string SettingKey = "AllowMultiDocWindows";

        /// <summary>
        /// Runs before the class is first used, handing InvalidateCache to
        /// MelroliaDatabaseContext.Register under the setting key.
        /// </summary>
        static MelroliaMultiInstanceDocs()
        {
            MelroliaDatabaseContext.Register(SettingKey, InvalidateCache);
        }

        /// <summary>
        /// Matched against Type.Name only, with case-sensitive ordinal comparison, so the namespace
        /// is ignored.
        /// </summary>
        private static readonly HashSet<string> MultiInstanceFormNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "FormUserTransaction_NewDesign",
            "FormChartAccountTransaction_NewDesign",
            "FormBanker_HawalaEntry_NewDesign",
            "FormBanker_Expenses_NewDesign",
            "FormBanker_Entry_NewDesign",
            "FormMade_Invoice"
        };

        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Null means nothing is cached yet. It is only meaningful together with _cachedAtUtc.
        /// </summary>
        private static bool? _cached;
        private static DateTime _cachedAtUtc = DateTime.MinValue;
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Limits logging to the first failure in a run of failed reads. A successful read resets
        /// it.
        /// </summary>
        private static bool _readFailureLogged;

        public static void InvalidateCache()
        {
            lock (SyncRoot)
            {
                _cached = null;
                _cachedAtUtc = DateTime.MinValue;
            }
        }

        public static bool IsEnabled()
        {
            lock (SyncRoot)
            {
                // The lock is released before the database read, so two callers on an expired
                // cache may both query.
                if (_cached.HasValue && DateTime.UtcNow - _cachedAtUtc < CacheTtl)
                    return _cached.Value;
            }

            // True is kept when the database is not applied, the value is missing or NULL, or the
            // read throws.
            bool result = true;
            if (!DatabaseAccess.IsDatabaseApplied)
                return result;

            try
            {
                using (var db = new DatabaseAccess())
                {
                    EnsureSetting(db);
                    object val = db.ExecuteScalar(
                        "SELECT Setting_Value FROM system_parameters WHERE Setting_Key = @Key LIMIT 1;",
                        new MySqlParameter("@Key", MySqlDbType.VarChar) { Value = SettingKey });

                    if (val != null && val != DBNull.Value)
                        result = Convert.ToString(val).Trim() == "1";
                }

                _readFailureLogged = false;
            }
            catch (Exception ex)
            {
                if (!_readFailureLogged)
                {
                    _readFailureLogged = true;
                    MelroliaErrorHandling.TryLogException(
                        ex, MelroliaErrorCategory.Database,
                        operationName: "IsEnabled",
                        sourceForm: SettingKey, handlingAction: "ReadSetting");
                }
            }

            // The fallback after a failure is cached too, so a failing database is not queried
            // again for 60 seconds.
            lock (SyncRoot)
            {
                _cached = result;
                _cachedAtUtc = DateTime.UtcNow;
            }

            return result;
        }

        public static void SetEnabled(bool enabled, int userId)
        {
            using (var db = new DatabaseAccess())
            {
                EnsureSetting(db);
                db.RunSql(
                    "UPDATE system_parameters SET Setting_Value = @Value WHERE Setting_Key = @Key;",
                    new MySqlParameter("@Key", MySqlDbType.VarChar) { Value = SettingKey },
                    new MySqlParameter("@Value", MySqlDbType.VarChar) { Value = enabled ? "1" : "0" });

                var audit = new AuditTrailService(db);
                audit.Log(
                    "تغيير إعداد الشاشات المتعددة" + (enabled ? " (تمكين)" : " (تعطيل)"),
                    "تغيير إعداد النظام",
                    SettingKey,
                    enabled ? "تمكين" : "تعطيل",
                    userId);
            }
            // Reached only if the update and audit succeed. The next IsEnabled then returns the
            // new value without reading it back.
            lock (SyncRoot)
            {
                _cached = enabled;
                _cachedAtUtc = DateTime.UtcNow;
            }
        }

        public static bool AllowsMultiInstance(Type formType)
        {
            if (formType == null) return false;
            // The name check runs first, so forms not in the list never trigger a database read.
            return MultiInstanceFormNames.Contains(formType.Name) && IsEnabled();
        }

        public static bool IsMultiInstanceCandidate(Type formType)
        {
            return formType != null && MultiInstanceFormNames.Contains(formType.Name);
        }

        private static void EnsureSetting(DatabaseAccess db)
        {
        }
    }
}
