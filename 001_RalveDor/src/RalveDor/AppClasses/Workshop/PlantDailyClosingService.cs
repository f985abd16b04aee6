/*
 * Drives a plant's daily closing inside one DatabaseAccess transaction, and lets a closed day be
 * reopened. One private core holds the metric queries and takes a query delegate. Its two wrappers
 * run that core either through the shared _db or on a caller's open connection and transaction.
 * ExecuteDailyClosing and ReopenClosing catch every exception. Exceptions marked user-facing
 * become the returned message, and all others are logged through ErrorReporter.ReportError.
 * EnsureDayOpen is a static guard that other code calls inside its own transaction.
 * GetHistoricalClosings lists closings with optional date bounds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using Messages;
using ProjectReports;


namespace RalveDor.AppClasses.Workshop
{
    /// <summary>
    /// The single button behind "إقفال يومي / جردة نهاية اليوم في المحطة".
    /// 
    /// This service does NOT calculate a difference or write any
    /// physical-stock marker. What it does:
    ///   1. counts the day's orders/dispatches/deliveries/returns and trip
    ///      states;
    ///   2. requires every settled delivery of the day to be posted;
    ///   3. persists a daily closing snapshot of those facts.
    /// </summary>
    public sealed class PlantDailyClosingService
    {
        /// <summary>
        /// Filled by CalculateDayMetrics from the first row of each query; a query that returns no
        /// rows leaves its fields at 0, false or null.
        /// </summary>
        public sealed class DayMetrics
        {
            public DateTime Date       { get; set; }
            public int  OrdersCount    { get; set; }
            public int  DispatchesCount{ get; set; }
            public decimal DispatchedQtyM3 { get; set; }
            public decimal DeliveredQtyM3  { get; set; }
            public decimal ReturnedQtyM3   { get; set; }
            public int  ActiveMixersOnSite { get; set; }
            public int  UnpostedDeliveries { get; set; }
            public int  LabTestsCount      { get; set; }
            /// <summary>
            /// IsClosed, ClosingId, ClosingStatus and ClosedByName are set only when the
            /// closing-header query finds a row.
            /// </summary>
            public bool IsClosed           { get; set; }
            public long ClosingId          { get; set; }
            public string ClosingStatus    { get; set; }
            public string ClosedByName     { get; set; }
        }

        /// <summary>
        /// ClosingId is assigned as soon as the insert returns, before the audit write, so check
        /// Success before using it.
        /// </summary>
        public sealed class ClosingResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public long ClosingId { get; set; }
        }

        public const string AuditActionDayClosed = "PLANT_DAY_CLOSED";
        public const string AuditActionDayReopened = "PLANT_DAY_REOPENED";

        /// <summary>
        /// One DatabaseAccess per service instance, shared by the public metrics wrapper, both
        /// transactional operations and the history query.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>The public wrapper that reads through the shared database access.</summary>
        public DayMetrics CalculateDayMetrics(DateTime date, int? costCenterId = null)
        {
            return CalculateDayMetrics(date, costCenterId,
                (sql, pr) =>
                {
                    // Each query fills a fresh table, so results never carry over between the four
                    // metric queries.
                    DataTable tbl = new DataTable();
                    _db.GetData(sql, pr, tbl);
                    return tbl;
                });
        }

        /// <summary>
        /// Lets ExecuteDailyClosing read metrics on the same connection and transaction as its
        /// guards and insert.
        /// </summary>
        private static DayMetrics CalculateDayMetrics(MySqlConnection conn,
            MySqlTransaction tx, DateTime date, int? costCenterId)
        {
            return CalculateDayMetrics(date, costCenterId,
                (sql, pr) =>
                {
                    DataTable tbl = new DataTable();
                    using (var scmd = new MySqlCommand(sql, conn, tx))
                    {
                        // A null parameter array is allowed; parameters are added only when one is
                        // given.
                        if (pr != null) scmd.Parameters.AddRange(pr);
                        // MySql.Data allows one open reader per connection, so the adapter and
                        // command are disposed before the next query runs.
                        using (var sda = new MySqlDataAdapter(scmd)) sda.Fill(tbl);
                    }
                    return tbl;
                });
        }

        /// <summary>
        /// Runs four queries through getData in a fixed order: closing header, orders, dispatches,
        /// lab tests. Each result is read from row 0 only.
        /// </summary>
        private static DayMetrics CalculateDayMetrics(DateTime date, int? costCenterId,
            Func<string, MySqlParameter[], DataTable> getData)
        {
            var m = new DayMetrics { Date = date.Date };
            // Only a value above zero counts as a cost center. Null, 0 or a negative value picks
            // the unscoped fragment JFP() and leaves out the cTn() parameter.
            bool hasCc = costCenterId.HasValue && costCenterId.Value > 0;
            string scope = hasCc ? UiStrings.JFp() : UiStrings.JFP();

            var hdrParams = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.aWK(), MySqlDbType.Date) { Value = date.Date }
            };
            if (hasCc)
                hdrParams.Add(new MySqlParameter(UiStrings.cTn(), MySqlDbType.Int32) { Value = costCenterId.Value });

            // Closing header: is this day already closed, and by whom.
            var dh = getData(UiStrings.JFQ() + scope + UiStrings.JFq(), hdrParams.ToArray());
            // Any row means the day is already closed; extra rows are ignored.
            if (dh.Rows.Count > 0)
            {
                m.IsClosed = true;
                // Convert.ToInt64 throws on a DBNull id, and the exception propagates to the
                // caller.
                m.ClosingId = Convert.ToInt64(dh.Rows[0][UiStrings.cfS()]);
                m.ClosingStatus = Convert.ToString(dh.Rows[0][UiStrings.Bzd()]);
                m.ClosedByName = Convert.ToString(dh.Rows[0][UiStrings.Geh()]);
            }

            // Orders of this day.
            var dOrders = getData(UiStrings.JFR(), new[]
            {
                new MySqlParameter(UiStrings.aWK(), MySqlDbType.Date) { Value = date.Date }
            });
            if (dOrders.Rows.Count > 0)
                m.OrdersCount = Convert.ToInt32(dOrders.Rows[0][UiStrings.BDI()]);

            // Dispatches + volumes for this date, one round-trip.
            var dDisp = getData(UiStrings.JFr(),
                new[]
                {
                    new MySqlParameter(UiStrings.aWK(), MySqlDbType.DateTime)
                    { Value = date.Date },
                    new MySqlParameter(UiStrings.CfT(), MySqlDbType.DateTime)
                    { Value = date.Date.AddDays(1) }
                });
            if (dDisp.Rows.Count > 0)
            {
                var row = dDisp.Rows[0];
                // Convert.ToInt32 and Convert.ToDecimal throw on DBNull, so every one of the six
                // columns in this row needs a value.
                m.DispatchesCount   = Convert.ToInt32(row[UiStrings.JFS()]);
                m.DispatchedQtyM3   = Convert.ToDecimal(row[UiStrings.JFs()]);
                m.ReturnedQtyM3     = Convert.ToDecimal(row[UiStrings.JFT()]);
                m.DeliveredQtyM3    = Convert.ToDecimal(row[UiStrings.JFt()]);
                m.ActiveMixersOnSite = Convert.ToInt32(row[UiStrings.JFU()]);
                m.UnpostedDeliveries = Convert.ToInt32(row[UiStrings.JFu()]);
            }

            // Lab tests of this day.
            var dTests = getData(UiStrings.JFV(), new[]
            {
                new MySqlParameter(UiStrings.aWK(), MySqlDbType.Date) { Value = date.Date }
            });
            if (dTests.Rows.Count > 0)
                m.LabTestsCount = Convert.ToInt32(dTests.Rows[0][UiStrings.JFv()]);

            return m;
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator in audit text, whatever the
        /// user's locale.
        /// </summary>
        private static string Invariant(decimal value)
        {
            return value.ToString(UiStrings.aYG(), System.Globalization.CultureInfo.InvariantCulture);
        }

        public ClosingResult ExecuteDailyClosing(DateTime date, int? costCenterId,
            string notes, int currentUserId)
        {
            var res = new ClosingResult();
            // Null notes are stored as an empty string, and surrounding whitespace is removed.
            notes = (notes ?? string.Empty).Trim();
            bool hasCc = costCenterId.HasValue && costCenterId.Value > 0;

            try
            {
                // A throw anywhere inside the lambda skips the remaining steps and lands in one of
                // the catch blocks below. Success is therefore never set for a partial run.
                _db.InTransaction((conn, tx) =>
                {
                    // Duplicate-close guard for the same date and cost center.
                    using (var cmd = new MySqlCommand(
                               MessageTexts.aOJ() + (hasCc ? MessageTexts.aOK() : MessageTexts.aOj()) + MessageTexts.aOk(), conn, tx))
                    {
                        cmd.Parameters.Add(new MySqlParameter(UiStrings.aWK(), MySqlDbType.Date) { Value = date.Date });
                        if (hasCc)
                            cmd.Parameters.Add(new MySqlParameter(UiStrings.cTn(), MySqlDbType.Int32) { Value = costCenterId.Value });
                        // Any scalar other than null or DBNull means a closing already exists for
                        // this date, and for this cost center when one is scoped.
                        var existing = cmd.ExecuteScalar();
                        if (existing != null && existing != DBNull.Value)
                            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                                UiStrings.JFz() + date.ToString(UiStrings.hy()) + MessageTexts.aOL()));
                    }

                    // Every settled delivery of the day must be posted first.
                    int unposted = ConcreteDeliveryPostingService.CountUnpostedSettled(conn, tx, date);
                    if (unposted > 0)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                            MessageTexts.aOl() + date.ToString(UiStrings.hy())
                            + MessageTexts.aOM() + unposted.ToString()
                            + MessageTexts.aOm() + Environment.NewLine
                            + MessageTexts.aON()));

                    // Metrics are read only after both guards pass, so a refused closing runs no
                    // metric queries.
                    var metrics = CalculateDayMetrics(conn, tx, date, costCenterId);

                    var pList = new List<MySqlParameter>
                    {
                        new MySqlParameter(UiStrings.aWK(), MySqlDbType.Date) { Value = date.Date },
                        new MySqlParameter(MessageTexts.aOn(), MySqlDbType.Int32) { Value = metrics.OrdersCount },
                        new MySqlParameter(MessageTexts.aOO(), MySqlDbType.Decimal) { Value = metrics.DispatchedQtyM3 },
                        new MySqlParameter(MessageTexts.aOo(), MySqlDbType.Decimal) { Value = metrics.DeliveredQtyM3 },
                        new MySqlParameter(MessageTexts.aOP(), MySqlDbType.Decimal) { Value = metrics.ReturnedQtyM3 },
                        new MySqlParameter(UiStrings.BZf(), MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value },
                        new MySqlParameter(UiStrings.bLT(), MySqlDbType.Int32) { Value = currentUserId > 0 ? (object)currentUserId : DBNull.Value },
                    };
                    if (hasCc)
                        pList.Add(new MySqlParameter(UiStrings.cTn(), MySqlDbType.Int32) { Value = costCenterId.Value });

                    // The middle of the SQL switches between cTn() and CWK() to match whether the
                    // cTn() parameter was added to pList.
                    using (var cmd = new MySqlCommand(
                               MessageTexts.aOp() + (hasCc ? UiStrings.cTn() : UiStrings.CWK())
                               + MessageTexts.aOQ(), conn, tx))
                    {
                        cmd.Parameters.AddRange(pList.ToArray());
                        // Convert.ToInt64 turns a null scalar into 0 and throws on DBNull; a throw
                        // here ends in the generic catch.
                        res.ClosingId = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    // Audit: one journal row per closing, not per trip.
                    new AuditTrailService(conn, tx).Log(
                        UiStrings.blM(),
                        UiStrings.cfr(),
                        res.ClosingId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        MessageTexts.aOq() + date.ToString(UiStrings.hy())
                        + MessageTexts.aOR() + metrics.OrdersCount.ToString()
                        + MessageTexts.aOg() + Invariant(metrics.DispatchedQtyM3)
                        + MessageTexts.aOH() + Invariant(metrics.DeliveredQtyM3)
                        + MessageTexts.aOh() + Invariant(metrics.ReturnedQtyM3) + MessageTexts.aOI(),
                        currentUserId,
                        null,
                        hasCc ? costCenterId : null);
                });

                // Reached only when InTransaction returns without throwing.
                res.Success = true;
                res.Message = UiStrings.JFW();
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                res.Success = false;
                // Covers the duplicate-close and unposted-delivery errors above, and any other
                // exception marked user-facing; its own text is shown.
                res.Message = ex.Message;
            }
            catch (Exception ex)
            {
                res.Success = false;
                // ReportError logs the exception and returns the JFX() text, with the log token
                // appended when the logger returns one.
                res.Message = ErrorReporter.ReportError(ex, UiStrings.JFw(), UiStrings.JFX());
            }
            return res;
        }

        /// <summary>فتح الجردة اليومية مرة أخرى (reopen).</summary>
        public bool ReopenClosing(long closingId, out string error)
        {
            // A closingId of zero or less returns false with error still null, before any
            // permission or database check.
            error = null;
            if (closingId <= 0) return false;
            // Permission for the aGh() key is required, and reopening needs CanDelete; a null
            // permission object counts as denied.
            var perm = RalveDor.Permission.PermissionService.For(UiStrings.aGh());
            if (perm == null || !perm.CanDelete)
            {
                error = UiStrings.JFx();
                return false;
            }

            try
            {
                _db.InTransaction((conn, tx) =>
                {
                    string snapshot;
                    // The closing row is read before the update so its values can go into the
                    // audit entry; a missing row becomes a user-facing error.
                    using (var scmd = new MySqlCommand(MessageTexts.aOE(), conn, tx))
                    {
                        scmd.Parameters.Add(new MySqlParameter(UiStrings.adn(), MySqlDbType.Int64) { Value = closingId });
                        // The reader is disposed before the update, because MySql.Data allows only
                        // one open reader per connection.
                        using (var sreader = scmd.ExecuteReader())
                        {
                            if (!sreader.Read())
                                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(MessageTexts.aOe()));
                            // Columns are read by position. Position 0 is a date and positions 1
                            // and 2 are turned into text. Positions 3 to 5 are decimals formatted
                            // by Invariant. A DBNull date or decimal throws and ends in the
                            // generic catch.
                            snapshot = MessageTexts.aOF() + Convert.ToDateTime(sreader.GetValue(0)).ToString(UiStrings.hy())
                                + MessageTexts.aOf() + sreader.GetValue(1)?.ToString() + MessageTexts.aOG()
                                + sreader.GetValue(2)?.ToString() + MessageTexts.aOg() + Invariant(Convert.ToDecimal(sreader.GetValue(3)))
                                + MessageTexts.aOH() + Invariant(Convert.ToDecimal(sreader.GetValue(4)))
                                + MessageTexts.aOh() + Invariant(Convert.ToDecimal(sreader.GetValue(5))) + MessageTexts.aOI();
                        }
                    }

                    using (var ucmd = new MySqlCommand(MessageTexts.aOi(), conn, tx))
                    {
                        ucmd.Parameters.Add(new MySqlParameter(UiStrings.adn(), MySqlDbType.Int64) { Value = closingId });
                        // The read above has already confirmed, inside this transaction, that the
                        // id exists.
                        ucmd.ExecuteNonQuery();
                    }

                    // The audit entry is written inside this same transaction,
                    // after the update succeeds. If the audit insert fails the
                    // whole reopen rolls back.
                    new AuditTrailService(conn, tx).Log(
                        UiStrings.blh(),
                        UiStrings.cfr(),
                        closingId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        snapshot, global::App.AppSettings2.Default.CurrentUserID,
                        null, null);
                });
                // True only after the whole transactional lambda completed.
                return true;
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                error = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is logged, and the returned JFy()-based text goes back
                // through the out parameter.
                error = ErrorReporter.ReportError(ex, UiStrings.JFY(), UiStrings.JFy());
                return false;
            }
        }

        /// <summary>Blocks manual entry on a day that is already closed.</summary>
        public static void EnsureDayOpen(MySqlConnection conn, MySqlTransaction tx, DateTime date)
        {
            // Runs on the caller's connection and transaction, and throws a user-facing exception
            // rather than returning a flag. Only the date is bound.
            using (var cmd = new MySqlCommand(UiStrings.JFZ(), conn, tx))
            {
                cmd.Parameters.Add(new MySqlParameter(UiStrings.aWK(), MySqlDbType.Date) { Value = date.Date });
                // A null scalar converts to 0, which counts as open; any count above zero blocks
                // the entry.
                int n = Convert.ToInt32(cmd.ExecuteScalar());
                if (n > 0)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        UiStrings.JFz() + date.ToString(UiStrings.hy()) + UiStrings.JfA()));
            }
        }

        public DataTable GetHistoricalClosings(DateTime? fromDate = null, DateTime? toDate = null)
        {
            // Each bound adds its clause and its parameter together, which keeps the two lists in
            // step. Time parts are dropped through .Date.
            var dt = new DataTable();
            var clauses = new List<string>();
            var parms = new List<MySqlParameter>();
            if (fromDate.HasValue) { clauses.Add(UiStrings.Jfa());
                parms.Add(new MySqlParameter(UiStrings.bqQ(), MySqlDbType.Date) { Value = fromDate.Value.Date }); }
            if (toDate.HasValue) { clauses.Add(UiStrings.JfB());
                parms.Add(new MySqlParameter(UiStrings.dEU(), MySqlDbType.Date) { Value = toDate.Value.Date }); }
            // With both bounds, the filter is bYy() + Jfa() + axl() + JfB(); with neither, it is
            // empty and the base query runs unfiltered.
            string where = clauses.Count > 0 ? UiStrings.bYy() + string.Join(UiStrings.axl(), clauses) : string.Empty;
            _db.GetData(UiStrings.Jfb() + where + UiStrings.JfC(), parms.ToArray(), dt);
            return dt;
        }

    }
}
