/*
 * Deletes catalog items one at a time or in bulk on a background task, returning result objects
 * with a success flag, reason code and user message instead of throwing for refusals. Bulk
 * deletion filters the ids and runs the single-item path for each, counting deleted and protected
 * items into one summary message. The single-item path checks permission and id, then movements
 * (only while item costing is on), unit dependencies and active dependencies, and only then calls
 * Item.DeleteCompletely, mapping its status to a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
namespace RalveDor
{
    /// <summary>تنفيذ موحّد لحذف المادة (تسجيل القائمة / بطاقة المادة).</summary>
    public sealed class ItemCatalogCommandService : IItemCatalogCommandService
    {
        /// <summary>حذف مادة واحدة.</summary>
        public Task<DeleteItemResultDto> DeleteAsync(int itemId, CancellationToken cancellationToken)
        {
            // Runs on the thread pool; the token can only stop a task that has not yet started,
            // since DeleteItemCore never reads it.
            return Task.Run(() => DeleteItemCore(itemId), cancellationToken);
        }

        /// <summary>حذف عدة مواد ضمن نفس الجلسة.</summary>
        public Task<BulkDeleteItemsResultDto> DeleteManyAsync(IReadOnlyList<int> itemIds, CancellationToken cancellationToken)
        {
            // The token is also passed into the loop, so cancellation is checked before each item.
            return Task.Run(() => DeleteManyCore(itemIds, cancellationToken), cancellationToken);
        }

        private static BulkDeleteItemsResultDto DeleteManyCore(IReadOnlyList<int> itemIds, CancellationToken cancellationToken)
        {
            var result = new BulkDeleteItemsResultDto();
            // Permission is checked once up front, so a denied user gets a single summary message
            // and RequestedCount stays 0.
            var perm = PermissionService.For(PermSubjects.ItemsRegister);
            if (perm == null || !perm.CanDelete)
            {
                result.SummaryMessage = Properties.Resources.ItemDeleteReasonPermissionDenied;
                return result;
            }

            // Null input becomes empty, and ids of 0 or less and duplicates are dropped, so [3, 3,
            // 0, 5] requests two items.
            var ids = (itemIds ?? Array.Empty<int>())
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            result.RequestedCount = ids.Count;
            if (ids.Count == 0)
            {
                result.SummaryMessage = Properties.Resources.ItemDeleteBulkNoItemsSelected;
                return result;
            }

            var db = new DatabaseAccess();
            foreach (var itemId in ids)
            {
                // Cancelling throws out of the loop with no summary built; items deleted in
                // earlier iterations are not restored by this method.
                cancellationToken.ThrowIfCancellationRequested();

                // The name is read before deleting so a refused item can still be named in its
                // reason; an empty result falls back to the prefix plus the id.
                string itemName = Convert.ToString(db.ExecuteScalar(
                    Properties.Resources.DelItem17,
                    new MySqlParameter(Properties.Resources.ItemsC26E156, itemId)));
                if (string.IsNullOrEmpty(itemName))
                    itemName = Properties.Resources.ItemFallbackNamePrefix + itemId;

                // Reuses the single-item path, which checks permission again for each item.
                var one = DeleteItemCore(itemId);
                if (one.Success)
                {
                    result.DeletedCount++;
                    continue;
                }

                // Every failure counts as protected, whatever its reason code.
                result.ProtectedCount++;
                result.ProtectedReasons.Add(Properties.Resources.ItemDeleteProtectedReasonPrefix + itemName + Properties.Resources.ItemDeleteProtectedReasonSeparator + one.UserMessage);
            }

            // Each id ends as either deleted or protected, so the last branch covers lists where
            // nothing was deleted; mixed and failed summaries append at most the first eight
            // reasons, one per line.
            if (result.DeletedCount > 0 && result.ProtectedCount == 0)
            {
                result.SummaryMessage = string.Format(Properties.Resources.ItemDeleteBulkSummaryAllDeleted, result.DeletedCount);
            }
            else if (result.DeletedCount > 0 && result.ProtectedCount > 0)
            {
                result.SummaryMessage =
                    string.Format(Properties.Resources.ItemDeleteBulkSummaryMixed, result.DeletedCount, result.ProtectedCount) +
                    string.Join(Environment.NewLine, result.ProtectedReasons.Take(8));
            }
            else
            {
                result.SummaryMessage =
                    string.Format(Properties.Resources.ItemDeleteBulkSummaryNone, result.ProtectedCount) +
                    string.Join(Environment.NewLine, result.ProtectedReasons.Take(8));
            }

            return result;
        }

        /// <summary>
        /// Checks run in order and return at the first block; exceptions from DeleteCompletely that
        /// IsUserFacingValidation does not accept go up to the caller.
        /// </summary>
        private static DeleteItemResultDto DeleteItemCore(int itemId)
        {
            var perm = PermissionService.For(PermSubjects.ItemsRegister);
            if (perm == null || !perm.CanDelete)
            {
                return new DeleteItemResultDto
                {
                    Success = false,
                    ReasonCode = Properties.Resources.ItemsC26E157,
                    UserMessage = Properties.Resources.ItemDeleteReasonPermissionDenied
                };
            }

            if (itemId <= 0)
            {
                return new DeleteItemResultDto
                {
                    Success = false,
                    ReasonCode = Properties.Resources.ItemDeleteReasonInvalidId,
                    UserMessage = Properties.Resources.ItemDeleteReasonInvalidIdMessage
                };
            }

            var store = new Item();

            // Movements block deletion only while ItemCostingEngine is enabled; with costing off,
            // the item goes on to the dependency checks.
            if (ItemCostingEngine.IsEnabled() && ItemHasMovementsAny(store, itemId))
            {
                return new DeleteItemResultDto
                {
                    Success = false,
                    ReasonCode = Properties.Resources.ItemDeleteReasonMovementBalance,
                    UserMessage = Properties.Resources.ItemDeleteReasonMovementBalanceMessage,
                    Dependencies = new List<ItemDependencyDto>
                    {
                        new ItemDependencyDto { Kind = Properties.Resources.ItemDeleteDependencyKindMovementCost, Description = Properties.Resources.ItemDeleteDependencyDescriptionMovementBalance }
                    }
                };

            }

            // An empty string means nothing blocks; otherwise the listed labels appear both in the
            // user message and as the dependency description.
            var blockingDependencies = GetBlockingDependencies(store, itemId);

            if (!string.IsNullOrEmpty(blockingDependencies))
            {
                return new DeleteItemResultDto
                {
                    Success = false,
                    ReasonCode = Properties.Resources.ItemDeleteReasonBlockingDependency,
                    UserMessage = Properties.Resources.AlertDeleteCustomer + blockingDependencies + Properties.Resources.ItemDeleteDependencyDeactivateRequest + Environment.NewLine + Properties.Resources.ItemDeleteReasonActiveDependencyStop,
                    Dependencies = new List<ItemDependencyDto>
                    {
                        new ItemDependencyDto { Kind = Properties.Resources.ItemDeleteReasonBlockingDependency, Description = blockingDependencies }
                    }
                };
            }

            if (HasActiveDependencies(store, itemId))
            {
                return new DeleteItemResultDto
                {
                    Success = false,
                    ReasonCode = Properties.Resources.ItemDeleteReasonActiveDependency,
                    UserMessage = Properties.Resources.ItemDeleteReasonActiveDependencyMessage,
                    Dependencies = new List<ItemDependencyDto>
                    {
                        new ItemDependencyDto { Kind = Properties.Resources.ItemDeleteReasonActiveDependency, Description = Properties.Resources.ItemDeleteDependencyDescriptionActiveRecords }
                    }
                };
            }

            Item.DeleteItemResult status;
            try
            {
                status = store.DeleteCompletely(itemId);
            }
            catch (Exception ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                return new DeleteItemResultDto
                {
                    Success = false,
                    ReasonCode = Properties.Resources.ItemDeleteReasonValidation,
                    UserMessage = DaqiqErrorHandling.ToUserFriendlyMessage(ex, null, DaqiqErrorCategory.Validation)
                };
            }

            switch (status)
            {
                case Item.DeleteItemResult.Success:
                    // Only a successful delete clears the store KPI cache, so cached figures are
                    // rebuilt without the removed item.
                    ItemCatalogReadService.InvalidateStoreKpiCache();
                    return new DeleteItemResultDto
                    {
                        Success = true,
                        ReasonCode = Properties.Resources.Done,
                        UserMessage = Properties.Resources.ItemDeleteReasonSuccess
                    };
                case Item.DeleteItemResult.UsedInInvoices:
                    return new DeleteItemResultDto
                    {
                        Success = false,
                        ReasonCode = Properties.Resources.ItemDeleteReasonUsedInInvoices,
                        UserMessage = Properties.Resources.ItemDeleteUsedInInvoices,
                        Dependencies = new List<ItemDependencyDto>
                        {
                            new ItemDependencyDto { Kind = Properties.Resources.Invoices, Description = Properties.Resources.ItemDeleteDependencyDescriptionUsedInInvoices }
                        }
                    };
                case Item.DeleteItemResult.Refused:
                    return new DeleteItemResultDto
                    {
                        Success = false,
                        ReasonCode = Properties.Resources.ItemDeleteReasonRefused,
                        UserMessage = store.LastDeleteRefusal ?? Properties.Resources.ItemDeleteReasonRefusedMessage
                    };
                // Any other status is reported as a generic failure.
                default:
                    return new DeleteItemResultDto
                    {
                        Success = false,
                        ReasonCode = Properties.Resources.ItemDeleteReasonFailed,
                        UserMessage = Properties.Resources.ItemDeleteReasonFailedMessage
                    };
            }
        }

        /// <summary>
        /// Runs two count queries and adds a label for each positive count, joined by the
        /// separator; when neither count is positive the result is an empty string.
        /// </summary>
        private static string GetBlockingDependencies(Item store, int itemId)
        {
            var dependencies = new List<string>();
            var db = store.xClsDb;

            int baseUnitCount = Convert.ToInt32(db.ExecuteScalar(
                Properties.Resources.DelItem18,
                new MySqlParameter(Properties.Resources.ItemsC26E156, itemId)) ?? 0);
            if (baseUnitCount > 0)
                dependencies.Add(Properties.Resources.ItemDependencyBaseUnit);

            int allowedUnitCount = Convert.ToInt32(db.ExecuteScalar(
                Properties.Resources.DelItem19,
                new MySqlParameter(Properties.Resources.ItemsC26E156, itemId)) ?? 0);
            if (allowedUnitCount > 0)
                dependencies.Add(Properties.Resources.ItemDependencyAllowedUnit);

            return string.Join(Properties.Resources.ItemDependencySeparator, dependencies);
        }

        private static bool HasActiveDependencies(Item store, int itemId)
        {
            var db = store.xClsDb;
            // The query takes the item id and a fixed numeric parameter; any positive count means
            // active dependent records exist.
            int count = Convert.ToInt32(db.ExecuteScalar(
                Properties.Resources.DelItem20,
                new MySqlParameter(Properties.Resources.ItemsC26E156, itemId),
                new MySqlParameter(Properties.Resources.DelItem21, 75)) ?? 0);
            return count > 0;
        }

        private static bool ItemHasMovementsAny(Item store, int itemId)
        {
            var db = store.xClsDb;
            // The same item id is bound under two parameter names; any positive count means the
            // item has movements.
            int n = Convert.ToInt32(db.ExecuteScalar(
                Properties.Resources.DelItem22,
                new MySqlParameter(Properties.Resources.ItemsC26E156, itemId),
                new MySqlParameter(Properties.Resources.DelItem23, itemId)) ?? 0);
            return n > 0;
        }
    }
}
