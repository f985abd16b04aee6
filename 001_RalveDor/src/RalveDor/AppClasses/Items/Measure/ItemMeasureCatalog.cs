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
        /// There is no zero member, so an unset MeasureKind matches no named value.
        /// </summary>
        Area = 1,
        Length = 2,
    }

    /// What a unit name itself implies.
    public enum MeasureUnitNameKind
    {
        None = 0,
        Area = 1,
        Length = 2,
        /// The Turkish "metre" is ambiguous; we cannot say square or cubic.
        AmbiguousMetre = 3,
    }
}
