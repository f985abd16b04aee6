/*
 * Hosts a WPF quick-add account surface inside a borderless, right-to-left modal window and relays
 * the surface's events to callers. The constructor creates the surface with the category, titles,
 * initial name, rule key and edit id. It subscribes to the surface's save, close and drag events,
 * then sizes the window and rounds its corners. OnShown checks permissions after the window
 * appears and closes it with Cancel when they fail. A save stores the new id in CreatedAccountId
 * and re-raises AccountCreated, and a close request turns the surface's bool into the
 * DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using RalveDor.Permission;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Accounts
{
    /// <summary>
    /// مودال «إنشاء حساب سريع»: عميل، مورد، صندوق، بنك، موظف.
    /// </summary>
    public class FrmAccountQuickAddNew : XtraForm
    {
        /// <summary>
        /// Fallback permission key, used when edit mode has no key of its own and when
        /// PermissionKeyForCategory meets a category id outside the enum.
        /// </summary>
        private const string ThisForm = "FrmAccountQuickAddNew";
        public const string PermissionKeyCustomer = "FrmAccountQuickAddCustomer";
        public const string PermissionKeySupplier = "FrmAccountQuickAddSupplier";
        public const string PermissionKeyEmployee = "FrmAccountQuickAddEmployee";
        public const string PermissionKeyCashBox = "FrmAccountQuickAddCashBox";
        public const string PermissionKeyBankCash = "FrmAccountQuickAddBankCash";
        public const string PermissionKeyPaymentCard = "FrmAccountQuickAddPaymentCard";

        /// <summary>
        /// These ids equal the QuickAddCategory values one for one, and OnShown casts the opened id
        /// straight to that enum, so changing one side without the other breaks the permission
        /// lookup.
        /// </summary>
        internal const int CUSTOMER_UI_ID = 156;
        internal const int EMPLOYEE_SALARY_UI_ID = 19;
        internal const int EMPLOYEE_ADV_UI_ID = 161;
        internal const int SUPPLIER_UI_ID = 172;
        internal const int CASHBOX_UI_ID = 162;
        internal const int BANK_CASH_UI_ID = 163;
        internal const int PAYMENT_CARD_UI_ID = 164;

        private ItemEditor.QuickAddAccountControl _surface;
        private System.Windows.Forms.Integration.ElementHost _hostElement;
        private readonly int? _openedCategoryId;
        private readonly int _editAccountId;
        private readonly string _editPermissionKey;

        public event EventHandler<AccountCreatedEventArgs> AccountCreated;

        /// <summary>
        /// Each read asks the surface to build a new model from its current inputs, and an empty
        /// QuickAcc comes back when there is no surface.
        /// </summary>
        public Account.QuickAcc Result => _surface == null ? new Account.QuickAcc() : _surface.BuildAccountModel();
        /// <summary>
        /// Stays 0 until the surface reports a save through OnSurfaceAccountSaved.
        /// </summary>
        public int CreatedAccountId { get; private set; }

        public class AccountCreatedEventArgs : EventArgs
        {
            public Account.QuickAcc Account { get; set; }
            public int CreatedId { get; set; }
        }

        /// <summary>
        /// Enum values match the UI id constants above, so an int category id can be cast here and
        /// mapped to a permission key.
        /// </summary>
        public enum QuickAddCategory
        {
            Customer = 156,
            EmployeeSalary = 19,
            EmployeeAdvance = 161,
            Supplier = 172,
            CashBox = 162,
            BankCash = 163,
            PaymentCard = 164,
        }

        // Keep designer-compatible parameterless constructor, but forward to the full overload
        public FrmAccountQuickAddNew() : this(null, null, string.Empty, false, null, 0, null) { }

        /// <summary>هوية واحدة لمودال «حساب سريع» لبطاقة الائتمان.</summary>
        public static FrmAccountQuickAddNew ForPaymentCard(string initialName = "", bool stayOpenAfterSave = false)
        {
            // Factory methods pin the category id and pair it with its own group title and rule
            // key; only initialName and stayOpenAfterSave vary.
            return new FrmAccountQuickAddNew(PAYMENT_CARD_UI_ID, Localization2.UiStrings.Ift(), initialName, stayOpenAfterSave, Localization2.UiStrings.Cph());
        }

        public static FrmAccountQuickAddNew ForCashBox(string initialName = "", bool stayOpenAfterSave = false)
        {
            return new FrmAccountQuickAddNew(CASHBOX_UI_ID, Localization2.UiStrings.IfU(), initialName, stayOpenAfterSave, Localization2.UiStrings.CPN());
        }

        public static FrmAccountQuickAddNew ForBankCash(string initialName = "", bool stayOpenAfterSave = false)
        {
            return new FrmAccountQuickAddNew(BANK_CASH_UI_ID, Localization2.UiStrings.Ifu(), initialName, stayOpenAfterSave, Localization2.UiStrings.CPO());
        }

        public static FrmAccountQuickAddNew ForEdit(int editAccountId, string groupTitle = null, string editPermissionKey = null)
        {
            // A null category with a positive editAccountId sends OnShown down the edit branch,
            // where only the edit permission is checked.
            return new FrmAccountQuickAddNew(null, groupTitle, string.Empty, editAccountId: editAccountId, editPermissionKey: editPermissionKey);
        }

        public FrmAccountQuickAddNew(int? defaultCategoryId = null, string groupTitle = null, string initialName = "",
            bool stayOpenAfterSave = false, string quickRuleKey = null, int editAccountId = 0, string editPermissionKey = null)
        {
            // Edit mode gets its own title and a shorter base height (495 instead of 560) than
            // create mode.
            Text = editAccountId > 0 ? Localization2.UiStrings.IfV() : Localization2.UiStrings.aeN();
            Name = Localization2.UiStrings.aem();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            BackColor = Color.White;
            // Both the initial size and the Load handler use baseHeight, so DPI scaling starts
            // from the same height the window was first given.
            int baseHeight = editAccountId > 0 ? 495 : 560;
            ClientSize = new Size(740, baseHeight);
            ApplyRoundedCorners();
            // Region is cut from the current ClientRectangle, so it has to be rebuilt after every
            // resize or the corners would no longer match the window.
            Resize += (_, __) => ApplyRoundedCorners();
            // Scaling waits until Load because it needs DeviceDpi and the window's screen, which
            // only mean something once the form has a handle.
            Load += (_, __) => ScaleForDpi(740, baseHeight);

            _openedCategoryId = defaultCategoryId;
            _editAccountId = editAccountId;
            _editPermissionKey = editPermissionKey;

            _surface = new ItemEditor.QuickAddAccountControl(this,
                defaultCategoryId,
                groupTitle, initialName, stayOpenAfterSave, quickRuleKey, editAccountId, editPermissionKey);
            _surface.AccountSaved += OnSurfaceAccountSaved;
            _surface.CloseRequested += OnSurfaceCloseRequested;
            _surface.DragRequested += BeginWindowDrag;
            // With KeyPreview on, the form sees Escape before its child controls do and closes
            // with Cancel.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            _hostElement = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_hostElement);

            // The WPF child is detached before the host is disposed, and the field is cleared so a
            // second FormClosed cannot dispose the host twice.
            FormClosed += (_, __) =>
            {
                if (_hostElement != null)
                {
                    _hostElement.Child = null;
                    _hostElement.Dispose();
                    _hostElement = null;
                }
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_editAccountId > 0)
            {
                // Edit mode checks the caller's key, or ThisForm when none is given, and passes if
                // the user may edit directly or through a supervisor.
                var svc = PermissionService.For(string.IsNullOrWhiteSpace(_editPermissionKey) ? ThisForm : _editPermissionKey);
                if (!PermissionUI.HasDirectOrSupervisor(svc,
                        p => p.CanEdit,
                        p => p.RequireSupervisorEdit))
                {
                    MelroliaDialogs.Warn(this, Localization2.UiStrings.GW(), Localization2.UiStrings.Ifv());
                    DialogResult = DialogResult.Cancel;
                    // Close is queued with BeginInvoke so it runs after OnShown returns, not while
                    // the form is still finishing being shown.
                    BeginInvoke(new Action(Close));
                }
                // Edit mode returns here and skips the view checks below.
                return;
            }

            // In create mode an explicit permission key takes priority over the category's key.
            if (!string.IsNullOrWhiteSpace(_editPermissionKey))
            {
                if (!PermissionUI.EnsureCanView(_editPermissionKey, this))
                {
                    DialogResult = DialogResult.Cancel;
                    BeginInvoke(new Action(Close));
                }
                return;
            }

            // With neither a key nor a category there is nothing to check, so the window stays
            // open.
            if (!_openedCategoryId.HasValue)
                return;

            // Maps the opened category to its view key, for example 172 gives
            // PermissionKeySupplier; an id not in the enum falls back to ThisForm.
            if (!PermissionUI.EnsureCanView(PermissionKeyForCategory((QuickAddCategory)_openedCategoryId.Value), this))
            {
                DialogResult = DialogResult.Cancel;
                BeginInvoke(new Action(Close));
            }
        }

        public static string PermissionKeyForCategory(QuickAddCategory category)
        {
            // Both employee categories share one permission key.
            switch (category)
            {
                case QuickAddCategory.Customer: return PermissionKeyCustomer;
                case QuickAddCategory.Supplier: return PermissionKeySupplier;
                case QuickAddCategory.EmployeeSalary:
                case QuickAddCategory.EmployeeAdvance: return PermissionKeyEmployee;
                case QuickAddCategory.CashBox: return PermissionKeyCashBox;
                case QuickAddCategory.BankCash: return PermissionKeyBankCash;
                case QuickAddCategory.PaymentCard: return PermissionKeyPaymentCard;
                default: return ThisForm;
            }
        }

        private void ScaleForDpi(int baseWidth, int baseHeight)
        {
            // Any failure here is swallowed, which leaves the window at the size the constructor
            // set.
            try
            {
                // Example: with DeviceDpi 144 the factor is 1.5, so 740 becomes 1110. On a
                // 1366x728 working area the limits are 1342 and 704, which gives a 1110x704
                // window. Below 96 DPI the factor is clamped to 1 so the window never shrinks.
                double dpi = DeviceDpi > 0 ? DeviceDpi / 96.0 : 1.0;
                if (dpi < 1) dpi = 1;
                var wa = Screen.FromControl(this).WorkingArea;
                int w = Math.Min((int)Math.Ceiling(baseWidth * dpi), Math.Max(600, wa.Width - 24));
                int h = Math.Min((int)Math.Ceiling(baseHeight * dpi), Math.Max(460, wa.Height - 24));
                ClientSize = new Size(w, h);
                ApplyRoundedCorners();
                CenterToParent();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the window shape from four 40px corner arcs joined by straight edges, then
        /// applies it as the form's Region.
        /// </summary>
        private void ApplyRoundedCorners()
        {
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                var rect = ClientRectangle;
                // A zero-sized client area, for example while minimized, keeps the existing region
                // instead of building an empty path.
                if (rect.Width <= 0 || rect.Height <= 0) return;
                const int radius = 40;
                path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
                path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
                path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
                path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
                path.CloseFigure();
                Region = new Region(path);
            }
        }

        /// <summary>
        /// Releases the designer component container if one was created, then lets the base form
        /// dispose its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Designer

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.PanelControl pnlHeader;
        private DevExpress.XtraEditors.LabelControl lblTitle;
        private DevExpress.XtraEditors.LabelControl lblSub;
        private DevExpress.XtraEditors.PanelControl pnlBody;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraEditors.TextEdit TxtCode;
        private DevExpress.XtraEditors.TextEdit TxtName;
        private DevExpress.XtraEditors.TextEdit TxtPhone;
        private DevExpress.XtraEditors.TextEdit TxtAddress;
        private DevExpress.XtraEditors.SimpleButton BtnOk;
        private DevExpress.XtraEditors.LookUpEdit LkpCategory;
        private DevExpress.XtraEditors.LookUpEdit LkpDefaultPriceTier;
        private DevExpress.XtraEditors.SpinEdit SpnCreditLimit;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraEditors.SimpleButton BtnCancel;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;

        /// <summary>
        /// Lays out a header with a title and subtitle above a layout group of code, name, phone,
        /// address, category, price tier and credit limit fields, with OK and Cancel buttons; the
        /// credit limit row is set never to show.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlHeader = new DevExpress.XtraEditors.PanelControl();
            this.lblSub = new DevExpress.XtraEditors.LabelControl();
            this.lblTitle = new DevExpress.XtraEditors.LabelControl();
            this.pnlBody = new DevExpress.XtraEditors.PanelControl();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnCancel = new DevExpress.XtraEditors.SimpleButton();
            this.BtnOk = new DevExpress.XtraEditors.SimpleButton();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.TxtCode = new DevExpress.XtraEditors.TextEdit();
            this.TxtName = new DevExpress.XtraEditors.TextEdit();
            this.TxtPhone = new DevExpress.XtraEditors.TextEdit();
            this.TxtAddress = new DevExpress.XtraEditors.TextEdit();
            this.LkpCategory = new DevExpress.XtraEditors.LookUpEdit();
            this.LkpDefaultPriceTier = new DevExpress.XtraEditors.LookUpEdit();
            this.SpnCreditLimit = new DevExpress.XtraEditors.SpinEdit();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.pnlHeader)).BeginInit();
            this.pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlBody)).BeginInit();
            this.pnlBody.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtCode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtPhone.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAddress.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCategory.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpDefaultPriceTier.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnCreditLimit.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlHeader
            // 
            this.pnlHeader.Appearance.BackColor = Color.FromArgb(248, 250, 252);
            this.pnlHeader.Appearance.Options.UseBackColor = true;
            this.pnlHeader.BorderStyle = BorderStyles.NoBorder;
            this.pnlHeader.Controls.Add(this.lblSub);
            this.pnlHeader.Controls.Add(this.lblTitle);
            this.pnlHeader.Dock = DockStyle.Top;
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Margin = new Padding(3, 2, 3, 2);
            this.pnlHeader.Name = Localization2.UiStrings.JX();
            this.pnlHeader.Size = new Size(620, 115);
            this.pnlHeader.TabIndex = 0;
            // 
            // lblSub
            // 
            this.lblSub.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9.25F);
            this.lblSub.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
            this.lblSub.Appearance.Options.UseFont = true;
            this.lblSub.Appearance.Options.UseForeColor = true;
            this.lblSub.Appearance.Options.UseTextOptions = true;
            this.lblSub.Appearance.TextOptions.HAlignment = HorzAlignment.Near;
            this.lblSub.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.lblSub.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this.lblSub.Dock = DockStyle.Fill;
            this.lblSub.Location = new System.Drawing.Point(0, 41);
            this.lblSub.Margin = new Padding(3, 2, 3, 2);
            this.lblSub.Name = Localization2.UiStrings.Jx();
            this.lblSub.Padding = new Padding(14, 0, 14, 8);
            this.lblSub.Size = new Size(620, 74);
            this.lblSub.TabIndex = 1;
            this.lblSub.Text = Localization2.UiStrings.IfW();
            // 
            // lblTitle
            // 
            this.lblTitle.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 13F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Appearance.ForeColor = Color.FromArgb(31, 41, 55);
            this.lblTitle.Appearance.Options.UseFont = true;
            this.lblTitle.Appearance.Options.UseForeColor = true;
            this.lblTitle.Appearance.Options.UseTextOptions = true;
            this.lblTitle.Appearance.TextOptions.HAlignment = HorzAlignment.Near;
            this.lblTitle.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.lblTitle.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this.lblTitle.Dock = DockStyle.Top;
            this.lblTitle.Location = new System.Drawing.Point(0, 0);
            this.lblTitle.Margin = new Padding(3, 2, 3, 2);
            this.lblTitle.Name = Localization2.UiStrings.JY();
            this.lblTitle.Padding = new Padding(14, 8, 14, 0);
            this.lblTitle.Size = new Size(620, 41);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = Localization2.UiStrings.aeN();
            // 
            // pnlBody
            // 
            this.pnlBody.BorderStyle = BorderStyles.NoBorder;
            this.pnlBody.Controls.Add(this.layoutControl1);
            this.pnlBody.Dock = DockStyle.Fill;
            this.pnlBody.Location = new System.Drawing.Point(0, 115);
            this.pnlBody.Margin = new Padding(3, 2, 3, 2);
            this.pnlBody.Name = Localization2.UiStrings.Jy();
            this.pnlBody.Padding = new Padding(1);
            this.pnlBody.Size = new Size(620, 381);
            this.pnlBody.TabIndex = 1;
            // 
            // layoutControl1
            // 
            this.layoutControl1.BackColor = Color.Transparent;
            this.layoutControl1.Controls.Add(this.BtnCancel);
            this.layoutControl1.Controls.Add(this.TxtCode);
            this.layoutControl1.Controls.Add(this.TxtName);
            this.layoutControl1.Controls.Add(this.TxtPhone);
            this.layoutControl1.Controls.Add(this.TxtAddress);
            this.layoutControl1.Controls.Add(this.BtnOk);
            this.layoutControl1.Controls.Add(this.LkpCategory);
            this.layoutControl1.Controls.Add(this.LkpDefaultPriceTier);
            this.layoutControl1.Controls.Add(this.SpnCreditLimit);
            this.layoutControl1.Dock = DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(1, 1);
            this.layoutControl1.Margin = new Padding(3, 2, 3, 2);
            this.layoutControl1.Name = Localization2.UiStrings.Hr();
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new Size(618, 379);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = Localization2.UiStrings.Hr();
            // 
            // BtnOk
            // 
            this.BtnOk.Appearance.BackColor = Color.FromArgb(37, 99, 235);
            this.BtnOk.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.BtnOk.Appearance.ForeColor = Color.White;
            this.BtnOk.Appearance.Options.UseBackColor = true;
            this.BtnOk.Appearance.Options.UseFont = true;
            this.BtnOk.Appearance.Options.UseForeColor = true;
            this.BtnOk.Location = new System.Drawing.Point(320, 352);
            this.BtnOk.Margin = new Padding(3, 2, 3, 2);
            this.BtnOk.Name = Localization2.UiStrings.Ejq();
            this.BtnOk.Size = new Size(287, 59);
            this.BtnOk.StyleController = this.layoutControl1;
            this.BtnOk.TabIndex = 8;
            this.BtnOk.Text = Localization2.UiStrings.HW();
            // 
            // BtnCancel
            // 
            this.BtnCancel.Appearance.BackColor = Color.White;
            this.BtnCancel.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.BtnCancel.Appearance.ForeColor = Color.FromArgb(55, 65, 81);
            this.BtnCancel.Appearance.Options.UseBackColor = true;
            this.BtnCancel.Appearance.Options.UseFont = true;
            this.BtnCancel.Appearance.Options.UseForeColor = true;
            this.BtnCancel.DialogResult = DialogResult.Cancel;
            this.BtnCancel.Location = new System.Drawing.Point(28, 352);
            this.BtnCancel.Margin = new Padding(3, 2, 3, 2);
            this.BtnCancel.Name = Localization2.UiStrings.jg();
            this.BtnCancel.Size = new Size(286, 59);
            this.BtnCancel.StyleController = this.layoutControl1;
            this.BtnCancel.TabIndex = 9;
            this.BtnCancel.Text = Localization2.UiStrings.aI();
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup1,
            this.layoutControlItem7,
            this.layoutControlItem9});
            this.Root.Name = Localization2.UiStrings.hb();
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 8, 8);
            this.Root.Size = new Size(601, 422);
            this.Root.TextVisible = false;
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.AppearanceGroup.BorderColor = Color.White;
            this.layoutControlGroup1.AppearanceGroup.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10.5F, System.Drawing.FontStyle.Bold);
            this.layoutControlGroup1.AppearanceGroup.Options.UseBorderColor = true;
            this.layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup1.GroupStyle = DevExpress.Utils.GroupStyle.Light;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.layoutControlItem2,
            this.layoutControlItem3,
            this.layoutControlItem4,
            this.layoutControlItem5,
            this.layoutControlItem8,
            this.layoutControlItem6});
            this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup1.Name = Localization2.UiStrings.jH();
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            this.layoutControlGroup1.Size = new Size(585, 341);
            this.layoutControlGroup1.Text = Localization2.UiStrings.FtF();
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem1.Control = this.TxtCode;
            this.layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem1.MaxSize = new Size(0, 42);
            this.layoutControlItem1.MinSize = new Size(267, 42);
            this.layoutControlItem1.Name = Localization2.UiStrings.hC();
            this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 15, 2, 2);
            this.layoutControlItem1.Size = new Size(561, 42);
            this.layoutControlItem1.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem1.Text = Localization2.UiStrings.IfZ();
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem2.Control = this.TxtName;
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 42);
            this.layoutControlItem2.Name = Localization2.UiStrings.hE();
            this.layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 15, 2, 2);
            this.layoutControlItem2.Size = new Size(561, 42);
            this.layoutControlItem2.Text = Localization2.UiStrings.aB();
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem3.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem3.Control = this.TxtPhone;
            this.layoutControlItem3.Location = new System.Drawing.Point(0, 84);
            this.layoutControlItem3.Name = Localization2.UiStrings.hf();
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 15, 2, 2);
            this.layoutControlItem3.Size = new Size(561, 42);
            this.layoutControlItem3.Text = Localization2.UiStrings.ia();
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem4.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem4.Control = this.TxtAddress;
            this.layoutControlItem4.Location = new System.Drawing.Point(0, 126);
            this.layoutControlItem4.Name = Localization2.UiStrings.he();
            this.layoutControlItem4.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 15, 2, 2);
            this.layoutControlItem4.Size = new Size(561, 42);
            this.layoutControlItem4.Text = Localization2.UiStrings.ib();
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem5.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem5.Control = this.LkpCategory;
            this.layoutControlItem5.Location = new System.Drawing.Point(0, 168);
            this.layoutControlItem5.Name = Localization2.UiStrings.hc();
            this.layoutControlItem5.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 15, 2, 2);
            this.layoutControlItem5.Size = new Size(561, 42);
            this.layoutControlItem5.Text = Localization2.UiStrings.Ifz();
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem8.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem8.Control = this.LkpDefaultPriceTier;
            this.layoutControlItem8.Location = new System.Drawing.Point(0, 210);
            this.layoutControlItem8.Name = Localization2.UiStrings.hH();
            this.layoutControlItem8.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 15, 2, 2);
            this.layoutControlItem8.Size = new Size(561, 42);
            this.layoutControlItem8.Text = Localization2.UiStrings.IGA();
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem6.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem6.Control = this.SpnCreditLimit;
            this.layoutControlItem6.Location = new System.Drawing.Point(0, 252);
            this.layoutControlItem6.MaxSize = new Size(0, 42);
            this.layoutControlItem6.MinSize = new Size(286, 42);
            this.layoutControlItem6.Name = Localization2.UiStrings.hG();
            this.layoutControlItem6.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 15, 2, 2);
            this.layoutControlItem6.Size = new Size(561, 42);
            this.layoutControlItem6.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem6.Text = Localization2.UiStrings.cUe();
            this.layoutControlItem6.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.BtnOk;
            this.layoutControlItem7.Location = new System.Drawing.Point(292, 341);
            this.layoutControlItem7.MaxSize = new Size(0, 65);
            this.layoutControlItem7.MinSize = new Size(43, 65);
            this.layoutControlItem7.Name = Localization2.UiStrings.hg();
            this.layoutControlItem7.Size = new Size(293, 65);
            this.layoutControlItem7.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem7.TextVisible = false;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.BtnCancel;
            this.layoutControlItem9.Location = new System.Drawing.Point(0, 341);
            this.layoutControlItem9.MaxSize = new Size(0, 65);
            this.layoutControlItem9.MinSize = new Size(44, 65);
            this.layoutControlItem9.Name = Localization2.UiStrings.hh();
            this.layoutControlItem9.Size = new Size(292, 65);
            this.layoutControlItem9.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem9.TextVisible = false;
            // 
            // TxtCode
            // 
            this.TxtCode.Location = new System.Drawing.Point(40, 46);
            this.TxtCode.Margin = new Padding(3, 2, 3, 2);
            this.TxtCode.Name = Localization2.UiStrings.EEM();
            this.TxtCode.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.TxtCode.Properties.Appearance.Options.UseFont = true;
            this.TxtCode.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtCode.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            this.TxtCode.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.TxtCode.Properties.ReadOnly = true;
            this.TxtCode.Size = new Size(344, 38);
            this.TxtCode.StyleController = this.layoutControl1;
            this.TxtCode.TabIndex = 0;
            // 
            // TxtName
            // 
            this.TxtName.Location = new System.Drawing.Point(40, 88);
            this.TxtName.Margin = new Padding(3, 2, 3, 2);
            this.TxtName.Name = Localization2.UiStrings.aDl();
            this.TxtName.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.TxtName.Properties.Appearance.Options.UseFont = true;
            this.TxtName.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtName.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            this.TxtName.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.TxtName.Size = new Size(344, 38);
            this.TxtName.StyleController = this.layoutControl1;
            this.TxtName.TabIndex = 2;
            // 
            // TxtPhone
            // 
            this.TxtPhone.Location = new System.Drawing.Point(40, 130);
            this.TxtPhone.Margin = new Padding(3, 2, 3, 2);
            this.TxtPhone.Name = Localization2.UiStrings.aDI();
            this.TxtPhone.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.TxtPhone.Properties.Appearance.Options.UseFont = true;
            this.TxtPhone.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtPhone.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            this.TxtPhone.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.TxtPhone.Size = new Size(344, 38);
            this.TxtPhone.StyleController = this.layoutControl1;
            this.TxtPhone.TabIndex = 3;
            // 
            // TxtAddress
            // 
            this.TxtAddress.Location = new System.Drawing.Point(40, 172);
            this.TxtAddress.Margin = new Padding(3, 2, 3, 2);
            this.TxtAddress.Name = Localization2.UiStrings.aDK();
            this.TxtAddress.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.TxtAddress.Properties.Appearance.Options.UseFont = true;
            this.TxtAddress.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtAddress.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            this.TxtAddress.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.TxtAddress.Size = new Size(344, 38);
            this.TxtAddress.StyleController = this.layoutControl1;
            this.TxtAddress.TabIndex = 4;
            // 
            // LkpCategory
            // 
            this.LkpCategory.Location = new System.Drawing.Point(40, 214);
            this.LkpCategory.Margin = new Padding(3, 2, 3, 2);
            this.LkpCategory.Name = Localization2.UiStrings.DbG();
            this.LkpCategory.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.LkpCategory.Properties.Appearance.Options.UseFont = true;
            this.LkpCategory.Properties.Appearance.Options.UseTextOptions = true;
            this.LkpCategory.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            this.LkpCategory.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.LkpCategory.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCategory.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            this.LkpCategory.Size = new Size(344, 38);
            this.LkpCategory.StyleController = this.layoutControl1;
            this.LkpCategory.TabIndex = 5;
            // 
            // LkpDefaultPriceTier
            // 
            this.LkpDefaultPriceTier.Location = new System.Drawing.Point(40, 256);
            this.LkpDefaultPriceTier.Margin = new Padding(3, 2, 3, 2);
            this.LkpDefaultPriceTier.Name = Localization2.UiStrings.Ifw();
            this.LkpDefaultPriceTier.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.LkpDefaultPriceTier.Properties.Appearance.Options.UseFont = true;
            this.LkpDefaultPriceTier.Properties.Appearance.Options.UseTextOptions = true;
            this.LkpDefaultPriceTier.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            this.LkpDefaultPriceTier.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.LkpDefaultPriceTier.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpDefaultPriceTier.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo(Localization2.UiStrings.IfX(), Localization2.UiStrings.bWi(), 0, DevExpress.Utils.FormatType.None, Localization2.UiStrings.EmptyValueText(), false, DevExpress.Utils.HorzAlignment.Default, DevExpress.Data.ColumnSortOrder.None, DevExpress.Utils.DefaultBoolean.Default),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo(Localization2.UiStrings.Ifx(), Localization2.UiStrings.IfY())});
            this.LkpDefaultPriceTier.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            this.LkpDefaultPriceTier.Size = new Size(344, 38);
            this.LkpDefaultPriceTier.StyleController = this.layoutControl1;
            this.LkpDefaultPriceTier.TabIndex = 6;
            // 
            // SpnCreditLimit
            // 
            this.SpnCreditLimit.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.SpnCreditLimit.Location = new System.Drawing.Point(40, 298);
            this.SpnCreditLimit.Margin = new Padding(3, 2, 3, 2);
            this.SpnCreditLimit.Name = Localization2.UiStrings.Ify();
            this.SpnCreditLimit.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.SpnCreditLimit.Properties.Appearance.Options.UseFont = true;
            this.SpnCreditLimit.Properties.Appearance.Options.UseTextOptions = true;
            this.SpnCreditLimit.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            this.SpnCreditLimit.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.SpnCreditLimit.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.SpnCreditLimit.Properties.Mask.UseMaskAsDisplayFormat = true;
            this.SpnCreditLimit.Properties.MaskSettings.Set(Localization2.UiStrings.HD(), Localization2.UiStrings.bEG());
            this.SpnCreditLimit.Size = new Size(344, 38);
            this.SpnCreditLimit.StyleController = this.layoutControl1;
            this.SpnCreditLimit.TabIndex = 7;
            // 
            // FrmAccountQuickAddNew
            // 
            this.AcceptButton = this.BtnOk;
            this.Appearance.BackColor = Color.White;
            this.Appearance.Options.UseBackColor = true;
            this.ClientSize = new Size(620, 496);
            this.Controls.Add(this.pnlBody);
            this.Controls.Add(this.pnlHeader);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Margin = new Padding(3, 2, 3, 2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = Localization2.UiStrings.aem();
            this.RightToLeft = RightToLeft.Yes;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = Localization2.UiStrings.aeN();
            ((System.ComponentModel.ISupportInitialize)(this.pnlHeader)).EndInit();
            this.pnlHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlBody)).EndInit();
            this.pnlBody.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtCode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtPhone.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAddress.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCategory.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpDefaultPriceTier.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnCreditLimit.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// The id is stored before the event fires, so handlers reading CreatedAccountId already
        /// see the new value.
        /// </summary>
        private void OnSurfaceAccountSaved(AccountCreatedEventArgs args)
        {
            CreatedAccountId = args.CreatedId;
            AccountCreated?.Invoke(this, args);
        }

        /// <summary>
        /// A true result from the surface becomes DialogResult.OK and false becomes Cancel, and the
        /// form closes either way.
        /// </summary>
        private void OnSurfaceCloseRequested(bool result)
        {
            DialogResult = result ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        /// <summary>
        /// Sending a left-button press on the caption area makes Windows run its own move loop,
        /// which lets the user drag this borderless window.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        private void BeginWindowDrag()
        {
            // Does nothing once the window is disposed or before its handle exists, since the
            // message needs a valid Handle.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                // Mouse capture is released first so the control that got the mouse press does not
                // keep the input the move loop needs.
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
            catch (Exception) { }
        }
    }
}
