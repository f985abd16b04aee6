/*
 * Gathers everything a report output needs: identification, query, value columns, body and summary
 * rows, header chips, validation state and layout defaults, plus optional extra sections. FromGrid
 * snapshots a StatementGrid into a request. Printing code then reads AllRows, SubTitle and the
 * column captions, while FileStem derives an export file name stem from the title, key and query.
 * ReportOutputSection describes an additional block with its own columns and rows.
 * ReportPrintSettings carries the template, orientation, paper size and millimetre margins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.AppReports.Common;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed class ReportOutputRequest
    {
        public string ReportKey { get; set; }
        public string Title { get; set; }
        public string CompanyName { get; set; }
        public ReportQuery Query { get; set; }
        /// <summary>
        /// Collections default to empty lists, but their setters accept null. HasData, SubTitle and
        /// AllRows all treat a null list as empty.
        /// </summary>
        public IReadOnlyList<ReportColumnDefinition> Columns { get; set; } = new List<ReportColumnDefinition>();
        public IReadOnlyList<StatementRow> Rows { get; set; } = new List<StatementRow>();
        public IReadOnlyList<StatementRow> SummaryRows { get; set; } = new List<StatementRow>();
        public IReadOnlyList<ReportChip> HeaderChips { get; set; } = new List<ReportChip>();
        public ReportValidationState Validation { get; set; } = ReportValidationState.Empty;
        public ReportAmountFormat AmountFormat { get; set; }
        public bool ShowNoteColumn { get; set; }
        /// <summary>
        /// By default the code column is shown and the note column is hidden.
        /// </summary>
        public bool ShowCodeColumn { get; set; } = true;
        public string CodeCaption { get; set; } = Localization2.UiStrings.DAs();
        public string CaptionCaption { get; set; } = Localization2.UiStrings.wd();
        public string NoteCaption { get; set; } = Localization2.UiStrings.iVk();
        public MelroliaPrintTemplate DefaultTemplate { get; set; } = MelroliaPrintTemplate.Official;
        public bool PreferLandscape { get; set; } = true;
        public string ProfileKey { get; set; } = Localization2.UiStrings.BlL();
        public object Payload { get; set; }
        public IReadOnlyList<ReportOutputSection> ExtraSections { get; set; } = new List<ReportOutputSection>();

        /// <summary>
        /// The result is true when either list has at least one row, so a report holding only
        /// summary rows still counts as having data.
        /// </summary>
        public bool HasData => (Rows != null && Rows.Count > 0) || (SummaryRows != null && SummaryRows.Count > 0);

        public string SubTitle
        {
            get
            {
                // Blank or whitespace chip texts are dropped before joining, so no empty segments
                // appear. Null or empty chips give an empty string.
                return string.Join(Localization2.UiStrings.EHK(), (HeaderChips ?? new List<ReportChip>()).Select(f => f.PlainText).Where(f => !string.IsNullOrWhiteSpace(f)));
            }
        }

        /// <summary>
        /// Body rows come before summary rows, and ToDataTable adds table rows in this same order.
        /// </summary>
        public IEnumerable<StatementRow> AllRows => (Rows ?? new List<StatementRow>()).Concat(SummaryRows ?? new List<StatementRow>());

        public static ReportOutputRequest FromGrid(
            string reportKey,
            string title,
            ReportQuery query,
            StatementGrid grid,
            IEnumerable<ReportChip> chips,
            ReportValidationState validation)
        {
            // A null grid throws, whereas null chips and a null validation fall back to empty
            // values.
            if (grid == null)
            {
                throw new ArgumentNullException(Localization2.UiStrings.Ht());
            }

            // ToList copies each sequence, so the request holds its own lists of the grid's rows
            // and columns. Only visible columns are taken. Layout defaults, ProfileKey, Payload,
            // CompanyName and ExtraSections keep their initial values.
            return new ReportOutputRequest
            {
                ReportKey = reportKey,
                Title = title,
                Query = query,
                Columns = grid.ValueColumns.Where(f => f.Visible).ToList(),
                Rows = grid.Rows.ToList(),
                SummaryRows = grid.SummaryRows.ToList(),
                AmountFormat = grid.AmountFormat,
                HeaderChips = chips?.ToList() ?? new List<ReportChip>(),
                Validation = validation ?? ReportValidationState.Empty,
                ShowCodeColumn = grid.ShowCodeColumn,
                CodeCaption = grid.CodeHeader,
                CaptionCaption = grid.CaptionHeader,
                ShowNoteColumn = grid.ShowNoteColumn,
                NoteCaption = grid.NoteHeader
            };
        }

        public string FileStem(string suffix = null)
        {
            // The query choice is read with a first key; when that yields blank and a query
            // exists, a second key is tried.
            var qch = Query?.Choice(Localization2.UiStrings.iVX(), null);
            if (string.IsNullOrWhiteSpace(qch) && Query != null)
            {
                qch = Query.Choice(Localization2.UiStrings.iVx(), null);
            }

            // Without a query the cost centre id is 0 and every other query part is null.
            var qccid = Query?.CostCenterId ?? 0;
            var qccc = Query?.CostCenterCaption;
            var qfy = Query?.FiscalYear?.Name;
            DateTime? qdti = Query?.DateTo;
            DateTime? qdfr = Query?.DateFrom;
            // Any extra section with non-blank narrative text marks the stem as having extra
            // content.
            var hasExtra = (ExtraSections ?? new List<ReportOutputSection>()).Any(x => x != null && !string.IsNullOrWhiteSpace(x.NarrativeText));
            // The suffix decides only when no section has narrative, the suffix is non-blank and
            // ReportKey matches one specific key case-insensitively. In that case the trimmed
            // suffix is compared ordinally with a fixed string, and FinancialPackageService
            // resolves the flag from that match.
            if (!hasExtra && !string.IsNullOrWhiteSpace(suffix) && string.Equals(ReportKey, Localization2.UiStrings.ahh(), StringComparison.OrdinalIgnoreCase))
            {
                hasExtra = FinancialPackageService.ResolveDisclosureNotesVisibility(string.Equals(suffix.Trim(), Localization2.UiStrings.Cuc(), StringComparison.Ordinal));
            }

            return FinancialExportFileNameBuilder.BuildStandaloneReportStem(Title, ReportKey, qch, qccid, qccc, hasExtra, suffix, qfy, qdti, qdfr);
        }
    }

    /// <summary>
    /// An extra block with its own columns and rows. Its NarrativeText feeds the extra-content flag
    /// in FileStem.
    /// </summary>
    public sealed class ReportOutputSection
    {
        public string Title { get; set; }
        public IReadOnlyList<ReportColumnDefinition> Columns { get; set; } = new List<ReportColumnDefinition>();
        public IReadOnlyList<StatementRow> Rows { get; set; } = new List<StatementRow>();
        public IReadOnlyList<StatementRow> SummaryRows { get; set; } = new List<StatementRow>();
        public string CodeCaption { get; set; } = Localization2.UiStrings.DAs();
        public string CaptionCaption { get; set; } = Localization2.UiStrings.wd();
        public bool ShowCode { get; set; } = true;
        public ReportAmountFormat AmountFormat { get; set; }
        public string FootNote { get; set; }
        public string NarrativeText { get; set; }

        public IEnumerable<StatementRow> AllRows => (Rows ?? new List<StatementRow>()).Concat(SummaryRows ?? new List<StatementRow>());
    }

    /// <summary>
    /// Margins are in millimetres, defaulting to 10 left and right and 12 top and bottom.
    /// </summary>
    public sealed class ReportPrintSettings
    {
        public MelroliaPrintTemplate Template { get; set; }
        public bool Landscape { get; set; }
        public string ProfileKey { get; set; }
        public string PaperSize { get; set; } = Localization2.UiStrings.OQ();
        public int MarginLeftMm { get; set; } = 10;
        public int MarginRightMm { get; set; } = 10;
        public int MarginTopMm { get; set; } = 12;
        public int MarginBottomMm { get; set; } = 12;
    }
}
