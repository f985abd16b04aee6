using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraLayout;

namespace RalveDor.AppForms.Items
{
    public partial class FrmRegsAddQuick : FrmTmp
    {
        private GridControl DetailsGrid;

        /// <summary>
        /// Main view of DetailsGrid. Its RowUpdated event calls OnRowObjectChanged, so that handler
        /// runs once a whole row is posted, not on each cell edit.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView AccountGrid;

        private LayoutControl layoutControl1;

        private SimpleButton BtnPrintOnly;

        private SimpleButton BtnSaveBult;

        private SimpleButton BtnSaveAndPrint;

        private ToggleSwitch BtnToggleQuickMode;

        private LabelControl lblBalanceStatus;

        private LabelControl lblTotalDebit;

        private LabelControl lblTotalCredit;

        private TextEdit TxtRegHeadCode;

        /// <summary>
        /// Starts at 0m and raises EditValueChanged in buffered mode, so a change is reported after
        /// a short delay rather than on every keystroke.
        /// </summary>
        private GridLookUpEdit LkpRegHeadType;

        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;

        /// <summary>
        /// Also uses buffered EditValueChanged.
        /// </summary>
        private DateEdit dtCreatedDate;

        private GridLookUpEdit LkpCurrency;

        private DevExpress.XtraGrid.Views.Grid.GridView viewCurrency;

        /// <summary>
        /// Starts at 1m.
        /// </summary>
        private SpinEdit SpnExchangeRate;

        private GridLookUpEdit LkpCostCenter;

        private DevExpress.XtraGrid.Views.Grid.GridView viewCostCenter;

        private MemoEdit TxtRegHeadNotes;

        private SimpleButton BtnAttachments;

        private LayoutControlGroup Root;

        private LayoutControlGroup layoutControlGroup1;

        private LayoutControlItem layoutControlItem3;

        private LayoutControlItem layoutControlItem10;

        private LayoutControlItem layoutControlItem9;

        private LayoutControlItem layoutControlItem6;

        private LayoutControlItem layoutControlItem1;

        private LayoutControlItem layoutControlItemCurrency;

        private LayoutControlItem layoutControlItemExchangeRate;

        private LayoutControlItem layoutControlItemCostCenter;

        private LayoutControlItem LycName;

        private LayoutControlItem layoutControlItem12;

        private EmptySpaceItem emptySpaceItem2;

        private LayoutControlItem layoutControlItem7;

        private EmptySpaceItem emptySpaceItem1;

        private LayoutControlItem layoutControlItem4;

        private LayoutControlItem layoutControlItem2;

        private LayoutControlItem layoutControlItem5;

        private LayoutControlItem layoutControlItem11;

        private LayoutControlItem layoutControlItem8;

        private BackgroundWorker BgwLoad;

        private BackgroundWorker BgwSave;

        private BackgroundWorker BgwEdit;

        private DevExpress.XtraBars.BarButtonItem barButtonItem1;

        private DevExpress.XtraBars.BarButtonItem barButtonItem2;

        private DevExpress.XtraBars.BarButtonItem NewButton;

        /// <summary>
        /// Set to BarItemVisibility.Never, so it is never shown.
        /// </summary>
        private DevExpress.XtraBars.BarButtonItem BtnFakeSave;

        private BackgroundWorker BgwDelete;

        /// <summary>
        /// All controls are created first, then BeginInit and SuspendLayout hold each one until its
        /// properties are set. The matching EndInit and ResumeLayout calls at the end apply them
        /// together, so new settings belong between the two brackets.
        /// </summary>
        private void InitializeComponent()
        {
            DetailsGrid = new GridControl();
            AccountGrid = new DevExpress.XtraGrid.Views.Grid.GridView();
            layoutControl1 = new LayoutControl();
            BtnPrintOnly = new SimpleButton();
            BtnSaveBult = new SimpleButton();
            BtnSaveAndPrint = new SimpleButton();
            BtnToggleQuickMode = new ToggleSwitch();
            lblBalanceStatus = new LabelControl();
            lblTotalDebit = new LabelControl();
            lblTotalCredit = new LabelControl();
            TxtRegHeadCode = new TextEdit();
            LkpRegHeadType = new GridLookUpEdit();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            dtCreatedDate = new DateEdit();
            LkpCurrency = new GridLookUpEdit();
            viewCurrency = new DevExpress.XtraGrid.Views.Grid.GridView();
            SpnExchangeRate = new SpinEdit();
            LkpCostCenter = new GridLookUpEdit();
            viewCostCenter = new DevExpress.XtraGrid.Views.Grid.GridView();
            TxtRegHeadNotes = new MemoEdit();
            BtnAttachments = new SimpleButton();
            Root = new LayoutControlGroup();
            layoutControlGroup1 = new LayoutControlGroup();
            layoutControlItem3 = new LayoutControlItem();
            layoutControlItem10 = new LayoutControlItem();
            layoutControlItem9 = new LayoutControlItem();
            layoutControlItem6 = new LayoutControlItem();
            layoutControlItem1 = new LayoutControlItem();
            layoutControlItemCurrency = new LayoutControlItem();
            layoutControlItemExchangeRate = new LayoutControlItem();
            layoutControlItemCostCenter = new LayoutControlItem();
            LycName = new LayoutControlItem();
            layoutControlItem12 = new LayoutControlItem();
            emptySpaceItem2 = new EmptySpaceItem();
            layoutControlItem7 = new LayoutControlItem();
            emptySpaceItem1 = new EmptySpaceItem();
            layoutControlItem4 = new LayoutControlItem();
            layoutControlItem2 = new LayoutControlItem();
            layoutControlItem5 = new LayoutControlItem();
            layoutControlItem11 = new LayoutControlItem();
            layoutControlItem8 = new LayoutControlItem();
            BgwLoad = new BackgroundWorker();
            BgwSave = new BackgroundWorker();
            BgwEdit = new BackgroundWorker();
            barButtonItem1 = new DevExpress.XtraBars.BarButtonItem();
            barButtonItem2 = new DevExpress.XtraBars.BarButtonItem();
            NewButton = new DevExpress.XtraBars.BarButtonItem();
            BtnFakeSave = new DevExpress.XtraBars.BarButtonItem();
            BgwDelete = new BackgroundWorker();
            ((ISupportInitialize)PnlMain).BeginInit();
            PnlMain.SuspendLayout();
            ((ISupportInitialize)DetailsGrid).BeginInit();
            ((ISupportInitialize)AccountGrid).BeginInit();
            ((ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((ISupportInitialize)BtnToggleQuickMode.Properties).BeginInit();
            ((ISupportInitialize)TxtRegHeadCode.Properties).BeginInit();
            ((ISupportInitialize)LkpRegHeadType.Properties).BeginInit();
            ((ISupportInitialize)gridView1).BeginInit();
            ((ISupportInitialize)dtCreatedDate.Properties).BeginInit();
            ((ISupportInitialize)dtCreatedDate.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)LkpCurrency.Properties).BeginInit();
            ((ISupportInitialize)viewCurrency).BeginInit();
            ((ISupportInitialize)SpnExchangeRate.Properties).BeginInit();
            ((ISupportInitialize)LkpCostCenter.Properties).BeginInit();
            ((ISupportInitialize)viewCostCenter).BeginInit();
            ((ISupportInitialize)TxtRegHeadNotes.Properties).BeginInit();
            ((ISupportInitialize)Root).BeginInit();
            ((ISupportInitialize)layoutControlGroup1).BeginInit();
            ((ISupportInitialize)layoutControlItem3).BeginInit();
            ((ISupportInitialize)layoutControlItem10).BeginInit();
            ((ISupportInitialize)layoutControlItem9).BeginInit();
            ((ISupportInitialize)layoutControlItem6).BeginInit();
            ((ISupportInitialize)layoutControlItem1).BeginInit();
            ((ISupportInitialize)layoutControlItemCurrency).BeginInit();
            ((ISupportInitialize)layoutControlItemExchangeRate).BeginInit();
            ((ISupportInitialize)layoutControlItemCostCenter).BeginInit();
            ((ISupportInitialize)LycName).BeginInit();
            ((ISupportInitialize)layoutControlItem12).BeginInit();
            ((ISupportInitialize)emptySpaceItem2).BeginInit();
            ((ISupportInitialize)layoutControlItem7).BeginInit();
            ((ISupportInitialize)emptySpaceItem1).BeginInit();
            ((ISupportInitialize)layoutControlItem4).BeginInit();
            ((ISupportInitialize)layoutControlItem2).BeginInit();
            ((ISupportInitialize)layoutControlItem5).BeginInit();
            ((ISupportInitialize)layoutControlItem11).BeginInit();
            ((ISupportInitialize)layoutControlItem8).BeginInit();
            base.SuspendLayout();
            PnlMain.Controls.Add(layoutControl1);
            PnlMain.Location = new Point(0, 45);
            PnlMain.Margin = new Padding(2, 5, 2, 5);
            PnlMain.Size = new Size(1834, 976);
            DetailsGrid.EmbeddedNavigator.Margin = new Padding(4, 3, 4, 3);
            DetailsGrid.Location = new Point(13, 140);
            DetailsGrid.MainView = AccountGrid;
            DetailsGrid.Margin = new Padding(4, 3, 4, 3);
            DetailsGrid.Name = Localization2.UiStrings.cUG();
            DetailsGrid.Size = new Size(1804, 750);
            DetailsGrid.TabIndex = 0;
            DetailsGrid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { AccountGrid });
            AccountGrid.Appearance.HeaderPanel.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            AccountGrid.Appearance.HeaderPanel.Options.UseFont = true;
            AccountGrid.Appearance.Row.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            AccountGrid.Appearance.Row.Options.UseFont = true;
            AccountGrid.DetailHeight = 431;
            AccountGrid.GridControl = DetailsGrid;
            AccountGrid.Name = Localization2.UiStrings.cUg();
            AccountGrid.OptionsEditForm.PopupEditFormWidth = 933;
            AccountGrid.OptionsView.RowAutoHeight = true;
            AccountGrid.OptionsView.ShowGroupPanel = false;
            AccountGrid.RowUpdated += new DevExpress.XtraGrid.Views.Base.RowObjectEventHandler(OnRowObjectChanged);
            layoutControl1.Controls.Add(BtnPrintOnly);
            layoutControl1.Controls.Add(BtnSaveBult);
            layoutControl1.Controls.Add(BtnSaveAndPrint);
            layoutControl1.Controls.Add(BtnToggleQuickMode);
            layoutControl1.Controls.Add(lblBalanceStatus);
            layoutControl1.Controls.Add(lblTotalDebit);
            layoutControl1.Controls.Add(lblTotalCredit);
            layoutControl1.Controls.Add(DetailsGrid);
            layoutControl1.Controls.Add(TxtRegHeadCode);
            layoutControl1.Controls.Add(LkpRegHeadType);
            layoutControl1.Controls.Add(dtCreatedDate);
            layoutControl1.Controls.Add(LkpCurrency);
            layoutControl1.Controls.Add(SpnExchangeRate);
            layoutControl1.Controls.Add(LkpCostCenter);
            layoutControl1.Controls.Add(TxtRegHeadNotes);
            layoutControl1.Controls.Add(BtnAttachments);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new Point(2, 2);
            layoutControl1.Margin = new Padding(4, 3, 4, 3);
            layoutControl1.Name = Localization2.UiStrings.Hr();
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new Size(1830, 972);
            layoutControl1.TabIndex = 1;
            layoutControl1.Text = Localization2.UiStrings.Hr();
            BtnPrintOnly.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10f);
            BtnPrintOnly.Appearance.Options.UseFont = true;
            BtnPrintOnly.Location = new Point(6, 933);
            BtnPrintOnly.Name = Messages.MessageTexts.Es();
            BtnPrintOnly.Size = new Size(499, 33);
            BtnPrintOnly.StyleController = layoutControl1;
            BtnPrintOnly.TabIndex = 14;
            BtnPrintOnly.Text = Localization2.UiStrings.ajY();
            BtnSaveBult.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10f);
            BtnSaveBult.Appearance.Options.UseFont = true;
            BtnSaveBult.Location = new Point(1237, 933);
            BtnSaveBult.Name = Messages.MessageTexts.ET();
            BtnSaveBult.Size = new Size(587, 33);
            BtnSaveBult.StyleController = layoutControl1;
            BtnSaveBult.TabIndex = 12;
            BtnSaveBult.Text = Localization2.UiStrings.HW();
            BtnSaveAndPrint.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10f);
            BtnSaveAndPrint.Appearance.Options.UseFont = true;
            BtnSaveAndPrint.Location = new Point(511, 933);
            BtnSaveAndPrint.Name = Messages.MessageTexts.Et();
            BtnSaveAndPrint.Size = new Size(720, 33);
            BtnSaveAndPrint.StyleController = layoutControl1;
            BtnSaveAndPrint.TabIndex = 13;
            BtnSaveAndPrint.Text = Messages.MessageTexts.DM();
            BtnToggleQuickMode.Location = new Point(13, 13);
            BtnToggleQuickMode.Name = Messages.MessageTexts.EU();
            BtnToggleQuickMode.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f);
            BtnToggleQuickMode.Properties.Appearance.Options.UseFont = true;
            BtnToggleQuickMode.Properties.OffText = Messages.MessageTexts.Eu();
            BtnToggleQuickMode.Properties.OnText = Messages.MessageTexts.EV();
            BtnToggleQuickMode.Size = new Size(294, 27);
            BtnToggleQuickMode.StyleController = layoutControl1;
            BtnToggleQuickMode.TabIndex = 11;
            lblBalanceStatus.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10f);
            lblBalanceStatus.Appearance.Options.UseFont = true;
            lblBalanceStatus.Appearance.Options.UseTextOptions = true;
            lblBalanceStatus.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblBalanceStatus.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblBalanceStatus.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblBalanceStatus.Location = new Point(6, 903);
            lblBalanceStatus.Name = Messages.MessageTexts.Ev();
            lblBalanceStatus.Size = new Size(499, 24);
            lblBalanceStatus.StyleController = layoutControl1;
            lblBalanceStatus.TabIndex = 10;
            lblTotalDebit.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10f);
            lblTotalDebit.Appearance.Options.UseFont = true;
            lblTotalDebit.Appearance.Options.UseTextOptions = true;
            lblTotalDebit.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblTotalDebit.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblTotalDebit.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblTotalDebit.Location = new Point(735, 903);
            lblTotalDebit.Name = Messages.MessageTexts.EW();
            lblTotalDebit.Size = new Size(218, 21);
            lblTotalDebit.StyleController = layoutControl1;
            lblTotalDebit.TabIndex = 9;
            lblTotalCredit.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10f);
            lblTotalCredit.Appearance.Options.UseFont = true;
            lblTotalCredit.Appearance.Options.UseTextOptions = true;
            lblTotalCredit.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblTotalCredit.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblTotalCredit.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblTotalCredit.Location = new Point(511, 903);
            lblTotalCredit.Name = Messages.MessageTexts.Ew();
            lblTotalCredit.Size = new Size(218, 24);
            lblTotalCredit.StyleController = layoutControl1;
            lblTotalCredit.TabIndex = 8;
            TxtRegHeadCode.Location = new Point(762, 12);
            TxtRegHeadCode.Margin = new Padding(4, 3, 4, 3);
            TxtRegHeadCode.Name = Messages.MessageTexts.EX();
            TxtRegHeadCode.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f);
            TxtRegHeadCode.Properties.Appearance.Options.UseFont = true;
            TxtRegHeadCode.Properties.Appearance.Options.UseTextOptions = true;
            TxtRegHeadCode.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            TxtRegHeadCode.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            TxtRegHeadCode.Size = new Size(471, 38);
            TxtRegHeadCode.StyleController = layoutControl1;
            TxtRegHeadCode.TabIndex = 4;
            LkpRegHeadType.EditValue = 0m;
            LkpRegHeadType.Location = new Point(312, 12);
            LkpRegHeadType.Margin = new Padding(4, 3, 4, 3);
            LkpRegHeadType.Name = Localization2.UiStrings.duB();
            LkpRegHeadType.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f);
            LkpRegHeadType.Properties.Appearance.Options.UseFont = true;
            LkpRegHeadType.Properties.Appearance.Options.UseTextOptions = true;
            LkpRegHeadType.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            LkpRegHeadType.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            LkpRegHeadType.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpRegHeadType.Properties.EditValueChangedFiringMode = EditValueChangedFiringMode.Buffered;
            LkpRegHeadType.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpRegHeadType.Properties.PopupView = gridView1;
            LkpRegHeadType.Size = new Size(355, 38);
            LkpRegHeadType.StyleController = layoutControl1;
            LkpRegHeadType.TabIndex = 7;
            gridView1.DetailHeight = 431;
            gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            gridView1.Name = Localization2.UiStrings.cum();
            gridView1.OptionsEditForm.PopupEditFormWidth = 933;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = false;
            dtCreatedDate.EditValue = new DateTime(2026, 4, 18, 0, 0, 0, 0);
            dtCreatedDate.Location = new Point(1328, 12);
            dtCreatedDate.Margin = new Padding(4, 3, 4, 3);
            dtCreatedDate.Name = Messages.MessageTexts.Ex();
            dtCreatedDate.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f);
            dtCreatedDate.Properties.Appearance.Options.UseFont = true;
            dtCreatedDate.Properties.Appearance.Options.UseTextOptions = true;
            dtCreatedDate.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            dtCreatedDate.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            dtCreatedDate.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtCreatedDate.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtCreatedDate.Properties.DisplayFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            dtCreatedDate.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtCreatedDate.Properties.EditFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            dtCreatedDate.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtCreatedDate.Properties.EditValueChangedFiringMode = EditValueChangedFiringMode.Buffered;
            dtCreatedDate.Properties.MaskSettings.Set(Localization2.UiStrings.HD(), Localization2.UiStrings.EmptyValueText());
            dtCreatedDate.Size = new Size(399, 38);
            dtCreatedDate.StyleController = layoutControl1;
            dtCreatedDate.TabIndex = 7;
            LkpCurrency.Location = new Point(762, 54);
            LkpCurrency.Name = Localization2.UiStrings.Eoz();
            LkpCurrency.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f);
            LkpCurrency.Properties.Appearance.Options.UseFont = true;
            LkpCurrency.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpCurrency.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpCurrency.Properties.PopupView = viewCurrency;
            LkpCurrency.Size = new Size(471, 38);
            LkpCurrency.StyleController = layoutControl1;
            LkpCurrency.TabIndex = 16;
            viewCurrency.DetailHeight = 400;
            viewCurrency.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            viewCurrency.Name = Messages.MessageTexts.EY();
            viewCurrency.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewCurrency.OptionsView.ShowGroupPanel = false;
            SpnExchangeRate.EditValue = 1m;
            SpnExchangeRate.Location = new Point(312, 54);
            SpnExchangeRate.Name = Localization2.UiStrings.EPA();
            SpnExchangeRate.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f);
            SpnExchangeRate.Properties.Appearance.Options.UseFont = true;
            SpnExchangeRate.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            SpnExchangeRate.Properties.MaskSettings.Set(Localization2.UiStrings.HD(), Localization2.UiStrings.bPv());
            SpnExchangeRate.Size = new Size(442, 38);
            SpnExchangeRate.StyleController = layoutControl1;
            SpnExchangeRate.TabIndex = 17;
            LkpCostCenter.Location = new Point(1328, 54);
            LkpCostCenter.Name = Localization2.UiStrings.dWI();
            LkpCostCenter.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f);
            LkpCostCenter.Properties.Appearance.Options.UseFont = true;
            LkpCostCenter.Properties.Appearance.Options.UseTextOptions = true;
            LkpCostCenter.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            LkpCostCenter.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            LkpCostCenter.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpCostCenter.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpCostCenter.Properties.PopupView = viewCostCenter;
            LkpCostCenter.Size = new Size(399, 38);
            LkpCostCenter.StyleController = layoutControl1;
            LkpCostCenter.TabIndex = 18;
            viewCostCenter.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            viewCostCenter.Name = Messages.MessageTexts.Ey();
            viewCostCenter.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewCostCenter.OptionsView.ShowGroupPanel = false;
            TxtRegHeadNotes.Location = new Point(312, 96);
            TxtRegHeadNotes.Margin = new Padding(4, 3, 4, 3);
            TxtRegHeadNotes.Name = Messages.MessageTexts.EZ();
            TxtRegHeadNotes.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f);
            TxtRegHeadNotes.Properties.Appearance.Options.UseFont = true;
            TxtRegHeadNotes.Properties.Appearance.Options.UseTextOptions = true;
            TxtRegHeadNotes.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            TxtRegHeadNotes.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            TxtRegHeadNotes.Size = new Size(1415, 39);
            TxtRegHeadNotes.StyleController = layoutControl1;
            TxtRegHeadNotes.TabIndex = 4;
            BtnAttachments.Appearance.BackColor = DevExpress.LookAndFeel.DXSkinColors.FillColors.Question;
            BtnAttachments.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f);
            BtnAttachments.Appearance.Options.UseBackColor = true;
            BtnAttachments.Appearance.Options.UseFont = true;
            BtnAttachments.Location = new Point(13, 46);
            BtnAttachments.Name = Messages.MessageTexts.Ez();
            BtnAttachments.Size = new Size(294, 45);
            BtnAttachments.StyleController = layoutControl1;
            BtnAttachments.TabIndex = 15;
            BtnAttachments.Text = Localization2.UiStrings.EOZ();
            Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new BaseLayoutItem[] { layoutControlGroup1, layoutControlItem7, emptySpaceItem1, layoutControlItem4, layoutControlItem2, layoutControlItem5, layoutControlItem11, layoutControlItem8 });
            Root.Name = Localization2.UiStrings.hb();
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            Root.Size = new Size(1830, 972);
            Root.TextVisible = false;
            layoutControlGroup1.Items.AddRange(new BaseLayoutItem[]
            {
            layoutControlItem3, layoutControlItem10, layoutControlItem9, layoutControlItem6, layoutControlItem1, layoutControlItemCurrency, layoutControlItemExchangeRate, layoutControlItemCostCenter, LycName, layoutControlItem12,
            emptySpaceItem2
            });
            layoutControlGroup1.Location = new Point(0, 0);
            layoutControlGroup1.Name = Localization2.UiStrings.jH();
            layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            layoutControlGroup1.Size = new Size(1824, 897);
            layoutControlGroup1.TextVisible = false;
            layoutControlItem3.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            layoutControlItem3.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem3.Control = TxtRegHeadCode;
            layoutControlItem3.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem3.CustomizationFormText = Localization2.UiStrings.hE();
            layoutControlItem3.Location = new Point(750, 0);
            layoutControlItem3.MaxSize = new Size(0, 42);
            layoutControlItem3.MinSize = new Size(145, 42);
            layoutControlItem3.Name = Localization2.UiStrings.hf();
            layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            layoutControlItem3.Size = new Size(566, 42);
            layoutControlItem3.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem3.Text = Localization2.UiStrings.aA();
            layoutControlItem10.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            layoutControlItem10.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem10.Control = dtCreatedDate;
            layoutControlItem10.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem10.CustomizationFormText = Localization2.UiStrings.cUe();
            layoutControlItem10.Location = new Point(1316, 0);
            layoutControlItem10.MaxSize = new Size(0, 42);
            layoutControlItem10.MinSize = new Size(162, 42);
            layoutControlItem10.Name = Localization2.UiStrings.hD();
            layoutControlItem10.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            layoutControlItem10.Size = new Size(494, 42);
            layoutControlItem10.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem10.Text = Messages.MessageTexts.eA();
            layoutControlItem9.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            layoutControlItem9.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem9.Control = LkpRegHeadType;
            layoutControlItem9.Location = new Point(300, 0);
            layoutControlItem9.MaxSize = new Size(0, 42);
            layoutControlItem9.MinSize = new Size(162, 42);
            layoutControlItem9.Name = Localization2.UiStrings.hh();
            layoutControlItem9.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            layoutControlItem9.Size = new Size(450, 42);
            layoutControlItem9.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem9.Text = Localization2.UiStrings.bLN();
            layoutControlItem6.Control = BtnToggleQuickMode;
            layoutControlItem6.Location = new Point(0, 0);
            layoutControlItem6.Name = Localization2.UiStrings.hG();
            layoutControlItem6.Size = new Size(300, 33);
            layoutControlItem6.TextVisible = false;
            layoutControlItem1.Control = DetailsGrid;
            layoutControlItem1.Location = new Point(0, 127);
            layoutControlItem1.Name = Localization2.UiStrings.hC();
            layoutControlItem1.Size = new Size(1810, 756);
            layoutControlItem1.TextVisible = false;
            layoutControlItemCurrency.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            layoutControlItemCurrency.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItemCurrency.Control = LkpCurrency;
            layoutControlItemCurrency.Location = new Point(750, 42);
            layoutControlItemCurrency.MaxSize = new Size(0, 42);
            layoutControlItemCurrency.MinSize = new Size(162, 42);
            layoutControlItemCurrency.Name = Messages.MessageTexts.ea();
            layoutControlItemCurrency.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            layoutControlItemCurrency.Size = new Size(566, 42);
            layoutControlItemCurrency.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItemCurrency.Text = Localization2.UiStrings.ih();
            layoutControlItemExchangeRate.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            layoutControlItemExchangeRate.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItemExchangeRate.Control = SpnExchangeRate;
            layoutControlItemExchangeRate.Location = new Point(300, 42);
            layoutControlItemExchangeRate.MinSize = new Size(75, 42);
            layoutControlItemExchangeRate.Name = Messages.MessageTexts.eB();
            layoutControlItemExchangeRate.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            layoutControlItemExchangeRate.Size = new Size(450, 42);
            layoutControlItemExchangeRate.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItemExchangeRate.TextVisible = false;
            layoutControlItemCostCenter.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            layoutControlItemCostCenter.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItemCostCenter.Control = LkpCostCenter;
            layoutControlItemCostCenter.Location = new Point(1316, 42);
            layoutControlItemCostCenter.MaxSize = new Size(0, 42);
            layoutControlItemCostCenter.MinSize = new Size(162, 42);
            layoutControlItemCostCenter.Name = Messages.MessageTexts.eb();
            layoutControlItemCostCenter.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            layoutControlItemCostCenter.Size = new Size(494, 42);
            layoutControlItemCostCenter.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItemCostCenter.Text = Localization2.UiStrings.Bgn();
            LycName.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            LycName.AppearanceItemCaption.Options.UseFont = true;
            LycName.Control = TxtRegHeadNotes;
            LycName.Location = new Point(300, 84);
            LycName.MaxSize = new Size(0, 43);
            LycName.MinSize = new Size(105, 43);
            LycName.Name = Localization2.UiStrings.EEY();
            LycName.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            LycName.Size = new Size(1510, 43);
            LycName.SizeConstraintsType = SizeConstraintsType.Custom;
            LycName.Text = Localization2.UiStrings.awT();
            layoutControlItem12.Control = BtnAttachments;
            layoutControlItem12.Location = new Point(0, 33);
            layoutControlItem12.MinSize = new Size(58, 39);
            layoutControlItem12.Name = Localization2.UiStrings.Dbr();
            layoutControlItem12.Size = new Size(300, 51);
            layoutControlItem12.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem12.TextVisible = false;
            emptySpaceItem2.Location = new Point(0, 84);
            emptySpaceItem2.Name = Localization2.UiStrings.jJ();
            emptySpaceItem2.Size = new Size(300, 43);
            layoutControlItem7.Control = BtnSaveBult;
            layoutControlItem7.Location = new Point(1231, 927);
            layoutControlItem7.MinSize = new Size(44, 39);
            layoutControlItem7.Name = Localization2.UiStrings.hg();
            layoutControlItem7.Size = new Size(593, 39);
            layoutControlItem7.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem7.TextVisible = false;
            emptySpaceItem1.Location = new Point(953, 897);
            emptySpaceItem1.MinSize = new Size(106, 30);
            emptySpaceItem1.Name = Localization2.UiStrings.jj();
            emptySpaceItem1.Size = new Size(871, 30);
            emptySpaceItem1.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem4.Control = lblTotalDebit;
            layoutControlItem4.Location = new Point(729, 897);
            layoutControlItem4.MaxSize = new Size(224, 27);
            layoutControlItem4.MinSize = new Size(224, 27);
            layoutControlItem4.Name = Localization2.UiStrings.he();
            layoutControlItem4.Size = new Size(224, 30);
            layoutControlItem4.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem4.TextVisible = false;
            layoutControlItem2.Control = lblTotalCredit;
            layoutControlItem2.Location = new Point(505, 897);
            layoutControlItem2.MaxSize = new Size(224, 0);
            layoutControlItem2.MinSize = new Size(224, 27);
            layoutControlItem2.Name = Localization2.UiStrings.hE();
            layoutControlItem2.Size = new Size(224, 30);
            layoutControlItem2.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem2.TextVisible = false;
            layoutControlItem5.Control = lblBalanceStatus;
            layoutControlItem5.Location = new Point(0, 897);
            layoutControlItem5.MinSize = new Size(6, 27);
            layoutControlItem5.Name = Localization2.UiStrings.hc();
            layoutControlItem5.Size = new Size(505, 30);
            layoutControlItem5.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem5.TextVisible = false;
            layoutControlItem11.Control = BtnPrintOnly;
            layoutControlItem11.Location = new Point(0, 927);
            layoutControlItem11.MinSize = new Size(52, 39);
            layoutControlItem11.Name = Localization2.UiStrings.hF();
            layoutControlItem11.Size = new Size(505, 39);
            layoutControlItem11.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem11.TextVisible = false;
            layoutControlItem8.Control = BtnSaveAndPrint;
            layoutControlItem8.Location = new Point(505, 927);
            layoutControlItem8.MinSize = new Size(97, 39);
            layoutControlItem8.Name = Localization2.UiStrings.hH();
            layoutControlItem8.Size = new Size(726, 39);
            layoutControlItem8.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem8.TextVisible = false;
            barButtonItem1.Name = Messages.MessageTexts.eC();
            barButtonItem2.Caption = Localization2.UiStrings.HZ();
            barButtonItem2.Id = 10;
            barButtonItem2.Name = Messages.MessageTexts.ec();
            NewButton.Caption = Localization2.UiStrings.HZ();
            NewButton.Id = 11;
            NewButton.Name = Messages.MessageTexts.eD();
            BtnFakeSave.Caption = Messages.MessageTexts.ed();
            BtnFakeSave.Id = 5;
            BtnFakeSave.Name = Messages.MessageTexts.eE();
            BtnFakeSave.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            base.Appearance.Options.UseFont = true;
            base.AutoScaleDimensions = new SizeF(7f, 16f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(1834, 1066);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            base.Margin = new Padding(2, 5, 2, 5);
            base.MaximizeBox = false;
            base.Name = Localization2.UiStrings.Rh();
            base.Tag = Localization2.UiStrings.Rh();
            Text = Messages.MessageTexts.ee();
            ((ISupportInitialize)PnlMain).EndInit();
            PnlMain.ResumeLayout(false);
            ((ISupportInitialize)DetailsGrid).EndInit();
            ((ISupportInitialize)AccountGrid).EndInit();
            ((ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)BtnToggleQuickMode.Properties).EndInit();
            ((ISupportInitialize)TxtRegHeadCode.Properties).EndInit();
            ((ISupportInitialize)LkpRegHeadType.Properties).EndInit();
            ((ISupportInitialize)gridView1).EndInit();
            ((ISupportInitialize)dtCreatedDate.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dtCreatedDate.Properties).EndInit();
            ((ISupportInitialize)LkpCurrency.Properties).EndInit();
            ((ISupportInitialize)viewCurrency).EndInit();
            ((ISupportInitialize)SpnExchangeRate.Properties).EndInit();
            ((ISupportInitialize)LkpCostCenter.Properties).EndInit();
            ((ISupportInitialize)viewCostCenter).EndInit();
            ((ISupportInitialize)TxtRegHeadNotes.Properties).EndInit();
            ((ISupportInitialize)Root).EndInit();
            ((ISupportInitialize)layoutControlGroup1).EndInit();
            ((ISupportInitialize)layoutControlItem3).EndInit();
            ((ISupportInitialize)layoutControlItem10).EndInit();
            ((ISupportInitialize)layoutControlItem9).EndInit();
            ((ISupportInitialize)layoutControlItem6).EndInit();
            ((ISupportInitialize)layoutControlItem1).EndInit();
            ((ISupportInitialize)layoutControlItemCurrency).EndInit();
            ((ISupportInitialize)layoutControlItemExchangeRate).EndInit();
            ((ISupportInitialize)layoutControlItemCostCenter).EndInit();
            ((ISupportInitialize)LycName).EndInit();
            ((ISupportInitialize)layoutControlItem12).EndInit();
            ((ISupportInitialize)emptySpaceItem2).EndInit();
            ((ISupportInitialize)layoutControlItem7).EndInit();
            ((ISupportInitialize)emptySpaceItem1).EndInit();
            ((ISupportInitialize)layoutControlItem4).EndInit();
            ((ISupportInitialize)layoutControlItem2).EndInit();
            ((ISupportInitialize)layoutControlItem5).EndInit();
            ((ISupportInitialize)layoutControlItem11).EndInit();
            ((ISupportInitialize)layoutControlItem8).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
