/*
 * Runs the save of a manual journal entry from the quick-entry form. SaveRegsAsync checks
 * permissions, the header, the fiscal year and the detail lines, fills xRegs from the form, then
 * runs ManualRegSaveContext.SaveManual on a worker thread. In quick mode the details are rebuilt
 * from Dt_Quick; otherwise the grid rows already in xRegs.Dt_Details are validated. After a
 * successful save it links temporary attachments, reports the status, prints if asked, and then
 * either starts a new register or reloads the saved one. The _saveFlowRunning flag and the busy
 * state bracket the whole flow, and a failed save puts back the status the entry had before.
 */
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Base;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalveDor.Classes;
using RalveDor.AppForms.Reports;
using RalveDor.AppForms.Settings;
using RalveDor.AppClasses;
using MySql.Data.MySqlClient;
using RalveDor.Models;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.WpfNative;
using App;


namespace RalveDor.AppForms.Items
{
    public partial class FrmRegsAddQuick : FrmTmp
    {
        private enum PrintMode
        {
            Cancelled = 0,
            Analytical = 1,
            Official = 2
        }

        private enum NavigationIntent
        {
            None = 0,
            GoNewer = 1,
            GoOlder = 2
        }

        /// <summary>
        /// Every early return below passes through the finally block, which hides the overlay,
        /// clears the busy state and resets the running flag, so any check can stop the flow at any
        /// step.
        /// </summary>
        public async Task SaveRegsAsync(bool isUpdate, bool saveAsDraft)
        {
            // Blocks a second save from starting while one is still running, since the UI stays
            // responsive during the awaits below.
            if (_saveFlowRunning)
            {
                xClsMain.ShowAlertWarin("عمليّة حفظ قيد التنفيذ بالفعل.");
                return;
            }

            _saveFlowRunning = true;
            SetSaveBusyState(true);
            // The entry object and its status are captured now because ResolveSaveStatus
            // overwrites the status before the save. The finally block puts the old status back
            // only if the save did not complete and the form still holds this same object.
            var regForSave = xRegs;
            var previousRegHeadStatus = xRegs?.RegHeadStatus;
            var saved = false;
            try
        {
            // Drafts go through their own policy first. A non-null reason means the draft may not
            // be saved, and that reason is shown as the message.
            if (saveAsDraft)
            {
                var draftBlockReason = ManualJournalDraftPolicy.GetDraftSaveBlockReason(
                    Permissions,
                    isUpdate,
                    xRegs?.RegHeadStatus);
                if (draftBlockReason != null)
                {
                    xClsMain.ShowValidationAlert(draftBlockReason);
                    return;
                }
            }

            if (isUpdate && !EnsureEditAllowed()) { return; }
            //Security Check if Adding
            if (!isUpdate && !Permissions.CanAdd)
            {
                xClsMain.ShowValidationAlert("ليس لديك صلاحية الاضافة.");
                return;
            }

            if (!ValidateHeader()) { return; }
            // Commits any cell still being edited in the grid so its value reaches the underlying
            // rows before they are read.
            AccountGrid.PostEditor();
            AccountGrid.UpdateCurrentRow();
            DateTime saveDate = GetCreatedDateOrNow();
            xRegs.CreatedDate = saveDate;
            // An id of 0 means the date falls outside every defined fiscal year, so the save
            // stops.
            int saveFYId = new FiscalYear().GetFiscalYearIdByDate(saveDate);
                if (saveFYId == 0)
                {
                    xClsMain.ShowValidationAlert("خطا: تاریخ وارد شده خارج از محدوده سالهای مالی تعریف شده است. لطفا تاریخ را بررسی کنید.");
                    return;
                }
                bool fyClosed = false;
                try
                {
                    object isClosed = xRegs.xClsDb.ExecuteScalar(
                        "SELECT IsClosed FROM fiscalyear WHERE FiscalYearID = @fyid",
                        new[] { new MySqlParameter("@fyid", MySqlDbType.Int32) { Value = saveFYId } });
                    // A null or DBNull IsClosed value is treated as an open year.
                    if (isClosed != null && isClosed != DBNull.Value)
                    {
                        fyClosed = Convert.ToBoolean(isClosed);
                    }
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "محاولة الحفظ برقم سال مالي غير معتمد", "FrmRegsAddQuick/A", null,
                        "محاولة الحفظ برقم سال مالي غير معتمد: الرقم الناتج عن دالة Regs.CheckQuick كان " + saveFYId + ". هذا يعني أن تاريخ القيد لا يقع ضمن أي سال مالي.", null,
                        "حفظ مالي", saveFYId.ToString(), MelroliaErrorSeverity.Error);
                    xClsMain.ShowErrorAlert("تعذر التحقق من حالة السنة المالية، لذلك لم يتم الحفظ.");
                    return;
                }
                if (fyClosed)
                {
                    xClsMain.ShowValidationAlert("سال المالي المراد الحفظ فيه مغلق.");
                    return;
                }

                // Copies the header fields into xRegs before the detail rows are prepared.
                FillRegsFromForm(isUpdate);

                if (UseQuickMode)
                {
                    if (Dt_Quick == null || Dt_Quick.Rows.Count == 0)
                    {
                        xClsMain.ShowValidationAlert("لا يوجد بيانات صالحة في الشاشة السريعة للحفظ.");
                        return;
                    }

                    // QUICK ENTRY METHOD: Populate Dt_Details from Dt_Quick.
                    try
                    {
                        // Quick rows are converted into the detail table that the save uses. The
                        // header cost center is filled from the details only when it is null or
                        // not positive.
                        xRegs.Dt_Details = InitDtForSave(Dt_Quick);
                        AssignCostCenterIds(xRegs.Dt_Details);
                        if (!(xRegs.CostCenterID != null && xRegs.CostCenterID > 0))
                        {
                            xRegs.CostCenterID = ResolveCostCenterId(xRegs.Dt_Details);
                        }
                        ConvertDocumentRows(xRegs.Dt_Details, true);
                    }
                    catch (Exception qex) when (qex.GetType() == typeof(Exception))
                    {
                        xClsMain.ShowValidationAlert(string.IsNullOrWhiteSpace(qex.Message) ? "تأكد من الحسابات والمبالغ الواردة والمدفوعة." : qex.Message);
                        return;
                    }
                }
                else
                {
                    if (xRegs.Dt_Details == null || xRegs.Dt_Details.Rows.Count == 0)
                    {
                        xClsMain.ShowValidationAlert("يجب إدخال حركات داخل الشاشة قبل الحفظ.");
                        return;
                    }
                    if (!ValidateEntries()) { return; }
                    if (!ValidateAccountNatures()) { return; }
                }

                // Checked for both modes because, in quick mode, the contents of the detail table
                // are only known after the conversion above.
                if (xRegs.Dt_Details == null || xRegs.Dt_Details.Rows.Count == 0)
                {
                    xClsMain.ShowValidationAlert("يجب إدخال حركات داخل الشاشة قبل الحفظ.");
                    return;
                }
                try
                {
                    _projectCostCenterValidator.EnsureCanPostRegsDetails(
                        xRegs.CostCenterID,
                        xRegs.Dt_Details);
                }
                catch (InvalidOperationException projectEx)
                    when (IsThrownFrom(
                        projectEx,
                        typeof(ProjectCostCenterValidationService)))
                {
                    xClsMain.ShowValidationAlert(string.IsNullOrWhiteSpace(projectEx.Message)
                        ? "مركز الكلفة المعتمد للقيد غير صالح للترحيل."
                        : projectEx.Message);
                    return;
                }

                if (!ValidateAccountCurrencies()) { return; }
                if (!ValidateBalance()) { return; }
                if (!ConfirmManualInventoryLines()) { return; }

                // New entries always open a blank register after saving. For a non-draft update,
                // Yes keeps the current entry and reloads it, No saves and then opens a new
                // register, and Cancel stops before anything is written.
                bool openNewAfterSave = !isUpdate;
                if (isUpdate && !saveAsDraft)
                {
                    var updateDecision = MelroliaDialogs.ConfirmYesNoCancel(
                        this,
                        DraftModePolicy.ModFormText,
                        "هل تريد:\nتعديل القيد الحالي والاحتفاظ برقمه؟\nأو إنشاء قيد جديد ومرجع جديد؟",
                        "نعم، تعديل القيد الحالي",
                        "لا، إنشاء مرجع جديد",
                        "تراجع");
                    if (updateDecision == MelroliaDialogResult.Cancel)
                    {
                        return;
                    }
                    openNewAfterSave = updateDecision == MelroliaDialogResult.No;
                }

                // For updates the form's RegHeadID wins when it is positive, otherwise the id
                // already on xRegs is used; new entries use 0. Both copies are then kept equal.
                int saveRegHeadId = isUpdate ? (RegHeadID > 0 ? RegHeadID : xRegs.RegHeadID) : 0;
                xRegs.RegHeadID = saveRegHeadId;
                RegHeadID = saveRegHeadId;
                xRegs.RegHeadStatus = ResolveSaveStatus(isUpdate, saveAsDraft);

                xRegs.UserID = AppSettings2.Default.CurrentUserID;
                xRegs.IsClosed = false;
                xRegs.FiscalYearID = saveFYId;
                string attachmentDocType = GetAttachmentOwnerToken();
                // A reserved reference code is taken for new entries and for updates that have no
                // id yet. It is cleared only after a successful save, so a failed attempt keeps
                // it.
                if (!isUpdate || xRegs.RegHeadID <= 0)
                {
                    long nextRegHeadRef = GetReservedRefCode();
                    xRegs.ReservedRegHeadRef = nextRegHeadRef;
                    xRegs.RegHeadRef = nextRegHeadRef;
                }
                ShowOverlay(null);
                try
                {
                    // SaveManual runs on a thread-pool thread so the UI thread stays free while
                    // the overlay shows. The await resumes on the form's context for the UI
                    // updates that follow.
                    await Task.Run(() =>
                        new ManualRegSaveContext { Owner = this, isUpdate = isUpdate }.SaveManual());
                    saved = true;
                    _loadedRegUserId = xRegs.UserID;
                }
                catch (PostingPeriodLockedException plock)
                {
                    xClsMain.ShowValidationAlert(plock.Message);
                    return;
                }
                catch (MySqlException mysqlEx) when (IsDuplicateKeyError(mysqlEx))
                {
                    ShowReservedRefAlert();
                    return;
                }
                catch (InvalidOperationException invalidEx)
                    when (IsThrownFrom(invalidEx, typeof(Regs)))
                {
                    // Strips the ClsMysqlExp error-code text from the message before showing it.
                    // An empty result falls back to a generic message.
                    string safeMessage = (invalidEx.Message ?? string.Empty)
                        .Replace(ClsMysqlExp.S0045_Error_Codes_with_Msg_Utf8_arEG, string.Empty)
                        .Trim();
                    xClsMain.ShowValidationAlert(
                        string.IsNullOrWhiteSpace(safeMessage)
                            ? "تعذر الحفظ لأن بيانات القيد غير مكتملة أو غير صالحة."
                            : safeMessage);
                    return;
                }
                // Takes the id held by xRegs after the save, so every later step uses the saved
                // entry's id.
                RegHeadID = xRegs.RegHeadID;
                ClearReservedRefCode();
                try
                {
                    // Attachments added before the entry existed are held under
                    // QuickEntryTempEntityId and are moved to the saved id here. A failure is
                    // logged and shown, but the save has already succeeded and stays in place.
                    _attachmentService.LinkPendingAttachmentsIfNeeded(
                        FormEntityTypes.RegsAdd,
                        TemporaryAttachmentService.QuickEntryTempEntityId,
                        xRegs.RegHeadID,
                        attachmentDocType,
                        AppSettings2.Default.CurrentUserID);
                }
                catch (Exception attachmentEx)
                {
                    MelroliaErrorHandling.TryLogException(attachmentEx, MelroliaErrorCategory.Business, "ربط مرفقات شاشة القيد السريع بعد الحفظ", "FrmRegsAddQuick/A", null,
                        "تعذر ربط المرفقات المؤقتة بالقيد رقم " + xRegs.RegHeadID.ToString() + " بعد الحفظ.", null,
                        FormEntityTypes.RegsAdd, xRegs.RegHeadID.ToString(), MelroliaErrorSeverity.Error);
                    xClsMain.ShowErrorAlert("تم حفظ القيد رقم " + xRegs.RegHeadID.ToString() + "، لكن تعذر ربط المرفقات المؤقتة بالقيد: " + MelroliaErrorHandling.ToUserFriendlyMessage(attachmentEx, "تعذر ربط المرفقات المؤقتة بالقيد بعد الحفظ.", MelroliaErrorCategory.Business));
                }
                RefreshAttachmentButton();
                pendingRegHeadIdToLoad = xRegs.RegHeadID;

                // Maps the approved and draft constants to display text. Any other status is shown
                // as it is.
                string statusText = xRegs.RegHeadStatus == ProjectConstants.StatusApproved ? "تمت المصادقة" :
                                    xRegs.RegHeadStatus == ProjectConstants.StatusDraft ? "مسودة" :
                                    xRegs.RegHeadStatus;
                xClsMain.ShowAlert(saveAsDraft
                    ? ManualJournalDraftPolicy.DescribeDraftSaved(xRegs.RegHeadCode, !isUpdate)
                    : (isUpdate ? "تم تعديل سند بنجاح (المركز للعرض فقط): " : "تم إضافة سند بنجاح (المركز للعرض فقط): ") + "الحالة: " + statusText);
                LogRegAction(isUpdate ? "(تعديل)" : "(بعد الإضافة)");
                if (_printAfterSave)
                {
                    PrintLoadedReg(null);
                }

                if (openNewAfterSave)
                {
                    AddNewRegister(true, true);
                }
                else
                {
                    await LoadRegAsync(RegHeadID, CancellationToken.None);
                }
        }
        catch (Exception ex)
        {
            ReportException(ex, MelroliaErrorCategory.Database, "حفظ قيد من الشاشة السريعة", "حفظ السند");
        }
        finally
        {
            HideOverlay();
            // Restores the earlier status only when nothing was saved and xRegs was not replaced
            // during the flow.
            if (!saved && regForSave != null && ReferenceEquals(xRegs, regForSave))
            {
                regForSave.RegHeadStatus = previousRegHeadStatus;
            }
            SetSaveBusyState(false);
            _saveFlowRunning = false;
        }
        }
    }
}
