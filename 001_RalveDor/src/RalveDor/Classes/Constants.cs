namespace RalveDor.Classes
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static class Constants
    {
        public const string DEFAULT_REFERENCE_CODE = "DEFAULT_REFERENCE_CODE";
    }
}
