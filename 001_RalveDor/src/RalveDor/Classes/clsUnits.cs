namespace RalveDor.Classes
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class clsUnits
    {
        public const string _Unit_Code = nameof(_Unit_Code);
        public const string _Unit_Name = nameof(_Unit_Name);
    }
}
