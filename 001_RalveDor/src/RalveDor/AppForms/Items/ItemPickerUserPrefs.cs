/*
 * Keeps each user's item picker window size and hidden column list in DaqiqSettingsService, under
 * keys that end in the current user id. The id is read again on every call, so preferences follow
 * whoever is logged in when the read or write happens. Every public method catches any exception,
 * logs it as a UI warning through TryLogIgnored and returns no value or an empty one, so a
 * settings failure does not reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.Linq;
using RalveDor.Models;
using System.Windows.Forms;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// تفضيلات شخصية لشاشة اختيار الأصناف. المفتاح يُربط بالمستخدم الحالي في
    /// كل مرة (لا نعتمد على متغير ثابت) — لأن تسجيل الدخول قد يتم بعد تشغيل
    /// البرنامج. الحفظ يتم عبر DaqiqSettingsService.
    /// </summary>
    public static class ItemPickerUserPrefs
    {
        private const string SizeKeyPrefix = "ItemPicker.Size.U";
        private const string ColumnsKeyPrefix = "ItemPicker.HiddenColumns.U";

        private static int CurrentUserIdSafe()
        {
            // A configuration error yields 0, so reads and writes then use the keys ending in U0.
            try { return global::App.AppSettings2.Default.CurrentUserID; }
            catch (ConfigurationErrorsException) { return 0; }
        }

        private static string SizeKey()
        {
            return SizeKeyPrefix + CurrentUserIdSafe().ToString(CultureInfo.InvariantCulture);
        }

        private static string ColumnsKey()
        {
            return ColumnsKeyPrefix + CurrentUserIdSafe().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// يقرأ حجم النافذة المحفوظ (عرض x ارتفاع). مقيد بحدود منطقية لتفادي
        /// حجم غير قابل للاستخدام.
        /// </summary>
        public static bool TryGetSize(out int width, out int height)
        {
            width = 0; height = 0;
            try
            {
                var raw = DaqiqSettingsService.GetString(SizeKey(), string.Empty);
                if (string.IsNullOrWhiteSpace(raw)) return false;
                // The stored form is "width;height" in invariant digits, such as "1024;768"; a
                // different part count or an unparseable part returns false with both outs left at
                // 0.
                var parts = raw.Split(';');
                if (parts.Length != 2) return false;
                int w, h;
                if (!int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out w)) return false;
                if (!int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out h)) return false;
                // Accepted widths run from 320 to 6000 and heights from 200 to 4000, so "300;768"
                // is rejected.
                if (w < 320 || h < 200 || w > 6000 || h > 4000) return false;
                width = w; height = h;
                return true;
            }
            catch (Exception ex)
            {
                TryLogIgnored(ex, "POS.ItemPicker.UserPrefs.GetSize");
                return false;
            }
        }

        public static void SaveSize(int width, int height)
        {
            try
            {
                // No range check is done on save, so an out-of-range size is stored but then
                // rejected by TryGetSize.
                DaqiqSettingsService.Set(SizeKey(),
                    width.ToString(CultureInfo.InvariantCulture) + ";" + height.ToString(CultureInfo.InvariantCulture),
                    CurrentUserIdSafe(), "POS.ItemPicker.UserPrefs.SaveSize");
            }
            catch (Exception ex)
            {
                TryLogIgnored(ex, "POS.ItemPicker.UserPrefs.SaveSize");
            }
        }

        public static IReadOnlyList<string> HiddenColumns()
        {
            try
            {
                var raw = DaqiqSettingsService.GetString(ColumnsKey(), string.Empty);
                if (string.IsNullOrWhiteSpace(raw)) return new List<string>();
                // Splits on commas, trims, drops blanks and removes case-insensitive duplicates
                // keeping the first, so " a, A ,b,," gives a and b.
                return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                TryLogIgnored(ex, "POS.ItemPicker.UserPrefs.GetHiddenColumns");
                return new List<string>();
            }
        }

        public static void SaveHiddenColumns(IEnumerable<string> keys)
        {
            try
            {
                // A null sequence saves an empty string, which reads back as an empty list;
                // duplicates are kept here and removed only when read.
                var clean = string.Join(",",
                    (keys ?? new string[0]).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()));
                DaqiqSettingsService.Set(ColumnsKey(), clean, CurrentUserIdSafe(),
                    "POS.ItemPicker.UserPrefs.SaveHiddenColumns");
            }
            catch (Exception ex)
            {
                TryLogIgnored(ex, "POS.ItemPicker.UserPrefs.SaveHiddenColumns");
            }
        }

        private static void TryLogIgnored(Exception ex, string where)
        {
            // Logs at warning severity with the caller's operation name as the location, so
            // swallowed failures still leave a trace.
            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, where, null,
                "DIAG: أداة اختيار الصنف — خطأ في قراءة/حفظ تفضيلات المستخدم (الحجم أو الأعمدة)",
                "Picker user prefs error", null, null, null, DaqiqErrorSeverity.Warning);
        }
    }
}
