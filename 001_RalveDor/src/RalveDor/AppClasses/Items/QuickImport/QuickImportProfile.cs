using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>Descriptor the grid shell consumes: extra columns to ADD to the grid plus
    /// the stage pipeline for saving and checking rows.</summary>
    public sealed class QuickImportProfile
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Icon { get; set; }
        public int DefaultItemType { get; set; }

        /// <summary>Columns to add after the legacy ones.</summary>
        public List<QuickImportColumn> ExtraColumns { get; set; } = new List<QuickImportColumn>();

        /// <summary>
        /// Tests for null as well as empty.
        /// </summary>
        public bool HasExtraColumns => ExtraColumns != null && ExtraColumns.Count > 0;

        /// <summary>
        /// Headers in column order; legacy headers are not included.
        /// </summary>
        public string[] ExtraHeaders => ExtraColumns.Select(f => f.Header).ToArray();

        public List<IQuickRowStage> Stages { get; set; } = new List<IQuickRowStage>();

        public List<string> ExtraHelpLines { get; set; } = new List<string>();

        /// <summary>Excel import routing: true when this profile owns the given header.</summary>
        public bool HandlesHeader(string header)
        {
            // A blank header never matches. A blank LegacyHeader is skipped, so only Header is
            // compared for that column. Comparison is ordinal, ignoring case.
            if (string.IsNullOrWhiteSpace(header)) return false;
            return ExtraColumns.Any(f =>
                string.Equals(f.Header, header, System.StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(f.LegacyHeader)
                    && string.Equals(f.LegacyHeader, header, System.StringComparison.OrdinalIgnoreCase)));
        }
    }
}
