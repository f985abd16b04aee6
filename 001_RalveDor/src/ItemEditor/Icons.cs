namespace ItemEditor
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class Icons
    {
        public const string ArrowDown = "ArrowDown";
        public const string StatusWarning = "StatusWarning";
    }
}
