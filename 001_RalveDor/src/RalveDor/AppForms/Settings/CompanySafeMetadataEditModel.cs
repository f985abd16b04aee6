/*
 * Holds the values an editor gathers for one company's metadata, as plain settable properties with
 * no logic. It repeats the descriptive, contact, engagement and signatory fields of
 * CompanyPortfolioItem. It leaves out the counts, currency, fiscal-year and trial-balance data,
 * and swaps the logo bytes for a changed flag plus new bytes.
 */
namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// Safe metadata editor model.
    /// </summary>
    public sealed class CompanySafeMetadataEditModel
    {
        public string DbName { get; set; }
        /// <summary>
        /// This keeps the earlier name beside CompanyName, though nothing here compares the two.
        /// </summary>
        public string PreviousCompanyName { get; set; }

        public string CompanyName { get; set; }
        public string Activity { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string TaxNumber { get; set; }
        public string CommercialRegNo { get; set; }
        public string ClientFileCode { get; set; }
        public string AuditorFirmName { get; set; }
        public string CpaNotes { get; set; }

        public string ContactPerson { get; set; }
        public string ContactPhone { get; set; }
        public string EngagementType { get; set; }
        public int PartnerCostCenterId { get; set; }
        public string PartnerCostCenterName { get; set; }
        public string CpaOfficeDb { get; set; }
        public int CpaOfficeAccountId { get; set; }
        public bool IsCpaManaged { get; set; }
        public bool IsPrimaryCpaOffice { get; set; }

        public string SignatoryAccountant { get; set; }
        public string SignatoryManager { get; set; }
        public string SignatoryAuditor { get; set; }

        /// <summary>
        /// The flag is not derived from NewLogoBytes, so assigning bytes alone leaves it false.
        /// </summary>
        public bool LogoChanged { get; set; }
        public byte[] NewLogoBytes { get; set; }
    }
}
