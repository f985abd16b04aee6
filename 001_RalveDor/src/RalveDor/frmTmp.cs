/*
 * A DevExpress base form with a shared menu bar (record and navigation buttons) and a status bar
 * (tree toggle and printer-size combo). At run time it sizes its client area to 16:9 inside the
 * screen's working area. The constructor runs the designer setup, then stops early when design
 * mode is detected. Otherwise it switches to DPI scaling, subscribes to display-setting changes
 * and fills the printer-size combo. OnLoad, OnShown, WM_DPICHANGED and the display-change event
 * all lead to ApplyAspect, which picks a behaviour by MDI role. The stored handler lets
 * OnHandleDestroyed remove the same delegate from the static SystemEvents event.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using System.Management;
using System.Drawing;

namespace RalveDor
{
    public class FrmTmp : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Only the Width of each bound is read, in the clamp in FitToWorkingAreaWithAspect; the
        /// heights are not used.
        /// </summary>
        private static readonly System.Drawing.Size MinLogical = new System.Drawing.Size(1093, 614);
        private static readonly System.Drawing.Size MaxLogical = new System.Drawing.Size(3840, 2160);
        /// <summary>
        /// Width divided by height, about 1.778, so a 1920 width gives a 1080 height.
        /// </summary>
        private const float Aspect = 16f / 9f;
        /// <summary>
        /// Holds the exact delegate added to the static event, so the same instance can be removed
        /// later.
        /// </summary>
        private EventHandler _displayChangedHandler;

        // ====== Safe public methods ======

        /// <summary>
        /// يقوم بتنفيذ الإجراء على خيط الواجهة فقط إذا لزم الأمر.
        /// </summary>
        public void RunOnUiThread(Control control, System.Action action)
        {
            // A null control or action returns without doing anything.
            if (control == null || action == null) return;
            control.SafeInvoke(action);
        }

        /// <summary>
        /// نسخة مختصرة تعتمد على النموذج الحالي كعنصر تحكم مستهدف.
        /// </summary>
        public void RunOnUiThread(System.Action action)
        {
            if (action == null) return;
            // Uses this form itself as the target control.
            this.SafeInvoke(action);
        }

        public FrmTmp()
        {
            // This must run first: the runtime setup below uses PnlMain, BarManagerControl and
            // LkpPrinterSizeType, which are created here.
            InitializeComponent();

            // IsInDesignModeSafe() already checks DesignMode; skip runtime setup there
            if (IsInDesignModeSafe()) return;

            // Replaces the Font scaling mode (7x16 dimensions) that InitializeComponent sets with
            // DPI scaling on a 96 base.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            StartPosition = FormStartPosition.CenterScreen;
            Models.DaqiqAppIcon.Apply(this);

            // تقليل الوميض
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            // Applies the style bits just set.
            UpdateStyles();

            // كشف الظاهرية (إعدادات Protected) عبر الانعكاس
            EnableRendererHost(PnlMain);

            // أعد الضبط عند تغيّر DPI/الإعدادات
            _displayChangedHandler = new EventHandler(SystemEvents_DisplaySettingsChanged);
            // Never added in design mode, because the early return above skips it; it is removed
            // in OnHandleDestroyed.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += _displayChangedHandler;
            // Stops this form's bars from merging into an MDI parent's menu, so a child keeps its
            // own bar.
            if (BarManagerControl != null) BarManagerControl.MdiMenuMergeStyle = DevExpress.XtraBars.BarMdiMenuMergeStyle.Never;
            ApplyPrinterSizeTypeDropdown();
            // ملاحظة: لا تضبط SizeConstraints هنا لتفادي تعارض Designer
        }

        /// <summary>
        /// بعض الأدوات عند فتح الصفوفغ يظهر في بادي التصميم، لذلك نستخدمها بهذه الداله
        /// </summary>
        protected bool IsInDesignModeSafe()
        {
            // Checks run from cheapest to broadest. UsageMode is Designtime during construction in
            // a designer, before Site has been assigned.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return true;
            if (Site?.DesignMode == true) return true;
            // Catches a form whose own Site is not in design mode but which sits inside a parent
            // being designed.
            if (IsInDesignModeChain(this)) return true;

            try
            {
                // Last fallback is the host process name. Errors while reading it are ignored and
                // count as not design mode.
                var proc = Process.GetCurrentProcess().ProcessName;
                if (string.Equals(proc, "devenv", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(proc, "DevExpress.Questions.PropertyEditing.UI", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch (InvalidOperationException) { /* ignore */ }
            catch (System.ComponentModel.Win32Exception) { /* ignore */ }

            return false;
        }

        /// <summary>
        /// Walks from the control up through each Parent; a design-mode Site anywhere on the way
        /// counts.
        /// </summary>
        private static bool IsInDesignModeChain(Control c)
        {
            for (Control cur = c; cur != null; cur = cur.Parent)
            {
                if (cur.Site?.DesignMode == true) return true;
            }
            return false;
        }

        /// <summary>
        /// خاصية للتنشيط الشامل بناءا على المقاسات المخصصه
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (IsInDesignModeSafe()) return;
            // Only a standalone window gets a fixed border and no maximize box; MDI containers and
            // children keep their borders.
            if (!IsMdiContainer && MdiParent == null)
            {
                FormBorderStyle = FormBorderStyle.FixedSingle;
                MaximizeBox = false;
            }
            // Runs again in OnShown. The fit changes ClientSize only when the result differs, so a
            // repeat with nothing changed does no work.
            ApplyAspect();
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (IsInDesignModeSafe()) return;
            ApplyAspect();
        }
        protected override void WndProc(ref Message m)
        {
            // Base handling runs first, then the fit is recomputed against the window's new frame.
            base.WndProc(ref m);
            if (IsInDesignModeSafe()) return;
            const int WM_DPICHANGED = 0x02E0; // 736
            if (m.Msg == WM_DPICHANGED)
                ApplyAspect();
        }

        private void ApplyAspect()
        {
            // Guards against a display-change notification arriving after disposal.
            if (IsDisposed) return;

            // MDI parent: ملاءمة الحجم لمنطقة العمل مع نسبة العرض/الارتفاع
            if (IsMdiContainer)
            {
                FitToWorkingAreaWithAspect();
                return;
            }

            // MDI child
            if (MdiParent != null)
            {
                // MDI children are not resized, only forced out of minimized or maximized state.
                WindowState = FormWindowState.Normal;
                return;
            }

            // نافذة عادية (non-MDI): احترام نسبة العرض/الارتفاع
            FitToWorkingAreaWithAspect();
        }

        /// <summary>
        /// Fits the client area to 16:9 inside the screen's working area. Example: a 1920x1040 area
        /// gives 1920x1080, too tall, so 1848x1040; the clamp keeps 1848, height recomputes to
        /// 1039, and the 4-pixel margin makes it 1848x1036. The frame size is taken off the working
        /// area first, so the area in the example is what remains for the client.
        /// </summary>
        private void FitToWorkingAreaWithAspect()
        {
            var wa = Screen.FromControl(this).WorkingArea;
            // Bar dock controls live inside the client area, so the 16:9 ratio covers the bars as
            // well as PnlMain.
            wa.Width -= Width - ClientSize.Width;
            wa.Height -= Height - ClientSize.Height;
            // If the frame alone fills or exceeds the working area, the form is left as it is.
            if (wa.Width <= 0 || wa.Height <= 0) return;

            // حسب العرض ثمّ تعديل الارتفاع وإن تجاوزت المساحة
            int width = wa.Width;
            int height = (int)(width / Aspect);
            if (height > wa.Height)
            {
                height = wa.Height;
                width = (int)(height * Aspect);
            }

            // اضمن ضمن الحدود المنطقية
            width = Math.Min(Math.Max(width, MinLogical.Width), Math.Min(MaxLogical.Width, wa.Width));
            // Height is rederived from the clamped width and refitted if it grew past the working
            // area.
            height = (int)(width / Aspect);
            if (height > wa.Height)
            {
                height = wa.Height;
                width = (int)(height * Aspect);
            }

            // تحاشياً لاقتراب الحدود
            height = Math.Min(height, wa.Height - 4);

            // Skips resizing and recentering when the client area already matches.
            if (ClientSize.Width != width || ClientSize.Height != height)
            {
                ClientSize = new Size(width, height);
                CenterToScreen();
            }
        }

        // --- Dynamic host re-render enabling ---
        private static void EnableRendererHost(Control c)
        {
            if (c == null) return;

            var t = c.GetType();

            // حاول ضبط الخاصية غير العامة IsRendererHost
            var prop = t.GetProperty("IsRendererHost", BindingFlags.NonPublic | BindingFlags.Instance);
            // If the runtime type has no such property, prop is null and nothing happens.
            prop?.SetValue(c, true, null);
        }

        public void BtnStyle_ItemClick(object sender,
                                DevExpress.XtraBars.ItemClickEventArgs e)
        {
            // Builds a new gallery on each click and shows it at the mouse pointer.
            var dd = new DevExpress.XtraBars.Ribbon.GalleryDropDown();
            DevExpress.XtraBars.Helpers.SkinHelper
                        .InitSkinGalleryDropDown(dd);
            dd.ShowPopup(Cursor.Position);
        }

        private void ApplyPrinterSizeTypeDropdown()
        {
            // Reuses the designer's combo when Edit is one. Otherwise it creates a combo with
            // typing disabled and attaches it if the bar item exists.
            var combo = LkpPrinterSizeType?.Edit as DevExpress.XtraEditors.Repository.RepositoryItemComboBox;
            if (combo == null)
            {
                combo = new DevExpress.XtraEditors.Repository.RepositoryItemComboBox
                {
                    TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor
                };
                if (LkpPrinterSizeType != null)
                    LkpPrinterSizeType.Edit = combo;
            }

            // Clearing first keeps the combo at exactly two entries however often this runs.
            combo.Items.Clear();
            combo.Items.AddRange(new object[] { "اعتبار1سم", "اعتبار8سم" });
            if (LkpPrinterSizeType != null)
            {
                LkpPrinterSizeType.EditValue = combo.Items[0];
                // The item is hidden but keeps the first entry as its EditValue, so code can still
                // read a value.
                LkpPrinterSizeType.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            }
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (_displayChangedHandler != null)
            {
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= _displayChangedHandler;
                // Clearing the field makes a second handle destruction skip the removal.
                _displayChangedHandler = null;
            }
            base.OnHandleDestroyed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // Disposing the container also disposes BarManagerControl, which was created
                // inside it.
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmTmp));
            this.PnlMain = new DevExpress.XtraEditors.PanelControl();
            this.PrimaryBar = new DevExpress.XtraBars.Bar();
            this.BarManagerControl = new DevExpress.XtraBars.BarManager(this.components);
            this.MainMenuBar = new DevExpress.XtraBars.Bar();
            this.BtnNew = new DevExpress.XtraBars.BarButtonItem();
            this.BtnSave = new DevExpress.XtraBars.BarButtonItem();
            this.BtnUpdate = new DevExpress.XtraBars.BarButtonItem();
            this.BtnDelete = new DevExpress.XtraBars.BarButtonItem();
            this.BtnShowArbahItems = new DevExpress.XtraBars.BarButtonItem();
            this.BtnFirst = new DevExpress.XtraBars.BarButtonItem();
            this.BtnPrev = new DevExpress.XtraBars.BarButtonItem();
            this.BtnNext = new DevExpress.XtraBars.BarButtonItem();
            this.BtnLast = new DevExpress.XtraBars.BarButtonItem();
            this.StatusStripBar = new DevExpress.XtraBars.Bar();
            this.BtnToggleTreeV = new DevExpress.XtraBars.BarToggleSwitchItem();
            this.LkpPrinterSizeType = new DevExpress.XtraBars.BarEditItem();
            this.repositoryItemComboBox1 = new DevExpress.XtraEditors.Repository.RepositoryItemComboBox();
            this.barDockControl1 = new DevExpress.XtraBars.BarDockControl();
            this.barDockControl2 = new DevExpress.XtraBars.BarDockControl();
            this.barDockControl3 = new DevExpress.XtraBars.BarDockControl();
            this.barDockControl4 = new DevExpress.XtraBars.BarDockControl();
            this.skinDropDownButtonItem4 = new DevExpress.XtraBars.SkinDropDownButtonItem();
            this.barEditItem1 = new DevExpress.XtraBars.BarEditItem();
            this.repositoryItemTextEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
            this.repositoryItemLookUpEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit();
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.BarManagerControl)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemComboBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemTextEdit1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemLookUpEdit1)).BeginInit();
            this.SuspendLayout();
            // 
            // PnlMain
            // 
            this.PnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PnlMain.Location = new System.Drawing.Point(0, 45);
            this.PnlMain.Margin = new System.Windows.Forms.Padding(2, 4, 2, 4);
            this.PnlMain.Name = "PnlMain";
            this.PnlMain.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.PnlMain.Size = new System.Drawing.Size(839, 490);
            this.PnlMain.TabIndex = 9;
            // 
            // PrimaryBar
            // 
            this.PrimaryBar.DockCol = 0;
            // 
            // BarManagerControl
            // 
            this.BarManagerControl.Bars.AddRange(new DevExpress.XtraBars.Bar[] {
            this.MainMenuBar,
            this.StatusStripBar});
            this.BarManagerControl.DockControls.Add(this.barDockControl1);
            this.BarManagerControl.DockControls.Add(this.barDockControl2);
            this.BarManagerControl.DockControls.Add(this.barDockControl3);
            this.BarManagerControl.DockControls.Add(this.barDockControl4);
            this.BarManagerControl.Form = this;
            this.BarManagerControl.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
            this.BtnNew,
            this.BtnSave,
            this.BtnUpdate,
            this.BtnDelete,
            this.skinDropDownButtonItem4,
            this.BtnShowArbahItems,
            this.BtnFirst,
            this.BtnPrev,
            this.BtnNext,
            this.BtnLast,
            this.BtnToggleTreeV,
            this.barEditItem1,
            this.LkpPrinterSizeType});
            this.BarManagerControl.MainMenu = this.MainMenuBar;
            this.BarManagerControl.MaxItemId = 13;
            this.BarManagerControl.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.repositoryItemTextEdit1,
            this.repositoryItemLookUpEdit1,
            this.repositoryItemComboBox1});
            this.BarManagerControl.StatusBar = this.StatusStripBar;
            // 
            // MainMenuBar
            // 
            this.MainMenuBar.BarAppearance.Normal.Font = new System.Drawing.Font("Tahoma", 9F);
            this.MainMenuBar.BarAppearance.Normal.Options.UseFont = true;
            this.MainMenuBar.BarName = "Main menu";
            this.MainMenuBar.DockCol = 0;
            this.MainMenuBar.DockRow = 0;
            this.MainMenuBar.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
            this.MainMenuBar.FloatLocation = new System.Drawing.Point(166, 149);
            this.MainMenuBar.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
            new DevExpress.XtraBars.LinkPersistInfo(global::DevExpress.XtraBars.BarLinkUserDefines.PaintStyle, this.BtnNew, DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph),
            new DevExpress.XtraBars.LinkPersistInfo(global::DevExpress.XtraBars.BarLinkUserDefines.PaintStyle, this.BtnSave, DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph),
            new DevExpress.XtraBars.LinkPersistInfo(global::DevExpress.XtraBars.BarLinkUserDefines.PaintStyle, this.BtnUpdate, DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph),
            new DevExpress.XtraBars.LinkPersistInfo(global::DevExpress.XtraBars.BarLinkUserDefines.PaintStyle, this.BtnDelete, DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph),
            new DevExpress.XtraBars.LinkPersistInfo(global::DevExpress.XtraBars.BarLinkUserDefines.PaintStyle, this.BtnShowArbahItems, DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph),
            new DevExpress.XtraBars.LinkPersistInfo(global::DevExpress.XtraBars.BarLinkUserDefines.PaintStyle, this.BtnFirst, DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph),
            new DevExpress.XtraBars.LinkPersistInfo(global::DevExpress.XtraBars.BarLinkUserDefines.PaintStyle, this.BtnPrev, DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph),
            new DevExpress.XtraBars.LinkPersistInfo(global::DevExpress.XtraBars.BarLinkUserDefines.PaintStyle, this.BtnNext, DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph),
            new DevExpress.XtraBars.LinkPersistInfo(global::DevExpress.XtraBars.BarLinkUserDefines.PaintStyle, this.BtnLast, DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph)});
            this.MainMenuBar.OptionsBar.MultiLine = true;
            this.MainMenuBar.OptionsBar.UseWholeRow = true;
            this.MainMenuBar.Text = "Main menu";
            // 
            // BtnNew
            // 
            this.BtnNew.Caption = "جديد";
            this.BtnNew.Id = 0;
            this.BtnNew.Name = "BtnNew";
            // 
            // BtnSave
            // 
            this.BtnSave.Caption = "حفظ";
            this.BtnSave.Id = 1;
            this.BtnSave.Name = "BtnSave";
            // 
            // BtnUpdate
            // 
            this.BtnUpdate.Caption = "تعديل";
            this.BtnUpdate.Id = 2;
            this.BtnUpdate.Name = "BtnUpdate";
            // 
            // BtnDelete
            // 
            this.BtnDelete.Caption = "حذف";
            this.BtnDelete.Id = 3;
            this.BtnDelete.Name = "BtnDelete";
            // 
            // BtnShowArbahItems
            // 
            this.BtnShowArbahItems.Alignment = DevExpress.XtraBars.BarItemLinkAlignment.Right;
            this.BtnShowArbahItems.Caption = "عناصر أرباح";
            this.BtnShowArbahItems.Id = 5;
            this.BtnShowArbahItems.Name = "BtnShowArbahItems";
            // 
            // BtnFirst
            // 
            this.BtnFirst.Alignment = DevExpress.XtraBars.BarItemLinkAlignment.Right;
            this.BtnFirst.Caption = "الأول";
            this.BtnFirst.Id = 6;
            this.BtnFirst.Name = "BtnFirst";
            // 
            // BtnPrev
            // 
            this.BtnPrev.Alignment = DevExpress.XtraBars.BarItemLinkAlignment.Right;
            this.BtnPrev.Caption = "السابق";
            this.BtnPrev.Id = 7;
            this.BtnPrev.Name = "BtnPrev";
            // 
            // BtnNext
            // 
            this.BtnNext.Alignment = DevExpress.XtraBars.BarItemLinkAlignment.Right;
            this.BtnNext.Caption = "► التالي";
            this.BtnNext.Id = 8;
            this.BtnNext.Name = "BtnNext";
            // 
            // BtnLast
            // 
            this.BtnLast.Alignment = DevExpress.XtraBars.BarItemLinkAlignment.Right;
            this.BtnLast.Caption = "الأخير ►║";
            this.BtnLast.Id = 9;
            this.BtnLast.Name = "BtnLast";
            // 
            // StatusStripBar
            // 
            this.StatusStripBar.BarAppearance.Normal.Font = new System.Drawing.Font("Tahoma", 9F);
            this.StatusStripBar.BarAppearance.Normal.Options.UseFont = true;
            this.StatusStripBar.BarName = "Status bar";
            this.StatusStripBar.CanDockStyle = DevExpress.XtraBars.BarCanDockStyle.Bottom;
            this.StatusStripBar.DockCol = 0;
            this.StatusStripBar.DockRow = 0;
            this.StatusStripBar.DockStyle = DevExpress.XtraBars.BarDockStyle.Bottom;
            this.StatusStripBar.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
            new DevExpress.XtraBars.LinkPersistInfo(this.BtnToggleTreeV),
            new DevExpress.XtraBars.LinkPersistInfo(global::DevExpress.XtraBars.BarLinkUserDefines.PaintStyle|global::DevExpress.XtraBars.BarLinkUserDefines.Width, this.LkpPrinterSizeType, "", false, true, true, 63, null, DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph)});
            this.StatusStripBar.OptionsBar.AllowQuickCustomization = false;
            this.StatusStripBar.OptionsBar.DrawDragBorder = false;
            this.StatusStripBar.OptionsBar.UseWholeRow = true;
            this.StatusStripBar.Text = "Status bar";
            // 
            // BtnToggleTreeV
            // 
            this.BtnToggleTreeV.Alignment = DevExpress.XtraBars.BarItemLinkAlignment.Left;
            this.BtnToggleTreeV.Caption = "عرض شجرة الملفات";
            this.BtnToggleTreeV.Id = 10;
            this.BtnToggleTreeV.Name = "BtnToggleTreeV";
            // 
            // LkpPrinterSizeType
            // 
            this.LkpPrinterSizeType.Caption = "نوع مقاس الطابعة";
            this.LkpPrinterSizeType.CaptionAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.LkpPrinterSizeType.Edit = this.repositoryItemComboBox1;
            this.LkpPrinterSizeType.Id = 12;
            this.LkpPrinterSizeType.Name = "LkpPrinterSizeType";
            // 
            // repositoryItemComboBox1
            // 
            this.repositoryItemComboBox1.AutoHeight = false;
            this.repositoryItemComboBox1.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repositoryItemComboBox1.Name = "repositoryItemComboBox1";
            // 
            // barDockControl1
            // 
            this.barDockControl1.CausesValidation = false;
            this.barDockControl1.Dock = System.Windows.Forms.DockStyle.Top;
            this.barDockControl1.Location = new System.Drawing.Point(0, 0);
            this.barDockControl1.Manager = this.BarManagerControl;
            this.barDockControl1.Margin = new System.Windows.Forms.Padding(2, 4, 2, 4);
            this.barDockControl1.Size = new System.Drawing.Size(839, 45);
            // 
            // barDockControl2
            // 
            this.barDockControl2.CausesValidation = false;
            this.barDockControl2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.barDockControl2.Location = new System.Drawing.Point(0, 535);
            this.barDockControl2.Manager = this.BarManagerControl;
            this.barDockControl2.Margin = new System.Windows.Forms.Padding(2, 4, 2, 4);
            this.barDockControl2.Size = new System.Drawing.Size(839, 45);
            // 
            // barDockControl3
            // 
            this.barDockControl3.CausesValidation = false;
            this.barDockControl3.Dock = System.Windows.Forms.DockStyle.Left;
            this.barDockControl3.Location = new System.Drawing.Point(0, 45);
            this.barDockControl3.Manager = this.BarManagerControl;
            this.barDockControl3.Margin = new System.Windows.Forms.Padding(2, 4, 2, 4);
            this.barDockControl3.Size = new System.Drawing.Size(0, 490);
            // 
            // barDockControl4
            // 
            this.barDockControl4.CausesValidation = false;
            this.barDockControl4.Dock = System.Windows.Forms.DockStyle.Right;
            this.barDockControl4.Location = new System.Drawing.Point(839, 45);
            this.barDockControl4.Manager = this.BarManagerControl;
            this.barDockControl4.Margin = new System.Windows.Forms.Padding(2, 4, 2, 4);
            this.barDockControl4.Size = new System.Drawing.Size(0, 490);
            // 
            // skinDropDownButtonItem4
            // 
            this.skinDropDownButtonItem4.Id = 4;
            this.skinDropDownButtonItem4.Name = "skinDropDownButtonItem4";
            // 
            // barEditItem1
            // 
            this.barEditItem1.Caption = "barEditItem1";
            this.barEditItem1.Edit = this.repositoryItemTextEdit1;
            this.barEditItem1.Id = 11;
            this.barEditItem1.Name = "barEditItem1";
            // 
            // repositoryItemTextEdit1
            // 
            this.repositoryItemTextEdit1.AutoHeight = false;
            this.repositoryItemTextEdit1.Name = "repositoryItemTextEdit1";
            // 
            // repositoryItemLookUpEdit1
            // 
            this.repositoryItemLookUpEdit1.AutoHeight = false;
            this.repositoryItemLookUpEdit1.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repositoryItemLookUpEdit1.Name = "repositoryItemLookUpEdit1";
            // 
            // FrmTmp
            // 
            this.Appearance.Options.UseFont = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(839, 580);
            this.Controls.Add(this.PnlMain);
            this.Controls.Add(this.barDockControl3);
            this.Controls.Add(this.barDockControl4);
            this.Controls.Add(this.barDockControl2);
            this.Controls.Add(this.barDockControl1);
            this.Font = new System.Drawing.Font("Tahoma", 9.75F);
            this.Margin = new System.Windows.Forms.Padding(2, 4, 2, 4);
            this.Name = "FrmTmp";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.BarManagerControl)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemComboBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemTextEdit1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemLookUpEdit1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// Only subscribed outside design mode, so this never fires in the designer.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e) { if (!IsDisposed) ApplyAspect(); }

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Fills the space between the bars; the constructor sets its non-public IsRendererHost
        /// through reflection.
        /// </summary>
        public DevExpress.XtraEditors.PanelControl PnlMain;
        public DevExpress.XtraBars.Bar PrimaryBar;
        public DevExpress.XtraBars.BarDockControl barDockControl3;
        public DevExpress.XtraBars.BarManager BarManagerControl;
        public DevExpress.XtraBars.Bar MainMenuBar;
        public DevExpress.XtraBars.BarButtonItem BtnNew;
        public DevExpress.XtraBars.BarButtonItem BtnSave;
        public DevExpress.XtraBars.Bar StatusStripBar;
        public DevExpress.XtraBars.BarDockControl barDockControl1;
        public DevExpress.XtraBars.BarDockControl barDockControl2;
        public DevExpress.XtraBars.BarDockControl barDockControl4;
        public DevExpress.XtraBars.BarButtonItem BtnUpdate;
        public DevExpress.XtraBars.BarButtonItem BtnDelete;
        public DevExpress.XtraBars.SkinDropDownButtonItem skinDropDownButtonItem4;
        public DevExpress.XtraBars.BarButtonItem BtnShowArbahItems;
        public DevExpress.XtraBars.BarButtonItem BtnFirst;
        public DevExpress.XtraBars.BarButtonItem BtnPrev;
        public DevExpress.XtraBars.BarButtonItem BtnNext;
        public DevExpress.XtraBars.BarButtonItem BtnLast;
        public DevExpress.XtraBars.BarToggleSwitchItem BtnToggleTreeV;
        private DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit repositoryItemLookUpEdit1;
        private DevExpress.XtraBars.BarEditItem barEditItem1;
        private DevExpress.XtraEditors.Repository.RepositoryItemTextEdit repositoryItemTextEdit1;
        /// <summary>
        /// Its combo items and value are replaced at run time by ApplyPrinterSizeTypeDropdown.
        /// </summary>
        public DevExpress.XtraBars.BarEditItem LkpPrinterSizeType;
        private DevExpress.XtraEditors.Repository.RepositoryItemComboBox repositoryItemComboBox1;
    }
}
