namespace RalveDor
{
    /// <summary>
    /// The SQL of User's reads and writes. Users are stored in the users table; reads go through
    /// the view vw_users_full, which adds the role name.
    /// </summary>
    public partial class User
    {
        /// <summary>
        /// Every user for the sign-in screen, which reads user_name and avatar_image.
        /// </summary>
        private static string User_SQL_Get()
        {
            return "SELECT UserID, UserName AS user_name, FullName, Image AS avatar_image FROM vw_users_full ORDER BY UserID;";
        }

        /// <summary>
        /// The user lookup of the reports, which read ID, UserID, UserName and F_FullName.
        /// </summary>
        private static string User_SQL_Get_Lkp()
        {
            return "SELECT UserID AS ID, UserID, UserName, FullName AS F_FullName FROM vw_users_full ORDER BY UserName;";
        }

        private static string Role_SQL_Get_Lkp()
        {
            return "SELECT RoleID, RoleName FROM roles ORDER BY RoleID;";
        }

        private static string User_SQL_Get_WithID()
        {
            return "SELECT UserID, UserName, FullName, PasswordHash, RoleID, RoleName, IsActive, Image, CashBoxID, DefaultCostCenterID FROM vw_users_full WHERE UserID = ?UserID;";
        }

        private static string User_SQL_Insert()
        {
            return "INSERT INTO users (UserName, FullName, PasswordHash, RoleID, IsActive, Image, CashBoxID, DefaultCostCenterID) " +
                   "VALUES (?UserName, ?FullName, ?PasswordHash, ?RoleID, ?IsActive, ?Image, ?CashBoxID, ?DefaultCostCenterID);";
        }

        private static string User_SQL_Update()
        {
            return "UPDATE users SET UserName = ?UserName, FullName = ?FullName, PasswordHash = ?PasswordHash, RoleID = ?RoleID, IsActive = ?IsActive, " +
                   "Image = ?Image, CashBoxID = ?CashBoxID, DefaultCostCenterID = ?DefaultCostCenterID WHERE UserID = ?UserID;";
        }
    }
}
