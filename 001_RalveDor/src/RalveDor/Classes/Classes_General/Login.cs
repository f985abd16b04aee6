/*
 * Checks a username and password by loading the stored BCrypt hash through the inherited xClsDb
 * and verifying the password against it.
 */
using System.Data;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes.Classes_General
{
   public class Login: ClsStatic
   {
        public bool Authenticate(string username, string password)
        {
            string query = "SELECT password FROM _Tb_Admin_Users WHERE username = @username";

            MySqlParameter[] parameters =
            {
            new MySqlParameter("@username", MySqlDbType.VarChar)
            { Value = username }
        };

            DataTable dt = new DataTable();
            xClsDb.GetData(query, parameters, dt);

            // An unknown username returns false; only the first matching row's hash is checked.
            if (dt.Rows.Count == 0)
                return false;

            string storedHash = dt.Rows[0]["password"].ToString();

            return BCrypt.Net.BCrypt.Verify(password, storedHash);
        }

    }
}
