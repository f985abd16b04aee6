/*
 * Holds the account-code map of the unified chart: named ChartFamily instances kept in nested
 * static classes, and the seed rules that sort accounts for the cash-flow statement.
 * SqlPrefixCondition turns a list of digit-only code prefixes into one SQL condition string.
 * AllFamilies walks the nested classes by reflection and lists every family reachable from their
 * public static fields, each with a path built from type and field names. CashFlowSeeds builds
 * three fixed rule arrays once, while its static fields initialize, using small factory methods.
 * It then hands out filtered copies per chart standard, so the order of those static field
 * initializers matters.
 */
using System.Linq;

namespace RalveDor.AppClasses.Accounts.Chart;

///-----------------------------------وصف وظيفة الكلاس-----------------------< 
/// اجلب شجرة عائلات حسابات الشارت الموحد
///-----------------------------------------------------------------------</summary>

public static partial class UasChartMap
{
    /// SQL condition matching a column against any of the given code prefixes.
    public static string SqlPrefixCondition(string column, string[] prefixes)
    {
        // An empty prefix list is valid, not an error.
        if (prefixes == null || prefixes.Length == 0) return Localization2.UiStrings.Cwr();

        // Holds one condition string per prefix. The capacity equals the prefix count because each
        // valid prefix adds exactly one entry, and an invalid one throws before any result is
        // returned.
        var condition = new System.Collections.Generic.List<string>(prefixes.Length);
        // Validation and building share one loop, so the first bad prefix aborts the whole call
        // with no partial result. For {"11", "21"} two conditions are built. For {"11", "2a"} the
        // first entry is added, then "2a" fails the digit test and the exception message ends with
        // "2a". An empty string in the array also throws, unlike an empty array, which returns
        // early above.
        foreach (var p in prefixes)
        {
            // Guard against mistyped prefixes (letters would inject SQL).
            if (string.IsNullOrEmpty(p) || !p.All(char.IsDigit))
                throw new System.InvalidOperationException(Localization2.UiStrings.kHh() + p);
            // Each condition is the column text, a fixed string, the prefix digits and a second
            // fixed string, concatenated in that order. Only the prefix is checked, by the digit
            // test just above.
            condition.Add(column + Localization2.UiStrings.kHI() + p + Localization2.UiStrings.eIz());
        }
        // The conditions are joined by one fixed string and wrapped by another pair. One prefix
        // gives a single wrapped condition. Three prefixes give three conditions with two joiners
        // between them, all inside one wrapper. The null or empty case returns a separate fixed
        // string and never reaches this line.
        return Localization2.UiStrings.lf() + string.Join(Localization2.UiStrings.MQ(), condition) + Localization2.UiStrings.EU();
    }

    /// Convenience overload taking the family object directly.
    public static string SqlPrefixCondition(string column, ChartFamily family)
        => SqlPrefixCondition(column, family?.Prefixes);

    /// Every family in the map.
    public static System.Collections.Generic.IEnumerable<
        System.Collections.Generic.KeyValuePair<string, ChartFamily>> AllFamilies()
        => EnumerateFamilies(typeof(UasChartMap));

    /// <summary>
    /// Lazy iterator: nothing is read until the caller enumerates, and every enumeration repeats
    /// the reflection walk. It inspects the nested types of container, never container's own
    /// fields. Fields declared directly on UasChartMap, such as OwnerChartExtensions, are therefore
    /// not visited. The recursive call at the end of the outer loop reaches types nested more
    /// deeply.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<
        System.Collections.Generic.KeyValuePair<string, ChartFamily>> EnumerateFamilies(System.Type container)
    {
        // Both public and non-public nested classes are scanned. The Static and Instance flags
        // play no part in choosing nested types, so Public plus NonPublic is enough to return all
        // of them.
        foreach (var nested in container.GetNestedTypes(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            // Only public static fields are read, so the private seed arrays and constants in
            // CashFlowSeeds are skipped. Nested enums expose their members as public static
            // fields, but those values match none of the cases below and yield nothing.
            // FallbackNames is public, static and enumerable, so the third case iterates it, yet
            // its key-value entries are neither families nor groups.
            foreach (var field in nested.GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                // The path joins only the immediate nested type's name and the field name, with a
                // fixed string between them. Outer type names are not included. Position.Inventory
                // and CashFlow.Inventory still get distinct paths because their declaring types
                // differ.
                string path = nested.Name + Localization2.UiStrings.El() + field.Name;
                // A null target reads a static field. Reading it runs the declaring class's static
                // initializers first if they have not yet run. Walking the map can therefore
                // trigger the construction of the CashFlowSeeds arrays when that class's public
                // field is reached.
                object value = field.GetValue(null);
                // A plain family is yielded once, and continue skips the later checks. A
                // ChartFamily that also implemented IChartFamilyGroup or IEnumerable would be
                // reported only as itself.
                if (value is ChartFamily family)
                { yield return new System.Collections.Generic.KeyValuePair<string, ChartFamily>(path, family); continue; }
                // A group contributes each non-null member returned by Families(). Each member's
                // path is the field path plus a fixed string and a running index.
                if (value is IChartFamilyGroup group)
                {
                    // i advances only when a member is yielded, because the increment sits inside
                    // the yield expression. Members [A, null, B] get suffixes 0 and 1, not 0 and
                    // 2, so the numbering stays gap-free.
                    int i = 0;
                    foreach (var member in group.Families())
                        if (member != null)
                            yield return new System.Collections.Generic.KeyValuePair<string, ChartFamily>(path + Localization2.UiStrings.BCh() + (i++).ToString(System.Globalization.CultureInfo.InvariantCulture), member);
                    // Skips the generic enumerable case, so a group that is also IEnumerable is
                    // expanded only through Families() and never element by element.
                    continue;
                }
                // Any other enumerable is walked element by element. Strings are excluded because
                // a string is itself an IEnumerable of chars and would otherwise be iterated as
                // characters.
                if (value is System.Collections.IEnumerable en && value is not string)
                {
                    // Unlike the group case, this index advances for every element, whatever its
                    // type. Elements [family, null, group] get indices 0, 1 and 2. Index 1 yields
                    // nothing, so gaps keep each entry's original position.
                    int i = 0;
                    foreach (var element in en)
                    {
                        // Each element's path wraps its index between two fixed strings. Group
                        // members inside the collection then append their own member index, giving
                        // two levels of numbering for families reached that way.
                        string each = path + Localization2.UiStrings.Li() + (i++).ToString(System.Globalization.CultureInfo.InvariantCulture) + Localization2.UiStrings.KB();
                        if (element is ChartFamily ef)
                            yield return new System.Collections.Generic.KeyValuePair<string, ChartFamily>(each, ef);
                        else if (element is IChartFamilyGroup eg)
                        {
                            // j restarts at zero for every group element and, like i in the
                            // single-group case, counts only non-null members. Elements that are
                            // neither a ChartFamily nor a group are passed over without error.
                            int j = 0;
                            foreach (var member in eg.Families())
                                if (member != null)
                                    yield return new System.Collections.Generic.KeyValuePair<string, ChartFamily>(each + Localization2.UiStrings.BCh() + (j++).ToString(System.Globalization.CultureInfo.InvariantCulture), member);
                        }
                    }
                }
            }
            // Recursion runs after the current type's fields, so a class's own families come
            // before those of classes nested inside it. Paths from the recursive call start with
            // the inner type's name only.
            foreach (var kv in EnumerateFamilies(nested)) yield return kv;
        }
    }

    /// <summary>
    /// A two-entry list of fixed code strings. As a field of UasChartMap itself, it lies outside
    /// the AllFamilies walk. Its first entry, DiD(), is the code that CashFlow.SameSideNonCash adds
    /// to its second list.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> OwnerChartExtensions
        = new[] { Localization2.UiStrings.DiD(), Localization2.UiStrings.DhG() };

    /// <summary>
    /// Holds the two top-level families, one prefix each. The same prefixes, from bdM() and bdm(),
    /// appear as statement-role seeds with priority 90, the highest priority among the
    /// statement-role rules.
    /// </summary>
    public static class Roots
    {
        public static readonly ChartFamily Expenses = ChartFamily.CreateRequired(Localization2.UiStrings.dnD(), new[] { Localization2.UiStrings.bdM() });
        public static readonly ChartFamily Revenues = ChartFamily.CreateRequired(Localization2.UiStrings.dpu(), new[] { Localization2.UiStrings.bdm() });
    }

    public static partial class Position
    {
        /// <summary>
        /// Most families here are built with CreateRequired from a name and one prefix list. The
        /// others use the five-argument constructor, passing a name, two code lists and two flags
        /// by position; those lists are compared below by their shared entries only.
        /// </summary>
        public static readonly ChartFamily Cash = ChartFamily.CreateRequired(Localization2.UiStrings.dQf(), new[] { Localization2.UiStrings.DeN() });
        /// <summary>
        /// Its two prefixes, from FcX() and Did(), are also the first two entries of
        /// CashFlow.DefaultCashRoots' second list. Each of them has its own Uas2026-only
        /// statement-role seed.
        /// </summary>
        public static readonly ChartFamily PosCashAccounts = ChartFamily.CreateRequired(Messages.MessageTexts.avy(), new[] { Localization2.UiStrings.FcX(), Localization2.UiStrings.Did() });
        public static readonly ChartFamily Inventory = ChartFamily.CreateRequired(Localization2.UiStrings.Dm(), new[] { Localization2.UiStrings.DhI() });
        public static readonly ChartFamily Receivables = ChartFamily.CreateRequired(Localization2.UiStrings.bQQ(), new[] { Localization2.UiStrings.BC() });
        public static readonly ChartFamily Payables = ChartFamily.CreateRequired(Localization2.UiStrings.bQR(), new[] { Localization2.UiStrings.BF() });
        public static readonly ChartFamily Customers = ChartFamily.CreateRequired(Messages.MessageTexts.avZ(), new[] { Localization2.UiStrings.cah() });
        public static readonly ChartFamily Suppliers = ChartFamily.CreateRequired(Messages.MessageTexts.avz(), new[] { Localization2.UiStrings.FzJ() });
        public static readonly ChartFamily EmployeeAdvances = ChartFamily.CreateRequired(Messages.MessageTexts.aWA(), new[] { Localization2.UiStrings.fxf() });
        public static readonly ChartFamily ProjectAdvancesReceived = ChartFamily.CreateRequired(Messages.MessageTexts.aWa(), new[] { Localization2.UiStrings.dlc() });
        /// <summary>
        /// The Home and Dashboard variants share one second list of eleven codes. Home's first list
        /// repeats Dashboard's four entries and adds the codes from bkG() and DhF(). Both of those
        /// also appear in OffBalanceRoots2026's second list and as Uas2026-only default seeds.
        /// </summary>
        public static readonly ChartFamily HomeNonCurrentAssets = new ChartFamily(Messages.MessageTexts.aWB(),
            new[] { Localization2.UiStrings.CAa(), Localization2.UiStrings.CAh(), Localization2.UiStrings.Doo(), Localization2.UiStrings.CAB(), Localization2.UiStrings.bkG(), Localization2.UiStrings.DhF() },
            new[] { Localization2.UiStrings.CAa(), Localization2.UiStrings.CAh(), Localization2.UiStrings.Doo(), Localization2.UiStrings.CAB(), Localization2.UiStrings.CAn(), Localization2.UiStrings.CAP(), Localization2.UiStrings.CAq(), Localization2.UiStrings.CAt(), Localization2.UiStrings.CAs(), Localization2.UiStrings.lLL(), Localization2.UiStrings.lkR() },
            false, false);
        public static readonly ChartFamily DashboardNonCurrentAssets = new ChartFamily(Messages.MessageTexts.aWb(),
            new[] { Localization2.UiStrings.CAa(), Localization2.UiStrings.CAh(), Localization2.UiStrings.Doo(), Localization2.UiStrings.CAB() },
            new[] { Localization2.UiStrings.CAa(), Localization2.UiStrings.CAh(), Localization2.UiStrings.Doo(), Localization2.UiStrings.CAB(), Localization2.UiStrings.CAn(), Localization2.UiStrings.CAP(), Localization2.UiStrings.CAq(), Localization2.UiStrings.CAt(), Localization2.UiStrings.CAs(), Localization2.UiStrings.lLL(), Localization2.UiStrings.lkR() },
            false, false);
        /// <summary>
        /// A one-code first list and a seven-code second list that begins with the same code. Both
        /// flags are false, as for the other position families built through the constructor.
        /// </summary>
        public static readonly ChartFamily CurrentAssets = new ChartFamily(Localization2.UiStrings.dpY(),
            new[] { Localization2.UiStrings.CAJ() },
            new[] { Localization2.UiStrings.CAJ(), Localization2.UiStrings.CAV(), Localization2.UiStrings.lLM(), Localization2.UiStrings.Dqx(), Localization2.UiStrings.lks(), Localization2.UiStrings.Dqs(), Localization2.UiStrings.Dqt() },
            false, false);
        /// <summary>
        /// This family and the two regulatory-deferral families pass an empty first list and true
        /// as the first flag. The debit family takes bkG() and the credit family takes bkg(), both
        /// drawn from the four codes listed here.
        /// </summary>
        public static readonly ChartFamily OffBalanceRoots2026 = new ChartFamily(Messages.MessageTexts.aWC(),
            System.Array.Empty<string>(),
            new[] { Localization2.UiStrings.bkG(), Localization2.UiStrings.DhF(), Localization2.UiStrings.bkg(), Localization2.UiStrings.Dhf() },
            true, false);
        public static readonly ChartFamily RegulatoryDeferralDebit = new ChartFamily(Messages.MessageTexts.aWc(),
            System.Array.Empty<string>(), new[] { Localization2.UiStrings.bkG() }, true, false);
        public static readonly ChartFamily RegulatoryDeferralCredit = new ChartFamily(Messages.MessageTexts.aWD(),
            System.Array.Empty<string>(), new[] { Localization2.UiStrings.bkg() }, true, false);
        /// <summary>
        /// Follows the pattern of the non-current asset pair. Both variants share a six-code second
        /// list, and Home's first list adds the codes from bkg() and Dhf() to Dashboard's two
        /// entries.
        /// </summary>
        public static readonly ChartFamily HomeOtherLiabilities = new ChartFamily(Messages.MessageTexts.aWd(),
            new[] { Localization2.UiStrings.DhP(), Localization2.UiStrings.Dhp(), Localization2.UiStrings.bkg(), Localization2.UiStrings.Dhf() },
            new[] { Localization2.UiStrings.DhP(), Localization2.UiStrings.DRm(), Localization2.UiStrings.DRn(), Localization2.UiStrings.DRo(), Localization2.UiStrings.DRp(), Localization2.UiStrings.DRq() },
            false, false);
        public static readonly ChartFamily DashboardOtherLiabilities = new ChartFamily(Messages.MessageTexts.aWE(),
            new[] { Localization2.UiStrings.DhP(), Localization2.UiStrings.Dhp() },
            new[] { Localization2.UiStrings.DhP(), Localization2.UiStrings.DRm(), Localization2.UiStrings.DRn(), Localization2.UiStrings.DRo(), Localization2.UiStrings.DRp(), Localization2.UiStrings.DRq() },
            false, false);
        /// <summary>
        /// The prefix Doy() reappears in CashFlow.SameSideNonCash, in the first default seed and in
        /// a statement-role seed. The prefix DPa() used by the next line reappears in both
        /// transfer-expense families.
        /// </summary>
        public static readonly ChartFamily CostOfSalesNote = ChartFamily.CreateRequired(Localization2.UiStrings.bQD(), new[] { Localization2.UiStrings.Doy() });
        public static readonly ChartFamily OtherExpensesNote = ChartFamily.CreateRequired(Localization2.UiStrings.bQn(), new[] { Localization2.UiStrings.DPa() });
    }

    /// <summary>
    /// HeldForSale's single code, from CAj(), also appears in the second lists of both investing
    /// classifiers. It has a pair of Uas2026-only investing seeds and a Uas2026-only statement-role
    /// seed.
    /// </summary>
    public static class FixedAssets
    {
        public static readonly ChartFamily HeldForSale = new ChartFamily(Messages.MessageTexts.aWe(),
            System.Array.Empty<string>(), new[] { Localization2.UiStrings.CAj() }, true, false);
    }

    public static partial class CashFlow
    {
        /// <summary>
        /// The second list is exactly the five prefixes of the Uas2026-only statement-role seeds
        /// whose bucket comes from DG(). The first list includes DeN(), the prefix of the
        /// legacy-only statement-role seed in that same bucket.
        /// </summary>
        public static readonly ChartFamily DefaultCashRoots = new ChartFamily(Messages.MessageTexts.aWF(),
            new[] { Localization2.UiStrings.bkG(), Localization2.UiStrings.DeN() },
            new[] { Localization2.UiStrings.FcX(), Localization2.UiStrings.Did(), Localization2.UiStrings.lki(), Localization2.UiStrings.lkj(), Localization2.UiStrings.lkk() },
            true, false);
        /// <summary>
        /// The second list equals the first with DiD() inserted after bar(). DiD() is the first
        /// entry of OwnerChartExtensions.
        /// </summary>
        public static readonly ChartFamily SameSideNonCash = new ChartFamily(Messages.MessageTexts.aWf(),
            new[] { Localization2.UiStrings.Doy(), Localization2.UiStrings.CAE(), Localization2.UiStrings.CAc(), Localization2.UiStrings.Dhp(), Localization2.UiStrings.bar(), Localization2.UiStrings.Dpo(), Localization2.UiStrings.lLO() },
            new[] { Localization2.UiStrings.Doy(), Localization2.UiStrings.CAE(), Localization2.UiStrings.CAc(), Localization2.UiStrings.Dhp(), Localization2.UiStrings.bar(), Localization2.UiStrings.DiD(), Localization2.UiStrings.Dpo(), Localization2.UiStrings.lLO() },
            false, false);
        /// <summary>
        /// Its two prefixes are the ones given Unclassified treatment both in CoreChartSeeds and in
        /// the priority-4 DefaultSeeds group. Both are also keys of FallbackNames.
        /// </summary>
        public static readonly ChartFamily InternalCurrentAccounts = ChartFamily.CreateRequired(Messages.MessageTexts.aWG(), new[] { Localization2.UiStrings.lkd(), Localization2.UiStrings.lLa() });
        /// <summary>
        /// Both lists are the same eight codes in the same order. The first six are the prefixes
        /// that DefaultSeeds loops over to create paired In and Out rules at priority 40.
        /// </summary>
        public static readonly ChartFamily ClassifierActivityRevenue = new ChartFamily(Messages.MessageTexts.aWg(),
            new[] { Localization2.UiStrings.DPb(), Localization2.UiStrings.DPc(), Localization2.UiStrings.DPd(), Localization2.UiStrings.DPe(), Localization2.UiStrings.DPf(), Localization2.UiStrings.DPg(), Localization2.UiStrings.JOm(), Messages.MessageTexts.aWH() },
            new[] { Localization2.UiStrings.DPb(), Localization2.UiStrings.DPc(), Localization2.UiStrings.DPd(), Localization2.UiStrings.DPe(), Localization2.UiStrings.DPf(), Localization2.UiStrings.DPg(), Localization2.UiStrings.JOm(), Messages.MessageTexts.aWH() },
            false, false);
        public static readonly ChartFamily ClassifierTransferRevenue = ChartFamily.CreateRequired(Messages.MessageTexts.aWh(), new[] { Localization2.UiStrings.DPh(), Localization2.UiStrings.Job(), Localization2.UiStrings.Joe() });
        /// <summary>
        /// dfD() is added only to the second list. That prefix also has its own Uas2026-only In and
        /// Out default seeds and a Uas2026-only statement-role seed.
        /// </summary>
        public static readonly ChartFamily OperatingDebtors = new ChartFamily(Messages.MessageTexts.aWI(),
            new[] { Localization2.UiStrings.cah(), Localization2.UiStrings.ixR(), Localization2.UiStrings.DrY(), Localization2.UiStrings.CzL(), Localization2.UiStrings.fxf(), Localization2.UiStrings.lkg() },
            new[] { Localization2.UiStrings.cah(), Localization2.UiStrings.ixR(), Localization2.UiStrings.DrY(), Localization2.UiStrings.CzL(), Localization2.UiStrings.fxf(), Localization2.UiStrings.lkg(), Localization2.UiStrings.dfD() },
            false, false);
        /// <summary>
        /// The financing In and Out classifiers share seven first-list codes. Out adds aS() to both
        /// of its lists, and only In's second list carries aWl(). The investing pair below follows
        /// the same shape and differs only in its last entry, dlf() for In and aV() for Out.
        /// </summary>
        public static readonly ChartFamily ClassifierFinancingIn = new ChartFamily(Messages.MessageTexts.aWi(),
            new[] { Localization2.UiStrings.lkN(), Messages.MessageTexts.aWJ(), Localization2.UiStrings.lkO(), Messages.MessageTexts.aWj(), Messages.MessageTexts.aWK(), Localization2.UiStrings.DpQ(), Localization2.UiStrings.Dpq() },
            new[] { Localization2.UiStrings.lkN(), Messages.MessageTexts.aWJ(), Localization2.UiStrings.lkO(), Localization2.UiStrings.DhK(), Messages.MessageTexts.aWk(), Messages.MessageTexts.aWj(), Messages.MessageTexts.aWL(), Localization2.UiStrings.KyW(), Messages.MessageTexts.aWl(), Localization2.UiStrings.DpQ(), Localization2.UiStrings.Dpq() },
            false, false);
        /// <summary>
        /// The second list is the first plus five codes: CAl(), CAM(), CAj(), dlF() and aWm(). Each
        /// of these five has one or more Uas2026-only default seeds.
        /// </summary>
        public static readonly ChartFamily ClassifierInvestingIn = new ChartFamily(Messages.MessageTexts.aWM(),
            new[] { Localization2.UiStrings.CAk(), Localization2.UiStrings.RS(), Localization2.UiStrings.CFj(), Localization2.UiStrings.lkl(), Localization2.UiStrings.dlE(), Localization2.UiStrings.lKq(), Localization2.UiStrings.CFk(), Localization2.UiStrings.CFL(), Localization2.UiStrings.CFK(), Localization2.UiStrings.lKR(), Localization2.UiStrings.CFl(), Localization2.UiStrings.lKr(), Localization2.UiStrings.CAB(), Localization2.UiStrings.lkM(), Localization2.UiStrings.dle(), Localization2.UiStrings.caG(), Localization2.UiStrings.dlf() },
            new[] { Localization2.UiStrings.CAk(), Localization2.UiStrings.RS(), Localization2.UiStrings.CFj(), Localization2.UiStrings.CAl(), Localization2.UiStrings.CAM(), Localization2.UiStrings.lkl(), Localization2.UiStrings.dlE(), Localization2.UiStrings.lKq(), Localization2.UiStrings.CFk(), Localization2.UiStrings.CFL(), Localization2.UiStrings.CFK(), Localization2.UiStrings.lKR(), Localization2.UiStrings.CFl(), Localization2.UiStrings.lKr(), Localization2.UiStrings.CAj(), Localization2.UiStrings.dlF(), Messages.MessageTexts.aWm(), Localization2.UiStrings.CAB(), Localization2.UiStrings.lkM(), Localization2.UiStrings.dle(), Localization2.UiStrings.caG(), Localization2.UiStrings.dlf() },
            false, false);
        /// <summary>
        /// Built by the same call as Position.Inventory, but it is a separate instance. AllFamilies
        /// lists the two under different paths.
        /// </summary>
        public static readonly ChartFamily Inventory = ChartFamily.CreateRequired(Localization2.UiStrings.Dm(), new[] { Localization2.UiStrings.DhI() });
        public static readonly ChartFamily LettersOfCredit = ChartFamily.CreateRequired(Messages.MessageTexts.aWN(), new[] { Localization2.UiStrings.lka() });
        public static readonly ChartFamily OperatingUses = ChartFamily.CreateRequired(Messages.MessageTexts.aWn(), new[] { Localization2.UiStrings.cYi(), Localization2.UiStrings.cYK(), Localization2.UiStrings.DoW(), Localization2.UiStrings.cYJ(), Localization2.UiStrings.Dox() });
        /// <summary>
        /// lJu() appears only in the first list and aWp() only in the second. TransferExpenses
        /// below repeats these lists without lJu() and ekd().
        /// </summary>
        public static readonly ChartFamily ClassifierTransferExpenses = new ChartFamily(Messages.MessageTexts.aWO(),
            new[] { Localization2.UiStrings.lJu(), Localization2.UiStrings.lJR(), Messages.MessageTexts.aWo(), Localization2.UiStrings.ekd(), Messages.MessageTexts.aWP(), Localization2.UiStrings.DPa() },
            new[] { Localization2.UiStrings.lJR(), Messages.MessageTexts.aWo(), Localization2.UiStrings.ekd(), Messages.MessageTexts.aWP(), Messages.MessageTexts.aWp(), Localization2.UiStrings.DPa() },
            false, false);
        public static readonly ChartFamily TaxesPaid = ChartFamily.CreateRequired(Localization2.UiStrings.dw(), new[] { Localization2.UiStrings.ekd() });
        /// <summary>
        /// The first and second lists are identical. Their ten codes are the prefixes, after BF(),
        /// of the priority-43 Out group in DefaultSeeds.
        /// </summary>
        public static readonly ChartFamily ClassifierOperatingCreditors = new ChartFamily(Messages.MessageTexts.aWQ(),
            new[] { Localization2.UiStrings.FzJ(), Localization2.UiStrings.ixr(), Localization2.UiStrings.dlc(), Localization2.UiStrings.lLc(), Localization2.UiStrings.lLd(), Localization2.UiStrings.Kyy(), Localization2.UiStrings.Fag(), Messages.MessageTexts.aWq(), Messages.MessageTexts.aUx(), Messages.MessageTexts.aUX() },
            new[] { Localization2.UiStrings.FzJ(), Localization2.UiStrings.ixr(), Localization2.UiStrings.dlc(), Localization2.UiStrings.lLc(), Localization2.UiStrings.lLd(), Localization2.UiStrings.Kyy(), Localization2.UiStrings.Fag(), Messages.MessageTexts.aWq(), Messages.MessageTexts.aUx(), Messages.MessageTexts.aUX() },
            false, false);
        public static readonly ChartFamily ClassifierFinancingOut = new ChartFamily(Messages.MessageTexts.aWR(),
            new[] { Localization2.UiStrings.lkN(), Messages.MessageTexts.aWJ(), Localization2.UiStrings.lkO(), Messages.MessageTexts.aWj(), Messages.MessageTexts.aWK(), Localization2.UiStrings.DpQ(), Localization2.UiStrings.Dpq(), Localization2.UiStrings.aS() },
            new[] { Localization2.UiStrings.lkN(), Messages.MessageTexts.aWJ(), Localization2.UiStrings.lkO(), Localization2.UiStrings.DhK(), Messages.MessageTexts.aWk(), Messages.MessageTexts.aWj(), Messages.MessageTexts.aWL(), Localization2.UiStrings.KyW(), Localization2.UiStrings.DpQ(), Localization2.UiStrings.Dpq(), Localization2.UiStrings.aS() },
            false, false);
        public static readonly ChartFamily ClassifierInvestingOut = new ChartFamily(Messages.MessageTexts.aWr(),
            new[] { Localization2.UiStrings.CAk(), Localization2.UiStrings.RS(), Localization2.UiStrings.CFj(), Localization2.UiStrings.lkl(), Localization2.UiStrings.dlE(), Localization2.UiStrings.lKq(), Localization2.UiStrings.CFk(), Localization2.UiStrings.CFL(), Localization2.UiStrings.CFK(), Localization2.UiStrings.lKR(), Localization2.UiStrings.CFl(), Localization2.UiStrings.lKr(), Localization2.UiStrings.CAB(), Localization2.UiStrings.lkM(), Localization2.UiStrings.dle(), Localization2.UiStrings.caG(), Localization2.UiStrings.aV() },
            new[] { Localization2.UiStrings.CAk(), Localization2.UiStrings.RS(), Localization2.UiStrings.CFj(), Localization2.UiStrings.CAl(), Localization2.UiStrings.CAM(), Localization2.UiStrings.lkl(), Localization2.UiStrings.dlE(), Localization2.UiStrings.lKq(), Localization2.UiStrings.CFk(), Localization2.UiStrings.CFL(), Localization2.UiStrings.CFK(), Localization2.UiStrings.lKR(), Localization2.UiStrings.CFl(), Localization2.UiStrings.lKr(), Localization2.UiStrings.CAj(), Localization2.UiStrings.dlF(), Messages.MessageTexts.aWm(), Localization2.UiStrings.CAB(), Localization2.UiStrings.lkM(), Localization2.UiStrings.dle(), Localization2.UiStrings.caG(), Localization2.UiStrings.aV() },
            false, false);
        /// <summary>
        /// The second list adds aWl(), which has Uas2026-only In and Out default seeds in section
        /// 3.
        /// </summary>
        public static readonly ChartFamily Grants = new ChartFamily(Localization2.UiStrings.dMo(),
            new[] { Localization2.UiStrings.llg() },
            new[] { Localization2.UiStrings.llg(), Messages.MessageTexts.aWl() },
            false, false);
        public static readonly ChartFamily EquityInstruments = ChartFamily.CreateRequired(Messages.MessageTexts.aWS(), new[] { Localization2.UiStrings.DpQ(), Localization2.UiStrings.Dhk(), Localization2.UiStrings.Dpq() });
        /// <summary>
        /// The first list holds five codes and the second nine. The extra four in the second list,
        /// DhK(), aWk(), aWL() and KyW(), also belong to the financing classifiers' second lists.
        /// </summary>
        public static readonly ChartFamily LoansAndLeases = new ChartFamily(Localization2.UiStrings.di(),
            new[] { Messages.MessageTexts.aWj(), Messages.MessageTexts.aWs(), Localization2.UiStrings.lkN(), Localization2.UiStrings.lkO(), Messages.MessageTexts.aWK() },
            new[] { Localization2.UiStrings.DhK(), Messages.MessageTexts.aWk(), Messages.MessageTexts.aWj(), Messages.MessageTexts.aWL(), Messages.MessageTexts.aWs(), Localization2.UiStrings.lkN(), Messages.MessageTexts.aWJ(), Localization2.UiStrings.lkO(), Localization2.UiStrings.KyW() },
            false, false);
        public static readonly ChartFamily PropertyPlantEquipment = ChartFamily.CreateRequired(Localization2.UiStrings.aSb(), new[] { Localization2.UiStrings.CAk() });
        public static readonly ChartFamily InvestmentProperty = new ChartFamily(Localization2.UiStrings.aRC(),
            new[] { Localization2.UiStrings.RS() }, new[] { Localization2.UiStrings.RS() }, false, false);
        public static readonly ChartFamily BiologicalAssets = new ChartFamily(Localization2.UiStrings.Gkv(),
            new[] { Localization2.UiStrings.CFj() }, new[] { Localization2.UiStrings.CFj() }, false, false);
        /// <summary>
        /// Its two codes appear in the investing classifiers. Each also has In and Out default
        /// seeds at priority 25 in section 2.
        /// </summary>
        public static readonly ChartFamily LoansGranted = new ChartFamily(Localization2.UiStrings.dNb(),
            new[] { Localization2.UiStrings.lkl(), Localization2.UiStrings.lkM() },
            new[] { Localization2.UiStrings.lkl(), Localization2.UiStrings.lkM() },
            false, false);
        /// <summary>
        /// dlF() appears only in the second list. It is one of the prefixes given Uas2026-only
        /// investing seeds.
        /// </summary>
        public static readonly ChartFamily Investments = new ChartFamily(Messages.MessageTexts.aWT(),
            new[] { Localization2.UiStrings.dlE(), Localization2.UiStrings.dle() },
            new[] { Localization2.UiStrings.dlE(), Localization2.UiStrings.dle(), Localization2.UiStrings.dlF() },
            false, false);
        public static readonly ChartFamily InvestmentReturns = new ChartFamily(Localization2.UiStrings.dMg(),
            new[] { Localization2.UiStrings.JOV(), Localization2.UiStrings.JOu(), Localization2.UiStrings.JOm() },
            new[] { Localization2.UiStrings.JOV(), Localization2.UiStrings.JOu(), Localization2.UiStrings.JOm() },
            false, false);
        public static readonly ChartFamily CapitalGains = ChartFamily.CreateRequired(Localization2.UiStrings.dMH(), new[] { Localization2.UiStrings.dlf() });
        public static readonly ChartFamily CapitalExpenditureIn = new ChartFamily(Messages.MessageTexts.aWt(),
            new[] { Localization2.UiStrings.lKq(), Localization2.UiStrings.CFk(), Localization2.UiStrings.CFL(), Localization2.UiStrings.CFK(), Localization2.UiStrings.lKR(), Localization2.UiStrings.CFl(), Localization2.UiStrings.lKr(), Localization2.UiStrings.CAh() },
            new[] { Localization2.UiStrings.lKq(), Localization2.UiStrings.CFk(), Localization2.UiStrings.CFL(), Localization2.UiStrings.CFK(), Localization2.UiStrings.lKR(), Localization2.UiStrings.CFl(), Localization2.UiStrings.lKr(), Localization2.UiStrings.CAh() },
            false, false);
        public static readonly ChartFamily NonCurrentDebtors = ChartFamily.CreateRequired(Localization2.UiStrings.dMI(), new[] { Localization2.UiStrings.caG() });
        /// <summary>
        /// Of the eight prefixes, the first six match ClassifierActivityRevenue. The last two,
        /// JOI() and JON(), differ from that family's final two entries.
        /// </summary>
        public static readonly ChartFamily ActivityRevenue = ChartFamily.CreateRequired(Localization2.UiStrings.CrY(), new[] { Localization2.UiStrings.DPb(), Localization2.UiStrings.DPc(), Localization2.UiStrings.DPd(), Localization2.UiStrings.DPe(), Localization2.UiStrings.DPf(), Localization2.UiStrings.DPg(), Localization2.UiStrings.JOI(), Localization2.UiStrings.JON() });
        public static readonly ChartFamily TransferRevenueRoot = ChartFamily.CreateRequired(Localization2.UiStrings.DPI(), new[] { Localization2.UiStrings.DPh() });
        /// <summary>
        /// This is the only family here that passes true for both flags. Its first list holds one
        /// code, from aWu(), that its second list leaves out.
        /// </summary>
        public static readonly ChartFamily TransferRevenueExclusions = new ChartFamily(Messages.MessageTexts.aWU(),
            new[] { Localization2.UiStrings.llg(), Localization2.UiStrings.lLO(), Messages.MessageTexts.aWu() },
            new[] { Localization2.UiStrings.llg(), Localization2.UiStrings.lLO() },
            true, true);
        /// <summary>
        /// These five prefixes are the first five codes of ClassifierOperatingCreditors.
        /// </summary>
        public static readonly ChartFamily TradeCreditors = ChartFamily.CreateRequired(Messages.MessageTexts.aWV(), new[] { Localization2.UiStrings.FzJ(), Localization2.UiStrings.ixr(), Localization2.UiStrings.dlc(), Localization2.UiStrings.lLc(), Localization2.UiStrings.lLd() });
        public static readonly ChartFamily CentralUnitContribution = new ChartFamily(Messages.MessageTexts.aWv(),
            new[] { Localization2.UiStrings.lJu() }, new[] { Localization2.UiStrings.lJu() }, false, false);
        public static readonly ChartFamily DividendsPayable = ChartFamily.CreateRequired(Localization2.UiStrings.Gkw(), new[] { Localization2.UiStrings.aS() });
        /// <summary>
        /// aV() is also the last code of ClassifierInvestingOut. It is the prefix of the exact-code
        /// Out default seed in section 2.
        /// </summary>
        public static readonly ChartFamily NonCurrentCreditors = ChartFamily.CreateRequired(Localization2.UiStrings.dMj(), new[] { Localization2.UiStrings.aV() });
        /// <summary>
        /// The first list matches the capital-expenditure-in codes with CAk(), RS() and CFj()
        /// placed in front. The second list inserts CAl() and CAM() after those three.
        /// </summary>
        public static readonly ChartFamily CapitalExpenditureOut = new ChartFamily(Messages.MessageTexts.aWW(),
            new[] { Localization2.UiStrings.CAk(), Localization2.UiStrings.RS(), Localization2.UiStrings.CFj(), Localization2.UiStrings.lKq(), Localization2.UiStrings.CFk(), Localization2.UiStrings.CFL(), Localization2.UiStrings.CFK(), Localization2.UiStrings.lKR(), Localization2.UiStrings.CFl(), Localization2.UiStrings.lKr(), Localization2.UiStrings.CAh() },
            new[] { Localization2.UiStrings.CAk(), Localization2.UiStrings.RS(), Localization2.UiStrings.CFj(), Localization2.UiStrings.CAl(), Localization2.UiStrings.CAM(), Localization2.UiStrings.lKq(), Localization2.UiStrings.CFk(), Localization2.UiStrings.CFL(), Localization2.UiStrings.CFK(), Localization2.UiStrings.lKR(), Localization2.UiStrings.CFl(), Localization2.UiStrings.lKr(), Localization2.UiStrings.CAh() },
            false, false);
        public static readonly ChartFamily CapitalLosses = ChartFamily.CreateRequired(Localization2.UiStrings.dML(), new[] { Localization2.UiStrings.IkB() });
        public static readonly ChartFamily TransferExpenses = new ChartFamily(Messages.MessageTexts.aWw(),
            new[] { Localization2.UiStrings.lJR(), Messages.MessageTexts.aWo(), Messages.MessageTexts.aWP(), Localization2.UiStrings.DPa() },
            new[] { Localization2.UiStrings.lJR(), Messages.MessageTexts.aWo(), Messages.MessageTexts.aWP(), Messages.MessageTexts.aWp(), Localization2.UiStrings.DPa() },
            false, false);
    }

    /// Cash-flow classification rule.
    public sealed class CashFlowSeedSpec
    {
        /// <summary>
        /// Setters are internal, so specs are filled only inside this assembly. In this class each
        /// factory method sets its own subset of properties and leaves the rest at null, zero or
        /// false.
        /// </summary>
        public string RuleCode { get; internal set; }
        public string RuleName { get; internal set; }
        /// <summary>
        /// Set only by DefaultPrefixes, which leaves RuleName null. All the other factories set
        /// RuleName and leave this null, so each spec carries exactly one of the two.
        /// </summary>
        public string NameFamilyLabel { get; internal set; }
        public int Priority { get; internal set; }
        /// <summary>
        /// All factories set Match explicitly. SeedMatch has no member with value 0, so a spec
        /// created without setting it would hold an unnamed value.
        /// </summary>
        public SeedMatch Match { get; internal set; }
        /// <summary>
        /// Null on the two NameContains core rules, which match by AccountNamePattern instead. Only
        /// Core can set that pattern.
        /// </summary>
        public string AccountCode { get; internal set; }
        public string AccountNamePattern { get; internal set; }
        /// <summary>
        /// The statement-role factory fixes Any. The other factories take the direction as an
        /// argument.
        /// </summary>
        public SeedDirection Direction { get; internal set; }
        public SeedTreatment Treatment { get; internal set; }
        /// <summary>
        /// Stays null on every non-cash and unclassified seed and on every statement-role seed.
        /// Include rules from Core and the default factories always carry 1, 2 or 3.
        /// </summary>
        public int? Section { get; internal set; }
        public string Bucket { get; internal set; }
        public string Notes { get; internal set; }
        /// <summary>
        /// Set only through DefaultPrefixes. Only two groups pass a value, the priority-5 non-cash
        /// group and the priority-4 unclassified group, and FallbackNames has a key for every
        /// prefix of those two groups.
        /// </summary>
        public string NotesAccountNamePrefix { get; internal set; }
        /// <summary>
        /// The statement-role factory always sets this to fH(). DefaultPrefix sets it only when
        /// asked, which in DefaultSeeds happens just for the first four rules, and those also pass
        /// a document type.
        /// </summary>
        public string SourceModule { get; internal set; }
        public string SourceDocType { get; internal set; }
        /// <summary>
        /// FilterSeeds drops specs with this flag under ChartStandard.Uas2026 and keeps them for
        /// every other standard.
        /// </summary>
        public bool LegacyOnly { get; internal set; }
        /// <summary>
        /// The reverse of LegacyOnly: these specs are kept only for Uas2026. A spec with neither
        /// flag survives every standard, and the factories here never set both flags on one spec.
        /// </summary>
        public bool Uas2026Only { get; internal set; }
    }

    /// Cash-flow classification rule seeds.
    public static class CashFlowSeeds
    {
        private const string StatementRoleModule = "StatementRole";
        private const string RoleNonCashOtherBucket = "ROLE_NONCASH_OTHER";

        /// <summary>
        /// Statement-role seeds always match by prefix in any direction with Include treatment.
        /// Section, AccountNamePattern and SourceDocType stay null. Both flags default to false, so
        /// a rule applies under every standard unless the caller sets one of them.
        /// </summary>
        private static CashFlowSeedSpec StatementRole(
            string ruleCode, string prefix, string bucket, int priority,
            string ruleName, string notes, bool legacyOnly = false, bool uas2026Only = false)
            => new()
            {
                RuleCode = ruleCode,
                RuleName = ruleName,
                Priority = priority,
                Match = SeedMatch.Prefix,
                AccountCode = prefix,
                Direction = SeedDirection.Any,
                Treatment = SeedTreatment.Include,
                SourceModule = Localization2.UiStrings.fH(),
                Bucket = bucket,
                Notes = notes,
                LegacyOnly = legacyOnly,
                Uas2026Only = uas2026Only,
            };

        /// <summary>
        /// The only factory that takes a match kind and a name pattern. It has no Uas2026Only
        /// parameter, so each core rule is either common to all standards or legacy-only, and
        /// SourceModule stays null.
        /// </summary>
        private static CashFlowSeedSpec Core(string ruleCode, string ruleName, int priority,
            SeedMatch match, string accountCode, string accountNamePattern,
            SeedDirection direction, SeedTreatment treatment, int? section, string bucket, string notes, bool legacyOnly = false)
            => new()
            {
                RuleCode = ruleCode,
                RuleName = ruleName,
                Priority = priority,
                Match = match,
                AccountCode = accountCode,
                AccountNamePattern = accountNamePattern,
                Direction = direction,
                Treatment = treatment,
                Section = section,
                Bucket = bucket,
                Notes = notes,
                LegacyOnly = legacyOnly,
            };

        /// <summary>
        /// Prefix match with a caller-chosen direction, treatment, section and bucket. The optional
        /// source module, document type and standard flags are passed by name in DefaultSeeds, so
        /// leaving them off keeps the rule common to all standards.
        /// </summary>
        private static CashFlowSeedSpec DefaultPrefix(string ruleCode, string ruleName, int priority, string prefix,
            SeedDirection direction, SeedTreatment treatment, int? section, string bucket, string notes,
            string sourceModule = null, string sourceDocType = null, bool legacyOnly = false, bool uas2026Only = false)
            => new()
            {
                Uas2026Only = uas2026Only,
                RuleCode = ruleCode,
                RuleName = ruleName,
                Priority = priority,
                Match = SeedMatch.Prefix,
                AccountCode = prefix,
                Direction = direction,
                Treatment = treatment,
                Section = section,
                Bucket = bucket,
                Notes = notes,
                SourceModule = sourceModule,
                SourceDocType = sourceDocType,
                LegacyOnly = legacyOnly,
            };

        /// <summary>
        /// Builds an exact-code rule. AccountCode holds a whole code rather than a leading part,
        /// while every other field follows the same layout as DefaultPrefix except the source
        /// fields, which stay null.
        /// </summary>
        private static CashFlowSeedSpec DefaultExact(string ruleCode, string ruleName, int priority, string code,
            SeedDirection direction, SeedTreatment treatment, int? section, string bucket, string notes,
            bool legacyOnly = false, bool uas2026Only = false)
            => new()
            {
                Uas2026Only = uas2026Only,
                RuleCode = ruleCode,
                RuleName = ruleName,
                Priority = priority,
                Match = SeedMatch.ExactCode,
                AccountCode = code,
                Direction = direction,
                Treatment = treatment,
                Section = section,
                Bucket = bucket,
                Notes = notes,
                LegacyOnly = legacyOnly,
            };

        /// <summary>
        /// The form without a legacy list. It passes an empty array, so every spec it yields has
        /// LegacyOnly false. Overload resolution picks this form when every argument after
        /// notesAccountNamePrefix is a single string.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CashFlowSeedSpec> DefaultPrefixes(
            string codePrefix, string familyLabel, int priority,
            SeedDirection direction, SeedTreatment treatment, int? section,
            string bucket, string notes, string notesAccountNamePrefix, params string[] prefixes)
            => DefaultPrefixes(codePrefix, familyLabel, priority, direction, treatment, section,
                               bucket, notes, notesAccountNamePrefix, System.Array.Empty<string>(), prefixes);

        /// <summary>
        /// The form with a legacy list. Calls that pass a string array right after
        /// notesAccountNamePrefix, followed by strings, resolve here, with the array taken as
        /// legacyOnlyPrefixes.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CashFlowSeedSpec> DefaultPrefixes(
            string codePrefix, string familyLabel, int priority,
            SeedDirection direction, SeedTreatment treatment, int? section,
            string bucket, string notes, string notesAccountNamePrefix,
            string[] legacyOnlyPrefixes, params string[] prefixes)
        {
            // Yields one spec per prefix, lazily. RuleCode concatenates the code prefix and the
            // account prefix, so code prefix P with prefixes 12 and 34 yields rules P12 and P34.
            // LegacyOnly is set when Array.IndexOf finds an equal string in legacyOnlyPrefixes,
            // which is an exact, case-sensitive match.
            foreach (var prefix in prefixes)
                yield return new CashFlowSeedSpec
                {
                    RuleCode = codePrefix + prefix,
                    NameFamilyLabel = familyLabel,
                    Priority = priority,
                    Match = SeedMatch.Prefix,
                    AccountCode = prefix,
                    Direction = direction,
                    Treatment = treatment,
                    Section = section,
                    Bucket = bucket,
                    Notes = notes,
                    NotesAccountNamePrefix = notesAccountNamePrefix,
                    LegacyOnly = System.Array.IndexOf(legacyOnlyPrefixes, prefix) >= 0,
                };
        }

        /// <summary>
        /// Yields the default rules in a fixed order. It runs once, when DefaultSeedsAll is
        /// initialized, so this order becomes the array order that DefaultRules filters. The
        /// leading non-cash rules leave both section and bucket null.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CashFlowSeedSpec> DefaultSeeds()
        {
            // Only these first four rules pass a source module and document type, all with the
            // same module from ff(). The three rules on prefix DhI() differ by direction (In, Out,
            // Any) and by document type.
            yield return DefaultPrefix(Messages.MessageTexts.Blx(), Messages.MessageTexts.BlY(), 7, Localization2.UiStrings.Doy(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.Bly(), Localization2.UiStrings.ff(), Localization2.UiStrings.fK());
            yield return DefaultPrefix(Messages.MessageTexts.BlZ(), Messages.MessageTexts.Blz(), 7, Localization2.UiStrings.DhI(),
                SeedDirection.In, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMA(), Localization2.UiStrings.ff(), Localization2.UiStrings.fK());
            yield return DefaultPrefix(Messages.MessageTexts.BMa(), Messages.MessageTexts.BMB(), 7, Localization2.UiStrings.DhI(),
                SeedDirection.Out, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMb(), Localization2.UiStrings.ff(), Localization2.UiStrings.fk());
            yield return DefaultPrefix(Messages.MessageTexts.BMC(), Messages.MessageTexts.BMc(), 7, Localization2.UiStrings.DhI(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMD(), Localization2.UiStrings.ff(), Localization2.UiStrings.fo());
            yield return DefaultPrefix(Messages.MessageTexts.BMd(), Messages.MessageTexts.BME(), 5, Localization2.UiStrings.Doy(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMe());
            yield return DefaultPrefix(Messages.MessageTexts.BMF(), Messages.MessageTexts.BMf(), 5, Localization2.UiStrings.CAE(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMG());

            // Eight non-cash prefixes share priority 5, and only Dhf() is listed as legacy-only.
            // Under Uas2026 that spec is dropped and the separate Uas2026-only Dhf() rule just
            // below takes its place. Under other standards that later rule is dropped, so each
            // standard keeps exactly one Dhf() non-cash default rule.
            foreach (var seed in DefaultPrefixes(Messages.MessageTexts.BMg(), Localization2.UiStrings.Gb(), 5,
                SeedDirection.Any, SeedTreatment.NonCash, null, null, null, Messages.MessageTexts.BMH(),
                new[] { Localization2.UiStrings.Dhf() },
                Localization2.UiStrings.CAc(), Localization2.UiStrings.Dhp(), Localization2.UiStrings.bkg(), Localization2.UiStrings.Dhf(),
                Localization2.UiStrings.Dic(), Localization2.UiStrings.bar(), Localization2.UiStrings.Dpo(), Localization2.UiStrings.lLO()))
                yield return seed;

            // Together with the next two rules, this adds Uas2026-only non-cash coverage for
            // Dhf(), bkG() and DhF(). Of these three prefixes, only Dhf() also appears in the
            // group above.
            yield return DefaultPrefix(Messages.MessageTexts.BMh(), Messages.MessageTexts.BMI(), 5, Localization2.UiStrings.Dhf(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMi(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BMJ(), Messages.MessageTexts.BMj(), 5, Localization2.UiStrings.bkG(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMK(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BMk(), Messages.MessageTexts.BML(), 5, Localization2.UiStrings.DhF(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMl(), uas2026Only: true);
            // Exact-code non-cash rules: the first two, at priority 4, apply under every standard.
            // The next four, at priority 5, are Uas2026-only, and three of them share the notes
            // text from BMr().
            yield return DefaultExact(Messages.MessageTexts.BMM(), Messages.MessageTexts.BMm(), 4, Messages.MessageTexts.BMN(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMn());
            yield return DefaultExact(Messages.MessageTexts.BMO(), Messages.MessageTexts.BMo(), 4, Messages.MessageTexts.BMP(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMp());
            yield return DefaultExact(Messages.MessageTexts.BMQ(), Messages.MessageTexts.BMq(), 5, Messages.MessageTexts.BMR(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMr(), uas2026Only: true);
            yield return DefaultExact(Messages.MessageTexts.BMS(), Messages.MessageTexts.BMs(), 5, Messages.MessageTexts.BMT(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMr(), uas2026Only: true);
            yield return DefaultExact(Messages.MessageTexts.BMt(), Messages.MessageTexts.BMU(), 5, Messages.MessageTexts.BMu(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMr(), uas2026Only: true);
            yield return DefaultExact(Messages.MessageTexts.BMV(), Messages.MessageTexts.BMv(), 5, Localization2.UiStrings.lJr(),
                SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.BMW(), uas2026Only: true);

            // Priority-4 Unclassified rules for the two internal current-account prefixes. They
            // carry a bucket from Eg() but no section, and they are the only unclassified rules
            // outside CoreChartSeeds.
            foreach (var seed in DefaultPrefixes(Messages.MessageTexts.BMw(), Messages.MessageTexts.BMX(), 4,
                SeedDirection.Any, SeedTreatment.Unclassified, null, Localization2.UiStrings.Eg(), null, Messages.MessageTexts.BMx(),
                Localization2.UiStrings.lkd(), Localization2.UiStrings.lLa()))
                yield return seed;

            // For each of six revenue prefixes this yields an In rule and then an Out rule, both
            // at priority 40 and section 1, with different buckets and notes. Each DefaultPrefixes
            // call gets a single prefix, giving twelve rules in prefix order.
            foreach (var prefix in new[] { Localization2.UiStrings.DPb(), Localization2.UiStrings.DPc(), Localization2.UiStrings.DPd(),
                                           Localization2.UiStrings.DPe(), Localization2.UiStrings.DPf(), Localization2.UiStrings.DPg() })
            {
                foreach (var seed in DefaultPrefixes(Messages.MessageTexts.BMY(), Messages.MessageTexts.BMy(), 40,
                    SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BI(), Localization2.UiStrings.dk(), null, prefix))
                    yield return seed;
                foreach (var seed in DefaultPrefixes(Messages.MessageTexts.BMZ(), Messages.MessageTexts.BMz(), 40,
                    SeedDirection.Out, SeedTreatment.Include, 1, Localization2.UiStrings.Bh(), Messages.MessageTexts.BmA(), null, prefix))
                    yield return seed;
            }

            // Two exact-code In rules at priority 20, both in section 1 with the same bucket. The
            // first reuses its rule name as notes.
            yield return DefaultExact(Messages.MessageTexts.Bma(), Messages.MessageTexts.BmB(), 20, Localization2.UiStrings.JOm(),
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BI(), Messages.MessageTexts.BmB());
            yield return DefaultExact(Messages.MessageTexts.Bmb(), Messages.MessageTexts.BmC(), 20, Messages.MessageTexts.aWH(),
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BI(), Messages.MessageTexts.Bmc());
            // Prefix rule for DPh() at priority 50, the highest priority in the default seeds. The
            // following rule, for Joe(), uses priority 21 with the same bucket.
            yield return DefaultPrefix(Messages.MessageTexts.BmD(), Localization2.UiStrings.dm(), 50, Localization2.UiStrings.DPh(),
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BJ(), Localization2.UiStrings.dm());
            yield return DefaultPrefix(Messages.MessageTexts.Bmd(), Localization2.UiStrings.CMP(), 21, Localization2.UiStrings.Joe(),
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BJ(), Localization2.UiStrings.CMP());

            // Reuses BMY() as the code prefix, the same one used by the In rules of the revenue
            // loop. RuleCodes from both groups share that start and differ only by the account
            // prefix appended to it.
            foreach (var seed in DefaultPrefixes(Messages.MessageTexts.BMY(), Localization2.UiStrings.GK(), 46,
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BD(), Messages.MessageTexts.BmE(), null,
                Localization2.UiStrings.BC(), Localization2.UiStrings.cah(), Localization2.UiStrings.ixR(), Localization2.UiStrings.DrY(),
                Localization2.UiStrings.CzL(), Localization2.UiStrings.fxf(), Localization2.UiStrings.lkg()))
                yield return seed;

            // A Uas2026-only In and Out pair for dfD() at priority 46, in section 1 with different
            // buckets.
            yield return DefaultPrefix(Messages.MessageTexts.Bme(), Messages.MessageTexts.BmF(), 46, Localization2.UiStrings.dfD(),
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BD(), Messages.MessageTexts.Bmf(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BmG(), Messages.MessageTexts.Bmg(), 46, Localization2.UiStrings.dfD(),
                SeedDirection.Out, SeedTreatment.Include, 1, Localization2.UiStrings.Bc(), Messages.MessageTexts.BmH(), uas2026Only: true);
            // A single exact-code In rule on caG() in section 2, with its rule name reused as
            // notes.
            yield return DefaultExact(Messages.MessageTexts.Bmh(), Localization2.UiStrings.cN(), 10, Localization2.UiStrings.caG(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.au(), Localization2.UiStrings.cN());
            // Inventory prefix DhI() gets an In rule at priority 47 here and an Out rule at
            // priority 44 further down, in separate buckets.
            yield return DefaultPrefix(Messages.MessageTexts.BmI(), Messages.MessageTexts.Bmi(), 47, Localization2.UiStrings.DhI(),
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.Bb(), Messages.MessageTexts.BmJ());
            yield return DefaultExact(Messages.MessageTexts.Bmj(), Messages.MessageTexts.BmK(), 8, Messages.MessageTexts.Bmk(),
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BJ(), Messages.MessageTexts.BmK());
            yield return DefaultExact(Messages.MessageTexts.BmL(), Messages.MessageTexts.Bml(), 8, Messages.MessageTexts.BmM(),
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BJ(), Messages.MessageTexts.Bml());
            yield return DefaultPrefix(Messages.MessageTexts.Bmm(), Messages.MessageTexts.BmN(), 22, Localization2.UiStrings.bxd(),
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BJ(), Messages.MessageTexts.BmN());

            // Five operating-use prefixes share one Out rule shape at priority 41. Their RuleCodes
            // start with Bmn(), the same code prefix as the creditors group further below.
            foreach (var seed in DefaultPrefixes(Messages.MessageTexts.Bmn(), Messages.MessageTexts.BmO(), 41,
                SeedDirection.Out, SeedTreatment.Include, 1, Localization2.UiStrings.Bg(), Messages.MessageTexts.Bmo(), null,
                Localization2.UiStrings.cYi(), Localization2.UiStrings.cYK(), Localization2.UiStrings.DoW(), Localization2.UiStrings.cYJ(), Localization2.UiStrings.Dox()))
                yield return seed;

            yield return DefaultPrefix(Messages.MessageTexts.BmP(), Messages.MessageTexts.Bmp(), 42, Localization2.UiStrings.Doz(),
                SeedDirection.Out, SeedTreatment.Include, 1, Localization2.UiStrings.aQ(), Messages.MessageTexts.Bmp());
            yield return DefaultPrefix(Messages.MessageTexts.BmQ(), Localization2.UiStrings.GP(), 12, Localization2.UiStrings.ekd(),
                SeedDirection.Out, SeedTreatment.Include, 1, Localization2.UiStrings.BE(), Localization2.UiStrings.GP());

            // Eleven creditor prefixes, beginning with BF(), all Out at priority 43 in section 1.
            // The ten after BF() are exactly ClassifierOperatingCreditors' codes.
            foreach (var seed in DefaultPrefixes(Messages.MessageTexts.Bmn(), Messages.MessageTexts.Bmq(), 43,
                SeedDirection.Out, SeedTreatment.Include, 1, Localization2.UiStrings.Bf(), Messages.MessageTexts.BmR(), null,
                Localization2.UiStrings.BF(), Localization2.UiStrings.FzJ(), Localization2.UiStrings.ixr(), Localization2.UiStrings.dlc(),
                Localization2.UiStrings.lLc(), Localization2.UiStrings.lLd(), Localization2.UiStrings.Kyy(), Localization2.UiStrings.Fag(),
                Messages.MessageTexts.aWq(), Messages.MessageTexts.aUx(), Messages.MessageTexts.aUX()))
                yield return seed;

            // Exact-code Out rules on aV() in section 2 and aS() in section 3, both at priority
            // 10.
            yield return DefaultExact(Messages.MessageTexts.Bmr(), Localization2.UiStrings.cP(), 10, Localization2.UiStrings.aV(),
                SeedDirection.Out, SeedTreatment.Include, 2, Localization2.UiStrings.av(), Localization2.UiStrings.cP());
            yield return DefaultExact(Messages.MessageTexts.BmS(), Messages.MessageTexts.Bms(), 10, Localization2.UiStrings.aS(),
                SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.@as(), Messages.MessageTexts.BmT());
            yield return DefaultPrefix(Messages.MessageTexts.Bmt(), Messages.MessageTexts.BmU(), 44, Localization2.UiStrings.DhI(),
                SeedDirection.Out, SeedTreatment.Include, 1, Localization2.UiStrings.BB(), Messages.MessageTexts.Bmu());

            // For each of four fixed-asset prefixes this yields an In rule and then an Out rule at
            // priority 30 in section 2, giving eight rules in prefix order.
            foreach (var prefix in new[] { Localization2.UiStrings.CAk(), Localization2.UiStrings.RS(), Localization2.UiStrings.CFj(), Localization2.UiStrings.CAh() })
            {
                foreach (var seed in DefaultPrefixes(Messages.MessageTexts.BmV(), Messages.MessageTexts.Bmv(), 30,
                    SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.Ba(), Messages.MessageTexts.BmW(), null, prefix))
                    yield return seed;
                foreach (var seed in DefaultPrefixes(Messages.MessageTexts.Bmw(), Messages.MessageTexts.BmX(), 30,
                    SeedDirection.Out, SeedTreatment.Include, 2, Localization2.UiStrings.BA(), Messages.MessageTexts.Bmx(), null, prefix))
                    yield return seed;
            }

            // Six Uas2026-only rules extend the same section-2 buckets to CAl(), CAM() and CAj(),
            // as In and Out pairs at priority 30.
            yield return DefaultPrefix(Messages.MessageTexts.BmY(), Messages.MessageTexts.Bmy(), 30, Localization2.UiStrings.CAl(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.Ba(), Messages.MessageTexts.BmZ(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.Bmz(), Messages.MessageTexts.BNA(), 30, Localization2.UiStrings.CAl(),
                SeedDirection.Out, SeedTreatment.Include, 2, Localization2.UiStrings.BA(), Messages.MessageTexts.BmZ(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BNa(), Messages.MessageTexts.BNB(), 30, Localization2.UiStrings.CAM(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.Ba(), Messages.MessageTexts.BNb(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BNC(), Messages.MessageTexts.BNc(), 30, Localization2.UiStrings.CAM(),
                SeedDirection.Out, SeedTreatment.Include, 2, Localization2.UiStrings.BA(), Messages.MessageTexts.BNb(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BND(), Messages.MessageTexts.BNd(), 30, Localization2.UiStrings.CAj(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.Ba(), Messages.MessageTexts.BNE(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BNe(), Messages.MessageTexts.BNF(), 30, Localization2.UiStrings.CAj(),
                SeedDirection.Out, SeedTreatment.Include, 2, Localization2.UiStrings.BA(), Messages.MessageTexts.aXq(), uas2026Only: true);
            // From here, In and Out pairs at priority 25 cover loan, investment and other codes.
            // The pairs on aXk() and aXO() sit in section 1, and all others in section 2.
            yield return DefaultPrefix(Messages.MessageTexts.BNf(), Messages.MessageTexts.BNG(), 25, Localization2.UiStrings.lkl(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.aX(), Localization2.UiStrings.bZ());
            yield return DefaultPrefix(Messages.MessageTexts.BNg(), Messages.MessageTexts.BNH(), 25, Localization2.UiStrings.lkl(),
                SeedDirection.Out, SeedTreatment.Include, 2, Localization2.UiStrings.aw(), Messages.MessageTexts.BNH());
            yield return DefaultPrefix(Messages.MessageTexts.BNh(), Messages.MessageTexts.BNI(), 25, Localization2.UiStrings.dlE(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.aY(), Messages.MessageTexts.BNI());
            yield return DefaultPrefix(Messages.MessageTexts.BNi(), Messages.MessageTexts.BNJ(), 25, Localization2.UiStrings.dlE(),
                SeedDirection.Out, SeedTreatment.Include, 2, Localization2.UiStrings.ax(), Messages.MessageTexts.BNJ());
            yield return DefaultPrefix(Messages.MessageTexts.BNj(), Messages.MessageTexts.BNK(), 25, Messages.MessageTexts.aXk(),
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BD(), Messages.MessageTexts.BNk(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BNL(), Messages.MessageTexts.BNl(), 25, Messages.MessageTexts.aXk(),
                SeedDirection.Out, SeedTreatment.Include, 1, Localization2.UiStrings.Bc(), Messages.MessageTexts.BNM(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BNm(), Messages.MessageTexts.BNN(), 25, Messages.MessageTexts.aXO(),
                SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BD(), Messages.MessageTexts.BNk(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BNn(), Messages.MessageTexts.BNO(), 25, Messages.MessageTexts.aXO(),
                SeedDirection.Out, SeedTreatment.Include, 1, Localization2.UiStrings.Bc(), Messages.MessageTexts.BNM(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BNo(), Messages.MessageTexts.BNP(), 25, Localization2.UiStrings.lkM(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.CN(), Messages.MessageTexts.BNp());
            yield return DefaultPrefix(Messages.MessageTexts.BNQ(), Messages.MessageTexts.BNq(), 25, Localization2.UiStrings.lkM(),
                SeedDirection.Out, SeedTreatment.Include, 2, Localization2.UiStrings.CP(), Messages.MessageTexts.BNq());
            yield return DefaultPrefix(Messages.MessageTexts.BNR(), Messages.MessageTexts.BNr(), 25, Localization2.UiStrings.dlF(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.aY(), Messages.MessageTexts.BNS(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BNs(), Messages.MessageTexts.BNT(), 25, Localization2.UiStrings.dlF(),
                SeedDirection.Out, SeedTreatment.Include, 2, Localization2.UiStrings.ax(), Messages.MessageTexts.BNt(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BNU(), Messages.MessageTexts.BNu(), 25, Localization2.UiStrings.dle(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.Cq(), Messages.MessageTexts.BNu());
            yield return DefaultPrefix(Messages.MessageTexts.BNV(), Messages.MessageTexts.BNv(), 25, Localization2.UiStrings.dle(),
                SeedDirection.Out, SeedTreatment.Include, 2, Localization2.UiStrings.Cs(), Messages.MessageTexts.BNv());
            // Capital gains (In) and capital losses (Out) use different prefixes, dlf() and IkB(),
            // at priority 20.
            yield return DefaultPrefix(Messages.MessageTexts.BNW(), Messages.MessageTexts.BNw(), 20, Localization2.UiStrings.dlf(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.az(), Messages.MessageTexts.BNw());
            yield return DefaultPrefix(Messages.MessageTexts.BNX(), Messages.MessageTexts.BNx(), 20, Localization2.UiStrings.IkB(),
                SeedDirection.Out, SeedTreatment.Include, 2, Localization2.UiStrings.aZ(), Messages.MessageTexts.BNx());
            // Five In-only rules at priority 18 in one section-2 bucket. Only the one on aWm() is
            // Uas2026-only.
            yield return DefaultPrefix(Messages.MessageTexts.BNY(), Messages.MessageTexts.BNy(), 18, Localization2.UiStrings.JOU(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.ay(), Localization2.UiStrings.JOs());
            yield return DefaultPrefix(Messages.MessageTexts.BNZ(), Messages.MessageTexts.BNz(), 18, Messages.MessageTexts.BnA(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.ay(), Localization2.UiStrings.JOs());
            yield return DefaultPrefix(Messages.MessageTexts.Bna(), Messages.MessageTexts.BnB(), 18, Messages.MessageTexts.Bnb(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.ay(), Messages.MessageTexts.BnC());
            yield return DefaultPrefix(Messages.MessageTexts.Bnc(), Messages.MessageTexts.BnD(), 18, Messages.MessageTexts.Bnd(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.ay(), Messages.MessageTexts.BnD());
            yield return DefaultPrefix(Messages.MessageTexts.BnE(), Messages.MessageTexts.Bne(), 18, Messages.MessageTexts.aWm(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.ay(), Messages.MessageTexts.BnF(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.Bnf(), Messages.MessageTexts.BnG(), 19, Localization2.UiStrings.JOu(),
                SeedDirection.In, SeedTreatment.Include, 2, Localization2.UiStrings.Cx(), Messages.MessageTexts.BnG());
            // Job() also has a core rule at priority 7 in section 1. This default rule puts the
            // same prefix in section 3 at priority 8.
            yield return DefaultPrefix(Messages.MessageTexts.Bng(), Localization2.UiStrings.dNn(), 8, Localization2.UiStrings.Job(),
                SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.aq(), Localization2.UiStrings.dNn());
            // Shares its RuleCode, axm(), with the legacy-only llg() rule in CoreChartSeeds. The
            // two live in different arrays, and AllSeeds returns both.
            yield return DefaultPrefix(Messages.MessageTexts.axm(), Messages.MessageTexts.BnH(), 35, Localization2.UiStrings.llg(),
                SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.aq(), Messages.MessageTexts.BnH());
            // A Uas2026-only In and Out pair on aWl() at priority 35 in section 3, sharing one
            // bucket.
            yield return DefaultPrefix(Messages.MessageTexts.Bnh(), Messages.MessageTexts.BnI(), 35, Messages.MessageTexts.aWl(),
                SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.aq(), Messages.MessageTexts.Bni(), uas2026Only: true);
            yield return DefaultPrefix(Messages.MessageTexts.BnJ(), Messages.MessageTexts.Bnj(), 35, Messages.MessageTexts.aWl(),
                SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.aq(), Messages.MessageTexts.BnK(), uas2026Only: true);
            // An In and Out pair on lkO() at priority 8 in section 3. The loop below covers four
            // related prefixes at priority 9.
            yield return DefaultPrefix(Messages.MessageTexts.Bnk(), Messages.MessageTexts.BnL(), 8, Localization2.UiStrings.lkO(),
                SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.at(), Messages.MessageTexts.BnL());
            yield return DefaultPrefix(Messages.MessageTexts.Bnl(), Messages.MessageTexts.BnM(), 8, Localization2.UiStrings.lkO(),
                SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.aT(), Messages.MessageTexts.Bnm());

            // For each of four prefixes this yields one In rule and one Out rule at priority 9 in
            // section 3.
            foreach (var prefix in new[] { Messages.MessageTexts.aWj(), Localization2.UiStrings.lkN(), Messages.MessageTexts.aWJ(), Messages.MessageTexts.aWK() })
            {
                // Only aWK() is passed in the legacy list, so both of its rules become
                // legacy-only. The other three prefixes get NoPrefixes, and their rules apply
                // under every standard.
                string[] legacyOnly = prefix == Messages.MessageTexts.aWK() ? new[] { prefix } : NoPrefixes;
                foreach (var seed in DefaultPrefixes(Messages.MessageTexts.BnN(), Localization2.UiStrings.GL(), 9,
                    SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.at(), Messages.MessageTexts.Bnn(), null, legacyOnly, prefix))
                    yield return seed;
                foreach (var seed in DefaultPrefixes(Messages.MessageTexts.BnO(), Localization2.UiStrings.GS(), 9,
                    SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.aT(), Messages.MessageTexts.Bno(), null, legacyOnly, prefix))
                    yield return seed;
            }

            // Three more prefixes get Uas2026-only In and Out rules. Their codes use the same code
            // prefixes as the loop above, BnN() and BnO(), followed by the account prefix.
            foreach (var prefix in new[] { Localization2.UiStrings.DhK(), Messages.MessageTexts.aWk(), Messages.MessageTexts.aWL() })
            {
                // Picks the name fragment by prefix: DhK() gets Bnp(), aWk() gets dQo(), and any
                // other value, here only aWL(), gets BnP().
                string namePart = prefix == Localization2.UiStrings.DhK() ? Messages.MessageTexts.Bnp()
                    : prefix == Messages.MessageTexts.aWk() ? Localization2.UiStrings.dQo()
                    : Messages.MessageTexts.BnP();
                // The rule name is built from a fixed lead, the chosen fragment, a fixed string,
                // the prefix and a closing fixed string. Because these come from DefaultPrefix,
                // RuleName is set and NameFamilyLabel stays null.
                yield return DefaultPrefix(Messages.MessageTexts.BnN() + prefix,
                    Messages.MessageTexts.BnQ() + namePart + Localization2.UiStrings.Er() + prefix + Localization2.UiStrings.EU(), 9, prefix,
                    SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.at(), Messages.MessageTexts.Bnq(), uas2026Only: true);
                yield return DefaultPrefix(Messages.MessageTexts.BnO() + prefix,
                    Messages.MessageTexts.BnR() + namePart + Localization2.UiStrings.Er() + prefix + Localization2.UiStrings.EU(), 9, prefix,
                    SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.aT(), Messages.MessageTexts.Bnq(), uas2026Only: true);
            }

            // An In and Out pair on Dhk() at priority 8 in section 3, with different buckets and
            // notes.
            yield return DefaultPrefix(Messages.MessageTexts.Bnr(), Messages.MessageTexts.BnS(), 8, Localization2.UiStrings.Dhk(),
                SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.ar(), Messages.MessageTexts.Bns());
            yield return DefaultPrefix(Messages.MessageTexts.BnT(), Messages.MessageTexts.Bnt(), 8, Localization2.UiStrings.Dhk(),
                SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.aR(), Messages.MessageTexts.BnU());

            // DpQ() and Dpq() also have core rules at priority 7. These default rules give each
            // prefix In and Out rules at priority 15 with the same buckets and shared notes from
            // FV().
            foreach (var prefix in new[] { Localization2.UiStrings.DpQ(), Localization2.UiStrings.Dpq() })
            {
                foreach (var seed in DefaultPrefixes(Messages.MessageTexts.BnN(), Messages.MessageTexts.Bnu(), 15,
                    SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.ar(), Localization2.UiStrings.FV(), null, prefix))
                    yield return seed;
                foreach (var seed in DefaultPrefixes(Messages.MessageTexts.BnO(), Messages.MessageTexts.BnV(), 15,
                    SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.aR(), Localization2.UiStrings.FV(), null, prefix))
                    yield return seed;
            }

            // The final default rule places lJR() in section 3 with the bucket from DE(). The core
            // rule on lJR() instead uses section 1 and bucket aQ().
            yield return DefaultPrefix(Messages.MessageTexts.Bnv(), Messages.MessageTexts.BnW(), 15, Localization2.UiStrings.lJR(),
                SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.DE(), Messages.MessageTexts.BnW());
        }

        // Uas2026 drops LegacyOnly rules; every other standard drops Uas2026Only rules.
        private static CashFlowSeedSpec[] FilterSeeds(CashFlowSeedSpec[] seeds, ChartStandard standard)
            => standard == ChartStandard.Uas2026
                ? seeds.Where(f => !f.LegacyOnly).ToArray()
                : seeds.Where(f => !f.Uas2026Only).ToArray();

        /// <summary>
        /// Filters again on each call and returns a new array that holds the shared spec instances.
        /// Changing the returned array does not affect later calls, but the specs are the same
        /// objects each time. Most statement-role seeds use priority 60; two root prefixes use 90,
        /// one uses 40 and one uses 30.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<CashFlowSeedSpec> StatementRoles(ChartStandard standard)
            => FilterSeeds(StatementRoleSeeds, standard);

        /// <summary>
        /// Core rules mix prefix and name-contains matching. The name-contains pair matches on the
        /// same pattern from axu(), with In and Out directions.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<CashFlowSeedSpec> CoreChartRules(ChartStandard standard)
            => FilterSeeds(CoreChartSeeds, standard);

        /// <summary>
        /// Filters the default array that was built once in DefaultSeedsAll. The filtered order
        /// follows DefaultSeeds' yield order.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<CashFlowSeedSpec> DefaultRules(ChartStandard standard)
            => FilterSeeds(DefaultSeedsAll, standard);

        /// <summary>
        /// Unfiltered: returns legacy-only and Uas2026-only rules together, in the order
        /// statement-role, core, default. The concatenation is lazy and reads the static arrays
        /// when enumerated.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<CashFlowSeedSpec> AllSeeds()
            => StatementRoleSeeds.Concat(CoreChartSeeds).Concat(DefaultSeedsAll);

        /// <summary>
        /// Ordinal keys, so lookups are case-sensitive, which matters for pairs like bkG() and
        /// bkg(). The twelve keys are the eight prefixes of the priority-5 non-cash group, bkG(),
        /// DhF() and the two internal current-account prefixes. A duplicate key would throw during
        /// type initialization, making CashFlowSeeds unusable.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> FallbackNames =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                { Localization2.UiStrings.CAc(), Messages.MessageTexts.aWX() },
                { Localization2.UiStrings.Dhp(), Localization2.UiStrings.dGA() },
                { Localization2.UiStrings.bkG(), Messages.MessageTexts.aWc() },
                { Localization2.UiStrings.DhF(), Localization2.UiStrings.Doq() },
                { Localization2.UiStrings.bkg(), Messages.MessageTexts.aWD() },
                { Localization2.UiStrings.Dhf(), Localization2.UiStrings.Dou() },
                { Localization2.UiStrings.Dic(), Localization2.UiStrings.Dll() },
                { Localization2.UiStrings.bar(), Localization2.UiStrings.Dlk() },
                { Localization2.UiStrings.Dpo(), Messages.MessageTexts.aWx() },
                { Localization2.UiStrings.lLO(), Localization2.UiStrings.lLn() },
                { Localization2.UiStrings.lkd(), Localization2.UiStrings.lkD() },
                { Localization2.UiStrings.lLa(), Localization2.UiStrings.lLA() },
            };

        /// Statement-role rules.
        private static readonly CashFlowSeedSpec[] StatementRoleSeeds =
        {
            StatementRole(Messages.MessageTexts.aWY(), Localization2.UiStrings.DeN(), Localization2.UiStrings.DG(), 60, Messages.MessageTexts.aWy(), Messages.MessageTexts.aWZ(), legacyOnly: true),
            StatementRole(Messages.MessageTexts.aWz(), Localization2.UiStrings.FcX(), Localization2.UiStrings.DG(), 60, Messages.MessageTexts.awA(), Messages.MessageTexts.awa(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.awB(), Localization2.UiStrings.Did(), Localization2.UiStrings.DG(), 60, Messages.MessageTexts.awb(), Messages.MessageTexts.awC(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.awc(), Localization2.UiStrings.lki(), Localization2.UiStrings.DG(), 60, Messages.MessageTexts.awD(), Messages.MessageTexts.awd(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.awE(), Localization2.UiStrings.lkj(), Localization2.UiStrings.DG(), 60, Messages.MessageTexts.awe(), Messages.MessageTexts.awF(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.awf(), Localization2.UiStrings.lkk(), Localization2.UiStrings.DG(), 60, Messages.MessageTexts.awG(), Messages.MessageTexts.awg(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.awH(), Localization2.UiStrings.dfD(), Localization2.UiStrings.DQ(), 60, Messages.MessageTexts.awh(), Messages.MessageTexts.awI(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.awi(), Localization2.UiStrings.CAa(), Localization2.UiStrings.DK(), 60, Localization2.UiStrings.Kce(), Messages.MessageTexts.awJ()),
            StatementRole(Messages.MessageTexts.awj(), Localization2.UiStrings.CAh(), Localization2.UiStrings.DK(), 60, Messages.MessageTexts.awK(), Messages.MessageTexts.awk()),
            StatementRole(Messages.MessageTexts.awL(), Localization2.UiStrings.Doo(), Localization2.UiStrings.DO(), 60, Messages.MessageTexts.awl(), Messages.MessageTexts.awM()),
            StatementRole(Messages.MessageTexts.awm(), Localization2.UiStrings.CAB(), Localization2.UiStrings.DO(), 60, Messages.MessageTexts.awN(), Localization2.UiStrings.Ca()),
            StatementRole(Messages.MessageTexts.awn(), Localization2.UiStrings.CAJ(), Localization2.UiStrings.DM(), 60, Localization2.UiStrings.Dm(), Messages.MessageTexts.awO()),
            StatementRole(Messages.MessageTexts.awo(), Localization2.UiStrings.Dhh(), Localization2.UiStrings.DQ(), 60, Localization2.UiStrings.dlY(), Messages.MessageTexts.awP(), legacyOnly: true),
            StatementRole(Messages.MessageTexts.awp(), Localization2.UiStrings.liw(), Localization2.UiStrings.DU(), 60, Messages.MessageTexts.awQ(), Messages.MessageTexts.awq(), legacyOnly: true),
            StatementRole(Messages.MessageTexts.awR(), Localization2.UiStrings.Dhj(), Localization2.UiStrings.dG(), 60, Localization2.UiStrings.Dzp(), Messages.MessageTexts.awr()),
            StatementRole(Messages.MessageTexts.awS(), Localization2.UiStrings.CAc(), Localization2.UiStrings.dG(), 60, Localization2.UiStrings.dfz(), Messages.MessageTexts.aws()),
            StatementRole(Messages.MessageTexts.awT(), Localization2.UiStrings.Dho(), Localization2.UiStrings.dG(), 60, Localization2.UiStrings.dGA(), Messages.MessageTexts.awt()),
            StatementRole(Messages.MessageTexts.awU(), Localization2.UiStrings.DhP(), Localization2.UiStrings.dI(), 60, Localization2.UiStrings.dNC(), Messages.MessageTexts.awu()),
            StatementRole(Messages.MessageTexts.awV(), Localization2.UiStrings.Dhp(), Localization2.UiStrings.dE(), 60, Localization2.UiStrings.de(), Messages.MessageTexts.awv()),
            StatementRole(Messages.MessageTexts.awW(), Localization2.UiStrings.bas(), Localization2.UiStrings.DW(), 60, Localization2.UiStrings.dly(), Messages.MessageTexts.aww()),
            StatementRole(Messages.MessageTexts.awX(), Localization2.UiStrings.frP(), Localization2.UiStrings.dC(), 60, Messages.MessageTexts.awx(), Messages.MessageTexts.awY(), legacyOnly: true),
            StatementRole(Messages.MessageTexts.awy(), Localization2.UiStrings.bkg(), Localization2.UiStrings.dC(), 60, Messages.MessageTexts.awx(), Messages.MessageTexts.awY(), legacyOnly: true),
            StatementRole(Messages.MessageTexts.awZ(), Localization2.UiStrings.Dhf(), Localization2.UiStrings.dG(), 60, Messages.MessageTexts.awz(), Messages.MessageTexts.aXA(), legacyOnly: true),
            StatementRole(Messages.MessageTexts.aXa(), Localization2.UiStrings.bdM(), Localization2.UiStrings.dS(), 90, Localization2.UiStrings.bQM(), Messages.MessageTexts.aXB()),
            StatementRole(Messages.MessageTexts.aXb(), Localization2.UiStrings.cYK(), Localization2.UiStrings.dQ(), 60, Localization2.UiStrings.Dov(), Messages.MessageTexts.aXC()),
            StatementRole(Messages.MessageTexts.aXc(), Localization2.UiStrings.Doy(), Localization2.UiStrings.dQ(), 60, Localization2.UiStrings.lFL(), Messages.MessageTexts.aXC()),
            StatementRole(Messages.MessageTexts.aXD(), Localization2.UiStrings.CAE(), Localization2.UiStrings.dU(), 60, Localization2.UiStrings.du(), Messages.MessageTexts.aXd()),
            StatementRole(Messages.MessageTexts.aXE(), Localization2.UiStrings.ekd(), Localization2.UiStrings.dW(), 40, Localization2.UiStrings.dw(), Messages.MessageTexts.awY()),
            StatementRole(Messages.MessageTexts.aXe(), Localization2.UiStrings.bdm(), Localization2.UiStrings.dK(), 90, Localization2.UiStrings.CrY(), Messages.MessageTexts.aXB()),
            StatementRole(Messages.MessageTexts.aXF(), Localization2.UiStrings.DPh(), Localization2.UiStrings.dM(), 60, Localization2.UiStrings.DPI(), Messages.MessageTexts.aXf()),
            StatementRole(Messages.MessageTexts.aXG(), Localization2.UiStrings.lJr(), Localization2.UiStrings.dO(), 30, Messages.MessageTexts.aXg(), Messages.MessageTexts.aXH(), legacyOnly: true),
            StatementRole(Messages.MessageTexts.aXh(), Localization2.UiStrings.lkl(), Localization2.UiStrings.DO(), 60, Messages.MessageTexts.aXI(), Messages.MessageTexts.aXi(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXJ(), Localization2.UiStrings.dlE(), Localization2.UiStrings.DO(), 60, Messages.MessageTexts.aXj(), Messages.MessageTexts.aXi(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXK(), Messages.MessageTexts.aXk(), Localization2.UiStrings.DU(), 60, Messages.MessageTexts.aXL(), Messages.MessageTexts.aXl(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXM(), Localization2.UiStrings.lkM(), Localization2.UiStrings.DO(), 60, Messages.MessageTexts.aXm(), Messages.MessageTexts.aXN(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXn(), Messages.MessageTexts.aXO(), Localization2.UiStrings.DU(), 60, Messages.MessageTexts.aXo(), Messages.MessageTexts.aXP(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXp(), Localization2.UiStrings.CAj(), Localization2.UiStrings.DK(), 60, Messages.MessageTexts.aXQ(), Messages.MessageTexts.aXq(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXR(), Localization2.UiStrings.dlF(), Localization2.UiStrings.DO(), 60, Messages.MessageTexts.aXr(), Messages.MessageTexts.aXS(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXs(), Messages.MessageTexts.aWm(), Localization2.UiStrings.DO(), 60, Messages.MessageTexts.aXT(), Messages.MessageTexts.aXt(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXU(), Localization2.UiStrings.DhK(), Localization2.UiStrings.dI(), 60, Messages.MessageTexts.aXu(), Messages.MessageTexts.aXN(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXV(), Messages.MessageTexts.aWk(), Localization2.UiStrings.dI(), 60, Messages.MessageTexts.aXv(), Messages.MessageTexts.aXN(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXW(), Messages.MessageTexts.aWL(), Localization2.UiStrings.dI(), 60, Messages.MessageTexts.aXw(), Messages.MessageTexts.aXN(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXX(), Messages.MessageTexts.aWJ(), Localization2.UiStrings.dI(), 60, Messages.MessageTexts.aXx(), Messages.MessageTexts.aXN(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXY(), Localization2.UiStrings.bkG(), Localization2.UiStrings.EC(), 60, Messages.MessageTexts.aXy(), Messages.MessageTexts.aXZ(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.aXz(), Localization2.UiStrings.DhF(), Localization2.UiStrings.EC(), 60, Messages.MessageTexts.axA(), Messages.MessageTexts.axa(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.axB(), Localization2.UiStrings.bkg(), Localization2.UiStrings.EC(), 60, Messages.MessageTexts.axb(), Messages.MessageTexts.aXZ(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.axC(), Localization2.UiStrings.Dhf(), Localization2.UiStrings.EC(), 60, Messages.MessageTexts.axc(), Messages.MessageTexts.axD(), uas2026Only: true),
            StatementRole(Messages.MessageTexts.axd(), Messages.MessageTexts.aWl(), Localization2.UiStrings.EC(), 60, Messages.MessageTexts.axE(), Messages.MessageTexts.axe(), uas2026Only: true),
        };

        /// Core chart rules.
        private static readonly CashFlowSeedSpec[] CoreChartSeeds =
        {
            Core(Messages.MessageTexts.axF(), Messages.MessageTexts.axf(), 5, SeedMatch.Prefix, Localization2.UiStrings.lkd(), null,
                 SeedDirection.Any, SeedTreatment.Unclassified, null, null, Messages.MessageTexts.axG()),
            Core(Messages.MessageTexts.axg(), Messages.MessageTexts.axH(), 5, SeedMatch.Prefix, Localization2.UiStrings.lLa(), null,
                 SeedDirection.Any, SeedTreatment.Unclassified, null, null, Messages.MessageTexts.axh()),
            Core(Messages.MessageTexts.axI(), Messages.MessageTexts.axi(), 6, SeedMatch.Prefix, Localization2.UiStrings.Dpo(), null,
                 SeedDirection.Any, SeedTreatment.NonCash, null, null, Messages.MessageTexts.axJ()),
            Core(Messages.MessageTexts.axj(), Messages.MessageTexts.axK(), 7, SeedMatch.Prefix, Localization2.UiStrings.lJu(), null,
                 SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.DE(), Messages.MessageTexts.axk()),
            Core(Messages.MessageTexts.axL(), Messages.MessageTexts.axl(), 7, SeedMatch.Prefix, Localization2.UiStrings.lJR(), null,
                 SeedDirection.Out, SeedTreatment.Include, 1, Localization2.UiStrings.aQ(), Messages.MessageTexts.axM()),
            Core(Messages.MessageTexts.axm(), Messages.MessageTexts.axN(), 7, SeedMatch.Prefix, Localization2.UiStrings.llg(), null,
                 SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.aq(), Localization2.UiStrings.dNn(), legacyOnly: true),
            Core(Messages.MessageTexts.axn(), Messages.MessageTexts.axO(), 7, SeedMatch.Prefix, Localization2.UiStrings.Job(), null,
                 SeedDirection.In, SeedTreatment.Include, 1, Localization2.UiStrings.BJ(), Localization2.UiStrings.dNO()),
            Core(Messages.MessageTexts.axo(), Messages.MessageTexts.axP(), 7, SeedMatch.Prefix, Localization2.UiStrings.DpQ(), null,
                 SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.ar(), Localization2.UiStrings.bHL()),
            Core(Messages.MessageTexts.axp(), Messages.MessageTexts.axQ(), 7, SeedMatch.Prefix, Localization2.UiStrings.DpQ(), null,
                 SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.aR(), Messages.MessageTexts.axq()),
            Core(Messages.MessageTexts.axR(), Messages.MessageTexts.axr(), 7, SeedMatch.Prefix, Localization2.UiStrings.Dpq(), null,
                 SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.ar(), Messages.MessageTexts.axS()),
            Core(Messages.MessageTexts.axs(), Messages.MessageTexts.axT(), 7, SeedMatch.Prefix, Localization2.UiStrings.Dpq(), null,
                 SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.aR(), Messages.MessageTexts.axS()),
            Core(Messages.MessageTexts.axt(), Messages.MessageTexts.axU(), 8, SeedMatch.NameContains, null, Messages.MessageTexts.axu(),
                 SeedDirection.In, SeedTreatment.Include, 3, Localization2.UiStrings.at(), Messages.MessageTexts.awu()),
            Core(Messages.MessageTexts.axV(), Messages.MessageTexts.axv(), 8, SeedMatch.NameContains, null, Messages.MessageTexts.axu(),
                 SeedDirection.Out, SeedTreatment.Include, 3, Localization2.UiStrings.aT(), Messages.MessageTexts.axW()),
        };

        /// <summary>
        /// Must stay above DefaultSeedsAll. Static field initializers run in textual order, and
        /// DefaultSeeds reads NoPrefixes for three of the four financing prefixes. If it were
        /// declared later, it would still be null there, and Array.IndexOf on a null array throws.
        /// </summary>
        private static readonly string[] NoPrefixes = System.Array.Empty<string>();

        /// <summary>
        /// Runs DefaultSeeds once and keeps the result. It is declared after the other seed arrays
        /// and NoPrefixes, so everything it uses is already initialized.
        /// </summary>
        private static readonly CashFlowSeedSpec[] DefaultSeedsAll = DefaultSeeds().ToArray();
    }

    /// <summary>
    /// The explicit values fix each member's number independently of declaration order. Any is 0,
    /// so an unset direction reads as Any.
    /// </summary>
    public enum SeedDirection
    {
        Any = 0,
        In = 1,
        Out = 2,
    }

    /// <summary>
    /// Numbering starts at 1, so default(SeedMatch) is not a named member. Every spec built here
    /// sets Match explicitly.
    /// </summary>
    public enum SeedMatch
    {
        ExactCode = 1,
        Prefix = 2,
        NameContains = 3,
    }

    /// <summary>
    /// Include is 0, so a spec whose Treatment was never set reads as Include. All factories here
    /// set Treatment explicitly.
    /// </summary>
    public enum SeedTreatment
    {
        Include = 0,
        Exclude = 1,
        NonCash = 2,
        Unclassified = 3,
    }
}
