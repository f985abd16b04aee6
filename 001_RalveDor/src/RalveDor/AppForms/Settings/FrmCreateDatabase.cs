/*
 * Wraps the WPF create-database surface in a WinForms dialog through an ElementHost and turns the
 * surface's three events into a DialogResult, which closes the modal dialog. A create fills
 * CreatedDbName, CreatedUserID, CreatedPassword and OpenImmediately. Choosing an existing company
 * fills only SelectedExistingDbName. Both outcomes return OK, so the caller has to check which
 * property was set.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// The create-company-database dialog: hosts <see cref="CreateDatabaseWpfSurface"/> and hands
    /// its outcome (created database and its app user, or an existing company chosen) to the caller.
    /// </summary>
    public class FrmCreateDatabase : XtraForm
    {
        private ElementHost _host;
        private CreateDatabaseWpfSurface _surface;

        public string CreatedDbName { get; private set; }
        public string CreatedUserID { get; private set; }
        public string CreatedPassword { get; private set; }
        public string SelectedExistingDbName { get; private set; }
        public bool OpenImmediately { get; private set; }

        public FrmCreateDatabase(string adminConnStr, string templateSqlPath, string defaultUserID, string defaultPassword, string creatorUserName = null)
        {
            Name = nameof(FrmCreateDatabase);
            Text = "إنشاء قاعدة بيانات شركة";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(1000, 700);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            _surface = new CreateDatabaseWpfSurface(adminConnStr, templateSqlPath, defaultUserID, defaultPassword, creatorUserName);
            _surface.Succeeded += (dbName, appUser, appPass) =>
            {
                CreatedDbName = dbName;
                CreatedUserID = appUser;
                CreatedPassword = appPass;
                // Read from the surface when Succeeded fires, so it reflects the open-after-create
                // choice at that moment.
                OpenImmediately = _surface.OpenAfterCreateRequested;
                DialogResult = DialogResult.OK;
            };
            _surface.OpenExistingCompanyRequested += dbName =>
            {
                SelectedExistingDbName = dbName;
                DialogResult = DialogResult.OK;
            };
            _surface.CancelRequested += () => DialogResult = DialogResult.Cancel;
            _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
            Controls.Add(_host);
            // Detaches the WPF child before disposing the host. Setting the field to null turns
            // any later run of this handler into a no-op.
            FormClosed += (s, e) =>
            {
                if (_host == null) return;
                _host.Child = null;
                _host.Dispose();
                _host = null;
            };
        }
    }
}
