/*
 * Appends timestamped, tab-separated lines to a shared log file under the common application data
 * folder. It also times operations through a disposable scope that logs the elapsed milliseconds
 * when disposed, typically inside a using block around the work. Write swallows every error, so
 * logging never throws to callers, but the constructor can throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using RalveDor.Classes;

namespace RalveDor.Hybrid.Services
{
    public sealed class HybridPerformanceLogger
    {
        private readonly string _logPath;

        public HybridPerformanceLogger()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalveDor", "Logs", "Hybrid");
            // Creating the directory is not guarded, so a permission or IO failure surfaces from
            // the constructor.
            Directory.CreateDirectory(dir);
            _logPath = Path.Combine(dir, "hybrid-performance.log");
        }

        public IDisposable Measure(string operation)
        {
            return new MeasureScope(this, operation);
        }

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Error(string operation, Exception exception)
        {
            Write("ERROR", operation, exception);
        }

        /// <summary>
        /// Each entry is local time as yyyy-MM-dd HH:mm:ss, a tab, the level, a tab and the
        /// message. When an exception is given, its text follows on further lines, and every entry
        /// ends with a newline.
        /// </summary>
        private void Write(string level, string message, Exception exception)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.Append("\t");
                sb.Append(level);
                sb.Append("\t");
                sb.Append(message ?? string.Empty);
                if (exception != null)
                {
                    sb.AppendLine();
                    sb.Append(exception);
                }
                sb.AppendLine();
                File.AppendAllText(_logPath, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
                // logging must never break login flow
            }
        }

        /// <summary>
        /// Starts timing when constructed; each Dispose call stops the watch and writes one INFO
        /// line.
        /// </summary>
        private sealed class MeasureScope : IDisposable
        {
            private readonly HybridPerformanceLogger _logger;
            private readonly string _operation;
            private readonly Stopwatch _watch;

            public MeasureScope(HybridPerformanceLogger logger, string operation)
            {
                _logger = logger;
                // A null operation name is replaced by the localized generic operation text.
                _operation = operation ?? DaqiqStrings.Runtime("Hybrid.GenericOperation", "عملية");
                _watch = Stopwatch.StartNew();
            }

            public void Dispose()
            {
                _watch.Stop();
                // For example, operation "Login" finishing after 250 ms logs "Login input=250ms"
                // with the default suffix.
                _logger.Info(_operation + DaqiqStrings.Runtime("Hybrid.LoginTimingSuffix", " input=") + _watch.ElapsedMilliseconds + "ms");
            }
        }
    }
}
