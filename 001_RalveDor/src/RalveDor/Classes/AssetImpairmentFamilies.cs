/*
 * Sorts an asset account code into an impairment family by ordered prefix checks and gives each
 * family a caption. Each family also gets three posting-role keys: loss, provision and reversal.
 * ResolvePostingAccount sends one of those keys to the posting-settings service and returns the
 * effective account id. If the key does not resolve, it returns 0 with a reason that uses
 * RoleCaption. RoleCaption maps a key back to a caption by comparing it against every family's
 * keys. A second group of prefix rules applies only when FixedAssetService.IsUas2026Chart() is
 * true, so the same code can fall into a different family under a different chart.
 */
using System;

namespace RalveDor.Classes
{
    /// <summary>
    /// Classifies asset accounts into impairment families and supplies the caption for each family.
    /// </summary>
    public static partial class AssetImpairmentFamilies
    {
        /// <summary>
        /// Maps an asset-card's asset account code to its impairment family.
        /// Accepts null/blank (returns PP&amp;E).
        /// </summary>
        public static AssetImpairmentFamily FromAssetAccountCode(string assetAccountCode)
        {
            // Null becomes empty and surrounding whitespace is trimmed. All prefix tests below are
            // ordinal, so they are case- and culture-sensitive by exact character.
            string code = (assetAccountCode ?? string.Empty).Trim();

            // Checks run top to bottom and the first match wins. A code matching an earlier and a
            // later prefix gets the earlier family.
            if (code.StartsWith(Localization2.UiStrings.CAj(), StringComparison.Ordinal))
            {
                return AssetImpairmentFamily.HeldForSale;
            }

            if (code.StartsWith(Localization2.UiStrings.RS(), StringComparison.Ordinal))
            {
                return AssetImpairmentFamily.InvestmentProperty;
            }

            if (code.StartsWith(Localization2.UiStrings.CAL(), StringComparison.Ordinal))
            {
                return AssetImpairmentFamily.RightOfUse;
            }

            if (code.StartsWith(Localization2.UiStrings.CAl(), StringComparison.Ordinal) ||
                code.StartsWith(Localization2.UiStrings.CAB(), StringComparison.Ordinal))
            {
                return AssetImpairmentFamily.Intangible;
            }

            // Chart-specific prefixes are tried only after every general prefix has failed.
            // Biological can be returned only from this branch.
            if (FixedAssetService.IsUas2026Chart())
            {
                if (code.StartsWith(Localization2.UiStrings.CFj(), StringComparison.Ordinal) ||
                    code.StartsWith(Localization2.UiStrings.CFK(), StringComparison.Ordinal))
                {
                    return AssetImpairmentFamily.Biological;
                }
                if (code.StartsWith(Localization2.UiStrings.CFk(), StringComparison.Ordinal))
                {
                    return AssetImpairmentFamily.InvestmentProperty;
                }
                if (code.StartsWith(Localization2.UiStrings.CFL(), StringComparison.Ordinal))
                {
                    return AssetImpairmentFamily.RightOfUse;
                }
                if (code.StartsWith(Localization2.UiStrings.CFl(), StringComparison.Ordinal))
                {
                    return AssetImpairmentFamily.Intangible;
                }
            }

            // Any code that matches no prefix falls back to property, plant and equipment.
            return AssetImpairmentFamily.PropertyPlantEquipment;
        }

        /// <summary>
        /// True when the asset account code belongs to the goodwill account range.
        /// </summary>
        public static bool IsGoodwill(string assetAccountCode)
        {
            // Null and trim handling is the same as in FromAssetAccountCode, but this test is
            // separate from the family rules. A code can be goodwill and still receive whatever
            // family its prefix gives.
            return (assetAccountCode ?? string.Empty).Trim().StartsWith(Localization2.UiStrings.bzx(), StringComparison.Ordinal);
        }

        /// <summary>
        /// UI caption for a resolved family.
        /// </summary>
        public static string Caption(AssetImpairmentFamily family)
        {
            // PropertyPlantEquipment and any unlisted enum value share the default caption.
            switch (family)
            {
                case AssetImpairmentFamily.InvestmentProperty: return Localization2.UiStrings.CFM();
                case AssetImpairmentFamily.RightOfUse: return Localization2.UiStrings.CFm();
                case AssetImpairmentFamily.Intangible: return Localization2.UiStrings.CFN();
                case AssetImpairmentFamily.Biological: return Localization2.UiStrings.CFn();
                case AssetImpairmentFamily.HeldForSale: return Localization2.UiStrings.CFO();
                default: return Localization2.UiStrings.CFo();
            }
        }
    }

    /// <summary>
    /// Posting-role keys for impairment loss, provision and reversal, one set per family.
    /// </summary>
    public static partial class AssetImpairmentRoles
    {
        public static string LossRoleKey(AssetImpairmentFamily family)
        {
            // The default branch supplies the PropertyPlantEquipment key, and also covers any enum
            // value not listed. The two methods below follow the same pattern.
            switch (family)
            {
                case AssetImpairmentFamily.InvestmentProperty: return Localization2.UiStrings.CFP();
                case AssetImpairmentFamily.RightOfUse: return Localization2.UiStrings.CFp();
                case AssetImpairmentFamily.Intangible: return Localization2.UiStrings.CFQ();
                case AssetImpairmentFamily.Biological: return Localization2.UiStrings.CFq();
                case AssetImpairmentFamily.HeldForSale: return Localization2.UiStrings.CFR();
                default: return Localization2.UiStrings.CFr();
            }
        }

        /// <summary>
        /// Provision keys follow the same family order, with property, plant and equipment as the
        /// default.
        /// </summary>
        public static string ProvisionRoleKey(AssetImpairmentFamily family)
        {
            switch (family)
            {
                case AssetImpairmentFamily.InvestmentProperty: return Localization2.UiStrings.CFS();
                case AssetImpairmentFamily.RightOfUse: return Localization2.UiStrings.CFs();
                case AssetImpairmentFamily.Intangible: return Localization2.UiStrings.CFT();
                case AssetImpairmentFamily.Biological: return Localization2.UiStrings.CFt();
                case AssetImpairmentFamily.HeldForSale: return Localization2.UiStrings.CFU();
                default: return Localization2.UiStrings.CFu();
            }
        }

        /// <summary>
        /// Reversal keys follow the same family order, with property, plant and equipment as the
        /// default.
        /// </summary>
        public static string ReversalRoleKey(AssetImpairmentFamily family)
        {
            switch (family)
            {
                case AssetImpairmentFamily.InvestmentProperty: return Localization2.UiStrings.CFV();
                case AssetImpairmentFamily.RightOfUse: return Localization2.UiStrings.CFv();
                case AssetImpairmentFamily.Intangible: return Localization2.UiStrings.CFW();
                case AssetImpairmentFamily.Biological: return Localization2.UiStrings.CFw();
                case AssetImpairmentFamily.HeldForSale: return Localization2.UiStrings.CFX();
                default: return Localization2.UiStrings.CFx();
            }
        }

        /// <summary>
        /// Resolves a role to the single effective account id. When the role is not resolved it
        /// returns 0 and sets <paramref name="failClosedReason"/>.
        /// </summary>
        internal static int ResolvePostingAccount(RalveDor.AppForms.Settings.PostingAccountSettingsService posting, string roleKey, out string failClosedReason)
        {
            // The fixed extra arguments 0, null and false are passed unchanged; their meaning is
            // defined in the settings service.
            RalveDor.AppForms.Settings.PostingAccountSettingsService.PostingRuleResolution resolution =
                posting.GetRuleResolution(roleKey, 0, null, false);

            // A null resolution and an unresolved one are treated the same way: the method fails
            // closed and returns 0.
            if (resolution != null && resolution.IsResolved)
            {
                // The out reason is set on every path, null on success, so callers can test it or
                // the returned id.
                failClosedReason = null;
                return resolution.EffectiveAccountID;
            }

            // The reason wraps the role's caption between two localized fragments. An unknown key
            // shows up as its raw text through RoleCaption's fallback.
            failClosedReason = Localization2.UiStrings.CFY() + RoleCaption(roleKey) + Localization2.UiStrings.CFy();
            return 0;
        }

        /// <summary>Caption for a role key, used inside the fail-closed reason.</summary>
        public static string RoleCaption(string roleKey)
        {
            // Keys are rebuilt through the switch methods on every comparison, and the first equal
            // key wins. If two roles ever returned the same key, the caption listed earlier here
            // would be used.
            if (roleKey == LossRoleKey(AssetImpairmentFamily.PropertyPlantEquipment)) return Localization2.UiStrings.CFZ();
            if (roleKey == ProvisionRoleKey(AssetImpairmentFamily.PropertyPlantEquipment)) return Localization2.UiStrings.CFz();
            if (roleKey == ReversalRoleKey(AssetImpairmentFamily.PropertyPlantEquipment)) return Localization2.UiStrings.CfA();
            if (roleKey == LossRoleKey(AssetImpairmentFamily.RightOfUse)) return Localization2.UiStrings.Cfa();
            if (roleKey == ProvisionRoleKey(AssetImpairmentFamily.RightOfUse)) return Localization2.UiStrings.CfB();
            if (roleKey == ReversalRoleKey(AssetImpairmentFamily.RightOfUse)) return Localization2.UiStrings.Cfb();
            if (roleKey == LossRoleKey(AssetImpairmentFamily.InvestmentProperty)) return Localization2.UiStrings.CfC();
            if (roleKey == ProvisionRoleKey(AssetImpairmentFamily.InvestmentProperty)) return Localization2.UiStrings.Cfc();
            if (roleKey == ReversalRoleKey(AssetImpairmentFamily.InvestmentProperty)) return Localization2.UiStrings.CfD();
            if (roleKey == LossRoleKey(AssetImpairmentFamily.Biological)) return Localization2.UiStrings.Cfd();
            if (roleKey == ProvisionRoleKey(AssetImpairmentFamily.Biological)) return Localization2.UiStrings.CfE();
            if (roleKey == ReversalRoleKey(AssetImpairmentFamily.Biological)) return Localization2.UiStrings.Cfe();
            if (roleKey == LossRoleKey(AssetImpairmentFamily.Intangible)) return Localization2.UiStrings.CfF();
            if (roleKey == ProvisionRoleKey(AssetImpairmentFamily.Intangible)) return Localization2.UiStrings.Cff();
            if (roleKey == ReversalRoleKey(AssetImpairmentFamily.Intangible)) return Localization2.UiStrings.CfG();
            if (roleKey == LossRoleKey(AssetImpairmentFamily.HeldForSale)) return Localization2.UiStrings.Cfg();
            if (roleKey == ProvisionRoleKey(AssetImpairmentFamily.HeldForSale)) return Localization2.UiStrings.CfH();
            if (roleKey == ReversalRoleKey(AssetImpairmentFamily.HeldForSale)) return Localization2.UiStrings.Cfh();
            // One key outside the family sets has its own caption.
            if (roleKey == Localization2.UiStrings.CfI()) return Localization2.UiStrings.Cfi();
            // An unmatched key is returned as its own text, and a null key becomes empty, so the
            // reason string is never built from null.
            return roleKey ?? string.Empty;
        }
    }
}
