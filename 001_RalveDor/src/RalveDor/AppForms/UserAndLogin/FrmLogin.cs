/*
 * Runs the login screen: it lists users as clickable avatar tiles, takes a password and checks it
 * on a BackgroundWorker before opening the main window. Clicking a tile stores the user name in
 * xUser, and StartLogin copies that name and the typed password into pending fields for
 * BgwLogin_DoWork. The worker reports its outcome only through AppSettings2.Default.ErrType, which
 * BgwLogin_RunWorkerCompleted reads back on the UI thread to update the login throttle, show a
 * message or open the main session. Load defers the connection check and the avatar build with
 * BeginInvoke, and F12 and F9 open database settings and password recovery.
 */
using RalveDor.Classes;
using RalveDor.AppClasses.SystemTools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using BCrypt.Net;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using ItemEditor;
using Localization2;
using MySql.Data.MySqlClient;
using PermissionPersistence;
using RalveDor.AppForms.Activation;
using RalveDor.AppForms.ConectionSetting;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.Home;
using RalveDor.AppSettings;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.UserAndLogin
{
  /// <summary>
  /// Borderless login form. Its state is split between the UI thread and the login worker, so the
  /// fields below are handed over through the pending values rather than read from controls off the
  /// UI thread.
  /// </summary>
  public class FrmLogin : XtraForm
  {
    /// <summary>
    /// Drag state for moving the borderless form by its title panel. startPoint is the press
    /// position in the title panel's coordinates.
    /// </summary>
    private Point startPoint = Point.Empty;
    private bool isDragging;

    /// <summary>
    /// Runs the credential check off the UI thread. StartLogin checks IsBusy, so only one check
    /// runs at a time.
    /// </summary>
    private readonly BackgroundWorker BgwLogin = new BackgroundWorker();
    /// <summary>
    /// Holds the selected user name set by avatar clicks; the worker also loads that user's record
    /// into this same instance.
    /// </summary>
    private readonly User xUser = new User();
    private readonly Login xLogin = new Login();
    private readonly ClsMain xClsMain = ClsMain.Instance;
    private readonly CompanyInfo xCompanyInfo = new CompanyInfo();
    /// <summary>
    /// Error token from the last unexpected login failure, shown to the user when ErrType is 2;
    /// StartLogin resets it before each attempt.
    /// </summary>
    private string _lastLoginErrorToken = string.Empty;
    /// <summary>
    /// Password copied from the text box for the worker to read; it is cleared to empty as soon as
    /// the worker completes.
    /// </summary>
    private string _pendingPassword = string.Empty;
    private string _pendingUserName = string.Empty;
    /// <summary>
    /// Ticks every 280 ms while a login is running to animate the footer's progress dots.
    /// </summary>
    private readonly System.Windows.Forms.Timer _loginHintTimer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Footer text that StopLoginProgressHint and ApplyDeferredLoginUi put back after a temporary
    /// message.
    /// </summary>
    private string _defaultFooterHint = string.Empty;
    /// <summary>
    /// Used both as the form's Name and as the source name in every error log entry.
    /// </summary>
    private const string ThisForm = "FrmLogin";
    /// <summary>
    /// Set on the first ApplyUiStyle call so styling and the forgot-password link are applied once
    /// only.
    /// </summary>
    private bool _uiStyled;
    private int _loginHintDots;
    /// <summary>
    /// Friendly message from a validation-type exception in the worker, shown when ErrType is 7.
    /// </summary>
    private string? _lastLoginValidationMessage;

    private IContainer components;
    private PanelControl PnlMain;
    private PanelControl PnlMsg;
    private PanelControl PnlOp;
    private FlowLayoutPanel Flp;
    private LabelControl LblTitle;
    private LabelControl LblSubTitle;
    private PanelControl PnlLeft;
    private PanelControl PnlRight;
    private ButtonEdit TxtUserPass;
    private BarManager barManager1;
    private BarButtonItem BtnExit;
    private SkinDropDownButtonItem skinDropDownButtonItem1;
    private BarDockControl barDockControlTop;
    private BarDockControl barDockControlBottom;
    private BarDockControl barDockControlLeft;
    private BarDockControl barDockControlRight;
    private LabelControl labelControl1;
    private SkinDropDownButtonItem skinDropDownButtonItem2;
    private Bar bar2;
    private BarEditItem barEditItem1;
    private RepositoryItemHypertextLabel repositoryItemHypertextLabel1;
    private LabelControl labelControl2;
    private BarButtonItem btnConn;
    private BarButtonItem BtnActivation;
    private PanelControl PnlTitle;
    private SimpleButton BtnClose;
    private LabelControl LblVersion;
    private TableLayoutPanel tblMsg;
    private PanelControl PnlFooterHint;
    private LabelControl LblFooterHint;

    /// <summary>
    /// Wiring order matters: controls must exist before handlers are attached, and ApplyUiStyle
    /// runs before ConfigureLoginFooterHint so the default footer text is already captured. The
    /// title panel carries the drag handlers because the form has no border or caption bar.
    /// </summary>
    public FrmLogin()
    {
      InitializeComponent();
      MelroliaAppIcon.Apply(this);

      this.BgwLogin.DoWork += new DoWorkEventHandler(this.BgwLogin_DoWork);
      this.BgwLogin.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BgwLogin_RunWorkerCompleted);

      this.PnlTitle.MouseDown += new MouseEventHandler(this.Form_MouseDown);
      this.PnlTitle.MouseMove += new MouseEventHandler(this.Form_MouseMove);
      this.PnlTitle.MouseUp += new MouseEventHandler(this.Form_MouseUp);

      ApplyUiStyle();
      ConfigureLoginFooterHint();
      // Replaces the designer's two untagged editor buttons with tagged eye and login buttons that
      // TxtPassword_ButtonClick tells apart.
      ConfigurePasswordField();
      TxtUserPass.ButtonClick += new ButtonPressedEventHandler(this.TxtPassword_ButtonClick);
      TxtUserPass.KeyDown += new KeyEventHandler(this.TxtPassword_KeyDown);
      // Keeps Enter from moving focus away, so TxtPassword_KeyDown sees it and starts the login.
      TxtUserPass.EnterMoveNextControl = false;

      LblTitle.Text = GetTimeGreeting();

      this.Load += new EventHandler(this.FrmLogin_Load);
      this.Shown += new EventHandler(this.FrmLogin_Shown);
      this.Activated += new EventHandler(this.FrmLogin_Activated);
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmLogin_FormClosed);
    }

    /// <summary>Shows the database picker after login when multiple databases are allowed; returns false when the application restarts.</summary>
    private bool TrySelectDatabaseAfterLogin()
    {
      try
      {
        AppConfigService.AppConfigRoot config = AppConfigService.LoadSafe();
        // Each guard skips the picker silently: no profile config, multi-database not permitted by
        // the license check, the startup option off, no View permission for the picker, or no
        // default profile.
        if (config?.DatabaseProfiles == null || !LicenseManager2.IsMultiDatabaseAllowed(config.DatabaseProfiles.AllowMultiDatabase))
          return true;
        if (!config.DatabaseProfiles.ShowSelectDatabaseOnStartup)
          return true;
        if (!PermissionService.Has("FrmSelectDatabase", PermAction.View))
          return true;

        var (profileName, profile) = AppConfigService.GetDefaultProfile(config);
        if (profile == null)
          return true;

        // Captured before the dialog so the choice can be compared with the database in the
        // current connection string.
        string currentDatabase = GetCurrentDatabaseName();
        string adminConnection = profile.ToAdminConnectionString();
        string optionalFile = ProgramDataManager.TryEnsureOptionalFile("databases.json") ?? string.Empty;
        using (var form = new FrmSelectDatabase(adminConnection, optionalFile, profileName, AppSettings2.Default.CurrUserName))
        {
          if (form.ShowDialog(this) != DialogResult.OK)
            return true;

          string selected = (form.SelectedDatabase ?? string.Empty).Trim();
          if (string.IsNullOrWhiteSpace(selected))
            return true;

          // The selection is written to both LastDatabase and Database of the default profile, and
          // that profile is saved as the default before any restart.
          profile.LastDatabase = selected;
          profile.Database = selected;
          config.DatabaseProfiles.DefaultProfile = profileName;
          AppConfigService.SaveSafe(config);

          // A restart happens only when the chosen name differs from the current one, compared
          // case-insensitively; for example "Sales" against "sales" keeps the session. An empty
          // current name counts as different from any choice.
          if (!string.Equals(currentDatabase, selected, StringComparison.OrdinalIgnoreCase))
          {
            MessageBox.Show("تم تغيير قاعدة البيانات، سيتم إعادة تشغيل البرنامج", "تغيير قاعدة البيانات", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Environment.Exit ends the process at once after Restart starts a new instance; the
            // return after it satisfies the compiler.
            Application.Restart();
            Environment.Exit(0);
            return false;
          }
        }
        return true;
      }
      catch (Exception ex)
      {
        // Failures are logged and shown with their token, but login still continues on the current
        // database.
        string selectDbToken = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Database, nameof(TrySelectDatabaseAfterLogin), ThisForm, ThisForm, "اختيار قاعدة البيانات");
        xClsMain.ShowValidationAlert("تعذر فتح شاشة اختيار قاعدة البيانات: " + selectDbToken);
        return true;
      }
    }

    /// <summary>
    /// Reads the Database part of the stored MySQL connection string. A blank setting or a string
    /// the builder rejects with ArgumentException yields an empty name.
    /// </summary>
    private static string GetCurrentDatabaseName()
    {
      string dbPath = AppSettingsStore.Default.DbPath;
      if (string.IsNullOrWhiteSpace(dbPath))
        return string.Empty;
      try
      {
        var builder = new MySqlConnectionStringBuilder(dbPath);
        return (builder.Database ?? string.Empty).Trim();
      }
      catch (ArgumentException)
      {
        return string.Empty;
      }
    }

    private void ApplyFiscalYearContext()
    {
      MelroliaFiscalYearContext.ApplyAtLogin();
    }

    /// <summary>
    /// Loads the role policy and the user's permission rows and installs them. A missing policy or
    /// any repository failure is rethrown as InvalidOperationException, which reaches the worker's
    /// catch block.
    /// </summary>
    private void LoadUserPermissions(int userId, int roleId)
    {
      try
      {
        var repository = new PermissionRepository();
        RolePolicy policy = repository.GetRolePolicy(roleId);
        if (policy == null)
          throw new InvalidOperationException("لم يتم العثور على سياسة الدور الخاصة بالمستخدم");
        DataTable permissions = repository.GetUserPermissions(userId);
        ApplyPermissions(policy, permissions, userId, roleId);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException("تعذر تحميل صلاحيات المستخدم", ex);
      }
    }

    private void ApplyPermissions(RolePolicy policy, DataTable permissions, int userId, int roleId)
    {
      try
      {
        // SetCurrentPolicy is called only when no policy is current yet; the policy object and
        // permission table are then assigned in every case.
        if (PermissionService.CurrentRolePolicyObj == null)
          PermissionService.SetCurrentPolicy(policy);
        PermissionService.CurrentUserPermissions = permissions;
        PermissionService.CurrentRolePolicyObj = policy;
        ApplyRoleLimits(policy, permissions);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException("تعذر تطبيق صلاحيات المستخدم (" + userId.ToString() + ")", ex);
      }
    }

    /// <summary>
    /// Copies the role's numeric limits into app settings; each null limit becomes 0 through
    /// GetValueOrDefault.
    /// </summary>
    private void ApplyRoleLimits(RolePolicy policy, DataTable permissions)
    {
      if (policy == null)
        return;
      AppSettings2.Default.MaxLineDiscount = (double)policy.MaxDiscLine.GetValueOrDefault();
      AppSettings2.Default.MaxInvoiceDiscount = (double)policy.MaxDiscInv.GetValueOrDefault();
      AppSettings2.Default.MaxPriceChange = (double)policy.MaxPriceChg.GetValueOrDefault();
      AppSettings2.Default.MaxExpenses = (double)policy.MaxExp.GetValueOrDefault();
      AppSettings2.Default.MaxGift = (double)policy.MaxGift.GetValueOrDefault();
      AppSettings2.Default.BackdateDays = policy.BackDays.GetValueOrDefault();
      AppSettings2.Default.EditLockMinutes = policy.EditLock.GetValueOrDefault();
    }

    /// <summary>Applies the login form's colors, fonts and texts.</summary>
    private void ApplyUiStyle()
    {
      if (_uiStyled)
        return;
      _uiStyled = true;

      Appearance.BackColor = Color.White;
      Appearance.Options.UseBackColor = true;
      Appearance.ForeColor = Color.FromArgb(31, 41, 55);
      Appearance.Options.UseForeColor = true;
      BackColor = Color.White;
      Font = new Font("Segoe UI", 9F, FontStyle.Regular);

      PnlMain.Appearance.BackColor = Color.White;
      PnlMain.Appearance.Options.UseBackColor = true;
      PnlOp.Appearance.BackColor = Color.White;
      PnlOp.Appearance.Options.UseBackColor = true;
      PnlTitle.Appearance.BackColor = Color.FromArgb(248, 250, 252);
      PnlTitle.Appearance.Options.UseBackColor = true;
      PnlMsg.Appearance.BackColor = Color.White;
      PnlMsg.Appearance.Options.UseBackColor = true;

      if (LblTitle != null)
      {
        LblTitle.Appearance.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        LblTitle.Appearance.ForeColor = Color.FromArgb(31, 41, 55);
        LblTitle.Appearance.Options.UseFont = true;
        LblTitle.Appearance.Options.UseForeColor = true;
      }

      if (LblSubTitle != null)
      {
        LblSubTitle.Text = "تسجيل الدخول إلى النظام";
        LblSubTitle.Appearance.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
        LblSubTitle.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
        LblSubTitle.Appearance.Options.UseFont = true;
        LblSubTitle.Appearance.Options.UseForeColor = true;
      }

      if (LblVersion != null)
      {
        LblVersion.Text = AppVersionInfo.DisplayVersion;
        LblVersion.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
        LblVersion.Appearance.ForeColor = Color.FromArgb(75, 85, 99);
        LblVersion.Appearance.Options.UseFont = true;
        LblVersion.Appearance.Options.UseForeColor = true;
      }

      if (BtnClose != null)
      {
        BtnClose.Text = "✕";
        BtnClose.Appearance.BackColor = Color.White;
        BtnClose.Appearance.ForeColor = Color.FromArgb(31, 41, 55);
        BtnClose.Appearance.BorderColor = Color.FromArgb(229, 231, 235);
        BtnClose.Appearance.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        BtnClose.Appearance.Options.UseBackColor = true;
        BtnClose.Appearance.Options.UseBorderColor = true;
        BtnClose.Appearance.Options.UseForeColor = true;
        BtnClose.Appearance.Options.UseFont = true;
        BtnClose.LookAndFeel.UseDefaultLookAndFeel = false;
      }

      if (labelControl1 != null)
      {
        labelControl1.Text = "تسجيل دخول مستخدم النظام";
        labelControl1.Appearance.Font = new Font("Segoe UI", 9.25F, FontStyle.Regular);
        labelControl1.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
        labelControl1.Appearance.Options.UseFont = true;
        labelControl1.Appearance.Options.UseForeColor = true;
      }

      if (labelControl2 != null)
      {
        labelControl2.Text = "كلمة السر";
        labelControl2.Appearance.Font = new Font("Segoe UI", 9.25F, FontStyle.Regular);
        labelControl2.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
        labelControl2.Appearance.Options.UseFont = true;
        labelControl2.Appearance.Options.UseForeColor = true;
      }

      // The footer text set here becomes the default that later temporary messages revert to.
      if (LblFooterHint != null)
      {
        _defaultFooterHint = "أدخل كلمة السر للمستخدم المحدد — مفاتيح Backspace / Delete من خيارات الاستعادة";
        LblFooterHint.Text = _defaultFooterHint;
        LblFooterHint.Appearance.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
        LblFooterHint.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
        LblFooterHint.Appearance.Options.UseFont = true;
        LblFooterHint.Appearance.Options.UseForeColor = true;
      }

      ConfigureFooterHintLink();

      if (Flp != null)
      {
        Flp.BackColor = Color.White;
        Flp.Padding = new Padding(10, 8, 10, 10);
      }
    }

    /// <summary>Right-aligned hyperlink: نسيت كلمة السر ؟ (opens RalveDor forgot-password window).</summary>
    private void ConfigureFooterHintLink()
    {
      if (PnlFooterHint == null || PnlFooterHint.IsDisposed)
        return;
      if (PnlFooterHint.Controls.ContainsKey("LblForgotPassword"))
        return;

      var lnkForgot = new HyperlinkLabelControl
      {
        Name = "LblForgotPassword",
        Text = "نسيت كلمة السر ؟",
        Dock = DockStyle.Right,
        AutoSizeMode = LabelAutoSizeMode.None,
        Size = new Size(230, PnlFooterHint.Height),
        Padding = new Padding(0, 0, 12, 0),
        Cursor = System.Windows.Forms.Cursors.Hand,
        TabStop = false
      };
      lnkForgot.Appearance.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
      lnkForgot.Appearance.Options.UseFont = true;
      lnkForgot.Appearance.Options.UseTextOptions = true;
      lnkForgot.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
      lnkForgot.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
      lnkForgot.ToolTipTitle = "نسيت كلمة السر؟";
      lnkForgot.ToolTip = "إرسال رابط إعادة التعيين إلى حساب المسؤول عبر البريد الإلكتروني";
      lnkForgot.Click += new EventHandler(this.LnkForgotPassword_Click);

      PnlFooterHint.Controls.Add(lnkForgot);
      // Brought to front so the docking layout gives it its right-edge slot ahead of the fill
      // label.
      lnkForgot.BringToFront();
    }

    /// <summary>Toggle password visibility using icon buttons (eye / invisible).</summary>
    private void ConfigurePasswordField()
    {
      TxtUserPass.Properties.Buttons.Clear();

      var btnEye = new EditorButton(ButtonPredefines.Glyph);
      btnEye.ImageOptions.Image = ImageResources.icons8_eye_32;
      btnEye.Tag = "ShowPass";
      TxtUserPass.Properties.Buttons.Add(btnEye);

      var btnLogin = new EditorButton(ButtonPredefines.Glyph);
      btnLogin.ImageOptions.Image = ImageResources.forward_button_34px;
      btnLogin.Tag = "Login";
      TxtUserPass.Properties.Buttons.Add(btnLogin);

      // Starts masked; the eye button flips this flag and swaps its own icon.
      TxtUserPass.Properties.UseSystemPasswordChar = true;
      TxtUserPass.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
      TxtUserPass.Properties.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
      TxtUserPass.Properties.Appearance.Options.UseFont = true;
      TxtUserPass.Properties.Appearance.Options.UseTextOptions = true;
      TxtUserPass.Properties.AppearanceFocused.BorderColor = Color.DodgerBlue;
      TxtUserPass.Properties.AppearanceFocused.Options.UseBorderColor = true;
      TxtUserPass.Properties.NullValuePrompt = "******";
      TxtUserPass.Properties.NullValuePromptShowForEmptyValue = true;
      TxtUserPass.Properties.Padding = new Padding(10, 0, 10, 0);
      TxtUserPass.ToolTip = "كلمة السر";
    }

    /// <summary>Avatars: image from users.avatar_image (~90px, circular), zoom fit; default user100px when missing.</summary>
    private async void ConfigureUserAvatars()
    {
      try
      {
        var items = await Task.Run(LoadAvatarsFromDb);
        // The form may have closed while the query ran; the thumbnails were never handed to
        // controls, so they are disposed here.
        if (IsDisposed || Disposing)
        {
          foreach (var item in items)
            item.Avatar?.Dispose();
          return;
        }

        Flp.SuspendLayout();
        // Clearing first lets this method be called again, as the user-not-found path does, to
        // rebuild the list.
        Flp.Controls.Clear();
        Flp.Padding = new Padding(10, 8, 10, 10);
        Flp.BackColor = Color.White;
        Flp.FlowDirection = FlowDirection.LeftToRight;
        Flp.WrapContents = true;
        Flp.AutoScroll = true;

        // With no users, a single message label takes the place of the tiles; the finally block
        // still resumes layout.
        if (items.Count == 0)
        {
          Flp.Controls.Add(CreateMessageLabel("لا يوجد مستخدمون معرّفون ضمن شركة النظام"));
          return;
        }

        List<string>? failedAvatars = null;
        foreach (var item in items)
        {
          string userName = item.UserName;
          try
          {
            // Tile geometry: a 126 px wide panel holds a 90 px picture at x 18 and a 120 px label
            // at x 3, both centered since (126 - 90) / 2 = 18 and (126 - 120) / 2 = 3. The user
            // name in Tag is what selection reads.
            var userPanel = new Panel
            {
              Width = 126,
              Height = 150,
              Margin = new Padding(8),
              BackColor = Color.Transparent,
              Cursor = System.Windows.Forms.Cursors.Hand,
              BorderStyle = BorderStyle.None,
              Tag = userName
            };

            var pic = new PictureBox
            {
              Width = 90,
              Height = 90,
              SizeMode = PictureBoxSizeMode.Zoom,
              Tag = userName,
              Cursor = System.Windows.Forms.Cursors.Hand,
              Location = new Point(18, 8),
              BackColor = Color.Transparent
            };
            // The PictureBox takes the thumbnail from the loaded item.
            pic.Image = item.Avatar;
            pic.Click += UserAvatar_Click;

            var lbl = new Label
            {
              AutoSize = false,
              Width = 120,
              Height = 30,
              TextAlign = ContentAlignment.MiddleCenter,
              Font = new Font("Segoe UI", 9.25F, FontStyle.Regular),
              Location = new Point(3, 104),
              Text = userName,
              Cursor = System.Windows.Forms.Cursors.Hand,
              ForeColor = Color.FromArgb(55, 65, 81)
            };

            // Local handlers capture this tile's label and panel, so hover styling touches only
            // its own tile.
            void Highlight(object? s, EventArgs e)
            {
              lbl.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
              lbl.ForeColor = Color.DodgerBlue;
            }

            void UnHighlight(object? s, EventArgs e)
            {
              // Leaving a tile keeps the bold blue style if it is the selected user, compared
              // case-insensitively with xUser.UserName.
              if (!string.Equals(Convert.ToString(userPanel.Tag), xUser.UserName, StringComparison.OrdinalIgnoreCase))
              {
                lbl.Font = new Font("Segoe UI", 9.25F, FontStyle.Regular);
                lbl.ForeColor = Color.FromArgb(55, 65, 81);
              }
            }

            userPanel.MouseEnter += Highlight;
            userPanel.MouseLeave += UnHighlight;
            pic.MouseEnter += Highlight;
            pic.MouseLeave += UnHighlight;
            lbl.MouseEnter += Highlight;
            lbl.MouseLeave += UnHighlight;
            // Clicking the name label acts as clicking the picture, since UserAvatar_Click needs
            // the PictureBox to read the user name.
            lbl.Click += (_, _) => UserAvatar_Click(pic, EventArgs.Empty);

            userPanel.Controls.Add(pic);
            userPanel.Controls.Add(lbl);
            Flp.Controls.Add(userPanel);
          }
          catch (Exception ex)
          {
            (failedAvatars ??= new List<string>()).Add($"{userName} ({ex.GetType().Name})");
          }
        }

        // When no user is selected yet, the first tile is selected automatically so the user can
        // type a password straight away.
        if (Flp.Controls.Count > 0 && string.IsNullOrWhiteSpace(xUser.UserName))
        {
          var firstPanel = Flp.Controls.OfType<Panel>().FirstOrDefault();
          var pic = firstPanel?.Controls.OfType<PictureBox>().FirstOrDefault();
          if (pic != null)
            UserAvatar_Click(pic, EventArgs.Empty);
        }

        RefocusPasswordField();

        if (failedAvatars is { Count: > 0 })
        {
          string avatarMsg = string.Join(" | ", failedAvatars);
          string avatarToken = MelroliaErrorHandling.LogError($"فشل تحميل صور المستخدمين: {avatarMsg}", MelroliaErrorCategory.Ui, nameof(ConfigureUserAvatars), "FrmLogin", "FrmLogin", "تحميل صور المستخدمين");
          MelroliaErrorHandling.PresentToUser(xClsMain, "تحميل صور المستخدمين", avatarToken, MelroliaErrorSeverity.Error, showDetails: false);
        }
      }
      catch (Exception ex)
      {
        // Covers failures of the query itself or of the list setup, shown with details, unlike the
        // per-tile summary above.
        var avatarFirstToken = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Ui, nameof(ConfigureUserAvatars), "FrmLogin", "FrmLogin", "تحميل صور المستخدمين (مرة أولى)");
        MelroliaErrorHandling.PresentToUser(xClsMain, "تحميل صور المستخدمين (مرة أولى)", avatarFirstToken, MelroliaErrorSeverity.Error, showDetails: true);
      }
      finally
      {
        Flp.ResumeLayout();
      }
    }

    /// <summary>
    /// Width is the flow panel's width less 40 but at least 300; with the designer's 805 px panel
    /// that gives 765.
    /// </summary>
    private Control CreateMessageLabel(string text)
    {
      return new Label
      {
        AutoSize = false,
        Width = Math.Max(Flp.Width - 40, 300),
        Height = 68,
        TextAlign = ContentAlignment.MiddleCenter,
        Text = text,
        Font = new Font("Segoe UI", 10F, FontStyle.Regular),
        ForeColor = Color.FromArgb(107, 114, 128),
        BackColor = Color.FromArgb(248, 250, 252),
        Margin = new Padding(10)
      };
    }

    /// <summary>
    /// Reads the user name from the picture's Tag and clears the password only when the selection
    /// actually changes, compared case-insensitively, so clicking the same user again keeps what
    /// was typed.
    /// </summary>
    private void UserAvatar_Click(object? onj, EventArgs e)
    {
      if (onj is PictureBox pic)
      {
        string selectedUser = Convert.ToString(pic.Tag);
        bool userChanged = !string.Equals(xUser.UserName, selectedUser, StringComparison.OrdinalIgnoreCase);
        xUser.UserName = selectedUser;
        if (userChanged)
          TxtUserPass.Text = string.Empty;
        HighlightSelectedAvatar(pic);
        RefocusPasswordField();
      }
    }

    /// <summary>
    /// Restyles every tile so exactly the one whose PictureBox is selectedPic, by reference, shows
    /// bold blue text.
    /// </summary>
    private void HighlightSelectedAvatar(PictureBox selectedPic)
    {
      foreach (Control ctrl in Flp.Controls)
      {
        if (ctrl is Panel panel)
        {
          var pic = panel.Controls.OfType<PictureBox>().FirstOrDefault();
          var lbl = panel.Controls.OfType<Label>().FirstOrDefault();
          bool isSelected = pic == selectedPic;
          panel.BackColor = Color.Transparent;
          if (lbl != null)
          {
            lbl.Font = new Font("Segoe UI", isSelected ? 9.75F : 9.25F, isSelected ? FontStyle.Bold : FontStyle.Regular);
            lbl.ForeColor = isSelected ? Color.DodgerBlue : Color.FromArgb(55, 65, 81);
          }
        }
      }
    }

    /// <summary>
    /// Scales the image to fit a size by size square, keeping its aspect ratio, centered and
    /// clipped to a circle. For a 180x120 image at size 90: ratio = min(0.5, 0.75) = 0.5, giving
    /// 90x60 drawn at (0, 15). Returns a new bitmap the caller owns; null input gives null.
    /// </summary>
    private Image? ResizeImage(Image? image, int size)
    {
      if (image == null) return null;
      var bmp = new Bitmap(size, size);
      using (var g = Graphics.FromImage(bmp))
      {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddEllipse(0, 0, size, size);
        g.SetClip(path);
        float ratio = Math.Min((float)size / image.Width, (float)size / image.Height);
        int newWidth = (int)(image.Width * ratio);
        int newHeight = (int)(image.Height * ratio);
        int x = (size - newWidth) / 2;
        int y = (size - newHeight) / 2;
        g.DrawImage(image, x, y, newWidth, newHeight);
      }
      return bmp;
    }

    /// <summary>
    /// Clips the image to an ellipse the size of the image, a circle only when it is square; the
    /// result is a new bitmap owned by the caller.
    /// </summary>
    public Image? MakeRoundImage(Image? originalImage)
    {
      if (originalImage == null) return null;
      var bmp = new Bitmap(originalImage.Width, originalImage.Height);
      using (var g = Graphics.FromImage(bmp))
      {
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
          path.AddEllipse(0, 0, originalImage.Width, originalImage.Height);
          g.SetClip(path);
          g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
          g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
          g.DrawImage(originalImage, 0, 0);
        }
      }
      return bmp;
    }

    /// <summary>
    /// Image.FromStream needs its stream to stay open for the image's lifetime, so the decoded
    /// image is cloned and the stream and original are disposed. Null or empty input returns null;
    /// undecodable bytes throw.
    /// </summary>
    public Image? ByteArrayToImage(byte[]? byteArray)
    {
      if (byteArray == null || byteArray.Length == 0) return null;
      using var ms = new MemoryStream(byteArray);
      using var img = Image.FromStream(ms);
      return (Image)img.Clone();
    }

    /// <summary>
    /// Greeting by local hour: 5 to 11, 12 to 16, 17 to 20, and the fourth for 21 through 4. For
    /// example hour 4 falls through to the last return.
    /// </summary>
    private string GetTimeGreeting()
    {
      int hour = DateTime.Now.Hour;
      if (hour >= 5 && hour < 12) return "✨ صباح الخير يا باشا ✨";
      if (hour >= 12 && hour < 17) return "☀️ مساء الخير يا غالي ☀️";
      if (hour >= 17 && hour < 21) return "🌇 مساء النور والسرور 🌇";
      return "🌙 سهرتك سعيدة يا نجم 🌙";
    }

    /// <summary>
    /// Locks input, the close button and the tile list during the check so the selection and
    /// password cannot change while the worker runs, and switches the footer into progress mode.
    /// </summary>
    private void SetLoginBusyState(bool busy)
    {
      TxtUserPass.Enabled = !busy;
      BtnClose.Enabled = !busy;
      Flp.Enabled = !busy;
      UseWaitCursor = busy;
      if (busy)
        StartLoginProgressHint();
      else
        StopLoginProgressHint();
    }

    private void ConfigureLoginFooterHint()
    {
      // Since ApplyUiStyle already set _defaultFooterHint, the copy from the label applies only if
      // that text is still blank.
      _loginHintTimer.Interval = 280;
      _loginHintTimer.Tick += LoginHintTimer_Tick;
      if (LblFooterHint != null && string.IsNullOrWhiteSpace(_defaultFooterHint))
        _defaultFooterHint = LblFooterHint.Text;
    }

    private void StartLoginProgressHint()
    {
      if (IsDisposed || Disposing)
        return;
      // Reset to 0 so the first update shows one dot; later ticks cycle 1, 2, 3, 0 dots.
      _loginHintDots = 0;
      UpdateLoginProgressHint();
      try
      {
        // The timer may already have been disposed by FrmLogin_FormClosed; that case is ignored.
        if (!_loginHintTimer.Enabled)
          _loginHintTimer.Start();
      }
      catch (ObjectDisposedException)
      {
      }
    }

    private void StopLoginProgressHint()
    {
      if (IsDisposed || Disposing)
        return;
      _loginHintTimer.Stop();
      if (LblFooterHint != null)
      {
        // Falls back to the built-in hint text if no default was captured.
        LblFooterHint.Text = string.IsNullOrWhiteSpace(_defaultFooterHint)
          ? "أدخل كلمة السر للمستخدم المحدد — مفاتيح Backspace / Delete من خيارات الاستعادة"
          : _defaultFooterHint;
        LblFooterHint.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
        LblFooterHint.Appearance.Options.UseForeColor = true;
      }
    }

    private void UpdateLoginProgressHint()
    {
      if (LblFooterHint == null)
        return;
      // Example: 3 dots becomes (3 + 1) % 4 = 0, so the text shows no dots before growing again.
      _loginHintDots = (_loginHintDots + 1) % 4;
      string suffix = new string('.', _loginHintDots);
      LblFooterHint.Text = $"جاري التحقق{suffix}";
      LblFooterHint.Appearance.ForeColor = Color.FromArgb(37, 99, 235);
      LblFooterHint.Appearance.Options.UseForeColor = true;
    }

    /// <summary>
    /// Returns true only when the settings dialog closes with OK; open failures are logged, shown
    /// and return false.
    /// </summary>
    private bool ShowDatabaseSettingsDialog(IWin32Window owner)
    {
      try
      {
        using var form = new FrmDbSettings();
        return form.ShowDialog(owner) == DialogResult.OK;
      }
      catch (Exception ex)
      {
        string dbCfgToken = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Ui, nameof(ShowDatabaseSettingsDialog), ThisForm, ThisForm, "فتح شاشة إعدادات قاعدة البيانات");
        MelroliaErrorHandling.PresentToUser(xClsMain, "فتح شاشة إعدادات قاعدة البيانات", dbCfgToken, MelroliaErrorSeverity.Error, showDetails: true);
        return false;
      }
    }

    private void BtnConn_ItemClick(object sender, ItemClickEventArgs e)
    {
      ShowDatabaseSettingsDialog(this);
    }

    /// <summary>
    /// KeyPreview is on, so F12 and F9 work wherever focus is; returning true stops the key from
    /// reaching the focused control.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      if (keyData == Keys.F12)
      {
        ShowDatabaseSettingsDialog(this);
        return true;
      }
      if (keyData == Keys.F9)
      {
        ShowForgotPasswordDialog();
        return true;
      }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// The recovery window is a WPF window; setting its interop Owner to this form's handle parents
    /// it to the WinForms form while ShowDialog blocks.
    /// </summary>
    private void ShowForgotPasswordDialog()
    {
      try
      {
        var window = new ForgotPasswordWindow();
        new System.Windows.Interop.WindowInteropHelper(window).Owner = Handle;
        window.ShowDialog();
      }
      catch (Exception ex)
      {
        string forgotToken = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Security, nameof(ShowForgotPasswordDialog), ThisForm, ThisForm, "نسيت كلمة السر");
        MelroliaErrorHandling.PresentToUser(xClsMain, "نسيت كلمة السر", forgotToken, MelroliaErrorSeverity.Error, showDetails: true);
      }
    }

    private void BtnActivation_ItemClick(object sender, ItemClickEventArgs e)
    {
      try
      {
        using (var form = new FrmActivation())
        {
          form.ShowDialog();
        }
        // The stored license is checked again after the activation dialog closes, whatever the
        // dialog's result.
        LicenseManager2.ValidateStoredLicense();
      }
      catch (Exception ex)
      {
        string actToken = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Security, nameof(BtnActivation_ItemClick), ThisForm, ThisForm, "فتح شاشة التفعيل");
        MelroliaErrorHandling.PresentToUser(xClsMain, "فتح شاشة التفعيل", actToken, MelroliaErrorSeverity.Error, showDetails: true);
      }
    }

    private void BtnClose_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void Form_MouseDown(object? sender, MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left)
      {
        isDragging = true;
        startPoint = new Point(e.X, e.Y);
      }
    }

    /// <summary>
    /// Moves the form by the distance the cursor moved since the press. With the form at (100,100),
    /// a press at (20,10) and a move to (25,13), PointToScreen gives (125,113) and the offset
    /// leaves (105,103), a shift of 5 and 3.
    /// </summary>
    private void Form_MouseMove(object? sender, MouseEventArgs e)
    {
      if (isDragging)
      {
        var newLocation = PointToScreen(new Point(e.X, e.Y));
        newLocation.Offset(-startPoint.X, -startPoint.Y);
        Location = newLocation;
      }
    }

    private void Form_MouseUp(object? sender, MouseEventArgs e)
    {
      isDragging = false;
    }

    private void TxtPassword_ButtonClick(object sender, ButtonPressedEventArgs e)
    {
      string tag = Convert.ToString(e.Button.Tag);
      if (tag == "ShowPass")
      {
        TxtUserPass.Properties.UseSystemPasswordChar = !TxtUserPass.Properties.UseSystemPasswordChar;
        e.Button.ImageOptions.Image = TxtUserPass.Properties.UseSystemPasswordChar ? ImageResources.icons8_eye_32 : ImageResources.icons8_invisible_32;
        return;
      }
      if (tag == "Login")
        StartLogin();
    }

    /// <summary>Put focus on the visible password field.</summary>
    private void RefocusPasswordField()
    {
      try
      {
        if (IsDisposed || Disposing)
          return;
        if (TxtUserPass != null && !TxtUserPass.IsDisposed && TxtUserPass.Enabled && TxtUserPass.Visible)
        {
          ActiveControl = TxtUserPass;
          TxtUserPass.Select();
          TxtUserPass.Focus();
          BeginInvoke(new Action(ApplyPasswordFocus));
        }
      }
      catch
      {
      }
    }

    private void TxtPassword_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Return)
      {
        e.Handled = true;
        e.SuppressKeyPress = true;
        StartLogin();
      }
    }

    /// <summary>
    /// Guards in order: a check already running, no user selected, empty password, and the throttle
    /// reporting the user locked with time remaining. Only then are the name and password copied
    /// into the pending fields, since the worker must not read the controls.
    /// </summary>
    private void StartLogin()
    {
      if (BgwLogin.IsBusy)
        return;
      if (string.IsNullOrWhiteSpace(xUser.UserName))
      {
        xClsMain.ShowValidationAlert("يرجى اختيار المستخدم أولاً");
        return;
      }
      if (string.IsNullOrWhiteSpace(TxtUserPass.Text))
      {
        xClsMain.ShowValidationAlert("يرجى إدخال كلمة السر");
        return;
      }
      if (MelroliaLoginThrottle.IsLocked(xUser.UserName, out int remaining))
      {
        xClsMain.ShowValidationAlert(MelroliaLoginThrottle.LockedMessage(remaining, "تسجيل الدخول"));
        return;
      }

      _lastLoginErrorToken = string.Empty;
      _pendingUserName = xUser.UserName;
      _pendingPassword = TxtUserPass.Text;
      SetLoginBusyState(true);
      BgwLogin.RunWorkerAsync();
    }

    /// <summary>
    /// Sets ErrType for every outcome: 1 no connection, 5 no such user, 3 wrong password, 4
    /// inactive, 6 no role, 0 signed in, 7 validation-type exception, 2 any other exception.
    /// ErrType 0 is left in place by the success path.
    /// </summary>
    private void BgwLogin_DoWork(object? sender, DoWorkEventArgs e)
    {
      try
      {
        if (!xUser.xClsDb.CheckConn())
        {
          AppSettings2.Default.ErrType = 1;
          return;
        }

        // Loads into the shared xUser; the company record is read for every attempt that reaches
        // this point, not only successful ones.
        xUser.GetUserData(_pendingUserName);
        xCompanyInfo.Data_Get();
        if (xUser.Dt_Get.Rows.Count > 0)
        {
          // The password is checked before the active flag, so an inactive account with a wrong
          // password reports 3 and counts toward the throttle.
          bool passwordOk = BCrypt.Net.BCrypt.Verify(_pendingPassword, xUser.PasswordHash, false, HashType.SHA384);
          bool isActive = xUser.IsActive;
          if (!passwordOk)
          {
            AppSettings2.Default.ErrType = 3;
          }
          else if (!isActive)
          {
            AppSettings2.Default.ErrType = 4;
          }
          else
          {
            // Session settings are filled before the role check below; a missing role clears the
            // user fields again but leaves the company values.
            AppSettings2.Default.ErrType = 0;
            AppSettings2.Default.CurrentUserID = xUser.UserID;
            AppSettings2.Default.CurrUserName = xUser.UserName;
            AppSettings2.Default.CurrUserFullName = xUser.FullName;
            AppSettings2.Default.CompanyID = xCompanyInfo.CompanyID;
            AppSettings2.Default.ComName = xCompanyInfo.CompanyName;
            AppSettings2.Default.CurrName = xCompanyInfo.CurrName;
            AppSettings2.Default.ComAddress = xCompanyInfo.Address;
            AppSettings2.Default.ComPhone = xCompanyInfo.Phone;
            AppSettings2.Default.ComActivity = xCompanyInfo.Activity;
            AppSettings2.Default.AccCashBoxID = Convert.ToInt32(xUser.CashBoxID.GetValueOrDefault());
            AppSettings2.Default.CurrentCostCenterID = xUser.DefaultCostCenterID.GetValueOrDefault();
            ApplyFiscalYearContext();

            // A separate User carrying only identity and role fields is signed in, rather than the
            // xUser instance the form keeps reusing.
            var signedInUser = new User
            {
              UserID = xUser.UserID,
              UserName = xUser.UserName,
              FullName = xUser.FullName,
              RoleID = xUser.RoleID,
              RoleName = xUser.RoleName
            };

            // A missing or non-positive role stops the sign-in before Auth.SignIn and permission
            // loading run.
            if (!xUser.RoleID.HasValue || xUser.RoleID.Value <= 0)
            {
              AppSettings2.Default.ErrType = 6;
              AppSettings2.Default.CurrentUserID = 0;
              AppSettings2.Default.CurrUserName = string.Empty;
              AppSettings2.Default.CurrUserFullName = string.Empty;
              return;
            }

            Auth.SignIn(signedInUser);
            // Permission failures throw out of here to the catch block, after Auth.SignIn has
            // already run.
            LoadUserPermissions(xUser.UserID, xUser.RoleID.Value);
            PermissionService.CurrentRoleId = xUser.RoleID.Value;
          }
        }
        else
        {
          AppSettings2.Default.ErrType = 5;
        }
      }
      catch (Exception ex)
      {
        // Exceptions classified as user-facing keep a friendly message instead of being logged
        // with a token.
        if (MelroliaErrorHandling.IsUserFacingValidation(ex))
        {
          _lastLoginValidationMessage = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر تسجيل الدخول", MelroliaErrorCategory.Validation);
          AppSettings2.Default.ErrType = 7;
          return;
        }

        _lastLoginValidationMessage = null;
        _lastLoginErrorToken = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Ui, nameof(BgwLogin_DoWork), ThisForm, ThisForm, "تسجيل الدخول", null, "التحقق من بيانات المستخدم", _pendingUserName, MelroliaErrorSeverity.Error);
        AppSettings2.Default.ErrType = 2;
      }
    }

    /// <summary>
    /// Runs on the UI thread. The password copy is cleared on every path, including when the form
    /// is already disposed.
    /// </summary>
    private void BgwLogin_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
      if (IsDisposed || Disposing)
      {
        _pendingPassword = string.Empty;
        _pendingUserName = string.Empty;
        return;
      }

      SetLoginBusyState(false);
      string userName = _pendingUserName;
      _pendingPassword = string.Empty;
      _pendingUserName = string.Empty;

      // Only a successful login or a wrong password touches the throttle; other outcomes leave the
      // attempt count alone.
      if (AppSettings2.Default.ErrType == 0)
      {
        MelroliaLoginThrottle.RegisterSuccess(userName);
      }
      else if (AppSettings2.Default.ErrType == 3 && !string.IsNullOrWhiteSpace(userName))
      {
        // Each failure is recorded with the returned attempt count; when this failure triggers the
        // lock, a second record is written with the locked flag and a fixed count of 5.
        int attempts = MelroliaLoginThrottle.RegisterFailure(userName, out bool lockedNow);
        RecordLoginFailure(userName, attempts, false);
        if (lockedNow)
          RecordLoginFailure(userName, 5, true);
      }

      switch (AppSettings2.Default.ErrType)
      {
        case 0:
          try
          {
            if (LblFooterHint != null)
              LblFooterHint.Text = "جاري فتح النظام...";
            // False means the application is restarting into another database, so no main window
            // is opened.
            if (!TrySelectDatabaseAfterLogin())
              break;

            Form mainForm = MelroliaMainWindow.CreateForSession(ThisForm);
            // Closing the main window later closes this hidden login form through
            // MainWindow_FormClosed.
            mainForm.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainWindow_FormClosed);
            // The hide callback is registered before Show so it is attached before the main window
            // appears.
            NativeWindowHelper.RunWhenShown(mainForm, new Action(CloseLoginAndShowMain));
            mainForm.Show();
          }
          catch (Exception ex)
          {
            string openMainToken = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Ui, nameof(BgwLogin_RunWorkerCompleted), ThisForm, ThisForm, "فتح الشاشة الرئيسية");
            MelroliaErrorHandling.PresentToUser(xClsMain, "فتح الشاشة الرئيسية", openMainToken, MelroliaErrorSeverity.Error, showDetails: true);
          }
          break;
        case 1:
          xClsMain.ShowErrorAlert("تعذر الاتصال بقاعدة البيانات");
          return;
        case 6:
          xClsMain.ShowValidationAlert("لم يتم تعيين دور صلاحيات لهذا المستخدم");
          return;
        case 2:
          MelroliaErrorHandling.PresentToUser(xClsMain, "تسجيل الدخول", _lastLoginErrorToken, MelroliaErrorSeverity.Error, showDetails: false);
          return;
        case 3:
          xClsMain.ShowValidationAlert("كلمة السر غير صحيحة");
          SystemSounds.Hand.Play();
          // Wrong password: sound, shake and select the text so the user can retype at once.
          ShakeWindow();
          TxtUserPass.SelectAll();
          TxtUserPass.Focus();
          return;
        case 5:
          // The user vanished since the list was loaded, so the selection is cleared and the tiles
          // are rebuilt from the database.
          xUser.UserName = string.Empty;
          TxtUserPass.Text = string.Empty;
          xClsMain.ShowValidationAlert("المستخدم غير موجود");
          ConfigureUserAvatars();
          return;
        case 4:
          xClsMain.ShowValidationAlert("هذا المستخدم غير مفعّل");
          return;
        case 7:
          xClsMain.ShowValidationAlert(string.IsNullOrWhiteSpace(_lastLoginValidationMessage) ? "تعذر تسجيل الدخول" : _lastLoginValidationMessage);
          break;
        default:
          return;
      }
    }

    /// <summary>
    /// Six jumps of 15 ms, each offset by -5 to 4 px on both axes from the saved location, then
    /// back to it. async void, so errors are reported here rather than to a caller.
    /// </summary>
    private async void ShakeWindow()
    {
      try
      {
        Point original = Location;
        var random = new Random();
        for (int i = 0; i < 6; i++)
        {
          int dx = random.Next(-5, 5);
          int dy = random.Next(-5, 5);
          Location = new Point(original.X + dx, original.Y + dy);
          await Task.Delay(15);
        }
        Location = original;
      }
      catch (Exception ex)
      {
        MelroliaUiGuard.Report(ex, nameof(ShakeWindow), "تسجيل الدخول", null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
      }
    }

    /// <summary>
    /// Writes an audit warning with the user name, attempt count against 5 and machine name. Any
    /// failure writing it is swallowed so it does not affect the login screen.
    /// </summary>
    private static void RecordLoginFailure(string userName, int attempts, bool locked)
    {
      try
      {
        new SystemRecord().Insert(
          locked ? "قفل الحساب" : "محاولة دخول فاشلة",
          "المستخدم: " + userName + " - المحاولة " + attempts.ToString() + " من " + 5.ToString() + " - الجهاز: " + Environment.MachineName,
          SystemRecord.RecordLevel.Warning,
          locked ? "قفل تسجيل الدخول" : "فشل تسجيل الدخول",
          "تسجيل الدخول",
          userName,
          null,
          null,
          null,
          default(DateTime?),
          null);
      }
      catch (Exception)
      {
      }
    }

    private void FrmLogin_Load(object? sender, EventArgs e)
    {
      try
      {
        LblTitle.Text = GetTimeGreeting();
        if (LblFooterHint != null)
          LblFooterHint.Text = "جاري تحميل المستخدمين...";
        // Deferred with BeginInvoke so the connection check and any settings dialog run after Load
        // finishes.
        BeginInvoke(new Action(CheckConnectionAndLoadUi));
      }
      catch (Exception ex)
      {
        string loadToken = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Ui, nameof(FrmLogin_Load), ThisForm, ThisForm, "تهيئة نموذج الدخول");
        MelroliaErrorHandling.PresentToUser(xClsMain, "تهيئة نموذج الدخول", loadToken, MelroliaErrorSeverity.Error, showDetails: true);
      }
    }

    private void CheckConnectionAndLoadUi()
    {
      try
      {
        // Without a connection the user must fix settings; cancelling the dialog closes the login
        // form.
        if (!xUser.xClsDb.CheckConn())
        {
          if (!ShowDatabaseSettingsDialog(this))
          {
            Close();
            return;
          }
        }

        // The avatar build is scheduled through the UI performance helper with the form as its
        // owner.
        MelroliaUiPerformanceHelper.RunDelayed(this, nameof(FrmLogin), ApplyDeferredLoginUi, 20, 60);
      }
      catch (Exception ex)
      {
        string loadDbToken = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Ui, nameof(CheckConnectionAndLoadUi), ThisForm, ThisForm, "تحميل نموذج الدخول");
        MelroliaErrorHandling.PresentToUser(xClsMain, "تحميل نموذج الدخول", loadDbToken, MelroliaErrorSeverity.Error, showDetails: true);
      }
    }

    private void ApplyDeferredLoginUi()
    {
      // ConfigureUserAvatars returns at its first await, so this scope covers only the start of
      // the load, not the database query.
      using (MelroliaPerformanceScope.BeginAlways("تحميل الصور وملخص موقع الدخول"))
      {
        ConfigureUserAvatars();
      }
      // The loading message is replaced right away, even while the tiles are still being fetched.
      if (LblFooterHint != null)
        LblFooterHint.Text = _defaultFooterHint;
      RefocusPasswordField();
    }

    private void FrmLogin_Shown(object? sender, EventArgs e)
    {
      RefocusPasswordField();
    }

    private void FrmLogin_Activated(object? sender, EventArgs e)
    {
      RefocusPasswordField();
    }

    /// <summary>
    /// The timer is not in the components container, so it is stopped and disposed here; the start
    /// and stop helpers tolerate its disposal.
    /// </summary>
    private void FrmLogin_FormClosed(object? sender, System.Windows.Forms.FormClosedEventArgs e)
    {
      _loginHintTimer.Stop();
      _loginHintTimer.Dispose();
    }

    private void LnkForgotPassword_Click(object? sender, EventArgs e)
    {
      ShowForgotPasswordDialog();
    }

    /// <summary>
    /// Runs on a pool thread and uses its own User instance, not xUser. Each row yields a 90 px
    /// circular thumbnail; a missing avatar_image column, empty bytes or an image that fails to
    /// decode falls back to the default user picture.
    /// </summary>
    private List<LoginUserItem> LoadAvatarsFromDb()
    {
      var items = new List<LoginUserItem>();
      var users = new User();
      users.Data_Get();
      if (users.Dt_Get == null)
        return items;

      foreach (DataRow row in users.Dt_Get.Rows)
      {
        string userName = Convert.ToString(row["user_name"]);
        Image? thumb = null;

        var bytes = row.Table.Columns.Contains("avatar_image") ? row["avatar_image"] as byte[] : null;
        if (bytes != null && bytes.Length > 0)
        {
          try
          {
            using var raw = ByteArrayToImage(bytes);
            thumb = ResizeImage(raw, 90);
          }
          catch (Exception)
          {
            thumb = null;
          }
        }

        if (thumb == null)
          thumb = ResizeImage(ImageResources.User100px, 90);

        items.Add(new LoginUserItem { UserName = userName, Avatar = thumb });
      }

      return items;
    }

    private void LoginHintTimer_Tick(object? sender, EventArgs e)
    {
      UpdateLoginProgressHint();
    }

    /// <summary>
    /// Second focus pass queued by RefocusPasswordField; it checks disposal again because the form
    /// may have closed in between.
    /// </summary>
    private void ApplyPasswordFocus()
    {
      if (IsDisposed || Disposing) return;
      ActiveControl = TxtUserPass;
      TxtUserPass.Select();
      TxtUserPass.Focus();
    }

    private void MainWindow_FormClosed(object? sender, System.Windows.Forms.FormClosedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Hides instead of closing; MainWindow_FormClosed closes this form when the main window
    /// closes.
    /// </summary>
    private void CloseLoginAndShowMain()
    {
      if (IsDisposed)
        return;

      Hide();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout: a title panel with version and close button, greeting and subtitle
    /// labels, the user tile flow panel, and a bottom strip whose three-column table puts the
    /// password box between two 210 px label panels, above the footer hint. The bar items for
    /// connection settings and activation are created with Visibility set to Never.
    /// </summary>
    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      var resources = new ComponentResourceManager(typeof(FrmLogin));
      PnlMain = new PanelControl();
      PnlOp = new PanelControl();
      Flp = new FlowLayoutPanel();
      LblSubTitle = new LabelControl();
      LblTitle = new LabelControl();
      PnlTitle = new PanelControl();
      LblVersion = new LabelControl();
      BtnClose = new SimpleButton();
      PnlMsg = new PanelControl();
      tblMsg = new TableLayoutPanel();
      PnlLeft = new PanelControl();
      labelControl2 = new LabelControl();
      TxtUserPass = new ButtonEdit();
      PnlRight = new PanelControl();
      labelControl1 = new LabelControl();
      PnlFooterHint = new PanelControl();
      LblFooterHint = new LabelControl();
      barManager1 = new BarManager(components);
      barDockControlTop = new BarDockControl();
      barDockControlBottom = new BarDockControl();
      barDockControlLeft = new BarDockControl();
      barDockControlRight = new BarDockControl();
      BtnExit = new BarButtonItem();
      skinDropDownButtonItem1 = new SkinDropDownButtonItem();
      skinDropDownButtonItem2 = new SkinDropDownButtonItem();
      barEditItem1 = new BarEditItem();
      repositoryItemHypertextLabel1 = new RepositoryItemHypertextLabel();
      btnConn = new BarButtonItem();
      BtnActivation = new BarButtonItem();
      bar2 = new Bar();
      ((ISupportInitialize)PnlMain).BeginInit();
      PnlMain.SuspendLayout();
      ((ISupportInitialize)PnlOp).BeginInit();
      PnlOp.SuspendLayout();
      ((ISupportInitialize)PnlTitle).BeginInit();
      PnlTitle.SuspendLayout();
      ((ISupportInitialize)PnlMsg).BeginInit();
      PnlMsg.SuspendLayout();
      tblMsg.SuspendLayout();
      ((ISupportInitialize)PnlLeft).BeginInit();
      PnlLeft.SuspendLayout();
      ((ISupportInitialize)TxtUserPass.Properties).BeginInit();
      ((ISupportInitialize)PnlRight).BeginInit();
      PnlRight.SuspendLayout();
      ((ISupportInitialize)PnlFooterHint).BeginInit();
      PnlFooterHint.SuspendLayout();
      ((ISupportInitialize)barManager1).BeginInit();
      ((ISupportInitialize)repositoryItemHypertextLabel1).BeginInit();
      SuspendLayout();
      // 
      // PnlMain
      // 
      PnlMain.Appearance.BackColor = Color.White;
      PnlMain.Appearance.Options.UseBackColor = true;
      PnlMain.BorderStyle = BorderStyles.NoBorder;
      PnlMain.Controls.Add(PnlOp);
      PnlMain.Controls.Add(PnlMsg);
      PnlMain.Dock = DockStyle.Fill;
      PnlMain.Location = new Point(0, 0);
      PnlMain.Margin = new Padding(4, 3, 4, 3);
      PnlMain.Name = "PnlMain";
      PnlMain.Padding = new Padding(8, 8, 8, 0);
      PnlMain.Size = new Size(821, 440);
      PnlMain.TabIndex = 0;
      // 
      // PnlOp
      // 
      PnlOp.Appearance.BackColor = Color.White;
      PnlOp.Appearance.Options.UseBackColor = true;
      PnlOp.BorderStyle = BorderStyles.NoBorder;
      PnlOp.Controls.Add(Flp);
      PnlOp.Controls.Add(LblSubTitle);
      PnlOp.Controls.Add(LblTitle);
      PnlOp.Controls.Add(PnlTitle);
      PnlOp.Dock = DockStyle.Fill;
      PnlOp.Location = new Point(8, 8);
      PnlOp.Margin = new Padding(4, 3, 4, 3);
      PnlOp.Name = "PnlOp";
      PnlOp.Padding = new Padding(0, 0, 0, 10);
      PnlOp.Size = new Size(805, 335);
      PnlOp.TabIndex = 2;
      // 
      // Flp
      // 
      Flp.AutoScroll = true;
      Flp.BackColor = Color.White;
      Flp.Dock = DockStyle.Fill;
      Flp.Location = new Point(0, 121);
      Flp.Margin = new Padding(4, 3, 4, 3);
      Flp.Name = "Flp";
      Flp.Padding = new Padding(10, 8, 10, 10);
      Flp.RightToLeft = RightToLeft.Yes;
      Flp.Size = new Size(805, 204);
      Flp.TabIndex = 4;
      // 
      // LblSubTitle
      // 
      LblSubTitle.Appearance.Font = new Font("Segoe UI", 9.5F);
      LblSubTitle.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
      LblSubTitle.Appearance.Options.UseFont = true;
      LblSubTitle.Appearance.Options.UseForeColor = true;
      LblSubTitle.Appearance.Options.UseTextOptions = true;
      LblSubTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
      LblSubTitle.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
      LblSubTitle.AutoSizeMode = LabelAutoSizeMode.None;
      LblSubTitle.Dock = DockStyle.Top;
      LblSubTitle.Location = new Point(0, 79);
      LblSubTitle.Margin = new Padding(4, 3, 4, 3);
      LblSubTitle.Name = "LblSubTitle";
      LblSubTitle.Padding = new Padding(16, 0, 16, 8);
      LblSubTitle.Size = new Size(805, 42);
      LblSubTitle.TabIndex = 6;
      LblSubTitle.Text = "تسجيل الدخول إلى النظام";
      // 
      // LblTitle
      // 
      LblTitle.Appearance.BackColor = Color.Transparent;
      LblTitle.Appearance.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
      LblTitle.Appearance.ForeColor = Color.FromArgb(31, 41, 55);
      LblTitle.Appearance.Options.UseBackColor = true;
      LblTitle.Appearance.Options.UseFont = true;
      LblTitle.Appearance.Options.UseForeColor = true;
      LblTitle.Appearance.Options.UseTextOptions = true;
      LblTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
      LblTitle.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
      LblTitle.AutoSizeMode = LabelAutoSizeMode.None;
      LblTitle.Dock = DockStyle.Top;
      LblTitle.Location = new Point(0, 44);
      LblTitle.Margin = new Padding(4, 3, 4, 3);
      LblTitle.Name = "LblTitle";
      LblTitle.Padding = new Padding(16, 6, 16, 0);
      LblTitle.Size = new Size(805, 35);
      LblTitle.TabIndex = 5;
      LblTitle.Text = "مرحباً";
      // 
      // PnlTitle
      // 
      PnlTitle.Appearance.BackColor = Color.FromArgb(248, 250, 252);
      PnlTitle.Appearance.Options.UseBackColor = true;
      PnlTitle.BorderStyle = BorderStyles.NoBorder;
      PnlTitle.Controls.Add(LblVersion);
      PnlTitle.Controls.Add(BtnClose);
      PnlTitle.Dock = DockStyle.Top;
      PnlTitle.Location = new Point(0, 0);
      PnlTitle.Margin = new Padding(4, 3, 4, 3);
      PnlTitle.Name = "PnlTitle";
      PnlTitle.Size = new Size(805, 44);
      PnlTitle.TabIndex = 7;
      // 
      // LblVersion
      // 
      LblVersion.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
      LblVersion.Appearance.ForeColor = Color.FromArgb(75, 85, 99);
      LblVersion.Appearance.Options.UseFont = true;
      LblVersion.Appearance.Options.UseForeColor = true;
      LblVersion.Appearance.Options.UseTextOptions = true;
      LblVersion.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
      LblVersion.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
      LblVersion.AutoSizeMode = LabelAutoSizeMode.None;
      LblVersion.Dock = DockStyle.Left;
      LblVersion.Location = new Point(0, 0);
      LblVersion.Name = "LblVersion";
      LblVersion.Padding = new Padding(16, 0, 0, 0);
      LblVersion.Size = new Size(250, 44);
      LblVersion.TabIndex = 1;
      LblVersion.Text = "الإصدار";
      // 
      // BtnClose
      // 
      BtnClose.Appearance.BackColor = Color.White;
      BtnClose.Appearance.BorderColor = Color.FromArgb(229, 231, 235);
      BtnClose.Appearance.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
      BtnClose.Appearance.ForeColor = Color.FromArgb(31, 41, 55);
      BtnClose.Appearance.Options.UseBackColor = true;
      BtnClose.Appearance.Options.UseBorderColor = true;
      BtnClose.Appearance.Options.UseFont = true;
      BtnClose.Appearance.Options.UseForeColor = true;
      BtnClose.Cursor = System.Windows.Forms.Cursors.Hand;
      BtnClose.Dock = DockStyle.Right;
      BtnClose.Location = new Point(751, 0);
      BtnClose.Margin = new Padding(4, 3, 4, 3);
      BtnClose.Name = "BtnClose";
      BtnClose.PaintStyle = PaintStyles.Light;
      BtnClose.Size = new Size(54, 44);
      BtnClose.TabIndex = 0;
      BtnClose.Text = "✕";
      BtnClose.Click += new EventHandler(this.BtnClose_Click);
      // 
      // PnlMsg
      // 
      PnlMsg.Appearance.BackColor = Color.White;
      PnlMsg.Appearance.Options.UseBackColor = true;
      PnlMsg.BorderStyle = BorderStyles.NoBorder;
      PnlMsg.Controls.Add(tblMsg);
      PnlMsg.Controls.Add(PnlFooterHint);
      PnlMsg.Dock = DockStyle.Bottom;
      PnlMsg.Location = new Point(8, 343);
      PnlMsg.Margin = new Padding(4, 3, 4, 3);
      PnlMsg.Name = "PnlMsg";
      PnlMsg.Padding = new Padding(0, 8, 0, 8);
      PnlMsg.Size = new Size(805, 97);
      PnlMsg.TabIndex = 1;
      // 
      // tblMsg
      // 
      tblMsg.ColumnCount = 3;
      tblMsg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210F));
      tblMsg.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      tblMsg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210F));
      tblMsg.Controls.Add(PnlLeft, 0, 0);
      tblMsg.Controls.Add(TxtUserPass, 1, 0);
      tblMsg.Controls.Add(PnlRight, 2, 0);
      tblMsg.Dock = DockStyle.Fill;
      tblMsg.Location = new Point(0, 8);
      tblMsg.Margin = new Padding(4, 3, 4, 3);
      tblMsg.Name = "tblMsg";
      tblMsg.RowCount = 1;
      tblMsg.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      tblMsg.Size = new Size(805, 49);
      tblMsg.TabIndex = 0;
      // 
      // PnlLeft
      // 
      PnlLeft.Appearance.BackColor = Color.Transparent;
      PnlLeft.Appearance.Options.UseBackColor = true;
      PnlLeft.BorderStyle = BorderStyles.NoBorder;
      PnlLeft.Controls.Add(labelControl2);
      PnlLeft.Dock = DockStyle.Fill;
      PnlLeft.Location = new Point(599, 3);
      PnlLeft.Margin = new Padding(4, 3, 4, 3);
      PnlLeft.Name = "PnlLeft";
      PnlLeft.Size = new Size(202, 43);
      PnlLeft.TabIndex = 88;
      // 
      // labelControl2
      // 
      labelControl2.Appearance.BackColor = Color.Transparent;
      labelControl2.Appearance.Font = new Font("Segoe UI", 9.25F);
      labelControl2.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
      labelControl2.Appearance.Options.UseBackColor = true;
      labelControl2.Appearance.Options.UseFont = true;
      labelControl2.Appearance.Options.UseForeColor = true;
      labelControl2.Appearance.Options.UseTextOptions = true;
      labelControl2.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
      labelControl2.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
      labelControl2.AutoSizeMode = LabelAutoSizeMode.None;
      labelControl2.BorderStyle = BorderStyles.NoBorder;
      labelControl2.Dock = DockStyle.Fill;
      labelControl2.Location = new Point(0, 0);
      labelControl2.Margin = new Padding(4, 3, 4, 3);
      labelControl2.Name = "labelControl2";
      labelControl2.Padding = new Padding(8, 0, 0, 0);
      labelControl2.Size = new Size(202, 43);
      labelControl2.TabIndex = 1;
      labelControl2.Text = "كلمة السر";
      // 
      // TxtUserPass
      // 
      TxtUserPass.Dock = DockStyle.Fill;
      TxtUserPass.EditValue = UiStrings.EmptyValueText();
      TxtUserPass.Location = new Point(214, 3);
      TxtUserPass.Margin = new Padding(4, 3, 4, 3);
      TxtUserPass.Name = "TxtUserPass";
      TxtUserPass.Properties.Appearance.BackColor = Color.White;
      TxtUserPass.Properties.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
      TxtUserPass.Properties.Appearance.Options.UseBackColor = true;
      TxtUserPass.Properties.Appearance.Options.UseFont = true;
      TxtUserPass.Properties.Appearance.Options.UseTextOptions = true;
      TxtUserPass.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
      TxtUserPass.Properties.AutoHeight = false;
      TxtUserPass.Properties.BorderStyle = BorderStyles.Simple;
      TxtUserPass.Properties.Buttons.AddRange(new EditorButton[]
      {
        new EditorButton(ButtonPredefines.Glyph),
        new EditorButton(ButtonPredefines.Glyph)
      });
      TxtUserPass.Properties.NullValuePrompt = "******";
      TxtUserPass.Properties.Padding = new Padding(10, 0, 10, 0);
      TxtUserPass.RightToLeft = RightToLeft.No;
      TxtUserPass.Size = new Size(377, 43);
      TxtUserPass.TabIndex = 86;
      // 
      // PnlRight
      // 
      PnlRight.Appearance.BackColor = Color.Transparent;
      PnlRight.Appearance.Options.UseBackColor = true;
      PnlRight.BorderStyle = BorderStyles.NoBorder;
      PnlRight.Controls.Add(labelControl1);
      PnlRight.Dock = DockStyle.Fill;
      PnlRight.Location = new Point(4, 3);
      PnlRight.Margin = new Padding(4, 3, 4, 3);
      PnlRight.Name = "PnlRight";
      PnlRight.Size = new Size(202, 43);
      PnlRight.TabIndex = 87;
      // 
      // labelControl1
      // 
      labelControl1.Appearance.BackColor = Color.Transparent;
      labelControl1.Appearance.Font = new Font("Segoe UI", 9.25F);
      labelControl1.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
      labelControl1.Appearance.Options.UseBackColor = true;
      labelControl1.Appearance.Options.UseFont = true;
      labelControl1.Appearance.Options.UseForeColor = true;
      labelControl1.Appearance.Options.UseTextOptions = true;
      labelControl1.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
      labelControl1.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
      labelControl1.AutoSizeMode = LabelAutoSizeMode.None;
      labelControl1.BorderStyle = BorderStyles.NoBorder;
      labelControl1.Dock = DockStyle.Fill;
      labelControl1.Location = new Point(0, 0);
      labelControl1.Margin = new Padding(4, 3, 4, 3);
      labelControl1.Name = "labelControl1";
      labelControl1.Padding = new Padding(0, 0, 8, 0);
      labelControl1.Size = new Size(202, 43);
      labelControl1.TabIndex = 0;
      labelControl1.Text = "تسجيل دخول مستخدم النظام";
      // 
      // PnlFooterHint
      // 
      PnlFooterHint.Appearance.BackColor = Color.FromArgb(248, 250, 252);
      PnlFooterHint.Appearance.Options.UseBackColor = true;
      PnlFooterHint.BorderStyle = BorderStyles.NoBorder;
      PnlFooterHint.Controls.Add(LblFooterHint);
      PnlFooterHint.Dock = DockStyle.Bottom;
      PnlFooterHint.Location = new Point(0, 57);
      PnlFooterHint.Name = "PnlFooterHint";
      PnlFooterHint.Padding = new Padding(12, 0, 12, 0);
      PnlFooterHint.Size = new Size(805, 32);
      PnlFooterHint.TabIndex = 1;
      // 
      // LblFooterHint
      // 
      LblFooterHint.Appearance.Font = new Font("Segoe UI", 9F);
      LblFooterHint.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
      LblFooterHint.Appearance.Options.UseFont = true;
      LblFooterHint.Appearance.Options.UseForeColor = true;
      LblFooterHint.Appearance.Options.UseTextOptions = true;
      LblFooterHint.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
      LblFooterHint.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
      LblFooterHint.AutoSizeMode = LabelAutoSizeMode.None;
      LblFooterHint.Dock = DockStyle.Fill;
      LblFooterHint.Location = new Point(12, 0);
      LblFooterHint.Name = "LblFooterHint";
      LblFooterHint.Size = new Size(781, 32);
      LblFooterHint.TabIndex = 0;
      LblFooterHint.Text = "أدخل كلمة السر للمستخدم المحدد";
      // 
      // barManager1
      // 
      barManager1.DockControls.Add(barDockControlTop);
      barManager1.DockControls.Add(barDockControlBottom);
      barManager1.DockControls.Add(barDockControlLeft);
      barManager1.DockControls.Add(barDockControlRight);
      barManager1.Form = this;
      barManager1.Items.AddRange(new BarItem[]
      {
        BtnExit,
        skinDropDownButtonItem1,
        skinDropDownButtonItem2,
        barEditItem1,
        btnConn,
        BtnActivation
      });
      barManager1.MaxItemId = 6;
      barManager1.RepositoryItems.AddRange(new RepositoryItem[] { repositoryItemHypertextLabel1 });
      // 
      // barDockControlTop
      // 
      barDockControlTop.CausesValidation = false;
      barDockControlTop.Dock = DockStyle.Top;
      barDockControlTop.Location = new Point(0, 0);
      barDockControlTop.Manager = barManager1;
      barDockControlTop.Margin = new Padding(4, 3, 4, 3);
      barDockControlTop.Size = new Size(821, 0);
      // 
      // barDockControlBottom
      // 
      barDockControlBottom.CausesValidation = false;
      barDockControlBottom.Dock = DockStyle.Bottom;
      barDockControlBottom.Location = new Point(0, 440);
      barDockControlBottom.Manager = barManager1;
      barDockControlBottom.Margin = new Padding(4, 3, 4, 3);
      barDockControlBottom.Size = new Size(821, 0);
      // 
      // barDockControlLeft
      // 
      barDockControlLeft.CausesValidation = false;
      barDockControlLeft.Dock = DockStyle.Left;
      barDockControlLeft.Location = new Point(0, 0);
      barDockControlLeft.Manager = barManager1;
      barDockControlLeft.Margin = new Padding(4, 3, 4, 3);
      barDockControlLeft.Size = new Size(0, 440);
      // 
      // barDockControlRight
      // 
      barDockControlRight.CausesValidation = false;
      barDockControlRight.Dock = DockStyle.Right;
      barDockControlRight.Location = new Point(821, 0);
      barDockControlRight.Manager = barManager1;
      barDockControlRight.Margin = new Padding(4, 3, 4, 3);
      barDockControlRight.Size = new Size(0, 440);
      // 
      // BtnExit
      // 
      BtnExit.Caption = "خروج";
      BtnExit.Id = 0;
      BtnExit.ImageOptions.SvgImage = (DevExpress.Utils.Svg.SvgImage)resources.GetObject("BtnExit.ImageOptions.SvgImage");
      BtnExit.Name = "BtnExit";
      // 
      // skinDropDownButtonItem1
      // 
      skinDropDownButtonItem1.Id = 1;
      skinDropDownButtonItem1.Name = "skinDropDownButtonItem1";
      // 
      // skinDropDownButtonItem2
      // 
      skinDropDownButtonItem2.Id = 2;
      skinDropDownButtonItem2.Name = "skinDropDownButtonItem2";
      skinDropDownButtonItem2.Visibility = BarItemVisibility.Never;
      // 
      // barEditItem1
      // 
      barEditItem1.Caption = "barEditItem1";
      barEditItem1.Edit = repositoryItemHypertextLabel1;
      barEditItem1.Id = 3;
      barEditItem1.Name = "barEditItem1";
      // 
      // repositoryItemHypertextLabel1
      // 
      repositoryItemHypertextLabel1.Name = "repositoryItemHypertextLabel1";
      repositoryItemHypertextLabel1.NullText = "إعدادات";
      // 
      // btnConn
      // 
      btnConn.Caption = "إعدادات الاتصال";
      btnConn.Id = 4;
      btnConn.ImageOptions.SvgImage = (DevExpress.Utils.Svg.SvgImage)resources.GetObject("btnConn.ImageOptions.SvgImage");
      btnConn.Name = "btnConn";
      btnConn.Visibility = BarItemVisibility.Never;
      btnConn.ItemClick += new ItemClickEventHandler(this.BtnConn_ItemClick);
      // 
      // BtnActivation
      // 
      BtnActivation.Caption = "التفعيل";
      BtnActivation.Id = 5;
      BtnActivation.ImageOptions.SvgImage = (DevExpress.Utils.Svg.SvgImage)resources.GetObject("BtnActivation.ImageOptions.SvgImage");
      BtnActivation.Name = "BtnActivation";
      BtnActivation.Visibility = BarItemVisibility.Never;
      BtnActivation.ItemClick += new ItemClickEventHandler(this.BtnActivation_ItemClick);
      // 
      // bar2
      // 
      bar2.BarName = "Tools";
      bar2.DockCol = 0;
      bar2.DockStyle = BarDockStyle.Top;
      bar2.LinksPersistInfo.AddRange(new LinkPersistInfo[] { new LinkPersistInfo(BtnExit) });
      bar2.Text = "Tools";
      // 
      // FrmLogin
      // 
      AccessibleName = UiStrings.EmptyValueText();
      Appearance.BackColor = Color.White;
      Appearance.ForeColor = Color.FromArgb(31, 41, 55);
      Appearance.Options.UseBackColor = true;
      Appearance.Options.UseForeColor = true;
      ClientSize = new Size(821, 440);
      ControlBox = false;
      Controls.Add(PnlMain);
      Controls.Add(barDockControlLeft);
      Controls.Add(barDockControlRight);
      Controls.Add(barDockControlBottom);
      Controls.Add(barDockControlTop);
      DoubleBuffered = true;
      FormBorderStyle = FormBorderStyle.None;
      IconOptions.SvgImage = (DevExpress.Utils.Svg.SvgImage)resources.GetObject("$this.IconOptions.SvgImage");
      KeyPreview = true;
      Margin = new Padding(4, 3, 4, 3);
      MaximizeBox = false;
      MinimizeBox = false;
      Name = ThisForm;
      RightToLeft = RightToLeft.Yes;
      StartPosition = FormStartPosition.CenterScreen;
      Text = "تسجيل الدخول";
      ((ISupportInitialize)PnlMain).EndInit();
      PnlMain.ResumeLayout(false);
      ((ISupportInitialize)PnlOp).EndInit();
      PnlOp.ResumeLayout(false);
      ((ISupportInitialize)PnlTitle).EndInit();
      PnlTitle.ResumeLayout(false);
      ((ISupportInitialize)PnlMsg).EndInit();
      PnlMsg.ResumeLayout(false);
      tblMsg.ResumeLayout(false);
      ((ISupportInitialize)PnlLeft).EndInit();
      PnlLeft.ResumeLayout(false);
      ((ISupportInitialize)TxtUserPass.Properties).EndInit();
      ((ISupportInitialize)PnlRight).EndInit();
      PnlRight.ResumeLayout(false);
      ((ISupportInitialize)PnlFooterHint).EndInit();
      PnlFooterHint.ResumeLayout(false);
      ((ISupportInitialize)barManager1).EndInit();
      ((ISupportInitialize)repositoryItemHypertextLabel1).EndInit();
      ResumeLayout(false);
      PerformLayout();
    }

    /// <summary>
    /// Carries one user's name and thumbnail from the pool thread to the UI thread; once added to a
    /// tile, the thumbnail belongs to its PictureBox.
    /// </summary>
    private sealed class LoginUserItem
    {
      public string UserName { get; set; }

      public Image? Avatar { get; set; }
    }
  }
}
