/*
 * Lists the company databases reachable through the configured MySQL connection on a WPF surface
 * hosted inside this form. The user can open a database, create one from a SQL template, switch
 * connection profiles or edit connection settings. The chosen database is then applied as the
 * session connection and the form closes with OK. When the configuration or license allows only a
 * single database, the constructor instead hides the form, verifies and applies that name when the
 * form is shown, and closes without user interaction. Each refresh owns a cancellation source that
 * the next refresh or closing the form cancels, so stale results are dropped. The _selecting flag
 * turns aside settings, profile switching, creation and cancel while a commit is in flight.
 * Callers read SelectedDatabase after an OK result.
 */
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.Generic;
using App;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppSettings;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.ConectionSetting;
using RalveDor.Common;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// Pre-auth gate: lists server databases and picks (or creates) the company for this session.
    /// </summary>
    public class FrmSelectDatabase : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Server-level connection string with no fixed database. RecheckAfterConnectionChange
        /// replaces it after a profile change. Per-database strings are built from a builder copy
        /// of it with Database set, so the field itself is never narrowed.
        /// </summary>
        private string _adminConnStr;
        /// <summary>
        /// SQL template used by the create dialog; the create action is offered only while this
        /// file exists.
        /// </summary>
        private readonly string _templateSqlPath;
        /// <summary>
        /// Profile whose LastDatabase and credentials are read and written;
        /// RecheckAfterConnectionChange updates it to the active default profile.
        /// </summary>
        private string _profileName;
        /// <summary>
        /// Trimmed and never null (empty when none given). When non-empty, listing is limited to
        /// that user's allowed databases, and creation and opening go through central-directory
        /// checks.
        /// </summary>
        private readonly string _authorizedUserName;

        private DatabaseSelectWpfSurface _surface;
        private System.Windows.Forms.Integration.ElementHost _host;
        /// <summary>
        /// Token source of the refresh currently running; replaced at the start of every refresh
        /// and cancelled when the form closes.
        /// </summary>
        private CancellationTokenSource _fetchCts;
        /// <summary>
        /// True from the start of CommitSelect until its finally block; while set, the user actions
        /// that could change the connection or close the form are ignored.
        /// </summary>
        private bool _selecting;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Assigned only just before DialogResult becomes OK, so it stays null after a cancel or
        /// failure.
        /// </summary>
        public string SelectedDatabase { get; private set; }

        /// <summary>
        /// Chains with a null user name, which becomes empty and disables the per-user listing and
        /// authorization checks.
        /// </summary>
        public FrmSelectDatabase(string adminConnStr, string templateSqlPath, string profileName)
            : this(adminConnStr, templateSqlPath, profileName, null)
        {
        }

        public FrmSelectDatabase(string adminConnStr, string templateSqlPath, string profileName, string authorizedUserName)
        {
            InitializeComponent();

            _adminConnStr         = adminConnStr;
            _templateSqlPath      = templateSqlPath;
            // Example: "  Main " is stored as "Main"; null or whitespace falls back to the default
            // profile name.
            _profileName          = string.IsNullOrWhiteSpace(profileName) ? MelroliaConnectionPolicy.DefaultProfileName : profileName.Trim();
            _authorizedUserName   = (authorizedUserName ?? string.Empty).Trim();

            Text            = MelroliaConnectionPolicy.ConnectionSettingsTitle;
            MelroliaAppIcon.Apply(this);
            ShowInTaskbar   = true;
            StartPosition   = FormStartPosition.CenterScreen;
            MinimumSize     = new Size(920, 600);
            Size            = new Size(980, 650);
            RightToLeft     = RightToLeft.No;

            // The surface must exist before anything below touches _surface; in single-database
            // mode it is built but never filled.
            BuildHost();

            FormClosed += FrmSelectDatabase_FormClosed;
            Shown += FrmSelectDatabase_Shown;

            try
            {
                AppConfigService.AppConfigRoot gatePre = AppConfigService.LoadSafe();
                // Single-database mode applies when the config has no DatabaseProfiles section or
                // the license rejects the configured multi-database flag.
                if (gatePre?.DatabaseProfiles == null || !LicenseManager2.IsMultiDatabaseAllowed(gatePre.DatabaseProfiles.AllowMultiDatabase))
                {
                    // With no configured single name the policy default database is used, so this
                    // is blank only if that default is blank.
                    string singleName = (gatePre?.DatabaseProfiles?.SingleDatabaseName ?? MelroliaConnectionPolicy.DefaultDatabase).Trim();
                    if (!string.IsNullOrWhiteSpace(singleName))
                    {
                        // Zero opacity, no taskbar entry and an off-screen position keep the form
                        // invisible while still letting Shown fire, which the handler below needs.
                        Opacity = 0;
                        ShowInTaskbar = false;
                        StartPosition = FormStartPosition.Manual;
                        Location = new Point(-32000, -32000);
                        // Runs after FrmSelectDatabase_Shown because handlers fire in subscription
                        // order. The failure branch closes and returns itself; the Close at the
                        // end covers both the success and exception paths.
                        Shown += (s, e) =>
                        {
                            try
                            {
                                string err;
                                // Passing true uses the fast check: open plus SELECT 1, skipping
                                // the information_schema existence query used for interactive
                                // picks.
                                if (!TryQuickVerifyDatabase(singleName, true, out err))
                                {
                                    MessageBox.Show(this, err, MelroliaConnectionPolicy.ConnectionWarningTitle,
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    DialogResult = DialogResult.Cancel;
                                    Close();
                                    return;
                                }

                                ApplyDatabaseSelection(singleName);
                                AppEvents.RaiseConnectionChanged();
                                SelectedDatabase = singleName;
                                DialogResult = DialogResult.OK;
                            }
                            catch (Exception ex)
                            {
                                ShowErrorMessage(ex, "الاتصال بقاعدة الشركات", "تعذّر الاتصال بقاعدة الشركات: "
                                    + GetFriendlyDbName(singleName) + ".", MelroliaErrorCategory.Database);
                                DialogResult = DialogResult.Cancel;
                            }
                            Close();
                        };
                        // Returning here skips full-screen placement, surface setup and the first
                        // refresh, so no listing query runs in this mode.
                        return;
                    }

                    // Single-database mode with a blank name falls through to the normal list,
                    // only with this title.
                    Text = "اختيار قاعدة بيانات الشركة";
                }
            }
            catch (Exception gex)
            {
                // A failure reading config or license is logged only; the form continues as the
                // normal interactive list.
                MelroliaErrorHandling.TryLogException(gex,
                    MelroliaErrorCategory.Database,
                    "FrmSelectDatabase الاسم المفرد",
                    "FrmSelectDatabase",
                    null,
                    "وضع واجهة اتصال واحدة (أو تعذّر السماح بتعدّد الشركات).",
                    severity: MelroliaErrorSeverity.Error);
            }

            // Normal mode from here on: the form fills the screen, the surface gets its context,
            // the create button is shown or hidden, and the first fetch starts.
            MelroliaStartupStage.PlaceFullScreen(this);
            BackColor = MelroliaStartupStage.NavyDrawing;
            ApplyPolicyToSurface();
            Shown += (s, e) => MelroliaStartupStage.NotifyStageShown();
            RefreshMelroliaButtonVisibility();
            // Async void: the constructor does not wait, so the list fills after the form is
            // shown.
            HandleRefreshRequest();
        }

        // ──────────── سياسة الاتصال (وضع نافذة واحدة / أسماء قاعدة) ────────────
        private void ApplyPolicyToSurface()
        {
            // The surface gets the authorized user and the host parsed from the admin string
            // (empty if unparsable). The flag passed with the profile name is true only when the
            // default profile, not necessarily _profileName, has a non-blank server; config read
            // errors leave it false.
            _surface.SetContext(_authorizedUserName, ExtractServerFromConnStr(_adminConnStr));
            bool isLocal = false;
            try
            {
                AppConfigService.AppConfigRoot pr = AppConfigService.LoadSafe();
                AppConfigService.DbProfile pf = pr == null ? null : AppConfigService.GetProfile(pr, MelroliaConnectionPolicy.DefaultProfileName);
                isLocal = pf != null && !string.IsNullOrWhiteSpace(pf.Server);
            }
            catch { /* سياسة عرض فقط */ }
            _surface.SetActiveProfile(_profileName, isLocal);
        }

        /// <summary>
        /// Ignored during a commit. Connection state is re-read only when the settings dialog
        /// returns OK or asks for a restart; any other close changes nothing here.
        /// </summary>
        private void OpenSettings()
        {
            if (_selecting) return;
            using (FrmDbSettings dlg = new FrmDbSettings(isFirstRun: false))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK && !dlg.RestartRequested) return;
            }
            RecheckAfterConnectionChange();
        }

        /// <summary>
        /// A profile without a server is refused with a message. Otherwise it is saved as
        /// DefaultProfile so that RecheckAfterConnectionChange, which reads DefaultProfile back,
        /// applies it through the same path used after the settings dialog.
        /// </summary>
        private void ActivateProfile(string profileName)
        {
            if (_selecting || string.IsNullOrWhiteSpace(profileName)) return;
            try
            {
                AppConfigService.AppConfigRoot root = AppConfigService.LoadSafe();
                AppConfigService.DbProfile pf = root == null ? null : AppConfigService.GetProfile(root, profileName);
                if (pf == null || string.IsNullOrWhiteSpace(pf.Server))
                {
                    _surface.ShowMessage("قم بإعداد الاتصال «" + profileName + "» أولاً (الخادم/المستخدم).");
                    return;
                }
                root.DatabaseProfiles.DefaultProfile = profileName;
                AppConfigService.SaveSafe(root);
                RecheckAfterConnectionChange();
            }
            catch (Exception ex)
            {
                _surface.ShowMessage("تعذر تفعيل الاتصال: " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads config and resolves the active profile (trimmed DefaultProfile, or the default
        /// name). It rebuilds the admin string from that profile and applies it globally as the
        /// server connection, then refreshes the surface context, the create button and the list. A
        /// missing config or profile returns silently and keeps the previous connection.
        /// </summary>
        private void RecheckAfterConnectionChange()
        {
            try
            {
                AppConfigService.AppConfigRoot root = AppConfigService.LoadSafe();
                if (root == null || root.DatabaseProfiles == null) return;
                string profile = string.IsNullOrWhiteSpace(root.DatabaseProfiles.DefaultProfile)
                    ? MelroliaConnectionPolicy.DefaultProfileName
                    : root.DatabaseProfiles.DefaultProfile.Trim();
                AppConfigService.DbProfile pf = AppConfigService.GetProfile(root, profile);
                if (pf == null) return;
                _profileName = profile;
                _adminConnStr = pf.ToAdminConnectionString();
                MelroliaDatabaseContext.ApplyServerConnection(_adminConnStr, "إعداد قاعدة بيانات الشركة");
                ApplyPolicyToSurface();
                RefreshMelroliaButtonVisibility();
                HandleRefreshRequest();
            }
            catch (Exception ex)
            {
                _surface.ShowMessage("الاتصال: " + ex.Message);
            }
        }

        /// <summary>
        /// Hosts the WPF surface in an ElementHost filling the form and routes every surface event
        /// to a form method. Refresh and the Melrolia-only toggle both trigger a full reload.
        /// </summary>
        private void BuildHost()
        {
            _surface = new DatabaseSelectWpfSurface();
            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                BackColor = MelroliaStartupStage.NavyDrawing,
                Child = _surface,
            };
            Controls.Add(_host);
            FormClosed += WpfHost_FormClosed;

            // ───────── أحداث واجهة WPF ─────────
            _surface.SelectRequested += CommitSelect;
            _surface.CancelRequested += CancelAndClose;
            _surface.RefreshRequested += HandleRefreshRequest;
            _surface.MelroliaOnlyChanged += HandleRefreshRequest;
            _surface.CreateRequested += HandleCreateDatabase;
            _surface.ConnectionSettingsRequested += OpenSettings;
            _surface.ProfileSwitchRequested += ActivateProfile;
            _surface.MinimizeRequested += MinimizeOnly;
        }

        /// <summary>
        /// The field is cleared before cancelling so a refresh started afterwards keeps its own new
        /// source. A running refresh holds its token locally, sees it cancelled and returns at its
        /// next check. ObjectDisposedException from Cancel is ignored.
        /// </summary>
        private void CancelFetch()
        {
            CancellationTokenSource cts = _fetchCts;
            _fetchCts = null;
            if (cts == null) return;
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            cts.Dispose();
        }

        /// <summary>
        /// Returns an empty string for a null, malformed or server-less connection string instead
        /// of throwing.
        /// </summary>
        private static string ExtractServerFromConnStr(string connStr)
        {
            try { return new MySqlConnectionStringBuilder(connStr ?? string.Empty).Server?.Trim() ?? string.Empty; }
            catch (ArgumentException) { return string.Empty; }
            catch (FormatException) { return string.Empty; }
        }

        /// <summary>
        /// Called with the number of listed databases. 1 and 2 map to fixed labels, 3 through 10
        /// give the count plus a word (5 gives "5 شركة"), and any other value, including 0, gets a
        /// longer suffix.
        /// </summary>
        private static string CompanyLimitText(int limit)
        {
            if (limit == 1) return "تجريبية 7 أيام";
            if (limit == 2) return "مفتوحة بلا حد (مميَّزة)";
            if (limit >= 3 && limit <= 10) return limit + " شركة";
            return limit + " شركة (متعدّد الدورات)";
        }

        /// <summary>
        /// Async void adapter so surface events can start the async refresh; RefreshDatabasesAsync
        /// catches its own errors.
        /// </summary>
        private async void HandleRefreshRequest()
        {
            await RefreshDatabasesAsync();
        }

        private async Task RefreshDatabasesAsync()
        {
            // Cancelling first stops the previous run from writing cards or names after this one
            // starts.
            CancelFetch();
            _fetchCts = new CancellationTokenSource();
            // Captured locally so every later check refers to this run even after _fetchCts is
            // replaced.
            CancellationToken token = _fetchCts.Token;

            _surface.ResetEmptyText();
            _surface.ClearMessage();
            _surface.SetStatus("جارٍ جلب قائمة القواعد من خادم MySQL…");

            // The checkbox, last database and name cache are read here on the UI thread, before
            // the background work starts.
            bool filter = _surface.MelroliaOnlyChecked;
            string last = GetLastDatabase();
            Dictionary<string, string> cache = DbCompanyNameService.LoadCache();

            try
            {
                // Source priority: the allowed list for an authorized user when the directory is
                // available; else the directory's registered list if non-empty; else a direct
                // query of the MySQL server.
                List<string> raw = await Task.Run(delegate
                {
                    // أثناء تسجيل الدخول نعرض قواعد المستخدم المصرّح له فقط.
                    if (!string.IsNullOrWhiteSpace(_authorizedUserName) && MasterDirectoryService.IsAvailable)
                    {
                        return MasterDirectoryService.GetAllowedDatabasesFor(_authorizedUserName);
                    }

                    // 1) الدليل المركزي هو مصدر الحقيقة عند توفره (مستقل عن خادم MySQL المحلي).
                    List<KeyValuePair<string, string>> central = MasterDirectoryService.GetRegisteredDatabases();
                    if (central != null && central.Count > 0)
                    {
                        // Only the database names (keys) are kept; the paired values are
                        // discarded.
                        return central.ConvertAll(delegate(KeyValuePair<string, string> kv) { return kv.Key; });
                    }

                    // 2) بديل: استعلام مباشر من خادم MySQL المحلي.
                    DbProvisioner prov = new DbProvisioner(_adminConnStr);
                    // When filtering, ListDatabases gets null and the result keeps names with the
                    // Melrolia prefix (case-insensitive) or managed names. When not filtering, it
                    // gets the template-create prefix.
                    List<string> names = prov.ListDatabases(filter ? null : MelroliaConnectionPolicy.TemplateCreatePrefix) ?? new List<string>();
                    // The returned names are filtered again here: a name stays only if it is
                    // non-blank and either starts with the Melrolia prefix (case-insensitive) or
                    // is a managed name. Unfiltered lists are returned as they are.
                    if (filter)
                    {
                        return names.Where(delegate(string n)
                        {
                            return !string.IsNullOrWhiteSpace(n)
                                && (n.StartsWith(MelroliaConnectionPolicy.MelroliaDatabasePrefix, StringComparison.OrdinalIgnoreCase)
                                    || DbProvisioner.IsManagedDatabaseName(n));
                        }).ToList();
                    }
                    return names;
                });
                // Drops the result if a newer refresh or a close cancelled this run, or if the
                // form is gone.
                if (token.IsCancellationRequested || IsDisposed) return;

                // An authorized user with no names gets a directory-specific empty message,
                // whichever source produced the empty list, and the cards are cleared.
                if (!string.IsNullOrWhiteSpace(_authorizedUserName) && (raw == null || raw.Count == 0))
                {
                    _surface.SetEmptyText(
                        MelroliaConnectionPolicy.MasterDirectoryTitle,
                        "لا توجد قواعد بيانات مخصّصة للمستخدم «" + _authorizedUserName + "» على هذا الخادم. " +
                        "تواصل مع مُنشئ الدليل المركزي لمنحك الصلاحية أو إنشاء شركتك.");
                    _surface.SetCards(new List<DbCardModel>(), null);
                    _surface.SetStatus(string.Empty);
                    return;
                }

                // Guards a null list from any source so the code below can enumerate it.
                raw = raw ?? new List<string>();

                // Each name becomes a card showing the cached company name or the no-company
                // placeholder. Last-used matching is case-insensitive: a last database of "abc_01"
                // marks the card "ABC_01".
                List<DbCardModel> models = raw.Select(delegate(string n)
                {
                    string company;
                    return new DbCardModel
                    {
                        DbName       = n,
                        CompanyName  = cache.TryGetValue(n, out company) ? company : MelroliaConnectionPolicy.NoCompanyRecord,
                        IsLastUsed   = string.Equals(n, last, StringComparison.OrdinalIgnoreCase),
                    };
                }).ToList();

                _surface.SetCards(models, last);
                bool anyLastUsed = models.Any(delegate(DbCardModel m) { return m.IsLastUsed; });
                // The status combines the count label with a suffix that is appended only when
                // some card is marked last used.
                _surface.SetStatus(CompanyLimitText(raw.Count) + (anyLastUsed ? " | قواعد بلا شركة – عيّن اسماً من البطاقة" : string.Empty));

                // The callback may arrive off the UI thread, so each name is posted to the WPF
                // dispatcher. Token and disposal are checked again inside the posted action
                // because the form can close between posting and running.
                await DbCompanyNameService.FetchCompanyNamesAsync(_adminConnStr, raw, delegate(string dbName, string companyName)
                {
                    var surface = _surface;
                    if (surface == null || IsDisposed || token.IsCancellationRequested) return;
                    var dispatcher = surface.Dispatcher;
                    if (dispatcher == null || dispatcher.HasShutdownStarted) return;

                    dispatcher.BeginInvoke(new Action(delegate
                    {
                        if (token.IsCancellationRequested || IsDisposed) return;
                        surface.UpdateCompanyName(dbName, companyName);
                    }));
                }, token);

                // Posted at Background priority, below BeginInvoke's default Normal priority, so
                // it runs after the UpdateCompanyName calls already queued.
                if (!token.IsCancellationRequested && !IsDisposed && _surface != null)
                {
                    var surface = _surface;
                    surface.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        if (token.IsCancellationRequested || IsDisposed) return;
                        surface.CompleteCompanyNames();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A fetch error clears the cards, shows an empty-state hint and reports the
                // exception. Cancellation is swallowed silently by the catch above.
                if (IsDisposed) return;
                _surface.SetEmptyText("تعذّر جلب القواعد", "تأكد من تشغيل خادم MySQL واتصال الإعداد.");
                _surface.SetCards(new List<DbCardModel>(), null);
                _surface.SetStatus("حدث خطأ أثناء الجلب");
                ShowErrorMessage(ex, "فشل جلب قائمة القواعد.", "تعذّر جلب قائمة القواعد من خادم MySQL.");
            }
        }

        // ──────────────── أدوات خفيفة ومساعدة ────────────────

        #region MelroliaClick — إنشاء قاعدة (قالب)
        private void RefreshMelroliaButtonVisibility()
        {
            // Creation is offered only when config permits it and the template file exists right
            // now.
            bool canCreate = AppConfigService.CanCreateDatabases(AppConfigService.LoadSafe())
                             && !string.IsNullOrWhiteSpace(_templateSqlPath)
                             && File.Exists(_templateSqlPath);
            _surface.SetCreateVisible(canCreate);
        }

        /// <summary>إنشاء قاعدة شركة من القالب.</summary>
        private async void HandleCreateDatabase()
        {
            // Ignored during a commit. Visibility is recomputed first so the button reflects the
            // current config and template.
            if (_selecting) return;
            _surface.ClearMessage();
            RefreshMelroliaButtonVisibility();

            // ❶ التحقّق من صلاحية المُنشئ في الدليل المركزي.
            if (!string.IsNullOrWhiteSpace(_authorizedUserName))
            {
                // Applies only when a user is set. Anything other than Allowed blocks; Denied gets
                // its own message, while any other result is reported as a verification failure.
                MasterDirectoryService.AuthzResult can = MasterDirectoryService.CheckUserCanCreateDatabases(_authorizedUserName);
                if (can != MasterDirectoryService.AuthzResult.Allowed)
                {
                    _surface.ShowMessage(can == MasterDirectoryService.AuthzResult.Denied
                        ? "هذا الاسم مُعطَّل في دليل المُستخدمين المركزي — لا يمكنه إنشاء قواعد شركات."
                        : "تعذّر التحقق من هوية المُنشئ — تحقّق من اتصال الخادم المركزي.");
                    return;
                }
            }

            // ❷ حد الشركات في الترخيص مقابل عدد القواعد الفعلية على خادم MySQL.
            try
            {
                // A cap of 0 or less skips the count check. Otherwise creation is blocked when the
                // server count cannot be read or reaches the cap: cap 3 with 3 existing is
                // refused, and 2 existing is allowed.
                int cap = LicenseManager2.GetMaxDatabases();
                if (cap > 0)
                {
                    int existing;
                    string serverError;
                    if (!MasterDirectoryService.TryCountBusinessDatabases(_adminConnStr, out existing, out serverError))
                    {
                        _surface.ShowMessage("تعذّر قراءة عدد قواعد الشركات من الخادم — لم يُفتح نموذج القاعدة."
                            + (string.IsNullOrWhiteSpace(serverError) ? string.Empty : "\n\nالتفاصيل: " + serverError));
                        return;
                    }

                    if (existing >= cap)
                    {
                        _surface.ShowMessage("لقد بلغت الحد الأقصى المسموح به (" + cap + " شركة)، وعدد القواعد الحالية هو " + existing + ". لا يمكن إنشاء قاعدة شركة جديدة. تواصل مع المورّد لترقية ترخيصك.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during the limit check is logged and also blocks creation.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Security,
                    "قراءة عدد قواعد الشركات من الخادم",
                    "FrmSelectDatabase",
                    null,
                    "تعذّر التحقق من حد الشركات — سيُسمح بالمتابعة حتى يُصرف التحذير.",
                    severity: MelroliaErrorSeverity.Error);
                _surface.ShowMessage("تعذر التحقق من حد الشركات حالياً. حاول مرة أخرى.");
                return;
            }

            // Re-checked because the template may have disappeared after the button was shown.
            if (string.IsNullOrWhiteSpace(_templateSqlPath) || !File.Exists(_templateSqlPath))
            {
                _surface.ShowMessage("ملف القالب غير موجود: " + (_templateSqlPath ?? "(غير محدد)"));
                return;
            }

            // اقرأ اسم المستخدم وكلمة المرور من الملف الشخصي
            string adminUser = MelroliaConnectionPolicy.DefaultUserId;
            string adminPass = string.Empty;
            // Credentials default to the policy user with an empty password. The profile's user is
            // used only when it is non-blank and differs from the default, ignoring case, and its
            // password only when non-blank.
            AppConfigService.AppConfigRoot cfg = AppConfigService.LoadSafe();
            AppConfigService.DbProfile pfCreate = cfg == null ? null : AppConfigService.GetProfile(cfg, _profileName);
            string pUser = pfCreate?.UserID;
            if (!string.IsNullOrWhiteSpace(pUser)
                && !string.Equals(pUser, MelroliaConnectionPolicy.DefaultUserId, StringComparison.OrdinalIgnoreCase))
            {
                adminUser = pUser.Trim();
                if (!string.IsNullOrWhiteSpace(pfCreate.Password))
                    adminPass = pfCreate.Password;
            }

            // At most one of these two names is set after the dialog; both stay null on cancel or
            // when it returns neither.
            string dirDbName = null;   // DB chosen by directory user (open existing)
            string createdDbName = null;
            bool openImmediately = false;
            using (FrmCreateDatabase dlg = new FrmCreateDatabase(_adminConnStr, _templateSqlPath, adminUser, adminPass, _authorizedUserName))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                // A directory user picking an existing database takes priority over the
                // created-database branch.
                if (!string.IsNullOrWhiteSpace(dlg.SelectedExistingDbName))
                {
                    // مُستخدم الدليل المركزي — افتح القاعدة المُسجَّلة مباشرةً
                    dirDbName = dlg.SelectedExistingDbName;
                }
                else if (!string.IsNullOrEmpty(dlg.CreatedDbName))
                {
                    // The new database becomes the profile's last database. Credentials are stored
                    // only when both user and password are present, and the database is then
                    // registered in the central directory, which returns the users it could not
                    // grant.
                    string dbName         = dlg.CreatedDbName;
                    string newUser        = dlg.CreatedUserID;
                    string newPass        = dlg.CreatedPassword;

                    // احفظ القاعدة الجديدة في الملف الشخصي
                    SaveLastDatabase(dbName);

                    // حدّث user/password في الملف إن وُجدا
                    if (!string.IsNullOrWhiteSpace(newUser) && !string.IsNullOrWhiteSpace(newPass))
                        SaveUserPassToProfile(dbName, newUser, newPass);

                    // سجّل الشركة الجديدة في الدليل المركزي.
                    List<string> grantFailed = MasterDirectoryService.OnCompanyCreated(dbName, null, _authorizedUserName);
                    if (grantFailed.Count > 0)
                        _surface.ShowMessage("تنبيه: تم إنشاء الشركة، لكن تعذّر منح الصلاحية للمستخدمين التاليين: " + string.Join(" ، ", grantFailed));

                    createdDbName = dbName;
                    openImmediately = dlg.OpenImmediately;
                }
            }

            // Reload so the new or chosen database is present on the surface before it is
            // selected.
            await RefreshDatabasesAsync();

            // An existing directory database is always opened right away; a created one is opened
            // only if the dialog asked for it, otherwise it is just highlighted.
            if (!string.IsNullOrWhiteSpace(dirDbName) && !IsDisposed)
            {
                _surface.TrySelectDb(dirDbName);
                CommitSelect(dirDbName);
                return;
            }

            if (!string.IsNullOrEmpty(createdDbName) && !IsDisposed)
            {
                _surface.TrySelectDb(createdDbName);
                if (openImmediately)
                {
                    CommitSelect(createdDbName);
                    return;
                }

                _surface.SetStatus("تمت إضافة الشركة الجديدة. يمكنك اختيارها من القائمة عند الحاجة.");
            }
        }
        #endregion

        #region CommitSelect — تثبيت القاعدة المختارة
        /// <summary>
        /// Flow: access and connection checks run off the UI thread, then the selection is applied
        /// globally, optionally remembered, the connection-changed event is raised and the form
        /// closes with OK. On denial or error, busy is cleared and the form stays open. _selecting
        /// is reset in finally, after Close.
        /// </summary>
        private async void CommitSelect(string db)
        {
            if (_selecting) return;
            if (string.IsNullOrWhiteSpace(db))
            {
                _surface.ShowMessage("الرجاء اختيار قاعدة بيانات.");
                return;
            }

            _selecting = true;
            _surface.SetBusy(true, "جارٍ فتح قاعدة الشركة…");
            try
            {
                string authorizedUser = _authorizedUserName;
                // The user name is copied to a local before the background delegate runs, so the
                // delegate works on that value.
                string denyMessage = await Task.Run(delegate { return EnforceDatabaseAccess(db, authorizedUser); });
                if (IsDisposed) return;
                if (denyMessage != null)
                {
                    _surface.SetBusy(false, null);
                    _surface.ShowMessage(denyMessage);
                    return;
                }

                ApplyDatabaseSelection(db);

                // The remember checkbox is read after the await, which resumes on the UI thread.
                if (_surface.RememberChecked) SaveLastDatabase(db);

                AppEvents.RaiseConnectionChanged();
                SelectedDatabase = db;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                _surface.SetBusy(false, null);
                ShowErrorMessage(ex, "فشل فتح قاعدة بيانات الشركة.", "تعذّر الاتصال بقاعدة الشركة المختارة: " + GetFriendlyDbName(db) + ".");
            }
            finally
            {
                _selecting = false;
            }
        }

        /// <summary>
        /// Returns null when the database may be opened; otherwise an Arabic message.
        /// </summary>
        private string EnforceDatabaseAccess(string db, string authorizedUserName)
        {
            // ❶ Check the user's access to this database in the central directory.
            if (!string.IsNullOrWhiteSpace(authorizedUserName) && MasterDirectoryService.ShouldEnforceCentralDirectory(null))
            {
                // Runs only when a user is set and the directory says enforcement applies. Allowed
                // continues; Denied names the database; any other result returns a generic
                // verification message.
                switch (MasterDirectoryService.CheckUserDatabaseAccess(authorizedUserName, db))
                {
                    case MasterDirectoryService.AuthzResult.Allowed:
                        break;
                    case MasterDirectoryService.AuthzResult.Denied:
                        return "المستخدم «" + authorizedUserName + "» ليست لديه صلاحية الدخول إلى قاعدة البيانات: "
                             + GetFriendlyDbName(db) + ".";
                    default:
                        return "تعذّر التحقق من الصلاحيات — تأكد من اتصالك بالشبكة.";
                }
            }

            // ❷ Verify connection to the database itself.
            string err;
            // The full check (not the fast path) confirms the schema exists on the server.
            if (!TryQuickVerifyDatabase(db, out err)) return err;

            return null;
        }

        /// <summary>
        /// Exceptions from parsing or applying propagate to the caller's catch; the admin string
        /// itself is left unchanged.
        /// </summary>
        private void ApplyDatabaseSelection(string db)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(_adminConnStr ?? string.Empty);
            builder.Database = db;
            MelroliaDatabaseContext.Apply(builder.ConnectionString, "اختيار قاعدة الشركة");
        }

        /// <summary>
        /// Interactive picks use the full existence check.
        /// </summary>
        private bool TryQuickVerifyDatabase(string db, out string error)
        {
            return TryQuickVerifyDatabase(db, false, out error);
        }

        /// <summary>
        /// Returns true when usable. Otherwise it returns false with a user message in error; it is
        /// empty on success.
        /// </summary>
        private bool TryQuickVerifyDatabase(string db, bool optimizeForHotPath, out string error)
        {
            error = string.Empty;
            try
            {
                MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(_adminConnStr ?? string.Empty);
                builder.Database = db;
                // Timeouts depend on whether the host is loopback: 20 s connect and 15 s command
                // for a remote host, 6 s and 10 s for a local one.
                bool remote = !AppConfigService.IsLoopbackServer(builder.Server);
                int connTimeout = remote ? 20 : 6;

                // The per-database string is normalised by the tuner before the default command
                // timeout is set on the result.
                MySqlConnectionStringBuilder hot = new MySqlConnectionStringBuilder(MelroliaDbConnectionTuner.Normalize(builder.ConnectionString));
                hot.DefaultCommandTimeout = (uint)(remote ? 15 : 10);

                using (MySqlConnection conn = new MySqlConnection(hot.ConnectionString))
                {
                    MelroliaDbConnectionTuner.OpenSafe(conn, connTimeout);
                    // Fast path: only a SELECT 1 round trip. A MySqlException there means
                    // unavailable, and any other exception falls to the outer catch.
                    if (optimizeForHotPath)
                    {
                        try
                        {
                            using (MySqlCommand ping = new MySqlCommand("SELECT 1", conn))
                            {
                                ping.CommandTimeout = 10;
                                ping.ExecuteScalar();
                            }
                        }
                        catch (MySqlException)
                        {
                            error = "قاعدة البيانات غير متاحة على الخادم.";
                            return false;
                        }
                        return true;
                    }

                    // Parameterized lookup. A count below 1 means no schema with that name exists,
                    // even though the connection opened.
                    using (MySqlCommand cmd = new MySqlCommand("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @db", conn))
                    {
                        cmd.Parameters.AddWithValue("@db", db);
                        cmd.CommandTimeout = 10;
                        if (Convert.ToInt32(cmd.ExecuteScalar()) < 1)
                        {
                            error = "قاعدة البيانات غير متاحة على الخادم.";
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected failure, including from opening the connection, is logged with
                // the database name and reported with a generic message.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Database,
                    "اختيار قاعدة الشركة",
                    "FrmSelectDatabase",
                    null,
                    "قاعدة: " + db + " — " + MelroliaConnectionPolicy.ConnectionWarningMessage,
                    severity: MelroliaErrorSeverity.Error);
                error = "خطأ غير متوقّع أثناء الاتصال.";
                return false;
            }
        }
        #endregion

        #region Profile helpers
        /// <summary>
        /// Falls back to the default database when config or profile is missing or has no last
        /// database.
        /// </summary>
        private string GetLastDatabase()
        {
            AppConfigService.AppConfigRoot cfg = AppConfigService.LoadSafe();
            AppConfigService.DbProfile p = cfg == null ? null : AppConfigService.GetProfile(cfg, _profileName);
            return p?.LastDatabase ?? MelroliaConnectionPolicy.DefaultDatabase;
        }

        /// <summary>
        /// LastDatabase falls back to the default when dbName is null, while Database keeps its
        /// previous value. A failed save is turned into an IOException so a single catch reports
        /// every failure without rethrowing.
        /// </summary>
        private void SaveLastDatabase(string dbName)
        {
            try
            {
                AppConfigService.AppConfigRoot cfg = AppConfigService.LoadSafe();
                AppConfigService.DbProfile p = AppConfigService.GetProfile(cfg, _profileName);
                p.LastDatabase = dbName ?? MelroliaConnectionPolicy.DefaultDatabase;
                p.Database     = dbName ?? p.Database;
                if (!AppConfigService.SaveSafe(cfg))
                    throw new IOException("تعذر حفظ آخر قاعدة مستخدمة.");
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, MelroliaConnectionPolicy.ConnectionWarningTitle, MelroliaConnectionPolicy.ConnectionDisconnected + " تعذر حفظ بيانات الاتصال لقاعدة " + GetFriendlyDbName(dbName) + ".", MelroliaErrorCategory.Database);
            }
        }

        /// <summary>
        /// Same database fields as SaveLastDatabase. The user is stored trimmed and the password as
        /// given, each only when non-blank.
        /// </summary>
        private void SaveUserPassToProfile(string dbName, string userId, string password)
        {
            try
            {
                AppConfigService.AppConfigRoot cfg = AppConfigService.LoadSafe();
                AppConfigService.DbProfile p = AppConfigService.GetProfile(cfg, _profileName);
                p.LastDatabase = dbName ?? MelroliaConnectionPolicy.DefaultDatabase;
                p.Database     = dbName ?? p.Database;
                if (!string.IsNullOrWhiteSpace(userId))   p.UserID   = userId.Trim();
                if (!string.IsNullOrWhiteSpace(password)) p.Password  = password;
                if (!AppConfigService.SaveSafe(cfg))
                    throw new IOException("تعذر حفظ بيانات المستخدم الجديد.");
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, MelroliaConnectionPolicy.ConnectionWarningTitle, MelroliaConnectionPolicy.ConnectionDisconnected + " تعذر حفظ بيانات الاتصال الجديدة لقاعدة " + GetFriendlyDbName(dbName) + ".", MelroliaErrorCategory.Database);
            }
        }
        #endregion

        #region Helpers
        /// <summary>أظهر اسم الشركة الودودة أو حوّل الكود إلى نص مألوف.</summary>
        private static string GetFriendlyDbName(string dbName)
        {
            // Blank names give the placeholder. A cached company name is returned trimmed, and
            // cache errors are ignored. The raw database name is shown only in an unlocked
            // developer session, otherwise the placeholder.
            if (string.IsNullOrWhiteSpace(dbName))
                return MelroliaConnectionPolicy.NoCompanyRecord;
            try
            {
                Dictionary<string, string> cache = DbCompanyNameService.LoadCache();
                string name;
                if (cache != null && cache.TryGetValue(dbName.Trim(), out name) && !string.IsNullOrWhiteSpace(name))
                    return name.Trim();
            }
            catch { }
            return MelroliaDeveloperGate.IsSessionUnlocked ? dbName : MelroliaConnectionPolicy.NoCompanyRecord;
        }

        /// <summary>
        /// Logs the exception first and passes the log result to the presentation call with the
        /// friendly text.
        /// </summary>
        private void ShowErrorMessage(Exception ex, string context, string friendlyMessage, MelroliaErrorCategory category = MelroliaErrorCategory.Database)
        {
            string logMsg = MelroliaErrorHandling.LogException(ex, category, context, "FrmSelectDatabase", null, friendlyMessage, severity: MelroliaErrorSeverity.Error);
            MelroliaErrorHandling.PresentToUser(ClsMain.Instance, friendlyMessage, logMsg, MelroliaErrorSeverity.Error, false);
        }

        /// <summary>
        /// Disposes the designer container; the ElementHost is disposed separately in
        /// WpfHost_FormClosed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style defaults; the constructor overrides the title, taskbar and size right
        /// after this runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(920, 560);
            this.Name = "FrmSelectDatabase";
            this.Text = "اختيار قاعدة بيانات الشركة";
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
        }

        /// <summary>
        /// Stops any in-flight refresh so its continuations and dispatcher posts bail out.
        /// </summary>
        private void FrmSelectDatabase_FormClosed(object sender, FormClosedEventArgs e)
        {
            CancelFetch();
        }

        /// <summary>
        /// Clears both the form's wait cursor and any WPF-wide cursor override once the form is
        /// visible.
        /// </summary>
        private void FrmSelectDatabase_Shown(object sender, EventArgs e)
        {
            UseWaitCursor = false;
            Cursor = Cursors.Default;
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// The child is detached before disposal, and the field is nulled so a repeat call does
        /// nothing.
        /// </summary>
        private void WpfHost_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        /// <summary>
        /// Ignored during a commit so a half-applied selection is not cancelled.
        /// </summary>
        private void CancelAndClose()
        {
            if (_selecting) return;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void MinimizeOnly()
        {
            WindowState = FormWindowState.Minimized;
        }
        #endregion
    }
}
