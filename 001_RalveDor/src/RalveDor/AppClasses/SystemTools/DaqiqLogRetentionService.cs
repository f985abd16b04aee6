/*
 * Deletes old rotating log files and empties oversized fixed-name logs in a set of known folders.
 * StartOnce schedules one background run 25 seconds later, and RunCleanup can also be called
 * directly to get a count back. RunCleanup clamps the retention window and gets candidate folders
 * from EnumerateLogDirectories. It passes each existing folder to CleanDirectory, which first
 * deletes pattern-matched files older than the cutoff, then rewrites any listed fixed-name file
 * over 2 MiB with a one-line marker. I/O and access errors are swallowed per file, so one locked
 * file does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// مسح ملفات اللوقز اليومية القديمة فقط (D/Alert*.log …).
    /// ملف AccessAudit.log يُقتطع إن تجاوز الحد.
    /// </summary>
    public static class DaqiqLogRetentionService
    {
        /// <summary>
        /// RunCleanup raises any smaller value to 7 days.
        /// </summary>
        public const int DefaultRetentionDays = 45;

        private static readonly string[] Patterns =
        {
            "Alert_*.log",
            "app_*.log",
            "*_Debug_*.log",
            "Error_report*.log",
            "WELL-BEING_*.log",
        };

        /// <summary>
        /// These files are emptied rather than deleted, based only on size, never on age.
        /// </summary>
        private static readonly string[] TruncateWhenLarge =
        {
            "DaqiqErrors.log",
            "DaqiqDbErrors.log",
            "DaqiqApp.log",
            "AccessAudit.log",
            "AuditForensics.log",
        };

        /// <summary>
        /// 2 × 1024 × 1024 = 2,097,152 bytes; a file of exactly this size is left alone.
        /// </summary>
        private const long TruncateThresholdBytes = 2 * 1024 * 1024;
        private static int _started;

        public static void StartOnce(int retentionDays = DefaultRetentionDays)
        {
            // Only the first caller swaps 0 to 1, so repeated or concurrent calls start at most
            // one background run per process.
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    // Nothing observes this task, so any exception from the delay or cleanup is
                    // discarded by the empty catch.
                    await Task.Delay(TimeSpan.FromSeconds(25)).ConfigureAwait(false);
                    RunCleanup(retentionDays);
                }
                catch
                {
                }
            });
        }

        public static int RunCleanup(int retentionDays = DefaultRetentionDays)
        {
            // Example: a request for 3 days becomes 7, so files written within the last week
            // always survive.
            if (retentionDays < 7)
                retentionDays = 7;

            // Uses local time, matching File.GetLastWriteTime, which also reports local time.
            var cutoff = DateTime.Now.AddDays(-retentionDays);
            int total = 0;

            // Duplicate folders only cost an extra scan: the first pass already removed old files
            // and shrank large ones below the threshold.
            foreach (var dir in EnumerateLogDirectories())
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                    continue;

                total += CleanDirectory(dir, cutoff);
            }

            return total;
        }

        private static IEnumerable<string> EnumerateLogDirectories()
        {
            var dirs = new List<string>();

            // Path.Combine throws ArgumentException on invalid path characters; catching it skips
            // the rest of this group but still lets the base-directory group run.
            try
            {
                var commonApp = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var daqiqCommon = Path.Combine(commonApp, "Mine", "Daqiq", "الدقيق");
                AddDir(daqiqCommon);
                AddDir(Path.Combine(daqiqCommon, "D"));
                AddDir(Path.Combine(daqiqCommon, "Error_report"));
                AddDir(Path.Combine(commonApp, "GarroTec", "الدقيق"));
                AddDir(Path.Combine(commonApp, "GarroTec", "الدقيق", "Error_report"));
            }
            catch (ArgumentException)
            {
            }

            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrWhiteSpace(baseDir))
                {
                    AddDir(baseDir);
                    AddDir(Path.Combine(baseDir, "الدقيق"));
                    AddDir(Path.Combine(baseDir, "الدقيق", "Error_report"));
                }
            }
            catch (ArgumentException)
            {
            }

            return dirs;

            void AddDir(string path)
            {
                if (!string.IsNullOrWhiteSpace(path))
                    dirs.Add(path);
            }
        }

        private static int CleanDirectory(string dir, DateTime cutoff)
        {
            int removed = 0;

            foreach (var pattern in Patterns)
            {
                string[] files;
                try
                {
                    // TopDirectoryOnly keeps subfolders out, so each folder wanted must be listed
                    // explicitly above.
                    files = Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly);
                }
                catch (DirectoryNotFoundException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
                catch (IOException)
                {
                    continue;
                }

                foreach (var file in files)
                {
                    try
                    {
                        // Files written at or after the cutoff are kept; with 45 days, a file last
                        // written 44 days ago stays.
                        if (File.GetLastWriteTime(file) >= cutoff)
                            continue;

                        File.Delete(file);
                        removed++;
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }

            foreach (var name in TruncateWhenLarge)
            {
                var path = Path.Combine(dir, name);
                try
                {
                    if (!File.Exists(path))
                        continue;

                    var fi = new FileInfo(path);
                    if (fi.Length <= TruncateThresholdBytes)
                        continue;

                    // The whole previous content is replaced by the marker line, and this counts
                    // toward the same total as deletions.
                    File.WriteAllText(path, "=== log truncated " + DateTime.Now.ToString("yyyy/MM/dd HH:mm") + " ===" + Environment.NewLine);
                    removed++;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return removed;
        }
    }
}
