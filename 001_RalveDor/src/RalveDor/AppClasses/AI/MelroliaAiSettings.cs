/*
 * Holds the AI feature's settings and stores them as JSON in the same directory as the app
 * settings file, keeping one process-wide cached copy. Load reads the file once, decrypts the key,
 * normalizes the values and caches them, and it hands out clones so that edits don't reach the
 * cache until Save runs. Save normalizes the settings, writes the key in protected form with an
 * "enc:" prefix, writes to a temp file, copies it over the target and then replaces the cache.
 * TryConsumeUsage counts monthly calls by calling Load and Save while it holds the same lock.
 */
global using DaqiqAiSettings = RalveDor.AppClasses.AI.MelroliaAiSettings;
global using DaqiqAiSettingsStore = RalveDor.AppClasses.AI.MelroliaAiSettingsStore;
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using App;
using RalveDor.AppSettings;
using RalveDor.Models;

namespace RalveDor.AppClasses.AI
{
    public sealed class MelroliaAiSettings
    {
        public bool Enabled { get; set; }
        public string Provider { get; set; } = "Groq";
        public string ApiKey { get; set; } = "";
        public string Model { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public bool SendNames { get; set; }
        public int MaxMonthlyCalls { get; set; }
        public string UsageMonth { get; set; } = "";
        public int UsageCount { get; set; }

        /// <summary>
        /// Only "OpenAiCompatible", with case ignored, selects that kind. Any other text, including
        /// unknown names, is treated as Groq.
        /// </summary>
        public MelroliaAiProvider ProviderKind
        {
            get { return string.Equals(Provider, "OpenAiCompatible", StringComparison.OrdinalIgnoreCase) ? MelroliaAiProvider.OpenAiCompatible : MelroliaAiProvider.Groq; }
        }

        /// <summary>True when AI can be used: provider on and (API key set, or OpenAI-compatible with a base URL).</summary>
        public bool IsUsable
        {
            get
            {
                if (!Enabled)
                    return false;
                // An OpenAI-compatible endpoint with a base URL counts as usable without a key.
                // For example, Enabled with Provider "openaicompatible", a BaseUrl set and ApiKey
                // "" gives true.
                if (ProviderKind == MelroliaAiProvider.OpenAiCompatible && !string.IsNullOrWhiteSpace(BaseUrl))
                    return true;
                return !string.IsNullOrWhiteSpace(ApiKey);
            }
        }

        /// <summary>Model to use: saved value if set, otherwise the provider default.</summary>
        public string EffectiveModel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Model))
                    return Model.Trim();
                // The OpenAiCompatible default is empty, so EffectiveModel returns "" when that
                // provider has no saved model.
                return MelroliaAiSettingsStore.DefaultModelFor(ProviderKind);
            }
        }

        /// <summary>
        /// Every property is a string, bool or int, so changing the clone never changes the
        /// original.
        /// </summary>
        public MelroliaAiSettings Clone()
        {
            return new MelroliaAiSettings
            {
                Enabled = Enabled,
                Provider = Provider,
                ApiKey = ApiKey,
                Model = Model,
                BaseUrl = BaseUrl,
                SendNames = SendNames,
                MaxMonthlyCalls = MaxMonthlyCalls,
                UsageMonth = UsageMonth,
                UsageCount = UsageCount
            };
        }
    }

    /// <summary>
    /// Persists AI settings to <c>ai-settings.json</c> next to the app settings file.
    /// The API key is stored protected inside the JSON file.
    /// </summary>
    public static class MelroliaAiSettingsStore
    {
        /// <summary>
        /// Guards _cached and all file access. C# locks are reentrant on the same thread, and
        /// TryConsumeUsage relies on this when it calls Load and Save inside its own lock.
        /// </summary>
        private static readonly object Gate = new object();
        private const string FileName = "ai-settings.json";
        /// <summary>
        /// A key that starts with this prefix is treated as already protected. A key without it is
        /// read as plain text and gets protected on the next save.
        /// </summary>
        private const string EncPrefix = "enc:";
        /// <summary>
        /// Stays null until the first successful Load or Save. Callers only ever receive clones,
        /// never this instance.
        /// </summary>
        private static MelroliaAiSettings _cached;

        public const string GroqDefaultModel = "llama-3.3-70b-versatile";

        public static string DefaultModelFor(MelroliaAiProvider provider)
        {
            switch (provider)
            {
                case MelroliaAiProvider.Groq:
                    return GroqDefaultModel;
                case MelroliaAiProvider.OpenAiCompatible:
                    return "";
                default:
                    return GroqDefaultModel;
            }
        }

        /// <summary>
        /// Falls back to the application base directory when the app settings path can't be turned
        /// into a directory, or when the result is blank.
        /// </summary>
        public static string SettingsFilePath()
        {
            string dir;
            try
            {
                dir = Path.GetDirectoryName(AppConfigService.GetAppSettingsPath());
            }
            catch (ArgumentException)
            {
                dir = AppDomain.CurrentDomain.BaseDirectory;
            }
            catch (PathTooLongException)
            {
                dir = AppDomain.CurrentDomain.BaseDirectory;
            }
            catch (NotSupportedException)
            {
                dir = AppDomain.CurrentDomain.BaseDirectory;
            }

            if (string.IsNullOrWhiteSpace(dir))
                dir = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(dir, FileName);
        }

        public static MelroliaAiSettings Load()
        {
            lock (Gate)
            {
                // Once the cache is set, the file is not read again, so changes made to it by
                // other means are not seen while the cache is set.
                if (_cached != null)
                    return _cached.Clone();

                var fresh = new MelroliaAiSettings();
                try
                {
                    var path = SettingsFilePath();
                    if (File.Exists(path))
                    {
                        var json = File.ReadAllText(path, Encoding.UTF8);
                        var js = new JavaScriptSerializer();
                        var loaded = js.Deserialize<MelroliaAiSettings>(json);
                        if (loaded != null)
                        {
                            fresh = loaded;
                            // The in-memory settings hold the decrypted key. If decryption fails,
                            // the key becomes "" rather than failing the whole load.
                            fresh.ApiKey = DecryptSecret(fresh.ApiKey);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read or parse failure falls back to defaults (disabled, Groq), and those
                    // defaults are cached. A damaged file therefore yields defaults until the next
                    // Save.
                    LogStoreException(ex, "AI_Settings_Load_Failed", "Could not read the AI settings file.");
                    fresh = new MelroliaAiSettings();
                }

                Normalize(fresh);
                _cached = fresh;
                return _cached.Clone();
            }
        }

        public static bool Save(MelroliaAiSettings settings, out string errorMessage)
        {
            errorMessage = "";
            if (settings == null)
            {
                errorMessage = "Settings were empty.";
                return false;
            }

            lock (Gate)
            {
                try
                {
                    // Normalize changes the caller's object, so the caller sees trimmed and
                    // corrected values after saving.
                    Normalize(settings);
                    var onDisk = settings.Clone();
                    // An empty key stays empty, and a key already starting with "enc:" is written
                    // unchanged. Any other key is protected and prefixed, so "abc" becomes "enc:"
                    // plus its protected form.
                    onDisk.ApiKey = string.IsNullOrWhiteSpace(settings.ApiKey)
                        ? ""
                        : (settings.ApiKey.StartsWith(EncPrefix, StringComparison.OrdinalIgnoreCase)
                            ? settings.ApiKey
                            : (EncPrefix + DataProtector.Protect(settings.ApiKey)));

                    var js = new JavaScriptSerializer();
                    var json = js.Serialize(onDisk);
                    var path = SettingsFilePath();
                    AppConfigService.EnsureParentDirectory(path);
                    // Writing the full JSON to a uniquely named temp file first means a failed
                    // write leaves the existing file untouched. The finally block removes the temp
                    // file in every case.
                    var temp = path + ".tmp." + Guid.NewGuid().ToString("N");
                    try
                    {
                        File.WriteAllText(temp, json, Encoding.UTF8);
                        File.Copy(temp, path, true);
                    }
                    finally
                    {
                        try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                    }

                    // The cache takes the unencrypted clone, which matches what Load produces
                    // after decrypting.
                    _cached = settings.Clone();
                    return true;
                }
                catch (Exception ex)
                {
                    LogStoreException(ex, "AI_Settings_Save_Failed", "Could not write the AI settings file.");
                    // The caller only gets a general message. The exception details go to the log.
                    errorMessage = "Failed to save AI settings.";
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks the monthly cap and consumes one AI call. Returns false and sets
        /// <paramref name="errorMessage"/> when the monthly limit has been reached.
        /// </summary>
        internal static bool TryConsumeUsage(MelroliaAiSettings effective, out string errorMessage)
        {
            errorMessage = "";
            // A null settings object or a cap of 0 or less means unlimited. Nothing is counted or
            // saved in that case.
            if (effective == null || effective.MaxMonthlyCalls <= 0)
                return true; // 0 = never set => unlimited

            lock (Gate)
            {
                // The count comes from the stored settings, not from the caller's copy. The cap,
                // however, is read from the caller's copy.
                var current = Load();
                // The month key uses local time in "yyyy-MM" form. If the stored month differs
                // from the current one, UsageCount resets to 0 before the check.
                var currentMonth = DateTime.Now.ToString("yyyy-MM");
                if (!string.Equals(current.UsageMonth, currentMonth, StringComparison.Ordinal))
                {
                    current.UsageMonth = currentMonth;
                    current.UsageCount = 0;
                }

                // With a cap of 100, a count of 100 is refused. A count of 99 becomes 100 and the
                // call is allowed.
                if (current.UsageCount >= effective.MaxMonthlyCalls)
                {
                    errorMessage = "AI monthly usage limit reached (" + effective.MaxMonthlyCalls + " calls). Contact the software maker.";
                    return false;
                }

                current.UsageCount++;
                effective.UsageMonth = current.UsageMonth;
                effective.UsageCount = current.UsageCount;
                string saveError;
                // The Save result is ignored. If Save fails the cache is not updated, so the
                // increment is lost but the call still goes ahead.
                Save(current, out saveError);
                return true;
            }
        }

        /// <summary>
        /// Called by both Load and Save, so stored and cached settings always pass through the same
        /// clean-up.
        /// </summary>
        private static void Normalize(MelroliaAiSettings d)
        {
            if (d == null)
                return;
            d.Provider = string.IsNullOrWhiteSpace(d.Provider) ? "Groq" : d.Provider.Trim();
            d.ApiKey = (d.ApiKey ?? "").Trim();
            d.Model = (d.Model ?? "").Trim();
            d.BaseUrl = (d.BaseUrl ?? "").Trim();
            // A provider stored as "OpenAI" is rewritten to Groq, and its model is replaced with
            // the Groq default.
            if (string.Equals(d.Provider, "OpenAI", StringComparison.OrdinalIgnoreCase))
            {
                d.Provider = "Groq";
                d.Model = GroqDefaultModel;
            }
            // A Groq entry with no model gets the default written in explicitly. OpenAiCompatible
            // keeps an empty model.
            if (d.ProviderKind == MelroliaAiProvider.Groq &&
                string.IsNullOrWhiteSpace(d.Model))
            {
                d.Model = GroqDefaultModel;
            }
            d.UsageMonth = (d.UsageMonth ?? "").Trim();
            // Negative values are clamped to 0. In TryConsumeUsage a cap of 0 means unlimited.
            if (d.MaxMonthlyCalls < 0)
                d.MaxMonthlyCalls = 0;
            if (d.UsageCount < 0)
                d.UsageCount = 0;
        }

        private static string DecryptSecret(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            // A value without the prefix is returned as-is, so plain keys in the file still work.
            if (!value.StartsWith(EncPrefix, StringComparison.OrdinalIgnoreCase))
                return value;
            try
            {
                return DataProtector.Unprotect(value.Substring(EncPrefix.Length));
            }
            catch (Exception ex)
            {
                // Because a failed decrypt yields an empty key, IsUsable becomes false unless the
                // provider is OpenAiCompatible with a base URL.
                LogStoreException(ex, "AI_Settings_Decrypt_Failed", "Could not decrypt the stored API key.");
                return "";
            }
        }

        /// <summary>
        /// Any exception thrown while logging is swallowed here, so a logging failure can't break
        /// loading or saving settings.
        /// </summary>
        private static void LogStoreException(Exception ex, string operation, string detail)
        {
            try
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.General,
                    operation,
                    null,
                    "AiSettings.Store",
                    detail,
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
            }
            catch (Exception)
            {
                // Never let logging break settings I/O.
            }
        }
    }
}
