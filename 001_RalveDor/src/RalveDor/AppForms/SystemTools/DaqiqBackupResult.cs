/*
 * Holds the outcome of one backup run (success flag, file path, Sha256 text, size in megabytes,
 * details) and also gives the type a global alias.
 */
global using MelroliaBackupResult = RalveDor.AppForms.SystemTools.DaqiqBackupResult;
namespace RalveDor.AppForms.SystemTools
{
    public sealed class DaqiqBackupResult
    {
        public bool Success { get; set; }

        public string FilePath { get; set; }

        public string Sha256 { get; set; }

        public decimal SizeMB { get; set; }

        public string Details { get; set; }
    }
}
