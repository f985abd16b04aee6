/*
 * Runs batch deletion and make-permanent actions on reg heads on a thread-pool thread, and reports
 * each outcome as a result DTO with a ready-made user message instead of throwing. DeleteAsync
 * removes duplicate targets and checks the regs tree permission for both delete and post. For each
 * target it then reads the status, the temp flag and whether a linked undeleted daily invoice
 * exists, applies the block rules and the approved-reconciliation check, deletes, writes an audit
 * entry, and sorts the row into succeeded or failed. MakePermanentAsync checks post permission and
 * asks Regs to make the record permanent. An exception carrying the negative-cash marker text
 * becomes a request for approval, so the caller can retry with the override flag.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using App;
using Localization2;

namespace RalveDor
{
    /// <summary>
    /// Delete and make-permanent pipeline; UI only displays results.
    /// </summary>
    public sealed class RegReviewCommandService : IRegReviewCommandService
    {
        /// <summary>
        /// The token only stops the work if it is cancelled before Task.Run starts it;
        /// PerformDelete never checks it, so a running batch always finishes.
        /// </summary>
        public Task<DeleteRegsResultDto> DeleteAsync(IReadOnlyList<RegDeleteTargetDto> targets, CancellationToken cancellationToken)
        {
            return Task.Run(() => PerformDelete(targets), cancellationToken);
        }

        private static DeleteRegsResultDto PerformDelete(IReadOnlyList<RegDeleteTargetDto> targets)
        {
            List<string> succeeded = new List<string>();
            List<KeyValuePair<string, string>> failed = new List<KeyValuePair<string, string>>();
            // A null list counts as empty, and null entries and ids of zero or less are dropped.
            // Duplicate ids keep their first occurrence, so ids 5, 5, 0, 7 become 5, 7.
            List<RegDeleteTargetDto> distinct = (targets ?? new List<RegDeleteTargetDto>())
                .Where(t => t != null && t.RegHeadId > 0)
                .GroupBy(t => t.RegHeadId)
                .Select(g => g.First())
                .ToList();
            // Returns the selection error before any permission check or database access.
            if (distinct.Count == 0)
            {
                return new DeleteRegsResultDto
                {
                    AnySucceeded = false,
                    SucceededCodes = succeeded,
                    FailedItems = failed,
                    UserMessage = UiStrings.ErrorActionNeedsSelection()
                };
            }

            PermissionRecord p = PermissionService.For(UiStrings.RegsTreeViewKey());
            // Both CanDelete and CanPost are required, and a missing permission record counts as
            // none; the whole batch is refused before any row is touched.
            if (p == null || !p.CanDelete || !p.CanPost)
            {
                return new DeleteRegsResultDto
                {
                    AnySucceeded = false,
                    SucceededCodes = succeeded,
                    FailedItems = failed,
                    UserMessage = UiStrings.ErrorNoPermissionAction()
                };
            }

            // One DatabaseAccess instance is reused for every row's lookup query.
            var db = new DatabaseAccess();
            var main = ClsMain.Instance;

            foreach (RegDeleteTargetDto row in distinct)
            {
                // The label keys both result lists and the audit text; a blank code falls back to
                // the system prefix plus the id, so id 42 gives the prefix followed by 42.
                string label = !string.IsNullOrWhiteSpace(row.RegHeadCode)
                    ? row.RegHeadCode
                    : UiStrings.HeadsListGridLabelSystemRegPrefix() + row.RegHeadId;
                try
                {
                    DataTable dt = new DataTable();
                    // The LEFT JOIN only matches undeleted daily invoices whose source is this
                    // reg, and LIMIT 1 reads just the first joined row. With no match,
                    // invoice_code is NULL, so HasPostedJournal is 0.
                    const string sql = @"SELECT h.`RegStatus`, h.`TempInvoice`, d.`invoice_code` IS NOT NULL AS HasPostedJournal
FROM `regs` h
LEFT JOIN `daily_invoices` d ON d.`source_type` = 'Regs' AND d.`source_id` = h.`RegHeadID` AND IFNULL(d.`deleted_flag`, 0) = 0
WHERE h.`RegHeadID` = @id
LIMIT 1";
                    db.GetData(sql, new[] { new MySqlParameter("@id", row.RegHeadId) }, dt);
                    if (dt.Rows.Count == 0)
                    {
                        failed.Add(new KeyValuePair<string, string>(label, UiStrings.RecordNotFound()));
                        continue;
                    }
                    DataRow dr = dt.Rows[0];
                    // A null status is replaced by the empty-value text before the block rules and
                    // the permanent-status check see it.
                    string statusVal = dr["RegStatus"] == DBNull.Value ? UiStrings.EmptyValueText() : Convert.ToString(dr["RegStatus"]);
                    // A null TempInvoice or HasPostedJournal counts as false.
                    bool temp = dr["TempInvoice"] != DBNull.Value && Convert.ToBoolean(dr["TempInvoice"]);
                    bool hasPostedJournal = dr["HasPostedJournal"] != DBNull.Value && Convert.ToBoolean(dr["HasPostedJournal"]);
                    // GetBlockReason is asked first, and the permanent-status reason is only added
                    // when it returns nothing; any non-empty reason skips the row without
                    // deleting.
                    string deleteBlock = RegReviewReadService.GetBlockReason(statusVal, temp, hasPostedJournal);
                    if (string.IsNullOrEmpty(deleteBlock) && Regs.IsPermanentStatus(statusVal))
                    {
                        deleteBlock = UiStrings.RegHeadDeleteBlockPermanentStatus();
                    }
                    if (!string.IsNullOrEmpty(deleteBlock))
                    {
                        failed.Add(new KeyValuePair<string, string>(label, deleteBlock));
                        continue;
                    }

                    // An approved reconciliation that covers this reg blocks deletion. In its
                    // returned text, the default currency code is replaced by the tax-cash text
                    // before the prefix and suffix are added.
                    string approvedRecon = AccountReconciliationService.FindApprovedReconciliationForRegHead(row.RegHeadId, null);
                    if (!string.IsNullOrEmpty(approvedRecon))
                    {
                        failed.Add(new KeyValuePair<string, string>(label,
                            UiStrings.ReconciliationLockedPrefix() + approvedRecon.Replace(UiStrings.DefaultCurrencyCode(), UiStrings.TaxCash()) + UiStrings.ReconciliationLockedSuffix()));
                        continue;
                    }

                    var regHead = new Regs { RegHeadID = row.RegHeadId };
                    // User-facing validation thrown by Delete is recorded with its own message and
                    // skips the audit entry; other exceptions go to the outer handlers.
                    try
                    {
                        regHead.Delete();
                    }
                    catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
                    {
                        failed.Add(new KeyValuePair<string, string>(label, ex.Message));
                        continue;
                    }

                    // The audit entry is written at Warning level only after Delete returns, with
                    // the id as the object key.
                    main.LogAction(
                        UiStrings.RegHeadDeleteLogAction(),
                        UiStrings.RegHeadDeleteLogPrefix() + row.RegHeadId + UiStrings.RegHeadDeleteLogCodeSeparator() + label,
                        global::RalveDor.Classes.SystemRecord.RecordLevel.Warning,
                        UiStrings.RegHeadDeleteLogType(),
                        UiStrings.RegHeadDeleteLogObjectType(),
                        row.RegHeadId.ToString());
                    // Added last, so a row counts as succeeded only when deletion and logging both
                    // completed.
                    succeeded.Add(label);
                }
                catch (InvalidOperationException vex) when (MelroliaErrorHandling.IsUserFacingValidation(vex))
                {
                    // User-facing validation thrown by the lookup or the reconciliation check is
                    // shown as its own message and is not logged.
                    failed.Add(new KeyValuePair<string, string>(label, vex.Message));
                }
                catch (Exception ex)
                {
                    // Any other exception is logged with the current user id and the label, and
                    // the user sees a generic failure text; the loop goes on to the next row.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, UiStrings.RegHeadDeleteErrorSource(),
                        AppSettings2.Default.CurrentUserID.ToString(), null, UiStrings.RegHeadDeleteLogContextPrefix() + label + UiStrings.TrailingPeriod(), null, null, null, MelroliaErrorSeverity.Error);
                    failed.Add(new KeyValuePair<string, string>(label, UiStrings.RegHeadDeleteActionFailed()));
                }
            }

            string msg;
            // Picks one of three message shapes. All succeeded gives the count; none succeeded
            // lists failures; mixed, such as 3 deleted and 2 failed, gives both counts followed by
            // the failures.
            if (failed.Count == 0)
            {
                msg = UiStrings.RegHeadBatchDeleteAllSucceededPrefix() + succeeded.Count.ToString(UiStrings.NumericZeroFormat()) + UiStrings.RegHeadBatchDeleteAllSucceededSuffix();
            }
            else if (succeeded.Count == 0)
            {
                // Only the first five failures go into the message; FailedItems still holds all of
                // them.
                msg = UiStrings.RegHeadBatchDeleteNoneSucceededPrefix() + string.Join(UiStrings.RegHeadBatchDeleteNoneSucceededItemSeparator(),
                    failed.Take(5).Select(f => f.Key + UiStrings.ErrorCodeSeparator() + f.Value));
            }
            else
            {
                msg = UiStrings.RegHeadBatchDeleteAllSucceededPrefix() + succeeded.Count.ToString(UiStrings.NumericZeroFormat())
                    + UiStrings.RegHeadBatchDeleteSomeSucceededFailedPhrase() + failed.Count.ToString(UiStrings.NumericZeroFormat())
                    + UiStrings.RegHeadBatchDeleteSomeSucceededFailedSuffix()
                    + string.Join(UiStrings.RegHeadBatchDeleteNoneSucceededItemSeparator(), failed.Take(5).Select(f => f.Key + UiStrings.ErrorCodeSeparator() + f.Value));
            }

            return new DeleteRegsResultDto
            {
                AnySucceeded = succeeded.Count > 0,
                SucceededCodes = succeeded,
                FailedItems = failed,
                UserMessage = msg
            };
        }

        public Task<MakePermanentResultDto> MakePermanentAsync(int regHeadId, CancellationToken cancellationToken)
        {
            // Uses no negative-cash override, so a first attempt can come back asking for
            // approval.
            return MakePermanentAsync(regHeadId, false, cancellationToken);
        }

        public Task<MakePermanentResultDto> MakePermanentAsync(int regHeadId, bool negativeCashOverrideApproved, CancellationToken cancellationToken)
        {
            // As with DeleteAsync, the token is not checked once PerformMakePermanent is running.
            return Task.Run(() => PerformMakePermanent(regHeadId, negativeCashOverrideApproved), cancellationToken);
        }

        private static MakePermanentResultDto PerformMakePermanent(int regHeadId, bool negativeCashOverrideApproved)
        {
            var perm = PermissionService.For(UiStrings.RegsTreeViewKey());
            // Only CanPost is needed here, unlike deletion, which also needs CanDelete.
            if (perm == null || !perm.CanPost)
            {
                return new MakePermanentResultDto { Success = false, UserMessage = UiStrings.ErrorNoPermissionMakePermanent() };
            }
            try
            {
                var r = new Regs();
                r.MakeManualRegPermanent(regHeadId, AppSettings2.Default.CurrentUserID, negativeCashOverrideApproved);
                // The success text differs when the negative-cash override was approved.
                return new MakePermanentResultDto { Success = true, UserMessage = negativeCashOverrideApproved ? UiStrings.RegHeadNegativeCashApprovedAndPermanentized() : UiStrings.RegHeadMadePermanent() };
            }
            catch (InvalidOperationException ex) when ((ex.Message ?? string.Empty).Contains(UiStrings.MakePermanentNegativeCashApprovalRequiredMessage()))
            {
                // The marker text is stripped from the message and the rest is kept as the
                // details. This filtered catch has to come before the general
                // InvalidOperationException catch, or approval requests would be shown as plain
                // failures.
                string details = ex.Message.Replace(UiStrings.MakePermanentNegativeCashApprovalRequiredMessage(), string.Empty).Trim();
                return new MakePermanentResultDto
                {
                    Success = false,
                    RequiresNegativeCashApproval = true,
                    NegativeCashDetails = details,
                    UserMessage = details + Environment.NewLine + UiStrings.RegHeadNegativeCashConfirmPermanentize()
                };
            }
            catch (InvalidOperationException ex)
            {
                // Other InvalidOperationExceptions are mapped to a friendly message with a
                // fallback text and are not logged.
                return new MakePermanentResultDto
                {
                    Success = false,
                    UserMessage = MelroliaErrorHandling.ToUserFriendlyMessage(ex, UiStrings.RegHeadMakePermanentFailedFallback(), MelroliaErrorCategory.Accounting)
                };
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged with the table name and reg id, and the user
                // gets a generic failure text.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, UiStrings.RegHeadMakePermanentErrorSource(),
                    AppSettings2.Default.CurrentUserID.ToString(), null, UiStrings.RegHeadMakePermanentErrorContext(), null, UiStrings.RegandBrnTablename(), regHeadId.ToString(), MelroliaErrorSeverity.Error);
                return new MakePermanentResultDto
                {
                    Success = false,
                    UserMessage = UiStrings.RegHeadMakePermanentUnexpectedFailure()
                };
            }
        }
    }
}
