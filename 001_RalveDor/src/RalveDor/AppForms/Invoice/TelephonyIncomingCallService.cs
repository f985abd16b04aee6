/*
 * Records incoming telephone calls in a MySQL table and hands each pending call to one client at a
 * time so it can become an invoice. RegisterIncomingCall normalizes the caller number and either
 * inserts a row or reuses a matching one. TryAcquireLatestPendingDeliveryCall reserves the newest
 * free pending row for ten minutes, and ReleaseReservation or one of the MarkConsumed methods
 * later ends that reservation. Each public method that touches rows first calls EnsureSchemaReady,
 * which validates the table once and caches the outcome in static flags guarded by SchemaLock.
 * Outside EnsureSchema, failures are logged and become 0, false or a plain return rather than
 * exceptions.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice
{
    public static class TelephonyIncomingCallService
    {
        private const string TableName = "telephony_incoming_calls";

        /// <summary>
        /// Every flag below is written only under this lock, while _schemaEnsured is also read
        /// outside it as a fast path.
        /// </summary>
        private static readonly object SchemaLock = new object();
        /// <summary>
        /// Becomes true only after EnsureSchema has validated columns and indexes, and from then on
        /// both schema checks return at once.
        /// </summary>
        private static bool _schemaEnsured;
        /// <summary>
        /// Latched after an InvalidOperationException during validation, so later calls give up
        /// without touching the database until the reset callback clears it.
        /// </summary>
        private static bool _schemaUnavailable;
        /// <summary>
        /// Makes the unavailable-schema error log once per latch.
        /// </summary>
        private static bool _schemaUnavailableLogged;
        /// <summary>
        /// Limits repeated logging of non-schema probe failures; a successful check clears it, so
        /// the next such failure is logged again.
        /// </summary>
        private static bool _schemaProbeErrorLogged;

        static TelephonyIncomingCallService()
        {
            // The callback registered under the table name clears all four flags, so the first
            // call after it runs validates again and logs failures afresh.
            MelroliaDatabaseContext.Register(TableName, delegate
            {
                lock (SchemaLock)
                {
                    _schemaEnsured = false;
                    _schemaUnavailable = false;
                    _schemaUnavailableLogged = false;
                    _schemaProbeErrorLogged = false;
                }
            });
        }

        /// <summary>
        /// Checks happen in a fixed order: cached success, then whether a database is applied, then
        /// the latched-unavailable flag, and only then a real validation through EnsureSchema.
        /// </summary>
        private static bool EnsureSchemaReady()
        {
            if (_schemaEnsured)
            {
                return true;
            }

            // Returns false without setting any flag, so a call made after a database is applied
            // can still succeed.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                return false;
            }

            lock (SchemaLock)
            {
                if (_schemaUnavailable)
                {
                    return false;
                }
            }

            try
            {
                EnsureSchema();
                lock (SchemaLock)
                {
                    // Clearing this after a success means a later transient failure is logged once
                    // more instead of staying silent.
                    _schemaProbeErrorLogged = false;
                }
                return true;
            }
            catch (InvalidOperationException ex)
            {
                bool shouldLogUnavailable;
                lock (SchemaLock)
                {
                    _schemaUnavailable = true;
                    shouldLogUnavailable = !_schemaUnavailableLogged;
                    if (shouldLogUnavailable)
                    {
                        _schemaUnavailableLogged = true;
                    }
                }

                if (shouldLogUnavailable)
                {
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Database,
                        "TelephonyIncomingCallService.EnsureSchemaReady",
                        null,
                        "telephony_incoming_calls",
                        "schema_unavailable",
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Error);
                }

                return false;
            }
            catch (Exception ex)
            {
                bool shouldLogProbeError;
                lock (SchemaLock)
                {
                    shouldLogProbeError = !_schemaProbeErrorLogged;
                    if (shouldLogProbeError)
                    {
                        _schemaProbeErrorLogged = true;
                    }
                }

                if (shouldLogProbeError)
                {
                    LogException(ex, "TelephonyIncomingCallService.EnsureSchemaReady", "schema_probe");
                }

                return false;
            }
        }
        /// <summary>
        /// Builds a digit string used to match callers. Every character with a Unicode digit value,
        /// including non-ASCII digits, becomes its ASCII digit. A '+' is kept only when no digit
        /// has been seen yet, and all other characters are dropped. Null, empty or whitespace input
        /// gives an empty string.
        /// </summary>
        public static string NormalizePhone(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var digitsOnly = new StringBuilder();
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char ch = trimmed[i];
                int digitValue = CharUnicodeInfo.GetDigitValue(ch);
                if (digitValue >= 0)
                {
                    digitsOnly.Append((char)('0' + digitValue));
                    continue;
                }

                if (ch == '+' && digitsOnly.Length == 0)
                {
                    digitsOnly.Append(ch);
                }
            }

            string digits = digitsOnly.ToString();
            // "0098 912 345 6789" collapses to "00989123456789", and the second branch turns it
            // into "09123456789". "009809123456789" needs the first branch, which drops five
            // characters; tested in the other order it would become "009123456789". "989123456789"
            // (12 digits) and "9123456789" (10 digits) also end as "09123456789".
            if (digits.StartsWith("00980", StringComparison.Ordinal))
            {
                digits = "0" + digits.Substring(5);
            }
            else if (digits.StartsWith("0098", StringComparison.Ordinal))
            {
                digits = "0" + digits.Substring(4);
            }
            else if (digits.StartsWith("98", StringComparison.Ordinal) && digits.Length >= 12)
            {
                digits = "0" + digits.Substring(2);
            }
            else if (digits.StartsWith("9", StringComparison.Ordinal) && digits.Length >= 10)
            {
                digits = "0" + digits;
            }

            return digits;
        }

        /// <summary>
        /// Returns the CallID of the new or reused row. It returns 0 when the number normalizes to
        /// empty, when the schema is not ready, or when any exception occurs.
        /// </summary>
        public static long RegisterIncomingCall(string callerNumber, string callerName = null, string targetExtension = null, string lineName = null, string sourceSystem = null, string callGuid = null, string rawPayload = null, DateTime? receivedAt = null)
        {
            string normalizedPhone = NormalizePhone(callerNumber);
            if (string.IsNullOrWhiteSpace(normalizedPhone))
            {
                return 0;
            }

            if (!EnsureSchemaReady())
            {
                return 0;
            }

            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // With a GUID, deduplication matches that GUID across rows of any status.
                    // Without one, it reuses the newest pending (EventStatus = 0) row for the same
                    // normalized phone, so repeated notifications for one caller share a row.
                    if (!string.IsNullOrWhiteSpace(callGuid))
                    {
                        long existingCallIdByGuid = ConvertToInt64(db.ExecuteScalar(
                            "SELECT CallID FROM telephony_incoming_calls WHERE CallGuid = @CallGuid LIMIT 1",
                            new MySqlParameter("@CallGuid", callGuid.Trim())));
                        if (existingCallIdByGuid > 0)
                        {
                            return existingCallIdByGuid;
                        }
                    }
                    else
                    {
                        long existingCallId = ConvertToInt64(db.ExecuteScalar(
                            "SELECT CallID FROM telephony_incoming_calls WHERE NormalizedPhone = @NormalizedPhone AND EventStatus = 0 ORDER BY CallReceivedAt DESC, CallID DESC LIMIT 1",
                            new MySqlParameter("@NormalizedPhone", normalizedPhone)));
                        if (existingCallId > 0)
                        {
                            return existingCallId;
                        }
                    }

                    // Blank optional text is stored as NULL through Normalize, and CallStatus
                    // starts at 0. CallReceivedAt defaults to the client's local DateTime.Now,
                    // while CreatedAt and UpdatedAt use the server's NOW().
                    return db.ExecuteInsertGetId(
                        "INSERT INTO telephony_incoming_calls (CallGuid, CallerNumber, NormalizedPhone, CallerName, TargetExtension, LineName, SourceSystem, CallStatus, RawPayload, CallReceivedAt, CreatedAt, UpdatedAt) " +
                        "VALUES (@CallGuid, @CallerNumber, @NormalizedPhone, @CallerName, @TargetExtension, @LineName, @SourceSystem, 0, @RawPayload, @CallReceivedAt, NOW(), NOW())",
                        Param("@CallGuid", Normalize(callGuid)),
                        Param("@CallerNumber", Normalize(callerNumber)),
                        Param("@NormalizedPhone", normalizedPhone),
                        Param("@CallerName", Normalize(callerName)),
                        Param("@TargetExtension", Normalize(targetExtension)),
                        Param("@LineName", Normalize(lineName)),
                        Param("@SourceSystem", Normalize(sourceSystem)),
                        Param("@RawPayload", Normalize(rawPayload)),
                        Param("@CallReceivedAt", receivedAt.HasValue ? (object)receivedAt.Value : (object)DateTime.Now));
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "TelephonyIncomingCallService.RegisterIncomingCall", "register_incoming_call");
                return 0;
            }
        }

        /// <summary>
        /// Returns true with call set only when this client both found and reserved a row;
        /// otherwise call is null. A lookback of zero or less falls back to 120 minutes.
        /// </summary>
        public static bool TryAcquireLatestPendingDeliveryCall(string ownerContext, out TelephonyIncomingCallInfo call, int lookbackMinutes = 120)
        {
            call = null;
            if (lookbackMinutes <= 0)
            {
                lookbackMinutes = 120;
            }

            TelephonyIncomingCallInfo acquiredCall = null;
            if (!EnsureSchemaReady())
            {
                return false;
            }

            try
            {
                // Runs on its own connection before the transaction, and any exception it throws
                // is caught by the handler below.
                CleanupStaleReservations(10);
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    db.InTransaction(() =>
                    {
                        // The negated lookback makes DATE_ADD compute NOW() minus the window; with
                        // 120, only calls received in the last two hours qualify. A row is free
                        // when it is unreserved or its reservation has expired, and the newest
                        // free row wins.
                        long callId = ConvertToInt64(db.ExecuteScalar(
                            "SELECT CallID FROM telephony_incoming_calls WHERE EventStatus = 0 AND CallReceivedAt >= DATE_ADD(NOW(), INTERVAL @LookbackMinutes MINUTE) AND (ReservedByUserID IS NULL OR ReservedUntil < NOW()) ORDER BY CallReceivedAt DESC, CallID DESC LIMIT 1",
                            new MySqlParameter("@LookbackMinutes", -lookbackMinutes)));
                        if (callId <= 0)
                        {
                            return;
                        }

                        // The UPDATE repeats the pending and free-or-expired tests. If another
                        // client reserved the row between the SELECT and this UPDATE, affected is
                        // 0 and nothing is acquired. The reservation runs ten minutes by server
                        // time.
                        int affected = db.ExecuteNonQuery(
                            "UPDATE telephony_incoming_calls SET ReservedByUserID = @ReservedByUserID, ReservedByMachine = @ReservedByMachine, ReservedOwnerContext = @ReservedOwnerContext, ReservedUntil = DATE_ADD(NOW(), INTERVAL 10 MINUTE), UpdatedAt = NOW() WHERE CallID = @CallID AND EventStatus = 0 AND (ReservedByUserID IS NULL OR ReservedUntil < NOW()) LIMIT 1",
                            Param("@ReservedByUserID", CurrentUserIdOrDbNull()),
                            Param("@ReservedByMachine", MachineNameOrDbNull()),
                            Param("@ReservedOwnerContext", Normalize(ownerContext)),
                            Param("@CallID", callId));
                        if (affected <= 0)
                        {
                            return;
                        }

                        // Captured by the lambda and read after InTransaction returns, since the
                        // lambda cannot return a value.
                        acquiredCall = LoadCallById(db, callId);
                    });
                }

                call = acquiredCall;
                // Also false when the reserved row could not be reloaded.
                return call != null && call.CallID > 0;
            }
            catch (Exception ex)
            {
                LogException(ex, "TelephonyIncomingCallService.TryAcquireLatestPendingDeliveryCall", "acquire_pending_call");
                call = null;
                return false;
            }
        }

        /// <summary>
        /// Clears the reservation on a pending row and leaves consumed rows alone. A blank
        /// ownerContext becomes NULL, so the IS NULL test passes and the reservation is cleared
        /// whoever holds it; otherwise only a row reserved under the same context is cleared.
        /// </summary>
        public static void ReleaseReservation(long? callId, string ownerContext = null)
        {
            if (!callId.HasValue || callId.Value <= 0)
            {
                return;
            }

            if (!EnsureSchemaReady())
            {
                return;
            }

            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    db.ExecuteNonQuery(
                        "UPDATE telephony_incoming_calls SET ReservedByUserID = NULL, ReservedByMachine = NULL, ReservedOwnerContext = NULL, ReservedUntil = NULL, UpdatedAt = NOW() WHERE CallID = @CallID AND EventStatus = 0 AND (@ReservedOwnerContext IS NULL OR ReservedOwnerContext = @ReservedOwnerContext)",
                        Param("@ReservedOwnerContext", Normalize(ownerContext)),
                        Param("@CallID", callId.Value));
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "TelephonyIncomingCallService.ReleaseReservation", "release_reservation");
            }
        }

        /// <summary>
        /// Sets EventStatus to 1, records who consumed the row, and clears its reservation. There
        /// is no EventStatus filter here, so an already consumed row is overwritten with the new
        /// invoice data. An invoiceId that is null or not positive is stored as NULL, and
        /// ownerContext filters rows exactly as in ReleaseReservation.
        /// </summary>
        public static void MarkConsumed(long? callId, int? invoiceId, InvoiceSaleMode saleMode, string ownerContext = null)
        {
            if (!callId.HasValue || callId.Value <= 0)
            {
                return;
            }

            if (!EnsureSchemaReady())
            {
                return;
            }

            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    db.ExecuteNonQuery(
                        "UPDATE telephony_incoming_calls SET EventStatus = 1, ConsumedInvoiceID = @ConsumedInvoiceID, ConsumedSaleMode = @ConsumedSaleMode, ConsumedAt = NOW(), ConsumedByUserID = @ConsumedByUserID, ConsumedByMachine = @ConsumedByMachine, ReservedByUserID = NULL, ReservedByMachine = NULL, ReservedOwnerContext = NULL, ReservedUntil = NULL, UpdatedAt = NOW() WHERE CallID = @CallID AND (@ReservedOwnerContext IS NULL OR ReservedOwnerContext = @ReservedOwnerContext)",
                        Param("@ConsumedInvoiceID", invoiceId.HasValue && invoiceId.Value > 0 ? (object)invoiceId.Value : DBNull.Value),
                        Param("@ConsumedSaleMode", (int)saleMode),
                        Param("@ConsumedByUserID", CurrentUserIdOrDbNull()),
                        Param("@ConsumedByMachine", MachineNameOrDbNull()),
                        Param("@ReservedOwnerContext", Normalize(ownerContext)),
                        Param("@CallID", callId.Value));
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "TelephonyIncomingCallService.MarkConsumed", "mark_consumed");
            }
        }

        /// <summary>
        /// Runs the consume update on the caller's transaction and its connection, so the change
        /// commits or rolls back together with the caller's work. It returns silently when there is
        /// no call, no positive invoice id or no usable transaction.
        /// </summary>
        public static void MarkConsumedInTransaction(long? callId, int invoiceId, InvoiceSaleMode saleMode, MySqlTransaction transaction)
        {
            if (!callId.HasValue || callId.Value <= 0 || invoiceId <= 0 || transaction == null || transaction.Connection == null)
            {
                return;
            }

            if (!EnsureSchemaReady())
            {
                return;
            }

            try
            {
                using (MySqlCommand command = new MySqlCommand(
                    "UPDATE telephony_incoming_calls SET EventStatus = 1, ConsumedInvoiceID = @ConsumedInvoiceID, ConsumedSaleMode = @ConsumedSaleMode, ConsumedAt = NOW(), ConsumedByUserID = @ConsumedByUserID, ConsumedByMachine = @ConsumedByMachine, ReservedByUserID = NULL, ReservedByMachine = NULL, ReservedOwnerContext = NULL, ReservedUntil = NULL, UpdatedAt = NOW() WHERE CallID = @CallID AND (@ReservedOwnerContext IS NULL OR ReservedOwnerContext = @ReservedOwnerContext)",
                    transaction.Connection,
                    transaction))
                {
                    command.Parameters.AddRange(new MySqlParameter[]
                    {
                        Param("@ConsumedInvoiceID", invoiceId),
                        Param("@ConsumedSaleMode", (int)saleMode),
                        Param("@ConsumedByUserID", CurrentUserIdOrDbNull()),
                        Param("@ConsumedByMachine", MachineNameOrDbNull()),
                        Param("@ReservedOwnerContext", "StoreInvoiceService"),
                        Param("@CallID", callId.Value)
                    });
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "TelephonyIncomingCallService.MarkConsumedInTransaction", "mark_consumed_in_transaction");
            }
        }

        /// <summary>
        /// Only validates the table and never creates or alters it. The lock is checked twice so
        /// concurrent callers validate once. Any validation exception reaches the caller, and
        /// EnsureSchemaReady sorts it into a latched or a retryable failure.
        /// </summary>
        public static void EnsureSchema()
        {
            if (_schemaEnsured)
            {
                return;
            }

            lock (SchemaLock)
            {
                if (_schemaEnsured)
                {
                    return;
                }

                using (DatabaseAccess db = new DatabaseAccess())
                {
                    MelroliaSchemaContract.ValidateApplicationSchema(db, false);
                    MelroliaSchemaContract.ValidateRequiredColumns(
                        db,
                        TableName,
                        "CallID",
                        "CallGuid",
                        "CallerNumber",
                        "NormalizedPhone",
                        "CallerName",
                        "TargetExtension",
                        "LineName",
                        "SourceSystem",
                        "CallStatus",
                        "RawPayload",
                        "CallReceivedAt",
                        "CreatedAt",
                        "UpdatedAt",
                        "ReservedByUserID",
                        "ReservedByMachine",
                        "ReservedOwnerContext",
                        "ReservedUntil",
                        "ConsumedInvoiceID",
                        "ConsumedSaleMode",
                        "ConsumedAt",
                        "ConsumedByUserID",
                        "ConsumedByMachine");
                    MelroliaSchemaContract.ValidateRequiredIndexes(
                        db,
                        TableName,
                        "PRIMARY",
                        "IDX_TELEPHONY_CALLS_STATUS_RECEIVED",
                        "IDX_TELEPHONY_CALLS_RESERVATION",
                        "IDX_TELEPHONY_CALLS_CONSUMED_INVOICE");
                }

                // Set only after all three validation calls have returned without throwing.
                _schemaEnsured = true;
            }
        }

        /// <summary>
        /// Clears reservations on pending rows that expired more than staleMinutes ago; with 10,
        /// ReservedUntil must be earlier than NOW() minus ten minutes. A value of zero or less
        /// falls back to 10. Exceptions are not caught here.
        /// </summary>
        private static void CleanupStaleReservations(int staleMinutes)
        {
            if (staleMinutes <= 0)
            {
                staleMinutes = 10;
            }

            using (DatabaseAccess db = new DatabaseAccess())
            {
                db.ExecuteNonQuery(
                    "UPDATE telephony_incoming_calls SET ReservedByUserID = NULL, ReservedByMachine = NULL, ReservedOwnerContext = NULL, ReservedUntil = NULL, UpdatedAt = NOW() WHERE EventStatus = 0 AND ReservedUntil IS NOT NULL AND ReservedUntil < DATE_ADD(NOW(), INTERVAL @StaleMinutes MINUTE)",
                    new MySqlParameter("@StaleMinutes", -staleMinutes));
            }
        }

        /// <summary>
        /// Returns null when no row has the id. NULL text columns come back as empty strings
        /// through Convert.ToString, and a missing receive time is replaced by the local current
        /// time.
        /// </summary>
        private static TelephonyIncomingCallInfo LoadCallById(DatabaseAccess db, long callId)
        {
            DataTable dt = db.GetData(
                "SELECT CallID, CallGuid, CallerNumber, NormalizedPhone, CallerName, TargetExtension, LineName, SourceSystem, CallStatus, RawPayload, CallReceivedAt, ReservedByUserID, ReservedByMachine, ReservedOwnerContext, ReservedUntil FROM telephony_incoming_calls WHERE CallID = @CallID LIMIT 1",
                new MySqlParameter("@CallID", callId));
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            DataRow row = dt.Rows[0];
            return new TelephonyIncomingCallInfo
            {
                CallID = ConvertToInt64(row["CallID"]),
                CallGuid = Convert.ToString(row["CallGuid"] ?? string.Empty),
                CallerNumber = Convert.ToString(row["CallerNumber"] ?? string.Empty),
                NormalizedPhone = Convert.ToString(row["NormalizedPhone"] ?? string.Empty),
                CallerName = Convert.ToString(row["CallerName"] ?? string.Empty),
                TargetExtension = Convert.ToString(row["TargetExtension"] ?? string.Empty),
                LineName = Convert.ToString(row["LineName"] ?? string.Empty),
                SourceSystem = Convert.ToString(row["SourceSystem"] ?? string.Empty),
                CallStatus = Convert.ToString(row["CallStatus"] ?? string.Empty),
                CallReceivedAt = row["CallReceivedAt"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(row["CallReceivedAt"])
            };
        }

        /// <summary>
        /// Maps null to DBNull so the provider sends SQL NULL.
        /// </summary>
        private static MySqlParameter Param(string name, object value)
        {
            return new MySqlParameter(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// Maps null, empty or whitespace to DBNull and trims any other value, so blank inputs are
        /// stored as NULL.
        /// </summary>
        private static object Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// A user id of zero or less is treated as no user and stored as NULL.
        /// </summary>
        private static object CurrentUserIdOrDbNull()
        {
            int userId = global::App.AppSettings2.Default.CurrentUserID;
            return userId > 0 ? (object)userId : DBNull.Value;
        }

        private static string MachineNameOrDbNull()
        {
            // Falls back to an empty string, not DBNull.
            return Environment.MachineName ?? string.Empty;
        }

        /// <summary>
        /// Converts through the value's string form, so any integer type the provider returns is
        /// accepted. Null, DBNull or text that is not an integer (such as "12.5") gives 0, which
        /// callers read as no row.
        /// </summary>
        private static long ConvertToInt64(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }

            long result;
            return long.TryParse(Convert.ToString(value), out result) ? result : 0;
        }

        /// <summary>
        /// Fills the shared error log with the Database category, this table, and the reference tag
        /// that names the operation.
        /// </summary>
        private static void LogException(Exception ex, string context, string referenceNo)
        {
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, context, null, "telephony_incoming_calls", referenceNo, null, TableName, null, MelroliaErrorSeverity.Error);
        }
    }
}
