using System;
using System.Configuration;
using RalveDor.AppClasses;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// Loads small reference tables shared by the native report controls —
    /// fiscal years, cost centers and the user-pickable filter domains — off
    /// the UI thread. Reads reuse the cached DataTable services.
    /// </summary>
    public static class ReportLookupService
    {
        /// <summary>
        /// Every value conversion below uses the invariant culture, so parsing and formatting do
        /// not follow the operator's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static Task<IReadOnlyList<ReportFiscalYear>> LoadFiscalYearsAsync(
            CancellationToken cancellationToken)
        {
            // The active year id is read on the calling thread, before the task starts. A settings
            // failure yields 0, and no year is then flagged active, because rows with ids of 0 or
            // less are skipped below.
            int activeId = SafeActiveFiscalYearId();
            return Task.Run(() =>
            {
                // Checked before a connection is opened. Because the token is also passed to
                // Task.Run, a request cancelled before the task starts never runs this body.
                cancellationToken.ThrowIfCancellationRequested();
                var table = new DataTable();
                using (var db = new DatabaseAccess())
                {
                    // NULL in IsDeleted counts as not deleted. Rows come newest start date first,
                    // and FiscalYearID breaks ties, so later FirstOrDefault lookups in PickDefault
                    // prefer the newest match.
                    db.GetData(
                        "SELECT FiscalYearID, FiscalYearName, StartDate, EndDate, IsClosed"
                        + " FROM tblFiscalYear"
                        + " WHERE IsDeleted = 0 OR IsDeleted IS NULL"
                        + " ORDER BY StartDate DESC, FiscalYearID DESC;",
                        null,
                        table);
                }

                // A second check after the read drops a cancelled request before any models are
                // built from the table.
                cancellationToken.ThrowIfCancellationRequested();
                var years = new List<ReportFiscalYear>(table.Rows.Count);
                foreach (DataRow row in table.Rows)
                {
                    int id = SafeInt(row["FiscalYearID"]);
                    // ReportFiscalYear needs both bounds. A row with a NULL date, or with an id
                    // that SafeInt reads as 0 (NULL or unparsable), is skipped rather than
                    // throwing.
                    if (id <= 0 || row["StartDate"] == DBNull.Value || row["EndDate"] == DBNull.Value)
                    {
                        continue;
                    }

                    years.Add(new ReportFiscalYear(
                        id,
                        Convert.ToString(row["FiscalYearName"], Inv),
                        Convert.ToDateTime(row["StartDate"], Inv),
                        Convert.ToDateTime(row["EndDate"], Inv),
                        SafeFlag(row["IsClosed"]),
                        id == activeId,
                        SafeFlag(SafeValue(row, "IsDeleted"))));
                }

                // The cast makes the lambda's return type the interface, so Task.Run produces the
                // declared Task<IReadOnlyList<ReportFiscalYear>>.
                return (IReadOnlyList<ReportFiscalYear>)years;
            }, cancellationToken);
        }

        public static Task<IReadOnlyList<ReportCostCenter>> LoadCostCentersAsync(
            CancellationToken cancellationToken)
        {
            // The company id is taken once, before the task, from the settings accessor.
            int companyId = SafeCompanyId();
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // When the enterprise sector group is not visible, the query below is narrowed to
                // rows whose CostCenterSectorGroup is 'restaurant'.
                bool includeEnterprise = MelroliaBusinessTypeService
                    .IsSectorGroupVisible(CostCenterSectorRules.EnterpriseGroup);

                var table = new DataTable();
                using (var db = new DatabaseAccess())
                {
                    // Only a constant fragment is spliced into the SQL. The company id travels as
                    // a parameter.
                    db.GetData(
                        "SELECT CostCenterID, CostCenterCode, CostCenterName, ParentCostCenterID, IsActive"
                        + " FROM tblCostCenter"
                        + " WHERE (CompanyID = @CompanyID"
                        + (includeEnterprise ? string.Empty : " AND CostCenterSectorGroup = 'restaurant'")
                        + ") AND (IsDeleted = 0 OR IsDeleted IS NULL)"
                        + " ORDER BY CostCenterCode, CostCenterID;",
                        new[] { new MySqlParameter("@CompanyID", MySqlDbType.Int32)
                        {
                            // A company id of 0 or less is sent as NULL. Because CompanyID = NULL
                            // is never true in SQL, a settings failure (id 0) returns an empty
                            // list instead of every company's centers.
                            Value = companyId > 0 ? (object)companyId : DBNull.Value
                        } },
                        table);
                }

                cancellationToken.ThrowIfCancellationRequested();
                var centers = new List<ReportCostCenter>(table.Rows.Count);
                foreach (DataRow row in table.Rows)
                {
                    // Rows whose id is not positive cannot be placed in the tree, so they are
                    // dropped.
                    int id = SafeInt(row["CostCenterID"]);
                    if (id <= 0)
                    {
                        continue;
                    }

                    // A parent id of 0, NULL or an unparsable value becomes null, which makes the
                    // row a root candidate in OrderTree.
                    int parent = SafeInt(row["ParentCostCenterID"]);
                    // A NULL IsActive counts as active. Otherwise any nonzero number is active;
                    // for example 0 gives false and 1 or 2 gives true.
                    centers.Add(new ReportCostCenter(
                        id,
                        Convert.ToString(row["CostCenterCode"], Inv),
                        Convert.ToString(row["CostCenterName"], Inv),
                        parent > 0 ? (int?)parent : null)
                    {
                        IsActive = row["IsActive"] == DBNull.Value
                            || Convert.ToInt32(row["IsActive"], Inv) != 0
                    });
                }

                // The tree ordering runs inside the same background task, so the caller receives
                // rows that are already ordered.
                return OrderTree(centers);
            }, cancellationToken);
        }

        /// <summary>
        /// Orders the flat rows parents-before-children while every row carries
        /// its 0-based depth. Children hang under their parent in code order and
        /// surface as roots only when their parent is outside the dataset or
        /// never materializes, so no row can disappear; the visited set keeps a
        /// malformed self-referencing parent from re-walking.
        /// </summary>
        private static IReadOnlyList<ReportCostCenter> OrderTree(List<ReportCostCenter> rows)
        {
            // This id set decides whether a parent is part of this result. A row whose parent is
            // missing from it is treated as a root.
            var ids = new HashSet<int>(rows.Select(r => r.Id));
            // Only children whose parent is present are indexed. Looking up a key with no children
            // yields an empty sequence, not an error.
            var byParent = rows.Where(r => r.ParentId.HasValue && ids.Contains(r.ParentId.Value))
                .ToLookup(r => r.ParentId.Value);
            var ordered = new List<ReportCostCenter>(rows.Count);
            var visited = new HashSet<int>();
            // The delegate is declared as null first so that the lambda can call itself
            // recursively.
            Action<ReportCostCenter, int> visit = null;
            visit = (node, depth) =>
            {
                // HashSet.Add returns false for an id already seen, so each row is emitted at most
                // once, and a cycle ends here.
                if (!visited.Add(node.Id))
                {
                    return;
                }

                node.Depth = depth;
                // HasChildren counts every indexed child, including one that was already emitted
                // elsewhere during a cycle walk.
                node.HasChildren = byParent[node.Id].Any();
                ordered.Add(node);
                // Siblings are ordered by Code with the same NaturalCodeComparer used for the
                // roots, and each one is visited depth-first before the next sibling.
                foreach (var child in byParent[node.Id].OrderBy(r => r.Code, NaturalCodeComparer.Instance))
                {
                    visit(child, depth + 1);
                }
            };

            // Example: rows A(1, no parent), B(2, parent 1) and C(3, parent 99). The ids are
            // {1,2,3}, so A and C are roots. The output is A at depth 0, B at depth 1, then C at
            // depth 0, with the roots ordered by code.
            foreach (var root in rows.Where(r => !r.ParentId.HasValue || !ids.Contains(r.ParentId.Value))
                .OrderBy(r => r.Code, NaturalCodeComparer.Instance))
            {
                visit(root, 0);
            }

            // Unreachable rows (a parent cycle among themselves) still render
            // flat instead of vanishing.
            foreach (var leftover in rows.Where(r => !visited.Contains(r.Id)))
            {
                // Leftovers are visited in input order at depth 0. Example: rows 5 (parent 6) and
                // 6 (parent 5) are never roots. Row 5 is visited at depth 0, pulls in 6 at depth
                // 1, and 6 is then skipped as already visited.
                visit(leftover, 0);
            }

            return ordered;
        }

        /// <summary>
        /// Names are compared in the current culture, and the id breaks ties. Because List.Sort is
        /// not stable, this gives equal names a repeatable order.
        /// </summary>
        private static readonly Comparison<ReportLookupItem> ByNameThenId =
            (a, b) =>
            {
                int compared = string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
                return compared != 0 ? compared : a.Id.CompareTo(b.Id);
            };

        /// <summary>
        /// This loader is not wrapped in the private LoadAsync. A database exception faults the
        /// returned task for the caller to handle, and nothing is logged here.
        /// </summary>
        public static Task<DataTable> LoadAccountsAsync(
            bool includeMainAccounts,
            CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var table = new DataTable(ReportLookupNames.AccountsTable);
                using (var db = new DatabaseAccess())
                {
                    // IsMainAccount is 1 exactly when ParentAccountID is 0. With the flag
                    // parameter at 0, the OR reduces to ParentAccountID <> 0, which drops main
                    // accounts and also rows whose parent is NULL, since NULL <> 0 is not true in
                    // SQL.
                    db.GetData(
                        "SELECT AccountID, AccountCode, AccountName,"
                        + " IF(ParentAccountID = 0, 1, 0) AS IsMainAccount"
                        + " FROM tblAccount"
                        + " WHERE (IsDeleted = 0 OR IsDeleted IS NULL)"
                        + " AND (@IncludeMainAccounts = 1 OR ParentAccountID <> 0)"
                        + " ORDER BY AccountCode, AccountID;",
                        new[] { new MySqlParameter("@IncludeMainAccounts", MySqlDbType.Int32)
                        {
                            Value = includeMainAccounts ? 1 : 0
                        } },
                        table);
                }

                cancellationToken.ThrowIfCancellationRequested();
                return table;
            }, cancellationToken);
        }

        /// <summary>
        /// The first argument becomes part of the log code (RWL001- plus this value), and the
        /// second is placed into the failure text.
        /// </summary>
        public static Task<ReportLookupResult> LoadStoresAsync(
            CancellationToken cancellationToken)
            => LoadAsync(
                ReportLookupNames.Stores,
                ReportLookupNames.StoresTable,
                cancellationToken,
                () =>
                {
                    // A null table gives an empty list, which LoadAsync reports as Loaded, not as
                    // Failed.
                    DataTable table = MelroliaLookupCacheService.GetStores(false);
                    var items = new List<ReportLookupItem>();
                    if (table == null)
                    {
                        return items;
                    }

                    foreach (DataRow r in table.Rows)
                    {
                        // SafeValue returns null for a missing column, so a table without the id
                        // column yields no items at all instead of an exception.
                        int id = SafeInt(SafeValue(r, DataDictionary.Store.StoreID));
                        if (id > 0)
                        {
                            // Deleted stores stay in the list, but they carry the RecordDeleted
                            // text as their secondary label.
                            items.Add(new ReportLookupItem(
                                id,
                                SafeName(r, DataDictionary.Store.StoreName, id),
                                SafeFlag(SafeValue(r, DataDictionary.Store.IsDeleted))
                                    ? LocalText.RecordDeleted
                                    : string.Empty));
                        }
                    }

                    return OrderByName(items);
                });

        /// <summary>
        /// Categories have no secondary label; each item is only an id and a name.
        /// </summary>
        public static Task<ReportLookupResult> LoadItemCategoriesAsync(
            CancellationToken cancellationToken)
            => LoadAsync(
                ReportLookupNames.ItemCategories,
                ReportLookupNames.ItemCategoriesTable,
                cancellationToken,
                () =>
                {
                    DataTable table = MelroliaLookupCacheService.GetItemCategories(false);
                    var items = new List<ReportLookupItem>();
                    if (table == null)
                    {
                        return items;
                    }

                    foreach (DataRow r in table.Rows)
                    {
                        int id = SafeInt(SafeValue(r, DataDictionary.ItemCategory.ItemCategoryID));
                        if (id > 0)
                        {
                            items.Add(new ReportLookupItem(
                                id,
                                SafeName(r, DataDictionary.ItemCategory.ItemCategoryName, id),
                                string.Empty));
                        }
                    }

                    return OrderByName(items);
                });

        /// <summary>
        /// Unlike the other pickers, this list is not passed through OrderByName, so it keeps the
        /// row order of Dt_Get_Lkp.
        /// </summary>
        public static Task<ReportLookupResult> LoadUsersAsync(
            CancellationToken cancellationToken)
            => LoadAsync(
                ReportLookupNames.Users,
                ReportLookupNames.UsersTable,
                cancellationToken,
                () =>
                {
                    // A fresh User instance is filled on every call, and its Dt_Get_Lkp table is
                    // read right after Data_Get_Lkp.
                    var user = new User();
                    user.Data_Get_Lkp();
                    DataTable table = user.Dt_Get_Lkp;
                    var items = new List<ReportLookupItem>();
                    if (table == null)
                    {
                        return items;
                    }

                    foreach (DataRow r in table.Rows)
                    {
                        int id = SafeInt(SafeValue(r, DataDictionary.User.UserID));
                        if (id > 0)
                        {
                            string fullName = SafeName(r, DataDictionary.User.FullName, id);
                            // The comparison is ordinal and case-sensitive. For example, a full
                            // name "Admin" with the login "admin" still shows the login.
                            string userName = SafeText(r, DataDictionary.User.UserName);
                            items.Add(new ReportLookupItem(
                                id,
                                fullName,
                                // The login stays a secondary label, but only add it
                                // when it actually adds information for the operator.
                                string.Equals(userName, fullName, StringComparison.Ordinal)
                                    ? string.Empty
                                    : userName));
                        }
                    }

                    return items;
                });

        /// <summary>
        /// The item code becomes the secondary label, trimmed, or empty when it is missing.
        /// </summary>
        public static Task<ReportLookupResult> LoadItemsAsync(
            CancellationToken cancellationToken)
            => LoadAsync(
                ReportLookupNames.Items,
                ReportLookupNames.ItemsTable,
                cancellationToken,
                () =>
                {
                    DataTable table = MelroliaLookupCacheService.GetItemLookup(false);
                    var items = new List<ReportLookupItem>();
                    if (table == null)
                    {
                        return items;
                    }

                    foreach (DataRow r in table.Rows)
                    {
                        int id = SafeInt(SafeValue(r, DataDictionary.Item.ItemID));
                        if (id > 0)
                        {
                            items.Add(new ReportLookupItem(
                                id,
                                SafeName(r, DataDictionary.Item.ItemName, id),
                                SafeText(r, DataDictionary.Item.ItemCode)));
                        }
                    }

                    return OrderByName(items);
                });

        public static Task<ReportLookupResult> LoadCashBoxesAsync(
            CancellationToken cancellationToken)
            => LoadAsync(
                ReportLookupNames.CashBoxes,
                ReportLookupNames.CashBoxesTable,
                cancellationToken,
                () =>
                {
                    // A new Account instance fills its cash-box lookup, and the account code
                    // becomes the secondary label.
                    var account = new Account();
                    account.Data_Get_LkpAcc_CashBox(false);
                    DataTable table = account.Dt_Get_LkpCashBox;
                    var items = new List<ReportLookupItem>();
                    if (table == null)
                    {
                        return items;
                    }

                    foreach (DataRow r in table.Rows)
                    {
                        int id = SafeInt(SafeValue(r, DataDictionary.Account.AccountID));
                        if (id > 0)
                        {
                            items.Add(new ReportLookupItem(
                                id,
                                SafeName(r, DataDictionary.Account.AccountName, id),
                                SafeText(r, DataDictionary.Account.AccountCode)));
                        }
                    }

                    return OrderByName(items);
                });

        /// <summary>
        /// Kind-keyed dispatch over the single-column picker loaders.
        /// </summary>
        public static Task<ReportLookupResult> LoadAsync(
            ReportLookupKind kind,
            CancellationToken cancellationToken)
        {
            // An unknown kind returns an already-completed Empty result without starting a task.
            switch (kind)
            {
                case ReportLookupKind.Store: return LoadStoresAsync(cancellationToken);
                case ReportLookupKind.ItemCategory: return LoadItemCategoriesAsync(cancellationToken);
                case ReportLookupKind.User: return LoadUsersAsync(cancellationToken);
                case ReportLookupKind.Item: return LoadItemsAsync(cancellationToken);
                case ReportLookupKind.CashBox: return LoadCashBoxesAsync(cancellationToken);
                default: return Task.FromResult(ReportLookupResult.Empty);
            }
        }

        /// <summary>
        /// Shared load shape: read off the UI thread, and log and report a failed
        /// result when the read throws. Cancellation is never a failure.
        /// </summary>
        private static Task<ReportLookupResult> LoadAsync(
            string code,
            string listName,
            CancellationToken cancellationToken,
            Func<List<ReportLookupItem>> read)
        {
            // Passing the token to Task.Run means a request cancelled before the task starts ends
            // as Canceled without calling read.
            return Task.Run(() =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A read that returns null is treated as an empty list.
                    var items = read() ?? new List<ReportLookupItem>();
                    cancellationToken.ThrowIfCancellationRequested();
                    return ReportLookupResult.Loaded(items);
                }
                catch (OperationCanceledException)
                {
                    // Rethrowing leaves the task in the Canceled state instead of turning a
                    // cancellation into a Failed result.
                    throw;
                }
                catch (Exception ex)
                {
                    // The error is logged as a Reporting warning under RWL001- plus the list code;
                    // the message names the list through listName.
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Reporting,
                        "RWL001-" + code,
                        null,
                        LocalText.LookupOperation,
                        LocalText.LookupLoad + listName + LocalText.LookupFailureSuffix,
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Warning);
                    // The caller receives a retry prompt naming the list, together with the reason
                    // text that ReportLoadErrors.ArabicReason derives from the exception.
                    return ReportLookupResult.Failed(
                        LocalText.LookupLoad + listName + LocalText.LookupRetryLoad,
                        ReportLoadErrors.ArabicReason(ex));
                }
            }, cancellationToken);
        }

        /// <summary>Deterministic order for every small picker list.</summary>
        private static List<ReportLookupItem> OrderByName(List<ReportLookupItem> items)
        {
            // Sorts in place and returns the same list instance.
            items.Sort(ByNameThenId);
            return items;
        }

        #region Comparison

        /// <summary>
        /// Resolves the previous-period scope of a report run off the UI thread:
        /// the requested fiscal year for fiscal-year comparisons, otherwise the
        /// previous source the comparison service resolves for the current year.
        /// </summary>
        public static Task<ReportComparisonResolution> ResolveComparisonAsync(
            ReportFiscalYear current,
            IReadOnlyList<ReportFiscalYear> years,
            ReportComparisonMode mode,
            int? requestedFiscalYearId,
            DateTime asOf,
            int costCenterId,
            CancellationToken cancellationToken)
        {
            // With comparison off, a completed Disabled result is returned and no database work is
            // done.
            if (mode == ReportComparisonMode.None)
            {
                return Task.FromResult(ReportComparisonResolution.Disabled());
            }

            if (current == null)
            {
                // Without a current year there is nothing to compare against, so the result fails
                // at once with the FiscalYearNone text.
                return Task.FromResult(
                    ReportComparisonResolution.Failed(mode, LocalText.FiscalYearNone));
            }

            // A null year list is replaced with an empty one, so the FindYear calls below need no
            // null checks.
            IReadOnlyList<ReportFiscalYear> known = years
                ?? (IReadOnlyList<ReportFiscalYear>)new List<ReportFiscalYear>();
            return Task.Run(() =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using (var db = new DatabaseAccess())
                    {
                        var source = new RalveDor.AppReports.Accounts.FinancialComparisonSourceService(db);
                        // A requested year is honored only in FiscalYear mode; the other modes
                        // leave the choice to the source service.
                        int? requested = mode == ReportComparisonMode.FiscalYear
                            ? requestedFiscalYearId
                            : null;
                        // The expected year is used only to map the as-of date before the source
                        // is resolved. It is the requested year when there is one, and otherwise
                        // the service's previous year for current.
                        int? expected = requested.HasValue
                            ? requested
                            : source.ResolvePreviousFiscalYearId(current.Id);
                        ReportFiscalYear expectedYear = FindYear(known, expected);
                        // When the expected year is not in the known list, or there is none, the
                        // service receives a null date.
                        DateTime? expectedAsOf = expectedYear == null
                            ? (DateTime?)null
                            : ReportDateGuard.MapToComparisonYear(asOf, current, expectedYear);

                        RalveDor.AppReports.Accounts.FinancialComparisonSourceResult resolved =
                            source.ResolvePreviousSource(current.Id, requested, expectedAsOf, costCenterId);
                        cancellationToken.ThrowIfCancellationRequested();

                        var result = new ReportComparisonResolution
                        {
                            Mode = mode,
                            Source = resolved.Source,
                            HasComparison = resolved.Source
                                != RalveDor.AppReports.Accounts.FinancialComparisonPreviousSource.None,
                            PreviousFiscalYearId = resolved.PreviousFiscalYearId,
                            PreviousAsOf = resolved.PreviousAsOfDate,
                            SourceCaption = resolved.SourceCaption
                        };
                        // The name and start date are filled only when the resolved year is in the
                        // loaded list; otherwise those fields stay unset.
                        ReportFiscalYear previousYear = FindYear(known, resolved.PreviousFiscalYearId);
                        if (previousYear != null)
                        {
                            result.PreviousFiscalYearName = previousYear.Name;
                            result.PreviousFrom = previousYear.Start;

                            // For a fiscal-year source, the as-of date is mapped again into the
                            // resolved year, replacing the date the service returned.
                            if (resolved.Source
                                == RalveDor.AppReports.Accounts.FinancialComparisonPreviousSource.FiscalYear)
                            {
                                result.PreviousAsOf = ReportDateGuard.MapToComparisonYear(
                                    asOf, current, previousYear);
                            }
                        }

                        // Example: requested year 7 resolves to year 5. The caption then gets the
                        // selected-year text, the name of year 7 (or the FiscalYearRow token plus
                        // "7"), the mapped-to text, and the name of year 5, followed by the
                        // closing text.
                        if (requested.HasValue
                            && resolved.PreviousFiscalYearId.HasValue
                            && resolved.PreviousFiscalYearId.Value != requested.Value)
                        {
                            ReportFiscalYear requestedYear = FindYear(known, requested);
                            result.SourceCaption = (result.SourceCaption ?? string.Empty)
                                + LocalText.ScopeCurrentSelected
                                + (requestedYear != null
                                    ? requestedYear.Name
                                    : LocalText.FiscalYearRow + requested.Value.ToString(Inv))
                                + LocalText.ScopeMappedTo
                                + (previousYear != null
                                    ? previousYear.Name
                                    : LocalText.FiscalYearRow
                                        + resolved.PreviousFiscalYearId.Value.ToString(Inv))
                                + LocalText.ScopeMappedToClose;
                        }

                        return result;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is passed through so the task ends as Canceled.
                    throw;
                }
                catch (Exception ex)
                {
                    // The failure is logged as a Reporting warning under RWL003, and the caller
                    // receives a Failed resolution for the same mode.
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Reporting,
                        "RWL003",
                        null,
                        LocalText.FiscalYearPickerOperation,
                        LocalText.FiscalYearPickerResolve,
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Warning);
                    return ReportComparisonResolution.Failed(
                        mode,
                        ReportLoadErrors.UserMessage(ex, LocalText.FiscalYearPickerFailed));
                }
            }, cancellationToken);
        }

        #endregion

        #region Pickers and trees

        /// <summary>
        /// The year a new card should open on: the active fiscal year; otherwise
        /// the currently-containing year that is still open; otherwise any
        /// containing year; otherwise the newest year on file.
        /// </summary>
        public static ReportFiscalYear PickDefault(
            IReadOnlyList<ReportFiscalYear> years, int activeFiscalYearId, DateTime today)
        {
            if (years == null || years.Count == 0)
            {
                // An empty or null list has no default, so the method returns null.
                return null;
            }

            // Each clause takes the first match in list order. An active id of 0 disables the
            // first clause. The final fallback is safe because the list is known to be non-empty.
            // Example: with no active id, an open year containing today wins over a closed year
            // that also contains it.
            return years.FirstOrDefault(y => y.Id == activeFiscalYearId && activeFiscalYearId > 0)
                ?? years.FirstOrDefault(y => !y.IsClosed && y.Contains(today))
                ?? years.FirstOrDefault(y => y.Contains(today))
                ?? years.OrderByDescending(y => y.End).First();
        }

        /// <summary>
        /// Walks the subtree of <paramref name="rootId"/> through the full
        /// cost-center list. The visited set caps the walk, so a parent cycle
        /// cannot loop it.
        /// </summary>
        public static IReadOnlyList<int> DescendantCenterIds(
            IReadOnlyList<ReportCostCenter> centers, int rootId, bool includeChildren)
        {
            // Ids come out in breadth-first order, with the root first. A root id of 0 or less
            // returns an empty list.
            var ids = new List<int>();
            if (rootId <= 0)
            {
                return ids;
            }

            ids.Add(rootId);
            // Without expansion, or without a center list, only the root id is returned.
            if (!includeChildren || centers == null)
            {
                return ids;
            }

            // Unlike OrderTree, this index keeps children whose parent is absent from the list;
            // they are simply never reached from the root.
            var childrenByParent = centers
                .Where(c => c.ParentId.HasValue)
                .ToLookup(c => c.ParentId.Value);
            var queue = new Queue<int>();
            queue.Enqueue(rootId);
            var visited = new HashSet<int> { rootId };
            while (queue.Count > 0)
            {
                // Example: root 1 with children 2 and 3, and 4 under 2, gives [1,2,3,4]. Siblings
                // keep the order they have in the centers list.
                foreach (ReportCostCenter child in childrenByParent[queue.Dequeue()])
                {
                    // A child already collected, including one that points back to the root, is
                    // skipped, so each id appears only once.
                    if (visited.Add(child.Id))
                    {
                        ids.Add(child.Id);
                        queue.Enqueue(child.Id);
                    }
                }
            }

            return ids;
        }

        #endregion

        #region Session settings

        /// <summary>
        /// Only ConfigurationErrorsException is caught and mapped to 0; any other exception reaches
        /// the caller. A result of 0 means no year is flagged active and PickDefault skips its
        /// first clause.
        /// </summary>
        public static int SafeActiveFiscalYearId()
        {
            try
            {
                return global::App.AppSettings2.Default.ActiveFiscalYearID;
            }
            catch (ConfigurationErrorsException)
            {
                return 0;
            }
        }

        /// <summary>
        /// A result of 0 makes LoadCostCentersAsync send a NULL company id and return no centers.
        /// </summary>
        public static int SafeCompanyId()
        {
            try
            {
                return global::App.AppSettings2.Default.CompanyID;
            }
            catch (ConfigurationErrorsException)
            {
                return 0;
            }
        }

        /// <summary>
        /// As with the other settings accessors, a configuration error reads as user id 0.
        /// </summary>
        public static int SafeCurrentUserId()
        {
            try
            {
                return global::App.AppSettings2.Default.CurrentUserID;
            }
            catch (ConfigurationErrorsException)
            {
                return 0;
            }
        }

        #endregion

        #region Small table helpers

        /// <summary>
        /// A null id or an id with no match gives null; the search is linear over the list.
        /// </summary>
        private static ReportFiscalYear FindYear(IReadOnlyList<ReportFiscalYear> years, int? id)
        {
            if (!id.HasValue)
            {
                return null;
            }

            return years.FirstOrDefault(y => y.Id == id.Value);
        }

        /// <summary>
        /// The value is null when the row, its table or the column is missing. DBNull is returned
        /// as is, so callers must check both cases.
        /// </summary>
        private static object SafeValue(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column))
            {
                return null;
            }

            return row[column];
        }

        private static string SafeText(DataRow row, string column)
        {
            object value = SafeValue(row, column);
            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }

            // Example: "  Main Store " becomes "Main Store", and NULL or a missing column becomes
            // an empty string.
            return (Convert.ToString(value, Inv) ?? string.Empty).Trim();
        }

        /// <summary>
        /// The trimmed name; a blank name falls back to the localized Row token
        /// and the id.
        /// </summary>
        private static string SafeName(DataRow row, string column, int id)
        {
            string name = SafeText(row, column);
            if (name.Length > 0)
            {
                return name;
            }

            // Example: id 12 with a blank or whitespace-only name gives the Row resource text
            // followed by "12".
            return global::RalveDor.Functions.Variables.MelroliaResources.Row + id.ToString(Inv);
        }

        private static int SafeInt(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }

            try
            {
                // Example: "abc" throws FormatException and 12.5 given as a string also fails to
                // parse, while a value outside the Int32 range overflows; each of these returns 0,
                // which callers treat as an invalid id.
                return Convert.ToInt32(value, Inv);
            }
            catch (FormatException) 
            {
                // Expected for non-numeric values; drop the row quietly.
                return 0;
            }
            catch (InvalidCastException) 
            {
                // Expected; drop the row quietly.
                return 0;
            }
            catch (OverflowException) 
            {
                // Expected; drop the row quietly.
                return 0;
            }
        }

        /// <summary>
        /// Reads a bool, bit (byte array) or numeric flag; a missing value reads
        /// as false.
        /// </summary>
        private static bool SafeFlag(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            if (value is bool)
            {
                return (bool)value;
            }

            if (value is byte[] bytes)
            {
                // A bit column read as bytes is true when any byte is nonzero, so {0x01} is true
                // and {0x00} is false.
                return bytes.Any(b => b != 0);
            }

            // Anything else goes through SafeInt, so "1" is true, while "0" and an unparsable text
            // such as "yes" are false.
            return SafeInt(value) != 0;
        }

        #endregion
    }
}
