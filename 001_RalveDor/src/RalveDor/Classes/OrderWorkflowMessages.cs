namespace RalveDor.Classes
{
    /// <summary>
    /// Messages of the workshop assignment service, named by its callers: each returns its own name, so keys stay distinct and no wording is invented.
    /// </summary>
    internal static class OrderWorkflowMessages
    {
        public const string AssignWorkersOrderIdInvalid = "AssignWorkersOrderIdInvalid";
        public const string AssignedSummaryClearedNoWorkers = "AssignedSummaryClearedNoWorkers";
        public const string AssignedSummaryCountFormat = "AssignedSummaryCountFormat";
        public const string NoAssignersCannotAssignWorkers = "NoAssignersCannotAssignWorkers";
        public const string OrderNotFoundMessage = "OrderNotFoundMessage";
        public const string SaveWorkerAssignmentsOperation = "SaveWorkerAssignmentsOperation";
        public const string UnableSaveWorkerAssignmentsForOrderPrefix = "UnableSaveWorkerAssignmentsForOrderPrefix";
        public const string WorkerAssignmentSaveFailedMessage = "WorkerAssignmentSaveFailedMessage";
        public const string WorkerNamesSeparator = "WorkerNamesSeparator";
        public const string WorkersClearedSuccess = "WorkersClearedSuccess";
        public const string WorkersUpdatedSuccessFormat = "WorkersUpdatedSuccessFormat";
    }
}
