/*
 * Manages the network's POS terminal records on a right-to-left WinForms screen, with a read-only
 * grid of terminals beside an editor panel for the focused one. On Load the form checks view
 * permission, themes the controls, has PosTerminalService ensure its schema, fills the cash-box
 * lookup and the printer list, binds the grid, and then focuses the terminal resolved for this
 * machine. Focusing a row copies its fields into the editor and stores its id in _currentPosId,
 * which Save, Activate and Deactivate act on. After each write through PosTerminalService, the
 * grid is reloaded and the same id is focused again.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using RalveDor.Classes;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Form that lists terminals and edits one at a time. The grid is only a selector, and all
    /// changes go through the editor controls and the service calls.
    /// </summary>
    public class FrmPosTerminals : XtraForm
    {
        /// <summary>
        /// Permission record fetched in Load. While it is null, the guards in SaveSelected and
        /// SetSelectedActive skip their permission checks.
        /// </summary>
        private PermissionRecord _permission = null;
        /// <summary>
        /// Last result of SearchTerminals, bound to the grid. SelectTerminalById scans it by
        /// data-source index.
        /// </summary>
        private DataTable _terminals = null;
        /// <summary>
        /// Cash boxes shown in the lookup, keyed by CashBoxId. EnsureSelectedCashBoxAccess treats
        /// membership in this table as permission to use a box.
        /// </summary>
        private DataTable _cashBoxes = null;
        /// <summary>
        /// Id of the terminal loaded into the editor. Zero or less means nothing is selected, and
        /// both write actions refuse to run.
        /// </summary>
        private int _currentPosId = 0;

        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.PanelControl pnlMain;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraEditors.LabelControl lblSubTitle;
        private DevExpress.XtraEditors.TextEdit txtSearch;
        private DevExpress.XtraEditors.SimpleButton btnRefresh;
        private DevExpress.XtraGrid.GridControl gcTerminals;
        private DevExpress.XtraGrid.Views.Grid.GridView gvTerminals;
        private DevExpress.XtraEditors.TextEdit txtDisplayName;
        private DevExpress.XtraEditors.TextEdit txtMachineName;
        private DevExpress.XtraEditors.TextEdit txtWindowsUser;
        private DevExpress.XtraEditors.LookUpEdit lkpCashBox;
        private DevExpress.XtraEditors.ComboBoxEdit cmbPrinter;
        private DevExpress.XtraEditors.TextEdit txtLastSeen;
        private DevExpress.XtraEditors.TextEdit txtLastUser;
        private DevExpress.XtraEditors.CheckEdit chkActive;
        private DevExpress.XtraEditors.MemoEdit txtNotes;
        private DevExpress.XtraEditors.SimpleButton btnSave;
        private DevExpress.XtraEditors.SimpleButton btnActivate;
        private DevExpress.XtraEditors.SimpleButton btnDeactivate;
        private DevExpress.XtraEditors.SimpleButton btnCurrentDevice;
        private DevExpress.XtraEditors.SimpleButton btnClose;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemSubTitle;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemSearch;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemRefresh;
        private DevExpress.XtraLayout.LayoutControlItem layoutGrid;
        private DevExpress.XtraLayout.LayoutControlGroup groupEditor;
        private DevExpress.XtraLayout.LayoutControlItem itemDisplayName;
        private DevExpress.XtraLayout.LayoutControlItem itemMachineName;
        private DevExpress.XtraLayout.LayoutControlItem itemWindowsUser;
        private DevExpress.XtraLayout.LayoutControlItem itemCashBox;
        private DevExpress.XtraLayout.LayoutControlItem itemPrinter;
        private DevExpress.XtraLayout.LayoutControlItem itemLastSeen;
        private DevExpress.XtraLayout.LayoutControlItem itemLastUser;
        private DevExpress.XtraLayout.LayoutControlItem itemActive;
        private DevExpress.XtraLayout.LayoutControlItem itemNotes;
        private DevExpress.XtraLayout.LayoutControlGroup groupButtons;
        private DevExpress.XtraLayout.LayoutControlItem itemSave;
        private DevExpress.XtraLayout.LayoutControlItem itemActivate;
        private DevExpress.XtraLayout.LayoutControlItem itemDeactivate;
        private DevExpress.XtraLayout.LayoutControlItem itemCurrent;
        private DevExpress.XtraLayout.LayoutControlItem itemClose;

        /// <summary>
        /// Falls back to a fresh PermissionService lookup when _permission has not been set yet,
        /// for example before Load runs.
        /// </summary>
        private PermissionRecord PR => _permission ?? PermissionService.For(this.Name);

        /// <summary>
        /// Read only by ApplyModernTheme during Load, so it must be set before the form is shown.
        /// Changing it afterwards has no effect.
        /// </summary>
        public bool IsDarkMode { get; set; } = false;

        public FrmPosTerminals()
        {
            InitializeComponent();

            // The designer sets only RightToLeft. RightToLeftLayout is also needed so the form
            // mirrors its whole layout rather than just the text direction.
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;

            this.Load += FrmPosTerminals_Load;

            // Buttons map directly onto the action methods. Activate and Deactivate share
            // SetSelectedActive and differ only in the flag they pass.
            btnRefresh.Click += (s, e) => LoadTerminals();
            btnSave.Click += (s, e) => SaveSelected();
            btnActivate.Click += (s, e) => SetSelectedActive(true);
            btnDeactivate.Click += (s, e) => SetSelectedActive(false);
            btnCurrentDevice.Click += (s, e) => LoadCurrentDeviceTerminal(true);
            btnClose.Click += (s, e) => Close();

            // Moving focus and double-clicking both refresh the editor from the focused row. The
            // double-click reloads it even when focus did not move.
            gvTerminals.FocusedRowChanged += GvTerminals_FocusedRowChanged;
            gvTerminals.DoubleClick += (s, e) => LoadSelectedToEditor();
        }

        private void FrmPosTerminals_Load(object sender, EventArgs e)
        {
            try
            {
                // The record is stored in the field here, so PR stops doing fresh lookups from
                // this point on.
                _permission = PermissionService.For(this.Name);
                if (_permission != null && !_permission.CanView)
                {
                    MessageBox.Show(this, "شما مجوز مشاهده پایانه فروش را ندارید.", "مجوزها", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Posts Close to the message queue, so the form closes after this Load handler
                    // returns rather than from inside it.
                    BeginInvoke(new Action(Close));
                    return;
                }

                ApplyModernTheme();
                // Runs before any data load, because the cash-box, terminal and current-device
                // queries below depend on the service's tables.
                PosTerminalService.EnsureSchema();
                LoadCashBoxes();
                LoadPrinters();
                ConfigureGrid();
                ApplyPermissionsToEditor();
                // The grid is bound before the current-device lookup because SelectTerminalById
                // searches _terminals, which this call fills.
                LoadTerminals();
                // Passes false so that opening the form focuses this machine's terminal silently.
                // When no terminal resolves, focus stays on whatever the grid chose.
                LoadCurrentDeviceTerminal(false);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "نمایش فرم پایانه‌های فروش", this.Name, null, "FrmPosTerminals_Load", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(this, "بارگذاری فرم پایانه فروش با خطا مواجه شد.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Enables the editor controls from the permission record. Machine name, Windows user,
        /// last-seen and last-user fields are read-only in the designer, so they are not toggled
        /// here.
        /// </summary>
        private void ApplyPermissionsToEditor()
        {
            // Edit rights come from CanEdit or CanApprove, and toggle rights from CanDelete or
            // CanApprove, so CanApprove alone unlocks every action.
            bool canEdit = PR.CanEdit || PR.CanApprove;
            bool canToggle = PR.CanDelete || PR.CanApprove;

            btnSave.Enabled = canEdit;
            btnActivate.Enabled = canToggle;
            btnDeactivate.Enabled = canToggle;
            txtDisplayName.Enabled = canEdit;
            lkpCashBox.Enabled = canEdit;
            cmbPrinter.Enabled = canEdit;
            // The Active checkbox stays usable with either right. SaveSelected also sends its
            // state.
            chkActive.Enabled = canEdit || canToggle;
            txtNotes.Enabled = canEdit;
        }

        /// <summary>
        /// Picks a dark or light palette from IsDarkMode and applies it to the form, panel,
        /// editors, buttons and grid rows and header.
        /// </summary>
        private void ApplyModernTheme()
        {
            var bg = IsDarkMode ? Color.FromArgb(18, 22, 25) : Color.FromArgb(244, 247, 250);
            var panel = IsDarkMode ? Color.FromArgb(25, 30, 33) : Color.White;
            var fore = IsDarkMode ? Color.FromArgb(235, 239, 244) : Color.FromArgb(34, 40, 47);
            var input = IsDarkMode ? Color.FromArgb(35, 40, 44) : Color.FromArgb(238, 242, 246);
            // The accent colour is used for the Save button alone, which also gets white text.
            // Every other button shares the neutral button colour.
            var accent = Color.FromArgb(245, 158, 22);

            this.BackColor = bg;
            pnlMain.BackColor = panel;

            foreach (var edit in new BaseEdit[] { txtDisplayName, txtMachineName, txtWindowsUser, lkpCashBox, cmbPrinter, txtLastSeen, txtLastUser, txtNotes })
            {
                edit.Properties.Appearance.BackColor = input;
                edit.Properties.Appearance.ForeColor = fore;
                edit.Properties.Appearance.Options.UseBackColor = true;
                edit.Properties.Appearance.Options.UseForeColor = true;
            }

            foreach (var btn in new SimpleButton[] { btnRefresh, btnSave, btnActivate, btnDeactivate, btnCurrentDevice, btnClose })
            {
                btn.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F, System.Drawing.FontStyle.Bold);
                btn.Appearance.Options.UseFont = true;
                btn.Appearance.BackColor = (btn == btnSave) ? accent : (IsDarkMode ? Color.FromArgb(44, 50, 55) : Color.FromArgb(234, 239, 245));
                btn.Appearance.ForeColor = (btn == btnSave) ? Color.White : fore;
                btn.Appearance.Options.UseBackColor = true;
                btn.Appearance.Options.UseForeColor = true;
            }

            gvTerminals.Appearance.Row.BackColor = panel;
            gvTerminals.Appearance.Row.ForeColor = fore;
            gvTerminals.Appearance.HeaderPanel.BackColor = input;
            gvTerminals.Appearance.HeaderPanel.ForeColor = fore;
            gvTerminals.Appearance.Row.Options.UseBackColor = true;
            gvTerminals.Appearance.Row.Options.UseForeColor = true;
            gvTerminals.Appearance.HeaderPanel.Options.UseBackColor = true;
            gvTerminals.Appearance.HeaderPanel.Options.UseForeColor = true;
        }

        /// <summary>
        /// Rebuilds _cashBoxes from the account lookup and binds it to lkpCashBox, with AccNo and
        /// AccName shown as the dropdown columns.
        /// </summary>
        private void LoadCashBoxes()
        {
            _cashBoxes = new DataTable();
            _cashBoxes.Columns.Add("CashBoxId", typeof(int));
            _cashBoxes.Columns.Add("AccNo", typeof(string));
            _cashBoxes.Columns.Add("AccName", typeof(string));
            _cashBoxes.Columns.Add("DisplayText", typeof(string));

            // This id-0 row is added before the query, so the lookup has an entry even if loading
            // fails. EnsureSelectedCashBoxAccess rejects id 0.
            _cashBoxes.Rows.Add(0, "جعبه پولی پیشفرض", "", "");

            try
            {
                var acc = new Account();
                acc.Data_Get_LkpAcc_CashBox(true);

                // If the source table is null, an empty Rows collection stands in, so the loop
                // runs zero times instead of throwing.
                foreach (DataRow row in acc.Dt_Get_LkpCashBox?.Rows ?? new DataTable().Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                        continue;

                    var id = Int(row, "CashBoxId");
                    // Ids of zero or less are skipped, which keeps 0 for the default row alone.
                    // Duplicate positive ids are not filtered.
                    if (id <= 0) continue;

                    var accNo = Str(row, "AccNo");
                    var accName = Str(row, "AccName");
                    // Example: AccNo "101" and AccName "Main" give "101 – Main", while a blank
                    // AccNo gives just "Main".
                    var display = string.IsNullOrWhiteSpace(accNo) ? accName : (accNo + " – " + accName);
                    _cashBoxes.Rows.Add(id, accNo, accName, display);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "بارگذاری جعبه‌های پولی", this.Name, null, "LoadCashBoxes", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(this, "بارگذاری جعبه‌های پولی با خطا مواجه شد.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Binding happens after the try/catch, so the lookup is configured even when the query
            // failed and only the default row exists.
            lkpCashBox.Properties.DataSource = _cashBoxes;
            lkpCashBox.Properties.ValueMember = "CashBoxId";
            lkpCashBox.Properties.DisplayMember = "DisplayText";
            lkpCashBox.Properties.NullText = "";
            lkpCashBox.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoComplete;
            lkpCashBox.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            lkpCashBox.Properties.Columns.Clear();
            lkpCashBox.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("AccNo", "شماره", 100));
            lkpCashBox.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("AccName", "نام جعبه پولی", 260));
        }

        /// <summary>
        /// Fills the printer combo with an empty first entry followed by each non-blank installed
        /// printer name. The empty entry lets a terminal be saved with no printer.
        /// </summary>
        private void LoadPrinters()
        {
            cmbPrinter.Properties.Items.Clear();
            cmbPrinter.Properties.Items.Add("");

            try
            {
                foreach (string printerName in PrinterSettings.InstalledPrinters)
                {
                    if (!string.IsNullOrWhiteSpace(printerName))
                        cmbPrinter.Properties.Items.Add(printerName);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, "دریافت لیست چاپگرهای ویندوز در فرم مدیریت پایانه‌های فروش", this.Name, null, "LoadPrinters", null, null, null, MelroliaErrorSeverity.Error);
                // On failure the combo holds only the empty entry, and this NullText tells the
                // user the list could not be read.
                cmbPrinter.Properties.NullText = "لیست چاپگرها در دسترس نیست";
            }
        }

        /// <summary>
        /// Sets view options only. The columns are cleared here and rebuilt by
        /// ConfigureTerminalColumns after each bind, and the grid is non-editable so all changes go
        /// through the editor panel.
        /// </summary>
        private void ConfigureGrid()
        {
            gvTerminals.Columns.Clear();
            gvTerminals.OptionsView.ShowGroupPanel = false;
            gvTerminals.OptionsView.ShowAutoFilterRow = true;
            gvTerminals.OptionsView.ShowIndicator = false;
            gvTerminals.OptionsBehavior.Editable = false;
            gvTerminals.OptionsSelection.EnableAppearanceFocusedCell = false;
            gvTerminals.RowHeight = 32;
        }

        /// <summary>
        /// Runs the search with the text box value, rebinds the grid, rebuilds its columns and
        /// pushes the focused row into the editor.
        /// </summary>
        private void LoadTerminals()
        {
            try
            {
                // A null EditValue becomes an empty string, so the search runs with empty text
                // instead of failing.
                string search = Convert.ToString(txtSearch.EditValue ?? "") ?? "";
                _terminals = PosTerminalService.SearchTerminals(search, true);
                gcTerminals.DataSource = _terminals;
                ConfigureTerminalColumns();
                // Calls the focus handler directly because rebinding may not raise
                // FocusedRowChanged. If the result is empty, the editor and _currentPosId keep
                // their previous values.
                GvTerminals_FocusedRowChanged(null, null);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "بارگیری پایانه‌های فروش", this.Name, null, "LoadTerminals", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(this, "بارگیری پایانه‌های فروش با خطا مواجه شد.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Clears and re-adds every column after each bind so captions, widths and the date format
        /// stay fixed whatever columns the bound table carries.
        /// </summary>
        private void ConfigureTerminalColumns()
        {
            gvTerminals.Columns.Clear();
            AddColumn("PoID", "PoID", 70);
            AddColumn("DisplayName", "نام نمایشی", 180);
            AddColumn("MachineName", "نام دستگاه", 150);
            AddColumn("WindowsUser", "کاربر ویندوز", 130);
            AddColumn("CashBoxDisplay", "جعبه پولی", 180);
            AddColumn("PrinterName", "چاپگر پشتیبان", 180);
            // This format matches the string that DT writes into txtLastSeen, so the grid and the
            // editor show the same timestamp text.
            AddColumn("LastSeenDT", "آخرین اتصال", 140, "yyyy-MM-dd HH:mm:ss");
            AddColumn("LastUserName", "آخرین کاربر", 130);
            AddColumn("IsActive", "فعال", 70);
            AddColumn("ChangedBy", "کاربر", 80);
            AddColumn("ChangedDT", "زمان تغییر", 80);
            AddColumn("Notes", "توضیحات", 220);
            RalveDor.Classes.DaqiqUiPerformanceHelper.SafeBestFitColumns(gvTerminals, "ConfigureTerminalColumns", 100);
        }

        /// <summary>
        /// Adds a visible column. Any non-blank format marks the column as DateTime, so the format
        /// argument only suits date fields.
        /// </summary>
        private void AddColumn(string fieldName, string caption, int width, string format = null)
        {
            var col = gvTerminals.Columns.AddVisible(fieldName, caption);
            col.Width = width;
            if (!string.IsNullOrWhiteSpace(format))
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                col.DisplayFormat.FormatString = format;
            }
        }

        private void GvTerminals_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            LoadSelectedToEditor();
        }

        /// <summary>
        /// Copies the focused row into the editor and sets _currentPosId. With no focused row it
        /// returns at once and leaves every field unchanged.
        /// </summary>
        private void LoadSelectedToEditor()
        {
            var row = gvTerminals.GetFocusedDataRow();
            if (row == null)
                return;

            _currentPosId = Int(row, "PoID");
            txtDisplayName.EditValue = Str(row, "DisplayName");
            txtMachineName.EditValue = Str(row, "MachineName");
            txtWindowsUser.EditValue = Str(row, "WindowsUser");
            // A missing or non-numeric cash-box value becomes 0, which selects the default lookup
            // row.
            lkpCashBox.EditValue = Int(row, "CashBoxID");
            cmbPrinter.EditValue = Str(row, "PrinterName");
            txtLastSeen.EditValue = DT(row, "LastSeenDT");
            txtLastUser.EditValue = Str(row, "LastUserName");
            // Defaults to checked when IsActive is missing, null or not convertible.
            chkActive.Checked = Bool(row, "IsActive", true);
            txtNotes.EditValue = Str(row, "Notes");
        }

        /// <summary>
        /// Saves the editable fields of the selected terminal after checking selection, edit rights
        /// and, for active terminals, cash-box access.
        /// </summary>
        private void SaveSelected()
        {
            try
            {
                if (_currentPosId <= 0)
                {
                    MessageBox.Show(this, "ابتدا یک پایانه فروش را از فهرست انتخاب کنید.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (_permission != null && !_permission.CanEdit && !_permission.CanApprove)
                {
                    MessageBox.Show(this, "شما مجوز ویرایش پایانه فروش را ندارید.", "مجوزها", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Only an active terminal must carry a listed cash box. An inactive one can be
                // saved with the default id 0.
                if (chkActive.Checked)
                {
                    if (!EnsureSelectedCashBoxAccess())
                    {
                        MessageBox.Show(this, "جعبه پولی انتخاب شده جزو جعبه‌های پولی مجاز کاربر نیست." + Environment.NewLine + "جعبه پولی انتخاب شده جزو جعبه‌های مجاز کاربر نیست.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                // Machine name, Windows user and the last-seen fields are not sent, because they
                // are display-only here.
                PosTerminalService.UpdateTerminal(
                    _currentPosId,
                    Convert.ToString(txtDisplayName.EditValue ?? ""),
                    ValueToInt(lkpCashBox.EditValue),
                    Convert.ToString(cmbPrinter.EditValue ?? ""),
                    chkActive.Checked,
                    Convert.ToString(txtNotes.EditValue ?? ""));

                MessageBox.Show(this, "اطلاعات پایانه فروش ذخیره شد.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloading moves grid focus, so the saved id is focused again afterwards to keep
                // the editor on the same terminal.
                LoadTerminals();
                SelectTerminalById(_currentPosId);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "ذخیره پایانه فروش", this.Name, null, "SaveSelected", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(this, "خطا در ذخیره‌سازی پایانه فروش.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Changes only the active flag of the selected terminal. Other unsaved edits in the panel
        /// are not written by this path.
        /// </summary>
        private void SetSelectedActive(bool isActive)
        {
            try
            {
                if (_currentPosId <= 0)
                {
                    MessageBox.Show(this, "ابتدا یک پایانه فروش را از فهرست انتخاب کنید.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (_permission != null && !_permission.CanDelete && !_permission.CanApprove)
                {
                    MessageBox.Show(this, "شما مجوز فعال یا غیرفعال کردن پایانه فروش را ندارید.", "مجوزها", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Deactivating asks for confirmation and stops unless the user answers Yes.
                // Activating instead requires an allowed cash box.
                if (!isActive)
                {
                    if (MessageBox.Show(this, "با غیرفعال کردن این پایانه، این سیستم دسترسی به فروش تحت این پایانه را از دست می‌دهد. در صورت فعال بودن موتور ثبت تحت شبکه، آن را نیز خاموش کنید. ادامه داده شود؟", "تأیید وضعیت پایانه", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                        return;
                }
                else
                {
                    // Checks the lookup's current value, which may differ from the stored row if
                    // the user changed it without saving.
                    if (!EnsureSelectedCashBoxAccess())
                    {
                        MessageBox.Show(this, "نمی‌توان پایانه‌ای که جعبه پولی مجازی برای کاربر جاری ندارد را فعال کرد.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                PosTerminalService.SetActive(_currentPosId, isActive);
                LoadTerminals();
                SelectTerminalById(_currentPosId);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "تغییر وضعیت فعال پایانه", this.Name, null, "SetSelectedActive", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(this, "خطا در تغییر وضعیت پایانه فروش.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns true only when the lookup holds a positive id that also appears in _cashBoxes.
        /// For example, the default 0 gives false, and an id of 7 gives true only if a row with
        /// CashBoxId 7 was loaded. Any exception also gives false.
        /// </summary>
        private bool EnsureSelectedCashBoxAccess()
        {
            try
            {
                int cashBoxId = ValueToInt(lkpCashBox.EditValue);
                if (cashBoxId <= 0)
                    return false;

                if (_cashBoxes == null)
                    return false;

                foreach (System.Data.DataRow row in _cashBoxes.Rows)
                {
                    if (ValueToInt(row["CashBoxId"]) == cashBoxId)
                        return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the service for this machine's terminal and focuses it. When none resolves, it
        /// returns without any message, even when showMessage is true.
        /// </summary>
        private void LoadCurrentDeviceTerminal(bool showMessage = true)
        {
            try
            {
                var terminal = PosTerminalService.ResolveCurrentTerminal(0, false);
                if (terminal == null || terminal.PosID <= 0)
                    return;

                // Focuses the resolved terminal in the current grid data. A terminal absent from
                // _terminals, for example one filtered out by the search text, is not focused.
                SelectTerminalById(terminal.PosID);

                if (showMessage)
                    MessageBox.Show(this, "پایانه مربوط به این سیستم بارگذاری شد.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "دریافت پایانه جاری دستگاه", this.Name, null, "LoadCurrentDeviceTerminal", null, null, null, MelroliaErrorSeverity.Error);
                if (showMessage)
                    MessageBox.Show(this, "پایانه مربوط به این سیستم یافت نشد. امکان دارد هنوز ثبت نشده باشد.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Focuses the grid row whose PoID equals posId and reloads the editor from it. Nothing
        /// changes when no row matches.
        /// </summary>
        private void SelectTerminalById(int posId)
        {
            if (posId <= 0 || _terminals == null)
                return;

            for (int i = 0; i < _terminals.Rows.Count; i++)
            {
                if (Int(_terminals.Rows[i], "PoID") == posId)
                {
                    // GetRowHandle maps the data-source index to the view's row handle, so the
                    // match still holds when the grid is sorted.
                    gvTerminals.FocusedRowHandle = gvTerminals.GetRowHandle(i);
                    // Loads the editor explicitly, because setting the handle raises no
                    // FocusedRowChanged when that row was already focused.
                    LoadSelectedToEditor();
                    break;
                }
            }
        }

        /// <summary>
        /// Converts any value to int, giving 0 for null, DBNull or failed conversions. For example,
        /// "12" gives 12, "abc" gives 0, and 3.6 rounds to 4.
        /// </summary>
        private static int ValueToInt(object value)
        {
            try
            {
                if (value == null || value == DBNull.Value)
                    return 0;
                return Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Gives 0 when the row is null or lacks the column. Conversion failures are already caught
        /// by ValueToInt.
        /// </summary>
        private static int Int(DataRow row, string fieldName)
        {
            if (row != null && row.Table.Columns.Contains(fieldName))
                return ValueToInt(row[fieldName]);
            return 0;
        }

        /// <summary>
        /// Reads a column as text, giving an empty string when the row, column or value is missing
        /// or the read throws.
        /// </summary>
        private static string Str(DataRow row, string fieldName)
        {
            try
            {
                if (row == null || !row.Table.Columns.Contains(fieldName) || row[fieldName] == DBNull.Value)
                    return "";
                return Convert.ToString(row[fieldName]) ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Reads a column as bool, returning the caller's fallback when the column is missing, null
        /// or not convertible.
        /// </summary>
        private static bool Bool(DataRow row, string fieldName, bool fallback)
        {
            try
            {
                if (row == null || !row.Table.Columns.Contains(fieldName) || row[fieldName] == DBNull.Value)
                    return fallback;
                return Convert.ToBoolean(row[fieldName]);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Formats a date column as "yyyy-MM-dd HH:mm:ss", or returns an empty string. String
        /// values are parsed with the current culture.
        /// </summary>
        private static string DT(DataRow row, string fieldName)
        {
            try
            {
                if (row == null || !row.Table.Columns.Contains(fieldName) || row[fieldName] == DBNull.Value)
                    return "";
                return Convert.ToDateTime(row[fieldName]).ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Standard form disposal that releases the designer component container before the base
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: Root holds the subtitle, the search row, the grid, the editor group and
        /// a borderless button row. Every control is placed through a LayoutControlItem, and the
        /// BeginInit/EndInit pairs bracket the setup.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlMain = new DevExpress.XtraEditors.PanelControl();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.lblSubTitle = new DevExpress.XtraEditors.LabelControl();
            this.txtSearch = new DevExpress.XtraEditors.TextEdit();
            this.btnRefresh = new DevExpress.XtraEditors.SimpleButton();
            this.gcTerminals = new DevExpress.XtraGrid.GridControl();
            this.gvTerminals = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.txtDisplayName = new DevExpress.XtraEditors.TextEdit();
            this.txtMachineName = new DevExpress.XtraEditors.TextEdit();
            this.txtWindowsUser = new DevExpress.XtraEditors.TextEdit();
            this.lkpCashBox = new DevExpress.XtraEditors.LookUpEdit();
            this.cmbPrinter = new DevExpress.XtraEditors.ComboBoxEdit();
            this.txtLastSeen = new DevExpress.XtraEditors.TextEdit();
            this.txtLastUser = new DevExpress.XtraEditors.TextEdit();
            this.chkActive = new DevExpress.XtraEditors.CheckEdit();
            this.txtNotes = new DevExpress.XtraEditors.MemoEdit();
            this.btnSave = new DevExpress.XtraEditors.SimpleButton();
            this.btnActivate = new DevExpress.XtraEditors.SimpleButton();
            this.btnDeactivate = new DevExpress.XtraEditors.SimpleButton();
            this.btnCurrentDevice = new DevExpress.XtraEditors.SimpleButton();
            this.btnClose = new DevExpress.XtraEditors.SimpleButton();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItemSubTitle = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemSearch = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemRefresh = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutGrid = new DevExpress.XtraLayout.LayoutControlItem();
            this.groupEditor = new DevExpress.XtraLayout.LayoutControlGroup();
            this.itemDisplayName = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemMachineName = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemWindowsUser = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemCashBox = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemPrinter = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemLastSeen = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemLastUser = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemActive = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemNotes = new DevExpress.XtraLayout.LayoutControlItem();
            this.groupButtons = new DevExpress.XtraLayout.LayoutControlGroup();
            this.itemSave = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemActivate = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemDeactivate = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemCurrent = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemClose = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.pnlMain)).BeginInit();
            this.pnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtSearch.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gcTerminals)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvTerminals)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtDisplayName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtMachineName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtWindowsUser.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCashBox.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbPrinter.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtLastSeen.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtLastUser.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActive.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNotes.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemSubTitle)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemSearch)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemRefresh)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupEditor)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemDisplayName)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemMachineName)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemWindowsUser)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemCashBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemPrinter)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemLastSeen)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemLastUser)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemActive)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemNotes)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupButtons)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemSave)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemActivate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemDeactivate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemCurrent)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemClose)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlMain.Controls.Add(this.layoutControl1);
            this.pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlMain.Location = new System.Drawing.Point(0, 0);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Padding = new System.Windows.Forms.Padding(6, 5, 6, 5);
            this.pnlMain.Size = new System.Drawing.Size(1250, 604);
            this.pnlMain.TabIndex = 0;
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.lblSubTitle);
            this.layoutControl1.Controls.Add(this.txtSearch);
            this.layoutControl1.Controls.Add(this.btnRefresh);
            this.layoutControl1.Controls.Add(this.gcTerminals);
            this.layoutControl1.Controls.Add(this.txtDisplayName);
            this.layoutControl1.Controls.Add(this.txtMachineName);
            this.layoutControl1.Controls.Add(this.txtWindowsUser);
            this.layoutControl1.Controls.Add(this.lkpCashBox);
            this.layoutControl1.Controls.Add(this.cmbPrinter);
            this.layoutControl1.Controls.Add(this.txtLastSeen);
            this.layoutControl1.Controls.Add(this.txtLastUser);
            this.layoutControl1.Controls.Add(this.chkActive);
            this.layoutControl1.Controls.Add(this.txtNotes);
            this.layoutControl1.Controls.Add(this.btnSave);
            this.layoutControl1.Controls.Add(this.btnActivate);
            this.layoutControl1.Controls.Add(this.btnDeactivate);
            this.layoutControl1.Controls.Add(this.btnCurrentDevice);
            this.layoutControl1.Controls.Add(this.btnClose);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(6, 5);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1238, 594);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // lblSubTitle
            // 
            this.lblSubTitle.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.lblSubTitle.Appearance.Options.UseFont = true;
            this.lblSubTitle.Location = new System.Drawing.Point(680, 14);
            this.lblSubTitle.Name = "lblSubTitle";
            this.lblSubTitle.Size = new System.Drawing.Size(542, 23);
            this.lblSubTitle.StyleController = this.layoutControl1;
            this.lblSubTitle.TabIndex = 1;
            this.lblSubTitle.Text = "POS terminals registered on this network";
            // 
            // txtSearch
            // 
            this.txtSearch.Location = new System.Drawing.Point(205, 43);
            this.txtSearch.Name = "txtSearch";
            this.txtSearch.Properties.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.txtSearch.Properties.Appearance.Options.UseFont = true;
            this.txtSearch.Size = new System.Drawing.Size(904, 38);
            this.txtSearch.StyleController = this.layoutControl1;
            this.txtSearch.TabIndex = 2;
            // 
            // btnRefresh
            // 
            this.btnRefresh.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.btnRefresh.Appearance.Options.UseFont = true;
            this.btnRefresh.Location = new System.Drawing.Point(16, 43);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(183, 38);
            this.btnRefresh.StyleController = this.layoutControl1;
            this.btnRefresh.TabIndex = 3;
            this.btnRefresh.Text = "Refresh";
            // 
            // gcTerminals
            // 
            this.gcTerminals.Location = new System.Drawing.Point(16, 87);
            this.gcTerminals.MainView = this.gvTerminals;
            this.gcTerminals.Name = "gcTerminals";
            this.gcTerminals.Size = new System.Drawing.Size(725, 457);
            this.gcTerminals.TabIndex = 4;
            this.gcTerminals.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gvTerminals});
            // 
            // gvTerminals
            // 
            this.gvTerminals.DetailHeight = 306;
            this.gvTerminals.GridControl = this.gcTerminals;
            this.gvTerminals.Name = "gvTerminals";
            this.gvTerminals.OptionsView.ShowGroupPanel = false;
            // 
            // txtDisplayName
            // 
            this.txtDisplayName.Location = new System.Drawing.Point(763, 128);
            this.txtDisplayName.Name = "txtDisplayName";
            this.txtDisplayName.Properties.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.txtDisplayName.Properties.Appearance.Options.UseFont = true;
            this.txtDisplayName.Size = new System.Drawing.Size(330, 38);
            this.txtDisplayName.StyleController = this.layoutControl1;
            this.txtDisplayName.TabIndex = 5;
            // 
            // txtMachineName
            // 
            this.txtMachineName.Location = new System.Drawing.Point(763, 172);
            this.txtMachineName.Name = "txtMachineName";
            this.txtMachineName.Properties.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.txtMachineName.Properties.Appearance.Options.UseFont = true;
            this.txtMachineName.Properties.ReadOnly = true;
            this.txtMachineName.Size = new System.Drawing.Size(330, 38);
            this.txtMachineName.StyleController = this.layoutControl1;
            this.txtMachineName.TabIndex = 6;
            // 
            // txtWindowsUser
            // 
            this.txtWindowsUser.Location = new System.Drawing.Point(763, 216);
            this.txtWindowsUser.Name = "txtWindowsUser";
            this.txtWindowsUser.Properties.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.txtWindowsUser.Properties.Appearance.Options.UseFont = true;
            this.txtWindowsUser.Properties.ReadOnly = true;
            this.txtWindowsUser.Size = new System.Drawing.Size(330, 38);
            this.txtWindowsUser.StyleController = this.layoutControl1;
            this.txtWindowsUser.TabIndex = 7;
            // 
            // lkpCashBox
            // 
            this.lkpCashBox.Location = new System.Drawing.Point(763, 260);
            this.lkpCashBox.Name = "lkpCashBox";
            this.lkpCashBox.Properties.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.lkpCashBox.Properties.Appearance.Options.UseFont = true;
            this.lkpCashBox.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpCashBox.Size = new System.Drawing.Size(330, 38);
            this.lkpCashBox.StyleController = this.layoutControl1;
            this.lkpCashBox.TabIndex = 8;
            // 
            // cmbPrinter
            // 
            this.cmbPrinter.Location = new System.Drawing.Point(763, 304);
            this.cmbPrinter.Name = "cmbPrinter";
            this.cmbPrinter.Properties.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.cmbPrinter.Properties.Appearance.Options.UseFont = true;
            this.cmbPrinter.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbPrinter.Size = new System.Drawing.Size(330, 38);
            this.cmbPrinter.StyleController = this.layoutControl1;
            this.cmbPrinter.TabIndex = 9;
            // 
            // txtLastSeen
            // 
            this.txtLastSeen.Location = new System.Drawing.Point(763, 348);
            this.txtLastSeen.Name = "txtLastSeen";
            this.txtLastSeen.Properties.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.txtLastSeen.Properties.Appearance.Options.UseFont = true;
            this.txtLastSeen.Properties.ReadOnly = true;
            this.txtLastSeen.Size = new System.Drawing.Size(330, 38);
            this.txtLastSeen.StyleController = this.layoutControl1;
            this.txtLastSeen.TabIndex = 10;
            // 
            // txtLastUser
            // 
            this.txtLastUser.Location = new System.Drawing.Point(763, 392);
            this.txtLastUser.Name = "txtLastUser";
            this.txtLastUser.Properties.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.txtLastUser.Properties.Appearance.Options.UseFont = true;
            this.txtLastUser.Properties.ReadOnly = true;
            this.txtLastUser.Size = new System.Drawing.Size(330, 38);
            this.txtLastUser.StyleController = this.layoutControl1;
            this.txtLastUser.TabIndex = 11;
            // 
            // chkActive
            // 
            this.chkActive.Location = new System.Drawing.Point(763, 436);
            this.chkActive.Name = "chkActive";
            this.chkActive.Properties.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.chkActive.Properties.Appearance.Options.UseFont = true;
            this.chkActive.Properties.Caption = "Active terminal";
            this.chkActive.Size = new System.Drawing.Size(443, 27);
            this.chkActive.StyleController = this.layoutControl1;
            this.chkActive.TabIndex = 12;
            // 
            // txtNotes
            // 
            this.txtNotes.Location = new System.Drawing.Point(763, 469);
            this.txtNotes.Name = "txtNotes";
            this.txtNotes.Properties.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.txtNotes.Properties.Appearance.Options.UseFont = true;
            this.txtNotes.Size = new System.Drawing.Size(330, 61);
            this.txtNotes.StyleController = this.layoutControl1;
            this.txtNotes.TabIndex = 13;
            // 
            // btnSave
            // 
            this.btnSave.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.btnSave.Appearance.Options.UseFont = true;
            this.btnSave.Location = new System.Drawing.Point(987, 550);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(235, 30);
            this.btnSave.StyleController = this.layoutControl1;
            this.btnSave.TabIndex = 14;
            this.btnSave.Text = "Save";
            // 
            // btnActivate
            // 
            this.btnActivate.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.btnActivate.Appearance.Options.UseFont = true;
            this.btnActivate.Location = new System.Drawing.Point(760, 550);
            this.btnActivate.Name = "btnActivate";
            this.btnActivate.Size = new System.Drawing.Size(221, 30);
            this.btnActivate.StyleController = this.layoutControl1;
            this.btnActivate.TabIndex = 15;
            this.btnActivate.Text = "Activate";
            // 
            // btnDeactivate
            // 
            this.btnDeactivate.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.btnDeactivate.Appearance.Options.UseFont = true;
            this.btnDeactivate.Location = new System.Drawing.Point(516, 550);
            this.btnDeactivate.Name = "btnDeactivate";
            this.btnDeactivate.Size = new System.Drawing.Size(238, 30);
            this.btnDeactivate.StyleController = this.layoutControl1;
            this.btnDeactivate.TabIndex = 16;
            this.btnDeactivate.Text = "Deactivate";
            // 
            // btnCurrentDevice
            // 
            this.btnCurrentDevice.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.btnCurrentDevice.Appearance.Options.UseFont = true;
            this.btnCurrentDevice.Location = new System.Drawing.Point(258, 550);
            this.btnCurrentDevice.Name = "btnCurrentDevice";
            this.btnCurrentDevice.Size = new System.Drawing.Size(252, 30);
            this.btnCurrentDevice.StyleController = this.layoutControl1;
            this.btnCurrentDevice.TabIndex = 17;
            this.btnCurrentDevice.Text = "Current device";
            // 
            // btnClose
            // 
            this.btnClose.Appearance.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.btnClose.Appearance.Options.UseFont = true;
            this.btnClose.Location = new System.Drawing.Point(16, 550);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(236, 30);
            this.btnClose.StyleController = this.layoutControl1;
            this.btnClose.TabIndex = 18;
            this.btnClose.Text = "Close";
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItemSubTitle,
            this.layoutControlItemSearch,
            this.layoutControlItemRefresh,
            this.layoutGrid,
            this.groupEditor,
            this.groupButtons});
            this.Root.Name = "Root";
            this.Root.Size = new System.Drawing.Size(1238, 594);
            this.Root.TextVisible = false;
            // 
            // layoutControlItemSubTitle
            // 
            this.layoutControlItemSubTitle.Control = this.lblSubTitle;
            this.layoutControlItemSubTitle.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItemSubTitle.Name = "layoutControlItemSubTitle";
            this.layoutControlItemSubTitle.Size = new System.Drawing.Size(1212, 29);
            this.layoutControlItemSubTitle.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItemSubTitle.TextVisible = false;
            // 
            // layoutControlItemSearch
            // 
            this.layoutControlItemSearch.AllowHtmlStringInCaption = true;
            this.layoutControlItemSearch.AppearanceItemCaption.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.layoutControlItemSearch.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItemSearch.Control = this.txtSearch;
            this.layoutControlItemSearch.Location = new System.Drawing.Point(189, 29);
            this.layoutControlItemSearch.Name = "layoutControlItemSearch";
            this.layoutControlItemSearch.Size = new System.Drawing.Size(1023, 44);
            this.layoutControlItemSearch.Text = "Search";
            // 
            // layoutControlItemRefresh
            // 
            this.layoutControlItemRefresh.Control = this.btnRefresh;
            this.layoutControlItemRefresh.Location = new System.Drawing.Point(0, 29);
            this.layoutControlItemRefresh.MinSize = new System.Drawing.Size(78, 36);
            this.layoutControlItemRefresh.Name = "layoutControlItemRefresh";
            this.layoutControlItemRefresh.Size = new System.Drawing.Size(189, 44);
            this.layoutControlItemRefresh.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItemRefresh.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItemRefresh.TextVisible = false;
            // 
            // layoutGrid
            // 
            this.layoutGrid.Control = this.gcTerminals;
            this.layoutGrid.Location = new System.Drawing.Point(0, 73);
            this.layoutGrid.Name = "layoutGrid";
            this.layoutGrid.Size = new System.Drawing.Size(731, 463);
            this.layoutGrid.TextSize = new System.Drawing.Size(0, 0);
            this.layoutGrid.TextVisible = false;
            // 
            // groupEditor
            // 
            this.groupEditor.AppearanceGroup.Font = new System.Drawing.Font("IRANSansX", 9F, System.Drawing.FontStyle.Bold);
            this.groupEditor.AppearanceGroup.Options.UseFont = true;
            this.groupEditor.AppearanceItemCaption.Font = new System.Drawing.Font("IRANSansX", 9F);
            this.groupEditor.AppearanceItemCaption.Options.UseFont = true;
            this.groupEditor.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.itemDisplayName,
            this.itemMachineName,
            this.itemWindowsUser,
            this.itemCashBox,
            this.itemPrinter,
            this.itemLastSeen,
            this.itemLastUser,
            this.itemActive,
            this.itemNotes});
            this.groupEditor.Location = new System.Drawing.Point(731, 73);
            this.groupEditor.Name = "groupEditor";
            this.groupEditor.Size = new System.Drawing.Size(481, 463);
            this.groupEditor.Text = "Terminal details";
            // 
            // itemDisplayName
            // 
            this.itemDisplayName.Control = this.txtDisplayName;
            this.itemDisplayName.Location = new System.Drawing.Point(0, 0);
            this.itemDisplayName.Name = "itemDisplayName";
            this.itemDisplayName.Size = new System.Drawing.Size(449, 44);
            this.itemDisplayName.Text = "نام نمایشی";
            // 
            // itemMachineName
            // 
            this.itemMachineName.Control = this.txtMachineName;
            this.itemMachineName.Location = new System.Drawing.Point(0, 44);
            this.itemMachineName.Name = "itemMachineName";
            this.itemMachineName.Size = new System.Drawing.Size(449, 44);
            this.itemMachineName.Text = "نام دستگاه";
            // 
            // itemWindowsUser
            // 
            this.itemWindowsUser.Control = this.txtWindowsUser;
            this.itemWindowsUser.Location = new System.Drawing.Point(0, 88);
            this.itemWindowsUser.Name = "itemWindowsUser";
            this.itemWindowsUser.Size = new System.Drawing.Size(449, 44);
            this.itemWindowsUser.Text = "کاربر ویندوز";
            // 
            // itemCashBox
            // 
            this.itemCashBox.Control = this.lkpCashBox;
            this.itemCashBox.Location = new System.Drawing.Point(0, 132);
            this.itemCashBox.Name = "itemCashBox";
            this.itemCashBox.Size = new System.Drawing.Size(449, 44);
            this.itemCashBox.Text = "جعبه پولی";
            // 
            // itemPrinter
            // 
            this.itemPrinter.Control = this.cmbPrinter;
            this.itemPrinter.Location = new System.Drawing.Point(0, 176);
            this.itemPrinter.Name = "itemPrinter";
            this.itemPrinter.Size = new System.Drawing.Size(449, 44);
            this.itemPrinter.Text = "چاپگر پشتیبان";
            // 
            // itemLastSeen
            // 
            this.itemLastSeen.Control = this.txtLastSeen;
            this.itemLastSeen.Location = new System.Drawing.Point(0, 220);
            this.itemLastSeen.Name = "itemLastSeen";
            this.itemLastSeen.Size = new System.Drawing.Size(449, 44);
            this.itemLastSeen.Text = "آخرین اتصال";
            // 
            // itemLastUser
            // 
            this.itemLastUser.Control = this.txtLastUser;
            this.itemLastUser.Location = new System.Drawing.Point(0, 264);
            this.itemLastUser.Name = "itemLastUser";
            this.itemLastUser.Size = new System.Drawing.Size(449, 44);
            this.itemLastUser.Text = "آخرین کاربر";
            // 
            // itemActive
            // 
            this.itemActive.Control = this.chkActive;
            this.itemActive.Location = new System.Drawing.Point(0, 308);
            this.itemActive.Name = "itemActive";
            this.itemActive.Size = new System.Drawing.Size(449, 33);
            this.itemActive.TextSize = new System.Drawing.Size(0, 0);
            this.itemActive.TextVisible = false;
            // 
            // itemNotes
            // 
            this.itemNotes.Control = this.txtNotes;
            this.itemNotes.Location = new System.Drawing.Point(0, 341);
            this.itemNotes.Name = "itemNotes";
            this.itemNotes.Size = new System.Drawing.Size(449, 67);
            this.itemNotes.Text = "توضیحات";
            // 
            // groupButtons
            // 
            this.groupButtons.GroupBordersVisible = false;
            this.groupButtons.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.itemSave,
            this.itemActivate,
            this.itemDeactivate,
            this.itemCurrent,
            this.itemClose});
            this.groupButtons.Location = new System.Drawing.Point(0, 536);
            this.groupButtons.Name = "groupButtons";
            this.groupButtons.Size = new System.Drawing.Size(1212, 36);
            // 
            // itemSave
            // 
            this.itemSave.Control = this.btnSave;
            this.itemSave.Location = new System.Drawing.Point(971, 0);
            this.itemSave.Name = "itemSave";
            this.itemSave.Size = new System.Drawing.Size(241, 36);
            this.itemSave.TextSize = new System.Drawing.Size(0, 0);
            this.itemSave.TextVisible = false;
            // 
            // itemActivate
            // 
            this.itemActivate.Control = this.btnActivate;
            this.itemActivate.Location = new System.Drawing.Point(744, 0);
            this.itemActivate.Name = "itemActivate";
            this.itemActivate.Size = new System.Drawing.Size(227, 36);
            this.itemActivate.TextSize = new System.Drawing.Size(0, 0);
            this.itemActivate.TextVisible = false;
            // 
            // itemDeactivate
            // 
            this.itemDeactivate.Control = this.btnDeactivate;
            this.itemDeactivate.Location = new System.Drawing.Point(500, 0);
            this.itemDeactivate.Name = "itemDeactivate";
            this.itemDeactivate.Size = new System.Drawing.Size(244, 36);
            this.itemDeactivate.TextSize = new System.Drawing.Size(0, 0);
            this.itemDeactivate.TextVisible = false;
            // 
            // itemCurrent
            // 
            this.itemCurrent.Control = this.btnCurrentDevice;
            this.itemCurrent.Location = new System.Drawing.Point(242, 0);
            this.itemCurrent.Name = "itemCurrent";
            this.itemCurrent.Size = new System.Drawing.Size(258, 36);
            this.itemCurrent.TextSize = new System.Drawing.Size(0, 0);
            this.itemCurrent.TextVisible = false;
            // 
            // itemClose
            // 
            this.itemClose.Control = this.btnClose;
            this.itemClose.Location = new System.Drawing.Point(0, 0);
            this.itemClose.Name = "itemClose";
            this.itemClose.Size = new System.Drawing.Size(242, 36);
            this.itemClose.TextSize = new System.Drawing.Size(0, 0);
            this.itemClose.TextVisible = false;
            // 
            // FrmPosTerminals
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1250, 604);
            this.Controls.Add(this.pnlMain);
            this.Name = "FrmPosTerminals";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "POS terminals";
            ((System.ComponentModel.ISupportInitialize)(this.pnlMain)).EndInit();
            this.pnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.txtSearch.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gcTerminals)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvTerminals)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtDisplayName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtMachineName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtWindowsUser.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCashBox.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbPrinter.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtLastSeen.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtLastUser.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActive.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNotes.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemSubTitle)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemSearch)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemRefresh)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupEditor)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemDisplayName)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemMachineName)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemWindowsUser)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemCashBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemPrinter)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemLastSeen)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemLastUser)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemActive)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemNotes)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupButtons)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemSave)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemActivate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemDeactivate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemCurrent)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemClose)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
