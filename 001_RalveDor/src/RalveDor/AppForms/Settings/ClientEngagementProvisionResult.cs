/*
 * Holds the outcome of provisioning a client engagement: the office database and company used, the
 * receivable account and fee journal ids and codes created, and summary and warning text.
 */
namespace RalveDor.AppForms.Settings
{
    public sealed class ClientEngagementProvisionResult
    {
        public string OfficeDbName { get; set; } = string.Empty;
        public string OfficeCompanyName { get; set; } = string.Empty;
        public int ClientAccountId { get; set; }
        public string ClientAccountCode { get; set; } = string.Empty;
        public int FeeJournalHeadId { get; set; }
        public string FeeJournalCode { get; set; } = string.Empty;
        public string SummaryMessage { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to empty, so an empty value can be read as no warning.
        /// </summary>
        public string WarningMessage { get; set; } = string.Empty;
    }
}
