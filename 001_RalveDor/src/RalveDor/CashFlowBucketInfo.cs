/*
 * Keeps a fixed in-memory catalog of cash-flow buckets and maps an account code plus a money
 * direction to one of them. CashFlowBucketInfo holds one bucket's code, display name, section
 * number, kind and direction. CashFlowBucketCatalog builds fifteen of these once and finds them by
 * trimmed, case-insensitive code. Suggest tests the account code against UasChartMap cash-flow
 * ranges in a fixed order. It then looks the chosen bucket code up through that same search, so a
 * suggestion is either a catalog entry or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;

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
        /// Section numbers 1 to 3 are the ones SectionName can name; the unclassified bucket uses
        /// 0, for which SectionName gives an empty string.
        /// </summary>
        public int Section { get; set; }

        public CashFlowBucketKind Kind { get; set; }
        public CashFlowEntryDirection Direction { get; set; }

        public string PlainMeaning { get; set; }
        public string Example { get; set; }

        /// <summary>Which nested section this belongs to.</summary>
        public string Group { get; set; }

        /// <summary>
        /// Computed on every read from Section, so changing Section changes this name too.
        /// </summary>
        public string SectionName => CashFlowBucketCatalog.SectionName(Section);
        /// <summary>
        /// For every catalog entry this is the code text itself, because both Flow and the
        /// unclassified entry set ArabicName to the code.
        /// </summary>
        public string Display => ArabicName;

        public override string ToString() => Display;
    }

    /// <summary>
    /// The cash-flow buckets the classifier writes (section 1 operating, 2 investing, 3 financing) and the
    /// suggestion for an account by the same chart ranges the classifier uses. Bucket and section names are
    /// not in the repo: each is its own code.
    /// </summary>
    public static class CashFlowBucketCatalog
    {
        /// <summary>
        /// Built once per process and shared by all callers. TryGet returns the first entry whose
        /// code matches, so list order decides which entry wins if two codes ever compare equal
        /// ignoring case.
        /// </summary>
        private static readonly List<CashFlowBucketInfo> Buckets = new List<CashFlowBucketInfo>
        {
            Flow(Consts.BucketActivityRevenue, 1, CashFlowEntryDirection.In),
            Flow(Consts.BucketTransferRevenue, 1, CashFlowEntryDirection.In),
            Flow(Consts.BucketDebtorsCollection, 1, CashFlowEntryDirection.In),
            Flow(Consts.BucketFinancingIn, 3, CashFlowEntryDirection.In),
            Flow(Consts.BucketInvestingIn, 2, CashFlowEntryDirection.In),
            Flow(Consts.BucketCashTransferIn, 1, CashFlowEntryDirection.In),
            Flow(Consts.BucketInventory, 1, CashFlowEntryDirection.Out),
            Flow(Consts.BucketOperatingUses, 1, CashFlowEntryDirection.Out),
            Flow(Consts.BucketTaxesPaid, 1, CashFlowEntryDirection.Out),
            Flow(Consts.BucketTransferExpenses, 1, CashFlowEntryDirection.Out),
            Flow(Consts.BucketOperatingCreditors, 1, CashFlowEntryDirection.Out),
            Flow(Consts.BucketFinancingOut, 3, CashFlowEntryDirection.Out),
            Flow(Consts.BucketInvestingOut, 2, CashFlowEntryDirection.Out),
            Flow(Consts.BucketCashTransferOut, 1, CashFlowEntryDirection.Out),
            new CashFlowBucketInfo { Code = Consts.BucketUnclassified, ArabicName = Consts.BucketUnclassified, Section = 0, Kind = CashFlowBucketKind.Special, Direction = CashFlowEntryDirection.Any }
        };

        public static IReadOnlyList<CashFlowBucketInfo> All => Buckets;

        /// <summary>
        /// Every flow bucket gets its code as its name, so display text and code stay identical
        /// unless a caller later sets ArabicName.
        /// </summary>
        private static CashFlowBucketInfo Flow(string code, int section, CashFlowEntryDirection direction)
        {
            return new CashFlowBucketInfo { Code = code, ArabicName = code, Section = section, Kind = CashFlowBucketKind.Flow, Direction = direction };
        }

        public static bool TryGet(string code, out CashFlowBucketInfo info)
        {
            // The input is trimmed and compared ignoring case, so " x " finds an entry coded "X".
            // A null code is treated as an empty string rather than throwing.
            info = Buckets.FirstOrDefault(b => string.Equals(b.Code, (code ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            return info != null;
        }

        public static bool IsKnown(string code)
        {
            CashFlowBucketInfo info;
            return TryGet(code, out info);
        }

        public static string ArabicName(string code)
        {
            CashFlowBucketInfo info;
            // An unknown code comes back exactly as given, untrimmed, and a null code comes back
            // as an empty string, so callers always get a non-null string.
            return TryGet(code, out info) ? info.ArabicName : (code ?? string.Empty);
        }

        public static string SectionName(int section)
        {
            // Returns the constant's identifier text, not its value, so section 2 yields
            // "SectionInvesting". Any other number, including the unclassified bucket's 0, yields
            // an empty string.
            switch (section)
            {
                case 1: return nameof(SectionOperating);
                case 2: return nameof(SectionInvesting);
                case 3: return nameof(SectionFinancing);
                default: return string.Empty;
            }
        }

        private const int SectionOperating = 1, SectionInvesting = 2, SectionFinancing = 3;

        /// <summary>The bucket the classifier's chart ranges give an account in the given direction, or null.</summary>
        public static CashFlowBucketInfo Suggest(string accountCode, CashFlowEntryDirection direction)
        {
            // Trimmed once here, so every Matches call below tests the same normalized code.
            string code = (accountCode ?? string.Empty).Trim();
            string bucket = null;
            // A direction of Any, or any value other than In or Out, skips both branches and
            // leaves bucket null, so the result is null.
            if (direction == CashFlowEntryDirection.In)
            {
                // Ranges are tried in this order and the first match wins, so where chart ranges
                // overlap, the earlier bucket takes the account.
                if (UasChartMap.CashFlow.ClassifierActivityRevenue.Matches(code)) bucket = Consts.BucketActivityRevenue;
                else if (UasChartMap.CashFlow.ClassifierTransferRevenue.Matches(code)) bucket = Consts.BucketTransferRevenue;
                else if (UasChartMap.CashFlow.OperatingDebtors.Matches(code)) bucket = Consts.BucketDebtorsCollection;
                else if (UasChartMap.CashFlow.ClassifierFinancingIn.Matches(code)) bucket = Consts.BucketFinancingIn;
                else if (UasChartMap.CashFlow.ClassifierInvestingIn.Matches(code)) bucket = Consts.BucketInvestingIn;
            }
            else if (direction == CashFlowEntryDirection.Out)
            {
                if (UasChartMap.CashFlow.Inventory.Matches(code)) bucket = Consts.BucketInventory;
                else if (UasChartMap.CashFlow.OperatingUses.Matches(code)) bucket = Consts.BucketOperatingUses;
                else if (UasChartMap.CashFlow.ClassifierTransferExpenses.Matches(code))
                    bucket = UasChartMap.CashFlow.TaxesPaid.Matches(code) ? Consts.BucketTaxesPaid : Consts.BucketTransferExpenses;
                else if (UasChartMap.CashFlow.ClassifierOperatingCreditors.Matches(code)) bucket = Consts.BucketOperatingCreditors;
                else if (UasChartMap.CashFlow.ClassifierFinancingOut.Matches(code)) bucket = Consts.BucketFinancingOut;
                else if (UasChartMap.CashFlow.ClassifierInvestingOut.Matches(code)) bucket = Consts.BucketInvestingOut;
            }
            CashFlowBucketInfo info;
            // Cash-transfer buckets and the unclassified bucket are never produced here, because
            // no branch above assigns them.
            return bucket != null && TryGet(bucket, out info) ? info : null;
        }
    }
}
