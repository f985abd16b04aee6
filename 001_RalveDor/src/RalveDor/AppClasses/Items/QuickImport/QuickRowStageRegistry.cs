using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>
    /// سجل عكس تأثيرات الصنف: يُغذّى من مراحل كل <see cref="QuickImportProfile"/>.
    /// </summary>
    public static class QuickRowStageRegistry
    {
        private static readonly object Sync = new object();
        private static List<IQuickRowStage> _all;

        /// <summary>
        /// The list is built once under the lock and kept for the process lifetime. Profiles or
        /// stages that appear later are never seen. One instance per stage type is kept, the first
        /// in profile order.
        /// </summary>
        public static IReadOnlyList<IQuickRowStage> All()
        {
            lock (Sync)
            {
                if (_all != null)
                    return _all;
                // كل مرحلة مرة واحدة (حتى لو وُجدت في أكثر من قالب) + profile.Stages قد لا يكون مهيأ في حالات نادرة.
                _all = QuickImportProfileService.All()
                    .SelectMany(p => p.Stages ?? new List<IQuickRowStage>())
                    .GroupBy(s => s.GetType())
                    .Select(g => g.First())
                    .ToList();
                return _all;
            }
        }

        /// <summary>عكس آثار الافتتاح في كل المراحل قبل حذف الصنف.</summary>
        public static void ReverseOpeningArtifacts(MySqlTransaction transaction, int itemId, int itemUnitId, int storeId)
        {
            // A missing transaction or a non-positive unit id does nothing. itemId and storeId are
            // not checked. Stages run in registry order.
            if (transaction == null || itemUnitId <= 0)
                return;
            foreach (var stage in All())
                stage.ReverseOpeningArtifacts(transaction, itemId, itemUnitId, storeId);
        }

        /// <summary>عكس آثار المعرف في كل المراحل.</summary>
        public static void ReverseIdentityArtifacts(MySqlTransaction transaction, int itemId, int itemUnitId)
        {
            if (transaction == null || itemUnitId <= 0)
                return;
            foreach (var stage in All())
                stage.ReverseIdentityArtifacts(transaction, itemId, itemUnitId);
        }
    }
}
