/*
 * Builds the audit working-paper report from a model that the audit service produces for one
 * fiscal year, and drives its print, preview and export flow. ShowPreviewForFiscalYear first reads
 * the user's saved template preference and shows a WPF dialog for the template and the action. It
 * then saves the choice, builds the model through a short-lived database connection, and lays out
 * the report before printing, previewing or exporting it. BuildReportFromModel adds a header band,
 * an identity panel and several detail report bands. Each band is fed by a DataTable whose first
 * column holds a verdict and whose other columns are string fields named by a shared prefix and
 * index. AddDetailGroup binds cells to those same field names, so each table builder and its
 * column spec array must agree on the field count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using RightToLeft = DevExpress.XtraReports.UI.RightToLeft;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// Stateless static entry point: apart from the constant below, nothing is shared between
    /// calls, so each call builds its own model, report and dialog.
    /// </summary>
    public static class CpaAuditWorkingPaperReportBuilder
    {
        private const string ReportPreferenceKey = "CpaAuditWorkingPaper2026";

        /// <summary>
        /// Steps run in a fixed order: read preference, ask the user, save the choice, build the
        /// model, lay out the report, then act on it. The preference is saved before the model is
        /// built, so the template choice is remembered even when building later fails.
        /// </summary>
        public static void ShowPreviewForFiscalYear(IWin32Window owner = null, int fiscalYearId = 0)
        {
            try
            {
                // Falls back to the official template when nothing usable is stored or the lookup
                // throws.
                bool printDefaultOfficial = ResolvePrintPreferenceDefaultOfficial();
                var choice = ShowPrintModeDialog(owner, printDefaultOfficial);
                // Cancel is returned both for the cancel button and for closing the dialog, so no
                // model is built in either case.
                if (choice.Action == ReportAction.Cancel)
                    return;
                SaveLastPrintPreference(choice.OfficialTemplate);

                CpaAuditWorkingPaperModel model;
                // The connection lives only while the service builds the model, and is disposed
                // before any layout work starts.
                using (var db = new DatabaseAccess())
                    model = new CpaAuditWorkingPaperService(db).Build(fiscalYearId);

                // Uses the same model for the report and for the export file name below, so both
                // reflect one read of the data.
                var report = BuildReportFromModel(model, choice.OfficialTemplate);
                // Runs on the finished report after every band and signature footer is added, and
                // before any output path.
                SignatureOverflowPageCleaner.PrepareIfNeeded(report);
                switch (choice.Action)
                {
                    // Preview and direct print differ only in the first flag passed to the
                    // print-center call. The report object is handed over here and not disposed in
                    // this method.
                    case ReportAction.Preview:
                        MelroliaPrintCenterService.PrintOrPreview(report, UiStrings.BuildFinancialStatement(),
                            true, true);
                        break;
                    case ReportAction.PrintDirect:
                        MelroliaPrintCenterService.PrintOrPreview(report, UiStrings.BuildFinancialStatement(),
                            false, true);
                        break;
                    // PDF and Word share one branch; isWord picks the extension, filter, dialog
                    // title and exporter.
                    case ReportAction.ExportPdf:
                    case ReportAction.ExportWord:
                    {
                        bool isWord = choice.Action == ReportAction.ExportWord;
                        var extension = isWord ? UiStrings.WordExtension() : UiStrings.PdfExtension();
                        var filter = isWord ? UiStrings.WordFileFilter() : UiStrings.PdfFileFilter();
                        // The suggested file name includes the template label and the open or
                        // closed marker for the fiscal year.
                        var defaultFileName = BuildSmartAuditMemoFileName(model, choice.OfficialTemplate, extension);
                        using (var sfd = new SaveFileDialog
                        {
                            Filter = filter,
                            FileName = defaultFileName,
                            Title = isWord ? UiStrings.WordSaveTitle() : UiStrings.PdfSaveTitle()
                        })
                        {
                            // Shows the save dialog modally over the owner window when one was
                            // given.
                            var dr = owner != null ? sfd.ShowDialog(owner) : sfd.ShowDialog();
                            // A cancelled dialog or a blank path ends the flow with nothing
                            // written, but the report is still disposed first.
                            if (dr != DialogResult.OK || string.IsNullOrWhiteSpace(sfd.FileName))
                            {
                                report.Dispose();
                                return;
                            }

                            // If the export throws, finally still disposes the report, and the
                            // exception then reaches the outer catch blocks.
                            try
                            {
                                if (isWord)
                                    FinancialPackageService.PrepareAndExportDocx(report, sfd.FileName);
                                else
                                    report.ExportToPdf(sfd.FileName);

                                // Opening the file is best-effort and does nothing when the file
                                // is missing.
                                OpenExportedFile(sfd.FileName);
                            }
                            finally
                            {
                                report.Dispose();
                            }
                        }

                        break;
                    }
                }
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // The filter sends validation-style errors here, where they show as an
                // informational message box with no error alert.
                MessageBox.Show(
                    owner,
                    MelroliaErrorHandling.ToUserFriendlyMessage(ex, "مراجعة التقرير", MelroliaErrorCategory.Reporting),
                    "مساعد الطباعة",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any other exception gets the reporting error alert with a fixed fallback
                // message, and the owner is passed only if it is a WinForms Form.
                MelroliaErrorHandling.ShowErrorAlert(
                    ex,
                    "مراجعة التقرير",
                    owner as Form,
                    MelroliaErrorCategory.Reporting,
                    "تعذر إعداد تقرير مراجعة القوائم المالية. راجع القيود الداخلية وعرض الطباعة ثم أعد المحاولة.");
            }
        }

        /// <summary>عنوان ملف واحد شامل لكل صفحات مذكرة/تقرير مراجعة الحسابات.</summary>
        public static string BuildSmartAuditMemoFileName(
            CpaAuditWorkingPaperModel model,
            bool officialTemplate,
            string extension = ".pdf")
        {
            // Normalises the extension: null or blank gives the PDF extension, and a value without
            // the leading dot string gets it prepended. Because BuildReportFromModel passes
            // string.Empty, the report display name ends with the PDF extension.
            var ext = string.IsNullOrWhiteSpace(extension) ? UiStrings.PdfExtension()
                : extension.StartsWith(UiStrings.ExtensionDot(), StringComparison.Ordinal) ? extension : UiStrings.ExtensionDot() + extension;
            var label = officialTemplate ? UiStrings.OfficialTemplateLabel() : UiStrings.AnalyticalTemplateLabel();
            // The model may be null here, so the fiscal-year fields are read with null propagation
            // and passed on as null.
            var fiscalYearName = model?.FiscalYearName;
            var end = model?.FiscalEnd;
            var start = model?.FiscalStart;
            // Arguments are positional after the named ones. No layout choice is passed, the
            // cost-center id is 0 and the flag is false, so the stem describes the whole company
            // for the fiscal year.
            var stem = FinancialExportFileNameBuilder.BuildStandaloneReportStem(
                "مساعد الطباعة",
                UiStrings.AuditMemoStemTitle(),
                layoutChoice: null,
                costCenterId: 0,
                null,
                false,
                label,
                fiscalYearName,
                end,
                start);
            // The open or closed marker is added only when the stem does not already contain it
            // (ordinal match), so it never appears twice.
            if (model != null)
            {
                var closureMarker = model.IsClosed ? UiStrings.ClosedMarker() : UiStrings.OpenMarker();
                if (stem.IndexOf(closureMarker, StringComparison.Ordinal) < 0)
                    stem = stem + UiStrings.PayTypeSeparator() + closureMarker;
            }

            // Each character that Windows forbids in file names becomes an underscore; for
            // example, a slash inside the fiscal-year name turns into "_", so the stem stays a
            // valid file name.
            foreach (var c in Path.GetInvalidFileNameChars())
                stem = stem.Replace(c, '_');

            // Trim runs on the stem only, before the extension is appended.
            return stem.Trim() + ext;
        }

        /// <summary>
        /// Parameterless overload defaults to the official template.
        /// </summary>
        public static XtraReport BuildReport(int fiscalYearId = 0) => BuildReport(fiscalYearId, true);

        /// <summary>
        /// Opens its own database connection, builds the model, disposes the connection and then
        /// lays out the report; it skips the dialog, preference and export steps.
        /// </summary>
        public static XtraReport BuildReport(int fiscalYearId, bool officialTemplate)
        {
            CpaAuditWorkingPaperModel model;
            using (var db = new DatabaseAccess())
                model = new CpaAuditWorkingPaperService(db).Build(fiscalYearId);

            return BuildReportFromModel(model, officialTemplate);
        }

        /// <summary>
        /// Pure layout from an already built model. Bands are added in a fixed order: page header,
        /// identity panel, structural checks, optional tie-outs, anomalies, companies-law checks,
        /// ratios, footer and signatures.
        /// </summary>
        public static XtraReport BuildReportFromModel(CpaAuditWorkingPaperModel model, bool officialTemplate)
        {
            // A null model is rejected at once, since every section below reads from it.
            if (model == null) throw new ArgumentNullException(nameof(model));

            // A4 portrait with right-to-left layout and fixed margins of 34 left and right, 40 top
            // and 42 bottom, in report units.
            var report = new XtraReport
            {
                RightToLeft = RightToLeft.Yes,
                Landscape = false,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = (DXMargins)new System.Drawing.Printing.Margins(34, 34, 40, 42),
                DisplayName = BuildSmartAuditMemoFileName(model, officialTemplate, string.Empty),
                Tag = UiStrings.ReportTag()
            };

            // Printable width shared by every band and table below. Column widths are fractions of
            // this value.
            var pageContentWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            // A null caption from the policy service becomes empty, so the result is never null;
            // the open or closed suffix is always appended.
            var periodCaption =
                (MelroliaFiscalYearPolicyService.BuildOfficialPeriodCaption(
                    model.FiscalStart,
                    model.FiscalEnd,
                    model.FiscalEnd) ?? string.Empty) +
                (model.IsClosed ? UiStrings.ClosedPeriodSuffix() : UiStrings.OpenPeriodSuffix());
            // The line-break marker is replaced so the subtitle fits on one header line.
            var currencySubtitle = FinancialPackageService.BuildIas151RoundingSubtitle(
                model.BaseCurrencyDisplay,
                UiStrings.RoundingSubtitleHint()).Replace(UiStrings.LineBreakMarker(), UiStrings.EmptyMarker());

            // The official header gets period and currency as separate lines plus a bottom rule.
            // The analytical header joins them into one subtitle with a separator.
            if (officialTemplate)
            {
                report.Bands.Add(MelroliaAnalyticalReportStyle.BuildOfficialHeader(
                    pageContentWidth,
                    UiStrings.ReportTitle(),
                    periodCaption,
                    currencySubtitle,
                    model.CompanyName,
                    includeBottomRule: true));
            }
            else
            {
                report.Bands.Add(MelroliaAnalyticalReportStyle.BuildHeader(
                    pageContentWidth,
                    UiStrings.ReportTitle(),
                    periodCaption + UiStrings.HeaderSubtitleSeparator() + currencySubtitle,
                    model.CompanyName));
            }

            // KeepTogether stops the identity panel from splitting across pages. The band is 50
            // high to hold the 44-high label placed at y=2.
            var detail = new DetailBand { HeightF = 50, KeepTogether = true };
            detail.Controls.Add(CreateIdentityPanel(model, pageContentWidth, officialTemplate));
            report.Bands.Add(detail);
            // Each detail group takes the next value of this counter as its report level and band
            // name suffix, so groups print in the order they are added. Example: with no tie-outs,
            // anomalies get level 1, companies law level 2 and ratios level 3.
            int group = 0;
            // Five specs matching the five string fields that ComplianceTable writes. The weights
            // add to 1.0, so on a 759-unit content width the code column is about 0.085 × 759 ≈
            // 64.5 units.
            var complianceColumns = new[]
            {
                new ColumnSpec(UiStrings.CodeColumnCaption(), 0.085f, CellStyle.CodeCenter, bold: true, colorByVerdict: true),
                new ColumnSpec(UiStrings.CheckColumnCaption(), 0.275f, CellStyle.ArabicText, bold: true),
                new ColumnSpec(UiStrings.MeasuredValueColumnCaption(), 0.165f, CellStyle.MetricCenter),
                new ColumnSpec(UiStrings.VerdictColumnCaption(), 0.115f, CellStyle.StatusBadge, bold: true, colorByVerdict: true),
                new ColumnSpec(UiStrings.AuditorNoteColumnCaption(), 0.36f, CellStyle.ArabicText)
            };
            // Uses a row height of 22, slightly taller than the 21.5 used for the tie-out, anomaly
            // and ratio groups.
            report.Bands.Add(AddDetailGroup(group++, UiStrings.StructuralChecksTitle(),
                complianceColumns,
                ComplianceTable(UiStrings.StructuralChecksTableName(), model.StructuralChecks), pageContentWidth, 22f, officialTemplate));

            // The tie-out group is added only when the model holds at least one tie-out row, and
            // it then takes the next level.
            if (model.TieOutChecks.Count > 0)
            {
                // Seven specs for the seven fields that TieOutTable writes. The two amount columns
                // share a caption, and the weights add to 1.0.
                var tieOutColumns = new[]
                {
                    new ColumnSpec(UiStrings.TieOutCheckColumnCaption(), 0.165f, CellStyle.ArabicText, bold: true),
                    new ColumnSpec(UiStrings.LeftSideColumnCaption(), 0.205f, CellStyle.ArabicText),
                    new ColumnSpec(UiStrings.AmountColumnCaption(), 0.13f, CellStyle.AmountRight),
                    new ColumnSpec(UiStrings.RightSideColumnCaption(), 0.205f, CellStyle.ArabicText),
                    new ColumnSpec(UiStrings.AmountColumnCaption(), 0.13f, CellStyle.AmountRight),
                    new ColumnSpec(UiStrings.DifferenceColumnCaption(), 0.095f, CellStyle.AmountRight, colorByVerdict: true),
                    new ColumnSpec(UiStrings.VerdictColumnCaption(), 0.07f, CellStyle.StatusBadge, bold: true, colorByVerdict: true)
                };
                report.Bands.Add(AddDetailGroup(group++, UiStrings.TieOutChecksTitle(), tieOutColumns, TieOutTable(model.TieOutChecks), pageContentWidth, 21.5f, officialTemplate));
            }

            // This title is used by both anomaly branches, so the materiality figures show even
            // when no anomaly rows exist.
            var materialityInfo = UiStrings.MaterialityTitlePrefix() +
                ArabicReportLayoutHelper.FormatSmartAmount(model.OverallMateriality)
                + UiStrings.MaterialityTitleMiddle() +
                ArabicReportLayoutHelper.FormatSmartAmount(model.PerformanceMateriality)
                + UiStrings.MaterialityTitleSuffix();

            // Null and empty lists both lead to a single-column placeholder table instead of an
            // empty grid.
            if (model.AnomalyAndMaterialAccounts == null || model.AnomalyAndMaterialAccounts.Count == 0)
            {
                var anomalyColumns = new[] { new ColumnSpec(UiStrings.NoAnomaliesColumnCaption(), 1.0f, CellStyle.StatusBadge, colorByVerdict: true) };
                // One field plus the verdict column. The placeholder row stores verdict 0 and the
                // message, so analytical colouring still has a verdict to read.
                var emptyTable = DataTable(UiStrings.NoAnomaliesTableName(), 1);
                emptyTable.Rows.Add(0, UiStrings.NoAnomaliesMessage());
                report.Bands.Add(AddDetailGroup(group++, materialityInfo,
                    anomalyColumns, emptyTable, pageContentWidth, 22f, officialTemplate));
            }
            else
            {
                // Five specs for the five fields that AnomalyTable writes. Balance and
                // classification follow verdict colouring in the analytical template.
                var anomalyColumns = new[]
                {
                    new ColumnSpec(UiStrings.AccountCodeColumnCaption(), 0.105f, CellStyle.CodeCenter, bold: true),
                    new ColumnSpec(UiStrings.AccountNameColumnCaption(), 0.245f, CellStyle.ArabicText, bold: true),
                    new ColumnSpec(UiStrings.NatureColumnCaption(), 0.08f, CellStyle.StatusBadge),
                    new ColumnSpec(UiStrings.BalanceColumnCaption(), 0.19f, CellStyle.MetricCenter, bold: true, colorByVerdict: true),
                    new ColumnSpec(UiStrings.ClassificationColumnCaption(), 0.38f, CellStyle.ArabicText, colorByVerdict: true)
                };
                report.Bands.Add(AddDetailGroup(group++, materialityInfo,
                    anomalyColumns,
                    AnomalyTable(model.AnomalyAndMaterialAccounts), pageContentWidth, 21.5f, officialTemplate));
            }

            // Reuses the compliance column specs because ComplianceTable gives this data the same
            // five-field shape.
            report.Bands.Add(AddDetailGroup(group++, UiStrings.CompaniesLawTitle(),
                complianceColumns,
                ComplianceTable(UiStrings.CompaniesLawTableName(), model.CompaniesLawAndTaxChecks), pageContentWidth, 22f, officialTemplate));

            // Four specs matching RatioTable's four fields. None uses verdict colouring, since
            // RatioTable writes the same verdict value for every row.
            var ratioColumns = new[]
            {
                new ColumnSpec(UiStrings.RatioColumnCaption(), 0.23f, CellStyle.ArabicText, bold: true),
                new ColumnSpec(UiStrings.FormulaColumnCaption(), 0.25f, CellStyle.ArabicText),
                new ColumnSpec(UiStrings.ValueColumnCaption(), 0.165f, CellStyle.MetricCenter, bold: true),
                new ColumnSpec(UiStrings.ReadingColumnCaption(), 0.355f, CellStyle.ArabicText)
            };
            report.Bands.Add(AddDetailGroup(group++, UiStrings.FinancialRatiosTitle(),
                ratioColumns,
                RatioTable(model.FinancialRatios), pageContentWidth, 21.5f, officialTemplate));

            // The footer gets the template flag and the base currency text from the model.
            report.Bands.Add(MelroliaReportFooter.Build(pageContentWidth, new MelroliaReportFooter.FooterOptions
            {
                IsOfficial = officialTemplate,
                CurrencyCode = model.BaseCurrencyDisplay
            }));

            // Official reports get the signature footer only when saved settings exist and turn on
            // signatures for individual statements. Analytical reports go through a separate
            // helper keyed by its own settings key.
            if (officialTemplate)
            {
                var settings = FinancialPackageTemplateSettings.Load();
                if (settings?.ApplySignaturesToIndividualStatements == true)
                    FinancialPackageService.ApplySignatureFooter(report, settings, true);
            }
            else
            {
                FinancialPackageService.ApplyAnalyticalStandaloneSignaturesIfEnabled(report, UiStrings.AnalyticalSignatureKey());
            }

            return report;
        }

        /// <summary>
        /// Builds the text panel that sits under the header. In the analytical template its colours
        /// come from the audit state; the official template always uses white fill with black
        /// border and text.
        /// </summary>
        private static XRLabel CreateIdentityPanel(CpaAuditWorkingPaperModel model, float width, bool officialTemplate)
        {
            // State precedence is critical, then warning, then clear. For example, CriticalCount 0
            // and WarningCount 2 select the second colour in each of the three chains.
            var accent = officialTemplate ? Color.White
                : model.CriticalCount > 0 ? Color.FromArgb(254, 242, 242)
                : model.WarningCount > 0 ? Color.FromArgb(255, 251, 235)
                : Color.FromArgb(240, 253, 244);
            var stateBorder = officialTemplate ? Color.Black
                : model.CriticalCount > 0 ? Color.FromArgb(220, 38, 38)
                : model.WarningCount > 0 ? Color.FromArgb(217, 119, 6)
                : Color.FromArgb(22, 163, 74);
            var stateFore = officialTemplate ? Color.Black
                : model.CriticalCount > 0 ? Color.FromArgb(153, 27, 27)
                : model.WarningCount > 0 ? Color.FromArgb(146, 64, 14)
                : Color.FromArgb(22, 101, 52);

            // Only non-blank identity values are listed, each with its own prefix. The
            // extended-incorporation note is added when the model flag is set.
            var identityParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(model.TaxNumber))
                identityParts.Add(UiStrings.TaxNumberPrefix() + model.TaxNumber);
            if (!string.IsNullOrWhiteSpace(model.CommercialRegNo))
                identityParts.Add(UiStrings.CommercialRegPrefix() + model.CommercialRegNo);
            if (!string.IsNullOrWhiteSpace(model.ClientFileCode))
                identityParts.Add(UiStrings.ClientFileCodePrefix() + model.ClientFileCode);
            if (!string.IsNullOrWhiteSpace(model.AuditorFirmName))
                identityParts.Add(UiStrings.AuditorFirmPrefix() + model.AuditorFirmName);
            if (model.IsExtendedIncorporation)
                identityParts.Add(UiStrings.ExtendedIncorporationNote());

            // A null verdict summary becomes empty, and line-break markers are removed so the
            // summary stays on the first text line.
            var verdictLine = UiStrings.VerdictLinePrefix() + (model.OverallVerdictSummary ?? string.Empty).Replace(UiStrings.LineBreakMarker(), UiStrings.EmptyMarker());
            // Identity parts go on the same line as the verdict, separated by the identity
            // separator.
            if (identityParts.Count > 0)
                verdictLine += UiStrings.IdentitySeparator() + string.Join(UiStrings.IdentitySeparator(), identityParts);

            var benchmarkName = (model.MaterialityBenchmarkName ?? string.Empty).Replace(UiStrings.LineBreakMarker(), UiStrings.EmptyMarker());
            // Second line: benchmark name and amount, then overall materiality, performance
            // materiality and trivial threshold, each formatted by the shared amount helper.
            var extraLine = UiStrings.BenchmarkPrefix() + benchmarkName + UiStrings.BenchmarkAmountSeparator() + ArabicReportLayoutHelper.FormatSmartAmount(model.MaterialityBenchmarkAmount) + UiStrings.OverallMaterialityPrefix() + ArabicReportLayoutHelper.FormatSmartAmount(model.OverallMateriality) + UiStrings.PerformanceMaterialityPrefix() + ArabicReportLayoutHelper.FormatSmartAmount(model.PerformanceMateriality) + UiStrings.TrivialThresholdPrefix() + ArabicReportLayoutHelper.FormatSmartAmount(model.TrivialThreshold);

            // Starts 44 high but CanGrow lets it expand when the two lines wrap, while CanShrink
            // false keeps at least that height.
            return new XRLabel
            {
                LocationF = new PointF(0, 2),
                SizeF = new System.Drawing.SizeF(width, 44f),
                Text = verdictLine + Environment.NewLine + extraLine,
                Multiline = true,
                WordWrap = true,
                CanGrow = true,
                CanShrink = false,
                RightToLeft = RightToLeft.Yes,
                TextAlignment = TextAlignment.TopLeft,
                Padding = new PaddingInfo(8, 8, 5, 5),
                BackColor = accent,
                ForeColor = stateFore,
                Borders = BorderSide.All,
                BorderColor = stateBorder,
                BorderWidth = 1f,
                Font = new DXFont(officialTemplate ? UiStrings.OfficialFontFamily() : UiStrings.DefaultFontFamily(), officialTemplate ? 8.5f : 8.2f, DXFontStyle.Bold)
            };
        }

        /// <summary>
        /// Builds one section as a detail report band bound to its own DataTable. A title header
        /// and a column header are stacked above a detail row template whose cells bind to fields 0
        /// to n-1. The columns array length must match the data field count of the table.
        /// </summary>
        private static DetailReportBand AddDetailGroup(int group, string title, ColumnSpec[] columns,
            DataTable data, float width, float rowHeight, bool official)
        {
            // Level is the group counter, so sibling detail bands print in the order they were
            // created.
            var band = new DetailReportBand
            {
                Name = UiStrings.DetailGroupNamePrefix() + group.ToString(CultureInfo.InvariantCulture),
                Level = group,
                DataSource = data,
                DataMember = string.Empty
            };

            // The first group gets a 6-unit gap above its title and later groups get 10, so header
            // heights are 29 and 33.
            var titleHeight = group == 0 ? 6f : 10f;
            // Level 1 places this title header outside the level 0 column header. It is printed
            // once per group because RepeatEveryPage is false, and WithFirstDetail keeps it on the
            // same page as the first data row.
            var header = new GroupHeaderBand
            {
                Level = 1,
                HeightF = titleHeight + 23,
                RepeatEveryPage = false,
                GroupUnion = GroupUnion.WithFirstDetail,
                KeepTogether = true
            };
            // The title bar has no bottom border, so it joins the column header table directly
            // beneath it.
            header.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0, titleHeight),
                SizeF = new System.Drawing.SizeF(width, 23),
                Text = title,
                RightToLeft = RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleLeft,
                Padding = new PaddingInfo(8, 8, 2, 2),
                BackColor = official
                    ? Color.FromArgb(242, 244, 247)
                    : Color.FromArgb(241, 245, 249),
                ForeColor = official ? Color.Black : Color.FromArgb(15, 23, 42),
                Borders = BorderSide.Left | BorderSide.Top | BorderSide.Right,
                BorderColor = official ? Color.Black : Color.FromArgb(148, 163, 184),
                BorderWidth = official ? 0.9f : 0.8f,
                CanGrow = false,
                Font = new DXFont(official ? UiStrings.OfficialFontFamily() : UiStrings.DefaultFontFamily(), official ? 9.2f : 8.9f, DXFontStyle.Bold)
            });
            // Repeat column headings on every printed page. Title row stays once per group.
            var columnHeader = new GroupHeaderBand
            {
                Level = 0,
                HeightF = 25,
                RepeatEveryPage = true,
                GroupUnion = GroupUnion.WithFirstDetail,
                KeepTogether = true
            };
            // The table is built left-to-right in spec order and then passed to ReverseTable, in
            // the same way as the detail table below, so heading and data cells stay aligned.
            var headerTable = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new System.Drawing.SizeF(width, 25),
                RightToLeft = RightToLeft.No,
                Borders = BorderSide.All,
                BorderColor = official ? Color.Black : MelroliaAnalyticalReportStyle.HeaderBorder,
                BorderWidth = official ? 0.9f : 0.8f
            };
            var headerRow = new XRTableRow { HeightF = 25 };
            // Widths are normalised by the weight sum, so specs need not add to 1.0. A zero total
            // would divide by zero, and an empty columns array gives a row with no cells.
            var totalWeight = columns.Sum(c => c.Weight);
            for (int i = 0; i < columns.Length; i++)
            {
                var col = columns[i];
                var cellWidth = (col.Weight / totalWeight) * width;
                // Only free-text columns have left-aligned headings; every other kind is centered.
                var arabicText = col.Kind == CellStyle.ArabicText;
                headerRow.Cells.Add(new XRTableCell
                {
                    Text = col.Caption,
                    WidthF = cellWidth,
                    Multiline = false,
                    WordWrap = false,
                    CanGrow = false,
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = arabicText ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter,
                    BackColor = official ? Color.White : MelroliaAnalyticalReportStyle.HeaderBack,
                    ForeColor = official ? Color.Black : MelroliaAnalyticalReportStyle.HeaderFore,
                    Font = new DXFont(official ? UiStrings.OfficialFontFamily() : UiStrings.DefaultFontFamily(), official ? 8.6f : 8.3f, DXFontStyle.Bold),
                    Padding = new PaddingInfo(5, 5, 2, 2),
                    Borders = BorderSide.All,
                    BorderColor = official ? Color.Black : MelroliaAnalyticalReportStyle.HeaderBorder,
                    BorderWidth = official ? 0.9f : 0.8f
                });
            }
            headerTable.Rows.Add(headerRow);
            ArabicReportLayoutHelper.ReverseTable(headerTable);
            columnHeader.Controls.Add(headerTable);

            // Each data row starts at rowHeight, and wrapping cells below can make it taller.
            var detail = new DetailBand { HeightF = rowHeight, KeepTogether = true };
            var detailTable = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new System.Drawing.SizeF(width, rowHeight),
                RightToLeft = RightToLeft.No,
                Borders = BorderSide.Bottom | BorderSide.Left | BorderSide.Right,
                BorderColor = official ? Color.Black : Color.FromArgb(203, 213, 225),
                BorderWidth = official ? 0.65f : 0.65f
            };
            var dataRow = new XRTableRow { HeightF = rowHeight };
            // Uses the same width formula as the header loop, so each data cell lines up with its
            // heading.
            for (int i = 0; i < columns.Length; i++)
            {
                var col = columns[i];
                var w = (col.Weight / totalWeight) * width;
                // Field name prefix plus index, the same scheme DataTable uses. Column i therefore
                // shows data field i, and the verdict column is never displayed.
                var fieldName = UiStrings.DataFieldPrefix() + i.ToString(CultureInfo.InvariantCulture);
                // Text, metric and status cells wrap and may grow the row. Code and amount cells
                // stay on one line.
                var wrapCell = col.Kind == CellStyle.ArabicText || col.Kind == CellStyle.MetricCenter || col.Kind == CellStyle.StatusBadge;
                var cell = new XRTableCell
                {
                    WidthF = w,
                    CanGrow = wrapCell,
                    CanShrink = false,
                    Multiline = wrapCell,
                    WordWrap = wrapCell,
                    Font = new DXFont(official ? UiStrings.OfficialFontFamily() : UiStrings.DefaultFontFamily(), official ? 8.2f : 8f,
                        col.BoldBody ? DXFontStyle.Bold : DXFontStyle.Regular),
                    ForeColor = Color.Black,
                    BackColor = Color.White,
                    Padding = new PaddingInfo(5, 5, 2, 2),
                    Borders = BorderSide.Bottom | BorderSide.Left | BorderSide.Right,
                    BorderColor = official ? Color.Black : Color.FromArgb(203, 213, 225),
                    BorderWidth = 0.65f,
                    Tag = col
                };
                switch (col.Kind)
                {
                    // CanGrow is set to false after the amount helper runs, so amounts never grow
                    // the row, whatever the helper sets.
                    case CellStyle.AmountRight:
                        ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
                        cell.CanGrow = false;
                        break;
                    case CellStyle.CodeCenter:
                        cell.RightToLeft = RightToLeft.No;
                        cell.TextAlignment = TextAlignment.MiddleCenter;
                        break;
                    case CellStyle.StatusBadge:
                    case CellStyle.MetricCenter:
                        cell.RightToLeft = RightToLeft.Yes;
                        cell.TextAlignment = TextAlignment.MiddleCenter;
                        break;
                    default:
                        cell.RightToLeft = RightToLeft.Yes;
                        cell.TextAlignment = TextAlignment.MiddleLeft;
                        break;
                }

                // Binds the cell text to the field by an expression built from the shared field
                // name.
                cell.ExpressionBindings.Add(new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.FieldReferenceOpen() + fieldName + UiStrings.FieldReferenceClose()));
                dataRow.Cells.Add(cell);
            }

            // Runs before each data row prints. It reads the verdict of the current row of this
            // group's data source and paints every cell, using the verdict colour only for specs
            // marked ColorByVerdict. It returns early when the row or current record is missing or
            // the table has no verdict column.
            void ApplyVerdictColors(object sender, System.ComponentModel.CancelEventArgs e)
            {
                var row = sender as XRTableRow;
                var current = band.GetCurrentRow() as DataRowView;
                if (row == null || current == null || !current.Row.Table.Columns.Contains(UiStrings.VerdictColumnName()))
                    return;

                // The stored int is cast back to the enum. Values outside the named cases get the
                // default text colour from BandColor and a white fill from RowBackColor.
                var verdict = (AuditCheckVerdict)Convert.ToInt32(current[UiStrings.VerdictColumnName()], CultureInfo.InvariantCulture);
                var fore = BandColor(verdict);
                var back = RowBackColor(verdict);
                foreach (XRTableCell rowCell in row.Cells)
                {
                    var spec = rowCell.Tag as ColumnSpec;
                    rowCell.BackColor = back;
                    rowCell.ForeColor = spec != null && spec.ColorByVerdict ? fore : Color.Black;
                }
            }

            // Verdict colouring is attached only in the analytical template. Official rows keep
            // the black text on white set above.
            if (!official)
                dataRow.BeforePrint += ApplyVerdictColors;
            detailTable.Rows.Add(dataRow);
            ArabicReportLayoutHelper.ReverseTable(detailTable);
            detail.Controls.Add(detailTable);

            // Title header, column header and detail are added in that order to the group's own
            // band collection.
            band.Bands.Add(header);
            band.Bands.Add(columnHeader);
            band.Bands.Add(detail);
            return band;
        }

        /// <summary>
        /// Column 0 is the int verdict and is followed by dataColumns string fields named with the
        /// shared prefix and index. For example, dataColumns 5 gives the verdict plus fields 0 to
        /// 4.
        /// </summary>
        private static DataTable DataTable(string name, int dataColumns)
        {
            var t = new DataTable(name);
            t.Columns.Add(UiStrings.VerdictColumnName(), typeof(int));
            for (int i = 0; i < dataColumns; i++)
                t.Columns.Add(UiStrings.DataFieldPrefix() + i.ToString(CultureInfo.InvariantCulture), typeof(string));
            return t;
        }

        /// <summary>
        /// A null list gives an empty table with the full column set, so the group still prints its
        /// headings. Null strings become empty.
        /// </summary>
        private static DataTable ComplianceTable(string name, IList<AuditComplianceRow> rows)
        {
            var t = DataTable(name, 5);
            if (rows == null) return t;
            foreach (var r in rows)
            {
                t.Rows.Add((int)r.Verdict, r.Code ?? string.Empty, r.CheckTitle ?? string.Empty,
                    r.MeasuredValue ?? string.Empty, r.VerdictText ?? string.Empty,
                    r.AuditorNote ?? string.Empty);
            }

            return t;
        }

        /// <summary>
        /// The first field shows the invariant name, or falls back to the check description when
        /// the name is blank, and to empty when both are missing.
        /// </summary>
        private static DataTable TieOutTable(IList<AuditTieOutRow> rows)
        {
            var t = DataTable(UiStrings.TieOutTableName(), 7);
            if (rows == null) return t;
            foreach (var r in rows)
            {
                t.Rows.Add((int)r.Verdict,
                    string.IsNullOrWhiteSpace(r.InvariantName) ? r.CheckDescription ?? string.Empty : r.InvariantName,
                    r.LeftSide ?? string.Empty,
                    r.LeftAmountText ?? string.Empty,
                    r.RightSide ?? string.Empty,
                    r.RightAmountText ?? string.Empty,
                    r.DiffText ?? string.Empty,
                    r.VerdictText ?? string.Empty);
            }

            return t;
        }

        /// <summary>
        /// One row per anomaly account with the verdict cast to int. Null text values become empty.
        /// </summary>
        private static DataTable AnomalyTable(IList<AuditAnomalyAccountRow> rows)
        {
            var t = DataTable(UiStrings.AnomalyTableName(), 5);
            if (rows == null) return t;
            foreach (var r in rows)
            {
                t.Rows.Add((int)r.Verdict, r.AccountCode ?? string.Empty, r.AccountName ?? string.Empty,
                    r.ExpectedNature ?? string.Empty,
                    r.BalanceText ?? string.Empty, r.AuditClassification ?? string.Empty);
            }

            return t;
        }

        /// <summary>
        /// Every ratio row stores the constant verdict 1 instead of a per-row value.
        /// </summary>
        private static DataTable RatioTable(IList<AuditRatioRow> rows)
        {
            var t = DataTable(UiStrings.RatioTableName(), 4);
            if (rows == null) return t;
            foreach (var r in rows)
            {
                t.Rows.Add(1, r.RatioName ?? string.Empty, r.FormulaHint ?? string.Empty,
                    r.CurrentValueText ?? string.Empty, r.BenchmarkOrReading ?? string.Empty);
            }

            return t;
        }

        /// <summary>
        /// Text colour for verdict-coloured cells: one colour each for critical, warning and pass,
        /// and a fourth for any other value.
        /// </summary>
        private static Color BandColor(AuditCheckVerdict verdict)
        {
            switch (verdict)
            {
                case AuditCheckVerdict.Critical: return Color.FromArgb(185, 28, 28);
                case AuditCheckVerdict.Warning: return Color.FromArgb(161, 98, 7);
                case AuditCheckVerdict.Pass: return Color.FromArgb(22, 101, 52);
                default: return Color.FromArgb(30, 64, 175);
            }
        }

        /// <summary>
        /// Row fill: critical and warning have their own fills and every other verdict gets white.
        /// </summary>
        private static Color RowBackColor(AuditCheckVerdict verdict)
        {
            if (verdict == AuditCheckVerdict.Critical) return Color.FromArgb(254, 242, 242);
            if (verdict == AuditCheckVerdict.Warning) return Color.FromArgb(255, 251, 235);
            return Color.White;
        }

        /// <summary>
        /// The key combines the format string with the current user id, so each user keeps a
        /// separate choice. Stored values match case-insensitively, and empty, unknown or failed
        /// lookups return true for the official template.
        /// </summary>
        private static bool ResolvePrintPreferenceDefaultOfficial()
        {
            try
            {
                var userId = FinancialReportUserPreferencesService.ResolveCurrentUserId();
                var saved = UserDocumentPrintPreferenceStore.Get(
                    string.Format(UiStrings.PreferenceKeyFormat(), userId), string.Empty);
                if (string.Equals(saved, UiStrings.AnalyticalPreferenceValue(), StringComparison.OrdinalIgnoreCase))
                    return false;
                if (string.Equals(saved, UiStrings.OfficialPreferenceValue(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
                // Default: official template.
            }

            return true;
        }

        /// <summary>
        /// Stores the chosen template under the same per-user key used when reading it back. Any
        /// failure is swallowed, so printing goes on regardless.
        /// </summary>
        private static void SaveLastPrintPreference(bool officialTemplate)
        {
            try
            {
                var userId = FinancialReportUserPreferencesService.ResolveCurrentUserId();
                UserDocumentPrintPreferenceStore.Set(
                    string.Format(UiStrings.PreferenceKeyFormat(), userId),
                    officialTemplate ? UiStrings.OfficialPreferenceValue() : UiStrings.AnalyticalPreferenceValue());
            }
            catch
            {
                // Best-effort only.
            }
        }

        /// <summary>
        /// Opens the exported file in its associated application through the shell. A blank or
        /// missing path returns at once, and launch errors are swallowed.
        /// </summary>
        private static void OpenExportedFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return;

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // Best-effort only.
            }
        }

        /// <summary>
        /// Immutable description of one report column. Weight is relative to the other specs in the
        /// same array, BoldBody sets the body font weight, and ColorByVerdict opts the cell into
        /// verdict text colour.
        /// </summary>
        private sealed class ColumnSpec
        {
            public string Caption { get; }
            public float Weight { get; }
            public CellStyle Kind { get; }
            public bool BoldBody { get; }
            public bool ColorByVerdict { get; }

            public ColumnSpec(string caption, float weight, CellStyle kind, bool bold = false, bool colorByVerdict = false)
            {
                Caption = caption;
                Weight = weight;
                Kind = kind;
                BoldBody = bold;
                ColorByVerdict = colorByVerdict;
            }
        }

        /// <summary>
        /// Picks alignment, wrapping and direction for a data cell in AddDetailGroup; ArabicText
        /// also left-aligns the heading.
        /// </summary>
        private enum CellStyle
        {
            ArabicText,
            CodeCenter,
            StatusBadge,
            AmountRight,
            MetricCenter
        }

        /// <summary>
        /// The outcome of the print dialog. Cancel also covers closing the window without pressing
        /// an action button.
        /// </summary>
        private enum ReportAction
        {
            Cancel,
            Preview,
            PrintDirect,
            ExportPdf,
            ExportWord
        }

        /// <summary>
        /// Shows a modal WPF window with two template cards and action buttons. The
        /// selectedOfficial parameter is captured and changed by card clicks, and its final value
        /// is returned with the action even on cancel.
        /// </summary>
        private static (ReportAction Action, bool OfficialTemplate) ShowPrintModeDialog(
            IWin32Window owner,
            bool selectedOfficial)
        {
            // Stays Cancel unless an action button click sets it.
            var chosen = ReportAction.Cancel;
            var win = new System.Windows.Window
            {
                Title = UiStrings.PrintDialogTitle(),
                Width = 590,
                SizeToContent = System.Windows.SizeToContent.Height,
                WindowStartupLocation = owner != null
                    ? System.Windows.WindowStartupLocation.CenterOwner
                    : System.Windows.WindowStartupLocation.CenterScreen,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(248, 250, 252)),
                FontFamily = new System.Windows.Media.FontFamily(UiStrings.DialogFontFamily())
            };
            // Setting the WPF window's owner to the WinForms handle keeps the dialog tied to that
            // window. It is skipped when no owner exists or the handle is zero.
            if (owner != null && owner.Handle != IntPtr.Zero)
            {
                var interop = new System.Windows.Interop.WindowInteropHelper(win) { Owner = owner.Handle };
            }
            var panel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(20, 18, 20, 16)
            };

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = UiStrings.DialogHeading(),
                FontSize = 15.5,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(15, 23, 42))
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = UiStrings.DialogHint(),
                FontSize = 11.8,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(100, 116, 139)),
                Margin = new System.Windows.Thickness(0, 3, 0, 14)
            });

            // Three columns: two equal star-sized card columns with a fixed 12-unit gap between
            // them.
            var templateGrid = new System.Windows.Controls.Grid
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 16)
            };
            templateGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
            });
            templateGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(12)
            });
            templateGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
            });

            // Declared before the lambda and the local function so that both can capture them.
            // They are assigned when the cards are created below.
            System.Windows.Controls.Border officialCard = null;
            System.Windows.Controls.Border analyticalCard = null;
            System.Windows.Controls.TextBlock officialCheck = null;
            System.Windows.Controls.TextBlock analyticalCheck = null;
            Action refreshSelection = null;

            // Restyles both cards from the current selectedOfficial value: accent border, thicker
            // outline, fill and a visible check on the chosen card, idle styling on the other. The
            // null checks let it run safely before a card exists.
            refreshSelection = () =>
            {
                var accent = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(37, 99, 235));
                var idle = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(203, 213, 225));
                var fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(239, 246, 255));

                if (officialCard != null)
                {
                    officialCard.BorderBrush = selectedOfficial ? accent : idle;
                    officialCard.BorderThickness = new System.Windows.Thickness(selectedOfficial ? 2 : 1);
                    officialCard.Background = selectedOfficial ? fill : System.Windows.Media.Brushes.White;
                    if (officialCheck != null)
                        officialCheck.Visibility = selectedOfficial
                            ? System.Windows.Visibility.Visible
                            : System.Windows.Visibility.Collapsed;
                }

                if (analyticalCard != null)
                {
                    analyticalCard.BorderBrush = !selectedOfficial ? accent : idle;
                    analyticalCard.BorderThickness = new System.Windows.Thickness(!selectedOfficial ? 2 : 1);
                    analyticalCard.Background = !selectedOfficial ? fill : System.Windows.Media.Brushes.White;
                    if (analyticalCheck != null)
                        analyticalCheck.Visibility = !selectedOfficial
                            ? System.Windows.Visibility.Visible
                            : System.Windows.Visibility.Collapsed;
                }
            };

            // Local functions can be called before their position in the method. The out parameter
            // hands back each card's check mark so refreshSelection can show or hide it.
            officialCard = CreateTemplateSelectionCard(
                UiStrings.OfficialCardTitle(),
                UiStrings.OfficialCardDescription(),
                isOfficialCard: true,
                out officialCheck);

            analyticalCard = CreateTemplateSelectionCard(
                UiStrings.AnalyticalCardTitle(),
                UiStrings.AnalyticalCardDescription(),
                isOfficialCard: false,
                out analyticalCheck);

            System.Windows.Controls.Grid.SetColumn(officialCard, 0);
            System.Windows.Controls.Grid.SetColumn(analyticalCard, 2);
            templateGrid.Children.Add(officialCard);
            templateGrid.Children.Add(analyticalCard);
            panel.Children.Add(templateGrid);
            // Called once after both cards exist, so the saved preference is highlighted when the
            // window opens.
            refreshSelection();

            var buttons = new System.Windows.Controls.WrapPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            };

            // Preview is the default button, so pressing Enter picks it.
            buttons.Children.Add(CreateActionButton(UiStrings.PreviewButtonText(),
                System.Windows.Media.Color.FromRgb(37, 99, 235),
                System.Windows.Media.Colors.White, ReportAction.Preview, isDefault: true));
            buttons.Children.Add(CreateActionButton(UiStrings.ExportPdfButtonText(),
                System.Windows.Media.Color.FromRgb(5, 150, 105),
                System.Windows.Media.Colors.White, ReportAction.ExportPdf));
            buttons.Children.Add(CreateActionButton(UiStrings.ExportWordButtonText(),
                System.Windows.Media.Color.FromRgb(30, 64, 175),
                System.Windows.Media.Colors.White, ReportAction.ExportWord));
            buttons.Children.Add(CreateActionButton(UiStrings.PrintDirectButtonText(),
                System.Windows.Media.Colors.White,
                System.Windows.Media.Color.FromRgb(15, 23, 42), ReportAction.PrintDirect));

            // IsCancel lets Escape or this button close the window with a false result, which is
            // mapped to Cancel.
            var cancel = new System.Windows.Controls.Button
            {
                Content = UiStrings.CancelButtonText(),
                Height = 36,
                Padding = new System.Windows.Thickness(14, 0, 14, 0),
                Margin = new System.Windows.Thickness(0, 0, 0, 6),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(100, 116, 139)),
                BorderThickness = new System.Windows.Thickness(0),
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand,
                IsCancel = true
            };
            buttons.Children.Add(cancel);

            panel.Children.Add(buttons);

            // Builds a clickable card with a check mark docked beside the title and a wrapping
            // description. A click records which template the card stands for and restyles both
            // cards.
            System.Windows.Controls.Border CreateTemplateSelectionCard(
                string title,
                string description,
                bool isOfficialCard,
                out System.Windows.Controls.TextBlock check)
            {
                var body = new System.Windows.Controls.StackPanel();
                var header = new System.Windows.Controls.DockPanel();
                check = new System.Windows.Controls.TextBlock
                {
                    Text = UiStrings.CheckMark(),
                    FontSize = 11,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(29, 78, 216)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                System.Windows.Controls.DockPanel.SetDock(check, System.Windows.Controls.Dock.Left);
                header.Children.Add(check);
                header.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = title,
                    FontSize = 13.8,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(15, 23, 42))
                });
                body.Children.Add(header);
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = description,
                    FontSize = 11.4,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(71, 85, 105)),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 6, 0, 0)
                });

                var card = new System.Windows.Controls.Border
                {
                    CornerRadius = new System.Windows.CornerRadius(10),
                    Padding = new System.Windows.Thickness(14, 12, 14, 12),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = body
                };

                // Changes the captured parameter, which is the value returned when the dialog
                // closes.
                card.MouseLeftButtonDown += (sender, e) =>
                {
                    selectedOfficial = isOfficialCard;
                    refreshSelection();
                };

                return card;
            }

            // Each button records its action and closes the dialog with a true result.
            // White-background buttons get a neutral border so they stay visible; other buttons
            // use their fill colour as the border.
            System.Windows.Controls.Button CreateActionButton(
                string text,
                System.Windows.Media.Color background,
                System.Windows.Media.Color foreground,
                ReportAction act,
                bool isDefault = false)
            {
                var b = new System.Windows.Controls.Button
                {
                    Content = text,
                    Height = 36,
                    Padding = new System.Windows.Thickness(14, 0, 14, 0),
                    Margin = new System.Windows.Thickness(0, 0, 8, 6),
                    Background = new System.Windows.Media.SolidColorBrush(background),
                    Foreground = new System.Windows.Media.SolidColorBrush(foreground)
                };
                b.BorderBrush = background == System.Windows.Media.Colors.White
                    ? new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(203, 213, 225))
                    : new System.Windows.Media.SolidColorBrush(background);
                b.BorderThickness = new System.Windows.Thickness(1);
                b.FontWeight = System.Windows.FontWeights.SemiBold;
                b.FontSize = 12.2;
                b.Cursor = System.Windows.Input.Cursors.Hand;
                b.IsDefault = isDefault;
                b.Click += (sender, e) =>
                {
                    chosen = act;
                    win.DialogResult = true;
                };
                return b;
            }

            win.Content = panel;
            var result = win.ShowDialog();
            // Only a true result keeps the chosen action. A false or null result becomes Cancel,
            // while the template selection is returned in both cases.
            return result == true ? (chosen, selectedOfficial) : (ReportAction.Cancel, selectedOfficial);
        }
    }
}
