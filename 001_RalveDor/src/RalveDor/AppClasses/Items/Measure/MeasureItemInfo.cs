using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppClasses.Items.Measure
{
    /// <summary>
    /// In-memory model of one item: its (possibly null) measure spec plus all its
    /// unit rows.
    /// </summary>
    public sealed class MeasureItemInfo
    {
        /// <summary>
        /// Kept filtered and sorted by SetUnits. BaseUnit, RoundUnit and FindUnit take the first
        /// match, so that order decides which row wins when several qualify.
        /// </summary>
        private List<MeasureUnit> _units = new List<MeasureUnit>();

        public int ItemID { get; set; }
        public string ItemName { get; set; }
        public string ItemCode { get; set; }

        /// <summary>Null when the item is not a size/pack item (no spec row at all).</summary>
        public MeasureSpec Spec { get; set; }

        /// <summary>A size/pack item (one with a spec) shows the measure columns on its lines.</summary>
        public bool ShowTargetQty => Spec != null;

        /// <summary>All of the item's units, largest factor first. Rows with Factor &lt;= 0 are excluded (malformed).</summary>
        public IReadOnlyList<MeasureUnit> Units => _units;

        /// <summary>
        /// Replaces the whole unit list. Null input gives an empty list, and null rows and rows
        /// with Factor &lt;= 0 are dropped. Equal factors are ordered by ItemUnitID, so the
        /// FirstOrDefault lookups pick the same row every time.
        /// </summary>
        public void SetUnits(IEnumerable<MeasureUnit> units)
        {
            _units = (units ?? Enumerable.Empty<MeasureUnit>())
                .Where(f => f != null && f.Factor > 0)
                .OrderByDescending(f => f.Factor)
                .ThenBy(f => f.ItemUnitID)
                .ToList();
        }

        /// <summary>
        /// The BASE unit of the item: when a spec exists, the factor-one row that is the
        /// measure itself (<see cref="MeasureCalculator.IsMeasureUnitName"/>), else the
        /// IsBase row. May be null when no row qualifies.
        /// </summary>
        public MeasureUnit BaseUnit =>
            (Spec == null ? null : _units.FirstOrDefault(f => f.Factor == 1 && MeasureCalculator.IsMeasureUnitName(f.UnitName)))
            ?? _units.FirstOrDefault(f => f.IsBase);

        /// <summary>
        /// True when the item has a spec and its BASE unit is itself the measure.
        /// </summary>
        public bool BaseIsMeasureUnit
        {
            get
            {
                if (Spec == null) return false;
                MeasureUnit b = BaseUnit;
                return b != null && MeasureCalculator.IsMeasureUnitName(b.UnitName);
            }
        }

        /// <summary>
        /// Which denomination the item's base quantities use: <see cref="MeasureBaseKind.Measure"/>
        /// when the base unit is the measure itself, otherwise pieces. Items WITHOUT a
        /// spec at all are plain pieces.
        /// </summary>
        public MeasureBaseKind BaseKind =>
            (Spec != null && BaseIsMeasureUnit) ? MeasureBaseKind.Measure : MeasureBaseKind.Piece;

        /// <summary>
        /// Measure per one base quantity: 1 when the base is the measure itself,
        /// otherwise MeasurePerPiece (0 when the item has no spec).
        /// </summary>
        public decimal MeasurePerBaseUnit =>
            BaseKind == MeasureBaseKind.Measure ? 1 : MeasurePerPiece;

        /// <summary>
        /// Pieces covered by a BASE quantity; 0 when the piece measure is unknown.
        /// </summary>
        public decimal PiecesFromBase(decimal baseQty)
        {
            // The negated test also rejects zero and negative values, so the division below never
            // divides by zero.
            if (!(MeasurePerPiece > 0)) return 0;
            // Example: with a measure base (MeasurePerBaseUnit 1) and MeasurePerPiece 2.5, baseQty
            // 10 gives 4 pieces. Unlike the other two conversions, the result is not rounded.
            return ((baseQty * MeasurePerBaseUnit) / MeasurePerPiece);
        }

        /// <summary>The inverse: a piece count back in BASE units, rounded to 7 decimal places.</summary>
        public decimal BaseFromPieces(decimal pieces)
        {
            // MeasurePerBaseUnit is 0 only when there is no spec or the piece measure is 0; this
            // guard keeps the division safe.
            if (!(MeasurePerBaseUnit > 0)) return 0;
            // Example: 4 pieces of 2.5 with a measure base gives 10. With a piece base the ratio
            // is 1, so the count comes back unchanged.
            return System.Math.Round(pieces * MeasurePerPiece / MeasurePerBaseUnit, 7, MidpointRounding.AwayFromZero);
        }

        /// <summary>The measure coverage a BASE quantity gives: qty × MeasurePerBaseUnit,
        /// rounded to 7 decimal places.</summary>
        public decimal CoveredFromBase(decimal baseQty)
        {
            return System.Math.Round(baseQty * MeasurePerBaseUnit, 7, MidpointRounding.AwayFromZero);
        }

        /// <summary>The spec's sale-rounding unit (<see cref="MeasureSpec.SaleRoundItemUnitID"/>),
        /// or null when rounding is off, that unit row no longer exists, or it is the base unit.</summary>
        public MeasureUnit RoundUnit
        {
            get
            {
                if (Spec == null || !Spec.SaleRoundItemUnitID.HasValue) return null;
                MeasureUnit unit = _units.FirstOrDefault(f => f.ItemUnitID == Spec.SaleRoundItemUnitID.Value);
                // a round unit equal to the base would make no sense (it IS the whole);
                // treat it as off
                return (unit == null || IsBaseUnit(unit)) ? null : unit;
            }
        }

        /// <summary>True when the unit is the item's <see cref="BaseUnit"/>.</summary>
        public bool IsBaseUnit(MeasureUnit unit)
        {
            // This is a reference comparison. It holds because BaseUnit returns an instance from
            // the same list, so a separately built unit with the same ItemUnitID does not count as
            // the base.
            return unit != null && ReferenceEquals(unit, BaseUnit);
        }

        public MeasureUnit FindUnit(int itemUnitId)
        {
            return _units.FirstOrDefault(f => f.ItemUnitID == itemUnitId);
        }

        /// <summary>The measure of one piece, 0 when the item has no spec.</summary>
        public decimal MeasurePerPiece => Spec == null ? 0 : Spec.MeasurePerPiece;

        /// <summary>
        /// Items without a spec report Area, so MeasureSymbol always has a kind to format.
        /// </summary>
        public MeasureKind Kind => Spec == null ? MeasureKind.Area : Spec.Kind;
        public string MeasureSymbol => MeasureCalculator.Symbol(Kind);

        /// <summary>True when the item has a spec with a positive piece measure and a
        /// base unit exists so stock can be denominated in it.</summary>
        public bool IsUsable
        {
            get
            {
                return Spec != null
                    && Spec.MeasurePerPiece > 0
                    && BaseUnit != null;
            }
        }

        /// <summary>
        /// Human-readable size; empty when the item has no spec. See <see cref="MeasureCalculator.FormatSize"/>.
        /// </summary>
        public string SizeText => Spec == null ? string.Empty : MeasureCalculator.FormatSize(Spec);
    }
}
