/*
 * Shows an editable grid of screen permissions for one owner, either a role or a user, on a WPF
 * UserControl. A subclass supplies the owner label and three data calls. Render must be called
 * once to build the controls and load the owners. Choosing an owner loads its rows into _rows,
 * which the grid edits in place. Save writes _rows back through the subclass, clears the shared
 * permission cache, and resets the dirty tracker that ConfirmDiscard consults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PermissionPersistence;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Permission;

namespace RalveDor.AppForms.Permission
{
    /// <summary>
    /// The permission matrix the role and user permission hosts show: an owner (role or user)
    /// chosen from a list, one row per catalogued screen with its flags, and a save through
    /// <see cref="PermissionRepository"/>.
    /// </summary>
    public abstract class PermissionMatrixSurface : UserControl
    {
        /// <summary>
        /// When false, the grid is read-only and Save is disabled; Save also checks this flag
        /// itself.
        /// </summary>
        private readonly bool _canEdit;
        private ComboBox _cboOwner;
        private DataGrid _grid;
        private TextBlock _status;
        private Button _btnSave;
        /// <summary>
        /// The list bound to the grid: grid edits change these records, and Save passes this same
        /// list on.
        /// </summary>
        private List<PermissionRecord> _rows = new List<PermissionRecord>();
        private protected readonly PermissionRepository Repository = new PermissionRepository();

        public MelroliaDirtyTracker Tracker { get; } = new MelroliaDirtyTracker();

        protected PermissionMatrixSurface(bool canEdit)
        {
            _canEdit = canEdit;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        protected abstract string OwnerLabel { get; }
        /// <summary>The owners to choose from: id and display name.</summary>
        protected abstract DataTable LoadOwners();
        protected abstract DataTable LoadPermissions(int ownerId);
        protected abstract bool SavePermissions(int ownerId, IEnumerable<PermissionRecord> rows);

        /// <summary>
        /// Controls are built and the tracker attached before owners load, because setting
        /// SelectedIndex at the end raises SelectionChanged, which loads the first owner's rows.
        /// </summary>
        public void Render()
        {
            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(FormKit.ComboField(OwnerLabel, out _cboOwner));
            _btnSave = FormKit.PrimaryButton("حفظ");
            _btnSave.IsEnabled = _canEdit;
            _btnSave.Click += (s, e) => Save();
            top.Children.Add(FormKit.ButtonRow(_btnSave));
            _status = FormKit.HelperText(string.Empty);
            top.Children.Add(_status);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            _grid = new DataGrid { AutoGenerateColumns = true, IsReadOnly = !_canEdit, CanUserAddRows = false, CanUserDeleteRows = false };
            root.Children.Add(_grid);
            Content = root;
            Tracker.TrackGrid(_grid);

            DataTable owners = LoadOwners();
            _cboOwner.ItemsSource = owners.DefaultView;
            // The owners table is read by position: column 0 gives the owner id and column 1 the
            // shown text, so it needs at least two columns.
            _cboOwner.SelectedValuePath = owners.Columns[0].ColumnName;
            _cboOwner.DisplayMemberPath = owners.Columns[1].ColumnName;
            _cboOwner.SelectionChanged += (s, e) => LoadSelected();
            // With no owners nothing is selected and the grid stays empty.
            if (owners.Rows.Count > 0) _cboOwner.SelectedIndex = 0;
        }

        /// <summary>
        /// Converts the selected value to an int, so 7 or "7" both give 7; null means no owner is
        /// chosen.
        /// </summary>
        private int? SelectedOwnerId => _cboOwner.SelectedValue == null ? (int?)null : Convert.ToInt32(_cboOwner.SelectedValue);

        private void LoadSelected()
        {
            if (SelectedOwnerId == null) return;
            int ownerId = SelectedOwnerId.Value;
            try
            {
                var records = new List<PermissionRecord>();
                foreach (DataRow row in LoadPermissions(ownerId).Rows)
                {
                    var record = new PermissionRecord();
                    PermissionSchema.ApplyDataRowToRecord(row, record);
                    records.Add(record);
                }
                // The copied records and the owner id go through NormalizeRows, and its result is
                // what the grid shows and Save writes.
                _rows = PermissionSchema.NormalizeRows(records, ownerId);
                _grid.ItemsSource = _rows;
                _status.Text = string.Empty;
                // Reset after binding so freshly loaded rows do not count as changes. On error the
                // previous rows stay bound and the message shows.
                Tracker.Reset();
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        }

        private void Save()
        {
            if (SelectedOwnerId == null || !_canEdit) return;
            try
            {
                // Commits a cell still in edit so its value reaches _rows before saving.
                _grid.CommitEdit();
                bool saved = SavePermissions(SelectedOwnerId.Value, _rows);
                // The cache is cleared after every save that does not throw, even when nothing was
                // saved.
                PermissionService.InvalidateCache();
                _status.Text = saved ? "تم الحفظ." : "لم يُحفظ شيء.";
                Tracker.Reset();
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        }

        /// <summary>True when there is nothing unsaved, or the user agrees to drop the changes.</summary>
        public bool ConfirmDiscard()
        {
            if (!Tracker.IsDirty) return true;
            return MessageBox.Show("توجد تغييرات غير محفوظة. تجاهلها؟", MelroliaDirtyTracker.DefaultTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
    }

    /// <summary>Role permissions: the matrix of one role (FrmRolePermissionsWpfHost).</summary>
    public sealed class RoleLookup : PermissionMatrixSurface
    {
        public RoleLookup(bool canEdit) : base(canEdit) { }
        protected override string OwnerLabel => "الدور";
        /// <summary>
        /// Role owners come from Role's lookup table, read by column position in Render.
        /// </summary>
        protected override DataTable LoadOwners() => new Role().Data_Get_Lkp();
        protected override DataTable LoadPermissions(int ownerId) => Repository.GetRolePermissions(ownerId);
        protected override bool SavePermissions(int ownerId, IEnumerable<PermissionRecord> rows) => Repository.SaveRolePermissions(ownerId, rows);
    }

    /// <summary>User permissions: the matrix of one user (FrmUserPermissionsWpfHost).</summary>
    public sealed class UserLookup : PermissionMatrixSurface
    {
        public UserLookup(bool canEdit) : base(canEdit) { }
        protected override string OwnerLabel => "المستخدم";
        protected override DataTable LoadOwners()
        {
            var user = new User();
            user.Data_Get_Lkp();
            return user.Dt_Get_Lkp;
        }
        protected override DataTable LoadPermissions(int ownerId) => Repository.GetUserPermissions(ownerId);
        protected override bool SavePermissions(int ownerId, IEnumerable<PermissionRecord> rows) => Repository.SaveUserPermissions(ownerId, rows);
    }
}
