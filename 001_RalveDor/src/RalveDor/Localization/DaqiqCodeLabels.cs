namespace RalveDor.Localization
{
    /// <summary>Hidden-string labels by key: nothing is decoded, a key returns itself.</summary>
    public static class DaqiqCodeLabels
    {
        public static string Label(string key) => key;
    }
}
