/*
 * Defines report keys as constants whose text equals the member name, so two keys clash only if
 * two members share a name.
 */
namespace RalveDor.AppClasses.Accounts.Reporting
{
    /// <summary>Hidden-string holder named by DisclosureSupplementaryBlocks.cs (its column and property keys): each member returns its own name; nothing is decoded.</summary>
    public static class ReportDataConvention
    {
        /// <summary>
        /// Each value comes from nameof, so renaming a member also changes the stored string, and
        /// any saved data or lookup that used the old text no longer matches.
        /// </summary>
        public const string ColDescription = nameof(ColDescription);
        public const string ColGuideNo = nameof(ColGuideNo);
        public const string ColIsBold = nameof(ColIsBold);
        public const string ColIsTotal = nameof(ColIsTotal);
        public const string ColLevel = nameof(ColLevel);
        public const string ColUnavailableReason = nameof(ColUnavailableReason);
        /// <summary>
        /// These Key members follow the same rule as the Col members above.
        /// </summary>
        public const string KeyColumnCaptionPrefix = nameof(KeyColumnCaptionPrefix);
        public const string KeyDescriptionCaption = nameof(KeyDescriptionCaption);
        public const string KeyFootNote = nameof(KeyFootNote);
        public const string KeyInventoryNoteIsOwn = nameof(KeyInventoryNoteIsOwn);
        public const string KeySupplementaryMovements = nameof(KeySupplementaryMovements);
        public const string KeyTitle = nameof(KeyTitle);
    }
}
