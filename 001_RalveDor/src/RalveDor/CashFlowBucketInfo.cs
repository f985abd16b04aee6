namespace RalveDor
{
    /// <summary>
    /// A cash-flow adjusting bucket: code, Arabic name, and what the
    /// money means.
    /// </summary>
    public sealed class CashFlowBucketInfo
    {
        public string Code { get; set; }
        public string ArabicName { get; set; }
        /// <summary>
        /// This is a numeric key; SectionName resolves it through CashFlowBucketCatalog.
        /// </summary>
        public int Section { get; set; }

        public CashFlowBucketKind Kind { get; set; }
        public CashFlowEntryDirection Direction { get; set; }

        public string PlainMeaning { get; set; }
        public string Example { get; set; }

        /// <summary>Which nested section this belongs to.</summary>
        public string Group { get; set; }

        public string SectionName => CashFlowBucketCatalog.SectionName(Section);
        public string Display => ArabicName;

        /// <summary>
        /// Returns ArabicName, so lists that show an item's ToString display the Arabic name.
        /// </summary>
        public override string ToString() => Display;
    }

}
