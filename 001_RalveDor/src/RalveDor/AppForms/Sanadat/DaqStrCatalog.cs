/*
 * Supplies FrmSanadWpfHost with string keys for its shown-event log line, its permission messages,
 * its window titles and its start-up and show errors. Because nameof yields the member's
 * identifier, renaming a constant also changes its value.
 */
namespace RalveDor.AppForms.Sanadat
{
    /// <summary>Hidden-string holder named by FrmSanadWpfHost.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class DaqStrCatalog
    {
        internal const string Msg_Log_FrmSanadWpfHost_OnShown = nameof(Msg_Log_FrmSanadWpfHost_OnShown);
        internal const string Msg_Sanad_NoViewPermission = nameof(Msg_Sanad_NoViewPermission);
        internal const string Msg_UseAdminAccount = nameof(Msg_UseAdminAccount);
        internal const string SKF_Sanadat_FrmSanad = nameof(SKF_Sanadat_FrmSanad);
        /// <summary>
        /// InitError and ShowError are separate values, so an exact text match keeps the two
        /// failure keys apart.
        /// </summary>
        internal const string SKF_Sanadat_Host_InitError = nameof(SKF_Sanadat_Host_InitError);
        internal const string SKF_Sanadat_Host_ShowError = nameof(SKF_Sanadat_Host_ShowError);
        internal const string SKF_Sanadat_Host_Title = nameof(SKF_Sanadat_Host_Title);
        internal const string SKF_Sanadat_MvWpf_Title = nameof(SKF_Sanadat_MvWpf_Title);
        internal const string TitleAccessDenied = nameof(TitleAccessDenied);
    }
}
