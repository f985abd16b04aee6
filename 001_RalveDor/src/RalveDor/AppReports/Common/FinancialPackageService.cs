/*
 * Builds and stores the settings and file names for a combined financial statements package.
 * FinancialUserPackagePreferences turns a user's package choices into a delimited key/value string
 * and reads them back. FinancialReportUserPreferencesService stores that string under per-user
 * keys, in a settings database when one is applied and in a per-user Documents store.
 * FinancialExportFileNameBuilder joins separator-delimited segments into export file names: the
 * parts included, layout, cost-center scope, template, fiscal year and closing state. The
 * remaining classes carry the options, per-part results and disposable resources of a package
 * build.
 */
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Common;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using PdfSharp.Pdf.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// User-level package choices. The nullable ShowDisclosureNotes holds three states, and null
    /// means no stored choice.
    /// </summary>
    public sealed class FinancialUserPackagePreferences
    {
        public bool IncludeTrialBalance { get; set; } = true;
        public bool IncludeBalanceSheet { get; set; } = true;
        public bool IncludeIncomeStatement { get; set; } = true;
        public bool IncludeEquityChanges { get; set; } = true;
        public bool IncludeCashFlow { get; set; } = true;
        public bool IncludeDisclosures { get; set; } = true;
        public bool RenumberDisclosures { get; set; }
        public bool? ShowDisclosureNotes { get; set; }
        public bool CompactSmallDisclosures { get; set; }
        public bool HideZeroDisclosureRows { get; set; } = true;
        public bool HideZeroDisclosureColumns { get; set; } = true;
        public bool IncludeGeneralLedger { get; set; }
        public bool IncludeGeneralJournal { get; set; }
        public bool OfficialTemplate { get; set; } = true;
        public bool BalanceSheetSummaryLayout { get; set; }
        public bool IncomeStatementSummaryLayout { get; set; }
        public bool CashFlowIndirect { get; set; }

        /// <summary>
        /// Writes a fixed leading marker, then one key-plus-value entry per flag, joined by
        /// UiStrings.axF(). Each value is the Bool marker, except a null ShowDisclosureNotes, which
        /// is written as UiStrings.EmptyMarker().
        /// </summary>
        public string Serialize()
        {
            var parts = new List<string>
            {
                UiStrings.DjU(),
                UiStrings.Dju() + Bool(IncludeTrialBalance),
                UiStrings.DjV() + Bool(IncludeBalanceSheet),
                UiStrings.Djv() + Bool(IncludeIncomeStatement),
                UiStrings.DjW() + Bool(IncludeEquityChanges),
                UiStrings.Djw() + Bool(IncludeCashFlow),
                UiStrings.DjX() + Bool(IncludeDisclosures),
                UiStrings.Djx() + Bool(RenumberDisclosures),
                UiStrings.DjY() + (ShowDisclosureNotes.HasValue ? Bool(ShowDisclosureNotes.Value) : UiStrings.EmptyMarker()),
                UiStrings.Djy() + Bool(CompactSmallDisclosures),
                UiStrings.DjZ() + Bool(HideZeroDisclosureRows),
                UiStrings.Djz() + Bool(HideZeroDisclosureColumns),
                UiStrings.DKA() + Bool(IncludeGeneralLedger),
                UiStrings.DKa() + Bool(IncludeGeneralJournal),
                UiStrings.DKB() + Bool(OfficialTemplate),
                UiStrings.DKb() + Bool(BalanceSheetSummaryLayout),
                UiStrings.DKC() + Bool(IncomeStatementSummaryLayout),
                UiStrings.DKc() + Bool(CashFlowIndirect)
            };
            return string.Join(UiStrings.axF(), parts);
        }

        /// <summary>
        /// Returns null for blank input, or when the required CNk() key is absent, so callers can
        /// tell "nothing saved" apart from a stored set of all-default flags.
        /// </summary>
        public static FinancialUserPackagePreferences TryParse(
            string raw,
            FinancialPackageTemplateSettings fallbackTemplate = null)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // Keys compare case-insensitively, and a repeated key keeps its last value.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var segment in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var idx = segment.IndexOf('=');
                // The '=' must have a key before it and a value after it. "k=" and "=v" are both
                // dropped, so such a flag takes its fallback.
                if (idx > 0 && idx < segment.Length - 1)
                    map[segment.Substring(0, idx).Trim()] = segment.Substring(idx + 1).Trim();
            }

            if (!map.ContainsKey(UiStrings.CNk()))
                return null;

            // When no template is passed, these template-driven defaults are false.
            var fallbackBalance = fallbackTemplate != null && fallbackTemplate.BalanceSheetSummaryLayout;
            var fallbackIncome = fallbackTemplate != null && fallbackTemplate.IncomeStatementSummaryLayout;
            var fallbackRenumber = fallbackTemplate != null && fallbackTemplate.RenumberActiveDisclosuresSequentially;

            var result = new FinancialUserPackagePreferences
            {
                IncludeTrialBalance = GetBool(map, UiStrings.DKD(), true),
                IncludeBalanceSheet = GetBool(map, UiStrings.cjH(), true),
                IncludeIncomeStatement = GetBool(map, UiStrings.DKd(), true),
                IncludeEquityChanges = GetBool(map, UiStrings.DKE(), true),
                IncludeCashFlow = GetBool(map, UiStrings.DKe(), true),
                IncludeDisclosures = GetBool(map, UiStrings.cjC(), true),
                RenumberDisclosures = GetBool(map, UiStrings.DKF(), fallbackRenumber),
                CompactSmallDisclosures = GetBool(map, UiStrings.DKf(), false),
                HideZeroDisclosureRows = GetBool(map, UiStrings.DKG(), true),
                HideZeroDisclosureColumns = GetBool(map, UiStrings.DKg(), true),
                IncludeGeneralLedger = GetBool(map, UiStrings.DKH(), false),
                IncludeGeneralJournal = GetBool(map, UiStrings.DKh(), false),
                OfficialTemplate = GetBool(map, UiStrings.DKI(), true),
                BalanceSheetSummaryLayout = GetBool(map, UiStrings.DKi(), fallbackBalance),
                IncomeStatementSummaryLayout = GetBool(map, UiStrings.DKJ(), fallbackIncome),
                CashFlowIndirect = GetBool(map, UiStrings.DKj(), false)
            };

            // Only the exact Ro() or RP() markers give a definite value. Any other text, or a
            // missing key, leaves the notes choice as null rather than true or false.
            if (map.TryGetValue(UiStrings.DKK(), out var notesRaw))
            {
                if (notesRaw == UiStrings.Ro())
                    result.ShowDisclosureNotes = true;
                else if (notesRaw == UiStrings.RP())
                    result.ShowDisclosureNotes = false;
                else
                    result.ShowDisclosureNotes = null;
            }
            else
                result.ShowDisclosureNotes = null;

            return result;
        }

        private static string Bool(bool value) => value ? UiStrings.Ro() : UiStrings.RP();

        /// <summary>
        /// Accepts the Ro()/RP() markers by exact ordinal match, or "1"/"0". Any other value, such
        /// as "yes", or a missing key returns the caller's fallback.
        /// </summary>
        private static bool GetBool(Dictionary<string, string> map, string key, bool fallback)
        {
            if (map.TryGetValue(key, out var val))
            {
                if (val == UiStrings.Ro() || string.Equals(val, "1", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (val == UiStrings.RP() || string.Equals(val, "0", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return fallback;
        }
    }

    /// <summary>
    /// Keys each user's stored preference string by numeric user id, so reads and writes for one id
    /// never touch another id's entry.
    /// </summary>
    public static class FinancialReportUserPreferencesService
    {
        /// <summary>
        /// Invariant culture keeps the user id in ASCII digits inside storage keys, whatever the
        /// current UI culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Current logged-in user id for per-user report settings; 0 if not resolvable.</summary>
        public static int ResolveCurrentUserId()
        {
            // The authenticated user wins. The app-settings id is used only when positive, so zero
            // or negative ids resolve to 0.
            var userId = Auth.CurrentUser?.UserID;
            if (userId.HasValue && userId.Value > 0)
                return userId.Value;

            return global::App.AppSettings2.Default.CurrentUserID > 0 ? global::App.AppSettings2.Default.CurrentUserID : 0;
        }

        /// <summary>
        /// Database key: prefix, invariant user id, suffix. The Documents store uses a separate key
        /// shape from UserDocKey.
        /// </summary>
        private static string SettingsKey(int userId)
        {
            return UiStrings.DKk() + userId.ToString(Inv) + UiStrings.DKL();
        }

        private static string UserDocKey(int userId)
        {
            return UiStrings.DKl() + userId.ToString(Inv);
        }

        /// <summary>
        /// Reads saved packages settings for one user: database row first, then that user's own
        /// Documents store. Another account's stored data is never applied.
        /// </summary>
        public static FinancialUserPackagePreferences LoadPackagePreferences(
            FinancialPackageTemplateSettings fallbackTemplate = null,
            int? explicitUserId = null)
        {
            // An explicit id, even 0, is used as given; only a null id falls back to
            // ResolveCurrentUserId.
            var userId = explicitUserId ?? ResolveCurrentUserId();
            string raw = null;

            if (DatabaseAccess.IsDatabaseApplied)
            {
                // Any database exception counts as no value, so the Documents store is tried next.
                try
                {
                    raw = DaqiqSettingsService.GetString(SettingsKey(userId), string.Empty);
                }
                catch
                {
                    raw = null;
                }
            }

            // Reached when the database is not applied, failed, or returned blank text.
            if (string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    raw = UserDocumentPrintPreferenceStore.Get(UserDocKey(userId), string.Empty);
                }
                catch
                {
                    raw = null;
                }
            }

            // Null is returned when neither store holds a string that TryParse accepts.
            return FinancialUserPackagePreferences.TryParse(raw, fallbackTemplate);
        }

        /// <summary>
        /// Persists packages settings for one user: that user's Documents file and his database row.
        /// </summary>
        public static void SavePackagePreferences(
            FinancialUserPackagePreferences prefs,
            int? explicitUserId = null)
        {
            // Null preferences are ignored, so nothing is written to either store.
            if (prefs == null)
                return;

            var userId = explicitUserId ?? ResolveCurrentUserId();
            var serialized = prefs.Serialize();

            // The Documents store is written first. Its failure is caught, so the database write
            // below still runs.
            try
            {
                UserDocumentPrintPreferenceStore.Set(UserDocKey(userId), serialized);
            }
            catch
            {
                // Still try database sync.
            }

            if (!DatabaseAccess.IsDatabaseApplied)
                return;

            try
            {
                var key = SettingsKey(userId);
                // Reads the current row first and writes only when the text differs by ordinal
                // comparison, so saving unchanged settings leaves the row as it is.
                var existing = DaqiqSettingsService.GetString(key, string.Empty);
                if (!string.Equals(existing, serialized, StringComparison.Ordinal))
                {
                    // The row is tagged with the user id and a DKM()-prefixed description built
                    // from that id. Exceptions here are caught too, so the method returns normally
                    // either way.
                    DaqiqSettingsService.Set(
                        key,
                        serialized,
                        userId,
                        UiStrings.DKM() + userId.ToString(Inv));
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Each builder joins its non-blank segments with UiStrings.PayTypeSeparator() and passes the
    /// result through MakeSafeFileName. The builders differ in which segments they add and in their
    /// order.
    /// </summary>
    public static class FinancialExportFileNameBuilder
    {
        /// <summary>Hidden internal type tags of the standalone export names: each returns its own name.</summary>
        public const string AnalyticalInternalTypeTag = nameof(AnalyticalInternalTypeTag);
        public const string OfficialInternalTypeTag = nameof(OfficialInternalTypeTag);

        /// <summary>
        /// Keeps date segments in yyyy-MM-dd form with Western digits, independent of the current
        /// culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Segment order: content name, layout, scope, disclosure tags, template tag, fiscal year,
        /// closing state. The extension is normalised and appended after sanitising, so it is never
        /// truncated or altered.
        /// </summary>
        public static string BuildPackageFileName(
            FinancialPackageOptions options,
            string fiscalYearName,
            string costCenterDisplayName,
            string extension,
            bool blankTemplates2026 = false)
        {
            var ext = NormalizeExtension(extension);
            // The null-conditional makes a null options object give cost center 0, and so the
            // "Consolidated" scope.
            var scope = FormatScopeSegment(options?.CostCenterID ?? 0, costCenterDisplayName);
            var year = SafeSegment(fiscalYearName);

            // The blank-templates branch is checked before the null-options test, so it works
            // without options and names only the fixed stem, scope and year.
            if (blankTemplates2026)
            {
                var parts = new List<string> { "Financial_Statements_Blank_Guideline_2026" };
                if (!string.IsNullOrWhiteSpace(scope))
                    parts.Add(scope);
                if (!string.IsNullOrWhiteSpace(year))
                    parts.Add(year);
                return MakeSafeFileName(string.Join(UiStrings.PayTypeSeparator(), parts)) + ext;
            }

            if (options == null)
                return MakeSafeFileName(UiStrings.DKN()) + ext;

            var sheetPic = options.IncludeBalanceSheet;
            var incomePic = options.IncludeIncomeStatement;
            var equityPic = options.IncludeEquityChanges;
            var flowPic = options.IncludeCashFlow;
            var notesPic = options.IncludeDisclosures;

            // Counts only the four main statements. Trial balance, ledger and journal are left out
            // here and matter only when the count is 0.
            var sheetCount = (sheetPic ? 1 : 0) + (incomePic ? 1 : 0) + (equityPic ? 1 : 0) + (flowPic ? 1 : 0);
            var nameParts = new List<string>();

            if (sheetCount >= 2)
                nameParts.Add(notesPic ? "Complete_FS_Notes" : UiStrings.DKN());
            else if (sheetCount == 1)
            {
                // Falls through in order: balance sheet, income, equity, and otherwise cash flow,
                // the only statement left when the count is 1. A non-interim post-closing balance
                // sheet uses the ahA() stem instead of "Balance_Sheet".
                var singleBase = sheetPic
                    ? (options.BalanceSheetInterim || !options.TrialBalancePostClosing
                        ? "Balance_Sheet"
                        : UiStrings.ahA())
                    : incomePic ? "Income_Statement"
                    : equityPic ? "Equity_Changes"
                    : UiStrings.ahD();
                // For example, an income statement alone with disclosures gives
                // "Income_Statement_And_Notes".
                nameParts.Add(notesPic ? singleBase + "_And_Notes" : singleBase);
            }
            else if (notesPic)
                nameParts.Add("Disclosures");
            else if ((options.IncludeTrialBalance ? 1 : 0) + (options.IncludeGeneralLedger ? 1 : 0) + (options.IncludeGeneralJournal ? 1 : 0) == 1)
            {
                if (options.IncludeTrialBalance)
                    nameParts.Add("Trial_Balance");
                else if (options.IncludeGeneralLedger)
                    nameParts.Add(UiStrings.DFo());
                else
                    nameParts.Add(UiStrings.Dfd());
            }
            else
                nameParts.Add("Financial_Package");

            // A layout segment is added only when the balance sheet or income statement is
            // included. When both are included with different layouts, a combined segment names
            // each: balance part, DKR() joiner, income part.
            if (sheetPic && incomePic)
            {
                if (options.BalanceSheetSummaryLayout && options.IncomeStatementSummaryLayout)
                    nameParts.Add(UiStrings.DKp());
                else if (!options.BalanceSheetSummaryLayout && !options.IncomeStatementSummaryLayout)
                    nameParts.Add(UiStrings.aBi());
                else
                    nameParts.Add((options.BalanceSheetSummaryLayout ? UiStrings.DKq() : UiStrings.DKQ()) + UiStrings.DKR() + (options.IncomeStatementSummaryLayout ? UiStrings.DKp() : UiStrings.aBi()));
            }
            else if (sheetPic)
                nameParts.Add(options.BalanceSheetSummaryLayout ? UiStrings.DKp() : UiStrings.aBi());
            else if (incomePic)
                nameParts.Add(options.IncomeStatementSummaryLayout ? UiStrings.DKp() : UiStrings.aBi());

            if (!string.IsNullOrWhiteSpace(scope))
                nameParts.Add(scope);

            if (notesPic)
            {
                var tpl = options.TemplateSettings;
                // ?? binds more loosely than &&. So an explicit option wins, else the template's
                // flag, else false when there is no template.
                var renumber = options.RenumberDisclosuresSequentially ?? tpl != null && tpl.RenumberActiveDisclosuresSequentially;
                // Without an override or a template, notes count as shown exactly when the
                // template is not official.
                var showNotes = options.ShowDisclosureNotesOverride ?? (tpl != null
                    ? tpl.ShouldShowDisclosureNotes(options.OfficialTemplate)
                    : !options.OfficialTemplate);

                var wordDoc = string.Equals(ext, UiStrings.BMh(), StringComparison.OrdinalIgnoreCase);
                if (renumber)
                    nameParts.Add(UiStrings.DKr());
                if (showNotes)
                    nameParts.Add(UiStrings.DKS());
                // The compact-disclosures tag is skipped when the extension equals
                // UiStrings.BMh(), compared without regard to case.
                if (options.CompactSmallDisclosures && !wordDoc)
                    nameParts.Add(UiStrings.DKs());
            }

            // Added for every package, official or not, so two exports that differ only in
            // template get different names.
            nameParts.Add(options.OfficialTemplate ? UiStrings.Cuc() : UiStrings.CuC());
            if (!string.IsNullOrWhiteSpace(year))
                nameParts.Add(year);

            // The closing-state tag is added only when an accounting statement or book is
            // included, so a disclosures-only package has none.
            if (sheetCount > 0 || options.IncludeTrialBalance || options.IncludeGeneralLedger || options.IncludeGeneralJournal)
                nameParts.Add(options.TrialBalancePostClosing ? UiStrings.Dey() : UiStrings.DeY());

            return MakeSafeFileName(string.Join(UiStrings.PayTypeSeparator(), nameParts.Where(p => !string.IsNullOrWhiteSpace(p)))) + ext;
        }

        /// <summary>
        /// Returns a title with no extension. The scope, fiscal year and closing-state segments
        /// match BuildPackageFileName. The template segment appears only when officialTemplate is
        /// supplied, and the closing state is always added.
        /// </summary>
        public static string BuildCompanionAttachmentTitle(
            string baseAttachmentTitle,
            string fiscalYearName,
            bool postClosing,
            int costCenterId,
            string costCenterName = null,
            bool? officialTemplate = null)
        {
            var parts = new List<string> { SafeSegment(baseAttachmentTitle) };
            var scope = FormatScopeSegment(costCenterId, costCenterName);
            if (!string.IsNullOrWhiteSpace(scope))
                parts.Add(scope);
            if (officialTemplate.HasValue)
                parts.Add(officialTemplate.Value ? UiStrings.Cuc() : UiStrings.CuC());

            var year = SafeSegment(fiscalYearName);
            if (!string.IsNullOrWhiteSpace(year))
                parts.Add(year);

            parts.Add(postClosing ? UiStrings.Dey() : UiStrings.DeY());
            return MakeSafeFileName(string.Join(UiStrings.PayTypeSeparator(), parts.Where(p => !string.IsNullOrWhiteSpace(p))));
        }

        public static string BuildStandaloneReportStem(
            string rawTitle,
            string reportKey,
            string layoutChoice,
            int costCenterId,
            string costCenterCaption,
            bool hasDisclosureNarrative,
            string templateLabel,
            string fiscalYearName,
            DateTime? asOfDate,
            DateTime? fromDate = null)
        {
            // Title fallback chain: sanitised raw title, then the report key, then the literal
            // "Report".
            var title = SafeSegment(rawTitle);
            if (string.IsNullOrWhiteSpace(title))
                title = SafeSegment(reportKey);
            if (string.IsNullOrWhiteSpace(title))
                title = "Report";

            string classSuffix = null;
            // Markers in the title are stripped and turned into a class suffix. Only the first
            // match of DKt(), DKU() or a trailing case-sensitive " Summary" applies.
            if (title.Contains(UiStrings.DKt()))
            {
                title = SafeSegment(title.Replace(UiStrings.DKt(), string.Empty));
                classSuffix = UiStrings.DKp();
            }
            else if (title.Contains(UiStrings.DKU()))
            {
                title = SafeSegment(title.Replace(UiStrings.DKU(), string.Empty));
                classSuffix = UiStrings.DKu();
            }
            else if (title.EndsWith(" Summary", StringComparison.Ordinal))
            {
                title = SafeSegment(title.Substring(0, title.Length - " Summary".Length));
                classSuffix = UiStrings.DKp();
            }

            // A recognised layoutChoice overrides any suffix taken from the title; any other value
            // keeps it. For the DKW() choice, no suffix is added when the title contains the
            // Arabic literal shown.
            if (string.Equals(layoutChoice, UiStrings.DKv(), StringComparison.OrdinalIgnoreCase))
                classSuffix = UiStrings.DKp();
            else if (string.Equals(layoutChoice, UiStrings.DKW(), StringComparison.OrdinalIgnoreCase))
                classSuffix = title.IndexOf("الشاملة", StringComparison.Ordinal) >= 0 ? null : UiStrings.aBi();
            else if (string.Equals(layoutChoice, "AS", StringComparison.OrdinalIgnoreCase))
                classSuffix = UiStrings.DKx();
            else if (string.Equals(layoutChoice, "CC", StringComparison.OrdinalIgnoreCase))
                classSuffix = UiStrings.DKy();

            // Swaps the segment separator inside the title for the Arabic word separator, so the
            // title stays a single segment once the parts are joined.
            title = title
                .Replace(UiStrings.DKZ(), "_")
                .Replace(UiStrings.PayTypeSeparator(), UiStrings.ArabicWordsSeparator());

            var parts = new List<string> { title };
            if (!string.IsNullOrWhiteSpace(classSuffix))
                parts.Add(classSuffix);

            var scope = FormatScopeSegment(costCenterId, costCenterCaption);
            if (!string.IsNullOrWhiteSpace(scope))
                parts.Add(scope);

            // The DKz() narrative tag comes before the template label, and both come before the
            // period.
            if (hasDisclosureNarrative)
                parts.Add(UiStrings.DKz());

            if (!string.IsNullOrWhiteSpace(templateLabel))
                parts.Add(SafeSegment(templateLabel));

            // A fiscal-year name takes priority over dates. Without it, a range "from" pF() "to"
            // is written only when the two dates fall on different calendar days; otherwise only
            // the as-of date is written.
            var year = SafeSegment(fiscalYearName);
            if (!string.IsNullOrWhiteSpace(year))
                parts.Add(year);
            else if (asOfDate.HasValue)
            {
                if (fromDate.HasValue && fromDate.Value.Date != asOfDate.Value.Date)
                    parts.Add(fromDate.Value.ToString("yyyy-MM-dd", Inv) + UiStrings.pF() + asOfDate.Value.ToString("yyyy-MM-dd", Inv));
                else
                    parts.Add(asOfDate.Value.ToString("yyyy-MM-dd", Inv));
            }

            return MakeSafeFileName(string.Join(UiStrings.PayTypeSeparator(), parts.Where(p => !string.IsNullOrWhiteSpace(p))));
        }

        /// <summary>
        /// Non-positive ids, blank names, "Selected facility" and "All" all map to "Consolidated".
        /// Any other name gets the Dkb() prefix unless it already starts with ajm(), "CC-" or
        /// DkB().
        /// </summary>
        public static string FormatScopeSegment(int costCenterId, string costCenterName)
        {
            if (costCenterId <= 0)
                return "Consolidated";

            var name = SafeSegment(costCenterName);
            if (string.IsNullOrWhiteSpace(name)
                || name == "Selected facility"
                || name == "All")
                return "Consolidated";

            // DevExpress lookups often duplicate the code column: "10039 - 10039 Name".
            var sep = name.IndexOf(UiStrings.PayTypeSeparator(), StringComparison.Ordinal);
            // Only a separator found within the first eight characters is considered. The leading
            // part is dropped only if it holds nothing but digits, dots and hyphens, and the text
            // from three characters past the separator start is kept.
            if (sep > 0 && sep <= 8)
            {
                var leftLooksLikeCode = name.Substring(0, sep).Trim()
                    .All(c => char.IsDigit(c) || c == '.' || c == '-');
                if (leftLooksLikeCode)
                    name = name.Substring(sep + 3).Trim();
            }

            if (!name.StartsWith(UiStrings.ajm(), StringComparison.Ordinal)
                && !name.StartsWith("CC-", StringComparison.Ordinal)
                && !name.StartsWith(UiStrings.DkB(), StringComparison.Ordinal))
            {
                name = UiStrings.Dkb() + name;
            }

            return name;
        }

        /// <summary>
        /// Replaces platform-invalid file-name characters with '_', collapses runs of underscores,
        /// and trims spaces, dots and hyphens from the ends. For example, "A//B." becomes "A__B.",
        /// then "A_B.", then "A_B".
        /// </summary>
        public static string MakeSafeFileName(string value)
        {
            var safe = (value ?? string.Empty).Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars())
                safe = safe.Replace(invalid, '_');

            // The loop repeats until no "__" is left, because one Replace pass turns "___" into
            // "__" rather than "_".
            while (safe.Contains("__"))
                safe = safe.Replace("__", "_");

            safe = safe.Trim(' ', '.', '-');
            // Caps the name at 145 characters and trims again, so the cut cannot leave a trailing
            // space, dot or hyphen.
            if (safe.Length > 145)
            {
                safe = safe.Substring(0, 145).Trim(' ', '.', '-');
            }

            // Input that sanitises to nothing still yields a usable name.
            return string.IsNullOrWhiteSpace(safe) ? "Financial_Statement" : safe;
        }

        /// <summary>
        /// Lighter than MakeSafeFileName: it only turns slashes into underscores and collapses
        /// doubles, so "Cash / Bank" becomes "Cash_Bank". Blank input becomes empty, which the
        /// builders then skip.
        /// </summary>
        private static string SafeSegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var safe = value.Replace(" / ", "_").Replace("/", "_").Trim();
            while (safe.Contains("__"))
                safe = safe.Replace("__", "_");
            return safe;
        }

        /// <summary>
        /// A null or blank extension gives ".pdf", "docx" gives ".docx", and ".xlsx" stays
        /// unchanged.
        /// </summary>
        private static string NormalizeExtension(string extension)
        {
            var value = (extension ?? string.Empty).Trim();
            if (value.Length == 0)
                return ".pdf";
            return value.StartsWith(".", StringComparison.Ordinal) ? value : "." + value;
        }
    }
    /// <summary>
    /// Options for one package build. The two nullable disclosure flags mean "use the template
    /// setting" when null, as BuildPackageFileName resolves them.
    /// </summary>
    public sealed class FinancialPackageOptions
    {
        public int FiscalYearID;
        public int CostCenterID;
        public bool OfficialTemplate = true;
        public bool TrialBalancePostClosing;
        public bool IncomeStatementSummaryLayout;
        public bool BalanceSheetSummaryLayout;
        public bool BalanceSheetInterim;
        public bool CashFlowIndirect;
        public bool IncludeGeneralLedger;
        public bool IncludeGeneralJournal;
        public bool IncludeTrialBalance = true;
        public bool IncludeIncomeStatement = true;
        public bool IncludeBalanceSheet = true;
        public bool IncludeCashFlow = true;
        public bool IncludeEquityChanges = true;
        public bool IncludeDisclosures = true;
        /// <summary>
        /// Defaults to level 2.
        /// </summary>
        public int DisclosuresMaxLevel = 2;
        public bool CompactSmallDisclosures;
        public bool HideZeroDisclosureRows;
        public bool HideZeroDisclosureColumns;
        public bool? RenumberDisclosuresSequentially;
        public bool? ShowDisclosureNotesOverride;
        public string OutputPath;
        public FinancialPackageTemplateSettings TemplateSettings;
        public FiscalYearStatementRecord StatementApproval;
    }

    public sealed class FinancialPackagePart
    {
        public string Title;
        public bool Included;
        public string Note;
    }

    public sealed class FinancialPackageResult
    {
        public bool Success;
        public string OutputPath;
        public string Error;
        public AppReports.Accounts.ReconciliationReport Reconciliation;
        /// <summary>
        /// Read-only reference: callers add entries to this list but cannot replace it.
        /// </summary>
        public readonly List<FinancialPackagePart> Parts = new List<FinancialPackagePart>();
    }

    /// <summary>
    /// Holds the combined packages report plus any owned resources so callers can
    /// dispose them together once they are done with the report.
    /// </summary>
    public sealed class FinancialPackageMasterReport : IDisposable
    {
        public XtraReport Master { get; internal set; }
        public FinancialPackageResult Result { get; internal set; }
        internal readonly List<IDisposable> OwnedResources = new List<IDisposable>();

        /// <summary>
        /// Disposes each owned resource through FinancialPackageService.DisposeQuietly and then
        /// clears the list. A second Dispose call therefore finds nothing to release, and Master is
        /// dropped to null.
        /// </summary>
        public void Dispose()
        {
            foreach (var resource in OwnedResources)
                FinancialPackageService.DisposeQuietly(resource);
            OwnedResources.Clear();
            Master = null;
        }
    }
}
