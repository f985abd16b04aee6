/*
 * Loads, browses and saves register records, each a header row plus detail rows, for a quick-entry
 * form. A page load fetches one page of record IDs on a worker thread, picks the first or last ID
 * by navigation intent, and passes it to the single-record load. That load fetches on a worker
 * thread, then fills the header controls, the shared xRegs object and the detail grid back on the
 * UI thread. Both loads show an overlay and hide it in finally; errors are logged and shown as
 * alerts, while cancellation is handled quietly. LoadData is the public entry point and hands off
 * to a WPF surface when one is present.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AccountModels;
using RalveDor.Models;
using DevExpress.XtraBars;

namespace RalveDor.AppForms.Items
{
    public partial class FrmRegsAddQuick : FrmTmp
    {
        private async Task SaveCurrentRegAsync()
        {
            try
            {
                // Saves as an update only when xRegs exists, has a positive RegHeadID and the form
                // is in edit mode; any other case is saved as a new record.
                bool isUpdate = xRegs != null && xRegs.RegHeadID > 0 && IsEditMode;
                await SaveRegsAsync(isUpdate, true);
            }
            catch (Exception ex)
            {
                // The exception is logged and shown here and not rethrown, so callers carry on as
                // if the save had returned.
                Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    Models.DaqiqErrorCategory.Business,
                    Messages.MessageTexts.Bak(),
                    Localization2.UiStrings.Rh(),
                    null,
                    Messages.MessageTexts.BaL(),
                    null,
                    null,
                    null,
                    Models.DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.Bal());
            }
        }

        private async Task LoadRegAsync(int regId, CancellationToken ct)
        {
            var loader = new RegDetailsLoader();
            loader.ct = ct;
            loader.Owner = this;
            loader.regId = regId;

            // If the requested record is already loaded in edit mode, the call returns without
            // refetching, so its data is not refreshed.
            if (xRegs.RegHeadID == regId && IsEditMode)
            {
                return;
            }

            // Yielding on the UI context lets the caller continue before the overlay is shown and
            // the fetch begins.
            await Task.Yield();
            ShowOverlay(null);
            try
            {
                try
                {
                    // The token passed to Task.Run only stops the work from starting if it is
                    // already cancelled; once running, the loader sees cancellation through its
                    // own ct field. The await resumes on the UI context, so the controls below can
                    // be set directly.
                    TablePair<DataTable, DataTable> tables = await Task.Run(
                        new Func<TablePair<DataTable, DataTable>>(loader.LoadRegDetails), loader.ct);

                    // A missing or empty header result leaves edit mode and shows an alert, and
                    // nothing on the form is changed.
                    if (tables.Dt_WithID == null || tables.Dt_WithID.Rows.Count == 0)
                    {
                        xClsMain.ShowErrorAlert(Messages.MessageTexts.BaM());
                        SetEditMode(false);
                        return;
                    }

                    // Only the first header row is read, even if more than one comes back.
                    var data = tables.Dt_WithID.Rows[0];

                    // During this programmatic load, EditValueChanged handlers
                    // must stay quiet — otherwise they reset RegHeadCode/RegHeadType
                    // and corrupt the just-loaded data.
                    _suppressRegTypeCodePrompt = true;
                    try
                    {
                        xRegs.RegHeadID = Convert.ToInt32(data[Localization2.UiStrings.aEb()]);
                        xRegs.TrackLoadedVersion(data);
                        RegHeadID = xRegs.RegHeadID;
                        pendingRegHeadIdToLoad = RegHeadID;
                        TxtRegHeadNotes.Text = data[Localization2.UiStrings.bBH()].ToString();
                        TxtRegHeadCode.Text = data[Localization2.UiStrings.WY()].ToString();
                        LkpRegHeadType.EditValue = data[Localization2.UiStrings.bes()];
                        dtCreatedDate.DateTime = Convert.ToDateTime(data[Localization2.UiStrings.bBg()]);
                        LoadCurrencyFromRow(data);

                        xRegs.RegHeadStatus = data[Localization2.UiStrings.bEl()].ToString();
                        // The user ID column is optional; a missing column or a DBNull value gives
                        // 0.
                        _loadedRegUserId = data.Table.Columns.Contains(Localization2.UiStrings.tt()) && data[Localization2.UiStrings.tt()] != DBNull.Value
                                           ? Convert.ToInt32(data[Localization2.UiStrings.tt()])
                                           : 0;

                        xRegs.RegHeadCode = data[Localization2.UiStrings.WY()].ToString();
                        xRegs.RegHeadType = Convert.ToInt32(data[Localization2.UiStrings.bes()]);
                        // IsClosed is false when the column is absent, holds DBNull or holds
                        // false; the fiscal-year-closed flag below follows the same rule.
                        xRegs.IsClosed    = data.Table.Columns.Contains(Localization2.UiStrings.gZ())
                                            && data[Localization2.UiStrings.gZ()] != DBNull.Value
                                            && Convert.ToBoolean(data[Localization2.UiStrings.gZ()]);
                        xRegs.FiscalYearID = data.Table.Columns.Contains(Localization2.UiStrings.gC())
                                             && data[Localization2.UiStrings.gC()] != DBNull.Value
                                             ? Convert.ToInt32(data[Localization2.UiStrings.gC()])
                                             : 0;
                        _currentRegHeaderClosed    = xRegs.IsClosed;
                        _currentRegFiscalYearClosed =
                            data.Table.Columns.Contains(Localization2.UiStrings.bFg())
                            && data[Localization2.UiStrings.bFg()] != DBNull.Value
                            && Convert.ToBoolean(data[Localization2.UiStrings.bFg()]);

                        // Type and code are set again from xRegs after PopulateRegHeadTypes, so
                        // the controls show the loaded values whatever that call did to the
                        // lookup.
                        PopulateRegHeadTypes();
                        LkpRegHeadType.EditValue = xRegs.RegHeadType;
                        TxtRegHeadCode.Text      = xRegs.RegHeadCode;
                    }
                    finally
                    {
                        // The flag is cleared in finally, so the change handlers work again even
                        // if a conversion above throws.
                        _suppressRegTypeCodePrompt = false;
                    }

                    bool locked = IsLocked();
                    bool canToggleQuick = CanEditWithSupervisor && IsNoBlockReason();
                    // Any positive regId puts the form in edit mode. Quick mode is always off
                    // after a load, and its toggle is enabled only when supervisor editing is
                    // allowed and no block reason exists.
                    SetEditMode(regId > 0);
                    UseQuickMode = false;
                    BtnToggleQuickMode.IsOn = false;
                    BtnToggleQuickMode.Enabled = canToggleQuick;
                    BtnToggleQuickMode.ToolTip = Messages.MessageTexts.Bam();
                    xRegs.Dt_Details = tables.Dt_Details;
                    SetCostCenterEditValue(ResolveCostCenterId(xRegs.Dt_Details));

                    // When the selected currency is not the base currency, each detail row copies
                    // two source columns into two display columns. A DBNull source cell leaves its
                    // target as it was.
                    if (xRegs.Dt_Details != null
                        && xRegs.Dt_Details.Columns.Contains(Localization2.UiStrings.bIE())
                        && GetSelectedCurrencyId() != _baseCurrencyId)
                    {
                        foreach (DataRow detailRow in xRegs.Dt_Details.Rows)
                        {
                            if (detailRow[Localization2.UiStrings.bIE()] != DBNull.Value)
                            {
                                detailRow[Localization2.UiStrings.WX()] = detailRow[Localization2.UiStrings.bIE()];
                            }
                            if (detailRow[Localization2.UiStrings.bIe()] != DBNull.Value)
                            {
                                detailRow[Localization2.UiStrings.Ww()] = detailRow[Localization2.UiStrings.bIe()];
                            }
                        }
                    }

                    // The grid is configured before it is bound, and the read-only state is
                    // applied after binding.
                    ConfigureDetailGrid();
                    DetailsGrid.DataSource = xRegs.Dt_Details;
                    ApplyReadOnlyState(locked);
                    UpdateCommandStates();
                    // The navigation position moves only if the loaded ID is in the current page
                    // list; otherwise currentRegIndex keeps its old value.
                    if (regIds.Contains(regId))
                    {
                        currentRegIndex = regIds.IndexOf(regId);
                        UpdateNavigationButtons();
                    }

                    Text = Messages.MessageTexts.BaN() + TxtRegHeadCode.Text;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves edit mode without an alert.
                    SetEditMode(false);
                }
                catch (Exception ex)
                {
                    // The failing regId is written into both the message and the context fields of
                    // the log entry.
                    Models.DaqiqErrorHandling.TryLogException(
                        ex,
                        Models.DaqiqErrorCategory.Database,
                        Messages.MessageTexts.Ban(),
                        Localization2.UiStrings.Rh(),
                        null,
                        Messages.MessageTexts.BaO() + regId.ToString() + Messages.MessageTexts.Bao(),
                        null,
                        Localization2.UiStrings.fg(),
                        regId.ToString(),
                        Models.DaqiqErrorSeverity.Error);
                    xClsMain.ShowErrorAlert(Messages.MessageTexts.BaP());
                    SetEditMode(false);
                }
            }
            finally
            {
                // The overlay is hidden on every path, including the early returns inside the try.
                HideOverlay();
            }
        }

        /// <summary>
        /// Being async void, this method must catch everything itself, because an escaping
        /// exception would go straight to the UI synchronization context. The load gets
        /// CancellationToken.None, so it cannot be cancelled from here.
        /// </summary>
        public async void LoadData(int regId)
        {
            // When the WPF surface exists, it does the whole load and the WinForms path below is
            // skipped.
            if (_wpfSurface != null)
            {
                _wpfSurface.LoadRegForEdit(regId);
                return;
            }

            UseWaitCursor = true;
            try
            {
                await LoadRegAsync(regId, CancellationToken.None);
            }
            catch (Exception exception)
            {
                ReportException(exception, MelroliaErrorCategory.Database, Messages.MessageTexts.Bap(),
                    Messages.MessageTexts.BaQ());
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        private async Task LoadPageAsync(int pageIndex, CancellationToken ct)
        {
            var pageContext = new PageLoadContext();
            pageContext.ct = ct;
            pageContext.pageIndex = pageIndex;
            pageContext.Owner = this;
            ShowOverlay(null);
            try
            {
                try
                {
                    (DataTable, List<int>) page = await Task.Run(
                        new Func<(DataTable, List<int>)>(pageContext.LoadPage), pageContext.ct);

                    // The save button is hidden while browsing pages.
                    BtnSave.Visibility = BarItemVisibility.Never;
                    regsPageDt = page.Item1;
                    regIds = page.Item2;
                    currentPageIndex = pageIndex;
                    // With an empty page, the page table, the ID list and currentPageIndex have
                    // already been replaced. The alert shows the page number counted from 1, so
                    // pageIndex 0 is shown as 1.
                    if (regIds.Count == 0)
                    {
                        xClsMain.ShowAlert(string.Format(Messages.MessageTexts.Baq(), currentPageIndex + 1));
                        _navIntent = NavigationIntent.None;
                        return;
                    }

                    // GoOlder starts at the last ID, so 20 IDs give index 19; every other intent
                    // starts at 0. The intent is cleared before loading, so it cannot affect a
                    // later page load.
                    currentRegIndex = _navIntent == NavigationIntent.GoOlder ? regIds.Count - 1 : 0;
                    _navIntent = NavigationIntent.None;
                    // The page token is passed on, so a cancelled page load also cancels the
                    // record load it starts.
                    await LoadRegAsync(regIds[currentRegIndex], pageContext.ct);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Models.DaqiqErrorHandling.TryLogException(
                        ex,
                        Models.DaqiqErrorCategory.Database,
                        Messages.MessageTexts.BaR(),
                        Localization2.UiStrings.Rh(),
                        null,
                        Messages.MessageTexts.Bar() + (pageIndex + 1).ToString() + Messages.MessageTexts.BaS(),
                        null,
                        null,
                        null,
                        Models.DaqiqErrorSeverity.Error);
                    xClsMain.ShowErrorAlert(Messages.MessageTexts.Bas());
                }
            }
            finally
            {
                HideOverlay();
            }
        }

        /// <summary>
        /// Opens the attachments dialog modally for the current record; the using block disposes
        /// the dialog when it closes.
        /// </summary>
        private async Task SaveAttachmentAsync()
        {
            try
            {
                using (var attachmentsForm = new RalveDor.AppForms.Attachments.FrmDocumentAttachments(BuildAttachmentContext()))
                {
                    // Attachment changes made in the dialog raise OnRegDataChanged while the
                    // dialog is open.
                    attachmentsForm.AttachmentsChanged += OnRegDataChanged;
                    attachmentsForm.ShowDialog(this);
                }
                // ShowDialog blocks until the dialog closes, so this await only completes the
                // method; no work runs asynchronously here.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Failures opening the dialog are logged under the Business category and shown as
                // an alert, not rethrown.
                Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    Models.DaqiqErrorCategory.Business,
                    Messages.MessageTexts.BaT(),
                    Localization2.UiStrings.Rh(),
                    null,
                    Messages.MessageTexts.Bat(),
                    null,
                    null,
                    null,
                    Models.DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.BaU());
            }
        }
    }
}
