using DevExpress.XtraEditors;
using System.Drawing;
using System.Windows.Forms;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeWelcome : XtraForm
    {
        /// <summary>
        /// Layout stays suspended until all children are set; AutoScaleMode.None keeps pixel sizes
        /// unscaled.
        /// </summary>
        private void InitializeComponent()
        {
            panelMain = new System.Windows.Forms.Panel();
            tableRoot = new System.Windows.Forms.TableLayoutPanel();
            cardHero = new System.Windows.Forms.Panel();
            tableHero = new System.Windows.Forms.TableLayoutPanel();
            panelHeroLogo = new System.Windows.Forms.Panel();
            lblHeroLogoSub = new DevExpress.XtraEditors.LabelControl();
            picHeroLogo = new DevExpress.XtraEditors.PictureEdit();
            panelHeroText = new System.Windows.Forms.Panel();
            lblSystemDescription = new DevExpress.XtraEditors.LabelControl();
            lblCurrentUser = new DevExpress.XtraEditors.LabelControl();
            flowGreeting = new System.Windows.Forms.FlowLayoutPanel();
            lblSunIcon = new DevExpress.XtraEditors.LabelControl();
            lblGreeting = new DevExpress.XtraEditors.LabelControl();
            lblSystemName = new DevExpress.XtraEditors.LabelControl();
            tableMiddle = new System.Windows.Forms.TableLayoutPanel();
            cardCompanyInfo = new System.Windows.Forms.Panel();
            pnlCompanyRows = new System.Windows.Forms.Panel();
            lblInfoCurrency = new DevExpress.XtraEditors.LabelControl();
            lblInfoCurrencyIcon = new DevExpress.XtraEditors.LabelControl();
            lblInfoEmail = new DevExpress.XtraEditors.LabelControl();
            lblInfoEmailIcon = new DevExpress.XtraEditors.LabelControl();
            lblInfoPhone = new DevExpress.XtraEditors.LabelControl();
            lblInfoActivity = new DevExpress.XtraEditors.LabelControl();
            lblInfoActivityIcon = new DevExpress.XtraEditors.LabelControl();
            lblInfoPhoneIcon = new DevExpress.XtraEditors.LabelControl();
            lblInfoAddress = new DevExpress.XtraEditors.LabelControl();
            lblInfoAddressIcon = new DevExpress.XtraEditors.LabelControl();
            lblInfoCompany = new DevExpress.XtraEditors.LabelControl();
            lblInfoCompanyIcon = new DevExpress.XtraEditors.LabelControl();
            lblInfoTitle = new DevExpress.XtraEditors.LabelControl();
            lblInfoTitleIcon = new DevExpress.XtraEditors.LabelControl();
            cardClock = new System.Windows.Forms.Panel();
            separatorClockBottom = new DevExpress.XtraEditors.SeparatorControl();
            lblClockHint = new DevExpress.XtraEditors.LabelControl();
            lblTime = new DevExpress.XtraEditors.LabelControl();
            lblDate = new DevExpress.XtraEditors.LabelControl();
            separatorClockTop = new DevExpress.XtraEditors.SeparatorControl();
            lblClockTitle = new DevExpress.XtraEditors.LabelControl();
            lblClockTitleIcon = new DevExpress.XtraEditors.LabelControl();
            cardQuickAccess = new System.Windows.Forms.Panel();
            pnlQuickCards = new System.Windows.Forms.TableLayoutPanel();
            cardQuick01 = new System.Windows.Forms.Panel();
            lblQuick01Caption = new DevExpress.XtraEditors.LabelControl();
            lblQuick01Icon = new DevExpress.XtraEditors.LabelControl();
            cardQuick02 = new System.Windows.Forms.Panel();
            lblQuick02Caption = new DevExpress.XtraEditors.LabelControl();
            lblQuick02Icon = new DevExpress.XtraEditors.LabelControl();
            cardQuick03 = new System.Windows.Forms.Panel();
            lblQuick03Caption = new DevExpress.XtraEditors.LabelControl();
            lblQuick03Icon = new DevExpress.XtraEditors.LabelControl();
            cardQuick04 = new System.Windows.Forms.Panel();
            lblQuick04Caption = new DevExpress.XtraEditors.LabelControl();
            lblQuick04Icon = new DevExpress.XtraEditors.LabelControl();
            cardQuick05 = new System.Windows.Forms.Panel();
            lblQuick05Caption = new DevExpress.XtraEditors.LabelControl();
            lblQuick05Icon = new DevExpress.XtraEditors.LabelControl();
            cardQuick06 = new System.Windows.Forms.Panel();
            lblQuick06Caption = new DevExpress.XtraEditors.LabelControl();
            lblQuick06Icon = new DevExpress.XtraEditors.LabelControl();
            lblQuickSubtitle = new DevExpress.XtraEditors.LabelControl();
            lblQuickTitle = new DevExpress.XtraEditors.LabelControl();
            lblQuickTitleIcon = new DevExpress.XtraEditors.LabelControl();
            panelMain.SuspendLayout();
            tableRoot.SuspendLayout();
            cardHero.SuspendLayout();
            tableHero.SuspendLayout();
            panelHeroLogo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picHeroLogo.Properties).BeginInit();
            panelHeroText.SuspendLayout();
            flowGreeting.SuspendLayout();
            tableMiddle.SuspendLayout();
            cardCompanyInfo.SuspendLayout();
            pnlCompanyRows.SuspendLayout();
            cardClock.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)separatorClockBottom).BeginInit();
            ((System.ComponentModel.ISupportInitialize)separatorClockTop).BeginInit();
            cardQuickAccess.SuspendLayout();
            pnlQuickCards.SuspendLayout();
            cardQuick01.SuspendLayout();
            cardQuick02.SuspendLayout();
            cardQuick03.SuspendLayout();
            cardQuick04.SuspendLayout();
            cardQuick05.SuspendLayout();
            cardQuick06.SuspendLayout();
            SuspendLayout();
            // 
            // panelMain
            // 
            panelMain.AutoScroll = true;
            panelMain.AutoScrollMinSize = new System.Drawing.Size(1160, 800);
            panelMain.BackColor = System.Drawing.Color.FromArgb(246, 247, 251);
            panelMain.Controls.Add(tableRoot);
            panelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            panelMain.Location = new System.Drawing.Point(0, 0);
            panelMain.Name = "panelMain";
            panelMain.Padding = new System.Windows.Forms.Padding(WELCOME_CONTENT_PADDING);
            panelMain.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            panelMain.Size = new System.Drawing.Size(1200, 820);
            panelMain.TabIndex = 0;
            panelMain.TabStop = true;
            // 
            // tableRoot
            // 
            tableRoot.ColumnCount = 1;
            tableRoot.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableRoot.Controls.Add(cardHero, 0, 0);
            tableRoot.Controls.Add(tableMiddle, 0, 1);
            tableRoot.Controls.Add(cardQuickAccess, 0, 2);
            tableRoot.Location = new System.Drawing.Point(WELCOME_CONTENT_PADDING, WELCOME_CONTENT_PADDING);
            tableRoot.Name = "tableRoot";
            tableRoot.RowCount = 3;
            tableRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 277F));
            tableRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 178F));
            tableRoot.Size = new System.Drawing.Size(WELCOME_MIN_CONTENT_WIDTH, WELCOME_MIN_CONTENT_HEIGHT);
            tableRoot.TabIndex = 0;
            // 
            // cardHero
            // 
            cardHero.Controls.Add(tableHero);
            cardHero.Dock = System.Windows.Forms.DockStyle.Fill;
            cardHero.Location = new System.Drawing.Point(0, 0);
            cardHero.Margin = new System.Windows.Forms.Padding(0, 0, 0, 14);
            cardHero.Name = "cardHero";
            cardHero.Padding = new System.Windows.Forms.Padding(10);
            cardHero.Size = new System.Drawing.Size(WELCOME_MIN_CONTENT_WIDTH, 263);
            cardHero.TabIndex = 0;
            // 
            // tableHero
            // 
            tableHero.BackColor = System.Drawing.Color.Transparent;
            tableHero.ColumnCount = 2;
            tableHero.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 39.03509F));
            tableHero.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60.96491F));
            tableHero.Controls.Add(panelHeroLogo, 0, 0);
            tableHero.Controls.Add(panelHeroText, 1, 0);
            tableHero.Dock = System.Windows.Forms.DockStyle.Fill;
            tableHero.Location = new System.Drawing.Point(10, 10);
            tableHero.Name = "tableHero";
            tableHero.RightToLeft = System.Windows.Forms.RightToLeft.No;
            tableHero.RowCount = 1;
            tableHero.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableHero.Size = new System.Drawing.Size(1100, 243);
            tableHero.TabIndex = 0;
            // 
            // panelHeroLogo
            // 
            panelHeroLogo.BackColor = System.Drawing.Color.Transparent;
            panelHeroLogo.Controls.Add(lblHeroLogoSub);
            panelHeroLogo.Controls.Add(picHeroLogo);
            panelHeroLogo.Dock = System.Windows.Forms.DockStyle.Fill;
            panelHeroLogo.Location = new System.Drawing.Point(3, 3);
            panelHeroLogo.Name = "panelHeroLogo";
            panelHeroLogo.Size = new System.Drawing.Size(423, 237);
            panelHeroLogo.TabIndex = 0;
            // 
            // lblHeroLogoSub
            // 
            lblHeroLogoSub.Appearance.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Bold);
            lblHeroLogoSub.Appearance.ForeColor = System.Drawing.Color.FromArgb(59, 130, 246);
            lblHeroLogoSub.Appearance.Options.UseFont = true;
            lblHeroLogoSub.Appearance.Options.UseForeColor = true;
            lblHeroLogoSub.Appearance.Options.UseTextOptions = true;
            lblHeroLogoSub.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblHeroLogoSub.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            lblHeroLogoSub.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblHeroLogoSub.Location = new System.Drawing.Point(3, 133);
            lblHeroLogoSub.Name = "lblHeroLogoSub";
            lblHeroLogoSub.Size = new System.Drawing.Size(417, 90);
            lblHeroLogoSub.TabIndex = 2;
            lblHeroLogoSub.Text = "أكتب مفكرتك هنا";
            // 
            // picHeroLogo
            // 
            picHeroLogo.Location = new System.Drawing.Point(137, 6);
            picHeroLogo.Name = "picHeroLogo";
            picHeroLogo.Properties.AllowFocused = false;
            picHeroLogo.Properties.Appearance.BackColor = System.Drawing.Color.Transparent;
            picHeroLogo.Properties.Appearance.Options.UseBackColor = true;
            picHeroLogo.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            picHeroLogo.Properties.ShowCameraMenuItem = DevExpress.XtraEditors.Controls.CameraMenuItemVisibility.Auto;
            picHeroLogo.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            picHeroLogo.Size = new System.Drawing.Size(137, 121);
            picHeroLogo.TabIndex = 0;
            // 
            // panelHeroText
            // 
            panelHeroText.BackColor = System.Drawing.Color.Transparent;
            panelHeroText.Controls.Add(lblSystemDescription);
            panelHeroText.Controls.Add(lblCurrentUser);
            panelHeroText.Controls.Add(flowGreeting);
            panelHeroText.Controls.Add(lblSystemName);
            panelHeroText.Dock = System.Windows.Forms.DockStyle.Fill;
            panelHeroText.Location = new System.Drawing.Point(432, 3);
            panelHeroText.Name = "panelHeroText";
            panelHeroText.RightToLeft = System.Windows.Forms.RightToLeft.No;
            panelHeroText.Size = new System.Drawing.Size(665, 237);
            panelHeroText.TabIndex = 1;
            // 
            // lblSystemDescription
            // 
            lblSystemDescription.Appearance.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            lblSystemDescription.Appearance.ForeColor = System.Drawing.Color.FromArgb(63, 76, 105);
            lblSystemDescription.Appearance.Options.UseFont = true;
            lblSystemDescription.Appearance.Options.UseForeColor = true;
            lblSystemDescription.Appearance.Options.UseTextOptions = true;
            lblSystemDescription.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblSystemDescription.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            lblSystemDescription.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblSystemDescription.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblSystemDescription.Location = new System.Drawing.Point(39, 125);
            lblSystemDescription.Name = "lblSystemDescription";
            lblSystemDescription.Size = new System.Drawing.Size(602, 112);
            lblSystemDescription.TabIndex = 3;
            lblSystemDescription.Text = "تسريع العمليات اليومية في المكتب عن طريق الوصول السريع إلى الصفحات الأكثر استخدامًا واختصار خطوات التنقل والعمل داخل البرنامج.";
            // 
            // lblCurrentUser
            // 
            lblCurrentUser.Appearance.Font = new System.Drawing.Font("Tahoma", 12.5F, System.Drawing.FontStyle.Bold);
            lblCurrentUser.Appearance.ForeColor = System.Drawing.Color.FromArgb(59, 130, 246);
            lblCurrentUser.Appearance.Options.UseFont = true;
            lblCurrentUser.Appearance.Options.UseForeColor = true;
            lblCurrentUser.Appearance.Options.UseTextOptions = true;
            lblCurrentUser.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblCurrentUser.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblCurrentUser.Location = new System.Drawing.Point(45, 91);
            lblCurrentUser.Name = "lblCurrentUser";
            lblCurrentUser.Size = new System.Drawing.Size(602, 28);
            lblCurrentUser.TabIndex = 2;
            lblCurrentUser.Text = "مرحباً اسم المستخدم";
            // 
            // flowGreeting
            // 
            flowGreeting.Controls.Add(lblSunIcon);
            flowGreeting.Controls.Add(lblGreeting);
            flowGreeting.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flowGreeting.Location = new System.Drawing.Point(416, 54);
            flowGreeting.Name = "flowGreeting";
            flowGreeting.RightToLeft = System.Windows.Forms.RightToLeft.No;
            flowGreeting.Size = new System.Drawing.Size(232, 33);
            flowGreeting.TabIndex = 1;
            // 
            // lblSunIcon
            // 
            lblSunIcon.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 15.75F);
            lblSunIcon.Appearance.ForeColor = System.Drawing.Color.FromArgb(245, 158, 11);
            lblSunIcon.Appearance.Options.UseFont = true;
            lblSunIcon.Appearance.Options.UseForeColor = true;
            lblSunIcon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblSunIcon.Location = new System.Drawing.Point(179, 3);
            lblSunIcon.Name = "lblSunIcon";
            lblSunIcon.Size = new System.Drawing.Size(50, 28);
            lblSunIcon.TabIndex = 0;
            lblSunIcon.Text = "🌤️";
            // 
            // lblGreeting
            // 
            lblGreeting.Appearance.Font = new System.Drawing.Font("Tahoma", 12.5F, System.Drawing.FontStyle.Bold);
            lblGreeting.Appearance.ForeColor = System.Drawing.Color.FromArgb(92, 111, 255);
            lblGreeting.Appearance.Options.UseFont = true;
            lblGreeting.Appearance.Options.UseForeColor = true;
            lblGreeting.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblGreeting.Location = new System.Drawing.Point(22, 3);
            lblGreeting.Name = "lblGreeting";
            lblGreeting.Size = new System.Drawing.Size(151, 28);
            lblGreeting.TabIndex = 1;
            lblGreeting.Text = "مساء الخير يا";
            // 
            // lblSystemName
            // 
            lblSystemName.Appearance.Font = new System.Drawing.Font("Tahoma", 23F, System.Drawing.FontStyle.Bold);
            lblSystemName.Appearance.ForeColor = System.Drawing.Color.FromArgb(15, 23, 42);
            lblSystemName.Appearance.Options.UseFont = true;
            lblSystemName.Appearance.Options.UseForeColor = true;
            lblSystemName.Appearance.Options.UseTextOptions = true;
            lblSystemName.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblSystemName.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblSystemName.Location = new System.Drawing.Point(39, 6);
            lblSystemName.Name = "lblSystemName";
            lblSystemName.Size = new System.Drawing.Size(605, 42);
            lblSystemName.TabIndex = 0;
            lblSystemName.Text = "أهلاً وسهلاً بك في برنامج المحاسبة والفوترة";
            // 
            // tableMiddle
            // 
            tableMiddle.ColumnCount = 2;
            tableMiddle.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 52.32759F));
            tableMiddle.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 47.67241F));
            tableMiddle.Controls.Add(cardCompanyInfo, 0, 0);
            tableMiddle.Controls.Add(cardClock, 1, 0);
            tableMiddle.Dock = System.Windows.Forms.DockStyle.Fill;
            tableMiddle.Location = new System.Drawing.Point(0, 277);
            tableMiddle.Margin = new System.Windows.Forms.Padding(0, 0, 0, 14);
            tableMiddle.Name = "tableMiddle";
            tableMiddle.RightToLeft = System.Windows.Forms.RightToLeft.No;
            tableMiddle.RowCount = 1;
            tableMiddle.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableMiddle.Size = new System.Drawing.Size(WELCOME_MIN_CONTENT_WIDTH, 291);
            tableMiddle.TabIndex = 1;
            // 
            // cardCompanyInfo
            // 
            cardCompanyInfo.Controls.Add(pnlCompanyRows);
            cardCompanyInfo.Controls.Add(lblInfoTitle);
            cardCompanyInfo.Controls.Add(lblInfoTitleIcon);
            cardCompanyInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            cardCompanyInfo.Location = new System.Drawing.Point(0, 0);
            cardCompanyInfo.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            cardCompanyInfo.Name = "cardCompanyInfo";
            cardCompanyInfo.Padding = new System.Windows.Forms.Padding(18);
            cardCompanyInfo.Size = new System.Drawing.Size(576, 291);
            cardCompanyInfo.TabIndex = 0;
            // 
            // pnlCompanyRows
            // 
            pnlCompanyRows.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            pnlCompanyRows.BackColor = System.Drawing.Color.Transparent;
            pnlCompanyRows.Controls.Add(lblInfoCurrency);
            pnlCompanyRows.Controls.Add(lblInfoCurrencyIcon);
            pnlCompanyRows.Controls.Add(lblInfoEmail);
            pnlCompanyRows.Controls.Add(lblInfoEmailIcon);
            pnlCompanyRows.Controls.Add(lblInfoPhone);
            pnlCompanyRows.Controls.Add(lblInfoActivity);
            pnlCompanyRows.Controls.Add(lblInfoActivityIcon);
            pnlCompanyRows.Controls.Add(lblInfoPhoneIcon);
            pnlCompanyRows.Controls.Add(lblInfoAddress);
            pnlCompanyRows.Controls.Add(lblInfoAddressIcon);
            pnlCompanyRows.Controls.Add(lblInfoCompany);
            pnlCompanyRows.Controls.Add(lblInfoCompanyIcon);
            pnlCompanyRows.Location = new System.Drawing.Point(33, 54);
            pnlCompanyRows.Name = "pnlCompanyRows";
            pnlCompanyRows.RightToLeft = System.Windows.Forms.RightToLeft.No;
            pnlCompanyRows.Size = new System.Drawing.Size(506, 216);
            pnlCompanyRows.TabIndex = 4;
            // 
            // lblInfoCurrency
            // 
            lblInfoCurrency.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoCurrency.Appearance.Font = new System.Drawing.Font("Tahoma", 9.5F, System.Drawing.FontStyle.Bold);
            lblInfoCurrency.Appearance.Options.UseFont = true;
            lblInfoCurrency.Appearance.Options.UseTextOptions = true;
            lblInfoCurrency.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            lblInfoCurrency.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoCurrency.Location = new System.Drawing.Point(1, 161);
            lblInfoCurrency.Name = "lblInfoCurrency";
            lblInfoCurrency.Size = new System.Drawing.Size(468, 24);
            lblInfoCurrency.TabIndex = 11;
            lblInfoCurrency.Text = "العملة الأساسية: دولار أمريكي";
            // 
            // lblInfoCurrencyIcon
            // 
            lblInfoCurrencyIcon.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoCurrencyIcon.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 15F);
            lblInfoCurrencyIcon.Appearance.Options.UseFont = true;
            lblInfoCurrencyIcon.Appearance.Options.UseTextOptions = true;
            lblInfoCurrencyIcon.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblInfoCurrencyIcon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoCurrencyIcon.Location = new System.Drawing.Point(473, 161);
            lblInfoCurrencyIcon.Name = "lblInfoCurrencyIcon";
            lblInfoCurrencyIcon.Size = new System.Drawing.Size(26, 24);
            lblInfoCurrencyIcon.TabIndex = 10;
            lblInfoCurrencyIcon.Text = "💰";
            // 
            // lblInfoEmail
            // 
            lblInfoEmail.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoEmail.Appearance.Font = new System.Drawing.Font("Tahoma", 9.5F, System.Drawing.FontStyle.Bold);
            lblInfoEmail.Appearance.Options.UseFont = true;
            lblInfoEmail.Appearance.Options.UseTextOptions = true;
            lblInfoEmail.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            lblInfoEmail.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoEmail.Location = new System.Drawing.Point(1, 131);
            lblInfoEmail.Name = "lblInfoEmail";
            lblInfoEmail.Size = new System.Drawing.Size(468, 24);
            lblInfoEmail.TabIndex = 9;
            lblInfoEmail.Text = "info@horizon-company.example";
            // 
            // lblInfoEmailIcon
            // 
            lblInfoEmailIcon.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoEmailIcon.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 15F);
            lblInfoEmailIcon.Appearance.Options.UseFont = true;
            lblInfoEmailIcon.Appearance.Options.UseTextOptions = true;
            lblInfoEmailIcon.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblInfoEmailIcon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoEmailIcon.Location = new System.Drawing.Point(473, 131);
            lblInfoEmailIcon.Name = "lblInfoEmailIcon";
            lblInfoEmailIcon.Size = new System.Drawing.Size(26, 24);
            lblInfoEmailIcon.TabIndex = 8;
            lblInfoEmailIcon.Text = "✉️";
            // 
            // lblInfoPhone
            // 
            lblInfoPhone.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoPhone.Appearance.Font = new System.Drawing.Font("Tahoma", 9.5F, System.Drawing.FontStyle.Bold);
            lblInfoPhone.Appearance.Options.UseFont = true;
            lblInfoPhone.Appearance.Options.UseTextOptions = true;
            lblInfoPhone.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            lblInfoPhone.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoPhone.Location = new System.Drawing.Point(1, 71);
            lblInfoPhone.Name = "lblInfoPhone";
            lblInfoPhone.Size = new System.Drawing.Size(468, 24);
            lblInfoPhone.TabIndex = 7;
            lblInfoPhone.Text = "+000000000000";
            // 
            // lblInfoActivity
            // 
            lblInfoActivity.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoActivity.Appearance.Font = new System.Drawing.Font("Tahoma", 9.5F, System.Drawing.FontStyle.Bold);
            lblInfoActivity.Appearance.Options.UseFont = true;
            lblInfoActivity.Appearance.Options.UseTextOptions = true;
            lblInfoActivity.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            lblInfoActivity.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblInfoActivity.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoActivity.Location = new System.Drawing.Point(1, 101);
            lblInfoActivity.Name = "lblInfoActivity";
            lblInfoActivity.Size = new System.Drawing.Size(468, 24);
            lblInfoActivity.TabIndex = 3;
            lblInfoActivity.Text = "تجارة الجملة والمفرق";
            // 
            // lblInfoActivityIcon
            // 
            lblInfoActivityIcon.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoActivityIcon.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 15F);
            lblInfoActivityIcon.Appearance.Options.UseFont = true;
            lblInfoActivityIcon.Appearance.Options.UseTextOptions = true;
            lblInfoActivityIcon.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblInfoActivityIcon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoActivityIcon.Location = new System.Drawing.Point(473, 101);
            lblInfoActivityIcon.Name = "lblInfoActivityIcon";
            lblInfoActivityIcon.Size = new System.Drawing.Size(26, 24);
            lblInfoActivityIcon.TabIndex = 2;
            lblInfoActivityIcon.Text = "🏢";
            // 
            // lblInfoPhoneIcon
            // 
            lblInfoPhoneIcon.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoPhoneIcon.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 15F);
            lblInfoPhoneIcon.Appearance.Options.UseFont = true;
            lblInfoPhoneIcon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoPhoneIcon.Location = new System.Drawing.Point(473, 71);
            lblInfoPhoneIcon.Name = "lblInfoPhoneIcon";
            lblInfoPhoneIcon.Size = new System.Drawing.Size(26, 24);
            lblInfoPhoneIcon.TabIndex = 6;
            lblInfoPhoneIcon.Text = "📞";
            // 
            // lblInfoAddress
            // 
            lblInfoAddress.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoAddress.Appearance.Font = new System.Drawing.Font("Tahoma", 9.5F, System.Drawing.FontStyle.Bold);
            lblInfoAddress.Appearance.Options.UseFont = true;
            lblInfoAddress.Appearance.Options.UseTextOptions = true;
            lblInfoAddress.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            lblInfoAddress.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoAddress.Location = new System.Drawing.Point(1, 41);
            lblInfoAddress.Name = "lblInfoAddress";
            lblInfoAddress.Size = new System.Drawing.Size(468, 24);
            lblInfoAddress.TabIndex = 5;
            lblInfoAddress.Text = "المدينة - الشارع الرئيسي";
            // 
            // lblInfoAddressIcon
            // 
            lblInfoAddressIcon.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoAddressIcon.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 15F);
            lblInfoAddressIcon.Appearance.Options.UseFont = true;
            lblInfoAddressIcon.Appearance.Options.UseTextOptions = true;
            lblInfoAddressIcon.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblInfoAddressIcon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoAddressIcon.Location = new System.Drawing.Point(473, 41);
            lblInfoAddressIcon.Name = "lblInfoAddressIcon";
            lblInfoAddressIcon.Size = new System.Drawing.Size(26, 24);
            lblInfoAddressIcon.TabIndex = 4;
            lblInfoAddressIcon.Text = "📍";
            // 
            // lblInfoCompany
            // 
            lblInfoCompany.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoCompany.Appearance.Font = new System.Drawing.Font("Tahoma", 9.5F, System.Drawing.FontStyle.Bold);
            lblInfoCompany.Appearance.Options.UseFont = true;
            lblInfoCompany.Appearance.Options.UseTextOptions = true;
            lblInfoCompany.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            lblInfoCompany.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoCompany.Location = new System.Drawing.Point(1, 11);
            lblInfoCompany.Name = "lblInfoCompany";
            lblInfoCompany.Size = new System.Drawing.Size(468, 24);
            lblInfoCompany.TabIndex = 1;
            lblInfoCompany.Text = "مؤسسة الأفق";
            // 
            // lblInfoCompanyIcon
            // 
            lblInfoCompanyIcon.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblInfoCompanyIcon.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 14F);
            lblInfoCompanyIcon.Appearance.Options.UseFont = true;
            lblInfoCompanyIcon.Appearance.Options.UseTextOptions = true;
            lblInfoCompanyIcon.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblInfoCompanyIcon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoCompanyIcon.Location = new System.Drawing.Point(473, 11);
            lblInfoCompanyIcon.Name = "lblInfoCompanyIcon";
            lblInfoCompanyIcon.Size = new System.Drawing.Size(26, 24);
            lblInfoCompanyIcon.TabIndex = 0;
            lblInfoCompanyIcon.Text = "🏢";
            // 
            // lblInfoTitle
            // 
            lblInfoTitle.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            lblInfoTitle.Appearance.Options.UseFont = true;
            lblInfoTitle.Appearance.Options.UseTextOptions = true;
            lblInfoTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblInfoTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoTitle.Location = new System.Drawing.Point(365, 12);
            lblInfoTitle.Name = "lblInfoTitle";
            lblInfoTitle.Size = new System.Drawing.Size(131, 28);
            lblInfoTitle.TabIndex = 1;
            lblInfoTitle.Text = "معلومات الشركة";
            // 
            // lblInfoTitleIcon
            // 
            lblInfoTitleIcon.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 18F);
            lblInfoTitleIcon.Appearance.Options.UseFont = true;
            lblInfoTitleIcon.Appearance.Options.UseTextOptions = true;
            lblInfoTitleIcon.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblInfoTitleIcon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblInfoTitleIcon.Location = new System.Drawing.Point(500, 12);
            lblInfoTitleIcon.Name = "lblInfoTitleIcon";
            lblInfoTitleIcon.Size = new System.Drawing.Size(28, 28);
            lblInfoTitleIcon.TabIndex = 2;
            lblInfoTitleIcon.Text = "🏢";
            // 
            // cardClock
            // 
            cardClock.Controls.Add(separatorClockBottom);
            cardClock.Controls.Add(lblClockHint);
            cardClock.Controls.Add(lblTime);
            cardClock.Controls.Add(lblDate);
            cardClock.Controls.Add(separatorClockTop);
            cardClock.Controls.Add(lblClockTitle);
            cardClock.Controls.Add(lblClockTitleIcon);
            cardClock.Dock = System.Windows.Forms.DockStyle.Fill;
            cardClock.Location = new System.Drawing.Point(596, 0);
            cardClock.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            cardClock.Name = "cardClock";
            cardClock.Padding = new System.Windows.Forms.Padding(18);
            cardClock.Size = new System.Drawing.Size(524, 291);
            cardClock.TabIndex = 1;
            // 
            // separatorClockBottom
            // 
            separatorClockBottom.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            separatorClockBottom.LineColor = System.Drawing.Color.FromArgb(226, 232, 240);
            separatorClockBottom.Location = new System.Drawing.Point(5, 161);
            separatorClockBottom.Name = "separatorClockBottom";
            separatorClockBottom.Size = new System.Drawing.Size(494, 18);
            separatorClockBottom.TabIndex = 6;
            // 
            // lblClockHint
            // 
            lblClockHint.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            lblClockHint.Appearance.ForeColor = System.Drawing.Color.FromArgb(100, 116, 139);
            lblClockHint.Appearance.Options.UseFont = true;
            lblClockHint.Appearance.Options.UseForeColor = true;
            lblClockHint.Appearance.Options.UseTextOptions = true;
            lblClockHint.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblClockHint.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblClockHint.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblClockHint.Location = new System.Drawing.Point(31, 185);
            lblClockHint.Name = "lblClockHint";
            lblClockHint.Size = new System.Drawing.Size(460, 100);
            lblClockHint.TabIndex = 7;
            lblClockHint.Text = "تسريع العمليات اليومية في المكتب عن طريق الوصول السريع إلى الصفحات الأكثر استخدامًا واختصار خطوات التنقل والعمل داخل البرنامج.";
            // 
            // lblTime
            // 
            lblTime.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblTime.Appearance.Font = new System.Drawing.Font("Leelawadee UI", 19F, System.Drawing.FontStyle.Bold);
            lblTime.Appearance.ForeColor = System.Drawing.Color.FromArgb(15, 23, 42);
            lblTime.Appearance.Options.UseFont = true;
            lblTime.Appearance.Options.UseForeColor = true;
            lblTime.Appearance.Options.UseTextOptions = true;
            lblTime.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblTime.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblTime.Location = new System.Drawing.Point(95, 114);
            lblTime.Name = "lblTime";
            lblTime.Size = new System.Drawing.Size(339, 39);
            lblTime.TabIndex = 5;
            lblTime.Text = "01:39 PM";
            // 
            // lblDate
            // 
            lblDate.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblDate.Appearance.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
            lblDate.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            lblDate.Appearance.Options.UseFont = true;
            lblDate.Appearance.Options.UseForeColor = true;
            lblDate.Appearance.Options.UseTextOptions = true;
            lblDate.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblDate.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblDate.Location = new System.Drawing.Point(95, 79);
            lblDate.Name = "lblDate";
            lblDate.Size = new System.Drawing.Size(339, 29);
            lblDate.TabIndex = 4;
            lblDate.Text = "06/29/1447 - 1446/12/28";
            // 
            // separatorClockTop
            // 
            separatorClockTop.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            separatorClockTop.LineColor = System.Drawing.Color.FromArgb(226, 232, 240);
            separatorClockTop.Location = new System.Drawing.Point(-1, 46);
            separatorClockTop.Name = "separatorClockTop";
            separatorClockTop.Size = new System.Drawing.Size(494, 18);
            separatorClockTop.TabIndex = 2;
            // 
            // lblClockTitle
            // 
            lblClockTitle.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblClockTitle.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            lblClockTitle.Appearance.Options.UseFont = true;
            lblClockTitle.Appearance.Options.UseTextOptions = true;
            lblClockTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblClockTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblClockTitle.Location = new System.Drawing.Point(320, 6);
            lblClockTitle.Name = "lblClockTitle";
            lblClockTitle.Size = new System.Drawing.Size(134, 41);
            lblClockTitle.TabIndex = 0;
            lblClockTitle.Text = "الساعة الحالية";
            // 
            // lblClockTitleIcon
            // 
            lblClockTitleIcon.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 18F);
            lblClockTitleIcon.Appearance.Options.UseFont = true;
            lblClockTitleIcon.Appearance.Options.UseTextOptions = true;
            lblClockTitleIcon.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            lblClockTitleIcon.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Bottom;
            lblClockTitleIcon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblClockTitleIcon.Location = new System.Drawing.Point(466, 12);
            lblClockTitleIcon.Name = "lblClockTitleIcon";
            lblClockTitleIcon.Size = new System.Drawing.Size(28, 28);
            lblClockTitleIcon.TabIndex = 1;
            lblClockTitleIcon.Text = "🕒";
            // 
            // cardQuickAccess
            // 
            cardQuickAccess.Controls.Add(pnlQuickCards);
            cardQuickAccess.Controls.Add(lblQuickSubtitle);
            cardQuickAccess.Controls.Add(lblQuickTitle);
            cardQuickAccess.Controls.Add(lblQuickTitleIcon);
            cardQuickAccess.Dock = System.Windows.Forms.DockStyle.Fill;
            cardQuickAccess.Location = new System.Drawing.Point(0, 582);
            cardQuickAccess.Margin = new System.Windows.Forms.Padding(0);
            cardQuickAccess.Name = "cardQuickAccess";
            cardQuickAccess.Padding = new System.Windows.Forms.Padding(18);
            cardQuickAccess.Size = new System.Drawing.Size(WELCOME_MIN_CONTENT_WIDTH, 178);
            cardQuickAccess.TabIndex = 2;
            // 
            // pnlQuickCards
            // 
            pnlQuickCards.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            pnlQuickCards.ColumnCount = 6;
            pnlQuickCards.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            pnlQuickCards.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            pnlQuickCards.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            pnlQuickCards.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            pnlQuickCards.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            pnlQuickCards.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            pnlQuickCards.Controls.Add(cardQuick01, 0, 0);
            pnlQuickCards.Controls.Add(cardQuick02, 1, 0);
            pnlQuickCards.Controls.Add(cardQuick03, 2, 0);
            pnlQuickCards.Controls.Add(cardQuick04, 3, 0);
            pnlQuickCards.Controls.Add(cardQuick05, 4, 0);
            pnlQuickCards.Controls.Add(cardQuick06, 5, 0);
            pnlQuickCards.Location = new System.Drawing.Point(34, 60);
            pnlQuickCards.Name = "pnlQuickCards";
            pnlQuickCards.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            pnlQuickCards.RowCount = 1;
            pnlQuickCards.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            pnlQuickCards.Size = new System.Drawing.Size(1056, 104);
            pnlQuickCards.TabIndex = 3;
            // 
            // cardQuick01
            // 
            cardQuick01.Controls.Add(lblQuick01Caption);
            cardQuick01.Controls.Add(lblQuick01Icon);
            cardQuick01.Dock = System.Windows.Forms.DockStyle.Fill;
            cardQuick01.Location = new System.Drawing.Point(880, 0);
            cardQuick01.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            cardQuick01.Name = "cardQuick01";
            cardQuick01.Padding = new System.Windows.Forms.Padding(6);
            cardQuick01.Size = new System.Drawing.Size(168, 104);
            cardQuick01.TabIndex = 0;
            // 
            // lblQuick01Caption
            // 
            lblQuick01Caption.Appearance.Font = new System.Drawing.Font("Tahoma", 9.5F, System.Drawing.FontStyle.Bold);
            lblQuick01Caption.Appearance.ForeColor = System.Drawing.Color.FromArgb(30, 64, 175);
            lblQuick01Caption.Appearance.Options.UseFont = true;
            lblQuick01Caption.Appearance.Options.UseForeColor = true;
            lblQuick01Caption.Appearance.Options.UseTextOptions = true;
            lblQuick01Caption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblQuick01Caption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick01Caption.Location = new System.Drawing.Point(11, 75);
            lblQuick01Caption.Name = "lblQuick01Caption";
            lblQuick01Caption.Size = new System.Drawing.Size(157, 25);
            lblQuick01Caption.TabIndex = 1;
            lblQuick01Caption.Text = "شاشة تسجيل الدخول";
            // 
            // lblQuick01Icon
            // 
            lblQuick01Icon.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 27F);
            lblQuick01Icon.Appearance.ForeColor = System.Drawing.Color.FromArgb(59, 130, 246);
            lblQuick01Icon.Appearance.Options.UseFont = true;
            lblQuick01Icon.Appearance.Options.UseForeColor = true;
            lblQuick01Icon.Appearance.Options.UseTextOptions = true;
            lblQuick01Icon.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblQuick01Icon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick01Icon.Location = new System.Drawing.Point(11, 16);
            lblQuick01Icon.Name = "lblQuick01Icon";
            lblQuick01Icon.Size = new System.Drawing.Size(157, 55);
            lblQuick01Icon.TabIndex = 0;
            lblQuick01Icon.Text = "👥";
            // 
            // cardQuick02
            // 
            cardQuick02.Controls.Add(lblQuick02Caption);
            cardQuick02.Controls.Add(lblQuick02Icon);
            cardQuick02.Dock = System.Windows.Forms.DockStyle.Fill;
            cardQuick02.Location = new System.Drawing.Point(704, 0);
            cardQuick02.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            cardQuick02.Name = "cardQuick02";
            cardQuick02.Padding = new System.Windows.Forms.Padding(6);
            cardQuick02.Size = new System.Drawing.Size(168, 104);
            cardQuick02.TabIndex = 1;
            // 
            // lblQuick02Caption
            // 
            lblQuick02Caption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick02Caption.Location = new System.Drawing.Point(9, 75);
            lblQuick02Caption.Name = "lblQuick02Caption";
            lblQuick02Caption.Size = new System.Drawing.Size(156, 25);
            lblQuick02Caption.TabIndex = 1;
            lblQuick02Caption.Text = "شاشة الفواتير الرئيسية";
            // 
            // lblQuick02Icon
            // 
            lblQuick02Icon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick02Icon.Location = new System.Drawing.Point(9, 16);
            lblQuick02Icon.Name = "lblQuick02Icon";
            lblQuick02Icon.Size = new System.Drawing.Size(156, 55);
            lblQuick02Icon.TabIndex = 0;
            lblQuick02Icon.Text = "🙋";
            // 
            // cardQuick03
            // 
            cardQuick03.Controls.Add(lblQuick03Caption);
            cardQuick03.Controls.Add(lblQuick03Icon);
            cardQuick03.Dock = System.Windows.Forms.DockStyle.Fill;
            cardQuick03.Location = new System.Drawing.Point(528, 0);
            cardQuick03.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            cardQuick03.Name = "cardQuick03";
            cardQuick03.Padding = new System.Windows.Forms.Padding(6);
            cardQuick03.Size = new System.Drawing.Size(168, 104);
            cardQuick03.TabIndex = 2;
            // 
            // lblQuick03Caption
            // 
            lblQuick03Caption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick03Caption.Location = new System.Drawing.Point(9, 75);
            lblQuick03Caption.Name = "lblQuick03Caption";
            lblQuick03Caption.Size = new System.Drawing.Size(156, 25);
            lblQuick03Caption.TabIndex = 1;
            lblQuick03Caption.Text = "شاشة إدارة الموردين";
            // 
            // lblQuick03Icon
            // 
            lblQuick03Icon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick03Icon.Location = new System.Drawing.Point(9, 16);
            lblQuick03Icon.Name = "lblQuick03Icon";
            lblQuick03Icon.Size = new System.Drawing.Size(156, 55);
            lblQuick03Icon.TabIndex = 0;
            lblQuick03Icon.Text = "🏭";
            // 
            // cardQuick04
            // 
            cardQuick04.Controls.Add(lblQuick04Caption);
            cardQuick04.Controls.Add(lblQuick04Icon);
            cardQuick04.Dock = System.Windows.Forms.DockStyle.Fill;
            cardQuick04.Location = new System.Drawing.Point(352, 0);
            cardQuick04.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            cardQuick04.Name = "cardQuick04";
            cardQuick04.Padding = new System.Windows.Forms.Padding(6);
            cardQuick04.Size = new System.Drawing.Size(168, 104);
            cardQuick04.TabIndex = 3;
            // 
            // lblQuick04Caption
            // 
            lblQuick04Caption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick04Caption.Location = new System.Drawing.Point(9, 75);
            lblQuick04Caption.Name = "lblQuick04Caption";
            lblQuick04Caption.Size = new System.Drawing.Size(156, 25);
            lblQuick04Caption.TabIndex = 1;
            lblQuick04Caption.Text = "شاشة إدارة العملاء";
            // 
            // lblQuick04Icon
            // 
            lblQuick04Icon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick04Icon.Location = new System.Drawing.Point(9, 16);
            lblQuick04Icon.Name = "lblQuick04Icon";
            lblQuick04Icon.Size = new System.Drawing.Size(156, 55);
            lblQuick04Icon.TabIndex = 0;
            lblQuick04Icon.Text = "🏢";
            // 
            // cardQuick05
            // 
            cardQuick05.Controls.Add(lblQuick05Caption);
            cardQuick05.Controls.Add(lblQuick05Icon);
            cardQuick05.Dock = System.Windows.Forms.DockStyle.Fill;
            cardQuick05.Location = new System.Drawing.Point(176, 0);
            cardQuick05.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            cardQuick05.Name = "cardQuick05";
            cardQuick05.Padding = new System.Windows.Forms.Padding(6);
            cardQuick05.Size = new System.Drawing.Size(168, 104);
            cardQuick05.TabIndex = 4;
            // 
            // lblQuick05Caption
            // 
            lblQuick05Caption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick05Caption.Location = new System.Drawing.Point(9, 75);
            lblQuick05Caption.Name = "lblQuick05Caption";
            lblQuick05Caption.Size = new System.Drawing.Size(156, 25);
            lblQuick05Caption.TabIndex = 1;
            lblQuick05Caption.Text = "شاشة الشوئون المعادلة";
            // 
            // lblQuick05Icon
            // 
            lblQuick05Icon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick05Icon.Location = new System.Drawing.Point(9, 16);
            lblQuick05Icon.Name = "lblQuick05Icon";
            lblQuick05Icon.Size = new System.Drawing.Size(156, 55);
            lblQuick05Icon.TabIndex = 0;
            lblQuick05Icon.Text = "👩‍💼";
            // 
            // cardQuick06
            // 
            cardQuick06.Controls.Add(lblQuick06Caption);
            cardQuick06.Controls.Add(lblQuick06Icon);
            cardQuick06.Dock = System.Windows.Forms.DockStyle.Fill;
            cardQuick06.Location = new System.Drawing.Point(0, 0);
            cardQuick06.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            cardQuick06.Name = "cardQuick06";
            cardQuick06.Padding = new System.Windows.Forms.Padding(6);
            cardQuick06.Size = new System.Drawing.Size(168, 104);
            cardQuick06.TabIndex = 5;
            // 
            // lblQuick06Caption
            // 
            lblQuick06Caption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick06Caption.Location = new System.Drawing.Point(12, 75);
            lblQuick06Caption.Name = "lblQuick06Caption";
            lblQuick06Caption.Size = new System.Drawing.Size(157, 25);
            lblQuick06Caption.TabIndex = 1;
            lblQuick06Caption.Text = "شاشة الحركات المالية";
            // 
            // lblQuick06Icon
            // 
            lblQuick06Icon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuick06Icon.Location = new System.Drawing.Point(12, 16);
            lblQuick06Icon.Name = "lblQuick06Icon";
            lblQuick06Icon.Size = new System.Drawing.Size(157, 55);
            lblQuick06Icon.TabIndex = 0;
            lblQuick06Icon.Text = "📁";
            // 
            // lblQuickSubtitle
            // 
            lblQuickSubtitle.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblQuickSubtitle.Appearance.Font = new System.Drawing.Font("Tahoma", 9.5F);
            lblQuickSubtitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(100, 116, 139);
            lblQuickSubtitle.Appearance.Options.UseFont = true;
            lblQuickSubtitle.Appearance.Options.UseForeColor = true;
            lblQuickSubtitle.Appearance.Options.UseTextOptions = true;
            lblQuickSubtitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblQuickSubtitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuickSubtitle.Location = new System.Drawing.Point(84, 11);
            lblQuickSubtitle.Name = "lblQuickSubtitle";
            lblQuickSubtitle.Size = new System.Drawing.Size(850, 28);
            lblQuickSubtitle.TabIndex = 2;
            lblQuickSubtitle.Text = "تسريع العمليات اليومية في المكتب عن طريق الوصول السريع إلى الصفحات الأكثر استخدامًا واختصار خطوات التنقل والعمل داخل البرنامج.";
            // 
            // lblQuickTitle
            // 
            lblQuickTitle.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblQuickTitle.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            lblQuickTitle.Appearance.Options.UseFont = true;
            lblQuickTitle.Appearance.Options.UseTextOptions = true;
            lblQuickTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            lblQuickTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuickTitle.Location = new System.Drawing.Point(930, 9);
            lblQuickTitle.Name = "lblQuickTitle";
            lblQuickTitle.Size = new System.Drawing.Size(120, 29);
            lblQuickTitle.TabIndex = 0;
            lblQuickTitle.Text = "اختصارات سريعة";
            // 
            // lblQuickTitleIcon
            // 
            lblQuickTitleIcon.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblQuickTitleIcon.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 19F);
            lblQuickTitleIcon.Appearance.Options.UseFont = true;
            lblQuickTitleIcon.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblQuickTitleIcon.Location = new System.Drawing.Point(1067, 10);
            lblQuickTitleIcon.Name = "lblQuickTitleIcon";
            lblQuickTitleIcon.Size = new System.Drawing.Size(28, 28);
            lblQuickTitleIcon.TabIndex = 1;
            lblQuickTitleIcon.Text = "⚡";
            // 
            // FrmHomeWelcome
            // 
            Appearance.Options.UseFont = true;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            ClientSize = new System.Drawing.Size(1200, 820);
            Controls.Add(panelMain);
            Font = new System.Drawing.Font("Tahoma", 9.75F);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Name = "FrmHomeWelcome";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            Text = "الصفحة الرئيسية";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            panelMain.ResumeLayout(false);
            tableRoot.ResumeLayout(false);
            cardHero.ResumeLayout(false);
            tableHero.ResumeLayout(false);
            panelHeroLogo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)picHeroLogo.Properties).EndInit();
            panelHeroText.ResumeLayout(false);
            flowGreeting.ResumeLayout(false);
            tableMiddle.ResumeLayout(false);
            cardCompanyInfo.ResumeLayout(false);
            pnlCompanyRows.ResumeLayout(false);
            cardClock.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)separatorClockBottom).EndInit();
            ((System.ComponentModel.ISupportInitialize)separatorClockTop).EndInit();
            cardQuickAccess.ResumeLayout(false);
            pnlQuickCards.ResumeLayout(false);
            cardQuick01.ResumeLayout(false);
            cardQuick02.ResumeLayout(false);
            cardQuick03.ResumeLayout(false);
            cardQuick04.ResumeLayout(false);
            cardQuick05.ResumeLayout(false);
            cardQuick06.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
