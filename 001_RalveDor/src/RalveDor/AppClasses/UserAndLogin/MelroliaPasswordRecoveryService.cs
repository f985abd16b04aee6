/*
 * Handles password recovery for manager accounts kept in two stores: the local MySQL users_manger
 * table reached through DatabaseAccess, and the central directory reached through
 * MasterDirectoryService. Setting recovery writes a question and bcrypt hashes of the normalised
 * answer and the trimmed code to both stores. Verifying reads hash pairs from both, central first,
 * and accepts a match in either. Failed checks are counted per lower-cased user name in a
 * process-wide dictionary that locks the name for a growing number of minutes on every fifth
 * failure, and a success clears the count. SetRecovery and ResetPassword write to both stores, log
 * a failure in one, and throw only when no store took the change.
 */
global using DaqiqPasswordRecoveryService = RalveDor.AppClasses.UserAndLogin.MelroliaPasswordRecoveryService;
using BCrypt.Net;

using RalveDor.Classes;
using RalveDor.Models;

using MySql.Data.MySqlClient;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RalveDor.AppClasses.UserAndLogin
{
    /// <summary>
    /// سیاست بازیابی صحیح رمز عبور دفتر متمرکز مدیریت + نام حساب مدیران.
    /// 
    /// — پاسخ و کُد با bcrypt در دفتر مرکزی؛ سؤال به‌صورت متن
    /// — سوءاستفاده: حداکثر ۵ تلاش ناموفق سپس قفل پیشرونده
    /// </summary>
    public static class MelroliaPasswordRecoveryService
    {
        /// <summary>
        /// A lock starts on the fifth failure in a row for a name; Fail then resets the count, so
        /// the next lock needs five more failures.
        /// </summary>
        private const int MaxRecoveryAttempts = 5;

        /// <summary>آیا خطا از نوع شبکه / قطعی MySQL / تنظیمات همین جستجو خودکار لایه باید گذر کند.</summary>
        private static bool IsMasterTransportException(Exception x)
        {
            // Null counts as a transport failure. Besides MySQL, socket and timeout errors,
            // argument, format, configuration and disposed-object errors also count, so bad
            // connection settings are handled like an unreachable store.
            if (x == null) return true;
            if (x is MySqlException || x is SocketException || x is TimeoutException ||
                x is ArgumentException || x is FormatException || x is ConfigurationErrorsException ||
                x is ObjectDisposedException)
                return true;
            // Walks the InnerException chain recursively, so a wrapper around a SocketException is
            // still classed as transport.
            return x.InnerException != null && IsMasterTransportException(x.InnerException);
        }

        /// <summary>
        /// فهرست یکپارچه نام‌های مسجل از هر دو منبع (محاسباتی + متمرکز) بدون تکرار.
        /// برای فرم بازیابی و بازنشانی رمز مدیر معتبر.
        /// </summary>
        public static List<RecoverableUser> GetRecoverableUsers()
        {
            var list = new List<RecoverableUser>();
            // Case-insensitive set of trimmed names shared by both passes; the local pass runs
            // first, so a name found in both stores keeps its local UserID and FullName.
            var dup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (DatabaseAccess.IsDatabaseApplied)
            {
                try
                {
                    using (var db = new DatabaseAccess())
                    {
                        foreach (DataRow r in db.GetData("select UserID,UserName,FullName from users_manger order by UserName",
                            null).Rows)
                        {
                            var u = Convert.ToString(r["UserName"]);
                            // Blank names are skipped; the trimmed name is used only for duplicate
                            // detection, and the stored UserName keeps its original spacing.
                            if (!string.IsNullOrWhiteSpace(u) && dup.Add(u.Trim()))
                                list.Add(new RecoverableUser { UserID = Convert.ToInt32(r["UserID"]), UserName = u, FullName = Convert.ToString(r["FullName"]) });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A local failure is logged and the central pass still runs, so the caller
                    // gets a partial list rather than an exception.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security,
                        "خطا در خواندن فهرست کاربران از دیتابیس.", null,
                        "MelroliaPasswordRecoveryService", "GetRecoverableUsers(ClsDb)", null, null, null,
                        MelroliaErrorSeverity.Error);
                }
            }

            try
            {
                // Called before IsAvailable is read, the same order SetRecovery and ResetPassword
                // use.
                MasterDirectoryService.TryEnsureMasterLazy();
                if (MasterDirectoryService.IsAvailable)
                {
                    foreach (DataRow mr in MasterDirectoryService.GetUsersTable().Rows)
                    {
                        string nm = Convert.ToString(mr["UserName"]);
                        if (string.IsNullOrWhiteSpace(nm)) continue;
                        // Users found only centrally get UserID 0, because no ID column is read
                        // from the central table.
                        if (dup.Add(nm.Trim()))
                            list.Add(new RecoverableUser { UserID = 0, UserName = nm, FullName = Convert.ToString(mr["FullName"]) });
                    }
                }
            }
            catch (Exception ex) when (!IsMasterTransportException(ex))
            {
                // Only non-transport errors reach this log; transport errors fall to the empty
                // catch below, so an unreachable central directory is silent and the local names
                // are still returned.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security,
                    "خطا در خواندن فهرست کاربران از دفتر مرکزی.", null,
                    "MelroliaPasswordRecoveryService", "GetRecoverableUsers(Master)", null, null, null,
                    MelroliaErrorSeverity.Error);
            }
            catch (Exception)
            {
            }

            return list;
        }

        /// <summary>
        /// Trims and lower-cases with the invariant culture, so " Blue " and "blue" hash alike.
        /// SetRecovery hashes answers through this and VerifyRecovery compares through it, so both
        /// must keep the same rule or stored answers stop matching.
        /// </summary>
        private static string Normalize(string u) => (u ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// سؤال امنیتی برای نمایش در فرم بازیابی.
        /// ابتدا از دفتر متمرکز؛ در غیر این صورت از دیتابیس محاسباتی (در صورت موجود بودن).
        /// </summary>
        public static RecoveryProfile GetRecoveryProfile(string userName)
        {
            var profile = new RecoveryProfile();

            // Kept so that a central failure is rethrown only when the local database cannot be
            // consulted either.
            Exception firstCentral = null;
            try
            {
                string q, answerHash, codeHash;
                if (MasterDirectoryService.TryGetRecovery(userName, out q, out answerHash, out codeHash))
                {
                    profile.Question = q;
                    profile.HasAnswer = !string.IsNullOrEmpty(answerHash);
                    profile.HasCode = !string.IsNullOrEmpty(codeHash);

                    // The central result is returned when it has a hash or at least a question; an
                    // entry with neither falls through to the local table.
                    if (profile.IsConfigured || !string.IsNullOrEmpty(profile.Question))
                        return profile;
                }
            }
            catch (Exception ex)
            {
                firstCentral = ex;
            }

            // Without a local database, a central error becomes an InvalidOperationException,
            // while a clean central miss returns an empty profile whose IsConfigured is false.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                if (firstCentral != null)
                    throw new InvalidOperationException("عدم تکمیل استعلام دفتر متمرکز بازیابی.", firstCentral);
                return profile;
            }

            // When the local read succeeds, any central error is dropped; a local error always
            // throws, even if the central call answered without a configured profile.
            try
            {
                using (var db = new DatabaseAccess())
                {
                    var dt = db.GetData("Select `RecoveryQuestion`,`RecoveryAnswerHash`,`RecoveryCodeHash` from users_manger where `UserName`=@n",
                        new[] { new MySqlParameter("@n", (userName ?? string.Empty).Trim()) });

                    // With no matching row, the profile keeps what the central lookup wrote, which
                    // at this point is not configured and has no question text.
                    if (dt.Rows.Count > 0)
                    {
                        profile.Question = Convert.ToString(dt.Rows[0]["RecoveryQuestion"]);
                        profile.HasAnswer = !string.IsNullOrEmpty(Convert.ToString(dt.Rows[0]["RecoveryAnswerHash"]));
                        profile.HasCode = !string.IsNullOrEmpty(Convert.ToString(dt.Rows[0]["RecoveryCodeHash"]));
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "سؤال بازیابی یافت نشد — اتصال به دیتابیس و دفتر مرکزی بالا نرفت. ابتدا در EXE → تنظیمات اتصال، کارگزار مدیریت را بالا بیاورید. کاربر: " + (userName ?? string.Empty).Trim() + ".", ex);
            }

            return profile;
        }

        /// <summary>
        /// آیا نام کاربری مدیر سیستم است؟
        /// در ابتدا دیتابیس محاسباتی؛ همزمان در پایان تبعی دفتر متمرکز (بدون بهم ریختن استثنا).
        /// job یا Administrator همواره مدیر تلقی می‌شود تا بازیابی و مدیر کل در دسترس بمانند.
        /// </summary>
        public static bool IsAdminUser(string userName)
        {
            // Trimmed first, so the built-in names and both lookups ignore surrounding spaces; an
            // empty name is never an admin.
            userName = (userName ?? string.Empty).Trim();
            if (userName.Length == 0)
                return false;

            string low = userName.ToLowerInvariant();
            // Compared after invariant lower-casing, so "JOB" or "Administrator " with a trailing
            // space also match.
            if (low == "job" || low == "administrator")
                return true;

            Exception localError = null;

            if (DatabaseAccess.IsDatabaseApplied)
            {
                try
                {
                    using (var db = new DatabaseAccess())
                    {
                        var dt = db.GetData("Select isAdmin From users_manger where UserName=@n",
                            new[] { new MySqlParameter("@n", userName) });
                        // Only isAdmin equal to 1 returns true here; a 0, a missing row or an
                        // error falls through to the central directory, so a central entry can
                        // still grant admin.
                        if (dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0]["isAdmin"]) == 1)
                            return true;
                    }
                }
                catch (Exception ex)
                {
                    localError = ex;
                }
            }

            try
            {
                if (MasterDirectoryService.IsAvailable)
                {
                    // The first central row whose trimmed UserName matches, ignoring case, decides
                    // the result either way, so a central isAdmin of 0 returns false at once.
                    foreach (DataRow mr in MasterDirectoryService.GetUsersTable().Rows)
                    {
                        if (string.Equals(Convert.ToString(mr["UserName"]).Trim(), userName,
                                StringComparison.OrdinalIgnoreCase))
                            return Convert.ToInt32(mr["isAdmin"]) == 1;
                    }
                }
            }
            catch (Exception ex) when (!IsMasterTransportException(ex))
            {
                // A local error takes priority in the log; a central error is kept only when the
                // local check did not fail.
                if (localError == null)
                    localError = ex;
            }
            catch (Exception)
            {
            }

            // Reached only when neither store gave an answer; the error is logged and the method
            // reports false instead of throwing.
            if (localError != null)
            {
                MelroliaErrorHandling.TryLogException(localError, MelroliaErrorCategory.Security,
                    "خطا در بررسی مدیر بودن کاربر.", null,
                    "MelroliaPasswordRecoveryService", "IsAdminUser", null, null, null,
                    MelroliaErrorSeverity.Error);
            }

            return false;
        }

        /// <summary>
        /// Reduces GetRecoveryProfile to yes or no: a store failure reported as
        /// InvalidOperationException counts as no recovery, while other exception types still
        /// propagate.
        /// </summary>
        public static bool HasRecovery(string userName)
        {
            try
            {
                return GetRecoveryProfile(userName).IsConfigured;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Failed counts failures since the last lock, Locks counts locks so far and sets the next
        /// lock's length, and LockedUntilUtc is the UTC end of the current lock.
        /// </summary>
        private sealed class LockoutState
        {
            public int Failed;
            public int Locks;
            public DateTime LockedUntilUtc;
        }

        /// <summary>
        /// Keyed by the trimmed, lower-cased user name, so "Admin" and " admin" share one counter;
        /// it lives only in process memory, so a restart clears all locks.
        /// </summary>
        private static readonly ConcurrentDictionary<string, LockoutState> attempts =
            new ConcurrentDictionary<string, LockoutState>();

        public sealed class RecoverableUser
        {
            public int UserID { get; set; }
            public string UserName { get; set; }
            public string FullName { get; set; }
        }

        /// <summary>اطلاعات بازیابی: سؤال متن، وضعیت تنظیم پاسخ و تنظیم کُد</summary>
        public sealed class RecoveryProfile
        {
            public string Question { get; set; }
            public bool HasAnswer { get; set; }
            public bool HasCode { get; set; }
            /// <summary>
            /// Either hash makes the profile configured; a question alone does not.
            /// </summary>
            public bool IsConfigured => HasAnswer || HasCode;
        }

        /// <summary>
        /// بازیابی تواماً: اگر پاسخ باشد bcrypt روی پاسخ.
        /// اگر کُد باشد bcrypt روی کُد و همچنین bcrypt روی نرمالیزه 16 حرفی (حذف خط تیره/فاصلهٔ کپی شده).
        /// </summary>
        public static bool VerifyRecovery(string userName, string answer, string code)
        {
            // An answer or a code is required; a call with neither returns false before the
            // lockout check and is not counted as a failure.
            bool hasA = !string.IsNullOrWhiteSpace(answer);
            bool hasC = !string.IsNullOrWhiteSpace(code);
            if (!hasA && !hasC)
                return false;

            string key = (userName ?? string.Empty).Trim().ToLowerInvariant();
            // While the name is locked, each call returns false without reading either store or
            // adding a failure, so retries do not lengthen the lock.
            if (IsLocked(key))
                return false;

            string norm = Normalize(answer);
            string rawCode = (code ?? string.Empty).Trim();
            // rawCode is tried first because SetRecovery hashes the trimmed code as typed;
            // normCode covers a code typed without dashes or in lower case, e.g. "abcd efgh ijkl
            // mnop" becomes "ABCD-EFGH-IJKL-MNOP".
            string normCode = NormalizeRecoveryCode16(rawCode);
            var candidates = new List<Tuple<string, string>>();
            Exception lastError = null;

            try
            {
                string question, aH, cH;
                // The central pair is added first, so it is tried before the local one; a null
                // hash becomes empty and is then skipped.
                if (MasterDirectoryService.TryGetRecovery(userName, out question, out aH, out cH))
                    candidates.Add(Tuple.Create(aH ?? string.Empty, cH ?? string.Empty));
            }
            catch (Exception ex)
            {
                lastError = ex;
            }

            if (DatabaseAccess.IsDatabaseApplied)
            {
                try
                {
                    using (var db = new DatabaseAccess())
                    {
                        var dt = db.GetData("Select `RecoveryAnswerHash`,`RecoveryCodeHash` from users_manger where `UserName`=@n",
                            new[] { new MySqlParameter("@n", (userName ?? string.Empty).Trim()) });

                        if (dt.Rows.Count > 0)
                            candidates.Add(Tuple.Create(Convert.ToString(dt.Rows[0]["RecoveryAnswerHash"]),
                                Convert.ToString(dt.Rows[0]["RecoveryCodeHash"])));
                    }
                }
                catch (Exception ex)
                {
                    if (lastError == null)
                        lastError = ex;
                }
            }

            // Throws only when no store returned a row and at least one failed, and this path
            // records no failure against the name. When the stores answered but had no row, the
            // loop is skipped and the attempt counts as a failure below.
            if (candidates.Count == 0 && lastError != null)
                throw new InvalidOperationException("پرسش از فروشگاه رمز انجام نشد — اتصال در بانک دیتابیس و سرور مدیریت آنلاین نیست.", lastError);

            foreach (var pair in candidates)
            {
                try
                {
                    // The answer is compared through Normalize, matching how SetRecovery hashed
                    // it; a correct answer succeeds even when a wrong code was also given.
                    if (hasA && !string.IsNullOrEmpty(pair.Item1) && BCrypt.Net.BCrypt.Verify(norm, pair.Item1))
                    {
                        Succeed(key);
                        return true;
                    }
                    if (hasC && !string.IsNullOrEmpty(pair.Item2))
                    {
                        // The normalised form is tried only when it differs from the raw input,
                        // which avoids a second bcrypt check for a code already in dashed
                        // upper-case form.
                        if (BCrypt.Net.BCrypt.Verify(rawCode, pair.Item2) ||
                            (!string.Equals(normCode, rawCode, StringComparison.Ordinal) && BCrypt.Net.BCrypt.Verify(normCode, pair.Item2)))
                        {
                            Succeed(key);
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A comparison error, such as a stored value that is not a valid bcrypt hash,
                    // is logged and the next candidate is still tried.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security,
                        "خطا در مقایسه پاسخ یا کُد بازیابی.", null,
                        "MelroliaPasswordRecoveryService", "VerifyRecovery(compare)", null,
                        "MelroliaPasswordRecoveryService", (userName ?? string.Empty).Trim(),
                        MelroliaErrorSeverity.Error);
                }
            }

            // Reached when no candidate matched, including an unknown user with no row in either
            // store.
            Fail(key, userName);
            return false;
        }

        private static bool IsLocked(string key)
        {
            LockoutState a;
            // An entry whose lock has expired stays in the dictionary but no longer blocks, and
            // its Locks count remains for the next lock.
            return attempts.TryGetValue(key, out a) && a.LockedUntilUtc > DateTime.UtcNow;
        }

        private static void Succeed(string key)
        {
            LockoutState dummy;
            // Removing the entry resets both counters, so the next lock after a success again
            // lasts one minute.
            attempts.TryRemove(key, out dummy);
        }

        private static void Fail(string key, string userName)
        {
            // GetOrAdd creates the entry on the first failure for a name.
            var a = attempts.GetOrAdd(key, _ => new LockoutState());
            a.Failed++;
            bool newLock = false;
            if (a.Failed >= MaxRecoveryAttempts)
            {
                a.Failed = 0;
                a.Locks++;
                // Lock length in minutes is 2 to the power of Locks minus one, capped at 60: first
                // lock 1 minute, then 2, 4, 8, 16, 32, and from the seventh lock on 60 (64
                // capped).
                a.LockedUntilUtc = DateTime.UtcNow.AddMinutes(Math.Min(60, Math.Pow(2, a.Locks - 1)));
                newLock = true;
            }

            try
            {
                // Each failure is written to the system record, with the lock end in local time
                // when this failure started a lock; an error while writing the record is ignored.
                new SystemRecord().Insert(newLock ? "ثبت قفل موقت" : "ثبت پاسخ ناموفق",
                    "کاربر " + userName + " از " + Environment.MachineName +
                    (newLock ? " — قفل: " + a.LockedUntilUtc.ToLocalTime().ToString("T") : string.Empty),
                    SystemRecord.RecordLevel.Normal, newLock ? "تلاش بازیابی مکرر" : "پاسخ بازیابی ناموفق",
                    "MelroliaPasswordRecoveryService", userName);
            }
            catch (Exception)
            {
            }

            // Each failed attempt blocks the calling thread for one second, which slows repeated
            // guesses even before a lock starts.
            Thread.Sleep(1000);
        }

        /// <summary>تبدیل ورودی با ‎XXXX-XXXX-XXXX-XXXX یا XXXXXXXXXXXXXXXX به همان استاندارد صدور فرم امن</summary>
        private static string NormalizeRecoveryCode16(string code)
        {
            // Keeps only letters and digits, upper-cased with the invariant culture, so dashes and
            // spaces from a copied code drop out.
            var b = new StringBuilder();
            string src = code ?? string.Empty;
            for (int i = 0; i < src.Length; i++)
            {
                char c = src[i];
                if (char.IsLetterOrDigit(c))
                    b.Append(char.ToUpperInvariant(c));
            }

            // Anything other than exactly 16 such characters returns the trimmed input unchanged;
            // e.g. a 15-character code is not regrouped.
            if (b.Length != 16)
                return (code ?? string.Empty).Trim();

            string t = b.ToString();
            // Regroups into four blocks of four characters joined by dashes.
            return t.Substring(0, 4) + "-" + t.Substring(4, 4) + "-" + t.Substring(8, 4) + "-" + t.Substring(12, 4);
        }

        /// <summary>تنظیم پاسخ و کُد در دفتر مرکزی و دیتابیس محاسباتی</summary>
        public static void SetRecovery(string userName, string question, string answer, string code)
        {
            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentException("نام کاربر مشخص نیست.", nameof(userName));

            userName = userName.Trim();
            // A blank answer, code or question becomes null, meaning "keep the stored value": the
            // local update keeps old columns through COALESCE, and the central update passes the
            // old values back.
            string hashedAnswer = string.IsNullOrWhiteSpace(answer) ? null : BCrypt.Net.BCrypt.HashPassword(Normalize(answer));
            // The code is hashed trimmed but not regrouped, which is why VerifyRecovery tries the
            // raw code before the normalised one.
            string hashedCode = string.IsNullOrWhiteSpace(code) ? null : BCrypt.Net.BCrypt.HashPassword(code.Trim());
            string q = string.IsNullOrWhiteSpace(question) ? null : question.Trim();

            Exception dbErr = null;
            Exception masterErr = null;
            bool dbUpdated = false;
            bool masterUpdated = false;

            if (DatabaseAccess.IsDatabaseApplied)
            {
                try
                {
                    using (var db = new DatabaseAccess())
                    {
                        db.ExecuteNonQuery("UPDATE users_manger SET `RecoveryQuestion`=COALESCE(@q,`RecoveryQuestion`),`RecoveryAnswerHash`=COALESCE(@a,`RecoveryAnswerHash`),`RecoveryCodeHash`=COALESCE(@c,`RecoveryCodeHash`) WHERE `UserName`=@n",
                            new[] {
                                new MySqlParameter("@q", (object)q ?? DBNull.Value),
                                new MySqlParameter("@a", (object)hashedAnswer ?? DBNull.Value),
                                new MySqlParameter("@c", (object)hashedCode ?? DBNull.Value),
                                new MySqlParameter("@n", userName)
                            });
                        // Set as soon as the statement completes without an exception.
                        dbUpdated = true;
                    }
                }
                catch (Exception ex)
                {
                    dbErr = ex;
                }
            }

            try
            {
                MasterDirectoryService.TryEnsureMasterLazy();
                if (MasterDirectoryService.IsAvailable)
                {
                    string qOld, aOld, cOld;
                    // The old central values fill in any field passed as null, and an empty old
                    // hash is sent as null.
                    MasterDirectoryService.TryGetRecovery(userName, out qOld, out aOld, out cOld);
                    MasterDirectoryService.SetRecovery(userName,
                        q ?? qOld,
                        hashedAnswer ?? (string.IsNullOrEmpty(aOld) ? null : aOld),
                        hashedCode ?? (string.IsNullOrEmpty(cOld) ? null : cOld));
                    masterUpdated = true;
                }
            }
            catch (Exception ex)
            {
                masterErr = ex;
            }

            // Throws only when neither store took the write. dbErr is preferred as the inner
            // exception, and both may be null when no store was reachable and none threw, e.g. no
            // local database and the central directory unavailable.
            if (!dbUpdated && !masterUpdated)
                throw new InvalidOperationException("سؤال و کُد بازیابی ذخیره نشد — اتصال دیتابیس و دفتر مرکزی برقرار نیست.", dbErr ?? masterErr);

            // A single failed store is logged but not thrown, so the caller sees success when the
            // other store was updated.
            if (dbErr != null)
            {
                MelroliaErrorHandling.TryLogException(dbErr, MelroliaErrorCategory.Security,
                    "ذخیره بازیابی در دیتابیس انجام نشد.", null,
                    "MelroliaPasswordRecoveryService", "SetRecovery(ClsDb)", null,
                    "MelroliaPasswordRecoveryService", userName, MelroliaErrorSeverity.Error);
            }

            if (masterErr != null)
            {
                MelroliaErrorHandling.TryLogException(masterErr, MelroliaErrorCategory.Security,
                    "ذخیره بازیابی در دفتر مرکزی انجام نشد.", null,
                    "MelroliaPasswordRecoveryService", "SetRecovery(Master)", null,
                    "MasterDirectoryService", userName, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>نتیجهٔ بازنشانی رمز — هم دیتابیس محاسباتی و هم دفتر متمرکز همگام می‌شوند.</summary>
        public sealed class ResetOutcome
        {
            public bool LocalUpdated { get; set; }
            public bool CentralUpdated { get; set; }
            /// <summary>
            /// Says whether the central directory was tried at all, separately from whether it
            /// accepted the change.
            /// </summary>
            public bool CentralAvailable { get; set; }
            /// <summary>
            /// True if either store changed; false when no local row matched and the central call
            /// did not report success.
            /// </summary>
            public bool Succeeded => LocalUpdated || CentralUpdated;
        }

        /// <summary>
        /// مجموع مدیریت رمز عبور User جدید. بظاهر کلید و هر دو پایگاه همگام می‌کند — یکی ثبت شود کافی است.
        /// </summary>
        public static ResetOutcome ResetPassword(string userName, string newPlainPassword)
        {
            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentException("نام کاربر مشخص نیست.", nameof(userName));
            if (string.IsNullOrWhiteSpace(newPlainPassword))
                throw new ArgumentException("رمز جدید خالی است.", nameof(newPlainPassword));

            userName = userName.Trim();
            var outcome = new ResetOutcome();
            Exception dbErr = null;
            Exception masterErr = null;

            if (DatabaseAccess.IsDatabaseApplied)
            {
                try
                {
                    // The password is trimmed before hashing, and the same trimmed text goes to
                    // the central directory below.
                    string hashed = BCrypt.Net.BCrypt.HashPassword(newPlainPassword.Trim());
                    using (var db = new DatabaseAccess())
                    {
                        int rows = db.ExecuteNonQuery(
                            "UPDATE users_manger SET `Password`=@p WHERE `UserName`=@n",
                            new[] {
                                new MySqlParameter("@p", hashed),
                                new MySqlParameter("@n", userName)
                            });
                        // Counts as updated only when a row matched the user name; zero rows means
                        // no such local user, which is not treated as an error.
                        outcome.LocalUpdated = rows > 0;

                        // The audit entry is written only for a real change, and an error while
                        // writing it neither fails nor undoes the reset.
                        if (rows > 0)
                        {
                            try
                            {
                                new SystemRecord().Insert("تغییر رمز عبور (بازیابی)",
                                    "کاربر " + userName + " — بازنشانی رمز در " + Environment.MachineName +
                                    " — پس از این هنگام رمز قبل برای ورود کار نمی‌کند",
                                    SystemRecord.RecordLevel.Normal, "بازنشانی رمز توسط مدیر", "MelroliaPasswordRecoveryService", userName);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    dbErr = ex;
                }
            }

            try
            {
                MasterDirectoryService.TryEnsureMasterLazy();
                outcome.CentralAvailable = MasterDirectoryService.IsAvailable;
                if (outcome.CentralAvailable)
                {
                    // The central directory receives the plain trimmed password and returns
                    // whether it applied the change.
                    outcome.CentralUpdated = MasterDirectoryService.ResetUserPassword(userName, newPlainPassword.Trim());
                }
            }
            catch (Exception ex)
            {
                masterErr = ex;
            }

            // Throws only when neither store changed and something failed; if both simply had no
            // such user, the caller gets an outcome whose Succeeded is false instead.
            if (!outcome.Succeeded && (dbErr != null || masterErr != null))
            {
                throw new InvalidOperationException(
                    "رمز در دیتا­بیس محاسباتی و دفتر متمرکز ثبت نشد. ابتدا در EXE مدیر، در تنظیمات اتصال کارگزار مدیریت را بالا بیاورید.",
                    dbErr ?? masterErr);
            }

            // A failure in one store is logged even when the other store succeeded.
            if (dbErr != null)
            {
                MelroliaErrorHandling.TryLogException(dbErr, MelroliaErrorCategory.Security,
                    "بازنشانی رمز در دیتابیس انجام نشد.", null,
                    "MelroliaPasswordRecoveryService", "ResetPassword(ClsDb)", null,
                    "MelroliaPasswordRecoveryService", userName, MelroliaErrorSeverity.Error);
            }
            if (masterErr != null)
            {
                MelroliaErrorHandling.TryLogException(masterErr, MelroliaErrorCategory.Security,
                    "بازنشانی رمز در دفتر مرکزی انجام نشد.", null,
                    "MelroliaPasswordRecoveryService", "ResetPassword(Master)", null,
                    "MasterDirectoryService", userName, MelroliaErrorSeverity.Error);
            }

            return outcome;
        }
    }
}
