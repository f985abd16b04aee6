/*
 * Keeps the application's cost policy in static state, reduced to two supported values: weighted
 * average global or FIFO per store. LoadEffectivePolicy or CostPolicyService's change event fills
 * the cache, and each write stamps it with the current database context epoch. A later read that
 * sees a different epoch reloads from the service. Both paths also copy the value into
 * SettingsService's legacy CostPolicy. The remaining members convert between the app enum, stored
 * integers, policy codes and the legacy enum, and map anything other than weighted average to
 * FIFO.
 */
using System;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Settings
{
    public static class AppCostSettings
    {
        private static readonly object PolicySync = new object();
        private static AppCostPolicy _currentPolicy = AppCostPolicy.FifoPerStore;
        /// <summary>
        /// Epoch stamp of the cached policy; -1 means nothing has been loaded or received yet.
        /// </summary>
        private static long _policyEpoch = -1;

        public static AppCostPolicy CurrentPolicy
        {
            get
            {
                var epoch = DaqiqDatabaseContext.Epoch;
                bool stale;
                // Only an epoch recorded by a load or change counts; while it is still -1 nothing
                // reloads, so reads return FifoPerStore until LoadEffectivePolicy runs or a change
                // arrives.
                lock (PolicySync) { stale = _policyEpoch >= 0 && _policyEpoch != epoch; }
                // The reload runs outside PolicySync, because LoadEffectivePolicy takes the lock
                // itself only around its write.
                if (stale) LoadEffectivePolicy();

                lock (PolicySync) { return _currentPolicy; }
            }
            private set
            {
                lock (PolicySync)
                {
                    _currentPolicy = value;
                    // Stamping the epoch here makes a value pushed by the change event count as
                    // current, so the next read does not replace it with a reload.
                    _policyEpoch = DaqiqDatabaseContext.Epoch;
                }
            }
        }

        public static event Action<AppCostPolicy> PolicyChanged;

        static AppCostSettings()
        {
            // This subscription is made in the static constructor, so it exists only once the
            // class is first touched; changes raised before that are not seen here.
            CostPolicyService.PolicyChanged += code =>
            {
                CurrentPolicy = FromPolicyCode(code);
                SettingsService.Current.CostPolicy = ToLegacyPolicy(CurrentPolicy);
                PolicyChanged?.Invoke(CurrentPolicy);
            };
        }

        public static string GetPolicyName(AppCostPolicy policy) =>
            NormalizeToSupported(policy) == AppCostPolicy.WeightedAverageGlobal
                ? "AVG — المتوسط المرجح"
                : "FIFO — الوارد أولاً (طبقات لكل متجر)";

        public static void LoadEffectivePolicy()
        {
            // The epoch is read before the service call, so if it moves during the fetch the
            // stored stamp is already behind and the next read reloads again.
            var codeEpoch = DaqiqDatabaseContext.Epoch;
            var code = CostPolicyService.GetEffectivePolicy();
            var policy = FromPolicyCode(code);

            lock (PolicySync)
            {
                _currentPolicy = policy;
                _policyEpoch = codeEpoch;
            }

            SettingsService.Current.CostPolicy = ToLegacyPolicy(policy);
        }

        [Obsolete("تغيير سياسة الكلفة يتم حصراً من شاشة الإعدادات المركزية (CostPolicyService.ChangePolicy).")]
        public static void SetPolicy(AppCostPolicy policy)
        {
            throw new InvalidOperationException(
                "تغيير سياسة الكلفة لم يعُد متاحاً من مسار الإعدادات المحلية. "
                + "استخدم شاشة «مركز سياسات الكلفة والجرد» حصراً (تفعيل كلفة آجلة/حية + سنة محاسبية مفتوحة).");
        }

        public static AppCostPolicy NormalizeToSupported(AppCostPolicy policy) =>
            policy == AppCostPolicy.WeightedAverageGlobal ? AppCostPolicy.WeightedAverageGlobal : AppCostPolicy.FifoPerStore;

        public static AppCostPolicy FromPolicyCode(DaqiqCostPolicyCode code) =>
            code == DaqiqCostPolicyCode.WAVG ? AppCostPolicy.WeightedAverageGlobal : AppCostPolicy.FifoPerStore;

        public static DaqiqCostPolicyCode ToPolicyCode(AppCostPolicy policy) =>
            NormalizeToSupported(policy) == AppCostPolicy.WeightedAverageGlobal
                ? DaqiqCostPolicyCode.WAVG
                : DaqiqCostPolicyCode.FIFO;

        public static AppCostPolicy FromStoredValue(int raw)
        {
            // An undefined integer such as 99 falls back to FIFO. A defined value that is not
            // weighted average also ends as FIFO through NormalizeToSupported.
            if (!Enum.IsDefined(typeof(AppCostPolicy), raw))
            {
                return AppCostPolicy.FifoPerStore;
            }

            return NormalizeToSupported((AppCostPolicy)raw);
        }

        public static AppCostPolicy FromLegacyPolicy(CostPolicy legacyPolicy) =>
            legacyPolicy == CostPolicy.WeightedAverage
                ? AppCostPolicy.WeightedAverageGlobal
                : AppCostPolicy.FifoPerStore;

        public static CostPolicy ToLegacyPolicy(AppCostPolicy policy) =>
            NormalizeToSupported(policy) == AppCostPolicy.WeightedAverageGlobal
                ? CostPolicy.WeightedAverage
                : CostPolicy.FIFO;
    }
}
