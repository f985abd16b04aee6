/*
 * Scans the navigation catalog and turns each visible screen that qualifies as a report into a
 * ReportCenterEntry, then offers free-text filtering over those entries. Build walks groups and
 * their children, drops unusable and operational items, and decides report-likeness from group
 * membership, an extra name list or the report help catalog. It then checks view permission and
 * business-type visibility before it builds a normalized search string. On the query side,
 * SplitTerms and Matches use the same Normalize as BuildSearchText, so queries and entries are
 * compared in one form.
 */
using RalveDor.AppClasses.AI;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// Builds a secure, read-only catalog of printable/report screens for the native WPF screen library.
    /// </summary>
    public static class ReportCenterCatalog
    {
        /// <summary>
        /// Group keys whose children all count as reports; compared ordinally and case-sensitively,
        /// unlike the permission-key sets below.
        /// </summary>
        private static readonly HashSet<string> ReportGroups = new HashSet<string>(StringComparer.Ordinal)
        {
            AppStrings.DaqiqNav.GroupVouchers,
            AppStrings.DaqiqNav.GroupStatements,
            AppStrings.DaqiqNav.GroupReports,
            AppStrings.DaqiqNav.GroupReportsAndStatements
        };

        /// <summary>Report-like screens that users expect from the report buttons even when fixed odd groups are used.</summary>
        private static readonly HashSet<string> ExtraNavNames = new HashSet<string>(StringComparer.Ordinal)
        {
            AppStrings.DaqiqNav.NavInstallmentStatement,
            AppStrings.DaqiqNav.NavRepresentativeStatement,
            DaqiqNavToolKeys.MaintenanceWorkshops,
            DaqiqNavToolKeys.MaintenanceWorkshopMovement,
            AppStrings.DaqiqNav.NavMainReports,
            AppStrings.DaqiqNav.NavAdvancedReports
        };

        /// <summary>Operational forms are not printable reports, even if they live in fixed utility groups.</summary>
        private static readonly HashSet<string> ExcludedOperationalFormKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            DaqiqNavToolKeys.Setup,
            DaqiqNavToolKeys.SetupUnitConversion,
            DaqiqNavToolKeys.SetupSettings,
            DaqiqNavToolKeys.SetupBackup,
            DaqiqNavToolKeys.SetupDriverTheme,
            DaqiqNavToolKeys.SetupNotifications,
            DaqiqNavToolKeys.SetupDailyBackupScheduler,
            DaqiqNavToolKeys.SetupPermissions,
            DaqiqNavToolKeys.SetupCurrencies,
            DaqiqNavToolKeys.SetupLabLocations,
            DaqiqNavToolKeys.SetupMaterialEntryTemplates,
            DaqiqNavToolKeys.SetupMobileAppCatalog,
            DaqiqNavToolKeys.SetupMobileStockRequests,
            DaqiqNavToolKeys.SetupReportTheme,
            DaqiqNavToolKeys.SetupMaintenanceMeters,
            DaqiqNavToolKeys.SetupSecurityAudit,
            DaqiqNavToolKeys.SetupBusinessType,
            DaqiqNavToolKeys.SetupDemoData,
            DaqiqNavToolKeys.SetupAdvance,
            DaqiqNavToolKeys.SetupUtilitiesPreferences
        };

        /// <summary>
        /// Keys hidden whenever inventory and warehouses are not visible for the current business
        /// type; they are checked against both the permission key and the nav name.
        /// </summary>
        private static readonly HashSet<string> InventoryReportKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            DaqiqNavToolKeys.ReportStockAllNew,
            DaqiqNavToolKeys.ReportStockAllNewAlt,
            DaqiqNavToolKeys.ReportStockMonthlyNew,
            DaqiqNavToolKeys.ReportStockYearlyNew,
            DaqiqNavToolKeys.ReportBatchesExpiryNew,
            DaqiqNavToolKeys.ReportBatchesExpiry,
            DaqiqNavToolKeys.ReportItemsQuantityFinancialNew,
            DaqiqNavToolKeys.ReportItemsQuantityFinancial,
            DaqiqNavToolKeys.ReportWarehouseMovementNew,
            DaqiqNavToolKeys.ReportWarehouseMovement,
            DaqiqNavToolKeys.ReportWarehouseTransferHistoryNew,
            DaqiqNavToolKeys.ReportWarehouseTransferHistory,
            DaqiqNavToolKeys.ReportReservationsNew,
            DaqiqNavToolKeys.ReportReservations,
            DaqiqNavToolKeys.ReportDetailedTransferPurchases,
            DaqiqNavToolKeys.ReportStockMinMax,
            DaqiqNavToolKeys.ReportBarcodeItems,
            DaqiqNavToolKeys.ReportBarcodeStock,
            DaqiqNavToolKeys.ItemsBarcode,
            DaqiqNavToolKeys.ItemAssociatedGroups,
            DaqiqNavToolKeys.ReportWeighingReceiptLabel
        };

        /// <summary>
        /// Keys shown only when the workshop maintenance sector group is visible; two of them also
        /// appear in ExtraNavNames, so they count as report-like in any group.
        /// </summary>
        private static readonly HashSet<string> WorkshopMaintenanceReportKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            DaqiqNavToolKeys.MaintenanceWorkshops,
            DaqiqNavToolKeys.ReportMaintenanceWorkshop1,
            DaqiqNavToolKeys.MaintenanceWorkshopMovement,
            DaqiqNavToolKeys.ReportMaintenanceWorkshopSectionMovement
        };

        /// <summary>
        /// Returns a new list on each call, in group and child order; if loading the navigation
        /// catalog throws, the error is logged and an empty list is returned instead of
        /// propagating.
        /// </summary>
        public static IReadOnlyList<ReportCenterEntry> Build()
        {
            var list = new List<ReportCenterEntry>();
            List<NavGroup> groups;
            try
            {
                // A null catalog result is treated as having no groups.
                groups = DaqiqNavCatalog.GetGroups() ?? new List<NavGroup>();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "ReportCenter.LoadNav");
                return list;
            }

            foreach (var group in groups)
            {
                // A null group key becomes empty, which matches no report group, so such children
                // can qualify only by name or permission key.
                if (group == null || group.Children == null) continue;
                bool fromReportGroup = ReportGroups.Contains(group.Key ?? string.Empty);
                foreach (var item in group.Children)
                {
                    // Skips actions, hidden, search-only and developer items, items without a name
                    // or title, and the report center's own entry so it never lists itself.
                    if (item == null
                        || item.Kind == NavItemKind.Action
                        || item.Hidden
                        || item.SearchOnly
                        || item.DeveloperTool
                        || string.IsNullOrWhiteSpace(item.Name)
                        || string.IsNullOrWhiteSpace(item.Title)
                        || string.Equals(item.Name, DaqiqNavItemNames.ReportCenter, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Exclusion is checked before report-likeness, so a setup form is dropped even
                    // when it sits inside a report group.
                    if (!string.IsNullOrWhiteSpace(item.PermissionKey)
                        && ExcludedOperationalFormKeys.Contains(item.PermissionKey))
                        continue;

                    // The cheap set lookups run first; LooksLikeReport, which may query the help
                    // catalog, runs only when both fail.
                    bool isReportLike = fromReportGroup
                        || ExtraNavNames.Contains(item.Name)
                        || LooksLikeReport(item.PermissionKey);
                    if (!isReportLike) continue;

                    // Deduplicates by nav name, so the first occurrence wins and keeps its group
                    // title; the linear scan makes this quadratic in the number of entries.
                    if (list.Any(e => string.Equals(e.NavName, item.Name, StringComparison.Ordinal))) continue;
                    if (!HasViewPermission(item.PermissionKey)) continue;
                    if (!ShouldExposeForCurrentBusinessType(item.Name, item.PermissionKey)) continue;

                    string desc = ShortReportDescription(item.PermissionKey);
                    var entry = new ReportCenterEntry
                    {
                        NavName = item.Name,
                        Title = item.Title.Trim(),
                        GroupTitle = (group.Title ?? string.Empty).Trim(),
                        PermissionKey = item.PermissionKey ?? string.Empty,
                        Description = desc
                    };
                    // Must run after Description is set, because BuildSearchText includes the
                    // entry's description.
                    entry.SearchText = BuildSearchText(entry, item.PermissionKey);
                    list.Add(entry);
                }
            }

            return list;
        }

        /// <summary>
        /// If the knowledge-base normalizer throws, falls back to trimming and invariant
        /// lowercasing, with null becoming an empty string.
        /// </summary>
        public static string Normalize(string text)
        {
            try { return DaqiqKnowledgeBase.Normalize(text); }
            catch (Exception) { return (text ?? string.Empty).Trim().ToLowerInvariant(); }
        }

        /// <summary>
        /// A null or empty terms array matches everything; otherwise every term must occur in
        /// SearchText as an ordinal substring. For example, terms "stock" and "monthly" match only
        /// when both appear, so terms should already be normalized, as SplitTerms does.
        /// </summary>
        public static bool Matches(ReportCenterEntry entry, string[] terms)
        {
            if (entry == null) return false;
            if (terms == null || terms.Length == 0) return true;
            string hay = entry.SearchText ?? string.Empty;
            foreach (var term in terms)
            {
                if (term.Length == 0) continue;
                if (hay.IndexOf(term, StringComparison.Ordinal) < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Splits only on spaces and removes empty entries, so a run of several spaces between
        /// words yields no empty terms.
        /// </summary>
        public static string[] SplitTerms(string query)
        {
            string normalized = Normalize(query);
            // An empty array here makes Matches accept every entry.
            if (normalized.Length == 0) return new string[0];
            return normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// A key with the reports prefix qualifies at once; any other key qualifies only when the
        /// help catalog has an entry for it, and a failing lookup counts as not a report.
        /// </summary>
        private static bool LooksLikeReport(string permissionKey)
        {
            if (string.IsNullOrWhiteSpace(permissionKey)) return false;
            if (permissionKey.StartsWith(DaqiqNavItemNames.PlusReports, StringComparison.Ordinal)) return true;
            try { return ReportHelpCatalog.Get(permissionKey) != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Items without a permission key pass; a null permission result or an exception denies the
        /// item, and the exception is logged together with the key.
        /// </summary>
        private static bool HasViewPermission(string permissionKey)
        {
            if (string.IsNullOrWhiteSpace(permissionKey)) return true;
            try
            {
                var r = PermissionService.For(permissionKey);
                return r != null && r.CanView;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "ReportCenter.Permission:" + permissionKey);
                return false;
            }
        }

        /// <summary>
        /// The order of the checks matters. Inventory items are hidden first, then workshop keys
        /// and mixing or concrete names decide the result outright, and only the remaining items
        /// reach the generic sector-key checks. Any exception returns true, keeping the report
        /// listed.
        /// </summary>
        private static bool ShouldExposeForCurrentBusinessType(string navName, string permissionKey)
        {
            try
            {
                if (!DaqiqBusinessTypeService.IsInventoryAndWarehousesVisible())
                {
                    // Both the permission key and the nav name are tested, because an item may be
                    // listed in the set under either one.
                    if ((!string.IsNullOrWhiteSpace(permissionKey) && InventoryReportKeys.Contains(permissionKey))
                        || (!string.IsNullOrWhiteSpace(navName) && InventoryReportKeys.Contains(navName)))
                        return false;
                }

                // Returns directly, so the generic sector-key checks below are never consulted for
                // workshop items.
                if ((!string.IsNullOrWhiteSpace(permissionKey) && WorkshopMaintenanceReportKeys.Contains(permissionKey))
                    || (!string.IsNullOrWhiteSpace(navName) && WorkshopMaintenanceReportKeys.Contains(navName)))
                    return DaqiqBusinessTypeService.IsSectorGroupVisible(AppStrings.DaqiqNav.GroupWorkshopMaintenance);

                // Case-insensitive substring test anywhere in the key or the name; for example, a
                // key containing "concrete" in any casing is shown only for the ReadyMixConcrete
                // or Comprehensive business types.
                if ((!string.IsNullOrWhiteSpace(permissionKey) && (permissionKey.IndexOf("Mixing", StringComparison.OrdinalIgnoreCase) >= 0
                        || permissionKey.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0
                        || permissionKey.IndexOf("RMix", StringComparison.OrdinalIgnoreCase) >= 0))
                    || (!string.IsNullOrWhiteSpace(navName) && (navName.IndexOf("Mixing", StringComparison.OrdinalIgnoreCase) >= 0
                        || navName.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0
                        || navName.IndexOf("RMix", StringComparison.OrdinalIgnoreCase) >= 0)))
                    return DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.ReadyMixConcrete)
                        || DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.Comprehensive);

                // When both the key and the name are present, both must be visible; a blank one is
                // simply not checked.
                if (!string.IsNullOrWhiteSpace(permissionKey) && !DaqiqBusinessTypeService.IsSectorKeyVisible(permissionKey))
                    return false;
                if (!string.IsNullOrWhiteSpace(navName) && !DaqiqBusinessTypeService.IsSectorKeyVisible(navName))
                    return false;
                return true;
            }
            catch (Exception)
            {
                // Visibility hints are navigational only; keep the report reachable if that optional check fails.
                return true;
            }
        }

        /// <summary>
        /// Returns empty when there is no key, no help entry, a blank short description, or a
        /// failing lookup.
        /// </summary>
        private static string ShortReportDescription(string permissionKey)
        {
            if (string.IsNullOrWhiteSpace(permissionKey)) return string.Empty;
            try
            {
                var help = ReportHelpCatalog.Get(permissionKey);
                if (help == null || string.IsNullOrWhiteSpace(help.ShortDescription)) return string.Empty;
                return Truncate(help.ShortDescription);
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Line breaks become spaces. If the first period lies beyond index 40, the text is cut
        /// after that sentence; anything still over 190 characters keeps 187 characters plus an
        /// ellipsis. For example, a first period at index 100 leaves 101 characters, which are
        /// returned as they are.
        /// </summary>
        private static string Truncate(string text)
        {
            // Environment.NewLine is replaced first, so a CRLF becomes one space instead of two.
            string s = (text ?? string.Empty).Replace(Environment.NewLine, " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
            int dot = s.IndexOf('.');
            if (dot > 40) s = s.Substring(0, dot + 1);
            if (s.Length <= 190) return s;
            return s.Substring(0, 187).TrimEnd() + "…";
        }

        /// <summary>
        /// Collects the title, group title, description, help title and tags, and knowledge-base
        /// keywords; a failure in either lookup is swallowed, so the other sources still
        /// contribute.
        /// </summary>
        private static string BuildSearchText(ReportCenterEntry row, string permissionKey)
        {
            var parts = new List<string>
            {
                row.Title,
                row.GroupTitle,
                row.Description
            };

            try
            {
                var help = string.IsNullOrWhiteSpace(permissionKey) ? null : ReportHelpCatalog.Get(permissionKey);
                if (help != null)
                {
                    parts.Add(help.Title);
                    if (help.Tags != null) parts.AddRange(help.Tags);
                }
            }
            catch (Exception) { }

            try
            {
                // When permissionKey is null, string.Equals matches only screens whose InternalKey
                // is also null, not those with an empty key.
                var screen = DaqiqKnowledgeBase.Screens.FirstOrDefault(k =>
                    string.Equals(k.InternalKey, permissionKey, StringComparison.OrdinalIgnoreCase));
                if (screen != null && screen.Keywords != null) parts.AddRange(screen.Keywords);
            }
            catch (Exception) { }

            // Blank parts are dropped before joining, and the joined text goes through the same
            // Normalize that queries pass through in SplitTerms.
            return Normalize(string.Join(" ", parts.Where(s => !string.IsNullOrWhiteSpace(s))));
        }
    }
}
