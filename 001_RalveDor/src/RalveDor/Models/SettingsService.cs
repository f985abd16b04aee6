/*
 * Resolves, stores and applies print settings for DevExpress XtraReport documents. Print profiles
 * are keyed by strings and kept together as one JSON document in a machine-scoped preference
 * store. Every read deserializes that document afresh, and every write serializes the whole
 * document back and raises change events. When a key has no stored profile, GetProfileOrGlobal
 * derives one from the Global profile or, if there is none, from the saved printer connection.
 * ApplyPrintConfigToReport then turns the chosen size into paper kind, unit, page size and
 * margins. A master show-preview flag overrides per-profile preview defaults, and thermal profiles
 * otherwise default to printing without preview.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using RalveDor.Classes;
using DevExpress.XtraReports.UI;

namespace RalveDor.Models
{
    /// <summary>
    /// Static entry points for settings. The top-level GetConfig and ApplyShowPreviewToAllProfiles
    /// only forward to PrintProfiles, so both call paths give identical results.
    /// </summary>
    public static class SettingsService
    {
        // ---------- Printing facade (SettingsService.Printing.…) ----------

        /// <summary>Print profile key, e.g. <c>Global</c> or <c>Invoice.POS</c> (same as <see cref="SettingsService.Printing.PrintProfiles.Keys"/>).</summary>
        public static SettingsService.Printing.PrintConfig GetConfig(string profileKey) =>
            SettingsService.Printing.PrintProfiles.GetProfileOrGlobal(profileKey);

        /// <summary>Single master “show preview by default” for every profile.</summary>
        public static void ApplyShowPreviewToAllProfiles(bool showPreview) =>
            SettingsService.Printing.PrintProfiles.ApplyShowPreviewToAllProfiles(showPreview);

        /// <summary>
        /// Process-wide mutable defaults with no locking. Assigning any of these fields changes the
        /// value for every reader in the process.
        /// </summary>
        public static class Current
        {
            /// <summary>
            /// Sale prices are aggregated with Max unless a caller assigns another value.
            /// </summary>
            public static PriceAgg SalePriceAggregation = PriceAgg.Max;
            /// <summary>
            /// Purchase prices use LastNonZero by default.
            /// </summary>
            public static PriceAgg PurPriceAggregation = PriceAgg.LastNonZero;
            /// <summary>
            /// Cost is computed with FIFO by default.
            /// </summary>
            public static CostPolicy CostPolicy = CostPolicy.FIFO;
        }

        /// <summary>
        /// Groups the profile store, the printer connection store and the code that maps a
        /// PrintConfig onto an XtraReport.
        /// </summary>
        public static class Printing
        {
            /// <summary>Alias: master preview default for all print profiles and DAQIQ_Settings / user prefs.</summary>
            public static void ApplyShowPreviewToAllProfiles(bool showPreview) =>
                SettingsService.Printing.PrintProfiles.ApplyShowPreviewToAllProfiles(showPreview);

            /// <summary>
            /// Applies the printer, orientation, paper and margins from cfg to rpt. If either
            /// argument is null it returns without changing anything.
            /// </summary>
            public static void ApplyPrintConfigToReport(XtraReport rpt, PrintConfig cfg)
            {
                if (rpt == null || cfg == null)
                    return;
                // A blank printer name leaves the report's own printer untouched instead of
                // clearing it.
                if (!string.IsNullOrWhiteSpace(cfg.PrinterName))
                    rpt.PrinterName = cfg.PrinterName;
                rpt.Landscape = cfg.Landscape;
                string size = cfg.ReportSize;
                // Sizes are matched with exact, case-sensitive equality against strings returned
                // by Localization2.UiStrings. The branch taken therefore depends on those returned
                // values. This first size selects an A5 sheet and switches roll mode off.
                if (size == Localization2.UiStrings.Oq())
                {
                    rpt.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A5;
                    rpt.RollPaper = false;
                }
                else if (size == Localization2.UiStrings.BLd() ||
                         size == PrintProfiles.Keys.Label_Barcode)
                {
                    // paper left as designed in the report
                }
                else if (size == Localization2.UiStrings.ahU() ||
                         size == Localization2.UiStrings.BLf() ||
                         size == Localization2.UiStrings.BLG() ||
                         size == Localization2.UiStrings.ahT())
                {
                    // This group is laid out as 80 mm roll paper (800 tenths of a millimeter). The
                    // height is always forced to 3000 units, which is 300 mm, replacing whatever
                    // height the report was designed with.
                    rpt.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                    rpt.ReportUnit = ReportUnit.TenthsOfAMillimeter;
                    rpt.RollPaper = true;
                    rpt.PageWidth = 800;
                    rpt.PageHeight = 3000;
                }
                else if (size == Localization2.UiStrings.Bku() ||
                         size == Localization2.UiStrings.BkU())
                {
                    // The layout depends on the report's runtime class name, compared without case
                    // against the same string used for the size. A matching report gets a
                    // 302-hundredths-of-an-inch width (about 76.7 mm). A height under 1200 is
                    // raised to 3000 (30 inches), so a designed height of 1500 is kept.
                    if (string.Equals(rpt.GetType().Name, Localization2.UiStrings.BkU(), StringComparison.OrdinalIgnoreCase))
                    {
                        rpt.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                        rpt.ReportUnit = ReportUnit.HundredthsOfAnInch;
                        rpt.RollPaper = true;
                        rpt.PageWidth = 302;
                        if (rpt.PageHeight < 1200)
                            rpt.PageHeight = 3000;
                    }
                    else
                    {
                        // Other reports with these sizes use the 80 mm tenths-of-a-millimeter
                        // roll. Their designed height is kept unless it is zero or negative.
                        rpt.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                        rpt.ReportUnit = ReportUnit.TenthsOfAMillimeter;
                        rpt.RollPaper = true;
                        rpt.PageWidth = 800;
                        if (rpt.PageHeight <= 0)
                            rpt.PageHeight = 3000;
                    }
                }
                else if (size == Localization2.UiStrings.LSx() ||
                         size == Localization2.UiStrings.adP() ||
                         size == Localization2.UiStrings.adp() ||
                         size == Localization2.UiStrings.BLF() ||
                         size == Localization2.UiStrings.BkX() ||
                         size == Localization2.UiStrings.Bkx() ||
                         size == Localization2.UiStrings.Bkv() ||
                         size == Localization2.UiStrings.BkY() ||
                         size == Localization2.UiStrings.BLe() ||
                         size == Localization2.UiStrings.BkW() ||
                         size == Localization2.UiStrings.Bkw())
                {
                    // This long group also becomes an 80 mm roll. Unlike the group that always
                    // forces 3000, it keeps a positive designed height.
                    rpt.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                    rpt.ReportUnit = ReportUnit.TenthsOfAMillimeter;
                    rpt.RollPaper = true;
                    rpt.PageWidth = 800;
                    if (rpt.PageHeight <= 0)
                        rpt.PageHeight = 3000;
                }
                else
                {
                    // Any size that matches none of the branches above falls back to an A4 sheet
                    // with roll mode off.
                    rpt.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4;
                    rpt.RollPaper = false;
                }

                // Label sizes keep the margins designed into the report. Returning here also skips
                // FitRollMarginsToContent.
                if (string.Equals(cfg.ReportSize, Localization2.UiStrings.BLd(), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(cfg.ReportSize, PrintProfiles.Keys.Label_Barcode, StringComparison.OrdinalIgnoreCase))
                    return;

                // Margins are stored in millimeters and converted to report units. For example, a
                // 5 mm margin becomes 50 on a tenths-of-a-millimeter report and about 19.7 on a
                // hundredths-of-an-inch report.
                var u = GetUnitScale(rpt.ReportUnit);
                rpt.Margins = new DevExpress.Drawing.DXMargins(
                    cfg.MarginLeftMm * u, cfg.MarginRightMm * u,
                    cfg.MarginTopMm * u, cfg.MarginBottomMm * u);
                // Runs after the configured margins are set, so on roll paper the content width
                // can shrink them again.
                FitRollMarginsToContent(rpt);
            }

            /// <summary>
            /// Returns report units per millimeter. Tenths of a millimeter gives 10, hundredths of
            /// an inch gives about 3.937, and pixels at 96 dpi gives about 3.78. Any other unit
            /// uses the hundredths-of-an-inch factor.
            /// </summary>
            internal static float GetUnitScale(ReportUnit unit)
            {
                return unit switch
                {
                    // Tenths of a millimeter
                    ReportUnit.TenthsOfAMillimeter => 10f,
                    // Hundredths of an inch
                    ReportUnit.HundredthsOfAnInch => 100f / 25.4f,
                    // Pixels (DIP: 96 dpi)
                    ReportUnit.Pixels => 96f / 25.4f,
                    _ => 100f / 25.4f // default: hundredths of an inch
                };
            }

            /// <summary>
            /// تصغير هوامش الرول إن كان عرض المحتوى أكبر من عرض الصفحة ناقص الهوامش.
            /// يوزّع الفائض نسبةً للهوامش اليسرى/اليمنى الأصلية إن وجد، ويقسم بالتساوي عند هامش ٠/٠.
            /// </summary>
            public static void FitRollMarginsToContent(XtraReport rpt)
            {
                // Sheet paper is never adjusted; only roll reports are fitted.
                if (rpt == null || !rpt.RollPaper) return;

                // أقصى امتداد أفقي (X2) بين جميع العناصر في كل النطاقات.
                float contentWidth = 0f;
                // The widest right edge over all bands, in the report's own units, is taken as the
                // content width.
                foreach (Band b in rpt.Bands)
                    contentWidth = System.Math.Max(contentWidth, GetMaxRightEdge(b));

                // A report with no controls, or whose controls all end at x = 0, keeps its
                // margins.
                if (contentWidth <= 0f) return;

                float left = rpt.Margins.Left;
                float right = rpt.Margins.Right;
                // Example: page 800 with margins 50 and 50 gives a printable width of 700. A
                // content width of 720 exceeds 700.5, so the margins are recomputed.
                float printable = rpt.PageWidth - left - right;
                // هامش سماحية 0.5 وحدة لمراعاة الخطوط/الحدود/padding أفقي إضافي داخل الخلايا
                if (printable + 0.5f >= contentWidth) return; // المحتوى يناسب ضمن العرض المتاح

                // Clamped at zero, so content wider than the page ends up with both side margins
                // set to 0.
                float available = System.Math.Max(0f, rpt.PageWidth - contentWidth);
                float sum = left + right;
                // Keeps the original left/right proportion. Margins 50/50 with available space 80
                // give 40/40, and margins 0/0 with available space 80 also give 40/40 through the
                // even split.
                float newLeft = sum > 0f ? available * (left / sum) : available / 2f;
                float newRight = available - newLeft;

                // Only the side margins change; the top and bottom margins are carried over.
                rpt.Margins = new DevExpress.Drawing.DXMargins(newLeft, newRight, rpt.Margins.Top, rpt.Margins.Bottom);
            }

            /// <summary>
            /// Returns the largest RightF of the controls in a band, searching into sub-bands and
            /// nested detail reports. A null band counts as 0.
            /// </summary>
            private static float GetMaxRightEdge(Band band)
            {
                float maxX = 0f;
                if (band == null) return maxX;

                // A DetailReportBand is measured only through its child bands; any controls placed
                // directly on it are not counted.
                if (band is DetailReportBand drb)
                {
                    foreach (Band child in drb.Bands)
                        maxX = System.Math.Max(maxX, GetMaxRightEdge(child));
                    return maxX;
                }

                // Controls are measured at their own RightF. Controls nested inside containers are
                // not searched separately.
                foreach (XRControl c in band.Controls)
                    maxX = System.Math.Max(maxX, c.RightF);
                foreach (SubBand sub in band.SubBands)
                    maxX = System.Math.Max(maxX, GetMaxRightEdge(sub));
                return maxX;
            }

            /// <summary>
            /// Persists last printer connection / default margins.
            /// </summary>
            public static class PrinterConnectionStorage
            {
                /// <summary>
                /// Fixed repository key, so the store holds one printer connection per machine
                /// scope.
                /// </summary>
                private const string RepositoryKey = "printing.connection";

                /// <summary>
                /// Serializes the connection and raises the print-settings-changed event only after
                /// the store write succeeds.
                /// </summary>
                public static void Save(PrinterConnectionConfig cfg)
                {
                    // A null argument is replaced by a default config, so saving null resets the
                    // stored connection to its defaults.
                    if (cfg == null)
                        cfg = new PrinterConnectionConfig();
                    try
                    {
                        string json = JsonSerializer.Serialize(cfg);
                        UserDocumentPrintPreferenceStore.SetMachineScoped(RepositoryKey, json);
                        RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and not rethrown. When the write fails, callers see
                        // no exception and no change event is raised.
                        DaqiqErrorHandling.LogException(ex, DaqiqErrorCategory.Printing, Messages.MessageTexts.azV(), null, Messages.MessageTexts.azv(), Messages.MessageTexts.azW(), null, null, null, DaqiqErrorSeverity.Error);
                    }
                }

                /// <summary>
                /// Always returns a non-null config, falling back to defaults when nothing usable
                /// is stored.
                /// </summary>
                public static PrinterConnectionConfig Load()
                {
                    try
                    {
                        // The application-settings JSON is passed as the second argument alongside
                        // the machine-scoped key.
                        string json = UserDocumentPrintPreferenceStore.GetMachineScoped(
                            RepositoryKey,
                            global::App.AppSettings2.Default.PrintConnectionJson);
                        if (string.IsNullOrWhiteSpace(json))
                            return new PrinterConnectionConfig();
                        // A stored JSON null literal also yields a default config.
                        return JsonSerializer.Deserialize<PrinterConnectionConfig>(json) ?? new PrinterConnectionConfig();
                    }
                    catch (JsonException)
                    {
                        // Malformed JSON or an unsupported shape gives defaults instead of an
                        // error. Other exception types still propagate to the caller.
                        return new PrinterConnectionConfig();
                    }
                    catch (System.NotSupportedException)
                    {
                        return new PrinterConnectionConfig();
                    }
                }
            }
            /// <summary>
            /// The last printer connection. It supplies printer and margin defaults when no Global
            /// print profile exists.
            /// </summary>
            [Serializable]
            public class PrinterConnectionConfig
            {
                public string PrinterName { get; set; } = string.Empty;
                public string ConnectionMode { get; set; } = "Windows";
                public string LanHost { get; set; } = string.Empty;
                /// <summary>
                /// 9100 is the default port for LAN printing.
                /// </summary>
                public int LanPort { get; set; } = 9100;
                /// <summary>
                /// Margins are whole millimeters. The default of 5 is converted with GetUnitScale
                /// only when these values are copied into a PrintConfig.
                /// </summary>
                public int MarginLeftMm { get; set; } = 5;
                public int MarginRightMm { get; set; } = 5;
                public int MarginTopMm { get; set; } = 5;
                public int MarginBottomMm { get; set; } = 5;
            }

            /// <summary>
            /// Settings for one print profile. It is stored as a value in the profiles dictionary
            /// and consumed by ApplyPrintConfigToReport.
            /// </summary>
            [Serializable]
            public class PrintConfig
            {
                public string PrinterName { get; set; } = string.Empty;
                public bool Landscape { get; set; }
                /// <summary>
                /// The size string selects a branch in ApplyPrintConfigToReport; a string that
                /// matches no branch gets A4 paper.
                /// </summary>
                public string ReportSize { get; set; } = "A4";
                public int MarginLeftMm { get; set; } = 5;
                public int MarginRightMm { get; set; } = 5;
                public int MarginTopMm { get; set; } = 5;
                public int MarginBottomMm { get; set; } = 5;
                /// <summary>
                /// Copies is not validated here. GetProfileOrGlobal raises non-positive values
                /// copied from Global to 1.
                /// </summary>
                public int Copies { get; set; } = 1;
                /// <summary>
                /// New configs preview by default. The derived and bulk-updated profiles set this
                /// explicitly instead.
                /// </summary>
                public bool ShowPreview { get; set; } = true;
            }

            /// <summary>
            /// Owns the stored profiles dictionary, its default rules and the master preview flag.
            /// </summary>
            public static class PrintProfiles
            {
                /// <summary>Settings key of the master “show preview by default” flag.</summary>
                public const string MasterShowPreviewDefaultKey = "PrintCenter.MasterShowPreviewDefault";
                /// <summary>Profiles of the restaurant kitchen and front (receipt) stations.</summary>
                public const string StationKitchen = Keys.Restaurant_Kitchen;
                /// <summary>
                /// StationKitchen and StationFront are compile-time aliases of the Keys constants,
                /// so they name the same stored profiles.
                /// </summary>
                public const string StationFront = Keys.Restaurant_Receipt;
                /// <summary>
                /// Repository key of the single JSON document that holds every profile.
                /// </summary>
                private const string RepositoryKey = "printing.profiles";
                /// <summary>
                /// Makes sure an unreadable store is logged at most once per process, however often
                /// it is read.
                /// </summary>
                private static bool _storeFailureLogged;

                /// <summary>
                /// مفاتيح حرارية مباشرة: المعاينة الافتراضية مغلقة = طباعة مباشرة،
                /// ما لم يحدد المستخدم المفتاح العام للمعاينة.
                /// </summary>
                public static bool IsThermalDirectDefaultProfile(string key)
                {
                    // Null becomes empty and surrounding spaces are trimmed, then seven keys are
                    // matched without case. For example, " invoice.pos " counts as thermal.
                    var k = (key ?? string.Empty).Trim();
                    return string.Equals(k, Keys.Invoice_POS, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(k, Keys.Invoice_POS_Bar, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(k, Keys.Invoice_REST_POS_Arabic, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(k, Keys.Invoice_REST_POS_English, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(k, Keys.Invoice_REST_POS_Turkish, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(k, Keys.Restaurant_Kitchen, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(k, Keys.Restaurant_Receipt, StringComparison.OrdinalIgnoreCase);
                }

                /// <summary>حجم ورقة افتراضي يوافق معاينة التقرير لكل مفتاح طباعة.</summary>
                public static string DefaultReportSizeForProfile(string key)
                {
                    // Keys not listed here, including Global and Invoice.A4, fall through to "A4".
                    // A null key does too.
                    var k = (key ?? string.Empty).Trim();
                    if (string.Equals(k, Keys.Invoice_A5, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(k, Keys.Sanad_A5, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(k, Keys.Regs_General, StringComparison.OrdinalIgnoreCase))
                        return Localization2.UiStrings.Oq();
                    // Each thermal key gets the size string that ApplyPrintConfigToReport
                    // recognizes as roll paper for it.
                    if (string.Equals(k, Keys.Invoice_POS, StringComparison.OrdinalIgnoreCase))
                        return Localization2.UiStrings.adP();
                    if (string.Equals(k, Keys.Invoice_POS_Bar, StringComparison.OrdinalIgnoreCase))
                        return Localization2.UiStrings.adp();
                    // The label size makes ApplyPrintConfigToReport leave paper and margins as
                    // designed.
                    if (string.Equals(k, Keys.Label_Barcode, StringComparison.OrdinalIgnoreCase))
                        return Localization2.UiStrings.BLd();
                    if (string.Equals(k, Keys.Invoice_REST_POS_Arabic, StringComparison.OrdinalIgnoreCase))
                        return Localization2.UiStrings.BkU();
                    if (string.Equals(k, Keys.Invoice_REST_POS_English, StringComparison.OrdinalIgnoreCase))
                        return Localization2.UiStrings.BkW();
                    if (string.Equals(k, Keys.Invoice_REST_POS_Turkish, StringComparison.OrdinalIgnoreCase))
                        return Localization2.UiStrings.Bkw();
                    if (string.Equals(k, Keys.Restaurant_Kitchen, StringComparison.OrdinalIgnoreCase))
                        return Localization2.UiStrings.BLe();
                    if (string.Equals(k, Keys.Restaurant_Receipt, StringComparison.OrdinalIgnoreCase))
                        return Localization2.UiStrings.BLF();
                    if (string.Equals(k, Keys.PosShift, StringComparison.OrdinalIgnoreCase))
                        return Localization2.UiStrings.ahT();
                    return "A4";
                }

                /// <summary>
                /// Reads the persisted master "default show preview" override without forcing a value when never set.
                /// </summary>
                public static bool TryGetMasterShowPreviewDefault(out bool showPreview)
                {
                    // showPreview is false whenever the method returns false, so callers must
                    // check the return value.
                    showPreview = false;
                    try
                    {
                        string s = null;
                        // The database setting wins when a database is applied. The per-user store
                        // is read only when that value is blank.
                        if (DatabaseAccess.IsDatabaseApplied)
                            s = DaqiqSettingsService.GetString(MasterShowPreviewDefaultKey, null);
                        if (string.IsNullOrWhiteSpace(s))
                            s = UserDocumentPrintPreferenceStore.Get(MasterShowPreviewDefaultKey, null);
                        // Never having been set is reported as false, which lets callers apply
                        // their own defaults.
                        if (string.IsNullOrWhiteSpace(s))
                            return false;

                        var v = s.Trim();
                        // The value is trimmed and compared against two true forms and two false
                        // forms. For example, " false " matches "False" without case and yields a
                        // known false.
                        if (v == Localization2.UiStrings.Ro() || string.Equals(v, Localization2.UiStrings.BIx(), StringComparison.OrdinalIgnoreCase))
                        {
                            showPreview = true;
                            return true;
                        }
                        if (v == Localization2.UiStrings.RP() || string.Equals(v, "False", StringComparison.OrdinalIgnoreCase))
                        {
                            showPreview = false;
                            return true;
                        }
                    }
                    catch { }
                    // Unrecognized text and any exception thrown while reading are both reported
                    // as "not set".
                    return false;
                }

                /// <summary>
                /// Returns the stored master flag, or fallback when none is set or the stored text
                /// is not recognized.
                /// </summary>
                public static bool GetMasterShowPreviewDefault(bool fallback = false)
                {
                    return TryGetMasterShowPreviewDefault(out var v) ? v : fallback;
                }

                /// <summary>
                /// Writes the same text to both stores. The read side recognizes exactly this text.
                /// </summary>
                public static void SetMasterShowPreviewDefault(bool showPreview)
                {
                    var val = showPreview ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP();
                    // Each store write swallows its own failure, so the user store can change
                    // while the database write fails, or the reverse. Reads prefer the database.
                    try { UserDocumentPrintPreferenceStore.Set(MasterShowPreviewDefaultKey, val); }
                    catch { }
                    try
                    {
                        // The database copy is tagged with the current user id and the "UI"
                        // category.
                        if (DatabaseAccess.IsDatabaseApplied)
                            DaqiqSettingsService.Set(MasterShowPreviewDefaultKey, val,
                                global::App.AppSettings2.Default.CurrentUserID, "UI");
                    }
                    catch { }
                }

                /// <summary>
                /// Per-profile default preview: مفاتيح الحراري الطابع مباشرة = مغلق افتراضياً؛ باقي المفاتيح = مفتوح،
                /// إلا إذا حدّد المستخدم المفتاح العام فيُطبَّق على الجميع.
                /// </summary>
                public static bool GetDefaultShowPreviewForProfile(string key)
                {
                    // A recognized master flag decides every profile. The kitchen check returns
                    // false only when m is already false, so it yields the same result.
                    if (TryGetMasterShowPreviewDefault(out var m))
                    {
                        if (string.Equals((key ?? string.Empty).Trim(), Keys.Restaurant_Kitchen, StringComparison.OrdinalIgnoreCase) && !m)
                            return false;
                        return m;
                    }
                    // With no master flag, thermal keys default to no preview and all others to
                    // preview. For example, Invoice.POS gives false and Invoice.A4 gives true.
                    return !IsThermalDirectDefaultProfile(key);
                }

                /// <summary>
                /// Reads and writes the application-settings copy of the profiles JSON. The setter
                /// persists immediately by calling Save.
                /// </summary>
                private static string Json
                {
                    get
                    {
                        return global::App.AppSettings2.Default.PrintProfilesJson;
                    }
                    set
                    {
                        global::App.AppSettings2.Default.PrintProfilesJson = value;
                        global::App.AppSettings2.Default.Save();
                    }
                }

                /// <summary>
                /// No caching: each call reads the store and deserializes a new document. Callers
                /// must save the changes they make to it.
                /// </summary>
                private static ProfilesDocument LoadProfiles()
                {
                    try
                    {
                        // The application-settings JSON is passed as the second argument alongside
                        // the machine-scoped key.
                        var json = UserDocumentPrintPreferenceStore.GetMachineScoped(
                            PrintProfiles.RepositoryKey,
                            PrintProfiles.Json);
                        if (string.IsNullOrWhiteSpace(json))
                            return new ProfilesDocument();
                        return JsonSerializer.Deserialize<ProfilesDocument>(json) ?? new ProfilesDocument();
                    }
                    catch (JsonException jex)
                    {
                        // Corrupt data is flagged and replaced by an empty document. The next save
                        // then overwrites the stored profiles with only what the caller adds.
                        MarkStoreUnreadable(jex);
                        return new ProfilesDocument();
                    }
                    catch (System.NotSupportedException nex)
                    {
                        MarkStoreUnreadable(nex);
                        return new ProfilesDocument();
                    }
                }

                /// <summary>
                /// True when stored print profiles exist but could not be deserialized (corrupt or unknown shape).
                /// </summary>
                public static bool StoreUnreadable { get; private set; }

                /// <summary>
                /// Sets StoreUnreadable, which nothing here resets, but logs only the first failure
                /// in the process.
                /// </summary>
                private static void MarkStoreUnreadable(Exception ex)
                {
                    PrintProfiles.StoreUnreadable = true;
                    if (_storeFailureLogged)
                        return;
                    _storeFailureLogged = true;
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing, Messages.MessageTexts.azY(), null, Messages.MessageTexts.azv(), Messages.MessageTexts.azy(), Messages.MessageTexts.azZ(), null, null, DaqiqErrorSeverity.Error);
                }

                /// <summary>
                /// Rewrites the whole profiles document and then raises two events: a
                /// print-specific one and a generic one carrying the repository key.
                /// </summary>
                private static void SaveProfiles(ProfilesDocument document)
                {
                    // A null document is saved as an empty one, which clears every stored profile.
                    var snap = JsonSerializer.Serialize(document ?? new ProfilesDocument());
                    UserDocumentPrintPreferenceStore.SetMachineScoped(PrintProfiles.RepositoryKey, snap);
                    RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
                    RalveDor.AppSettings.AppEvents.RaiseSettingsChanged(RepositoryKey);
                }

                /// <summary>POS syncs the terminal receipt printer; some other thermal profiles sync through <see cref="DaqiqSettingsService"/>.</summary>
                private static void SyncLegacyPrinterSetting(string key, PrintConfig cfg)
                {
                    // Copies a profile's printer to older settings. A blank key does nothing; the
                    // key is matched without case but is not trimmed.
                    if (string.IsNullOrWhiteSpace(key))
                        return;
                    // A null config or null printer name is synced as an empty string.
                    var p = (cfg?.PrinterName ?? string.Empty).Trim();
                    if (string.Equals(key, Keys.Invoice_POS, StringComparison.OrdinalIgnoreCase))
                    {
                        // Invoice.POS updates the terminal's receipt printer whether or not a
                        // database is applied.
                        RalveDor.AppForms.Invoice.PosTerminalService.TrySyncCurrentMachineReceiptPrinter(p);
                    }
                    else if (string.Equals(key, Keys.Restaurant_Kitchen, StringComparison.OrdinalIgnoreCase) && DatabaseAccess.IsDatabaseApplied)
                    {
                        // The kitchen profile writes the POS thermal barcode printer setting. It
                        // runs only with a database applied, and any failure is ignored.
                        try { DaqiqSettingsService.Set("POS.ThermalBarcodePrinter", p, global::App.AppSettings2.Default.CurrentUserID, "POS"); } catch { }
                    }
                    else if (string.Equals(key, Keys.Restaurant_Receipt, StringComparison.OrdinalIgnoreCase) && DatabaseAccess.IsDatabaseApplied)
                    {
                        // The customer receipt profile writes the restaurant receipt printer
                        // setting under the same conditions.
                        try { DaqiqSettingsService.Set("Restaurant.ReceiptPrinter", p, global::App.AppSettings2.Default.CurrentUserID, "Restaurant"); } catch { }
                    }
                }

                /// <summary>Stores the profile; when asked, the per-document preview overrides of this profile are cleared too.</summary>
                public static void SaveProfile(string key, PrintConfig cfg, bool clearScopePreviewOverride)
                {
                    // The profile is saved before the overrides are cleared. A failed save throws
                    // before any override is touched.
                    SetProfile(key, cfg);
                    if (clearScopePreviewOverride)
                        DaqiqDocumentPrintSettings.ClearPreviewOverridesForProfile(key);
                }

                /// <summary>
                /// Load, replace, save and sync for one key. A blank key is ignored without saving.
                /// </summary>
                public static void SetProfile(string key, PrintConfig cfg)
                {
                    if (string.IsNullOrWhiteSpace(key)) return;
                    var f = LoadProfiles();
                    // Null is stored as a default PrintConfig, so it resets the profile rather
                    // than removing it.
                    var config = cfg ?? new PrintConfig();
                    f.Profiles[key] = config;
                    SaveProfiles(f);
                    // Runs only after SaveProfiles returns, so a failed save leaves the older
                    // settings unchanged.
                    SyncLegacyPrinterSetting(key, config);
                }

                /// <summary>Persists multiple profile configs in one shot.</summary>
                public static void SetProfiles(System.Collections.Generic.IDictionary<string, PrintConfig> updates)
                {
                    // A null or empty map returns before loading, so no events are raised.
                    if (updates == null || updates.Count == 0) return;
                    var f = LoadProfiles();
                    foreach (var kv in updates)
                    {
                        // Blank keys are skipped, and null values are stored as defaults. All
                        // entries go into one document, so there is a single save and one round of
                        // events.
                        if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                        f.Profiles[kv.Key] = kv.Value ?? new PrintConfig();
                    }
                    SaveProfiles(f);
                    // Sync runs for every entry, including blank keys (which it ignores). A null
                    // value is synced with an empty printer name.
                    foreach (var kv in updates)
                        SyncLegacyPrinterSetting(kv.Key, kv.Value);
                }

                /// <summary>نسخة خفيفة من <see cref="GetProfileOrGlobal"/> بدون fallback، وتُعيد null
                /// إن لم يوجد الملف الشخصي.</summary>
                public static PrintConfig TryGetProfile(string key)
                {
                    // Returns null for a blank key or a missing profile. The result comes from a
                    // fresh deserialization, so editing it changes nothing until it is saved.
                    if (string.IsNullOrWhiteSpace(key)) return null;
                    var f = LoadProfiles();
                    return f.Profiles.TryGetValue(key, out var c) ? c : null;
                }

                /// <summary>تحميل دفعة واحدة لمجموعة مفاتيح الملفات الشخصية بدلاً من
                /// استدعاء <see cref="TryGetProfile"/> لكل مفتاح. تُعيد Dictionary
                /// لا تميّز حالة الأحرف في المفاتيح (OrdinalIgnoreCase) وتتجاهل المفاتيح المكررة.</summary>
                public static IDictionary<string, PrintConfig> TryGetProfiles(System.Collections.Generic.IEnumerable<string> keys)
                {
                    // The result ignores case, so keys that differ only by case are looked up
                    // once.
                    var diff = new System.Collections.Generic.Dictionary<string, PrintConfig>(
                        System.StringComparer.OrdinalIgnoreCase);
                    // A null key list returns an empty map without reading the store.
                    if (keys == null) return diff;
                    var stored = LoadProfiles();
                    foreach (var k in keys)
                    {
                        if (string.IsNullOrWhiteSpace(k)) continue;
                        // Duplicates are skipped before lookup, so the first spelling of a key is
                        // the one used in the result.
                        if (diff.ContainsKey(k)) continue;
                        // Missing keys and stored null entries are left out, so the result can be
                        // smaller than the input.
                        if (stored.Profiles.TryGetValue(k, out var c) && c != null)
                            diff[k] = c;
                    }
                    return diff;
                }

                /// <summary>Snapshot of every stored print profile (case-insensitive keys).</summary>
                public static IDictionary<string, PrintConfig> GetAllConfigs()
                {
                    // Returns a new case-insensitive copy of the dictionary, so adding or removing
                    // entries does not touch the store.
                    var f = LoadProfiles();
                    return new Dictionary<string, PrintConfig>(f.Profiles, StringComparer.OrdinalIgnoreCase);
                }

                /// <summary>Alias for <see cref="GetProfileOrGlobal"/>.</summary>
                public static PrintConfig GetConfig(string key) => GetProfileOrGlobal(key);

                /// <summary>Sets the master flag, then merges into every standard profile row (preview on/off explicit for use).</summary>
                public static void ApplyShowPreviewToAllProfiles(bool showPreview)
                {
                    // The master flag is written first, so it takes effect even if the profile
                    // save below fails.
                    SetMasterShowPreviewDefault(showPreview);
                    var f = LoadProfiles();
                    var legacyConn = PrinterConnectionStorage.Load();
                    // Every standard key plus every stored key is processed, so each profile row
                    // ends up with an explicit ShowPreview.
                    var keys = new HashSet<string>(AllStandardProfileKeys, StringComparer.OrdinalIgnoreCase);
                    foreach (var k in f.Profiles.Keys)
                    {
                        if (!string.IsNullOrWhiteSpace(k)) keys.Add(k);
                    }

                    // Global is read once before the loop. A Global profile created in this pass
                    // is therefore not used as the source for other keys.
                    f.Profiles.TryGetValue(Keys.Global, out var gsf);
                    foreach (var key in keys)
                    {
                        f.Profiles.TryGetValue(key, out var existing);
                        // A missing profile is created. Sanad.A5 and Regs.General get landscape,
                        // and the size comes from DefaultReportSizeForProfile.
                        if (existing == null)
                        {
                            bool landscape = string.Equals(key, Keys.Sanad_A5, StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(key, Keys.Regs_General, StringComparison.OrdinalIgnoreCase);
                            // المفاتيح الحرارية المباشرة لا ترث طابعة الملف العام (Global).
                            string printerName = !IsThermalDirectDefaultProfile(key) && gsf != null && !string.IsNullOrWhiteSpace(gsf.PrinterName)
                                ? gsf.PrinterName
                                : (string.Equals(key, Keys.Global, StringComparison.OrdinalIgnoreCase)
                                    ? legacyConn.PrinterName
                                    : string.Empty);
                            existing = new PrintConfig
                            {
                                PrinterName = printerName,
                                ReportSize = DefaultReportSizeForProfile(key),
                                Landscape = landscape,
                                MarginLeftMm = gsf != null ? gsf.MarginLeftMm : legacyConn.MarginLeftMm,
                                MarginRightMm = gsf != null ? gsf.MarginRightMm : legacyConn.MarginRightMm,
                                MarginTopMm = gsf != null ? gsf.MarginTopMm : legacyConn.MarginTopMm,
                                MarginBottomMm = gsf != null ? gsf.MarginBottomMm : legacyConn.MarginBottomMm,
                                Copies = 1,
                                ShowPreview = showPreview
                            };
                        }
                        else
                        {
                            // Existing profiles keep their printer, margins and copies; only a
                            // blank size is filled in and the preview flag is replaced.
                            if (string.IsNullOrWhiteSpace(existing.ReportSize))
                                existing.ReportSize = DefaultReportSizeForProfile(key);
                            existing.ShowPreview = showPreview;
                        }

                        f.Profiles[key] = existing;
                    }

                    // The legacy printer sync is not run here, because only preview flags and
                    // missing rows change.
                    SaveProfiles(f);
                    // Called after the save, with null as the argument, so the current user's
                    // overrides match the new stored profiles.
                    DaqiqDocumentPrintSettings.SyncOrClearPreviewOverrideForCurrentUser(null);
                }

                /// <summary>
                /// Returns the stored profile itself, or a derived one that is never saved.
                /// Repeated calls for an unsaved key derive it again each time.
                /// </summary>
                public static PrintConfig GetProfileOrGlobal(string key)
                {
                    // An exact stored match is returned unchanged, including its own ShowPreview.
                    // The master flag is not applied to it.
                    var p = TryGetProfile(key);
                    if (p != null) return p;
                    bool thermalSlug = IsThermalDirectDefaultProfile(key);
                    bool defaultPreview = GetDefaultShowPreviewForProfile(key);
                    string defaultSize = DefaultReportSizeForProfile(key);
                    // Sanad.A5 and Regs.General are always landscape in derived profiles.
                    bool landscape = string.Equals((key ?? string.Empty).Trim(), Keys.Sanad_A5, StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals((key ?? string.Empty).Trim(), Keys.Regs_General, StringComparison.OrdinalIgnoreCase);

                    // المفاتيح غير المحفوظة تأخذ البيانات من الملف العام (Global) كأساس.
                    var gProfile = TryGetProfile(Keys.Global);
                    if (gProfile != null)
                    {
                        // Reached when the key matches Global only after trimming, such as a
                        // padded " Global ", because an exact match has already returned.
                        if (string.Equals((key ?? string.Empty).Trim(), Keys.Global, StringComparison.OrdinalIgnoreCase))
                            return gProfile;

                        // Thermal keys drop Global's printer and landscape. For example, with
                        // Global set to printer "P1" and landscape, an unsaved Invoice.POS gets an
                        // empty printer, portrait and no preview unless the master flag says
                        // otherwise.
                        return new PrintConfig
                        {
                            PrinterName = thermalSlug ? string.Empty : gProfile.PrinterName,
                            ReportSize = defaultSize,
                            Landscape = landscape || (!thermalSlug && gProfile.Landscape),
                            MarginLeftMm = gProfile.MarginLeftMm,
                            MarginRightMm = gProfile.MarginRightMm,
                            MarginTopMm = gProfile.MarginTopMm,
                            MarginBottomMm = gProfile.MarginBottomMm,
                            Copies = gProfile.Copies <= 0 ? 1 : gProfile.Copies,
                            ShowPreview = thermalSlug ? defaultPreview : (TryGetMasterShowPreviewDefault(out var m) ? m : gProfile.ShowPreview)
                        };
                    }

                    // لا يوجد ملف عام: نستخدم الإعدادات الموحدة + الاتصال المحفوظ.
                    var c = PrinterConnectionStorage.Load();
                    // Without Global, values come from the saved connection, or from its defaults
                    // when none is stored, with one copy.
                    return new PrintConfig
                    {
                        PrinterName = thermalSlug ? string.Empty : c.PrinterName,
                        ReportSize = defaultSize,
                        Landscape = landscape,
                        MarginLeftMm = c.MarginLeftMm,
                        MarginRightMm = c.MarginRightMm,
                        MarginTopMm = c.MarginTopMm,
                        MarginBottomMm = c.MarginBottomMm,
                        Copies = 1,
                        ShowPreview = defaultPreview
                    };
                }

                /// <summary>
                /// Resolves the profile for key and applies it. A null report is left untouched by
                /// ApplyPrintConfigToReport.
                /// </summary>
                public static void ApplyProfileToReport(XtraReport rpt, string key)
                {
                    var cfg = GetProfileOrGlobal(key);
                    ApplyPrintConfigToReport(rpt, cfg);
                }

                /// <summary>
                /// The 17 rows that ApplyShowPreviewToAllProfiles always materializes, even when
                /// they have never been saved.
                /// </summary>
                public static readonly string[] AllStandardProfileKeys =
                {
                    Keys.Global, Keys.Reports_General, Keys.Regs_General, Keys.Sanad_A4, Keys.Sanad_A5,
                    Keys.Invoice_A4, Keys.Invoice_A4_Official, Keys.Invoice_A5, Keys.Invoice_POS, Keys.Invoice_POS_Bar, Keys.Label_Barcode,
                    Keys.Invoice_REST_POS_Arabic, Keys.Invoice_REST_POS_English, Keys.Invoice_REST_POS_Turkish,
                    Keys.Restaurant_Kitchen, Keys.Restaurant_Receipt, Keys.PosShift
                };

                /// <summary>
                /// Wraps the profiles dictionary so that every profile is serialized together as
                /// one JSON object.
                /// </summary>
                [Serializable]
                private class ProfilesDocument
                {
                    /// <summary>
                    /// Keys compare without case when a document is created here.
                    /// </summary>
                    public Dictionary<string, PrintConfig> Profiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
                }

                /// <summary>Rows in Print Center — use for <see cref="GetProfileOrGlobal"/>.</summary>
                public static class Keys
                {
                    /// <summary>
                    /// These strings are the stored dictionary keys. Changing one leaves profiles
                    /// already saved under the old text unreachable.
                    /// </summary>
                    public const string Global = "Global";
                    public const string Reports_General = "Reports.General";
                    public const string Regs_General = "Regs.General";
                    public const string Sanad_A4 = "Sanad.A4";
                    public const string Sanad_A5 = "Sanad.A5";
                    public const string Invoice_A4 = "Invoice.A4";
                    public const string Invoice_A4_Official = "Invoice.A4.Official";
                    public const string Invoice_A5 = "Invoice.A5";
                    public const string Invoice_POS = "Invoice.POS";
                    public const string Invoice_POS_Bar = "Invoice.POS.Barcode";
                    public const string Label_Barcode = "Labels.Barcode";
                    public const string Invoice_REST_POS_Arabic = "Invoice.REST.POS.Arabic";
                    public const string Invoice_REST_POS_English = "Invoice.REST.POS.English";
                    public const string Invoice_REST_POS_Turkish = "Invoice.REST.POS.Turkish";
                    public const string Restaurant_Kitchen = "Restaurant.KitchenTicket";
                    public const string Restaurant_Receipt = "Restaurant.CustomerReceipt";
                    public const string PosShift = "POS.ShiftReconciliation";
                }
            }
        }
    }
}
