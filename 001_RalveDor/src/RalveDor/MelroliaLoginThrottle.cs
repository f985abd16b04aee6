/*
 * Counts failed password attempts per trimmed, case-insensitive key and blocks a key for a fixed
 * period after too many failures; the global alias exposes the same class project-wide as
 * DaqiqLoginThrottle. State is one in-memory dictionary guarded by a single lock object, so it
 * lasts only for the current process and is shared across all threads. Callers are expected to
 * check IsLocked first, then report the outcome with RegisterFailure or RegisterSuccess, and build
 * user-facing text with the two message helpers.
 */
global using DaqiqLoginThrottle = RalveDor.MelroliaLoginThrottle;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalveDor
{
    /// <summary>
    /// منع التجربة العشوائية (brute force) على نموذج كلمة المشرف.
    /// 5 محاولات فاشلة متتالية → حظر مدة 30 ثانية لنفس المفتاح في العملية الحالية.
    /// </summary>
    public static class MelroliaLoginThrottle
    {
        /// <summary>
        /// Fifth consecutive failure triggers the lock; the counter then restarts from zero.
        /// </summary>
        public const int MaxFailedAttempts = 5;
        public static readonly TimeSpan LockDuration = TimeSpan.FromSeconds(30);
        public const string SupervisorKey = "supervisor";
        public const string DeveloperKey = "developer";

        private static readonly object Gate = new object();
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase and are trimmed by Normalize, so " Supervisor " and
        /// "supervisor" share one entry.
        /// </summary>
        private static readonly Dictionary<string, AttemptState> Attempts =
            new Dictionary<string, AttemptState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Pruning is skipped until the dictionary holds at least this many keys.
        /// </summary>
        private const int PruneThreshold = 512;

        private static string Normalize(string key)
        {
            return (key ?? string.Empty).Trim();
        }

        /// <summary>محظور حالياً؟ يعيد الثواني المتبقية عند الحظر.</summary>
        public static bool IsLocked(string key, out int remainingSeconds)
        {
            remainingSeconds = 0;
            string k = Normalize(key);
            // A null, empty or whitespace-only key is never locked and is never recorded.
            if (k.Length == 0)
                return false;

            lock (Gate)
            {
                AttemptState e;
                if (!Attempts.TryGetValue(k, out e))
                    return false;

                DateTime now = DateTime.UtcNow;
                if (e.LockedUntilUtc <= now)
                    return false;

                // Rounds up so partial seconds count as a whole second, e.g. 2.3 s left gives 3;
                // Max keeps the result at least 1 while the lock is active.
                remainingSeconds = Math.Max(1, (int)Math.Ceiling((e.LockedUntilUtc - now).TotalSeconds));
                return true;
            }
        }

        /// <summary>يسجّل محاولة فاشلة. عند بلوغ الحد يطبّق الحظر مباشرة (المحاولة الخامسة).</summary>
        public static int RegisterFailure(string key, out bool lockedNow)
        {
            lockedNow = false;
            string k = Normalize(key);
            if (k.Length == 0)
                return 0;

            lock (Gate)
            {
                // Runs inside the lock because it enumerates and removes from the shared
                // dictionary.
                PruneIfNeededUnlocked();
                AttemptState e;
                if (!Attempts.TryGetValue(k, out e))
                {
                    e = new AttemptState();
                    Attempts[k] = e;
                }

                DateTime now = DateTime.UtcNow;
                e.LastTouchUtc = now;
                // This method does not check for an active lock; failures during a lock still
                // count toward the next one.
                e.FailedCount++;

                if (e.FailedCount >= MaxFailedAttempts)
                {
                    // Resetting on lock means that after expiry, failures 1 to 4 return 1 to 4 and
                    // the fifth locks again and returns 5.
                    e.FailedCount = 0;
                    e.LockedUntilUtc = now.Add(LockDuration);
                    lockedNow = true;
                    return MaxFailedAttempts;
                }

                return e.FailedCount;
            }
        }

        public static void RegisterSuccess(string key)
        {
            string k = Normalize(key);
            if (k.Length == 0)
                return;

            lock (Gate)
            {
                AttemptState e;
                if (!Attempts.TryGetValue(k, out e))
                    return;
                // A success during an active lock leaves the entry untouched, so the lock cannot
                // be cleared early by succeeding.
                if (e.LockedUntilUtc > DateTime.UtcNow)
                    return;
                Attempts.Remove(k);
            }
        }

        public static string LockedMessage(int remainingSeconds, string subject = "الحساب")
        {
            return "تم إيقاف " + subject + " مؤقتاً بسبب محاولات غير صحيحة متكررة. حاول بعد " +
                   Math.Max(1, remainingSeconds).ToString(CultureInfo.InvariantCulture) + " ثانية.";
        }

        public static string LockedNowMessage(string subject = "الحساب")
        {
            return "تم إيقاف " + subject + " مؤقتاً بعد " + MaxFailedAttempts.ToString(CultureInfo.InvariantCulture) +
                   " محاولات فاشلة. حاول بعد " +
                   ((int)LockDuration.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " ثانية.";
        }

        /// <summary>
        /// Expects the caller to hold Gate; removes only entries whose lock has expired and that
        /// were last touched more than an hour ago.
        /// </summary>
        private static void PruneIfNeededUnlocked()
        {
            if (Attempts.Count < PruneThreshold)
                return;

            DateTime now = DateTime.UtcNow;
            DateTime oldCut = now.AddHours(-1);
            var toRemove = new List<string>();
            foreach (var kv in Attempts)
            {
                if (kv.Value.LockedUntilUtc <= now && kv.Value.LastTouchUtc < oldCut)
                    toRemove.Add(kv.Key);
            }

            foreach (var k in toRemove)
                Attempts.Remove(k);
        }

        /// <summary>
        /// LockedUntilUtc defaults to DateTime.MinValue, so a fresh entry reads as unlocked.
        /// </summary>
        private sealed class AttemptState
        {
            public int FailedCount;
            public DateTime LockedUntilUtc;
            public DateTime LastTouchUtc;
        }
    }
}
