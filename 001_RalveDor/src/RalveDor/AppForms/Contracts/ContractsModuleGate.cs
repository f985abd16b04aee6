using System;
using System.Linq;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppForms.Contracts
{
    /// <summary>
    /// بوّابة وحدة العقود والمقاولات: مفتاح تفعيل مستقل (لا يشترط تغيير نوع النشاط)
    /// مع احترام اختيارات نوع النشاط القائمة.
    /// </summary>
    public static class ContractsModuleGate
    {
        public const string ModuleOffMessage =
            "وحدة العقود والمقاولات غير مفعّلة.\n" +
            "فعّلها من: الإعدادات المركزية ← المشاريع والعقود، أو بدّل نوع العمل إلى «مقاولات ومشاريع».";

        public const string ModuleSchemaMissingMessage =
            "جداول وحدة العقود غير موجودة في هذه القاعدة (أو تعذّرت قراءتها).\n" +
            "لا علاقة للأمر بمفتاح تفعيل الوحدة: " +
            "افتح (تهيئة قاعدة البيانات) وطبّق بنية العقود، وتأكد من الاتصال بقاعدة البيانات، ثم أعد فتح الشاشة.";

        /// <summary>
        /// Set on the first failed schema probe so repeated failures log only once. InvalidateCache
        /// never resets it, so it stays set for the life of the process.
        /// </summary>
        private static bool _schemaProbeFailureLogged;

        // ─── ذاكرة مؤقتة قصيرة لنتائج الاستعلامات ────────────────────────────
        // الذاكرة المؤقتة تُبقي سلوكاً مطابقاً (نفس القيم) مع تقليل الاستعلامات
        // بعد أول فحص. كل استعلام يفتح اتصاله الخاص.
        private static readonly object Sync = new object();

        /// <summary>
        /// نتيجة «الجداول موجودة» لا تُلغى إلا عبر <see cref="InvalidateCache"/>.
        /// نعم (true) قطعياً. لا (false) قد تكون عارضة (قاعدة غير متاحة عند الفحص)
        /// فيعاد الفحص — لكن بعد مهلة قصيرة.
        /// </summary>
        private static bool? _hasSchema;
        private static DateTime _hasSchemaAtUtc = DateTime.MinValue;
        /// <summary>
        /// A negative schema or data result is reused for 60 seconds before the database is asked
        /// again; a positive result stays until InvalidateCache runs.
        /// </summary>
        private static readonly TimeSpan NegativeProbeTtl = TimeSpan.FromSeconds(60);

        /// <summary>
        /// «توجد بيانات مشاريع/عقود» تتغيّر بالإدخال العادي (مشروع/عقد جديد)،
        /// فيعاد فحص النتيجة السلبية بعد المهلة نفسها.
        /// </summary>
        private static bool? _hasData;
        private static DateTime _hasDataAtUtc = DateTime.MinValue;
        private static bool _dataProbeFailureLogged;

        static ContractsModuleGate()
        {
            // تغيير بنية القاعدة (تهيئة/ترقية/نسخة جديدة) يُلغي الذاكرة المؤقتة.
            DaqiqDatabaseContext.Register("ClsDb", InvalidateCache);
        }

        /// <summary>يُلغي جميع النتائج المخزّنة مؤقتاً.</summary>
        public static void InvalidateCache()
        {
            lock (Sync)
            {
                _hasSchema = null;
                _hasSchemaAtUtc = DateTime.MinValue;
                _hasData = null;
                _hasDataAtUtc = DateTime.MinValue;
            }
        }

        /// <summary>جداول وحدة العقود موجودة في قاعدة البيانات.</summary>
        public static bool HasSchema()
        {
            lock (Sync)
            {
                if (_hasSchema == true) return true;
                if (_hasSchema == false && DateTime.UtcNow - _hasSchemaAtUtc < NegativeProbeTtl) return false;
            }

            // The probe runs outside the lock, so concurrent callers may each query the database.
            // The last one to finish decides the cached value.
            bool result;
            try
            {
                using (var db = new DatabaseAccess())
                    result = DaqiqSchemaContract.HasContractsSchema(db);
            }
            catch (Exception ex)
            {
                if (!_schemaProbeFailureLogged)
                {
                    _schemaProbeFailureLogged = true;
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database,
                        "تعذّر سؤال قاعدة البيانات عن بنية وحدة العقود (ستُعاد المحاولة).",
                        null, "ClsDb", "HasSchema", null, null, null,
                        DaqiqErrorSeverity.Error);
                }
                // A failed probe counts as "no schema" and is cached as negative, so it is retried
                // once the 60-second window has passed.
                result = false;
            }

            lock (Sync)
            {
                _hasSchema = result;
                _hasSchemaAtUtc = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>تفعيل المفتاح أو نوع نشاط مختار يوفّر الوحدة.</summary>
        public static bool IsEnabled()
        {
            // The schema check comes first, so neither the saved switch nor the business type can
            // enable the module on a database without its tables.
            if (!HasSchema())
                return false; // البنية غير جاهزة → لا تعتمد على المفتاح المحفوظ.

            string key = DaqiqSettingsService.GetString(DaqiqSettingsKeys.ContractsModuleEnabled, null);
            if (!string.IsNullOrWhiteSpace(key))
            {
                // After trimming, "1" or "مفعّل" forces the module on and "0" or "غير مفعّل"
                // forces it off. An empty setting or any other value falls through to the business
                // type.
                string k = key.Trim();
                if (k == "1" || k.Equals("مفعّل", StringComparison.OrdinalIgnoreCase)) return true;
                if (k == "0" || k.Equals("غير مفعّل", StringComparison.OrdinalIgnoreCase)) return false;
            }

            // The module is on by default when Contracting or Comprehensive is among the selected
            // types. With no selected types this is false.
            return DaqiqBusinessTypeService.SelectedTypes.Any(IsDefaultForBusinessType);
        }

        public static bool IsDefaultForBusinessType(DaqiqBusinessType type)
        {
            return type == DaqiqBusinessType.Contracting
                || type == DaqiqBusinessType.Comprehensive;
        }

        /// <summary>هل تظهر وحدات السائقين والعمال؟</summary>
        public static bool IsDriversAndWorkersVisible()
        {
            if (DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.Contracting)
                || DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.ReadyMixConcrete)
                || DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.Comprehensive))
                return true;

            // Manufacturing shows drivers and workers only while integrated operations is enabled.
            // A missing setting counts as enabled, because the default is true.
            if (DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.Manufacturing)
                && DaqiqSettingsService.GetBool(DaqiqSettingsKeys.EnableIntegratedOperations, true))
                return true;

            return IsProjectsAndContractsVisible();
        }

        /// <summary>
        /// This uses the same switch rules as IsEnabled but skips the schema check, so it can
        /// return true while IsEnabled returns false.
        /// </summary>
        public static bool IsProjectsAndContractsVisible()
        {
            string key = DaqiqSettingsService.GetString(DaqiqSettingsKeys.ContractsModuleEnabled, null);
            if (!string.IsNullOrWhiteSpace(key))
            {
                string k = key.Trim();
                if (k == "0" || k.Equals("غير مفعّل", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (k == "1" || k.Equals("مفعّل", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return DaqiqBusinessTypeService.SelectedTypes.Any(IsDefaultForBusinessType);
        }

        /// <summary>
        /// هل توجد بيانات مشاريع/عقود (مشروع واحد على الأقل أو عقد واحد على الأقل)؟
        /// </summary>
        public static bool HasAnyProjectOrContractData()
        {
            lock (Sync)
            {
                // انتهاء صلاحية الفحص السلبي يعيد الفحص دورياً
                // (مشروع/عقد جديد قد يُدخل في نفس الجلسة).
                if (_hasData == true) return true;
                if (_hasData == false && DateTime.UtcNow - _hasDataAtUtc < NegativeProbeTtl)
                    return false;
            }

            bool result;
            try
            {
                using (var db = new DatabaseAccess())
                {
                    bool found = false;
                    // contract_projects is counted only if that table exists. contracts is queried
                    // only when no project was found and the full contracts schema exists. One row
                    // in either table gives true.
                    if (DaqiqSchemaProbeCache.TableExists(db, DaqiqSchemaContract.Tables.ContractProjects))
                        found = Convert.ToInt32(db.ExecuteScalar(
                            "SELECT COUNT(*) FROM contract_projects LIMIT 1")) > 0;
                    if (!found && DaqiqSchemaContract.HasContractsSchema(db))
                        found = Convert.ToInt32(db.ExecuteScalar(
                            "SELECT COUNT(*) FROM contracts LIMIT 1")) > 0;
                    result = found;
                }
            }
            catch (Exception ex)
            {
                if (!_dataProbeFailureLogged)
                {
                    _dataProbeFailureLogged = true;
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database,
                        "تعذّر سؤال قاعدة البيانات عن بيانات المشاريع والعقود.",
                        null, "ClsDb", "HasAnyProjectOrContractData", null, null, null,
                        DaqiqErrorSeverity.Error);
                }
                // A failure is cached as "no data", so it is asked again after the negative
                // window.
                result = false;
            }

            lock (Sync)
            {
                _hasData = result;
                _hasDataAtUtc = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// This returns false after telling the user the module is off. owner is passed to the
        /// dialog and may be null.
        /// </summary>
        public static bool EnsureEnabled(object owner = null)
        {
            if (IsEnabled())
                return true;
            DaqiqDialogs.Info(owner, ModuleOffMessage, "المشاريع والعقود");
            return false;
        }
    }
}
