using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>Per-save working set handed to stages: the item, its unit row, the store
    /// and the effective item type, plus the source grid row.</summary>
    public sealed class QuickRowSaveContext
    {
        /// <summary>The grid's own transaction.</summary>
        public MySqlTransaction Transaction { get; set; }

        public DataRow SourceRow { get; set; }

        /// <summary>
        /// Together with StoreId, these select the opening stock row read by
        /// ReadOpeningMovementDate.
        /// </summary>
        public int ItemId { get; set; }
        public int ItemUnitId { get; set; }
        public int StoreId { get; set; }

        /// <summary>
        /// The grid's unit cell.
        /// </summary>
        public int UnitId { get; set; }

        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }

        public string ItemName { get; set; }

        /// <summary>The barcode cell.</summary>
        public string Barcode { get; set; }

        /// <summary>Barcodes already added by earlier grid rows this session, for duplicate avoidance.</summary>
        public HashSet<string> UsedBarcodes { get; set; }

        /// <summary>Barcodes this save added, for the caller's failure cleanup.</summary>
        public List<string> AddedBarcodes { get; } = new List<string>();

        /// <summary>0 free / 1 weight / 2 expiry — the effective type for this row.</summary>
        public int EffectiveItemType { get; set; }

        /// <summary>The opening stock batch's id; 0 when there is none, and the opening
        /// date is then looked up by item, unit and store only.</summary>
        public long OpeningBatchRef { get; set; }

        /// <summary>The unit row this row's movement lands in; 0 = unknown.</summary>
        public long ItemUnitRef { get; set; }

        /// <summary>
        /// Blank or whitespace messages are ignored. Others are stored trimmed, in call order, with
        /// duplicates kept.
        /// </summary>
        public void AddWarning(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            _warnings.Add(message.Trim());
        }

        /// <summary>
        /// This is a read-only view over the live list, so warnings added later still show through
        /// it.
        /// </summary>
        public IReadOnlyList<string> Warnings => _warnings;

        private readonly List<string> _warnings = new List<string>();
    }

    /// <summary>Everything a stage may inspect during the no-insert pre-check. Kept light
    /// (no live transaction).</summary>
    public sealed class QuickRowCheckContext
    {
        public DataRow SourceRow { get; set; }
        public string ItemName { get; set; }

        /// <summary>Barcode column value.</summary>
        public string Barcode { get; set; }

        public int EffectiveItemType { get; set; }
        public decimal Quantity { get; set; }

        /// <summary>True when the effective barcode is already taken outside this grid batch.</summary>
        public Func<string, bool> IsBarcodeTakenElsewhere { get; set; }

        /// <summary>
        /// Stages append to these during Validate. The lists are created with the context and can
        /// only be added to, never replaced.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
    }
}
