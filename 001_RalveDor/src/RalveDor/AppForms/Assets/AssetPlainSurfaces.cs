using System;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Assets
{
    // The first commit lacks these surfaces; each is the plainest list its host needs, read
    // through the service beside it.

    public sealed class AssetClassesWpfSurface : PlainListSurface
    {
        public AssetClassesWpfSurface(int userId, bool canEdit, bool canDelete, Func<string, string, bool> confirm)
            : base(MyStr.s("فئات الأصول", "Asset classes"), () => new AssetClassService().GetClasses()) { }
    }

    public sealed class AssetEventsWpfSurface : PlainListSurface
    {
        /// <summary>Set by the asset cards before opening; the list shows that asset's events.</summary>
        public static int PendingPreselectAssetId;

        public AssetEventsWpfSurface(int userId, bool canAdd, bool canVoid, Func<string, bool> supervisor, Func<string, string, bool> confirm)
            : base(MyStr.s("أحداث الأصول", "Asset events"), LoadEvents) { }

        private static object LoadEvents()
        {
            int assetId = PendingPreselectAssetId;
            PendingPreselectAssetId = 0;
            return new AssetEventService().GetEvents(assetId);
        }
    }

    public sealed class AssetImpairmentWpfSurface : PlainListSurface
    {
        public AssetImpairmentWpfSurface(int userId, bool canAdd, bool canVoid, Func<string, bool> supervisor, Func<string, string, bool> confirm)
            : base(MyStr.s("هبوط قيمة الأصول", "Asset impairment"), () => new AssetImpairmentService().GetHistory()) { }
    }

    public sealed class DepreciationRunWpfSurface : PlainListSurface
    {
        public DepreciationRunWpfSurface(int userId, bool canEdit, bool canDelete, Func<string, bool> supervisor, Func<string, string, bool> confirm)
            : base(MyStr.s("تشغيل الإهلاك", "Depreciation run"), () => new DepreciationEngineService().GetRunsHistory()) { }
    }
}
