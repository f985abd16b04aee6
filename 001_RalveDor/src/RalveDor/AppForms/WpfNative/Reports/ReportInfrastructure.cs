/*
 * Routes one report request to print, preview, PDF, Excel or CSV output after checking
 * permissions, data and an official-output risk gate, and hosts the report surface in a form; the
 * alias above lets MelroliaReportHost name DaqiqReportHost in every file of the project. Run is
 * the entry point: it checks permissions and data, then sends Excel to ExportExcel, Export to
 * ExportWithFormatChoice and every other action to PrintLike, turning any exception into a Failed
 * result. PrintLike picks a template, applies the OfficialGate policy, resolves page settings from
 * print profiles, builds an XtraReport and either saves it as PDF or hands it to the print center.
 * DaqiqReportHost creates its surface from the host's permissions and cancels the surface's
 * pending work when the form closes.
 */
global using MelroliaReportHost = RalveDor.AppForms.WpfNative.Reports.DaqiqReportHost;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Card;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppReports.Common;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;
using XrHorzAlignment = DevExpress.XtraPrinting.HorzAlignment;
using XrPageOrientation = DevExpress.XtraPrinting.PageOrientation;
using XrPaperKind = System.Drawing.Printing.PaperKind;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed partial class ReportOutputService
    {
        /// <summary>
        /// Optional builder. When it is null or does not support the chosen template, PrintLike
        /// uses _fallbackBuilder instead.
        /// </summary>
        private readonly IReportPrintBuilder _builder;
        private readonly IReportExcelWriter _excel;
        private readonly GridReportPrintBuilder _fallbackBuilder = new GridReportPrintBuilder();
        /// <summary>
        /// With the ConfirmOnDanger default, official output for a report whose validation blocks
        /// it needs user confirmation. BlockOnDanger refuses it outright and stamps non-official
        /// output. Any other value lets it through without a prompt.
        /// </summary>
        public ReportOfficialGate OfficialGate { get; set; } = ReportOfficialGate.ConfirmOnDanger;
        /// <summary>
        /// When true, the Excel save dialog also offers CSV as a second filter.
        /// </summary>
        public bool OfferCsv { get; set; } = true;
        /// <summary>
        /// Only the Excel writer gets a default. A null print builder stays null and falls back per
        /// call.
        /// </summary>
        public ReportOutputService(IReportPrintBuilder printBuilder = null, IReportExcelWriter excelWriter = null)
        {
            _builder = printBuilder;
            _excel = excelWriter ?? new ReportExcelWriter();
        }
        public ReportOutputResult Run(
            System.Windows.Forms.IWin32Window owner,
            ReportOutputAction action,
            ReportOutputRequest request,
            ReportOutputPermissions permissions)
        {
            // A null permissions object means ReportOutputPermissions.All.
            var gates = permissions ?? ReportOutputPermissions.All;
            // Excel and Export are export actions. Print, Preview, Pdf and any other action are
            // checked against CanPrint.
            bool exportAction = action == ReportOutputAction.Excel || action == ReportOutputAction.Export;
            // Export is checked before the data check, so a user without export rights sees the
            // denial rather than a no-data warning. Excel without export rights is denied only
            // after the data check.
            if (action == ReportOutputAction.Export && !gates.CanExport)
            {
                return PermissionDenied(owner, exportAction);
            }
            // A null request or one without data ends here with NoData, before the print or export
            // permission check.
            if (request == null || !request.HasData)
            {
                ReportMessages.Warning(owner, T(
                    "لا توجد بيانات مطابقة لعرضها أو تصديرها.",
                    "There is no matching data to show or export."), T("التقرير", "Report"));
                return new ReportOutputResult(ReportOutputStatus.NoData, T("لا توجد بيانات مطابقة.", "No matching data."));
            }
            // Example: a Pdf action with CanPrint false returns Denied with the print message. An
            // Excel action with CanExport false returns Denied with the export message.
            if (exportAction ? !gates.CanExport : !gates.CanPrint)
            {
                return PermissionDenied(owner, exportAction);
            }
            // Dialog, writer and builder exceptions become Failed results with a user message
            // instead of propagating to the caller.
            try
            {
                switch (action)
                {
                    case ReportOutputAction.Excel:
                        return ExportExcel(owner, request);
                    case ReportOutputAction.Export:
                        return ExportWithFormatChoice(owner, request, gates);
                    default:
                        return PrintLike(owner, action, request);
                }
            }
            catch (IOException ioex)
            {
                LogReportingException(ioex, action, request, T("تعذر إنشاء ملف التقرير.", "Unable to create the report file."));
                ReportMessages.Error(owner, T("تعذر إجراء طلب التقرير.", "Unable to process the report request."), T("خطأ", "Error"));
                return new ReportOutputResult(ReportOutputStatus.Failed, ioex.Message);
            }
            catch (Exception ex)
            {
                LogReportingException(ex, action, request, T("تعذر إجراء طلب التقرير.", "Unable to process the report request."));
                ReportMessages.Error(owner, T("تعذر إجراء طلب التقرير.", "Unable to process the report request.")
                    + Environment.NewLine + DaqiqErrorHandling.ToUserFriendlyMessage(ex, T("تعذر تنفيذ طلب التقرير.", "Unable to process the report request."), DaqiqErrorCategory.Reporting),
                    T("خطأ", "Error"));
                return new ReportOutputResult(ReportOutputStatus.Failed, ex.Message);
            }
        }
        /// <summary>
        /// Example: a blank profileKey becomes PeoplesProfileKey. A profile with Landscape true and
        /// a blank ReportSize gives Landscape true and PaperSize "A4". When no profile is returned,
        /// paper and margins keep the ReportPrintSettings defaults.
        /// </summary>
        public static ReportPrintSettings ResolvePrintSettings(
            string profileKey,
            DaqiqPrintTemplate template,
            bool preferLandscape)
        {
            string key = string.IsNullOrWhiteSpace(profileKey) ? RalveDor.AppReports.Common.StandardGridPrintExportService.PeoplesProfileKey : profileKey;
            var settings = new ReportPrintSettings
            {
                Template = template,
                ProfileKey = key,
                Landscape = preferLandscape
            };
            var printConfig = RalveDor.Models.SettingsService.Printing.PrintProfiles.GetProfileOrGlobal(key);
            if (printConfig != null)
            {
                // This is an OR, so a profile can force landscape but can never force portrait
                // when the caller prefers landscape.
                settings.Landscape = preferLandscape || printConfig.Landscape;
                settings.PaperSize = string.IsNullOrWhiteSpace(printConfig.ReportSize) ? "A4" : printConfig.ReportSize;
                settings.MarginLeftMm = printConfig.MarginLeftMm;
                settings.MarginRightMm = printConfig.MarginRightMm;
                settings.MarginTopMm = printConfig.MarginTopMm;
                settings.MarginBottomMm = printConfig.MarginBottomMm;
            }
            return settings;
        }
        /// <summary>
        /// Saves as Excel or, when OfferCsv allows it, as CSV, choosing by the filter or the typed
        /// extension.
        /// </summary>
        private ReportOutputResult ExportExcel(System.Windows.Forms.IWin32Window owner, ReportOutputRequest request)
        {
            // FilterIndex is 1-based, so with OfferCsv the Excel filter is 1 and CSV is 2.
            using (var dlg = new System.Windows.Forms.SaveFileDialog
            {
                Filter = OfferCsv ? "Excel (.xlsx)|*.xlsx|CSV (.csv)|*.csv" : T("ملفات Excel (*.xlsx)|*.xlsx", "Excel (*.xlsx)|*.xlsx"),
                Title = T("حفظ تصدير ", "Export ") + (request.Title ?? T("التقرير", "Report")) + (OfferCsv ? T("", "") : T(" إلى Excel", " to Excel")),
                FileName = request.FileStem() + T(".xlsx", ".xlsx"),
                RestoreDirectory = true
            })
            {
                if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                {
                    return new ReportOutputResult(ReportOutputStatus.Cancelled);
                }
                // Example: typing "a.csv" under the Excel filter gives CSV. Choosing filter 2 with
                // "a.xlsx" also gives CSV, and the path is changed to "a.csv".
                bool wantCsv = OfferCsv &&
                               (dlg.FilterIndex == 2 ||
                                string.Equals(Path.GetExtension(dlg.FileName), T(".csv", ".csv"), StringComparison.OrdinalIgnoreCase));
                if (wantCsv)
                {
                    string csvPath = string.Equals(Path.GetExtension(dlg.FileName), T(".csv", ".csv"), StringComparison.OrdinalIgnoreCase)
                        ? dlg.FileName
                        : Path.ChangeExtension(dlg.FileName, T(".csv", ".csv"));
                    // This CSV path uses ReportCsvWriter, unlike ExportCsv, which goes through
                    // StandardGridPrintExportService.WriteCsv.
                    new ReportCsvWriter().Write(csvPath, request);
                    return new ReportOutputResult(ReportOutputStatus.Done, T("تم تصدير التقرير بصيغة CSV.", "The report was exported as CSV."), csvPath);
                }
                // Any other name is written by _excel at the exact chosen path, whatever its
                // extension.
                _excel.Write(dlg.FileName, request);
                return new ReportOutputResult(ReportOutputStatus.Done, T("تم تصدير التقرير إلى Excel.", "The report was exported to Excel."), dlg.FileName);
            }
        }
        /// <summary>
        /// Shows a warning and returns Denied. The text says export or print depending on
        /// exportAction.
        /// </summary>
        private static ReportOutputResult PermissionDenied(System.Windows.Forms.IWin32Window owner, bool exportAction)
        {
            string message = exportAction
                ? T("هذا المستخدم لا يملك صلاحية التصدير لهذا التقرير.", "This user is not allowed to export this report.")
                : T("هذا المستخدم لا يملك صلاحية الطباعة لهذا التقرير.", "This user is not allowed to print this report.");
            ReportMessages.Warning(owner, message, T("صلاحيات التقرير", "Report Permissions"));
            return new ReportOutputResult(ReportOutputStatus.Denied, message);
        }
        /// <summary>
        /// Asks for format and template in one dialog. PDF is offered only when printing is
        /// allowed. The gate text appears only when OfficialGateMessage returns one.
        /// </summary>
        private ReportOutputResult ExportWithFormatChoice(System.Windows.Forms.IWin32Window owner, ReportOutputRequest request, ReportOutputPermissions gates)
        {
            var choice = DaqiqPrintChoiceDialog.AskExport(
                owner,
                defaultTemplate: request.DefaultTemplate,
                reportKey: request.ReportKey,
                reportTitle: request.Title,
                options: new DaqiqExportOptions
                {
                    Formats = gates.CanPrint
                        ? DaqiqExportFormats.Excel | DaqiqExportFormats.Pdf | DaqiqExportFormats.Csv
                        : DaqiqExportFormats.Excel | DaqiqExportFormats.Csv,
                    Text = DaqiqPrintChoiceText.ForOfficialGate(OfficialGateMessage(request))
                });
            if (choice.IsCancelled) return new ReportOutputResult(ReportOutputStatus.Cancelled);
            switch (choice.Format)
            {
                case DaqiqExportFormat.Pdf:
                    // CanPrint is checked again, so a Pdf choice never bypasses the print
                    // permission. The denial uses the print wording.
                    if (!gates.CanPrint) return PermissionDenied(owner, false);
                    // A Standard template returned here makes PrintLike open its own template
                    // dialog a second time.
                    return PrintLike(owner, ReportOutputAction.Pdf, request, choice.Template);
                case DaqiqExportFormat.Csv:
                    return ExportCsv(owner, request);
                case DaqiqExportFormat.Excel:
                // Excel and any unrecognised format go to ExportExcel, which may still offer CSV
                // when OfferCsv is set.
                default:
                    return ExportExcel(owner, request);
            }
        }
        /// <summary>
        /// Writes CSV through the shared grid export service, using columns built from the request.
        /// </summary>
        private static ReportOutputResult ExportCsv(System.Windows.Forms.IWin32Window owner, ReportOutputRequest request)
        {
            using (var dlg = new System.Windows.Forms.SaveFileDialog
            {
                Filter = T("ملف CSV (*.csv)|*.csv", "CSV (*.csv)|*.csv"),
                Title = T("حفظ تصدير ", "Export ") + (request.Title ?? T("التقرير", "Report")) + T(" إلى CSV", " to CSV"),
                FileName = request.FileStem() + T(".csv", ".csv"),
                RestoreDirectory = true
            })
            {
                if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                {
                    return new ReportOutputResult(ReportOutputStatus.Cancelled);
                }
                // The extension is forced to .csv, so "r.txt" is saved as "r.csv".
                string csvPath = Path.ChangeExtension(dlg.FileName, T(".csv", ".csv"));
                var table = ReportTableBuilder.ToDataTable(request, indentCaptions: false);
                var csvColumns = BuildCsvColumnsFromRequest(request);
                // Carries report metadata for WriteCsv. DateFrom and DateTo are null when the
                // request has no Query.
                var standard = new RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext
                {
                    Code = request.ReportKey,
                    Title = request.Title,
                    SubTitle = request.SubTitle,
                    DateFrom = request.Query?.DateFrom,
                    DateTo = request.Query?.DateTo,
                    PreferLandscape = request.PreferLandscape
                };
                RalveDor.AppReports.Common.StandardGridPrintExportService.WriteCsv(table, csvColumns, csvPath, standard);
                return new ReportOutputResult(ReportOutputStatus.Done, T("تم تصدير التقرير بصيغة CSV.", "The report was exported as CSV."), csvPath);
            }
        }
        /// <summary>
        /// Column order is an optional Code column, the Caption column, an optional Note column,
        /// then the visible and exportable request columns in their given order. The width weights
        /// 0.90, 2.60 and 0.50 are relative shares.
        /// </summary>
        private static System.Collections.Generic.List<RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition> BuildCsvColumnsFromRequest(ReportOutputRequest request)
        {
            var cols = new System.Collections.Generic.List<RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition>();
            if (request.ShowCodeColumn)
            {
                cols.Add(new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = "Code",
                    Caption = request.CodeCaption,
                    DataType = RalveDor.AppReports.Common.StandardGridPrintExportService.ColumnDataType.Text,
                    WidthWeight = 0.90f,
                    Alignment = DevExpress.Utils.HorzAlignment.Center
                });
            }
            cols.Add(new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
            {
                FieldName = "Caption",
                Caption = request.CaptionCaption,
                DataType = RalveDor.AppReports.Common.StandardGridPrintExportService.ColumnDataType.Text,
                WidthWeight = 2.60f,
                Alignment = DevExpress.Utils.HorzAlignment.Near
            });
            if (request.ShowNoteColumn)
            {
                cols.Add(new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = "Note",
                    Caption = request.NoteCaption,
                    DataType = RalveDor.AppReports.Common.StandardGridPrintExportService.ColumnDataType.Text,
                    WidthWeight = 0.50f,
                    Alignment = DevExpress.Utils.HorzAlignment.Center
                });
            }
            // A null Columns list is treated as empty, giving only the fixed columns.
            foreach (var definition in (request.Columns ?? new System.Collections.Generic.List<ReportColumnDefinition>()).Where(c => c.Visible && c.Exportable))
            {
                var col = definition.ToPrintColumn();
                // The filter already kept only visible definitions, so the converted print column
                // is marked visible explicitly.
                col.Visible = true;
                cols.Add(col);
            }
            return cols;
        }
        /// <summary>
        /// Shared path for Pdf, Print, Preview and any other non-export action.
        /// </summary>
        private ReportOutputResult PrintLike(System.Windows.Forms.IWin32Window owner, ReportOutputAction action, ReportOutputRequest request, DaqiqPrintTemplate? selectedTemplate = null)
        {
            DaqiqPrintTemplate template;
            // Only a preselected non-Standard template skips the choice dialog. A null or Standard
            // template always asks.
            if (selectedTemplate.HasValue && selectedTemplate.Value != DaqiqPrintTemplate.Standard)
            {
                template = selectedTemplate.Value;
            }
            else
            {
                // ✅ مبدأ واحد صريح: الاختيار قبل الطباعة/التصدير في كل شاشة تقارير.
                var picked = DaqiqPrintChoiceDialog.Ask(
                    owner,
                    defaultTemplate: request.DefaultTemplate,
                    reportKey: request.ReportKey,
                    reportTitle: request.Title,
                    text: DaqiqPrintChoiceText.ForOfficialGate(OfficialGateMessage(request)));
                if (picked.IsCancelled) return new ReportOutputResult(ReportOutputStatus.Cancelled);
                template = picked.Template;
            }
            // ✅ حاجز الصدق: لا توليد الرسمي لقائمة بها مخاطر يقينية — يُرفع للمدير لقراره.
            if (template == DaqiqPrintTemplate.Official
                && request.Validation != null
                && request.Validation.BlocksOfficialOutput)
            {
                // Under BlockOnDanger, the warning lists the danger messages and the result is
                // Denied.
                if (OfficialGate == ReportOfficialGate.BlockOnDanger)
                {
                    string blocked = T(
                        "النسخة الرسمية مرفوضة: توجد مخاطر يقينية في القائمة.",
                        "Official output rejected: the report has blocking/danger warnings.")
                        + Environment.NewLine + Environment.NewLine
                        + OfficialGateMessage(request);
                    ReportMessages.Warning(owner, blocked, T("مخاطر تمنع الطباعة الرسمية", "Blocked Report Warnings"));
                    return new ReportOutputResult(ReportOutputStatus.Denied, blocked);
                }
                // Under ConfirmOnDanger, declining returns Cancelled and accepting continues with
                // the official template.
                if (OfficialGate == ReportOfficialGate.ConfirmOnDanger
                    && !ReportMessages.Confirm(owner,
                        T("توجد مخاطر تمنع النسخة الرسمية.", "There are risks that block the official output.")
                        + Environment.NewLine
                        + T(
                            "النسخة الرسمية سترفع المخاطر إلى قائمة المدير للتسوية. هل تريد المتابعة؟",
                            "The official output will raise these risks for manager review. Continue?"),
                        T("مخاطر تمنع الطباعة الرسمية", "Blocked Report Warnings")))
                {
                    return new ReportOutputResult(ReportOutputStatus.Cancelled);
                }
            }

            // Page settings come from the request's profile key, the chosen template and its
            // landscape preference.
            var pageSettings = ResolvePrintSettings(request.ProfileKey, template, request.PreferLandscape);
            var builder = _builder != null && _builder.Supports(template)
                ? _builder
                : (IReportPrintBuilder)_fallbackBuilder;
            // The using block disposes the built report after output or on an early return.
            using (XtraReport report = builder.Build(request, pageSettings))
            {
                // A null report throws, and Run turns the exception into a Failed result.
                if (report == null)
                    throw new InvalidOperationException(ReportOutputService.T("لم يُنشأ قالب التقرير.", "Report template was not created."));
                // ✅ ختم النسخة التنفيذية (غير الرسمية) بشريط NOT APPROVED عندما يحتوي التقرير
                // على مخاطر تمنع النسخة الرسمية.
                if (template != DaqiqPrintTemplate.Official
                    && request.Validation != null
                    && request.Validation.BlocksOfficialOutput
                    && OfficialGate == ReportOfficialGate.BlockOnDanger)
                {
                    RalveDor.AppReports.Accounts.FinancialStatementOfficialGate.MarkNotApproved(report);
                }

                if (action == ReportOutputAction.Pdf)
                {
                    using (var dialog = new System.Windows.Forms.SaveFileDialog
                    {
                        Filter = T("ملف PDF (*.pdf)|*.pdf", "PDF (*.pdf)|*.pdf"),
                        Title = T("حفظ تصدير ", "Export ") + (request.Title ?? T("التقرير", "Report")) + T(" إلى PDF", " to PDF"),
                        FileName = request.FileStem(template == DaqiqPrintTemplate.Official
                            ? T("رسمي", "Official")
                            : T("تنفيذي", "Executive")) + ".pdf",
                        RestoreDirectory = true
                    })
                        {
                            if (dialog.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                            {
                                return new ReportOutputResult(ReportOutputStatus.Cancelled);
                            }
                            // The template permission is checked only after a file is chosen. A
                            // denial returns Denied without writing the file.
                            if (!DaqiqReportTemplatePermission.EnsureAllowed(report, owner))
                            {
                                return new ReportOutputResult(ReportOutputStatus.Denied,
                                    T("لا تملك صلاحية حفظة الختم التنفيذية لطباعة/تصدير هذا التقرير.",
                                        "You do not have the Executive stamp keeper permission to print/export this report."));
                            }
                            // ✅ نفس خط أنابيب شريط التقارير.
                            DaqiqPrintCenterService.ApplyReportPipeline(report, pageSettings.ProfileKey, true);
                            report.ExportToPdf(dialog.FileName);
                            return new ReportOutputResult(ReportOutputStatus.Done, T("تم تصدير التقرير إلى PDF.", "The report was exported to PDF."), dialog.FileName);
                        }
                    }
                    // ✅ نفس نافذة معاينة الطباعة في كل شاشات التقارير (بدل printer.Print مباشر).
                    DaqiqPrintCenterService.PrintOrPreview(report, pageSettings.ProfileKey,
                                      forcePreview: action == ReportOutputAction.Preview ? (bool?)null : true,
                                      preserveReportPaper: true);
                    // Print and Preview return Done with no message or path.
                    return new ReportOutputResult(ReportOutputStatus.Done);
                }
        }
        /// <summary>
        /// Returns null unless BlockOnDanger is set and validation blocks official output.
        /// Otherwise it composes the texts of the Danger-severity messages only, so under
        /// ConfirmOnDanger the dialogs get no gate text.
        /// </summary>
        private string OfficialGateMessage(ReportOutputRequest request)
        {
            // يظهر فقط عند حجب النسخة الرسمية بسبب مخاطر يقينية.
            if (OfficialGate != ReportOfficialGate.BlockOnDanger || request == null || request.Validation == null || !request.Validation.BlocksOfficialOutput)
            {
                return null;
            }
            return RalveDor.AppReports.Accounts.FinancialStatementOfficialGate.Compose(
                request.Validation.Messages
                    .Where(m => m.Severity == ReportValidationStatus.Danger)
                    .Select(m => m.Text));
        }
        /// <summary>
        /// The log context reads "Report output service: &lt;action&gt; - &lt;key&gt;", with an
        /// empty key when the request is null.
        /// </summary>
        private static void LogReportingException(Exception ex, ReportOutputAction action, ReportOutputRequest request, string friendlyMessage)
        {
            DaqiqErrorHandling.TryLogException(
                ex,
                DaqiqErrorCategory.Printing,
                T("خدمة مخرجات جديدة: ", "Report output service: ") + action.ToString() + T(" - ", " - ") + (request != null ? request.ReportKey : string.Empty),
                null,
                T("ReportOutputService.RunInternal", "ReportOutputService.RunInternal"),
                friendlyMessage);
        }
    }

    /// <summary>
    /// Immutable permission triple. ToOutput keeps only print and export, dropping CanView.
    /// </summary>
    public sealed class ReportPermissions
    {
        public ReportPermissions(bool canView, bool canPrint, bool canExport)
        {
            CanView = canView;
            CanPrint = canPrint;
            CanExport = canExport;
        }
        public bool CanView { get; }
        public bool CanPrint { get; }
        public bool CanExport { get; }
        public ReportOutputPermissions ToOutput() { return new ReportOutputPermissions(CanPrint, CanExport); }
    }

    /// <summary>
    /// Subclasses supply LegacyPermissionKey and CreateReportSurface, and the host adapts the
    /// surface to the settings-section lifecycle.
    /// </summary>
    public class DaqiqReportHost : SettingsSectionHostBase
    {
        private IReportSurface _surface;
        /// <summary>No-op legacy compatibility. Returns an empty value and performs no DB work.</summary>
        protected virtual string LegacyPermissionKey { get { return string.Empty; } }
        /// <summary>
        /// ReportGuideKey and the sealed PermissionKey both return LegacyPermissionKey, which is
        /// empty unless overridden.
        /// </summary>
        public string ReportGuideKey { get { return LegacyPermissionKey; } }
        /// <summary>
        /// Prefers the surface's non-blank guide key, otherwise falls back to LegacyPermissionKey.
        /// </summary>
        public string ActiveGuideKey
        {
            get
            {
                return _surface == null || string.IsNullOrWhiteSpace(_surface.ActiveGuideKey)
                    ? LegacyPermissionKey : _surface.ActiveGuideKey;
            }
        }
        protected sealed override string PermissionKey { get { return LegacyPermissionKey; } }
        /// <summary>
        /// Built from PR on each read. A null PR yields all-false permissions.
        /// </summary>
        public ReportPermissions Permissions
        {
            get
            {
                var pr = PR;
                return pr != null
                    ? new ReportPermissions(pr.CanView, pr.CanPrint, pr.CanExport)
                    : new ReportPermissions(false, false, false);
            }
        }
        protected IReportSurface Surface { get { return _surface; } }
        protected virtual IReportSurface CreateReportSurface(ReportPermissions permissions) { return null; }
        /// <summary>
        /// canEdit is ignored. _surface is assigned before the type check, and a null surface
        /// returns a null element without error.
        /// </summary>
        protected sealed override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            _surface = CreateReportSurface(Permissions);
            if (_surface == null) return null;
            var element = _surface as System.Windows.UIElement;
            if (element == null)
                throw new InvalidOperationException(ReportOutputService.T("يجب أن يكون سطح التقرير عنصر WPF.", "Report surface must be a WPF element."));
            return element;
        }
        /// <summary>
        /// Runs InitializeReport only when a surface was created.
        /// </summary>
        protected sealed override void InitializeSurfaceContent()
        {
            if (_surface != null) _surface.InitializeReport();
        }
        /// <summary>
        /// Ignored when the form is disposed or the title is blank. Otherwise the trimmed title
        /// becomes the form text.
        /// </summary>
        public void UpdateTitle(string title)
        {
            if (IsDisposed || string.IsNullOrWhiteSpace(title)) return;
            Text = title.Trim();
        }
        /// <summary>
        /// CancelSurface runs on both closing and closed, so the surface must tolerate
        /// CancelPendingWork being called more than once.
        /// </summary>
        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            CancelSurface();
            base.OnFormClosing(e);
        }
        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            CancelSurface();
            base.OnFormClosed(e);
        }
        /// <summary>
        /// Only ObjectDisposedException is swallowed, so closing with an already disposed surface
        /// does not throw. Other exceptions propagate.
        /// </summary>
        private void CancelSurface()
        {
            if (_surface == null) return;
            try { _surface.CancelPendingWork(); }
            catch (ObjectDisposedException) { }
        }
    }
}
