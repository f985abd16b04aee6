using System;
using System.Drawing.Printing;
using System.Text.RegularExpressions;
using App;
using DevExpress.XtraReports.UI;
using PrintProfiles = RalveDor.Models.SettingsService.Printing.PrintProfiles;

namespace RalveDor.Models
{
    /// <summary>
    /// Where one print job goes: the effective profile, its settings and printer, where that
    /// printer came from, or the refusal (reason and what to do) when the job must not print.
    /// </summary>
    public sealed class MelroliaPrintTarget
    {
        public string ProfileKey { get; set; }
        public SettingsService.Printing.PrintConfig Config { get; set; }
        public string PrinterName { get; set; }
        public MelroliaPrinterSource PrinterSource { get; set; }
        public bool IsRefused { get; set; }
        public string RefusalReason { get; set; }
        public string RefusalAction { get; set; }
    }

    /// <summary>
    /// Decides where one print job goes: its paper, its profile and the printer, in this order of
    /// precedence: the job's own printer, the device receipt printer (roll jobs), the profile's
    /// printer, the general POS printer setting (roll jobs), then the Windows default.
    /// </summary>
    public static class MelroliaPrintTargetResolver
    {
        private static readonly Regex RollWidth = new Regex(@"(?<!\d)(58|76|80)\s*mm", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex RollModel = new Regex(@"\b(POS|Receipt|Thermal|TM-[A-Z0-9]+|XP-[A-Z0-9]+|RP[0-9]+)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static bool IsRollProfileKey(string key) =>
            PrintProfiles.IsThermalDirectDefaultProfile(key) ||
            string.Equals((key ?? string.Empty).Trim(), PrintProfiles.Keys.PosShift, StringComparison.OrdinalIgnoreCase);

        public static bool IsLabelProfileKey(string key) =>
            string.Equals((key ?? string.Empty).Trim(), PrintProfiles.Keys.Label_Barcode, StringComparison.OrdinalIgnoreCase);

        /// <summary>The Windows default printer, or empty when none can be read.</summary>
        public static string SafeWindowsDefaultPrinter()
        {
            try
            {
                return new PrinterSettings().PrinterName ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// What marks the printer as a receipt-roll printer (its roll width, else the model word in
        /// its name), or null when its name shows no such mark.
        /// </summary>
        public static string DescribeRollPrinter(string printerName, string profileKey)
        {
            string name = (printerName ?? string.Empty).Trim();
            if (name.Length == 0) return null;
            Match width = RollWidth.Match(name);
            if (width.Success) return width.Groups[1].Value + " mm";
            Match model = RollModel.Match(name);
            return model.Success ? model.Value : null;
        }

        public static MelroliaPrintPaper ResolveReportPaper(XtraReport rpt, string profileKey)
        {
            if (IsLabelProfileKey(profileKey)) return MelroliaPrintPaper.Labels;
            if (IsRollProfileKey(profileKey) || (rpt != null && rpt.RollPaper)) return MelroliaPrintPaper.Roll;
            if (rpt != null && rpt.PaperKind == DevExpress.Drawing.Printing.DXPaperKind.A5) return MelroliaPrintPaper.A5;
            return MelroliaPrintPaper.A4;
        }

        /// <summary>A blank key takes the standard profile of the paper; any other key is kept.</summary>
        public static string ResolveProfileKeyForPaper(MelroliaPrintPaper paper, string profileKey)
        {
            if (!string.IsNullOrWhiteSpace(profileKey)) return profileKey.Trim();
            switch (paper)
            {
                case MelroliaPrintPaper.Roll: return PrintProfiles.Keys.Invoice_POS;
                case MelroliaPrintPaper.A5: return PrintProfiles.Keys.Invoice_A5;
                case MelroliaPrintPaper.Labels: return PrintProfiles.Keys.Label_Barcode;
                default: return PrintProfiles.Keys.Reports_General;
            }
        }

        public static MelroliaPrintTarget Resolve(MelroliaPrintPaper paper, string profileKey)
        {
            string key = ResolveProfileKeyForPaper(paper, profileKey);
            SettingsService.Printing.PrintConfig config = PrintProfiles.GetConfig(key);
            var target = new MelroliaPrintTarget { ProfileKey = key, Config = config };

            string generalPosPrinter = AppSettings2.Default.PosPrinterNamePath;
            if (config != null && !string.IsNullOrWhiteSpace(config.PrinterName))
            {
                target.PrinterName = config.PrinterName.Trim();
                target.PrinterSource = MelroliaPrinterSource.Profile;
            }
            else if (paper == MelroliaPrintPaper.Roll && !string.IsNullOrWhiteSpace(generalPosPrinter))
            {
                target.PrinterName = generalPosPrinter.Trim();
                target.PrinterSource = MelroliaPrinterSource.GeneralSetting;
            }
            else
            {
                target.PrinterName = SafeWindowsDefaultPrinter();
                target.PrinterSource = MelroliaPrinterSource.WindowsDefault;
            }
            return target;
        }

        public static MelroliaPrintTarget Resolve(XtraReport rpt, string profileKey) => Resolve(rpt, profileKey, null);

        public static MelroliaPrintTarget Resolve(XtraReport rpt, string profileKey, MelroliaPrintOverrides overrides)
        {
            MelroliaPrintPaper paper = ResolveReportPaper(rpt, profileKey);
            MelroliaPrintTarget target = Resolve(paper, profileKey);
            if (overrides == null) return target;

            if (!string.IsNullOrWhiteSpace(overrides.PrinterName))
            {
                target.PrinterName = overrides.PrinterName.Trim();
                target.PrinterSource = MelroliaPrinterSource.JobPrinter;
            }
            else if (paper == MelroliaPrintPaper.Roll && !string.IsNullOrWhiteSpace(overrides.DeviceReceiptPrinterName))
            {
                target.PrinterName = overrides.DeviceReceiptPrinterName.Trim();
                target.PrinterSource = MelroliaPrinterSource.DeviceReceiptPrinter;
            }
            return target;
        }
    }
}
