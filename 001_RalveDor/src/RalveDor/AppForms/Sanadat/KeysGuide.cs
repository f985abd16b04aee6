namespace RalveDor.AppForms.Sanadat
{
    /// <summary>Dialog titles named by the settlement invoices form, whose text was not shipped: each returns its own name.</summary>
    public static class KeysGuide
    {
        public static class Titles
        {
            public const string InfoApp = nameof(InfoApp);
        }
    }
}
