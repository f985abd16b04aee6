/*
 * Holds one company's row for the portfolio editor as a flat set of settable properties with no
 * logic of its own. The properties cover identity and contact fields, CPA engagement links,
 * currency and fiscal-year counts, activity totals, trial-balance status, signatories and logo
 * bytes. Nothing here computes or checks one property from another, so whoever fills an instance
 * decides how related values line up.
 */
using System;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// Row for portfolio editor.
    /// </summary>
    public sealed class CompanyPortfolioItem
    {
        public string DbName { get; set; }
        public string CompanyName { get; set; }
        public string Activity { get; set; }
        public string BusinessTypeKey { get; set; }
        public string BusinessTypesRaw { get; set; }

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

        public string BaseCurrencyName { get; set; }
        public string BaseCurrencyCode { get; set; }
        public int CurrencyDecimals { get; set; }
        /// <summary>
        /// The total, open and closed fiscal-year counts are set one by one, and nothing here
        /// checks that open plus closed equals the total.
        /// </summary>
        public int FiscalYearsCount { get; set; }
        public int OpenFiscalYearsCount { get; set; }
        public int ClosedFiscalYearsCount { get; set; }
        public string FiscalYearsSummary { get; set; }

        public bool HasExtendedIncorporation { get; set; }
        public string IncorporationDocRef { get; set; }
        /// <summary>
        /// These activity totals are long, so counts beyond the int range still fit.
        /// </summary>
        public long JournalEntriesCount { get; set; }
        public long VouchersCount { get; set; }
        public long InvoicesCount { get; set; }
        /// <summary>
        /// This stays null until a date is assigned.
        /// </summary>
        public DateTime? LastActivityDate { get; set; }
        public decimal TrialBalanceDiff { get; set; }
        /// <summary>
        /// This starts true, while the other bools start false. An unfilled instance therefore
        /// reports a balanced trial balance with a TrialBalanceDiff of 0, and setting either
        /// property never updates the other.
        /// </summary>
        public bool IsTrialBalanceBalanced { get; set; } = true;

        public string SignatoryAccountant { get; set; }
        public string SignatoryManager { get; set; }
        public string SignatoryAuditor { get; set; }
        /// <summary>
        /// This stores whatever array reference is assigned and stays null until then.
        /// </summary>
        public byte[] LogoBytes { get; set; }
        public bool IsCurrentCompany { get; set; }
        public bool FirstRunCompleted { get; set; }
    }
}
