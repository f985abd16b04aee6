/*
 * Maps a free-text chat message to intent labels, a school scope and a set of yes/no topic tests.
 * Most tests hand the message and a fixed list of UiStrings terms to ContainsAnyTerm; one uses
 * ContainsAnyWord and one uses string.Contains. The classifiers return on the first list that
 * matches, so list order decides ties. Several predicates first run an exclusion list, another
 * predicate or DaqiqKnowledgeBase.IsScreenLocatorIntent, and many terms recur across lists, so one
 * message can satisfy several tests at once. The same partial class also builds an insights reply
 * from DaqiqInsightsService, a calculation reply from ExpressionEvaluator, and a day count read
 * from the message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using AiTopicModels;
using App.Transfers.Views;
using RalveDor.AppClasses.AI;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.AI
{
    /// <summary>
    /// محرك نية وردود المساعد.
    /// </summary>
    public sealed partial class AiChatEngine
    {
        /// <summary>
        /// Checks four term lists in fixed order and returns the label tied to the first list that
        /// matches, or the fallback label when none match. A message matching both the first and
        /// the fourth list gets the first label, so reordering the checks changes results. The
        /// fourth list shares dey, FrQ, Frq and aKc with the first list of ClassifySecondaryIntent.
        /// </summary>
        private static string ClassifyPrimaryIntent(string message)
        {
            if (ContainsAnyTerm(message, new string[] { UiStrings.Fry(), UiStrings.FrZ(), UiStrings.awX(), UiStrings.FtE(), UiStrings.awY(), UiStrings.awz(), UiStrings.FSb(), UiStrings.Fte(), UiStrings.FtF(), UiStrings.Ftf(), UiStrings.Frz(), UiStrings.FtG() }))
                return UiStrings.FsE();
            if (ContainsAnyTerm(message, new string[] { UiStrings.Ftg(), UiStrings.FtH(), UiStrings.Fth(), UiStrings.FtI(), UiStrings.Fti(), UiStrings.FtJ(), UiStrings.Ftj(), UiStrings.FtK(), UiStrings.Ftk(), UiStrings.FtL(), UiStrings.Ftl(), UiStrings.FtM(), UiStrings.Ftm(), UiStrings.FtN(), UiStrings.Ftn(), UiStrings.FtO(), UiStrings.Fto() }))
                return UiStrings.Fsd();
            if (ContainsAnyTerm(message, new string[] { UiStrings.MP(), UiStrings.Frs(), UiStrings.FrT(), UiStrings.FtP(), UiStrings.Ftp(), UiStrings.FrI(), UiStrings.Dmd(), UiStrings.FtQ(), UiStrings.Ftq(), UiStrings.FtR(), UiStrings.Frk(), UiStrings.Ftr(), UiStrings.FtS(), UiStrings.Fts(), UiStrings.aEG() }))
                return UiStrings.FsD();
            if (ContainsAnyTerm(message, new string[] { UiStrings.dey(), UiStrings.FrQ(), UiStrings.Frq(), UiStrings.FTM(), UiStrings.aKc(), UiStrings.FtT(), UiStrings.FrR(), UiStrings.Ftt(), UiStrings.FtU(), UiStrings.clA(), UiStrings.DkM() }))
                return UiStrings.Fsc();
            return UiStrings.Ftu();
        }

        /// <summary>
        /// Uses the same first-match scheme as ClassifyPrimaryIntent, with two lists and a
        /// fallback. It does not depend on the primary result, so overlapping terms can give one
        /// message both a primary and a secondary label.
        /// </summary>
        private static string ClassifySecondaryIntent(string message)
        {
            if (ContainsAnyTerm(message, new string[] { UiStrings.FrQ(), UiStrings.aKc(), UiStrings.Frq(), UiStrings.FTl(), UiStrings.dey(), UiStrings.aVn(), UiStrings.FQD(), UiStrings.aLx(), UiStrings.FtV(), UiStrings.dYd() }))
                return UiStrings.FTo();
            if (ContainsAnyTerm(message, new string[] { UiStrings.GN(), UiStrings.FTf(), UiStrings.aVL(), UiStrings.acN(), UiStrings.FTg(), UiStrings.FSo(), UiStrings.FTH(), UiStrings.Ftv(), UiStrings.FtW(), UiStrings.Ftw() }))
                return UiStrings.FTP();
            return UiStrings.FtX();
        }

        /// <summary>
        /// The JafariOnly list is tested first, so a message matching both lists yields JafariOnly.
        /// Both is returned only when neither list matches.
        /// </summary>
        private static SchoolScope ResolveSchoolScope(string message)
        {
            if (ContainsAnyTerm(message, new string[] { UiStrings.FoO(), UiStrings.Foo(), UiStrings.FoP() }))
                return SchoolScope.JafariOnly;
            if (ContainsAnyTerm(message, new string[] { UiStrings.Fop(), UiStrings.FoQ(), UiStrings.Foq(), UiStrings.FoR(), UiStrings.For(), UiStrings.FoS() }))
                return SchoolScope.SunniOnly;
            return SchoolScope.Both;
        }

        /// <summary>
        /// Returns false at once on null, empty or whitespace input, so ContainsAnyTerm never sees
        /// such input here. The exclusion list runs before the long inclusion list: any exclusion
        /// hit returns false even when inclusion terms are also present.
        /// </summary>
        private static bool IsSalesQuery(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;
            // These nine exclusion terms contain all six that IsPurchaseQuery excludes, plus ERu,
            // Ftx and Ftz.
            if (ContainsAnyTerm(message, new string[] { UiStrings.ERu(), UiStrings.Ftx(), UiStrings.FtY(), UiStrings.Fty(), UiStrings.FtZ(), UiStrings.Ftz(), UiStrings.FUA(), UiStrings.FUa(), UiStrings.FUB() }))
                return false;
            // The inclusion list also carries terms from ClassifyPrimaryIntent's second and third
            // lists (Ftg, FtH, Fth, FtP, Ftp and others). Messages that get those primary labels
            // can therefore pass this test as well.
            return ContainsAnyTerm(message, new string[] {
                UiStrings.FUb(), UiStrings.FUC(), UiStrings.FUc(), UiStrings.FUD(), UiStrings.FUd(), UiStrings.FUE(), UiStrings.FUe(), UiStrings.FUF(), UiStrings.FUf(), UiStrings.FUG(),
                UiStrings.FUg(), UiStrings.FUH(), UiStrings.FUh(), UiStrings.FUI(), UiStrings.FUi(), UiStrings.FUJ(), UiStrings.FUj(), UiStrings.FUK(), UiStrings.FUk(), UiStrings.FUL(),
                UiStrings.FUl(), UiStrings.FUM(), UiStrings.FUm(), UiStrings.FUN(), UiStrings.FUn(), UiStrings.FUO(), UiStrings.FUo(), UiStrings.FUP(), UiStrings.FUp(), UiStrings.FUQ(),
                UiStrings.FUq(), UiStrings.FUR(), UiStrings.FUr(), UiStrings.FUS(), UiStrings.FUs(), UiStrings.FUT(), UiStrings.FUt(), UiStrings.FUU(), UiStrings.FUu(), UiStrings.FUV(),
                UiStrings.FUv(), UiStrings.FUW(), UiStrings.FUw(), UiStrings.FUX(), UiStrings.FUx(), UiStrings.FUY(), UiStrings.FUy(), UiStrings.FUZ(), UiStrings.FUz(), UiStrings.FuA(),
                UiStrings.Fua(), UiStrings.FuB(), UiStrings.Fub(), UiStrings.FuC(), UiStrings.Fuc(), UiStrings.FuD(), UiStrings.Fud(), UiStrings.FuE(), UiStrings.Fue(), UiStrings.FuF(),
                UiStrings.Fuf(), UiStrings.aHs(), UiStrings.FuG(), UiStrings.FtP(), UiStrings.Ftp(), UiStrings.Fug(), UiStrings.FuH(), UiStrings.Fuh(), UiStrings.FuI(), UiStrings.Fui(),
                UiStrings.Ftg(), UiStrings.FtH(), UiStrings.Fth(), UiStrings.FtI(), UiStrings.Fti(), UiStrings.FtJ(), UiStrings.Ftj(), UiStrings.Ftm(), UiStrings.FtN(), UiStrings.FuJ(),
                UiStrings.Fuj(), UiStrings.FuK(), UiStrings.Fuk(), UiStrings.FuL(), UiStrings.eov(), UiStrings.Ful(), UiStrings.FuM() });
        }

        /// <summary>
        /// Follows the same guard, exclude, include order as IsSalesQuery. Its exclusion list is
        /// IsSalesQuery's minus ERu, Ftx and Ftz, so a message holding only one of those three can
        /// fail the sales test and still be a purchase query.
        /// </summary>
        private static bool IsPurchaseQuery(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;
            if (ContainsAnyTerm(message, new string[] { UiStrings.FtY(), UiStrings.Fty(), UiStrings.FtZ(), UiStrings.FUA(), UiStrings.FUa(), UiStrings.FUB() }))
                return false;
            return ContainsAnyTerm(message, new string[] {
                UiStrings.Fum(), UiStrings.FuN(), UiStrings.Fun(), UiStrings.FuO(), UiStrings.Fuo(), UiStrings.FuP(), UiStrings.Fup(), UiStrings.FuQ(), UiStrings.Fuq(), UiStrings.FuR(),
                UiStrings.Fur(), UiStrings.FuS(), UiStrings.Fus(), UiStrings.FuT(), UiStrings.Fut(), UiStrings.FuU(), UiStrings.Fuu(), UiStrings.FuV(), UiStrings.Fuv(), UiStrings.FuW(),
                UiStrings.Fuw(), UiStrings.FuX(), UiStrings.Fux(), UiStrings.FuY(), UiStrings.Fuy(), UiStrings.FuZ(), UiStrings.Fuz() });
        }

        /// <summary>
        /// Returns true if IsSalesQuery is true, else if any term of the second list matches, else
        /// if ContainsAnyWord finds one of the last five terms. Those five go through
        /// ContainsAnyWord rather than ContainsAnyTerm, a different matcher. There is no
        /// blank-input guard here: a blank message makes IsSalesQuery return false and then reaches
        /// the later ContainsAnyTerm and ContainsAnyWord calls.
        /// </summary>
        private static bool IsGeneralFinanceQuery(string message)
        {
            if (IsSalesQuery(message))
                return true;
            if (ContainsAnyTerm(message, new string[] {
                UiStrings.aVL(), UiStrings.dey(), UiStrings.cHW(), UiStrings.UG(), UiStrings.ML(), UiStrings.FnT(), UiStrings.Ml(), UiStrings.MP(), UiStrings.Frs(), UiStrings.FrT(),
                UiStrings.FRy(), UiStrings.FRZ(), UiStrings.FRt(), UiStrings.FRU(), UiStrings.FRR(), UiStrings.FRr(), UiStrings.FRS(), UiStrings.FRs(), UiStrings.cOA(), UiStrings.Fnv(),
                UiStrings.FnW(), UiStrings.z() }))
                return true;
            return ContainsAnyWord(message, new string[] { UiStrings.FSn(), UiStrings.FSl(), UiStrings.FSM(), UiStrings.FSN(), UiStrings.bvX() });
        }

        /// <summary>
        /// A plain membership test over a broad list. It repeats terms from IsSalesQuery (FuE, Fue,
        /// FuD, FUp, FUs), from IsGeneralFinanceQuery (aVL, dey, Frs) and from the primary-intent
        /// lists, so a positive here often coincides with those tests.
        /// </summary>
        private static bool IsStockQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] {
                UiStrings.Fro(), UiStrings.FrP(), UiStrings.FVA(), UiStrings.FVa(), UiStrings.FVB(), UiStrings.FVb(), UiStrings.FuE(), UiStrings.Fue(), UiStrings.FuD(), UiStrings.FVC(),
                UiStrings.FUp(), UiStrings.FUs(), UiStrings.aVL(), UiStrings.dey(), UiStrings.Frp(), UiStrings.FVc(), UiStrings.FrQ(), UiStrings.Frq(), UiStrings.FrR(), UiStrings.MP(),
                UiStrings.Frs(), UiStrings.Ftp(), UiStrings.FtP(), UiStrings.Fug(), UiStrings.FVD(), UiStrings.FuH(), UiStrings.Fuh(), UiStrings.Fui(), UiStrings.FuI(), UiStrings.Fru(),
                UiStrings.FtQ(), UiStrings.FVd(), UiStrings.FVE(), UiStrings.Fth(), UiStrings.FtI(), UiStrings.Fti(), UiStrings.FtJ(), UiStrings.Ftj(), UiStrings.Ftg(), UiStrings.FtH(),
                UiStrings.Ftk(), UiStrings.FtL(), UiStrings.Ftm(), UiStrings.FtR(), UiStrings.Frk(), UiStrings.Ftr(), UiStrings.Frx(), UiStrings.FrY(), UiStrings.EvK(), UiStrings.Frz(),
                UiStrings.FSB(), UiStrings.FVe(), UiStrings.FSc(), UiStrings.FSD(), UiStrings.FSl(), UiStrings.FSM(), UiStrings.FSN(), UiStrings.FSn(), UiStrings.FVF(), UiStrings.FVf(),
                UiStrings.FVG(), UiStrings.FVg() });
        }

        /// <summary>
        /// Calls IsPurchaseQuery first, so every purchase query also counts as a customer query.
        /// Otherwise it tests its own list, which includes FrQ; FrQ also appears in IsStockQuery,
        /// ClassifyPrimaryIntent's fourth list and ClassifySecondaryIntent's first list.
        /// </summary>
        private static bool IsCustomerQuery(string message)
        {
            if (IsPurchaseQuery(message))
                return true;
            return ContainsAnyTerm(message, new string[] {
                UiStrings.cHt(), UiStrings.aDq(), UiStrings.bWE(), UiStrings.DescriptionHeader(), UiStrings.GN(), UiStrings.aXB(), UiStrings.FTD(), UiStrings.FTd(), UiStrings.FTE(), UiStrings.FTe(),
                UiStrings.FTF(), UiStrings.Lr(), UiStrings.FrQ(), UiStrings.TaxInvoiceKeyword(), UiStrings.MN(), UiStrings.DBD(), UiStrings.FOf(), UiStrings.aVk(), UiStrings.cYA() });
        }

        /// <summary>
        /// A membership test with no exclusions. FTf also feeds ClassifySecondaryIntent's second
        /// branch and Frq its first, so this can be true alongside a secondary label.
        /// </summary>
        private static bool IsCashQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] {
                UiStrings.FTJ(), UiStrings.FTj(), UiStrings.FVH(), UiStrings.FVh(), UiStrings.FVI(), UiStrings.FVi(), UiStrings.FTf(), UiStrings.FTG(), UiStrings.GN(), UiStrings.FVJ(),
                UiStrings.FVj(), UiStrings.Frq(), UiStrings.FTl(), UiStrings.FVK(), UiStrings.FVk(), UiStrings.FVL(), UiStrings.FVl() });
        }

        /// <summary>
        /// No guard and no exclusion: the result is exactly what ContainsAnyTerm reports for these
        /// thirteen terms.
        /// </summary>
        private static bool IsDebtQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] {
                UiStrings.FVM(), UiStrings.FVm(), UiStrings.FVN(), UiStrings.FLe(), UiStrings.FVn(), UiStrings.FVO(), UiStrings.FVo(), UiStrings.FVP(), UiStrings.FVp(), UiStrings.FVQ(),
                UiStrings.FVq(), UiStrings.FVR(), UiStrings.FVr() });
        }

        private static bool IsExpenseQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.HJ(), UiStrings.FVS(), UiStrings.bVK(), UiStrings.FVs(), UiStrings.FVT(), UiStrings.FVt(), UiStrings.FVU(), UiStrings.FVu() });
        }

        /// <summary>
        /// The exclusion list is checked first. Four of its five terms (Fkz, FVv, FVW, FVw) are
        /// also in IsSalesTrendQuery's list, so a message carrying one of them fails here and can
        /// pass the trend test instead.
        /// </summary>
        private static bool IsProfitQuery(string message)
        {
            if (ContainsAnyTerm(message, new string[] { UiStrings.Fkz(), UiStrings.FVV(), UiStrings.FVv(), UiStrings.FVW(), UiStrings.FVw() }))
                return false;
            return ContainsAnyTerm(message, new string[] {
                UiStrings.FNt(), UiStrings.FVX(), UiStrings.FVx(), UiStrings.FVY(), UiStrings.FVy(), UiStrings.FVZ(), UiStrings.FVz(), UiStrings.aOc(), UiStrings.FvA(), UiStrings.BtC(),
                UiStrings.Btf(), UiStrings.Fva(), UiStrings.aok(), UiStrings.FvB(), UiStrings.Fvb(), UiStrings.aFv(), UiStrings.EdY(), UiStrings.FvC(), UiStrings.Fvc(), UiStrings.FvD(),
                UiStrings.Fvd(), UiStrings.FvE() });
        }

        /// <summary>
        /// Returns false whenever DaqiqKnowledgeBase.IsScreenLocatorIntent accepts the message,
        /// before any term is checked. Locator-style messages stay out of this branch even when
        /// they contain trend terms.
        /// </summary>
        private static bool IsSalesTrendQuery(string message)
        {
            if (DaqiqKnowledgeBase.IsScreenLocatorIntent(message))
                return false;
            return ContainsAnyTerm(message, new string[] { UiStrings.Bgn(), UiStrings.Fve(), UiStrings.Fkz(), UiStrings.FVv(), UiStrings.FVW(), UiStrings.FVw(), UiStrings.FvF() });
        }

        /// <summary>
        /// Applies the same screen-locator guard as IsSalesTrendQuery before a plain list test.
        /// </summary>
        private static bool IsCashFlowQuery(string message)
        {
            if (DaqiqKnowledgeBase.IsScreenLocatorIntent(message))
                return false;
            return ContainsAnyTerm(message, new string[] { UiStrings.FLA(), UiStrings.kA(), UiStrings.Fvf(), UiStrings.FvG(), UiStrings.Fvg(), UiStrings.FvH(), UiStrings.Fvh(), UiStrings.FvI() });
        }

        /// <summary>
        /// Applies the same screen-locator guard before the list test, so the result can differ
        /// from IsPayablesQuery for a similar message.
        /// </summary>
        private static bool IsReceivablesQuery(string message)
        {
            if (DaqiqKnowledgeBase.IsScreenLocatorIntent(message))
                return false;
            return ContainsAnyTerm(message, new string[] { UiStrings.aeE(), UiStrings.Fvi(), UiStrings.FvJ(), UiStrings.Fvj(), UiStrings.aeF(), UiStrings.FvK(), UiStrings.FLd(), UiStrings.Fvk() });
        }

        /// <summary>
        /// Unlike IsReceivablesQuery, no screen-locator guard runs here, so a locator-style message
        /// containing these terms still returns true.
        /// </summary>
        private static bool IsPayablesQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.FvL(), UiStrings.Fvl(), UiStrings.FvM(), UiStrings.Fvm(), UiStrings.FvN(), UiStrings.Fvn(), UiStrings.FLX(), UiStrings.FvO() });
        }

        private static bool IsTaxQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.Fvo(), UiStrings.FvP(), UiStrings.Fvp(), UiStrings.FLV(), UiStrings.FvQ(), UiStrings.Fvq() });
        }

        private static bool IsInventoryValueQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.FvR(), UiStrings.FLu(), UiStrings.Fvr(), UiStrings.FvS(), UiStrings.Fvs(), UiStrings.FvT(), UiStrings.Fvt(), UiStrings.FvU() });
        }

        private static bool IsBranchQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.Fvu(), UiStrings.FLw(), UiStrings.FvV(), UiStrings.Fvv(), UiStrings.FvW(), UiStrings.Fvw() });
        }

        private static bool IsEmployeeQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.FlF(), UiStrings.FvX(), UiStrings.Fvx(), UiStrings.FvY(), UiStrings.Fvy(), UiStrings.FvZ(), UiStrings.Fvz(), UiStrings.FWA() });
        }

        private static bool IsSupplierQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.FLo(), UiStrings.FWa(), UiStrings.FWB(), UiStrings.FWb(), UiStrings.FWC(), UiStrings.FWc(), UiStrings.FWD(), UiStrings.cUI() });
        }

        private static bool IsPricingQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.Flw(), UiStrings.FWd(), UiStrings.FWE(), UiStrings.FWe(), UiStrings.FWF(), UiStrings.FWf(), UiStrings.FWG() });
        }

        private static bool IsDiscountQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.FlN(), UiStrings.FWg(), UiStrings.FWH(), UiStrings.FWh(), UiStrings.FWI(), UiStrings.FWi(), UiStrings.FWJ() });
        }

        private static bool IsReturnsQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.Fln(), UiStrings.FWj(), UiStrings.FWK(), UiStrings.FWk(), UiStrings.FWL(), UiStrings.FWl(), UiStrings.FWM(), UiStrings.FWm() });
        }

        private static bool IsOrdersQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.FlX(), UiStrings.FWN(), UiStrings.FWn(), UiStrings.FWO(), UiStrings.FWo(), UiStrings.FWP() });
        }

        /// <summary>
        /// There are two ways to return true: any term from the first list on its own, or at least
        /// one topic term together with at least one context term. The topic terms FtE and awY also
        /// belong to ClassifyPrimaryIntent's first list.
        /// </summary>
        private static bool IsMixedQuery(string message)
        {
            if (ContainsAnyTerm(message, new string[] {
                UiStrings.aTV(), UiStrings.FWp(), UiStrings.aTW(), UiStrings.FWQ(), UiStrings.FWq(), UiStrings.FWR(), UiStrings.FWr(), UiStrings.FWS(), UiStrings.FWs(), UiStrings.FWT(),
                UiStrings.FWt(), UiStrings.FWU(), UiStrings.FWu(), UiStrings.FWV(), UiStrings.FWv(), UiStrings.FWW(), UiStrings.FWw(), UiStrings.FWX(), UiStrings.FWx(), UiStrings.FWY(),
                UiStrings.FWy(), UiStrings.FWZ(), UiStrings.FWz(), UiStrings.FwA(), UiStrings.Fwa(), UiStrings.FwB() }))
                return true;
            bool hasTopic = ContainsAnyTerm(message, new string[] {
                UiStrings.FtE(), UiStrings.Fwb(), UiStrings.awY(), UiStrings.FwC(), UiStrings.Fwc(), UiStrings.FwD(), UiStrings.Fwd(), UiStrings.FwE(), UiStrings.Fwe(), UiStrings.FwF() });
            bool hasContext = ContainsAnyTerm(message, new string[] {
                UiStrings.Fwf(), UiStrings.FwG(), UiStrings.Fwg(), UiStrings.FwH(), UiStrings.Fwh(), UiStrings.FpW(), UiStrings.EUz(), UiStrings.FwI(), UiStrings.Fwi(), UiStrings.FwJ(),
                UiStrings.EIS(), UiStrings.ajN(), UiStrings.FOG(), UiStrings.FpH(), UiStrings.Fwj(), UiStrings.FpJ(), UiStrings.Fpi() });
            // Both flags are already computed, so the non-short-circuit & gives the same result as
            // &&; both ContainsAnyTerm calls run regardless.
            return hasTopic & hasContext;
        }

        /// <summary>
        /// Calls string.Contains directly instead of ContainsAnyTerm, so the match is ordinal and
        /// case-sensitive. With no guard, a null message throws NullReferenceException.
        /// </summary>
        private static bool ContainsInsightsKeyword(string message)
        {
            return message.Contains(UiStrings.FwK());
        }

        /// <summary>
        /// aIR in this list is also one of the fixed suggestions attached by
        /// TryBuildSuggestedReply.
        /// </summary>
        private static bool IsBudgetQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.aIR(), UiStrings.Fwk(), UiStrings.FwL(), UiStrings.Fwl(), UiStrings.FwM(), UiStrings.Fwm() });
        }

        private static bool IsForecastQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] {
                UiStrings.FwN(), UiStrings.Fwn(), UiStrings.ia(), UiStrings.FwO(), UiStrings.Fwo(), UiStrings.FwP(), UiStrings.Fwp(), UiStrings.FwQ(), UiStrings.Fwq(), UiStrings.BsR(),
                UiStrings.FwR() });
        }

        private static bool IsAlertQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] {
                UiStrings.Fwr(), UiStrings.FwS(), UiStrings.ctD(), UiStrings.Fws(), UiStrings.FwT(), UiStrings.Fwt(), UiStrings.FwU(), UiStrings.Fwu(), UiStrings.FwV(), UiStrings.Fwv() });
        }

        private static bool IsGoalQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.aiV(), UiStrings.FwW(), UiStrings.Fww(), UiStrings.FwX(), UiStrings.Fwx(), UiStrings.FwY() });
        }

        private static bool IsCapacityQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.aiT(), UiStrings.atF(), UiStrings.Fwy(), UiStrings.FwZ(), UiStrings.Fwz(), UiStrings.FXA() });
        }

        private static bool IsAgingQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.FXa(), UiStrings.FXB(), UiStrings.FXb(), UiStrings.FXC(), UiStrings.FXc(), UiStrings.bNh(), UiStrings.FXD() });
        }

        private static bool IsTimeframeQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] {
                UiStrings.FNT(), UiStrings.FXd(), UiStrings.aiQ(), UiStrings.FXE(), UiStrings.FXe(), UiStrings.aKE(), UiStrings.FXF(), UiStrings.FXf(), UiStrings.FXG(), UiStrings.FXg() });
        }

        private static bool IsProductQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.cpw(), UiStrings.FXH(), UiStrings.FXh(), UiStrings.FXI(), UiStrings.FXi(), UiStrings.FXJ(), UiStrings.FXj() });
        }

        private static bool IsCategoryQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.aTH(), UiStrings.FXK(), UiStrings.FXk(), UiStrings.FXL(), UiStrings.FXl(), UiStrings.FXM(), UiStrings.FXm(), UiStrings.FXN() });
        }

        private static bool IsLocationQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.FXn(), UiStrings.FXO(), UiStrings.FXo(), UiStrings.FXP(), UiStrings.FXp(), UiStrings.FXQ(), UiStrings.FXq(), UiStrings.FXR() });
        }

        private static bool IsPaymentQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.FoV(), UiStrings.FNB(), UiStrings.FXr(), UiStrings.FXS(), UiStrings.FXs(), UiStrings.FXT(), UiStrings.FoZ() });
        }

        private static bool IsUserQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.Fno(), UiStrings.FXt(), UiStrings.egI(), UiStrings.FXU(), UiStrings.FXu(), UiStrings.FXV(), UiStrings.FXv(), UiStrings.FXW(), UiStrings.FXw() });
        }

        /// <summary>
        /// Fub in this list is also an IsSalesQuery inclusion term, so a message can pass both
        /// tests.
        /// </summary>
        private static bool IsDocumentQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] {
                UiStrings.Fub(), UiStrings.FXX(), UiStrings.FXx(), UiStrings.bfh(), UiStrings.FXY(), UiStrings.DBV(), UiStrings.FXy(), UiStrings.FXZ(), UiStrings.FXz(), UiStrings.FxA(),
                UiStrings.Fxa(), UiStrings.FxB(), UiStrings.bfp(), UiStrings.Fxb(), UiStrings.FxC() });
        }

        private static bool IsTransferQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] {
                UiStrings.Fxc(), UiStrings.FxD(), UiStrings.FLK(), UiStrings.CUB(), UiStrings.Fxd(), UiStrings.FxE(), UiStrings.bVm(), UiStrings.Fxe(), UiStrings.FxF(), UiStrings.Fxf(),
                UiStrings.FxG(), UiStrings.Fxg(), UiStrings.FxH() });
        }

        private static bool IsCalendarQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.Foe(), UiStrings.Fof(), UiStrings.Fog(), UiStrings.FoH(), UiStrings.FoL(), UiStrings.Fxh() });
        }

        private static bool IsAccountQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.FoJ(), UiStrings.Foi(), UiStrings.Foj(), UiStrings.FoK(), UiStrings.Fok(), UiStrings.FxI() });
        }

        private static bool IsHelpQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] {
                UiStrings.Fol(), UiStrings.Fnn(), UiStrings.Fxi(), UiStrings.FxJ(), UiStrings.Fxj(), UiStrings.FoM(), UiStrings.Fom(), UiStrings.FxK(), UiStrings.Fxk(), UiStrings.FoN(),
                UiStrings.Fon(), UiStrings.FxL(), UiStrings.Fxl(), UiStrings.FxM() });
        }

        /// <summary>
        /// ahs in this list is also the first suggestion attached by BuildInsightsReply.
        /// </summary>
        private static bool IsGreetingQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] {
                UiStrings.Fxm(), UiStrings.Fje(), UiStrings.FxN(), UiStrings.Fxn(), UiStrings.FxO(), UiStrings.Fxo(), UiStrings.FxP(), UiStrings.Fxp(), UiStrings.FxQ(), UiStrings.Fxq(),
                UiStrings.FxR(), UiStrings.Fxr(), UiStrings.FxS(), UiStrings.Fxs(), UiStrings.FxT(), UiStrings.Fxt(), UiStrings.FxU(), UiStrings.Fxu(), UiStrings.FxV(), UiStrings.ahs(),
                UiStrings.Fxv(), UiStrings.DaV(), UiStrings.FxW(), UiStrings.Fxw(), UiStrings.FxX(), UiStrings.Fxx(), UiStrings.FxY() });
        }

        /// <summary>
        /// Builds the reply for an insights request. Suggestions are assigned before the try block,
        /// so both the success reply and the failure reply carry them. On success the text is a
        /// header line, the metric block from BuildInsightsText and the service's summary text, and
        /// the packet is attached. Any exception thrown while building or formatting is logged and
        /// replaced by a fixed message, and InsightsPacket is not assigned on that path.
        /// </summary>
        private AiChatReply BuildInsightsReply()
        {
            AiChatReply reply = new AiChatReply();
            // Fxy, FxZ and FLo are also terms of IsTrendQuery, IsCompareQuery and IsSupplierQuery
            // respectively.
            reply.Suggestions = new List<string> { UiStrings.ahs(), UiStrings.Fxy(), UiStrings.FxZ(), UiStrings.FLo() };
            try
            {
                DaqiqInsightsService service = new DaqiqInsightsService();
                DaqiqInsightsPacket packet = service.Build(0);
                System.Text.StringBuilder response = new System.Text.StringBuilder();
                response.AppendLine(UiStrings.Fxz());
                response.AppendLine(BuildInsightsText(packet));
                response.AppendLine(service.ToArabicSummaryText(packet, false));
                // TrimEnd drops the newline left by the last AppendLine, plus any trailing
                // whitespace from the summary, so the reply does not end in a blank line.
                reply.Text = response.ToString().TrimEnd();
                reply.InsightsPacket = packet;
                return reply;
            }
            catch (Exception exception)
            {
                // The exception is logged at Error severity and then swallowed, so the caller
                // always receives a normal reply instead of an exception.
                DaqiqErrorHandling.TryLogException(exception, DaqiqErrorCategory.General, UiStrings.FYA(), null, UiStrings.Flo(), UiStrings.FYa(), null, null, null, DaqiqErrorSeverity.Error);
                reply.Text = UiStrings.FYB();
                return reply;
            }
        }

        /// <summary>
        /// Writes one line for each of the performance, liquidity, inventory and warnings figures.
        /// A null packet yields an empty string, which BuildInsightsReply still appends as an empty
        /// line. For each line, the section's IsAvailable flag decides whether values are printed
        /// or replaced by the CsU placeholder.
        /// </summary>
        private static string BuildInsightsText(DaqiqInsightsPacket packet)
        {
            if (packet == null)
                return string.Empty;
            DaqiqPerformanceSection performance = packet.Performance;
            DaqiqLiquiditySection liquidity = packet.Liquidity;
            DaqiqInventorySection inventory = packet.Inventory;
            DaqiqWarningsSection warnings = packet.Warnings;
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            // The leading blank line separates this block from the header line that
            // BuildInsightsReply writes just before it.
            text.AppendLine();
            text.AppendLine(UiStrings.FYb());
            text.AppendLine(UiStrings.FYC() + FormatOptionalMetric(performance.IsAvailable, performance.Sales));
            // With performance available, the line is FYc, the formatted GrossProfit, FYD, the
            // formatted GrossMarginPct and adX. When it is unavailable, the line is FYc, CsU and
            // EmptyValueText. The margin call passes true because the conditional has already
            // checked IsAvailable.
            text.AppendLine(UiStrings.FYc() + FormatOptionalMetric(performance.IsAvailable, performance.GrossProfit) + (performance.IsAvailable ? UiStrings.FYD() + FormatOptionalMetric(true, performance.GrossMarginPct) + UiStrings.adX() : UiStrings.EmptyValueText()));
            text.AppendLine(UiStrings.FYd() + FormatOptionalMetric(performance.IsAvailable, performance.NetProfit) + (performance.IsAvailable ? UiStrings.FYD() + FormatOptionalMetric(true, performance.NetMarginPct) + UiStrings.adX() : UiStrings.EmptyValueText()));
            text.AppendLine(UiStrings.FYE() + FormatOptionalMetric(liquidity.IsAvailable, liquidity.CashClosing));
            // The same pattern applies: ReceivablesOver90Pct is appended between FYF and adX only
            // when liquidity is available.
            text.AppendLine(UiStrings.FYe() + FormatOptionalMetric(liquidity.IsAvailable, liquidity.Receivables) + (liquidity.IsAvailable ? UiStrings.FYF() + FormatOptionalMetric(true, liquidity.ReceivablesOver90Pct) + UiStrings.adX() : UiStrings.EmptyValueText()));
            text.AppendLine(UiStrings.FYf() + FormatOptionalMetric(liquidity.IsAvailable, liquidity.CurrentRatio));
            // Inventory uses FYg and FYH around TurnoverRatio instead of the FYD and adX pair used
            // for the percentages.
            text.AppendLine(UiStrings.FYG() + FormatOptionalMetric(inventory.IsAvailable, inventory.InventoryValueStockReport) + (inventory.IsAvailable ? UiStrings.FYg() + FormatOptionalMetric(true, inventory.TurnoverRatio) + UiStrings.FYH() : UiStrings.EmptyValueText()));
            // Only the number of warnings is printed, through FormatInt, not their content. An
            // unavailable section prints CsU in place of the count.
            text.AppendLine(UiStrings.FYh() + (warnings.IsAvailable ? FormatInt(warnings.Warnings.Count) + UiStrings.FYI() : UiStrings.CsU()));
            return text.ToString();
        }

        /// <summary>
        /// Returns the CsU placeholder when the metric is unavailable. Otherwise it formats the
        /// decimal with a format string from UiStrings under InvariantCulture, so the output does
        /// not follow the user's UI culture.
        /// </summary>
        private static string FormatOptionalMetric(bool isAvailable, decimal value)
        {
            if (!isAvailable)
                return UiStrings.CsU();
            return value.ToString(UiStrings.ET(), CultureInfo.InvariantCulture);
        }

        private static bool IsCompareQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] {
                UiStrings.FYi(), UiStrings.DMd(), UiStrings.FxZ(), UiStrings.FYJ(), UiStrings.FYj(), UiStrings.FOj(), UiStrings.FOK(), UiStrings.FOk(), UiStrings.FNn(), UiStrings.arK(),
                UiStrings.FYK(), UiStrings.FYk(), UiStrings.Dmb(), UiStrings.FYL(), UiStrings.CSN() });
        }

        /// <summary>
        /// Needs an advisory term and a false IsCompareQuery, so a message that also contains any
        /// comparison term is never treated as advisory.
        /// </summary>
        private static bool IsAdvisoryQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.FYl(), UiStrings.FYM(), UiStrings.ajh(), UiStrings.FYm(), UiStrings.FYN(), UiStrings.FYn() }) && !IsCompareQuery(message);
        }

        private static bool IsSummaryQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.iI(), UiStrings.FYO(), UiStrings.FYo(), UiStrings.FYP(), UiStrings.FYp() });
        }

        private static bool IsExportQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.Cjh(), UiStrings.FYQ(), UiStrings.FYq(), UiStrings.FYR(), UiStrings.FYr() });
        }

        private static bool IsTrendQuery(string message)
        {
            return ContainsAnyTerm(message, new string[] { UiStrings.Fxy(), UiStrings.FYS(), UiStrings.FYs(), UiStrings.FYT(), UiStrings.FYt(), UiStrings.FYU(), UiStrings.FYu() });
        }

        /// <summary>
        /// The reply comes only from ExpressionEvaluator.TryEvaluate. When the evaluator fails,
        /// reply stays null and the method returns false. On success the text joins the FYV prefix,
        /// the expression string the evaluator returns, a UiStrings separator and the result
        /// formatted with FYv under InvariantCulture, followed by four fixed suggestions.
        /// </summary>
        private static bool TryBuildSuggestedReply(string message, out AiChatReply reply)
        {
            // An out parameter must be assigned on every path, so reply is cleared before the
            // evaluator is called.
            reply = null;
            decimal result;
            string expression, detail;
            if (!ExpressionEvaluator.TryEvaluate(message, out result, out expression, out detail))
                return false;
            reply = new AiChatReply
            {
                Text = UiStrings.FYV() + expression + UiStrings.LK() + result.ToString(UiStrings.FYv(), CultureInfo.InvariantCulture),
                Suggestions = new List<string> { UiStrings.FYW(), UiStrings.FLy(), UiStrings.FLF(), UiStrings.aIR() }
            };
            return true;
        }

        /// <summary>
        /// Returns a positive day count read from the message, else a count implied by fixed
        /// keywords, else defaultDays. A null or whitespace message returns defaultDays before the
        /// regex runs.
        /// </summary>
        private static int ParseDayCount(string message, int defaultDays)
        {
            if (string.IsNullOrWhiteSpace(message))
                return defaultDays;
            // The pattern comes from UiStrings.FYw, and only its first capture group is read. If
            // that group did not take part in the match, its Value is empty, TryParse fails, and
            // control falls through to the keyword checks.
            Match match = Regex.Match(message, UiStrings.FYw());
            int days;
            // A capture of 14 returns 14. A capture of 0, a negative number, or digits too large
            // for int (int.TryParse returns false on overflow) are rejected and fall through to
            // the keywords instead of raising an error.
            if (match.Success && int.TryParse(match.Groups[1].Value, out days) && days > 0)
                return days;
            // The keyword checks run in the fixed order 1, 2, 7, 30. A message containing both bUj
            // and bVE therefore returns 1, and the later checks never see it.
            if (message.Contains(UiStrings.bUj()))
                return 1;
            if (message.Contains(UiStrings.FYX()) || message.Contains(UiStrings.FYx()))
                return 2;
            if (message.Contains(UiStrings.FYY()) || message.Contains(UiStrings.FYy()))
                return 7;
            if (message.Contains(UiStrings.bVE()))
                return 30;
            return defaultDays;
        }
    }
}
