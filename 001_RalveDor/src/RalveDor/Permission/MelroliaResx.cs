namespace RalveDor.Permission
{
    /// <summary>Text by key named by the deferred-tax and provisions screens; no key table was shipped, so a key returns itself.</summary>
    public static class MelroliaResx
    {
        public static string DeferredTaxContext(string key) => key;
        public static string LocalizeGeneral(string key) => key;
    }
}
