/*
 * Decides whether an existing invoice can still be edited by the current role. The allowed minutes
 * come from the permission policy, and the invoice's age and payment state come from one database
 * row. Role 1 is never limited. Any role other than 1 or 2 is locked out of invoices that are
 * fully paid with settlement status 1 or 7. DescribeClosedWindow turns the outputs of
 * IsEditWindowClosed into the message shown to the user.
 */
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using System;
using System.Data;

namespace RalveDor.AppClasses.Invoice
{
    /// <summary>
    /// Invoice editing window policy: the allowed minutes come from the current permission policy.
    /// 0 = ללא הגבלה.
    /// </summary>
    public static class InvoiceEditWindowGuard
    {
        /// <summary>הגדרה מפורשת: אין הגבלת זמן עריכה בחלון העריכה.</summary>
        public const int Unlimited = 0;

        /// <summary>
        /// Returned in minutesAllowed when the invoice is fully paid and settled
        /// and the current role is neither 1 nor 2.
        /// </summary>
        public const int PaidSettledLockCode = -1;

        /// <summary>
        /// Role 1 gets Unlimited. A missing role (id 0 or less) or a negative policy value throws
        /// rather than guessing. The value is the seventh item of the current policy tuple, and 0
        /// means no limit.
        /// </summary>
        private static int GetAllowedMinutesForCurrentUser()
        {
            if (PermissionService.CurrentRoleId == 1)
                return Unlimited;

            if (PermissionService.CurrentRoleId <= 0)
                throw new InvalidOperationException(StrMessages.Get("InvoiceEditPermMissing"));

            var allowed = PermissionService.CurrentPolicy.Item7;
            if (allowed < 0)
                throw new InvalidOperationException(StrMessages.Get("InvoiceEditPolicyWrong"));
            return allowed;
        }

        public static bool IsEditWindowClosed(int invoiceId, out int minutesAllowed, out int minutesElapsed)
        {
            // Read before the early returns, so a missing role or a bad policy throws even for an
            // unsaved invoice.
            minutesAllowed = GetAllowedMinutesForCurrentUser();
            minutesElapsed = 0;

            // Unsaved invoices (id 0 or less) have no window to close.
            if (invoiceId <= 0) return false;
            if (PermissionService.CurrentRoleId == 1) return false;

            GetInvoiceTimingInfo(invoiceId, out var minutesElapsedDecimal, out var isPaidSettledRow);

            // A negative age means the sale date lies in the future, which this check treats as an
            // error.
            if (minutesElapsedDecimal < 0)
                throw new InvalidOperationException(StrMessages.Get("InvoiceEditFutureSaleDate"));

            // Floor toward 0 then compare with >= for strict boundary:
            // 149.999999 => 149, 150.000000 => 150, 150.500000 => 150.
            minutesElapsed = (int)Math.Min(int.MaxValue, Math.Floor(minutesElapsedDecimal));

            // רק roleId=1 ו-roleId=2 יכולים לערוך חשבונית PAID+Settled.
            bool paidSettledLocked = isPaidSettledRow
                && PermissionService.CurrentRoleId != 1
                && PermissionService.CurrentRoleId != 2;
            // The paid-and-settled lock applies before and regardless of the time limit. The -1
            // code tells DescribeClosedWindow to show the lock message.
            if (paidSettledLocked)
            {
                minutesAllowed = PaidSettledLockCode;
                return true;
            }

            // With a limit of 150, an age of 149.9 stays open and an age of 150.0 is closed,
            // because the unfloored decimal age is compared.
            if (minutesAllowed <= 0) return false; // Unlimited

            // Strict policy: editable up to elapsed < allowed; must be CLOSED when elapsed >= allowed
            return minutesElapsedDecimal >= minutesAllowed;
        }

        /// <summary>
        /// Numbers get the current culture's group separator, e.g. 1500 is shown as "1,500" under
        /// an English culture.
        /// </summary>
        public static string DescribeClosedWindow(int minutesAllowed, int minutesElapsed)
        {
            if (minutesAllowed == PaidSettledLockCode)
                return StrMessages.Get("InvoiceEditWindowLockedPaidSettled");
            return StrMessages.Get("InvoiceEditWindowClosedPrefix") + minutesElapsed.ToString("#,0") + StrMessages.Get("InvoiceEditWindowClosedMid") + minutesAllowed.ToString("#,0") + StrMessages.Get("InvoiceEditWindowClosedSuffix");
        }

        /// <summary>
        /// Expects at least one row and reads only the first. A missing row or an empty age throws.
        /// Database and format errors are rewrapped with a message, and other exceptions pass
        /// through as they are.
        /// </summary>
        private static void GetInvoiceTimingInfo(int invoiceId, out decimal minutesElapsed, out bool isPaidSettledRow)
        {
            minutesElapsed = 0;
            isPaidSettledRow = false;

            try
            {
                using (var db = new RalveDor.Classes.DatabaseAccess())
                {
                    string sql = StrMessages.Get("InvoiceEditTimingSql");

                    var p = new[] { new MySqlParameter(StrMessages.Get("InvoiceEditTimingSqlParamInvoiceId"), invoiceId) };
                    using (var dt = db.GetData(sql, p))
                    {
                        if (dt == null || dt.Rows.Count == 0)
                            throw new InvalidOperationException(StrMessages.Get("InvoiceEditNoInvoiceTiming"));

                        var row = dt.Rows[0];
                        object elapsedObj = row[StrMessages.Get("InvoiceEditTimingColAge")];
                        if (elapsedObj == null || elapsedObj == DBNull.Value)
                            throw new InvalidOperationException(StrMessages.Get("InvoiceEditElapsedMinutesEmpty"));

                        // Example: a raw age of 9,000,000,000 becomes 150 minutes.
                        minutesElapsed = Convert.ToDecimal(elapsedObj) / 60000000m;

                        decimal paidAmount = Convert.ToDecimal(row[StrMessages.Get("InvoiceEditTimingColPaidAmount")]);
                        decimal totalAmount = Convert.ToDecimal(row[StrMessages.Get("InvoiceEditTimingColTotalAmount")]);
                        int settlementStatus = Convert.ToInt32(row[StrMessages.Get("InvoiceEditTimingColSettlementStatus")]);
                        // Example: total 100, paid 100, status 7 marks the row paid-and-settled. A
                        // zero total never does.
                        if (totalAmount > decimal.Zero && paidAmount >= totalAmount
                            && (settlementStatus == 1
                                || settlementStatus == 7))
                        {
                            isPaidSettledRow = true;
                        }
                    }
                }
            }
            catch (MySqlException ex)
            {
                throw new InvalidOperationException(StrMessages.Get("InvoiceEditTimingDbError"), ex);
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException(StrMessages.Get("InvoiceEditTimingParseError"), ex);
            }
        }
    }
}
