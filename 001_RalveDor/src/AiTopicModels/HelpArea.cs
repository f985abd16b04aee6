namespace AiTopicModels
{
    /// <summary>The help area TopicClassifier sorts a question into.</summary>
    public enum HelpArea
    {
        None,
        Unknown,
        AccountingGeneral,
        Inventory,
        Invoices,
        Reports,
        Permissions,
        BackupRestore,
        SettingsPrinters,
        ErrorsLogs,
        ProjectsCostCenters
    }

    /// <summary>Which calculation the prayer-times lookup uses: JafariOnly maps to method 0, the others to 3.</summary>
    public enum SchoolScope
    {
        Both,
        SunniOnly,
        JafariOnly
    }
}
