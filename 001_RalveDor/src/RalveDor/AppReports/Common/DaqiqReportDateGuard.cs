/*
 * Sets up report date pickers so they stay inside one fiscal year. GetDefaultRange reads a fiscal
 * year's bounds and closed flag through TryGetFiscalYearInfo and derives default From and To
 * dates. ApplyDefaultRange writes those dates into two DateEdit controls as limits and values,
 * while NormalizeRange and ClampToFiscalYear pull existing picks back into the year. Each database
 * read goes through TryGetFiscalYearInfo, and unexpected errors are logged and rethrown marked
 * user-facing. The global alias lets other code use the MelroliaReportDateGuard name for this
 * class.
 */
global using MelroliaReportDateGuard = RalveDor.AppReports.Common.DaqiqReportDateGuard;
using DevExpress.XtraEditors;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Data;

namespace RalveDor.AppReports.Common
{
    public static class DaqiqReportDateGuard
    {
        /// <summary>
        /// Result of GetDefaultRange, filled only inside this assembly through the internal
        /// setters. DefaultFrom always equals FiscalStart, and DefaultTo is placed inside the year
        /// as traced in GetDefaultRange.
        /// </summary>
        public sealed class FiscalDateRange
        {
            public DateTime FiscalStart { get; internal set; }
            public DateTime FiscalEnd { get; internal set; }
            public DateTime DefaultFrom { get; internal set; }
            public DateTime DefaultTo { get; internal set; }
            public bool IsClosed { get; internal set; }
        }

        /// <summary>
        /// Each editor that is not null gets both bounds and its default value; a null editor is
        /// skipped, so one side can be set up alone. The range is returned so callers can read
        /// IsClosed or the bounds without a second query.
        /// </summary>
        public static FiscalDateRange ApplyDefaultRange(DateEdit fromEditor, DateEdit toEditor,
            int fiscalYearId = 0, DateTime? referenceDate = null)
        {
            var range = GetDefaultRange(fiscalYearId, referenceDate);

            if (fromEditor != null)
            {
                fromEditor.Properties.MinValue = range.FiscalStart;
                fromEditor.Properties.MaxValue = range.FiscalEnd;
                fromEditor.DateTime = range.DefaultFrom;
            }

            if (toEditor != null)
            {
                toEditor.Properties.MinValue = range.FiscalStart;
                toEditor.Properties.MaxValue = range.FiscalEnd;
                toEditor.DateTime = range.DefaultTo;
            }

            return range;
        }

        public static FiscalDateRange GetDefaultRange(int fiscalYearId = 0, DateTime? referenceDate = null)
        {
            // Only the date part counts, so a referenceDate carrying a time compares cleanly with
            // the fiscal bounds, which are also truncated to dates.
            var today = (referenceDate ?? DateTime.Today).Date;
            // A non-positive id means the active fiscal year from the application settings.
            int fyId = fiscalYearId > 0 ? fiscalYearId : global::App.AppSettings2.Default.ActiveFiscalYearID;

            DateTime fyStart;
            DateTime fyEnd;
            bool isClosed;

            try
            {
                // When no row is found or the id is not positive, the calendar year of the
                // reference date stands in, e.g. 2024-03-15 gives 2024-01-01 to 2024-12-31, open.
                // Only exceptions, such as a failed query, reach the catch below.
                if (!TryGetFiscalYearInfo(fyId, out fyStart, out fyEnd, out isClosed))
                {
                    fyStart = new DateTime(today.Year, 1, 1);
                    fyEnd = new DateTime(today.Year, 12, 31);
                    isClosed = false;
                }
            }
            catch (Exception ex)
            {
                // Logging is best effort: if LogException itself throws, that failure is logged as
                // non-critical and the error number stays empty, so the message below leaves it
                // out.
                string logNumber = string.Empty;
                try
                {
                    logNumber = DaqiqErrorHandling.LogException(
                        ex,
                        DaqiqErrorCategory.Reporting,
                        "ReportDefaultDateRangeStrict",
                        sourceService: "DefaultDateRange",
                        severity: DaqiqErrorSeverity.Error);
                }
                catch (Exception logEx)
                {
                    DaqiqErrorHandling.LogNonCritical(
                        logEx,
                        "ReportDateGuard.StrictFiscalRange.Log",
                        DaqiqErrorCategory.Reporting,
                        sourceService: "DefaultDateRange",
                        severity: DaqiqErrorSeverity.Info);
                }

                // The original exception is kept as the inner exception, and MarkUserFacing flags
                // the wrapper as a user-facing error.
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعذر تحديد نطاق التواريخ الافتراضي للسنة المالية الفعالة." + Environment.NewLine +
                    "لا يسمح النظام باستخدام التاريخ الحالي كبديل عندما تكون النافذة المالية غير معروفة." +
                    (string.IsNullOrWhiteSpace(logNumber) ? string.Empty : System.Environment.NewLine + "رقم الخطأ: " + logNumber + "."),
                    ex));
            }

            DateTime defaultTo;
            // Example for a 2023-01-01 to 2023-12-31 year: today 2024-03-15 gives 2023-12-31,
            // today 2022-11-05 gives 2023-01-01, and today 2023-06-10 gives 2023-06-10 unless the
            // year is closed, in which case DefaultTo is always 2023-12-31.
            if (isClosed || today > fyEnd)
                defaultTo = fyEnd;
            else if (today < fyStart)
                defaultTo = fyStart;
            else
                defaultTo = today;

            return new FiscalDateRange
            {
                FiscalStart = fyStart,
                FiscalEnd = fyEnd,
                DefaultFrom = fyStart,
                DefaultTo = defaultTo,
                IsClosed = isClosed,
            };
        }

        /// <summary>
        /// Does nothing unless both editors exist, and reads the fiscal range again on every call.
        /// An empty editor takes its default; both ends are then clamped into the year, and if From
        /// is after To, To is raised to From, e.g. From 2024-05-10 and To 2024-04-01 in a 2024 year
        /// both end up as 2024-05-10.
        /// </summary>
        public static void NormalizeRange(DateEdit fromEditor, DateEdit toEditor, int fiscalYearId = 0)
        {
            if (fromEditor == null || toEditor == null) return;

            var range = GetDefaultRange(fiscalYearId);
            DateTime from = fromEditor.EditValue == null ? range.DefaultFrom : fromEditor.DateTime.Date;
            DateTime to = toEditor.EditValue == null ? range.DefaultTo : toEditor.DateTime.Date;

            if (from < range.FiscalStart) from = range.FiscalStart;
            if (from > range.FiscalEnd) from = range.FiscalEnd;
            if (to < range.FiscalStart) to = range.FiscalStart;
            if (to > range.FiscalEnd) to = range.FiscalEnd;
            if (from > to) to = from;

            fromEditor.DateTime = from;
            toEditor.DateTime = to;
        }

        public static DateTime ClampToFiscalYear(DateTime date, int fiscalYearId, DateEdit editor = null)
        {
            // A non-positive id disables clamping and returns the date with its time stripped,
            // with no database lookup.
            if (fiscalYearId <= 0) return date.Date;

            // The catch below skips exceptions that IsUserFacingValidation accepts, so they
            // propagate unchanged and unlogged; any other failure is logged and rewrapped.
            try
            {
                DateTime fyStart, fyEnd;
                // A missing fiscal-year row is an error here, unlike GetDefaultRange, which falls
                // back to the calendar year.
                if (!TryGetFiscalYearRange(fiscalYearId, out fyStart, out fyEnd))
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "تعذر تحديد نطاق التواريخ للسنة المالية رقم " + fiscalYearId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + System.Environment.NewLine +
                        "رجاءً أعد تحميل قائمة السنوات المالية قبل تنفيذ التقرير."));

                var d = date.Date;
                if (d < fyStart) d = fyStart;
                if (d > fyEnd) d = fyEnd;

                // The editor is written only when clamping changed the date; a disposed editor or
                // a rejected value is ignored, and the clamped date is still returned.
                if (d != date.Date && editor != null && !editor.IsDisposed)
                {
                    try { editor.DateTime = d; }
                    catch (ObjectDisposedException) { }
                    catch (ArgumentOutOfRangeException) { }
                }

                return d;
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                string logNumber = string.Empty;
                try
                {
                    logNumber = DaqiqErrorHandling.LogException(
                        ex,
                        DaqiqErrorCategory.Reporting,
                        "ReportDateClampStrict",
                        sourceService: "ClampToFiscalYear",
                        severity: DaqiqErrorSeverity.Error);
                }
                catch (Exception logEx)
                {
                    DaqiqErrorHandling.LogNonCritical(
                        logEx,
                        "ReportDateGuard.ClampToFiscalYear.Log",
                        DaqiqErrorCategory.Reporting,
                        sourceService: "ClampToFiscalYear",
                        severity: DaqiqErrorSeverity.Info);
                }

                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعذر مطابقة تاريخ التقرير مع السنة المالية المحددة." + System.Environment.NewLine +
                    "لن يتم تصحيحه بصمت حتى لا يتغير النطاق المالي دون علم المستخدم." +
                    (string.IsNullOrWhiteSpace(logNumber) ? string.Empty : System.Environment.NewLine + "رقم الخطأ: " + logNumber + "."),
                    ex));
            }
        }

        /// <summary>
        /// Same lookup as TryGetFiscalYearInfo, with the closed flag discarded.
        /// </summary>
        public static bool TryGetFiscalYearRange(int fiscalYearId, out DateTime start, out DateTime end)
        {
            bool isClosed;
            return TryGetFiscalYearInfo(fiscalYearId, out start, out end, out isClosed);
        }

        public static bool TryGetFiscalYearInfo(int fiscalYearId, out DateTime start, out DateTime end, out bool isClosed)
        {
            // On false the outputs stay MinValue, MaxValue and not closed, so a caller that
            // ignores the return value clamps nothing.
            start = DateTime.MinValue;
            end = DateTime.MaxValue;
            isClosed = false;

            if (fiscalYearId <= 0) return false;

            using (var cls = new DatabaseAccess())
            {
                var dt = new DataTable();
                // The id is passed as a parameter, and LIMIT 1 keeps only the first matching row.
                cls.GetData(
                    "SELECT fiscal_start, fiscal_end, is_closed FROM fiscal_years WHERE fiscal_year_id = @fid LIMIT 1",
                    new[] { new MySqlParameter("@fid", MySqlDbType.Int32) { Value = fiscalYearId } },
                    dt);

                if (dt.Rows.Count == 0) return false;

                // Dates are truncated to midnight. A NULL column makes Convert throw
                // InvalidCastException, which GetDefaultRange and ClampToFiscalYear turn into
                // their user-facing errors.
                start = Convert.ToDateTime(dt.Rows[0]["fiscal_start"]).Date;
                end = Convert.ToDateTime(dt.Rows[0]["fiscal_end"]).Date;
                isClosed = Convert.ToBoolean(dt.Rows[0]["is_closed"]);
                return true;
            }
        }
    }
}
