using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Builders;
using RalveDor.Models;
using App;
using Localization2;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// حزمة مالية مدمجة: صفحة غلاف + مؤشر محتويات ديناميكي
    /// ثم القوائم والإيضاحات التشغيلية والهيئات الإضافية في ملف واحد موحّد (PDF أو Word).
    /// </summary>
    public sealed class FinancialPackageService
    {
        // Set on this thread while the package is being built.
        [ThreadStatic]
        private static bool _inPackageBuildScope;

        /// <summary>
        /// Normalised template of the build running on this thread.
        /// ResolveDisclosureNotesVisibility prefers it over loading saved settings. It is null
        /// outside a build because ExportCore clears it in its finally block.
        /// </summary>
        [ThreadStatic]
        private static FinancialPackageTemplateSettings _activePackageTemplate;

        /// <summary>
        /// Per-build override for showing disclosure notes, copied from the options. A null value
        /// means no override, so the template decides instead. Being thread-static, a build on
        /// another thread does not see or change it.
        /// </summary>
        [ThreadStatic]
        private static bool? _activeShowDisclosureNotesOverride;

        /// <summary>
        /// Writes the package to o.OutputPath in the chosen format. Passing no master puts
        /// ExportCore in file mode, so it needs an output path and writes files instead of keeping
        /// a preview report. Errors come back in the result's Error text rather than as exceptions.
        /// </summary>
        public FinancialPackageResult Export(
            FinancialPackageOptions o,
            Action<string> progress = null,
            FinancialPackageFormat format = FinancialPackageFormat.Pdf)
        {
            return ExportCore(o, progress, format, null);
        }

        /// <summary>
        /// Builds the package and keeps the merged report open for in-memory preview.
        /// The caller owns the returned aggregate and must dispose it.
        /// </summary>
        public FinancialPackageMasterReport BuildMasterReport(FinancialPackageOptions o, Action<string> progress = null)
        {
            var master = new FinancialPackageMasterReport();
            master.Result = ExportCore(o, progress, FinancialPackageFormat.Pdf, master);
            // Preview fails in two ways: ExportCore reported failure, or it reported success
            // without setting a master report. In the second case the result is switched to
            // failure with a preview error message, so a caller never receives a successful
            // aggregate with nothing to show.
            if (!master.Result.Success || master.Master == null)
            {
                // The aggregate is disposed here but still returned so the caller can read
                // Result.Error. Its Master must not be used after this point.
                master.Dispose();
                if (master.Result.Success)
                {
                    master.Result.Success = false;
                    master.Result.Error = "تعذّر إنشاء المعاينة.";
                }
            }

            return master;
        }

        /// <summary>
        /// True only while ExportCore runs on the calling thread, from just before the first report
        /// is built until its finally block. Because the backing field is thread-static, a build on
        /// another thread never makes this true.
        /// </summary>
        public static bool IsInPackageBuildScope
        {
            get { return _inPackageBuildScope; }
        }

        /// <summary>
        /// Decides in three steps. Inside a build an explicit override wins. Otherwise the build's
        /// template is used, or the saved template outside a build. If no template can be loaded,
        /// notes show only for non-official output. Example: outside a build with Load returning
        /// null and isOfficial true, the result is false.
        /// </summary>
        internal static bool ResolveDisclosureNotesVisibility(bool isOfficial)
        {
            if (_inPackageBuildScope && _activeShowDisclosureNotesOverride.HasValue)
                return _activeShowDisclosureNotesOverride.Value;

            var template = _inPackageBuildScope && _activePackageTemplate != null
                ? _activePackageTemplate
                : FinancialPackageTemplateSettings.Load();
            if (template == null)
                return !isOfficial;
            return template.ShouldShowDisclosureNotes(isOfficial);
        }

        /// <summary>
        /// Thin pass-through to FinancialReportHelper.BuildReportTitle; both arguments are
        /// forwarded unchanged, with the standalone-statements wording as the default scope prefix.
        /// </summary>
        public static string BuildIas151RoundingSubtitle(string currencyOverride = null, string scopePrefix = "قوائم مالية منفردة")
        {
            return FinancialReportHelper.BuildReportTitle(currencyOverride, scopePrefix);
        }

        /// <summary>Hidden title of the official cash-flow statement, named by CashFlowStatementReportBuilder.cs: returns its own name.</summary>
        public static string BuildCashFlowTitle() => nameof(BuildCashFlowTitle);

        /// <summary>
        /// Forwards the current thread's build flag so the helper can treat a statement being built
        /// for the package differently from one printed on its own.
        /// </summary>
        public static void ApplyOfficialStatementChrome(XtraReport report, string statementTag, FinancialPackageTemplateSettings template = null)
        {
            FinancialReportHelper.ApplyPackageTemplate(report, statementTag, template, _inPackageBuildScope);
        }

        /// <summary>
        /// Adds footer signatures to a statement printed on its own. It returns at once inside a
        /// package build, because ExportCore applies ApplySignatureFooter to every merged report
        /// itself, and doing it here as well would be redundant.
        /// </summary>
        public static void ApplyAnalyticalStandaloneSignaturesIfEnabled(XtraReport report, string statementTag, FinancialPackageTemplateSettings template = null)
        {
            if (report == null || _inPackageBuildScope)
                return;

            // A tag is filled in only when the report has none, because ApplySignatureFooter
            // chooses its skip and enable rules by the report's tag.
            if (string.IsNullOrWhiteSpace(Convert.ToString(report.Tag)) && !string.IsNullOrWhiteSpace(statementTag))
                report.Tag = statementTag;

            var tpl = FinancialPackageTemplateSettings.Normalize(template ?? FinancialPackageTemplateSettings.Load());
            // The template's per-statement switch gates this path. ApplySignatureFooter is then
            // called in standalone mode, which falls back to all visible slots when none is marked
            // for the report footer.
            if (!tpl.ApplySignaturesToIndividualStatements)
                return;

            ApplySignatureFooter(report, tpl, true);
        }

    /// <summary>
    /// Single worker behind Export and BuildMasterReport. A non-null master switches it to preview
    /// mode, where no output path is needed and the merged PDF report is handed to master instead
    /// of being written. Problems are reported in the result, not thrown: bad input, a missing year
    /// and approval read errors return early with Error set. Per-part failures are collected in
    /// failedParts and turn the whole result into a failure before anything is written.
    /// </summary>
    private FinancialPackageResult ExportCore(FinancialPackageOptions o, Action<string> progress,
            FinancialPackageFormat format,
            FinancialPackageMasterReport master)
    {
        // Preview mode is chosen only by the presence of master; in that mode the PDF branch never
        // calls ExportToPdf and companion files are not written.
        bool buildMasterOnly = master != null;
        // OutputPath is set from the request up front; only the trial balance, ledger and journal
        // path replaces it, with the first companion file that exists on disk.
        var res = new FinancialPackageResult { OutputPath = o?.OutputPath };
        // Each entry has the form title, a dash separator, then the exception type name and a
        // suffix. The failure summary later strips everything after the last separator to get a
        // readable part name.
        var failedParts = new List<string>();

        // A preview needs only a valid fiscal year, while a file export also needs a non-blank
        // output path. Example: FiscalYearID 0 fails in both modes, and a blank path fails only
        // when master is null.
        if (o == null || o.FiscalYearID <= 0 || (!buildMasterOnly && string.IsNullOrWhiteSpace(o.OutputPath)))
        {
            res.Error = buildMasterOnly ? "لا توجد عناصر مختارة لإنشاء المعاينة." : "لا توجد عناصر مختارة أو سنة مالية صحيحة.";
            return res;
        }

        // بيانات السنة المالية
        string fyName; DateTime fyStart; DateTime fyEnd; bool fyClosed;
        // The fiscal year row is read once here; its name, dates and closed flag feed titles, the
        // cover, attachment names, authorisation checks and every report builder below.
        try
        {
            using (var cdb = new DatabaseAccess())
            {
                var dt = new DataTable();
                cdb.GetData(
                    "SELECT [Name], [StartDate], [EndDate], [IsClosed] FROM [AccFiscalYear] WHERE [FiscalYearID] = @p",
                    new[] { new MySqlParameter("@p", MySqlDbType.Int32) { Value = o.FiscalYearID } }, dt);
                // An unknown year id stops the build before any report is created or any scope
                // flag is set.
                if (dt.Rows.Count == 0) { res.Error = "السنة المالية غير موجودة."; return res; }
                var r = dt.Rows[0];
                fyName = Convert.ToString(r["Name"]) ?? "";
                // Date strips the time part so later as-of dates and formatted cover and subtitle
                // dates use whole days.
                fyStart = Convert.ToDateTime(r["StartDate"]).Date;
                fyEnd = Convert.ToDateTime(r["EndDate"]).Date;
                fyClosed = Convert.ToBoolean(r["IsClosed"]);
            }
        }
        catch (Exception e) { LogPkg(e, "قراءة بيانات السنة المالية"); res.Error = "تعذر قراءة السنة المالية."; return res; }

        // Controls the trial balance title, whether the balance sheet is forced to interim, the
        // cover wording and whether reconciliation counts closing entries.
        bool postClosing = o.TrialBalancePostClosing;
        string blockReason = null;

        // The loaded approval record is written back into the caller's options object, so the
        // gate, cover, signature page and the caller itself all read the same record.
        try
        {
            using (var authDb = new DatabaseAccess())
                o.StatementApproval = FiscalYearStatementService.Load(authDb, o.FiscalYearID);
        }
        catch (Exception authEx)
        {
            // Failure to read the approval is fatal even for a non-official package, since several
            // later steps depend on o.StatementApproval.
            LogPkg(authEx, "التحقق من اعتماد إصدار القوائم");
            res.Error = "تعذر التحقق من اعتماد إصدار القوائم للسنة المالية.";
            return res;
        }

        // Authorisation is checked only when a statement or disclosures are requested. A package
        // of trial balance, ledger or journal alone never gets a block reason, so it is never
        // marked as not approved.
        if (o.IncludeIncomeStatement || o.IncludeBalanceSheet || o.IncludeCashFlow
                || o.IncludeEquityChanges || o.IncludeDisclosures)
        {
            blockReason = FinancialStatementOfficialGate.PackageAuthorisationBlockReason(
                o.StatementApproval, fyEnd, fyClosed);
        }

        // An official package with a block reason stops here, before any report is built. A
        // non-official one continues and its pages are later marked as not approved.
        if (blockReason != null && o.OfficialTemplate)
        {
            res.Error = UiStrings.DkH()
                + Environment.NewLine + blockReason + Environment.NewLine
                + "عطّل وضع الرسمية لإنشاء حزمة داخلية غير معتمدة بعلامة مائية واضحة.";
            return res;
        }

        // The template is normalised once. The request's own settings win over the saved ones, and
        // this one object is used for the scope field, headers, footers, the cover and the
        // signature page.
        FinancialPackageTemplateSettings template = FinancialPackageTemplateSettings.Normalize(
            o.TemplateSettings ?? FinancialPackageTemplateSettings.Load());

        var reports = new List<XtraReport>();
        var disposables = new List<IDisposable>();
        // The three companion reports are kept outside reports because they are exported as
        // separate files rather than merged into the package. The finally block disposes them
        // separately.
        XtraReport trialBalanceReport = null;
        string tbAttachmentTitle = null;
        XtraReport generalLedgerReport = null;
        string glAttachmentTitle = null;
        XtraReport generalJournalReport = null;
        string gjAttachmentTitle = null;

        try
        {
            // The scope flags are set before any report is built so that builders called from here
            // see the package template and override. The finally block resets all three, including
            // on early returns from inside this try.
            _inPackageBuildScope = true;
            _activePackageTemplate = template;
            _activeShowDisclosureNotesOverride = o.ShowDisclosureNotesOverride;

            // الإيضاحات التشغيلية: جمع البيانات أولاً لمعرفة أرقام الإيضاحات الفعلية ثم إنشاء الصفحات.
            var discData = new List<(DisclosureDefinition Def, DataTable Dt, DateTime? Prev,
                FinancialPackagePart Part, string FailedEntry)>();
            // These stay null when disclosures are off. The balance sheet and income statement
            // builders receive them as they are. When disclosures are on, a set is passed even if
            // empty, listing the schedule numbers that actually have data.
            HashSet<int> activeScheduleNumbers = null;
            DisclosureNumberingMap numberingMap = null;
            List<string> activeOrder = null;
            if (o.IncludeDisclosures)
            {
                activeScheduleNumbers = new HashSet<int>();
                // Holds numbers of main, non-supplementary schedules only. It is passed to
                // FromActiveNumbers together with the full set of active numbers.
                var familyAll = new HashSet<int>();
                activeOrder = new List<string>();
                var helper = new ScheduleDisclosureHelper();

                var allDefs = DisclosureCatalogHelper.GetAll();
                // Orders by schedule number, then puts main schedules before supplementary ones
                // with the same number; a null definition sorts as number 0. Example: (5,
                // supplementary), (3), (5) becomes 3, 5, then 5-supplementary. This order becomes
                // the printing order and the index order.
                allDefs.Sort((x, y) => (x?.ScheduleNumber ?? 0)
                    .CompareTo(y?.ScheduleNumber ?? 0) != 0
                    ? (x?.ScheduleNumber ?? 0).CompareTo(y?.ScheduleNumber ?? 0)
                    : ((x?.IsSupplementarySchedule ?? false) ? 1 : 0)
                    .CompareTo((y?.IsSupplementarySchedule ?? false) ? 1 : 0));

                foreach (var d in allDefs)
                {
                    if (d == null) continue;
                    // Definitions without a positive schedule number or a name are dropped
                    // silently. They produce no part entry, so they do not appear in the result's
                    // part list either.
                    if (d.ScheduleNumber <= 0 || string.IsNullOrWhiteSpace(d.Name)) continue;
                    if (!IsDisclosureIncluded(d)) continue;

                    string partTitle = d.DisplayName;
                    progress?.Invoke("إضافة الإيضاح: " + partTitle + " …");
                    try
                    {
                        // Only the current year is requested. Any comparative date comes back
                        // inside the table's extended properties, which are read below.
                        DataTable dt = helper.GetScheduleData(
                            d,
                            o.FiscalYearID,
                            previousFiscalYearId: null,
                            currentAsOfDate: fyEnd,
                            previousAsOfDate: null,
                            costCenterId: o.CostCenterID,
                            hideZeroRows: o.HideZeroDisclosureRows);

                        // Empty tables, and tables whose amounts all round to zero, become a
                        // not-included part with a no-activity note. They never get a schedule
                        // number, so they drop out of numbering, the cover index and statement
                        // references.
                        if (dt == null || dt.Rows.Count == 0 || !HasMeaningfulAmounts(dt))
                        {
                            discData.Add((d, null, null,
                                new FinancialPackagePart { Title = partTitle, Included = false, Note = "لا توجد حركة في الفترة." },
                                null));
                            continue;
                        }

                        // The previous as-of date is accepted either as a DateTime or as text that
                        // parses. DBNull, a missing key or unparsable text leaves it null. The
                        // text parse uses the current culture.
                        DateTime? prevAsOf = null;
                        object prevProperty = dt.ExtendedProperties.ContainsKey("DisclosurePreviousAsOfDate")
                            ? dt.ExtendedProperties["DisclosurePreviousAsOfDate"]
                            : null;
                        if (prevProperty is DateTime)
                        {
                            DateTime resolvedPreviousAsOf = (DateTime)prevProperty;
                            prevAsOf = resolvedPreviousAsOf.Date;
                        }
                        else if (prevProperty != null
                                 && prevProperty != DBNull.Value
                                 && DateTime.TryParse(Convert.ToString(prevProperty), out var parsedPrevAsOf))
                        {
                            prevAsOf = parsedPrevAsOf.Date;
                        }

                        // Only data-bearing schedules are recorded. Supplementary schedules join
                        // the active set but not familyAll.
                        activeScheduleNumbers.Add(d.ScheduleNumber);
                        if (!d.IsSupplementarySchedule) familyAll.Add(d.ScheduleNumber);
                        activeOrder.Add(partTitle);
                        discData.Add((d, dt, prevAsOf, null, null));
                    }
                    catch (Exception ex)
                    {
                        // A failure is stored with both a part and a FailedEntry so the later
                        // disclosure loop reports it in catalogue order. It is not added to
                        // failedParts here, so it counts as a failed part only once.
                        discData.Add((d, null, null,
                            new FinancialPackagePart { Title = partTitle, Included = false, Note = "تعذّر إنشاء التقرير." },
                            partTitle + " — " + ex.GetType().Name + UiStrings.EU()));
                    }
                }

                // An explicit option wins over the template; a null option without a template
                // means no renumbering.
                bool renumberActive = o.RenumberDisclosuresSequentially
                    ?? (template != null && template.RenumberActiveDisclosuresSequentially);

                // Built from the numbers of schedules that have data. With renumbering on, printed
                // numbers can differ from catalogue numbers; the same map is passed to the
                // statement builders so their references agree with the printed headings.
                numberingMap = DisclosureNumberingMap.FromActiveNumbers(
                    activeScheduleNumbers, renumberActive, familyAll);

                // إعادة ترقيم التعريفات عبر الخريطة بنفس ترتيب الإصدار.
                activeOrder.Clear();
                // The titles collected above are replaced, in the same order, by the display names
                // after renumbering, so the cover index matches the printed headings. Entries
                // without data keep their original definition because they never print.
                for (int _i = 0; _i < discData.Count; _i++)
                {
                    var _cur = discData[_i];
                    if (_cur.Dt != null && _cur.Def != null)
                    {
                        var adjustedDef = numberingMap.ApplyToDefinition(_cur.Def);
                        discData[_i] = (adjustedDef, _cur.Dt, _cur.Prev, _cur.Part, _cur.FailedEntry);
                        activeOrder.Add(adjustedDef.DisplayName);
                    }
                }
            }
            else
            {
                // Without disclosure pages, a numbering map is still resolved when renumbering is
                // on. It is then passed to the balance sheet and income statement builders, which
                // still get renumbered references even though no schedule pages follow.
                bool renumberActive = o.RenumberDisclosuresSequentially
                    ?? (template != null && template.RenumberActiveDisclosuresSequentially);
                if (renumberActive)
                    numberingMap = DisclosureNumberingService.ResolveForContext(
                        o.FiscalYearID, null, fyEnd, null,
                        o.CostCenterID, o.HideZeroDisclosureRows, true);
            }

            // Shared with the statement builders below and then handed to
            // RunPackageReconciliation, which checks the statements against one another.
            var collected = new FinancialStatementsSet();

            // قسم A — الميزان ودفترا الأستاذ واليومية
            if (o.IncludeTrialBalance)
            {
                string tbTitle = postClosing ? "ميزان مراجعة ما بعد الإقفال" : "ميزان مراجعة ما قبل الإقفال";
                progress?.Invoke("إضافة " + tbTitle + " …");
                // The companion file title is built before the report, so it exists even when the
                // build fails. A null report later makes the attachment export return without
                // writing.
                tbAttachmentTitle = FinancialExportFileNameBuilder.BuildCompanionAttachmentTitle(UiStrings.arI(), fyName, postClosing, o.CostCenterID, officialTemplate: o.OfficialTemplate);
                try
                {
                    trialBalanceReport = FinancialStatementPackageReports.CreateTrialBalanceReport(
                        o.FiscalYearID, fyStart, fyEnd, o.CostCenterID, postClosing, o.OfficialTemplate);
                    // The tag is what ApplySignatureFooter and IsSignatureEnabledForTag use to
                    // pick the trial balance signature switch.
                    if (trialBalanceReport != null)
                        trialBalanceReport.Tag = UiStrings.DeX();
                    // A null report counts as no activity, not as a failure, so it does not block
                    // the package.
                    res.Parts.Add(new FinancialPackagePart { Title = tbTitle, Included = trialBalanceReport != null, Note = trialBalanceReport != null ? "مع السلاسل والقيود" : "لا توجد حركة في الفترة." });
                }
                catch (Exception ex)
                {
                    // A failed companion report is added to failedParts, which later fails the
                    // whole package even though this report would not have been merged.
                    failedParts.Add(tbTitle + " — " + ex.GetType().Name + UiStrings.EU());
                    res.Parts.Add(new FinancialPackagePart { Title = tbTitle, Included = false, Note = "تعذّر إنشاء التقرير." });
                }
            }

            if (o.IncludeGeneralLedger)
            {
                string glTitle = "دفتر الأستاذ العام";
                progress?.Invoke("إضافة " + glTitle + " …");
                glAttachmentTitle = FinancialExportFileNameBuilder.BuildCompanionAttachmentTitle(UiStrings.DFo(), fyName, postClosing, o.CostCenterID, officialTemplate: o.OfficialTemplate);
                try
                {
                    generalLedgerReport = FinancialStatementPackageReports.CreateGeneralLedgerReport(
                        fyStart, fyEnd, o.CostCenterID, o.OfficialTemplate, postClosing, o.FiscalYearID);
                    if (generalLedgerReport != null)
                        generalLedgerReport.Tag = UiStrings.DkM();
                    res.Parts.Add(new FinancialPackagePart { Title = glTitle, Included = generalLedgerReport != null, Note = generalLedgerReport != null ? "تفصيل الحسابات" : "لا توجد حركة في الفترة." });
                }
                catch (Exception ex)
                {
                    failedParts.Add(glTitle + " — " + ex.GetType().Name + UiStrings.EU());
                    res.Parts.Add(new FinancialPackagePart { Title = glTitle, Included = false, Note = "تعذّر إنشاء التقرير." });
                }
            }

            if (o.IncludeGeneralJournal)
            {
                string joTitle = "دفتر اليومية العام";
                progress?.Invoke("إضافة " + joTitle + " …");
                gjAttachmentTitle = FinancialExportFileNameBuilder.BuildCompanionAttachmentTitle(UiStrings.Dfd(), fyName, postClosing, o.CostCenterID, officialTemplate: o.OfficialTemplate);
                try
                {
                    generalJournalReport = FinancialStatementPackageReports.CreateJournalReport(
                        fyStart, fyEnd, o.CostCenterID, o.OfficialTemplate, postClosing, o.FiscalYearID);
                    if (generalJournalReport != null)
                        generalJournalReport.Tag = UiStrings.Dkn();
                    res.Parts.Add(new FinancialPackagePart { Title = joTitle, Included = generalJournalReport != null, Note = generalJournalReport != null ? "تفصيل الحسابات" : "لا توجد حركة في الفترة." });
                }
                catch (Exception ex)
                {
                    failedParts.Add(joTitle + " — " + ex.GetType().Name + UiStrings.EU());
                    res.Parts.Add(new FinancialPackagePart { Title = joTitle, Included = false, Note = "تعذّر إنشاء التقرير." });
                }
            }

            // قسم B
            if (o.IncludeBalanceSheet)
            {
                // The balance sheet is interim when asked, or whenever the trial balance is
                // pre-closing. Example: BalanceSheetInterim false with postClosing false still
                // gives an interim sheet.
                bool bsInterim = o.BalanceSheetInterim || !postClosing;
                string bsTitle = BalanceSheetStatementReportBuilder.StatementTitleFor(bsInterim,
                    o.BalanceSheetSummaryLayout);
                progress?.Invoke($"إضافة {bsTitle} …");
                // BuildPart adds the report, its part entry and any failure. The summary layout
                // flag is inverted before it reaches the builder, and the disclosure numbers and
                // map come from the gathering step above.
                BuildPart(res, reports, disposables, failedParts, bsTitle,
                    () => FinancialStatementPackageReports.CreateBalanceSheetReport(o.FiscalYearID, fyEnd, o.CostCenterID, o.OfficialTemplate, bsInterim, postClosing, null, collected, activeScheduleNumbers, !o.BalanceSheetSummaryLayout, numberingMap));
            }

            if (o.IncludeIncomeStatement)
            {
                progress?.Invoke("إضافة قائمة الدخل …");
                BuildPart(res, reports, disposables, failedParts, "قائمة الدخل",
                    () => FinancialStatementPackageReports.CreateIncomeStatementReport(
                        o.FiscalYearID, fyEnd, o.CostCenterID, o.OfficialTemplate,
                        !o.IncomeStatementSummaryLayout, collected,
                        activeScheduleNumbers, numberingMap));
            }

            if (o.IncludeEquityChanges)
            {
                progress?.Invoke("إضافة قائمة التغيرات في حقوق الملكية …");
                BuildPart(res, reports, disposables, failedParts, "قائمة التغيرات في حقوق الملكية",
                    () => FinancialStatementPackageReports.CreateEquityChangesReport(
                        o.FiscalYearID, fyEnd, o.CostCenterID, o.OfficialTemplate,
                        EquityChangesComparisonService.EquityChangesLayoutMode.Detailed, collected));
            }

            if (o.IncludeCashFlow)
            {
                progress?.Invoke("إضافة قائمة التدفقات النقدية …");
                BuildPart(res, reports, disposables, failedParts, "قائمة التدفقات النقدية",
                    () => FinancialStatementPackageReports.CreateCashFlowReport(
                        o.FiscalYearID, fyStart, fyEnd, o.CostCenterID, o.OfficialTemplate, o.CashFlowIndirect, collected));
            }

            // الغلاف والمؤشر (يُبنيان من المحتوى الفعلي)
            progress?.Invoke("إعداد الغلاف والمؤشر …");
            // The index reflects what was actually built. The four statement flags are recomputed
            // from the tags of the reports in the list, so a requested statement that failed or
            // had no data is left out of the index. Trial balance and disclosure flags still
            // follow the request.
            var pkgOptsForIndex = new FinancialPackageOptions
            {
                FiscalYearID = o.FiscalYearID,
                CostCenterID = o.CostCenterID,
                OfficialTemplate = o.OfficialTemplate,
                IncludeTrialBalance = o.IncludeTrialBalance,
                TrialBalancePostClosing = o.TrialBalancePostClosing,
                IncludeBalanceSheet = reports.Any(r => Convert.ToString(r.Tag) == UiStrings.bWA()),
                BalanceSheetInterim = o.BalanceSheetInterim,
                BalanceSheetSummaryLayout = o.BalanceSheetSummaryLayout,
                IncludeIncomeStatement = reports.Any(r => Convert.ToString(r.Tag) == UiStrings.DGp()),
                IncomeStatementSummaryLayout = o.IncomeStatementSummaryLayout,
                IncludeEquityChanges = reports.Any(r => Convert.ToString(r.Tag) == UiStrings.Fs()),
                IncludeCashFlow = reports.Any(r => Convert.ToString(r.Tag) == UiStrings.bSx()),
                CashFlowIndirect = o.CashFlowIndirect,
                IncludeDisclosures = o.IncludeDisclosures,
                RenumberDisclosuresSequentially = o.RenumberDisclosuresSequentially,
                ShowDisclosureNotesOverride = o.ShowDisclosureNotesOverride,
                TemplateSettings = o.TemplateSettings,
                StatementApproval = o.StatementApproval
            };
            // activeOrder is null when disclosures are off, which selects the index variant that
            // lists no individual schedule titles.
            XtraReport coverReport = CreateCoverPage(pkgOptsForIndex, fyName, fyStart, fyEnd, fyClosed, postClosing, template, activeOrder);
            // The cover can be null when the template disables it; later steps compare against
            // coverReport, so null simply means nothing is exempt.
            if (coverReport != null)
                reports.Insert(0, coverReport);

            // Reconciliation runs only when at least one statement was requested, using the
            // figures the builders left in collected.
            if (o.IncludeBalanceSheet || o.IncludeIncomeStatement || o.IncludeEquityChanges || o.IncludeCashFlow)
            {
                progress?.Invoke("التحقق من انضمام قوائم الحزمة ...");
                res.Reconciliation = RunPackageReconciliation(o, fyStart, fyEnd, postClosing, collected);
                // A blocking mismatch aborts an official package outright. In non-official mode
                // every page except the cover is marked as not approved instead.
                if (res.Reconciliation != null && res.Reconciliation.BlocksOfficial)
                {
                    if (o.OfficialTemplate)
                    {
                        res.Error = "تعذّر إصدار حزمة القوائم الرسمية."
                            + Environment.NewLine + res.Reconciliation.OfficialBlockReason
                            + Environment.NewLine
                            + "راجع التدقيق الختامي أو اعتماد إصدار القوائم قبل إعادة المحاولة.";
                        return res;
                    }
                    foreach (var rpt in reports)
                    {
                        if (rpt != coverReport)
                            FinancialStatementOfficialGate.MarkNotApproved(rpt);
                    }
                }

                // The check page is added only in non-official packages. It is inserted right
                // after the cover, or first when there is no cover. Example: with a cover at index
                // 0 it goes to index 1, ahead of the statements.
                if (res.Reconciliation != null && !o.OfficialTemplate)
                {
                    var checkReport = BuildReconciliationCheckReport(res.Reconciliation, fyName, fyEnd);
                    if (checkReport != null)
                    {
                        checkReport.Tag = UiStrings.Dkr();
                        reports.Insert(coverReport != null && reports.Count > 0 && reports[0] == coverReport ? 1 : 0, checkReport);
                        res.Parts.Add(new FinancialPackagePart { Title = "شاشة التدقيق الختامي للحزمة", Included = true, Note = res.Reconciliation.Summary });
                    }
                }
            }

            // Pages built so far are marked when authorisation is missing. Pages added later are
            // marked in a second pass further down.
            if (blockReason != null && !o.OfficialTemplate)
            {
                foreach (var rpt in reports)
                {
                    if (rpt != coverReport)
                        FinancialStatementOfficialGate.MarkNotApproved(rpt);
                }
            }

            // Records how many reports exist at this point. The second marking pass starts from
            // this index, so no page is marked twice.
            int markedReportCount = reports.Count;

            // الإيضاحات: الصغيرة منها تُجمّع في صفحات مشتركة.
            if (o.IncludeDisclosures)
            {
                var printService = new DisclosurePrintExportService();
                var compactItems = new List<DisclosurePrintExportService.CompactDisclosureItem>();
                // Selects the disclosure page style from the official flag. The same style is used
                // both for the compactness test and for building pages.
                var discPdfTemplate = o.OfficialTemplate
                    ? DisclosurePrintExportService.DisclosurePdfTemplate.Official
                    : DisclosurePrintExportService.DisclosurePdfTemplate.Analytical;

                // Local action that turns queued small disclosures into shared pages. It is called
                // before each full-size disclosure and once after the loop, so printed order still
                // follows catalogue order.
                var flushCompactDisclosures = new Action(() =>
                {
                    if (compactItems.Count == 0)
                        return;

                    // The queue is copied and cleared before building, so an exception cannot
                    // leave items queued for a second attempt.
                    var batch = new List<DisclosurePrintExportService.CompactDisclosureItem>(compactItems);
                    compactItems.Clear();
                    // Vertical space is reserved on compact pages: 36 when a header will be added,
                    // and 106 when footer signatures apply to disclosures with at least one
                    // visible footer slot. Example: header on and signatures off gives 36 and 0.
                    bool compactHasHeaderReserve = template != null
                        && template.HeaderEnabled;
                    bool compactHasSignatureReserve = template != null
                        && template.ReportSignaturesEnabled
                        && template.ReportSignaturesOnDisclosures
                        && (template.Signatures ?? new List<FinancialPackageSignatureSlot>()).Any(sig => sig != null && sig.Visible && sig.IsEnabled && sig.ShowInReportFooter && !string.IsNullOrWhiteSpace(sig.Role));
                    float headerReserve = compactHasHeaderReserve ? 36f : 0f;
                    float signatureReserve = compactHasSignatureReserve ? 106f : 0f;
                    try
                    {
                        var compactReports = printService.CreateCompactPageReports(
                            batch,
                            discPdfTemplate,
                            report =>
                            {
                                ApplyReportHeader(report, template);
                                ApplySignatureFooter(report, template, false);
                            },
                            signatureReserve,
                            headerReserve);

                        // The print service can return no pages; the batch is then recorded as one
                        // not-included part.
                        if (compactReports.Count == 0)
                        {
                            res.Parts.Add(new FinancialPackagePart { Title = "الإيضاحات (مضغوطة)", Included = false, Note = "لا توجد حركة في الفترة." });
                            return;
                        }

                        foreach (var compactReport in compactReports)
                        {
                            // Untagged compact pages get the disclosure tag, which selects the
                            // disclosure signature switch and bottom-aligned footers.
                            if (string.IsNullOrWhiteSpace(Convert.ToString(compactReport.Tag)))
                                compactReport.Tag = UiStrings.DmA();

                            reports.Add(compactReport);
                        }

                        // A single item uses its own name; otherwise the title counts items and
                        // pages. Example: 5 items on 2 pages gives a title with 5 and 2.
                        string summaryTitle = batch.Count == 1
                            ? batch[0].Definition?.DisplayName ?? "إيضاحات الميزانية"
                            : string.Format("إيضاحات ميزانية ({0} إيضاحات في {1} صفحة)", batch.Count, compactReports.Count);

                        res.Parts.Add(new FinancialPackagePart { Title = summaryTitle, Included = true, Note = string.Empty });
                    }
                    catch (Exception ex)
                    {
                        failedParts.Add(UiStrings.lIM() + ex.GetType().Name + UiStrings.EU());
                        res.Parts.Add(new FinancialPackagePart { Title = "الإيضاحات (مضغوطة)", Included = false, Note = "تعذّر إنشاء التقرير." });
                    }
                });

                // Each entry is one of three kinds: a failure to report, a no-activity part to
                // record, or data to print as a compact item or a full page.
                foreach (var disclosureEntry in discData)
                {
                    if (disclosureEntry.FailedEntry != null)
                    {
                        failedParts.Add(disclosureEntry.FailedEntry);
                        res.Parts.Add(disclosureEntry.Part);
                        continue;
                    }
                    if (disclosureEntry.Part != null)
                    {
                        res.Parts.Add(disclosureEntry.Part);
                        continue;
                    }

                    var definition = disclosureEntry.Def;
                    var dt = disclosureEntry.Dt;
                    var prevAsOf = disclosureEntry.Prev;
                    string partTitle = definition.DisplayName;

                    progress?.Invoke("إضافة " + partTitle + " …");
                    try
                    {
                        // Compaction needs both the request option and the print service's
                        // judgement that the schedule fits a shared page. Fitting items are queued
                        // and skipped here.
                        if (o.CompactSmallDisclosures
                            && printService.CanCompactSmallDisclosure(definition, dt, discPdfTemplate, o.HideZeroDisclosureColumns))
                        {
                            compactItems.Add(new DisclosurePrintExportService.CompactDisclosureItem
                            {
                                Definition = definition,
                                Source = dt,
                                CurrentAsOfDate = fyEnd,
                                PreviousAsOfDate = prevAsOf,
                                HideZeroColumns = o.HideZeroDisclosureColumns
                            });
                            continue;
                        }

                        // Queued small items are flushed before a full-size page, so they print
                        // ahead of it in catalogue order.
                        flushCompactDisclosures();

                        BuildPart(res, reports, disposables, failedParts, partTitle,
                            () => printService.CreateReport(definition, dt, fyEnd, prevAsOf,
                                discPdfTemplate,
                                hideZeroColumns: o.HideZeroDisclosureColumns));
                    }
                    catch (Exception ex)
                    {
                        failedParts.Add(partTitle + " — " + ex.GetType().Name + UiStrings.EU());
                        res.Parts.Add(new FinancialPackagePart { Title = partTitle, Included = false, Note = "تعذّر إنشاء التقرير." });
                    }
                }

                // Prints whatever is still queued after the last entry.
                flushCompactDisclosures();
            }

            // قسم C — مخرجات ملحقة
            bool hasPackageContent = reports.Any(r => coverReport == null || r != coverReport);
            // Tracks whether any companion report exists, since these are not in reports.
            bool hasStandaloneOutputs = trialBalanceReport != null || generalLedgerReport != null || generalJournalReport != null;
            // Runs when reports is empty, or holds only the cover. With only companion reports the
            // build still succeeds, as a merged preview or as separate files; with nothing at all
            // it fails.
            if (!hasPackageContent)
            {
                if (hasStandaloneOutputs)
                {
                    if (buildMasterOnly)
                    {
                        var standaloneReports = new List<XtraReport>();
                        if (trialBalanceReport != null)
                            standaloneReports.Add(trialBalanceReport);
                        if (generalLedgerReport != null)
                            standaloneReports.Add(generalLedgerReport);
                        if (generalJournalReport != null)
                            standaloneReports.Add(generalJournalReport);

                        // Two or more companion reports are merged into the first one. Every
                        // source is then recorded as owned by the preview, so the finally block
                        // keeps them alive. A single report becomes the master itself.
                        if (standaloneReports.Count > 1)
                        {
                            master.Master = MergeReports(standaloneReports);
                            foreach (var standaloneReport in standaloneReports)
                                master.OwnedResources.Add(standaloneReport);
                        }
                        else
                        {
                            master.Master = standaloneReports.FirstOrDefault();
                        }

                        res.Success = true;
                        progress?.Invoke(UiStrings.Dks());
                        return res;
                    }

                    // Each export returns null when its report is missing, so the list can hold
                    // nulls.
                    var standaloneFiles = new List<string>
                    {
                        ExportStandaloneOutputAttachment(trialBalanceReport, o.OutputPath, tbAttachmentTitle, format, progress),
                        ExportGeneralLedgerAttachment(generalLedgerReport, o.OutputPath, glAttachmentTitle, format, progress),
                        ExportGeneralJournalAttachment(generalJournalReport, o.OutputPath, gjAttachmentTitle, format, progress)
                    };

                    // The first companion file that exists on disk becomes the reported output
                    // path, because no package file is written in this branch.
                    string primaryOut = standaloneFiles.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f));
                    if (!string.IsNullOrWhiteSpace(primaryOut))
                        res.OutputPath = primaryOut;

                    res.Success = true;
                    progress?.Invoke("تم إنشاء مخرجات الميزان ودفترَي الأستاذ واليومية.");
                    return res;
                }

                res.Error = "تعذر إنشاء حزمة قوائم مالية: لم يتم إضافة أي قائمة مالية إلى الحزمة.";
                return res;
            }

            progress?.Invoke("التحقق من مكونات الحزمة قبل إنشاء الملفات ...");
            // The signature page goes through BuildPart, so a failure there is recorded like any
            // other part. It returns null when the template disables signatures.
            BuildPart(res, reports, disposables, failedParts, UiStrings.Dku(),
                () => CreateSignaturePage(fyName, fyEnd, template, o.StatementApproval, fyClosed));

            // Disclosure and signature pages added after the marking above carry the same mark.
            if (!o.OfficialTemplate && (blockReason != null || (res.Reconciliation != null && res.Reconciliation.BlocksOfficial)))
            {
                // Only pages added after the first marking pass are covered, skipping the cover.
                for (int mi = markedReportCount; mi < reports.Count; mi++)
                {
                    if (reports[mi] != coverReport)
                        FinancialStatementOfficialGate.MarkNotApproved(reports[mi]);
                }
            }

            // Any recorded failure fails the whole package before headers are applied or any file
            // is written.
            if (failedParts.Count > 0)
            {
                var failedDisplay = new List<string>();
                foreach (var f in failedParts)
                {
                    var part = f ?? string.Empty;
                    // The text after the last separator is cut off and duplicates are dropped.
                    // Example: two entries for the same title with different exception types give
                    // one display name.
                    int exIdx = part.LastIndexOf(" — ", StringComparison.Ordinal);
                    if (exIdx > 0)
                        part = part.Substring(0, exIdx);
                    part = part.Trim();
                    if (part.Length > 0 && !failedDisplay.Contains(part))
                        failedDisplay.Add(part);
                }

                res.Success = false;
                res.Error = "تعذر إنشاء حزمة قوائم مالية مكتملة. فشل التحقق من " + failedDisplay.Count.ToString(CultureInfo.InvariantCulture) +
                            " مكوّنات: " + string.Join("، ", failedDisplay) + "." + Environment.NewLine +
                            "لا يوجد ملف Word صالح: يجب أن تشمل الحزمة رأس البيانات والقوائم الأربع والإيضاحات ونموذج التوقيع دون انحراف؛ "
                            + "أصلح المكوّن المحدد ثم أعد الإنشاء.";
                return res;
            }

            // رأس الشركة وصف التوقيعات في كل تقرير
            foreach (var report in reports)
            {
                // Both helpers check guards first: ApplyReportHeader skips the cover and reports
                // that already carry its label, and ApplySignatureFooter skips several tags and
                // existing signature bands. Compact disclosure pages therefore do not get a second
                // header or footer.
                ApplyReportHeader(report, template);
                ApplySignatureFooter(report, template, false);
            }
            // The trial balance is outside reports, so it receives header and footer here before
            // its own export.
            if (trialBalanceReport != null)
            {
                ApplyReportHeader(trialBalanceReport, template);
                ApplySignatureFooter(trialBalanceReport, template, false);
            }

            if (format == FinancialPackageFormat.Word)
            {
                // In Word output, non-approved pages also get a red banner in the page header. The
                // reason text depends on whether the authorisation gate or the reconciliation
                // caused the block.
                if (!o.OfficialTemplate && (blockReason != null || (res.Reconciliation != null && res.Reconciliation.BlocksOfficial)))
                {
                    string reason = blockReason != null ? UiStrings.DkX() : "عدم التطابق الحسابي المسجل في الفحص الختامي.";
                    foreach (var rpt in reports)
                    {
                        if (rpt != coverReport)
                            AddNotApprovedBanner(rpt, reason);
                    }
                }

                progress?.Invoke("تصدير حزمة الملف المالي ...");
                // The merged report is exported page by page and then passed to the orientation
                // repair. The companion files follow in the same format.
                ExportDocxAndFixPages(MergeReports(reports), o.OutputPath);
                ExportStandaloneOutputAttachment(trialBalanceReport, o.OutputPath, tbAttachmentTitle, format, progress);
                ExportGeneralLedgerAttachment(generalLedgerReport, o.OutputPath, glAttachmentTitle, format, progress);
                ExportGeneralJournalAttachment(generalJournalReport, o.OutputPath, gjAttachmentTitle, format, progress);
            }
            else
            {
                progress?.Invoke("تصدير حزمة الملف المالي ...");
                XtraReport pkgmerged = MergeReports(reports);
                // A preview returns the merged report before any file is written, so companion
                // files are not exported in this mode.
                if (buildMasterOnly)
                {
                    master.Master = pkgmerged;
                    res.Success = true;
                    progress?.Invoke("اكتمل إنشاء الحزمة المالية.");
                    return res;
                }
                pkgmerged.ExportToPdf(o.OutputPath, null);
                ExportStandaloneOutputAttachment(trialBalanceReport, o.OutputPath, tbAttachmentTitle, format, progress);
                ExportGeneralLedgerAttachment(generalLedgerReport, o.OutputPath, glAttachmentTitle, format, progress);
                ExportGeneralJournalAttachment(generalJournalReport, o.OutputPath, gjAttachmentTitle, format, progress);
            }

            res.Success = true;
            progress?.Invoke("اكتمل إنشاء الحزمة المالية.");
            return res;
        }
        catch (Exception ex)
        {
            // Anything not caught by a part step ends here. The details go to the error log and
            // the result carries a generic message.
            LogPkg(ex, "تصدير الحزمة المالية");
            res.Error = "تعذر إنشاء الحزمة المالية. راجع سجل الأخطاء ثم حاول مرة أخرى.";
            return res;
        }
        finally
        {
            // The scope flags are cleared first so that no later build on this thread sees this
            // build's template.
            _inPackageBuildScope = false;
            _activePackageTemplate = null;
            _activeShowDisclosureNotesOverride = null;

            // Part failures are logged as one entry even when the build failed early or was only
            // partly built.
            if (failedParts.Count > 0)
                MelroliaErrorHandling.LogError(
                    "فشل إنشاء " + failedParts.Count.ToString() + " جزء/أجزاء من الحزمة المالية عند التصدير: " + string.Join("، ", failedParts),
                    MelroliaErrorCategory.Printing,
                    "FinancialPackageService.ExportCore",
                    null,
                    UiStrings.DLB(),
                    UiStrings.DLb());

            // The preview keeps the merged report and every report it borrowed;
            // only resources outside that graph are disposed here.
            var ownedMaster = buildMasterOnly && res.Success && master.Master != null ? master.OwnedResources : null;
            // In a PDF preview, the master is the first merged report, whose document now holds
            // pages of all the others. Every report and disposable is then moved to OwnedResources
            // instead of being disposed. When the master came from companion reports, this set is
            // null and reports are disposed normally.
            var ownedSet = ownedMaster != null && reports.Contains(master.Master) ? ownedMaster : null;
            foreach (var report in reports)
                DisposeResource(report, ownedSet);
            foreach (var disposable in disposables)
                DisposeResource(disposable, ownedSet);
            // Companion reports are handled through the other overload, which keeps any that the
            // preview already owns or uses as its master.
            DisposeResource(trialBalanceReport, reports, master, ownedMaster);
            DisposeResource(generalLedgerReport, reports, master, ownedMaster);
            DisposeResource(generalJournalReport, reports, master, ownedMaster);
        }
        }

        /// <summary>
        /// Merges by appending pages: the first report becomes the container and receives the pages
        /// of every later one. Each report gets a document first if it has none. The caller must
        /// pass a non-empty list, and the returned report is the same object as reports[0].
        /// </summary>
        internal static XtraReport MergeReports(IList<XtraReport> reports)
        {
            XtraReport main = null;
            foreach (var report in reports)
            {
                // Prepares signature overflow pages before the document is created, so the pages
                // that get appended already reflect the cleanup.
                SignatureOverflowPageCleaner.PrepareIfNeeded(report);
                if (report.Pages.Count == 0) report.CreateDocument();
                if (main == null) { main = report; continue; }

                // Only reports whose watermark text equals the fixed draft text get it copied onto
                // each page. This keeps the draft mark on those pages after they move into the
                // first report's document.
                if (string.Equals(report.Watermark?.Text, "مسودة غير معتمدة - للاستخدام الداخلي فقط", StringComparison.Ordinal))
                {
                    foreach (Page page in report.Pages)
                        page.AssignWatermark(report.Watermark);
                }
                main.Pages.AddRange(report.Pages);
            }

            // Page numbers then run across the whole merged document instead of restarting for
            // each source report.
            main.PrintingSystem.ContinuousPageNumbering = true;
            return main;
        }

        /// <summary>
        /// Either hands the resource to the preview's owned list, which keeps it alive for the
        /// caller to dispose later, or disposes it at once with errors ignored.
        /// </summary>
        private static void DisposeResource(IDisposable resource, List<IDisposable> ownedSet)
        {
            if (resource == null)
                return;

            if (ownedSet != null)
                ownedSet.Add(resource);
            else
                DisposeQuietly(resource);
        }

        private static void DisposeResource(XtraReport report, List<XtraReport> retainedSources,
            FinancialPackageMasterReport master, List<IDisposable> ownedSet)
        {
            // Reports already in `reports` are handled by the loop over that list. Only the master
            // of a preview and reports the preview already owns are kept; any other report is disposed.
            if (report == null || retainedSources.Contains(report) || (ownedSet != null && ownedSet.Contains(report)))
                return;

            // A report that is the preview master itself is moved to the owned list. Any other
            // report is disposed. Example: a preview of one trial balance makes it the master; it
            // is not in reports or OwnedResources yet, so it is added there.
            DisposeResource(report, ownedSet != null && report == master.Master ? ownedSet : null);
        }

        /// <summary>
        /// Writes one companion report beside the package file, named from the sanitised title with
        /// an extension that matches the format. Example: package path C:\out\pkg.pdf and title X
        /// give C:\out\X.pdf. It returns the path, or null when there is no report or no package
        /// path.
        /// </summary>
        private static string ExportStandaloneOutputAttachment(XtraReport report, string packageOutputPath, string fileTitle,
            FinancialPackageFormat format, Action<string> progress)
        {
            if (report == null || string.IsNullOrWhiteSpace(packageOutputPath))
                return null;

            string directory = Path.GetDirectoryName(packageOutputPath);
            // A bare file name has no directory part, so the process's current directory is used
            // instead.
            if (string.IsNullOrWhiteSpace(directory))
                directory = Environment.CurrentDirectory;

            string safeTitle = SanitizeFileName(string.IsNullOrWhiteSpace(fileTitle) ? "المرفق" : fileTitle);
            string ext = format == FinancialPackageFormat.Word ? ".docx" : ".pdf";
            string filePath = Path.Combine(directory, safeTitle + ext);

            progress?.Invoke("تصدير المرفق المنفصل ...");

            // Signature overflow cleanup runs here for both formats; the Word path runs it once
            // more inside PrepareAndExportDocx.
            SignatureOverflowPageCleaner.PrepareIfNeeded(report);

            if (format == FinancialPackageFormat.Word)
                PrepareAndExportDocx(report, filePath);
            else
                report.ExportToPdf(filePath, null);

            return filePath;
        }

        /// <summary>
        /// Same steps as the trial balance attachment but with its own fallback title and progress
        /// text; it does not run the overflow cleanup itself before the PDF export.
        /// </summary>
        private static string ExportGeneralLedgerAttachment(XtraReport report, string packageOutputPath, string fileTitle,
            FinancialPackageFormat format, Action<string> progress)
        {
            if (report == null || string.IsNullOrWhiteSpace(packageOutputPath))
                return null;

            string directory = Path.GetDirectoryName(packageOutputPath);
            if (string.IsNullOrWhiteSpace(directory))
                directory = Environment.CurrentDirectory;

            string safeTitle = SanitizeFileName(string.IsNullOrWhiteSpace(fileTitle) ? UiStrings.DLd() : fileTitle);
            string ext = format == FinancialPackageFormat.Word ? ".docx" : ".pdf";
            string filePath = Path.Combine(directory, safeTitle + ext);

            progress?.Invoke(UiStrings.DLE());
            if (format == FinancialPackageFormat.Word)
                PrepareAndExportDocx(report, filePath);
            else
                report.ExportToPdf(filePath, null);
            return filePath;
        }

        /// <summary>
        /// Journal counterpart of the ledger attachment, with the same path rules and its own
        /// fallback title and progress text.
        /// </summary>
        private static string ExportGeneralJournalAttachment(XtraReport report, string packageOutputPath, string fileTitle,
            FinancialPackageFormat format, Action<string> progress)
        {
            if (report == null || string.IsNullOrWhiteSpace(packageOutputPath))
                return null;

            string directory = Path.GetDirectoryName(packageOutputPath);
            if (string.IsNullOrWhiteSpace(directory))
                directory = Environment.CurrentDirectory;

            string safeTitle = SanitizeFileName(string.IsNullOrWhiteSpace(fileTitle) ? UiStrings.DLe() : fileTitle);
            string ext = format == FinancialPackageFormat.Word ? ".docx" : ".pdf";
            string filePath = Path.Combine(directory, safeTitle + ext);

            progress?.Invoke(UiStrings.DLF());
            if (format == FinancialPackageFormat.Word)
                PrepareAndExportDocx(report, filePath);
            else
                report.ExportToPdf(filePath, null);
            return filePath;
        }

        /// <summary>
        /// Replaces every character that the platform forbids in file names with an underscore,
        /// then trims. Example on Windows: A/B: C becomes A_B_ C. A null name falls back to
        /// UiStrings.EmptyValueText().
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            string result = name ?? UiStrings.EmptyValueText();
            foreach (char invalid in Path.GetInvalidFileNameChars())
                result = result.Replace(invalid, '_');
            return result.Trim();
        }

        /// <summary>
        /// Decides whether a disclosure table is worth printing. A true flag in the extended
        /// properties forces yes. Otherwise supplementary blocks with amounts count, then numeric
        /// amount columns are checked, and only when there are no numeric amount columns are text
        /// columns parsed. The zero threshold is 0.005, so 0.004 counts as zero and 0.01 does not.
        /// </summary>
        internal static bool HasMeaningfulAmounts(DataTable table)
        {
            if (table == null || table.Rows.Count == 0)
                return false;

            if (table.ExtendedProperties.ContainsKey(UiStrings.DLi())
                && Convert.ToBoolean(table.ExtendedProperties[UiStrings.DLi()], CultureInfo.InvariantCulture))
                return true;

            if (DisclosureSupplementaryBlocks.HasAmounts(table))
                return true;

            bool hasAmountColumn = false;
            foreach (DataColumn column in table.Columns)
            {
                // Only decimal, double and float columns count as numeric; integer columns are
                // skipped.
                if (column.DataType != typeof(decimal) && column.DataType != typeof(double) && column.DataType != typeof(float))
                    continue;

                string name = (column.ColumnName ?? UiStrings.EmptyValueText()).Trim().ToLowerInvariant();
                // Columns whose lowered names match these exact names, suffix or fragment are
                // skipped and never count as amounts.
                if (name == UiStrings.DLJ() || name == UiStrings.DLj() || name == UiStrings.DLK() || name == UiStrings.DLk()
                    || name.EndsWith(UiStrings.cLH(), StringComparison.Ordinal) || name.Contains(UiStrings.cLg()))
                    continue;

                hasAmountColumn = true;
                foreach (DataRow row in table.Rows)
                {
                    if (row[column] != DBNull.Value && Math.Abs(Convert.ToDecimal(row[column])) > 0.005m)
                        return true;
                }
            }

            // If any numeric amount column existed and none passed the threshold, the table is
            // empty of amounts; text columns are not consulted.
            if (hasAmountColumn)
                return false;

            foreach (DataColumn column in table.Columns)
            {
                if (column.DataType != typeof(string))
                    continue;

                string name = (column.ColumnName ?? UiStrings.EmptyValueText()).ToLowerInvariant();
                // Only text columns whose lowered names contain one of these fragments are parsed.
                if (!(name.Contains(UiStrings.bvy()) || name.Contains(UiStrings.bvz()) || name.Contains(UiStrings.bWA())
                    || name.Contains(UiStrings.cLJ()) || name.Contains(UiStrings.cLj()) || name.Contains(UiStrings.cLK())
                    || name.Contains(UiStrings.bOv())))
                    continue;

                foreach (DataRow row in table.Rows)
                {
                    string text = Convert.ToString(row[column]);
                    // Blank cells and the empty marker are ignored. A separator string is removed
                    // before parsing, and decimal.TryParse uses the current culture.
                    if (!string.IsNullOrWhiteSpace(text)
                        && text.Trim() != UiStrings.EmptyMarker()
                        && decimal.TryParse(text.Replace(UiStrings.ld(), UiStrings.EmptyValueText()), out decimal amount)
                        && Math.Abs(amount) > 0.005m)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs signature overflow cleanup and creates the document if needed, then does the
        /// page-by-page Word export with orientation repair. Null report or blank path makes it a
        /// no-op.
        /// </summary>
        internal static void PrepareAndExportDocx(XtraReport report, string filePath)
        {
            if (report == null || string.IsNullOrWhiteSpace(filePath))
                return;

            SignatureOverflowPageCleaner.PrepareIfNeeded(report);
            if (report.Pages.Count == 0)
                report.CreateDocument();
            ExportDocxAndFixPages(report, filePath);
        }

        /// <summary>
        /// Exports as a single file page by page, with table layout and fixed row heights, then
        /// rewrites section properties when pages differ in orientation. It creates the document
        /// first if it has no pages yet.
        /// </summary>
        internal static void ExportDocxAndFixPages(XtraReport report, string filePath)
        {
            if (report == null || string.IsNullOrWhiteSpace(filePath))
                return;

            if (report.Pages.Count == 0)
                report.CreateDocument();

            var options = new DocxExportOptions
            {
                ExportMode = DocxExportMode.SingleFilePageByPage,
                TableLayout = true,
                KeepRowHeight = true
            };
            report.PrintingSystem.ExportToDocx(filePath, options);
            FixDocxSectionOrientation(filePath, report.Pages);
        }

        // Word page-by-page export loses per-page orientation; page breaks are turned into section breaks.
        private static void FixDocxSectionOrientation(string filePath, PageList pages)
        {
            // One page, or a missing file, needs no per-page sections.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath) || pages == null || pages.Count <= 1)
                return;

            // Compares each page with the first. The file is edited only when at least one page
            // differs in orientation.
            bool mixedOrientation = false;
            bool firstLandscape = IsLandscape(pages[0]);
            for (int p = 1; p < pages.Count; p++)
            {
                if (IsLandscape(pages[p]) != firstLandscape)
                {
                    mixedOrientation = true;
                    break;
                }
            }

            if (!mixedOrientation)
                return;

            try
            {
                // A docx is a zip package, so the main document entry is read as XML, edited and
                // written back in place.
                using (ZipArchive archive = ZipFile.Open(filePath, ZipArchiveMode.Update))
                {
                    ZipArchiveEntry entry = archive.GetEntry(UiStrings.DLL());
                    if (entry == null)
                        return;

                    XDocument document;
                    using (Stream stream = entry.Open())
                        document = XDocument.Load(stream, LoadOptions.PreserveWhitespace);

                    XNamespace w = UiStrings.DLl();
                    XElement body = document.Root?.Element(w + UiStrings.DLM());
                    if (body == null)
                        return;

                    // If the body already holds at least one section properties element per page,
                    // the file is left alone.
                    if (body.Descendants(w + UiStrings.DLm()).ToList().Count >= pages.Count)
                        return;

                    // The edit only proceeds when the body has exactly one matching break element
                    // per page boundary. Example: 4 pages need 3 breaks; any other count leaves
                    // the file untouched.
                    var pageBreaks = body.Descendants(w + UiStrings.DLN())
                        .Where(e => string.Equals((string)e.Attribute(w + UiStrings.clh()), UiStrings.cWb(), StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (pageBreaks.Count != pages.Count - 1)
                        return;

                    // Break s ends page s, so the paragraph holding it gets the section properties
                    // of page s. Its existing paragraph properties are emptied and replaced by
                    // those section properties.
                    for (int s = 0; s < pageBreaks.Count; s++)
                    {
                        XElement pageBreak = pageBreaks[s];
                        XElement paragraph = pageBreak.Ancestors(w + UiStrings.Ciu()).FirstOrDefault();
                        if (paragraph == null)
                            continue;

                        XElement sectionProperties = CreateSectionProperties(w, pages[s]);
                        XElement paragraphProperties = paragraph.Element(w + UiStrings.DLn());
                        if (paragraphProperties == null)
                        {
                            paragraphProperties = new XElement(w + UiStrings.DLn());
                            paragraph.AddFirst(paragraphProperties);
                        }
                        paragraphProperties.RemoveNodes();
                        paragraphProperties.Add(sectionProperties);

                        // The break is removed because the section end now separates the pages.
                        // Its parent run is removed too when nothing is left in it.
                        XElement parent = pageBreak.Parent;
                        pageBreak.Remove();
                        if (parent != null && !parent.HasElements && string.IsNullOrEmpty(parent.Value))
                            parent.Remove();
                    }

                    // The body's closing section element describes the last page, so it gets that
                    // page's size and margins.
                    XElement finalSection = body.Element(w + UiStrings.DLm());
                    if (finalSection != null)
                        ApplyPageSizeAndMargins(w, finalSection, pages[pages.Count - 1]);

                    // The entry is deleted and recreated so the saved XML fully replaces the old
                    // content.
                    entry.Delete();
                    using (Stream output = archive.CreateEntry(UiStrings.DLL(), CompressionLevel.Optimal).Open())
                        document.Save(output, SaveOptions.DisableFormatting);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a section element with one child that carries a single attribute, then adds page
        /// size and margins for the given page.
        /// </summary>
        private static XElement CreateSectionProperties(XNamespace w, Page page)
        {
            var section = new XElement(w + UiStrings.DLm(),
                new XElement(w + UiStrings.clh(), new XAttribute(w + UiStrings.DLO(), UiStrings.DLo())));
            ApplyPageSizeAndMargins(w, section, page);
            return section;
        }

        /// <summary>
        /// Landscape only when width exceeds height. A square page counts as portrait, and a null
        /// page gives false.
        /// </summary>
        private static bool IsLandscape(Page page)
        {
            return page != null && page.PageSize.Width > page.PageSize.Height;
        }

        /// <summary>
        /// Converts page size and margins to Word section values by multiplying by 4.8 and
        /// rounding. The measured size replaces the orientation defaults only when both sides
        /// exceed 100 and both results reach 5000. Example: 2000 by 2800 gives 9600 by 13440; 1000
        /// by 1000 gives 4800, so the defaults stay.
        /// </summary>
        private static void ApplyPageSizeAndMargins(XNamespace w, XElement section, Page page)
        {
            bool landscape = IsLandscape(page);
            int width = landscape ? 16838 : 11906;
            int height = landscape ? 11906 : 16838;
            if (page != null && page.PageSize.Width > 100f && page.PageSize.Height > 100f)
            {
                int pageWidth = (int)Math.Round(page.PageSize.Width * 4.8f);
                int pageHeight = (int)Math.Round(page.PageSize.Height * 4.8f);
                if (pageWidth >= 5000 && pageHeight >= 5000)
                {
                    width = pageWidth;
                    height = pageHeight;
                }
            }

            // A null page uses fixed margins of 576 and 648; each margin written below is raised
            // to at least 144. Example: a margin of 20 gives 96, written as 144.
            int left = page != null ? (int)Math.Round(page.MarginsF.Left * 4.8f) : 576;
            int right = page != null ? (int)Math.Round(page.MarginsF.Right * 4.8f) : 576;
            int top = page != null ? (int)Math.Round(page.MarginsF.Top * 4.8f) : 648;
            int bottom = page != null ? (int)Math.Round(page.MarginsF.Bottom * 4.8f) : 648;

            // Existing size and margin elements are removed first, so repeated calls do not leave
            // duplicates.
            section.Elements(w + UiStrings.DLP()).Remove();
            section.Elements(w + UiStrings.DLp()).Remove();

            var pageSize = new XElement(w + UiStrings.DLP(),
                new XAttribute(w + UiStrings.DLQ(), width.ToString(CultureInfo.InvariantCulture)),
                new XAttribute(w + UiStrings.BDJ(), height.ToString(CultureInfo.InvariantCulture)));
            // The orientation attribute is added only for landscape; portrait relies on width and
            // height alone.
            if (landscape)
                pageSize.Add(new XAttribute(w + UiStrings.DLq(), UiStrings.DLR()));

            var pageMargins = new XElement(w + UiStrings.DLp(),
                new XAttribute(w + UiStrings.DLr(), Math.Max(144, top).ToString(CultureInfo.InvariantCulture)),
                new XAttribute(w + UiStrings.DLS(), Math.Max(144, right).ToString(CultureInfo.InvariantCulture)),
                new XAttribute(w + UiStrings.DLs(), Math.Max(144, bottom).ToString(CultureInfo.InvariantCulture)),
                new XAttribute(w + UiStrings.DLT(), Math.Max(144, left).ToString(CultureInfo.InvariantCulture)),
                new XAttribute(w + UiStrings.DLt(), UiStrings.DLU()),
                new XAttribute(w + UiStrings.DLu(), UiStrings.DLU()),
                new XAttribute(w + UiStrings.DLV(), UiStrings.RP()));

            section.Add(pageSize);
            section.Add(pageMargins);
        }

        /// <summary>
        /// A null definition is excluded, and one with a blank code is included without any
        /// catalogue lookup. One code depends on inventory visibility, and two codes plus a prefix
        /// depend on a sector group's visibility. Every other code must be found in the catalogue.
        /// </summary>
        internal static bool IsDisclosureIncluded(DisclosureDefinition definition)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.Code))
                return definition != null;

            string code = definition.Code.Trim();
            if (string.Equals(code, UiStrings.DLv(), StringComparison.OrdinalIgnoreCase)
                && !MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible())
                return false;

            if (string.Equals(code, UiStrings.DLW(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, UiStrings.DLw(), StringComparison.OrdinalIgnoreCase)
                || code.StartsWith(UiStrings.DLX(), StringComparison.OrdinalIgnoreCase))
            {
                if (!MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.aMr()))
                    return false;
            }

            return DisclosureCatalogHelper.GetByCode(code) != null;
        }

        /// <summary>
        /// Opens its own connection and reconciles the collected statements for the package scope,
        /// treating a null set as empty. Closing entries are counted only after closing, and the
        /// call cannot be cancelled.
        /// </summary>
        internal static ReconciliationReport RunPackageReconciliation(FinancialPackageOptions o, DateTime fyStart, DateTime fyEnd,
            bool postClosing, FinancialStatementsSet collected)
        {
            using (var db = new DatabaseAccess())
            {
                return new FinancialStatementsCrossCheckService(db).ReconcileSet(
                    FinancialStatementKind.Package,
                    collected ?? new FinancialStatementsSet(),
                    new ReconciliationScope
                    {
                        FiscalYearId = o.FiscalYearID,
                        AsOf = fyEnd,
                        CostCenterId = o.CostCenterID,
                        CashFlowFrom = fyStart,
                        CashFlowIndirect = o.CashFlowIndirect,
                        IncludeClosingEntries = postClosing
                    },
                    true,
                    CancellationToken.None);
            }
        }

        /// <summary>
        /// Builds a landscape check page with one row per reconciliation check. It returns null
        /// when there is no reconciliation or it has no checks, and ExportCore then adds no page
        /// and no part.
        /// </summary>
        private XtraReport BuildReconciliationCheckReport(ReconciliationReport reconciliation, string fyName, DateTime asOf)
        {
            if (reconciliation == null || reconciliation.Checks.Count == 0)
                return null;

            var report = new XtraReport
            {
                Landscape = true,
                PaperKind = DXPaperKind.A4,
                Margins = new System.Drawing.Printing.Margins(36, 36, 58, 55)
            };
            report.RightToLeft = RightToLeft.Yes;
            float width = report.PageWidth - report.Margins.Left - report.Margins.Right;

            // The subtitle joins the as-of date, the year name and the reconciliation summary,
            // which becomes empty when null.
            string subtitle = UiStrings.DLx() + asOf.ToString(UiStrings.gv(), CultureInfo.InvariantCulture)
                + " — " + fyName + UiStrings.DLY() + (reconciliation.Summary ?? string.Empty);
            ReportHeaderBand header = MelroliaAnalyticalReportStyle.BuildHeader(width, "شاشة التدقيق الختامي للحزمة", subtitle, null, true);
            report.Bands.Add(header);

            string[] captions =
            {
                UiStrings.DJU(), UiStrings.DLy(), UiStrings.DLZ(), UiStrings.Ddu(),
                UiStrings.aXD(), UiStrings.Ddx(), UiStrings.aXD(), UiStrings.DaL()
            };
            // Column widths are shares of the printable width over a weight total of 11.83.
            // Example: width 1000 gives a unit of about 84.5, so the first column is about 61
            // wide.
            float[] weights = { 0.72f, 0.95f, 2.45f, 2.15f, 1.18f, 2.15f, 1.18f, 1.05f };
            float unit = width / weights.Sum();

            var pageHeader = new PageHeaderBand { HeightF = 34f };
            var headerTable = new XRTable
            {
                LocationF = new PointFloat(0f, 0f),
                SizeF = new SizeF(width, 32f),
                RightToLeft = RightToLeft.No
            };
            var headerRow = new XRTableRow { HeightF = 32f };
            // The table itself is left to right, so cells are added from the last caption to the
            // first. This puts column 0 at the right edge for right-to-left reading.
            for (int c = captions.Length - 1; c >= 0; c--)
            {
                bool leftAligned = c == 2 || c == 3 || c == 5;
                headerRow.Cells.Add(new XRTableCell
                {
                    Text = captions[c],
                    WidthF = weights[c] * unit,
                    Multiline = true,
                    WordWrap = true,
                    Padding = new PaddingInfo(5, 5, 3, 3),
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = leftAligned ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter
                });
            }
            headerTable.Rows.Add(headerRow);
            MelroliaAnalyticalReportStyle.ApplyHeaderTable(headerTable, 9f);
            pageHeader.Controls.Add(headerTable);
            report.Bands.Add(pageHeader);

            var bodyTable = new XRTable
            {
                LocationF = new PointFloat(0f, 0f),
                SizeF = new SizeF(width, 26f),
                RightToLeft = RightToLeft.No,
                Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                BorderColor = MelroliaAnalyticalReportStyle.RowLine,
                BorderWidth = 0.7f
            };

            // Failures come first, then passing checks, then skipped ones; within each group,
            // higher severity sorts first.
            var orderedChecks = reconciliation.Checks
                .OrderBy(check => check.IsSkipped ? 2 : (check.IsFailure ? 0 : 1))
                .ThenByDescending(check => check.Severity);
            foreach (ReconciliationCheck check in orderedChecks)
            {
                // Skipped checks are grey and never coloured as danger or warning, whatever their
                // severity.
                bool danger = !check.IsSkipped && check.Severity == FinancialStatementValidationSeverity.Danger;
                bool warning = !check.IsSkipped && check.Severity == FinancialStatementValidationSeverity.Warning;
                Color foreColor = check.IsSkipped ? Color.DimGray
                    : danger ? Color.FromArgb(185, 28, 28)
                    : warning ? Color.FromArgb(161, 98, 7)
                    : Color.Black;
                Color backColor = danger ? Color.FromArgb(254, 242, 242)
                    : warning ? Color.FromArgb(255, 251, 235)
                    : Color.White;

                string[] values = new string[8];
                values[0] = check.StatusText;
                values[1] = ResolveDisclosureCaption(check.Invariant);
                // A skipped check shows its note next to its label and leaves the caption and
                // amount cells empty.
                values[2] = check.IsSkipped ? check.Label + UiStrings.PayTypeSeparator() + check.Note : check.Label;
                values[3] = check.IsSkipped ? string.Empty : check.LeftCaption;
                values[4] = !check.IsSkipped && check.LeftAmount.HasValue
                    ? ArabicReportLayoutHelper.FormatSmartAmount(check.LeftAmount.Value, true, true, -1)
                    : string.Empty;
                values[5] = check.IsSkipped ? string.Empty : check.RightCaption;
                values[6] = !check.IsSkipped && check.RightAmount.HasValue
                    ? ArabicReportLayoutHelper.FormatSmartAmount(check.RightAmount.Value, true, true, -1)
                    : string.Empty;
                values[7] = !check.IsSkipped && check.Difference.HasValue
                    ? ArabicReportLayoutHelper.FormatSmartAmount(check.Difference.Value, true, true, -1)
                    : string.Empty;

                var row = new XRTableRow { HeightF = 26f };
                for (int c = values.Length - 1; c >= 0; c--)
                {
                    // Amount columns stay on one line and left to right, so long numbers are not
                    // wrapped or reversed.
                    bool isAmount = c == 4 || c == 6 || c == 7;
                    bool centered = c == 0 || c == 1;
                    var cell = new XRTableCell
                    {
                        Text = values[c] ?? string.Empty,
                        WidthF = weights[c] * unit,
                        Multiline = !isAmount,
                        WordWrap = !isAmount,
                        CanGrow = !isAmount,
                        Padding = new PaddingInfo(5, 5, 2, 2),
                        RightToLeft = isAmount ? RightToLeft.No : RightToLeft.Yes,
                        TextAlignment = isAmount ? TextAlignment.MiddleRight : centered ? TextAlignment.MiddleCenter : TextAlignment.MiddleLeft,
                        Font = new DXFont(UiStrings.DefaultFontFamily(), 8.6f, danger || c == 0 ? DXFontStyle.Bold : DXFontStyle.Regular),
                        ForeColor = foreColor,
                        BackColor = backColor,
                        Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                        BorderColor = MelroliaAnalyticalReportStyle.RowLine,
                        BorderWidth = 0.7f
                    };
                    if (isAmount)
                        ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
                    row.Cells.Add(cell);
                }
                bodyTable.Rows.Add(row);
            }

            // The body height is set from the row count at 26 each, and the detail band adds 4 for
            // spacing.
            bodyTable.HeightF = bodyTable.Rows.Count * 26f;
            var detail = new DetailBand { HeightF = bodyTable.HeightF + 4f };
            detail.Controls.Add(bodyTable);
            report.Bands.Add(detail);
            report.Bands.Add(MelroliaReportFooter.Build(width, new MelroliaReportFooter.FooterOptions { IsOfficial = false }));
            return report;
        }

        /// <summary>
        /// Looks up a caption by trimmed upper-case key, so matching ignores case and surrounding
        /// spaces. Empty input gives an empty caption, and any key outside the 18 listed gives a
        /// fallback caption.
        /// </summary>
        internal static string ResolveDisclosureCaption(string code)
        {
            string key = (code ?? string.Empty).Trim().ToUpperInvariant();
            if (key.Length == 0)
                return string.Empty;

            if (key == UiStrings.DLz()) return UiStrings.Dli();
            if (key == UiStrings.DlA()) return UiStrings.DlJ();
            if (key == UiStrings.Dla()) return UiStrings.Dlj();
            if (key == UiStrings.DlB()) return UiStrings.DlK();
            if (key == UiStrings.Dlb()) return UiStrings.Dlk();
            if (key == UiStrings.DlC()) return UiStrings.DlL();
            if (key == UiStrings.Dlc()) return UiStrings.Dll();
            if (key == UiStrings.DlD()) return UiStrings.DlM();
            if (key == UiStrings.Dld()) return UiStrings.Dlm();
            if (key == UiStrings.DlE()) return UiStrings.DlN();
            if (key == UiStrings.Dle()) return UiStrings.Dln();
            if (key == UiStrings.DlF()) return UiStrings.DlO();
            if (key == UiStrings.Dlf()) return UiStrings.Dlo();
            if (key == UiStrings.DlG()) return UiStrings.DlP();
            if (key == UiStrings.Dlg()) return UiStrings.Dlp();
            if (key == UiStrings.DlH()) return UiStrings.DlQ();
            if (key == UiStrings.Dlh()) return UiStrings.Dlq();
            if (key == UiStrings.DlI()) return UiStrings.DlR();

            return UiStrings.Dlr();
        }

        /// <summary>
        /// Runs one report factory and records the outcome as a part. A report is added to the
        /// list, a null result counts as no activity, and an exception is recorded in failedParts,
        /// when that list is given. Untagged reports get a tag derived from the title.
        /// </summary>
        private static void BuildPart(FinancialPackageResult res, List<XtraReport> reports, List<IDisposable> disposables,
            List<string> failedParts, string title, Func<XtraReport> factory)
        {
            try
            {
                XtraReport report = factory();
                if (report != null)
                {
                    if (string.IsNullOrWhiteSpace(Convert.ToString(report.Tag)))
                        report.Tag = ResolvePartTag(title);
                    reports.Add(report);
                    res.Parts.Add(new FinancialPackagePart { Title = title, Included = true, Note = string.Empty });
                }
                else
                {
                    res.Parts.Add(new FinancialPackagePart { Title = title, Included = false, Note = "لا توجد حركة في الفترة." });
                }
            }
            catch (Exception ex)
            {
                failedParts?.Add(title + " — " + ex.GetType().Name + UiStrings.EU());
                res.Parts.Add(new FinancialPackagePart { Title = title, Included = false, Note = "تعذّر إنشاء التقرير." });
            }
        }

        /// <summary>
        /// Builds the cover: company name, activity, identifiers, period, currency, status,
        /// comparative source, scope, authorisation and the dynamic index. With a template it
        /// returns null when the cover is disabled, and otherwise uses the template text. Company
        /// data and the comparative source are loaded before that check.
        /// </summary>
        private XtraReport CreateCoverPage(FinancialPackageOptions o, string fyName, DateTime fyStart, DateTime fyEnd,
            bool fyClosed, bool postClosing, FinancialPackageTemplateSettings template, IReadOnlyList<string> scheduleTitles = null)
        {
            var company = new CompanyInfo();
            company.Data_Get();
            string companyName = (company.CompanyName ?? UiStrings.EmptyValueText()).Trim();
            string activity = (company.Activity ?? UiStrings.EmptyValueText()).Trim();
            string comparativeSource = UiStrings.DlS();

            using (var db = new DatabaseAccess())
            {
                // Only InvalidOperationException falls back to a fixed caption; any other
                // exception leaves this method and ends up in ExportCore's catch, failing the
                // build.
                try
                {
                    comparativeSource = new FinancialComparisonSourceService(db)
                        .ResolvePreviousSource(o.FiscalYearID, null, null, o.CostCenterID).SourceCaption;
                }
                catch (InvalidOperationException)
                {
                    comparativeSource = UiStrings.Dls();
                }
            }

            string currencyName = CurrencyFormatter.ResolveDefaultCurrencyName(null);
            if (template != null && !template.CoverEnabled)
                return null;

            if (template != null && template.CoverEnabled)
                return CreateTemplateCoverPage(o, template, companyName, activity, fyName, fyStart, fyEnd, fyClosed, postClosing,
                    comparativeSource, currencyName, scheduleTitles);

            var report = new XtraReport
            {
                Landscape = false,
                PaperKind = DXPaperKind.A4,
                Margins = new System.Drawing.Printing.Margins(55, 55, 110, 60)
            };
            report.RightToLeft = RightToLeft.Yes;
            report.Tag = UiStrings.DlT();

            float width = report.PageWidth - report.Margins.Left - report.Margins.Right;
            // The band starts at 680 high and grows when content ends lower. y is the running top,
            // and each helper returns the next free position.
            var header = new ReportHeaderBand { HeightF = 680f };
            float y = 6f;

            y = AddHeaderLine(header, UiStrings.Dlt() + (companyName.Length > 0 ? companyName : UiStrings.DlU()), width, y, 12.5f, true, Color.Black);
            if (activity.Length > 0)
                y = AddHeaderLine(header, UiStrings.Dlu() + activity, width, y + 2f, 10f, false, Color.Black);

            string taxNumber = MelroliaSettingsService.GetString(UiStrings.Jl(), string.Empty)?.Trim() ?? string.Empty;
            string registrationNumber = MelroliaSettingsService.GetString(UiStrings.JM(), string.Empty)?.Trim() ?? string.Empty;
            var identifiers = new List<string>();
            if (taxNumber.Length > 0)
                identifiers.Add(UiStrings.DjF() + taxNumber);
            if (registrationNumber.Length > 0)
                identifiers.Add(UiStrings.DlV() + registrationNumber);
            if (identifiers.Count > 0)
                y = AddHeaderLine(header, string.Join(UiStrings.Ddt(), identifiers), width, y + 2f, 9.8f, false, Color.Black);

            y = AddSeparatorLine(header, width, y + 12f);
            y = AddHeaderLine(header, UiStrings.Dlv(), width, y + 24f, 15.5f, true, Color.Black);
            y = AddHeaderLine(header, UiStrings.DLx() + fyEnd.ToString(UiStrings.gv(), CultureInfo.InvariantCulture), width, y + 4f, 12.5f, true, Color.Black);
            y = AddHeaderLine(header, UiStrings.lf() + fyName + UiStrings.DGY() + fyStart.ToString(UiStrings.gv(), CultureInfo.InvariantCulture)
                + UiStrings.aYe() + fyEnd.ToString(UiStrings.gv(), CultureInfo.InvariantCulture) + UiStrings.EU(), width, y + 2f, 10f, false, Color.Black);
            y = AddHeaderLine(header, UiStrings.DlW(), width, y + 6f, 10.5f, false, Color.Black);
            y = AddSeparatorLine(header, width, y + 16f);
            y = AddHeaderLine(header, UiStrings.Dlw() + currencyName + UiStrings.DlX(), width, y + 14f, 10f, false, Color.Black);
            y = AddHeaderLine(header, UiStrings.Dlx() + (fyClosed ? UiStrings.Dly() : UiStrings.DlY())
                + (o.IncludeTrialBalance ? UiStrings.DlZ() : UiStrings.EmptyValueText()), width, y + 4f, 10f, false, Color.Black);
            y = AddHeaderLine(header, UiStrings.Dlz() + comparativeSource, width, y + 4f, 10f, false, Color.Black);
            y = AddHeaderLine(header, UiStrings.DMA() + (o.CostCenterID > 0 ? UiStrings.DMB() : UiStrings.DMa()) + UiStrings.DMb()
                + (o.OfficialTemplate ? UiStrings.Cuc() : UiStrings.CuC()), width, y + 4f, 10f, false, Color.Black);
            y = AddHeaderLine(header, FiscalYearStatementService.AuthorisationLine(o.StatementApproval, fyClosed), width, y + 4f, 10f, true, Color.Black);
            y = AddSeparatorLine(header, width, y + 16f);
            y = AddHeaderLine(header, UiStrings.DMC(), width, y + 14f, 12f, true, Color.Black);

            // The index text has a line break string replaced before it is split on newlines;
            // blank lines are skipped.
            foreach (string line in BuildDynamicPackageIndexText(o, postClosing, scheduleTitles)
                .Replace(UiStrings.oM(), UiStrings.gc()).Split('\n'))
            {
                if (!string.IsNullOrWhiteSpace(line))
                    y = AddHeaderLine(header, line.Trim(), width, y + 3f, 9.8f, false, Color.Black);
            }

            AddHeaderLine(header, UiStrings.DMc() + DateTime.Now.ToString(UiStrings.Zr(), CultureInfo.InvariantCulture) + UiStrings.DMD(),
                width, y + 24f, 9f, false, Color.FromArgb(80, 80, 80));
            // The height becomes the larger of 680 and the last line plus 55.
            header.HeightF = Math.Max(680f, y + 55f);
            report.Bands.Add(header);
            return report;
        }

        /// <summary>
        /// Renders the template's cover text after tokens are replaced. The text is split into
        /// pages joined by page breaks, and the authorisation line is always appended at the end.
        /// </summary>
        private XtraReport CreateTemplateCoverPage(FinancialPackageOptions o, FinancialPackageTemplateSettings template,
            string companyName, string activity, string fyName, DateTime fyStart, DateTime fyEnd, bool fyClosed, bool postClosing,
            string comparativeSource, string currencyName, IReadOnlyList<string> scheduleTitles = null)
        {
            var report = new XtraReport
            {
                Landscape = false,
                PaperKind = DXPaperKind.A4,
                Margins = new System.Drawing.Printing.Margins(55, 55, 110, 60)
            };
            report.RightToLeft = RightToLeft.Yes;
            report.Tag = UiStrings.DlT();

            float width = report.PageWidth - report.Margins.Left - report.Margins.Right;
            var header = new ReportHeaderBand { HeightF = 640f };
            List<string> pages = SplitCoverPages(BuildCoverText(o, template, companyName, activity, fyName, fyStart, fyEnd,
                fyClosed, postClosing, comparativeSource, currencyName, scheduleTitles));

            float y = 4f;
            for (int p = 0; p < pages.Count; p++)
            {
                if (p > 0)
                {
                    // The page break sits 20 below the current line, and the next page's text
                    // starts 58 lower.
                    header.Controls.Add(new XRPageBreak { LocationF = new PointFloat(0f, y + 20f) });
                    y += 58f;
                }

                foreach (string rawLine in (pages[p] ?? UiStrings.EmptyValueText())
                    .Replace(UiStrings.oM(), UiStrings.gc()).Replace('\r', '\n').Split('\n'))
                {
                    string line = (rawLine ?? UiStrings.EmptyValueText()).TrimEnd();
                    if (line.Length == 0)
                    {
                        y += 12f;
                        continue;
                    }

                    // A line is emphasised when it sits near the top, contains a marker, or equals
                    // the index heading. Emphasised lines are bold at 12.5, and the rest are 10.
                    bool emphasis = y < 120f || line.Contains(UiStrings.DMd()) || line == UiStrings.DMC();
                    y = AddHeaderLine(header, line, width, y, emphasis ? 12.5f : 10f, emphasis, Color.Black);
                }
            }

            // The authorisation line is appended whatever the template text says.
            y = AddHeaderLine(header, FiscalYearStatementService.AuthorisationLine(o.StatementApproval, fyClosed), width, y + 14f, 10f, true, Color.Black);
            header.HeightF = Math.Max(640f, y + 40f);
            report.Bands.Add(header);
            return report;
        }

        private static List<string> SplitCoverPages(string text)
        {
            return FinancialPackageCoverTokens.SplitPages(text);
        }

        /// <summary>
        /// Fills a fixed set of tokens and resolves them in the template's cover text; the template
        /// must not be null. Unknown tokens are logged once each as a warning, and the text is
        /// returned with whatever the resolver left for them.
        /// </summary>
        internal static string BuildCoverText(FinancialPackageOptions o, FinancialPackageTemplateSettings template,
            string companyName, string activity, string fyName, DateTime fyStart, DateTime fyEnd, bool fyClosed, bool postClosing,
            string comparativeSource, string currencyName, IReadOnlyList<string> scheduleTitles = null)
        {
            var tokens = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [UiStrings.iv()] = string.IsNullOrWhiteSpace(companyName) ? UiStrings.DlU() : companyName,
                [UiStrings.iX()] = string.IsNullOrWhiteSpace(activity) ? UiStrings.DlU() : activity,
                [UiStrings.bFF()] = fyName ?? UiStrings.EmptyValueText(),
                [UiStrings.DME()] = fyStart.ToString(UiStrings.gv(), CultureInfo.InvariantCulture),
                [UiStrings.DMe()] = fyEnd.ToString(UiStrings.gv(), CultureInfo.InvariantCulture),
                [UiStrings.aEi()] = currencyName ?? UiStrings.EmptyValueText(),
                [UiStrings.DMF()] = fyClosed ? UiStrings.Dly() : UiStrings.DlY(),
                [UiStrings.DMf()] = o.IncludeTrialBalance ? (postClosing ? UiStrings.Dey() : UiStrings.DeY()) : UiStrings.DMG(),
                [UiStrings.DMg()] = comparativeSource ?? UiStrings.EmptyValueText(),
                [UiStrings.DMH()] = o.CostCenterID > 0 ? UiStrings.DMB() : UiStrings.DMa(),
                [UiStrings.DMh()] = o.OfficialTemplate ? UiStrings.Cuc() : UiStrings.CuC(),
                [UiStrings.DMI()] = BuildDynamicPackageIndexText(o, postClosing, scheduleTitles),
                [UiStrings.DMi()] = DateTime.Now.ToString(UiStrings.Zr(), CultureInfo.InvariantCulture),
                [UiStrings.awM()] = MelroliaSettingsService.GetString(UiStrings.Jl(), string.Empty) ?? string.Empty,
                [UiStrings.DMJ()] = MelroliaSettingsService.GetString(UiStrings.JM(), string.Empty) ?? string.Empty,
                [UiStrings.DMj()] = MelroliaSettingsService.GetString(UiStrings.Jm(), string.Empty) ?? string.Empty,
                [UiStrings.DMK()] = MelroliaSettingsService.GetString(UiStrings.JN(), string.Empty) ?? string.Empty
            };

            var unknownTokens = new List<string>();
            string text = FinancialPackageCoverTokens.Resolve(template.CoverText ?? UiStrings.EmptyValueText(), tokens, unknownTokens);
            if (unknownTokens.Count > 0)
            {
                MelroliaErrorHandling.LogWarning(
                    UiStrings.DMk() + string.Join("، ", unknownTokens.Distinct(StringComparer.Ordinal)),
                    MelroliaErrorCategory.Printing,
                    UiStrings.DML(),
                    null,
                    UiStrings.DLB(),
                    UiStrings.DMl(),
                    UiStrings.DMM(),
                    null,
                    null);
            }

            return text;
        }

        /// <summary>
        /// Numbers each included item in order: balance sheet, income statement, equity changes,
        /// cash flow, disclosures, then signatures. Example: balance sheet, income statement, two
        /// disclosure titles and signatures give items 1 to 4, with the titles listed under item 3
        /// and followed by a numbering note.
        /// </summary>
        public static string BuildDynamicPackageIndexText(FinancialPackageOptions o, bool postClosing, IReadOnlyList<string> includedScheduleTitles = null)
        {
            var builder = new StringBuilder();
            int number = 1;

            if (o.IncludeBalanceSheet)
            {
                string balanceSheetTitle = o.BalanceSheetInterim
                    ? (o.BalanceSheetSummaryLayout ? UiStrings.DMN() : UiStrings.DMm())
                    : (o.BalanceSheetSummaryLayout ? UiStrings.DfE() : UiStrings.ahA());
                builder.AppendLine((number++).ToString() + UiStrings.azQ() + balanceSheetTitle);
            }

            if (o.IncludeIncomeStatement)
                builder.AppendLine((number++).ToString() + UiStrings.azQ() + (o.IncomeStatementSummaryLayout ? UiStrings.DGM() : UiStrings.arN()));

            if (o.IncludeEquityChanges)
                builder.AppendLine((number++).ToString() + UiStrings.DMn());

            if (o.IncludeCashFlow)
                builder.AppendLine((number++).ToString() + UiStrings.DMO() + (o.CashFlowIndirect ? UiStrings.Dgz() : UiStrings.DgZ()) + UiStrings.EU());

            if (o.IncludeDisclosures)
            {
                bool renumber = o.RenumberDisclosuresSequentially
                    ?? (o.TemplateSettings != null && o.TemplateSettings.RenumberActiveDisclosuresSequentially);
                // Null titles mean schedules were not gathered, giving a single general line. An
                // empty list gives a line saying none were included. Otherwise the count, the
                // titles and a renumbering note are written.
                if (includedScheduleTitles != null)
                {
                    if (includedScheduleTitles.Count > 0)
                    {
                        builder.AppendLine((number++).ToString() + UiStrings.DMo() + includedScheduleTitles.Count.ToString()
                            + (renumber ? UiStrings.DMp() : UiStrings.DMP()));
                        foreach (string title in includedScheduleTitles)
                            builder.AppendLine(UiStrings.fa() + title);

                        if (renumber)
                            builder.AppendLine(UiStrings.DMQ());
                        else
                            builder.AppendLine(UiStrings.DMq());
                    }
                    else
                    {
                        builder.AppendLine((number++).ToString() + UiStrings.DMR());
                    }
                }
                else
                {
                    builder.AppendLine((number++).ToString() + (renumber ? UiStrings.DMS() : UiStrings.DMr()));
                }
            }

            // The signature item is listed when no template settings are given or signatures are
            // enabled.
            if (o.TemplateSettings == null || o.TemplateSettings.SignaturesEnabled)
                builder.AppendLine((number++).ToString() + UiStrings.DMs());

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns a copy of the table in which the reference column keeps only active schedule
        /// numbers. The source is left unchanged. Without the column or the set, the same table is
        /// returned as it is.
        /// </summary>
        public static DataTable WithSyncedScheduleReferences(DataTable src, ISet<int> activeScheduleNumbers)
        {
            if (src == null || activeScheduleNumbers == null || !src.Columns.Contains(UiStrings.DGJ()))
                return src;

            DataTable copy = src.Copy();
            // Extended properties are copied one by one so flags such as the previous as-of date
            // survive on the copy.
            foreach (System.Collections.DictionaryEntry property in src.ExtendedProperties)
                copy.ExtendedProperties[property.Key] = property.Value;

            DataColumn referenceColumn = copy.Columns[UiStrings.DGJ()];
            // The column is made writable because the source may have it read-only.
            referenceColumn.ReadOnly = false;
            foreach (DataRow row in copy.Rows)
            {
                if (row.RowState == DataRowState.Deleted || row[referenceColumn] == DBNull.Value)
                    continue;

                string text = Convert.ToString(row[referenceColumn]) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(text))
                    row[referenceColumn] = FilterScheduleReferencesText(text, activeScheduleNumbers);
            }

            // The view sort is copied so that rows of the copy come out in the same order as the
            // source.
            copy.DefaultView.Sort = src.DefaultView.Sort;
            return copy;
        }

        /// <summary>
        /// Splits on commas, semicolons and slashes in Latin and Arabic forms, expands ranges of at
        /// most 30 steps, keeps active numbers and returns them sorted and deduplicated. Example:
        /// raw 3, 5-7/12 with active {3, 6, 12} returns 3، 6، 12. A range such as 1-40 is dropped.
        /// </summary>
        public static string FilterScheduleReferencesText(string raw, ISet<int> activeScheduleNumbers)
        {
            if (string.IsNullOrWhiteSpace(raw) || activeScheduleNumbers == null)
                return raw ?? string.Empty;

            var kept = new SortedSet<int>();
            foreach (string token in raw.Split(new[] { ',', '،', ';', '؛', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string part = token.Trim();
                if (part.Length == 0)
                    continue;

                int dash = part.IndexOf('-');
                if (dash > 0 && dash < part.Length - 1
                    && int.TryParse(part.Substring(0, dash).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int from)
                    && int.TryParse(part.Substring(dash + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int to)
                    && to >= from && to - from <= 30)
                {
                    for (int n = from; n <= to; n++)
                    {
                        if (activeScheduleNumbers.Contains(n))
                            kept.Add(n);
                    }
                }
                else if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int single)
                         && activeScheduleNumbers.Contains(single))
                {
                    kept.Add(single);
                }
            }

            // No surviving reference gives an empty string, not the original text.
            if (kept.Count == 0)
                return string.Empty;

            return string.Join("، ", kept.Select(n => n.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Puts a red full-width banner at the top of the first page header band. A band is created
        /// when missing; otherwise existing controls and the band are moved down by 28.
        /// </summary>
        private static void AddNotApprovedBanner(XtraReport report, string text)
        {
            if (report == null || string.IsNullOrWhiteSpace(text))
                return;

            float width = report.PageWidth - report.Margins.Left - report.Margins.Right;
            PageHeaderBand pageHeader = null;
            foreach (Band band in report.Bands)
            {
                pageHeader = band as PageHeaderBand;
                if (pageHeader != null)
                    break;
            }

            if (pageHeader == null)
            {
                pageHeader = new PageHeaderBand { HeightF = 28f };
                report.Bands.Add(pageHeader);
            }
            else
            {
                foreach (XRControl control in pageHeader.Controls)
                    control.TopF += 28f;
                pageHeader.HeightF += 28f;
            }

            pageHeader.Controls.Add(new XRLabel
            {
                Text = text,
                LocationF = new PointFloat(0f, 0f),
                SizeF = new SizeF(width, 22f),
                Font = new DXFont(UiStrings.wM(), 9.5f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(185, 28, 28),
                BackColor = Color.FromArgb(254, 242, 242),
                Borders = BorderSide.All,
                BorderColor = Color.FromArgb(248, 113, 113),
                BorderWidth = 1f
            });
        }

        /// <summary>
        /// Builds the signature page: the title, period, intro text, a table of signatories, the
        /// authorisation and going-concern lines, and an optional seal area with company images. It
        /// returns null when the template disables signatures.
        /// </summary>
        private XtraReport CreateSignaturePage(string fyName, DateTime fyEnd, FinancialPackageTemplateSettings template,
            FiscalYearStatementRecord approval = null, bool fyClosed = true)
        {
            if (template != null && !template.SignaturesEnabled)
                return null;

            var report = new XtraReport
            {
                Landscape = false,
                PaperKind = DXPaperKind.A4,
                Margins = new System.Drawing.Printing.Margins(55, 55, 110, 60)
            };
            report.RightToLeft = RightToLeft.Yes;
            report.Tag = UiStrings.ckk();

            float width = report.PageWidth - report.Margins.Left - report.Margins.Right;
            var header = new ReportHeaderBand { HeightF = 480f };
            float y = 6f;

            y = AddHeaderLine(header, fyClosed ? UiStrings.DMt() : UiStrings.DMT(), width, y, 14f, true, Color.Black);
            y = AddHeaderLine(header, UiStrings.DLx() + fyEnd.ToString(UiStrings.gv(), CultureInfo.InvariantCulture) + " — " + fyName + UiStrings.EU(),
                width, y + 2f, 11f, true, Color.Black);
            y = AddSeparatorLine(header, width, y + 12f);

            string intro = UiStrings.DMU();
            if (template != null && !string.IsNullOrWhiteSpace(template.SignatureIntro))
                intro = template.SignatureIntro.Trim();

            var introLabel = new XRLabel
            {
                Text = intro,
                WidthF = width,
                LocationF = new PointFloat(0f, y + 14f),
                HeightF = 58f,
                Multiline = true,
                WordWrap = true,
                CanGrow = true,
                RightToLeft = RightToLeft.Yes,
                TextAlignment = TextAlignment.TopLeft,
                ForeColor = Color.Black,
                Font = new DXFont(UiStrings.DefaultFontFamily(), 10f)
            };
            header.Controls.Add(introLabel);
            // y is advanced by a fixed 72 for the intro label, even though the label can grow.
            y += 72f;

            if (intro.IndexOf(UiStrings.DMu(), StringComparison.Ordinal) < 0)
                y = AddHeaderLine(header, UiStrings.DMV(), width, y + 2f, 9.2f, false, Color.FromArgb(60, 60, 60));

            // Template slots are used when present, otherwise the defaults. Only visible, enabled
            // slots with a role are kept, ordered by SortOrder.
            var slots = (template != null && template.Signatures != null && template.Signatures.Count > 0
                    ? template.Signatures
                    : FinancialPackageTemplateSettings.CreateDefaultSignatories())
                .Where(slot => slot != null && slot.Visible && slot.IsEnabled && !string.IsNullOrWhiteSpace(slot.Role))
                .OrderBy(slot => slot.SortOrder)
                .ToList();
            // When filtering leaves nothing, the defaults are used without filtering, so the table
            // always has at least one column.
            if (slots.Count == 0)
                slots = FinancialPackageTemplateSettings.CreateDefaultSignatories();

            XRTable signatureTable = BuildSignatureTable(slots, width, y + 16f, true);
            header.Controls.Add(signatureTable);
            y += 16f + signatureTable.HeightF;

            if (template == null || template.ShowAuthorizationLine)
            {
                string authorisation = BuildAuthorisationLine(approval, template, fyClosed);
                y = AddHeaderLine(header, authorisation, width, y + 12f, 10f, true, Color.Black);
                y = AddHeaderLine(header, FiscalYearStatementService.GoingConcernLine(approval, false, fyClosed), width, y + 2f, 9.5f, false, Color.Black);
            }

            if (template == null || template.SignatureShowSealPlace)
            {
                y = AddSeparatorLine(header, width, y + 10f);
                y = AddHeaderLine(header, UiStrings.DMv(), width, y + 12f, 10.5f, false, Color.FromArgb(80, 80, 80));

                if (template == null || template.ShowCompanyStampImage)
                {
                    Image stampImage = null;
                    Image signatureImage = null;
                    // Images are loaded only when a database is in use. Decode errors are
                    // swallowed, so the page still prints without images.
                    if (DatabaseAccess.IsDatabaseApplied)
                    {
                        try
                        {
                            CompanyPrintMedia media = CompanyPrintMedia.Load();
                            if (media != null)
                            {
                                if (media.StampImage != null && media.StampImage.Length != 0)
                                    stampImage = CompanyPrintMedia.Decode(media.StampImage, UiStrings.IN());
                                if (media.SignatureImage != null && media.SignatureImage.Length != 0)
                                    signatureImage = CompanyPrintMedia.Decode(media.SignatureImage, UiStrings.IO());
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (stampImage != null && signatureImage != null)
                    {
                        // Two images sit side by side, 130 wide each with a 24 gap, for 284 in
                        // total, and are centred. Example: width 500 puts the first at 108 and the
                        // second at 262.
                        float left = Math.Max(0f, (width - 284f) / 2f);
                        header.Controls.Add(new XRPictureBox
                        {
                            LocationF = new PointFloat(left, y + 6f),
                            SizeF = new SizeF(130f, 90f),
                            Sizing = ImageSizeMode.ZoomImage,
                            Image = signatureImage
                        });
                        header.Controls.Add(new XRPictureBox
                        {
                            LocationF = new PointFloat(left + 130f + 24f, y + 6f),
                            SizeF = new SizeF(130f, 90f),
                            Sizing = ImageSizeMode.ZoomImage,
                            Image = stampImage
                        });
                        y += 102f;
                    }
                    else if (stampImage != null || signatureImage != null)
                    {
                        header.Controls.Add(new XRPictureBox
                        {
                            LocationF = new PointFloat(Math.Max(0f, (width - 140f) / 2f), y + 6f),
                            SizeF = new SizeF(140f, 95f),
                            Sizing = ImageSizeMode.ZoomImage,
                            Image = stampImage ?? signatureImage
                        });
                        y += 107f;
                    }
                    else
                    {
                        // Without any image, space is still left below the seal line.
                        y += 42f;
                    }
                }
            }

            header.HeightF = Math.Max(480f, y + 20f);
            report.Bands.Add(header);
            report.Bands.Add(MelroliaReportFooter.Build(width, new MelroliaReportFooter.FooterOptions
            {
                IsOfficial = true,
                CurrencyCode = CurrencyFormatter.ResolveDefaultCurrencyName(null)
            }));
            return report;
        }

        /// <summary>
        /// Fills in the signer when the approval has an issue date but no name: the template's role
        /// is used through a copied record. Otherwise, when no name is known, the role is appended
        /// to the standard line.
        /// </summary>
        private static string BuildAuthorisationLine(FiscalYearStatementRecord approval, FinancialPackageTemplateSettings template, bool fyClosed = true)
        {
            string authorizedByRole = (template?.AuthorizedByRole ?? UiStrings.EmptyValueText()).Trim();
            if (approval != null
                && approval.AuthorisedForIssueDate.HasValue
                && string.IsNullOrWhiteSpace(approval.AuthorisedBy)
                && authorizedByRole.Length > 0)
            {
                return FiscalYearStatementService.AuthorisationLine(new FiscalYearStatementRecord
                {
                    FiscalYearID = approval.FiscalYearID,
                    Supported = approval.Supported,
                    Exists = approval.Exists,
                    AuthorisedForIssueDate = approval.AuthorisedForIssueDate,
                    AuthorisedBy = authorizedByRole
                }, fyClosed);
            }

            string line = FiscalYearStatementService.AuthorisationLine(approval, fyClosed);
            if ((approval == null || string.IsNullOrWhiteSpace(approval.AuthorisedBy)) && authorizedByRole.Length > 0)
                return line + UiStrings.DMW() + authorizedByRole;

            return line;
        }

        /// <summary>
        /// Lays out one column per slot, with gaps of 18 for up to four slots and 8 beyond that.
        /// Each column is at least 60 wide. Example: three slots in 600 give (600 - 36) / 3 = 188
        /// each. Name, signature and date rows appear only when some slot shows them.
        /// </summary>
        internal static XRTable BuildSignatureTable(IReadOnlyList<FinancialPackageSignatureSlot> slots, float width, float top, bool large)
        {
            int count = slots.Count;
            float gap = count <= 1 ? 0f : count <= 4 ? 18f : 8f;
            float cellWidth = Math.Max(60f, (width - gap * (count - 1)) / count);
            bool anyName = slots.Any(slot => slot.ShowName);
            bool anySignature = slots.Any(slot => slot.ShowSignature);
            bool anyDate = slots.Any(slot => slot.ShowDate);

            float roleHeight = large ? 32f : 24f;
            float nameHeight = anyName ? (large ? 26f : 20f) : 0f;
            float signatureHeight = anySignature ? (large ? 44f : 28f) : 0f;
            float dateHeight = anyDate ? (large ? 24f : 18f) : 0f;
            float totalHeight = roleHeight + nameHeight + signatureHeight + dateHeight;

            var table = new XRTable
            {
                LocationF = new PointFloat(0f, top),
                SizeF = new SizeF(width, totalHeight),
                RightToLeft = RightToLeft.Yes,
                Borders = BorderSide.None
            };

            // The blank fill-in line gets shorter as the slot count grows: one string for up to
            // two slots, another for up to four, a third beyond that.
            string blankLine = count <= 2 ? UiStrings.DMx() : count <= 4 ? UiStrings.DMX() : UiStrings.DMw();
            var roleRow = new XRTableRow { HeightF = roleHeight };
            XRTableRow nameRow = anyName ? new XRTableRow { HeightF = nameHeight } : null;
            XRTableRow signatureRow = anySignature ? new XRTableRow { HeightF = signatureHeight } : null;
            XRTableRow dateRow = anyDate ? new XRTableRow { HeightF = dateHeight } : null;

            // Slots are added from last to first, with a spacer cell before every column except
            // the first added, so each row keeps the same cell sequence.
            for (int i = count - 1; i >= 0; i--)
            {
                if (i < count - 1 && gap > 0f)
                {
                    roleRow.Cells.Add(CreateSpacerCell(gap));
                    nameRow?.Cells.Add(CreateSpacerCell(gap));
                    signatureRow?.Cells.Add(CreateSpacerCell(gap));
                    dateRow?.Cells.Add(CreateSpacerCell(gap));
                }

                FinancialPackageSignatureSlot slot = slots[i];
                string role = (slot.Role ?? string.Empty).Trim();
                string name = (slot.Name ?? string.Empty).Trim();
                string dateText = (slot.DateText ?? string.Empty).Trim();

                roleRow.Cells.Add(new XRTableCell
                {
                    Text = role,
                    WidthF = cellWidth,
                    Multiline = true,
                    WordWrap = true,
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = TextAlignment.MiddleCenter,
                    Font = new DXFont(UiStrings.DefaultFontFamily(), large ? 10.2f : 9.8f, DXFontStyle.Bold),
                    ForeColor = Color.Black,
                    Borders = BorderSide.Bottom,
                    BorderColor = Color.FromArgb(45, 45, 45),
                    BorderWidth = 1.1f,
                    Padding = new PaddingInfo(3, 3, 2, 3)
                });

                if (nameRow != null)
                {
                    // A slot that hides its name leaves an empty cell in the shared row. A shown
                    // but empty name gets the blank line, and a real name is bold.
                    string nameText = !slot.ShowName ? string.Empty
                        : name.Length > 0 ? UiStrings.Ddw() + name : UiStrings.Ddw() + blankLine;
                    nameRow.Cells.Add(new XRTableCell
                    {
                        Text = nameText,
                        WidthF = cellWidth,
                        Multiline = true,
                        WordWrap = true,
                        RightToLeft = RightToLeft.Yes,
                        TextAlignment = TextAlignment.MiddleCenter,
                        Font = new DXFont(UiStrings.DefaultFontFamily(), 9.2f, name.Length > 0 ? DXFontStyle.Bold : DXFontStyle.Regular),
                        ForeColor = Color.Black,
                        Padding = new PaddingInfo(4, 4, 4, 2),
                        Borders = BorderSide.None
                    });
                }

                if (signatureRow != null)
                {
                    signatureRow.Cells.Add(new XRTableCell
                    {
                        Text = slot.ShowSignature ? UiStrings.DMY() + blankLine : string.Empty,
                        WidthF = cellWidth,
                        Multiline = false,
                        WordWrap = false,
                        RightToLeft = RightToLeft.Yes,
                        TextAlignment = TextAlignment.BottomCenter,
                        Font = new DXFont(UiStrings.DefaultFontFamily(), 9f),
                        ForeColor = Color.FromArgb(40, 40, 40),
                        Padding = new PaddingInfo(4, 4, 8, 2),
                        Borders = BorderSide.None
                    });
                }

                if (dateRow != null)
                {
                    dateRow.Cells.Add(new XRTableCell
                    {
                        Text = slot.ShowDate ? UiStrings.DMy() + (dateText.Length > 0 ? dateText : UiStrings.DMZ()) : string.Empty,
                        WidthF = cellWidth,
                        Multiline = false,
                        WordWrap = false,
                        RightToLeft = RightToLeft.Yes,
                        TextAlignment = TextAlignment.MiddleCenter,
                        Font = new DXFont(UiStrings.DefaultFontFamily(), 8.8f),
                        ForeColor = Color.FromArgb(40, 40, 40),
                        Padding = new PaddingInfo(4, 4, 2, 2),
                        Borders = BorderSide.None
                    });
                }
            }

            table.Rows.Add(roleRow);
            if (nameRow != null)
                table.Rows.Add(nameRow);
            if (signatureRow != null)
                table.Rows.Add(signatureRow);
            if (dateRow != null)
                table.Rows.Add(dateRow);
            return table;
        }

        /// <summary>
        /// Adds a thin full-width line and returns the next top, 2 below it.
        /// </summary>
        private static float AddSeparatorLine(ReportHeaderBand header, float width, float top)
        {
            header.Controls.Add(new XRLine
            {
                LocationF = new PointFloat(0f, top),
                SizeF = new SizeF(width, 1.2f),
                LineWidth = 1
            });
            return top + 2f;
        }

        /// <summary>
        /// Adds a centred full-width label whose height is 2.4 times the font size, and returns the
        /// top for the next line. Example: size 10 at top 50 returns 74.
        /// </summary>
        private static float AddHeaderLine(ReportHeaderBand header, string text, float width, float top, float fontSize, bool bold, Color color)
        {
            var label = new XRLabel
            {
                Text = text ?? UiStrings.EmptyValueText(),
                WidthF = width,
                LocationF = new PointFloat(0f, top),
                HeightF = fontSize * 2.4f,
                RightToLeft = RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter,
                ForeColor = color,
                Font = new DXFont(UiStrings.DefaultFontFamily(), fontSize, bold ? DXFontStyle.Bold : DXFontStyle.Regular)
            };
            header.Controls.Add(label);
            return top + label.HeightF;
        }

        /// <summary>
        /// Puts the template's header text at the top of the first page header. It returns early
        /// when the header is disabled, for the cover, when no database is in use, when a band with
        /// the reserved name exists, or when the label is already present. Repeated calls therefore
        /// add it once.
        /// </summary>
        internal static void ApplyReportHeader(XtraReport report, FinancialPackageTemplateSettings template)
        {
            if (report == null || template == null || !template.HeaderEnabled)
                return;

            if (Convert.ToString(report.Tag) == UiStrings.DlT())
                return;

            if (!DatabaseAccess.IsDatabaseApplied)
                return;

            foreach (Band band in report.Bands)
            {
                if (band != null && string.Equals(band.Name, UiStrings.DHy(), StringComparison.Ordinal))
                    return;
            }

            var company = new CompanyInfo();
            company.Data_Get();
            string headerText = template.BuildHeaderText(company);
            if (string.IsNullOrWhiteSpace(headerText))
                return;

            float width = report.PageWidth - report.Margins.Left - report.Margins.Right;
            PageHeaderBand pageHeader = null;
            foreach (Band band in report.Bands)
            {
                pageHeader = band as PageHeaderBand;
                if (pageHeader != null)
                    break;
            }

            if (pageHeader != null)
            {
                foreach (XRControl control in pageHeader.Controls)
                {
                    if (control != null && string.Equals(control.Name, UiStrings.DMz(), StringComparison.Ordinal))
                        return;
                }
            }

            // A new band is 34 high; in an existing band, every control and the band itself move
            // down by 34 to make room.
            if (pageHeader == null)
            {
                pageHeader = new PageHeaderBand { HeightF = 34f };
                report.Bands.Add(pageHeader);
            }
            else
            {
                foreach (XRControl control in pageHeader.Controls)
                    control.TopF += 34f;
                pageHeader.HeightF += 34f;
            }

            pageHeader.Controls.Add(new XRLabel
            {
                Name = UiStrings.DMz(),
                Text = headerText,
                LocationF = new PointFloat(0f, 0f),
                SizeF = new SizeF(width, 24f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 8.8f, DXFontStyle.Bold),
                RightToLeft = RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter,
                ForeColor = Color.Black,
                Multiline = true,
                WordWrap = true
            });
            pageHeader.Controls.Add(new XRLine
            {
                LocationF = new PointFloat(0f, 28f),
                SizeF = new SizeF(width, 1f),
                LineWidth = 1
            });
        }

        /// <summary>
        /// Appends a signature table as a named sub-band of the report footer. The cover, signature
        /// page, ledger, journal and check page never get one. In package mode the global switch
        /// and the per-tag switch must both be on. In standalone mode the per-tag switch is
        /// enforced only when some per-statement switch is set.
        /// </summary>
        internal static void ApplySignatureFooter(XtraReport report, FinancialPackageTemplateSettings template, bool isAnalyticalStandalone = false)
        {
            if (report == null || template == null)
                return;

            string tag = Convert.ToString(report.Tag) ?? UiStrings.EmptyValueText();
            if (tag == UiStrings.DlT() || tag == UiStrings.ckk() || tag == UiStrings.DkM() || tag == UiStrings.Dkn() || tag == UiStrings.Dkr())
                return;

            template = FinancialPackageTemplateSettings.Normalize(template);
            if (!isAnalyticalStandalone)
            {
                if (!template.ReportSignaturesEnabled)
                    return;
                if (!IsSignatureEnabledForTag(tag, template))
                    return;
            }
            else if (template.ReportSignaturesEnabled)
            {
                if ((template.ReportSignaturesOnTrialBalance || template.ReportSignaturesOnBalanceSheet
                        || template.ReportSignaturesOnIncomeStatement || template.ReportSignaturesOnEquityChanges
                        || template.ReportSignaturesOnCashFlow || template.ReportSignaturesOnDisclosures)
                    && !IsSignatureEnabledForTag(tag, template))
                    return;
            }

            var visibleSlots = (template.Signatures ?? new List<FinancialPackageSignatureSlot>())
                .Where(slot => slot != null && slot.Visible && slot.IsEnabled && !string.IsNullOrWhiteSpace(slot.Role))
                .OrderBy(slot => slot.SortOrder)
                .ToList();
            var footerSlots = visibleSlots.Where(slot => slot.ShowInReportFooter).ToList();
            // When no slot is marked for the report footer, standalone mode falls back to every
            // visible slot; package mode adds nothing.
            if (footerSlots.Count == 0 && isAnalyticalStandalone)
                footerSlots = visibleSlots;
            if (footerSlots.Count == 0)
                return;

            float width = report.PageWidth - report.Margins.Left - report.Margins.Right;
            ReportFooterBand footer = null;
            foreach (Band band in report.Bands)
            {
                footer = band as ReportFooterBand;
                if (footer != null)
                    break;
            }

            // Disclosure pages keep signatures at the page bottom. Footer settings are changed
            // only on a new footer or one without controls, so an existing footer layout is not
            // disturbed.
            bool printAtBottom = string.Equals(tag, UiStrings.DmA(), StringComparison.OrdinalIgnoreCase);
            if (footer == null)
            {
                footer = new ReportFooterBand { HeightF = 0f, PrintAtBottom = printAtBottom, KeepTogether = true };
                report.Bands.Add(footer);
            }
            else if (footer.Controls.Count == 0)
            {
                footer.PrintAtBottom = printAtBottom;
                footer.KeepTogether = true;
            }

            // The sub-band name makes the method idempotent: a footer that already carries it is
            // left alone.
            foreach (SubBand subBand in footer.SubBands)
            {
                if (subBand != null && string.Equals(subBand.Name, UiStrings.DHw(), StringComparison.Ordinal))
                    return;
            }

            // The table starts 10 into the band, under a grey rule at 4, and the band is 14 taller
            // than the table.
            XRTable signatureTable = BuildSignatureTable(footerSlots, width, 10f, false);
            var signatureBand = new SubBand
            {
                Name = UiStrings.DHw(),
                HeightF = signatureTable.HeightF + 14f,
                KeepTogether = true
            };
            signatureBand.Controls.Add(new XRLine
            {
                LocationF = new PointFloat(0f, 4f),
                SizeF = new SizeF(width, 1f),
                LineWidth = 1,
                ForeColor = Color.FromArgb(120, 120, 120)
            });
            signatureBand.Controls.Add(signatureTable);
            footer.SubBands.Add(signatureBand);
        }

        /// <summary>
        /// Derives a tag from title keywords, in order, and the first match wins. A title with no
        /// keyword gets the disclosure tag, so the order of these checks decides the tag when a
        /// title matches more than one keyword.
        /// </summary>
        private static string ResolvePartTag(string title)
        {
            title = title ?? UiStrings.EmptyValueText();
            if (title.Contains(UiStrings.Dma()))
                return UiStrings.DeX();
            if (title.Contains(UiStrings.DmB()))
                return UiStrings.bWA();
            if (title.Contains(UiStrings.Dmb()))
                return UiStrings.DGp();
            if (title.Contains(UiStrings.DmC()) || title.Contains(UiStrings.dg()))
                return UiStrings.Fs();
            if (title.Contains(UiStrings.Dmc()))
                return UiStrings.bSx();
            if (title.Contains(UiStrings.DmD()) || title.Contains(UiStrings.Ddv()))
                return UiStrings.ckk();
            if (title.Contains(UiStrings.Dmd()))
                return UiStrings.clA();
            return UiStrings.DmA();
        }

        /// <summary>
        /// Maps a lower-cased tag to its template switch. Untagged or unknown reports fall back to
        /// the financial statements switch.
        /// </summary>
        private static bool IsSignatureEnabledForTag(string tag, FinancialPackageTemplateSettings template)
        {
            tag = (tag ?? UiStrings.EmptyValueText()).Trim().ToLowerInvariant();
            if (tag == UiStrings.DeX())
                return template.ReportSignaturesOnTrialBalance;
            if (tag == UiStrings.bWA())
                return template.ReportSignaturesOnBalanceSheet;
            if (tag == UiStrings.DGp())
                return template.ReportSignaturesOnIncomeStatement;
            if (tag == UiStrings.Fs())
                return template.ReportSignaturesOnEquityChanges;
            if (tag == UiStrings.bSx())
                return template.ReportSignaturesOnCashFlow;
            if (tag == UiStrings.clA())
                return template.ReportSignaturesOnFinancialStatements;
            if (tag == UiStrings.DmA())
                return template.ReportSignaturesOnDisclosures;
            return template.ReportSignaturesOnFinancialStatements;
        }

        /// <summary>
        /// Disposes and ignores any exception, so cleanup in a finally block cannot hide the build
        /// result.
        /// </summary>
        internal static void DisposeQuietly(IDisposable resource)
        {
            if (resource == null)
                return;

            try
            {
                resource.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs a build exception under the printing category at error severity, with the given
        /// context text.
        /// </summary>
        private static void LogPkg(Exception ex, string context)
        {
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, context, null,
                UiStrings.DLB(), UiStrings.DmE(), null, null, null, MelroliaErrorSeverity.Error);
        }

        /// <summary>
        /// Creates an empty borderless cell used as a fixed-width gap between signature columns.
        /// </summary>
        internal static XRTableCell CreateSpacerCell(float width)
        {
            return new XRTableCell { Text = string.Empty, WidthF = width, Borders = BorderSide.None };
        }
    }
}
