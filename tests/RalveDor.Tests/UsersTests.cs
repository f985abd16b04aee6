using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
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
        private static readonly string Conn = TestDb.ConnectionString;
        private static readonly string[] Flags = { "CanView", "CanAdd", "CanEdit", "CanDelete" };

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
            int roleId = 900000 + new Random().Next(99999);
            using (var con = new MySqlConnection(Conn))
            {
                con.Open();
                try
                {
                    Run(con, "INSERT INTO role_permissions (RoleID, FormName, CanView, CanAdd, CanEdit, CanDelete) VALUES (@r, 'FrmUsers', 1, 0, 0, 0), (@r, 'FrmRoles', 1, 1, 0, 0)", roleId);
                    DataTable before = Load(con, roleId);
                    Assert.Equal(2, before.Rows.Count);
                    Assert.Equal(PermissionDeltaDescriber.NoChange, PermissionDeltaDescriber.Describe(before, Load(con, roleId), Flags, k => k.Trim()));

                    Run(con, "UPDATE role_permissions SET CanEdit = 1 WHERE RoleID = @r AND FormName = 'FrmUsers'", roleId);
                    Run(con, "UPDATE role_permissions SET CanView = 0 WHERE RoleID = @r AND FormName = 'FrmRoles'", roleId);
                    Assert.Equal("تم منح 1 وسحب 1 على 2", PermissionDeltaDescriber.Describe(before, Load(con, roleId), Flags, k => k.Trim()));

                    Run(con, "DELETE FROM role_permissions WHERE RoleID = @r AND FormName = 'FrmRoles'", roleId);
                    Assert.Equal("تم منح 1 وسحب 2 على 2", PermissionDeltaDescriber.Describe(before, Load(con, roleId), Flags, k => k.Trim()));
                }
                finally
                {
                    Run(con, "DELETE FROM role_permissions WHERE RoleID = @r", roleId);
                }
            }
        }

        /// <summary>Without flag columns to compare, the summary says the difference could not be worked out.</summary>
        [Fact]
        public void SummaryWithoutFlagColumnsIsUndetermined()
        {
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
            var entries = AppFormsCatalog.AllEntries;
            Assert.True(entries.Count >= 2);
            Assert.Equal(entries.Count, entries.Select(e => e.FormName).Distinct(StringComparer.OrdinalIgnoreCase).Count());
            PermissionCatalogEntry first = entries.First(e => !string.IsNullOrEmpty(e.FormName));
            PermissionCatalogEntry found;
            Assert.True(AppFormsCatalog.TryGet("  " + first.FormName.ToUpperInvariant() + " ", out found));
            Assert.Same(first, found);
        }

        /// <summary>An unknown or blank key is not in the catalogue: it gets a fresh entry ranked last, never a stored one.</summary>
        [Fact]
        public void UnknownAndBlankKeysGetFreshEntriesRankedLast()
        {
            string key = "tests-" + Guid.NewGuid().ToString("N");
            PermissionCatalogEntry entry;
            Assert.False(AppFormsCatalog.TryGet(key, out entry));
            PermissionCatalogEntry a = AppFormsCatalog.GetOrCreate(" " + key + " ");
            Assert.Equal(key, a.FormName);
            Assert.NotSame(a, AppFormsCatalog.GetOrCreate(key));
            Assert.Equal(9999, a.ItemOrder);
            Assert.Equal(string.Empty, AppFormsCatalog.NormalizeKey("   "));
            Assert.Equal(string.Empty, AppFormsCatalog.GetOrCreate("").FormName);
        }
    }
}
