using System;

namespace RalveDor.Classes
{
    /// <summary>
    /// Single source of truth for the two marker prefixes Fixed Assets stamps onto
    /// every JEntry it owns. Every read that cares about "is this a routine
    /// depreciation line?" or "is this a disposal line?" used to carry the marker as
    /// a private duplicate constant or an inline magic string -- which meant any edit
    /// to the marker text (or a refactor that added a new additional-cost line) had
    /// to hunt down parallel copies in FA_Home, FA_Operations, DepreciationScheduleBuilder,
    /// DepreciationApplyService, PostingService, LoadHeadRegDetailsForHeadId.cs, etc.
    /// </summary>
    public static class AssetEntryMarkers
    {
        /// <summary>
        /// Readers match entries by this text, so changing it would stop entries already stamped
        /// with the old text from matching.
        /// </summary>
        public const string DepreciationRunMarker = "[DEPRECIATION_RUN]";
        public const string DisposalMarker        = "[ASSET_DISPOSAL]";
        /// <summary>
        /// Family prefix shared by every event-bearing Fixed-Asset JEntry (acquisition, disposal,
        /// depreciation run, capital revision). The brace-suffixed marker
        /// "[ASSET_EVENT]{kind}:{eventId}" identifies a specific event row; the prefix alone is
        /// enough to recognise the entry as one we own.
        /// </summary>
        public const string EventMarker = "[ASSET_EVENT]";

        /// <summary>
        /// These members only forward to AssetEntryOwnership. A null db is passed through
        /// unchanged, so its handling is decided there.
        /// </summary>
        public static string DisposalMarkerFor(int assetId) => AssetEntryOwnership.DisposalMarkerFor(assetId);

        public static bool OwnsRegHead(int regHeadId, DatabaseAccess db = null)
            => AssetEntryOwnership.OwnsRegHead(regHeadId, db);

        public static AssetEntryOwnership.Ownership Describe(int regHeadId, DatabaseAccess db = null)
            => AssetEntryOwnership.Describe(regHeadId, db);

        public static (int RegHeadId, string EntryNumber, DateTime TrnDate)? FindDisposalEntry(int assetId, DatabaseAccess db = null)
            => AssetEntryOwnership.FindDisposalEntry(assetId, db);
    }
}
