/*
 * Classifies a disposed asset by its asset account code. It also carries the data passed around a
 * disposal: the user's request, the preview with its book value, consideration and gain or loss,
 * the journal lines, and the post and undo results. AssetDisposalCategories turns a category into
 * a caption and into gain and loss role keys, and RoleCaption turns those keys back into captions.
 * AssetDisposalMarkerData writes a disposal marker into register entry notes and parses it back,
 * so whatever the Build methods write must stay readable by Parse. The request, the marker and the
 * preview all count a PortionPercent as partial only when it lies strictly between 0 and 100.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalveDor.Classes
{
    /// <summary>Maps an asset's ASSET account to the IFRS classification (and so to its gain/loss accounts).</summary>
    public static partial class AssetDisposalCategories
    {
        /// <summary>
        /// The prefix checks run in order and the first match wins, so any code starting "1112" is
        /// held for sale even though it also starts "111". Example: " 12510 " is trimmed to "12510"
        /// and matches "125", giving InvestmentProperty. By contrast "1213" matches no prefix and
        /// falls to PropertyPlantEquipment.
        /// </summary>
        public static AssetDisposalCategory FromAssetAccountCode(string assetAccountCode)
        {
            // A null code becomes empty and surrounding spaces are dropped, so null, empty or
            // blank input all reach the default PropertyPlantEquipment result.
            string code = (assetAccountCode == null ? string.Empty : assetAccountCode).Trim();
            if (code.StartsWith("1112", StringComparison.Ordinal))
                return AssetDisposalCategory.HeldForSale;            // 1112 assets held for sale (IFRS 5)
            if (code.StartsWith("125", StringComparison.Ordinal))
                return AssetDisposalCategory.InvestmentProperty;     // 1251 investment property (IAS 40)
            if (code.StartsWith("126", StringComparison.Ordinal))
                return AssetDisposalCategory.RightOfUse;             // 1261 right-of-use assets (IFRS 16)
            if (code.StartsWith("1211", StringComparison.Ordinal) || code.StartsWith("1212", StringComparison.Ordinal))
                return AssetDisposalCategory.Intangible;             // 1211/1212 intangible assets (IAS 38)
            return AssetDisposalCategory.PropertyPlantEquipment;     // 1111 PPE (IAS 16) and everything else
        }

        /// <summary>
        /// Any category without its own case, PropertyPlantEquipment included, gets the default
        /// caption.
        /// </summary>
        public static string Caption(AssetDisposalCategory category)
        {
            switch (category)
            {
                case AssetDisposalCategory.InvestmentProperty: return "عقار استثماري (IAS 40)";
                case AssetDisposalCategory.RightOfUse: return "حق استخدام أصل (IFRS 16)";
                case AssetDisposalCategory.Intangible: return "أصل غير ملموس (IAS 38)";
                case AssetDisposalCategory.HeldForSale: return "أصل محتفظ به للبيع (IFRS 5)";
                default: return "ممتلكات ومعدات (IAS 16)";
            }
        }

        /// <summary>Operating gain account role: a sale/scrap gain is operating income, not other income.</summary>
        public static string GainRoleKey(AssetDisposalCategory category)
        {
            // HeldForSale has no case here, so it gets the PPE gain key, while LossRoleKey gives
            // it its own loss key. PropertyPlantEquipment and any unlisted value also get the PPE
            // gain key.
            switch (category)
            {
                case AssetDisposalCategory.InvestmentProperty: return "AssetDisposalInvestmentGain";
                case AssetDisposalCategory.RightOfUse: return "AssetDisposalRightOfUseGain";
                case AssetDisposalCategory.Intangible: return "AssetDisposalIntangibleGain";
                default: return "AssetDisposalPpeGain";
            }
        }

        /// <summary>
        /// PropertyPlantEquipment and any unlisted category get the generic disposal loss key,
        /// which RoleCaption also recognises.
        /// </summary>
        public static string LossRoleKey(AssetDisposalCategory category)
        {
            switch (category)
            {
                case AssetDisposalCategory.InvestmentProperty: return "AssetDisposalInvestmentLoss";
                case AssetDisposalCategory.RightOfUse: return "AssetDisposalRightOfUseLoss";
                case AssetDisposalCategory.Intangible: return "AssetDisposalIntangibleLoss";
                case AssetDisposalCategory.HeldForSale: return "AssetHeldForSaleLoss";
                default: return "AssetDisposalLoss";
            }
        }

        /// <summary>
        /// Matches each key produced by GainRoleKey and LossRoleKey by exact, case-sensitive
        /// comparison.
        /// </summary>
        public static string RoleCaption(string roleKey)
        {
            if (roleKey == "AssetDisposalPpeGain") return "مكسب بيع/إتلاف أصل (تشغيلي)";
            if (roleKey == "AssetDisposalLoss") return "خسارة بيع/إتلاف أصل";
            if (roleKey == "AssetDisposalInvestmentGain") return "مكسب بيع عقار استثماري (تشغيلي)";
            if (roleKey == "AssetDisposalInvestmentLoss") return "خسارة بيع عقار استثماري";
            if (roleKey == "AssetDisposalRightOfUseGain") return "مكسب تخفيض حق استخدام (تشغيلي)";
            if (roleKey == "AssetDisposalRightOfUseLoss") return "خسارة تخفيض حق استخدام";
            if (roleKey == "AssetDisposalIntangibleGain") return "مكسب بيع أصل غير ملموس (تشغيلي)";
            if (roleKey == "AssetDisposalIntangibleLoss") return "خسارة بيع أصل غير ملموس";
            if (roleKey == "AssetHeldForSaleLoss") return "خسارة تخفيض أصل محتفظ به للبيع";
            // An unknown key comes back unchanged as its own caption, and null gives an empty
            // string, so callers never receive null.
            return roleKey == null ? string.Empty : roleKey;
        }
    }

    /// <summary>User input for a disposal preview/post.</summary>
    public sealed class AssetDisposalRequest
    {
        public int AssetID { get; set; }
        public DateTime DisposalDate { get; set; }
        public string Reason { get; set; }
        /// <summary>Percentage of the asset disposed (1-100). Full disposal = 100.</summary>
        public decimal PortionPercent { get; set; } = 100m;
        /// <summary>
        /// Gross amount received; the preview's NetProceeds later subtracts SellingCosts from it.
        /// </summary>
        public decimal Proceeds { get; set; }
        /// <summary>Optional account the proceeds hit.</summary>
        public int ProceedsAccountID { get; set; }
        /// <summary>Costs deducted from the proceeds.</summary>
        public decimal SellingCosts { get; set; }
        /// <summary>Fair value of an asset received as consideration.</summary>
        public decimal ExchangeAssetValue { get; set; }
        /// <summary>Account debited for ExchangeAssetValue.</summary>
        public int ExchangeAssetAccountID { get; set; }
        /// <summary>Additional cash paid toward the received asset.</summary>
        public decimal ExchangeCashPaid { get; set; }
        /// <summary>Create a register card for the received asset and link this entry to it.</summary>
        public bool CreateExchangeCard { get; set; }
        public string ExchangeCardCode { get; set; }
        public string ExchangeCardName { get; set; }
        public int ExchangeCardLifeMonths { get; set; }
        /// <summary>Optional charge account for a loss/theft or scrap disposal; 0 = none.</summary>
        public int ChargeAccountID { get; set; }
        public string Notes { get; set; }
        /// <summary>True for a partial disposal.</summary>
        public bool IsPartial { get { return PortionPercent > 0m && PortionPercent < 100m; } }
        /// <summary>
        /// Each reason flag compares Reason with one fixed text by ordinal comparison, so any
        /// difference in spacing or letters makes the flag false. A null Reason makes all four
        /// flags false.
        /// </summary>
        public bool IsExchange { get { return string.Equals(Reason, "اشاره", StringComparison.Ordinal); } }
        public bool IsLossOrTheft { get { return string.Equals(Reason, "خساره", StringComparison.Ordinal); } }
        public bool IsScrap { get { return string.Equals(Reason, "اتلاف", StringComparison.Ordinal); } }
        public bool IsDonation { get { return string.Equals(Reason, "تصدق", StringComparison.Ordinal); } }
        /// <summary>
        /// True only when the charge account id is positive and the reason is loss/theft or scrap.
        /// A ChargeAccountID of 0, or any other reason, gives false.
        /// </summary>
        public bool UsesChargeAccount { get { return ChargeAccountID > 0 && (IsLossOrTheft || IsScrap); } }

        /// <summary>
        /// MemberwiseClone copies every property value. All members are value types or strings, so
        /// changing the copy's properties leaves the original unchanged.
        /// </summary>
        public AssetDisposalRequest Clone() { return (AssetDisposalRequest)MemberwiseClone(); }
    }

    /// <summary>One asset's disposal marker, parsed from the register entry notes.</summary>
    public sealed class AssetDisposalMarkerData
    {
        public int AssetID { get; set; }
        /// <summary>Cost removed.</summary>
        public decimal CostRemoved { get; set; }
        /// <summary>Residual value removed alongside the cost.</summary>
        public decimal ResidualRemoved { get; set; }
        /// <summary>Opening accumulated depreciation removed.</summary>
        public decimal OpeningAccumRemoved { get; set; }
        /// <summary>Linked new asset; 0 when none.</summary>
        public int NewAssetID { get; set; }
        public decimal PortionPercent { get; set; } = 100m;
        public bool IsPartial { get { return PortionPercent > 0m && PortionPercent < 100m; } }

        /// <summary>
        /// Writes no portion or amount fields, so Parse reads this marker as 100 percent with zero
        /// removed amounts.
        /// </summary>
        public static string BuildFull(int assetId, int newAssetId = 0)
        {
            return AssetEntryMarkers.DisposalMarkerFor(assetId) + RemoveMarkerTail(newAssetId);
        }

        /// <summary>
        /// Amounts use the invariant culture and the "0.0####" format, which keeps one to five
        /// decimals. For example, 40 becomes "40.0" and 33.333333 becomes "33.33333", so Parse
        /// returns the rounded value. Each field ends at the next ';' or at the closing '#', which
        /// is where ReadField stops.
        /// </summary>
        public static string BuildPartial(int assetId, decimal portionPercent, decimal costRemoved, decimal residualRemoved, decimal openingAccumRemoved, int newAssetId = 0)
        {
            return AssetEntryMarkers.DisposalMarkerFor(assetId)
                + ";PORTION=" + portionPercent.ToString("0.0####", CultureInfo.InvariantCulture)
                + ";COST=" + costRemoved.ToString("0.0####", CultureInfo.InvariantCulture)
                + ";RES=" + residualRemoved.ToString("0.0####", CultureInfo.InvariantCulture)
                + ";OPAC=" + openingAccumRemoved.ToString("0.0####", CultureInfo.InvariantCulture)
                + "#"
                + RemoveMarkerTail(newAssetId);
        }

        private static string RemoveMarkerTail(int newAssetId)
        {
            // A zero or negative id adds nothing, and Parse then reads NewAssetID as 0.
            if (newAssetId <= 0) return string.Empty;
            return ";NEW=" + newAssetId.ToString(CultureInfo.InvariantCulture) + "#";
        }

        /// <summary>
        /// Returns null when the notes contain no "#DISP#"; null notes count as empty. Otherwise
        /// each field is searched from that point on, and a missing or unparsable field takes its
        /// default: 0 for ids and amounts, 100 for the portion.
        /// </summary>
        public static AssetDisposalMarkerData Parse(string regHeadNotes)
        {
            string notes = regHeadNotes ?? string.Empty;
            // Only the first "#DISP#" counts, and any text before it is ignored.
            int idx = notes.IndexOf("#DISP#", StringComparison.Ordinal);
            if (idx < 0) return null;

            return new AssetDisposalMarkerData
            {
                AssetID = ReadInt(notes, idx, "A="),
                PortionPercent = ReadDecimal(notes, idx, ";PORTION=", 100m),
                CostRemoved = ReadDecimal(notes, idx, ";COST=", 0m),
                ResidualRemoved = ReadDecimal(notes, idx, ";RES=", 0m),
                OpeningAccumRemoved = ReadDecimal(notes, idx, ";OPAC=", 0m),
                NewAssetID = ReadInt(notes, idx, ";NEW=")
            };
        }

        /// <summary>
        /// Returns the trimmed text after the first occurrence of marker at or after from, up to
        /// the next ';' or '#' or the end of the notes. Example: in "X;COST=150.5#", the marker
        /// ";COST=" yields "150.5". A missing marker gives null, which makes the TryParse in the
        /// callers fail and fall back to their default.
        /// </summary>
        private static string ReadField(string notes, int from, string marker)
        {
            int at = notes.IndexOf(marker, from, StringComparison.Ordinal);
            if (at < 0) return null;
            int start = at + marker.Length;
            int end = start;
            while (end < notes.Length && notes[end] != ';' && notes[end] != '#') end++;
            return notes.Substring(start, end - start).Trim();
        }

        private static int ReadInt(string notes, int from, string marker)
        {
            int value;
            // NumberStyles.Integer accepts only an optionally signed integer with surrounding
            // spaces; anything else, a decimal point included, gives 0.
            return int.TryParse(ReadField(notes, from, marker), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static decimal ReadDecimal(string notes, int from, string marker, decimal fallback)
        {
            decimal value;
            // NumberStyles.Number also accepts a decimal point and invariant thousands separators.
            // A failed parse returns the caller's fallback.
            return decimal.TryParse(ReadField(notes, from, marker), NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }
    }

    /// <summary>Result of reversing a disposal.</summary>
    public sealed class AssetDisposalUndoResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string DisposalRegHeadCode { get; set; } = string.Empty;
        public int ReversalRegHeadID { get; set; }
        public string ReversalRegHeadCode { get; set; } = string.Empty;
        public DateTime? ReversalDate { get; set; }
    }

    /// <summary>One journal line of the disposal entry.</summary>
    public sealed class AssetDisposalEntryLine
    {
        public int AccountID { get; set; }
        public string Account { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>Result of the disposal pass: the journal lines, the drop/gain/loss and the block or warning reason.</summary>
    public sealed class AssetDisposalPreview
    {
        public int AssetID { get; set; }
        public string AssetCode { get; set; }
        public string AssetName { get; set; }
        public DateTime DisposalDate { get; set; }
        public decimal Cost { get; set; }
        /// <summary>Depreciation already posted up to the last run.</summary>
        public decimal PostedAccumDep { get; set; }
        /// <summary>Extra depreciation for the months elapsed since that last run (listed in CatchUpMonths).</summary>
        public decimal CatchUpDepreciation { get; set; }
        /// <summary>
        /// Example: 600 posted plus 25 catch-up gives 625.
        /// </summary>
        public decimal TotalAccumDep { get { return PostedAccumDep + CatchUpDepreciation; } }
        /// <summary>Portion of the asset disposed (1-100); full disposal = 100.</summary>
        public decimal PortionPercent { get; set; } = 100m;
        public bool IsPartial { get { return PortionPercent > 0m && PortionPercent < 100m; } }
        public decimal CostPortion { get; set; }
        public decimal AccumPortion { get; set; }
        public decimal ResidualPortion { get; set; }
        public decimal OpeningAccumPortion { get; set; }
        /// <summary>Accumulated depreciation of the portion from depreciation runs.</summary>
        public decimal RunsAccumPortion { get; set; }
        /// <summary>Net book value of the disposed portion: cost less accumulated depreciation and provision.</summary>
        public decimal NetBookValue { get { return CostPortion - AccumPortion - ProvisionPortion; } }
        /// <summary>Provision (IAS 37) balance of the asset before this disposal (0 = no provision).</summary>
        public decimal ProvisionBalance { get; set; }
        /// <summary>
        /// Worked NetBookValue: CostPortion 1000, AccumPortion 600 and ProvisionPortion 50 give
        /// 1000 − 600 − 50 = 350.
        /// </summary>
        public decimal ProvisionPortion { get; set; }
        /// <summary>The configured provision account id.</summary>
        public int ProvisionAccountID { get; set; }
        public bool HasPartialBasis { get; set; }
        public int PartialBasisRemainingMonths { get; set; }
        public decimal PartialBasisResidual { get; set; }
        public decimal PartialBasisResidualNet { get; set; }
        public decimal? PartialBasisRate { get; set; }
        public string PartialBasisMethod { get; set; } = string.Empty;
        public decimal Proceeds { get; set; }
        public decimal SellingCosts { get; set; }
        /// <summary>
        /// Example: 500 − 20 = 480.
        /// </summary>
        public decimal NetProceeds { get { return Proceeds - SellingCosts; } }
        public decimal ExchangeAssetValue { get; set; }
        public decimal ExchangeCashPaid { get; set; }
        public string ExchangeAssetAccountCaption { get; set; } = string.Empty;
        public int ExchangeAssetAccountID { get; set; }
        /// <summary>
        /// Net proceeds plus the fair value of any asset received, less cash paid toward it.
        /// Example: NetProceeds 480, ExchangeAssetValue 300 and ExchangeCashPaid 100 give 680.
        /// </summary>
        public decimal Consideration { get { return NetProceeds + ExchangeAssetValue - ExchangeCashPaid; } }
        public decimal GainLoss
        {
            get
            {
                // With a charge account the result is 0. Otherwise a positive value is a gain and
                // a negative one a loss. Example: Consideration 480 against NetBookValue 350 gives
                // a gain of 130; a Consideration of 300 gives −50.
                return UsesChargeAccount ? 0m : (Consideration - NetBookValue);
            }
        }
        public string BlockReason { get; set; }
        /// <summary>
        /// Posting is allowed only when BlockReason is null or empty; Warnings and Infos play no
        /// part in this.
        /// </summary>
        public bool CanPost { get { return string.IsNullOrEmpty(BlockReason); } }
        /// <summary>Catch-up depreciation by month.</summary>
        public List<(int, int, decimal)> CatchUpMonths { get; } = new List<(int, int, decimal)>();
        public bool IsHeldForSale { get; set; }
        public int FiscalYearID { get; set; }
        public string FiscalYearName { get; set; } = string.Empty;
        public int ProceedsAccountID { get; set; }
        public string ProceedsAccountCode { get; set; } = string.Empty;
        public string ProceedsAccountCaption { get; set; } = string.Empty;
        public bool IsCreditSale { get; set; }
        public int GainAccountID { get; set; }
        public int LossAccountID { get; set; }
        public AssetDisposalCategory Category { get; set; }
        public string CategoryCaption { get; set; } = string.Empty;
        public string GainRoleKey { get; set; } = string.Empty;
        public string LossRoleKey { get; set; } = string.Empty;
        public int ChargeAccountID { get; set; }
        public string ChargeAccountCaption { get; set; } = string.Empty;
        public bool UsesChargeAccount { get; set; }
        public string Reason { get; set; } = string.Empty;
        public List<string> Infos { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<AssetDisposalEntryLine> EntryLines { get; } = new List<AssetDisposalEntryLine>();
        /// <summary>
        /// Both totals are recomputed from the current EntryLines on every read, and an empty list
        /// gives 0, so comparing them shows whether the entry balances.
        /// </summary>
        public decimal EntryDebitTotal { get { return this.EntryLines.Sum(delegate (AssetDisposalEntryLine line) { return line.Debit; }); } }
        public decimal EntryCreditTotal { get { return this.EntryLines.Sum(delegate (AssetDisposalEntryLine line) { return line.Credit; }); } }
    }

    /// <summary>
    /// Carries the outcome of a post: success flag, message, and the ids and codes of the register
    /// entry and of any new asset.
    /// </summary>
    public sealed class AssetDisposalPostResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string RegHeadCode { get; set; } = string.Empty;
        public int RegHeadID { get; set; }
        public int NewAssetID { get; set; }
        public string NewAssetCode { get; set; } = string.Empty;
    }
}
