namespace RalveDor.AppForms.Finance.Journal
{
    /// <summary>The journal browser's permission name (nameof(...)); only the name is used.</summary>
    public sealed class FrmJournalBrowse
    {
    }
}
