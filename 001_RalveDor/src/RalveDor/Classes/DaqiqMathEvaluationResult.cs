/*
 * IsSuccess treats every Kind except Error as success, so a result that carries a WarningMessage
 * still counts as successful.
 */
global using MelroliaMathEvaluationResult = RalveDor.Classes.DaqiqMathEvaluationResult;
namespace RalveDor.Classes
{
    public struct DaqiqMathEvaluationResult
    {
        public DaqiqMathEvaluationKind Kind;
        public decimal Value;
        public string CleanText;
        public string WarningMessage;
        public string ErrorMessage;

        public bool IsSuccess => Kind != DaqiqMathEvaluationKind.Error;
    }
}
