namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    internal static class stringResources
    {
        internal const string Button_Cancel = nameof(Button_Cancel);
        internal const string Form_Name = nameof(Form_Name);
        internal const string FrmSettingInvoice_Title = nameof(FrmSettingInvoice_Title);
        internal const string appearance = nameof(appearance);
    }
}
