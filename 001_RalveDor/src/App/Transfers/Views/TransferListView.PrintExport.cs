/*
 * Builds the transfer list's line grid columns, opens the transfer editor, and produces the list's
 * print preview, PDF export and file export. Each toolbar action first checks the current
 * permission record and shows a toast when the right is missing. Printing and PDF go through the
 * shared print service with three pieces built here from the same includeCost flag: a report
 * context, a data table of the visible rows, and matching column definitions. The file export
 * pairs a caption-named table with a saver that writes either CSV or a typed workbook. Editor
 * windows are tracked in a set so their close events can be unhooked when the view shuts down.
 */
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using Localization2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Form = System.Windows.Forms.Form;
using UserControl = System.Windows.Controls.UserControl;

namespace App.Transfers.Views
{
    internal sealed partial class TransferListView : UserControl
    {
        /// <summary>
        /// Rebuilds the line grid from scratch, so calling it again when permissions change leaves
        /// no stale columns. The two optional pairs sit between the quantity column and the
        /// trailing three columns, so their flags shift the positions of everything after them.
        /// </summary>
        private void BuildLineColumns(bool showCostColumns, bool showExtraColumns)
        {
            // Clears the grid first, because the Add calls only append and a second build would
            // otherwise duplicate every column.
            _linesGrid.Columns.Clear(); FormKit.AddColumn(_linesGrid, UiStrings.DHM(), UiStrings.xu(), 36, null, true, false, false);
            FormKit.AddRoleColumn(_linesGrid, UiStrings.ItemCodeField(), UiStrings.DescriptionHeader(), MelroliaColumnRole.PrimaryText, 140, null, false);
            FormKit.AddColumn(_linesGrid, UiStrings.ItemNameField(), UiStrings.XJ(), 70, null, false, false, false);
            FormKit.AddColumn(_linesGrid, UiStrings.QuantityAltField(), UiStrings.Xj(), 80, UiStrings.baM(), true, false, false);
            // The two extra columns get their own SortMemberPath, so sorting on them uses that
            // path rather than the bound field.
            if (showExtraColumns) { FormKit.AddColumn(_linesGrid, UiStrings.dhR(), UiStrings.DDD(), 92, null, true, false, false).SortMemberPath = UiStrings.IF(); FormKit.AddColumn(_linesGrid, UiStrings.NY(), UiStrings.ItemCodeHeader(), 100, null, true, false, false).SortMemberPath = UiStrings.ezY(); }
            if (showCostColumns) { FormKit.AddColumn(_linesGrid, UiStrings.fUj(), UiStrings.fVb(), 90, null, false, false, false); FormKit.AddColumn(_linesGrid, UiStrings.fwd(), UiStrings.fTQ(), 96, null, true, false, false).SortMemberPath = UiStrings.ezx(); }
            FormKit.AddColumn(_linesGrid, UiStrings.My(), UiStrings.bwF(), 90, null, false, false, false);
            FormKit.AddColumn(_linesGrid, UiStrings.MZ(), UiStrings.XI(), 110, null, false, false, false);
            FormKit.AddRoleColumn(_linesGrid, UiStrings.ChE(), UiStrings.Ha(), MelroliaColumnRole.Description, 130, null, false);
            // Runs after every column is added, so the minimum widths apply to the optional
            // columns as well.
            EnsureColumnMinWidths(_linesGrid);
        }
        /// <summary>Ouvre l’éditeur de fiche transfert en mode nouveau.</summary>
        private void CreateNewTransfer()
        {
            // Ignored while a load is in progress, so an editor is never opened over a half-filled
            // list.
            if (_working) return;
            PermissionRecord permission = GetCurrentPermission(); if (permission is null || !permission.CanAdd) { ShowToast(UiStrings.fWw()); return; }
            // Hooks any editor windows straight after opening one, so the list can react when that
            // editor is closed.
            try { FrmStoreTransfer.OpenNew(); RefreshAfterEditorChange(); }
            catch (Exception ex) { LogError(ex, MelroliaErrorCategory.Inventory, UiStrings.fwE(), UiStrings.fwe(), null); _main.ShowErrorAlert(UiStrings.fwF()); }
        }
        /// <summary>Ouvre l’éditeur de fiche transfert sur la ligne sélectionnée.</summary>
        private void EditSelectedTransfer()
        {
            // Checks run in this order: view right, then a selected row, then the
            // closed-fiscal-year rule. Each failure shows its own toast and stops.
            if (_working) return;
            PermissionRecord permission = GetCurrentPermission(); if (permission is null || !permission.CanView) { ShowToast(UiStrings.gT()); return; }
            TransferListRow row = SelectedRow; if (row is null) { ShowToast(UiStrings.fWX()); return; }
            // A row in a closed fiscal year can still be opened by users with the edit right;
            // users with only the view right are stopped here.
            if (row.IsFiscalYearClosed && !permission.CanEdit) { ShowToast(UiStrings.fwf()); return; }
            try { FrmStoreTransfer.OpenForEdit(row.TransferID, row.TransferNo); RefreshAfterEditorChange(); }
            catch (Exception ex) { LogError(ex, MelroliaErrorCategory.Inventory, UiStrings.fwG(), UiStrings.fwg(), row.TransferID.ToString(CultureInfo.InvariantCulture)); _main.ShowErrorAlert(UiStrings.fwH()); }
        }
        /// <summary>
        /// Hooks once now and once more at ApplicationIdle. An editor form that only reaches
        /// OpenForms later in the message loop is still caught on the second pass.
        /// </summary>
        private void RefreshAfterEditorChange() { HookOpenEditors(); Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(HookOpenEditors)); }
        /// <summary>
        /// Subscribes to FormClosed on each open transfer editor not already tracked.
        /// </summary>
        private void HookOpenEditors()
        {
            // Skips the work after ShutdownView, which matters for the idle callback queued by
            // RefreshAfterEditorChange that can fire after shutdown.
            if (_shutdown) return;
            // The open-forms list is copied first, so the loop runs on a snapshot. The handler is
            // attached only when Add succeeds, so an editor seen on both passes is subscribed
            // once, not twice.
            foreach (FrmStoreTransfer editor in System.Windows.Forms.Application.OpenForms.OfType<FrmStoreTransfer>().ToList()) if (!editor.IsDisposed && _hookedEditors.Add(editor)) editor.FormClosed += OnEditorFormClosed;
        }
        /// <summary>
        /// Logs under the Printing category at Error severity, then shows an alert instead of a
        /// toast.
        /// </summary>
        private void LogPrintError(Exception ex) { MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, UiStrings.fwh(), UiStrings.afV(), null, UiStrings.fwI(), null, null, null, MelroliaErrorSeverity.Error); _main.ShowErrorAlert(UiStrings.fwi()); }
        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars reports with an underscore; a
        /// null name becomes an empty string. For example, "A/B" becomes "A_B" on systems where '/'
        /// is invalid.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            StringBuilder builder = new StringBuilder(name ?? string.Empty);
            foreach (char invalid in Path.GetInvalidFileNameChars()) builder.Replace(invalid, '_');
            return builder.ToString();
        }
        private void PrintPreview()
        {
            // Printing needs the print right only. Whether the cost column appears depends on the
            // separate view-cost right.
            PermissionRecord permission = GetCurrentPermission(); if (permission is null || !permission.CanPrint) { ShowToast(UiStrings.ejz()); return; }
            // One includeCost value feeds both the table and the column list, so the cost field
            // and its column definition are always present or absent together.
            try { bool includeCost = permission.CanViewCost; _printing.ShowPrintPreview(_owner, BuildReportContext(), BuildPreviewTable(includeCost), BuildPrintColumns(includeCost), null); }
            catch (Exception ex) { LogError(ex, MelroliaErrorCategory.Printing, UiStrings.fwJ(), UiStrings.fwj(), null); ShowToast(UiStrings.fwK()); }
        }
        private void ShowPrintSettings()
        {
            if (_working) return;
            PermissionRecord permission = GetCurrentPermission(); if (permission is null || !permission.CanPrint) { ShowToast(UiStrings.ejz()); return; }
            try
            {
                // A null result from the dialog means the user cancelled, so the confirmation
                // toast is skipped.
                if (MelroliaPrintChoiceDialog.AskDocumentSettings(_owner, MelroliaPrintScope.StoreDocument) == null) return;
                _toast.Show(UiStrings.fUq(), true);
            }
            catch (Exception ex) { LogError(ex, MelroliaErrorCategory.Printing, UiStrings.fwk(), UiStrings.fUr(), null); ShowToast(UiStrings.fwL()); }
        }

        // ─── Export: PDF via standard service ──────────────────────────────────
        private void ExportPdf() => ExportReport(null);
        /// <summary>
        /// A null template lets the print service use its default layout; ExportPdf always passes
        /// null.
        /// </summary>
        private void ExportReport(StandardGridPrintExportService.ReportTemplate? template)
        {
            // Export is gated by its own export right, separate from the print right.
            PermissionRecord permission = GetCurrentPermission(); if (permission is null || !permission.CanExport) { ShowToast(UiStrings.BMG()); return; }
            try { bool includeCost = permission.CanViewCost; _printing.ExportToPdfWithDialog(_owner, BuildReportContext(), BuildPreviewTable(includeCost), BuildPrintColumns(includeCost), template); }
            catch (Exception ex) { LogError(ex, MelroliaErrorCategory.Printing, UiStrings.fwl(), UiStrings.fwM(), null); ShowToast(UiStrings.fwm()); }
        }
        /// <summary>Builds the standard print/PDF report context: code, title, filter subtitle and date range.</summary>
        private StandardGridPrintExportService.ReportContext BuildReportContext() => new StandardGridPrintExportService.ReportContext
        {
            Code = UiStrings.fwN(),
            Title = UiStrings.afv(),
            SubTitle = BuildSubTitle(),
            DateFrom = _dpFrom.SelectedDate,
            DateTo = _dpTo.SelectedDate,
            PreferLandscape = true,
            ForceRightToLeftColumnOrder = true
        };

        /// <summary>Human-readable filter list for print/PDF header.</summary>
        private string BuildSubTitle()
        {
            // Each active filter adds one label-plus-value part. Chip filters count as active at 0
            // or above, combo filters only when the selected ID is above 0, and text boxes only
            // when not blank.
            List<string> parts = new List<string>();
            if (_typeFilter >= 0) parts.Add(UiStrings.Lo() + GetChipTooltip(_typeChips, _typeFilter));
            if (_statusFilter >= 0) parts.Add(UiStrings.LP() + GetChipTooltip(_statusChips, _statusFilter));
            if (GetSelectedId(_cmbFiscal) > 0) parts.Add(UiStrings.bEe() + _cmbFiscal.Text);
            if (GetSelectedId(_cmbSource) > 0) parts.Add(UiStrings.fvj() + _cmbSource.Text);
            if (GetSelectedId(_cmbDest) > 0) parts.Add(UiStrings.fvJ() + _cmbDest.Text);
            if (GetSelectedId(_cmbCreator) > 0) parts.Add(UiStrings.fvU() + _cmbCreator.Text);
            // The number text is trimmed before use. For example, "  T12 " appears as "T12" after
            // its label.
            if (!string.IsNullOrWhiteSpace(_txtNo.Text)) parts.Add(UiStrings.fwn() + _txtNo.Text.Trim());
            if (!string.IsNullOrWhiteSpace(_txtQuick.Text)) parts.Add(UiStrings.fwO() + _txtQuick.Text.Trim());
            // The row count is always the last part, even when no filter is set. A null view
            // counts as 0.
            parts.Add(UiStrings.fWv() + (_view == null ? 0 : _view.Count).ToString(UiStrings.FX(), CultureInfo.InvariantCulture));
            // For example, with only a type filter and the number "T12", the result is three parts
            // joined by the separator string: type, number, and count.
            return string.Join(UiStrings.Ddt(), parts);
        }
        /// <summary>
        /// Returns the chip's tooltip as text, or an empty string when no chip has that key.
        /// </summary>
        private static string GetChipTooltip(Dictionary<int, Button> chips, int key)
        {
            Button chip;
            return chips.TryGetValue(key, out chip) ? Convert.ToString(chip.ToolTip, CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
        }
        /// <summary>Builds the standard print content rows from the visible rows.</summary>
        private DataTable BuildPreviewTable(bool includeCost)
        {
            DataTable table = new DataTable(UiStrings.fwN());
            _ = table.Columns.Add(UiStrings.Dak(), typeof(int));
            _ = table.Columns.Add(UiStrings.fvW(), typeof(string));
            _ = table.Columns.Add(UiStrings.fvw(), typeof(DateTime));
            _ = table.Columns.Add(UiStrings.fvx(), typeof(string));
            _ = table.Columns.Add(UiStrings.fvY(), typeof(string));
            _ = table.Columns.Add(UiStrings.fvy(), typeof(string));
            _ = table.Columns.Add(UiStrings.cuD(), typeof(decimal));
            // Without the cost right the table has 12 columns; with it, 13.
            if (includeCost) _ = table.Columns.Add(UiStrings.ma(), typeof(decimal));
            _ = table.Columns.Add(UiStrings.Cre(), typeof(string));
            _ = table.Columns.Add(UiStrings.HB(), typeof(DateTime));
            _ = table.Columns.Add(UiStrings.cvm(), typeof(string));
            _ = table.Columns.Add(UiStrings.fWq(), typeof(string));
            _ = table.Columns.Add(UiStrings.HA(), typeof(string));

            // Numbers the rows 1, 2, 3 in visible order, so the printed numbering follows the
            // current filter and sort rather than the row's stored number.
            int i = 0;
            foreach (TransferListRow row in GetVisibleRows())
            {
                DataRow dr = table.NewRow();
                dr[UiStrings.Dak()] = ++i;
                dr[UiStrings.fvW()] = row.TransferNo;
                // A missing date is stored as DBNull, because a DateTime column cannot hold null.
                dr[UiStrings.fvw()] = row.TransferDate.HasValue ? row.TransferDate.Value : (object)DBNull.Value;
                dr[UiStrings.fvx()] = row.TransferTypeName;
                dr[UiStrings.fvY()] = row.SourceStoreName;
                dr[UiStrings.fvy()] = row.DestStoreName;
                dr[UiStrings.cuD()] = row.TotalQty;
                if (includeCost) dr[UiStrings.ma()] = row.TotalCost;
                dr[UiStrings.Cre()] = row.CreatedByName;
                dr[UiStrings.HB()] = row.CreatedAt.HasValue ? row.CreatedAt.Value : (object)DBNull.Value;
                dr[UiStrings.cvm()] = row.StatusText;
                dr[UiStrings.fWq()] = row.FiscalStatusText;
                // Uses the one-line notes form, so a multi-line note does not stretch a printed
                // row.
                dr[UiStrings.HA()] = row.NotesOneLine;
                table.Rows.Add(dr);
            }
            return table;
        }
        /// <summary>
        /// Defines the printed columns in the same order as BuildPreviewTable, with relative width
        /// weights and alignment. Numbers align far, and codes, dates and status are centred.
        /// </summary>
        private static List<StandardGridPrintExportService.GridColumnDefinition> BuildPrintColumns(bool includeCost)
        {
            List<StandardGridPrintExportService.GridColumnDefinition> cols = new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                CreateColumnDefinition(UiStrings.Dak(), UiStrings.NoHeader(), StandardGridPrintExportService.ColumnDataType.Integer, 0.4f, DevExpress.Utils.HorzAlignment.Center),
                CreateColumnDefinition(UiStrings.fvW(), UiStrings.Zk(), StandardGridPrintExportService.ColumnDataType.Text, 0.95f, DevExpress.Utils.HorzAlignment.Center),
                CreateColumnDefinition(UiStrings.fvw(), UiStrings.wf(), StandardGridPrintExportService.ColumnDataType.Date, 0.8f, DevExpress.Utils.HorzAlignment.Center, UiStrings.gv()),
                CreateColumnDefinition(UiStrings.fvx(), UiStrings.Eel(), StandardGridPrintExportService.ColumnDataType.Text, 1f, DevExpress.Utils.HorzAlignment.Near),
                CreateColumnDefinition(UiStrings.fvY(), UiStrings.fTK(), StandardGridPrintExportService.ColumnDataType.Text, 1f, DevExpress.Utils.HorzAlignment.Near),
                CreateColumnDefinition(UiStrings.fvy(), UiStrings.fTL(), StandardGridPrintExportService.ColumnDataType.Text, 1f, DevExpress.Utils.HorzAlignment.Near),
                CreateColumnDefinition(UiStrings.cuD(), UiStrings.ftV(), StandardGridPrintExportService.ColumnDataType.Number, 0.85f, DevExpress.Utils.HorzAlignment.Far, UiStrings.bEG())
            };
            // Added here, between quantity and creator, to match where BuildPreviewTable places
            // the cost field.
            if (includeCost)
            {
                cols.Add(CreateColumnDefinition(UiStrings.ma(), UiStrings.fWk(), StandardGridPrintExportService.ColumnDataType.Amount, 0.95f, DevExpress.Utils.HorzAlignment.Far));
            }
            cols.Add(CreateColumnDefinition(UiStrings.Cre(), UiStrings.fWF(), StandardGridPrintExportService.ColumnDataType.Text, 0.95f, DevExpress.Utils.HorzAlignment.Near));
            cols.Add(CreateColumnDefinition(UiStrings.HB(), UiStrings.Hb(), StandardGridPrintExportService.ColumnDataType.Date, 0.8f, DevExpress.Utils.HorzAlignment.Center, UiStrings.gv()));
            cols.Add(CreateColumnDefinition(UiStrings.cvm(), UiStrings.bUC(), StandardGridPrintExportService.ColumnDataType.Text, 0.65f, DevExpress.Utils.HorzAlignment.Center));
            cols.Add(CreateColumnDefinition(UiStrings.fWq(), UiStrings.fWR(), StandardGridPrintExportService.ColumnDataType.Text, 0.7f, DevExpress.Utils.HorzAlignment.Center));
            cols.Add(CreateColumnDefinition(UiStrings.HA(), UiStrings.Ha(), StandardGridPrintExportService.ColumnDataType.Text, 1.4f, DevExpress.Utils.HorzAlignment.Near));
            return cols;
        }
        /// <summary>
        /// The format is optional and stays null for columns that take the service's default
        /// formatting.
        /// </summary>
        private static StandardGridPrintExportService.GridColumnDefinition CreateColumnDefinition(string field, string caption, StandardGridPrintExportService.ColumnDataType dataType, float weight, DevExpress.Utils.HorzAlignment alignment, string format = null)
        {
            return new StandardGridPrintExportService.GridColumnDefinition { FieldName = field, Caption = caption, DataType = dataType, WidthWeight = weight, Alignment = alignment, FormatString = format };
        }

        /// <summary>Builds the export table from the given rows with localized column names.</summary>
        internal static DataTable BuildExportTable(IList<TransferListRow> rows, bool includeCost)
        {
            DataTable data = new DataTable(UiStrings.fwN());
            _ = data.Columns.Add(UiStrings.NoHeader(), typeof(int));
            _ = data.Columns.Add(UiStrings.Zk(), typeof(string));
            _ = data.Columns.Add(UiStrings.wf(), typeof(DateTime));
            _ = data.Columns.Add(UiStrings.Eel(), typeof(string));
            _ = data.Columns.Add(UiStrings.fTK(), typeof(string));
            _ = data.Columns.Add(UiStrings.fTL(), typeof(string));
            _ = data.Columns.Add(UiStrings.ftV(), typeof(decimal));
            if (includeCost) _ = data.Columns.Add(UiStrings.fWk(), typeof(decimal));
            _ = data.Columns.Add(UiStrings.fWF(), typeof(string));
            _ = data.Columns.Add(UiStrings.Hb(), typeof(DateTime));
            _ = data.Columns.Add(UiStrings.bUC(), typeof(string));
            _ = data.Columns.Add(UiStrings.fWR(), typeof(string));
            _ = data.Columns.Add(UiStrings.Ha(), typeof(string));
            foreach (TransferListRow row in rows)
            {
                List<object> vals = new List<object>
                {
                    row.RowNumber,
                    row.TransferNo,
                    row.TransferDate.HasValue ? row.TransferDate.Value : (object)DBNull.Value,
                    row.TransferTypeName,
                    row.SourceStoreName,
                    row.DestStoreName,
                    row.TotalQty
                };
                // Added only with the cost column, so every value after it keeps its position in
                // both layouts.
                if (includeCost) vals.Add(row.TotalCost);
                vals.Add(row.CreatedByName);
                vals.Add(row.CreatedAt.HasValue ? row.CreatedAt.Value : (object)DBNull.Value);
                vals.Add(row.StatusText);
                vals.Add(row.FiscalStatusText);
                // Exports the full notes text, unlike the one-line form used for printing.
                vals.Add(row.Notes);
                _ = data.Rows.Add(vals.ToArray());
            }
            return data;
        }
        /// <summary>Saves the table as CSV or as a workbook typed per column (dates/decimals).</summary>
        internal static void SaveTableToFile(DataTable data, string path)
        {
            // The extension picks the format. A match on the CSV extension string (ignoring case)
            // writes text; any other extension writes a workbook.
            string ext = Path.GetExtension(path);
            if (string.Equals(ext, UiStrings.BMi(), StringComparison.OrdinalIgnoreCase))
            {
                // CSV UTF-8 BOM (compatible with Arabic content when opened in common spreadsheet apps).
                StringBuilder sb = new StringBuilder();
                // The header row runs through the same escaping as the data rows, so a caption
                // containing a comma or quote stays one field.
                sb.AppendLine(string.Join(UiStrings.ld(), Enumerable.Select(Enumerable.Cast<DataColumn>(data.Columns), column => EscapeCsvField(column.ColumnName))));
                foreach (DataRow row in data.Rows)
                {
                    sb.AppendLine(string.Join(UiStrings.ld(), Enumerable.Select(Enumerable.Cast<DataColumn>(data.Columns), column => EscapeCsvField(FormatCellValue(row[column])))));
                }
                // UTF8Encoding(true) writes the byte-order mark noted above the CSV branch.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                return;
            }
            using (ClosedXML.Excel.XLWorkbook workbook = new ClosedXML.Excel.XLWorkbook())
            {
                // Adds the whole DataTable as a sheet, with the column names as the header row.
                ClosedXML.Excel.IXLWorksheet ws = workbook.Worksheets.Add(data, UiStrings.fwo());
                ws.RightToLeft = true;
                // Freezing the first row keeps the captions in view while scrolling.
                ws.SheetView.FreezeRows(1);
                for (int i = 0; i < data.Columns.Count; i++)
                {
                    Type t = data.Columns[i].DataType;
                    // Sheet columns are 1-based, hence i + 1. Formats are chosen from each
                    // DataTable column's type, so dates and decimals stay typed cells rather than
                    // text.
                    if (t == typeof(DateTime)) ws.Column(i + 1).Style.DateFormat.Format = UiStrings.DOD();
                    else if (t == typeof(decimal)) ws.Column(i + 1).Style.NumberFormat.Format = UiStrings.EAi();
                }
                // Runs after the formats are set, so the column widths fit the formatted values.
                ws.Columns().AdjustToContents();
                workbook.SaveAs(path);
            }
        }
        /// <summary>
        /// Converts one cell for CSV. Null and DBNull become empty; dates use the app's date
        /// format; decimals use a fixed format string in the invariant culture; everything else
        /// goes through invariant-culture conversion.
        /// </summary>
        private static string FormatCellValue(object value)
        {
            if (value is null || value == DBNull.Value) return string.Empty;
            if (value is DateTime dt) return MelroliaFormats.FormatDate(dt);
            if (value is decimal m) return m.ToString(UiStrings.lJ(), CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
        /// <summary>
        /// Leaves a field as is unless it contains a comma, a quote, or a line break. Such a field
        /// is wrapped in the quote string, with each inner quote string replaced by the escape
        /// string.
        /// </summary>
        private static string EscapeCsvField(string field)
        {
            string s = field is null ? string.Empty : field;
            // The check looks for a literal comma, whatever separator UiStrings.ld() supplies.
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
            return UiStrings.CqF() + s.Replace(UiStrings.CqF(), UiStrings.cWd()) + UiStrings.CqF();
        }
        /// <summary>
        /// Tears the view down. Set _shutdown first, so any queued idle hook call returns without
        /// re-subscribing editors.
        /// </summary>
        public void ShutdownView()
        {
            _shutdown = true;
            // Stopping the debounce timers keeps a pending filter, search or details tick from
            // running after shutdown.
            _filterDebounce.Stop(); _quickDebounce.Stop(); _detailsDebounce.Stop();
            _toast.Hide();
            // Cancel may find its token source already disposed; that exception is swallowed so
            // shutdown continues.
            try { _loadCts?.Cancel(); } catch (ObjectDisposedException) { }
            try { _detailsCts?.Cancel(); } catch (ObjectDisposedException) { }
            // Unsubscribes over a copy of the set, then clears it, so closed editors are no longer
            // tied to this view.
            foreach (Form edit in _hookedEditors.ToList()) edit.FormClosed -= OnEditorFormClosed;
            // Clears the cursor override only while a load is in progress, when the wait cursor
            // would otherwise stay set.
            _hookedEditors.Clear(); if (_working) Mouse.OverrideCursor = null;
        }
        private void OnQuickDebounceTick(object sender, EventArgs e)
        {
            // Stops the timer before searching, so one restart leads to exactly one search.
            _quickDebounce.Stop(); ApplyQuickSearch();
        }
        private void OnDetailsDebounceTick(object sender, EventArgs e)
        {
            // Same one-shot pattern: the timer is stopped first, then the details load starts.
            _detailsDebounce.Stop(); LoadDetailsAsync();
        }
        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            // Close is posted with BeginInvoke, so the host form closes after this click handler
            // returns, not during it. A disposed or missing owner is ignored.
            if (_owner != null && !_owner.IsDisposed) _owner.BeginInvoke(new System.Windows.Forms.MethodInvoker(_owner.Close));
        }
        private void OnNewClicked(object sender, RoutedEventArgs e)
        {
            CreateNewTransfer();
        }
        private void OnEditClicked(object sender, RoutedEventArgs e)
        {
            EditSelectedTransfer();
        }
        private void OnPrintSettingsClicked(object sender, RoutedEventArgs e)
        {
            ShowPrintSettings();
        }
        private void OnToggleDetailsClicked(object sender, RoutedEventArgs e)
        {
            SetDetailsVisible(!_detailsVisible);
        }
        private void OnFilterSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection and number changes only restart the debounce timer, so quick successive
            // changes trigger a single reload.
            RestartFilterDebounce();
        }
        private void OnNumberTextChanged(object sender, TextChangedEventArgs e)
        {
            RestartFilterDebounce();
        }
        private void OnPrintPreviewClicked(object sender, RoutedEventArgs e)
        {
            PrintPreview();
        }
        private void OnExportPdfClicked(object sender, RoutedEventArgs e)
        {
            ExportPdf();
        }
    }
}
