// Stands in for MySqlBackup.NET, the MySql.Data build of the library that DaqiqBackupEngine.ExportToFile calls
// (no package registry here serves it; only its MySqlConnector build is served, which takes another command type).
// It exports through mysqldump from the MySQL/MariaDB client tools (on Debian the real program), with the server,
// port, user, password and database of the command's connection.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace MySql.Data.MySqlClient
{
    public class ExportInformations
    {
        public bool EnableParallelProcessing { get; set; }
    }

    public class MySqlBackup : IDisposable
    {
        private readonly MySqlCommand _command;

        public MySqlBackup(MySqlCommand cmd)
        {
            _command = cmd ?? throw new ArgumentNullException(nameof(cmd));
        }

        public ExportInformations ExportInfo { get; } = new ExportInformations();

        public void ExportToFile(string filePath)
        {
            MySqlConnectionStringBuilder csb = ConnectionSettings(_command.Connection);
            var psi = new ProcessStartInfo("mysqldump")
            {
                Arguments = string.Join(" ",
                    "--host=" + Quote(csb.Server),
                    "--port=" + csb.Port,
                    "--user=" + Quote(csb.UserID),
                    "--default-character-set=utf8mb4",
                    "--single-transaction", "--routines", "--triggers", "--events", "--no-tablespaces",
                    "--result-file=" + Quote(filePath),
                    Quote(string.IsNullOrEmpty(csb.Database) ? _command.Connection.Database : csb.Database)),
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            psi.EnvironmentVariables["MYSQL_PWD"] = csb.Password ?? string.Empty;
            using (Process process = Process.Start(psi))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new IOException("mysqldump: " + error.Trim());
            }
        }

        /// <summary>
        /// The settings the connection was opened with: an open MySql.Data connection leaves the
        /// password out of ConnectionString, so the kept settings are read instead.
        /// </summary>
        private static MySqlConnectionStringBuilder ConnectionSettings(MySqlConnection connection)
        {
            PropertyInfo settings = typeof(MySqlConnection).GetProperty("Settings", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (settings?.GetValue(connection) is MySqlConnectionStringBuilder kept)
                return kept;
            return new MySqlConnectionStringBuilder(connection.ConnectionString);
        }

        private static string Quote(string value) => "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";

        public void Dispose()
        {
        }
    }
}
