/*
 * Pairs asset register totals with ledger balances from asset entries, one line per account and
 * reconciliation kind, plus a result that collects those lines. Each line's difference is computed
 * from its two amounts. Its reconciled flag is set by the caller and is not derived here. The
 * result recomputes its unreconciled set, counts and totals from Lines on every read.
 */
using RalveDor.Modules.Assets;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppReports.Assets
{
    /// <summary>
    /// تسوية أرصدة أصناف الأصول:
    /// مقارنة إجماليات كل صنف بحساب التكلفة والمجمع والخسائر المتراكمة والمصروف
    /// مع الأصول القائمة في سجلها، بحيث يجتمع السجل مع الحسابات على أرصدتها.
    /// </summary>
    public sealed class AssetReconciliationLine
    {
        public int AccountID { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public AssetReconciliationKind Kind { get; set; }

        public string KindCaption
        {
            get
            {
                // Any kind not listed, Cost included, falls to the default cost caption.
                switch (Kind)
                {
                    case AssetReconciliationKind.Accumulated: return DevEditUtil.GetString("مجمع الإهلاك في السجل", "Accum. depreciation in register");
                    case AssetReconciliationKind.Impairment:  return DevEditUtil.GetString("الخسائر المتراكمة في السجل", "Accum. impairment in register");
                    case AssetReconciliationKind.Expense:     return DevEditUtil.GetString("مصروف الإهلاك في السجل", "Depreciation expense in register");
                    case AssetReconciliationKind.LedgerOnly:  return DevEditUtil.GetString("فرق في الحساب", "Account difference");
                    default:                                 return DevEditUtil.GetString("التكلفة في السجل", "Cost in register");
                }
            }
        }

        /// <summary>إجماليات الأصول القائمة في السجل.</summary>
        public decimal RegisterAmount { get; set; }
        /// <summary>أرصدة الحسابات الناتجة عن قيود الأصول فقط.</summary>
        public decimal LedgerAmount { get; set; }

        /// <summary>
        /// Example: 10.0005 minus 10 gives 0.0005, which rounds to 0.001; minus 0.0005 gives
        /// -0.001.
        /// </summary>
        public decimal Difference => Math.Round(RegisterAmount - LedgerAmount, 3, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Stored separately from Difference; nothing here compares Difference against the result's
        /// Tolerance.
        /// </summary>
        public bool IsReconciled { get; set; }
        public int AssetCount { get; set; }
        public List<string> Assets { get; } = new List<string>();
        public string Note { get; set; } = string.Empty;
    }

    public sealed class AssetReconciliationResult
    {
        public DateTime AsOfDate { get; set; }
        public DateTime FromDate { get; set; }
        public decimal Tolerance { get; set; }
        public List<AssetReconciliationLine> Lines { get; } = new List<AssetReconciliationLine>();
        public List<string> Notes { get; } = new List<string>();

        /// <summary>
        /// On empty Lines, IsReconciled is true because All on an empty sequence is true, and
        /// DifferenceCount is zero.
        /// </summary>
        public IEnumerable<AssetReconciliationLine> Unreconciled => Lines.Where(f => !f.IsReconciled);
        public bool IsReconciled => Lines.All(f => f.IsReconciled);
        public int DifferenceCount => Lines.Count(f => !f.IsReconciled);

        /// <summary>
        /// Only Cost lines count toward TotalRegister and TotalLedger.
        /// </summary>
        public decimal TotalRegister => Lines.Where(f => f.Kind == AssetReconciliationKind.Cost).Sum(f => f.RegisterAmount);
        public decimal TotalLedger => Lines.Where(f => f.Kind == AssetReconciliationKind.Cost).Sum(f => f.LedgerAmount);
        /// <summary>
        /// Sums the absolute differences of every kind, so it is not TotalRegister minus
        /// TotalLedger: a Cost difference of 5 and an Accumulated difference of -2 give 7.
        /// </summary>
        public decimal TotalDifference => Lines.Sum(f => Math.Abs(f.Difference));
    }
}
