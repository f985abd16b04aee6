/*
 * Shows a borderless, rounded, right-to-left dialog that hosts a WPF item editor (ItemEditorForm)
 * and returns what it added as a QuickItemResult. The static entry points first check add rights
 * on three permission records, then either show the dialog modally or, in CreateInlineItemDirect,
 * call the editor's QuickAddItem with no window. While the dialog is open, the hosted surface
 * drives it through three events: success stores the result and closes with OK, cancel closes with
 * Cancel, and a drag request moves the window. Result is what callers read after ShowDialog
 * returns.
 */
using App.Transfers.Views;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RalveDor.AppForms.Items
{
	public class FrmQuickAddItem : XtraForm
	{
		/// <summary>
		/// Outcome handed back to callers; every denial, cancel or non-OK close yields a fresh
		/// instance with Added false.
		/// </summary>
		public class QuickItemResult
		{
			public bool Added { get; set; }

			public int ItemID { get; set; }

			public int ItemUnitID { get; set; }

			public string ItemName { get; set; }

			public string ItemCode { get; set; }

			public string Barcode { get; set; }

			public int CategoryID { get; set; }

			public int UnitID { get; set; }

			public decimal PurPrice { get; set; }

			public decimal SalePrice1 { get; set; }

			public decimal SalePrice2 { get; set; }

			public decimal SalePrice3 { get; set; }

			public decimal SalePrice4 { get; set; }

			/// <summary>
			/// Defaults to one rather than zero.
			/// </summary>
			public decimal InvoiceQuantity { get; set; } = decimal.One;


			public bool IsPackagingMaterial { get; set; }

			public bool IsServiceItem { get; set; }
		}

		/// <summary>
		/// WinForms host for the WPF surface; the FormClosed handler detaches its child, disposes
		/// it and sets it to null.
		/// </summary>
		private global::System.Windows.Forms.Integration.ElementHost _hostWpf;

		/// <summary>
		/// The hosted WPF editor; it raises the Succeeded, CancelRequested and DragRequested events
		/// this form handles.
		/// </summary>
		private global::App.Transfers.Views.ItemEditorForm _surface;

		private const int WM_NCLBUTTONDOWN = 161;

		private const int HT_CAPTION = 2;

		private IContainer components;

		private global::DevExpress.XtraEditors.PanelControl pnlHeader;

		private global::DevExpress.XtraEditors.LabelControl lblInfo;

		private global::DevExpress.XtraEditors.LabelControl lblHint;

		private global::DevExpress.XtraEditors.PanelControl pnlBody;

		private global::System.Windows.Forms.TableLayoutPanel tblMain;

		private global::DevExpress.XtraEditors.LabelControl lblBarcode;

		private global::DevExpress.XtraEditors.LabelControl lblItemName;

		private global::DevExpress.XtraEditors.LabelControl lblCategory;

		private global::DevExpress.XtraEditors.LabelControl lblUnit;

		private global::DevExpress.XtraEditors.LabelControl lblPur;

		private global::DevExpress.XtraEditors.LabelControl lblS1;

		private global::DevExpress.XtraEditors.LabelControl lblS2;

		private global::DevExpress.XtraEditors.LabelControl lblS3;

		private global::DevExpress.XtraEditors.LabelControl lblS4;

		private global::DevExpress.XtraEditors.PanelControl hostBarcode;

		private global::DevExpress.XtraEditors.PanelControl hostItemName;

		private global::DevExpress.XtraEditors.PanelControl hostCategory;

		private global::DevExpress.XtraEditors.PanelControl hostUnit;

		private global::DevExpress.XtraEditors.PanelControl hostPur;

		private global::DevExpress.XtraEditors.PanelControl hostAuto;

		private global::DevExpress.XtraEditors.PanelControl hostS1;

		private global::DevExpress.XtraEditors.PanelControl hostS2;

		private global::DevExpress.XtraEditors.PanelControl hostS3;

		private global::DevExpress.XtraEditors.PanelControl hostS4;

		private global::DevExpress.XtraEditors.TextEdit txtBarcode;

		private global::DevExpress.XtraEditors.TextEdit txtItemName;

		private global::DevExpress.XtraEditors.GridLookUpEdit lkpCategory;

		private global::DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View;

		private global::DevExpress.XtraEditors.GridLookUpEdit lkpUnit;

		private global::DevExpress.XtraGrid.Views.Grid.GridView gridView1;

		private global::DevExpress.XtraEditors.SpinEdit spPurPrice;

		private global::DevExpress.XtraEditors.SpinEdit spSale1;

		private global::DevExpress.XtraEditors.SpinEdit spSale2;

		private global::DevExpress.XtraEditors.SpinEdit spSale3;

		private global::DevExpress.XtraEditors.SpinEdit spSale4;

		private global::DevExpress.XtraEditors.CheckEdit chkAutoPercent;

		private global::DevExpress.XtraEditors.PanelControl pnlFooter;

		private global::DevExpress.XtraEditors.SimpleButton btnOK;

		private global::DevExpress.XtraEditors.SimpleButton btnCancel;

		/// <summary>
		/// Win32 imports used by Drag to hand a mouse press to the window manager.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
		private static extern bool ReleaseCaptureNative();

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessageNative(
			IntPtr hwnd,
			int wMsg,
			int wParam,
			int lParam);

        /// <summary>
        /// Parameterless form that opens with empty barcode and item name.
        /// </summary>
        public FrmQuickAddItem()
			: this(string.Empty, string.Empty)
		{
		}

		

		/// <summary>
		/// Starts as not-added, so a dialog closed by Escape or the Cancel button still reports
		/// Added false.
		/// </summary>
		public QuickItemResult Result { get; private set; } = new QuickItemResult
		{
			Added = false
		};



		/// <summary>
		/// Sets up the window in code, builds the WPF surface and wires its events and close
		/// handling.
		/// </summary>
		public FrmQuickAddItem(string initialBarcode = "", string initialItemName = "")
		{
			Text = "إضافة صنف سريع";
			base.Name = "FrmQuickAddItem";

			base.StartPosition = FormStartPosition.CenterParent;
			// No system frame, so the rounded Region and the Drag handler replace the frame's
			// outline and moving.
			base.FormBorderStyle = FormBorderStyle.None;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.ShowInTaskbar = false;
			base.KeyPreview = true;
			RightToLeft = RightToLeft.Yes;
			RightToLeftLayout = true;

			BackColor = System.Drawing.Color.White;
			// Design size; Fit rescales it for the monitor's DPI once the form loads.
			base.ClientSize = new System.Drawing.Size(830, 620);

			// A Region is fixed in pixels, so it is rebuilt on every resize to follow the new
			// client size.
			ApplyRegion();
			Resize += delegate { ApplyRegion(); };
			Load += delegate { Fit(830, 620); };

			_surface = new global::App.Transfers.Views.ItemEditorForm(this, initialBarcode, initialItemName);
			_surface.Succeeded += delegate(QuickItemResult result) { Succeed(result); };
			_surface.CancelRequested += delegate { Cancel(); };
			_surface.DragRequested += new System.Action(Drag);
			// Escape closes as Cancel without touching Result, which keeps its not-added value.
			KeyDown += delegate(object _, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };

			_hostWpf = new System.Windows.Forms.Integration.ElementHost();
			_hostWpf.Dock = DockStyle.Fill;
			_hostWpf.Child = _surface;
			Controls.Add(_hostWpf);

			// Clearing Child before Dispose separates the WPF surface from the host first.
			FormClosed += delegate { if (_hostWpf != null) { _hostWpf.Child = null; _hostWpf.Dispose(); _hostWpf = null; } };
		}

		/// <summary>
		/// Plain entry point: zero prices and quantities, invoice quantity 1, no store and no
		/// flags.
		/// </summary>
		public static QuickItemResult OpenQuickAdd(Form owner, string initialBarcode = "", string initialItemName = "")
		{
			return OpenQuickAddWithContext(owner, initialBarcode, initialItemName, 0m, 0m, 0m, 1m, 0, false, false, false);
		}

		public static QuickItemResult OpenQuickAddWithContext(Form owner, string initialBarcode = "", string initialItemName = "", decimal initialPurPrice = 0m, decimal initialSalePrice1 = 0m, decimal initialOpeningQty = 0m, decimal initialInvoiceQty = 1m, int initialStoreId = 0, bool initialIsPackaging = false, bool initialIsService = false, bool initialIsExpenseService = false)
		{
			// A missing record counts as no rights; add rights on any one of the three records
			// allow the add.
			PermissionRecord quickAddPermission = PermissionService.For("FrmQuickAddItem");
			PermissionRecord itemsPermission = PermissionService.For(Localization2.UiStrings.ItemsScreenKey());
			PermissionRecord itemCardPermission = PermissionService.For(Localization2.UiStrings.ItemCardScreenKey());
			bool canAdd = (quickAddPermission != null && quickAddPermission.CanAdd)
				|| (itemsPermission != null && itemsPermission.CanAdd)
				|| (itemCardPermission != null && itemCardPermission.CanAdd);
			if (!canAdd)
			{
				MelroliaDialogs.Warn(owner, Localization2.UiStrings.AccessDeniedText(), Localization2.UiStrings.QuickAddAccessDeniedText(), null);
				return new QuickItemResult { Added = false };
			}
			// Disposing the form at the end of the using block releases it whichever path returns.
			using (FrmQuickAddItem form = new FrmQuickAddItem(initialBarcode, initialItemName))
			{
				// Given to the surface before ShowDialog, so the values are set before the dialog
				// is shown.
				form._surface?.SetPendingContext(initialPurPrice, initialSalePrice1, initialOpeningQty, initialInvoiceQty, initialStoreId, initialIsPackaging, initialIsService, initialIsExpenseService);
				// Anything but OK, including Escape, returns a new not-added result rather than
				// form.Result.
				if (form.ShowDialog(owner) == DialogResult.OK)
				{
					return form.Result;
				}
				return new QuickItemResult { Added = false };
			}
		}

		/// <summary>
		/// Adds an item with no visible dialog. On denial it returns not-added and puts the reason
		/// in validationError instead of showing a warning.
		/// </summary>
		public static QuickItemResult CreateInlineItemDirect(Form owner, string itemName, string barcode, string unitName, decimal purPrice, decimal salePrice1, decimal openingQty, decimal invoiceQty, int storeId, bool isPackagingMaterial, bool isServiceItem, out string validationError, bool isExpenseService = false)
		{
			validationError = null;
			PermissionRecord quickAddPermission = PermissionService.For("FrmQuickAddItem");
			PermissionRecord itemsPermission = PermissionService.For(Localization2.UiStrings.ItemsScreenKey());
			PermissionRecord itemCardPermission = PermissionService.For(Localization2.UiStrings.ItemCardScreenKey());
			bool canAdd = (quickAddPermission != null && quickAddPermission.CanAdd)
				|| (itemsPermission != null && itemsPermission.CanAdd)
				|| (itemCardPermission != null && itemCardPermission.CanAdd);
			if (!canAdd)
			{
				validationError = Localization2.UiStrings.QuickAddAccessDeniedError();
				return new QuickItemResult { Added = false };
			}
			// Null text is swapped for empty strings only for this constructor. owner becomes null
			// when it is not an XtraForm.
			ItemEditorForm editor = new ItemEditorForm(owner as XtraForm, barcode ?? string.Empty, itemName ?? string.Empty);
			return editor.QuickAddItem(itemName, barcode, unitName, purPrice, salePrice1, openingQty, invoiceQty, storeId, isPackagingMaterial, isServiceItem, out validationError, isExpenseService);
		}

		/// <summary>
		/// Scales the design size by DPI, caps it to the screen's working area, then reshapes and
		/// recenters the form. Any exception is swallowed, leaving the current size.
		/// </summary>
		private void Fit(int designWidth, int designHeight)
		{
			try
			{
				// Example: 144 DPI gives 144/96 = 1.5. A factor below 1 is raised to 1, so the
				// dialog never shrinks below its design size.
				double factor = (base.DeviceDpi > 0) ? (double)base.DeviceDpi / 96.0 : 1.0;
				if (factor < 1.0) factor = 1.0;
				Rectangle area = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
				// At 1.5 on a 1366x728 working area: width min(ceil(830*1.5)=1245, max(640, 1342))
				// = 1245, height min(930, max(480, 704)) = 704.
				int width = Math.Min((int)Math.Ceiling((double)designWidth * factor), Math.Max(640, area.Width - 24));
				int height = Math.Min((int)Math.Ceiling((double)designHeight * factor), Math.Max(480, area.Height - 24));
				base.ClientSize = new Size(width, height);
				ApplyRegion();
				CenterToParent();
			}
			catch { }
		}

		/// <summary>
		/// Clips the window to a rectangle with rounded corners, traced clockwise from the
		/// top-left.
		/// </summary>
		private void ApplyRegion()
		{
			using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
			{
				Rectangle r = base.ClientRectangle;
				// A zero-sized client area, such as when minimized, keeps the previous Region.
				if (r.Width <= 0 || r.Height <= 0) return;
				// Used as the arc's bounding square, so each corner is a quarter circle of radius
				// 20.
				int radius = 40;
				path.AddArc(r.X, r.Y, radius, radius, 180f, 90f);
				path.AddArc(r.Right - radius, r.Y, radius, radius, 270f, 90f);
				path.AddArc(r.Right - radius, r.Bottom - radius, radius, radius, 0f, 90f);
				path.AddArc(r.X, r.Bottom - radius, radius, radius, 90f, 90f);
				path.CloseFigure();
				base.Region = new Region(path);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			pnlHeader = new DevExpress.XtraEditors.PanelControl();
			lblHint = new DevExpress.XtraEditors.LabelControl();
			lblInfo = new DevExpress.XtraEditors.LabelControl();
			pnlBody = new DevExpress.XtraEditors.PanelControl();
			tblMain = new System.Windows.Forms.TableLayoutPanel();
			hostS4 = new DevExpress.XtraEditors.PanelControl();
			spSale4 = new DevExpress.XtraEditors.SpinEdit();
			lblS4 = new DevExpress.XtraEditors.LabelControl();
			hostS3 = new DevExpress.XtraEditors.PanelControl();
			spSale3 = new DevExpress.XtraEditors.SpinEdit();
			lblS3 = new DevExpress.XtraEditors.LabelControl();
			hostS2 = new DevExpress.XtraEditors.PanelControl();
			spSale2 = new DevExpress.XtraEditors.SpinEdit();
			lblS2 = new DevExpress.XtraEditors.LabelControl();
			hostS1 = new DevExpress.XtraEditors.PanelControl();
			spSale1 = new DevExpress.XtraEditors.SpinEdit();
			lblS1 = new DevExpress.XtraEditors.LabelControl();
			hostAuto = new DevExpress.XtraEditors.PanelControl();
			chkAutoPercent = new DevExpress.XtraEditors.CheckEdit();
			hostPur = new DevExpress.XtraEditors.PanelControl();
			spPurPrice = new DevExpress.XtraEditors.SpinEdit();
			lblPur = new DevExpress.XtraEditors.LabelControl();
			hostUnit = new DevExpress.XtraEditors.PanelControl();
			lkpUnit = new DevExpress.XtraEditors.GridLookUpEdit();
			gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
			lblUnit = new DevExpress.XtraEditors.LabelControl();
			hostCategory = new DevExpress.XtraEditors.PanelControl();
			lkpCategory = new DevExpress.XtraEditors.GridLookUpEdit();
			gridLookUpEdit1View = new DevExpress.XtraGrid.Views.Grid.GridView();
			lblCategory = new DevExpress.XtraEditors.LabelControl();
			hostItemName = new DevExpress.XtraEditors.PanelControl();
			txtItemName = new DevExpress.XtraEditors.TextEdit();
			lblItemName = new DevExpress.XtraEditors.LabelControl();
			hostBarcode = new DevExpress.XtraEditors.PanelControl();
			txtBarcode = new DevExpress.XtraEditors.TextEdit();
			lblBarcode = new DevExpress.XtraEditors.LabelControl();
			pnlFooter = new DevExpress.XtraEditors.PanelControl();
			btnCancel = new DevExpress.XtraEditors.SimpleButton();
			btnOK = new DevExpress.XtraEditors.SimpleButton();
			((System.ComponentModel.ISupportInitialize)pnlHeader).BeginInit();
			((System.Windows.Forms.Control)(object)pnlHeader).SuspendLayout();
			((System.ComponentModel.ISupportInitialize)pnlBody).BeginInit();
			((System.Windows.Forms.Control)(object)pnlBody).SuspendLayout();
			tblMain.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)hostS4).BeginInit();
			((System.Windows.Forms.Control)(object)hostS4).SuspendLayout();
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale4.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)hostS3).BeginInit();
			((System.Windows.Forms.Control)(object)hostS3).SuspendLayout();
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale3.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)hostS2).BeginInit();
			((System.Windows.Forms.Control)(object)hostS2).SuspendLayout();
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale2.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)hostS1).BeginInit();
			((System.Windows.Forms.Control)(object)hostS1).SuspendLayout();
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale1.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)hostAuto).BeginInit();
			((System.Windows.Forms.Control)(object)hostAuto).SuspendLayout();
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)chkAutoPercent.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)hostPur).BeginInit();
			((System.Windows.Forms.Control)(object)hostPur).SuspendLayout();
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spPurPrice.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)hostUnit).BeginInit();
			((System.Windows.Forms.Control)(object)hostUnit).SuspendLayout();
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)lkpUnit.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(object)gridView1).BeginInit();
			((System.ComponentModel.ISupportInitialize)hostCategory).BeginInit();
			((System.Windows.Forms.Control)(object)hostCategory).SuspendLayout();
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)lkpCategory.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(object)gridLookUpEdit1View).BeginInit();
			((System.ComponentModel.ISupportInitialize)hostItemName).BeginInit();
			((System.Windows.Forms.Control)(object)hostItemName).SuspendLayout();
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)txtItemName.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)hostBarcode).BeginInit();
			((System.Windows.Forms.Control)(object)hostBarcode).SuspendLayout();
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)txtBarcode.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)pnlFooter).BeginInit();
			((System.Windows.Forms.Control)(object)pnlFooter).SuspendLayout();
			base.SuspendLayout();
			pnlHeader.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
			pnlHeader.Appearance.Options.UseBackColor = true;
			pnlHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)pnlHeader).Controls.Add((System.Windows.Forms.Control)(object)lblHint);
			((System.Windows.Forms.Control)(object)pnlHeader).Controls.Add((System.Windows.Forms.Control)(object)lblInfo);
			((System.Windows.Forms.Control)(object)pnlHeader).Dock = System.Windows.Forms.DockStyle.Top;
			((System.Windows.Forms.Control)(object)pnlHeader).Location = new System.Drawing.Point(0, 0);
			((System.Windows.Forms.Control)(object)pnlHeader).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)pnlHeader).Name = "pnlHeader";
			((System.Windows.Forms.Control)(object)pnlHeader).Size = new System.Drawing.Size(630, 80);
			((System.Windows.Forms.Control)(object)pnlHeader).TabIndex = 0;
			((DevExpress.Utils.AppearanceObject)lblHint.Appearance).Font = new System.Drawing.Font("Cairo", 9.25f);
			((DevExpress.Utils.AppearanceObject)lblHint.Appearance).ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
			((DevExpress.Utils.AppearanceOptions)lblHint.Appearance.Options).UseFont = true;
			((DevExpress.Utils.AppearanceOptions)lblHint.Appearance.Options).UseForeColor = true;
			((DevExpress.Utils.AppearanceOptions)lblHint.Appearance.Options).UseTextOptions = true;
			((DevExpress.Utils.AppearanceObject)lblHint.Appearance).TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
			((DevExpress.Utils.AppearanceObject)lblHint.Appearance).TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lblHint.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
			((System.Windows.Forms.Control)(object)lblHint).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lblHint).Location = new System.Drawing.Point(0, 43);
			((System.Windows.Forms.Control)(object)lblHint).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lblHint).Name = "lblHint";
			((System.Windows.Forms.Control)(object)lblHint).Padding = new System.Windows.Forms.Padding(14, 0, 14, 8);
			((System.Windows.Forms.Control)(object)lblHint).Size = new System.Drawing.Size(630, 37);
			((System.Windows.Forms.Control)(object)lblHint).TabIndex = 1;
			((System.Windows.Forms.Control)(object)lblHint).Text = "أدخل الباركود واسم الصنف فقط، ثم اضغط حفظ";
			((DevExpress.Utils.AppearanceObject)lblInfo.Appearance).Font = new System.Drawing.Font("Cairo", 13f, System.Drawing.FontStyle.Bold);
			((DevExpress.Utils.AppearanceObject)lblInfo.Appearance).ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
			((DevExpress.Utils.AppearanceOptions)lblInfo.Appearance.Options).UseFont = true;
			((DevExpress.Utils.AppearanceOptions)lblInfo.Appearance.Options).UseForeColor = true;
			((DevExpress.Utils.AppearanceOptions)lblInfo.Appearance.Options).UseTextOptions = true;
			((DevExpress.Utils.AppearanceObject)lblInfo.Appearance).TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
			((DevExpress.Utils.AppearanceObject)lblInfo.Appearance).TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lblInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
			((System.Windows.Forms.Control)(object)lblInfo).Dock = System.Windows.Forms.DockStyle.Top;
			((System.Windows.Forms.Control)(object)lblInfo).Location = new System.Drawing.Point(0, 0);
			((System.Windows.Forms.Control)(object)lblInfo).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lblInfo).Name = "lblInfo";
			((System.Windows.Forms.Control)(object)lblInfo).Padding = new System.Windows.Forms.Padding(14, 8, 14, 0);
			((System.Windows.Forms.Control)(object)lblInfo).Size = new System.Drawing.Size(630, 43);
			((System.Windows.Forms.Control)(object)lblInfo).TabIndex = 0;
			((System.Windows.Forms.Control)(object)lblInfo).Text = "إضافة صنف سريع";
			pnlBody.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)pnlBody).Controls.Add((System.Windows.Forms.Control)(object)tblMain);
			((System.Windows.Forms.Control)(object)pnlBody).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)pnlBody).Location = new System.Drawing.Point(0, 80);
			((System.Windows.Forms.Control)(object)pnlBody).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)pnlBody).Name = "pnlBody";
			((System.Windows.Forms.Control)(object)pnlBody).Padding = new System.Windows.Forms.Padding(16, 7, 16, 7);
			((System.Windows.Forms.Control)(object)pnlBody).Size = new System.Drawing.Size(630, 457);
			((System.Windows.Forms.Control)(object)pnlBody).TabIndex = 1;
			tblMain.ColumnCount = 2;
			tblMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
			tblMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 165f));
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)hostS4, 0, 9);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)lblS4, 1, 9);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)hostS3, 0, 8);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)lblS3, 1, 8);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)hostS2, 0, 7);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)lblS2, 1, 7);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)hostS1, 0, 6);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)lblS1, 1, 6);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)hostAuto, 0, 5);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)hostPur, 0, 4);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)lblPur, 1, 4);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)hostUnit, 0, 3);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)lblUnit, 1, 3);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)hostCategory, 0, 2);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)lblCategory, 1, 2);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)hostItemName, 0, 1);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)lblItemName, 1, 1);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)hostBarcode, 0, 0);
			tblMain.Controls.Add((System.Windows.Forms.Control)(object)lblBarcode, 1, 0);
			tblMain.Dock = System.Windows.Forms.DockStyle.Fill;
			tblMain.Location = new System.Drawing.Point(16, 7);
			tblMain.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			tblMain.Name = "tblMain";
			tblMain.RightToLeft = System.Windows.Forms.RightToLeft.No;
			tblMain.RowCount = 10;
			tblMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
			tblMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
			tblMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
			tblMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
			tblMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
			tblMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
			tblMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
			tblMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
			tblMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
			tblMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
			tblMain.Size = new System.Drawing.Size(598, 443);
			tblMain.TabIndex = 0;
			hostS4.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)hostS4).Controls.Add((System.Windows.Forms.Control)(object)spSale4);
			((System.Windows.Forms.Control)(object)hostS4).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)hostS4).Location = new System.Drawing.Point(3, 398);
			((System.Windows.Forms.Control)(object)hostS4).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)hostS4).Name = "hostS4";
			((System.Windows.Forms.Control)(object)hostS4).Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			((System.Windows.Forms.Control)(object)hostS4).Size = new System.Drawing.Size(427, 43);
			((System.Windows.Forms.Control)(object)hostS4).TabIndex = 18;
			((DevExpress.XtraEditors.BaseControl)(object)spSale4).Dock = System.Windows.Forms.DockStyle.Fill;
			((DevExpress.XtraEditors.BaseEdit)spSale4).EditValue = new decimal(new int[4]);
			((System.Windows.Forms.Control)(object)spSale4).Location = new System.Drawing.Point(0, 3);
			((System.Windows.Forms.Control)(object)spSale4).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)spSale4).Name = "spSale4";
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale4.Properties).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale4.Properties).Appearance.Options.UseFont = true;
			((DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit)(object)spSale4.Properties).Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[1]
			{
				new DevExpress.XtraEditors.Controls.EditorButton()
			});
			((System.Windows.Forms.Control)(object)spSale4).Size = new System.Drawing.Size(427, 38);
			((System.Windows.Forms.Control)(object)spSale4).TabIndex = 0;
			((DevExpress.Utils.AppearanceObject)lblS4.Appearance).Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.Utils.AppearanceOptions)lblS4.Appearance.Options).UseFont = true;
			((DevExpress.Utils.AppearanceOptions)lblS4.Appearance.Options).UseTextOptions = true;
			((DevExpress.Utils.AppearanceObject)lblS4.Appearance).TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
			((DevExpress.Utils.AppearanceObject)lblS4.Appearance).TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lblS4.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
			((System.Windows.Forms.Control)(object)lblS4).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lblS4).Location = new System.Drawing.Point(436, 398);
			((System.Windows.Forms.Control)(object)lblS4).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lblS4).Name = "lblS4";
			((System.Windows.Forms.Control)(object)lblS4).Size = new System.Drawing.Size(159, 43);
			((System.Windows.Forms.Control)(object)lblS4).TabIndex = 19;
			((System.Windows.Forms.Control)(object)lblS4).Text = "سعر بيع 4";
			hostS3.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)hostS3).Controls.Add((System.Windows.Forms.Control)(object)spSale3);
			((System.Windows.Forms.Control)(object)hostS3).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)hostS3).Location = new System.Drawing.Point(3, 354);
			((System.Windows.Forms.Control)(object)hostS3).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)hostS3).Name = "hostS3";
			((System.Windows.Forms.Control)(object)hostS3).Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			((System.Windows.Forms.Control)(object)hostS3).Size = new System.Drawing.Size(427, 40);
			((System.Windows.Forms.Control)(object)hostS3).TabIndex = 16;
			((DevExpress.XtraEditors.BaseControl)(object)spSale3).Dock = System.Windows.Forms.DockStyle.Fill;
			((DevExpress.XtraEditors.BaseEdit)spSale3).EditValue = new decimal(new int[4]);
			((System.Windows.Forms.Control)(object)spSale3).Location = new System.Drawing.Point(0, 3);
			((System.Windows.Forms.Control)(object)spSale3).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)spSale3).Name = "spSale3";
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale3.Properties).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale3.Properties).Appearance.Options.UseFont = true;
			((DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit)(object)spSale3.Properties).Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[1]
			{
				new DevExpress.XtraEditors.Controls.EditorButton()
			});
			((System.Windows.Forms.Control)(object)spSale3).Size = new System.Drawing.Size(427, 38);
			((System.Windows.Forms.Control)(object)spSale3).TabIndex = 0;
			((DevExpress.Utils.AppearanceObject)lblS3.Appearance).Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.Utils.AppearanceOptions)lblS3.Appearance.Options).UseFont = true;
			((DevExpress.Utils.AppearanceOptions)lblS3.Appearance.Options).UseTextOptions = true;
			((DevExpress.Utils.AppearanceObject)lblS3.Appearance).TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
			((DevExpress.Utils.AppearanceObject)lblS3.Appearance).TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lblS3.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
			((System.Windows.Forms.Control)(object)lblS3).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lblS3).Location = new System.Drawing.Point(436, 354);
			((System.Windows.Forms.Control)(object)lblS3).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lblS3).Name = "lblS3";
			((System.Windows.Forms.Control)(object)lblS3).Size = new System.Drawing.Size(159, 40);
			((System.Windows.Forms.Control)(object)lblS3).TabIndex = 17;
			((System.Windows.Forms.Control)(object)lblS3).Text = "سعر بيع 3";
			hostS2.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)hostS2).Controls.Add((System.Windows.Forms.Control)(object)spSale2);
			((System.Windows.Forms.Control)(object)hostS2).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)hostS2).Location = new System.Drawing.Point(3, 310);
			((System.Windows.Forms.Control)(object)hostS2).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)hostS2).Name = "hostS2";
			((System.Windows.Forms.Control)(object)hostS2).Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			((System.Windows.Forms.Control)(object)hostS2).Size = new System.Drawing.Size(427, 40);
			((System.Windows.Forms.Control)(object)hostS2).TabIndex = 14;
			((DevExpress.XtraEditors.BaseControl)(object)spSale2).Dock = System.Windows.Forms.DockStyle.Fill;
			((DevExpress.XtraEditors.BaseEdit)spSale2).EditValue = new decimal(new int[4]);
			((System.Windows.Forms.Control)(object)spSale2).Location = new System.Drawing.Point(0, 3);
			((System.Windows.Forms.Control)(object)spSale2).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)spSale2).Name = "spSale2";
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale2.Properties).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale2.Properties).Appearance.Options.UseFont = true;
			((DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit)(object)spSale2.Properties).Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[1]
			{
				new DevExpress.XtraEditors.Controls.EditorButton()
			});
			((System.Windows.Forms.Control)(object)spSale2).Size = new System.Drawing.Size(427, 38);
			((System.Windows.Forms.Control)(object)spSale2).TabIndex = 0;
			((DevExpress.Utils.AppearanceObject)lblS2.Appearance).Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.Utils.AppearanceOptions)lblS2.Appearance.Options).UseFont = true;
			((DevExpress.Utils.AppearanceOptions)lblS2.Appearance.Options).UseTextOptions = true;
			((DevExpress.Utils.AppearanceObject)lblS2.Appearance).TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
			((DevExpress.Utils.AppearanceObject)lblS2.Appearance).TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lblS2.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
			((System.Windows.Forms.Control)(object)lblS2).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lblS2).Location = new System.Drawing.Point(436, 310);
			((System.Windows.Forms.Control)(object)lblS2).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lblS2).Name = "lblS2";
			((System.Windows.Forms.Control)(object)lblS2).Size = new System.Drawing.Size(159, 40);
			((System.Windows.Forms.Control)(object)lblS2).TabIndex = 15;
			((System.Windows.Forms.Control)(object)lblS2).Text = "سعر بيع 2";
			hostS1.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)hostS1).Controls.Add((System.Windows.Forms.Control)(object)spSale1);
			((System.Windows.Forms.Control)(object)hostS1).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)hostS1).Location = new System.Drawing.Point(3, 266);
			((System.Windows.Forms.Control)(object)hostS1).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)hostS1).Name = "hostS1";
			((System.Windows.Forms.Control)(object)hostS1).Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			((System.Windows.Forms.Control)(object)hostS1).Size = new System.Drawing.Size(427, 40);
			((System.Windows.Forms.Control)(object)hostS1).TabIndex = 12;
			((DevExpress.XtraEditors.BaseControl)(object)spSale1).Dock = System.Windows.Forms.DockStyle.Fill;
			((DevExpress.XtraEditors.BaseEdit)spSale1).EditValue = new decimal(new int[4]);
			((System.Windows.Forms.Control)(object)spSale1).Location = new System.Drawing.Point(0, 3);
			((System.Windows.Forms.Control)(object)spSale1).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)spSale1).Name = "spSale1";
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale1.Properties).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale1.Properties).Appearance.Options.UseFont = true;
			((DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit)(object)spSale1.Properties).Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[1]
			{
				new DevExpress.XtraEditors.Controls.EditorButton()
			});
			((System.Windows.Forms.Control)(object)spSale1).Size = new System.Drawing.Size(427, 38);
			((System.Windows.Forms.Control)(object)spSale1).TabIndex = 0;
			((DevExpress.Utils.AppearanceObject)lblS1.Appearance).Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.Utils.AppearanceOptions)lblS1.Appearance.Options).UseFont = true;
			((DevExpress.Utils.AppearanceOptions)lblS1.Appearance.Options).UseTextOptions = true;
			((DevExpress.Utils.AppearanceObject)lblS1.Appearance).TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
			((DevExpress.Utils.AppearanceObject)lblS1.Appearance).TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lblS1.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
			((System.Windows.Forms.Control)(object)lblS1).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lblS1).Location = new System.Drawing.Point(436, 266);
			((System.Windows.Forms.Control)(object)lblS1).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lblS1).Name = "lblS1";
			((System.Windows.Forms.Control)(object)lblS1).Size = new System.Drawing.Size(159, 40);
			((System.Windows.Forms.Control)(object)lblS1).TabIndex = 13;
			((System.Windows.Forms.Control)(object)lblS1).Text = "سعر بيع 1";
			hostAuto.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)hostAuto).Controls.Add((System.Windows.Forms.Control)(object)chkAutoPercent);
			((System.Windows.Forms.Control)(object)hostAuto).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)hostAuto).Location = new System.Drawing.Point(3, 222);
			((System.Windows.Forms.Control)(object)hostAuto).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)hostAuto).Name = "hostAuto";
			((System.Windows.Forms.Control)(object)hostAuto).Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			((System.Windows.Forms.Control)(object)hostAuto).Size = new System.Drawing.Size(427, 40);
			((System.Windows.Forms.Control)(object)hostAuto).TabIndex = 10;
			((DevExpress.XtraEditors.BaseControl)(object)chkAutoPercent).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)chkAutoPercent).Location = new System.Drawing.Point(0, 3);
			((System.Windows.Forms.Control)(object)chkAutoPercent).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)chkAutoPercent).Name = "chkAutoPercent";
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)chkAutoPercent.Properties).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)chkAutoPercent.Properties).Appearance.Options.UseFont = true;
			((DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit)(object)chkAutoPercent.Properties).Caption = "تسعير تلقائي";
			((System.Windows.Forms.Control)(object)chkAutoPercent).RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			((System.Windows.Forms.Control)(object)chkAutoPercent).Size = new System.Drawing.Size(427, 34);
			((System.Windows.Forms.Control)(object)chkAutoPercent).TabIndex = 0;
			hostPur.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)hostPur).Controls.Add((System.Windows.Forms.Control)(object)spPurPrice);
			((System.Windows.Forms.Control)(object)hostPur).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)hostPur).Location = new System.Drawing.Point(3, 178);
			((System.Windows.Forms.Control)(object)hostPur).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)hostPur).Name = "hostPur";
			((System.Windows.Forms.Control)(object)hostPur).Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			((System.Windows.Forms.Control)(object)hostPur).Size = new System.Drawing.Size(427, 40);
			((System.Windows.Forms.Control)(object)hostPur).TabIndex = 8;
			((DevExpress.XtraEditors.BaseControl)(object)spPurPrice).Dock = System.Windows.Forms.DockStyle.Fill;
			((DevExpress.XtraEditors.BaseEdit)spPurPrice).EditValue = new decimal(new int[4]);
			((System.Windows.Forms.Control)(object)spPurPrice).Location = new System.Drawing.Point(0, 3);
			((System.Windows.Forms.Control)(object)spPurPrice).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)spPurPrice).Name = "spPurPrice";
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spPurPrice.Properties).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spPurPrice.Properties).Appearance.Options.UseFont = true;
			((DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit)(object)spPurPrice.Properties).Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[1]
			{
				new DevExpress.XtraEditors.Controls.EditorButton()
			});
			((System.Windows.Forms.Control)(object)spPurPrice).Size = new System.Drawing.Size(427, 38);
			((System.Windows.Forms.Control)(object)spPurPrice).TabIndex = 0;
			((DevExpress.Utils.AppearanceObject)lblPur.Appearance).Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.Utils.AppearanceOptions)lblPur.Appearance.Options).UseFont = true;
			((DevExpress.Utils.AppearanceOptions)lblPur.Appearance.Options).UseTextOptions = true;
			((DevExpress.Utils.AppearanceObject)lblPur.Appearance).TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
			((DevExpress.Utils.AppearanceObject)lblPur.Appearance).TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lblPur.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
			((System.Windows.Forms.Control)(object)lblPur).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lblPur).Location = new System.Drawing.Point(436, 178);
			((System.Windows.Forms.Control)(object)lblPur).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lblPur).Name = "lblPur";
			((System.Windows.Forms.Control)(object)lblPur).Size = new System.Drawing.Size(159, 40);
			((System.Windows.Forms.Control)(object)lblPur).TabIndex = 9;
			((System.Windows.Forms.Control)(object)lblPur).Text = "سعر الشراء";
			hostUnit.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)hostUnit).Controls.Add((System.Windows.Forms.Control)(object)lkpUnit);
			((System.Windows.Forms.Control)(object)hostUnit).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)hostUnit).Location = new System.Drawing.Point(3, 134);
			((System.Windows.Forms.Control)(object)hostUnit).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)hostUnit).Name = "hostUnit";
			((System.Windows.Forms.Control)(object)hostUnit).Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			((System.Windows.Forms.Control)(object)hostUnit).Size = new System.Drawing.Size(427, 40);
			((System.Windows.Forms.Control)(object)hostUnit).TabIndex = 6;
			((DevExpress.XtraEditors.BaseControl)(object)lkpUnit).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lkpUnit).Location = new System.Drawing.Point(0, 3);
			((System.Windows.Forms.Control)(object)lkpUnit).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lkpUnit).Name = "lkpUnit";
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)lkpUnit.Properties).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)lkpUnit.Properties).Appearance.Options.UseFont = true;
			((DevExpress.XtraEditors.Repository.RepositoryItemGridLookUpEdit)(object)lkpUnit.Properties).Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[1]
			{
				new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
			});
			((DevExpress.XtraEditors.Repository.RepositoryItemGridLookUpEdit)(object)lkpUnit.Properties).NullText = "";
			((DevExpress.XtraEditors.Repository.RepositoryItemGridLookUpEditBase)(object)lkpUnit.Properties).PopupView = gridView1;
			((System.Windows.Forms.Control)(object)lkpUnit).Size = new System.Drawing.Size(427, 38);
			((System.Windows.Forms.Control)(object)lkpUnit).TabIndex = 0;
			((DevExpress.XtraGrid.Views.Base.BaseView)gridView1).DetailHeight = 288;
			((DevExpress.XtraGrid.Views.Grid.GridView)gridView1).FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
			((DevExpress.XtraGrid.Views.Base.BaseView)gridView1).Name = "gridView1";
			((DevExpress.XtraGrid.Views.Grid.GridView)gridView1).OptionsSelection.EnableAppearanceFocusedCell = false;
			((DevExpress.XtraGrid.Views.Grid.GridView)gridView1).OptionsView.ShowGroupPanel = false;
			((DevExpress.Utils.AppearanceObject)lblUnit.Appearance).Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.Utils.AppearanceOptions)lblUnit.Appearance.Options).UseFont = true;
			((DevExpress.Utils.AppearanceOptions)lblUnit.Appearance.Options).UseTextOptions = true;
			((DevExpress.Utils.AppearanceObject)lblUnit.Appearance).TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
			((DevExpress.Utils.AppearanceObject)lblUnit.Appearance).TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lblUnit.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
			((System.Windows.Forms.Control)(object)lblUnit).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lblUnit).Location = new System.Drawing.Point(436, 134);
			((System.Windows.Forms.Control)(object)lblUnit).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lblUnit).Name = "lblUnit";
			((System.Windows.Forms.Control)(object)lblUnit).Size = new System.Drawing.Size(159, 40);
			((System.Windows.Forms.Control)(object)lblUnit).TabIndex = 7;
			((System.Windows.Forms.Control)(object)lblUnit).Text = "الوحدة";
			hostCategory.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)hostCategory).Controls.Add((System.Windows.Forms.Control)(object)lkpCategory);
			((System.Windows.Forms.Control)(object)hostCategory).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)hostCategory).Location = new System.Drawing.Point(3, 90);
			((System.Windows.Forms.Control)(object)hostCategory).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)hostCategory).Name = "hostCategory";
			((System.Windows.Forms.Control)(object)hostCategory).Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			((System.Windows.Forms.Control)(object)hostCategory).Size = new System.Drawing.Size(427, 40);
			((System.Windows.Forms.Control)(object)hostCategory).TabIndex = 4;
			((DevExpress.XtraEditors.BaseControl)(object)lkpCategory).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lkpCategory).Location = new System.Drawing.Point(0, 3);
			((System.Windows.Forms.Control)(object)lkpCategory).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lkpCategory).Name = "lkpCategory";
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)lkpCategory.Properties).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)lkpCategory.Properties).Appearance.Options.UseFont = true;
			((DevExpress.XtraEditors.Repository.RepositoryItemGridLookUpEdit)(object)lkpCategory.Properties).Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[1]
			{
				new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
			});
			((DevExpress.XtraEditors.Repository.RepositoryItemGridLookUpEdit)(object)lkpCategory.Properties).NullText = "";
			((DevExpress.XtraEditors.Repository.RepositoryItemGridLookUpEditBase)(object)lkpCategory.Properties).PopupView = gridLookUpEdit1View;
			((System.Windows.Forms.Control)(object)lkpCategory).Size = new System.Drawing.Size(427, 38);
			((System.Windows.Forms.Control)(object)lkpCategory).TabIndex = 0;
			((DevExpress.XtraGrid.Views.Base.BaseView)gridLookUpEdit1View).DetailHeight = 288;
			((DevExpress.XtraGrid.Views.Grid.GridView)gridLookUpEdit1View).FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
			((DevExpress.XtraGrid.Views.Base.BaseView)gridLookUpEdit1View).Name = "gridLookUpEdit1View";
			((DevExpress.XtraGrid.Views.Grid.GridView)gridLookUpEdit1View).OptionsSelection.EnableAppearanceFocusedCell = false;
			((DevExpress.XtraGrid.Views.Grid.GridView)gridLookUpEdit1View).OptionsView.ShowGroupPanel = false;
			((DevExpress.Utils.AppearanceObject)lblCategory.Appearance).Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.Utils.AppearanceOptions)lblCategory.Appearance.Options).UseFont = true;
			((DevExpress.Utils.AppearanceOptions)lblCategory.Appearance.Options).UseTextOptions = true;
			((DevExpress.Utils.AppearanceObject)lblCategory.Appearance).TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
			((DevExpress.Utils.AppearanceObject)lblCategory.Appearance).TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lblCategory.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
			((System.Windows.Forms.Control)(object)lblCategory).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lblCategory).Location = new System.Drawing.Point(436, 90);
			((System.Windows.Forms.Control)(object)lblCategory).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lblCategory).Name = "lblCategory";
			((System.Windows.Forms.Control)(object)lblCategory).Size = new System.Drawing.Size(159, 40);
			((System.Windows.Forms.Control)(object)lblCategory).TabIndex = 5;
			((System.Windows.Forms.Control)(object)lblCategory).Text = "التصنيف";
			hostItemName.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)hostItemName).Controls.Add((System.Windows.Forms.Control)(object)txtItemName);
			((System.Windows.Forms.Control)(object)hostItemName).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)hostItemName).Location = new System.Drawing.Point(3, 46);
			((System.Windows.Forms.Control)(object)hostItemName).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)hostItemName).Name = "hostItemName";
			((System.Windows.Forms.Control)(object)hostItemName).Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			((System.Windows.Forms.Control)(object)hostItemName).Size = new System.Drawing.Size(427, 40);
			((System.Windows.Forms.Control)(object)hostItemName).TabIndex = 2;
			((DevExpress.XtraEditors.BaseControl)(object)txtItemName).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)txtItemName).Location = new System.Drawing.Point(0, 3);
			((System.Windows.Forms.Control)(object)txtItemName).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)txtItemName).Name = "txtItemName";
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)txtItemName.Properties).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)txtItemName.Properties).Appearance.Options.UseFont = true;
			((System.Windows.Forms.Control)(object)txtItemName).Size = new System.Drawing.Size(427, 38);
			((System.Windows.Forms.Control)(object)txtItemName).TabIndex = 0;
			((DevExpress.Utils.AppearanceObject)lblItemName.Appearance).Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.Utils.AppearanceOptions)lblItemName.Appearance.Options).UseFont = true;
			((DevExpress.Utils.AppearanceOptions)lblItemName.Appearance.Options).UseTextOptions = true;
			((DevExpress.Utils.AppearanceObject)lblItemName.Appearance).TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
			((DevExpress.Utils.AppearanceObject)lblItemName.Appearance).TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lblItemName.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
			((System.Windows.Forms.Control)(object)lblItemName).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lblItemName).Location = new System.Drawing.Point(436, 46);
			((System.Windows.Forms.Control)(object)lblItemName).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lblItemName).Name = "lblItemName";
			((System.Windows.Forms.Control)(object)lblItemName).Size = new System.Drawing.Size(159, 40);
			((System.Windows.Forms.Control)(object)lblItemName).TabIndex = 3;
			((System.Windows.Forms.Control)(object)lblItemName).Text = "اسم الصنف";
			hostBarcode.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)hostBarcode).Controls.Add((System.Windows.Forms.Control)(object)txtBarcode);
			((System.Windows.Forms.Control)(object)hostBarcode).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)hostBarcode).Location = new System.Drawing.Point(3, 2);
			((System.Windows.Forms.Control)(object)hostBarcode).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)hostBarcode).Name = "hostBarcode";
			((System.Windows.Forms.Control)(object)hostBarcode).Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			((System.Windows.Forms.Control)(object)hostBarcode).Size = new System.Drawing.Size(427, 40);
			((System.Windows.Forms.Control)(object)hostBarcode).TabIndex = 0;
			((DevExpress.XtraEditors.BaseControl)(object)txtBarcode).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)txtBarcode).Location = new System.Drawing.Point(0, 3);
			((System.Windows.Forms.Control)(object)txtBarcode).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)txtBarcode).Name = "txtBarcode";
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)txtBarcode.Properties).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.Repository.RepositoryItem)(object)txtBarcode.Properties).Appearance.Options.UseFont = true;
			((System.Windows.Forms.Control)(object)txtBarcode).Size = new System.Drawing.Size(427, 38);
			((System.Windows.Forms.Control)(object)txtBarcode).TabIndex = 0;
			((DevExpress.Utils.AppearanceObject)lblBarcode.Appearance).Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.Utils.AppearanceOptions)lblBarcode.Appearance.Options).UseFont = true;
			((DevExpress.Utils.AppearanceOptions)lblBarcode.Appearance.Options).UseTextOptions = true;
			((DevExpress.Utils.AppearanceObject)lblBarcode.Appearance).TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
			((DevExpress.Utils.AppearanceObject)lblBarcode.Appearance).TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lblBarcode.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
			((System.Windows.Forms.Control)(object)lblBarcode).Dock = System.Windows.Forms.DockStyle.Fill;
			((System.Windows.Forms.Control)(object)lblBarcode).Location = new System.Drawing.Point(436, 2);
			((System.Windows.Forms.Control)(object)lblBarcode).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)lblBarcode).Name = "lblBarcode";
			((System.Windows.Forms.Control)(object)lblBarcode).Size = new System.Drawing.Size(159, 40);
			((System.Windows.Forms.Control)(object)lblBarcode).TabIndex = 1;
			((System.Windows.Forms.Control)(object)lblBarcode).Text = "الباركود";
			pnlFooter.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			((System.Windows.Forms.Control)(object)pnlFooter).Controls.Add((System.Windows.Forms.Control)(object)btnCancel);
			((System.Windows.Forms.Control)(object)pnlFooter).Controls.Add((System.Windows.Forms.Control)(object)btnOK);
			((System.Windows.Forms.Control)(object)pnlFooter).Dock = System.Windows.Forms.DockStyle.Bottom;
			((System.Windows.Forms.Control)(object)pnlFooter).Location = new System.Drawing.Point(0, 537);
			((System.Windows.Forms.Control)(object)pnlFooter).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)pnlFooter).Name = "pnlFooter";
			((System.Windows.Forms.Control)(object)pnlFooter).Padding = new System.Windows.Forms.Padding(16, 8, 16, 8);
			((System.Windows.Forms.Control)(object)pnlFooter).Size = new System.Drawing.Size(630, 56);
			((System.Windows.Forms.Control)(object)pnlFooter).TabIndex = 2;
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnCancel).Appearance.BackColor = System.Drawing.Color.White;
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnCancel).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnCancel).Appearance.ForeColor = System.Drawing.Color.FromArgb(55, 65, 81);
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnCancel).Appearance.Options.UseBackColor = true;
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnCancel).Appearance.Options.UseFont = true;
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnCancel).Appearance.Options.UseForeColor = true;
			((DevExpress.XtraEditors.BaseButton)(object)btnCancel).DialogResult = System.Windows.Forms.DialogResult.Cancel;
			((System.Windows.Forms.Control)(object)btnCancel).Dock = System.Windows.Forms.DockStyle.Right;
			((System.Windows.Forms.Control)(object)btnCancel).Location = new System.Drawing.Point(316, 8);
			((System.Windows.Forms.Control)(object)btnCancel).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)btnCancel).Name = "btnCancel";
			((System.Windows.Forms.Control)(object)btnCancel).Size = new System.Drawing.Size(156, 40);
			((System.Windows.Forms.Control)(object)btnCancel).TabIndex = 1;
			((System.Windows.Forms.Control)(object)btnCancel).Text = "إلغاء";
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnOK).Appearance.BackColor = System.Drawing.Color.FromArgb(37, 99, 235);
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnOK).Appearance.Font = new System.Drawing.Font("Cairo", 10f, System.Drawing.FontStyle.Bold);
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnOK).Appearance.ForeColor = System.Drawing.Color.White;
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnOK).Appearance.Options.UseBackColor = true;
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnOK).Appearance.Options.UseFont = true;
			((DevExpress.XtraEditors.BaseStyleControl)(object)btnOK).Appearance.Options.UseForeColor = true;
			((System.Windows.Forms.Control)(object)btnOK).Dock = System.Windows.Forms.DockStyle.Right;
			((System.Windows.Forms.Control)(object)btnOK).Location = new System.Drawing.Point(472, 8);
			((System.Windows.Forms.Control)(object)btnOK).Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			((System.Windows.Forms.Control)(object)btnOK).Name = "btnOK";
			((System.Windows.Forms.Control)(object)btnOK).Size = new System.Drawing.Size(142, 40);
			((System.Windows.Forms.Control)(object)btnOK).TabIndex = 0;
			((System.Windows.Forms.Control)(object)btnOK).Text = "حفظ";
			base.AcceptButton = (System.Windows.Forms.IButtonControl)(object)btnOK;
			((DevExpress.XtraEditors.XtraForm)this).Appearance.BackColor = System.Drawing.Color.White;
			((DevExpress.XtraEditors.XtraForm)this).Appearance.Options.UseBackColor = true;
			base.AutoScaleDimensions = new System.Drawing.SizeF(7f, 14f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.CancelButton = (System.Windows.Forms.IButtonControl)(object)btnCancel;
			base.ClientSize = new System.Drawing.Size(630, 593);
			base.Controls.Add((System.Windows.Forms.Control)(object)pnlBody);
			base.Controls.Add((System.Windows.Forms.Control)(object)pnlFooter);
			base.Controls.Add((System.Windows.Forms.Control)(object)pnlHeader);
			base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			base.KeyPreview = true;
			base.Margin = new System.Windows.Forms.Padding(4, 2, 4, 2);
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "FrmQuickAddItem";
			RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			RightToLeftLayout = true;
			base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			Text = "إضافة صنف سريع";
			((System.ComponentModel.ISupportInitialize)pnlHeader).EndInit();
			((System.Windows.Forms.Control)(object)pnlHeader).ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)pnlBody).EndInit();
			((System.Windows.Forms.Control)(object)pnlBody).ResumeLayout(false);
			tblMain.ResumeLayout(false);
			tblMain.PerformLayout();
			((System.ComponentModel.ISupportInitialize)hostS4).EndInit();
			((System.Windows.Forms.Control)(object)hostS4).ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale4.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)hostS3).EndInit();
			((System.Windows.Forms.Control)(object)hostS3).ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale3.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)hostS2).EndInit();
			((System.Windows.Forms.Control)(object)hostS2).ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale2.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)hostS1).EndInit();
			((System.Windows.Forms.Control)(object)hostS1).ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spSale1.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)hostAuto).EndInit();
			((System.Windows.Forms.Control)(object)hostAuto).ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)chkAutoPercent.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)hostPur).EndInit();
			((System.Windows.Forms.Control)(object)hostPur).ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)spPurPrice.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)hostUnit).EndInit();
			((System.Windows.Forms.Control)(object)hostUnit).ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)lkpUnit.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(object)gridView1).EndInit();
			((System.ComponentModel.ISupportInitialize)hostCategory).EndInit();
			((System.Windows.Forms.Control)(object)hostCategory).ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)lkpCategory.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(object)gridLookUpEdit1View).EndInit();
			((System.ComponentModel.ISupportInitialize)hostItemName).EndInit();
			((System.Windows.Forms.Control)(object)hostItemName).ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)txtItemName.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)hostBarcode).EndInit();
			((System.Windows.Forms.Control)(object)hostBarcode).ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)((DevExpress.XtraEditors.Repository.RepositoryItem)(object)txtBarcode.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)pnlFooter).EndInit();
			((System.Windows.Forms.Control)(object)pnlFooter).ResumeLayout(false);
			((System.Windows.Forms.Control)this).ResumeLayout(false);
		}



		/// <summary>
		/// Sets Result before DialogResult so that ShowDialog returns OK with the result already
		/// set.
		/// </summary>
		private void Succeed(QuickItemResult result)
		{
			Result = result;
			base.DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Replaces any earlier result so the caller sees not-added.
		/// </summary>
		private void Cancel()
		{
			Result = new QuickItemResult { Added = false };
			base.DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// Lets the user move the borderless window by dragging inside the hosted surface.
		/// </summary>
		private void Drag()
		{
			// Once the handle is gone or being destroyed there is no window to move.
			if (IsDisposed || Disposing || !IsHandleCreated)
			{
				return;
			}
			try
			{
				// Frees the mouse capture taken by the press; the message below then starts a move
				// as if the caption was grabbed.
				ReleaseCaptureNative();
				// 161 is WM_NCLBUTTONDOWN and 2 is HTCAPTION, the same values as the class
				// constants.
				SendMessageNative(base.Handle, 161, 2, 0);
			}
			catch (ObjectDisposedException)
			{
			}
		}
	}
}
