/*
 * Defines a fixed set of permission role templates, filters them for the business type that
 * DaqiqBusinessTypeService reports, applies a chosen template to permission rows and builds text
 * previews of the result. Each template maps group names to a TemplateLevel and carries flags for
 * sales, cost and profit, dashboard data and a grant-everything switch. ForCurrentBusinessType
 * walks _all and drops templates the current setup hides, replacing some with trimmed copies.
 * Apply first clears every boolean field of each row, then grants rights per level through
 * ApplyLevel. DescribePreview and DescribeSummaryLine only read the rows afterwards to report what
 * was granted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RalveDor.AppClasses.SystemTools;

namespace RalveDor.Permission
{
    public static class PermissionUITemplates
    {
        private const string GMain = "الرئيسية";
        private const string GBasics = "الأساسيات";
        private const string GAccounts = "الحسابات والأطراف";
        private const string GStores = "المخازن";
        private const string GItems = "الأصناف و تصنيفاتها";
        private const string GWarranty = "الضمان";
        private const string GInvoices = "الفواتير";
        private const string GSales = "المبيعات";
        private const string GRestaurants = "المطاعم";
        private const string GPurchases = "المشتريات";
        private const string GVouchers = "السندات";
        private const string GJournals = "القيود المحاسبية";
        private const string GContracts = "العقود والمقاولات";
        private const string GManufacturing = "التصنيع والورشة والكونكريت";
        private const string GAssets = "الأصول الثابتة";
        private const string GClosing = "المعالجات الدورية والإقفال";
        private const string GFollowUp = "التقارير والمتابعة";
        private const string GFinReports = "التقارير المالية";
        private const string GAccReports = "تقارير الحسابات";
        private const string GOpsReports = "تقارير العمليات والمخزون";
        private const string GSecurity = "المستخدمين والصلاحيات";
        private const string GBackup = "النسخ والإعدادات";
        private const string GSystem = "إعدادات النظام";
        private const string GHelp = "مساعدة";
        private const string GMaintenance = "أدوات الصيانة والتدقيق";
        private const string GPopups = "النوافذ المساندة";

        /// <summary>
        /// Builds a case-insensitive map from group name to level out of the given tuples. If a
        /// group is named twice, the indexer overwrites the entry, so the last pair wins.
        /// </summary>
        private static Dictionary<string, TemplateLevel> GroupLevels(
            params ValueTuple<string, TemplateLevel>[] pairs)
        {
            Dictionary<string, TemplateLevel> f =
                new Dictionary<string, TemplateLevel>(StringComparer.OrdinalIgnoreCase);
            // Lets GroupLevels() be called with no pairs, as the all-access template does.
            foreach (ValueTuple<string, TemplateLevel> i in pairs ?? Array.Empty<ValueTuple<string, TemplateLevel>>())
            {
                f[i.Item1] = i.Item2;
            }

            return f;
        }

        /// <summary>
        /// Templates are built once, when the class is first used, so their names and summaries are
        /// the Localization2.UiStrings results at that moment. ForCurrentBusinessType finds
        /// templates by comparing Name with the same UiStrings calls, so any name call changed here
        /// must also be changed there. The first entry sets everything, so Apply ignores its empty
        /// group map and its other flags.
        /// </summary>
        private static readonly List<PermissionRoleTemplate> _all = new List<PermissionRoleTemplate>
        {
            new PermissionRoleTemplate(
                Localization2.UiStrings.amF(),
                Localization2.UiStrings.amf(),
                GroupLevels(),
                salesFlags: true,
                costAndProfit: true,
                dashboardData: true,
                everything: true),
            new PermissionRoleTemplate(
                Localization2.UiStrings.aMs(),
                Localization2.UiStrings.amG(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeC(), TemplateLevel.Full),
                    (Localization2.UiStrings.aek(), TemplateLevel.Full),
                    (Localization2.UiStrings.fI(), TemplateLevel.Full),
                    (Localization2.UiStrings.aHF(), TemplateLevel.Full),
                    (Localization2.UiStrings.aFa(), TemplateLevel.Full),
                    (Localization2.UiStrings.aeZ(), TemplateLevel.Full),
                    (Localization2.UiStrings.aFN(), TemplateLevel.Full),
                    (Localization2.UiStrings.aHI(), TemplateLevel.Read),
                    (Localization2.UiStrings.aHy(), TemplateLevel.Full),
                    (Localization2.UiStrings.aeI(), TemplateLevel.Read),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.fh(), TemplateLevel.Read),
                    (Localization2.UiStrings.agg(), TemplateLevel.Read),
                    (Localization2.UiStrings.aJP(), TemplateLevel.Read),
                    (Localization2.UiStrings.kA(), TemplateLevel.Read),
                    (Localization2.UiStrings.aGL(), TemplateLevel.Read),
                    (Localization2.UiStrings.aiA(), TemplateLevel.Full),
                    (Localization2.UiStrings.aii(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: false,
                costAndProfit: true,
                dashboardData: true),
            new PermissionRoleTemplate(
                Localization2.UiStrings.amg(),
                Localization2.UiStrings.amH(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeC(), TemplateLevel.Write),
                    (Localization2.UiStrings.aek(), TemplateLevel.Full),
                    (Localization2.UiStrings.fI(), TemplateLevel.Full),
                    (Localization2.UiStrings.aHF(), TemplateLevel.Full),
                    (Localization2.UiStrings.aFa(), TemplateLevel.Full),
                    (Localization2.UiStrings.aeZ(), TemplateLevel.Full),
                    (Localization2.UiStrings.aFN(), TemplateLevel.Write),
                    (Localization2.UiStrings.aHI(), TemplateLevel.Read),
                    (Localization2.UiStrings.aHy(), TemplateLevel.Full),
                    (Localization2.UiStrings.aeI(), TemplateLevel.Read),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.fh(), TemplateLevel.Read),
                    (Localization2.UiStrings.agg(), TemplateLevel.Read),
                    (Localization2.UiStrings.aJP(), TemplateLevel.Read),
                    (Localization2.UiStrings.kA(), TemplateLevel.Read),
                    (Localization2.UiStrings.aGL(), TemplateLevel.Read),
                    (Localization2.UiStrings.aiA(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: false,
                costAndProfit: true,
                dashboardData: true),
            new PermissionRoleTemplate(
                Localization2.UiStrings.amh(),
                Localization2.UiStrings.amI(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeC(), TemplateLevel.Read),
                    (Localization2.UiStrings.aek(), TemplateLevel.Read),
                    (Localization2.UiStrings.fI(), TemplateLevel.Read),
                    (Localization2.UiStrings.aHF(), TemplateLevel.Write),
                    (Localization2.UiStrings.aFa(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeZ(), TemplateLevel.Read),
                    (Localization2.UiStrings.aFN(), TemplateLevel.Read),
                    (Localization2.UiStrings.aHI(), TemplateLevel.Read),
                    (Localization2.UiStrings.aHy(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeI(), TemplateLevel.Read),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.fh(), TemplateLevel.Read),
                    (Localization2.UiStrings.agg(), TemplateLevel.Read),
                    (Localization2.UiStrings.aJP(), TemplateLevel.Read),
                    (Localization2.UiStrings.kA(), TemplateLevel.Read),
                    (Localization2.UiStrings.aGL(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: false,
                costAndProfit: true,
                dashboardData: true),
            new PermissionRoleTemplate(
                Localization2.UiStrings.aMz(),
                Localization2.UiStrings.ami(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeC(), TemplateLevel.Read),
                    (Localization2.UiStrings.aek(), TemplateLevel.Full),
                    (Localization2.UiStrings.fI(), TemplateLevel.Full),
                    (Localization2.UiStrings.aHF(), TemplateLevel.Full),
                    (Localization2.UiStrings.aFa(), TemplateLevel.Full),
                    (Localization2.UiStrings.aeZ(), TemplateLevel.Full),
                    (Localization2.UiStrings.aFN(), TemplateLevel.Write),
                    (Localization2.UiStrings.aHI(), TemplateLevel.Read),
                    (Localization2.UiStrings.aHy(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeI(), TemplateLevel.Read),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.fh(), TemplateLevel.Read),
                    (Localization2.UiStrings.agg(), TemplateLevel.Read),
                    (Localization2.UiStrings.aJP(), TemplateLevel.Write),
                    (Localization2.UiStrings.kA(), TemplateLevel.Read),
                    (Localization2.UiStrings.aGL(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: false,
                costAndProfit: true,
                dashboardData: true),
            new PermissionRoleTemplate(
                Localization2.UiStrings.aMw(),
                Localization2.UiStrings.amJ(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.agg(), TemplateLevel.Write),
                    (Localization2.UiStrings.fh(), TemplateLevel.Write),
                    (Localization2.UiStrings.agb(), TemplateLevel.Write),
                    (Localization2.UiStrings.afr(), TemplateLevel.Read),
                    (Localization2.UiStrings.aGL(), TemplateLevel.Read),
                    (Localization2.UiStrings.aek(), TemplateLevel.Read),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: true,
                costAndProfit: false,
                dashboardData: false),
            new PermissionRoleTemplate(
                Localization2.UiStrings.aMW(),
                Localization2.UiStrings.amj(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.kA(), TemplateLevel.Full),
                    (Localization2.UiStrings.aGL(), TemplateLevel.Write),
                    (Localization2.UiStrings.afr(), TemplateLevel.Write),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeC(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: false,
                costAndProfit: false,
                dashboardData: false),
            new PermissionRoleTemplate(
                Localization2.UiStrings.aMT(),
                Localization2.UiStrings.amK(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.afx(), TemplateLevel.Full),
                    (Localization2.UiStrings.kA(), TemplateLevel.Read),
                    (Localization2.UiStrings.aGL(), TemplateLevel.Read),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: false,
                costAndProfit: false,
                dashboardData: true),
            new PermissionRoleTemplate(
                Localization2.UiStrings.aMt(),
                Localization2.UiStrings.amk(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.afx(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: false,
                costAndProfit: false,
                dashboardData: false),
            new PermissionRoleTemplate(
                Localization2.UiStrings.aMU(),
                Localization2.UiStrings.amL(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.afx(), TemplateLevel.Full),
                    (Localization2.UiStrings.kA(), TemplateLevel.Read),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: false,
                costAndProfit: false,
                dashboardData: false),
            new PermissionRoleTemplate(
                Localization2.UiStrings.aMu(),
                Localization2.UiStrings.aml(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.afx(), TemplateLevel.Full),
                    (Localization2.UiStrings.kA(), TemplateLevel.Write),
                    (Localization2.UiStrings.aGL(), TemplateLevel.Write),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: false,
                costAndProfit: false,
                dashboardData: true),
            new PermissionRoleTemplate(
                Localization2.UiStrings.aMV(),
                Localization2.UiStrings.amM(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.aFN(), TemplateLevel.Full),
                    (Localization2.UiStrings.aek(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeC(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeI(), TemplateLevel.Read),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: false,
                costAndProfit: true,
                dashboardData: true),
            new PermissionRoleTemplate(
                Localization2.UiStrings.aMv(),
                Localization2.UiStrings.amm(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.agg(), TemplateLevel.Write),
                    (Localization2.UiStrings.fh(), TemplateLevel.Write),
                    (Localization2.UiStrings.aGL(), TemplateLevel.Read),
                    (Localization2.UiStrings.kA(), TemplateLevel.Read),
                    (Localization2.UiStrings.aek(), TemplateLevel.Read),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Write),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: true,
                costAndProfit: false,
                dashboardData: false),
            new PermissionRoleTemplate(
                Localization2.UiStrings.amN(),
                Localization2.UiStrings.amn(),
                GroupLevels(
                    (Localization2.UiStrings.aeb(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeC(), TemplateLevel.Read),
                    (Localization2.UiStrings.aek(), TemplateLevel.Read),
                    (Localization2.UiStrings.kA(), TemplateLevel.Read),
                    (Localization2.UiStrings.aGL(), TemplateLevel.Read),
                    (Localization2.UiStrings.afr(), TemplateLevel.Read),
                    (Localization2.UiStrings.fh(), TemplateLevel.Read),
                    (Localization2.UiStrings.agg(), TemplateLevel.Read),
                    (Localization2.UiStrings.agb(), TemplateLevel.Read),
                    (Localization2.UiStrings.aJP(), TemplateLevel.Read),
                    (Localization2.UiStrings.fI(), TemplateLevel.Read),
                    (Localization2.UiStrings.aHF(), TemplateLevel.Read),
                    (Localization2.UiStrings.aFN(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeZ(), TemplateLevel.Read),
                    (Localization2.UiStrings.aFa(), TemplateLevel.Read),
                    (Localization2.UiStrings.aHI(), TemplateLevel.Read),
                    (Localization2.UiStrings.aHy(), TemplateLevel.Read),
                    (Localization2.UiStrings.aeI(), TemplateLevel.Read),
                    (Localization2.UiStrings.ahJ(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIs(), TemplateLevel.Read),
                    (Localization2.UiStrings.aIR(), TemplateLevel.Read)),
                salesFlags: false,
                costAndProfit: false,
                dashboardData: false),
        };

        /// <summary>
        /// Holds one role: a display name and summary, a group-to-level map, and the flags that
        /// ApplyLevel reads. Instances are only read after construction, so ForCurrentBusinessType
        /// builds a new instance whenever it needs a variant.
        /// </summary>
        public sealed class PermissionRoleTemplate
        {
            public PermissionRoleTemplate(string name, string summary,
                Dictionary<string, TemplateLevel> groups,
                bool salesFlags = false, bool costAndProfit = false,
                bool dashboardData = false, bool everything = false)
            {
                Name = name;
                Summary = summary;
                // With null groups the role grants nothing unless Everything is set. The fallback
                // keeps the same case-insensitive matching that GroupLevels() uses.
                Groups = groups ?? new Dictionary<string, TemplateLevel>(StringComparer.OrdinalIgnoreCase);
                SalesFlags = salesFlags;
                CostAndProfit = costAndProfit;
                DashboardData = dashboardData;
                Everything = everything;
            }

            public string Name { get; }
            public string Summary { get; }
            /// <summary>
            /// Keys must match PermissionRecord.Group. Apply looks them up through this
            /// dictionary's own comparer, which is case-insensitive for every map built in this
            /// class.
            /// </summary>
            internal Dictionary<string, TemplateLevel> Groups { get; }
            internal bool SalesFlags { get; }
            internal bool CostAndProfit { get; }
            internal bool DashboardData { get; }
            /// <summary>
            /// When true, Apply grants from the field list directly and never reads Groups,
            /// SalesFlags, CostAndProfit or DashboardData.
            /// </summary>
            internal bool Everything { get; }
        }

        // ─── واجهة العرض الخارجية ───────────────

        public enum TemplateLevel
        {
            /// <summary>
            /// A group mapped to None is treated by Apply exactly like a group missing from the
            /// map. The row stays fully cleared and is not counted. Read, Write and Full are
            /// cumulative tiers in ApplyLevel.
            /// </summary>
            None,
            Read,
            Write,
            Full
        }

        /// <summary>
        /// Returns every template in declaration order, with no business-type filtering.
        /// </summary>
        public static IReadOnlyList<PermissionRoleTemplate> All => _all;

        /// <summary>
        /// Returns a new list each call, keeping the order of _all. A template is either kept as
        /// is, skipped, or replaced by an adjusted copy, so the shared templates in _all are never
        /// changed.
        /// </summary>
        public static IReadOnlyList<PermissionRoleTemplate> ForCurrentBusinessType()
        {
            // True when ReadyMixConcrete or Comprehensive is selected. It gates the three
            // templates checked together below.
            bool isMixer = DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.ReadyMixConcrete)
                           || DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.Comprehensive);
            bool showManufacturing = DaqiqBusinessTypeService.IsSectorGroupVisible(
                Localization2.UiStrings.aMR());
            bool showContracts = DaqiqBusinessTypeService.IsSectorGroupVisible(
                Localization2.UiStrings.aMr());
            bool showAssets = DaqiqBusinessTypeService.IsSectorGroupVisible(
                Localization2.UiStrings.aMS());
            // All visibility checks are read once before the loop, so every template is judged
            // against the same snapshot of the business-type settings.
            bool showWarehouses = DaqiqBusinessTypeService.IsInventoryAndWarehousesVisible();
            bool isPureAcct = DaqiqBusinessTypeService.IsPureAccountingOffice();
            bool showPos = DaqiqBusinessTypeService.IsPosVisible();
            bool showRestaurantMode = DaqiqBusinessTypeService.IsRestaurantSaleModesVisible();

            // The capacity is _all.Count because each template adds at most one entry.
            List<PermissionRoleTemplate> list = new List<PermissionRoleTemplate>(_all.Count);
            foreach (PermissionRoleTemplate i in _all)
            {
                if (i == null)
                {
                    continue;
                }

                // The aMs template is dropped unless accounting-office mode is on or
                // AccountingOffice or Comprehensive is selected. This test stands apart from the
                // else-if chain below, so a template that passes it still runs through that chain
                // before being added.
                if (i.Name == Localization2.UiStrings.aMs() && !DaqiqBusinessTypeService.IsAccountingOfficeMode()
                    && !DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.AccountingOffice)
                    && !DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.Comprehensive))
                {
                    continue;
                }

                // These three templates share one rule: they are only offered when isMixer is
                // true.
                if (i.Name == Localization2.UiStrings.aMT()
                 || i.Name == Localization2.UiStrings.aMt()
                 || i.Name == Localization2.UiStrings.aMU())
                {
                    if (!isMixer)
                    {
                        continue;
                    }
                }
                else if (i.Name == Localization2.UiStrings.aMu())
                {
                    if (!showManufacturing)
                    {
                        continue;
                    }
                }
                else if (i.Name == Localization2.UiStrings.aMV())
                {
                    if (!showContracts)
                    {
                        continue;
                    }
                }
                else if (i.Name == Localization2.UiStrings.aMv())
                {
                    if (!showAssets)
                    {
                        continue;
                    }
                }
                else if (i.Name == Localization2.UiStrings.aMW())
                {
                    if (!showWarehouses)
                    {
                        continue;
                    }
                }
                else if (i.Name == Localization2.UiStrings.aMw())
                {
                    // In a pure accounting office the aMw template is left out entirely, whatever
                    // the POS settings are.
                    if (isPureAcct)
                    {
                        continue;
                    }

                    // When both POS and restaurant modes are visible, this branch is skipped and
                    // the template is added unchanged at the end of the loop. Otherwise a variant
                    // is added in its place.
                    if (!(showPos && showRestaurantMode))
                    {
                        // The name and the start of the summary depend on showPos. For example,
                        // with showPos false and showRestaurantMode true the variant is named
                        // aMX() and its summary is aMx() + aMy() + aMZ(). With showPos true and
                        // showRestaurantMode false it keeps its name and gets aMY() + aMZ().
                        string newNamePos = showPos ? i.Name : Localization2.UiStrings.aMX();
                        string summaryPos = showPos ? Localization2.UiStrings.aMY() : Localization2.UiStrings.aMx();
                        if (showRestaurantMode)
                        {
                            summaryPos += Localization2.UiStrings.aMy();
                        }

                        // Copies the group map so that removing a group changes only the variant,
                        // not the template held in _all. The copy keeps case-insensitive matching.
                        Dictionary<string, TemplateLevel> snapPos =
                            new Dictionary<string, TemplateLevel>(i.Groups, StringComparer.OrdinalIgnoreCase);
                        if (!showRestaurantMode)
                        {
                            // Drops the agb() group only when restaurant modes are hidden. Remove
                            // does nothing if the key is absent.
                            snapPos.Remove(Localization2.UiStrings.agb());
                        }

                        list.Add(new PermissionRoleTemplate(
                            name: newNamePos,
                            summary: summaryPos + Localization2.UiStrings.aMZ(),
                            groups: snapPos,
                            salesFlags: i.SalesFlags,
                            costAndProfit: i.CostAndProfit,
                            dashboardData: i.DashboardData,
                            everything: i.Everything));
                        // Prevents the original template from also being added after the variant.
                        continue;
                    }
                }
                else if (i.Name == Localization2.UiStrings.aMz() && !showWarehouses)
                {
                    Dictionary<string, TemplateLevel> snap =
                        new Dictionary<string, TemplateLevel>(i.Groups, StringComparer.OrdinalIgnoreCase);
                    snap.Remove(Localization2.UiStrings.kA());
                    snap.Remove(Localization2.UiStrings.aGL());
                    list.Add(new PermissionRoleTemplate(
                        name: i.Name, summary: Localization2.UiStrings.amA(),
                        groups: snap,
                        salesFlags: i.SalesFlags,
                        costAndProfit: i.CostAndProfit,
                        dashboardData: i.DashboardData,
                        everything: i.Everything));
                    continue;
                }

                // Reached by templates that no rule above skipped or replaced.
                list.Add(i);
            }

            return list;
        }

        /// <summary>يطبّق دورًا على سطور الصلاحيات: يبدأ بإعادة ضبط كل الحقول المنطقية ثم يفعّل المجموعات المحددة.</summary>
        public static int Apply(PermissionRoleTemplate template, IEnumerable<PermissionRecord> rows)
        {
            // A null template or null rows returns 0 and leaves every row untouched.
            if (template == null || rows == null)
            {
                return 0;
            }

            // Collects the boolean field names that start with aLw(), using ordinal matching. It
            // is computed once per call and used only in the everything path.
            string[] nonCrudFields = PermissionSchema.AllBooleanFieldNames
                .Where(f => f.StartsWith(Localization2.UiStrings.aLw(), StringComparison.Ordinal))
                .ToArray();

            int changed = 0;
            foreach (PermissionRecord r in rows)
            {
                if (r == null)
                {
                    continue;
                }

                // Every non-null row is cleared first, even rows whose group the template does not
                // name. Applying a template therefore also removes earlier grants on those rows.
                PermissionSchema.SetFlags(r, PermissionSchema.AllBooleanFieldNames, false);

                if (template.Everything)
                {
                    // The order matters: every field is turned on, then the aLw()-prefixed fields
                    // are turned off again. Reversing these two calls would leave those fields on.
                    PermissionSchema.SetFlags(r, PermissionSchema.AllBooleanFieldNames, true);
                    PermissionSchema.SetFlags(r, nonCrudFields, false);
                    changed++;
                    continue;
                }

                // A null group is looked up as an empty string, because TryGetValue throws
                // ArgumentNullException on a null key. A missing group and a None level both leave
                // the row cleared and uncounted.
                if (!template.Groups.TryGetValue(r.Group ?? string.Empty, out TemplateLevel level) || level == TemplateLevel.None)
                {
                    continue;
                }

                ApplyLevel(r, level, template);
                changed++;
            }

            // Counts only the rows that were granted something; with Everything set, that is every
            // non-null row. For example, with 10 rows where three match groups at Read or above
            // and one matches a group set to None, the result is 3, although all 10 rows were
            // cleared.
            return changed;
        }

        /// <summary>
        /// Sets rights in cumulative tiers and only ever turns flags on, apart from the three
        /// fields copied from the template. It relies on Apply having cleared the row beforehand.
        /// For example, Write with SalesFlags false and CostAndProfit true turns on view, print,
        /// export, navigate, add, edit, reprint, cost and profit, while the sale and delete flags
        /// stay false.
        /// </summary>
        private static void ApplyLevel(PermissionRecord r, TemplateLevel level, PermissionRoleTemplate template)
        {
            r.CanView = true;
            r.CanPrint = true;
            r.CanExport = true;
            r.CanNavigate = true;
            // Dashboard access follows the template at every level, Read included.
            r.CanViewDashboardData = template.DashboardData;

            // Read stops here: the row can be seen and printed but not changed.
            if (level == TemplateLevel.Read)
            {
                return;
            }

            r.CanAdd = true;
            r.CanEdit = true;
            r.CanReprint = true;
            // Cost and profit visibility starts at Write and follows the template flag.
            r.CanViewCost = template.CostAndProfit;
            r.CanViewProfit = template.CostAndProfit;

            // The sale and quotation rights are granted only on rows at Write or Full, and only
            // when the template asks for them.
            if (template.SalesFlags)
            {
                r.CanSellCash = true;
                r.CanSellPartial = true;
                r.CanSellCredit = true;
                r.CanSellDelivery = true;
                r.CanConvertQuotation = true;
            }

            // Write stops before the deletion, posting, approval, period and currency rights set
            // below.
            if (level == TemplateLevel.Write)
            {
                return;
            }

            // Only Full reaches these rights.
            r.CanDelete = true;
            r.CanApprove = true;
            r.CanPost = true;
            r.CanUnpost = true;
            r.CanVoid = true;
            r.CanDeleteInvoiceLine = true;
            r.CanClosePeriod = true;
            r.CanBackdate = true;
            r.CanChangeCostCenter = true;
            r.CanUseForeignCurrency = true;
            r.CanOverrideExchangeRate = true;
        }

        /// <summary>معاينة عدد المجموعات + الشاشات المفعّلة (Add سمات قابلة للقراءة لمربع النتيجة).</summary>
        public static string DescribePreview(IEnumerable<PermissionRecord> rows, out int screenCount)
        {
            // Sets the count before the null check, so a caller passing null rows gets 0 along
            // with the ama() text.
            screenCount = 0;
            if (rows == null)
            {
                return Localization2.UiStrings.ama();
            }

            // Groups are matched case-insensitively, so rows whose group names differ only in case
            // share one bucket, kept under the spelling seen first.
            Dictionary<string, List<PermissionRecord>> byGroup = new Dictionary<string, List<PermissionRecord>>(StringComparer.OrdinalIgnoreCase);
            foreach (PermissionRecord r in rows)
            {
                // Only rows with CanView count toward groups and screens. Rows granted other flags
                // without view do not appear in the preview.
                if (r == null || !r.CanView)
                {
                    continue;
                }

                // Rows whose group is null or whitespace are listed under aea().
                string g = string.IsNullOrWhiteSpace(r.Group) ? Localization2.UiStrings.aea() : r.Group;
                if (!byGroup.TryGetValue(g, out List<PermissionRecord> list))
                {
                    byGroup[g] = list = new List<PermissionRecord>();
                }

                list.Add(r);
                screenCount++;
            }

            // Reached when no row is viewable. The result is two lines rather than an empty
            // string.
            if (byGroup.Count == 0)
            {
                return Localization2.UiStrings.amB() + Environment.NewLine
                       + Localization2.UiStrings.amb();
            }

            StringBuilder builder = new StringBuilder();
            // Sorts groups by AppFormsCatalog.GroupOrderOf first, then alphabetically ignoring
            // case under the current culture, to break ties.
            foreach (KeyValuePair<string, List<PermissionRecord>> kv in byGroup.OrderBy(
                         k => AppFormsCatalog.GroupOrderOf(k.Key), Comparer<int>.Default)
                     .ThenBy(k => k.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                // Each line shows the group name and its number of viewable screens. The tag text
                // is appended in a second step, and only when DescribeWhat returns something.
                builder.Append(Localization2.UiStrings.EQ()).Append(kv.Key).Append(Localization2.UiStrings.KC()).Append(kv.Value.Count).Append(Localization2.UiStrings.amC());
                string level = DescribeWhat(kv.Value);
                if (!string.IsNullOrEmpty(level))
                {
                    builder.Append(Localization2.UiStrings.Er()).Append(level).Append(Localization2.UiStrings.EU());
                }

                builder.AppendLine();
            }

            // TrimEnd removes the line break left by the last AppendLine.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Adds a tag when at least one row in the group has the right, so a single row is enough
        /// to show it. Post and unpost share one tag, as do cost and profit. Void, print and the
        /// sale flags produce no tag.
        /// </summary>
        private static string DescribeWhat(List<PermissionRecord> list)
        {
            List<string> tags = new List<string>();
            if (list.Any(r => r.CanAdd))
            {
                tags.Add(Localization2.UiStrings.aLx());
            }

            if (list.Any(r => r.CanEdit))
            {
                tags.Add(Localization2.UiStrings.aLY());
            }

            if (list.Any(r => r.CanDelete))
            {
                tags.Add(Localization2.UiStrings.HY());
            }

            if (list.Any(r => r.CanPost || r.CanUnpost))
            {
                tags.Add(Localization2.UiStrings.alS());
            }

            if (list.Any(r => r.CanApprove))
            {
                tags.Add(Localization2.UiStrings.alC());
            }

            if (list.Any(r => r.CanClosePeriod))
            {
                tags.Add(Localization2.UiStrings.alc());
            }

            if (list.Any(r => r.CanViewCost || r.CanViewProfit))
            {
                tags.Add(Localization2.UiStrings.amc());
            }

            // With no matching right, the amD() tag is used instead, so the join always has at
            // least one entry.
            if (tags.Count == 0)
            {
                tags.Add(Localization2.UiStrings.amD());
            }

            return string.Join(Localization2.UiStrings.Lh(), tags);
        }

        /// <summary>ملخّص صغير لسطر الحالة بعد تطبيق الدور.</summary>
        public static string DescribeSummaryLine(IEnumerable<PermissionRecord> rows)
        {
            // Null rows give an empty string, unlike DescribePreview, which returns ama() for the
            // same input.
            if (rows == null)
            {
                return string.Empty;
            }

            // Null entries are dropped once here, so the three counts below work on the same
            // non-null rows.
            List<PermissionRecord> visible = rows.Where(r => r != null).ToList();
            int screens = visible.Count(r => r.CanView);
            // The three counts overlap, because one row can count in all of them. For example, a
            // row with view and add, a row with view and approve, and a row with view only give 3
            // screens, 1 write and 1 admin.
            int write   = visible.Count(r => r.CanAdd || r.CanEdit || r.CanDelete);
            // Admin counts a row with any of approve, close period, post, unpost or void,
            // regardless of whether it can be viewed.
            int admin   = visible.Count(r => r.CanApprove || r.CanClosePeriod || r.CanPost || r.CanUnpost || r.CanVoid);
            return Localization2.UiStrings.amd() + screens + Localization2.UiStrings.amE() + write + Localization2.UiStrings.ame() + admin + Localization2.UiStrings.El();
        }
    }
}
