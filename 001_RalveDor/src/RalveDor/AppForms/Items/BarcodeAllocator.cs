/*
 * Hands out barcodes that the catalog snapshot has not indexed, that this allocator has not
 * already returned, and that the optional callback does not report as taken. The search starts
 * from a trimmed all-digit seed, or from the snapshot's numeric seed, and walks forward one
 * IncBarcode step at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppForms.Items
{
    public sealed class BarcodeAllocator
    {
        private readonly QuickItemCatalogSnapshot _snap;
        private readonly Func<string, bool> _takenElsewhere;
        private readonly HashSet<string> _reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _next;

        public BarcodeAllocator(QuickItemCatalogSnapshot snap, string seed = null,
            Func<string, bool> takenElsewhere = null)
        {
            _snap = snap ?? throw new ArgumentNullException("snap");
            _takenElsewhere = takenElsewhere;
            _next = string.IsNullOrWhiteSpace(seed) ? snap.NextNumericBarcodeSeed() : seed.Trim();
            if (!_next.All(char.IsDigit)) _next = snap.NextNumericBarcodeSeed();
        }

        public string Next()
        {
            var candidate = _next;
            // The search is capped, so if every candidate within reach is taken the method throws
            // instead of looping forever.
            for (var i = 0; i < 10000000; i++)
            {
                if (!_snap.IsBarcodeUsedGlobally(candidate, 0) &&
                    !_reserved.Contains(candidate) &&
                    (_takenElsewhere == null || !_takenElsewhere(candidate)))
                {
                    // The candidate is reserved locally because the snapshot is not updated here.
                    // Without this, the next call could return the same value. _next then moves
                    // past it.
                    _reserved.Add(candidate);
                    _next = BulkQuickItemSaveService.IncBarcode(candidate);
                    return candidate;
                }
                candidate = BulkQuickItemSaveService.IncBarcode(candidate);
            }
            throw new InvalidOperationException("تعذر توليد باركود فريد.");
        }
    }
}
