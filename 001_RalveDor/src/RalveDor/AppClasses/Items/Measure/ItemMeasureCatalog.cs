using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Items.Measure
{
    /// Whether a unit is counted in pieces or measured.
    public enum MeasureBaseKind
    {
        /// <summary>
        /// Piece is zero, so an unset base kind reads as Piece.
        /// </summary>
        Piece = 0,
        Measure = 1,
    }

    /// The dimension a unit measures.
    public enum MeasureKind
    {
        /// <summary>
        /// None (0) is the unset kind. The other names are the callers' names for the same two kinds:
        /// sheet/weight/kg read as Area, linear/volume/meter as Length.
        /// </summary>
        None = 0,
        Area = 1,
        Length = 2,
        Sheet = Area,
        Weight = Area,
        Kg = Area,
        Linear = Length,
        Volume = Length,
        Meter = Length,
    }

    /// What a unit name itself implies.
    public enum MeasureUnitNameKind
    {
        None = 0,
        Area = 1,
        Length = 2,
        /// The Turkish "metre" is ambiguous; we cannot say square or cubic.
        AmbiguousMetre = 3,
        /// A name that implies no measure (the quick import's name for None).
        ArbitraryName = None,
        /// The item editor's names for the area and length names.
        SquareMetre = Area,
        LinearMetre = Length,
    }
}
