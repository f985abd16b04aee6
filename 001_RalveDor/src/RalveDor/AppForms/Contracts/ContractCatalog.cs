namespace RalveDor.AppForms.Contracts
{
    /// <summary>
    /// Text keys its callers name and the first commit does not hold: each member returns its own
    /// name, so keys stay distinct and no wording is invented.
    /// </summary>
    internal static class ContractCatalog
    {
        /// <summary>A caption by its key (the editor's tab bars and columns): the key itself.</summary>
        public static string Text(string key) => key;
        public static string AmendCaption() => "AmendCaption";
        public static string ApproveCaption() => "ApproveCaption";
        public static string CancelCaption() => "CancelCaption";
        public static string CloseCaption() => "CloseCaption";
        public static string CloseWindowCaption() => "CloseWindowCaption";
        public static string DeleteDraftCaption() => "DeleteDraftCaption";
        public static string DeliverCaption() => "DeliverCaption";
        public static string FinalAcceptCaption() => "FinalAcceptCaption";
        public static string OpenBodyCaption() => "OpenBodyCaption";
        public static string PrintCaption() => "PrintCaption";
        public static string RenewCaption() => "RenewCaption";
        public static string ResumeCaption() => "ResumeCaption";
        public static string SaveCaption() => "SaveCaption";
        public static string StartExecutionCaption() => "StartExecutionCaption";
        public static string SuspendCaption() => "SuspendCaption";
        public static string TabAmendments() => "TabAmendments";
        public static string TabAttachments() => "TabAttachments";
        public static string TabAudit() => "TabAudit";
        public static string TabLines() => "TabLines";
        public static string TabMain() => "TabMain";
        public static string TabSchedule() => "TabSchedule";
        public static string TerminateCaption() => "TerminateCaption";
    }
}
