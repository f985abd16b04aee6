namespace RalveDor.AppClasses.Pharmacy
{
    /// What a pharmacy does about the uncovered part of a prescription.
    public enum PharmacyRejectionHandling
    {
        /// The uncovered part is charged to the prescription's own patient.
        ChargePatient = 1,
        /// The uncovered part is absorbed by a contractual discount line on the invoice.
        ContractualDiscount = 2,
    }
}
