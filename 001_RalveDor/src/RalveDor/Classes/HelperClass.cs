namespace RalveDor.Classes
{
    /// <summary>Culture texts by key: nothing is decoded, a key returns itself.</summary>
    public static class HelperClass
    {
        public static string GetCultureString(string key) => key;
    }
}
