/*
 * Holds payment splits for invoice posting in two stores. One is a dictionary keyed by invoice id
 * and by invoice reference, shared across threads under a lock; the other is a per-thread pending
 * list. Every write normalises the splits first, and every read or write hands out new lists of
 * CloneAll results rather than the stored list. GetForInvoice checks the id key, then the
 * reference key, then the current thread's pending list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization2;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public static class InvoicePaymentSplitPostingContext
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Each thread sees its own pending list, so splits set on one thread are invisible to
        /// GetForInvoice on another.
        /// </summary>
        [ThreadStatic]
        private static List<InvoicePaymentSplit> CurrentPendingSplits;
        /// <summary>
        /// Keys compare ignoring case. An invoice stored under both id and reference gets two
        /// entries with separate lists.
        /// </summary>
        private static readonly Dictionary<string, List<InvoicePaymentSplit>> Map
            = new Dictionary<string, List<InvoicePaymentSplit>>(StringComparer.OrdinalIgnoreCase);
        public static void SetForInvoice(int invoiceId, long invoiceRef, IEnumerable<InvoicePaymentSplit> splits)
        {
            var safe = Normalize(splits);
            lock (SyncRoot)
            {
                // An id or reference of 0 or less is skipped, so when both are non-positive
                // nothing is stored in the map.
                if (invoiceId > 0)
                    Map[IdKey(invoiceId)] = Clone(safe);
                if (invoiceRef > 0)
                    Map[RefKey(invoiceRef)] = Clone(safe);
            }
        }

        public static void SetCurrent(IEnumerable<InvoicePaymentSplit> splits)
        {
            CurrentPendingSplits = Clone(Normalize(splits));
        }
        public static List<InvoicePaymentSplit> GetForInvoice(int invoiceId, long invoiceRef)
        {
            lock (SyncRoot)
            {
                List<InvoicePaymentSplit> found;
                if (invoiceId > 0 && Map.TryGetValue(IdKey(invoiceId), out found))
                    return Clone(found);
                if (invoiceRef > 0 && Map.TryGetValue(RefKey(invoiceRef), out found))
                    return Clone(found);
            }

            // Read without the lock because the field is per thread. An empty pending list counts
            // as absent and yields a new empty list.
            if (CurrentPendingSplits != null && CurrentPendingSplits.Count > 0)
                return Clone(CurrentPendingSplits);
            return new List<InvoicePaymentSplit>();
        }
        public static void ClearCurrent()
        {
            CurrentPendingSplits = null;
        }
        public static void ClearForInvoice(int invoiceId, long invoiceRef)
        {
            lock (SyncRoot)
            {
                if (invoiceId > 0)
                    Map.Remove(IdKey(invoiceId));
                if (invoiceRef > 0)
                    Map.Remove(RefKey(invoiceRef));
            }
        }
        /// <summary>
        /// Stores the splits both per invoice and as this thread's pending list. A failure is
        /// logged against the invoice id, or the reference when the id is not positive, and
        /// rethrown.
        /// </summary>
        public static void SafeSetForInvoice(
            int invoiceId,
            long invoiceRef,
            IEnumerable<InvoicePaymentSplit> splits,
            string sourceForm)
        {
            try
            {
                SetForInvoice(invoiceId, invoiceRef, splits);
                SetCurrent(splits);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    UiStrings.PaymentSplitStoreFailed(),
                    sourceForm,
                    UiStrings.PaymentSplitPostingTag(),
                    UiStrings.PaymentSplitStoreOperation(),
                    null,
                    UiStrings.InvoiceEntityType(),
                    invoiceId > 0 ? invoiceId.ToString() : invoiceRef.ToString(),
                    MelroliaErrorSeverity.Error);
                throw;
            }
        }

        private static string IdKey(int invoiceId)
        {
            return UiStrings.InvoiceIdKeyPrefix() + invoiceId;
        }

        private static string RefKey(long invoiceRef)
        {
            return UiStrings.InvoiceRefKeyPrefix() + invoiceRef;
        }

        /// <summary>
        /// Drops null splits, non-positive amounts and non-positive effective settlement accounts.
        /// Splits that share cash box, method id, settlement account and pay method (ignoring case)
        /// are merged, e.g. 50 and 30 become one split of 80, with fee and net amounts summed the
        /// same way.
        /// </summary>
        private static List<InvoicePaymentSplit> Normalize(IEnumerable<InvoicePaymentSplit> splits)
        {
            var rows = new List<InvoicePaymentSplit>();
            foreach (var split in splits ?? Enumerable.Empty<InvoicePaymentSplit>())
            {
                if (split == null || split.Amount <= 0m || split.EffectiveSettlementAccountID <= 0)
                    continue;
                var existing = rows.FirstOrDefault(x =>
                    x.CashBoxID == split.CashBoxID
                    && x.PaymentMethodID == split.PaymentMethodID
                    && x.SettlementAccountID == split.SettlementAccountID
                    && string.Equals(
                        x.PayMethod ?? string.Empty,
                        split.PayMethod ?? string.Empty,
                        StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    // The first split of a group is copied, so later merges add into the copy
                    // rather than the caller's object.
                    var copy = split.CloneAll();
                    copy.CashBoxName = copy.CashBoxName ?? string.Empty;
                    copy.PayMethod = copy.PayMethod ?? string.Empty;
                    copy.Notes = copy.Notes ?? string.Empty;
                    rows.Add(copy);
                }
                else
                {
                    existing.Amount += split.Amount;
                    existing.FeeAmount += split.FeeAmount;
                    existing.NetSettlementAmount += split.NetSettlementAmount;
                    // Blank text fields and a non-positive shift id on the kept row are taken from
                    // the next merged split.
                    if (string.IsNullOrWhiteSpace(existing.CashBoxName))
                        existing.CashBoxName = split.CashBoxName ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(existing.Notes))
                        existing.Notes = split.Notes ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(existing.MethodKind))
                        existing.MethodKind = split.MethodKind;
                    if (string.IsNullOrWhiteSpace(existing.SettlementStatus))
                        existing.SettlementStatus = split.SettlementStatus;
                    if (existing.ShiftID <= 0)
                        existing.ShiftID = split.ShiftID;
                }
            }
            return rows;
        }

        private static List<InvoicePaymentSplit> Clone(IEnumerable<InvoicePaymentSplit> splits)
        {
            return (splits ?? Enumerable.Empty<InvoicePaymentSplit>())
                .Where(x => x != null)
                .Select(x => x.CloneAll())
                .ToList();
        }
    }
}
