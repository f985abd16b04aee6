/*
 * Defines the data types for warranties: a policy definition and the resolved policy for a sold
 * line, the invoice lines and context used as input, counters and warnings from a sync,
 * registration rows, and the certificate data with its grouped terms blocks. Most members are
 * plain properties. The only logic is in a few computed labels and the duplicate-free warning
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Localization2;

namespace RalveDor.AppClasses.Warranty
{
    public sealed class WarrantyPolicy
    {
        public int PolicyID { get; set; }
        public string PolicyCode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int DurationMonths { get; set; }

        /// <summary>
        /// A non-positive duration returns the UiStrings.JlB() text instead of a number. Invariant
        /// culture keeps the digits unlocalized, so 12 gives "12".
        /// </summary>
        public string DurationText =>
            DurationMonths <= 0 ? UiStrings.JlB() : DurationMonths.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public WarrantyTypeKind WarrantyType { get; set; } = WarrantyTypeKind.Assurance;
        public WarrantyProviderKind Provider { get; set; } = WarrantyProviderKind.Us;
        /// <summary>
        /// Nullable, so an unset parts or labor period is distinct from zero months.
        /// </summary>
        public int? PartsMonths { get; set; }
        public int? LaborMonths { get; set; }
        public WarrantyStartTrigger StartTrigger { get; set; } = WarrantyStartTrigger.Invoice;
        public int? TermsTemplateID { get; set; }
        public bool PrintCertificate { get; set; }
        public bool RequireSerial { get; set; }
        public bool PrintTermsOnInvoice { get; set; } = true;
        public decimal? ProvisionRatePercent { get; set; }
        public bool IsActive { get; set; } = true;
        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Policy values already chosen for a sale, with Months as a single figure and Source recording
    /// where the policy came from.
    /// </summary>
    public sealed class ResolvedWarrantyPolicy
    {
        public int PolicyID { get; set; }
        public string PolicyName { get; set; } = string.Empty;
        public int Months { get; set; }
        public WarrantyTypeKind WarrantyType { get; set; } = WarrantyTypeKind.Assurance;
        public WarrantyProviderKind Provider { get; set; } = WarrantyProviderKind.Us;
        public int? PartsMonths { get; set; }
        public int? LaborMonths { get; set; }
        public WarrantyPolicySource Source { get; set; }
        public WarrantyStartTrigger StartTrigger { get; set; } = WarrantyStartTrigger.Invoice;
        public int? TermsTemplateID { get; set; }
        public bool PrintCertificate { get; set; }
        public bool RequireSerial { get; set; }
        public bool PrintTermsOnInvoice { get; set; } = true;

        /// <summary>
        /// Months plus a suffix, followed by a separator and the policy name only when the name is
        /// not blank. Example: Months 24 with an empty name gives "24" plus the suffix.
        /// </summary>
        public string ShortLabel
        {
            get
            {
                string core = Months.ToString(System.Globalization.CultureInfo.InvariantCulture) + UiStrings.Jlb();
                return string.IsNullOrWhiteSpace(PolicyName) ? core : core + UiStrings.PayTypeSeparator() + PolicyName;
            }
        }
    }

    public sealed class WarrantySerialRef
    {
        public long SerialID { get; set; }
        public string SerialNo { get; set; } = string.Empty;
    }

    public sealed class WarrantyInvoiceLine
    {
        public int InvoiceDetailID { get; set; }
        public int LineNo { get; set; }
        public int ItemUnitID { get; set; }
        public decimal Quantity { get; set; }
        public decimal LineTotalBC { get; set; }
        public int PolicyOverrideID { get; set; }
        public int MonthsOverride { get; set; }
        public int OriginDetailID { get; set; }
        /// <summary>
        /// Read-only property set up with an empty list, so callers add serials to it but cannot
        /// replace or null it.
        /// </summary>
        public List<WarrantySerialRef> Serials { get; } = new List<WarrantySerialRef>();
    }

    public sealed class WarrantyInvoiceContext
    {
        public int InvoiceID { get; set; }
        public int InvoiceType { get; set; }
        /// <summary>
        /// DateTime.Today is evaluated when each context object is created.
        /// </summary>
        public DateTime InvoiceDate { get; set; } = DateTime.Today;
        public int CustomerAccID { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        public int UserID { get; set; }
        public bool IsUpdate { get; set; }
    }

    public sealed class WarrantySyncResult
    {
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Removed { get; set; }
        public int Voided { get; set; }
        public int Restored { get; set; }
        public List<string> Warnings { get; } = new List<string>();

        public bool HasWarnings => Warnings.Count > 0;

        /// <summary>
        /// Blank messages are ignored. A repeated message is stored once, using List.Contains,
        /// which compares strings case-sensitively, so calling Warn("x") twice leaves one entry.
        /// </summary>
        public void Warn(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            if (!Warnings.Contains(message))
                Warnings.Add(message);
        }
    }

    public sealed class WarrantyRegistrationRow
    {
        public long RegistrationID { get; set; }
        public int PolicyID { get; set; }
        public string PolicyName { get; set; } = string.Empty;
        public string CertificateNo { get; set; } = string.Empty;
        public WarrantyTypeKind WarrantyType { get; set; } = WarrantyTypeKind.Assurance;
        public WarrantyProviderKind Provider { get; set; } = WarrantyProviderKind.Us;
        public int InvoiceID { get; set; }
        public string InvoiceCode { get; set; } = string.Empty;
        public DateTime? InvoiceDate { get; set; }
        public int InvoiceDetailID { get; set; }
        public int LineNo { get; set; }
        public int ItemUnitID { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public long SerialID { get; set; }
        public string SerialNo { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public int CustomerAccID { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        public int Months { get; set; }
        public int? PartsMonths { get; set; }
        public int? LaborMonths { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? PartsEndDate { get; set; }
        public DateTime? LaborEndDate { get; set; }
        /// <summary>
        /// Nullable, so an unknown remaining period stays distinct from zero days.
        /// </summary>
        public int? DaysLeft { get; set; }
        public WarrantyRegistrationStatus Status { get; set; } = WarrantyRegistrationStatus.Active;
        /// <summary>
        /// Free-text state kept alongside the Status enum; the two are not linked here.
        /// </summary>
        public string WarrantyState { get; set; } = string.Empty;
        public decimal SalesValueBC { get; set; }
        public int TermsTextID { get; set; }
    }

    public sealed class WarrantyCertificateData
    {
        public int InvoiceID { get; set; }
        public string InvoiceCode { get; set; } = string.Empty;
        public DateTime? InvoiceDate { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        /// <summary>
        /// Lines and Terms are read-only, pre-created lists. HasAny checks Lines only, so data with
        /// terms but no lines reports false.
        /// </summary>
        public List<WarrantyRegistrationRow> Lines { get; } = new List<WarrantyRegistrationRow>();
        public List<WarrantyTermsBlock> Terms { get; } = new List<WarrantyTermsBlock>();
        public bool HasAny => Lines.Count > 0;
    }

    public sealed class WarrantyTermsBlock
    {
        public int TermsTextID { get; set; }
        public int PolicyID { get; set; }
        public string PolicyName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the UiStrings.cMW() value until it is set.
        /// </summary>
        public string Format { get; set; } = UiStrings.cMW();
        public string Body { get; set; } = string.Empty;
        public List<WarrantyTermsDevice> Devices { get; } = new List<WarrantyTermsDevice>();
    }

    /// <summary>
    /// All fields are text, so dates and serial numbers reach this type already formatted.
    /// </summary>
    public sealed class WarrantyTermsDevice
    {
        public string ItemName { get; set; } = string.Empty;
        public string SerialText { get; set; } = string.Empty;
        public string StartText { get; set; } = string.Empty;
        public string EndText { get; set; } = string.Empty;
    }
}
