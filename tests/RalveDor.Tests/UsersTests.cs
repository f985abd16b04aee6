/*
 * Integration tests for users, roles, permissions, the sync outbox, notifications and installment
 * reminders, run against the MariaDB described by TestDb. Most tests first call TestDb.Apply so
 * the program's own classes use the test connection. Each test then inserts rows with GUID-based
 * names or random ids, exercises the class under test, and removes its rows in a finally block.
 * Counts are checked as a baseline plus the rows the test added, so rows already in the shared
 * tables don't affect the result. The private helpers Load and Run work on a connection the caller
 * opened, while TestDb.Scalar and TestDb.Execute each open their own connection.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppClasses.Sync;
using RalveDor.Classes;
using RalveDor.Permission;
using Xunit;

namespace RalveDor.Tests
{
    /// <summary>
    /// Users and permissions: the change summary a permission save writes to the audit
    /// (PermissionDeltaDescriber, as PermissionRepository calls it), on role_permissions rows in MariaDB.
    /// </summary>
    public class UsersTests
    {
        /// <summary>
        /// This is the same connection string TestDb.Apply hands to the program, so rows written
        /// here are the rows the program's classes read.
        /// </summary>
        private static readonly string Conn = TestDb.ConnectionString;
        /// <summary>
        /// These are the four permission columns Describe compares; each name must match a column
        /// that Load selects.
        /// </summary>
        private static readonly string[] Flags = { "CanView", "CanAdd", "CanEdit", "CanDelete" };

        /// <summary>
        /// Each call fills a new DataTable, so a snapshot taken before a change stays as it was
        /// while later loads show the change.
        /// </summary>
        private static DataTable Load(MySqlConnection con, int roleId)
        {
            var dt = new DataTable();
            using (var da = new MySqlDataAdapter("SELECT FormName AS form_name, CanView, CanAdd, CanEdit, CanDelete FROM role_permissions WHERE RoleID = @r", con))
            {
                da.SelectCommand.Parameters.AddWithValue("@r", roleId);
                da.Fill(dt);
            }
            return dt;
        }

        private static void Run(MySqlConnection con, string sql, int roleId)
        {
            using (var cmd = new MySqlCommand(sql, con))
            {
                cmd.Parameters.AddWithValue("@r", roleId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Granting Edit on one screen and revoking View on another counts one grant and one revocation on two screens.</summary>
        [Fact]
        public void SaveOfTwoScreensIsSummarizedAsGrantsAndRevocations()
        {
            // Random.Next(99999) returns 0 to 99998, so the role id falls between 900000 and
            // 999998.
            int roleId = 900000 + new Random().Next(99999);
            using (var con = new MySqlConnection(Conn))
            {
                con.Open();
                // Cleanup sits in finally, so the role's rows are deleted even when an assertion
                // fails partway through.
                try
                {
                    Run(con, "INSERT INTO role_permissions (RoleID, FormName, CanView, CanAdd, CanEdit, CanDelete) VALUES (@r, 'FrmUsers', 1, 0, 0, 0), (@r, 'FrmRoles', 1, 1, 0, 0)", roleId);
                    DataTable before = Load(con, roleId);
                    Assert.Equal(2, before.Rows.Count);
                    // Two loads of unchanged rows give the NoChange summary.
                    Assert.Equal(PermissionDeltaDescriber.NoChange, PermissionDeltaDescriber.Describe(before, Load(con, roleId), Flags, k => k.Trim()));

                    Run(con, "UPDATE role_permissions SET CanEdit = 1 WHERE RoleID = @r AND FormName = 'FrmUsers'", roleId);
                    Run(con, "UPDATE role_permissions SET CanView = 0 WHERE RoleID = @r AND FormName = 'FrmRoles'", roleId);
                    // Traced: FrmUsers gains CanEdit (1 grant) and FrmRoles loses CanView (1
                    // revocation), and the changes touch 2 screens, giving the numbers 1, 1 and 2
                    // in the expected text.
                    Assert.Equal("تم منح 1 وسحب 1 على 2", PermissionDeltaDescriber.Describe(before, Load(con, roleId), Flags, k => k.Trim()));

                    Run(con, "DELETE FROM role_permissions WHERE RoleID = @r AND FormName = 'FrmRoles'", roleId);
                    // The comparison is still against the first snapshot. In that snapshot
                    // FrmRoles had both View and Add set, so deleting its row counts 2
                    // revocations, while the FrmUsers grant keeps the grant count at 1.
                    Assert.Equal("تم منح 1 وسحب 2 على 2", PermissionDeltaDescriber.Describe(before, Load(con, roleId), Flags, k => k.Trim()));
                }
                finally
                {
                    // This removes every row left for the role id, whatever step the test reached.
                    Run(con, "DELETE FROM role_permissions WHERE RoleID = @r", roleId);
                }
            }
        }

        /// <summary>A permission change raises the shared revision every station reads, one step each time.</summary>
        [Fact]
        public void PermissionChangeRaisesTheSharedRevision()
        {
            // The revision must be readable (zero or more) before the cache is invalidated.
            TestDb.Apply();
            long before = DaqiqPermissionRevision.TryRead();
            Assert.True(before >= 0);
            // Each InvalidateCache adds exactly one, so two calls move the revision from before to
            // before + 2; this holds only while nothing else writes the revision meanwhile.
            PermissionService.InvalidateCache();
            PermissionService.InvalidateCache();
            Assert.Equal(before + 2, DaqiqPermissionRevision.TryRead());
        }

        /// <summary>Without flag columns to compare, the summary says the difference could not be worked out.</summary>
        [Fact]
        public void SummaryWithoutFlagColumnsIsUndetermined()
        {
            // A null flag list and an empty one both give Undetermined, even when the two tables
            // are empty.
            Assert.Equal(PermissionDeltaDescriber.Undetermined, PermissionDeltaDescriber.Describe(new DataTable(), new DataTable(), null, k => k));
            Assert.Equal(PermissionDeltaDescriber.Undetermined, PermissionDeltaDescriber.Describe(new DataTable(), new DataTable(), new string[0], k => k));
        }
        /// <summary>
        /// The screen catalogue every permission row is keyed by (AppFormsCatalog, as the permission
        /// matrices and PermissionService use it): two or more screens, no key twice, and a lookup
        /// that ignores case and surrounding spaces.
        /// </summary>
        [Fact]
        public void CatalogKeysAreUniqueAndFoundWhateverTheirCase()
        {
            // The catalogue is a fixed list, so this test needs no database.
            var entries = AppFormsCatalog.AllEntries;
            Assert.True(entries.Count >= 2);
            // Counting distinct names with OrdinalIgnoreCase equal to the full count proves no two
            // keys differ only by case.
            Assert.Equal(entries.Count, entries.Select(e => e.FormName).Distinct(StringComparer.OrdinalIgnoreCase).Count());
            PermissionCatalogEntry first = entries.First(e => !string.IsNullOrEmpty(e.FormName));
            PermissionCatalogEntry found;
            // A key padded with spaces and upper-cased still finds the entry, and Assert.Same
            // shows TryGet returns the stored instance rather than a copy.
            Assert.True(AppFormsCatalog.TryGet("  " + first.FormName.ToUpperInvariant() + " ", out found));
            Assert.Same(first, found);
        }

        /// <summary>An unknown or blank key is not in the catalogue: it gets a fresh entry ranked last, never a stored one.</summary>
        [Fact]
        public void UnknownAndBlankKeysGetFreshEntriesRankedLast()
        {
            // A GUID-based key cannot match a catalogue screen, so the lookup must fail.
            string key = "tests-" + Guid.NewGuid().ToString("N");
            PermissionCatalogEntry entry;
            Assert.False(AppFormsCatalog.TryGet(key, out entry));
            // GetOrCreate trims the key, and two calls for the same unknown key give two distinct
            // instances, so nothing is added to the catalogue.
            PermissionCatalogEntry a = AppFormsCatalog.GetOrCreate(" " + key + " ");
            Assert.Equal(key, a.FormName);
            Assert.NotSame(a, AppFormsCatalog.GetOrCreate(key));
            // Unknown entries take ItemOrder 9999, which places them after the catalogued screens.
            Assert.Equal(9999, a.ItemOrder);
            // A key of spaces normalizes to the empty string, and an empty key still gives an
            // entry, with an empty FormName.
            Assert.Equal(string.Empty, AppFormsCatalog.NormalizeKey("   "));
            Assert.Equal(string.Empty, AppFormsCatalog.GetOrCreate("").FormName);
        }

        /// <summary>
        /// Builds "tests-" plus the first 10 hex digits of a GUID, 16 characters in all, so each
        /// test row is unique and easy to spot.
        /// </summary>
        private static string Tag() => "tests-" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// The users screen (FrmUsers) on User: two users saved with a hashed password, both listed
        /// beside the role list, a name taken whatever its case and spaces, one loaded by id, and
        /// both deleted.
        /// </summary>
        [Fact]
        public void UsersScreenSavesFindsAndDeletesUsers()
        {
            TestDb.Apply();
            string a = Tag(), b = Tag();
            // The first name is padded with spaces to check that Insert trims it; the two users
            // differ in IsActive so the reload can show the stored flag.
            var ua = new User { UserName = "  " + a + " ", FullName = "مستخدم أ", IsActive = true };
            var ub = new User { UserName = b, FullName = "مستخدم ب", IsActive = false };
            // SetPassword sets the hash on the object before Insert, which writes it.
            ua.SetPassword("pass-a1");
            ub.SetPassword("pass-b2");
            ua.Insert();
            ub.Insert();
            try
            {
                // Ids come back from the inserts; b was inserted after a, so the test expects a
                // larger id.
                Assert.True(ua.UserID > 0 && ub.UserID > ua.UserID);
                // After Insert the object holds the trimmed name, not the padded one it was given.
                Assert.Equal(a, ua.UserName);

                var list = new User();
                list.Data_Get();
                // The list's rows expose the name under the column user_name.
                var names = list.Dt_Get.Rows.Cast<DataRow>().Select(r => r["user_name"].ToString()).ToList();
                Assert.Contains(a, names);
                Assert.Contains(b, names);
                var roles = new User();
                roles.Data_Get_Lkp_Rols();
                // The role lookup must include role 1.
                Assert.Contains(roles.dtRoles.Rows.Cast<DataRow>(), r => Convert.ToInt32(r["RoleID"]) == 1);

                // The insert duplicate check matches an existing name whatever its case and
                // surrounding spaces.
                Assert.True(new User { UserName = " " + a.ToUpperInvariant() + " " }.IsDuplicateForInsert());
                // The update duplicate check counts a name held by another id but ignores the
                // user's own row, so keeping one's own name is not a duplicate.
                Assert.True(new User { UserID = ub.UserID, UserName = a }.IsDuplicateForUpdate());
                Assert.False(new User { UserID = ua.UserID, UserName = a }.IsDuplicateForUpdate());

                var loaded = new User { UserID = ub.UserID };
                loaded.Data_Get_WithID();
                Assert.Equal("مستخدم ب", loaded.FullName);
                Assert.False(loaded.IsActive);
                // The reloaded user checks passwords against the stored hash: its own password
                // passes and the other user's fails.
                Assert.True(loaded.VerifyPassword("pass-b2"));
                Assert.False(loaded.VerifyPassword("pass-a1"));
            }
            finally
            {
                // Both users are deleted in finally; the checks after it confirm their names are
                // free again.
                ua.Delete();
                ub.Delete();
            }
            Assert.False(new User { UserName = a }.IsDuplicateForInsert());
            Assert.False(new User { UserName = b }.IsDuplicateForInsert());
        }

        /// <summary>A blank sign-in name, a blank password and deleting the administrator (user 1) are refused with their messages.</summary>
        [Fact]
        public void UserRefusesBlankNameBlankPasswordAndDeletingTheAdministrator()
        {
            TestDb.Apply();
            // Insert refuses a name of spaces with ArgumentException; StartsWith is used because
            // ArgumentException can add the parameter name after the message.
            var blank = Assert.Throws<ArgumentException>(() => new User { UserName = "   " }.Insert());
            Assert.StartsWith("اسم المستخدم (الدخول) لا يمكن أن يترك فارغاً", blank.Message);
            var noPassword = Assert.Throws<ArgumentException>(() => new User().SetPassword(" "));
            Assert.StartsWith("كلمة المرور مطلوبة", noPassword.Message);
            // Deleting user 1 throws InvalidOperationException, and the count afterwards shows the
            // row is still there.
            var admin = Assert.Throws<InvalidOperationException>(() => new User { UserID = 1 }.Delete());
            Assert.StartsWith("حساب المطوّر (Admin)", admin.Message);
            Assert.Equal(1L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM users WHERE UserID = 1")));
        }

        /// <summary>
        /// The supervisor's approval (User.TryLoadSupervisorByPassword, as the invoice screens ask for
        /// it): a wrong password is refused and counted, a blank one is refused uncounted, and the
        /// supervisor's password loads the supervisor.
        /// </summary>
        [Fact]
        public void SupervisorApprovalAcceptsOnlyTheSupervisorPassword()
        {
            TestDb.Apply();
            string name = Tag();
            var hash = new User();
            // Here User serves only to produce a password hash, which is written straight into the
            // users table below.
            hash.SetPassword("sup-" + name);
            // The role is named Supervisor; the last assertion expects the loaded user's RoleName
            // to read that name.
            int role = (int)TestDb.Execute("INSERT INTO roles (RoleName) VALUES ('Supervisor')");
            long user = TestDb.Execute("INSERT INTO users (UserName, FullName, PasswordHash, RoleID, IsActive) VALUES (@n, 'مشرف', @h, @r, 1)",
                new MySqlParameter("@n", name), new MySqlParameter("@h", hash.PasswordHash), new MySqlParameter("@r", role));
            try
            {
                var wrong = new User();
                // A wrong password is refused and the failure counter reads at least one.
                Assert.False(wrong.TryLoadSupervisorByPassword("not-" + name, out string refusal));
                Assert.True(wrong.LastSupervisorFailedAttempt >= 1);
                var blank = new User();
                // A blank password is refused without being counted: the counter stays 0.
                Assert.False(blank.TryLoadSupervisorByPassword("", out refusal));
                Assert.Equal(0, blank.LastSupervisorFailedAttempt);

                var supervisor = new User();
                // The right password loads that user's id and role, and leaves no refusal message.
                Assert.True(supervisor.TryLoadSupervisorByPassword("sup-" + name, out refusal));
                Assert.Null(refusal);
                Assert.Equal((int)user, supervisor.UserID);
                Assert.Equal("Supervisor", supervisor.RoleName);
            }
            finally
            {
                // The user row is deleted first, then the role it points at.
                TestDb.Execute("DELETE FROM users WHERE UserID = @u", new MySqlParameter("@u", user));
                TestDb.Execute("DELETE FROM roles WHERE RoleID = @r", new MySqlParameter("@r", role));
            }
        }

        /// <summary>
        /// The roles screen (FrmRoles) on Role: a role loaded, its name found as a duplicate, renamed
        /// (the rest of the program reads the new RoleName), and deleted with its permission rows;
        /// the owner role, a built-in role, a role still held by a user and a missing role are refused.
        /// </summary>
        [Fact]
        public void RolesScreenRenamesAndDeletesRolesAndRefusesProtectedOnes()
        {
            TestDb.Apply();
            string name = Tag();
            // The test makes three roles: a plain one, one with is_system = 1, and one held by the
            // user inserted next. Execute returns a long id, which is cast to int.
            int plain = (int)TestDb.Execute("INSERT INTO roles (RoleName) VALUES (@n)", new MySqlParameter("@n", name));
            int system = (int)TestDb.Execute("INSERT INTO roles (RoleName, is_system) VALUES (@n, 1)", new MySqlParameter("@n", name + "-sys"));
            int held = (int)TestDb.Execute("INSERT INTO roles (RoleName) VALUES (@n)", new MySqlParameter("@n", name + "-held"));
            long user = TestDb.Execute("INSERT INTO users (UserName, RoleID) VALUES (@n, @r)", new MySqlParameter("@n", name), new MySqlParameter("@r", held));
            // The plain role gets two permission rows, so the test can show that deleting the role
            // removes them too.
            TestDb.Execute("INSERT INTO role_permissions (RoleID, FormName, CanView) VALUES (@r, 'FrmUsers', 1), (@r, 'FrmRoles', 1)", new MySqlParameter("@r", plain));
            try
            {
                var list = new Role();
                list.Data_Get();
                Assert.Contains(list.Dt_Get.Rows.Cast<DataRow>(), r => Convert.ToInt32(r["RoleID"]) == plain);
                var role = new Role { RoleID = plain };
                role.Data_Get_WithID();
                Assert.Equal(name, role.RoleName);
                Assert.False(role.IsSystem);
                // A new role with an existing name is a duplicate; another id with the same name
                // is a duplicate on update; the role's own row is not.
                Assert.True(new Role { RoleName = name }.IsDuplicateForInsert());
                Assert.True(new Role { RoleID = system, RoleName = name }.IsDuplicateForUpdate());
                Assert.False(role.IsDuplicateForUpdate());

                // The rename and the InheritsRoleID link both reach the database, as the direct
                // query and the reload show.
                role.RoleName = name + "-b";
                role.InheritsRoleID = system;
                role.Update();
                Assert.Equal(name + "-b", TestDb.Scalar("SELECT RoleName FROM roles WHERE RoleID = @r", new MySqlParameter("@r", plain)));
                var reread = new Role { RoleID = plain };
                reread.Data_Get_WithID();
                Assert.Equal(system, reread.InheritsRoleID);

                // Four refusals, each with its exact message: role 1, a role with is_system set, a
                // role still assigned to a user (StartsWith allows text after the count), and an
                // id that doesn't exist, where int.MaxValue serves as one.
                Assert.Equal("Cannot delete Super Admin role.", Assert.Throws<InvalidOperationException>(() => new Role { RoleID = 1 }.Delete()).Message);
                Assert.Equal("Cannot delete a built-in system role.", Assert.Throws<InvalidOperationException>(() => new Role { RoleID = system }.Delete()).Message);
                Assert.StartsWith("Cannot delete this role because 1 user(s) are still assigned to it.", Assert.Throws<InvalidOperationException>(() => new Role { RoleID = held }.Delete()).Message);
                Assert.Equal("Role was not found.", Assert.Throws<InvalidOperationException>(() => new Role { RoleID = int.MaxValue }.Delete()).Message);

                // A successful Delete returns true and removes both the role and its permission
                // rows.
                Assert.True(role.Delete());
                Assert.Equal(0L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM role_permissions WHERE RoleID = @r", new MySqlParameter("@r", plain))));
                Assert.Equal(0L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM roles WHERE RoleID = @r", new MySqlParameter("@r", plain))));
            }
            finally
            {
                // Cleanup runs even when the role is already gone; deleting absent rows just
                // affects nothing.
                TestDb.Execute("DELETE FROM users WHERE UserID = @u", new MySqlParameter("@u", user));
                TestDb.Execute("DELETE FROM role_permissions WHERE RoleID = @r", new MySqlParameter("@r", plain));
                TestDb.Execute("DELETE FROM roles WHERE RoleID IN (@a, @b, @c)", new MySqlParameter("@a", plain), new MySqlParameter("@b", system), new MySqlParameter("@c", held));
            }
        }

        /// <summary>
        /// The sync outbox the status bar and the sync worker read: two pending rows counted, one
        /// marked synced, an unknown one not; with changes pending and no hybrid transport set up,
        /// a pass sends nothing and says so.
        /// </summary>
        [Fact]
        public void SyncOutboxCountsAndMarksPendingRowsAndNeedsATransportToSend()
        {
            TestDb.Apply();
            string g1 = Guid.NewGuid().ToString("N"), g2 = Guid.NewGuid().ToString("N");
            // The baseline count lets the checks below ignore rows already in sync_queue.
            Assert.True(MelroliaSyncOutboxService.TryGetPendingCount(out int before));
            // One row has SyncStatus 0 and one has 1, and both count as pending, since the count
            // rises by 2.
            TestDb.Execute("INSERT INTO sync_queue (SyncGuid, EntityType, PayloadJson, SyncStatus) VALUES (@a, 'Invoice', '{}', 0), (@b, 'Voucher', '{}', 1)",
                new MySqlParameter("@a", g1), new MySqlParameter("@b", g2));
            try
            {
                Assert.True(MelroliaSyncOutboxService.TryGetPendingCount(out int pending));
                Assert.Equal(before + 2, pending);
                // Marking a known GUID returns true; an unknown GUID returns false and changes
                // nothing.
                Assert.True(MelroliaSyncOutboxService.MarkAsSynced(g1));
                Assert.False(MelroliaSyncOutboxService.MarkAsSynced(Guid.NewGuid().ToString("N")));
                Assert.Equal(before + 1, MelroliaSyncOutboxService.GetPendingCount());

                // With no hybrid transport configured, the pass leaves the pending count at before
                // + 1, records that fixed error text, sets the state to Offline, and leaves g2 off
                // SyncStatus 2.
                MelroliaSyncWorker.ProcessPendingOutbox();
                Assert.Equal(before + 1, MelroliaSyncSettings.PendingOutboxCount);
                Assert.Equal("انتقال ترکیبی فعال است، اما اطلاعات اتصال برای ارسال کامل نشده است.", MelroliaSyncSettings.LastSyncErrorMessage);
                Assert.Equal(SyncNetworkState.Offline, MelroliaSyncSettings.CurrentNetworkState);
                Assert.Equal(1L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM sync_queue WHERE SyncGuid = @g AND SyncStatus <> 2", new MySqlParameter("@g", g2))));
            }
            finally
            {
                TestDb.Execute("DELETE FROM sync_queue WHERE SyncGuid IN (@a, @b)", new MySqlParameter("@a", g1), new MySqlParameter("@b", g2));
            }
        }

        /// <summary>
        /// The notification bell (NotificationCenterService, as the main window builds its snapshot):
        /// the unposted journals of the active year are counted; posted ones, kind 4, deleted ones
        /// and those of another year are not.
        /// </summary>
        [Fact]
        public void NotificationsCountTheUnpostedJournalsOfTheActiveYear()
        {
            TestDb.Apply();
            // ApplyAtLogin sets the active fiscal year that Resolve returns and that the
            // notification query filters on.
            DaqiqFiscalYearContext.ApplyAtLogin();
            int year = DaqiqFiscalYearContext.Resolve();
            Assert.True(year > 0);
            var options = new NotificationLoadOptions { CanViewPendingJournals = true };
            // The baseline is the current journal count, or 0 when the item is absent.
            int before = new NotificationCenterService().Load(options).Items.SingleOrDefault(i => i.Key == "journals-pending-posting")?.Count ?? 0;
            string tag = Tag();
            // Of these six rows only the first two should count: a Draft of kind 1, and a Pending
            // row with no kind. The rest are posted, of kind 4, deleted, or in another year (year
            // + 100000), so the count rises by exactly 2.
            const string insert = "INSERT INTO journalentryheader (FiscalYearID, JournalKindID, StatusCode, IsDeleted, Notes) VALUES " +
                "(@y, 1, 'Draft', 0, @t), (@y, NULL, 'Pending', 0, @t), (@y, 1, 'Posted', 0, @t), (@y, 4, 'Draft', 0, @t), (@y, 1, 'Draft', 1, @t), (@o, 1, 'Draft', 0, @t)";
            TestDb.Execute(insert, new MySqlParameter("@y", year), new MySqlParameter("@o", year + 100000), new MySqlParameter("@t", tag));
            try
            {
                var snapshot = new NotificationCenterService().Load(options);
                NotificationItem journals = snapshot.Items.Single(i => i.Key == "journals-pending-posting");
                Assert.Equal(before + 2, journals.Count);
                Assert.Equal(NotificationSeverity.Warning, journals.Severity);
                Assert.Equal("mJournalEntriesPro", journals.ActionNavName);
                // No load-warning item appears, which means the snapshot's queries ran without
                // failing.
                Assert.DoesNotContain(snapshot.Items, i => i.Key == "notification-load-warning");
                Assert.True(snapshot.ActionableCount >= 1);

                // Default options leave CanViewPendingJournals off, so the journal item is left
                // out altogether.
                var denied = new NotificationCenterService().Load(new NotificationLoadOptions());
                Assert.DoesNotContain(denied.Items, i => i.Key == "journals-pending-posting");
            }
            finally
            {
                // Every row inserted here shares the tag in Notes, so one delete removes them all.
                TestDb.Execute("DELETE FROM journalentryheader WHERE Notes = @t", new MySqlParameter("@t", tag));
            }
        }

        /// <summary>
        /// Installment reminders: without an automatic sending provider a cycle is refused before
        /// any run is recorded; the windows decide which installments are due a reminder.
        /// </summary>
        [Fact]
        public void ReminderCycleNeedsAProviderAndFollowsTheReminderWindows()
        {
            TestDb.Apply();
            // The run count is taken before and after the refused cycle to show that no run row
            // was written.
            int runs = InstallmentReminderService.LoadRuns(500).Rows.Count;
            // Without a sending provider the cycle returns the blocking message and considers no
            // installments.
            var outcome = InstallmentReminderService.RunCycle(InstallmentReminderService.TriggerManual, out string blocked);
            Assert.Equal("مزود الإرسال المجدول غير مضبوط (شبكة واتساب بيزنس API)", blocked);
            Assert.Equal(0, outcome.Considered);
            Assert.Equal(runs, InstallmentReminderService.LoadRuns(500).Rows.Count);

            var due = new DateTime(2026, 3, 1);
            // That status text counts as settled, whatever the dates.
            Assert.Equal(InstallmentReminderRules.Ineligibility.Settled, InstallmentReminderRules.Evaluate("مسدد", due, due, 0, 2, false));
            // With the window arguments 0 and 2, a date two days after due is eligible, while one
            // day after and the due day itself fall outside the window.
            Assert.Equal(InstallmentReminderRules.Ineligibility.None, InstallmentReminderRules.Evaluate("", due, due.AddDays(2), 0, 2, true));
            Assert.Equal(InstallmentReminderRules.Ineligibility.OutsideWindow, InstallmentReminderRules.Evaluate("", due, due.AddDays(1), 0, 2, true));
            Assert.Equal(InstallmentReminderRules.Ineligibility.OutsideWindow, InstallmentReminderRules.Evaluate("", due, due, 0, 2, true));
            // With 3 and 2, a date three days before due is eligible.
            Assert.Equal(InstallmentReminderRules.Ineligibility.None, InstallmentReminderRules.Evaluate("", due, due.AddDays(-3), 3, 2, true));
            // An out-of-range time such as 25:00 falls back to 10:00.
            Assert.Equal(new TimeSpan(10, 0, 0), InstallmentReminderRules.ParseDailyTime("25:00"));
            // With the third argument on the due day itself, 11:00 that same day is not due, while
            // 11:00 the next day is.
            Assert.False(InstallmentReminderRules.IsDailyDue(due.AddHours(11), new TimeSpan(10, 0, 0), due));
            Assert.True(InstallmentReminderRules.IsDailyDue(due.AddDays(1).AddHours(11), new TimeSpan(10, 0, 0), due));
            // The two zero counts among 2, 0, 1, 0, 1 don't appear in the text; the failure count
            // carries the detail "x".
            Assert.Equal("مُرسل: 2، 1 بلا هاتف، فشل: 1 (x)", InstallmentReminderRules.BuildSummary(2, 0, 1, 0, 1, "x"));
        }
    }
}
