using System.Collections.Generic;

namespace RalveDor.AppClasses.Items.Measure
{
    /// <summary>
    /// One line of a breakdown: a unit and how many of it, possibly fractional.
    /// </summary>
    public sealed class MeasureBreakdownPart
    {
        public MeasureUnit Unit { get; set; }

        /// <summary>How many of this unit. May be fractional.</summary>
        public decimal Count { get; set; }
    }

    /// <summary>
    /// Outcome of turning a requested measure into a base quantity. When sale-unit rounding rounds
    /// up, CoveredMeasure exceeds RequestedMeasure, and RequestedMeasure stays null if nothing was
    /// rounded.
    /// </summary>
    public sealed class MeasureResult
    {
        /// <summary>BASE-unit quantity.</summary>
        public decimal BaseQty { get; set; }

        /// <summary>Total measure covered, AFTER any sale-unit rounding.</summary>
        public decimal CoveredMeasure { get; set; }

        /// <summary>
        /// The measure requested BEFORE rounding; null when no rounding occurred.
        /// </summary>
        public decimal? RequestedMeasure { get; set; }

        /// <summary>True when the measure was rounded up.</summary>
        public bool WasRoundedUp { get; set; }

        /// <summary>True when the quantity was rounded to whole sale units.</summary>
        public bool RoundedToSaleUnit { get; set; }

        /// <summary>
        /// Display text of the decomposition into units.
        /// </summary>
        public string BreakdownText { get; set; }

        /// <summary>The units making up the covered measure.</summary>
        public List<MeasureBreakdownPart> Parts { get; set; } = new List<MeasureBreakdownPart>();
    }
}
