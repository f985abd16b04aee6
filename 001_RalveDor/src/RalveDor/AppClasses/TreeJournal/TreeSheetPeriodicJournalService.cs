using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.Models;

namespace RalveDor.AppClasses
{
    /// <summary>
    /// Saves the tree-sheet rows that a periodic-adjustment engine marked in their notes. Those
    /// rows are posted as their own entry; rows without a marker are left to the caller's regular
    /// save, and preview rows are never stored.
    /// </summary>
    public static class TreeSheetPeriodicJournalService
    {
        public sealed class SplitSaveResult
        {
            public bool Success { get; set; }
            public List<int> PersistedIds { get; set; }
        }

        /// <summary>The engine markers whose rows are persisted (the surface's list without its preview marker).</summary>
        private static readonly string[] PersistedMarkers =
        {
            "TREE_SHEET_PERIODIC_ADJUSTMENT:",
            "TREE_SHEET_INVENTORY_ADJUSTMENT:",
            "TREE_SHEET_PROVISION_ADJUSTMENT:",
        };

        /// <summary>
        /// Posts the marked rows as one entry through the same posting as
        /// <see cref="TreeSheetJournalService.SaveRegAsync"/>. Any failure rolls the entry back and
        /// returns Success false with no ids, which the caller reports as "nothing posted".
        /// </summary>
        public static async Task<SplitSaveResult> SaveRegAsync(int fiscalYearId, DateTime regDate, string notes, IEnumerable<object> rows, int currencyId, decimal exchangeRate, bool isEditMode, bool saveAsDraft)
        {
            var result = new SplitSaveResult { PersistedIds = new List<int>() };
            try
            {
                List<object> marked = (rows ?? Enumerable.Empty<object>())
                    .Where(r => PersistedMarkers.Any(m => NoteOf(r).Contains(m)))
                    .ToList();
                if (marked.Count > 0)
                {
                    List<RalveDor.Regs.RegPostingLine> lines = TreeSheetJournalService.BuildPostingLines(marked, notes, currencyId, exchangeRate, out bool foreignEntry, out int baseCurrencyId);
                    int headId = await Task.Run(() => TreeSheetJournalService.PostLines(fiscalYearId, regDate, notes, lines,
                        foreignEntry ? currencyId : baseCurrencyId, baseCurrencyId, foreignEntry ? exchangeRate : 1m, isEditMode, saveAsDraft)).ConfigureAwait(false);
                    if (headId > 0)
                    {
                        result.PersistedIds.Add(headId);
                    }
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, nameof(SaveRegAsync), null, nameof(TreeSheetPeriodicJournalService));
                result.Success = false;
                result.PersistedIds.Clear();
            }

            return result;
        }

        private static string NoteOf(object row)
        {
            return TreeSheetJournalService.NormalizeNoteForPersistence(Convert.ToString(row?.GetType().GetProperty("Notes")?.GetValue(row, null)));
        }
    }
}
