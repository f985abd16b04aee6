using System;
using System.IO;
using System.Windows.Forms;
using App;
using DevExpress.XtraEditors;
using MySql.Data.MySqlClient;
using RalveDor.AppSettings;
using RalveDor.Classes;

namespace RalveDor.AppForms.ConectionSetting
{
    /// <summary>
    /// The connection settings: server, port, user, password and database of the MySQL connection.
    /// OK stores the tested connection in AppSettingsStore.DbPath, which every DatabaseAccess reads,
    /// and in the default profile of the application's JSON settings.
    /// </summary>
    public class FrmDbSettings : XtraForm
    {
        private readonly bool _isFirstRun;
        private readonly TextBox TxtServer = new TextBox();
        private readonly TextBox TxtPort = new TextBox();
        private readonly TextBox TxtUser = new TextBox();
        private readonly TextBox TxtPassword = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox TxtDatabase = new TextBox();
        private readonly Button BtnTest = new Button { Text = "اختبار الاتصال", AutoSize = true };
        private readonly Button BtnSave = new Button { Text = "حفظ", AutoSize = true };
        private readonly Button BtnCancel = new Button { Text = "إلغاء", AutoSize = true, DialogResult = DialogResult.Cancel };

        /// <summary>
        /// True after OK when the connection changed while the program was already running on
        /// another one, so the caller restarts it.
        /// </summary>
        public bool RestartRequested { get; private set; }

        public FrmDbSettings() : this(false)
        {
        }

        public FrmDbSettings(bool isFirstRun)
        {
            _isFirstRun = isFirstRun;
            Text = "إعدادات الاتصال";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AcceptButton = BtnSave;
            CancelButton = BtnCancel;

            TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(12) };
            AddRow(table, "الخادم", TxtServer);
            AddRow(table, "المنفذ", TxtPort);
            AddRow(table, "المستخدم", TxtUser);
            AddRow(table, "كلمة السر", TxtPassword);
            AddRow(table, "قاعدة البيانات", TxtDatabase);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.AddRange(new Control[] { BtnSave, BtnTest, BtnCancel });
            table.Controls.Add(buttons, 0, table.RowCount);
            table.SetColumnSpan(buttons, 2);
            Controls.Add(table);

            BtnTest.Click += BtnTest_Click;
            BtnSave.Click += BtnSave_Click;
            LoadCurrent();
        }

        /// <summary>
        /// A file or folder name of the program's data is taken under the ProgramData folder of
        /// ProgramDataManager; a rooted path is returned as it is.
        /// </summary>
        public static string ResolveLocalFilePath(string fileName)
        {
            return Path.Combine(ProgramDataManager.BaseDirectory, fileName ?? string.Empty);
        }

        private static void AddRow(TableLayoutPanel table, string caption, TextBox box)
        {
            box.Width = 220;
            table.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Right | AnchorStyles.Left }, 0, table.RowCount);
            table.Controls.Add(box, 1, table.RowCount);
            table.RowCount++;
        }

        private void LoadCurrent()
        {
            MySqlConnectionStringBuilder current;
            try
            {
                current = new MySqlConnectionStringBuilder(AppSettingsStore.Default.DbPath ?? string.Empty);
            }
            catch (ArgumentException)
            {
                current = new MySqlConnectionStringBuilder();
            }

            TxtServer.Text = current.Server;
            TxtPort.Text = current.Port.ToString();
            TxtUser.Text = current.UserID;
            TxtPassword.Text = current.Password;
            TxtDatabase.Text = current.Database;
        }

        private string BuildConnectionString()
        {
            uint port;
            if (!uint.TryParse(TxtPort.Text.Trim(), out port))
                port = 3306;
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder
            {
                Server = TxtServer.Text.Trim(),
                Port = port,
                UserID = TxtUser.Text.Trim(),
                Password = TxtPassword.Text,
                Database = TxtDatabase.Text.Trim()
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Opens the connection once; shows why when it fails.
        /// </summary>
        private bool TryConnect(string connectionString)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(connectionString))
                    connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "تعذر الاتصال بقاعدة البيانات:" + Environment.NewLine + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        private void BtnTest_Click(object sender, EventArgs e)
        {
            if (TryConnect(BuildConnectionString()))
                MessageBox.Show(this, "تم الاتصال بنجاح", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            string connectionString = BuildConnectionString();
            if (!TryConnect(connectionString))
                return;

            AppSettingsStore.Default.DbPath = connectionString;
            AppSettingsStore.Default.Save();

            AppConfigService.AppConfigRoot config = AppConfigService.LoadSafe();
            AppConfigService.DbProfile profile = AppConfigService.GetDefaultProfile(config).profile;
            MySqlConnectionStringBuilder saved = new MySqlConnectionStringBuilder(connectionString);
            profile.Server = saved.Server;
            profile.Port = saved.Port;
            profile.UserID = saved.UserID;
            profile.Password = saved.Password;
            profile.Database = saved.Database;
            profile.LastDatabase = saved.Database;
            AppConfigService.SaveSafe(config);

            bool changed = MelroliaDatabaseContext.Apply(connectionString, "إعدادات الاتصال");
            RestartRequested = changed && !_isFirstRun;
            DialogResult = DialogResult.OK;
        }
    }
}
