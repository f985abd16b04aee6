/*
 * Shows the machine id reported by LicenseManager2 and accepts a license as a chosen JSON file or
 * as pasted text. Either way the text goes to LicenseManager2.ActivateLicense, and the license
 * status is then redrawn. The visible UI is an ActivationWpfSurface hosted in an ElementHost. Its
 * request events call the same click handlers the designer-built DevExpress buttons use, so both
 * routes share one copy, import, save and close flow. Known license failures become Persian
 * guidance messages through MapLicenseExceptionToUserMessage, other errors are logged with a
 * correlation id, and RefreshStatusAndPaths pushes GetLicenseInfo's data into the surface.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using App;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Activation
{
    /// <summary>
    /// فرم فعال‌سازی برنامه.
    /// MachineId را نمایش می‌دهد (read-only)؛ فایل یا متن لایسنس را می‌پذیرد و ذخیره می‌کند.
    /// UI فعال‌سازی WPF است تا حتی قبل از فعال‌شدن برنامه، ظاهر دیزاین‌شده و یکپارچه داشته باشد.
    /// </summary>
    public class FrmActivation : XtraForm
    {
        /// <summary>
        /// Hosts the WPF surface inside this WinForms form. It is released and nulled in
        /// FrmActivation_FormClosed, not in Dispose.
        /// </summary>
        private ElementHost _host;
        /// <summary>
        /// The WPF surface that is actually shown. It supplies MachineId and LicenseJson and
        /// receives status and toast calls; every use goes through ?. so handlers do nothing to it
        /// when it is absent.
        /// </summary>
        private ActivationWpfSurface _surface;
        /// <summary>
        /// Designer component container; Dispose releases it, and it is the only thing Dispose
        /// releases explicitly.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private PanelControl pnlHeader;
        private LabelControl lblTitle;
        private LabelControl lblSub;
        private PanelControl pnlBody;
        private TextEdit txtMachineId;
        private SimpleButton btnCopyId;
        private LabelControl lblStatus;
        private LabelControl lblExpires;
        private LabelControl lblDbMode;
        private SimpleButton btnImport;
        private SimpleButton btnOpenFolder;
        private GroupControl grpPaste;
        private MemoEdit txtPasteJson;
        private SimpleButton btnSaveJson;
        private SimpleButton btnClose;

        /// <summary>
        /// Order matters: the designer controls are built first, then InitializeWpfUi sets the
        /// final sizes over the designer's 780x540 and adds the host. Machine id and status are
        /// filled later, in the Load handler.
        /// </summary>
        public FrmActivation()
        {
            InitializeComponent();
            InitializeWpfUi();
            Load += Form_Load;
            WireBackupEvents();
        }

        private void InitializeWpfUi()
        {
            SuspendLayout();
            FormKit.ClearDisposingWithForm(this, this);

            // ظاهر به‌طور کامل داخل WPF ساخته می‌شود.
            ClientSize = new System.Drawing.Size(960, 700);
            MinimumSize = new System.Drawing.Size(900, 640);
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            // Each surface request calls the matching click handler with this form as sender, so
            // WPF actions and designer buttons run identical logic.
            _surface = new ActivationWpfSurface();
            _surface.CopyMachineIdRequested += () => BtnCopyId_Click(this, EventArgs.Empty);
            _surface.ImportRequested += () => BtnImport_Click(this, EventArgs.Empty);
            _surface.SaveJsonRequested += () => BtnSaveJson_Click(this, EventArgs.Empty);
            _surface.OpenFolderRequested += () => BtnOpenFolder_Click(this, EventArgs.Empty);
            _surface.CloseRequested += () => Close();

            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
            // Host cleanup is tied to FormClosed rather than to Dispose.
            FormClosed += FrmActivation_FormClosed;
            ResumeLayout(false);
        }

        /// <summary>
        /// Hides the surface's open-folder action. It runs from the constructor and again on Load,
        /// after the surface has been filled.
        /// </summary>
        private void WireBackupEvents()
        {
            _surface?.SetOpenFolderVisible(false);
        }

        /// <summary>
        /// Used for expected, user-correctable failures. Unlike LogAndShowException, nothing is
        /// logged here and only a warning box is shown.
        /// </summary>
        private void ShowValidationMessage(string message, string caption, RalveDor.Models.DaqiqErrorCategory category = RalveDor.Models.DaqiqErrorCategory.Validation)
        {
            MessageBox.Show(
                message,
                "سرویس آنلاین",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Logs with Error severity and this form's name as the source, then shows the friendly
        /// text with the returned correlationId and details hidden, so what the user reports
        /// matches the log entry.
        /// </summary>
        private void LogAndShowException(Exception exception, string caption, string friendly, RalveDor.Models.DaqiqErrorCategory category = RalveDor.Models.DaqiqErrorCategory.Security)
        {
            var correlationId = RalveDor.Models.DaqiqErrorHandling.LogException(exception, category, caption, nameof(FrmActivation), null, friendly, null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
            RalveDor.Models.DaqiqErrorHandling.PresentToUser(RalveDor.Classes.ClsMain.Instance, friendly, correlationId, RalveDor.Models.DaqiqErrorSeverity.Error, showDetails: false);
        }

        /// <summary>
        /// Any clipboard or surface failure is logged and shown under the Ui category instead of
        /// escaping the handler.
        /// </summary>
        private void BtnCopyId_Click(object sender, EventArgs e)
        {
            try
            {
                Clipboard.SetText(_surface?.MachineId ?? string.Empty);
                _surface?.ShowToast("کد دستگاه در حافظه موقت کپی شد.", true);
            }
            catch (Exception ex)
            {
                this.LogAndShowException(ex, "کپی کد دستگاه", "کپی کد دستگاه با خطا مواجه شد.", RalveDor.Models.DaqiqErrorCategory.Ui);
            }
        }

        /// <summary>
        /// Only shows an informational message that points the user to the file or paste route; no
        /// folder is opened.
        /// </summary>
        private void BtnOpenFolder_Click(object sender, EventArgs e)
        {
            var message = "هم‌اکنون در مدل سهمیه، فعال‌سازی در همین دستگاه تنها با فایل لایسنس مدیریت می‌شود. لطفاً فایل JSON گرفته شده از فروشنده را انتخاب کنید یا در کادر بالا قرار دهید.";
            MessageBox.Show(
                message,
                "سرویس آنلاین",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// A null id from GetMachineIdSafe becomes an empty string. Any failure during load is
        /// logged and shown under the default Security category.
        /// </summary>
        private void Form_Load(object sender, EventArgs e)
        {
            try
            {
                if (_surface != null)
                {
                    _surface.MachineId = LicenseManager2.GetMachineIdSafe() ?? string.Empty;
                }

                WireBackupEvents();
                RefreshStatusAndPaths();
            }
            catch (Exception ex)
            {
                this.LogAndShowException(ex, "بارگذاری فعال‌سازی", "بارگذاری فرم فعال‌سازی با خطا مواجه شد.");
            }
        }

        /// <summary>
        /// Cancelling the dialog returns with nothing changed. Otherwise the file is read as UTF-8
        /// and its whole text goes to ActivateLicense.
        /// </summary>
        private void BtnImport_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog
            {
                Filter = "فایل لایسنس (*.json)|*.json|همه فایل‌ها (*.*)|*.*"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    var json = File.ReadAllText(dialog.FileName, Encoding.UTF8);
                    LicenseManager2.ActivateLicense(json);
                    this.ShowInfo("فایل لایسنس با موفقیت ذخیره شد.");
                }
                catch (IOException ioEx)
                {
                    // Read failures get a file-path and access hint and skip the status refresh.
                    this.LogAndShowException(ioEx, "خواندن فایل لایسنس", "فایل لایسنس انتخاب شده قابل خواندن نیست. مسیر فایل یا دسترسی را بررسی کنید.", RalveDor.Models.DaqiqErrorCategory.Ui);
                }
                catch (UnauthorizedAccessException unauthorizedEx) when (!(unauthorizedEx is AccessDeniedException))
                {
                    // The filter lets AccessDeniedException pass to the general catch below, where
                    // its Reason is mapped to a specific message.
                    this.LogAndShowException(unauthorizedEx, "خواندن فایل لایسنس", "دسترسی به فایل لایسنس امکان‌پذیر نیست.", RalveDor.Models.DaqiqErrorCategory.Ui);
                }
                catch (Exception ex)
                {
                    // A non-null message marks a known license failure, shown as a warning
                    // followed by a status refresh. Null means unexpected: the error is logged
                    // with a correlation id and the status is left as it was.
                    var userMessage = this.MapLicenseExceptionToUserMessage(ex);
                    if (userMessage != null)
                    {
                        this.ShowValidationMessage(userMessage, "ذخیره فایل لایسنس");
                        this.RefreshStatusAndPaths();
                    }
                    else
                    {
                        this.LogAndShowException(ex, "ذخیره فایل لایسنس", "ذخیره فایل لایسنس با خطا مواجه شد.");
                    }
                }
            }
        }

        /// <summary>
        /// Same outcome handling as BtnImport_Click, but for pasted text. Trimming first means
        /// whitespace-only input gets the validation warning and never reaches ActivateLicense.
        /// </summary>
        private void BtnSaveJson_Click(object sender, EventArgs e)
        {
            try
            {
                var json = (_surface?.LicenseJson ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(json))
                {
                    this.ShowValidationMessage("لطفاً محتوای فایل lic.json را در کادر وارد کنید.", "ذخیره لایسنس");
                    return;
                }

                LicenseManager2.ActivateLicense(json);
                this.ShowInfo("لایسنس با موفقیت ذخیره شد.");
            }
            catch (Exception ex)
            {
                var userMessage = this.MapLicenseExceptionToUserMessage(ex);
                if (userMessage != null)
                {
                    this.ShowValidationMessage(userMessage, "ذخیره لایسنس");
                    this.RefreshStatusAndPaths();
                }
                else
                {
                    this.LogAndShowException(ex, "ذخیره لایسنس", "ذخیرهٔ لایسنس با خطا مواجه شد.");
                }
            }
        }

        /// <summary>
        /// FormatException is checked first. Otherwise only an AccessDeniedException whose Reason
        /// is listed below gets a message; any other exception or Reason returns null, which
        /// callers treat as unexpected.
        /// </summary>
        private string MapLicenseExceptionToUserMessage(Exception ex)
        {
            if (ex is System.FormatException)
            {
                return "فایل لایسنس یا کدپشتیبان نامعتبر است." + Environment.NewLine + Environment.NewLine + "لطفاً فایل را از فروشنده با کدپشتیبان جدید دریافت و در همین بخش وارد کنید.";
            }

            var licEx = ex as AccessDeniedException;
            if (licEx == null)
            {
                return null;
            }

            switch (licEx.Reason)
            {
                case LicenseFailureReason.FileCorrupt:
                    return "فایل لایسنس مخدوش یا از حالت استاندارد خارج شده است." + Environment.NewLine + Environment.NewLine + "لطفاً فایل را از فروشنده با متن استاندارد دریافت و در همین بخش وارد کنید.";
                case LicenseFailureReason.WrongMachine:
                    return "این لایسنس متعلق به دستگاه دیگری است و در این کامپیوتر فعال نمی‌شود." + Environment.NewLine + Environment.NewLine + "یا لایسنس را با کد دستگاه همین کامپیوتر از فروشنده بگیرید یا از همان دستگاهی که برای آن صادر شده اقدام کنید.";
                case LicenseFailureReason.UnknownLicenseType:
                    return "نوع لایسنس ناشناخته است و در این نسخه پشتیبانی نمی‌شود." + Environment.NewLine + Environment.NewLine + "لطفاً لایسنس را از فروشنده دوباره دریافت و در همین بخش وارد کنید.";
                case LicenseFailureReason.Expired:
                    return "این لایسنس منقضی شده است." + Environment.NewLine + Environment.NewLine + "برای فعال‌سازی مجدد، لایسنس جدید از فروشنده دریافت و در همین بخش وارد کنید.";
                case LicenseFailureReason.TrialFootprint:
                    return "ثبت شناسایی آزمایشی روی این دستگاه قبلاً باز آزمایشی را نتیجه داده است." + Environment.NewLine + Environment.NewLine + "برای ادامه، از فروشنده یک فایل لایسنس قابل‌پذیرش این دستگاه دریافت و همین‌جا وارد کنید.";
                case LicenseFailureReason.StorageUnavailable:
                    return "دسترسی به مسیر ذخیره‌سازی لایسنس مسدود است." + Environment.NewLine + Environment.NewLine + "مجوزها یا سیاست امنیتی را کنترل کنید و دوباره تلاش نمایید؛ در صورت نیاز با پشتیبانی فنی مشورت کنید.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Runs after ActivateLicense returns. ValidateLicenseQuick comes before the toast and the
        /// success box, so if it throws, neither appears and a Security warning is shown instead.
        /// The status refresh runs in both cases.
        /// </summary>
        private void ShowInfo(string message)
        {
            try
            {
                LicenseManager2.ValidateLicenseQuick();
                _surface?.ShowToast(message, true);
                MessageBox.Show(
                    message,
                    "فعال‌سازی",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                this.ShowValidationMessage(RalveDor.Models.DaqiqErrorHandling.ToUserFriendlyMessage(ex, "بررسی لایسنس ذخیره شده با خطا مواجه شد.", RalveDor.Models.DaqiqErrorCategory.Security), "فعال‌سازی", RalveDor.Models.DaqiqErrorCategory.Security);
            }

            this.RefreshStatusAndPaths();
        }

        /// <summary>
        /// Maps GetLicenseInfo to five surface values: status, expiry line, database mode, a
        /// validity flag and the client limit. A null license shows "not activated" with the flag
        /// false.
        /// </summary>
        private void RefreshStatusAndPaths()
        {
            try
            {
                // این بخش فقط وضعیت فعلی را روی UI منتقل می‌کند.
                var license = LicenseManager2.GetLicenseInfo();
                if (license == null)
                {
                    _surface?.SetStatus("فعال نشده است", "—", "—", false, "—");
                    return;
                }

                // Mode is trimmed and compared ignoring case. For example, " multidatabase " with
                // MaxDatabases 3 shows multi-database with at most 3. MaxDatabases 0 or below
                // shows the properties text, and any other mode shows a dash.
                var mode = (license.DbMode ?? string.Empty).Trim();
                string modeText;
                string expires;
                string branchText;

                if (mode.Equals("SingleDatabase", StringComparison.OrdinalIgnoreCase))
                {
                    var singleName = (license.SingleDatabaseName ?? string.Empty).Trim();
                    modeText = "تک‌پایگاه: " + (string.IsNullOrWhiteSpace(singleName) ? string.Empty : "نام ثابت «" + singleName);
                }
                else if (mode.Equals("MultiDatabase", StringComparison.OrdinalIgnoreCase))
                {
                    modeText = license.MaxDatabases > 0
                        ? string.Format("چندپایگاه — حداکثر {0} نام آزاد", license.MaxDatabases)
                        : "چندپایگاه (ظرفیت از properties)";
                }
                else
                {
                    modeText = "—";
                }

                // Client limit: null or negative shows unknown, 0 means no client limit, and 5
                // shows at most 5 clients.
                if (!license.MaxClients.HasValue || license.MaxClients.Value < 0)
                {
                    branchText = "نامشخص";
                }
                else if (license.MaxClients.Value == 0)
                {
                    branchText = "بدون محدودیت کلاینت";
                }
                else
                {
                    branchText = string.Format("حداکثر {0} کلاینت", license.MaxClients.Value);
                }

                // Annual: a missing ExpiresAt means lifetime and counts as valid. With a date, it
                // is valid while that date is not before now in UTC.
                var licenseType = (license.Type ?? string.Empty).Trim();
                if (licenseType.Equals("Annual", StringComparison.OrdinalIgnoreCase))
                {
                    var statusText = license.ExpiresAt.HasValue ? "فعال (سالانه)" : "فعال (مادام‌العمر)";
                    expires = license.ExpiresAt.HasValue ? FormatExpiryLine(license.ExpiresAt) : "بدون تاریخ انقضا (مادام‌العمر)";
                    var notExpired = !license.ExpiresAt.HasValue || license.ExpiresAt.Value.ToUniversalTime() >= DateTime.UtcNow;
                    _surface?.SetStatus(statusText, expires, modeText, notExpired, branchText);
                }
                else if (licenseType.Equals("Trial", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike Annual, a Trial with no ExpiresAt is invalid, and FormatExpiryLine
                    // then shows a dash.
                    var trialStatus = license.IsVendorSignedTrial ? "آزمایشی سِتر — فروشنده فعال (یک بار قبل از انقضا)" : "آزمایشی — دستگاه فعال";
                    var trialValid = license.ExpiresAt.HasValue && license.ExpiresAt.Value.ToUniversalTime() >= DateTime.UtcNow;
                    _surface?.SetStatus(trialStatus, FormatExpiryLine(license.ExpiresAt), modeText, trialValid, branchText);
                }
                else
                {
                    // Any other non-empty type gets a generic label with the flag true and no
                    // expiry; an empty type shows a dash.
                    _surface?.SetStatus(string.IsNullOrWhiteSpace(licenseType) ? "—" : "سایر", "—", modeText, true, branchText);
                }
            }
            catch (Exception ex)
            {
                // Failures here are only logged, with no dialog, and the surface falls back to
                // unknown with the flag false. So a refresh inside another handler never raises a
                // second error box.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Security, "بارگذاری وضعیت لایسنس", nameof(FrmActivation), null, "خواندن وضعیت لایسنس با خطا مواجه شد.", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                _surface?.SetStatus("نامشخص", "—", "—", false, "—");
            }
        }

        /// <summary>
        /// Shows the date in local time plus whole days left, rounded up. 36 hours left gives 1.5,
        /// shown as 2 days. An expiry a few hours past gives a negative count, clamped to 0.
        /// </summary>
        private string FormatExpiryLine(DateTime? expiresAtUtc)
        {
            if (!expiresAtUtc.HasValue)
            {
                return "—";
            }

            var local = expiresAtUtc.Value.ToLocalTime();
            var daysLeft = (int)Math.Ceiling((expiresAtUtc.Value.ToUniversalTime() - DateTime.UtcNow).TotalDays);
            if (daysLeft < 0)
            {
                daysLeft = 0;
            }

            return string.Format("{0} — {1} روز باقی‌مانده", local, daysLeft);
        }

        /// <summary>
        /// The child is detached before the host is disposed, and the field is nulled, so a
        /// repeated call does nothing.
        /// </summary>
        private void FrmActivation_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        /// <summary>
        /// Disposes only the designer container here; the ElementHost is released when the form
        /// closes.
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
        /// Designer layout of the DevExpress panels, labels and buttons. Only btnSaveJson and
        /// btnImport get Click handlers here, and InitializeWpfUi later replaces the borderless
        /// 780x540 size.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlHeader = new DevExpress.XtraEditors.PanelControl();
            this.lblSub = new DevExpress.XtraEditors.LabelControl();
            this.lblTitle = new DevExpress.XtraEditors.LabelControl();
            this.pnlBody = new DevExpress.XtraEditors.PanelControl();
            this.btnClose = new DevExpress.XtraEditors.SimpleButton();
            this.btnSaveJson = new DevExpress.XtraEditors.SimpleButton();
            this.grpPaste = new DevExpress.XtraEditors.GroupControl();
            this.txtPasteJson = new DevExpress.XtraEditors.MemoEdit();
            this.btnOpenFolder = new DevExpress.XtraEditors.SimpleButton();
            this.btnImport = new DevExpress.XtraEditors.SimpleButton();
            this.lblDbMode = new DevExpress.XtraEditors.LabelControl();
            this.lblExpires = new DevExpress.XtraEditors.LabelControl();
            this.lblStatus = new DevExpress.XtraEditors.LabelControl();
            this.btnCopyId = new DevExpress.XtraEditors.SimpleButton();
            this.txtMachineId = new DevExpress.XtraEditors.TextEdit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlHeader)).BeginInit();
            this.pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlBody)).BeginInit();
            this.pnlBody.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpPaste)).BeginInit();
            this.grpPaste.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtPasteJson.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtMachineId.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlHeader
            // 
            this.pnlHeader.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.pnlHeader.Appearance.Options.UseBackColor = true;
            this.pnlHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlHeader.Controls.Add(this.lblSub);
            this.pnlHeader.Controls.Add(this.lblTitle);
            this.pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new System.Drawing.Size(780, 88);
            this.pnlHeader.TabIndex = 0;
            // 
            // lblSub
            // 
            this.lblSub.Appearance.Font = new System.Drawing.Font("Tahoma", 9.25F);
            this.lblSub.Appearance.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            this.lblSub.Appearance.Options.UseFont = true;
            this.lblSub.Appearance.Options.UseForeColor = true;
            this.lblSub.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSub.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblSub.Location = new System.Drawing.Point(0, 44);
            this.lblSub.Name = "lblSub";
            this.lblSub.Padding = new System.Windows.Forms.Padding(16, 0, 16, 8);
            this.lblSub.Size = new System.Drawing.Size(780, 44);
            this.lblSub.TabIndex = 1;
            this.lblSub.Text = "کد دستگاه را برای فروشنده ارسال کنید و فایل لایسنس دریافتی را وارد کنید.";
            // 
            // lblTitle
            // 
            this.lblTitle.Appearance.Font = new System.Drawing.Font("Tahoma", 13F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            this.lblTitle.Appearance.Options.UseFont = true;
            this.lblTitle.Appearance.Options.UseForeColor = true;
            this.lblTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitle.Location = new System.Drawing.Point(0, 0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Padding = new System.Windows.Forms.Padding(16, 10, 16, 0);
            this.lblTitle.Size = new System.Drawing.Size(780, 44);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "فعال‌سازی برنامه";
            // 
            // pnlBody
            // 
            this.pnlBody.Appearance.BackColor = System.Drawing.Color.White;
            this.pnlBody.Appearance.Options.UseBackColor = true;
            this.pnlBody.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlBody.Controls.Add(this.btnClose);
            this.pnlBody.Controls.Add(this.btnSaveJson);
            this.pnlBody.Controls.Add(this.grpPaste);
            this.pnlBody.Controls.Add(this.btnOpenFolder);
            this.pnlBody.Controls.Add(this.btnImport);
            this.pnlBody.Controls.Add(this.lblDbMode);
            this.pnlBody.Controls.Add(this.lblExpires);
            this.pnlBody.Controls.Add(this.lblStatus);
            this.pnlBody.Controls.Add(this.btnCopyId);
            this.pnlBody.Controls.Add(this.txtMachineId);
            this.pnlBody.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlBody.Location = new System.Drawing.Point(0, 88);
            this.pnlBody.Name = "pnlBody";
            this.pnlBody.Padding = new System.Windows.Forms.Padding(16, 10, 16, 16);
            this.pnlBody.Size = new System.Drawing.Size(780, 452);
            this.pnlBody.TabIndex = 1;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnClose.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.btnClose.Appearance.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.btnClose.Appearance.Options.UseBackColor = true;
            this.btnClose.Appearance.Options.UseFont = true;
            this.btnClose.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.btnClose.Location = new System.Drawing.Point(336, 402);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(180, 38);
            this.btnClose.TabIndex = 9;
            this.btnClose.Text = "بستن";
            // 
            // btnSaveJson
            // 
            this.btnSaveJson.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnSaveJson.Appearance.BackColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.btnSaveJson.Appearance.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.btnSaveJson.Appearance.ForeColor = System.Drawing.Color.White;
            this.btnSaveJson.Appearance.Options.UseBackColor = true;
            this.btnSaveJson.Appearance.Options.UseFont = true;
            this.btnSaveJson.Appearance.Options.UseForeColor = true;
            this.btnSaveJson.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.btnSaveJson.Location = new System.Drawing.Point(522, 402);
            this.btnSaveJson.Name = "btnSaveJson";
            this.btnSaveJson.Size = new System.Drawing.Size(238, 38);
            this.btnSaveJson.TabIndex = 8;
            this.btnSaveJson.Text = "ذخیره لایسنس";
            this.btnSaveJson.Click += new System.EventHandler(this.BtnSaveJson_Click);
            // 
            // grpPaste
            // 
            this.grpPaste.AppearanceCaption.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.grpPaste.AppearanceCaption.Options.UseFont = true;
            this.grpPaste.Controls.Add(this.txtPasteJson);
            this.grpPaste.Location = new System.Drawing.Point(22, 236);
            this.grpPaste.Name = "grpPaste";
            this.grpPaste.Size = new System.Drawing.Size(740, 154);
            this.grpPaste.TabIndex = 7;
            this.grpPaste.Text = "محتوای فایل lic.json";
            // 
            // txtPasteJson
            // 
            this.txtPasteJson.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtPasteJson.Location = new System.Drawing.Point(2, 29);
            this.txtPasteJson.Name = "txtPasteJson";
            this.txtPasteJson.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            this.txtPasteJson.Properties.Appearance.Options.UseFont = true;
            this.txtPasteJson.Size = new System.Drawing.Size(736, 123);
            this.txtPasteJson.TabIndex = 0;
            // 
            // btnOpenFolder
            // 
            this.btnOpenFolder.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnOpenFolder.Appearance.BackColor = System.Drawing.Color.FromArgb(241, 245, 249);
            this.btnOpenFolder.Appearance.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.btnOpenFolder.Appearance.Options.UseBackColor = true;
            this.btnOpenFolder.Appearance.Options.UseFont = true;
            this.btnOpenFolder.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.btnOpenFolder.Location = new System.Drawing.Point(336, 192);
            this.btnOpenFolder.Name = "btnOpenFolder";
            this.btnOpenFolder.Size = new System.Drawing.Size(180, 38);
            this.btnOpenFolder.TabIndex = 6;
            this.btnOpenFolder.Text = "پوشه لایسنس";
            // 
            // btnImport
            // 
            this.btnImport.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnImport.Appearance.BackColor = System.Drawing.Color.FromArgb(59, 130, 246);
            this.btnImport.Appearance.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.btnImport.Appearance.ForeColor = System.Drawing.Color.White;
            this.btnImport.Appearance.Options.UseBackColor = true;
            this.btnImport.Appearance.Options.UseFont = true;
            this.btnImport.Appearance.Options.UseForeColor = true;
            this.btnImport.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.btnImport.Location = new System.Drawing.Point(522, 192);
            this.btnImport.Name = "btnImport";
            this.btnImport.Size = new System.Drawing.Size(238, 38);
            this.btnImport.TabIndex = 5;
            this.btnImport.Text = "انتخاب فایل لایسنس";
            this.btnImport.Click += new System.EventHandler(this.BtnImport_Click);
            // 
            // lblDbMode
            // 
            this.lblDbMode.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lblDbMode.Appearance.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.lblDbMode.Appearance.Options.UseFont = true;
            this.lblDbMode.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblDbMode.Location = new System.Drawing.Point(162, 140);
            this.lblDbMode.Name = "lblDbMode";
            this.lblDbMode.Size = new System.Drawing.Size(598, 26);
            this.lblDbMode.TabIndex = 4;
            this.lblDbMode.Text = "حالت پایگاه داده: —";
            // 
            // lblExpires
            // 
            this.lblExpires.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lblExpires.Appearance.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.lblExpires.Appearance.Options.UseFont = true;
            this.lblExpires.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblExpires.Location = new System.Drawing.Point(162, 106);
            this.lblExpires.Name = "lblExpires";
            this.lblExpires.Size = new System.Drawing.Size(561, 26);
            this.lblExpires.TabIndex = 3;
            this.lblExpires.Text = "انقضا: —";
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lblStatus.Appearance.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.lblStatus.Appearance.Options.UseFont = true;
            this.lblStatus.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblStatus.Location = new System.Drawing.Point(162, 72);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(555, 26);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.Text = "وضعیت: —";
            // 
            // btnCopyId
            // 
            this.btnCopyId.Appearance.BackColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.btnCopyId.Appearance.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold);
            this.btnCopyId.Appearance.ForeColor = System.Drawing.Color.White;
            this.btnCopyId.Appearance.Options.UseBackColor = true;
            this.btnCopyId.Appearance.Options.UseFont = true;
            this.btnCopyId.Appearance.Options.UseForeColor = true;
            this.btnCopyId.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.btnCopyId.Location = new System.Drawing.Point(22, 20);
            this.btnCopyId.Name = "btnCopyId";
            this.btnCopyId.Size = new System.Drawing.Size(128, 34);
            this.btnCopyId.TabIndex = 1;
            this.btnCopyId.Text = "کپی کد";
            // 
            // txtMachineId
            // 
            this.txtMachineId.Location = new System.Drawing.Point(162, 20);
            this.txtMachineId.Name = "txtMachineId";
            this.txtMachineId.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
            this.txtMachineId.Properties.Appearance.Options.UseFont = true;
            this.txtMachineId.Properties.AutoHeight = false;
            this.txtMachineId.Properties.ReadOnly = true;
            this.txtMachineId.Size = new System.Drawing.Size(600, 34);
            this.txtMachineId.TabIndex = 0;
            // 
            // FrmActivation
            // 
            this.Appearance.BackColor = System.Drawing.Color.White;
            this.Appearance.Options.UseBackColor = true;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(780, 540);
            this.Controls.Add(this.pnlBody);
            this.Controls.Add(this.pnlHeader);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmActivation";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "فعال‌سازی برنامه";
            ((System.ComponentModel.ISupportInitialize)(this.pnlHeader)).EndInit();
            this.pnlHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlBody)).EndInit();
            this.pnlBody.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grpPaste)).EndInit();
            this.grpPaste.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.txtPasteJson.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtMachineId.Properties)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
