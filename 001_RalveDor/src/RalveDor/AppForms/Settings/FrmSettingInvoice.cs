/*
 * Shows a resizable right-to-left dialog that hosts the invoice settings view, an
 * InvoiceSettingsView set in a WinForms ElementHost. The view receives OpenSubSetting as a
 * callback, which opens the print appearance dialog behind a permission check. The view can also
 * ask the form to close. Settings are reloaded into the view once at construction and again after
 * each sub-dialog closes. When the form is shown modally, closing sets DialogResult to OK only if
 * the view reports that it saved something.
 */
using RalveDor.Permission;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.Models;
using ItemEditor;

namespace RalveDor.AppForms.Settings
{
    public class FrmSettingInvoice : DevExpress.XtraEditors.XtraForm
    {
        #region متغيرات
        /// <summary>
        /// The hosted view. It is read on close for SavedAny and reloaded after sub-dialogs, so
        /// both uses tolerate null.
        /// </summary>
        private InvoiceSettingsView _surface;
        /// <summary>
        /// Host control that owns the view's place in the form. It is emptied, disposed and set to
        /// null in FormClosed.
        /// </summary>
        private ElementHost _hostElement;
        #endregion

        public FrmSettingInvoice()
        {
            Text = stringResources.FrmSettingInvoice_Title;
            Name = stringResources.Form_Name;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // Lets the form's KeyDown see keys before its child controls do, so the Escape handler
            // below can fire.
            KeyPreview = true;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            BackColor = Color.FromArgb(246, 248, 252);
            DaqiqAppIcon.Apply(this);
            // Sizes from the screen under the mouse pointer rather than the owner's screen.
            Rectangle waForm = Screen.FromPoint(Cursor.Position).WorkingArea;
            MinimumSize = new Size(Math.Min(880, waForm.Width), Math.Min(560, waForm.Height));
            // On a 1920x1040 working area this gives a minimum of 880x560 and a size of
            // min(1640,1890)=1640 by 1010. On an 800x600 area the minimum shrinks to 800x560 and
            // the size becomes 800 by max(560,570)=570.
            Size = new Size(Math.Max(MinimumSize.Width, Math.Min(1640, waForm.Width - 30)), Math.Max(MinimumSize.Height, waForm.Height - 30));

            _surface = new InvoiceSettingsView(OpenSubSetting, false);
            // Closing through Close() still runs OnFormClosing, so a close requested by the view
            // sets the dialog result the same way.
            _surface.CloseRequested += () => Close();
            // Loads the stored values into the view before it is hosted and shown.
            _surface.ReloadSettings();
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                    Close();
            };

            _hostElement = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_hostElement);

            FormClosed += (sender, args) =>
            {
                if (_hostElement != null)
                {
                    // Detaches the view from the host before disposing the host. The field is then
                    // cleared, so the guard above skips any second run.
                    _hostElement.Child = null;
                    _hostElement.Dispose();
                    _hostElement = null;
                }
            };
        }

        private void OpenSubSetting(string tag)
        {
            // Tags are compared with the resource string ignoring case. Any other tag is silently
            // ignored.
            if (string.Equals(tag, stringResources.appearance, StringComparison.OrdinalIgnoreCase))
            {
                // Stops without opening anything when the view permission for this tag is refused.
                // PermissionUI is given this form as owner.
                if (!PermissionUI.EnsureCanView(tag, this)) return;
                using (var f = new FrmSystemPrintAppearanceSettings())
                {
                    Rectangle wa = Screen.FromControl(this).WorkingArea;
                    f.StartPosition = FormStartPosition.CenterParent;
                    // On a 1366x728 working area this gives min(1560,1326)=1326 by
                    // max(560,688)=688.
                    f.Size = new Size(Math.Min(1560, wa.Width - 40), Math.Max(560, wa.Height - 40));
                    f.ShowDialog(this);
                }
                // Re-reads settings after the sub-dialog closes, so the view reflects anything
                // changed there.
                _surface?.ReloadSettings();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base call raises FormClosing, so a handler may already have cancelled the close.
            base.OnFormClosing(e);
            // DialogResult only matters to a ShowDialog caller, so cancelled or modeless closes
            // leave it untouched.
            if (e.Cancel || !Modal)
                return;
            // OK if the view saved at least once during this session; otherwise Cancel, including
            // when the view is null.
            DialogResult = _surface != null && _surface.SavedAny ? DialogResult.OK : DialogResult.Cancel;
        }

        /// <summary>
        /// Disposes the component container only when disposing explicitly and only if one was
        /// created, then hands off to the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer Code
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.PanelControl pnlHeader;
        private DevExpress.XtraEditors.LabelControl lblHeaderTitle;
        private DevExpress.XtraEditors.PanelControl panelMain;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraEditors.ComboBoxEdit CboPrintTemplate;
        private DevExpress.XtraEditors.CheckEdit ChkClearAccountAfterSave;
        private DevExpress.XtraEditors.ComboBoxEdit CboFocusAfterSave;
        private DevExpress.XtraEditors.CheckEdit ChkShowPrevBalance;
        private DevExpress.XtraEditors.CheckEdit ChkBackToItemAfterQty;
        private DevExpress.XtraEditors.CheckEdit ChkFocusQtyAfterItem;
        private DevExpress.XtraEditors.MemoEdit TxtMsgTarheeb;
        private DevExpress.XtraEditors.ComboBoxEdit CboCostPolicy;
        private DevExpress.XtraEditors.CheckEdit ChkRestoreDraftSilently;
        private DevExpress.XtraEditors.CheckEdit ChkAutoDeleteDraft;
        private DevExpress.XtraEditors.LabelControl lblSectionWelcome;
        private DevExpress.XtraEditors.LabelControl lblSectionDraft;
        private DevExpress.XtraEditors.LabelControl lblSectionEntry;
        private DevExpress.XtraEditors.LabelControl lblSectionAfterSave;
        private DevExpress.XtraEditors.LabelControl lblSectionPrint;
        private DevExpress.XtraEditors.LabelControl lblSectionCost;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.EmptySpaceItem emptyTop;
        private DevExpress.XtraLayout.LayoutControlItem lytSectionCost;
        private DevExpress.XtraLayout.LayoutControlItem lytCostPolicy;
        private DevExpress.XtraLayout.EmptySpaceItem emptyBetweenCostPrint;
        private DevExpress.XtraLayout.LayoutControlItem lytSectionPrint;
        private DevExpress.XtraLayout.LayoutControlItem lytPrintTemplate;
        private DevExpress.XtraLayout.EmptySpaceItem emptyAfterFirstRow;
        private DevExpress.XtraLayout.LayoutControlItem lytSectionAfterSave;
        private DevExpress.XtraLayout.LayoutControlItem lytFocusAfterSave;
        private DevExpress.XtraLayout.LayoutControlItem lytClearAccount;
        private DevExpress.XtraLayout.EmptySpaceItem emptyAfterSaveMiddle;
        private DevExpress.XtraLayout.EmptySpaceItem emptyAfterSecondRow;
        private DevExpress.XtraLayout.LayoutControlItem lytSectionEntry;
        private DevExpress.XtraLayout.LayoutControlItem lytChkFocusQty;
        private DevExpress.XtraLayout.LayoutControlItem lytChkBackToItem;
        private DevExpress.XtraLayout.EmptySpaceItem emptyEntryMiddle;
        private DevExpress.XtraLayout.LayoutControlItem lytChkPrevBalance;
        private DevExpress.XtraLayout.EmptySpaceItem emptyAfterEntry;
        private DevExpress.XtraLayout.LayoutControlItem lytSectionDraft;
        private DevExpress.XtraLayout.LayoutControlItem lytAutoDeleteDraft;
        private DevExpress.XtraLayout.LayoutControlItem lytRestoreDraftSilently;
        private DevExpress.XtraLayout.EmptySpaceItem emptyDraftMiddle;
        private DevExpress.XtraLayout.EmptySpaceItem emptyAfterDraft;
        private DevExpress.XtraLayout.LayoutControlItem lytSectionWelcome;
        private DevExpress.XtraLayout.LayoutControlItem lytTarheeb;
        private DevExpress.XtraEditors.PanelControl pnlFooter;
        private DevExpress.XtraEditors.SimpleButton BtnSave;
        private DevExpress.XtraEditors.SimpleButton btnClose;
        private void InitializeComponent()
        {
            pnlHeader = new DevExpress.XtraEditors.PanelControl();
            lblHeaderTitle = new DevExpress.XtraEditors.LabelControl();
            panelMain = new DevExpress.XtraEditors.PanelControl();
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            CboPrintTemplate = new DevExpress.XtraEditors.ComboBoxEdit();
            ChkClearAccountAfterSave = new DevExpress.XtraEditors.CheckEdit();
            CboFocusAfterSave = new DevExpress.XtraEditors.ComboBoxEdit();
            ChkShowPrevBalance = new DevExpress.XtraEditors.CheckEdit();
            ChkBackToItemAfterQty = new DevExpress.XtraEditors.CheckEdit();
            ChkFocusQtyAfterItem = new DevExpress.XtraEditors.CheckEdit();
            TxtMsgTarheeb = new DevExpress.XtraEditors.MemoEdit();
            CboCostPolicy = new DevExpress.XtraEditors.ComboBoxEdit();
            ChkRestoreDraftSilently = new DevExpress.XtraEditors.CheckEdit();
            ChkAutoDeleteDraft = new DevExpress.XtraEditors.CheckEdit();
            lblSectionWelcome = new DevExpress.XtraEditors.LabelControl();
            lblSectionDraft = new DevExpress.XtraEditors.LabelControl();
            lblSectionEntry = new DevExpress.XtraEditors.LabelControl();
            lblSectionAfterSave = new DevExpress.XtraEditors.LabelControl();
            lblSectionPrint = new DevExpress.XtraEditors.LabelControl();
            lblSectionCost = new DevExpress.XtraEditors.LabelControl();
            Root = new DevExpress.XtraLayout.LayoutControlGroup();
            emptyTop = new DevExpress.XtraLayout.EmptySpaceItem();
            lytSectionCost = new DevExpress.XtraLayout.LayoutControlItem();
            lytCostPolicy = new DevExpress.XtraLayout.LayoutControlItem();
            emptyBetweenCostPrint = new DevExpress.XtraLayout.EmptySpaceItem();
            lytSectionPrint = new DevExpress.XtraLayout.LayoutControlItem();
            lytPrintTemplate = new DevExpress.XtraLayout.LayoutControlItem();
            emptyAfterFirstRow = new DevExpress.XtraLayout.EmptySpaceItem();
            lytSectionAfterSave = new DevExpress.XtraLayout.LayoutControlItem();
            lytFocusAfterSave = new DevExpress.XtraLayout.LayoutControlItem();
            lytClearAccount = new DevExpress.XtraLayout.LayoutControlItem();
            emptyAfterSaveMiddle = new DevExpress.XtraLayout.EmptySpaceItem();
            emptyAfterSecondRow = new DevExpress.XtraLayout.EmptySpaceItem();
            lytSectionEntry = new DevExpress.XtraLayout.LayoutControlItem();
            lytChkFocusQty = new DevExpress.XtraLayout.LayoutControlItem();
            lytChkBackToItem = new DevExpress.XtraLayout.LayoutControlItem();
            emptyEntryMiddle = new DevExpress.XtraLayout.EmptySpaceItem();
            lytChkPrevBalance = new DevExpress.XtraLayout.LayoutControlItem();
            emptyAfterEntry = new DevExpress.XtraLayout.EmptySpaceItem();
            lytSectionDraft = new DevExpress.XtraLayout.LayoutControlItem();
            lytAutoDeleteDraft = new DevExpress.XtraLayout.LayoutControlItem();
            lytRestoreDraftSilently = new DevExpress.XtraLayout.LayoutControlItem();
            emptyDraftMiddle = new DevExpress.XtraLayout.EmptySpaceItem();
            emptyAfterDraft = new DevExpress.XtraLayout.EmptySpaceItem();
            lytSectionWelcome = new DevExpress.XtraLayout.LayoutControlItem();
            lytTarheeb = new DevExpress.XtraLayout.LayoutControlItem();
            pnlFooter = new DevExpress.XtraEditors.PanelControl();
            btnClose = new DevExpress.XtraEditors.SimpleButton();
            BtnSave = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)pnlHeader).BeginInit();
            pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)panelMain).BeginInit();
            panelMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)CboPrintTemplate.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)ChkClearAccountAfterSave.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)CboFocusAfterSave.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)ChkShowPrevBalance.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)ChkBackToItemAfterQty.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)ChkFocusQtyAfterItem.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtMsgTarheeb.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)CboCostPolicy.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)ChkRestoreDraftSilently.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)ChkAutoDeleteDraft.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Root).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptyTop).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionCost).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytCostPolicy).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptyBetweenCostPrint).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionPrint).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytPrintTemplate).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptyAfterFirstRow).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionAfterSave).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytFocusAfterSave).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytClearAccount).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptyAfterSaveMiddle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptyAfterSecondRow).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionEntry).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytChkFocusQty).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytChkBackToItem).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptyEntryMiddle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytChkPrevBalance).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptyAfterEntry).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionDraft).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytAutoDeleteDraft).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytRestoreDraftSilently).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptyDraftMiddle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptyAfterDraft).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionWelcome).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lytTarheeb).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlFooter).BeginInit();
            pnlFooter.SuspendLayout();
            SuspendLayout();
            // 
            // pnlHeader
            // 
            pnlHeader.Appearance.BackColor = Color.FromArgb(245, 247, 251);
            pnlHeader.Appearance.Options.UseBackColor = true;
            pnlHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlHeader.Controls.Add(lblHeaderTitle);
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Location = new Point(0, 0);
            pnlHeader.Name = "pnlHeader";
            pnlHeader.Padding = new Padding(24, 17, 24, 17);
            pnlHeader.Size = new Size(799, 53);
            pnlHeader.TabIndex = 0;
            // 
            // lblHeaderTitle
            // 
            lblHeaderTitle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblHeaderTitle.Appearance.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            lblHeaderTitle.Appearance.ForeColor = Color.Black;
            lblHeaderTitle.Appearance.Options.UseFont = true;
            lblHeaderTitle.Appearance.Options.UseForeColor = true;
            lblHeaderTitle.Location = new Point(661, 12);
            lblHeaderTitle.Name = "lblHeaderTitle";
            lblHeaderTitle.Size = new Size(115, 30);
            lblHeaderTitle.TabIndex = 0;
            lblHeaderTitle.Text = stringResources.FrmSettingInvoice_Title;
            // 
            // panelMain
            // 
            panelMain.Appearance.BackColor = Color.White;
            panelMain.Appearance.Options.UseBackColor = true;
            panelMain.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            panelMain.Controls.Add(layoutControl1);
            panelMain.Dock = DockStyle.Fill;
            panelMain.Location = new Point(0, 53);
            panelMain.Name = "panelMain";
            panelMain.Padding = new Padding(10);
            panelMain.Size = new Size(799, 515);
            panelMain.TabIndex = 1;
            // 
            // layoutControl1
            // 
            layoutControl1.AllowCustomization = false;
            layoutControl1.Appearance.Control.Font = new Font("Segoe UI", 10F);
            layoutControl1.Appearance.Control.Options.UseFont = true;
            layoutControl1.Controls.Add(CboPrintTemplate);
            layoutControl1.Controls.Add(ChkClearAccountAfterSave);
            layoutControl1.Controls.Add(CboFocusAfterSave);
            layoutControl1.Controls.Add(ChkShowPrevBalance);
            layoutControl1.Controls.Add(ChkBackToItemAfterQty);
            layoutControl1.Controls.Add(ChkFocusQtyAfterItem);
            layoutControl1.Controls.Add(TxtMsgTarheeb);
            layoutControl1.Controls.Add(CboCostPolicy);
            layoutControl1.Controls.Add(ChkRestoreDraftSilently);
            layoutControl1.Controls.Add(ChkAutoDeleteDraft);
            layoutControl1.Controls.Add(lblSectionWelcome);
            layoutControl1.Controls.Add(lblSectionDraft);
            layoutControl1.Controls.Add(lblSectionEntry);
            layoutControl1.Controls.Add(lblSectionAfterSave);
            layoutControl1.Controls.Add(lblSectionPrint);
            layoutControl1.Controls.Add(lblSectionCost);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new Point(10, 10);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new Size(779, 495);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = "layoutControl1";
            // 
            // CboPrintTemplate
            // 
            CboPrintTemplate.Location = new Point(18, 54);
            CboPrintTemplate.Name = "CboPrintTemplate";
            CboPrintTemplate.Properties.Appearance.BackColor = Color.White;
            CboPrintTemplate.Properties.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            CboPrintTemplate.Properties.Appearance.Options.UseBackColor = true;
            CboPrintTemplate.Properties.Appearance.Options.UseFont = true;
            CboPrintTemplate.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            CboPrintTemplate.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            CboPrintTemplate.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            CboPrintTemplate.Size = new Size(356, 38);
            CboPrintTemplate.StyleController = layoutControl1;
            CboPrintTemplate.TabIndex = 3;
            // 
            // ChkClearAccountAfterSave
            // 
            ChkClearAccountAfterSave.Location = new Point(18, 144);
            ChkClearAccountAfterSave.Name = "ChkClearAccountAfterSave";
            ChkClearAccountAfterSave.Properties.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            ChkClearAccountAfterSave.Properties.Appearance.Options.UseFont = true;
            ChkClearAccountAfterSave.Properties.Caption = "مسح الحساب بعد حفظ الفاتورة";
            ChkClearAccountAfterSave.Size = new Size(356, 28);
            ChkClearAccountAfterSave.StyleController = layoutControl1;
            ChkClearAccountAfterSave.TabIndex = 7;
            // 
            // CboFocusAfterSave
            // 
            CboFocusAfterSave.Location = new Point(413, 144);
            CboFocusAfterSave.Name = "CboFocusAfterSave";
            CboFocusAfterSave.Properties.Appearance.BackColor = Color.White;
            CboFocusAfterSave.Properties.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            CboFocusAfterSave.Properties.Appearance.Options.UseBackColor = true;
            CboFocusAfterSave.Properties.Appearance.Options.UseFont = true;
            CboFocusAfterSave.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            CboFocusAfterSave.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            CboFocusAfterSave.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            CboFocusAfterSave.Size = new Size(235, 38);
            CboFocusAfterSave.StyleController = layoutControl1;
            CboFocusAfterSave.TabIndex = 6;
            // 
            // ChkShowPrevBalance
            // 
            ChkShowPrevBalance.Location = new Point(18, 276);
            ChkShowPrevBalance.Name = "ChkShowPrevBalance";
            ChkShowPrevBalance.Properties.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            ChkShowPrevBalance.Properties.Appearance.Options.UseFont = true;
            ChkShowPrevBalance.Properties.Caption = "إظهار رصيد العميل السابق";
            ChkShowPrevBalance.Size = new Size(743, 28);
            ChkShowPrevBalance.StyleController = layoutControl1;
            ChkShowPrevBalance.TabIndex = 10;
            // 
            // ChkBackToItemAfterQty
            // 
            ChkBackToItemAfterQty.Location = new Point(18, 234);
            ChkBackToItemAfterQty.Name = "ChkBackToItemAfterQty";
            ChkBackToItemAfterQty.Properties.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            ChkBackToItemAfterQty.Properties.Appearance.Options.UseFont = true;
            ChkBackToItemAfterQty.Properties.Caption = "الرجوع لحقل الصنف بعد إدخال الكمية";
            ChkBackToItemAfterQty.Size = new Size(359, 28);
            ChkBackToItemAfterQty.StyleController = layoutControl1;
            ChkBackToItemAfterQty.TabIndex = 9;
            // 
            // ChkFocusQtyAfterItem
            // 
            ChkFocusQtyAfterItem.Location = new Point(415, 234);
            ChkFocusQtyAfterItem.Name = "ChkFocusQtyAfterItem";
            ChkFocusQtyAfterItem.Properties.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            ChkFocusQtyAfterItem.Properties.Appearance.Options.UseFont = true;
            ChkFocusQtyAfterItem.Properties.Caption = "التركيز على حقل الكمية بعد تحديد الصنف";
            ChkFocusQtyAfterItem.Size = new Size(346, 28);
            ChkFocusQtyAfterItem.StyleController = layoutControl1;
            ChkFocusQtyAfterItem.TabIndex = 8;
            // 
            // TxtMsgTarheeb
            // 
            TxtMsgTarheeb.Location = new Point(18, 436);
            TxtMsgTarheeb.Name = "TxtMsgTarheeb";
            TxtMsgTarheeb.Properties.Appearance.BackColor = Color.White;
            TxtMsgTarheeb.Properties.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
            TxtMsgTarheeb.Properties.Appearance.Options.UseBackColor = true;
            TxtMsgTarheeb.Properties.Appearance.Options.UseFont = true;
            TxtMsgTarheeb.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            TxtMsgTarheeb.Size = new Size(743, 43);
            TxtMsgTarheeb.StyleController = layoutControl1;
            TxtMsgTarheeb.TabIndex = 15;
            // 
            // CboCostPolicy
            // 
            CboCostPolicy.Location = new Point(413, 54);
            CboCostPolicy.Name = "CboCostPolicy";
            CboCostPolicy.Properties.Appearance.BackColor = Color.White;
            CboCostPolicy.Properties.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            CboCostPolicy.Properties.Appearance.Options.UseBackColor = true;
            CboCostPolicy.Properties.Appearance.Options.UseFont = true;
            CboCostPolicy.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            CboCostPolicy.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            CboCostPolicy.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            CboCostPolicy.Size = new Size(348, 38);
            CboCostPolicy.StyleController = layoutControl1;
            CboCostPolicy.TabIndex = 1;
            // 
            // ChkRestoreDraftSilently
            // 
            ChkRestoreDraftSilently.Location = new Point(18, 356);
            ChkRestoreDraftSilently.Name = "ChkRestoreDraftSilently";
            ChkRestoreDraftSilently.Properties.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            ChkRestoreDraftSilently.Properties.Appearance.Options.UseFont = true;
            ChkRestoreDraftSilently.Properties.Caption = "استعادة الفاتورة غير المنجزة صامتاً";
            ChkRestoreDraftSilently.Size = new Size(357, 28);
            ChkRestoreDraftSilently.StyleController = layoutControl1;
            ChkRestoreDraftSilently.TabIndex = 13;
            // 
            // ChkAutoDeleteDraft
            // 
            ChkAutoDeleteDraft.Location = new Point(413, 356);
            ChkAutoDeleteDraft.Name = "ChkAutoDeleteDraft";
            ChkAutoDeleteDraft.Properties.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            ChkAutoDeleteDraft.Properties.Appearance.Options.UseFont = true;
            ChkAutoDeleteDraft.Properties.Caption = "حذف تلقائي من قائمة غير المنجزة";
            ChkAutoDeleteDraft.Size = new Size(348, 28);
            ChkAutoDeleteDraft.StyleController = layoutControl1;
            ChkAutoDeleteDraft.TabIndex = 12;
            // 
            // lblSectionWelcome
            // 
            lblSectionWelcome.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblSectionWelcome.Appearance.ForeColor = Color.FromArgb(40, 52, 86);
            lblSectionWelcome.Appearance.Options.UseFont = true;
            lblSectionWelcome.Appearance.Options.UseForeColor = true;
            lblSectionWelcome.Location = new Point(13, 404);
            lblSectionWelcome.Name = "lblSectionWelcome";
            lblSectionWelcome.Size = new Size(753, 22);
            lblSectionWelcome.StyleController = layoutControl1;
            lblSectionWelcome.TabIndex = 16;
            lblSectionWelcome.Text = "للترحيب";
            // 
            // lblSectionDraft
            // 
            lblSectionDraft.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblSectionDraft.Appearance.ForeColor = Color.FromArgb(40, 52, 86);
            lblSectionDraft.Appearance.Options.UseFont = true;
            lblSectionDraft.Appearance.Options.UseForeColor = true;
            lblSectionDraft.Location = new Point(13, 324);
            lblSectionDraft.Name = "lblSectionDraft";
            lblSectionDraft.Size = new Size(753, 22);
            lblSectionDraft.StyleController = layoutControl1;
            lblSectionDraft.TabIndex = 17;
            lblSectionDraft.Text = "الفواتير غير المنجزة";
            // 
            // lblSectionEntry
            // 
            lblSectionEntry.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblSectionEntry.Appearance.ForeColor = Color.FromArgb(40, 52, 86);
            lblSectionEntry.Appearance.Options.UseFont = true;
            lblSectionEntry.Appearance.Options.UseForeColor = true;
            lblSectionEntry.Location = new Point(13, 202);
            lblSectionEntry.Name = "lblSectionEntry";
            lblSectionEntry.Size = new Size(753, 22);
            lblSectionEntry.StyleController = layoutControl1;
            lblSectionEntry.TabIndex = 18;
            lblSectionEntry.Text = "إدخال مواد الفاتورة";
            // 
            // lblSectionAfterSave
            // 
            lblSectionAfterSave.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblSectionAfterSave.Appearance.ForeColor = Color.FromArgb(40, 52, 86);
            lblSectionAfterSave.Appearance.Options.UseFont = true;
            lblSectionAfterSave.Appearance.Options.UseForeColor = true;
            lblSectionAfterSave.Location = new Point(13, 112);
            lblSectionAfterSave.Name = "lblSectionAfterSave";
            lblSectionAfterSave.Size = new Size(753, 22);
            lblSectionAfterSave.StyleController = layoutControl1;
            lblSectionAfterSave.TabIndex = 19;
            lblSectionAfterSave.Text = "بعد حفظ الفاتورة";
            // 
            // lblSectionPrint
            // 
            lblSectionPrint.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblSectionPrint.Appearance.ForeColor = Color.FromArgb(40, 52, 86);
            lblSectionPrint.Appearance.Options.UseFont = true;
            lblSectionPrint.Appearance.Options.UseForeColor = true;
            lblSectionPrint.Location = new Point(13, 22);
            lblSectionPrint.Name = "lblSectionPrint";
            lblSectionPrint.Size = new Size(366, 22);
            lblSectionPrint.StyleController = layoutControl1;
            lblSectionPrint.TabIndex = 20;
            lblSectionPrint.Text = "الطباعة";
            // 
            // lblSectionCost
            // 
            lblSectionCost.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblSectionCost.Appearance.ForeColor = Color.FromArgb(40, 52, 86);
            lblSectionCost.Appearance.Options.UseFont = true;
            lblSectionCost.Appearance.Options.UseForeColor = true;
            lblSectionCost.Location = new Point(408, 22);
            lblSectionCost.Name = "lblSectionCost";
            lblSectionCost.Size = new Size(358, 22);
            lblSectionCost.StyleController = layoutControl1;
            lblSectionCost.TabIndex = 21;
            lblSectionCost.Text = "ترحيل التكلفة";
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { emptyTop, lytSectionCost, lytCostPolicy, emptyBetweenCostPrint, lytSectionPrint, lytPrintTemplate, emptyAfterFirstRow, lytSectionAfterSave, lytFocusAfterSave, lytClearAccount, emptyAfterSaveMiddle, emptyAfterSecondRow, lytSectionEntry, lytChkFocusQty, lytChkBackToItem, emptyEntryMiddle, lytChkPrevBalance, emptyAfterEntry, lytSectionDraft, lytAutoDeleteDraft, lytRestoreDraftSilently, emptyDraftMiddle, emptyAfterDraft, lytSectionWelcome, lytTarheeb });
            Root.Name = "Root";
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(10, 10, 9, 9);
            Root.Size = new Size(779, 495);
            Root.TextVisible = false;
            // 
            // emptyTop
            // 
            emptyTop.Location = new Point(0, 0);
            emptyTop.Name = "emptyTop";
            emptyTop.Size = new Size(759, 10);
            // 
            // lytSectionCost
            // 
            lytSectionCost.Control = lblSectionCost;
            lytSectionCost.Location = new Point(395, 10);
            lytSectionCost.MaxSize = new Size(364, 28);
            lytSectionCost.MinSize = new Size(364, 28);
            lytSectionCost.Name = "lytSectionCost";
            lytSectionCost.Size = new Size(364, 28);
            lytSectionCost.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lytSectionCost.TextVisible = false;
            // 
            // lytCostPolicy
            // 
            lytCostPolicy.Control = CboCostPolicy;
            lytCostPolicy.Location = new Point(395, 38);
            lytCostPolicy.Name = "lytCostPolicy";
            lytCostPolicy.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            lytCostPolicy.Size = new Size(364, 52);
            lytCostPolicy.TextVisible = false;
            // 
            // emptyBetweenCostPrint
            // 
            emptyBetweenCostPrint.Location = new Point(372, 10);
            emptyBetweenCostPrint.Name = "emptyBetweenCostPrint";
            emptyBetweenCostPrint.Size = new Size(23, 80);
            // 
            // lytSectionPrint
            // 
            lytSectionPrint.Control = lblSectionPrint;
            lytSectionPrint.Location = new Point(0, 10);
            lytSectionPrint.MaxSize = new Size(0, 28);
            lytSectionPrint.MinSize = new Size(120, 28);
            lytSectionPrint.Name = "lytSectionPrint";
            lytSectionPrint.Size = new Size(372, 28);
            lytSectionPrint.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lytSectionPrint.TextVisible = false;
            // 
            // lytPrintTemplate
            // 
            lytPrintTemplate.Control = CboPrintTemplate;
            lytPrintTemplate.Location = new Point(0, 38);
            lytPrintTemplate.MinSize = new Size(85, 52);
            lytPrintTemplate.Name = "lytPrintTemplate";
            lytPrintTemplate.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            lytPrintTemplate.Size = new Size(372, 52);
            lytPrintTemplate.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lytPrintTemplate.TextVisible = false;
            // 
            // emptyAfterFirstRow
            // 
            emptyAfterFirstRow.Location = new Point(0, 90);
            emptyAfterFirstRow.Name = "emptyAfterFirstRow";
            emptyAfterFirstRow.Size = new Size(759, 10);
            // 
            // lytSectionAfterSave
            // 
            lytSectionAfterSave.Control = lblSectionAfterSave;
            lytSectionAfterSave.Location = new Point(0, 100);
            lytSectionAfterSave.MaxSize = new Size(0, 28);
            lytSectionAfterSave.MinSize = new Size(120, 28);
            lytSectionAfterSave.Name = "lytSectionAfterSave";
            lytSectionAfterSave.Size = new Size(759, 28);
            lytSectionAfterSave.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lytSectionAfterSave.TextVisible = false;
            // 
            // lytFocusAfterSave
            // 
            lytFocusAfterSave.AppearanceItemCaption.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
            lytFocusAfterSave.AppearanceItemCaption.Options.UseFont = true;
            lytFocusAfterSave.Control = CboFocusAfterSave;
            lytFocusAfterSave.Location = new Point(395, 128);
            lytFocusAfterSave.Name = "lytFocusAfterSave";
            lytFocusAfterSave.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            lytFocusAfterSave.Size = new Size(364, 52);
            lytFocusAfterSave.Text = "نقل الفوكس بعد الحفظ";
            lytFocusAfterSave.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            lytFocusAfterSave.TextToControlDistance = 10;
            // 
            // lytClearAccount
            // 
            lytClearAccount.Control = ChkClearAccountAfterSave;
            lytClearAccount.Location = new Point(0, 128);
            lytClearAccount.Name = "lytClearAccount";
            lytClearAccount.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            lytClearAccount.Size = new Size(372, 52);
            lytClearAccount.TextVisible = false;
            // 
            // emptyAfterSaveMiddle
            // 
            emptyAfterSaveMiddle.Location = new Point(372, 128);
            emptyAfterSaveMiddle.Name = "emptyAfterSaveMiddle";
            emptyAfterSaveMiddle.Size = new Size(23, 52);
            // 
            // emptyAfterSecondRow
            // 
            emptyAfterSecondRow.Location = new Point(0, 180);
            emptyAfterSecondRow.Name = "emptyAfterSecondRow";
            emptyAfterSecondRow.Size = new Size(759, 10);
            // 
            // lytSectionEntry
            // 
            lytSectionEntry.Control = lblSectionEntry;
            lytSectionEntry.Location = new Point(0, 190);
            lytSectionEntry.MaxSize = new Size(0, 28);
            lytSectionEntry.MinSize = new Size(120, 28);
            lytSectionEntry.Name = "lytSectionEntry";
            lytSectionEntry.Size = new Size(759, 28);
            lytSectionEntry.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lytSectionEntry.TextVisible = false;
            // 
            // lytChkFocusQty
            // 
            lytChkFocusQty.Control = ChkFocusQtyAfterItem;
            lytChkFocusQty.Location = new Point(397, 218);
            lytChkFocusQty.Name = "lytChkFocusQty";
            lytChkFocusQty.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            lytChkFocusQty.Size = new Size(362, 42);
            lytChkFocusQty.TextVisible = false;
            // 
            // lytChkBackToItem
            // 
            lytChkBackToItem.Control = ChkBackToItemAfterQty;
            lytChkBackToItem.Location = new Point(0, 218);
            lytChkBackToItem.Name = "lytChkBackToItem";
            lytChkBackToItem.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            lytChkBackToItem.Size = new Size(375, 42);
            lytChkBackToItem.TextVisible = false;
            // 
            // emptyEntryMiddle
            // 
            emptyEntryMiddle.Location = new Point(375, 218);
            emptyEntryMiddle.Name = "emptyEntryMiddle";
            emptyEntryMiddle.Size = new Size(22, 42);
            // 
            // lytChkPrevBalance
            // 
            lytChkPrevBalance.Control = ChkShowPrevBalance;
            lytChkPrevBalance.Location = new Point(0, 260);
            lytChkPrevBalance.Name = "lytChkPrevBalance";
            lytChkPrevBalance.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            lytChkPrevBalance.Size = new Size(759, 42);
            lytChkPrevBalance.TextVisible = false;
            // 
            // emptyAfterEntry
            // 
            emptyAfterEntry.Location = new Point(0, 302);
            emptyAfterEntry.Name = "emptyAfterEntry";
            emptyAfterEntry.Size = new Size(759, 10);
            // 
            // lytSectionDraft
            // 
            lytSectionDraft.Control = lblSectionDraft;
            lytSectionDraft.Location = new Point(0, 312);
            lytSectionDraft.MaxSize = new Size(0, 28);
            lytSectionDraft.MinSize = new Size(120, 28);
            lytSectionDraft.Name = "lytSectionDraft";
            lytSectionDraft.Size = new Size(759, 28);
            lytSectionDraft.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lytSectionDraft.TextVisible = false;
            // 
            // lytAutoDeleteDraft
            // 
            lytAutoDeleteDraft.Control = ChkAutoDeleteDraft;
            lytAutoDeleteDraft.Location = new Point(395, 340);
            lytAutoDeleteDraft.MaxSize = new Size(364, 42);
            lytAutoDeleteDraft.MinSize = new Size(364, 42);
            lytAutoDeleteDraft.Name = "lytAutoDeleteDraft";
            lytAutoDeleteDraft.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            lytAutoDeleteDraft.Size = new Size(364, 42);
            lytAutoDeleteDraft.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lytAutoDeleteDraft.TextVisible = false;
            // 
            // lytRestoreDraftSilently
            // 
            lytRestoreDraftSilently.Control = ChkRestoreDraftSilently;
            lytRestoreDraftSilently.Location = new Point(0, 340);
            lytRestoreDraftSilently.MaxSize = new Size(373, 42);
            lytRestoreDraftSilently.MinSize = new Size(373, 42);
            lytRestoreDraftSilently.Name = "lytRestoreDraftSilently";
            lytRestoreDraftSilently.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            lytRestoreDraftSilently.Size = new Size(373, 42);
            lytRestoreDraftSilently.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lytRestoreDraftSilently.TextVisible = false;
            // 
            // emptyDraftMiddle
            // 
            emptyDraftMiddle.Location = new Point(373, 340);
            emptyDraftMiddle.Name = "emptyDraftMiddle";
            emptyDraftMiddle.Size = new Size(22, 42);
            // 
            // emptyAfterDraft
            // 
            emptyAfterDraft.Location = new Point(0, 382);
            emptyAfterDraft.Name = "emptyAfterDraft";
            emptyAfterDraft.Size = new Size(759, 10);
            // 
            // lytSectionWelcome
            // 
            lytSectionWelcome.Control = lblSectionWelcome;
            lytSectionWelcome.Location = new Point(0, 392);
            lytSectionWelcome.MaxSize = new Size(0, 28);
            lytSectionWelcome.MinSize = new Size(120, 28);
            lytSectionWelcome.Name = "lytSectionWelcome";
            lytSectionWelcome.Size = new Size(759, 28);
            lytSectionWelcome.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            lytSectionWelcome.TextVisible = false;
            // 
            // lytTarheeb
            // 
            lytTarheeb.Control = TxtMsgTarheeb;
            lytTarheeb.Location = new Point(0, 420);
            lytTarheeb.Name = "lytTarheeb";
            lytTarheeb.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            lytTarheeb.Size = new Size(759, 57);
            lytTarheeb.TextVisible = false;
            // 
            // pnlFooter
            // 
            pnlFooter.Appearance.BackColor = Color.White;
            pnlFooter.Appearance.Options.UseBackColor = true;
            pnlFooter.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlFooter.Controls.Add(btnClose);
            pnlFooter.Controls.Add(BtnSave);
            pnlFooter.Dock = DockStyle.Bottom;
            pnlFooter.Location = new Point(0, 568);
            pnlFooter.Name = "pnlFooter";
            pnlFooter.Padding = new Padding(8);
            pnlFooter.Size = new Size(799, 71);
            pnlFooter.TabIndex = 2;
            // 
            // btnClose
            // 
            btnClose.Appearance.BorderColor = Color.Transparent;
            btnClose.Appearance.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            btnClose.Appearance.ForeColor = Color.Black;
            btnClose.Appearance.Options.UseBorderColor = true;
            btnClose.Appearance.Options.UseFont = true;
            btnClose.Appearance.Options.UseForeColor = true;
            btnClose.Dock = DockStyle.Fill;
            btnClose.Location = new Point(8, 8);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(370, 55);
            btnClose.TabIndex = 17;
            btnClose.Text = stringResources.Button_Cancel;
            btnClose.Click += btnClose_Click;
            // 
            // BtnSave
            // 
            BtnSave.Appearance.BackColor = DevExpress.LookAndFeel.DXSkinColors.FillColors.Question;
            BtnSave.Appearance.BorderColor = Color.Transparent;
            BtnSave.Appearance.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            BtnSave.Appearance.ForeColor = Color.Black;
            BtnSave.Appearance.Options.UseBackColor = true;
            BtnSave.Appearance.Options.UseBorderColor = true;
            BtnSave.Appearance.Options.UseFont = true;
            BtnSave.Appearance.Options.UseForeColor = true;
            BtnSave.Dock = DockStyle.Right;
            BtnSave.Location = new Point(378, 8);
            BtnSave.Name = "BtnSave";
            BtnSave.Size = new Size(413, 55);
            BtnSave.TabIndex = 16;
            BtnSave.Text = @"حفظ الإعدادات";
            // 
            // FrmSettingInvoice
            // 
            Appearance.BackColor = Color.FromArgb(245, 247, 251);
            Appearance.Options.UseBackColor = true;
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(799, 639);
            Controls.Add(panelMain);
            Controls.Add(pnlFooter);
            Controls.Add(pnlHeader);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmSettingInvoice";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = "إعدادات فاتورة المبيعات";
            ((System.ComponentModel.ISupportInitialize)pnlHeader).EndInit();
            pnlHeader.ResumeLayout(false);
            pnlHeader.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)panelMain).EndInit();
            panelMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)CboPrintTemplate.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)ChkClearAccountAfterSave.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)CboFocusAfterSave.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)ChkShowPrevBalance.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)ChkBackToItemAfterQty.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)ChkFocusQtyAfterItem.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtMsgTarheeb.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)CboCostPolicy.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)ChkRestoreDraftSilently.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)ChkAutoDeleteDraft.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)Root).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptyTop).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionCost).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytCostPolicy).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptyBetweenCostPrint).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionPrint).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytPrintTemplate).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptyAfterFirstRow).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionAfterSave).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytFocusAfterSave).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytClearAccount).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptyAfterSaveMiddle).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptyAfterSecondRow).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionEntry).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytChkFocusQty).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytChkBackToItem).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptyEntryMiddle).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytChkPrevBalance).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptyAfterEntry).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionDraft).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytAutoDeleteDraft).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytRestoreDraftSilently).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptyDraftMiddle).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptyAfterDraft).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytSectionWelcome).EndInit();
            ((System.ComponentModel.ISupportInitialize)lytTarheeb).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlFooter).EndInit();
            pnlFooter.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Goes through the normal close path, so OnFormClosing still decides the dialog result.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
        #endregion
    }
}
