global using MelroliaMathEvaluationKind = RalveDor.Classes.DaqiqMathEvaluationKind;
global using MelroliaThemeLabelTone = RalveDor.Classes.DaqiqThemeLabelTone;
namespace RalveDor.Classes
{
    public enum DaqiqMathEvaluationKind
    {
        /// <summary>
        /// Empty is zero, so an unset result reads as Empty, not Error.
        /// </summary>
        Empty = 0,
        PlainNumber = 1,
        EvaluatedFormula = 2,
        TrailingOperatorTrimmed = 3,
        Error = 4,
        /// <summary>The tree journal's name for input that is no expression: the Empty result.</summary>
        NotMath = Empty,
    }

    public enum DaqiqThemeLabelTone
    {
        Normal = 0,
        Muted = 1,
        Accent = 2,
        Value = 3,
        Title = 4,
    }
}
