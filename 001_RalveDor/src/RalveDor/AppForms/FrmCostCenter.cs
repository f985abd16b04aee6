using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout.Utils;
using RalveDor.AppForms.Projects;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RalveDor.AppForms
{
    public partial class FrmCostCenter : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Model for the center shown in the editors. Its CenterID decides between insert (0 or
        /// less) and update when saving, and its xClsDb connection is the one every
        /// ProjectProfileService created in this form is built on.
        /// </summary>
        private readonly CostCenter xCenter;
        private readonly ClsMain xClsMain;
        /// <summary>
        /// Set when a save is dispatched and cleared in BgwSave_RunWorkerCompleted, or when the
        /// parent check fails, so a second Save click or Enter/F3 press while the worker runs is
        /// ignored.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Captured from IsNew when the save starts, so the completion handler can pick the saved
        /// or updated message and decide whether to clear the form without re-reading the shared
        /// IsNew setting.
        /// </summary>
        private bool _lastSaveWasInsert;
        /// <summary>
        /// Snapshot of the auto-create checkbox taken on the UI thread before the save worker runs.
        /// It is false whenever the selected type is not a project, and it is passed to
        /// EnsureProjectProfileState.
        /// </summary>
        private bool _autoCreateProjectAccount = true;
        /// <summary>
        /// Project profile read from the editors just before a save; null for non-project types.
        /// BgwSave_DoWork uses this instead of touching controls from its worker thread.
        /// </summary>
        private ProjectProfileService.ProjectProfileData _projectProfileData;

        public FrmCostCenter()
        {
            xCenter = new CostCenter();
            xClsMain = ClsMain.Instance;
            InitializeComponent();
            InitGridView();
            // InitControl sets CmbType.SelectedIndex before SelectedIndexChanged is hooked below,
            // so that first selection raises no handler, and UpdateProjectPanelVisibility is
            // called explicitly at the end of the constructor.
            InitControl();
            // Detaching before attaching leaves exactly one subscription whether or not the
            // handler was already wired, because removing a handler that is not attached does
            // nothing. The worker hookups below follow the same pattern.
            this.BtnSave.ItemClick -= BtnSave_ItemClick;
            this.BtnSave.ItemClick += BtnSave_ItemClick;
            // Enter/F3 save.
            this.KeyPreview = true;
            this.KeyDown += FrmCostCenter_Form_KeyDown;
            this.Load -= FrmCostCenter_Load;
            this.Load += FrmCostCenter_Load;

            BgwLoad.DoWork -= BgwLoad_DoWork;
            BgwLoad.DoWork += BgwLoad_DoWork;
            BgwLoad.RunWorkerCompleted -= BgwLoad_RunWorkerCompleted;
            BgwLoad.RunWorkerCompleted += BgwLoad_RunWorkerCompleted;

            BgwSave.DoWork -= BgwSave_DoWork;
            BgwSave.DoWork += BgwSave_DoWork;
            BgwSave.RunWorkerCompleted -= BgwSave_RunWorkerCompleted;
            BgwSave.RunWorkerCompleted += BgwSave_RunWorkerCompleted;

            // Lets Backspace clear the parent selection; see LkpParent_KeyDown.
            this.LkpParent.KeyDown += LkpParent_KeyDown;

            CmbType.SelectedIndexChanged -= CmbType_SelectedIndexChanged;
            CmbType.SelectedIndexChanged += CmbType_SelectedIndexChanged;

            this.TxtCode.EditValueChanged -= TxtCode_EditValueChanged;
            this.TxtCode.EditValueChanged += TxtCode_EditValueChanged;

            // _pr is still null here, so the PR property falls back to a fresh PermissionService
            // lookup when this first call decides whether project editors are enabled.
            UpdateProjectPanelVisibility();
        }

        /// <summary>
        /// Uses the record cached in OnShown when it exists, otherwise asks PermissionService each
        /// time, so calls made before the form is shown, including calls from the constructor,
        /// still get permission data.
        /// </summary>
        private PermissionRecord PR
        {
            get { return _pr ?? PermissionService.For(ThisForm); }
        }

        /// <summary>
        /// Changing the type shows or hides the project panel, and for a project type also tries to
        /// fill the contract number from the current code.
        /// </summary>
        private void CmbType_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateProjectPanelVisibility();
            AutoFillContractNoFromCode(overwriteWhenEmpty: true);
        }

        /// <summary>
        /// Editing the code re-suggests the contract number. With overwriteWhenEmpty false, the
        /// contract number is replaced only while it is empty or still equals the previous
        /// suggestion, so a number typed by hand stays.
        /// </summary>
        private void TxtCode_EditValueChanged(object sender, EventArgs e)
        {
            AutoFillContractNoFromCode(overwriteWhenEmpty: false);
        }

        /// <summary>
        /// Compares the normalized English type with ClsMain.COST_CENTER_PROJECT, ignoring case, so
        /// either the Arabic or English label of the combo counts.
        /// </summary>
        private bool IsProjectType()
        {
            return string.Equals(NormalizeCostCenterType(CmbType?.Text), ClsMain.COST_CENTER_PROJECT, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the Arabic or English label of a type to its English stored name. For example,
        /// "مشروع" and " Project " both become "Project". Null or blank input gives "Warehouse",
        /// and any other text is returned trimmed but otherwise unchanged.
        /// </summary>
        private static string NormalizeCostCenterType(string type)
        {
            string value = (type ?? string.Empty).Trim();
            if (value == "عام" || value == "General") return "General";
            if (value == "مشروع" || value == "Project") return "Project";
            if (value == "مصروف" || value == "Expense") return "Expense";
            if (value == "مصنع" || value == "Factory") return "Factory";
            if (value == "مستودع" || value == "Warehouse") return "Warehouse";
            return string.IsNullOrWhiteSpace(type) ? "Warehouse" : type.Trim();
        }

        /// <summary>
        /// Reverse of NormalizeCostCenterType for filling the combo from a stored row: the four
        /// English names map to their Arabic labels, and every other value, including blank, falls
        /// through to the warehouse label.
        /// </summary>
        private static string NormalizeCostCenterTypeForLookup(string type)
        {
            string value = (type ?? string.Empty).Trim();
            if (value == "General") return "عام";
            if (value == "Project") return "مشروع";
            if (value == "Expense") return "مصروف";
            if (value == "Factory") return "مصنع";
            return "مستودع";
        }

        /// <summary>
        /// Shows the project layout items and details panel only for the project type, and enables
        /// project editors when the user may add or edit. Leaving the project type empties the
        /// project fields but keeps the status choice.
        /// </summary>
        private void UpdateProjectPanelVisibility()
        {
            bool isProject = IsProjectType();
            if (layoutControlItemProjectAutoCreate != null)
                layoutControlItemProjectAutoCreate.Visibility = isProject ? LayoutVisibility.Always : LayoutVisibility.Never;
            if (layoutControlItemProjectHint != null)
                layoutControlItemProjectHint.Visibility = isProject ? LayoutVisibility.Always : LayoutVisibility.Never;
            if (layoutControlItemProjectDetailsPanel != null)
                layoutControlItemProjectDetailsPanel.Visibility = isProject ? LayoutVisibility.Always : LayoutVisibility.Never;
            if (PnlProjectDetails != null)
                PnlProjectDetails.Visible = isProject;
            if (ChkAutoCreateProjectAccount != null)
            {
                // EditValue is null only before the checkbox has ever been set, so this defaults
                // auto-create to on without overriding a choice the user already made.
                if (isProject && ChkAutoCreateProjectAccount.EditValue == null)
                    ChkAutoCreateProjectAccount.Checked = true;
                ChkAutoCreateProjectAccount.Enabled = isProject && (PR.CanAdd || PR.CanEdit);
            }
            SetProjectControlsEnabled(isProject && (PR.CanAdd || PR.CanEdit));

            if (!isProject)
                ClearProjectFields(resetStatus: false);

            SetProjectHint(isProject);
        }

        /// <summary>
        /// Sets the hint label text. For project types, it appends the contract-source note built
        /// in ApplyProjectProfileState when that note is not empty.
        /// </summary>
        private void SetProjectHint(bool isProject)
        {
            if (LblProjectWipHint == null) return;
            string baseHint = isProject ? "عند حفظ المشروع الجديد يتم إنشاء هيكل محاسبي تلقائي." : "بيانات المشروع متاحة عند اختيار نوع مشروع.";
            LblProjectWipHint.Text = isProject && !string.IsNullOrWhiteSpace(_contractSourceHint) ? baseHint + " " + _contractSourceHint : baseHint;
        }

        /// <summary>
        /// Records whether the loaded profile comes from a contract, and builds the hint that names
        /// the source. DescribeContractSource is queried only for a saved center (ID above 0). The
        /// ownership flag is set before SetProjectControlsEnabled runs, so contract-owned fields
        /// lock in the same call.
        /// </summary>
        private void ApplyProjectProfileState(ProjectProfileService.ProjectProfileData profile, int centerId)
        {
            _contractOwnedProject = profile != null && profile.IsFromContract;
            string contractSource = string.Empty;
            if (_contractOwnedProject && centerId > 0)
                contractSource = new ProjectProfileService(xCenter.xClsDb).DescribeContractSource(centerId) ?? string.Empty;

            _contractSourceHint = _contractOwnedProject
                ? "المشروع مرتبط بعقد (" + (string.IsNullOrWhiteSpace(contractSource) ? "غير محدد" : contractSource) + ")."
                : string.Empty;

            bool isProject = IsProjectType();
            SetProjectControlsEnabled(isProject && (PR.CanAdd || PR.CanEdit));
            SetProjectHint(isProject);
        }

        /// <summary>
        /// Extra text for the hint label, naming the contract a project is tied to; empty when the
        /// project is not contract-owned.
        /// </summary>
        private string _contractSourceHint = string.Empty;
        /// <summary>
        /// True when the loaded profile reports IsFromContract. It locks the contract number,
        /// contract value and date editors and turns off contract-number auto-fill and the prefix
        /// check in ValidateProjectFields.
        /// </summary>
        private bool _contractOwnedProject;
        /// <summary>
        /// Permission record cached in OnShown; null before that, in which case callers go through
        /// PR or treat rights as absent.
        /// </summary>
        private RalveDor.Permission.PermissionRecord _pr;
        private const string ThisForm = "FrmCostCenter";
        /// <summary>
        /// Guards OnHandleCreated so the shortcut handler is attached at most once, even if the
        /// window handle is created again.
        /// </summary>
        private bool _costCenterUxInjected;

        // Track last auto-suggested contract number to decide when it is safe to overwrite.
        private string _lastSuggestedContractNo = string.Empty;
        /// <summary>
        /// Re-entrancy guard that is true only while AutoFillContractNoFromCode is writing
        /// TxtContractNo, so any sync triggered by that write returns at once.
        /// </summary>
        private bool _suppressContractNoSync;

        /// <summary>
        /// Asks the model for the next center code and returns it trimmed. On failure it logs the
        /// error and returns an empty string, and the caller then leaves the code field blank, so
        /// the save validation asks the user to type one.
        /// </summary>
        private string GenerateSuggestedProjectCode()
        {
            try
            {
                string code = xCenter.GenerateNextCenterCode();
                return string.IsNullOrWhiteSpace(code) ? string.Empty : code.Trim();
            }
            catch (Exception exception)
            {
                DaqiqErrorHandling.TryLogException(
                    exception,
                    DaqiqErrorCategory.Ui,
                    "FrmCostCenter.GenerateSuggestedProjectCode.Failed",
                    ThisForm,
                    null,
                    "Could not generate suggested project code.",
                    null, null, null, DaqiqErrorSeverity.Error);
                return string.Empty;
            }
        }

        /// <summary>
        /// Fills the empty Code field with the next suggested center code. Kept editable.
        /// If generation fails, leave blank.
        /// </summary>
        private void AutoFillProjectCodeIfNeeded()
        {
            if (TxtCode == null) return;
            // A code the user typed is never replaced; only an empty field receives the generated
            // value.
            if (!string.IsNullOrWhiteSpace(TxtCode.Text)) return;

            string suggestedCode = GenerateSuggestedProjectCode();
            if (!string.IsNullOrWhiteSpace(suggestedCode))
                TxtCode.Text = suggestedCode;
        }

        /// <summary>
        /// Thin wrapper over ProjectProfileService.BuildDefaultContractNo, also used to show the
        /// expected format in the validation message.
        /// </summary>
        private static string BuildSuggestedContractNo(string projectCode)
        {
            return ProjectProfileService.BuildDefaultContractNo(projectCode);
        }

        /// <summary>
        /// Syncs Contract No from project code for projects that are not owned by a contract.
        /// </summary>
        private void AutoFillContractNoFromCode(bool overwriteWhenEmpty)
        {
            // Returns early while a write is already in progress, when editors are missing, for
            // contract-owned projects, for non-project types, and when the code is blank.
            if (_suppressContractNoSync) return;
            if (TxtContractNo == null || TxtCode == null) return;
            if (_contractOwnedProject) return;
            if (!IsProjectType()) return;

            string code = (TxtCode.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code)) return;

            string suggestedContractNo = BuildSuggestedContractNo(code);
            string currentContractNo = (TxtContractNo.Text ?? string.Empty).Trim();

            // The current number is replaced when it is empty, or when it still matches the last
            // suggestion, which means the user has not edited it. Example: code A gives suggestion
            // S1 in the field; changing the code to B finds the field equal to S1, so it becomes
            // S2. A number typed by hand matches neither condition and stays.
            bool shouldOverwrite =
                string.IsNullOrWhiteSpace(currentContractNo)
                || string.Equals(currentContractNo, _lastSuggestedContractNo, StringComparison.OrdinalIgnoreCase)
                || (overwriteWhenEmpty && string.IsNullOrWhiteSpace(currentContractNo));

            // The latest suggestion is stored even when nothing is written, so a later code change
            // compares the field against this newest suggestion.
            _lastSuggestedContractNo = suggestedContractNo;

            if (!shouldOverwrite) return;

            try
            {
                // The flag stays set during the write and is reset in finally, so an exception
                // from the editor cannot leave sync turned off.
                _suppressContractNoSync = true;
                TxtContractNo.Text = suggestedContractNo;
            }
            finally
            {
                _suppressContractNoSync = false;
            }
        }

        /// <summary>
        /// Returns the trimmed contract number, first trying auto-fill when the field is empty and
        /// the type is a project. The result can still be empty, for instance when the code is
        /// blank or the project is contract-owned.
        /// </summary>
        private string GetOrCreateContractNo()
        {
            string contractNo = TxtContractNo?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(contractNo) && IsProjectType())
            {
                AutoFillContractNoFromCode(overwriteWhenEmpty: true);
                contractNo = TxtContractNo?.Text?.Trim() ?? string.Empty;
            }

            return contractNo;
        }

        /// <summary>
        /// Fills the status combo with the three status values from ProjectProfileService and
        /// selects the first one, then bounds the spin editors: contract value from 0 up to
        /// 999999999999, completion from 0 to 100.
        /// </summary>
        private void LoadProjectStatusOptions()
        {
            if (CmbProjectStatus != null)
            {
                CmbProjectStatus.Properties.Items.Clear();
                CmbProjectStatus.Properties.Items.AddRange(new object[]
                {
                    ProjectProfileService.ProjectStatusActive,
                    ProjectProfileService.ProjectStatusOnHold,
                    ProjectProfileService.ProjectStatusCompleted
                });
                CmbProjectStatus.SelectedIndex = 0;
            }

            if (SpnContractValue != null)
            {
                SpnContractValue.Properties.MinValue = 0;
                SpnContractValue.Properties.MaxValue = 999999999999m;
            }

            if (SpnCompletionPercent != null)
            {
                SpnCompletionPercent.Properties.MinValue = 0;
                SpnCompletionPercent.Properties.MaxValue = 100;
            }

            // The status index was just set to 0 above, so the fields are cleared without
            // resetting it again.
            ClearProjectFields(resetStatus: false);
        }

        /// <summary>
        /// Enables or locks every project editor. The contract number, contract value and both
        /// dates also stay locked for contract-owned projects, while accounts, status, completion,
        /// manager, location and notes follow only the enabled flag.
        /// </summary>
        private void SetProjectControlsEnabled(bool enabled)
        {
            SetEditorState(LkpProjectCustomerAccount, enabled);
            SetEditorState(LkpProjectAdvancesAccount, enabled);
            SetEditorState(LkpProjectRevenueAccount, enabled);
            bool manualContractNoEnabled = enabled && !_contractOwnedProject;
            SetEditorState(TxtContractNo, manualContractNoEnabled);
            SetEditorState(SpnContractValue, manualContractNoEnabled);
            SetEditorState(DtProjectStartDate, manualContractNoEnabled);
            SetEditorState(DtProjectEndDate, manualContractNoEnabled);

            if (CmbProjectStatus != null)
            {
                CmbProjectStatus.Enabled = enabled;
                CmbProjectStatus.TabStop = enabled;
            }

            SetEditorState(SpnCompletionPercent, enabled);
            SetEditorState(TxtProjectManager, enabled);
            SetEditorState(TxtProjectLocation, enabled);
            SetEditorState(MemoProjectNotes, enabled);
        }

        /// <summary>
        /// Loads the customer, advances and revenue account lists into their lookups. A failure is
        /// logged and shown as an alert, and the lookups keep whatever data source they had before.
        /// </summary>
        private void LoadProjectLookupData()
        {
            ProjectProfileService projectProfileService = null;
            try
            {
                projectProfileService = new ProjectProfileService(xCenter.xClsDb);
                LoadLookup(LkpProjectCustomerAccount, projectProfileService.LoadProjectCustomerAccountLookup());
                LoadLookup(LkpProjectAdvancesAccount, projectProfileService.LoadProjectAdvancesAccountLookup());
                LoadLookup(LkpProjectRevenueAccount, projectProfileService.LoadProjectRevenueAccountLookup());
            }
            catch (Exception exception)
            {
                DaqiqErrorHandling.TryLogException(exception, DaqiqErrorCategory.Ui, "FrmCostCenter.LoadProjectLookupData.Failed", ThisForm, null, "Could not load project lookup data.", null, null, null, DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert("تعذر تحميل قوائم محاسبة المشروع.");
            }
        }

        /// <summary>
        /// Binds a grid lookup to a table with ID as the value and Name as the display text. The
        /// popup view is rebuilt with Name and Code columns only, and the group panel is hidden.
        /// </summary>
        private void LoadLookup(DevExpress.XtraEditors.GridLookUpEdit editor, DataTable table)
        {
            if (editor == null) return;

            editor.Properties.DataSource = table;
            editor.Properties.ValueMember = "ID";
            AccountLookupUiHelper.ApplyCompactAccountLookup(editor, false);
            // DisplayMember and NullText are assigned after the compact-lookup helper runs, so
            // these values are the ones left in effect.
            editor.Properties.DisplayMember = "Name";
            editor.Properties.NullText = "لا يوجد";
            if (editor.Properties.PopupView is GridView gridView)
            {
                gridView.Columns.Clear();
                gridView.Columns.AddVisible("Name", "الاسم");
                gridView.Columns.AddVisible("Code", "الرقم");
                gridView.OptionsView.ShowGroupPanel = false;
            }
        }

        /// <summary>
        /// Empties every project editor, with contract value and completion set to 0. The status is
        /// reset to the first option only when resetStatus is true, because switching away from the
        /// project type keeps the chosen status.
        /// </summary>
        private void ClearProjectFields(bool resetStatus)
        {
            if (LkpProjectCustomerAccount != null) LkpProjectCustomerAccount.EditValue = null;
            if (LkpProjectAdvancesAccount != null) LkpProjectAdvancesAccount.EditValue = null;
            if (LkpProjectRevenueAccount != null) LkpProjectRevenueAccount.EditValue = null;
            if (TxtContractNo != null) TxtContractNo.Text = string.Empty;
            if (SpnContractValue != null) SpnContractValue.EditValue = 0m;
            if (DtProjectStartDate != null) DtProjectStartDate.EditValue = null;
            if (DtProjectEndDate != null) DtProjectEndDate.EditValue = null;
            // The status combo is only touched when asked, since SelectedIndex 0 depends on
            // LoadProjectStatusOptions having filled it.
            if (resetStatus && CmbProjectStatus != null) CmbProjectStatus.SelectedIndex = 0;
            if (SpnCompletionPercent != null) SpnCompletionPercent.EditValue = 0m;
            if (TxtProjectManager != null) TxtProjectManager.Text = string.Empty;
            if (TxtProjectLocation != null) TxtProjectLocation.Text = string.Empty;
            if (MemoProjectNotes != null) MemoProjectNotes.Text = string.Empty;
        }

        /// <summary>
        /// For an unsaved center (ID 0 or less), the fields are cleared, the status is reset and
        /// contract ownership is dropped. Otherwise the stored profile is copied into the editors,
        /// with nullable account IDs mapped to null lookup values.
        /// </summary>
        private void LoadProjectData(int centerId)
        {
            if (centerId <= 0)
            {
                ClearProjectFields(true);
                ApplyProjectProfileState(null, 0);
                return;
            }

            ProjectProfileService projectProfileService = null;
            try
            {
                projectProfileService = new ProjectProfileService(xCenter.xClsDb);
                var profile = projectProfileService.LoadProjectProfile(centerId);
                // Ownership is applied before the editors are filled, so the contract fields are
                // already locked or unlocked when their values arrive.
                ApplyProjectProfileState(profile, centerId);
                if (LkpProjectCustomerAccount != null) LkpProjectCustomerAccount.EditValue = profile.CustomerAccountID.HasValue ? (object)profile.CustomerAccountID.Value : null;
                if (LkpProjectAdvancesAccount != null) LkpProjectAdvancesAccount.EditValue = profile.AdvancesAccountID.HasValue ? (object)profile.AdvancesAccountID.Value : null;
                if (LkpProjectRevenueAccount != null) LkpProjectRevenueAccount.EditValue = profile.RevenueAccountID.HasValue ? (object)profile.RevenueAccountID.Value : null;
                if (TxtContractNo != null) TxtContractNo.Text = profile.ContractNo ?? string.Empty;
                if (SpnContractValue != null) SpnContractValue.EditValue = profile.ContractValue;
                if (DtProjectStartDate != null) DtProjectStartDate.EditValue = profile.StartDate;
                if (DtProjectEndDate != null) DtProjectEndDate.EditValue = profile.EndDate;
                // The stored status is converted back to its Arabic display text so it matches the
                // combo items.
                if (CmbProjectStatus != null) CmbProjectStatus.Text = ProjectProfileService.ProjectStatusToArabic(profile.ProjectStatus);
                if (SpnCompletionPercent != null) SpnCompletionPercent.EditValue = profile.CompletionPercent;
                if (TxtProjectManager != null) TxtProjectManager.Text = profile.ProjectManager ?? string.Empty;
                if (TxtProjectLocation != null) TxtProjectLocation.Text = profile.Location ?? string.Empty;
                if (MemoProjectNotes != null) MemoProjectNotes.Text = profile.Notes ?? string.Empty;
            }
            catch (Exception exception)
            {
                DaqiqErrorHandling.TryLogException(exception, DaqiqErrorCategory.Ui, "FrmCostCenter.LoadProjectData.Failed", ThisForm, null, "Could not load project profile.", null, "CenterID", centerId.ToString(), DaqiqErrorSeverity.Error);
                // On a load failure, the editors are emptied and contract ownership is dropped, so
                // stale data from a previously opened center is not shown or saved.
                ClearProjectFields(false);
                ApplyProjectProfileState(null, 0);
                xClsMain.ShowErrorAlert("تعذر تحميل بيانات المشروع.");
            }
        }

        /// <summary>
        /// Checks completion is within 0 to 100, checks the end date is not before the start date
        /// when both are set, and for non-contract projects checks that the contract number starts
        /// with the project code, ignoring case. For example, code P12 with contract P12-C passes,
        /// but C-99 is rejected.
        /// </summary>
        private bool ValidateProjectFields()
        {
            decimal completionPercent = ConvertToDecimal(SpnCompletionPercent?.EditValue);
            if (completionPercent < 0 || completionPercent > 100)
            {
                xClsMain.ShowValidationAlert("نسبة الإنجاز يجب أن تكون بين 0 و 100.");
                SpnCompletionPercent.Focus();
                return false;
            }

            DateTime? startDate = ConvertToDate(DtProjectStartDate?.EditValue);
            DateTime? endDate = ConvertToDate(DtProjectEndDate?.EditValue);
            if (startDate.HasValue && endDate.HasValue)
            {
                if (endDate.Value.Date < startDate.Value.Date)
                {
                    xClsMain.ShowValidationAlert("تاريخ النهاية يجب أن يكون بعد تاريخ البداية.");
                    DtProjectEndDate.Focus();
                    return false;
                }
            }

            // Fills an empty contract number from the code first, so the prefix check below
            // compares against the suggested value rather than rejecting an empty field.
            AutoFillContractNoFromCode(overwriteWhenEmpty: true);
            string projectCode = TxtCode?.Text?.Trim() ?? string.Empty;
            string manualContractNo = TxtContractNo?.Text?.Trim() ?? string.Empty;
            // A blank contract number or blank code skips the prefix check, and contract-owned
            // projects skip it entirely.
            if (!_contractOwnedProject && !string.IsNullOrWhiteSpace(manualContractNo) &&
                !string.IsNullOrWhiteSpace(projectCode) &&
                !manualContractNo.StartsWith(projectCode, StringComparison.OrdinalIgnoreCase))
            {
                xClsMain.ShowValidationAlert("رقم العقد سيعتمد افتراضيا على كود المشروع مثل: " + BuildSuggestedContractNo(projectCode));
                TxtContractNo.Focus();
                return false;
            }
            return true;
        }

        private ProjectProfileService.ProjectProfileData BuildProjectProfileData()
        {
            // Builds the profile sent to the save worker. Contract value is floored at 0 and
            // completion is clamped to 0 to 100, so -5 becomes 0 and 130 becomes 100.
            // GetOrCreateContractNo may write a suggestion into the field as a side effect.
            return new ProjectProfileService.ProjectProfileData
            {
                CustomerAccountID = ConvertToNullableInt(LkpProjectCustomerAccount?.EditValue),
                AdvancesAccountID = ConvertToNullableInt(LkpProjectAdvancesAccount?.EditValue),
                RevenueAccountID = ConvertToNullableInt(LkpProjectRevenueAccount?.EditValue),
                ContractNo = GetOrCreateContractNo(),
                ContractValue = Math.Max(0m, ConvertToDecimal(SpnContractValue?.EditValue)),
                StartDate = ConvertToDate(DtProjectStartDate?.EditValue),
                EndDate = ConvertToDate(DtProjectEndDate?.EditValue),
                ProjectStatus = ProjectProfileService.NormalizeProjectStatus(CmbProjectStatus?.Text),
                CompletionPercent = Math.Max(0m, Math.Min(100m, ConvertToDecimal(SpnCompletionPercent?.EditValue))),
                ProjectManager = TxtProjectManager?.Text?.Trim(),
                Location = TxtProjectLocation?.Text?.Trim(),
                Notes = MemoProjectNotes?.Text?.Trim()
            };
        }

        /// <summary>
        /// Parses the value as text and keeps only positive integers, so null, DBNull, 0, negatives
        /// and non-numeric text all give null, meaning no account.
        /// </summary>
        private static int? ConvertToNullableInt(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            int result;
            return int.TryParse(Convert.ToString(value), out result) && result > 0 ? (int?)result : null;
        }

        /// <summary>
        /// Returns 0 for null or DBNull, and also for text that does not parse, because TryParse
        /// leaves the out value at 0 when it fails.
        /// </summary>
        private static decimal ConvertToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal result;
            decimal.TryParse(Convert.ToString(value), out result);
            return result;
        }

        /// <summary>
        /// Returns the date part only, dropping the time, or null when the value is missing or does
        /// not parse as a date.
        /// </summary>
        private static DateTime? ConvertToDate(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            DateTime result;
            return DateTime.TryParse(Convert.ToString(value), out result) ? result.Date : (DateTime?)null;
        }

        /// <summary>
        /// Fills the type combo with the five Arabic labels and sets up the parent lookup columns.
        /// It then proposes a code and prepares the project status and range settings.
        /// </summary>
        private void InitControl()
        {
            // Cost center types
            CmbType.Properties.Items.Clear();
            CmbType.Properties.Items.AddRange(new object[] { "عام", "مشروع", "مصروف","مصنع", "مستودع" });
            // Index 1 is the project label, so a new form starts as a project.
            CmbType.SelectedIndex = 1;
            if (ChkAutoCreateProjectAccount != null)
                ChkAutoCreateProjectAccount.Checked = true;

            // Parent lookup
            LkpParent.Properties.DisplayMember = "CenterName";
            LkpParent.Properties.ValueMember = "CenterID";
            LkpParent.Properties.NullText = "لا يوجد";
            // The parent list is loaded once here, and it is refreshed after each successful save
            // or delete.
            LkpParent.Properties.DataSource = xCenter.GetParentCenters();
            LkpParent.Properties.Columns.Clear();
            LkpParent.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("CenterName", "الاسم"));
            LkpParent.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("CenterType", "النوع"));
            LkpParent.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("CenterID", "المعرف", 0) { Visible = false });

            // The code is generated before LoadProjectStatusOptions so the form opens with a
            // suggested code already filled in.
            AutoFillProjectCodeIfNeeded();
            LoadProjectStatusOptions();

            TxtName.Focus();
        }

        /// <summary>
        /// Defines the grid columns, adds an edit-button column, and makes every other column
        /// read-only. BeginUpdate and EndUpdate inside try/finally batch the changes, so the view
        /// is released even if a step throws.
        /// </summary>
        private void InitGridView()
        {
            GridView Gv = Gc.MainView as GridView;
            if (Gv == null) return;

            Gv.BeginUpdate();
            try
            {
                Gv.ColumnPanelRowHeight = 26;
                Gv.RowHeight = 26;

                Gv.Columns.Clear();
                Gv.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[]
                {
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "CenterID", Visible = false },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "CenterCode", Caption = "الرقم", Visible = true, Width = 100 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "CenterName", Caption = "الاسم", Visible = true, Width = 180 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "CenterType", Caption = "النوع", Visible = true, Width = 100 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "ProjectCustomerAccountName", Caption = "حساب العميل", Visible = true, Width = 180 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "ProjectAdvancesAccountName", Caption = "حساب الدفعات المقدمة", Visible = true, Width = 120 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "Notes", Caption = "ملاحظات", Visible = true, Width = 220 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "ProjectStatus", Caption = "حالة المشروع", Visible = true, Width = 100 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "ContractNo", Caption = "رقم العقد", Visible = true, Width = 110 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "ContractValue", Caption = "قيمة العقد", Visible = true, Width = 110 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "CompletionPercent", Caption = "نسبة الإنجاز", Visible = true, Width = 100 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "ProjectManager", Caption = "مدير المشروع", Visible = true, Width = 130 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "Location", Caption = "الموقع", Visible = true, Width = 130 },
                    new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "IsActive", Caption = "نشط", Visible = true, Width = 70 }
                });

                // Edit button column
                DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit btnEdit = new DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit();
                btnEdit.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
                btnEdit.Buttons[0].Kind = DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph;
                try
                {
                    Bitmap btn16 = global::App.ImageResources.icons8_edit_row_16;
                    if (btn16 != null)
                        btnEdit.Buttons[0].ImageOptions.Image = btn16;
                }
                catch (System.Resources.MissingManifestResourceException) { /* keep default */ }
                // Clicking the row button loads that row into the form through
                // BtnEdit_ButtonClick.
                btnEdit.ButtonClick += BtnEdit_ButtonClick;

                DevExpress.XtraGrid.Columns.GridColumn editColumn = new DevExpress.XtraGrid.Columns.GridColumn
                {
                    Caption = "تعديل",
                    ColumnEdit = btnEdit,
                    Visible = true,
                    Width = 60,
                    OptionsColumn = { AllowEdit = true, ReadOnly = false }
                };
                Gv.Columns.Add(editColumn);

                // Add RepositoryItem to Gc so button editor is displayed correctly
                Gc.RepositoryItems.Add(btnEdit);

                // Apply permission to Edit column
                editColumn.OptionsColumn.AllowEdit = _pr?.CanEdit ?? false;
                // _pr is still null while the constructor runs, so the edit column starts hidden
                // and disabled, and ApplyPermission shows it later once rights are known.
                editColumn.Visible = _pr?.CanEdit ?? false;

                // Ensure all columns except Edit are read-only
                foreach (DevExpress.XtraGrid.Columns.GridColumn col in Gv.Columns)
                {
                    // The edit column is recognized by its caption because it has no field name;
                    // ApplyPermission uses the same caption fallback to find it.
                    if (col.Caption != "تعديل")
                    {
                        col.OptionsColumn.AllowEdit = false;
                        col.OptionsColumn.ReadOnly = true;
                    }
                }

                Gv.OptionsView.ShowGroupPanel = false;
                Gv.OptionsView.RowAutoHeight = true;
                Gv.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                Gv.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                Gv.OptionsView.ShowAutoFilterRow = true;
                // Best-fit is applied through the helper with the tag and number shown.
                DaqiqUiPerformanceHelper.SafeBestFitColumns(Gv, "FrmCostCenter.InitGridView", 100);
            }
            finally
            {
                Gv.EndUpdate();
            }
        }

        /// <summary>
        /// Attaches the F1 and Ctrl+Alt shortcut handler once, skipping it when
        /// DaqiqFormBase.IsActive reports true for this form.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (DaqiqFormBase.IsActive(this))
                return;

            if (_costCenterUxInjected) return;
            _costCenterUxInjected = true;
            this.KeyPreview = true;
            this.KeyDown += FrmCostCenter_KeyDown;
        }

        /// <summary>
        /// F1 shows the shortcut guide. Ctrl+Alt+C focuses the code, Ctrl+Alt+N the name,
        /// Ctrl+Alt+P opens the parent popup, and Ctrl+Alt+A toggles Active.
        /// </summary>
        private void FrmCostCenter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F1)
            {
                MessageBox.Show(this, DaqiqShellConstants.ShortcutGuideArabic, "مختصرات لوحة المفاتيح",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Handled = true;
                return;
            }

            // Both Ctrl and Alt must be held; Shift is not checked.
            if (!e.Control || !e.Alt)
                return;

            switch (e.KeyCode)
            {
                case Keys.C:
                    TxtCode?.Focus();
                    TxtCode?.SelectAll();
                    break;
                case Keys.N:
                    TxtName?.Focus();
                    TxtName?.SelectAll();
                    break;
                case Keys.P:
                    LkpParent?.Focus();
                    LkpParent?.ShowPopup();
                    break;
                case Keys.A:
                    if (ChkActive != null)
                        ChkActive.Checked = !ChkActive.Checked;
                    break;
            }

            // Any Ctrl+Alt combination is marked handled, including letters with no action above.
            e.Handled = true;
        }

        /// <summary>
        /// With KeyPreview on, the form sees Enter or F3 before the focused editor. When no
        /// modifier is held, it triggers Save and suppresses the key so the editor does not receive
        /// it.
        /// </summary>
        private void FrmCostCenter_Form_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.F3)
            {
                if (!e.Control && !e.Alt && !e.Shift)
                {
                    // PerformClick goes through BtnSave_ItemClick, so the same permission, busy
                    // and validation checks apply as for a mouse click.
                    BtnSave.PerformClick();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            }
        }

        /// <summary>
        /// Permissions are loaded here rather than in the constructor. A user without view rights
        /// gets a warning and the form closes before any editing is possible.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _pr = PermissionService.For(ThisForm);
            if (!_pr.CanView)
            {
                MessageBox.Show(DaqiqShellConstants.MsgNoPermission, DaqiqShellConstants.CaptionNoPermission,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }

            ApplyPermission();
        }

        /// <summary>
        /// Sets ReadOnly, Enabled and TabStop together, so a disabled editor can neither be typed
        /// into nor reached with Tab.
        /// </summary>
        private static void SetEditorState(DevExpress.XtraEditors.BaseEdit editor, bool enabled)
        {
            if (editor == null) return;
            editor.Properties.ReadOnly = !enabled;
            editor.Enabled = enabled;
            editor.TabStop = enabled;
        }

        /// <summary>
        /// Enables Save for add or edit rights, Update for edit and Delete for delete, and locks
        /// the basic editors when the user can neither add nor edit. The grid's edit column is
        /// shown only with edit rights.
        /// </summary>
        private void ApplyPermission()
        {
            BtnSave.Enabled = _pr.CanAdd || _pr.CanEdit;
            BtnUpdate.Enabled = _pr.CanEdit;
            BtnDelete.Enabled = _pr.CanDelete;

            bool canEditData = _pr.CanAdd || _pr.CanEdit;
            SetEditorState(TxtCode, canEditData);
            SetEditorState(TxtName, canEditData);
            if (CmbType != null)
            {
                CmbType.Enabled = canEditData;
                CmbType.TabStop = canEditData;
            }
            SetEditorState(LkpParent, canEditData);
            if (ChkActive != null)
            {
                ChkActive.Enabled = canEditData;
                ChkActive.TabStop = canEditData;
            }
            if (ChkAutoCreateProjectAccount != null)
            {
                ChkAutoCreateProjectAccount.Enabled = canEditData;
                ChkAutoCreateProjectAccount.TabStop = canEditData;
            }

            if (Gc.MainView is GridView gv)
            {
                // The edit column has no field name, so the field-name lookup finds nothing and
                // the caption match locates it.
                var editCol = gv.Columns.ColumnByFieldName("Edit")
                    ?? gv.Columns.Cast<GridColumn>().FirstOrDefault(c => c.Caption == "تعديل");
                if (editCol != null)
                {
                    editCol.OptionsColumn.AllowEdit = _pr.CanEdit;
                    editCol.Visible = _pr.CanEdit;
                }
            }
        }

        // ────────────────────────────────────────────────
        // Toolbar events
        // ────────────────────────────────────────────────

        private void BtnSave_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            // Checks run in this order: rights, company selection, busy state, then field
            // validation. Nothing is written to xCenter until all of them pass.
            if (!_pr.CanAdd && !_pr.CanEdit)
            {
                xClsMain.ShowValidationAlert(DaqiqShellConstants.MsgActionNotAllowed);
                return;
            }
            // A CompanyID of 0 means no company was chosen on the startup screen.
            if (global::App.AppSettings2.Default.CompanyID == 0)
            {
                xClsMain.ShowValidationAlert("يجب اختيار الشركة من شاشة بداية العمل قبل حفظ مركز التكلفة.");
                return;
            }
            if (_saving || BgwSave.IsBusy) return;

            // An empty code gets a generated one first, so the required-code check below fails
            // only when generation also failed.
            AutoFillProjectCodeIfNeeded();

            if (string.IsNullOrWhiteSpace(TxtCode?.Text))
            {
                xClsMain.ShowValidationAlert("يجب إدخال كود المشروع.");
                TxtCode.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(TxtName?.Text))
            {
                xClsMain.ShowValidationAlert("يجب إدخال اسم مركز التكلفة");
                TxtName.Focus();
                return;
            }

            // Only the five Arabic labels are accepted, so typed free text in the combo is
            // rejected.
            if (string.IsNullOrWhiteSpace(CmbType?.Text)
                || (CmbType.Text != "عام" && CmbType.Text != "مشروع" && CmbType.Text != "مصروف" && CmbType.Text != "مصنع" && CmbType.Text != "مستودع"))
            {
                xClsMain.ShowValidationAlert("يجب اختيار نوع مركز التكلفة");
                CmbType.Focus();
                return;
            }

            if (IsProjectType() && !ValidateProjectFields())
                return;

            // Project data is collected here on the UI thread; the worker only reads this field.
            _projectProfileData = IsProjectType() ? BuildProjectProfileData() : null;

            // Disable save button to prevent double-click
            _saving = true;
            BtnSave.Enabled = false;

            // Set IsNew before the worker runs, so BgwSave reads the correct value
            global::App.AppSettings2.Default.IsNew = xCenter.CenterID <= 0;
            // IsNew is derived from CenterID: 0 or less means insert. For example, after
            // BtnEdit_ButtonClick sets CenterID to 42, the save becomes an update of center 42.
            _lastSaveWasInsert = global::App.AppSettings2.Default.IsNew;
            // A null checkbox is treated as checked, and non-project types never auto-create
            // accounts.
            _autoCreateProjectAccount = IsProjectType() && (ChkAutoCreateProjectAccount == null || ChkAutoCreateProjectAccount.Checked);
            xCenter.CenterCode = (TxtCode?.Text ?? string.Empty).Trim();
            xCenter.CenterName = (TxtName?.Text ?? string.Empty).Trim();
            xCenter.CenterType = NormalizeCostCenterType(CmbType.Text);
            // No parent selected gives a null ParentID.
            xCenter.ParentID = LkpParent.EditValue == null ? (int?)null : Convert.ToInt32(LkpParent.EditValue);
            xCenter.IsActive = ChkActive.Checked;

            // Parent validity is checked on the UI thread to give immediate feedback and focus.
            // Because _saving was already set, a failure here restores it and the button before
            // returning.
            if (!xCenter.IsValidParentSelection(xCenter.ParentID, xCenter.CenterID, out string parentValidationMessage))
            {
                _saving = false;
                BtnSave.Enabled = true;
                xClsMain.ShowValidationAlert(parentValidationMessage);
                LkpParent.Focus();
                return;
            }

            // The worker runs only after all values are copied into xCenter and the snapshot
            // fields.
            BgwSave.RunWorkerAsync();
        }

        /// <summary>
        /// Starts a new entry: IsNew is set, the form is reset through ClearControls, and editor
        /// states are refreshed for the current rights.
        /// </summary>
        private void BtnAdd_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            if (!_pr.CanAdd && !_pr.CanEdit)
            {
                xClsMain.ShowValidationAlert("ما تملك صلاحية الإضافة أو التعديل.");
                return;
            }
            global::App.AppSettings2.Default.IsNew = true;
            ClearControls();
            ApplyPermission();
        }

        /// <summary>
        /// Requires delete rights and a saved center (ID above 0), then asks for confirmation. A
        /// delete already running causes the request to be dropped.
        /// </summary>
        private void BtnDelete_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            if (!_pr.CanDelete)
            {
                xClsMain.ShowValidationAlert(DaqiqShellConstants.MsgActionNotAllowed);
                return;
            }
            if (xCenter.CenterID <= 0)
            {
                xClsMain.ShowValidationAlert("يجب اختيار مركز التكلفة المراد حذفه");
                return;
            }

            if (MessageBox.Show(
                "هل تريد حذف مركز التكلفة؟",
                "تأكيد الحذف",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                if (!BgwDelete.IsBusy)
                    BgwDelete.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Reloads the grid unless a load is already running.
        /// </summary>
        private void BtnSaerch_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            if (!BgwLoad.IsBusy)
                BgwLoad.RunWorkerAsync();
        }

        // ────────────────────────────────────────────────
        // Form events
        // ────────────────────────────────────────────────

        private void FrmCostCenter_Load(object sender, EventArgs e)
        {
            if (!BgwLoad.IsBusy)
                BgwLoad.RunWorkerAsync();
        }

        /// <summary>
        /// Backspace clears the parent selection, so the center becomes a top-level center.
        /// </summary>
        private void LkpParent_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Back)
            {
                LkpParent.EditValue = null;
                e.Handled = true;
            }
        }

        // ────────────────────────────────────────────────
        // Background Worker: Load data
        // ────────────────────────────────────────────────

        private void BgwLoad_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs off the UI thread. The outcome is reported through ErrType: 1 for no
            // connection, 0 with the table in e.Result on success, and 2 with the exception in
            // e.Result on failure.
            try
            {
                if (!xCenter.xClsDb.CheckConn())
                {
                    global::App.AppSettings2.Default.ErrType = 1;
                    return;
                }

                // The project profile schema is ensured before the first data read, so any project
                // columns the list relies on exist by then.
                new ProjectProfileService(xCenter.xClsDb).EnsureSchema();

                xCenter.Data_Get();
                e.Result = xCenter.Dt_Get;
                global::App.AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "FrmCostCenter.LoadCostCenters.Failed", ThisForm, null, "Could not load cost centers.", null, null, null, DaqiqErrorSeverity.Error);
                global::App.AppSettings2.Default.ErrType = 2;
                e.Result = ex;
            }
        }

        /// <summary>
        /// On success, the grid is bound and the account lookups are loaded. Code 2 appends a
        /// user-friendly description of the exception that DoWork placed in e.Result.
        /// </summary>
        private void BgwLoad_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            switch (global::App.AppSettings2.Default.ErrType)
            {
                case 0:
                    Gc.DataSource = e.Result as DataTable;
                    LoadProjectLookupData();
                    break;
                case 1:
                    xClsMain.ShowErrorAlert("فشل الاتصال بقاعدة البيانات");
                    break;
                case 2:
                    string detail = "تعذر تحميل مراكز التكلفة.";
                    if (e.Result is Exception lastEx)
                        detail += "\n" + DaqiqErrorHandling.ToUserFriendlyMessage(lastEx, "FrmCostCenter.BgwLoad", DaqiqErrorCategory.Accounting);
                    xClsMain.ShowErrorAlert(detail);
                    break;
            }
        }

        // ────────────────────────────────────────────────
        // Background Worker: Save data
        // ────────────────────────────────────────────────

        private void BgwSave_DoWork(object sender, DoWorkEventArgs e)
        {
            // Checks the right that matches the operation (add for insert, edit for update), then
            // the connection, then the parent again, reporting 7, 1 or 6 through ErrType. The
            // header and project profile are written in one transaction.
            var permission = PR;
            if (global::App.AppSettings2.Default.IsNew)
            {
                if (!permission.CanAdd)
                {
                    global::App.AppSettings2.Default.ErrType = 7;
                    return;
                }
            }
            else if (!permission.CanEdit)
            {
                global::App.AppSettings2.Default.ErrType = 7;
                return;
            }

            if (!xCenter.xClsDb.CheckConn())
            {
                global::App.AppSettings2.Default.ErrType = 1;
                return;
            }

            // A blank code is stored as null, and the name is trimmed, with null treated as empty.
            xCenter.CenterCode = string.IsNullOrWhiteSpace(xCenter.CenterCode) ? null : xCenter.CenterCode.Trim();
            xCenter.CenterName = (xCenter.CenterName ?? "").Trim();

            // The parent is validated again on the worker, and the message is passed back in
            // e.Result for code 6.
            if (!xCenter.IsValidParentSelection(xCenter.ParentID, xCenter.CenterID, out string parentValidationMessage))
            {
                global::App.AppSettings2.Default.ErrType = 6;
                e.Result = parentValidationMessage;
                return;
            }

            // Reset before the transaction so a code left from an earlier run cannot be mistaken
            // for this run's result.
            global::App.AppSettings2.Default.ErrType = 0;
            try
            {
                // Header and project extension are saved in one transaction
                xCenter.xClsDb.InTransaction(() =>
                {
                    if (global::App.AppSettings2.Default.IsNew)
                    {
                        // A duplicate sets code 3 and returns from the lambda before Save or
                        // Update runs.
                        if (xCenter.IsDuplicateForInsert())
                        {
                            global::App.AppSettings2.Default.ErrType = 3;
                            return;
                        }

                        xCenter.Save();
                    }
                    else
                    {
                        if (xCenter.IsDuplicateForUpdate())
                        {
                            global::App.AppSettings2.Default.ErrType = 3;
                            return;
                        }

                        xCenter.Update();
                    }

                    // Code 3 skips the project profile step, so no profile is written for a
                    // rejected duplicate.
                    if (global::App.AppSettings2.Default.ErrType == 3)
                        return;

                    var projectProfileService = new ProjectProfileService(xCenter.xClsDb);
                    // Creates, updates or clears the project profile from the saved center's ID,
                    // type, code and name, the auto-create flag, and the snapshot built on the UI
                    // thread.
                    int extensionRowsAffected = projectProfileService.EnsureProjectProfileState(
                        xCenter.CenterID,
                        xCenter.CenterType,
                        xCenter.CenterCode,
                        xCenter.CenterName,
                        _autoCreateProjectAccount,
                        _projectProfileData);

                    // A positive count puts the warning text in e.Result. Otherwise, when the
                    // saved type is not project, an informational message is placed there instead.
                    if (extensionRowsAffected > 0)
                    {
                        e.Result = "تحذير: لم ينجح جدول ملحقات المشروع " + extensionRowsAffected.ToString();
                    }
                    else if (!string.Equals(xCenter.CenterType, ClsMain.COST_CENTER_PROJECT, StringComparison.OrdinalIgnoreCase))
                    {
                        e.Result = "تم حفظ المشروع بدون إنشاء حسابات WIP تلقائيا.";
                    }
                });
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "FrmCostCenter.SaveCostCenter.Failed", ThisForm, null, "Could not save cost center.", null, null, null, DaqiqErrorSeverity.Error);
                global::App.AppSettings2.Default.ErrType = 8;
                e.Result = DaqiqErrorHandling.ToUserFriendlyMessage(ex, "FrmCostCenter.BgwSave", DaqiqErrorCategory.Accounting);
                return;
            }

            // After a duplicate, the grid is not reloaded and e.Result stays empty.
            if (global::App.AppSettings2.Default.ErrType == 3)
                return;

            xCenter.Data_Get();
            // The completion handler expects either the refreshed table alone, or a two-element
            // array holding a message and the table when the transaction left a string in
            // e.Result.
            if (!(e.Result is string))
                e.Result = xCenter.Dt_Get;
            else
                e.Result = new object[] { e.Result, xCenter.Dt_Get };
            global::App.AppSettings2.Default.ErrType = 0;
        }

        /// <summary>
        /// Clears the busy flag and re-enables Save before reading the result, so every outcome
        /// leaves the form ready to retry.
        /// </summary>
        private void BgwSave_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            _saving = false;
            var item = BtnSave as DevExpress.XtraBars.BarItem;
            if (item != null) item.Enabled = true;

            switch (global::App.AppSettings2.Default.ErrType)
            {
                case 0:
                    xClsMain.ShowAlert(_lastSaveWasInsert ? "تم حفظ مركز التكلفة بنجاح!" : "تم تعديل مركز التكلفة بنجاح!");
                    System.Data.DataTable resultTable = e.Result as System.Data.DataTable;
                    string saveMessage = null;
                    object[] saveResultParts = e.Result as object[];
                    // Unpacks the message and table when DoWork returned the two-element array;
                    // otherwise the result is the table itself.
                    if (saveResultParts != null && saveResultParts.Length >= 2)
                    {
                        saveMessage = saveResultParts[0] as string;
                        resultTable = saveResultParts[1] as System.Data.DataTable;
                    }
                    if (!string.IsNullOrWhiteSpace(saveMessage)) xClsMain.ShowAlert(saveMessage);
                    Gc.DataSource = resultTable;
                    // The parent list is refreshed so a newly saved or renamed center appears as a
                    // parent option.
                    LkpParent.Properties.DataSource = xCenter.GetParentCenters();
                    // Clear fields only when a new center was created
                    if (_lastSaveWasInsert)
                        ClearControls();
                    break;
                case 1:
                    xClsMain.ShowValidationAlert("فشل الاتصال بقاعدة البيانات");
                    break;
                case 3:
                    xClsMain.ShowValidationAlert("هذا الحساب موجود مسبقاً");
                    break;
                case 6:
                    xClsMain.ShowValidationAlert(e.Result as string ?? DaqiqErrorCodes.AccountingInvalidParent);
                    break;
                case 7:
                    xClsMain.ShowValidationAlert(DaqiqShellConstants.MsgActionNotAllowed);
                    break;
                case 8:
                    xClsMain.ShowErrorAlert("تعذر حفظ مركز التكلفة. تفاصيل الخطأ:\n" + (e.Result as string ?? string.Empty));
                    break;
            }
        }

        // ────────────────────────────────────────────────
        // Background Worker: Delete data
        // ────────────────────────────────────────────────

        private void BgwDelete_DoWork(object sender, DoWorkEventArgs e)
        {
            // Checks delete rights and the reason from CanDeleteCenterReason before deleting. A
            // non-empty reason or a false return from Delete both report code 4, with a message in
            // e.Result.
            if (!PR.CanDelete)
            {
                global::App.AppSettings2.Default.ErrType = 7;
                return;
            }

            try
            {
                string deleteBlockReason = xCenter.CanDeleteCenterReason(xCenter.CenterID);
                if (!string.IsNullOrWhiteSpace(deleteBlockReason))
                {
                    global::App.AppSettings2.Default.ErrType = 4;
                    e.Result = deleteBlockReason;
                    return;
                }
                if (!xCenter.Delete())
                {
                    global::App.AppSettings2.Default.ErrType = 4;
                    e.Result = "لم يتم حذف مركز التكلفة. حسابات مرتبطة بالمشروع أو لا توجد صلاحية.";
                    return;
                }

                xCenter.Data_Get();
                e.Result = xCenter.Dt_Get;
                global::App.AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "FrmCostCenter.DeleteCostCenter.Failed", ThisForm, null, "Could not delete cost center.", null, "CenterID", xCenter?.CenterID.ToString(), DaqiqErrorSeverity.Error);
                // Exceptions map to code 2, which the completion handler reports through its
                // default branch as a generic delete error.
                global::App.AppSettings2.Default.ErrType = 2;
            }
        }

        /// <summary>
        /// On success, the grid and parent list are refreshed and the form is cleared. Code 4 shows
        /// the reason from the worker, or a default text when that reason is blank.
        /// </summary>
        private void BgwDelete_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            switch (global::App.AppSettings2.Default.ErrType)
            {
                case 0:
                    xClsMain.ShowAlert("تم حذف مركز التكلفة بنجاح!");
                    Gc.DataSource = e.Result as DataTable;
                    LkpParent.Properties.DataSource = xCenter.GetParentCenters();
                    ClearControls();
                    break;
                case 4:
                    string blockReason = e.Result as string;
                    xClsMain.ShowValidationAlert(string.IsNullOrWhiteSpace(blockReason)
                        ? "لا يمكن حذف هذا المركز لأنه مستخدم في حركات محاسبية أو له أبناء."
                        : blockReason);
                    break;
                case 6:
                    xClsMain.ShowValidationAlert(e.Result as string ?? DaqiqErrorCodes.AccountingInvalidParent);
                    break;
                case 7:
                    xClsMain.ShowValidationAlert(DaqiqShellConstants.MsgActionNotAllowed);
                    break;
                default:
                    xClsMain.ShowErrorAlert("حدث خطأ أثناء الحذف");
                    break;
            }
        }

        // ────────────────────────────────────────────────
        // Background Worker: Edit (load row into form)
        // ────────────────────────────────────────────────

        private void BgwEdit_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Loads the center whose ID BtnEdit_ButtonClick placed in xCenter.CenterID. An
                // exception is returned in e.Result rather than thrown.
                xCenter.Data_Get_WithID();
                e.Result = xCenter.Dt_Get_WithID;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, "FrmCostCenter.EditCostCenter.Failed", ThisForm, null, "Could not load cost center for editing.", null, null, null, DaqiqErrorSeverity.Error);
                e.Result = ex;
            }
        }

        private void BgwEdit_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // An exception shows an error alert; an empty table shows a validation alert. Either
            // way the editors are left as they were.
            if (e.Result is Exception)
            {
                xClsMain.ShowErrorAlert("تعذر تحميل بيانات مركز التكلفة للتعديل.");
                return;
            }

            DataTable dt = e.Result as DataTable;
            if (dt == null || dt.Rows.Count == 0)
            {
                xClsMain.ShowValidationAlert("لا توجد بيانات لهذا المركز.");
                return;
            }

            DataRow row = dt.Rows[0];
            // Setting the code and type here raises their change handlers, which may write a
            // suggested contract number. LoadProjectData below then replaces it with the stored
            // value.
            TxtCode.Text = row["CenterCode"]?.ToString();
            TxtName.Text = row["CenterName"]?.ToString();
            // The stored English type is turned back into its Arabic combo label.
            CmbType.Text = NormalizeCostCenterTypeForLookup((row["CenterType"] ?? "").ToString());
            if (ChkAutoCreateProjectAccount != null)
                ChkAutoCreateProjectAccount.Checked = string.Equals((row["CenterType"] ?? "").ToString(), ClsMain.COST_CENTER_PROJECT, StringComparison.OrdinalIgnoreCase);
            // Called explicitly so the panel state and the project editors' enabled state match
            // the loaded type.
            UpdateProjectPanelVisibility();
            LkpParent.EditValue = row["ParentID"] == DBNull.Value ? null : row["ParentID"];
            ChkActive.Checked = Convert.ToBoolean(row["IsActive"]);

            // Loads the profile for the center being edited. An empty stored contract number for a
            // project is then filled from the code.
            LoadProjectData(xCenter.CenterID);
            if (IsProjectType() && TxtContractNo != null && string.IsNullOrWhiteSpace(TxtContractNo.Text))
                AutoFillContractNoFromCode(overwriteWhenEmpty: true);

            // The parent list is rebuilt for this center's ID.
            LkpParent.Properties.DataSource = xCenter.GetParentCenters(Convert.ToInt32(row["CenterID"]));
        }

        // ────────────────────────────────────────────────
        // Grid Edit button click - loads row into form
        // ────────────────────────────────────────────────

        private void BtnEdit_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
        {
            // Requires a focused data row, then records its CenterID and marks the form as editing
            // before starting BgwEdit.
            if (Gv.FocusedRowHandle < 0)
            {
                xClsMain.ShowErrorAlert("يرجى تحديد صف أولاً");
                return;
            }

            if (!(Gv.GetFocusedRow() is DataRowView row)) return;
            xCenter.CenterID = Convert.ToInt32(row["CenterID"]);
            global::App.AppSettings2.Default.IsNew = false;

            if (!BgwEdit.IsBusy)
                BgwEdit.RunWorkerAsync();
        }

        // ────────────────────────────────────────────────

        private void ClearControls()
        {
            // CenterID 0 makes the next save an insert. Forgetting the last suggestion lets the
            // contract number be filled again from the new code.
            xCenter.CenterID = 0;
            _lastSuggestedContractNo = string.Empty;
            if (TxtCode != null) TxtCode.Text = string.Empty;
            AutoFillProjectCodeIfNeeded();
            TxtName.Text = string.Empty;
            // Defaults to index 1, the project label, when the combo has at least two items,
            // otherwise to the first.
            CmbType.SelectedIndex = CmbType.Properties.Items.Count > 1 ? 1 : 0;
            LkpParent.EditValue = null;
            ChkActive.Checked = true;
            if (ChkAutoCreateProjectAccount != null) ChkAutoCreateProjectAccount.Checked = true;
            ClearProjectFields(resetStatus: true);
            UpdateProjectPanelVisibility();
            // Runs after the panel update so the contract number of the new project is filled from
            // the generated code.
            AutoFillContractNoFromCode(overwriteWhenEmpty: true);
        }
    }
}
