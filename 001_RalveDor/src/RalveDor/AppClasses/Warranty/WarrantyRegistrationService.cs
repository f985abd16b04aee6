using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppClasses.Items;

namespace RalveDor.AppClasses.Warranty
{
    public static partial class WarrantyRegistrationService
    {
        /// <summary>
        /// Advisory lock name used by NextSerialCodes for both acquire and release; every writer of
        /// certificate numbers has to use the same name for the numbering to be serialized.
        /// </summary>
        private const string CertificateLockName = "MELROLIA_WARRANTY_CERT";
        /// <summary>
        /// Seconds the lock request may wait; if the lock is not granted in that time
        /// NextSerialCodes throws instead of minting numbers.
        /// </summary>
        private const int CertificateLockTimeoutSeconds = 5;
        /// <summary>
        /// Remaining quantities at or below this count as zero in RegenerateForReturn, so decimal
        /// residue from dividing by a unit factor does not keep a fully returned registration
        /// alive.
        /// </summary>
        private static readonly decimal QtyTolerance = 0.0000001m;
        /// <summary>
        /// Guards HashWarned; the set is static and shared by every caller of GetCertificateData in
        /// the process.
        /// </summary>
        private static readonly object HashWarnedLock = new object();
        /// <summary>
        /// Terms text ids already logged by WarnHashMismatchOnce; entries are never removed, so
        /// each id is warned about at most once per process lifetime.
        /// </summary>
        private static readonly HashSet<int> HashWarned = new HashSet<int>();

        /// <summary>
        /// One current registration of the invoice as read by LoadInvoiceRegistrations;
        /// RegenerateForSale matches these against new plans and ComputeEffectiveTiming reads their
        /// status and start date.
        /// </summary>
        private sealed class ExistingRegistration
        {
            public long RegistrationID;
            public string CertificateNo;
            public long SerialID;
            public int ItemUnitID;
            public int Status;
            public DateTime? StartDate;
            /// <summary>
            /// Zero when the row has no terms text.
            /// </summary>
            public int TermsTextID;
        }

        /// <summary>
        /// A registration the current invoice lines call for, built before matching against
        /// existing rows.
        /// </summary>
        private sealed class PendingRegistration
        {
            /// <summary>
            /// "S" plus the serial id for serial rows, "U" plus the item unit id otherwise;
            /// RegenerateForSale builds the same format for existing rows, so the two must stay
            /// identical or every plan looks new.
            /// </summary>
            public string MatchKey;
            public WarrantyInvoiceLine Line;
            public ResolvedWarrantyPolicy Policy;
            public long SerialID;
            public string SerialNo;
            /// <summary>
            /// Always 1 for serial rows; the absolute line quantity for unit rows.
            /// </summary>
            public decimal Quantity;
            /// <summary>
            /// For serial rows, the line value divided by the line quantity; for unit rows, the
            /// whole absolute line total.
            /// </summary>
            public decimal SalesValueBC;
        }

        /// <summary>
        /// Called inside the invoice save/return transaction (same tx).
        /// </summary>
        public static WarrantySyncResult SyncForInvoice(MySqlTransaction tx,
            WarrantyInvoiceContext context, IEnumerable<WarrantyInvoiceLine> lines)
        {
            // Returned on every path, including early exits and caught failures, so callers always
            // get a result object.
            WarrantySyncResult result = new WarrantySyncResult();

            // Throws rather than opening its own connection, because every write here must commit
            // or roll back with the invoice.
            if (tx == null || tx.Connection == null)
            {
                throw new InvalidOperationException(
                    "WarrantyRegistrationService.SyncForInvoice requires the invoice transaction.");
            }

            // No context or an invoice without an id yet: nothing to sync, empty result.
            if (context == null || context.InvoiceID <= 0)
            {
                return result;
            }

            if (!WarrantyPolicyService.IsEnabled())
            {
                return result;
            }

            // Runs the statement in StampFlashbackSavepoint; savepointOpen is true only if it ran
            // without throwing, and it decides whether the release or rollback statement is run
            // later.
            bool savepointOpen = TryFlashback(tx, StampFlashbackSavepoint);
            try
            {
                // Null line collections count as empty; null lines and lines without an item unit
                // id are dropped before any branch sees them.
                List<WarrantyInvoiceLine> physical = (lines ?? Enumerable.Empty<WarrantyInvoiceLine>())
                    .Where(delegate(WarrantyInvoiceLine l) { return l != null && l.ItemUnitID > 0; })
                    .ToList();

                // A sale return is checked before IsSale; any other invoice type only triggers
                // cleanup when an existing invoice is being edited, and a new invoice of such a
                // type writes nothing.
                if (context.InvoiceType == InvoiceTypePolicy.SaleReturn)
                {
                    RegenerateForReturn(tx, context, physical, result);
                }
                else if (MelroliaInvoiceKinds.IsSale(context.InvoiceType))
                {
                    RegenerateForSale(tx, context, physical, result);
                }
                else if (context.IsUpdate)
                {
                    // No warranty semantics for this invoice type — make sure no stale rows remain.
                    result.Removed += VoidByInvoice(tx, context.InvoiceID);
                }

                // The release statement runs only after all writes of this call succeeded.
                if (savepointOpen)
                {
                    TryFlashback(tx, StampFlashbackRelease);
                }
            }
            catch (Exception ex)
            {
                // Deadlock and lock-wait errors skip the rollback statement and leave the method,
                // so the whole invoice transaction fails and can be retried as a unit.
                if (IsDeadlockException(ex))
                {
                    throw; // let the invoice transaction roll back and the UI retry notice show
                }

                // When no savepoint was opened, nothing is undone here and the method still falls
                // through to the warning path below.
                if (savepointOpen && !TryFlashback(tx, StampFlashbackRollback))
                {
                    throw; // abort the whole invoice; never half-stamped
                }

                // Counters are reset because the rolled-back writes they counted no longer exist.
                result.Created = 0;
                result.Updated = 0;
                result.Removed = 0;
                result.Voided = 0;
                result.Restored = 0;

                // LogTxError returns an empty code for missing-schema errors or when logging
                // itself fails; BuildWarrantyWarning then picks the message text accordingly.
                string code = LogTxError(ex, "WarrantyRegistrationService.SyncForInvoice/batch");
                result.Warn(BuildWarrantyWarning(ex, code));
            }

            return result;
        }

        /// <summary>
        /// Before an invoice is deleted (same tx): drops the staged terms of its certificates and,
        /// for a sales return, re-applies the returns that remain.
        /// </summary>
        public static void OnInvoiceDeleting(MySqlTransaction tx, int invoiceId, int userId)
        {
            // Unlike SyncForInvoice, a missing transaction or invoice id is a silent no-op here.
            if (tx == null || tx.Connection == null || invoiceId <= 0)
            {
                return;
            }

            if (!WarrantyPolicyService.IsEnabled())
            {
                return;
            }

            try
            {
                // Staged terms are dropped for every invoice type, before the type is even known.
                InvalidateTermsSnapshots(tx, invoiceId, LoadCertificateTermIds(tx, invoiceId));

                // GetInvoiceType returns -1 when the invoice row is missing, which is treated as
                // not a return.
                if (GetInvoiceType(tx, invoiceId) != InvoiceTypePolicy.SaleReturn)
                {
                    return;
                }

                // No lines are passed on delete, so the returned sale detail ids are read back
                // from the stored return lines.
                List<int> inflowDetailIds = ReadInventoryReturn(tx, invoiceId);
                // Serial ids recorded for this invoice, read through MelroliaSerialService with 1
                // as its third argument.
                List<long> inflowSerialIds = RalveDor.AppClasses.Items.MelroliaSerialService
                    .ReadInvoiceSerialIds(tx, invoiceId, 1);
                // Counts from this pass are discarded; deletion reports nothing back to the
                // caller.
                WarrantySyncResult deleteResult = new WarrantySyncResult();
                // The deleted invoice is passed as the excluded return, so its own returned
                // quantities drop out of the totals and registrations it voided get quantity back;
                // as returnInvoiceId it also selects rows whose SaleInvoiceID is this invoice.
                RegenerateForReturn(tx, inflowDetailIds, inflowSerialIds, invoiceId, invoiceId, deleteResult);
            }
            catch (Exception ex)
            {
                // Other failures are logged and swallowed so the invoice deletion itself goes
                // ahead.
                if (IsDeadlockException(ex))
                {
                    throw;
                }
                LogTxError(ex, "WarrantyRegistrationService.OnInvoiceDeleting");
            }
        }

        private static void RegenerateForSale(MySqlTransaction tx, WarrantyInvoiceContext context,
            List<WarrantyInvoiceLine> lines, WarrantySyncResult result)
        {
            // PreloadUnits receives every unit id before the per-line Resolve calls in the loop
            // below.
            WarrantyPolicyService.PreloadUnits(lines.Select(delegate(WarrantyInvoiceLine l) { return l.ItemUnitID; }));

            List<PendingRegistration> planned = new List<PendingRegistration>();

            foreach (WarrantyInvoiceLine line in lines)
            {
                // Absolute value, so a negative line quantity plans the same registration as a
                // positive one; zero-quantity lines are skipped.
                decimal qty = Math.Abs(line.Quantity);
                if (qty <= 0m)
                {
                    continue;
                }

                // Per-line overrides of policy and months are passed through; a null result means
                // the unit has no warranty and the line is skipped.
                ResolvedWarrantyPolicy policy = WarrantyPolicyService.Resolve(line.ItemUnitID,
                    line.PolicyOverrideID, line.MonthsOverride);

                if (policy == null)
                {
                    continue;
                }

                // A service policy only adds a warning; the line still gets a registration below.
                if (policy.WarrantyType == WarrantyTypeKind.Service)
                {
                    result.Warn("الصنف يخضع لسياسة خدمية «" + policy.PolicyName + "» — يلزم شهادة خدمية يدوية؛ الشهادة التلقائية للضماناتات المنتجة فقط.");
                }

                decimal salesValue = Math.Abs(line.LineTotalBC);

                // Lines that carry serials get one registration per serial with quantity 1 and
                // never also a unit registration.
                if (line.Serials.Count > 0)
                {
                    // Value is split by line quantity, not by serial count. Example: quantity 3
                    // and total 900 give 300 per serial, even if only two serials are listed.
                    decimal per = qty > 0m ? salesValue / qty : salesValue;
                    foreach (WarrantySerialRef serial in line.Serials)
                    {
                        // Null serials or ones without an id are skipped without a warning.
                        if (serial == null || serial.SerialID <= 0)
                        {
                            continue;
                        }

                        planned.Add(new PendingRegistration
                        {
                            MatchKey = "S" + serial.SerialID.ToString(CultureInfo.InvariantCulture),
                            Line = line,
                            Policy = policy,
                            SerialID = serial.SerialID,
                            SerialNo = serial.SerialNo,
                            Quantity = 1m,
                            SalesValueBC = per
                        });
                    }
                    continue;
                }

                // A policy that requires serials, on a line with none, yields a warning and no
                // registration.
                if (policy.RequireSerial)
                {
                    result.Warn("الصنف يتطلب تتبع سيريال بحسب السياسة «" + policy.PolicyName + "» — لم يُسجّل له بند ضمان.");
                    continue;
                }

                // Unit-level registration holding the whole line quantity and value.
                planned.Add(new PendingRegistration
                {
                    MatchKey = "U" + line.ItemUnitID.ToString(CultureInfo.InvariantCulture),
                    Line = line,
                    Policy = policy,
                    SerialID = 0,
                    SerialNo = null,
                    Quantity = qty,
                    SalesValueBC = salesValue
                });
            }

            // Current registrations of the invoice, read through SqlSelectInvoiceRegsForUpdate
            // inside the same transaction.
            List<ExistingRegistration> existing = LoadInvoiceRegistrations(tx, context.InvoiceID);

            // Nothing planned and nothing stored: no writes, and no certificate numbers are drawn.
            if (planned.Count == 0 && existing.Count == 0)
            {
                return;
            }

            // A queue per key lets several stored rows share one key, for example two lines of the
            // same unit; they are handed out in load order. Keys compare ordinally.
            Dictionary<string, Queue<ExistingRegistration>> byKey = new Dictionary<string, Queue<ExistingRegistration>>(StringComparer.Ordinal);
            foreach (ExistingRegistration reg in existing)
            {
                // Same key format as PendingRegistration.MatchKey.
                string key = reg.SerialID > 0
                    ? "S" + reg.SerialID.ToString(CultureInfo.InvariantCulture)
                    : "U" + reg.ItemUnitID.ToString(CultureInfo.InvariantCulture);

                Queue<ExistingRegistration> queue;
                if (!byKey.TryGetValue(key, out queue))
                {
                    byKey[key] = queue = new Queue<ExistingRegistration>();
                }
                queue.Enqueue(reg);
            }

            // Matching is greedy in plan order. Example: two stored "U17" rows and three planned
            // "U17" lines; the first two plans reuse the stored rows and the third needs a new
            // certificate number.
            Dictionary<PendingRegistration, ExistingRegistration> matches = new Dictionary<PendingRegistration, ExistingRegistration>();
            foreach (PendingRegistration plan in planned)
            {
                Queue<ExistingRegistration> queue;
                if (byKey.TryGetValue(plan.MatchKey, out queue) && queue.Count > 0)
                {
                    matches[plan] = queue.Dequeue();
                }
            }

            // Only unmatched plans need numbers, so the advisory lock in NextSerialCodes is taken
            // only when at least one row will be inserted.
            int newNeeded = planned.Count - matches.Count;
            List<string> newCodes = newNeeded > 0 ? NextSerialCodes(tx, newNeeded) : new List<string>();
            // Advanced once per insert in the same plan order used for matching, so it never
            // passes newNeeded.
            int codeIndex = 0;

            // Maps terms template id to terms text id for this call, so each template is resolved
            // at most once per invoice.
            Dictionary<int, int> termsCache = new Dictionary<int, int>();

            // Existing registrations keep their id and certificate number.
            foreach (PendingRegistration plan in planned)
            {
                ExistingRegistration match;
                matches.TryGetValue(plan, out match);

                DateTime? startDate;
                int status;
                // A matched row may keep its stored start date and status; see
                // ComputeEffectiveTiming.
                ComputeEffectiveTiming(plan.Policy, context, match, out startDate, out status);

                int months = plan.Policy.Months;
                // End dates are null while the start is unknown, so pending installation rows
                // carry no dates; parts and labor ends are set only when the policy defines those
                // months.
                DateTime? endDate = startDate.HasValue
                    ? (DateTime?)WarrantyPolicyService.AddWarrantyMonths(startDate.Value, months) : null;
                DateTime? partsEnd = (startDate.HasValue && plan.Policy.PartsMonths.HasValue)
                    ? (DateTime?)WarrantyPolicyService.AddWarrantyMonths(startDate.Value, plan.Policy.PartsMonths.Value) : null;
                DateTime? laborEnd = (startDate.HasValue && plan.Policy.LaborMonths.HasValue)
                    ? (DateTime?)WarrantyPolicyService.AddWarrantyMonths(startDate.Value, plan.Policy.LaborMonths.Value) : null;

                // Zero means no terms text and is written as NULL.
                int termsId = ResolveTermsSnapshotId(tx, plan.Policy.TermsTemplateID, context.UserID, termsCache);

                // One parameter list serves both the update and the insert; ?rid or ?code is
                // appended afterwards. Line number, serial, customer id, terms and user are
                // written as NULL when not positive or blank.
                List<MySqlParameter> ps = new List<MySqlParameter>
                {
                    new MySqlParameter("?pid", MySqlDbType.Int32) { Value = plan.Policy.PolicyID },
                    new MySqlParameter("?iid", MySqlDbType.Int32) { Value = context.InvoiceID },
                    new MySqlParameter("?did", MySqlDbType.Int32) { Value = plan.Line.InvoiceDetailID },
                    new MySqlParameter("?ln", MySqlDbType.Int32) { Value = plan.Line.LineNo > 0 ? (object)plan.Line.LineNo : DBNull.Value },
                    new MySqlParameter("?iunit", MySqlDbType.Int32) { Value = plan.Line.ItemUnitID },
                    new MySqlParameter("?sid", MySqlDbType.Int64) { Value = plan.SerialID > 0 ? (object)plan.SerialID : DBNull.Value },
                    new MySqlParameter("?serial", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(plan.SerialNo) ? (object)DBNull.Value : plan.SerialNo },
                    new MySqlParameter("?qty", MySqlDbType.Decimal) { Value = plan.Quantity },
                    new MySqlParameter("?cust", MySqlDbType.Int32) { Value = context.CustomerAccID > 0 ? (object)context.CustomerAccID : DBNull.Value },
                    new MySqlParameter("?cn", MySqlDbType.VarChar) { Value = Truncate(context.CustomerName, 150) },
                    new MySqlParameter("?cp", MySqlDbType.VarChar) { Value = Truncate(context.CustomerPhone, 40) },
                    new MySqlParameter("?mon", MySqlDbType.Int32) { Value = months },
                    new MySqlParameter("?pmon", MySqlDbType.Int32) { Value = plan.Policy.PartsMonths.HasValue ? (object)plan.Policy.PartsMonths.Value : DBNull.Value },
                    new MySqlParameter("?lmon", MySqlDbType.Int32) { Value = plan.Policy.LaborMonths.HasValue ? (object)plan.Policy.LaborMonths.Value : DBNull.Value },
                    new MySqlParameter("?sd", MySqlDbType.Date) { Value = startDate.HasValue ? (object)startDate.Value : DBNull.Value },
                    new MySqlParameter("?ed", MySqlDbType.Date) { Value = endDate.HasValue ? (object)endDate.Value : DBNull.Value },
                    new MySqlParameter("?ped", MySqlDbType.Date) { Value = partsEnd.HasValue ? (object)partsEnd.Value : DBNull.Value },
                    new MySqlParameter("?led", MySqlDbType.Date) { Value = laborEnd.HasValue ? (object)laborEnd.Value : DBNull.Value },
                    new MySqlParameter("?status", MySqlDbType.Int16) { Value = status },
                    new MySqlParameter("?value", MySqlDbType.Decimal) { Value = plan.SalesValueBC },
                    new MySqlParameter("?termsId", MySqlDbType.Int32) { Value = termsId > 0 ? (object)termsId : DBNull.Value },
                    new MySqlParameter("?user", MySqlDbType.Int32) { Value = context.UserID > 0 ? (object)context.UserID : DBNull.Value }
                };

                // An update does not pass ?code, so a reused row keeps its certificate number.
                if (match != null)
                {
                    ps.Add(new MySqlParameter("?rid", MySqlDbType.Int64) { Value = match.RegistrationID });
                    ExecuteNonQuery(tx, SqlRegistrationUpdate, ps);
                    result.Updated++;
                }
                else
                {
                    // Unmatched plans take the next freshly minted number.
                    ps.Add(new MySqlParameter("?code", MySqlDbType.VarChar) { Value = newCodes[codeIndex++] });
                    ExecuteNonQuery(tx, SqlRegistrationInsert, ps);
                    result.Created++;
                }

                // Mirror the warranty on the serial itself.
                if (plan.SerialID > 0)
                {
                    // The serial is stamped with the same months and start date, which is null for
                    // a pending installation.
                    MelroliaSerialService.StampWarranty(tx, plan.SerialID, months, startDate);
                }
            }

            // Stored rows left in the queues had no planned counterpart on the edited invoice;
            // each is voided through SqlRegistrationVoidNoCert and counted as Removed.
            foreach (Queue<ExistingRegistration> queue in byKey.Values)
            {
                while (queue.Count > 0)
                {
                    ExistingRegistration reg = queue.Dequeue();
                    ExecuteNonQuery(tx, SqlRegistrationVoidNoCert,
                        new List<MySqlParameter>
                        {
                            new MySqlParameter("?rid", MySqlDbType.Int64) { Value = reg.RegistrationID }
                        });
                    result.Removed++;
                }
            }

            // After rewriting, staged terms for the terms text ids the previous rows carried are
            // dropped through InvalidateTermsSnapshots.
            if (existing.Count > 0)
            {
                InvalidateTermsSnapshots(tx, context.InvoiceID, existing
                    .Where(delegate(ExistingRegistration e) { return e.TermsTextID > 0; })
                    .Select(delegate(ExistingRegistration e) { return e.TermsTextID; }).Distinct().ToList());
            }
        }

        /// <summary>
        /// Decides start date and status for one planned row. Void or expired matches keep both;
        /// installation-triggered policies keep a known start as Active or stay Pending with no
        /// start; all other policies start on the invoice date as Active.
        /// </summary>
        private static void ComputeEffectiveTiming(ResolvedWarrantyPolicy policy,
            WarrantyInvoiceContext context, ExistingRegistration match, out DateTime? startDate, out int status)
        {
            // Editing the sale never revives a voided or expired registration.
            if (match != null && (match.Status == (int)WarrantyRegistrationStatus.Void
                || match.Status == (int)WarrantyRegistrationStatus.Expired))
            {
                // Voided or expired registrations keep their start date and state.
                startDate = match.StartDate;
                status = match.Status;
                return;
            }

            // Installation-triggered warranties have no start until one is declared, for example
            // through Activate.
            if (policy.StartTrigger == WarrantyStartTrigger.Installation)
            {
                if (match != null && match.StartDate.HasValue)
                {
                    // Declared installation date survives edits.
                    startDate = match.StartDate;
                    status = (int)WarrantyRegistrationStatus.Active;
                    return;
                }

                startDate = null;
                status = (int)WarrantyRegistrationStatus.Pending;
                return;
            }

            // Time of day is dropped. The start is re-derived on every save, so changing the
            // invoice date moves the start of invoice-triggered rows.
            startDate = context.InvoiceDate.Date;
            status = (int)WarrantyRegistrationStatus.Active;
        }

        private static void RegenerateForReturn(MySqlTransaction tx, WarrantyInvoiceContext context,
            List<WarrantyInvoiceLine> lines, WarrantySyncResult result)
        {
            // Origin detail ids are the sale lines being returned; duplicates are removed before
            // they go into an IN list.
            List<int> inflowDetailIds = lines
                .Where(delegate(WarrantyInvoiceLine l) { return l.OriginDetailID > 0; })
                .Select(delegate(WarrantyInvoiceLine l) { return l.OriginDetailID; })
                .Distinct().ToList();

            // Serial ids from every returned line, deduplicated.
            List<long> inflowSerialIds = lines
                .SelectMany(delegate(WarrantyInvoiceLine l) { return l.Serials; })
                .Where(delegate(WarrantySerialRef s) { return s != null && s.SerialID > 0; })
                .Select(delegate(WarrantySerialRef s) { return s.SerialID; })
                .Distinct().ToList();

            // A line with quantity but neither an origin detail nor serials adds nothing to the
            // lookups, so only a warning is raised for it.
            if (lines.Any(delegate(WarrantyInvoiceLine l)
                {
                    return l.OriginDetailID <= 0
                        && l.Serials.Count == 0
                        && Math.Abs(l.Quantity) > 0m;
                }))
            {
                result.Warn("مرتجع بنود بدون مرجع فاتورة البيع — الضمان يؤخذ من المراجع المسجلة على البند (يُخصم منها الكمية المسترجعة).");
            }

            // Passes 0 as the excluded return, so no return invoice is left out of the returned
            // totals; the current invoice id selects registrations whose SaleInvoiceID is this
            // invoice.
            RegenerateForReturn(tx, inflowDetailIds, inflowSerialIds, 0, context.InvoiceID, result);
        }

        /// <summary>
        /// Re-applies returns to the registrations of the returned lines and serials: fully
        /// returned ones are voided, the rest get their remaining quantity and are restored.
        /// </summary>
        private static void RegenerateForReturn(MySqlTransaction tx, List<int> inflowDetailIds,
            List<long> inflowSerialIds, int excludeReturnInvoiceId, int returnInvoiceId,
            WarrantySyncResult result)
        {
            // Conditions are OR'ed; their values are integers formatted with the invariant culture
            // and spliced into the SQL text.
            List<string> predicates = new List<string>();
            if (inflowDetailIds != null && inflowDetailIds.Count > 0)
            {
                predicates.Add("r." + SrcDetailColumn + " IN (" + JoinInts(inflowDetailIds) + ")");
            }
            if (inflowSerialIds != null && inflowSerialIds.Count > 0)
            {
                predicates.Add("r.SerialID IN (" + JoinLongs(inflowSerialIds) + ")");
            }
            if (returnInvoiceId > 0)
            {
                predicates.Add("r.SaleInvoiceID = " + returnInvoiceId.ToString(CultureInfo.InvariantCulture));
            }

            // No detail, serial or invoice to look for: nothing is touched.
            if (predicates.Count == 0)
            {
                return;
            }

            // Only active rows with no VoidedAt whose CreatedFrom equals TerminologyCreatedFrom
            // are considered.
            string sql =
                "SELECT r.RegistrationID, r.CertificateNo, r.SaleInvoiceID, r.SaleDetailID, r.SerialID, r.Status, r.WarrantyMonths, r.StartDate"
                + " FROM tbl_WarrantyRegistrations r"
                + " WHERE r.IsActive=1 AND r.VoidedAt IS NULL AND r.CreatedFrom='" + TerminologyCreatedFrom + "'"
                + " AND (" + string.Join(" OR ", predicates.ToArray()) + ")";

            DataTable rows = SelectTable(tx, sql, null);

            foreach (DataRow row in rows.Rows)
            {
                long regId = WarrantyPolicyService.ToLong(row["RegistrationID"]);
                long serialId = WarrantyPolicyService.ToLong(row["SerialID"]);
                int detail = WarrantyPolicyService.ToInt(row["SaleDetailID"]);
                int months = WarrantyPolicyService.ToInt(row["WarrantyMonths"]);
                DateTime? startDate = WarrantyPolicyService.ToNullableDateTime(row["StartDate"]);
                int status = WarrantyPolicyService.ToInt(row["Status"]);

                decimal remainingQty;
                int returnedBy;
                // A serial counts as 1 remaining unless some return invoice other than the
                // excluded one took it back.
                if (serialId > 0)
                {
                    returnedBy = FindSerialReturnInvoice(tx, serialId, excludeReturnInvoiceId);
                    remainingQty = returnedBy > 0 ? 0m : 1m;
                }
                else
                {
                    // Unit rows use sold quantity minus returns of their sale detail; returnedBy
                    // receives the returning invoice id when one is found.
                    remainingQty = ResolveWarrantyNetQuantity(tx, detail, excludeReturnInvoiceId, out returnedBy);
                }

                bool zero = remainingQty <= QtyTolerance;
                // Example: 5 sold, 2 returned elsewhere leaves 3, so the row becomes Active if it
                // has a start date or Pending if not; 5 returned leaves 0 and the row becomes
                // Void.
                int newStatus = zero
                    ? (int)WarrantyRegistrationStatus.Void
                    : startDate.HasValue
                        ? (int)WarrantyRegistrationStatus.Active
                        : (int)WarrantyRegistrationStatus.Pending;

                // Expired registrations are left exactly as they are.
                if (status != (int)WarrantyRegistrationStatus.Expired)
                {
                    // The returning invoice id is stored only when the row is voided and that id
                    // is known; otherwise NULL.
                    ExecuteNonQuery(tx, SqlRegistrationVoidByReturn,
                        new List<MySqlParameter>
                        {
                            new MySqlParameter("?qty", MySqlDbType.Decimal) { Value = zero ? 0m : remainingQty },
                            new MySqlParameter("?status", MySqlDbType.Int16) { Value = newStatus },
                            new MySqlParameter("?up", MySqlDbType.Int32) { Value = zero && returnedBy > 0 ? (object)returnedBy : DBNull.Value },
                            new MySqlParameter("?rid", MySqlDbType.Int64) { Value = regId }
                        });

                    // Voided counts only rows turned void now; Restored counts only void rows that
                    // regained quantity. Rows that stay void or stay live are counted in neither.
                    if (zero && status != (int)WarrantyRegistrationStatus.Void)
                    {
                        result.Voided++;
                    }
                    else if (!zero && status == (int)WarrantyRegistrationStatus.Void)
                    {
                        result.Restored++;
                    }

                    // A live, started serial registration is re-stamped on the serial so the
                    // serial mirrors the registration again.
                    if (serialId > 0 && !zero && startDate.HasValue)
                    {
                        MelroliaSerialService.StampWarranty(tx, serialId, months, startDate);
                    }
                }
            }
        }

        /// <summary>
        /// Quantity of a sold line still under warranty: sold quantity (in base units) minus what
        /// return invoices other than the excluded one took back.
        /// </summary>
        private static decimal ResolveWarrantyNetQuantity(MySqlTransaction tx, int saleDetailId,
            int excludeReturnInvoiceId, out int returnInvoiceId)
        {
            returnInvoiceId = 0;
            // No sale detail to measure means nothing remains, so the caller voids the row.
            if (saleDetailId <= 0)
            {
                return 0m;
            }

            DataTable sold = SelectTable(tx, SqlSaleDetailSoldQty,
                new List<MySqlParameter>
                {
                    new MySqlParameter("?detail", MySqlDbType.Int32) { Value = saleDetailId }
                });

            // A missing sale line also yields zero remaining.
            if (sold.Rows.Count == 0)
            {
                return 0m;
            }

            decimal qtySold = WarrantyPolicyService.ToDecimal(sold.Rows[0]["qty"]);
            // Unit factor of the sale line; zero, negative or unreadable factors count as 1.
            decimal factor = WarrantyPolicyService.ToDecimal(sold.Rows[0][UnitFactorColumn]);
            if (factor <= 0m)
            {
                factor = 1m;
            }

            // The fixed value 3 is passed as the invoice type parameter, together with the return
            // invoice to leave out.
            DataTable own = SelectTable(tx, SqlSaleDetailReturnedExcludingInvoice,
                new List<MySqlParameter>
                {
                    new MySqlParameter("?detail", MySqlDbType.Int32) { Value = saleDetailId },
                    new MySqlParameter(InvoiceTypeParam, MySqlDbType.Int32) { Value = 3 },
                    new MySqlParameter("?return", MySqlDbType.Int32) { Value = excludeReturnInvoiceId }
                });

            // Treated as base units: it is subtracted from sold quantity times factor below.
            decimal qtyReturned = own.Rows.Count > 0 ? WarrantyPolicyService.ToDecimal(own.Rows[0]["returned"]) : 0m;
            // Read from the same row as the returned total; zero when no row came back.
            returnInvoiceId = own.Rows.Count > 0 ? WarrantyPolicyService.ToInt(own.Rows[0][ReturnInvoiceColumn]) : 0;

            // Example: 2 sold at factor 12 is 24 base units; 6 returned leaves 18, which the
            // division below turns into 1.5 sale units.
            decimal net = Math.Abs(qtySold) * factor - qtyReturned;
            if (net <= 0m)
            {
                return 0m;
            }
            return net / factor;
        }

        /// <summary>Return invoice (other than the excluded one) that took the serial back, or 0.</summary>
        private static int FindSerialReturnInvoice(MySqlTransaction tx, long serialId,
            int excludeReturnInvoiceId)
        {
            // Uses the same fixed invoice type value 3 and excluded invoice as
            // ResolveWarrantyNetQuantity.
            DataTable table = SelectTable(tx, SqlSerialReturnInvoice,
                new List<MySqlParameter>
                {
                    new MySqlParameter("?sd", MySqlDbType.Int64) { Value = serialId },
                    new MySqlParameter(InvoiceTypeParam, MySqlDbType.Int32) { Value = 3 },
                    new MySqlParameter("?return", MySqlDbType.Int32) { Value = excludeReturnInvoiceId }
                });

            if (table.Rows.Count <= 0)
            {
                return 0;
            }

            // The returning invoice id is read from the SaleInvoiceID column of the first row.
            return WarrantyPolicyService.ToInt(table.Rows[0]["SaleInvoiceID"]);
        }

        /// <summary>
        /// Drops staged terms first, then voids every registration of the invoice; the affected row
        /// count becomes the caller's Removed count.
        /// </summary>
        private static int VoidByInvoice(MySqlTransaction tx, int invoiceId)
        {
            InvalidateTermsSnapshots(tx, invoiceId, LoadCertificateTermIds(tx, invoiceId));
            return ExecuteNonQuery(tx, SqlRegistrationVoidByInvoice,
                new List<MySqlParameter>
                {
                    new MySqlParameter("?iid", MySqlDbType.Int32) { Value = invoiceId }
                });
        }

        /// <summary>Drops the staged terms texts of the invoice's certificates.</summary>
        private static void InvalidateTermsSnapshots(MySqlTransaction tx, int invoiceId,
            List<int> termIds)
        {
            // No invoice or no term ids: nothing to delete, and no SQL is built from an empty
            // list.
            if (invoiceId <= 0 || termIds == null || termIds.Count == 0)
            {
                return;
            }

            try
            {
                // SqlQueueDeleteForTexts is completed by appending the id list and a closing
                // parenthesis.
                ExecuteNonQuery(tx, SqlQueueDeleteForTexts + JoinInts(termIds) + ")",
                    new List<MySqlParameter>
                    {
                        new MySqlParameter("?iid", MySqlDbType.Int32) { Value = invoiceId }
                    });
            }
            catch (MySqlException ex) when (!IsDeadlockException(ex))
            {
                LogTxError(ex, "WarrantyRegistrationService.InvalidateTermsSnapshots");
            }
        }

        /// <summary>Terms text ids used by an invoice's certificates.</summary>
        private static List<int> LoadCertificateTermIds(MySqlTransaction tx, int invoiceId)
        {
            List<int> ids = new List<int>();
            // Reads every registration of the invoice regardless of status.
            DataTable table = SelectTable(tx,
                "SELECT DISTINCT TermsTextID FROM tbl_WarrantyRegistrations WHERE SaleInvoiceID=?iid",
                new List<MySqlParameter>
                {
                    new MySqlParameter("?iid", MySqlDbType.Int32) { Value = invoiceId }
                });
            foreach (DataRow row in table.Rows)
            {
                int id = WarrantyPolicyService.ToInt(row["TermsTextID"]);
                // Zero or unreadable ids are skipped and duplicates kept out.
                if (id > 0 && !ids.Contains(id))
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        private static List<ExistingRegistration> LoadInvoiceRegistrations(MySqlTransaction tx, int invoiceId)
        {
            List<ExistingRegistration> list = new List<ExistingRegistration>();
            // Existing rows for the sale sync come from SqlSelectInvoiceRegsForUpdate within the
            // caller's transaction.
            const string sql = SqlSelectInvoiceRegsForUpdate;

            DataTable table = SelectTable(tx, sql,
                new List<MySqlParameter>
                {
                    new MySqlParameter("?iid", MySqlDbType.Int32) { Value = invoiceId }
                });

            foreach (DataRow row in table.Rows)
            {
                list.Add(new ExistingRegistration
                {
                    RegistrationID = WarrantyPolicyService.ToLong(row["RegistrationID"]),
                    CertificateNo = WarrantyPolicyService.ToText(row["CertificateNo"]),
                    SerialID = WarrantyPolicyService.ToLong(row["SerialID"]),
                    ItemUnitID = WarrantyPolicyService.ToInt(row["ItemUnitID"]),
                    Status = WarrantyPolicyService.ToInt(row["Status"]),
                    StartDate = WarrantyPolicyService.ToNullableDateTime(row["StartDate"]),
                    TermsTextID = WarrantyPolicyService.ToInt(row["TermsTextID"])
                });
            }

            return list;
        }

        private static int GetInvoiceType(MySqlTransaction tx, int invoiceId)
        {
            object value = ExecScalar(tx,
                "SELECT InvoiceType FROM tbl_Invoices WHERE InvoiceID=?id",
                new List<MySqlParameter>
                {
                    new MySqlParameter("?id", MySqlDbType.Int32) { Value = invoiceId }
                });

            // -1 stands for a missing invoice or NULL type, and never equals a real return type.
            if (value != null && value != DBNull.Value)
            {
                return WarrantyPolicyService.ToInt(value);
            }
            return -1;
        }

        private static List<int> ReadInventoryReturn(MySqlTransaction tx, int invoiceId)
        {
            List<int> ids = new List<int>();
            DataTable table = SelectTable(tx, SqlReturnOriginDetails,
                new List<MySqlParameter>
                {
                    new MySqlParameter("?iid", MySqlDbType.Int32) { Value = invoiceId }
                });
            foreach (DataRow row in table.Rows)
            {
                // Origin detail ids of the return's lines; zero and duplicates are skipped.
                int id = WarrantyPolicyService.ToInt(row[OriginDetailColumn]);
                if (id > 0 && !ids.Contains(id))
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        private static List<string> NextSerialCodes(MySqlTransaction tx, int count)
        {
            // Capacity clamped at zero so a negative count cannot throw before the early return.
            List<string> codes = new List<string>(Math.Max(0, count));
            if (count <= 0)
            {
                return codes;
            }

            // A blank setting falls back to DefaultCertSerialFormat.
            string format = MelroliaSettingsService.GetString(SettingCertSerialFormat, DefaultCertSerialFormat);
            if (string.IsNullOrWhiteSpace(format))
            {
                format = DefaultCertSerialFormat;
            }

            string prefix;
            string suffix;
            int pad;
            // Year and month tokens are filled from today's date, not from the invoice date.
            ParseCertificatePattern(format, DateTime.Today, out prefix, out suffix, out pad);

            // Fail closed rather than mint duplicate numbers.
            object lockResult = ExecScalar(tx, DbIntrospectionService.SqlGetAdvisoryLock,
                new List<MySqlParameter>
                {
                    new MySqlParameter("?lock", MySqlDbType.VarChar) { Value = CertificateLockName },
                    new MySqlParameter("?timeout", MySqlDbType.Int32) { Value = CertificateLockTimeoutSeconds }
                });

            // Any result other than 1, including null, throws; SyncForInvoice then rolls back and
            // turns the error into a warning, or rethrows if the rollback fails.
            if (WarrantyPolicyService.ToInt(lockResult) != 1)
            {
                throw new InvalidOperationException(
                    "Could not acquire the warranty certificate-number lock. Please retry.");
            }

            try
            {
                // Highest number already issued between this prefix and suffix, plus one. Prefix
                // and suffix are LIKE-escaped so literal percent or underscore characters in them
                // match only themselves.
                long nextSuffix = WarrantyPolicyService.ToLong(ExecScalar(tx, SqlMaxCertSuffix,
                    new List<MySqlParameter>
                    {
                        new MySqlParameter(PrefixLengthParam, MySqlDbType.Int32) { Value = prefix.Length },
                        new MySqlParameter("?suffixLen", MySqlDbType.Int32) { Value = suffix.Length },
                        new MySqlParameter("?prefix", MySqlDbType.VarChar) { Value = EscapeLikePattern(prefix) + "%" + EscapeLikePattern(suffix) }
                    })) + 1;
                // Clamped so numbering starts at 1 when no certificate matches yet.
                if (nextSuffix < 1)
                {
                    nextSuffix = 1;
                }

                // Consecutive numbers. Example: prefix "WC-", empty suffix, pad 5 and highest 41
                // give "WC-00042" then "WC-00043".
                for (int i = 0; i < count; i++)
                {
                    string seg = (nextSuffix + i).ToString(CultureInfo.InvariantCulture);
                    if (pad > 0)
                    {
                        seg = seg.PadLeft(pad, '0');
                    }
                    codes.Add(prefix + seg + suffix);
                }
            }
            finally
            {
                // The lock is released whether or not reading the maximum succeeded.
                try
                {
                    ExecScalar(tx, SqlReleaseAdvisoryLock,
                        new List<MySqlParameter>
                        {
                            new MySqlParameter("?lock", MySqlDbType.VarChar) { Value = CertificateLockName }
                        });
                }
                catch (Exception)
                {
                    // Session close releases the lock anyway.
                }
            }

            return codes;
        }

        internal static void ParseCertificatePattern(string format, DateTime d,
            out string prefix, out string suffix, out int pad)
        {
            // A null format becomes empty, which yields an empty prefix and suffix.
            string work = format ?? string.Empty;
            // The four-digit year is replaced before the two-digit token so the shorter token
            // cannot consume part of the longer one.
            work = work.Replace("{YYYY}", d.Year.ToString("0000", CultureInfo.InvariantCulture));
            work = work.Replace("{YY}", (d.Year % 100).ToString("00", CultureInfo.InvariantCulture));
            work = work.Replace("{MM}", d.Month.ToString("00", CultureInfo.InvariantCulture));
            pad = 0;

            // Without the serial token the whole text is the prefix, so numbers are appended at
            // the end with no padding.
            int start = work.IndexOf(TokenSerial, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                prefix = work;
                suffix = string.Empty;
                return;
            }

            // An unterminated token is treated the same as no token.
            int end = work.IndexOf('}', start);
            if (end < 0)
            {
                prefix = work;
                suffix = string.Empty;
                return;
            }

            string token = work.Substring(start, end - start + 1);
            // Padding comes from the text after a colon inside the token; only values from 1 to 18
            // are accepted, so a colon followed by 0, a too-large number or non-digits leaves pad
            // at 0.
            int colon = token.IndexOf(':');
            int parsedPad;
            if (colon > 0 && int.TryParse(token.Substring(colon + 1).TrimEnd('}').Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedPad)
                && parsedPad > 0 && parsedPad <= 18)
            {
                pad = parsedPad;
            }

            // Text before the token is the prefix, text after its closing brace the suffix.
            prefix = work.Substring(0, start);
            suffix = work.Substring(end + 1);
        }

        private static string EscapeLikePattern(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Backslashes are doubled first, so the escapes added for percent and underscore are
            // not doubled again.
            return value.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
        }

        private static int ResolveTermsSnapshotId(MySqlTransaction tx, int? policyTermsTemplateId,
            int invoiceUserId, Dictionary<int, int> cache)
        {
            // No template means no terms text; 0 is written as NULL by the caller.
            if (!policyTermsTemplateId.HasValue || policyTermsTemplateId.Value <= 0)
            {
                return 0;
            }

            int cachedTid;
            // The cache also stores 0 for missing templates, so they are not queried twice in one
            // call.
            if (cache.TryGetValue(policyTermsTemplateId.Value, out cachedTid))
            {
                return cachedTid;
            }

            DataTable header = SelectTable(tx, SqlTermsHeader,
                new List<MySqlParameter>
                {
                    new MySqlParameter("?id", MySqlDbType.Int32) { Value = policyTermsTemplateId.Value }
                });

            if (header.Rows.Count == 0)
            {
                cache[policyTermsTemplateId.Value] = 0;
                return 0;
            }

            string plainBody = WarrantyPolicyService.ToText(header.Rows[0]["Body"]);
            string title = WarrantyPolicyService.ToText(header.Rows[0]["Title"]);
            // A blank template title falls back to TermsPersonalTitle.
            if (string.IsNullOrWhiteSpace(title))
            {
                title = TermsPersonalTitle;
            }

            // Hashing the body lets an identical snapshot of the same template be reused instead
            // of inserted again.
            string contentHash = ComputeSha256Hex(plainBody);

            DataTable existing = SelectTable(tx, SqlTermsByContentHash,
                new List<MySqlParameter>
                {
                    new MySqlParameter("?tmpl", MySqlDbType.Int32) { Value = policyTermsTemplateId.Value },
                    new MySqlParameter("?hash", MySqlDbType.VarChar) { Value = contentHash }
                });

            int termsTextId;
            // The first matching snapshot is reused.
            if (existing.Rows.Count > 0)
            {
                termsTextId = WarrantyPolicyService.ToInt(existing.Rows[0][TermsColumnId]);
            }
            else
            {
                ExecuteNonQuery(tx, SqlTermsInsertPersonalSnapshot,
                    new List<MySqlParameter>
                    {
                        new MySqlParameter("?tmpl", MySqlDbType.Int32) { Value = policyTermsTemplateId.Value },
                        new MySqlParameter("?note", MySqlDbType.VarChar) { Value = title },
                        new MySqlParameter(TermsColumnPlainBody, MySqlDbType.Text) { Value = plainBody },
                        new MySqlParameter("?hash", MySqlDbType.VarChar) { Value = contentHash },
                        new MySqlParameter("?user", MySqlDbType.Int32) { Value = invoiceUserId > 0 ? (object)invoiceUserId : DBNull.Value }
                    });

                // The new id is read on the same connection right after the insert, so it belongs
                // to that insert.
                termsTextId = (int)WarrantyPolicyService.ToLong(ExecScalar(tx, LastInsertIdSql, null));
            }

            cache[policyTermsTemplateId.Value] = termsTextId;
            return termsTextId;
        }

        /// <summary>
        /// Lowercase hexadecimal SHA-256 of the UTF-8 bytes, 64 characters; null is hashed as the
        /// empty string.
        /// </summary>
        private static string ComputeSha256Hex(string input)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input ?? string.Empty);
                byte[] hash = sha.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        /// <summary>Management grid / invoice details: all certificates of one invoice.</summary>
        public static List<WarrantyRegistrationRow> GetForInvoice(int invoiceId)
        {
            // Non-positive ids return an empty list without a query; otherwise at most 500 rows
            // come back.
            if (invoiceId <= 0)
            {
                return new List<WarrantyRegistrationRow>();
            }

            return ExecReportRows(SqlRegistrationsSearch, new MySqlParameter[]
            {
                new MySqlParameter("?invoiceId", MySqlDbType.Int32) { Value = invoiceId }
            }, 500);
        }

        public static List<WarrantyRegistrationRow> Search(string term, int max = 500)
        {
            // A blank term lists all registrations up to max; otherwise the term is wrapped in
            // percent signs for a contains match.
            string q = (term ?? string.Empty).Trim();
            if (q.Length == 0)
            {
                return ExecReportRows(SqlRegistrationsSearchAll, null, max);
            }

            return ExecReportRows(SqlRegistrationsSearchFiltered, new MySqlParameter[]
            {
                new MySqlParameter("?query", MySqlDbType.VarChar) { Value = "%" + q + "%" }
            }, max);
        }

        private static List<WarrantyRegistrationRow> ExecReportRows(string sql,
            MySqlParameter[] parameters, int max)
        {
            List<WarrantyRegistrationRow> list = new List<WarrantyRegistrationRow>();

            // Without the warranty schema the list is empty rather than an error.
            if (!WarrantyPolicyService.HasSchema())
            {
                return list;
            }

            try
            {
                DataTable table;
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // Runs on its own connection, outside any invoice transaction; max is clamped
                    // to at least 1 and appended as text after SqlRegistrationsReportLimit.
                    table = db.GetData(SqlRegistrationsReportSelect + sql + SqlRegistrationsReportLimit
                        + Math.Max(1, max).ToString() + " ;", parameters);
                }

                foreach (DataRow row in table.Rows)
                {
                    list.Add(ReadRow(row));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the rows read so far are returned.
                LogTxError(ex, "WarrantyRegistrationService.ExecReportRows");
            }

            return list;
        }

        private static WarrantyRegistrationRow ReadRow(DataRow row)
        {
            // Any WarrantyType other than Service maps to Product, and any provider other than
            // Store maps to Manufacturer.
            return new WarrantyRegistrationRow
            {
                RegistrationID = WarrantyPolicyService.ToLong(row["RegistrationID"]),
                CertificateNo = WarrantyPolicyService.ToText(row["CertificateNo"]),
                PolicyID = WarrantyPolicyService.ToInt(row["PolicyID"]),
                PolicyName = WarrantyPolicyService.ToText(row["PolicyName"]),
                WarrantyType = WarrantyPolicyService.ToInt(row["WarrantyType"]) == (int)WarrantyTypeKind.Service
                    ? WarrantyTypeKind.Service : WarrantyTypeKind.Product,
                Provider = WarrantyPolicyService.ToInt(row["WarrantyProvider"]) == (int)WarrantyProviderKind.Store
                    ? WarrantyProviderKind.Store : WarrantyProviderKind.Manufacturer,
                InvoiceID = WarrantyPolicyService.ToInt(row["SaleInvoiceID"]),
                InvoiceCode = WarrantyPolicyService.ToText(row["InvoiceCode"]),
                InvoiceDate = WarrantyPolicyService.ToNullableDateTime(row["InvoiceDate"]),
                InvoiceDetailID = WarrantyPolicyService.ToInt(row["SaleDetailID"]),
                LineNo = WarrantyPolicyService.ToInt(row["LineNo"]),
                ItemUnitID = WarrantyPolicyService.ToInt(row["ItemUnitID"]),
                ItemName = WarrantyPolicyService.ToText(row["ItemName"]),
                Barcode = WarrantyPolicyService.ToText(row["Barcode"]),
                SerialID = WarrantyPolicyService.ToLong(row["SerialID"]),
                SerialNo = WarrantyPolicyService.ToText(row["SerialNo"]),
                Quantity = WarrantyPolicyService.ToDecimal(row["RegQuantity"]),
                CustomerAccID = WarrantyPolicyService.ToInt(row["CustomerAccID"]),
                CustomerName = WarrantyPolicyService.ToText(row["CustomerName"]),
                CustomerPhone = WarrantyPolicyService.ToText(row["CustomerPhone"]),
                Months = WarrantyPolicyService.ToInt(row["WarrantyMonths"]),
                PartsMonths = WarrantyPolicyService.ToNullableInt(row["PartsMonths"]),
                LaborMonths = WarrantyPolicyService.ToNullableInt(row["LaborMonths"]),
                StartDate = WarrantyPolicyService.ToNullableDateTime(row["StartDate"]),
                EndDate = WarrantyPolicyService.ToNullableDateTime(row["EndDate"]),
                PartsEndDate = WarrantyPolicyService.ToNullableDateTime(row["PartsEndDate"]),
                LaborEndDate = WarrantyPolicyService.ToNullableDateTime(row["LaborEndDate"]),
                Status = (WarrantyRegistrationStatus)WarrantyPolicyService.ToInt(row["Status"]),
                WarrantyState = WarrantyPolicyService.ToText(row["WarrantyState"]),
                DaysLeft = WarrantyPolicyService.ToNullableInt(row["DaysLeft"]),
                SalesValueBC = WarrantyPolicyService.ToDecimal(row["SalesValueBC"]),
                TermsTextID = WarrantyPolicyService.ToInt(row["TermsTextID"])
            };
        }

        /// <summary>Certificate print data: the invoice's certificate lines and rendered terms per policy.</summary>
        public static WarrantyCertificateData GetCertificateData(int invoiceId)
        {
            WarrantyCertificateData data = new WarrantyCertificateData
            {
                InvoiceID = invoiceId
            };

            // A non-positive id or missing schema returns the empty shell carrying only the
            // invoice id.
            if (invoiceId <= 0 || !WarrantyPolicyService.HasSchema())
            {
                return data;
            }

            data.Lines.AddRange(GetForInvoice(invoiceId));
            // Invoice and customer header fields are taken from the first certificate line.
            if (data.Lines.Count > 0)
            {
                WarrantyRegistrationRow first = data.Lines[0];
                data.InvoiceCode = first.InvoiceCode;
                data.InvoiceDate = first.InvoiceDate;
                data.CustomerName = first.CustomerName;
                data.CustomerPhone = first.CustomerPhone;
            }

            try
            {
                DataTable table;
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    table = db.GetData(SqlCertificateTermsByInvoice,
                        new MySqlParameter[]
                        {
                            new MySqlParameter("?invoiceId", MySqlDbType.Int32) { Value = invoiceId }
                        });
                }

                // Created lazily by the first block that needs rendering and shared by all later
                // blocks through ref.
                WarrantyTermsInvoiceValues invoiceValues = null;

                foreach (DataRow row in table.Rows)
                {
                    // Blocks with a blank body come back null and are left out.
                    WarrantyTermsBlock block = BuildTermsBlock(data, row, ref invoiceValues);
                    if (block != null)
                    {
                        data.Terms.Add(block);
                    }
                }
            }
            catch (Exception ex)
            {
                LogTxError(ex, "WarrantyRegistrationService.GetCertificateData");
            }

            return data;
        }

        /// <summary>
        /// Renders one policy's terms block: the stored snapshot when present, otherwise the
        /// template rendered for the invoice (which is then staged for reuse).
        /// </summary>
        private static WarrantyTermsBlock BuildTermsBlock(WarrantyCertificateData data,
            DataRow row, ref WarrantyTermsInvoiceValues invoiceValues)
        {
            int policyId = WarrantyPolicyService.ToInt(row["policy_id"]);
            int tid = WarrantyPolicyService.ToInt(row["cert_term_id"]);
            int templateId = WarrantyPolicyService.ToInt(row[TermsTemplateColumn]);
            string policyName = WarrantyPolicyService.ToText(row["policy_name"]);
            string staged = WarrantyPolicyService.ToText(row["staged_body"]);
            string where = "Warranty certificate " + (data.InvoiceCode ?? string.Empty) + " (policy #"
                + policyName + ")";

            // Devices of this block are the lines with the same policy and the same terms text id.
            List<WarrantyRegistrationRow> devices = data.Lines
                .Where(delegate(WarrantyRegistrationRow r)
                {
                    return r != null && r.PolicyID == policyId && r.TermsTextID == tid;
                })
                .ToList();

            string rendered;
            // A staged body wins over rendering; a hash mismatch only produces a one-time warning
            // log, and the staged text is still used.
            if (!string.IsNullOrEmpty(staged))
            {
                rendered = staged;
                WarnHashMismatchOnce(staged, WarrantyPolicyService.ToText(row["staged_hash"]), tid, where);
            }
            else
            {
                if (invoiceValues == null)
                {
                    invoiceValues = new WarrantyTermsInvoiceValues
                    {
                        InvoiceNo = data.InvoiceCode ?? string.Empty,
                        InvoiceDate = data.InvoiceDate,
                        CustomerName = data.CustomerName ?? string.Empty,
                        CustomerPhone = data.CustomerPhone ?? string.Empty
                    };
                    // Company fields are filled once, when the shared values are first built.
                    WarrantyTermsRenderer.FillCompany(invoiceValues);
                }
                // Overwritten per block because the values object is shared across blocks.
                invoiceValues.PolicyName = policyName;

                string plain = WarrantyTermsRenderer.ToPlainText(
                    WarrantyPolicyService.ToText(row["plain_body"]),
                    WarrantyPolicyService.ToText(row[TermsFormatColumn]));
                rendered = WarrantyTermsRenderer.RenderInvoiceLevel(plain, invoiceValues, where);
                // Text is staged only when invoice-level rendering changed it; bodies without
                // invoice placeholders are rendered again on each print.
                if (!string.Equals(rendered, plain, StringComparison.Ordinal))
                {
                    QueueFreeze(data.InvoiceID, data.InvoiceCode, policyId, tid, templateId, plain, rendered);
                }
            }

            WarrantyTermsBlock block = new WarrantyTermsBlock();
            block.TermsTextID = tid;
            block.PolicyID = policyId;
            block.PolicyName = policyName;
            block.Format = MelroliaEditorDocumentFormat.RichFormatted;
            // RenderDeviceLevel also fills block.Devices; a blank result drops the whole block.
            block.Body = WarrantyTermsRenderer.RenderDeviceLevel(rendered, devices, block.Devices, where);
            if (!string.IsNullOrWhiteSpace(block.Body))
            {
                return block;
            }
            return null;
        }

        private static void QueueFreeze(int invoiceId, string invoiceCode, int policyId,
            int sourceTextId, int sourceTemplateId, string plainBody, string staged)
        {
            // Staging needs an invoice, a policy and a source text id; without any of them nothing
            // is written.
            if (invoiceId <= 0 || policyId <= 0 || sourceTextId <= 0)
            {
                return;
            }

            // No user is passed in, so the current user from application settings is used, or NULL
            // when none.
            int userId = global::App.AppSettings2.Default != null
                ? global::App.AppSettings2.Default.CurrentUserID : 0;
            string note = TermsStagingNotePrefix + (invoiceCode ?? string.Empty) + TermsStagingNoteSuffix;
            // The note is cut to 300 characters.
            if (note.Length > 300)
            {
                note = note.Substring(0, 300);
            }

            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // Runs in its own transaction on a new connection, so staging commits
                    // independently of any invoice transaction.
                    db.InTransaction(delegate(MySqlConnection c, MySqlTransaction t)
                    {
                        ExecuteNonQuery(t, SqlTermsInsertStagedSnapshot,
                            new List<MySqlParameter>
                            {
                                new MySqlParameter("?tmpl", MySqlDbType.Int32) { Value = sourceTemplateId > 0 ? (object)sourceTemplateId : DBNull.Value },
                                new MySqlParameter(TermsColumnPlainBody, MySqlDbType.LongText) { Value = plainBody ?? string.Empty },
                                new MySqlParameter(TermsColumnStagedBody, MySqlDbType.LongText) { Value = staged ?? string.Empty },
                                new MySqlParameter("?hash", MySqlDbType.VarChar) { Value = ComputeSha256Hex(staged) },
                                new MySqlParameter("?user", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value },
                                new MySqlParameter("?note", MySqlDbType.VarChar) { Value = note }
                            });

                        long newId = WarrantyPolicyService.ToLong(ExecScalar(t, LastInsertIdSql, null));
                        // Without a new id nothing is queued.
                        if (newId <= 0)
                        {
                            return;
                        }

                        int queued = ExecuteNonQuery(t, SqlQueueInsertRefresh,
                            new List<MySqlParameter>
                            {
                                new MySqlParameter("?tid", MySqlDbType.Int32) { Value = (int)newId },
                                new MySqlParameter("?iid", MySqlDbType.Int32) { Value = invoiceId },
                                new MySqlParameter(QueuePolicyParam, MySqlDbType.Int32) { Value = policyId },
                                new MySqlParameter(QueueSourceTextParam, MySqlDbType.Int32) { Value = sourceTextId }
                            });

                        // When no queue row was inserted, the just-inserted snapshot is deleted
                        // again so it is not left unreferenced.
                        if (queued == 0)
                        {
                            ExecuteNonQuery(t, SqlTermsDeleteSnapshot,
                                new List<MySqlParameter>
                                {
                                    new MySqlParameter("?rid", MySqlDbType.Int32) { Value = (int)newId }
                                });
                        }
                    });
                }
            }
            catch (MySqlException ex)
            {
                LogTermsRefreshFailure(ex, invoiceCode);
            }
            catch (InvalidOperationException ex)
            {
                LogTermsRefreshFailure(ex, invoiceCode);
            }
        }

        private static void WarnHashMismatchOnce(string stagedBody, string expectedHash, int textId,
            string where)
        {
            // Rows without a stored hash are not checked.
            if (string.IsNullOrWhiteSpace(expectedHash))
            {
                return;
            }

            // The comparison ignores case and surrounding spaces of the stored hash.
            if (string.Equals(ComputeSha256Hex(stagedBody), expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            lock (HashWarnedLock)
            {
                // HashSet.Add returns false when the id was already warned about.
                if (!HashWarned.Add(textId))
                {
                    return; // one Warning log per text
                }
            }

            // A failure while logging is swallowed so printing continues.
            try
            {
                MelroliaErrorHandling.LogWarning(
                    "Warranty terms text #" + textId.ToString(CultureInfo.InvariantCulture)
                    + " content hash mismatch at " + where
                    + " — library Terms.Text hardening is outside the warranty code watch file "
                    + "(cooperation candidate: library TEXT-3).",
                    MelroliaErrorCategory.Printing, "WarrantyRegistrationService.GetCertificateData",
                    null, WarrantyReportModuleName, HashMismatchDetail, null, null, null);
            }
            catch (Exception)
            {
            }
        }

        private static void LogTermsRefreshFailure(Exception ex, string title)
        {
            // Logged with warning severity; the title argument receives the invoice code.
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                "WarrantyRegistrationService.TryRefreshStaleTermsTexts", null, WarrantyReportModuleName,
                "regenerate terms '" + (title ?? string.Empty) + "'", null, null, null,
                MelroliaErrorSeverity.Warning);
        }

        private static object Truncate(string value, int max)
        {
            // Returns DBNull for null or blank input, otherwise the trimmed text cut to max
            // characters. Example: a 200-character name with max 150 keeps its first 150
            // characters.
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return DBNull.Value;
            }
            if (trimmed.Length <= max)
            {
                return trimmed;
            }
            return trimmed.Substring(0, max);
        }

        private static int ExecuteNonQuery(MySqlTransaction tx, string sql,
            List<MySqlParameter> parameters)
        {
            // Each command is bound to the transaction's connection and the transaction itself;
            // the return value is the affected row count.
            using (MySqlCommand command = new MySqlCommand(sql, tx.Connection, tx))
            {
                if (parameters != null)
                {
                    foreach (MySqlParameter param in parameters)
                    {
                        command.Parameters.Add(param);
                    }
                }
                return command.ExecuteNonQuery();
            }
        }

        private static DataTable SelectTable(MySqlTransaction tx, string sql,
            List<MySqlParameter> parameters)
        {
            DataTable table = new DataTable();
            // Filled through a data adapter on the transaction's connection, so rows written
            // earlier in the same transaction are visible.
            using (MySqlCommand command = new MySqlCommand(sql, tx.Connection, tx))
            {
                if (parameters != null)
                {
                    foreach (MySqlParameter param in parameters)
                    {
                        command.Parameters.Add(param);
                    }
                }
                using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
                {
                    adapter.Fill(table);
                }
            }
            return table;
        }

        private static object ExecScalar(MySqlTransaction tx, string sql,
            List<MySqlParameter> parameters)
        {
            using (MySqlCommand command = new MySqlCommand(sql, tx.Connection, tx))
            {
                if (parameters != null)
                {
                    foreach (MySqlParameter param in parameters)
                    {
                        command.Parameters.Add(param);
                    }
                }
                // First column of the first row, or null when no row comes back.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Manual activation: starts the warranty from the given date in its own transaction.
        /// </summary>
        public static bool Activate(long registrationId, DateTime startDate, int userId, out string message)
        {
            message = string.Empty;
            // Rejected early with a user message and no database access.
            if (registrationId <= 0)
            {
                message = "لا يوجد سجل ضمان.";
                return false;
            }

            if (!WarrantyPolicyService.IsEnabled())
            {
                message = "تتبع الضمان معطّل في الإعدادات.";
                return false;
            }

            try
            {
                // Activation uses its own connection and transaction; the delegate reports back
                // through ok and localMessage because it cannot return a value.
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    bool ok = false;
                    string localMessage = string.Empty;

                    db.InTransaction(delegate(MySqlConnection c, MySqlTransaction t)
                    {
                        DataTable table = SelectTable(t, SqlRegistrationActivationState,
                            new List<MySqlParameter>
                            {
                                new MySqlParameter("?rid", MySqlDbType.Int64) { Value = registrationId }
                            });

                        if (table.Rows.Count == 0)
                        {
                            localMessage = "السجل غير موجود.";
                            return;
                        }

                        int currentStatus = WarrantyPolicyService.ToInt(table.Rows[0]["Status"]);
                        // Only void registrations are refused; pending, active and expired ones
                        // are given the new start date.
                        if (currentStatus == (int)WarrantyRegistrationStatus.Void)
                        {
                            localMessage = "لا يمكن تفعيل شهادة ملغية.";
                            return;
                        }

                        int months = WarrantyPolicyService.ToInt(table.Rows[0]["WarrantyMonths"]);
                        int? partsMonths = WarrantyPolicyService.ToNullableInt(table.Rows[0]["PartsMonths"]);
                        int? laborMonths = WarrantyPolicyService.ToNullableInt(table.Rows[0]["LaborMonths"]);
                        long serialId = WarrantyPolicyService.ToLong(table.Rows[0]["SerialID"]);

                        // Time of day is dropped from the given date.
                        DateTime start = startDate.Date;

                        // End dates are recomputed from the months stored on the registration, not
                        // from the current policy.
                        ExecuteNonQuery(t, SqlRegistrationActivate,
                            new List<MySqlParameter>
                            {
                                new MySqlParameter("?sd", MySqlDbType.Date) { Value = start },
                                new MySqlParameter("?ed", MySqlDbType.Date)
                                    { Value = WarrantyPolicyService.AddWarrantyMonths(start, months) },
                                new MySqlParameter("?ped", MySqlDbType.Date)
                                    { Value = partsMonths.HasValue ? (object)WarrantyPolicyService.AddWarrantyMonths(start, partsMonths.Value) : DBNull.Value },
                                new MySqlParameter("?led", MySqlDbType.Date)
                                    { Value = laborMonths.HasValue ? (object)WarrantyPolicyService.AddWarrantyMonths(start, laborMonths.Value) : DBNull.Value },
                                new MySqlParameter("?rid", MySqlDbType.Int64) { Value = registrationId }
                            });

                        // Serial registrations are mirrored onto the serial in the same
                        // transaction.
                        if (serialId > 0)
                        {
                            MelroliaSerialService.StampWarranty(t, serialId, months, start);
                        }

                        ok = true;
                    });

                    // ok stays false when the delegate returned early, so the early message is
                    // returned.
                    message = ok ? "تم تفعيل بدء الضمان." : localMessage;
                    return ok;
                }
            }
            catch (Exception ex)
            {
                LogTxError(ex, "WarrantyRegistrationService.Activate");
                // The exception becomes a user-friendly message with a fallback text.
                message = RalveDor.Models.DaqiqErrorHandling.ToUserFriendlyMessage(
                    ex, "تعذر تفعيل الشهادة. راجع سجل الأخطاء.",
                    RalveDor.Models.DaqiqErrorCategory.Database);
                return false;
            }
        }

        /// <summary>
        /// Runs one statement without parameters; any exception is swallowed and reported as false.
        /// </summary>
        private static bool TryFlashback(MySqlTransaction tx, string sql)
        {
            try
            {
                ExecuteNonQuery(tx, sql, null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Transient InnoDB failures (deadlock/lock-wait).</summary>
        internal static bool IsDeadlockException(Exception ex)
        {
            // Walks the inner exception chain so a MySQL error wrapped in another exception is
            // still found.
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                MySqlException my = cur as MySqlException;
                if (my != null && (my.Number == 1213 || my.Number == 1205))
                {
                    return true;
                }
            }
            return false;
        }

        private static string BuildWarrantyWarning(Exception ex, string logCode)
        {
            // Missing-schema errors return MsgTransientLockRetry; user-facing validation errors
            // return their own message; anything else gets the generic text with the log code, or
            // MsgLogUnavailable when there is no code.
            if (WarrantyPolicyService.IsMissingSchemaError(ex))
            {
                return MsgTransientLockRetry;
            }
            if (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                return ex.Message.Trim();
            }
            return MsgTemplateSaveLevel
                + (string.IsNullOrWhiteSpace(logCode) ? MsgLogUnavailable
                    : MsgLogCodePrefix + logCode.Trim() + MsgLogCodeSuffix);
        }

        private static string LogTxError(Exception ex, string source)
        {
            // Missing-schema errors are not logged and yield an empty code.
            if (WarrantyPolicyService.IsMissingSchemaError(ex))
            {
                return string.Empty;
            }
            try
            {
                return RalveDor.Models.DaqiqErrorHandling.LogException(
                    ex, RalveDor.Models.DaqiqErrorCategory.Database, source, null,
                    WarrantyReportModuleName, "شهادة ضمان",
                    null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error) ?? string.Empty;
            }
            catch (Exception)
            {
                // Logging failures are swallowed and yield an empty code.
                return string.Empty;
            }
        }

        private static string JoinInts(IEnumerable<int> values)
        {
            // Invariant culture gives plain digits and an optional minus sign, which lets the text
            // go into IN lists; empty input gives an empty string, so callers check the count
            // first.
            return string.Join(",", values.Select(delegate(int v) { return v.ToString(CultureInfo.InvariantCulture); }));
        }

        private static string JoinLongs(IEnumerable<long> values)
        {
            return string.Join(",", values.Select(delegate(long v) { return v.ToString(CultureInfo.InvariantCulture); }));
        }
    }
}
