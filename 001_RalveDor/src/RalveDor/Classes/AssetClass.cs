/*
 * Holds one asset class with the defaults that asset cards can take from it: method, life or rate,
 * residual percent and three account links. AssetClassService.FromRow fills it from a row, and
 * Save writes it back.
 */
using System;

namespace RalveDor.Classes
{
    /// <summary>فئة أصل مع قيمها الافتراضية للاستهلاك والحسابات.</summary>
    public sealed class AssetClass
    {
        public int AssetClassID { get; set; }
        public string ClassCode { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        public string GuideFamilyCode { get; set; } = string.Empty;
        /// <summary>
        /// New instances start as depreciable straight-line classes until a row or the user says
        /// otherwise.
        /// </summary>
        public bool IsDepreciable { get; set; } = true;
        public string DepreciationMethod { get; set; } = DepreciationScheduleCalculator.MethodStraightLine;
        public int? DefaultUsefulLifeMonths { get; set; }
        public decimal? DefaultAnnualRate { get; set; }
        public decimal? DefaultTaxAnnualRate { get; set; }
        /// <summary>
        /// Validate accepts values from 0 up to but not including 100.
        /// </summary>
        public decimal DefaultResidualPercent { get; set; }
        public int? DefaultAssetAccountID { get; set; }
        public int? DefaultAccumDepAccountID { get; set; }
        public int? DefaultDepExpenseAccountID { get; set; }
        /// <summary>
        /// The three code fields are filled only when the source row carries asc_*_acc_code
        /// columns, and GetClasses does not select them.
        /// </summary>
        public string DefaultAssetAccountCode { get; set; } = string.Empty;
        public string DefaultAccumDepAccountCode { get; set; } = string.Empty;
        public string DefaultDepExpenseAccountCode { get; set; } = string.Empty;
        public bool IsSystem { get; set; }
        public bool IsActive { get; set; } = true;
        public int SortOrder { get; set; }
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// A null name yields an empty caption rather than throwing.
        /// </summary>
        public string Caption => (ClassName ?? string.Empty).Trim();
    }
}
