/*
 * Hosts an accounting document entry form with debit and credit lines, and prints or exports the
 * loaded document as a report. The DevExpress layout can be swapped for an embedded WPF surface;
 * when that surface exists, unsaved-work checks and discard prompts go to it instead of the legacy
 * grid. Printing starts from the keyboard handler or the public entry points. It passes through
 * ResolvePrintTemplate and BuildReport, which flattens the detail rows with BuildReportDataTable
 * and adds header, detail and footer bands, and ends at the print center. A thread-static
 * selection set through BeginPrintSelectionScope takes precedence over saved print settings for
 * template, paper, copies and preview.
 */
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using ItemEditor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting;

namespace RalveDor.AppForms.Items
{
    public partial class FrmRegsAddQuick : FrmTmp
    {
        /// <summary>
        /// Non-null once the WPF surface has been shown. InitWpfSurfaceDirect checks it so the
        /// surface is not built a second time.
        /// </summary>
        private ElementHost? _wpfHost;
        private RalveDor.AppForms.RegsSurface.RegsQuickWpfSurface? _wpfSurface;
        /// <summary>
        /// Set when the view permission check fails, so InitWpfSurfaceDirect stops retrying for
        /// this form.
        /// </summary>
        private bool _wpfViewDenied;
        private bool _shortcutEnhancementsInitialized = false;

        /// <summary>
        /// Because the field is thread-static, each thread sees its own value, so a selection set
        /// on one thread is invisible to prints run on another. It is read by ResolvePrintTemplate,
        /// PrintLoadedReg and ExportLoadedRegPdf before any saved settings.
        /// </summary>
        [ThreadStatic]
        private static RalveDor.Classes.SanadPrintSelection? _callerResolvedRegSelection;
        private bool _saveFlowRunning;
        private long _reservedRegHeadRef;
        private SimpleButton BtnSaveDraft;
        private bool _saveBusyPrevSaveDraftEnabled;
        private bool _saveBusyUiApplied;
        private bool _saveBusyPrevSaveBultEnabled;
        private bool _saveBusyPrevSaveAndPrintEnabled;
        private bool _saveBusyPrevSaveEnabled;
        private bool _saveBusyPrevUpdateEnabled;
        private string _saveBusyPrevSaveBultText = null!;
        private string _saveBusyPrevSaveAndPrintText = null!;
        private bool _isNettingGridCells;
        private string? _accountsFamilySignature;
        private bool _costCentersLoadReported;
        private const string RegPrintPrefKey = "regs_print_template";
        private readonly MultiCurrencyUiService _currencyUi = new(new DatabaseAccess());
        private DataTable? _dtCurrencies;
        private int _baseCurrencyId;
        private bool _loadingCurrencyUi;
        private long? _currentExchangeRateID;
        private readonly DocumentCurrencyPermissionService _currencyPerms = new(new DatabaseAccess());
        private readonly AccountCurrencyService _accountCurrencyPolicy = new AccountCurrencyService();
        private DataTable? _dtCostCenters;
        private bool _currentRegHeaderClosed;
        private bool _currentRegFiscalYearClosed;

        private readonly DocumentAttachmentService _attachmentService = new DocumentAttachmentService();

        internal Regs xRegs;
        private Account xAccounts;
        private User xUser;
        private ClsMain xClsMain;
        private Account.QuickAcc _lastQuickAdded;
        private PermissionRecord CurrentPermission;
        private int _loadedRegUserId;
        private int _engineOwnershipRegHeadId;
        private DataTable _cachedAccountsLookup;
        private bool IsEditMode;
        private bool _printAfterSave;
        private bool _suppressQuickToggle;
        private bool _suppressRegTypeCodePrompt;
        private FormHelpFlyoutService _helpFlyout;
        private DataTable Dt_Quick;
        private const int PageSize = 20;
        private int currentPageIndex;
        private List<int> regIds;
        private DataTable regsPageDt;
        private int? pendingRegHeadIdToLoad;
        private object _overlay;
        private NavigationIntent _navIntent;

        private IContainer components;

        /// <summary>
        /// With the surface present, its IsDirty flag decides. Otherwise HasUnsavedDetails is
        /// asked, and any exception it throws counts as unsaved work, so callers lean toward
        /// confirming rather than silently discarding.
        /// </summary>
        public bool HasUnsavedWork
        {
            get
            {
                if (_wpfSurface is not null)
                    return _wpfSurface.IsDirty;
                try
                {
                    return HasUnsavedDetails();
                }
                catch
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns true at once when nothing is unsaved. Otherwise the surface shows its own
        /// prompt, or a confirm dialog appends whatHappensNext to its message, using a default text
        /// when that argument is null. The caller gets the answer back.
        /// </summary>
        public bool ConfirmDiscardUnsavedWork(string whatHappensNext)
        {
            if (!HasUnsavedWork)
                return true;
            if (_wpfSurface is not null)
                return _wpfSurface.ConfirmDiscardUnsaved(whatHappensNext);
            return MelroliaDialogs.Confirm(
                this,
                Localization2.UiStrings.FFE(),
                Localization2.UiStrings.FJI() + (whatHappensNext ?? Localization2.UiStrings.FFF()),
                Localization2.UiStrings.FFf(),
                Localization2.UiStrings.FFG(),
                false,
                true);
        }

        public void ToggleRegsHelpFromSurface()
        {
            ToggleHelpFlyout();
        }

        /// <summary>
        /// Returns true both when the surface is shown and when view permission is denied; in the
        /// denied case _wpfViewDenied is set and nothing is shown. It returns false only when
        /// building the surface throws, after the legacy controls have been made visible again.
        /// </summary>
        private bool TryShowWpfSurface()
        {
            try
            {
                var pr = PermissionService.For(Localization2.UiStrings.Rh());
                if (pr == null || !pr.CanView) { _wpfViewDenied = true; return true; }
                _wpfSurface = new RalveDor.AppForms.RegsSurface.RegsQuickWpfSurface();
                _wpfHost = new ElementHost
                {
                    Dock  = DockStyle.Fill,
                    Child = _wpfSurface
                };
                // Children are hidden rather than removed so the failure path can restore them by
                // making every control visible again. The list copy snapshots the controls before
                // the host is added.
                foreach (Control old in new List<Control>(Controls.Cast<Control>()))
                    old.Visible = false;
                // Stops the bar manager from merging menus into the MDI parent and hides its bars,
                // leaving only the WPF host in view.
                if (BarManagerControl is not null)
                    BarManagerControl.MdiMenuMergeStyle = BarMdiMenuMergeStyle.Never;
                if (MainMenuBar is not null) MainMenuBar.Visible = false;
                if (StatusStripBar is not null) StatusStripBar.Visible = false;

                Controls.Add(_wpfHost);
                _wpfHost.BringToFront();
                // A RegHeadID of zero or less is passed as null, so the surface opens without a
                // stored document.
                _wpfSurface.InitializeSurface(this, pr, RegHeadID > 0 ? RegHeadID : null);
                MelroliaUnsavedMark.Bind(this, _wpfSurface.Tracker);
                return true;
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(
                    ex, Models.DaqiqErrorCategory.Ui,
                    Messages.MessageTexts.cn(),
                    Localization2.UiStrings.Rh(),
                    null,
                    Messages.MessageTexts.cO(),
                    null,
                    null,
                    null,
                    Models.DaqiqErrorSeverity.Error);
                // Undoing is best effort: errors here are swallowed so both fields are still
                // cleared and false is returned.
                try
                {
                    if (_wpfHost != null)
                    {
                        Controls.Remove(_wpfHost);
                        // The child is cleared before the host is disposed, in the same order
                        // OnFormClosed uses.
                        _wpfHost.Child = null;
                        _wpfHost.Dispose();
                    }
                    foreach (Control old in new List<Control>(Controls.Cast<Control>()))
                        old.Visible = true;
                }
                catch (Exception) { }
                _wpfHost = null;
                _wpfSurface = null;
                return false;
            }
        }

        /// <summary>
        /// Updates the legacy DevExpress header fields so document printing
        /// (which reads them directly) stays in sync with the active surface.
        /// </summary>
        public void SyncHeaderFieldsForPrinting(string regCode, DateTime? docDate, string notes, int regHeadType)
        {
            // A null code or note becomes empty text, a null date becomes the current time, and a
            // type of zero or less leaves the lookup unchanged. Report display names read
            // TxtRegHeadCode and dtCreatedDate, so printed titles follow these values.
            if (TxtRegHeadCode != null) TxtRegHeadCode.Text = regCode ?? string.Empty;
            if (TxtRegHeadNotes != null) TxtRegHeadNotes.Text = notes ?? string.Empty;
            if (dtCreatedDate != null) dtCreatedDate.DateTime = docDate ?? DateTime.Now;
            if (LkpRegHeadType != null && regHeadType > 0)
                LkpRegHeadType.EditValue = regHeadType;
        }

        /// <summary>
        /// Initializes the WPF surface without the DevExpress grid/layout.
        /// </summary>
        public void InitWpfSurfaceDirect()
        {
            // A failed attempt leaves _wpfHost null, so a later call tries again. A success or a
            // denial makes later calls return immediately.
            if (_wpfHost != null || _wpfViewDenied) return;
            TryShowWpfSurface();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Disposal tolerates controls that are already disposed.
            try { _helpFlyout?.Dispose(); }
            catch (ObjectDisposedException) { }
            try
            {
                if (_wpfHost is not null)
                {
                    _wpfHost.Child = null;
                    _wpfHost.Dispose();
                }
            }
            catch (ObjectDisposedException) { }
            finally
            {
                // Clearing the fields in finally means HasUnsavedWork and
                // ConfirmDiscardUnsavedWork fall back to the legacy path instead of reaching a
                // disposed surface.
                _wpfHost = null;
                _wpfSurface = null;
            }
            base.OnFormClosed(e);
        }

        private string CurrentUserFullName()
        {
            // The configured full name wins when it is not blank; otherwise a localized fallback
            // is returned.
            if (!string.IsNullOrWhiteSpace(global::App.AppSettings2.Default.CurrUserFullName))
                return global::App.AppSettings2.Default.CurrUserFullName;
            return Localization2.UiStrings.FVn();
        }

        /// <summary>
        /// Tries, in order: the selected currency's full display text, then its short name, then
        /// the configured CurrName resolved through the formatter, then the formatter's default.
        /// Blank results are skipped and non-blank ones are trimmed.
        /// </summary>
        private string GetCurrencyLabel()
        {
            if (_currencyUi != null)
            {
                string curFull = _currencyUi.GetCurrencyDisplay(_dtCurrencies, GetSelectedCurrencyId());
                if (!string.IsNullOrWhiteSpace(curFull))
                    return curFull.Trim();

                string curShort = _currencyUi.GetCurrencyName(_dtCurrencies, GetSelectedCurrencyId());
                if (!string.IsNullOrWhiteSpace(curShort))
                    return curShort.Trim();
            }

            if (!string.IsNullOrWhiteSpace(global::App.AppSettings2.Default.CurrName))
                return global::App.CurrencyFormatter.ResolveCurrencyName(global::App.AppSettings2.Default.CurrName, null!, global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null!));
            return global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null!);
        }

        private string GetRegHeadTypeName()
        {
            // typeId starts at 3, so a value that is present but unusable (DBNull, non-numeric,
            // outside the int range) maps to type 3's name. A null EditValue maps to 0 and so to
            // the default text. For example, an EditValue of "4.7" parses as 4.7m, and the cast
            // truncates it to 4.
            int typeId = 3;
            object? editValue = LkpRegHeadType?.EditValue;
            if (editValue == null)
            {
                typeId = 0;
            }
            else if (editValue != DBNull.Value && decimal.TryParse(
                Convert.ToString(editValue, CultureInfo.InvariantCulture),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out decimal decimalTypeId)
                && decimalTypeId >= int.MinValue
                && decimalTypeId <= int.MaxValue)
            {
                typeId = (int)decimalTypeId;
            }

            // Ids 1 through 11 each have their own localized name; 0, negatives and anything above
            // 11 get the default text.
            switch (typeId)
            {
                case 1: return Localization2.UiStrings.EV();
                case 2: return Localization2.UiStrings.Ev();
                case 3: return Localization2.UiStrings.EW();
                case 4: return Localization2.UiStrings.Ew();
                case 5: return Localization2.UiStrings.EX();
                case 6: return Localization2.UiStrings.Ex();
                case 7: return Localization2.UiStrings.EY();
                case 8: return Localization2.UiStrings.Ob();
                case 9: return Localization2.UiStrings.OC();
                case 10: return Localization2.UiStrings.Oc();
                case 11: return Localization2.UiStrings.OD();
                default: return Localization2.UiStrings.EeW();
            }
        }

        /// <summary>
        /// Uses the loaded document's fiscal year when its id is positive, otherwise the current
        /// year. Any lookup failure returns a fixed localized label instead of throwing.
        /// </summary>
        private string GetFiscalYearLabel()
        {
            try
            {
                FiscalYear fiscalYear = new FiscalYear();
                if (xRegs != null && xRegs.FiscalYearID > 0)
                    return fiscalYear.GetFiscalYearNameById(xRegs.FiscalYearID);

                return fiscalYear.GetCurrentFiscalYearName();
            }
            catch (Exception)
            {
                return Localization2.UiStrings.bVK();
            }
        }

        /// <summary>
        /// Shortcut setup runs after the window handle exists and is skipped in the designer.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            if (IsInDesignModeSafe())
                return;

            InitializeShortcuts();

        }

        /// <summary>
        /// Key combinations are compared exactly, so an extra modifier makes a shortcut not match.
        /// Each handled key returns true, which stops further processing of that key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.A | Keys.Shift | Keys.Control))
            {
                // The returned task is not awaited, so key handling returns before the attachments
                // open.
                OpenAttachmentsAsync();
                return true;
            }

            if (keyData == (Keys.Q | Keys.Control))
            {
                // When no help flyout exists, the key is still consumed but nothing happens.
                _helpFlyout?.Toggle(BuildHelpContent());
                return true;
            }

            if (keyData == (Keys.S | Keys.Shift | Keys.Control))
            {
                // With the embedded surface shown, this key goes to normal processing instead of
                // saving a draft here.
                if (_wpfSurface is not null)
                    return base.ProcessCmdKey(ref msg, keyData);
                _ = SaveCurrentRegAsync();
                return true;
            }

            if (keyData == Keys.F3)
            {
                // Not awaited, so the save runs on after this handler returns true.
                SaveOrUpdateRegAsync();
                return true;
            }

            if (keyData == Keys.F5)
            {
                // Fire-and-forget. PrintLoadedRegAsync catches its own exceptions, and its initial yield
                // lets key processing return before printing starts.
                _ = PrintLoadedRegAsync();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Initializes keyboard shortcut enhancements once per form.
        /// </summary>
        private void InitializeShortcuts()
        {
            // The flag is set first, so a later handle re-creation calling this again does
            // nothing. KeyPreview makes the form receive key events before the focused control.
            if (_shortcutEnhancementsInitialized) return;
            _shortcutEnhancementsInitialized = true;
            KeyPreview = true;

            // Hide the ضمیمه toolbar button — attachment handling stays disabled.
            if (BtnAttachments != null && !BtnAttachments.IsDisposed)
                BtnAttachments.Visible = false;
        }

        /// <summary>
        /// Posts the grid's active editor and current row first, so a value still being typed
        /// reaches Dt_Details before the empty check and the report build. Missing or empty details
        /// show a validation alert instead of printing.
        /// </summary>
        private void PrintCurrentReg()
        {
            if (!EnsurePrintAllowed())
                return;

            try
            {
                AccountGrid.PostEditor();
                AccountGrid.UpdateCurrentRow();
                if (xRegs == null || xRegs.Dt_Details == null || xRegs.Dt_Details.Rows.Count == 0)
                {
                    xClsMain.ShowValidationAlert(Messages.MessageTexts.co());
                    return;
                }
                PrintLoadedReg(null!);
            }
            catch (Exception ex)
            {
                ReportException(ex, Models.DaqiqErrorCategory.Printing, Messages.MessageTexts.cP(), Messages.MessageTexts.cp());
            }
        }

        /// <summary>
        /// Unlike PrintCurrentReg, it does not post the grid editor first, so it prints Dt_Details
        /// as it stands at that moment.
        /// </summary>
        private async Task PrintLoadedRegAsync()
        {
            await Task.Yield();
            if (!EnsurePrintAllowed())
                return;
            try
            {
                if (xRegs == null || xRegs.Dt_Details == null || xRegs.Dt_Details.Rows.Count == 0)
                {
                    xClsMain.ShowValidationAlert(Messages.MessageTexts.co());
                    return;
                }

                PrintLoadedReg(null);
            }
            catch (Exception ex)
            {
                ReportException(ex, Models.DaqiqErrorCategory.Printing, Messages.MessageTexts.cP(), Messages.MessageTexts.cp());
            }
        }

        /// <summary>
        /// Goes straight to PrintLoadedReg, which performs its own empty-details check and catches
        /// its own exceptions.
        /// </summary>
        public void PrintRegFromOutside()
        {
            PrintLoadedReg(null);
        }

        /// <summary>Lets WPF and other callers preset the print selection for the duration of the returned scope.</summary>
        internal static IDisposable BeginPrintSelectionScope(RalveDor.Classes.SanadPrintSelection? selection)
        {
            // A null or cancelled selection clears the override. Otherwise the result of Clone is
            // stored rather than the caller's object. The previous value is handed to the returned
            // scope. Since the field is thread-static, the print must run on the thread that
            // opened the scope.
            var previous = _callerResolvedRegSelection;
            _callerResolvedRegSelection = selection != null && !selection.IsCancelled ? selection.Clone() : null;
            return new PrintSelectionScope(previous);
        }

        private static string GetPrintProfileName()
        {
            // The preferred profile is used only if it is registered; otherwise the fallback
            // profile name is returned.
            string preferred = Localization2.UiStrings.Blt();
            if (RalveDor.Models.SettingsService.Printing.PrintProfiles.TryGetProfile(preferred) != null)
                return preferred;
            return Localization2.UiStrings.BlL();
        }

        /// <summary>Exports the currently loaded document to PDF using the selected template.</summary>
        public bool ExportLoadedRegPdf(string path)
        {
            // Returns false for a blank path, missing or empty details, or a cancelled template
            // choice. ResolvePrintTemplate(false) can still show the settings dialog when no scope
            // selection and no saved settings exist. Copies and preview do not apply because the
            // output is a file.
            if (string.IsNullOrWhiteSpace(path))
                return false;
            if (xRegs == null || xRegs.Dt_Details == null || xRegs.Dt_Details.Rows.Count == 0)
                return false;
            PrintMode template = ResolvePrintTemplate(false);
            if (template == PrintMode.Cancelled)
                return false;
            using DevExpress.XtraReports.UI.XtraReport report = BuildReport(template);
            MelroliaDocumentPrintSettingsModel pm = MelroliaDocumentPrintSettings.Load(MelroliaPrintScope.Regs);
            SanadPrintSelection? pdfSel = _callerResolvedRegSelection;
            SanadPrintService.ApplyPaperSize(report, pdfSel != null
                ? pdfSel.PaperSize
                : (pm.IsA4 ? SanadPaperSize.A4 : SanadPaperSize.A5));
            string impl = GetPrintProfileName();
            // The same profile name and output guards used for printing are applied before the PDF
            // is written. The report is disposed when the using scope ends.
            MelroliaPrintCenterService.ApplyOutputGuards(report, impl);
            report.ExportToPdf(path);
            return true;
        }

        private void PrintLoadedReg(PrintMode? forcedTemplate = null)
        {
            try
            {
                if (xRegs == null || xRegs.Dt_Details == null || xRegs.Dt_Details.Rows.Count == 0)
                {
                    xClsMain.ShowValidationAlert(Messages.MessageTexts.co());
                    return;
                }

                // Holding Ctrl at the moment of the call forces the settings dialog even when
                // saved settings exist. An explicit forcedTemplate skips both.
                PrintMode selectedTemplate = forcedTemplate ?? ResolvePrintTemplate((ModifierKeys & Keys.Control) == Keys.Control);
                if(selectedTemplate == PrintMode.Cancelled)
                    return;

                using DevExpress.XtraReports.UI.XtraReport report = BuildReport(selectedTemplate);
                string printImpl = GetPrintProfileName();
                MelroliaDocumentPrintSettingsModel pm = MelroliaDocumentPrintSettings.Load(MelroliaPrintScope.Regs);
                SanadPrintSelection? regSel = _callerResolvedRegSelection;
                SanadPrintService.ApplyPaperSize(report, regSel != null
                    ? regSel.PaperSize
                    : (pm.IsA4 ? SanadPaperSize.A4 : SanadPaperSize.A5));
                // Copies are clamped to 1 through 20: a value of 0 becomes 1, 35 becomes 20, and 3
                // stays 3, so the short cast cannot overflow. Scope selection values take
                // precedence over saved settings for paper, copies and preview.
                int regCopies = Math.Max(1, Math.Min(20, regSel?.Copies ?? pm.Copies));
                bool regPreview = regSel?.UsePreview ?? pm.UsePreview;
                // PreserveReportPaper keeps the paper size that ApplyPaperSize just set on the
                // report.
                MelroliaPrintCenterService.PrintOrPreview(report, printImpl, new MelroliaPrintOverrides
                {
                    ForcePreview = regPreview,
                    PreserveReportPaper = true,
                    Copies = (short)regCopies
                });
            }
            catch (Exception ex)
            {
                ReportException(ex, Models.DaqiqErrorCategory.Printing, Messages.MessageTexts.cQ(), Messages.MessageTexts.cp());
            }
        }

        /// <summary>
        /// Produces a nine-column table in a fixed order. rowNo advances only for rows actually
        /// added, so skipped lines leave no gaps in the numbering.
        /// </summary>
        private DataTable BuildReportDataTable()
        {
            DataTable dt = new DataTable(Messages.MessageTexts.cq());
            dt.Columns.Add(Localization2.UiStrings.CnC(), typeof(int));
            dt.Columns.Add(Localization2.UiStrings.z(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.aa(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.Wx(), typeof(string));
            dt.Columns.Add(Messages.MessageTexts.cR(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.bfE(), typeof(decimal));
            dt.Columns.Add(Localization2.UiStrings.aAY(), typeof(decimal));
            dt.Columns.Add(Localization2.UiStrings.DFb(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.DFC(), typeof(string));

            Dictionary<int, (string Code, string Name)> accountLookup = LoadSignatoriesByRegHead(xAccounts?.Dt_Get_LkpAcc);
            int rowNo = 1;

            if (xRegs == null || xRegs.Dt_Details == null)
                return dt;

            foreach (DataRow sourceRow in xRegs.Dt_Details.Rows)
            {
                // Deleted rows are skipped because reading a deleted DataRow's current values
                // throws.
                if (sourceRow == null || sourceRow.RowState == DataRowState.Deleted)
                    continue;

                // Each value is looked up across several candidate column names, so detail tables
                // that name their columns differently can still be read.
                int accountId = ToIntSafe(GetFirstColumnValue(sourceRow, new[] { Localization2.UiStrings.BFe(), Localization2.UiStrings.ey(), Localization2.UiStrings.Bxx() }));
                decimal debit = ToDecimalSafe(GetFirstColumnValue(sourceRow, new[] { Localization2.UiStrings.WX(), Localization2.UiStrings.bfE(), Localization2.UiStrings.bSG() }));
                decimal credit = ToDecimalSafe(GetFirstColumnValue(sourceRow, new[] { Localization2.UiStrings.Ww(), Localization2.UiStrings.aAY(), Localization2.UiStrings.Bev() }));
                string? cleanDescription = JournalNoteDisplay.Clean(ToTrimmedString(GetFirstColumnValue(sourceRow, new[] { Localization2.UiStrings.Wx(), Localization2.UiStrings.HA(), Localization2.UiStrings.BtE() })));
                // A row with no account and zero on both sides is treated as a blank grid line and
                // dropped. A row with amounts but no account is still printed.
                if (accountId <= 0 && debit == 0m && credit == 0m)
                    continue;

                string accountCode = ToTrimmedString(GetFirstColumnValue(sourceRow, new[] { Localization2.UiStrings.z(), Localization2.UiStrings.eGe() }));
                string accountName = ToTrimmedString(GetFirstColumnValue(sourceRow, new[] { Localization2.UiStrings.aa(), Localization2.UiStrings.mj() }));
                // The lookup is consulted only when the code or the name is blank, and each is
                // filled separately, so a non-blank value from the row is never overwritten.
                if (string.IsNullOrWhiteSpace(accountCode) || string.IsNullOrWhiteSpace(accountName))
                {
                    if (accountLookup.TryGetValue(accountId, out (string Code, string Name) account))
                    {
                        if (string.IsNullOrWhiteSpace(accountCode)) accountCode = account.Code;
                        if (string.IsNullOrWhiteSpace(accountName)) accountName = account.Name;
                    }
                }

                string cleanNote = string.IsNullOrWhiteSpace(cleanDescription) ? string.Empty : cleanDescription;
                // Notes longer than 12 characters are cut to their first 12 plus a suffix. A
                // 20-character note keeps 12 characters, a note of 12 or fewer is kept whole, and
                // an empty note shows the empty marker.
                string shortNote = string.IsNullOrWhiteSpace(cleanNote)
                    ? Localization2.UiStrings.EmptyMarker()
                    : (cleanNote.Length > 12 ? cleanNote.Substring(0, 12) + Localization2.UiStrings.CuO() : cleanNote);

                DataRow row = dt.NewRow();
                row[Localization2.UiStrings.CnC()] = rowNo++;
                row[Localization2.UiStrings.z()] = accountCode;
                row[Localization2.UiStrings.aa()] = accountName;
                row[Localization2.UiStrings.Wx()] = string.IsNullOrWhiteSpace(cleanNote) ? Localization2.UiStrings.EmptyMarker() : cleanNote;
                row[Messages.MessageTexts.cR()] = shortNote;
                row[Localization2.UiStrings.bfE()] = debit;
                row[Localization2.UiStrings.aAY()] = credit;
                // Zero amounts display as empty text, while the decimal columns keep 0 so the
                // totals still add up.
                row[Localization2.UiStrings.DFb()] = debit == 0 ? Localization2.UiStrings.EmptyValueText() : debit.ToString(Localization2.UiStrings.ET());
                row[Localization2.UiStrings.DFC()] = credit == 0 ? Localization2.UiStrings.EmptyValueText() : credit.ToString(Localization2.UiStrings.ET());

                dt.Rows.Add(row);
            }

            return dt;
        }

        #region Print template

        /// <summary>
        /// Precedence runs from the scope selection, to saved settings (unless forcePrompt is set),
        /// to the dialog. Any template other than Official counts as Analytical. Cancelled comes
        /// only from the dialog returning null.
        /// </summary>
        private PrintMode ResolvePrintTemplate(bool forcePrompt = false)
        {
            SanadPrintSelection? sel = _callerResolvedRegSelection;
            if (sel != null)
            {
                if (sel.Template != SanadPrintTemplate.Official)
                    return PrintMode.Analytical;
                return PrintMode.Official;
            }
            MelroliaDocumentPrintSettingsModel? settings = MelroliaDocumentPrintSettings.Load(MelroliaPrintScope.Regs);

            if (!forcePrompt && settings.IsSet)
            {
                if (!settings.IsOfficial)
                    return PrintMode.Analytical;
                return PrintMode.Official;
            }

            MelroliaDocumentPrintSettingsModel? chosen = Settings.FrmDocumentPrintSettings.Show(this, MelroliaPrintScope.Regs);
            if (chosen == null)
                return PrintMode.Cancelled;
            if (!chosen.IsOfficial)
                return PrintMode.Analytical;
            return PrintMode.Official;
        }

        /// <summary>
        /// Any mode other than Official, Cancelled included, builds the analytical report, so
        /// callers check for Cancelled before calling.
        /// </summary>
        private DevExpress.XtraReports.UI.XtraReport BuildReport(PrintMode template)
        {
            if (template == PrintMode.Official)
                return BuildOfficialReport();

            return BuildAnalyticalReport();
        }

        /// <summary>
        /// Totals are summed from the print table, so rows dropped there do not count. The
        /// landscape A4 paper set here can be replaced later by ApplyPaperSize in the print and
        /// export paths.
        /// </summary>
        private DevExpress.XtraReports.UI.XtraReport BuildAnalyticalReport()
        {
            DataTable printTable = BuildReportDataTable();
            (decimal TotalDebit, decimal TotalCredit) totals = SumAmounts(printTable);

            DevExpress.XtraReports.UI.XtraReport report = new DevExpress.XtraReports.UI.XtraReport
            {
                Landscape = true,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = new System.Drawing.Printing.Margins(40, 40, 70, 70)
            };
            report.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            report.DisplayName = Classes.MelroliaReportDisplayNames.Build(
                Messages.MessageTexts.cr(), TxtRegHeadCode.Text, dtCreatedDate.DateTime);

            // Width is computed after paper and margins are set, and each band is sized to it.
            // Every band builder receives true here, while BuildOfficialReport passes false.
            float contentWidth = GetPrintableWidth(report);
            report.DataSource = printTable;
            report.DataMember = printTable.TableName;

            // Band order = visual TOP → BOTTOM (PageHeader drawn top, PageFooter drawn bottom).
            report.Bands.Add(BuildFormalHeader(contentWidth));
            report.Bands.Add(BuildPageHeader(contentWidth, true));
            report.Bands.Add(BuildDetailBand(contentWidth, true));
            report.Bands.Add(BuildFooter(contentWidth, totals.TotalDebit, totals.TotalCredit, true));
            report.Bands.Add(BuildPageFooter(contentWidth, true));
            // The draft watermark depends on the loaded document's status; a null xRegs passes a
            // null status.
            MelroliaDraftWatermark.ApplyIfDraft(report, xRegs?.RegHeadStatus);
            return report;
        }

        /// <summary>
        /// Same data and band sequence as the analytical report, but in portrait with different
        /// margins, a simple header in place of the formal one, and false passed to each band
        /// builder.
        /// </summary>
        private DevExpress.XtraReports.UI.XtraReport BuildOfficialReport()
        {
            DataTable printTable = BuildReportDataTable();
            (decimal TotalDebit, decimal TotalCredit) totals = SumAmounts(printTable);
            DevExpress.XtraReports.UI.XtraReport archive = new DevExpress.XtraReports.UI.XtraReport
            {
                Landscape = false,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = new System.Drawing.Printing.Margins(45, 45, 55, 55)
            };
            archive.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            archive.DisplayName = Classes.MelroliaReportDisplayNames.Build(
                Localization2.UiStrings.ICN(), TxtRegHeadCode.Text, dtCreatedDate.DateTime);

            float archiveWidth = GetPrintableWidth(archive);
            archive.DataSource = printTable;
            archive.DataMember = printTable.TableName;
            archive.Bands.Add(BuildSimpleHeader(archiveWidth));
            archive.Bands.Add(BuildPageHeader(archiveWidth, false));
            archive.Bands.Add(BuildDetailBand(archiveWidth, false));
            archive.Bands.Add(BuildFooter(archiveWidth, totals.TotalDebit, totals.TotalCredit, false));
            archive.Bands.Add(BuildPageFooter(archiveWidth, false));
            MelroliaDraftWatermark.ApplyIfDraft(archive, xRegs?.RegHeadStatus);
            return archive;
        }

        #endregion
    }
}
