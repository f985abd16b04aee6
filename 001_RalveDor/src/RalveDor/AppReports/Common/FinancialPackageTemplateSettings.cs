/*
 * Persists and restores the layout settings for a financial report package: cover text, page
 * header, signatory list, disclosure-note switches and the authorization line. Load tries three
 * sources in turn: the database settings, then the JSON file under the user's AppData folder, then
 * CreateDefault. Save writes to the database when one is applied and to the JSON file otherwise,
 * never to both. The database form packs the object into eight string settings, each capped at 480
 * characters. These hold prefixed flag strings, cover text and signatory lines split across paired
 * keys, and a marker that stands for unchanged default text. Save and both non-default load paths
 * pass the object through Normalize, which fills blanks from CreateDefault and rewrites a legacy
 * signatory order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using App;
using RalveDor.Classes;
using RalveDor.Models;
using Newtonsoft.Json;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// Plain settings object that serializes with Newtonsoft.Json to the file; its static members
    /// do all loading, saving and packing.
    /// </summary>
    public sealed class FinancialPackageTemplateSettings
    {
        /// <summary>
        /// These four initializers apply to any instance built by the constructor, including JSON
        /// deserialization where the property is absent. CreateDefault overrides
        /// ApplySignaturesToIndividualStatements to false.
        /// </summary>
        public string AuthorizedByRole { get; set; } = "الرئيس التنفيذي";
        public bool ShowAuthorizationLine { get; set; } = true;
        public bool ShowCompanyStampImage { get; set; } = true;
        public bool ApplySignaturesToIndividualStatements { get; set; } = true;

        /// <summary>
        /// Upper limit for any single stored database value; CapDbValue clamps every requested
        /// limit to this figure.
        /// </summary>
        public const int MaxDbSettingLength = 480;

        /// <summary>
        /// Stored in place of cover text or signature intro that matches the default; on load the
        /// marker leaves the CreateDefault text in place.
        /// </summary>
        private const string DefaultTokenMarker = "@DEFAULT";

        public bool CoverEnabled { get; set; }
        public string CoverText { get; set; }
        public bool HeaderEnabled { get; set; }
        public bool HeaderShowCompanyName { get; set; }
        public bool HeaderShowActivity { get; set; }
        public bool HeaderShowAddress { get; set; }
        public bool HeaderShowPhone { get; set; }
        public string HeaderExtraText { get; set; }
        public bool SignaturesEnabled { get; set; }
        public bool ReportSignaturesEnabled { get; set; }
        public bool ReportSignaturesOnTrialBalance { get; set; }
        public bool ReportSignaturesOnFinancialStatements { get; set; }
        public bool ReportSignaturesOnBalanceSheet { get; set; }
        public bool ReportSignaturesOnIncomeStatement { get; set; }
        public bool ReportSignaturesOnEquityChanges { get; set; }
        public bool ReportSignaturesOnCashFlow { get; set; }
        public bool ReportSignaturesOnDisclosures { get; set; }
        public bool SignatureShowSealPlace { get; set; }
        public string SignatureIntro { get; set; }
        /// <summary>
        /// Signatory slots in display order by SortOrder; Normalize guarantees a non-empty list and
        /// positive SortOrder values.
        /// </summary>
        public List<FinancialPackageSignatureSlot> Signatures { get; set; }

        /// <summary>عرض نص الإيضاحات المشروحة التفصيلية داخل القوائم المالية الرسمية.</summary>
        public bool ShowOfficialDisclosureNotes { get; set; }

        /// <summary>عرض الإيضاحات التحليلية المختصرة في الحزمة التفاعلية (لا يؤثر على الرسمية).</summary>
        public bool ShowAnalyticalDisclosureNotes { get; set; } = true;

        /// <summary>
        /// Stored at flag position 19 of the compact flag string; older shorter strings leave it at
        /// the CreateDefault value.
        /// </summary>
        public bool RenumberActiveDisclosuresSequentially { get; set; }

        public bool BalanceSheetSummaryLayout { get; set; }

        public bool IncomeStatementSummaryLayout { get; set; }

        /// <summary>
        /// Official templates read ShowOfficialDisclosureNotes and all others read
        /// ShowAnalyticalDisclosureNotes, so each switch affects only its own template kind.
        /// </summary>
        public bool ShouldShowDisclosureNotes(bool officialTemplate) =>
            officialTemplate ? ShowOfficialDisclosureNotes : ShowAnalyticalDisclosureNotes;

        /// <summary>
        /// Per-user path under the roaming application data folder; it is used only when no
        /// database is applied, or as a one-time source copied into the database by Load.
        /// </summary>
        public static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalveDor",
            "FinancialPackageTemplate.json");

        /// <summary>
        /// Baseline for every fallback. Load starts from this object before overlaying stored
        /// values, so any field missing from storage keeps these values.
        /// </summary>
        public static FinancialPackageTemplateSettings CreateDefault()
        {
            return new FinancialPackageTemplateSettings
            {
                CoverEnabled = true,
                CoverText = "القوائم المالية للسنة المنتهية في @YEAR @DATE",
                HeaderEnabled = false,
                HeaderShowCompanyName = true,
                HeaderShowActivity = true,
                HeaderShowAddress = true,
                HeaderShowPhone = true,
                HeaderExtraText = string.Empty,
                ShowOfficialDisclosureNotes = false,
                ShowAnalyticalDisclosureNotes = true,
                RenumberActiveDisclosuresSequentially = false,
                BalanceSheetSummaryLayout = false,
                IncomeStatementSummaryLayout = false,
                SignaturesEnabled = true,
                ReportSignaturesEnabled = false,
                ReportSignaturesOnTrialBalance = false,
                ReportSignaturesOnFinancialStatements = false,
                ReportSignaturesOnBalanceSheet = false,
                ReportSignaturesOnIncomeStatement = false,
                ReportSignaturesOnEquityChanges = false,
                ReportSignaturesOnCashFlow = false,
                ReportSignaturesOnDisclosures = false,
                SignatureShowSealPlace = true,
                AuthorizedByRole = "الرئيس التنفيذي",
                ShowAuthorizationLine = true,
                ShowCompanyStampImage = true,
                ApplySignaturesToIndividualStatements = false,
                SignatureIntro = "القوائم المالية معتمدة من قبل",
                Signatures = CreateDefaultSignatories()
            };
        }

        /// <summary>
        /// Five enabled slots numbered 1 to 5 with empty names; MigrateLegacyChiefAccountantSlot
        /// treats this exact order as the current one.
        /// </summary>
        public static List<FinancialPackageSignatureSlot> CreateDefaultSignatories()
        {
            return new List<FinancialPackageSignatureSlot>
            {
                new FinancialPackageSignatureSlot { Visible = true, IsEnabled = true, SortOrder = 1, Role = "المحاسب القانوني", Name = string.Empty, ShowInReportFooter = true },
                new FinancialPackageSignatureSlot { Visible = true, IsEnabled = true, SortOrder = 2, Role = "مدير التدقيق", Name = string.Empty, ShowInReportFooter = true },
                new FinancialPackageSignatureSlot { Visible = true, IsEnabled = true, SortOrder = 3, Role = "مدير قسم المحاسبة العامة", Name = string.Empty, ShowInReportFooter = true },
                new FinancialPackageSignatureSlot { Visible = true, IsEnabled = true, SortOrder = 4, Role = "المدير المالي", Name = string.Empty, ShowInReportFooter = true },
                new FinancialPackageSignatureSlot { Visible = true, IsEnabled = true, SortOrder = 5, Role = "الرئيس التنفيذي", Name = string.Empty, ShowInReportFooter = true }
            };
        }

        /// <summary>
        /// Database values win only if at least one of the seven checked keys is non-empty. Any
        /// exception while reading them falls through to the file. A file that loads is written
        /// into the database when one is applied, so the next Load reads the database instead.
        /// </summary>
        public static FinancialPackageTemplateSettings Load()
        {
            // Each key is read with a null default so that a missing key and an empty value are
            // both treated as absent by the check below.
            if (DatabaseAccess.IsDatabaseApplied)
            {
                try
                {
                    string dbFlags = DaqiqSettingsService.GetString(SettingStateFlagsKey, null);
                    string dbCoin = DaqiqSettingsService.GetString(SettingStateCoverTextKey, null);
                    string dbCoverExtra = DaqiqSettingsService.GetString(SettingStateCoverExtraKey, null);
                    string dbIntro = DaqiqSettingsService.GetString(SettingStateSignIntroKey, null);
                    string dbSignList = DaqiqSettingsService.GetString(SettingStateSignListKey, null);
                    string dbSignListExtra = DaqiqSettingsService.GetString(SettingStateSignListExtraKey, null);
                    string dbAuthInitials = DaqiqSettingsService.GetString(SettingStateAuthInitialsKey, null);
                    string dbAuthorized = DaqiqSettingsService.GetString(SettingStateAuthorizationKey, null);
                    if (!string.IsNullOrEmpty(dbFlags) || !string.IsNullOrEmpty(dbCoin) ||
                        !string.IsNullOrEmpty(dbCoverExtra) || !string.IsNullOrEmpty(dbIntro) ||
                        !string.IsNullOrEmpty(dbSignList) || !string.IsNullOrEmpty(dbSignListExtra) ||
                        !string.IsNullOrEmpty(dbAuthInitials))
                    {
                        // Each TryApply step overlays only what it can parse onto a fresh default,
                        // so a corrupt or missing key leaves that part at its default instead of
                        // failing the whole load.
                        FinancialPackageTemplateSettings fromDb = CreateDefault();
                        TryApplyCompactFlags(fromDb, dbFlags);
                        // The cover text was split across two keys at save time; for example, 480
                        // stored characters plus a 120-character extra rebuild the original
                        // 600-character text.
                        string fullCoverText = string.IsNullOrEmpty(dbCoverExtra)
                            ? dbCoin
                            : (dbCoin ?? string.Empty) + dbCoverExtra;
                        TryApplyCoverText(fromDb, fullCoverText);
                        TryApplySignatureIntro(fromDb, dbIntro);
                        // The two signatory halves are rejoined with a newline because
                        // SerializeSignatories splits at line boundaries; if only one half has
                        // text, that half is used alone.
                        string signatureListCombined = string.IsNullOrWhiteSpace(dbSignListExtra)
                            ? dbSignList
                            : string.IsNullOrWhiteSpace(dbSignList)
                                ? dbSignListExtra
                                : dbSignList + "\n" + dbSignListExtra;
                        TryApplySignatories(fromDb, signatureListCombined);
                        // The packed initials value takes precedence; the separate authorization
                        // text is consulted only when the packed form is absent or malformed.
                        TryApplyAuthorizationFlags(fromDb, dbAuthInitials, dbAuthorized);
                        return Normalize(fromDb);
                    }
                }
                catch (Exception) { }
            }

            // Only I/O, access and JSON errors are caught here; any other exception from this
            // block propagates to the caller.
            try
            {
                string path = SettingsPath;
                if (File.Exists(path))
                {
                    FinancialPackageTemplateSettings loaded = JsonConvert.DeserializeObject<FinancialPackageTemplateSettings>(File.ReadAllText(path, Encoding.UTF8));
                    if (loaded != null)
                    {
                        // Migration runs before Normalize so that a legacy five-slot list is
                        // reordered before missing SortOrder values are filled in.
                        MigrateLegacyChiefAccountantSlot(loaded);
                        loaded = Normalize(loaded);
                        // Copies the file contents into the database; failures are swallowed so a
                        // loaded file is still returned.
                        if (DatabaseAccess.IsDatabaseApplied)
                        {
                            TrySaveToDatabase(loaded, AppSettings2.Default.CurrentUserID);
                        }

                        return loaded;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (JsonException) { }

            FinancialPackageTemplateSettings fallback = CreateDefault();
            if (DatabaseAccess.IsDatabaseApplied)
            {
                try
                {
                    fallback.ApplySignaturesToIndividualStatements = DaqiqSettingsService.GetBool(SettingStateAuthorizationKey, true);
                }
                catch (Exception) { }
            }

            return fallback;
        }

        /// <summary>
        /// A null argument saves the defaults. Normalize mutates and returns the same instance, so
        /// the caller's object is changed as well.
        /// </summary>
        public static void Save(FinancialPackageTemplateSettings settings)
        {
            if (settings == null)
            {
                settings = CreateDefault();
            }

            settings = Normalize(settings);
            // When a database is applied the method returns after writing the database, so the
            // JSON file is left as it was.
            if (DatabaseAccess.IsDatabaseApplied)
            {
                int userId = AppSettings2.Default.CurrentUserID;
                SaveSettingsToDatabase(settings, userId);
                return;
            }

            string path = SettingsPath;
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Overwrites the whole file with indented JSON of every public property, including
            // values that Normalize has just filled in.
            File.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented), Encoding.UTF8);
        }

        /// <summary>
        /// Wrapper for the migration copy in Load, where a database failure must not stop the
        /// file-based result from being returned.
        /// </summary>
        private static void TrySaveToDatabase(FinancialPackageTemplateSettings settings, int userId)
        {
            try
            {
                SaveSettingsToDatabase(settings, userId);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes all eight keys on every call, including empty strings for unused extra keys. This
        /// clears leftovers from a longer earlier save, such as a second signatory half that is no
        /// longer needed.
        /// </summary>
        private static void SaveSettingsToDatabase(FinancialPackageTemplateSettings settings, int userId)
        {
            FinancialPackageTemplateSettings defaults = CreateDefault();
            // The compact flag string is at most 3 + 21 + 1 + 420 = 445 characters, so this cap
            // never trims it.
            string flags = CapDbValue(BuildCompactFlags(settings), MaxDbSettingLength);
            string fullCoverText = FinancialPackageCoverTokens.ToArabicTokens(settings.CoverText ?? string.Empty);
            string coverText, coverExtra;
            // If the cover text, after passing through ToArabicTokens, equals the default either
            // directly or after the year-token substitution, only the marker is stored. Load then
            // keeps whatever CreateDefault returns at that time.
            if (IsDefaultToken(fullCoverText, defaults.CoverText)
                || IsDefaultToken(fullCoverText.Replace(FinancialPackageCoverTokens.TokenYear, "@SALT@YEAR"), defaults.CoverText))
            {
                coverText = DefaultTokenMarker;
                coverExtra = string.Empty;
            }
            else
            {
                string coverSource = settings.CoverText ?? string.Empty;
                coverText = CapDbValue(coverSource, MaxDbSettingLength);
                // Characters past position 480 go into the extra key, which is itself capped, so
                // at most 960 characters survive; for example, 1,000 characters store as 480 + 480
                // and lose the last 40.
                coverExtra = coverSource.Length > MaxDbSettingLength
                    ? CapDbValue(coverSource.Substring(MaxDbSettingLength), MaxDbSettingLength)
                    : string.Empty;
            }

            string intro;
            // An intro matching the default after line-ending normalization and trimming is stored
            // as the marker; other text is stored as-is but cut to 480 characters.
            if (!IsDefaultToken(settings.SignatureIntro, defaults.SignatureIntro))
            {
                intro = settings.SignatureIntro ?? string.Empty;
            }
            else
            {
                intro = DefaultTokenMarker;
            }

            string signIntro = CapDbValue(intro, MaxDbSettingLength);

            string signList;
            string signListExtra;
            // Signatories may need two keys; the second stays empty when every line fits in the
            // first.
            SerializeSignatories(settings.Signatures, out signList, out signListExtra);
            string initials = CapDbValue(BuildAuthorizationFlags(settings), MaxDbSettingLength);
            // Stored as a separate text value alongside the packed initials;
            // TryApplyAuthorizationFlags reads it back only as a fallback.
            string authorized = settings.ApplySignaturesToIndividualStatements
                ? SignatureAuthorizationText
                : SignatureAuthorizationNone;
            DaqiqSettingsService.Set(SettingStateFlagsKey, flags, userId, SettingType);
            DaqiqSettingsService.Set(SettingStateCoverTextKey, coverText, userId, SettingType);
            DaqiqSettingsService.Set(SettingStateCoverExtraKey, coverExtra, userId, SettingType);
            DaqiqSettingsService.Set(SettingStateSignIntroKey, signIntro, userId, SettingType);
            DaqiqSettingsService.Set(SettingStateSignListKey, signList, userId, SettingType);
            DaqiqSettingsService.Set(SettingStateSignListExtraKey, signListExtra, userId, SettingType);
            DaqiqSettingsService.Set(SettingStateAuthInitialsKey, initials, userId, SettingType);
            DaqiqSettingsService.Set(SettingStateAuthorizationKey, authorized, userId, SettingType);
        }

        /// <summary>
        /// يقتطع قيمة لتناسب حد التخزين في قاعدة البيانات.
        /// </summary>
        public static string CapDbValue(string value, int maxLength = MaxDbSettingLength)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // The limit is clamped between 1 and MaxDbSettingLength: a request of 1,000 yields
            // 480, and a request of 0 yields 1. Null or empty input returns an empty string rather
            // than null.
            int limit = Math.Max(1, Math.Min(maxLength, MaxDbSettingLength));
            if (value.Length > limit)
                return value.Substring(0, limit);
            return value;
        }

        /// <summary>
        /// Comparison ignores CRLF versus LF and surrounding whitespace but is otherwise ordinal
        /// and case-sensitive; null counts as empty on either side.
        /// </summary>
        private static bool IsDefaultToken(string value, string defaultValue)
        {
            string a = (value ?? string.Empty).Replace("\r\n", "\n").Trim();
            string b = (defaultValue ?? string.Empty).Replace("\r\n", "\n").Trim();
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>
        /// Removes the characters that serve as delimiters in the packed formats: tab separates
        /// signatory fields, newline separates signatory lines, and '|' ends the flag block. It
        /// then trims and truncates.
        /// </summary>
        private static string Cap(string value, int maxLength)
        {
            string text = (value ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace('|', '/').Trim();
            return text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }

        /// <summary>
        /// Produces "FPF", one '0'/'1' character per flag, '|' and then the header extra text.
        /// Because flag characters are only digits, the first '|' after the prefix is always the
        /// separator, and any '|' inside the extra text is kept on read.
        /// </summary>
        private static string BuildCompactFlags(FinancialPackageTemplateSettings settings)
        {
            // Positions are fixed and append-only: 0 to 15 are the original flags, read as a
            // block, and 16 to 20 were added later and are read one by one. New flags must go at
            // the end to keep older stored strings readable.
            char[] flags = new[]
            {
                settings.CoverEnabled ? '1' : '0',
                settings.HeaderEnabled ? '1' : '0',
                settings.HeaderShowCompanyName ? '1' : '0',
                settings.HeaderShowActivity ? '1' : '0',
                settings.HeaderShowAddress ? '1' : '0',
                settings.HeaderShowPhone ? '1' : '0',
                settings.SignaturesEnabled ? '1' : '0',
                settings.ReportSignaturesEnabled ? '1' : '0',
                settings.ReportSignaturesOnTrialBalance ? '1' : '0',
                settings.ReportSignaturesOnFinancialStatements ? '1' : '0',
                settings.ReportSignaturesOnBalanceSheet ? '1' : '0',
                settings.ReportSignaturesOnIncomeStatement ? '1' : '0',
                settings.ReportSignaturesOnEquityChanges ? '1' : '0',
                settings.ReportSignaturesOnCashFlow ? '1' : '0',
                settings.ReportSignaturesOnDisclosures ? '1' : '0',
                settings.SignatureShowSealPlace ? '1' : '0',
                settings.ShowOfficialDisclosureNotes ? '1' : '0',
                settings.BalanceSheetSummaryLayout ? '1' : '0',
                settings.IncomeStatementSummaryLayout ? '1' : '0',
                settings.RenumberActiveDisclosuresSequentially ? '1' : '0',
                settings.ShowAnalyticalDisclosureNotes ? '1' : '0'
            };
            // Line breaks are flattened to spaces, and 420 characters keeps the whole packed
            // string under the 480-character cap.
            string extra = (settings.HeaderExtraText ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (extra.Length > 420)
            {
                extra = extra.Substring(0, 420);
            }

            return FlagsPrefix + new string(flags) + Pipe + extra;
        }

        /// <summary>
        /// Accepts either the packed FPF form or a JSON object. Any other content, or a packed
        /// string with no flag characters, changes nothing.
        /// </summary>
        private static void TryApplyCompactFlags(FinancialPackageTemplateSettings target, string compact)
        {
            if (string.IsNullOrWhiteSpace(compact))
            {
                return;
            }

            if (compact.StartsWith(FlagsPrefix, StringComparison.Ordinal))
            {
                // Searching from index 3 skips the prefix; sep > 3 requires at least one flag
                // character between prefix and separator.
                int sep = compact.IndexOf('|', 3);
                if (sep > 3)
                {
                    string flags = compact.Substring(3, sep - 3);
                    // The first 16 flags are applied only as a complete block, so a truncated
                    // string shorter than 16 leaves them all at their defaults, though the header
                    // text below is still applied.
                    if (flags.Length >= 16)
                    {
                        target.CoverEnabled = flags[0] == '1';
                        target.HeaderEnabled = flags[1] == '1';
                        target.HeaderShowCompanyName = flags[2] == '1';
                        target.HeaderShowActivity = flags[3] == '1';
                        target.HeaderShowAddress = flags[4] == '1';
                        target.HeaderShowPhone = flags[5] == '1';
                        target.SignaturesEnabled = flags[6] == '1';
                        target.ReportSignaturesEnabled = flags[7] == '1';
                        target.ReportSignaturesOnTrialBalance = flags[8] == '1';
                        target.ReportSignaturesOnFinancialStatements = flags[9] == '1';
                        target.ReportSignaturesOnBalanceSheet = flags[10] == '1';
                        target.ReportSignaturesOnIncomeStatement = flags[11] == '1';
                        target.ReportSignaturesOnEquityChanges = flags[12] == '1';
                        target.ReportSignaturesOnCashFlow = flags[13] == '1';
                        target.ReportSignaturesOnDisclosures = flags[14] == '1';
                        target.SignatureShowSealPlace = flags[15] == '1';
                    }

                    // Each later flag is read only if the stored string reaches that position, so
                    // a 16-character string from an older save keeps the CreateDefault values for
                    // positions 16 to 20.
                    if (flags.Length >= 17)
                        target.ShowOfficialDisclosureNotes = flags[16] == '1';
                    if (flags.Length >= 18)
                        target.BalanceSheetSummaryLayout = flags[17] == '1';
                    if (flags.Length >= 19)
                        target.IncomeStatementSummaryLayout = flags[18] == '1';
                    if (flags.Length >= 20)
                        target.RenumberActiveDisclosuresSequentially = flags[19] == '1';
                    if (flags.Length >= 21)
                        target.ShowAnalyticalDisclosureNotes = flags[20] == '1';

                    // Everything after the first separator is the header extra text, including any
                    // further '|' characters; a trailing separator yields an empty string.
                    target.HeaderExtraText = sep + 1 < compact.Length ? compact.Substring(sep + 1) : string.Empty;
                    return;
                }
            }

            // PopulateObject overlays only the properties present in the JSON onto the defaults;
            // malformed JSON is ignored and the defaults stand.
            if (compact.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                try
                {
                    JsonConvert.PopulateObject(compact, target);
                }
                catch (JsonException) { }
            }
        }

        /// <summary>
        /// Blank input or the marker keeps the default cover text; otherwise the text is stored
        /// after ToArabicTokens.
        /// </summary>
        private static void TryApplyCoverText(FinancialPackageTemplateSettings target, string coverText)
        {
            if (string.IsNullOrWhiteSpace(coverText))
            {
                return;
            }

            if (string.Equals(coverText.Trim(), DefaultTokenMarker, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Text that contains the period-end token without the year token is replaced by the
            // default; Normalize applies the same rule to file-loaded settings.
            if (coverText.IndexOf(FinancialPackageCoverTokens.TokenFinancialPeriodEnd, StringComparison.Ordinal) >= 0
                && coverText.IndexOf(FinancialPackageCoverTokens.TokenYear, StringComparison.Ordinal) < 0)
            {
                target.CoverText = CreateDefault().CoverText;
                return;
            }
            target.CoverText = FinancialPackageCoverTokens.ToArabicTokens(coverText);
        }

        /// <summary>
        /// Same marker handling as the cover text, but a custom intro is stored untouched, without
        /// trimming or token conversion.
        /// </summary>
        private static void TryApplySignatureIntro(FinancialPackageTemplateSettings target, string intro)
        {
            if (string.IsNullOrWhiteSpace(intro))
            {
                return;
            }

            if (string.Equals(intro.Trim(), DefaultTokenMarker, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            target.SignatureIntro = intro;
        }

        /// <summary>
        /// Writes each signatory as one line: five flag characters, then order, role, name and date
        /// separated by tabs. Lines fill the first output until the next would pass 480 characters;
        /// from then on every line goes to the second output. A line that fits in neither is
        /// dropped.
        /// </summary>
        private static void SerializeSignatories(List<FinancialPackageSignatureSlot> signatures, out string leftText, out string rightText)
        {
            leftText = string.Empty;
            rightText = string.Empty;
            if (signatures == null || signatures.Count == 0)
            {
                return;
            }

            // Slots without a role are skipped and at most eight are kept, taking the lowest
            // SortOrder values first.
            var ordered = signatures
                .Where(f => f != null && !string.IsNullOrWhiteSpace(f.Role))
                .OrderBy(f => f.SortOrder)
                .Take(8)
                .ToList();

            var leftBlocks = new StringBuilder();
            var rightBlocks = new StringBuilder();
            int block = 1;
            foreach (FinancialPackageSignatureSlot f in ordered)
            {
                // Visible and IsEnabled share one flag, so TryApplySignatories restores both from
                // it; the remaining four map to footer, name, signature and date.
                char[] flags = new[]
                {
                    f.Visible && f.IsEnabled ? '1' : '0',
                    f.ShowInReportFooter ? '1' : '0',
                    f.ShowName ? '1' : '0',
                    f.ShowSignature ? '1' : '0',
                    f.ShowDate ? '1' : '0'
                };
                // A slot with no positive SortOrder takes its 1-based position among the kept
                // slots, so the stored order is always positive.
                int order = f.SortOrder > 0 ? f.SortOrder : block;
                string role = Cap(f.Role, 60);
                string name = Cap(f.Name, 60);
                string dateText = Cap(f.DateText, 20);
                // With role and name capped at 60 and date at 20, a line is about 150 characters,
                // so the first line always fits a 480-character output.
                string line = new string(flags) + FieldSeparator + order.ToString(CultureInfo.InvariantCulture)
                              + FieldSeparator + role + FieldSeparator + name + FieldSeparator + dateText;
                block++;

                // Left stays open only while right is empty. For example, three 150-character
                // lines fill left to 452, a fourth would make 603 and goes right, and all later
                // lines follow it there.
                if (rightBlocks.Length == 0)
                {
                    if (leftBlocks.Length == 0
                        || leftBlocks.Length + 1 + line.Length <= MaxDbSettingLength)
                    {
                        if (leftBlocks.Length > 0)
                            leftBlocks.Append('\n');
                        leftBlocks.Append(line);
                        continue;
                    }
                }

                // The first line placed in right is always accepted; after that a line that would
                // push right past 480 characters is skipped, and later shorter lines may still be
                // added.
                if (rightBlocks.Length == 0
                    || rightBlocks.Length + 1 + line.Length <= MaxDbSettingLength)
                {
                    if (rightBlocks.Length > 0)
                        rightBlocks.Append('\n');
                    rightBlocks.Append(line);
                }
            }

            // Each half is capped again as a final guard so neither stored value exceeds the
            // database limit.
            leftText = CapDbValue(leftBlocks.ToString(), MaxDbSettingLength);
            rightText = CapDbValue(rightBlocks.ToString(), MaxDbSettingLength);
        }

        /// <summary>
        /// Reads either a JSON array of slots or the tab-separated lines written by
        /// SerializeSignatories. The list is replaced only when at least one slot parses, so
        /// unreadable input keeps the default signatories.
        /// </summary>
        private static void TryApplySignatories(FinancialPackageTemplateSettings target, string signList)
        {
            if (string.IsNullOrWhiteSpace(signList))
            {
                return;
            }

            string trimmed = signList.Trim();
            // An empty or null JSON array leaves the current list in place, and the method returns
            // without trying the line format.
            if (trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                try
                {
                    List<FinancialPackageSignatureSlot> fromJson = JsonConvert.DeserializeObject<List<FinancialPackageSignatureSlot>>(trimmed);
                    if (fromJson != null && fromJson.Count > 0)
                    {
                        target.Signatures = fromJson;
                    }
                }
                catch (JsonException) { }

                return;
            }

            List<FinancialPackageSignatureSlot> list = new List<FinancialPackageSignatureSlot>();
            // Empty lines are dropped, which also skips the blank that would come from joining two
            // halves with a newline.
            string[] lines = signList.Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int order = 1;
            foreach (string line in lines)
            {
                string[] fields = line.Split('\t');
                // A line needs at least flags, order and role; name and date are optional trailing
                // fields.
                if (fields.Length < 3)
                {
                    continue;
                }

                string flagText = fields[0] ?? string.Empty;
                // Missing flag characters take defaults: an empty flag field means visible, a
                // missing footer flag means hidden, and missing name, signature and date flags
                // mean shown.
                bool visible = flagText.Length < 1 || flagText[0] == '1';
                int sortOrder;
                // A non-numeric or non-positive order falls back to the count of slots accepted so
                // far plus one, since the counter advances only after a slot is added.
                if (!int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out sortOrder) || sortOrder <= 0)
                {
                    sortOrder = order;
                }

                string role = (fields[2] ?? string.Empty).Trim();
                if (role.Length == 0)
                {
                    continue;
                }

                list.Add(new FinancialPackageSignatureSlot
                {
                    Visible = visible,
                    IsEnabled = visible,
                    ShowInReportFooter = flagText.Length >= 2 && flagText[1] == '1',
                    ShowName = flagText.Length < 3 || flagText[2] == '1',
                    ShowSignature = flagText.Length < 4 || flagText[3] == '1',
                    ShowDate = flagText.Length < 5 || flagText[4] == '1',
                    SortOrder = sortOrder,
                    Role = role,
                    Name = fields.Length >= 4 ? (fields[3] ?? string.Empty).Trim() : string.Empty,
                    DateText = fields.Length >= 5 ? (fields[4] ?? string.Empty).Trim() : string.Empty
                });
                order++;
            }

            // Replacing only on a non-empty result means input whose lines all fail to parse still
            // leaves the defaults.
            if (list.Count > 0)
            {
                target.Signatures = list;
            }
        }

        /// <summary>
        /// Produces "FPA", three '0'/'1' flags (authorization line, stamp image, apply to
        /// individual statements), '|' and the role. Cap removes '|' from the role, so the first
        /// '|' after the prefix is always the separator.
        /// </summary>
        private static string BuildAuthorizationFlags(FinancialPackageTemplateSettings settings)
        {
            char[] flags = new[]
            {
                settings.ShowAuthorizationLine ? '1' : '0',
                settings.ShowCompanyStampImage ? '1' : '0',
                settings.ApplySignaturesToIndividualStatements ? '1' : '0'
            };
            // A 420-character role keeps the packed value under the 480 cap: 3 + 3 + 1 + 420 =
            // 427.
            string role = Cap(settings.AuthorizedByRole, 420);
            return AuthPrefix + new string(flags) + Pipe + role;
        }

        /// <summary>
        /// A valid packed value sets the flags and role and returns, ignoring the legacy text.
        /// Without one, only ApplySignaturesToIndividualStatements is derived from the legacy text,
        /// and only when that text is non-blank.
        /// </summary>
        private static void TryApplyAuthorizationFlags(FinancialPackageTemplateSettings target, string packed, string legacyAuthorized)
        {
            if (!string.IsNullOrWhiteSpace(packed) && packed.StartsWith(AuthPrefix, StringComparison.Ordinal))
            {
                // As with the FPF string, the separator must follow at least one flag character;
                // fewer than three flags leave all three at their defaults while the role is still
                // read.
                int sep = packed.IndexOf('|', 3);
                if (sep > 3)
                {
                    string flags = packed.Substring(3, sep - 3);
                    if (flags.Length >= 3)
                    {
                        target.ShowAuthorizationLine = flags[0] == '1';
                        target.ShowCompanyStampImage = flags[1] == '1';
                        target.ApplySignaturesToIndividualStatements = flags[2] == '1';
                    }

                    // A blank role after the separator keeps the existing AuthorizedByRole rather
                    // than clearing it.
                    string role = sep + 1 < packed.Length ? packed.Substring(sep + 1).Trim() : string.Empty;
                    if (!string.IsNullOrWhiteSpace(role))
                    {
                        target.AuthorizedByRole = role;
                    }

                    return;
                }
            }

            // An empty or missing legacy value leaves the flag at its current value rather than
            // setting it false.
            if (!string.IsNullOrWhiteSpace(legacyAuthorized))
            {
                string v = legacyAuthorized.Trim();
                target.ApplySignaturesToIndividualStatements = v == SignatureAuthorizationText
                                                               || string.Equals(v, SignatureAuthorizationLegacy, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Acts only on exactly five non-null slots whose roles, sorted by SortOrder, run in the
        /// reverse of CreateDefaultSignatories, with either accountant role text last. Any other
        /// list is left untouched.
        /// </summary>
        private static void MigrateLegacyChiefAccountantSlot(FinancialPackageTemplateSettings settings)
        {
            if (settings?.Signatures == null || settings.Signatures.Count != 5)
            {
                return;
            }

            // Sorting by SortOrder before comparing roles makes the check independent of the order
            // in which slots were stored in the list.
            List<FinancialPackageSignatureSlot> list = settings.Signatures
                .Where(x => x != null)
                .OrderBy(x => x.SortOrder)
                .ToList();
            if (list.Count != 5)
            {
                return;
            }

            string first = (list[0].Role ?? string.Empty).Trim();
            string last = (list[4].Role ?? string.Empty).Trim();
            // All five positions must match. A list that has been reordered or renamed in any slot
            // is treated as current and is not changed.
            bool legacyOrder = (last == SignatureRoleAccountant || last == SignatureRoleChiefAccountantLegacy)
                               && (list[3].Role ?? string.Empty).Trim() == SignatureRoleAuditManager
                               && (list[2].Role ?? string.Empty).Trim() == SignatureRoleChiefGeneralAccounting
                               && (list[1].Role ?? string.Empty).Trim() == SignatureRoleFinanceDirector
                               && first == SignatureRoleExecutiveLegacy;
            if (!legacyOrder)
            {
                return;
            }

            // With nothing user-entered in any slot and the accountant role last, the list is
            // replaced outright by the current defaults.
            bool allNamesEmpty = list.All(x => string.IsNullOrWhiteSpace(x.Name) && string.IsNullOrWhiteSpace(x.DateText));
            if (allNamesEmpty && last == SignatureRoleAccountant)
            {
                settings.Signatures = CreateDefaultSignatories();
                return;
            }

            // Otherwise the same slot objects are reversed and renumbered 1 to 5, keeping entered
            // names and dates; this mutates SortOrder on the original slot instances.
            list.Reverse();
            for (int i = 0; i < list.Count; i++)
            {
                list[i].SortOrder = i + 1;
            }

            settings.Signatures = list;
        }

        /// <summary>
        /// Mutates and returns the given instance. It fills blank text fields and an empty
        /// signatory list from CreateDefault, migrates legacy order, assigns missing sort orders
        /// and turns on all display parts for slots that show nothing. Running it twice gives the
        /// same result, because the migrated order no longer matches the legacy pattern.
        /// </summary>
        public static FinancialPackageTemplateSettings Normalize(FinancialPackageTemplateSettings settings)
        {
            var defaults = CreateDefault();
            if (settings == null)
            {
                return defaults;
            }

            // Because && binds tighter than ||, the test is: blank text, or text with the
            // period-end token but no year token; either case restores the default.
            if (string.IsNullOrWhiteSpace(settings.CoverText)
                || settings.CoverText.IndexOf(FinancialPackageCoverTokens.TokenFinancialPeriodEnd, StringComparison.Ordinal) >= 0
                && settings.CoverText.IndexOf(FinancialPackageCoverTokens.TokenYear, StringComparison.Ordinal) < 0)
            {
                settings.CoverText = defaults.CoverText;
            }

            if (string.IsNullOrWhiteSpace(settings.SignatureIntro))
            {
                settings.SignatureIntro = defaults.SignatureIntro;
            }

            if (string.IsNullOrWhiteSpace(settings.AuthorizedByRole))
            {
                settings.AuthorizedByRole = defaults.AuthorizedByRole;
            }

            if (settings.Signatures == null || settings.Signatures.Count == 0)
            {
                settings.Signatures = CreateDefaultSignatories();
            }

            MigrateLegacyChiefAccountantSlot(settings);

            // A slot with no positive SortOrder takes its 1-based position among non-null slots,
            // because nulls are skipped before the counter advances; existing values are kept even
            // if they duplicate.
            int order = 1;
            foreach (FinancialPackageSignatureSlot row in settings.Signatures)
            {
                if (row == null)
                {
                    continue;
                }

                if (row.SortOrder <= 0)
                {
                    row.SortOrder = order;
                }

                // A slot that hides name, signature and date would render nothing, so all three
                // are switched back on.
                if (!row.ShowName && !row.ShowSignature && !row.ShowDate)
                {
                    row.ShowName = true;
                    row.ShowSignature = true;
                    row.ShowDate = true;
                }

                order++;
            }

            return settings;
        }

        /// <summary>
        /// Joins the enabled parts with "  |  " and skips empty ones. The activity and address
        /// labels are added even when the company or its value is missing, because the label itself
        /// survives the trim in Add. HeaderExtraText is always appended when it is not blank.
        /// </summary>
        public string BuildHeaderText(CompanyInfo company)
        {
            List<string> parts = new List<string>();
            if (HeaderShowCompanyName)
            {
                Add(parts, company == null ? "" : company.CompanyName);
            }

            if (HeaderShowActivity)
            {
                Add(parts, ActivityPrefix + (company == null ? "" : company.Activity));
            }

            if (HeaderShowAddress)
            {
                Add(parts, AddressPrefix + (company == null ? "" : company.Address));
            }

            if (HeaderShowPhone)
            {
                Add(parts, Localization2.UiStrings.PhonePrefix() + (company == null ? "" : company.Phone));
            }

            // Appended whether or not HeaderEnabled is set; this method itself does not check
            // HeaderEnabled.
            Add(parts, HeaderExtraText);
            return string.Join("  |  ", parts);
        }

        /// <summary>
        /// Trims and discards blank values, so null or whitespace-only parts never produce an empty
        /// segment between separators.
        /// </summary>
        private static void Add(List<string> list, string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length > 0)
            {
                list.Add(value);
            }
        }

        /// <summary>
        /// Both prefixes are three characters long, matching the hard-coded index 3 used when
        /// parsing the packed strings.
        /// </summary>
        private const string FlagsPrefix = "FPF";
        private const string AuthPrefix = "FPA";
        private const string Pipe = "|";
        /// <summary>
        /// Tab is the signatory field delimiter, so Cap strips tabs from every field before it is
        /// written.
        /// </summary>
        private const string FieldSeparator = "\t";
        private const string ActivityPrefix = "النشاط: ";
        private const string AddressPrefix = "العنوان: ";
        private const string SignatureRoleAccountant = "المحاسب القانوني";
        private const string SignatureRoleChiefAccountantLegacy = "رئيس المحاسبة";
        private const string SignatureRoleAuditManager = "مدير التدقيق";
        private const string SignatureRoleChiefGeneralAccounting = "مدير قسم المحاسبة العامة";
        private const string SignatureRoleFinanceDirector = "المدير المالي";
        private const string SignatureRoleExecutiveLegacy = "الرئيس التنفيذي";
        private const string SignatureAuthorizationText = "القوائم المالية معتمدة من قبل";
        private const string SignatureAuthorizationNone = "";
        private const string SignatureAuthorizationLegacy = SignatureAuthorizationText;
        /// <summary>
        /// Database keys for the eight stored values; the names are stored data and must stay
        /// unchanged for existing settings to load.
        /// </summary>
        private const string SettingStateFlagsKey = "FinancialPackageTemplateFlags";
        private const string SettingStateCoverTextKey = "FinancialPackageTemplateCoin";
        private const string SettingStateCoverExtraKey = "FinancialPackageTemplateCoverExtra";
        private const string SettingStateSignIntroKey = "FinancialPackageTemplateExtraCoin";
        private const string SettingStateSignListKey = "FinancialPackageCoin_SignatureList";
        private const string SettingStateSignListExtraKey = "FinancialPackageSignatureListExtra";
        private const string SettingStateAuthInitialsKey = "FinancialPackageSignatureAuthorizationInitials";
        private const string SettingStateAuthorizationKey = "FinancialPackageSignatureAuthorization";
        private const string SettingType = "6";
    }
}
