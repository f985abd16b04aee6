/*
 * Maps WinForms screens and string keys to DaqiqScreenGuide help content: an icon, badge, title,
 * subtitle, menu path and coloured bullet sections. ResolveFormGuideKey turns a form and an
 * optional navigation name into a key, and Resolve turns that key into a guide. Resolve first
 * normalizes the key through KeyAliases and the navigation catalog, then looks it up in a lazily
 * built, case-insensitive table of curated guides. Keys that match a disclosure-code pattern get a
 * generated report guide, and anything else gets a fallback assembled from the knowledge base, the
 * report help catalog and the navigation catalog. Curated and generated guides are copied by
 * EnrichGuide before they are returned, so flyout additions never touch the cached table. Lookups
 * into the disclosure, help, knowledge and navigation catalogs catch their own exceptions and
 * treat a failure as "not found".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Static, so every window shares one curated table and one alias map. The public entry points
    /// are ResolveFormGuideKey and Resolve; every other member is a private helper they call.
    /// </summary>
    public static class DaqiqScreenGuideCatalog
    {
        /// <summary>
        /// Lock object for the lazy build of _curated in GetCuratedGuides. It is taken on every
        /// call, not only the first, so two threads cannot each build and publish a separate table.
        /// </summary>
        private static readonly object SyncObj = new object();

        /// <summary>
        /// Curated guides keyed case-insensitively by guide key and by each alias passed to Set.
        /// Stays null until the first GetCuratedGuides call and is then reused for the life of the
        /// process; the cached guide objects are only read, because EnrichGuide copies one before
        /// it is returned.
        /// </summary>
        private static Dictionary<string, DaqiqScreenGuide> _curated;

        /// <summary>
        /// Maps alternative screen identifiers to one canonical guide key, compared ignoring case.
        /// NormalizeKey applies it once and does not chain, so if a target were itself a key here
        /// it would not be followed again. Self-mapping entries such as ArabicDashboard still stop
        /// the navigation-catalog step in NormalizeKey from rewriting that key. Indexer-style
        /// initializers overwrite a repeated key instead of throwing, so the last entry for a key
        /// (ignoring case) wins, while a null key would throw during type initialization. A target
        /// need not name a curated guide; Resolve then builds a dynamic or fallback guide for it.
        /// </summary>
        private static readonly Dictionary<string, string> KeyAliases
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [RalveDor.Properties.Resource.ArabicDashboard] = RalveDor.Properties.Resource.ArabicDashboard,
                [RalveDor.Properties.Resource.ArabicHomeDashboard] = RalveDor.Properties.Resource.ArabicDashboard,
                [RalveDor.Properties.Resource.ArabicMain] = RalveDor.Properties.Resource.ArabicDashboard,
                [RalveDor.Properties.Resource.ArabicUserRoles] = RalveDor.Properties.Resource.ArabicHomeUsersCommand,
                [RalveDor.Properties.Resource.GuideAlias05] = RalveDor.Properties.Resource.GuideKey26,
                [RalveDor.Properties.Resource.GuideAlias06] = RalveDor.Properties.Resource.GuideKey26,
                [RalveDor.Properties.Resource.GuideAlias07] = RalveDor.Properties.Resource.GuideKey26,
                [RalveDor.Properties.Resource.GuideAlias08] = RalveDor.Properties.Resource.GuideKey01,
                [RalveDor.Properties.Resource.GuideAlias09] = RalveDor.Properties.Resource.GuideKey01,
                [RalveDor.Properties.Resource.GuideAlias10] = RalveDor.Properties.Resource.GuideKey02,
                [RalveDor.Properties.Resource.GuideAlias11] = RalveDor.Properties.Resource.GuideKey03,
                [RalveDor.Properties.Resource.GuideAlias12] = RalveDor.Properties.Resource.GuideKey03,
                [RalveDor.Properties.Resource.GuideAlias13] = RalveDor.Properties.Resource.GuideKey04,
                [RalveDor.Properties.Resource.GuideAlias14] = RalveDor.Properties.Resource.GuideKey05,
                [RalveDor.Properties.Resource.GuideAlias15] = RalveDor.Properties.Resource.GuideKey06,
                [RalveDor.Properties.Resource.GuideAlias16] = RalveDor.Properties.Resource.AliasTarget16,
                [RalveDor.Properties.Resource.GuideAlias17] = RalveDor.Properties.Resource.AliasTarget17,
                [RalveDor.Properties.Resource.GuideAlias18] = RalveDor.Properties.Resource.GuideKey07,
                [RalveDor.Properties.Resource.GuideAlias19] = RalveDor.Properties.Resource.GuideKey08,
                [RalveDor.Properties.Resource.GuideAlias20] = RalveDor.Properties.Resource.AliasTarget20,
                [RalveDor.Properties.Resource.GuideAlias21] = RalveDor.Properties.Resource.GuideKey09,
                [RalveDor.Properties.Resource.GuideAlias22] = RalveDor.Properties.Resource.GuideKey09,
                [RalveDor.Properties.Resource.GuideAlias23] = RalveDor.Properties.Resource.GuideKey09,
                [RalveDor.Properties.Resource.GuideAlias24] = RalveDor.Properties.Resource.GuideKey10,
                [RalveDor.Properties.Resource.GuideAlias25] = RalveDor.Properties.Resource.GuideKey10,
                [RalveDor.Properties.Resource.GuideAlias26] = RalveDor.Properties.Resource.GuideKey14,
                [RalveDor.Properties.Resource.GuideAlias27] = RalveDor.Properties.Resource.GuideKey14,
                [RalveDor.Properties.Resource.AliasTarget28] = RalveDor.Properties.Resource.AliasTarget28,
                [RalveDor.Properties.Resource.GuideAlias29] = RalveDor.Properties.Resource.AliasTarget29,
                [RalveDor.Properties.Resource.GuideAlias30] = RalveDor.Properties.Resource.AliasTarget30,
                [RalveDor.Properties.Resource.GuideAlias31] = RalveDor.Properties.Resource.AliasTarget30,
                [RalveDor.Properties.Resource.GuideAlias32] = RalveDor.Properties.Resource.GuideKey12,
                [RalveDor.Properties.Resource.GuideAlias33] = RalveDor.Properties.Resource.GuideKey13,
                [RalveDor.Properties.Resource.GuideAlias34] = RalveDor.Properties.Resource.GuideKey13,
                [RalveDor.Properties.Resource.GuideAlias35] = RalveDor.Properties.Resource.AliasTarget35,
                [RalveDor.Properties.Resource.GuideAlias36] = RalveDor.Properties.Resource.AliasTarget36,
                [RalveDor.Properties.Resource.GuideAlias37] = RalveDor.Properties.Resource.AliasTarget36,
                [RalveDor.Properties.Resource.GuideAlias38] = RalveDor.Properties.Resource.AliasTarget38,
                [RalveDor.Properties.Resource.GuideAlias39] = RalveDor.Properties.Resource.AliasTarget39,
                [RalveDor.Properties.Resource.GuideAlias40] = RalveDor.Properties.Resource.GuideKey11,
                [RalveDor.Properties.Resource.GuideAlias41] = RalveDor.Properties.Resource.GuideKey11,
                [RalveDor.Properties.Resource.GuideAlias42] = RalveDor.Properties.Resource.AliasTarget42,
                [RalveDor.Properties.Resource.GuideAlias43] = RalveDor.Properties.Resource.AliasTarget43,
                [RalveDor.Properties.Resource.GuideAlias44] = RalveDor.Properties.Resource.AliasTarget44,
                [RalveDor.Properties.Resource.GuideAlias45] = RalveDor.Properties.Resource.AliasTarget45,
                [RalveDor.Properties.Resource.GuideAlias46] = RalveDor.Properties.Resource.AliasTarget46,
                [RalveDor.Properties.Resource.GuideAlias47] = RalveDor.Properties.Resource.AliasTarget47,
                [RalveDor.Properties.Resource.GuideAlias48] = RalveDor.Properties.Resource.AliasTarget48,
                [RalveDor.Properties.Resource.GuideAlias49] = RalveDor.Properties.Resource.GuideKey17,
                [RalveDor.Properties.Resource.GuideAlias50] = RalveDor.Properties.Resource.GuideKey17,
                [RalveDor.Properties.Resource.GuideAlias51] = RalveDor.Properties.Resource.AliasTarget51,
                [RalveDor.Properties.Resource.GuideAlias52] = RalveDor.Properties.Resource.AliasTarget52,
                [RalveDor.Properties.Resource.GuideAlias53] = RalveDor.Properties.Resource.GuideKey18,
                [RalveDor.Properties.Resource.GuideAlias54] = RalveDor.Properties.Resource.GuideKey18,
                [RalveDor.Properties.Resource.GuideAlias55] = RalveDor.Properties.Resource.GuideKey19,
                [RalveDor.Properties.Resource.GuideAlias56] = RalveDor.Properties.Resource.GuideKey19,
                [RalveDor.Properties.Resource.GuideAlias57] = RalveDor.Properties.Resource.GuideKey20,
                [RalveDor.Properties.Resource.GuideAlias58] = RalveDor.Properties.Resource.GuideKey20,
                [RalveDor.Properties.Resource.GuideAlias59] = RalveDor.Properties.Resource.AliasTarget59,
                [RalveDor.Properties.Resource.GuideAlias60] = RalveDor.Properties.Resource.GuideKey22,
                [RalveDor.Properties.Resource.GuideAlias61] = RalveDor.Properties.Resource.GuideKey22,
                [RalveDor.Properties.Resource.GuideAlias62] = RalveDor.Properties.Resource.AliasTarget62,
                [RalveDor.Properties.Resource.GuideAlias63] = RalveDor.Properties.Resource.AliasTarget63,
                [RalveDor.Properties.Resource.GuideAlias64] = RalveDor.Properties.Resource.AliasTarget64,
                [RalveDor.Properties.Resource.GuideAlias65] = RalveDor.Properties.Resource.AliasTarget65,
                [RalveDor.Properties.Resource.GuideAlias66] = RalveDor.Properties.Resource.AliasTarget66,
                [RalveDor.Properties.Resource.GuideAlias67] = RalveDor.Properties.Resource.AliasTarget67,
                [RalveDor.Properties.Resource.GuideAlias68] = RalveDor.Properties.Resource.AliasTarget68,
                [RalveDor.Properties.Resource.GuideAlias69] = RalveDor.Properties.Resource.AliasTarget69,
            };

        #region Lookup

        /// <summary>
        /// Chooses the guide key for a form being shown. It tries sources in a fixed order and
        /// returns at the first hit: no form, a report host's active key, the main MDI form's
        /// title, the navigation entry named navName, a string property found by reflection, the
        /// form's Name, and finally its runtime type name. The result is meant for Resolve, which
        /// normalizes again; the MDI title branch returns its keys without normalizing them.
        /// </summary>
        public static string ResolveFormGuideKey(Form form, string navName = null)
        {
            // With no form, the navigation name decides. A missing or blank one ends at
            // ArabicDashboard, because NormalizeKey maps empty input there too.
            if (form == null) return NormalizeKey(navName ?? RalveDor.Properties.Resource.ArabicDashboard);

            // A report host can switch between reports, so its current ActiveGuideKey takes
            // priority. A blank key falls through to the generic checks below, which then treat
            // the host as an ordinary form.
            if (form is AppForms.WpfNative.Reports.DaqiqReportHost host)
            {
                var guideKey = host.ActiveGuideKey;
                if (!string.IsNullOrWhiteSpace(guideKey))
                    return NormalizeKey(guideKey);
            }

            // Matching uses the short type name rather than the namespace-qualified one, and
            // ignores case.
            var runtimeName = form.GetType().Name;
            // The main MDI form hosts several tools and is told apart by its window title. The
            // checks run in order and the first match wins, so a title containing both
            // TaxInvoiceKeyword and ArabicManager returns ArabicSelfBackup before the broader
            // TaxInvoiceKeyword check further down can return ArabicTrialBalance. The six keys
            // returned here are exactly the aliases GetCuratedGuides registers for the
            // ArabicMdiMainForm guide.
            if (string.Equals(runtimeName, RalveDor.Properties.Resource.ArabicMdiMainForm, StringComparison.OrdinalIgnoreCase))
            {
                // A null title becomes empty so the Contains calls below are never made on null.
                var title = form.Text ?? string.Empty;
                if (title.Contains(UiStrings.TaxInvoiceKeyword()) && title.Contains(RalveDor.Properties.Resource.ArabicManager))
                    return RalveDor.Properties.Resource.ArabicSelfBackup;
                if (title.Contains(RalveDor.Properties.Resource.ArabicSelfRestore) && title.Contains(RalveDor.Properties.Resource.ArabicManager))
                    return RalveDor.Properties.Resource.ArabicSelfRestoreKey;
                // Permissions is tested before users, so a title containing both words returns the
                // permissions key.
                if (title.Contains(RalveDor.Properties.Resource.ArabicPermissions))
                    return RalveDor.Properties.Resource.ArabicPermissionsKey;
                if (title.Contains(RalveDor.Properties.Resource.ArabicUsers))
                    return RalveDor.Properties.Resource.ArabicUsersKey;
                // Either report word in the title selects the same accounts-receivable key.
                if (title.Contains(RalveDor.Properties.Resource.ArabicAccountsReceivableReport) ||
                    title.Contains(RalveDor.Properties.Resource.ArabicNationalIdReport))
                    return RalveDor.Properties.Resource.ArabicAccountsReceivableKey;
                // Reached only when the title has TaxInvoiceKeyword without ArabicManager, because
                // the combined case already returned above.
                if (title.Contains(UiStrings.TaxInvoiceKeyword()))
                    return RalveDor.Properties.Resource.ArabicTrialBalance;
                // Any other main-form title falls back to the form's own curated guide key.
                return RalveDor.Properties.Resource.ArabicMdiMainForm;
            }

            // For other forms, the navigation entry that opened them wins when it carries a
            // permission key. An entry without one, or a name the catalog does not know, continues
            // to the reflection probe.
            if (!string.IsNullOrWhiteSpace(navName))
            {
                var nav = FindNavItem(navName);
                if (nav != null && !string.IsNullOrWhiteSpace(nav.PermissionKey))
                    return NormalizeKey(nav.PermissionKey);
            }

            try
            {
                // Looks up an instance property, public or not, whose name is held in
                // ArabicActiveGuideKeyProperty, so any form type can supply a key through a
                // property of that name.
                var prop = form.GetType().GetProperty(RalveDor.Properties.Resource.ArabicActiveGuideKeyProperty,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Only string properties are read. A property of another type, or a null or blank
                // value, continues to the Name check, and any exception from the getter is
                // swallowed by the catch below.
                if (prop != null && prop.PropertyType == typeof(string))
                {
                    if (prop.GetValue(form, null) is string explicitKey && !string.IsNullOrWhiteSpace(explicitKey))
                        return NormalizeKey(explicitKey);
                }
            }
            catch
            {
                // Ignore reflection-only discovery failures and fall back to runtime key resolution.
            }

            // The form's Name is used when it is set and differs, ignoring case, from
            // ArabicDaqiqWpfHost. A blank Name or that host name leaves the runtime type name as
            // the last resort.
            if (!string.IsNullOrWhiteSpace(form.Name) &&
                !string.Equals(form.Name, RalveDor.Properties.Resource.ArabicDaqiqWpfHost, StringComparison.OrdinalIgnoreCase))
                return NormalizeKey(form.Name);

            // A type name is never blank, so NormalizeKey always has something to look up on this
            // last path.
            return NormalizeKey(runtimeName);
        }

        /// <summary>
        /// Returns a guide for any key and never null. It picks a curated guide if the normalized
        /// key is in the table, a generated report guide if the key matches the disclosure-code
        /// pattern, and otherwise a fallback assembled from catalogs. overrideTitle and extraFlyout
        /// work differently per path: EnrichGuide uses overrideTitle only when the guide has no
        /// title and adds flyout topics as their own section, while BuildFallbackGuide ranks
        /// overrideTitle behind catalog titles and folds the topics into the how-to section.
        /// </summary>
        public static DaqiqScreenGuide Resolve(string rawKey, string overrideTitle = null, HelpFlyoutContent extraFlyout = null)
        {
            // Normalizing first lets every alias, navigation name and permission key reach the
            // same curated entry; a null or blank rawKey becomes ArabicDashboard.
            var key = NormalizeKey(rawKey);
            var curated = GetCuratedGuides();

            DaqiqScreenGuide found = null;
            // NormalizeKey already replaces blank input, so this guard only protects the lookup;
            // TryGetValue leaves found null on a miss.
            if (!string.IsNullOrWhiteSpace(key))
                curated.TryGetValue(key, out found);

            // Dynamic guides are tried only after a curated miss, so a curated entry always wins
            // over the pattern. A key qualifies by starting with ArabicCurly or ending with
            // AccountingCodeSuffix, both compared ignoring case. Dynamic guides are built afresh
            // on each call and are not cached.
            if (found == null && !string.IsNullOrWhiteSpace(key) &&
                (key.StartsWith(RalveDor.Properties.Resource.ArabicCurly, StringComparison.OrdinalIgnoreCase) ||
                 key.EndsWith(RalveDor.Properties.Resource.AccountingCodeSuffix, StringComparison.OrdinalIgnoreCase)))
                found = BuildDynamicGuide(key);

            // Curated and dynamic guides go through EnrichGuide, which copies them.
            // BuildFallbackGuide already returns a fresh object and has used the title and flyout
            // itself.
            return found != null
                ? EnrichGuide(found, overrideTitle, extraFlyout)
                : BuildFallbackGuide(key, overrideTitle, extraFlyout);
        }

        /// <summary>
        /// Canonical guide key for a legacy/runtime identifier. Explicit aliases and
        /// any navigation tile bound to the same permission key share one key, while
        /// unmapped keys are preserved as they are.
        /// </summary>
        private static string NormalizeKey(string key)
        {
            // Null becomes empty and surrounding spaces are dropped, so "  X " and "X" normalize
            // the same way.
            var trimmed = (key ?? string.Empty).Trim();
            // Blank keys map to the dashboard guide key instead of staying empty.
            if (trimmed.Length == 0) return RalveDor.Properties.Resource.ArabicDashboard;

            // An explicit alias wins over the navigation catalog and is returned without a further
            // navigation lookup on its target.
            if (KeyAliases.TryGetValue(trimmed, out var canonical)) return canonical;

            // A key that names a navigation tile is replaced by that tile's permission key. A
            // screen opened from the menu and one identified by its permission then share one
            // guide.
            var nav = FindNavItem(trimmed);
            if (nav != null && !string.IsNullOrWhiteSpace(nav.PermissionKey))
            {
                // The permission key may itself be an alias, so it gets one more alias lookup; the
                // result is not fed back through the navigation catalog.
                if (KeyAliases.TryGetValue(nav.PermissionKey, out var navCanonical)) return navCanonical;
                return nav.PermissionKey;
            }

            // Unknown keys are kept as given, only trimmed, so Resolve can still try the dynamic
            // pattern and the fallback sources on them.
            return trimmed;
        }

        /// <summary>
        /// Returns a new guide built from a cached or dynamic one, never the original, so inserting
        /// a flyout section cannot leak into the shared curated table. Only the menu path, the
        /// title and the extra section can differ from the source.
        /// </summary>
        private static DaqiqScreenGuide EnrichGuide(DaqiqScreenGuide guide, string overrideTitle, HelpFlyoutContent extraFlyout)
        {
            // A guide without its own menu path borrows the navigation path for its key. If no
            // navigation entry matches, the path stays empty.
            var menuPath = guide.MenuPath;
            if (string.IsNullOrWhiteSpace(menuPath))
                menuPath = ResolveMenuPath(guide.Key);

            // Each section is rebuilt with a copied bullet array inside a new list, so the Insert
            // below changes only the copy. The override title fills in only when the source title
            // is blank; a non-blank source title always stays.
            var enriched = new DaqiqScreenGuide
            {
                Key = guide.Key,
                Icon = guide.Icon,
                CategoryBadge = guide.CategoryBadge,
                Title = !string.IsNullOrWhiteSpace(overrideTitle) && string.IsNullOrWhiteSpace(guide.Title) ? overrideTitle : guide.Title,
                Subtitle = guide.Subtitle,
                MenuPath = menuPath,
                Sections = guide.Sections.Select(section => new DaqiqScreenGuideSection(section.Title, section.Tone, section.Bullets.ToArray())).ToList()
            };

            // Flyout topics are considered only when the flyout has at least one topic.
            if (extraFlyout != null && extraFlyout.Topics != null && extraFlyout.Topics.Count > 0)
            {
                // Topics with neither a title nor a body are dropped. Each remaining topic becomes
                // one bullet: BulletPrefix, then the trimmed title followed by OppositionColon (or
                // EmptyValueText for a blank title), then the trimmed body (EmptyValueText when
                // null). A topic titled " Tip " with body " Save first " gives BulletPrefix +
                // "Tip" + OppositionColon + "Save first".
                var topicBullets = extraFlyout.Topics
                    .Where(topic => topic != null && (!string.IsNullOrWhiteSpace(topic.Title) || !string.IsNullOrWhiteSpace(topic.Body)))
                    .Select(topic => RalveDor.Properties.Resource.BulletPrefix + ((string.IsNullOrWhiteSpace(topic.Title) ? UiStrings.EmptyValueText() : topic.Title.Trim() + RalveDor.Properties.Resource.OppositionColon) + (topic.Body ?? UiStrings.EmptyValueText()).Trim()))
                    .ToArray();

                // The flyout section goes in at index two, after the first two sections of the
                // five-section guides built in this class. A guide with fewer sections gets it
                // appended, so a one-section guide takes it at index 1. Its title defaults to
                // ArabicFlyoutHighlights, and its tone is always Blue.
                if (topicBullets.Length > 0)
                    enriched.Sections.Insert(Math.Min(2, enriched.Sections.Count), new DaqiqScreenGuideSection(string.IsNullOrWhiteSpace(extraFlyout.Title) ? RalveDor.Properties.Resource.ArabicFlyoutHighlights : extraFlyout.Title.Trim(), DaqiqGuideSectionTone.Blue, topicBullets));
            }

            return enriched;
        }

        /// <summary>
        /// Generates a report guide for a key shaped like a disclosure or accounting code. It takes
        /// a display name and schedule number from the disclosure catalog, a title and description
        /// from the report help catalog, and account prefixes from DisclosureAccountScope. Each
        /// source is optional: a failing or missing lookup is swallowed and its text replaced by a
        /// fixed resource string, so the method always returns a five-section guide.
        /// </summary>
        private static DaqiqScreenGuide BuildDynamicGuide(string key)
        {
            // An exception from the disclosure catalog is treated the same as an unknown code.
            DisclosureDefinition d = null;
            try { d = DisclosureCatalogHelper.GetByCode(key); }
            catch { }

            // The help entry is optional and supplies a title fallback and a description bullet.
            ReportHelpInfo help = null;
            try { help = ReportHelpCatalog.Get(key); }
            catch { }

            // A missing definition yields schedule 0, which selects the generic report-code label;
            // schedule 7, for example, gives ScheduleNumberArabicLabel formatted with 7.
            var schedule = d?.ScheduleNumber ?? 0;
            var arabicCodeLabel = schedule > 0
                ? string.Format(RalveDor.Properties.Resource.ScheduleNumberArabicLabel, schedule)
                : RalveDor.Properties.Resource.ArabicStandardReportCode;
            // The disclosure display name wins and is prefixed with the code label and the arrow
            // symbol. Without one, the help title is used. Because ?? replaces only null, the
            // fixed ArabicReport + key + ArabicReporrtrSuffix text appears only when there is no
            // help entry or its title is null.
            var title = !string.IsNullOrWhiteSpace(d?.DisplayName)
                ? arabicCodeLabel + RalveDor.Properties.Resource.Symbol_Arrow_LeftRight + d.DisplayName
                : help?.Title ?? RalveDor.Properties.Resource.ArabicReport + key + RalveDor.Properties.Resource.ArabicReporrtrSuffix;

            // Account prefixes for the code, joined for display. An exception or an empty result
            // shows ArabicMultipleAccountsPerBranch instead.
            string[] prefixes = null;
            try { prefixes = DisclosureAccountScope.PrefixesFor(key); }
            catch { }
            var scope = prefixes != null && prefixes.Length > 0 ? string.Join(RalveDor.Properties.Resource.CommaSeparator, prefixes) : RalveDor.Properties.Resource.ArabicMultipleAccountsPerBranch;

            // The overview always has these two lines, which embed the computed title and scope.
            // The help short description is added as a third bullet when present.
            var overview = new List<string>
            {
                RalveDor.Properties.Resource.ArabicDynamicOverviewPrefix + title + RalveDor.Properties.Resource.ArabicLedgerViewLatest,
                RalveDor.Properties.Resource.ArabicBranchesPrefix + scope + RalveDor.Properties.Resource.ArabicDisclosureClosingBalance,
            };
            // The description is trimmed and bulleted; a blank one adds nothing.
            if (help != null && !string.IsNullOrWhiteSpace(help.ShortDescription))
                overview.Add(RalveDor.Properties.Resource.BulletPrefix + help.ShortDescription.Trim());

            // Icon, badge, subtitle and the four sections after the overview are fixed text shared
            // by every dynamic guide; only the key, title, menu path and overview vary. The menu
            // path is ArabicMenuLabel followed by the title rather than a navigation path, and
            // EnrichGuide looks up a navigation path only when it is blank.
            return Build(key, RalveDor.Properties.Resource.ArabicCheckReport, RalveDor.Properties.Resource.ArabicReportsAndQueries,
                title, RalveDor.Properties.Resource.ArabicDynamicGuideSubtitle,
                RalveDor.Properties.Resource.ArabicMenuLabel + title,
                Section(RalveDor.Properties.Resource.ArabicReportOverview, DaqiqGuideSectionTone.Emerald, overview.ToArray()),
                Section(RalveDor.Properties.Resource.ArabicHowToUse, DaqiqGuideSectionTone.Blue,
                    RalveDor.Properties.Resource.ArabicChooseScopeAndPeriod,
                    RalveDor.Properties.Resource.ArabicRunReportAndReview,
                    RalveDor.Properties.Resource.ArabicOpenLedgerReportsForSource,
                    RalveDor.Properties.Resource.ArabicReportStaysOpenForNextRun,
                    RalveDor.Properties.Resource.ArabicDynamicHowToUseStep5),
                Section(RalveDor.Properties.Resource.ArabicWhyUse, DaqiqGuideSectionTone.Purple,
                    RalveDor.Properties.Resource.ArabicVerifyPositionAccountByAccount,
                    RalveDor.Properties.Resource.ArabicReviewStatementBeforeLegacyReport,
                    RalveDor.Properties.Resource.ArabicGuideIsReadOnly),
                Section(RalveDor.Properties.Resource.ArabicNotes, DaqiqGuideSectionTone.Amber,
                    RalveDor.Properties.Resource.ArabicDateInclusiveThroughMetadata,
                    RalveDor.Properties.Resource.ArabicSelectBranchBeforeStandardCode),
                Section(RalveDor.Properties.Resource.Window_NavLabel, DaqiqGuideSectionTone.Slate,
                    RalveDor.Properties.Resource.ArabicGuideReplacesAxmlHelp,
                    RalveDor.Properties.Resource.ArabicReportProgramUnchanged,
                    RalveDor.Properties.Resource.AccountingGuide,
                    RalveDor.Properties.Resource.ArabicOpenNavigationScreen));
        }

        /// <summary>
        /// Builds a guide for a key with no curated or dynamic entry. It merges the screen
        /// knowledge base, the report help catalog, the navigation catalog and the caller's title
        /// and flyout, takes each field from the first source that has it, and ends on fixed
        /// resource text. It always produces the standard five sections, each non-empty, and uses
        /// isReport to choose between report and screen wording.
        /// </summary>
        private static DaqiqScreenGuide BuildFallbackGuide(string key, string overrideTitle, HelpFlyoutContent extraFlyout)
        {
            // All three lookups catch their own exceptions and may return null, so every use below
            // is null-conditional.
            var knowledge = FindKnowledge(key);
            var help = FindHelpInfo(key);
            var navItem = FindNavItemByPermission(key);

            // Title priority: knowledge name, help title, flyout title, navigation title, the
            // caller's override, then ArabicDaqiq. FirstNonEmpty trims the winner, so (null, "
            // Sales ", ...) gives "Sales".
            var title = FirstNonEmpty(
                knowledge?.ArabicName,
                help?.Title,
                extraFlyout?.Title,
                navItem?.Title,
                overrideTitle,
                RalveDor.Properties.Resource.ArabicDaqiq);

            // The badge prefers the knowledge group, then the title of the navigation group
            // containing the key. Otherwise it reads as report or screen depending only on whether
            // a help entry exists.
            var badge = FirstNonEmpty(
                knowledge?.GroupName,
                FindNavGroupTitle(key),
                help != null ? RalveDor.Properties.Resource.ArabicReportsCategory : RalveDor.Properties.Resource.ArabicScreen);

            // The knowledge base's own menu path is preferred; otherwise the same navigation path
            // EnrichGuide would use.
            var menuPath = FirstNonEmpty(knowledge?.MenuPath, ResolveMenuPath(key));
            // A key counts as a report when the knowledge base says so, when any help entry
            // exists, or when the key starts with ArabicRep ignoring case. key is non-null here
            // because Resolve passes the output of NormalizeKey. This flag picks the icon,
            // subtitle, default steps, notes and actions below.
            var isReport = knowledge?.IsReport == true || help != null || key.StartsWith(RalveDor.Properties.Resource.ArabicRep, StringComparison.OrdinalIgnoreCase);
            // The subtitle prefers the flyout intro, then the knowledge benefit and the help
            // description, with a fixed report or screen subtitle as the last resort.
            var subtitle = FirstNonEmpty(
                extraFlyout != null ? extraFlyout.Intro : null,
                knowledge?.Benefit,
                help?.ShortDescription,
                isReport ? RalveDor.Properties.Resource.ArabicGuideReportOverviewSubtitle : RalveDor.Properties.Resource.ArabicGuideScreenOverviewSubtitle);

            // Overview lines are gathered from the benefit, the description and the when-to-use
            // text, each turned into a bullet.
            var overview = new List<string>();
            if (!string.IsNullOrWhiteSpace(knowledge?.Benefit))
                overview.Add(RalveDor.Properties.Resource.BulletPrefix + knowledge.Benefit.Trim());
            if (!string.IsNullOrWhiteSpace(help?.ShortDescription))
            {
                var shortDescription = help.ShortDescription.Trim();
                // The help description is skipped when it equals the trimmed benefit exactly,
                // using an ordinal, case-sensitive comparison, so the same sentence is not shown
                // twice. A null benefit never equals the non-blank description.
                if (!string.Equals(shortDescription, knowledge?.Benefit?.Trim()))
                    overview.Add(RalveDor.Properties.Resource.BulletPrefix + shortDescription);
            }
            // Multi-line when-to-use text becomes one bullet per non-blank line. Lines already
            // starting with BuletArrow, EmptyMarker or "n)" / "n." numbering keep their own
            // marker.
            if (!string.IsNullOrWhiteSpace(help?.WhenToUse))
                overview.AddRange(SplitLines(help.WhenToUse).Select(EnsureBullet));
            // With no catalog text at all, one generic line naming the resolved title keeps the
            // overview from being empty.
            if (overview.Count == 0)
                overview.Add(RalveDor.Properties.Resource.ArabicReadGuideBeforeRunningEditingScopeReadOnlyPrint + title + RalveDor.Properties.Resource.ArabicBeforeInspectingHowItUses);

            // How-to steps come from the knowledge base first, then from any flyout topics. The
            // four fixed steps are used only when both give nothing.
            var howToUse = new List<string>();
            if (knowledge?.Steps != null && knowledge.Steps.Length > 0)
            {
                // Step numbers come from the array index plus one, not from a running count. With
                // steps ["a", "", "c"], the blank one is skipped and the list reads step 1 "a" and
                // step 3 "c". Numbering already in the text is stripped so ArabicStepFormat does
                // not show it twice: "2) Save" becomes step 2 with text "Save".
                for (var i = 0; i < knowledge.Steps.Length; i++)
                {
                    var step = knowledge.Steps[i]?.Trim();
                    if (!string.IsNullOrWhiteSpace(step))
                        howToUse.Add(string.Format(RalveDor.Properties.Resource.ArabicStepFormat, i + 1, StripLeadingNumbering(step)));
                }
            }
            // Unlike EnrichGuide, this path merges flyout topics into the how-to list instead of
            // adding a separate section. It also does not drop topics whose title and body are
            // both blank before composing them.
            if (extraFlyout != null && extraFlyout.Topics != null && extraFlyout.Topics.Count > 0)
            {
                foreach (var topic in extraFlyout.Topics)
                {
                    if (topic == null) continue;
                    // The text is composed in the same format as EnrichGuide: the trimmed title
                    // plus OppositionColon, or EmptyValueText for a blank title, then the trimmed
                    // body or EmptyValueText. It is added only when the result is not blank.
                    var text = (string.IsNullOrWhiteSpace(topic.Title) ? UiStrings.EmptyValueText() : topic.Title.Trim() + RalveDor.Properties.Resource.OppositionColon) + (topic.Body ?? UiStrings.EmptyValueText()).Trim();
                    if (!string.IsNullOrWhiteSpace(text))
                        howToUse.Add(RalveDor.Properties.Resource.BulletPrefix + text);
                }
            }
            // Default steps differ for reports and screens; each set has four lines.
            if (howToUse.Count == 0)
            {
                if (isReport)
                {
                    howToUse.Add(RalveDor.Properties.Resource.ArabicChooseScopeAndRoutineDates);
                    howToUse.Add(RalveDor.Properties.Resource.ArabicRunReportReviewResultOpenNeedDetail);
                    howToUse.Add(RalveDor.Properties.Resource.ArabicPreviewPrintOrRefreshSameScope);
                    howToUse.Add(RalveDor.Properties.Resource.ArabicCloseAndDetach);
                }
                else
                {
                    howToUse.Add(RalveDor.Properties.Resource.ArabicReadProfileStateAndScope);
                    howToUse.Add(RalveDor.Properties.Resource.ArabicChangeValuesOrRunProcess);
                    howToUse.Add(RalveDor.Properties.Resource.ArabicStandardSaveCloseOnReport);
                    howToUse.Add(RalveDor.Properties.Resource.ArabicCloseKeepsRelatedWork);
                }
            }

            // Owner-facing help text comes first, split into bullets. One fixed report or screen
            // reason is always appended, so this section is never empty.
            var whyUse = new List<string>();
            if (!string.IsNullOrWhiteSpace(help?.ForOwner))
                whyUse.AddRange(SplitLines(help.ForOwner).Select(EnsureBullet));
            whyUse.Add(isReport
                ? RalveDor.Properties.Resource.ArabicReportHelpsVerifyAccountsPeriodsScope
                : RalveDor.Properties.Resource.ArabicScreenHelpsControlSaveProfileRelatedWork);

            // Two fixed notes; the second one depends on isReport.
            var notes = new List<string>
            {
                RalveDor.Properties.Resource.ArabicAbsentBranchStatementSelectCorrectProfileVariate,
                isReport ? RalveDor.Properties.Resource.ArabicExportPrintRequiresMatchingHtmlBridge : RalveDor.Properties.Resource.ArabicEditableScreenChangesProfileNativeConsultations
            };

            // Four fixed action bullets for each kind, shown in the Slate section under
            // Window_NavLabel.
            var actionBullets = isReport
                ? new[] { RalveDor.Properties.Resource.ArabicReportRun, RalveDor.Properties.Resource.ArabicRefreshScope, RalveDor.Properties.Resource.ArabicPrintPreview, RalveDor.Properties.Resource.ArabicNativeReportReplacement }
                : new[] { RalveDor.Properties.Resource.ArabicOpenExpectedScreenValues, RalveDor.Properties.Resource.ArabicSaveGenericCommand, RalveDor.Properties.Resource.ArabicCloseReviewWork, RalveDor.Properties.Resource.ArabicAxmlReferenceBehavior };

            // Sections are assembled in the Emerald, Blue, Purple, Amber, Slate order that the
            // curated and dynamic guides also use.
            return Build(key, isReport ? RalveDor.Properties.Resource.Icon_Report : RalveDor.Properties.Resource.Icon_Screen, badge, title, subtitle,
                menuPath,
                Section(RalveDor.Properties.Resource.ArabicGuideOverview, DaqiqGuideSectionTone.Emerald, overview.ToArray()),
                Section(RalveDor.Properties.Resource.ArabicGuideHowToUse, DaqiqGuideSectionTone.Blue, howToUse.ToArray()),
                Section(RalveDor.Properties.Resource.ArabicGuideWhyUse, DaqiqGuideSectionTone.Purple, whyUse.ToArray()),
                Section(RalveDor.Properties.Resource.ArabicNotes, DaqiqGuideSectionTone.Amber, notes.ToArray()),
                Section(RalveDor.Properties.Resource.Window_NavLabel, DaqiqGuideSectionTone.Slate, actionBullets));
        }

        /// <summary>
        /// Returns the curated guide table, building it once on first use under SyncObj and caching
        /// it in _curated. Every guide has five sections in Emerald, Blue, Purple, Amber, Slate
        /// order, so EnrichGuide's insertion at index two lands after the first two. The table is
        /// keyed ignoring case, and a key registered twice keeps the guide set last.
        /// </summary>
        private static Dictionary<string, DaqiqScreenGuide> GetCuratedGuides()
        {
            // The lock covers both the null check and the build, so concurrent first calls build
            // the table only once. Later calls still take the lock briefly before returning the
            // cached table.
            lock (SyncObj)
            {
                // Once built, every caller gets the same dictionary instance.
                if (_curated != null) return _curated;

                // Case-insensitive like KeyAliases, so a key normalized with different casing
                // still finds its guide.
                var map = new Dictionary<string, DaqiqScreenGuide>(StringComparer.OrdinalIgnoreCase);

                // Twenty-six guides are registered below. Each has its key, icon, badge, title,
                // subtitle and menu path followed by five sections. All except the
                // ArabicMdiMainForm guide pass an empty alias list, so they are registered only
                // under their own key. This first guide is the target of KeyAliases entries
                // GuideAlias08 and GuideAlias09.
                Set(map, Build(RalveDor.Properties.Resource.GuideKey01, RalveDor.Properties.Resource.GuideIconA, RalveDor.Properties.Resource.Guide01Badge,
                    RalveDor.Properties.Resource.Guide01Title, RalveDor.Properties.Resource.Guide01Subtitle, RalveDor.Properties.Resource.Guide01MenuPath,
                    Section(RalveDor.Properties.Resource.Guide01Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide01Section1Bullet1, RalveDor.Properties.Resource.Guide01Section1Bullet2, RalveDor.Properties.Resource.Guide01Section1Bullet3),
                    Section(RalveDor.Properties.Resource.Guide01Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide01Section2Bullet1, RalveDor.Properties.Resource.Guide01Section2Bullet2, RalveDor.Properties.Resource.Guide01Section2Bullet3,
                        RalveDor.Properties.Resource.Guide01Section2Bullet4, RalveDor.Properties.Resource.Guide01Section2Bullet5, RalveDor.Properties.Resource.Guide01Section2Bullet6),
                    Section(RalveDor.Properties.Resource.Guide01Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide01Section3Bullet1, RalveDor.Properties.Resource.Guide01Section3Bullet2, RalveDor.Properties.Resource.Guide01Section3Bullet3),
                    Section(RalveDor.Properties.Resource.Guide01Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide01Section4Bullet1, RalveDor.Properties.Resource.Guide01Section4Bullet2, RalveDor.Properties.Resource.Guide01Section4Bullet3),
                    Section(RalveDor.Properties.Resource.Window_NavLabel, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide01Section5Bullet1, RalveDor.Properties.Resource.Guide01Section5Bullet2)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey02, RalveDor.Properties.Resource.Guide02Icon, RalveDor.Properties.Resource.GuideBadgeA,
                    RalveDor.Properties.Resource.Guide02Title, RalveDor.Properties.Resource.Guide02Subtitle, RalveDor.Properties.Resource.Guide02MenuPath,
                    Section(RalveDor.Properties.Resource.Guide02Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide02Section1Bullet1, RalveDor.Properties.Resource.Guide02Section1Bullet2, RalveDor.Properties.Resource.Guide02Section1Bullet3),
                    Section(RalveDor.Properties.Resource.Guide02Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide02Section2Bullet1, RalveDor.Properties.Resource.Guide02Section2Bullet2, RalveDor.Properties.Resource.Guide02Section2Bullet3,
                        RalveDor.Properties.Resource.Guide02Section2Bullet4, RalveDor.Properties.Resource.Guide02Section2Bullet5),
                    Section(RalveDor.Properties.Resource.Guide02Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide02Section3Bullet1, RalveDor.Properties.Resource.Guide02Section3Bullet2, RalveDor.Properties.Resource.Guide02Section3Bullet3),
                    Section(RalveDor.Properties.Resource.Guide02Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide02Section4Bullet1, RalveDor.Properties.Resource.Guide02Section4Bullet2),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide02Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey03, RalveDor.Properties.Resource.Guide03Icon, RalveDor.Properties.Resource.GuideBadgeA,
                    RalveDor.Properties.Resource.Guide03Title, RalveDor.Properties.Resource.Guide03Subtitle, RalveDor.Properties.Resource.Guide03MenuPath,
                    Section(RalveDor.Properties.Resource.Guide03Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide03Section1Bullet1, RalveDor.Properties.Resource.Guide03Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide03Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide03Section2Bullet1, RalveDor.Properties.Resource.Guide03Section2Bullet2, RalveDor.Properties.Resource.Guide03Section2Bullet3,
                        RalveDor.Properties.Resource.Guide03Section2Bullet4, RalveDor.Properties.Resource.Guide03Section2Bullet5),
                    Section(RalveDor.Properties.Resource.Guide03Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide03Section3Bullet1, RalveDor.Properties.Resource.Guide03Section3Bullet2),
                    Section(RalveDor.Properties.Resource.ArabicNotes, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide03Section4Bullet1, RalveDor.Properties.Resource.Guide03Section4Bullet2),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide03Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey04, RalveDor.Properties.Resource.GuideIconB, RalveDor.Properties.Resource.GuideBadgeA,
                    RalveDor.Properties.Resource.Guide04Title, RalveDor.Properties.Resource.Guide04Subtitle, RalveDor.Properties.Resource.Guide04MenuPath,
                    Section(RalveDor.Properties.Resource.Guide04Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide04Section1Bullet1),
                    Section(RalveDor.Properties.Resource.Guide04Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide04Section2Bullet1, RalveDor.Properties.Resource.Guide04Section2Bullet2, RalveDor.Properties.Resource.Guide04Section2Bullet3),
                    Section(RalveDor.Properties.Resource.Guide04Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide04Section3Bullet1, RalveDor.Properties.Resource.Guide04Section3Bullet2),
                    Section(RalveDor.Properties.Resource.GuideAmberTitle, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide04Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide04Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey05, RalveDor.Properties.Resource.Guide05Icon, RalveDor.Properties.Resource.Guide05Badge,
                    RalveDor.Properties.Resource.Guide05Title, RalveDor.Properties.Resource.Guide05Subtitle, RalveDor.Properties.Resource.Guide05MenuPath,
                    Section(RalveDor.Properties.Resource.Guide05Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide05Section1Bullet1, RalveDor.Properties.Resource.Guide05Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide05Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide05Section2Bullet1, RalveDor.Properties.Resource.Guide05Section2Bullet2, RalveDor.Properties.Resource.Guide05Section2Bullet3),
                    Section(RalveDor.Properties.Resource.Guide05Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide05Section3Bullet1, RalveDor.Properties.Resource.Guide05Section3Bullet2),
                    Section(RalveDor.Properties.Resource.Guide05Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide05Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide05Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey06, RalveDor.Properties.Resource.Guide06Icon, RalveDor.Properties.Resource.Guide06Badge,
                    RalveDor.Properties.Resource.Guide06Title, RalveDor.Properties.Resource.Guide06Subtitle, RalveDor.Properties.Resource.Guide06MenuPath,
                    Section(RalveDor.Properties.Resource.Guide06Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide06Section1Bullet1, RalveDor.Properties.Resource.Guide06Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide06Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide06Section2Bullet1, RalveDor.Properties.Resource.Guide06Section2Bullet2, RalveDor.Properties.Resource.Guide06Section2Bullet3,
                        RalveDor.Properties.Resource.Guide06Section2Bullet4),
                    Section(RalveDor.Properties.Resource.GuidePurpleTitle, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide06Section3Bullet1),
                    Section(RalveDor.Properties.Resource.GuideAmberTitle, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide06Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide06Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey07, RalveDor.Properties.Resource.Guide07Icon, RalveDor.Properties.Resource.GuideBadgeB,
                    RalveDor.Properties.Resource.Guide07Title, RalveDor.Properties.Resource.Guide07Subtitle, RalveDor.Properties.Resource.Guide07MenuPath,
                    Section(RalveDor.Properties.Resource.Guide07Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide07Section1Bullet1, RalveDor.Properties.Resource.Guide07Section1Bullet2),
                    Section(RalveDor.Properties.Resource.GuideBlueTitleC, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide07Section2Bullet1, RalveDor.Properties.Resource.Guide07Section2Bullet2, RalveDor.Properties.Resource.Guide07Section2Bullet3),
                    Section(RalveDor.Properties.Resource.Guide07Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide07Section3Bullet1, RalveDor.Properties.Resource.Guide07Section3Bullet2),
                    Section(RalveDor.Properties.Resource.GuideAmberTitle, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide07Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide07Section5Bullet1)), Array.Empty<string>());

                // This guide uses ArabicCheckReport as its icon, the same icon every dynamic
                // report guide uses.
                Set(map, Build(RalveDor.Properties.Resource.GuideKey08, RalveDor.Properties.Resource.ArabicCheckReport, RalveDor.Properties.Resource.GuideBadgeB,
                    RalveDor.Properties.Resource.Guide08Title, RalveDor.Properties.Resource.Guide08Subtitle, RalveDor.Properties.Resource.Guide08MenuPath,
                    Section(RalveDor.Properties.Resource.GuideEmeraldTitle, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide08Section1Bullet1, RalveDor.Properties.Resource.Guide08Section1Bullet2),
                    Section(RalveDor.Properties.Resource.GuideBlueTitleB, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide08Section2Bullet1, RalveDor.Properties.Resource.Guide08Section2Bullet2, RalveDor.Properties.Resource.Guide08Section2Bullet3,
                        RalveDor.Properties.Resource.Guide08Section2Bullet4),
                    Section(RalveDor.Properties.Resource.GuidePurpleTitle, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide08Section3Bullet1),
                    Section(RalveDor.Properties.Resource.GuideAmberTitle, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide08Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide08Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey09, RalveDor.Properties.Resource.Guide09Icon, RalveDor.Properties.Resource.Guide09Badge,
                    RalveDor.Properties.Resource.Guide09Title, RalveDor.Properties.Resource.Guide09Subtitle, RalveDor.Properties.Resource.Guide09MenuPath,
                    Section(RalveDor.Properties.Resource.Guide09Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide09Section1Bullet1, RalveDor.Properties.Resource.Guide09Section1Bullet2, RalveDor.Properties.Resource.Guide09Section1Bullet3,
                        RalveDor.Properties.Resource.Guide09Section1Bullet4),
                    Section(RalveDor.Properties.Resource.Guide09Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide09Section2Bullet1, RalveDor.Properties.Resource.Guide09Section2Bullet2, RalveDor.Properties.Resource.Guide09Section2Bullet3,
                        RalveDor.Properties.Resource.Guide09Section2Bullet4, RalveDor.Properties.Resource.Guide09Section2Bullet5, RalveDor.Properties.Resource.Guide09Section2Bullet6),
                    Section(RalveDor.Properties.Resource.Guide09Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide09Section3Bullet1, RalveDor.Properties.Resource.Guide09Section3Bullet2),
                    Section(RalveDor.Properties.Resource.Guide09Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide09Section4Bullet1, RalveDor.Properties.Resource.Guide09Section4Bullet2),
                    Section(RalveDor.Properties.Resource.Window_NavLabel, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide09Section5Bullet1, RalveDor.Properties.Resource.Guide09Section5Bullet2, RalveDor.Properties.Resource.Guide09Section5Bullet3)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey10, RalveDor.Properties.Resource.GuideIconB, RalveDor.Properties.Resource.Guide10Badge,
                    RalveDor.Properties.Resource.Guide10Title, RalveDor.Properties.Resource.Guide10Subtitle, RalveDor.Properties.Resource.Guide10MenuPath,
                    Section(RalveDor.Properties.Resource.Guide10Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide10Section1Bullet1, RalveDor.Properties.Resource.Guide10Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide10Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide10Section2Bullet1, RalveDor.Properties.Resource.Guide10Section2Bullet2, RalveDor.Properties.Resource.Guide10Section2Bullet3,
                        RalveDor.Properties.Resource.Guide10Section2Bullet4, RalveDor.Properties.Resource.Guide10Section2Bullet5),
                    Section(RalveDor.Properties.Resource.Guide10Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide10Section3Bullet1, RalveDor.Properties.Resource.Guide10Section3Bullet2),
                    Section(RalveDor.Properties.Resource.GuideAmberTitleB, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide10Section4Bullet1, RalveDor.Properties.Resource.Guide10Section4Bullet2),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide10Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey11, RalveDor.Properties.Resource.Guide11Icon, RalveDor.Properties.Resource.Guide11Badge,
                    RalveDor.Properties.Resource.Guide11Title, RalveDor.Properties.Resource.Guide11Subtitle, RalveDor.Properties.Resource.Guide11MenuPath,
                    Section(RalveDor.Properties.Resource.Guide11Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide11Section1Bullet1, RalveDor.Properties.Resource.Guide11Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide11Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide11Section2Bullet1, RalveDor.Properties.Resource.Guide11Section2Bullet2, RalveDor.Properties.Resource.Guide11Section2Bullet3,
                        RalveDor.Properties.Resource.Guide11Section2Bullet4, RalveDor.Properties.Resource.Guide11Section2Bullet5),
                    Section(RalveDor.Properties.Resource.Guide11Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide11Section3Bullet1, RalveDor.Properties.Resource.Guide11Section3Bullet2, RalveDor.Properties.Resource.Guide11Section3Bullet3),
                    Section(RalveDor.Properties.Resource.Guide11Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide11Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide11Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey12, RalveDor.Properties.Resource.Guide12Icon, RalveDor.Properties.Resource.Guide12Badge,
                    RalveDor.Properties.Resource.Guide12Title, RalveDor.Properties.Resource.Guide12Subtitle, RalveDor.Properties.Resource.Guide12MenuPath,
                    Section(RalveDor.Properties.Resource.Guide12Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide12Section1Bullet1, RalveDor.Properties.Resource.Guide12Section1Bullet2),
                    Section(RalveDor.Properties.Resource.GuideBlueTitle, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide12Section2Bullet1, RalveDor.Properties.Resource.Guide12Section2Bullet2, RalveDor.Properties.Resource.Guide12Section2Bullet3,
                        RalveDor.Properties.Resource.Guide12Section2Bullet4, RalveDor.Properties.Resource.Guide12Section2Bullet5),
                    Section(RalveDor.Properties.Resource.Guide12Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide12Section3Bullet1),
                    Section(RalveDor.Properties.Resource.Guide12Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide12Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide12Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey13, RalveDor.Properties.Resource.Guide13Icon, RalveDor.Properties.Resource.Guide13Badge,
                    RalveDor.Properties.Resource.Guide13Title, RalveDor.Properties.Resource.Guide13Subtitle, RalveDor.Properties.Resource.Guide13MenuPath,
                    Section(RalveDor.Properties.Resource.GuideEmeraldTitle, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide13Section1Bullet1, RalveDor.Properties.Resource.Guide13Section1Bullet2),
                    Section(RalveDor.Properties.Resource.GuideBlueTitle, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide13Section2Bullet1, RalveDor.Properties.Resource.Guide13Section2Bullet2, RalveDor.Properties.Resource.Guide13Section2Bullet3,
                        RalveDor.Properties.Resource.Guide13Section2Bullet4),
                    Section(RalveDor.Properties.Resource.Guide13Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide13Section3Bullet1, RalveDor.Properties.Resource.Guide13Section3Bullet2),
                    Section(RalveDor.Properties.Resource.Guide13Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide13Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide13Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey14, RalveDor.Properties.Resource.Guide14Icon, RalveDor.Properties.Resource.Guide14Badge,
                    RalveDor.Properties.Resource.Guide14Title, RalveDor.Properties.Resource.Guide14Subtitle, RalveDor.Properties.Resource.Guide14MenuPath,
                    Section(RalveDor.Properties.Resource.Guide14Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide14Section1Bullet1, RalveDor.Properties.Resource.Guide14Section1Bullet2),
                    Section(RalveDor.Properties.Resource.GuideBlueTitle, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide14Section2Bullet1, RalveDor.Properties.Resource.Guide14Section2Bullet2, RalveDor.Properties.Resource.Guide14Section2Bullet3,
                        RalveDor.Properties.Resource.Guide14Section2Bullet4),
                    Section(RalveDor.Properties.Resource.Guide14Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide14Section3Bullet1, RalveDor.Properties.Resource.Guide14Section3Bullet2),
                    Section(RalveDor.Properties.Resource.Guide14Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide14Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide14Section5Bullet1)), Array.Empty<string>());

                // Guide for the main MDI form. It is also registered under the six keys
                // ResolveFormGuideKey derives from the main form's title, so any of those keys
                // that reaches the table unchanged by normalization finds this same guide object.
                Set(map, Build(RalveDor.Properties.Resource.ArabicMdiMainForm, RalveDor.Properties.Resource.Guide15Icon, RalveDor.Properties.Resource.Guide15Badge,
                    RalveDor.Properties.Resource.Guide15Title, RalveDor.Properties.Resource.Guide15Subtitle, RalveDor.Properties.Resource.Guide15MenuPath,
                    Section(RalveDor.Properties.Resource.Guide15Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide15Section1Bullet1, RalveDor.Properties.Resource.Guide15Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide15Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide15Section2Bullet1, RalveDor.Properties.Resource.Guide15Section2Bullet2, RalveDor.Properties.Resource.Guide15Section2Bullet3,
                        RalveDor.Properties.Resource.Guide15Section2Bullet4, RalveDor.Properties.Resource.Guide15Section2Bullet5),
                    Section(RalveDor.Properties.Resource.Guide15Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide15Section3Bullet1, RalveDor.Properties.Resource.Guide15Section3Bullet2, RalveDor.Properties.Resource.Guide15Section3Bullet3),
                    Section(RalveDor.Properties.Resource.Guide15Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide15Section4Bullet1, RalveDor.Properties.Resource.Guide15Section4Bullet2),
                    Section(RalveDor.Properties.Resource.Window_NavLabel, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide15Section5Bullet1, RalveDor.Properties.Resource.Guide15Section5Bullet2, RalveDor.Properties.Resource.Guide15Section5Bullet3)),
                    new[]
                    {
                        RalveDor.Properties.Resource.ArabicTrialBalance,
                        RalveDor.Properties.Resource.ArabicSelfRestoreKey,
                        RalveDor.Properties.Resource.ArabicSelfBackup,
                        RalveDor.Properties.Resource.ArabicUsersKey,
                        RalveDor.Properties.Resource.ArabicPermissionsKey,
                        RalveDor.Properties.Resource.ArabicAccountsReceivableKey
                    });

                Set(map, Build(RalveDor.Properties.Resource.GuideKey16, RalveDor.Properties.Resource.Guide16Icon, RalveDor.Properties.Resource.Guide16Badge,
                    RalveDor.Properties.Resource.Guide16Title, RalveDor.Properties.Resource.Guide16Subtitle, RalveDor.Properties.Resource.Guide16MenuPath,
                    Section(RalveDor.Properties.Resource.Guide16Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide16Section1Bullet1, RalveDor.Properties.Resource.Guide16Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide16Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide16Section2Bullet1, RalveDor.Properties.Resource.Guide16Section2Bullet2, RalveDor.Properties.Resource.Guide16Section2Bullet3,
                        RalveDor.Properties.Resource.Guide16Section2Bullet4),
                    Section(RalveDor.Properties.Resource.GuidePurpleTitleB, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide16Section3Bullet1),
                    Section(RalveDor.Properties.Resource.Guide16Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide16Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide16Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey17, RalveDor.Properties.Resource.GuideIconC, RalveDor.Properties.Resource.Guide17Badge,
                    RalveDor.Properties.Resource.Guide17Title, RalveDor.Properties.Resource.Guide17Subtitle, RalveDor.Properties.Resource.Guide17MenuPath,
                    Section(RalveDor.Properties.Resource.GuideEmeraldTitle, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide17Section1Bullet1),
                    Section(RalveDor.Properties.Resource.GuideBlueTitleC, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide17Section2Bullet1, RalveDor.Properties.Resource.Guide17Section2Bullet2, RalveDor.Properties.Resource.Guide17Section2Bullet3,
                        RalveDor.Properties.Resource.Guide17Section2Bullet4),
                    Section(RalveDor.Properties.Resource.GuidePurpleTitle, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide17Section3Bullet1),
                    Section(RalveDor.Properties.Resource.Guide17Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide17Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide17Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey18, RalveDor.Properties.Resource.GuideIconA, RalveDor.Properties.Resource.GuideBadgeC,
                    RalveDor.Properties.Resource.Guide18Title, RalveDor.Properties.Resource.Guide18Subtitle, RalveDor.Properties.Resource.Guide18MenuPath,
                    Section(RalveDor.Properties.Resource.Guide18Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide18Section1Bullet1, RalveDor.Properties.Resource.Guide18Section1Bullet2),
                    Section(RalveDor.Properties.Resource.GuideBlueTitle, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide18Section2Bullet1, RalveDor.Properties.Resource.Guide18Section2Bullet2, RalveDor.Properties.Resource.Guide18Section2Bullet3,
                        RalveDor.Properties.Resource.Guide18Section2Bullet4),
                    Section(RalveDor.Properties.Resource.Guide18Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide18Section3Bullet1),
                    Section(RalveDor.Properties.Resource.Guide18Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide18Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide18Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey19, RalveDor.Properties.Resource.Guide19Icon, RalveDor.Properties.Resource.GuideBadgeC,
                    RalveDor.Properties.Resource.Guide19Title, RalveDor.Properties.Resource.Guide19Subtitle, RalveDor.Properties.Resource.Guide19MenuPath,
                    Section(RalveDor.Properties.Resource.Guide19Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide19Section1Bullet1, RalveDor.Properties.Resource.Guide19Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide19Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide19Section2Bullet1, RalveDor.Properties.Resource.Guide19Section2Bullet2, RalveDor.Properties.Resource.Guide19Section2Bullet3,
                        RalveDor.Properties.Resource.Guide19Section2Bullet4),
                    Section(RalveDor.Properties.Resource.GuidePurpleTitleB, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide19Section3Bullet1, RalveDor.Properties.Resource.Guide19Section3Bullet2),
                    Section(RalveDor.Properties.Resource.GuideAmberTitleB, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide19Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide19Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey20, RalveDor.Properties.Resource.Icon_Report, RalveDor.Properties.Resource.Guide20Badge,
                    RalveDor.Properties.Resource.Guide20Title, RalveDor.Properties.Resource.Guide20Subtitle, RalveDor.Properties.Resource.Guide20MenuPath,
                    Section(RalveDor.Properties.Resource.Guide20Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide20Section1Bullet1, RalveDor.Properties.Resource.Guide20Section1Bullet2, RalveDor.Properties.Resource.Guide20Section1Bullet3),
                    Section(RalveDor.Properties.Resource.Guide20Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide20Section2Bullet1, RalveDor.Properties.Resource.Guide20Section2Bullet2, RalveDor.Properties.Resource.Guide20Section2Bullet3,
                        RalveDor.Properties.Resource.Guide20Section2Bullet4),
                    Section(RalveDor.Properties.Resource.Guide20Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide20Section3Bullet1, RalveDor.Properties.Resource.Guide20Section3Bullet2),
                    Section(RalveDor.Properties.Resource.Guide20Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide20Section4Bullet1, RalveDor.Properties.Resource.Guide20Section4Bullet2),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide20Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey21, RalveDor.Properties.Resource.Guide21Icon, RalveDor.Properties.Resource.Guide21Badge,
                    RalveDor.Properties.Resource.Guide21Title, RalveDor.Properties.Resource.Guide21Subtitle, RalveDor.Properties.Resource.Guide21MenuPath,
                    Section(RalveDor.Properties.Resource.Guide21Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide21Section1Bullet1, RalveDor.Properties.Resource.Guide21Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide21Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide21Section2Bullet1, RalveDor.Properties.Resource.Guide21Section2Bullet2, RalveDor.Properties.Resource.Guide21Section2Bullet3,
                        RalveDor.Properties.Resource.Guide21Section2Bullet4),
                    Section(RalveDor.Properties.Resource.Guide21Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide21Section3Bullet1, RalveDor.Properties.Resource.Guide21Section3Bullet2),
                    Section(RalveDor.Properties.Resource.Guide21Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide21Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide21Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey22, RalveDor.Properties.Resource.Guide22Icon, RalveDor.Properties.Resource.Guide22Badge,
                    RalveDor.Properties.Resource.Guide22Title, RalveDor.Properties.Resource.Guide22Subtitle, RalveDor.Properties.Resource.Guide22MenuPath,
                    Section(RalveDor.Properties.Resource.Guide22Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide22Section1Bullet1, RalveDor.Properties.Resource.Guide22Section1Bullet2, RalveDor.Properties.Resource.Guide22Section1Bullet3),
                    Section(RalveDor.Properties.Resource.GuideBlueTitle, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide22Section2Bullet1, RalveDor.Properties.Resource.Guide22Section2Bullet2, RalveDor.Properties.Resource.Guide22Section2Bullet3,
                        RalveDor.Properties.Resource.Guide22Section2Bullet4),
                    Section(RalveDor.Properties.Resource.GuidePurpleTitleC, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide22Section3Bullet1, RalveDor.Properties.Resource.Guide22Section3Bullet2),
                    Section(RalveDor.Properties.Resource.GuideAmberTitle, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide22Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide22Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey23, RalveDor.Properties.Resource.GuideIconC, RalveDor.Properties.Resource.Guide23Badge,
                    RalveDor.Properties.Resource.Guide23Title, RalveDor.Properties.Resource.Guide23Subtitle, RalveDor.Properties.Resource.Guide23MenuPath,
                    Section(RalveDor.Properties.Resource.Guide23Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide23Section1Bullet1, RalveDor.Properties.Resource.Guide23Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide23Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide23Section2Bullet1, RalveDor.Properties.Resource.Guide23Section2Bullet2, RalveDor.Properties.Resource.Guide23Section2Bullet3,
                        RalveDor.Properties.Resource.Guide23Section2Bullet4, RalveDor.Properties.Resource.Guide23Section2Bullet5),
                    Section(RalveDor.Properties.Resource.Guide23Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide23Section3Bullet1, RalveDor.Properties.Resource.Guide23Section3Bullet2),
                    Section(RalveDor.Properties.Resource.Guide23Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide23Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide23Section5Bullet1)), Array.Empty<string>());

                Set(map, Build(RalveDor.Properties.Resource.GuideKey24, RalveDor.Properties.Resource.Guide24Icon, RalveDor.Properties.Resource.Guide24Badge,
                    RalveDor.Properties.Resource.Guide24Title, RalveDor.Properties.Resource.Guide24Subtitle, RalveDor.Properties.Resource.Guide24MenuPath,
                    Section(RalveDor.Properties.Resource.Guide24Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide24Section1Bullet1, RalveDor.Properties.Resource.Guide24Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide24Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide24Section2Bullet1, RalveDor.Properties.Resource.Guide24Section2Bullet2, RalveDor.Properties.Resource.Guide24Section2Bullet3,
                        RalveDor.Properties.Resource.Guide24Section2Bullet4),
                    Section(RalveDor.Properties.Resource.GuidePurpleTitleC, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide24Section3Bullet1),
                    Section(RalveDor.Properties.Resource.Guide24Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide24Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide24Section5Bullet1)), Array.Empty<string>());

                // Blank keys land on this entry, because NormalizeKey maps empty input to
                // ArabicDashboard; KeyAliases also maps ArabicHomeDashboard and ArabicMain here.
                Set(map, Build(RalveDor.Properties.Resource.ArabicDashboard, RalveDor.Properties.Resource.Guide25Icon, RalveDor.Properties.Resource.Guide25Badge,
                    RalveDor.Properties.Resource.Guide25Title, RalveDor.Properties.Resource.Guide25Subtitle, RalveDor.Properties.Resource.Guide25MenuPath,
                    Section(RalveDor.Properties.Resource.Guide25Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide25Section1Bullet1, RalveDor.Properties.Resource.Guide25Section1Bullet2),
                    Section(RalveDor.Properties.Resource.Guide25Section2Title, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide25Section2Bullet1, RalveDor.Properties.Resource.Guide25Section2Bullet2, RalveDor.Properties.Resource.Guide25Section2Bullet3,
                        RalveDor.Properties.Resource.Guide25Section2Bullet4),
                    Section(RalveDor.Properties.Resource.Guide25Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide25Section3Bullet1),
                    Section(RalveDor.Properties.Resource.Guide25Section4Title, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide25Section4Bullet1),
                    Section(RalveDor.Properties.Resource.Guide25Section5Title, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide25Section5Bullet1, RalveDor.Properties.Resource.Guide25Section5Bullet2, RalveDor.Properties.Resource.Guide25Section5Bullet3)), Array.Empty<string>());

                // Target of the KeyAliases entries GuideAlias05 to GuideAlias07; its Icon_Report
                // icon and ArabicReportsCategory badge match what the fallback path gives report
                // keys.
                Set(map, Build(RalveDor.Properties.Resource.GuideKey26, RalveDor.Properties.Resource.Icon_Report, RalveDor.Properties.Resource.ArabicReportsCategory,
                    RalveDor.Properties.Resource.Guide26Title, RalveDor.Properties.Resource.Guide26Subtitle, RalveDor.Properties.Resource.Guide26MenuPath,
                    Section(RalveDor.Properties.Resource.Guide26Section1Title, DaqiqGuideSectionTone.Emerald,
                        RalveDor.Properties.Resource.Guide26Section1Bullet1),
                    Section(RalveDor.Properties.Resource.GuideBlueTitleB, DaqiqGuideSectionTone.Blue,
                        RalveDor.Properties.Resource.Guide26Section2Bullet1, RalveDor.Properties.Resource.Guide26Section2Bullet2, RalveDor.Properties.Resource.Guide26Section2Bullet3),
                    Section(RalveDor.Properties.Resource.Guide26Section3Title, DaqiqGuideSectionTone.Purple,
                        RalveDor.Properties.Resource.Guide26Section3Bullet1),
                    Section(RalveDor.Properties.Resource.GuideAmberTitle, DaqiqGuideSectionTone.Amber,
                        RalveDor.Properties.Resource.Guide26Section4Bullet1),
                    Section(RalveDor.Properties.Resource.GuideSlateTitle, DaqiqGuideSectionTone.Slate,
                        RalveDor.Properties.Resource.Guide26Section5Bullet1)), Array.Empty<string>());

                // The table is published only after all entries are in place, so no caller sees a
                // half-filled table.
                _curated = map;
                return _curated;
            }
        }

        /// <summary>
        /// Factory for a guide. The params array becomes the section list, and a null array gives
        /// an empty list instead of a null Sections.
        /// </summary>
        private static DaqiqScreenGuide Build(string key, string icon, string categoryBadge, string title, string subtitle,
            string menuPath, params DaqiqScreenGuideSection[] sections)
        {
            return new DaqiqScreenGuide
            {
                Key = key,
                Icon = icon,
                CategoryBadge = categoryBadge,
                Title = title,
                Subtitle = subtitle,
                MenuPath = menuPath,
                Sections = sections != null ? sections.ToList() : new List<DaqiqScreenGuideSection>()
            };
        }

        /// <summary>
        /// Registers a guide under its own key and under each alias, overwriting any earlier entry
        /// with the same key ignoring case. A null guide key throws, because Dictionary does not
        /// accept null keys.
        /// </summary>
        private static void Set(Dictionary<string, DaqiqScreenGuide> map, DaqiqScreenGuide guide, string[] aliases)
        {
            map[guide.Key] = guide;
            if (aliases != null)
            {
                foreach (var alias in aliases)
                {
                    // Blank aliases are skipped instead of being registered under an empty key.
                    if (!string.IsNullOrWhiteSpace(alias))
                        map[alias] = guide;
                }
            }
        }

        /// <summary>
        /// Shorthand so the guide tables can list bullets as trailing arguments.
        /// </summary>
        private static DaqiqScreenGuideSection Section(string title, DaqiqGuideSectionTone tone, params string[] bullets) =>
            new DaqiqScreenGuideSection(title, tone, bullets);

        /// <summary>
        /// Finds the knowledge-base screen whose InternalKey equals the key ignoring case; the
        /// first match wins. A blank key returns null without touching the knowledge base.
        /// </summary>
        private static RalveDor.AppClasses.AI.DaqiqScreenKnowledge FindKnowledge(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            try
            {
                return RalveDor.AppClasses.AI.DaqiqKnowledgeBase.Screens
                    .FirstOrDefault(s => string.Equals(s.InternalKey, key, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Any exception while reading or searching the knowledge base, including one
                // raised by a null screen entry, is reported as no knowledge.
                return null;
            }
        }

        /// <summary>
        /// Help entry for the key, or null; a blank key or an exception from the catalog counts as
        /// missing.
        /// </summary>
        private static ReportHelpInfo FindHelpInfo(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            try { return ReportHelpCatalog.Get(key); } catch { return null; }
        }

        /// <summary>
        /// Navigation item with the given name, or null for a blank key or on any catalog
        /// exception. Both ResolveFormGuideKey and NormalizeKey use it.
        /// </summary>
        private static RalveDor.Models.NavItem FindNavItem(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            try { return DaqiqNavCatalog.FindByName(key); } catch { return null; }
        }

        /// <summary>
        /// Scans navigation groups in catalog order and returns the first child whose permission
        /// key or name equals the key, ignoring case. Null groups, null child lists and null
        /// children are skipped, and an exception during enumeration ends the search with null.
        /// </summary>
        private static NavItem FindNavItemByPermission(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;

            try
            {
                foreach (var group in DaqiqNavCatalog.GetGroups())
                {
                    if (group?.Children == null) continue;
                    foreach (var child in group.Children)
                    {
                        if (child == null) continue;
                        if (string.Equals(child.PermissionKey, key, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(child.Name, key, StringComparison.OrdinalIgnoreCase))
                            return child;
                    }
                }
            }
            catch
            {
                // Ignore catalog enumeration failures.
            }

            return null;
        }

        /// <summary>
        /// Uses the same matching rule and order as FindNavItemByPermission, but returns the title
        /// of the group holding the first match. That title may itself be null or blank, which
        /// FirstNonEmpty in BuildFallbackGuide then skips.
        /// </summary>
        private static string FindNavGroupTitle(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            try
            {
                foreach (var group in DaqiqNavCatalog.GetGroups())
                {
                    if (group?.Children == null) continue;
                    if (group.Children.Any(child => child != null && (
                        string.Equals(child.PermissionKey, key, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(child.Name, key, StringComparison.OrdinalIgnoreCase))))
                        return group.Title;
                }
            }
            catch
            {
                // Ignore catalog enumeration failures.
            }

            return null;
        }

        /// <summary>
        /// Builds a display path for the key from the navigation catalog, using the same child
        /// matching as FindNavItemByPermission. Returns an empty string when the key is blank,
        /// nothing matches or the catalog throws.
        /// </summary>
        private static string ResolveMenuPath(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            try
            {
                foreach (var group in DaqiqNavCatalog.GetGroups())
                {
                    if (group?.Children == null) continue;
                    var child = group.Children.FirstOrDefault(item => item != null && (
                        string.Equals(item.PermissionKey, key, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(item.Name, key, StringComparison.OrdinalIgnoreCase)));
                    // The path is group title, SmallRightArrow, then child title; group "Sales"
                    // with child "Invoices" gives "Sales" + SmallRightArrow + "Invoices". A group
                    // without a title gives the child title alone.
                    if (child != null)
                        return string.IsNullOrWhiteSpace(group.Title) ? child.Title : group.Title + RalveDor.Properties.Resource.SmallRightArrow + child.Title;
                }
            }
            catch
            {
                // Ignore navigation path lookup failures.
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed, or an empty string
        /// when none qualifies, so argument order is the priority order. For example, (null, "  ",
        /// " Ledger ") gives "Ledger".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;
            for (var i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                    return values[i].Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Splits multi-line help text into trimmed, non-blank lines. LiteralBreak occurrences are
        /// first replaced with Symbol_LeftArrow, then the text is split on newline characters only,
        /// and Trim removes a carriage return left before each newline. The result is a deferred
        /// query, evaluated when the caller enumerates it.
        /// </summary>
        private static IEnumerable<string> SplitLines(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return Enumerable.Empty<string>();
            return value
                .Replace(RalveDor.Properties.Resource.LiteralBreak, RalveDor.Properties.Resource.Symbol_LeftArrow)
                .Split(new[] { '\n' })
                .Select(part => part.Trim())
                .Where(part => part.Length > 0);
        }

        /// <summary>
        /// Adds BulletPrefix to a line unless it already starts with BuletArrow, with EmptyMarker,
        /// or with a digit followed by ')' or '.' and at least one more character. For example, "1)
        /// Run" and "2.Print" stay unchanged, "1)" alone is only two characters and gets the
        /// prefix, and "Run" becomes BulletPrefix + "Run".
        /// </summary>
        private static string EnsureBullet(string value)
        {
            // Blank input returns an empty string; SplitLines has already removed blank lines, so
            // this only matters for other callers.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var trimmed = value.Trim();
            return trimmed.StartsWith(RalveDor.Properties.Resource.BuletArrow) || trimmed.StartsWith(UiStrings.EmptyMarker()) || (trimmed.Length > 2 && char.IsDigit(trimmed[0]) && (trimmed[1] == ')' || trimmed[1] == '.'))
                ? trimmed
                : RalveDor.Properties.Resource.BulletPrefix + trimmed;
        }

        /// <summary>
        /// Removes a leading run of digits, ')', '.', '-', bullet characters and spaces so the
        /// caller can number the step again; "3) - Check totals" becomes "Check totals".
        /// </summary>
        private static string StripLeadingNumbering(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var trimmed = value.Trim();
            var index = 0;
            // Only the plain space counts here, so a tab or any other character ends the run.
            while (index < trimmed.Length && (char.IsDigit(trimmed[index]) || trimmed[index] == ')' || trimmed[index] == '.' ||
                trimmed[index] == '-' || trimmed[index] == '\u2022' || trimmed[index] == ' '))
                index++;

            // When the whole text is numbering, such as "12.", nothing would be left, so the
            // trimmed original is returned. Text without a numbering prefix is also returned
            // trimmed.
            if (index > 0 && index < trimmed.Length)
                return trimmed.Substring(index).Trim();
            return trimmed;
        }
        #endregion
    }
}
