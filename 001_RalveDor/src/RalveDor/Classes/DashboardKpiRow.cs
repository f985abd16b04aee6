/*
 * Holds one dashboard indicator row: its value, display text, benchmark, status, interpretation
 * and sort position. Also defines an exception type that carries a message and an optional inner
 * exception.
 */
using System;

namespace RalveDor.Classes {
    /// <summary>یک شاخص داشبورد؛ مقدار Null یعنی شاخص هنوز محاسبه نشده است.</summary>
    public sealed class DashboardKpiRow {
        public string Group { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal? Value { get; set; }
        public string Display { get; set; } = string.Empty;
        public string Benchmark { get; set; } = string.Empty;
        public DashboardKpiStatus Status { get; set; }
        public string StatusText { get; set; } = string.Empty;
        public string Interpretation { get; set; } = string.Empty;
        public int SortOrder { get; set; }
        /// <summary>
        /// True for any number in Value, zero included; no other member is consulted.
        /// </summary>
        public bool IsComputed => Value.HasValue;
    }

    public sealed class DashboardKpiSourceException : Exception {
        public DashboardKpiSourceException(string message, Exception inner = null)
            : base(message, inner) {
        }
    }
}
