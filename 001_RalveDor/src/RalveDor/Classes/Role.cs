/*
 * Loads and saves rows of the roles table through the properties of one Role object and keeps the
 * last query results in three DataTable fields. Each method that reads or writes a single role
 * uses RoleID, and the write methods also use RoleName, IsSystem and InheritsRoleID, so those must
 * be set first. Insert, Update and Delete each end by invalidating PermissionService's cache, so
 * later permission checks see the change. Delete runs a fixed chain of refusals before removing a
 * role's permission and data-scope rows and the role itself in one transaction.
 */
using System;
using RalveDor.Classes.Classes_General;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Permission;
using PermissionPersistence;

namespace RalveDor.Classes
{
    public class Role :ClsStatic
	{
		#region Properties & Fields
		/// <summary>
		/// Each loader replaces its table with a new instance, so a reference taken before a reload
		/// keeps the old rows.
		/// </summary>
		public System.Data.DataTable Dt_Get =new System.Data.DataTable();
		public System.Data.DataTable Dt_Get_WithID =new System.Data.DataTable();
		public System.Data.DataTable Dt_Get_Lkp =new System.Data.DataTable();

		public int RoleID { get; set; }
		public string RoleName { get; set; }
		public bool IsSystem { get; set; }
		public int? InheritsRoleID { get; set; }
		#endregion Properties & Fields
		#region Public Methods
		public void Data_Get()
		{
            string SQL = "SELECT * FROM roles";

            Dt_Get = new DataTable();
			DatabaseAccess.GetData(SQL, null, Dt_Get);

            // The full table is handed to the business-type filter before callers see it. The
            // lookup list in Data_Get_Lkp goes through the same filter.
            MelroliaBusinessTypeService.FilterRolesDataTable(Dt_Get, null);

        }
		public void Data_Get_WithID()
		{
			string SQL ="SELECT * FROM roles WHERE role_id=@RoleID";
			
			MySqlParameter[] Parameters ={new MySqlParameter("@RoleID", MySqlDbType.Int32){Value = RoleID} };
			
			Dt_Get_WithID =new System.Data.DataTable();
			DatabaseAccess.GetData(SQL, Parameters, Dt_Get_WithID);
			// When no row matches, RoleName, IsSystem and InheritsRoleID keep the values they had
			// before the call.
			if (Dt_Get_WithID.Rows.Count > 0)
			{
				var row = Dt_Get_WithID.Rows[0];
				RoleName = row["role_name"]?.ToString();
				// A NULL is_system reads as false, and a NULL inherits_role_id becomes null.
				IsSystem = row["is_system"] != DBNull.Value && Convert.ToBoolean(row["is_system"]);
				InheritsRoleID = row["inherits_role_id"] != DBNull.Value ? Convert.ToInt32(row["inherits_role_id"]) : (int?)null;
			}
		}

		public DataTable Data_Get_Lkp()
		{
		    string SQL = "SELECT role_id, role_name FROM roles";
		    Dt_Get_Lkp = new System.Data.DataTable();
			DatabaseAccess.GetData(SQL, null, Dt_Get_Lkp);
            MelroliaBusinessTypeService.FilterRolesDataTable(Dt_Get_Lkp, null);
            return Dt_Get_Lkp;
		}

		public void Insert()
        {
			// Both statements run in one call, so the id returned belongs to this insert.
			string SQL ="INSERT INTO roles (role_name, is_system, inherits_role_id) " +
			"VALUES (@RoleName, @IsSystem, @InheritsRoleID); SELECT LAST_INSERT_ID();";
			
			MySqlParameter[] Parameters ={new MySqlParameter("@RoleName", MySqlDbType.String){Value = RoleName ?? string.Empty}, 
			new MySqlParameter("@IsSystem", MySqlDbType.Bit){Value = IsSystem}, 
			new MySqlParameter("@InheritsRoleID", MySqlDbType.Int32){Value = InheritsRoleID ?? (object)DBNull.Value} };
			
			long id = DatabaseAccess.ExecuteInsertGetId(SQL, Parameters);
			// A non-positive id stops here, before any permission data is written for the role.
			if (id <= 0)
			{
				throw new InvalidOperationException("Insert did not return a valid Role ID.");
			}

			RoleID = (int)id;
            var matrixSvc = new PermissionRepository();
            // This call runs only after the roles row exists and RoleID holds the new id.
            matrixSvc.SaveUserOverride(RoleID, RoleName, InheritsRoleID);
            PermissionService.InvalidateCache();
		}

		public void Update()
        {
            string SQL = "UPDATE roles SET role_name=@RoleName, is_system=@IsSystem, " +
           "inherits_role_id=@InheritsRoleID WHERE role_id=@RoleID";
			
			MySqlParameter[] Parameters ={new MySqlParameter("@RoleName", MySqlDbType.String){Value = RoleName ?? string.Empty}, 
			new MySqlParameter("@IsSystem", MySqlDbType.Bit){Value = IsSystem}, 
			new MySqlParameter("@InheritsRoleID", MySqlDbType.Int32){Value = (object)InheritsRoleID ?? DBNull.Value}, 
			new MySqlParameter("@RoleID", MySqlDbType.Int32){Value = RoleID} };
			
			DatabaseAccess.RunSql(SQL, Parameters);
            PermissionService.InvalidateCache();
		}

		public bool Delete()
		{
			// Role 1 is refused before any query runs.
			if (RoleID == 1)
				throw new InvalidOperationException("Cannot delete Super Admin role.");

			object systemFlag = DatabaseAccess.ExecuteScalar("SELECT is_system FROM roles WHERE role_id=@RoleID", new MySqlParameter[]
			{
				new MySqlParameter("@RoleID", MySqlDbType.Int32) { Value = RoleID }
			});

			// No row, or a NULL flag, is reported as not found. Only the value 1 counts as a
			// system role.
			if (systemFlag == null || systemFlag == DBNull.Value)
				throw new InvalidOperationException("Role was not found.");

			if (Convert.ToInt32(systemFlag) == 1)
				throw new InvalidOperationException("Cannot delete a built-in system role.");

			// The ?? 0 turns a null scalar into a count of zero.
			int userCount = Convert.ToInt32(
				DatabaseAccess.ExecuteScalar(
					"SELECT COUNT(*) FROM users WHERE role_id=@RoleID",
					new MySqlParameter[]
					{
						new MySqlParameter("@RoleID", MySqlDbType.Int32) { Value = RoleID }
					}) ?? 0);

			if (userCount > 0)
				throw new InvalidOperationException(
					"Cannot delete this role because " + userCount + " user(s) are still assigned to it. "
					+ "Reassign their roles before deleting this role.");

			bool deleted = false;
			// Child rows in role_permissions and role_data_scopes are deleted before the roles row
			// inside the same transaction callback. When the final delete touches no row, the
			// callback throws.
			DatabaseAccess.InTransaction((conn, tr) =>
			{
				// Child permission links first so parent delete cannot orphan references.
				using (MySqlCommand cmdPerms = new MySqlCommand(
					"DELETE FROM role_permissions WHERE role_id=@RoleID", conn, tr))
				{
					cmdPerms.Parameters.Add(new MySqlParameter("@RoleID", MySqlDbType.Int32)
					{
						Value = RoleID
					});
					cmdPerms.ExecuteNonQuery();
				}

				using (MySqlCommand cmdDataScope = new MySqlCommand(
					"DELETE FROM role_data_scopes WHERE role_id=@RoleID", conn, tr))
				{
					cmdDataScope.Parameters.Add(new MySqlParameter("@RoleID", MySqlDbType.Int32)
					{
						Value = RoleID
					});
					cmdDataScope.ExecuteNonQuery();
				}

				using (MySqlCommand cmd = new MySqlCommand(
					"DELETE FROM roles WHERE role_id=@RoleID", conn, tr))
				{
					cmd.Parameters.Add(new MySqlParameter("@RoleID", MySqlDbType.Int32)
					{
						Value = RoleID
					});
					deleted = cmd.ExecuteNonQuery() > 0;
				}

				if (!deleted)
					throw new InvalidOperationException("Role was not found.");
			});

			// The cache is cleared only once the transaction callback has completed.
			if (deleted)
				PermissionService.InvalidateCache();

			return deleted;
		}
	#endregion Public Methods

		#region Duplicate Check Methods
		/// <summary>
		/// Matches the exact name. Case and accent handling depend on the column's collation in the
		/// database.
		/// </summary>
		public bool IsDuplicateForInsert()
		{
		    string sql = "SELECT COUNT(*) FROM roles WHERE role_name=@RoleName";
			
			MySqlParameter[] Parameters ={new MySqlParameter("@RoleName", MySqlDbType.String){Value = RoleName ?? string.Empty} };
			
			return Convert.ToInt32(DatabaseAccess.ExecuteScalar(sql, Parameters)) > 0;
		}

		public bool IsDuplicateForUpdate()
		{
		    // Excluding the role's own id lets an update keep its current name without counting as
		    // a duplicate.
		    string sql = "SELECT COUNT(*) FROM roles WHERE role_name=@RoleName AND role_id<>@RoleID";
			
			MySqlParameter[] Parameters ={new MySqlParameter("@RoleName", MySqlDbType.String){Value = RoleName ?? string.Empty}, 
			new MySqlParameter("@RoleID", MySqlDbType.Int32){Value = RoleID} };
			
			return Convert.ToInt32(DatabaseAccess.ExecuteScalar(sql, Parameters)) > 0;
		}
		#endregion Duplicate Check Methods
	}
}
