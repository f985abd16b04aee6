/*
 * Holds the process-wide sync configuration and live sync status as static properties. Loads and
 * saves them through AppConfigService and starts or stops the background components the chosen
 * mode needs. LoadFromConfig derives CurrentSyncMode from the saved mode, the default database
 * profile and the HybridSyncConfig file. Save writes the settings back and then calls
 * ApplyRuntimeMode, which stops the monitor and worker and restarts only what the mode requires.
 * The health monitor writes CurrentNetworkState, and both this class and the monitor call
 * NotifySyncStatusChanged. GetStatusSummary turns mode and state into display text, and the global
 * using gives the class a second name throughout the project.
 */
global using DaqiqSyncSettings = RalveDor.AppClasses.Sync.MelroliaSyncSettings;
using System;
using RalveDor.AppSettings;

namespace RalveDor.AppClasses.Sync
{
    public static class MelroliaSyncSettings
    {
        // Public dynamic state
        public static SystemSyncMode CurrentSyncMode { get; set; } = SystemSyncMode.StandaloneOffline;
        /// <summary>
        /// Written by the health monitor loop. Reset to Offline by ApplyRuntimeMode and by
        /// StartMonitoring when it declines to run.
        /// </summary>
        public static SyncNetworkState CurrentNetworkState { get; set; } = SyncNetworkState.Offline;
        public static string TerminalPrefix
        {
            get;
            set;
        }
        = Localization2.UiStrings.JnO();

        public static int CostCenterId { get; set; } = 0;
        public static int ShiftId { get; set; } = 0;
        public static bool IsMasterLanNode
        {
            get;
            set;
        }
        = true;
        public static string CloudSyncBaseUrl
        {
            get;
            set;
        }
        = Localization2.UiStrings.uw();

        public static string StationId
        {
            get;
            set;
        }
        = Localization2.UiStrings.uX();

        /// <summary>
        /// Minutes. ApplyRuntimeMode converts this to seconds for the worker with a 30-second
        /// floor, and load and save both replace non-positive values with 5.
        /// </summary>
        public static int AutoSyncIntervalMinutes
        {
            get;
            set;
        }
        = 5;

        public static DateTime? LastSyncTime { get; set; } = null;
        /// <summary>
        /// Not updated by this class; GetStatusSummary reads it for the syncing and queued texts.
        /// </summary>
        public static int PendingOutboxCount
        {
            get;
            set;
        }
        = 0;

        public static string LastSyncErrorMessage
        {
            get;
            set;
        }
        = string.Empty;

        /// <summary>
        /// Raised with a null sender and empty arguments. Because the monitor also raises it,
        /// handlers may run on a background thread.
        /// </summary>
        public static event EventHandler SyncStatusUpdated;

        public static void NotifySyncStatusChanged()
        {
            SyncStatusUpdated?.Invoke(null, EventArgs.Empty);
        }
        /// <summary>
        /// Both delegates are supplied from outside this class. Both must be set, and
        /// CloudSyncBaseUrl must be a valid http or https URL, for the transport path to count as
        /// configured.
        /// </summary>
        public static Func<string, string, string, string, bool> HybridTransportSender { get; set; }
        public static Func<bool> HybridTransportHealthProbe { get; set; }

        public static void Save()
        {
            // Loading the current config first keeps unrelated sections intact while only the sync
            // section is overwritten. If saving fails, the exception prevents ApplyRuntimeMode, so
            // the runtime stays in its previous mode.
            AppConfigService.AppConfigRoot config = AppConfigService.LoadSafe();
            WriteToConfig(config);

            if (!AppConfigService.SaveSafe(config))
            {
                throw new InvalidOperationException(Localization2.UiStrings.JnF());
            }

            ApplyRuntimeMode();
        }

        public static void Load()
        {
            LoadFromConfig(AppConfigService.LoadSafe());
        }

        public static void LoadFromConfig(AppConfigService.AppConfigRoot config)
        {
            // تحميل إعدادات المزامنة الحقيقية
            AppConfigService.SyncRuntimeSettings syncCfg = config?.Sync ?? new AppConfigService.SyncRuntimeSettings();

            // تحميل إعدادات HybridSync الحقيقية — المصدر الأعلى للحقيقة
            Classes.HybridSyncConfig hybCfg = Classes.HybridSyncConfig.Load();
            // Same readiness test as IsHybridEngineConfigured, computed here from this single
            // load.
            bool hybridEngineReady = hybCfg != null && hybCfg.Enabled &&
                                     !string.IsNullOrWhiteSpace(hybCfg.StationID);

            // A missing profile section falls back to a fixed profile name before the comparison
            // with the cloud profile name.
            string defaultProfile = config?.DatabaseProfiles?.DefaultProfile ?? Localization2.UiStrings.qM();
            bool cloudDefault = string.Equals(
                (defaultProfile ?? string.Empty).Trim(),
                Localization2.UiStrings.ql(),
                StringComparison.OrdinalIgnoreCase);

            // Precedence example: with the cloud profile as default and a valid saved mode other
            // than DirectOnline, the saved mode is used as is, even when the engine is ready. If
            // the saved mode is DirectOnline and the engine is ready, the result is HybridSync.
            // Without a ready engine, the last branch keeps DirectOnline. An undefined saved
            // number ends as StandaloneOffline unless the engine is ready.
            if (cloudDefault
                && Enum.IsDefined(typeof(SystemSyncMode), syncCfg.Mode)
                && syncCfg.Mode != (int)SystemSyncMode.DirectOnline)
            {
                CurrentSyncMode = (SystemSyncMode)syncCfg.Mode;
            }
            else if (hybridEngineReady)
            {
                CurrentSyncMode = SystemSyncMode.HybridSync;
            }
            else
            {
                CurrentSyncMode = Enum.IsDefined(typeof(SystemSyncMode), syncCfg.Mode)
                    ? (SystemSyncMode)syncCfg.Mode
                    : SystemSyncMode.StandaloneOffline;
            }

            // A blank base URL falls back to the default; any other value is trimmed.
            CloudSyncBaseUrl = string.IsNullOrWhiteSpace(syncCfg.CloudSyncBaseUrl)
                ? Localization2.UiStrings.uw()
                : syncCfg.CloudSyncBaseUrl.Trim();

            // محطة المزامنة: تأتي من HybridSyncConfig أولاً
            StationId = hybridEngineReady && !string.IsNullOrWhiteSpace(hybCfg.StationID)
                ? hybCfg.StationID.Trim()
                : (string.IsNullOrWhiteSpace(syncCfg.StationId)
                    ? Localization2.UiStrings.uX()
                    : syncCfg.StationId.Trim());

            // Non-positive values fall back to 5, the same rule WriteToConfig applies when saving.
            AutoSyncIntervalMinutes = syncCfg.AutoSyncIntervalMinutes > 0 ? syncCfg.AutoSyncIntervalMinutes : 5;
        }

        public static void WriteToConfig(AppConfigService.AppConfigRoot config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(Localization2.UiStrings.Jnf());
            }

            if (config.Sync == null)
            {
                config.Sync = new AppConfigService.SyncRuntimeSettings();
            }

            // The mode is stored as an int, and LoadFromConfig validates it with Enum.IsDefined
            // when reading it back.
            config.Sync.Mode = (int)CurrentSyncMode;
            config.Sync.CloudSyncBaseUrl = CloudSyncBaseUrl ?? string.Empty;
            config.Sync.StationId = StationId ?? string.Empty;
            config.Sync.AutoSyncIntervalMinutes = AutoSyncIntervalMinutes > 0 ? AutoSyncIntervalMinutes : 5;
        }

        public static bool IsHybridTransportConfigured
        {
            get
            {
                // Example: with both delegates set, a relative path or a URL with another scheme
                // such as ftp still makes this false.
                return HybridTransportSender != null
                    && HybridTransportHealthProbe != null
                    && Uri.TryCreate(CloudSyncBaseUrl, UriKind.Absolute, out Uri cloudUri)
                    && (cloudUri.Scheme == Uri.UriSchemeHttps || cloudUri.Scheme == Uri.UriSchemeHttp);
            }
        }

        public static bool IsHybridEngineConfigured
        {
            get
            {
                // Reloads HybridSyncConfig on every read, so frequent callers such as the monitor
                // loop and GetStatusSummary reload it each time.
                Classes.HybridSyncConfig cfg = Classes.HybridSyncConfig.Load();
                return cfg != null && cfg.Enabled && !string.IsNullOrWhiteSpace(cfg.StationID);
            }
        }

        public static bool IsSyncEngineEnabled
        {
            get
            {
                // True only in HybridSync mode, and either the transport path or the engine path
                // is enough.
                return CurrentSyncMode == SystemSyncMode.HybridSync
                    && (IsHybridTransportConfigured || IsHybridEngineConfigured);
            }
        }

        /// <summary>
        /// هل قاعدة البيانات الأساسية من إعدادات الاتصال محلية فقط؟
        /// يُستخدم لتجنب تحميل الواجهة بفحوصات شبكة SQL بلا فائدة في وضع Standalone.
        /// </summary>
        public static bool IsPrimaryConnectionLocalLoopback
        {
            get
            {
                try
                {
                    // A blank path and an unparsable connection string (through the catch) both
                    // count as local, so neither starts background checks on its own.
                    string raw = global::App.AppSettingsStore.Default.DbPath;
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        return true;
                    }

                    MySql.Data.MySqlClient.MySqlConnectionStringBuilder builder = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(raw);
                    // The host is compared trimmed and lower-cased against a fixed set of names
                    // from the string table. An empty server name also counts as local.
                    string host = (builder.Server ?? string.Empty).Trim().ToLowerInvariant();
                    return host.Length == 0
                        || host == Localization2.UiStrings.qy()
                        || host == Localization2.UiStrings.qY()
                        || host == Localization2.UiStrings.qZ()
                        || host == Localization2.UiStrings.El();
                }
                catch
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// هل يجب تشغيل فحوصات قاعدة البيانات في الخلفية (NetworkHealthMonitor)؟
        /// في Standalone مع قاعدة محلية لا يلزم؛ في وضع LAN / Cloud / Hybrid نحتاج الفحص.
        /// </summary>
        public static bool ShouldMonitorConnection
        {
            get
            {
                // Net result: true for DirectOnline, and for every other mode exactly when the
                // primary connection is not local. The MultiPcLanOffline check gives the same
                // answer as the final line.
                if (CurrentSyncMode == SystemSyncMode.DirectOnline)
                {
                    return true;
                }

                if (CurrentSyncMode == SystemSyncMode.MultiPcLanOffline && !IsPrimaryConnectionLocalLoopback)
                {
                    return true;
                }

                return !IsPrimaryConnectionLocalLoopback;
            }
        }

        /// <summary>
        /// The monitor runs when the connection needs watching or when the hybrid sync engine is
        /// on.
        /// </summary>
        public static bool ShouldRunBackgroundHealthMonitor =>
            ShouldMonitorConnection || IsSyncEngineEnabled;

        public static bool NetworkStateOwnedByMonitor => IsSyncEngineEnabled;

        public static void ApplyRuntimeMode()
        {
            // Stopping both first means a mode switch never leaves an old loop running. It also
            // lets StartMonitoring, which ignores calls while running, pick up the new interval.
            MelroliaNetworkHealthMonitor.StopMonitoring();
            MelroliaSyncWorker.StopWorker();
            // Reset before any new loop reports, and announced by the event at the end of this
            // method.
            CurrentNetworkState = SyncNetworkState.Offline;

            // An engine-configured hybrid setup takes precedence over the transport path, so
            // MelroliaSyncWorker is not started in that case.
            if (CurrentSyncMode == SystemSyncMode.HybridSync && IsHybridEngineConfigured)
            {
                // تشغيل محرك المزامنة الحقيقي (السحابة المباشرة)
                Classes.HybridPushEngine.Start();
                // مراقبة الشبكة كل 15 ثانية لتحديث واجهة المستخدم فقط
                MelroliaNetworkHealthMonitor.StartMonitoring(15);
            }
            else if (CurrentSyncMode == SystemSyncMode.HybridSync && IsHybridTransportConfigured)
            {
                MelroliaNetworkHealthMonitor.StartMonitoring(15);
                // Worker interval in seconds, e.g. 5 minutes gives 300, while 0 minutes gives the
                // 30-second floor.
                MelroliaSyncWorker.StartWorker(Math.Max(30, AutoSyncIntervalMinutes * 60));
            }
            else
            {
                // Neither the monitor nor the worker is started on this path, and the push engine
                // is stopped.
                Classes.HybridPushEngine.Stop();
            }

            NotifySyncStatusChanged();
        }

      public static void StopRuntime()
{
    // Stops all three components without resetting CurrentNetworkState or raising
    // SyncStatusUpdated.
    MelroliaSyncWorker.StopWorker();
    MelroliaNetworkHealthMonitor.StopMonitoring();
    Classes.HybridPushEngine.Stop();
}

        public static string GetStatusSummary()
        {
            switch (CurrentSyncMode)
            {
                case SystemSyncMode.StandaloneOffline:
                    return Localization2.UiStrings.JnG();
                case SystemSyncMode.MultiPcLanOffline:
                    // The role label is chosen by IsMasterLanNode, and the online or offline
                    // prefix by CurrentNetworkState.
                    string lanRole = IsMasterLanNode ? Localization2.UiStrings.JnH() : Localization2.UiStrings.Jng();
                    if (CurrentNetworkState != SyncNetworkState.Online)
                    {
                        return Localization2.UiStrings.Jnh() + lanRole + Localization2.UiStrings.EU();
                    }
                    return Localization2.UiStrings.JnI() + lanRole + Localization2.UiStrings.EU();
                case SystemSyncMode.DirectOnline:
                    if (CurrentNetworkState != SyncNetworkState.Online)
                    {
                        return Localization2.UiStrings.Jni();
                    }
                    return Localization2.UiStrings.JnJ();
                case SystemSyncMode.HybridSync:
                    // Hybrid checks run in order: unconfigured, then LocalOnlyUnmapped, then
                    // Syncing with the pending count, then Online with last sync time and an
                    // optional pending suffix. Anything else falls through to the offline text
                    // with the queued count.
                    if (!IsHybridTransportConfigured && !IsHybridEngineConfigured)
                    {
                        return Localization2.UiStrings.Jnj();
                    }

                    if (CurrentNetworkState == SyncNetworkState.LocalOnlyUnmapped)
                    {
                        return Localization2.UiStrings.JnK();
                    }

                    if (CurrentNetworkState == SyncNetworkState.Syncing)
                    {
                        return string.Format(Localization2.UiStrings.Jnk(), PendingOutboxCount);
                    }

                    if (CurrentNetworkState == SyncNetworkState.Online)
                    {
                        // A missing LastSyncTime is shown as a fixed placeholder text instead of a
                        // formatted date.
                        string lastSync = LastSyncTime.HasValue
                            ? LastSyncTime.Value.ToString(Localization2.UiStrings.ecX())
                            : Localization2.UiStrings.JnL();
                        string pending = PendingOutboxCount > 0
                            ? string.Format(Localization2.UiStrings.Jnl(), PendingOutboxCount)
                            : string.Empty;
                        return Localization2.UiStrings.JnM() + lastSync + pending;
                    }

                    string queued = PendingOutboxCount > 0
                        ? string.Format(Localization2.UiStrings.Jnm(), PendingOutboxCount)
                        : Localization2.UiStrings.EmptyValueText();
                    return Localization2.UiStrings.JnN() + queued;
                // Covers mode values outside the four named cases, such as an undefined number
                // cast into the enum.
                default:
                    return Localization2.UiStrings.Jnn();
            }
        }
    }
}
