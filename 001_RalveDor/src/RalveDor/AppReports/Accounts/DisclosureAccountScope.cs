/*
 * Decides, for a disclosure code, which chart-of-accounts code prefixes belong to it, and checks
 * whether the open company has any active account under those prefixes. PrefixesFor turns a code
 * into a flat list of prefixes. Most codes do this by collecting ChartFamily objects and reading
 * their Prefixes. A few codes return fixed UotMap9_0_4 strings instead. VisibleAccountsProbe.Load
 * reads the active, visible account codes once and keeps their six-character heads in a set.
 * AnyVisibleUnder then tests a prefix list against that set in memory, so one probe can answer
 * many scope checks without going back to the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using Disclosures = RalveDor.AppReports.Common.UasStatementMap.Disclosures;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Maps a disclosure code to chart-of-accounts prefixes and tests
    /// which mapped accounts exist in the open company's database.
    /// </summary>
    public static class DisclosureAccountScope
    {
        /// <summary>Empty when the scope has no account mapping.</summary>
        public static string[] PrefixesFor(string disclosureCode)
        {
            // Null, empty or whitespace codes return an empty array before the switch, so they get
            // the same "no mapping" result as an unknown code.
            if (string.IsNullOrWhiteSpace(disclosureCode))
            {
                return Array.Empty<string>();
            }

            // Each mapped case below only assigns a sequence of families. The shared pipeline
            // after the switch turns them into prefixes. Cases that return directly never reach
            // that pipeline.
            IEnumerable<ChartFamily> families;

            // The code is trimmed and upper-cased with invariant rules before matching. A case
            // label therefore matches only if its constant is itself upper-case text without
            // surrounding spaces.
            switch (disclosureCode.Trim().ToUpperInvariant())
            {
                case UasStatementDisclosureCodes.PropertyPlantAndEquipment:
                    families = Disclosures.PropertyPlantEquipment.Families();
                    break;

                case UasStatementDisclosureCodes.InvestmentProperty:
                case UasStatementDisclosureCodes.InvestmentPropertyDetails:
                    families = Disclosures.InvestmentProperty.Families();
                    break;

                case UasStatementDisclosureCodes.LeasedAssets:
                    families = Disclosures.LeasedAssets.Families();
                    break;

                case UasStatementDisclosureCodes.BiologicalAssets:
                    families = Disclosures.BiologicalAssets.Families();
                    break;

                case UasStatementDisclosureCodes.CapitalExpenditure:
                    // The root family is appended after the line families, so accounts that sit
                    // directly under the capital-expenditure root also count toward this scope.
                    families = Disclosures.CapexLines.Concat(new[] { Disclosures.CapexRoot });
                    break;

                case UasStatementDisclosureCodes.InventoryPossessionOther:
                    // Inventory scope joins three sources in order: the possession line families,
                    // four single families (root, consignment, letters of credit, write-down
                    // allowance), and the fair-value adjustment families.
                    families = Disclosures.InventoryPossessionLines.Concat(
                        new[]
                        {
                            Disclosures.InventoryRoot,
                            Disclosures.InventoryConsignment,
                            Disclosures.InventoryLettersOfCredit,
                            Disclosures.InventoryWriteDownAllowance,
                        }).Concat(Disclosures.InventoryFairValueAdjustments);
                    break;

                // These three receivable codes share one scope, so they always resolve to the same
                // prefix list.
                case UasStatementDisclosureCodes.TradeAndOtherReceivables:
                case UasStatementDisclosureCodes.OtherReceivables:
                case UasStatementDisclosureCodes.GrantsReceivable:
                    families = Disclosures.ReceivableLines.Concat(
                        new[]
                        {
                            Disclosures.ReceivablesRoot,
                            Disclosures.ReceivablesAllowance,
                            Disclosures.ReceivablesRejectedCheques,
                        });
                    break;

                case UasStatementDisclosureCodes.CashAndCashEquivalents:
                    families = Disclosures.CashLines.Concat(
                        new[] { Disclosures.CashRoot, Disclosures.CashFxLossProvision });
                    break;

                case UasStatementDisclosureCodes.Loans:
                    families = Disclosures.LoanLines;
                    break;

                case UasStatementDisclosureCodes.Investment:
                    // Each entry in InvestmentNetLines expands to its own families. These are
                    // flattened into one sequence, and then the associate line families are
                    // appended.
                    families = Disclosures.InvestmentNetLines
                        .SelectMany(f => f.Families())
                        .Concat(Disclosures.InvestmentAssociateLines);
                    break;

                case UasStatementDisclosureCodes.Intangibles:
                    families = Disclosures.IntangibleAssets.Families();
                    break;

                case UasStatementDisclosureCodes.TradeAndOtherPayables:
                case UasStatementDisclosureCodes.TaxesPayable:
                case UasStatementDisclosureCodes.AccruedExpenses:
                    families = Disclosures.PayableLines.Concat(new[] { Disclosures.PayablesRoot });
                    break;

                case UasStatementDisclosureCodes.DividendsDue:
                    families = Disclosures.DividendLines.Concat(new[] { Disclosures.DividendsRoot });
                    break;

                case UasStatementDisclosureCodes.ProvisionAndReserve:
                    families = Disclosures.ProvisionLines.Concat(
                        new[] { Disclosures.ProvisionsRoot });
                    break;

                case UasStatementDisclosureCodes.Salaries:
                    families = Disclosures.SalaryLines.Concat(
                        new[] { Disclosures.SalariesRoot });
                    break;

                case UasStatementDisclosureCodes.GoodsAndSupplies:
                    families = Disclosures.GoodsSupplyLines.Concat(
                        new[] { Disclosures.GoodsSuppliesRoot });
                    break;

                case UasStatementDisclosureCodes.ServiceSupplies:
                    families = Disclosures.ServiceSupplyLines.Concat(
                        new[] { Disclosures.ServiceSuppliesRoot });
                    break;

                case UasStatementDisclosureCodes.OtherUse:
                    families = Disclosures.OtherUseLines;
                    break;

                case UasStatementDisclosureCodes.ActivityRevenue:
                    families = Disclosures.ActivityRevenueLines;
                    break;

                case UasStatementDisclosureCodes.OtherRevenues:
                    families = Disclosures.OtherRevenueLines.Concat(
                        new[] { Disclosures.OtherRevenueTransferRoot });
                    break;

                case UasStatementDisclosureCodes.FinalSettlements:
                    families = Disclosures.ContraDebitLines.Concat(
                        Disclosures.ContraCreditLines);
                    break;

                // These codes map straight to UotMap9_0_4 strings. The array is returned as is and
                // skips the null, blank and duplicate filtering at the end of the method.
                case UasStatementDisclosureCodes.ComprehensiveIncome:
                case UasStatementDisclosureCodes.RetainedEarnings:
                case UasStatementDisclosureCodes.OtherComprehensiveIncome:
                case UasStatementDisclosureCodes.TotalComprehensiveIncome:
                    return new[]
                    {
                        UotMap9_0_4.OperationalSni,
                        UotMap9_0_4.TransactionCapCsr,
                        UotMap9_0_4.Ucsr,
                    };

                case UasStatementDisclosureCodes.RegulatoryAssetsLiabilities:
                    return new[] { UotMap9_0_4.Usdr, UotMap9_0_4.Usdc };

                // Any code not listed maps to no accounts, the same result as blank input.
                default:
                    return Array.Empty<string>();
            }

            // The pipeline works in four steps: null families are dropped, every family's prefixes
            // are flattened, blank prefixes are removed, and duplicates are removed with ordinal,
            // case-sensitive comparison. For example, if two families both list the same prefix,
            // it appears once in the result.
            return families
                .Where(f => f != null)
                .SelectMany(f => f.Prefixes)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>Snapshot of the active ChartOfAccount codes for the open company.</summary>
        public sealed class VisibleAccountsProbe
        {
            /// <summary>
            /// Holds the first PrefixLength characters of each account code, compared case-sensitively.
            /// </summary>
            private readonly HashSet<string> _prefixes;
            /// <summary>
            /// The constructor is private, so every instance comes from Load and holds a set filled
            /// by the database read.
            /// </summary>
            private VisibleAccountsProbe(HashSet<string> prefixes) { _prefixes = prefixes; }

            /// <summary>
            /// Length of the family prefix compared against the loaded account codes.
            /// </summary>
            private const int PrefixLength = 6;

            /// <summary>Returns null if no company DB is open (<see cref="DatabaseAccess.IsDatabaseApplied"/> == false) or on load failure.</summary>
            public static VisibleAccountsProbe Load()
            {
                try
                {
                    // With no company database applied, the method returns null instead of an
                    // empty probe. This lets callers tell "cannot check" apart from "no accounts".
                    if (!DatabaseAccess.IsDatabaseApplied)
                    {
                        return null;
                    }

                    using (var db = new DatabaseAccess())
                    {
                        // The visibility clause is appended directly to the WHERE text. The length
                        // bound is formatted with the invariant culture, so the SQL reads the same
                        // in any locale.
                        var visibilityClause = ChartFamilyService.SqlVisibilityClause(UasStatementLineCatalog.DefaultVisibility);
                        var dt = db.GetData(
                            "SELECT DISTINCT Code FROM ChartOfAccount WHERE IsDeleted=0 AND IsActive=1 AND LENGTH(Code)>=" +
                            PrefixLength.ToString(CultureInfo.InvariantCulture) +
                            visibilityClause +
                            ";");

                        // The set is ordinal, so stored prefixes and lookups must match case
                        // exactly.
                        var set = new HashSet<string>(StringComparer.Ordinal);
                        foreach (DataRow row in dt.Rows)
                        {
                            // Null or DBNull codes become empty strings and are skipped. Other
                            // codes are trimmed before they are stored.
                            var code = (Convert.ToString(row["Code"], CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                            if (code.Length > 0)
                            {
                                // Codes longer than six characters are cut to their first six. For
                                // example, 11010203 and 11010299 both store as 110102. Codes of
                                // six characters or fewer are stored whole.
                                set.Add(code.Length > PrefixLength ? code.Substring(0, PrefixLength) : code);
                            }
                        }

                        return new VisibleAccountsProbe(set);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in opening the database, running the query or reading rows is
                    // logged as a reporting warning. The method then returns null, the same result
                    // as having no database.
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Reporting,
                        "DisclosureAccountScope.Load",
                        null,
                        "VisibilityProbe",
                        "Failed to load visible chart-of-account prefixes.",
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Warning);
                    return null;
                }
            }

            public bool AnyVisibleUnder(IEnumerable<string> prefixes)
            {
                // A null prefix list matches nothing.
                if (prefixes == null)
                {
                    return false;
                }

                foreach (var raw in prefixes)
                {
                    // Each prefix is trimmed. Blank or null entries are skipped, and the search
                    // goes on with the next one.
                    var p = (raw ?? string.Empty).Trim();
                    if (p.Length == 0)
                    {
                        continue;
                    }

                    // For example, prefix 11010203 is looked up as 110102. It matches any
                    // account whose code starts with 110102.
                    if (p.Length >= PrefixLength)
                    {
                        // Long prefixes: exact lookup of the first 6 characters.
                        if (_prefixes.Contains(p.Substring(0, PrefixLength)))
                        {
                            // The method returns at the first hit, so later prefixes are not
                            // examined.
                            return true;
                        }
                        continue;
                    }

                    // Short prefixes: match any code that starts with them.
                    foreach (var code in _prefixes)
                    {
                        // A short prefix is checked against every stored six-character head by
                        // linear scan. For example, "11" matches a stored "110102". The cost grows
                        // with the number of distinct stored heads.
                        if (code.StartsWith(p, StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }

                // Reached when no non-blank prefix matched, and also when the list is empty.
                return false;
            }
        }
    }
}
