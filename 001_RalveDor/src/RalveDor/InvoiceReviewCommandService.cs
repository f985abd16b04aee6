using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor
{
    /// <summary>
    /// Implementation of <see cref="IInvoiceReviewCommandService"/>.
    ///
    /// No UI types are referenced here; results carry DTO payloads and typed reason codes.
    /// </summary>
    public sealed class InvoiceReviewCommandService : IInvoiceReviewCommandService
    {
        /// <summary>
        /// Moves the blocking work onto the thread pool. The token only cancels the task if it
        /// fires before the work starts; once Delete is running, the checks and database calls are
        /// not interrupted.
        /// </summary>
        public Task<DeleteInvoicesResultDto> DeleteAsync(
            IReadOnlyList<InvoiceDeleteTargetDto> targets,
            CancellationToken cancellationToken)
        {
            return Task.Run(() => Delete(targets), cancellationToken);
        }

        /// <summary>
        /// Runs the delete gates in a fixed order: permission, input normalization, a blocking
        /// precheck query, then the transactional delete. Each gate that fails returns a failed
        /// result at once, so no invoice is deleted unless every earlier gate passed. Only the
        /// final delete sits inside the try, so exceptions from the permission lookup or the
        /// precheck query reach the caller through the returned task.
        /// </summary>
        private static DeleteInvoicesResultDto Delete(IReadOnlyList<InvoiceDeleteTargetDto> targets)
        {
            // Access control
            PermissionRecord rec = PermissionService.For(Localization2.UiStrings.age());
            // A missing permission record is treated the same as a record without delete rights,
            // so the request fails closed.
            if (rec == null || !rec.CanDelete)
            {
                return new DeleteInvoicesResultDto
                {
                    Success = false,
                    ReasonCode = Localization2.UiStrings.LKl(),
                    UserMessage = Localization2.UiStrings.LLz()
                };
            }

            // Normalize & de-dupe incoming targets
            List<InvoiceDeleteTargetDto> normalized = (targets ?? new List<InvoiceDeleteTargetDto>())
                .Where(t => t != null && t.InvoiceId > 0)
                .GroupBy(t => t.InvoiceId)
                .Select(g => g.First())
                .ToList();

            // Normalization drops null targets and non-positive ids and keeps the first target per
            // id. For example, ids 5, 0, 5, 7 become 5 and 7, and the kept 5 carries the
            // InvoiceRef and InvoiceCode of its first occurrence. An empty or null list fails here
            // before any query is run.
            if (normalized.Count == 0)
            {
                return new DeleteInvoicesResultDto
                {
                    Success = false,
                    ReasonCode = Localization2.UiStrings.LlA(),
                    UserMessage = Localization2.UiStrings.Lla()
                };
            }

            // Settled/partially-settled invoices may never be deleted.
            DatabaseAccess pre = new DatabaseAccess();
            // Builds one parameter per id by appending the loop index to a shared prefix, which
            // keeps every name unique within the query. Three ids give names ending in 0, 1 and 2.
            // The names are joined into the query's id list, while the id values travel only as
            // parameter values.
            List<MySqlParameter> pPre = new List<MySqlParameter>();
            List<string> idParamNames = new List<string>();
            for (int i = 0; i < normalized.Count; i++)
            {
                string pn = Localization2.UiStrings.NL() + i.ToString();
                idParamNames.Add(pn);
                pPre.Add(new MySqlParameter(pn, normalized[i].InvoiceId));
            }

            DataTable settledTable = new DataTable();
            // Any row returned by this query blocks the batch; the rows' code column is what the
            // rejection reports.
            pre.GetData(Localization2.UiStrings.LlB() + string.Join(Localization2.UiStrings.ld(), idParamNames) + Localization2.UiStrings.Llb(),
                        pPre.ToArray(), settledTable);

            // A single blocking row rejects the whole batch, and nothing is deleted. The codes of
            // all returned rows go into both the message and RejectedInvoiceCodes, so the caller
            // can show which invoices caused the refusal.
            if (settledTable.Rows.Count > 0)
            {
                List<string> blockedCodes = settledTable.Rows.Cast<DataRow>()
                    .Select(r => Convert.ToString(r[Localization2.UiStrings.mi()]) ?? Localization2.UiStrings.EmptyValueText())
                    .ToList();

                return new DeleteInvoicesResultDto
                {
                    Success = false,
                    ReasonCode = Localization2.UiStrings.LKQ(),
                    UserMessage = Localization2.UiStrings.LlC() + string.Join(Localization2.UiStrings.Lh(), blockedCodes),
                    RejectedInvoiceCodes = blockedCodes
                };
            }

            try
            {
                // Delegation only – Invoice.DeleteInvoicesInTransaction owns the transaction.
                Invoice invoice = new Invoice();
                // Targets are passed in normalized order, with id, ref and code copied over
                // unchanged from the first occurrence of each id.
                invoice.DeleteInvoicesInTransaction(
                    normalized.Select(n => new Invoice.InvoiceDeleteTarget
                    {
                        InvoiceID = n.InvoiceId,
                        InvoiceRef = n.InvoiceRef,
                        InvoiceCode = n.InvoiceCode
                    }));

                // The success message names the invoice code when exactly one invoice was deleted;
                // otherwise it states the count instead.
                return new DeleteInvoicesResultDto
                {
                    Success = true,
                    ReasonCode = Localization2.UiStrings.avb(),
                    UserMessage = normalized.Count == 1
                        ? Localization2.UiStrings.Lld() + normalized[0].InvoiceCode + Localization2.UiStrings.LlE()
                        : Localization2.UiStrings.Llc() + normalized.Count.ToString() + Localization2.UiStrings.LlD()
                };
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException is handled as an expected business refusal. It becomes
                // a user-friendly message with its own reason code and is not logged here.
                return new DeleteInvoicesResultDto
                {
                    Success = false,
                    ReasonCode = Localization2.UiStrings.LKr(),
                    UserMessage = DaqiqErrorHandling.ToUserFriendlyMessage(
                        ex,
                        Localization2.UiStrings.Lle(),
                        DaqiqErrorCategory.Business)
                };
            }
            catch (Exception ex)
            {
                // Any other exception is logged at Error severity before a generic message is
                // returned. Its reason code differs from the InvalidOperationException branch, so
                // callers can tell the two outcomes apart by ReasonCode alone.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Business,
                    Localization2.UiStrings.LlF(),
                    Localization2.UiStrings.age(),
                    null,
                    Localization2.UiStrings.Llf(),
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);

                return new DeleteInvoicesResultDto
                {
                    Success = false,
                    ReasonCode = Localization2.UiStrings.LKV(),
                    UserMessage = Localization2.UiStrings.LlG()
                };
            }
        }

        public Task<SettlementPrecheckDto> PrecheckSettlementAsync(
            IReadOnlyList<int> invoiceIds,
            CancellationToken cancellationToken)
        {
            // Same pattern as DeleteAsync: the token only prevents a start that has not yet
            // happened.
            return Task.Run(() => PrecheckSettlement(invoiceIds), cancellationToken);
        }

        /// <summary>
        /// Checks whether a set of invoices can be settled together. It reads the matching invoice
        /// rows with their remaining amounts. The result is Ok only if all rows share exactly one
        /// positive account and at least one row still has a positive remaining amount.
        /// </summary>
        private static SettlementPrecheckDto PrecheckSettlement(IReadOnlyList<int> invoiceIds)
        {
            // Duplicate ids collapse and zero or negative ids are ignored, so an input of 3, 3,
            // -1, 8 queries only 3 and 8.
            List<int> normalizedIds = (invoiceIds ?? new List<int>())
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (normalizedIds.Count == 0)
            {
                return new SettlementPrecheckDto
                {
                    Ok = false,
                    UserMessage = Localization2.UiStrings.Llg()
                };
            }

            DatabaseAccess cls = new DatabaseAccess();
            List<MySqlParameter> pList = new List<MySqlParameter>();
            List<string> paramNames = new List<string>();

            for (int i = 0; i < normalizedIds.Count; i++)
            {
                // Parameter names follow the same prefix-plus-index scheme as the delete precheck,
                // one per distinct id.
                string pName = Localization2.UiStrings.NL() + i.ToString();
                paramNames.Add(pName);
                pList.Add(new MySqlParameter(pName, normalizedIds[i]));
            }

            // The select is assembled from schema capability flags. When a flag such as
            // HasCurrencyId or HasBaseCurrencyId is off, the corresponding fragment is swapped for
            // an alternative string, so the same query shape works whether or not those columns
            // exist.
            InvoiceReviewReadService.SchemaCapabilities sourceInfo = InvoiceReviewReadService.LoadCompatFlags(cls);
            string baseTable;
            string remainingSelect = InvoiceReviewReadService.BuildBaseSelect(sourceInfo, out baseTable, out _);
            string invoiceRateSelect = InvoiceReviewReadService.RateExpression(sourceInfo);
            // The currency-code column only comes from a real expression when HasCurrencyId is
            // set; otherwise the empty-value text is spliced in its place.
            string invoiceCurrencyCodeSelect = sourceInfo.HasCurrencyId ? Localization2.UiStrings.NK() : Localization2.UiStrings.EmptyValueText();

            DataTable dtMatch = new DataTable();
            cls.GetData(
                Localization2.UiStrings.LlH()
                    + baseTable
                    + Localization2.UiStrings.Llh()
                    + remainingSelect
                    + Localization2.UiStrings.LlI()
                    + (sourceInfo.HasCurrencyId ? Localization2.UiStrings.Lli() : Localization2.UiStrings.RP())
                    + Localization2.UiStrings.LlJ()
                    + (sourceInfo.HasBaseCurrencyId ? Localization2.UiStrings.Llj() : Localization2.UiStrings.RP())
                    + Localization2.UiStrings.LlK()
                    + invoiceRateSelect
                    + Localization2.UiStrings.Llk()
                    + (sourceInfo.HasCurrencyId ? Localization2.UiStrings.LLS() : Localization2.UiStrings.lQ())
                    + Localization2.UiStrings.LlL()
                    + invoiceCurrencyCodeSelect
                    + InvoiceReviewReadService.SettlementExpression(sourceInfo)
                    + Localization2.UiStrings.NO()
                    + string.Join(Localization2.UiStrings.ld(), paramNames)
                    + Localization2.UiStrings.mc(),
                pList.ToArray(),
                dtMatch);

            // No rows means none of the requested ids matched, which is reported separately from
            // the later account and remaining-amount failures.
            if (dtMatch.Rows.Count == 0)
            {
                return new SettlementPrecheckDto
                {
                    Ok = false,
                    UserMessage = Localization2.UiStrings.Lll()
                };
            }

            // A null account maps to 0, so a null alongside valid accounts produces two distinct
            // values and fails the next check. For example, accounts 12, 12 and null give the set
            // {12, 0}.
            var allAccounts = dtMatch.Rows.Cast<DataRow>()
                .Select(r => r[Localization2.UiStrings.Bxx()] != DBNull.Value ? Convert.ToInt32(r[Localization2.UiStrings.Bxx()]) : 0)
                .Distinct()
                .ToList();

            // Exactly one distinct positive account is required across every matched row. This
            // includes rows that are dropped below for having nothing remaining.
            if (allAccounts.Count != 1 || allAccounts[0] <= 0)
            {
                return new SettlementPrecheckDto
                {
                    Ok = false,
                    UserMessage = Localization2.UiStrings.LlM()
                };
            }

            // Null columns take defaults: ref and currency ids become 0, amounts become 0, and a
            // missing rate becomes 1, so such an invoice is treated as already in base terms. Only
            // rows with a positive Remaining are kept.
            var invoices = dtMatch.Rows.Cast<DataRow>()
                .Select(r => new InvoiceTasdedInfoDto
                {
                    InvoiceId = Convert.ToInt32(r[Localization2.UiStrings.mG()]),
                    InvoiceRef = r[Localization2.UiStrings.mg()] == DBNull.Value ? 0 : Convert.ToInt64(r[Localization2.UiStrings.mg()]),
                    InvoiceCode = Convert.ToString(r[Localization2.UiStrings.mi()]) ?? Localization2.UiStrings.EmptyValueText(),
                    InvoiceDate = r[Localization2.UiStrings.mr()] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r[Localization2.UiStrings.mr()]),
                    Remaining = r[Localization2.UiStrings.BZS()] == DBNull.Value ? 0m : Convert.ToDecimal(r[Localization2.UiStrings.BZS()]),
                    RemainingFC = r[Localization2.UiStrings.bwR()] == DBNull.Value ? 0m : Convert.ToDecimal(r[Localization2.UiStrings.bwR()]),
                    InvoiceCurrencyId = r[Localization2.UiStrings.iO()] == DBNull.Value ? 0 : Convert.ToInt32(r[Localization2.UiStrings.iO()]),
                    BaseCurrencyId = r[Localization2.UiStrings.io()] == DBNull.Value ? 0 : Convert.ToInt32(r[Localization2.UiStrings.io()]),
                    InvoiceRate = r[Localization2.UiStrings.nc()] == DBNull.Value ? 1m : Convert.ToDecimal(r[Localization2.UiStrings.nc()]),
                    InvoiceCurrencyCode = Convert.ToString(r[Localization2.UiStrings.nG()]) ?? Localization2.UiStrings.EmptyValueText()
                })
                .Where(inv => inv.Remaining > 0)
                .ToList();

            // A fully settled invoice (no remaining amount) is never
            // offered for tas'ded selection; fail closed when nothing settleable remains.
            if (invoices.Count == 0)
            {
                // Rows matched and shared one account, but every one had zero or negative
                // remaining, so nothing is left to settle.
                return new SettlementPrecheckDto
                {
                    Ok = false,
                    UserMessage = Localization2.UiStrings.Llm()
                };
            }

            // AccountName is read from the first matched row, which may be a row later filtered
            // out; this is consistent because all rows share the one account. TotalRemaining sums
            // only the kept invoices, so remaining amounts of 100, 0 and 50 yield two invoices and
            // a total of 150.
            return new SettlementPrecheckDto
            {
                Ok = true,
                AccountId = allAccounts[0],
                AccountName = Convert.ToString(dtMatch.Rows[0][Localization2.UiStrings.aa()]) ?? Localization2.UiStrings.EmptyValueText(),
                TotalRemaining = invoices.Sum(i => i.Remaining),
                Invoices = invoices
            };
        }
    }
}
