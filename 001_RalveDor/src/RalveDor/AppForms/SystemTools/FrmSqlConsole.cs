/*
 * A Windows Forms window that hosts a WPF surface in one ElementHost filling the form. The host
 * stays disabled until a one-time gate passes on first show. The gate checks view permission
 * first, then asks for a supervisor PIN, and closes the form if either fails. After passing, it
 * enables the host and writes an audit record that includes the database name parsed from the
 * stored connection string. On close, the host is detached and disposed.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using DevExpress.XtraEditors;
using App;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.AppForms.UserAndLogin;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// صندوق SQL — أداة إدارة خادم قاعدة البيانات. <para/>
    /// <b>بوابة الدخول:</b> صلاحية عرض النموذج، ثم رمز المشرف،
    /// وبعدها فقط تُفعَّل الواجهة. <para/>
    ///
    /// <b>الواجهة:</b> نموذج WPF يوضع في <see cref="ElementHost"/> واحد
    /// يغمر النموذج كاملاً.
    /// </summary>
    public sealed class FrmSqlConsole : XtraForm
    {
        private const string ThisForm = "FrmSqlConsole";

        private ElementHost _host;
        private SqlConsoleWpfSurface _surface;
        /// <summary>
        /// Set on the first OnShown so the gate and its dialogs run only once, even if OnShown is
        /// raised again.
        /// </summary>
        private bool _gateChecked;

        public FrmSqlConsole()
        {
            Text = "صندوق SQL";
            Name = ThisForm;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            BackColor = System.Drawing.Color.White;
            WindowState = FormWindowState.Maximized;
            ClientSize = new System.Drawing.Size(1100, 720);
            _surface = new SqlConsoleWpfSurface();
            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
            // The surface is unusable until RunGate passes both checks; every failure path closes
            // the form with the host still disabled.
            _host.Enabled = false;
            FormClosed += OnFormClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Clears both the WinForms wait cursor and the WPF-wide cursor override before the
            // gate shows its dialogs.
            UseWaitCursor = false;
            Mouse.OverrideCursor = null;
            if (_gateChecked)
                return;
            _gateChecked = true;
            RunGate();
        }

        private void RunGate()
        {
            try
            {
                if (!PermissionService.For(ThisForm).CanView)
                {
                    MessageBox.Show(
                        this,
                        "لا تملك صلاحية فتح "+"صندوق SQL"+".",
                        "صلاحيات",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    Close();
                    return;
                }
                // A false result from Require closes the form the same way a missing permission
                // does, without enabling the host.
                if (!FrmSupervisorPin.Require("صندوق SQL — محادثة مع الخادم مباشرة، أوامر بسيطة، وأدوات تشخيص.", this))
                {
                    Close();
                    return;
                }
                _host.Enabled = true;

                // === قناة جانبية: تسجيل فتح الأداة ===
                try
                {
                    // Returns an empty string when no connection string is stored or it fails to
                    // parse, so the record text then ends right after the tool name.
                    string activeDb = ResolveActiveDatabaseName();
                    new SystemRecord().Insert(
                        global::App.AppSettings2.Default.CurrUserName,
                        "فتح "+"صندوق SQL"+"" + activeDb,
                        SystemRecord.RecordLevel.CHANGE,
                        "255",
                        ThisForm);
                }
                catch (Exception)
                {
                    // قناة جانبية؛ لا تنسف الفتح.
                }
            }
            catch (Exception ex)
            {
                // Any exception from the permission lookup, the PIN prompt or enabling the host is
                // logged as a security error, shown to the user, and ends in closing the form.
                DaqiqErrorHandling.TryLogException(
                    ex, DaqiqErrorCategory.Security,
                    @"تعذر تجهيز بوابة الصندوق",
                    ThisForm, null, "تعذر تجهيز البوابة — أعِد المحاولة", null, null, null,
                    DaqiqErrorSeverity.Error);
                MessageBox.Show(
                    this,
                    "تعذر تجهيز البوابة — أعِد المحاولة",
                    "خطأ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Close();
            }
        }

        private static string ResolveActiveDatabaseName()
        {
            string connStr = AppSettingsStore.Default.DbPath;
            if (string.IsNullOrWhiteSpace(connStr))
                return string.Empty;
            try
            {
                // A malformed connection string raises ArgumentException, which is caught below
                // and yields an empty name instead of failing the audit text.
                var b = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(connStr, false);
                return b.Database ?? string.Empty;
            }
            catch (System.ArgumentException)
            {
                return string.Empty;
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // Detaches the WPF surface before disposing the host; nulling the field makes a
                // repeated call do nothing.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
