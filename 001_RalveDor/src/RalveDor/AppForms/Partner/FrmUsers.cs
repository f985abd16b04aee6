/*
 * Manages application users on a Windows Forms screen: a read-only grid lists the users, a
 * double-click loads one into the edit fields, and the buttons clear, save or delete that user.
 * The User object in _user is the shared state: ClearFields replaces it with a blank one,
 * EditSelected reloads it by id, and SaveUser and DeleteUser act on it. Permissions are read when
 * the form is shown and checked again inside each action, and exceptions are shown in the status
 * label rather than thrown.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using RalveDor.Permission;

namespace RalveDor.AppForms.Partner
{
    /// <summary>
    /// The users screen: the list of users and one user's sign-in name, full name, password, role
    /// and active flag, saved through <see cref="User"/> (Insert, Update, Delete, SetPassword) and
    /// gated by the signed-in user's permission record.
    /// </summary>
    public class FrmUsers : XtraForm
    {
        private const string ThisForm = "FrmUsers";
        private PermissionRecord _pr;
        /// <summary>
        /// Uses the record stored by OnShown, or looks it up again while none is stored.
        /// </summary>
        private PermissionRecord PR => _pr ?? PermissionService.For(ThisForm);

        /// <summary>1 opens the screen ready for a new user.</summary>
        public int _intFormState;

        /// <summary>
        /// The user being edited; a UserID of zero or less makes the next save an insert.
        /// </summary>
        private User _user = new User();
        private readonly DataGridView _grid = new DataGridView();
        private readonly TextBox _txtUserName = new TextBox();
        private readonly TextBox _txtFullName = new TextBox();
        private readonly TextBox _txtPassword = new TextBox { UseSystemPasswordChar = true };
        private readonly ComboBox _cboRole = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckBox _chkActive = new CheckBox { Text = "فعّال", Checked = true };
        private readonly SimpleButton _btnNew = new SimpleButton { Text = "جديد" };
        private readonly SimpleButton _btnSave = new SimpleButton { Text = "حفظ" };
        private readonly SimpleButton _btnDelete = new SimpleButton { Text = "حذف" };
        private readonly Label _lblStatus = new Label { AutoSize = true };

        public FrmUsers()
        {
            Name = ThisForm;
            Text = "المستخدمون";
            ClientSize = new System.Drawing.Size(900, 560);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            var fields = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            AddField(fields, "اسم الدخول", _txtUserName);
            AddField(fields, "الاسم الكامل", _txtFullName);
            AddField(fields, "كلمة المرور", _txtPassword);
            AddField(fields, "الدور", _cboRole);
            fields.Controls.Add(_chkActive);
            fields.Controls.Add(_lblStatus);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { _btnNew, _btnSave, _btnDelete });
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            Controls.Add(_grid);
            Controls.Add(buttons);
            Controls.Add(fields);

            _btnNew.Click += (s, e) => ClearFields();
            _btnSave.Click += (s, e) => SaveUser();
            _btnDelete.Click += (s, e) => DeleteUser();
            _grid.CellDoubleClick += (s, e) => EditSelected();
        }

        private static void AddField(TableLayoutPanel panel, string caption, Control editor)
        {
            editor.Width = 260;
            panel.Controls.Add(new Label { Text = caption, AutoSize = true });
            panel.Controls.Add(editor);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Permissions are re-read on every show, and the form closes at once when viewing is
            // not allowed. Save is enabled when either adding or editing is allowed, because
            // SaveUser decides which of the two applies.
            _pr = PermissionService.For(ThisForm);
            if (!PR.CanView)
            {
                Close();
                return;
            }
            _btnNew.Enabled = PR.CanAdd;
            _btnSave.Enabled = PR.CanAdd || PR.CanEdit;
            _btnDelete.Enabled = PR.CanDelete;
            LoadData();
            if (_intFormState == 1) ClearFields();
        }

        private void LoadData()
        {
            try
            {
                var lookup = new User();
                lookup.Data_Get_Lkp_Rols();
                _cboRole.DataSource = lookup.dtRoles;
                // Value and display members are set only when the roles table has at least two
                // columns, taken by position as id and then text.
                if (lookup.dtRoles.Columns.Count > 1)
                {
                    _cboRole.ValueMember = lookup.dtRoles.Columns[0].ColumnName;
                    _cboRole.DisplayMember = lookup.dtRoles.Columns[1].ColumnName;
                }
                var list = new User();
                list.Data_Get();
                // A second User instance fills the grid. If either query throws, the message goes
                // to the status label and the grid is not reassigned.
                _grid.DataSource = list.Dt_Get;
            }
            catch (Exception ex)
            {
                _lblStatus.Text = ex.Message;
            }
        }

        private void ClearFields()
        {
            // A fresh User has no saved id, so the next save inserts. The role combo keeps its
            // current choice.
            _user = new User();
            _txtUserName.Text = string.Empty;
            _txtFullName.Text = string.Empty;
            _txtPassword.Text = string.Empty;
            _chkActive.Checked = true;
            _txtUserName.Focus();
        }

        private void EditSelected()
        {
            // Acts only on a bound row whose table has a UserID column. The full record is then
            // reloaded by id rather than read from the grid.
            if (_grid.CurrentRow?.DataBoundItem is DataRowView row && row.Row.Table.Columns.Contains(nameof(User.UserID)))
            {
                _user = new User { UserID = Convert.ToInt32(row.Row[nameof(User.UserID)]) };
                _user.Data_Get_WithID();
                _txtUserName.Text = _user.UserName;
                _txtFullName.Text = _user.FullName;
                // The password box is emptied so that a save without typing keeps the stored
                // password (see the check in SaveUser).
                _txtPassword.Text = string.Empty;
                _chkActive.Checked = _user.IsActive;
                if (_user.RoleID.HasValue) _cboRole.SelectedValue = _user.RoleID.Value;
            }
        }

        private void SaveUser()
        {
            // New or existing is decided by UserID, and the matching add or edit permission is
            // required; without it the click does nothing.
            bool isNew = _user.UserID <= 0;
            if (isNew ? !PR.CanAdd : !PR.CanEdit) return;
            try
            {
                _user.UserName = _txtUserName.Text;
                _user.FullName = _txtFullName.Text.Trim();
                _user.IsActive = _chkActive.Checked;
                _user.RoleID = _cboRole.SelectedValue == null ? (int?)null : Convert.ToInt32(_cboRole.SelectedValue);
                // A new user always gets SetPassword, even with an empty box. An existing user's
                // password changes only when something was typed.
                if (isNew || _txtPassword.Text.Length > 0)
                    _user.SetPassword(_txtPassword.Text);
                // The fields are copied into _user before the duplicate check, which works on
                // those values. On a clash nothing is saved and the list is not reloaded.
                if (isNew ? _user.IsDuplicateForInsert() : _user.IsDuplicateForUpdate())
                {
                    _lblStatus.Text = "اسم المستخدم مستخدم من قبل.";
                    return;
                }
                if (isNew) _user.Insert(); else _user.Update();
                _lblStatus.Text = "تم الحفظ.";
                LoadData();
            }
            catch (Exception ex)
            {
                _lblStatus.Text = ex.Message;
            }
        }

        private void DeleteUser()
        {
            // Requires delete permission and a saved user, then a Yes in a confirmation box that
            // names the user.
            if (!PR.CanDelete || _user.UserID <= 0) return;
            if (XtraMessageBox.Show(this, "حذف المستخدم " + _user.UserName + "؟", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                _user.Delete();
                // Clearing afterwards points _user at a blank record instead of the deleted one.
                ClearFields();
                LoadData();
            }
            catch (Exception ex)
            {
                _lblStatus.Text = ex.Message;
            }
        }
    }
}
