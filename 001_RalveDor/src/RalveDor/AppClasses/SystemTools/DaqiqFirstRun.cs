/*
 * Holds the data for a first-run setup as two plain property bags. One records a setup status as
 * flags plus a reason text. The other collects entered values for company identity, base currency,
 * fiscal year, operational baseline and system policies. The global usings make both types
 * reachable across the project under alternate names, with no further import needed.
 */
global using MelroliaFirstRunModel = RalveDor.AppClasses.SystemTools.DaqiqFirstRunModel;
global using MelroliaFirstRunStatus = RalveDor.AppClasses.SystemTools.DaqiqFirstRunStatus;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Web.Script.Serialization;
using RalveDor.AppClasses;

namespace RalveDor.AppClasses.SystemTools
{
    public sealed class DaqiqFirstRunStatus
    {
        public bool Completed { get; set; }
        public bool HasCompanyIdentity { get; set; }
        public bool HasFiscalYear { get; set; }
        public bool HasBaseCurrency { get; set; }
        public bool OwnerPasswordIsDefault { get; set; }
        public string BlockingReason { get; set; }
    }

    public sealed class DaqiqFirstRunModel
    {
        // Company Identity
        public string ActivityKind { get; set; }
        /// <summary>
        /// Get-only and created empty, so this list is never null; callers fill it with Add and
        /// cannot swap it for another list.
        /// </summary>
        public List<string> ActivityKinds { get; } = new List<string>();
        public string CompanyName { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Activity { get; set; }
        /// <summary>
        /// Raw image bytes with no size or format check, and null when unset.
        /// </summary>
        public byte[] Logo { get; set; }
        public string NewOwnerPassword { get; set; }

        // Base Currency
        public string CurrencyName { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencySymbol { get; set; }
        public string MinorUnitName { get; set; }
        /// <summary>
        /// Nullable so that "not entered" stays distinct from an explicit zero.
        /// </summary>
        public int? CurrencyDecimals { get; set; }

        // Fiscal Year
        public string FiscalYearName { get; set; }
        /// <summary>
        /// Start and end are both nullable, and this class does not check that start comes before
        /// end.
        /// </summary>
        public DateTime? FiscalYearStart { get; set; }
        public DateTime? FiscalYearEnd { get; set; }
        public bool IsExtendedIncorporation { get; set; }
        public string IncorporationDocRef { get; set; }
        public bool GenerateHistoricalSeries { get; set; }
        /// <summary>
        /// No ordering between these two years is enforced here.
        /// </summary>
        public int? SeriesFromYear { get; set; }
        public int? SeriesToYear { get; set; }

        // Operational baseline
        public bool OperationalSkipped { get; set; }
        public string CostCenterName { get; set; }
        public string StoreName { get; set; }
        public int? DefaultCashBoxAccountId { get; set; }
        public int? DefaultCustomerAccountId { get; set; }
        /// <summary>
        /// Same rule as ActivityKinds: always present, starts empty, and is filled in place.
        /// </summary>
        public List<string> AppliedNotices { get; } = new List<string>();

        // System Policies
        public bool PoliciesSkipped { get; set; }
        public bool AllowNegativeStock { get; set; }
        public bool InstallmentsEnabled { get; set; }
        public bool ManufacturingEnabled { get; set; }
        public bool DeferredTaxEnabled { get; set; }
        public bool SerialsEnabled { get; set; }
        public bool TilesMeasureEnabled { get; set; }
    }
}
