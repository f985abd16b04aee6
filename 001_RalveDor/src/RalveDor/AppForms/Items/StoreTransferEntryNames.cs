namespace RalveDor.AppForms.Items
{
    /// <summary>Store transfer kinds by number: kind 0 moves stock to a destination store (the only
    /// kind the entry screen asks a destination for).</summary>
    internal static class StoreTransferKind
    {
        public const int Transfer = 0;
    }

    // Column names and codes of the store and cost-centre lookups the entry screen reads; hidden,
    // each returns its own name.
    internal static class StoreFvCol
    {
        public const string StoreID = nameof(StoreID);
        public const string StoreName = nameof(StoreName);
    }

    internal static class CoccObjectCols
    {
        public const string CostCenterID = nameof(CostCenterID);
        public const string CostCenterCode = nameof(CostCenterCode);
        public const string CostCenterName = nameof(CostCenterName);
    }

    internal static class CostCenterResolver
    {
        public const string GeneralCode = nameof(GeneralCode);
    }
}

namespace RalveDor.AppForms.Items
{
    // Keys and titles other item screens name (hidden: each is its own name).
    internal static class DEnums
    {
        internal static class MelroliaWindowTitle
        {
            public const string VldSch = nameof(VldSch);
        }
    }

    internal static class GuideImagePlaceholders
    {
        public const string BulkPriceUpdate = nameof(BulkPriceUpdate);
    }

    internal static class SectorGroupKeys
    {
        public const string Measure = nameof(Measure);
    }
}

namespace RalveDor.AppForms.Items
{
    /// <summary>Setting values the quick journal's exchange-rate source starts from; hidden, each is its own name.</summary>
    internal static class DashboardEnhancementTerms
    {
        public const string CfgRateManual = nameof(CfgRateManual);
    }
}

namespace RalveDor.AppForms.Items
{
    // Entity keys, a column name and voucher statuses the serial balancing and quick journal screens
    // name; hidden, each is its own name.
    internal static class FormEntityTypes
    {
        // The quick journal's attachment module (the same key its attachment context uses).
        public static string RegsAdd => Localization2.UiStrings.fg();
        public const string StockSerialBalancing = nameof(StockSerialBalancing);
    }

    internal static class ProjectConstants
    {
        public const string ColumnKeyValue = nameof(ColumnKeyValue);
        public const string StatusApproved = nameof(StatusApproved);
        public const string StatusDraft = nameof(StatusDraft);
    }
}

namespace RalveDor.AppForms.Items
{
    /// <summary>The document type a quick journal's pending attachments are kept under (the same key its
    /// attachment context uses), so they link to the voucher once it is saved.</summary>
    internal static class TemporaryAttachmentService
    {
        public static string QuickEntryTempEntityId => Localization2.UiStrings.elH();
    }
}
