/*
 * Collects timing statistics for database calls when tracing is switched on, and rewrites a text
 * report next to the executable. Callers take a Stopwatch timestamp before a query and pass it to
 * Record. Record computes the elapsed time, groups it under a whitespace-collapsed, truncated SQL
 * shape, and keeps a capped list of slow statements. All counters live in static fields guarded by
 * one lock, and Record rebuilds the report from them at most once every five seconds.
 */
global using DaqiqDbTraceService = RalveDor.Classes.MelroliaDbTraceService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace RalveDor.Classes
{
    /// <summary>
    /// فقط با شرایط زیر فعال می‌شود: متغیر محیط MELROLIA_DB_TRACE=1 یا فایل MelroliaDbTrace.flag کنار exe.
    /// چرخه عادی کاربر بدون overhead (فلاش نادر).
    /// </summary>
    public static class MelroliaDbTraceService
    {
        /// <summary>
        /// Evaluated once when the type initialises, so setting the variable or creating the flag
        /// file only takes effect after a restart; when false, Record returns before doing any
        /// work.
        /// </summary>
        private static readonly bool _enabled = IsTraceRequested();
        private static readonly object Sync = new object();
        /// <summary>
        /// Keyed by normalized SQL shape with ordinal comparison, so shapes that differ only in
        /// letter case are counted separately.
        /// </summary>
        private static readonly Dictionary<string, QueryStats> Stats = new Dictionary<string, QueryStats>(StringComparer.Ordinal);
        /// <summary>
        /// Holds at most 300 preformatted lines; once it is full, later slow queries are not
        /// listed, though they still count in Stats.
        /// </summary>
        private static readonly List<string> SlowLog = new List<string>();
        private static long _grandCount;
        private static double _grandMs;
        /// <summary>
        /// Starts at MinValue so the first recorded query triggers a flush immediately.
        /// </summary>
        private static DateTime _lastFlushUtc = DateTime.MinValue;
        /// <summary>
        /// Resolved on the first flush and reused afterwards.
        /// </summary>
        private static string _reportPath;

        public static bool Enabled => _enabled;

        /// <summary>
        /// Any exception from reading the environment or the file system counts as tracing off.
        /// </summary>
        private static bool IsTraceRequested()
        {
            try
            {
                if (string.Equals(Environment.GetEnvironmentVariable("MELROLIA_DB_TRACE"), "1", StringComparison.Ordinal))
                {
                    return true;
                }

                var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
                return File.Exists(Path.Combine(baseDir, "MelroliaDbTrace.flag"));
            }
            catch
            {
                return false;
            }
        }

        /// <param name="ambient">true = کوئری معمول؛ false = در داخل تراکنش دسته‌ای</param>
        public static void Record(string sql, long startTimestamp, bool ambient)
        {
            if (!_enabled)
            {
                return;
            }

            try
            {
                // startTimestamp must come from Stopwatch.GetTimestamp, because the tick
                // difference is converted to milliseconds through Stopwatch.Frequency; for
                // example, 5,000,000 ticks at a frequency of 10,000,000 gives 500 ms.
                var elapsedMs = (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;
                // Computed before taking the lock since it touches only the argument.
                var shape = NormalizeSql(sql);

                lock (Sync)
                {
                    if (!Stats.TryGetValue(shape, out var agg))
                    {
                        agg = new QueryStats();
                        Stats[shape] = agg;
                    }

                    agg.Count++;
                    agg.TotalMs += elapsedMs;
                    if (elapsedMs > agg.MaxMs)
                    {
                        agg.MaxMs = elapsedMs;
                    }

                    _grandCount++;
                    _grandMs += elapsedMs;

                    // A slow entry keeps a 220-character snippet, longer than the 90-character
                    // grouping key.
                    if (elapsedMs >= 400.0 && SlowLog.Count < 300)
                    {
                        SlowLog.Add($"{DateTime.Now:HH:mm:ss.fff}  {elapsedMs:F0}ms  {(ambient ? "ambient" : "batch")}  {NormalizeSql(sql, 220)}");
                    }

                    // The flush runs while Sync is held, so Stats and SlowLog cannot change while
                    // the report is built, but the query that crosses the five-second mark pays
                    // for the file write.
                    if ((DateTime.UtcNow - _lastFlushUtc).TotalSeconds >= 5.0)
                    {
                        _lastFlushUtc = DateTime.UtcNow;
                        FlushReport();
                    }
                }
            }
            catch
            {
            }
        }

        private static string NormalizeSql(string sql)
        {
            return NormalizeSql(sql, 90);
        }

        /// <summary>
        /// Replaces CR, LF and tab with spaces, collapses runs of spaces to one, stops once maxLen
        /// characters are kept, then trims; for example "SELECT *\r\n\tFROM t" becomes "SELECT *
        /// FROM t". Trimming after truncation can leave fewer than maxLen characters. Null or empty
        /// input maps to "(empty)", so all such calls share one bucket.
        /// </summary>
        private static string NormalizeSql(string sql, int maxLen)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return "(empty)";
            }

            var sb = new StringBuilder(Math.Min(sql.Length, maxLen));
            bool lastSpace = false;
            foreach (var ch in sql)
            {
                var c = ch == '\r' || ch == '\n' || ch == '\t' ? ' ' : ch;
                if (c == ' ')
                {
                    if (lastSpace)
                    {
                        continue;
                    }

                    lastSpace = true;
                }
                else
                {
                    lastSpace = false;
                }

                sb.Append(c);
                if (sb.Length >= maxLen)
                {
                    break;
                }
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Rewrites the whole file on each call rather than appending, so it shows the current
        /// totals; a failed write is ignored and the next flush window tries again.
        /// </summary>
        private static void FlushReport()
        {
            try
            {
                if (_reportPath == null)
                {
                    _reportPath = Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory ?? Path.GetTempPath(),
                        "MelroliaDbTraceReport.txt");
                }

                var sb = new StringBuilder();
                sb.AppendLine("MELROLIA DB TRACE (PaidAmount backfill)");
                sb.AppendLine($"Updated: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                sb.AppendLine($"Total round-trips: {_grandCount:N0}  |  Total DB time: {_grandMs / 1000.0:F2}s");
                sb.AppendLine();
                sb.AppendLine("Top by cumulative time (same SQL shape)");
                sb.AppendLine(string.Format("{0,8} {1,12} {2,9} {3,9}  SQL shape",
                    "Count", "TotalMs", "AvgMs", "MaxMs"));
                // Lists only the 50 shapes with the largest cumulative time; the average divides
                // by Count, which is at least 1 because an entry is created only when a query is
                // recorded.
                foreach (var kv in Stats.OrderByDescending(x => x.Value.TotalMs).Take(50))
                {
                    var a = kv.Value;
                    sb.AppendLine(string.Format("{0,8:N0} {1,11:F0} {2,8:F1} {3,8:F0}  {4}",
                        a.Count, a.TotalMs, a.TotalMs / a.Count, a.MaxMs, kv.Key));
                }

                if (SlowLog.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Slow queries (≥400ms)");
                    foreach (var line in SlowLog)
                    {
                        sb.AppendLine(line);
                    }
                }

                File.WriteAllText(_reportPath, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Running totals for one SQL shape, changed only while Sync is held.
        /// </summary>
        private sealed class QueryStats
        {
            public long Count;
            public double TotalMs;
            public double MaxMs;
        }
    }
}
