/*
 * Plain data carriers for the pharmacy module: doctors, patients with their insurance terms,
 * prescriptions with their item lines, dispense records that split a sale between insurer and
 * patient, insurance claims, and the input for settling a claim. They hold no logic except the
 * computed RemainingQty on a prescription line. Every string defaults to empty or to a fixed
 * status text, never null, and the one collection starts as an empty list, so callers can read
 * fields without null checks. The types refer to each other through ID fields such as PatientID,
 * DoctorID, PrescriptionID and ClaimID, not through object references, apart from a prescription's
 * Items list.
 */
namespace RalveDor.AppClasses.Pharmacy
{
    public class PharmacyDoctorDto
    {
        public int DoctorID { get; set; }
        public string DoctorName { get; set; } = string.Empty;
        public string Specialty { get; set; } = string.Empty;
        public string LicenseNo { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string ClinicAddress { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a newly built doctor counts as active unless the caller clears the
        /// flag.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    public class PharmacyPatientDto
    {
        public int PatientID { get; set; }
        public string PatientName { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
        public System.DateTime? BirthDate { get; set; }
        public string Phone { get; set; } = string.Empty;
        public string NationalID { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string ChronicDiseases { get; set; } = string.Empty;
        public string Allergies { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a patient need not have an insurer; the coverage percent and limit that
        /// follow default to zero for such a patient.
        /// </summary>
        public int? InsuranceCompanyID { get; set; }
        public string InsuranceCompanyName { get; set; } = string.Empty;
        public string InsuranceCardNo { get; set; } = string.Empty;
        public decimal InsuranceCoveragePercent { get; set; } = 0m;
        public decimal InsuranceMaxLimit { get; set; } = 0m;
        public System.DateTime? InsuranceExpiryDate { get; set; }
        public int? PatientAccountID { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class PharmacyPrescriptionItemDto
    {
        public long PrescriptionItemID { get; set; }
        public long PrescriptionID { get; set; }
        public int ItemUnitID { get; set; }
        public int ItemID { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        /// <summary>
        /// A fresh line allows one unit and has none dispensed, so its RemainingQty starts at 1.
        /// </summary>
        public decimal AllowedQty { get; set; } = 1m;
        public decimal DispensedQty { get; set; } = 0m;
        /// <summary>
        /// Clamped at zero: AllowedQty 3 and DispensedQty 1 gives 2, while AllowedQty 3 and
        /// DispensedQty 5 gives 0 rather than -2. It is recomputed on every read, so it has no
        /// setter and follows changes to either quantity.
        /// </summary>
        public decimal RemainingQty => System.Math.Max(0m, AllowedQty - DispensedQty);
        public string DosageInstructions { get; set; } = string.Empty;
    }

    public class PharmacyPrescriptionDto
    {
        public long PrescriptionID { get; set; }
        public string PrescriptionNo { get; set; } = string.Empty;
        /// <summary>
        /// DateTime.Today is evaluated when each instance is built, so the default is the local
        /// date, with zero time of day, at construction.
        /// </summary>
        public System.DateTime PrescriptionDate { get; set; } = System.DateTime.Today;
        public int? DoctorID { get; set; }
        public string DoctorName { get; set; } = string.Empty;
        public int? PatientID { get; set; }
        public string PatientName { get; set; } = string.Empty;
        public string Diagnosis { get; set; } = string.Empty;
        public string AttachmentPath { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// IsDispensed starts false and the invoice link and time stay null, so a new prescription
        /// counts as not yet dispensed.
        /// </summary>
        public bool IsDispensed { get; set; } = false;
        public int? DispensedInvoiceID { get; set; }
        public System.DateTime? DispensedAt { get; set; }
        public int? CreatedByUserID { get; set; }
        /// <summary>
        /// Starts as an empty list so lines can be added at once; each line also carries its
        /// parent's PrescriptionID.
        /// </summary>
        public System.Collections.Generic.List<PharmacyPrescriptionItemDto> Items { get; set; } = new System.Collections.Generic.List<PharmacyPrescriptionItemDto>();
    }

    public class PharmacyDispenseRecordDto
    {
        public long DispenseID { get; set; }
        public int InvoiceID { get; set; }
        /// <summary>
        /// Nullable, so a dispense record can exist without a linked prescription, while InvoiceID
        /// is always required.
        /// </summary>
        public long? PrescriptionID { get; set; }
        public string PrescriptionNo { get; set; } = string.Empty;
        public int? DoctorID { get; set; }
        public string DoctorName { get; set; } = string.Empty;
        public int? PatientID { get; set; }
        public string PatientName { get; set; } = string.Empty;
        public int? InsuranceCompanyID { get; set; }
        public string InsuranceCardNo { get; set; } = string.Empty;
        public decimal CoveragePercent { get; set; } = 0m;
        /// <summary>
        /// The insurer's and the patient's amounts are stored as given; nothing in this type
        /// derives them from CoveragePercent.
        /// </summary>
        public decimal InsuranceClaimAmount { get; set; } = 0m;
        public decimal PatientShareAmount { get; set; } = 0m;
        /// <summary>
        /// The override flag, the supervisor's user ID and the reason default to off, null and
        /// empty.
        /// </summary>
        public bool SupervisorOverride { get; set; } = false;
        public int? SupervisorUserID { get; set; }
        public string OverrideReason { get; set; } = string.Empty;
        /// <summary>
        /// Dispense records start as DRAFT, and ClaimID is nullable, so a record need not belong to
        /// a claim.
        /// </summary>
        public string ClaimStatus { get; set; } = "DRAFT";
        public long? ClaimID { get; set; }
        public System.DateTime CreatedAt { get; set; }
    }

    public class PharmacyInsuranceClaimDto
    {
        public long ClaimID { get; set; }
        public string ClaimRef { get; set; } = string.Empty;
        public int InsuranceCompanyID { get; set; }
        public string InsuranceCompanyName { get; set; } = string.Empty;
        public System.DateTime ClaimDate { get; set; } = System.DateTime.Today;
        public decimal TotalClaimAmount { get; set; } = 0m;
        /// <summary>
        /// Approved, rejected and contractual-discount amounts default to zero; nothing in this
        /// type makes them add up to TotalClaimAmount.
        /// </summary>
        public decimal ApprovedAmount { get; set; } = 0m;
        public decimal RejectedAmount { get; set; } = 0m;
        public decimal ContractualDiscountAmount { get; set; } = 0m;
        /// <summary>
        /// Claims start as OPEN, unlike dispense records, which start as DRAFT; RegHeadID and
        /// SettledAt stay null until set.
        /// </summary>
        public string ClaimStatus { get; set; } = "OPEN";
        public int? RegHeadID { get; set; }
        public System.DateTime? SettledAt { get; set; }
        public string Notes { get; set; } = string.Empty;
        public int? CreatedByUserID { get; set; }
    }

    public class PharmacyClaimSettlementCommand
    {
        public long ClaimID { get; set; }
        public System.DateTime SettlementDate { get; set; } = System.DateTime.Today;
        public decimal ApprovedAmount { get; set; } = 0m;
        public int BankAccountId { get; set; } = 0;
        public decimal RejectedAmount { get; set; } = 0m;
        public int PatientAccountId { get; set; } = 0;
        /// <summary>
        /// A command built without setting this chooses ContractualDiscount handling; the account
        /// IDs beside it default to 0 rather than null.
        /// </summary>
        public PharmacyRejectionHandling RejectionHandling { get; set; } = PharmacyRejectionHandling.ContractualDiscount;
        public int DiscountAccountId { get; set; } = 0;
        public string Notes { get; set; } = string.Empty;
        public int UserId { get; set; } = 0;
    }
}
