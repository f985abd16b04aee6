using RalveDor.Classes;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// The default report filter store: the program's per-user preference file. Keys arrive already
    /// ending with the user id (ReportUserPreferences), so they are stored as given.
    /// </summary>
    public sealed class PreferenceReportFilterStore : IReportFilterStore
    {
        public string Read(string key)
        {
            return UserDocumentPrintPreferenceStore.Get(key, string.Empty);
        }

        public void Write(string key, string value)
        {
            UserDocumentPrintPreferenceStore.Set(key, value);
        }
    }
}
