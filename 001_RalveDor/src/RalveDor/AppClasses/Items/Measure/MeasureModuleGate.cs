/*
 * Decides whether the measured-items module (sales by square and linear metre) is available and
 * switched on, and shows an information dialog when it is not. HasSchema probes the database for
 * the measure schema, and HasMeasureItems counts measure items. IsEnabled combines both with an
 * explicit setting and the selected business types. The two probe results are cached in static
 * fields guarded by Sync, each with its own timestamp. InvalidateCache clears them and is
 * registered with DaqiqDatabaseContext in the static constructor, while GetDisableRefusal queries
 * fresh each time to say whether the module may be switched off.
 */
using System;
using RalveDor.AppClasses.Items.QuickImport;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Items.Measure
{
    public static class MeasureModuleGate
    {
        public const string ModuleTitle = "المرمر والسيراميك (أصناف القياس)";

        public const string ModuleOffMessage =
            "وحدة المرمر والسيراميك (البيع بالمتر المربع والطولي) غير مفعّلة.\n" +
            "فعّلها من: الإعدادات المركزية ← المرمر والسيراميك، أو بدّل نوع العمل إلى «مرمر وسيراميك وبورسلين».";

        /// <summary>
        /// Guards the four cache fields below; it is never held while the database is queried.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Null means not yet probed. A true result is kept until InvalidateCache, and a false one
        /// only for NegativeProbeTtl.
        /// </summary>
        private static bool? _hasSchema;

        private static DateTime _hasSchemaAtUtc = DateTime.MinValue;

        /// <summary>
        /// Cached item-existence result, which expires after ItemsProbeTtl whether it is true or
        /// false.
        /// </summary>
        private static bool? _hasItems;

        private static DateTime _hasItemsAtUtc = DateTime.MinValue;

        /// <summary>
        /// Set on the first schema-probe failure and never reset, not even by InvalidateCache, so
        /// such failures are logged once per process.
        /// </summary>
        private static bool _probeFailureLogged;

        private static readonly TimeSpan NegativeProbeTtl = TimeSpan.FromSeconds(60d);

        private static readonly TimeSpan ItemsProbeTtl = TimeSpan.FromSeconds(60d);

        static MeasureModuleGate()
        {
            // Registers InvalidateCache as a callback with DaqiqDatabaseContext, so the context
            // can reset these caches.
            DaqiqDatabaseContext.Register(Localization2.UiStrings.KqS(), () => InvalidateCache());
        }

        public static void InvalidateCache()
        {
            lock (Sync)
            {
                _hasSchema = null;
                _hasSchemaAtUtc = DateTime.MinValue;
                _hasItems = null;
                _hasItemsAtUtc = DateTime.MinValue;
            }
            // The quick-import profile cache is cleared as well, outside the lock, whenever these
            // caches are.
            QuickImportProfileService.Invalidate();
        }

        public static bool HasSchema()
        {
            lock (Sync)
            {
                // تأكيد الحضور احتجاز مؤبّد؛ الغياب ينتهي رغم ذلك عند انقضاء الاحتجاز لئلا يُخفي
                // إضافة موديول قياس بعد فتح التطبيق.
                if (_hasSchema == true)
                {
                    return true;
                }
                // A stored false is served for 60 seconds after it was recorded; the first call
                // after that probes again.
                if (_hasSchema == false && DateTime.UtcNow - _hasSchemaAtUtc < NegativeProbeTtl)
                {
                    return false;
                }
            }

            bool ok;
            try
            {
                // With no database applied, this returns false without storing anything, so the
                // next call probes again instead of waiting out the TTL.
                if (!DatabaseAccess.IsDatabaseApplied)
                {
                    return false;
                }
                using (var db = new DatabaseAccess())
                {
                    // The probe runs outside the lock, so two callers may probe at once; whichever
                    // stores its result last wins.
                    ok = DaqiqSchemaContract.HasMeasureSchema(db);
                }
            }
            catch (Exception ex)
            {
                // غياب الجداول أمر متوقع (الموديول غير مثبّت) — التسجيل مرة واحدة فقط
                if (!_probeFailureLogged)
                {
                    _probeFailureLogged = true;
                    DaqiqErrorHandling.TryLogException(
                        ex,
                        DaqiqErrorCategory.Database,
                        Localization2.UiStrings.Kqs(),
                        null,
                        Localization2.UiStrings.KqS(),
                        Localization2.UiStrings.KqT(),
                        severity: DaqiqErrorSeverity.Error);
                }
                // A failed probe counts as no schema and is cached as false, just like a real
                // miss.
                ok = false;
            }

            lock (Sync)
            {
                _hasSchema = ok;
                _hasSchemaAtUtc = DateTime.UtcNow;
            }
            return ok;
        }

        public static bool HasMeasureItems()
        {
            // Without the schema there is nothing to count; this call also reuses or refreshes the
            // schema cache.
            if (!HasSchema())
            {
                return false;
            }

            lock (Sync)
            {
                // Unlike HasSchema, a true result here also expires after 60 seconds, so deleting
                // the last measure item is eventually noticed.
                if (_hasItems.HasValue && DateTime.UtcNow - _hasItemsAtUtc < ItemsProbeTtl)
                {
                    return _hasItems.Value;
                }
            }

            bool any;
            try
            {
                using (var db = new DatabaseAccess())
                {
                    any = MeasureItemService.CountMeasureItems(db) > 0;
                }
            }
            catch (Exception ex)
            {
                // Unlike schema failures, every failed count is logged, as a warning. Caching
                // false below limits how often the query is retried.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Database,
                    "فشل فحص وجود أصناف قياس كدعم إضافي.",
                    null,
                    Localization2.UiStrings.KqS(),
                    Localization2.UiStrings.KqU(),
                    severity: DaqiqErrorSeverity.Warning);
                lock (Sync)
                {
                    _hasItems = false;
                    _hasItemsAtUtc = DateTime.UtcNow;
                }
                return false;
            }

            lock (Sync)
            {
                _hasItems = any;
                _hasItemsAtUtc = DateTime.UtcNow;
            }
            return any;
        }

        /// <summary>
        /// Checks run in this order: no schema means off, then an explicit setting wins, then any
        /// selected business type that defaults on, and finally whether measure items exist. With
        /// the setting absent and no such business type selected, a database that holds measure
        /// items still reports enabled.
        /// </summary>
        public static bool IsEnabled()
        {
            if (!HasSchema())
            {
                return false;
            }

            var raw = DaqiqSettingsService.GetString(DaqiqSettingsKeys.MeasureModuleUiEnabled, null);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var value = raw.Trim();
                // The setting is trimmed and compared case-insensitively, so " TRUE " enables and
                // "0" disables; other text such as "yes" falls through to the defaults.
                if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            foreach (var type in DaqiqBusinessTypeService.SelectedTypes)
            {
                if (IsDefaultForBusinessType(type))
                {
                    return true;
                }
            }

            return HasMeasureItems();
        }

        /// <summary>الافتراضي للموديول عند غياب الإعداد الصريح.</summary>
        public static bool IsDefaultForBusinessType(DaqiqBusinessType type)
        {
            // Only these two types default on; every other type relies on the setting or on
            // existing items.
            return type == DaqiqBusinessType.Tiles
                || type == DaqiqBusinessType.Comprehensive;
        }

        /// <summary>
        /// سبب رفض إطفاء الموديول إن وُجدت أصناف قياس — وإلا <c>null</c> (يُطفأ).
        /// </summary>
        public static string GetDisableRefusal()
        {
            // Counts directly rather than using the cached HasMeasureItems result, so the decision
            // reflects current data.
            int itemCount;
            try
            {
                using (var db = new DatabaseAccess())
                {
                    itemCount = MeasureItemService.CountMeasureItems(db);
                }
            }
            catch (Exception ex)
            {
                // تعذّر الفحص ≠ «لا أصناف»: نرفض التعطيل بدل إطفاء موديول قد يحوي بيانات
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Database,
                    "تعذّر فحص أصناف القياس قبل تعطيل الموديول.",
                    null,
                    Localization2.UiStrings.KqS(),
                    severity: DaqiqErrorSeverity.Error);
                return "تعذّر فحص أصناف القياس الآن.\nلن يُعطَّل الموديول حتى ينجح الفحص — لا يُعطَّل موديول قد يحوي بيانات إلا بعلم.";
            }

            // A zero count means nothing depends on the module, so null lets the caller proceed;
            // with 3 items the message names 3.
            if (itemCount <= 0)
            {
                return null;
            }

            return "يوجد " + itemCount.ToString()
                   + " صنف قياس مرتبطاً بالموديول. أوقف بيعها قبل التعطيل.";
        }

        /// <summary>
        /// Returns true when enabled. Otherwise it shows ModuleOffMessage in an information dialog
        /// for owner (which defaults to null) and returns false, so the caller should stop.
        /// </summary>
        public static bool EnsureEnabled(object owner = null)
        {
            if (IsEnabled())
            {
                return true;
            }

            // تحذير فقط (لا استبيان خطأ)
            DaqiqDialogs.Info(owner, ModuleTitle, ModuleOffMessage);
            return false;
        }
    }
}
