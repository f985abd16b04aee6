/*
 * Deletes a batch of Sanad records on a thread-pool thread and returns a per-item outcome with a
 * combined user message. The input is first cleaned and de-duplicated, then one delete-permission
 * check gates the whole batch. Each remaining target is re-read from the database and checked for
 * deletability. It is then deleted inside a transaction that first checks for inventory
 * references, and the deletion is audit-logged. Failures are collected per item instead of
 * stopping the loop, and the counts of successes, failures and settlement-linked deletions shape
 * the final message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using Localization2;
using Messages;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>
    /// Executes Sanad deletion (including bulk) on the service base — no UI thread.
    /// </summary>
    public sealed class SanadReviewCommandService : ISanadReviewCommandService
    {
        public Task<DeleteSanadsResultDto> DeleteAsync(IReadOnlyList<SanadDeleteTargetDto> targets, CancellationToken cancellationToken)
        {
            // The token is passed only to Task.Run, so it can stop the work from starting;
            // DoDelete never checks it once it is running.
            return Task.Run<DeleteSanadsResultDto>(() => DoDelete(targets), cancellationToken);
        }

        private static DeleteSanadsResultDto DoDelete(IReadOnlyList<SanadDeleteTargetDto> targets)
        {
            var succeededCodes = new List<string>();
            var succeededIds = new List<int>();
            var failed = new List<KeyValuePair<string, string>>();
            var settlementLinkedDeleted = 0;

            // A null list counts as empty, null entries and ids of zero or less are dropped, and
            // duplicates keep their first occurrence: ids [5, 5, 0, 7] become [5, 7].
            var distinct = (targets ?? new List<SanadDeleteTargetDto>())
                .Where(t => t != null && t.ShId > 0)
                .GroupBy(t => t.ShId)
                .Select(g => g.First())
                .ToList();

            // An empty batch returns before the permission check, with no successes and no
            // failures.
            if (distinct.Count == 0)
            {
                return new DeleteSanadsResultDto
                {
                    AnySucceeded = false,
                    SucceededCodes = succeededCodes,
                    SucceededIds = succeededIds,
                    FailedItems = failed,
                    UserMessage = UiStrings.InfNoSanadForDeletion()
                };
            }

            // Permission is checked once for the whole batch, and a null permission object counts
            // as denied.
            var permission = PermissionService.For(UiStrings.CodeSanadReview());
            if (permission == null || !permission.CanDelete)
            {
                return new DeleteSanadsResultDto
                {
                    AnySucceeded = false,
                    SucceededCodes = succeededCodes,
                    SucceededIds = succeededIds,
                    FailedItems = failed,
                    UserMessage = UiStrings.InfDeletePermission()
                };
            }

            // One DatabaseAccess instance serves the header reads for every target in the loop.
            var clsDb = new DatabaseAccess();
            var main = ClsMain.Instance;

            foreach (var target in distinct)
            {
                // This label is used in failure entries and logs, so it never stays blank; a
                // target with no code and id 42 gets the prefix followed by "42".
                var displayCode = !string.IsNullOrWhiteSpace(target.ShCode)
                    ? target.ShCode
                    : UiStrings.InfSanadNumberPrefix() + target.ShId;

                try
                {
                    var dt = new DataTable();
                    // The header is re-read by id instead of trusting the DTO, so a record removed
                    // since it was listed is caught below.
                    clsDb.GetData(
                        UiStrings.ShBySanIdSelectHeader() + SanadTypePolicy.BuildTypeSqlCase(UiStrings.SanadTypeSqlAlias()) + UiStrings.QAuditdeleteRegWhere(),
                        new[] { new MySqlParameter(UiStrings.PShId(), target.ShId) },
                        dt);

                    if (dt.Rows.Count == 0)
                    {
                        failed.Add(new KeyValuePair<string, string>(displayCode, UiStrings.InfSanadNotFoundOrRemoved()));
                        continue;
                    }

                    var row = dt.Rows[0];

                    // A nonzero value in this column rejects the item before anything is deleted.
                    if (SanadReviewReadService.GetInt(row, UiStrings.FkTypSanad()) != 0)
                    {
                        failed.Add(new KeyValuePair<string, string>(displayCode, UiStrings.InfSanadNotDeletable()));
                        continue;
                    }
                    // The database value wins; the caller's ShRef is used only when the column is
                    // DBNull.
                    var shRef = row[UiStrings.ShRef()] == DBNull.Value
                        ? target.ShRef
                        : Convert.ToInt64(row[UiStrings.ShRef()]);
                    var fiscalYearId = SanadReviewReadService.GetInt(row, UiStrings.FiscalYearId());
                    // Read now but counted only after the delete and log succeed, so failed items
                    // never add to the settlement total.
                    var wasSettlement = SanadReviewReadService.GetInt(row, UiStrings.SpecDefaultIsCheck()) != 0;
                    var shCode = SanadReviewReadService.GetString(row, UiStrings.ShCode());
                    var chDesc = SanadReviewReadService.GetString(row, UiStrings.ChDesc());
                    var chDate = SanadReviewReadService.GetString(row, UiStrings.ChDate());
                    var shDate = SanadReviewReadService.GetString(row, UiStrings.ShDate());
                    var shTime = SanadReviewReadService.GetString(row, UiStrings.ShTime());
                    var user = SanadReviewReadService.GetString(row, UiStrings.User());
                    var debitSum = SanadReviewReadService.GetDecimal(row, UiStrings.Debitsum());
                    // A null modify date is kept as null and later rendered as the empty marker in
                    // the audit text.
                    DateTime? modifyDate = row[UiStrings.ModifyDate()] != DBNull.Value
                        ? Convert.ToDateTime(row[UiStrings.ModifyDate()]) : (DateTime?)null;

                    // Only the id, ref and fiscal year are set, as the values the two delete calls
                    // below work from.
                    var tran = new Sanad
                    {
                        ShID = target.ShId,
                        ShRef = shRef,
                        FiscalYearID = fiscalYearId
                    };

                    // The inventory check runs inside the delegate before any delete, so throwing
                    // there stops Delete_Regs and Delete from running; the registers are deleted
                    // before the header.
                    tran.xClsDb.InTransaction(delegate (MySqlConnection conn, MySqlTransaction localTrn)
                    {
                        var hasInventory = Convert.ToInt32(tran.xClsDb.ExecuteScalar(
                            MessageTexts.ExistsInvRefSanSql(),
                            new[] { new MySqlParameter(UiStrings.PShId(), target.ShId) }) ?? 0) != 0;
                        if (hasInventory)
                        {
                            throw new InvalidOperationException(UiStrings.InfSanadNotDeletable());
                        }
                        tran.Delete_Regs(localTrn);
                        tran.Delete(localTrn);
                    });

                    // The audit text is built from the values read before deletion, because the
                    // row no longer exists afterwards.
                    var shortDesc = $"{UiStrings.InfDeletePrefix()}{shCode}{UiStrings.BulletSeparator()}{shTime}" +
                        $"{UiStrings.DateLabel()}{chDesc}{UiStrings.SanadDash()}{chDate}{UiStrings.StatusLabel()}{shDate}{UiStrings.HourLabel()}{(modifyDate.HasValue ? modifyDate.Value.ToString(UiStrings.LongTimeFormat()) : UiStrings.EmptyMarker())}" +
                        $"{UiStrings.DebitLabel()}{debitSum.ToString(UiStrings.MoneyFormat())}{UiStrings.RecordedByLabel()}{user}";

                    // The deletion is logged at Warning level with the numeric id as its record
                    // key; this runs only if the transactional delete did not throw.
                    main.LogAction(
                        UiStrings.ActionDeleteSanad(),
                        shortDesc,
                        SystemRecord.RecordLevel.Warning,
                        UiStrings.ModuleFinance(),
                        UiStrings.FormClosed1(),
                        target.ShId.ToString());

                    // Success lists use the code read from the database, which may be empty, while
                    // failures use displayCode.
                    succeededCodes.Add(shCode);
                    succeededIds.Add(target.ShId);
                    if (wasSettlement)
                    {
                        settlementLinkedDeleted++;
                    }
                }
                catch (Exception ex) when (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains(UiStrings.InfExplicitMessagePrefix()))
                {
                    // Filters are tried in order, so a message carrying the explicit prefix is
                    // handled here first; the prefix is stripped, and a generic error is used if
                    // nothing remains.
                    var explicitMsg = ex.Message.Replace(UiStrings.InfExplicitMessagePrefix(), string.Empty).Trim();
                    failed.Add(new KeyValuePair<string, string>(displayCode, string.IsNullOrWhiteSpace(explicitMsg) ? UiStrings.ErrDeleteFailed() : explicitMsg));
                }
                catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    // Exceptions classed as user-facing validation keep their own message as the
                    // failure reason.
                    failed.Add(new KeyValuePair<string, string>(displayCode, ex.Message));
                }
                catch (Exception ex)
                {
                    // Any other exception is logged with the display code, and the user sees only
                    // a generic technical message for this item.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, UiStrings.ErrSanadDelete(), UiStrings.CodeSanadReview(), null, UiStrings.ErrSanadId() + displayCode + UiStrings.ErrDeleting(), null, null, null, MelroliaErrorSeverity.Error);
                    failed.Add(new KeyValuePair<string, string>(displayCode, UiStrings.ErrTechnicalSanad()));
                }
            }

            // The message covers three cases: all succeeded, all failed, or mixed.
            string msg;
            if (failed.Count == 0)
            {
                msg = UiStrings.InfSanadArchived() + succeededCodes.Count.ToString(UiStrings.NumberFormat()) + UiStrings.InfRemainInLog();
            }
            else if (succeededCodes.Count == 0)
            {
                // Only the first five failures are listed; with 8 failures, 3 are left out of the
                // text but remain in FailedItems.
                msg = UiStrings.ErrDeleteProcessFull() +
                      string.Join(UiStrings.SkippedDetailSeparator(), failed.Take(5).Select(f => f.Key + UiStrings.FormatColon() + f.Value));
            }
            else
            {
                // Mixed outcome: 3 successes and 8 failures give both counts plus five sample
                // failures.
                msg = UiStrings.InfSanadArchived() + succeededCodes.Count.ToString(UiStrings.NumberFormat()) +
                      UiStrings.InfAndFailed() + failed.Count.ToString(UiStrings.NumberFormat()) +
                      UiStrings.InfFailedSampleLabel() + string.Join(UiStrings.SkippedDetailSeparator(), failed.Take(5).Select(f => f.Key + UiStrings.FormatColon() + f.Value));
            }

            if (settlementLinkedDeleted > 0)
            {
                // The settlement note is appended in every case, but only when at least one
                // deleted Sanad had the flag set.
                msg += UiStrings.InfSettlementRollbackNote() + settlementLinkedDeleted + UiStrings.InfSettlementRollbackNote2();
            }

            // AnySucceeded is true when at least one item was deleted, even if others failed.
            return new DeleteSanadsResultDto
            {
                AnySucceeded = succeededCodes.Count > 0,
                SucceededCodes = succeededCodes,
                SucceededIds = succeededIds,
                FailedItems = failed,
                SettlementLinkedDeleted = settlementLinkedDeleted,
                UserMessage = msg
            };
        }
    }
}
