/*
 * Maps chart-of-accounts codes onto financial statement layouts. For the balance sheet it holds
 * numeric section and line codes, their labels, disclosure note numbers, ordered section lists and
 * gross-to-net contra pairings. For the income statement, equity changes and cash flow it holds
 * line keys tied to account-prefix families. For the disclosure notes it holds ChartFamily-based
 * schedules. Many members branch on IsUas2026, which is read again on every call, so the same
 * property can return the legacy table or the 2026 table depending on
 * ChartStandardResolver.Current at that moment. All tables are static and built once during type
 * initialization; the only mutable shared state is the LineFamilyCache that
 * BalanceSheet.LineFamilies fills lazily.
 */
using RalveDor.AppClasses.Accounts.Chart;
using Localization2;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalveDor.AppReports.Common
{
    public static partial class UasStatementMap
    {
        /// <summary>
        /// Not cached. Every switching member below (Sections, NetDefinitions, Label, the contra
        /// selectors, LeafDef.Title and CashFlow.Guide among them) reads
        /// ChartStandardResolver.Current afresh. Two calls made on either side of a change of
        /// standard can therefore mix legacy and 2026 tables.
        /// </summary>
        private static bool IsUas2026 => ChartStandardResolver.Current == ChartStandard.Uas2026;

        /// <summary>
        /// Passes this outer type to UasChartMap.EnumerateFamilies and returns its result
        /// unchanged. Which nested families are found, and how each pair is keyed, is decided
        /// entirely by that method.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, ChartFamily>> AllFamilies()
            => UasChartMap.EnumerateFamilies(typeof(UasStatementMap));

        // ============================================================
        // قائمة المركز المالي
        // ============================================================
        public static partial class BalanceSheet
        {
            /// <summary>
            /// Section codes are two-digit numbers. FallbackSection matches account codes against
            /// them by string prefix, so SecNonCurrentAssets (11) claims any account code that
            /// starts with "11". Codes 11 to 19 are the debit side. CreditSections lists the
            /// credit-side codes 21, 23 to 26, 28 and 29.
            /// </summary>
            public const int SecNonCurrentAssets = 11; // الأصول غير المتداولة
            public const int SecCapitalExpenditure = 12; // مصروفات رأسمالية
            public const int SecCurrentAssets = 13; // الأصول المتداولة
            public const int SecOtherAssets = 14; // الأصول الأخرى
            public const int SecIntangibleAssets = 15; // الأصول غير الملموسة
            /// <summary>
            /// Codes 18, 19, 28 and 29 are the four members of OffBalanceSections. FallbackSection
            /// tests them before anything else, whatever the account type.
            /// </summary>
            public const int SecRegulatoryDeferralDebit = 18; // أرصدة حسابات التأجيل التنظيمي المدينة
            public const int SecMemorandumDebit = 19; // حسابات النظام المدينة
            /// <summary>
            /// Section code 22 is absent. The 22x codes below are contra balances netted against
            /// asset lines through NetDefinitions, so FallbackSection sends an unmatched liability
            /// code starting with "22" to SecOtherLiabilities.
            /// </summary>
            public const int SecNonCurrentLiabilities = 21; // الخصوم غير المتداولة
            public const int SecCurrentLiabilities = 23; // الخصوم المتداولة
            public const int SecOtherLiabilities = 24; // الخصوم الأخرى
            public const int SecProvisions = 25; // المخصصات
            public const int SecEquity = 26; // حقوق الملكية
            public const int SecRegulatoryDeferralCredit = 28; // أرصدة حسابات التأجيل التنظيمي الدائنة
            public const int SecMemorandumCredit = 29; // حسابات النظام الدائنة

            // ---- بنود الأصول غير المتداولة ----
            public const int PropertyPlantEquipment = 111;
            public const int InvestmentProperty = 112;
            public const int LeasedNonCurrentAssets = 113;
            public const int BiologicalAssets = 114;
            /// <summary>
            /// Line codes extend their section code by one digit; for example, 112 sits under
            /// section 11. These two go a level deeper: 1151 and 1152 both fall under 115, which
            /// has no constant of its own. Both appear as separate lines in the non-current asset
            /// LineCodes.
            /// </summary>
            public const int LongTermLoansGranted = 1151;  // قروض ممنوحة طويلة الأجل
            public const int LongTermInvestments = 1152;  // استثمارات طويلة الأجل
            public const int MiningContracts = 116;
            public const int JointlyControlledPpe = 117;

            // ---- بنود المصروفات الرأسمالية ----
            public const int CapexPpe = 121;
            public const int CapexInvestmentProperty = 122;
            public const int CapexLeasedAssets = 123;
            public const int CapexBiologicalAssets = 124;
            public const int InvestmentSpending = 125;
            public const int CapexMiningContracts = 126;
            public const int CapexJointlyControlled = 127;

            // ---- الأصول المتداولة ----
            public const int Inventory = 131;
            /// <summary>
            /// 1318 lies inside the Inventory prefix 131 but is listed as its own line in both
            /// section lists. DisclosureNumbers gives it the same note as Inventory.
            /// </summary>
            public const int LettersOfCredit = 1318; // اعتمادات مستندية
            public const int Receivables = 132;
            /// <summary>
            /// A five-digit code beneath Cash (134). DisclosureDrillCode sends it to the
            /// receivables drill code rather than the cash one. DisclosureNumbers also files it
            /// under the receivables note.
            /// </summary>
            public const int RejectedChequesLine = 13444;
            /// <summary>
            /// Built with the same UiStrings.lIW() title that Labels uses for RejectedChequesLine.
            /// Disclosures.ReceivablesRejectedCheques and the last entry of Disclosures.CashLines
            /// use the same title and code pair.
            /// </summary>
            public static readonly ChartFamily RejectedCheques
                = ChartFamily.CreateRequired(UiStrings.lIW(), new[] { UiStrings.dfD() });
            public const int HeldForSale = 133;
            /// <summary>
            /// Cash is the gross code of a NetDef under both standards. Its only contra is
            /// FxDifferencesProvision (257).
            /// </summary>
            public const int Cash = 134;
            public const int ShortTermLoansAndInvestments = 135;

            /// <summary>
            /// Plain identifier strings for the cash and receivables notes. They are compared as
            /// literals, so any change must be made wherever they are matched.
            /// </summary>
            public const string CashNoteCode = "DISC_08_CASH";
            public const string ReceivablesNoteCode = "DISC_07_AR";
            /// <summary>
            /// Arabic captions held as literals rather than UiStrings calls. They are returned as
            /// they stand with no localisation lookup.
            /// </summary>
            public const string CashAndEquivalentsTitle = "النقد وما في حكمه";
            public const string CashAndEquivalentsNetTitle
                = "صافي النقد وما في حكمه";

            // ---- الأصول الأخرى ----
            public const int DeferredTaxAssets = 141;
            public const int DeferredCompensation = 142;
            public const int LongTermLeaseRights = 143;
            /// <summary>
            /// 144 has no line. FvociInvestments (145) is the only other-asset line with a NetDef,
            /// and OtherAssetLinesBeforeFvoci and OtherAssetLinesAfterFvoci split the section's
            /// remaining lines around it.
            /// </summary>
            public const int FvociInvestments = 145;
            public const int SaleAndRepurchaseRights = 146;
            public const int DividendRights = 147;
            public const int ContractRights = 148;

            // ---- الأصول غير الملموسة ----
            public const int Goodwill = 151;
            public const int Patents = 152;
            public const int Franchises = 153;
            public const int Trademarks = 154;
            public const int ResearchAndDevelopment = 155;
            public const int Copyrights = 156;
            public const int LeaseContractRights = 157;
            public const int OtherIntangibles = 158;

            // ---- مجمع الإهلاك والانخفاض والأرصدة المقابلة ----
            public const int AccumulatedDepreciationPpe = 221;
            /// <summary>
            /// The 22x codes are accumulated depreciation, amortisation and adjustment balances.
            /// They are not members of any LineCodes list; they reach the statement only as
            /// ContraCodes of a NetDef.
            /// </summary>
            public const int AccumulatedDepreciationInvestmentProperty = 222;
            public const int AccumulatedDepreciationLeased = 223;
            /// <summary>
            /// ExpectedCreditLosses is a receivables contra under both standards. Under 2026,
            /// ReceivableContras also adds ReceivablesImpairmentGuideAlt (25122).
            /// </summary>
            public const int ExpectedCreditLosses = 224;
            public const int FvociAdjustments = 225;
            public const int AccumulatedAmortisationIntangibles = 226;
            public const int AccumulatedDepreciationJointlyControlled = 227;

            // أرصدة مقابلة على دليل 2026.
            public const int ImpairmentPpe = 25111;
            /// <summary>
            /// The five codes 25111 to 25115 sit beneath AssetImpairmentProvision (251) and
            /// together form ImpairmentSubContras. Each one is paired with its asset in the
            /// matching contra array further down.
            /// </summary>
            public const int ImpairmentInvestmentProperty = 25112;
            public const int ImpairmentLeased = 25113;
            public const int ImpairmentBiological = 25114;
            public const int ImpairmentInvestments = 25115;
            public const int InventoryWriteDownProvision = 25121;
            /// <summary>
            /// 257 is not in the Provisions section's LineCodes. It appears as the Cash contra in
            /// both NetDefinitions lists. Labels2026 gives it a different caption from Labels.
            /// </summary>
            public const int FxDifferencesProvision = 257;
            /// <summary>
            /// The 2251x and 225x codes beneath FvociAdjustments (225) are fair-value adjustments
            /// used only by the 2026 contra arrays. All four are in SignedContraCodes2026, so
            /// IsSignedContra reports them as signed.
            /// </summary>
            public const int FvAdjustmentsFvtpl = 22511;
            public const int FvAdjustmentsFvoci = 22512;
            public const int FvAdjustmentsStandingCrops = 2254;
            public const int FvAdjustmentsLivestockInProgress = 2255;
            /// <summary>
            /// Used only by ReceivableContras2026, alongside ExpectedCreditLosses.
            /// </summary>
            public const int ReceivablesImpairmentGuideAlt = 25122;
            public const int ImpairmentHeldForSale = 25123;
            /// <summary>
            /// Appears only in the Sections2026 equity LineCodes. The legacy equity section does
            /// not list it.
            /// </summary>
            public const int NonControllingInterests = 2615;
            /// <summary>
            /// Equal to SecRegulatoryDeferralDebit. Sections2026 uses 18 as the single line of that
            /// section, so the section and its only line share one code and one entry in Labels.
            /// </summary>
            public const int RegulatoryDeferralDebitLine = 18;

            // ---- الخصوم غير المتداولة ----
            public const int PpeFinancing = 211;
            public const int InvestmentPropertyFinancing = 212;
            public const int LeaseFinancing = 213;
            public const int BiologicalFinancing = 214;
            public const int LongTermLiabilities = 215;

            // ---- الخصوم المتداولة ----
            public const int Payables = 232;
            /// <summary>
            /// Current liabilities list 232, 234 and 235. 233 has no constant.
            /// </summary>
            public const int BankOverdraft = 234;
            public const int ShortTermLiabilities = 235;
            /// <summary>
            /// A four-digit code under Payables (232). It has its own entry in DisclosureNumbers
            /// but is not a member of any LineCodes list.
            /// </summary>
            public const int DividendsPayable = 2328;

            // ---- الخصوم الأخرى ----
            public const int DeferredTaxLiabilities = 241;
            /// <summary>
            /// The other-liability codes 241 to 248 mirror the other-asset codes 141 to 148, with
            /// 244 absent on both sides. They are collected in OtherLiabilityLines.
            /// </summary>
            public const int DeferredPenalties = 242;
            public const int LeaseLiabilities = 243;
            public const int DeferredRevenue = 245;
            public const int SaleAndRepurchaseObligations = 246;
            public const int IntangibleRightsObligation = 247;
            public const int ContractObligations = 248;

            // ---- المخصصات ----
            public const int AssetImpairmentProvision = 251;
            /// <summary>
            /// The provision lines run 251 to 255, then 258. 256 has no constant, and 257 is used
            /// as the Cash contra instead of a provision line.
            /// </summary>
            public const int ProjectLossProvision = 252;
            public const int MaintenanceProvision = 253;
            public const int PurchaseExpenseProvision = 254;
            public const int ClaimsProvision = 255;
            public const int MiscellaneousProvisions = 258;

            // ---- حقوق الملكية ----
            public const int Capital = 261;
            /// <summary>
            /// 262 is the additional capital line. Its reserve sub-codes appear only as string
            /// constants in EquityChanges.
            /// </summary>
            public const int AdditionalCapital = 262;
            public const int RetainedEarnings = 263;
            /// <summary>
            /// The 263x sub-codes are listed as separate equity lines directly after
            /// RetainedEarnings (263) in both section lists. They are also collected in
            /// RetainedEarningsSubLines.
            /// </summary>
            public const int AccumulatedSurplus = 2631;
            public const int AccumulatedDeficit = 2632;
            public const int PolicyChanges = 2633;
            public const int OtherComprehensiveIncome = 264;

            /// <summary>
            /// Row ids 1001 to 1010 do not coincide with any section or line constant in this
            /// class. This lets them share a code-keyed structure with real lines without clashing.
            /// </summary>
            public const int TotalAssetsRowId = 1001;
            public const int TotalLiabilitiesRowId = 1002;
            public const int TotalEquityRowId = 1003;
            public const int TotalLiabilitiesAndEquityRowId = 1004;
            public const int TotalAssetsAndRegulatoryDebitRowId = 1005;
            public const int TotalLiabilitiesEquityAndRegulatoryCreditRowId = 1006;
            public const int MemorandumDebitTotalRowId = 1007;
            public const int MemorandumCreditTotalRowId = 1008;
            /// <summary>
            /// Arabic titles for the combined totals that include regulatory deferral balances,
            /// held as literals. Sections2026 sets its GrandTotalTitle from UiStrings calls, not
            /// from these constants.
            /// </summary>
            public const string TotalAssetsAndRegulatoryDebitTitle
                    = "مجموع الأصول وأرصدة حسابات التأجيل التنظيمي المدينة";
            public const string TotalLiabilitiesEquityAndRegulatoryCreditTitle
                    = "مجموع الالتزامات وحقوق الملكية وأرصدة حسابات التأجيل التنظيمي الدائنة";

            /// <summary>
            /// Prefix lists tested by MatchesAnyFamily through IsTradeDebtor and IsTradeCreditor.
            /// Disclosures.ReceivableLines and PayableLines use the same UiStrings.cah() and
            /// UiStrings.FzJ() values as the codes of their first lines.
            /// </summary>
            public static readonly string[] TradeDebtorFamilies = { UiStrings.cah() };
            public static readonly string[] TradeCreditorFamilies = { UiStrings.FzJ() };

            /// <summary>
            /// These continue the total row ids, so 1009 and 1010 stay clear of every line and
            /// section code.
            /// </summary>
            public const int CustomerAdvancesRowId = 1009;
            public const int SupplierAdvancesRowId = 1010;
            public const string CustomerAdvancesTitle
                    = "دفعات مقدمة من العملاء (أرصدة دائنة للزبائن)";
            public const string SupplierAdvancesTitle
                    = "دفعات مقدمة للموردين (أرصدة مدينة للموردين)";
            /// <summary>
            /// True only when the trimmed code starts with one of TradeDebtorFamilies, compared
            /// ordinally and case-sensitively. A null or blank code gives false.
            /// </summary>
            public static bool IsTradeDebtor(string accountCode) => MatchesAnyFamily(accountCode, TradeDebtorFamilies);
            public static bool IsTradeCreditor(string accountCode) => MatchesAnyFamily(accountCode, TradeCreditorFamilies);
            /// <summary>
            /// Returns the credit part of a trade debtor's balance as a positive amount. For
            /// example, a debitSideBalance of -250 on a trade debtor gives 250. A balance of 400
            /// gives 0, and -250 on a code outside TradeDebtorFamilies also gives 0. Zero is
            /// returned whenever the balance is not negative.
            /// </summary>
            public static decimal CustomerCreditPart(string accountCode, decimal debitSideBalance)
                => debitSideBalance < 0m && IsTradeDebtor(accountCode) ? -debitSideBalance : 0m;
            /// <summary>
            /// The mirror of CustomerCreditPart for creditors. A creditSideBalance of -90 on a
            /// trade creditor gives 90; any non-negative balance, or a code outside
            /// TradeCreditorFamilies, gives 0.
            /// </summary>
            public static decimal SupplierDebitPart(string accountCode, decimal creditSideBalance)
                => creditSideBalance < 0m && IsTradeCreditor(accountCode) ? -creditSideBalance : 0m;

            /// <summary>
            /// Arabic literal ending in a colon, used as a caption prefix. No code in this class
            /// appends anything to it.
            /// </summary>
            public const string OppositeBalancesMemoPrefix = "للعلم - خارج المجموع:";

            /// <summary>
            /// Arabic caption literal, returned as it stands.
            /// </summary>
            public const string OtherCashCreditTitle
                    = "أرصدة دائنة في حسابات نقدية أخرى (غير مصرفية ولا صناديق)";

            /// <summary>
            /// Two required families, each built from one prefix. Disclosures.CashLines reuses the
            /// same prefixes (UiStrings.Did() and UiStrings.FcX()) for its bank and cash-box lines.
            /// </summary>
            public static readonly ChartFamily BankCashAccounts = ChartFamily.CreateRequired(
                    UiStrings.lIw(), new[] { UiStrings.Did() });
            public static readonly ChartFamily CashBoxAccounts = ChartFamily.CreateRequired(
                    UiStrings.lIX(), new[] { UiStrings.FcX() });

            /// <summary>
            /// Uses the same title and prefix calls as Disclosures.CashRoot, but the two are
            /// separate ChartFamily instances.
            /// </summary>
            public static readonly ChartFamily CashLine = ChartFamily.CreateRequired(
                    UiStrings.dQf(), new[] { UiStrings.DeN() });

            /// <summary>
            /// Order only affects FallbackSection's first match. None of these two-digit codes is a
            /// prefix of another, so each asset account code can match at most one entry.
            /// </summary>
            public static readonly int[] AssetSections =
            {
                SecNonCurrentAssets, SecCapitalExpenditure, SecCurrentAssets,
                SecOtherAssets, SecIntangibleAssets
            };

            /// <summary>
            /// SecEquity is excluded. FallbackSection handles equity through its own account-type
            /// branch, which returns SecEquity without looking at the code.
            /// </summary>
            public static readonly int[] LiabilitySections = { SecNonCurrentLiabilities, SecCurrentLiabilities, SecOtherLiabilities, SecProvisions };

            /// <summary>
            /// Includes equity and both off-balance credit sections. The debit-side off-balance
            /// sections 18 and 19 are excluded. Membership does not depend on the chart standard.
            /// </summary>
            private static readonly HashSet<int> CreditSections = new HashSet<int>
            {
                SecNonCurrentLiabilities, SecCurrentLiabilities, SecOtherLiabilities, SecProvisions,
                SecEquity,
                SecRegulatoryDeferralCredit,
                SecMemorandumCredit
            };

            /// <summary>
            /// Fixed for both standards. Sections2026 sets AffectsBalance true on the two
            /// regulatory sections, yet IsOffBalanceSection still returns true for them.
            /// </summary>
            private static readonly HashSet<int> OffBalanceSections = new HashSet<int>
            {
                SecRegulatoryDeferralDebit, SecMemorandumDebit,
                SecRegulatoryDeferralCredit, SecMemorandumCredit
            };

            /// <summary>
            /// Shared by both section lists as the capital-expenditure LineCodes, so editing it
            /// changes the legacy and the 2026 layout together.
            /// </summary>
            public static readonly int[] CapexLines =
            {
                CapexPpe, CapexInvestmentProperty, CapexLeasedAssets, CapexBiologicalAssets,
                InvestmentSpending, CapexMiningContracts, CapexJointlyControlled
            };

            /// <summary>
            /// This array, FvociInvestments, then OtherAssetLinesAfterFvoci, reproduces in order
            /// the SecOtherAssets LineCodes in both section lists.
            /// </summary>
            public static readonly int[] OtherAssetLinesBeforeFvoci =
            {
                DeferredTaxAssets, DeferredCompensation, LongTermLeaseRights
            };
            public static readonly int[] OtherAssetLinesAfterFvoci =
            {
                SaleAndRepurchaseRights, DividendRights, ContractRights
            };

            /// <summary>
            /// Shared as the intangible section's LineCodes. The intangible NetDef uses the section
            /// code 15 as its GrossCode, so amortisation is netted against the section total rather
            /// than against any one line.
            /// </summary>
            public static readonly int[] IntangibleLines =
            {
                Goodwill, Patents, Franchises, Trademarks, ResearchAndDevelopment,
                Copyrights, LeaseContractRights, OtherIntangibles
            };

            /// <summary>
            /// Shared as the non-current liability LineCodes of both section lists.
            /// </summary>
            public static readonly int[] NonCurrentLiabilityLines =
            {
                PpeFinancing, InvestmentPropertyFinancing, LeaseFinancing, BiologicalFinancing, LongTermLiabilities
            };

            /// <summary>
            /// Shared as the other-liability LineCodes of both section lists. No NetDef references
            /// it.
            /// </summary>
            public static readonly int[] OtherLiabilityLines =
            {
                DeferredTaxLiabilities, DeferredPenalties, LeaseLiabilities, DeferredRevenue,
                SaleAndRepurchaseObligations, IntangibleRightsObligation, ContractObligations
            };

            /// <summary>
            /// The five 2511x impairment codes. PpeContras, InvestmentPropertyContras,
            /// LeasedAssetContras and BiologicalAssetContras each contain one of them, and
            /// LongTermInvestments' NetDef contains the fifth.
            /// </summary>
            public static readonly int[] ImpairmentSubContras =
            {
                ImpairmentPpe, ImpairmentInvestmentProperty, ImpairmentLeased, ImpairmentBiological, ImpairmentInvestments
            };
            /// <summary>
            /// The Provisions section LineCodes without their first entry,
            /// AssetImpairmentProvision, in the same order.
            /// </summary>
            public static readonly int[] ProvisionLinesAfterImpairment =
            {
                ProjectLossProvision, MaintenanceProvision, PurchaseExpenseProvision, ClaimsProvision, MiscellaneousProvisions
            };
            /// <summary>
            /// The three 263x codes that both section lists place right after RetainedEarnings.
            /// </summary>
            public static readonly int[] RetainedEarningsSubLines =
            {
                AccumulatedSurplus, AccumulatedDeficit, PolicyChanges
            };
            /// <summary>
            /// RetainedEarningsSubLines followed by OtherComprehensiveIncome. This matches the tail
            /// of the legacy equity LineCodes; in the 2026 list, NonControllingInterests comes
            /// after it.
            /// </summary>
            public static readonly int[] EquityLinesAfterRetained =
            {
                AccumulatedSurplus, AccumulatedDeficit, PolicyChanges, OtherComprehensiveIncome
            };

            // مقابلات الأصول طويلة الأجل.
            public static readonly int[] PpeContras = { AccumulatedDepreciationPpe, ImpairmentPpe };
            /// <summary>
            /// Each array pairs an asset line with the codes netted against it: accumulated
            /// depreciation, impairment, or both. Both NetDefinitions lists use these same arrays,
            /// so changing one changes both standards.
            /// </summary>
            public static readonly int[] InvestmentPropertyContras = { AccumulatedDepreciationInvestmentProperty, ImpairmentInvestmentProperty };
            public static readonly int[] LeasedAssetContras = { AccumulatedDepreciationLeased, ImpairmentLeased };
            public static readonly int[] BiologicalAssetContras = { ImpairmentBiological };
            public static readonly int[] JointlyControlledContras = { AccumulatedDepreciationJointlyControlled };

            /// <summary>
            /// Private per-standard contra arrays. The public ReceivableContras, FvociContras,
            /// InventoryContras, HeldForSaleContras and ShortTermInvestmentContras choose between
            /// them on each call, whereas NetDefinitions2026 and NetDefinitionsLegacy reference
            /// them directly.
            /// </summary>
            private static readonly int[] ReceivableContrasLegacy = { ExpectedCreditLosses };
            private static readonly int[] ReceivableContras2026 = { ExpectedCreditLosses, ReceivablesImpairmentGuideAlt };
            private static readonly int[] FvociContrasLegacy = { FvociAdjustments };
            private static readonly int[] FvociContras2026 = { FvAdjustmentsFvoci };
            private static readonly int[] InventoryContrasLegacy = { InventoryWriteDownProvision };
            /// <summary>
            /// Under 2026, inventory nets against the write-down provision and against both
            /// agricultural fair-value adjustment codes (2254 and 2255).
            /// </summary>
            private static readonly int[] InventoryContras2026
                    = { InventoryWriteDownProvision, FvAdjustmentsStandingCrops, FvAdjustmentsLivestockInProgress };
            private static readonly int[] HeldForSaleContras2026 = { ImpairmentHeldForSale };
            private static readonly int[] ShortTermInvestmentContras2026 = { FvAdjustmentsFvtpl };
            /// <summary>
            /// Codes whose sign is taken as stored rather than always subtracted. This set applies
            /// only under 2026; under the legacy standard, IsSignedContra accepts FvociAdjustments
            /// alone.
            /// </summary>
            private static readonly HashSet<int> SignedContraCodes2026 = new HashSet<int>
            {
                FvAdjustmentsFvtpl, FvAdjustmentsFvoci,
                FvAdjustmentsStandingCrops, FvAdjustmentsLivestockInProgress
            };

            /// <summary>
            /// Each selector returns one of the shared static arrays, not a copy. Callers should
            /// treat the result as read-only, because writing to it would change the table for
            /// every later caller.
            /// </summary>
            public static int[] ReceivableContras => IsUas2026 ? ReceivableContras2026 : ReceivableContrasLegacy;
            public static int[] FvociContras => IsUas2026 ? FvociContras2026 : FvociContrasLegacy;
            public static int[] InventoryContras => IsUas2026 ? InventoryContras2026 : InventoryContrasLegacy;
            /// <summary>
            /// These two lines have no contras under the legacy standard, so the selectors return
            /// Array.Empty&lt;int&gt;() there rather than null.
            /// </summary>
            public static int[] HeldForSaleContras => IsUas2026
                    ? HeldForSaleContras2026 : Array.Empty<int>();
            public static int[] ShortTermInvestmentContras => IsUas2026
                    ? ShortTermInvestmentContras2026 : Array.Empty<int>();
            /// <summary>
            /// Worked cases: 22511 gives true under 2026 and false under legacy. 225 gives true
            /// under legacy and false under 2026, because FvociAdjustments is not in
            /// SignedContraCodes2026.
            /// </summary>
            public static bool IsSignedContra(int code)
                => IsUas2026 ? SignedContraCodes2026.Contains(code) : code == FvociAdjustments;
            public static bool IsActive(int code) => true;
            public static bool IsDroppedInUas2026(int code)
                => false;

            /// <summary>
            /// Converts with the invariant culture, so 111 becomes "111" and is looked up through
            /// the string overload and its cache.
            /// </summary>
            public static IReadOnlyCollection<string> LineFamilies(int code)
                => LineFamilies(code.ToString(CultureInfo.InvariantCulture));

            /// <summary>
            /// Returns the distinct normalised family names of every 2026 catalog entry whose code
            /// starts with the prefix. It always reads UasChart2026Catalog, whatever the current
            /// standard.
            /// </summary>
            public static IReadOnlyCollection<string> LineFamilies(string prefix)
            {
                // A null, empty or whitespace-only prefix yields an empty array and is never
                // cached.
                if (string.IsNullOrWhiteSpace(prefix)) return Array.Empty<string>();
                // Keyed by the trimmed prefix, so " 113 " and "113" share one entry. The cache is
                // never cleared, so results stay fixed for the life of the process.
                // ConcurrentDictionary.GetOrAdd may run the factory more than once under
                // contention, but only one result is kept.
                return LineFamilyCache.GetOrAdd(prefix.Trim(), p =>
                {
                    try
                    {
                        // Matching is ordinal StartsWith. Prefix "113" picks up catalog codes
                        // "113" and "1131" but not "11". Entries with a null Code are skipped, and
                        // null results from Normalize are dropped before Distinct.
                        return UasChart2026Catalog.All.Values
                                        .Where(e => e.Code != null && e.Code.StartsWith(p, StringComparison.Ordinal))
                                        .Select(e => ChartFamilyService.Normalize(e.Family))
                                        .Where(f => f != null)
                                        .Distinct(StringComparer.Ordinal).ToArray();
                    }
                    catch (Exception)
                    {
                        // The empty array returned on failure is stored by GetOrAdd like any other
                        // result, so that prefix keeps answering empty until the process ends.
                        return Array.Empty<string>();
                    }
                });
            }

            /// <summary>
            /// Decides whether a balance-sheet line may print on family visibility alone. The
            /// legacy standard always allows it, and so does any exception.
            /// </summary>
            public static bool IsFamilyVisible(string prefix)
            {
                // Under the legacy standard the family filter is never consulted.
                if (!IsUas2026) return true;
                try
                {
                    // With the filter active, a prefix whose LineFamilies is empty makes Any
                    // return false, so such a line is hidden. An active filter that hides every
                    // family of the prefix has the same effect.
                    return !ChartFamilyService.IsFilterActive
                        || LineFamilies(prefix).Any(ChartFamilyService.IsVisible);
                }
                catch (Exception)
                {
                    // A failure in the family service makes the line visible rather than hidden.
                    return true;
                }
            }

            /// <summary>
            /// A code that has a balance is printed whatever the family filter says. Otherwise the
            /// decision falls to IsFamilyVisible on the code's invariant string. Passing a null
            /// hasBalance skips the balance test.
            /// </summary>
            public static bool IsPrintable(int code, Func<int, bool> hasBalance)
            {
                // hasBalance is called at most once per call, and only when it is non-null.
                if (hasBalance != null && hasBalance(code)) return true;
                return IsFamilyVisible(code.ToString(CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// Chosen per call. Each SectionDef's LineCodes gives the order of lines within that
            /// section.
            /// </summary>
            public static IReadOnlyList<SectionDef> Sections
                => IsUas2026 ? Sections2026 : SectionsLegacy;

            /// <summary>
            /// Chosen per call, like Sections. The 2026 list adds NetDefs for Inventory,
            /// HeldForSale and ShortTermLoansAndInvestments.
            /// </summary>
            public static IReadOnlyList<NetDef> NetDefinitions
                => IsUas2026 ? NetDefinitions2026 : NetDefinitionsLegacy;

            public static IReadOnlyDictionary<int, string> Labels { get; } = new Dictionary<int, string>
            {
                { SecNonCurrentAssets, UiStrings.DoN() }, { SecCapitalExpenditure, UiStrings.dpx() }, { SecCurrentAssets, UiStrings.dpY() },
                { SecOtherAssets, UiStrings.DoP() }, { SecIntangibleAssets, UiStrings.Dop() }, { SecRegulatoryDeferralDebit, UiStrings.DoQ() },
                { SecMemorandumDebit, UiStrings.Doq() }, { SecNonCurrentLiabilities, UiStrings.DoR() }, { SecCurrentLiabilities, UiStrings.dpy() },
                { SecOtherLiabilities, UiStrings.Dos() }, { SecProvisions, UiStrings.dGA() }, { SecEquity, UiStrings.dg() },
                { SecRegulatoryDeferralCredit, UiStrings.DoU() }, { SecMemorandumCredit, UiStrings.Dou() },
                { PropertyPlantEquipment, UiStrings.aSb() }, { InvestmentProperty, UiStrings.aRC() }, { LeasedNonCurrentAssets, UiStrings.dpZ() },
                { BiologicalAssets, UiStrings.dpz() }, { LongTermLoansGranted, UiStrings.dQA() }, { LongTermInvestments, UiStrings.dQa() }, { MiningContracts, UiStrings.dQB() },
                { JointlyControlledPpe, UiStrings.dQb() }, { CapexPpe, UiStrings.dQC() }, { CapexInvestmentProperty, UiStrings.dQc() }, { CapexLeasedAssets, UiStrings.dQD() },
                { CapexBiologicalAssets, UiStrings.dQd() }, { InvestmentSpending, UiStrings.dQE() }, { CapexMiningContracts, UiStrings.dQB() }, { CapexJointlyControlled, UiStrings.dQb() },
                { Inventory, UiStrings.Dm() }, { LettersOfCredit, UiStrings.dQe() }, { Receivables, UiStrings.bQQ() }, { RejectedChequesLine, UiStrings.lIW() },
                { HeldForSale, UiStrings.dQF() },
                { Cash, UiStrings.Dg() }, { ShortTermLoansAndInvestments, UiStrings.dQG() }, { DeferredTaxAssets, UiStrings.dQg() }, { DeferredCompensation, UiStrings.dQH() },
                { LongTermLeaseRights, UiStrings.dQh() }, { FvociInvestments, UiStrings.dQI() }, { SaleAndRepurchaseRights, UiStrings.dQi() }, { DividendRights, UiStrings.dQJ() },
                { ContractRights, UiStrings.dQj() }, { Goodwill, UiStrings.dQK() }, { Patents, UiStrings.dQk() }, { Franchises, UiStrings.dQL() }, { Trademarks, UiStrings.dQl() },
                { ResearchAndDevelopment, UiStrings.dQM() }, { Copyrights, UiStrings.dQm() }, { LeaseContractRights, UiStrings.dQN() }, { OtherIntangibles, UiStrings.dQn() },
                { 191, UiStrings.Doq() }, { 192, UiStrings.Doq() }, { 193, UiStrings.Doq() }, { 194, UiStrings.Doq() }, { 195, UiStrings.Doq() }, { 196, UiStrings.Doq() },
                { PpeFinancing, UiStrings.dQO() }, { InvestmentPropertyFinancing, UiStrings.dQo() }, { LeaseFinancing, UiStrings.dQP() }, { BiologicalFinancing, UiStrings.dQp() },
                { LongTermLiabilities, UiStrings.dQQ() }, { AccumulatedDepreciationPpe, UiStrings.dQq() }, { AccumulatedDepreciationInvestmentProperty, UiStrings.dQR() }, { AccumulatedDepreciationLeased, UiStrings.dQr() },
                { ExpectedCreditLosses, UiStrings.dQS() }, { FvociAdjustments, UiStrings.liI() }, { AccumulatedAmortisationIntangibles, UiStrings.dQs() }, { AccumulatedDepreciationJointlyControlled, UiStrings.dQT() },
                { Payables, UiStrings.bQR() }, { BankOverdraft, UiStrings.dQt() }, { ShortTermLiabilities, UiStrings.dQU() }, { DeferredTaxLiabilities, UiStrings.dQu() },
                { DeferredPenalties, UiStrings.dQV() }, { LeaseLiabilities, UiStrings.dQv() }, { DeferredRevenue, UiStrings.dQW() }, { SaleAndRepurchaseObligations, UiStrings.dQw() },
                { IntangibleRightsObligation, UiStrings.dQX() }, { ContractObligations, UiStrings.dQx() }, { AssetImpairmentProvision, UiStrings.dQY() }, { ImpairmentPpe, UiStrings.CFz() },
                { ImpairmentInvestmentProperty, UiStrings.Cfc() }, { ImpairmentLeased, UiStrings.lii() }, { ImpairmentBiological, UiStrings.liJ() }, { ImpairmentInvestments, UiStrings.lij() },
                { InventoryWriteDownProvision, UiStrings.liK() }, { ProjectLossProvision, UiStrings.dQy() }, { MaintenanceProvision, UiStrings.dQZ() }, { PurchaseExpenseProvision, UiStrings.DRP() },
                { ClaimsProvision, UiStrings.DRQ() }, { FxDifferencesProvision, UiStrings.lik() }, { MiscellaneousProvisions, UiStrings.DRR() }, { Capital, UiStrings.Dzp() },
                { AdditionalCapital, UiStrings.dQz() }, { RetainedEarnings, UiStrings.Dll() }, { AccumulatedSurplus, UiStrings.bHM() },
                { AccumulatedDeficit, UiStrings.bHN() }, { PolicyChanges, UiStrings.dqA() }, { OtherComprehensiveIncome, UiStrings.Dlk() }, { 281, UiStrings.DoU() },
                { 282, UiStrings.DoU() }, { 291, UiStrings.Dou() }, { 292, UiStrings.Dou() }, { 293, UiStrings.Dou() }, { 294, UiStrings.Dou() }, { 295, UiStrings.Dou() }, { 296, UiStrings.Dou() },
                { FvAdjustmentsFvtpl, UiStrings.liL() }, { FvAdjustmentsFvoci, UiStrings.lil() }, { FvAdjustmentsStandingCrops, UiStrings.DqT() }, { FvAdjustmentsLivestockInProgress, UiStrings.DqU() },
                { ReceivablesImpairmentGuideAlt, UiStrings.liM() }, { ImpairmentHeldForSale, UiStrings.lim() }, { NonControllingInterests, UiStrings.liN() }
            };

            /// <summary>
            /// Consulted before Labels only under 2026. It gives the memorandum and regulatory
            /// lines their own captions, and re-captions HeldForSale, ShortTermLoansAndInvestments
            /// and FxDifferencesProvision. The InventoryWriteDownProvision entry repeats the value
            /// already in Labels.
            /// </summary>
            private static readonly IReadOnlyDictionary<int, string> Labels2026 = new Dictionary<int, string>
            {
                { 191, UiStrings.lin() }, { 192, UiStrings.liO() }, { 193, UiStrings.lio() }, { 194, UiStrings.liP() },
                { 195, UiStrings.lip() }, { 196, UiStrings.liQ() }, { 281, UiStrings.liq() }, { 282, UiStrings.liR() },
                { 291, UiStrings.lir() }, { 292, UiStrings.liS() }, { 293, UiStrings.lis() }, { 294, UiStrings.liT() },
                { 295, UiStrings.lit() }, { 296, UiStrings.liU() }, { HeldForSale, UiStrings.liu() },
                { ShortTermLoansAndInvestments, UiStrings.liV() }, { InventoryWriteDownProvision, UiStrings.liK() },
                { FxDifferencesProvision, UiStrings.liv() }
            };

            /// <summary>
            /// Lookup order is Labels2026 (2026 only), then Labels, then the code itself. For
            /// example, 191 gives UiStrings.lin() under 2026 and UiStrings.Doq() under legacy, and
            /// an unmapped 999 gives "999".
            /// </summary>
            public static string Label(int code)
                => IsUas2026 && Labels2026.TryGetValue(code, out var v) ? v
                    : Labels.TryGetValue(code, out var name) ? name : code.ToString(CultureInfo.InvariantCulture);

            /// <summary>
            /// Note numbers keyed by code, the same under both standards. Contras share the note of
            /// their asset; for example, 111, 221, 25111, 117 and 227 all map to UiStrings.Ro().
            /// Keys 31–49 and the literal codes 1351, 1352, 2151 and 2351 have no constants in this
            /// class. IncomeStatement.DisclosureNumber returns the same values for its lines, such
            /// as UiStrings.DhF() for the 41–46 range.
            /// </summary>
            public static IReadOnlyDictionary<int, string> DisclosureNumbers { get; } = new Dictionary<int, string>
            {
                { PropertyPlantEquipment, UiStrings.Ro() }, { AccumulatedDepreciationPpe, UiStrings.Ro() }, { ImpairmentPpe, UiStrings.Ro() },
                { JointlyControlledPpe, UiStrings.Ro() }, { AccumulatedDepreciationJointlyControlled, UiStrings.Ro() },
                { InvestmentProperty, UiStrings.BBt() }, { AccumulatedDepreciationInvestmentProperty, UiStrings.BBt() }, { ImpairmentInvestmentProperty, UiStrings.BBt() },
                { LeasedNonCurrentAssets, UiStrings.bdM() }, { AccumulatedDepreciationLeased, UiStrings.bdM() }, { ImpairmentLeased, UiStrings.bdM() },
                { BiologicalAssets, UiStrings.bdm() }, { ImpairmentBiological, UiStrings.bdm() },
                { SecCapitalExpenditure, UiStrings.eXR() }, { CapexPpe, UiStrings.eXR() }, { CapexInvestmentProperty, UiStrings.eXR() }, { CapexLeasedAssets, UiStrings.eXR() },
                { CapexBiologicalAssets, UiStrings.eXR() }, { InvestmentSpending, UiStrings.eXR() }, { CapexMiningContracts, UiStrings.eXR() }, { CapexJointlyControlled, UiStrings.eXR() },
                { Inventory, UiStrings.HaC() }, { LettersOfCredit, UiStrings.HaC() }, { InventoryWriteDownProvision, UiStrings.HaC() },
                { FvAdjustmentsStandingCrops, UiStrings.HaC() }, { FvAdjustmentsLivestockInProgress, UiStrings.HaC() },
                { Receivables, UiStrings.DPT() }, { ExpectedCreditLosses, UiStrings.DPT() }, { ReceivablesImpairmentGuideAlt, UiStrings.DPT() }, { RejectedChequesLine, UiStrings.DPT() },
                { Cash, UiStrings.HaB() }, { FxDifferencesProvision, UiStrings.HaB() },
                { LongTermLoansGranted, UiStrings.Hab() }, { 1351, UiStrings.Hab() }, { 2151, UiStrings.Hab() }, { 2351, UiStrings.Hab() }, { LongTermLiabilities, UiStrings.Hab() }, { ShortTermLiabilities, UiStrings.Hab() },
                { ShortTermLoansAndInvestments, UiStrings.liW() }, { LongTermInvestments, UiStrings.eXr() }, { ImpairmentInvestments, UiStrings.eXr() }, { 1352, UiStrings.eXr() },
                { FvociInvestments, UiStrings.eXr() }, { FvociAdjustments, UiStrings.eXr() }, { FvAdjustmentsFvtpl, UiStrings.eXr() }, { FvAdjustmentsFvoci, UiStrings.eXr() },
                { SecIntangibleAssets, UiStrings.CAa() }, { Goodwill, UiStrings.CAa() }, { Patents, UiStrings.CAa() }, { Franchises, UiStrings.CAa() }, { Trademarks, UiStrings.CAa() },
                { ResearchAndDevelopment, UiStrings.CAa() }, { Copyrights, UiStrings.CAa() }, { LeaseContractRights, UiStrings.CAa() }, { OtherIntangibles, UiStrings.CAa() },
                { AccumulatedAmortisationIntangibles, UiStrings.CAa() }, { Payables, UiStrings.CAh() }, { DividendsPayable, UiStrings.CAJ() },
                { SecProvisions, UiStrings.Doo() }, { AssetImpairmentProvision, UiStrings.Doo() }, { ProjectLossProvision, UiStrings.Doo() }, { MaintenanceProvision, UiStrings.Doo() },
                { PurchaseExpenseProvision, UiStrings.Doo() }, { ClaimsProvision, UiStrings.Doo() }, { MiscellaneousProvisions, UiStrings.Doo() },
                { 31, UiStrings.CAB() }, { 32, UiStrings.Dhh() }, { 33, UiStrings.liw() }, { 34, UiStrings.bkG() }, { 35, UiStrings.bkG() }, { 36, UiStrings.bkG() }, { 37, UiStrings.bkG() }, { 38, UiStrings.bkG() }, { 39, UiStrings.bkG() },
                { 41, UiStrings.DhF() }, { 42, UiStrings.DhF() }, { 43, UiStrings.DhF() }, { 44, UiStrings.DhF() }, { 45, UiStrings.DhF() }, { 46, UiStrings.DhF() },
                { 48, UiStrings.eiO() }, { 49, UiStrings.eiO() },
                { SecMemorandumDebit, UiStrings.Dho() }, { 191, UiStrings.Dho() }, { 192, UiStrings.Dho() }, { 193, UiStrings.Dho() }, { 194, UiStrings.Dho() }, { 195, UiStrings.Dho() }, { 196, UiStrings.Dho() },
                { SecMemorandumCredit, UiStrings.Dho() }, { 291, UiStrings.Dho() }, { 292, UiStrings.Dho() }, { 293, UiStrings.Dho() }, { 294, UiStrings.Dho() }, { 295, UiStrings.Dho() }, { 296, UiStrings.Dho() }
            };

            /// <summary>
            /// Shared across threads by LineFamilies and safe for concurrent reads and adds. It
            /// uses ordinal key comparison, matching the ordinal StartsWith in the lookup.
            /// </summary>
            private static readonly ConcurrentDictionary<string, string[]> LineFamilyCache
                    = new ConcurrentDictionary<string, string[]>(StringComparer.Ordinal);

            /// <summary>
            /// Static initializers run in textual order. This list reads CapexLines,
            /// IntangibleLines, NonCurrentLiabilityLines and OtherLiabilityLines, which must stay
            /// declared above it or their LineCodes would be captured as null. In the legacy layout
            /// the regulatory debit section has no lines, and the four off-balance sections set
            /// AffectsBalance false with an empty-value OtherTitle.
            /// </summary>
            private static readonly IReadOnlyList<SectionDef> SectionsLegacy = new List<SectionDef>
            {
                new SectionDef
                {
                    SectionCode = SecNonCurrentAssets, SectionName = UiStrings.DoN(), OtherTitle = UiStrings.lIx(),
                    LineCodes = new[] { PropertyPlantEquipment, InvestmentProperty, LeasedNonCurrentAssets, BiologicalAssets, LongTermLoansGranted, LongTermInvestments, MiningContracts, JointlyControlledPpe }
                },
                new SectionDef { SectionCode = SecCapitalExpenditure, SectionName = UiStrings.dpx(), OtherTitle = UiStrings.lIY(), LineCodes = CapexLines },
                new SectionDef
                {
                    SectionCode = SecCurrentAssets, SectionName = UiStrings.dpY(), OtherTitle = UiStrings.lIy(),
                    LineCodes = new[] { Inventory, LettersOfCredit, Receivables, HeldForSale, Cash, ShortTermLoansAndInvestments }
                },
                new SectionDef
                {
                    SectionCode = SecOtherAssets, SectionName = UiStrings.DoP(), OtherTitle = UiStrings.lIZ(),
                    LineCodes = new[] { DeferredTaxAssets, DeferredCompensation, LongTermLeaseRights, FvociInvestments, SaleAndRepurchaseRights, DividendRights, ContractRights }
                },
                new SectionDef { SectionCode = SecIntangibleAssets, SectionName = UiStrings.Dop(), OtherTitle = UiStrings.lIz(), LineCodes = IntangibleLines },
                new SectionDef { SectionCode = SecRegulatoryDeferralDebit, SectionName = UiStrings.DoQ(), OtherTitle = UiStrings.EmptyValueText(), LineCodes = Array.Empty<int>(), AffectsBalance = false },
                new SectionDef { SectionCode = SecMemorandumDebit, SectionName = UiStrings.Doq(), OtherTitle = UiStrings.EmptyValueText(), LineCodes = new[] { 191, 192, 193, 194, 195, 196 }, AffectsBalance = false },
                new SectionDef
                {
                    SectionCode = SecNonCurrentLiabilities, SectionName = UiStrings.DoR(), OtherTitle = UiStrings.liA(),
                    LineCodes = NonCurrentLiabilityLines
                },
                new SectionDef
                {
                    SectionCode = SecCurrentLiabilities, SectionName = UiStrings.dpy(), OtherTitle = UiStrings.lia(),
                    LineCodes = new[] { Payables, BankOverdraft, ShortTermLiabilities }
                },
                new SectionDef { SectionCode = SecOtherLiabilities, SectionName = UiStrings.Dos(), OtherTitle = UiStrings.liB(), LineCodes = OtherLiabilityLines },
                new SectionDef { SectionCode = SecProvisions, SectionName = UiStrings.dGA(), OtherTitle = UiStrings.lib(), LineCodes = new[] { AssetImpairmentProvision, ProjectLossProvision, MaintenanceProvision, PurchaseExpenseProvision, ClaimsProvision, MiscellaneousProvisions } },
                new SectionDef
                {
                    SectionCode = SecEquity, SectionName = UiStrings.dg(), OtherTitle = UiStrings.DzR(),
                    LineCodes = new[] { Capital, AdditionalCapital, RetainedEarnings, AccumulatedSurplus, AccumulatedDeficit, PolicyChanges, OtherComprehensiveIncome }
                },
                new SectionDef { SectionCode = SecRegulatoryDeferralCredit, SectionName = UiStrings.DoU(), OtherTitle = UiStrings.EmptyValueText(), LineCodes = new[] { 281, 282 }, AffectsBalance = false },
                new SectionDef { SectionCode = SecMemorandumCredit, SectionName = UiStrings.Dou(), OtherTitle = UiStrings.EmptyValueText(), LineCodes = new[] { 291, 292, 293, 294, 295, 296 }, AffectsBalance = false }
            };

            private static readonly IReadOnlyList<SectionDef> Sections2026 = new List<SectionDef>
            {
                new SectionDef
                {
                    SectionCode = SecNonCurrentAssets, SectionName = UiStrings.DoN(), OtherTitle = UiStrings.lIx(),
                    LineCodes = new[] { PropertyPlantEquipment, InvestmentProperty, LeasedNonCurrentAssets, BiologicalAssets, LongTermLoansGranted, LongTermInvestments, MiningContracts, JointlyControlledPpe }
                },
                new SectionDef { SectionCode = SecCapitalExpenditure, SectionName = UiStrings.dpx(), OtherTitle = UiStrings.lIY(), LineCodes = CapexLines },
                new SectionDef
                {
                    SectionCode = SecCurrentAssets, SectionName = UiStrings.dpY(), OtherTitle = UiStrings.lIy(),
                    LineCodes = new[] { Inventory, LettersOfCredit, Receivables, HeldForSale, Cash, ShortTermLoansAndInvestments }
                },
                new SectionDef
                {
                    SectionCode = SecOtherAssets, SectionName = UiStrings.DoP(), OtherTitle = UiStrings.lIZ(),
                    LineCodes = new[] { DeferredTaxAssets, DeferredCompensation, LongTermLeaseRights, FvociInvestments, SaleAndRepurchaseRights, DividendRights, ContractRights }
                },
                new SectionDef { SectionCode = SecIntangibleAssets, SectionName = UiStrings.Dop(), OtherTitle = UiStrings.lIz(), LineCodes = IntangibleLines },
                new SectionDef { SectionCode = SecRegulatoryDeferralDebit, SectionName = UiStrings.DoQ(), OtherTitle = UiStrings.EmptyValueText(), LineCodes = new[] { 18 }, AffectsBalance = true, GrandTotalTitle = UiStrings.DPV() },
                new SectionDef { SectionCode = SecMemorandumDebit, SectionName = UiStrings.Doq(), OtherTitle = UiStrings.liC(), LineCodes = new[] { 191, 192, 193, 194, 195, 196 }, AffectsBalance = false, IsMemorandum = true },
                new SectionDef { SectionCode = SecNonCurrentLiabilities, SectionName = UiStrings.DoR(), OtherTitle = UiStrings.liA(), LineCodes = NonCurrentLiabilityLines },
                new SectionDef
                {
                    SectionCode = SecCurrentLiabilities, SectionName = UiStrings.dpy(), OtherTitle = UiStrings.lia(),
                    LineCodes = new[] { Payables, BankOverdraft, ShortTermLiabilities }
                },
                new SectionDef { SectionCode = SecOtherLiabilities, SectionName = UiStrings.Dos(), OtherTitle = UiStrings.liB(), LineCodes = OtherLiabilityLines },
                new SectionDef { SectionCode = SecProvisions, SectionName = UiStrings.dGA(), OtherTitle = UiStrings.lib(), LineCodes = new[] { AssetImpairmentProvision, ProjectLossProvision, MaintenanceProvision, PurchaseExpenseProvision, ClaimsProvision, MiscellaneousProvisions } },
                new SectionDef
                {
                    SectionCode = SecEquity, SectionName = UiStrings.dg(), OtherTitle = UiStrings.DzR(),
                    LineCodes = new[] { Capital, AdditionalCapital, RetainedEarnings, AccumulatedSurplus, AccumulatedDeficit, PolicyChanges, OtherComprehensiveIncome, NonControllingInterests }
                },
                new SectionDef { SectionCode = SecRegulatoryDeferralCredit, SectionName = UiStrings.DoU(), OtherTitle = UiStrings.lic(), LineCodes = new[] { 281, 282 }, AffectsBalance = true, GrandTotalTitle = UiStrings.DPw() },
                new SectionDef { SectionCode = SecMemorandumCredit, SectionName = UiStrings.Dou(), OtherTitle = UiStrings.liD(), LineCodes = new[] { 291, 292, 293, 294, 295, 296 }, AffectsBalance = false, IsMemorandum = true }
            };

            /// <summary>
            /// Each NetDef names a gross line, its section, the codes netted against it and the net
            /// caption. The intangible entry uses the section code 15 as its gross code. The legacy
            /// list has no inventory, held-for-sale or short-term investment netting.
            /// </summary>
            private static readonly IReadOnlyList<NetDef> NetDefinitionsLegacy = new List<NetDef>
            {
                new NetDef { GrossCode = PropertyPlantEquipment, SectionCode = SecNonCurrentAssets, ContraCodes = PpeContras, NetTitle = UiStrings.lid() },
                new NetDef { GrossCode = InvestmentProperty, SectionCode = SecNonCurrentAssets, ContraCodes = InvestmentPropertyContras, NetTitle = UiStrings.liE() },
                new NetDef { GrossCode = LeasedNonCurrentAssets, SectionCode = SecNonCurrentAssets, ContraCodes = LeasedAssetContras, NetTitle = UiStrings.lie() },
                new NetDef { GrossCode = BiologicalAssets, SectionCode = SecNonCurrentAssets, ContraCodes = BiologicalAssetContras, NetTitle = UiStrings.liF() },
                new NetDef { GrossCode = LongTermInvestments, SectionCode = SecNonCurrentAssets, ContraCodes = new[] { ImpairmentInvestments }, NetTitle = UiStrings.lif() },
                new NetDef { GrossCode = JointlyControlledPpe, SectionCode = SecNonCurrentAssets, ContraCodes = JointlyControlledContras, NetTitle = UiStrings.liG() },
                new NetDef { GrossCode = Receivables, SectionCode = SecCurrentAssets, ContraCodes = ReceivableContrasLegacy, NetTitle = UiStrings.bvi() },
                new NetDef { GrossCode = Cash, SectionCode = SecCurrentAssets, ContraCodes = new[] { FxDifferencesProvision }, NetTitle = UiStrings.CUe() },
                new NetDef { GrossCode = FvociInvestments, SectionCode = SecOtherAssets, ContraCodes = FvociContrasLegacy, NetTitle = UiStrings.lig() },
                new NetDef { GrossCode = SecIntangibleAssets, SectionCode = SecIntangibleAssets, ContraCodes = new[] { AccumulatedAmortisationIntangibles }, NetTitle = UiStrings.CtX() }
            };

            /// <summary>
            /// References the 2026 contra arrays directly rather than through the switching
            /// selectors, so this list stays 2026-specific even if read while the legacy standard
            /// is current.
            /// </summary>
            private static readonly IReadOnlyList<NetDef> NetDefinitions2026 = new List<NetDef>
            {
                new NetDef { GrossCode = PropertyPlantEquipment, SectionCode = SecNonCurrentAssets, ContraCodes = PpeContras, NetTitle = UiStrings.lid() },
                new NetDef { GrossCode = InvestmentProperty, SectionCode = SecNonCurrentAssets, ContraCodes = InvestmentPropertyContras, NetTitle = UiStrings.liE() },
                new NetDef { GrossCode = LeasedNonCurrentAssets, SectionCode = SecNonCurrentAssets, ContraCodes = LeasedAssetContras, NetTitle = UiStrings.lie() },
                new NetDef { GrossCode = BiologicalAssets, SectionCode = SecNonCurrentAssets, ContraCodes = BiologicalAssetContras, NetTitle = UiStrings.liF() },
                new NetDef { GrossCode = LongTermInvestments, SectionCode = SecNonCurrentAssets, ContraCodes = new[] { ImpairmentInvestments }, NetTitle = UiStrings.lif() },
                new NetDef { GrossCode = JointlyControlledPpe, SectionCode = SecNonCurrentAssets, ContraCodes = JointlyControlledContras, NetTitle = UiStrings.liG() },
                new NetDef { GrossCode = Inventory, SectionCode = SecCurrentAssets, ContraCodes = InventoryContras2026, NetTitle = UiStrings.CUD() },
                new NetDef { GrossCode = Receivables, SectionCode = SecCurrentAssets, ContraCodes = ReceivableContras2026, NetTitle = UiStrings.bvi() },
                new NetDef { GrossCode = HeldForSale, SectionCode = SecCurrentAssets, ContraCodes = HeldForSaleContras2026, NetTitle = UiStrings.liH() },
                new NetDef { GrossCode = Cash, SectionCode = SecCurrentAssets, ContraCodes = new[] { FxDifferencesProvision }, NetTitle = UiStrings.CUe() },
                new NetDef { GrossCode = ShortTermLoansAndInvestments, SectionCode = SecCurrentAssets, ContraCodes = ShortTermInvestmentContras2026, NetTitle = UiStrings.lih() },
                new NetDef { GrossCode = FvociInvestments, SectionCode = SecOtherAssets, ContraCodes = FvociContras2026, NetTitle = UiStrings.lig() },
                new NetDef { GrossCode = SecIntangibleAssets, SectionCode = SecIntangibleAssets, ContraCodes = new[] { AccumulatedAmortisationIntangibles }, NetTitle = UiStrings.CtX() }
            };

            /// <summary>
            /// One section of the balance sheet layout. The internal setters restrict construction
            /// to object initializers inside this assembly.
            /// </summary>
            public sealed class SectionDef
            {
                public int SectionCode { get; internal set; }
                public string SectionName { get; internal set; }
                public string OtherTitle { get; internal set; }
                public int[] LineCodes { get; internal set; } = Array.Empty<int>();
                /// <summary>
                /// Defaults to true; only off-balance sections in these lists set it explicitly.
                /// GrandTotalTitle is left null wherever it is not assigned.
                /// </summary>
                public bool AffectsBalance { get; internal set; } = true;
                public string GrandTotalTitle { get; internal set; }
                public bool IsMemorandum { get; internal set; }
            }

            /// <summary>
            /// Pairs one gross code with the codes netted against it inside a section. ContraCodes
            /// defaults to an empty array, never null.
            /// </summary>
            public sealed class NetDef
            {
                public int GrossCode { get; internal set; }
                public int SectionCode { get; internal set; }
                public string NetTitle { get; internal set; }
                public int[] ContraCodes { get; internal set; } = Array.Empty<int>();
            }

            /// <summary>
            /// Ordinal, case-sensitive prefix test of the trimmed code against each family prefix;
            /// the first hit returns true. For example, code " 1211 " with families { "121" } gives
            /// true. The prefixes themselves are not trimmed.
            /// </summary>
            private static bool MatchesAnyFamily(string accountCode, string[] families)
            {
                // A null code becomes empty, so null and blank codes both give false below.
                var v = (accountCode ?? string.Empty).Trim();
                // A null families array gives false rather than throwing.
                if (v.Length == 0 || families == null) return false;
                foreach (var p in families)
                    if (v.StartsWith(p, StringComparison.Ordinal)) return true;
                return false;
            }

            /// <summary>
            /// Maps a balance-sheet category and row type to a note drill-down code. It returns
            /// null unless the row type is one of the two accepted values and the category is Cash,
            /// Receivables or RejectedChequesLine.
            /// </summary>
            public static string DisclosureDrillCode(int catCode, string rowType)
            {
                // The row type is trimmed and upper-cased with the invariant culture before
                // comparing, so case and surrounding spaces do not matter.
                var type = (rowType ?? string.Empty).Trim().ToUpperInvariant();
                // Any other row type gives null, even for Cash.
                if (type != UiStrings.CUE() && type != UiStrings.CUd()) return null;
                if (catCode == Cash)
                    return UiStrings.Dqp();
                if (catCode == Receivables || catCode == RejectedChequesLine)
                    return UiStrings.DqP();
                return null;
            }

            /// <summary>
            /// Picks a section for an account that has no explicit mapping. The off-balance
            /// prefixes are tried first for every account type. Traced cases: "1912" gives 19; an
            /// asset "1345" gives 13; an asset "1701" gives 14; a liability "2201" gives 24; the
            /// equity type gives 26; an unrecognised type gives 0.
            /// </summary>
            public static int FallbackSection(string accountType, string accountCode)
            {
                var code = accountCode ?? string.Empty;
                // Tested before the type branches, so a "28…" code is placed in
                // SecRegulatoryDeferralCredit even when its type is asset.
                foreach (var section in new[] { SecRegulatoryDeferralDebit, SecMemorandumDebit, SecRegulatoryDeferralCredit, SecMemorandumCredit })
                    if (code.StartsWith(section.ToString())) return section;
                // Account types are compared with plain ==, which is exact and case-sensitive.
                if (accountType == UiStrings.aXV())
                {
                    foreach (var section in AssetSections)
                        if (code.StartsWith(section.ToString())) return section;
                    return SecOtherAssets;
                }
                // A liability code matching none of 21, 23, 24 or 25 (a "22…" code, for example)
                // falls to SecOtherLiabilities.
                if (accountType == UiStrings.bat())
                {
                    foreach (var section in LiabilitySections)
                        if (code.StartsWith(section.ToString())) return section;
                    return SecOtherLiabilities;
                }
                // Equity ignores the code entirely.
                if (accountType == UiStrings.baT())
                    return SecEquity;
                // Zero is returned both for an unknown account type and for a null type with a
                // non-off-balance code; no section has code 0.
                return 0;
            }

            /// <summary>
            /// The answer is fixed and does not depend on the current chart standard.
            /// </summary>
            public static bool IsCreditSection(int sectionCode) => CreditSections.Contains(sectionCode);
            /// <summary>
            /// Also fixed. Under 2026 it still returns true for the two regulatory sections, whose
            /// SectionDef has AffectsBalance true.
            /// </summary>
            public static bool IsOffBalanceSection(int sectionCode) => OffBalanceSections.Contains(sectionCode);
        }

        // قائمة الدخل
        public static class IncomeStatement
        {
            public const string NonControllingAllocationNote
                    = "قوائم منفردة: كامل ربح الفترة وإجمالي الدخل الشامل منسوبان إلى مالكي الشركة. توزيعهما على الحقوق غير المسيطرة (IAS 1.81B) يتطلب بيانات توحيد.";

            /// <summary>
            /// True when any family in OciInResultAccounts matches the code, using
            /// ChartFamily.Matches. A null or blank code gives false, and null entries in the array
            /// are skipped.
            /// </summary>
            public static bool IsOciInResultAccount(string accountCode)
            {
                if (string.IsNullOrWhiteSpace(accountCode)) return false;
                foreach (var family in OciInResultAccounts)
                    if (family != null && family.Matches(accountCode)) return true;
                return false;
            }

            /// <summary>
            /// Builds a new array on each read by flattening the prefixes of the non-null
            /// OciInResultAccounts entries and removing duplicates ordinally.
            /// </summary>
            public static string[] OciInResultPrefixes
                => OciInResultAccounts.Where(f => f != null)
                                      .SelectMany(f => f.Prefixes)
                                      .Distinct(StringComparer.Ordinal).ToArray();

            /// <summary>
            /// Renders the revenue prefix range as first prefix, UiStrings.EmptyMarker(), last
            /// prefix. With six prefixes p1..p6 it gives p1, the marker, then p6. A single prefix
            /// is repeated on both sides, and an empty family gives string.Empty.
            /// </summary>
            public static string ActivityRevenueGuide
            {
                get
                {
                    var prefixes = ActivityRevenue.Prefixes;
                    return prefixes.Length != 0
                        ? prefixes[0] + UiStrings.EmptyMarker() + prefixes[prefixes.Length - 1]
                        : string.Empty;
                }
            }

            /// <summary>
            /// Joins the family with the UiStrings.ld() separator. A null family gives an empty
            /// string rather than throwing.
            /// </summary>
            public static string Guide(ChartFamily family)
                => family != null ? family.Join(UiStrings.ld()) : string.Empty;

            /// <summary>
            /// Maps an income-statement line key to its note number. Keys are trimmed, then
            /// compared exactly and case-sensitively; an unknown or null key gives string.Empty.
            /// </summary>
            public static string DisclosureNumber(string lineKey, bool comprehensiveMode = true)
            {
                var key = (lineKey ?? string.Empty).Trim();
                if (key == UiStrings.Dpc() || key == UiStrings.Csz() || key == UiStrings.DpC())
                    return UiStrings.DhF();
                if (key == UiStrings.DpD())
                    return UiStrings.CAB();
                if (key == UiStrings.dCj())
                    return UiStrings.Dhh();
                if (key == UiStrings.dCk() || key == UiStrings.DpF())
                    return UiStrings.liw();
                if (key == UiStrings.dur() || key == UiStrings.CTB() || key == UiStrings.Dpf()
                    || key == UiStrings.duR() || key == UiStrings.Dpd() || key == UiStrings.CTb())
                    return UiStrings.bkG();
                // The one key whose note depends on comprehensiveMode. It gives UiStrings.bkG() in
                // comprehensive mode and UiStrings.liX() otherwise; the default is comprehensive.
                if (key == UiStrings.CTA())
                    return comprehensiveMode ? UiStrings.bkG() : UiStrings.liX();
                if (key == UiStrings.dBa())
                    return UiStrings.lix();
                if (key == UiStrings.Dpe())
                    return UiStrings.eiO();
                return string.Empty;
            }

            /// <summary>
            /// Companion to DisclosureNumber for drill-down codes, but an unknown key gives null,
            /// not an empty string. It accepts UiStrings.DGO(), which DisclosureNumber ignores, and
            /// has no entry for UiStrings.DpF(), UiStrings.Dpf(), UiStrings.CTb() or
            /// UiStrings.dBa(), so those keys give null here even though they have note numbers.
            /// </summary>
            public static string DisclosureDrillCode(string lineKey, bool comprehensiveMode = true)
            {
                var key = (lineKey ?? string.Empty).Trim();
                if (key == UiStrings.Dpc() || key == UiStrings.DGO() || key == UiStrings.Csz() || key == UiStrings.DpC())
                    return UiStrings.DqR();
                if (key == UiStrings.DpD())
                    return UiStrings.Dqq();
                if (key == UiStrings.dCj())
                    return UiStrings.DRI();
                if (key == UiStrings.dCk())
                    return UiStrings.DRh();
                if (key == UiStrings.duR() || key == UiStrings.dur() || key == UiStrings.CTB() || key == UiStrings.Dpd())
                    return UiStrings.DRG();
                // Outside comprehensive mode this key has no drill code and returns null.
                if (key == UiStrings.CTA())
                    return comprehensiveMode ? UiStrings.DRG() : null;
                if (key == UiStrings.Dpe())
                    return UiStrings.DRH();
                return null;
            }

            /// <summary>
            /// Six prefixes in this order. ActivityRevenueGuide reads only the first and the last,
            /// and Disclosures.ActivityRevenueLines gives each one a separate line.
            /// </summary>
            public static readonly ChartFamily ActivityRevenue
                    = ChartFamily.CreateRequired(UiStrings.CrY(), new[] { UiStrings.DPb(), UiStrings.DPc(), UiStrings.DPd(), UiStrings.DPe(), UiStrings.DPf(), UiStrings.DPg() });

            /// <summary>
            /// Built with the public constructor rather than a factory. UiStrings.liY() appears in
            /// both arrays.
            /// </summary>
            public static readonly ChartFamily SalesReturns = new ChartFamily(UiStrings.Hjd(), new[] { UiStrings.liY(), UiStrings.liy() },
                new[] { UiStrings.liZ(), UiStrings.liz(), UiStrings.liY(), UiStrings.lJA() }, false, false);

            public static readonly ChartFamily OtherRevenue
                    = ChartFamily.CreateRequired(UiStrings.dOf(), new[] { UiStrings.DPh(), UiStrings.DPi() });

            public static readonly ChartFamily IncomeTax = ChartFamily.CreateRequired(UiStrings.gAl(), new[] { UiStrings.Dhq() });

            public static readonly ChartFamily CostOfSales
                    = ChartFamily.CreateRequired(UiStrings.dpV(), new[] { UiStrings.Doy() });

            public static readonly ChartFamily Salaries
                    = ChartFamily.CreateRequired(UiStrings.DoV(), new[] { UiStrings.cYi() });

            public static readonly ChartFamily GoodsSupplies
                    = ChartFamily.CreateRequired(UiStrings.Dov(), new[] { UiStrings.cYK() });

            public static readonly ChartFamily ServiceSupplies
                    = ChartFamily.CreateRequired(UiStrings.Dow(), new[] { UiStrings.DoW() });

            public static readonly ChartFamily Contracts
                    = ChartFamily.CreateRequired(UiStrings.DoX(), new[] { UiStrings.cYJ() });

            public static readonly ChartFamily Depreciation
                    = ChartFamily.CreateRequired(UiStrings.dpv(), new[] { UiStrings.CAE() });

            public static readonly ChartFamily TransferAndOtherExpenses
                    = ChartFamily.CreateRequired(UiStrings.dOG(), new[] { UiStrings.Doz(), UiStrings.DPa() });

            /// <summary>
            /// Root of other comprehensive income. Its prefix UiStrings.bar() is also an aggregate
            /// key in EquityChanges and one of the StatementAccounts prefixes.
            /// </summary>
            public static readonly ChartFamily OciRoot = ChartFamily.CreateRequired(UiStrings.Dlk(), new[] { UiStrings.bar() });

            /// <summary>
            /// Optional families, unlike the required ones above. The three built with the
            /// constructor below instead pass an empty first array and their codes in the second.
            /// </summary>
            public static readonly ChartFamily OciRevaluationSurplus
                    = ChartFamily.CreateOptional(UiStrings.dVb(), new[] { UiStrings.dSF() });
            public static readonly ChartFamily OciAssociatesShare
                    = ChartFamily.CreateOptional(UiStrings.dVe(), new[] { UiStrings.dSf() });
            public static readonly ChartFamily OciFairValue
                    = ChartFamily.CreateOptional(UiStrings.lJa(), new[] { UiStrings.dSG() });
            public static readonly ChartFamily OciFxTranslation
                    = ChartFamily.CreateOptional(UiStrings.dVf(), new[] { UiStrings.dSg() });
            public static readonly ChartFamily OciTaxLossRollover
                    = ChartFamily.CreateOptional(UiStrings.dVc(), new[] { UiStrings.dSH() });
            /// <summary>
            /// Built directly with the constructor, with an empty first array and true, true for
            /// the flags.
            /// </summary>
            public static readonly ChartFamily OciEquityInstrumentsFvoci
                    = new ChartFamily(UiStrings.dVC(), Array.Empty<string>(), new[] { UiStrings.lJB() }, true, true);
            public static readonly ChartFamily OciHedgingAndDerivatives
                    = new ChartFamily(UiStrings.lJb(), Array.Empty<string>(),
                                        new[] { UiStrings.lJC(), UiStrings.lJc() }, true, true);
            public static readonly ChartFamily OciDefinedBenefitRemeasurement
                    = new ChartFamily(UiStrings.dVD(), Array.Empty<string>(), new[] { UiStrings.DRa() }, true, true);

            /// <summary>
            /// The two OCI groupings together hold seven families with no overlap.
            /// OciDefinedBenefitRemeasurement is also the only member of OciInResultAccounts.
            /// </summary>
            public static readonly ChartFamily[] OciNotReclassified
                    = { OciRevaluationSurplus, OciEquityInstrumentsFvoci, OciTaxLossRollover, OciDefinedBenefitRemeasurement };
            public static readonly ChartFamily[] OciMayBeReclassified
                    = { OciAssociatesShare, OciHedgingAndDerivatives, OciFxTranslation };
            /// <summary>
            /// Drives IsOciInResultAccount and OciInResultPrefixes. Adding a family here changes
            /// both.
            /// </summary>
            public static readonly ChartFamily[] OciInResultAccounts
                    = { OciDefinedBenefitRemeasurement };

            /// <summary>
            /// Required family whose prefix is UiStrings.Bd().
            /// </summary>
            public static readonly ChartFamily IncomeTaxProvision
                    = ChartFamily.CreateRequired(UiStrings.bgK(), new[] { UiStrings.Bd() });
        }

        // قائمة التغيرات في حقوق الملكية
        public static class EquityChanges
        {
            /// <summary>
            /// String forms of the equity codes. Capital, AdditionalCapital, RetainedEarnings,
            /// OtherComprehensiveIncome, NonControllingInterests and the 263x codes match
            /// BalanceSheet's integer constants digit for digit.
            /// </summary>
            public const string Capital = "261";
            public const string AdditionalCapital = "262";
            public const string CapitalReserves = "2622";
            public const string RetainedEarnings = "263";
            public const string OtherComprehensiveIncome = "264";
            public const string OtherEquity = "269";
            public const string PaidCapital = "2611";
            public const string DonatedCapital = "2612";
            public const string OperatingCapital = "2613";
            public const string SocialCapital = "2614";
            public const string NonControllingInterests = "2615";
            public const string SharePremium = "2621";
            public const string ExpansionReserve = "26221";
            public const string AssetReplacementReserve = "26222";
            /// <summary>
            /// A second asset-replacement reserve code next to 26222, under the same 2622 reserve
            /// prefix.
            /// </summary>
            public const string AssetReplacementReserve2026 = "26223";
            public const string GeneralReserve = "2623";
            public const string LegalReserve = "2625";
            public const string MiscellaneousReserves = "2627";
            public const string AccumulatedSurplus = "2631";
            public const string AccumulatedDeficit = "2632";
            public const string PolicyChanges = "2633";
            public const string RevaluationSurplus = "2641";
            public const string AssociatesOci = "2642";
            public const string FairValueOci = "2643";
            public const string FxTranslationOci = "2644";
            public const string TaxLossRollover = "2645";
            /// <summary>
            /// These two codes have no counterpart among the BalanceSheet integer constants.
            /// </summary>
            public const string OpeningBalancesOffset2026 = "2651";
            public const string OpeningOrCurrentActivity = "2691";

            /// <summary>
            /// Chosen per call. Under 2026 it names the leaf that is shown only under 2026 (sort
            /// 248); otherwise it names the leaf at sort 250.
            /// </summary>
            public static string OpeningBalancesLeafKey
                => IsUas2026 ? UiStrings.DhG() : UiStrings.DhH();

            /// <summary>Key of the paid-in capital leaf, named by the closing services (hidden like the other leaf keys).</summary>
            public const string LeafPaidInCapital = nameof(LeafPaidInCapital);
            /// <summary>
            /// The R suffix keeps these keys distinct from the plain codes 261–264 above.
            /// </summary>
            public const string CapitalOther = "261R";
            public const string AdditionalCapitalOther = "262R";
            public const string RetainedEarningsOther = "263R";
            public const string OtherComprehensiveIncomeOther = "264R";

            /// <summary>
            /// Six prefixes. Five of them (UiStrings.DpQ(), Dpq(), Dic(), bar() and Dpo()) are also
            /// the Aggregates keys and the TotalGroups entries.
            /// </summary>
            public static readonly ChartFamily StatementAccounts = ChartFamily.CreateRequired(
                    UiStrings.lJD(), new[] { UiStrings.DpQ(), UiStrings.Dpq(), UiStrings.Dic(),
                    UiStrings.bar(), UiStrings.DiD(), UiStrings.Dpo() });

            public static readonly ChartFamily ReserveAccounts = ChartFamily.CreateRequired(
                    UiStrings.dfz(), new[] { UiStrings.Dpq() });

            public static readonly ChartFamily RetainedEarningsAccounts = ChartFamily.CreateRequired(
                    UiStrings.Dll(), new[] { UiStrings.Dic() });

            /// <summary>
            /// Passed to Leaf to give a standard an explicitly empty prefix list. A null would
            /// instead fall back to the other standard's prefixes.
            /// </summary>
            private static readonly string[] None = Array.Empty<string>();

            /// <summary>
            /// One equity-changes leaf row with separate legacy and 2026 settings, resolved on each
            /// read through IsUas2026.
            /// </summary>
            public sealed class LeafDef
            {
                public string Key { get; internal set; }

                public string LegacyTitle { get; internal set; }
                public string Uas2026Title { get; internal set; }
                /// <summary>
                /// Under 2026 a null Uas2026Title falls back to LegacyTitle. Guide behaves the same
                /// way.
                /// </summary>
                public string Title => IsUas2026 ? Uas2026Title ?? LegacyTitle : LegacyTitle;

                public string LegacyGuide { get; internal set; }
                public string Uas2026Guide { get; internal set; }
                public string Guide => IsUas2026 ? Uas2026Guide ?? LegacyGuide : LegacyGuide;

                public string[] LegacyPrefixes { get; internal set; } = Array.Empty<string>();
                public string[] Uas2026Prefixes { get; internal set; } = Array.Empty<string>();
                /// <summary>
                /// No fallback here: under 2026 an empty Uas2026Prefixes stays empty. Leaf copies
                /// the legacy prefixes in only when its uas2026Prefixes argument is null.
                /// </summary>
                public string[] Prefixes => IsUas2026 ? Uas2026Prefixes : LegacyPrefixes;

                public int SortOrder { get; internal set; }
                public bool DisplayLegacy { get; internal set; } = true;
                public bool DisplayUas2026 { get; internal set; } = true;
                /// <summary>
                /// Per-standard visibility. Both flags default to true.
                /// </summary>
                public bool IsDisplayed => IsUas2026 ? DisplayUas2026 : DisplayLegacy;

                public bool IsResidual { get; internal set; }
            }

            /// <summary>
            /// A grouping row. Its Children are keys of leaves or of other aggregates, and
            /// CoveredPrefixesOf resolves them recursively.
            /// </summary>
            public sealed class AggregateDef
            {
                public string Key { get; internal set; }
                public string Title { get; internal set; }
                public string Guide { get; internal set; }
                public int SortOrder { get; internal set; }
                public string[] Children { get; internal set; } = Array.Empty<string>();
            }

            /// <summary>
            /// The factory for LeafDef. The guide defaults to the key, and a null uas2026Prefixes
            /// inherits the legacy prefixes. Passing None instead makes that standard's list empty.
            /// For example, the UiStrings.Dzo() leaf passes None for 2026, so under 2026 it covers
            /// nothing and is not displayed.
            /// </summary>
            private static LeafDef Leaf(
                    string key, string legacyTitle, int sort,
                    string[] legacyPrefixes,
                    string[] uas2026Prefixes = null,
                    bool displayLegacy = true, bool displayUas2026 = true,
                    string uas2026Title = null,
                    string legacyGuide = null, string uas2026Guide = null,
                    bool isResidual = false)
                => new LeafDef
                {
                    Key = key,
                    LegacyTitle = legacyTitle,
                    Uas2026Title = uas2026Title,
                    LegacyGuide = legacyGuide ?? key,
                    Uas2026Guide = uas2026Guide,
                    SortOrder = sort,
                    LegacyPrefixes = legacyPrefixes ?? Array.Empty<string>(),
                    Uas2026Prefixes = uas2026Prefixes ?? legacyPrefixes ?? Array.Empty<string>(),
                    DisplayLegacy = displayLegacy,
                    DisplayUas2026 = displayUas2026,
                    IsResidual = isResidual
                };

            /// <summary>
            /// SortOrder values interleave with the aggregates' 10, 70, 90, 150, 190 and 245.
            /// Residual leaves take a whole aggregate key as their prefix; for example, the
            /// UiStrings.dSI() leaf uses UiStrings.DpQ(). Paired leaves split by standard: lJi is
            /// 2026-only at 115 and Dzo is legacy-only at 120; DhG is 2026-only at 248, while DhH
            /// is shown under both.
            /// </summary>
            public static IReadOnlyList<LeafDef> Leaves { get; } = new List<LeafDef>
                {
                    Leaf(UiStrings.Dhk(), UiStrings.bHL(), 20, new[] { UiStrings.Dhk() }),
                    Leaf(UiStrings.dSD(), UiStrings.lJd(), 30, new[] { UiStrings.dSD() }),
                    Leaf(UiStrings.dSd(), UiStrings.lJE(), 40, new[] { UiStrings.dSd() },
                        uas2026Title: UiStrings.lJe()),
                    Leaf(UiStrings.dSE(), UiStrings.lJF(), 50, new[] { UiStrings.dSE() }),
                    Leaf(UiStrings.DpR(), UiStrings.lJf(), 60, new[] { UiStrings.DpR() }),
                    Leaf(UiStrings.dSI(), UiStrings.lJG(), 70, new[] { UiStrings.DpQ() },
                        isResidual: true),
                    Leaf(UiStrings.DhL(), UiStrings.lJg(), 80, new[] { UiStrings.DhL() }),
                    Leaf(UiStrings.Dzn(), UiStrings.lJH(), 100, new[] { UiStrings.Dzn() }),
                    Leaf(UiStrings.DzO(), UiStrings.lJh(), 110, new[] { UiStrings.DzO() },
                        uas2026Title: UiStrings.lJI()),
                    Leaf(UiStrings.lJi(), UiStrings.lJh(), 115, None,
                        new[] { UiStrings.lJi() },
                        displayLegacy: false),
                    Leaf(UiStrings.Dzo(), UiStrings.lJI(), 120,
                        new[] { UiStrings.Dzo() }, None,
                        displayUas2026: false),
                    Leaf(UiStrings.Dhl(), UiStrings.lJJ(), 130, new[] { UiStrings.Dhl() }),
                    Leaf(UiStrings.DzP(), UiStrings.lJj(), 140, new[] { UiStrings.DzP() }),
                    Leaf(UiStrings.dSi(), UiStrings.lJK(), 145, new[] { UiStrings.Dpq() },
                        isResidual: true),
                    Leaf(UiStrings.Dhm(), UiStrings.bHM(), 160, new[] { UiStrings.Dhm() }),
                    Leaf(UiStrings.Dhn(), UiStrings.bHN(), 170, new[] { UiStrings.Dhn() }),
                    Leaf(UiStrings.dSe(), UiStrings.lJk(), 180, new[] { UiStrings.dSe() }),
                    Leaf(UiStrings.dSJ(), UiStrings.lJL(), 185, new[] { UiStrings.Dic() },
                        isResidual: true),
                    Leaf(UiStrings.dSF(), UiStrings.dVb(), 200, new[] { UiStrings.dSF() }),
                    Leaf(UiStrings.dSf(), UiStrings.dVe(), 210, new[] { UiStrings.dSf() }),
                    Leaf(UiStrings.dSG(), UiStrings.lJa(), 220, new[] { UiStrings.dSG() }),
                    Leaf(UiStrings.dSg(), UiStrings.dVf(), 230, new[] { UiStrings.dSg() }),
                    Leaf(UiStrings.dSH(), UiStrings.dVc(), 240, new[] { UiStrings.DiD(), UiStrings.dSH() },
                        new[] { UiStrings.dSH() },
                        legacyGuide: UiStrings.DiD(), uas2026Guide: UiStrings.dSH()),
                    Leaf(UiStrings.dSh(), UiStrings.dVG(), 245, new[] { UiStrings.bar() },
                        isResidual: true),
                    Leaf(UiStrings.DhG(), UiStrings.bHD(), 248, None,
                        new[] { UiStrings.DhG() },
                        displayLegacy: false),
                    Leaf(UiStrings.DhH(), UiStrings.bHD(), 250, new[] { UiStrings.DhH() },
                        uas2026Title: UiStrings.bKe())
                };

            /// <summary>
            /// Not stored in SortOrder order: the entry at 90 comes before the one at 70. Key
            /// UiStrings.lIN() is itself a child of the UiStrings.Dpq() aggregate, so aggregates
            /// nest one level here.
            /// </summary>
            public static IReadOnlyList<AggregateDef> Aggregates { get; } = new List<AggregateDef>
                {
                    new AggregateDef { Key = UiStrings.DpQ(), Title = UiStrings.Dzp(), Guide = UiStrings.DpQ(), SortOrder = 10,
                        Children = new[] { UiStrings.Dhk(), UiStrings.dSD(), UiStrings.dSd(), UiStrings.dSE(), UiStrings.dSI() } },
                    new AggregateDef { Key = UiStrings.lIN(), Title = UiStrings.lJl(), Guide = UiStrings.lIN(), SortOrder = 90,
                        Children = new[] { UiStrings.Dzn(), UiStrings.DzO(), UiStrings.lJi() } },
                    new AggregateDef { Key = UiStrings.Dpq(), Title = UiStrings.dDR(), Guide = UiStrings.Dpq(), SortOrder = 70,
                        Children = new[] { UiStrings.DhL(), UiStrings.lIN(), UiStrings.Dzo(), UiStrings.Dhl(), UiStrings.DzP(), UiStrings.dSi() } },
                    new AggregateDef { Key = UiStrings.Dic(), Title = UiStrings.Dll(), Guide = UiStrings.Dic(), SortOrder = 150,
                        Children = new[] { UiStrings.Dhm(), UiStrings.Dhn(), UiStrings.dSe(), UiStrings.dSJ() } },
                    new AggregateDef { Key = UiStrings.bar(), Title = UiStrings.Dlk(), Guide = UiStrings.bar(), SortOrder = 190,
                        Children = new[] { UiStrings.dSF(), UiStrings.dSf(), UiStrings.dSG(), UiStrings.dSg(), UiStrings.dSH(), UiStrings.dSh() } },
                    new AggregateDef { Key = UiStrings.Dpo(), Title = UiStrings.DzR(), Guide = UiStrings.Dpo(), SortOrder = 245,
                        Children = new[] { UiStrings.DhG(), UiStrings.DhH() } }
                };

            /// <summary>
            /// Display sequence in which each true flag marks a key of Aggregates, namely DpQ, Dpq,
            /// lIN, Dic, bar and Dpo. Each aggregate is followed by its rows. UiStrings.DpR()
            /// appears under DpQ although no aggregate lists it as a child.
            /// </summary>
            public static IReadOnlyList<KeyValuePair<string, bool>> DetailedRows { get; } = new List<KeyValuePair<string, bool>>
                {
                    new KeyValuePair<string, bool>(UiStrings.DpQ(), true),
                    new KeyValuePair<string, bool>(UiStrings.Dhk(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSD(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSd(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSE(), false),
                    new KeyValuePair<string, bool>(UiStrings.DpR(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSI(), false),
                    new KeyValuePair<string, bool>(UiStrings.Dpq(), true),
                    new KeyValuePair<string, bool>(UiStrings.DhL(), false),
                    new KeyValuePair<string, bool>(UiStrings.lIN(), true),
                    new KeyValuePair<string, bool>(UiStrings.Dzn(), false),
                    new KeyValuePair<string, bool>(UiStrings.DzO(), false),
                    new KeyValuePair<string, bool>(UiStrings.lJi(), false),
                    new KeyValuePair<string, bool>(UiStrings.Dzo(), false),
                    new KeyValuePair<string, bool>(UiStrings.Dhl(), false),
                    new KeyValuePair<string, bool>(UiStrings.DzP(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSi(), false),
                    new KeyValuePair<string, bool>(UiStrings.Dic(), true),
                    new KeyValuePair<string, bool>(UiStrings.Dhm(), false),
                    new KeyValuePair<string, bool>(UiStrings.Dhn(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSe(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSJ(), false),
                    new KeyValuePair<string, bool>(UiStrings.bar(), true),
                    new KeyValuePair<string, bool>(UiStrings.dSF(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSf(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSG(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSg(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSH(), false),
                    new KeyValuePair<string, bool>(UiStrings.dSh(), false),
                    new KeyValuePair<string, bool>(UiStrings.Dpo(), true),
                    new KeyValuePair<string, bool>(UiStrings.DhG(), false),
                    new KeyValuePair<string, bool>(UiStrings.DhH(), false),
                };

            /// <summary>
            /// The five top-level aggregate keys. The nested UiStrings.lIN() aggregate is left out,
            /// since its amounts are inside the UiStrings.Dpq() group.
            /// </summary>
            public static readonly string[] TotalGroups =
            {
                UiStrings.DpQ(), UiStrings.Dpq(), UiStrings.Dic(), UiStrings.bar(), UiStrings.Dpo()
            };

            /// <summary>
            /// A key that is not a leaf, including any aggregate key or unknown key, counts as
            /// displayed.
            /// </summary>
            public static bool IsLeafDisplayed(string key)
                => Leaves.FirstOrDefault(l => l.Key == key)?.IsDisplayed ?? true;

            /// <summary>
            /// Collects the prefixes behind an aggregate by walking its Children. Leaves add their
            /// current-standard prefixes, and child aggregates are expanded recursively. Trace for
            /// UiStrings.Dpq() under 2026: DhL's prefixes, then the lIN expansion (Dzn, DzO, lJi),
            /// then Dhl and DzP; Dzo adds nothing and the residual dSi is skipped. Under legacy,
            /// lJi adds nothing and Dzo adds its own prefix. An unknown key gives an empty list;
            /// duplicates are kept.
            /// </summary>
            public static IReadOnlyList<string> CoveredPrefixesOf(string aggregateKey)
            {
                var def = Aggregates.FirstOrDefault(a => a.Key == aggregateKey);
                if (def == null) return Array.Empty<string>();
                var output = new List<string>();
                foreach (var child in def.Children)
                {
                    // A child that is not a leaf is assumed to be an aggregate key. An unknown
                    // child therefore recurses once and adds nothing.
                    var leaf = Leaves.FirstOrDefault(l => l.Key == child);
                    if (leaf != null)
                    {
                        // بند باقي الفرعيات يقبل ترقيماً عائلياً عريضاً؛
                        // مبالغه تمثل بقايا الترميز فقط، لا أصولاً للربط.
                        if (!leaf.IsResidual) output.AddRange(leaf.Prefixes);
                    }
                    else output.AddRange(CoveredPrefixesOf(child));
                }
                // UiStrings.DpR() is not a child of the capital aggregate, so its prefixes are
                // appended here explicitly, after those of the listed children.
                if (string.Equals(aggregateKey, UiStrings.DpQ(), StringComparison.Ordinal))
                {
                    var extraLeaf = Leaves.FirstOrDefault(l => l.Key == UiStrings.DpR());
                    if (extraLeaf != null) output.AddRange(extraLeaf.Prefixes);
                }
                // A new list on every call, so the caller may modify it.
                return output;
            }
        }

        // قائمة التدفقات النقدية
        public static class CashFlow
        {
            /// <summary>
            /// Returns the account guide for a cash-flow line key. A null or empty key gives an
            /// empty string.
            /// </summary>
            public static string Guide(string lineKey)
            {
                if (string.IsNullOrEmpty(lineKey)) return string.Empty;
                // A key found in Uas2026Guides wins even when its value is
                // UiStrings.EmptyValueText(), so that value does not fall back to the legacy
                // guide. A key missing from the 2026 table, such as UiStrings.BJ(), still returns
                // its legacy guide under 2026.
                if (IsUas2026 && Uas2026Guides.TryGetValue(lineKey, out var modern)) return modern;
                return LegacyGuides.TryGetValue(lineKey, out var guide) ? guide : string.Empty;
            }

            /// <summary>
            /// Keys are compared ordinally. A duplicate key in this initializer throws during type
            /// initialization.
            /// </summary>
            private static readonly Dictionary<string, string> LegacyGuides = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    { UiStrings.BI(), UiStrings.lJM() },
                    { UiStrings.BJ(), UiStrings.DPh() },
                    { UiStrings.Bg(), UiStrings.lJm() },
                    { UiStrings.aQ(), UiStrings.lJN() },
                    { UiStrings.BB(), UiStrings.CAJ() },
                    { UiStrings.BE(), UiStrings.ekd() },
                    { UiStrings.bP(), UiStrings.CAk() },
                    { UiStrings.bR(), UiStrings.RS() },
                    { UiStrings.bT(), UiStrings.CFj() },
                    { UiStrings.CC(), UiStrings.lJn() },
                    { UiStrings.CJ(), UiStrings.lJO() },
                    { UiStrings.Cv(), UiStrings.lJo() },
                    { UiStrings.cB(), UiStrings.dlf() },
                    { UiStrings.bV(), UiStrings.lJP() },
                    { UiStrings.cm(), UiStrings.caG() },
                    { UiStrings.bX(), UiStrings.lJP() },
                    { UiStrings.co(), UiStrings.aV() },
                    { UiStrings.CE(), UiStrings.lJn() },
                    { UiStrings.CL(), UiStrings.lJO() },
                    { UiStrings.ce(), UiStrings.IkB() },
                    { UiStrings.aq(), UiStrings.lJp() },
                    { UiStrings.ar(), UiStrings.lJQ() },
                    { UiStrings.at(), UiStrings.lJq() },
                    { UiStrings.DE(), UiStrings.lJR() },
                    { UiStrings.aR(), UiStrings.lJQ() },
                    { UiStrings.aT(), UiStrings.lJq() },
                    { UiStrings.@as(), UiStrings.aS() },
                    { UiStrings.EE(), UiStrings.lJr() },
                    { UiStrings.dBm(), UiStrings.CAE() },
                    { UiStrings.dlt(), UiStrings.IkB() },
                    { UiStrings.dlu(), UiStrings.lJo() },
                    { UiStrings.dlU(), UiStrings.dlf() },
                    { UiStrings.dLY(), UiStrings.CAJ() },
                    { UiStrings.dLy(), UiStrings.Dhh() },
                    { UiStrings.dLZ(), UiStrings.bas() },
                    { UiStrings.dlA(), UiStrings.Dhp() }
                };

            /// <summary>
            /// Overrides LegacyGuides under 2026 for the keys it contains. It also adds keys the
            /// legacy table lacks, such as UiStrings.cU(), UiStrings.dMm(), UiStrings.BD() and
            /// UiStrings.Bf().
            /// </summary>
            private static readonly Dictionary<string, string> Uas2026Guides = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    { UiStrings.BI(), UiStrings.lJM() },
                    { UiStrings.Bg(), UiStrings.lJm() },
                    { UiStrings.aQ(), UiStrings.lJN() },
                    { UiStrings.bR(), UiStrings.RS() },
                    { UiStrings.bT(), UiStrings.CFj() },
                    { UiStrings.CC(), UiStrings.lJn() },
                    { UiStrings.CJ(), UiStrings.lJS() },
                    { UiStrings.Cv(), UiStrings.lJs() },
                    { UiStrings.bV(), UiStrings.lJP() },
                    { UiStrings.CE(), UiStrings.lJn() },
                    { UiStrings.CL(), UiStrings.lJS() },
                    { UiStrings.aq(), UiStrings.lJT() },
                    { UiStrings.ar(), UiStrings.lJt() },
                    { UiStrings.aR(), UiStrings.DpQ() },
                    { UiStrings.cU(), UiStrings.Dpq() },
                    { UiStrings.at(), UiStrings.lJU() },
                    { UiStrings.aT(), UiStrings.lJU() },
                    { UiStrings.DE(), UiStrings.lJu() },
                    { UiStrings.dMm(), UiStrings.DQM() },
                    { UiStrings.EE(), UiStrings.EmptyValueText() },
                    { UiStrings.dlu(), UiStrings.lJs() },
                    { UiStrings.dlV(), UiStrings.EmptyValueText() },
                    { UiStrings.dlv(), UiStrings.EmptyValueText() },
                    { UiStrings.dlT(), UiStrings.DRa() },
                    { UiStrings.BD(), UiStrings.BC() },
                    { UiStrings.Bf(), UiStrings.BF() },
                    { UiStrings.dLY(), UiStrings.DhI() },
                    { UiStrings.dLy(), UiStrings.BC() },
                    { UiStrings.dLZ(), UiStrings.BF() },
                    { UiStrings.dLz(), UiStrings.DhP() },
                    { UiStrings.dlA(), UiStrings.Dhp() }
                };
        }

        // ملاحق تحليل بنود القوائم المالية
        public static partial class Disclosures
        {
            /// <summary>
            /// The same single code is passed as both array arguments, with flags true, false.
            /// </summary>
            internal static ChartFamily CodeFamily(string title, string code)
                => new ChartFamily(title, new[] { code }, new[] { code }, true, false);

            /// <summary>
            /// The code is passed only as the first array, with an empty second array and flags
            /// true, true.
            /// </summary>
            internal static ChartFamily ReadOnlyCodeFamily(string title, string code)
                => new ChartFamily(title, new[] { code }, Array.Empty<string>(), true, true);

            /// <summary>
            /// Identical to ReadOnlyCodeFamily; only the name differs.
            /// </summary>
            internal static ChartFamily DelegatedCodeFamily(string title, string code)
                => ReadOnlyCodeFamily(title, code);

            /// <summary>
            /// The mirror of ReadOnlyCodeFamily: an empty first array and the code in the second,
            /// with flags true, false.
            /// </summary>
            internal static ChartFamily ContraOnlyFamily(string title, string code)
                => new ChartFamily(title, Array.Empty<string>(), new[] { code }, true, false);

            /// <summary>
            /// Like CodeFamily but for several codes and with flags true, true. The same array
            /// instance is passed as both arguments.
            /// </summary>
            internal static ChartFamily CodesFamily(string title, params string[] codes)
                => new ChartFamily(title, codes, codes, true, true);

            /// <summary>
            /// An empty first array with the codes as the second, and flags true, true.
            /// </summary>
            internal static ChartFamily ReadOnlyCodesFamily(string title, params string[] codes)
                => new ChartFamily(title, Array.Empty<string>(), codes, true, true);

            /// <summary>
            /// Puts a prefix in the first array and a different code in the second.
            /// </summary>
            internal static ChartFamily PairFamily(string title, string prefix, string code)
                => new ChartFamily(title, new[] { prefix }, new[] { code }, true, true);

            /// <summary>
            /// A null family, or one whose Prefixes array is empty, counts as inactive.
            /// AssetColumn.IsActive and AssetSchedule.ActiveColumns rely on this test.
            /// </summary>
            public static bool IsActive(ChartFamily line) => line != null && line.Prefixes.Length != 0;

            /// <summary>
            /// A null sequence is treated as empty. Lazy: the filter runs when the result is
            /// enumerated.
            /// </summary>
            public static IEnumerable<ChartFamily> Active(IEnumerable<ChartFamily> lines)
                => (lines ?? Enumerable.Empty<ChartFamily>()).Where(IsActive);

            /// <summary>
            /// Flattens the prefixes of the active families and removes duplicates ordinally. Null
            /// and inactive entries contribute nothing.
            /// </summary>
            public static List<string> Codes(params ChartFamily[] lines)
                => Active(lines).SelectMany(l => l.Prefixes).Distinct(StringComparer.Ordinal).ToList();

            /// <summary>
            /// A column with explicit accumulated and depreciation families and both residual flags
            /// left false.
            /// </summary>
            private static AssetColumn Column(ChartFamily gross, int width, string groupName, ChartFamily accumulated, ChartFamily depreciation)
                => new AssetColumn(gross, width, groupName) { Accumulated = accumulated, Depreciation = depreciation };

            /// <summary>
            /// A column with no accumulated or depreciation family of its own; both residual flags
            /// are set instead.
            /// </summary>
            private static AssetColumn ResidualColumn(ChartFamily gross, int width, string groupName = null)
                => new AssetColumn(gross, width, groupName) { ResidualAccumulated = true, ResidualDepreciation = true };

            /// <summary>
            /// Five leaf columns, each with its own depreciation family, grouped under two
            /// aggregate columns: the first two leaves and the last three. AssetColumn.Families
            /// does not descend into Children, so listing the same five instances again in Columns
            /// is what brings their families into AssetSchedule.Families. Aggregate columns disable
            /// impairment allocation. This schedule has no RootAccumulated.
            /// </summary>
            private static AssetSchedule BuildBiologicalAssets()
            {
                // Each leaf column is created once and referenced from both its parent's Children
                // and the Columns array. Changing one reference changes both places.
                var first = new AssetColumn(CodesFamily(UiStrings.lJV(), new[] { UiStrings.lJv() }), 120, UiStrings.lJV())
                {
                    Depreciation = CodesFamily(UiStrings.lJW(), new[] { UiStrings.lJw() })
                };
                var second = new AssetColumn(CodesFamily(UiStrings.lJX(), new[] { UiStrings.lJx() }), 120, UiStrings.lJX())
                {
                    Depreciation = CodesFamily(UiStrings.lJY(), new[] { UiStrings.lJy() })
                };
                var third = new AssetColumn(CodesFamily(UiStrings.lJZ(), new[] { UiStrings.lJz() }), 120, UiStrings.lJZ())
                {
                    Depreciation = CodesFamily(UiStrings.ljA(), new[] { UiStrings.lja() })
                };
                var fourth = new AssetColumn(CodesFamily(UiStrings.ljB(), new[] { UiStrings.ljb() }), 120, UiStrings.ljB())
                {
                    Depreciation = CodesFamily(UiStrings.ljC(), new[] { UiStrings.ljc() })
                };
                var fifth = new AssetColumn(CodesFamily(UiStrings.ljD(), new[] { UiStrings.ljd() }), 120, UiStrings.ljD())
                {
                    Depreciation = CodesFamily(UiStrings.ljE(), new[] { UiStrings.lje() })
                };
                return new AssetSchedule
                {
                    Total = CodesFamily(UiStrings.bfi(), new[] { UiStrings.CFj() }),
                    TotalWidth = 100,
                    RootImpairment = CodesFamily(UiStrings.CfE(), new[] { UiStrings.ljF() }),
                    RootDepreciation = CodesFamily(UiStrings.ljf(), new[] { UiStrings.ljG() }),
                    Columns = new[]
                    {
                        new AssetColumn(CodesFamily(UiStrings.ljg(), new[] { UiStrings.ljH() }), 140, null)
                        {
                            // Setting Children makes IsAggregate true for this column.
                            Children = new[] { first, second },
                            AllowImpairmentAllocation = false
                        },
                        new AssetColumn(CodesFamily(UiStrings.ljh(), new[] { UiStrings.ljI() }), 165, null)
                        {
                            Children = new[] { third, fourth, fifth },
                            AllowImpairmentAllocation = false
                        },
                        first, second, third, fourth, fifth
                    }
                };
            }

            /// <summary>
            /// Seven columns. The first is NonDepreciable, with no accumulated or depreciation
            /// family. The next five come from Column with explicit families. The sixth has its own
            /// accumulated family, a read-only depreciation family and ResidualDepreciation set.
            /// The last is a ResidualColumn.
            /// </summary>
            public static readonly AssetSchedule PropertyPlantEquipment = new AssetSchedule
            {
                Total = CodeFamily(UiStrings.bfi(), UiStrings.CAk()),
                TotalWidth = 115,
                RootAccumulated = CodeFamily(UiStrings.dQq(), UiStrings.CAn()),
                RootImpairment = CodeFamily(UiStrings.CFz(), UiStrings.lji()),
                RootDepreciation = CodeFamily(UiStrings.ljJ(), UiStrings.CAO()),
                Columns = new[]
                {
                    new AssetColumn(CodeFamily(UiStrings.ljj(), UiStrings.bzW()), 95, UiStrings.ljj()) { NonDepreciable = true },
                    Column(CodeFamily(UiStrings.ljK(), UiStrings.ljk()), 120, UiStrings.ljK(),
                        CodeFamily(UiStrings.ljL(), UiStrings.ljl()), CodeFamily(UiStrings.ljM(), UiStrings.ljm())),
                    Column(CodeFamily(UiStrings.ljN(), UiStrings.ljn()), 110, UiStrings.ljO(),
                        CodeFamily(UiStrings.ljo(), UiStrings.ljP()), CodeFamily(UiStrings.ljp(), UiStrings.ljQ())),
                    Column(CodeFamily(UiStrings.ljq(), UiStrings.ljR()), 110, UiStrings.ljq(),
                        CodeFamily(UiStrings.ljr(), UiStrings.ljS()), CodeFamily(UiStrings.ljs(), UiStrings.ljT())),
                    Column(CodeFamily(UiStrings.ljt(), UiStrings.ljU()), 100, UiStrings.ljt(),
                        CodeFamily(UiStrings.lju(), UiStrings.ljV()), CodeFamily(UiStrings.ljv(), UiStrings.ljW())),
                    Column(CodeFamily(UiStrings.ljw(), UiStrings.ljX()), 110, UiStrings.ljw(),
                        CodeFamily(UiStrings.ljx(), UiStrings.ljY()), CodeFamily(UiStrings.ljy(), UiStrings.ljZ())),
                    new AssetColumn(CodesFamily(UiStrings.ljz(), new[] { UiStrings.CAy() }), 125, UiStrings.lKA())
                    {
                        // This column mixes explicit and residual handling: accumulated is
                        // explicit, while depreciation is read-only and also flagged residual.
                        Accumulated = CodesFamily(UiStrings.lKa(), new[] { UiStrings.CAZ() }),
                        Depreciation = ReadOnlyCodesFamily(UiStrings.lKB(), new[] { UiStrings.CAz() }),
                        ResidualDepreciation = true
                    },
                    ResidualColumn(CodeFamily(UiStrings.lKb(), UiStrings.lKC()), 125, UiStrings.lKc())
                }
            };

            /// <summary>
            /// The second column's accumulated and depreciation families use the same titles and
            /// codes as RootAccumulated and RootDepreciation, so the column and the root read the
            /// same accounts.
            /// </summary>
            public static readonly AssetSchedule InvestmentProperty = new AssetSchedule
            {
                Total = CodesFamily(UiStrings.bfi(), new[] { UiStrings.RS() }),
                TotalWidth = 115,
                RootAccumulated = CodesFamily(UiStrings.dQR(), new[] { UiStrings.CAP() }),
                RootImpairment = CodesFamily(UiStrings.Cfc(), new[] { UiStrings.lKD() }),
                RootDepreciation = CodesFamily(UiStrings.lKd(), new[] { UiStrings.CAp() }),
                Columns = new[]
                {
                    new AssetColumn(CodesFamily(UiStrings.ljj(), new[] { UiStrings.bzX() }), 110, UiStrings.ljj()) { NonDepreciable = true },
                    Column(CodesFamily(UiStrings.ljK(), new[] { UiStrings.lKE() }), 135, UiStrings.lKe(),
                        CodesFamily(UiStrings.dQR(), new[] { UiStrings.CAP() }), CodesFamily(UiStrings.lKd(), new[] { UiStrings.CAp() }))
                }
            };

            /// <summary>
            /// The total is built with the constructor, using different codes in its two arrays.
            /// Every column after the first is residual, and the last two are contra-only. One of
            /// those two, built with UiStrings.lKF(), takes the code that the total uses as its
            /// first array.
            /// </summary>
            public static readonly AssetSchedule LeasedAssets = new AssetSchedule
            {
                Total = new ChartFamily(UiStrings.bfi(), new[] { UiStrings.lKF() }, new[] { UiStrings.CAL() }, true, false),
                TotalWidth = 110,
                RootAccumulated = CodeFamily(UiStrings.lKf(), UiStrings.CAq()),
                RootImpairment = CodeFamily(UiStrings.CfB(), UiStrings.lKG()),
                RootDepreciation = CodeFamily(UiStrings.lKg(), UiStrings.CAR()),
                Columns = new[]
                {
                    new AssetColumn(ReadOnlyCodeFamily(UiStrings.ljj(), UiStrings.lKH()), 95, UiStrings.ljj()) { NonDepreciable = true },
                    ResidualColumn(ReadOnlyCodeFamily(UiStrings.ljK(), UiStrings.lKh()), 120, UiStrings.ljK()),
                    ResidualColumn(ReadOnlyCodeFamily(UiStrings.ljN(), UiStrings.lKI()), 110, UiStrings.ljO()),
                    ResidualColumn(ReadOnlyCodeFamily(UiStrings.ljq(), UiStrings.lKi()), 110, UiStrings.ljq()),
                    ResidualColumn(ReadOnlyCodeFamily(UiStrings.ljt(), UiStrings.lKJ()), 100, UiStrings.ljt()),
                    ResidualColumn(ReadOnlyCodeFamily(UiStrings.ljw(), UiStrings.lKj()), 110, UiStrings.ljw()),
                    ResidualColumn(ContraOnlyFamily(UiStrings.lKK(), UiStrings.lKF()), 130, UiStrings.lKk()),
                    ResidualColumn(ContraOnlyFamily(UiStrings.lKL(), UiStrings.lKl()), 130, UiStrings.lKM())
                }
            };

            /// <summary>
            /// Initialised by calling BuildBiologicalAssets during type initialization; the method
            /// builds a new schedule on that one call.
            /// </summary>
            public static readonly AssetSchedule BiologicalAssets = BuildBiologicalAssets();

            /// <summary>
            /// No RootImpairment. Every column is residual with a null GroupName.
            /// </summary>
            public static readonly AssetSchedule IntangibleAssets = new AssetSchedule
            {
                Total = CodeFamily(UiStrings.bfi(), UiStrings.CAB()),
                TotalWidth = 95,
                RootAccumulated = CodeFamily(UiStrings.dQs(), UiStrings.CAt()),
                RootDepreciation = CodeFamily(UiStrings.lKm(), UiStrings.CaA()),
                Columns = new[]
                {
                    ResidualColumn(CodesFamily(UiStrings.dQK(), new[] { UiStrings.bzx() }), 95, null),
                    ResidualColumn(CodeFamily(UiStrings.dQk(), UiStrings.lKN()), 95, null),
                    ResidualColumn(CodeFamily(UiStrings.dQL(), UiStrings.lKn()), 115, null),
                    ResidualColumn(CodeFamily(UiStrings.dQl(), UiStrings.lKO()), 100, null),
                    ResidualColumn(CodeFamily(UiStrings.dQM(), UiStrings.lKo()), 100, null),
                    ResidualColumn(CodesFamily(UiStrings.dQm(), new[] { UiStrings.lKP() }), 115, null),
                    ResidualColumn(ReadOnlyCodeFamily(UiStrings.dQN(), UiStrings.lKp()), 120, null),
                    ResidualColumn(CodeFamily(UiStrings.dQn(), UiStrings.lKQ()), 105, null)
                }
            };

            /// <summary>
            /// Family-based capex lines, separate from BalanceSheet.CapexLines. The titles are the
            /// same UiStrings calls that Labels uses for codes 121 to 127, in the same order.
            /// </summary>
            public static readonly ChartFamily[] CapexLines =
            {
                CodeFamily(UiStrings.dQC(), UiStrings.lKq()),
                CodesFamily(UiStrings.dQc(), new[] { UiStrings.CFk() }),
                CodesFamily(UiStrings.dQD(), new[] { UiStrings.CFL() }),
                CodesFamily(UiStrings.dQd(), new[] { UiStrings.CFK() }),
                CodeFamily(UiStrings.dQE(), UiStrings.lKR()),
                CodesFamily(UiStrings.dQB(), new[] { UiStrings.CFl() }),
                CodesFamily(UiStrings.dQb(), new[] { UiStrings.lKr() })
            };
            /// <summary>
            /// Same title and prefix as FixedCapitalCapexRoot, but a separate instance.
            /// </summary>
            public static readonly ChartFamily CapexRoot = ChartFamily.CreateRequired(UiStrings.dpx(), new[] { UiStrings.CAh() });

            /// <summary>
            /// FixedCapitalInventoryChangeLines repeats these eight lines and adds a
            /// letters-of-credit line before the last one. The last entry uses the same code as
            /// InventoryConsignment.
            /// </summary>
            public static readonly ChartFamily[] InventoryPossessionLines =
            {
                CodeFamily(UiStrings.BBK(), UiStrings.lKS()),
                CodeFamily(UiStrings.lKs(), UiStrings.lKT()),
                CodeFamily(UiStrings.lKt(), UiStrings.lKU()),
                CodeFamily(UiStrings.lKu(), UiStrings.lKV()),
                CodeFamily(UiStrings.lKv(), UiStrings.lKW()),
                CodeFamily(UiStrings.lKw(), UiStrings.lKX()),
                CodeFamily(UiStrings.lKx(), UiStrings.lKY()),
                ReadOnlyCodesFamily(UiStrings.lKy(), new[] { UiStrings.lKZ() })
            };
            public static readonly ChartFamily InventoryRoot = ChartFamily.CreateRequired(UiStrings.Dm(), new[] { UiStrings.DhI() });
            /// <summary>
            /// Shares code UiStrings.lKZ() with the last InventoryPossessionLines entry.
            /// </summary>
            public static readonly ChartFamily InventoryConsignment =
                    ReadOnlyCodeFamily(UiStrings.lKz(), UiStrings.lKZ());
            public static readonly ChartFamily InventoryLettersOfCredit =
                    CodeFamily(UiStrings.lkA(), UiStrings.lka());
            /// <summary>
            /// InventoryNoteWriteDownProvision uses the same code, UiStrings.Dqr(), under another
            /// title. That code also appears in ProvisionsPresentedAsAssetContras.
            /// </summary>
            public static readonly ChartFamily InventoryWriteDownAllowance =
                    CodeFamily(UiStrings.DqS(), UiStrings.Dqr());
            public static readonly ChartFamily[] InventoryFairValueAdjustments =
            {
                ReadOnlyCodesFamily(UiStrings.DqT(), new[] { UiStrings.Dqs() }),
                ReadOnlyCodesFamily(UiStrings.DqU(), new[] { UiStrings.Dqt() })
            };
            public static readonly ChartFamily InventoryNoteCostOfSales =
                    CodeFamily(UiStrings.lkB(), UiStrings.Doy());
            /// <summary>
            /// Same code as InventoryWriteDownAllowance, with the title that Labels gives
            /// InventoryWriteDownProvision.
            /// </summary>
            public static readonly ChartFamily InventoryNoteWriteDownProvision =
                    CodeFamily(UiStrings.liK(), UiStrings.Dqr());
            public static readonly ChartFamily InventoryNoteWriteDownReversal =
                    ContraOnlyFamily(UiStrings.lkb(), UiStrings.DRt());

            /// <summary>
            /// The first line's code, UiStrings.cah(), is the TradeDebtorFamilies prefix.
            /// </summary>
            public static readonly ChartFamily[] ReceivableLines =
            {
                CodeFamily(UiStrings.lkC(), UiStrings.cah()),
                CodeFamily(UiStrings.lkc(), UiStrings.ixR()),
                CodeFamily(UiStrings.lkD(), UiStrings.lkd()),
                CodeFamily(UiStrings.lkE(), UiStrings.DrY()),
                CodeFamily(UiStrings.lke(), UiStrings.caG()),
                CodeFamily(UiStrings.lkF(), UiStrings.CzL()),
                CodeFamily(UiStrings.lkf(), UiStrings.fxf()),
                CodesFamily(UiStrings.lkG(), new[] { UiStrings.lkg() })
            };
            public static readonly ChartFamily ReceivablesRoot =
                    ChartFamily.CreateRequired(UiStrings.bQQ(), new[] { UiStrings.BC() });
            /// <summary>
            /// Same title and code as BalanceSheet.RejectedCheques and as the last CashLines entry.
            /// </summary>
            public static readonly ChartFamily ReceivablesRejectedCheques =
                    CodeFamily(UiStrings.lIW(), UiStrings.dfD());
            /// <summary>
            /// The second array adds UiStrings.Dqv(), which also appears in
            /// ProvisionsPresentedAsAssetContras.
            /// </summary>
            public static readonly ChartFamily ReceivablesAllowance =
                    new ChartFamily(UiStrings.lkH(), new[] { UiStrings.CAV() }, new[] { UiStrings.CAV(), UiStrings.Dqv() }, true, true);

            /// <summary>
            /// The bank and cash-box lines use the same codes as BalanceSheet.BankCashAccounts and
            /// CashBoxAccounts. The last line repeats ReceivablesRejectedCheques' title and code.
            /// </summary>
            public static readonly ChartFamily[] CashLines =
            {
                CodeFamily(UiStrings.lkh(), UiStrings.FcX()),
                CodeFamily(UiStrings.lIw(), UiStrings.Did()),
                CodesFamily(UiStrings.lkI(), new[] { UiStrings.lki() }),
                CodeFamily(UiStrings.lkJ(), UiStrings.lkj()),
                CodeFamily(UiStrings.lkK(), UiStrings.lkk()),
                CodeFamily(UiStrings.lIW(), UiStrings.dfD())
            };
            /// <summary>
            /// Same title and prefix as BalanceSheet.CashLine.
            /// </summary>
            public static readonly ChartFamily CashRoot = ChartFamily.CreateRequired(UiStrings.dQf(), new[] { UiStrings.DeN() });
            /// <summary>
            /// Code UiStrings.Dqx() also appears in the ProvisionLines FX entry and in
            /// ProvisionsPresentedAsAssetContras.
            /// </summary>
            public static readonly ChartFamily CashFxLossProvision = ReadOnlyCodesFamily(UiStrings.DqY(), new[] { UiStrings.Dqx() });

            /// <summary>
            /// Granted loans use CodesFamily while received loans below use CodeFamily, so the two
            /// kinds differ in the flags passed.
            /// </summary>
            public static readonly ChartFamily LoansGrantedLongTerm =
                    CodesFamily(UiStrings.lkL(), new[] { UiStrings.lkl() });
            public static readonly ChartFamily LoansGrantedShortTerm =
                    CodesFamily(UiStrings.Ce(), new[] { UiStrings.lkM() });
            public static readonly ChartFamily LoansReceivedLongTerm =
                    CodeFamily(UiStrings.lkm(), UiStrings.lkN());
            public static readonly ChartFamily LoansReceivedShortTerm =
                    CodeFamily(UiStrings.lkn(), UiStrings.lkO());
            /// <summary>
            /// All four loan families; LoansGrantedLines and LoansReceivedLines split the same
            /// instances by direction.
            /// </summary>
            public static readonly ChartFamily[] LoanLines =
            {
                LoansGrantedLongTerm, LoansGrantedShortTerm, LoansReceivedLongTerm, LoansReceivedShortTerm
            };
            public static readonly ChartFamily[] LoansGrantedLines =
                    { LoansGrantedLongTerm, LoansGrantedShortTerm };
            public static readonly ChartFamily[] LoansReceivedLines =
                    { LoansReceivedLongTerm, LoansReceivedShortTerm };

            /// <summary>
            /// An investment asset paired with its contra family. Unlike AssetColumn.Families,
            /// Families yields Contra without a null check, so the last two InvestmentNetLines
            /// entries yield a null that callers must skip.
            /// </summary>
            public sealed class NetLine : IChartFamilyGroup
            {
                internal NetLine(string title, ChartFamily asset, ChartFamily contra) { Title = title; Asset = asset; Contra = contra; }
                public string Title { get; }
                public ChartFamily Asset { get; }
                public ChartFamily Contra { get; }
                public IEnumerable<ChartFamily> Families() { yield return Asset; yield return Contra; }
            }

            /// <summary>
            /// The first contra is a PairFamily whose code UiStrings.lkQ() also appears in
            /// ProvisionsPresentedAsAssetContras. The third and fourth contras share code
            /// UiStrings.lks(). The last two lines have a null contra.
            /// </summary>
            public static readonly NetLine[] InvestmentNetLines =
            {
                new NetLine(UiStrings.lko(), CodesFamily(UiStrings.lko(), new[] { UiStrings.lkP() }),
                            PairFamily(UiStrings.lij(), UiStrings.lkp(), UiStrings.lkQ())),
                new NetLine(UiStrings.dQI(), CodesFamily(UiStrings.dQI(), new[] { UiStrings.dlF() }),
                            CodesFamily(UiStrings.lkq(), new[] { UiStrings.lkR() })),
                new NetLine(UiStrings.lkr(), ReadOnlyCodeFamily(UiStrings.lkr(), UiStrings.dle()), ReadOnlyCodeFamily(UiStrings.lkS(), UiStrings.lks())),
                new NetLine(UiStrings.lkT(), ReadOnlyCodesFamily(UiStrings.lkT(), new[] { UiStrings.cJg() }), ReadOnlyCodesFamily(UiStrings.lkt(), new[] { UiStrings.lks() })),
                new NetLine(UiStrings.lkU(), ReadOnlyCodesFamily(UiStrings.lkU(), new[] { UiStrings.lku() }), null),
                new NetLine(UiStrings.lkV(), ReadOnlyCodesFamily(UiStrings.lkV(), new[] { UiStrings.lkv() }), null)
            };

            /// <summary>
            /// Two code families and one read-only family.
            /// </summary>
            public static readonly ChartFamily[] InvestmentAssociateLines =
            {
                CodesFamily(UiStrings.lkW(), new[] { UiStrings.lkw() }),
                CodesFamily(UiStrings.lkX(), new[] { UiStrings.lkx() }),
                ReadOnlyCodesFamily(UiStrings.lkY(), new[] { UiStrings.lky() })
            };

            /// <summary>
            /// The first line's code, UiStrings.FzJ(), is the TradeCreditorFamilies prefix. The
            /// UiStrings.aS() line shares its code with DividendsRoot's prefix.
            /// </summary>
            public static readonly ChartFamily[] PayableLines =
            {
                CodeFamily(UiStrings.lkZ(), UiStrings.FzJ()),
                CodeFamily(UiStrings.lkz(), UiStrings.ixr()),
                CodeFamily(UiStrings.lLA(), UiStrings.lLa()),
                CodeFamily(UiStrings.lLB(), UiStrings.dlc()),
                CodeFamily(UiStrings.lLb(), UiStrings.aV()),
                CodeFamily(UiStrings.lLC(), UiStrings.lLc()),
                CodeFamily(UiStrings.lLD(), UiStrings.lLd()),
                CodeFamily(UiStrings.lLE(), UiStrings.aS()),
                CodesFamily(UiStrings.lLe(), new[] { UiStrings.lLF() })
            };
            public static readonly ChartFamily PayablesRoot = ChartFamily.CreateRequired(UiStrings.bQR(), new[] { UiStrings.BF() });
            /// <summary>
            /// Five dividend lines under DividendsRoot.
            /// </summary>
            public static readonly ChartFamily[] DividendLines =
            {
                CodesFamily(UiStrings.lLf(), new[] { UiStrings.lLG() }),
                CodesFamily(UiStrings.lLg(), new[] { UiStrings.lLH() }),
                CodesFamily(UiStrings.lLh(), new[] { UiStrings.lLI() }),
                CodeFamily(UiStrings.lLi(), UiStrings.lLJ()),
                CodeFamily(UiStrings.lLj(), UiStrings.lLK())
            };
            public static readonly ChartFamily DividendsRoot =
                    ChartFamily.CreateRequired(UiStrings.Gkw(), new[] { UiStrings.aS() });

            /// <summary>
            /// The first three are read-only. The UiStrings.liv() entry uses the FX code
            /// UiStrings.Dqx(), which CashFxLossProvision also uses.
            /// </summary>
            public static readonly ChartFamily[] ProvisionLines =
            {
                ReadOnlyCodeFamily(UiStrings.dQY(), UiStrings.dlC()),
                ReadOnlyCodesFamily(UiStrings.lLk(), new[] { UiStrings.lLL() }),
                ReadOnlyCodesFamily(UiStrings.lLl(), new[] { UiStrings.lLM() }),
                CodeFamily(UiStrings.DRN(), UiStrings.DRm()),
                CodeFamily(UiStrings.dQZ(), UiStrings.DRn()),
                CodeFamily(UiStrings.DRP(), UiStrings.DRo()),
                CodeFamily(UiStrings.DRQ(), UiStrings.DRp()),
                CodesFamily(UiStrings.liv(), new[] { UiStrings.Dqx() }),
                CodeFamily(UiStrings.DRR(), UiStrings.DRq())
            };
            public static readonly ChartFamily ProvisionsRoot =
                    ChartFamily.CreateRequired(UiStrings.dGA(), new[] { UiStrings.Dhp() });

            /// <summary>
            /// Nine provision codes that are shown against assets, not as provisions. They include
            /// each schedule's RootImpairment code (PPE, investment property, leased and biological
            /// assets), the investment impairment contra, the inventory write-down, the receivables
            /// allowance and the FX provision.
            /// </summary>
            public static readonly ChartFamily ProvisionsPresentedAsAssetContras =
                    new ChartFamily(
                        UiStrings.lLm(),
                        new[] { UiStrings.Dqr() },
                        new[] { UiStrings.lji(), UiStrings.lKD(), UiStrings.lKG(),
                            UiStrings.ljF(), UiStrings.lkQ(), UiStrings.Dqr(),
                            UiStrings.Dqv(), UiStrings.lLN(), UiStrings.Dqx() },
                        true, true);

            /// <summary>
            /// Same title and code as the third OtherRevenueLines entry.
            /// </summary>
            public static readonly ChartFamily ProvisionReversalRevenue =
                    CodeFamily(UiStrings.lLn(), UiStrings.lLO());

            /// <summary>
            /// Seven code families for salary detail.
            /// </summary>
            public static readonly ChartFamily[] SalaryLines =
            {
                CodeFamily(UiStrings.lLo(), UiStrings.Jov()),
                CodeFamily(UiStrings.lLP(), UiStrings.Jow()),
                CodeFamily(UiStrings.lLp(), UiStrings.lLQ()),
                CodeFamily(UiStrings.lLq(), UiStrings.lLR()),
                CodeFamily(UiStrings.lLr(), UiStrings.lLS()),
                CodeFamily(UiStrings.lLs(), UiStrings.lLT()),
                CodeFamily(UiStrings.lLt(), UiStrings.lLU())
            };
            /// <summary>
            /// Uses code UiStrings.DRa(), which IncomeStatement.OciDefinedBenefitRemeasurement also
            /// uses, so the same accounts are read by both.
            /// </summary>
            public static readonly ChartFamily SalariesOciRemeasurement =
                    ReadOnlyCodesFamily(UiStrings.DRB(), new[] { UiStrings.DRa() });
            /// <summary>
            /// These three roots repeat the titles and prefixes of IncomeStatement.Salaries,
            /// GoodsSupplies and ServiceSupplies as separate instances.
            /// </summary>
            public static readonly ChartFamily SalariesRoot = ChartFamily.CreateRequired(UiStrings.DoV(), new[] { UiStrings.cYi() });
            public static readonly ChartFamily GoodsSuppliesRoot = ChartFamily.CreateRequired(UiStrings.Dov(), new[] { UiStrings.cYK() });
            public static readonly ChartFamily ServiceSuppliesRoot = ChartFamily.CreateRequired(UiStrings.Dow(), new[] { UiStrings.DoW() });
            /// <summary>
            /// Eight code families for goods supplies. ServiceSupplyLines follows the same pattern.
            /// </summary>
            public static readonly ChartFamily[] GoodsSupplyLines =
            {
                CodeFamily(UiStrings.lLu(), UiStrings.lLV()),
                CodeFamily(UiStrings.lLv(), UiStrings.JoZ()),
                CodeFamily(UiStrings.lLW(), UiStrings.lLw()),
                CodeFamily(UiStrings.FlN(), UiStrings.lLX()),
                CodeFamily(UiStrings.lLx(), UiStrings.JPI()),
                CodeFamily(UiStrings.lLY(), UiStrings.lLy()),
                CodeFamily(UiStrings.lLZ(), UiStrings.JoL()),
                CodeFamily(UiStrings.lLz(), UiStrings.llA())
            };
            public static readonly ChartFamily[] ServiceSupplyLines =
            {
                CodeFamily(UiStrings.lla(), UiStrings.llB()),
                CodeFamily(UiStrings.llb(), UiStrings.JPB()),
                CodeFamily(UiStrings.llC(), UiStrings.llc()),
                CodeFamily(UiStrings.llD(), UiStrings.cYj()),
                CodeFamily(UiStrings.lld(), UiStrings.llE()),
                CodeFamily(UiStrings.lle(), UiStrings.JPs()),
                CodeFamily(UiStrings.llF(), UiStrings.lIV()),
                CodeFamily(UiStrings.llf(), UiStrings.JPz())
            };
            /// <summary>
            /// Codes match the Contracts, CostOfSales and TransferAndOtherExpenses families in
            /// IncomeStatement.
            /// </summary>
            public static readonly ChartFamily[] OtherUseLines =
            {
                CodeFamily(UiStrings.llG(), UiStrings.cYJ()),
                CodeFamily(UiStrings.DoY(), UiStrings.Dox()),
                CodeFamily(UiStrings.DoZ(), UiStrings.Doy()),
                CodeFamily(UiStrings.DrQ(), UiStrings.Doz()),
                CodeFamily(UiStrings.DPB(), UiStrings.DPa())
            };
            /// <summary>
            /// One line for each IncomeStatement.ActivityRevenue prefix, in the same order.
            /// </summary>
            public static readonly ChartFamily[] ActivityRevenueLines =
            {
                CodeFamily(UiStrings.DPC(), UiStrings.DPb()),
                CodeFamily(UiStrings.DPD(), UiStrings.DPc()),
                CodeFamily(UiStrings.DPE(), UiStrings.DPd()),
                CodeFamily(UiStrings.DPF(), UiStrings.DPe()),
                CodeFamily(UiStrings.DPG(), UiStrings.DPf()),
                CodeFamily(UiStrings.DPH(), UiStrings.DPg())
            };
            /// <summary>
            /// The last line's code matches the second OtherRevenue prefix.
            /// OtherRevenueTransferRoot uses the first.
            /// </summary>
            public static readonly ChartFamily[] OtherRevenueLines =
            {
                CodesFamily(UiStrings.dNn(), new[] { UiStrings.llg() }),
                CodeFamily(UiStrings.dNO(), UiStrings.Job()),
                CodeFamily(UiStrings.lLn(), UiStrings.lLO()),
                CodesFamily(UiStrings.llH(), new[] { UiStrings.llh() }),
                CodeFamily(UiStrings.DPJ(), UiStrings.DPi())
            };
            public static readonly ChartFamily ActivityRevenueScrapSales =
                    CodeFamily(UiStrings.llI(), UiStrings.DRC());
            public static readonly ChartFamily OtherRevenueTransferRoot = CodeFamily(UiStrings.DPI(), UiStrings.DPh());
            /// <summary>
            /// Optional families, so an absent prefix does not make them required. CostCenterRoots
            /// lists all four.
            /// </summary>
            public static readonly ChartFamily CostCenterProduction = ChartFamily.CreateOptional(UiStrings.cIi(), new[] { UiStrings.eXR() });
            public static readonly ChartFamily CostCenterProductionServices = ChartFamily.CreateOptional(UiStrings.cIJ(), new[] { UiStrings.HaC() });
            public static readonly ChartFamily CostCenterMarketingServices = ChartFamily.CreateOptional(UiStrings.cIj(), new[] { UiStrings.DPT() });
            public static readonly ChartFamily CostCenterAdministrativeServices = ChartFamily.CreateOptional(UiStrings.lli(), new[] { UiStrings.HaB() });
            public static readonly ChartFamily[] CostCenterRoots =
            {
                CostCenterProduction, CostCenterProductionServices,
                CostCenterMarketingServices, CostCenterAdministrativeServices
            };
            /// <summary>
            /// The usage rows below use one string as both title and code.
            /// </summary>
            public static readonly ChartFamily BenefitTransport = CodeFamily(UiStrings.dNr(), UiStrings.llJ());
            public static readonly ChartFamily BenefitMedical = CodeFamily(UiStrings.dNT(), UiStrings.llj());
            public static readonly ChartFamily BenefitUsageSalaries = CodeFamily(UiStrings.cYi(), UiStrings.cYi());
            public static readonly ChartFamily BenefitUsageGoods = CodeFamily(UiStrings.cYK(), UiStrings.cYK());
            public static readonly ChartFamily BenefitUsageServices = CodeFamily(UiStrings.DoW(), UiStrings.DoW());
            public static readonly ChartFamily BenefitUsageDepreciation = CodeFamily(UiStrings.CAE(), UiStrings.CAE());
            /// <summary>
            /// Four usage rows built from the families above.
            /// </summary>
            public static readonly ChartFamily[] BenefitUsageRows =
            {
                BenefitUsageSalaries, BenefitUsageGoods, BenefitUsageServices, BenefitUsageDepreciation
            };
            public static readonly ChartFamily[] ContraDebitLines =
            {
                CodesFamily(UiStrings.llK(), new[] { UiStrings.llk() }),
                CodesFamily(UiStrings.llL(), new[] { UiStrings.lll() }),
                ReadOnlyCodesFamily(UiStrings.llM(), new[] { UiStrings.llm() }),
                CodesFamily(UiStrings.llN(), new[] { UiStrings.lln() }),
                ReadOnlyCodesFamily(UiStrings.llO(), new[] { UiStrings.llo() }),
                CodesFamily(UiStrings.gKs(), new[] { UiStrings.llP() }),
                PairFamily(UiStrings.llp(), UiStrings.llQ(), UiStrings.llq()),
                PairFamily(UiStrings.llR(), UiStrings.llr(), UiStrings.llS()),
                PairFamily(UiStrings.lls(), UiStrings.llT(), UiStrings.llt()),
                PairFamily(UiStrings.llU(), UiStrings.llu(), UiStrings.llV()),
                PairFamily(UiStrings.liP(), UiStrings.llv(), UiStrings.llW()),
                CodesFamily(UiStrings.llw(), new[] { UiStrings.llX() }),
                ReadOnlyCodesFamily(UiStrings.liQ(), new[] { UiStrings.llx() })
            };
            public static readonly ChartFamily[] ContraCreditLines =
            {
                ReadOnlyCodesFamily(UiStrings.lir(), new[] { UiStrings.llY() }),
                ReadOnlyCodesFamily(UiStrings.lly(), new[] { UiStrings.llZ() }),
                CodesFamily(UiStrings.llz(), new[] { UiStrings.lMA() }),
                ReadOnlyCodesFamily(UiStrings.lMa(), new[] { UiStrings.lMB() }),
                CodesFamily(UiStrings.lMb(), new[] { UiStrings.lMC() }),
                ReadOnlyCodesFamily(UiStrings.lMc(), new[] { UiStrings.lMD() }),
                ReadOnlyCodesFamily(UiStrings.lMd(), new[] { UiStrings.lME() }),
                ReadOnlyCodesFamily(UiStrings.lMe(), new[] { UiStrings.lMF() }),
                ReadOnlyCodesFamily(UiStrings.lMf(), new[] { UiStrings.lMG() }),
                ReadOnlyCodesFamily(UiStrings.lMg(), new[] { UiStrings.lMH() }),
                ReadOnlyCodesFamily(UiStrings.liT(), new[] { UiStrings.lMh() }),
                ReadOnlyCodesFamily(UiStrings.lit(), new[] { UiStrings.lMI() }),
                ReadOnlyCodesFamily(UiStrings.liU(), new[] { UiStrings.lMi() })
            };

            /// <summary>
            /// Required families that group several prefixes each for a five-year summary.
            /// </summary>
            public static readonly ChartFamily FiveYearNonCurrentAssets =
                    ChartFamily.CreateRequired(UiStrings.DoN(), new[] { UiStrings.CAa(), UiStrings.CAh(), UiStrings.CAB() });
            public static readonly ChartFamily FiveYearOtherAssets =
                    ChartFamily.CreateRequired(UiStrings.DoP(), new[] { UiStrings.Doo() });
            public static readonly ChartFamily FiveYearCurrentAssets =
                    ChartFamily.CreateRequired(UiStrings.dpY(), new[] { UiStrings.CAJ() });
            public static readonly ChartFamily FiveYearCurrentLiabilities =
                    ChartFamily.CreateRequired(UiStrings.lMJ(), new[] { UiStrings.Dho(), UiStrings.DhP() });
            public static readonly ChartFamily FiveYearCapitalAfterLosses =
                    ChartFamily.CreateRequired(UiStrings.dfZ(), new[] { UiStrings.bas() });
            public static readonly ChartFamily FiveYearReserves =
                    ChartFamily.CreateRequired(UiStrings.dfz(), new[] { UiStrings.Dpq() });
            public static readonly ChartFamily FiveYearAllocations =
                    ChartFamily.CreateRequired(UiStrings.dGA(), new[] { UiStrings.Dhp() });
            public static readonly ChartFamily FiveYearLoans =
                    ChartFamily.CreateRequired(UiStrings.dGa(), new[] { UiStrings.Dhj() });
            public static readonly ChartFamily FiveYearAccumulatedContras =
                    ChartFamily.CreateRequired(UiStrings.lMj(), new[] { UiStrings.CAc() });
            /// <summary>
            /// Built with the constructor with flags false, false. UiStrings.CAV() is in both
            /// arrays, as in ReceivablesAllowance.
            /// </summary>
            public static readonly ChartFamily FiveYearCurrentContras =
                    new ChartFamily(UiStrings.lMK(), new[] { UiStrings.CAV() }, new[] { UiStrings.CAV(), UiStrings.lLM() }, false, false);
            public static readonly ChartFamily FiveYearNonCurrentImpairment =
                    ContraOnlyFamily(UiStrings.lMk(), UiStrings.lLL());
            public static readonly ChartFamily FiveYearCurrentResult =
                    ChartFamily.CreateRequired(UiStrings.lML(), new[] { UiStrings.bdM(), UiStrings.bdm() });

            /// <summary>
            /// Required families with a single prefix each, used as fallbacks.
            /// </summary>
            public static readonly ChartFamily FiveYearOtherAssetsFallback = ChartFamily.CreateRequired(UiStrings.lMl(), new[] { UiStrings.Ro() });
            public static readonly ChartFamily FiveYearOtherLiabilitiesFallback = ChartFamily.CreateRequired(UiStrings.lMM(), new[] { UiStrings.BBt() });

            /// <summary>
            /// Pairs completed assets with their capital-expenditure family. Families yields both
            /// without null checks, so rows built with null give null entries.
            /// </summary>
            public sealed class FixedCapitalRow : IChartFamilyGroup
            {
                internal FixedCapitalRow(string title, ChartFamily completed, ChartFamily capex)
                { Title = title; Completed = completed; Capex = capex; }
                public string Title { get; }
                public ChartFamily Completed { get; }
                public ChartFamily Capex { get; }
                /// <summary>
                /// Order is completed, then capex.
                /// </summary>
                public IEnumerable<ChartFamily> Families() { yield return Completed; yield return Capex; }
            }

            /// <summary>
            /// The UiStrings.lmr() row has no families at all, and the last row has only a capex
            /// family. That capex family repeats the InvestmentSpending title and code from
            /// CapexLines.
            /// </summary>
            public static readonly FixedCapitalRow[] FixedCapitalFormationRows =
            {
                new FixedCapitalRow(UiStrings.lMm(),
                        CodesFamily(UiStrings.lMN(), new[] { UiStrings.lMn() }),
                        CodesFamily(UiStrings.lMO(), new[] { UiStrings.lMo() })),
                new FixedCapitalRow(UiStrings.lMP(),
                        CodesFamily(UiStrings.lMp(), new[] { UiStrings.lMQ(), UiStrings.lMq(), UiStrings.lMR(), UiStrings.lMr() }),
                        CodesFamily(UiStrings.lMS(), new[] { UiStrings.lMs(), UiStrings.lMT(), UiStrings.lMt(), UiStrings.lMU() })),
                new FixedCapitalRow(UiStrings.lMu(),
                        CodesFamily(UiStrings.lMV(), new[] { UiStrings.lMv() }),
                        CodesFamily(UiStrings.lMW(), new[] { UiStrings.lMw() })),
                new FixedCapitalRow(UiStrings.lKe(),
                        CodesFamily(UiStrings.lKe(), new[] { UiStrings.lMX() }),
                        CodesFamily(UiStrings.lMx(), new[] { UiStrings.lMY() })),
                new FixedCapitalRow(UiStrings.lMy(),
                        CodesFamily(UiStrings.lMy(), new[] { UiStrings.lMZ() }),
                        CodesFamily(UiStrings.lMz(), new[] { UiStrings.lmA() })),
                new FixedCapitalRow(UiStrings.lma(),
                        CodesFamily(UiStrings.lma(), new[] { UiStrings.lmB(), UiStrings.lmb(), UiStrings.lmC(), UiStrings.lmc(), UiStrings.lmD(), UiStrings.lmd() }),
                        CodesFamily(UiStrings.lmE(), new[] { UiStrings.lme(), UiStrings.lmF(), UiStrings.lmf(), UiStrings.lmG(), UiStrings.lmg(), UiStrings.lmH() })),
                new FixedCapitalRow(UiStrings.lmh(),
                        CodesFamily(UiStrings.lmh(), new[] { UiStrings.lmI() }),
                        CodesFamily(UiStrings.lmi(), new[] { UiStrings.lmJ() })),
                new FixedCapitalRow(UiStrings.lmj(),
                        CodesFamily(UiStrings.ljO(), new[] { UiStrings.ljn() }),
                        CodesFamily(UiStrings.lmK(), new[] { UiStrings.lmk() })),
                new FixedCapitalRow(UiStrings.lmL(),
                        CodesFamily(UiStrings.ljq(), new[] { UiStrings.ljR() }),
                        CodesFamily(UiStrings.lml(), new[] { UiStrings.lmM() })),
                new FixedCapitalRow(UiStrings.ljt(),
                        CodesFamily(UiStrings.ljt(), new[] { UiStrings.ljU() }),
                        CodesFamily(UiStrings.lmm(), new[] { UiStrings.lmN() })),
                new FixedCapitalRow(UiStrings.lmn(),
                        CodesFamily(UiStrings.ljw(), new[] { UiStrings.ljX() }),
                        CodesFamily(UiStrings.lmO(), new[] { UiStrings.lmo() })),
                new FixedCapitalRow(UiStrings.ljz(),
                        CodesFamily(UiStrings.ljz(), new[] { UiStrings.CAy() }),
                        CodesFamily(UiStrings.lmP(), new[] { UiStrings.lmp() })),
                new FixedCapitalRow(UiStrings.lmQ(),
                        CodesFamily(UiStrings.lmq(), new[] { UiStrings.CFj() }),
                        CodesFamily(UiStrings.lmR(), new[] { UiStrings.CFK() })),
                new FixedCapitalRow(UiStrings.lmr(), null, null),
                new FixedCapitalRow(UiStrings.dQE(), null,
                        CodesFamily(UiStrings.dQE(), new[] { UiStrings.lKR() }))
            };
            /// <summary>
            /// Same title and prefix as CapexRoot, as a separate instance.
            /// </summary>
            public static readonly ChartFamily FixedCapitalCapexRoot = ChartFamily.CreateRequired(UiStrings.dpx(), new[] { UiStrings.CAh() });
            /// <summary>
            /// InventoryPossessionLines plus the letters-of-credit line UiStrings.dQe() with code
            /// UiStrings.lka(), inserted before the final read-only entry.
            /// </summary>
            public static readonly ChartFamily[] FixedCapitalInventoryChangeLines =
            {
                CodeFamily(UiStrings.BBK(), UiStrings.lKS()),
                CodeFamily(UiStrings.lKs(), UiStrings.lKT()),
                CodeFamily(UiStrings.lKt(), UiStrings.lKU()),
                CodeFamily(UiStrings.lKu(), UiStrings.lKV()),
                CodeFamily(UiStrings.lKv(), UiStrings.lKW()),
                CodeFamily(UiStrings.lKw(), UiStrings.lKX()),
                CodeFamily(UiStrings.lKx(), UiStrings.lKY()),
                CodeFamily(UiStrings.dQe(), UiStrings.lka()),
                ReadOnlyCodesFamily(UiStrings.lKy(), new[] { UiStrings.lKZ() })
            };

            /// <summary>
            /// Same title and prefix as IncomeStatement.OciRevaluationSurplus, built here with
            /// CodesFamily instead of CreateOptional.
            /// </summary>
            public static readonly ChartFamily AssetRevaluationSurplus =
                    CodesFamily(UiStrings.dVb(), new[] { UiStrings.dSF() });
            /// <summary>
            /// Its four prefixes are those of the Salaries, GoodsSupplies, ServiceSupplies and
            /// Contracts families.
            /// </summary>
            public static readonly ChartFamily CommitmentDirectCosts =
                    ChartFamily.CreateRequired(UiStrings.lmS(), new[] { UiStrings.cYi(), UiStrings.cYK(), UiStrings.DoW(), UiStrings.cYJ() });

            /// <summary>
            /// One column of an asset schedule. Only the internal constructor and setters build it,
            /// so only this assembly can create or change one.
            /// </summary>
            public sealed class AssetColumn : IChartFamilyGroup
            {
                internal AssetColumn(ChartFamily gross, int width, string groupName = null)
                {
                    Gross = gross;
                    Width = width;
                    GroupName = groupName;
                }

                /// <summary>
                /// Defaults to true. Only the aggregate columns in BuildBiologicalAssets turn it
                /// off.
                /// </summary>
                public bool AllowImpairmentAllocation { get; internal set; } = true;
                /// <summary>
                /// Never null. An empty array means a leaf column.
                /// </summary>
                public AssetColumn[] Children { get; internal set; } = Array.Empty<AssetColumn>();
                public ChartFamily Gross { get; }
                public ChartFamily Accumulated { get; internal set; }
                public ChartFamily Depreciation { get; internal set; }
                /// <summary>
                /// A null Gross gives an empty header.
                /// </summary>
                public string HeaderName => Gross?.Title ?? string.Empty;
                public string GroupName { get; }
                public int Width { get; }
                public bool NonDepreciable { get; internal set; }
                public bool ResidualAccumulated { get; internal set; }
                public bool ResidualDepreciation { get; internal set; }
                /// <summary>
                /// True when Children is non-empty.
                /// </summary>
                public bool IsAggregate => Children.Length != 0;
                public bool IsActive => Disclosures.IsActive(Gross);
                /// <summary>
                /// Taken from Gross.First. A null Gross, or a null First, gives an empty code.
                /// </summary>
                public string Code => Gross?.First ?? string.Empty;
                /// <summary>
                /// Always begins with UiStrings.DBZ(). With an empty Code the field name is that
                /// prefix alone.
                /// </summary>
                public string FieldName => UiStrings.DBZ() + Code;

                /// <summary>
                /// Yields Gross even when it is null, then Accumulated and Depreciation only when
                /// set. Children are not visited.
                /// </summary>
                public IEnumerable<ChartFamily> Families()
                {
                    yield return Gross;
                    if (Accumulated != null) yield return Accumulated;
                    if (Depreciation != null) yield return Depreciation;
                }
            }

            /// <summary>
            /// A whole disclosure schedule: a total, optional root families and its columns.
            /// </summary>
            public sealed class AssetSchedule : IChartFamilyGroup
            {
                public ChartFamily Total { get; internal set; }
                public int TotalWidth { get; internal set; }
                public ChartFamily RootAccumulated { get; internal set; }
                public ChartFamily RootImpairment { get; internal set; }
                public ChartFamily RootDepreciation { get; internal set; }
                /// <summary>
                /// Empty when Total or its First is null. TotalFieldName then reduces to the
                /// UiStrings.DBZ() prefix.
                /// </summary>
                public string TotalCode => Total?.First ?? string.Empty;
                public string TotalFieldName => UiStrings.DBZ() + TotalCode;
                /// <summary>
                /// Re-filtered each time it is enumerated. Aggregate columns count as long as their
                /// own Gross is active.
                /// </summary>
                public IEnumerable<AssetColumn> ActiveColumns => Columns.Where(c => c.IsActive);
                public AssetColumn[] Columns { get; internal set; } = Array.Empty<AssetColumn>();

                /// <summary>
                /// Yields Total without a null check, then the non-null root families, then each
                /// column's families in Columns order. A column listed twice in Columns would yield
                /// its families twice.
                /// </summary>
                public IEnumerable<ChartFamily> Families()
                {
                    yield return Total;
                    if (RootAccumulated != null) yield return RootAccumulated;
                    if (RootImpairment != null) yield return RootImpairment;
                    if (RootDepreciation != null) yield return RootDepreciation;
                    foreach (var column in Columns)
                        foreach (var family in column.Families())
                            yield return family;
                }
            }
        }
    }
}
