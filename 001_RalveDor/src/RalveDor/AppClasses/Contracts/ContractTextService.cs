/*
 * Turns contract text into merged, versioned documents. A ContractMergeContext is built from a
 * loaded contract: its header, lines, milestones and custom values, plus lookups of the company,
 * party, currency and project. Tokens of the form {{key}} are then substituted either in plain
 * text, as string work in memory, or in RTF through a DevExpress RichEditDocumentServer. The three
 * modes Keep, Print and Preview differ only in what replaces unknown or empty fields, and each
 * merge reports numbered sections, unknown tokens and empty fields in a ContractTextRender. Saving
 * and freezing insert ContractTextVersion rows through ContractRepository inside a database
 * transaction, and freezing stores the merged body with a SHA-256 hex hash that VerifyFrozen
 * recomputes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RalveDor.Classes;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using DevExpress.Drawing.Printing;
using DevExpress.Office;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// Holds only the database access and the repository fixed at construction; the merge helpers
    /// are static and take everything they need as arguments.
    /// </summary>
    public sealed class ContractTextService
    {
        /// <summary>
        /// Matches {{ key }} with optional whitespace inside the braces. Group k is 1 to 80
        /// characters with no braces or line breaks, and it is lazy, so for "{{  total  }}" the
        /// spaces fall to the \s* parts and k reads "total". Longer keys, or keys broken by a line
        /// break, are not matched and stay as literal text.
        /// </summary>
        public const string TokenPatternText = @"\{\{\s*(?<k>[^{}\r\n]{1,80}?)\s*\}\}";
        /// <summary>
        /// One compiled, culture-invariant instance shared by every scan and replacement below, so
        /// matching does not depend on the UI culture.
        /// </summary>
        public static readonly Regex TokenPattern = new Regex(TokenPatternText,
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // The token's delimiters (as TokenPatternText reads them), and the other token names its
        // callers use, each its own name.
        public const string TokenPrefix = "{{";
        /// <summary>
        /// TokenPattern spells its braces out literally, so these constants do not change what is
        /// matched; they are only used to build or search token text.
        /// </summary>
        public const string TokenSuffix = "}}";
        public const string TokenClose = TokenSuffix;
        public const string MissingToken = "MissingToken";
        public const string DateToken = "DateToken";
        public const string CustomTokenPrefix = "CustomTokenPrefix";
        public const string CustomSeparator = "CustomSeparator";
        public const string CustomLabelPrefix = "CustomLabelPrefix";
        public const string SettingsPrefix = "SettingsPrefix";
        public const string FunctionPrefix = "FunctionPrefix";

        /// <summary>
        /// Font and sizes for generated RTF. BodyFontSize applies to the body written by PlainToRtf
        /// and TableFontSize to every cell written by InsertTableCell. The complex-script font is
        /// set to the same face so Arabic runs match.
        /// </summary>
        public const string FontName = "Cairo";
        public const float BodyFontSize = 12f;
        public const float TableFontSize = 10f;

        /// <summary>
        /// Text and background colours that MarkRun gives to the "[[label]]" markers in preview
        /// output.
        /// </summary>
        private static readonly Color MarkerForeColor = Color.FromArgb(0x9A, 0x1B, 0x1B);
        private static readonly Color MarkerBackColor = Color.FromArgb(0xFF, 0xF1, 0xC2);

        /// <summary>
        /// Opening of each preview marker built by MissingFieldMarker; the marker closes with "]]".
        /// </summary>
        private const string MissingPlaceholder = "[[";

        /// <summary>
        /// Returned as the failure text by SaveVersion and FreezeOnApproval when IsAvailable is
        /// false.
        /// </summary>
        public const string ModuleMissingMessage =
            "وحدة العقود غير مثبتة على قاعدة البيانات الحالية - حدّث القاعدة من «تهيئة قاعدة البيانات» ثم أعد المحاولة.";

        /// <summary>
        /// Both fields refer to the same DatabaseAccess in every constructor. Either the repository
        /// is built on _db, or _db is taken from the repository's Db.
        /// </summary>
        private readonly DatabaseAccess _db;
        private readonly ContractRepository _repo;

        public ContractTextService() : this(new DatabaseAccess()) { }

        public ContractTextService(DatabaseAccess db)
        {
            // A null database throws at construction instead of failing later on first use.
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _repo = new ContractRepository(_db);
        }

        /// <summary>
        /// Takes the database from the repository, so transactions started through _db and queries
        /// made through _repo use one access object.
        /// </summary>
        public ContractTextService(ContractRepository repository)
        {
            _repo = repository ?? throw new ArgumentNullException(nameof(repository));
            _db = repository.Db;
        }

        public ContractRepository Repository => _repo;
        public bool IsAvailable => _repo.IsAvailable;

        #region Versions

        /// <summary>
        /// FreezeOnApproval passes a null amendment id here to reach the contract's own current
        /// text; these three methods hand their arguments to the repository unchanged.
        /// </summary>
        public ContractTextVersion GetCurrent(int? contractId, int? amendmentId)
        {
            return _repo.GetCurrentText(contractId, amendmentId);
        }

        public List<ContractTextVersion> GetVersions(int? contractId, int? amendmentId)
        {
            return _repo.GetTextVersions(contractId, amendmentId);
        }

        public ContractTextVersion GetById(int textId)
        {
            return _repo.GetTextById(textId);
        }

        /// <summary>
        /// Builds a one-line caption: the version number, the creation time when known, then either
        /// a frozen tag with ShortCode of the hash or a current tag. A frozen version never shows
        /// the current tag, even if IsCurrent is also set. Any note goes last, and null gives an
        /// empty string.
        /// </summary>
        public static string DescribeVersion(ContractTextVersion v)
        {
            if (v == null) { return string.Empty; }
            StringBuilder sb = new StringBuilder();
            sb.Append("نسخة ").Append(v.VersionNo.ToString(CultureInfo.InvariantCulture));
            if (v.CreatedAt.HasValue)
            {
                sb.Append("  -  ").Append(MelroliaFormats.FormatDateTime(v.CreatedAt.Value));
            }
            if (v.IsFrozen)
            {
                sb.Append("  [مُجمَّدة - ").Append(ShortCode(v.BodyHash)).Append(')');
            }
            else if (v.IsCurrent)
            {
                sb.Append("  [جارية]");
            }
            if (!string.IsNullOrWhiteSpace(v.Note)) { sb.Append("  -  ").Append(v.Note); }
            return sb.ToString();
        }

        #endregion

        #region Merge context

        /// <summary>
        /// يبني سياق الدمج من وثيقة العقد كاملة (ترويسة + بنود + معالم + العنصر
        /// المعني).  لو مُرِّر تعديل، تُجلب له بنوده ومعالمه بدلاً من العقد.
        /// </summary>
        public ContractMergeContext BuildContext(ContractDocument doc,
            ContractAmendment amendment = null)
        {
            ContractMergeContext ctx = new ContractMergeContext();
            // A null document yields an empty context rather than an exception, so a merge can
            // still run and report each field as empty.
            if (doc == null) { return ctx; }

            // A missing header is replaced by a blank one, so the Fill methods and the table
            // builders can read it without null checks.
            ContractHeader h = doc.Header ?? new ContractHeader();
            ctx.Header = h;
            ctx.Amendment = amendment;

            // Base lines come first and approved amendment lines after them, which fixes the
            // running numbers in the bill-of-quantities table.
            ctx.Lines = CollectLines(doc);
            ctx.Milestones = ActiveMilestones(doc.Milestones);

            // قيم الحقول المخصّصة - تدخل في نطاق {{خاص.<كود>}}
            if (doc.CustomFieldValues != null)
            {
                // Custom values are copied before the lookups below, which write other context
                // members and never touch Custom.
                MergeCustomValues(doc.CustomFieldValues, ctx);
            }

            // Each Fill step catches and logs its own lookup failure as a warning. A failed lookup
            // therefore leaves only its own fields empty and does not abort the whole context.
            FillOurParty(ctx);
            FillPartyDefaults(ctx, h);
            FillCurrency(ctx, h);
            FillProject(ctx, h);

            // Only an amendment context gets change lines and the before and after schedules that
            // feed the change and comparison tables.
            if (amendment != null)
            {
                ctx.ChangeLines = ChangeLinesOf(h.ContractID, amendment.AmendmentID);
                ctx.OldSchedule = MilestonesSupersededBy(doc.Milestones, amendment.AmendmentID);
                ctx.NewSchedule = MilestonesOf(doc.Milestones, amendment.AmendmentID);
            }
            return ctx;
        }

        /// <summary>مرادف للاستخدام من واجهات الشاشات الأخرى.</summary>
        public ContractMergeContext BuildContext(int contractId, int? amendmentId = null)
        {
            // Loads the whole document through ContractService. An amendment id that is null, zero
            // or negative, or that matches no amendment of the loaded contract, leaves the
            // amendment null, and the context is then built for the contract itself.
            ContractService svc = new ContractService(_db);
            ContractDocument doc = svc.Load(contractId);
            ContractAmendment amd = null;
            if (amendmentId.HasValue && amendmentId.Value > 0 && doc != null)
            {
                foreach (ContractAmendment a in doc.Amendments)
                {
                    if (a.AmendmentID == amendmentId.Value) { amd = a; break; }
                }
            }
            return BuildContext(doc, amd);
        }

        /// <summary>
        /// Writes by key, so a key that ctx.Custom already holds takes the document's value.
        /// </summary>
        private static void MergeCustomValues(Dictionary<string, string> values,
            ContractMergeContext ctx)
        {
            foreach (KeyValuePair<string, string> kv in values)
            {
                ctx.Custom[kv.Key] = kv.Value;
            }
        }

        private static List<ContractLine> CollectLines(ContractDocument doc)
        {
            List<ContractLine> all = new List<ContractLine>();
            if (doc.Lines != null) { all.AddRange(doc.Lines); }
            if (doc.ApprovedAmendmentLines != null) { all.AddRange(doc.ApprovedAmendmentLines); }
            return all;
        }

        /// <summary>
        /// Keeps only the milestones flagged active, in their stored order; a null list gives an
        /// empty list.
        /// </summary>
        private static List<ContractMilestone> ActiveMilestones(List<ContractMilestone> all)
        {
            List<ContractMilestone> list = new List<ContractMilestone>();
            if (all == null) { return list; }
            foreach (ContractMilestone m in all)
            {
                if (m.IsActive) { list.Add(m); }
            }
            return list;
        }

        /// <summary>
        /// Collects the milestones this amendment replaced. Unlike ActiveMilestones and
        /// MilestonesOf it does not test IsActive, so replaced milestones that are now inactive
        /// still appear in the old schedule.
        /// </summary>
        private static List<ContractMilestone> MilestonesSupersededBy(List<ContractMilestone> all,
            int amendmentId)
        {
            List<ContractMilestone> list = new List<ContractMilestone>();
            if (all == null) { return list; }
            foreach (ContractMilestone m in all)
            {
                if (m.SupersededByAmendmentID.HasValue &&
                    m.SupersededByAmendmentID.Value == amendmentId)
                {
                    list.Add(m);
                }
            }
            return list;
        }

        /// <summary>
        /// The amendment's own schedule: the active milestones whose AmendmentID equals the given
        /// id. BuildCompareRows pairs this list with the superseded one by position.
        /// </summary>
        private static List<ContractMilestone> MilestonesOf(
            List<ContractMilestone> all, int amendmentId)
        {
            List<ContractMilestone> list = new List<ContractMilestone>();
            if (all == null) { return list; }
            foreach (ContractMilestone m in all)
            {
                if (!m.IsActive) { continue; }
                if (m.AmendmentID.HasValue && m.AmendmentID.Value == amendmentId)
                {
                    list.Add(m);
                }
            }
            return list;
        }

        private List<ContractLine> ChangeLinesOf(int contractId, int amendmentId)
        {
            // A MySqlException is logged as a warning and an empty list is returned, so the merge
            // proceeds without change lines instead of failing. Other exception types propagate.
            try
            {
                return _repo.GetLines(contractId, amendmentId, false);
            }
            catch (MySqlException ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    "ContractTextService.ChangeLinesOf", null,
                    "AppClasses/Contracts/ContractTextService.cs",
                    "تعذر تحميل بنود أمر التغيير - تُدمج بدونها", null, null, null,
                    MelroliaErrorSeverity.Warning);
                return new List<ContractLine>();
            }
        }

        /// <summary>جهازنا: الشركة الثابتة + قيم العقود المحفوظة في الإعدادات.</summary>
        private void FillOurParty(ContractMergeContext ctx)
        {
            // The city and the representative come from ContractService and saved settings outside
            // the try block, so they are set even when the company profile cannot be read.
            ctx.City = ContractService.DefaultCity();
            ctx.OurRepresentative =
                MelroliaSettingsService.GetString(ContractSettings.OurRepresentative, string.Empty);
            ctx.OurRepresentativeTitle =
                MelroliaSettingsService.GetString(ContractSettings.OurRepresentativeTitle, string.Empty);

            // Any exception here, not only a database one, is logged as a warning; the company
            // fields then stay as the context already held them.
            try
            {
                CompanyInfo ci = new CompanyInfo();
                ci.Data_Get_Light();
                ctx.CompanyName = ci.CompanyName;
                ctx.CompanyAddress = ci.Address;
                ctx.CompanyPhone = ci.Phone;
                ctx.CompanyEmail = ci.Email;
                ctx.CompanyActivity = ci.Activity;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    "ContractTextService.FillOurParty", null,
                    "AppClasses/Contracts/ContractTextService.cs",
                    "تعذر قراءة ملف الشركة لتغذية قالب العقد", null, null, null,
                    MelroliaErrorSeverity.Warning);
            }
        }

        private void FillPartyDefaults(ContractMergeContext ctx, ContractHeader h)
        {
            // A party account id of zero or less means no party, and the party fields are left
            // untouched.
            if (h.PartyAccountID <= 0) { return; }
            try
            {
                string name, rep, phone, addr, email;
                // The party fields are assigned only when TryLoadPartyDefaults returns true; a
                // false result leaves them as they were.
                if (_repo.TryLoadPartyDefaults(h.PartyAccountID, out name, out rep,
                    out phone, out addr, out email))
                {
                    ctx.PartyName = name;
                    ctx.PartyRepresentative = rep;
                    ctx.PartyPhone = phone;
                    ctx.PartyAddress = addr;
                    ctx.PartyEmail = email;
                }
            }
            catch (MySqlException ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    "ContractTextService.FillPartyDefaults", null,
                    "AppClasses/Contracts/ContractTextService.cs",
                    "تعذر قراءة بطاقة الحساب لتغذية قالب العقد", null, null, null,
                    MelroliaErrorSeverity.Warning);
            }
        }

        private void FillCurrency(ContractMergeContext ctx, ContractHeader h)
        {
            // Decimals are reset to zero first, so a contract with no currency still formats money
            // with no decimals.
            ctx.CurrencyDecimals = 0;
            if (h.CurrencyID <= 0) { return; }
            try
            {
                // Read before the name query. If that query then throws, the decimals already
                // fetched stay in place.
                ctx.CurrencyDecimals = _repo.GetCurrencyDecimals(h.CurrencyID);

                const string sql = "SELECT CurrencyName, CurrencySymbol "
                    + "FROM dbo_acc_currencies WHERE CurrencyId = @Id LIMIT 1";
                System.Data.DataTable dt = _db.GetData(sql,
                    new MySqlParameter("@Id", MySqlDbType.Int32) { Value = h.CurrencyID });
                // When no currency row matches, CurrencyDisplay and CurrencyName are left unset.
                if (dt.Rows.Count == 0) { return; }
                string name = Convert.ToString(dt.Rows[0]["CurrencyName"] ?? string.Empty);
                string symbol = Convert.ToString(dt.Rows[0]["CurrencySymbol"] ?? string.Empty);
                // The two members prefer opposite columns. CurrencyDisplay prefers the name and
                // CurrencyName prefers the symbol, and each falls back to the other. With a name
                // and an empty symbol, both end up holding the name.
                ctx.CurrencyDisplay = string.IsNullOrWhiteSpace(name) ? symbol : name;
                ctx.CurrencyName = string.IsNullOrWhiteSpace(symbol) ? name : symbol;
            }
            catch (MySqlException ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Currency,
                    "ContractTextService.FillCurrency", null,
                    "AppClasses/Contracts/ContractTextService.cs",
                    "تعذر قراءة العملة لتغذية قالب العقد", null, null, null,
                    MelroliaErrorSeverity.Warning);
            }
        }

        private void FillProject(ContractMergeContext ctx, ContractHeader h)
        {
            // A null or non-positive CenterID means no project, and the project fields stay unset.
            if (!h.CenterID.HasValue || h.CenterID.Value <= 0) { return; }
            try
            {
                const string sql = "SELECT CenterCode, CentersName, CenterAddress "
                    + "FROM dbo_ct_centers WHERE CenterId = @Id LIMIT 1";
                System.Data.DataTable dt = _db.GetData(sql,
                    new MySqlParameter("@Id", MySqlDbType.Int32) { Value = h.CenterID.Value });
                if (dt.Rows.Count == 0) { return; }
                ctx.ProjectCode = Convert.ToString(dt.Rows[0]["CenterCode"] ?? string.Empty);
                ctx.ProjectName = Convert.ToString(dt.Rows[0]["CentersName"] ?? string.Empty);
                // A database NULL address becomes null. The code and the name, by contrast, pass
                // through Convert.ToString, which turns DBNull into an empty string.
                ctx.ProjectAddress = dt.Rows[0]["CenterAddress"] == DBNull.Value
                    ? null : Convert.ToString(dt.Rows[0]["CenterAddress"]);
            }
            catch (MySqlException ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    "ContractTextService.FillProject", null,
                    "AppClasses/Contracts/ContractTextService.cs",
                    "تعذر قراءة اسم المشروع لتغذية قالب العقد", null, null, null,
                    MelroliaErrorSeverity.Warning);
            }
        }

        #endregion

        #region Template -> body

        /// <summary>
        /// نص جسم العقد المبدئي من القالب مع صيغته (RTF دائماً؛ قالب النص
        /// العادي يُحوَّل إلى RTF).
        /// </summary>
        public static string BodyFromTemplate(ContractTemplate template, out string format)
        {
            // The output format is always rich text, whatever format the template stored.
            format = ContractTextFormats.Rich;
            // A missing template gives an empty but fully formatted RTF document, not an empty
            // string.
            if (template == null) { return PlainToRtf(string.Empty); }
            if (!ContractTextFormats.IsRtf(template.BodyFormat))
            {
                return PlainToRtf(template.Body ?? string.Empty);
            }
            // An RTF template body is returned exactly as stored, without passing through
            // StableRtf.
            return template.Body ?? string.Empty;
        }

        /// <summary>
        /// يحوّل نصاً عادياً إلى وثيقة RTF عربية (RTL) ويولّد منها RTF مستقراً.
        /// </summary>
        public static string PlainToRtf(string plain)
        {
            // The server is disposed when the using block ends, and its RTF is read before that.
            using (RichEditDocumentServer server = new RichEditDocumentServer())
            {
                server.CreateNewDocument(false);
                Document doc = server.Document;
                // BeginUpdate and EndUpdate bracket all edits. EndUpdate sits in finally, so the
                // update is closed even when formatting throws.
                doc.BeginUpdate();
                try
                {
                    ApplyPageDefaults(doc);
                    // Both Windows and old Mac line endings become "\n", so "a\r\nb\rc" turns into
                    // three lines.
                    string text = (plain ?? string.Empty)
                        .Replace("\r\n", "\n").Replace('\r', '\n');

                    string[] lines = text.Split('\n');
                    StringBuilder run = new StringBuilder();
                    // Rejoins the split lines with "\n" between them and none after the last one.
                    for (int i = 0; i < lines.Length; i++)
                    {
                        run.Append(lines[i]);
                        if (i < lines.Length - 1) { run.Append('\n'); }
                    }
                    doc.AppendText(run.ToString());
                    // Formatting is applied to the whole document range after the text is in, so
                    // every paragraph gets the right-to-left, justified body style.
                    ApplyBodyFormatting(doc, doc.Range);
                }
                finally
                {
                    doc.EndUpdate();
                }
                return StableRtf(doc.RtfText);
            }
        }

        /// <summary>
        /// RTF مستقر: يزيل مجموعتي جدول القوائم وجدول تجاوزاتها اللتين يولّدهما
        /// المحرّر، فلا يتغيّر الناتج بين عمليات الحفظ والاسترجاع.
        /// </summary>
        public static string StableRtf(string rtf)
        {
            // Null becomes an empty string. Other input has two editor-generated groups removed,
            // first the list table and then the list override table, each located by its marker
            // text from BodyConverter.
            if (string.IsNullOrEmpty(rtf)) { return rtf ?? string.Empty; }
            string cleaned = RemoveGroupAfter(rtf, @"{\small\i " + BodyConverter.ListTableMarker);
            cleaned = RemoveGroupAfter(cleaned, @"{\small\i " + BodyConverter.ListOverrideTableMarker);
            return cleaned;
        }

        /// <summary>
        /// Removes each brace group that starts at the marker, up to its matching closing brace.
        /// Depth counts "{" and "}" from the marker, which itself opens with "{", and a backslash
        /// skips the next character so escaped braces are ignored. For "{\small\i X{a}b}rest" the
        /// scan ends after the group's final "}" and only "rest" remains. Each marker loses at most
        /// 64 groups.
        /// </summary>
        private static string RemoveGroupAfter(string rtf, string marker)
        {
            int guard = 0;
            int idx = rtf.IndexOf(marker, StringComparison.Ordinal);
            while (idx >= 0 && guard++ < 64)
            {
                int depth = 0;
                int end = idx;
                for (; end < rtf.Length; end++)
                {
                    char c = rtf[end];
                    // This increment, together with the loop's own, steps over the escaped
                    // character.
                    if (c == '\\') { end++; continue; }
                    if (c == '{') { depth++; continue; }
                    if (c == '}')
                    {
                        depth--;
                        if (depth == 0) { end++; break; }
                    }
                }
                // An unbalanced group ends the method and returns the text as modified so far,
                // keeping the groups already removed in earlier passes.
                if (depth != 0) { return rtf; }
                rtf = rtf.Remove(idx, end - idx);
                // The search restarts from the beginning of the shortened text, because the
                // removal shifted every later index.
                idx = rtf.IndexOf(marker, StringComparison.Ordinal);
            }
            return rtf;
        }

        /// <summary>نص عادي مستخرج من RTF.</summary>
        public static string RtfToPlain(string rtf)
        {
            // Null or empty input gives an empty string.
            if (string.IsNullOrEmpty(rtf)) { return string.Empty; }
            try
            {
                using (RichEditDocumentServer server = new RichEditDocumentServer())
                {
                    server.RtfText = rtf;
                    return server.Document.Text ?? string.Empty;
                }
            }
            catch (Exception)
            {
                // When the RTF cannot be loaded, the input is returned unchanged, so callers then
                // scan raw RTF markup instead of plain text.
                return rtf;
            }
        }

        private static void ApplyPageDefaults(Document doc)
        {
            // Sets up only the first section: right-to-left, A4, and margins of 56 points on every
            // side, which is 56/72 inch or about 19.8 mm.
            Section sec = doc.Sections[0];
            sec.RightToLeft = true;
            sec.Page.PaperKind = DXPaperKind.A4;
            // The unit is switched to points before the margins are assigned, so the 56 values are
            // read as points.
            doc.Unit = DocumentUnit.Point;
            sec.Margins.Left = 56f;
            sec.Margins.Right = 56f;
            sec.Margins.Top = 56f;
            sec.Margins.Bottom = 56f;
        }

        private static void ApplyBodyFormatting(Document doc, DocumentRange range)
        {
            // Character properties and paragraph properties are each opened and closed as one
            // batch over the same range.
            CharacterProperties chars = doc.BeginUpdateCharacters(range);
            chars.FontName = FontName;
            chars.FontNameComplexScript = FontName;
            chars.FontSize = BodyFontSize;
            doc.EndUpdateCharacters(chars);

            ParagraphProperties para = doc.BeginUpdateParagraphs(range);
            para.RightToLeft = true;
            para.Alignment = ParagraphAlignment.Justify;
            para.SpacingAfter = 4f;
            doc.EndUpdateParagraphs(para);
        }

        #endregion

        #region Merge

        /// <summary>علامة الحقل الفارغ في المعاينة، تحمل تسمية الحقل.</summary>
        public static string MissingFieldMarker(string fieldName)
        {
            // A blank name falls back to a generic word; any other name is trimmed, so " total "
            // gives "[[total]]". MarkRun searches for exactly these strings, so the markers must
            // always be built here.
            return MissingPlaceholder + (string.IsNullOrWhiteSpace(fieldName) ? "حقل" : fieldName.Trim()) + "]]";
        }

        /// <summary>مرادف لـ <see cref="MergeText"/>.</summary>
        public ContractTextRender Merge(string body, string format,
            ContractMergeContext ctx, bool withValues,
            IEnumerable<string> customKeys = null)
        {
            // Behaves like MergeText: unknown tokens are kept in the text.
            return MergeText(body, format, ctx, withValues, customKeys);
        }

        /// <summary>
        /// نقطة الدمج الموحدة، تعالج النصوص العادية ونص RTF؛ الحقول المجهولة
        /// تبقى كما هي في النص.
        /// </summary>
        public static ContractTextRender MergeText(string body, string format,
            ContractMergeContext ctx, bool withValues,
            IEnumerable<string> customKeys = null)
        {
            // Keep mode replaces known tokens. Unknown tokens stay in the text and are only
            // reported. Known fields that resolve empty are still replaced, by nothing or by the
            // blank mark.
            return MergeCore(body, format, ctx, withValues, customKeys,
                RenderMode.Keep, null);
        }

        /// <summary>
        /// دمج للطباعة: الحقول المجهولة والفارغة تُستبدل بفراغ أو بشرطة العقد.
        /// </summary>
        internal static ContractTextRender RenderForPrint(string body, string format,
            ContractMergeContext ctx, IEnumerable<string> customKeys)
        {
            // Always merges values. Unknown and empty fields become an empty string, or
            // ctx.BlankMark when ctx.BlankForEmpty is set.
            return MergeCore(body, format, ctx, true, customKeys,
                RenderMode.Print, null);
        }

        /// <summary>
        /// دمج للمعاينة: الحقول المجهولة والفارغة تظهر بتسميتها معلَّمة.
        /// </summary>
        internal static ContractTextRender RenderForPreview(string body, string format,
            ContractMergeContext ctx, IEnumerable<string> customKeys,
            IDictionary<string, string> customLabels = null)
        {
            // customLabels lets custom fields show their friendly labels inside the preview
            // markers.
            return MergeCore(body, format, ctx, true, customKeys,
                RenderMode.Preview, customLabels);
        }

        private static ContractTextRender MergeCore(string body, string format,
            ContractMergeContext ctx, bool withValues,
            IEnumerable<string> customKeys, RenderMode fillMode,
            IDictionary<string, string> customLabels)
        {
            // Shared by all three modes and by FreezeOnApproval. The normalized format decides
            // between the RTF and the plain path, and an empty body returns at once with only
            // Format assigned here.
            ContractTextRender render = new ContractTextRender();
            render.Format = ContractTextFormats.Normalize(format);
            if (string.IsNullOrEmpty(body)) { return render; }

            // Any exception from either path is logged with an id. The render is then emptied,
            // flagged Failed and given a message carrying that id, so callers test Failed instead
            // of catching.
            try
            {
                render.Body = ContractTextFormats.IsRtf(render.Format)
                    ? MergeRich(body, ctx, withValues, customKeys, render, fillMode, customLabels)
                    : MergePlain(body, ctx, withValues, customKeys, render, fillMode, customLabels);
            }
            catch (Exception ex)
            {
                string id = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Printing,
                    "ContractTextService.MergeText", null,
                    "AppClasses/Contracts/ContractTextService.cs",
                    "تعذّر دمج نص العقد", null, null, null,
                    MelroliaErrorSeverity.Error);
                render.Body = string.Empty;
                render.NumberedSections = 0;
                render.UnknownTokens.Clear();
                render.EmptyFields.Clear();
                render.Failed = true;
                render.FailureMessage = "تعذّر دمج النص (" + id + "). "
                    + "راجع النص في المحرر ولا تستخدم أقواساً مزدوجة حول الحقول.";
            }

            return render;
        }

        #region Rich merge (DevExpress)

        private static string MergeRich(string rtf, ContractMergeContext ctx,
            bool withValues, IEnumerable<string> customKeys,
            ContractTextRender render, RenderMode fillMode,
            IDictionary<string, string> customLabels)
        {
            // Order matters here. Tokens are normalized first so the exact-text searches below
            // match spaced spellings, then sections are numbered. Tables go in before field
            // merging, so their tokens are gone when MergeFields extracts keys. In Print and
            // Preview, MergeTokens then clears the leftover tokens, and markers are coloured last,
            // once all of them are in the text.
            using (RichEditDocumentServer server = new RichEditDocumentServer())
            {
                server.RtfText = rtf;
                Document doc = server.Document;
                List<string> markers = new List<string>();

                doc.BeginUpdate();
                try
                {
                    NormalizeTokens(doc);
                    render.NumberedSections = NumberSections(doc);

                    // Without values or without a context nothing is replaced. After section
                    // numbering, the text is only scanned for tokens the catalog does not know.
                    if (withValues && ctx != null)
                    {
                        InsertTables(doc, ctx);
                        MergeFields(doc, ctx, customKeys, render, fillMode, customLabels, markers);
                        if (fillMode != RenderMode.Keep)
                        {
                            MergeTokens(doc, ctx, render, fillMode, customLabels, markers);
                        }
                        if (markers.Count > 0) { MarkRun(doc, markers); }
                    }
                    else
                    {
                        ReportUnknownTokens(doc.Text, customKeys, render);
                    }
                }
                finally
                {
                    doc.EndUpdate();
                }

                // Stabilized so the same content always yields the same RTF, which matters because
                // FreezeOnApproval hashes this output.
                return StableRtf(doc.RtfText);
            }
        }

        /// <summary>
        /// يعرض نص RTF بتسميات الحقول بدل مفاتيحها الداخلية؛ يعيد null عند الفشل.
        /// </summary>
        internal static string ResolveTokensRtf(string rtf, IDictionary<string, string> customLabels)
        {
            // Null becomes an empty string, and an empty input is returned as is.
            if (string.IsNullOrEmpty(rtf)) { return rtf ?? string.Empty; }
            try
            {
                using (RichEditDocumentServer server = new RichEditDocumentServer())
                {
                    server.RtfText = rtf;
                    Document doc = server.Document;
                    doc.BeginUpdate();
                    try
                    {
                        NormalizeTokens(doc);
                        HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
                        // Tokens are read once, after normalization. Each distinct spelling is
                        // replaced everywhere by a single ReplaceAll, and the done set skips
                        // repeats.
                        foreach (Match m in TokenPattern.Matches(doc.Text ?? string.Empty))
                        {
                            if (!done.Add(m.Value)) { continue; }
                            string label = LabelOf(m.Groups["k"].Value.Trim(), customLabels);
                            // A blank label falls back to a generic word, inside the same
                            // "[[...]]" shape that MissingFieldMarker uses.
                            doc.ReplaceAll(m.Value,
                                "[[" + (string.IsNullOrWhiteSpace(label) ? "حقل" : label) + "]]",
                                SearchOptions.CaseSensitive);
                        }
                    }
                    finally
                    {
                        doc.EndUpdate();
                    }
                    return StableRtf(doc.RtfText);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing,
                    "ContractTextService.ResolveTokensRtf", null,
                    "AppClasses/Contracts/ContractTextService.cs",
                    "تعذر عرض أسماء الحقول في نص العقد", null, null, null,
                    MelroliaErrorSeverity.Error);
                // Returning null instead of an empty string tells the caller that the conversion
                // failed and was logged.
                return null;
            }
        }

        /// <summary>يوحّد كتابة العلامات في الوثيقة ({{ حقل }} ← {{حقل}}).</summary>
        private static void NormalizeTokens(Document doc)
        {
            string text = doc.Text;
            // Skips all regex work when the text contains no "{{".
            if (string.IsNullOrEmpty(text) || text.IndexOf("{{", StringComparison.Ordinal) < 0)
            {
                return;
            }
            HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
            foreach (Match m in TokenPattern.Matches(text))
            {
                string normalized = NormalizeToken(m);
                // Only spellings that differ from their normalized form are rewritten, each once,
                // and ReplaceAll then fixes every occurrence of that spelling. Given "{{ key }}"
                // and "{{key}}", only the first is rewritten.
                if (!string.Equals(m.Value, normalized, StringComparison.Ordinal) && done.Add(m.Value))
                {
                    doc.ReplaceAll(m.Value, normalized, SearchOptions.CaseSensitive);
                }
            }
        }

        private static string NormalizeToken(Match m)
        {
            // A key that trims to nothing, such as "{{   }}" where k caught a single space, is
            // returned unchanged.
            string key = m.Groups["k"].Value.Trim();
            if (key.Length != 0)
            {
                return "{{" + key + "}}";
            }
            return m.Value;
        }

        /// <summary>يستبدل علامات البنود بترقيمها العربي بالترتيب.</summary>
        private static int NumberSections(Document doc)
        {
            // Each occurrence of the section marker becomes an Arabic ordinal by position. With
            // three markers the first gets 1 and the last gets 3, and the method returns 3.
            DocumentRange[] found = doc.FindAll(ContractFieldCatalog.AmendmentSection, SearchOptions.None);
            if (found == null || found.Length == 0) { return 0; }
            // Works from the last match back to the first, so inserting an ordinal never moves a
            // range that is still waiting.
            for (int i = found.Length - 1; i >= 0; i--)
            {
                doc.Replace(found[i], ContractMergeFieldCatalog.ArabicOrdinal(i + 1));
            }
            return found.Length;
        }

        #endregion

        #region Plain merge (in-memory)

        private static string MergePlain(string body, ContractMergeContext ctx,
            bool withValues, IEnumerable<string> customKeys,
            ContractTextRender render, RenderMode fillMode,
            IDictionary<string, string> customLabels)
        {
            // The plain-text counterpart of MergeRich, working on one string. It normalizes
            // tokens, numbers sections and turns table tokens into text tables. It then resolves
            // field keys, and in Print and Preview it clears any tokens left over.
            string work = Sanitize(body ?? string.Empty);

            string section = ContractFieldCatalog.AmendmentSection;
            int number = 0;
            // Numbering is one left-to-right scan that copies the text between markers. With two
            // markers, the leading text, ordinal 1, the middle text, ordinal 2 and the tail are
            // appended in that order, and NumberedSections becomes 2.
            StringBuilder numbered = new StringBuilder(work.Length + 64);
            int pos = 0;
            while (pos < work.Length)
            {
                int idx = work.IndexOf(section, pos, StringComparison.Ordinal);
                if (idx < 0)
                {
                    numbered.Append(work, pos, work.Length - pos);
                    break;
                }
                numbered.Append(work, pos, idx - pos);
                numbered.Append(ContractMergeFieldCatalog.ArabicOrdinal(++number));
                pos = idx + section.Length;
            }
            work = numbered.ToString();
            render.NumberedSections = number;

            // As on the rich path, without values the text is only numbered and checked for
            // unknown tokens.
            if (!withValues || ctx == null)
            {
                ReportUnknownTokens(work, customKeys, render);
                return work;
            }

            // Table tokens become pipe-separated text from the same row builders the RTF tables
            // use. An empty table yields ContractFieldCatalog.BehalfNone instead of vanishing.
            work = work.Replace("{{_جدول_البنود}}", BoqCell(ctx));
            work = work.Replace("{{_جدول_المراحل}}", ScheduleCell(ctx));
            work = work.Replace("{{_جدول_التغيير}}", ChangeCell(ctx));
            work = work.Replace("{{_جدول_الجدول_الزمني}}", CompareCell(ctx));
            work = work.Replace("{{_جدول_التوقيع}}", SignatureBlockPlainText(ctx));

            // Keys come from the catalog's extraction, deduplicated in first-seen order, after the
            // table tokens are gone.
            foreach (string key in ExtractKeys(work))
            {
                string value;
                if (!ContractMergeFieldCatalog.TryResolve(key, ctx, out value))
                {
                    // The amendment section key is left in place instead of being reported
                    // unknown.
                    if (string.Equals(key,
                        ContractMergeFieldCatalog.AmendmentSectionFieldKey,
                        StringComparison.Ordinal))
                    {
                        continue;
                    }
                    ReportUnknown(render, key);
                    if (fillMode != RenderMode.Keep)
                    {
                        // In Keep mode the unknown token stays. Otherwise it becomes the print
                        // blank or the preview marker.
                        work = work.Replace("{{" + key + "}}",
                            ResolveEmpty(ctx, key, fillMode, customLabels, null));
                    }
                    continue;
                }

                // String.Replace changes every occurrence of the exact "{{key}}" spelling, which
                // Sanitize has already made uniform.
                work = work.Replace("{{" + key + "}}",
                    ResolveKnown(ctx, key, value, render, fillMode, customLabels, null));
            }

            // Catches tokens the catalog's extraction did not return. Each is reported unknown and
            // replaced, so Print and Preview output keeps no token.
            if (fillMode != RenderMode.Keep && work.IndexOf("{{", StringComparison.Ordinal) >= 0)
            {
                work = TokenPattern.Replace(work, m =>
                {
                    string rawKey = m.Groups["k"].Value.Trim();
                    ReportUnknown(render, rawKey);
                    return ResolveEmpty(ctx, rawKey, fillMode, customLabels, null);
                });
            }

            return work;
        }

        /// <summary>
        /// يوحّد كتابة العلامات في النص العادي (مسافات داخل {{ }}).
        /// </summary>
        private static string Sanitize(string input)
        {
            // Input without "{{" is returned unchanged, with null becoming an empty string.
            if (string.IsNullOrEmpty(input) || input.IndexOf("{{", StringComparison.Ordinal) < 0)
            {
                return input ?? string.Empty;
            }
            return TokenPattern.Replace(input, m => NormalizeToken(m));
        }

        /// <summary>مفاتيح نظيفة، متفردة، مرتبة بمواضع ظهورها في النص.</summary>
        private static List<string> ExtractKeys(string rawText)
        {
            // The order of first appearance is kept, so reports and replacements follow the text.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<string> keys = new List<string>();
            foreach (string raw in ContractMergeFieldCatalog.ExtractKeys(rawText))
            {
                if (seen.Add(raw)) { keys.Add(raw); }
            }
            return keys;
        }

        #endregion

        #region Fields / Tokens

        private static void MergeFields(Document doc, ContractMergeContext ctx,
            IEnumerable<string> customKeys, ContractTextRender render,
            RenderMode fillMode, IDictionary<string, string> customLabels,
            List<string> markers)
        {
            // Keys are read once from doc.Text, before any replacement. Unknown keys are reported
            // and, outside Keep mode, replaced by the blank or the preview marker. Known keys go
            // through ResolveKnown, which also records empty values.
            foreach (string key in ExtractKeys(doc.Text))
            {
                if (string.Equals(key,
                    ContractMergeFieldCatalog.AmendmentSectionFieldKey, StringComparison.Ordinal))
                {
                    continue;
                }

                string marker = "{{" + key + "}}";

                string value;
                if (!ContractMergeFieldCatalog.TryResolve(key, ctx, out value))
                {
                    ReportUnknown(render, key);
                    if (fillMode != RenderMode.Keep)
                    {
                        ReplaceAll(doc, marker, ResolveEmpty(ctx, key, fillMode,
                            customLabels, markers), SearchOptions.CaseSensitive);
                    }
                    continue;
                }

                ReplaceAll(doc, marker, ResolveKnown(ctx, key, value, render,
                    fillMode, customLabels, markers), SearchOptions.None);
            }
        }

        private static void ReplaceAll(Document doc, string find, string replacement,
            SearchOptions options)
        {
            // An empty replacement is handled by finding every match and deleting them from the
            // last to the first. Any other replacement goes through ReplaceAll.
            if (string.IsNullOrEmpty(replacement))
            {
                DocumentRange[] all = doc.FindAll(find, options);
                for (int i = all.Length - 1; i >= 0; i--) { doc.Delete(all[i]); }
                return;
            }
            doc.ReplaceAll(find, replacement, options);
        }

        private static void MergeTokens(Document doc, ContractMergeContext ctx,
            ContractTextRender render, RenderMode fillMode,
            IDictionary<string, string> customLabels, List<string> markers)
        {
            // Runs only in Print and Preview, after MergeFields. Every token still in the text is
            // treated as unresolved: it is reported unknown and replaced, each distinct spelling
            // once.
            string text = doc.Text;
            if (string.IsNullOrEmpty(text) || text.IndexOf("{{", StringComparison.Ordinal) < 0)
            {
                return;
            }

            HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
            foreach (Match m in TokenPattern.Matches(text))
            {
                if (!done.Add(m.Value)) { continue; }
                string rawKey = m.Groups["k"].Value.Trim();
                ReportUnknown(render, rawKey);
                ReplaceAll(doc, m.Value,
                    ResolveEmpty(ctx, rawKey, fillMode, customLabels, markers),
                    SearchOptions.CaseSensitive);
            }
        }

        private static void MarkRun(Document doc, List<string> markers)
        {
            // Colours every occurrence of each collected marker. The list is filled only in
            // Preview mode, because only there does MarkEmpty receive it.
            foreach (string marker in markers)
            {
                DocumentRange[] found = doc.FindAll(marker, SearchOptions.CaseSensitive);
                if (found == null) { continue; }
                foreach (DocumentRange r in found)
                {
                    CharacterProperties chars = doc.BeginUpdateCharacters(r);
                    chars.ForeColor = MarkerForeColor;
                    chars.BackColor = MarkerBackColor;
                    doc.EndUpdateCharacters(chars);
                }
            }
        }

        #endregion

        /// <summary>
        /// القيمة إن وُجدت؛ وإلا يُسجَّل الحقل فارغاً ويُعاد علامته في المعاينة،
        /// أو شرطة العقد/فراغ في غيرها.
        /// </summary>
        private static string ResolveKnown(ContractMergeContext ctx, string key,
            string value, ContractTextRender render, RenderMode fillMode,
            IDictionary<string, string> customLabels, List<string> markers)
        {
            // A whitespace-only value counts as empty.
            if (!string.IsNullOrWhiteSpace(value)) { return value; }

            string label = LabelOf(key, customLabels);
            // The field's label, not its key, is recorded once in EmptyFields, in Keep mode as
            // well; FreezeOnApproval turns these labels into warnings.
            if (!render.EmptyFields.Contains(label)) { render.EmptyFields.Add(label); }
            if (fillMode == RenderMode.Preview)
            {
                return MarkEmpty(label, markers);
            }
            // Outside Preview, BlankForEmpty chooses between nothing and ctx.BlankMark, and a null
            // BlankMark also gives nothing. In Keep mode, a known but empty field is therefore
            // removed from the text and not kept as a token.
            if (!ctx.BlankForEmpty) { return string.Empty; }
            return ctx.BlankMark ?? string.Empty;
        }

        /// <summary>البديل لعنصر عجز الدمج عن حله (مجهول/خاص).</summary>
        private static string ResolveEmpty(ContractMergeContext ctx, string key,
            RenderMode fillMode, IDictionary<string, string> customLabels,
            List<string> markers)
        {
            // Preview gets a visible, labelled marker; other modes get the blank. The context may
            // be null here, and then no blank mark is used.
            if (fillMode == RenderMode.Preview)
            {
                return MarkEmpty(LabelOf(key, customLabels), markers);
            }
            if (ctx == null || !ctx.BlankForEmpty) { return string.Empty; }
            return ctx.BlankMark ?? string.Empty;
        }

        private static string MarkEmpty(string label, List<string> markers)
        {
            // Each distinct marker is recorded once, so MarkRun makes a single search per marker.
            string marker = MissingFieldMarker(label);
            if (markers != null && !markers.Contains(marker)) { markers.Add(marker); }
            return marker;
        }

        /// <summary>
        /// تسمية العنصر للشاشات: المدمج في <see cref="ContractMergeFieldCatalog"/>
        /// أو تسمية المخصص من القالب (<c>{{خاص.&lt;كود&gt;}}</c> → تسميته الودود).
        /// </summary>
        private static string LabelOf(string key, IDictionary<string, string> customLabels)
        {
            // A custom reference is the catalog's custom prefix followed by a key. If customLabels
            // holds a non-blank label for that trimmed key, the label wins; otherwise the catalog
            // describes the reference.
            string reference = (key ?? string.Empty).Trim();
            string custom;
            if (customLabels != null
                && reference.StartsWith(ContractMergeFieldCatalog.CustomPrefix,
                    StringComparison.Ordinal)
                && customLabels.TryGetValue(
                    reference.Substring(ContractMergeFieldCatalog.CustomPrefix.Length).Trim(),
                    out custom)
                && !string.IsNullOrWhiteSpace(custom))
            {
                return custom.Trim();
            }
            return ContractMergeFieldCatalog.Describe(reference);
        }

        private static void ReportUnknown(ContractTextRender render, string rawName)
        {
            // Stores the token in its "{{name}}" form and keeps the list free of duplicates.
            string token = "{{" + rawName + "}}";
            if (!render.UnknownTokens.Contains(token)) { render.UnknownTokens.Add(token); }
        }

        private static void ReportUnknownTokens(string rawText, IEnumerable<string> customKeys,
            ContractTextRender render)
        {
            // Used when no values are merged; the catalog decides which tokens are unknown, given
            // the template's custom keys.
            foreach (string name in ContractMergeFieldCatalog.FindUnknownTokens(rawText, customKeys))
            {
                if (!render.UnknownTokens.Contains(name)) { render.UnknownTokens.Add(name); }
            }
        }

        private static void InsertTables(Document doc, ContractMergeContext ctx)
        {
            // The four data tables get borders and a bold header row; the signature block gets
            // neither.
            ReplaceTable(doc, "_جدول_البنود", BuildBoqRows(ctx), true);
            ReplaceTable(doc, "_جدول_المراحل", BuildScheduleRows(ctx), true);
            ReplaceTable(doc, "_جدول_التغيير", BuildChangeRows(ctx), true);
            ReplaceTable(doc, "_جدول_الجدول_الزمني", BuildCompareRows(ctx), true);
            ReplaceTable(doc, "_جدول_التوقيع", BuildSignatureRows(ctx), false, false);
        }

        private static void ReplaceTable(Document doc, string key,
            List<string[]> rows, bool bordered = true, bool headerBold = true)
        {
            // Each occurrence of "{{key}}" is replaced by its own new table, and the first row
            // sets the column count.
            string marker = "{{" + key + "}}";
            DocumentRange[] all = doc.FindAll(marker, SearchOptions.None);
            if (all == null || all.Length == 0) { return; }

            // A null list (which the row builders return when they have only a header), an empty
            // list, or a first row with no columns removes the token and inserts nothing.
            if (rows == null || rows.Count == 0 || rows[0].Length == 0)
            {
                // جدول بلا بنود أو مراحل: تُستبدل العلامة.
                for (int t = all.Length - 1; t >= 0; t--)
                {
                    doc.Replace(all[t], string.Empty);
                }
                return;
            }

            // Works back to front, so inserting a table at a later token does not move the earlier
            // tokens still to be processed.
            for (int t = all.Length - 1; t >= 0; t--)
            {
                DocumentPosition pos = all[t].Start;
                doc.Delete(all[t]);

                // Created at the deleted token's start position with AutoFitToWindow, so it spans
                // the page width.
                Table table = doc.Tables.Create(pos, rows.Count, rows[0].Length,
                    AutoFitBehaviorType.AutoFitToWindow);
                table.RightToLeft = true;

                if (bordered)
                {
                    table.Borders.Left.LineStyle = BorderLineStyle.Single;
                    table.Borders.Right.LineStyle = BorderLineStyle.Single;
                    table.Borders.Top.LineStyle = BorderLineStyle.Single;
                    table.Borders.Bottom.LineStyle = BorderLineStyle.Single;
                    table.Borders.InsideHorizontalBorder.LineStyle = BorderLineStyle.Single;
                    table.Borders.InsideVerticalBorder.LineStyle = BorderLineStyle.Single;
                }

                for (int r = 0; r < rows.Count; r++)
                {
                    // A row with more entries than the table's cells is cut to fit.
                    for (int c = 0; c < rows[r].Length && c < table.Rows[r].Cells.Count; c++)
                    {
                        string text = rows[r][c] ?? string.Empty;
                        InsertTableCell(doc, table.Rows[r].Cells[c], text, headerBold && r == 0);
                    }
                }
            }
        }

        private static void InsertTableCell(Document doc, TableCell cell,
            string text, bool header)
        {
            // Writes at the cell's start. A null result leaves the cell empty and unformatted.
            DocumentRange inserted = doc.InsertText(cell.Range.Start, text ?? string.Empty);
            if (inserted == null) { return; }

            CharacterProperties chars = doc.BeginUpdateCharacters(inserted);
            chars.FontName = FontName;
            chars.FontNameComplexScript = FontName;
            chars.FontSize = TableFontSize;
            // Bold is set only for row 0, and only when the table asked for a bold header.
            chars.Bold = header;
            doc.EndUpdateCharacters(chars);

            ParagraphProperties para = doc.BeginUpdateParagraphs(inserted);
            para.RightToLeft = true;
            para.Alignment = ParagraphAlignment.Right;
            para.SpacingAfter = 0f;
            para.SpacingBefore = 0f;
            doc.EndUpdateParagraphs(para);
        }

        #region Table rows

        private static List<string[]> BuildBoqRows(ContractMergeContext ctx)
        {
            // A header row plus one row per line. A heading gets a row with only its description
            // and no number, and the running number counts only non-headings: heading, item, item
            // gives blank, 1, 2. With no lines it returns null, so the token is dropped or becomes
            // BehalfNone.
            List<string[]> rows = new List<string[]>
            {
                new string[] { "م", "البند", "الوحدة", "الكمية", "سعر الوحدة",
                    ContractFieldCatalog.ContractValueField }
            };

            int n = 0;
            foreach (ContractLine line in ctx.Lines)
            {
                if (line.IsHeading)
                {
                    rows.Add(new string[] { string.Empty, line.Description ?? string.Empty,
                        string.Empty, string.Empty, string.Empty, string.Empty });
                    continue;
                }
                n++;
                rows.Add(new string[]
                {
                    n.ToString(CultureInfo.InvariantCulture),
                    line.Description ?? string.Empty,
                    line.UnitName ?? string.Empty,
                    Quantity(line.Quantity),
                    ctx.Money(line.UnitPrice),
                    ctx.Money(line.LineTotal)
                });
            }
            return rows.Count == 1 ? null : rows;
        }

        private static List<string[]> BuildScheduleRows(ContractMergeContext ctx)
        {
            // One row per active milestone in stored order, numbered by its own SeqNo rather than
            // a counter, with a suffix after the title for advance payments. Percent shows at most
            // two decimals: 12.5 gives "12.5" and 10 gives "10".
            List<string[]> rows = new List<string[]>
            {
                new string[] { "م", "المرحلة", "الاستحقاق", "النسبة %",
                    ContractFieldCatalog.ContractValueField }
            };

            foreach (ContractMilestone m in ctx.Milestones)
            {
                rows.Add(new string[]
                {
                    m.SeqNo.ToString(CultureInfo.InvariantCulture),
                    (m.Title ?? string.Empty) + (m.IsAdvance ? " (دفعة مقدمة)" : string.Empty),
                    TriggerText(ctx, m),
                    m.Percent.HasValue
                        ? m.Percent.Value.ToString("0.##", CultureInfo.InvariantCulture)
                        : string.Empty,
                    ctx.Money(m.Amount)
                });
            }
            return rows.Count == 1 ? null : rows;
        }

        private static List<string[]> BuildChangeRows(ContractMergeContext ctx)
        {
            // Every change line is numbered from 1, with no heading handling; the change type name
            // comes from ContractDisplay.
            List<string[]> rows = new List<string[]>
            {
                new string[] { "م", "التصنيف", "البند", "الكمية", "سعر الوحدة",
                    ContractFieldCatalog.ContractValueField }
            };

            int n = 0;
            foreach (ContractLine line in ctx.ChangeLines)
            {
                n++;
                rows.Add(new string[]
                {
                    n.ToString(CultureInfo.InvariantCulture),
                    ContractDisplay.ChangeTypeName(line.ChangeType),
                    line.Description ?? string.Empty,
                    Quantity(line.Quantity),
                    ctx.Money(line.UnitPrice),
                    ctx.Money(line.LineTotal)
                });
            }
            return rows.Count == 1 ? null : rows;
        }

        private static List<string[]> BuildCompareRows(ContractMergeContext ctx)
        {
            // Pairs old and new milestones by position, with as many rows as the longer list. With
            // three old and two new milestones, row 3 has only the old amount and shows the
            // cancellation text in the new column. The title comes from the new milestone when
            // there is one.
            List<string[]> rows = new List<string[]>
            {
                new string[] { "م", "المرحلة",
                    "الاستحقاق قبل",
                    "الاستحقاق بعد", "المضيف من قبل", "المطلوب دفعه" }
            };

            int count = Math.Max(ctx.OldSchedule.Count, ctx.NewSchedule.Count);
            for (int i = 0; i < count; i++)
            {
                ContractMilestone before = i < ctx.OldSchedule.Count ? ctx.OldSchedule[i] : null;
                ContractMilestone after = i < ctx.NewSchedule.Count ? ctx.NewSchedule[i] : null;
                rows.Add(new string[]
                {
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    (after ?? before)?.Title ?? string.Empty,
                    before == null ? string.Empty : ctx.Money(before.Amount),
                    after == null ? "مُلغاة" : ctx.Money(after.Amount),
                    after == null ? string.Empty : ctx.Money(after.CarriedIn),
                    after == null ? string.Empty : ctx.Money(after.AmountToBill)
                });
            }
            return rows.Count == 1 ? null : rows;
        }

        #region Zone rows

        /// <summary>
        /// خانتا التوقيع: «بائع/مشترٍ» حسب اتجاه العقد (مبيعات ← جهازنا بائع،
        /// مشتريات ← الطرف بائع).  صف واحد بخليتين.
        /// </summary>
        private static List<string[]> BuildSignatureRows(ContractMergeContext ctx)
        {
            ContractHeader h = ctx.Header;
            // A null header or a Sale direction puts our side in the seller row; any other
            // direction puts the party there.
            bool sale = h == null || h.Direction == ContractDirection.Sale;

            // Each name and title falls back from the header's own value, to the context's value,
            // to the company or party name; the first non-blank value wins, trimmed.
            string ourSigner = FirstNonEmptyText(h?.OurRepresentative,
                ctx.OurRepresentative, ctx.CompanyName);
            string ourTitle = FirstNonEmptyText(h?.OurTitle,
                ctx.OurRepresentativeTitle, ctx.CompanyName);
            string partySigner = FirstNonEmptyText(h?.PartyRepresentative,
                ctx.PartyRepresentative, ctx.PartyName);
            string partyTitle = FirstNonEmptyText(h?.PartyTitle,
                ctx.PartyTitle, ctx.PartyName);
            // The signing date falls back to the contract date when SignedDate is null.
            string signedDate = h == null
                ? string.Empty
                : ctx.Date(h.SignedDate ?? h.ContractDate);

            string[] sellerRow = new string[]
            {
                "بائع",
                sale ? ourSigner : partySigner,
                "(" + (sale ? ourTitle : partyTitle) + ")",
                signedDate,
                "____________"
            };
            string[] buyerRow = new string[]
            {
                "مشترٍ",
                sale ? partySigner : ourSigner,
                "(" + (sale ? partyTitle : ourTitle) + ")",
                signedDate,
                "____________"
            };
            // Returns one row of two cells, seller then buyer. Each cell stacks the role, name,
            // title in parentheses, date and a signature line, separated by "\n".
            return new List<string[]>
            {
                new string[] { string.Join("\n", sellerRow), string.Join("\n", buyerRow) }
            };
        }

        #endregion

        #region Value formatting

        private static string TriggerText(ContractMergeContext ctx, ContractMilestone m)
        {
            // A fixed-date trigger with a planned date shows only the date. Otherwise the
            // trigger's display name is shown, followed by the day count when it is above zero, so
            // 30 adds " 30 " and the days word.
            if (m.TriggerType == ContractMilestoneTrigger.FixedDate && m.PlannedDate.HasValue)
            {
                return ctx.Date(m.PlannedDate);
            }
            string text = ContractDisplay.MilestoneTriggerName(m.TriggerType);
            if (m.DueAfterDays.HasValue && m.DueAfterDays.Value > 0)
            {
                text += ' ' + m.DueAfterDays.Value.ToString(CultureInfo.InvariantCulture)
                    + " يوماً";
            }
            return text;
        }

        private static string Quantity(decimal qty)
        {
            // Whole quantities print without decimals, so 12.000 gives "12". Others print up to
            // four decimals: 2.5 gives "2.5" and 1.23456 gives "1.2346".
            return qty == Math.Truncate(qty)
                ? ((long)qty).ToString("0", CultureInfo.InvariantCulture)
                : qty.ToString("0.####", CultureInfo.InvariantCulture);
        }

        #endregion

        private static string FirstNonEmptyText(params string[] values)
        {
            // Returns the first value that is not null or whitespace, trimmed, or an empty string
            // when there is none.
            if (values == null) { return string.Empty; }
            foreach (string v in values)
            {
                if (!string.IsNullOrWhiteSpace(v)) { return v.Trim(); }
            }
            return string.Empty;
        }

        /// <summary>نص عادي للصفوف من النوع string[] مع فصل أعمدة.</summary>
        private static string TableAsText(List<string[]> rows)
        {
            // A null list, which the row builders return when there is nothing to list, becomes
            // ContractFieldCatalog.BehalfNone. Otherwise cells are joined by " | " and rows by
            // "\n", header included.
            if (rows == null || rows.Count == 0) { return ContractFieldCatalog.BehalfNone; }
            StringBuilder sb = new StringBuilder();
            for (int r = 0; r < rows.Count; r++)
            {
                if (r > 0) { sb.Append('\n'); }
                sb.Append(string.Join(" | ", rows[r]));
            }
            return sb.ToString();
        }

        private static string BoqCell(ContractMergeContext ctx)
        {
            return TableAsText(BuildBoqRows(ctx));
        }

        private static string ScheduleCell(ContractMergeContext ctx)
        {
            return TableAsText(BuildScheduleRows(ctx));
        }

        private static string ChangeCell(ContractMergeContext ctx)
        {
            return TableAsText(BuildChangeRows(ctx));
        }

        private static string CompareCell(ContractMergeContext ctx)
        {
            return TableAsText(BuildCompareRows(ctx));
        }

        private static string SignatureBlockPlainText(ContractMergeContext ctx)
        {
            // BuildSignatureRows always returns one row of two cells, so both indexes exist. The
            // result keeps each cell's internal line breaks.
            List<string[]> rows = BuildSignatureRows(ctx);
            return rows[0][0] + " / " + rows[0][1];
        }

        #endregion

        #endregion

        #region Snapshot (versioning)

        /// <summary>
        /// يضمن وجود نسخة مسودة حالية؛ إن لم توجد ينشئها من قالب العقد
        /// (نص فارغ إن لم يُحدَّد قالب).
        /// </summary>
        public ContractTextVersion EnsureDraftText(int contractId, int userId)
        {
            // An existing current version of the contract's own text is returned as is, and
            // nothing is written.
            ContractTextVersion current = _repo.GetCurrentText(contractId, null);
            if (current != null) { return current; }

            // Returns null when the header cannot be loaded. A missing or non-positive TemplateID
            // leaves the template null, which gives an empty RTF body.
            ContractHeader h = _repo.GetHeader(contractId, false);
            if (h == null) { return null; }
            ContractTemplate template = h.TemplateID.HasValue && h.TemplateID.Value > 0
                ? _repo.GetTemplate(h.TemplateID.Value) : null;

            string format;
            string body = BodyFromTemplate(template, out format);

            ContractTextVersion version = new ContractTextVersion
            {
                ContractID = contractId,
                TemplateID = template == null ? (int?)null : template.TemplateID,
                Format = format,
                Body = body,
                IsCurrent = true,
                CreatedBy = userId <= 0 ? (int?)null : userId,
                Note = template == null ? "عقد جديد" : "مبني على القالب: " + (template.Name ?? template.TemplateCode)
            };
            // The insert runs in a transaction, and the object returned is the same one passed to
            // InsertTextVersion.
            _db.InTransaction(() => _repo.InsertTextVersion(version));
            return version;
        }

        /// <summary>يحفظ نسخة جديدة من نص العقد الجاري تحريره.</summary>
        public ContractTextResult SaveVersion(int? contractId, int? amendmentId,
            int? templateId, string body, string format, int userId, string note,
            IEnumerable<string> customKeys = null)
        {
            // These checks run before anything is built: the module must be present, an owning
            // contract or amendment must be given, and the body's plain text must hold no unknown
            // tokens for the given custom keys.
            if (!IsAvailable) { return ContractTextResult.Fail(ModuleMissingMessage); }
            if (!contractId.HasValue && !amendmentId.HasValue)
            {
                return ContractTextResult.Fail("لا يمكن حفظ نص بلا عقد صاحب.");
            }

            // The catalog returns a description of the unknown tokens, or null when there are
            // none.
            string unknown = ContractMergeFieldCatalog.DescribeUnknownTokens(
                RenderToPlain(body, format), customKeys);
            if (unknown != null) { return ContractTextResult.Fail(unknown); }

            // RTF bodies are stabilized before storing, so repeated saves of the same content
            // store the same text. Plain bodies are stored as given, with null becoming empty.
            ContractTextVersion version = new ContractTextVersion
            {
                ContractID = contractId,
                AmendmentID = amendmentId,
                TemplateID = templateId,
                Format = ContractTextFormats.Normalize(format),
                Body = ContractTextFormats.IsRtf(format) ? StableRtf(body) : (body ?? string.Empty),
                IsCurrent = true,
                CreatedBy = userId <= 0 ? (int?)null : userId,
                Note = note
            };

            // Only a MySqlException is turned into a failure result; any other exception
            // propagates to the caller.
            try
            {
                _db.InTransaction(() => _repo.InsertTextVersion(version));
            }
            catch (MySqlException ex)
            {
                return ContractTextResult.Fail(BuildDbErrorMessage(ex, "حفظ نسخة من نص العقد"));
            }

            // The version number and the text id are read from the same object after
            // InsertTextVersion.
            ContractTextResult res = ContractTextResult.Ok("تم حفظ النسخة رقم "
                + version.VersionNo.ToString(CultureInfo.InvariantCulture) + '.');
            res.TextID = version.TextID;
            res.VersionNo = version.VersionNo;
            return res;
        }

        /// <summary>
        /// نص عادي من المحرّر بصورة آمنة: RTF محوّلة، وإلا كما هي.
        /// </summary>
        private static string RenderToPlain(string body, string format)
        {
            // RTF goes through RtfToPlain, which returns the raw input when it cannot be parsed.
            return ContractTextFormats.IsRtf(format) ? RtfToPlain(body) : (body ?? string.Empty);
        }

        #endregion

        #region Freeze & verify

        public static string ComputeHash(string text)
        {
            // Computes SHA-256 over the UTF-8 bytes and writes it as 64 lowercase hex characters.
            // Null hashes the same as an empty string.
            if (text == null) { text = string.Empty; }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes) { sb.Append(b.ToString("x2", CultureInfo.InvariantCulture)); }
                return sb.ToString();
            }
        }

        public static string ShortCode(string hash)
        {
            // Keeps the first eight characters in upper case, so "abcdef0123..." gives "ABCDEF01".
            // Shorter hashes come back whole in upper case, and blank ones as empty.
            if (string.IsNullOrWhiteSpace(hash)) { return string.Empty; }
            return (hash.Length <= 8 ? hash : hash.Substring(0, 8)).ToUpperInvariant();
        }

        /// <summary>
        /// يجمّد نسخة النص الجاري للعقد/التعديل: يدمج، يحسب البصمة، ويحفظ
        /// النسخة المجمّدة جاريةً.
        /// </summary>
        public ContractTextResult FreezeOnApproval(int contractId, int userId,
            int? amendmentId = null)
        {
            // Every failure comes back as a result. Database errors give a described message;
            // anything else is logged with an id, and the message adds that the approval was not
            // saved.
            try
            {
                if (!IsAvailable) { return ContractTextResult.Fail(ModuleMissingMessage); }

                ContractService svc = new ContractService(_db);
                ContractDocument doc = svc.Load(contractId);
                // A header whose ContractID is zero or less also counts as not loaded.
                if (doc == null || doc.Header == null || doc.Header.ContractID <= 0)
                {
                    return ContractTextResult.Fail("تعذر تحميل العقد لتجميد نصه.");
                }

                ContractAmendment amd = null;
                // An amendment id that matches none of the contract's amendments freezes the
                // contract's own text.
                if (amendmentId.HasValue && amendmentId.Value > 0)
                {
                    foreach (ContractAmendment a in doc.Amendments)
                    {
                        if (a.AmendmentID == amendmentId.Value) { amd = a; break; }
                    }
                }

                // Looks first for the amendment's current text, then falls back to the contract's
                // current text.
                ContractTextVersion current = _repo.GetCurrentText(contractId,
                    amd == null ? (int?)null : amd.AmendmentID);
                if (current == null && amd != null)
                {
                    // تعديل بلا نص خاص: يُجمَّد نص النسخة الجارية للعقد.
                    current = _repo.GetCurrentText(contractId, null);
                }
                // With no text at all, an unsaved version is built from the contract's template,
                // and without a template the freeze fails. That version is never inserted on its
                // own; only the frozen one below is.
                if (current == null)
                {
                    ContractTemplate template = doc.Header.TemplateID.HasValue
                        && doc.Header.TemplateID.Value > 0
                            ? _repo.GetTemplate(doc.Header.TemplateID.Value) : null;
                    if (template == null)
                    {
                        return ContractTextResult.Fail("لا يوجد نص للعقد ولا قالب يمكن تجميده.");
                    }
                    string format;
                    current = new ContractTextVersion
                    {
                        ContractID = contractId,
                        TemplateID = template.TemplateID,
                        Format = ContractTextFormats.Rich,
                        Body = BodyFromTemplate(template, out format),
                        IsCurrent = true,
                        CreatedBy = userId <= 0 ? (int?)null : userId,
                        Note = "نسخة من القالب"
                    };
                }

                // Merged in Keep mode so that unknown tokens stay and are reported, which stops
                // the freeze. Empty fields do not stop it; they become warnings on the result.
                ContractMergeContext ctx = BuildContext(doc, amd);
                List<string> customKeys = CustomKeysOf(doc.Template);
                ContractTextRender render = MergeCore(current.Body, current.Format, ctx, true,
                    customKeys, RenderMode.Keep, CustomLabelsOf(doc.Template));
                if (render.Failed)
                {
                    return ContractTextResult.Fail("لا يمكن تجميد النص: " + render.FailureMessage);
                }
                if (render.HasUnknown)
                {
                    return ContractTextResult.Fail("لا يمكن تجميد النص: " + render.DescribeUnknown());
                }

                // The hash covers the merged body, not the editable source. Both bodies are
                // stored, and VerifyFrozen recomputes the hash from RenderedBody.
                string hash = ComputeHash(render.Body);
                ContractTextVersion version = new ContractTextVersion
                {
                    ContractID = contractId,
                    AmendmentID = amd == null ? (int?)null : amd.AmendmentID,
                    TemplateID = current.TemplateID,
                    Format = render.Format,
                    Body = current.Body,
                    RenderedBody = render.Body,
                    BodyHash = hash,
                    IsCurrent = true,
                    CreatedBy = userId <= 0 ? (int?)null : userId,
                    Note = amd == null
                        ? "تجميد عند اعتماد العقد " + (doc.Header.ContractNo ?? doc.Header.DraftCode)
                        : "تجميد عند اعتماد التعديل رقم " + amd.AmendmentNo.ToString(CultureInfo.InvariantCulture)
                };

                // Only this single insert runs inside the transaction.
                _db.InTransaction(() => _repo.InsertTextVersion(version));

                ContractTextResult ok = ContractTextResult.Ok("تم تجميد نص العقد (نسخة "
                    + version.VersionNo.ToString(CultureInfo.InvariantCulture)
                    + ") - بصمة " + ShortCode(hash) + '.');
                ok.TextID = version.TextID;
                ok.VersionNo = version.VersionNo;
                ok.BodyHash = hash;
                foreach (string empty in render.EmptyFields)
                {
                    ok.Warnings.Add("حقل فارغ وقت الدمج: " + empty);
                }
                return ok;
            }
            catch (MySqlException ex)
            {
                return ContractTextResult.Fail(BuildDbErrorMessage(ex, "تجميد نص العقد عند الاعتماد"));
            }
            catch (Exception ex)
            {
                string id = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Printing,
                    "ContractTextService.FreezeOnApproval", null,
                    "AppClasses/Contracts/ContractTextService.cs",
                    "تعذر تجميد نص العقد عند الاعتماد", null, "Contract",
                    contractId.ToString(CultureInfo.InvariantCulture), MelroliaErrorSeverity.Error);
                return ContractTextResult.Fail("تعذّر تجميد نص العقد (" + id + ")."
                    + Environment.NewLine + "الاعتماد لم يُحفظ بعد.");
            }
        }

        /// <summary>
        /// مفاتيح حقول القالب المخصّصة من عموده <c>FieldsSchemaJson</c>، لتُعرف
        /// علاماتها ولا تُعدّ مجهولة عند الدمج.
        /// </summary>
        public static List<string> CustomKeysOf(ContractTemplate template)
        {
            // The error from ParseSchema is ignored. Each spec it returns supplies its key as
            // written, without trimming and including blanks.
            List<string> keys = new List<string>();
            if (template == null || string.IsNullOrWhiteSpace(template.FieldsSchemaJson))
            {
                return keys;
            }
            string error;
            foreach (ContractCustomFieldSpec spec in ContractCustomFieldSpec.ParseSchema(
                template.FieldsSchemaJson, out error))
            {
                keys.Add(spec.Key);
            }
            return keys;
        }

        /// <summary>
        /// تسميات ودودة لحقول القالب المخصّصة - لتُرى في معاينة الدمج بدل
        /// كود الحقل الداخلي (راجع <see cref="ContractCustomFieldSpec.DisplayLabel"/>).
        /// الصيغة الداخلية <c>{{خاص.&lt;كود&gt;}}</c> لا تتغيّر في التخزين.
        /// </summary>
        public static Dictionary<string, string> CustomLabelsOf(ContractTemplate template)
        {
            // Keys are compared ordinally and trimmed, and blank keys are skipped. A later spec
            // with the same trimmed key replaces the earlier label. DisplayLabel receives the
            // spec's position in the schema.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (template == null || string.IsNullOrWhiteSpace(template.FieldsSchemaJson))
            {
                return map;
            }
            string error;
            List<ContractCustomFieldSpec> specs = ContractCustomFieldSpec.ParseSchema(
                template.FieldsSchemaJson, out error);
            for (int i = 0; i < specs.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(specs[i].Key)) { continue; }
                map[specs[i].Key.Trim()] = specs[i].DisplayLabel(i);
            }
            return map;
        }

        /// <summary>
        /// يتحقق أن البصمة المخزنة تطابق نص النسخة المجمّدة (كشف التلاعب).
        /// يُسجل خطأً عند التعارض.
        /// </summary>
        public static bool VerifyFrozen(ContractTextVersion version, out string message)
        {
            // Null and unfrozen versions fail with a message and are not logged.
            message = null;
            if (version == null) { message = "لا توجد نسخة نص."; return false; }
            if (!version.IsFrozen) { message = "النسخة قيد التحرير وليست مجمّدة."; return false; }

            // A null RenderedBody hashes as an empty string. The stored hash is trimmed and
            // compared case-insensitively, so upper- and lowercase hex both match.
            string recomputed = ComputeHash(version.RenderedBody);
            if (string.Equals(recomputed,
                (version.BodyHash ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A mismatch is logged in the security category with both full hashes; the returned
            // message shows only their short codes.
            MelroliaErrorHandling.LogError("نص العقد المجمّد تغيّر بعد التجميد (النسخة "
                + version.TextID.ToString(CultureInfo.InvariantCulture)
                + ") - البصمة المخزنة " + (version.BodyHash ?? "-")
                + " لا تطابق المحسوبة " + recomputed,
                MelroliaErrorCategory.Security,
                "ContractTextService.VerifyFrozen", null,
                "AppClasses/Contracts/ContractTextService.cs",
                "بصمة نص العقد المجمّد لا تطابق نصه");

            message = "تحذير: نص العقد المجمّد لم يعد مطابقاً لبصمته ("
                + ShortCode(version.BodyHash) + " مقابل " + ShortCode(recomputed)
                + ")." + Environment.NewLine + "قد يكون النص قد عُدِّل بعد الاعتماد.";
            return false;
        }

        /// <summary>سطر ختامي للطباعة يربط النص بنسخته وبصمته.</summary>
        public static string VerificationFooter(ContractTextVersion version)
        {
            // Empty for null or unfrozen versions. Otherwise it shows the short code, the version
            // number and, when known, the creation date.
            if (version == null || !version.IsFrozen) { return string.Empty; }
            return "بصمة المستند: " + ShortCode(version.BodyHash)
                + "  -  النسخة " + version.VersionNo.ToString(CultureInfo.InvariantCulture)
                + (version.CreatedAt.HasValue ? "  -  " + MelroliaFormats.FormatDate(version.CreatedAt.Value) : string.Empty);
        }

        #endregion

        #region Helpers

        internal static string BuildDbErrorMessage(MySqlException ex, string actionAr)
        {
            // Logs the exception, then returns a user message built from actionAr, a reason chosen
            // by the MySQL error number, and the log id. actionAr is also part of the logged
            // source name.
            string id = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Database,
                "ContractTextService." + actionAr,
                null, "AppClasses/Contracts/ContractTextService.cs",
                "تعذّر " + actionAr + ".", null, null, null,
                MelroliaErrorSeverity.Error);

            string reason;
            switch (ex.Number)
            {
                // MySQL error numbers: 1062 is a duplicate key, 1452 a missing referenced row and
                // 1451 a row still referenced elsewhere. 1205 is a lock wait timeout and 1213 a
                // deadlock, and both of these ask the user to retry.
                case 1062: reason = "يوجد سجل مكرر."; break;
                case 1452: reason = "قيمة مرجعية غير موجودة."; break;
                case 1451: reason = "السجل مستخدم في سجلات أخرى."; break;
                case 1205:
                case 1213: reason = "تعذّر إتمام العملية - أعد المحاولة."; break;
                default: reason = "خطأ قاعدة بيانات رقم " + ex.Number.ToString(CultureInfo.InvariantCulture); break;
            }
            return "تعذّر " + actionAr + ": " + reason + " (" + id + ").";
        }

        #endregion

        /// <summary>
        /// تحقق ذاتي من محرك الدمج بلا قاعدة بيانات ولا مستندات: ترقيم البنود
        /// والدمج والعلامات المجهولة والبصمة وتنظيف RTF.  تُعيد قائمة الملاحظات.
        /// </summary>
        public static List<string> SelfVerify()
        {
            // Starts from the catalog's own checks and adds one note for each failed check below,
            // without touching the database. An empty list means every check passed.
            List<string> notes = new List<string>(ContractMergeFieldCatalog.SelfVerify());

            ContractMergeContext ctx = new ContractMergeContext();
            ctx.Header = new ContractHeader
            {
                ContractNo = "عقد-1",
                ContractDate = new DateTime(2026, 3, 30),
                Title = "توريد مواد",
                CurrentValue = 750000m,
                Status = ContractStatus.Approved
            };
            ctx.CompanyName = "شركة تجريبية";
            ctx.PartyName = "مقاول تجريبي";
            ctx.City = "صنعاء";
            ctx.CurrencyName = "ر.ي";
            ctx.CurrencyDisplay = "ريال يمني";
            ctx.CurrencyDecimals = 0;
            ctx.Custom["تاريخ مخصص"] = "توريد مواد";
            ctx.Custom["كود موظف"] = "٤٧١١";

            // Plain-text sample with a table token, three section markers, a known field and a
            // custom field. Three markers must give NumberedSections of 3, and no token may
            // survive.
            ContractTextRender sec = MergeText("{{_جدول_البنود}}\n{{بند}} {{عقد.رقم}}\n{{بند}} {{خاص.تاريخ مخصص}}\n{{بند}}", "text", ctx, true,
                new string[] { "تاريخ مخصص", "كود موظف" });
            if (sec.NumberedSections != 3) { notes.Add("ترقيم البنود المدمجة غير صحيح"); }
            if (!sec.Body.Contains("قيمة العقد")) { notes.Add("جدول البنود غير مدمج"); }
            if (!sec.Body.Contains(ContractMergeFieldCatalog.ArabicOrdinal(3))) { notes.Add("ترقيم البنود غير مدمج"); }
            if (!sec.Body.Contains(ctx.Header.ContractNo)) { notes.Add("دمج {{عقد.رقم}} فشل"); }
            if (!sec.Body.Contains(ContractFieldCatalog.CustomValuePlaceholder("تاريخ مخصص")))
            {
                notes.Add("حقل مخصص لا يعمل");
            }
            if (sec.Body.Contains("{{")) { notes.Add("علامة معروفة غير مستبدلة"); }
            if (sec.HasUnknown) { notes.Add("علامة معروفة صُنّفت مجهولة"); }

            // A custom key listed in customKeys must merge its value from ctx.Custom.
            if (!MergeText("كود: {{خاص.كود موظف}}", "text", ctx, true,
                new string[] { "كود موظف" }).Body.Contains("٤٧١١"))
            {
                notes.Add("حقل مخصص لا يُدمج");
            }

            // An unknown token must be reported exactly as it was written.
            const string unknownToken = "{{عقد.اسم_غير_موجود}}";
            ContractTextRender weird = MergeText(unknownToken, "text", ctx, true, null);
            if (!weird.HasUnknown || weird.UnknownTokens[0] != unknownToken)
            {
                notes.Add("علامة مجهولة غير مصنفة بمتن أصلي");
            }

            // With an empty context, a field must be marked as missing and recorded once in
            // EmptyFields.
            ContractMergeContext empty = new ContractMergeContext();
            empty.Header = new ContractHeader();
            empty.CurrencyDecimals = 0;
            ContractTextRender emptyRender = MergeText(
                "قيمة: {{عقد.القيمة_الحالية}} (عملة: {{عقد.العملة}})", "text", empty, true, null);
            if (!emptyRender.Body.Contains(ContractFieldCatalog.MissingPlaceholder))
            {
                notes.Add("الحقل الفارغ لا يُعلَّم حرفياً");
            }
            if (emptyRender.EmptyFields.Count != 1)
            {
                notes.Add("الحقل الفارغ لم يُربَط بتقرير الدمج بمرة واحدة");
            }

            // The spaced and the plain spelling of the same token must both be replaced, keeping
            // the text between them.
            ContractTextRender tok = MergeText("{{ عقد.رقم }} - {{عقد.رقم}} ", "text", ctx, true, null);
            if (tok.Body.Contains("{{") || !tok.Body.Contains(ctx.Header.ContractNo)
                || !tok.Body.Contains(" - "))
            {
                notes.Add("التحقق من النمط فشل للمسافات والمكررات");
            }

            // A preview of an empty field must show its labelled marker, and a print of an unknown
            // token must leave no token while still reporting it.
            ContractTextRender preview = RenderForPreview("{{عقد.رقم}}", "text", empty, null, null);
            if (preview.Body.Contains("{{")
                || !preview.Body.Contains(MissingFieldMarker(ContractMergeFieldCatalog.Describe("عقد.رقم"))))
            {
                notes.Add("الحقل الفارغ لا يُعلَّم في المعاينة");
            }

            ContractTextRender print = RenderForPrint(unknownToken, "text", ctx, null);
            if (print.Body.Contains("{{") || !print.HasUnknown)
            {
                notes.Add("علامة مجهولة تبقى في نص الطباعة");
            }

            // Hash checks: the same input gives the same hash, a changed input gives a different
            // one, the length is 64, and the short code has eight characters.
            string h1 = ComputeHash(sec.Body);
            string h2 = ComputeHash(sec.Body);
            string h3 = ComputeHash(sec.Body + "!");
            if (h1 != h2) { notes.Add("البصمة غير حتمية"); }
            if (h1 == h3) { notes.Add("البصمة لا تتغير مع النص"); }
            if (h1.Length != 64) { notes.Add("طول البصمة غير صحيح"); }
            if (ShortCode(h1).Length != 8) { notes.Add("الختم المعروض لا يساوي 8 حروف"); }

            // VerifyFrozen must accept the matching body and reject it once text is appended.
            ContractTextVersion ver = new ContractTextVersion
            {
                TextID = 1,
                RenderedBody = sec.Body,
                BodyHash = h1
            };
            string message;
            if (!VerifyFrozen(ver, out message)) { notes.Add("التحقق لم يقبل نصاً مطابقاً"); }
            ver.RenderedBody = sec.Body + "تعديل";
            if (VerifyFrozen(ver, out message)) { notes.Add("التحقق لم يرفض نصاً معدَّلاً"); }

            // StableRtf must drop both editor groups and keep the RTF header, and it must leave
            // RTF without those groups unchanged.
            string cleaned = StableRtf(@"{\rtf1 {\small\i {{{{MELROLIA_DOCLIST? ... }}MELROLIA_LISTOVR?_MELROLIA ... }}MELROLIA_LISTOVR?_MELROLIA }}");
            if (cleaned.IndexOf("MELROLIA_DOCLIST", StringComparison.Ordinal) >= 0)
            {
                notes.Add("جداول الخصائص اللاحقة للخطأ لم تُحذف");
            }
            if (cleaned.IndexOf("MELROLIA_LISTOVR", StringComparison.Ordinal) >= 0)
            {
                notes.Add("جدول تجاوزات الترقيم اللاحق للخطأ لم يُحذف");
            }
            if (cleaned.IndexOf(@"\rtf1", StringComparison.Ordinal) < 0)
            {
                notes.Add("RTF المنظَّف فقد ترويسته");
            }
            if (StableRtf(@"{\rtf1 نص}") != @"{\rtf1 نص}")
            {
                notes.Add("RTF سليم لا يبقى كما هو");
            }
            return notes;
        }

        /// <summary>
        /// Keep leaves unresolved tokens in the text. Print replaces unknown and empty fields with
        /// nothing or the blank mark. Preview replaces them with coloured "[[label]]" markers.
        /// </summary>
        private enum RenderMode
        {
            Keep = 0,
            Print = 1,
            Preview = 2
        }
    }
}
