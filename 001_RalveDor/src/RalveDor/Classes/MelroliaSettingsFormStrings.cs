namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class MelroliaSettingsFormStrings
    {
        public const string ErrCategory = nameof(ErrCategory);
        public const string ErrCommand = nameof(ErrCommand);
        public const string ErrCommandSuffix = nameof(ErrCommandSuffix);
        public const string ErrContext = nameof(ErrContext);
        public const string ErrInvalidPercentage = nameof(ErrInvalidPercentage);
        public const string ErrPercentOutOfRangeHint = nameof(ErrPercentOutOfRangeHint);
        public const string ErrPercentOutOfRangePart = nameof(ErrPercentOutOfRangePart);
        public const string ErrPercentOutOfRangePrefix = nameof(ErrPercentOutOfRangePrefix);
        public const string ErrPercentOutOfRangeSuffix = nameof(ErrPercentOutOfRangeSuffix);
        public const string ErrRestoreDefault = nameof(ErrRestoreDefault);
    }
}
