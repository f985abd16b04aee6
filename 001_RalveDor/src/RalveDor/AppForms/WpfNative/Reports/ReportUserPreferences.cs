/*
 * Keeps per-user report preferences in a replaceable key-value store: an autorun flag per report,
 * a favorites list and a recent list. Each key ends with "::" and the current user id, and each
 * list is stored as one comma-joined string. Read and Write turn IO and access failures into a
 * logged warning with an empty value, so callers fall back to their defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RalveDor.Models;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public static class ReportUserPreferences
    {
        private const int MaxRecent = 8;
        /// <summary>
        /// Assigning null to Store restores the preference-file store, so _store is never null.
        /// </summary>
        private static IReportFilterStore _store = new PreferenceReportFilterStore();

        public static IReportFilterStore Store
        {
            get { return _store; }
            set { _store = value ?? new PreferenceReportFilterStore(); }
        }

        private static string UserSuffix
        {
            // Recomputed on every access, so keys follow whoever the current user is at call time.
            get { return "::" + ReportLookupService.SafeCurrentUserId().ToString(CultureInfo.InvariantCulture); }
        }

        public static bool AutoRun(string reportKey, bool fallback)
        {
            var raw = Read("report." + ReportFilterState.SanitizeKeyPart(reportKey) + "autorun" + UserSuffix);
            // Only exact "1" and "0" are recognised. A missing or empty value, any other text or a
            // failed read returns fallback.
            if (raw == "1")
            {
                return true;
            }
            if (raw == "0")
            {
                return false;
            }
            return fallback;
        }

        public static void SetAutoRun(string reportKey, bool enabled)
        {
            Write("report." + ReportFilterState.SanitizeKeyPart(reportKey) + "autorun" + UserSuffix, enabled ? "1" : "0");
        }

        public static IReadOnlyList<string> Favorites()
        {
            return Split(Read("nav.favorites" + UserSuffix));
        }

        public static bool IsFavorite(string navName)
        {
            return !string.IsNullOrWhiteSpace(navName) && Favorites().Any(value => string.Equals(value, navName, StringComparison.OrdinalIgnoreCase));
        }

        public static bool ToggleFavorite(string navName)
        {
            if (string.IsNullOrWhiteSpace(navName))
            {
                return false;
            }

            var values = Favorites().ToList();
            // Matching ignores case, and every stored spelling is removed before the trimmed name
            // is added back at the front. Toggling "Sales" while "sales" is stored therefore
            // removes it and returns false.
            var added = !values.Any(value => string.Equals(value, navName, StringComparison.OrdinalIgnoreCase));
            values.RemoveAll(value => string.Equals(value, navName, StringComparison.OrdinalIgnoreCase));
            if (added)
            {
                values.Insert(0, navName.Trim());
            }

            // Keeps at most 40 favorites. Returns true when the name is now a favorite.
            Write("nav.favorites" + UserSuffix, string.Join(",", values.Take(40)));
            return added;
        }

        public static IReadOnlyList<string> Recent()
        {
            return Split(Read("nav.recent" + UserSuffix));
        }

        public static void PushRecent(string navName)
        {
            if (string.IsNullOrWhiteSpace(navName))
            {
                return;
            }

            var values = Recent().ToList();
            values.RemoveAll(value => string.Equals(value, navName, StringComparison.OrdinalIgnoreCase));
            // Moves the name to the front without duplicates and cuts the list to MaxRecent. For
            // example, pushing "B" onto a, b, c gives B, a, c.
            values.Insert(0, navName.Trim());
            Write("nav.recent" + UserSuffix, string.Join(",", values.Take(MaxRecent)));
        }

        private static IReadOnlyList<string> Split(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new List<string>();
            }

            // Entries are separated by commas, so a name containing a comma comes back as several
            // names. Among duplicates that differ only in case, the first is kept.
            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string Read(string key)
        {
            try
            {
                // Only IO and access errors are caught; any other exception from the store reaches
                // the caller.
                return _store.Read(key) ?? string.Empty;
            }
            catch (IOException ex)
            {
                LogStoreFailure(ex);
                return string.Empty;
            }
            catch (UnauthorizedAccessException ex)
            {
                LogStoreFailure(ex);
                return string.Empty;
            }
        }

        private static void Write(string key, string value)
        {
            try
            {
                _store.Write(key, value ?? string.Empty);
            }
            catch (IOException ex)
            {
                // A failed write is logged and dropped, so the stored preference keeps its old
                // value.
                LogStoreFailure(ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                LogStoreFailure(ex);
            }
        }

        private static void LogStoreFailure(Exception ex)
        {
            MelroliaErrorHandling.TryLogException(
                ex,
                MelroliaErrorCategory.Ui,
                sourceService: "ReportUserPreferences",
                operationName: "Report.Preferences.Read",
                userMessage: "تعذر قراءة أو حفظ تفضيلات التقارير؛ تستخدم الشاشة القيمة الافتراضية.",
                severity: MelroliaErrorSeverity.Warning);
        }
    }

    /// <summary>
    /// The default report filter store: the program's per-user preference file. Keys arrive already
    /// ending with the user id (ReportUserPreferences), so they are stored as given.
    /// </summary>
    public sealed class PreferenceReportFilterStore : IReportFilterStore
    {
        public string Read(string key)
        {
            return RalveDor.Classes.UserDocumentPrintPreferenceStore.Get(key, string.Empty);
        }

        public void Write(string key, string value)
        {
            RalveDor.Classes.UserDocumentPrintPreferenceStore.Set(key, value);
        }
    }
}
