/*
 * Keeps the current MySQL target as a lowercase server#port/database key and keeps a counter that
 * rises each time Apply switches to a different key. Other code registers named invalidation
 * callbacks. When Apply sees the key change, it runs every callback outside the lock, keeps the
 * names that threw, and ends the auth session. It then raises the connection-changed event whether
 * or not the key changed. ApplyServerConnection only stores the connection and key, then resets
 * MasterDirectoryService. SyncRoot guards the key, the counter, the callback list and each DbPath
 * write made here.
 */
global using DaqiqDatabaseContext = RalveDor.Classes.MelroliaDatabaseContext;
using RalveDor.AppSettings;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using App;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace RalveDor.Classes
{
    public static class MelroliaDatabaseContext
    {
        private static readonly object SyncRoot = new object();
        private static readonly List<KeyValuePair<string, Action>> Invalidators =
            new List<KeyValuePair<string, Action>>();
        /// <summary>
        /// An empty value means the key has not been computed yet. Because KeyOf also returns empty
        /// for a blank or unparsable DbPath, the key is recomputed on every read until it parses.
        /// </summary>
        private static string _currentKey = string.Empty;
        private static long _epoch;
        public static long Epoch
        {
            get
            {
                lock (SyncRoot)
                {
                    return _epoch;
                }
            }
        }

        public static string CurrentKey
        {
            get
            {
                lock (SyncRoot)
                {
                    if (_currentKey.Length == 0)
                        _currentKey = KeyOf(AppSettings2.Default.DbPath);
                    return _currentKey;
                }
            }
        }

        /// <summary>
        /// Server, port and database are joined and lowercased, so
        /// "Server=Db1;Port=3306;Database=Sales" gives "db1#3306/sales". User and password are not
        /// part of the key, so changing only those never counts as a server change. Blank input, or
        /// input the builder rejects, gives an empty string.
        /// </summary>
        public static string KeyOf(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) return string.Empty;
            try
            {
                MySqlConnectionStringBuilder b = new MySqlConnectionStringBuilder(connectionString);
                return (b.Server + "#" + b.Port.ToString() + "/" + b.Database).ToLowerInvariant();
            }
            catch (ArgumentException) { return string.Empty; }
            catch (MySqlException) { return string.Empty; }
        }

        /// <summary>
        /// The key is the given name, or else the callback's declaring type name, or "&lt;?&gt;".
        /// The first callback under a key wins: a later one with the same key is dropped silently,
        /// even if it is a different delegate. A null callback is ignored.
        /// </summary>
        public static void Register(string name, Action invalidate)
        {
            if (invalidate == null) return;
            lock (SyncRoot)
            {
                string key = name ?? (invalidate.Method.DeclaringType == null
                    ? "<?>" : (invalidate.Method.DeclaringType.FullName ?? invalidate.Method.DeclaringType.Name));
                for (int i = 0; i < Invalidators.Count; i++)
                    if (Invalidators[i].Key == key) return;
                Invalidators.Add(new KeyValuePair<string, Action>(key, invalidate));
            }
        }

        public static string[] RegisteredNames()
        {
            lock (SyncRoot)
            {
                string[] names = new string[Invalidators.Count];
                for (int i = 0; i < Invalidators.Count; i++) names[i] = Invalidators[i].Key;
                return names;
            }
        }

        /// <summary>
        /// The list is copied under the lock so callbacks run without holding it. A callback that
        /// throws is logged and named in the result, and the rest still run. The result is an empty
        /// array when all succeed.
        /// </summary>
        public static string[] InvalidateAll(string reason)
        {
            KeyValuePair<string, Action>[] snapshot;
            lock (SyncRoot) { snapshot = Invalidators.ToArray(); }

            List<string> failed = new List<string>();
            for (int i = 0; i < snapshot.Length; i++)
            {
                try
                {
                    snapshot[i].Value();
                }
                catch (Exception ex)
                {
                    failed.Add(snapshot[i].Key);
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                        "InvalidateAll:" + snapshot[i].Key, null, "MelroliaDatabaseContext.cs",
                        "فشل حفظ وإدارة شفرة المصدر الحساسة أثناء تنقية العزل " +
                        snapshot[i].Key + ". السبب: " + reason + ".",
                        null, null, null, MelroliaErrorSeverity.Error);
                }
            }
            return failed.ToArray();
        }

        /// <summary>
        /// Set only by Apply after a real key change, so it reflects the latest change, not the
        /// latest call.
        /// </summary>
        public static string[] LastInvalidationFailures { get; private set; } = new string[0];

        /// <summary>
        /// Returns null when the last change had no failures. Otherwise it returns a user message
        /// listing the failed callback names.
        /// </summary>
        public static string DescribeStaleMemoryWarning()
        {
            string[] failed = LastInvalidationFailures;
            if (failed == null || failed.Length == 0) return null;
            return "تم تغيير تكوين وإعدادات قاعدة البيانات العمومية، لكن التحقق البرمجي تعذر بالكامل " +
                "على: " + string.Join(", ", failed) + ". " + Environment.NewLine +
                "قد تكون بعض النوافذ المفتوحة سابقاً تحمل بيانات مؤقتة من الخادم السابق. " + Environment.NewLine +
                "يُنصح بإغلاق هذه النوافذ وإعادة فتحها لتجنب أي التباس أثناء التشغيل.";
        }

        /// <summary>
        /// Unlike Apply, this does not compare keys, bump the counter, run callbacks, end the
        /// session or raise the event. The MasterDirectoryService reset happens after the lock is
        /// released.
        /// </summary>
        public static void ApplyServerConnection(string connectionString, string reason)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException(
                    "بيانات الاتصال بقاعدة البيانات ناقصة. يرجى اختيار خادم وشركة صحيحة قبل التشغيل.",
                    "connectionString");

            connectionString = MelroliaDbConnectionTuner.Normalize(connectionString);

            lock (SyncRoot)
            {
                AppSettings2.Default.DbPath = connectionString;
                _currentKey = KeyOf(connectionString);
            }
            MasterDirectoryService.Reset();
        }

        /// <summary>
        /// Returns true only when the normalised connection maps to a different key. For example,
        /// moving from db1#3306/sales to the same database with another password stores the new
        /// string but returns false and skips invalidation.
        /// </summary>
        public static bool Apply(string connectionString, string reason)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException(
                    "بيانات الاتصال بقاعدة البيانات ناقصة. يرجى اختيار خادم وشركة صحيحة قبل التشغيل.",
                    "connectionString");

            connectionString = MelroliaDbConnectionTuner.Normalize(connectionString);

            string newKey = KeyOf(connectionString);
            bool changed;

            lock (SyncRoot)
            {
                // Seeds the key from the stored setting so the first call compares against the
                // previous target rather than against empty.
                if (_currentKey.Length == 0)
                    _currentKey = KeyOf(AppSettings2.Default.DbPath);

                changed = !string.Equals(_currentKey, newKey, StringComparison.Ordinal);

                AppSettings2.Default.DbPath = connectionString;
                _currentKey = newKey;

                if (changed)
                    _epoch++;
            }

            // Callbacks run before the session ends and outside the lock, so they can call back
            // into this class.
            if (changed)
            {
                LastInvalidationFailures = InvalidateAll(reason);

                Auth.EndSession("تغيير حدود وعتبادينيا سطوح شرايت بالتال ساكاريكرن باكنراوة بوطن");
            }

            // An exception from an event handler is logged and not rethrown, so the caller still
            // gets the changed flag.
            try
            {
                AppEvents.RaiseConnectionChanged();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    "Apply:RaiseConnectionChanged", null, "MelroliaDatabaseContext.cs",
                    "حدث خطا هنگام الخادم ويا قاعدة البيانات ثانزافرطن. سبب:" + reason + ".",
                    null, null, null, MelroliaErrorSeverity.Error);
            }

            return changed;
        }
    }
}
