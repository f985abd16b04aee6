/*
 * Enforces prescription rules on pharmacy invoices and records their dispensing, always through
 * the caller's MySQL transaction. ValidateInvoicePrescription runs before posting. It either
 * accepts an audited supervisor override or requires an existing, non-cancelled, non-expired
 * prescription with enough remaining quantity, and it writes the resolved prescription ID and
 * number back onto the invoice. RecordInvoiceDispense adds invoice quantities to dispensed_qty,
 * marks the prescription filled when nothing remains, and rewrites the invoice's
 * pharmacy_invoice_context row. ReverseInvoiceDispense undoes this from that stored row and
 * invoice_items while reconciliation is still pending. All three use the item behavior resolver to
 * decide which lines need a prescription.
 */
global using DaqiqPharmacyEnforcementService = RalveDor.AppClasses.Pharmacy.MelroliaPharmacyEnforcementService;
using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Pharmacy
{
    using Invoice = global::RalveDor.Invoice;
    /// <summary>
    /// Holds no state. Every query and write uses the transaction passed in, so these changes
    /// commit or roll back together with the rest of that transaction.
    /// </summary>
    public static class MelroliaPharmacyEnforcementService
    {
        /// <summary>
        /// Blocks posting by throwing a user-facing InvalidOperationException. Needs a non-null
        /// transaction once a prescription-required line is found.
        /// </summary>
        public static void ValidateInvoicePrescription(Invoice inv, MySqlTransaction transaction)
        {
            // A null invoice, missing details or zero rows means there is nothing to check, so
            // posting proceeds.
            if (inv == null || inv.Dt_Details == null || inv.Dt_Details.Rows.Count == 0)
            {
                return;
            }

            var resolver = new InvoiceItemBehaviorResolverService();
            bool hasPrescriptionItem = false;
            string prescriptionItemName = string.Empty;

            // The first pass only decides whether any line needs a prescription. It stops at the
            // first match, so messages name that first item.
            foreach (DataRow row in inv.Dt_Details.Rows)
            {
                // Deleted rows are skipped because reading their fields throws
                // DeletedRowInaccessibleException.
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                int itemId = 0;
                // A missing ItemID column or a DBNull value leaves itemId at 0, and the next check
                // skips that line.
                if (row.Table.Columns.Contains("ItemID") && row["ItemID"] != DBNull.Value)
                {
                    itemId = Convert.ToInt32(row["ItemID"]);
                }

                if (itemId <= 0)
                {
                    continue;
                }

                // Lines with no resolved behavior are treated as not needing a prescription.
                ResolvedInvoiceItemBehavior behavior = resolver.Resolve(itemId);
                if (behavior != null && behavior.PrescriptionRequired)
                {
                    hasPrescriptionItem = true;
                    prescriptionItemName = behavior.ItemName;
                    break;
                }
            }

            // Invoices without any prescription-required line skip the policy read and all later
            // checks.
            if (!hasPrescriptionItem)
            {
                return;
            }

            // The mode stays enforce when the settings read fails or returns null, DBNull or
            // blank, because the empty catch swallows any error from the read.
            string pharmacyPolicyMode = "enforce";
            try
            {
                using (MySqlCommand policyCommand = new MySqlCommand(@"
                    SELECT COALESCE(pharmacy_policy_mode, 'enforce')
                    FROM system_settings
                    WHERE settings_id = 1
                    LIMIT 1;", transaction.Connection, transaction))
                {
                    object policyValue = policyCommand.ExecuteScalar();
                    if (policyValue != null && !Convert.IsDBNull(policyValue) && !string.IsNullOrWhiteSpace(policyValue.ToString()))
                    {
                        pharmacyPolicyMode = policyValue.ToString().Trim();
                    }
                }
            }
            catch
            {
            }

            // The override path skips every prescription and quantity check after writing an audit
            // entry. It is refused only in strict_remote mode, compared case-insensitively.
            if (inv.PharmacySupervisorOverride)
            {
                if (string.Equals(pharmacyPolicyMode, "strict_remote", StringComparison.OrdinalIgnoreCase))
                {
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("The item '" + prescriptionItemName + "' requires a linked prescription in this pharmacy policy mode. Supervisor override is disabled."));
                }

                // An override needs both a positive supervisor user ID and a non-blank reason.
                if (inv.PharmacySupervisorUserID <= 0 || string.IsNullOrWhiteSpace(inv.PharmacyOverrideReason))
                {
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("Prescription override requires a supervisor user and a written reason."));
                }

                // The audit entry needs a fiscal year, so a zero or negative FiscalYearID falls
                // back to 1.
                int overrideFiscalYearId = inv.FiscalYearID > 0 ? inv.FiscalYearID : 1;
                AuditTrailService auditTrailService = new AuditTrailService(transaction.Connection, transaction);
                // The entity key falls back to the numeric InvoiceID when InvoiceCode is null. For
                // example, a null code with ID 57 logs "57".
                auditTrailService.Log("POST", "Prescription.Override", inv.InvoiceCode ?? inv.InvoiceID.ToString(), "Supervisor override allowed posting for pharmacy invoice " + inv.InvoiceCode + " by UserID " + inv.PharmacySupervisorUserID + ". Reason: " + inv.PharmacyOverrideReason.Trim() + ".", inv.PharmacySupervisorUserID, overrideFiscalYearId, null);
                return;
            }

            // Without an override, the invoice must name a prescription by ID or by number. When
            // both are set, the ID is used for the lookup.
            long prescriptionId = inv.PharmacyPrescriptionID;
            string prescriptionNo = (inv.PharmacyPrescriptionNo ?? string.Empty).Trim();
            if (prescriptionId <= 0 && string.IsNullOrWhiteSpace(prescriptionNo))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("The item '" + prescriptionItemName + "' requires a linked prescription."));
            }

            DataTable prescriptionTable = new DataTable();
            // The query is chosen by which identifier is present: an ID above 0 selects by
            // prescription_id, otherwise the trimmed number is used.
            using (MySqlCommand command = new MySqlCommand(prescriptionId > 0
                ? @"SELECT prescription_id, prescription_no, patient_id, doctor_id, rx_status
                    FROM pharmacy_prescriptions
                    WHERE prescription_id = @PrescriptionID
                    LIMIT 1;"
                : @"SELECT prescription_id, prescription_no, patient_id, doctor_id, rx_status
                    FROM pharmacy_prescriptions
                    WHERE prescription_no = @PrescriptionNo
                    LIMIT 1;", transaction.Connection, transaction))
            {
                if (prescriptionId > 0)
                {
                    command.Parameters.AddWithValue("@PrescriptionID", prescriptionId);
                }
                else
                {
                    command.Parameters.AddWithValue("@PrescriptionNo", prescriptionNo);
                }

                using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
                {
                    adapter.Fill(prescriptionTable);
                }
            }

            if (prescriptionTable.Rows.Count == 0)
            {
                // The message shows the number the user typed when there is one, otherwise the ID.
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("The linked prescription " + (!string.IsNullOrWhiteSpace(prescriptionNo) ? prescriptionNo : prescriptionId.ToString()) + " was not found."));
            }

            // Both values are taken from the database row, so later queries and the written-back
            // invoice fields match the stored prescription even if the caller supplied only one.
            prescriptionId = Convert.ToInt64(prescriptionTable.Rows[0]["prescription_id"]);
            prescriptionNo = prescriptionTable.Rows[0]["prescription_no"]?.ToString() ?? prescriptionNo;

            string rxStatus = (prescriptionTable.Rows[0]["rx_status"]?.ToString() ?? string.Empty).Trim();
            // Only cancelled and expired statuses block here, compared case-insensitively. Any
            // other status passes, and the remaining-quantity check decides.
            if (string.Equals(rxStatus, "cancelled", StringComparison.OrdinalIgnoreCase) || string.Equals(rxStatus, "expired", StringComparison.OrdinalIgnoreCase))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("The linked prescription " + prescriptionNo + " is " + rxStatus + " and cannot be dispensed."));
            }

            // The ID is written back so that RecordInvoiceDispense, which keys on
            // PharmacyPrescriptionID, updates this prescription even when only a number was
            // entered.
            inv.PharmacyPrescriptionID = prescriptionId;
            inv.PharmacyPrescriptionNo = prescriptionNo;
            // Quantities are summed per item across lines, so several lines of one item are
            // checked against the remaining quantity together.
            var requestedQtyByItem = new Dictionary<int, decimal>();

            foreach (DataRow row in inv.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                int itemId = row.Table.Columns.Contains("ItemID") && row["ItemID"] != DBNull.Value ? Convert.ToInt32(row["ItemID"]) : 0;
                if (itemId <= 0)
                {
                    continue;
                }

                ResolvedInvoiceItemBehavior behavior = resolver.Resolve(itemId);
                if (behavior == null || !behavior.PrescriptionRequired)
                {
                    continue;
                }

                // Example: prescribed 10, dispensed 4, and two lines of 3 and 4 for one item. The
                // first check sees 3 ≤ 6 and passes; the second sees 7 > 6 and throws.
                decimal quantity = Convert.ToDecimal(row["Quantity"]);
                decimal requestedQty;
                requestedQtyByItem.TryGetValue(itemId, out requestedQty);
                requestedQty += quantity;
                requestedQtyByItem[itemId] = requestedQty;
                DataTable prescriptionItemTable = new DataTable();
                using (MySqlCommand command = new MySqlCommand(@"
                    SELECT prescribed_qty, dispensed_qty
                    FROM pharmacy_prescription_items
                    WHERE prescription_id = @PrescriptionID
                      AND item_id = @ItemID
                    LIMIT 1;", transaction.Connection, transaction))
                {
                    command.Parameters.AddWithValue("@PrescriptionID", prescriptionId);
                    command.Parameters.AddWithValue("@ItemID", itemId);

                    using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(prescriptionItemTable);
                    }
                }

                // Every prescription-required line must exist as an item on the linked
                // prescription.
                if (prescriptionItemTable.Rows.Count == 0)
                {
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("Item '" + behavior.ItemName + "' is not part of prescription " + prescriptionNo + "."));
                }

                decimal prescribedQty = Convert.ToDecimal(prescriptionItemTable.Rows[0]["prescribed_qty"]);
                decimal dispensedQty = Convert.ToDecimal(prescriptionItemTable.Rows[0]["dispensed_qty"]);
                // The remainder is clamped at zero, so an item dispensed beyond its prescription
                // reports Remaining: 0 rather than a negative number.
                decimal remainingQty = Math.Max(0m, prescribedQty - dispensedQty);

                if (requestedQty > remainingQty)
                {
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(string.Format("Item '{0}' exceeds the remaining prescribed quantity. Entered: {1}, Remaining: {2}.", behavior.ItemName, requestedQty, remainingQty)));
                }
            }
        }

        /// <summary>
        /// Needs a saved invoice with InvoiceID above 0. It makes no quantity or status checks;
        /// those are in ValidateInvoicePrescription.
        /// </summary>
        public static void RecordInvoiceDispense(Invoice inv, MySqlTransaction transaction)
        {
            if (inv == null || inv.InvoiceID <= 0)
            {
                return;
            }

            // Any pharmacy field set on the invoice counts as pharmacy context. Otherwise the
            // details are scanned for a prescription-required item.
            bool hasPharmacyContext = inv.PharmacyPrescriptionID > 0
                || !string.IsNullOrWhiteSpace(inv.PharmacyPrescriptionNo)
                || inv.PharmacyDoctorID > 0
                || inv.PharmacyPatientID > 0
                || inv.PharmacyInsuranceCompanyID > 0
                || inv.PharmacySupervisorOverride;

            if (!hasPharmacyContext && inv.Dt_Details != null)
            {
                var resolver = new InvoiceItemBehaviorResolverService();
                foreach (DataRow row in inv.Dt_Details.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    int itemId = row.Table.Columns.Contains("ItemID") && row["ItemID"] != DBNull.Value ? Convert.ToInt32(row["ItemID"]) : 0;
                    if (itemId <= 0)
                    {
                        continue;
                    }

                    ResolvedInvoiceItemBehavior behavior = resolver.Resolve(itemId);
                    if (behavior != null && behavior.PrescriptionRequired)
                    {
                        hasPharmacyContext = true;
                        break;
                    }
                }
            }

            // Non-pharmacy invoices write nothing, and any existing context row for the invoice is
            // left untouched.
            if (!hasPharmacyContext)
            {
                return;
            }

            // Dispensed quantities change only when a prescription ID is known. An override or
            // insurance-only invoice still gets its context row below.
            if (inv.PharmacyPrescriptionID > 0 && inv.Dt_Details != null)
            {
                var resolver = new InvoiceItemBehaviorResolverService();
                foreach (DataRow row in inv.Dt_Details.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    int itemId = row.Table.Columns.Contains("ItemID") && row["ItemID"] != DBNull.Value ? Convert.ToInt32(row["ItemID"]) : 0;
                    if (itemId <= 0)
                    {
                        continue;
                    }

                    ResolvedInvoiceItemBehavior behavior = resolver.Resolve(itemId);
                    if (behavior == null || !behavior.PrescriptionRequired)
                    {
                        continue;
                    }

                    // Each line is added separately, so repeated lines of one item add up in
                    // dispensed_qty. An item that is not on the prescription matches no row and
                    // changes nothing.
                    decimal quantity = Convert.ToDecimal(row["Quantity"]);
                    using (MySqlCommand command = new MySqlCommand(@"
                        UPDATE pharmacy_prescription_items
                        SET dispensed_qty = dispensed_qty + @Quantity
                        WHERE prescription_id = @PrescriptionID
                          AND item_id = @ItemID;", transaction.Connection, transaction))
                    {
                        command.Parameters.AddWithValue("@Quantity", quantity);
                        command.Parameters.AddWithValue("@PrescriptionID", inv.PharmacyPrescriptionID);
                        command.Parameters.AddWithValue("@ItemID", itemId);
                        command.ExecuteNonQuery();
                    }
                }

                // The count covers the whole prescription, not just this invoice, so earlier
                // partial dispenses are taken into account.
                string completionCheckQuery = @"
                    SELECT COUNT(*)
                    FROM pharmacy_prescription_items
                    WHERE prescription_id = @PrescriptionID
                      AND dispensed_qty < prescribed_qty;";

                long incompleteCount = 1;
                using (MySqlCommand completionCommand = new MySqlCommand(completionCheckQuery, transaction.Connection, transaction))
                {
                    completionCommand.Parameters.AddWithValue("@PrescriptionID", inv.PharmacyPrescriptionID);
                    incompleteCount = Convert.ToInt64(completionCommand.ExecuteScalar());
                }

                // The prescription is marked filled only when no item is still below its
                // prescribed quantity, and filled_invoice_id records this invoice as the one that
                // completed it.
                if (incompleteCount == 0)
                {
                    using (MySqlCommand prescriptionUpdateCommand = new MySqlCommand(@"
                        UPDATE pharmacy_prescriptions
                        SET rx_status = 'filled',
                            filled_invoice_id = @InvoiceID
                        WHERE prescription_id = @PrescriptionID;", transaction.Connection, transaction))
                    {
                        prescriptionUpdateCommand.Parameters.AddWithValue("@InvoiceID", inv.InvoiceID);
                        prescriptionUpdateCommand.Parameters.AddWithValue("@PrescriptionID", inv.PharmacyPrescriptionID);
                        prescriptionUpdateCommand.ExecuteNonQuery();
                    }
                }
            }

            // Delete-then-insert replaces any earlier context row, so the invoice keeps a single
            // context row each time this runs.
            using (MySqlCommand deleteCommand = new MySqlCommand(@"
                DELETE FROM pharmacy_invoice_context
                WHERE invoice_id = @InvoiceID;", transaction.Connection, transaction))
            {
                deleteCommand.Parameters.AddWithValue("@InvoiceID", inv.InvoiceID);
                deleteCommand.ExecuteNonQuery();
            }

            using (MySqlCommand insertCommand = new MySqlCommand(@"
                INSERT INTO pharmacy_invoice_context (
                    invoice_id,
                    prescription_id,
                    prescription_no,
                    doctor_id,
                    doctor_name,
                    patient_id,
                    patient_name,
                    insurance_company_id,
                    insurance_card_no,
                    coverage_percent,
                    insurance_claim_amount,
                    patient_share_amount,
                    supervisor_override,
                    supervisor_user_id,
                    override_reason,
                    reconciliation_status
                ) VALUES (
                    @InvoiceID,
                    @PrescriptionID,
                    @PrescriptionNo,
                    @DoctorID,
                    @DoctorName,
                    @PatientID,
                    @PatientName,
                    @InsuranceCompanyID,
                    @InsuranceCardNo,
                    @CoveragePercent,
                    @InsuranceClaimAmount,
                    @PatientShareAmount,
                    @SupervisorOverride,
                    @SupervisorUserID,
                    @OverrideReason,
                    @ReconciliationStatus
                );", transaction.Connection, transaction))
            {
                insertCommand.Parameters.AddWithValue("@InvoiceID", inv.InvoiceID);
                // IDs of zero or less are stored as NULL, and null strings become DBNull, while
                // empty strings are stored as empty.
                insertCommand.Parameters.AddWithValue("@PrescriptionID", inv.PharmacyPrescriptionID > 0 ? inv.PharmacyPrescriptionID : (object)DBNull.Value);
                insertCommand.Parameters.AddWithValue("@PrescriptionNo", (object)inv.PharmacyPrescriptionNo ?? DBNull.Value);
                insertCommand.Parameters.AddWithValue("@DoctorID", inv.PharmacyDoctorID > 0 ? inv.PharmacyDoctorID : (object)DBNull.Value);
                insertCommand.Parameters.AddWithValue("@DoctorName", (object)inv.PharmacyDoctorName ?? DBNull.Value);
                insertCommand.Parameters.AddWithValue("@PatientID", inv.PharmacyPatientID > 0 ? inv.PharmacyPatientID : (object)DBNull.Value);
                insertCommand.Parameters.AddWithValue("@PatientName", (object)inv.PharmacyPatientName ?? DBNull.Value);
                insertCommand.Parameters.AddWithValue("@InsuranceCompanyID", inv.PharmacyInsuranceCompanyID > 0 ? inv.PharmacyInsuranceCompanyID : (object)DBNull.Value);
                insertCommand.Parameters.AddWithValue("@InsuranceCardNo", (object)inv.PharmacyInsuranceCardNo ?? DBNull.Value);
                // Coverage and amounts are stored exactly as the invoice holds them, with no
                // recalculation here.
                insertCommand.Parameters.AddWithValue("@CoveragePercent", inv.PharmacyCoveragePercent);
                insertCommand.Parameters.AddWithValue("@InsuranceClaimAmount", inv.PharmacyInsuranceClaimAmount);
                insertCommand.Parameters.AddWithValue("@PatientShareAmount", inv.PharmacyPatientShareAmount);
                insertCommand.Parameters.AddWithValue("@SupervisorOverride", inv.PharmacySupervisorOverride ? 1 : 0);
                insertCommand.Parameters.AddWithValue("@SupervisorUserID", inv.PharmacySupervisorUserID > 0 ? inv.PharmacySupervisorUserID : (object)DBNull.Value);
                insertCommand.Parameters.AddWithValue("@OverrideReason", (object)inv.PharmacyOverrideReason ?? DBNull.Value);
                // Every write resets reconciliation to pending, the only status under which
                // ReverseInvoiceDispense will proceed.
                insertCommand.Parameters.AddWithValue("@ReconciliationStatus", "pending");
                insertCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Works only from stored data: the context row supplies the prescription and invoice_items
        /// supplies quantities, so no in-memory invoice is needed. A null transaction or
        /// non-positive ID returns without doing anything.
        /// </summary>
        public static void ReverseInvoiceDispense(int invoiceId, MySqlTransaction transaction)
        {
            if (invoiceId <= 0 || transaction == null)
            {
                return;
            }

            DataTable contextTable = new DataTable();
            using (MySqlCommand command = new MySqlCommand(@"
                SELECT prescription_id, reconciliation_status
                FROM pharmacy_invoice_context
                WHERE invoice_id = @InvoiceID
                LIMIT 1;", transaction.Connection, transaction))
            {
                command.Parameters.AddWithValue("@InvoiceID", invoiceId);
                using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
                {
                    adapter.Fill(contextTable);
                }
            }

            // An invoice with no context row was never recorded as a pharmacy dispense, so there
            // is nothing to undo.
            if (contextTable.Rows.Count == 0)
            {
                return;
            }

            long prescriptionId = 0;
            // LIMIT 1 gives at most one row. A status other than pending aborts the reversal
            // before anything is changed.
            foreach (DataRow contextRow in contextTable.Rows)
            {
                // A DBNull status converts to an empty string and is treated like pending.
                string reconciliationStatus = (contextRow["reconciliation_status"]?.ToString() ?? "pending").Trim();
                if (!string.IsNullOrEmpty(reconciliationStatus) && !string.Equals(reconciliationStatus, "pending", StringComparison.OrdinalIgnoreCase))
                {
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("Pharmacy invoice cannot be reversed after insurance reconciliation has progressed beyond pending."));
                }

                if (prescriptionId <= 0 && contextRow["prescription_id"] != DBNull.Value)
                {
                    prescriptionId = Convert.ToInt64(contextRow["prescription_id"]);
                }
            }

            // Without a prescription ID, only the context row is removed.
            if (prescriptionId > 0)
            {
                DataTable invoiceItems = new DataTable();
                using (MySqlCommand command = new MySqlCommand(@"
                    SELECT item_id, quantity
                    FROM invoice_items
                    WHERE invoice_id = @InvoiceID;", transaction.Connection, transaction))
                {
                    command.Parameters.AddWithValue("@InvoiceID", invoiceId);
                    using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(invoiceItems);
                    }
                }

                var resolver = new InvoiceItemBehaviorResolverService();
                foreach (DataRow itemRow in invoiceItems.Rows)
                {
                    if (itemRow["item_id"] == DBNull.Value)
                    {
                        continue;
                    }

                    int itemId = Convert.ToInt32(itemRow["item_id"]);
                    if (itemId <= 0)
                    {
                        continue;
                    }

                    // Behavior is resolved again now, so the quantities returned are decided by
                    // each item's current prescription flag.
                    ResolvedInvoiceItemBehavior behavior = resolver.Resolve(itemId);
                    if (behavior == null || !behavior.PrescriptionRequired)
                    {
                        continue;
                    }

                    // Null, zero and negative quantities are skipped, so the update below never
                    // raises dispensed_qty.
                    decimal quantity = itemRow["quantity"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(itemRow["quantity"]);

                    if (quantity <= 0m)
                    {
                        continue;
                    }

                    // The subtraction is floored at 0. For example, dispensed 2 minus quantity 5
                    // gives 0, not -3.
                    using (MySqlCommand restockCommand = new MySqlCommand(@"
                        UPDATE pharmacy_prescription_items
                        SET dispensed_qty = CASE WHEN dispensed_qty - @Quantity > 0 THEN dispensed_qty - @Quantity ELSE 0 END
                        WHERE prescription_id = @PrescriptionID
                          AND item_id = @ItemID;", transaction.Connection, transaction))
                    {
                        restockCommand.Parameters.AddWithValue("@Quantity", quantity);
                        restockCommand.Parameters.AddWithValue("@PrescriptionID", prescriptionId);
                        restockCommand.Parameters.AddWithValue("@ItemID", itemId);
                        restockCommand.ExecuteNonQuery();
                    }
                }

                // Counts items that still have any dispensed quantity after the subtraction.
                long stillDispensed = 0;
                using (MySqlCommand filledCheck = new MySqlCommand(@"
                    SELECT COUNT(*)
                    FROM pharmacy_prescription_items
                    WHERE prescription_id = @PrescriptionID
                      AND dispensed_qty > 0;", transaction.Connection, transaction))
                {
                    filledCheck.Parameters.AddWithValue("@PrescriptionID", prescriptionId);
                    stillDispensed = Convert.ToInt64(filledCheck.ExecuteScalar());
                }

                // If anything is still dispensed, the status becomes partially_filled and
                // filled_invoice_id is cleared only when it points at this invoice. When nothing
                // remains dispensed, rx_status is left as it was.
                if (stillDispensed > 0)
                {
                    using (MySqlCommand rxUpdate = new MySqlCommand(@"
                        UPDATE pharmacy_prescriptions
                        SET rx_status = 'partially_filled',
                            filled_invoice_id = CASE WHEN filled_invoice_id = @InvoiceID THEN NULL ELSE filled_invoice_id END
                        WHERE prescription_id = @PrescriptionID;", transaction.Connection, transaction))
                    {
                        rxUpdate.Parameters.AddWithValue("@InvoiceID", invoiceId);
                        rxUpdate.Parameters.AddWithValue("@PrescriptionID", prescriptionId);
                        rxUpdate.ExecuteNonQuery();
                    }
                }
            }

            // The context row is removed last, so a repeated reversal of the same invoice finds no
            // row and returns without subtracting again.
            using (MySqlCommand deleteCommand = new MySqlCommand(@"
                DELETE FROM pharmacy_invoice_context
                WHERE invoice_id = @InvoiceID;", transaction.Connection, transaction))
            {
                deleteCommand.Parameters.AddWithValue("@InvoiceID", invoiceId);
                deleteCommand.ExecuteNonQuery();
            }

        }

    }
}
