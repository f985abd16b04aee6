/*
 * Builds report display names, which also serve as file names, that contain Arabic text and no
 * characters that file names forbid. EnsureArabic keeps a report's existing name when it holds
 * Arabic letters and differs from the report class name, only sanitizing it. Otherwise it builds a
 * new name from a title resolved through three catalogs, plus today's date. Build and EnsureArabic
 * both pass their result through Sanitize, so every name they return obeys the same character and
 * length rules.
 */
global using DaqiqReportDisplayNames = RalveDor.Classes.MelroliaReportDisplayNames;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Settings;
using RalveDor.Classes.Classes_General;
using RalveDor.Classes.Services;
using RalveDor.Items;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.Presentation;
using DevExpress.XtraReports.UI;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    public static class MelroliaReportDisplayNames
    {
        /// <summary>
        /// Sanitize cuts to this length before trimming trailing dots and spaces, so a result can
        /// come out shorter than 150 characters but never longer.
        /// </summary>
        public const int MaxFileNameLength = 150;

        public static void EnsureArabic(XtraReport rpt)
        {
            if (rpt == null) return;
            var typeName = rpt.GetType().Name;
            if (!IsTechnicalName(rpt.DisplayName, typeName))
            {
                rpt.DisplayName = Sanitize(rpt.DisplayName);
                return;
            }
            rpt.DisplayName = Build(ResolveTitle(rpt), null, DateTime.Now);
        }

        /// <summary>
        /// A name counts as technical when it is blank, equals the class name ignoring case, or
        /// holds no Arabic character. For example, "Invoice 12" is technical because it has no
        /// Arabic letter.
        /// </summary>
        public static bool IsTechnicalName(string displayName, string typeName)
        {
            var d = (displayName ?? string.Empty).Trim();
            if (d.Length == 0) return true;
            if (!string.IsNullOrWhiteSpace(typeName) &&
                string.Equals(d, typeName.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
            return !d.Any(HasArabic);
        }

        /// <summary>
        /// Parts are joined with " - ", so type "Invoice", party "15" and a date give "Invoice - 15
        /// - yyyy-MM-dd". The invariant culture keeps the Gregorian calendar and Latin digits
        /// whatever the current culture is.
        /// </summary>
        public static string Build(string documentType, string numberOrParty, DateTime? date)
        {
            var name = string.IsNullOrWhiteSpace(documentType) ? "تقرير" : documentType.Trim();
            if (!string.IsNullOrWhiteSpace(numberOrParty))
                name += " - " + numberOrParty.Trim();
            if (date.HasValue)
                name += " - " + date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return Sanitize(name);
        }

        /// <summary>
        /// The three catalogs are asked in a fixed order, and the first non-blank title wins. If
        /// none has one, the fixed Arabic default is used.
        /// </summary>
        public static string ResolveTitle(XtraReport rpt)
        {
            if (rpt == null) return "تقرير";
            var typeName = rpt.GetType().Name;

            var help = ReportHelpCatalog.Get(typeName);
            if (help != null && !string.IsNullOrWhiteSpace(help.Title))
                return help.Title.Trim();

            var print = MelroliaPrintTemplateCatalog.Find(typeName, null);
            if (print != null && !string.IsNullOrWhiteSpace(print.Text))
                return print.Text.Trim();

            var nav = MelroliaNavCatalog.FindByName(typeName);
            if (nav != null && !string.IsNullOrWhiteSpace(nav.Title))
                return nav.Title.Trim();

            return "تقرير";
        }

        /// <summary>
        /// Each invalid file-name character becomes '-', then runs of dashes collapse. For example,
        /// "a/:b" becomes "a--b" and then "a-b". A blank result falls back to the Arabic default.
        /// </summary>
        public static string Sanitize(string name)
        {
            var s = (name ?? string.Empty).Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '-');
            // A single Replace turns "---" into "--", so the loop repeats until no pair is left.
            while (s.Contains("--"))
                s = s.Replace("--", "-");
            if (s.Length > MaxFileNameLength)
                s = s.Substring(0, MaxFileNameLength);
            // Trimming runs after truncation so a cut that ends in a dot or space is cleaned too.
            // Windows rejects file names ending with either.
            s = s.TrimEnd('.', ' ');
            return s.Length == 0 ? "تقرير" : s;
        }

        /// <summary>
        /// Covers the Arabic, Arabic Supplement and both Arabic Presentation Forms blocks.
        /// </summary>
        static bool HasArabic(char c)
        {
            return (c >= '\u0600' && c <= '\u06FF') ||
                   (c >= '\u0750' && c <= '\u077F') ||
                   (c >= '\uFB50' && c <= '\uFDFF') ||
                   (c >= '\uFE70' && c <= '\uFEFF');
        }
    }
}
