/*
 * Provides three groups of helpers: thin facades over a lookup cache for invoice screens, guard
 * wrappers around invoice numbering setup, and a disposable timing scope that writes slow
 * operations to a per-day log file. The global alias lets the name DaqiqPerformanceScope refer to
 * MelroliaPerformanceScope across the whole project. A scope starts a stopwatch when it is
 * created. On Dispose it compares the elapsed time with its threshold and may append one line. All
 * log writes go through a shared lock, which also runs a purge of old log files at most once a
 * day. Whether diagnostics are enabled is checked from marker files on first use and then cached
 * in a static field.
 */
global using DaqiqPerformanceScope = RalveDor.Classes.MelroliaPerformanceScope;
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraBars.ToolbarForm;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraPrinting;
using ListView = System.Windows.Forms.ListView;
using MessageBox = System.Windows.MessageBox;

namespace RalveDor.Classes
{
    /// <summary>
    /// Each method forwards its arguments unchanged to the matching MelroliaLookupCacheService call
    /// and adds no caching or filtering of its own.
    /// </summary>
    public static class InvoiceLookupRefreshService
    {
        public static DataTable GetAccounts(bool forceReload = false)
        {
            return MelroliaLookupCacheService.GetInvoiceAccounts(forceReload);
        }

        public static DataTable GetCashBoxes(bool forceReload = false)
        {
            return MelroliaLookupCacheService.GetCashBoxes(forceReload);
        }

        public static DataTable GetStores(bool forceReload = false)
        {
            return MelroliaLookupCacheService.GetStores(forceReload);
        }

        public static DataTable GetItemCategories(bool forceReload = false)
        {
            return MelroliaLookupCacheService.GetItemCategories(forceReload);
        }

        public static DataTable GetItemsForPos(bool includeItemsWithoutMovement, int? storeIdForFill, bool forceReload = false)
        {
            return MelroliaLookupCacheService.GetItemsByStore(includeItemsWithoutMovement, storeIdForFill, forceReload);
        }

        public static DataTable GetCostCenters(bool forceReload = false)
        {
            return MelroliaLookupCacheService.GetCostCenters(forceReload);
        }

        public static DataTable GetCurrencies(bool forceReload = false)
        {
            return MelroliaLookupCacheService.GetCurrencies(forceReload);
        }
    }
    public static class InvoiceNumberConcurrencyService
    {

        public static void EnsureNumberingSchema(Invoice invoice)
        {
            if (invoice == null)
            {
                throw new ArgumentNullException("invoice");
            }

            invoice.EnsureInvoiceNumberingSchema();
        }

        /// <summary>
        /// The POS flag is set on the invoice before PreparePosNumberingScope runs; a null invoice
        /// throws before either step.
        /// </summary>
        public static void PreparePosGlobalScope(Invoice invoice)
        {
            if (invoice == null)
            {
                throw new ArgumentNullException("invoice");
            }

            invoice.UsePosNumberingScope = true;
            invoice.PreparePosNumberingScope();
        }

        /// <summary>
        /// Throws only when there is no transaction. The message is a fixed text with sourceForm
        /// appended, and a null sourceForm is treated as empty.
        /// </summary>
        public static void ValidateInvoiceWillBeSavedInsideTransaction(MySql.Data.MySqlClient.MySqlTransaction transaction, string sourceForm)
        {
            if (transaction == null)
            {

                throw new InvalidOperationException("maa.quh.bvn" + (sourceForm ?? string.Empty));
            }
        }
    }

    public sealed class MelroliaPerformanceScope : IDisposable
    {
        private readonly string _operationName;
        private readonly int _slowThresholdMs;

        
        
        /// <summary>
        /// Used as the threshold when diagnostics are off. An elapsed time shorter than about 24.8
        /// days never reaches it, so Dispose returns without writing.
        /// </summary>
        private const int NeverWriteThresholdMs = int.MaxValue;

        private static readonly object SyncRoot = new object();
        private const int PerformanceLogRetentionDays = 14;
        private static DateTime _lastPurgeDay = DateTime.MinValue;
        private readonly Stopwatch _watch;
        private bool _disposed;
        /// <summary>
        /// Holds 0 when not yet checked, 1 when enabled and 2 when disabled. Only the getter sets
        /// it, so a marker file created after the first check is not noticed while the process
        /// runs.
        /// </summary>
        private static int _diagnosticsState;

        public static bool IsDiagnosticsEnabled
        {
            get
            {
                if (_diagnosticsState != 0)
                {
                    return _diagnosticsState == 1;
                }

                bool enabled = false;
                try
                {
                    // Diagnostics are on if either marker file exists, one in a subfolder of the
                    // log root and one directly in it. Any exception during the check counts as
                    // disabled.
                    enabled = File.Exists(Path.Combine(GetLogRoot(), "maa.quh.bvO", "maa.quh.bvo")) ||
                              File.Exists(Path.Combine(GetLogRoot(), "maa.quh.bvo"));
                }
                catch
                {
                    enabled = false;
                }

                _diagnosticsState = enabled ? 1 : 2;
                return enabled;
            }
        }

        private MelroliaPerformanceScope(string operationName, int slowThresholdMs)
        {
            _operationName = string.IsNullOrWhiteSpace(operationName) ? "maa.quh.bvP" : operationName.Trim();
            // A zero or negative threshold becomes 700 ms, so Begin("x", 0) writes only when the
            // operation takes at least 700 ms.
            _slowThresholdMs = slowThresholdMs <= 0 ? 700 : slowThresholdMs;
            _watch = Stopwatch.StartNew();
        }

        
        
        public static MelroliaPerformanceScope Begin(string operationName, int slowThresholdMs = 700)
        {
            return new MelroliaPerformanceScope(operationName, slowThresholdMs);
        }

        public static MelroliaPerformanceScope BeginAlways(string operationName)
        {
            // With diagnostics on, the threshold is 1 ms, so every run of 1 ms or more is logged
            // and a run of 0 ms is skipped because 0 < 1.
            return new MelroliaPerformanceScope(operationName, IsDiagnosticsEnabled ? 1 : NeverWriteThresholdMs);
        }

        public void Dispose()
        {
            // A second Dispose does nothing. _disposed is set before the try block, so a failed
            // write is not retried.
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            try
            {
                _watch.Stop();
                long elapsedMs = _watch.ElapsedMilliseconds;

                // With a threshold of 700, an elapsed time of 699 returns here and 700 is written.
                if (elapsedMs < _slowThresholdMs)
                {
                    return;
                }

                WriteToPerformanceLog(string.Format("maa.quh.bvp", _operationName, elapsedMs));
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Unlike Dispose, which looks only at the threshold, this writes only when diagnostics are
        /// enabled. A blank operation name or detail is replaced with fixed text.
        /// </summary>
        public static void LogPoint(string operationName, string details = null)
        {
            if (!IsDiagnosticsEnabled)
            {
                return;
            }

            try
            {
                WriteToPerformanceLog(string.Format("maa.quh.bvQ",
                    string.IsNullOrWhiteSpace(operationName) ? "maa.quh.bvq" : operationName.Trim(),
                    string.IsNullOrWhiteSpace(details) ? "maa.quh.aG" : details.Trim()));
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Sends the exception to the shared error handler at Info severity whether or not
        /// diagnostics are on. A null exception is ignored, and any failure in logging is
        /// swallowed.
        /// </summary>
        public static void LogException(string operationName, Exception ex)
        {
            try
            {
                if (ex == null)
                {
                    return;
                }

                RalveDor.Models.DaqiqErrorHandling.LogNonCritical(
                    ex,
                    string.IsNullOrWhiteSpace(operationName) ? "maa.quh.bvR" : operationName.Trim(),
                    RalveDor.Models.DaqiqErrorCategory.General,
                    sourceForm: null,
                    sourceService: "maa.quh.bvr",
                    severity: RalveDor.Models.DaqiqErrorSeverity.Info);
            }
            catch (Exception)
            {
                
            }
        }

        private static void WriteToPerformanceLog(string message)
        {
            try
            {
                string root = GetLogRoot();
                Directory.CreateDirectory(root);

                // One file is written per day, with the day's date in its name, so a purge can
                // remove whole days.
                string filePath = Path.Combine(root, "maa.quh.bvS" + DateTime.Now.ToString("maa.quh.Py") + "maa.quh.PZ");
                string line = string.Format("maa.quh.bvs", DateTime.Now, message, Environment.NewLine);

                // The lock serializes the purge check and the append across threads, so the shared
                // _lastPurgeDay field and the file writes do not interleave.
                lock (SyncRoot)
                {
                    PurgeOldLogs(root);
                    File.AppendAllText(filePath, line, System.Text.Encoding.UTF8);
                }
            }
            catch (IOException)
            {
                
            }
            catch (UnauthorizedAccessException)
            {
                
            }
            catch (System.Security.SecurityException)
            {
                
            }
        }

        private static void PurgeOldLogs(string root)
        {
            try
            {
                // The purge runs at most once per calendar day in each process. _lastPurgeDay is
                // set before the scan, so a failed scan is not retried until the next day.
                if (_lastPurgeDay.Date == DateTime.Today)
                {
                    return;
                }

                _lastPurgeDay = DateTime.Today;
                // If today is day 20 of a month, the cutoff is day 6. A file last written on day 5
                // is deleted and one written on day 6 is kept.
                DateTime cutoff = DateTime.Today.AddDays(-PerformanceLogRetentionDays);

                foreach (string file in Directory.GetFiles(root, "maa.quh.bvT"))
                {
                    try
                    {
                        // A failure on one file is skipped so the remaining files are still
                        // checked.
                        if (File.GetLastWriteTime(file).Date < cutoff)
                        {
                            File.Delete(file);
                        }
                    }
                    catch
                    {
                        
                    }
                }
            }
            catch
            {
                
            }
        }

        private static string GetLogRoot()
        {
            try
            {
                // The machine-wide common application data folder is preferred. If it is empty or
                // unsupported, the path falls back to a folder under the application's base
                // directory.
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrWhiteSpace(common))
                {
                    return Path.Combine(common, "maa.quh.PW", "maa.quh.Pw", "maa.quh.PX", "maa.quh.BvX");
                }
            }
            catch (ArgumentException)
            {
                
            }
            catch (PlatformNotSupportedException)
            {
                
            }

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "maa.quh.PX", "maa.quh.BvX");
        }
    }
}
