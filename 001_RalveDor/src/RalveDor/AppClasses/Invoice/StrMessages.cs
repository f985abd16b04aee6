namespace RalveDor.AppClasses.Invoice
{
    /// <summary>Messages of the POS services by key: nothing is decoded, a key returns itself.</summary>
    public static class StrMessages
    {
        public static string Get(string key) => key;
    }
}
