namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class QuickAccountRuleKeys
    {
        public const string AccumulatedDepreciation = nameof(AccumulatedDepreciation);
        public const string AccumulatedDepreciationExpense = nameof(AccumulatedDepreciationExpense);
        public const string Customs = nameof(Customs);
        public const string FixedAssetDisposals = nameof(FixedAssetDisposals);
        public const string FixedAssets = nameof(FixedAssets);
        public const string Fx = nameof(Fx);
        public const string GainOnDisposal = nameof(GainOnDisposal);
        public const string LossOnDisposal = nameof(LossOnDisposal);
        public const string MaterialCustoms = nameof(MaterialCustoms);
        public const string Receivable = nameof(Receivable);
    }
}
