namespace RalveDor.AppClasses.LettersOfCredit
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class RegsDetail
    {
        public const string RegLineCredit = "RegLineCredit";
        public const string RegLineDebit = "RegLineDebit";
        public const string RegLineNo = "RegLineNo";
        public const string RegLineNotes = "RegLineNotes";
        public const string RegLineReference = "RegLineReference";
        public const string RegLineStatus = "RegLineStatus";
        public const string RegistrationCostCenterId = "RegistrationCostCenterId";
        public const string SubAccID = "SubAccID";
    }
}
