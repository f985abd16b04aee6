namespace RalveDor.AppClasses.SystemTools
{
    public static partial class MelroliaBusinessTypeService
    {
        // Cost-centre kind codes and their Arabic names, named by CostCenter.cs (hidden strings:
        // each returns its own name; nothing is decoded).
        public const string CentreGeneral = nameof(CentreGeneral);
        public const string CentreTransactions = nameof(CentreTransactions);
        public const string CentreProject = nameof(CentreProject);
        public const string CentreInternal = nameof(CentreInternal);
        public const string CentreUnknown = nameof(CentreUnknown);
        public const string ArabicProject = nameof(ArabicProject);
        public const string ArabicInternal = nameof(ArabicInternal);
    }
}
